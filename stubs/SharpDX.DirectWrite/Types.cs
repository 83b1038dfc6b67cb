// Part of the DirectWrite stand-in (SharpDX.Direct2D1 without Windows' dwrite.dll): the enumerations, value types and
// glyph-run records of SharpDX.DirectWrite that the project uses, and the one Direct2D and WIC name it uses.
namespace SharpDX.DirectWrite
{
    public enum FactoryType { Shared = 0 }

    /// <summary>OpenType weight classes.</summary>
    public enum FontWeight
    {
        Thin = 100, ExtraLight = 200, UltraLight = 200, Light = 300, Normal = 400, Regular = 400, Medium = 500,
        DemiBold = 600, SemiBold = 600, Bold = 700, ExtraBold = 800, UltraBold = 800, Black = 900, Heavy = 900,
        ExtraBlack = 950, UltraBlack = 950,
    }

    /// <summary>OpenType width classes.</summary>
    public enum FontStretch
    {
        UltraCondensed = 1, ExtraCondensed = 2, Condensed = 3, SemiCondensed = 4, Normal = 5, Medium = 5,
        SemiExpanded = 6, Expanded = 7, ExtraExpanded = 8, UltraExpanded = 9,
    }

    public enum FontStyle { Normal = 0, Oblique = 1, Italic = 2 }

    public enum TextAlignment { Leading = 0, Trailing = 1, Center = 2, Justified = 3 }

    public enum ReadingDirection { LeftToRight = 0, RightToLeft = 1 }

    /// <summary>Wrap breaks lines between words, and inside a word that fills a line alone; Character breaks anywhere.</summary>
    public enum WordWrapping { Wrap = 0, NoWrap = 1, Character = 4 }

    /// <summary>Default takes each line's height from its fonts; Uniform gives every line the same height and baseline.</summary>
    public enum LineSpacingMethod { Default = 0, Uniform = 1 }

    public enum BreakCondition { Neutral = 0, CanBreak = 1, MayNotBreak = 2, MustBreak = 3 }

    public struct TextRange
    {
        public int StartPosition;
        public int Length;

        public TextRange(int startPosition, int length)
        {
            StartPosition = startPosition;
            Length = length;
        }
    }

    /// <summary>The extent of a laid out text, in DIPs; Top and Left are relative to the layout box.</summary>
    public struct TextMetrics
    {
        public float Left;
        public float Top;
        public float Width;
        public float WidthIncludingTrailingWhitespace;
        public float Height;
        public float LayoutWidth;
        public float LayoutHeight;
        public int MaxBidiReorderingDepth;
        public int LineCount;
    }

    /// <summary>A face's line metrics in design units, as DirectWrite takes them from the OS/2 and hhea tables.</summary>
    public struct FontMetrics
    {
        public short DesignUnitsPerEm;
        public short Ascent;
        public short Descent;
        public short LineGap;
    }

    /// <summary>A glyph's horizontal metrics in design units.</summary>
    public struct GlyphMetrics
    {
        public int LeftSideBearing;
        public int AdvanceWidth;
        public int RightSideBearing;
    }

    public struct GlyphOffset
    {
        public float AdvanceOffset;
        public float AscenderOffset;
    }

    public struct UnicodeRange
    {
        public int First;
        public int Last;
    }

    public struct InlineObjectMetrics
    {
        public float Width;
        public float Height;
        public float Baseline;
    }

    /// <summary>How far an inline object reaches past its box (named by the project's inline objects only).</summary>
    public struct OverhangMetrics
    {
    }

    /// <summary>Glyphs of one face and size, in logical order; an odd BidiLevel runs right to left.</summary>
    public class GlyphRun
    {
        public FontFace FontFace { get; set; }
        public float FontSize;
        public short[] Indices { get; set; }
        public float[] Advances { get; set; }
        public GlyphOffset[] Offsets { get; set; }
        public bool IsSideways;
        public int BidiLevel;
    }

    /// <summary>The text a glyph run stands for: its characters and where they start.</summary>
    public class GlyphRunDescription
    {
        public string Text;
        public int TextPosition;
    }
}

namespace SharpDX.Direct2D1
{
    public enum MeasuringMode { Natural = 0 }
}

namespace SharpDX.WIC
{
    /// <summary>WIC's imaging factory: the kernel's font files name it and never create it.</summary>
    public class ImagingFactory2
    {
    }
}
