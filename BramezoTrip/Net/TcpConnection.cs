using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

// TRIP Storage Manager Toolkit
namespace Bramezo.Trip.Net {

	// Internal helper class. Handles protocol data exchange with
	// TBAGENT process.
	internal class TcpConnection 
	{
		private System.Net.Sockets.TcpClient m_sock;

		#region Public attributes
		public bool IsConnected
		{
			get { 
				// A non-null client counts as connected, and Close always resets it to null.
				return m_sock != null;
			}
		}
		#endregion Public attributes

		protected internal void Connect(string host, int port)
		{
			// The default timeout is 60000 ms, one minute, for both sending and receiving.
			Connect(host, port, 60000);
		}

		protected internal void Connect(string host, int port, int timeout)
		{
			m_sock = new System.Net.Sockets.TcpClient(host, port);
			m_sock.ReceiveTimeout = timeout;
			m_sock.SendTimeout = timeout;
		}

		protected internal void Close()
		{
			// Errors from closing are ignored so that the socket field is always cleared.
			try
			{
				if(m_sock != null) 
				{
					m_sock.Close();
				}
			}
			catch(Exception) {}
			m_sock = null;
		}

		internal virtual void Write(NetworkPacket pkg)
		{
			BinaryWriter stream = new BinaryWriter(m_sock.GetStream());
			// ToByteArray already holds the length field, so Length + 4 is the whole array.
			stream.Write(pkg.ToByteArray(), 0, pkg.Length + 4);
			stream.Flush();
		}

		internal virtual NetworkPacket Read(System.Text.Encoding enc)
		{
			NetworkPacket pkg = new NetworkPacket(enc);

			// read 4 bytes for length
			byte[] lenBuf = new byte[10];
			Stream stream = m_sock.GetStream();
			int bytesRead = ReadInput(stream, lenBuf, 0, sizeof(int));
			int length = NetworkPacket.DecodeIntFromByte(lenBuf, 0);

			// read the actual packet
            if (length == 0)
			{
				throw new IOException("Zero packet received - connection reset by peer?");
			}

			// The length field counts its own 4 bytes, so a value of 20 leaves 16 body bytes to
			// read.
			length -= sizeof(int);
			byte[] buffer = new byte[length];
			pkg.BufferSize = length;
			int need = length;
			bytesRead = ReadInput(stream, buffer, 0, length);

			// A stream read can return fewer bytes than asked, so chunks are appended until need
			// reaches zero.
			while ((bytesRead > 0) && (need > 0)) 
			{
				need -= bytesRead;
				pkg.Append(buffer, bytesRead);

				if (need > 0)
				{
					bytesRead = ReadInput(stream, buffer, 0, need);
				}
			}
			return pkg;
		}

		// Helper method for reading
		protected internal static int ReadInput(Stream sourceStream, 
			           byte[] target, int start, int count)
		{
			// Returns 0 if there is nothing to read into.
			// Returns -1 at the end of the stream.

			if (target.Length == 0)  //if nothing to read 
			{
				// An empty target means a zero-length body, and returning 0 skips the read loop.
				return 0;  
			}

			int bytes = sourceStream.Read (target, start, count);
		            
			if (bytes == 0)
			{
				return -1;
			}

			return bytes;
		}

	}
}
