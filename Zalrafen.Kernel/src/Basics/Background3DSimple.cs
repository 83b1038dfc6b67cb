/*
 * Draws the image chosen in the Image property as a textured quad spanning -1 to +1 on both axes,
 * with identity transforms. When group A is invalid, ValidateComponent2 rebuilds a private
 * GfxState from the current texture, turns off depth, culling, blending and lighting, and fills
 * the shared static quad arrays once. It sets ok only when a texture was found. At render time
 * ABS.Setup copies some device state into that GfxState, uploads the quad into a temporary
 * geometry, draws it and recycles the geometry. The ok flag gates both the drawing and the dynamic
 * icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Nodes.Material;
using System.Drawing;

namespace Zalrafen.Basics
{
  [MetaData]
  public class Background3DSimple : VSingleLinkable, IDynamicIcon, IUriLoader, IDoNotOptimize
  {

    #region Property Groups

    /// <summary>
    /// Backing group property for Image; the constructor creates it in BGroup.A, and Deserialize
    /// replaces it with the stored instance.
    /// </summary>
    internal VGroupProperty<Zalrafen.Kernel.Nodes.Material.PgTextureSource> _Image;

    /// <summary>
    /// The listed types are the texture sources a user can switch between; the constructor selects
    /// the loader preset by default.
    /// </summary>
    [VCategory("Image"),VBindable(VBindableSupport.None),Sort(10,1)]
    [PropertyGroupOption
    (
      typeof(Zalrafen.Kernel.Nodes.Material.PgTextureLoader),
      typeof(Zalrafen.Kernel.Nodes.Material.PgTextureProperty),
      typeof(Zalrafen.Kernel.Nodes.Material.PgGradient1D),
      typeof(Zalrafen.Kernel.Nodes.Material.PgSvgFileLoaderWS),
      typeof(Zalrafen.Kernel.Nodes.Material.PgSvgTextLoaderWS)
    )]
    public Zalrafen.Kernel.Nodes.Material.PgTextureSource Image
    {
      get { return _Image.Value; }
      set { _Image.SetValue(value); }
    }

    #endregion

    /// <summary>
    /// Group A holds the image settings that ValidateComponent2 checks before rebuilding the
    /// texture state.
    /// </summary>
    protected override BGroup InputGroups
    {
      get { return BGroup.A | BGroup.PG; }
    }


    #region ABS

    /// <summary>
    /// Render node for the background; the IAbsViewport members below only forward to this node's
    /// Viewport.
    /// </summary>
    public class ABS : AbsNode, IAbsViewport
    {
      Background3DSimple _root;
      public ABS(Background3DSimple root)
        : base(root)
      {
        _root = root;
      }

      /// <summary>
      /// Returns true even when nothing is drawn, which happens when validation has not created the
      /// state yet or found no texture.
      /// </summary>
      protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
      {
        var s = _root.localState;
        if (s == null || !_root.ok) return true;

        // Device render state is applied before its blend, margin and replay values are copied, so
        // the quad takes over the device's current settings.
        device.VRS.Apply();

        s.Dx9Attenuation = device.GfxState.Dx9Attenuation;
        s.HdrEnable = device.GfxState.HdrEnable;

        // Identity matrices leave the quad's -1..+1 positions untransformed.
        s.MtxCs2Ss = Matrix44.Identity;
        s.MtxMs2Ws = Matrix44.Identity;

        s.BlendColor = device.GfxState.BlendColor;
        s.BlendAlpha = device.GfxState.BlendAlpha;
        s.BlendFactor = device.GfxState.BlendFactor;
        s.BlendEnable = device.GfxState.BlendEnable;
        s.BlendSeparate = device.GfxState.BlendSeparate;

        s.Margin = device.GfxState.Margin;
        s.ReplayFilterValue = device.GfxState.ReplayFilterValue;
        // The FrustumCulling bit is always added to whatever mask the device already has.
        s.ReplayFilterMask = device.GfxState.ReplayFilterMask | ReplayFilter.FrustumCulling;


        GeometryPara gp;
        // Sizes come from the static arrays, so these are 4 vertices and 6 indices;
        // ValidateComponent2 fills them before ok can be true.
        gp = new GeometryPara
        {
          UpdatePattern = BufferUpdatePattern.StaticWriteonly,
          Flags = 0,
          Topology = Topology.TriangleList,
          VertexCount = vb.Length,
          VertexFormat = VertexFormat.Position2 | VertexFormat.TexcoordSet0,
          IndexCount = ib.Length,
          IndexFormat = IndexFormat.Int32,
        };



        // A new geometry is made for every draw and recycled right after it.
        var geo = EngineApi.CreateGeometry();

        unsafe
        {
          VertexPT* ptr;
          int* iptr;
          // BeginLoad returns writable pointers into the vertex and index buffers; both loops must
          // finish before EndLoad closes the load.
          geo.BeginLoad(ref gp, (void**)&ptr, (void**)&iptr, null);

          for (int i = 0; i < gp.VertexCount; i++) ptr[i] = vb[i];
          for (int i = 0; i < gp.IndexCount; i++) iptr[i] = ib[i];

          geo.EndLoad(-1, -1, -1);
        }
        // The prepared local state is handed over before the draw call so the draw uses it.
        SetCached(s, -1);

        geo.Draw(0, 0, 0);
        EngineApi.RecycleGeometry(geo);

        return true;
      }
      public Viewport RootViewport { get { return this.Viewport.RootViewport;} }
      public void ApplyViewport(VDevice device)
      { this.Viewport.ApplyViewport(device); }
      public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
      { return this.Viewport.GetViewport(device, inClusterSpace); }
      public bool Cleared
      {
        get { return this.Viewport.Cleared; }
        set { this.Viewport.Cleared = value; }
      }
      public Viewport ViewportD3D { get { return this.Viewport.ViewportD3D;} }
      public Zalrafen.Kernel.Layers.LayoutEngine Layoutengine { get { return this.Viewport.Layoutengine;} }
    }
    protected override AbsNodeBase CreateAbsNode()
    {
      return new ABS(this);
    }
    #endregion


    #region ...

    /// <summary>
    /// localState is created lazily by ValidateComponent2 and destroyed in Dispose; ok is true only
    /// if the last group A validation found a texture.
    /// </summary>
    GfxState localState;
    bool ok;

    /// <summary>
    /// Writes version 1 and then the image group; Deserialize must read them back in the same
    /// order.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Image);
    }
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Image = (Zalrafen.Kernel.CModel.VGroupProperty<PgTextureSource>)deserializer.ReadObject();
    }

    /// <summary>
    /// The image starts as a favored texture loader group, and the properties are refreshed to show
    /// it.
    /// </summary>
    public Background3DSimple(VSite site, string name)
      : base(site, name)
    {
      _Image = new VGroupProperty<PgTextureSource>(this, BGroup.A) { Favored = true };
      _Image.SelectPreset<PgTextureLoader>();
      __RefreshProperties();
    }


    #endregion

    /// <summary>
    /// Shared by all instances and filled once: four corners and two triangles, 0-1-2 and 0-2-3,
    /// that cover the square.
    /// </summary>
    static VertexPT[] vb;
    static int[] ib;

    protected override void Dispose(bool disposing)
    {
      if (localState != null)
      {
        localState.Destroy();
        localState = null;
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// A fresh GfxState is created on first call. When group A is dirty, ok is cleared first, so a
    /// missing image or texture leaves the node not drawing. The base validation always runs last.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if (localState == null) localState = new GfxState();

      if (groups.HasFlag(BGroup.A))
      {
        ok = false;
        var td = Image;
        if (td != null)
        {
          var t = td.GetTexture();
          if (t != null)
          {
            // Texture colour and alpha are multiplied in, with no UV transform.
            var tsp = new TexturePara
            {
              Type = TexType.Color,
              UvSource = TexUvSource.TexAanchorZscreenXY,
              UvTransform = TexUvTransform.None,
              Extra = TexExtra.None,

              ColorPrep = TexPreparation.None,
              ColorOp = TexOperation.Mul,
              ColorTarget = TexTarget.TextureColor,
              ColorMask = TexMask.None,

              AlphaPrep = TexPreparation.None,
              AlphaOp = TexOperation.Mul,
              AlphaTarget = TexTarget.All,
              AlphaMask = TexMask.None,
            };

            // Linear filtering on all levels; clamp addressing on U, V and W.
            var sp = new SamplerPara();
            sp.Init();
            sp.MipFilter = TexFilter.Linear;
            sp.MinFilter = TexFilter.Linear;
            sp.MaxFilter = TexFilter.Linear;
            sp.AddressU = TexAddress.Clamp;
            sp.AddressV = TexAddress.Clamp;
            sp.AddressW = TexAddress.Clamp;

            var ti = t.Info;
            // May change sp.Srgb and tsp.ColorPrep based on the texture's info, so it must run
            // before those structs are stored in localState below.
            EngineApi.SetTextureGamma(ref ti, ref sp.Srgb, ref tsp.ColorPrep);

            var m = Matrix44.Identity;

            // The state is reset to the preset first, so no settings remain from an earlier
            // texture.
            localState.Clear(GfxStatePreset.Reset);
            localState.SetTexture(0, t.Handle);
            localState.SetTextureStages(0, ref tsp);
            localState.SetTexMatrix(0, ref m);
            localState.SetSampler(0, ref sp);

            // The quad is drawn with no culling, no depth test or depth write, no alpha test, no
            // blending and no multisampling.
            localState.CullMode = CullMode.Off;
            localState.DepthWriteEnable = false;
            localState.DepthTestEnable = false;
            localState.AlphaTestEnable = false;
            localState.BlendEnable = false;
            localState.MultisampleEnable = false;

            localState.MtrlDiffuse = Vector3.One3;
            localState.MtrlBase = Vector3.One3;
            localState.MtrlAmbient = Vector3.Zero3;
            localState.MtrlSpecular = Vector3.Zero3;
            localState.MtrlEmissive = Vector3.Zero3;
            localState.MtrlGloss = 30.0f;
            localState.MtrlAlpha = 1.0f;
            localState.LightEnable = false;
            localState.SpecularEnable = false;
            localState.NormalizeNormals = false;
            localState.MtrlOpacity = +1.0f;

            localState.ShaderControl = ShaderControlMode.Automatic;
            localState.LightingModel = LightingModel.Unlit;

            localState.FrustumCullEnable = false;
            localState.ModifiedMatrix = true;

            // Corner (+1,+1) gets uv (1,0) and (-1,-1) gets (0,1), so the top edge at y=+1 samples
            // v=0.
            if (vb == null)
            {
              vb = new VertexPT[4];
              vb[0].Set(+1, +1, 0,  1,0);
              vb[1].Set(+1, -1, 0,  1,1);
              vb[2].Set(-1, -1, 0,  0,1);
              vb[3].Set(-1, +1, 0,  0,0);
            }
            if (ib == null)
            {
              ib = new int[] { 0, 1, 2,  0, 2, 3 };
            }

            ok = true;
          }
        }
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    #region IDynamicIcon Member

    /// <summary>
    /// Shows the image source's own icon only while a texture is ready; otherwise it falls back to
    /// the class icon.
    /// </summary>
    Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      IDynamicEdit e = this.Image;
      if (e != null && ok) return e.GetImage(classIconProvider, renderer);

      return classIconProvider.GetClassIcon(typeof(Background3DSimple));
    }

    #endregion
    #region IUriLoader Member

    /// <summary>
    /// Collects the resource URIs referenced by the property groups, such as the image file, into a
    /// new array.
    /// </summary>
    public Uri[] GetURIs(UriManager uriManager, object context)
    {
      List<Uri> uris = new List<Uri>();
      this.GetResourceURIsFromPropertyGroups(uriManager, context, uris);
      return uris.ToArray();
    }

    public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
    {
      // Always reports success, whether or not any URI was actually replaced; with the test flag
      // set nothing is replaced.
      if (!test)
        this.ReplaceURIsInPropertyGroups(oldUri, newUri);
      return true;
    }

    #endregion


    #region IDoNotOptimize Member

    /// <summary>
    /// Rendering is reported as the reason this node may not be optimized away.
    /// </summary>
    public OptimzationBanReason GetReason()
    {
      return OptimzationBanReason.Rendering;
    }

    #endregion
  }
}
