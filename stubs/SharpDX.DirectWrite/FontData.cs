// Part of the DirectWrite stand-in (SharpDX.Direct2D1 without Windows' dwrite.dll): font files and their faces, read
// with SixLabors.Fonts (names, units per em, glyph indices, glyph metrics, kerning) and from the file's own table
// directory (the raw tables DirectWrite hands out, the OS/2 and hhea values its font metrics and font matching use).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SixLabors.Fonts.Unicode;
using SixLabors.Fonts.WellKnownIds;
using SL = SixLabors.Fonts;

namespace SharpDX.DirectWrite
{
    /// <summary>
    /// The bytes of one font file, pinned while it is in use (table and fragment pointers point into them), with its
    /// faces; one per installed font path (kept for the process) or per custom loader and reference key (kept with the
    /// loader).
    /// </summary>
    sealed class FontFileData
    {
        static readonly Dictionary<string, FontFileData> paths = new Dictionary<string, FontFileData>();
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FontFileLoader, Dictionary<string, FontFileData>> loaders =
            new System.Runtime.CompilerServices.ConditionalWeakTable<FontFileLoader, Dictionary<string, FontFileData>>();

        internal readonly byte[] Bytes;
        internal readonly IntPtr Pointer;
        internal readonly List<FontFaceData> Faces = new List<FontFaceData>();
        internal FontFileLoader Loader;
        internal byte[] Key;
        readonly GCHandle pin;

        FontFileData(byte[] bytes)
        {
            Bytes = bytes;
            pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Pointer = pin.AddrOfPinnedObject();
            bool collection = bytes.Length > 12 && bytes[0] == 't' && bytes[1] == 't' && bytes[2] == 'c' && bytes[3] == 'f';
            var descriptions = collection ? SL.FontDescription.LoadFontCollectionDescriptions(new MemoryStream(bytes))
                : new[] { SL.FontDescription.LoadDescription(new MemoryStream(bytes)) };
            for (int i = 0; i < descriptions.Length; i++)
                Faces.Add(new FontFaceData(this, collection ? (int)FontFaceData.U32(bytes, 12 + 4 * i) : 0, i, descriptions[i]));
        }

        ~FontFileData()
        {
            pin.Free();
        }

        /// <summary>The file at a path, read once.</summary>
        internal static FontFileData FromPath(string path)
        {
            return Get(paths, path, LocalFontFileLoader.Instance, System.Text.Encoding.Unicode.GetBytes(path), () => File.ReadAllBytes(path));
        }

        /// <summary>The file a custom loader serves for a reference key, read once per loader and key.</summary>
        internal static FontFileData FromLoader(FontFileLoader loader, byte[] key)
        {
            return Get(loaders.GetOrCreateValue(loader), Convert.ToBase64String(key), loader, key, () =>
            {
                var handle = GCHandle.Alloc(key, GCHandleType.Pinned);
                try
                {
                    FontFileStream stream = loader.CreateStreamFromKey(new DataPointer(handle.AddrOfPinnedObject(), key.Length));
                    long size = stream.GetFileSize();
                    IntPtr start, context;
                    stream.ReadFileFragment(out start, 0, size, out context);
                    var bytes = new byte[size];
                    Marshal.Copy(start, bytes, 0, bytes.Length);
                    stream.ReleaseFileFragment(context);
                    return bytes;
                }
                finally
                {
                    handle.Free();
                }
            });
        }

        static FontFileData Get(Dictionary<string, FontFileData> cache, string id, FontFileLoader loader, byte[] key, Func<byte[]> read)
        {
            lock (paths)
            {
                FontFileData f;
                if (!cache.TryGetValue(id, out f))
                    cache[id] = f = new FontFileData(read()) { Loader = loader, Key = key };
                return f;
            }
        }
    }

    /// <summary>One face of a font file: what DirectWrite's font, font face and font metrics read from it.</summary>
    sealed class FontFaceData
    {
        internal readonly FontFileData File;
        internal readonly string FamilyName;     // the typographic family, else the family
        internal readonly string LegacyFamilyName;
        internal readonly FontWeight Weight;
        internal readonly FontStretch Stretch;
        internal readonly FontStyle Style;
        internal readonly FontMetrics Metrics;

        readonly Dictionary<string, int[]> tables = new Dictionary<string, int[]>();   // tag: offset, length
        readonly int index;
        readonly SL.FontDescription description;
        SL.Font font;
        readonly Dictionary<int, short> glyphOfCodePoint = new Dictionary<int, short>();
        readonly Dictionary<short, SL.GlyphMetrics> metricsOfGlyph = new Dictionary<short, SL.GlyphMetrics>();
        bool allMapped;
        UnicodeRange[] ranges;

        internal FontFaceData(FontFileData file, int offset, int index, SL.FontDescription description)
        {
            File = file;
            byte[] b = file.Bytes;
            int count = U16(b, offset + 4);
            for (int i = 0; i < count; i++)
            {
                int r = offset + 12 + 16 * i;
                tables[System.Text.Encoding.ASCII.GetString(b, r, 4)] = new[] { (int)U32(b, r + 8), (int)U32(b, r + 12) };
            }

            var culture = CultureInfo.InvariantCulture;
            LegacyFamilyName = description.FontFamilyInvariantCulture;
            string typographic = description.GetNameById(culture, KnownNameIds.TypographicFamilyName);
            FamilyName = string.IsNullOrEmpty(typographic) ? LegacyFamilyName : typographic;

            this.index = index;
            this.description = description;
            int[] os2 = Table("OS/2"), hhea = Table("hhea"), head = Table("head");
            short unitsPerEm = head != null ? (short)U16(b, head[0] + 18) : (short)Font.FontMetrics.UnitsPerEm;
            int selection = os2 != null && os2[1] >= 64 ? U16(b, os2[0] + 62) : 0;
            int weight = os2 != null ? U16(b, os2[0] + 4) : 400, width = os2 != null ? U16(b, os2[0] + 6) : 5;
            Weight = (FontWeight)(weight >= 1 && weight <= 1000 ? weight : 400);
            Stretch = (FontStretch)(width >= 1 && width <= 9 ? width : 5);
            bool italic = (selection & 1) != 0 || os2 == null && head != null && (U16(b, head[0] + 44) & 2) != 0;
            Style = italic ? FontStyle.Italic : (selection & 0x200) != 0 ? FontStyle.Oblique : FontStyle.Normal;

            // DirectWrite's line metrics: the typographic values where the font asks for them (fsSelection bit 7),
            // else the Windows ascent and descent, with what the hhea line spacing adds beyond them as line gap.
            int hheaAscent = hhea != null ? S16(b, hhea[0] + 4) : 0, hheaDescent = hhea != null ? S16(b, hhea[0] + 6) : 0;
            int hheaGap = hhea != null ? S16(b, hhea[0] + 8) : 0;
            var m = new FontMetrics { DesignUnitsPerEm = unitsPerEm };
            if (os2 != null && os2[1] >= 78 && (selection & 0x80) == 0)
            {
                m.Ascent = (short)U16(b, os2[0] + 74);
                m.Descent = (short)U16(b, os2[0] + 76);
                m.LineGap = (short)Math.Max(0, hheaGap - ((m.Ascent + m.Descent) - (hheaAscent - hheaDescent)));
            }
            else if (os2 != null && os2[1] >= 78)
            {
                m.Ascent = S16(b, os2[0] + 68);
                m.Descent = (short)-S16(b, os2[0] + 70);
                m.LineGap = S16(b, os2[0] + 72);
            }
            else
            {
                m.Ascent = (short)hheaAscent;
                m.Descent = (short)-hheaDescent;
                m.LineGap = (short)hheaGap;
            }
            Metrics = m;
        }

        FontFace fontFace;

        /// <summary>The face read by SixLabors.Fonts, on first use (only the table directory is read before).</summary>
        SL.Font Font
        {
            get
            {
                lock (glyphOfCodePoint)
                {
                    if (font != null) return font;
                    // One collection per face, so that faces of the same family and style don't stand for one another.
                    var culture = CultureInfo.InvariantCulture;
                    var collection = new SL.FontCollection();
                    var stream = new MemoryStream(File.Bytes);
                    var families = U32(File.Bytes, 0) == 0x74746366 ? collection.AddCollection(stream, culture).ToList()
                        : new List<SL.FontFamily> { collection.Add(stream, culture) };
                    SL.FontFamily family = families.FirstOrDefault(f => f.Name == LegacyFamilyName);
                    if (family == default(SL.FontFamily)) family = families[Math.Min(index, families.Count - 1)];
                    int unitsPerEm = family.CreateFont(1, description.Style).FontMetrics.UnitsPerEm;
                    // At 72 points per design unit and 1 dpi, kerning offsets come in design units.
                    return font = family.CreateFont(unitsPerEm * 72f, description.Style);
                }
            }
        }

        /// <summary>The face that the glyph runs of text layouts carry.</summary>
        internal FontFace FontFace
        {
            get { lock (glyphOfCodePoint) return fontFace ?? (fontFace = new FontFace(this)); }
        }

        /// <summary>The file the face comes from, as a new reference.</summary>
        internal FontFile Source
        {
            get { return new FontFile(File.Loader, File.Key); }
        }

        /// <summary>Offset and length of a table in the file, or null.</summary>
        internal int[] Table(string tag)
        {
            int[] t;
            return tables.TryGetValue(tag, out t) && t[0] + t[1] <= File.Bytes.Length ? t : null;
        }

        /// <summary>The glyph of a code point; 0 (the missing glyph) where the face maps none.</summary>
        internal short GlyphIndex(int codePoint)
        {
            lock (glyphOfCodePoint)
            {
                short g;
                if (glyphOfCodePoint.TryGetValue(codePoint, out g))
                    return g;
                g = 0;
                IReadOnlyList<SL.GlyphMetrics> found;
                if (codePoint >= 0 && codePoint <= 0x10FFFF && (codePoint < 0xD800 || codePoint > 0xDFFF)
                    && Font.FontMetrics.TryGetGlyphMetrics(new CodePoint(codePoint), SL.TextAttributes.None, SL.TextDecorations.None,
                        SL.LayoutMode.HorizontalTopBottom, SL.ColorFontSupport.None, out found) && found.Count > 0)
                {
                    g = (short)found[0].GlyphId;
                    if (!metricsOfGlyph.ContainsKey(g))
                        metricsOfGlyph[g] = found[0];
                }
                glyphOfCodePoint[codePoint] = g;
                return g;
            }
        }

        /// <summary>A glyph's advance and side bearings in design units.</summary>
        internal GlyphMetrics GlyphMetrics(short glyph)
        {
            SL.GlyphMetrics m;
            lock (glyphOfCodePoint)
            {
                // A glyph not met yet through its character: map the Basic Multilingual Plane once to find it.
                if (!metricsOfGlyph.TryGetValue(glyph, out m) && !allMapped)
                {
                    allMapped = true;
                    for (int c = 0; c < 0x10000; c++)
                        if (c < 0xD800 || c > 0xDFFF) GlyphIndex(c);
                    metricsOfGlyph.TryGetValue(glyph, out m);
                }
            }
            if (m == null)
                return new GlyphMetrics();
            return new GlyphMetrics { AdvanceWidth = m.AdvanceWidth, LeftSideBearing = m.LeftSideBearing, RightSideBearing = m.RightSideBearing };
        }

        /// <summary>The kerning between two characters' glyphs, in design units.</summary>
        internal float Kerning(int previousCodePoint, int codePoint)
        {
            IReadOnlyList<SL.Glyph> previous, current;
            System.Numerics.Vector2 offset;
            SL.Font f = Font;
            if (f.TryGetGlyphs(new CodePoint(previousCodePoint), out previous) && f.TryGetGlyphs(new CodePoint(codePoint), out current)
                && previous.Count > 0 && current.Count > 0 && f.TryGetKerningOffset(previous[0], current[0], 1f, out offset))
                return offset.X;
            return 0;
        }

        /// <summary>The code point ranges the character map of the face maps to a glyph.</summary>
        internal UnicodeRange[] UnicodeRanges()
        {
            if (ranges != null) return ranges;
            var l = new List<UnicodeRange>();
            byte[] b = File.Bytes;
            int[] cmap = Table("cmap");
            int chosen = -1, rank = 0;
            for (int i = 0; cmap != null && i < U16(b, cmap[0] + 2); i++)
            {
                int p = cmap[0] + 4 + 8 * i, platform = U16(b, p), encoding = U16(b, p + 2), sub = cmap[0] + (int)U32(b, p + 4);
                int format = U16(b, sub);
                int rk = format == 12 && (platform == 3 && encoding == 10 || platform == 0) ? 3
                    : format == 4 && (platform == 3 && encoding == 1 || platform == 0) ? 2 : format == 4 && platform == 3 ? 1 : 0;
                if (rk > rank) { rank = rk; chosen = sub; }
            }
            Action<int, int> add = (first, last) =>
            {
                if (l.Count > 0 && l[l.Count - 1].First <= first && l[l.Count - 1].Last + 1 >= first)
                    l[l.Count - 1] = new UnicodeRange { First = l[l.Count - 1].First, Last = Math.Max(last, l[l.Count - 1].Last) };
                else
                    l.Add(new UnicodeRange { First = first, Last = last });
            };
            if (chosen >= 0 && U16(b, chosen) == 12)
            {
                for (int g = 0, n = (int)U32(b, chosen + 12); g < n; g++)
                    add((int)U32(b, chosen + 16 + 12 * g), (int)U32(b, chosen + 20 + 12 * g));
            }
            else if (chosen >= 0)
            {
                int segments = U16(b, chosen + 6) / 2;
                int ends = chosen + 14, starts = ends + 2 * segments + 2, deltas = starts + 2 * segments, offsets = deltas + 2 * segments;
                for (int s = 0; s < segments; s++)
                {
                    int first = U16(b, starts + 2 * s), last = U16(b, ends + 2 * s), delta = U16(b, deltas + 2 * s);
                    int rangeOffset = U16(b, offsets + 2 * s);
                    for (int c = first; c <= last && c != 0xFFFF; c++)
                    {
                        int glyph = rangeOffset == 0 ? (c + delta) & 0xFFFF
                            : U16(b, offsets + 2 * s + rangeOffset + 2 * (c - first));
                        if (glyph != 0 && rangeOffset != 0) glyph = (glyph + delta) & 0xFFFF;
                        if (glyph != 0) add(c, c);
                    }
                }
            }
            return ranges = l.ToArray();
        }

        internal static int U16(byte[] b, int p) { return b[p] << 8 | b[p + 1]; }
        internal static short S16(byte[] b, int p) { return (short)U16(b, p); }
        internal static uint U32(byte[] b, int p) { return (uint)(b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]); }
    }
}
