// Part of the PresentationCore stand-in: a small reader of OpenType/TrueType font files (.ttf, .otf, .ttc), giving the
// names, weight, style, metrics and character map that WPF's font classes read from the same tables.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.Windows.Media
{
    internal sealed class SfntFace
    {
        public readonly string Path;
        public readonly int Index;
        public string Family, Subfamily, Win32Family;
        public int WeightClass = 400, WidthClass = 5;
        public bool Italic, Oblique;
        public int UnitsPerEm = 1000, Ascender, Descender, LineGap, GlyphCount;
        public double Revision;
        readonly Dictionary<string, long[]> tables = new Dictionary<string, long[]>();
        Dictionary<int, ushort> cmap;
        double[] advances, lsbs;

        static readonly string[] Extensions = { ".ttf", ".otf", ".ttc", ".otc" };

        public static bool IsFontFile(string path)
        {
            return Array.IndexOf(Extensions, System.IO.Path.GetExtension(path).ToLowerInvariant()) >= 0;
        }

        /// <summary>All faces of a font file (one, or several for a collection).</summary>
        public static List<SfntFace> Load(string path)
        {
            var faces = new List<SfntFace>();
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (ReadTag(r) == "ttcf")
                {
                    r.BaseStream.Position = 8;
                    uint count = U32(r);
                    var offsets = new uint[count];
                    for (int i = 0; i < count; i++) offsets[i] = U32(r);
                    for (int i = 0; i < count; i++) faces.Add(new SfntFace(path, i, r, offsets[i]));
                }
                else faces.Add(new SfntFace(path, 0, r, 0));
            }
            return faces;
        }

        SfntFace(string path, int index, BinaryReader r, long offset)
        {
            Path = path; Index = index;
            r.BaseStream.Position = offset + 4;
            int numTables = U16(r);
            r.BaseStream.Position = offset + 12;
            for (int i = 0; i < numTables; i++)
            {
                string tag = ReadTag(r); U32(r);
                tables[tag] = new long[] { U32(r), U32(r) };
            }
            byte[] t = Table(r, "head");
            if (t != null) { Revision = S32(t, 4) / 65536.0; UnitsPerEm = U16(t, 18); Italic = (U16(t, 44) & 2) != 0; }
            t = Table(r, "hhea");
            if (t != null) { Ascender = S16(t, 4); Descender = S16(t, 6); LineGap = S16(t, 8); }
            t = Table(r, "maxp");
            if (t != null) GlyphCount = U16(t, 4);
            t = Table(r, "OS/2");
            if (t != null && t.Length >= 64)
            {
                WeightClass = U16(t, 4); WidthClass = U16(t, 6);
                int sel = U16(t, 62);
                Italic = (sel & 1) != 0; Oblique = (sel & 0x200) != 0;
                if (WeightClass < 1 || WeightClass > 999) WeightClass = 400;
                if (WidthClass < 1 || WidthClass > 9) WidthClass = 5;
            }
            t = Table(r, "name");
            if (t != null) ReadNames(t);
            if (Family == null) Family = System.IO.Path.GetFileNameWithoutExtension(path);
            if (Win32Family == null) Win32Family = Family;
        }

        void ReadNames(byte[] t)
        {
            int count = U16(t, 2), strings = U16(t, 4);
            var best = new Dictionary<int, KeyValuePair<int, string>>();
            for (int i = 0; i < count; i++)
            {
                int p = 6 + i * 12;
                int platform = U16(t, p), encoding = U16(t, p + 2), lang = U16(t, p + 4), id = U16(t, p + 6);
                int len = U16(t, p + 8), off = strings + U16(t, p + 10);
                if (id != 1 && id != 2 && id != 16 && id != 17 || off + len > t.Length) continue;
                int rank; string s;
                if (platform == 3 || platform == 0) { rank = platform == 3 && lang == 0x409 ? 3 : 2; s = Encoding.BigEndianUnicode.GetString(t, off, len); }
                else if (platform == 1 && encoding == 0) { rank = 1; s = Encoding.ASCII.GetString(t, off, len); }
                else continue;
                KeyValuePair<int, string> had;
                if (!best.TryGetValue(id, out had) || had.Key < rank) best[id] = new KeyValuePair<int, string>(rank, s);
            }
            KeyValuePair<int, string> v;
            if (best.TryGetValue(1, out v)) Win32Family = v.Value;
            Family = best.TryGetValue(16, out v) ? v.Value : Win32Family;
            if (best.TryGetValue(2, out v)) Subfamily = v.Value;
            if (best.TryGetValue(17, out v)) Subfamily = v.Value;
        }

        byte[] Table(BinaryReader r, string tag)
        {
            long[] e;
            if (!tables.TryGetValue(tag, out e)) return null;
            r.BaseStream.Position = e[0];
            return r.ReadBytes((int)e[1]);
        }

        byte[] Table(string tag)
        {
            using (var r = new BinaryReader(File.OpenRead(Path))) return Table(r, tag);
        }

        /// <summary>Unicode code point to glyph index, from the best Unicode subtable of 'cmap'.</summary>
        public Dictionary<int, ushort> CharacterMap
        {
            get
            {
                if (cmap != null) return cmap;
                var map = new Dictionary<int, ushort>();
                byte[] t = Table("cmap");
                if (t != null)
                {
                    int n = U16(t, 2), chosen = -1, rank = 0;
                    for (int i = 0; i < n; i++)
                    {
                        int platform = U16(t, 4 + i * 8), encoding = U16(t, 6 + i * 8);
                        int off = (int)U32(t, 8 + i * 8), format = U16(t, off);
                        int rk = format == 12 && (platform == 3 && encoding == 10 || platform == 0) ? 4
                            : format == 4 && (platform == 3 && encoding == 1 || platform == 0) ? 3
                            : format == 4 && platform == 3 && encoding == 0 ? 2 : 0;
                        if (rk > rank) { rank = rk; chosen = off; }
                    }
                    if (chosen >= 0 && U16(t, chosen) == 12)
                    {
                        uint groups = U32(t, chosen + 12);
                        for (int g = 0; g < groups; g++)
                        {
                            int p = chosen + 16 + g * 12;
                            uint start = U32(t, p), end = U32(t, p + 4), glyph = U32(t, p + 8);
                            for (uint c = start; c <= end && c <= 0x10FFFF; c++) map[(int)c] = (ushort)(glyph + c - start);
                        }
                    }
                    else if (chosen >= 0)
                    {
                        int segs = U16(t, chosen + 6) / 2;
                        int ends = chosen + 14, starts = ends + segs * 2 + 2, deltas = starts + segs * 2, ranges = deltas + segs * 2;
                        for (int s = 0; s < segs; s++)
                        {
                            int end = U16(t, ends + s * 2), start = U16(t, starts + s * 2);
                            int delta = S16(t, deltas + s * 2), ro = U16(t, ranges + s * 2);
                            for (int c = start; c <= end && c != 0xFFFF; c++)
                            {
                                int glyph;
                                if (ro == 0) glyph = (c + delta) & 0xFFFF;
                                else
                                {
                                    int p = ranges + s * 2 + ro + (c - start) * 2;
                                    glyph = p + 1 < t.Length ? U16(t, p) : 0;
                                    if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                                }
                                if (glyph != 0) map[c] = (ushort)glyph;
                            }
                        }
                    }
                }
                return cmap = map;
            }
        }

        /// <summary>Advance widths and left side bearings of every glyph, in em units ('hmtx').</summary>
        public double[] AdvanceWidths { get { ReadMetrics(); return advances; } }
        public double[] LeftSideBearings { get { ReadMetrics(); return lsbs; } }

        void ReadMetrics()
        {
            if (advances != null) return;
            var adv = new double[GlyphCount];
            var lsb = new double[GlyphCount];
            byte[] hhea = Table("hhea"), hmtx = Table("hmtx");
            if (hhea != null && hmtx != null)
            {
                int nMetrics = U16(hhea, 34);
                double last = 0;
                for (int g = 0; g < GlyphCount; g++)
                {
                    if (g < nMetrics && g * 4 + 3 < hmtx.Length) { last = U16(hmtx, g * 4); lsb[g] = S16(hmtx, g * 4 + 2); }
                    else
                    {
                        int p = nMetrics * 4 + (g - nMetrics) * 2;
                        if (p + 1 < hmtx.Length) lsb[g] = S16(hmtx, p);
                    }
                    adv[g] = last / UnitsPerEm;
                    lsb[g] /= UnitsPerEm;
                }
            }
            lsbs = lsb;
            advances = adv;
        }

        byte[] glyf; int[] loca;

        public bool HasGlyf { get { return tables.ContainsKey("glyf") && tables.ContainsKey("loca"); } }

        /// <summary>
        /// The contours of a TrueType glyph in font units (y up): each a list of points with an on-curve flag. Composite
        /// glyphs are resolved with their offsets and scales.
        /// </summary>
        public List<List<KeyValuePair<Point, bool>>> GlyfContours(int glyph)
        {
            if (glyf == null)
            {
                byte[] head = Table("head"), l = Table("loca");
                bool longOffsets = S16(head, 50) != 0;
                var offsets = new int[l.Length / (longOffsets ? 4 : 2)];
                for (int i = 0; i < offsets.Length; i++) offsets[i] = longOffsets ? (int)U32(l, i * 4) : U16(l, i * 2) * 2;
                loca = offsets;
                glyf = Table("glyf");
            }
            var result = new List<List<KeyValuePair<Point, bool>>>();
            AddGlyph(result, glyph, 1, 0, 0, 1, 0, 0, 0);
            return result;
        }

        void AddGlyph(List<List<KeyValuePair<Point, bool>>> result, int glyph, double a, double b, double c, double d, double dx, double dy, int depth)
        {
            if (glyph + 1 >= loca.Length || depth > 8) return;
            int p = loca[glyph];
            if (loca[glyph + 1] <= p) return;   // empty glyph
            int contours = S16(glyf, p);
            p += 10;
            if (contours >= 0)
            {
                var ends = new int[contours];
                for (int i = 0; i < contours; i++) ends[i] = U16(glyf, p + i * 2);
                p += contours * 2;
                p += 2 + U16(glyf, p);   // instructions
                int n = contours > 0 ? ends[contours - 1] + 1 : 0;
                var flags = new byte[n];
                for (int i = 0; i < n;)
                {
                    byte f = glyf[p++];
                    flags[i++] = f;
                    if ((f & 8) != 0) for (int r = glyf[p++]; r > 0 && i < n; r--) flags[i++] = f;
                }
                var xs = new int[n]; var ys = new int[n];
                for (int pass = 0; pass < 2; pass++)
                {
                    int v = 0, shortBit = pass == 0 ? 2 : 4, sameBit = pass == 0 ? 16 : 32;
                    var dst = pass == 0 ? xs : ys;
                    for (int i = 0; i < n; i++)
                    {
                        if ((flags[i] & shortBit) != 0) { int delta = glyf[p++]; v += (flags[i] & sameBit) != 0 ? delta : -delta; }
                        else if ((flags[i] & sameBit) == 0) { v += S16(glyf, p); p += 2; }
                        dst[i] = v;
                    }
                }
                for (int k = 0, start = 0; k < contours; start = ends[k] + 1, k++)
                {
                    var contour = new List<KeyValuePair<Point, bool>>();
                    for (int i = start; i <= ends[k] && i < n; i++)
                        contour.Add(new KeyValuePair<Point, bool>(new Point(a * xs[i] + c * ys[i] + dx, b * xs[i] + d * ys[i] + dy), (flags[i] & 1) != 0));
                    if (contour.Count > 0) result.Add(contour);
                }
                return;
            }
            int more;
            do
            {
                int flags = U16(glyf, p), sub = U16(glyf, p + 2);
                p += 4;
                double ox, oy;
                if ((flags & 1) != 0) { ox = S16(glyf, p); oy = S16(glyf, p + 2); p += 4; }
                else { ox = (sbyte)glyf[p]; oy = (sbyte)glyf[p + 1]; p += 2; }
                if ((flags & 2) == 0) ox = oy = 0;   // point matching is not done: the part stays in place
                double sa = 1, sb = 0, sc = 0, sd = 1;
                if ((flags & 8) != 0) { sa = sd = F2Dot14(p); p += 2; }
                else if ((flags & 0x40) != 0) { sa = F2Dot14(p); sd = F2Dot14(p + 2); p += 4; }
                else if ((flags & 0x80) != 0) { sa = F2Dot14(p); sb = F2Dot14(p + 2); sc = F2Dot14(p + 4); sd = F2Dot14(p + 6); p += 8; }
                AddGlyph(result, sub, a * sa + c * sb, b * sa + d * sb, a * sc + c * sd, b * sc + d * sd,
                    a * ox + c * oy + dx, b * ox + d * oy + dy, depth + 1);
                more = flags & 0x20;
            } while (more != 0);
        }

        double F2Dot14(int p) { return S16(glyf, p) / 16384.0; }

        static string ReadTag(BinaryReader r) { return Encoding.ASCII.GetString(r.ReadBytes(4)); }
        static uint U32(BinaryReader r) { var b = r.ReadBytes(4); return U32(b, 0); }
        static int U16(BinaryReader r) { var b = r.ReadBytes(2); return U16(b, 0); }
        static uint U32(byte[] b, int p) { return (uint)(b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]); }
        static int S32(byte[] b, int p) { return (int)U32(b, p); }
        static int U16(byte[] b, int p) { return b[p] << 8 | b[p + 1]; }
        static int S16(byte[] b, int p) { return (short)U16(b, p); }
    }
}
