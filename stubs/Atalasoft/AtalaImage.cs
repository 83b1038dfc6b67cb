// Stand-in for Atalasoft DotImage's AtalaImage (assembly Atalasoft.dotImage), which no registry
// serves: an image whose pixels lie in memory of its own, rows in the pixel format it names,
// handed to System.Drawing as Bitmap copies (libgdiplus frees the memory of a Bitmap made over
// outside memory when a converting LockBits ends). Members the project calls only.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Atalasoft.Imaging.Codec;

namespace Atalasoft.Imaging
{
	public class AtalaImage : IDisposable, ICloneable
	{
		private int width, height;
		private PixelFormat pixelFormat;
		private IntPtr data;
		private int stride;
		private Bitmap display;

		/// <summary>A new image of the given size and format, black (transparent with alpha).</summary>
		public AtalaImage(int width, int height, PixelFormat pixelFormat)
		{
			Allocate(width, height, pixelFormat);
			int[] pixels = new int[width * height];
			if (pixelFormat != PixelFormat.Pixel32bppBgra)
				for (int i = 0; i < pixels.Length; i++)
					pixels[i] = unchecked((int)0xFF000000);
			SetPixels(new Rectangle(0, 0, width, height), pixels);
		}

		/// <summary>A copy of pixels in memory, rows packed in the given format.</summary>
		public AtalaImage(IntPtr pixels, int width, int height, PixelFormat pixelFormat)
		{
			Allocate(width, height, pixelFormat);
			int rowBytes = width * BitsPerPixel(pixelFormat) / 8;
			byte[] row = new byte[rowBytes];
			for (int y = 0; y < height; y++)
			{
				Marshal.Copy(pixels + y * rowBytes, row, 0, rowBytes);
				Marshal.Copy(row, 0, data + y * stride, rowBytes);
			}
		}

		/// <summary>Loads a file that the registered decoders read.</summary>
		public AtalaImage(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
				Take(Decode(stream, 0, null));
		}

		public AtalaImage(Stream stream) : this(stream, null)
		{
		}

		public AtalaImage(Stream stream, ProgressEventHandler progress) : this(stream, 0, null, progress)
		{
		}

		/// <summary>Reads a frame of the stream with the decoder, or with the one that knows its format when null.</summary>
		public AtalaImage(Stream stream, int frame, ImageDecoder decoder, ProgressEventHandler progress)
		{
			Take(Decode(stream, frame, decoder));
		}

		/// <summary>A copy of a System.Drawing bitmap in the given format.</summary>
		internal AtalaImage(Bitmap source, PixelFormat pixelFormat)
		{
			Allocate(source.Width, source.Height, pixelFormat);
			Rectangle all = new Rectangle(0, 0, source.Width, source.Height);
			SetPixels(all, GetPixels(source, all));
		}

		/// <summary>An image of ARGB pixels, row by row, stored in the given format.</summary>
		internal AtalaImage(int width, int height, PixelFormat pixelFormat, int[] pixels)
		{
			Allocate(width, height, pixelFormat);
			SetPixels(new Rectangle(0, 0, width, height), pixels);
		}

		~AtalaImage()
		{
			if (data != IntPtr.Zero)
				Marshal.FreeHGlobal(data);
		}

		public int Width { get { return width; } }
		public int Height { get { return height; } }
		public Size Size { get { return new Size(width, height); } }
		public PixelFormat PixelFormat { get { return pixelFormat; } }
		public int ColorDepth { get { return BitsPerPixel(pixelFormat); } }
		public int RowStride { get { return stride; } }
		public Memory.PixelMemory PixelMemory { get { return new Memory.PixelMemory(this); } }

		/// <summary>A System.Drawing copy for showing, kept until the pixels change.</summary>
		internal Bitmap Bitmap { get { return display ?? (display = ToBitmap()); } }
		internal IntPtr Data { get { return data; } }

		/// <summary>A copy of a System.Drawing image, in the nearest format this stand-in holds; the flag is not used.</summary>
		public static AtalaImage FromBitmap(Image image, bool copy)
		{
			return FromBitmap(image);
		}

		public static AtalaImage FromBitmap(Image image)
		{
			Bitmap source = image as Bitmap;
			if (source != null)
				return new AtalaImage(source, NearestFormat(source));
			using (source = new Bitmap(image))
				return new AtalaImage(source, NearestFormat(source));
		}

		public static AtalaImage FromByteArray(byte[] bytes)
		{
			return FromByteArray(bytes, null);
		}

		public static AtalaImage FromByteArray(byte[] bytes, ProgressEventHandler progress)
		{
			using (MemoryStream stream = new MemoryStream(bytes, false))
				return new AtalaImage(stream, progress);
		}

		/// <summary>The clipboard's image, or null when it holds none.</summary>
		public static AtalaImage ImageFromClipboard(IntPtr hWnd)
		{
			Image image = Clipboard.GetImage();
			if (image == null)
				return null;
			using (image)
				return FromBitmap(image);
		}

		public void CopyToClipboard(IntPtr hWnd)
		{
			using (Bitmap copy = ToBitmap())
				Clipboard.SetImage(copy);
		}

		/// <summary>A System.Drawing copy that the caller owns.</summary>
		public Bitmap ToBitmap()
		{
			return ToBitmap(pixelFormat);
		}

		/// <summary>A System.Drawing copy in the given format.</summary>
		internal Bitmap ToBitmap(PixelFormat format)
		{
			Bitmap result = new Bitmap(width, height, ToGdi(format));
			SetPixels(result, new Rectangle(0, 0, width, height), GetPixels(new Rectangle(0, 0, width, height)));
			return result;
		}

		public Bitmap GetBitmap()
		{
			return ToBitmap();
		}

		public void Draw(Graphics graphics, Rectangle target)
		{
			graphics.DrawImage(Bitmap, target, 0, 0, width, height, GraphicsUnit.Pixel);
		}

		public Color GetPixelColor(int x, int y)
		{
			return Color.FromArgb(GetPixels(new Rectangle(x, y, 1, 1))[0]);
		}

		public AtalaImage GetChangedPixelFormat(PixelFormat pixelFormat)
		{
			return new AtalaImage(width, height, pixelFormat, GetPixels(new Rectangle(0, 0, width, height)));
		}

		public object Clone()
		{
			return GetChangedPixelFormat(pixelFormat);
		}

		public void Save(string fileName, ImageEncoder encoder, ProgressEventHandler progress)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
				encoder.Save(stream, this, progress);
		}

		public void Save(Stream stream, ImageEncoder encoder, ProgressEventHandler progress)
		{
			encoder.Save(stream, this, progress);
		}

		public void Dispose()
		{
			if (display != null)
				display.Dispose();
			if (data != IntPtr.Zero)
				Marshal.FreeHGlobal(data);
			data = IntPtr.Zero;
			GC.SuppressFinalize(this);
		}

		private void Allocate(int width, int height, PixelFormat pixelFormat)
		{
			ToGdi(pixelFormat);
			this.width = width;
			this.height = height;
			this.pixelFormat = pixelFormat;
			stride = (width * BitsPerPixel(pixelFormat) / 8 + 3) & ~3;
			data = Marshal.AllocHGlobal(Math.Max(stride * height, 1));
		}

		/// <summary>The pixels of an area as ARGB values, row by row.</summary>
		internal int[] GetPixels(Rectangle area)
		{
			int bytes = BitsPerPixel(pixelFormat) / 8;
			int[] pixels = new int[area.Width * area.Height];
			byte[] row = new byte[area.Width * bytes];
			for (int y = 0; y < area.Height; y++)
			{
				Marshal.Copy(data + (area.Y + y) * stride + area.X * bytes, row, 0, row.Length);
				for (int x = 0; x < area.Width; x++)
				{
					int o = x * bytes;
					int alpha = pixelFormat == PixelFormat.Pixel32bppBgra ? row[o + 3] : 255;
					pixels[y * area.Width + x] = alpha << 24 | row[o + 2] << 16 | row[o + 1] << 8 | row[o];
				}
			}
			return pixels;
		}

		/// <summary>Writes ARGB values into an area; without an alpha channel, alpha is dropped.</summary>
		internal void SetPixels(Rectangle area, int[] pixels)
		{
			int bytes = BitsPerPixel(pixelFormat) / 8;
			byte[] row = new byte[area.Width * bytes];
			for (int y = 0; y < area.Height; y++)
			{
				for (int x = 0; x < area.Width; x++)
				{
					int p = pixels[y * area.Width + x], o = x * bytes;
					row[o] = (byte)p;
					row[o + 1] = (byte)(p >> 8);
					row[o + 2] = (byte)(p >> 16);
					if (bytes == 4)
						row[o + 3] = pixelFormat == PixelFormat.Pixel32bppBgra ? (byte)(p >> 24) : (byte)255;
				}
				Marshal.Copy(row, 0, data + (area.Y + y) * stride + area.X * bytes, row.Length);
			}
			if (display != null)
				display.Dispose();
			display = null;
		}

		private void Take(AtalaImage image)
		{
			width = image.width;
			height = image.height;
			pixelFormat = image.pixelFormat;
			data = image.data;
			stride = image.stride;
			image.data = IntPtr.Zero;
			GC.SuppressFinalize(image);
		}

		private static AtalaImage Decode(Stream stream, int frame, ImageDecoder decoder)
		{
			if (decoder == null)
				decoder = RegisteredDecoders.GetDecoder(stream);
			if (decoder == null)
				throw new ImageReadException("Unrecognized Image Type.");
			return decoder.Read(stream, frame);
		}

		/// <summary>The format this stand-in holds a System.Drawing image in.</summary>
		internal static PixelFormat NearestFormat(Bitmap bitmap)
		{
			if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppRgb)
				return PixelFormat.Pixel32bppBgr;
			if (Image.IsAlphaPixelFormat(bitmap.PixelFormat) || (bitmap.Flags & (int)ImageFlags.HasAlpha) != 0)
				return PixelFormat.Pixel32bppBgra;
			return PixelFormat.Pixel24bppBgr;
		}

		internal static int BitsPerPixel(PixelFormat pixelFormat)
		{
			switch (pixelFormat)
			{
				case PixelFormat.Pixel24bppBgr: return 24;
				case PixelFormat.Pixel48bppBgr: return 48;
				case PixelFormat.Pixel64bppBgra: return 64;
				default: return 32;
			}
		}

		internal static System.Drawing.Imaging.PixelFormat ToGdi(PixelFormat pixelFormat)
		{
			switch (pixelFormat)
			{
				case PixelFormat.Pixel24bppBgr: return System.Drawing.Imaging.PixelFormat.Format24bppRgb;
				case PixelFormat.Pixel32bppBgr: return System.Drawing.Imaging.PixelFormat.Format32bppRgb;
				case PixelFormat.Pixel32bppBgra: return System.Drawing.Imaging.PixelFormat.Format32bppArgb;
				// System.Drawing under Mono holds no 48/64 bit or CMYK bitmaps; images here are never in them.
				default: throw new NotSupportedException("Pixel format " + pixelFormat);
			}
		}

		/// <summary>The pixels of an area as ARGB values, row by row; System.Drawing converts from the bitmap's format.</summary>
		internal static int[] GetPixels(Bitmap bitmap, Rectangle area)
		{
			int[] pixels = new int[area.Width * area.Height];
			BitmapData data = LockAll(bitmap, ImageLockMode.ReadOnly);
			for (int y = 0; y < area.Height; y++)
				Marshal.Copy(data.Scan0 + (area.Y + y) * data.Stride + area.X * 4, pixels, y * area.Width, area.Width);
			bitmap.UnlockBits(data);
			return pixels;
		}

		/// <summary>Writes ARGB values into an area; System.Drawing converts them to the bitmap's format.</summary>
		internal static void SetPixels(Bitmap bitmap, Rectangle area, int[] pixels)
		{
			BitmapData data = LockAll(bitmap, ImageLockMode.ReadWrite);
			for (int y = 0; y < area.Height; y++)
				Marshal.Copy(pixels, y * area.Width, data.Scan0 + (area.Y + y) * data.Stride + area.X * 4, area.Width);
			bitmap.UnlockBits(data);
		}

		// The whole bitmap: libgdiplus ignores the area's position when the bitmap is already 32bppArgb.
		private static BitmapData LockAll(Bitmap bitmap, ImageLockMode mode)
		{
			return bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), mode,
				System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		}
	}

	public enum PixelFormat
	{
		Pixel24bppBgr,
		Pixel32bppBgr,
		Pixel32bppBgra,
		Pixel48bppBgr,
		Pixel64bppBgra,
		Pixel32bppCmyk,
		Pixel1bppIndexed,
		Pixel4bppIndexed,
		Pixel8bppIndexed,
		Pixel8bppGrayscale,
		Pixel16bppGrayscale,
	}

	public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

	public class ProgressEventArgs : EventArgs
	{
	}

	/// <summary>Thrown by the real library when its licence is missing; this stand-in has no licence and never throws it.</summary>
	public class AtalasoftLicenseException : Exception
	{
	}

	public enum ResolutionUnit
	{
		Undefined,
		Inches,
		Centimeters,
	}

	public struct Dpi
	{
		public Dpi(double x, double y, ResolutionUnit units)
		{
			X = x;
			Y = y;
			Units = units;
		}

		public double X { get; }
		public double Y { get; }
		public ResolutionUnit Units { get; }
	}

	/// <summary>Picks an image file for a property in the property grid.</summary>
	public class AtalaImageEditor : System.Drawing.Design.UITypeEditor
	{
		public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
		{
			return System.Drawing.Design.UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
				return dialog.ShowDialog() == DialogResult.OK ? new AtalaImage(dialog.FileName) : value;
		}
	}
}

namespace Atalasoft.Imaging.Memory
{
	/// <summary>Where an image's pixels lie: rows of RowStride bytes in the image's own format.</summary>
	public class PixelMemory
	{
		private AtalaImage image;

		internal PixelMemory(AtalaImage image)
		{
			this.image = image;
		}

		public int RowStride { get { return image.RowStride; } }
		public int Height { get { return image.Height; } }

		/// <summary>The first row's address; valid while the image lives.</summary>
		public static IntPtr PixelDataFromPixelMemory(AtalaImage image)
		{
			return image.Data;
		}
	}
}
