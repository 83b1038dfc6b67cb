// Stand-in for Atalasoft DotImage's metadata readers (assembly Atalasoft.dotImage), which no
// registry serves: TIFF tags, EXIF (from JPEG or TIFF files), IPTC (from a JPEG's Photoshop block)
// and comments (JPEG COM, PNG tEXt) read for real from the file's bytes. Members the project
// calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Atalasoft.Imaging.Metadata
{
	public enum TiffTagDataType
	{
		Byte = 1, Ascii, Short, Long, Rational, SByte, Undefined, SShort, SLong, SRational, Float, Double,
	}

	/// <summary>Names of the common TIFF and EXIF tags.</summary>
	public enum TiffTagID
	{
		ImageWidth = 256, ImageLength = 257, BitsPerSample = 258, Compression = 259, PhotometricInterpretation = 262,
		ImageDescription = 270, Make = 271, Model = 272, StripOffsets = 273, Orientation = 274, SamplesPerPixel = 277,
		RowsPerStrip = 278, StripByteCounts = 279, XResolution = 282, YResolution = 283, PlanarConfiguration = 284,
		ResolutionUnit = 296, Software = 305, DateTime = 306, Artist = 315, ExtraSamples = 338, Copyright = 33432,
		ExposureTime = 33434, FNumber = 33437, ExifIfd = 34665, GpsIfd = 34853, IsoSpeedRatings = 34855,
		DateTimeOriginal = 36867, DateTimeDigitized = 36868, FocalLength = 37386, ColorSpace = 40961,
		PixelXDimension = 40962, PixelYDimension = 40963,
	}

	public class TiffTag
	{
		public TiffTag(int id, object data, TiffTagDataType type)
		{
			ID = id;
			Data = data;
			Type = type;
		}

		public int ID { get; }
		public object Data { get; set; }
		public TiffTagDataType Type { get; }

		/// <summary>"Name: value".</summary>
		public override string ToString()
		{
			string name = Enum.IsDefined(typeof(TiffTagID), ID) ? ((TiffTagID)ID).ToString() : "Tag " + ID;
			return name + ": " + Data;
		}
	}

	public class TiffTagCollection : CollectionBase
	{
		public void Add(TiffTag tag)
		{
			InnerList.Add(tag);
		}
	}

	/// <summary>The directory an EXIF tag stands in.</summary>
	public enum ExifIfd
	{
		Primary, Exif, Gps,
	}

	public class ExifTag : TiffTag
	{
		public ExifTag(int id, ExifIfd ifd, object data, TiffTagDataType type) : base(id, data, type)
		{
			Ifd = ifd;
		}

		public ExifIfd Ifd { get; }
	}

	public class ExifCollection : CollectionBase
	{
		public Stream ThumbnailStream { get; set; }
		public byte[] MakernoteHeader { get; set; }

		public void Add(ExifTag tag)
		{
			InnerList.Add(tag);
		}
	}

	/// <summary>The EXIF tags of a JPEG's APP1 block, or of a TIFF file's first directory; null when there are none.</summary>
	public class ExifParser
	{
		public ExifCollection ParseFromImage(Stream stream)
		{
			byte[] bytes = FileBytes.Read(stream);
			int start = -1;
			foreach (int[] segment in FileBytes.JpegSegments(bytes))
				if (segment[0] == 0xE1 && FileBytes.Text(bytes, segment[1], 6) == "Exif\0\0")
				{
					start = segment[1] + 6;
					break;
				}
			if (start < 0 && FileBytes.IsTiff(bytes, 0))
				start = 0;
			if (start < 0)
				return null;

			ExifCollection tags = new ExifCollection();
			TiffReader reader = new TiffReader(bytes, start);
			int ifd0 = reader.FirstDirectory;
			foreach (TiffTag tag in reader.ReadDirectory(ifd0, out _))
			{
				tags.Add(new ExifTag(tag.ID, ExifIfd.Primary, tag.Data, tag.Type));
				if (tag.ID == (int)TiffTagID.ExifIfd || tag.ID == (int)TiffTagID.GpsIfd)
					foreach (TiffTag sub in reader.ReadDirectory(Convert.ToInt32(tag.Data), out _))
						tags.Add(new ExifTag(sub.ID, tag.ID == (int)TiffTagID.ExifIfd ? ExifIfd.Exif : ExifIfd.Gps, sub.Data, sub.Type));
			}
			return tags;
		}
	}

	public class IptcTag
	{
		public IptcTag(int section, int index, string data)
		{
			Section = section;
			Index = index;
			Data = data;
		}

		/// <summary>Record and dataset in one number.</summary>
		public int ID { get { return Section * 256 + Index; } }
		public int Section { get; }
		public int Index { get; }
		public string Data { get; }
	}

	public class IptcCollection : CollectionBase
	{
		public IptcTag this[int index] { get { return (IptcTag)InnerList[index]; } }

		public void Add(IptcTag tag)
		{
			InnerList.Add(tag);
		}
	}

	/// <summary>The IPTC records in a JPEG's Photoshop block (APP13, resource 0x0404).</summary>
	public class IptcParser
	{
		public IptcCollection ParseFromImage(Stream stream)
		{
			byte[] bytes = FileBytes.Read(stream);
			IptcCollection tags = new IptcCollection();
			foreach (int[] segment in FileBytes.JpegSegments(bytes))
			{
				if (segment[0] != 0xED || FileBytes.Text(bytes, segment[1], 14) != "Photoshop 3.0\0")
					continue;
				int i = segment[1] + 14, end = segment[1] + segment[2];
				while (i + 12 <= end && FileBytes.Text(bytes, i, 4) == "8BIM")
				{
					int id = bytes[i + 4] << 8 | bytes[i + 5];
					int name = bytes[i + 6] + 1;
					i += 6 + name + (name & 1);
					int size = bytes[i] << 24 | bytes[i + 1] << 16 | bytes[i + 2] << 8 | bytes[i + 3];
					i += 4;
					if (id == 0x0404)
						for (int r = i; r + 5 <= i + size && bytes[r] == 0x1C;)
						{
							int length = bytes[r + 3] << 8 | bytes[r + 4];
							tags.Add(new IptcTag(bytes[r + 1], bytes[r + 2], Encoding.UTF8.GetString(bytes, r + 5, Math.Min(length, end - r - 5))));
							r += 5 + length;
						}
					i += size + (size & 1);
				}
			}
			return tags;
		}
	}

	public class ComText
	{
		public ComText(string key, string text)
		{
			Key = key;
			Text = text;
		}

		public string Key { get; }
		public string Text { get; }
	}

	public class ComTextCollection : CollectionBase
	{
		public ComText this[int index] { get { return (ComText)InnerList[index]; } }

		public void Add(ComText text)
		{
			InnerList.Add(text);
		}
	}

	/// <summary>A JPEG's COM blocks (key "Comment") and a PNG's tEXt chunks (keyword and text).</summary>
	public class ComTextParser
	{
		public ComTextCollection ParseFromImage(Stream stream)
		{
			byte[] bytes = FileBytes.Read(stream);
			ComTextCollection texts = new ComTextCollection();
			foreach (int[] segment in FileBytes.JpegSegments(bytes))
				if (segment[0] == 0xFE)
					texts.Add(new ComText("Comment", Encoding.UTF8.GetString(bytes, segment[1], segment[2]).TrimEnd('\0')));
			if (bytes.Length > 8 && bytes[0] == 0x89 && FileBytes.Text(bytes, 1, 3) == "PNG")
				for (int i = 8; i + 12 <= bytes.Length;)
				{
					int length = bytes[i] << 24 | bytes[i + 1] << 16 | bytes[i + 2] << 8 | bytes[i + 3];
					if (length < 0 || i + 12 + length > bytes.Length)
						break;
					if (FileBytes.Text(bytes, i + 4, 4) == "tEXt")
					{
						string chunk = Encoding.GetEncoding("ISO-8859-1").GetString(bytes, i + 8, length);
						int zero = chunk.IndexOf('\0');
						texts.Add(zero < 0 ? new ComText("", chunk) : new ComText(chunk.Substring(0, zero), chunk.Substring(zero + 1)));
					}
					i += 12 + length;
				}
			return texts;
		}
	}

	/// <summary>The file's bytes and the blocks of a JPEG.</summary>
	internal static class FileBytes
	{
		/// <summary>The whole stream from its start; its position stays where it was.</summary>
		public static byte[] Read(Stream stream)
		{
			long position = stream.Position;
			stream.Position = 0;
			MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			stream.Position = position;
			return copy.ToArray();
		}

		/// <summary>For each block before the image data: marker, start and length of its content.</summary>
		public static IEnumerable<int[]> JpegSegments(byte[] bytes)
		{
			if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
				yield break;
			for (int i = 2; i + 4 <= bytes.Length && bytes[i] == 0xFF;)
			{
				int marker = bytes[i + 1];
				if (marker == 0xD9 || marker == 0xDA)
					yield break;
				int length = bytes[i + 2] << 8 | bytes[i + 3];
				if (length < 2 || i + 2 + length > bytes.Length)
					yield break;
				yield return new[] { marker, i + 4, length - 2 };
				i += 2 + length;
			}
		}

		public static string Text(byte[] bytes, int start, int length)
		{
			return start + length <= bytes.Length ? Encoding.ASCII.GetString(bytes, start, length) : "";
		}

		public static bool IsTiff(byte[] bytes, int start)
		{
			string order = Text(bytes, start, 2);
			return (order == "II" || order == "MM") && bytes.Length >= start + 8;
		}
	}

	/// <summary>Reads the directories of a TIFF structure that starts at an offset in the bytes.</summary>
	internal class TiffReader
	{
		private static readonly int[] sizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };
		private byte[] bytes;
		private int start;
		private bool little;

		public TiffReader(byte[] bytes, int start)
		{
			this.bytes = bytes;
			this.start = start;
			little = bytes[start] == 'I';
		}

		public int FirstDirectory { get { return (int)UInt(4, 4); } }

		public List<TiffTag> ReadDirectory(int offset, out int next)
		{
			List<TiffTag> tags = new List<TiffTag>();
			next = 0;
			if (offset <= 0 || start + offset + 2 > bytes.Length)
				return tags;
			int count = (int)UInt(offset, 2);
			for (int e = 0; e < count; e++)
			{
				int entry = offset + 2 + e * 12;
				if (start + entry + 12 > bytes.Length)
					return tags;
				int id = (int)UInt(entry, 2), type = (int)UInt(entry + 2, 2), n = (int)UInt(entry + 4, 4);
				if (type < 1 || type > 12 || n < 0)
					continue;
				int size = sizes[type] * n, at = size <= 4 ? entry + 8 : (int)UInt(entry + 8, 4);
				if (start + at + size > bytes.Length || size < 0)
					continue;
				tags.Add(new TiffTag(id, Value(type, at, n), (TiffTagDataType)type));
			}
			next = (int)UInt(offset + 2 + count * 12, 4);
			return tags;
		}

		private object Value(int type, int at, int count)
		{
			if (type == 2)
				return Encoding.ASCII.GetString(bytes, start + at, count).TrimEnd('\0');
			if (type == 7)
			{
				byte[] raw = new byte[count];
				Array.Copy(bytes, start + at, raw, 0, count);
				return raw;
			}
			object[] values = new object[count];
			for (int i = 0; i < count; i++)
			{
				int o = at + i * sizes[type];
				switch (type)
				{
					case 1: values[i] = bytes[start + o]; break;
					case 6: values[i] = (sbyte)bytes[start + o]; break;
					case 3: values[i] = (ushort)UInt(o, 2); break;
					case 8: values[i] = (short)UInt(o, 2); break;
					case 4: values[i] = (uint)UInt(o, 4); break;
					case 9: values[i] = (int)UInt(o, 4); break;
					case 5: values[i] = (double)UInt(o, 4) / Math.Max(1, UInt(o + 4, 4)); break;
					case 10: values[i] = (double)(int)UInt(o, 4) / Math.Max(1, (int)UInt(o + 4, 4)); break;
					case 11: values[i] = BitConverter.ToSingle(BitConverter.GetBytes((uint)UInt(o, 4)), 0); break;
					default: values[i] = BitConverter.Int64BitsToDouble(UInt(o, 4) << (little ? 0 : 32) | UInt(o + 4, 4) << (little ? 32 : 0)); break;
				}
			}
			return count == 1 ? values[0] : values;
		}

		private long UInt(int offset, int length)
		{
			long value = 0;
			for (int i = 0; i < length; i++)
				value |= (long)bytes[start + offset + (little ? i : length - 1 - i)] << (8 * (little ? i : length - 1 - i));
			return value;
		}
	}
}

namespace Atalasoft.Imaging.Codec.Tiff
{
	using Atalasoft.Imaging.Metadata;

	public class TiffDirectory
	{
		internal TiffDirectory(TiffTagCollection tags)
		{
			Tags = tags;
		}

		public TiffTagCollection Tags { get; }
	}

	/// <summary>A TIFF file's directories (one for each image), with their tags.</summary>
	public class TiffFile
	{
		public List<TiffDirectory> Images { get; private set; }

		public void Read(Stream stream)
		{
			byte[] bytes = FileBytes.Read(stream);
			Images = new List<TiffDirectory>();
			if (!FileBytes.IsTiff(bytes, 0))
				throw new ImageReadException("Unrecognized Image Type.");
			TiffReader reader = new TiffReader(bytes, 0);
			for (int offset = reader.FirstDirectory; offset > 0 && Images.Count < 1000;)
			{
				TiffTagCollection tags = new TiffTagCollection();
				foreach (TiffTag tag in reader.ReadDirectory(offset, out offset))
					tags.Add(tag);
				Images.Add(new TiffDirectory(tags));
			}
		}
	}
}
