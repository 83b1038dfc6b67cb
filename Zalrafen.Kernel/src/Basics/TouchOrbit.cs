/*
 * Turns one- and two-touch input into an orbit transform: dragging one touch changes azimuth
 * (rotation about Y) and inclination (rotation about X), and a two-touch pinch changes a uniform
 * scale. The nested ABS node receives touch begin, move and end events and binds at most a primary
 * and a secondary touch. Once movement passes a pixel threshold from the project configuration, it
 * writes deltas into the inherited activeTransformation. UpdateUseMatrix clamps the accumulated
 * final values and builds the render matrix. ValidateComponent2 copies limit and reset settings
 * into inherited fields before the base pass, then publishes the wrapped final values through the
 * bindable Azimuth, Inclination and Scaling fields. Serialize and Deserialize must keep the same
 * field order under version 2.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Sys;
using SlimDX;

namespace Zalrafen.Basics
{
	[MetaData]
	#region Class definition
	public class TouchOrbit : GestureObjectTransformable, IValueGenerator
	{

		#region VFields
		/// <summary>
		/// Settings fields, created in the constructor with groups A and Z; ValidateComponent2
		/// reads them when group A is flagged. InputMappingWrap keeps its enum value as a plain
		/// integer.
		/// </summary>
		protected VInt32 _InputMappingWrap;
		protected VBoolean _LimitsActive;
		protected VSingle _MinAzimuth;
		protected VSingle _MaxAzimuth;
		protected VSingle _MinInclination;
		protected VSingle _MaxInclination;
		protected VSingle _MinScaling;
		protected VSingle _MaxScaling;
		protected VSingle _ResetAzimuth;
		protected VSingle _ResetInclination;
		protected VSingle _ResetScale;
		/// <summary>
		/// Output fields in group z. ValidateComponent2 writes them from the accumulated final
		/// rotation and scale, so a value set from outside is replaced whenever group Z is
		/// validated.
		/// </summary>
		protected VSingle _Azimuth;
		protected VSingle _Inclination;
		protected VSingle _Scaling;

		#endregion

		#region Public Properties
		[VCategory("InputMapping")]
		[DefaultValue(WrappingMode.None)]
		public WrappingMode InputMappingWrap
		{
			// The stored integer is cast back to WrappingMode; a value outside the three members
			// falls into the default branch of CalculateWrappedAngle, which treats it like None.
			get { return (WrappingMode)_InputMappingWrap.Value; }
			set { _InputMappingWrap.SetValue((Int32)value); }
		}

		[VCategory("Limits")]
		[DefaultValue(false)]
		[Sort(1,0)]
		public Boolean LimitsActive
		{
			get { return _LimitsActive.Value; }
			set { _LimitsActive.SetValue(value); }
		}

		/// <summary>
		/// Azimuth limits are used exactly as given, without intersecting a fixed range, and only
		/// while LimitsActive is true.
		/// </summary>
		[VCategory("Limits")]
		[DefaultValue(-90f)]
		[Sort(2,0)]
		public Single MinAzimuth
		{
			get { return _MinAzimuth.Value; }
			set { _MinAzimuth.SetValue(value); }
		}

		[VCategory("Limits")]
		[DefaultValue(90f)]
		[Sort(3,0)]
		public Single MaxAzimuth
		{
			get { return _MaxAzimuth.Value; }
			set { _MaxAzimuth.SetValue(value); }
		}

		/// <summary>
		/// Besides the MinMax attribute, ValidateComponent2 raises this to at least -90 when limits
		/// are active.
		/// </summary>
		[VCategory("Limits")]
		[DefaultValue(-90f)]
		[MinMax(-90f, 90f)]
		[Sort(4,0)]
		public Single MinInclination
		{
			get { return _MinInclination.Value; }
			set { _MinInclination.SetValue(value); }
		}

		/// <summary>
		/// Likewise lowered to at most 90 in ValidateComponent2 when limits are active.
		/// </summary>
		[VCategory("Limits")]
		[DefaultValue(90f)]
		[MinMax(-90f, 90f)]
		[Sort(5,0)]
		public Single MaxInclination
		{
			get { return _MaxInclination.Value; }
			set { _MaxInclination.SetValue(value); }
		}

		/// <summary>
		/// Scale limits bound ScaleFinalAll in UpdateUseMatrix; with limits off, the scale bounds
		/// span the whole Single range.
		/// </summary>
		[VCategory("Limits")]
		[DefaultValue(0.1f)]
		[Sort(6,0)]
		public Single MinScaling
		{
			get { return _MinScaling.Value; }
			set { _MinScaling.SetValue(value); }
		}

		[VCategory("Limits")]
		[DefaultValue(10f)]
		[Sort(7,0)]
		public Single MaxScaling
		{
			get { return _MaxScaling.Value; }
			set { _MaxScaling.SetValue(value); }
		}

		/// <summary>
		/// Reset targets: ValidateComponent2 caches them in rotYReset, rotXReset and scaleAllReset,
		/// and GetResetBeginAndDelta measures the distance from the final values to them.
		/// </summary>
		[VCategory("Reset")]
		[DefaultValue(0f)]
		[Sort(5,0)]
		public Single ResetAzimuth
		{
			get { return _ResetAzimuth.Value; }
			set { _ResetAzimuth.SetValue(value); }
		}

		[VCategory("Reset")]
		[DefaultValue(0f)]
		[Sort(6,0)]
		public Single ResetInclination
		{
			get { return _ResetInclination.Value; }
			set { _ResetInclination.SetValue(value); }
		}

		[VCategory("Reset")]
		[DefaultValue(1f)]
		[Sort(7,0)]
		public Single ResetScale
		{
			get { return _ResetScale.Value; }
			set { _ResetScale.SetValue(value); }
		}

		/// <summary>
		/// Bindable source holding the final Y rotation after CalculateWrappedAngle, e.g. 450 is
		/// published as 90 under Signed or Unsigned wrapping.
		/// </summary>
		[VCategory("Current")]
		[DefaultValue(0f)]
		[VBindable(VBindableSupport.Source)]
		public Single Azimuth
		{
			get { return _Azimuth.Value; }
			set { _Azimuth.SetValue(value); }
		}

		[VCategory("Current")]
		[DefaultValue(0f)]
		[VBindable(VBindableSupport.Source)]
		public Single Inclination
		{
			get { return _Inclination.Value; }
			set { _Inclination.SetValue(value); }
		}

		[VCategory("Current")]
		[DefaultValue(1f)]
		[VBindable(VBindableSupport.Source)]
		public Single Scaling
		{
			get { return _Scaling.Value; }
			set { _Scaling.SetValue(value); }
		}

		#endregion

		#region variables
		// begin of local motion
		private Single StartAzimuth
		{
			get;
			set;
		}

		// end of local motion
		private Single CurrentAzimuth
		{
			get;
			set;
		}

		// begin of local motion
		private Single StartInclination
		{
			get;
			set;
		}

		// end of local motion
		private Single CurrentInclination
		{
			get;
			set;
		}

		/// <summary>
		/// True whenever a primary touch is bound, since the second clause also requires one.
		/// </summary>
		public override bool IsGestureActive
		{
			get { return PrimaryActiveTouch != null || (PrimaryActiveTouch != null && SecondaryActiveTouch != null); }
		}

		/// <summary>
		/// Selects how CalculateWrappedAngle maps published angles: None passes them through,
		/// Unsigned maps into [0, 360) and Signed into [-180, 180]. Any mode other than None also
		/// makes TouchHasMoved reduce rotations modulo 360.
		/// </summary>
		public enum WrappingMode
		{
			None,
			Unsigned,
			Signed
		}
		#endregion


		#region Constructors
		/// <summary>
		/// Settings start at their DefaultValue attributes, and the outputs start at zero rotation
		/// and a scale of 1, matching an identity transform.
		/// </summary>
		public TouchOrbit(VSite site, string name) : base(site, name)
		{
			this._InputMappingWrap = new VInt32(BGroup.A | BGroup.Z, this, 0);
			this._LimitsActive = new VBoolean(BGroup.A | BGroup.Z, this, false);
			this._MinAzimuth = new VSingle(BGroup.A | BGroup.Z, this, -90E+00f);
			this._MaxAzimuth = new VSingle(BGroup.A | BGroup.Z, this, 90E+00f);
			this._MinInclination = new VSingle(BGroup.A | BGroup.Z, this, -90E+00f);
			this._MaxInclination = new VSingle(BGroup.A | BGroup.Z, this, 90E+00f);
			this._MinScaling = new VSingle(BGroup.A | BGroup.Z, this, 1E-01f);
			this._MaxScaling = new VSingle(BGroup.A | BGroup.Z, this, 10E+00f);
			this._ResetAzimuth = new VSingle(BGroup.A | BGroup.Z, this, 0E+00f);
			this._ResetInclination = new VSingle(BGroup.A | BGroup.Z, this, 0E+00f);
			this._ResetScale = new VSingle(BGroup.A | BGroup.Z, this, 1E+00f);
			this._Azimuth = new VSingle(BGroup.z, this, 0E+00f);
			this._Inclination = new VSingle(BGroup.z, this, 0E+00f);
			this._Scaling = new VSingle(BGroup.z, this, 1E+00f);
			_Azimuth.Favored = true;
			_Inclination.Favored = true;
			_Scaling.Favored = true;
			// OnDeserialization repeats this assignment, so a deserialized object ends up with the
			// same tick property.
			tickProperty = TickPropertyType.Rotation;
		}
		#endregion

		#region Serialization

		#region Serialize
		/// <summary>
		/// Writes version 2 and then every field after the base data. Values are read back
		/// positionally, so this order must match Deserialize exactly, including the reset fields
		/// written after the current values.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(2);
			serializer.Write(_InputMappingWrap);
			serializer.Write(_LimitsActive);
			serializer.Write(_MinAzimuth);
			serializer.Write(_MaxAzimuth);
			serializer.Write(_MinInclination);
			serializer.Write(_MaxInclination);
			serializer.Write(_MinScaling);
			serializer.Write(_MaxScaling);
			serializer.Write(_Azimuth);
			serializer.Write(_Inclination);
			serializer.Write(_Scaling);
			serializer.Write(_ResetAzimuth);
			serializer.Write(_ResetInclination);
			serializer.Write(_ResetScale);
		}
		#endregion

		#region Deserialize
		/// <summary>
		/// Reads the fields in the order Serialize wrote them and replaces the field objects
		/// created by the constructor, rather than copying values into them.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(2);
			_InputMappingWrap = (VInt32)deserializer.ReadObject();
			_LimitsActive = (VBoolean)deserializer.ReadObject();
			_MinAzimuth = (VSingle)deserializer.ReadObject();
			_MaxAzimuth = (VSingle)deserializer.ReadObject();
			_MinInclination = (VSingle)deserializer.ReadObject();
			_MaxInclination = (VSingle)deserializer.ReadObject();
			_MinScaling = (VSingle)deserializer.ReadObject();
			_MaxScaling = (VSingle)deserializer.ReadObject();
			_Azimuth = (VSingle)deserializer.ReadObject();
			_Inclination = (VSingle)deserializer.ReadObject();
			_Scaling = (VSingle)deserializer.ReadObject();
			_ResetAzimuth = (VSingle)deserializer.ReadObject();
			_ResetInclination = (VSingle)deserializer.ReadObject();
			_ResetScale = (VSingle)deserializer.ReadObject();
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			// Set the tickProperty to rotation
			tickProperty = TickPropertyType.Rotation;
			
			// synchronize script and game property values
			activeTransformation.SetToIdentity();
			// Azimuth maps to Y rotation, inclination to X rotation and scaling to uniform scale,
			// the reverse of how ValidateComponent2 publishes them.
			activeTransformation.YRot = _Azimuth.Value;
			activeTransformation.XRot = _Inclination.Value;
			activeTransformation.ScaleAll = _Scaling.Value;

			FlushTransformation();
		}
		#endregion

		/// <summary>
		/// Fills resetDelta with the distance from each final value to its reset target and
		/// resetBegin with the final values. It returns false when nothing would move. Y rotation
		/// is reduced modulo 360 in both, so a final azimuth of 370 with a target of 0 gives a
		/// begin of 10 and a delta of 10 rather than 370.
		/// </summary>
		protected override Boolean GetResetBeginAndDelta()
		{
			resetDelta.XPos = TranslationFinalX - posXReset;
			resetDelta.YPos = TranslationFinalY - posYReset;
			resetDelta.XRot = RotationFinalX - rotXReset;
			resetDelta.YRot = (RotationFinalY - rotYReset)%360;
			resetDelta.ZRot = RotationFinalZ - rotZReset;
			resetDelta.ScaleAll = ScaleFinalAll - scaleAllReset;
			resetBegin.XPos = TranslationFinalX;
			resetBegin.YPos = TranslationFinalY;
			resetBegin.XRot = RotationFinalX;
			resetBegin.YRot = RotationFinalY%360;
			resetBegin.ZRot = RotationFinalZ;
			resetBegin.ScaleAll = ScaleFinalAll;
			return !resetDelta.IsZero();
		}
		#endregion
	    
		#region GestureObjectTransformable Abstract Methods
		/// <summary>
		/// Used only for publishing outputs. Signed wrapping: 270 becomes -90 and -200 becomes 160.
		/// Unsigned wrapping: -90 becomes 270. With None, 720 stays 720. C# % keeps the sign of the
		/// angle, which is why each signed case needs its own correction.
		/// </summary>
		protected override Single CalculateWrappedAngle(Single angle)
		{
			Single retVal;

			switch (InputMappingWrap)
			{
				case WrappingMode.None :
				default:
					retVal = angle;
					break;
					
				case WrappingMode.Signed :
					angle %= 360f;
					if (angle > 180f)
						retVal = angle - 360f;
					else if (angle < -180f)
						retVal = angle + 360f;
					else
						retVal = angle;
					break;

				case WrappingMode.Unsigned :
					angle %= 360f;
					retVal = (angle < 0f) ? angle + 360f : angle;
					break;
			}

			return retVal;
		}
		#endregion

		#region IValueGenerator
		/// <summary>
		/// When group A is flagged, it first copies limits and reset targets into inherited fields,
		/// then runs the base validation, and finally publishes the output fields if group Z
		/// remains set.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				if (_LimitsActive.Value)
				{
					// useLimits is set in both branches, so inclination is held within -90 to 90
					// either way; with limits off, the azimuth and scale bounds cover the whole
					// Single range and have no effect.
					useLimits = true;
					// Example: MinInclination -120 and MaxInclination 60 give an inclination range
					// of -90 to 60.
					rotXMinimum		= Math.Max(-90f, _MinInclination.Value);
					rotXMaximum		= Math.Min(90f, _MaxInclination.Value);
					rotYMinimum		= _MinAzimuth.Value;
					rotYMaximum		= _MaxAzimuth.Value;
					scaleAllMinimum = _MinScaling.Value;
					scaleAllMaximum = _MaxScaling.Value;
				}
				else
				{
					useLimits = true;
					rotXMinimum		= -90f;
					rotXMaximum		= 90f;
					rotYMinimum		= Single.MinValue;
					rotYMaximum		= Single.MaxValue;
					scaleAllMinimum	= Single.MinValue;
					scaleAllMaximum	= Single.MaxValue;
				}

				// Reset only if values have changed before
				if (isResetAnimationActive)
				{
					// Comparing against the cached values before they are overwritten below is
					// what detects a change; doing the caching first would never start the
					// animation.
					if (_ResetInclination.Value != rotXReset || _ResetAzimuth.Value != rotYReset || _ResetScale.Value != scaleAllReset)
					{
						startResetAnimation = true;
					}
				}

				// Cached for GetResetBeginAndDelta and for the comparison above on the next pass.
				rotXReset = _ResetInclination.Value;
				rotYReset = _ResetAzimuth.Value;
				scaleAllReset = _ResetScale.Value;
			}

			// The base pass runs after the new limits are stored, and the groups it returns decide
			// whether outputs are published.
			groups = base.ValidateComponent2(renderer, device, groups);

			if ((groups & BGroup.Z) != 0)
			{
				// Group z is added when any of the three SetValue calls returns true, so
				// dependents are flagged only then.
				if (_Azimuth.SetValue(CalculateWrappedAngle(RotationFinalY)))
					groups |= BGroup.z;
				if (_Inclination.SetValue(CalculateWrappedAngle(RotationFinalX)))
					groups |= BGroup.z;
				if (_Scaling.SetValue(ScaleFinalAll))
					groups |= BGroup.z;
			}

			return groups;
		}
		#endregion

		#region Touch related
		/// <summary>
		/// After the base reset, it clears both touch bindings and all four local positions, as if
		/// no touch had begun.
		/// </summary>
		protected override void OnGestureReset()
		{
			base.OnGestureReset();
			this.PrimaryTouchLocalPositionStart = this.PrimaryTouchLocalPositionCurrent = SlimDX.Vector3.Zero;
			this.SecondaryTouchLocalPositionStart = this.SecondaryTouchLocalPositionCurrent = SlimDX.Vector3.Zero;
			this.PrimaryActiveTouch = this.SecondaryActiveTouch = null;
		}

		/// <summary>
		/// Builds useMatrix from the clamped final values and clears MatrixRequiresUpdate, which
		/// TouchHasMoved sets after writing new deltas.
		/// </summary>
		protected override void UpdateUseMatrix()
		{
			#region Local Mapping

			bool isRotating = true;
			bool isScaling = true;

			Single rotx = this.RotationFinalX;
			Single roty = this.RotationFinalY;
			Single sa = this.ScaleFinalAll;

			if (useLimits)
			{
				// With LimitsActive false, a final inclination of 120 becomes 90 here, while
				// azimuth and scale pass through.
				rotx = Math.Max(rotXMinimum, Math.Min(rotXMaximum, rotx));
				roty = Math.Max(rotYMinimum, Math.Min(rotYMaximum, roty));
				sa = Math.Max(scaleAllMinimum, Math.Min(scaleAllMaximum, sa));
			}

			// The identity shortcut is taken only when, after clamping, both angles are exactly
			// zero and the scale is exactly one.
			if (rotx == 0f && roty == 0f)
				isRotating = false;

			if (sa == 1f)
				isScaling = false;

			if (!isRotating && !isScaling)
			{
				this.useMatrix = Matrix.Identity;
				this.useMatrixIsIdentity = true;
				this.MatrixRequiresUpdate = false;
			}
			else
			{
				useMatrixIsIdentity = false;

				if (!isScaling)
				{
					// The angles are divided by TransformationData.RAD before being passed to
					// Matrix.RotationY and RotationX, which take radians; under SlimDX's
					// row-vector convention this rotates about Y first, then about X.
					this.useMatrix = Matrix.RotationY(roty / TransformationData.RAD)
										* Matrix.RotationX(rotx / TransformationData.RAD);
				}
				else if (!isRotating)
				{
					this.useMatrix = Matrix.Scaling(sa, sa, sa);
				}
				else
				{
					// Scaling comes last in the product, after both rotations.
					this.useMatrix = Matrix.RotationY(roty / TransformationData.RAD)
										* Matrix.RotationX(rotx / TransformationData.RAD)
										* Matrix.Scaling(sa, sa, sa);
				}

				this.MatrixRequiresUpdate = false;
			}
			#endregion

			// restore global motion
			if (CachedBehaviorMotionApplied)
			{
				// When behaviour motion was applied, haveBB is cleared and the absolute nodes are
				// invalidated, so they pick up the new matrix.
				haveBB = false;
				if (absNodes != null)
				{
					absNodes.Invalidate(AbsGroup.Gesture);
					absNodes.InvalidateRevNodes();
				}
			}
		}
		#endregion

		#region operation
		protected override AbsNodeBase CreateAbsNode()
		{
			// All touch handling for this object lives in the nested ABS node.
			return new ABS(this);
		}

		/// <summary>
		/// Binds at most two touches to the owning TouchOrbit and keeps the last event of each, so
		/// angles can be remapped when one of them ends. bIsTouchEnding marks the final move
		/// replayed from TouchHasEnded.
		/// </summary>
		class ABS : GestureObjectTransformable.ABS
		{
			private bool bIsTouchEnding = false;
			private TouchOrbit gestureNode { get; set; }
			private DeviceMultiTouch.TouchEventEntry lastPrimaryEntry = null;
			private DeviceMultiTouch.TouchEventEntry lastSecondaryEntry = null;
			#region AbsNodeBase Methods
			public ABS(TouchOrbit gestureBase) : base(gestureBase)
			{
				gestureNode = gestureBase;
			}

			public override Boolean HasBoundTouch(Touch touch)
			{
				if (touch == gestureNode.PrimaryActiveTouch || touch == gestureNode.SecondaryActiveTouch)
					return true;

				return false;
			}

			public override void ReleaseAllTouches()
			{
				// Bindings on the owner are cleared before the base release.
				gestureNode.PrimaryActiveTouch = null;
				gestureNode.SecondaryActiveTouch = null;
				base.ReleaseAllTouches();
			}
			#endregion
			/// <summary>
			/// Rejects touches outside the owner's group filter and, once a primary touch is bound,
			/// any touch of a different type, so one gesture never combines touch types.
			/// </summary>
			public override Boolean CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
			{
				if ((this.gestureNode.GroupFilter & touchGroup) == 0)
					return false;

				if (this.gestureNode.PrimaryActiveTouch != null && type != this.gestureNode.PrimaryActiveTouch.Type)
					return false;
				return true;
			}
			protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
			{
				// While the reset logic disallows touches, the event is dropped without reaching
				// the base handler.
				if (!gestureNode.IsTouchWhileResetAllowed())
					return;

				if (this.gestureNode.PrimaryActiveTouch == null)
				{
					// First touch: the pending transformation is flushed, and the touch's distance
					// from the gesture-space origin becomes MappingScaleFactor, negated when
					// CheckInvertedMapping reports an inverted mapping. The initial angles then
					// come from MapTouchToOffAxisMapping with that factor. Start equals current,
					// so the first delta is zero.
					gestureNode.FlushTransformation();
					this.gestureNode.PrimaryActiveTouch = teEntry.Touch;
					lastPrimaryEntry = teEntry;
					this.gestureNode.MappingScaleFactor = this.TransformWorldToGestureSpace(teEntry.WorldPosition).Length();

					if (this.CheckInvertedMapping(teEntry.WorldPosition))
						this.gestureNode.MappingScaleFactor *= -1.0f;

					this.UpdateLocalPlaneOffsets(teEntry.WorldPosition);

					Single azimuth = 0f;
					Single inclination = 0f;
					GestureObjectTransformable.MapTouchToOffAxisMapping(renderer.Device, this, teEntry, this.gestureNode.MappingScaleFactor, out azimuth, out inclination);
					this.gestureNode.SetPrimaryTouchLocalPositionStart(teEntry);
					this.gestureNode.SetPrimaryTouchLocalPositionCurrent(teEntry);
					this.gestureNode.StartAzimuth = this.gestureNode.CurrentAzimuth = azimuth;
					this.gestureNode.StartInclination = this.gestureNode.CurrentInclination = inclination;
				}
				else if (this.gestureNode.SecondaryActiveTouch == null)
				{
					// Second touch: the angles are zeroed because two-touch moves only change
					// scale. The primary's start is moved to its current position, so the pinch
					// ratio begins at 1.
					this.gestureNode.SecondaryActiveTouch = teEntry.Touch;
					lastSecondaryEntry = teEntry;
					this.gestureNode.StartAzimuth = this.gestureNode.CurrentAzimuth = 0;
					this.gestureNode.StartInclination = this.gestureNode.CurrentInclination = 0;

					this.gestureNode.FlushTransformation();


					this.gestureNode.PrimaryTouchLocalPositionStart = this.gestureNode.PrimaryTouchLocalPositionCurrent;
					this.gestureNode.SetSecondaryTouchLocalPositionStart(teEntry);
					this.gestureNode.SecondaryTouchLocalPositionCurrent = this.gestureNode.SecondaryTouchLocalPositionStart;

					// Equal start points would make the pinch ratio divide by zero; an error is
					// logged, and TouchHasMoved skips the scale for this pair.
					if (this.gestureNode.PrimaryTouchLocalPositionStart == this.gestureNode.SecondaryTouchLocalPositionStart)
						VLog.Error(gestureNode, SR.E20602, VPopup.Never);
				}

				// A third touch matches neither branch and only reaches the base handler.
				base.TouchHasBegun(renderer, teEntry);
			}

			protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
			{
				// Unbound touches go straight to the base handler. For bound touches it updates
				// angles or pinch scale, runs the movement threshold check until processing
				// starts, then writes deltas into activeTransformation.
				Touch eventTouch = teEntry.Touch;
				if (eventTouch != this.gestureNode.PrimaryActiveTouch && eventTouch != this.gestureNode.SecondaryActiveTouch)
				{
					base.TouchHasMoved(renderer, teEntry);
					return;
				}

				// save latest touch entry
				if (eventTouch == this.gestureNode.PrimaryActiveTouch)
					lastPrimaryEntry = teEntry;
				else if (eventTouch == this.gestureNode.SecondaryActiveTouch)
					lastSecondaryEntry = teEntry;

				// Scale stays 1 unless two touches are bound, so one-touch moves write a neutral
				// ScaleAll.
				Single scale = 1f;

				if (eventTouch == this.gestureNode.PrimaryActiveTouch && this.gestureNode.SecondaryActiveTouch == null)
				{
					Single azimuth = 0;
					Single inclination = 0;
					// Current angles are replaced only when mapping succeeds; otherwise the
					// previous ones are kept.
					if (GestureObjectTransformable.MapTouchToOffAxisMapping(renderer.Device, this, teEntry, this.gestureNode.MappingScaleFactor, out azimuth, out inclination))
					{
						this.gestureNode.CurrentAzimuth = azimuth;
						this.gestureNode.CurrentInclination = inclination;
					}
					this.gestureNode.SetPrimaryTouchLocalPositionCurrent(teEntry);
				}
				else if (this.gestureNode.PrimaryActiveTouch != null && this.gestureNode.SecondaryActiveTouch != null)
				{
					// Only the moved touch's position is updated. Example: start points 0.2 apart
					// and current points 0.3 apart give a scale of 1.5.
					if (eventTouch == this.gestureNode.PrimaryActiveTouch || eventTouch == this.gestureNode.SecondaryActiveTouch)
					{
						// set new local touch position for given touch
						if (eventTouch == this.gestureNode.PrimaryActiveTouch)
							this.gestureNode.SetPrimaryTouchLocalPositionCurrent(teEntry);
						else
							this.gestureNode.SetSecondaryTouchLocalPositionCurrent(teEntry);

						// only calculate scale, if touch start points and touch current points are not identical (devision by zero)
						if (this.gestureNode.PrimaryTouchLocalPositionStart != this.gestureNode.SecondaryTouchLocalPositionStart)
							scale = Vector3.Distance(this.gestureNode.PrimaryTouchLocalPositionCurrent, this.gestureNode.SecondaryTouchLocalPositionCurrent) / Vector3.Distance(this.gestureNode.PrimaryTouchLocalPositionStart, this.gestureNode.SecondaryTouchLocalPositionStart);
					}
				}

				// Until IsGestureProcessing is set, movement is measured against a pixel
				// threshold. The replay from TouchHasEnded skips this check, so a touch that never
				// passed the threshold cannot start processing as it lifts.
				if (!bIsTouchEnding && !this.gestureNode.IsGestureProcessing)
				{
					Zalrafen.Kernel.Engine.Viewport clusterViewport;
					// Non-mouse touches are measured in the preview viewport when the pipe is in
					// Preview mode, otherwise in the device's cluster viewport; mouse input uses
					// VR_THRES_VP.
					if (teEntry.Type != Touch.TouchType.Mouse)
					{
						if (MachineManager.LocalInternal[gestureNode.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.Preview)
						{
							clusterViewport = MachineManager.LocalInternal[gestureNode.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
						}
						else
						{
							clusterViewport = renderer.Device.RenderSetupClusterViewport;
						}
					}
					else
					{
						clusterViewport = VR_THRES_VP;
					}

					var project = renderer.UriManager.GetProjectFile();
					var movementThreshold = project.Config.Gestures.MovementThresholdInPixels;
					// A threshold of zero starts processing on the first move.
					if (movementThreshold == 0)
					{
						this.gestureNode.IsGestureProcessing = true;	
						this.gestureNode.FlushTransformation();
					}
					else if (this.gestureNode.SecondaryActiveTouch == null)
					{
						var startPos = this.gestureNode.PrimaryTouchLocalPositionStart;
						var currentPos = this.gestureNode.PrimaryTouchLocalPositionCurrent;

						// Local positions are multiplied by the viewport size to get pixels, e.g.
						// on a viewport 1920 wide, a move from x 0.50 to 0.51 is 19.2 pixels,
						// enough for a threshold of 10.
						startPos.X *= clusterViewport.Width;
						startPos.Y *= clusterViewport.Height;
						currentPos.X *= clusterViewport.Width;
						currentPos.Y *= clusterViewport.Height;

						if (Vector3.Distance(startPos, currentPos) >= movementThreshold)
						{
							this.gestureNode.IsGestureProcessing = true;
							this.gestureNode.FlushTransformation();
						}
					}
					else
					{
						// For a pinch, both start points are pushed out from their midpoint by the
						// ratio of ComputeResultScaling at the current pinch and at a neutral one.
						// Either point's travel in pixels is then compared with the threshold.
						// Example: starts at x 0.4 and 0.6 with a factor of 1.1 move to 0.39 and
						// 0.61, 19.2 pixels each on a 1920 wide viewport. The viewport offset
						// cancels out in the distance.
						var resultScalingFactorStart = this.gestureNode.ComputeResultScaling(1);
						var resultScalingFactorCurrent = this.gestureNode.ComputeResultScaling(Vector3.Distance(this.gestureNode.PrimaryTouchLocalPositionCurrent, this.gestureNode.SecondaryTouchLocalPositionCurrent)
																								/ Vector3.Distance(this.gestureNode.PrimaryTouchLocalPositionStart, this.gestureNode.SecondaryTouchLocalPositionStart));
						var factorResultScaling = resultScalingFactorCurrent / resultScalingFactorStart;
						var centerPosition = (this.gestureNode.PrimaryTouchLocalPositionStart + this.gestureNode.SecondaryTouchLocalPositionStart) / 2;
						var resultPrimaryPosition = centerPosition + (this.gestureNode.PrimaryTouchLocalPositionStart - centerPosition) * factorResultScaling;
						var resultSecondaryPosition = centerPosition + (this.gestureNode.SecondaryTouchLocalPositionStart - centerPosition) * factorResultScaling;
						var startPrimaryPosition = new Vector3(this.gestureNode.PrimaryTouchLocalPositionStart.X * clusterViewport.Width + clusterViewport.X, this.gestureNode.PrimaryTouchLocalPositionStart.Y * clusterViewport.Height + clusterViewport.Y, 0);
						var resultPrimaryPos = new Vector3(resultPrimaryPosition.X * clusterViewport.Width + clusterViewport.X, resultPrimaryPosition.Y * clusterViewport.Height + clusterViewport.Y, 0);
						var startSecondaryPosition = new Vector3(this.gestureNode.SecondaryTouchLocalPositionStart.X * clusterViewport.Width + clusterViewport.X, this.gestureNode.SecondaryTouchLocalPositionStart.Y * clusterViewport.Height + clusterViewport.Y, 0);
						var resultSecondaryPos = new Vector3(resultSecondaryPosition.X * clusterViewport.Width + clusterViewport.X, resultSecondaryPosition.Y * clusterViewport.Height + clusterViewport.Y, 0);
						if (Vector3.Distance(startPrimaryPosition, resultPrimaryPos) >= movementThreshold || Vector3.Distance(startSecondaryPosition, resultSecondaryPos) >= movementThreshold)
						{
							this.gestureNode.IsGestureProcessing = true;
							this.gestureNode.FlushTransformation();
						}
					}

					// Once processing starts, start positions and angles are rebased to the
					// current ones. The motion spent crossing the threshold is therefore not
					// applied as a jump, and the rotation delta written below is zero for this
					// event. Exclusivity is requested for each bound touch.
					if (this.gestureNode.IsGestureProcessing)
					{
						this.gestureNode.PrimaryTouchLocalPositionStart = this.gestureNode.PrimaryTouchLocalPositionCurrent;
				
						renderer.InputManager.RequestExclusivityForTouch(renderer, this.gestureNode, this.gestureNode.PrimaryActiveTouch);
						
						if (this.gestureNode.SecondaryActiveTouch != null)
						{
							this.gestureNode.SecondaryTouchLocalPositionStart = this.gestureNode.SecondaryTouchLocalPositionCurrent;
							renderer.InputManager.RequestExclusivityForTouch(renderer, this.gestureNode, this.gestureNode.SecondaryActiveTouch);
						}

						this.gestureNode.StartAzimuth = this.gestureNode.CurrentAzimuth;
						this.gestureNode.StartInclination = this.gestureNode.CurrentInclination;
					}
				}
				if (this.gestureNode.IsGestureProcessing)
				{
					// Rotation is written as the delta since the start angles rather than
					// accumulated; UpdateUseMatrix clears the flag again after rebuilding.
					this.gestureNode.activeTransformation.YRot = this.gestureNode.CurrentAzimuth - this.gestureNode.StartAzimuth;
					this.gestureNode.activeTransformation.XRot = this.gestureNode.CurrentInclination - this.gestureNode.StartInclination;
					this.gestureNode.activeTransformation.ScaleAll = scale;
					this.gestureNode.MatrixRequiresUpdate = true;
				}

				// WrappingMode.None is useable when rotation values should be animated
				if(this.gestureNode.InputMappingWrap != TouchOrbit.WrappingMode.None)
				{
					// % keeps the sign, so -370 becomes -10 here; CalculateWrappedAngle maps the
					// published values further.
					this.gestureNode.activeTransformation.XRot = this.gestureNode.activeTransformation.XRot % 360;
					this.gestureNode.activeTransformation.YRot = this.gestureNode.activeTransformation.YRot % 360;
					this.gestureNode.activeTransformation.ZRot = this.gestureNode.activeTransformation.ZRot % 360;
				}

				base.TouchHasMoved(renderer, teEntry);
			}
			/// <summary>
			/// Unbound touches go straight to the base handler. For a bound touch, it applies the
			/// last position and then rebinds so that any remaining touch continues alone.
			/// </summary>
			protected override void TouchHasEnded(Zalrafen.Kernel.Gfx.VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
			{
				Touch eventTouch = teEntry.Touch;
				if (eventTouch != this.gestureNode.PrimaryActiveTouch && eventTouch != this.gestureNode.SecondaryActiveTouch)
				{
					base.TouchHasEnded(renderer, teEntry, isCanceled);
					return;
				}

				// The last position is replayed through TouchHasMoved with bIsTouchEnding set, so
				// it is applied if processing already runs but cannot start processing.
				bIsTouchEnding = true;
				TouchHasMoved(renderer, teEntry);
				bIsTouchEnding = false;

				if (eventTouch == this.gestureNode.PrimaryActiveTouch)
				{
					this.gestureNode.PrimaryActiveTouch = null;
					if (this.gestureNode.SecondaryActiveTouch != null)
					{
						// state parameters
						this.gestureNode.FlushTransformation();
						// The remaining touch is promoted to primary and its start is reset to
						// where it is. Angles are remapped from its last recorded event, so
						// one-touch rotation resumes from a zero delta.
						this.gestureNode.PrimaryActiveTouch = this.gestureNode.SecondaryActiveTouch;
						this.gestureNode.PrimaryTouchLocalPositionCurrent = this.gestureNode.SecondaryTouchLocalPositionCurrent;
						this.gestureNode.PrimaryTouchLocalPositionStart = this.gestureNode.PrimaryTouchLocalPositionCurrent;
						this.gestureNode.SecondaryActiveTouch = null;

						// transformation parameters
						Single azimuth = 0;
						Single inclination = 0;
						if (GestureObjectTransformable.MapTouchToOffAxisMapping(renderer.Device, this, this.lastSecondaryEntry, this.gestureNode.MappingScaleFactor, out azimuth, out inclination))
						{
							this.gestureNode.StartAzimuth = this.gestureNode.CurrentAzimuth = azimuth;
							this.gestureNode.StartInclination = this.gestureNode.CurrentInclination = inclination;
						}
					}
				}
				else if (eventTouch == this.gestureNode.SecondaryActiveTouch)
				{
					// Same rebasing when the second touch lifts: the primary continues alone from
					// its current position, with angles remapped from its last recorded event.
					this.gestureNode.FlushTransformation();
					this.gestureNode.PrimaryTouchLocalPositionStart = this.gestureNode.PrimaryTouchLocalPositionCurrent;
					
					this.gestureNode.SecondaryActiveTouch = null;
					Single azimuth = 0;
					Single inclination = 0;
					if (GestureObjectTransformable.MapTouchToOffAxisMapping(renderer.Device, this, this.lastPrimaryEntry, this.gestureNode.MappingScaleFactor, out azimuth, out inclination))
					{
						this.gestureNode.StartAzimuth = this.gestureNode.CurrentAzimuth = azimuth;
						this.gestureNode.StartInclination = this.gestureNode.CurrentInclination = inclination;
					}
				}

				// The base handler runs for every bound touch after the bindings are updated.
				base.TouchHasEnded(renderer, teEntry, isCanceled);
			}
		}
		#endregion
	}
	#endregion
}
