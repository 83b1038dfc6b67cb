/*
 * Follows one marker touch whose ID matches a configured string and publishes its presence, screen
 * position and angle as bindable values. The nested ABS node receives touch begin, move and end
 * events, binds the first matching marker touch, stores its data in private working properties and
 * calls Invalidate(BGroup.Z). A later ValidateComponent2 pass copies that working state into
 * _OnInput, _X, _Y and _Angle. It adds BGroup.z to the returned groups whenever one of them
 * changes. Serialization writes and reads a version number and then these five values in one fixed
 * order.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Input;
using SlimDX;

namespace Zalrafen.Basics
{
    [MetaData]
    public class GestureTouchMarker : GestureBase
    {
        #region Properties
        public string MarkerID { get { return _MarkerID.Value; } set { _MarkerID.SetValue(value); } }

        [VBindable(VBindableSupport.Source), VCategory("Current")]
        public bool OnInput { get { return _OnInput.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Current")]
        public float X { get { return (float)_X.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Current")]
        public float Y { get { return (float)_Y.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Current")]
        public float Angle { get { return (float)_Angle.Value; } }

        /// <summary>
        /// True exactly while a touch is bound, so clearing MarkerTouch is what ends the gesture.
        /// </summary>
        public override bool IsGestureActive
        {
            get
            {
                return MarkerTouch != null;
            }
        }
        #endregion

        #region Members
        //Properties
        protected VString _MarkerID;

        //Current
        protected VBoolean _OnInput;
        protected VSingle _X;
        protected VSingle _Y;
        protected VSingle _Angle;

        //Working

        private string CachedMarkerID
        {
            get;
            set;
        }

        private Touch MarkerTouch
        {
            get;
            set;
        }
        private Vector2 MarkerPosition
        {
            get;
            set;
        }
        private float MarkerAngle
        {
            get;
            set;
        }
        private bool MarkerIsReset
        {
            get;
            set;
        }

        #endregion

        #region Construction / Initialization
        public GestureTouchMarker(VSite site, string name)
            : base(site, name)
        {
            // The ID belongs to groups A and Z, while the four output values belong to group z.
            _MarkerID = new VString(BGroup.A | BGroup.Z, this, "");

            _OnInput = new VBoolean(BGroup.z, this, false);
            _X = new VSingle(BGroup.z, this, 0);
            _Y = new VSingle(BGroup.z, this, 0);
            _Angle = new VSingle(BGroup.z, this, 0);

            _OnInput.Favored = true;
            _MarkerID.Favored = true;
            _X.Favored = true;
            _Y.Favored = true;
            _Angle.Favored = true;

            // Working state starts at the origin and is never serialized.
            MarkerPosition = new Vector2();

            _BehaviorApply.Hidden = true;
        }
        #endregion

        #region Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Deserialize reads version 1 and then the values in this same order, so the two
            // methods must change together.
            serializer.WriteVersion(1);

            serializer.Write(_MarkerID);

            serializer.Write(_OnInput);
            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Angle);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _MarkerID = (VString)deserializer.ReadObject();
            
            _OnInput = (VBoolean)deserializer.ReadObject();
            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
            _Angle = (VSingle)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            // Only the values are restored, so the working position is rebuilt here before the
            // base finishes deserialization. Hiding _BehaviorApply again matches the constructor.
            MarkerPosition = new Vector2();

            base.OnDeserialization(sender);
            _BehaviorApply.Hidden = true;
        }


        #endregion

        #region Methods
        /// <summary>
        /// Base validation runs first. Then the working state is copied into the published values.
        /// For example, a marker moving from (10,20) to (12,20) changes only _X, and that alone is
        /// enough to add group z.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            groups = base.ValidateComponent2(renderer, device, groups);

            if ((groups & BGroup.A) != 0)
            {
                CachedMarkerID = _MarkerID.Value;
            }

            if ((groups & BGroup.Z) != 0)
            {
                // OnInput mirrors IsGestureActive, so it turns false on the first validation after
                // the bound touch is released.
                if (_OnInput.SetValue(IsGestureActive))
                    groups |= BGroup.z;

                if (_X.SetValue(MarkerPosition.X))
                    groups |= BGroup.z;

                if (_Y.SetValue(MarkerPosition.Y))
                    groups |= BGroup.z;

                if (_Angle.SetValue(MarkerAngle))
                    groups |= BGroup.z;
            }
            return groups;
        }

        /// <summary>
        /// Position and angle are zeroed, but any bound touch is kept. MarkerIsReset lets
        /// TouchHasMoved bind a marker that is already down if no touch is currently bound.
        /// </summary>
        protected override void OnGestureReset()
        {
            MarkerPosition = new Vector2(0, 0);
            MarkerAngle = 0.0f;
            MarkerIsReset = true;

            base.OnGestureReset();
        }

        #endregion

        #region Abstraction

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        protected class ABS : GestureBase.ABS
        {
            private GestureTouchMarker gestureTouchMarker;

            public ABS(GestureTouchMarker gestureTouchMarker)
                : base(gestureTouchMarker)
            {
                this.gestureTouchMarker = gestureTouchMarker;
            }

            public override GestureMappingType GetGestureMappingType()
            {
                return GestureMappingType.MarkerObject;
            }

            /// <summary>
            /// Binding is checked by reference, so only the exact Touch object stored in
            /// TouchHasBegun counts.
            /// </summary>
            public override bool HasBoundTouch(Touch touch)
            {
                return touch == gestureTouchMarker.MarkerTouch;
            }

            /// <summary>
            /// Position and angle keep their last values. Only the binding and processing flag are
            /// cleared, and the Z invalidation makes OnInput drop to false.
            /// </summary>
            public override void ReleaseAllTouches()
            {
                gestureTouchMarker.MarkerTouch = null;

                gestureTouchMarker.IsGestureProcessing = false;
                gestureTouchMarker.Invalidate(BGroup.Z);

                base.ReleaseAllTouches();
            }

            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                // Only debug touches and groups outside GroupFilter are refused here. The marker
                // type and ID test happens in TouchHasBegun.
                return (type != Touch.TouchType.Debug) && ((gestureTouchMarker.GroupFilter & touchGroup) != 0);
            }

            protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                // The marker ID taken from the complex touch ID is compared with MarkerID by
                // string equality. Events that don't match are not passed to the base class.
                if (teEntry.Touch.Type == Touch.TouchType.Marker && DeviceMultiTouch.MarkerIDFromComplexID(teEntry.Touch.ID) == gestureTouchMarker.MarkerID)
                {
                    // Only the first matching touch is bound. A second marker with the same ID
                    // still reaches the base but does not replace the first one.
                    if (gestureTouchMarker.MarkerTouch == null)
                    {
                        gestureTouchMarker.MarkerTouch = teEntry.Touch;
                        gestureTouchMarker.IsGestureProcessing = true;
                        gestureTouchMarker.MarkerPosition = teEntry.ScreenPosition;
                        gestureTouchMarker.MarkerAngle = teEntry.Angle;
                        gestureTouchMarker.MarkerIsReset = false;

                        gestureTouchMarker.Invalidate(BGroup.Z);
                    }
                    base.TouchHasBegun(renderer, teEntry);
                }
            }

            protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                // A move after a reset with no bound touch is treated as a begin. The bound check
                // below then matches at once and updates position and angle for the same event.
                if (gestureTouchMarker.MarkerTouch == null && gestureTouchMarker.MarkerIsReset)
                {
                    //We were reset, maybe a click arrived too late and the marker slipped somewehre out of the window...
                    TouchHasBegun(renderer, teEntry);
                }

                if (teEntry.Touch == gestureTouchMarker.MarkerTouch)
                {
                    gestureTouchMarker.MarkerPosition = teEntry.ScreenPosition;
                    gestureTouchMarker.MarkerAngle = teEntry.Angle;
                    gestureTouchMarker.Invalidate(BGroup.Z);
                }
                base.TouchHasMoved(renderer, teEntry);
            }

            protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                // Ends of other touches are only forwarded. Once MarkerTouch is null,
                // IsGestureActive is false, so the inner test depends on IsGestureProcessing
                // alone.
                if (teEntry.Touch == gestureTouchMarker.MarkerTouch)
                {
                    gestureTouchMarker.MarkerTouch = null;

                    if (!gestureTouchMarker.IsGestureActive && gestureTouchMarker.IsGestureProcessing)
                    {
                        gestureTouchMarker.IsGestureProcessing = false;
                    }
                    gestureTouchMarker.Invalidate(BGroup.Z);
                }

                base.TouchHasEnded(renderer, teEntry, isCanceled);
            }

        }

        #endregion
    }
}
