/*
 * Scene-graph mesh node that draws a surface shaped by a grid of 2D control points, with
 * tessellation, softedge and ramp settings held in a VShapeData that is loaded and saved by the
 * node's name through VRemoteShaping. The parameter fields are written and read in a versioned
 * stream, and OnDeserialization rebuilds the parameters or shape from what was read. BezierABS
 * supplies transforms to the renderer: in overlay mode a fixed identity world, a fixed view and an
 * orthographic projection sized to the viewport, otherwise the inherited ones. PreviousRenderMesh
 * and AfterRenderMesh push and then pop matching render states for wireframe or filled drawing. RG
 * builds or refills the Direct3D mesh described by a ParameterSet, reusing the old mesh's buffers
 * when they are large enough.
 */
using System;
using System.Windows.Forms;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Remoting;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Basics
{
    [VToolBoxItem("Shape Surface", "Shape*", "Icons.BezierSurface.png", "Zalrafen.Nodes.Design")]
    [ClassIcon("Icons.BezierSurface.png", "Zalrafen.Nodes.Design"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never), Sort(96), System.ComponentModel.Category("Geometry")]
    public partial class VBezierSurface : VMeshBase, IManagedCategories, IZalrafenShape, IValueGenerator
    {
        // DATA
        private const int MAX_TESS = 32;

        /// <summary>
        /// Alpha relation stored as the int of a VRelation (Self by default) and exposed through
        /// AlphaRelation; the BGroup passed to each parameter decides which invalidation Validate2
        /// runs when it changes.
        /// </summary>
        protected VInt32 _AlphaRelation;
        /// <summary>
        /// Blending mode stored as the int of AlphaBlendingMode; it is written last in the stream,
        /// so only version 4 streams carry it.
        /// </summary>
        private VInt32 _AlphaMode;
        /// <summary>
        /// Overlay parameter; as ManualPublic, a change invalidates view and projection in
        /// BezierABS.Validate2.
        /// </summary>
        protected VBoolean _Overlay;
        /// <summary>
        /// Wireframe parameter in the InputParameter group; OnDeserialization always sets it back
        /// to false.
        /// </summary>
        protected VBoolean _Wireframe;

        /// <summary>
        /// Texture-stage state used for filled drawing; both static states are built once in the
        /// static constructor.
        /// </summary>
        private static VTextureState TS;
        /// <summary>
        /// Texture-stage state used for wireframe drawing, taking colour and alpha from the diffuse
        /// vertex colour.
        /// </summary>
        private static VTextureState NoTexTS;

        /// <summary>
        /// Creates the four parameters, installs a default shape and then tries to replace it with
        /// the stored shape for this node's name.
        /// </summary>
        public VBezierSurface(VSite site, string name) : base(site, name)
        {
            _Wireframe = new VBoolean(BGroup.InputParameter, this, false);
            _AlphaRelation = new VInt32(BGroup.ManualLocal, this, (int) VRelation.Self);
            _Overlay = new VBoolean(BGroup.ManualPublic, this, true);
            _AlphaMode = new VInt32(BGroup.ManualLocal, this, (int)Zalrafen.Shader.AlphaBlendingMode.AlphaBlended);

            _Overlay.Favored = true;

            // Assigned to the field directly, not through the ShapeData setter;
            // GetDefaultShapeData fills controlPoints itself as a side effect.
            shapeData = GetDefaultShapeData();
            // If the name is empty or loading throws, the default shape from the previous line
            // stays in place.
            TryLoadSystemShape();
        }

        // old props, just here for back compat
        VInt32 _AlignX_Dummy;
        /// <summary>
        /// These dummy fields only receive the objects of pre-version-3 streams so the reader stays
        /// aligned; they are disposed in OnDeserialization.
        /// </summary>
        VInt32 _AlignY_Dummy;
        VInt32 _Texture_Dummy;
        VInt32 _Resolution_Dummy;
        /// <summary>
        /// Raw shape bytes read from version 3+ streams, held until OnDeserialization turns them
        /// into VShapeData.
        /// </summary>
        private byte[] _shapeData;

        /// <summary>
        /// The write order here must match the version 3+ branch of Deserialize: wireframe, alpha
        /// relation, overlay, shape bytes, then alpha mode.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Changing what is written needs a new value here and in Deserialize, plus a branch
            // for the older layout.
            const byte VERSION = 4;
            serializer.WriteVersion(VERSION);

            serializer.Write(_Wireframe);
            serializer.Write(_AlphaRelation);
            serializer.Write(_Overlay);

            serializer.Write(shapeData.ToBytes());
            serializer.Write(_AlphaMode);
        }

        protected override void Deserialize(IDeserializer deserializer,
            StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            const byte VERSION = 4;
            // ver is the version stored in the stream, which selects which fields follow.
            short ver = deserializer.ReadVersion(VERSION);

            // Streams older than version 3 hold four old VInt32 objects; from version 2 on they
            // also hold a grid of float pairs that is read and thrown away, e.g. sizes 4 and 3
            // skip 4*3*2 = 24 floats.
            if (ver < 3)
            {
                _AlignX_Dummy = (VInt32)deserializer.ReadObject();
                _AlignY_Dummy = (VInt32)deserializer.ReadObject();
                _Texture_Dummy = (VInt32)deserializer.ReadObject();
                _Resolution_Dummy = (VInt32)deserializer.ReadObject();

                if (ver >= 2)
                {
                    int dummy1 = deserializer.ReadInt32();
                    int dummy2 = deserializer.ReadInt32();
                    for (int i = 0; i < dummy1 * dummy2 * 2; i++) deserializer.ReadSingle();
                }

                // The old fields are left null in this branch, which OnDeserialization detects to
                // rebuild defaults.
                VLog.Warning("Shape Surface", "Due to a major change in the Shape Surface, the old Surface Data are Lost and have to be re-adjusted with the new Zalrafen Remote Shaping Tool");
            }
            else
            {
                _Wireframe = (VBoolean)deserializer.ReadObject();
                _AlphaRelation = (VInt32)deserializer.ReadObject();
                _Overlay = (VBoolean)deserializer.ReadObject();
                _shapeData = (byte[])deserializer.ReadObject();
            }

            // Streams before version 4 have no alpha mode, so the default AlphaBlended is created
            // instead of read.
            if (ver < 4)
                _AlphaMode = new VInt32(BGroup.ManualLocal, this, (int)Zalrafen.Shader.AlphaBlendingMode.AlphaBlended);
            else
                _AlphaMode = (VInt32)deserializer.ReadObject();
        }

        /// <summary>
        /// A null _Wireframe means an old stream was read, so all parameters and a default shape
        /// are rebuilt; note that overlay is rebuilt as false here, while the constructor uses
        /// true.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            if (_Wireframe == null)
            {
                _Wireframe = new VBoolean(BGroup.InputParameter, this, false);
                _AlphaRelation = new VInt32(BGroup.ManualLocal, this, (int) VRelation.Self);
                _Overlay = new VBoolean(BGroup.ManualPublic, this, false);
                _Overlay.Favored = true;
                (this as IZalrafenShape).ShapeData = GetDefaultShapeData();
            }
            else if (_shapeData != null)
                (this as IZalrafenShape).ShapeData = VShapeData.CreateFromBytes(_shapeData);

            // Runs after the stream shape is applied, so a shape stored under this name takes
            // precedence when it loads.
            TryLoadSystemShape();
            // Wireframe mode never survives a load; it always starts off.
            _Wireframe.SetValue(false);

            // The dummies are only set by pre-version-3 streams; the null-conditional calls skip
            // them otherwise.
            _AlignX_Dummy?.Dispose();
            _AlignY_Dummy?.Dispose();
            _Texture_Dummy?.Dispose();
            _Resolution_Dummy?.Dispose();

            // Base handling runs last, after all fields of this class are in place.
            base.OnDeserialization(sender);
        }

        /// <summary>
        /// The shape ID is the node name, so a rename loads the shape stored under the new name.
        /// </summary>
        protected override void OnNameChanged()
        {
            TryLoadSystemShape();
            base.OnNameChanged();
        }

        /// <summary>
        /// Any exception from loading is logged as a warning and swallowed, leaving the current
        /// shape data unchanged.
        /// </summary>
        private void TryLoadSystemShape()
        {
            try
            {
                (this as IZalrafenShape).LoadSystemShape();
            }
            catch (Exception e)
            {
                VLog.Warning("Shape Surface", string.Format("Error loading SystemShape {0}", Name), e);
            }
        }

        // ACCESSORS
        [System.ComponentModel.DefaultValue(VRelation.Self), System.ComponentModel.Category("Alpha")]
        public VRelation AlphaRelation { get { return (VRelation)_AlphaRelation.Value; } set { _AlphaRelation.SetValue((int)value); } }

        /// <summary>
        /// Sets the alpha blending mode for the bezier surface rendering.
        /// </summary>
        /// <remarks>
        /// AlphaBlended: Use alpha blending.
        /// Additive: Add up the colors of multiple images.
        /// Overwrite: Replace the background with the bezier surface, regardless of its alpha value.
        /// </remarks>
        [VBindable]
        [System.ComponentModel.Category("Alpha"), System.ComponentModel.DefaultValue(Zalrafen.Shader.AlphaBlendingMode.AlphaBlended)]
        public Zalrafen.Shader.AlphaBlendingMode AlphaMode { get { return (Zalrafen.Shader.AlphaBlendingMode) _AlphaMode.Value; } set { _AlphaMode.SetValue((int) value); } }

        /// <summary>
        /// Overlay is favoured in the constructor and switches BezierABS to its own fixed
        /// transforms.
        /// </summary>
        [System.ComponentModel.DefaultValue(true), System.ComponentModel.Category("Mode")]
        public bool Overlay { get { return _Overlay.Value; } set { _Overlay.SetValue(value); } }

        /// <summary>
        /// Only the getter is bindable; the value is also forced to false on every deserialization.
        /// </summary>
        [System.ComponentModel.Category("Mode")]
        [VBindable(VBindableSupport.Get), System.ComponentModel.DefaultValue(false)]
        public bool Wireframe { get { return _Wireframe.Value; } set { _Wireframe.SetValue(value); } }

       
        protected override VEdition Edition { get { return VEdition.Pro; } }
        /// <summary>
        /// Adds all parameter groups to the input groups, so parameter changes count as input
        /// changes.
        /// </summary>
        protected override BGroup InputGroups { get { return base.InputGroups | BGroup.AllParameter; } }

        /// <summary>
        /// Cached render settings; alphaRelative, alphaMode and overlay are what the render methods
        /// and BezierABS actually read, not the parameters directly.
        /// </summary>
        bool alphaRelative;
        Zalrafen.Shader.AlphaBlendingMode alphaMode;
        /// <summary>
        /// Passed as the parameter set to the resource manager in GetGeometryUnchecked, and it
        /// reaches RG.GenerateResource.
        /// </summary>
        ParameterSet ps;
        Vector2[] controlPoints;
        /// <summary>
        /// Cleared by the WireframeTest setter so the wireframe state is taken up again.
        /// </summary>
        bool wireFrameModeValid;
        /// <summary>
        /// Cleared by the ShapeData setter whenever the shape is replaced.
        /// </summary>
        bool meshValid;
        bool overlay;

        /// <summary>
        /// The render node is a BezierABS so this surface can supply its own transforms in overlay
        /// mode.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new BezierABS(this);
        }

        /// <summary>
        /// Implements world, view, projection and viewport; each member returns the fixed overlay
        /// value when overlay is set and otherwise forwards to the inherited member of the same
        /// name.
        /// </summary>
        class BezierABS : ABS, IAbsWorld, IAbsProjection, IAbsView, IAbsViewport
        {
            VBezierSurface bezierSurface;
            /// <summary>
            /// WORLD, VIEW and the view vectors are static and shared by all surfaces; PROJ is per
            /// instance because it depends on the viewport size.
            /// </summary>
            static Matrix WORLD = Matrix.Identity;
            Matrix PROJ;
            static Vector3 VIEWP = new Vector3(0, 0, 0);
            static Vector3 VIEWD = new Vector3(0, 0, 1);
            /// <summary>
            /// Right-handed view from the origin looking toward +Z with +Y up.
            /// </summary>
            static Matrix VIEW = Matrix.LookAtRH(VIEWP, VIEWD, new Vector3(0, 1, 0));

            public BezierABS(VBezierSurface bezierSurface)
                : base(bezierSurface)
            {
                this.bezierSurface = bezierSurface;
            }

            /// <summary>
            /// Turns invalid parameter groups into world, view, projection and viewport
            /// invalidations before base validation; nothing is done while manual input is blocked.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    if ((InvalidGroups & (BGroup.ManualLocal | BGroup.Input)) != 0)
                        InvalidateWorld();

                    if ((InvalidGroups & (BGroup.ManualPublic | BGroup.Input)) != 0)
                        InvalidateView();

                    if ((InvalidGroups & (BGroup.ManualPublic | BGroup.Input | BGroup.InputParameter)) != 0)
                        InvalidateProjection();

                    // PROJ is rebuilt only when ManualLocal is invalid together with ManualPublic,
                    // Input or InputGeometry.
                    if ((InvalidGroups & (BGroup.ManualPublic | BGroup.Input | BGroup.InputGeometry)) != 0 && (InvalidGroups & BGroup.ManualLocal) != 0)
                    {
                        // Modify the projection matrix by a half a pixel so mapped textures render perfectly!
                        var viewport = Viewport.GetViewport(device);
                        var w = (float)viewport.Width;
                        var h = (float)viewport.Height;

                        // The volume is one unit wide and tall around the origin, which matches
                        // the default control points in -0.5..0.5, and is moved by half a pixel;
                        // e.g. w = 800 gives l = -0.499375 and r = 0.500625, and h = 600 gives t =
                        // -0.500833 and b = 0.499167; a zero size skips the shift instead of
                        // dividing by zero.
                        var l = -0.5f + (w > 0 ? 0.5f / w : 0);
                        var r = 0.5f + (w > 0 ? 0.5f / w : 0);
                        var t = -0.5f - (h > 0 ? 0.5f / h : 0);
                        var b = 0.5f - (h > 0 ? 0.5f / h : 0);

                        // Near plane 1 and far plane 10000.
                        PROJ = Matrix.OrthoOffCenterRH(l, r, t, b, 1.0f, 10000.0f);
                        InvalidateProjection();
                        InvalidateViewport();
                    }
                }

                base.Validate2(renderer, device, manualBlocked);
            }

            /// <summary>
            /// In overlay mode pushes this node's world, view and projection, turns both z options
            /// off and sets an opaque white material (FromArgb(-1) is 0xFFFFFFFF) before base
            /// setup.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (bezierSurface.overlay)
                {
                    device.VRS.World.Setup(this);
                    device.VRS.View.Setup(this);
                    device.VRS.Projection.Setup(this);
                    device.VRS.ZFunction.Setup(YesNo.Off, YesNo.Off);
                    device.VRS.Material.Setup(1.0f, VRelation.Self, ColorValue.FromArgb(-1));
                }

                return base.Setup(renderer, device, context);
            }


            /// <summary>
            /// Pops the same five states Setup pushed, only in overlay mode; it reads overlay
            /// again, so that flag must not change between Setup and Restore.
            /// </summary>
            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (bezierSurface.overlay)
                {
                    device.VRS.World.Restore();
                    device.VRS.View.Restore();
                    device.VRS.Projection.Restore();
                    device.VRS.Material.Restore();
                    device.VRS.ZFunction.Restore();
                }

                base.Restore(renderer, device, context);
            }

            /// <summary>
            /// In overlay mode the identity world is written straight to the device transform.
            /// </summary>
            public void ApplyWorld(VDevice device)
            {
                if (bezierSurface.overlay)
                    device.Device.Transform.World = WORLD;
                else
                    World.ApplyWorld(device);
            }

            public Matrix WorldMatrix { get { if (bezierSurface.overlay) return WORLD; else return World.WorldMatrix; } }
            public Matrix ProjectionMatrix { get { if (bezierSurface.overlay)return PROJ; else return Projection.ProjectionMatrix; } }

            public void ApplyProjection(VDevice device)
            {
                if (bezierSurface.overlay)
                    device.Device.Transform.Projection = PROJ;
                else
                    Projection.ApplyProjection(device);
            }

            public Matrix ViewMatrix { get { if (bezierSurface.overlay) return VIEW; else return View.ViewMatrix; } }
            public Vector3 ViewPosition { get { return VIEWP; } }

            public void ApplyView(VDevice device)
            {
                if (bezierSurface.overlay)
                    device.Device.Transform.View = VIEW;
                else
                    View.ApplyView(device);
            }

            public Vector3 ViewDirection { get { return VIEWD; } }

            /// <summary>
            /// Viewport members always forward to the inherited viewport, with or without overlay.
            /// </summary>
            public void ApplyViewport(VDevice device)
            {
                Viewport.ApplyViewport(device);
            }

            public Microsoft.DirectX.Direct3D.Viewport GetViewport(VDevice device)
            {
                return Viewport.GetViewport(device);
            }

            public bool IsRenderTargetRoot
            {
                get { return Viewport.IsRenderTargetRoot; }
            }

            public bool Cleared
            {
                get { return Viewport.Cleared; }
                set { Viewport.Cleared = value; }
            }

            public Microsoft.DirectX.Direct3D.Viewport ViewportD3D
            {
                get { return Viewport.ViewportD3D; }
            }
        }

        /// <summary>
        /// Builds an ARGB white with the alpha in the top byte, e.g. relative alpha with
        /// CurrentAlpha 0.5 gives (int)127.5 = 127, so 0x7FFFFFFF; otherwise 255, so 0xFFFFFFFF,
        /// which is -1 as an int.
        /// </summary>
        protected override void PreviousRenderMesh(VDevice device, VRenderContext context)
        {
            int alpha = (alphaRelative ? (int)((device.VRS.Material.CurrentAlpha) * 255) : 255);
            alpha = (alpha << 24) | 0x00FFFFFF;

            // Wireframe draws only lines with the diffuse-only texture state and sets no blending.
            if (wireFrameMode)
            {
                device.VRS.RenderOptions.Setup(FillMode.WireFrame);
                device.VRS.Texture.Setup(VTextureStage.First, null, NoTexTS);
            }
            else
            {
                device.VRS.MaterialOptions.SetupDiffuseEmissiveSrc(ColorSource.Color1, ColorSource.Color1, alpha);
                device.VRS.Texture.Setup(VTextureStage.First, null, TS);

                // AlphaBlended uses SrcAlpha and InvSrcAlpha, Additive uses One and One, Overwrite
                // uses One and Zero with alpha testing off; any other value sets no blending
                // state.
                switch (alphaMode)
                {
                    case Zalrafen.Shader.AlphaBlendingMode.AlphaBlended:

                        device.VRS.AlphaBlending.Setup(YesNo.On, YesNo.Off, Blend.SourceAlpha, Blend.InvSourceAlpha, BlendOperation.Add,
                                                                            Blend.SourceAlpha, Blend.InvSourceAlpha, BlendOperation.Add);
                        break;

                    case Zalrafen.Shader.AlphaBlendingMode.Additive:

                        device.VRS.AlphaBlending.Setup(YesNo.On, YesNo.Off, Blend.One, Blend.One, BlendOperation.Add,
                                                                        Blend.One, Blend.One, BlendOperation.Add);
                        break;

                    case Zalrafen.Shader.AlphaBlendingMode.Overwrite:
                        device.VRS.AlphaFunction.Setup(YesNo.Off);
                        device.VRS.AlphaBlending.Setup(YesNo.On, YesNo.Off, Blend.One, Blend.Zero, BlendOperation.Add,
                                                                        Blend.One, Blend.Zero, BlendOperation.Add);
                        break;
                }
            }
        }

        /// <summary>
        /// Must pop exactly what PreviousRenderMesh pushed, so wireFrameMode and alphaMode must not
        /// change between the two calls; Overwrite also restores the alpha function it turned off.
        /// </summary>
        protected override void AfterRenderMesh(VDevice device, VRenderContext context)
        {
            if (wireFrameMode)
            {
                device.VRS.Texture.Restore();
                device.VRS.RenderOptions.Restore();
            }
            else
            {
                device.VRS.Texture.Restore();
                device.VRS.MaterialOptions.Restore();

                switch (alphaMode)
                {
                    case Zalrafen.Shader.AlphaBlendingMode.AlphaBlended:
                        device.VRS.AlphaBlending.Restore();
                        break;

                    case Zalrafen.Shader.AlphaBlendingMode.Additive:
                        device.VRS.AlphaBlending.Restore();
                        break;

                    case Zalrafen.Shader.AlphaBlendingMode.Overwrite:
                        device.VRS.AlphaBlending.Restore();
                        device.VRS.AlphaFunction.Restore();
                        break;
                }
            }
        }

        /// <summary>
        /// Only mesh vertex types get geometry, built by the RG singleton from ps; any other type
        /// returns null.
        /// </summary>
        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
        {
            if (vertexType == VVertexType.Mesh) 
                return renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device) as VResGeometry;

            return null;
        }

        /// <summary>
        /// Value-type description of the mesh to build; Equals compares it field by field, and the
        /// vertex grid is (left + centerX + right + 1) columns by (top + centerY + bottom + 1)
        /// rows.
        /// </summary>
        public struct ParameterSet
        {
            /// <summary>
            /// BBC1 and BBC2 are handed to VResMesh as its bounds and are not part of Equals.
            /// </summary>
            public Vector3 BBC1;
            public Vector3 BBC2;

            public float TopEdge, BottomEdge, LeftEdge, RightEdge;

            public ushort TessLevelCenterX;
            public ushort TessLevelCenterY;

            public ushort TessLevelTop;
            public ushort TessLevelBottom;
            public ushort TessLevelLeft;
            public ushort TessLevelRight;

            public ushort TessLevelCPX;
            public ushort TessLevelCPY;

            public TextureMode Texturable;
            public Vector2[] CPs;

            public float RampLowLeft;
            public float RampLowRight;
            public float RampLowTop;
            public float RampLowBottom;
            public float RampHighLeft;
            public float RampHighRight;
            public float RampHighTop;
            public float RampHighBottom;
            /// <summary>
            /// E.g. left 1, centerX 12, right 1 and top 1, centerY 12, bottom 1 give 15 x 15 = 225
            /// vertices and 14 * 14 * 2 = 392 triangles.
            /// </summary>
            public int NumVerts { get { return (TessLevelLeft + TessLevelCenterX + TessLevelRight + 1) * (TessLevelTop + TessLevelCenterY + TessLevelBottom + 1); } }
            public int NumFaces { get { return (TessLevelLeft + TessLevelCenterX + TessLevelRight) * (TessLevelTop + TessLevelCenterY + TessLevelBottom) * 2; } }

            /// <summary>
            /// Every field except BBC1 and BBC2 takes part, and CPs is compared element by element.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is ParameterSet)) return false;
                ParameterSet lOther = (ParameterSet)obj;
                return ((lOther.TopEdge == TopEdge) && (lOther.BottomEdge == BottomEdge) &&
                     (lOther.LeftEdge == LeftEdge) && (lOther.RightEdge == RightEdge) &&
                     (lOther.TessLevelCPX == TessLevelCPX) && (lOther.TessLevelCPY == TessLevelCPY) &&
                     (lOther.TessLevelCenterX == TessLevelCenterX) && (lOther.TessLevelCenterY == TessLevelCenterY) &&
                     (lOther.TessLevelTop == TessLevelTop) && (lOther.TessLevelBottom == TessLevelBottom) && (lOther.TessLevelLeft == TessLevelLeft) && (lOther.TessLevelRight == TessLevelRight) &&
                     (lOther.Texturable == Texturable) &&
                     (lOther.RampLowLeft == RampLowLeft) && (lOther.RampLowRight == RampLowRight) &&
                     (lOther.RampLowTop == RampLowTop) && (lOther.RampLowBottom == RampLowBottom) &&
                     (lOther.RampHighLeft == RampHighLeft) && (lOther.RampHighRight == RampHighRight) &&
                     (lOther.RampHighTop == RampHighTop) && (lOther.RampHighBottom == RampHighBottom) &&
                     ValuesEqual(lOther.CPs)
                     );
            }

            /// <summary>
            /// Uses only fields also checked by Equals, so equal sets hash alike; e.g. TessLevelCPX
            /// 6, TessLevelCPY 4 and LeftEdge 0.3 give 604 + 0 = 604.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(TessLevelCPX * 100 + TessLevelCPY) + (int)LeftEdge * 5000;
            }

            /// <summary>
            /// The parameter shadows the field: CPs is the other set's array and this.CPs is this
            /// set's. Both null counts as equal, one null as unequal, otherwise lengths and each
            /// element must match.
            /// </summary>
            private bool ValuesEqual(Vector2[] CPs)
            {
                if ((CPs != null) && (this.CPs != null))
                {
                    int lCount = CPs.Length;
                    if (lCount != this.CPs.Length) return false;
                    for (int i = 0; i < lCount; ++i)
                    {
                        if (!CPs[i].Equals(this.CPs[i])) return false;
                    }
                }
                else
                    if (((CPs == null) && (this.CPs != null)) || ((CPs != null) && (this.CPs == null)))
                    {
                        return false;
                    }
                return true;
            }
        }

        /// <summary>
        /// None selects a vertex format without texture coordinates in RG.
        /// </summary>
        public enum TextureMode
        {
            None,
            Flat
        }

        public partial class RG : IResourceGenerator
        {
            /// <summary>
            /// Private so the only instance is SINGLETON.
            /// </summary>
            private RG() { }

            /// <summary>
            /// If the parameter set gives no vertices or faces, the mesh stays null and a resource
            /// holding a null mesh is returned.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var paramSet = (ParameterSet)parameterSet;

                Mesh mesh = null;

                if (paramSet.NumVerts > 0 && paramSet.NumFaces > 0)
                {
                    VertexFormats lFormat = PositionNormalColorTextured.Format;

                    int lVertexMemSizeBytes = PositionNormalColorTextured.StrideSize;

                    // Without texturing the format drops texture coordinates, so the stride
                    // changes to PositionNormalColored.
                    if (paramSet.Texturable == TextureMode.None)
                    {
                        lFormat = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse;
                        lVertexMemSizeBytes = CustomVertex.PositionNormalColored.StrideSize;
                    }
                    
                    VertexBuffer vb = null;
                    IndexBuffer ib = null;

                    // A reused resource lends its old mesh and buffers, which are kept only if the
                    // checks below pass.
                    if (reuse != null)
                    {
                        mesh = reuse.Value as Mesh;
                        if (mesh != null)
                        {
                            vb = (VertexBuffer)mesh.VertexBuffer; 
                            ib = (IndexBuffer)mesh.IndexBuffer;
                        }
                    }

                    // Builds a new mesh if there is no usable mesh, it belongs to another device,
                    // the format differs or a buffer is too small; index size is divided by 2 for
                    // 16-bit indices, e.g. 392 faces need 1176 indices, so 2352 bytes. Larger
                    // buffers are reused.
                    if ((mesh == null) || mesh.Disposed || mesh.Device != device.Device ||
                        (vb.Description.VertexFormat != lFormat) ||
                        (vb.Description.Size / lVertexMemSizeBytes < paramSet.NumVerts) ||
                        (ib.Description.Size / 2 < ((paramSet.NumFaces) * 3)))
                    {
                        // No 32-bit index flag is given and FillIndexBuffer writes ushort indices,
                        // so the vertex count must stay within the 16-bit index range.
                        mesh = new Mesh(paramSet.NumFaces, paramSet.NumVerts, MeshFlags.Managed, lFormat, device.Device);

                        vb = (VertexBuffer)mesh.VertexBuffer;
                        ib = (IndexBuffer)mesh.IndexBuffer;
                    }

                    // Both buffers are refilled on every call, whether the mesh is new or reused.
                    FillVertexBuffer(vb, paramSet);
                    FillIndexBuffer(ib, paramSet);

                    // The locked contents are replaced with a fresh array: faces below NumFaces
                    // get attribute 0, and any extra faces of a larger reused mesh get 1, so
                    // subset 0 holds exactly the current surface.
                    int[] lAttribs = mesh.LockAttributeBufferArray(LockFlags.None);
                    lAttribs = new int[lAttribs.Length];
                    for (int i = paramSet.NumFaces; i < lAttribs.Length; ++i) lAttribs[i] = 1; // Keep this index stuff > paramSet.NumFaces for better readability
                    mesh.UnlockAttributeBuffer(lAttribs);
                }

                // One empty material for the single subset.
                ExtendedMaterial[] mats = new ExtendedMaterial[1];

                // Set the mesh
                if (reuse != null)
                {
                    ((VResMesh)reuse).SetMesh(mesh, mats, paramSet.BBC1, paramSet.BBC2);

                    return reuse;
                }
                else
                {
                    return new VResMesh(manager, device, mesh, mats, paramSet.BBC1, paramSet.BBC2);
                }
            }

            /// <summary>
            /// Vertices are numbered column by column, index = x * rows + y. Each cell (v) gives
            /// triangles (v, v+rows, v+1) and (v+1, v+rows, v+rows+1).
            /// </summary>
            private void FillIndexBuffer(IndexBuffer ib, ParameterSet paramSet)
            {
                int lSectionsX = paramSet.TessLevelLeft + paramSet.TessLevelCenterX + paramSet.TessLevelRight + 1;
                int lSectionsY = paramSet.TessLevelTop + paramSet.TessLevelCenterY + paramSet.TessLevelBottom + 1;

                ushort[] lVertexOffsetArray = {
                                                                        0, (ushort)(lSectionsY), 1,
                                                                        1, (ushort)(lSectionsY), (ushort)(lSectionsY + 1)
                                                                    };
                // Walks the cells; the extra step after each column skips the column's last
                // vertex, e.g. with 3 rows the cells use offsets 0 and 1, then the next column
                // starts at 3.
                ushort lCurrentIndexOffset = 0;

                int sx = lSectionsX - 1;
                int sy = lSectionsY - 1;
                // Holds NumFaces * 3 entries, which equals sx * sy * 6.
                ushort[] lIndexData = new ushort[paramSet.NumFaces * 3];

                int indexCounter = 0;
                for (int x = 0; x < sx; ++x)
                {
                    for (int y = 0; y < sy; ++y)
                    {
                        lIndexData[indexCounter++] = (ushort)(lVertexOffsetArray[0] + lCurrentIndexOffset);
                        lIndexData[indexCounter++] = (ushort)(lVertexOffsetArray[1] + lCurrentIndexOffset);
                        lIndexData[indexCounter++] = (ushort)(lVertexOffsetArray[2] + lCurrentIndexOffset);

                        lIndexData[indexCounter++] = (ushort)(lVertexOffsetArray[3] + lCurrentIndexOffset);
                        lIndexData[indexCounter++] = (ushort)(lVertexOffsetArray[4] + lCurrentIndexOffset);
                        lIndexData[indexCounter++] = (ushort)(lVertexOffsetArray[5] + lCurrentIndexOffset);

                        lCurrentIndexOffset++;
                    }
                    lCurrentIndexOffset++;
                }

                // Only this many indices are written; the tail of a larger reused buffer is left
                // as it was.
                ib.SetData(lIndexData, 0, LockFlags.None);
            }

            /// <summary>
            /// Returns n-choose-i for i = 0..n using int factorials; e.g. n = 3: facN = 6, i = 1
            /// gives 6 / (1 * 2) = 3, i = 2 gives 6 / (2 * 1) = 3, so [1, 3, 3, 1]. n = 0 and n = 1
            /// give all ones.
            /// </summary>
            private float[] CalculateBinomCoefficients(int bcCount)
            {
                float[] binomCoeffs = new float[bcCount + 1];

                int facN = bcCount;

                for (int c = 2; c < bcCount; ++c)
                    facN = facN * c;

                binomCoeffs[0] = 1.0F;
                binomCoeffs[bcCount] = 1.0F;

                int facI = 1;
                int facNI = 1;

                for (int i = 1; i < bcCount; ++i)
                {
                    for (int c = 2; c <= i; ++c)
                        facI = facI * c;

                    for (int c = 2; c <= (bcCount - i); ++c)
                        facNI = facNI * c;

                    binomCoeffs[i] = (facN / (float)(facI * facNI));

                    facI = 1;
                    facNI = 1;
                }

                return binomCoeffs;
            }

            /// <summary>
            /// The shared generator passed to the resource manager.
            /// </summary>
            public static readonly RG SINGLETON = new RG();
        }

        #region IZalrafenShape Member

        /// <summary>
        /// An empty or whitespace-only ID keeps the current shape; otherwise the stored shape
        /// replaces it through the setter. Exceptions are not caught here but in
        /// TryLoadSystemShape.
        /// </summary>
        void IZalrafenShape.LoadSystemShape()
        {
            string id = (this as IZalrafenShape).ID;
            if (id == null || id.Trim() == "") return;

            (this as IZalrafenShape).ShapeData = VRemoteShaping.LoadVShapeData(id);

            // Logged only when info logging is on.
            if (VLog.INFO) VLog.Info("Bezier Surface", string.Format("SystemShape {0} loaded", Name));
        }

        /// <summary>
        /// The node name is the key used to load and save the shape.
        /// </summary>
        string IZalrafenShape.ID
        {
            get
            {
                return Name;
            }
        }

        /// <summary>
        /// The setter reads value.ControlPoints, so it must not be given null; it also marks the
        /// mesh for rebuild.
        /// </summary>
        VShapeData IZalrafenShape.ShapeData
        {
            get
            {
                return shapeData;
            }
            set
            { 
                shapeData = value;
                meshValid = false;
                controlPoints = GenerateVector2Array(shapeData.ControlPoints);
            }
        }

        /// <summary>
        /// Stores the current shape under the node name, overwriting what LoadSystemShape would
        /// read.
        /// </summary>
        void IZalrafenShape.SaveSystemShape()
        {
            VRemoteShaping.SaveVShapeData((this as IZalrafenShape).ID, shapeData);
        }

        /// <summary>
        /// Setting this also clears wireFrameModeValid so the change is taken up.
        /// </summary>
        bool IZalrafenShape.WireframeTest
        {
            set
            {
                wireFrameMode = value;
                wireFrameModeValid = false;
            }
            get
            {
                return wireFrameMode;
            }
        }

        #endregion

        #region IValueGenerator Member

        /// <summary>
        /// Categories are shown in the SORTED order, with those in COLLAPSED folded by default.
        /// </summary>
        public bool CanSort => true;

        private static readonly string[] SORTED =
        {
            "Alpha",
            "Tessellation",
            "Softedge",
            "Mode",
            "Texture",
            "Tester",
            "State"
        };

        static readonly string[] COLLAPSED =
        {
            "Texture",
            "Tester"
        };

        /// <summary>
        /// Read by PreviousRenderMesh and AfterRenderMesh to choose between the wireframe and
        /// filled state paths.
        /// </summary>
        bool wireFrameMode = false;
        /// <summary>
        /// Replaced in the constructor by the default shape.
        /// </summary>
        VShapeData shapeData = new VShapeData();

        /// <summary>
        /// Turns flat x, y pairs into vectors, e.g. [a, b, c, d] becomes (a, b), (c, d); null gives
        /// null.
        /// </summary>
        Vector2[] GenerateVector2Array(float[] values)
        {
            if (values == null) return null;
            int count = values.Length;
            var lResult = new Vector2[count / 2];
            int j = 0;
            for (int i = 0; i < count; i += 2)
            {
                lResult[j].X = values[i];
                lResult[j++].Y = values[i + 1];

            }
            return lResult;
        }

        /// <summary>
        /// Builds a 6 x 4 control grid spread evenly over -0.5..0.5 (x step 0.2, y step 1/3),
        /// stored column by column from the top, e.g. the first points are (-0.5, 0.5) and (-0.5,
        /// 0.1667). Tessellation is 12 x 12 with one step per softedge, softedge widths 0 and high
        /// ramps 100.
        /// </summary>
        private VShapeData GetDefaultShapeData()
        {
            VShapeData lResult = new VShapeData();

            // Setup Default Control Points
            lResult.ControlPointsX = 6;
            lResult.ControlPointsY = 4;

            // Setup Default Softedges
            lResult.SoftedgeTop = 0.0f;
            lResult.SoftedgeBottom = 0.0f;
            lResult.SoftedgeLeft = 0.0f;
            lResult.SoftedgeRight = 0.0f;

            // Setup Default Tesselation
            lResult.TesselationX = 12;
            lResult.TesselationY = 12;

            lResult.TesselationSoftedgeTop = 1;
            lResult.TesselationSoftedgeBottom = 1;
            lResult.TesselationSoftedgeLeft = 1;
            lResult.TesselationSoftedgeRight = 1;

            // Setup Default ControlPointArray
            int lSizeX = lResult.ControlPointsX;
            int lSizeY = lResult.ControlPointsY;
            int lCnt = 0;
            float[] lValues = new float[lSizeX * lSizeY * 2];

            float lStepX = 1.0f / ((float)(lSizeX - 1));
            float lStepY = 1.0f / ((float)(lSizeY - 1));

            for (int x = 0; x < lSizeX; ++x)
            {
                for (int y = 0; y < lSizeY; ++y)
                {
                    lValues[lCnt++] = (x * lStepX - 0.5f);
                    lValues[lCnt++] = (0.5f - y * lStepY);
                }
            }

            lResult.ControlPoints = lValues;
            // Side effect: the cached controlPoints are updated here, since the constructor
            // assigns the result without using the ShapeData setter.
            controlPoints = GenerateVector2Array(lValues);

            // Setup Default Ramps
            lResult.RampHighLeft = 100.0f;
            lResult.RampHighRight = 100.0f;
            lResult.RampHighTop = 100.0f;
            lResult.RampHighBottom = 100.0f;

            return lResult;
        }

        public string[] GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion

        /// <summary>
        /// TS keeps the colour from the current stage and multiplies its alpha by the texture
        /// factor; NoTexTS takes colour and alpha from the diffuse vertex colour.
        /// </summary>
        static VBezierSurface()
        {
            // Setup the texturing state
            TS.Usage = VStructUsage.StateBlock;
            TS.ColorOp = TextureOperation.SelectArg1;
            TS.ColorArg1 = TextureArgument.Current;
            TS.AlphaOp = TextureOperation.Modulate;
            TS.AlphaArg1 = TextureArgument.Current;
            TS.AlphaArg2 = TextureArgument.TFactor;

            // Setup the untexturing state
            NoTexTS.Usage = VStructUsage.StateBlock;
            NoTexTS.ColorOp = TextureOperation.SelectArg1;
            NoTexTS.ColorArg1 = TextureArgument.Diffuse;
            NoTexTS.AlphaOp = TextureOperation.SelectArg1;
            NoTexTS.AlphaArg1 = TextureArgument.Diffuse;
        }
    }
}
