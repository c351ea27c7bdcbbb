/*
 * Converts between booleans, text and bytes for the ADO layer, with the encoding supplied by the
 * caller.
 */
using System;
using System.Text;

namespace Bramezo.Trip.Ado
{
	class TripAdoConvert
	{
		internal static Boolean ToBoolean(Object source)
		{
			// Any non-Boolean goes through ToString, so a null source throws.
			if (source is Boolean)
				return (Boolean)source;
			else
				return ToBoolean(source.ToString());
		}

		internal static Boolean ToBoolean(String source)
		{
			if (string.Compare (source, System.Boolean.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
				return true;
			else if (string.Compare (source, System.Boolean.FalseString, StringComparison.OrdinalIgnoreCase) == 0)
				return false;
			// This point is reached only after the case-insensitive "True"/"False" checks fail;
			// anything outside these words throws InvalidCastException.
			switch (source.ToLower ())
			{
				case "yes":
				case "y":
				case "1":
				case "on":
					return true;
				case "no":
				case "n":
				case "0":
				case "off":
					return false;
				default:
					throw new InvalidCastException (String.Format ("Value \"{0}\" could not be cast into a boolean.",source));
			}
		}
		// Convert a char array (string) to a byte array
		internal static Byte[] ToBytes(Encoding enc, String str)
		{
			return enc.GetBytes(str);
		}
		// Convert a byte array into a char array (string)
		internal static String ToString(Encoding enc, Byte[] ba, int offset, int len)
		{
			Decoder deco = enc.GetDecoder();
			// A negative len means the whole array; for example, len -1 with offset 0 decodes
			// every byte.
			int blen = len >= 0 ? len : ba.Length;
			// The buffer is sized from the whole array, so it can hold the characters of any
			// sub-range.
			int allChars = deco.GetCharCount(ba, 0, ba.Length);
			char[] buf = new char[allChars];
			int actual = deco.GetChars(ba, offset, blen, buf, 0);
			return new String(buf, 0, actual);
		}
	}
}
