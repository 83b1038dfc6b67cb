// Part of the DirectWrite stand-in (SharpDX.Direct2D1 without Windows' dwrite.dll): the factory, font files, font
// collections (the installed fonts, or a custom loader's files), families, fonts and font faces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SL = SixLabors.Fonts;

namespace SharpDX.DirectWrite
{
    /// <summary>Hands out the installed font collection; custom loaders are taken as they come, registered or not.</summary>
    public class Factory : ComObject
    {
        public Factory(FactoryType factoryType)
        {
            NativePointer = NativeIdentity.Create(this);
        }

        /// <summary>The fonts installed on this machine, in the folders SixLabors.Fonts searches for them.</summary>
        public FontCollection GetSystemFontCollection(bool checkForUpdates)
        {
            return new FontCollection(FontCollection.SystemFaces());
        }

        public void RegisterFontFileLoader(FontFileLoader fontFileLoader) { }
        public void UnregisterFontFileLoader(FontFileLoader fontFileLoader) { }
        public void RegisterFontCollectionLoader(FontCollectionLoader fontCollectionLoader) { }
        public void UnregisterFontCollectionLoader(FontCollectionLoader fontCollectionLoader) { }
    }

    /// <summary>A font file: the loader that serves it and the reference key it is served by.</summary>
    public class FontFile : ComObject
    {
        readonly byte[] key;
        readonly IntPtr keyPointer;

        public FontFile(Factory factory, IntPtr referenceKey, int referenceKeySize, FontFileLoader loader)
            : this(loader, new byte[referenceKeySize])
        {
            Marshal.Copy(referenceKey, key, 0, referenceKeySize);
        }

        internal FontFile(FontFileLoader loader, byte[] key)
        {
            this.key = key;
            keyPointer = GCHandle.Alloc(key, GCHandleType.Pinned).AddrOfPinnedObject();
            Loader = loader;
            NativePointer = NativeIdentity.Create(this);
        }

        public FontFileLoader Loader { get; private set; }

        public DataPointer GetReferenceKey()
        {
            return new DataPointer(keyPointer, key.Length);
        }

        internal FontFileData Read()
        {
            return Loader is LocalFontFileLoader ? FontFileData.FromPath(LocalFontFileLoader.Path(key)) : FontFileData.FromLoader(Loader, key);
        }
    }

    /// <summary>Serves installed font files; the reference key is the file's path in UTF-16.</summary>
    sealed class LocalFontFileLoader : CallbackBase, FontFileLoader
    {
        internal static readonly LocalFontFileLoader Instance = new LocalFontFileLoader();

        internal static string Path(byte[] key) { return System.Text.Encoding.Unicode.GetString(key); }

        public FontFileStream CreateStreamFromKey(DataPointer fontFileReferenceKey)
        {
            return new Stream(FontFileData.FromPath(Path(fontFileReferenceKey.ToArray())));
        }

        sealed class Stream : CallbackBase, FontFileStream
        {
            readonly FontFileData file;

            internal Stream(FontFileData file) { this.file = file; }

            public void ReadFileFragment(out IntPtr fragmentStart, long fileOffset, long fragmentSize, out IntPtr fragmentContext)
            {
                if (fileOffset < 0 || fileOffset + fragmentSize > file.Bytes.Length)
                    throw new ArgumentOutOfRangeException("fileOffset");
                fragmentStart = file.Pointer + (int)fileOffset;
                fragmentContext = IntPtr.Zero;
            }

            public void ReleaseFileFragment(IntPtr fragmentContext) { }
            public long GetFileSize() { return file.Bytes.Length; }
            public long GetLastWriteTime() { return 0; }
        }
    }

    /// <summary>
    /// Font families, each the faces that share a typographic family name, in the order their files come.
    /// </summary>
    public class FontCollection : ComObject
    {
        static List<FontFaceData> systemFaces;

        internal readonly List<string> Names = new List<string>();
        internal readonly List<List<FontFaceData>> Families = new List<List<FontFaceData>>();

        internal FontCollection(IEnumerable<FontFaceData> faces)
        {
            foreach (var face in faces)
            {
                int i = Names.FindIndex(n => string.Equals(n, face.FamilyName, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                {
                    Names.Add(face.FamilyName);
                    Families.Add(new List<FontFaceData>());
                    i = Families.Count - 1;
                }
                Families[i].Add(face);
            }
            NativePointer = NativeIdentity.Create(this);
        }

        /// <summary>The files the collection loader enumerates for the key, each read through its file loader.</summary>
        public FontCollection(Factory factory, FontCollectionLoader collectionLoader, DataStream collectionKey)
            : this(Enumerate(factory, collectionLoader, collectionKey))
        {
        }

        static List<FontFaceData> Enumerate(Factory factory, FontCollectionLoader loader, DataStream key)
        {
            var faces = new List<FontFaceData>();
            FontFileEnumerator files = loader.CreateEnumeratorFromKey(factory, new DataPointer(key.DataPointer, (int)key.Length));
            while (files.MoveNext())
            {
                FontFile file = files.CurrentFontFile;
                try
                {
                    faces.AddRange(file.Read().Faces);
                }
                finally
                {
                    // The enumerator hands over a reference of its own.
                    ((IUnknown)file).Release();
                }
            }
            return faces;
        }

        internal static List<FontFaceData> SystemFaces()
        {
            lock (typeof(FontCollection))
            {
                if (systemFaces == null)
                {
                    var faces = new List<FontFaceData>();
                    var paths = new SortedSet<string>(StringComparer.Ordinal);
                    foreach (var family in SL.SystemFonts.Families)
                    {
                        IEnumerable<string> p;
                        if (family.TryGetPaths(out p)) paths.UnionWith(p);
                    }
                    foreach (var path in paths)
                    {
                        try { faces.AddRange(FontFileData.FromPath(path).Faces); }
                        catch (Exception) { }   // not a font this reader takes
                    }
                    systemFaces = faces;
                }
                return systemFaces;
            }
        }

        /// <summary>Finds a family by its name or by the family name of one of its faces, ignoring case.</summary>
        public bool FindFamilyName(string familyName, out int index)
        {
            index = Names.FindIndex(n => string.Equals(n, familyName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                index = Families.FindIndex(f => f.Any(face => string.Equals(face.LegacyFamilyName, familyName, StringComparison.OrdinalIgnoreCase)));
            return index >= 0;
        }

        public FontFamily GetFontFamily(int index)
        {
            if (index < 0 || index >= Families.Count)
                throw new ArgumentOutOfRangeException("index", "No font family " + index + " in this collection");
            return new FontFamily(Names[index], Families[index]);
        }

        /// <summary>The family's face nearest to the weight, stretch and style.</summary>
        internal FontFaceData Match(string familyName, FontWeight weight, FontStretch stretch, FontStyle style)
        {
            int index;
            return FindFamilyName(familyName, out index) ? FontFamily.Match(Families[index], weight, stretch, style) : null;
        }
    }

    public class FontFamily : ComObject
    {
        readonly string name;
        readonly List<FontFaceData> faces;

        internal FontFamily(string name, List<FontFaceData> faces)
        {
            this.name = name;
            this.faces = faces;
            NativePointer = NativeIdentity.Create(this);
        }

        public LocalizedStrings FamilyNames
        {
            get { return new LocalizedStrings(name); }
        }

        /// <summary>The face nearest to the stretch first, then to the style, then to the weight.</summary>
        public Font GetFirstMatchingFont(FontWeight weight, FontStretch stretch, FontStyle style)
        {
            return new Font(Match(faces, weight, stretch, style), this);
        }

        internal static FontFaceData Match(List<FontFaceData> faces, FontWeight weight, FontStretch stretch, FontStyle style)
        {
            Func<FontStyle, int> slant = s => s == FontStyle.Normal ? 0 : s == FontStyle.Oblique ? 1 : 2;
            // Past the asked weight, lighter faces come first up to Medium, heavier ones beyond.
            Func<FontFaceData, int> weightDistance = f => 2 * Math.Abs((int)f.Weight - (int)weight)
                + ((int)f.Weight > (int)weight == (int)weight <= 500 ? 1 : 0);
            return faces.OrderBy(f => Math.Abs((int)f.Stretch - (int)stretch))
                .ThenBy(f => Math.Abs(slant(f.Style) - slant(style)))
                .ThenBy(weightDistance).First();
        }
    }

    public class LocalizedStrings : ComObject
    {
        readonly string[] strings;

        internal LocalizedStrings(params string[] strings)
        {
            this.strings = strings;
            NativePointer = NativeIdentity.Create(this);
        }

        public string GetString(int index)
        {
            return strings[index];
        }
    }

    public class Font : ComObject
    {
        internal readonly FontFaceData Face;
        readonly FontFamily family;

        internal Font(FontFaceData face, FontFamily family)
        {
            Face = face;
            this.family = family;
            NativePointer = NativeIdentity.Create(this);
        }

        /// <summary>Another wrapper over the font at the pointer.</summary>
        protected Font(IntPtr nativePointer)
            : base(nativePointer)
        {
            var f = NativeIdentity.Get<Font>(nativePointer);
            Face = f.Face;
            family = f.family;
        }

        public FontFamily FontFamily { get { return family; } }
        public FontWeight Weight { get { return Face.Weight; } }
        public FontStretch Stretch { get { return Face.Stretch; } }
        public FontStyle Style { get { return Face.Style; } }
    }

    public class Font1 : Font
    {
        public Font1(IntPtr nativePointer)
            : base(nativePointer)
        {
        }

        /// <summary>The ranges of characters the font maps; throws when they are more than maxRangeCount.</summary>
        public void GetUnicodeRanges(int maxRangeCount, UnicodeRange[] unicodeRanges, out int actualRangeCount)
        {
            UnicodeRange[] all = Face.UnicodeRanges();
            actualRangeCount = all.Length;
            if (all.Length > maxRangeCount || all.Length > unicodeRanges.Length)
                throw new ArgumentException("The buffer holds fewer than the font's " + all.Length + " character ranges", "maxRangeCount");
            Array.Copy(all, unicodeRanges, all.Length);
        }
    }

    public class FontFace : ComObject
    {
        internal readonly FontFaceData Face;

        public FontFace(Font font)
            : this(font.Face)
        {
        }

        internal FontFace(FontFaceData face)
        {
            Face = face;
            NativePointer = NativeIdentity.Create(this);
        }

        public FontMetrics Metrics { get { return Face.Metrics; } }

        public short[] GetGlyphIndices(int[] codePoints)
        {
            return codePoints.Select(Face.GlyphIndex).ToArray();
        }

        public GlyphMetrics[] GetDesignGlyphMetrics(short[] glyphIndices, bool isSideways)
        {
            return glyphIndices.Select(Face.GlyphMetrics).ToArray();
        }

        /// <summary>
        /// A table of the face, as DirectWrite takes its tag (first character in the lowest byte): a pointer into the
        /// font file, which stays valid while the face is in use.
        /// </summary>
        public bool TryGetFontTable(int openTypeTableTag, out DataPointer tableData, out IntPtr tableContext)
        {
            string tag = new string(new[] { (char)(openTypeTableTag & 0xFF), (char)(openTypeTableTag >> 8 & 0xFF),
                (char)(openTypeTableTag >> 16 & 0xFF), (char)(openTypeTableTag >> 24 & 0xFF) });
            int[] t = Face.Table(tag);
            tableContext = IntPtr.Zero;
            tableData = t != null ? new DataPointer(Face.File.Pointer + t[0], t[1]) : DataPointer.Zero;
            return t != null;
        }

        /// <summary>The table points into the font file, which the face's data holds on to: there is nothing to release.</summary>
        public void ReleaseFontTable(IntPtr tableContext)
        {
        }

        /// <summary>The file the face comes from, with the loader that served it.</summary>
        public FontFile[] GetFiles()
        {
            return new[] { Face.Source };
        }
    }
}
