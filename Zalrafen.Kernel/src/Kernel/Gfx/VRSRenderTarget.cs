/*
 * Keeps a stack of render target and depth-stencil pairs and binds the top pair through
 * EngineApi.SetTarget. The default state is fetched from the device's root surfaces each time
 * DefaultState is read. Setup(VTexture) pairs a new target with the current depth-stencil only
 * when the two are compatible.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using SlimDX;
using Vector3 = SlimDX.Vector3;
using Vector2 = SlimDX.Vector2;

namespace Zalrafen.Kernel.Gfx
{
  [Serializable]
  public sealed class VRSRenderTarget : VRSBase
  {
    public VRSRenderTarget( VRS vrs, VDevice vDevice ) : base( vrs, vDevice ) { }

    protected override Object DefaultState
    {
      get 
      {
        VTexture rt, ds;
        vDevice.GetRootSurfaces(out rt, out ds);
        return new State(rt, ds); 
      }
    }

    /// <summary>
    /// Holds texture references only and overrides no equality members.
    /// </summary>
    [Serializable]
    public struct State
    {
      public VTexture RenderTarget;
      public VTexture DepthStencil;

      public State(VTexture RenderTarget, VTexture DepthStencil)
      {
        this.RenderTarget = RenderTarget;
        this.DepthStencil = DepthStencil;
      }
    }

    VRSRenderTarget.State last;
    /// <summary>
    /// Ignores force and rebinds on every call. A null or disposed render target sends nothing, and
    /// a null or disposed depth-stencil is bound as TextureHandle.Null.
    /// </summary>
    protected override void Apply2(bool force)
    {
      State st = (State)stack.Peek();
      if (st.RenderTarget != null && !st.RenderTarget.Disposed)
      {

        TextureHandle RT_Handle = st.RenderTarget.Handle;
        TextureHandle DS_Handle = TextureHandle.Null;
        if (st.DepthStencil != null && !st.DepthStencil.Disposed)
          DS_Handle = st.DepthStencil.Handle;

        EngineApi.SetTarget(RT_Handle, DS_Handle);

      }

      last = st;
    }


    /// <summary>
    /// Keeps the top depth-stencil only if it is live, has the same multisample type and quality,
    /// and is at least as large as the target in both dimensions. For example, a 1024x768 target
    /// fits a 1920x1080 depth-stencil, but a 2048-wide one gets none. RenderTarget must be non-null
    /// whenever a live depth-stencil is on top, since its properties are read.
    /// </summary>
    public void Setup(VTexture RenderTarget)
    {
      VTexture DS_Texture = ((State)stack.Peek()).DepthStencil;

      if ((DS_Texture == null) || DS_Texture.Disposed)
      {
        base.Setup(new VRSRenderTarget.State(RenderTarget, null));
      }
      else
      {
        if ((RenderTarget.MultisampleType == DS_Texture.MultisampleType)
            && (RenderTarget.MultisampleQuality == DS_Texture.MultisampleQuality)
            && (RenderTarget.SizeX <= (float)DS_Texture.SizeX)
            && (RenderTarget.SizeY <= (float)DS_Texture.SizeY))
        {
          base.Setup(new VRSRenderTarget.State(RenderTarget, DS_Texture));
        }
        else
        {
          base.Setup(new VRSRenderTarget.State(RenderTarget, null));
        }
      }
    }

    public void Setup(VTexture RenderTarget, VTexture DepthStencil)
    {
      base.Setup(new State(RenderTarget, DepthStencil));
    }

    /// <summary>
    /// The Direct3D9 form of the board code: the surfaces go in wrapped (VTexture(Resource)).
    /// </summary>
    public void Setup(SlimDX.Direct3D9.Surface RenderTarget, SlimDX.Direct3D9.Surface DepthStencil)
    {
      // A null DepthStencil stays null instead of being wrapped.
      Setup(new VTexture(RenderTarget), DepthStencil == null ? null : new VTexture(DepthStencil));
    }

    public Vector2 GetTopSize()
    {
      State topFrame = (State)stack.Peek();
      // Throws if the top render target is null.
      return new Vector2(topFrame.RenderTarget.SizeX, topFrame.RenderTarget.SizeY);
    }

    public VTexture GetTopRenderTarget()
    {
      return ((State)stack.Peek()).RenderTarget;
    }

    public VTexture GetTopDepthStencil()
    {
      return ((State)stack.Peek()).DepthStencil;
    }

    internal bool IsDepthStencilOnTop
    {
      get
      {
        // Only checks for null, so a disposed depth-stencil still counts as present.
        return ((State)stack.Peek()).DepthStencil != null;
      }
    }

  }
}
