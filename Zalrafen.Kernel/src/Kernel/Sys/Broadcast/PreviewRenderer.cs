/*
 * Draws a texture, such as a finished render target, as one quad filling the broadcast preview
 * area. The class is its own world, view and projection node, with fixed matrices and no
 * dependencies, and the nested InternalViewport supplies the preview rectangle.
 * UpdateDeviceParameters sets the preview size, DeviceCreated then builds the quad and the
 * half-pixel projection, and Render pushes render states, draws and restores them. A lost device
 * disposes the quad and unhooks the handler until DeviceCreated runs again.
 */
using System;

using SlimDX;
using SlimDX.Direct3D9;

using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Sys.Broadcast
{
  internal class PreviewRenderer : IAbsWorld, IAbsView, IAbsProjection, IAbsBaseExt
  {
    /// <summary>
    /// The matrices are static, so every instance shares them, and CreateResources on any instance
    /// replaces projM for all of them. Static initializers run in textual order, so viewP must stay
    /// above viewM.
    /// </summary>
    protected static Vector3 viewD = new Vector3(0, 0, -1);
    protected static Vector3 viewP = new Vector3(0, 0, 30);
    protected static Matrix viewM = Matrix.LookAtRH(viewP, new Vector3(0, 0, 0), Vector3Ex.Y);
    protected static Matrix worldM = MatrixEx.Identity;
    protected static Matrix projM = Matrix.OrthoRH(1, 1, 1, 10000f);

    protected static VTextureState VTS = new VTextureState(VStructUsage.Custom);

    protected Viewport viewport;
    protected InternalViewport viewportOverlay;
    protected VertexBuffer overlayRectVB;

    /// <summary>
    /// Builds a write-only managed buffer holding two triangles, vertices 0-1-2 and 3-4-5, that
    /// together cover the square from -0.5 to +0.5 on X and Y at Z 0. Texture V runs opposite to Y,
    /// so the top edge (Y +0.5) samples V 0. Any exception yields null instead of a buffer.
    /// </summary>
    internal static VertexBuffer GenerateOverlayRect(VDevice device)
    {
      VertexBuffer vb;
      try
      {
        vb = new VertexBuffer(device.Device, CustomVertex.PositionTextured.StrideSize * 6, Usage.WriteOnly, CustomVertex.PositionTextured.Format, Pool.Managed);
        CustomVertex.PositionTextured[] data = new CustomVertex.PositionTextured[6];

        data[0].X = +0.5f; data[0].Y = -0.5f; data[0].Z = 0; data[0].Tu = 1; data[0].Tv = 1;
        data[1].X = -0.5f; data[1].Y = -0.5f; data[1].Z = 0; data[1].Tu = 0; data[1].Tv = 1;
        data[2].X = +0.5f; data[2].Y = +0.5f; data[2].Z = 0; data[2].Tu = 1; data[2].Tv = 0;

        data[3].X = -0.5f; data[3].Y = -0.5f; data[3].Z = 0; data[3].Tu = 0; data[3].Tv = 1;
        data[4].X = -0.5f; data[4].Y = +0.5f; data[4].Z = 0; data[4].Tu = 0; data[4].Tv = 0;
        data[5].X = +0.5f; data[5].Y = +0.5f; data[5].Z = 0; data[5].Tu = 1; data[5].Tv = 0;

        CustomVertex.SetData(vb, data, LockFlags.None);
        return vb;
      }
      catch (Exception)
      {
        return null;
      }
    }

    public PreviewRenderer()
    {
      // VTS is static, so every construction ORs the same flag into it again; after the first time
      // the OR leaves the value unchanged. Render uses VTS only when the renderer shows alpha.
      VTS.ColorArg1 |= Zalrafen.Kernel.Engine.LegacyTextureArg.AlphaReplicate;
    }

    #region Node Interface

    #region IAbsWorld

    public Matrix WorldMatrix
    {
      get { return worldM; }
    }

    public void ApplyWorld(VDevice device)
    {
      device.Device.SetTransform(TransformState.World, worldM);
    }

    public Zalrafen.Basics.GeoSystem GetGeoSystem
    {
      get { return null; }
    }

    #endregion

    #region IAbsView

    public Matrix ViewMatrix
    {
      get { return viewM; }
    }

    public Vector3 ViewDirection
    {
      get { return viewD; }
    }

    public Vector3 ViewPosition
    {
      get { return viewP; }
    }

    public void ApplyView(VDevice device)
    {
      device.Device.SetTransform(TransformState.View, viewM);
    }

    /// <summary>
    /// The fixed view has no origin of its own.
    /// </summary>
    public Matrix ViewOrigin
    {
      get { return Matrix.Identity; }
    }

    public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
    {
      device.SetTransformRef(Zalrafen.Kernel.Engine.TransformState.View, allowedSetup, ref viewM);
    }

    #endregion

    #region IAbsProjection

    public Matrix ProjectionMatrix
    {
      get { return projM; }
    }

    public void ApplyProjection(VDevice device)
    {
      device.Device.SetTransform(TransformState.Projection, projM);
    }

    /// <summary>
    /// Without a device the static matrix is returned as it is; otherwise the device derives the
    /// result from projM, allowedSetup and the optional viewport.
    /// </summary>
    public Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Zalrafen.Kernel.Engine.Viewport? viewport = null)
    {
      return device != null ? device.GetTransform(projM, Zalrafen.Kernel.Engine.TransformState.Projection, allowedSetup, viewport) : projM;
    }

    public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
    {
      device.SetTransformRef(Zalrafen.Kernel.Engine.TransformState.Projection, allowedSetup, ref projM);
    }

    #endregion

    #region IAbsBaseExt

    public AbsNodeList DepWorld
    {
      get { return null; }
    }

    public AbsNodeList DepView
    {
      get { return null; }
    }

    public AbsNodeList DepProjection
    {
      get { return null; }
    }

    public AbsNodeList DepViewport
    {
      get { return null; }
    }

    public AbsNodeList DepRenderPass
    {
      get { return null; }
    }

    public AbsNodeList DepShader
    {
      get { return null; }
    }

    public AbsNodeList DepAlpha
    {
      get { return null; }
    }

    public AbsNodeList DepGesture
    {
      get { return null; }
    }

    public AbsNodeList DepBlocking
    {
      get { return null; }
    }

    public AbsNodeList DepRenderSetup
    {
      get { return null; }
    }

    public AbsNodeList DepCamera
    {
      get { return null; }
    }

    #endregion

    #endregion

    #region Internal Viewport

    protected class InternalViewport : IAbsViewport
    {
      private Viewport vp;
      private bool cleared;

      /// <summary>
      /// MinZ keeps its default and MaxZ is set to 1, giving the full depth range.
      /// </summary>
      internal InternalViewport(int width, int height, int x, int y)
      {
        vp = new Viewport();
        vp.Width = width;
        vp.Height = height;
        vp.X = x;
        vp.Y = y;
        vp.MaxZ = 1;
      }

      private Zalrafen.Kernel.Layers.LayoutEngine layoutEngine = new Zalrafen.Kernel.Layers.LayoutEngine();

      public Zalrafen.Kernel.Engine.Viewport ViewportD3D
      {
        get { return new Zalrafen.Kernel.Engine.Viewport(vp.X, vp.Y, vp.Width, vp.Height) { MinZ = vp.MinZ, MaxZ = vp.MaxZ }; }
      }

      /// <summary>
      /// The preview is its own root: it fills the preview area.
      /// </summary>
      public Zalrafen.Kernel.Engine.Viewport RootViewport
      {
        get { return ViewportD3D; }
      }

      public Viewport GetViewport(VDevice device)
      {
        return vp;
      }

      public Zalrafen.Kernel.Engine.Viewport GetViewport(VDevice device, bool inClusterSpace = false)
      {
        return ViewportD3D;
      }

      public Zalrafen.Kernel.Layers.LayoutEngine Layoutengine
      {
        get { return layoutEngine; }
      }

      /// <summary>
      /// Sets the device viewport on every call, but clears target to 0, depth to 1 and stencil to
      /// 0 only while Cleared is false. Render resets Cleared before each use, so the preview area
      /// is wiped once per frame.
      /// </summary>
      public void ApplyViewport(VDevice device)
      {
        device.Device.Viewport = vp;
        if (!cleared)
        {
          device.Device.Clear(ClearFlags.Stencil | ClearFlags.Target | ClearFlags.ZBuffer, 0, 1, 0);
          cleared = true;
        }
      }

      public bool IsRenderTargetRoot
      {
        get { return false; }
      }

      public bool Cleared
      {
        get { return cleared; }
        set { cleared = value; }
      }

      #region IAbsBaseExt

      public AbsNodeList DepWorld
      {
        get { return null; }
      }

      public AbsNodeList DepView
      {
        get { return null; }
      }

      public AbsNodeList DepProjection
      {
        get { return null; }
      }

      public AbsNodeList DepViewport
      {
        get { return null; }
      }

      public AbsNodeList DepRenderPass
      {
        get { return null; }
      }

      public AbsNodeList DepShader
      {
        get { return null; }
      }

      public AbsNodeList DepAlpha
      {
        get { return null; }
      }

      public AbsNodeList DepGesture
      {
        get { return null; }
      }

      public AbsNodeList DepBlocking
      {
        get { return null; }
      }

      public AbsNodeList DepRenderSetup
      {
        get { return null; }
      }

      public AbsNodeList DepCamera
      {
        get { return null; }
      }

      #endregion
    }

    #endregion

    #region Device Handling

    /// <summary>
    /// A lost device frees the quad and unhooks this handler, so overlayRectVB stays null until
    /// DeviceCreated is called again.
    /// </summary>
    private void device_DeviceLost(object sender, EventArgs e)
    {
      DeviceReset((VDevice)sender);
    }

    /// <summary>
    /// Removing a handler that was never added has no effect, which lets DeviceCreated call this
    /// first.
    /// </summary>
    public void DeviceReset(VDevice device)
    {
      DisposeResources(device);
      if (device != null)
      {
        device.DeviceLost -= new EventHandler(device_DeviceLost);
      }
    }

    /// <summary>
    /// Calling DeviceReset first keeps the loss handler from being added twice when DeviceCreated
    /// runs repeatedly on one device. device must not be null here.
    /// </summary>
    public void DeviceCreated(VDevice device)
    {
      DeviceReset(device);
      device.DeviceLost += new EventHandler(device_DeviceLost);
      CreateResources(device);
    }

    #endregion

    public void UpdateDeviceParameters(VDevice device)
    {
      // Must run before CreateResources, which reads viewport.Width and Height for the half-pixel
      // shift. The overlay takes the preview size with its origin at 0,0.
      viewport = device.BCPreviewViewport;
      viewportOverlay = new InternalViewport(viewport.Width, viewport.Height, 0, 0);
    }

    public void Render(VRenderer renderer, VDevice device, VRenderContext context, Texture renderTargetTexture)
    {
      // Each Setup records a state for Apply and is paired with a Restore at the end. Depth
      // testing and blending are switched off, so the quad simply overwrites the preview area. The
      // material is opaque white, because ~0 sets every ARGB bit.
      device.VRS.World.Setup(this);
      device.VRS.View.Setup(this);
      device.VRS.Projection.Setup(this);
      device.VRS.ZFunction.Setup(YesNo.No, YesNo.No);
      device.VRS.Material.Setup(1, VRelation.Relative, new Color4(~0));
      device.VRS.AlphaBlending.Setup(YesNo.No);
      device.VRS.AlphaFunction.Setup(YesNo.No);

      // In wireframe mode the fill is forced to solid, so the quad is still filled; the same flag
      // test guards the matching Restore.
      if ((renderer.RenderFlags & VRenderFlags.Wireframe) != 0)
      {
        device.VRS.RenderOptions.Setup(FillMode.Solid);
      }
      // Without UpdateDeviceParameters the overlay is null, and the quad draws into whatever
      // viewport is current.
      if (viewportOverlay != null)
      {
        viewportOverlay.Cleared = false;
        device.VRS.Viewport.Setup(viewportOverlay);
      }
      if (!renderer.ShowAlpha)
      {
        device.VRS.Texture.Setup(VTextureStage.Override, renderTargetTexture);
      }
      else
      {
        device.VRS.Texture.Setup(VTextureStage.Override, renderTargetTexture, VTS);
      }
      device.VRS.Apply();

      device.Device.SetStreamSource(0, overlayRectVB, 0, CustomVertex.PositionTextured.StrideSize);
      device.Device.VertexFormat = CustomVertex.PositionTextured.Format;
      device.Device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);

      device.VRS.Viewport.Restore();
      device.VRS.Texture.Restore();
      if ((renderer.RenderFlags & VRenderFlags.Wireframe) != 0)
      {
        device.VRS.RenderOptions.Restore();
      }

      device.VRS.World.Restore();
      device.VRS.View.Restore();
      device.VRS.Projection.Restore();
      device.VRS.ZFunction.Restore();
      device.VRS.Material.Restore();
      device.VRS.AlphaFunction.Restore();
      device.VRS.AlphaBlending.Restore();
    }

    public void CreateResources(VDevice device)
    {
      overlayRectVB = GenerateOverlayRect(device);

      // Shifts the projection window by half a pixel so that texel centres land on pixel centres
      // under Direct3D 9. For a 720-wide viewport the shift is 0.5/720, about 0.000694, so left is
      // about -0.499306 and right about 0.500694; Y is shifted the opposite way. A zero width or
      // height gives no shift on that axis.
      float left = -0.5f + (viewport.Width > 0 ? 0.5f / viewport.Width : 0);
      float right = +0.5f + (viewport.Width > 0 ? 0.5f / viewport.Width : 0);
      float bottom = -0.5f - (viewport.Height > 0 ? 0.5f / viewport.Height : 0);
      float top = +0.5f - (viewport.Height > 0 ? 0.5f / viewport.Height : 0);

      projM = Matrix.OrthoOffCenterRH(left, right, bottom, top, 1, 10000);
    }

    public void DisposeResources(VDevice device)
    {
      if (overlayRectVB != null) overlayRectVB.Dispose();

      overlayRectVB = null;
    }
  }
}
