namespace Zalrafen.Fonts
{
    /// <summary>
    /// Glyph offset
    /// </summary>
    public struct GOFFSET
    {
        /// <summary>
        /// Both offsets are 32-bit ints, giving an 8-byte struct.
        /// </summary>
        public int U;
        public int V;
    }
}
