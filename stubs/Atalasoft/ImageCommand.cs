// Stand-in for Atalasoft DotImage's image commands (assembly Atalasoft.dotImage), which no
// registry serves: resample, overlay, crop, canvas size and pixel-format change computed for real
// on the pixels of System.Drawing bitmaps (libgdiplus ignores the interpolation mode, so scaling
// is done here). Members the project calls only.
using System;
using System.Drawing;

namespace Atalasoft.Imaging.ImageProcessing
{
	public abstract class ImageCommand
	{
		/// <summary>Applies the command; returns the result (a new image, or the same one when done in place).</summary>
		public abstract AtalaImage ApplyToImage(AtalaImage image);

		/// <summary>Applies the command; the result tells whether it is the source image itself.</summary>
		public ImageResults Apply(AtalaImage image)
		{
			AtalaImage result = ApplyToImage(image);
			return new ImageResults(result, result == image);
		}

		/// <summary>Whether the command changes the source image instead of making a new one.</summary>
		public virtual bool InPlaceProcessing { get { return false; } }

		/// <summary>Told of the progress; the commands here finish without reporting any.</summary>
		public ProgressEventHandler Progress { get; set; }
	}

	public class ImageResults
	{
		public ImageResults(AtalaImage image, bool isImageSourceImage)
		{
			Image = image;
			IsImageSourceImage = isImageSourceImage;
		}

		public AtalaImage Image { get; }
		public bool IsImageSourceImage { get; }
	}

	/// <summary>The filters: nearest neighbour; linear (the triangle); cubic (Mitchell-Netravali's family).</summary>
	public enum ResampleMethod
	{
		Default = 0,
		NearestNeighbor = 1,
		BiLinear = 2,
		BiCubic = 3,
		LinearInterpolation = 4,
		Bicubic = 5,
		HighQualityBicubic = 6,
		CubicMitchell = 7,
		BSpline = 8,
		BSpline5 = 9,
		Subpixel = 10,
		Resample = 11,
		BilinearInterpolation = 13,
	}

	/// <summary>Scales an image to a new size; the result keeps the source's pixel format.</summary>
	public class ResampleCommand : ImageCommand
	{
		private Size size;
		private ResampleMethod method;

		public ResampleCommand(Size size, ResampleMethod method)
		{
			this.size = size;
			this.method = method;
		}

		/// <summary>Scales so that the longer side becomes <paramref name="size"/>, keeping the aspect ratio.</summary>
		public ResampleCommand(int size, ResampleMethod method)
		{
			this.longSide = size;
			this.method = method;
		}

		private int longSide;

		public override AtalaImage ApplyToImage(AtalaImage image)
		{
			int sw = image.Width, sh = image.Height, dw = size.Width, dh = size.Height;
			if (longSide > 0)
			{
				dw = sw >= sh ? longSide : Math.Max(1, (int)Math.Round((double)sw * longSide / sh));
				dh = sw >= sh ? Math.Max(1, (int)Math.Round((double)sh * longSide / sw)) : longSide;
			}
			int[] source = image.GetPixels(new Rectangle(0, 0, sw, sh));
			int[][] xIndex, yIndex;
			float[][] xWeight, yWeight;
			Weights(sw, dw, out xIndex, out xWeight);
			Weights(sh, dh, out yIndex, out yWeight);

			// Rows first, into premultiplied A, R, G, B sums; then columns.
			float[] rows = new float[dw * sh * 4];
			for (int y = 0; y < sh; y++)
				for (int x = 0; x < dw; x++)
				{
					int o = (y * dw + x) * 4;
					for (int k = 0; k < xIndex[x].Length; k++)
					{
						int p = source[y * sw + xIndex[x][k]];
						float a = (p >> 24) & 255, w = xWeight[x][k] * a / 255f;
						rows[o] += xWeight[x][k] * a;
						rows[o + 1] += w * ((p >> 16) & 255);
						rows[o + 2] += w * ((p >> 8) & 255);
						rows[o + 3] += w * (p & 255);
					}
				}

			int[] result = new int[dw * dh];
			float[] sum = new float[4];
			for (int y = 0; y < dh; y++)
				for (int x = 0; x < dw; x++)
				{
					Array.Clear(sum, 0, 4);
					for (int k = 0; k < yIndex[y].Length; k++)
						for (int c = 0; c < 4; c++)
							sum[c] += yWeight[y][k] * rows[(yIndex[y][k] * dw + x) * 4 + c];
					if (sum[0] <= 0)
						continue;
					result[y * dw + x] = (Clamp(sum[0]) << 24) | (Clamp(sum[1] * 255 / sum[0]) << 16)
						| (Clamp(sum[2] * 255 / sum[0]) << 8) | Clamp(sum[3] * 255 / sum[0]);
				}

			return new AtalaImage(dw, dh, image.PixelFormat, result);
		}

		/// <summary>For each target pixel, the source pixels it takes (clamped at the edges) and their weights.</summary>
		private void Weights(int sourceLength, int targetLength, out int[][] index, out float[][] weight)
		{
			float ratio = (float)sourceLength / targetLength;
			// Shrinking widens the filter so that every source pixel counts.
			float scale = Math.Max(ratio, 1f);
			float support = Linear ? scale : 2 * scale;
			index = new int[targetLength][];
			weight = new float[targetLength][];
			for (int i = 0; i < targetLength; i++)
			{
				float center = (i + 0.5f) * ratio;
				if (method == ResampleMethod.NearestNeighbor)
				{
					index[i] = new int[] { Math.Min((int)center, sourceLength - 1) };
					weight[i] = new float[] { 1 };
					continue;
				}
				int first = (int)Math.Floor(center - 0.5f - support), last = (int)Math.Ceiling(center - 0.5f + support);
				index[i] = new int[last - first + 1];
				weight[i] = new float[last - first + 1];
				float total = 0;
				for (int j = first; j <= last; j++)
				{
					float w = Kernel((j + 0.5f - center) / scale);
					index[i][j - first] = Math.Min(Math.Max(j, 0), sourceLength - 1);
					weight[i][j - first] = w;
					total += w;
				}
				for (int k = 0; k < weight[i].Length; k++)
					weight[i][k] /= total;
			}
		}

		private bool Linear
		{
			get
			{
				return method == ResampleMethod.BiLinear || method == ResampleMethod.LinearInterpolation || method == ResampleMethod.BilinearInterpolation
					|| method == ResampleMethod.Subpixel || method == ResampleMethod.Resample;
			}
		}

		/// <summary>Linear ones: the triangle; cubic ones: Mitchell-Netravali's (B, C) kernel, with
		/// B = 0, C = 0.5 (cubic convolution) for Default and the bicubics, 1/3, 1/3 for Mitchell and
		/// 1, 0 for the B-splines.</summary>
		private float Kernel(float x)
		{
			x = Math.Abs(x);
			if (Linear)
				return Math.Max(0, 1 - x);
			float b = 0, c = 0.5f;
			if (method == ResampleMethod.CubicMitchell)
				b = c = 1 / 3f;
			else if (method == ResampleMethod.BSpline || method == ResampleMethod.BSpline5)
			{
				b = 1;
				c = 0;
			}
			if (x < 1)
				return ((12 - 9 * b - 6 * c) * x * x * x + (-18 + 12 * b + 6 * c) * x * x + (6 - 2 * b)) / 6;
			if (x < 2)
				return ((-b - 6 * c) * x * x * x + (6 * b + 30 * c) * x * x + (-12 * b - 48 * c) * x + (8 * b + 24 * c)) / 6;
			return 0;
		}

		private static int Clamp(float value)
		{
			return value <= 0 ? 0 : value >= 255 ? 255 : (int)(value + 0.5f);
		}
	}

	/// <summary>Draws an image onto another at a position, in place, blending by the overlay's
	/// alpha and converting to the target's pixel format.</summary>
	public class OverlayCommand : ImageCommand
	{
		private AtalaImage overlay;
		private Point position;

		public OverlayCommand(AtalaImage overlay, Point position)
		{
			this.overlay = overlay;
			this.position = position;
		}

		public override AtalaImage ApplyToImage(AtalaImage image)
		{
			Rectangle area = Rectangle.Intersect(new Rectangle(position, new Size(overlay.Width, overlay.Height)),
				new Rectangle(0, 0, image.Width, image.Height));
			if (area.Width <= 0 || area.Height <= 0)
				return image;

			int[] top = overlay.GetPixels(new Rectangle(area.X - position.X, area.Y - position.Y, area.Width, area.Height));
			int[] target = image.GetPixels(area);
			for (int i = 0; i < target.Length; i++)
			{
				int s = top[i], d = target[i];
				int sa = (s >> 24) & 255, da = ((d >> 24) & 255) * (255 - sa) / 255, a = sa + da;
				if (sa == 255 || a == 0)
				{
					target[i] = sa == 255 ? s : 0;
					continue;
				}
				int r = (((s >> 16) & 255) * sa + ((d >> 16) & 255) * da) / a;
				int g = (((s >> 8) & 255) * sa + ((d >> 8) & 255) * da) / a;
				int b = ((s & 255) * sa + (d & 255) * da) / a;
				target[i] = (a << 24) | (r << 16) | (g << 8) | b;
			}
			image.SetPixels(area, target);
			return image;
		}

		public override bool InPlaceProcessing { get { return true; } }
	}

	/// <summary>A copy of the image in another pixel format.</summary>
	public class ChangePixelFormatCommand : ImageCommand
	{
		private PixelFormat pixelFormat;

		public ChangePixelFormatCommand(PixelFormat pixelFormat)
		{
			this.pixelFormat = pixelFormat;
		}

		public override AtalaImage ApplyToImage(AtalaImage image)
		{
			return image.GetChangedPixelFormat(pixelFormat);
		}
	}

	/// <summary>The part of the image inside a rectangle, clipped to the image.</summary>
	public class CropCommand : ImageCommand
	{
		private Rectangle area;

		public CropCommand(Rectangle area)
		{
			this.area = area;
		}

		public override AtalaImage ApplyToImage(AtalaImage image)
		{
			Rectangle part = Rectangle.Intersect(area, new Rectangle(0, 0, image.Width, image.Height));
			if (part.Width <= 0 || part.Height <= 0)
				throw new ArgumentException("The crop rectangle lies outside the image.");
			return new AtalaImage(part.Width, part.Height, image.PixelFormat, image.GetPixels(part));
		}
	}
}

namespace Atalasoft.Imaging.ImageProcessing.Transforms
{
	/// <summary>The image placed at a position on a canvas of a new size, filled with a colour.</summary>
	public class ResizeCanvasCommand : ImageCommand
	{
		private Size size;
		private Point position;
		private Color fill;

		public ResizeCanvasCommand(Size size, Point position, Color fill)
		{
			this.size = size;
			this.position = position;
			this.fill = fill;
		}

		public override AtalaImage ApplyToImage(AtalaImage image)
		{
			int[] pixels = new int[size.Width * size.Height];
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = fill.ToArgb();
			Rectangle area = Rectangle.Intersect(new Rectangle(position, image.Size), new Rectangle(Point.Empty, size));
			if (area.Width > 0 && area.Height > 0)
			{
				int[] source = image.GetPixels(new Rectangle(area.X - position.X, area.Y - position.Y, area.Width, area.Height));
				for (int y = 0; y < area.Height; y++)
					Array.Copy(source, y * area.Width, pixels, (area.Y + y) * size.Width + area.X, area.Width);
			}
			return new AtalaImage(size.Width, size.Height, image.PixelFormat, pixels);
		}
	}
}
