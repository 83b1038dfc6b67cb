/*
 * Follows one tracked device, such as a headset, a hand controller or a tracking reference, and
 * turns its state into a scene transform, bindable outputs and a drawn model. The node keeps a
 * group property whose selected PgTrackedDevice subclass does all device-specific work, while the
 * nested alias classes only pick which subclass is selected when a node is created. On each group
 * Z validation, ValidateComponent2 asks the selected group whether a camera origin is needed,
 * calls its GetData, stores the raw pose in useMatrix and publishes an origin-corrected copy on
 * World. The ABS node combines useMatrix with the parent world during its own validation and, when
 * Draw was on at the last group A validation, renders the model named by GetFourCC. The controller
 * groups also turn button bitmasks into booleans, queued events and a touch ray configuration that
 * they write back to the shared touch manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;              // propertie grid
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using SlimDX;

using ItemType = System.Byte;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

using Zalrafen.Kernel.CModel;
using System.Drawing;

using CTX = Zalrafen.Kernel.Gfx.VRenderContext;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Engine;
using System.Collections.Concurrent;
using Vector3 = SlimDX.Vector3;

using Vec3 = SlimDX.Vector3;
using static Zalrafen.Video.VideoPipe;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Node type exposing Device, World, Deactivated and Draw. It shares useMatrix and paraDraw
	/// with its ABS render node and reaches the hardware only through the selected PgTrackedDevice
	/// group, never directly.
	/// </summary>
	[MetaData]
    public class TrackedDevice : VSingleLinkable, ILocalTransformation, IValueGenerator, IDynamicIcon, IDoNotOptimize
    {
        /// <summary>
        /// Chooses among the icons registered for TrackedDevice by the runtime type of Device, so
        /// the tree shows which kind of device each node follows. The index is recomputed on every
        /// call and nothing is stored, so changing the device selection changes the icon the next
        /// time it is requested.
        /// </summary>
        System.Drawing.Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Icon index per device type. 0 is used when Device is null or of an unlisted type.
            // The numbers do not follow the order of the type checks: the Oculus controller is 4
            // and the reference is 3.
            int para = 0;

            // Each group type shown here derives directly from PgTrackedDevice and none from
            // another, so the order of these type checks does not change the result.
            if (Device is PgTrackedHmd)
            {
                para = 1;
            }
            else if (Device is PgTrackedViveController)
            {
                para = 2;
            }
            else if (Device is PgTrackedOculusController)
            {
                para = 4;
            }
            else if (Device is PgTrackedReference)
            {
                para = 3;
            }
            else if (Device is PgTrackedSamsungOdysseyController)
            {
                para = 5;
            }

            
            // The type passed is always TrackedDevice, also for the alias node types, so all
            // variants share one icon set and differ only by the index chosen above.
            return classIconProvider.GetClassIcon(typeof(TrackedDevice), para);
        }

        protected override BGroup InputGroups
        {
            get
            {
                // A carries settings such as Draw, Z triggers the per-frame tracking read in
                // ValidateComponent2, and PG covers the property groups.
                return BGroup.A | BGroup.Z | BGroup.PG;
            }
        }

        /// <summary>
        /// Returns true for every instance, so the editor may collapse this node's content.
        /// </summary>
        public override bool CanCollapseContent
        {
            get { return true; }
        }

        /// <summary>
        /// Backing group property for Device. Its selected preset decides which PgTrackedDevice
        /// subclass exists, and so which GetData, GetDataNeedsOrigin and GetFourCC the node uses;
        /// when Device is null the node polls nothing and draws no model.
        /// </summary>
        protected VGroupProperty<PgTrackedDevice> _Device;
        [Sort(10,0), VBindable(VBindableSupport.None), PropertyGroupOption(typeof(PgTrackedViveController), typeof(PgTrackedOculusController), typeof(PgTrackedHmd), typeof(PgTrackedReference))]
        public virtual PgTrackedDevice Device
        {
            get { return _Device.Value; }
            set { _Device.SetValue(value); }
        }

        /// <summary>
        /// Backing value for the bindable World output. It is created in group a, the same flag
        /// ValidateComponent2 adds to its result when it stores a new pose here, so dependents
        /// learn of the change in that pass.
        /// </summary>
        protected VMatrix _World;
        [VBindable(VBindableSupport.Source), VCategory("Matrices"), Sort(50,0)]
        public Matrix World
        {
            get { return _World.Value; }
            set { _World.SetValue(value); }
        }

        /// <summary>
        /// Created in group b, which ValidateComponent2 adds to its result only when the active
        /// state actually flips, not on every update.
        /// </summary>
        protected VBoolean _Deactivated;
        [VBindable(VBindableSupport.Source), VCategory("Active"), Sort(51, 0)]
        public bool Deactivated
        {
            get { return _Deactivated.Value; }
            set { _Deactivated.SetValue(value); }
        }

        /// <summary>
        /// Draw lives in group A. Rendering does not read it directly but through paraDraw, which
        /// is refreshed only when group A validates.
        /// </summary>
        protected VBoolean _Draw;
        [Sort(21, 2), VCategory("Device")]
        public bool Draw
        {
            get { return _Draw.Value; }
            set { _Draw.SetValue(value); }
        }

        /// <summary>
        /// Each value is created in the group that later reports its change: a for World, b for
        /// Deactivated, A for the device selection and Draw. World starts as identity and
        /// Deactivated as false until the first tracking update says otherwise.
        /// </summary>
        public TrackedDevice(VSite site, string name)
          : base(site, name)
        {
            _World = new VMatrix(Zalrafen.Kernel.CModel.BGroup.a, this, MatrixEx.Identity);
            _Deactivated = new VBoolean(Zalrafen.Kernel.CModel.BGroup.b, this, false);
            _Device = new VGroupProperty<PgTrackedDevice>(this, Zalrafen.Kernel.CModel.BGroup.A);
            _Draw = new VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, true);

            // Every new node starts as a Vive controller. The alias classes below replace this
            // preset in OnInstanceCreated.
            _Device.SelectPreset<PgTrackedViveController>();
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The base data comes first on both sides; Deserialize reads the base part before its
            // own version marker in the same way, so the two methods must keep this order.
            base.Serialize(serializer, context);
            // The write order must match the read order in Deserialize. New fields go at the end
            // under a higher version.
            serializer.WriteVersion(2);
            serializer.Write(_World);
            serializer.Write(_Deactivated);
            serializer.Write(_Device);
            serializer.Write(_Draw);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Files written before version 2 carry no Draw value, so it is recreated as true, the
            // same default the constructor uses.
            int ver = deserializer.ReadVersion(2);
            // Each assignment replaces the field's object with the one read from the stream. The
            // explicit cast throws InvalidCastException if the stream holds a different type at
            // this position.
            _World = (VMatrix)deserializer.ReadObject();
            _Deactivated = (VBoolean)deserializer.ReadObject();
            _Device = (VGroupProperty<PgTrackedDevice>)deserializer.ReadObject();
            if (ver >= 2)
            {
                _Draw = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _Draw = new VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, true);
            }
        }

        /// <summary>
        /// Per-validation update. Group A refreshes the Draw snapshot, group Z polls the device and
        /// updates World and Deactivated, and the returned mask is the input mask plus a and b for
        /// whichever outputs actually changed.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Only a group A validation refreshes paraDraw, so a Draw change reaches rendering
                // after the next such validation and not before.
                paraDraw = Draw;
            }

            // Without group Z the pose, World and Deactivated keep their last values and no call
            // reaches the device group.
            if ((groups & BGroup.Z) != 0)
            {
                // Starting values for the frame: identity pose, no origin and inactive. They are
                // what remains when Device is null, since nothing below changes them then.
                Matrix matrix = MatrixEx.Identity;
                Matrix? originInv = null;
                bool active = false;
                VrTouchManager vr = null;

                if (Device != null)
                {
                    // The touch manager belongs to the machine entry at this site's
                    // PipeIndexPositive; every PgTrackedDevice subclass reads its data from this
                    // one object.
                    vr = MachineManager.LocalInternal[Site.PipeIndexPositive].vrTouchManager;
                    TrackedDeviceInfo info;
                    // The camera origin is resolved only when the world matrix is bound or the
                    // device needs it for its touch ray, so unbound nodes without an active ray
                    // skip the layer and camera lookup. originInv stays null otherwise, and
                    // GetData and the touch config then get no origin.
                    if (_World.IsBound || Device.GetDataNeedsOrigin(vr))
                    {
                        // The null-conditional chain yields null when the component has no layer
                        // or the layer root is not a Layer3DRoot, and originInv then stays null
                        // even for a bound World.
                        Layer3DRoot layerRoot = LayerManager.GetLayerForComponent(this)?.LayerRoot as Layer3DRoot;
                        if (layerRoot != null)
                        {
                            // Only the origin of this camera info is used; the rest of it is
                            // discarded.
                            CameraInfo camera = layerRoot.GetCameraInfo(null, false, null);
                            Matrix origin = camera.GetOrigin();
                            // The origin is inverted here once. Both the touch config (as
                            // cameraOriginInv) and the bound World value below use this inverse,
                            // not the origin itself.
                            origin.Invert();
                            originInv = origin;
                        }
                    }
                    // origin is passed as is, also when null. The controller groups copy it into
                    // cameraOriginInv, while PgTrackedHmd and PgTrackedReference do not use it at
                    // all.
                    if (Device.GetData(vr, out info, originInv))
                    {
                        // The pose and the active flag are taken only when GetData succeeds.
                        // Otherwise the identity and inactive state set above are kept.
                        matrix = info.matrix.ToSlim();
                        // active is an integer flag in the info; any nonzero value counts as
                        // active.
                        active = info.active != 0;
                    }
                }

                // The change test compares the raw device matrix against useMatrix, before any
                // origin is applied. A change of camera origin alone, with the device standing
                // still, does not refresh World. The whole step is skipped while absNodes is null,
                // so useMatrix keeps its old value until nodes exist.
                if (useMatrix != matrix && absNodes != null)
                {
                    // useMatrix keeps the pose without the origin. ABS.Validate2 and
                    // GetLocalMatrix build the scene transform from this value, while only the
                    // bindable World output gets the origin-corrected form below.
                    useMatrix = matrix;
                    if (originInv.HasValue)
                    {
                        // Only the copy published through World is multiplied by the inverse
                        // origin. useMatrix was already stored above and must stay uncorrected.
                        matrix = Matrix.Multiply(matrix, originInv.Value);
                    }
                    // Example: a raw pose translated by (1,0,0) and a camera origin translated by
                    // (0,0,5) give an inverse origin of (0,0,-5) and a published World translation
                    // of (1,0,-5), while useMatrix keeps (1,0,0).
                    _World.SetValue(matrix);
                    // Invalidating World on the abs nodes and their reverse nodes makes
                    // ABS.Validate2 recompute its world matrix from the new useMatrix. Setting
                    // BGroup.a marks the World output as changed for this pass.
                    absNodes.Invalidate(AbsGroup.World);
                    // The reverse nodes are invalidated as well, so nodes that depend on these abs
                    // nodes also recompute their world in this pass.
                    absNodes.InvalidateRevNodes();
                    groups |= BGroup.a;
                }

                // A device counts as deactivated whenever GetData returned false or reported
                // active == 0, and also when Device is null. BGroup.b is raised only on an actual
                // change, so the bound Deactivated output fires once per transition.
                bool deactivated = !active;
                if (Deactivated != deactivated)
                {
                    groups |= BGroup.b;
                    // Deactivated is written through its property, so its bindings see the new
                    // value in the same pass that carries flag b.
                    Deactivated = deactivated;
                }
            }

            // The caller receives the groups it passed in, with a and b added only for outputs
            // that changed here.
            return groups;
        }

        /// <summary>
        /// Node type that is a TrackedDevice created with the PgTrackedHmd preset; it overrides
        /// nothing but OnInstanceCreated.
        /// </summary>
        [MetaData]
        public class TrackedHmd : VComponentAlias<TrackedDevice>
        {
            protected override void OnInstanceCreated(TrackedDevice node)
            {
                node._Device.SelectPreset<PgTrackedHmd>();
            }
        }

        /// <summary>
        /// Node type that selects PgTrackedViveController, the same preset the TrackedDevice
        /// constructor already picks.
        /// </summary>
        [MetaData]
        public class TrackedViveController : VComponentAlias<TrackedDevice>
        {
            protected override void OnInstanceCreated(TrackedDevice node)
            {
                node._Device.SelectPreset<PgTrackedViveController>();
            }
        }

        /// <summary>
        /// Node type that selects PgTrackedOculusController when an instance is created.
        /// </summary>
        [MetaData]
        public class TrackedOculusController : VComponentAlias<TrackedDevice>
        {
            protected override void OnInstanceCreated(TrackedDevice node)
            {
                node._Device.SelectPreset<PgTrackedOculusController>();
            }
        }

        /// <summary>
        /// Node type that selects PgTrackedSamsungOdysseyController when an instance is created.
        /// </summary>
        [MetaData]
        public class TrackedSamsungOdysseyController : VComponentAlias<TrackedDevice>
        {
            protected override void OnInstanceCreated(TrackedDevice node)
            {
                node._Device.SelectPreset<PgTrackedSamsungOdysseyController>();
            }
        }

        /// <summary>
        /// Node type that selects PgTrackedReference when an instance is created, so its Id starts
        /// at the value CreateMembers of that group assigns.
        /// </summary>
        [MetaData]
        public class TrackedReference : VComponentAlias<TrackedDevice>
        {
            protected override void OnInstanceCreated(TrackedDevice node)
            {
                node._Device.SelectPreset<PgTrackedReference>();
            }
        }

        /// <summary>
        /// Optional offset and tilt of the touch ray relative to the controller. When no instance
        /// is selected (the "none" option), the controllers pass a null ray matrix.
        /// </summary>
        [MetaData]
        public class PgRayMatrix : DeferrablePropertyGroup
        {
            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            public PgRayMatrix(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {
            }

            /// <summary>
            /// Offset along x, written into the l row by Matrix. MinMax allows any float and sets
            /// an editor step of 0.001.
            /// </summary>
            protected VSingle _TranslateX;
            [Sort(10, 1), VCategory("Translate"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
            public float TranslateX
            {
                get { return _TranslateX.Value; }
                set { _TranslateX.SetValue(value); }
            }

            protected VSingle _TranslateY;
            [Sort(11, 1), VCategory("Translate"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
            public float TranslateY
            {
                get { return _TranslateY.Value; }
                set { _TranslateY.SetValue(value); }
            }

            protected VSingle _TranslateZ;
            [Sort(12, 1), VCategory("Translate"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
            public float TranslateZ
            {
                get { return _TranslateZ.Value; }
                set { _TranslateZ.SetValue(value); }
            }

            /// <summary>
            /// Azimuth in degrees, converted on every read of Matrix. The editor step is 1 and
            /// there is no wrap, so 370 and 10 give the same rotation.
            /// </summary>
            protected VSingle _RotateAzimut;
            [Sort(20, 2), VCategory("Rotate"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 1f)]
            public float RotateAzimut
            {
                get { return _RotateAzimut.Value; }
                set { _RotateAzimut.SetValue(value); }
            }

            /// <summary>
            /// Elevation in degrees, likewise unclamped; 0 for both angles gives no rotation at
            /// all.
            /// </summary>
            protected VSingle _RotateElevation;
            [Sort(21, 2), VCategory("Rotate"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 1f)]
            public float RotateElevation
            {
                get { return _RotateElevation.Value; }
                set { _RotateElevation.SetValue(value); }
            }

            /// <summary>
            /// The five values are created before base.CreateMembers runs, the reverse of the
            /// device groups, which call the base first. All start at 0, so a newly selected ray
            /// matrix adds no offset and no rotation.
            /// </summary>
            protected override void CreateMembers()
            {
                _RotateAzimut = new VSingle(Zalrafen.Kernel.CModel.BGroup.A, Component, 0);
                _RotateElevation = new VSingle(Zalrafen.Kernel.CModel.BGroup.A, Component, 0);
                _TranslateX = new VSingle(Zalrafen.Kernel.CModel.BGroup.A, Component, 0);
                _TranslateY = new VSingle(Zalrafen.Kernel.CModel.BGroup.A, Component, 0);
                _TranslateZ = new VSingle(Zalrafen.Kernel.CModel.BGroup.A, Component, 0);
                
                base.CreateMembers();
            }

            /// <summary>
            /// Rotation values are written before the translation values, the reverse of their
            /// declaration order, and Deserialize reads them back in this same order.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);

                serializer.Write(_RotateAzimut);
                serializer.Write(_RotateElevation);
                serializer.Write(_TranslateX);
                serializer.Write(_TranslateY);
                serializer.Write(_TranslateZ);                               
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                // ReadVersion(1) consumes the marker written by Serialize; the five reads that
                // follow must stay in its order.
                deserializer.ReadVersion(1);

                _RotateAzimut = (VSingle)deserializer.ReadObject();
                _RotateElevation = (VSingle)deserializer.ReadObject();
                _TranslateX = (VSingle)deserializer.ReadObject();
                _TranslateY = (VSingle)deserializer.ReadObject();
                _TranslateZ = (VSingle)deserializer.ReadObject();
            }

            /// <summary>
            /// Rebuilt from the five properties on every read, with no caching. Example: TranslateZ
            /// 0.1 and both angles 0 give the identity rotation with l = (0, 0, 0.1).
            /// </summary>
            public Matrix44A Matrix
            {
                get
                {
                    // Degrees are turned into radians: 90 becomes pi/2. Elevation goes into the
                    // first Euler angle and azimuth into the second, and there is no roll. The
                    // translation is then written into the matrix's l row, so it applies after the
                    // rotation.
                    Matrix44A m = Matrix44A.EulerXYZ(RotateElevation * ((float)Math.PI * 2) / 360, RotateAzimut * ((float)Math.PI * 2) / 360, 0);
                    m.l.Set(TranslateX, TranslateY, TranslateZ);

                    return m;
                }
            }
        }

        /// <summary>
        /// Base of the per-device groups. ValidateComponent2 calls GetDataNeedsOrigin and then
        /// GetData on the selected instance on each group Z update, and ABS.Setup calls GetFourCC
        /// when it draws the model.
        /// </summary>
        [MetaData]
        public abstract class PgTrackedDevice : DeferrablePropertyGroup
        {
            public PgTrackedDevice(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {
            }
            /// <summary>
            /// Adds no members of its own; each subclass calls it first and then creates its own
            /// values.
            /// </summary>
            protected override void CreateMembers()
            {
                base.CreateMembers();
            }
            /// <summary>
            /// Writes only its own version marker after the base data. Subclasses append their
            /// fields after this marker, and Deserialize consumes it before they read.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                deserializer.ReadVersion(1);
            }

            /// <summary>
            /// Identifies the device model for drawing. index is the device slot passed to the
            /// controller renderer.
            /// </summary>
            internal abstract void GetFourCC(out uint fourcc, out int index);
            /// <summary>
            /// Fills info and returns true only when the device delivers usable data. origin is the
            /// inverse camera origin, or null when it was not resolved.
            /// </summary>
            internal abstract bool GetData(VrTouchManager vr, out TrackedDeviceInfo info, Matrix? origin);
            /// <summary>
            /// Returns true when GetData needs the inverse camera origin this frame. The default
            /// asks for none.
            /// </summary>
            internal virtual bool GetDataNeedsOrigin(VrTouchManager vr)
            {
                // PgTrackedHmd and PgTrackedReference keep this default, so they receive an origin
                // only when World is bound and a Layer3DRoot is found.
                return false;
            }
        }


        /// <summary>
        /// Group for the headset. GetData reads vr.Hmd, writes a headset touch config with a fixed
        /// trigger mask on each active frame, and can mark that ray as permanently triggered.
        /// </summary>
        [MetaData]
        public class PgTrackedHmd : PgTrackedDevice
        {
          
            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            /// <summary>
            /// When true, each active GetData writes buttonsPressed = 2 into the headset info; when
            /// false it writes 0, so unchecking it stops the trigger on the next active frame.
            /// </summary>
            protected VBoolean _TouchTriggered;
            [Sort(1, 1), VCategory("Touch"), DefaultValue(false)]
            public bool TouchTriggered
            {
                get { return _TouchTriggered.Value; }
                set { _TouchTriggered.SetValue(value); }
            }

            /// <summary>
            /// Stored as an int and cast to TouchGroup on read. The editor range runs from 0 to the
            /// value of TouchGroup.ALL, which is also the default.
            /// </summary>
            protected VInt32 _TouchGroups;
            [Sort(20, 1), VCategory("Touch"), DefaultValue((int)TouchGroup.ALL), MinMax(0, ((int)TouchGroup.ALL))]
            public TouchGroup TouchGroups
            {
                get { return (TouchGroup)_TouchGroups.Value; }
                set { _TouchGroups.SetValue((int)value); }
            }


            public PgTrackedHmd(IGroupProperty groupProperty, PropertyGroupPreset preset)
              : base(groupProperty, preset)
            {
            }
            /// <summary>
            /// Base members come first, then the two touch values in group A with the same defaults
            /// their attributes show.
            /// </summary>
            protected override void CreateMembers()
            {
                base.CreateMembers();
                _TouchTriggered = new VBoolean(BGroup.A, Component, false);
                _TouchGroups = new VInt32(BGroup.A, Component, (int)TouchGroup.ALL);
            }

            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                // Version 3 writes TouchTriggered before TouchGroups, and Deserialize depends on
                // that order when it checks the version against 2 and then 3.
                serializer.WriteVersion(3);
                serializer.Write(_TouchTriggered);
                serializer.Write(_TouchGroups);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                // Version 2 added TouchTriggered and version 3 added TouchGroups. Older files get
                // false and World, the same as CreateMembers.
                byte ver = deserializer.ReadVersion(3);
                if (ver >= 2)
                {
                    _TouchTriggered = (VBoolean)deserializer.ReadObject();
                }
                else
                {
                    _TouchTriggered = new VBoolean(BGroup.A, Component, false);
                }
                if (ver >= 3)
                {
                    _TouchGroups = (VInt32)deserializer.ReadObject();
                }
                else
                {
                    _TouchGroups = new VInt32(BGroup.A, Component, (int)TouchGroup.ALL);
                }
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if (groups.HasFlag(BGroup.A))
                {
                }
            }

            /// <summary>
            /// The four-character code selects the headset model in the controller renderer. The
            /// group has no Id, matching the single vr.Hmd entry it reads.
            /// </summary>
            internal override void GetFourCC(out uint fourcc, out int index)
            {
                fourcc = Misc.FourCC('H','M','D','T');
                index = 0;
            }

            // get data
            internal override bool GetData(VrTouchManager vr, out TrackedDeviceInfo info, Matrix? origin)
            {
                // The HMD is disabled when all its abs nodes are blocked or inactive, or when the
                // component is outside the connected tree. It then returns false even though the
                // headset is tracked.
                bool disabled = false;
                VLinkable l = Component as VLinkable;
                if (l != null && l.AbsNodes != null && l.AbsNodes.AllBlockedOrInactive) disabled = true;
                if (!l.IsInConnectedTree()) disabled = true;

                // With no touch manager or no headset entry, info is zeroed and false is returned,
                // so the node falls back to the identity pose and reports Deactivated.
                if (vr != null && vr.Hmd != null)
                {
                    // info is read before buttonsPressed is overwritten below. The value written
                    // there takes effect only through later reads of vr.Hmd.info.
                    info = vr.Hmd.info;
                    if (disabled || info.active == 0)
                    {
                        return false;
                    }
                    
                    // The config is built fresh on each active frame. Fields not set here, such as
                    // range, gravity and cameraOriginInv, keep the struct's default values.
                    VrTouchConfig tc = default(VrTouchConfig);
                    // Unlike the controller groups, the method is fixed at Managed, so no setting
                    // of this group switches the headset ray off.
                    tc.method = TouchMethodEnum.Managed;
                    // Mask 2 matches the value written to buttonsPressed below. With
                    // TouchTriggered set, the headset ray counts as triggered every frame.
                    tc.triggermask = 2;
                    tc.updated = true;
                    tc.rayMatrix = null;
                    tc.group = TouchGroups;                                       
                    // The config is stored on every active frame, unlike the controller groups,
                    // which skip the store when their method ends up off.
                    vr.Hmd.config = tc;

                    if (TouchTriggered)
                    {
                        vr.Hmd.info.buttonsPressed = 2;
                    }
                    else
                    {
                        vr.Hmd.info.buttonsPressed = 0;
                    }
                    return true;
                }
                else
                {
                    info = default(TrackedDeviceInfo);
                    return false;
                }
            }

            /// <summary>
            /// Empty array, so this group declares no presets of its own; the other device groups
            /// use the same kind of empty list.
            /// </summary>
            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];
        }

        /// <summary>
        /// Group for a hand controller addressed by Id in vr.Controller. GetData publishes analog
        /// values, battery and button states, queues Begin/End and Enter/Leave events on bit
        /// changes, writes the touch ray config and sends any pending vibration. GetDataNeedsOrigin
        /// repeats the ray decision beforehand, so ValidateComponent2 knows whether to resolve the
        /// camera origin.
        /// </summary>
        [MetaData]
        public class PgTrackedViveController : PgTrackedDevice
        {

            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            protected VInt32 _Id;
            /// <summary>
            /// Id indexes vr.Controller. An Id at or beyond the list size reports no data.
            /// </summary>
            [Sort(19, 2), VCategory("Device"), DefaultValue(0), MinMax(0, 2)]
            public int Id
            {
                get { return _Id.Value; }
                set { _Id.SetValue(value); }
            }

            protected VInt32 _TouchGroups;
            [Sort(20, 1), VCategory("Touch"), DefaultValue((int)TouchGroup.ALL), MinMax(0, ((int)TouchGroup.ALL))]
            public TouchGroup TouchGroups
            {
                get { return (TouchGroup)_TouchGroups.Value; }
                set { _TouchGroups.SetValue((int)value); }
            }

            /// <summary>
            /// Stored as an int and cast on read. With off selected, GetDataNeedsOrigin returns
            /// false and GetData never stores a config for this controller.
            /// </summary>
            protected VInt32 _TouchMethod;
            [Sort(21, 2), VCategory("Touch"), DefaultValue(2/*Managed*/)]
            public TouchMethodEnum TouchMethod
            {
                get { return (TouchMethodEnum)_TouchMethod.Value; }
                set { _TouchMethod.SetValue((int)value); }
            }

            /// <summary>
            /// Selects the bit that arms the ray in GetData: None 0, Button 0x0002, Trackpad
            /// 0x0008, Trigger 0x0010. The default is stored as the raw value 1.
            /// </summary>
            protected VInt32 _TouchTrigger;
            [Sort(22, 2), VCategory("Touch"), DefaultValue(1)]
            public TouchTriggerEnum TouchTrigger
            {
                get { return (TouchTriggerEnum)_TouchTrigger.Value; }
                set { _TouchTrigger.SetValue((int)value); }
            }
            
            /// <summary>
            /// Copied into tc.range on each active frame that builds a config.
            /// </summary>
            protected VSingle _TouchRange;
            // size of HMD is about 0.1 to 0.2
            [Sort(23, 2), VCategory("Touch"), DefaultValue(2f)]
            public float TouchRange
            {
                get { return _TouchRange.Value; }
                set { _TouchRange.SetValue(value); }
            }

            /// <summary>
            /// Copied into tc.gravity in the same way; it shares sort key 23 with TouchRange.
            /// </summary>
            protected VSingle _TouchGravity;
            [Sort(23, 2), VCategory("Touch"), DefaultValue(0.1f)]
            public float TouchGravity
            {
                get { return _TouchGravity.Value; }
                set { _TouchGravity.SetValue(value); }
            }
            
            /// <summary>
            /// When false, the touch sensor never turns the ray off, whichever trigger is chosen,
            /// and GetDataNeedsOrigin then asks for an origin whenever the Id is in range and the
            /// method is not off.
            /// </summary>
            protected VBoolean _RayOnlyOnTouched;
            [Sort(24, 2), VCategory("Touch"), DefaultValue(true)]
            public bool RayOnlyOnTouched
            {
                get { return _RayOnlyOnTouched.Value; }
                set { _RayOnlyOnTouched.SetValue(value); }
            }

            /// <summary>
            /// Each active GetData rebuilds the ray matrix from this group by reading
            /// PgRayMatrix.Matrix.
            /// </summary>
            protected VGroupProperty<PgRayMatrix> _RayMatrix;
            [Sort(29, 2), VCategory("Touch"), VBindable(VBindableSupport.None), PropertyGroupOption("none", typeof(PgRayMatrix))]
            public virtual PgRayMatrix RayMatrix
            {
                get { return _RayMatrix.Value; }
                set { _RayMatrix.SetValue(value); }
            }

            /// <summary>
            /// Analog outputs written by GetData. They keep their last values while the controller
            /// is inactive, unlike the button booleans, which GetData clears.
            /// </summary>
            protected VSingle _PadX;
            [VBindable(VBindableSupport.Source), Sort(20, 2), VCategory("Analog")]
            public float PadX
            {
                get { return _PadX.Value; }
                set { _PadX.SetValue(value); }
            }

            protected VSingle _PadY;
            [VBindable(VBindableSupport.Source), Sort(21, 2), VCategory("Analog")]
            public float PadY
            {
                get { return _PadY.Value; }
                set { _PadY.SetValue(value); }
            }

            protected VSingle _Trigger;
            [VBindable(VBindableSupport.Source), Sort(22, 2), VCategory("Analog")]
            public float Trigger
            {
                get { return _Trigger.Value; }
                set { _Trigger.SetValue(value); }
            }

            protected VSingle _Battery;
            [VBindable(VBindableSupport.Source), Sort(23, 3), VCategory("Status"), Percentage]
            public float Battery
            {
                get { return _Battery.Value; }
                set { _Battery.SetValue(value); }
            }

            /// <summary>
            /// Touched booleans come from buttonsTouched and pressed booleans from buttonsPressed,
            /// both recomputed from the current masks on each active frame.
            /// </summary>
            protected VBoolean _TrackpadTouched;
            [VBindable(VBindableSupport.Source), Sort(30, 4), VCategory("Touched"), ]
            public bool TrackpadTouched
            {
                get { return _TrackpadTouched.Value; }
                set { _TrackpadTouched.SetValue(value); }
            }

            protected VBoolean _TriggerTouched;
            [VBindable(VBindableSupport.Source), Sort(31, 4), VCategory("Touched"), ]
            public bool TriggerTouched
            {
                get { return _TriggerTouched.Value; }
                set { _TriggerTouched.SetValue(value); }
            }

            protected VBoolean _ButtonPressed;
            [VBindable(VBindableSupport.Source), Sort(41, 4), VCategory("Pressed"), ]
            public bool ButtonPressed
            {
                get { return _ButtonPressed.Value; }
                set { _ButtonPressed.SetValue(value); }
            }

            protected VBoolean _GripPressed;
            [VBindable(VBindableSupport.Source), Sort(42, 4), VCategory("Pressed"), ]
            public bool GripPressed
            {
                get { return _GripPressed.Value; }
                set { _GripPressed.SetValue(value); }
            }

            protected VBoolean _TrackpadPressed;
            [VBindable(VBindableSupport.Source), Sort(43, 4), VCategory("Pressed"), ]
            public bool TrackpadPressed
            {
                get { return _TrackpadPressed.Value; }
                set { _TrackpadPressed.SetValue(value); }
            }

            protected VBoolean _TriggerPressed;
            [VBindable(VBindableSupport.Source), Sort(44, 4), VCategory("Pressed"), ]
            public bool TriggerPressed
            {
                get { return _TriggerPressed.Value; }
                set { _TriggerPressed.SetValue(value); }
            }

            /// <summary>
            /// Events queued by GetData through EnqueueFire. Begin/End follow the pressed mask and
            /// Enter/Leave the touched mask; Button and Grip have only Begin/End, matching the bits
            /// that have no touched boolean.
            /// </summary>
            private VGroupEvent _ButtonBegin;
            private VGroupEvent _ButtonEnd;
            private VGroupEvent _GripBegin;
            private VGroupEvent _GripEnd;
            private VGroupEvent _TrackpadEnter;
            private VGroupEvent _TrackpadBegin;
            private VGroupEvent _TrackpadEnd;
            private VGroupEvent _TrackpadLeave;
            private VGroupEvent _TriggerEnter;
            private VGroupEvent _TriggerBegin;
            private VGroupEvent _TriggerEnd;
            private VGroupEvent _TriggerLeave;
            
            /// <summary>
            /// Method entry that InvokeMethod intercepts. Calling it only records a pending pulse;
            /// the next active GetData sends it.
            /// </summary>
            private VGroupMethod _Vibration;
            // attention: method is executed right after the scene is loaded so we need to store the value in vibStrength 
            protected VSingle _VibrationStrength;
            /// <summary>
            /// Range 0 to 100 with step 1. Validate turns it into the fraction kept in
            /// vibrationStrength, and InvokeMethod uses only that cached fraction.
            /// </summary>
            [Sort(31, 3), VCategory("VibrationDuration"), DefaultValue(50.0f), MinMax(0.0f, 100.0f, 1f), Percentage()]
            public float VibrationStrength
            {
                get { return _VibrationStrength.Value; }
                set { _VibrationStrength.SetValue(value); }
            }
            // vibrationStrength is copied from _VibrationStrength on the tick
            private float vibrationStrength;
            /// <summary>
            /// Pending pulse strength as a 0..1 fraction, with 0 meaning nothing is queued.
            /// InvokeMethod raises it and GetData sends and clears it.
            /// </summary>
            private float triggerVibration;
            

            public PgTrackedViveController(IGroupProperty groupProperty, PropertyGroupPreset preset)
              : base(groupProperty, preset)
            {
            }
            protected override void CreateMembers()
            {
                base.CreateMembers();
                
                // Id starts at 0, the first controller entry, in the same group A as the touch
                // settings.
                _Id = new VInt32(BGroup.A, Component, 0);

                // Analog values, battery and button states use group z, which the node validates
                // on each tracking update. The touch settings use group A.
                _PadX = new VSingle(BGroup.z, Component, 0);
                _PadY = new VSingle(BGroup.z, Component, 0);
                _Trigger = new VSingle(BGroup.z, Component, 0);
                _Battery = new VSingle(BGroup.z, Component, 0);
                _TrackpadTouched = new VBoolean(BGroup.z, Component, false);
                _TriggerTouched = new VBoolean(BGroup.z, Component, false);
                _ButtonPressed = new VBoolean(BGroup.z, Component, false);
                _GripPressed = new VBoolean(BGroup.z, Component, false);
                _TrackpadPressed = new VBoolean(BGroup.z, Component, false);
                _TriggerPressed = new VBoolean(BGroup.z, Component, false);

                _Vibration = new VGroupMethod(this, "Vibration", false, "*");
                // Group 3 is set here and again when an older file is loaded, so the method keeps
                // the same group either way.
                _Vibration.Group = 3;
                // Strength starts at 50 %, matching its DefaultValue attribute.
                _VibrationStrength = new VSingle(BGroup.A, Component, 50.0f);
                _ButtonBegin = new VGroupEvent(this, "ButtonBegin", "*");
                _ButtonEnd = new VGroupEvent(this, "ButtonEnd", "*");
                _GripBegin = new VGroupEvent(this, "GripBegin", "*");
                _GripEnd = new VGroupEvent(this, "GripEnd", "*");
                _TrackpadEnter = new VGroupEvent(this, "TrackpadEnter", "*");
                _TrackpadBegin = new VGroupEvent(this, "TrackpadBegin", "*");
                _TrackpadEnd = new VGroupEvent(this, "TrackpadEnd", "*");
                _TrackpadLeave = new VGroupEvent(this, "TrackpadLeave", "*");
                _TriggerEnter = new VGroupEvent(this, "TriggerEnter", "*");
                _TriggerBegin = new VGroupEvent(this, "TriggerBegin", "*");
                _TriggerEnd = new VGroupEvent(this, "TriggerEnd", "*");
                _TriggerLeave = new VGroupEvent(this, "TriggerLeave", "*");
                // The touch settings start with the same defaults their attributes show: Managed,
                // ALL, trigger value 1, range 2, gravity 0.1 and ray only on touch.
                _TouchMethod = new VInt32(BGroup.A, Component, (int)TouchMethodEnum.Managed);
                _TouchGroups = new VInt32(BGroup.A, Component, (int)TouchGroup.ALL);
                _TouchTrigger = new VInt32(BGroup.A, Component, 1);
                _TouchRange = new VSingle(BGroup.A, Component, 2);
                _TouchGravity = new VSingle(BGroup.A, Component, 0.1f);
                _RayOnlyOnTouched = new VBoolean(BGroup.A, Component, true);
                _RayMatrix = new VGroupProperty<PgRayMatrix>(this, BGroup.A);
            }
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                // Version 8 appends the vibration method and strength after the ray matrix.
                // Deserialize reads them only for version 8 and later.
                serializer.WriteVersion(8, Zalrafen6.V6_04, "Vive Controller");
                // Order: Id, pad, trigger and battery, the six booleans, touch method, trigger,
                // range and gravity, the twelve events, then the fields added in later versions in
                // version order.
                serializer.Write(_Id);
                serializer.Write(_PadX);
                serializer.Write(_PadY);
                serializer.Write(_Trigger);
                serializer.Write(_Battery);
                serializer.Write(_TrackpadTouched);
                serializer.Write(_TriggerTouched);
                serializer.Write(_ButtonPressed);
                serializer.Write(_GripPressed);
                serializer.Write(_TrackpadPressed);
                serializer.Write(_TriggerPressed);
                serializer.Write(_TouchMethod);
                serializer.Write(_TouchTrigger);
                serializer.Write(_TouchRange);
                serializer.Write(_TouchGravity);
                serializer.Write(_ButtonBegin);
                serializer.Write(_ButtonEnd);
                serializer.Write(_GripBegin);
                serializer.Write(_GripEnd);
                serializer.Write(_TrackpadEnter);
                serializer.Write(_TrackpadBegin);
                serializer.Write(_TrackpadEnd);
                serializer.Write(_TrackpadLeave);
                serializer.Write(_TriggerEnter);
                serializer.Write(_TriggerBegin);
                serializer.Write(_TriggerEnd);
                serializer.Write(_TriggerLeave);
                serializer.Write(_RayOnlyOnTouched);
                serializer.Write(_TouchGroups);
                serializer.Write(_RayMatrix);
                // Version 8
                serializer.Write(_Vibration);
                serializer.Write(_VibrationStrength);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                // ReadVersion returns the version stored in the file, and each later field below
                // is guarded by a comparison against it.
                int ver = deserializer.ReadVersion(8);
                // Files below version 5 are rejected outright, so every supported file contains at
                // least the fields up to _TriggerLeave. The later fields are read only if their
                // version is reached.
                if (ver < 5) throw new SerializationException("File was saved with an unofficial version of Zalrafen that is incompatible with the official version");

                // The reads follow Serialize exactly; a mismatch between the stored type and the
                // cast throws InvalidCastException instead of loading a wrong value.
                _Id = (VInt32)deserializer.ReadObject();
                _PadX = (VSingle)deserializer.ReadObject();
                _PadY = (VSingle)deserializer.ReadObject();
                _Trigger = (VSingle)deserializer.ReadObject();
                _Battery = (VSingle)deserializer.ReadObject();
                _TrackpadTouched = (VBoolean)deserializer.ReadObject();
                _TriggerTouched = (VBoolean)deserializer.ReadObject();
                _ButtonPressed = (VBoolean)deserializer.ReadObject();
                _GripPressed = (VBoolean)deserializer.ReadObject();
                _TrackpadPressed = (VBoolean)deserializer.ReadObject();
                _TriggerPressed = (VBoolean)deserializer.ReadObject();
                _TouchMethod = (VInt32)deserializer.ReadObject();
                _TouchTrigger = (VInt32)deserializer.ReadObject();
                _TouchRange = (VSingle)deserializer.ReadObject();
                _TouchGravity = (VSingle)deserializer.ReadObject();
                // The twelve events are read in the order Serialize writes them: Button and Grip
                // first, then Trackpad and Trigger.
                _ButtonBegin = (VGroupEvent)deserializer.ReadObject();
                _ButtonEnd = (VGroupEvent)deserializer.ReadObject();
                _GripBegin = (VGroupEvent)deserializer.ReadObject();
                _GripEnd = (VGroupEvent)deserializer.ReadObject();
                _TrackpadEnter = (VGroupEvent)deserializer.ReadObject();
                _TrackpadBegin = (VGroupEvent)deserializer.ReadObject();
                _TrackpadEnd = (VGroupEvent)deserializer.ReadObject();
                _TrackpadLeave = (VGroupEvent)deserializer.ReadObject();
                _TriggerEnter = (VGroupEvent)deserializer.ReadObject();
                _TriggerBegin = (VGroupEvent)deserializer.ReadObject();
                _TriggerEnd = (VGroupEvent)deserializer.ReadObject();
                _TriggerLeave = (VGroupEvent)deserializer.ReadObject();
                
                if (ver >= 5)
                {
                    _RayOnlyOnTouched = (VBoolean)deserializer.ReadObject();
                }
                else
                {
                    _RayOnlyOnTouched = new VBoolean(BGroup.A, Component, true);
                }

                // Version 6 added TouchGroups; older files get ALL, the CreateMembers default.
                if (ver >= 6)
                {
                    _TouchGroups = (VInt32)deserializer.ReadObject();
                }
                else
                {
                    _TouchGroups = new VInt32(BGroup.A, Component, (int)TouchGroup.ALL);
                }

                // Version 7 added the ray matrix; older files get a new group property in group A,
                // as CreateMembers creates it.
                if (ver >= 7)
                {
                    _RayMatrix = (VGroupProperty<PgRayMatrix>)deserializer.ReadObject();
                }
                else
                {
                    _RayMatrix = new VGroupProperty<PgRayMatrix>(this, BGroup.A);
                }

                // For older files, the vibration method is recreated with the same name and group
                // 3 used in CreateMembers, so bindings made by name still resolve.
                if (ver >= 8)
                {
                    _Vibration = (VGroupMethod)deserializer.ReadObject();
                    _VibrationStrength = (VSingle)deserializer.ReadObject();
                }
                else
                {
                    _Vibration = new VGroupMethod(this, "Vibration", false, "*");
                    _Vibration.Group = 3;
                    _VibrationStrength = new VSingle(BGroup.A, Component, 50.0f);
                }
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if (groups.HasFlag(BGroup.A))
                {
                    // The strength is cached as a 0..1 fraction whenever group A validates,
                    // because the Vibration method can run right after loading, before the
                    // property value would otherwise be read. Example: 50 % becomes 0.5.
                    vibrationStrength = _VibrationStrength.Value / 100;
                }
            }

            /// <summary>
            /// Only the Vibration method is handled here, and it has no immediate effect on the
            /// device; every other method goes to the base class.
            /// </summary>
            public override void InvokeMethod(VGroupMethod method, object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
            {
                if (method == _Vibration)
                {
                    // Several Vibration calls between two GetData calls merge into the strongest
                    // one, not a sum. Example: calls at strength 0.3 then 0.8 send a single pulse
                    // of 0.8.
                    triggerVibration = Math.Max(triggerVibration, vibrationStrength);
                }
                else
                {
                    base.InvokeMethod(method, sender, e, renderItem, MethodCalled);
                }
            }

            /// <summary>
            /// The code is the same for every Id; the index tells the renderer which controller
            /// entry to draw, the same entry GetData reads.
            /// </summary>
            internal override void GetFourCC(out uint fourcc, out int index)
            {
                fourcc = Misc.FourCC('T', 'D', 'V', '1');
                index = Id;
            }
            /// <summary>
            /// Masks from the previous active GetData. They start at 0, so buttons already held on
            /// the first active frame fire Begin and Enter once.
            /// </summary>
            uint oldbuttonspressed;
            uint oldbuttonstouched;

            // get data
            internal override bool GetData(VrTouchManager vr, out TrackedDeviceInfo info, Matrix? origin)
            {
                // Same disabled test as in PgTrackedHmd: blocked or inactive abs nodes, or a
                // component outside the connected tree.
                bool disabled = false;
                VLinkable l = Component as VLinkable;
                if (l != null && l.AbsNodes != null && l.AbsNodes.AllBlockedOrInactive) disabled = true;
                if (!l.IsInConnectedTree()) disabled = true;

                // Both checks must pass before vr.Controller is indexed; otherwise info is zeroed
                // and false is returned.
                if ((vr != null) && (Id < vr.Controller.Count))
                {
                    info = vr.Controller[Id].info;

                    // This early return leaves oldbuttonspressed and oldbuttonstouched untouched.
                    // After the device becomes active again, edges are computed against the last
                    // active state, so a button held across the gap fires no new Begin. The bound
                    // booleans, however, are forced to false here.
                    if (disabled || info.active == 0)
                    {
                        // Clearing goes through the property setters, so bindings on these
                        // booleans see false. No End or Leave events are queued for this drop.
                        TrackpadTouched = false;
                        TriggerTouched = false;
                        ButtonPressed = false;
                        GripPressed = false;
                        TrackpadPressed = false;
                        TriggerPressed = false;

                        return false;
                    }

                    // Pad and trigger values are copied through unchanged.
                    PadX = info.padX;
                    PadY = info.padY;
                    Trigger = info.trigger;
                    // info.battery is taken as a 0..1 fraction and shown as a whole percent.
                    // Example: 0.874 becomes 87.
                    Battery = (float)Math.Round(info.battery * 100);

                    uint pressed = info.buttonsPressed;
                    uint touched = info.buttonsTouched;
                    // The previous masks are read before they are overwritten with the current
                    // ones. Swapping these two steps would make every edge test compare a mask
                    // with itself, and no event would ever fire.
                    uint lastpressed = oldbuttonspressed;
                    uint lasttouched = oldbuttonstouched;
                    oldbuttonspressed = info.buttonsPressed;
                    oldbuttonstouched = info.buttonsTouched;

                    // Bit map used by this group and by PgTrackedSamsungOdysseyController: 0x0002
                    // button, 0x0004 grip, 0x0008 trackpad, 0x0010 trigger. Only trackpad and
                    // trigger have touched booleans.
                    TrackpadTouched = ((touched & 0x0008) != 0);
                    TriggerTouched = ((touched & 0x0010) != 0);
                    ButtonPressed = ((pressed & 0x0002) != 0);
                    GripPressed = ((pressed & 0x0004) != 0);
                    TrackpadPressed = ((pressed & 0x0008) != 0);
                    TriggerPressed = ((pressed & 0x0010) != 0);

                    // Each edge test takes the bits that differ from the previous call. pressed &
                    // ~lastpressed gives newly set bits (Begin/Enter) and ~pressed & lastpressed
                    // gives newly cleared bits (End/Leave). Example: last 0x0002, now 0x0012 gives
                    // a rising 0x0010 only, so just TriggerBegin fires and ButtonBegin does not
                    // fire again.
                    if (((pressed & ~lastpressed) & 0x0002) != 0) _ButtonBegin.EnqueueFire(EventArgs.Empty);
                    // Example for an End edge: last 0x0012 and now 0x0010 give ~pressed &
                    // lastpressed = 0x0002, so ButtonEnd fires and nothing fires for the trigger.
                    if (((~pressed & lastpressed) & 0x0002) != 0) _ButtonEnd.EnqueueFire(EventArgs.Empty);
                    if (((pressed & ~lastpressed) & 0x0004) != 0) _GripBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x0004) != 0) _GripEnd.EnqueueFire(EventArgs.Empty);
                    // Enter and Leave use the touched masks, so a touched but unpressed trackpad
                    // queues TrackpadEnter only.
                    if (((touched & ~lasttouched) & 0x0008) != 0) _TrackpadEnter.EnqueueFire(EventArgs.Empty);
                    // When one frame sets both the touched and the pressed bit 0x0008,
                    // TrackpadEnter and TrackpadBegin are both queued, Enter first.
                    if (((pressed & ~lastpressed) & 0x0008) != 0) _TrackpadBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x0008) != 0) _TrackpadEnd.EnqueueFire(EventArgs.Empty);
                    if (((~touched & lasttouched) & 0x0008) != 0) _TrackpadLeave.EnqueueFire(EventArgs.Empty);
                    if (((touched & ~lasttouched) & 0x0010) != 0) _TriggerEnter.EnqueueFire(EventArgs.Empty);
                    if (((pressed & ~lastpressed) & 0x0010) != 0) _TriggerBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x0010) != 0) _TriggerEnd.EnqueueFire(EventArgs.Empty);
                    if (((~touched & lasttouched) & 0x0010) != 0) _TriggerLeave.EnqueueFire(EventArgs.Empty);

                    // build config
                    VrTouchConfig tc = default(VrTouchConfig);
                    // The method starts from the user setting; the touch test below may still
                    // replace it with off.
                    tc.method = TouchMethod;
                    tc.group = TouchGroups;

                    // use is set only for the trackpad and trigger triggers, which have a touch
                    // sensor. With RayOnlyOnTouched, the ray is switched off until that sensor
                    // reports touch. The Button and Disabled triggers never gate the ray this way.
                    bool use = false;
                    switch(TouchTrigger)
                    {
                        // Any stored value that matches no case falls into this branch and acts
                        // like None, with mask 0 and no touch gating.
                        default:
                        case TouchTriggerEnum.None:
                            tc.triggermask = 0;
                            break;
                        case TouchTriggerEnum.Button:
                            tc.triggermask = 0x0002;
                            break;
                        case TouchTriggerEnum.Trackpad:
                            tc.triggermask = 0x0008;
                            use = true;
                            break;
                        case TouchTriggerEnum.Trigger:
                            tc.triggermask = 0x0010;
                            use = true;
                            break;
                    }
                    if (!_RayOnlyOnTouched.Value) use = false;
                    // Example: Trigger selected, RayOnlyOnTouched true and touched 0x0008,
                    // trackpad only: 0x0010 & 0x0008 = 0, so the method becomes off for this
                    // frame.
                    if (use && (tc.triggermask & touched) == 0)
                    {
                        tc.method = TouchMethodEnum.off;
                    }

                    
                    // Range, gravity and origin are filled after the on/off decision; when it is
                    // off they go unused, since the config is not stored.
                    tc.range = TouchRange;
                    tc.gravity = TouchGravity;                    
                    tc.updated = true;
                    // origin is null when ValidateComponent2 resolved none, which for an unbound
                    // World happens whenever GetDataNeedsOrigin returned false.
                    tc.cameraOriginInv = origin;

                    // RayMatrix is read on each frame, and PgRayMatrix.Matrix recomputes its
                    // result from the degree values on every call.
                    if (RayMatrix != null)
                    {
                        tc.rayMatrix = RayMatrix.Matrix;
                    }
                    else
                    {
                        tc.rayMatrix = null;
                    }

                    // When the method ends up off, the config is not written at all. Whatever
                    // config was last stored in vr.Controller[Id] stays in place rather than being
                    // replaced by an off config.
                    if (tc.method != TouchMethodEnum.off)
                    {
                        vr.Controller[Id].config = tc;
                    }
                    // A pending vibration is sent once and cleared. Requests made while the
                    // controller is inactive or out of range stay pending until the next active
                    // GetData.
                    if (triggerVibration > 0)
                    {
                        // OpenVrVibrate gets Id as the device index and the 0..1 strength. The
                        // pulse is sent even when the ray config was not stored, since this step
                        // does not depend on the method.
                        AVAPIPublic.OpenVrVibrate(Id, triggerVibration);
                        triggerVibration = 0;
                    }
                   
                    // True tells ValidateComponent2 that info holds a usable pose and active flag.
                    return true;
                }
                else
                {
                    info = default(TrackedDeviceInfo);
                    return false;
                }
            }

            /// <summary>
            /// This must reach the same on/off decision as the config logic in GetData. Otherwise
            /// the camera origin is computed when no ray is used, or is missing when one is. It
            /// returns false for an Id beyond the controller list and for TouchMethod off.
            /// </summary>
            internal override bool GetDataNeedsOrigin(VrTouchManager vr)
            {
                // An Id at or past the list size makes GetData return false, so no origin is
                // requested for it.
                if (vr == null || vr.Controller.Count <= Id) return false;
                // The setting is checked before the switch; GetData reaches the same outcome
                // because it never stores a config whose method is off.
                if (TouchMethod == TouchMethodEnum.off) return false;

                bool use = false;
                uint descr = 0;
                // touched is the controller's current mask, the same one GetData reads moments
                // later in this validation unless the entry changes in between.
                uint touched = vr.Controller[Id].info.buttonsTouched;

                // This switch mirrors the one in GetData value for value, with descr in the role
                // of tc.triggermask.
                switch (TouchTrigger)
                {
                    default:
                    case TouchTriggerEnum.None:
                        descr = 0;
                        break;
                    case TouchTriggerEnum.Button:
                        descr = 0x0002;
                        break;
                    case TouchTriggerEnum.Trackpad:
                        descr = 0x0008;
                        use = true;
                        break;
                    case TouchTriggerEnum.Trigger:
                        descr = 0x0010;
                        use = true;
                        break;
                }
                if (!_RayOnlyOnTouched.Value) use = false;
                // With RayOnlyOnTouched and a touch-capable trigger not currently touched, no ray
                // is shown, so the origin is not needed this frame.
                if (use && (descr & touched) == 0)
                {
                    return false;
                }

                // Reached for None, Button, any trigger without gating, or a gating trigger that
                // is touched. Example: Trackpad selected, RayOnlyOnTouched true and touched 0x0008
                // give 0x0008 & 0x0008 != 0, so the origin is needed this frame.
                return true;
            }

            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];
        }

        /// <summary>
        /// Group for a controller read from vr.Controller with its own bit layout. It adds an
        /// analog grip value and touch and press states for AX, BY, joystick, trigger and grip, has
        /// no battery or vibration, and maps the touch triggers onto its own bits.
        /// </summary>
        [MetaData]
        public class PgTrackedOculusController : PgTrackedDevice
        {

            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            protected VInt32 _Id;
            /// <summary>
            /// The range is 0 to 1 here, against 0 to 2 for the other controllers.
            /// </summary>
            [Sort(19, 2), VCategory("Device"), DefaultValue(0), MinMax(0, 1)]
            public int Id
            {
                get { return _Id.Value; }
                set { _Id.SetValue(value); }
            }

            protected VInt32 _TouchGroups;
            [Sort(20, 1), VCategory("Touch"), DefaultValue((int)TouchGroup.ALL), MinMax(0, ((int)TouchGroup.ALL))]
            public TouchGroup TouchGroups
            {
                get { return (TouchGroup)_TouchGroups.Value; }
                set { _TouchGroups.SetValue((int)value); }
            }

            protected VInt32 _TouchMethod;
            [Sort(21, 2), VCategory("Touch"), DefaultValue(2/*Managed*/)]
            public TouchMethodEnum TouchMethod
            {
                get { return (TouchMethodEnum)_TouchMethod.Value; }
                set { _TouchMethod.SetValue((int)value); }
            }

            protected VInt32 _TouchTrigger;
            [Sort(22, 2), VCategory("Touch"), DefaultValue(1)]
            public TouchTriggerEnum TouchTrigger
            {
                get { return (TouchTriggerEnum)_TouchTrigger.Value; }
                set { _TouchTrigger.SetValue((int)value); }
            }

            protected VSingle _TouchRange;
            // size of HMD is about 0.1 to 0.2
            [Sort(23, 2), VCategory("Touch"), DefaultValue(2f)]
            public float TouchRange
            {
                get { return _TouchRange.Value; }
                set { _TouchRange.SetValue(value); }
            }

            protected VSingle _TouchGravity;
            [Sort(23, 2), VCategory("Touch"), DefaultValue(0.1f)]
            public float TouchGravity
            {
                get { return _TouchGravity.Value; }
                set { _TouchGravity.SetValue(value); }
            }

            protected VBoolean _RayOnlyOnTouched;
            [Sort(24, 2), VCategory("Touch"), DefaultValue(true)]
            public bool RayOnlyOnTouched
            {
                get { return _RayOnlyOnTouched.Value; }
                set { _RayOnlyOnTouched.SetValue(value); }
            }

            protected VGroupProperty<PgRayMatrix> _RayMatrix;
            [Sort(29, 2), VCategory("Touch"), VBindable(VBindableSupport.None), PropertyGroupOption("none", typeof(PgRayMatrix))]
            public virtual PgRayMatrix RayMatrix
            {
                get { return _RayMatrix.Value; }
                set { _RayMatrix.SetValue(value); }
            }
            

            protected VSingle _PadX;
            [VBindable(VBindableSupport.Source), Sort(20, 2), VCategory("Analog")]
            public float PadX
            {
                get { return _PadX.Value; }
                set { _PadX.SetValue(value); }
            }

            protected VSingle _PadY;
            [VBindable(VBindableSupport.Source), Sort(21, 2), VCategory("Analog")]
            public float PadY
            {
                get { return _PadY.Value; }
                set { _PadY.SetValue(value); }
            }

            protected VSingle _Trigger;
            [VBindable(VBindableSupport.Source), Sort(22, 2), VCategory("Analog")]
            public float Trigger
            {
                get { return _Trigger.Value; }
                set { _Trigger.SetValue(value); }
            }

            /// <summary>
            /// Analog grip value copied from info.grip; neither of the other controller groups
            /// reads that field.
            /// </summary>
            protected VSingle _Grip;
            [VBindable(VBindableSupport.Source), Sort(23, 2), VCategory("Analog")]
            public float Grip
            {
                get { return _Grip.Value; }
                set { _Grip.SetValue(value); }
            }

            /// <summary>
            /// Five touched and five pressed booleans, each fed from one bit of the touched or
            /// pressed mask; the mask values are given in GetData.
            /// </summary>
            protected VBoolean _AXTouched;
            [VBindable(VBindableSupport.Source), Sort(30, 4), VCategory("Pressed"), ]
            public bool AXTouched
            {
                get { return _AXTouched.Value; }
                set { _AXTouched.SetValue(value); }
            }

            protected VBoolean _BYTouched;
            [VBindable(VBindableSupport.Source), Sort(31, 4), VCategory("Pressed"), ]
            public bool BYTouched
            {
                get { return _BYTouched.Value; }
                set { _BYTouched.SetValue(value); }
            }

            protected VBoolean _JoystickTouched;
            [VBindable(VBindableSupport.Source), Sort(32, 4), VCategory("Touched"), ]
            public bool JoystickTouched
            {
                get { return _JoystickTouched.Value; }
                set { _JoystickTouched.SetValue(value); }
            }

            protected VBoolean _TriggerTouched;
            [VBindable(VBindableSupport.Source), Sort(33, 4), VCategory("Touched"), ]
            public bool TriggerTouched
            {
                get { return _TriggerTouched.Value; }
                set { _TriggerTouched.SetValue(value); }
            }

            protected VBoolean _GripTouched;
            [VBindable(VBindableSupport.Source), Sort(34, 4), VCategory("Touched"), ]
            public bool GripTouched
            {
                get { return _GripTouched.Value; }
                set { _GripTouched.SetValue(value); }
            }

            protected VBoolean _AXPressed;
            [VBindable(VBindableSupport.Source), Sort(40, 4), VCategory("Pressed"), ]
            public bool AXPressed
            {
                get { return _AXPressed.Value; }
                set { _AXPressed.SetValue(value); }
            }


            protected VBoolean _BYPressed;
            [VBindable(VBindableSupport.Source), Sort(41, 4), VCategory("Pressed"), ]
            public bool BYPressed
            {
                get { return _BYPressed.Value; }
                set { _BYPressed.SetValue(value); }
            }

            protected VBoolean _GripPressed;
            [VBindable(VBindableSupport.Source), Sort(42, 4), VCategory("Pressed"), ]
            public bool GripPressed
            {
                get { return _GripPressed.Value; }
                set { _GripPressed.SetValue(value); }
            }

            protected VBoolean _JoystickPressed;
            [VBindable(VBindableSupport.Source), Sort(43, 4), VCategory("Pressed"), ]
            public bool JoystickPressed
            {
                get { return _JoystickPressed.Value; }
                set { _JoystickPressed.SetValue(value); }
            }

            protected VBoolean _TriggerPressed;
            [VBindable(VBindableSupport.Source), Sort(44, 4), VCategory("Pressed"), ]
            public bool TriggerPressed
            {
                get { return _TriggerPressed.Value; }
                set { _TriggerPressed.SetValue(value); }
            }

            /// <summary>
            /// Twenty events, four per button: Enter/Leave from the touched mask and Begin/End from
            /// the pressed mask.
            /// </summary>
            private VGroupEvent _AXEnter;
            private VGroupEvent _AXBegin;
            private VGroupEvent _AXEnd;
            private VGroupEvent _AXLeave;
            private VGroupEvent _BYEnter;
            private VGroupEvent _BYBegin;
            private VGroupEvent _BYEnd;
            private VGroupEvent _BYLeave;
            private VGroupEvent _GripEnter;
            private VGroupEvent _GripBegin;
            private VGroupEvent _GripEnd;
            private VGroupEvent _GripLeave;
            private VGroupEvent _JoystickEnter;
            private VGroupEvent _JoystickBegin;
            private VGroupEvent _JoystickEnd;
            private VGroupEvent _JoystickLeave;
            private VGroupEvent _TriggerEnter;
            private VGroupEvent _TriggerBegin;
            private VGroupEvent _TriggerEnd;
            private VGroupEvent _TriggerLeave;

            public PgTrackedOculusController(IGroupProperty groupProperty, PropertyGroupPreset preset)
              : base(groupProperty, preset)
            {
            }
            protected override void CreateMembers()
            {
                base.CreateMembers();

                _Id = new VInt32(BGroup.A, Component, 0);

                // Runtime outputs use group z as in PgTrackedViveController, while Id and the
                // touch settings use group A.
                _PadX = new VSingle(BGroup.z, Component, 0);
                _PadY = new VSingle(BGroup.z, Component, 0);
                _Trigger = new VSingle(BGroup.z, Component, 0);
                _Grip = new VSingle(BGroup.z, Component, 0);
                _AXTouched = new VBoolean(BGroup.z, Component, false);
                _BYTouched = new VBoolean(BGroup.z, Component, false);
                _JoystickTouched = new VBoolean(BGroup.z, Component, false);
                _TriggerTouched = new VBoolean(BGroup.z, Component, false);
                _GripTouched = new VBoolean(BGroup.z, Component, false);
                _AXPressed = new VBoolean(BGroup.z, Component, false);
                _BYPressed = new VBoolean(BGroup.z, Component, false);
                _GripPressed = new VBoolean(BGroup.z, Component, false);
                _JoystickPressed = new VBoolean(BGroup.z, Component, false);
                _TriggerPressed = new VBoolean(BGroup.z, Component, false);

                _AXEnter = new VGroupEvent(this, "AXEnter", "*");
                _AXBegin = new VGroupEvent(this, "AXBegin", "*");
                _AXEnd = new VGroupEvent(this, "AXEnd", "*");
                _AXLeave = new VGroupEvent(this, "AXLeave", "*");
                _BYEnter = new VGroupEvent(this, "BYEnter", "*");
                _BYBegin = new VGroupEvent(this, "BYBegin", "*");
                _BYEnd = new VGroupEvent(this, "BYEnd", "*");
                _BYLeave = new VGroupEvent(this, "BYLeave", "*");
                _GripEnter = new VGroupEvent(this, "GripEnter", "*");
                _GripBegin = new VGroupEvent(this, "GripBegin", "*");
                _GripEnd = new VGroupEvent(this, "GripEnd", "*");
                _GripLeave = new VGroupEvent(this, "GripLeave", "*");
                _JoystickEnter = new VGroupEvent(this, "JoystickEnter", "*");
                _JoystickBegin = new VGroupEvent(this, "JoystickBegin", "*");
                _JoystickEnd = new VGroupEvent(this, "JoystickEnd", "*");
                _JoystickLeave = new VGroupEvent(this, "JoystickLeave", "*");
                _TriggerEnter = new VGroupEvent(this, "TriggerEnter", "*");
                _TriggerBegin = new VGroupEvent(this, "TriggerBegin", "*");
                _TriggerEnd = new VGroupEvent(this, "TriggerEnd", "*");
                _TriggerLeave = new VGroupEvent(this, "TriggerLeave", "*");

                _TouchMethod = new VInt32(BGroup.A, Component, (int)TouchMethodEnum.Managed);
                _TouchGroups = new VInt32(BGroup.A, Component, (int)TouchGroup.ALL);
                _TouchTrigger = new VInt32(BGroup.A, Component, 1);
                _TouchRange = new VSingle(BGroup.A, Component, 2);
                _TouchGravity = new VSingle(BGroup.A, Component, 0.1f);
                _RayOnlyOnTouched = new VBoolean(BGroup.A, Component, true);
                _RayMatrix = new VGroupProperty<PgRayMatrix>(this, BGroup.A);
            }
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                // Single layout: Id, four analog values, ten booleans, touch method, trigger,
                // range and gravity, twenty events, then ray-only flag, groups and ray matrix.
                serializer.WriteVersion(1);
                serializer.Write(_Id);
                serializer.Write(_PadX);
                serializer.Write(_PadY);
                serializer.Write(_Trigger);
                serializer.Write(_Grip);
                serializer.Write(_AXTouched);
                serializer.Write(_BYTouched);
                serializer.Write(_JoystickTouched);
                serializer.Write(_TriggerTouched);
                serializer.Write(_GripTouched);
                serializer.Write(_AXPressed);
                serializer.Write(_BYPressed);
                serializer.Write(_GripPressed);
                serializer.Write(_JoystickPressed);
                serializer.Write(_TriggerPressed);
                serializer.Write(_TouchMethod);
                serializer.Write(_TouchTrigger);
                serializer.Write(_TouchRange);
                serializer.Write(_TouchGravity);
                serializer.Write(_AXEnter);
                serializer.Write(_AXBegin);
                serializer.Write(_AXEnd);
                serializer.Write(_AXLeave);
                serializer.Write(_BYEnter);
                serializer.Write(_BYBegin);
                serializer.Write(_BYEnd);
                serializer.Write(_BYLeave);
                serializer.Write(_GripEnter);
                serializer.Write(_GripBegin);
                serializer.Write(_GripEnd);
                serializer.Write(_GripLeave);
                serializer.Write(_JoystickEnter);
                serializer.Write(_JoystickBegin);
                serializer.Write(_JoystickEnd);
                serializer.Write(_JoystickLeave);
                serializer.Write(_TriggerEnter);
                serializer.Write(_TriggerBegin);
                serializer.Write(_TriggerEnd);
                serializer.Write(_TriggerLeave);
                serializer.Write(_RayOnlyOnTouched);
                serializer.Write(_TouchGroups);
                serializer.Write(_RayMatrix);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                // Only version 1 exists, so every field is read unconditionally and in write
                // order.
                int ver = deserializer.ReadVersion(1);
                
                // Every read here is unconditional, so the stream must hold each field in exactly
                // the order Serialize wrote it.
                _Id = (VInt32)deserializer.ReadObject();
                _PadX = (VSingle)deserializer.ReadObject();
                _PadY = (VSingle)deserializer.ReadObject();
                _Trigger = (VSingle)deserializer.ReadObject();
                _Grip = (VSingle)deserializer.ReadObject();
                _AXTouched = (VBoolean)deserializer.ReadObject();
                _BYTouched = (VBoolean)deserializer.ReadObject();
                _JoystickTouched = (VBoolean)deserializer.ReadObject();
                _TriggerTouched = (VBoolean)deserializer.ReadObject();
                _GripTouched = (VBoolean)deserializer.ReadObject();
                _AXPressed = (VBoolean)deserializer.ReadObject();
                _BYPressed = (VBoolean)deserializer.ReadObject();
                _GripPressed = (VBoolean)deserializer.ReadObject();
                _JoystickPressed = (VBoolean)deserializer.ReadObject();
                _TriggerPressed = (VBoolean)deserializer.ReadObject();
                _TouchMethod = (VInt32)deserializer.ReadObject();
                _TouchTrigger = (VInt32)deserializer.ReadObject();
                _TouchRange = (VSingle)deserializer.ReadObject();
                _TouchGravity = (VSingle)deserializer.ReadObject();
                _AXEnter = (VGroupEvent)deserializer.ReadObject();
                _AXBegin = (VGroupEvent)deserializer.ReadObject();
                _AXEnd = (VGroupEvent)deserializer.ReadObject();
                _AXLeave = (VGroupEvent)deserializer.ReadObject();
                _BYEnter = (VGroupEvent)deserializer.ReadObject();
                _BYBegin = (VGroupEvent)deserializer.ReadObject();
                _BYEnd = (VGroupEvent)deserializer.ReadObject();
                _BYLeave = (VGroupEvent)deserializer.ReadObject();
                _GripEnter = (VGroupEvent)deserializer.ReadObject();
                _GripBegin = (VGroupEvent)deserializer.ReadObject();
                _GripEnd = (VGroupEvent)deserializer.ReadObject();
                _GripLeave = (VGroupEvent)deserializer.ReadObject();
                _JoystickEnter = (VGroupEvent)deserializer.ReadObject();
                _JoystickBegin = (VGroupEvent)deserializer.ReadObject();
                _JoystickEnd = (VGroupEvent)deserializer.ReadObject();
                _JoystickLeave = (VGroupEvent)deserializer.ReadObject();
                _TriggerEnter = (VGroupEvent)deserializer.ReadObject();
                _TriggerBegin = (VGroupEvent)deserializer.ReadObject();
                _TriggerEnd = (VGroupEvent)deserializer.ReadObject();
                _TriggerLeave = (VGroupEvent)deserializer.ReadObject();
                
                _RayOnlyOnTouched = (VBoolean)deserializer.ReadObject();
                _TouchGroups = (VInt32)deserializer.ReadObject();
                _RayMatrix = (VGroupProperty<PgRayMatrix>)deserializer.ReadObject();
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if (groups.HasFlag(BGroup.A))
                {
                }
            }

            /// <summary>
            /// The four-character code differs from the other controller groups, so the renderer
            /// picks this controller's model; Id is the index.
            /// </summary>
            internal override void GetFourCC(out uint fourcc, out int index)
            {
                fourcc = Misc.FourCC('T', 'D', 'O', '1');
                index = Id;
            }

            /// <summary>
            /// Same role as in PgTrackedViveController: last active masks, starting at 0 and left
            /// unchanged through inactive frames.
            /// </summary>
            uint oldbuttonspressed;
            uint oldbuttonstouched;

            // get data
            internal override bool GetData(VrTouchManager vr, out TrackedDeviceInfo info, Matrix? origin)
            {
                bool disabled = false;
                VLinkable l = Component as VLinkable;
                if (l != null && l.AbsNodes != null && l.AbsNodes.AllBlockedOrInactive) disabled = true;
                if (!l.IsInConnectedTree()) disabled = true;

                // The Id check matches the other controller groups, so an Id past the controller
                // list reports no data.
                if ((vr != null) && (Id < vr.Controller.Count))
                {
                    info = vr.Controller[Id].info;

                    // Pad, trigger and grip keep their last values here; only the ten booleans are
                    // cleared, again without End or Leave events.
                    if (disabled || info.active == 0)
                    {
                        AXTouched = false;
                        BYTouched = false;
                        JoystickTouched = false;
                        TriggerTouched = false;
                        GripTouched = false;
                        AXPressed = false;
                        BYPressed = false;
                        GripPressed = false;
                        JoystickPressed = false;
                        TriggerPressed = false;

                        return false;
                    }

                    // No battery value is read for this controller.
                    PadX = info.padX;
                    PadY = info.padY;
                    Trigger = info.trigger;
                    Grip = info.grip;
                    
                    uint pressed = info.buttonsPressed;
                    uint touched = info.buttonsTouched;
                    // The previous masks are read before they are overwritten, as in
                    // PgTrackedViveController.
                    uint lastpressed = oldbuttonspressed;
                    uint lasttouched = oldbuttonstouched;
                    oldbuttonspressed = info.buttonsPressed;
                    oldbuttonstouched = info.buttonsTouched;

                    // The bit layout differs from the Vive and Odyssey controllers. Here AX is
                    // 0x80, BY 0x02, joystick 0x10000, trigger 0x20000 and grip 0x40000, and the
                    // same masks serve both touched and pressed.
                    AXTouched = ((touched & 0x00000080) != 0);
                    BYTouched = ((touched & 0x00000002) != 0);
                    GripTouched = ((touched & 0x00040000) != 0);
                    JoystickTouched = ((touched & 0x00010000) != 0);
                    TriggerTouched = ((touched & 0x00020000) != 0);
                    AXPressed = ((pressed & 0x00000080) != 0);
                    BYPressed = ((pressed & 0x00000002) != 0);
                    GripPressed = ((pressed & 0x00040000) != 0);
                    JoystickPressed = ((pressed & 0x00010000) != 0);
                    TriggerPressed = ((pressed & 0x00020000) != 0);

                    // Same edge scheme as the Vive controller. Enter/Leave follow the touched mask
                    // and Begin/End follow the pressed mask, for each of the five buttons.
                    if (((touched & ~lasttouched) & 0x00000080) != 0) _AXEnter.EnqueueFire(EventArgs.Empty);
                    // Example: last pressed 0x00020000 and now 0x00020080: the newly set bits are
                    // 0x00000080, so AXBegin fires and TriggerBegin does not fire again.
                    if (((pressed & ~lastpressed) & 0x00000080) != 0) _AXBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x00000080) != 0) _AXEnd.EnqueueFire(EventArgs.Empty);
                    if (((~touched & lasttouched) & 0x00000080) != 0) _AXLeave.EnqueueFire(EventArgs.Empty);
                    if (((touched & ~lasttouched) & 0x00000002) != 0) _BYEnter.EnqueueFire(EventArgs.Empty);
                    if (((pressed & ~lastpressed) & 0x00000002) != 0) _BYBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x00000002) != 0) _BYEnd.EnqueueFire(EventArgs.Empty);
                    if (((~touched & lasttouched) & 0x00000002) != 0) _BYLeave.EnqueueFire(EventArgs.Empty);
                    if (((touched & ~lasttouched) & 0x00040000) != 0) _GripEnter.EnqueueFire(EventArgs.Empty);
                    if (((pressed & ~lastpressed) & 0x00040000) != 0) _GripBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x00040000) != 0) _GripEnd.EnqueueFire(EventArgs.Empty);
                    if (((~touched & lasttouched) & 0x00040000) != 0) _GripLeave.EnqueueFire(EventArgs.Empty);
                    if (((touched & ~lasttouched) & 0x00010000) != 0) _JoystickEnter.EnqueueFire(EventArgs.Empty);
                    if (((pressed & ~lastpressed) & 0x00010000) != 0) _JoystickBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x00010000) != 0) _JoystickEnd.EnqueueFire(EventArgs.Empty);
                    if (((~touched & lasttouched) & 0x00010000) != 0) _JoystickLeave.EnqueueFire(EventArgs.Empty);
                    if (((touched & ~lasttouched) & 0x00020000) != 0) _TriggerEnter.EnqueueFire(EventArgs.Empty);
                    if (((pressed & ~lastpressed) & 0x00020000) != 0) _TriggerBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x00020000) != 0) _TriggerEnd.EnqueueFire(EventArgs.Empty);
                    if (((~touched & lasttouched) & 0x00020000) != 0) _TriggerLeave.EnqueueFire(EventArgs.Empty);

                    // build config
                    VrTouchConfig tc = default(VrTouchConfig);
                    tc.method = TouchMethod;
                    tc.group = TouchGroups;

                    bool use = false;
                    // Any unmatched value acts as None, as in the other controller groups.
                    switch (TouchTrigger)
                    {
                        default:
                        case TouchTriggerEnum.None:
                            tc.triggermask = 0;
                            break;
                        case TouchTriggerEnum.Button:
                            // The Button trigger uses the AX bit. The Trackpad trigger maps to the
                            // joystick bit, because this controller has no trackpad.
                            tc.triggermask = 0x00000080;
                            break;
                        case TouchTriggerEnum.Trackpad:
                            tc.triggermask = 0x00010000;
                            use = true;
                            break;
                        case TouchTriggerEnum.Trigger:
                            tc.triggermask = 0x00020000;
                            use = true;
                            break;
                    }
                    if (!_RayOnlyOnTouched.Value) use = false;
                    // Example: Trackpad selected with touched 0x00020000, trigger only: 0x00010000
                    // & touched = 0, so the ray stays off until the joystick is touched.
                    if (use && (tc.triggermask & touched) == 0)
                    {
                        tc.method = TouchMethodEnum.off;
                    }

                    tc.range = TouchRange;
                    tc.gravity = TouchGravity;                   
                    tc.updated = true;
                    tc.cameraOriginInv = origin;

                    if (RayMatrix != null)
                    {
                        tc.rayMatrix = RayMatrix.Matrix;
                    }
                    else
                    {
                        tc.rayMatrix = null;
                    }

                    // As in the other controller groups, an off result leaves the stored config
                    // unchanged.
                    if (tc.method != TouchMethodEnum.off)
                    {
                        vr.Controller[Id].config = tc;
                    }
                    
                    // No vibration step follows, since this group has no Vibration method.
                    return true;
                }
                else
                {
                    info = default(TrackedDeviceInfo);
                    return false;
                }
            }

            /// <summary>
            /// The masks here must match those used in GetData for this controller, or the origin
            /// decision and the ray drift apart.
            /// </summary>
            internal override bool GetDataNeedsOrigin(VrTouchManager vr)
            {
                if (vr == null || vr.Controller.Count <= Id) return false;
                // Same early exits as PgTrackedViveController: no manager, an Id past the list, or
                // the method off.
                if (TouchMethod == TouchMethodEnum.off) return false;

                bool use = false;
                uint descr = 0;
                uint touched = vr.Controller[Id].info.buttonsTouched;

                switch (TouchTrigger)
                {
                    default:
                    case TouchTriggerEnum.None:
                        descr = 0;
                        break;
                    case TouchTriggerEnum.Button:
                        descr = 0x00000080;
                        break;
                    case TouchTriggerEnum.Trackpad:
                        descr = 0x00010000;
                        use = true;
                        break;
                    case TouchTriggerEnum.Trigger:
                        descr = 0x00020000;
                        use = true;
                        break;
                }
                if (!_RayOnlyOnTouched.Value) use = false;
                // Example: Trigger selected with touched 0x00020080: 0x00020000 & touched != 0, so
                // the origin is needed.
                if (use && (descr & touched) == 0)
                {
                    return false;
                }

                return true;
            }

            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];
        }


        /// <summary>
        /// Controller group with the same bit layout and events as PgTrackedViveController, plus
        /// joystick axes. It has no vibration method and only one serialized format.
        /// </summary>
        [MetaData]
        public class PgTrackedSamsungOdysseyController : PgTrackedDevice
        {

            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            protected VInt32 _Id;
            [Sort(19, 2), VCategory("Device"), DefaultValue(0), MinMax(0, 2)]
            public int Id
            {
                get { return _Id.Value; }
                set { _Id.SetValue(value); }
            }

            protected VInt32 _TouchGroups;
            [Sort(20, 1), VCategory("Touch"), DefaultValue((int)TouchGroup.ALL), MinMax(0, ((int)TouchGroup.ALL))]
            public TouchGroup TouchGroups
            {
                get { return (TouchGroup)_TouchGroups.Value; }
                set { _TouchGroups.SetValue((int)value); }
            }

            protected VInt32 _TouchMethod;
            [Sort(21, 2), VCategory("Touch"), DefaultValue(2/*Managed*/)]
            public TouchMethodEnum TouchMethod
            {
                get { return (TouchMethodEnum)_TouchMethod.Value; }
                set { _TouchMethod.SetValue((int)value); }
            }

            protected VInt32 _TouchTrigger;
            [Sort(22, 2), VCategory("Touch"), DefaultValue(1)]
            public TouchTriggerEnum TouchTrigger
            {
                get { return (TouchTriggerEnum)_TouchTrigger.Value; }
                set { _TouchTrigger.SetValue((int)value); }
            }

            protected VSingle _TouchRange;
            // size of HMD is about 0.1 to 0.2
            [Sort(23, 2), VCategory("Touch"), DefaultValue(2f)]
            public float TouchRange
            {
                get { return _TouchRange.Value; }
                set { _TouchRange.SetValue(value); }
            }

            protected VSingle _TouchGravity;
            [Sort(23, 2), VCategory("Touch"), DefaultValue(0.1f)]
            public float TouchGravity
            {
                get { return _TouchGravity.Value; }
                set { _TouchGravity.SetValue(value); }
            }

            protected VBoolean _RayOnlyOnTouched;
            [Sort(24, 2), VCategory("Touch"), DefaultValue(true)]
            public bool RayOnlyOnTouched
            {
                get { return _RayOnlyOnTouched.Value; }
                set { _RayOnlyOnTouched.SetValue(value); }
            }

            protected VGroupProperty<PgRayMatrix> _RayMatrix;
            [Sort(29, 2), VCategory("Touch"), VBindable(VBindableSupport.None), PropertyGroupOption("none", typeof(PgRayMatrix))]
            public virtual PgRayMatrix RayMatrix
            {
                get { return _RayMatrix.Value; }
                set { _RayMatrix.SetValue(value); }
            }


            protected VSingle _PadX;
            [VBindable(VBindableSupport.Source), Sort(20, 2), VCategory("Analog")]
            public float PadX
            {
                get { return _PadX.Value; }
                set { _PadX.SetValue(value); }
            }

            protected VSingle _PadY;
            [VBindable(VBindableSupport.Source), Sort(21, 2), VCategory("Analog")]
            public float PadY
            {
                get { return _PadY.Value; }
                set { _PadY.SetValue(value); }
            }

            protected VSingle _Trigger;
            [VBindable(VBindableSupport.Source), Sort(22, 2), VCategory("Analog")]
            public float Trigger
            {
                get { return _Trigger.Value; }
                set { _Trigger.SetValue(value); }
            }

            /// <summary>
            /// Joystick axes copied from info.joystickX and joystickY; they share sort keys 20 and
            /// 21 with PadX and PadY.
            /// </summary>
            protected VSingle _JoystickX;
            [VBindable(VBindableSupport.Source), Sort(20, 2), VCategory("Analog")]
            public float JoystickX
            {
                get { return _JoystickX.Value; }
                set { _JoystickX.SetValue(value); }
            }

            protected VSingle _JoystickY;
            [VBindable(VBindableSupport.Source), Sort(21, 2), VCategory("Analog")]
            public float JoystickY
            {
                get { return _JoystickY.Value; }
                set { _JoystickY.SetValue(value); }
            }

            protected VSingle _Battery;
            [VBindable(VBindableSupport.Source), Sort(23, 3), VCategory("Status"), Percentage]
            public float Battery
            {
                get { return _Battery.Value; }
                set { _Battery.SetValue(value); }
            }

            protected VBoolean _TrackpadTouched;
            [VBindable(VBindableSupport.Source), Sort(30, 4), VCategory("Touched"), ]
            public bool TrackpadTouched
            {
                get { return _TrackpadTouched.Value; }
                set { _TrackpadTouched.SetValue(value); }
            }

            protected VBoolean _TriggerTouched;
            [VBindable(VBindableSupport.Source), Sort(31, 4), VCategory("Touched"), ]
            public bool TriggerTouched
            {
                get { return _TriggerTouched.Value; }
                set { _TriggerTouched.SetValue(value); }
            }

            protected VBoolean _ButtonPressed;
            [VBindable(VBindableSupport.Source), Sort(41, 4), VCategory("Pressed"), ]
            public bool ButtonPressed
            {
                get { return _ButtonPressed.Value; }
                set { _ButtonPressed.SetValue(value); }
            }

            protected VBoolean _GripPressed;
            [VBindable(VBindableSupport.Source), Sort(42, 4), VCategory("Pressed"), ]
            public bool GripPressed
            {
                get { return _GripPressed.Value; }
                set { _GripPressed.SetValue(value); }
            }

            protected VBoolean _TrackpadPressed;
            [VBindable(VBindableSupport.Source), Sort(43, 4), VCategory("Pressed"), ]
            public bool TrackpadPressed
            {
                get { return _TrackpadPressed.Value; }
                set { _TrackpadPressed.SetValue(value); }
            }

            protected VBoolean _TriggerPressed;
            [VBindable(VBindableSupport.Source), Sort(44, 4), VCategory("Pressed"), ]
            public bool TriggerPressed
            {
                get { return _TriggerPressed.Value; }
                set { _TriggerPressed.SetValue(value); }
            }

            private VGroupEvent _ButtonBegin;
            private VGroupEvent _ButtonEnd;
            private VGroupEvent _GripBegin;
            private VGroupEvent _GripEnd;
            private VGroupEvent _TrackpadEnter;
            private VGroupEvent _TrackpadBegin;
            private VGroupEvent _TrackpadEnd;
            private VGroupEvent _TrackpadLeave;
            private VGroupEvent _TriggerEnter;
            private VGroupEvent _TriggerBegin;
            private VGroupEvent _TriggerEnd;
            private VGroupEvent _TriggerLeave;

            public PgTrackedSamsungOdysseyController(IGroupProperty groupProperty, PropertyGroupPreset preset)
              : base(groupProperty, preset)
            {
            }
            protected override void CreateMembers()
            {
                base.CreateMembers();

                _Id = new VInt32(BGroup.A, Component, 0);

                _PadX = new VSingle(BGroup.z, Component, 0);
                _PadY = new VSingle(BGroup.z, Component, 0);
                // The joystick axes are created with the other runtime outputs in group z.
                _JoystickX = new VSingle(BGroup.z, Component, 0);
                _JoystickY = new VSingle(BGroup.z, Component, 0);
                _Trigger = new VSingle(BGroup.z, Component, 0);
                _Battery = new VSingle(BGroup.z, Component, 0);
                _TrackpadTouched = new VBoolean(BGroup.z, Component, false);
                _TriggerTouched = new VBoolean(BGroup.z, Component, false);
                _ButtonPressed = new VBoolean(BGroup.z, Component, false);
                _GripPressed = new VBoolean(BGroup.z, Component, false);
                _TrackpadPressed = new VBoolean(BGroup.z, Component, false);
                _TriggerPressed = new VBoolean(BGroup.z, Component, false);
                
                _ButtonBegin = new VGroupEvent(this, "ButtonBegin", "*");
                _ButtonEnd = new VGroupEvent(this, "ButtonEnd", "*");
                _GripBegin = new VGroupEvent(this, "GripBegin", "*");
                _GripEnd = new VGroupEvent(this, "GripEnd", "*");
                _TrackpadEnter = new VGroupEvent(this, "TrackpadEnter", "*");
                _TrackpadBegin = new VGroupEvent(this, "TrackpadBegin", "*");
                _TrackpadEnd = new VGroupEvent(this, "TrackpadEnd", "*");
                _TrackpadLeave = new VGroupEvent(this, "TrackpadLeave", "*");
                _TriggerEnter = new VGroupEvent(this, "TriggerEnter", "*");
                _TriggerBegin = new VGroupEvent(this, "TriggerBegin", "*");
                _TriggerEnd = new VGroupEvent(this, "TriggerEnd", "*");
                _TriggerLeave = new VGroupEvent(this, "TriggerLeave", "*");
                
                _TouchMethod = new VInt32(BGroup.A, Component, (int)TouchMethodEnum.Managed);
                _TouchGroups = new VInt32(BGroup.A, Component, (int)TouchGroup.ALL);
                _TouchTrigger = new VInt32(BGroup.A, Component, 1);
                _TouchRange = new VSingle(BGroup.A, Component, 2);
                _TouchGravity = new VSingle(BGroup.A, Component, 0.1f);
                _RayOnlyOnTouched = new VBoolean(BGroup.A, Component, true);
                _RayMatrix = new VGroupProperty<PgRayMatrix>(this, BGroup.A);
            }
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1, Zalrafen6.V6_01, "Samsung Odyssey Controller");
                // Layout: Id, pad, trigger, battery, joystick axes, six booleans, touch method,
                // trigger, range and gravity, twelve events, then ray-only flag, groups and ray
                // matrix.
                serializer.Write(_Id);
                serializer.Write(_PadX);
                serializer.Write(_PadY);
                serializer.Write(_Trigger);
                serializer.Write(_Battery);
                serializer.Write(_JoystickX);
                serializer.Write(_JoystickY);
                serializer.Write(_TrackpadTouched);
                serializer.Write(_TriggerTouched);
                serializer.Write(_ButtonPressed);
                serializer.Write(_GripPressed);
                serializer.Write(_TrackpadPressed);
                serializer.Write(_TriggerPressed);
                serializer.Write(_TouchMethod);
                serializer.Write(_TouchTrigger);
                serializer.Write(_TouchRange);
                serializer.Write(_TouchGravity);
                serializer.Write(_ButtonBegin);
                serializer.Write(_ButtonEnd);
                serializer.Write(_GripBegin);
                serializer.Write(_GripEnd);
                serializer.Write(_TrackpadEnter);
                serializer.Write(_TrackpadBegin);
                serializer.Write(_TrackpadEnd);
                serializer.Write(_TrackpadLeave);
                serializer.Write(_TriggerEnter);
                serializer.Write(_TriggerBegin);
                serializer.Write(_TriggerEnd);
                serializer.Write(_TriggerLeave);
                serializer.Write(_RayOnlyOnTouched);
                serializer.Write(_TouchGroups);
                serializer.Write(_RayMatrix);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                // Only version 1 exists. The read order must match Serialize, where Battery
                // precedes the joystick axes.
                int ver = deserializer.ReadVersion(1);

                _Id = (VInt32)deserializer.ReadObject();
                _PadX = (VSingle)deserializer.ReadObject();
                _PadY = (VSingle)deserializer.ReadObject();
                _Trigger = (VSingle)deserializer.ReadObject();
                _Battery = (VSingle)deserializer.ReadObject();
                _JoystickX = (VSingle)deserializer.ReadObject();
                _JoystickY = (VSingle)deserializer.ReadObject();
                _TrackpadTouched = (VBoolean)deserializer.ReadObject();
                _TriggerTouched = (VBoolean)deserializer.ReadObject();
                _ButtonPressed = (VBoolean)deserializer.ReadObject();
                _GripPressed = (VBoolean)deserializer.ReadObject();
                _TrackpadPressed = (VBoolean)deserializer.ReadObject();
                _TriggerPressed = (VBoolean)deserializer.ReadObject();
                _TouchMethod = (VInt32)deserializer.ReadObject();
                _TouchTrigger = (VInt32)deserializer.ReadObject();
                _TouchRange = (VSingle)deserializer.ReadObject();
                _TouchGravity = (VSingle)deserializer.ReadObject();
                _ButtonBegin = (VGroupEvent)deserializer.ReadObject();
                _ButtonEnd = (VGroupEvent)deserializer.ReadObject();
                _GripBegin = (VGroupEvent)deserializer.ReadObject();
                _GripEnd = (VGroupEvent)deserializer.ReadObject();
                _TrackpadEnter = (VGroupEvent)deserializer.ReadObject();
                _TrackpadBegin = (VGroupEvent)deserializer.ReadObject();
                _TrackpadEnd = (VGroupEvent)deserializer.ReadObject();
                _TrackpadLeave = (VGroupEvent)deserializer.ReadObject();
                _TriggerEnter = (VGroupEvent)deserializer.ReadObject();
                _TriggerBegin = (VGroupEvent)deserializer.ReadObject();
                _TriggerEnd = (VGroupEvent)deserializer.ReadObject();
                _TriggerLeave = (VGroupEvent)deserializer.ReadObject();

                _RayOnlyOnTouched = (VBoolean)deserializer.ReadObject();
                _TouchGroups = (VInt32)deserializer.ReadObject();
                _RayMatrix = (VGroupProperty<PgRayMatrix>)deserializer.ReadObject();
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if (groups.HasFlag(BGroup.A))
                {
                }
            }

            /// <summary>
            /// The four-character code is distinct from the other controller groups; Id is the
            /// index passed to the renderer.
            /// </summary>
            internal override void GetFourCC(out uint fourcc, out int index)
            {
                fourcc = Misc.FourCC('T', 'D', 'S', '1');
                index = Id;
            }

            /// <summary>
            /// Last active masks, used as in PgTrackedViveController and kept through inactive
            /// frames.
            /// </summary>
            uint oldbuttonspressed;
            uint oldbuttonstouched;

            // get data
            internal override bool GetData(VrTouchManager vr, out TrackedDeviceInfo info, Matrix? origin)
            {
                // Same disabled test as the other controller groups.
                bool disabled = false;
                VLinkable l = Component as VLinkable;
                if (l != null && l.AbsNodes != null && l.AbsNodes.AllBlockedOrInactive) disabled = true;
                if (!l.IsInConnectedTree()) disabled = true;

                if ((vr != null) && (Id < vr.Controller.Count))
                {
                    info = vr.Controller[Id].info;

                    // As in the other controller groups, only the booleans are cleared; pad,
                    // trigger, battery and joystick values keep their last reading.
                    if (disabled || info.active == 0)
                    {
                        TrackpadTouched = false;
                        TriggerTouched = false;
                        ButtonPressed = false;
                        GripPressed = false;
                        TrackpadPressed = false;
                        TriggerPressed = false;

                        return false;
                    }

                    PadX = info.padX;
                    PadY = info.padY;
                    Trigger = info.trigger;
                    // Example: a battery of 0.5 becomes 50.
                    Battery = (float)Math.Round(info.battery * 100);
                    JoystickX = info.joystickX;
                    JoystickY = info.joystickY;

                    uint pressed = info.buttonsPressed;
                    uint touched = info.buttonsTouched;
                    // The previous masks are read before they are overwritten, as in the other
                    // controller groups.
                    uint lastpressed = oldbuttonspressed;
                    uint lasttouched = oldbuttonstouched;
                    oldbuttonspressed = info.buttonsPressed;
                    oldbuttonstouched = info.buttonsTouched;

                    TrackpadTouched = ((touched & 0x0008) != 0);
                    TriggerTouched = ((touched & 0x0010) != 0);
                    ButtonPressed = ((pressed & 0x0002) != 0);
                    GripPressed = ((pressed & 0x0004) != 0);
                    TrackpadPressed = ((pressed & 0x0008) != 0);
                    TriggerPressed = ((pressed & 0x0010) != 0);

                    // The bit layout and edge scheme match PgTrackedViveController. Only the
                    // joystick axes are added, and there is no vibration here.
                    if (((pressed & ~lastpressed) & 0x0002) != 0) _ButtonBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x0002) != 0) _ButtonEnd.EnqueueFire(EventArgs.Empty);
                    if (((pressed & ~lastpressed) & 0x0004) != 0) _GripBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x0004) != 0) _GripEnd.EnqueueFire(EventArgs.Empty);
                    if (((touched & ~lasttouched) & 0x0008) != 0) _TrackpadEnter.EnqueueFire(EventArgs.Empty);
                    if (((pressed & ~lastpressed) & 0x0008) != 0) _TrackpadBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x0008) != 0) _TrackpadEnd.EnqueueFire(EventArgs.Empty);
                    if (((~touched & lasttouched) & 0x0008) != 0) _TrackpadLeave.EnqueueFire(EventArgs.Empty);
                    if (((touched & ~lasttouched) & 0x0010) != 0) _TriggerEnter.EnqueueFire(EventArgs.Empty);
                    if (((pressed & ~lastpressed) & 0x0010) != 0) _TriggerBegin.EnqueueFire(EventArgs.Empty);
                    if (((~pressed & lastpressed) & 0x0010) != 0) _TriggerEnd.EnqueueFire(EventArgs.Empty);
                    if (((~touched & lasttouched) & 0x0010) != 0) _TriggerLeave.EnqueueFire(EventArgs.Empty);

                    // build config
                    VrTouchConfig tc = default(VrTouchConfig);
                    tc.method = TouchMethod;
                    tc.group = TouchGroups;

                    bool use = false;
                    switch (TouchTrigger)
                    {
                        default:
                        case TouchTriggerEnum.None:
                            tc.triggermask = 0;
                            break;
                        case TouchTriggerEnum.Button:
                            tc.triggermask = 0x0002;
                            break;
                        case TouchTriggerEnum.Trackpad:
                            tc.triggermask = 0x0008;
                            use = true;
                            break;
                        case TouchTriggerEnum.Trigger:
                            tc.triggermask = 0x0010;
                            use = true;
                            break;
                    }
                    if (!_RayOnlyOnTouched.Value) use = false;
                    // Example: with Button selected, use stays false, so the method stays as set
                    // even when touched is 0.
                    if (use && (tc.triggermask & touched) == 0)
                    {
                        tc.method = TouchMethodEnum.off;
                    }


                    tc.range = TouchRange;
                    tc.gravity = TouchGravity;                    
                    tc.updated = true;
                    // origin is copied into the config as in the other controller groups, and is
                    // null when none was resolved.
                    tc.cameraOriginInv = origin;

                    if (RayMatrix != null)
                    {
                        tc.rayMatrix = RayMatrix.Matrix;
                    }
                    else
                    {
                        tc.rayMatrix = null;
                    }

                    if (tc.method != TouchMethodEnum.off)
                    {
                        vr.Controller[Id].config = tc;
                    }

                    return true;
                }
                else
                {
                    info = default(TrackedDeviceInfo);
                    return false;
                }
            }

            /// <summary>
            /// Mirrors the ray decision in GetData, with the same masks. Keep both in step.
            /// </summary>
            internal override bool GetDataNeedsOrigin(VrTouchManager vr)
            {
                // Same early exits as the other controller groups: no manager, an Id past the
                // list, or the method off.
                if (vr == null || vr.Controller.Count <= Id) return false;
                if (TouchMethod == TouchMethodEnum.off) return false;

                bool use = false;
                uint descr = 0;
                uint touched = vr.Controller[Id].info.buttonsTouched;

                switch (TouchTrigger)
                {
                    default:
                    case TouchTriggerEnum.None:
                        descr = 0;
                        break;
                    case TouchTriggerEnum.Button:
                        descr = 0x0002;
                        break;
                    case TouchTriggerEnum.Trackpad:
                        descr = 0x0008;
                        use = true;
                        break;
                    case TouchTriggerEnum.Trigger:
                        descr = 0x0010;
                        use = true;
                        break;
                }
                if (!_RayOnlyOnTouched.Value) use = false;
                if (use && (descr & touched) == 0)
                {
                    return false;
                }

                return true;
            }

            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];
        }


        /// <summary>
        /// Group for a tracking reference read from vr.Reference by Id. It supplies only a pose and
        /// active flag: it fires no events, writes no touch config and ignores the origin.
        /// </summary>
        [MetaData()]
        public class PgTrackedReference : PgTrackedDevice
        {
            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }

            protected VInt32 _Id;
            /// <summary>
            /// Id indexes the reference list and runs from 0 to 15.
            /// </summary>
            [Sort(20, 2), VCategory("Device"), DefaultValue(6), MinMax(0, 15)]
            public int Id
            {
                get { return _Id.Value; }
                set { _Id.SetValue(value); }
            }


            public PgTrackedReference(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {
            }
            protected override void CreateMembers()
            {
                base.CreateMembers();

                // CreateMembers starts Id at 0 while the attribute default is 6. A new preset and
                // a reset to default can therefore give different Ids.
                _Id = new VInt32(BGroup.A, Component, 0);
            }
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);
                serializer.Write(_Id);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                deserializer.ReadVersion(1);
                // Id is the only field; its stored value replaces the 0 that CreateMembers set.
                _Id = (VInt32)deserializer.ReadObject();
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if (groups.HasFlag(BGroup.A))
                {
                }
            }

            internal override void GetFourCC(out uint fourcc, out int index)
            {
                // Id is the index passed to the renderer, the same entry GetData reads.
                fourcc = Misc.FourCC('T', 'D', 'R', 'F');
                index = Id;
            }

            // get data
            internal override bool GetData(VrTouchManager vr, out TrackedDeviceInfo data, Matrix? origin)
            {
                // An Id past the end of the reference list yields a default info and false, so the
                // node reports deactivated and uses the identity matrix.
                if (vr != null && Id < vr.Reference.Count)
                {
                    // The entry itself is the info. Unlike the other groups there is no blocked,
                    // connected-tree or active test here; ValidateComponent2 reads active from the
                    // entry.
                    data = vr.Reference[Id];
                    return true;
                }
                else
                {
                    data = default(TrackedDeviceInfo);
                    return false;
                }
            }
            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];
        }

        /// <summary>
        /// Render node for the tracked device. Validate2 combines root.useMatrix with the parent
        /// world into world, ApplyWorld hands world to the gfx state, view queries pass through to
        /// View, and Setup draws the model when root.paraDraw is set.
        /// </summary>
        private class ABS : AbsNode, IAbsWorld, IAbsView
        {
            /// <summary>
            /// Back reference for reading useMatrix, paraDraw and Device; ABS keeps no device state
            /// of its own besides world.
            /// </summary>
            private TrackedDevice root;

            public ABS(TrackedDevice root)
              : base(root)
            {
                this.root = root;
            }

            // world
            private Matrix world;
            /// <summary>
            /// Returns world as last computed in Validate2; nothing is recomputed on read.
            /// </summary>
            Matrix IAbsWorld.WorldMatrix { get { return world; } }
            public GeoSystem GetGeoSystem { get { return World.GetGeoSystem; } }
            void IAbsWorld.ApplyWorld(VDevice device)
            {
                // Hands the matrix cached in Validate2 to the gfx state as the model-to-world
                // transform.
                device.GfxState.SetMs2Ws(ref world);
            }

            // view
            public Matrix ViewMatrix
            {
                // The view values pass through unchanged; this node alters only the world
                // transform.
                get { return View.ViewMatrix; }
            }

            public Vector3 ViewDirection
            {
                get { return View.ViewDirection; }
            }

            public Vector3 ViewPosition
            {
                get { return View.ViewPosition; }
            }

            public Matrix ViewOrigin
            {
                get { return View.ViewOrigin; }
            }

            public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
            {
                View.ApplyView(device, allowedSetup);
            }

            // evaluation
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Recomputed only on a world, view or inactive change, and never while manually
                // blocked. InvalidateWorld is then called so dependent nodes update too.
                if (!manualBlocked && (InvalidGroups & (AbsGroup.World | AbsGroup.View | AbsGroup.Inactive)) != 0)
                {
                    if (Inactive)
                    {
                        // While inactive, the device pose is ignored and the node passes the
                        // parent world through unchanged, which matches GetLocalMatrix returning
                        // identity.
                        world = World.WorldMatrix;
                    }
                    else
                    {
                        // i is the world this node builds on; the device pose is applied inside
                        // it.
                        Matrix i = World.WorldMatrix;
                        Matrix v = View.ViewOrigin;
                        if (v.IsIdentity)
                        {
                            // Device pose first, then the parent world. When a view origin is set,
                            // its inverse is applied last so the pose stays relative to that
                            // origin. With an identity origin the inversion is skipped.
                            world = Matrix.Multiply(root.useMatrix, i);
                        }
                        else
                        {
                            // Example with an identity parent world and a view origin translated
                            // by (0,0,5): a pose at (1,0,0) ends at (1,0,-5).
                            v = Matrix.Invert(v);
                            world = Matrix.Multiply(Matrix.Multiply(root.useMatrix, i), v);
                        }

                       
                    }
                    InvalidateWorld();
                }
            }

            /// <summary>
            /// Sets up the world transform for this node, then draws the device model if enabled;
            /// Restore reverses the world setup.
            /// </summary>
            protected override bool Setup (VRenderer renderer, VDevice device, VRenderContext context)
            {
				// World setup runs whether or not the model is drawn, and Restore undoes it in
				// every case.
				device.VRS.World.Setup(this);

                // paraDraw is the Draw value cached in ValidateComponent2 on group A, not the live
                // property.
                if (root.paraDraw)
                {
                    // Device is read live here while Draw comes from the cached snapshot; a null
                    // Device draws nothing but Setup still returns true.
                    var d = root.Device;
                    if (d != null)
                    {
                        uint f;
                        int ind;
                        // The FourCC and index tell the controller renderer which model to draw.
                        // The Id of the selected device is the index, and the HMD always uses 0.
                        d.GetFourCC(out f, out ind);
                        // VRS state is applied before the controller render starts, so the model
                        // is drawn with the world set up above.
                        device.VRS.Apply();
                        // The return value is the number of model subsets; with 0 the loop draws
                        // nothing, but the end call still runs.
                        int subsetCount = GfxState.OpenVrControllerBeginRender(f, ind, 1, uint.MaxValue);
                        // Each returned subset is drawn with its own cached gfx state, keyed by
                        // subset index. The begin and end calls bracket all subsets.
                        for (int i = 0; i < subsetCount; ++i)
                        {
                            GfxState state = UpdateCachedGfxState(device.GfxState, i);
                            state.OpenVrControllerRenderSubset(i, 1);
                        }
                        GfxState.OpenVrControllerEndRender();
                    }
                }

                // Returns true whether or not anything was drawn.
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();
            }
        }

        /// <summary>
        /// Draw as last validated, read by ABS.Setup during rendering.
        /// </summary>
        private bool paraDraw;
        /// <summary>
        /// The last raw device pose, without the camera origin. It starts as identity so an
        /// untracked device sits at its parent's origin.
        /// </summary>
        private Matrix useMatrix= MatrixEx.Identity;

        /// <summary>
        /// Each call returns a new ABS bound to this component, so all its abs nodes read the same
        /// useMatrix and paraDraw.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// isIdentity is true while inactive, or while useMatrix is still identity, for example
        /// before any tracked pose has been stored.
        /// </summary>
        public Matrix GetLocalMatrix(out bool isIdentity)
        {
            // While inactive, the local transform is identity, whatever useMatrix still holds.
            if (Inactive)
            {
                isIdentity = true;
                return Matrix.Identity;
            }

            isIdentity = useMatrix.IsIdentity;
            return useMatrix;
        }

        public OptimzationBanReason GetReason()
        {
            // Tracking changes the local transform every frame, so the hierarchy must not be
            // folded away by optimization.
            return OptimzationBanReason.HierarchyLogic;
        }
    }

}
