/*
 * Serializes and parses OSC packets as big-endian, 4-byte-aligned bytes. ToStream hands off to the
 * subclass's Write, which builds on the static Write helpers here. FromStream buffers the stream,
 * then Read looks at the first string to choose between a bundle and a message and passes on to
 * that type's ReadBody. Every reader takes the byte array, a cursor pos passed by ref and an
 * exclusive bound end. It moves pos past what it consumed and throws OscException if a field would
 * run past end. Bundles narrow end to each element's size, so a nested read cannot run into the
 * next element.
 */
using System;
using System.IO;
using System.Text;

namespace Zalrafen.OSC
{
	/// <summary>
	/// An OSC 1.0 packet: an OscElement (an OSC message) or an OscBundle. Strings are NUL
	/// terminated and padded to 4 bytes, numbers are big-endian.
	/// </summary>
	public abstract class OscMessage
	{
		// --------------------------------------------------------
		/// <summary>
		/// Reads one packet from the rest of the stream. Data that is no OSC packet gives null.
		/// </summary>
		public static OscMessage FromStream (Stream stream)
		{
			// The copy reads to the end of the source stream, and errors while copying fall
			// outside the try below, so they still propagate.
			MemoryStream ms = new MemoryStream ();
			stream.CopyTo (ms);
			byte[] data = ms.ToArray ();

			try
			{
				int pos = 0;
				return (Read (data, ref pos, data.Length));
			}
			catch (Exception)
			{
				// Any exception thrown while parsing gives null, including index errors, not only
				// OscException.
				return (null);
			}
		}

		// --------------------------------------------------------
		public void ToStream (Stream stream)
		{
			Write (stream);
		}

		// --------------------------------------------------------
		internal abstract void Write (Stream stream);

		// --------------------------------------------------------
		internal static OscMessage Read (byte[] data, ref int pos, int end)
		{
			// The first padded string decides the kind: "#bundle" is a bundle, anything starting
			// with '/' is a message address, and everything else, an empty string included, is
			// rejected.
			string head = ReadString (data, ref pos, end);

			if (head == "#bundle")
				return (OscBundle.ReadBody (data, ref pos, end));

			if (head.StartsWith ("/"))
				return (OscElement.ReadBody (head, data, ref pos, end));

			throw new OscException ("Not an OSC packet: " + head);
		}

		#region Wire format
		// --------------------------------------------------------
		internal static void WriteString (Stream s, string value)
		{
			// Example: "/abc" is 4 bytes, so n = 4 - 0 = 4 NULs follow, 8 bytes in all; "/ab" gets
			// 1 NUL.
			byte[] b = Encoding.UTF8.GetBytes (value);
			s.Write (b, 0, b.Length);
			// At least one NUL, then up to the next multiple of 4.
			for (int n = 4 - (b.Length & 3); n > 0; n--)
				s.WriteByte (0);
		}

		// --------------------------------------------------------
		internal static void WriteBlob (Stream s, byte[] value)
		{
			WriteInt32 (s, value.Length);
			s.Write (value, 0, value.Length);
			// Unlike strings, blobs need no terminator; the final & 3 makes the padding 0 when the
			// length is already a multiple of 4. Example: 5 bytes get 3 pad bytes, 8 bytes get
			// none.
			for (int n = (4 - (value.Length & 3)) & 3; n > 0; n--)
				s.WriteByte (0);
		}

		// --------------------------------------------------------
		internal static void WriteInt32 (Stream s, int value)
		{
			// Most significant byte first; each cast keeps only the low 8 bits of the shifted
			// value.
			s.WriteByte ((byte) (value >> 24));
			s.WriteByte ((byte) (value >> 16));
			s.WriteByte ((byte) (value >> 8));
			s.WriteByte ((byte) value);
		}

		// --------------------------------------------------------
		internal static void WriteInt64 (Stream s, long value)
		{
			WriteInt32 (s, (int) (value >> 32));
			WriteInt32 (s, (int) value);
		}

		// --------------------------------------------------------
		internal static string ReadString (byte[] data, ref int pos, int end)
		{
			// The search stops at end, so a NUL beyond this packet's or element's bound doesn't
			// count as the terminator.
			int zero = Array.IndexOf (data, (byte) 0, pos, end - pos);
			if (zero < 0)
				throw new OscException ("OSC string without terminator");

			string value = Encoding.UTF8.GetString (data, pos, zero - pos);
			// Skips the NUL and its padding: a terminator at index 6 gives Align(7) = 8.
			pos = Align (zero + 1, end);
			return (value);
		}

		// --------------------------------------------------------
		internal static byte[] ReadBlob (byte[] data, ref int pos, int end)
		{
			int length = ReadInt32 (data, ref pos, end);
			// Checked before allocating, so a corrupt length can't cause a huge allocation or a
			// copy past end.
			if (length < 0 || length > end - pos)
				throw new OscException ("OSC blob longer than its packet");

			byte[] value = new byte[length];
			Array.Copy (data, pos, value, 0, length);
			// Example: 5 bytes read from pos 4 reach 9, aligned to 12.
			pos = Align (pos + length, end);
			return (value);
		}

		// --------------------------------------------------------
		internal static int ReadInt32 (byte[] data, ref int pos, int end)
		{
			if (end - pos < 4)
				throw new OscException ("OSC packet ends inside a number");

			// The top byte shifted by 24 lands in the sign bit, so 0xFF000000 reads back as a
			// negative int, matching what WriteInt32 wrote.
			int value = (data[pos] << 24) | (data[pos+1] << 16) | (data[pos+2] << 8) | data[pos+3];
			pos += 4;
			return (value);
		}

		// --------------------------------------------------------
		internal static long ReadInt64 (byte[] data, ref int pos, int end)
		{
			// The cast to uint stops sign extension: a low word of 0x80000000 widened as int would
			// set all 32 high bits and spoil the OR.
			long high = (uint) ReadInt32 (data, ref pos, end);
			long low = (uint) ReadInt32 (data, ref pos, end);
			return ((high << 32) | low);
		}

		// --------------------------------------------------------
		private static int Align (int pos, int end)
		{
			// Rounds up to a multiple of 4 (7 to 8, 8 stays 8). A packet whose last field lacks
			// its padding fails here.
			pos = (pos + 3) & ~3;
			if (pos > end)
				throw new OscException ("OSC packet is not padded to 4 bytes");
			return (pos);
		}
		#endregion

	} //..end of class OscMessage

}//.. end namespace
