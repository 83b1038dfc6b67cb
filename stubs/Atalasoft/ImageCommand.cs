// Stand-in for Atalasoft DotImage's image commands (assembly Atalasoft.dotImage), which no
// registry serves: resample and overlay done for real with System.Drawing. Members the project
// calls only.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Atalasoft.Imaging.ImageProcessing
{
	public abstract class ImageCommand
	{
		/// <summary>Applies the command; returns the result (a new image, or the same one when done in place).</summary>
		public abstract AtalaImage ApplyToImage(AtalaImage image);
	}

	public enum ResampleMethod
	{
		Default,
		NearestNeighbor,
		BiLinear,
		BiCubic,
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

		public override AtalaImage ApplyToImage(AtalaImage image)
		{
			Bitmap result = new Bitmap(size.Width, size.Height, AtalaImage.ToGdi(image.PixelFormat));
			using (Graphics g = Graphics.FromImage(result))
			using (ImageAttributes attributes = new ImageAttributes())
			{
				// Mirrored edges keep the border pixels from blending with the outside.
				attributes.SetWrapMode(WrapMode.TileFlipXY);
				g.CompositingMode = CompositingMode.SourceCopy;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				g.InterpolationMode = ToGdi(method);
				g.DrawImage(image.Bitmap, new Rectangle(Point.Empty, size),
					0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
			}
			return new AtalaImage(result, image.PixelFormat);
		}

		private static InterpolationMode ToGdi(ResampleMethod method)
		{
			switch (method)
			{
				case ResampleMethod.NearestNeighbor: return InterpolationMode.NearestNeighbor;
				case ResampleMethod.BiLinear: return InterpolationMode.Bilinear;
				case ResampleMethod.BiCubic: return InterpolationMode.Bicubic;
				default: return InterpolationMode.HighQualityBicubic;
			}
		}
	}

	/// <summary>Draws an image onto another at a position, in place, converting its pixel format.</summary>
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
			using (Graphics g = Graphics.FromImage(image.Bitmap))
			{
				g.InterpolationMode = InterpolationMode.NearestNeighbor;
				g.DrawImage(overlay.Bitmap, new Rectangle(position, new Size(overlay.Width, overlay.Height)),
					0, 0, overlay.Width, overlay.Height, GraphicsUnit.Pixel);
			}
			return image;
		}
	}
}
