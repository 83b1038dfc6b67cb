/*
 * Holds a count and an array of DirectWrite Unicode ranges.
 */
namespace Zalrafen.Fonts
{
    public struct VGlyphSet
    {
        #region GlyphSetCount
        public int GlyphSetCount;
        public SharpDX.DirectWrite.UnicodeRange[] Ranges;
        #endregion
    }
}
