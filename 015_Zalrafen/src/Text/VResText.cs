/*
 * Wraps text, fonts, font metrics, GDI font families and prebuilt textured glyph geometry as
 * VResource objects, plus generators that build or refill those resources from value-type
 * parameter sets. Each generator is a singleton whose GenerateResource unboxes its parameter
 * struct and builds the payload. It then either refills the passed-in reuse resource through its
 * Set method or constructs a new resource. Each resource derives IsAlive and IsValid from its
 * payload, and the font and GDI font resources release their payload in DisposeResource before
 * calling the base. StaticFontRG parks the built buffers and texture ranges in its own fields
 * until it hands them to a VResStaticFont.
 */
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Fonts;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Text
{

  #region VResText


  /// <summary>
  /// Holds a VText payload and counts replacements, so holders can notice a swap by comparing
  /// Generation instead of the object.
  /// </summary>
  [Description("Text")]
  public class VResText : VResource
  {
    #region Fields

    private VText text;
    /// <summary>
    /// Starts at 1, but the constructor runs SetText once, so a freshly built resource already
    /// reports 2.
    /// </summary>
    private uint generation = 1;

    #endregion


    #region Properties

    public uint Generation
    {
      get
      {
        return this.generation;
      }
    }


    public override bool IsAlive
    {
      get { return this.text != null; }
    }


    public override bool IsValid
    {
      get { return this.text != null; }
    }


    public override object Value
    {
      get { return this.text; }
    }

    /// <summary>
    /// null if Invalid
    /// </summary>
    public VText Text
    {
      get
      {
        return this.text;
      }
    }


    #endregion

    #region Methods

    /// <summary>
    /// Every call bumps generation, even when the same instance or null is passed again, so any
    /// holder comparing Generation sees a change.
    /// </summary>
    public void SetText(VText text)
    {
      this.text = text;
      generation++;
    }
    #endregion

    #region CTOR
    public VResText(
      VResourceManager resManager,
      VText text
      )
      : base(
        resManager,
        null,
        typeof(VText)
        )
    {
      // Goes through SetText rather than assigning the field so the generation count also covers
      // the initial text.
      SetText(text);
    }
    #endregion

    #region VResource Members

    /// <summary>
    /// Only the base cleanup runs; the VText is dropped, not disposed, here.
    /// </summary>
    protected override void DisposeResource()
    {
      base.DisposeResource();
    }

    #endregion
  }


  #endregion

}

namespace Zalrafen.Text
{
  #region VResFont


  /// <summary>
  /// Device-bound font resource created against the given VDevice, which owns its VFont and
  /// disposes it.
  /// </summary>
  [Description("Font")]
  public class VResFont : VResource
  {
    #region Fields

    private VFont font;

    #endregion

    #region Properties

    public override bool IsAlive
    {
      get { return this.font != null; }
    }


    public override bool IsValid
    {
      get { return this.font != null; }
    }

    /// <summary>
    /// Tied to IsValid, so a resource whose font has been cleared or disposed stops asking to be
    /// kept alive.
    /// </summary>
    protected override bool KeepAlive
    {
      get
      {
        return this.IsValid;
      }
    }

    public override object Value
    {
      get { return this.font; }
    }

    public VFont Font
    {
      get
      {
        return this.font;
      }
    }

    #endregion

    #region Methods

    public void SetFont(VFont font)
    {
      this.font = font;
    }
    #endregion

    #region CTOR
    public VResFont(
      VResourceManager resManager,
      VFont font,
      VDevice vDevice
      )
      : base(
        resManager,
        vDevice,
        typeof(VFont)
        )
    {
      SetFont(font);
    }
    #endregion

    #region VResource Members

    protected override void DisposeResource()
    {
      // The null check makes disposal repeatable; the field is cleared afterwards so IsAlive and
      // IsValid turn false.
      if (this.font != null)
      {
        this.font.Dispose();
        this.font = null;
      }
      base.DisposeResource();
    }

    #endregion
  }

  #endregion
}


namespace Zalrafen.Text
{
  #region FontMetricsPS
  /// <summary>
  /// Value key for a font-metrics request; Equals and GetHashCode compare field by field, so two
  /// sets with the same family, style and character sets are equal.
  /// </summary>
  struct FontMetricsPS
  {
    #region Fields

    public System.Drawing.FontFamily FontFamily;
    public System.Drawing.FontStyle FontStyle;
    public Zalrafen.Kernel.Sys.CharacterSets CharSets;

    #endregion
    

    public FontMetricsPS(
      System.Drawing.FontFamily FontFamily,
      System.Drawing.FontStyle FontStyle,
      Zalrafen.Kernel.Sys.CharacterSets CharSets)
    {
      this.FontFamily = FontFamily;
      this.FontStyle = FontStyle;
      this.CharSets = CharSets;
    }

    public override int GetHashCode()
    {
      // XORs the family hash with the two enum values; for example Bold (1) combined with Italic
      // (2) contributes 3 before the character-set value is mixed in.
      return FontFamily.GetHashCode() ^ (int)FontStyle ^ (int)CharSets;
    }

    public override bool Equals(object obj)
    {
      if (!(obj is FontMetricsPS)) return false;

      FontMetricsPS ps = (FontMetricsPS)obj;

      return
        ps.FontFamily.Equals(FontFamily) &&
        ps.FontStyle == FontStyle &&
        ps.CharSets == CharSets;
    }
    

    public override string ToString()
    {
      string FontFamilyName;
      // Any exception while reading the family name is turned into its message text, so ToString
      // itself does not throw.
      try
      {
        FontFamilyName = this.FontFamily.Name;
      }
      catch (System.Exception ex)
      {
        FontFamilyName = ex.Message;
      }

      return string.Format(
        "{0} {1}"
        , FontFamilyName
        , this.FontStyle
        );
    }
  }
  #endregion

  #region FMRG
  /// <summary>
  /// Generator for VResFontMetrics; the private constructor leaves SINGLETON as the only instance.
  /// </summary>
  class FMRG : Zalrafen.Kernel.Gfx.IResourceGenerator
  {
    #region Fields

    public static readonly FMRG SINGLETON = new FMRG();

    #endregion


    private FMRG()
    {
    }

    public Zalrafen.Kernel.Gfx.VResource GenerateResource(
      Zalrafen.Kernel.CModel.IVComponent creator,
      Zalrafen.Kernel.Gfx.VResourceManager manager,
      Zalrafen.Kernel.Gfx.VResource reuse,
      System.ValueType parameterSet,
      Zalrafen.Kernel.Gfx.VDevice device)
    {
      VResFontMetrics fm = reuse as VResFontMetrics;
      // The parameter set must be a boxed FontMetricsPS, otherwise the unboxing cast throws
      // InvalidCastException.
      FontMetricsPS fmps = (FontMetricsPS) parameterSet;

      // A new VFontMetrics is built on every call, even when an existing resource is refilled
      // below.
      VFontMetrics fontMetrics = new VFontMetrics(fmps.FontFamily, fmps.FontStyle, fmps.CharSets);

      // Refilling keeps the caller's resource object and only swaps its metrics, which also clears
      // its cached icon.
      if(fm != null) 
      {
        fm.SetFontMetrics(fontMetrics);
        return fm;
      }
      else
      {
        return new VResFontMetrics(manager, fontMetrics);
      }
    }
  }
  #endregion

  #region VResFontMetrics
  /// <summary>
  /// Carries a VFontMetrics without a device; it only counts as valid when the metrics object
  /// reports itself Valid.
  /// </summary>
  [Description("Font Metrics")]
  public class VResFontMetrics : VResource
  {
    #region Fields
    
    private VFontMetrics fontMetrics;
    
    #endregion

    #region CTOR

    public VResFontMetrics(
      VResourceManager resManager,
      VFontMetrics fontMetrics
      )
      : base(
        resManager,
        null,
        typeof(VFontMetrics)
        )
    {
      SetFontMetrics(fontMetrics);
    }
    #endregion

    #region Properties

    public override bool IsAlive 
    {
      get { return this.fontMetrics != null; }
    }

    public override bool IsValid 
    {
      // Unlike IsAlive, this also needs the metrics' own Valid flag, so a resource can be alive
      // yet invalid.
      get { return this.fontMetrics != null && this.fontMetrics.Valid; }
    }

    public override object Value 
    {
      get { return this.fontMetrics; }
    }

    protected override bool KeepAlive
    {
      get
      {
        return this.IsValid;
      }
    }

    public VFontMetrics FontMetrics
    {
      get
      {
        return this.fontMetrics;
      }
    }

    #endregion

    #region Methods

    public void SetFontMetrics(VFontMetrics fontMetrics)
    {
      this.fontMetrics = fontMetrics;
      // Clearing the icon forces CreateIcon to draw a new preview for the replaced metrics.
      ClearIcon();
    }
    #endregion

    #region VResource Members

    protected override void DisposeResource()
    {
      // Do nothing at the moment
      base.DisposeResource();
    }

    public override string ToString()
    {
      if(!this.IsValid)
      {
        return "Invalid";
      }
      else
      {
        return this.fontMetrics.ToString();
      }
    }
    #endregion

    /// <summary>
    /// Returns null for invalid metrics; otherwise a preview bitmap is drawn from the metrics, with
    /// false passed as the first argument.
    /// </summary>
    protected override System.Drawing.Bitmap CreateIcon(Zalrafen.Kernel.Gfx.VRenderer renderer)
    {
      if(!this.IsValid)
      {
        return null;
      }
      else
      {
        return Zalrafen.Fonts.VFontGenerator.CreateFontPreview(false, this.fontMetrics);
      }
    }

  }
  #endregion

}


namespace Zalrafen.Text
{


  #region VResGdiFontPS


  /// <summary>
  /// Parameter set naming a font by URI; a null URI yields a resource without a font family.
  /// </summary>
  struct VResGdiFontPS
  {
    #region Fields

    public Zalrafen.Kernel.IO.ZalrafenUri URI;

    #endregion


    public VResGdiFontPS(Zalrafen.Kernel.IO.ZalrafenUri URI)
    {
      this.URI = URI;
    }


    public override string ToString()
    {
      if (this.URI == null) return "<NULL>";

      return this.URI.ToString();
    }
  }


  #endregion

  #region VResGdiFontRG


  /// <summary>
  /// Resolves a URI to a GDI FontFamily, falling back to DEFAULT_FONTFAMILY with a regular style
  /// when the font cannot be found or loaded.
  /// </summary>
  class VResGdiFontRG : Zalrafen.Kernel.Gfx.IResourceGenerator
  {
    #region Constants

    public static readonly string DEFAULT_FONTFAMILY = "Microsoft Sans Serif";

    #endregion


    #region Fields

    public static readonly VResGdiFontRG SINGLETON = new VResGdiFontRG();

    #endregion


    private VResGdiFontRG()
    {
    }

    #region IResourceGenerator Members

    /// <summary>
    /// Main function of a ResourceGenerator, creates or reuses a resource of a given type with a given set of parameters.
    /// </summary>
    /// <param name="creator">The creating class, used for context (can be null).</param>
    /// <param name="manager">The VResourceManager to create the resource for/with, used for reuse and context (use resourceManager.Device for Direct3D access).</param>
    /// <param name="reuse">An existing resource if possible to be reused or null.</param>
    /// <param name="parameterSet">An implementation specific struct with all parameters needed for generation.</param>
    /// <param name="device">The device for which we create a resource, only needed for device specific resources.</param>
    /// <returns>The created VResource</returns>
    public VResource GenerateResource(
      IVComponent creator,
      VResourceManager manager,
      VResource reuse,
      System.ValueType parameterSet,
      VDevice device)
    {
      VResGdiFont item;
      VResGdiFontPS ps = (VResGdiFontPS)parameterSet;

      System.Drawing.FontFamily ff = null;
      System.Drawing.FontStyle fs = 0;
      System.Drawing.Text.PrivateFontCollection pfc = null;
      string path = null;

      try
      {
        if (ps.URI != null)
        {
          
          // System fonts take the installed family by name; file-backed fonts are loaded
          // privately; any other URI leaves the family null.
          if (ps.URI.IsSystemFont)
          {
            string sfFamily = ps.URI.SystemFontFamilyName;

            // first check if it is installed!
            System.Drawing.Text.InstalledFontCollection installedFonts = new System.Drawing.Text.InstalledFontCollection();
            
            System.Drawing.FontFamily[] families = installedFonts.Families;
            int numInstalledFonts = families.Length;


            bool isInstalled = false;
            // Names are compared exactly and case-sensitively, so a family whose name differs only
            // in letter case counts as not installed.
            for(int i=0;i<numInstalledFonts;i++)
            {
              if(families[i].Name == sfFamily)
              {
                isInstalled = true;
                break;
              }
            }

            if(isInstalled)
            {
              // all fine!
              ff = (sfFamily != null) ? new System.Drawing.FontFamily(sfFamily) : null;
              fs = ps.URI.SystemFontStyle;
            }
            else
            {
              // fallback
              ff = new System.Drawing.FontFamily(DEFAULT_FONTFAMILY);
              fs = 0;

              string s = string.Format(
                "Required font {0} {1} not installed. Switching back to {2}."
                , ps.URI.SystemFontFamilyName
                , ps.URI.SystemFontStyle.ToString()
                , DEFAULT_FONTFAMILY);

              Zalrafen.Kernel.VLog.Warning("Fonts", s);
            }

            // System fonts need no private collection, so pfc stays null and the resource later
            // reports no "(PFC)".
            pfc = null;
          }
          else if (ps.URI.IsZalrafen || ps.URI.IsFile)
          {
            try
            {
              long Start, Length;
              // Start and Length are received but not used; the font is loaded from the whole
              // local file.
              path =
                manager.Renderer.UriManager.GetLocalFSPath(
                  ps.URI,
                  out Start,
                  out Length);

              pfc = new System.Drawing.Text.PrivateFontCollection();
              // The file is added both to the private collection and to GDI; the matching
              // RemoveFontResource runs when the VResGdiFont is disposed.
              pfc.AddFontFile(path);
              Gdi32Font.AddFontResource(path);
              System.Drawing.FontFamily[] fonts = pfc.Families;
              // Only the first family in the file is used; with an empty family list ff stays null
              // and the resource is invalid.
              if (fonts != null && fonts.Length > 0)
              {
                ff = fonts[0];
              }
            }
            catch (System.Exception)
            {
              // fallback
              ff = new System.Drawing.FontFamily(DEFAULT_FONTFAMILY);
              // In this fallback, pfc and path keep whatever was assigned before the exception, so
              // a partly loaded collection stays attached to the resource.
              fs = 0;

              if(Kernel.VLog.WARNING)
              {
                string s = string.Format(
                  "Could not load required font {0} {1}. Switching back to {2}."
                  , ps.URI.SystemFontFamilyName
                  , ps.URI.SystemFontStyle.ToString()
                  , DEFAULT_FONTFAMILY);

                Zalrafen.Kernel.VLog.Warning("Fonts", s);
              }

            }

          }
        }
      }
      catch (System.Exception ex)
      {
        // Errors outside the inner try are only logged; generation continues with whatever family
        // was set so far, possibly null.
        if (Kernel.VLog.DEBUG) Kernel.VLog.Debug("Gdi Font generation error!", ex.Message);
      }

      // A reuse resource is refilled in place through SetFont, so holders of it see the new
      // family.
      if (reuse != null)
      {
        item = reuse as VResGdiFont;
        item.SetFont(ff, fs, pfc, path);
        return item;
      }

      item = new VResGdiFont(
        manager,
        ff,
        fs,
        pfc,
        path
        );

      return item;
    }



    #endregion
  }


  #endregion

  #region VResGdiFont


  /// <summary>
  /// Holds a GDI FontFamily and style, plus the private collection and file path when the font was
  /// loaded from a file.
  /// </summary>
  public class VResGdiFont : VResource
  {
    #region Fields

    private System.Drawing.FontFamily fontFamily;
    private System.Drawing.FontStyle fontStyle;
    private System.Drawing.Text.PrivateFontCollection pfc;
    /// <summary>
    /// Kept so disposal can unregister the font file from GDI again.
    /// </summary>
    private string fontPath;

    #endregion

    #region Properties

    public System.Drawing.FontFamily FontFamily
    {
      get { return this.fontFamily; }
    }


    public System.Drawing.FontStyle FontStyle
    {
      get { return this.fontStyle; }
    }


    public override bool IsAlive
    {
      get { return this.fontFamily != null; }
    }


    public override bool IsValid
    {
      get { return this.fontFamily != null; }
    }


    public override object Value
    {
      get { return this.fontFamily; }
    }


    public System.Drawing.Text.PrivateFontCollection PrivateFontCollection
    {
      get { return this.pfc; }
    }

    #endregion

    #region Methods

    public void SetFont(
      System.Drawing.FontFamily fontFamily,
      System.Drawing.FontStyle fontStyle,
      System.Drawing.Text.PrivateFontCollection pfc,
      string path
      )
    {
      // Replaces all four values at once; a null family makes the resource invalid.
      this.fontFamily = fontFamily;
      this.fontStyle = fontStyle;
      this.pfc = pfc;
      this.fontPath = path;
    }
    #endregion


    #region CTOR

    public VResGdiFont(
      VResourceManager manager,
      System.Drawing.FontFamily fontFamily,
      System.Drawing.FontStyle fontStyle,
      System.Drawing.Text.PrivateFontCollection pfc,
      string path
      )
      : base(
        manager,
        null,
        typeof(System.Drawing.FontFamily)
        )
    {
      SetFont(
        fontFamily,
        fontStyle,
        pfc,
        path
        );
    }

    #endregion


    #region VResource Members

    /// <summary>
    /// Exceptions from disposing the collection are swallowed so the family and collection fields
    /// are still cleared and the unmanaged cleanup still runs.
    /// </summary>
    protected override void DisposeResource()
    {
      try
      {
        if (this.pfc != null) this.pfc.Dispose();
      }
      catch
      {
      }
      fontFamily = null;
      pfc = null;
      DisposeUnmanagedResource();
      base.DisposeResource();
    }

    protected override void DisposeUnmanagedResource()
    {
      try
      {
        // Removes the GDI font registration made from this path during generation; failures,
        // including for a null path, are ignored.
        Zalrafen.Fonts.Gdi32Font.RemoveFontResource(fontPath);
      }
      catch
      {
      }
      base.DisposeUnmanagedResource();
    }

    #endregion


    public override string ToString()
    {
      if (this.fontFamily == null) return "<NULL>";

      return string.Format(
        "{0} {1}", this.fontFamily.ToString(), this.pfc != null ? "(PFC)" : ""
        );
    }
  }


  #endregion


}



namespace Zalrafen.Text
{
  #region StaticFontPS


  /// <summary>
  /// Bundles the text, font index, location table and layout values for building a static glyph
  /// mesh.
  /// </summary>
  struct StaticFontPS
  {
    #region Fields

    public VText VText;
    public int FontIndex;
    public float Ratio;
    public System.Collections.Hashtable Locations;
    public float BlurOffset;
    public float BaseLine;
    public float ScaleToRef;

    #endregion

    public StaticFontPS(
      VText VText,
      int FontIndex,
      float Ratio,
      System.Collections.Hashtable Locations,
      float BlurOffset,
      float BaseLine,
      float ScaleToRef
      )
    {
      this.VText = VText;
      this.FontIndex = FontIndex;
      this.Ratio = Ratio;
      this.Locations = Locations;
      this.BlurOffset = BlurOffset;
      this.BaseLine = BaseLine;
      this.ScaleToRef = ScaleToRef;
    }
  }


  #endregion

  #region StaticFontRG


  partial class StaticFontRG : Zalrafen.Kernel.Gfx.IResourceGenerator
  {
    #region Fields

    /// <summary>
    /// Being a singleton, the instance fields below are overwritten by each GenerateResource call.
    /// </summary>
    public static readonly StaticFontRG SINGLETON = new StaticFontRG();

    private Device device;
    private int numChars;
    private int[] texIndices;
    private int[] ranges;
    /// <summary>
    /// Index pattern for one character quad: two triangles over its four corner vertices.
    /// </summary>
    private short[] face = { 0, 2, 1, 1, 2, 3 };
    private VertexBuffer vb = null;
    private IndexBuffer ib = null;

    #endregion

    private StaticFontRG()
    {
    }

    #region IResourceGenerator Members

    /// <summary>
    /// Main function of a ResourceGenerator, creates or reuses a resource of a given type with a given set of parameters.
    /// </summary>
    /// <param name="creator">The creating class, used for context (can be null).</param>
    /// <param name="manager">The VResourceManager to create the resource for/with, used for reuse and context (use resourceManager.Device for Direct3D access).</param>
    /// <param name="reuse">An existing resource if possible to be reused or null.</param>
    /// <param name="parameterSet">An implementation specific struct with all parameters needed for generation.</param>
    /// <param name="device">The device for which we create a resource, only needed for device specific resources.</param>
    /// <returns>The created VResource</returns>
    public VResource GenerateResource(
      IVComponent creator,
      VResourceManager manager,
      VResource reuse,
      System.ValueType parameterSet,
      VDevice device)
    {
      VResStaticFont item;
      // Stored on the instance so buffer creation during this call can use the Direct3D device.
      this.device = manager.Renderer.Device.Device;
      
      StaticFontPS ps = (StaticFontPS)parameterSet;
      
      bool hasData = false;

      // Without a VText no buffers are built and hasData stays false, which yields an empty
      // primitive.
      if (ps.VText != null)
      {
        hasData = InitializeBuffer(ps, reuse as VResStaticFont);
      }

      if (reuse != null)
      {
        item = reuse as VResStaticFont;
        if (hasData)
        {
          // Each character is a quad, so 3 characters give 12 vertices and 6 triangles; both
          // bounding box corners are left at zero.
          item.SetPrimitive(
            vb,
            vb.Description.VertexFormat,
            ib,
            PrimitiveType.TriangleList,
            numChars * 4,
            numChars * 2,
            new Microsoft.DirectX.Vector3(),
            new Microsoft.DirectX.Vector3());

          item.SetTexRangesAndIndices(ranges, texIndices);
        }
        else
        {
          // On failure or missing text, the reused resource is emptied instead of keeping stale
          // geometry and texture ranges.
          item.SetPrimitive(
            null,
            (VertexFormats)0,
            null,
            PrimitiveType.TriangleList,
            0,
            0,
            Vector3.Empty,
            Vector3.Empty);
          item.SetTexRangesAndIndices(null, null);
        }
        return item;
      }

      // Every buffer, count and range argument is guarded by hasData, so a new resource without
      // data carries nulls and zeros.
      VResStaticFont staticFont= new VResStaticFont(
        manager,
        device,
        (hasData ? vb : null),
        ((hasData && vb != null)? vb.Description.VertexFormat : (VertexFormats)0),
        (hasData ? ib : null),
        PrimitiveType.TriangleList,
        (hasData ? numChars*4 : 0),
        (hasData ? numChars*2 : 0),
        (hasData ? ranges : null),
        (hasData ? texIndices : null),
        new Vector3(),
        new Vector3()
        );
      
      return staticFont;
    }

    #endregion


    /// <summary>
    /// Groups characters by texture index and records in this.texIndices the distinct textures and
    /// in this.ranges where each group starts, for drawing per texture.
    /// </summary>
    private VChar[] SortVCharsByTexture(VChar[] vChars, System.Collections.Hashtable locations)
    {
      int numChars = vChars.Length;
      int[] texIndices = new int[numChars];
      int tmp = -1;
      int normIdx = -1;
      bool doSort = false;
      int i;

      for (i = 0; i < numChars; i++)
      {
        // Every character must have an entry in locations, otherwise the cast result is null and
        // reading TexIndex throws.
        tmp = ((UnicodeTexLocationF)locations[vChars[i].Character]).TexIndex;
        texIndices[i] = tmp;
        // normIdx holds the first texture seen; sorting is only needed once some character uses a
        // different one.
        if (tmp != normIdx)
        {
          if (normIdx != -1) doSort = true;
          else normIdx = tmp;
        }
      }

      if (doSort)
      {
        // Sorts the characters in step with their texture indices, so characters sharing a texture
        // become contiguous.
        System.Array.Sort(texIndices, vChars, 0, texIndices.Length);
      }

      // Create Texture Ranges
      System.Collections.Hashtable ht = new System.Collections.Hashtable();
      System.Collections.ArrayList al = new System.Collections.ArrayList();

      int acTexIndex = 0;
      for (i = 0; i < numChars; i++)
      {
        acTexIndex = texIndices[i];
        // After sorting, indices appear in ascending order, so the list of distinct indices is
        // ascending too.
        if (!al.Contains(acTexIndex))
        {
          al.Add(acTexIndex);
        }

        if (ht.ContainsKey(acTexIndex))
        {
          ht[acTexIndex] = (int)ht[acTexIndex] + 1;
        }
        else
        {
          ht.Add(acTexIndex, 1);
        }
      }

      this.texIndices = (int[])al.ToArray(typeof(int));
      this.ranges = new int[ht.Count + 1];

      int k = 0;
      int rangeSize = 0;
      // Example: sorted indices [0,0,1,1,1] give texIndices [0,1] and ranges [0,2,5]; with no
      // characters ranges is just [0].
      for (i = 0; i < this.texIndices.Length; i++)
      {
        this.ranges[k++] = rangeSize;
        rangeSize += ((int)ht[this.texIndices[i]]);
      }
      // The closing entry equals the character count, so range i spans ranges[i] up to
      // ranges[i+1].
      this.ranges[k] = numChars;
      return vChars;
    }

  }


  #endregion


  #region VResStaticFont


  /// <summary>
  /// Primitive for a static text mesh that also records which character ranges use which texture.
  /// </summary>
  [Description("Static Texture Font")]
  public class VResStaticFont : VResPrimitive
  {
    #region Fields

    private int[] texRanges;
    private int[] texIndices;

    #endregion

    #region Properties
    /// <summary>
    /// One entry longer than TexIndices; entries i and i+1 bound the characters drawn with texture
    /// TexIndices[i].
    /// </summary>
    public int[] TexRanges
    {
      get
      {
        return this.texRanges;
      }
    }
    public int[] TexIndices
    {
      get
      {
        return this.texIndices;
      }
    }
    #endregion

    #region Methods

    public void SetTexRangesAndIndices(int[] texRanges, int[] texIndices)
    {
      this.texRanges = texRanges;
      this.texIndices = texIndices;
    }
    #endregion

    #region CTOR

    public VResStaticFont
      (
      VResourceManager resManager,
      VDevice device,
      Microsoft.DirectX.Direct3D.VertexBuffer vb,
      Microsoft.DirectX.Direct3D.VertexFormats vf,
      Microsoft.DirectX.Direct3D.IndexBuffer ib,
      Microsoft.DirectX.Direct3D.PrimitiveType pt,
      int numVerts,
      int numFaces,
      int[] texRanges,
      int[] texIndices,
      Microsoft.DirectX.Vector3 bbc1,
      Microsoft.DirectX.Vector3 bbc2
      )
      : base(
          resManager,
          device,
          vb,
          vf,
          ib,
          pt,
          numVerts,
          numFaces,
          bbc1,
          bbc2
          )
    {
      // SetPrimitive is applied again with the same values already passed to the base constructor.
      SetPrimitive(
        vb,
        vf,
        ib,
        pt,
        numVerts,
        numFaces,
        bbc1,
        bbc2
        );

      // Both arrays may be null when the mesh has no data.
      SetTexRangesAndIndices(texRanges, texIndices);
    }

    #endregion
  }

  #endregion

}
