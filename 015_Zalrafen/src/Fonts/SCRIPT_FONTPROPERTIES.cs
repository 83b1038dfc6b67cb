namespace Zalrafen.Fonts
{
    /// <summary>
    /// Font properties used in script shaping
    /// </summary>
    public struct SCRIPT_FONTPROPERTIES
    {
        /// <summary>
        /// Field order and widths fix the struct layout, so do not reorder them.
        /// </summary>
        public int Bytes;
        public short Blank;
        public short Default;
        public short Invalid;
        public short Kashida;
        public int KashidaWidth;
    }
}
