/*
 * Exposes a tracked camera as a component: it reads camera data (position, pan/tilt/roll, vertical
 * field of view, aspect, center) from a tracking resource chosen by CameraOrdinal, or from its own
 * manually entered properties when CameraManual is set. It publishes those values, plus a derived
 * view and projection matrix, as read-only outputs. All the work happens in ValidateComponent2,
 * driven by group flags: PropertySync fetches the tracking receiver, PropertyApply copies the
 * inputs into a cached manual data record, and OutValue polls the receiver, picks a data source
 * and recomputes the outputs. The receiver and the manual record are state shared between these
 * passes, so the output pass uses whatever the most recent sync and apply passes left behind.
 * Serialize and Deserialize handle every value object in one fixed order.
 */
#region Using directives

using System;
using System.Drawing.Design;
using System.ComponentModel;

using System.Runtime.Serialization;
using System.Runtime.InteropServices;

using Microsoft.DirectX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
#endregion

namespace Basics.Transform
{
    [VToolBoxItem("VR Camera", "Camera", "Icons.VR-Camera.png", "Zalrafen.Nodes.Design")]
    [ClassIcon("Icons.VR-Camera.png", "Zalrafen.Nodes.Design")]
    [Category("World"), Sort(50)]
    public class VRCamera : VComponent, IManagedCategories, IValueGenerator
    {
        /// <summary>
        /// Degrees per radian; dividing an angle in degrees by it gives radians, e.g. 90 /
        /// 57.295776 ≈ 1.5708, which is what the DirectX rotation and perspective functions take.
        /// </summary>
        const float RAD = 57.295776f;

        #region ==================== Properties ====================

        /// <summary>
        /// Selects the tracking resource; it is the only value given PropertySync in the
        /// constructor, the group under which ValidateComponent2 fetches that resource.
        /// </summary>
        protected VInt32 _CameraOrdinal;

        /// <summary>
        /// Index handed to GetCameraData to pick one camera's data from the receiver; the property
        /// declares a minimum of 1.
        /// </summary>
        protected VInt32 _CameraID;

        /// <summary>
        /// When true, the manual values below replace tracked data in the output pass, even when
        /// valid tracked data is available.
        /// </summary>
        protected VBoolean _CameraManual;

        /// <summary>[Out] Tracked View Matrix</summary>
        protected VMatrix _VRView;

        /// <summary>[Out] Tracked Perspective Matrix</summary>
        protected VMatrix _VRProjection;

        /// <summary>
        /// Manual input, copied into manualData during the PropertyApply pass; each input field is
        /// followed by a VR counterpart that holds the value actually published.
        /// </summary>
        protected VSingle _PositionX;

        /// <summary>[Out] Tracked Position X</summary>
        protected VSingle _VRPositionX;

        protected VSingle _PositionY;

        /// <summary>[Out] Tracked Position Y</summary>
        protected VSingle _VRPositionY;

        protected VSingle _PositionZ;

        /// <summary>[Out] Tracked Position Z</summary>
        protected VSingle _VRPositionZ;

        protected VSingle _DirectionPan;

        /// <summary>[Out] Tracked Direction Pan (Y)</summary>
        protected VSingle _VRDirectionPan;

        protected VSingle _DirectionTilt;

        /// <summary>[Out] Tracked Direction Tilt (X)</summary>
        protected VSingle _VRDirectionTilt;

        protected VSingle _DirectionRoll;

        /// <summary>[Out] Tracked Direction Roll (Z)</summary>
        protected VSingle _VRDirectionRoll;

        protected VSingle _ViewFovY;

        /// <summary>[Out] Tracked ViewFovY</summary>
        protected VSingle _VRViewFovY;

        protected VSingle _ViewAspect;

        /// <summary>[Out] Tracked ViewAspect</summary>
        protected VSingle _VRViewAspect;

        protected VSingle _CenterX;

        /// <summary>[Out] Tracked CenterX</summary>
        protected VSingle _VRCenterX;

        protected VSingle _CenterY;

        /// <summary>[Out] Tracked CenterY</summary>
        protected VSingle _VRCenterY;

        #endregion

        /// <summary>
        /// Groups this component handles in ValidateComponent2; they are the flags given to the
        /// input value objects in the constructor.
        /// </summary>
        protected override BGroup InputGroups => BGroup.PropertyApply | BGroup.PropertySync | BGroup.OutValue;

        protected override VEdition Edition => VEdition.BASIC;

        #region ==================== Properties ====================

        [Category("Camera")]
        [DefaultValue(0)]
        [VProfile(HardwareSetType.CameraInfo)]
        public int CameraOrdinal
        {
            get => _CameraOrdinal.Value;
            set => _CameraOrdinal.SetValue(value);
        }

        [Category("Camera")]
        [DefaultValue(1)]
        [MinMax(1)]
        public int CameraID
        {
            get => _CameraID.Value;
            set => _CameraID.SetValue(value);
        }

        [Category("Camera")]
        [DefaultValue(false)]
        public bool CameraManual
        {
            get => _CameraManual.Value;
            set => _CameraManual.SetValue(value);
        }

        #endregion

        #region ==================== Properties ====================

        /// <summary>
        /// Derived output, rebuilt from the chosen camera data in each output pass that finds valid
        /// data; it stays Identity until then.
        /// </summary>
        [Category("VR")]
        [VBindable(VBindableSupport.Read)]
        public Matrix VRView
        {
            get => _VRView.Value;
            set => _VRView.SetValue(value);
        }

        /// <summary>
        /// Derived output: a left-handed perspective matrix, Identity until valid data arrives.
        /// </summary>
        [Category("VR")]
        [VBindable(VBindableSupport.Read)]
        public Matrix VRProjection
        {
            get => _VRProjection.Value;
            set => _VRProjection.SetValue(value);
        }

        [Category("Position")]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float PositionX
        {
            get => _PositionX.Value;
            set => _PositionX.SetValue(value);
        }

        /// <summary>
        /// Read-only output that keeps its last value whenever neither tracked nor manual data is
        /// valid.
        /// </summary>
        [Category("VRPosition")]
        [VBindable(VBindableSupport.Read)]
        public float VRPositionX => _VRPositionX.Value;

        [Category("Position")]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float PositionY
        {
            get => _PositionY.Value;
            set => _PositionY.SetValue(value);
        }

        [Category("VRPosition")]
        [VBindable(VBindableSupport.Read)]
        public float VRPositionY => _VRPositionY.Value;

        [Category("Position")]
        [DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float PositionZ
        {
            get => _PositionZ.Value;
            set => _PositionZ.SetValue(value);
        }

        [Category("VRPosition")]
        [VBindable(VBindableSupport.Read)]
        public float VRPositionZ => _VRPositionZ.Value;

        /// <summary>
        /// Manual pan in degrees; converted with RAD and applied as a rotation about Y.
        /// </summary>
        [Category("Direction")]
        [DefaultValue(0.0f)]
        [Sort(10)]
        public float DirectionPan
        {
            get => _DirectionPan.Value;
            set => _DirectionPan.SetValue(value);
        }

        [Category("VRDirection")]
        [VBindable(VBindableSupport.Read)]
        public float VRDirectionPan => _VRDirectionPan.Value;

        [Category("Direction")]
        [DefaultValue(0.0f)]
        [Sort(20)]
        public float DirectionTilt
        {
            get => _DirectionTilt.Value;
            set => _DirectionTilt.SetValue(value);
        }

        [Category("VRDirection")]
        [VBindable(VBindableSupport.Read)]
        public float VRDirectionTilt => _VRDirectionTilt.Value;

        [Category("Direction")]
        [DefaultValue(0.0f)]
        [Sort(30)]
        public float DirectionRoll
        {
            get => _DirectionRoll.Value;
            set => _DirectionRoll.SetValue(value);
        }

        [Category("VRDirection")]
        [VBindable(VBindableSupport.Read)]
        public float VRDirectionRoll => _VRDirectionRoll.Value;

        /// <summary>
        /// Manual vertical field of view in degrees, converted with RAD before the projection is
        /// built.
        /// </summary>
        [Category("View")]
        [DefaultValue(0.0f)]
        public float ViewFovY
        {
            get => _ViewFovY.Value;
            set => _ViewFovY.SetValue(value);
        }

        [Category("VRView")]
        [VBindable(VBindableSupport.Read)]
        public float VRViewFovY => _VRViewFovY.Value;

        [Category("View")]
        [DefaultValue(0.0f)]
        public float ViewAspect
        {
            get => _ViewAspect.Value;
            set => _ViewAspect.SetValue(value);
        }

        [Category("VRView")]
        [VBindable(VBindableSupport.Read)]
        public float VRViewAspect => _VRViewAspect.Value;

        [Category("Center")]
        [DefaultValue(0.0f)]
        public float CenterX
        {
            get => _CenterX.Value;
            set => _CenterX.SetValue(value);
        }

        [Category("VRCenter")]
        [VBindable(VBindableSupport.Read)]
        public float VRCenterX => _VRCenterX.Value;

        [Category("Center")]
        [DefaultValue(0.0f)]
        public float CenterY
        {
            get => _CenterY.Value;
            set => _CenterY.SetValue(value);
        }

        [Category("VRCenter")]
        [VBindable(VBindableSupport.Read)]
        public float VRCenterY => _VRCenterY.Value;

        #endregion

        #region ================ Constructor ================

        /// <summary>
        /// constructor
        /// </summary>
        public VRCamera(VSite site, String name) : base(site, name)
        {
            // Outputs carry only OUT_VALUE, while each input carries PropertyApply together with
            // OutValue or PropertySync.
            _VRView = new VMatrix(BGroup.OUT_VALUE, this, Matrix.Identity);
            _VRProjection = new VMatrix(BGroup.OUT_VALUE, this, Matrix.Identity);

            _CameraOrdinal = new VInt32(BGroup.PropertyApply | BGroup.PropertySync, this, 0);
            _CameraID = new VInt32(BGroup.PropertyApply | BGroup.OutValue, this, 1);
            _CameraManual = new VBoolean(BGroup.PropertyApply | BGroup.OutValue, this, false);

            // Inputs carry both PropertyApply and OutValue, the two groups whose branches copy
            // them into manualData and republish the outputs.
            _PositionX = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);
            _PositionY = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);
            _PositionZ = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);

            _VRPositionX = new VSingle(BGroup.OUT_VALUE, this, 0);
            _VRPositionY = new VSingle(BGroup.OUT_VALUE, this, 0);
            _VRPositionZ = new VSingle(BGroup.OUT_VALUE, this, 0);

            _DirectionPan = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);
            _DirectionTilt = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);
            _DirectionRoll = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);

            _VRDirectionPan = new VSingle(BGroup.OUT_VALUE, this, 0);
            _VRDirectionTilt = new VSingle(BGroup.OUT_VALUE, this, 0);
            _VRDirectionRoll = new VSingle(BGroup.OUT_VALUE, this, 0);

            _ViewFovY = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);
            _ViewAspect = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);

            _VRViewFovY = new VSingle(BGroup.OUT_VALUE, this, 0);
            _VRViewAspect = new VSingle(BGroup.OUT_VALUE, this, 0);

            _CenterX = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);
            _CenterY = new VSingle(BGroup.PropertyApply | BGroup.OutValue, this, 0);

            _VRCenterX = new VSingle(BGroup.OUT_VALUE, this, 0);
            _VRCenterY = new VSingle(BGroup.OUT_VALUE, this, 0);
        } // VRCamera

        #endregion

        #region ------------ Serialisation ------------

        /// <summary>
        /// Writes version 1 and then every value object; Deserialize must read them back in exactly
        /// this order, so adding or moving a field means changing both methods together.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            const byte VERSION = 1;
            serializer.WriteVersion(VERSION);

            serializer.Write(_VRView);
            serializer.Write(_VRProjection);

            serializer.Write(_CameraOrdinal);
            serializer.Write(_CameraID);
            serializer.Write(_CameraManual);

            serializer.Write(_PositionX);
            serializer.Write(_PositionY);
            serializer.Write(_PositionZ);

            serializer.Write(_VRPositionX);
            serializer.Write(_VRPositionY);
            serializer.Write(_VRPositionZ);

            serializer.Write(_DirectionPan);
            serializer.Write(_DirectionTilt);
            serializer.Write(_DirectionRoll);

            serializer.Write(_VRDirectionPan);
            serializer.Write(_VRDirectionTilt);
            serializer.Write(_VRDirectionRoll);

            serializer.Write(_ViewFovY);
            serializer.Write(_ViewAspect);

            serializer.Write(_VRViewFovY);
            serializer.Write(_VRViewAspect);

            serializer.Write(_CenterX);
            serializer.Write(_CenterY);

            serializer.Write(_VRCenterX);
            serializer.Write(_VRCenterY);
        } // Serialize

        /// <summary>
        /// Replaces each value object with the one read from the stream, in the order Serialize
        /// wrote them, after reading the version written as 1.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _VRView = (VMatrix)deserializer.ReadObject();
            _VRProjection = (VMatrix)deserializer.ReadObject();

            _CameraOrdinal = (VInt32)deserializer.ReadObject();
            _CameraID = (VInt32)deserializer.ReadObject();
            _CameraManual = (VBoolean)deserializer.ReadObject();

            _PositionX = (VSingle)deserializer.ReadObject();
            _PositionY = (VSingle)deserializer.ReadObject();
            _PositionZ = (VSingle)deserializer.ReadObject();

            _VRPositionX = (VSingle)deserializer.ReadObject();
            _VRPositionY = (VSingle)deserializer.ReadObject();
            _VRPositionZ = (VSingle)deserializer.ReadObject();

            _DirectionPan = (VSingle)deserializer.ReadObject();
            _DirectionTilt = (VSingle)deserializer.ReadObject();
            _DirectionRoll = (VSingle)deserializer.ReadObject();

            _VRDirectionPan = (VSingle)deserializer.ReadObject();
            _VRDirectionTilt = (VSingle)deserializer.ReadObject();
            _VRDirectionRoll = (VSingle)deserializer.ReadObject();

            _ViewFovY = (VSingle)deserializer.ReadObject();
            _ViewAspect = (VSingle)deserializer.ReadObject();

            _VRViewFovY = (VSingle)deserializer.ReadObject();
            _VRViewAspect = (VSingle)deserializer.ReadObject();

            _CenterX = (VSingle)deserializer.ReadObject();
            _CenterY = (VSingle)deserializer.ReadObject();

            _VRCenterX = (VSingle)deserializer.ReadObject();
            _VRCenterY = (VSingle)deserializer.ReadObject();
        } // Deserialize

        #endregion

        #region ------------ State Handling ------------

        /// <summary>
        /// Cached between passes: resTracking and the receivers are set in the PropertySync branch
        /// and read in the OutValue branch.
        /// </summary>
        VResTracking resTracking;
        VTrackingReceiver receiver;
        VTrackingReceiver_Camera cameraReceiver;

        /// <summary>
        /// Copies of CameraID and CameraManual taken in the PropertyApply branch; manualData is
        /// created once and refilled in place on each apply.
        /// </summary>
        int cameraID;
        bool manual = false;
        VTrackingCameraData manualData;


        /// <summary>
        /// Runs the sync, apply and output branches in that order for whichever flags are set, so
        /// one call carrying all three fetches the receiver, refreshes manual data and then
        /// publishes from them; the possibly widened groups go on to the base.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.PropertySync) != 0)
            {
                // Passes the currently held resource and a TrackingPS built from the ordinal; the
                // result can be null or not valid, in which case both receivers are cleared and
                // the output pass skips tracking.
                resTracking = (VResTracking)renderer.ResourceManager.GetResource(this, resTracking, TrackingRG.SINGLETON, new TrackingPS(this._CameraOrdinal.Value), null, true);

                if ((null != resTracking) && resTracking.IsValid)
                {
                    this.receiver = this.resTracking.Receiver;
                    // Null when the receiver is not a camera receiver; ReceiveNow still runs on
                    // the general receiver, but no camera data is read.
                    this.cameraReceiver = this.receiver as VTrackingReceiver_Camera;
                }
                else
                {
                    this.receiver = null;
                    this.cameraReceiver = null;
                };  // else
            }; // if

            if ((groups & BGroup.PropertyApply) != 0)
            {
                this.cameraID = this._CameraID.Value;
                this.manual = this._CameraManual.Value;
                if (manualData == null)
                {
                    this.manualData = new VTrackingCameraData();
                };  // if

                // Manual data is always marked valid with index 0, so in manual mode the output
                // pass always publishes.
                manualData.Valid = true;
                manualData.Index = 0;
                manualData.PosX = this._PositionX.Value;
                manualData.PosY = this._PositionY.Value;
                manualData.PosZ = this._PositionZ.Value;
                manualData.DirPan = this._DirectionPan.Value;
                manualData.DirTilt = this._DirectionTilt.Value;
                manualData.DirRoll = this._DirectionRoll.Value;
                manualData.ViewFovy = this._ViewFovY.Value;
                manualData.ViewAspect = this._ViewAspect.Value;
                manualData.CenterX = this._CenterX.Value;
                manualData.CenterY = this._CenterY.Value;
                // Stamped with the round trip of the apply pass; later output passes do not
                // refresh it.
                manualData.RoundTrip = renderer.RoundTrip;
            }; // if

            if ((groups & BGroup.OutValue) != 0)
            {
                if (null != this.receiver)
                {
                    // Polls the receiver for the current round trip before camera data is
                    // requested from it.
                    this.receiver.ReceiveNow(renderer.RoundTrip);
                };  // if

                VTrackingCameraData tcd = null;
                if (null != this.cameraReceiver)
                {
                    tcd = this.cameraReceiver.GetCameraData(this.cameraID, renderer.RoundTrip);
                    // Missing or invalid tracked data counts as none, leaving the outputs
                    // unchanged unless manual mode supplies data.
                    if ((null == tcd) || (!tcd.Valid))
                    {
                        tcd = null;
                    };  // if
                };  // if

                // Manual mode overrides tracked data whatever its validity.
                if (this.manual == true)
                {
                    tcd = this.manualData;
                };  // if

                // Only valid data updates anything; otherwise every output keeps its previous
                // value and groups stays as passed in.
                if ((null != tcd) && tcd.Valid)
                {
                    this._VRPositionX.SetValue(tcd.PosX);
                    this._VRPositionY.SetValue(tcd.PosY);
                    this._VRPositionZ.SetValue(tcd.PosZ);

                    this._VRDirectionPan.SetValue(tcd.DirPan);
                    this._VRDirectionTilt.SetValue(tcd.DirTilt);
                    this._VRDirectionRoll.SetValue(tcd.DirRoll);

                    this._VRViewFovY.SetValue(tcd.ViewFovy);
                    this._VRViewAspect.SetValue(tcd.ViewAspect);

                    this._VRCenterX.SetValue(tcd.CenterX);
                    this._VRCenterY.SetValue(tcd.CenterY);

                    // view from tcd:
                    Matrix view = Matrix.Identity;
                    // Translating by the negated position moves the camera to the origin; with
                    // DirectX row-vector matrices the rotations multiplied on afterwards act after
                    // it, in pan (Y), tilt (X), roll (Z) order. Zero angles are skipped because
                    // they would multiply by identity. Example: position (0,0,-5) with pan 90
                    // gives a +5 shift on Z followed by a Y rotation of 1.5708 rad.
                    view.M41 = -tcd.PosX; view.M42 = -tcd.PosY; view.M43 = -tcd.PosZ;
                    if (tcd.DirPan != 0) view = view * Matrix.RotationY(tcd.DirPan / RAD);
                    if (tcd.DirTilt != 0) view = view * Matrix.RotationX(tcd.DirTilt / RAD);
                    if (tcd.DirRoll != 0) view = view * Matrix.RotationZ(tcd.DirRoll / RAD);
                    this._VRView.SetValue(view);

                    // projection from tcd:
                    Matrix proj = Matrix.PerspectiveFovLH(tcd.ViewFovy / RAD, tcd.ViewAspect, 1, 10000);
                    // Built from the vertical field of view in radians (45 degrees gives about
                    // 0.785), the given aspect, and fixed near and far planes of 1 and 10000.
                    this._VRProjection.SetValue(proj);

                    // The flags passed to the base include OUT_VALUE whenever the outputs were
                    // rewritten in this pass.
                    groups |= BGroup.OUT_VALUE;
                }; // if
            }; // if
            return base.ValidateComponent2(renderer, device, groups);
        } // ValidateComponent2

        #endregion

        #region IManagedCategories Members

        public bool CanSort => true;

        public string[] GetDefaultCollapsed() => null;

        /// <summary>
        /// Sorted category order, with each input category directly followed by its VR output
        /// category; the names must match the Category attributes above.
        /// </summary>
        public string[] GetSortedCats() => new[] { "Camera", "VR", "Position", "VRPosition", "Direction", "VRDirection", "View", "VRView", "Center", "VRCenter" };

        #endregion
    }; // class VRCamera
} // namespace
