/*
 * Drawing effects that tag text ranges for the renderer: FontRangeEffect holds only a font index,
 * while MultiDrawingEffect also carries a color and vertical offset that DrawGlyphRun copies onto
 * each glyph run.
 */
using SharpDX;

namespace Zalrafen.Fonts
{
    public class FontRangeEffect : ComObject
    {
        public int FontIndex;

        public FontRangeEffect(int fontIndex)
        {
            FontIndex = fontIndex;
        }
    }

    public class MultiDrawingEffect : ComObject
    {
        public System.Drawing.Color Color;
        public float YOffset;
        public int FontIndex;

        public MultiDrawingEffect(System.Drawing.Color color, float yOffset, int fontIndex)
        {
            Color = color;
            YOffset = yOffset;
            FontIndex = fontIndex;
        }
    }
}
