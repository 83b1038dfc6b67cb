namespace Zalrafen.Fonts
{
    /// <summary>
    /// A script item of an itemized string
    /// </summary>
    public struct SCRIPT_ITEM
    {
        /// <summary>
        /// CharPos is a character index into the itemized string.
        /// </summary>
        public int CharPos;
        public SCRIPT_ANALYSIS Analysis;
    }
}
