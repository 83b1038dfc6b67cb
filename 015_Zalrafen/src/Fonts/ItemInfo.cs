/*
 * Plain struct of layout data for one text run; all fields are public and start as zero, null or
 * false until set.
 */
namespace Zalrafen.Fonts
{
    /// <summary>
    /// Layout information of a text run
    /// </summary>
    public struct ItemInfo
    {
        public string RunText;
        public int BidiLevel;
        public VisualLayout ChrLayout;
        public VisualLayout OrigChrLayout;
        public VisualLayout ItemLayout;
        public bool SOIR;
        public bool EOIR;
        public bool IsStrongChar;
        public VisualLayout NextStrongLayout;
        public int NextStrongIndex;
    }
}
