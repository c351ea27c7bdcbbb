using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Bramezo.Trip.Ado;
using Bramezo.Trip.Ado.Sql;
using Bramezo.Trip.Net;
using Xunit;

namespace BramezoTrip.Tests
{
	public class ConnectionTests
	{
		[Fact]
		public void OpenShowsTheSessionAndCloseEndsIt()
		{
			TripSqlConnection conn = Agent.Open();
			Assert.Equal(ConnectionState.Open, conn.State);
			Assert.StartsWith("TbAgent", conn.ServerVersion);
			Assert.StartsWith("tmp", conn.Database);
			Assert.Equal("localhost", conn.DataSource);
			conn.Close();
			Assert.Equal(ConnectionState.Closed, conn.State);
		}

		[Fact]
		public void WrongPasswordFailsWithTheAgentsText()
		{
			TripSqlConnection conn = new TripSqlConnection(Agent.ConnectionString(";Password=wrong"));
			TripAdoException ex = Assert.Throws<TripAdoException>(() => conn.Open());
			Assert.Contains("invalid user name or password", ex.Message);
			// A refused login leaves the connection Closed.
			Assert.Equal(ConnectionState.Closed, conn.State);
		}

		[Fact]
		public void EachKindOfFieldRoundTrips()
		{
			NetworkPacket request = new NetworkPacket(new Toolkit(), 1007);
			request.Encode(-5);
			request.Encode("Grüße");
			request.Encode('\0');
			request.EncodeShortData(new byte[] { 1, 2, 3 });
			request.EncodeLongData(new byte[300], 0, 260);
			byte[] wire = request.ToByteArray();
			// The written packet starts with a four-byte total length, which DecodeIntFromByte
			// reads back as the whole array length.
			Assert.Equal(wire.Length, NetworkPacket.DecodeIntFromByte(wire, 0));

			// The reader gets only the body after the length field and decodes strings with code
			// page 1252. Position 0 is skipped because the command number 1007 starts at position
			// 1.
			NetworkPacket read = new NetworkPacket(Encoding.GetEncoding(1252));
			byte[] body = new byte[wire.Length - 4];
			Array.Copy(wire, 4, body, 0, body.Length);
			read.Append(body, body.Length);
			read.Pos = 1;
			Assert.Equal(1007, read.DecodeShort());
			Assert.Equal(-5, read.DecodeInt());
			Assert.Equal("Grüße", read.DecodeString());
			// Skips the one byte written for the char '\0'. Next comes the short-data length 3,
			// whose three bytes are skipped after it.
			read.Pos++;
			Assert.Equal(3, read.DecodeShort());
			read.Pos += 3;
			Assert.Equal(260, read.DecodeLongData().Length);
			// Reading past the end throws instead of returning a value.
			Assert.Throws<IndexOutOfRangeException>(() => read.DecodeInt());
		}

		// Answers every request with the given reply body (or with a bare zero length).
		class ScriptedAgent
		{
			public int Port;

			public ScriptedAgent(byte[] body)
			{
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				Port = ((IPEndPoint)listener.LocalEndpoint).Port;
				new Thread(() => {
					using (TcpClient client = listener.AcceptTcpClient())
					{
						NetworkStream s = client.GetStream();
						s.Read(new byte[4096], 0, 4096);
						// The length field counts its own four bytes plus the body, or is 0 for a
						// null body. Reversing the BitConverter bytes puts the high byte first on
						// a little-endian machine.
						byte[] length = BitConverter.GetBytes(body == null ? 0 : body.Length + 4);
						Array.Reverse(length);
						s.Write(length, 0, 4);
						if (body != null)
							s.Write(body, 0, body.Length);
						// Keeps the socket open for a while so the client reads the reply before
						// the connection closes.
						Thread.Sleep(500);
					}
					listener.Stop();
				}) { IsBackground = true }.Start();
			}
		}

		[Fact]
		public void AReplyToAnotherCommandIsRefused()
		{
			// type, command 111 (STOP_TRIP), status 1, empty text
			ScriptedAgent agent = new ScriptedAgent(new byte[] { 2, 0, 111, 0, 0, 0, 1, 0, 0 });
			Toolkit tk = new Toolkit();
			TripNetException ex = Assert.Throws<TripNetException>(() =>
				tk.TdbStartTrip("localhost", agent.Port, "system", "manager", ECCLLanguage.LANG_DEFAULT, "", 5, false));
			// The client sent command 110 and refuses a reply tagged 111.
			Assert.Equal("Got reply to cmd #111, while waiting for #110", ex.Message);
		}

		[Fact]
		public void AZeroLengthPacketFailsTheOpen()
		{
			ScriptedAgent agent = new ScriptedAgent(null);
			TripSqlConnection conn = new TripSqlConnection("Data Source=localhost;Port=" + agent.Port + ";User ID=system;Password=x");
			TripAdoException ex = Assert.Throws<TripAdoException>(() => conn.Open());
			Assert.Contains("Zero packet received", ex.Message);
		}
	}
}
