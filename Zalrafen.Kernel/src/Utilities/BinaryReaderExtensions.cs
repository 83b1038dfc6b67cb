/*
 * Reads big-endian integers from a BinaryReader. Each read takes exactly 2 or 4 bytes through
 * ReadExactly and joins them most significant byte first. The signed reads reuse the same bits.
 */
using System;
using System.IO;

namespace Zalrafen.Utilities
{
	/// <summary>
	/// Big-endian reads for font tables (OpenType stores every number with its most significant
	/// byte first).
	/// </summary>
	public static class BinaryReaderExtensions
	{
		public static ushort ReadUInt16_BE(this BinaryReader reader)
		{
			byte[] b = ReadExactly(reader, 2);
			return (ushort)((b[0] << 8) | b[1]);
		}

		public static short ReadInt16_BE(this BinaryReader reader)
		{
			// Bytes FF FE give 0xFFFE, which the cast turns into -2.
			return (short)ReadUInt16_BE(reader);
		}

		public static uint ReadUInt32_BE(this BinaryReader reader)
		{
			byte[] b = ReadExactly(reader, 4);
			return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
		}

		public static int ReadInt32_BE(this BinaryReader reader)
		{
			return (int)ReadUInt32_BE(reader);
		}

		static byte[] ReadExactly(BinaryReader reader, int count)
		{
			byte[] b = reader.ReadBytes(count);
			// ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
			// short read is raised here.
			if (b.Length < count)
				throw new EndOfStreamException();
			return b;
		}
	}
}
