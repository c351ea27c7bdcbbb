/*
 * Builds request packets and reads reply packets in one growable buffer. m_len is how many bytes
 * are filled, and m_pos is how far decoding has read. The request constructor writes a 3-byte
 * header, Encode calls append fields after it, and ToByteArray puts the total length in front.
 * Each decoder checks its read against m_len with Need, then moves m_pos forward.
 */
using System;
using System.Text;

// TRIP Storage Manager Toolkit
namespace Bramezo.Trip.Net {
	// One protocol packet: a 4-byte length that counts itself, then the body.
	// Integers are big-endian; strings and short data carry a 2-byte length,
	// long data a 4-byte length.
	internal class NetworkPacket
	{
		private const byte REQUEST = 1;

		private byte[] m_buf;
		private int m_len;
		private int m_pos;
		private int m_cmdNum;
		private Encoding m_enc;

		#region Constructors
		// Packet to be filled with a reply read from the TBAGENT process.
		public NetworkPacket(Encoding enc)
		{
			m_enc = enc;
			m_buf = new byte[64];
		}

		// Request packet for the given command number.
		public NetworkPacket(Toolkit tk, int command) : this(tk.GetEncoding())
		{
			m_cmdNum = command;
			// Example: command 0x0102 is written as 1, 0x01, 0x02; only the low 16 bits of the
			// number are sent.
			Append(new byte[] { REQUEST, (byte)(command >> 8), (byte)command }, 3);
		}
		#endregion

		#region Public attributes
		public int CommandNumber
		{
			get { return m_cmdNum; }
		}

		// Length of the body, without the length field.
		public int Length
		{
			get { return m_len; }
		}

		public int BufferSize
		{
			get { return m_buf.Length; }
			set { Reserve(value); }
		}

		public int Pos
		{
			get { return m_pos; }
			set { m_pos = value; }
		}
		#endregion

		#region Encoding
		public byte[] ToByteArray()
		{
			byte[] b = new byte[m_len + 4];
			// The length counts its own 4 bytes, so a 3-byte body gives a total of 7.
			PutInt(b, 0, m_len + 4);
			Array.Copy(m_buf, 0, b, 4, m_len);
			return b;
		}

		public void Append(byte[] data, int count)
		{
			Append(data, 0, count);
		}

		public void Encode(int value)
		{
			byte[] b = new byte[4];
			PutInt(b, 0, value);
			Append(b, 4);
		}

		public void Encode(char value)
		{
			// Only the low byte of the char is written.
			Append(new byte[] { (byte)value }, 1);
		}

		public void Encode(string value)
		{
			// null is sent as an empty string.
			EncodeShortData(m_enc.GetBytes(value == null ? "" : value));
		}

		public void EncodeShortData(byte[] data)
		{
			// The prefix holds the low 16 bits of the length, big-endian; e.g. 300 bytes give 0x01
			// 0x2C.
			Append(new byte[] { (byte)(data.Length >> 8), (byte)data.Length }, 2);
			Append(data, data.Length);
		}

		public void EncodeLongData(byte[] data)
		{
			EncodeLongData(data, 0, data.Length);
		}

		public void EncodeLongData(byte[] data, int offset, int count)
		{
			Encode(count);
			Append(data, offset, count);
		}
		#endregion

		#region Decoding
		public int DecodeShort()
		{
			Need(2);
			// Unsigned, so 0xFF 0xFF reads as 65535.
			int value = (m_buf[m_pos] << 8) | m_buf[m_pos + 1];
			m_pos += 2;
			return value;
		}

		public int DecodeInt()
		{
			Need(4);
			int value = DecodeIntFromByte(m_buf, m_pos);
			m_pos += 4;
			return value;
		}

		public string DecodeString()
		{
			int count = DecodeShort();
			Need(count);
			string value = m_enc.GetString(m_buf, m_pos, count);
			m_pos += count;
			return value;
		}

		public byte[] DecodeLongData()
		{
			int count = DecodeInt();
			Need(count);
			byte[] value = new byte[count];
			Array.Copy(m_buf, m_pos, value, 0, count);
			m_pos += count;
			return value;
		}

		public static int DecodeIntFromByte(byte[] data, int offset)
		{
			// A first byte of 0x80 or more gives a negative int.
			return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
		}
		#endregion

		#region Private helper methods
		private void Append(byte[] data, int offset, int count)
		{
			Reserve(m_len + count);
			Array.Copy(data, offset, m_buf, m_len, count);
			m_len += count;
		}

		private void Reserve(int size)
		{
			if (size > m_buf.Length)
				Array.Resize(ref m_buf, Math.Max(size, m_buf.Length * 2));
		}

		private void Need(int count)
		{
			// A negative count, as from a long-data length with its top bit set, is rejected with
			// the same error as a short packet.
			if (count < 0 || m_pos + count > m_len)
				throw new IndexOutOfRangeException("Packet too short.");
		}

		private static void PutInt(byte[] b, int offset, int value)
		{
			b[offset] = (byte)(value >> 24);
			b[offset + 1] = (byte)(value >> 16);
			b[offset + 2] = (byte)(value >> 8);
			b[offset + 3] = (byte)value;
		}
		#endregion
	}
}
