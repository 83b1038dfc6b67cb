// Stand-in for Atalasoft DotImage's codecs (assembly Atalasoft.dotImage), which no registry
// serves: PNG, JPEG, BMP, GIF and TIFF read and written by System.Drawing, TGA read and written
// here. Members the project calls only.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Atalasoft.Imaging.Codec
{
	public class ImageReadException : Exception
	{
		public ImageReadException(string message) : base(message)
		{
		}
	}

	public enum ImageType
	{
		Unknown,
		Bmp,
		Gif,
		Jpeg,
		Png,
		Tga,
		Tiff,
	}

	/// <summary>What an image is, without its pixels.</summary>
	public class ImageInfo
	{
		public ImageInfo(Size size, int colorDepth, ImageType imageType, Dpi resolution, PixelFormat pixelFormat, int frameCount)
		{
			Size = size;
			ColorDepth = colorDepth;
			ImageType = imageType;
			Resolution = resolution;
			PixelFormat = pixelFormat;
			FrameCount = frameCount;
		}

		public Size Size { get; }
		public int ColorDepth { get; }
		public ImageType ImageType { get; }
		public Dpi Resolution { get; }
		public PixelFormat PixelFormat { get; }
		public int FrameCount { get; }
	}

	public abstract class ImageDecoder
	{
		/// <summary>Whether the file's first bytes are of this decoder's format.</summary>
		protected internal abstract bool IsValidFormat(byte[] header);

		protected internal abstract AtalaImage Read(Stream stream, int frame);
	}

	/// <summary>The decoders in the order they are asked; TGA, which has no signature, last.</summary>
	public static class RegisteredDecoders
	{
		private static readonly ImageDecoder[] decoders =
		{
			new PngDecoder(), new JpegDecoder(), new BmpDecoder(), new GifDecoder(), new TiffDecoder(), new TgaDecoder(),
		};

		/// <summary>Decoders the program adds for formats of its own; asked after the built-in ones.</summary>
		public static readonly System.Collections.Generic.List<ImageDecoder> UnknownTypeDecoders = new System.Collections.Generic.List<ImageDecoder>();

		/// <summary>The decoder for the stream's format, or null; the stream's position stays where it was.</summary>
		public static ImageDecoder GetDecoder(Stream stream)
		{
			long start = stream.Position;
			byte[] header = new byte[18];
			int read = 0, n;
			while (read < header.Length && (n = stream.Read(header, read, header.Length - read)) > 0)
				read += n;
			stream.Position = start;
			if (read < header.Length)
				Array.Resize(ref header, read);
			foreach (ImageDecoder decoder in decoders)
				if (decoder.IsValidFormat(header))
					return decoder;
			foreach (ImageDecoder decoder in UnknownTypeDecoders)
				if (decoder.IsValidFormat(header))
					return decoder;
			return null;
		}

		internal static bool StartsWith(byte[] header, params byte[] signature)
		{
			if (header.Length < signature.Length)
				return false;
			for (int i = 0; i < signature.Length; i++)
				if (header[i] != signature[i])
					return false;
			return true;
		}
	}

	/// <summary>A format that System.Drawing decodes.</summary>
	public abstract class GdiDecoder : ImageDecoder
	{
		protected internal override AtalaImage Read(Stream stream, int frame)
		{
			MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			copy.Position = 0;
			using (Bitmap bitmap = new Bitmap(copy))
			{
				if (frame > 0)
					bitmap.SelectActiveFrame(FrameDimension.Page, frame);
				return AtalaImage.FromBitmap(bitmap);
			}
		}
	}

	public class PngDecoder : GdiDecoder
	{
		public PngDecoder()
		{
		}

		/// <summary>Decodes with the given display gamma; System.Drawing under Mono applies no file gamma, which is what 1.0 asks.</summary>
		public PngDecoder(double gamma)
		{
			Gamma = gamma;
		}

		public double Gamma { get; }

		protected internal override bool IsValidFormat(byte[] header)
		{
			return RegisteredDecoders.StartsWith(header, 0x89, (byte)'P', (byte)'N', (byte)'G');
		}
	}

	public class JpegDecoder : GdiDecoder
	{
		protected internal override bool IsValidFormat(byte[] header)
		{
			return RegisteredDecoders.StartsWith(header, 0xFF, 0xD8);
		}
	}

	public class BmpDecoder : GdiDecoder
	{
		protected internal override bool IsValidFormat(byte[] header)
		{
			return RegisteredDecoders.StartsWith(header, (byte)'B', (byte)'M');
		}
	}

	public class GifDecoder : GdiDecoder
	{
		protected internal override bool IsValidFormat(byte[] header)
		{
			return RegisteredDecoders.StartsWith(header, (byte)'G', (byte)'I', (byte)'F');
		}
	}

	public class TiffDecoder : GdiDecoder
	{
		protected internal override bool IsValidFormat(byte[] header)
		{
			return RegisteredDecoders.StartsWith(header, (byte)'I', (byte)'I', 42, 0)
				|| RegisteredDecoders.StartsWith(header, (byte)'M', (byte)'M', 0, 42);
		}
	}

	/// <summary>Truevision TGA: true colour and grey, plain or run-length coded, 8, 24 or 32 bit.</summary>
	public class TgaDecoder : ImageDecoder
	{
		protected internal override bool IsValidFormat(byte[] header)
		{
			if (header.Length < 18 || header[1] != 0)
				return false;
			int type = header[2] & ~8, bits = header[16];
			return (type == 2 && (bits == 24 || bits == 32)) || (type == 3 && bits == 8);
		}

		protected internal override AtalaImage Read(Stream stream, int frame)
		{
			BinaryReader reader = new BinaryReader(stream);
			byte[] header = reader.ReadBytes(18);
			if (!IsValidFormat(header))
				throw new ImageReadException("Unrecognized Image Type.");
			int width = header[12] | header[13] << 8, height = header[14] | header[15] << 8;
			int bytes = header[16] / 8;
			bool rle = (header[2] & 8) != 0, topDown = (header[17] & 0x20) != 0, alpha = bytes == 4 && (header[17] & 15) != 0;
			reader.ReadBytes(header[0]);

			int[] pixels = new int[width * height];
			int count = 0;
			while (count < pixels.Length)
			{
				int run = 1;
				bool repeat = false;
				if (rle)
				{
					int packet = reader.ReadByte();
					run = (packet & 127) + 1;
					repeat = (packet & 128) != 0;
				}
				int value = 0;
				for (int i = 0; i < run && count < pixels.Length; i++, count++)
				{
					if (i == 0 || !repeat)
					{
						byte[] p = reader.ReadBytes(bytes);
						if (p.Length < bytes)
							throw new ImageReadException("Unexpected end of TGA data.");
						value = bytes == 1 ? p[0] * 0x010101 : p[0] | p[1] << 8 | p[2] << 16;
						value |= (alpha ? p[3] : 255) << 24;
					}
					int y = count / width, x = count % width;
					pixels[(topDown ? y : height - 1 - y) * width + x] = value;
				}
			}
			return new AtalaImage(width, height, alpha ? PixelFormat.Pixel32bppBgra : PixelFormat.Pixel24bppBgr, pixels);
		}
	}

	public abstract class ImageEncoder
	{
		public abstract void Save(Stream stream, AtalaImage image, ProgressEventHandler progress);
	}

	/// <summary>A format that System.Drawing writes; without alpha, images are written as 24 bit RGB.</summary>
	public abstract class GdiEncoder : ImageEncoder
	{
		internal abstract ImageFormat Format { get; }

		internal virtual bool KeepsAlpha { get { return true; } }

		/// <summary>
		/// The progress handler is ignored, so saving raises no progress events, unlike DotImage,
		/// whose encoders report progress through it.
		/// </summary>
		public override void Save(Stream stream, AtalaImage image, ProgressEventHandler progress)
		{
			PixelFormat format = KeepsAlpha && image.PixelFormat == PixelFormat.Pixel32bppBgra
				? PixelFormat.Pixel32bppBgra : PixelFormat.Pixel24bppBgr;
			using (Bitmap bitmap = image.ToBitmap(format))
				bitmap.Save(stream, Format);
		}
	}

	public class TiffEncoder : GdiEncoder
	{
		internal override ImageFormat Format { get { return ImageFormat.Tiff; } }
	}

	public class PngEncoder : GdiEncoder
	{
		internal override ImageFormat Format { get { return ImageFormat.Png; } }
	}

	public class JpegEncoder : GdiEncoder
	{
		internal override ImageFormat Format { get { return ImageFormat.Jpeg; } }
		internal override bool KeepsAlpha { get { return false; } }
	}

	public class BmpEncoder : GdiEncoder
	{
		internal override ImageFormat Format { get { return ImageFormat.Bmp; } }
		internal override bool KeepsAlpha { get { return false; } }
	}

	/// <summary>Uncompressed true-colour TGA, rows top down; 32 bit with alpha, else 24 bit.</summary>
	public class TgaEncoder : ImageEncoder
	{
		/// <summary>
		/// The progress handler is ignored here too, so writing a TGA raises no progress events,
		/// unlike DotImage.
		/// </summary>
		public override void Save(Stream stream, AtalaImage image, ProgressEventHandler progress)
		{
			bool alpha = image.PixelFormat == PixelFormat.Pixel32bppBgra;
			int bytes = alpha ? 4 : 3;
			byte[] header = new byte[18];
			header[2] = 2;
			header[12] = (byte)image.Width;
			header[13] = (byte)(image.Width >> 8);
			header[14] = (byte)image.Height;
			header[15] = (byte)(image.Height >> 8);
			header[16] = (byte)(bytes * 8);
			header[17] = (byte)(0x20 | (alpha ? 8 : 0));
			stream.Write(header, 0, header.Length);

			int[] pixels = image.GetPixels(new Rectangle(0, 0, image.Width, image.Height));
			byte[] data = new byte[pixels.Length * bytes];
			for (int i = 0; i < pixels.Length; i++)
				for (int c = 0; c < bytes; c++)
					data[i * bytes + c] = (byte)(pixels[i] >> (8 * c));
			stream.Write(data, 0, data.Length);
		}
	}
}
