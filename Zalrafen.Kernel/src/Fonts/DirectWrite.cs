//AssetFilter/DirectWrite/Interop/DirectWrite.cs

using System;
using System.Linq;
using System.Text;
using System.IO;

using SharpDX;
using SharpDX.DirectWrite;

using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfTypeface = System.Windows.Media.Typeface;
using Rectangle = System.Windows.Int32Rect;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Bridges WPF typefaces to DirectWrite. It keeps one lazily created shared factory and a
    /// single custom font loader with the collection built from it, and it converts WPF weight,
    /// stretch, style and alignment values to their DirectWrite counterparts.
    /// </summary>
    [System.ComponentModel.Localizable(false)]
    static class DirectWrite
    {
        /// <summary>
        /// Created on the first read of `Factory` and kept afterwards; nothing in this class
        /// disposes it.
        /// </summary>
        private static Factory DWFactory = null;
        /// <summary>
        /// Created on the first add of a font and reset to null by `ClearCustomFontCollection`.
        /// `ProjectFontCollection` is rebuilt from this loader after every new font, so it always
        /// includes every font added so far.
        /// </summary>
        internal static ResourceFontLoader ProjectFontLoader = null;
        internal static FontCollection ProjectFontCollection = null;

        /// <summary>
        /// Every DirectWrite object in this class is created through this single factory, which the
        /// custom loader must also be registered with.
        /// </summary>
        internal static Factory Factory
        {
            get
            {
                if (DWFactory == null)
                    DWFactory = new Factory(FactoryType.Shared);

                return DWFactory;
            }
        }

        /// <summary>
        /// Resolves a WPF typeface against the installed system fonts. It tries the family's
        /// `Source` name first, then each localized family name, and then picks the face that best
        /// matches the converted weight, stretch and style.
        /// </summary>
        internal static Font GetFont(WpfTypeface typeface)
        {
            if (typeface == null)
                throw new NullReferenceException("Typeface is null!");

            // The false argument asks DirectWrite not to check for newly installed fonts, so the
            // cached system collection is used.
            FontCollection collection = Factory.GetSystemFontCollection(false);

            int index = 0;

            // When no name matches, DirectWrite leaves `index` at UINT_MAX, which reads as -1 here
            // and leads to the `ArgumentException` below.
            if (!collection.FindFamilyName(typeface.FontFamily.Source, out index))
            {
                var familieNames = typeface.FontFamily.FamilyNames.Values;

                // The loop stops at the first localized name that exists in the collection.
                foreach (var familyname in familieNames)
                    if (collection.FindFamilyName(familyname, out index))
                        break;

                if (index == -1)
                    throw new ArgumentException(string.Format("Could not create DirectWrite Font for WPF Font: {0}", typeface.FontFamily.Source));
            }

            FontFamily fontFamily = collection.GetFontFamily(index);

            // `GetFirstMatchingFont` returns the closest available face rather than failing when
            // the exact weight, stretch or style is missing. Its arguments are in the order
            // weight, stretch, style.
            Font font = fontFamily.GetFirstMatchingFont(GetDWWeigt(typeface.Weight), GetDWStrech(typeface.Stretch), GetDWStyle(typeface.Style));

            return font;
        }

        /// <summary>
        /// Resolves a typeface against a font file on disk. It first makes sure the file is in the
        /// project collection, then looks up the typeface's family names there. Both null checks
        /// run before the file is touched.
        /// </summary>
        internal static Font GetFont(WpfTypeface typeface, Uri uri)
        {
            if (uri == null)
                throw new NullReferenceException("Font Uri is null!");

            if (typeface == null)
                throw new NullReferenceException("Typeface is null!");

            int newindex = AddFontToCustomFontCollection(uri);

            Font font = null;
            FontFamily fontFamily = null;

            try
            {
                // Every family name is tried, so when several names are found the last one wins.
                // When none is found, the index returned by `AddFontToCustomFontCollection` is
                // used.
                foreach (var familyname in typeface.FontFamily.FamilyNames)
                {
                    int index = -1;
                    if (ProjectFontCollection.FindFamilyName(familyname.Value, out index))
                        newindex = index;
                }

                fontFamily = ProjectFontCollection.GetFontFamily(newindex);
                font = fontFamily.GetFirstMatchingFont(GetDWWeigt(typeface.Weight), GetDWStrech(typeface.Stretch), GetDWStyle(typeface.Style));
            }
            catch (Exception ex)
            {
                // Any failure during lookup is rethrown as a general exception that names the Uri
                // and keeps the original as the inner exception.
                throw new Exception(string.Format("Could not create DirectWrite Font from Uri: {0}", uri.ToString()), ex);
            }

            return font;
        }

        /// <summary>
        /// Adds the font file at `uri` to the project collection and returns its loader index. A
        /// Uri that was already added returns its cached index without reading the file again or
        /// rebuilding the collection.
        /// </summary>
        internal static int AddFontToCustomFontCollection(Uri uri)
        {
            if (uri == null)
                throw new NullReferenceException("Font Uri is null!");

            if (ProjectFontLoader == null)
            {
                ProjectFontLoader = new ResourceFontLoader();
                // The loader is registered in both roles before any collection is built from it,
                // because DirectWrite only accepts a custom collection whose loaders are
                // registered with the same factory.
                Factory.RegisterFontFileLoader(ProjectFontLoader);
                Factory.RegisterFontCollectionLoader(ProjectFontLoader);
            }

            int newindex = -1;

            newindex = ProjectFontLoader.IndexOf(uri);

            try
            {
                if (newindex < 0)
                {
                    // Only `uri.LocalPath` is used, so the Uri must point to a local file.
                    // `AddFont` copies the bytes, which lets the file be closed right after.
                    using (FileStream fileStream = File.Open(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        newindex = ProjectFontLoader.AddFont(fileStream, uri);
                        // The collection is rebuilt so DirectWrite enumerates the new font. The
                        // previous collection object is replaced without being disposed here.
                        ProjectFontCollection = new FontCollection(Factory, ProjectFontLoader, ProjectFontLoader.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Could not add Font to Fontcollection from Uri: {0}", uri.ToString()), ex);
            }

            return newindex;
        }

        /// <summary>
        /// Same as the Uri overload, but the cache is keyed by `FontFace`. Exceptions from the
        /// loader propagate unchanged; the loader has already logged them.
        /// </summary>
        internal static int AddFontToCustomFontCollection(FontFace face)
        {
            if (face == null)
                throw new NullReferenceException("FontFace is null!");

            if (ProjectFontLoader == null)
            {
                ProjectFontLoader = new ResourceFontLoader();

                Factory.RegisterFontFileLoader(ProjectFontLoader);
                Factory.RegisterFontCollectionLoader(ProjectFontLoader);
            }

            int newindex = -1;

            newindex = ProjectFontLoader.IndexOf(face);

            if (newindex < 0)
            {
                newindex = ProjectFontLoader.AddFont(face);
                ProjectFontCollection = new FontCollection(Factory, ProjectFontLoader, ProjectFontLoader.Key);
            }

            return newindex;
        }

        /// <summary>
        /// Unregisters the loader from the factory before disposing it, then drops the collection.
        /// The next add starts a fresh loader whose indices begin again at 0. It does nothing when
        /// no font was ever added.
        /// </summary>
        internal static void ClearCustomFontCollection()
        {
            if (ProjectFontLoader != null)
            {
                Factory.UnregisterFontFileLoader(ProjectFontLoader);
                Factory.UnregisterFontCollectionLoader(ProjectFontLoader);

                ProjectFontLoader.Dispose();
                ProjectFontLoader = null;

                if (ProjectFontCollection != null)
                    ProjectFontCollection.Dispose();
                ProjectFontCollection = null;
            }
        }

        /// <summary>
        /// Builds a text format from the family `Source` name; with no collection argument, the
        /// name is resolved among the system fonts. Every overload uses the size `FONT_POINTSIZE *
        /// FONT_SCALING`.
        /// </summary>
        internal static TextFormat GetTextFormat(WpfTypeface typeface)
        {
            if (typeface == null)
                throw new NullReferenceException("Typeface is null!");

            return new TextFormat(Factory,
                                    typeface.FontFamily.Source,
                                    GetDWWeigt(typeface.Weight),
                                    GetDWStyle(typeface.Style),
                                    GetDWStrech(typeface.Stretch),
                                    VFontGeneratorMesh.FONT_POINTSIZE * VFontGeneratorMesh.FONT_SCALING);
        }

        /// <summary>
        /// Uses the first localized family name, at index 0, of the DirectWrite font.
        /// </summary>
        internal static TextFormat GetTextFormat(Font font)
        {
            if (font == null)
                throw new NullReferenceException("Font is null!");

            return new TextFormat(Factory,
                                    font.FontFamily.FamilyNames.GetString(0),
                                    font.Weight,
                                    font.Style,
                                    font.Stretch,
                                    VFontGeneratorMesh.FONT_POINTSIZE * VFontGeneratorMesh.FONT_SCALING);
        }

        /// <summary>
        /// Same as the overload above, but the family name is resolved in `fontColl`, such as
        /// `ProjectFontCollection`, instead of the system fonts.
        /// </summary>
        internal static TextFormat GetTextFormat(Font font, FontCollection fontColl)
        {
            if (font == null)
                throw new NullReferenceException("Font is null!");

            if (fontColl == null)
                throw new NullReferenceException("FontCollection is null!");

            return new TextFormat(Factory,
                                    font.FontFamily.FamilyNames.GetString(0),
                                    fontColl,
                                    font.Weight,
                                    font.Style,
                                    font.Stretch,
                                    VFontGeneratorMesh.FONT_POINTSIZE * VFontGeneratorMesh.FONT_SCALING);
        }

        /// <summary>
        /// Named WPF weights are matched exactly first. Several WPF names are aliases of one value
        /// (for example Normal and Regular), so the earliest check that matches decides which
        /// DirectWrite name is returned.
        /// </summary>
        public static FontWeight GetDWWeigt(System.Windows.FontWeight wpfWeight)
        {
            if (wpfWeight.Equals(System.Windows.FontWeights.Black))
                return FontWeight.Black;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.Bold))
                return FontWeight.Bold;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.DemiBold))
                return FontWeight.DemiBold;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.ExtraBlack))
                return FontWeight.ExtraBlack;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.ExtraBold))
                return FontWeight.ExtraBold;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.ExtraLight))
                return FontWeight.ExtraLight;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.Heavy))
                return FontWeight.Heavy;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.Light))
                return FontWeight.Light;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.Medium))
                return FontWeight.Medium;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.Normal))
                return FontWeight.Normal;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.Regular))
                return FontWeight.Regular;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.SemiBold))
                return FontWeight.SemiBold;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.Thin))
                return FontWeight.Thin;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.UltraBlack))
                return FontWeight.UltraBlack;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.UltraBold))
                return FontWeight.UltraBold;
            
            if (wpfWeight.Equals(System.Windows.FontWeights.UltraLight))
                return FontWeight.UltraLight;

            //Weight is not a defined System.Windows.FontWeights Value!
            //Find closest fit
            FontWeight ret = FontWeight.Thin;
            // The fallback compares against rising thresholds, and the last one passed wins, so a
            // weight rounds down to the nearest named weight. For example, OpenType weight 450
            // passes Normal (400) but not Medium (500) and yields Normal; anything below Thin
            // (100) keeps the initial Thin.
            if (wpfWeight >= System.Windows.FontWeights.Thin)
                ret = FontWeight.Thin;
            if (wpfWeight >= System.Windows.FontWeights.ExtraLight)
                ret = FontWeight.ExtraLight;
            if (wpfWeight >= System.Windows.FontWeights.Light)
                ret = FontWeight.Light;
            if (wpfWeight >= System.Windows.FontWeights.Normal)
                ret = FontWeight.Normal;
            if (wpfWeight >= System.Windows.FontWeights.Medium)
                ret = FontWeight.Medium;
            if (wpfWeight >= System.Windows.FontWeights.DemiBold)
                ret = FontWeight.DemiBold;
            if (wpfWeight >= System.Windows.FontWeights.Bold)
                ret = FontWeight.Bold;
            if (wpfWeight >= System.Windows.FontWeights.ExtraBold)
                ret = FontWeight.ExtraBold;
            if (wpfWeight >= System.Windows.FontWeights.Black)
                ret = FontWeight.Black;
            if (wpfWeight >= System.Windows.FontWeights.ExtraBlack)
                ret = FontWeight.ExtraBlack;

            return ret;
        }

        /// <summary>
        /// Named stretches are matched exactly first. WPF stretches only take OpenType values 1 to
        /// 9, which all have names, so the rounding-down fallback below mirrors `GetDWWeigt` and
        /// rarely runs.
        /// </summary>
        public static FontStretch GetDWStrech(System.Windows.FontStretch wpfStrech)
        {
            if (wpfStrech.Equals(System.Windows.FontStretches.Condensed))
                return FontStretch.Condensed;

            if (wpfStrech.Equals(System.Windows.FontStretches.Expanded))
                return FontStretch.Expanded;

            if (wpfStrech.Equals(System.Windows.FontStretches.ExtraCondensed))
                return FontStretch.ExtraCondensed;

            if (wpfStrech.Equals(System.Windows.FontStretches.ExtraExpanded))
                return FontStretch.ExtraExpanded;

            if (wpfStrech.Equals(System.Windows.FontStretches.Medium))
                return FontStretch.Medium;

            if (wpfStrech.Equals(System.Windows.FontStretches.Normal))
                return FontStretch.Normal;

            if (wpfStrech.Equals(System.Windows.FontStretches.SemiCondensed))
                return FontStretch.SemiCondensed;

            if (wpfStrech.Equals(System.Windows.FontStretches.SemiExpanded))
                return FontStretch.SemiExpanded;

            if (wpfStrech.Equals(System.Windows.FontStretches.UltraCondensed))
                return FontStretch.UltraCondensed;

            if (wpfStrech.Equals(System.Windows.FontStretches.UltraExpanded))
                return FontStretch.UltraExpanded;

            if (wpfStrech.Equals(System.Windows.FontStretches.SemiExpanded))
                return FontStretch.SemiExpanded;

            //Strech is not defined
            //Find closest fit
            FontStretch ret = FontStretch.UltraCondensed;
            if (wpfStrech >= System.Windows.FontStretches.UltraCondensed)
                ret = FontStretch.UltraCondensed;
            if (wpfStrech >= System.Windows.FontStretches.ExtraCondensed)
                ret = FontStretch.ExtraCondensed;
            if (wpfStrech >= System.Windows.FontStretches.Condensed)
                ret = FontStretch.Condensed;
            if (wpfStrech >= System.Windows.FontStretches.SemiCondensed)
                ret = FontStretch.SemiCondensed;
            if (wpfStrech >= System.Windows.FontStretches.Medium)
                ret = FontStretch.Medium;
            if (wpfStrech >= System.Windows.FontStretches.SemiExpanded)
                ret = FontStretch.SemiExpanded;
            if (wpfStrech >= System.Windows.FontStretches.Expanded)
                ret = FontStretch.Expanded;
            if (wpfStrech >= System.Windows.FontStretches.ExtraExpanded)
                ret = FontStretch.ExtraExpanded;
            if (wpfStrech >= System.Windows.FontStretches.UltraExpanded)
                ret = FontStretch.UltraExpanded;

            return ret;
        }

        /// <summary>
        /// Only Italic, Normal and Oblique exist in WPF; any other value throws instead of being
        /// guessed.
        /// </summary>
        public static FontStyle GetDWStyle(System.Windows.FontStyle wpfStyte)
        {
            if (wpfStyte.Equals(System.Windows.FontStyles.Italic))
                return FontStyle.Italic;

            if (wpfStyte.Equals(System.Windows.FontStyles.Normal))
                return FontStyle.Normal;

            if (wpfStyte.Equals(System.Windows.FontStyles.Oblique))
                return FontStyle.Oblique;

            throw new InvalidOperationException("Could not convert WPF to DirectWrite Font Style!");
        }

        /// <summary>
        /// Maps the engine's alignment onto DirectWrite. Character alignment has no DirectWrite
        /// equivalent and is centered, and any value not listed keeps Leading.
        /// </summary>
        public static TextAlignment GetDWTextAlignment(VStringAlignment vAlign)
        {
            TextAlignment ret = TextAlignment.Leading;

            switch (vAlign)
            {
                case VStringAlignment.Near:
                    ret = TextAlignment.Leading;
                    break;
                case VStringAlignment.Center:
                    ret = TextAlignment.Center;
                    break;
                case VStringAlignment.Far:
                    ret = TextAlignment.Trailing;
                    break;
                case VStringAlignment.Justify:
                    ret = TextAlignment.Justified;
                    break;
                case VStringAlignment.Character:
                    ret = TextAlignment.Center;
                    break;
            }

            return ret;
        }
    }
}
