// Stand-in for Atalasoft DotImage's encoders (assembly Atalasoft.dotImage), which no registry
// serves: TIFF written by System.Drawing's encoder. Members the project calls only.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Atalasoft.Imaging.Codec
{
	public abstract class ImageEncoder
	{
		public abstract void Save(Stream stream, AtalaImage image, ProgressEventHandler progress);
	}

	public class TiffEncoder : ImageEncoder
	{
		public override void Save(Stream stream, AtalaImage image, ProgressEventHandler progress)
		{
			// 32bppBgr carries no alpha: written as 24 bit RGB.
			if (image.PixelFormat == PixelFormat.Pixel32bppBgr)
			{
				using (Bitmap rgb = AtalaImage.Convert(image.Bitmap, PixelFormat.Pixel24bppBgr))
					rgb.Save(stream, ImageFormat.Tiff);
			}
			else
				image.Bitmap.Save(stream, ImageFormat.Tiff);
		}
	}
}
