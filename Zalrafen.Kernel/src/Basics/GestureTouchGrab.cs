/*
 * Turns one or two touches into translation, rotation and uniform scaling of a transformable
 * object, and publishes the results as bindable output values. The settings (limits, reset pose,
 * wrap mode, tick behaviour) are kept in V-typed containers made in the constructor.
 * ValidateComponent2 copies them into inherited fields when BGroup.A is validated, and writes the
 * final translation, Euler angles and scale back into the Current outputs when BGroup.Z is
 * validated. The nested ABS node handles the touches: TouchHasBegun records start positions and
 * reference rotations, and TouchHasMoved fills activeTransformation with deltas once a movement
 * threshold is crossed and sets MatrixRequiresUpdate. TouchHasEnded applies one last move and
 * hands the primary role to the remaining touch. UpdateUseMatrix then combines
 * completedTransformation with activeTransformation, clamps the result to the limits and builds
 * useMatrix.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using SlimDX;
using TouchEventEntry = Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Grab gesture that moves, rotates and scales its object from touch input. It exposes settings
    /// under the Behavior, InputMapping, Rotation, Limits and Reset categories, and the resulting
    /// pose under Current.
    /// </summary>
    [MetaData]
    public class GestureTouchGrab
		: GestureObjectTransformable
        , IValueGenerator
    {
        /// <summary>
        /// The settings are registered under BGroup.A | BGroup.Z, the groups ValidateComponent2
        /// tests for copying settings (A) and publishing results (Z). The seven outputs use only
        /// BGroup.z, the group ValidateComponent2 adds to its result when one of them changes.
        /// </summary>
        public GestureTouchGrab(VSite site, string name)
            : base(site, name)
        {
            // Stored as an int and cast back to TickPropertyType in the property getter and in
            // ValidateComponent2.
            _BehaviorTicksAffect = new VInt32(BGroup.A | BGroup.Z, this, (int)TickPropertyType.None);

            // Signed by default, the same value Deserialize falls back to (literal 1) for streams
            // older than version 2.
            _InputMappingWrap = new VInt32(BGroup.A | BGroup.Z, this, (int)WrappingMode.Signed);

            _RotateAroundCenter = new VBoolean(BGroup.A | BGroup.Z, this, false);

            // The limit ranges (±1 on each axis, scaling 0.1 to 10) take effect only once
            // LimitsActive is true, because ValidateComponent2 copies them into the
            // posXMinimum-style fields only in that case.
            _LimitsActive = new VBoolean(BGroup.A | BGroup.Z, this, false);
            _MinX = new VSingle(BGroup.A | BGroup.Z, this, -1);
            _MaxX = new VSingle(BGroup.A | BGroup.Z, this, 1);
            _MinY = new VSingle(BGroup.A | BGroup.Z, this, -1);
            _MaxY = new VSingle(BGroup.A | BGroup.Z, this, 1);
            _MinZ = new VSingle(BGroup.A | BGroup.Z, this, -1);
            _MaxZ = new VSingle(BGroup.A | BGroup.Z, this, 1);
            _DisableRotation = new VBoolean(BGroup.A | BGroup.Z, this, false);
            _MinScaling = new VSingle(BGroup.A | BGroup.Z, this, 0.1f);
            _MaxScaling = new VSingle(BGroup.A | BGroup.Z, this, 10f);
            _ResetX = new VSingle(BGroup.A | BGroup.Z, this, 0);
            _ResetY = new VSingle(BGroup.A | BGroup.Z, this, 0);
            _ResetZ = new VSingle(BGroup.A | BGroup.Z, this, 0);
            _ResetRotationX = new VSingle(BGroup.A | BGroup.Z, this, 0);
            _ResetRotationY = new VSingle(BGroup.A | BGroup.Z, this, 0);
            _ResetRotationZ = new VSingle(BGroup.A | BGroup.Z, this, 0);
            // A reset scale of 1 leaves the size unchanged, matching the identity pose of the
            // Reset position and rotation defaults of 0.
            _ResetScale = new VSingle(BGroup.A | BGroup.Z, this, 1);

            // The outputs start at the identity pose: zero translation, zero angles and scale 1.
            // The chained assignment below marks all seven as Favored.
            _X = new VSingle(BGroup.z, this, 0);
            _Y = new VSingle(BGroup.z, this, 0);
            _Z = new VSingle(BGroup.z, this, 0);
            _RotationX = new VSingle(BGroup.z, this, 0);
            _RotationY = new VSingle(BGroup.z, this, 0);
            _RotationZ = new VSingle(BGroup.z, this, 0);
            _Scaling = new VSingle(BGroup.z, this, 1);
            _X.Favored =
            _Y.Favored =
            _Z.Favored =
            _RotationX.Favored =
            _RotationY.Favored =
            _RotationZ.Favored =
            _Scaling.Favored = true;
        }

        /// <summary>
        /// Any int held in _BehaviorTicksAffect is cast straight to the enum, without a range
        /// check.
        /// </summary>
        [VCategory("Behavior"), DefaultValue(TickPropertyType.None)]
        public TickPropertyType BehaviorTicksAffect
        {
            get { return (TickPropertyType)_BehaviorTicksAffect.Value; }
            set { _BehaviorTicksAffect.SetValue((int)value); }
        }

        /// <summary>
        /// Chooses how ValidateComponent2 reports Euler angles: with Unsigned, negative angles are
        /// shifted up by 360, and with Signed they stay as extracted.
        /// </summary>
        [VCategory("InputMapping"), DefaultValue(WrappingMode.Signed)]
        public WrappingMode InputMappingWrap
        {
            get { return (WrappingMode)_InputMappingWrap.Value; }
            set { _InputMappingWrap.SetValue((int)value); }
        }

		/// <summary>
		/// Read into rotateAroundCenter during the BGroup.A pass. When false, UpdateUseMatrix
		/// shifts the translation so that a rotation pivots around the controller point held in
		/// TransfOffset, rather than around the object origin.
		/// </summary>
		[VCategory ("Rotation"), DefaultValue (false)]
		public bool RotateAroundCenter
		{
			get { return _RotateAroundCenter.Value; }
			set { _RotateAroundCenter.SetValue (value); }
		}

        /// <summary>
        /// Master switch for every Min, Max and DisableRotation setting below; with it off,
        /// UpdateUseMatrix clamps nothing.
        /// </summary>
        [VCategory("Limits"), Sort(0, 0), DefaultValue(false)]
        public bool LimitsActive
        {
            get { return _LimitsActive.Value; }
            set { _LimitsActive.SetValue(value); }
        }

        /// <summary>
        /// Used only when LimitsActive is true. Min and Max are not checked against each other: if
        /// MinX is 2 and MaxX is 1, Math.Max(2, Math.Min(1, v)) returns 2 for every v.
        /// </summary>
        [VCategory("Limits"), Sort(1, 0), DefaultValue(-1.0f)]
        public float MinX
        {
            get { return _MinX.Value; }
            set { _MinX.SetValue(value); }
        }

        [VCategory("Limits"), Sort(2, 0), DefaultValue(1.0f)]
        public float MaxX
        {
            get { return _MaxX.Value; }
            set { _MaxX.SetValue(value); }
        }

        [VCategory("Limits"), Sort(3, 0), DefaultValue(-1.0f)]
        public float MinY
        {
            get { return _MinY.Value; }
            set { _MinY.SetValue(value); }
        }

        [VCategory("Limits"), Sort(4, 0), DefaultValue(1.0f)]
        public float MaxY
        {
            get { return _MaxY.Value; }
            set { _MaxY.SetValue(value); }
        }

        [VCategory("Limits"), Sort(5, 0), DefaultValue(-1.0f)]
        public float MinZ
        {
            get { return _MinZ.Value; }
            set { _MinZ.SetValue(value); }
        }

        [VCategory("Limits"), Sort(6, 0), DefaultValue(1.0f)]
        public float MaxZ
        {
            get { return _MaxZ.Value; }
            set { _MaxZ.SetValue(value); }
        }
        /// <summary>
        /// Honoured only together with LimitsActive, because ValidateComponent2 resets
        /// rotationDisabled to false before it reads this value inside the limits branch.
        /// </summary>
        [VCategory("Limits"), Sort(7,0),DefaultValue(false)]
        public bool DisableRotation
        {
            get { return _DisableRotation.Value; }
            set { _DisableRotation.SetValue(value); }
        }
        /// <summary>
        /// Clamps the product of the completed and active scale in UpdateUseMatrix, not the scale
        /// of a single pinch.
        /// </summary>
        [VCategory("Limits"), Sort(8,0),DefaultValue(0.1f)]
        public float MinScaling
        {
            get { return _MinScaling.Value; }
            set { _MinScaling.SetValue(value); }
        }
        [VCategory("Limits"), Sort(9,0),DefaultValue(10.0f)]
        public float MaxScaling
        {
            get { return _MaxScaling.Value; }
            set { _MaxScaling.SetValue(value); }
        }

        /// <summary>
        /// Copied into posXReset. A change while a reset animation is running sets
        /// startResetAnimation in ValidateComponent2.
        /// </summary>
        [VCategory("Reset"), Sort(5, 0), DefaultValue(0.0f)]
        public float ResetX
        {
            get { return _ResetX.Value; }
            set { _ResetX.SetValue(value); }
        }

        [VCategory("Reset"), Sort(6, 0), DefaultValue(0.0f)]
        public float ResetY
        {
            get { return _ResetY.Value; }
            set { _ResetY.SetValue(value); }
        }

        [VCategory("Reset"), Sort(7, 0), DefaultValue(0.0f)]
        public float ResetZ
        {
            get { return _ResetZ.Value; }
            set { _ResetZ.SetValue(value); }
        }

        /// <summary>
        /// Given in degrees. ValidateComponent2 converts the three reset angles with yaw taken from
        /// Y, pitch from X and roll from Z.
        /// </summary>
        [VCategory("Reset"), Sort(8, 0), DefaultValue(0.0f)]
        public float ResetRotationX
        {
            get { return _ResetRotationX.Value; }
            set { _ResetRotationX.SetValue(value); }
        }

        [VCategory("Reset"), Sort(9, 0), DefaultValue(0.0f)]
        public float ResetRotationY
        {
            get { return _ResetRotationY.Value; }
            set { _ResetRotationY.SetValue(value); }
        }

        [VCategory("Reset"), Sort(10, 0), DefaultValue(0.0f)]
        public float ResetRotationZ
        {
            get { return _ResetRotationZ.Value; }
            set { _ResetRotationZ.SetValue(value); }
        }

        [VCategory("Reset"), Sort(11, 0), DefaultValue(1f)]
        public float ResetScale
        {
            get { return _ResetScale.Value; }
            set { _ResetScale.SetValue(value); }
        }

        /// <summary>
        /// Overwritten with TranslationFinalX every time ValidateComponent2 validates BGroup.Z, so
        /// a value written here from outside lasts only until that pass.
        /// </summary>
        [VCategory("Current"), Sort(1, 0), DefaultValue(0.0f), VBindable(VBindableSupport.Source)]
        public float X
        {
            get { return _X.Value; }
            set { _X.SetValue(value); }
        }

        [VCategory("Current"), Sort(2, 0), DefaultValue(0.0f), VBindable(VBindableSupport.Source)]
        public float Y
        {
            get { return _Y.Value; }
            set { _Y.SetValue(value); }
        }

        [VCategory("Current"), Sort(3, 0), DefaultValue(0.0f), VBindable(VBindableSupport.Source)]
        public float Z
        {
            get { return _Z.Value; }
            set { _Z.SetValue(value); }
        }

        /// <summary>
        /// Degrees extracted from RotationFinalQ in ZXY order. Reported as 0 when rotation is
        /// disabled, and shifted into 0 to 360 when InputMappingWrap is Unsigned.
        /// </summary>
        [VCategory("Current"), Sort(4, 0), DefaultValue(0.0f), VBindable(VBindableSupport.Source)]
        public float RotationX
        {
            get { return _RotationX.Value; }
            set { _RotationX.SetValue(value); }
        }

        [VCategory("Current"), Sort(5, 0), DefaultValue(0.0f), VBindable(VBindableSupport.Source)]
        public float RotationY
        {
            get { return _RotationY.Value; }
            set { _RotationY.SetValue(value); }
        }

        [VCategory("Current"), Sort(6, 0), DefaultValue(0.0f), VBindable(VBindableSupport.Source)]
        public float RotationZ
        {
            get { return _RotationZ.Value; }
            set { _RotationZ.SetValue(value); }
        }

        /// <summary>
        /// Written from ScaleFinalAll in the BGroup.Z pass of ValidateComponent2.
        /// </summary>
        [VCategory("Current"), Sort(7, 0), DefaultValue(1f), VBindable(VBindableSupport.Source)]
        public float Scaling
        {
            get { return _Scaling.Value; }
            set { _Scaling.SetValue(value); }
        }
		
		/// <summary>
		/// Both hold degrees of the vector from the secondary touch to the primary touch during a
		/// two-touch 2D gesture. RotationCurrentZ is passed back to MapLocalPointToRadialMapping as
		/// the previous angle on each move.
		/// </summary>
		private float RotationStartZ { get; set; }
		private float RotationCurrentZ { get; set; }

        /// <summary>
        /// True while a primary touch is bound. The secondary touch alone does not count.
        /// </summary>
        public override bool IsGestureActive
        {
            get { return PrimaryActiveTouch != null; }
        }

        /// <summary>
        /// The numeric values are persisted through _InputMappingWrap, and Deserialize uses the
        /// literal 1 for Signed, so renumbering would change the meaning of stored data.
        /// </summary>
        public enum WrappingMode
        {
            Unsigned = 0, Signed = 1
        }

        #region Members
		/// <summary>
		/// Copy of DisableRotation, valid only while limits are active. It is read by
		/// ValidateComponent2, UpdateUseMatrix and ABS.TouchHasMoved for 2D touches.
		/// </summary>
		private bool rotationDisabled;
        /// <summary>
        /// Copy of RotateAroundCenter, refreshed in each BGroup.A pass of ValidateComponent2.
        /// </summary>
        protected bool rotateAroundCenter;
        /// <summary>
        /// Total pan of the two-touch centre in touch coordinates, built up in TouchHasEnded. It is
        /// subtracted from primary touch X and Y before off-axis mapping, and OnGestureReset sets
        /// it back to zero.
        /// </summary>
        private Vector2 objOriginOff = Vector2.Zero;

        /// <summary>
        /// Deserialize replaces these containers with the objects it reads, so each one has to be
        /// read back in the order Serialize writes it.
        /// </summary>
        protected VInt32 _BehaviorTicksAffect;
        protected VInt32 _InputMappingWrap;
		protected VBoolean _RotateAroundCenter;
        protected VBoolean _LimitsActive;
        protected VSingle _MinX;
        protected VSingle _MaxX;
        protected VSingle _MinY;
        protected VSingle _MaxY;
        protected VSingle _MinZ;
        protected VSingle _MaxZ;
        protected VBoolean _DisableRotation;
        protected VSingle _MinScaling;
        protected VSingle _MaxScaling;
        protected VSingle _ResetX;
        protected VSingle _ResetY;
        protected VSingle _ResetZ;
        protected VSingle _ResetRotationX;
        protected VSingle _ResetRotationY;
        protected VSingle _ResetRotationZ;
        protected VSingle _ResetScale;
        protected VSingle _X;
        protected VSingle _Y;
        protected VSingle _Z;
        protected VSingle _RotationX;
        protected VSingle _RotationY;
        protected VSingle _RotationZ;
        protected VSingle _Scaling;

        #endregion

        #region Methods

        /// <summary>
        /// Writes layout version 3: the base data, then the version 1 fields in a fixed order, then
        /// _InputMappingWrap (added in version 2) and _RotateAroundCenter (added in version 3). A
        /// new field needs a higher version number here, an append at the end and a matching
        /// guarded read in Deserialize.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

			serializer.WriteVersion(3);

            serializer.Write(_BehaviorTicksAffect);
            serializer.Write(_LimitsActive);
            serializer.Write(_MinX);
            serializer.Write(_MaxX);
            serializer.Write(_MinY);
            serializer.Write(_MaxY);
            serializer.Write(_MinZ);
            serializer.Write(_MaxZ);
            serializer.Write(_DisableRotation);
            serializer.Write(_MinScaling);
            serializer.Write(_MaxScaling);
            serializer.Write(_ResetX);
            serializer.Write(_ResetY);
            serializer.Write(_ResetZ);
            serializer.Write(_ResetRotationX);
            serializer.Write(_ResetRotationY);
            serializer.Write(_ResetRotationZ);
            serializer.Write(_ResetScale);
            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Z);
            serializer.Write(_RotationX);
            serializer.Write(_RotationY);
            serializer.Write(_RotationZ);
            serializer.Write(_Scaling);
			
            // Must stay after _Scaling, because Deserialize reads it only for version 2 and above,
            // after the version 1 block.
            serializer.Write(_InputMappingWrap);
			serializer.Write(_RotateAroundCenter);
        }

        /// <summary>
        /// Reads objects positionally and casts each to its expected V type, so a stream whose
        /// order differs from Serialize fails with an InvalidCastException or assigns values to the
        /// wrong fields.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // version is the layout number stored in the stream and decides which appended fields
            // follow _Scaling.
            var version = deserializer.ReadVersion(3);

            _BehaviorTicksAffect = (VInt32)deserializer.ReadObject();
            _LimitsActive = (VBoolean)deserializer.ReadObject();
            _MinX = (VSingle)deserializer.ReadObject();
            _MaxX = (VSingle)deserializer.ReadObject();
            _MinY = (VSingle)deserializer.ReadObject();
            _MaxY = (VSingle)deserializer.ReadObject();
            _MinZ = (VSingle)deserializer.ReadObject();
            _MaxZ = (VSingle)deserializer.ReadObject();
            _DisableRotation = (VBoolean)deserializer.ReadObject();
            _MinScaling = (VSingle)deserializer.ReadObject();
            _MaxScaling = (VSingle)deserializer.ReadObject();
            _ResetX = (VSingle)deserializer.ReadObject();
            _ResetY = (VSingle)deserializer.ReadObject();
            _ResetZ = (VSingle)deserializer.ReadObject();
            _ResetRotationX = (VSingle)deserializer.ReadObject();
            _ResetRotationY = (VSingle)deserializer.ReadObject();
            _ResetRotationZ = (VSingle)deserializer.ReadObject();
            _ResetScale = (VSingle)deserializer.ReadObject();
            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
            _Z = (VSingle)deserializer.ReadObject();
            _RotationX = (VSingle)deserializer.ReadObject();
            _RotationY = (VSingle)deserializer.ReadObject();
            _RotationZ = (VSingle)deserializer.ReadObject();
            _Scaling = (VSingle)deserializer.ReadObject();
            
            // Version 1 streams end after _Scaling, so the later fields are created with defaults
            // instead of being read.
            if (version >= 2)
			{
				_InputMappingWrap = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_InputMappingWrap = new VInt32(BGroup.A | BGroup.Z, this, 1); // Signed for backwards-compatibility.
			}
			
			if (version >= 3)
			{
				_RotateAroundCenter = (VBoolean)deserializer.ReadObject();
			}
			else
			{
				// Same default as the constructor, so old data loads with center rotation turned
				// off.
				_RotateAroundCenter = new VBoolean(BGroup.A | BGroup.Z, this, false);
			}
        }

        /// <summary>
        /// Rebuilds the active transformation from the stored outputs X, Y, RotationZ and Scaling,
        /// then calls FlushTransformation. Z, RotationX and RotationY are not fed back and stay at
        /// the identity values set first.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Clearing first means any component not assigned below starts at identity, not at
            // whatever the object held before deserializing.
            this.activeTransformation.SetToIdentity();

            this.activeTransformation.XPos = this._X.Value;
            this.activeTransformation.YPos = this._Y.Value;
            this.activeTransformation.ZRot = this._RotationZ.Value;
            this.activeTransformation.ScaleAll = this._Scaling.Value;
            FlushTransformation();
        }

        /// <summary>
        /// Two passes share this method. BGroup.A copies settings into inherited working fields
        /// before the base pass, and BGroup.Z publishes the base's final pose into the output
        /// values after it, adding BGroup.z whenever an output changes.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
			// The settings pass. Everything the touch code and UpdateUseMatrix read (tickProperty,
			// useLimits, rotationDisabled, rotateAroundCenter, the ranges and the reset pose) is
			// refreshed here.
			if ((groups & BGroup.A) != 0)
			{
                this.tickProperty = (TickPropertyType)this._BehaviorTicksAffect.Value;

                this.useLimits = this._LimitsActive.Value;
                // Cleared on every pass, so turning LimitsActive off also turns rotation back on,
                // even if DisableRotation is still true.
                this.rotationDisabled = false;

				this.rotateAroundCenter = this.RotateAroundCenter;

                // With limits off, the posXMinimum-style fields keep their old values. That is
                // harmless because UpdateUseMatrix checks useLimits before reading them.
                if(this.useLimits)
                {
                    posXMinimum = _MinX.Value;
                    posXMaximum = _MaxX.Value;
                    posYMinimum = _MinY.Value;
                    posYMaximum = _MaxY.Value;
                    posZMinimum = _MinZ.Value;
                    posZMaximum = _MaxZ.Value;
                    scaleAllMinimum = _MinScaling.Value;
                    scaleAllMaximum = _MaxScaling.Value;
                    rotationDisabled = _DisableRotation.Value;
                }

                // qCurrent is built from the new reset angles, so rotQReset below always matches
                // the current ResetRotation values.
                Quaternion qCurrent = Quaternion.RotationYawPitchRoll(_ResetRotationY.Value * (float)(System.Math.PI / 180.0d),
                                                                      _ResetRotationX.Value * (float)(System.Math.PI / 180.0d),
                                                                      _ResetRotationZ.Value * (float)(System.Math.PI / 180.0d));

                // The comparison must come before the assignments below, which overwrite the
                // stored reset values. For example, if ResetX changes from 0 to 2 while a reset
                // animation runs, posXReset still holds 0, the test is true and
                // startResetAnimation is set.
                if (isResetAnimationActive)
                {
                    if (this.posXReset != _ResetX.Value ||
                        this.posYReset != _ResetY.Value ||
                        this.posZReset != _ResetZ.Value ||
                        this.rotXReset != _ResetRotationX.Value ||
                        this.rotYReset != _ResetRotationY.Value ||
                        this.rotZReset != _ResetRotationZ.Value ||
                        this.rotQReset != qCurrent ||
                        this.scaleAllReset != _ResetScale.Value)
                    {
                        startResetAnimation = true;
                    }
                }

                // Reset values are stored both as Euler degrees and as the quaternion rotQReset
                // built from them, so both forms always describe the same pose.
                this.posXReset = _ResetX.Value;
                this.posYReset = _ResetY.Value;
                this.posZReset = _ResetZ.Value;

                this.rotXReset = _ResetRotationX.Value;
                this.rotYReset = _ResetRotationY.Value;
                this.rotZReset = _ResetRotationZ.Value;
                this.rotQReset = qCurrent;

                this.scaleAllReset = _ResetScale.Value;
			}

			// The base pass runs after the settings above are in place, and the groups it returns
			// decide whether the output pass below runs.
			groups = base.ValidateComponent2(renderer, device, groups);
            // The output pass. A true result from SetValue adds BGroup.z to the returned groups.
            if ((groups & BGroup.Z) != 0)
            {
                if (_X.SetValue(TranslationFinalX))
                    groups |= BGroup.z;

                if (_Y.SetValue(TranslationFinalY))
                    groups |= BGroup.z;

                if (_Z.SetValue(TranslationFinalZ))
                    groups |= BGroup.z;
					
				// These start at 0 so that, with rotation disabled, all three angle outputs report
				// 0 instead of the extracted values.
				float rotXDeg = 0f;
				float rotYDeg = 0f;
				float rotZDeg = 0f;
				
				if (!rotationDisabled)
				{
					bool gimbalLock;
                    // Get euler angles based on our final quaternion.
                    MatrixDecomposition.ExtractEulerAngles(Matrix.RotationQuaternion(RotationFinalQ), Axis.AxisRotationOrder.ZXY, out rotXDeg, out rotYDeg, out rotZDeg, out gimbalLock);
					
					// Example: an extracted roll of -30 degrees becomes 330. Values of 0 or above
					// are left unchanged.
					if (_InputMappingWrap.Value == (int)WrappingMode.Unsigned)
					{
						// Assure unsigned rotation values.
						if (rotXDeg < 0f) rotXDeg = 360f + rotXDeg;
						if (rotYDeg < 0f) rotYDeg = 360f + rotYDeg;
						if (rotZDeg < 0f) rotZDeg = 360f + rotZDeg;
					}
				}
									
				if (_RotationX.SetValue(rotXDeg))
					groups |= BGroup.z;

				if (_RotationY.SetValue(rotYDeg))
					groups |= BGroup.z;

				if (_RotationZ.SetValue(rotZDeg))
					groups |= BGroup.z;

				// Scale is published last, in the same way as the angles, with no wrap or clamp
				// applied here.
				if (_Scaling.SetValue(ScaleFinalAll))
					groups |= BGroup.z;
            }
            // The result may include BGroup.z on top of whatever the base pass returned.
            return groups;
        }

		/// <summary>
		/// Clears the touch bindings and stored touch positions and sets the pan offset back to
		/// zero after the base reset. The private rotation and centre fields of the ABS node are
		/// not touched here.
		/// </summary>
		protected override void OnGestureReset()
		{
			// initialize all members on reset
			base.OnGestureReset();

            // The chained assignment sets start and current to the origin in one step, so a later
            // delta computed from them starts at zero.
            PrimaryTouchLocalPositionCurrent = PrimaryTouchLocalPositionStart = new Vector3(0, 0, 0);
            SecondaryTouchLocalPositionCurrent = SecondaryTouchLocalPositionStart = new Vector3(0, 0, 0);
            PrimaryActiveTouch = SecondaryActiveTouch = null;
            objOriginOff = Vector2.Zero;
		}

        /// <summary>
        /// Builds useMatrix from completed plus active translation, completed times active scale
        /// and completed times active rotation, clamped when limits are on. Example: completed XPos
        /// 0.4 plus active XPos 0.3 gives 0.7, which MaxX 0.5 clamps to 0.5. It also clears
        /// MatrixRequiresUpdate, which TouchHasMoved sets.
        /// </summary>
        protected override void UpdateUseMatrix()
        {
            bool hasTranslation = true;
            bool hasRotation = true;
            bool hasScaling = true;
            float transX = this.completedTransformation.XPos + this.activeTransformation.XPos;
            float transY = this.completedTransformation.YPos + this.activeTransformation.YPos;
            float transZ = this.completedTransformation.ZPos + this.activeTransformation.ZPos;
            float scaling = this.completedTransformation.ScaleAll * this.activeTransformation.ScaleAll;
            // The completed rotation is on the left and the active rotation of the current grab on
            // the right.
            Quaternion rotationQ = this.completedTransformation.QRot * this.activeTransformation.QRot;

            if (useLimits)
            {
                transX = Math.Max(posXMinimum, Math.Min(posXMaximum, transX));
                transY = Math.Max(posYMinimum, Math.Min(posYMaximum, transY));
                transZ = Math.Max(posZMinimum, Math.Min(posZMaximum, transZ));
                scaling = Math.Max(scaleAllMinimum, Math.Min(scaleAllMaximum, scaling));
                // Disabling rotation discards the completed and the active rotation together, but
                // only while limits are active.
                if (rotationDisabled)
                {
                    rotationQ = Quaternion.Identity;
                }
            }

            // The comparisons are exact, so a translation of 1e-7 still counts as present.
            if (transX == 0f && transY == 0f && transZ == 0f)
            {
                hasTranslation = false;
            }

            // hasRotation stays true when the combined rotation is identity but the active part is
            // not, for example when the active rotation exactly cancels the completed one, so the
            // pivot correction below can still run.
            if (rotationQ.IsIdentity && this.activeTransformation.QRot == Quaternion.Identity)
            {
                hasRotation = false;
            }

            if (scaling == 1f)
            {
                hasScaling = false;
            }

            // The pure identity case: nothing is built and MatrixRequiresUpdate is cleared here
            // too.
            if (!hasTranslation && !hasRotation && !hasScaling)
            {
                this.useMatrix = Matrix.Identity;
                this.useMatrixIsIdentity = true;
                MatrixRequiresUpdate = false;
            }
            else
            {
                this.useMatrixIsIdentity = false;
                // When only one component is present, the matching single-purpose SlimDX builder
                // is used. Otherwise the full Transformation below applies scale, then rotation,
                // then translation, all about the origin.
                if (!hasRotation && !hasScaling)
                {
                    this.useMatrix = Matrix.Translation(transX, transY, transZ);
                }
                else if (!hasTranslation && !hasScaling)
                {
                    this.useMatrix = Matrix.RotationQuaternion(rotationQ);
                }
                else if (!hasTranslation && !hasRotation)
                {
                    this.useMatrix = Matrix.Scaling(scaling, scaling, scaling);
                }
                else
                {
                    this.useMatrix = Matrix.Transformation(Vector3.Zero,
                                                            Quaternion.Identity,
                                                            new Vector3(scaling, scaling, scaling),
                                                            Vector3.Zero,
                                                            rotationQ,
                                                            new Vector3(transX, transY, transZ));
                }

                // The pivot correction runs only with a rotation, without rotate-around-center,
                // and with a non-zero TransfOffset, which in this file only R3D primary moves set.
                // It turns the object-minus-controller offset by the active rotation and adds the
                // change, so the object swings around the controller. Example: offset (1,0,0)
                // turned 90 degrees about Z gives (0,1,0), and the added translation is (-1,1,0).
                if (hasRotation && !this.rotateAroundCenter && this.activeTransformation.TransfOffset != Vector3.Zero)
                {
                    var vectorFromObjCenterToCtrlWithNoRotation = this.activeTransformation.TransfOffset;
                    var ctrlOffsetWithRotation = Vector3.Transform(vectorFromObjCenterToCtrlWithNoRotation, this.activeTransformation.QRot);
                    // The transform result is rebuilt as a Vector3 from its X, Y and Z.
                    var vectorFromObjCenterToCtrlWithRotation = new Vector3(ctrlOffsetWithRotation.X, ctrlOffsetWithRotation.Y, ctrlOffsetWithRotation.Z);

                    var vectorTranslationToCounterObjCenterOffset = vectorFromObjCenterToCtrlWithRotation - vectorFromObjCenterToCtrlWithNoRotation;

                    var xPosRot = vectorTranslationToCounterObjCenterOffset.X;
                    var yPosRot = vectorTranslationToCounterObjCenterOffset.Y;
                    var zPosRot = vectorTranslationToCounterObjCenterOffset.Z;

                    // The correction is shortened so that the corrected position stays in range.
                    // Example: transX 0.4, xPosRot 0.3 and MaxX 0.5 give x = 0.5, so xPosRot
                    // becomes 0.3 - (0.7 - 0.5) = 0.1, and 0.4 + 0.1 lands on the limit.
                    if (useLimits)
                    {
                        float x = Math.Max(posXMinimum, Math.Min(posXMaximum, xPosRot + transX));
                        float y = Math.Max(posYMinimum, Math.Min(posYMaximum, yPosRot + transY));
                        float z = Math.Max(posZMinimum, Math.Min(posZMaximum, zPosRot + transZ));

                        xPosRot -= (xPosRot + transX - x);
                        yPosRot -= (yPosRot + transY - y);
                        zPosRot -= (zPosRot + transZ - z);
                    }

                    // The correction is stored on activeTransformation and added to M41 to M43,
                    // the translation row of the SlimDX matrix.
                    this.activeTransformation.XPosRot = xPosRot;
                    this.activeTransformation.YPosRot = yPosRot;
                    this.activeTransformation.ZPosRot = zPosRot;

                    this.useMatrix.M41 += this.activeTransformation.XPosRot;
                    this.useMatrix.M42 += this.activeTransformation.YPosRot;
                    this.useMatrix.M43 += this.activeTransformation.ZPosRot;
                }
                MatrixRequiresUpdate = false;
            }

            // Runs after either branch: when behaviour motion applies, the cached bounding box
            // flag is cleared and the abs nodes are invalidated for the gesture group and their
            // reverse nodes.
            if (CachedBehaviorMotionApplied)
            {
                this.haveBB = false;
                if (this.absNodes != null)
                {
                    this.absNodes.Invalidate(AbsGroup.Gesture);
                    this.absNodes.InvalidateRevNodes();
                }
            }
        }
        #endregion

        #region Touch Handling
        /// <summary>
        /// Returns the nested ABS, so that touch events for this gesture go through the handlers
        /// below.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Hides the base nested ABS and holds the per-gesture touch state: last event entries,
        /// accumulated and reference rotations, the controller offset and the two-touch centres.
        /// </summary>
        new class ABS
            : GestureObjectTransformable.ABS
        {
            /// <summary>
            /// Compared with the W of a unit difference quaternion, which equals cos(angle/2). A W
            /// of 0.9999 is an angle of about 1.6 degrees, so a smaller W means more rotation than
            /// that.
            /// </summary>
            private const float QRTHRESHOLD = 0.9999f; // compare results of quaternion dot product
            private const float D2R = (float)(Math.PI / 180.0d); // factor to convert from degree to radian

            /// <summary>
            /// Typed reference to the owning gesture, used to reach its private fields such as
            /// objOriginOff and rotationDisabled.
            /// </summary>
            private GestureTouchGrab gestureNode;
            /// <summary>
            /// Set only around the TouchHasMoved call in TouchHasEnded, so that final move skips
            /// the threshold and start block but still writes deltas when processing is already on.
            /// </summary>
            private bool bIsTouchEnding;

            /// <summary>
            /// The last entries seen in TouchHasMoved for each role. secondaryTEEntry is what
            /// TouchHasEnded promotes when the primary ends, and the R3D path checks it with
            /// IsEmpty first.
            /// </summary>
            private TouchEventEntry primaryTEEntry, secondaryTEEntry;

            /// <summary>
            /// Reference orientation for the rotation part of the drag threshold, assigned when an
            /// R3D primary touch begins.
            /// </summary>
            private Quaternion qRotStart = Quaternion.Identity;
            /// <summary>
            /// qRot is the rotation gathered since processing started or its last reset. lastQRot
            /// is the previous absolute orientation, so each move adds Invert(lastQRot) * current
            /// to qRot.
            /// </summary>
            private Quaternion qRot = Quaternion.Identity;
            private Quaternion lastQRot = Quaternion.Identity;
            /// <summary>
            /// Object position minus R3D controller position at grab time, handed to
            /// UpdateUseMatrix through TransfOffset for the pivot correction.
            /// </summary>
            private Vector3 ctrlObjDist = Vector3.Zero;

            /// <summary>
            /// Distance between two R3D controllers when the second one grabs. Zero logs an error,
            /// and TouchHasMoved then leaves scaling at 1.
            /// </summary>
            private float initCtrlDist;

            /// <summary>
            /// Midpoint of the last primary and secondary 2D entries. A value of Vector2.Zero for
            /// the last centre means it is not yet set, and TouchHasMoved then sets it to the first
            /// centre.
            /// </summary>
            private Vector2 dualTouchCenter = Vector2.Zero;
            private Vector2 lastDualTouchCenter = Vector2.Zero;

            public ABS(GestureTouchGrab gesture)
                : base(gesture)
            {
                this.gestureNode = gesture;
            }

            /// <summary>
            /// Only the two bound slots count. A third touch on the node is not bound.
            /// </summary>
            public override bool HasBoundTouch(Touch touch)
            {
                return touch == gestureNode.PrimaryActiveTouch || touch == gestureNode.SecondaryActiveTouch;
            }

            /// <summary>
            /// Clears both slots before the base release, which leaves IsGestureActive false.
            /// </summary>
            public override void ReleaseAllTouches()
            {
                gestureNode.PrimaryActiveTouch = null;
                gestureNode.SecondaryActiveTouch = null;
                base.ReleaseAllTouches();
            }

            /// <summary>
            /// Touches outside GroupFilter are refused. Once a primary is bound, only touches of
            /// the same type are accepted, so 2D and R3D input never mix within one grab.
            /// </summary>
            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                if ((gestureNode.GroupFilter & touchGroup) == 0)
                    return false;

                if (gestureNode.PrimaryActiveTouch != null && type != gestureNode.PrimaryActiveTouch.Type)
                    return false;

                return true;
            }

            /// <summary>
            /// Binds the first touch as primary and the second as secondary. A third or later touch
            /// only reaches the base call at the end.
            /// </summary>
            protected override void TouchHasBegun(VRenderer renderer, TouchEventEntry teEntry)
            {
                // When a touch is not allowed during a reset, the event is dropped without the
                // base call either.
                if (!gestureNode.IsTouchWhileResetAllowed())
                    return;

                // The first touch of a new grab calls FlushTransformation before anything is
                // recorded.
                if (gestureNode.PrimaryActiveTouch == null && gestureNode.SecondaryActiveTouch == null)
                    gestureNode.FlushTransformation();

                if (gestureNode.PrimaryActiveTouch == null)
                {
                    // save primary touch
                    gestureNode.PrimaryActiveTouch = teEntry.Touch;

                    UpdateLocalPlaneOffsets(teEntry.WorldPosition);

                    if (teEntry.Type != Touch.TouchType.R3D)
                    {
                        // The 2D primary sets MappingScaleFactor to 3, which TouchHasMoved and
                        // TouchHasEnded pass to MapTouchToOffAxisMapping.
                        gestureNode.MappingScaleFactor = 3f;
                        gestureNode.SetPrimaryTouchLocalPositionStart(teEntry);
                        gestureNode.SetPrimaryTouchLocalPositionCurrent(teEntry);
                    }
                    else
                    {
                        var mtPrimary = teEntry.TouchMatrix;
                        // For R3D the position comes from the translation row (M41 to M43) of the
                        // controller matrix, and start equals current, so the first delta is zero.
                        gestureNode.PrimaryTouchLocalPositionStart = new Vector3(mtPrimary.M41, mtPrimary.M42, mtPrimary.M43);
                        gestureNode.PrimaryTouchLocalPositionCurrent = gestureNode.PrimaryTouchLocalPositionStart;
                        // The rotation part of the controller matrix is stored as both the last
                        // and the start orientation, so the first move delta and the threshold
                        // difference both start at identity.
                        lastQRot = PolarDecomposition.Decompose(mtPrimary);
                        qRotStart = lastQRot;

                        // ctrlObjDist is taken from the absolute world matrix of the node minus
                        // the controller position, for the pivot correction.
                        var absGestureNode = RetrieveAbsoluteWorldMatrix(false);
                        ctrlObjDist = new Vector3(absGestureNode.M41 - mtPrimary.M41, 
                                                  absGestureNode.M42 - mtPrimary.M42, 
                                                  absGestureNode.M43 - mtPrimary.M43);
                    }
                }
                else if (gestureNode.SecondaryActiveTouch == null)
                {
                    gestureNode.SecondaryActiveTouch = teEntry.Touch;

                    // When a second 2D touch arrives, FlushTransformation is called and both
                    // touches are re-mapped onto the local XY plane with start equal to current,
                    // so translation starts at 0 and the pinch ratio starts at 1.
                    if (teEntry.Type != Touch.TouchType.R3D)
                    {
                        // get scaling
                        gestureNode.FlushTransformation();
                        // re-store touch positions
                        Vector3 posPrim;
                        MapTouchToLocalPlane(renderer.Device,
                                                gestureNode.PrimaryTouchLocalPositionCurrent.X,
                                                gestureNode.PrimaryTouchLocalPositionCurrent.Y,
                                                GestureBase.ABS.MappingPlane.XY,
                                                out posPrim);
                        gestureNode.PrimaryTouchLocalPositionStart =
                            gestureNode.PrimaryTouchLocalPositionCurrent = posPrim;
                        Vector3 posSec;
                        MapTouchToLocalPlane(renderer.Device,
                                                teEntry,
                                                GestureBase.ABS.MappingPlane.XY,
                                                out posSec);
                        gestureNode.SecondaryTouchLocalPositionStart =
                            gestureNode.SecondaryTouchLocalPositionCurrent = posSec;

                        // set focus vector
                        float angle;
                        // The starting angle of the primary-minus-secondary vector is measured
                        // with 0 as the previous angle. It seeds RotationStartZ, RotationCurrentZ
                        // and a pure roll lastQRot, so the next move adds only the change in
                        // angle.
                        MapLocalPointToRadialMapping(gestureNode.PrimaryTouchLocalPositionCurrent.X - gestureNode.SecondaryTouchLocalPositionCurrent.X,
                                                     gestureNode.PrimaryTouchLocalPositionCurrent.Y - gestureNode.SecondaryTouchLocalPositionCurrent.Y,
                                                     0.0f,
                                                     out angle);
                        gestureNode.RotationStartZ = gestureNode.RotationCurrentZ = angle;
                        lastQRot = Quaternion.RotationYawPitchRoll(0.0f,
                                                                   0.0f,
                                                                   angle * D2R);
                        // The accumulated rotation and both centres are cleared, so objOriginOff
                        // later gains only the pan made during this two-touch phase.
                        qRot = Quaternion.Identity;
                        dualTouchCenter = Vector2.Zero;
                        lastDualTouchCenter = Vector2.Zero;
                    }
                    else
                    {
                        // The second R3D controller calls FlushScaling only. The primary keeps
                        // driving translation and rotation from its own start.
                        gestureNode.FlushScaling();

                        var mtSecondary = teEntry.TouchMatrix;

                        gestureNode.SecondaryTouchLocalPositionStart = new Vector3(mtSecondary.M41, mtSecondary.M42, mtSecondary.M43);
                        gestureNode.SecondaryTouchLocalPositionCurrent = gestureNode.SecondaryTouchLocalPositionStart;
                        // Reference distance for R3D scaling. Two controllers at the same point
                        // give 0, which logs SR.E20603 and makes TouchHasMoved skip the scaling
                        // division.
                        initCtrlDist = Vector3.Distance(gestureNode.PrimaryTouchLocalPositionCurrent, gestureNode.SecondaryTouchLocalPositionCurrent);
                        if (initCtrlDist == 0.0f)
                            VLog.Error(gestureNode, SR.E20603, VPopup.Never);
                    }
                }
                // The base handler runs for bound touches too, after this node's state is set up.
                base.TouchHasBegun(renderer, teEntry);
            }

            /// <summary>
            /// Computes translation, rotation and scaling deltas for the bound touch, decides once
            /// per grab whether the movement threshold is crossed, and then writes the deltas into
            /// activeTransformation. Touches not bound here go to the base handler only.
            /// </summary>
            protected override void TouchHasMoved(VRenderer renderer, TouchEventEntry teEntry)
            {
                Touch touch = teEntry.Touch;

                if (touch != gestureNode.PrimaryActiveTouch && touch != gestureNode.SecondaryActiveTouch)
                {
                    base.TouchHasMoved(renderer, teEntry);
                    return;
                }

                // Neutral defaults: a branch that does not set a component leaves it with no
                // effect.
                float transX = 0.0f, transY = 0.0f, transZ = 0.0f;
                float scalingAll = 1.0f;

                // Single 2D touch: the drag becomes yaw and pitch through off-axis mapping and
                // sets no translation, so one finger rotates the object rather than moving it.
                if (touch == gestureNode.PrimaryActiveTouch && gestureNode.SecondaryActiveTouch == null)
                {
                    if (teEntry.Type != Touch.TouchType.R3D)
                    {
                        var xCent = teEntry.X - gestureNode.objOriginOff.X;
                        var yCent = teEntry.Y - gestureNode.objOriginOff.Y;

                        float angleXDegrees, angleYDegrees;
                        // The rotation is updated only when the mapping succeeds. The delta
                        // Invert(lastQRot) * newQRot is appended to qRot and normalised, which
                        // limits drift from repeated float multiplication.
                        if (GestureObjectTransformable.MapTouchToOffAxisMapping(renderer.Device, this, xCent, yCent, gestureNode.MappingScaleFactor, out angleXDegrees, out angleYDegrees))
                        {
                            var newQRot = Quaternion.RotationYawPitchRoll(angleXDegrees * D2R, angleYDegrees * D2R, 0.0f);
                            var changeQRot = Quaternion.Invert(lastQRot) * newQRot;
                            lastQRot = newQRot;
                            qRot = Quaternion.Normalize(qRot * changeQRot);
                        }

                        // The current local position is still updated when the mapping fails,
                        // because the threshold test below measures its distance from the start.
                        gestureNode.SetPrimaryTouchLocalPositionCurrent(teEntry);
                        primaryTEEntry = teEntry;
                    }
                    else
                    {
                        // Single R3D controller: translation is the full offset from the start
                        // position, and rotation is built up from polar-decomposed deltas the same
                        // way as for 2D.
                        var mtPrimary = teEntry.TouchMatrix;
                        gestureNode.PrimaryTouchLocalPositionCurrent = new Vector3(mtPrimary.M41, mtPrimary.M42, mtPrimary.M43);
                        var dist = gestureNode.PrimaryTouchLocalPositionCurrent - gestureNode.PrimaryTouchLocalPositionStart;
                        transX = dist.X;
                        transY = dist.Y;
                        transZ = dist.Z;

                        var currentQRot = PolarDecomposition.Decompose(mtPrimary);
                        var changeQRot = Quaternion.Invert(lastQRot) * currentQRot;
                        lastQRot = currentQRot;
                        qRot = Quaternion.Normalize(qRot * changeQRot);
                    }
                }
                else if (gestureNode.PrimaryActiveTouch != null && gestureNode.SecondaryActiveTouch != null)
                {
                    if (touch == gestureNode.PrimaryActiveTouch || touch == gestureNode.SecondaryActiveTouch)
                    {
                        if (teEntry.Type != Touch.TouchType.R3D)
                        {
                            Vector3 posTLP;
                            // A point that fails to map leaves every delta neutral for this event.
                            // Scale is current over start distance: start 0.2 and current 0.3 give
                            // 1.5. Identical start positions make that denominator zero.
                            if (MapTouchToLocalPlane(renderer.Device, teEntry, ABS.MappingPlane.XY, out posTLP))
                            {
                                if (touch == gestureNode.PrimaryActiveTouch)
                                {
                                    gestureNode.PrimaryTouchLocalPositionCurrent = posTLP;
                                    primaryTEEntry = teEntry;
                                }
                                else
                                {
                                    gestureNode.SecondaryTouchLocalPositionCurrent = posTLP;
                                    secondaryTEEntry = teEntry;
                                    // The centre is recomputed only on secondary moves, using
                                    // whatever primaryTEEntry last recorded.
                                    dualTouchCenter.X = (primaryTEEntry.X + secondaryTEEntry.X) / 2f;
                                    dualTouchCenter.Y = (primaryTEEntry.Y + secondaryTEEntry.Y) / 2f;

                                    if (lastDualTouchCenter == Vector2.Zero)
                                        lastDualTouchCenter = dualTouchCenter;
                                }

                                // get displacement (=mean avaerage of touch1 start/current + touch2 start/current)
                                transX = 0.5f * (gestureNode.PrimaryTouchLocalPositionCurrent.X -	// local
                                                    gestureNode.PrimaryTouchLocalPositionStart.X +
                                                    gestureNode.SecondaryTouchLocalPositionCurrent.X -
                                                    gestureNode.SecondaryTouchLocalPositionStart.X);
                                // Translation is the mean of both touch displacements. Example:
                                // primary moves +0.2 in Y and secondary stays, so transY is 0.5 *
                                // 0.2 = 0.1.
                                transY = 0.5f * (gestureNode.PrimaryTouchLocalPositionCurrent.Y - // local
                                                    gestureNode.PrimaryTouchLocalPositionStart.Y +
                                                    gestureNode.SecondaryTouchLocalPositionCurrent.Y -
                                                    gestureNode.SecondaryTouchLocalPositionStart.Y);

                                // get rotation around focus vector
                                float angle;
                                // The previous RotationCurrentZ is passed in with the new vector,
                                // and the resulting angle becomes a roll whose change since
                                // lastQRot is appended to qRot.
                                MapLocalPointToRadialMapping(gestureNode.PrimaryTouchLocalPositionCurrent.X - gestureNode.SecondaryTouchLocalPositionCurrent.X,
                                                             gestureNode.PrimaryTouchLocalPositionCurrent.Y - gestureNode.SecondaryTouchLocalPositionCurrent.Y,
                                                             gestureNode.RotationCurrentZ,
                                                             out angle);
                                gestureNode.RotationCurrentZ = angle;
                                var newQRot = Quaternion.RotationYawPitchRoll(0.0f, 0.0f, angle * D2R);
                                var changeQRot = Quaternion.Invert(lastQRot) * newQRot;
                                lastQRot = newQRot;
                                qRot = Quaternion.Normalize(qRot * changeQRot);

                                // get scaling
                                scalingAll = Vector3.Distance(gestureNode.PrimaryTouchLocalPositionCurrent, gestureNode.SecondaryTouchLocalPositionCurrent) /
                                                Vector3.Distance(gestureNode.PrimaryTouchLocalPositionStart, gestureNode.SecondaryTouchLocalPositionStart);
                            }
                        }
                        else
                        {
                            // Two R3D controllers: only the primary drives translation and
                            // rotation. The secondary only updates its position, which affects the
                            // scale ratio against initCtrlDist.
                            var mtTouch = teEntry.TouchMatrix;

                            if (touch == gestureNode.PrimaryActiveTouch)
                            {
                                gestureNode.PrimaryTouchLocalPositionCurrent = new Vector3(mtTouch.M41, mtTouch.M42, mtTouch.M43);

                                var dist = gestureNode.PrimaryTouchLocalPositionCurrent - gestureNode.PrimaryTouchLocalPositionStart;
                                transX = dist.X;
                                transY = dist.Y;
                                transZ = dist.Z;

                                var currentQRot = PolarDecomposition.Decompose(mtTouch);
                                var changeQRot = Quaternion.Invert(lastQRot) * currentQRot;
                                lastQRot = currentQRot;
                                qRot = Quaternion.Normalize(qRot * changeQRot);
                                primaryTEEntry = teEntry;
                            }
                            else
                            {
                                gestureNode.SecondaryTouchLocalPositionCurrent = new Vector3(mtTouch.M41, mtTouch.M42, mtTouch.M43);
                                secondaryTEEntry = teEntry;
                            }

                            if (initCtrlDist != 0)
                                scalingAll = Vector3.Distance(gestureNode.PrimaryTouchLocalPositionCurrent, gestureNode.SecondaryTouchLocalPositionCurrent) / initCtrlDist;
                        }
                    }
                }

                // The threshold is read from the project configuration on each move, so a change
                // applies to the next event.
                float movementThreshold = renderer.UriManager.GetProjectFile().Config.Gestures.MovementThresholdInPixels;
                // The start decision runs only while the grab is not processing yet, and never for
                // the final move issued from TouchHasEnded.
                if (!bIsTouchEnding && !gestureNode.IsGestureProcessing)
                {
                    // A threshold of 0 starts processing on the first move.
                    if (movementThreshold == 0)
                    {
                        gestureNode.IsGestureProcessing = true;
                        gestureNode.FlushTransformation();
                    }
                    else
                    {
                        Zalrafen.Kernel.Engine.Viewport viewport;

						// Selects the viewport that turns local coordinates into pixels: the
						// cluster preview viewport in RemotePerspective setups, the device cluster
						// viewport otherwise, and VR_THRES_VP for R3D.
						if (teEntry.Type != Touch.TouchType.R3D)
						{
						   if (MachineManager.LocalInternal[gestureNode.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.RemotePerspective)
								viewport = MachineManager.LocalInternal[gestureNode.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
							else
								viewport = renderer.Device.RenderSetupClusterViewport;
						}
						else
						{
							viewport = VR_THRES_VP; // there is no real viewport / screen for VR-Input
						}

                        // check if drag start threshold has been exceeded
                        Vector3 scrPrimStart = gestureNode.PrimaryTouchLocalPositionStart;
                        // Local X and Y are scaled by the viewport size before the distance is
                        // compared with the pixel threshold; Z is left unscaled. Example: with a
                        // width of 1920, a move of 0.005 is 9.6 pixels, below a threshold of 10.
                        scrPrimStart.X *= viewport.Width;
                        scrPrimStart.Y *= viewport.Height;
                        Vector3 scrPrimCurrent = gestureNode.PrimaryTouchLocalPositionCurrent;
                        scrPrimCurrent.X *= viewport.Width;
                        scrPrimCurrent.Y *= viewport.Height;
                        // For 2D touches qRotStart stays at identity, and lastQRot holds the
                        // latest mapped orientation.
                        Quaternion diff = Quaternion.Invert(qRotStart) * lastQRot;
                        if (Vector3.Distance(scrPrimStart, scrPrimCurrent) >= movementThreshold
                            || diff.W < QRTHRESHOLD)
                        {
                            gestureNode.IsGestureProcessing = true;
                            gestureNode.FlushTransformation();
                        }

                        // A pinch can move each touch by little while scaling visibly, so the
                        // result scale is also tested for how far it would move each start point
                        // around their midpoint.
                        if (gestureNode.SecondaryActiveTouch != null && !gestureNode.IsGestureProcessing)
                        {
                            // check if scaling is exceeding movement threshold
                            float movementThresholdLocal = movementThreshold;
                            float allScaleBefore = gestureNode.ComputeResultScaling(1.0f);
                            float allScaleAfter = gestureNode.ComputeResultScaling(Vector3.Distance(gestureNode.PrimaryTouchLocalPositionCurrent, gestureNode.SecondaryTouchLocalPositionCurrent) /
                                                                                   Vector3.Distance(gestureNode.PrimaryTouchLocalPositionStart, gestureNode.SecondaryTouchLocalPositionStart));
                            // Ratio of the result scale with the pinch to the result scale without
                            // it, so the test reflects the scale after ComputeResultScaling, not
                            // the raw ratio.
                            float diffScaleAll = allScaleAfter / allScaleBefore;
                            Vector3 posMiddle = (gestureNode.PrimaryTouchLocalPositionStart + gestureNode.SecondaryTouchLocalPositionStart) * 0.5f; // middle point between primary and secondary touch
                            Vector3 posPrimAllScaled = posMiddle + (gestureNode.PrimaryTouchLocalPositionStart - posMiddle) * diffScaleAll; // scaled primary touch based on scale-all difference
                            Vector3 posSecAllScaled = posMiddle + (gestureNode.SecondaryTouchLocalPositionStart - posMiddle) * diffScaleAll; // scaled secondary touch based on scale-all different
                            Vector3 scrPrimStartNew = new Vector3(gestureNode.PrimaryTouchLocalPositionStart.X * viewport.Width + viewport.X, gestureNode.PrimaryTouchLocalPositionStart.Y * viewport.Height + viewport.Y, 0); // original primary local touch position in screen space
                            Vector3 scrPrimScaled = new Vector3(posPrimAllScaled.X * viewport.Width + viewport.X, posPrimAllScaled.Y * viewport.Height + viewport.Y, 0); // the difference between scrPrimScaled and scrPrimStartNew can be used to calculate distance to scaled primary local touch position in screen space
                            Vector3 scrSecStartNew = new Vector3(gestureNode.SecondaryTouchLocalPositionStart.X * viewport.Width + viewport.X, gestureNode.SecondaryTouchLocalPositionStart.Y * viewport.Height + viewport.Y, 0); // original secondary local touch position in screen space
                            Vector3 scrSecScaled = new Vector3(posSecAllScaled.X * viewport.Width + viewport.X, posSecAllScaled.Y * viewport.Height + viewport.Y, 0); // the difference between scrSecScaled and scrSecStartNew can be used to calculate distance to scaled secondary local touch position in screen space
                            // Processing starts if either scaled touch would move by at least the
                            // threshold. Example: a ratio of 1.1 on a point 0.1 from the midpoint
                            // moves it 0.01, which is 10 pixels on a 1000-wide viewport.
                            if (Vector3.Distance(scrPrimStartNew, scrPrimScaled) >= movementThresholdLocal ||
                                Vector3.Distance(scrSecStartNew, scrSecScaled) >= movementThresholdLocal)
                            {
                                gestureNode.IsGestureProcessing = true;
                                gestureNode.FlushTransformation();
                            }
                        }
                    }

                    // When processing begins, the starts are moved to the current positions,
                    // exclusivity is requested for each bound touch and every delta is zeroed. The
                    // distance used to cross the threshold is not applied, so the object does not
                    // jump.
                    if (gestureNode.IsGestureProcessing)
                    {
                        gestureNode.PrimaryTouchLocalPositionStart = gestureNode.PrimaryTouchLocalPositionCurrent;
                        renderer.InputManager.RequestExclusivityForTouch(renderer, gestureNode, gestureNode.PrimaryActiveTouch);
                        if (gestureNode.SecondaryActiveTouch != null)
                        {
                            gestureNode.SecondaryTouchLocalPositionStart = gestureNode.SecondaryTouchLocalPositionCurrent;
                            renderer.InputManager.RequestExclusivityForTouch(renderer, gestureNode, gestureNode.SecondaryActiveTouch);
                        }
                        gestureNode.RotationStartZ = gestureNode.RotationCurrentZ;
                        transX = 0;
                        transY = 0;
                        transZ = 0;
                        scalingAll = 1;
                        qRot = Quaternion.Identity;
                    }
                }

                // 2D touches write every component, with rotation skipped when rotationDisabled.
                // An R3D primary writes translation, rotation and the pivot offset, and an R3D
                // secondary writes only the scale.
                if (gestureNode.IsGestureProcessing)
                {
                    if (touch.Type != Touch.TouchType.R3D)
                    {
                        gestureNode.activeTransformation.XPos = transX;
                        gestureNode.activeTransformation.YPos = transY;
                        gestureNode.activeTransformation.ZPos = transZ;
                        if (!gestureNode.rotationDisabled)
                            gestureNode.activeTransformation.QRot = qRot;
                        gestureNode.activeTransformation.ScaleAll = scalingAll;
                    }
                    else if (touch == gestureNode.PrimaryActiveTouch)
                    {
                        gestureNode.activeTransformation.XPos = transX;
                        gestureNode.activeTransformation.YPos = transY;
                        gestureNode.activeTransformation.ZPos = transZ;
                        gestureNode.activeTransformation.QRot = qRot;
                        gestureNode.activeTransformation.TransfOffset = ctrlObjDist;
                    }
                    else if (touch == gestureNode.SecondaryActiveTouch)
                    {
                        gestureNode.activeTransformation.ScaleAll = scalingAll;
                    }

                    // Tells the owner that UpdateUseMatrix has to rebuild useMatrix, which clears
                    // this flag again.
                    gestureNode.MatrixRequiresUpdate = true;
                }

                base.TouchHasMoved(renderer, teEntry);
            }

            /// <summary>
            /// Applies the ending touch as a last move, adds the two-touch pan to objOriginOff, and
            /// then either promotes the secondary to primary or re-bases the primary, so the
            /// remaining touch continues without a jump.
            /// </summary>
            protected override void TouchHasEnded(VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                Touch touch = teEntry.Touch;

                if (touch != gestureNode.PrimaryActiveTouch && touch != gestureNode.SecondaryActiveTouch)
                {
                    base.TouchHasEnded(renderer, teEntry, isCanceled);
                    return;
                }

                // The flag keeps this final move from starting processing or zeroing deltas. It
                // only applies deltas if processing is already on.
                bIsTouchEnding = true;
                TouchHasMoved(renderer, teEntry);
                bIsTouchEnding = false;

                // check if a pan operation was done 
                // with a dual touch that ended in one touch
                // and re-added the delta to the position so the need 
                // of resend of touch positions is gone      
                Vector2 ctrlPanDelta = this.dualTouchCenter - this.lastDualTouchCenter;
                // lastDualTouchCenter is set only by the first secondary move and here, so the
                // delta covers the whole two-touch phase. Example: a centre moving from (100,100)
                // to (140,120) adds (40,20).
                gestureNode.objOriginOff += ctrlPanDelta;
                lastDualTouchCenter = dualTouchCenter;
                // Ending the primary clears its rotation state and the controller offset before
                // any promotion.
                if (touch == gestureNode.PrimaryActiveTouch)
                {
                    qRot = Quaternion.Identity;
                    lastQRot = Quaternion.Identity;
                    ctrlObjDist = Vector3.Zero;
                    // finish primary touch and replace by secondary touch
                    gestureNode.PrimaryActiveTouch = null;

                    if (touch.Type != Touch.TouchType.R3D)
                    {
                        // Promotes the 2D secondary: FlushTransformation, move the touch into the
                        // primary slot, take its last entry as the new start, zero the Z angles,
                        // and seed lastQRot from its off-axis mapping so the next move adds only
                        // new rotation.
                        if (gestureNode.SecondaryActiveTouch != null)
                        {
                            gestureNode.FlushTransformation();

                            gestureNode.PrimaryActiveTouch = gestureNode.SecondaryActiveTouch;

                            gestureNode.SetPrimaryTouchLocalPositionCurrent(secondaryTEEntry);
                            gestureNode.PrimaryTouchLocalPositionStart = gestureNode.PrimaryTouchLocalPositionCurrent;
                            primaryTEEntry = secondaryTEEntry;

                            gestureNode.SecondaryActiveTouch = null;
                            qRot = Quaternion.Identity;
                            gestureNode.RotationStartZ = gestureNode.RotationCurrentZ = 0.0f;

                            float angleXDegrees, angleYDegrees;
                            var xCenteredOffset = primaryTEEntry.X - gestureNode.objOriginOff.X;
                            var yCenteredOffset = primaryTEEntry.Y - gestureNode.objOriginOff.Y;
                            if (GestureObjectTransformable.MapTouchToOffAxisMapping(renderer.Device, this, xCenteredOffset, yCenteredOffset, gestureNode.MappingScaleFactor, out angleXDegrees, out angleYDegrees))
                            {
                                var newQRot = Quaternion.RotationYawPitchRoll(angleXDegrees * D2R, angleYDegrees * D2R, 0.0f);
                                this.lastQRot = newQRot;
                            }
                           
                        }
                    }
                    else
                    {
                        // R3D promotion needs a recorded secondary entry. If secondaryTEEntry is
                        // empty, the primary slot stays null and the secondary remains bound.
                        if (gestureNode.SecondaryActiveTouch != null && !secondaryTEEntry.IsEmpty)
                        {
                            gestureNode.FlushTransformation();
                            gestureNode.PrimaryActiveTouch = gestureNode.SecondaryActiveTouch;
                            primaryTEEntry = secondaryTEEntry;
                            var mtPrimary = primaryTEEntry.TouchMatrix;
                            gestureNode.PrimaryTouchLocalPositionStart = new Vector3(mtPrimary.M41, mtPrimary.M42, mtPrimary.M43);
                            gestureNode.PrimaryTouchLocalPositionCurrent = gestureNode.PrimaryTouchLocalPositionStart;
                            lastQRot = PolarDecomposition.Decompose(mtPrimary);

                            // The offset is recomputed only when the entry is not a volume
                            // intersection. Otherwise ctrlObjDist stays zero from the clear above,
                            // and UpdateUseMatrix applies no pivot correction.
                            if (!primaryTEEntry.IsVolumeIntersection)
                            {
                                var absGestureNode = RetrieveAbsoluteWorldMatrix(false);
                                ctrlObjDist = new Vector3(absGestureNode.M41 - mtPrimary.M41, 
                                                          absGestureNode.M42 - mtPrimary.M42, 
                                                          absGestureNode.M43 - mtPrimary.M43);
                            }

                            gestureNode.SecondaryActiveTouch = null;
                        }
                    }
                }
                else if (touch == gestureNode.SecondaryActiveTouch)
                {
                    // Secondary 2D touch ended: FlushTransformation, make the primary start equal
                    // its current position, zero the Z angles and seed lastQRot from the off-axis
                    // mapping of the primary, so the single-touch rotation continues from here.
                    if (touch.Type != Touch.TouchType.R3D)
                    {
                        gestureNode.FlushTransformation();
                        gestureNode.SetPrimaryTouchLocalPositionStart(primaryTEEntry);
                        gestureNode.PrimaryTouchLocalPositionStart = gestureNode.PrimaryTouchLocalPositionCurrent;
                        qRot = Quaternion.Identity;
                        gestureNode.RotationStartZ = gestureNode.RotationCurrentZ = 0.0f;

                        float angleXDegrees, angleYDegrees;
                        var xCenteredOffset = primaryTEEntry.X - gestureNode.objOriginOff.X;
                        var yCenteredOffset = primaryTEEntry.Y - gestureNode.objOriginOff.Y;
                        if (GestureObjectTransformable.MapTouchToOffAxisMapping(renderer.Device, this, xCenteredOffset, yCenteredOffset, gestureNode.MappingScaleFactor, out angleXDegrees, out angleYDegrees))
                        {
                            var newQRot = Quaternion.RotationYawPitchRoll(angleXDegrees * D2R, angleYDegrees * D2R, 0.0f);
                            this.lastQRot = newQRot;
                        }
                    }
                    else
                    {
                        // An R3D secondary ending calls FlushScaling only. The primary keeps its
                        // own start and rotation history.
                        gestureNode.FlushScaling();
                    }
                    // The slot is cleared in both paths, which returns the gesture to single-touch
                    // handling in TouchHasMoved.
                    gestureNode.SecondaryActiveTouch = null;
                }

                // The base handler sees the end event after this node has updated its bindings.
                base.TouchHasEnded(renderer, teEntry, isCanceled);
            }
        }
        #endregion
    }
}
