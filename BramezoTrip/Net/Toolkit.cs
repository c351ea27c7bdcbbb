using System;
using System.Text;
using System.Net.Sockets;
using System.IO;
using Bramezo.Trip.Ado;

// TRIP Storage Manager Toolkit
namespace Bramezo.Trip.Net {
	// This class implement the low-level network protocol for
	// communicating with TRIP SM TBAGENT process.
	internal class Toolkit : TcpConnection 
	{
		#region Constants

		// TRIP Toolkit command numbers
		const int START_TRIP = 110;
		const int STOP_TRIP = 111;
		const int TDB_VERSION = 803;
		const int TDB_SHELL_SYMBOL = 804;
		const int TDB_SESSION_INFO = 818;
		const int TDB_IMPORT = 1006;
		const int TDB_EXPORT = 1007;

		const string CRYPT_CODE_PLACEHOLDER = "CRYPT_CODE_PLACEHOLDER";
		#endregion

		#region Private fields
		private System.Collections.Hashtable m_symbols;
		private DateFormInfo m_dateFormInfo;
		private byte[] cryptcode;
		protected internal int statusCode;
		protected internal string statusText;
		private string m_strTRIPVersion;
		private bool m_useUnicode;
		#endregion

		// Constructor
		public Toolkit()
		{
			m_symbols = new System.Collections.Hashtable();
			m_dateFormInfo = new DateFormInfo();

			cryptcode = new byte[33];

			m_strTRIPVersion = "";
			m_useUnicode     = false;

			byte[] key = Encoding.ASCII.GetBytes(CRYPT_CODE_PLACEHOLDER);
			Array.Copy(key, cryptcode, Math.Min(key.Length, cryptcode.Length));

			statusCode = 0;
			statusText = "No contact with TRIP host.";
		}

		#region Public attributes
		internal bool UseUnicode
		{
			get {
				return m_useUnicode;
			}
			set {
				if (!IsConnected)
					m_useUnicode = value;
			}
		}

		public virtual string StatusText
		{
			get {
				return statusText;
			}
		}

		public virtual int StatusCode
		{
			get {
				return statusCode;
			}
		}
		#endregion

		#region Private helper methods
		private void DecodeHead(NetworkPacket pkg, out int recvCmdNum)
		{
			try 
			{
				// skip first byte - packet type
				pkg.Pos = 1;
				
				// read 2 bytes - command number
				recvCmdNum = pkg.DecodeShort();
				
				// read 4 bytes - status code
				statusCode = pkg.DecodeInt();
				statusText = pkg.DecodeString();
			} 
			catch (Exception e) 
			{
				recvCmdNum = 0;
				statusCode = 0;
				statusText = "Failed to decode packet.";
				throw new TripNetException(TripNetException.ExceptionType.PARSER_ERROR,
					"Failed to decode response from server.",  e);
			}
		}
	
		private NetworkPacket SendCommand(NetworkPacket pkg)
		{
			return SendCommand(pkg, true);
		}

		// instruct server to execute a command
		private NetworkPacket SendCommand(NetworkPacket pkg, bool nullRetOnFail)
		{
			bool again;
			NetworkPacket res;
			string operation = "";
			NetworkPacket req = pkg;
			int recvCmdNum = 0;

			// Process pkg content. If we get an OPERATION_PENDING in normal
			// mode, we need to issue another request until the status
			// is different.
			do 
			{
				again = false;
				try 
				{
					operation = "sending";
					Write(req);
					operation = "reading";
					res = Read(GetEncoding());
				}
							// Handle socket connection drop
				catch(Exception e)
				{
					statusCode = -2;
					if(e.Message == null)
						statusText = "Error while " + operation + " command: " + (e.ToString());
					else if(e.Message.Length > 0)
						statusText = "Error while " + operation + " command: " + e.Message;
					else
						statusText = "Error while " + operation + " command: " + (e.ToString());

					if (nullRetOnFail)
						return null;
					else
						throw new TripNetException(TripNetException.ExceptionType.COMMUNICATIONS_ERROR, statusText);
				}

				DecodeHead(res, out recvCmdNum);
				
				// compare command numbers to see if result is for command we issued
				if (recvCmdNum == pkg.CommandNumber)
				{
					// OPERATION_PENDING?
					if (statusCode == 268435452)
					{
						// create another request
						again = true;
						req = new NetworkPacket(this, pkg.CommandNumber);
						req.Encode(1);
					}
					else 
					{
						again = false;
					}
				}
				else 
				{
					// ok. We got an answer that does not respond to the command
					// we issued. We can't be sure what the received answer
					// actually contains, so just set both status code and
					// status text accordingly.
					again = false;
					statusCode = 0;
					statusText = "Got reply to cmd #" + recvCmdNum + ", while waiting for #" + pkg.CommandNumber;
					throw new TripNetException(statusText);
				}
			} while (again);

			return res;
		}

		#endregion // Private helper methods
				
		#region Public methods

		/// <summary>
		/// Connect to TRIP Toolkit agent.
		/// </summary>
		/// <returns>
		/// Status code as integer.
		/// </returns>
		public int TdbStartTrip(string servername, int port,
		                        string username, string password, ECCLLanguage language,
		                        string iniFile, int timeout, bool useUnicode)
		{
			int i, flags = 0;
			byte[] b = new byte[33];
			NetworkPacket pkg;
			string ini_file;
			string sm_version;
			string host;
			int port_no;
			int retval;

			// Normal blocking mode only (no other mode at the moment)
			lock(this) {

				m_useUnicode = useUnicode;
					
				pkg = new NetworkPacket(this, START_TRIP);

				// clean up cached symbols
				m_symbols = new System.Collections.Hashtable();
				m_strTRIPVersion = "";

				ini_file = (iniFile == null ? "" : iniFile);
				sm_version = "2.3-0230";


				// Establish communications with the TBAGENT process.
				// Args:
				// 1) host name to connect to
				// 2) the port number to which the tbagent listens

				if ((servername == null) || (servername.Length < 1)) 
				{
					host = "localhost";
				}
				else 
				{
					host = servername;
				}

				if (port < 1)
				{
					port_no = 23457;
				}
				else 
				{
					port_no = port;
				}

				// Make sure we notice the network connection drop
				try 
				{
					Close();
					Connect(host, port_no, timeout * 1000);
				}
				// Raise exception if connect fails
				catch (System.IO.IOException exception)
				{
					throw exception;
				}
				catch (Exception exception) 
				{
					throw new TripNetException(TripNetException.ExceptionType.COMMUNICATIONS_ERROR,
						"Failed to establish network connection", exception);
				}

				b[0] = (byte)((byte)password.Length ^ cryptcode[0]);
            
				for (i = 1 ; i < 33 ; i++)
				{
					if (i <= password.Length) 
					{
						b[i] = (byte)((byte)password[i - 1] ^ cryptcode[i]);
					}
					else 
					{
						b[i] = (byte)((byte)password.Length ^ cryptcode[i]);
					}
				}

				if (UseUnicode) {
					// UTF-8 character encoding
					flags = 4096;
				}

				// Compose the start command and send it
				
				pkg.Encode(username);
				pkg.EncodeShortData(b);
				pkg.Encode((int)language);
				pkg.Encode(sm_version);
				pkg.Encode(ini_file);
				pkg.Encode(flags);

				// calendar info available?
				if ((SendCommand(pkg) != null) && ((statusCode & 1) == 1)) 
				{
					m_dateFormInfo.Reformat(this);
				}

				retval = statusCode;
			} //lock

			return retval;
		}

		public virtual void TdbStopTrip()
		{
			// Normal blocking mode only (no other mode at the moment)
			lock(this) 
			{
				NetworkPacket pkg;
					
				pkg = new NetworkPacket(this, STOP_TRIP);
					
				// unused byte
				pkg.Encode('\0');
				
				pkg = SendCommand(pkg);

				// close the socket
				Close();
			} //lock
			return;
		}

		public int TdbSessionInfo(ESessionInfoType mode, out string strValue, out int numValue)
		{
			// Normal blocking mode only (no other mode at the moment)
			lock(this)
			{
				NetworkPacket pkg;
					
				pkg = new NetworkPacket(this, TDB_SESSION_INFO);
				strValue = "";
				numValue = 0;

				pkg.Encode((int)mode);
				
				pkg = SendCommand(pkg);

				if (pkg != null)
				{
					try 
					{
						strValue = pkg.DecodeString();
						numValue = pkg.DecodeInt();
				
					} catch (Exception exception)
					{
						statusCode = -1;
						throw new TripNetException(TripNetException.ExceptionType.PARSER_ERROR,
							"Error while decoding message.", exception);
					}
				}

				return statusCode;
			} //lock

		}

		public TripDateForm GetDateForm()
		{
			return m_dateFormInfo.GetFormatter(this);
		}

		/// <summary>
		/// Lookup TRIP name for an alias.
		/// </summary>
		public int TdbShellSymbol(ref string symbol)
		{
			return TdbShellSymbol(symbol, out symbol);
		}

		/// <summary>
		/// Lookup TRIP name for an alias.
		/// </summary>
		public int TdbShellSymbol(string symbol, out string lookedUpSymbol)
		{
			// Normal blocking mode only (no other mode at the moment)
			lock(this)
			{
				string strippedSymbol;
				string strippedSym;
				NetworkPacket pkg;
				int i;
              
				strippedSymbol = (symbol == null ? "" : symbol);
				pkg = new NetworkPacket(this, TDB_SHELL_SYMBOL);

				lookedUpSymbol = "";

				if (strippedSymbol.Length < 16)
				{
					for (i = strippedSymbol.Length;i < 16;i++)
					{
						strippedSymbol = strippedSymbol + ' ';
					}
				}

				strippedSym = strippedSymbol.Trim().ToUpper();

				// Check cache if this symbol is looked up before
				if (!Char.IsWhiteSpace(strippedSymbol[0]) && m_symbols.ContainsKey(strippedSym))
				{
					statusCode = 1;
					statusText = "";
					lookedUpSymbol = m_symbols[strippedSym].ToString();
					return statusCode;
				}

				pkg.Encode(strippedSymbol);

				pkg = SendCommand(pkg);
              
				if (pkg != null)
				{
					try 
					{
						lookedUpSymbol = pkg.DecodeString();

						m_symbols[strippedSym] = lookedUpSymbol;
					} 
					catch (Exception exception)
					{
						statusCode = -1;
						throw new TripNetException(TripNetException.ExceptionType.PARSER_ERROR,
							"Error while decoding message.", exception);
					}
				}

				return statusCode;
			} //lock
		}
		
		/// <summary>
		/// Query the TRIP Session Manager version.
		/// </summary>
		public int TdbVersion(out string version)
		{
			if (m_strTRIPVersion != "")
			{
				version = m_strTRIPVersion;
				return 1;
			}
			// Normal blocking mode only (no other mode at the moment)
			lock(this)
			{
				NetworkPacket pkg;
					
				pkg = new NetworkPacket(this, TDB_VERSION);
				version = "";
                
				pkg = SendCommand(pkg);

				if (pkg != null)
				{
					try 
					{
						version = pkg.DecodeString();
						m_strTRIPVersion = version;
					} 
					catch (Exception exception)
					{
						statusCode = -1;
						throw new TripNetException(TripNetException.ExceptionType.PARSER_ERROR,
							"Error while decoding message.", exception);
					}
				}

				return statusCode;
			} // lock
		}

		/// <summary>
		/// Submit data to database, process it with optional filter.
		/// </summary>
		/// <param name="fd">
		/// Filter data.
		/// </param>
		/// <returns>
		/// Status code.
		/// </returns>
		public int TdbImport(FilterData fd)
		{
			// Normal blocking mode only (no other mode at the moment)
			lock(this)
			{
				NetworkPacket pkg;
				byte[] b;

				pkg = new NetworkPacket(this, TDB_IMPORT);

				// encode filter data
				pkg.Encode(fd.record_control);
				pkg.Encode(fd.cursor);
				pkg.Encode(fd.filter_address);
				pkg.Encode(fd.filter_name);
				pkg.Encode(fd.filter_lib_env);
				pkg.EncodeLongData(fd.buffer, 0, fd.buffer_length);
				// filter_arguments
				b = GetEncoding().GetBytes(fd.filter_arguments);
				pkg.EncodeLongData(b);
				pkg.Encode(fd.filter_options);
				pkg.Encode(fd.tdb_options);
				pkg.Encode(fd.blockno);

				pkg = SendCommand(pkg, false);

				if (pkg != null)
				{
					try 
					{
						fd.record_control = pkg.DecodeInt();
						fd.cursor = pkg.DecodeInt();
						fd.filter_address = pkg.DecodeInt();
						fd.blockno = pkg.DecodeInt();
						fd.errorcode = pkg.DecodeInt();
						fd.errortext = pkg.DecodeString();
					} 
					catch (Exception exception)
					{
						statusCode = -1;
						throw new TripNetException(TripNetException.ExceptionType.PARSER_ERROR,
							"Error while decoding message.", exception);
					}
				}

				return statusCode;
			} // lock
		}

		/// <summary>
		/// Read data from the database table, process it with optional filter.
		/// </summary>
		/// <param name="fd">
		/// Filter data.
		/// </param>
		/// <returns>
		/// Status code.
		/// </returns>
		public int TdbExport(FilterData fd)
		{
			// Normal blocking mode only (no other mode at the moment)
			lock(this)
			{
				NetworkPacket pkg;
				byte[] b;

				pkg = new NetworkPacket(this, TDB_EXPORT);

				// encode filter data
				pkg.Encode(fd.record_control);
				pkg.Encode(fd.cursor);
				pkg.Encode(fd.filter_address);
				pkg.Encode(fd.filter_name);
				pkg.Encode(fd.filter_lib_env);
				pkg.EncodeLongData(fd.buffer, 0, fd.buffer_length);
				// filter_arguments
				b = GetEncoding().GetBytes(fd.filter_arguments);
				pkg.EncodeLongData(b);
				pkg.Encode(fd.filter_options);
				pkg.Encode(fd.tdb_options);
				pkg.Encode(fd.blockno);

				pkg = SendCommand(pkg, false);

				if (pkg != null)
				{
					try 
					{
						fd.record_control = pkg.DecodeInt();
						fd.cursor = pkg.DecodeInt();
						fd.filter_address = pkg.DecodeInt();

						fd.buffer = pkg.DecodeLongData();
						fd.buffer_length = fd.buffer.Length;
						fd.filter_arguments = TripAdoConvert.ToString(GetEncoding(), pkg.DecodeLongData(), 0, -1);
						fd.arg_length = fd.filter_arguments.Length;
						fd.blockno = pkg.DecodeInt();
						fd.errorcode = pkg.DecodeInt();
						fd.errortext = pkg.DecodeString();
					} 
					catch (Exception exception)
					{
						statusCode = -1;
						throw new TripNetException(TripNetException.ExceptionType.PARSER_ERROR,
							"Error while decoding message.", exception);
					}
				}//if

				return statusCode;
			} // lock
		}

		internal System.Text.Encoding GetEncoding()
		{
			if (UseUnicode)
				return System.Text.Encoding.UTF8;
			else
				return System.Text.Encoding.GetEncoding("Windows-1252");
		}
		#endregion
	}
}
