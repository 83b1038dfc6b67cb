/*
 * Provides a scene component whose projection measures x and y in viewport pixels, with the origin
 * placed by alignment and offset and depth bounded by Near and Far. Its settings live in VInt32
 * and VSingle values of group A; a change to group A makes ValidateComponent2 invalidate the
 * node's projection and viewport. The nested ABS node then rebuilds its cached matrices in
 * Validate2, either copying the inherited projection and view while Inactive or building its own
 * through CreateProjection2D. Setup pushes that node as projection and view on the device, and
 * Restore pops them in reverse order.
 */
#pragma warning disable CA1001

using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using dVector = SlimDX.Vector3;
using dMatrix = SlimDX.Matrix;
using dBool = System.Boolean;
using dString = System.String;
using dReal = System.Single;

namespace Zalrafen.Basics
{
    [MetaData()]
    public class PixelSpace : VSingleLinkable, IManagedCategories
    {
        public enum ProjectionType
        {
            Perspective,
            Orthogonal
        }


        #region Storage

        /// <summary>
        /// Enum-typed settings are stored as integers and cast back by their properties; the
        /// constructor starts this one at 1.
        /// </summary>
        protected VInt32 _System;
        protected VInt32 _Projection;
        protected VInt32 _AlignX;
        protected VInt32 _AlignY;
        protected VInt32 _OffsetX;
        protected VInt32 _OffsetY;

        /// <summary>
        /// Read only by the orthographic branch of CreateProjection2D, where they tilt x and y in
        /// proportion to z.
        /// </summary>
        protected VSingle _ZShiftX;
        protected VSingle _ZShiftY;

        /// <summary>
        /// Depth range in the same units as x and y; Eye is read only by the perspective branch.
        /// </summary>
        protected VSingle _Near;
        protected VSingle _Far;
        protected VSingle _Eye;

        /// <summary>
        /// Every value below is created in group A, so an edit to any of them marks group A, which
        /// ValidateComponent2 reacts to.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A; } }

        #endregion

        public override dBool CanCollapseContent { get { return true; } }
        public PixelSpace(VSite site, dString name) : base(site, name)
        {
            _System = new VInt32(BGroup.A, this, 1);
            _Projection = new VInt32(BGroup.A, this, (int)ProjectionType.Perspective);
            _AlignX = new VInt32(BGroup.A, this, 0);
            _AlignY = new VInt32(BGroup.A, this, 0);
            _OffsetX = new VInt32(BGroup.A, this, 0);
            _OffsetY = new VInt32(BGroup.A, this, 0);

            _ZShiftX = new VSingle(BGroup.A, this, 0);
            _ZShiftY = new VSingle(BGroup.A, this, 0);
            _Near = new VSingle(BGroup.A, this, -1000);
            _Far = new VSingle(BGroup.A, this, 10000);
            // Eye starts at -1001, one unit in front of Near, which gives w = 1 at the near plane
            // in the left-handed perspective matrix.
            _Eye = new VSingle(BGroup.A, this, -1000-1);

            _AlignX.Favored = true;
            _AlignY.Favored = true;
        }

        #region Properties
        [VCategory("Coordinates")]
        [Sort(2)]
        [DefaultValue(VCoordinateSystem.LeftHanded)]
        public VCoordinateSystem System
        {
            get { return (VCoordinateSystem)_System.Value; }
            set { _System.SetValue((int)value); }
        }

        [VCategory("Coordinates")]
        [Sort(2)]
        [DefaultValue(ProjectionType.Perspective)]
        public ProjectionType Projection
        {
            get { return (ProjectionType)_Projection.Value; }
            set { _Projection.SetValue((int)value); }
        }

        #region Align
        [VCategory("Align")]
        [DefaultValue(VAlignmentX.Center)]
        [Sort(1)]
        public VAlignmentX AlignX
        {
            get { return (VAlignmentX)_AlignX.Value; }
            set { _AlignX.SetValue((int)value); }
        }

        [VCategory("Align")]
        [DefaultValue(VAlignmentY.Center)]
        [Sort(2)]
        public VAlignmentY AlignY
        {
            get { return (VAlignmentY)_AlignY.Value; }
            set { _AlignY.SetValue((int)value); }
        }
        
        [VCategory("Align")]
        [DefaultValue(0)]
        [Sort(3)]
        public Int32 OffsetX
        {
            get { return _OffsetX.Value; }
            set { _OffsetX.SetValue(value); }
        }
        
        [VCategory("Align")]
        [DefaultValue(0)]
        [Sort(4)]
        public Int32 OffsetY
        {
            get { return _OffsetY.Value; }
            set { _OffsetY.SetValue(value); }
        }
        #endregion

        #region Z-Shift
        [VCategory("ZShift")]
        [DefaultValue((float)0.0)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public Single ZShiftX
        {
            get { return _ZShiftX.Value; }
            set { _ZShiftX.SetValue((Single)value); }
        }

        [VCategory("ZShift")]
        [DefaultValue((float)0.0)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public Single ZShiftY
        {
            get { return _ZShiftY.Value; }
            set { _ZShiftY.SetValue((Single)value); }
        }
        #endregion

        #region Depth Range

        [VCategory("Depth Range")]
        [DefaultValue((float)-1000.0)]
        [Sort(2)]
        public Single Near
        {
            get { return _Near.Value; }
            set { _Near.SetValue((Single)value); }
        }

        [VCategory("Depth Range")]
        [DefaultValue((float)10000.0)]
        [Sort(3)]
        public Single Far
        {
            get { return _Far.Value; }
            set { _Far.SetValue((Single)value); }
        }

        [VCategory("Depth Range")]
        [DefaultValue((float)-1000.0-1)]
        [Sort(1)]
        public Single Eye
        {
            get { return _Eye.Value; }
            set { _Eye.SetValue((Single)value); }
        }
        #endregion
        #endregion

        #region Serialization methods
        /// <summary>
        /// The base data is written first, then version 3 and the eleven values in a fixed order;
        /// Deserialize must read them back in exactly this order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(3);
            serializer.Write(_System);
            serializer.Write(_Projection);
            serializer.Write(_AlignX);
            serializer.Write(_AlignY);
            serializer.Write(_ZShiftX);
            serializer.Write(_ZShiftY);
            serializer.Write(_Near);
            serializer.Write(_Far);
            serializer.Write(_Eye);
            serializer.Write(_OffsetX);
            serializer.Write(_OffsetY);
        }
        /// <summary>
        /// Replaces the values built by the constructor with the deserialized objects; a stream
        /// holding another type at any position fails at the matching cast.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(3);
            _System = (VInt32)deserializer.ReadObject();
            _Projection = (VInt32)deserializer.ReadObject();
            _AlignX = (VInt32)deserializer.ReadObject();
            _AlignY = (VInt32)deserializer.ReadObject();
            _ZShiftX = (VSingle)deserializer.ReadObject();
            _ZShiftY = (VSingle)deserializer.ReadObject();
            _Near = (VSingle)deserializer.ReadObject();
            _Far = (VSingle)deserializer.ReadObject();
            _Eye = (VSingle)deserializer.ReadObject();
            _OffsetX = (VInt32)deserializer.ReadObject();
            _OffsetY = (VInt32)deserializer.ReadObject();
        }
        #endregion

        #region Validation
        /// <summary>
        /// Group A holds every setting of this class, so any edit forces the node to rebuild both
        /// its projection and its viewport-dependent state.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if((groups & BGroup.A) != 0)
            {
                // absNodes is null until a node exists, and then there is nothing to invalidate.
                if(absNodes!=null)
                {
                    absNodes.Invalidate(AbsGroup.Projection);
                    absNodes.Invalidate(AbsGroup.Viewport);
                }
            }

            return groups;
        }
        #endregion

        #region Create pixel space
        /// <summary>
        /// The node is an ABS bound to this component, so it reads the current settings on each
        /// rebuild.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }
        #endregion

        #region Setup perspective

        #region Setup Class
        /// <summary>
        /// Caches the projection, view matrix, view direction and view position built in Validate2,
        /// and serves them through IAbsProjection and IAbsView.
        /// </summary>
        class ABS : AbsNode, IAbsProjection, IAbsViewport, IAbsView
        {
            PixelSpace pxSpace;
            SlimDX.Matrix proj;
            SlimDX.Matrix view;
            SlimDX.Vector3 viewDir;
            SlimDX.Vector3 viewPos;
            
            public ABS(PixelSpace pxSpace) : base(pxSpace)
            {
                this.pxSpace = pxSpace;
                // View starts as identity so ViewMatrix is usable before the first Validate2; proj
                // stays an all-zero struct until then.
                view = SlimDX.Matrix.Identity;
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Rebuilds only when not manually blocked and the InactiveViewport group is
                // invalid.
                if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveViewport) != 0)
                {
                    if (Inactive)
                    {
                        // An inactive node copies the inherited projection and view unchanged.
                        proj = Projection.GetProjectionMatrix(device, RenderSetupManipulator.Default);
                        view = View.ViewMatrix;
                        viewDir = View.ViewDirection;
                        viewPos = View.ViewPosition;
                    }
                    else
                    {
                        // An active node uses an identity view at the origin, looking along +Z, or
                        // along -Z for a left-handed system.
                        proj = CreateProjection2D(device);
                        view = dMatrix.Identity;
                        viewPos = dVector.Zero;
                        viewDir = dVector.UnitZ;
                        if (pxSpace.System == VCoordinateSystem.LeftHanded)
                            viewDir.Z = -1;
                    }

                    // Invalidating all three lets nodes that read this one pick up the new
                    // matrices.
                    InvalidateViewport();
                    InvalidateProjection();
                    InvalidateView();
                }
            }

            /// <summary>
            /// Chooses the viewport size, turns alignment and offset into left, right, bottom and
            /// top, then builds a perspective or orthographic matrix from them.
            /// </summary>
            SlimDX.Matrix CreateProjection2D(VDevice device)
            {
                var fullViewport = Viewport.GetViewport(device, false);
                var curViewport = MachineManager.LocalInternal[pxSpace.Site.PipeIndexPositive].GetClusterViewport(fullViewport);
                var vpOrigin = device.RenderSetupClusterViewport;

                // In distributed cluster mode the size starts from the device's cluster viewport
                // and is scaled by current over base size; for a base width of 3840 and a current
                // width of 1920, scX is 2 and the width is halved.
                if (MachineManager.LocalInternal[pxSpace.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.ClusterDistributed)
                {
                    fullViewport = vpOrigin;

                    // if we have differences between cluster viewport and base viewport width, we need to scale the viewport width to match the base viewport width
                    if (curViewport.Width != device.RenderSetupBaseViewport.Width || curViewport.Height != device.RenderSetupBaseViewport.Height)
                    {
                        var scX = (float)device.RenderSetupBaseViewport.Width / (float)curViewport.Width;
                        var scY = (float)device.RenderSetupBaseViewport.Height / (float)curViewport.Height;

                        if (curViewport.Width != device.RenderSetupBaseViewport.Width)
                            fullViewport.Width = (int)(fullViewport.Width / scX);
                        if (curViewport.Height != device.RenderSetupBaseViewport.Height)
                            fullViewport.Height = (int)(fullViewport.Height / scY);
                    }
                }
                else
                {
                    // Other modes use the cluster viewport as it is.
                    fullViewport = curViewport;
                }
                
                dReal left = 0, right = 0, top = 0, bottom = 0, near = pxSpace._Near.Value, far = pxSpace._Far.Value;

                // Center splits the width with integer division, so 1920 gives -960 to 960, and an
                // odd 1921 also gives -960 to 960.
                switch (pxSpace.AlignX)
                {
                    case VAlignmentX.Left:
                        left = 0;
                        right = fullViewport.Width + 0;
                        break;

                    case VAlignmentX.Center:
                        left = -(fullViewport.Width / 2) + 0;
                        right = (fullViewport.Width / 2) + 0;
                        break;

                    case VAlignmentX.Right:
                        left = -fullViewport.Width + 0;
                        right = 0;
                        break;
                }

                // With Bottom, y runs from 0 upward; with Top, y runs from 0 down to -Height, so
                // visible points have negative y.
                switch (pxSpace.AlignY)
                {
                    case VAlignmentY.Bottom:
                        bottom = -0;
                        top = fullViewport.Height - 0;
                        break;

                    case VAlignmentY.Center:
                        bottom = -(fullViewport.Height / 2) - 0;
                        top = (fullViewport.Height / 2) - 0;
                        break;

                    case VAlignmentY.Top:
                        bottom = -fullViewport.Height - 0;
                        top = -0;
                        break;
                }

                var offsetX = pxSpace.OffsetX;
                var offsetY = pxSpace.OffsetY;

                // Offsets are subtracted from the bounds, so OffsetX = 100 with Left alignment
                // gives -100 to Width-100 and moves the origin 100 pixels right.
                left -= offsetX;
                right -= offsetX;
                top -= offsetY;
                bottom -= offsetY;
                
                var mat = SlimDX.Matrix.Identity;

                // The perspective matrix is built by hand so that the plane z = 0 stays
                // pixel-exact while depth maps from Near to Far.
                if (pxSpace.Projection == ProjectionType.Perspective)
                {
                    var eye = pxSpace._Eye.Value;
                    mat = SlimDX.Matrix.Identity;
                    if (pxSpace.System == VCoordinateSystem.LeftHanded)
                    {
                        // Worked example with defaults (eye -1001, near -1000, far 10000), Center
                        // and width W: M11 = 2002/W, and at z = 0 w = 1001, so x = W/2 maps to 1;
                        // at z = near depth is 0 with w = 1, and at z = far depth is 1.
                        mat.M11 = (-2 * eye / (right - left));
                        mat.M22 = (-2 * eye / (top - bottom));
                        mat.M31 = (-(right + left) / (right - left));
                        mat.M32 = (-(top + bottom) / (top - bottom));
                        mat.M33 = ((far - eye) / (far - near));
                        mat.M34 = (1);
                        mat.M41 = ((right + left) / (right - left) * eye);
                        mat.M42 = ((top + bottom) / (top - bottom) * eye);
                        mat.M43 = (-near * (far - eye) / (far - near));
                        mat.M44 = (-eye);
                    }
                    else
                    {
                        // The right-handed branch negates eye, near and far so the same settings
                        // apply with z pointing the other way, and uses M34 = -1.
                        eye = -eye;
                        near = -near;
                        far = -far;

                        mat.M11 = (2 * eye / (right - left));
                        mat.M22 = (2 * eye / (top - bottom));
                        mat.M31 = ((right + left) / (right - left));
                        mat.M32 = ((top + bottom) / (top - bottom));
                        mat.M33 = ((eye - far) / (far - near));
                        mat.M34 = (-1);
                        mat.M41 = ((right + left) / (right - left) * -eye);
                        mat.M42 = ((top + bottom) / (top - bottom) * -eye);
                        mat.M43 = (-near * (eye - far) / (far - near));
                        mat.M44 = (eye);
                    }
                }
                else
                {
                    // Orthographic projections use SlimDX's off-centre builders on the same pixel
                    // bounds.
                    if (pxSpace.System == VCoordinateSystem.LeftHanded)
                        mat = SlimDX.Matrix.OrthoOffCenterLH(left, right, bottom, top, near, far);
                    else
                        mat = SlimDX.Matrix.OrthoOffCenterRH(left, right, bottom, top, near, far);

                    var zShiftX = pxSpace._ZShiftX.Value;
                    var zShiftY = pxSpace._ZShiftY.Value;
                    // The shift overwrites M31 and M32, so a point moves zShift pixels per unit of
                    // z; zShiftX 0.5 at z = 100 moves it 50 pixels.
                    if (zShiftX != 0 || zShiftY != 0)
                    {
                        mat.M31 = zShiftX / fullViewport.Width * 2;
                        mat.M32 = zShiftY / fullViewport.Height * 2;
                    }
                }

                return mat;
            }

            /// <summary>
            /// Installs this node as both projection and view; Restore undoes them in reverse
            /// order.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.Projection.Setup(this);
                device.VRS.View.Setup(this);
                return true;
            }
            /// <summary>
            /// Bounding boxes and the edit overlay are drawn before the pop, so they still use the
            /// pixel-space transforms.
            /// </summary>
            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != 0)
                    device.RenderAbsBoundingBoxes(device, this);
                if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0)
                    device.RenderSceneEditingOverlay(this);

                device.VRS.View.Restore();
                device.VRS.Projection.Restore();
            }

            /// <summary>
            /// Ignores currentFlags and always claims projection, viewport and view.
            /// </summary>
            public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.None)
            {
                return RenderSetupManipulator.Projection | RenderSetupManipulator.Viewport | RenderSetupManipulator.View;
            }

            #region IAbsViewport Members
            /// <summary>
            /// Viewport members pass through to the inherited viewport; this node does not change
            /// it.
            /// </summary>
            public Viewport RootViewport { get { return base.Viewport.RootViewport; } }
            public Viewport ViewportD3D { get { return base.Viewport.ViewportD3D; } }
            public Viewport GetViewport(VDevice device, bool inClusterSpace = false) { return base.Viewport.GetViewport(device, inClusterSpace); }
            public void ApplyViewport(VDevice device) { base.Viewport.ApplyViewport(device); }
            public dBool Cleared { get { return base.Viewport.Cleared; } set { base.Viewport.Cleared = value; } }
            public Kernel.Layers.LayoutEngine Layoutengine { get { return Viewport.Layoutengine; } }
            #endregion

            #region IAbsView Members
            /// <summary>
            /// Returns the values cached by Validate2; ViewOrigin is always identity.
            /// </summary>
            public dMatrix ViewMatrix { get { return view; } }
            public dMatrix ViewOrigin { get { return SlimDX.Matrix.Identity; } }
            public dVector ViewDirection { get { return viewDir; } }
            public dVector ViewPosition { get { return viewPos; } }
            public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup) { device.SetTransformRef(TransformState.View, allowedSetup, ref view); }
            #endregion

            #region IAbsProjection Members
            /// <summary>
            /// Passes this node's own flags rather than allowedSetup; with no device it returns the
            /// cached matrix unchanged.
            /// </summary>
            dMatrix IAbsProjection.GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
            {
                if (device != null)
                    return device.GetTransform(proj, TransformState.Projection, RenderSetupFlags(), viewport);
                else
                    return proj;
            }
            /// <summary>
            /// Also applies this node's own flags and ignores allowedSetup.
            /// </summary>
            void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup) { device.SetTransformRef(TransformState.Projection, RenderSetupFlags(), ref proj); }
            #endregion
        }
        #endregion

        #endregion

        #region IManagedCategories Members
        
        bool IManagedCategories.CanSort { get { return true; } }
        
        [Localizable(false)]
        string[] IManagedCategories.GetSortedCats()
        {
            // Lists the VCategory names used on the properties, in display order.
            return new[] { "Coordinates", "Align", "ZShift", "Depth Range" };
        }
        
        string[] IManagedCategories.GetDefaultCollapsed()
        {
            // Returns null rather than an array of category names.
            return null;
        }

        #endregion
    }
}
