/*
 * Shows a geographic map as a rectangle on the node's local XY plane, drawn by a native map
 * context that EngineApi creates, renders into and destroys, and lets the user pan and zoom it by
 * touch or mouse wheel. ValidateComponent2 turns the group A properties into a window rectangle
 * and a Mercator base position. Gestures build up the separate PosMoveX, PosMoveY and ScaleMove
 * offsets, which GetPara, GetGeoSystem and GetGeoPosForTouch add to that base whenever they run.
 * The nested ABS node calls the native renderer in Setup, passes touches to OnTouchPressed,
 * OnTouchMoved and OnTouchReleased as local plane coordinates, and answers ray hits.
 * OnGestureReset only raises a flag; the next group Z validation turns that flag into an eased
 * animation that brings all three offsets back to neutral.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Engine.InitSupport;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Tools;
using Zalrafen.License.Flow;
using Zalrafen.Utilities;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
    using Nodes = Zalrafen.Kernel.MetaData.Nodes;
    [MetaData]
    [CustomVerbs("Zalrafen.Designer.Wizards.WebMapCV, Zalrafen.Designer", typeof(Zalrafen.Kernel.CModel.ICustomVerbs))]
    public class WebMap : GestureBase, IDisposable, IInputEventReceiver, IBBSumBlocker
                                     , IValueGenerator
                                     , IManagedCategories
                                     , ILicensedObject
    {
        /// <summary>
        /// The license detail that DoesOperate checks before anything is rendered.
        /// </summary>
        LicDetail ILicensedObject.LicenseDetail
        {
            get { return LicDetail.BasicsWebMap; }
        }

        /// <summary>
        /// When this is false, ABS.Setup skips all native map rendering, but touch, mouse and reset
        /// handling still update the offsets.
        /// </summary>
        protected bool DoesOperate
        {
            get { return ((ILicensedObject)this).LicenseDetail.IsLicensed(); }
        }

        // InputGroups 
        protected override BGroup InputGroups
        {
            // Adds group A to the base class's input groups; the map settings, position and scale
            // values are all created in group A, and ValidateComponent2 rebuilds the window, base
            // position and sampler state when that group is invalid.
            get { return base.InputGroups | BGroup.A; }
        }

        // Longitude
        protected Zalrafen.Kernel.CModel.VDouble _Longitude;
        /// <summary>
        /// Degrees east; ValidateComponent2 divides by 180, so the range -180..180 maps to the
        /// normalized Mercator X range -1..1 that the offsets and GetPara work in.
        /// </summary>
        [VCategory("Position"), DefaultValue(0.0), MinMax(-180.0, +180.0, 0.01)]
        [Sort(12), CustomStringConverter("Zalrafen.Designer.Wizards.GeoConverterLon, Zalrafen.Designer", "Zalrafen.Designer.Wizards.GeoConverterLon, Zalrafen.Designer")]
        public double Longitude
        {
            get { return _Longitude.Value; }
            set { _Longitude.SetValue(value); }
        }

        // Latitude 
        protected Zalrafen.Kernel.CModel.VDouble _Latitude;
        /// <summary>
        /// Degrees north; ValidateComponent2 converts it with the Mercator formula, so values near
        /// ±90 send the normalized Y coordinate toward ±infinity.
        /// </summary>
        [VCategory("Position"), DefaultValue(0.0), MinMax(-90.0, +90.0, 0.01)]
        [Sort(11), CustomStringConverter("Zalrafen.Designer.Wizards.GeoConverterLat, Zalrafen.Designer", "Zalrafen.Designer.Wizards.GeoConverterLat, Zalrafen.Designer")]
        public double Latitude
        {
            get { return _Latitude.Value; }
            set { _Latitude.SetValue(value); }
        }

        // LongitudeOffset 
        protected Zalrafen.Kernel.CModel.VDouble _LongitudeOffset;
        /// <summary>
        /// Is not used in the projection itself; GetGeoPosForTouch subtracts it from every
        /// longitude it reports, and GetGeoSystem passes it on as OffsetX.
        /// </summary>
        [VCategory("Position"), DefaultValue(0.0), MinMax(-180.0, +180.0, 0.01)]
        [Sort(14)]
        public double LongitudeOffset
        {
            get { return _LongitudeOffset.Value; }
            set { _LongitudeOffset.SetValue(value); }
        }

        // LatitudeOffset 
        protected Zalrafen.Kernel.CModel.VDouble _LatitudeOffset;
        /// <summary>
        /// Subtracted from reported latitudes in the same way, and passed to GetGeoSystem as
        /// OffsetY.
        /// </summary>
        [VCategory("Position"), DefaultValue(0.0), MinMax(-90.0, +90.0, 0.01)]
        [Sort(13)]
        public double LatitudeOffset
        {
            get { return _LatitudeOffset.Value; }
            set { _LatitudeOffset.SetValue(value); }
        }

        // Zoom 
        protected Zalrafen.Kernel.CModel.VSingle _Zoom;
        /// <summary>
        /// A base-2 zoom level: the world spans 2^Zoom times ScaleMove local units, so each +1
        /// doubles the map size on screen.
        /// </summary>
        [VCategory("Position"), DefaultValue(0.0f), MinMax(0.0f, float.MaxValue, 0.02f)]
        [Sort(15)]
        public float Zoom
        {
            get { return _Zoom.Value; }
            set { _Zoom.SetValue(value); }
        }

        // Detail 
        protected Zalrafen.Kernel.CModel.VSingle _Detail;
        /// <summary>
        /// Added to log2 of the current scale in GetPara to give the detail level passed to the
        /// native renderer.
        /// </summary>
        [VCategory("Position"), DefaultValue(2.0f), MinMax(0.0f, float.MaxValue, 0.02f)]
        [Sort(15)]
        public float Detail
        {
            get { return _Detail.Value; }
            set { _Detail.SetValue(value); }
        }

        // CacheExtraDetail
        protected Zalrafen.Kernel.CModel.VSingle _CacheExtraDetail;
        /// <summary>
        /// Added on top of Detail only when MapFlags contains Cache. It is not written by
        /// Serialize, so it is back at 0 after every load.
        /// </summary>
        [VCategory("Position"), DefaultValue(0.0f), MinMax(0.0f, float.MaxValue, 0.02f)]
        [Sort(15)]
        public float CacheExtraDetail
        {
            get { return _CacheExtraDetail.Value; }
            set { _CacheExtraDetail.SetValue(value); }
        }

        // ScaleX 
        protected Zalrafen.Kernel.CModel.VSingle _ScaleX;
        /// <summary>
        /// ScaleX and ScaleY set the size of the map window on the local plane, centred on the
        /// origin; see ValidateComponent2 for how Normalize rescales them.
        /// </summary>
        [VCategory("Scale"), DefaultValue(2.0f), MinMax(0.0f, float.MaxValue, 0.1f)]
        [Sort(21)]
        public float ScaleX
        {
            get { return _ScaleX.Value; }
            set { _ScaleX.SetValue(value); }
        }

        // ScaleY 
        protected Zalrafen.Kernel.CModel.VSingle _ScaleY;
        [VCategory("Scale"), DefaultValue(1.0f), MinMax(0.0f, float.MaxValue, 0.1f)]
        [Sort(22)]
        public float ScaleY
        {
            get { return _ScaleY.Value; }
            set { _ScaleY.SetValue(value); }
        }

        // Normalize 
        protected Zalrafen.Kernel.CModel.VBoolean _Normalize;
        /// <summary>
        /// When true, the larger of ScaleX and ScaleY is made 1 and the other keeps the ratio, so
        /// the window fits in a unit square.
        /// </summary>
        [VCategory("Scale"), DefaultValue(true)]
        [Sort(23)]
        public bool Normalize
        {
            get { return _Normalize.Value; }
            set { _Normalize.SetValue(value); }
        }

        // MapSource 
        protected Zalrafen.Kernel.CModel.VInt32 _MapSource;
        [VCategory("Map"), DefaultValue(WebMapSource.Service)]
        [Sort(31)]
        public WebMapSource MapSource
        {
            get { return (WebMapSource)_MapSource.Value; }
            set { _MapSource.SetValue((int)value); }
        }

        // MapFlags 
        protected Zalrafen.Kernel.CModel.VInt32 _MapFlags;
        [VCategory("Map"), DefaultValue(WebMapFlags.None)]
        [Sort(34)]
        public WebMapFlags MapFlags
        {
            get { return (WebMapFlags)_MapFlags.Value; }
            set { _MapFlags.SetValue((int)value); }
        }

        // MapStyleSheet 
        protected Zalrafen.Kernel.CModel.VString _MapStyleSheet;
        [VCategory("Map"), DefaultValue("")]
        [Sort(33)]
        public string MapStyleSheet
        {
            get { return _MapStyleSheet.Value; }
            set { _MapStyleSheet.SetValue(value); }
        }

        private const string devBingKey = "";

        // BingKey 
        protected Zalrafen.Kernel.CModel.VString _BingKey;
        [VCategory("Map"), DefaultValue("")]
        [Sort(32)]
        public string BingKey
        {
            get { return _BingKey.Value; }
            set { _BingKey.SetValue(value); }
        }

        // Behavior 
        protected Zalrafen.Kernel.CModel.VInt32 _Behavior;
        [VCategory("Upload"), DefaultValue(WebMapUploadBehavior.Progressive)]
        [Sort(41)]
        public WebMapUploadBehavior Behavior
        {
            get { return (WebMapUploadBehavior)_Behavior.Value; }
            set { _Behavior.SetValue((int)value); }
        }

        // GuardBand 
        protected Zalrafen.Kernel.CModel.VSingle _GuardBand;
        /// <summary>
        /// Entered as a percentage; GetPara divides it by 100 before handing it to the native
        /// renderer.
        /// </summary>
        [VCategory("Upload"), DefaultValue(0.0f), MinMax(0.0f, 100.0f, 0.1f)]
        [Sort(42), Percentage]
        public float GuardBand
        {
            get { return _GuardBand.Value; }
            set { _GuardBand.SetValue(value); }
        }

        // GuardBandZ 
        protected Zalrafen.Kernel.CModel.VSingle _GuardBandZ;
        [VCategory("Upload"), DefaultValue(0.0f), MinMax(0.0f, 100.0f, 0.1f)]
        [Sort(43), Percentage]
        public float GuardBandZ
        {
            get { return _GuardBandZ.Value; }
            set { _GuardBandZ.SetValue(value); }
        }

        // MouseControl 
        protected Zalrafen.Kernel.CModel.VBoolean _MouseControl;
        [VCategory("Control"), DefaultValue(true)]
        public bool MouseControl
        {
            get { return _MouseControl.Value; }
            set { _MouseControl.SetValue(value); }
        }


        // ResetAnimation
        protected Zalrafen.Kernel.CModel.VValueType _ResetAnimation;
        /// <summary>
        /// Easing curve handed to EasingFunction.CreateInstance when a reset animation starts.
        /// </summary>
        [VCategory("Reset"), DefaultValue(typeof(EasingType), "Linear"), Sort(2), Visual(VisualFlag.Editor | VisualFlag.Major)]
        public EasingType ResetAnimation
        {
            get { return (EasingType)_ResetAnimation.Value; }
            set { _ResetAnimation.SetValue(value); }
        }

        // ResetDuration
        protected Zalrafen.Kernel.CModel.VSingle _ResetDuration;
        /// <summary>
        /// Length of the reset animation in seconds; ValidateComponent2 clamps it to 0..1000 before
        /// dividing the elapsed time by it.
        /// </summary>
        [VCategory("Reset"), DefaultValue(0.1f), MinMax(0.0f), Unit("s"), Sort(3)]
        public float ResetDuration
        {
            get { return _ResetDuration.Value; }
            set { _ResetDuration.SetValue((System.Single)(value)); }
        }

        // ResetPolicy
        protected Zalrafen.Kernel.CModel.VInt32 _ResetPolicy;
        /// <summary>
        /// Flags checked by OnTouchPressed (TouchWhileReset lets a new touch stop a running reset)
        /// and by OnGestureReset (ResetWhileTouch allows a reset while fingers are down).
        /// </summary>
        [VBindable(VBindableSupport.None), VCategory("Reset"), DefaultValue(GestureObjectTransformable.ResetPolicyTypes.TouchWhileReset), Sort(4)]
        public GestureObjectTransformable.ResetPolicyTypes ResetPolicy
        {
            get { return (GestureObjectTransformable.ResetPolicyTypes)_ResetPolicy.Value; }
            set { _ResetPolicy.SetValue((System.Int32)(value)); }
        }


        // Tap 
        protected Zalrafen.Kernel.CModel.VEvent _Tap;
        // DoubleTap 
        protected Zalrafen.Kernel.CModel.VEvent _DoubleTap;

        // Hold 
        protected Zalrafen.Kernel.CModel.VEvent _Hold;

        // DownloadDone 
        protected Zalrafen.Kernel.CModel.VEvent _DownloadDone;

        // InteractionLongitude 
        protected Zalrafen.Kernel.CModel.VDouble _InteractionLongitude;
        /// <summary>
        /// Output only: set to the longitude under the finger when a tap, double tap or hold is
        /// recognised, with LongitudeOffset already subtracted.
        /// </summary>
        [VCategory("Interaction"), VBindable(VBindableSupport.Source)]
        [Sort(51)]
        public double InteractionLongitude
        {
            get { return _InteractionLongitude.Value; }
        }

        // InteractionLatitude 
        protected Zalrafen.Kernel.CModel.VDouble _InteractionLatitude;
        /// <summary>
        /// Output only: set together with InteractionLongitude, with LatitudeOffset already
        /// subtracted.
        /// </summary>
        [VCategory("Interaction"), VBindable(VBindableSupport.Source)]
        [Sort(50)]
        public double InteractionLatitude
        {
            get { return _InteractionLatitude.Value; }
        }

        // InteractionZoom 
        protected Zalrafen.Kernel.CModel.VSingle _InteractionZoom;
        /// <summary>
        /// Output equal to BaseZoom + log2(ScaleMove); e.g. Zoom 3 after a pinch that doubles
        /// ScaleMove reports 4.
        /// </summary>
        [VCategory("Interaction"), VBindable(VBindableSupport.Source)]
        [Sort(52)]
        public float InteractionZoom
        {
            get { return _InteractionZoom.Value; }
        }


        // ProviderInfo
        protected Zalrafen.Kernel.CModel.VString _ProviderInfo;
        /// <summary>
        /// Updated in ABS.Setup from the native context's info string; a change invalidates
        /// dependants in group a.
        /// </summary>
        [VCategory("Information"), VBindable(VBindableSupport.Source)]
        public string ProviderInfo
        {
            get { return _ProviderInfo.Value; }
        }


        // IsResetting
        protected Zalrafen.Kernel.CModel.VBoolean _IsResetting;
        /// <summary>
        /// True while the reset animation runs; ValidateComponent2 sets it and clears it, and a
        /// touch can clear it early under TouchWhileReset.
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("Control")]
        public bool IsResetting
        {
            get { return _IsResetting.Value; }
        }

        // Constructor

        public WebMap(VSite site, string name)
            : base(site, name)
        {
            // Map settings live in group A, the reset settings in A|Z, and the outputs and events
            // in groups b, a and z; ValidateComponent2 branches on A and Z.
            _Longitude = new Zalrafen.Kernel.CModel.VDouble(BGroup.A, this, 0.0);
            _Latitude = new Zalrafen.Kernel.CModel.VDouble(BGroup.A, this, 0.0);
            _LongitudeOffset = new Zalrafen.Kernel.CModel.VDouble(BGroup.A, this, 0.0);
            _LatitudeOffset = new Zalrafen.Kernel.CModel.VDouble(BGroup.A, this, 0.0);
            _Zoom = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this, 0.0f);
            _Detail = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this, 4.0f);
            _CacheExtraDetail = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this, 0.0f);
            _ScaleX = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this, 2.0f);
            _ScaleY = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this, 1.0f);
            _Normalize = new Zalrafen.Kernel.CModel.VBoolean(BGroup.A, this, true);
            _MapSource = new Zalrafen.Kernel.CModel.VInt32(BGroup.A, this, (int)WebMapSource.Service);
            _MapFlags = new Zalrafen.Kernel.CModel.VInt32(BGroup.A, this, (int)WebMapFlags.None);
            _MapStyleSheet = new Zalrafen.Kernel.CModel.VString(BGroup.A, this, "");
            _BingKey = new Zalrafen.Kernel.CModel.VString(BGroup.A, this, "");
            _Behavior = new Zalrafen.Kernel.CModel.VInt32(BGroup.A, this, (int)WebMapUploadBehavior.Progressive);
            _GuardBand = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this, 0.0f);
            _GuardBandZ = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this, 0.0f);
            _MouseControl = new Zalrafen.Kernel.CModel.VBoolean(BGroup.A, this, true);

            _ResetAnimation = new Zalrafen.Kernel.CModel.VValueType(BGroup.A | BGroup.Z, this, new EasingType());
            _ResetDuration = new Zalrafen.Kernel.CModel.VSingle(BGroup.A | BGroup.Z, this, 0.1f);
            _ResetPolicy = new Zalrafen.Kernel.CModel.VInt32(BGroup.A | BGroup.Z, this, (System.Int32)(GestureObjectTransformable.ResetPolicyTypes.TouchWhileReset));
            _IsResetting = new Zalrafen.Kernel.CModel.VBoolean(BGroup.z, this, false);
            // Tap, DoubleTap and Hold are fired from the touch handlers; DownloadDone is fired
            // from ABS.Setup when native downloads finish.
            _Tap = new VStaticEvent(BGroup.b, this, "Tap", "Interaction", Nodes.WebMap_Event_Interaction, "*");
            _DoubleTap = new VStaticEvent(BGroup.b, this, "DoubleTap", "Interaction", Nodes.WebMap_Event_DoubleTap, "*");
            _Hold = new VStaticEvent(BGroup.b, this, "Hold", "Interaction", Nodes.WebMap_Event_Hold, "*");
            _DownloadDone = new VStaticEvent(BGroup.b, this, "DownloadDone", "State", Nodes.WebMap_Event_DownloadDone, "*");
            _InteractionLongitude = new Zalrafen.Kernel.CModel.VDouble(BGroup.b, this, 0.0);
            _InteractionLatitude = new Zalrafen.Kernel.CModel.VDouble(BGroup.b, this, 0.0);
            _InteractionZoom = new Zalrafen.Kernel.CModel.VSingle(BGroup.b, this, 0.0f);
            _ProviderInfo = new Zalrafen.Kernel.CModel.VString(BGroup.a, this, "");
        }

        // Binary Serialization Functions
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // Version 7 stream; the write order here must match the read order in Deserialize
            // exactly, since fields are read back by position without names.
            base.Serialize(serializer, context);
            serializer.WriteVersion(7, Zalrafen6.V6_05, "WebMap");
            serializer.Write(_Longitude);
            serializer.Write(_Latitude);
            serializer.Write(_LongitudeOffset);
            serializer.Write(_LatitudeOffset);
            serializer.Write(_Zoom);
            serializer.Write(_Detail);
            serializer.Write(_ScaleX);
            serializer.Write(_ScaleY);
            serializer.Write(_Normalize);
            serializer.Write(_MapSource);
            serializer.Write(_MapFlags);
            serializer.Write(_MapStyleSheet);
            serializer.Write(_BingKey);
            serializer.Write(_Behavior);
            serializer.Write(_GuardBand);
            serializer.Write(_GuardBandZ);
            serializer.Write(_MouseControl);
            serializer.Write(_Tap);
            serializer.Write(_DoubleTap);
            serializer.Write(_Hold);
            serializer.Write(_InteractionLongitude);
            serializer.Write(_InteractionLatitude);
            serializer.Write(_DownloadDone);
            serializer.Write(_ProviderInfo);
            serializer.Write(_ResetAnimation);
            serializer.Write(_ResetDuration);
            serializer.Write(_ResetPolicy);
            serializer.Write(_IsResetting);
            serializer.Write(_InteractionZoom);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Each later version appended fields, so older streams get defaults for what they
            // lack: MapFlags from 2, MapStyleSheet from 3, BingKey from 4, DownloadDone from 5,
            // ProviderInfo from 6, and the reset values and InteractionZoom from 7.
            int readVersion = deserializer.ReadVersion(7);
            _Longitude = (Zalrafen.Kernel.CModel.VDouble)deserializer.ReadObject();
            _Latitude = (Zalrafen.Kernel.CModel.VDouble)deserializer.ReadObject();
            _LongitudeOffset = (Zalrafen.Kernel.CModel.VDouble)deserializer.ReadObject();
            _LatitudeOffset = (Zalrafen.Kernel.CModel.VDouble)deserializer.ReadObject();
            _Zoom = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Detail = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _ScaleX = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _ScaleY = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Normalize = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
            _MapSource = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
            if ((readVersion >= 2))
            {
                _MapFlags = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
            }
            else
            {
                _MapFlags = new Zalrafen.Kernel.CModel.VInt32(BGroup.A, this, (int)WebMapFlags.None);
            }
            if ((readVersion >= 3))
            {
                _MapStyleSheet = (Zalrafen.Kernel.CModel.VString)deserializer.ReadObject();
            }
            else
            {
                _MapStyleSheet = new Zalrafen.Kernel.CModel.VString(BGroup.A, this, "");
            }
            if ((readVersion >= 4))
            {
                _BingKey = (Zalrafen.Kernel.CModel.VString)deserializer.ReadObject();
            }
            else
            {
                _BingKey = new Zalrafen.Kernel.CModel.VString(BGroup.A, this, "");
            }
            _Behavior = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
            _GuardBand = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _GuardBandZ = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _MouseControl = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
            _Tap = (Zalrafen.Kernel.CModel.VEvent)deserializer.ReadObject();
            _DoubleTap = (Zalrafen.Kernel.CModel.VEvent)deserializer.ReadObject();
            _Hold = (Zalrafen.Kernel.CModel.VEvent)deserializer.ReadObject();
            _InteractionLongitude = (Zalrafen.Kernel.CModel.VDouble)deserializer.ReadObject();
            _InteractionLatitude = (Zalrafen.Kernel.CModel.VDouble)deserializer.ReadObject();
            // Streams older than 5 leave _DownloadDone unassigned here; OnDeserialization creates
            // it when it is still null.
            if ((readVersion >= 5))
            {
                _DownloadDone = (Zalrafen.Kernel.CModel.VEvent)deserializer.ReadObject();
            }
            if ((readVersion >= 6))
            {
                _ProviderInfo = (Zalrafen.Kernel.CModel.VString)deserializer.ReadObject();
            }
            else
            {
                _ProviderInfo = new Zalrafen.Kernel.CModel.VString(BGroup.a, this, "");
            }
            if ((readVersion >= 7))
            {
                _ResetAnimation = (VValueType)deserializer.ReadObject();
                _ResetDuration = (VSingle)deserializer.ReadObject();
                _ResetPolicy = (VInt32)deserializer.ReadObject();
                _IsResetting = (VBoolean)deserializer.ReadObject();
                _InteractionZoom = (VSingle)deserializer.ReadObject();
            }
            else
            {
                _ResetAnimation = new Zalrafen.Kernel.CModel.VValueType(BGroup.A | BGroup.Z, this, new EasingType());
                _ResetDuration = new VSingle(BGroup.A | BGroup.Z, this, 0.1f);
                _ResetPolicy = new VInt32(BGroup.A | BGroup.Z, this, (System.Int32)(GestureObjectTransformable.ResetPolicyTypes.TouchWhileReset));
                _IsResetting = new VBoolean(BGroup.z, this, false);
                _InteractionZoom = new VSingle(BGroup.b, this, 0.0f);
            }
            // Not part of the stream, so it is recreated at its default 0 on every load.
            _CacheExtraDetail = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this, 0.0f);
        }
        protected override void OnDeserialization(object sender)
        {
            // Clears the gesture offsets, the pending reset and the last-tap memory, so a loaded
            // map starts at its stored position with no leftover double-tap window.
            this.PosMoveX = 0.0;
            this.PosMoveY = 0.0;
            this.ScaleMove = 1.0;
            this.startResetAnimation = false;
            this.resetAnimStartTime = 0.0;
            this.resetEaseFunction = null;
            this.lastTapTime = -1.0;
            this.lastTapPos = new Vector2(-1, -1);

            // Covers streams from before version 5, which carry no DownloadDone event.
            if (_DownloadDone == null)
                _DownloadDone = new VStaticEvent(BGroup.b, this, "DownloadDone", "State", Nodes.WebMap_Event_DownloadDone, "*");

            base.OnDeserialization(sender);
        }

        /// <summary>
        /// The finalizer still releases the native map context if Dispose was never called.
        /// </summary>
        ~WebMap()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            // Destroys the native context once and zeroes the handle, so calling Dispose again or
            // running the finalizer afterwards does nothing more.
            if (WebMapCtx != IntPtr.Zero)
            {
                EngineApi.DestroyWebMap(WebMapCtx);
                WebMapCtx = IntPtr.Zero;
            }

            // Stops ValidateComponent2 from creating a new native context after disposal.
            disposed = true;
            base.Dispose(disposing);
        }

        // Properties and API Functions 

        Zalrafen.Kernel.Engine.DRect window;
        /// <summary>
        /// Texture stage and sampler settings filled in by ValidateComponent2 and applied in
        /// ABS.Setup before each native render.
        /// </summary>
        V5TextureState TextureState;
        VSamplerState TextureSampler;
        bool disposed;

        /// <summary>
        /// Handle to the native map context; IntPtr.Zero until the first group A validation, and
        /// again after Dispose.
        /// </summary>
        IntPtr WebMapCtx;

        /// <summary>
        /// Base position in normalized Mercator units (X and Y about -1..1 for the visible world),
        /// recomputed from Longitude, Latitude and Zoom on each group A validation.
        /// </summary>
        double BasePosX, BasePosY, BaseZoom;
        /// <summary>
        /// Offsets built up by gestures on top of the base: PosMove in the same normalized units,
        /// ScaleMove as a multiplier where 1 means no extra zoom.
        /// </summary>
        double PosMoveX, PosMoveY, ScaleMove = 1.0;

        /// <summary>
        /// Active touches by ID in local plane coordinates; created lazily on the first press and
        /// set to null by OnGestureReset.
        /// </summary>
        Dictionary<String, TouchInfo> touches;

        /// <summary>
        /// Set by OnGestureReset and read by the next group Z validation, which captures the
        /// current offsets as the animation start.
        /// </summary>
        bool startResetAnimation = false;
        double resetAnimStartTime = 0.0;

        /// <summary>
        /// Offsets captured when the reset starts; the scale is stored as log2 so the zoom unwinds
        /// evenly.
        /// </summary>
        double posResetDeltaX, posResetDeltaY, posResetDeltaScale;
        EasingFunction resetEaseFunction;

        /// <summary>
        /// Time and position of the last single tap for double-tap detection; -1 and (-1,-1) mean
        /// there is none.
        /// </summary>
        double lastTapTime;
        Vector2 lastTapPos;

        /// <summary>
        /// Last mouse position in screen pixels, kept from Position events so a Wheel event knows
        /// where the cursor is.
        /// </summary>
        Vector2 LastMouse;

        /// <summary>
        /// Set by the ABS constructor; maps a screen pixel to the local plane, with Z = 1 when the
        /// plane was hit and 0 otherwise.
        /// </summary>
        Func<VDevice, Vector2, Vector3> MapToPlaneFunction;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                // Example: ScaleX 2 and ScaleY 1 with Normalize become 1 and 0.5, giving a window
                // from -0.5..0.5 in X and -0.25..0.25 in Y.
                float scaleX = ScaleX;
                float scaleY = ScaleY;

                if (Normalize)
                {
                    if (scaleX > scaleY)
                    {
                        scaleY /= scaleX;
                        scaleX = 1.0f;
                    }
                    else
                    {
                        scaleX /= scaleY;
                        scaleY = 1.0f;
                    }
                }

                window.x0 = -0.5 * scaleX;
                window.y0 = -0.5 * scaleY;
                window.x1 = 0.5 * scaleX;
                window.y1 = 0.5 * scaleY;

                // Gesture offsets are kept, so changing Zoom changes the base while an active
                // pinch zoom stays applied.
                BaseZoom = Zoom;
                _InteractionZoom.SetValue((float)(BaseZoom + Math.Log(ScaleMove) / Math.Log(2.0)));

                // Mercator: BasePosY = ln(tan(pi/4 + lat/2)) / pi. Example: latitude 45° gives
                // ln(2.4142)/pi ≈ 0.2805; longitude 90° gives BasePosX 0.5.
                double xd = Longitude;
                double yd = Latitude / 180.0 * Math.PI;
                BasePosX = xd / 180.0;
                BasePosY = Math.Log((Math.Sin(yd) + 1.0) / Math.Cos(yd)) / Math.PI;

                // The world transform depends on the base position, so the abs node must recompute
                // it.
                if (absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.World);
                    absNodes.InvalidateRevNodes();
                }

                // Texture stage used by the native renderer: colour is passed through, and alpha
                // is chosen by the Sel2 operation into the next stage.
                TextureState.t.Type = TexType.Alpha;
                TextureState.t.UvTransform = TexUvTransform.Count2;
                TextureState.t.Extra = TexExtra.None;
                TextureState.t.ColorPrep = TexPreparation.None;
                TextureState.t.ColorOp = TexOperation.Mov;
                TextureState.t.ColorTarget = TexTarget.Current;
                TextureState.t.ColorMask = TexMask.None;
                TextureState.t.AlphaPrep = TexPreparation.None;
                TextureState.t.AlphaOp = TexOperation.Sel2;
                TextureState.t.AlphaTarget = TexTarget.Next;
                TextureState.t.AlphaMask = TexMask.None;

                // Clamping keeps the tile edges from wrapping onto their neighbours; anisotropic
                // filtering with linear mipmaps limits shimmer on a tilted plane.
                TextureSampler.Usage = VStructUsage.Custom;
                TextureSampler.AddressU = TexAddress.ClampToEdge;
                TextureSampler.AddressV = TexAddress.ClampToEdge;
                TextureSampler.AddressW = TexAddress.ClampToEdge;
                TextureSampler.MinFilter = VTextureFilterMin.Anisotropic;
                TextureSampler.MagFilter = VTextureFilterMag.Anisotropic;
                TextureSampler.MipFilter = VTextureFilterMip.Linear;
                TextureSampler.MaxMipLevel = 0;
                TextureSampler.MaxAnisotropy = 16;
                TextureSampler.MipMapLODBias = 0.0f;

                // The native context is created lazily here, the first time group A validates, and
                // never after Dispose.
                if (!disposed)
                {
                    if (WebMapCtx == IntPtr.Zero)
                        WebMapCtx = EngineApi.CreateWebMap(IOConstants.MAPS);
                }
            }

            if (groups.HasFlag(BGroup.Z))
            {
                // Starts a reset requested by OnGestureReset using the offsets as they are now,
                // then clears the request so this block runs only once per reset.
                if (startResetAnimation)
                {
                    _IsResetting.SetValue(true);
                    resetAnimStartTime = VRenderer.RendererUpTime;

                    posResetDeltaX = PosMoveX;
                    posResetDeltaY = PosMoveY;
                    posResetDeltaScale = Math.Log(ScaleMove) / Math.Log(2.0); ;

                    resetEaseFunction = EasingFunction.CreateInstance(ResetAnimation);

                    startResetAnimation = false;
                }

                if (IsResetting)
                {
                    // Progress is elapsed renderer time divided by the clamped duration; at 1 or
                    // more the offsets snap to neutral and the animation ends.
                    float dura = Misc.Clamp(ResetDuration, 0.0f, 1000.0f);
                    double animFact = (VRenderer.RendererUpTime - resetAnimStartTime) / dura;
                    if (animFact >= 1.0)
                    {
                        PosMoveX = 0;
                        PosMoveY = 0;
                        ScaleMove = 1;

                        _IsResetting.SetValue(false);
                        resetEaseFunction = null;
                    }
                    else // currently resetting
                    {
                        // Example with linear easing, 0.1 s duration and 0.05 s elapsed: val is
                        // 0.5, the position offsets are halved, and ScaleMove becomes 2^(0.5*log2
                        // S), i.e. the square root of its start value S.
                        double val = 1.0 - resetEaseFunction.Ease(animFact);
                        PosMoveX = val * posResetDeltaX;
                        PosMoveY = val * posResetDeltaY;
                        ScaleMove = Math.Pow(2.0, val * posResetDeltaScale);
                    }

                    if (absNodes != null)
                        absNodes.Invalidate(AbsGroup.World);
                    _InteractionZoom.SetValue((float)(BaseZoom + Math.Log(ScaleMove) / Math.Log(2.0)));
                }

                // Runs on every group Z validation so that a finger held still long enough is
                // turned into a Hold event.
                UpdateTouch(renderer.ClusterClock.Time);
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Builds the native render parameters from the base position plus the gesture offsets, and
        /// uses up the pending cache flush.
        /// </summary>
        private WebMapPara GetPara()
        {
            // s is the width of the whole world in local units; the world rectangle is centred at
            // (-posX*0.5*s... mirrored X) so the current position lands on the local origin.
            // Example: Zoom 0, ScaleMove 1, Longitude 90 gives posX -0.5 and a world from x -0.75
            // to 0.25.
            double s = Math.Pow(2.0, BaseZoom) * ScaleMove;
            // X is negated and Y is not; GetGeoPosForTouch uses the matching inverse when it maps
            // a local point back to a geographic one.
            double posX = -(BasePosX + PosMoveX);
            double posY = BasePosY + PosMoveY;

            // log2 of the scale, so the detail level requested rises by 1 each time the map size
            // doubles.
            double d = Math.Log(s) / Math.Log(2.0);

            var para = new WebMapPara()
            {
                World = new DRect()
                {
                    x0 = (posX * 0.5 - 0.5) * s,
                    y0 = (posY * 0.5 - 0.5) * s,
                    x1 = (posX * 0.5 + 0.5) * s,
                    y1 = (posY * 0.5 + 0.5) * s,
                },

                Window = window,

                Source = MapSource,
                Flags = MapFlags,
                Detail = (float)d + Detail,

                FadeRange = 0.25f,
                FadeFrames = 10,

                Upload = Behavior,

                GuardBand = Misc.Clamp(GuardBand / 100.0f, 0.0f, 100.0f),
                GuardBandZ = Misc.Clamp(GuardBandZ / 100.0f, 0.0f, 100.0f),

                StyleSheet = MapStyleSheet,
                BingKey = BingKey,

                Flush = this.Flush,
            };

            // The extra detail is only requested when the Cache flag is set.
            if ((para.Flags & WebMapFlags.Cache) != 0)
            {
              para.Detail += CacheExtraDetail;
            }

            // Flush is a one-shot request: it goes into this parameter set and is cleared, so
            // FlushCache affects only the next render.
            Flush = false;

            return para;
        }

        /// <summary>
        /// Describes the same transform as GetPara for consumers of IAbsWorld: origin at base plus
        /// offsets, scale half the world width, offsets in degrees.
        /// </summary>
        private GeoSystem GetGeoSystem()
        {
            double s = Math.Pow(2.0, BaseZoom) * ScaleMove;

            return new GeoSystem()
            {
                projection = GeoSystem.Projection.Mercator,
                OriginX = BasePosX + PosMoveX,
                OriginY = BasePosY + PosMoveY,
                ScaleX = s * 0.5,
                ScaleY = s * 0.5,
                OffsetX = LongitudeOffset,
                OffsetY = LatitudeOffset,
            };
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new WebMap.ABS(this);
        }

        /// <summary>
        /// Abs node that renders the map, tracks the touches bound to it, and intersects screen
        /// rays with the local z = 0 plane.
        /// </summary>
        protected class ABS : GestureBase.ABS, IAbsWorld, IRayIntersection
        {
            WebMap _root;

#region Touch Handling
            /// <summary>
            /// Touches this node accepted; moves and ends for other touches are ignored, and
            /// ReleaseAllTouches cancels all of these.
            /// </summary>
            public HashSet<Zalrafen.Kernel.Input.Touch> Touches = new HashSet<Zalrafen.Kernel.Input.Touch>();
#endregion

#region Constructor
            public ABS(WebMap root)
                : base(root)
            {
                _root = root;
                // Converts a screen pixel to normalized viewport coordinates before unprojecting;
                // the Z of the result tells the wheel handler whether the plane was hit.
                root.MapToPlaneFunction = (VDevice d, Vector2 p) =>
                  {
                      var vp = d.ScreenViewport;
                      var pos = new Vector3();
                      float z;
                      bool b = ScreenToPlane(d, (p.X - vp.X) / vp.Width, (p.Y - vp.Y) / vp.Height, out pos, out z);
                      pos.Z = (b) ? 1 : 0;
                      return pos;
                  };

            }
#endregion

#region ValidateComponent2
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    // Recomputes the world transform when the inactive-world group is invalid,
                    // unless the update is blocked by hand.
                    if ((this.InvalidGroups & AbsGroup.InactiveWorld) != 0)
                    {
                        InvalidateWorld();
                    }
                }

                base.Validate2(renderer, device, manualBlocked);
            }
#endregion

#region Rendering
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (_root.DoesOperate)
                {
                    // GetPara is called once per Setup and clears Flush, so a flush request
                    // reaches only this frame's render.
                    var para = _root.GetPara();

                    bool downloading = false;

                    // The native renderer needs a free texture stage; it only draws when the stage
                    // index is within 0..7.
                    device.VRS.Texture.Setup(VTextureStage.Next, null, this._root.TextureState, this._root.TextureSampler);
                    para.TextureSlot = device.VRS.Texture.GetCurrentStage();
                    if (para.TextureSlot >= 0 && para.TextureSlot < 8)
                    {
                        // Depth writes are turned off and every vertex colour mode is allowed
                        // during the native draw; both are restored afterwards.
                        device.VRS.ZFunction.SetupWrite(YesNo.No);

                        this.OldVertexColorMode = device.GfxState.VertexColorMode;
                        device.GfxState.VertexColorMode = VertexColorMode.All;

                        device.VRS.Apply();

                        var gfx = this.SetCached(device.GfxState);
                        para.Format = gfx.RequiredVertexFormat;

                        // An Incomplete result means tiles are still loading; downloading stays
                        // true if either of the two draws reports it.
                        var r = EngineApi.RenderWebMap(_root.WebMapCtx, ref para);
                        downloading |= r == WebMapRenderResult.Incomplete;

                        // Shifts the world one full width toward the window to draw the wrapped
                        // copy. Example: world -0.75..0.25 has its centre below 0, so it moves
                        // right to 0.25..1.25, which overlaps a window reaching 0.5, and a second
                        // draw follows.
                        para.World.Move(((para.World.CenterX < 0.0) ? 1.0 : -1.0) * para.World.SizeX, 0.0);

                        if (para.World.IsPartiallyInside(ref para.Window))
                        {
                            r = EngineApi.RenderWebMap(_root.WebMapCtx, ref para);
                            downloading |= r == WebMapRenderResult.Incomplete;
                        }

                        device.GfxState.VertexColorMode = this.OldVertexColorMode;
                        device.VRS.ZFunction.Restore();
                    }
                    device.VRS.Texture.Restore();

                    // Provider & terms of use string
                    var s = EngineApi.GetWebMapInfoString(_root.WebMapCtx);
                    // Dependants in group a are only invalidated when SetValue returns true for
                    // the new string.
                    if (_root._ProviderInfo.SetValue(s))
                    {
                        _root.Targets.InvalidateDependants(BGroup.a, null);
                    }

                    // DownloadDone fires on the change from still loading to complete, not on
                    // every complete frame.
                    if (LastDownloading && !downloading)
                    {
                        _root._DownloadDone.EnqueueFire(EventArgs.Empty);
                    }
                    LastDownloading = downloading;
                }

                return true;
            }

            private VertexColorMode OldVertexColorMode;

            private bool LastDownloading = false;
#endregion

#region Absnodes implementation

            public SlimDX.Matrix WorldMatrix { get { return this.World.WorldMatrix;} }

            /// <summary>
            /// Null when there is no root map.
            /// </summary>
            public GeoSystem GetGeoSystem { get { return _root?.GetGeoSystem(); } }

            public void ApplyWorld(VDevice device)
            {
                this.World.ApplyWorld(device);
            }

            public override GestureMappingType GetGestureMappingType()
            {
                return GestureMappingType.ObjectSpace;
            }

#region Touch Handling

            public override bool HasBoundTouch(Zalrafen.Kernel.Input.Touch touch)
            {
                return this.Touches.Contains(touch);
            }

            public override bool CanHandleTouchType(Zalrafen.Kernel.Input.Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                // Only the touch group is checked against the filter; touch type and method are
                // accepted without condition.
                return (_root.GroupFilter & touchGroup) != 0;
            }

            public override void ReleaseAllTouches()
            {
                // Each bound touch is reported as cancelled, so none of them can produce a tap.
                foreach (var touch in this.Touches)
                    _root.OnTouchReleased(touch.ID, true, 0.0);
                this.Touches.Clear();

                base.ReleaseAllTouches();
            }

            protected override void  TouchHasBegun(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry)
            {
                var touch = teEntry.Touch;

                this.Touches.Add(touch);

                // The touch is projected onto the local XY plane, so positions share units with
                // the window rectangle.
                Vector3 pos; MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out pos);

                _root.OnTouchPressed(touch.ID, pos.X, pos.Y, renderer.ClusterClock.Time);

                base.TouchHasBegun(renderer, teEntry);
            }

            protected override void  TouchHasMoved(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry)
            {
                var touch = teEntry.Touch;

                // Touches that began on another node are ignored.
                if (!this.Touches.Contains(touch)) return;

                Vector3 pos; MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out pos);

                _root.OnTouchMoved(touch.ID, pos.X, pos.Y, renderer.ClusterClock.Time);

                base.TouchHasMoved(renderer, teEntry);
            }

            protected override void  TouchHasEnded(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                var touch = teEntry.Touch;

                if (!this.Touches.Contains(touch)) return;

                this.Touches.Remove(touch);
                _root.OnTouchReleased(touch.ID, isCanceled, renderer.ClusterClock.Time);

                base.TouchHasEnded(renderer, teEntry, isCanceled);
            }
#endregion

#region Absnodes 'Link Events'-Mode-Dependant intersection testing with GestureObject support
            /// <summary>
            /// Hit test for event linking: the ray must meet the plane inside the viewport, inside
            /// the window rectangle, nearer than closestFoundZ and at a depth of at most 1.
            /// </summary>
            public bool FindIntersection(VDevice device, float x, float y, float closestFoundZ, bool onlyBoundingVolumes, out float zDepth, out Vector3 worldPosition)
            {
                zDepth = Single.NaN;
                worldPosition = new Vector3(Single.NaN, Single.NaN, Single.NaN);

                Vector3 posLocal;
                if (!ScreenToPlane(device, x, y, out posLocal, out zDepth))
                    return false;

                if (!_root.window.Hit(posLocal.X, posLocal.Y))
                    return false;

                if (zDepth > closestFoundZ || zDepth > 1.0f)
                    return false;

                // The hit is returned in world space, while the window test uses local
                // coordinates.
                Matrix worldMatrix = RetrieveAbsoluteWorldMatrix(false);
                worldPosition = Vector3.TransformCoordinate(posLocal, worldMatrix);

                return true; // we received an intersection
            }

            /// <summary>
            /// Intersection for touch event entries always reports no hit.
            /// </summary>
            public bool FindIntersection(VDevice device, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry, float closestFoundZ, bool onlyBoundingVolumes, out float zDepth, out Vector3 worldPosition)
            {
                zDepth = closestFoundZ;
                worldPosition = new Vector3(0,0,0);

                return false; // not supported
            }
#endregion

#region Position calculation method due to SlimDX lack of the unproject methods
            private bool ScreenToPlane(VDevice device, float x, float y, out Vector3 pos, out float depth)
            {
                Viewport viewport;
                // In reflection-simulation setup mode the cluster preview viewport is used to
                // scale the normalized coordinates; otherwise the device's cluster viewport is.
                if (MachineManager.LocalInternal[_root.Site.PipeIndexPositive].RenderSetupMode ==  VRenderSetupMode.SimulateReflection)
                    viewport = MachineManager.LocalInternal[_root.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
                else
                    viewport = device.RenderSetupClusterViewport;

                Vector2 p = new Vector2(x * viewport.Width, y * viewport.Height); // x and y are already normalized in the range [0, 1]

                Matrix world = RetrieveAbsoluteWorldMatrix(false);
                Matrix proj = RetrieveAbsoluteProjectionMatrix(false, device, false);
                Matrix view = RetrieveAbsoluteViewMatrix(false);
                Viewport vp = RetrieveAbsoluteViewport(false, device, true);

                // The near and far unprojections give a ray; posFar holds the direction, not the
                // far point.
                Vector3 posNear = VMath.Unproject(new Vector3(p.X, p.Y, 0), vp, proj, view, world);
                Vector3 posFar = VMath.Unproject(new Vector3(p.X, p.Y, 1), vp, proj, view, world) - posNear;

                // A ray with almost no Z component runs along the plane and has no usable
                // intersection.
                if (Math.Abs(posFar.Z) <= 0.0001f)
                {
                    pos = new Vector3(Single.NaN);
                    depth = Single.NaN;

                    return false; // if plane (or line) is parallel, no intersection point can be found
                }

                // Steps along the ray to Z = 0. Example: near Z 2 and direction Z -4 give a factor
                // of 0.5, halfway along the direction.
                pos = posNear - posFar * (posNear.Z / posFar.Z);

                // save the depth value
                Matrix mat = Matrix.Multiply(world, Matrix.Multiply(view, proj));
                // Projects the hit point back through world, view and projection to get its depth
                // in the 0..1 range.
                Vector3 depthVec = Vector3.Project(pos, (float)vp.X, (float)vp.Y, (float)vp.Width, (float)vp.Height, 0.0f, 1.0f, mat);
                depth = depthVec.Z;

                // check if we hit the plane within the viewport bounds
                if (p.X < vp.X || p.X > vp.X + vp.Width || p.Y < vp.Y || p.Y > vp.Y + vp.Height)
                    return false; // plane position outside screen

                return true;
            }
#endregion
#endregion
        }

#region Touch Handling
        /// <summary>
        /// One finger's state: Origin stays at the press position, while Pos follows it for
        /// movement, pinch and tap tests.
        /// </summary>
        private class TouchInfo {
            public Vector2 Pos;
            public Vector2 Origin;
            public double StartTime;
            public bool Moved;

            public TouchInfo(float x, float y, double time)
            {
                Pos = new Vector2(x, y);
                Origin = new Vector2(x, y);
                StartTime = time;
            }
        }

        /// <summary>
        /// Records a new finger in local plane coordinates; once two or more are down, all of them
        /// count as moved, so none can end as a tap.
        /// </summary>
        private void OnTouchPressed(String id, float x, float y, double time)
        {
            // During a reset a touch either stops the animation where it is (TouchWhileReset) or
            // is ignored and never added to the dictionary.
            if (IsResetting)
            {
                if (ResetPolicy.HasFlag(GestureObjectTransformable.ResetPolicyTypes.TouchWhileReset))
                {
                    this._IsResetting.SetValue(false);
                }
                else
                {
                    return;
                }
            }

            if (this.touches == null)
                this.touches = new Dictionary<String, TouchInfo>();

            // A repeated ID replaces its earlier entry.
            this.touches[id] = new TouchInfo(x, y, time);

            if (this.touches.Count > 1)
            {
                foreach (var t in this.touches)
                    t.Value.Moved = true;
            }

        }

        private void OnTouchMoved(String id, float x, float y, double time)
        {
            if (this.touches == null || !this.touches.ContainsKey(id))
                return;

            var t = this.touches[id];

            // The bounding box of all fingers before and after this finger moves gives the pan
            // from the change in centre and the pinch from the change in extent.
            var oldBox = this.GetBox2D();

            t.Pos.X = x;
            t.Pos.Y = y;

            var newBox = this.GetBox2D();

            // Moving at least 0.002 local units from the press point turns the touch from a
            // possible tap into a drag.
            var delta = (t.Pos - t.Origin).Length();
            if (delta >= 0.002)
                t.Moved = true;

            if (t.Moved)
            {
                // fact turns local plane units into normalized map units at the current scale; it
                // is taken before ScaleMove changes. Example: Zoom 0 and ScaleMove 1 give 2.
                double fact = 2.0 / (Math.Pow(2.0, this.BaseZoom) * this.ScaleMove);
                double oldSize = oldBox.Extent.Length();
                double newSize = newBox.Extent.Length();

                // With one finger the extent is zero, so the scale stays 1 and only the centre
                // shift pans; two fingers spreading from extent length 0.1 to 0.2 double
                // ScaleMove.
                var scaleMove = (newSize > 0 && oldSize > 0) ? newSize / oldSize : 1;

                this.ScaleMove *= scaleMove;
                // Dividing the new centre by the scale step keeps the map point under the fingers
                // fixed while zooming about it.
                this.PosMoveX += (oldBox.Center.X - newBox.Center.X / scaleMove) * fact;
                this.PosMoveY += (oldBox.Center.Y - newBox.Center.Y / scaleMove) * fact;

                _InteractionZoom.SetValue((float)(BaseZoom + Math.Log(ScaleMove) / Math.Log(2.0)));

                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.World);
            }
        }

        private void OnTouchReleased(String id, bool canceled, double time)
        {
            if (this.touches == null || !this.touches.ContainsKey(id))
                return;

            var t = this.touches[id];
            // A tap needs a release that was not cancelled, no movement and, checked below, a
            // press shorter than one second; longer presses are left to UpdateTouch.
            if (!canceled && !t.Moved)
            {
                double deltaT = time - t.StartTime;

                // The interaction position is published before Tap or DoubleTap fires, so handlers
                // of either event read the tapped point.
                if (deltaT < 1.0)
                {
                    double x, y;
                    GetGeoPosForTouch(t, out x, out y);
                    this._InteractionLongitude.SetValue(x);
                    this._InteractionLatitude.SetValue(y);

                    // A second tap within one second and within 0.05 local units of the first is a
                    // double tap, which clears the memory so a third tap starts over; a farther
                    // tap counts as a new single tap.
                    if (this.lastTapTime > 0 && time - this.lastTapTime < 1)
                    {
                        // check distance
                        if ((t.Pos - this.lastTapPos).Length() <= 0.05f)
                        {
                            this._DoubleTap.EnqueueFire(EventArgs.Empty);
                            this.lastTapTime = -1;
                            this.lastTapPos = new Vector2(-1, -1);
                        }
                        else
                        {
                            this._Tap.EnqueueFire(EventArgs.Empty);
                            this.lastTapTime = time;
                            this.lastTapPos = t.Pos;
                        }
                    }
                    else
                    {
                        this._Tap.EnqueueFire(EventArgs.Empty);
                        this.lastTapTime = time;
                        this.lastTapPos = t.Pos;
                    }
                }
            }


            // The finger is forgotten whether or not it produced an event.
            this.touches.Remove(id);
        }

        /// <summary>
        /// A single finger that is still unmoved after one second becomes a Hold; marking it as
        /// moved stops a second Hold and a tap when it is lifted.
        /// </summary>
        private void UpdateTouch(double time)
        {
            if (this.touches != null && this.touches.Count == 1)
            {
                var t = this.touches.Values.First();
                if (!t.Moved && time - t.StartTime >= 1.0)
                {
                    t.Moved = true;
                    double x, y;
                    GetGeoPosForTouch(t, out x, out y);
                    this._InteractionLongitude.SetValue(x);
                    this._InteractionLatitude.SetValue(y);
                    this._Hold.EnqueueFire(EventArgs.Empty);

                    // A hold also ends any pending double-tap window.
                    this.lastTapTime = -1;
                    this.lastTapPos = new Vector2(-1, -1);
                }
            }
        }

        /// <summary>
        /// Inverse of the projection: the local point is scaled by fact and added to the base plus
        /// the offsets, wrapped in X, clamped in Y, and converted to degrees minus the offsets.
        /// </summary>
        private void GetGeoPosForTouch(TouchInfo touch, out double lon, out double lat)
        {
            double fact = 2.0 / (Math.Pow(2.0, this.BaseZoom) * this.ScaleMove);
            // Wraps X into -1..1. Example: 1.2 becomes (2.2 % 2) - 1 = -0.8, which is longitude
            // -144; the added 2 corrects C#'s negative remainder.
            double x = (this.BasePosX + this.PosMoveX + touch.Pos.X * fact + 1.0) % 2.0;
            if (x < 0.0)
                x += 2.0;
            x -= 1.0;
            double y = Math.Max(-1.0, Math.Min(1.0, this.BasePosY + this.PosMoveY + touch.Pos.Y * fact));

            lon = 180.0 * x - this._LongitudeOffset.Value;
            // Inverse Mercator: y 0.2805 gives 2*atan(e^0.8814) - pi/2 ≈ 0.7854 radians, i.e. 45°.
            lat = 2.0 * Math.Atan(Math.Exp(y * Math.PI)) - Math.PI / 2.0;
            lat = 180.0 * lat / Math.PI - this._LatitudeOffset.Value;
        }

        struct Box2D
        {
            public Vector2 Center;
            public Vector2 Extent;
        }

        /// <summary>
        /// Axis-aligned bounding box of all current fingers, given as centre and half-size; callers
        /// guarantee the dictionary exists.
        /// </summary>
        private Box2D GetBox2D()
        {
            var bbMin = new Vector2(float.MaxValue);
            var bbMax = new Vector2(float.MinValue);

            foreach (var t in this.touches.Values)
            {
                bbMin = Vector2.Minimize(bbMin, t.Pos);
                bbMax = Vector2.Maximize(bbMax, t.Pos);
            }

            return new Box2D()
            {
                Center = (bbMax + bbMin) / 2.0f,
                Extent = (bbMax - bbMin) / 2.0f,
            };
        }

#endregion

#region IGestureObjectTransformable

        /// <summary>
        /// A gesture is active while at least one finger is tracked by the dictionary.
        /// </summary>
        public override bool IsGestureActive
        {
            get { return this.touches != null && this.touches.Count > 0; }
        }

        // Event that is called if the object should be reset
        protected override void OnGestureReset()
        {
            // A reset that is already running is not restarted.
            if (_IsResetting.Value)
                return;

            // With fingers down, the reset only goes ahead if ResetPolicy includes
            // ResetWhileTouch.
            if (this.touches != null && this.touches.Count > 0)
            {
                if (!ResetPolicy.HasFlag(GestureObjectTransformable.ResetPolicyTypes.ResetWhileTouch))
                {
                    return;
                }
            }

            this.lastTapTime = -1;
            this.lastTapPos = new Vector2(-1, -1);

            // Dropping the dictionary makes later moves and releases of the current fingers
            // no-ops; the animation itself starts in the next group Z validation.
            this.touches = null;
            this.startResetAnimation = true;

            base.OnGestureReset();
        }
#endregion



#region Input Event Handling

        /// <summary>
        /// Mouse input when MouseControl is on: Position events record the cursor, and Wheel events
        /// zoom about the point under it and report the event as handled.
        /// </summary>
        public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
        {
            if (atom.DeviceType == DeviceTypes.Mouse && MouseControl)
            {
                if (atom.ID == "Position")
                {
                    var pos = (EventAtomPosition)(atom);
                    LastMouse = new Vector2(pos.X, pos.Y);
                }

                if (atom.ID == "Wheel")
                {
                    // Without the plane function, or when the cursor misses the plane or the
                    // window, the wheel is not handled.
                    var m = MapToPlaneFunction?.Invoke(device, LastMouse) ?? new Vector3();
                    if (m.Z == 0 || !window.Hit(m.X, m.Y))
                        return false;

                    double fact = 2.0 / (Math.Pow(2.0, this.BaseZoom) * this.ScaleMove);
                    // 480 wheel units double the scale; a common 120-unit step multiplies it by
                    // 2^0.25 ≈ 1.19.
                    double scaleMove = Math.Pow(2, ((EventAtomInt)atom).Value / 480.0);

                    this.ScaleMove *= scaleMove;
                    // Same anchoring as the pinch: the plane point under the cursor stays in place
                    // while the scale changes.
                    this.PosMoveX += (m.X - m.X / scaleMove) * fact;
                    this.PosMoveY += (m.Y - m.Y / scaleMove) * fact;

                    _InteractionZoom.SetValue((float)(BaseZoom + Math.Log(ScaleMove) / Math.Log(2.0)));

                    if (absNodes != null)
                        absNodes.Invalidate(AbsGroup.World);

                    return true;
                }
            }

            return false;
        }
#endregion

#region API Members
        /// <summary>
        /// Asks the native renderer to flush its cache on the next render by setting the one-shot
        /// Flush flag and revalidating group A.
        /// </summary>
        public void FlushCache()
        {
          this.Flush = true;
          this.Invalidate(BGroup.A);
        }

        /// <summary>
        /// Turns the current view, including gesture offsets, into animated values of Longitude,
        /// Latitude and Zoom, then resets the gesture so the stored values take over.
        /// </summary>
        public Zalrafen.Kernel.Animation.Animation[] TeachIn()
        {
            double lon, lat;
            // A touch at the local origin gives the geographic centre of the window, with the
            // offsets subtracted as for taps.
            GetGeoPosForTouch(new TouchInfo(0, 0, 0), out lon, out lat);

            double s = Math.Pow(2.0, BaseZoom) * ScaleMove;
            // Equals BaseZoom + log2(ScaleMove); a non-positive scale falls back to 0.
            float zoom = s > 0 ? (float)Math.Log(s, 2) : 0;

            var anims = new HashSet<Zalrafen.Kernel.Animation.Animation>
            {
                _Longitude.SetAnimatedValue(lon),
                _Latitude.SetAnimatedValue(lat),
                _Zoom.SetAnimatedValue(zoom),
            };

            // Nulls returned by SetAnimatedValue are filtered out below.
            this.ResetInvoke(this, EventArgs.Empty);

            return anims.Where(a => a != null).ToArray();
        }

#endregion

#region IManagedCategories Members
        
        /// <summary>
        /// Category order for the property grid, with nothing collapsed by default.
        /// </summary>
        bool IManagedCategories.CanSort { get { return true; } }
        [Localizable(false)]
        string[] IManagedCategories.GetSortedCats()
        {
          return new String[] { "Map", "Position", "Scale", "Upload", "Control" };
        }
        string[] IManagedCategories.GetDefaultCollapsed()
        {
          return new string[] { }; 
        }

        /// <summary>
        /// Set by FlushCache, copied into the next WebMapPara by GetPara and cleared there.
        /// </summary>
        private bool Flush; // trigger flushing of the cache
#endregion

    }
} // namespace Zalrafen.Basics
