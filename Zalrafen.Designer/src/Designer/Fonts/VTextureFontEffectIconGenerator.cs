/*
 * Draws the letter A in Arial at 48 by 48 with a texture font effect, as a preview bitmap, or
 * returns null.
 */
using System.Drawing;
using Zalrafen.Fonts;
using System.Windows.Media;

namespace Zalrafen.Designer.Fonts
{
  public static class VTextureFontEffectIconGenerator
  {
    static VTypeface2 previewTypeface = null;
    static Typeface typeface = null;
    public static Bitmap CreatePreview( Bitmap reuse, ITextureFontEffect effect )
    {
      // The typeface is cached after the first lookup; a failed parse is retried on the next call.
      if (previewTypeface==null)
      {
        previewTypeface = VTypeface2.ParseTypeface("Arial");
        if (previewTypeface != null)
            previewTypeface.TryGetTypeface(null, out typeface);
      }
      try
      {
        if (typeface!=null)
          return VTypeface2.DrawTextOnBitmap(reuse, typeface, "A", 0, 48, 48, false, effect);
      }
      catch
      {
      }
		return null;
    }
  }
}
