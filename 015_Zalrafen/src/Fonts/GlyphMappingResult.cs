using System;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Result of mapping characters to glyphs
    /// </summary>
    [Flags]
    public enum GlyphMappingResult
    {
        /// <summary>
        /// Flags may combine; OK is zero, so test other bits with a mask.
        /// </summary>
        OK = 0,
        MultiGlyphsToSingleUnicode = 1,
        MultiUnicodesToSingleGlyph = 2,
        Error = 4
    }
}
