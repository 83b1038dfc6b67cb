using System;
using System.Collections.Generic;
using System.Drawing;
using SharpDX.DirectWrite;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Hands out the lines of the layout box one after the other, top down, in DirectWrite layout units.
    /// </summary>
    class FlowLayoutSource
    {
        readonly float width;
        readonly float height;
        float top;

        internal FlowLayoutSource(float width, float height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Gives the origin and width of the next line of the given height; false once that line would start
        /// below the box. The first line is always given.
        /// </summary>
        internal bool GetNextLine(float lineHeight, out float x, out float y, out float lineWidth)
        {
            x = 0;
            y = top;
            lineWidth = width;
            if (top > 0 && top >= height)
                return false;
            top += lineHeight;
            return true;
        }
    }

    /// <summary>
    /// Collects the glyph runs a FlowLayout places, in placing order.
    /// </summary>
    class FlowLayoutSink
    {
        readonly List<RunInfo> runs = new List<RunInfo>();

        internal void AddGlyphRun(GlyphRunInfo run)
        {
            runs.Add(run);
        }

        internal List<RunInfo> GetGlyphRunInfos() { return runs; }
    }

    /// <summary>
    /// Lays out text in fixed character cells, left to right: with MonospaceType.AllCharacters every glyph
    /// takes one cell, with DigitsOnly only the digits do and other glyphs keep their own advance. Lines break
    /// at line feeds and, as the TextLayout's word wrapping asks, at the last space (Wrap) or before the glyph
    /// (Character) that would leave the line; line pitch and baseline are the TextLayout's uniform line
    /// spacing, else those of font 0. Runs carry the font index, colour, y offset and scale of their
    /// characters, as TextLayoutRenderer hands them on for the proportional path.
    /// </summary>
    class FlowLayout
    {
        readonly TextLayout layout;
        readonly VFontMetrics[] fontMetrics;
        readonly float width;
        readonly float height;
        readonly MonospaceType monospace;
        readonly float cellWidth;
        Color defaultColor = Color.Empty;
        int defaultFontIndex;
        readonly List<CharStyleRangeMulti> multiRanges = new List<CharStyleRangeMulti>();
        readonly List<CharStyleRangeScale> scaleRanges = new List<CharStyleRangeScale>();

        // The analysed text, one entry per UTF-16 unit; a unit without glyph (line feed, low surrogate) is not placed.
        string text = string.Empty;
        int[] fontIndices;
        bool[] placed;
        short[] glyphs;
        float[] advances;
        float[] scales;
        float[] yOffsets;
        Color[] colors;

        internal TextMetrics Metrics { get; private set; }

        internal FlowLayout(TextLayout layout, VFontMetrics[] fontMetrics, float width, float height, MonospaceType monospace, float monospaceWidth)
        {
            this.layout = layout;
            this.fontMetrics = fontMetrics;
            this.width = width;
            this.height = height;
            this.monospace = monospace;
            this.cellWidth = monospaceWidth;
        }

        internal void SetDefaultTextColor(Color color) { defaultColor = color; }

        internal void SetDefaultFontIndex(int fontIndex) { defaultFontIndex = fontIndex; }

        /// <summary>Later ranges override earlier ones where they overlap.</summary>
        internal void SetDrawingEffect(CharStyleRangeMulti range) { multiRanges.Add(range); }

        /// <summary>Later ranges override earlier ones where they overlap.</summary>
        internal void SetFontSize(CharStyleRangeScale range) { scaleRanges.Add(range); }

        /// <summary>
        /// Gives every character its font, colour, scale, glyph and advance.
        /// </summary>
        internal void AnalyzeText(string text)
        {
            this.text = text ?? string.Empty;
            int n = this.text.Length;
            fontIndices = new int[n];
            placed = new bool[n];
            glyphs = new short[n];
            advances = new float[n];
            scales = new float[n];
            yOffsets = new float[n];
            colors = new Color[n];
            for (int i = 0; i < n; i++)
            {
                int fontIndex = defaultFontIndex;
                Color color = defaultColor;
                float yOffset = 0, scale = 1;
                foreach (CharStyleRangeMulti r in multiRanges)
                    if (r.InsideRange(i)) { fontIndex = r.FontIndex; color = r.Color; yOffset = r.YOffset; }
                foreach (CharStyleRangeScale r in scaleRanges)
                    if (r.InsideRange(i)) scale = r.Scale;
                fontIndices[i] = fontIndex;
                colors[i] = color;
                yOffsets[i] = yOffset;
                scales[i] = scale;

                char c = this.text[i];
                if (c == '\n' || c == '\r' || char.IsLowSurrogate(c))
                    continue;
                placed[i] = true;
                int codePoint = char.IsHighSurrogate(c) && i + 1 < n ? char.ConvertToUtf32(c, this.text[i + 1]) : c;
                VFontMetrics metrics = fontMetrics[fontIndex];
                FontFace face = metrics.WinFontResource.DirectWriteFontface;
                short glyph = face.GetGlyphIndices(new int[] { codePoint })[0];
                glyphs[i] = glyph;
                bool inCell = monospace == MonospaceType.AllCharacters
                    || (monospace == MonospaceType.DigitsOnly && fontMetrics[0].IsDigit((ushort)glyph));
                advances[i] = (inCell ? cellWidth : face.GetDesignGlyphMetrics(new short[] { glyph }, false)[0].AdvanceWidth * metrics.ScaleToEM) * scale;
            }
        }

        /// <summary>
        /// Breaks the analysed text into lines taken from the source and hands their runs to the sink; sets Metrics.
        /// </summary>
        internal void FlowText(FlowLayoutSource source, FlowLayoutSink sink)
        {
            LineSpacingMethod method;
            float lineHeight, baseline;
            layout.GetLineSpacing(out method, out lineHeight, out baseline);
            if (method != LineSpacingMethod.Uniform)
            {
                lineHeight = fontMetrics[0].BaseToBaseDW;
                baseline = fontMetrics[0].BaselineDW;
            }
            WordWrapping wrapping = layout.WordWrapping;

            int n = text.Length;
            int lineCount = 0;
            float maxWidth = 0, maxWidthWithSpace = 0;
            int start = 0;
            while (true)
            {
                float x, y, lineWidth;
                if (!source.GetNextLine(lineHeight, out x, out y, out lineWidth))
                    break;

                // Find the line's end: a line feed, or the glyph that would leave the line.
                int end = start, lastSpace = -1;
                float pen = 0;
                while (end < n && text[end] != '\n' && text[end] != '\r')
                {
                    if (placed[end] && !char.IsWhiteSpace(text[end]) && pen + advances[end] > lineWidth && end > start
                        && wrapping != WordWrapping.NoWrap)
                    {
                        if (wrapping != WordWrapping.Character && lastSpace > start)
                            end = lastSpace;
                        break;
                    }
                    if (text[end] == ' ')
                        lastSpace = end + 1;
                    if (placed[end])
                        pen += advances[end];
                    end++;
                }
                int next = end;
                if (next < n && text[next] == '\r') next++;
                if (next < n && text[next] == '\n') next++;
                bool lineFeed = next > end;
                // A wrapped line takes its trailing spaces along.
                while (next < n && next == end && text[next] == ' ')
                    end = ++next;

                float lineAdvance = 0;
                int runStart = -1;
                for (int i = start; i <= end; i++)
                {
                    if (i < end && !placed[i])
                        continue; // a low surrogate stays with the glyph before it
                    if (runStart >= 0 && (i == end || !SameStyle(runStart, i)))
                    {
                        lineAdvance += EmitRun(sink, runStart, i, x + lineAdvance, y + baseline);
                        runStart = -1;
                    }
                    if (i < end && runStart < 0)
                        runStart = i;
                }
                // The width without trailing white space.
                float lineInk = 0, p = 0;
                for (int i = start; i < end; i++)
                {
                    if (!placed[i]) continue;
                    p += advances[i];
                    if (!char.IsWhiteSpace(text[i])) lineInk = p;
                }
                maxWidth = Math.Max(maxWidth, lineInk);
                maxWidthWithSpace = Math.Max(maxWidthWithSpace, p);
                lineCount++;
                start = next;
                // Text that ends in a line feed gets an empty last line.
                if (start >= n && !lineFeed)
                    break;
            }

            TextMetrics metrics = new TextMetrics();
            metrics.Left = 0;
            metrics.Top = 0;
            metrics.Width = maxWidth;
            metrics.WidthIncludingTrailingWhitespace = maxWidthWithSpace;
            metrics.Height = lineCount * lineHeight;
            metrics.LayoutWidth = width;
            metrics.LayoutHeight = height;
            metrics.MaxBidiReorderingDepth = 1;
            metrics.LineCount = lineCount;
            Metrics = metrics;
        }

        bool SameStyle(int a, int b)
        {
            return fontIndices[a] == fontIndices[b] && scales[a] == scales[b] && colors[a] == colors[b] && yOffsets[a] == yOffsets[b];
        }

        /// <summary>Hands the glyphs of [from, to) to the sink as one run; returns its advance.</summary>
        float EmitRun(FlowLayoutSink sink, int from, int to, float originX, float baselineY)
        {
            List<short> indices = new List<short>();
            List<float> runAdvances = new List<float>();
            for (int i = from; i < to; i++)
            {
                if (!placed[i]) continue;
                indices.Add(glyphs[i]);
                runAdvances.Add(advances[i]);
            }
            GlyphRun run = new GlyphRun();
            run.FontFace = fontMetrics[fontIndices[from]].WinFontResource.DirectWriteFontface;
            run.FontSize = scales[from] * VFontGeneratorMesh.FONT_POINTSIZE * VFontGeneratorMesh.FONT_SCALING;
            run.Indices = indices.ToArray();
            run.Advances = runAdvances.ToArray();
            run.Offsets = new GlyphOffset[indices.Count];
            GlyphRunInfo info = new GlyphRunInfo(originX, baselineY, run, to - 1);
            info.FontIndex = fontIndices[from];
            info.Color = colors[from];
            info.YOffset = yOffsets[from];
            sink.AddGlyphRun(info);
            float sum = 0;
            foreach (float a in runAdvances) sum += a;
            return sum;
        }
    }
}
