/*
 * Builds Atalasoft ImageInfo metadata from Direct3D 9 image information, translating the Direct3D
 * format into an Atalasoft pixel format.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;

namespace Zalrafen.ImageProc {
  public class TextureImageInfo : ImageInfo {
    /// <summary>
    /// The seven listed formats map to 24-bit BGR, and every other format falls through to 32-bit
    /// BGRA.
    /// </summary>
    public static PixelFormat TranslatePixelFormat(SlimDX.Direct3D9.Format format) {
      switch (format) {
        case SlimDX.Direct3D9.Format.R8G8B8:
        case SlimDX.Direct3D9.Format.R5G6B5:
        case SlimDX.Direct3D9.Format.X1R5G5B5:
        case SlimDX.Direct3D9.Format.R3G3B2:
        case SlimDX.Direct3D9.Format.X4R4G4B4:
        case SlimDX.Direct3D9.Format.X8B8G8R8:
        case SlimDX.Direct3D9.Format.R8G8_B8G8:
          return PixelFormat.Pixel24bppBgr;
        default:
          return PixelFormat.Pixel32bppBgra;
      }
    }

    internal TextureImageInfo(SlimDX.Direct3D9.ImageInformation imgInfo) :
      base(
      new System.Drawing.Size(imgInfo.Width, imgInfo.Height),
      TranslatePixelFormat(imgInfo.Format) == PixelFormat.Pixel24bppBgr ? 24 : 32,
      ImageType.Unknown,
      new Dpi(300, 300, ResolutionUnit.Undefined),
      TranslatePixelFormat(imgInfo.Format),
      1) {      
    }
  }
}
