/*
 * Drives a tracked or manually placed camera and publishes its pose, lens values, view matrix and
 * projection matrix as bindable outputs. The editable inputs (position, pan/tilt/roll in degrees,
 * FOV, aspect, center, distortion, CCD size) live in flag-group A|Z fields, and the computed VR*
 * outputs live in group z. ValidateComponent2 runs in three steps per call: group B fetches the
 * tracking resource for CameraOrdinal, group A snapshots the inputs into cached fields and a
 * manual data record, and group Z reads tracking or manual data and rebuilds the outputs.
 * Serialize and Deserialize must keep the same field order.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;
using Zalrafen.Kernel.Sys;
using SlimDX;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Exposes editable camera settings and read-only VR* values that are refreshed from tracking
    /// data, with custom category ordering for the property view.
    /// </summary>
    [MetaData]
    public class VRCamera : VComponent, IManagedCategories, IValueGenerator
    {
        /// <summary>
        /// Each input property is backed by a V* field built in the constructor with its groups,
        /// default value and owner; the VR* twin of each input holds the last value that came from
        /// valid tracking or manual data.
        /// </summary>
        protected VInt32 _CameraOrdinal;
        protected VInt32 _CameraID;
        protected VBoolean _CameraManual;
        protected VMatrix _VRView;
        protected VMatrix _VRProjection;
        protected VSingle _PositionX;
        protected VSingle _VRPositionX;
        protected VSingle _PositionY;
        protected VSingle _VRPositionY;
        protected VSingle _PositionZ;
        protected VSingle _VRPositionZ;
        protected VSingle _DirectionPan;
        protected VSingle _VRDirectionPan;
        protected VSingle _DirectionTilt;
        protected VSingle _VRDirectionTilt;
        protected VSingle _DirectionRoll;
        protected VSingle _VRDirectionRoll;
        protected VSingle _ViewFovY;
        protected VSingle _VRViewFovY;
        protected VSingle _ViewAspect;
        protected VSingle _VRViewAspect;
        protected VSingle _CenterX;
        protected VSingle _VRCenterX;
        protected VSingle _CenterY;
        protected VSingle _VRCenterY;
        protected VSingle _DistortionK1;
        protected VSingle _VRDistortionK1;
        protected VSingle _DistortionK2;
        protected VSingle _VRDistortionK2;
        protected VSingle _CCDWidth;
        protected VSingle _VRCCDWidth;
        protected VSingle _CCDHeight;
        protected VSingle _VRCCDHeight;

        /// <summary>
        /// Validation reacts to changes in groups A, B and Z; the z group is only ever set inside
        /// ValidateComponent2, after new outputs have been written.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B | BGroup.Z; }
        }

	    /// <summary>
	    /// Inputs are tagged A|Z, so an edit both refreshes the snapshot in step A and recomputes
	    /// the outputs in step Z. Outputs are tagged z only. CCD inputs start at 1 while their VR
	    /// twins start at 0 until the first valid data arrives.
	    /// </summary>
	    public VRCamera(VSite site, string name) : base(site, name)
	    {
            _VRView = new VMatrix(BGroup.z, this, MatrixEx.Identity); 
            _VRProjection = new VMatrix(BGroup.z, this, MatrixEx.Identity);
            // CameraOrdinal is tagged B rather than Z because it keys the tracking resource;
            // changing it makes step B fetch a new resource.
            _CameraOrdinal = new VInt32(BGroup.A | BGroup.B, this, 0) { Hidden = true };
            _CameraID = new VInt32(BGroup.A | BGroup.Z, this, 1);
            _CameraManual = new VBoolean(BGroup.A | BGroup.Z, this, false);
            _PositionX = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _PositionY = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _PositionZ = new VSingle(BGroup.A | BGroup.Z, this, 0.0f); 
            _VRPositionX = new VSingle(BGroup.z, this, 0.0f);
            _VRPositionY = new VSingle(BGroup.z, this, 0.0f);
            _VRPositionZ = new VSingle(BGroup.z, this, 0.0f);
            _DirectionPan = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _DirectionTilt = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _DirectionRoll = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _VRDirectionPan = new VSingle(BGroup.z, this, 0.0f);
            _VRDirectionTilt = new VSingle(BGroup.z, this, 0.0f);
            _VRDirectionRoll = new VSingle(BGroup.z, this, 0.0f);
            _ViewFovY = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _ViewAspect = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _VRViewFovY = new VSingle(BGroup.z, this, 0.0f);
            _VRViewAspect = new VSingle(BGroup.z, this, 0.0f);
            _CenterX = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _CenterY = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _VRCenterX = new VSingle(BGroup.z, this, 0.0f);
            _VRCenterY = new VSingle(BGroup.z, this, 0.0f);
            _DistortionK1 = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _DistortionK2 = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _VRDistortionK1 = new VSingle(BGroup.z, this, 0.0f);
            _VRDistortionK2 = new VSingle(BGroup.z, this, 0.0f);
            _CCDWidth = new VSingle(BGroup.A | BGroup.Z, this, 1.0f);
            _CCDHeight = new VSingle(BGroup.A | BGroup.Z, this, 1.0f);
            _VRCCDWidth = new VSingle(BGroup.z, this, 0.0f);
            _VRCCDHeight = new VSingle(BGroup.z, this, 0.0f);
        }

        /// <summary>
        /// Version 3 layout: the base data first, then every field in a fixed order that
        /// Deserialize must read back exactly the same way.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(3);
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
            serializer.Write(_DistortionK1);
            serializer.Write(_DistortionK2);
            serializer.Write(_VRDistortionK1);
            serializer.Write(_VRDistortionK2);
            serializer.Write(_CCDWidth);
            serializer.Write(_CCDHeight);
            serializer.Write(_VRCCDWidth);
            serializer.Write(_VRCCDHeight);
        }

        /// <summary>
        /// Reads each field in the order Serialize wrote it and replaces the instances built by the
        /// constructor; a mismatch in order would cast the wrong object or throw.
        /// </summary>
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(3);
            _VRView = (VMatrix)deserializer.ReadObject();
            _VRProjection = (VMatrix)deserializer.ReadObject();
            _CameraOrdinal = (VInt32)deserializer.ReadObject();
            // The constructor marks this field Hidden; the flag is set again here so the instance
            // that was read back behaves the same way.
            _CameraOrdinal.Hidden = true;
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
            _DistortionK1 = (VSingle)deserializer.ReadObject();
            _DistortionK2 = (VSingle)deserializer.ReadObject();
            _VRDistortionK1 = (VSingle)deserializer.ReadObject();
            _VRDistortionK2 = (VSingle)deserializer.ReadObject();
            _CCDWidth = (VSingle)deserializer.ReadObject();
            _CCDHeight = (VSingle)deserializer.ReadObject();
            _VRCCDWidth = (VSingle)deserializer.ReadObject();
            _VRCCDHeight = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Hidden from browsing; its value picks which tracking resource step B requests.
        /// </summary>
        [VCategory("Camera"), DefaultValue(0), Browsable(false)]
        public int CameraOrdinal { get => _CameraOrdinal.Value; set => _CameraOrdinal.SetValue(value); }
        /// <summary>
        /// Tracking camera to read from the receiver; it is copied into the cameraID cache only
        /// when group A is validated.
        /// </summary>
        [VCategory("Camera"), DefaultValue(1), MinMax(1)]
        public int CameraID { get => _CameraID.Value; set => _CameraID.SetValue(value); }
        /// <summary>
        /// When true, step Z uses manualData built from the input properties instead of the
        /// receiver's data.
        /// </summary>
        [VCategory("Camera"), DefaultValue(false)]
        public bool CameraManual { get => _CameraManual.Value; set => _CameraManual.SetValue(value); }

        /// <summary>
        /// Output matrices, written only in step Z when valid data is present; before that they
        /// keep the identity from the constructor.
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("VR")]
        public Matrix VRView { get => _VRView.Value; set => _VRView.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VR")]
        public Matrix VRProjection { get => _VRProjection.Value; set => _VRProjection.SetValue(value); }

        [VCategory("Position"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float PositionX { get => _PositionX.Value; set => _PositionX.SetValue(value); }
        /// <summary>
        /// The VR* getters have no setter; their values change only through SetValue calls in
        /// ValidateComponent2.
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("VRPosition")]
        public float VRPositionX { get => _VRPositionX.Value; }
        [VCategory("Position"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float PositionY { get => _PositionY.Value; set => _PositionY.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VRPosition")]
        public float VRPositionY { get => _VRPositionY.Value; }
        [VCategory("Position"), DefaultValue(0.0f), MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float PositionZ { get => _PositionZ.Value; set => _PositionZ.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VRPosition")]
        public float VRPositionZ { get => _VRPositionZ.Value; }

        [VCategory("Direction"), DefaultValue(0.0f), Sort(10)]
        public float DirectionPan { get => _DirectionPan.Value; set => _DirectionPan.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VRDirection")]
        public float VRDirectionPan { get => _VRDirectionPan.Value; }
        [VCategory("Direction"), DefaultValue(0.0f), Sort(20)]
        public float DirectionTilt { get => _DirectionTilt.Value; set => _DirectionTilt.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VRDirection")]
        public float VRDirectionTilt { get => _VRDirectionTilt.Value; }
        [VCategory("Direction"), DefaultValue(0.0f), Sort(30)]
        public float DirectionRoll { get => _DirectionRoll.Value; set => _DirectionRoll.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VRDirection")]
        public float VRDirectionRoll { get => _VRDirectionRoll.Value; }

        [VCategory("View"), DefaultValue(0.0f) ]
        public float ViewFovY { get => _ViewFovY.Value; set => _ViewFovY.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VRView")]
        public float VRViewFovY { get => _VRViewFovY.Value; }
        [VCategory("View"), DefaultValue(0.0f)]
        public float ViewAspect { get => _ViewAspect.Value; set => _ViewAspect.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VRView")]
        public float VRViewAspect { get => _VRViewAspect.Value; }

        [VCategory("Center"), DefaultValue(0.0f)]
        public float CenterX { get => _CenterX.Value; set => _CenterX.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VRCenter")]
        public float VRCenterX { get => _VRCenterX.Value; }
        [VCategory("Center"), DefaultValue(0.0f)]
        public float CenterY { get => _CenterY.Value; set => _CenterY.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("VRCenter")]
        public float VRCenterY { get => _VRCenterY.Value; }

        [VCategory("Distortion"), DefaultValue(0.0f)]
        public float DistortionK1 { get => _DistortionK1.Value; set => _DistortionK1.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("Distortion")]
        public float VRDistortionK1 { get => _VRDistortionK1.Value; }
        [VCategory("Distortion"), DefaultValue(0.0f)]
        public float DistortionK2 { get => _DistortionK2.Value; set => _DistortionK2.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("Distortion")]
        public float VRDistortionK2 { get => _VRDistortionK2.Value; }

        [VCategory("CCD"), DefaultValue(1.0f)]
        public float CCDWidth { get => _CCDWidth.Value; set => _CCDWidth.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("CCD")]
        public float VRCCDWidth { get => _VRCCDWidth.Value; }
        [VCategory("CCD"), DefaultValue(1.0f)]
        public float CCDHeight { get => _CCDHeight.Value; set => _CCDHeight.SetValue(value); }
        [VBindable(VBindableSupport.Source), VCategory("CCD")]
        public float VRCCDHeight { get => _VRCCDHeight.Value; }


        /// <summary>
        /// Values cached between validations: B fills the resource and receivers, and A fills
        /// cameraID and manual, so Z uses whatever the most recent B and A steps stored.
        /// </summary>
        VResTracking resTracking;
        VTrackingReceiver receiver;
        VTrackingReceiver_Camera cameraReceiver;
        int cameraID;
        bool manual;

        /// <summary>
        /// B first, then A, then Z: step Z in the same call relies on the receiver and the manual
        /// snapshot set just before it.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.B) != 0)
            {
                // Requests the singleton-tracked resource for this ordinal, passing the current
                // instance so the manager can return it or a replacement.
                resTracking = (VResTracking)renderer.ResourceManager.GetResource(this, resTracking, TrackingRG.SINGLETON, new TrackingPS(_CameraOrdinal.Value), null, true);
                // An invalid or missing resource clears both receivers, so step Z then falls back
                // to manual data only.
                if (resTracking != null && resTracking.IsValid)
                {
                    receiver = resTracking.Receiver;
                    // The cast gives null if the receiver is not a camera receiver; ReceiveNow
                    // still runs on it, but no camera data is read.
                    cameraReceiver = receiver as VTrackingReceiver_Camera;
                }
                else
                {
                    receiver = null;
                    cameraReceiver = null;
                }
            }

            if ((groups & BGroup.A) != 0)
            {
                cameraID = _CameraID.Value;
                manual = _CameraManual.Value;

                // Created once and then reused; every A validation overwrites all of its fields.
                if (manualData == null)
                    manualData = new VTrackingCameraData();

                // Manual data is always marked valid with index 0, so when manual is on step Z
                // always produces outputs.
                manualData.Valid = true;
                manualData.Index = 0;
                manualData.PosX = _PositionX.Value;
                manualData.PosY = _PositionY.Value;
                manualData.PosZ = _PositionZ.Value;
                manualData.DirPan = _DirectionPan.Value;
                manualData.DirTilt = _DirectionTilt.Value;
                manualData.DirRoll = _DirectionRoll.Value;
                manualData.ViewFovy = _ViewFovY.Value;
                manualData.ViewAspect = _ViewAspect.Value;
                manualData.CenterX = _CenterX.Value;
                manualData.CenterY = _CenterY.Value;
                // Stamped with the renderer's RoundTrip at snapshot time, not when Z runs.
                manualData.RoundTrip = renderer.RoundTrip;
                manualData.DistortionK1 = _DistortionK1.Value;
                manualData.DistortionK2 = _DistortionK2.Value;
                manualData.CCDWidth = _CCDWidth.Value;
                manualData.CCDHeight = _CCDHeight.Value;
            }

            if ((groups & BGroup.Z) != 0)
            {
                // Pulls in receiver data for the current RoundTrip before the camera lookup below.
                if (receiver != null)
                    receiver.ReceiveNow(renderer.RoundTrip);

                VTrackingCameraData data = null;

                if (cameraReceiver != null)
                {
                    // Invalid or missing tracking data becomes null, so only good data can reach
                    // the outputs.
                    data = cameraReceiver.GetCameraData(cameraID, renderer.RoundTrip);
                    if (data == null || data.Valid == false)
                        data = null;
                }

                // The manual flag overrides any tracking result, even a valid one.
                if (manual) data = manualData;

                // With no valid data the outputs keep their previous values and z is not added.
                if (data != null && data.Valid)
                {
                    _VRPositionX.SetValue(data.PosX);
                    _VRPositionY.SetValue(data.PosY);
                    _VRPositionZ.SetValue(data.PosZ);
                    _VRDirectionPan.SetValue(data.DirPan);
                    _VRDirectionTilt.SetValue(data.DirTilt);
                    _VRDirectionRoll.SetValue(data.DirRoll);
                    _VRViewFovY.SetValue(data.ViewFovy);
                    _VRViewAspect.SetValue(data.ViewAspect);
                    _VRCenterX.SetValue(data.CenterX);
                    _VRCenterY.SetValue(data.CenterY);
                    _VRDistortionK1.SetValue(data.DistortionK1);
                    _VRDistortionK2.SetValue(data.DistortionK2);
                    _VRCCDWidth.SetValue(data.CCDWidth);
                    _VRCCDHeight.SetValue(data.CCDHeight);

                    // Builds a view matrix in the row-vector convention: the translation row holds
                    // the negated position. Example: position (1,2,3) gives M41..M43 = (-1,-2,-3).
                    Matrix view = MatrixEx.Identity;
                    view.M41 = -data.PosX;
                    view.M42 = -data.PosY;
                    view.M43 = -data.PosZ;

                    // Rotations are applied after the translation in the order pan (Y), tilt (X),
                    // roll (Z), with angles turned from degrees to radians; zero angles are
                    // skipped. Example: pan 90 gives 90 / 57.295776 ≈ 1.5708 rad.
                    if (data.DirPan != 0.0f)
                        view = Matrix.Multiply(view, Matrix.RotationY(data.DirPan / RAD));

                    if (data.DirTilt != 0.0f)
                        view = Matrix.Multiply(view, Matrix.RotationX( data.DirTilt / RAD));

                    if (data.DirRoll != 0.0f)
                        view = Matrix.Multiply(view, Matrix.RotationZ( data.DirRoll / RAD));

                    _VRView.SetValue(view);


                    // Left-handed perspective with near plane 1 and far plane 10000; for example a
                    // FovY of 45 becomes about 0.7854 rad before the call.
                    Matrix proj = Matrix.PerspectiveFovLH((float)(data.ViewFovy /  RAD), data.ViewAspect, 1.0f, 10000.0f);
                    _VRProjection.SetValue(proj);

                    // Adds z to the returned groups so that the changed outputs are passed on to
                    // the base validation.
                    groups |= BGroup.z;
                }

            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Degrees per radian (180/π); dividing an angle in degrees by it gives radians.
        /// </summary>
        private const float RAD = 57.295776f;
        /// <summary>
        /// Snapshot of the manual inputs, filled in step A and chosen in step Z when manual is set.
        /// </summary>
        VTrackingCameraData manualData;

        /// <summary>
        /// Turns on the custom category ordering given by GetSortedCats.
        /// </summary>
        public bool CanSort
        {
            get { return true; }
        }
        [Localizable(false)]
        private static readonly string[] SORTED = { "Camera", "VR", "Position", "VRPosition", "Direction", "VRDirection", "View", "VRView", "Center", "VRCenter" };
        public string[] GetSortedCats()
        {
            return SORTED;
        }

        /// <summary>
        /// Returns null instead of a list of collapsed category names.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return null;
        }
    }
}
