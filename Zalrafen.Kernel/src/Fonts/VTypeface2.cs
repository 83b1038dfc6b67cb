/*
 * Describes a typeface through a source string, weight, style and stretch names and two simulation
 * flags. It resolves that description into a WPF Typeface, a DirectWrite font or a GDI font, and
 * converts it to and from URIs, XML, a versioned serialized stream and a comma-separated text
 * form. Static dictionaries, filled once by the static constructor, map WPF weight, style and
 * stretch names to their values; parsing and typeface resolution both rely on them. IsSystem
 * decides every branch: a system source is used as a family name directly, while a project source
 * is split at its last '#' into a file path and face name and resolved to a local file through a
 * UriManager. Static helpers also list installed or project typefaces and render text into GDI
 * bitmaps through WPF drawing.
 */
namespace Zalrafen.Fonts
{
  using System;
  using System.Xml;
  using System.Windows.Media;
  using System.Windows.Media.Imaging;
  using System.Text;

  using Zalrafen.Kernel;
  using Zalrafen.Kernel.IO;
  using System.Resources;
  using System.Linq;
  using System.ComponentModel;
  using System.Runtime.Serialization;
  using System.Reflection;
  using System.Collections.Generic;
  using System.Windows;
  using System.Globalization;

  /// <summary>typeface item... combination of the font source (system name or project font with metadata)
  /// and its weight, style and stretch</summary>
  [Editor("Zalrafen.Designer.Fonts.VFontTypefaceControl, Zalrafen.Designer", "Zalrafen.Designer.Fonts.IFontPropertiesEditor, Zalrafen.Designer")]
  public class VTypeface2 : VFontProperties, IFormattable
  {
    /// <summary>
    /// Every field of Empty is null, so IsSystemSource is false for it, ToUri returns null and
    /// TryGetTypeface returns false before any dictionary lookup.
    /// </summary>
    public static readonly VTypeface2 Empty = new VTypeface2();

    #region Font Description Attributes

    /// <summary>
    /// Either a system family name such as "Arial", or a project-relative font path followed by '#'
    /// and a face name; IsSystem tells the two apart.
    /// </summary>
    private string source;
    /// <summary>
    /// Holds the ToString form of a WPF FontWeight, such as "Bold", so it can be looked up in
    /// weightNames; styleName and stretchName follow the same rule for their own dictionaries.
    /// </summary>
    private string weightName;
    private bool isBoldSimulated;
    private string styleName;
    private bool isObliqueSimulated;
    private string stretchName;

    

    /// <summary>
    /// Copies all six description fields inside a BeginUpdate/EndUpdate pair of the base class;
    /// unlike CloneInternal it does not pass anything to the base, so base-class state stays as it
    /// was.
    /// </summary>
    public void CopyFrom(VTypeface2 tf)
    {
      BeginUpdate();
      this.source = tf.source;
      this.weightName = tf.weightName;
      this.isBoldSimulated = tf.isBoldSimulated;
      this.styleName = tf.styleName;
      this.isObliqueSimulated = tf.isObliqueSimulated;
      this.stretchName = tf.stretchName;
      EndUpdate();
    }

    public string Source
    {
      get { return this.source; }
    }

    public bool IsSystemSource
    {
      get
      {
        return IsSystem(this.source);
      }
    }

    /// <summary>
    /// A source counts as system when it has no '#', or when its last '#' comes before its last
    /// '/', so a '#' inside a folder name does not mark a project font. Examples: "Arial" is
    /// system; for "fonts/my.ttf#My Face" the '#' at 12 follows the '/' at 5, so it is a project
    /// font; for "a#b/c.ttf" the '#' at 1 precedes the '/' at 3, so it is system. Null is not
    /// system.
    /// </summary>
    public static bool IsSystem(string source)
    {
      if(source == null) return false;

      var metaSplitIndex = source.LastIndexOf('#');
      return (metaSplitIndex < 0) || (metaSplitIndex < source.LastIndexOf('/'));
    }

    public bool IsSimulated
    {
      get { return this.isBoldSimulated || this.isObliqueSimulated; }
    }

    public string WeightName
    {
      get { return this.weightName; }
    }

    public bool IsBoldSimulated
    {
      get { return this.isBoldSimulated; }
    }

    public string StyleName
    {
      get { return this.styleName; }
    }

    public bool IsObliqueSimulated
    {
      get { return this.isObliqueSimulated; }
    }

    public string StretchName
    {
      get { return this.stretchName; }
    }

    /// <summary>
    /// True only for system sources whose name, lowercased with the invariant culture, appears in
    /// StdFonts.
    /// </summary>
    public bool IsWindowsStdFont
    {
      get { return this.IsSystemSource && IsStdFont(this.source); }
    }

    /// <summary>A system font that Windows XP brings (StdFonts from "arial" on).</summary>
    public bool WindowsXP
    {
      // StdFonts is split at the "arial" entry: a system source whose entry lies at or after
      // "arial" counts here, while unlisted names give index -1 and fall below the split.
      get { return this.IsSystemSource && StdFontIndex(this.source) >= Array.IndexOf<string>(StdFonts, "arial"); }
    }

    /// <summary>A system font that only Windows Vista brings (StdFonts before "arial").</summary>
    public bool WindowsVista
    {
      // Complements WindowsXP: the source must be listed (i >= 0) and sit before "arial" in
      // StdFonts.
      get
      {
        int i = StdFontIndex(this.source);
        return this.IsSystemSource && i >= 0 && i < Array.IndexOf<string>(StdFonts, "arial");
      }
    }

    /// <summary>
    /// Returns -1 for null or unlisted names; the name is lowercased because every StdFonts entry
    /// is lowercase.
    /// </summary>
    private static int StdFontIndex(string name)
    {
      return name == null ? -1 : Array.IndexOf<string>(StdFonts, name.ToLower(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Has no null check; its only caller reaches it after IsSystemSource, which is false for a
    /// null source, so it never receives null from there.
    /// </summary>
    private static bool IsStdFont(string name)
    {
      return Array.IndexOf<string>(StdFonts, name.ToLower(CultureInfo.InvariantCulture)) >= 0;
    }

    /// <summary>
    /// When the supplied clone is not a VTypeface2, including null, a fresh instance takes its
    /// place; the six fields are copied into it before base.CloneInternal handles the base part and
    /// supplies the returned object.
    /// </summary>
    protected override VFontProperties CloneInternal(VFontProperties clone)
    {
      var tf = clone as VTypeface2;
      if(tf == null)
      {
        tf = new VTypeface2();
        clone = tf;
      }
      tf.source = this.source;
      tf.weightName = this.weightName;
      tf.isBoldSimulated = this.isBoldSimulated;
      tf.styleName = this.styleName;
      tf.isObliqueSimulated = this.isObliqueSimulated;
      tf.stretchName = this.stretchName;
      return base.CloneInternal(clone);
    }

    public override VFontPresetType PresetType
    {
      get { return VFontPresetType.Typeface; }
    }

    /// <summary>
    /// Order matters: WindowsXP and WindowsVista divide this list at the "arial" entry, and all
    /// entries are lowercase to match StdFontIndex and IsStdFont.
    /// </summary>
    [Localizable(false)]
    private static readonly string[] StdFonts = { "calibri", "calibri bold", "calibri bold italic", "calibri italic", "candara", "candara bold", "candara bold italic", "candara italic", "cambria", "cambria bold", "cambria bold italic", "cambria italic", "cambria math", "consolas", "consolas bold", "consolas bold italic", "consolas italic", "constantia", "constantia bold", "constantia bold italic", "constantia italic", "corbel", "corbel bold", "corbel bold italic", "corbel italic", "nyala", "segoe ui", "segoe ui bold", "segoe ui bold italic", "segoe ui italic", "segoe print", "segoe print bold", "segoe script", "segoe script bold", "arial", "arial black", "arial bold", "arial bold italic", "arial italic", "comic sans ms", "comic sans ms bold", "courier new", "courier new bold", "courier new bold italic", "courier new italic", "estrangelo edessa", "franklin gothic medium", "franklin gothic medium italic", "italic", "gautami", "georgia", "georgia bold", "georgia bold italic", "georgia italic", "impact", "latha", "lucida console", "lucida sans", "lucida sans bold", "lucida sans bold italic", "lucida sans italic", "lucida sans unicode", "microsoft sans serif", "mv boli", "palatino linotype", "palatino linotype bold", "palatino linotype bold italic", "palatino linotype italic", "roman", "script", "small fonts", "symbol", "tahoma", "tahoma bold", "times new roman", "times new roman bold", "times new roman bold italic", "times new roman italic", "trebuchet ms", "trebuchet ms bold", "trebuchet ms bold italic", "trebuchet ms italic", "tunga", "verdana", "verdana bold", "verdana bold italic", "verdana italic", "webdings", "wingdings", "wingdings 2", "wingdings 3" };

    /// <summary>
    /// Keys are the ToString names of the WPF values and compare case-insensitively, so "bold"
    /// finds the "Bold" entry; properties whose values print the same name share one key.
    /// </summary>
    private static Dictionary<string, FontStyle> styleNames = new Dictionary<string, FontStyle>(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, FontWeight> weightNames = new Dictionary<string, FontWeight>(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, FontStretch> stretchNames = new Dictionary<string, FontStretch>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reflects over the public static properties of FontWeights, FontStyles and FontStretches and
    /// stores each value under its printed name. An exception is swallowed, and entries added
    /// before it remain.
    /// </summary>
    static VTypeface2()
    {
      try
      {
        foreach (var prop in typeof(FontWeights).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
          if (prop.PropertyType != typeof(FontWeight)) continue;

          var fw = (FontWeight)prop.GetValue(null, null);
          weightNames[fw.ToString()] = fw;
        }

        foreach (var prop in typeof(FontStyles).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
          if (prop.PropertyType != typeof(FontStyle)) continue;

          var fw = (FontStyle)prop.GetValue(null, null);
          styleNames[fw.ToString()] = fw;
        }

        foreach (var prop in typeof(FontStretches).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
          if (prop.PropertyType != typeof(FontStretch)) continue;

          var fw = (FontStretch)prop.GetValue(null, null);
          stretchNames[fw.ToString()] = fw;
        }
      }
      catch (Exception)
      {
      }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Leaves every field null; Empty, FromXML, ParseTypeface and CloneInternal start from this
    /// state and fill in what they need.
    /// </summary>
    private VTypeface2()
    {
    }

    /// <summary>
    /// Used only by Import when no UriManager is given; it sets all three names to "Normal" and
    /// leaves both simulation flags false.
    /// </summary>
    private VTypeface2(string source)
    {
      this.source = source;
      this.weightName = "Normal";
      this.styleName = "Normal";
      this.stretchName = "Normal";
    }

    public VTypeface2(Typeface typeface)
      : this(typeface, null)
    {
    }

    public VTypeface2(Typeface typeface, System.Uri baseFontFolder)
    {
      if(typeface == null) throw new System.ArgumentNullException("typeface");

      if(baseFontFolder != null)
      {
        string src = typeface.FontFamily.Source;
        string baseFolder = baseFontFolder.ToString();

        // Since the absolute path might be different from one user to another
        // we cut it off

        if(src.StartsWith(baseFolder, StringComparison.InvariantCultureIgnoreCase))
        {
          // The extra character skips the separator that follows the folder, so the stored path
          // has no leading '/'.
          src = src.Substring(baseFolder.Length + 1);
        }

        // Percent-escapes in the file URI, such as "%20", become plain characters, so the stored
        // source is stable across users and machines.
        this.source = System.Uri.UnescapeDataString(src);
      }
      else
      {
        this.source = typeface.FontFamily.Source;
      }

      this.weightName = typeface.Weight.ToString();
      this.isBoldSimulated = typeface.IsBoldSimulated;

      this.styleName = typeface.Style.ToString();
      this.isObliqueSimulated = typeface.IsObliqueSimulated;

      this.stretchName = typeface.Stretch.ToString();
    }

    #endregion

    #region System.Uri Conversion
    /// <summary>Convert a typeface to an URI, this only makes sense
    /// for non-system fonts.. this method will return null for
    /// system fonts!</summary>
    public System.Uri ToUri()
    {
      // Overload resolution picks the single-parameter ToUri, because a candidate that needs a
      // default argument loses the tie.
      return ToUri(this);
    }
    /// <summary>
    /// Splits a project source at its last '#' into a data-pool path and face id. Example:
    /// "sub/a.ttf#Face" becomes FromDataPool(Fonts, "sub/a.ttf", "Face"). A '#' at index 0 fails
    /// the mPos &gt; 0 test, so the whole source is used as the path.
    /// </summary>
    internal static System.Uri ToUri(VTypeface2 typeface)
    {
      if(typeface == null || (typeface.source == null)) return null;
      if(typeface.IsSystemSource) return null;

      var src = typeface.Source;
      var mPos = typeface.Source.LastIndexOf('#');
      if(mPos > 0) return UriEx.FromDataPool(DataPoolEx.Fonts, src.Substring(0, mPos), src.Substring(mPos + 1));
      else return UriEx.FromDataPool(DataPoolEx.Fonts, src);
    }
    /// <summary>
    /// With listSystem set, system sources also produce a data-pool URI; when they contain no '#',
    /// the weight name is passed in the face-id position.
    /// </summary>
    internal static System.Uri ToUri(VTypeface2 typeface, bool listSystem = false)
    {
      if (typeface == null || (typeface.source == null))
      {
        return null;
      }
      if (typeface.IsSystemSource && !listSystem)
      {
        return null;
      }

      var src = typeface.Source;
      var mPos = typeface.Source.LastIndexOf('#');
      if (mPos > 0)
      {
        return UriEx.FromDataPool(DataPoolEx.Fonts, src.Substring(0, mPos), src.Substring(mPos + 1));
      }
      else
      {
        return listSystem ? UriEx.FromDataPool(DataPoolEx.Fonts, src, typeface.WeightName) : UriEx.FromDataPool(DataPoolEx.Fonts, src);
      }
    }
    /// <summary>
    /// Rebuilds a typeface from an older font URI. System-font URIs map four GDI style combinations
    /// onto WPF style and weight, with stretch always Normal; any other flag combination, or a
    /// direct-font file that yields no typefaces, reaches the exception at the end. The whole
    /// import runs inside a VLog timing scope.
    /// </summary>
    public static VTypeface2 Import(System.Uri fontUri, UriManager uriManager)
    {
      if(fontUri == null) throw new System.ArgumentNullException("fontUri");

      using(VLog.Time("Fonts"))
      {
        if(UriEx.IsSystemFont(fontUri))
        {
          switch(UriEx.SystemFontStyle(fontUri))
          {
            case System.Drawing.FontStyle.Regular:
              return new VTypeface2(new Typeface(
                new System.Windows.Media.FontFamily(UriEx.SystemFontFamilyName(fontUri)),
                FontStyles.Normal, FontWeights.Normal, FontStretches.Normal));

            case System.Drawing.FontStyle.Bold:
              return new VTypeface2(new Typeface(
                new System.Windows.Media.FontFamily(UriEx.SystemFontFamilyName(fontUri)),
                FontStyles.Normal, FontWeights.Bold, FontStretches.Normal));

            case System.Drawing.FontStyle.Italic:
              return new VTypeface2(new Typeface(
                new System.Windows.Media.FontFamily(UriEx.SystemFontFamilyName(fontUri)),
                FontStyles.Italic, FontWeights.Normal, FontStretches.Normal));

            case System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic:
              return new VTypeface2(new Typeface(
                new System.Windows.Media.FontFamily(UriEx.SystemFontFamilyName(fontUri)),
                FontStyles.Italic, FontWeights.Bold, FontStretches.Normal));
          }
        }
        else if(UriEx.IsDirectFont(fontUri))
        {
          // With a manager, the URI is resolved to a local file and the first typeface found in
          // that file is returned.
          if(uriManager != null)
          {
            long length, time;
            string p = uriManager.GetLocalFSPath(fontUri, out length, out time);
            foreach(var typeface in Fonts.GetTypefaces(p))
            {
              return new VTypeface2(typeface);
            }
          }
          else
          {
            // Without a manager, the display path minus its leading slashes gets the "#unk" face
            // marker, which puts a '#' after the last '/', so IsSystem treats the result as a
            // project font.
            string fp = UriEx.DisplayPathLocal(fontUri);
            while(fp.StartsWith("/")) fp = fp.Substring(1);
            return new VTypeface2(fp + "#unk");   // fake
          }
        }

        throw new System.Exception("could not import Zalrafen 2006 font " + fontUri.ToString());
      }
    }
    /// <summary>
    /// Adds the number of system typefaces to the progress maximum before the loop and advances it
    /// once per typeface. A cancellation returns null rather than a partial array, and a typeface
    /// that fails to convert is logged and skipped.
    /// </summary>
    public static VTypeface2[] GetInstalledTypefaces(ProgressItem progress)
    {
      var l = new List<VTypeface2>();
      var tfs = Fonts.SystemTypefaces;

      if(progress != null) progress.Max += tfs.Count;
      foreach(var tf in tfs)
      {
        try
        {
          if(progress != null)
          {
            if(progress.Cancelled) return null;
            progress.Increase(tf.FontFamily.Source);
          }
          l.Add(new VTypeface2(tf));
        }
        catch(Exception z)
        {
          VLog.Warning(SR.Fonts_Module, SR.E21505 + tf.FontFamily.Source, z, VPopup.Never);
        }
      }
      return l.ToArray();
    }
    /// <summary>
    /// Returns an empty array when the manager is null or its project scheme manager is missing.
    /// Otherwise it walks every file under the project's fonts folder recursively. Each source is
    /// made relative to that folder by the constructor that takes a base folder. A file that cannot
    /// be read, or a single typeface that fails to convert, is logged and skipped, so one bad file
    /// does not stop the scan.
    /// </summary>
    public static VTypeface2[] GetTypefaces(UriManager uriManager)
    {
      var l = new List<VTypeface2>();
      if(uriManager != null)
      {
        var pSm = uriManager.SchemeManagers["zalrafen"] as ZalrafenProjectSchemeManager;
        if(pSm != null)
        {
          var p = pSm.FullPath(DataPoolEx.Fonts);
          if(!System.IO.Directory.Exists(p))
          {
            VLog.Warning(SR.Fonts_Module, SR.E21506, VPopup.Never);
            return l.ToArray();
          }
          var baseFontFolder = new System.Uri(p);
          foreach(var file in System.IO.Directory.GetFiles(p, "*.*", System.IO.SearchOption.AllDirectories))
          {
            try
            {
              foreach(var tf in Fonts.GetTypefaces(file))
              {
                try
                {
                  l.Add(new VTypeface2(tf, baseFontFolder));
                }
                catch(Exception z)
                {
                  VLog.Warning("Font", SR.E21505 + tf.FontFamily.Source, z, VPopup.Never);
                }
              }
            }
            catch(Exception z)
            {
              VLog.Warning("Font", SR.E21505 + file, z, VPopup.Never);
            }
          }
        }
      }
      return l.ToArray();
    }

    /// <summary>
    /// Italic and Oblique both map to GDI Italic. Any of the listed weights, including Medium, maps
    /// to Bold, so FontWeights.Medium with FontStyles.Oblique gives Bold | Italic. Every other
    /// weight stays Regular.
    /// </summary>
    public static System.Drawing.FontStyle ToGdiStyle(FontStyle style, FontWeight weight)
    {
      var rv = System.Drawing.FontStyle.Regular;
      if(style == FontStyles.Italic || style == FontStyles.Oblique) rv |= System.Drawing.FontStyle.Italic;
      if(
        weight == FontWeights.Bold
        || weight == FontWeights.Black
        || weight == FontWeights.DemiBold
        || weight == FontWeights.ExtraBlack
        || weight == FontWeights.ExtraBold
        || weight == FontWeights.Heavy
        || weight == FontWeights.Medium
        || weight == FontWeights.UltraBlack
        || weight == FontWeights.UltraBold
        ) rv |= System.Drawing.FontStyle.Bold;

      return rv;
    }

    /// <summary>
    /// First resolves the WPF typeface through the main overload. System sources then get their
    /// DirectWrite font by typeface alone and report projectFont false. Project sources load the
    /// font from the typeface's file URI and report projectFont true.
    /// </summary>
    public bool TryGetTypeface(UriManager uriManager, out Typeface typeface, out SharpDX.DirectWrite.Font dwFont, out bool projectFont)
    {
      dwFont = null;
      projectFont = false;

      if(TryGetTypeface(uriManager, out typeface))
      {
        if(IsSystemSource)
        {
          dwFont = DirectWrite.GetFont(typeface);
          return true; // pure system font, so IsProjectFont = false
        }

        var f = new System.Uri(typeface.FontFamily.Source);
        int retries = 0;
        var maxRetries = 5;

        // Up to five attempts are made. Only exceptions whose message, or inner exception message,
        // contains "Unspecified error" are retried, with a warning and a 10 ms pause. Any other
        // exception, or a fifth failure, is rethrown to the caller.
        while(dwFont == null && retries < maxRetries)
        {
          try
          {
            retries += 1;
            dwFont = DirectWrite.GetFont(typeface, f);
          }
          catch(Exception ex)
          {
            var unspecifiedError = ex.Message.Contains("Unspecified error");
            if(ex.InnerException != null)
            {
              unspecifiedError |= ex.InnerException.Message.Contains("Unspecified error");
            }

            if(!unspecifiedError || retries == maxRetries)
            {
              throw ex;
            }
            else if(unspecifiedError)
            {
              VLog.Warning(SR.Fonts_Module, string.Format(SR.E21507, f.ToString(), retries), VPopup.Never);
              System.Threading.Thread.Sleep(10);
            }
          }
        }

        projectFont = true;
        return true;
      }

      return false;
    }

    /// <summary>
    /// The GDI style comes from the resolved typeface's style and weight. System sources build the
    /// PrivateFont from the family name, while project sources build it from the file URI of the
    /// resolved family.
    /// </summary>
    public bool TryGetTypeface(UriManager uriManager, out Typeface typeface, out PrivateFont gdiFont, float size)
    {
      gdiFont = null;
      if(!TryGetTypeface(uriManager, out typeface)) return false;

      var style = ToGdiStyle(typeface.Style, typeface.Weight);
      gdiFont = IsSystemSource ? new PrivateFont(this.source, style, size) : new PrivateFont(new System.Uri(typeface.FontFamily.Source), style, size);
      return true;
    }

    /// <summary>
    /// The three names must be non-null here, because Dictionary.TryGetValue throws on a null key;
    /// an unknown name leaves the struct's default value. Candidates are gathered from the system
    /// family or from every face in the project file. The method returns false only for a null
    /// source, an empty path, or a file that yields no typefaces.
    /// </summary>
    public bool TryGetTypeface(UriManager uriManager, out Typeface typeface)
    {
      typeface = null;
      if(this.source == null) return false;

      FontWeight weight;
      weightNames.TryGetValue(this.weightName, out weight);

      FontStyle style;
      styleNames.TryGetValue(this.styleName, out style);

      FontStretch stretch;
      stretchNames.TryGetValue(this.stretchName, out stretch);

      var l = new List<Typeface>();

      string faceName;

      // Builds the family from the source name and checks its family names for a case-insensitive
      // exact match. If none matches, the last name seen is logged as an error but the family is
      // still used. faceName stays the source, which the matching passes compare against
      // FontFamily.Source.
      if(this.IsSystemSource)
      {
        var f = new FontFamily(this.source);

        string f2 = null;
        foreach(var name in f.FamilyNames.Values)
        {
          if(string.Equals(name, this.source, System.StringComparison.InvariantCultureIgnoreCase)) 
          {
            // Exact match, everything is fine
            f2 = null;
            break;
          }
          f2 = name;
        }

        if(f2 != null)
        {
          VLog.Error(SR.Fonts_Module, string.Format(SR.E21508, this.source, f2), VPopup.Never);
        }

        l.Add(new Typeface(f, style, weight, stretch));
        faceName = this.source;
      }
      else
      {
        // A non-system source always has a '#' after its last '/', so pos is valid. The part
        // before it is the data-pool path, and the part after it is the face name. uriManager must
        // be non-null here, since it resolves the URI to a local file.
        var pos = this.source.LastIndexOf('#');
        var src = this.source.Substring(0, pos);
        var id = this.source.Substring(pos + 1);
        if(String.IsNullOrEmpty(src)) return false;

        var uri = UriEx.FromDataPool(DataPoolEx.Fonts, src, id);

        long length, time;
        var path = uriManager.GetLocalFSPath(uri, out length, out time, true);


        l.AddRange(Fonts.GetTypefaces(path));

        var uriBuilder = new UriBuilder(path) { Fragment = this.source.Substring(pos + 1) };
        faceName = uriBuilder.Uri.ToString();
      }

      // ftc keeps the last candidate that met a pass's criteria without a family match;
      // fallbackStyle keeps the first candidate seen, for use when no pass matches at all.
      Typeface ftc = null;
      Typeface fallbackStyle = null;

      // First pass: weight, style and stretch are compared by printed name, together with both
      // simulation flags. A candidate whose family source also equals faceName is returned at
      // once.
      foreach(var f in l)
      {
        if(fallbackStyle == null) fallbackStyle = f;

        if(f.Weight.ToString() == weight.ToString() && f.IsBoldSimulated == this.isBoldSimulated)
        {
          if(f.Style.ToString() == style.ToString() && f.IsObliqueSimulated == this.isObliqueSimulated)
          {
            if(f.Stretch.ToString() == stretch.ToString())
            {
              ftc = f;

              // Not entirely sure this is required, it might just show a fallback inside the metadata type
              // or it might crash the whole thing
              // doing it for now to stay on the safe side
              if(string.Equals(f.FontFamily.Source, faceName, StringComparison.InvariantCultureIgnoreCase))
              {
                typeface = f;
                return true;
              }
            }
          }
        }
      }

      // Second pass: the same criteria, but the WPF values are compared directly instead of by
      // name.
      foreach(var f in l)
      {
        if(f.Weight == weight && f.IsBoldSimulated == this.isBoldSimulated && f.Style == style
          && f.IsObliqueSimulated == this.isObliqueSimulated && f.Stretch == stretch)
        {
          ftc = f;

          // Also Not sure this is required, but play it safe
          if(string.Equals(f.FontFamily.Source, faceName, StringComparison.InvariantCultureIgnoreCase))
          {
            typeface = f;
            return true;
          }
        }
      }


      // Third pass: weight, style and stretch values only, ignoring the simulation flags, so a
      // real bold face can satisfy a description recorded as simulated bold.
      foreach(var f in l)
      {
        if(f.Weight == weight && f.Style == style && f.Stretch == stretch)
        {
          ftc = f;

          if(string.Equals(f.FontFamily.Source, faceName, StringComparison.InvariantCultureIgnoreCase))
          {
            typeface = f;
            return true;
          }
        }
      }  
      

      // Reached when no candidate matched with its family source. A criteria-only match from the
      // passes is preferred over the first candidate; both cases are logged as warnings.
      if(ftc != null)
      {
        VLog.Warning(SR.Fonts_Module, string.Format(SR.E21509, faceName, ftc.FontFamily.Source), VPopup.Never);
        typeface = ftc;
        return true;
      }
      else if(fallbackStyle != null)
      {
        VLog.Warning(SR.Fonts_Module, string.Format(SR.E21510, faceName, fallbackStyle.FontFamily.Source), VPopup.Never);
        typeface = fallbackStyle;
        return true;
      }
      return false;
    }
    #endregion

    /// <summary>
    /// Writes format version 1 and then source, weight, style and stretch. Deserialize reads them
    /// back in exactly this order. The two simulation flags are neither written nor read.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(this.source);
      serializer.Write(this.weightName);
      serializer.Write(this.styleName);
      serializer.Write(this.stretchName);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      this.source = deserializer.ReadString();
      this.weightName = deserializer.ReadString();
      this.styleName = deserializer.ReadString();
      this.stretchName = deserializer.ReadString();
    }

    /// <summary>
    /// Writes the same four fields as child elements of a "Typeface" element; the simulation flags
    /// are not written, and FromXML reads back these four element names.
    /// </summary>
    internal override XmlNode ToXML(XmlDocument doc)
    {
      var node = doc.CreateElement("Typeface");
      node.AppendChild(doc.CreateElement("Source")).InnerText = this.source;
      node.AppendChild(doc.CreateElement("Weight")).InnerText = this.weightName;
      node.AppendChild(doc.CreateElement("Style")).InnerText = this.styleName;
      node.AppendChild(doc.CreateElement("Stretch")).InnerText = this.stretchName;
      return node;
    }
    /// <summary>
    /// Only element nodes named Source, Weight, Style or Stretch are used, and a later duplicate
    /// overwrites an earlier one. A missing element leaves its field null, and a null name makes
    /// TryGetTypeface's dictionary lookup throw.
    /// </summary>
    internal static VTypeface2 FromXML(XmlNodeList nodes)
    {
      var rv = new VTypeface2();
      if(nodes != null)
      {
        foreach(XmlNode z in nodes)
        {
          if(z.NodeType != XmlNodeType.Element) continue;
          switch(z.Name)
          {
            case "Source": rv.source = z.InnerText; break;
            case "Weight": rv.weightName = z.InnerText; break;
            case "Style": rv.styleName = z.InnerText; break;
            case "Stretch": rv.stretchName = z.InnerText; break;
          }
        }
      }
      return rv;
    }

    #region Static Parsing / Writing

    /// <summary>
    /// Accepts "source, token, token..." with entries trimmed and empty ones skipped. The first
    /// non-empty entry becomes the source, and at most four further recognized tokens are applied;
    /// unrecognized tokens are skipped without counting. Example: "Arial, Bold, Italic*" gives
    /// source "Arial", weight "Bold", style "Italic" and oblique simulation on. Names not given
    /// stay "Normal".
    /// </summary>
    public static VTypeface2 ParseTypeface([Localizable(false)] string str)
    {
      if(str == null) throw new System.ArgumentNullException("str");
      var values = str.Split(',');
      if(values.Length < 1) throw new FormatException("Missing Font source");

      var tf = new VTypeface2();
      tf.weightName = "Normal";
      tf.styleName = "Normal";
      tf.stretchName = "Normal";

      for(int i = 0, x = 0; x < values.Length && i < 5; x++)
      {
        values[x] = values[x].Trim();
        if(String.IsNullOrEmpty(values[x])) continue;
        if(i == 0) { tf.source = values[x]; i += 1; continue; }

        if(tf.SetValueByString(values[x])) i += 1;
      }
      return tf;
    }

    /// <summary>
    /// A trailing '*' marks the value as simulated before the lookup. Weight is tried first, then
    /// style, then stretch, so a name present in several dictionaries sets only the weight. The
    /// stored name is the canonical printed form, so "bold" is kept as "Bold". For stretch the '*'
    /// is accepted but no flag is stored.
    /// </summary>
    private bool SetValueByString(string str)
    {
      if(String.IsNullOrEmpty(str)) return false;
      str = str.Trim();

      bool isSimulated = false;
      if(str.EndsWith("*"))
      {
        isSimulated = true;
        str = str.Substring(0, str.Length - 1).Trim();
      }

      if(String.IsNullOrEmpty(str)) return false;

      FontWeight weight;
      if(weightNames.TryGetValue(str, out weight))
      {
        this.weightName = weight.ToString();
        this.isBoldSimulated = isSimulated;
        return true;
      }

      FontStyle style;
      if(styleNames.TryGetValue(str, out style))
      {
        this.styleName = style.ToString();
        this.isObliqueSimulated = isSimulated;
        return true;
      }

      FontStretch stretch;
      if(stretchNames.TryGetValue(str, out stretch))
      {
        this.stretchName = stretch.ToString();
        return true;
      }

      return false;
    }

    #endregion

    #region IFormattable Members

    /// <summary>
    /// "g" returns the face name (the part after the last '#' for project sources) plus a
    /// non-Normal stretch. "s" concatenates non-Normal weight and style with no separator, adds '*'
    /// if either is simulated, and falls back to "Normal", e.g. "BoldItalic*". Any other format,
    /// including null, produces the comma form that ParseTypeface reads.
    /// </summary>
    public string ToString(string format, IFormatProvider formatProvider)
    {
      if(format == "g") // general typeface name
      {
        var displaySource = this.source;
        if(!this.IsSystemSource)
        {
          var mPos = this.source.LastIndexOf('#');
          displaySource = displaySource.Substring(mPos + 1);
        }

        var res = new StringBuilder(displaySource);

        if(this.stretchName != null && !string.Equals(this.stretchName, "Normal", StringComparison.OrdinalIgnoreCase))
        {
          res.AppendFormat(", {0}", this.stretchName);
        }

        return res.ToString();
      }
      else if(format == "s") // simple string for toolstrip or other menu styles
      {
        var res = new StringBuilder();
        if(this.weightName != null && !string.Equals(this.weightName, "Normal", StringComparison.OrdinalIgnoreCase))
        {
          res.AppendFormat(this.weightName);
        }

        if(this.styleName != null && !string.Equals(this.styleName, "Normal", StringComparison.OrdinalIgnoreCase))
        {
          res.AppendFormat(this.styleName);
        }

        if(this.isBoldSimulated || this.isObliqueSimulated) res.Append('*');

        if(res.Length == 0) res.Append("Normal");
        return res.ToString();
      }
      else if(format == "f") // css formatted name
      {

        // When the face name after '#' is empty, the whole source is used with '#' removed and '.'
        // replaced by '_', so "sub/a.ttf#" becomes "sub/a_ttf".
        var displaySource = this.source;
        if(!this.IsSystemSource)
        {
          var mPos = this.source.LastIndexOf('#');
          displaySource = displaySource.Substring(mPos + 1);

          if(displaySource.Length == 0)
          {
            displaySource = source.Replace("#", "");
            displaySource = displaySource.Replace(".", "_");
          }
        }


        // Appends "_Stretch", "_Weight", '!' for simulated bold, "_Style" and '!' for simulated
        // oblique, skipping Normal names, then HTML-encodes the result. Example: "sub/a.ttf#Face",
        // weight Bold simulated, style Italic gives "Face_Bold!_Italic".
        var res = new StringBuilder(displaySource);

        if(this.stretchName != null && !string.Equals(this.stretchName, "Normal", StringComparison.OrdinalIgnoreCase))
        {
          res.AppendFormat("_{0}", this.stretchName);
        }

        if(this.weightName != null && !string.Equals(this.weightName, "Normal", StringComparison.OrdinalIgnoreCase))
        {
          res.AppendFormat("_{0}", this.weightName);
        }
        if(this.isBoldSimulated) res.Append('!');

        if(this.styleName != null && !string.Equals(this.styleName, "Normal", StringComparison.OrdinalIgnoreCase))
        {
          res.AppendFormat("_{0}", this.styleName);
        }
        if(this.isObliqueSimulated) res.Append('!');
        
        return System.Web.HttpUtility.HtmlEncode(res.ToString());
      }

      // f + g : friendly + general
      var friendlyRes = new StringBuilder(this.source);

      if(this.weightName != null && !string.Equals(this.weightName, "Normal", StringComparison.OrdinalIgnoreCase))
      {
        friendlyRes.AppendFormat(", {0}", this.weightName);
      }

      if(this.isBoldSimulated) friendlyRes.Append('*');

      if(this.styleName != null && !string.Equals(this.styleName, "Normal", StringComparison.OrdinalIgnoreCase))
      {
        friendlyRes.AppendFormat(", {0}", this.styleName);
      }

      if(this.isObliqueSimulated) friendlyRes.Append('*');

      if(this.stretchName != null && !string.Equals(this.stretchName, "Normal", StringComparison.OrdinalIgnoreCase))
      {
        friendlyRes.AppendFormat(", {0}", this.stretchName);
      }

      return friendlyRes.ToString();
    }

    public override string ToString()
    {
      return this.ToString(null, null);
    }

    #endregion

    #region Object Members

    /// <summary>
    /// Combines the hashes of the four strings with bitwise OR; the simulation flags do not
    /// contribute.
    /// </summary>
    public override int GetHashCode()
    {
      int hash = 0;
      if(this.source != null) hash |= this.source.GetHashCode();
      if(this.weightName != null) hash |= this.weightName.GetHashCode();
      if(this.styleName != null) hash |= this.styleName.GetHashCode();
      if(this.stretchName != null) hash |= this.stretchName.GetHashCode();
      return hash;
    }

    /// <summary>
    /// Compares everything except the source: both simulation flags and the three names,
    /// case-insensitively; null names are equal only to null.
    /// </summary>
    public bool EqualsInStyle(VTypeface2 tf)
    {
      if (tf == null)
      {
        return false;
      }

      return (tf.isBoldSimulated == this.isBoldSimulated) 
        && (tf.isObliqueSimulated == this.isObliqueSimulated) 
        && string.Equals(tf.weightName, this.weightName, StringComparison.OrdinalIgnoreCase) 
        && string.Equals(tf.styleName, this.styleName, StringComparison.OrdinalIgnoreCase) 
        && string.Equals(tf.stretchName, this.stretchName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The same comparison as EqualsInStyle, plus a case-insensitive comparison of the source.
    /// </summary>
    public override bool Equals(object obj)
    {
      VTypeface2 tf = obj as VTypeface2;
      if(tf == null) return false;

      return (String.Equals(tf.source, this.source, StringComparison.OrdinalIgnoreCase))
        && (tf.isBoldSimulated == this.isBoldSimulated) && (tf.isObliqueSimulated == this.isObliqueSimulated)
        && String.Equals(tf.weightName, this.weightName, StringComparison.OrdinalIgnoreCase) 
        && String.Equals(tf.styleName, this.styleName, StringComparison.OrdinalIgnoreCase) 
        && String.Equals(tf.stretchName, this.stretchName, StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Renders one line of text into a 32-bit premultiplied GDI bitmap through a WPF visual at 96
    /// DPI. Without an effect, white text is drawn at x = 0 (width - 1 for right-to-left) over a
    /// black rectangle. With an effect, the text is centered horizontally, drawn as geometry by the
    /// effect and given its bitmap effect, with no background. Example: width 100 and text width 60
    /// give x = 20.
    /// </summary>
    public static System.Drawing.Bitmap DrawTextOnBitmap(System.Drawing.Bitmap reuse, System.Windows.Media.Typeface typeface, string text, double emSize, int width, int height, bool rightToLeft, ITextureFontEffect effect)
    {
      System.Windows.Media.DrawingVisual drawingVisual = new System.Windows.Media.DrawingVisual();
      System.Windows.Media.DrawingContext drawingContext = drawingVisual.RenderOpen();

      double x = rightToLeft ? width - 1 : 0;
      var y = 0.0;

      // An emSize of 0 is derived from the height: divided by the glyph typeface's height, which
      // is measured in ems, so 32 px with a height of 1.25 gives 25.6; without a glyph typeface,
      // 0.75 × height is used.
      if (emSize == 0)
      {
        System.Windows.Media.GlyphTypeface glyph;
        if (typeface.TryGetGlyphTypeface(out glyph))
        {
          emSize = height / glyph.Height;
        }
        else
        {
          emSize = height * 0.75;
        }
      }

      var ft = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
        rightToLeft ? System.Windows.FlowDirection.RightToLeft : FlowDirection.LeftToRight,
          typeface, emSize, System.Windows.Media.Brushes.White, 96);

      if (effect == null)
      {
        drawingContext.DrawRectangle(System.Windows.Media.Brushes.Black, null, new System.Windows.Rect(0, 0, width, height));
      }

      if (effect != null)
      {
        x = (width - ft.Width) / 2.0;
      }

      var p = new System.Windows.Point(x, y);
      if (effect != null)
      {
        effect.DrawGeometry(drawingContext, ft.BuildGeometry(p), 0.25);
      }
      else
      {
        drawingContext.DrawText(ft, p);
      }
      drawingContext.Close();

      var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

      if (effect != null)
      {
        drawingVisual.BitmapEffect = effect.GetBitmapEffect(0.25) as System.Windows.Media.Effects.BitmapEffect;
      }

      bmp.Render(drawingVisual);

      var r = new System.Drawing.Rectangle(0, 0, width, height);
      var res = reuse;

      // reuse is kept only when its size and pixel format match. Otherwise it is disposed and
      // replaced, so callers must use the returned bitmap and must not touch the reuse argument
      // afterwards.
      if (res == null || res.Width != width || res.Height != height || res.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppPArgb)
      {
        if (reuse != null) reuse.Dispose();
        res = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
      }

      var bdata = res.LockBits(r, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
      // Pixels are copied straight into the locked GDI buffer using its stride, which works
      // because both sides use the same premultiplied 32-bit layout and the same size.
      bmp.CopyPixels(new Int32Rect(0, 0, width, height), bdata.Scan0, bdata.Stride * bdata.Height, bdata.Stride);
      res.UnlockBits(bdata);

      return res;
    }

    /// <summary>
    /// Draws an icon-style text centered both ways on a transparent background, in the global
    /// bridge's font icon color or black when there is no bridge. Any exception is swallowed, and
    /// whatever retRes holds at that moment is returned, which may be the reuse bitmap or null.
    /// </summary>
    public static System.Drawing.Bitmap DrawTextOnBitmap(System.Drawing.Bitmap reuse, System.Windows.Media.Typeface typeface, string text, double emSize, int width, int height)
    {
      var retRes = reuse;

      try
      {
        System.Windows.Media.DrawingVisual drawingVisual = new System.Windows.Media.DrawingVisual();
        System.Windows.Media.DrawingContext drawingContext = drawingVisual.RenderOpen();

        // When emSize is 0 it ends up as 0.8 × height, e.g. 40 for a height of 50.
        if (emSize == 0)
        {
          System.Windows.Media.GlyphTypeface glyph;
          if (typeface.TryGetGlyphTypeface(out glyph))
          {
            emSize = height / glyph.Height;
          }
          emSize = height * 0.8;
        }

        var textColor = Global.GLOBALBRIDGE != null ? Global.GLOBALBRIDGE.FontIconForeground : System.Drawing.Color.Black;
        var textBrush = new System.Windows.Media.SolidColorBrush(
          System.Windows.Media.Color.FromArgb(textColor.A, textColor.R, textColor.G, textColor.B));

        var ft = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
          System.Windows.FlowDirection.LeftToRight, typeface, emSize, textBrush, 96);

        // Shrinks the size by 10% per step until the text fits the width. Example: text 120 px
        // wide in a 100 px box becomes about 108, then about 97, then stops.
        while (ft.Width > width)
        {
          emSize *= 0.9;
          ft = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, 
            System.Windows.FlowDirection.LeftToRight, typeface, emSize, textBrush, 96);
        }

        drawingContext.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new System.Windows.Rect(0, 0, width, height));

        var x = (width - ft.Width) / 2.0;
        var y = (height - ft.Height) / 2.0;

        var p = new System.Windows.Point(x, y);
        drawingContext.DrawText(ft, p);
        drawingContext.Close();

        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(drawingVisual);

        var r = new System.Drawing.Rectangle(0, 0, width, height);
        // The same reuse rule as the other overload: a mismatched reuse bitmap is disposed and a
        // new one of the requested size and format is created.
        if (retRes == null || retRes.Width != width || retRes.Height != height || retRes.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppPArgb)
        {
          if (reuse != null) reuse.Dispose();
          retRes = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        }

        var bdata = retRes.LockBits(r, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        bmp.CopyPixels(new Int32Rect(0, 0, width, height), bdata.Scan0, bdata.Stride * bdata.Height, bdata.Stride);
        retRes.UnlockBits(bdata);
      }
      catch(Exception)
      {
        
      }

      return retRes;
    }
    #endregion
  }
}
