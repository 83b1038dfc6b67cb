/*
 * Supplies a fixed viewport, view and projection for drawing overlays in screen pixels over the
 * scene. Setup copies the device's render viewport and builds an orthographic projection from it.
 * It then registers the object with the device render state as viewport, view and projection
 * source, sets depth, fill and blend states, and applies them. Restore undoes those states, so
 * each Setup needs a matching Restore. The view matrix is static and shared by all instances.
 * ApplyViewport clears depth only until Cleared is set back to false, and every Dep list is null.
 */
using SlimDX;
using SlimDX.Direct3D9;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Tools
{
    /// <summary>
    /// A fixed screen-space view for overlays, with pixel coordinates and y running down as
    /// negative values.
    /// </summary>
    public class HeadUpDisplay : Sys.IAbsView, Sys.IAbsViewport, Sys.IAbsProjection
    {
        /// <summary>
        /// Reset through Cleared so that the first ApplyViewport in a pass clears the depth buffer.
        /// </summary>
        new protected bool VP_Cleared = false;

        /// <summary>
        /// Identity until Setup runs, so ProjectionMatrix read before Setup is identity.
        /// </summary>
        protected SlimDX.Matrix projection = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
        /// <summary>
        /// Setup copies only X, Y, Width and Height, so MinZ and MaxZ keep this struct's defaults,
        /// and ViewportD3D passes those on.
        /// </summary>
        protected SlimDX.Direct3D9.Viewport viewport = new SlimDX.Direct3D9.Viewport();
        private Zalrafen.Kernel.Layers.LayoutEngine layoutEngine = new Zalrafen.Kernel.Layers.LayoutEngine();

        protected static SlimDX.Vector3 viewD = new SlimDX.Vector3(0, 0, 1.0f); // direction
        /// <summary>
        /// With the eye at z -30 and the near and far planes at 1 and 10000 from Setup, geometry at
        /// z 0 lies at view depth 30, well inside the range.
        /// </summary>
        protected static SlimDX.Vector3 viewP = new SlimDX.Vector3(0, 0, -30.0f); // position
        /// <summary>
        /// Static initializers run in text order, so viewP must stay above this line; otherwise
        /// LookAtLH would see a zero eye equal to its target.
        /// </summary>
        protected static SlimDX.Matrix view =
            SlimDX.Matrix.LookAtLH(viewP, new SlimDX.Vector3(0, 0, 0),
            Vector3Ex.Y);

        #region CTor, Setup and Restore
        public HeadUpDisplay()
        {
        }

        public void Setup(VDevice device)
        {
            // Only the size and offset are used; the projection below is built from Width and
            // Height.
            SlimDX.Direct3D9.Viewport vp = device.RealRenderViewport;
            viewport.Width = vp.Width;
            viewport.Height = vp.Height;
            viewport.X = vp.X;
            viewport.Y = vp.Y;

            // The origin is at the top-left; visible y goes from 0 down to -Height.
            projection = SlimDX.Matrix.OrthoOffCenterLH(0, vp.Width, -vp.Height, 0, 1.0f, 10000);

            // The projection and viewport must be filled before these calls register this object
            // as their source.
            device.VRS.Viewport.Setup(this);
            device.VRS.View.Setup(this);
            device.VRS.Projection.Setup(this);
            // Depth test and depth write are off so the overlay always draws over the scene.
            device.VRS.ZFunction.Setup(YesNo.No, YesNo.No);
            device.VRS.RenderOptions.Setup(FillMode.Solid);
            // Color blends as src*alpha + dst*(1-alpha); at alpha 0.25 the overlay gives 25% and
            // the scene 75%. Destination alpha becomes dst*(1-srcAlpha), e.g. 1 becomes 0.75.
            device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.Yes, Zalrafen.Kernel.Engine.BlendArgument.SrcAlpha, Zalrafen.Kernel.Engine.BlendArgument.InvSrcAlpha, Zalrafen.Kernel.Engine.BlendOperation.Add, Zalrafen.Kernel.Engine.BlendArgument.Zero, Zalrafen.Kernel.Engine.BlendArgument.InvSrcAlpha, Zalrafen.Kernel.Engine.BlendOperation.Add);
            // Pushes all states set above to the device at once.
            device.VRS.Apply();
        }

        /// <summary>
        /// Restores each state set in Setup; keep the two lists matching.
        /// </summary>
        public void Restore(VDevice device)
        {
            device.VRS.Viewport.Restore();
            device.VRS.View.Restore();
            device.VRS.Projection.Restore();
            device.VRS.ZFunction.Restore();
            device.VRS.RenderOptions.Restore();
            device.VRS.AlphaBlending.Restore();
        }
        #endregion

        #region Projection and Viewport
        public SlimDX.Matrix ProjectionMatrix
        {
            get { return projection; }
        }

        public void ApplyProjection(VDevice device)
        {
            // Sets the D3D transform directly; the overload taking allowedSetup goes through
            // VDevice instead.
            device.Device.SetTransformRef(TransformState.Projection, ref projection);
        }

        public SlimDX.Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Zalrafen.Kernel.Engine.Viewport? viewport = null)
        {
            // With a null device the stored matrix is returned unchanged; otherwise
            // VDevice.GetTransform gets allowedSetup and the optional viewport.
            return device != null ? device.GetTransform(projection, Zalrafen.Kernel.Engine.TransformState.Projection, allowedSetup, viewport) : projection;
        }

        public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
        {
            device.SetTransformRef(Zalrafen.Kernel.Engine.TransformState.Projection, allowedSetup, ref projection);
        }

        public Zalrafen.Kernel.Engine.Viewport ViewportD3D
        {
            // Builds a new Engine viewport on each read, carrying over MinZ and MaxZ.
            get { return new Zalrafen.Kernel.Engine.Viewport(viewport.X, viewport.Y, viewport.Width, viewport.Height) { MinZ = viewport.MinZ, MaxZ = viewport.MaxZ }; }
        }

        /// <summary>
        /// The overlay is its own root: it covers the render viewport.
        /// </summary>
        public Zalrafen.Kernel.Engine.Viewport RootViewport
        {
            get { return ViewportD3D; }
        }

        public SlimDX.Direct3D9.Viewport GetViewport(VDevice device)
        {
            // The device argument is ignored; every device gets the same viewport.
            return viewport;
        }

        public Zalrafen.Kernel.Engine.Viewport GetViewport(VDevice device, bool inClusterSpace = false)
        {
            // Neither argument changes the result; inClusterSpace is ignored.
            return ViewportD3D;
        }

        public Zalrafen.Kernel.Layers.LayoutEngine Layoutengine
        {
            get { return layoutEngine; }
        }

        public void ApplyViewport(VDevice device)
        {
            // The viewport is set on every call, even after the depth clear has been done.
            device.Device.Viewport = viewport;
            // The clear uses the ZBuffer flag with depth 1.0, the far value, so the overlay starts
            // with empty depth.
            if (!VP_Cleared)
            {
                // Clears depth once until Cleared is reset.
                device.Device.Clear(ClearFlags.ZBuffer, 0, 1.0f, 0);
                VP_Cleared = true;
            }
        }
        #endregion

        #region IsRenderTargetRoot & Cleared
        public bool IsRenderTargetRoot
        {
            get { return false; }
        }

        public bool Cleared
        {
            get
            {
                return VP_Cleared;
            }
            set
            {
                VP_Cleared = value;
            }
        }
        #endregion

        #region View (Matrix, Position and Direction)
        public SlimDX.Matrix ViewMatrix
        {
            // Static, so every instance returns the same matrix.
            get { return view; }
        }

        public SlimDX.Vector3 ViewDirection
        {
            get { return viewD; }
        }

        public SlimDX.Vector3 ViewPosition
        {
            get { return viewP; }
        }

        public void ApplyView(VDevice device)
        {
            // Direct device path; the overload at ApplyView with allowedSetup routes through
            // VDevice.
            device.Device.SetTransformRef(TransformState.View, ref view);
        }

        /// <summary>
        /// The fixed view has no origin of its own.
        /// </summary>
        public SlimDX.Matrix ViewOrigin
        {
            get { return SlimDX.Matrix.Identity; }
        }

        public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
        {
            device.SetTransformRef(Zalrafen.Kernel.Engine.TransformState.View, allowedSetup, ref view);
        }
        #endregion

        #region AbsNodeList
        /// <summary>
        /// All eleven Dep properties here return null rather than an empty list.
        /// </summary>
        public AbsNodeList DepBlocking
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepWorld
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepView
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepProjection
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepViewport
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepRenderPass
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepShader
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepAlpha
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepGesture
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepRenderSetup
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepCamera
        {
            get
            {
                return null;
            }
        }
        #endregion
    }
}
