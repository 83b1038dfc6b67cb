// Stand-in for Atalasoft DotImage's filters, effects and channel commands (assembly
// Atalasoft.dotImage), which no registry serves: blur, gaussian blur, intensify, brightness and
// contrast, saturation, invert, gamma, hue/saturation/lightness and alpha from a mask, computed
// for real on the ARGB pixels of System.Drawing bitmaps. Members the project calls only.
using System;
using System.Drawing;

namespace Atalasoft.Imaging.ImageProcessing
{
	/// <summary>A command that computes new ARGB pixels from the image's; the result keeps the source's format.</summary>
	public abstract class PixelCommand : ImageCommand
	{
		public override AtalaImage ApplyToImage(AtalaImage image)
		{
			int[] pixels = image.GetPixels(new Rectangle(0, 0, image.Width, image.Height));
			return new AtalaImage(image.Width, image.Height, image.PixelFormat, Process(pixels, image.Width, image.Height));
		}

		internal abstract int[] Process(int[] pixels, int width, int height);

		/// <summary>Maps each colour channel through a table; alpha stays.</summary>
		internal static int[] Map(int[] pixels, Func<double, double> map)
		{
			int[] table = new int[256];
			for (int i = 0; i < 256; i++)
				table[i] = Clamp(map(i));
			for (int i = 0; i < pixels.Length; i++)
			{
				int p = pixels[i];
				pixels[i] = (p & unchecked((int)0xFF000000)) | table[(p >> 16) & 255] << 16 | table[(p >> 8) & 255] << 8 | table[p & 255];
			}
			return pixels;
		}

		/// <summary>Convolves rows, then columns, with a normalised kernel, on premultiplied colours.</summary>
		internal static int[] Convolve(int[] pixels, int width, int height, float[] kernel)
		{
			int radius = kernel.Length / 2;
			float[] a = new float[pixels.Length * 4], b = new float[pixels.Length * 4];
			for (int i = 0; i < pixels.Length; i++)
			{
				int p = pixels[i];
				float alpha = (p >> 24) & 255, f = alpha / 255f;
				a[i * 4] = alpha;
				a[i * 4 + 1] = f * ((p >> 16) & 255);
				a[i * 4 + 2] = f * ((p >> 8) & 255);
				a[i * 4 + 3] = f * (p & 255);
			}
			for (int pass = 0; pass < 2; pass++)
			{
				int length = pass == 0 ? width : height, lines = pass == 0 ? height : width;
				for (int line = 0; line < lines; line++)
					for (int i = 0; i < length; i++)
					{
						int o = pass == 0 ? (line * width + i) * 4 : (i * width + line) * 4;
						for (int c = 0; c < 4; c++)
							b[o + c] = 0;
						for (int k = -radius; k <= radius; k++)
						{
							int j = Math.Min(Math.Max(i + k, 0), length - 1);
							int s = pass == 0 ? (line * width + j) * 4 : (j * width + line) * 4;
							for (int c = 0; c < 4; c++)
								b[o + c] += kernel[k + radius] * a[s + c];
						}
					}
				float[] t = a;
				a = b;
				b = t;
			}
			int[] result = new int[pixels.Length];
			for (int i = 0; i < pixels.Length; i++)
			{
				float alpha = a[i * 4];
				if (alpha <= 0)
					continue;
				result[i] = Clamp(alpha) << 24 | Clamp(a[i * 4 + 1] * 255 / alpha) << 16 | Clamp(a[i * 4 + 2] * 255 / alpha) << 8 | Clamp(a[i * 4 + 3] * 255 / alpha);
			}
			return result;
		}

		internal static int Clamp(double value)
		{
			return value <= 0 ? 0 : value >= 255 ? 255 : (int)(value + 0.5);
		}

		internal static double Luminance(int p)
		{
			return 0.299 * ((p >> 16) & 255) + 0.587 * ((p >> 8) & 255) + 0.114 * (p & 255);
		}
	}

	/// <summary>How a mask's alpha joins the image's: it replaces it, or is multiplied into it.</summary>
	public enum AlphaMergeType
	{
		Replace,
		Append,
	}
}

namespace Atalasoft.Imaging.ImageProcessing.Filters
{
	/// <summary>A box blur of size × size pixels, mixed into the image by intensity (0..100 percent).</summary>
	public class BlurCommand : PixelCommand
	{
		private double intensity;
		private int size;

		public BlurCommand(double intensity, int size)
		{
			this.intensity = intensity;
			this.size = Math.Max(1, size | 1);
		}

		internal override int[] Process(int[] pixels, int width, int height)
		{
			float[] kernel = new float[size];
			for (int i = 0; i < size; i++)
				kernel[i] = 1f / size;
			int[] blurred = Convolve(pixels, width, height, kernel);
			double mix = Math.Min(Math.Max(intensity / 100, 0), 1);
			for (int i = 0; i < pixels.Length; i++)
			{
				int p = pixels[i], q = blurred[i], r = 0;
				for (int shift = 0; shift < 32; shift += 8)
					r |= Clamp(((p >> shift) & 255) * (1 - mix) + ((q >> shift) & 255) * mix) << shift;
				pixels[i] = r;
			}
			return pixels;
		}
	}

	/// <summary>A gaussian blur of the given standard deviation, in pixels.</summary>
	public class BlurGaussianCommand : PixelCommand
	{
		private double sigma;

		public BlurGaussianCommand(double sigma)
		{
			this.sigma = sigma;
		}

		internal override int[] Process(int[] pixels, int width, int height)
		{
			if (sigma <= 0)
				return pixels;
			int radius = (int)Math.Ceiling(3 * sigma);
			float[] kernel = new float[2 * radius + 1];
			float total = 0;
			for (int i = -radius; i <= radius; i++)
				total += kernel[i + radius] = (float)Math.Exp(-i * i / (2 * sigma * sigma));
			for (int i = 0; i < kernel.Length; i++)
				kernel[i] /= total;
			return Convolve(pixels, width, height, kernel);
		}
	}

	/// <summary>Pushes colours away from mid grey: intensity 100 doubles their distance from it.</summary>
	public class IntensifyCommand : PixelCommand
	{
		private double intensity;

		public IntensifyCommand(double intensity)
		{
			this.intensity = intensity;
		}

		internal override int[] Process(int[] pixels, int width, int height)
		{
			return Map(pixels, v => 127.5 + (v - 127.5) * (1 + intensity / 100));
		}
	}
}

namespace Atalasoft.Imaging.ImageProcessing.Effects
{
	/// <summary>Brightness and contrast, each -100..100; 0 leaves the image as it is.</summary>
	public class BrightnessContrastCommand : PixelCommand
	{
		private double brightness, contrast;

		public BrightnessContrastCommand(double brightness, double contrast)
		{
			this.brightness = brightness;
			this.contrast = contrast;
		}

		internal override int[] Process(int[] pixels, int width, int height)
		{
			double c = Math.Min(Math.Max(contrast, -100), 99), factor = (100 + c) / (100 - c);
			return Map(pixels, v => (v - 127.5) * factor + 127.5 + brightness * 2.55);
		}
	}

	/// <summary>Scales each colour's distance from its grey: 0 gives grey, 1 the image as it is.</summary>
	public class SaturationCommand : PixelCommand
	{
		private double level;

		public SaturationCommand(double level)
		{
			this.level = level;
		}

		internal override int[] Process(int[] pixels, int width, int height)
		{
			for (int i = 0; i < pixels.Length; i++)
			{
				int p = pixels[i];
				double grey = Luminance(p);
				pixels[i] = (p & unchecked((int)0xFF000000)) | Clamp(grey + (((p >> 16) & 255) - grey) * level) << 16
					| Clamp(grey + (((p >> 8) & 255) - grey) * level) << 8 | Clamp(grey + ((p & 255) - grey) * level);
			}
			return pixels;
		}
	}
}

namespace Atalasoft.Imaging.ImageProcessing.Channels
{
	public class InvertCommand : PixelCommand
	{
		internal override int[] Process(int[] pixels, int width, int height)
		{
			return Map(pixels, v => 255 - v);
		}
	}

	/// <summary>Gamma correction: 1 leaves the image as it is, more than 1 brightens it.</summary>
	public class GammaCommand : PixelCommand
	{
		private double gamma;

		public GammaCommand(double gamma)
		{
			this.gamma = gamma;
		}

		internal override int[] Process(int[] pixels, int width, int height)
		{
			return Map(pixels, v => 255 * Math.Pow(v / 255, 1 / gamma));
		}
	}

	/// <summary>Shifts hue (-100..100 is -180..180 degrees) and moves saturation and lightness
	/// (-100..100) toward none or full; the first flag is not used.</summary>
	public class AdjustHslCommand : PixelCommand
	{
		private double hue, saturation, lightness;

		public AdjustHslCommand(bool relative, double hue, double saturation, double lightness)
		{
			this.hue = hue;
			this.saturation = saturation;
			this.lightness = lightness;
		}

		internal override int[] Process(int[] pixels, int width, int height)
		{
			for (int i = 0; i < pixels.Length; i++)
			{
				int p = pixels[i];
				double r = ((p >> 16) & 255) / 255.0, g = ((p >> 8) & 255) / 255.0, b = (p & 255) / 255.0;
				double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
				double l = (max + min) / 2, s = 0, h = 0, d = max - min;
				if (d > 0)
				{
					s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
					h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
					h /= 6;
				}
				h = (h + hue / 200 + 1) % 1;
				s = Move(s, saturation / 100);
				l = Move(l, lightness / 100);
				double q = l < 0.5 ? l * (1 + s) : l + s - l * s, o = 2 * l - q;
				pixels[i] = (p & unchecked((int)0xFF000000)) | Clamp(255 * Channel(o, q, h + 1 / 3.0)) << 16
					| Clamp(255 * Channel(o, q, h)) << 8 | Clamp(255 * Channel(o, q, h - 1 / 3.0));
			}
			return pixels;
		}

		private static double Move(double value, double amount)
		{
			amount = Math.Min(Math.Max(amount, -1), 1);
			return amount > 0 ? value + (1 - value) * amount : value * (1 + amount);
		}

		private static double Channel(double o, double q, double t)
		{
			t = (t + 1) % 1;
			return t < 1 / 6.0 ? o + (q - o) * 6 * t : t < 0.5 ? q : t < 2 / 3.0 ? o + (q - o) * (2 / 3.0 - t) * 6 : o;
		}
	}

	/// <summary>Sets the image's alpha from a mask's grey values, the mask placed at a position or
	/// stretched over the image; outside the mask counts as black. The result has alpha.</summary>
	public class SetAlphaFromMaskCommand : ImageCommand
	{
		private AtalaImage mask;
		private bool resize;
		private AlphaMergeType merge;
		private Point position;

		public SetAlphaFromMaskCommand(AtalaImage mask, bool resize, AlphaMergeType merge, Point position)
		{
			this.mask = mask;
			this.resize = resize;
			this.merge = merge;
			this.position = position;
		}

		public override AtalaImage ApplyToImage(AtalaImage image)
		{
			int width = image.Width, height = image.Height;
			AtalaImage source = resize && mask.Size != image.Size
				? new ResampleCommand(image.Size, ResampleMethod.BiLinear).ApplyToImage(mask) : mask;
			Point at = resize ? Point.Empty : position;
			int[] grey = source.GetPixels(new Rectangle(0, 0, source.Width, source.Height));
			int[] pixels = image.GetPixels(new Rectangle(0, 0, width, height));
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					int mx = x - at.X, my = y - at.Y, i = y * width + x;
					int alpha = mx < 0 || my < 0 || mx >= source.Width || my >= source.Height ? 0 : PixelCommand.Clamp(PixelCommand.Luminance(grey[my * source.Width + mx]));
					if (merge == AlphaMergeType.Append)
						alpha = alpha * ((pixels[i] >> 24) & 255) / 255;
					pixels[i] = (pixels[i] & 0xFFFFFF) | alpha << 24;
				}
			if (source != mask)
				source.Dispose();
			return new AtalaImage(width, height, PixelFormat.Pixel32bppBgra, pixels);
		}
	}
}
