// Stand-in for WPF's System.Windows.Media.GlyphTypeface (PresentationCore): metrics and character map read from the
// font file's tables, glyph outlines drawn by System.Drawing (GraphicsPath.AddString) with the file's own face.
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using DMatrix = System.Drawing.Drawing2D.Matrix;
using System.Drawing.Text;

namespace System.Windows.Media
{
    public class GlyphTypeface
    {
        readonly SfntFace face;
        Dictionary<ushort, int> glyphToChar;
        static readonly Dictionary<string, PrivateFontCollection> collections = new Dictionary<string, PrivateFontCollection>();

        internal GlyphTypeface(SfntFace face) { this.face = face; }

        public Uri FontUri { get { return new Uri(face.Path); } }
        public int GlyphCount { get { return face.GlyphCount; } }
        public double Version { get { return face.Revision; } }
        /// <summary>Cell height (ascent plus descent) relative to the em size.</summary>
        internal double LineSpacing { get { return (face.Ascender - face.Descender + face.LineGap) / (double)face.UnitsPerEm; } }
        internal double AdvanceWidth(ushort glyph) { var a = face.AdvanceWidths; return glyph < a.Length ? a[glyph] : 0; }
        internal ushort GlyphOf(int c) { ushort g; face.CharacterMap.TryGetValue(c, out g); return g; }
        public double Height { get { return (face.Ascender - face.Descender) / (double)face.UnitsPerEm; } }
        /// <summary>Distance from the top of the cell to the baseline, relative to the em size.</summary>
        public double Baseline { get { return face.Ascender / (double)face.UnitsPerEm; } }
        public IDictionary<int, ushort> CharacterToGlyphMap { get { return face.CharacterMap; } }
        public IDictionary<ushort, double> LeftSideBearings { get { return ByGlyph(face.LeftSideBearings); } }
        public FontStyle Style { get { return face.Italic ? FontStyles.Italic : face.Oblique ? FontStyles.Oblique : FontStyles.Normal; } }

        static IDictionary<ushort, double> ByGlyph(double[] values)
        {
            var d = new Dictionary<ushort, double>(values.Length);
            for (int i = 0; i < values.Length; i++) d[(ushort)i] = values[i];
            return d;
        }

        /// <summary>
        /// The outline of a glyph at the given size, origin on the baseline, y down. Glyphs that no character maps to
        /// (ligatures, alternates) give an empty geometry.
        /// </summary>
        public Geometry GetGlyphOutline(ushort glyphIndex, double renderingEmSize, double hintingEmSize)
        {
            double scale = renderingEmSize / face.UnitsPerEm;
            if (face.HasGlyf) return GlyfOutline(face.GlyfContours(glyphIndex), scale);

            // Outlines of other (CFF) fonts: System.Drawing draws the glyph's character with the face's family.
            if (glyphToChar == null)
            {
                var m = new Dictionary<ushort, int>();
                foreach (var kv in face.CharacterMap) if (!m.ContainsKey(kv.Value)) m[kv.Value] = kv.Key;
                glyphToChar = m;
            }
            int c;
            var result = new PathGeometry();
            if (!glyphToChar.TryGetValue(glyphIndex, out c)) return result;
            System.Drawing.FontStyle style;
            var family = GdiFamily(face, out style);
            using (var path = new GraphicsPath())
            using (var format = new System.Drawing.StringFormat(System.Drawing.StringFormat.GenericTypographic))
            {
                path.AddString(char.ConvertFromUtf32(c), family, (int)style, (float)renderingEmSize, new System.Drawing.PointF(0, 0), format);
                using (var m = new DMatrix())
                {
                    // The line's top is at y = 0, its baseline one ascent lower; move the baseline to y = 0.
                    m.Translate(0, (float)(-face.Ascender * scale));
                    path.Transform(m);
                }
                return PathGeometry.FromGdiPath(path);
            }
        }

        /// <summary>TrueType contours (quadratic, y up) as closed figures of lines and cubic curves, y down.</summary>
        static Geometry GlyfOutline(List<List<KeyValuePair<Point, bool>>> contours, double scale)
        {
            var result = new PathGeometry();
            foreach (var contour in contours)
            {
                // Start on an on-curve point (or the middle of two off-curve ones); the walk ends back on the start.
                var seq = new List<KeyValuePair<Point, bool>>();
                int n = contour.Count;
                if (contour[0].Value) seq.AddRange(contour);
                else
                {
                    seq.Add(contour[n - 1].Value ? contour[n - 1] : new KeyValuePair<Point, bool>(Mid(contour[n - 1].Key, contour[0].Key), true));
                    seq.AddRange(contour.GetRange(0, contour[n - 1].Value ? n - 1 : n));
                }
                seq.Add(seq[0]);
                Func<int, Point> at = i => new Point(seq[i].Key.X * scale, -seq[i].Key.Y * scale);
                var fig = new PathFigure { StartPoint = at(0), IsClosed = true };
                PathSegment seg = null;
                Point current = at(0);
                for (int j = 1; j < seq.Count;)
                {
                    if (seq[j].Value) { AddLine(fig, ref seg, current = at(j)); j++; continue; }
                    Point q = at(j), end;
                    if (seq[j + 1].Value) { end = at(j + 1); j += 2; }
                    else { end = Mid(q, at(j + 1)); j += 1; }
                    if (!(seg is PolyBezierSegment)) { seg = new PolyBezierSegment(); fig.Segments.Add(seg); }
                    var pts = ((PolyBezierSegment)seg).Points;
                    pts.Add(new Point(current.X + (q.X - current.X) * 2 / 3, current.Y + (q.Y - current.Y) * 2 / 3));
                    pts.Add(new Point(end.X + (q.X - end.X) * 2 / 3, end.Y + (q.Y - end.Y) * 2 / 3));
                    pts.Add(end);
                    current = end;
                }
                result.Figures.Add(fig);
            }
            return result;
        }

        static void AddLine(PathFigure fig, ref PathSegment seg, Point p)
        {
            if (!(seg is PolyLineSegment)) { seg = new PolyLineSegment(); fig.Segments.Add(seg); }
            ((PolyLineSegment)seg).Points.Add(p);
        }

        static Point Mid(Point a, Point b) { return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2); }

        /// <summary>
        /// The System.Drawing family of a face, and the style of that face: the installed family of that name, else one
        /// loaded from the face's file (Mono's System.Drawing draws only installed families).
        /// </summary>
        internal static System.Drawing.FontFamily GdiFamily(SfntFace face, out System.Drawing.FontStyle style)
        {
            System.Drawing.FontFamily family = null;
            try { family = new System.Drawing.FontFamily(face.Win32Family); }
            catch (ArgumentException)
            {
                PrivateFontCollection pfc;
                lock (collections)
                {
                    if (!collections.TryGetValue(face.Path, out pfc))
                    {
                        pfc = new PrivateFontCollection();
                        pfc.AddFontFile(face.Path);
                        collections[face.Path] = pfc;
                    }
                }
                foreach (var f in pfc.Families)
                    if (family == null || string.Equals(f.Name, face.Win32Family, StringComparison.OrdinalIgnoreCase)) family = f;
            }
            style = (face.WeightClass >= 600 ? System.Drawing.FontStyle.Bold : 0) | (face.Italic || face.Oblique ? System.Drawing.FontStyle.Italic : 0);
            if (!family.IsStyleAvailable(style))
                foreach (System.Drawing.FontStyle s in new[] { System.Drawing.FontStyle.Regular, System.Drawing.FontStyle.Bold, System.Drawing.FontStyle.Italic, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic })
                    if (family.IsStyleAvailable(s)) { style = s; break; }
            return family;
        }

        public override string ToString() { return face.Family + " " + face.Subfamily; }
    }
}
