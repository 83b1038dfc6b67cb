/*
 * Carries a string as big-endian UTF-16 bytes behind a four-byte "BEUC" prefix and converts such
 * arrays back; arrays without the prefix decode to null, which the byte constructor then turns
 * into an empty string.
 */
using System;
using System.Text;

namespace Zalrafen.OSC
{

	public struct OscUnicodeString
	{
		public string				String;

		public OscUnicodeString(byte[] bin)
			: this(GetString (bin))
		{
		}

		public OscUnicodeString(string String)
		{
			this.String = ((String == null) ? "" : String);
		}

		public byte[] GetBytes()
		{
			// Buffer is the prefix plus the encoded size; for example "AB" encodes to 4 bytes,
			// giving an 8-byte array.
			int n = Encoding.BigEndianUnicode.GetByteCount(String);
			byte[] b = new byte[4+n];
			b[0] = (byte) 'B';
			b[1] = (byte) 'E';
			b[2] = (byte) 'U';
			b[3] = (byte) 'C';
			Encoding.BigEndianUnicode.GetBytes (String, 0, String.Length, b, 4);
			return (b);
		}


		public static bool IsOscUnicodeString(byte[] b)
		{
			return    (b != null)
					&& (b.Length >= 4)
					&& (b[0] == 'B')
					&& (b[1] == 'E')
					&& (b[2] == 'U')
					&& (b[3] == 'C');
		}

		public static string GetString (byte[] b)
		{
			if (IsOscUnicodeString (b) == false)
				return (null);

			return (Encoding.BigEndianUnicode.GetString (b, 4, b.Length-4));
		}
	}

}//..end of namespace
