/*
 * Defines a material node that turns a square stroke image and a set of pattern settings into a
 * pair of engine hatch textures, and makes them the renderer's current hatch texture while the
 * node renders. Every setting is a value object in group A. When that group is invalidated,
 * ValidateComponent2 copies the settings into a HatchTexturePS and passes it, with the
 * HatchTextureRG generator, to the resource manager. The generator loads and checks the image,
 * clamps and scales the settings, and calls the engine. It stores the two resulting handles in a
 * HatchTextureRES, refilling the previous resource when one is passed in for reuse. SetupAbs and
 * RestoreAbs must run as a pair, and GetHatchTexture reaches the same generator from fixed presets
 * through a static call.
 */
using System;
using Zalrafen.Kernel.CModel;
using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.ComponentModel;
using Zalrafen.Kernel.Engine;
using System.Drawing.Design;
using Ve = Zalrafen.Kernel.Engine;

using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.Kernel.Nodes.Material
{
  [MetaData]
  public class HatchTexture : VSingleLinkable, IUriLoader
  {
    /// <summary>
    /// Backing value objects for the public properties; each is created in group A, so a change to
    /// any of them marks the one group that triggers texture regeneration.
    /// </summary>
    protected VUri _StrokeImage;
    protected VInt32 _InputStrokes;
    protected VBoolean _BlackOnWhiteInput;
    protected VInt32 _Steps;
    protected VInt32 _TextureSize;
    protected VInt32 _Mipmaps;
    protected VInt32 _RandomSeed;
    protected VBoolean _Stretch;
    protected VSingle _MaxFill;
    protected VSingle _WidthAverage;
    protected VSingle _WidthRandom;
    protected VSingle _HeightAverage;
    protected VSingle _HeightRandom;
    protected VInt32 _FlipPattern;

    /// <summary>
    /// Tells the base class that group A carries this node's inputs, matching the group every
    /// backing field is created in.
    /// </summary>
    protected override BGroup InputGroups
    {
      get { return BGroup.A; }
    }

    /// <summary>
    /// Location of the square stroke image; null means no image, and then the generator produces no
    /// textures.
    /// </summary>
    [VCategory("Input")]
    [DefaultValue(null)]
    [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
    [DataPool(DataPoolEx.Files)]
    [Sort(31, 2)]
    public Uri StrokeImage
    {
      get { return _StrokeImage.Value; }
      set { _StrokeImage.SetValue(value); }
    }

    /// <summary>
    /// Number of strokes read from the stroke image; the generator clamps it to 1..16 regardless of
    /// the editor range.
    /// </summary>
    [Sort(32, 2)]
    [VCategory("Input")]
    [DefaultValue(16)]
    [MinMax(1, 16)]
    public int InputStrokes
    {
      get { return _InputStrokes.Value; }
      set { _InputStrokes.SetValue(value); }
    }

    /// <summary>
    /// When true the generator sets its input-inversion flag to 1, otherwise 0.
    /// </summary>
    [Sort(33, 2)]
    [VCategory("Input")]
    [DefaultValue(true)]
    public bool BlackOnWhiteInput
    {
      get { return _BlackOnWhiteInput.Value; }
      set { _BlackOnWhiteInput.SetValue(value); }
    }

    /// <summary>
    /// Number of hatch steps; clamped to 1..8 by the generator and also stored on the resulting
    /// resource.
    /// </summary>
    [Sort(41, 2)]
    [VCategory("Output")]
    [DefaultValue(6)]
    [MinMax(1, 8)]
    public int Steps
    {
      get { return _Steps.Value; }
      set { _Steps.SetValue(value); }
    }

    /// <summary>
    /// Stored as the enum's integer value, which is the power-of-two exponent of the edge length
    /// (P1024 is 10).
    /// </summary>
    [Sort(42, 2)]
    [VCategory("Output")]
    [DefaultValue(TextureSizeEnum.P1024)]
    public TextureSizeEnum TextureSize
    {
      get { return (TextureSizeEnum)_TextureSize.Value; }
      set { _TextureSize.SetValue((int)value); }
    }

    /// <summary>
    /// The editor allows up to 14, the exponent of the largest size, but the generator further
    /// clamps it to the selected size's exponent.
    /// </summary>
    [Sort(43, 2)]
    [VCategory("Output")]
    [DefaultValue(5)]
    [MinMax(1, (int)TextureSizeEnum.P16384)]
    public int Mipmaps
    {
      get { return _Mipmaps.Value; }
      set { _Mipmaps.SetValue(value); }
    }

    /// <summary>
    /// Passed to the engine as an unsigned seed, so the 0..65535 range maps directly.
    /// </summary>
    [Sort(51, 3)]
    [VCategory("Pattern")]
    [DefaultValue(0)]
    [MinMax(0, 65535)]
    public int RandomSeed
    {
      get { return _RandomSeed.Value; }
      set { _RandomSeed.SetValue(value); }
    }

    [Sort(52, 3)]
    [VCategory("Pattern")]
    [DefaultValue(true)]
    public bool Stretch
    {
      get { return _Stretch.Value; }
      set { _Stretch.SetValue(value); }
    }

    /// <summary>
    /// Entered as a percentage; the generator clamps to 0..95 and divides by 100, so the default 90
    /// becomes 0.9.
    /// </summary>
    [Sort(53, 3)]
    [VCategory("Pattern")]
    [DefaultValue(90f)]
    [MinMax(0f, 95f, 0.2f)]
    [Percentage]
    public float MaxFill
    {
      get { return _MaxFill.Value;}
      set { _MaxFill.SetValue(value);}
    }

    /// <summary>
    /// Percentage divided by 100 by the generator without clamping, so the default 10 reaches the
    /// engine as 0.1.
    /// </summary>
    [Sort(54, 3)]
    [VCategory("Pattern")]
    [DefaultValue(10f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float WidthAverage
    {
      get { return _WidthAverage.Value;}
      set { _WidthAverage.SetValue(value);}
    }

    [Sort(55, 3)]
    [VCategory("Pattern")]
    [DefaultValue(2f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float WidthRandom
    {
      get { return _WidthRandom.Value;}
      set { _WidthRandom.SetValue(value);}
    }

    [Sort(56, 3)]
    [VCategory("Pattern")]
    [DefaultValue(2f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float HeightAverage
    {
      get { return _HeightAverage.Value;}
      set { _HeightAverage.SetValue(value);}
    }

    [Sort(57, 3)]
    [VCategory("Pattern")]
    [DefaultValue(0.5f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float HeightRandom
    {
      get { return _HeightRandom.Value;}
      set { _HeightRandom.SetValue(value);}
    }

    /// <summary>
    /// Stored as the enum's integer value in an Int32 field.
    /// </summary>
    [Sort(58, 3)]
    [VCategory("Pattern")]
    [DefaultValue(HatchGenFlipPattern.FlipX)]
    public HatchGenFlipPattern FlipPattern
    {
      get { return (HatchGenFlipPattern)_FlipPattern.Value; }
      set { _FlipPattern.SetValue((int)value); }
    }


    /// <summary>
    /// Initial values here match the DefaultValue attributes on the properties, so a fresh node and
    /// a reset property agree.
    /// </summary>
    public HatchTexture(VSite site, string name)
      : base(site, name)
    {
      _StrokeImage = new VUri(BGroup.A, this);
      _InputStrokes = new VInt32(BGroup.A, this, 16);
      _BlackOnWhiteInput = new VBoolean(BGroup.A, this, true);
      _Steps = new VInt32(BGroup.A, this, 6);
      _TextureSize = new VInt32(BGroup.A, this, (int)TextureSizeEnum.P1024);
      _Mipmaps = new VInt32(BGroup.A, this, 5);
      _RandomSeed = new VInt32(BGroup.A, this, 0);
      _Stretch = new VBoolean(BGroup.A, this, true);
      _MaxFill = new VSingle(BGroup.A, this, 90);
      _WidthAverage = new VSingle(BGroup.A, this, 10);
      _WidthRandom = new VSingle(BGroup.A, this, 2);
      _HeightAverage = new VSingle(BGroup.A, this, 2);
      _HeightRandom = new VSingle(BGroup.A, this, 0.5f);
      _FlipPattern = new VInt32(BGroup.A, this, (int)HatchGenFlipPattern.FlipX);
    }

    #region RenderNode

    /// <summary>
    /// Renderer's hatch texture saved by SetupAbs so RestoreAbs can put it back once this node is
    /// done.
    /// </summary>
    HatchTextureRES lastHatchTexture;
    /// <summary>
    /// Installs this node's resource as the renderer's current hatch texture for the render pass;
    /// returning true lets the pass continue. The resource is whatever the last ValidateComponent2
    /// produced and may be null.
    /// </summary>
    public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
    {
      lastHatchTexture = renderer.CurrentHatchTexture;
      renderer.CurrentHatchTexture = res;
      return true;
    }

    /// <summary>
    /// Undoes SetupAbs by restoring the saved texture; without this call the node's texture would
    /// stay current for unrelated nodes.
    /// </summary>
    public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
    {
      renderer.CurrentHatchTexture = lastHatchTexture;
    }

    #endregion

    #region [ IO ]

    /// <summary>
    /// The write order below is the stream layout and must match Deserialize exactly, after the
    /// base class data and a version number.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion(1);
      serializer.Write(_StrokeImage);
      serializer.Write(_InputStrokes);
      serializer.Write(_BlackOnWhiteInput);
      serializer.Write(_Steps);
      serializer.Write(_TextureSize);
      serializer.Write(_Mipmaps);
      serializer.Write(_RandomSeed);
      serializer.Write(_Stretch);
      serializer.Write(_MaxFill);
      serializer.Write(_WidthAverage);
      serializer.Write(_WidthRandom);
      serializer.Write(_HeightAverage);
      serializer.Write(_HeightRandom);
      serializer.Write(_FlipPattern);
    }

    /// <summary>
    /// Reads fields in the same order Serialize wrote them and replaces the value objects created
    /// by the constructor with the stored ones.
    /// </summary>
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);
      _StrokeImage = (VUri)deserializer.ReadObject();
      _InputStrokes = (VInt32)deserializer.ReadObject();
      _BlackOnWhiteInput = (VBoolean)deserializer.ReadObject();
      _Steps = (VInt32)deserializer.ReadObject();
      _TextureSize = (VInt32)deserializer.ReadObject();
      _Mipmaps = (VInt32)deserializer.ReadObject();
      _RandomSeed = (VInt32)deserializer.ReadObject();
      _Stretch = (VBoolean)deserializer.ReadObject();
      _MaxFill = (VSingle)deserializer.ReadObject();
      _WidthAverage = (VSingle)deserializer.ReadObject();
      _WidthRandom = (VSingle)deserializer.ReadObject();
      _HeightAverage = (VSingle)deserializer.ReadObject();
      _HeightRandom = (VSingle)deserializer.ReadObject();
      _FlipPattern = (VInt32)deserializer.ReadObject();
    }

    #endregion

    #region IUriLoader Members


    /// <summary>
    /// Reports the stroke image location for URI bookkeeping; returns null, not an empty array,
    /// when there is no field or its URI is not to be saved.
    /// </summary>
    public Uri[] GetURIs(Zalrafen.Kernel.IO.UriManager uriManager, object obj)
    {
      if (_StrokeImage == null || !_StrokeImage.ShouldSerializeUri())
        return null;

      return new Uri[] { _StrokeImage.Value };
    }

    /// <summary>
    /// Replaces the stroke image location unless the value is bound, in which case it is left
    /// alone; true is returned in both cases.
    /// </summary>
    public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
    {
      if (!_StrokeImage.IsBound)
      {
        _StrokeImage.SetValue(newUri);
        // Invalidating the field's group makes the next ValidateComponent2 rebuild the textures
        // from the new image.
        Invalidate(_StrokeImage.BGroup);
      }

      return true;
    }
    #endregion


    #region [ Render ]

    /// <summary>
    /// Current generated resource; passed back to the manager as the reuse candidate on each
    /// regeneration.
    /// </summary>
    HatchTextureRES res;

    /// <summary>
    /// Rebuilds the resource only when group A is among the invalid groups, then lets the base
    /// class handle the rest.
    /// </summary>
    protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
    {
      if (groups.HasFlag(BGroup.A))
      {
        HatchTexturePS port = new HatchTexturePS()
        {
          StrokeImage = StrokeImage,
          InputStrokes = InputStrokes,
          BlackOnWhiteInput = BlackOnWhiteInput,
          Steps = Steps,
          TextureSize = TextureSize,
          Mipmaps = Mipmaps,
          RandomSeed = RandomSeed,
          Stretch = Stretch,
          MaxFill = MaxFill,
          WidthAverage = WidthAverage,
          WidthRandom = WidthRandom,
          HeightAverage = HeightAverage,
          HeightRandom = HeightRandom,
          FlipPattern = FlipPattern
        };

        // The previous resource goes in as the reuse argument, so the generator can refill it
        // instead of allocating a new one.
        res = (HatchTextureRES)renderer.ResourceManager.GetResource(this, res, HatchTextureRG.Singleton, port, device);
      }
      return base.ValidateComponent2(renderer, device, groups);
    }

    #endregion

    #region [ HelperClasses ]

    /// <summary>
    /// Value snapshot of all settings used as the resource's parameter set; the generator reads
    /// only this, never the node.
    /// </summary>
    internal struct HatchTexturePS
    {
      public Uri StrokeImage;
      public int InputStrokes;
      public int Steps;
      public TextureSizeEnum TextureSize;
      public int Mipmaps;
      public int RandomSeed;
      public float MaxFill;
      public float WidthAverage;
      public float WidthRandom;
      public float HeightAverage;
      public float HeightRandom;
      public HatchGenFlipPattern FlipPattern;
      public bool Stretch;
      public bool BlackOnWhiteInput;

      /// <summary>
      /// Hashes only the image URI, which keeps equal parameter sets at equal hashes; sets that
      /// differ only in numeric settings share a hash and are told apart by Equals.
      /// </summary>
      public override int GetHashCode()
      {
        if (StrokeImage != null)
          return StrokeImage.GetHashCode();

        return 0;
      }
      
      /// <summary>
      /// Equal only when every setting matches; the URIs are compared with ==.
      /// </summary>
      public override bool Equals(object obj)
      {
        if (!(obj is HatchTexturePS)) return false;
        HatchTexturePS p = (HatchTexturePS)obj;

        return p.StrokeImage == StrokeImage
          && p.InputStrokes == InputStrokes
          && p.Steps == Steps
          && p.TextureSize == TextureSize
          && p.Mipmaps == Mipmaps
          && p.RandomSeed == RandomSeed
          && p.MaxFill == MaxFill
          && p.WidthAverage == WidthAverage
          && p.WidthRandom == WidthRandom
          && p.HeightAverage == HeightAverage
          && p.HeightRandom == HeightRandom
          && p.FlipPattern == FlipPattern
          && p.Stretch == Stretch
          && p.BlackOnWhiteInput == BlackOnWhiteInput;
      }
    }

    /// <summary>
    /// Stateless generator shared through Singleton; it turns a HatchTexturePS into a
    /// HatchTextureRES.
    /// </summary>
    internal class HatchTextureRG : IResourceGenerator
    {
      public static readonly HatchTextureRG Singleton = new HatchTextureRG();

      /// <summary>
      /// used to create a Resource
      /// </summary>
      public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
      {
        HatchTexturePS parameter = (HatchTexturePS)parameterSet;

        // Null when the reuse candidate is missing or not a hatch resource, which selects the
        // allocation branch at the end.
        HatchTextureRES res = reuse as HatchTextureRES;

        // Both handles start as Null, so any failure below still yields a resource, one whose
        // textures are Null.
        Ve.TextureHandle tex1 = Ve.TextureHandle.Null;
        Ve.TextureHandle tex2 = Ve.TextureHandle.Null;

        // An image URI is required; without it no loading is attempted and the Null handles are
        // kept.
        if (parameter.StrokeImage != null && !string.IsNullOrEmpty(parameter.StrokeImage.OriginalString))
          try
          {
            Atalasoft.Imaging.AtalaImage img = null;
            string ext = System.IO.Path.GetExtension(parameter.StrokeImage.ToString());
            try
            {
              using (var stream = manager.Renderer.UriManager.GetReadStream(parameter.StrokeImage))
              {
                try
                {
                  // First attempt decodes the stream with the imaging library.
                  img = new Atalasoft.Imaging.AtalaImage(stream, null);
                }
                catch (Atalasoft.Imaging.AtalasoftLicenseException)
                {
                  // When that library raises its license exception, the image is decoded with
                  // System.Drawing instead and converted.
                  var b = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(stream);

                  // 64-bit and 48-bit pixel formats are cloned into 32-bit ARGB before conversion.
                  if (b.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppArgb || b.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppPArgb || b.PixelFormat == System.Drawing.Imaging.PixelFormat.Format48bppRgb)
                  {
                    b = b.Clone(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
                      System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                  }
                  else if (b.PixelFormat == System.Drawing.Imaging.PixelFormat.Format48bppRgb)
                  {
                    b = b.Clone(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
                      System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                  }

                  // The bitmap is disposed once the library image is created from it.
                  img = Atalasoft.Imaging.AtalaImage.FromBitmap(b, false);
                  b.Dispose();
                }
              }
            }
            catch (Exception ex)
            {
              // Load errors are logged without rethrowing; img stays null and the checks below are
              // skipped.
              VLog.Error(creator, "Failed to load stroke image", ex, VPopup.DesignOnly);
            }

            if (img != null)
            {
              try
              {
                // Checks run in order and only the first failure is logged: the image must be
                // square, a power of two per side, then 24-bit BGR or 32-bit BGR/BGRA.
                if (img.Width != img.Height)
                {
                  VLog.Error(creator, "Stroke image must be squared", VPopup.DesignOnly);
                }
                else if (!IsPow2(img.Width))
                {
                  VLog.Error(creator, "Stroke image dimenstions must be power-of-2 (256,512,1024,...)", VPopup.DesignOnly);
                }
                else if (img.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel32bppBgr && img.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel32bppBgra && img.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel24bppBgr)
                {
                  VLog.Error(creator, "Stroke image format must be RGB or RGBA", VPopup.DesignOnly);
                }
                else
                {
                  var p = new HatchGenPara();

                  // Steps and strokes are clamped here regardless of what the node or a preset
                  // supplied.
                  p.Steps = Misc.Clamp(parameter.Steps, 1, 8);
                  // The enum value is an exponent, so P1024 (10) gives 1 << 10 = 1024 pixels per
                  // side; the clamp keeps the shift within 1..14.
                  p.SizeXY = 1 << Misc.Clamp((int)parameter.TextureSize, 1, 14);
                  p.InputStrokes = Misc.Clamp(parameter.InputStrokes, 1, 16);
                  // Mipmap count is capped at the size exponent, so 12 requested at P1024 becomes
                  // 10, while the default 5 stays 5.
                  p.Mipmaps = Misc.Clamp(parameter.Mipmaps, 1, (int)parameter.TextureSize);
                  p.InvertInput = parameter.BlackOnWhiteInput ? 1 : 0;
                  p.InvertOutput = 0;
                  p.FlipPattern = parameter.FlipPattern;
                  // Percentages become fractions: MaxFill 120 clamps to 95 and becomes 0.95,
                  // WidthAverage 10 becomes 0.1.
                  p.MaxFill = Misc.Clamp(parameter.MaxFill, 0, 95) / 100f;
                  p.RandomSeed = (uint)parameter.RandomSeed;
                  p.WidthAvg = parameter.WidthAverage / 100f;
                  p.WidthRnd = parameter.WidthRandom / 100f;
                  p.HeightAvg = parameter.HeightAverage / 100f;
                  p.HeightRnd = parameter.HeightRandom / 100f;
                  // Stretch true selects local stretching; false selects none.
                  p.StretchMode = parameter.Stretch ? HatchGenStretchMode.LocalStretch : HatchGenStretchMode.NoStretch;
                  p.StrokeImageSizeXY = img.Width;
                  // 24-bit BGR has 3 bytes per pixel; both 32-bit formats that passed the check
                  // have 4.
                  p.StrokeImageBytesPerPixel = img.PixelFormat == Atalasoft.Imaging.PixelFormat.Pixel24bppBgr ? 3 : 4;

                  var ptr = Atalasoft.Imaging.Memory.PixelMemory.PixelDataFromPixelMemory(img);
                  // The engine reads the pixel memory and writes the two result texture handles
                  // back into p, which is why it is passed by ref.
                  Ve.EngineApi.CreateHatchTexture(ref p, ptr);

                  tex1 = new Ve.TextureHandle(p.ResultTexture0);
                  tex2 = new Ve.TextureHandle(p.ResultTexture1);
                }
              }
              finally
              {
                // The decoded image is disposed whether or not the checks or the engine call
                // succeed.
                img.Dispose();
              }
            }
          }
          catch (Exception ex)
          {
            // Any other failure is logged and the Null handles are kept.
            VLog.Error(creator, "Failed to create Hatch texture", ex, VPopup.DesignOnly);
          }

        // A reused resource is refilled in place, which destroys its old textures first; otherwise
        // a new resource is allocated with the same values.
        if (res != null)
          res.Set(tex1, tex2, parameter.Steps, parameter.TextureSize);
        else
          res = new HatchTextureRES(manager, device, tex1, tex2, parameter.Steps, parameter.TextureSize);

        return res;
      }

      /// <summary>
      /// Clearing the lowest set bit leaves zero only for powers of two: 256 &amp; 255 is 0, while
      /// 384 &amp; 383 is 256.
      /// </summary>
      private bool IsPow2(int x)
      {
        return (x & (x - 1)) == 0;
      }

      /// <summary>
      /// used to determine the tpye of memory the resource will use
      /// </summary>
      public MemoryPools ResourceMemoryPool
      {
        // Hatch textures are accounted in the video memory pool.
        get { return MemoryPools.Video; }
      }

      public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
      {
        get { return VResourceManager.VResTextureToken; }
      }
    }

    /// <summary>
    /// Owns the two hatch textures plus the step count and size they were generated with.
    /// </summary>
    internal class HatchTextureRES : VResource
    {
      /// <summary>
      /// Builds a new two-element array on every read, first texture then second.
      /// </summary>
      public override object Value
      {
        get
        {
          return new TextureHandle[] { Texture1, Texture2 };
        }
      }

      public TextureHandle Texture1
      {
        get;
        private set;
      }

      public TextureHandle Texture2
      {
        get;
        private set;
      }

      public int Steps
      {
        get;
        private set;
      }

      public TextureSizeEnum Size
      {
        get;
        private set;
      }

      /// <summary>
      /// Validity and liveness depend only on the first texture; a Null first handle from a failed
      /// generation makes the resource invalid.
      /// </summary>
      public override bool IsValid
      {
        get
        {
          return Texture1.IsValid;
        }
      }

      public override bool IsAlive
      {
        get { return Texture1.IsValid; }
      }

      public override ResourceMemoryLoad ResourceMemoryUse
      {
        get
        {
          // Estimates 4 bytes per pixel: P1024 gives 1024 * 1024 * 4 = 4,194,304 bytes per
          // texture, 8,388,608 when both are valid.
          int size = 1 << (int)Size;
          size = size * size * 4;

          int gpu = 0;
          if (Texture1.IsValid)
            gpu += size;
          if (Texture2.IsValid)
            gpu += size;

          return new ResourceMemoryLoad(new MemoryUsage(0), new MemoryUsage(gpu));
        }
      }

      public override ResourceInfo ResourceInformation
      {
        get
        {
          return new ResourceInfo(ResourceCategories.ImageTexture, "Hatch Texture");
        }
      }

      public HatchTextureRES(VResourceManager manager, VDevice device, TextureHandle tex1, TextureHandle tex2, int steps, TextureSizeEnum size)
        : base(manager, device)
      {
        Set(tex1, tex2, steps, size);
      }

      /// <summary>
      /// Disposes whatever textures the resource currently holds before taking ownership of the new
      /// handles.
      /// </summary>
      public void Set(TextureHandle tex1, TextureHandle tex2, int steps, TextureSizeEnum size)
      {
        DisposeResource();
        Texture1 = tex1;
        Texture2 = tex2;
        Steps = steps;
        Size = size;
      }

      protected override void DisposeResourceInternal()
      {
        TextureHandle t;
        t = Texture1;
        // Destroys a texture only when its handle is valid and not the shared dummy handle.
        if (t.IsValid && t.Handle != TextureHandle.Dummy.Handle)
          t.Destroy();
        t = Texture2;
        if (t.IsValid && t.Handle != TextureHandle.Dummy.Handle)
          t.Destroy();

        // Resetting to Null makes IsValid false and keeps a second dispose from destroying the
        // same textures again.
        Texture1 = TextureHandle.Null;
        Texture2 = TextureHandle.Null;
        base.DisposeResourceInternal();
      }
    }

    /// <summary>
    /// Each value is the exponent of the edge length in pixels; the display names show the
    /// resulting sizes.
    /// </summary>
    public enum TextureSizeEnum
    {
      [DisplayName("256")]
      P256 = 8,
      [DisplayName("512")]
      P512 = 9,
      [DisplayName("1024")]
      P1024 = 10,
      [DisplayName("2048")]
      P2048 = 11,
      [DisplayName("4096")]
      P4096 = 12,
      [DisplayName("8192")]
      P8192 = 13,
      [DisplayName("16384")]
      P16384 = 14
    }

    /// <summary>
    /// Preset selector for GetHatchTexture; HatchTexture has no case of its own in GetPS and takes
    /// the default settings.
    /// </summary>
    public enum HatchTexturePreset
    {
      [DisplayName("Hatch Texture Node")]
      HatchTexture,
      Cross,
      Lines,
      Curves,
      Letters
    }

    #endregion


    /// <summary>
    /// Builds a preset parameter set and asks the manager for the matching resource, offering
    /// oldResource for reuse, for callers that have no node of this type.
    /// </summary>
    internal static HatchTextureRES GetHatchTexture(VRenderer renderer, IVComponent creator, HatchTextureRES oldResource, HatchTexturePreset preset)
    {
      var port = GetPS(preset);

      return (HatchTextureRES)renderer.ResourceManager.GetResource(creator, oldResource, HatchTextureRG.Singleton, port, renderer.Device);
    }

    private static HatchTexturePS GetPS(HatchTexturePreset preset)
    {
      var port = new HatchTexturePS();

      switch (preset)
      {
        // The default case covers every value without its own case, including HatchTexture. It
        // differs from Lines only in flipping on both axes.
        default:
        case HatchTexturePreset.Cross:
          port.StrokeImage = UriEx.FromAbsoluteUri("internal://Images/HatchLines.png");
          port.InputStrokes = 16;
          port.BlackOnWhiteInput = true;
          port.Steps = 8;
          port.TextureSize = TextureSizeEnum.P2048;
          port.Mipmaps = 5;
          port.RandomSeed = 0;
          port.Stretch = true;
          port.MaxFill = 95;
          port.WidthAverage = 10;
          port.WidthRandom = 2;
          port.HeightAverage = 2;
          port.HeightRandom = 0.5f;
          port.FlipPattern = HatchGenFlipPattern.FlipXY;
          break;

        // Same image and numbers as Cross, but with no flipping.
        case HatchTexturePreset.Lines:
          port.StrokeImage = UriEx.FromAbsoluteUri("internal://Images/HatchLines.png");
          port.InputStrokes = 16;
          port.BlackOnWhiteInput = true;
          port.Steps = 8;
          port.TextureSize = TextureSizeEnum.P2048;
          port.Mipmaps = 5;
          port.RandomSeed = 0;
          port.Stretch = true;
          port.MaxFill = 95;
          port.WidthAverage = 10;
          port.WidthRandom = 2;
          port.HeightAverage = 2;
          port.HeightRandom = 0.5f;
          port.FlipPattern = HatchGenFlipPattern.NoFlip;
          break;

        // Curve strokes, no stretching, smaller average sizes with more randomness, and flipping
        // combined with a 90-degree rotation.
        case HatchTexturePreset.Curves:
          port.StrokeImage = UriEx.FromAbsoluteUri("internal://Images/HatchCurves.png");
          port.InputStrokes = 16;
          port.BlackOnWhiteInput = true;
          port.Steps = 8;
          port.TextureSize = TextureSizeEnum.P2048;
          port.Mipmaps = 5;
          port.RandomSeed = 0;
          port.Stretch = false;
          port.MaxFill = 95;
          port.WidthAverage = 5f;
          port.WidthRandom = 2.5f;
          port.HeightAverage = 5f;
          port.HeightRandom = 2.5f;
          port.FlipPattern = HatchGenFlipPattern.FlipX | HatchGenFlipPattern.Rotate90;
          break;

        // Letter strokes with no stretching and equal width and height variation of 10 and 5
        // percent.
        case HatchTexturePreset.Letters:
          port.StrokeImage = UriEx.FromAbsoluteUri("internal://Images/HatchLetters.png");
          port.InputStrokes = 16;
          port.BlackOnWhiteInput = true;
          port.Steps = 8;
          port.TextureSize =  TextureSizeEnum.P2048;
          port.Mipmaps = 5;
          port.RandomSeed = 0;
          port.Stretch = false;
          port.MaxFill = 95;
          port.WidthAverage = 10;
          port.WidthRandom = 5;
          port.HeightAverage = 10;
          port.HeightRandom = 5;
          port.FlipPattern = HatchGenFlipPattern.NoFlip;
          break;
      }

      return port;
    }

  }
}
