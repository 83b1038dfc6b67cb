// Stand-in for WPF's System.Windows font enumerations (PresentationCore): FontWeight(s), FontStyle(s),
// FontStretch(es), FlowDirection. Values and names as OpenType gives them.
using System;

namespace System.Windows
{
    public enum FlowDirection { LeftToRight, RightToLeft }

    public struct FontWeight : IFormattable
    {
        readonly int weight; // OpenType weight less 400, so default(FontWeight) is Normal
        FontWeight(int openTypeWeight) { weight = openTypeWeight - 400; }

        public static FontWeight FromOpenTypeWeight(int weightValue)
        {
            if (weightValue < 1 || weightValue > 999) throw new ArgumentOutOfRangeException("weightValue");
            return new FontWeight(weightValue);
        }
        public int ToOpenTypeWeight() { return weight + 400; }

        public static bool operator ==(FontWeight a, FontWeight b) { return a.weight == b.weight; }
        public static bool operator !=(FontWeight a, FontWeight b) { return a.weight != b.weight; }
        public static bool operator <=(FontWeight a, FontWeight b) { return a.weight <= b.weight; }
        public static bool operator >=(FontWeight a, FontWeight b) { return a.weight >= b.weight; }
        public bool Equals(FontWeight obj) { return this == obj; }
        public override bool Equals(object obj) { return obj is FontWeight && this == (FontWeight)obj; }
        public override int GetHashCode() { return weight; }
        public override string ToString() { return ToString(null, null); }
        public string ToString(string format, IFormatProvider provider)
        {
            switch (ToOpenTypeWeight())
            {
                case 100: return "Thin";
                case 200: return "ExtraLight";
                case 300: return "Light";
                case 400: return "Normal";
                case 500: return "Medium";
                case 600: return "SemiBold";
                case 700: return "Bold";
                case 800: return "ExtraBold";
                case 900: return "Black";
                case 950: return "ExtraBlack";
            }
            return ToOpenTypeWeight().ToString(provider);
        }
    }

    public static class FontWeights
    {
        public static FontWeight Thin { get { return FontWeight.FromOpenTypeWeight(100); } }
        public static FontWeight ExtraLight { get { return FontWeight.FromOpenTypeWeight(200); } }
        public static FontWeight UltraLight { get { return FontWeight.FromOpenTypeWeight(200); } }
        public static FontWeight Light { get { return FontWeight.FromOpenTypeWeight(300); } }
        public static FontWeight Normal { get { return FontWeight.FromOpenTypeWeight(400); } }
        public static FontWeight Regular { get { return FontWeight.FromOpenTypeWeight(400); } }
        public static FontWeight Medium { get { return FontWeight.FromOpenTypeWeight(500); } }
        public static FontWeight DemiBold { get { return FontWeight.FromOpenTypeWeight(600); } }
        public static FontWeight SemiBold { get { return FontWeight.FromOpenTypeWeight(600); } }
        public static FontWeight Bold { get { return FontWeight.FromOpenTypeWeight(700); } }
        public static FontWeight ExtraBold { get { return FontWeight.FromOpenTypeWeight(800); } }
        public static FontWeight UltraBold { get { return FontWeight.FromOpenTypeWeight(800); } }
        public static FontWeight Black { get { return FontWeight.FromOpenTypeWeight(900); } }
        public static FontWeight Heavy { get { return FontWeight.FromOpenTypeWeight(900); } }
        public static FontWeight ExtraBlack { get { return FontWeight.FromOpenTypeWeight(950); } }
        public static FontWeight UltraBlack { get { return FontWeight.FromOpenTypeWeight(950); } }
    }

    public struct FontStyle : IFormattable
    {
        readonly int style; // 0 normal, 1 oblique, 2 italic
        internal FontStyle(int style) { this.style = style; }

        public static bool operator ==(FontStyle a, FontStyle b) { return a.style == b.style; }
        public static bool operator !=(FontStyle a, FontStyle b) { return a.style != b.style; }
        public bool Equals(FontStyle obj) { return this == obj; }
        public override bool Equals(object obj) { return obj is FontStyle && this == (FontStyle)obj; }
        public override int GetHashCode() { return style; }
        public override string ToString() { return ToString(null, null); }
        public string ToString(string format, IFormatProvider provider)
        {
            return style == 1 ? "Oblique" : style == 2 ? "Italic" : "Normal";
        }
    }

    public static class FontStyles
    {
        public static FontStyle Normal { get { return new FontStyle(0); } }
        public static FontStyle Oblique { get { return new FontStyle(1); } }
        public static FontStyle Italic { get { return new FontStyle(2); } }
    }

    public struct FontStretch : IFormattable
    {
        readonly int stretch; // OpenType width class less 5, so default(FontStretch) is Normal
        FontStretch(int openTypeStretch) { stretch = openTypeStretch - 5; }

        public static FontStretch FromOpenTypeStretch(int stretchValue)
        {
            if (stretchValue < 1 || stretchValue > 9) throw new ArgumentOutOfRangeException("stretchValue");
            return new FontStretch(stretchValue);
        }
        public int ToOpenTypeStretch() { return stretch + 5; }

        public static bool operator ==(FontStretch a, FontStretch b) { return a.stretch == b.stretch; }
        public static bool operator !=(FontStretch a, FontStretch b) { return a.stretch != b.stretch; }
        public static bool operator <=(FontStretch a, FontStretch b) { return a.stretch <= b.stretch; }
        public static bool operator >=(FontStretch a, FontStretch b) { return a.stretch >= b.stretch; }
        public bool Equals(FontStretch obj) { return this == obj; }
        public override bool Equals(object obj) { return obj is FontStretch && this == (FontStretch)obj; }
        public override int GetHashCode() { return stretch; }
        public override string ToString() { return ToString(null, null); }
        public string ToString(string format, IFormatProvider provider)
        {
            switch (ToOpenTypeStretch())
            {
                case 1: return "UltraCondensed";
                case 2: return "ExtraCondensed";
                case 3: return "Condensed";
                case 4: return "SemiCondensed";
                case 5: return "Normal";
                case 6: return "SemiExpanded";
                case 7: return "Expanded";
                case 8: return "ExtraExpanded";
                default: return "UltraExpanded";
            }
        }
    }

    public static class FontStretches
    {
        public static FontStretch UltraCondensed { get { return FontStretch.FromOpenTypeStretch(1); } }
        public static FontStretch ExtraCondensed { get { return FontStretch.FromOpenTypeStretch(2); } }
        public static FontStretch Condensed { get { return FontStretch.FromOpenTypeStretch(3); } }
        public static FontStretch SemiCondensed { get { return FontStretch.FromOpenTypeStretch(4); } }
        public static FontStretch Normal { get { return FontStretch.FromOpenTypeStretch(5); } }
        public static FontStretch Medium { get { return FontStretch.FromOpenTypeStretch(5); } }
        public static FontStretch SemiExpanded { get { return FontStretch.FromOpenTypeStretch(6); } }
        public static FontStretch Expanded { get { return FontStretch.FromOpenTypeStretch(7); } }
        public static FontStretch ExtraExpanded { get { return FontStretch.FromOpenTypeStretch(8); } }
        public static FontStretch UltraExpanded { get { return FontStretch.FromOpenTypeStretch(9); } }
    }
}
