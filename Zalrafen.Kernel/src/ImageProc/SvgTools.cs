using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// SVG documents (Svg package): loading, their size, rasterizing onto a bitmap, and the bitmap as a texture.
	/// </summary>
	public static class SvgTools
	{
		public static Svg.SvgDocument Load(Stream stream, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			return Svg.SvgDocument.Open<Svg.SvgDocument>(stream);
		}

		public static Svg.SvgDocument Load(string xml, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			return Svg.SvgDocument.FromSvg<Svg.SvgDocument>(xml);
		}

		/// <summary>
		/// The document's size in whole pixels (at least 1). A side that is given is kept; the other follows the
		/// document's aspect, or is the document's own where neither is given; without a document (none loaded yet)
		/// the given sides, else 1.
		/// </summary>
		public static Size GetSize(Svg.SvgDocument document, int? width = null, int? height = null)
		{
			var size = document?.GetDimensions() ?? SizeF.Empty;
			float aspect = size.Width > 0 && size.Height > 0 ? size.Width / size.Height : 1;
			int w = width ?? (height.HasValue ? (int)Math.Round(height.Value * aspect) : (int)Math.Ceiling(size.Width));
			int h = height ?? (width.HasValue ? (int)Math.Round(width.Value / aspect) : (int)Math.Ceiling(size.Height));
			return new Size(Math.Max(1, w), Math.Max(1, h));
		}

		/// <summary>
		/// Draws the document onto a premultiplied 32-bit bitmap of the given size (the document's own size where a
		/// side is not given). The document fills the bitmap; scale and translate then move it within the bitmap, in
		/// fractions of its size.
		/// </summary>
		public static Bitmap Render(Svg.SvgDocument document, int? width, int? height, float scaleX, float scaleY, float translateX, float translateY, CancellationToken cancellationToken)
		{
			var size = document.GetDimensions();
			int w = width ?? Math.Max(1, (int)Math.Ceiling(size.Width));
			int h = height ?? Math.Max(1, (int)Math.Ceiling(size.Height));
			cancellationToken.ThrowIfCancellationRequested();

			var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
			try
			{
				using (var g = Graphics.FromImage(bmp))
				{
					g.Clear(Color.Transparent);
					g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
					g.TranslateTransform(translateX * w, translateY * h);
					g.ScaleTransform(scaleX * w / Math.Max(size.Width, 1e-6f), scaleY * h / Math.Max(size.Height, 1e-6f));
					document.Draw(g);
				}
				cancellationToken.ThrowIfCancellationRequested();
				return bmp;
			}
			catch
			{
				bmp.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Uploads a bitmap as a BGRA8 texture with the given number of mipmaps (0 for a full chain); the bitmap is
		/// disposed afterwards when asked to.
		/// </summary>
		public static VTexture CreateTexture(Bitmap bitmap, int mipmaps, bool disposeBitmap)
		{
			try
			{
				var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
				var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
				try
				{
					var para = new CreateTextureExPara();
					para.SizeX = (uint)bitmap.Width;
					para.SizeY = (uint)bitmap.Height;
					para.SourcePitch = (uint)data.Stride;
					para.Format = Zalrafen.Kernel.Engine.PixelFormat.BGRA8;
					para.DestFormat = Zalrafen.Kernel.Engine.PixelFormat.BGRA8;
					para.DestMipmaps = mipmaps;
					para.Gamma = GammaEnum.SRGB;
					return new VTexture(EngineApi.CreateTextureEx(ref para, data.Scan0, (long)data.Stride * bitmap.Height));
				}
				finally
				{
					bitmap.UnlockBits(data);
				}
			}
			finally
			{
				if (disposeBitmap)
					bitmap.Dispose();
			}
		}
	}
}
