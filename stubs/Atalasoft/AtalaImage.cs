// Stand-in for Atalasoft DotImage's AtalaImage (assembly Atalasoft.dotImage), which no registry
// serves: an image held in a System.Drawing Bitmap of the matching pixel format. Members the
// project calls only.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Atalasoft.Imaging
{
	public class AtalaImage : IDisposable
	{
		private Bitmap bitmap;
		private PixelFormat pixelFormat;

		/// <summary>A new image of the given size and format, black (transparent with alpha).</summary>
		public AtalaImage(int width, int height, PixelFormat pixelFormat)
		{
			this.pixelFormat = pixelFormat;
			bitmap = new Bitmap(width, height, ToGdi(pixelFormat));
			int[] pixels = new int[width * height];
			if (pixelFormat != PixelFormat.Pixel32bppBgra)
				for (int i = 0; i < pixels.Length; i++)
					pixels[i] = unchecked((int)0xFF000000);
			SetPixels(bitmap, new Rectangle(0, 0, width, height), pixels);
		}

		/// <summary>Loads a file that System.Drawing decodes, in the nearest format this stand-in holds.</summary>
		public AtalaImage(string fileName)
		{
			using (Bitmap loaded = new Bitmap(fileName))
			{
				if (loaded.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppRgb)
					pixelFormat = PixelFormat.Pixel32bppBgr;
				else if (Image.IsAlphaPixelFormat(loaded.PixelFormat) || (loaded.Flags & (int)ImageFlags.HasAlpha) != 0)
					pixelFormat = PixelFormat.Pixel32bppBgra;
				else
					pixelFormat = PixelFormat.Pixel24bppBgr;
				bitmap = Convert(loaded, pixelFormat);
			}
		}

		internal AtalaImage(Bitmap bitmap, PixelFormat pixelFormat)
		{
			this.bitmap = bitmap;
			this.pixelFormat = pixelFormat;
		}

		public int Width { get { return bitmap.Width; } }
		public int Height { get { return bitmap.Height; } }
		public PixelFormat PixelFormat { get { return pixelFormat; } }

		internal Bitmap Bitmap { get { return bitmap; } }

		public void Save(string fileName, Codec.ImageEncoder encoder, ProgressEventHandler progress)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
				encoder.Save(stream, this, progress);
		}

		public void Dispose()
		{
			bitmap.Dispose();
		}

		internal static System.Drawing.Imaging.PixelFormat ToGdi(PixelFormat pixelFormat)
		{
			switch (pixelFormat)
			{
				case PixelFormat.Pixel24bppBgr: return System.Drawing.Imaging.PixelFormat.Format24bppRgb;
				case PixelFormat.Pixel32bppBgr: return System.Drawing.Imaging.PixelFormat.Format32bppRgb;
				case PixelFormat.Pixel32bppBgra: return System.Drawing.Imaging.PixelFormat.Format32bppArgb;
				default: throw new NotSupportedException("Pixel format " + pixelFormat);
			}
		}

		/// <summary>A copy of the image in the given format: a pixel format change.</summary>
		internal static Bitmap Convert(Bitmap source, PixelFormat pixelFormat)
		{
			Rectangle all = new Rectangle(0, 0, source.Width, source.Height);
			Bitmap result = new Bitmap(source.Width, source.Height, ToGdi(pixelFormat));
			SetPixels(result, all, GetPixels(source, all));
			return result;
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
	}

	public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

	public class ProgressEventArgs : EventArgs
	{
	}
}
