/*
 * Two scene nodes for numbered 3D masks. Mask3DSet stores size, alignment, texture, sampler and
 * mapping settings. When their groups change, ValidateComponent2 turns them into a placement
 * matrix, UV mapping matrices and a sampler state. Its nested ABS node then hands these, with the
 * world transform, to the enclosing 3D layer root as mask slot Index - 1. Mask3DUse carries only a
 * mask index and a fixed texture stage setup. Both nodes write a version number first when
 * serializing, and when reading an older version they rebuild the missing fields with the
 * constructor defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Engine = Zalrafen.Kernel.Engine;
using Gfx = Zalrafen.Kernel.Gfx;
using IO = Zalrafen.Kernel.IO;
using MetaData = Zalrafen.Kernel.MetaData;
using Nodes = Zalrafen.Kernel.Nodes;
using Runtime = System.Runtime.Serialization;
using SlimDX;
using System.Linq;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
  [Zalrafen.Kernel.MetaData]
  public class Mask3DSet : Zalrafen.Kernel.CModel.VSingleLinkable, IValueGenerator, IUriLoader, ICustomVerbs, Zalrafen.Kernel.CModel.IDoNotOptimize
  {
    #region Properties

    /// <summary>
    /// The update groups this node reacts to; ValidateComponent2 has one branch each for B
    /// (placement matrix), C (mapping and sampler) and Z (geometry and world invalidation).
    /// </summary>
    protected override BGroup InputGroups
    {
      get { return BGroup.B | BGroup.C | BGroup.Z | BGroup.PG; }
    }

    public override bool CanChangeName
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// The display name is always built from Index, so the setter discards its value and
    /// CanChangeName reports false.
    /// </summary>
    public override string Name
    {
      get
      {
        return String.Format(MetaData.Nodes.Mask3DSet_Name_SetMask, Index);
      }
      set
      {
        // dummy set
      }
    }

    [SortAttribute(01, 0), VCategory("Size"), DefaultValue(1.0f)]
    public float SizeX { get { return _SizeX.Value; } set { _SizeX.SetValue(value); } }
    protected VSingle _SizeX;

    [SortAttribute(02, 0), VCategory("Size"), DefaultValue(1.0f)]
    public float SizeY { get { return _SizeY.Value; } set { _SizeY.SetValue(value); } }
    protected VSingle _SizeY;

    [SortAttribute(03, 0), VCategory("Size"), DefaultValue(false)]
    public bool Normalize { get { return _Normalize.Value; } set { _Normalize.SetValue(value); } }
    protected VBoolean _Normalize;

    [SortAttribute(04, 0), VCategory("Align"), DefaultValue(VAlignmentX.Center)]
    public VAlignmentX AlignX { get { return (VAlignmentX)_AlignX.Value; } set { _AlignX.SetValue((int)value); } }
    protected VInt32 _AlignX;

    [SortAttribute(05, 0), VCategory("Align"), DefaultValue(VAlignmentY.Center)]
    public VAlignmentY AlignY { get { return (VAlignmentY)_AlignY.Value; } set { _AlignY.SetValue((int)value); } }
    protected VInt32 _AlignY;

    [SortAttribute(22, 0), VBindable(VBindableSupport.None), PropertyGroupOption("None", typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D))]
    public PgTextureSource Texture { get { return _Texture.Value; } set { _Texture.SetValue(value); } }
    [SortAttribute(09, 0)]
    protected VGroupProperty<PgTextureSource> _Texture;

    [SortAttribute(10, 0), VBindable(VBindableSupport.None), PropertyGroupOption(typeof(PgTextureSamplerSimple), typeof(PgTextureSamplerAdvanced))]
    public virtual PgTextureSampler Sampler { get { return _Sampler.Value; } set { _Sampler.SetValue(value); } }
    protected VGroupProperty<PgTextureSampler> _Sampler;
    /// <summary>
    /// Exposes the group property object itself rather than the selected sampler, for internal code
    /// that needs its presets or state.
    /// </summary>
    internal VGroupProperty<PgTextureSampler> SamplerProperty { get { return _Sampler; } }

    [SortAttribute(11, 0), VBindable(VBindableSupport.None), PropertyGroupOption("None", typeof(PgMapping2DMask))]
    public virtual PgMapping2DMask Mapping { get { return _Mapping.Value; } set { _Mapping.SetValue(value); } }
    protected VGroupProperty<PgMapping2DMask> _Mapping;
    internal VGroupProperty<PgMapping2DMask> MappingProperty { get { return _Mapping; } }


    /// <summary>
    /// Valid range is 1 to 64, but ABS passes Index - 1 to SetMask3D, so the layer sees zero-based
    /// slots 0 to 63.
    /// </summary>
    [SortAttribute(20, 0), VCategory("Mask"), DefaultValue(1), MinMax(1, 64), VisualAttribute(VisualFlag.RepaintAll)]
    public int Index
    {
      get
      {
        return _Index.Value;
      }
      set
      {
        _Index.SetValue(value);
      }
    }
    protected VInt32 _Index;

    [SortAttribute(21, 0), VCategory("Mask"), DefaultValue(Mask3DFlags.L)]
    public Mask3DFlags Flags { get { return (Mask3DFlags)_Flags.Value; } set { _Flags.SetValue((int)value); } }
    protected VInt32 _Flags;

    #endregion Properties


    /// <summary>
    /// The BGroup given to each value decides which ValidateComponent2 branch reruns when it
    /// changes: B for size and alignment, C for sampler and mapping, A for index, flags and
    /// texture.
    /// </summary>
    public Mask3DSet(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
    {
      _Index = new VInt32(BGroup.A, this, 1) { Favored = true };
      _Flags = new VInt32(BGroup.A, this, 2);

      _Texture = new VGroupProperty<PgTextureSource>(this, BGroup.A) { Favored = true };
      _Sampler = new VGroupProperty<PgTextureSampler>(this, BGroup.C) { Favored = true };
      _Mapping = new VGroupProperty<PgMapping2DMask>(this, BGroup.C) { Favored = true };

      _SizeX = new VSingle(BGroup.B, this, 1.0f);
      _SizeY = new VSingle(BGroup.B, this, 1.0f);
      _Normalize = new VBoolean(BGroup.B, this, false);
      _AlignX = new VInt32(BGroup.B, this, (int)VAlignmentX.Center);
      _AlignY = new VInt32(BGroup.B, this, (int)VAlignmentY.Center);

      // New nodes start with the checker texture preset and the first simple sampler preset, so
      // group C validation has a sampler to read.
      _Texture.SelectPreset(PgTextureLoader.PRESET_Checker);
      _Sampler.SelectPreset(PgTextureSamplerSimple.PRESETS.FirstOrDefault());
    }

    #region Serialization

    /// <summary>
    /// The write order must match Deserialize exactly: base data, version 3, index, flags and
    /// texture, then the version 2 block, then the version 3 block.
    /// </summary>
    protected override void Serialize(IO.ISerializer serializer, Runtime.StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Write Version
      serializer.WriteVersion(3);

      serializer.Write(_Index);
      serializer.Write(_Flags);
      serializer.Write(_Texture);

      // version 2 data
      serializer.Write(_SizeX);
      serializer.Write(_SizeY);
      serializer.Write(_Normalize);
      serializer.Write(_AlignX);
      serializer.Write(_AlignY);

      // version 3 data
      serializer.Write(_Sampler);
      serializer.Write(_Mapping);
    }


    protected override void Deserialize(IO.IDeserializer deserializer, Runtime.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      // Read Version
      int v = deserializer.ReadVersion(3);

      _Index = (VInt32)deserializer.ReadObject();
      _Flags = (VInt32)deserializer.ReadObject();
      _Texture = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();

      if (v >= 2)
      {
        // version 2 data
        _SizeX = (VSingle)deserializer.ReadObject();
        _SizeY = (VSingle)deserializer.ReadObject();
        _Normalize = (VBoolean)deserializer.ReadObject();
        _AlignX = (VInt32)deserializer.ReadObject();
        _AlignY = (VInt32)deserializer.ReadObject();
      }
      else
      {
        // Same defaults as the constructor, so a version 1 node behaves as if size and alignment
        // had never been changed.
        _SizeX = new VSingle(BGroup.B, this, 1.0f);
        _SizeY = new VSingle(BGroup.B, this, 1.0f);
        _Normalize = new VBoolean(BGroup.B, this, false);
        _AlignX = new VInt32(BGroup.B, this, (int)VAlignmentX.Center);
        _AlignY = new VInt32(BGroup.B, this, (int)VAlignmentY.Center);
      }

      if (v >= 3)
      {
        _Sampler = (VGroupProperty<PgTextureSampler>)deserializer.ReadObject();
        _Mapping = (VGroupProperty<PgMapping2DMask>)deserializer.ReadObject();
      }
      else
      {
        // For streams before version 3 only the sampler gets a preset; the mapping is left without
        // one, and ValidateComponent2 falls back to its own mapping when Mapping is null.
        _Sampler = new VGroupProperty<PgTextureSampler>(this, BGroup.C) { Favored = true };
        _Mapping = new VGroupProperty<PgMapping2DMask>(this, BGroup.C) { Favored = true };
        _Sampler.SelectPreset(PgTextureSamplerSimple.PRESETS.FirstOrDefault());
      }
    }
    #endregion Serialization


    // Render Data
    Gfx.VResGeometry resMaskRect;
    /// <summary>
    /// Render data filled by ValidateComponent2 and read by ABS.Validate2 through the owning node;
    /// mapping and sampler are passed to the layer by reference.
    /// </summary>
    Engine.Matrix44A matrix;
    Engine.Matrix33 mapping;
    Engine.Matrix33 mappingForShow;
    Gfx.VSamplerState sampler;
    Engine.SamplerPara samplerGfxState;

    /// <summary>
    /// When false, ABS uses the world matrix unchanged and skips multiplying by matrix.
    /// </summary>
    bool useMatrix;

    static Engine.GfxState gfxState;
    static Engine.TexturePara textureState;
    static Engine.TexturePara textureState0;
    static Engine.SamplerPara samplerState;

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if (groups.HasFlag(BGroup.B))
      {

        float sizeX = this.SizeX;
        float sizeY = this.SizeY;
        VAlignmentX ax = this.AlignX;
        VAlignmentY ay = this.AlignY;
        bool normalize = this.Normalize;

        // A matrix is only built when size or alignment differs from the defaults (1, 1,
        // centered).
        if (sizeX != 1 || sizeY != 1 || ax != VAlignmentX.Center || ay != VAlignmentY.Center)
        {
          this.useMatrix = true;

          // Normalize scales both sizes by the larger one so the bigger side becomes 1 and the
          // aspect is kept. Example: SizeX 2, SizeY 1 gives s 0.5, so the sizes become 1 and 0.5.
          if (normalize)
          {
            float s = 1 / Math.Max(sizeX, sizeY);
            sizeX *= s;
            sizeY *= s;
          }

          // Alignment picks a half-size shift: Left gives +0.5, Right -0.5, Top -0.5, Bottom +0.5,
          // and Center leaves 0.
          float x = 0;
          if (ax == VAlignmentX.Left)
            x = +0.5f;
          if (ax == VAlignmentX.Right)
            x = -0.5f;

          float y = 0;
          if (ay == VAlignmentY.Top)
            y = -0.5f;
          if (ay == VAlignmentY.Bottom)
            y = +0.5f;

          // Scale goes on the diagonal (i.x, j.y) and the shift into row l, multiplied by the
          // scaled size. Example: sizes 1 and 0.5 with Left and Top give l.x = 0.5 and l.y =
          // -0.25.
          matrix = Engine.Matrix44A.Identity;
          matrix.i.x = sizeX;
          matrix.j.y = sizeY;
          matrix.l.x = sizeX * x;
          matrix.l.y = sizeY * y;
        }
        else
        {
          this.useMatrix = false;
        }
      }

      if (groups.HasFlag(BGroup.C))
      {
        var m = Mapping;

        if (m != null)
        {
          mapping = m.Transformation;
          mappingForShow = m.TransformationForShowMask;
        }
        else
        {
          // Without a mapping, all three rows are overwritten: unit scale in u and v and a 0.5
          // offset in the third row. The show mask matrix becomes identity.
          mapping.i.Set(1, 0, 0);
          mapping.j.Set(0, 1, 0);
          mapping.k.Set(0.5f, 0.5f, 1);
          mappingForShow = Zalrafen.Kernel.Engine.Matrix33.Identity;
        }

        // Sampler is read without a null check, so this branch relies on a sampler being selected.
        // Its raw parameters are kept in samplerGfxState and copied field by field into the
        // graphics sampler.
        var sx = Sampler.SamplerPara;
        this.samplerGfxState = sx;

        sampler.Usage = VStructUsage.Custom;
        sampler.AddressU = sx.AddressU;
        sampler.AddressV = sx.AddressV;
        sampler.AddressW = sx.AddressW;

        sampler.BorderColor = (int)sx.BorderColor;
        // Filter values go through PgMaterialStage.ToGfxFilter; the magnify and mip results are
        // then cast to their own enum types.
        sampler.MagFilter = (VTextureFilterMag)PgMaterialStage.ToGfxFilter(sx.MaxFilter);
        sampler.MinFilter = PgMaterialStage.ToGfxFilter(sx.MinFilter);
        sampler.MipFilter = (VTextureFilterMip)PgMaterialStage.ToGfxFilter(sx.MipFilter);
        sampler.MaxMipLevel = sx.MaxMipLevel;
        sampler.MaxAnisotropy = sx.MaxAnisotropy;
        sampler.MipMapLODBias = sx.MipmapLodBias;

        // These fields are fixed no matter which sampler is chosen: no animation filter, no sRGB,
        // element index 0 and DMap offset 0.
        sampler.AnimFilter = (Zalrafen.Kernel.Engine.TexFilter)0;
        sampler.SrgbTexture = false;
        sampler.ElementIndex = 0;
        sampler.DMapOffset = 0;
      }

      if (groups.HasFlag(BGroup.Z))
      {
        // The current resMaskRect is passed back together with the rectangle generator and
        // simple-rect parameters, and the returned resource replaces the field.
        resMaskRect = (VResGeometry)renderer.ResourceManager.GetResource(this, resMaskRect,
          GeoGenerator.RectangleRG.SINGLETON, GeoGenerator.RectanglePS.SimpleRect, device);

        // Invalidating the World group on the abstract nodes makes ABS.Validate2 send the mask to
        // the layer again on its next pass.
        if (absNodes != null)
        {
          absNodes.Invalidate(AbsGroup.World);
        }
      }

      return groups;
    }

    protected override AbsNodeBase CreateAbsNode()
    {
      return new ABS(this);
    }

    /// <summary>
    /// The abstract render node for Mask3DSet. It hides the base ABS type and forwards its world
    /// members to World.
    /// </summary>
    new class ABS : AbsNode, IAbsWorld, IAbsCamera
    {
      public ABS(Mask3DSet mask3Dset) : base(mask3Dset)
      {
      }

      bool IAbsCamera.isUnitPixels
      {
        get { return false; }
      }

      /// <summary>
      /// The work is skipped entirely while manualBlocked is set, and runs only when the World
      /// group is invalid.
      /// </summary>
      protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
      {
        if (!manualBlocked)
        {
          if ((this.InvalidGroups & AbsGroup.World) != 0)
          {
            var mask3Dset = (Mask3DSet)Linkable;
            var layer3dRoot = GetLayer3DRoot(this, true);

            // only do its job if on a 3D layer
            if (layer3dRoot != null && !mask3Dset.__inactive)
            {
              // The node's world transform is multiplied with the placement matrix, with the world
              // matrix as the first operand, only when useMatrix is set.
              var worldMatrix = WorldMatrix;
              var m = Engine.Matrix44A.FromSlim(ref worldMatrix);
              if (mask3Dset.useMatrix)
                m = Engine.Matrix44A.Mul(ref m, ref mask3Dset.matrix);

              // The layer receives the slot Index - 1, the flags, the texture or null, the
              // combined matrix, the mapping and the sampler, plus this node and the current
              // cluster frame.
              if (layer3dRoot.SetMask3D(mask3Dset.Index - 1, mask3Dset.Flags, mask3Dset.Texture != null ? mask3Dset.Texture.GetTexture() : null,
                ref m, ref mask3Dset.mapping, ref mask3Dset.sampler, this, renderer.ClusterClock.Frame))
              {
                this.ErrorReported = false;
              }
              else if (!this.ErrorReported)
              {
                // Warns once per run of failures; a later success clears ErrorReported, so the
                // next failure warns again.
                this.ErrorReported = true;
                VLog.Warning(Linkable, string.Format(global::SR.E20811, mask3Dset.Index), VPopup.Never);
              }
            }
            // Runs after every pass through this branch, whether or not a 3D layer was found or
            // the mask was set.
            InvalidateWorld();
          }
        }
      }

      /// <summary>
      /// Hands this node to the device's world state for rendering; Restore undoes it. Setup always
      /// returns true.
      /// </summary>
      protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
      {
        device.VRS.World.Setup(this);
        return true;
      }

      protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
      {
        device.VRS.World.Restore();
      }

      bool ErrorReported;

      #region IAbsWorld

      public SlimDX.Matrix WorldMatrix
      {
        get { return this.World.WorldMatrix; }
      }

      public GeoSystem GetGeoSystem
      {
        get { return this.World.GetGeoSystem; }
      }

      public void ApplyWorld(VDevice device)
      {
        this.World.ApplyWorld(device);
      }

      #endregion IAbsWorld
    }


    #region IUriProvider Members

    /// <summary>
    /// Collects resource URIs from the property groups, such as a texture loader, into a new array.
    /// </summary>
    public Uri[] GetURIs(IO.UriManager uriManager, object context)
    {
      var uris = new List<Uri>();
      GetResourceURIsFromPropertyGroups(uriManager, context, uris);
      return uris.ToArray();
    }

    /// <summary>
    /// In test mode nothing is replaced; in both modes the method reports success.
    /// </summary>
    public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
    {
      if (!test)
        ReplaceURIsInPropertyGroups(oldUri, newUri);
      return true;
    }

    #endregion IUriProvider Members

    #region Custom Verbs

    /// <summary>
    /// The node the verb acts on. The show-mask flag is read and toggled on that node, which need
    /// not be this instance.
    /// </summary>
    Mask3DSet cvMask3DSet;

    object ICustomVerbs.Instance
    {
      get { return cvMask3DSet; }
      set
      {
        // A non-Mask3DSet value leaves cvMask3DSet null, and the verb list is then empty.
        cvMask3DSet = value as Mask3DSet;

        if (cvMask3DSet != null && cv != null)
          cv.Checked = cvMask3DSet.cvShowMask;
      }
    }

    /// <summary>
    /// -1: no toolbox verb is picked by default.
    /// </summary>
    int ICustomVerbs.DefaultToolboxVerb { get { return -1; } }

    /// <summary>
    /// UI-only toggle; Serialize does not write it, so it does not survive a save and load.
    /// </summary>
    bool cvShowMask;
    CustomVerb cv;

    /// <summary>
    /// The verb is created once and reused. It is returned only while a target node is set, and its
    /// check mark is synced from that node.
    /// </summary>
    CustomVerb[] ICustomVerbs.GetVerbs()
    {
      if (cv == null)
      {
        cv = new CustomVerb(MetaData.Nodes.Mask3DSet_Verb_ShowMask);

        if (cvMask3DSet != null)
          cv.Checked = cvMask3DSet.cvShowMask;
      }

      if (cvMask3DSet != null)
        return new[] { cv };

      return new CustomVerb[0];
    }

    /// <summary>
    /// Only verb index 0 exists; it flips the target's show-mask flag and keeps the check mark in
    /// step.
    /// </summary>
    void ICustomVerbs.InvokeVerb(int index)
    {
      if (index == 0 && cvMask3DSet != null)
      {
        cvMask3DSet.cvShowMask = !cvMask3DSet.cvShowMask;

        if (cv != null)
          cv.Checked = cvMask3DSet.cvShowMask;
      }
    }

    #endregion Custom Verbs

    /// <summary>
    /// Gives rendering as the reason this node must not be optimized away.
    /// </summary>
    public OptimzationBanReason GetReason()
    {
      return OptimzationBanReason.Rendering;
    }
  }

  [Zalrafen.Kernel.MetaData]
  public class Mask3DUse : Zalrafen.Kernel.CModel.VSingleLinkable
  {
    #region Properties

    /// <summary>
    /// Only group A, which holds Index, triggers revalidation for this node.
    /// </summary>
    protected override BGroup InputGroups
    {
      get { return BGroup.A; }
    }

    public override bool CanChangeName
    {
      get
      {
        return false;
      }
    }

    public override string Name
    {
      get
      {
        return String.Format(MetaData.Nodes.Mask3DUse_Name_UseMask, Index);
      }
      set
      {
        // dummy set
      }
    }

    [VCategory("Mask"), DefaultValue(1), MinMax(1, 64), SortAttribute(10, 1), VisualAttribute(VisualFlag.RepaintAll)]
    public int Index
    {
      get
      {
        return _Index.Value;
      }
      set
      {
        _Index.SetValue(value);
      }
    }
    protected VInt32 _Index;

    #endregion Properties


    public Mask3DUse(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
    {
      _Index = new VInt32(BGroup.A, this, 1) { Favored = true };

      Construct();
    }

    /// <summary>
    /// A texture stage setup filled by Construct; restoreTex marks that the device texture state
    /// must be restored in RestoreAbs.
    /// </summary>
    private Zalrafen.Kernel.Gfx.V5TextureState textureState;
    bool restoreTex;

    /// <summary>
    /// Sets fixed texture stage values: full opacity, owned UVs with no transform, a texture
    /// feeding diffuse with the From operation, and all alpha and mask fields zero.
    /// </summary>
    void Construct()
    {
      textureState.Opacity = 1.0f;
      textureState.t.UvSource = Engine.TexUvSource.Owned;
      textureState.t.UvTransform = Engine.TexUvTransform.None;
      textureState.t.Type = Engine.TexType.Texture;
      textureState.t.Extra = 0;
      textureState.t.ColorTarget = Engine.TexTarget.Diffuse;
      textureState.t.ColorOp = Engine.TexOperation.From;
      textureState.t.ColorMask = 0;
      textureState.t.AlphaTarget = 0;
      textureState.t.AlphaOp = 0;
      textureState.t.AlphaMask = 0;
    }

    #region Serialization

    protected override void Serialize(IO.ISerializer serializer, Runtime.StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Write Version
      serializer.WriteVersion(1);

      serializer.Write(_Index);
    }


    protected override void Deserialize(IO.IDeserializer deserializer, Runtime.StreamingContext context)
    {
      // Construct runs again before reading, so the texture stage is set whichever way the node is
      // created.
      Construct();

      base.Deserialize(deserializer, context);

      // Read Version
      deserializer.ReadVersion(1);

      _Index = (VInt32)deserializer.ReadObject();
    }
    #endregion Serialization


    /// <summary>
    /// Restores the device texture state only when restoreTex is set, and always leaves the flag
    /// false.
    /// </summary>
    public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
    {
      if (restoreTex)
      {
        device.VRS.Texture.Restore();
        restoreTex = false;
      }

      restoreTex = false;
    }
  }
}
