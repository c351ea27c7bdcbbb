// Stand-in for the TRIP agent (TBAGENT) and its TRIPsql engine: one client session.
// Packets: a 4-byte length that counts itself, then the body; integers big-endian.
// Request body: type byte, 2-byte command, arguments. Reply body: type byte, 2-byte command,
// 4-byte status (odd is success), status text, data.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Mono.Data.Sqlite;

namespace TbAgent
{
	class Session
	{
		const int START_TRIP = 110, STOP_TRIP = 111, TDB_VERSION = 803, TDB_SESSION_INFO = 818, TDB_EXPORT = 1007;
		const int OK = 1, FAILED = 2;
		const string DATE_FORM = "yyyy-MM-dd";

		private TcpClient m_client;
		private Stream m_stream;
		private string m_user, m_password, m_database;
		private Encoding m_enc = Encoding.GetEncoding(1252);
		private SqliteConnection m_db;
		private Dictionary<string, object> m_objects = new Dictionary<string, object>();

		// Reading position in the current request, and the reply being built.
		private byte[] m_req;
		private int m_pos;
		private MemoryStream m_data;

		public Session(TcpClient client, string user, string password, string database)
		{
			m_client = client;
			m_stream = client.GetStream();
			m_user = user;
			m_password = password;
			m_database = database;
		}

		public void Run()
		{
			try
			{
				while (ReadRequest())
				{
					int command = (m_req[1] << 8) | m_req[2];
					m_pos = 3;
					m_data = new MemoryStream();
					int status = OK;
					string text = "";
					try
					{
						status = Execute(command, out text);
					}
					catch (SqliteException ex)
					{
						m_data = new MemoryStream();
						status = FAILED;
						text = ex.Message;
					}
					Reply(command, status, text);
					if (command == STOP_TRIP)
						break;
				}
			}
			catch (IOException) { }
			finally
			{
				if (m_db != null)
					m_db.Close();
				m_client.Close();
			}
		}

		private int Execute(int command, out string text)
		{
			text = "";
			switch (command)
			{
				case START_TRIP:
					return StartTrip(out text);
				case STOP_TRIP:
					return OK;
				case TDB_VERSION:
					PutString("TbAgent stand-in, SQLite " + SqliteConnection.SQLiteVersion);
					return OK;
				case TDB_SESSION_INFO:
					int mode = GetInt();
					// 2: date form, 6: current base
					PutString(mode == 2 ? DATE_FORM : mode == 6 ? System.IO.Path.GetFileNameWithoutExtension(m_database) : "");
					PutInt(0);
					return OK;
				case TDB_EXPORT:
					return Export(out text);
				default:
					text = "Command " + command + " is not supported by this agent.";
					return FAILED;
			}
		}

		private int StartTrip(out string text)
		{
			byte[] user = GetBytes(GetShort());
			byte[] password = GetBytes(GetShort());
			GetInt();		// language
			GetString();	// session manager version
			GetString();	// ini file
			if ((GetInt() & 4096) != 0)
				m_enc = Encoding.UTF8;

			text = "";
			if (m_enc.GetString(user) != m_user || !EqualBytes(password, Scramble(m_password)))
			{
				text = "Login failed: invalid user name or password.";
				return FAILED;
			}
			m_db = new SqliteConnection("Data Source=" + m_database);
			m_db.Open();
			return OK;
		}

		// The password the way the Toolkit sends it.
		private static byte[] Scramble(string password)
		{
			byte[] code = new byte[33];
			byte[] key = Encoding.ASCII.GetBytes("CRYPT_CODE_PLACEHOLDER");
			Array.Copy(key, code, Math.Min(key.Length, code.Length));
			byte[] b = new byte[33];
			b[0] = (byte)((byte)password.Length ^ code[0]);
			for (int i = 1; i < 33; i++)
				b[i] = (byte)((i <= password.Length ? (byte)password[i - 1] : (byte)password.Length) ^ code[i]);
			return b;
		}

		private static bool EqualBytes(byte[] a, byte[] b)
		{
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		#region Filters

		private int Export(out string text)
		{
			int recordControl = GetInt(), cursor = GetInt(), filterAddress = GetInt();
			string filter = GetString();
			GetString();	// filter_lib_env
			GetBytes(GetInt());	// buffer
			string args = m_enc.GetString(GetBytes(GetInt()));
			int rowsPerBlock = GetInt();
			GetInt();		// tdb_options
			int blockNo = GetInt();

			byte[] buffer;
			text = "";
			int status = OK;
			if (filter == "execsql")
			{
				try
				{
					buffer = ExecSql(args, rowsPerBlock, blockNo);
				}
				catch (SqliteException ex)
				{
					text = ex.Message;
					status = FAILED;
					buffer = new byte[0];
				}
			}
			else if (filter == "sqlgetencoding")
				buffer = m_enc.GetBytes(m_enc.WebName == "utf-8" ? "UTF-8" : "Windows-1252");
			else if (filter == "sqlgetobject")
			{
				string key = args.TrimEnd('\0', '\n').Substring("FETCHKEY=".Length);
				object value;
				if (!m_objects.TryGetValue(key, out value))
				{
					text = "Unknown fetch key " + key;
					status = FAILED;
					buffer = new byte[0];
				}
				else if (value is byte[])
					buffer = m_enc.GetBytes(Convert.ToBase64String((byte[])value));
				else
					buffer = m_enc.GetBytes(value.ToString());
			}
			else
			{
				text = "Filter " + filter + " is not supported by this agent.";
				status = FAILED;
				buffer = new byte[0];
			}

			PutInt(recordControl);
			PutInt(cursor);
			PutInt(filterAddress);
			PutInt(buffer.Length);
			m_data.Write(buffer, 0, buffer.Length);
			PutInt(0);		// filter_arguments
			PutInt(blockNo);
			PutInt(0);		// errorcode
			PutString("");	// errortext
			return status;
		}

		// Runs one statement and answers the engine's XML: the rows of the block asked for, or a
		// one-row result holding the affected count for a statement that is not a query.
		private byte[] ExecSql(string sql, int rowsPerBlock, int blockNo)
		{
			List<object[]> rows = new List<object[]>();
			string[] names, types, tables;
			bool[] keys, nullable;
			using (SqliteCommand cmd = new SqliteCommand(sql, m_db))
			using (SqliteDataReader reader = cmd.ExecuteReader())
			{
				int n = reader.FieldCount;
				names = new string[n]; types = new string[n]; tables = new string[n];
				keys = new bool[n]; nullable = new bool[n];
				DataTable schema = n > 0 ? reader.GetSchemaTable() : null;
				for (int i = 0; i < n; i++)
				{
					DataRow s = schema.Rows[i];
					names[i] = reader.GetName(i);
					types[i] = ColumnType(reader.GetDataTypeName(i), reader.GetFieldType(i));
					tables[i] = s["BaseTableName"] as string ?? "";
					keys[i] = s["IsKey"] is bool && (bool)s["IsKey"];
					nullable[i] = !(s["AllowDBNull"] is bool) || (bool)s["AllowDBNull"];
				}
				while (reader.Read())
				{
					object[] row = new object[n];
					reader.GetValues(row);
					rows.Add(row);
				}
				reader.Close();
				if (n == 0)
				{
					names = new string[] { "ROWS" }; types = new string[] { "INTEGER" }; tables = new string[] { "" };
					keys = new bool[1]; nullable = new bool[1];
					rows.Add(new object[] { reader.RecordsAffected });
				}
			}

			if (rowsPerBlock <= 0)
				rowsPerBlock = rows.Count;
			int first = (Math.Max(blockNo, 1) - 1) * rowsPerBlock;

			MemoryStream ms = new MemoryStream();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			using (XmlWriter w = XmlWriter.Create(ms, settings))
			{
				w.WriteStartElement("ResultSet");
				w.WriteStartElement("ResultSetMetaData");
				w.WriteAttributeString("statementType", sql.TrimStart().Split(' ')[0].ToUpperInvariant());
				w.WriteAttributeString("columnCount", names.Length.ToString());
				w.WriteAttributeString("rowCount", rows.Count.ToString());
				for (int i = 0; i < names.Length; i++)
				{
					w.WriteStartElement("ColumnMetaData");
					w.WriteAttributeString("ID", (i + 1).ToString());
					w.WriteAttributeString("columnName", names[i]);
					w.WriteAttributeString("columnType", types[i]);
					w.WriteAttributeString("isNullable", nullable[i] ? "true" : "false");
					w.WriteAttributeString("isPrimaryKey", keys[i] ? "true" : "false");
					w.WriteAttributeString("tableName", tables[i]);
					w.WriteEndElement();
				}
				w.WriteEndElement();
				w.WriteStartElement("ResultSetData");
				for (int r = first; r < Math.Min(rows.Count, first + rowsPerBlock); r++)
				{
					w.WriteStartElement("Row");
					w.WriteAttributeString("rowNumber", (r + 1).ToString());
					for (int i = 0; i < names.Length; i++)
					{
						object value = rows[r][i];
						w.WriteStartElement("Column");
						w.WriteAttributeString("ID", (i + 1).ToString());
						if (value is DBNull)
							w.WriteAttributeString("null", "true");
						else if (types[i].StartsWith("LONG "))
						{
							string key = "K" + m_objects.Count;
							m_objects[key] = value;
							w.WriteAttributeString("fetchKey", key);
						}
						else if (value is DateTime)
							w.WriteElementString("P", ((DateTime)value).ToString(types[i] == "TIME" ? "HH:mm:ss" : DATE_FORM));
						else
							w.WriteElementString("P", Convert.ToString(value, CultureInfo.InvariantCulture));
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}
				w.WriteEndElement();
				w.WriteEndElement();
			}
			return ms.ToArray();
		}

		// The engine's column type for a declared SQLite type; an expression without one is typed
		// by its value.
		private static string ColumnType(string declared, Type valueType)
		{
			string t = (declared ?? "").ToUpperInvariant();
			if (t.Length == 0)
				return valueType == typeof(long) ? "INTEGER" : valueType == typeof(double) ? "NUMERIC" : "VARCHAR";
			if (t.StartsWith("LONG VARCHAR"))
				return "LONG VARCHAR";
			if (t.StartsWith("LONG VARBINARY"))
				return "LONG VARBINARY";
			if (t.Contains("INT"))
				return "INTEGER";
			if (t.StartsWith("NUMERIC") || t.StartsWith("REAL") || t.StartsWith("FLOAT") || t.StartsWith("DOUBLE") || t.StartsWith("DECIMAL"))
				return "NUMERIC";
			if (t == "DATE" || t == "TIME")
				return t;
			return "VARCHAR";
		}

		#endregion

		#region Packets

		private bool ReadRequest()
		{
			byte[] head = GetBytesFromStream(4);
			if (head == null)
				return false;
			int length = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
			m_req = GetBytesFromStream(length - 4);
			return m_req != null;
		}

		private byte[] GetBytesFromStream(int count)
		{
			byte[] b = new byte[count];
			for (int n = 0, got; n < count; n += got)
				if ((got = m_stream.Read(b, n, count - n)) <= 0)
					return null;
			return b;
		}

		private void Reply(int command, int status, string text)
		{
			byte[] data = m_data.ToArray();
			m_data = new MemoryStream();
			m_data.WriteByte(2);
			m_data.WriteByte((byte)(command >> 8));
			m_data.WriteByte((byte)command);
			PutInt(status);
			PutString(text);
			m_data.Write(data, 0, data.Length);
			byte[] body = m_data.ToArray();
			byte[] length = BigEndian(body.Length + 4);
			m_stream.Write(length, 0, 4);
			m_stream.Write(body, 0, body.Length);
			m_stream.Flush();
		}

		private int GetShort()
		{
			m_pos += 2;
			return (m_req[m_pos - 2] << 8) | m_req[m_pos - 1];
		}

		private int GetInt()
		{
			m_pos += 4;
			return (m_req[m_pos - 4] << 24) | (m_req[m_pos - 3] << 16) | (m_req[m_pos - 2] << 8) | m_req[m_pos - 1];
		}

		private byte[] GetBytes(int count)
		{
			byte[] b = new byte[count];
			Array.Copy(m_req, m_pos, b, 0, count);
			m_pos += count;
			return b;
		}

		private string GetString()
		{
			return m_enc.GetString(GetBytes(GetShort()));
		}

		private void PutInt(int value)
		{
			m_data.Write(BigEndian(value), 0, 4);
		}

		private void PutString(string value)
		{
			byte[] b = m_enc.GetBytes(value);
			m_data.WriteByte((byte)(b.Length >> 8));
			m_data.WriteByte((byte)b.Length);
			m_data.Write(b, 0, b.Length);
		}

		private static byte[] BigEndian(int value)
		{
			return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
		}

		#endregion
	}
}
