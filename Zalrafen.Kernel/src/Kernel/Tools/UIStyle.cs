using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Zalrafen.Designer.Shared
{
	/// <summary>
	/// Sizes of the user interface scaled to the screen's resolution (96 dpi is 1:1), and the
	/// icons the kernel draws with. No icon art is shipped: every icon is a blank
	/// placeholder of the icon size.
	/// </summary>
	public static class UIStyle
	{
		static readonly float scale = ReadScale();

		static float ReadScale()
		{
			try
			{
				using (var g = Graphics.FromHwnd(IntPtr.Zero))
					return g.DpiX > 0 ? g.DpiX / 96f : 1f;
			}
			catch (Exception)
			{
				return 1f;
			}
		}

		/// <summary>The edge of a (square) node or property icon: 32 pixels at 96 dpi.</summary>
		public static int IconSize { get { return WithDpi(32); } }

		public static int WithDpi(int length)
		{
			return (int)Math.Round(length * scale);
		}

		public static float WithDpi(float length)
		{
			return length * scale;
		}

		public static Size WithDpi(int width, int height)
		{
			return new Size(WithDpi(width), WithDpi(height));
		}

		public static RectangleF WithDpi(RectangleF rect)
		{
			return new RectangleF(rect.X * scale, rect.Y * scale, rect.Width * scale, rect.Height * scale);
		}

		/// <summary>The rectangle scaled; with inPlace, rect is set to it too.</summary>
		public static RectangleF WithDpi(ref RectangleF rect, bool inPlace)
		{
			var r = WithDpi(rect);
			if (inPlace)
				rect = r;
			return r;
		}

		/// <summary>The icons by name ("AppIcons.…", "NodeIcons.…", "AppIconsLarge.…").</summary>
		public static class IconManager
		{
			static readonly Dictionary<string, Bitmap> images = new Dictionary<string, Bitmap>();

			/// <summary>
			/// The icon of that name: a transparent placeholder, twice the icon size for the
			/// "AppIconsLarge" set. The same name gives the same image.
			/// </summary>
			public static Bitmap LookupImage(string name)
			{
				lock (images)
				{
					Bitmap bmp;
					if (!images.TryGetValue(name ?? "", out bmp))
					{
						int size = (name ?? "").StartsWith("AppIconsLarge.", StringComparison.Ordinal) ? 2 * IconSize : IconSize;
						bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
						images[name ?? ""] = bmp;
					}
					return bmp;
				}
			}
		}
	}
}
