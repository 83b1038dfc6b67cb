/*
 * Reads the metadata block of a texture or font file and turns it into a serializable description
 * of a texture font. `Util.GetInfo` opens the file through a `Document` in info-only mode and
 * returns the `Info` of its info root object, or null. The `Util` getters then read values from
 * that `Info` with defaults, and raw 32-bit pixel data is turned into a `Bitmap`.
 * `TextureFontInfo.FromFile` chains these calls to fill a data-contract object whose thumbnail is
 * serialized as base64 PNG text.
 */
namespace Zalrafen.FileFormat
{
	using System;
	using System.Linq;
	using System.Text;
	using System.IO;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Runtime.Serialization;

	/// <summary>
	/// Static helpers that read values out of an `Info` produced by `GetInfo`; apart from
	/// `GetThumbnail`, they dereference `info` without a null check.
	/// </summary>
	public class Util
	{
		/// <summary>
		/// Returns an `Info` only when `Read` succeeds and the file contains an info root object;
		/// otherwise it returns null. The default object type is texture; fonts pass `TYPE_Font`.
		/// </summary>
		public static Info GetInfo(string filename, sObjectType objectType = sObjectType.TYPE_Texture)
		{
			using (var doc = new Document())
			{
				if (doc.Read(filename, objectType, forInfo: true))
				{
					var root = doc.FindRootObject(sObjectType.TYPE_Info);
					// `IntPtr.Zero` means no info root was found, so control falls through to the
					// null result.
					if (root != IntPtr.Zero)
						return doc.CreateInfo(root);
				}
			}
			return null;
		}

		/// <summary>
		/// A missing key yields `defaultValue`, which is the empty string unless the caller
		/// supplies one.
		/// </summary>
		public static string GetString(Info info, [System.ComponentModel.Localizable(false)] string key, string defaultValue = "")
		{
			string s;
			if(info.Strings.TryGetValue(key, out s))
			return s;
			return defaultValue;
		}

		/// <summary>
		/// A missing key yields `defaultValue`, which is 0 unless the caller supplies one.
		/// </summary>
		public static int GetInt(Info info, [System.ComponentModel.Localizable(false)] string key, int defaultValue = 0)
		{
			int s;
			if(info.Ints.TryGetValue(key, out s))
			return s;
			return defaultValue;
		}

		/// <summary>
		/// Builds a 32bpp ARGB bitmap from the raw thumbnail bytes, or returns null when there is
		/// no info, no data or a size mismatch.
		/// </summary>
		public static Bitmap GetThumbnail(Info info)
		{
			if (info == null || info.ThumbnailData == null)
				return null;

			int w = info.ThumbnailSizeX;
			int h = info.ThumbnailSizeY;

			// The byte count must be exactly 4 per pixel. For example, a 64 x 32 thumbnail needs
			// 8192 bytes; any other length gives null instead of a partly filled image.
			if (w * h * 4 != info.ThumbnailData.Length)
				return null;

			Bitmap bmp = new Bitmap(info.ThumbnailSizeX, info.ThumbnailSizeY, PixelFormat.Format32bppArgb);
			var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			// The bytes are copied in one block, which works because a 32bpp row is always exactly
			// w * 4 bytes with no padding. The bytes are taken in GDI+'s memory order for this
			// format: blue, green, red, alpha.
			System.Runtime.InteropServices.Marshal.Copy(info.ThumbnailData, 0, data.Scan0, w * h * 4);
			// The bits must be unlocked before the bitmap is returned and drawn.
			bmp.UnlockBits(data);
			return bmp;
		}
	}

	/// <summary>
	/// Description of a texture font. Its setters are private, so only `FromFile` or the
	/// data-contract serializer fill it. The `Order` values group the members by tens: names,
	/// origin, conversion, then glyph metrics.
	/// </summary>
	[DataContract]
	public sealed class TextureFontInfo
	{
		[DataMember(Order = 11)]
		public String Name { get; private set; }

		[DataMember(Order = 12)]
		public String NameExt { get; private set; }

		[DataMember(Order = 21)]
		public String Copyright { get; private set; }

		[DataMember(Order = 22)]
		public String URL { get; private set; }

		[DataMember(Order = 23)]
		public String License { get; private set; }

		[DataMember(Order = 24)]
		public String Source { get; private set; }

		[DataMember(Order = 25)]
		public String Revision { get; private set; }

		[DataMember(Order = 31)]
		public String Converted { get; private set; }

		[DataMember(Order = 32)]
		public String ConvertedTimeStamp { get; private set; }

		[DataMember(Order = 33)]
		public String ConvertedBy { get; private set; }

		[DataMember(Order = 34)]
		public String ConverterVersion { get; private set; }

		[DataMember(Order = 41)]
		public Int32 TextureBytes { get; private set; }

		[DataMember(Order = 42)]
		public Int32 GlyphWidth { get; private set; }

		[DataMember(Order = 43)]
		public Int32 GlyphHeight { get; private set; }

		[DataMember(Order = 44)]
		public Int32 GlyphCount { get; private set; }

		/// <summary>
		/// Serialized under the name "Thumbnail". Reading it encodes `Thumbnail` as PNG base64 each
		/// time it is called; writing it decodes back into `Thumbnail`.
		/// </summary>
		[DataMember(Order = 45, Name = "Thumbnail")]
		public String ThumbnailBase64
		{
			get
			{
				if (Thumbnail == null)
					return null;

				using (MemoryStream ms = new MemoryStream())
				{
					Thumbnail.Save(ms, ImageFormat.Png);
					ms.Flush();
					return Convert.ToBase64String(ms.ToArray());
				}
			}
			set
			{
				// Null, empty or whitespace text clears the thumbnail instead of failing to
				// decode.
				if (string.IsNullOrWhiteSpace(value))
				{
					Thumbnail = null;
					return;
				}

				// Text that is not valid base64 makes `Convert.FromBase64String` throw a
				// `FormatException`.
				using (var ms = new MemoryStream(Convert.FromBase64String(value)))
				using (var image = Image.FromStream(ms))
				{
					// We need to deepclone the Image, as the MemoryStreams get released
					Thumbnail = new Bitmap(image);
				}
			}
		}

		/// <summary>
		/// Not a data member itself, so the image crosses serialization only through
		/// `ThumbnailBase64`.
		/// </summary>
		public Bitmap Thumbnail { get; private set; }

		public override string ToString()
		{
			return string.Format("{0} {1}, {2}", Name, NameExt, Copyright);
		}

		/// <summary>
		/// Keeps creation inside `FromFile`; `DataContractSerializer` does not run constructors, so
		/// deserialization still works.
		/// </summary>
		private TextureFontInfo()
		{
		}

		/// <summary>
		/// Returns null when the file has no readable info block. Each property is looked up under
		/// its own name through `nameof`, so renaming a property changes the key that is read.
		/// </summary>
		public static TextureFontInfo FromFile(string filename)
		{
			var info = Util.GetInfo(filename, objectType: sObjectType.TYPE_Font);

			if (info == null)
				return null;

			var result = new TextureFontInfo();


			// `Name` falls back to the file name without extension, for example "fonts/Sans.fnt"
			// gives "Sans". Missing strings become empty and missing integers become 0.
			result.Name = Util.GetString(info, nameof(Name), Path.GetFileNameWithoutExtension(filename));
			result.NameExt = Util.GetString(info, nameof(NameExt));
			result.Copyright = Util.GetString(info, nameof(Copyright));
			result.URL = Util.GetString(info, nameof(URL));
			result.License = Util.GetString(info, nameof(License));
			result.Source = Util.GetString(info, nameof(Source));
			result.Converted = Util.GetString(info, nameof(Converted));
			result.ConvertedTimeStamp = Util.GetString(info, nameof(ConvertedTimeStamp));
			result.ConvertedBy = Util.GetString(info, nameof(ConvertedBy));
			result.Revision = Util.GetString(info, nameof(Revision));
			result.ConverterVersion = Util.GetString(info, nameof(ConverterVersion));
			result.TextureBytes = Util.GetInt(info, nameof(TextureBytes));
			result.GlyphWidth = Util.GetInt(info, nameof(GlyphWidth));
			result.GlyphHeight = Util.GetInt(info, nameof(GlyphHeight));
			result.GlyphCount = Util.GetInt(info, nameof(GlyphCount));
			result.Thumbnail = Util.GetThumbnail(info);

			return result;
		}
	}
}
