// Stand-in for WPF's System.Windows.Media.FontFamily, Typeface and Fonts (PresentationCore): system fonts are the font
// files of the platform's font folders, a project font is "file URI#family name" as WPF writes it.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Windows.Media
{
    public class FontFamily
    {
        readonly string source;
        internal readonly string Name;  // family name without the file part
        internal readonly string File;  // local font file, or null for a system family

        public FontFamily(string familyName)
        {
            if (familyName == null) throw new ArgumentNullException("familyName");
            source = familyName;
            Name = familyName;
            int hash = familyName.LastIndexOf('#');
            string file = hash >= 0 ? familyName.Substring(0, hash) : familyName;
            Uri uri;
            if ((hash >= 0 || SfntFace.IsFontFile(file)) && Uri.TryCreate(file, UriKind.Absolute, out uri) && uri.IsFile)
            {
                File = uri.LocalPath;
                Name = hash >= 0 ? familyName.Substring(hash + 1) : null;
            }
            FamilyNames = new Dictionary<string, string>();
            if (Name != null) FamilyNames["en-us"] = Name;
        }

        public string Source { get { return source; } }
        public IDictionary<string, string> FamilyNames { get; private set; }
        public override string ToString() { return source; }
        public override bool Equals(object o) { var f = o as FontFamily; return f != null && string.Equals(f.source, source, StringComparison.OrdinalIgnoreCase); }
        public override int GetHashCode() { return source.ToLowerInvariant().GetHashCode(); }

        /// <summary>The faces this family stands for: those of its file, or the system faces of that name.</summary>
        internal IEnumerable<SfntFace> Faces()
        {
            IEnumerable<SfntFace> faces = File != null ? Fonts.FileFaces(File) : Fonts.SystemFaces;
            if (Name == null) return faces;
            return faces.Where(f => string.Equals(f.Family, Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(f.Win32Family, Name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Typeface
    {
        public Typeface(string typefaceName)
            : this(new FontFamily(typefaceName), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal) { }

        public Typeface(FontFamily fontFamily, FontStyle style, FontWeight weight, FontStretch stretch)
        {
            if (fontFamily == null) throw new ArgumentNullException("fontFamily");
            FontFamily = fontFamily; Style = style; Weight = weight; Stretch = stretch;
        }

        public FontFamily FontFamily { get; private set; }
        public FontStyle Style { get; private set; }
        public FontWeight Weight { get; private set; }
        public FontStretch Stretch { get; private set; }

        /// <summary>True when the face found is lighter than the bold weight asked for.</summary>
        public bool IsBoldSimulated
        {
            get { var f = Face(); return f != null && Weight.ToOpenTypeWeight() >= 600 && f.WeightClass < 500; }
        }

        /// <summary>True when an italic or oblique style is asked for and the face found is upright.</summary>
        public bool IsObliqueSimulated
        {
            get { var f = Face(); return f != null && Style != FontStyles.Normal && !f.Italic && !f.Oblique; }
        }

        SfntFace face; bool looked;

        /// <summary>The family's face nearest to this typeface: stretch first, then style, then weight.</summary>
        internal SfntFace Face()
        {
            if (looked) return face;
            looked = true;
            int style = Style == FontStyles.Italic ? 2 : Style == FontStyles.Oblique ? 1 : 0;
            face = FontFamily.Faces().OrderBy(f =>
                Math.Abs(f.WidthClass - Stretch.ToOpenTypeStretch()) * 10000
                + Math.Abs((f.Italic ? 2 : f.Oblique ? 1 : 0) - style) * 1000
                + Math.Abs(f.WeightClass - Weight.ToOpenTypeWeight())).FirstOrDefault();
            return face;
        }

        public bool TryGetGlyphTypeface(out GlyphTypeface glyphTypeface)
        {
            var f = Face();
            glyphTypeface = f != null ? new GlyphTypeface(f) : null;
            return glyphTypeface != null;
        }

        public override bool Equals(object o)
        {
            var t = o as Typeface;
            return t != null && t.FontFamily.Equals(FontFamily) && t.Style == Style && t.Weight == Weight && t.Stretch == Stretch;
        }
        public override int GetHashCode() { return FontFamily.GetHashCode() ^ Weight.GetHashCode() ^ Style.GetHashCode() ^ Stretch.GetHashCode(); }

        /// <summary>The System.Drawing family and style that draw this typeface.</summary>
        internal System.Drawing.FontFamily GdiFamily(out System.Drawing.FontStyle style)
        {
            var f = Face();
            if (f != null) return GlyphTypeface.GdiFamily(f, out style);
            style = (Weight.ToOpenTypeWeight() >= 600 ? System.Drawing.FontStyle.Bold : 0)
                | (Style != FontStyles.Normal ? System.Drawing.FontStyle.Italic : 0);
            try { return new System.Drawing.FontFamily(FontFamily.Name ?? FontFamily.Source); }
            catch (ArgumentException) { return System.Drawing.FontFamily.GenericSansSerif; }
        }
    }

    public static class Fonts
    {
        static List<SfntFace> systemFaces;
        static readonly Dictionary<string, List<SfntFace>> fileFaces = new Dictionary<string, List<SfntFace>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The font folders of the platform: Windows' Fonts folder, or the usual Unix ones.</summary>
        static IEnumerable<string> SystemFolders()
        {
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(win)) yield return win;
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts");
        }

        internal static List<SfntFace> SystemFaces
        {
            get
            {
                lock (fileFaces)
                {
                    if (systemFaces == null)
                    {
                        var l = new List<SfntFace>();
                        foreach (var dir in SystemFolders().Where(Directory.Exists).Distinct())
                            foreach (var file in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories).Where(SfntFace.IsFontFile))
                                l.AddRange(FileFaces(file));
                        systemFaces = l;
                    }
                    return systemFaces;
                }
            }
        }

        internal static List<SfntFace> FileFaces(string path)
        {
            lock (fileFaces)
            {
                List<SfntFace> l;
                if (!fileFaces.TryGetValue(path, out l))
                {
                    try { l = SfntFace.Load(path); }
                    catch (Exception) { l = new List<SfntFace>(); }   // not a readable font file
                    fileFaces[path] = l;
                }
                return l;
            }
        }

        static Typeface ToTypeface(SfntFace f, string source)
        {
            return new Typeface(new FontFamily(source), f.Italic ? FontStyles.Italic : f.Oblique ? FontStyles.Oblique : FontStyles.Normal,
                FontWeight.FromOpenTypeWeight(f.WeightClass), FontStretch.FromOpenTypeStretch(f.WidthClass));
        }

        /// <summary>One typeface per face of the platform's installed fonts.</summary>
        public static ICollection<Typeface> SystemTypefaces
        {
            get { return SystemFaces.Select(f => ToTypeface(f, f.Family)).ToList(); }
        }

        /// <summary>The typefaces of a font file, or of every font file in a folder; sources are "file URI#family".</summary>
        public static ICollection<Typeface> GetTypefaces(string location)
        {
            if (location == null) throw new ArgumentNullException("location");
            Uri uri;
            if (Uri.TryCreate(location, UriKind.Absolute, out uri) && uri.IsFile) location = uri.LocalPath;
            var files = Directory.Exists(location) ? Directory.GetFiles(location).Where(SfntFace.IsFontFile) : new[] { location };
            return files.SelectMany(file => FileFaces(file).Select(f =>
                ToTypeface(f, new UriBuilder(file) { Fragment = f.Family }.Uri.ToString()))).ToList();
        }
    }
}
