/*
 * Models a scene camera whose view, projection, ordered origin chain and optional design eyepoint
 * are each a selectable property-group preset that computes its own matrix during validation.
 * Camera.ValidateComponent2 multiplies the origin items into OriginMatrix and premultiplies it
 * onto the view result, while the nested ABS node combines that with the world matrix or with
 * tracking data and writes the final matrices into the shared cameraInfo. Tracked presets receive
 * the matrices back through GenerateValue in the Z pass, which only runs once ABS has seen real
 * tracking data. The camera can be seeded from a free-flight camera or from a 3D layer root's
 * default settings, and in edit mode draws a frustum wireframe that the RG generator builds from a
 * ParameterSet. Each class serializes its members in a fixed order after a version number, and
 * deserialization creates defaults for members missing from older data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using System.ComponentModel;
using Zalrafen.Kernel.Layers;
using Vector3 = SlimDX.Vector3;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Holds four property groups (view, projection, a list of origins and a design eyepoint) whose
    /// presets each compute a matrix when validated. ValidateComponent2 combines origin and view
    /// into OriginMatrix and useViewMatrix; the nested ABS node turns them, together with the world
    /// matrix or tracking data, into the final matrices stored in cameraInfo, which
    /// FinalViewMatrix, FinalProjMatrix and GetCameraInfo expose.
    /// </summary>
    [CustomVerbs("Zalrafen.Designer.Wizards.CameraCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
    public class Camera : VLinkable, IGlobalComponent, IPipeIndexDependant, ICustomVerbs, IDynamicIcon, IValueGenerator
    {
        #region Properties

        /// <summary>
        /// Selected view preset, CameraViewPanTiltRoll after construction. A preset switch raises
        /// PresetChanged, handled by OnViewPresetChanged, which marks the View part of the abs
        /// nodes stale so ABS.Validate2 rebuilds the view.
        /// </summary>
        internal VGroupProperty<CameraView> _View;
        [Sort(12, 0)]
        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(
                        typeof(CameraViewPanTiltRoll),
                        typeof(CameraViewLookAt),
                        typeof(CameraViewOrbit),
                        typeof(CameraViewTracked),
                        typeof(CameraViewMatrix)
                       )]
        public CameraView View { get { return _View.Value; } set { _View.SetValue(value); } }
        /// <summary>
        /// Ordered list of origin transforms. ValidateComponent2 multiplies its non-null items into
        /// OriginMatrix in list order; an empty list leaves OriginMatrix at identity and
        /// OriginMatrixIsIdentity true.
        /// </summary>
        protected VGroupPropertyList<CameraOrigin> _Origin;
        [Sort(13, 0)]
        [VBindable(VBindableSupport.None)]        
        [PropertyGroupOption(
                        typeof(CameraOriginMatrix),
                        typeof(CameraOriginOffset),
                        typeof(CameraOriginRotate),
                        Label="Offset", NoIcons = true
                       )]
        public IGroupPropertyList<CameraOrigin> Origin { get { return _Origin.Value; } }

        /// <summary>
        /// Appends an origin item of preset type T through the list property and returns it. Its
        /// position matters, because ValidateComponent2 multiplies the items in list order and
        /// matrix products do not commute.
        /// </summary>
        public T Add<T>(PropertyGroupPreset preset) where T : CameraOrigin
        {
            return _Origin.Add<T>(preset);
        }

        /// <summary>
        /// Selected projection preset, CameraProjectionFOV after construction. Parametric presets
        /// return a matrix shaped by their Relation flags; for tracked presets ABS takes the
        /// projection from tracking data instead of calling GetProjectionMatrix.
        /// </summary>
        internal VGroupProperty<CameraProjection> _Projection;
        [Sort(11, 0)]
        [VBindable(VBindableSupport.None)]        
        [PropertyGroupOption(
                        typeof(CameraProjectionFOV),
                        typeof(CameraProjectionOrthogonal),
                        typeof(CameraProjectionTracked),
                        typeof(CameraProjectionMatrix)
                       )]
        public CameraProjection Projection { get { return _Projection.Value; } set { _Projection.SetValue(value); } }
        
        /// <summary>
        /// Optional design eyepoint with the options "None" or PgCameraEyepointAnchor.
        /// ValidateComponent2 copies the current group into designEyepoint, and GetCameraInfo
        /// passes it on to cameraInfo only while it is enabled.
        /// </summary>
        protected VGroupProperty<PgCameraEyepoint> _DesignEyepoint;
        [Sort(14, 0)]
        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption("None"
                       , typeof(PgCameraEyepointAnchor)
                       )]
        public PgCameraEyepoint DesignEyepoint { get { return _DesignEyepoint.Value; } }

        #endregion

        #region Constructor / Initialization / Disposal

        /// <summary>
        /// The group properties are created before any preset is selected, since SelectPreset is
        /// called on them. The PresetChanged handlers are attached after the first selections, so
        /// those initial selections happen before the handlers are subscribed. cameraInfo is
        /// created last and is the object that later validations write into.
        /// </summary>
        public Camera(VSite site, string name) : base(site, name)
        {
            _View = new VGroupProperty<CameraView>(this, BGroup.A) { Favored=true };
            _Projection = new VGroupProperty<CameraProjection>(this, BGroup.A) { Favored=true };

            // Default view is pan/tilt/roll, shown expanded in the editor.
            _View.SelectPreset<CameraViewPanTiltRoll>().Collapsed = false;
            _View.PresetChanged += OnViewPresetChanged;
            _Projection.SelectPreset<CameraProjectionFOV>();
            _Projection.PresetChanged += OnProjectionPresetChanged;

            _Origin = new VGroupPropertyList<CameraOrigin>(this, BGroup.A) { Favored=true };
            _DesignEyepoint = new VGroupProperty<PgCameraEyepoint>(this, BGroup.A) { Favored=true };

            __RefreshProperties();

            cameraInfo = new CameraInfo();            
        }

        /// <summary>
        /// _gfxState is created only by the first ValidateComponent2 pass carrying the A flag, so a
        /// camera disposed before such a pass has nothing to destroy.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_gfxState != null)
                _gfxState.Destroy();

            base.Dispose(disposing);
        }
        #endregion

        #region Public Members

        /// <summary>
        /// Base for design eyepoint presets. Its serialized form starts with a version byte of 100,
        /// while data written without that marker starts directly with the base group data;
        /// Deserialize tells the two apart by peeking the first byte.
        /// </summary>
        [MetaData]
        public abstract class PgCameraEyepoint : DeferrablePropertyGroup, IDesignEyepoint
        {
            /// <summary>
            /// Returns the eyepoint as a matrix, or null when the preset has nothing to offer at
            /// the moment of the call.
            /// </summary>
            public abstract Matrix44A? GetDesignEyepoint();

            public PgCameraEyepoint(IGroupProperty groupProperty, PropertyGroupPreset preset)
              : base(groupProperty, preset)
            {
            }

            protected override void CreateMembers()
            {
                base.CreateMembers();
            }

            protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
            {
                // The marker is written before the base data, the reverse of most groups here, so
                // Deserialize can inspect it before the base reads anything.
                serializer.WriteVersion((byte)100);
                base.Serialize(serializer, context);
            }
            /// <summary>
            /// Set in Deserialize and read in OnDeserialization once the object graph has been
            /// loaded.
            /// </summary>
            bool oldVersion = false;
            protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
            {
                // PeekVersion reads the byte without consuming it. A value of 100 or more is the
                // marker and is read past; a lower value belongs to data without a marker and is
                // left in the stream for the base deserializer.
                byte version = deserializer.PeekVersion();
                oldVersion = false;
                if (version >= 100)
                    deserializer.ReadVersion(100);
                else
                    oldVersion = true;

                base.Deserialize(deserializer, context);
            }

            /// <summary>
            /// Eyepoints loaded from data without the marker are switched on once loading
            /// completes; marked data keeps its stored IsEnabled.
            /// </summary>
            protected override void OnDeserialization(object sender)
            {
                base.OnDeserialization(sender);
                if (oldVersion)
                    IsEnabled = true;
            }

            /// <summary>
            /// Explicit interface member that forwards to the abstract method, so callers through
            /// IDesignEyepoint get the subclass result.
            /// </summary>
            Matrix44A? IDesignEyepoint.GetDesignEyepoint()
            {
                return this.GetDesignEyepoint();
            }
        }

        /// <summary>
        /// Eyepoint given by three position values; its matrix keeps the identity rotation and only
        /// carries the position in the translation row.
        /// </summary>
        [MetaData]
        public class PgCameraEyepointVector : PgCameraEyepoint
        {
            public PgCameraEyepointVector(IGroupProperty groupProperty, PropertyGroupPreset preset)
              : base(groupProperty, preset)
            {
            }
            
            [OrdinaryProperty(BGroup = BGroup.A, Sort = 11, Group = 1, Default = 0f, Min = float.MinValue, Max = float.MaxValue, Step = 0.002f)]
            protected VSingle PositionX;
            
            [OrdinaryProperty(BGroup = BGroup.A, Sort = 12, Group = 1, Default = 0f, Min = float.MinValue, Max = float.MaxValue, Step = 0.002f)]
            protected VSingle PositionY;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 13, Group = 1, Default = 0f, Min = float.MinValue, Max = float.MaxValue, Step = 0.002f)]
            protected VSingle PositionZ;

            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }


            /// <summary>
            /// Starts as identity and Validate overwrites only the l row's x, y and z, so the i, j
            /// and k axes stay the unit axes. Example: positions (1, 2, 3) give an identity
            /// rotation with translation (1, 2, 3).
            /// </summary>
            Matrix44A designEyepoint = Matrix44A.Identity;
            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                base.Validate(renderer, device, ref groups);
                // Positions are copied only in passes carrying the A flag; between such passes
                // GetDesignEyepoint returns the last copied values.
                if (groups.HasFlag(BGroup.A))
                {
                    designEyepoint.l.x = PositionX.Value;
                    designEyepoint.l.y = PositionY.Value;
                    designEyepoint.l.z = PositionZ.Value;
                    groups |= BGroup.pg;
                }
            }

            public override Matrix44A? GetDesignEyepoint()
            {
                return designEyepoint;
            }
        }

        /// <summary>
        /// Eyepoint taken from a world anchor chosen in the editor. The anchor reference is
        /// captured during validation, while its data is read each time GetDesignEyepoint is
        /// called.
        /// </summary>
        [MetaData]
        public class PgCameraEyepointAnchor : PgCameraEyepoint
        {
            [OrdinaryProperty(BGroup = BGroup.A, Category = "Anchor", Favored = true)]
            protected VController<IWorldAnchor> Anchor;
            private IWorldAnchor AnchorRef;

            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            public PgCameraEyepointAnchor(IGroupProperty groupProperty, PropertyGroupPreset preset)
              : base(groupProperty, preset)
            {
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                base.Validate(renderer, device, ref groups);
                if (groups.HasFlag(BGroup.A))
                {
                    // GetDesignEyepoint works from this snapshot rather than from the controller
                    // until the next pass carrying the A flag.
                    AnchorRef = Anchor.Value;
                    groups |= BGroup.pg;
                }
            }

            /// <summary>
            /// Returns only the first AnchorData entry's matrix, with its i, j and k vectors
            /// normalized so any scale in the anchor matrix is removed from the axes while the
            /// translation stays as it is. With no anchor or no entries the result is null.
            /// </summary>
            public override Matrix44A? GetDesignEyepoint()
            {
                if (AnchorRef != null)
                    foreach (var ad in AnchorRef.AnchorData)
                    {
                        var res = Matrix44A.FromSlim(ad.Matrix);

                        // Ensure normalized vectors
                        res.i = Vector40.Normalize(ref res.i);
                        res.j = Vector40.Normalize(ref res.j);
                        res.k = Vector40.Normalize(ref res.k);

                        return res;
                    }

                return null;
            }
        }



        /// <summary>
        /// Raised at the end of ABS.Validate2. Both branches of its tracking check set the flag
        /// that leads here, so subscribers are notified after each unblocked abs validation.
        /// </summary>
        public event EventHandler CameraParamsChanged;
        #endregion

        #region Internals

        /// <summary>
        /// Returns null while the component is inactive or blocked. Otherwise it re-attaches the
        /// enabled design eyepoint, because ValidateComponent2 clears it at the start of each pass
        /// with the A flag, and returns the shared cameraInfo object itself.
        /// </summary>
        internal CameraInfo GetCameraInfo()
        {
            if (__inactive || __blocked)
                return null;

            if (designEyepoint != null && designEyepoint.IsEnabled)
                cameraInfo.SetDesignEyepoint(designEyepoint);

            return cameraInfo;
        }

        /// <summary>
        /// Both properties read entry 0 of cameraInfo, which ABS.Validate2 fills from the camera's
        /// first abs node only.
        /// </summary>
        public Matrix FinalViewMatrix => cameraInfo.GetView(0);
        public Matrix FinalProjMatrix => cameraInfo.GetProjection(0);
        #endregion

        #region Serialization
        /// <summary>
        /// Fixed write order: base data, version 4, then view, projection, origin list and design
        /// eyepoint. Deserialize reads in the same order, so a new member has to be appended after
        /// the design eyepoint together with a higher version.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(4, Zalrafen.Kernel.IO.Zalrafen6.V6_01, "Camera");
            serializer.Write(_View);
            serializer.Write(_Projection);
            serializer.Write(_Origin);
            serializer.Write(_DesignEyepoint);
        }

        /// <summary>
        /// A fresh CameraInfo replaces the one from construction. Data below version 3 has neither
        /// origin list nor eyepoint and version 3 adds the origin list; missing members are created
        /// empty with the same settings as in the constructor.
        /// </summary>
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            cameraInfo = new CameraInfo();

            base.Deserialize(deserializer, context);
            int version1 = deserializer.ReadVersion(4);
            _View = (VGroupProperty<CameraView>)deserializer.ReadObject();
            _Projection = (VGroupProperty<CameraProjection>)deserializer.ReadObject();
            if (version1 >= 3)
                _Origin = (VGroupPropertyList<CameraOrigin>)deserializer.ReadObject();
            else
                _Origin = new VGroupPropertyList<CameraOrigin>(this, BGroup.A) { Favored=true };

            if (version1 >= 4)
                _DesignEyepoint = (VGroupProperty<PgCameraEyepoint>)deserializer.ReadObject();
            else
                _DesignEyepoint = new VGroupProperty<PgCameraEyepoint>(this, BGroup.A) { Favored=true };
        }
        #endregion



        #region Private Parts

        public override bool CanCollapseContent { get { return true; } }
        /// <summary>
        /// Input groups of this component; ValidateComponent2 reacts to the A and Z flags among
        /// them.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.Z | BGroup.PG; } }

        /// <summary>
        /// A different view preset needs a new view matrix, so the View part of the abs nodes is
        /// invalidated; editors are refreshed when a global bridge exists so they show the new
        /// preset's properties.
        /// </summary>
        private void OnViewPresetChanged(object sender, VGroupProperty<CameraView>.PresetChangedEventArgs e)
        {
            if (absNodes != null)
                absNodes.Invalidate(AbsGroup.View);

            Global.GLOBALBRIDGE?.RefreshEditors(this);
        }

        /// <summary>
        /// Same steps as OnViewPresetChanged, for the Projection part.
        /// </summary>
        private void OnProjectionPresetChanged(object sender, VGroupProperty<CameraProjection>.PresetChangedEventArgs e)
        {
            if (absNodes != null)
                absNodes.Invalidate(AbsGroup.Projection);

            Global.GLOBALBRIDGE?.RefreshEditors(this);
        }

        /// <summary>
        /// Shared result object. ABS.Validate2 writes view, projection, origin, distortion, stereo
        /// and self-moving state into it, and the Z pass of ValidateComponent2 reads entry 0 back.
        /// </summary>
        CameraInfo cameraInfo;
        /// <summary>
        /// True after an ABS validation that got data from the tracking stream and false after one
        /// that fell back to defaults; the Z pass feeds tracked presets only while it is set.
        /// </summary>
        bool cameraIsTracked;


        /// <summary>
        /// Render state for the frustum wireframe, created lazily in ValidateComponent2. ABS sets
        /// its Ms2Ws matrix (first the world matrix, then the inverse final view) and, in Setup,
        /// its camera matrices before drawing.
        /// </summary>
        GfxState _gfxState;

        //For the visualization
        VResLines _visualizationGeometry;


        /// <summary>
        /// View result with OriginMatrix premultiplied, computed in ValidateComponent2. ABS uses it
        /// for parametric and matrix views; tracked views take the tracking data instead.
        /// </summary>
        Matrix useViewMatrix = MatrixEx.Identity;
        /// <summary>
        /// Lets ABS skip the origin multiplication for tracked views. It turns false as soon as one
        /// non-null origin item exists, even when that item's matrix happens to be identity.
        /// </summary>
        bool OriginMatrixIsIdentity;
        Matrix OriginMatrix;
        /// <summary>
        /// Snapshot of the DesignEyepoint group taken in each pass with the A flag and read by
        /// GetCameraInfo.
        /// </summary>
        internal PgCameraEyepoint designEyepoint;
        /// <summary>
        /// Two independent stages chosen by flags. With A it prepares the gfx state, rebuilds
        /// OriginMatrix and useViewMatrix from the current presets and marks the abs view and
        /// projection stale. With Z it feeds the latest tracked matrices from cameraInfo back into
        /// tracked presets and widens groups when they report a change. The possibly widened groups
        /// value is returned.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Created once and kept for the component's lifetime; lighting is off and the
                // vertex colours give the wireframe its colour.
                if (_gfxState == null)
                {
                    _gfxState = new GfxState()
                    {
                        LightEnable = false,
                        VertexColorMode = VertexColorMode.VertexCol,
                    };
                    // Sets the CameraMatrix bit in both the filter value and its mask.
                    _gfxState.ReplayFilterValue |= ReplayFilter.CameraMatrix;
                    _gfxState.ReplayFilterMask |= ReplayFilter.CameraMatrix;
                }

                // Cleared on each pass with A so a removed or disabled eyepoint is dropped;
                // GetCameraInfo sets it again when the current group is enabled.
                cameraInfo.SetDesignEyepoint(null);
                OriginMatrixIsIdentity = true;
                OriginMatrix = Matrix.Identity;
                // Each item is multiplied on the left: for items [O1, O2] the result is O2 × O1.
                // Null entries are skipped and leave OriginMatrixIsIdentity unchanged.
                foreach (var orig in Origin.Items)
                    if (orig != null)
                    {
                        OriginMatrix = Matrix.Multiply(orig.ResultMatrix, OriginMatrix);
                        OriginMatrixIsIdentity = false;
                    }
                designEyepoint = DesignEyepoint;


                // Without a view preset the view starts from identity. OriginMatrix goes on the
                // left, giving useViewMatrix = OriginMatrix × View.ResultMatrix.
                useViewMatrix = (View != null) ? View.ResultMatrix : Matrix.Identity;
                if (!OriginMatrixIsIdentity)
                    useViewMatrix = Matrix.Multiply(OriginMatrix, useViewMatrix);

                // Any change under the A flag may alter either matrix, so both abs parts are
                // invalidated.
                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.View | AbsGroup.Projection);
            }

            if ((groups & BGroup.Z) != 0)
            {
                // Only tracked presets take part, and only after ABS has received real tracking
                // data; without the cameraIsTracked check the fallback matrices that ABS wrote
                // into cameraInfo would be handed to the presets.
                if (View is CameraViewTracked || Projection is CameraProjectionTracked)
                {
                    if (cameraIsTracked)
                    {
                        // Entry 0 of the matrices and distortion stored by ABS, converted to
                        // Matrix44 for the GenerateValue calls.
                        var v = Matrix44.FromSlim(cameraInfo.GetView(0));
                        var p = Matrix44.FromSlim(cameraInfo.GetProjection(0));
                        var distortion = cameraInfo.GetDistortion(0);

                        bool inval = false;
                        // Both calls run even when the first one reports a change. The base
                        // CameraView and CameraProjection versions return false, so a non-tracked
                        // partner of a tracked preset contributes nothing, while the tracked
                        // presets return true on each call.
                        if (View.GenerateValue(ref v))
                            inval = true;
                        if (Projection.GenerateValue(ref p, ref distortion))
                            inval = true;

                        // Adds the a flag, the group the tracked presets' output properties were
                        // created with.
                        if (inval)
                            groups |= BGroup.a;
                    }
                }
            }

            return groups;
        }

        /// <summary>
        /// Rounds to three decimals before narrowing to float; 12.34567 becomes 12.346.
        /// </summary>
        static float Round3(double v) { return (float)Math.Round(v, 3); }
        /// <summary>
        /// Copies a free-flight camera's view and projection into this camera's presets, selecting
        /// pan/tilt/roll and FOV or orthogonal presets. With force false it returns false when the
        /// current projection or view preset is of another kind. On success it invalidates the A
        /// flag and the abs view and projection, so the new values reach cameraInfo on the next
        /// validation.
        /// </summary>
        public bool InitializeFromFreeFlightCam(Zalrafen.Kernel.Tools.FreeFlightCamera camera, bool force)
        {
            var viewMatrix = camera.ViewMatrix;
            var projectionMatrix = camera.ProjectionMatrix;
            // The inverse of a view matrix is the camera's world transform; in SlimDX's row-vector
            // layout its rows 0 to 3 are the camera's right, up, forward and position in world
            // space.
            var invMatrix = viewMatrix; invMatrix.Invert();

            var right = invMatrix.Rows[0];
            var up = invMatrix.Rows[1];
            var dir = invMatrix.Rows[2];
            var pos = invMatrix.Rows[3];

            // Angles in degrees from the forward and up vectors; tilt is the elevation of forward
            // above the XZ plane. Example: forward (0, 0, 1), right (1, 0, 0) and up (0, 1, 0)
            // give pan 0, tilt 0 and roll atan2(1, 0) = 90 minus 90 = 0; forward (1, 0, 0) gives
            // pan −90.
            double lenXZ = Math.Sqrt(dir.Z * dir.Z + dir.X * dir.X);
            double fRotY = -Math.Atan2(dir.X, dir.Z) * 180.0 / Math.PI;
            double fRotX = Math.Atan2(dir.Y, lenXZ) * 180.0 / Math.PI;
            double fRotZ = Math.Atan2(up.Y, right.Y) * 180.0 / Math.PI - 90.0;

            bool dPTau, dPTis;
            float dPFnear, dPFfar, dPFleft, dPFright, dPFtop, dPFbot, dPFaspect, dPFfov;
            DecomposeProjectionMatrix(projectionMatrix, out dPTis, out dPTau, out dPFnear, out dPFfar, out dPFleft, out dPFright, out dPFtop, out dPFbot, out dPFaspect, out dPFfov);

            // An orthographic source maps only onto CameraProjectionOrthogonal and a perspective
            // one only onto CameraProjectionFOV; without force, a preset of the other kind stops
            // here before anything is written.
            if (dPTis) // is orthogonal
            {
                if (!force && !(_Projection.Value is CameraProjectionOrthogonal))
                    return false;

                var ortho = _Projection.SelectPreset<CameraProjectionOrthogonal>();
                // Relation None with screen area makes ApplyRelation leave the matrix unchanged,
                // so the copied extents stay as decomposed.
                ortho.Relation = CameraProjectionParametric.Relations.RelationNone | 
                                 CameraProjectionParametric.Relations.RelationAreaScreen;
                // Width and height are the full extents recovered by DecomposeProjectionMatrix;
                // the centre offsets are reset to 0.
                ortho.Width = Round3(dPFright - dPFleft);
                ortho.Height = Round3(dPFtop - dPFbot); 
                ortho.Near = Round3(dPFnear);
                ortho.Far = Round3(dPFfar);
                ortho.X = 0;
                ortho.Y = 0;
            }
            else
            {
                if (!force && !(_Projection.Value is CameraProjectionFOV))
                    return false;

                var p = _Projection.SelectPreset<CameraProjectionFOV>();
                p.Relation = CameraProjectionParametric.Relations.RelationNone | 
                             CameraProjectionParametric.Relations.RelationAreaScreen;
                // Aspect 1 relative to the layer lets the layer's own width-to-height ratio supply
                // the aspect, so only the vertical angle needs copying.
                p.Aspect = 1.0f;
                p.AspectRelation = CameraProjectionFOV.AspectType.RelativLayer;
                // DecomposeProjectionMatrix measures the angle between top and bottom in radians,
                // so the axis is vertical and the value is converted to degrees, π/2 becoming 90.
                p.Fov = Round3(dPFfov * 180.0 / Math.PI);
                p.FovAxis = CameraProjectionFOV.FovAxisType.Vertical;
                p.Near = Round3(dPFnear);
                p.Far = Round3(dPFfar);
                p.X = 0;
                p.Y = 0;
            }

            // This check comes after the projection has been written, so a false return here
            // leaves the projection already updated and the view untouched.
            if (!force && !(_View.Value is CameraViewPanTiltRoll))
                return false;

            var v = _View.SelectPreset<CameraViewPanTiltRoll>();
            v.Pan = Round3(fRotY);
            v.Tilt = Round3(fRotX);
            v.Roll = Round3(fRotZ);
            // Positions are copied without rounding; only the angles go through Round3.
            v.PositionX = pos.X;
            v.PositionY = pos.Y;
            v.PositionZ = pos.Z;

            Invalidate(BGroup.A);
            if (absNodes != null)
                absNodes.Invalidate(AbsGroup.View | AbsGroup.Projection);

            return true;
        }

        /// <summary>
        /// Turns a layer root's default camera settings into presets. Each of four bit groups is
        /// masked out and mapped to the matching Relations flag, with None, Screen, Center and
        /// Center as fallbacks. Example: RelationLayer with no area or alignment bits yields
        /// RelationLayer | RelationAreaScreen | AlignmentHCenter | AlignmentVCenter = 0x4A4. The
        /// projection kind then selects the preset pair, and Relation is stored only when the
        /// projection is parametric.
        /// </summary>
        public void InitializeFromLayer3dRoot(Layer3DRoot rootNode)
        {
            // Starts empty; each of the four switches below adds exactly one flag.
            CameraProjectionParametric.Relations rel = 0;

            var settings = rootNode.DefaultCamera;

            switch (settings & Layer3DRoot.DefaultCameraSettings.RelationMask)
            {
                case Layer3DRoot.DefaultCameraSettings.RelationDevice:
                    rel |= CameraProjectionParametric.Relations.RelationDevice;
                break;
                case Layer3DRoot.DefaultCameraSettings.RelationLayer:
                    rel |= CameraProjectionParametric.Relations.RelationLayer;
                break;
                case Layer3DRoot.DefaultCameraSettings.RelationProject:
                    rel |= CameraProjectionParametric.Relations.RelationProject;
                break;
                default:
                    rel |= CameraProjectionParametric.Relations.RelationNone;
                break;
            }            

            switch (settings & Layer3DRoot.DefaultCameraSettings.RelationAreaMask)
            {
                case Layer3DRoot.DefaultCameraSettings.RelationAreaScreen:
                    rel |= CameraProjectionParametric.Relations.RelationAreaScreen;
                break;

                case Layer3DRoot.DefaultCameraSettings.RelationAreaLayer:
                    rel |= CameraProjectionParametric.Relations.RelationAreaLayer;
                break;

                default:
                    rel |= CameraProjectionParametric.Relations.RelationAreaScreen;
                break;
            }            

            switch (settings & Layer3DRoot.DefaultCameraSettings.AlignmentHMask)
            {
                case Layer3DRoot.DefaultCameraSettings.AlignmentHLeft:
                    rel |= CameraProjectionParametric.Relations.AlignmentHLeft;
                break;

                case Layer3DRoot.DefaultCameraSettings.AlignmentHMask:
                    rel |= CameraProjectionParametric.Relations.AlignmentHMask;
                break;

                default:
                    rel |= CameraProjectionParametric.Relations.AlignmentHCenter;
                break;
            }            

            switch (settings & Layer3DRoot.DefaultCameraSettings.AlignmentVMask)
            {
                case Layer3DRoot.DefaultCameraSettings.AlignmentVTop:
                    rel |= CameraProjectionParametric.Relations.AlignmentVTop;
                break;

                case Layer3DRoot.DefaultCameraSettings.AlignmentVMask:
                    rel |= CameraProjectionParametric.Relations.AlignmentVMask;
                break;

                default:
                    rel |= CameraProjectionParametric.Relations.AlignmentVCenter;
                break;
            }            

            // A ProjectionMask value matching neither case leaves both presets as they are, while
            // the relation below is still applied to the current projection.
            switch (settings & Layer3DRoot.DefaultCameraSettings.ProjectionMask)
            {
                case Layer3DRoot.DefaultCameraSettings.ProjectionPerspective:
                    _Projection.SelectPreset<CameraProjectionFOV>();
                    var viewFov = _View.SelectPreset<CameraViewPanTiltRoll>();
                    // With any relation other than None the view's Z position is set, to 0 for
                    // perspective and −30 for orthographic; with None the preset keeps its current
                    // Z.
                    if ((rel & CameraProjectionParametric.Relations.RelationMask) != CameraProjectionParametric.Relations.RelationNone)
                        viewFov.PositionZ = 0;
                    break;

                case Layer3DRoot.DefaultCameraSettings.ProjectionOrthogonal:
                    _Projection.SelectPreset<CameraProjectionOrthogonal>();
                    var viewOrtho = _View.SelectPreset<CameraViewPanTiltRoll>();
                    if ((rel & CameraProjectionParametric.Relations.RelationMask) != CameraProjectionParametric.Relations.RelationNone)
                        viewOrtho.PositionZ = -30;
                    break;
            }

            CameraProjectionParametric proj = Projection as CameraProjectionParametric;
            if (proj != null)
                proj.Relation = rel;
        }



        /// <summary>
        /// Runs only on the renderer's main thread; calls from other threads keep the previous
        /// geometry. The resource manager gets the old resource for reuse, the current parameter
        /// set and RG.SINGLETON as generator.
        /// </summary>
        private void UpdateVisualizationGeometry(VRenderer renderer, VDevice device)
        {
            if (VRenderer.IsMainThread)
            {
                _visualizationGeometry =
                (VResLines)renderer.ResourceManager.GetResource(this, _visualizationGeometry, RG.SINGLETON, _visualizationParamSet, device);
            }
        }

        /// <summary>
        /// Each abs node of the camera is an ABS that reads and writes this camera's state.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }


        /// <summary>
        /// The perspective matrices built in this file put 1 into M34 and orthographic ones 0, so a
        /// zero M34 marks an orthographic matrix.
        /// </summary>
        public static bool IsProjectionMatrixOrthogonal(Matrix matrix)
        {
            return matrix.M34 == 0.0f;
        }

        /// <summary>
        /// Reverses the element layouts of CameraProjectionFOV.CreateProjectionMatrix and
        /// Matrix.OrthoOffCenterLH. Left, right, top and bottom come back at the near plane for
        /// perspective input and as view-space extents for orthographic input; fov is the vertical
        /// angle in radians and NaN for orthographic input.
        /// </summary>
        public static void DecomposeProjectionMatrix(Matrix matrix, out bool isOrthogonal, out bool isLeftHanded, out float near, out float far, out float left, out float right, out float top, out float bottom, out float aspect, out float fov)
        {
            isOrthogonal = matrix.M34 == 0.0f;

            if (isOrthogonal)
            {
                // Orthographic example: OrthoOffCenterLH(−5, 5, −5, 5, 1, 3) has M11 0.2, M33 0.5,
                // M43 −0.5 and zero M41 and M42, giving near 1, far 3, left −5, right 5, top 5 and
                // bottom −5. A positive M33 is read as left-handed.
                isLeftHanded = matrix.M33 > 0.0f;
                near = (0.0f - matrix.M43) / matrix.M33;
                far = (1.0f - matrix.M43) / matrix.M33;
                left = (0.0f - (1.0f + matrix.M41)) / matrix.M11;
                right = (1.0f - matrix.M41) / matrix.M11;
                top = (1.0f + matrix.M42) / matrix.M22;
                bottom = (0.0f - (1.0f - matrix.M42)) / matrix.M22;
                fov = float.NaN; //there is no fov in an ortho
            }
            else
            {
                isLeftHanded = matrix.M34 > 0.0f;
                // Perspective example: CreateProjectionMatrix with 90° vertical, aspect 1, near 1
                // and far 3 has M11 and M22 1, M33 1.5, M43 −1.5 and no shift, giving near 1.5 /
                // 1.5 = 1, far 1 × 1.5 / 0.5 = 3, left −1, right 1, top 1, bottom −1 and fov 2 ×
                // atan(1) = π/2.
                near = (0.0f - matrix.M43) / matrix.M33;
                far = near * matrix.M33 / (matrix.M33 - 1.0f);
                left = (0.0f - near * (1.0f - matrix.M31)) / matrix.M11;
                right = (near * (1.0f + matrix.M31)) / matrix.M11;
                top = (near * (1.0f + matrix.M32)) / matrix.M22;
                bottom = (0.0f - near * (1.0f - matrix.M32)) / matrix.M22;
                fov = (float)Math.Atan(Math.Abs(top - bottom) / 2.0f / near) * 2.0f;
            }

            // Width over height of the recovered extents, 1 in both examples above; a zero height
            // gives an infinite or NaN aspect.
            aspect = Math.Abs(left - right) / Math.Abs(top - bottom);
        }
        #endregion








        #region ParamSet ...
        /// <summary>
        /// Frustum extents for the wireframe and the key under which the resource manager keeps its
        /// geometry. Equals compares only the six floats; NumVerts and NumLines are fixed at 8 and
        /// 11 by the constructor, and a default instance has zero counts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ParameterSet : IResourcePSName
        {
            public float Near, Far, Left, Right, Top, Bottom;
            /// <summary>
            /// Must stay equal to the 8 vertices written by FillVertexBuffer and the 11 index pairs
            /// written by FillIndexBuffer.
            /// </summary>
            public readonly int NumVerts, NumLines;

            public ParameterSet(float near, float far, float left, float right, float top, float bottom)
            {
                this.Near = near;
                this.Far = far;
                this.Left = left;
                this.Right = right;
                this.Top = top;
                this.Bottom = bottom;
                this.NumVerts = 8;
                this.NumLines = 11;
            }

            public override string ToString()
            {
                return string.Format("PS Camera");
            } // ToString

            public override bool Equals(object obj)
            {
                if (!(obj is ParameterSet))
                    return false;

                var rhs = (ParameterSet)obj;
                return
                    this.Left == rhs.Left &&
                    this.Right == rhs.Right &&
                    this.Top == rhs.Top &&
                    this.Bottom == rhs.Bottom &&
                    this.Near == rhs.Near &&
                    this.Far == rhs.Far;
            }

            /// <summary>
            /// Coarse hash from truncated values; equal sets have equal fields and therefore equal
            /// hashes. Example: Left −1, Bottom −1, Near 1 gives −1 + (−10) + 100 = 89.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)Left + (int)(Bottom * 10f) +
                       (int)(Near * 100f);
            }

            /// <summary>
            /// Returns the same name for any parameter set.
            /// </summary>
            public string GetResourcePSName()
            {
                return string.Format("Camera");
            }
        } // ParamSet
        #endregion

        #region ResourceGenerator
        /// <summary>
        /// Written by ABS.Validate2 while the renderer shows non-drawables, and read by
        /// UpdateVisualizationGeometry.
        /// </summary>
        private ParameterSet _visualizationParamSet;

        /// <summary>
        /// Stateless generator for the frustum wireframe, used through its single shared instance;
        /// the private constructor prevents others.
        /// </summary>
        public class RG : IResourceGenerator
        {
            public static readonly RG SINGLETON = new RG();

            private RG()
            {
            }

            /// <summary>
            /// Reuses the given resource when it is a VResLines and creates one otherwise, then
            /// loads a 16-bit indexed line list of NumVerts vertices and NumLines × 2 indices (8
            /// and 22 for a constructed set) as one subset. The cast throws InvalidCastException
            /// when parameterSet is not a ParameterSet.
            /// </summary>
            public unsafe VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var specificParameterSet = (ParameterSet)parameterSet;
                var axisMask = Vector3Ex.Empty;
                var shearMask = Vector3Ex.Empty;

                var geoImpl = (reuse is VResLines) ? (reuse as VResLines) : new VResLines(manager, device);
                var geoHandle = geoImpl.GetGeo();
                
                var para = new GeometryPara()
                {
                    UpdatePattern = BufferUpdatePattern.PerResource,
                    Topology = Topology.LineList,
                    VertexFormat = VertexFormat.Position | VertexFormat.Diffuse,
                    IndexFormat = IndexFormat.Index16,

                    VertexCount = specificParameterSet.NumVerts,
                    IndexCount = specificParameterSet.NumLines * 2,
                    SubsetCount = 1,
                };

                VertexPC* vertices;
                ushort* indices;
                GeometrySubset* subsets;

                // BeginLoad hands out pointers into buffers sized from para; the fill helpers
                // write exactly VertexCount vertices and IndexCount indices into them.
                geoHandle.BeginLoad(ref para, (void**)&vertices, (void**)&indices, &subsets);
                try
                {
                    FillVertexBuffer(vertices, specificParameterSet);
                    FillIndexBuffer(indices, specificParameterSet);

                    // One subset covers all indices and vertices.
                    subsets[0].IndexFirst = 0;
                    subsets[0].IndexCount = para.IndexCount;
                    subsets[0].VertexFirst = 0;
                    subsets[0].VertexCount = para.VertexCount;
                }
                catch
                {
                    geoHandle.CancelLoad();
                }
                geoHandle.EndLoad(-1, -1, -1);

                return geoImpl;
            }



            /// <summary>
            /// The geometry is placed in the managed memory pool and its generation time is booked
            /// under the geometry performance token.
            /// </summary>
            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }
            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }


            /// <summary>
            /// Vertex 0 is the eye at the origin; vertices 1 to 4 are the near rectangle's corners
            /// at 0.999 of the near distance; vertices 5 to 7 form a small triangle above the top
            /// edge, with its base from x −0.2 to 0.2 at top + 0.1 and its apex at top + 0.3. All
            /// vertices share one colour constant.
            /// </summary>
            private static unsafe void FillVertexBuffer(VertexPC* verts, ParameterSet paramSet)
            {
                float near = paramSet.Near *0.999f;
                int v = 0;
                const uint color = 0xffffffff;

                verts[v++].Set(0, 0, 0, color);
                verts[v++].Set(paramSet.Left, paramSet.Bottom, near, color);
                verts[v++].Set(paramSet.Right, paramSet.Bottom, near, color);
                verts[v++].Set(paramSet.Right, paramSet.Top, near, color);
                verts[v++].Set(paramSet.Left, paramSet.Top, near, color);
                verts[v++].Set(-0.2f, 0.1f + paramSet.Top, near, color);
                verts[v++].Set(0.2f, 0.1f + paramSet.Top, near, color);
                verts[v++].Set(0, 0.30f + paramSet.Top, near, color);

            }

            /// <summary>
            /// Eleven index pairs in three blocks: four lines from the eye to the corners, the four
            /// edges of the near rectangle and the three edges of the triangle. Changing the vertex
            /// order or counts needs matching changes in FillVertexBuffer and in ParameterSet's
            /// counts.
            /// </summary>
            private static unsafe void FillIndexBuffer(ushort* indices, ParameterSet paramSet)
            {
                *indices++ = 0; *indices++ = 1;
                *indices++ = 0; *indices++ = 2;
                *indices++ = 0; *indices++ = 3;
                *indices++ = 0; *indices++ = 4;

                *indices++ = 1; *indices++ = 2;
                *indices++ = 2; *indices++ = 3;
                *indices++ = 3; *indices++ = 4;
                *indices++ = 4; *indices++ = 1;

                *indices++ = 5; *indices++ = 6;
                *indices++ = 6; *indices++ = 7;
                *indices++ = 7; *indices++ = 5;

            }
        } // ResourceGenerator
        #endregion








        #region ABS Node
        /// <summary>
        /// Abs node for one placement of the camera. Each node caches its own world matrix, but
        /// only the camera's first node writes view, projection and origin into the shared
        /// cameraInfo. It also forwards the world, view and viewport parts of the abs chain through
        /// the IAbs interfaces.
        /// </summary>
        private class ABS : AbsNode, IAbsWorld, IAbsBaseExt, IAbsBase, IAbsView, IAbsViewport, IAbsCamera
        {
            private Camera camera;

            /// <summary>
            /// Fallback world-to-camera matrix used when tracking yields no data: identity axes and
            /// 30 along Z in the translation row, the same matrix the pan/tilt/roll default
            /// position (0, 0, −30) produces.
            /// </summary>
            private static Matrix44A defaultWs2Cs = new Matrix44A() { i = new Vector40(1.0f, 0.0f, 0.0f), j = new Vector40(0.0f, 1.0f, 0.0f), k = new Vector40(0.0f, 0.0f, 1.0f), l = new Vector41(0.0f, 0.0f, 30.0f) };
            public ABS(Camera camera)
                : base(camera)
            {
                this.camera = camera;
            }


            /// <summary>
            /// Unless manually blocked, it rebuilds camera state for the invalid abs groups in this
            /// order: cache the world matrix, gather tracking data when a tracked preset is
            /// involved, write the view and then the projection from the first node, invalidate the
            /// reverse node's bounding box layer, and raise CameraParamsChanged.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    if (camera == null)
                        throw new NullReferenceException("Camera is null!");

                    bool needtocreatepipe = false;
                    // The first node also uses the world matrix as the wireframe's model-to-world
                    // matrix, which the view block below may replace.
                    if ((InvalidGroups & AbsGroup.World) != 0)
                    {
                        worldMatrix = World.WorldMatrix;
                        if (camera.AbsNodes.IndexOf(this) == 0)
                            camera._gfxState.SetMs2Ws(ref worldMatrix);
                    }


                    // Filled only in the tracked branch; the view and projection blocks read it
                    // only for tracked presets, so its default content is never used otherwise.
                    Zalrafen.Video.VideoPipe.TrackingData tracking = new Zalrafen.Video.VideoPipe.TrackingData();
                    if ((InvalidGroups & (AbsGroup.World | AbsGroup.View | AbsGroup.Projection | AbsGroup.Viewport | AbsGroup.Camera | AbsGroup.Inactive)) != 0 &&
                       (camera.View is CameraViewTracked || camera.Projection is CameraProjectionTracked))
                    {
                        var trackedProj = camera.Projection as CameraProjectionTracked;
                        if (trackedProj != null)
                        {
                            tracking.ZNear = trackedProj.near;
                            tracking.ZFar = trackedProj.far;
                        }
                        else
                        {
                            // With only the view tracked there is no tracked projection to supply
                            // a depth range, so these fixed values are requested instead.
                            tracking.ZNear = 0.125f;
                            tracking.ZFar = 100f;
                        }

                        var stream = MachineManager.LocalInternal.VideoPipe.GetTrackingStream();
                        // A present stream that delivers data marks the camera tracked, which
                        // enables the Z pass in ValidateComponent2.
                        if ((stream != null) && stream.GetTrackingData(ref tracking))
                        {
                            camera.cameraIsTracked = true;
                            // With non-zero lens distortion in the tracking data the full
                            // distortion is fetched from the machine manager; if that call fails
                            // the earlier distortion stays. Zero distortion switches it off.
                            if (tracking.LensDistortion != 0)
                            {
                                Matrix44 ws2cs, cs2ss;
                                var dist = CameraInfo.Distortion.Off;
                                float[] invClipFlags;
                                if (MachineManager.LocalInternal.GetTrackingData(out ws2cs, out cs2ss, out dist, out invClipFlags, 0))
                                    camera.cameraInfo.SetDistort(0, ref dist, invClipFlags);
                            }
                            else
                                camera.cameraInfo.SetDistortOff();
                        }
                        else
                        {
                            // Without data, both matrix slots (0 and 1) get the default view and a
                            // projection built from the display aspect and the requested depth
                            // range, and cameraIsTracked is cleared so the Z pass does not push
                            // these fallbacks into the presets.
                            float aspect = 1.0f / Viewport.Layoutengine.displayAspectWithoutPixel;
                            tracking.Ws2Cs0 = tracking.Ws2Cs1 = defaultWs2Cs;
                            tracking.Cs2Ss0 = tracking.Cs2Ss1 = Matrix44.Projection(2.0f, aspect, tracking.ZNear, tracking.ZFar);
                            camera.cameraIsTracked = false;
                        }


                        // Tracked cameras take stereo from the tracking data and are marked
                        // self-moving.
                        camera.cameraInfo.SetStereo(tracking.Stereo != 0);
                        camera.cameraInfo.SetSelfMoving(true);
                        needtocreatepipe = true;
                    }
                    else
                    {
                        // Non-tracked cameras are mono and not self-moving; the pipe flag is still
                        // set, so the event at the end fires here too.
                        camera.cameraInfo.SetStereo(false);
                        camera.cameraInfo.SetSelfMoving(false);
                        needtocreatepipe = true;
                    }



                    // Only the first abs node writes the view. Without a view preset the inverse
                    // world matrix is used; a tracked view takes both tracking matrices with
                    // OriginMatrix on the left; a parametric view uses inverse world ×
                    // useViewMatrix; any other view, such as CameraViewMatrix, uses useViewMatrix
                    // without the world transform.
                    if ((InvalidGroups & (AbsGroup.World | AbsGroup.View | AbsGroup.Inactive)) != 0 && camera.AbsNodeCount > 0 && camera.AbsNodes.Nodes[0] == this)
                    {
                        needtocreatepipe = true;
                        if (camera.View == null)
                        {
                            var inv = worldMatrix;
                            inv.Invert();
                            camera.cameraInfo.SetView(inv);
                        }
                        else if (camera.View is CameraViewTracked)
                        {
                            Matrix opm = camera.OriginMatrix;

                            if (camera.OriginMatrixIsIdentity)
                                camera.cameraInfo.SetView(tracking.Ws2Cs0.ToSlim(), tracking.Ws2Cs1.ToSlim());
                            else
                            {
                                var v0 = Matrix.Multiply(camera.OriginMatrix, tracking.Ws2Cs0.ToSlim());
                                var v1 = Matrix.Multiply(camera.OriginMatrix, tracking.Ws2Cs1.ToSlim());
                                camera.cameraInfo.SetView(v0, v1);
                            }
                        }
                        else if (camera.View is CameraViewParametric)
                        {
                            var inv = worldMatrix;
                            inv.Invert();
                            camera.cameraInfo.SetView(Matrix.Multiply(inv, camera.useViewMatrix));
                        }
                        else
                            camera.cameraInfo.SetView(camera.useViewMatrix);

                        // The origin matrix is passed on separately, in addition to being folded
                        // into the view.
                        camera.cameraInfo.SetOrigin(camera.OriginMatrix);


                        // Inverting the final view gives the camera's world pose, so the
                        // wireframe's vertices, built around the origin, are placed at the
                        // camera's position and orientation.
                        Matrix inverse = Matrix.Invert(camera.FinalViewMatrix);
                        camera._gfxState.SetMs2Ws(ref inverse);
                    }


                    // Only the first abs node writes the projection. Tracked projections use both
                    // tracking matrices directly; other presets build theirs from the viewport's
                    // layout engine.
                    if ((InvalidGroups & (AbsGroup.Projection | AbsGroup.Viewport | AbsGroup.Camera | AbsGroup.Inactive)) != 0 && camera.AbsNodeCount > 0 && camera.AbsNodes.Nodes[0] == this)
                    {
                        needtocreatepipe = true;

                        if (camera.Projection is CameraProjectionTracked)
                            camera.cameraInfo.SetProj(tracking.Cs2Ss0.ToSlim(), tracking.Cs2Ss1.ToSlim());
                        else
                        {
                            var projMatrix = camera.Projection.GetProjectionMatrix(Viewport.Layoutengine);
                            camera.cameraInfo.SetProj(projMatrix);
                        }

                        bool dPTau, dPTis;
                        float dPFnear, dPFfar, dPFleft, dPFright, dPFtop, dPFbot, dPFaspect, dPFfov;
                        // The final projection is decomposed so the wireframe matches it; this
                        // only happens while the renderer shows non-drawables, otherwise the
                        // parameter set and geometry stay as they were.
                        DecomposeProjectionMatrix(camera.FinalProjMatrix, out dPTis, out dPTau, out dPFnear, out dPFfar, out dPFleft, out dPFright, out dPFtop, out dPFbot, out dPFaspect, out dPFfov);
                        if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.ShowNonDrawables) != 0)
                        {
                            camera._visualizationParamSet = new ParameterSet(dPFnear, dPFfar, dPFleft, dPFright, dPFtop, dPFbot);
                            camera.UpdateVisualizationGeometry(renderer, device);
                        }
                    }



                    // Changes to world, view, projection or camera invalidate the reverse node's
                    // bounding box validation layer, when a reverse node exists.
                    if ((InvalidGroups & (AbsGroup.World | AbsGroup.View | AbsGroup.Projection | AbsGroup.Camera)) != 0 && RevNode != null)
                        RevNode.Invalidate(camera.absNodes.BBValidationLayer, false);


                    // needtocreatepipe is set on both tracking branches above, so subscribers are
                    // notified after every unblocked validation.
                    if (needtocreatepipe && camera != null)
                    {
                        // Force Recreate VideoPipe
                        if (camera.CameraParamsChanged != null)
                            camera.CameraParamsChanged(camera, EventArgs.Empty);
                    }
                }
            }


            Matrix worldMatrix;
            /// <summary>
            /// Draws the frustum wireframe. It returns early when there is no geometry, when
            /// non-drawables are hidden, or when the camera is the active camera of its 3D layer;
            /// it always returns true.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (camera._visualizationGeometry == null ||
                    !renderer.InRendererEditModeFlags.HasFlag(VRendererEditModeFlags.ShowNonDrawables))
                    return true;

                var layer = LayerManager.GetLayerForComponent(camera) as Layer3D;
                if (layer != null && layer.RootNode.Camera.IsActiveCamera(camera))
                    return true;

                // Device render state is applied first, then the device's current camera matrices
                // are copied into the wireframe's gfx state, so the wireframe is seen through the
                // camera currently rendering rather than through this one.
                device.VRS.Apply();

                camera._gfxState.MtxCs2Ss0 = device.GfxState.MtxCs2Ss0;
                camera._gfxState.MtxCs2Ss1 = device.GfxState.MtxCs2Ss1;
                camera._gfxState.MtxWs2Cs0 = device.GfxState.MtxWs2Cs0;
                camera._gfxState.MtxWs2Cs1 = device.GfxState.MtxWs2Cs1;

                camera._gfxState.Set();

                camera._visualizationGeometry.Draw();

                return true;
            }

            #region IAbsWorld
            /// <summary>
            /// The IAbs members below forward to the world, view and viewport parts of the abs
            /// chain without adding state.
            /// </summary>
            public Matrix WorldMatrix { get { return World.WorldMatrix; } }
            public GeoSystem GetGeoSystem { get { return World.GetGeoSystem; } }
            public void ApplyWorld(VDevice device)
            {
                World.ApplyWorld(device);
            }
            #endregion
            #region IAbsView
            public Matrix ViewMatrix { get { return View.ViewMatrix; } }
            public Vector3 ViewDirection { get { return View.ViewDirection; } }
            public Vector3 ViewPosition { get { return View.ViewPosition; } }
            public Matrix ViewOrigin { get { return View.ViewOrigin; } }
            public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
            {
                View.ApplyView(device, allowedSetup);
            }
            #endregion
            #region IAbsViewport

            public Viewport RootViewport { get { return Viewport.RootViewport; } }
            public Viewport ViewportD3D { get { return Viewport.ViewportD3D; } }
            Viewport IAbsViewport.GetViewport(VDevice device, bool inClusterSpace) { return Viewport.GetViewport(device, inClusterSpace); }
            public void ApplyViewport(VDevice device)
            {
                Viewport.ApplyViewport(device);
            }
            public bool Cleared { get { return Viewport.Cleared; } set { Viewport.Cleared = value; } }

            public LayoutEngine Layoutengine { get { return Viewport.Layoutengine; } }
            public bool isUnitPixels { get { return this.Camera.isUnitPixels; } }
            #endregion
        }
        #endregion











        #region IDeactivated/Activated/DeviceReset
        /// <summary>
        /// Nothing to do on deactivation.
        /// </summary>
        public void Deactivate()
        {
        }

        /// <summary>
        /// Invalidating the projection's A flag makes it rebuild its matrix on the next validation
        /// after a device reset.
        /// </summary>
        public void DeviceReset(VRenderer renderer)
        {
            if (Projection != null)
                Projection.Invalidate(BGroup.A);
        }

        /// <summary>
        /// Only a FOV projection with non-fixed aspect is invalidated, since its aspect is read
        /// from the output or the layer whenever the matrix is built; fixed aspect and other
        /// presets keep their matrix.
        /// </summary>
        public void Activate(VRenderer renderer, int delay)
        {
            if ((Projection is CameraProjectionFOV) && ((Projection as CameraProjectionFOV).AspectRelation != CameraProjectionFOV.AspectType.Fixed))
                Projection.Invalidate(BGroup.A);
        }

        /// <summary>
        /// Same as DeviceReset for a newly created device.
        /// </summary>
        public void DeviceCreated(VRenderer renderer)
        {
            if (Projection != null)
                Projection.Invalidate(BGroup.A);
        }

        public void SceneHierarchyModified()
        {
        }


        #endregion

        #region IPipeIndexDependant
        /// <summary>
        /// Same rule as Activate, applied when the pipe index changes.
        /// </summary>
        public void PipeIndexChanged(int? newPipeIndex)
        {
            if ((Projection is CameraProjectionFOV) && ((Projection as CameraProjectionFOV).AspectRelation != CameraProjectionFOV.AspectType.Fixed))
                Projection.Invalidate(BGroup.A);
        }
        #endregion

        #region GetCameraName
        public string GetCameraName(VComponent caller)
        {
            var layerOfCaller = LayerManager.GetLayerForComponent(caller);

            // A null caller fails the first test; the module tests still apply.
            if (
                // the caller is in the same layer as the camera
                (caller != null && LayerManager.GetLayerForComponent(this) == layerOfCaller) ||
                (
                (Site as VModule)!=null // We are only in a module
                && 
                (
                // and if it's a c# script (extension point)
                    ((Site as VModule).TreeExtensionPoint != null) || 
                    // or if the compared component is in the same layer of the camera
                    LayerManager.GetLayerForComponent((Site as VScene)?.SceneHandle?.Port as VComponent) == layerOfCaller
                )
                )
               )
            {
                return this.Name;
            }
            var layer = LayerManager.GetLayerForComponent(this) as Layer3D;

            if (layer != null && !string.IsNullOrWhiteSpace(layer.Name))
                return '@' + layer.Name;

            return "";
        }
        #endregion

        /// <summary>
        /// Runs action on the root of the camera's 3D layer and reports whether such a layer
        /// exists; called without an action it is a plain membership test.
        /// </summary>
        private bool GetRoot3D(Action<Layer3DRoot> action = null)
        {
            var layer = LayerManager.GetLayerForComponent(this) as Layer3D;
            if (layer != null)
            {
                action?.Invoke(layer.RootNode);
                return true;
            }
            return false;
        }
        /// <summary>
        /// GetCameraName can return Name, so after a rename the layer camera's A flag is
        /// invalidated before the base handler runs.
        /// </summary>
        protected override void OnNameChanged()
        {
            GetRoot3D(root3D =>
            {
                root3D.Camera.Invalidate(BGroup.A);
            });
            base.OnNameChanged();
        }
        /// <summary>Raised after the camera has been moved to another parent.</summary>
        public event EventHandler ParentChanged;

        /// <summary>
        /// A new parent can put the camera in another layer, which changes GetCameraName; the new
        /// layer's camera is invalidated before the base handler runs, and ParentChanged is raised
        /// last.
        /// </summary>
        protected override void OnParentChanged()
        {
            GetRoot3D(root3D =>
            {
                root3D?.Camera.Invalidate(BGroup.A);
            });
            base.OnParentChanged();
            ParentChanged?.Invoke(this, EventArgs.Empty);
        }


        #region IDynamicIcon

        #region ICustomVerbs

        /// <summary>
        /// Returns this camera; assignments are ignored.
        /// </summary>
        object ICustomVerbs.Instance { get { return this; } set { } }
        int ICustomVerbs.DefaultToolboxVerb { get { return 0; } }

        private CustomVerb[] verbs;
        /// <summary>
        /// The verb array is built once and reused; its single verb is enabled on each call only
        /// when the camera is in a 3D layer.
        /// </summary>
        CustomVerb[] ICustomVerbs.GetVerbs()
        {
            
            if (verbs == null)
                verbs = new CustomVerb[]
                {
                    new CustomVerb("Activate Camera"),
                };
            verbs[0].Enabled = this.GetRoot3D();
            return verbs;
        }

        /// <summary>
        /// Index 0 makes this camera the layer's active camera when the layer uses
        /// LayerCameraDefault and it is not already active. The stored name is GetCameraName(this),
        /// which returns the plain Name because caller and camera share a layer.
        /// </summary>
        void ICustomVerbs.InvokeVerb(int index)
        {
            if (index == 0)
                GetRoot3D(root3D =>
                {
                    if (!root3D.Camera.IsActiveCamera(this))
                    {
                        if(root3D.Camera is LayerCameraDefault defaultCam)
                        {
                            defaultCam.Camera = GetCameraName(this);
                            Global.GLOBALBRIDGE?.RefreshEditors(this, true);
                        };
                    }
                });
        }
        #endregion

        /// <summary>
        /// Icon index 1 marks the active camera of its 3D layer and 0 anything else, including
        /// cameras outside a 3D layer.
        /// </summary>
        System.Drawing.Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            int index = 0;
            GetRoot3D(root3D =>
            {
                index = root3D.Camera.IsActiveCamera(this) ? 1 : 0;
            });
            return classIconProvider.GetClassIcon(typeof(Camera), index);
        }
        #endregion





    /// <summary>
    /// Base of view presets. Subclasses compute ResultMatrix in Validate, and this base marks the
    /// abs view stale on each pass with the A flag. A view can be extracted into a separate
    /// MatrixView component unless it already is a matrix view.
    /// </summary>
    [MetaData]
    public abstract class CameraView : PropertyGroup
    {

        public CameraView(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 follows the base data, and Deserialize reads it at the same point.
            serializer.WriteVersion((byte)1);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        /// <summary>
        /// Overrides that call this first get the abs view invalidated and the pg flag added for
        /// each pass with A.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                ((Component as VLinkable)?.AbsNodes)?.Invalidate(AbsGroup.View);
                groups |= BGroup.pg;
            }
        }

        #region CustomExtraction

        /// <summary>
        /// Extraction is offered only for a view on a Camera that is not a CameraViewMatrix, which
        /// is the preset extraction leaves behind.
        /// </summary>
        public override MemberExtractionType CanExtract
        {
            get
            {
                var cam = Component as Camera;
                if (cam == null || cam.View is CameraViewMatrix)
                    return MemberExtractionType.None;
                else
                    return MemberExtractionType.Content | MemberExtractionType.PerInstance;
            }
        }

        public override MemberExtraction Extraction
        {
            get
            {
                return new ViewExtraction();
            }
        }

        /// <summary>
        /// Moves a camera's view out into a new MatrixView component that takes over the preset's
        /// values; the camera's view becomes a matrix view bound to that component's result.
        /// </summary>
        private class ViewExtraction : MemberExtraction
        {
            public ViewExtraction() : base(null) { }

            public override bool Extract(List<IMember> members)
            {
                return Extract(GetPropertyGroups(members), members);
            }
            /// <summary>
            /// Each group is tried even after a failure; returns true when at least one succeeded.
            /// </summary>
            private bool Extract(PropertyGroup[] multi, List<IMember> members)
            {
                if (multi == null)
                    return false;

                bool done = false;
                foreach (var pg in multi)
                    if (Extract(pg, members))
                        done = true;

                return done;
            }

            private bool Extract(PropertyGroup srcPG, List<IMember> members)
            {
                if (srcPG == null)
                    return false;

                var cam = srcPG.Component as Camera;
                // Only cameras with at least one link are extracted; a null camera or link list
                // fails the same test.
                if (!(cam?.Links?.Count > 0))
                    return false;
                if (cam.View is CameraViewMatrix)
                    return false;

                // Updates and link updates on the parent scene are suspended for the whole
                // operation and resumed in reverse order in finally, also when an exception
                // escapes.
                var scene = srcPG.Component.Parent;

                scene.Site.BeginUpdate();
                scene.Components.BeginUpdate();
                scene.Site.BeginUpdateLinks();
                try
                {
                    // The new component uses the camera's site and name.
                    var m = new MatrixView(cam.Site, cam.Name);
                    scene.Components.Add(m);

                    using (var issues = new Zalrafen.Kernel.JsonSelection.MigrationIssues())
                    {
                        // The same preset type as the source is selected without migration, then
                        // all values are migrated from the camera's current view; any issues are
                        // logged against the camera as one error with their count and messages.
                        m.ViewProperty.SelectPreset(srcPG.GetType(), migrationData: MigrationData.None).Collapsed = false;
                        Zalrafen.Kernel.JsonSelection.Migrate(cam.View, m.View, issues, MigrationData.All);

                        if (issues.Count > 0)
                            VLog.Error(srcPG.Component, String.Format(SR.E20068, issues.Count, issues.AllMessages));
                    }


                    // Bind
                    cam._View.SelectPreset<CameraViewMatrix>().MatrixProperty.BindTo(m.ResultProperty);

                    // The view group is removed from the list passed in after the bind succeeds.
                    members.Remove(cam._View);
                    return true;
                }
                finally
                {
                    scene.Site.EndUpdateLinks();
                    scene.Components.EndUpdate();
                    scene.Site.EndUpdate();
                }
            }
        }
        #endregion


        /// <summary>
        /// Set by subclasses during validation and read by ValidateComponent2 as the view part of
        /// useViewMatrix.
        /// </summary>
        public SlimDX.Matrix ResultMatrix { get; protected set; }

        /// <summary>
        /// Default for non-tracked views: takes no input and reports no change.
        /// </summary>
        public virtual bool GenerateValue(ref Matrix44 ws2cs)
        {
            return false;
        }
    }

    /// <summary>
    /// Base for views built from editable parameters; ABS combines these with the inverse world
    /// matrix. Version 1 data holds one extra VInt32 after the version.
    /// </summary>
    [MetaData]
    public abstract class CameraViewParametric : CameraView
    {
        public CameraViewParametric(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)2);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int version = deserializer.ReadVersion(2);
            if (version < 2)
            {
                // The extra value is read to keep later reads aligned and disposed by a callback
                // at the last deserialization rank.
                var dummy = (VInt32)deserializer.ReadObject();
                deserializer.AddDeserializationCallback(DeserializationCallbackRank.Last, o => dummy.Dispose(), null);
            }
        }

    }

    /// <summary>
    /// Base of projection presets. Validate marks the abs projection stale, and GetProjectionMatrix
    /// is what ABS calls for non-tracked presets. Extraction works like CameraView's, producing a
    /// MatrixProjection.
    /// </summary>
    [MetaData]
    public abstract class CameraProjection : PropertyGroup
    {
        public CameraProjection(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// Called by ABS.Validate2 with the viewport's layout engine; parametric presets handle a
        /// null engine by skipping the relation step.
        /// </summary>
        public abstract SlimDX.Matrix GetProjectionMatrix(LayoutEngine layoutEngine);

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }


        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                ((Component as VLinkable)?.AbsNodes)?.Invalidate(AbsGroup.Projection);
                groups |= BGroup.pg;
            }
        }

        #region CustomExtraction

        /// <summary>
        /// Same rule as CameraView.CanExtract, with CameraProjectionMatrix as the excluded preset.
        /// </summary>
        public override MemberExtractionType CanExtract
        {
            get
            {
                var cam = Component as Camera;
                if (cam == null || cam.Projection is CameraProjectionMatrix)
                    return MemberExtractionType.None;
                else
                    return MemberExtractionType.Content | MemberExtractionType.PerInstance;
            }
        }

        public override MemberExtraction Extraction
        {
            get
            {
                return new ProjExtraction();
            }
        }

        /// <summary>
        /// Same steps as ViewExtraction: a new MatrixProjection takes over the values and the
        /// camera's projection becomes a matrix projection bound to its result.
        /// </summary>
        private class ProjExtraction : MemberExtraction
        {
            public ProjExtraction() : base(null) { }

            public override bool Extract(List<IMember> members)
            {
                return Extract(GetPropertyGroups(members), members);
            }
            private bool Extract(PropertyGroup[] multi, List<IMember> members)
            {
                if (multi == null)
                    return false;

                bool done = false;
                foreach (var pg in multi)
                    if (Extract(pg, members))
                        done = true;

                return done;
            }

            private bool Extract(PropertyGroup srcPG, List<IMember> members)
            {
                if (srcPG == null)
                    return false;

                var cam = srcPG.Component as Camera;
                if (!(cam?.Links?.Count > 0))
                    return false;
                if (cam.Projection is CameraProjectionMatrix)
                    return false;


                var scene = srcPG.Component.Parent;

                scene.Site.BeginUpdate();
                scene.Components.BeginUpdate();
                scene.Site.BeginUpdateLinks();
                try
                {
                    var m = new MatrixProjection(cam.Site, cam.Name);
                    scene.Components.Add(m);

                    using (var issues = new Zalrafen.Kernel.JsonSelection.MigrationIssues())
                    {
                        m.ProjectionProperty.SelectPreset(srcPG.GetType(), migrationData: MigrationData.None).Collapsed = false;
                        Zalrafen.Kernel.JsonSelection.Migrate(cam.Projection, m.Projection, issues, MigrationData.All);
						
                        if (issues.Count > 0)
                            VLog.Error(srcPG.Component, String.Format(SR.E20068, issues.Count, issues.AllMessages));
                    }


                    // Bind
                    cam._Projection.SelectPreset<CameraProjectionMatrix>().MatrixProperty.BindTo(m.ResultProperty);

                    members.Remove(cam._Projection);
                    return true;
                }
                finally
                {
                    scene.Site.EndUpdateLinks();
                    scene.Components.EndUpdate();
                    scene.Site.EndUpdate();
                }
            }
        }
        #endregion

        /// <summary>
        /// Default for non-tracked projections: takes no input and reports no change.
        /// </summary>
        public virtual bool GenerateValue(ref Matrix44 cs2ss, ref CameraInfo.Distortion lens)
        {
            return false;
        }
    }

    /// <summary>
    /// Base for projections computed from parameters. GetProjectionMatrix is sealed: it builds the
    /// subclass matrix and then applies the Relation flags, which can adjust the matrix to a
    /// resolution taken from the layout engine.
    /// </summary>
    [MetaData]
    public abstract class CameraProjectionParametric : CameraProjection
    {



        protected VInt32 _Relation;
        protected VSingle _Near;
        protected VSingle _Far;

        public CameraProjectionParametric(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            // Defaults: near 0.125, far 10000, relation None on the screen area, centred.
            _Near = new VSingle(BGroup.A, Component, 0.125f);
            _Far = new VSingle(BGroup.A, Component, 10000f);
            _Relation = new VInt32(BGroup.A, Component, (int)(Relations.RelationNone | Relations.RelationAreaScreen | Relations.AlignmentHCenter | Relations.AlignmentVCenter))
            { Favored = true };

        }

        /// <summary>
        /// Four bit groups, each compared after masking: relation in 0x0E, area in 0xC00,
        /// horizontal alignment in 0xC0 and vertical alignment in 0x30. Values inside a group are
        /// codes, not single bits: RelationProject 0x6 contains the bits of RelationNone 0x2 and
        /// RelationLayer 0x4, so HasFlag(RelationNone) is also true for it; compare the masked
        /// value instead.
        /// </summary>
        [System.FlagsAttribute]
        [GroupName((int)Relations.RelationMask, "XY Relation")]
        [GroupName((int)Relations.RelationAreaMask, "Relation Area")]
        public enum Relations : int
        {
            [System.ComponentModel.Browsable(false)]
            RelationMask = 0x0000000E,
            [GroupFlags((int)Relations.RelationMask, true, DisplayName = "None")]
            RelationNone = 0x00000002,
            [GroupFlags((int)Relations.RelationMask, true, DisplayName = "Layer")]
            RelationLayer = 0x00000004,
            [GroupFlags((int)Relations.RelationMask, true, DisplayName = "Project")]
            RelationProject = 0x00000006,
            [GroupFlags((int)Relations.RelationMask, true, DisplayName = "Device")]
            RelationDevice = 0x00000008,
            [System.ComponentModel.Browsable(false)]
            RelationAreaMask = 0x00000C00,
            [GroupFlags((int)Relations.RelationAreaMask, true, DisplayName = "Screen")]
            RelationAreaScreen = 0x00000400,
            [GroupFlags((int)Relations.RelationAreaMask, true, DisplayName = "Layer")]
            RelationAreaLayer = 0x00000800,

            [System.ComponentModel.Browsable(false)]
            AlignmentHMask = 0x000000C0,
            [System.ComponentModel.Browsable(false)]
            [GroupFlags((int)Relations.AlignmentHMask, true, DisplayName = "Left")]
            AlignmentHLeft = 0x00000040,
            [System.ComponentModel.Browsable(false)]
            [GroupFlags((int)Relations.AlignmentHMask, true, DisplayName = "Center")]
            AlignmentHCenter = 0x00000080,
            [System.ComponentModel.Browsable(false)]
            [GroupFlags((int)Relations.AlignmentHMask, true, DisplayName = "Right")]
            AlignmentHRight = 0x000000C0,

            [System.ComponentModel.Browsable(false)]
            AlignmentVMask = 0x00000030,
            [System.ComponentModel.Browsable(false)]
            [GroupFlags((int)Relations.AlignmentVMask, true, DisplayName = "Top")]
            AlignmentVTop = 0x00000010,
            [System.ComponentModel.Browsable(false)]
            [GroupFlags((int)Relations.AlignmentVMask, true, DisplayName = "Center")]
            AlignmentVCenter = 0x00000020,
            [System.ComponentModel.Browsable(false)]
            [GroupFlags((int)Relations.AlignmentVMask, true, DisplayName = "Bottom")]
            AlignmentVBottom = 0x00000030,
        }

        #region "Near" within "Depth Range" cat

        [Sort(10, 1)]
        [System.ComponentModel.DefaultValue(Relations.RelationNone | Relations.RelationAreaScreen | Relations.AlignmentHCenter | Relations.AlignmentVCenter)]
        public Relations Relation
        {
            get { return (Relations)_Relation.Value; }
            set { _Relation.SetValue((int)value); }
        }


        [VCategory("Depth Range")]
        [Sort(20, 2)]
        [System.ComponentModel.DefaultValue(0.125f)]
        public float Near
        {
            get { return _Near.Value; }
            set { _Near.SetValue(value); }
        }

        [VCategory("Depth Range")]
        [Sort(21, 2)]
        [System.ComponentModel.DefaultValue(10000.0f)]
        public float Far
        {
            get { return _Far.Value; }
            set { _Far.SetValue(value); }
        }
        #endregion

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)3);
            serializer.Write(_Near);
            serializer.Write(_Far);
            serializer.Write(_Relation);
        }

        /// <summary>
        /// Version 1 data holds an extra VInt32 before near and far, read and disposed late; data
        /// below version 3 lacks the relation, which then gets the constructor's default.
        /// </summary>
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int version = deserializer.ReadVersion(3);
            if (version < 2)
            {
                var dummy1 = (VInt32)deserializer.ReadObject();
                deserializer.AddDeserializationCallback(DeserializationCallbackRank.Last, o => dummy1.Dispose(), null);
            }
            _Near = (VSingle)deserializer.ReadObject();
            _Far = (VSingle)deserializer.ReadObject();
            _Relation = (version < 3) ? new VInt32(BGroup.A, Component, (int)(Relations.RelationNone | Relations.RelationAreaScreen | Relations.AlignmentHCenter | Relations.AlignmentVCenter)) { Favored = true } : (VInt32)deserializer.ReadObject();
        }

        /// <summary>
        /// The relation step runs on each call, after GetProjectionMatrix_Internal.
        /// </summary>
        public sealed override Matrix GetProjectionMatrix(LayoutEngine layoutEngine)
        {
            return ApplyRelation(GetProjectionMatrix_Internal(layoutEngine), layoutEngine);
        }

        protected abstract Matrix GetProjectionMatrix_Internal(LayoutEngine layoutEngine);

        /// <summary>
        /// Picks a reference resolution from the relation kind (device, layer or project); None
        /// leaves the matrix unchanged. With area Layer the size is scaled by the display rect, and
        /// the result goes to LayerCameraDefault.ApplyPixelSpaceToProjection.
        /// </summary>
        private Matrix ApplyRelation(Matrix proj, LayoutEngine layoutEngine)
        {
            // Without a layout engine the matrix is returned as built.
            if (layoutEngine == null)
                return proj;


            var relation = Relation;
            Zalrafen.Kernel.Engine.Vector2? size = null;

            switch (relation & Relations.RelationMask)
            {
                case Relations.RelationDevice:
                    size = layoutEngine.deviceResolution;
                    break;
                case Relations.RelationLayer:
                    size = layoutEngine.layerResolution;
                    break;
                case Relations.RelationProject:
                    size = layoutEngine.projectResolution;
                    break;
            }

            if (size.HasValue)
            {
                if ((relation & Relations.RelationAreaMask) == Relations.RelationAreaLayer)
                {
                    FRect r = layoutEngine.displayRect;

                    if (relation == Relations.RelationDevice)
                        size = new Zalrafen.Kernel.Engine.Vector2(r.SizeX, r.SizeY);
                    else
                    {
                        float w = layoutEngine.deviceResolution.x;
                        float h = layoutEngine.deviceResolution.y;

                        // Scales the chosen resolution per axis by the display rect's share of the
                        // device resolution. Example: device 1920×1080, project 1280×720 and
                        // display rect 960×540 give (960 × 1280 / 1920, 540 × 720 / 1080) = (640,
                        // 360). A zero device axis yields 0 for that axis.
                        size = new Zalrafen.Kernel.Engine.Vector2((w > 0) ? r.SizeX * size.Value.x / w : 0, (h > 0) ? r.SizeY * size.Value.y / h : 0);
                    }
                }

                var s = size.Value;

                proj = LayerCameraDefault.ApplyPixelSpaceToProjection(proj, s);
            }
            return proj;
        }
    }
    
    /// <summary>
    /// Perspective projection from a field of view. Validate snapshots all parameters and
    /// GetProjectionMatrix_Internal builds from the snapshot, so edits take effect after the next
    /// pass with the A flag.
    /// </summary>
    [MetaData]
    public class CameraProjectionFOV : CameraProjectionParametric, IManagedCategories, IFinalDeserializationCallback
    {
        /// <summary>
        /// Degrees per radian; dividing an angle in degrees by it gives radians.
        /// </summary>
        const float RAD = 180 / (float)Math.PI;

        protected VSingle _Aspect;
        protected VInt32 _AspectRelation;

        protected VSingle _Fov;
        protected VInt32 _FovAxis;
        protected VSingle _X;
        protected VSingle _Y;


        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraProjectionFOV(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            // Defaults: 45° on the vertical axis, aspect 1 relative to the layer, centred.
            _FovAxis = new VInt32(BGroup.A, Component, (int)FovAxisType.Vertical) { Favored = true };
            _Fov = new VSingle(BGroup.A, Component, 45.0f) { Favored = true };

            _AspectRelation = new VInt32(BGroup.A, Component, (int)AspectType.RelativLayer) { Favored = true };
            _Aspect = new VSingle(BGroup.A, Component, 1.0f) { Favored = true };

            _X = new VSingle(BGroup.A, Component, 0.0f);
            _Y = new VSingle(BGroup.A, Component, 0.0f);
        }

        #region "Aspect" within "General" cat
        [Sort(30, 3)]
        [System.ComponentModel.DefaultValue(1.0f)]
        public float Aspect
        {
            get { return _Aspect.Value; }
            set { _Aspect.SetValue(value); }
        }

        [Sort(31, 3)]
        [System.ComponentModel.DefaultValue(AspectType.RelativLayer)]
        public AspectType AspectRelation
        {
            get { return (AspectType)_AspectRelation.Value; }
            set { _AspectRelation.SetValue((int)value); }
        }

        /// <summary>
        /// The numeric values are what gets stored, and they differ from the declaration order;
        /// stored data depends on the numbers, not on positions.
        /// </summary>
        public enum AspectType : int
        {
            [Zalrafen.Kernel.CModel.DisplayName("aspect is multiplied with aspect of current layer")]
            RelativLayer = 2,
            [Zalrafen.Kernel.CModel.DisplayName("aspect is multiplied with aspect of actual output")]
            Relativ = 0,
            [Zalrafen.Kernel.CModel.DisplayName("the aspect is fixed")]
            Fixed = 1
        };
        #endregion

        #region "Fov" within "General" cat

        [Sort(32, 3)]
        [System.ComponentModel.DefaultValue(45.0f)]
        public float Fov
        {
            get { return _Fov.Value; }
            set { _Fov.SetValue(value); }
        }

        [Sort(33, 3)]
        [System.ComponentModel.DefaultValue(FovAxisType.Vertical)]
        public FovAxisType FovAxis
        {
            get { return (FovAxisType)_FovAxis.Value; }
            set { _FovAxis.SetValue((int)value); }
        }

        public enum FovAxisType : int
        {
            [Zalrafen.Kernel.CModel.DisplayName("Field Of View is specified in Y (vertical) angle")]
            Vertical = 0,
            [Zalrafen.Kernel.CModel.DisplayName("Field Of View is specified in X (horizontal) angle")]
            Horizontal = 1
        };
        #endregion

        #region "Center" cat

        [Sort(40, 4)]
        [DefaultValue(0.00f)]
        [Percentage]
        public float X { get { return _X.Value; } set { _X.SetValue(value); } }

        [Sort(41, 4)]
        [DefaultValue(0.00f)]
        [Percentage]
        public float Y { get { return _Y.Value; } set { _Y.SetValue(value); } }

        #endregion

        /// <summary>
        /// Write order: fov, aspect, axis, aspect relation, X, Y. Version 1 data has one extra
        /// VSingle between aspect relation and X.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)2);
            serializer.Write(_Fov);
            serializer.Write(_Aspect);
            serializer.Write(_FovAxis);
            serializer.Write(_AspectRelation);
            serializer.Write(_X);
            serializer.Write(_Y);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            int version = deserializer.ReadVersion(2);
            _Fov = (VSingle)deserializer.ReadObject();
            _Aspect = (VSingle)deserializer.ReadObject();
            _FovAxis = (VInt32)deserializer.ReadObject();
            _AspectRelation = (VInt32)deserializer.ReadObject();
            // The extra value is kept as late data under "AspectResult" so the final
            // deserialization callback can dispose it.
            if (version < 2)
                deserializer.AddLateData(this, "AspectResult", (VSingle)deserializer.ReadObject());

            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Runs after deserialization completes and disposes the "AspectResult" value when one was
        /// stored.
        /// </summary>
        void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
        {
            VSingle aspectResult;
            var des = (IDeserializer)sender;
            if (des.TryGetLateData<VSingle>(this, "AspectResult", out aspectResult))
            {
                aspectResult.Dispose();
            }
        }

        protected override Matrix GetProjectionMatrix_Internal(LayoutEngine layoutEngine)
        {
            return CreateProjectionMatrix(fov, localAspect, near, far, sx, sy, fovAxis, aspectType, layoutEngine);
        }


        float fov, localAspect, near, far, sx, sy;
        Camera.CameraProjectionFOV.AspectType aspectType;
        Camera.CameraProjectionFOV.FovAxisType fovAxis;
        /// <summary>
        /// X and Y are percentages, so a value of 50 becomes a centre shift of 0.5.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                fov = _Fov.Value;
                localAspect = _Aspect.Value;
                near = _Near.Value;
                far = _Far.Value;

                sx = _X.Value / 100.0f;
                sy = _Y.Value / 100.0f;

                aspectType = this.AspectRelation;
                fovAxis = this.FovAxis;

                groups |= BGroup.pg;
            }
        }

        /// <summary>
        /// Default perspective: 45° vertical, near 1, far 10000, aspect relative to the layer.
        /// </summary>
        internal static Matrix CreateDefaultProjectionMatrix(float aspect, LayoutEngine layoutEngine)
        {
            return CreateProjectionMatrix(45f, aspect, 1f, 10000f, 0, 0, Camera.CameraProjectionFOV.FovAxisType.Vertical, Camera.CameraProjectionFOV.AspectType.RelativLayer, layoutEngine);
        }

        /// <summary>
        /// Builds a left-handed perspective matrix with depth mapped to 0..1 and an optional centre
        /// shift. Without a layout engine the aspect is taken as fixed whatever aspectType says.
        /// </summary>
        internal static Matrix CreateProjectionMatrix(float fovDEG, float localAspect, float near, float far, float ctrX, float ctrY, Camera.CameraProjectionFOV.FovAxisType fovAxis, Camera.CameraProjectionFOV.AspectType aspectType, LayoutEngine layoutEngine)
        {
            if (layoutEngine == null)
                aspectType = Camera.CameraProjectionFOV.AspectType.Fixed;


            switch (aspectType)
            {
                // Relativ multiplies by the machine's projection aspect; RelativLayer by the fit
                // rect's width over height, or by 1 when that height is not positive.
                case CameraProjectionFOV.AspectType.Relativ:
                    localAspect *= MachineManager.LocalInternal[null].GetProjectionAspect();
                    break;
                case CameraProjectionFOV.AspectType.RelativLayer:
                    localAspect *= (layoutEngine.fitRect.SizeY > 0 ? (layoutEngine.fitRect.SizeX / layoutEngine.fitRect.SizeY) : 1);
                    break;
                default: break;
            }


            Matrix projection = MatrixEx.Identity;


            // scale of the x (r) and y (t) axis
            double r, t;
            // Vertical: t = 1 / tan(fov / 2) and r = t / aspect; horizontal: r first, then t = r ×
            // aspect. Example: 90° vertical with aspect 2 gives t = 1 and r = 0.5.
            if (fovAxis == FovAxisType.Vertical)
            {
                t = 1.0 / System.Math.Tan(fovDEG / RAD / 2.0);
                r = t / localAspect;
            }
            else
            {
                r = 1.0 / System.Math.Tan(fovDEG / RAD / 2.0);
                t = r * localAspect;
            }

            // The extents are r wide and t high, moved by the centre fraction. Example: r = 1 and
            // ctrX = 0.5 give left 0 and right 1, so M31 = (0 + 1) / (0 − 1) = −1; ctrX = 0 gives
            // M31 = 0.
            float left = -(float)r / 2.0f + ctrX * (float)r;
            float right = (float)r / 2.0f + ctrX * (float)r;
            float bottom = -(float)t / 2.0f + ctrY * (float)t;
            float top = (float)t / 2.0f + ctrY * (float)t;


            projection.M11 = (float)r;
            projection.M22 = (float)t;

            projection.M31 = (left + right) / (left - right);
            projection.M32 = (top + bottom) / (bottom - top);

            // scale depth to 0-1
            projection.M33 = far / (far - near);
            projection.M34 = 1.0f;
            // After division by w = z (M34 = 1), near maps to depth 0 and far to 1. Example: near
            // 1 and far 3 give M33 1.5 and M43 −1.5; z = 1 yields (1.5 − 1.5) / 1 = 0 and z = 3
            // yields (4.5 − 1.5) / 3 = 1.
            projection.M43 = -near * far / (far - near);
            projection.M44 = 0.0f;


            return projection;
        }






        


        #region IManagedCategories
        /// <summary>
        /// Category order handed to the editor through IManagedCategories; COLLAPSED lists the
        /// categories shown collapsed by default.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[]
        {
            "Coordinates",
            "View",
            "Center",
            "Depth Range"
        };

        [Localizable(false)]
        static string[] COLLAPSED = new string[]
        {
            "Coordinates",
            "Center",
            "Depth Range"
        };

        bool IManagedCategories.CanSort { get { return true; } }
        string[] IManagedCategories.GetSortedCats() { return SORTED; }
        string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }

        #endregion
    }

    /// <summary>
    /// Orthographic projection from width, height, centre and depth range. Validate caches the
    /// matrix and GetProjectionMatrix_Internal returns that cache.
    /// </summary>
    [MetaData]
    public class CameraProjectionOrthogonal : CameraProjectionParametric, IManagedCategories
    {
        protected VSingle _Width;
        protected VSingle _Height;
        protected VSingle _X;
        protected VSingle _Y;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraProjectionOrthogonal(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Width = new VSingle(BGroup.A, Component, 10f) { Favored = true };
            _Height = new VSingle(BGroup.A, Component, 10f) { Favored = true };
            _X = new VSingle(BGroup.A, Component, 0f) { Favored = true };
            _Y = new VSingle(BGroup.A, Component, 0f) { Favored = true };
        }

        #region "Size" within "General" cat
        [Sort(30, 3)]
        [System.ComponentModel.DefaultValue(10.0f)]
        [MinMax(0f)]
        public float Width
        {
            get { return _Width.Value; }
            set { _Width.SetValue(value); }
        }

        [Sort(31, 3)]
        [System.ComponentModel.DefaultValue(10.0f)]
        [MinMax(0f)]
        public float Height
        {
            get { return _Height.Value; }
            set { _Height.SetValue(value); }
        }
        #endregion

        #region "Center" within "General" cat
        [Sort(40, 4)]
        [System.ComponentModel.DefaultValue(0f)]
        public float X
        {
            get { return _X.Value; }
            set { _X.SetValue(value); }
        }

        [Sort(41, 4)]
        [System.ComponentModel.DefaultValue(0f)]
        public float Y
        {
            get { return _Y.Value; }
            set { _Y.SetValue(value); }
        }
        #endregion

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)2);
            serializer.Write(_Width);
            serializer.Write(_Height);
            serializer.Write(_X);
            serializer.Write(_Y);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int version = deserializer.ReadVersion(2);
            _Width = (VSingle)deserializer.ReadObject();
            _Height = (VSingle)deserializer.ReadObject();
            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
            // Version 1 data has three extra VSingle values after X and Y, read to keep alignment
            // and disposed at the last callback rank.
            if (version < 2)
            {
                var _Z = (VSingle)deserializer.ReadObject();
                var _ZShiftX = (VSingle)deserializer.ReadObject();
                var _ZShiftY = (VSingle)deserializer.ReadObject();
                deserializer.AddDeserializationCallback(DeserializationCallbackRank.Last, o => { _Z.Dispose(); _ZShiftX.Dispose(); _ZShiftY.Dispose(); }, null);
            }

        }

        /// <summary>
        /// Returns the matrix cached by the last pass with the A flag; before the first such pass
        /// it is the all-zero default.
        /// </summary>
        protected override Matrix GetProjectionMatrix_Internal(LayoutEngine layoutEngine)
        {
            return m;
        }


        Matrix m;
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                float w = _Width.Value;
                float h = _Height.Value;
                float x = _X.Value;
                float y = _Y.Value;
                float znear = _Near.Value;
                float zfar = _Far.Value;

                // Extents centred on (X, Y). Example: width 10, height 10 and X 2 give left −3 and
                // right 7. The value named top is the lower one, y − h/2, and is passed in the
                // bottom position of CreateProjectionMatrix, so the volume spans y − h/2 to y +
                // h/2 vertically.
                float left = (0.0f - w / 2) + x;
                float right = (w / 2) + x;
                float top = (0.0f - h / 2) + y;
                float bottom = (h / 2) + y;

                m = CreateProjectionMatrix(left, right, top, bottom, znear, zfar);
                groups |= BGroup.pg;
            }
        }

        /// <summary>
        /// Matches the CreateMembers defaults (10 × 10, near 0.125, far 10000, centred); the layout
        /// engine is not used.
        /// </summary>
        internal static Matrix CreateDefaultProjectionMatrix(LayoutEngine layoutEngine)
        {
            float width = 10f;
            float height = 10f;
            float near = 0.125f;
            float far = 10000f;

            float left = (0.0f - width / 2) + 0;
            float right = (width / 2) + 0;
            float top = (0.0f - height / 2) + 0;
            float bottom = (height / 2) + 0;

            return CreateProjectionMatrix(left, right, top, bottom, near, far);
        }

        /// <summary>
        /// SlimDX's left-handed off-centre orthographic matrix, mapping near to depth 0 and far to
        /// 1.
        /// </summary>
        internal static Matrix CreateProjectionMatrix(float left, float right, float bottom, float top, float znear, float zfar)
        {
            return Matrix.OrthoOffCenterLH(left, right, bottom, top, znear, zfar);
        }

        #region IManagedCategories
        [Localizable(false)]
        static string[] SORTED = new string[]
        {
            "Coordinates",
            "Size",
            "Center",
            "ZShift",
            "Depth Range"
        };

        [Localizable(false)]
        static string[] COLLAPSED = new string[]
        {
            "Coordinates",
            "Center",
            "Depth Range"
        };

        bool IManagedCategories.CanSort { get { return true; } }
        string[] IManagedCategories.GetSortedCats() { return SORTED; }
        string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }

        #endregion
    }

    /// <summary>
    /// Projection given directly as a matrix. It overrides GetProjectionMatrix itself, so no
    /// relation step applies, and returns the copy taken by the last pass with the A flag.
    /// </summary>
    [MetaData]
    public class CameraProjectionMatrix : CameraProjection
    {
        private VMatrix _Matrix;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraProjectionMatrix(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Matrix = new VMatrix(BGroup.A, Component, MatrixEx.Identity) { Favored = true };
        }

        [VCategory("Projection")]
        [VBindable(Substitutable = true)]
        public SlimDX.Matrix Matrix { get { return _Matrix.Value; } set { _Matrix.SetValue(value); } }
        /// <summary>
        /// Exposes the property so extraction can bind it to another component's output.
        /// </summary>
        public VMatrix MatrixProperty { get { return _Matrix; } }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_Matrix);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Matrix = (VMatrix)deserializer.ReadObject();
        }

        public override Matrix GetProjectionMatrix(LayoutEngine layoutEngine)
        {
            return m;
        }

        Matrix m;
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                m = Matrix;
                groups |= BGroup.pg;
            }
        }
    }

    /// <summary>
    /// Projection taken from camera tracking. ABS reads near and far to request tracking data and
    /// takes the projection matrices from tracking directly, so GetProjectionMatrix just returns
    /// identity. GenerateValue publishes the tracked matrix, field of view and lens distortion as
    /// bindable outputs.
    /// </summary>
    [MetaData]
    public class CameraProjectionTracked : CameraProjection
    {
        const float RAD = 180 / (float)Math.PI;

        protected VSingle _Near;
        protected VSingle _Far;

        protected VMatrix _Matrix;
        protected VSingle _FieldOfView;

        protected VInt32 _DistortionModel;
        protected VSingle _CenterX;
        protected VSingle _CenterY;
        protected VSingle _N1, _N2_K1, _N3, _N4_K2;
        protected VSingle _D1, _D2, _D3, _D4;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        /// <summary>
        /// Copies of Near and Far refreshed in Validate; ABS.Validate2 reads them as the requested
        /// depth range.
        /// </summary>
        public float near, far;

        public CameraProjectionTracked(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Near = new VSingle(BGroup.A, Component, 0.125f);
            _Far = new VSingle(BGroup.A, Component, 10000.0f);

            // The outputs use the a group, unlike near and far which use A.
            _Matrix = new VMatrix(BGroup.a, Component, Matrix.Identity);
            _FieldOfView = new VSingle(BGroup.a, Component, 0.0f);

            _DistortionModel = new VInt32(BGroup.a, Component);
            _CenterX = new VSingle(BGroup.a, Component);
            _CenterY = new VSingle(BGroup.a, Component);
            _N1 = new VSingle(BGroup.a, Component);
            _N2_K1 = new VSingle(BGroup.a, Component);
            _N3 = new VSingle(BGroup.a, Component);
            _N4_K2 = new VSingle(BGroup.a, Component);
            _D1 = new VSingle(BGroup.a, Component);
            _D2 = new VSingle(BGroup.a, Component);
            _D3 = new VSingle(BGroup.a, Component);
            _D4 = new VSingle(BGroup.a, Component);
        }

        #region "Near" within "Depth Range" cat
        [VCategory("Depth Range")]
        [Sort(20, 2)]
        [System.ComponentModel.DefaultValue(0.125f)]
        public float Near
        {
            get { return _Near.Value; }
            set { _Near.SetValue(value); }
        }

        [VCategory("Depth Range")]
        [Sort(21, 2)]
        [System.ComponentModel.DefaultValue(10000.0f)]
        public float Far
        {
            get { return _Far.Value; }
            set { _Far.SetValue(value); }
        }
        #endregion

        #region ...
        [VCategory("Projection")]
        [VBindable(VBindableSupport.Source)]
        [Sort(1, 0)]
        public SlimDX.Matrix Matrix { get { return _Matrix.Value; } }

        [VCategory("Projection")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float FieldOfView { get { return _FieldOfView.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public CameraInfo.DistortionModel DistortionModel { get { return (CameraInfo.DistortionModel)_DistortionModel.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float CenterX { get { return _CenterX.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float CenterY { get { return _CenterY.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float N1 { get { return _N1.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float N2_K1 { get { return _N2_K1.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float N3 { get { return _N3.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float N4_K2 { get { return _N4_K2.Value; } }
        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float D1 { get { return _D1.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float D2 { get { return _D2.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float D3 { get { return _D3.Value; } }

        [VCategory("Distortion")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float D4 { get { return _D4.Value; } }

        #endregion

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)2);
            serializer.Write(_Near);
            serializer.Write(_Far);
            serializer.Write(_Matrix);
            serializer.Write(_FieldOfView);
            serializer.Write(_DistortionModel);
            serializer.Write(_CenterX);
            serializer.Write(_CenterY);
            serializer.Write(_N1);
            serializer.Write(_N2_K1);
            serializer.Write(_N3);
            serializer.Write(_N4_K2);
            serializer.Write(_D1);
            serializer.Write(_D2);
            serializer.Write(_D3);
            serializer.Write(_D4);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            int version = deserializer.ReadVersion(2);
            _Near = (VSingle)deserializer.ReadObject();
            _Far = (VSingle)deserializer.ReadObject();

            // Version 1 data stores only near and far; the outputs are created fresh with their
            // defaults.
            if (version >= 2)
            {
                _Matrix = (VMatrix)deserializer.ReadObject();
                _FieldOfView = (VSingle)deserializer.ReadObject();

                _DistortionModel = (VInt32)deserializer.ReadObject();
                _CenterX = (VSingle)deserializer.ReadObject();
                _CenterY = (VSingle)deserializer.ReadObject();
                _N1 = (VSingle)deserializer.ReadObject();
                _N2_K1 = (VSingle)deserializer.ReadObject();
                _N3 = (VSingle)deserializer.ReadObject();
                _N4_K2 = (VSingle)deserializer.ReadObject();
                _D1 = (VSingle)deserializer.ReadObject();
                _D2 = (VSingle)deserializer.ReadObject();
                _D3 = (VSingle)deserializer.ReadObject();
                _D4 = (VSingle)deserializer.ReadObject();
            }
            else
            {
                _Matrix = new VMatrix(BGroup.a, Component, Matrix.Identity);
                _FieldOfView = new VSingle(BGroup.a, Component, 0.0f);

                _DistortionModel = new VInt32(BGroup.a, Component);
                _CenterX = new VSingle(BGroup.a, Component);
                _CenterY = new VSingle(BGroup.a, Component);
                _N1 = new VSingle(BGroup.a, Component);
                _N2_K1 = new VSingle(BGroup.a, Component);
                _N3 = new VSingle(BGroup.a, Component);
                _N4_K2 = new VSingle(BGroup.a, Component);
                _D1 = new VSingle(BGroup.a, Component);
                _D2 = new VSingle(BGroup.a, Component);
                _D3 = new VSingle(BGroup.a, Component);
                _D4 = new VSingle(BGroup.a, Component);
            }
        }

        /// <summary>
        /// Copies the tracked projection and lens data into the output properties, invalidates A
        /// and always reports a change. The field of view is 2 × atan(1 / M22) in degrees; M22 = 1
        /// gives 90°.
        /// </summary>
        public override bool GenerateValue(ref Matrix44 cs2ss, ref CameraInfo.Distortion lens)
        {
            _Matrix.Value = cs2ss.ToSlim();
            _FieldOfView.Value = 2.0f * Zalrafen.Kernel.Engine.Misc.ATan(1f / _Matrix.Value.M22) / (float)Math.PI * 180f;

            _DistortionModel.Value = (int)lens.Model;
            _CenterX.Value = lens.CenterX;
            _CenterY.Value = lens.CenterY;
            _N1.Value = lens.N1;
            _N2_K1.Value = lens.K1N2;
            _N3.Value = lens.N3;
            _N4_K2.Value = lens.K2N4;
            _D1.Value = lens.D1;
            _D2.Value = lens.D2;
            _D3.Value = lens.D3;
            _D4.Value = lens.D4;

            Invalidate(BGroup.A);
            return true;
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                near = _Near.Value;
                far = _Far.Value;

                // Besides copying near and far, adds both the a and pg flags.
                groups |= (BGroup.a | BGroup.pg);
            }
        }

        public override Matrix GetProjectionMatrix(LayoutEngine layoutEngine)
        {
            return Matrix.Identity;
        }
    }
    #region Camera Origin
    /// <summary>
    /// Base of items in Camera's origin list. Subclasses compute a matrix and pass it to SetMatrix,
    /// which invalidates the camera's abs view only when the matrix actually changes.
    /// </summary>
    [MetaData]
    public abstract class CameraOrigin : PropertyGroup, IDynamicIcon
    {
        public CameraOrigin(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                ((Component as VLinkable)?.AbsNodes)?.Invalidate(AbsGroup.View);
                groups |= BGroup.pg;
            }
        }

        public SlimDX.Matrix ResultMatrix { get; private set; }

        public void SetMatrix(SlimDX.Matrix matrix)
        {
            // The equality check keeps a revalidation that yields the same matrix from
            // invalidating the view again.
            if (matrix != ResultMatrix)
            {
                ResultMatrix = matrix;
                ((Component as VLinkable)?.AbsNodes)?.Invalidate(AbsGroup.View);
            }
        }

        /// <summary>
        /// One icon per concrete origin type.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(this.GetType());
        }
    }

    /// <summary>
    /// Origin given by a matrix; ResultMatrix is the inverse of the entered matrix. Example: an
    /// entered translation by (1, 2, 3) yields a translation by (−1, −2, −3).
    /// </summary>
    [MetaData]
    public class CameraOriginMatrix : CameraOrigin
    {
        private VMatrix _Matrix;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraOriginMatrix(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Matrix = new VMatrix(BGroup.A, Component, MatrixEx.Identity) { Favored = true };
        }

        [VCategory("Origin")]
        [VBindable(Substitutable = true)]
        public SlimDX.Matrix Matrix { get { return _Matrix.Value; } set { _Matrix.SetValue(value); } }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_Matrix);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Matrix = (VMatrix)deserializer.ReadObject();
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.A))
            {
                var m = Matrix;
                m.Invert();
                SetMatrix(m);
                groups |= BGroup.pg;
            }
        }
    }

    /// <summary>
    /// Origin shift: ResultMatrix is the translation by the negated values, the inverse of
    /// translating by them. Example: TranslateX 5 puts −5 into M41.
    /// </summary>
    [MetaData]
    public class CameraOriginOffset : CameraOrigin
    {
        private VSingle _TranslateX;
        private VSingle _TranslateY;
        private VSingle _TranslateZ;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraOriginOffset(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _TranslateX = new VSingle(BGroup.A, Component, 0f) { Favored = true };
            _TranslateY = new VSingle(BGroup.A, Component, 0f) { Favored = true };
            _TranslateZ = new VSingle(BGroup.A, Component, 0f) { Favored = true };
        }

        [VCategory("Origin")]
        [VBindable(Substitutable = true)]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.02f)]
        public float TranslateX
        {
            get { return _TranslateX.Value; }
            set { _TranslateX.SetValue(value); }
        }

        [VCategory("Origin")]
        [VBindable(Substitutable = true)]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.02f)]
        public float TranslateY
        {
            get { return _TranslateY.Value; }
            set { _TranslateY.SetValue(value); }
        }

        [VCategory("Origin")]
        [VBindable(Substitutable = true)]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.02f)]
        public float TranslateZ
        {
            get { return _TranslateZ.Value; }
            set { _TranslateZ.SetValue(value); }
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_TranslateX);
            serializer.Write(_TranslateY);
            serializer.Write(_TranslateZ);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _TranslateX = (VSingle)deserializer.ReadObject();
            _TranslateY = (VSingle)deserializer.ReadObject();
            _TranslateZ = (VSingle)deserializer.ReadObject();
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.A))
            {
                Matrix m = MatrixEx.Identity;
                m.M41 = -TranslateX;
                m.M42 = -TranslateY;
                m.M43 = -TranslateZ;
                SetMatrix(m);
                groups |= BGroup.pg;
            }
        }
    }

    /// <summary>
    /// Origin rotation in degrees, with yaw from RotateY, pitch from RotateX and roll from RotateZ,
    /// then inverted. Example: RotateY 90 gives a yaw of π/2 before inversion.
    /// </summary>
    [MetaData]
    public class CameraOriginRotate : CameraOrigin
    {
        private VSingle _RotateX;
        private VSingle _RotateY;
        private VSingle _RotateZ;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraOriginRotate(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _RotateX = new VSingle(BGroup.A, Component, 0f) { Favored = true };
            _RotateY = new VSingle(BGroup.A, Component, 0f) { Favored = true };
            _RotateZ = new VSingle(BGroup.A, Component, 0f) { Favored = true };
        }

        [VCategory("Origin")]
        [VBindable(Substitutable = true)]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
        public float RotateX
        {
            get { return _RotateX.Value; }
            set { _RotateX.SetValue(value); }
        }

        [VCategory("Origin")]
        [VBindable(Substitutable = true)]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
        public float RotateY
        {
            get { return _RotateY.Value; }
            set { _RotateY.SetValue(value); }
        }

        [VCategory("Origin")]
        [VBindable(Substitutable = true)]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 1.0f)]
        public float RotateZ
        {
            get { return _RotateZ.Value; }
            set { _RotateZ.SetValue(value); }
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_RotateX);
            serializer.Write(_RotateY);
            serializer.Write(_RotateZ);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _RotateX = (VSingle)deserializer.ReadObject();
            _RotateY = (VSingle)deserializer.ReadObject();
            _RotateZ = (VSingle)deserializer.ReadObject();
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.A))
            {
                float deg2rad = (float)(Math.PI / 180.0);
                var m = Matrix.RotationYawPitchRoll(RotateY * deg2rad, RotateX * deg2rad, RotateZ * deg2rad);
                m.Invert();
                SetMatrix(m);
                groups |= BGroup.pg;
            }
        }

    }
    /// <summary>
    /// Origin item whose result is set to identity on each pass with A, so it leaves OriginMatrix's
    /// value unchanged while its presence still clears OriginMatrixIsIdentity.
    /// </summary>
    [MetaData]
    public class CameraOriginTeleport : CameraOrigin
    {
        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraOriginTeleport(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.A))
            {
                var layerRoot = (LayerManager.GetLayerForComponent(this.Component)?.LayerRoot as Layer3DRoot);
                SetMatrix(Matrix.Identity);
                groups |= BGroup.pg;
            }
        }
    }

    #endregion

    #region Camera View
    /// <summary>
    /// View given directly as a matrix and used as is, without inversion. Because it is not a
    /// parametric view, ABS uses useViewMatrix for it without the inverse world matrix.
    /// </summary>
    [MetaData]
    public class CameraViewMatrix : CameraView
    {
        private VMatrix _Matrix;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraViewMatrix(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Matrix = new VMatrix(BGroup.A, Component, MatrixEx.Identity) { Favored = true };
        }

        [VCategory("View")]
        [VBindable(Substitutable = true)]
        public SlimDX.Matrix Matrix { get { return _Matrix.Value; } set { _Matrix.SetValue(value); } }
        /// <summary>
        /// Exposes the property so extraction can bind it to another component's output.
        /// </summary>
        public VMatrix MatrixProperty { get { return _Matrix; } }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_Matrix);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Matrix = (VMatrix)deserializer.ReadObject();
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.A))
            {
                var val = Matrix;

                if (val != ResultMatrix)
                {
                    ResultMatrix = val;
                    ((Component as VLinkable)?.AbsNodes)?.Invalidate(AbsGroup.View);
                }
                groups |= BGroup.pg;
            }
        }
    }

    /// <summary>
    /// View taken from camera tracking. ABS builds the view from tracking data; this preset
    /// publishes the tracked world-to-camera matrix through its output. ResultMatrix is not
    /// assigned here, and ABS does not use useViewMatrix for tracked views.
    /// </summary>
    [MetaData]
    public class CameraViewTracked : CameraView
    {
        protected VMatrix _Matrix;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraViewTracked(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Matrix = new VMatrix(BGroup.a, Component, Matrix.Identity);
        }

        #region ...
        [VBindable(VBindableSupport.Source)]
        [VCategory("Output")]
        [Sort(1, 0)]
        public SlimDX.Matrix Matrix { get { return _Matrix.Value; } }
        #endregion

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)2);
            serializer.Write(_Matrix);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int version = deserializer.ReadVersion(2);

            if (version >= 2)
                _Matrix = (VMatrix)deserializer.ReadObject();
            else
                _Matrix = new VMatrix(BGroup.a, Component, Matrix.Identity);
        }

        /// <summary>
        /// Stores the tracked matrix in the output, invalidates A and always reports a change.
        /// </summary>
        public override bool GenerateValue(ref Matrix44 ws2cs)
        {
            _Matrix.SetValue(ws2cs.ToSlim());
            Invalidate(BGroup.A);

            return true;
        }


        /// <summary>
        /// Does not call the base, so the abs view is not invalidated here; with A set it adds the
        /// a and pg flags.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
                groups |= BGroup.a | BGroup.pg;
        }
    }

    /// <summary>
    /// View from a position and three angles in degrees: ResultMatrix = T(−position) × RotY(pan) ×
    /// RotX(tilt) × RotZ(roll), with zero angles skipping their factor.
    /// </summary>
    [MetaData]
    public class CameraViewPanTiltRoll : CameraViewParametric, IManagedCategories
    {
        const float RAD = 180 / (float)Math.PI;

        protected VSingle _PositionX;
        protected VSingle _PositionY;
        protected VSingle _PositionZ;
        protected VSingle _Pan;
        protected VSingle _Tilt;
        protected VSingle _Roll;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraViewPanTiltRoll(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _PositionX = new VSingle(BGroup.A, Component) { Favored = true };
            _PositionY = new VSingle(BGroup.A, Component) { Favored = true };
            _PositionZ = new VSingle(BGroup.A, Component, -30f) { Favored = true };
            _Pan = new VSingle(BGroup.A, Component) { Favored = true };
            _Tilt = new VSingle(BGroup.A, Component) { Favored = true };
            _Roll = new VSingle(BGroup.A, Component) { Favored = true };
        }

        #region ...
        [VCategory("Position")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [Sort(10, 1)]
        public float PositionX { get { return _PositionX.Value; } set { _PositionX.SetValue(value); } }

        [VCategory("Position")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [Sort(11, 1)]
        public float PositionY { get { return _PositionY.Value; } set { _PositionY.SetValue(value); } }

        [VCategory("Position")]
        [System.ComponentModel.DefaultValue(-30.0f)]
        [Sort(12, 1)]
        public float PositionZ { get { return _PositionZ.Value; } set { _PositionZ.SetValue(value); } }

        [VCategory("Direction")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [Sort(20, 2)]
        public float Pan { get { return _Pan.Value; } set { _Pan.SetValue(value); } }

        [VCategory("Direction")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [Sort(21, 2)]
        public float Tilt { get { return _Tilt.Value; } set { _Tilt.SetValue(value); } }

        [VCategory("Direction")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [Sort(22, 2)]
        public float Roll { get { return _Roll.Value; } set { _Roll.SetValue(value); } }
        #endregion

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_PositionX);
            serializer.Write(_PositionY);
            serializer.Write(_PositionZ);
            serializer.Write(_Pan);
            serializer.Write(_Tilt);
            serializer.Write(_Roll);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _PositionX = (VSingle)deserializer.ReadObject();
            _PositionY = (VSingle)deserializer.ReadObject();
            _PositionZ = (VSingle)deserializer.ReadObject();
            _Pan = (VSingle)deserializer.ReadObject();
            _Tilt = (VSingle)deserializer.ReadObject();
            _Roll = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Example: position (0, 0, −30) with no angles gives identity with M43 = 30, the same as
        /// ABS's defaultWs2Cs; pan 90 then moves that 30 from M43 to M41.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.A))
            {
                var sm = MatrixEx.Identity;
                sm.M41 = -_PositionX.Value;
                sm.M42 = -_PositionY.Value;
                sm.M43 = -_PositionZ.Value;
                var pan = _Pan.Value;
                if (pan != 0)
                    sm = Matrix.Multiply(sm, Matrix.RotationY(pan / RAD));
                var tilt = _Tilt.Value;
                if (tilt != 0)
                    sm = Matrix.Multiply(sm, Matrix.RotationX(tilt / RAD));
                var roll = _Roll.Value;
                if (roll != 0)
                    sm = Matrix.Multiply(sm, Matrix.RotationZ(roll / RAD));

                // The abs view is invalidated again only on an actual change, in addition to the
                // base call above.
                if (sm != ResultMatrix)
                {
                    ResultMatrix = sm;
                    ((Component as VLinkable)?.AbsNodes)?.Invalidate(AbsGroup.View);
                }
                groups  |= BGroup.pg;
            }
        }

        #region IManagedCategories
        [Localizable(false)]
        static string[] SORTED = new string[]
        {
            "Coordinates",
            "Position",
            "Direction",
            "State"
        };

        [Localizable(false)]
        static string[] COLLAPSED = new string[]
        {
            "Coordinates"
        };

        bool IManagedCategories.CanSort { get { return true; } }
        string[] IManagedCategories.GetSortedCats() { return SORTED; }
        string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }
        #endregion
    }

    /// <summary>
    /// View from a position and a target through Matrix.LookAtLH. The up vector is +Y turned about
    /// Z by −Roll degrees; Roll 90 makes it (1, 0, 0).
    /// </summary>
    [MetaData]
    public class CameraViewLookAt : CameraViewParametric, IManagedCategories
    {
        const float RAD = 180 / (float)Math.PI;

        protected VSingle _PositionX;
        protected VSingle _PositionY;
        protected VSingle _PositionZ;
        protected VSingle _TargetX;
        protected VSingle _TargetY;
        protected VSingle _TargetZ;

        protected VSingle _Roll;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraViewLookAt(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _PositionX = new VSingle(BGroup.A, Component) { Favored = true };
            _PositionY = new VSingle(BGroup.A, Component) { Favored = true };
            _PositionZ = new VSingle(BGroup.A, Component, -30.0f) { Favored = true };

            _TargetX = new VSingle(BGroup.A, Component) { Favored = true };
            _TargetY = new VSingle(BGroup.A, Component) { Favored = true };
            _TargetZ = new VSingle(BGroup.A, Component) { Favored = true };

            _Roll = new VSingle(BGroup.A, Component) { Favored = true };
        }

        #region ...
        [VCategory("Position")]
        [System.ComponentModel.DefaultValue(0f)]
        public float PositionX { get { return _PositionX.Value; } set { _PositionX.SetValue(value); } }

        [VCategory("Position")]
        [System.ComponentModel.DefaultValue(0f)]
        public float PositionY { get { return _PositionY.Value; } set { _PositionY.SetValue(value); } }

        [VCategory("Position")]
        [System.ComponentModel.DefaultValue(-30f)]
        public float PositionZ { get { return _PositionZ.Value; } set { _PositionZ.SetValue(value); } }



        [VCategory("Target")]
        [System.ComponentModel.DefaultValue(0f)]
        public float TargetX { get { return _TargetX.Value; } set { _TargetX.SetValue(value); } }

        [VCategory("Target")]
        [System.ComponentModel.DefaultValue(0f)]
        public float TargetY { get { return _TargetY.Value; } set { _TargetY.SetValue(value); } }

        [VCategory("Target")]
        [System.ComponentModel.DefaultValue(0f)]
        public float TargetZ { get { return _TargetZ.Value; } set { _TargetZ.SetValue(value); } }



        [VCategory("Direction")]
        [System.ComponentModel.DefaultValue(0.0f)]
        public float Roll { get { return _Roll.Value; } set { _Roll.SetValue(value); } }
        #endregion

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_PositionX);
            serializer.Write(_PositionY);
            serializer.Write(_PositionZ);
            serializer.Write(_TargetX);
            serializer.Write(_TargetY);
            serializer.Write(_TargetZ);
            serializer.Write(_Roll);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _PositionX = (VSingle)deserializer.ReadObject();
            _PositionY = (VSingle)deserializer.ReadObject();
            _PositionZ = (VSingle)deserializer.ReadObject();
            _TargetX = (VSingle)deserializer.ReadObject();
            _TargetY = (VSingle)deserializer.ReadObject();
            _TargetZ = (VSingle)deserializer.ReadObject();
            _Roll = (VSingle)deserializer.ReadObject();
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.A))
            {
                var pos = new Vector3(_PositionX.Value, _PositionY.Value, _PositionZ.Value);
                var target = new Vector3(_TargetX.Value, _TargetY.Value, _TargetZ.Value);

                Vector3 up = Vector3.TransformNormal(new Vector3(0, 1, 0), Matrix.RotationZ(-Roll / 180 * (float)(Math.PI)));

                Matrix sm = Matrix.LookAtLH(pos, target, up);

                if (sm != ResultMatrix)
                {
                    ResultMatrix = sm;
                    ((Component as VLinkable)?.AbsNodes)?.Invalidate(AbsGroup.View);
                }
                groups |= BGroup.pg;
            }
        }

        #region IManagedCategories
        [Localizable(false)]
        static string[] SORTED = new string[]
        {
            "Coordinates",
            "Position",
            "Target",
            "Direction",
            "State"
        };

        [Localizable(false)]
        static string[] COLLAPSED = new string[]
        {
            "Coordinates"
        };

        bool IManagedCategories.CanSort { get { return true; } }
        string[] IManagedCategories.GetSortedCats() { return SORTED; }
        string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }
        #endregion
    }

    /// <summary>
    /// Orbit view: T(−target) × RotY(yaw) × RotX(pitch) × RotZ(roll), then Distance added to M43.
    /// Example: target at the origin, zero angles and distance 30 give M43 = 30, the same matrix as
    /// the pan/tilt/roll default.
    /// </summary>
    [MetaData]
    public class CameraViewOrbit : CameraViewParametric, IManagedCategories
    {
        const float RAD = 180 / (float)Math.PI;

        protected VSingle _TargetX;
        protected VSingle _TargetY;
        protected VSingle _TargetZ;

        protected VSingle _Distance;

        protected VSingle _Yaw;
        protected VSingle _Pitch;
        protected VSingle _Roll;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public CameraViewOrbit(IGroupProperty groupProperty, PropertyGroupPreset preset)
          : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _TargetX = new VSingle(BGroup.A, Component) { Favored = true };
            _TargetY = new VSingle(BGroup.A, Component) { Favored = true };
            _TargetZ = new VSingle(BGroup.A, Component) { Favored = true };

            _Distance = new VSingle(BGroup.A, Component, 30);

            _Yaw = new VSingle(BGroup.A, Component) { Favored = true };
            _Pitch = new VSingle(BGroup.A, Component) { Favored = true };
            _Roll = new VSingle(BGroup.A, Component) { Favored = true };
        }


        #region ...
        [VCategory("Target")]
        [System.ComponentModel.DefaultValue(0f)]
        public float TargetX { get { return _TargetX.Value; } set { _TargetX.SetValue(value); } }

        [VCategory("Target")]
        [System.ComponentModel.DefaultValue(0f)]
        public float TargetY { get { return _TargetY.Value; } set { _TargetY.SetValue(value); } }

        [VCategory("Target")]
        [System.ComponentModel.DefaultValue(0f)]
        public float TargetZ { get { return _TargetZ.Value; } set { _TargetZ.SetValue(value); } }



        [VCategory("Position")]
        [System.ComponentModel.DefaultValue(30f)]
        public float Distance { get { return _Distance.Value; } set { _Distance.SetValue(value); } }



        [VCategory("Orbit")]
        [Sort(10, 0)]
        [System.ComponentModel.DefaultValue(0.0f)]
        public float Yaw { get { return _Yaw.Value; } set { _Yaw.SetValue(value); } }

        [VCategory("Orbit")]
        [Sort(20, 0)]
        [System.ComponentModel.DefaultValue(0.0f)]
        public float Pitch { get { return _Pitch.Value; } set { _Pitch.SetValue(value); } }

        [VCategory("Orbit")]
        [Sort(30, 0)]
        [System.ComponentModel.DefaultValue(0.0f)]
        public float Roll { get { return _Roll.Value; } set { _Roll.SetValue(value); } }
        #endregion

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_TargetX);
            serializer.Write(_TargetY);
            serializer.Write(_TargetZ);
            serializer.Write(_Distance);
            serializer.Write(_Yaw);
            serializer.Write(_Pitch);
            serializer.Write(_Roll);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _TargetX = (VSingle)deserializer.ReadObject();
            _TargetY = (VSingle)deserializer.ReadObject();
            _TargetZ = (VSingle)deserializer.ReadObject();
            _Distance = (VSingle)deserializer.ReadObject();
            _Yaw = (VSingle)deserializer.ReadObject();
            _Pitch = (VSingle)deserializer.ReadObject();
            _Roll = (VSingle)deserializer.ReadObject();
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.A))
            {
                Matrix sm = Matrix.Translation(-_TargetX.Value, -_TargetY.Value, -_TargetZ.Value);

                var yaw = _Yaw.Value;
                if (yaw != 0)
                    sm = Matrix.Multiply(sm, Matrix.RotationY(yaw / RAD));
                var tilt = _Pitch.Value;
                if (tilt != 0)
                    sm = Matrix.Multiply(sm, Matrix.RotationX(tilt / RAD));
                var roll = _Roll.Value;
                if (roll != 0)
                    sm = Matrix.Multiply(sm, Matrix.RotationZ(roll / RAD));

                // Added after the rotations, so the distance lies along the camera's own Z axis
                // and does not turn with yaw, pitch or roll.
                sm.M43 += _Distance.Value;

                if (sm != ResultMatrix)
                {
                    ResultMatrix = sm;
                    ((Component as VLinkable)?.AbsNodes)?.Invalidate(AbsGroup.View);
                }
                groups |= BGroup.pg;
            }
        }

        #region IManagedCategories
        [Localizable(false)]
        static string[] SORTED = new string[]
        {
            "Coordinates",
            "Target",
            "Position",
            "Orbit"
        };
        [Localizable(false)]
        static string[] COLLAPSED = new string[]
        {
            "Coordinates"
        };
        bool IManagedCategories.CanSort { get { return true; } }
        string[] IManagedCategories.GetSortedCats() { return SORTED; }
        string[] IManagedCategories.GetDefaultCollapsed() { return COLLAPSED; }
        #endregion
    }

    #endregion
    }
}
