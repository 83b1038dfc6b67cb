/*
 * Loads a texture from a URI, or from a Cinema 4D library entry, and hands it to the renderer as a
 * property group. Presets fill in File and Hint with built-in images. CreateMembers builds the two
 * members (_File and _Hint), and Deserialize replaces them with the stored ones. Validate asks the
 * renderer's resource manager for a VResTexture and keeps it in resTexture. When that texture is
 * invalid, it falls back to a global texture and sets emptyTexture. GetTexture, GetTextureHandle
 * and GetImage only read what the last Validate stored, so before the first Validate they return
 * null or the dummy handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.Windows.Forms;

using Zalrafen.ImageProc;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Basics;

namespace Zalrafen.Kernel.Nodes.Material
{
  [MetaData]
  public class PgTextureLoader : PgTextureSource
  {
    #region Presets

    internal static PropertyGroupPreset PRESET_ShapeCircle = new PropertyGroupPreset<PgTextureLoader>("ShapeCircle", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/ShapeCircle.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_ShapeTriangle = new PropertyGroupPreset<PgTextureLoader>("ShapeTriangle", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/ShapeTriangle.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_ShapePentagon = new PropertyGroupPreset<PgTextureLoader>("ShapePentagon", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/ShapePentagon.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_ShapeCross = new PropertyGroupPreset<PgTextureLoader>("ShapeCross", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/ShapeCross.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_SpikeStar = new PropertyGroupPreset<PgTextureLoader>("SpikeStar", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/SpikeStar.png");
      pg.Hint = GammaAndPremul.Graphics;
    });

    internal static PropertyGroupPreset PRESET_Checker = new PropertyGroupPreset<PgTextureLoader>("Checker", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/checker.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_CheckerBlue = new PropertyGroupPreset<PgTextureLoader>("Checker Blue", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/checker_b.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_CheckerDots = new PropertyGroupPreset<PgTextureLoader>("Checker Dots", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/dots.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_Lines = new PropertyGroupPreset<PgTextureLoader>("Lines", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/lines.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_Dimple = new PropertyGroupPreset<PgTextureLoader>("Dimple", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/dimple.png");
      pg.Hint = GammaAndPremul.Color | GammaAndPremul.Premul;
    });
    internal static PropertyGroupPreset PRESET_Liquid = new PropertyGroupPreset<PgTextureLoader>("Liquid", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/liquid.png");
      pg.Hint = GammaAndPremul.Color | GammaAndPremul.Premul;
    });
    internal static PropertyGroupPreset PRESET_Noise = new PropertyGroupPreset<PgTextureLoader>("Noise", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/noise.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_Pimple = new PropertyGroupPreset<PgTextureLoader>("Pimple", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/pimple.png");
      pg.Hint = GammaAndPremul.Color | GammaAndPremul.Premul;
    });
    internal static PropertyGroupPreset PRESET_Woodchip = new PropertyGroupPreset<PgTextureLoader>("Woodchip", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/woodchip.png");
      pg.Hint = GammaAndPremul.Color | GammaAndPremul.Premul;
    });

    internal static PropertyGroupPreset PRESET_AlphaGlowFull = new PropertyGroupPreset<PgTextureLoader>("Alpha Glow Full", (pg) =>
        {
          pg.File = UriEx.FromAbsoluteUri("internal://Images/alphaglow_full.png");
          pg.Hint = GammaAndPremul.Graphics;
        });
    internal static PropertyGroupPreset PRESET_AlphaGlowHalfFull = new PropertyGroupPreset<PgTextureLoader>("Alpha Glow Half-Full", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/alphaglow_halffull.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_AlphaGlow = new PropertyGroupPreset<PgTextureLoader>("Alpha Glow", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/alphaglow_normal.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_AlphaGlowHalfSharp = new PropertyGroupPreset<PgTextureLoader>("Alpha Glow Half-Sharp", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/alphaglow_halfsharp.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_AlphaGlowSharp = new PropertyGroupPreset<PgTextureLoader>("Alpha Glow Sharp", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/alphaglow_sharp.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    
    internal static PropertyGroupPreset PRESET_LensGhostColor = new PropertyGroupPreset<PgTextureLoader>("Lensflare Ghost Colors", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/lenscolor.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_LensStar = new PropertyGroupPreset<PgTextureLoader>("Lensflare Star", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/lensstar.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_LensDirt = new PropertyGroupPreset<PgTextureLoader>("Lensflare Dirt", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/lensdirt.png");
      pg.Hint = GammaAndPremul.Graphics;
    });

    internal static PropertyGroupPreset PRESET_Inc1DLambert = new PropertyGroupPreset<PgTextureLoader>("Incidence 1D Lambert", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/Incidence1DLambert2.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_Inc1DLambertBlueBack = new PropertyGroupPreset<PgTextureLoader>("Incidence 1D Lambert Blue Back", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/Incidence1DLambertBlueBack.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_Inc1DRainbow = new PropertyGroupPreset<PgTextureLoader>("Incidence 1D Rainbow", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/Incidence1DRainbow.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_Inc1DSpecular = new PropertyGroupPreset<PgTextureLoader>("Incidence 1D Specular", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/Incidence1DSpecular.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_Inc2DSmooth = new PropertyGroupPreset<PgTextureLoader>("Incidence 2D Smooth", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/Incidence2DSmooth.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_Inc2DSteps = new PropertyGroupPreset<PgTextureLoader>("Incidence 2D Steps", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/Incidence2DSteps.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_IncDiffuse = new PropertyGroupPreset<PgTextureLoader>("Incidence Diffuse Orange", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/IncidenceDiff.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_IncAniso = new PropertyGroupPreset<PgTextureLoader>("Incidence Diffuse Anisotropy", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/IncidenceDiffAniso.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_IncSpecular = new PropertyGroupPreset<PgTextureLoader>("Incidence Specular", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/IncidenceSpec.png");
      pg.Hint = GammaAndPremul.Graphics;
    });
    internal static PropertyGroupPreset PRESET_CelshadingSteps = new PropertyGroupPreset<PgTextureLoader>("Celshading Steps", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/CelSteps.png");
      pg.Hint = GammaAndPremul.Graphics;
    });

    internal static PropertyGroupPreset PRESET_HatchLines = new PropertyGroupPreset<PgTextureLoader>("Hatch Lines", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/HatchLines.png");
      pg.Hint = GammaAndPremul.Graphics;
    });

    internal static PropertyGroupPreset PRESET_HatchCurves = new PropertyGroupPreset<PgTextureLoader>("Hatch Curves", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/HatchCurves.png");
      pg.Hint = GammaAndPremul.Graphics;
    });

    internal static PropertyGroupPreset PRESET_HatchLetters = new PropertyGroupPreset<PgTextureLoader>("Hatch Letters", (pg) =>
    {
      pg.File = UriEx.FromAbsoluteUri("internal://Images/HatchLetters.png");
      pg.Hint = GammaAndPremul.Graphics;
    });

    /// <summary>
    /// Null entries sit between groups of related presets: shapes, then patterns, then alpha glows,
    /// then surface images, then lens flare and cel shading. Presets defined above but not listed
    /// here do not appear in this sequence.
    /// </summary>
    internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
    {
      PRESET_ShapeCircle,
      PRESET_ShapeTriangle,
      PRESET_ShapePentagon,
      PRESET_ShapeCross,
      PRESET_SpikeStar,
      null,
      PRESET_Checker,
      PRESET_CheckerBlue,
      PRESET_CheckerDots,
      PRESET_Lines,
      PRESET_Noise,
      null,
      PRESET_AlphaGlowFull,
      PRESET_AlphaGlowHalfFull,
      PRESET_AlphaGlow,
      PRESET_AlphaGlowHalfSharp,
      PRESET_AlphaGlowSharp,
      null,
      PRESET_Dimple,
      PRESET_Pimple,
      PRESET_Liquid,
      PRESET_Woodchip,
      null,
      PRESET_LensGhostColor,
      PRESET_LensStar,
      PRESET_LensDirt,
      PRESET_CelshadingSteps,
    };
    #endregion

    #region Members
    /// <summary>
    /// _File holds the image URI and _Hint holds the GammaAndPremul flags as an int. Both are
    /// created in group A, which is the group Validate checks before reloading.
    /// </summary>
    VUri _File;
    VInt32 _Hint;
    #endregion

    #region MemberAccess



    public override MemberExtractionType CanExtract { get { return MemberExtractionType.Content; } }
    /// <summary>
    /// Extraction into a node targets AdvImageToTexture under the name "Texture". Its name callback
    /// always returns an empty string.
    /// </summary>
    public override MemberExtraction Extraction
    {
      get
      {
        return new PgToNodeExtraction(typeof(PgTextureProperty), "Texture", typeof(ImageProc.AdvImageToTexture),
                      (pg) => { return ""; }, "Texture");
      }
    }






    /// <summary>
    /// Returns false only for the member "File" when migrating from a namespace that contains
    /// PgSvgFileLoader or PgTextureAnimationLoader. For example, migrating from a PgSvgFileLoader
    /// returns false for "File" but true for "Hint". Every other source returns true.
    /// </summary>
    protected override bool MigrateFrom(string srcNS, string name)
    {
      if (srcNS.Contains("PgSvgFileLoader") || srcNS.Contains("PgTextureAnimationLoader"))
      {
        if (name == "File")
          return false;
      }

      return true;
    }

    public override string StaticName { get { return DN; } }
    public override string DisplayName
    {
      get
      {
        // Shows an empty name while no file is set; otherwise it shows the URI formatted by the
        // invariant-culture converter.
        return File == null ? "" : UriExTypeConverter.Singleton.ConvertToInvariantString(File);
      }
    }


    [VBindable()]
    [VCategory("Texture")]
    [DefaultValue(null)]
    [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
    [DataPool(DataPoolEx.Images, DataPoolFlags.ReadOnly)]
    [Sort(1)]
    public Uri File
    {
      // File is a view onto _File, so reads and writes go through the member object. That object
      // is what binding, exposure and serialization work on.
      get { return _File.Value; }
      set { _File.SetValue(value); }
    }
    public VUri FileProperty { get { return _File; } }



    [Sort(4)]
    [VBindable()]
    [VCategory("Texture")]
    [DefaultValue((int)GammaAndPremul.Graphics)]
    public GammaAndPremul Hint
    {
      // Hint is stored as an int inside _Hint and cast back to the flags enum on each read.
      get { return (GammaAndPremul)_Hint.Value; }
      set { _Hint.SetValue((int)value); }
    }

    #endregion


    /// <summary>
    /// Exposes both members under the "Layer" name with a null first argument.
    /// </summary>
    public override void ExposeToSolidLayer()
    {
      _File.Expose(null, "Layer");
      _Hint.Expose(null, "Layer");
    }
    public PgTextureLoader(IGroupProperty groupProperty, PropertyGroupPreset preset)
        : base(groupProperty, preset)
    {
    }

    /// <summary>
    /// base.CreateMembers runs first, then the defaults are set. File starts at checker.png and is
    /// marked Favored. Hint starts at Graphics, which matches the DefaultValue attribute on the
    /// Hint property.
    /// </summary>
    protected override void CreateMembers()
    {
      base.CreateMembers();

      _File = new VUri(BGroup.A, Component);
      _File.Value = UriEx.FromAbsoluteUri("internal://Images/checker.png");
      _File.Favored = true;
      _Hint = new VInt32(BGroup.A, Component, (int)GammaAndPremul.Graphics);
    }

    /// <summary>
    /// When this group carries a Cinema 4D tag, the library's texture file replaces _File before
    /// writing, so the saved URI points at that file. This happens only when MachineManager is
    /// initialized and GetTextureFile returns a URI; otherwise the current URI is written
    /// unchanged.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      // Check if we need to apply a C4D texture from the library
      Guid tag = Cinema4dManager.GetCinema4dTag(this);
      if (tag != Guid.Empty)
      {
        Cinema4dManager c4d = MachineManager.IsInitialized ? MachineManager.Local.Cinema4dManager : null;

        if (c4d != null)
        {
          Uri uri = c4d.GetTextureFile(tag, Cinema4dManager.GetTextureUsage(this), true);

          if (uri != null)
            _File.SetValue(uri);
        }
      }

      // The write order is: base data, version 2, _File, _Hint. Deserialize reads in the same
      // order, so any new member must be appended after _Hint and the version raised.
      base.Serialize(serializer, context);

      // write version
      serializer.WriteVersion(2);
      serializer.Write(_File);
      serializer.Write(_Hint);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      // load version
      int version = deserializer.ReadVersion(2);

      // deserialize all properties created in CreateMembers
      _File = (VUri)deserializer.ReadObject();

      // Data from before version 2 has no Hint, so a fresh member with the Graphics default is
      // created instead. For example, a version-1 file gets File from the stream and Hint set to
      // Graphics.
      if (version >= 2)
      {
        _Hint = (VInt32)deserializer.ReadObject();
      }
      else
      {
        _Hint = new VInt32(BGroup.A, Component, (int)GammaAndPremul.Graphics);
      }
    }

    /// <summary>
    /// Reports the file URI to the resource collector only when the member says it should be
    /// serialized.
    /// </summary>
    public override void GetResourceURIs(UriManager uriManager, object context, List<Uri> fillMe)
    {
      base.GetResourceURIs(uriManager, context, fillMe);
      if (_File != null && _File.ShouldSerializeUri()) fillMe.Add(_File.Value);
    }

    public override void ReplaceResourceURI(Uri oldUri, Uri newUri)
    {
      // A URI is swapped only when the member is not bound and its current value equals oldUri.
      // Invalidating the member's group afterwards makes the next Validate load the new file.
      if (!_File.IsBound && _File.Value != null && _File.Value.Equals(oldUri))
      {
        _File.SetValue(newUri);
        Invalidate(_File.BGroup);
      }
    }

    public string GetFileName()
    {
      // Returns only the path part of the URI, without scheme or host. Returns null when no file
      // is set.
      if (_File != null && File != null)
        return File.AbsolutePath;

      return null;
    }


    #region Invalidate

    /// <summary>
    /// resTexture is assigned in Validate and cleared in Dispose. Every reader copies it to a local
    /// first and works on that copy, so a concurrent clear cannot null it mid-method.
    /// </summary>
    VResTexture resTexture;
    public override void InvalidateResource()
    {
      // The resource is forced to recreate and then disposed, but the field keeps its reference.
      // The next Validate passes that reference back to the resource manager.
      VResTexture r = resTexture;
      if (r != null)
      {
        r.ForceRecreation();
        r.Dispose();
      }
    }

    #endregion

    #region Methods


    public override VTexture GetTexture()
    {
      var t = resTexture;

      if (t == null) return null;

      return t.Texture;
    }

    bool emptyTexture = false;

    /// <summary>
    /// This is true when the last Validate could not load a valid texture. In that case resTexture
    /// holds the global fallback texture, not the requested file.
    /// </summary>
    public override bool GetTextureEmpty()
    {
      return this.emptyTexture;
    }

    public override TextureHandle GetTextureHandle()
    {
      VResTexture r = resTexture;

      // Falls back to TextureHandle.Dummy while nothing has been validated yet, or when the stored
      // texture is missing or invalid.
      if (r == null || r.Texture == null || !r.Texture.IsValid)
        return TextureHandle.Dummy;

      return r.Texture.Handle;
    }

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      // Reloading happens only when group A, the group holding File and Hint, is flagged. Other
      // changes leave resTexture as it is.
      if (groups.HasFlag(BGroup.A))
      {
        Guid tag = Zalrafen.Kernel.Sys.Cinema4dManager.GetCinema4dTag(this);
        // The usage lookup runs only when a tag exists; without a tag, usage stays 0 and the plain
        // file path below is taken.
        TextureUsage usage = tag == Guid.Empty ? 0 : Zalrafen.Kernel.Sys.Cinema4dManager.GetTextureUsage(this);

        // With both a tag and a usage, the local file is loaded first unless the manager reports
        // this tag and usage as received over the network. The Cinema 4D resource request is then
        // always made, with the previous result passed in as the old resource.
        if (tag != Guid.Empty && usage != 0)
        {
          VResTexture rs = resTexture;

          // Allow local texture creation, but only if we did NOT get it from the network
          Cinema4dManager mgr = MachineManager.Local.Cinema4dManager;
          if (mgr == null || !mgr.WasTextureReceived(tag, usage))
            rs =
              renderer.ResourceManager.GetResource<VResTexture>(Component, rs, AdvImageToTexture.RG.Singleton,
                                                                new AdvImageToTexture.PS(
                                                                  _File.Value, false, false, true,
                                                                  VAdvImageResize.Auto, VAdvImageResize.Auto,
                                                                  GetHashCode(), false, Hint), device);

          // The Cinema 4D request is keyed only by tag and usage, not by the file URI.
          rs = renderer.ResourceManager.GetResource<VResTexture>(Component, rs, AdvImageToTexture.RG_C4D.Singleton, new AdvImageToTexture.PS_C4D(tag, usage), device);
          resTexture = rs;
        }
        else
        {
          // Plain file path: the request key includes the URI, the Hint flags and this object's
          // hash code. Passing resTexture as the old resource gives the manager the previous
          // result to work from.
          resTexture =
            renderer.ResourceManager.GetResource<VResTexture>(Component, resTexture,  AdvImageToTexture.RG.Singleton,
                                                              new AdvImageToTexture.PS(
                                                                _File.Value, false, false, true,
                                                                VAdvImageResize.Auto, VAdvImageResize.Auto,
                                                                GetHashCode(), false,
                                                                Hint), device);

          // An error is logged only for a non-empty URI that failed to load. A null or empty URI
          // falls back to the global texture without a message.
          if (!resTexture.IsValid && _File.Value != null && !string.IsNullOrEmpty(_File.Value.OriginalString))
            VLog.Error(Component, string.Format("Could not load file: {0}", _File.Value), VPopup.Never);
        }

        // emptyTexture records the failure before the fallback replaces resTexture. This lets
        // GetTextureEmpty report it even though GetTextureHandle then returns a valid handle.
        emptyTexture = !(resTexture.IsValid);

        // if we don't have a texture -> take the global texture
        if (emptyTexture)
          resTexture = renderer.ResourceManager.GetResource<VResTexture>(Component, resTexture, RGGlobalTexture.SINGLETON, new PSGlobalTexture(DeviceTexResource.PgTextureLoader), device);

        // Adds the pg flag to tell callers that this group's output changed.
        groups |= BGroup.pg;
      }
    }

    protected override void Dispose(bool disposing)
    {
      // The field is cleared before the creator is removed, so readers that copy resTexture see
      // null rather than a resource being released.
      VResTexture rs = resTexture;
      resTexture = null;

      if (rs != null)
        rs.RemoveCreator(Component);

      base.Dispose(disposing);
    
    }


    /// <summary>
    /// No icon exists until Validate has stored a texture; after that, the icon comes from whatever
    /// resTexture holds, including the global fallback.
    /// </summary>
    public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      VResTexture t = resTexture;

      if(t == null) return null;

      return t.GetIcon(renderer);
    }

    /// <summary>
    /// The file URI is the member opened for editing by default.
    /// </summary>
    public override IMember DefaultEditMember { get { return _File; } }
    #endregion
  }
}
