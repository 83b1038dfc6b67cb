/*
 * Defines a scene node that carves a sub-rectangle out of its parent viewport from percentage
 * position and size, and can clear colour, depth and stencil inside it. Each editable value sits
 * in a wrapper field that is serialized in a fixed order. ValidateComponent2 clamps those values
 * into cached edges and clear settings on the node. The nested ABS node turns the cached
 * percentages into a pixel rectangle against its parent viewport and writes it back to the
 * read-only Viewport outputs. While rendering, it sets the device viewport, clears at most once
 * per pass, and afterwards puts back the device's earlier viewport state.
 */
using System;
using Microsoft.DirectX.Direct3D;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;
using System.Drawing.Design;
using System.Drawing;



namespace Zalrafen.Basics {
    [VToolBoxItem("Relative ViewPort", "", "Icons.Viewport.png", "Zalrafen.Nodes.Design")]
    [Category("World")]
    [ClassIcon("Icons.Viewport.png", "Zalrafen.Nodes.Design")]
    [Sort(30)]
    public class RelativeViewPort : VSingleLinkable, IManagedCategories, IBBSumBlocker {

        /// <summary>
        /// Relative is 0 and is the default; the getter of Relation below maps every other stored
        /// integer to Absolute.
        /// </summary>
        public enum ViewPortRelation {
            [DisplayName("Relative to previous Viewport")]
            Relative = 0,
            [DisplayName("Absolute to Screen")]
            Absolute = 1
        };



        #region Input Groups
        protected override BGroup InputGroups {
            get {
                return BGroup.Size | BGroup.Misc | BGroup.Render;
            }
        }
        #endregion
        
        #region Properties
        [Browsable(false)]
        [Category("Relation")]
        [DefaultValue(ViewPortRelation.Relative)]
        public ViewPortRelation Relation {
            // The stored integer is compared only against 0, so a stored value such as 5 still
            // reads back as Absolute.
            get {return (_Relation.Value == (int)ViewPortRelation.Relative ? ViewPortRelation.Relative : ViewPortRelation.Absolute); }
            set {_Relation.SetValue((int)value); }
        }
        [Category("Position")]
        [VBindable]
        [DefaultValue(0F)]
        [MinMax(0F, 100F)]
        [Percentage]
        public float X {
            get {return _X.Value; }
            set {_X.SetValue(value); }
        }
        [Category("Position")]
        [VBindable(VBindableSupport.Set|VBindableSupport.Get)]
        [DefaultValue(0F)]
        [MinMax(0F, 100F)]
        [Percentage]
        public float Y {
            get {return _Y.Value; }
            set {_Y.SetValue(value); }
        }
        [Category("Size")]
        [Sort(1)]
        [VBindable(VBindableSupport.Set|VBindableSupport.Get)]
        [DefaultValue(100F)]
        [MinMax(0F, 100F)]
        [Percentage]
        public float Width {
            get {return _Width.Value; }
            set {_Width.SetValue(value); }
        }
        [Category("Size")]
        [Sort(2)]
        [VBindable]
        [DefaultValue(100F)]
        [MinMax(0F, 100F)]
        [Percentage]
        public float Height {
            get {return _Height.Value; }
            set {_Height.SetValue(value); }
        }

        [Category("Depth")]
        [VBindable]
        [DefaultValue(0F)]
        [MinMax(0F, 1F, 0.01F)]
        [Browsable(false)]
        public float MinZ {
            get { return _MinZ.Value; }
            set { _MinZ.SetValue(value); }
        }
        [Category("Depth")]
        [VBindable]
        [DefaultValue(1F)]
        [MinMax(0F, 1F, 0.01F)]
        [Browsable(false)]
        public float MaxZ {
            get { return _MaxZ.Value; }
            set { _MaxZ.SetValue(value); }
        }

        [Category("Background")]
        [Sort(1)]
        [DefaultValue(true)]
        public bool ClearColor {
            get { return _ClearColor.Value; }
            set { _ClearColor.SetValue(value); }
        }
        [Category("Background")]
        [Sort(3)]
        [WithAlpha(false)]
        [DefaultValue(typeof(Color), "Black")]
        public Color Color {
            get { return _Color.Value; }
            set { _Color.SetValue(value); }
        }

        /// <summary>
        /// Holds a percentage from 0 to 100; ValidateComponent2 scales it to the 0–255 alpha of the
        /// clear colour.
        /// </summary>
        protected VSingle _AlphaValue;
        [Category("Background")]
        [Sort(2)]
        [DefaultValue(100F)]
        [MinMax(0F, 100F, 1F)]
        [Percentage]
        [Visual(VisualFlag.Main|VisualFlag.AltAltAlpha|VisualFlag.AltAlpha|VisualFlag.Alpha|VisualFlag.First|VisualFlag.OnDemand|VisualFlag.Shadow|VisualFlag.Picking)]
        public float AlphaValue {
            get { return _AlphaValue.Value; }
            set { _AlphaValue.SetValue(value); }
        }

        [Category("ZBuffer")]
        [DefaultValue(true)]
        public bool ClearZ {
            get { return _ClearZ.Value; }
            set { _ClearZ.SetValue(value); }
        }
        [Category("ZBuffer")]
        [VBindable]
        [DefaultValue(1F)]
        [MinMax(0F, 1F, 0.01F)]
        public float ZValue {
            get { return _ZValue.Value; }
            set { _ZValue.SetValue(value); }
        }

        [Category("Stencil")]
        [DefaultValue(true)]
        public bool ClearStencil {
            get { return _ClearStencil.Value; }
            set { _ClearStencil.SetValue(value); }
        }
        [Category("Stencil")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Stencil {
            get {return _Stencil.Value; }
            set {_Stencil.SetValue(value); }
        }


        /// <summary>
        /// The four Viewport outputs have only getters here; ABS.Validate2 writes them after
        /// computing the pixel rectangle.
        /// </summary>
        [Category("Viewport")]
        [VBindable(VBindableSupport.Get)]
        [Sort(1)]
        public int ViewportX {
            get {return _ViewportX.Value; }
        }
        [Category("Viewport")]
        [VBindable(VBindableSupport.Get)]
        [Sort(2)]
        public int ViewportY {
            get {return _ViewportY.Value; }
        }
        [Category("Viewport")]
        [VBindable(VBindableSupport.Get)]
        [Sort(3)]
        public int ViewportWidth {
            get {return _ViewportWidth.Value; }
        }
        [Category("Viewport")]
        [VBindable(VBindableSupport.Get)]
        [Sort(4)]
        public int ViewportHeight {
            get {return _ViewportHeight.Value; }
        }
        #endregion

        #region Fields
        VInt32 _Relation;

        VSingle _X;
        VSingle _Y;
        VSingle _Width;
        VSingle _Height;
        VSingle _MinZ;
        VSingle _MaxZ;
        VBoolean _ClearColor;
        VColor _Color;
        VBoolean _ClearZ;
        VSingle _ZValue;
        VBoolean _ClearStencil;
        VInt32 _Stencil;

        VInt32 _ViewportX;
        VInt32 _ViewportY;
        VInt32 _ViewportWidth;
        VInt32 _ViewportHeight;
        #endregion

        /// <summary>
        /// The write order must match Deserialize exactly, because the reader casts each object by
        /// position; the version written here, 3, decides which optional fields Deserialize
        /// expects.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);
            serializer.WriteVersion(3);

            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Width);
            serializer.Write(_Height);
            serializer.Write(_MinZ);
            serializer.Write(_MaxZ);
            serializer.Write(_Relation);

            serializer.Write(_ClearColor);
            serializer.Write(_Color);

            serializer.Write(_ClearZ);
            serializer.Write(_ZValue);

            serializer.Write(_ClearStencil);
            serializer.Write(_Stencil);
            serializer.Write(_AlphaValue);

            serializer.Write(_ViewportX);
            serializer.Write(_ViewportY);
            serializer.Write(_ViewportWidth);
            serializer.Write(_ViewportHeight);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);

            // The stream's version decides which trailing fields are present: below 2 there is no
            // alpha, and below 3 there are no viewport outputs.
            short ver = deserializer.ReadVersion(3);

            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
            _Width = (VSingle)deserializer.ReadObject();
            _Height = (VSingle)deserializer.ReadObject();
            _MinZ = (VSingle)deserializer.ReadObject();
            _MaxZ = (VSingle)deserializer.ReadObject();
            _Relation = (VInt32)deserializer.ReadObject();

            _ClearColor = (VBoolean)deserializer.ReadObject();
            _Color = (VColor)deserializer.ReadObject();

            _ClearZ = (VBoolean)deserializer.ReadObject();
            _ZValue = (VSingle)deserializer.ReadObject();

            _ClearStencil = (VBoolean)deserializer.ReadObject();
            _Stencil = (VInt32)deserializer.ReadObject();

            // Streams older than version 2 carry no alpha value, so a fresh one is created at 100
            // percent, which gives a fully opaque clear colour.
            _AlphaValue = (ver >= 2) ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.Misc, this, 100F);

            // Version 3 streams carry the four output integers; older streams get new zeroed
            // outputs in the Output group, and the next validation of ABS fills them in.
            if (ver >= 3) {
                _ViewportX = (VInt32)deserializer.ReadObject();
                _ViewportY = (VInt32)deserializer.ReadObject();
                _ViewportWidth = (VInt32)deserializer.ReadObject();
                _ViewportHeight = (VInt32)deserializer.ReadObject();
            } else {
                _ViewportX = new VInt32(BGroup.Output, this, 0);
                _ViewportY = new VInt32(BGroup.Output, this, 0);
                _ViewportWidth = new VInt32(BGroup.Output, this, 0);
                _ViewportHeight = new VInt32(BGroup.Output, this, 0);
            }
        }

        /// <summary>
        /// Recomputes the cached state for each changed group and passes the group mask back; a
        /// Render change also adds Output to it.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {

            if ((groups & BGroup.Size) != 0) {
                // Each percentage is clamped to 0–100 before use, so out-of-range bound values
                // cannot push edges outside the parent.
                x1 = _X.Value; x1 = (x1 < 0 ? 0 : (x1 > 100 ? 100 : x1));
                y1 = _Y.Value; y1 = (y1 < 0 ? 0 : (y1 > 100 ? 100 : y1));

                w = _Width.Value; w = (w < 0 ? 0 : (w > 100 ? 100 : w));
                h = _Height.Value; h = (h < 0 ? 0 : (h > 100 ? 100 : h));

                // The right and bottom edges are stored as percentages and capped at 100. For
                // example, X = 80 and Width = 50 give x2 = 130, which is capped to 100, so only 20
                // percent is covered.
                x2 = x1 + w;
                y2 = y1 + h;

                if (x2 > 100)
                    x2 = 100;
                if (y2 > 100)
                    y2 = 100;

                AbsGroup ag = AbsGroup.Viewport;
                bool block = false;
                // The int cast truncates, so any width or height below 1 percent, such as 0.5,
                // counts as empty and marks the node as blocking.
                if ((int)(w) <= 0 || (int)(h) <= 0)
                    block = true;
                // The Blocker group is added only when the blocking state flips, so the absolute
                // node re-evaluates blocking only on a real change.
                if (block != blocking)
                    ag |= AbsGroup.Blocker;
                blocking = block;

                if (absNodes != null)
                    absNodes.Invalidate(ag);
            }

            if ((groups & BGroup.Misc) != 0) {
                // Clear flags are rebuilt from scratch on each Misc change, so a switch that has
                // been turned off drops its flag.
                cf = 0;
                if (_ClearColor.Value) {
                    cf |= ClearFlags.Target;
                    Color cc = _Color.Value;

                    // Maps the percentage to a byte: 50 × 2.55 is about 127.5 and truncates to
                    // 127; the result is clamped to 0–255 in case the bound value goes out of
                    // range.
                    int a = (int)(_AlphaValue.Value * 2.55f);
                    if (a < 0)
                        a = 0;
                    else if (a > 255)
                        a = 255;

                    // FromArgb(a, cc) keeps the colour's RGB and replaces its alpha, and the
                    // result is stored as a packed ARGB integer for Device.Clear.
                    c = Color.FromArgb(a, cc).ToArgb();
                }
                if (_ClearZ.Value) {
                    cf |= ClearFlags.ZBuffer;
                    z = _ZValue.Value;
                    if (z < 0)
                        z = 0;
                    else if (z > 1)
                        z = 1;
                }
                if (_ClearStencil.Value) {
                    cf |= ClearFlags.Stencil;
                    s = _Stencil.Value;
                    if (s < 0)
                        s = 0;
                    else if (s > 255)
                        s = 255;
                }

                // Clear settings are read by ABS while applying the viewport, so the absolute node
                // is told to revalidate its Viewport group.
                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.Viewport);
            }

            // A Render change, which ABS raises when its pixel rectangle changes, also marks
            // Output so the Viewport output values get propagated.
            if ((groups & BGroup.Render) != 0)
                groups |= BGroup.Output;

            return groups;
        }

        protected override AbsNodeBase CreateAbsNode() {
            return new ABS(this);
        }

        Viewport vp;

        /// <summary>
        /// Clamped percentages written by the Size step of ValidateComponent2 and read by
        /// ABS.Validate2 to compute pixel edges.
        /// </summary>
        float x1, y1, x2, y2, w, h;

        ClearFlags cf;
        int c;
        float z;
        int s;

        /// <summary>
        /// True while width or height truncates to zero; ABS exposes it through AutoBlocked.
        /// </summary>
        bool blocking;

        /// <summary>
        /// Absolute render-tree node for a RelativeViewPort; it computes the device viewport and
        /// applies and restores it around rendering the children.
        /// </summary>
        class ABS : AbsNode, IAbsViewport, IAbsAlpha {

            RelativeViewPort relViewport;

            /// <summary>
            /// Pixel rectangle in device coordinates that Validate2 computes; ApplyViewport and
            /// Setup hand it to the device.
            /// </summary>
            Viewport viewport;

            public ABS(RelativeViewPort owner) : base(true) {
                this.relViewport = owner;
            }

            #region IAbsViewport Members
            /// <summary>
            /// When inactive, the parent viewport is used in place of this one. Otherwise the
            /// parent is settled first and then this rectangle is set and cleared.
            /// </summary>
            void IAbsViewport.ApplyViewport(VDevice device) {
                if (this.Inactive) {
                    Viewport.ApplyViewport(device);
                    return;
                }

                if (this.Viewport != null) {
                    // If the parent has not cleared yet and has the same D3D rectangle, it is only
                    // marked cleared, because this node sets and clears that identical area next.
                    if (!Viewport.Cleared && Viewport.ViewportD3D.Equals(viewport))
                        Viewport.Cleared = true;
                    else
                        Viewport.ApplyViewport(device);
                }

                // An empty rectangle is never sent to the device; for blocked nodes this skips
                // both the viewport and the clear.
                if (viewport.Width > 0 && viewport.Height > 0) {
                    device.Device.Viewport = viewport;

                    // VP_Cleared limits the clear to once per Setup, even if ApplyViewport runs
                    // again while the children render.
                    if (relViewport.cf != ClearFlags.None && !VP_Cleared) {
                        device.Device.Clear(relViewport.cf, relViewport.c, relViewport.z, relViewport.s);
                        VP_Cleared = true;
                    }
                }
            }

            Viewport IAbsViewport.GetViewport(VDevice device) {
                return viewport;
            }

            Viewport IAbsViewport.ViewportD3D {
                get { return viewport; }
            }

            bool IAbsViewport.IsRenderTargetRoot {
                get { return false; }
            }

            /// <summary>
            /// Reset in Setup and set after the first clear; Restore also sets it in blocker passes
            /// so that reapplying the viewport does not clear.
            /// </summary>
            bool VP_Cleared = false;
            bool IAbsViewport.Cleared {
                // An inactive node forwards the flag to its parent viewport, since that is the
                // viewport actually in use.
                get { return Inactive ? Viewport.Cleared : VP_Cleared; }
                set { if (Inactive) Viewport.Cleared = value; else VP_Cleared = value; }
            }
            #endregion

            public override void Validate(VRenderer renderer, VDevice device) {
                // A change of parent or blocking state can change the effective alpha, so alpha is
                // invalidated before the base validation runs.
                if ((InvalidGroups & (AbsGroup.Parent | AbsGroup.Blocker)) != 0)
                    InvalidateAlpha();
                base.Validate(renderer, device);
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool ManualBlocked) {

                // Recomputes only when this node's Viewport group or its parent changed, and never
                // while the node is manually blocked.
                if (!ManualBlocked && (InvalidGroups & (AbsGroup.Viewport | AbsGroup.Parent)) != 0) {

                    if (Inactive) {
                        viewport = Viewport.ViewportD3D;

                    } else {

                        // Left and right edges are both scaled from percentages and then
                        // truncated. For a parent of 800×600 at the origin with x1 = 25, y1 = 10,
                        // x2 = 75 and y2 = 60, this gives x = 200, y = 60, x2 = 600 and y2 = 360,
                        // so the size is 400×300. Neighbours that share a percentage edge get the
                        // same pixel edge.
                        Viewport vp = Viewport.GetViewport(device);

                        int x = (int)((relViewport.x1 / 100) * vp.Width) + vp.X;
                        int y = (int)((relViewport.y1 / 100) * vp.Height) + vp.Y;
                        int x2 = (int)((relViewport.x2 / 100) * vp.Width) + vp.X;
                        int y2 = (int)((relViewport.y2 / 100) * vp.Height) + vp.Y;

                        int tw = (int)(x2 - x);
                        int th = (int)(y2 - y);
                        int tx = (int)x;
                        int ty = (int)y;

                        viewport.X = tx;
                        viewport.Y = ty;
                        viewport.Width = tw;
                        viewport.Height = th;

                        // The depth range comes from the parent; the MinZ and MaxZ properties of
                        // the owner are not used here.
                        viewport.MinZ = vp.MinZ;
                        viewport.MaxZ = vp.MaxZ;

                        bool c = false;
                        // The call comes before || so that all four SetValue calls always run, and
                        // c becomes true if any of them returns true.
                        c = relViewport._ViewportX.SetValue(tx) || c;
                        c = relViewport._ViewportY.SetValue(ty) || c;
                        c = relViewport._ViewportWidth.SetValue(tw) || c;
                        c = relViewport._ViewportHeight.SetValue(th) || c;
                        // The Render invalidation on the owner makes ValidateComponent2 add
                        // Output, which propagates the new output values.
                        if (c)
                            relViewport.Invalidate(BGroup.Render);
                    }

                    // Child nodes that depend on this viewport are told it changed.
                    InvalidateViewport();
                }
            }

            /// <summary>
            /// Device state saved in Setup and put back in Restore; Setup and Restore must run in
            /// pairs for nested viewports to unwind correctly.
            /// </summary>
            bool saveNestedViewport;
            Viewport saveResultViewport;
            /// <summary>
            /// Marks the device as nested inside this viewport and publishes this rectangle as the
            /// result viewport before applying it through the render-state stack.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context) {
                saveNestedViewport = device.IsViewportNested;
                saveResultViewport = device.ResultViewport;
                device.IsViewportNested = true;
                device.ResultViewport = viewport;

                // The reset lets ApplyViewport clear once in this pass.
                VP_Cleared = false;
                device.VRS.Viewport.Setup(this);
                device.VRS.Viewport.Apply(false);

                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context) {

                // In blocker passes this node's viewport is reapplied without clearing, so that
                // its bounding boxes are drawn in the right area.
                if ((renderer.RenderFlags & VRenderFlag.Blocker) != 0) {
                    VP_Cleared = true;
                    device.VRS.Viewport.Apply(false);
                    device.RenderAbsBoundingBoxes(renderer, this);
                }
                // The render-state stack is popped before the saved device fields are written
                // back, which undoes Setup in reverse order.
                device.VRS.Viewport.Restore();

                device.ResultViewport = saveResultViewport;
                device.IsViewportNested = saveNestedViewport;
            }

            #region Blocking
            /// <summary>
            /// Reads the blocking state that ValidateComponent2 works out from the truncated width
            /// and height.
            /// </summary>
            public bool AutoBlocked {
                get {
                    return this.relViewport.blocking;
                }
            }
            #endregion

            #region IAbsAlpha Members
            /// <summary>
            /// Both IAbsAlpha members pass straight through to the node's Alpha object.
            /// </summary>
            public VRelation Relation {
                get {
                    return this.Alpha.Relation;
                }
            }

            public float AlphaValue {
                get {
                    return this.Alpha.AlphaValue;
                }
            }
            #endregion
        }

        #region IManagedCategories Member
        /// <summary>
        /// Tells the property grid to use the category order that GetSortedCats returns.
        /// </summary>
        bool IManagedCategories.CanSort {
            get { return true; }
        }

        /// <summary>
        /// Property grid category order; categories not in this list are left to the grid's own
        /// sorting.
        /// </summary>
        string[] IManagedCategories.GetSortedCats() {
            return new string[] {
				"Relation",
                "Size",
                "Position",
                "Background",
                "Depth",
                "Stencil",
                "ZBuffer",
                "State",
            };
        }

        /// <summary>
        /// These categories start collapsed, so the rarely edited relation and depth settings stay
        /// hidden.
        /// </summary>
        string[] IManagedCategories.GetDefaultCollapsed() {
            return new string[] {
                "Relation",
                "Depth",
            };
        }
        #endregion
    }

}
