// Part of the DirectWrite stand-in (SharpDX.Direct2D1 without Windows' dwrite.dll): text formats and text layouts. A
// layout maps its characters to glyphs of the fonts its ranges ask for, applies pair kerning and character spacing,
// breaks lines at hard breaks and (as its word wrapping asks) between words or characters, aligns them, orders
// right-to-left runs, and hands the runs to a renderer. There is no glyph substitution (ligatures) and no font fallback.
using System;
using System.Collections.Generic;
using System.Linq;
using SixLabors.Fonts.Unicode;

namespace SharpDX.DirectWrite
{
    /// <summary>A font (family, weight, style, stretch and size in a collection) and paragraph settings.</summary>
    public class TextFormat : ComObject
    {
        internal sealed class Settings
        {
            internal FontCollection Collection;
            internal string FamilyName;
            internal FontWeight Weight;
            internal FontStyle Style;
            internal FontStretch Stretch;
            internal float Size;
            internal TextAlignment Alignment;
            internal ReadingDirection Direction;
            internal WordWrapping Wrapping;
            internal float TabStop;
            internal LineSpacingMethod SpacingMethod;
            internal float LineSpacing, Baseline;

            internal Settings Copy() { return (Settings)MemberwiseClone(); }
        }

        internal readonly Settings Format;

        public TextFormat(Factory factory, string fontFamilyName, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize)
            : this(factory, fontFamilyName, null, fontWeight, fontStyle, fontStretch, fontSize)
        {
        }

        /// <summary>A format on the fonts of a collection, or of the installed fonts where it is null.</summary>
        public TextFormat(Factory factory, string fontFamilyName, FontCollection fontCollection, FontWeight fontWeight, FontStyle fontStyle,
            FontStretch fontStretch, float fontSize)
        {
            Format = new Settings
            {
                Collection = fontCollection ?? factory.GetSystemFontCollection(false), FamilyName = fontFamilyName,
                Weight = fontWeight, Style = fontStyle, Stretch = fontStretch, Size = fontSize, TabStop = 4 * fontSize,
            };
            NativePointer = NativeIdentity.Create(this);
        }

        internal TextFormat(Settings format)
        {
            Format = format;
            NativePointer = NativeIdentity.Create(this);
        }

        /// <summary>Another wrapper over the format at the pointer.</summary>
        protected TextFormat(IntPtr nativePointer)
            : base(nativePointer)
        {
            Format = NativeIdentity.Get<TextFormat>(nativePointer).Format;
        }

        public float FontSize { get { return Format.Size; } }
        public TextAlignment TextAlignment { get { return Format.Alignment; } set { Format.Alignment = value; Changed(); } }
        public ReadingDirection ReadingDirection { get { return Format.Direction; } set { Format.Direction = value; Changed(); } }
        public WordWrapping WordWrapping { get { return Format.Wrapping; } set { Format.Wrapping = value; Changed(); } }
        public float IncrementalTabStop { get { return Format.TabStop; } set { Format.TabStop = value; Changed(); } }

        public void SetLineSpacing(LineSpacingMethod lineSpacingMethod, float lineSpacing, float baseline)
        {
            Format.SpacingMethod = lineSpacingMethod;
            Format.LineSpacing = lineSpacing;
            Format.Baseline = baseline;
            Changed();
        }

        public void GetLineSpacing(out LineSpacingMethod lineSpacingMethod, out float lineSpacing, out float baseline)
        {
            lineSpacingMethod = Format.SpacingMethod;
            lineSpacing = Format.LineSpacing;
            baseline = Format.Baseline;
        }

        internal virtual void Changed() { }
    }

    /// <summary>A text laid out in a box of the format's settings, with font, size, effect and object ranges.</summary>
    public class TextLayout : TextFormat
    {
        /// <summary>What a layout and every wrapper over it share.</summary>
        sealed class State
        {
            internal string Text;
            internal float MaxWidth, MaxHeight;
            internal string[] Family;
            internal FontWeight[] Weight;
            internal FontStyle[] Style;
            internal FontStretch[] Stretch;
            internal float[] Size, Leading, Trailing, MinimumAdvance;
            internal bool[] Kerning;
            internal ComObject[] Effect;
            internal InlineObject[] Inline;
            internal List<Line> Lines;        // null until laid out
            internal TextMetrics Metrics;
        }

        /// <summary>One glyph, inline object or hard line break, in text order.</summary>
        sealed class Cluster
        {
            internal int Position, Length, CodePoint;
            internal FontFaceData Face;
            internal float Size, Advance, Ascent, Descent, LeadingOffset;
            internal short Glyph;
            internal ComObject Effect;
            internal InlineObject Inline;
            internal InlineObjectMetrics InlineMetrics;
            internal bool Space, Tab, HardBreak, BreakAfter, NoBreakAfter;
            internal int Level;
            internal float X;                  // left edge, set per line
        }

        sealed class Line
        {
            internal List<Cluster> Clusters;
            internal float Top, Height, Baseline, Left, Width, FullWidth;
        }

        readonly State state;

        public TextLayout(Factory factory, string text, TextFormat textFormat, float maxWidth, float maxHeight)
            : base(textFormat.Format.Copy())
        {
            text = text ?? string.Empty;
            int n = text.Length;
            state = new State
            {
                Text = text, MaxWidth = maxWidth, MaxHeight = maxHeight,
                Family = Enumerable.Repeat(Format.FamilyName, n).ToArray(), Weight = Enumerable.Repeat(Format.Weight, n).ToArray(),
                Style = Enumerable.Repeat(Format.Style, n).ToArray(), Stretch = Enumerable.Repeat(Format.Stretch, n).ToArray(),
                Size = Enumerable.Repeat(Format.Size, n).ToArray(), Leading = new float[n], Trailing = new float[n],
                MinimumAdvance = new float[n], Kerning = new bool[n], Effect = new ComObject[n], Inline = new InlineObject[n],
            };
        }

        /// <summary>Another wrapper over the layout at the pointer.</summary>
        protected TextLayout(IntPtr nativePointer)
            : base(nativePointer)
        {
            state = NativeIdentity.Get<TextLayout>(nativePointer).state;
        }

        internal override void Changed() { state.Lines = null; }

        void Set<T>(T[] values, T value, TextRange range)
        {
            int end = (int)Math.Min((long)range.StartPosition + range.Length, values.Length);
            for (int i = Math.Max(0, range.StartPosition); i < end; i++)
                values[i] = value;
            Changed();
        }

        public void SetDrawingEffect(ComObject drawingEffect, TextRange textRange) { Set(state.Effect, drawingEffect, textRange); }
        public void SetInlineObject(InlineObject inlineObject, TextRange textRange) { Set(state.Inline, inlineObject, textRange); }
        public void SetFontFamilyName(string fontFamilyName, TextRange textRange) { Set(state.Family, fontFamilyName, textRange); }
        public void SetFontWeight(FontWeight fontWeight, TextRange textRange) { Set(state.Weight, fontWeight, textRange); }
        public void SetFontStyle(FontStyle fontStyle, TextRange textRange) { Set(state.Style, fontStyle, textRange); }
        public void SetFontStretch(FontStretch fontStretch, TextRange textRange) { Set(state.Stretch, fontStretch, textRange); }
        public void SetFontSize(float fontSize, TextRange textRange) { Set(state.Size, fontSize, textRange); }

        /// <summary>Pair kerning from the fonts' kerning tables, between characters of the range.</summary>
        public void SetPairKerning(bool isPairKerningEnabled, TextRange textRange) { Set(state.Kerning, isPairKerningEnabled, textRange); }

        /// <summary>Space before and after each character of the range, and the least advance it takes.</summary>
        public void SetCharacterSpacing(float leadingSpacing, float trailingSpacing, float minimumAdvanceWidth, TextRange textRange)
        {
            Set(state.Leading, leadingSpacing, textRange);
            Set(state.Trailing, trailingSpacing, textRange);
            Set(state.MinimumAdvance, minimumAdvanceWidth, textRange);
        }

        public TextMetrics Metrics
        {
            get { Layout(); return state.Metrics; }
        }

        /// <summary>
        /// Hands the renderer each line's glyph runs (one font, size, effect and direction each, in text order; an odd
        /// bidi level's origin is its right edge) and inline objects (origin at their top left).
        /// </summary>
        public void Draw(TextRenderer renderer, float originX, float originY)
        {
            Layout();
            foreach (var line in state.Lines)
            {
                float baseline = originY + line.Top + line.Baseline;
                var c = line.Clusters.Where(k => !k.HardBreak).ToList();
                for (int i = 0; i < c.Count;)
                {
                    Cluster first = c[i];
                    bool rtl = (first.Level & 1) != 0;
                    if (first.Inline != null)
                    {
                        renderer.DrawInlineObject(null, originX + first.X, baseline - first.InlineMetrics.Baseline, first.Inline, false, rtl, first.Effect);
                        i++;
                        continue;
                    }
                    int end = i + 1;
                    while (end < c.Count && c[end].Inline == null && c[end].Face == first.Face && c[end].Size == first.Size
                        && c[end].Effect == first.Effect && c[end].Level == first.Level)
                        end++;
                    var run = c.GetRange(i, end - i);
                    var glyphRun = new GlyphRun
                    {
                        FontFace = first.Face.FontFace, FontSize = first.Size, BidiLevel = first.Level,
                        Indices = run.Select(k => k.Glyph).ToArray(), Advances = run.Select(k => k.Advance).ToArray(),
                        Offsets = run.Select(k => new GlyphOffset { AdvanceOffset = k.LeadingOffset }).ToArray(),
                    };
                    // DirectWrite's glyph run description also carries the locale name and the
                    // cluster map from text to glyphs; this stub fills in only the text and its
                    // position.
                    var description = new GlyphRunDescription
                    {
                        TextPosition = first.Position,
                        Text = state.Text.Substring(first.Position, run[run.Count - 1].Position + run[run.Count - 1].Length - first.Position),
                    };
                    float x = rtl ? first.X + first.Advance : first.X;
                    renderer.DrawGlyphRun(null, originX + x, baseline, Direct2D1.MeasuringMode.Natural, glyphRun, description, first.Effect);
                    i = end;
                }
            }
        }

        void Layout()
        {
            if (state.Lines != null) return;
            var clusters = Shape();
            var lines = new List<Line>();
            int start = 0;
            do
            {
                int end = BreakLine(clusters, start);
                lines.Add(new Line { Clusters = clusters.GetRange(start, end - start) });
                start = end;
            }
            while (start < clusters.Count);
            if (clusters.Count > 0 && clusters[clusters.Count - 1].HardBreak)
                lines.Add(new Line { Clusters = new List<Cluster>() });   // the empty line after a final line break

            float top = 0;
            var m = new TextMetrics { LayoutWidth = state.MaxWidth, LayoutHeight = state.MaxHeight, LineCount = lines.Count, MaxBidiReorderingDepth = 1 };
            float left = float.MaxValue, right = float.MinValue, fullRight = float.MinValue;
            for (int i = 0; i < lines.Count; i++)
            {
                Line line = lines[i];
                Place(line, i + 1 == lines.Count || line.Clusters.Count > 0 && line.Clusters[line.Clusters.Count - 1].HardBreak);
                line.Top = top;
                top += line.Height;
                left = Math.Min(left, line.Left);
                right = Math.Max(right, line.Left + line.Width);
                fullRight = Math.Max(fullRight, line.Left + line.FullWidth);
                if (line.Clusters.Count > 0)
                    m.MaxBidiReorderingDepth = Math.Max(m.MaxBidiReorderingDepth, 1 + line.Clusters.Max(k => k.Level) - line.Clusters.Min(k => k.Level));
            }
            m.Left = left;
            m.Width = right - left;
            m.WidthIncludingTrailingWhitespace = fullRight - left;
            m.Height = top;
            state.Metrics = m;
            state.Lines = lines;
        }

        FontFaceData Resolve(int i)
        {
            FontCollection fonts = Format.Collection;
            if (state.Text.Length == 0)
                return fonts.Match(Format.FamilyName, Format.Weight, Format.Stretch, Format.Style) ?? FontCollection.SystemFaces().First();
            return fonts.Match(state.Family[i], state.Weight[i], state.Stretch[i], state.Style[i])
                ?? fonts.Match(Format.FamilyName, state.Weight[i], state.Stretch[i], state.Style[i])
                ?? fonts.Families[0][0];
        }

        /// <summary>The clusters of the text with their glyphs, advances (kerned, spaced) and bidi levels.</summary>
        List<Cluster> Shape()
        {
            string text = state.Text;
            var clusters = new List<Cluster>();
            var faces = new Dictionary<string, FontFaceData>();
            Cluster previous = null;
            for (int i = 0; i < text.Length;)
            {
                var c = new Cluster { Position = i, Length = 1, Effect = state.Effect[i], Size = state.Size[i] };
                char ch = text[i];
                if (state.Inline[i] != null)
                {
                    while (i + c.Length < text.Length && state.Inline[i + c.Length] == state.Inline[i]) c.Length++;
                    c.Inline = state.Inline[i];
                    c.InlineMetrics = c.Inline.Metrics;
                    c.Advance = c.InlineMetrics.Width;
                    c.Ascent = c.InlineMetrics.Baseline;
                    c.Descent = c.InlineMetrics.Height - c.InlineMetrics.Baseline;
                    BreakCondition before, after;
                    c.Inline.GetBreakConditions(out before, out after);
                    // A MustBreak condition after the object only allows a break here, while
                    // DirectWrite forces the line to end there; a MustBreak before the object is
                    // not looked at.
                    c.BreakAfter = after == BreakCondition.CanBreak || after == BreakCondition.MustBreak;
                    if (previous != null && before == BreakCondition.CanBreak) previous.BreakAfter = true;
                    if (previous != null && before == BreakCondition.MayNotBreak) previous.NoBreakAfter = true;
                    c.NoBreakAfter = after == BreakCondition.MayNotBreak;
                    c.CodePoint = 0xFFFC;
                }
                else
                {
                    string key = state.Family[i] + "|" + state.Weight[i] + "|" + state.Stretch[i] + "|" + state.Style[i];
                    if (!faces.TryGetValue(key, out c.Face)) faces[key] = c.Face = Resolve(i);
                    FontMetrics fm = c.Face.Metrics;
                    float scale = c.Size / fm.DesignUnitsPerEm;
                    // The line gap goes above the ascent: a line's baseline lies ascent plus line gap below its top.
                    c.Ascent = (fm.Ascent + fm.LineGap) * scale;
                    c.Descent = fm.Descent * scale;
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') c.Length = 2;
                    else if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) c.Length = 2;
                    c.CodePoint = c.Length == 2 && ch != '\r' ? char.ConvertToUtf32(ch, text[i + 1]) : ch;
                    c.HardBreak = ch == '\n' || ch == '\r' || ch == '\u0085' || ch == '\u2028' || ch == '\u2029';
                    c.Tab = ch == '\t';
                    c.Space = c.Tab || ch == ' ' || ch == '\u3000' || ch >= '\u2000' && ch <= '\u200A';
                    if (!c.HardBreak)
                    {
                        c.Glyph = c.Face.GlyphIndex(c.Tab ? ' ' : c.CodePoint);
                        c.Advance = c.Face.GlyphMetrics(c.Glyph).AdvanceWidth * scale;
                        if (previous != null && previous.Face == c.Face && previous.Size == c.Size && state.Kerning[previous.Position] && state.Kerning[i])
                            previous.Advance += c.Face.Kerning(previous.CodePoint, c.CodePoint) * scale;
                        c.LeadingOffset = state.Leading[i];
                        c.Advance = Math.Max(c.Advance + state.Leading[i] + state.Trailing[i], state.MinimumAdvance[i]);
                    }
                }
                if (previous != null && !previous.BreakAfter && !previous.NoBreakAfter && c.Inline == null)
                    previous.BreakAfter = BreakBetween(previous, c);
                clusters.Add(c);
                previous = c.HardBreak ? null : c;
                i += c.Length;
            }
            AssignLevels(clusters);
            return clusters;
        }

        /// <summary>A line may break after spaces, after hyphens and around ideographs; Character wrapping breaks anywhere.</summary>
        bool BreakBetween(Cluster a, Cluster b)
        {
            // DirectWrite finds break opportunities by the Unicode line-breaking algorithm; this
            // stub knows only these cases: after a space before a non-space, after a hyphen or
            // break-after character unless a number or space follows, around ideographs, and
            // before break-before characters.
            if (a.Inline != null || Format.Wrapping == WordWrapping.Character) return true;
            if (a.Space) return !b.Space;
            LineBreakClass ca = CodePoint.GetLineBreakClass(new CodePoint(a.CodePoint)), cb = CodePoint.GetLineBreakClass(new CodePoint(b.CodePoint));
            return (ca == LineBreakClass.HY || ca == LineBreakClass.BA) && cb != LineBreakClass.NU && !b.Space
                || ca == LineBreakClass.ID || cb == LineBreakClass.ID || cb == LineBreakClass.BB;
        }

        /// <summary>
        /// Bidi levels per paragraph: letters of the other direction than the paragraph one level up (numbers count
        /// as left to right), neutrals taking the direction of the letters around them where both agree.
        /// </summary>
        void AssignLevels(List<Cluster> clusters)
        {
            // DirectWrite runs the full Unicode Bidirectional Algorithm; this stub ignores
            // explicit embedding, override and isolate controls and gives each cluster only the
            // paragraph level or the one above it.
            int paragraph = Format.Direction == ReadingDirection.RightToLeft ? 1 : 0;
            for (int start = 0; start < clusters.Count;)
            {
                int end = start;
                while (end < clusters.Count && !clusters[end].HardBreak) end++;
                var dir = new int[end - start];
                for (int i = start; i < end; i++)
                {
                    BidiCharacterType t = new BidiClass(new CodePoint(clusters[i].CodePoint)).CharacterType;
                    dir[i - start] = t == BidiCharacterType.RightToLeft || t == BidiCharacterType.ArabicLetter ? 1
                        : t == BidiCharacterType.LeftToRight || t == BidiCharacterType.EuropeanNumber || t == BidiCharacterType.ArabicNumber ? 0 : -1;
                }
                for (int i = 0; i < dir.Length; i++)
                {
                    if (dir[i] >= 0) continue;
                    int before = paragraph, after = paragraph;
                    for (int k = i - 1; k >= 0; k--) if (dir[k] >= 0) { before = dir[k]; break; }
                    for (int k = i + 1; k < dir.Length; k++) if (dir[k] >= 0) { after = dir[k]; break; }
                    clusters[start + i].Level = before == after && before != paragraph ? paragraph + 1 : paragraph;
                }
                for (int i = 0; i < dir.Length; i++)
                    if (dir[i] >= 0) clusters[start + i].Level = dir[i] == paragraph ? paragraph : paragraph + 1;
                if (end < clusters.Count) clusters[end].Level = paragraph;
                start = end + 1;
            }
        }

        /// <summary>The end of the line that starts at a cluster: after a hard break, or where the next cluster would leave the box.</summary>
        int BreakLine(List<Cluster> clusters, int start)
        {
            float pen = 0;
            int lastBreak = -1;
            for (int k = start; k < clusters.Count; k++)
            {
                Cluster c = clusters[k];
                if (c.HardBreak) return k + 1;
                float advance = c.Tab ? TabAdvance(pen) : c.Advance;
                // Every wrapping mode but NoWrap and Character takes this path, so WholeWord
                // splits a word that is too wide for the box when no earlier break is left, which
                // DirectWrite's WholeWord does not do.
                if (!c.Space && k > start && pen + advance > state.MaxWidth && Format.Wrapping != WordWrapping.NoWrap)
                {
                    int end = lastBreak >= start ? lastBreak + 1 : k;
                    // Spaces after the break stay on the line; they hang past its end.
                    while (end < clusters.Count && clusters[end].Space) end++;
                    if (end < clusters.Count && clusters[end].HardBreak) end++;
                    return end;
                }
                pen += advance;
                if (c.BreakAfter) lastBreak = k;
            }
            return clusters.Count;
        }

        float TabAdvance(float pen)
        {
            float stop = Format.TabStop > 0 ? Format.TabStop : 4 * Format.Size;
            return (float)(Math.Floor(pen / stop) + 1) * stop - pen;
        }

        /// <summary>Gives a line its height and baseline, its clusters their x in visual order, and aligns it.</summary>
        void Place(Line line, bool lastOfParagraph)
        {
            var c = line.Clusters;
            float ascent = 0, descent = 0;
            if (c.Count == 0)
            {
                // An empty line (empty text, or after a final line break) is as high as the font at the text's end.
                int last = state.Text.Length - 1;
                FontFaceData face = Resolve(Math.Max(0, last));
                float scale = (last >= 0 ? state.Size[last] : Format.Size) / face.Metrics.DesignUnitsPerEm;
                ascent = (face.Metrics.Ascent + face.Metrics.LineGap) * scale;
                descent = face.Metrics.Descent * scale;
            }
            foreach (var k in c)
            {
                ascent = Math.Max(ascent, k.Ascent);
                descent = Math.Max(descent, k.Descent);
            }
            if (Format.SpacingMethod == LineSpacingMethod.Uniform)
            {
                line.Height = Format.LineSpacing;
                line.Baseline = Format.Baseline;
            }
            else
            {
                line.Height = ascent + descent;
                line.Baseline = ascent;
            }

            int paragraph = Format.Direction == ReadingDirection.RightToLeft ? 1 : 0;
            int visible = c.Count;
            while (visible > 0 && (c[visible - 1].Space || c[visible - 1].HardBreak)) visible--;
            for (int i = visible; i < c.Count; i++) c[i].Level = paragraph;   // trailing white space runs in the paragraph's direction

            float pen = 0, width = 0;
            for (int i = 0; i < c.Count; i++)
            {
                if (c[i].Tab) c[i].Advance = TabAdvance(pen);
                pen += c[i].Advance;
                if (i < visible) width = pen;
            }
            float extra = state.MaxWidth - width;
            if (Format.Alignment == TextAlignment.Justified && !lastOfParagraph && extra > 0)
            {
                var spaces = c.Take(visible).Where(k => k.Space).ToList();
                foreach (var k in spaces) k.Advance += extra / spaces.Count;
                if (spaces.Count > 0) { pen += extra; width += extra; }
            }
            line.Width = width;
            line.FullWidth = pen;
            bool rtl = paragraph == 1;
            TextAlignment a = Format.Alignment;
            // Leading and Justified start where the reading direction starts, Trailing where it ends.
            bool toEnd = a == TextAlignment.Trailing ? !rtl : rtl;
            line.Left = a == TextAlignment.Center ? (state.MaxWidth - width) / 2 : toEnd ? state.MaxWidth - width : 0;

            // Visual order: from the highest level down to the lowest odd one, reverse each sequence at or above it.
            var order = new List<Cluster>(c);
            if (order.Count > 0)
            {
                int highest = order.Max(k => k.Level), lowestOdd = order.Where(k => (k.Level & 1) != 0).Select(k => k.Level).DefaultIfEmpty(int.MaxValue).Min();
                for (int level = highest; level >= lowestOdd; level--)
                    for (int i = 0; i < order.Count; i++)
                    {
                        if (order[i].Level < level) continue;
                        int j = i;
                        while (j < order.Count && order[j].Level >= level) j++;
                        order.Reverse(i, j - i);
                        i = j;
                    }
            }
            float x = line.Left;
            if (rtl) x += width - pen;   // right to left, trailing white space hangs off the left edge
            foreach (var k in order)
            {
                k.X = x;
                x += k.Advance;
            }
        }
    }

    public class TextLayout1 : TextLayout
    {
        public TextLayout1(IntPtr nativePointer)
            : base(nativePointer)
        {
        }
    }
}
