/*
 * Draws a pointing ray for a VR touch controller during rendering. The component holds which
 * controller to follow (ControlID), which touch groups it answers to, and a DrawTouch property
 * group that picks a cylinder or a billboard strip. When group A properties change,
 * ValidateComponent2 copies them into plain fields, and the render node ABS reads those fields in
 * Setup. Setup finds the controller through the machine manager of the current pipe and checks its
 * touch method and group mask. It then creates a geometry handle on first use and hands it to the
 * chosen shape, which builds triangles along +z out to the touch range and draws them through
 * DrawShape.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;

namespace Zalrafen.Basics
{
    [MetaData] public class DrawTouchRay : VSingleLinkable, IDoNotOptimize
    {
        #region -  properties  -

        #region - ControlID -
        /// <summary>
        /// Index of the controller to follow, limited to 0..1023 in the editor; the render node
        /// reads it through controllerID.
        /// </summary>
        protected VInt32 _ControlID;
        [SortAttribute(10, 1), VCategory("Control"), DefaultValue(0), MinMax(0, 1023)]
        public int ControlID
        {
            get { return _ControlID.Value; }
            set { _ControlID.SetValue(value); }
        }
        /// <summary>
        /// Plain copy of ControlID, taken in ValidateComponent2 when group A is flagged; ABS reads
        /// this field, not the property.
        /// </summary>
        public int controllerID;
        #endregion

        #region - TouchGroups -
        protected VInt32 _TouchGroups;
        [SortAttribute(11, 1), VCategory("Control"), DefaultValue(TouchGroup.Default)]
        public TouchGroup TouchGroups
        {
            get { return ((TouchGroup)(_TouchGroups.Value)); }
            set { _TouchGroups.SetValue((int)value); }
        }
        /// <summary>
        /// Plain copy of TouchGroups, used in Setup as a bit mask against the controller's
        /// configured group.
        /// </summary>
        public TouchGroup touchGroups;
        #endregion

        #region - DrawTouch -
        /// <summary>
        /// The selected shape; Setup draws only when its plain copy in drawTouch is non-null and
        /// enabled.
        /// </summary>
        protected VGroupProperty<PgDrawTouch> _DrawTouch;
        [SortAttribute(21, 2), VCategory("DrawTouch"), VBindable(VBindableSupport.None), PropertyGroupOptionAttribute("off", typeof(PgDrawTouchCylinder), typeof(PgDrawTouchBillboard))]
        public virtual PgDrawTouch DrawTouch
        {
            get { return _DrawTouch.Value; }
            set { _DrawTouch.SetValue(value); }
        }
        public PgDrawTouch drawTouch;
        #endregion

        #endregion

        public DrawTouchRay(VSite site, string name) 
            : base(site, name)
        {
            // All three properties belong to group A, so a change to any of them reaches
            // ValidateComponent2 with BGroup.A set and refreshes the plain copies.
            _ControlID = new VInt32(BGroup.A, this, 0);
            _TouchGroups = new VInt32(BGroup.A, this, 1);
            _DrawTouch = new VGroupProperty<PgDrawTouch>(this, BGroup.A);
            // A new component starts with the cylinder shape selected.
            _DrawTouch.SelectPreset<PgDrawTouchCylinder>(null);
        }

        protected override BGroup InputGroups { get { return BGroup.A | BGroup.PG; } }

        public override bool CanCollapseContent { get { return true; } }

        [MetaData]
        public abstract class PgDrawTouch : DeferrablePropertyGroup
        {
            public PgDrawTouch(IGroupProperty groupProperty, PropertyGroupPreset preset) 
                : base(groupProperty, preset) { }

            protected override void CreateMembers()
            {
                base.CreateMembers();
            }
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                // The version is written after the base data, and Deserialize reads it back at the
                // same point; subclasses write their own version after this one.
                serializer.WriteVersion(1);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                deserializer.ReadVersion(1);
            }

            /// <summary>
            /// Builds the shape for one controller and draws it; config.range gives the ray's
            /// length and origin is the controller's pose matrix.
            /// </summary>
            internal abstract void Draw(GeometryHandle handle, ref VrTouchConfig config, ref Matrix44A origin, GfxState gfxstate, AbsNode absnode);

            /// <summary>
            /// Loads the triangles of a ray shape (made in the controller's space, the ray along +z)
            /// into the handle and draws them placed by the controller's pose.
            /// </summary>
            protected static unsafe void DrawShape(GeometryHandle handle, VertexP[] vertices, ushort[] indices, ref Matrix44A origin, GfxState gfxstate)
            {
                // The buffer is refilled on every call with the exact vertex and index counts;
                // 16-bit indices cap the vertex count at 65536, and the cylinder's 64-segment
                // maximum needs only 130.
                var para = new GeometryPara
                {
                    UpdatePattern = BufferUpdatePattern.Dynamic,
                    Topology = Topology.TriangleList,
                    VertexFormat = VertexFormat.VertexP3,
                    IndexFormat = IndexFormat.Short,
                    VertexCount = vertices.Length,
                    IndexCount = indices.Length,
                };
                VertexP* pv;
                ushort* pi;
                // BeginLoad sets pv and pi to write pointers sized by para; both arrays are copied
                // through them before EndLoad.
                handle.BeginLoad(ref para, (void**)&pv, (void**)&pi);
                for (int n = 0; n < vertices.Length; n++) pv[n] = vertices[n];
                for (int n = 0; n < indices.Length; n++) pi[n] = indices[n];
                handle.EndLoad();

                // The model-to-world matrix is saved and multiplied after origin so the shape
                // follows the controller's pose. It is pushed with Set, then written back after
                // the draw so later drawing sees it unchanged.
                Matrix44A store = gfxstate.MtxMs2Ws;
                gfxstate.MtxMs2Ws = Matrix44A.Mul(ref origin, ref store);
                gfxstate.Set();
                handle.Draw(VertexFormat.VertexP3, -1, 0f);
                gfxstate.MtxMs2Ws = store;
            }
        }
        /// <summary>
        /// Render node for the component; it owns one geometry handle, created lazily in Setup and
        /// released when the Resource runlevel exits or by the finalizer.
        /// </summary>
        private class ABS : AbsNode, IRunlevel
        {
            public ABS(DrawTouchRay root) : base(root) { this.root = root; }
            /// <summary>
            /// Releases the handle when the node is collected, if it is still valid.
            /// </summary>
            ~ABS() { if (touchGeometry.IsValid) { EngineApi.DestroyGeometry(touchGeometry); } }
            private DrawTouchRay root;
            private GeometryHandle touchGeometry;
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (root.drawTouch != null && root.drawTouch.IsEnabled)
                {
                    // Reads the plain copies made in ValidateComponent2; the machine manager is
                    // picked by the render context's pipe index.
                    var idx = root.controllerID;
                    var mm = MachineManager.LocalInternal[context.PipeIndex];
                    var tm = mm.vrTouchManager;

                    if (tm != null)
                    {
                        var vrTouch = tm.GetControllerForID(idx);
                        if (vrTouch != null)
                        {
                            var config = vrTouch.config;

                            // Only these three touch methods get a ray. Any other method, a
                            // missing touch manager or an unknown controller ID skips drawing, and
                            // Setup still returns true.
                            if (config.method == TouchMethodEnum.vrDirect ||
                                config.method == TouchMethodEnum.vrShared ||
                                config.method == TouchMethodEnum.vrController
                                )
                            {
                                // Bit mask test: a controller group 0b0110 and touchGroups 0b0010
                                // share a bit, so the ray is drawn; touchGroups 0b0001 would not
                                // be.
                                if((config.group & root.touchGroups) != 0)
                                {
                                    // The handle is created on the first draw, and the node
                                    // registers for runlevels at that moment so OnExit can destroy
                                    // it. After that, Setup sees Null again and both creates and
                                    // registers anew.
                                    if (touchGeometry.IsNull)
                                    {
                                        touchGeometry = EngineApi.CreateGeometry();
                                        Runlevels.Register(this);
                                    }
                                    device.VRS.Apply();
                                    Matrix44? store = null;
                                    // When the config carries a ray matrix, it is multiplied after
                                    // the current model-to-world matrix for this draw only; store
                                    // keeps the old matrix so it can be put back.
                                    if (vrTouch.config.rayMatrix.HasValue)
                                    {
                                        store = device.GfxState.MtxMs2Ws;
                                        var rayMatrix = vrTouch.config.rayMatrix.Value;
                                        var rayTransform = new Matrix44(ref rayMatrix);
                                        var current = device.GfxState.MtxMs2Ws;
                                        device.GfxState.MtxMs2Ws = Matrix44.Mul(ref current, ref rayTransform);
                                    }
                                    // Inside DrawShape the controller pose is multiplied in front
                                    // of the matrix set here.
                                    root.drawTouch.Draw(touchGeometry, ref config, ref vrTouch.info.matrix, device.GfxState, this);

                                    if(store.HasValue)
                                    {
                                        device.GfxState.MtxMs2Ws = store.Value;
                                    }
                                }
                            }
                        }
                    }
                }
                return true; 
            }
            /// <summary>
            /// Nothing to undo here, because Setup restores the matrix itself.
            /// </summary>
            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context) { }

            void IRunlevel.OnInit(Runlevel level){}

            /// <summary>
            /// Destroys the geometry when the Resource runlevel exits and leaves the handle Null,
            /// so the next Setup recreates it.
            /// </summary>
            bool IRunlevel.OnExit(Runlevel level)
            {
                EngineApi.DestroyGeometry(touchGeometry);
                touchGeometry = GeometryHandle.Null;
                return true;
            }

            Runlevel IRunlevel.Filter { get { return Runlevel.Resource; } }
            RunlevelPriority IRunlevel.Priority { get { return RunlevelPriority.Normal; } }
        }
        protected override AbsNodeBase CreateAbsNode() { return new ABS(this); }


 
        /// <summary>
        /// After version 1 the fields go in the order ControlID, TouchGroups, DrawTouch;
        /// Deserialize reads them in the same order, so any change must be mirrored there.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_ControlID);
            serializer.Write(_TouchGroups);
            serializer.Write(_DrawTouch);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var series = deserializer.ReadVersion(1);
            // Replaces the property objects made by the constructor with the deserialized ones.
            _ControlID = (VInt32)deserializer.ReadObject();
            _TouchGroups = (VInt32)deserializer.ReadObject();
            _DrawTouch = (VGroupProperty<PgDrawTouch>)deserializer.ReadObject();
        }

        /// <summary>
        /// Refreshes the plain copies only when group A is flagged; groups is returned unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if((groups & BGroup.A) != 0)
            {
                this.controllerID = this.ControlID;
                this.touchGroups = this.TouchGroups;
                this.drawTouch = this.DrawTouch;
            }
            return groups;
        }

        Matrix useMatrix = MatrixEx.Identity;
        #region IDoNotOptimize Members

        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        } 

        #endregion

        /// <summary>
        /// Cylinder shape; its four properties are in group A and are copied to plain fields in
        /// Validate.
        /// </summary>
        [MetaData]
        public class PgDrawTouchCylinder : PgDrawTouch
        {
            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            #region - Segments -
            
            

            protected VInt32 _Segments;
            [SortAttribute(21, 2), VCategory("Cylinder"), DefaultValue(16), MinMax(2, 64)]
            public int Segments
            {
                get { return _Segments.Value; }
                set { _Segments.SetValue(value); }
            }
            int segments;

            
            #endregion

            #region - Diameter -
            
            

            protected VSingle _Diameter;
            [SortAttribute(22, 2), VCategory("Cylinder"), DefaultValue(0.02f), MinMax(0f, float.PositiveInfinity, 0.001f)]
            public float Diameter
            {
                get { return _Diameter.Value; }
                set { _Diameter.SetValue(value); }
            }
            /// <summary>
            /// Half of Diameter, set in Validate; Draw uses it as the ring radius.
            /// </summary>
            float radius;
            
            #endregion

            #region - DrawBody -
            
            

            protected VBoolean _DrawBody;
            [SortAttribute(23, 2), VCategory("Cylinder"), DefaultValue(true)]
            public bool DrawBody
            {
                get { return _DrawBody.Value; }
                set { _DrawBody.SetValue(value); }
            }
            bool drawBody;
            
            #endregion

            #region - DrawCaps -
            
            

            protected VBoolean _DrawCaps;
            [SortAttribute(24, 2), VCategory("Cylinder"), DefaultValue(true)]
            public bool DrawCaps
            {
                get { return _DrawCaps.Value; }
                set { _DrawCaps.SetValue(value); }
            }
            bool drawCaps;
            
            #endregion

            public PgDrawTouchCylinder(IGroupProperty groupProperty, PropertyGroupPreset preset) 
                : base(groupProperty, preset) { }

            protected override void CreateMembers()
            {
                base.CreateMembers();
                // The initial values match the DefaultValue attributes: 16 segments, diameter
                // 0.02, body and caps on.
                _Segments = new VInt32(BGroup.A, Component, 16);
                _Diameter = new VSingle(BGroup.A, Component, 0.02f);
                _DrawBody = new VBoolean(BGroup.A, Component, true);
                _DrawCaps = new VBoolean(BGroup.A, Component, true);
            }
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);
                serializer.Write(_Segments);
                serializer.Write(_Diameter);
                serializer.Write(_DrawBody);
                serializer.Write(_DrawCaps);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                var series = deserializer.ReadVersion(1);
                _Segments = (VInt32)deserializer.ReadObject();
                _Diameter = (VSingle)deserializer.ReadObject();
                _DrawBody = (VBoolean)deserializer.ReadObject();
                _DrawCaps = (VBoolean)deserializer.ReadObject();
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                // Only a change in group A refreshes the copies, and BGroup.pg is then added to
                // the groups passed back.
                if ((groups).HasFlag(BGroup.A))
                {
                    this.segments = this.Segments;
                    // The default diameter of 0.02 gives a radius of 0.01.
                    this.radius = this.Diameter * 0.5f;
                    this.drawBody = this.DrawBody;
                    this.drawCaps = this.DrawCaps;

                    groups |= BGroup.pg;
                }
            }

            /// <summary>
            /// A cylinder of the set segments and radius along the ray, as long as the touch's range:
            /// its body (a ring at each end) and its two caps, as chosen.
            /// </summary>
            internal override void Draw(GeometryHandle handle, ref VrTouchConfig config, ref Matrix44A origin, GfxState gfxstate, AbsNode absnode)
            {
                int s = segments;
                // Fewer than two segments, or neither body nor caps, draws nothing and leaves the
                // geometry as it was last loaded.
                if (s < 2 || !(drawBody || drawCaps)) return;
                // Vertices 0..s-1 form the ring at z=0 and s..2s-1 the ring at z=range; 2s and
                // 2s+1 are the centres of the near and far caps. For s=16 that is 34 vertices.
                var v = new VertexP[2 * s + 2];
                var idx = new System.Collections.Generic.List<ushort>();
                for (int n = 0; n < s; n++)
                {
                    // The angle step is 2π/s; for s=4 the ring points are (r,0), (0,r), (-r,0),
                    // (0,-r).
                    float a = n * 2f * (float)System.Math.PI / s;
                    float x = (float)System.Math.Cos(a) * radius, y = (float)System.Math.Sin(a) * radius;
                    v[n] = new VertexP(x, y, 0);
                    v[s + n] = new VertexP(x, y, config.range);
                    // m wraps to 0 after the last segment, which closes the ring.
                    int m = (n + 1) % s;
                    // Each side quad becomes two triangles: (n, m, far n) and (m, far m, far n).
                    if (drawBody)
                        idx.AddRange(new[] { (ushort)n, (ushort)m, (ushort)(s + n), (ushort)m, (ushort)(s + m), (ushort)(s + n) });
                    // Each cap gets one triangle per segment, fanned from its centre. The near cap
                    // lists m before n and the far cap n before m, so the caps are wound in
                    // opposite directions. With both body and caps on, s=16 gives 192 indices.
                    if (drawCaps)
                        idx.AddRange(new[] { (ushort)(2 * s), (ushort)m, (ushort)n, (ushort)(2 * s + 1), (ushort)(s + n), (ushort)(s + m) });
                }
                v[2 * s] = new VertexP(0, 0, 0);
                v[2 * s + 1] = new VertexP(0, 0, config.range);
                DrawShape(handle, v, idx.ToArray(), ref origin, gfxstate);
            }

            internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };
        }
        [MetaData]
        public class PgDrawTouchBillboard : PgDrawTouch
        {
            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            /// <summary>
            /// Sets where the strip's width lies: ScreenAligned turns it toward the camera, while X
            /// and Y keep it on that axis of the controller's space.
            /// </summary>
            public enum AxisEnum
            { 
                ScreenAligned,
                X,
                Y,
            }

            #region - Diameter -
            
            

            protected VSingle _Diameter;
            [SortAttribute(22, 2), VCategory("Billboard"), DefaultValue(0.02f), MinMax(0f, float.PositiveInfinity, 0.001f)]
            public float Diameter
            {
                get { return _Diameter.Value; }
                set { _Diameter.SetValue(value); }
            }
            float radius;
            
            #endregion

            #region - Axis -
            
            

            protected VInt32 _Axis;
            [SortAttribute(22, 2), VCategory("Billboard"), DefaultValue(0.02f), MinMax(0f, float.PositiveInfinity, 0.001f)]
            public AxisEnum Axis
            {
                get { return (AxisEnum)_Axis.Value; }
                set { _Axis.SetValue((int)value); }
            }
            AxisEnum axis;
            
            #endregion

            public PgDrawTouchBillboard(IGroupProperty groupProperty, PropertyGroupPreset preset) 
                : base(groupProperty, preset) { }

            protected override void CreateMembers()
            {
                base.CreateMembers();
                _Diameter = new VSingle(BGroup.A, Component, 0.02f);
                // Axis starts at 1, which is AxisEnum.X.
                _Axis = new VInt32(BGroup.A, Component, 1);
            }
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                // Version 2 writes Axis after Diameter; Deserialize reads Axis only for version 2
                // or later.
                serializer.WriteVersion(2);
                serializer.Write(_Diameter);
                serializer.Write(_Axis);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                var series = deserializer.ReadVersion(2);
                _Diameter = (VSingle)deserializer.ReadObject();
                if(series >= 2)
                {
                    _Axis = (VInt32)deserializer.ReadObject();
                }
                else
                {
                    // Data written with version 1 carries no Axis, so it gets the same initial
                    // value 1 (X) as a new group.
                    _Axis = new VInt32(BGroup.A, Component, 1);
                }
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if ((groups).HasFlag(BGroup.A))
                {
                    this.radius = this.Diameter * 0.5f;
                    this.axis = this.Axis;

                    groups |= BGroup.pg;
                }
            }

            /// <summary>
            /// A strip of the set width along the ray, as long as the touch's range: flat in the
            /// controller's x or y axis, or turned about the ray to face the camera.
            /// </summary>
            internal override void Draw(GeometryHandle handle, ref VrTouchConfig config, ref Matrix44A origin, GfxState gfxstate, AbsNode absnode)
            {
                // Half-width vector: along y for AxisEnum.Y, otherwise along x, which is also the
                // fallback for ScreenAligned.
                float sx = axis == AxisEnum.Y ? 0 : radius, sy = axis == AxisEnum.Y ? radius : 0;
                if (axis == AxisEnum.ScreenAligned)
                {
                    // The camera's position in the controller's space: the side runs across the
                    // direction from the ray to the camera.
                    Matrix44A ms2ws = gfxstate.MtxMs2Ws, ws2cs = gfxstate.MtxWs2Cs;
                    // The product of origin, model-to-world and world-to-camera maps controller
                    // space to camera space, so the translation row l of its inverse is the camera
                    // position in controller space.
                    Matrix44A toWorld = Matrix44A.Mul(ref origin, ref ms2ws);
                    Matrix44A toCamera = Matrix44A.Mul(ref toWorld, ref ws2cs);
                    Vector41 eye = toCamera.Invert().l;
                    float l = (float)System.Math.Sqrt(eye.x * eye.x + eye.y * eye.y);
                    // The side is the eye's (x, y) turned by 90° and scaled to radius, so the
                    // strip faces the camera while staying on the ray. For eye (3, 4) and radius
                    // 0.01: l=5, sx=-0.008, sy=0.006. With the camera on the ray axis, l is 0 and
                    // the x fallback stays.
                    if (l > 0) { sx = -eye.y / l * radius; sy = eye.x / l * radius; }
                }
                // Four corners, two at each end of the ray, make two triangles that share the edge
                // between corners 1 and 2.
                var v = new[] { new VertexP(-sx, -sy, 0), new VertexP(sx, sy, 0), new VertexP(-sx, -sy, config.range), new VertexP(sx, sy, config.range) };
                DrawShape(handle, v, new ushort[] { 0, 1, 2, 1, 3, 2 }, ref origin, gfxstate);
            }

            internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };
       }

    }
}
