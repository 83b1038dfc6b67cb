/*
 * Holds two small leaf nodes, a version byte and a length-prefixed blob of raw bytes. Each Read
 * works from a tag its caller has already consumed. Each Write puts the tag back before its
 * payload, so reading and writing mirror each other byte for byte.
 */
using System;
using System.IO;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.IO.VBinaryFormatter;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
	[Tag(Tags.Version)]
	internal class VBinVersion : VBinItem
	{
		public byte Version { get; set; }

		public VBinVersion(VBinItem parent) : base(parent)
		{
		}

		public override string ToString()
		{
			return $"Version ({Version})";
		}

		static VBinVersion Read(VBinItem parent, Tags tag, BinReader bin)
		{
			if (tag == Tags.Version)
				return new VBinVersion(parent) {Version = bin.ReadByte()};

			throw new Exception($"unknown tag {tag}");
		}

		public override void Write(BinWriter bin)
		{
			bin.Write(Tags.Version);
			bin.Write(Version);
		}
	}

	[Tag(Tags.RawData)]
	internal class VBinRawData : VBinItem
	{
		public byte[] RawData { get; set; }

		public VBinRawData(VBinItem parent) : base(parent)
		{
		}

		public override string ToString()
		{
			return $"RawData ({RawData.Length} bytes)";
		}

		static VBinRawData Read(VBinItem parent, Tags tag, BinReader bin)
		{
			if (tag == Tags.RawData)
			{
				// A negative length is rejected before any buffer is allocated.
				var len = bin.ReadInt32();
				if (len < 0)
					throw new InvalidDataException($"invalid raw data length {len}");

				// grow the buffer as data actually arrives instead of trusting the declared length up front
				var buf = new byte[Math.Min(len, 81920)];

				int pos = 0;
				while (pos < len)
				{
					// When the buffer is full it doubles, capped at len, and the long cast keeps
					// the doubling from overflowing int. For example, with len 200000 the buffer
					// goes 81920, then 163840, then 200000.
					if (pos == buf.Length)
						Array.Resize(ref buf, (int)Math.Min(len, (long)buf.Length * 2));
					var n = bin.Read(buf, pos, buf.Length - pos);
					// A read that returns nothing before len bytes have arrived means the stream
					// is truncated.
					if (n <= 0)
						throw new EndOfStreamException();
					pos += n;
				}

				return new VBinRawData(parent) {RawData = buf};
			}

			throw new Exception($"unknown tag {tag}");
		}

		public override void Write(BinWriter bin)
		{
			bin.Write(Tags.RawData);
			bin.Write(RawData.Length);
			bin.Write(RawData, 0, RawData.Length);
		}
	}
}
