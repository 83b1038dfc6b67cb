/*
 * Turns a single touch into a rotation of a node around one axis of its parent's coordinate
 * system, chosen by InputMappingAxis. The public properties wrap V* fields built in the
 * constructor. ValidateComponent2 copies the reset and limit settings into base-class fields and
 * writes the wrapped final rotation back to Angle. The nested ABS class handles the touch stream.
 * On begin it captures one primary touch and its starting angle. On move it remaps the touch to an
 * angle, waits for a pixel threshold and writes the angle delta into activeTransformation. On end
 * it replays a last move before releasing the touch. Serialize and Deserialize must keep the same
 * field order.
 */
using System;
using System.ComponentModel;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;

// <inherits id="System.Classes/Modes/Gestures/GestureSingleTouchRotation" link="Templates/Class.htm#Visualization"/>
namespace Zalrafen.Basics
{
	[MetaData()]
	public partial class GestureSingleTouchRotation : GestureObjectTransformable, IValueGenerator
	{
		#region + Public Enums +

		/// <enum id="EZalrafenBasicsGestureSingleTouchRotationRotationAxis" namespace="global">
		/// <group>GestureSingleTouchRotation Enums &amp; Flags</group>
		/// <type kind="enum">Zalrafen.Basics.GestureSingleTouchRotation</type>
		/// <flags>Merged</flags>
		/// </enum>
		public enum RotationAxis : int
		{
			X = 0, //<value id="X">X</value> <text>The rotation happens around the X axis of the nodes parent coordinate system. Usually, the parent is the layer that contains the label.</text>
			Y = 1, //<value id="Y">Y</value> <text>The rotation happens around the Y axis of the nodes parent coordinate system. Usually, the parent is the layer that contains the label.</text>
			Z = 2 //<value id="Z">Z</value> <text>The rotation happens around the Z axis of the nodes parent coordinate system. Usually, the parent is the layer that contains the label.</text>
		};

		/// <enum id="EZalrafenBasicsGestureSingleTouchRotationRotationMappingMode" namespace="global">
		/// <group>GestureSingleTouchRotation Enums &amp; Flags</group>
		/// <type kind="enum">Zalrafen.Basics.GestureSingleTouchRotation</type>
		/// <flags>Merged</flags>
		/// </enum>
		public enum RotationMappingMode : int
		{
			/// <summary>
			/// OnAxis intersects the touch with the plane perpendicular to the axis and reads the
			/// angle around the axis. OffAxis builds a ray through the touch and measures where it
			/// meets a tangent line at distance MappingScaleFactor from the axis (see
			/// MapLocalPointToOffAxisMapping).
			/// </summary>
			OnAxis = 0, //<value id="OnAxis">OnAxis</value> <text>The rotation is computed based on the touch position mapped on the rotation axis</text>
			OffAxis = 1 //<value id="OffAxis">OffAxis</value> <text>The rotation is approximated based on the touch position mapped off the rotation axis</text>
		};

		/// <enum id="EZalrafenBasicsGestureSingleTouchRotationWrappingMode" namespace="global">
		/// <group>GestureSingleTouchRotation Enums &amp; Flags</group>
		/// <type kind="enum">Zalrafen.Basics.GestureSingleTouchRotation</type>
		/// <flags>Merged</flags>
		/// </enum>
		public enum WrappingMode : int
		{
			/// <summary>
			/// Wrapping is applied in CalculateWrappedAngle when Angle is filled. Any mode other
			/// than None also trims the activeTransformation rotations with % 360 during each move.
			/// </summary>
			None = 0, //<value id="None">None</value> <text>The angle is not wrapped</text>
			Unsigned = 1, //<value id="Unsigned">Unsigned</value> <text>The angle is wrapped to a positive number below 360 degree</text>
			Signed = 2 //<value id="Signed">Signed</value> <text>The angle is wrapped to a number in the range  -180 to 180 degree</text>
		};

		// ### /Enums ###
		#endregion

		// ### Fields ###

		#region + Fields +

		// Input Mapping
		protected VInt32 _InputMappingAxis;
		/// <summary>
		/// These fields hold enum settings as raw ints, and the properties cast them. An int
		/// outside an enum's values is therefore not rejected; it simply matches no case in the
		/// switches below.
		/// </summary>
		protected VInt32 _InputMappingMode;
		protected VInt32 _InputMappingWrap;

		// Limits
		protected VBoolean _LimitsActive;
		/// <summary>
		/// Values are in degrees. They are copied only into the base-class limits of the selected
		/// axis, and only while LimitsActive is true (see ValidateComponent2).
		/// </summary>
		protected VSingle _MinRotation;
		protected VSingle _MaxRotation;

		// Reset
		protected VSingle _ResetAngle;

		// Current
		protected VSingle _Angle;

		#endregion

		// ### /Fields ###

		// ### Members ###

		#region + Properties +

		// Input Mapping

		// <member name="InputMappingAxis" source="Zalrafen.Kernel/Core/Attributes/PropertyAttribute.cs" kind="member">
		// <summary>
		// Defines around which axis rotation is mapped in the coordinate system of the nodes parent.
		// </summary>
		// <type kind="enum">Zalrafen.Basics.GestureSingleTouchRotation.RotationAxis</type>
		// </member>
		[VCategory("InputMapping")]
		[DefaultValue(RotationAxis.Z)]
		public RotationAxis InputMappingAxis
		{
			// The value is cast without a range check. With an unknown value the axis switches in
			// ABS do nothing, so TouchHasBegun records angle 0 and moves rotate nothing.
			get { return (RotationAxis)_InputMappingAxis.Value; }
			set { _InputMappingAxis.SetValue((int)value); }
		}

		// <member name="InputMappingMode" source="Zalrafen.Kernel/Core/Attributes/PropertyAttribute.cs" kind="member">
		// <summary>
		// Defines how the touch actions should be mapped to the gesture.
		// </summary>
		// <type kind="enum">Zalrafen.Basics.GestureSingleTouchRotation.RotationMappingMode</type>
		// </member>
		[VCategory("InputMapping")]
		[DefaultValue(RotationMappingMode.OnAxis)]
		public RotationMappingMode InputMappingMode
		{
			// This is read on every begin and move, so changing it mid-touch switches the mapping
			// while StartAngle still comes from the previous one.
			get { return (RotationMappingMode)_InputMappingMode.Value; }
			set { _InputMappingMode.SetValue((int)value); }
		}

		// <member name="InputMappingWrap" source="Zalrafen.Kernel/Core/Attributes/PropertyAttribute.cs" kind="member">
		// <summary>
		// Defines how continuous wrapping should be mapped into specific wrap ranges
		// </summary>
		// <type kind="enum">Zalrafen.Basics.GestureSingleTouchRotation.WrappingMode</type>
		// </member>
		[VCategory("InputMapping")]
		[DefaultValue(WrappingMode.None)]
		public WrappingMode InputMappingWrap
		{
			get { return (WrappingMode)_InputMappingWrap.Value; }
			set { _InputMappingWrap.SetValue((int)value); }
		}

		// Limits

		// <member name="LimitsActive" source="Zalrafen.Kernel/Core/Attributes/PropertyAttribute.cs" kind="member">
		// <summary>
		// Enables or disables the minimum-maximum rotation limits on the selected rotation axis
		// </summary>
		// <type kind="">Zalrafen.Kernel.CModel.VBoolean</type>
		// </member>
		[VCategory("Limits")]
		[DefaultValue(false)]
		[Sort(0, 0)]
		public Boolean LimitsActive
		{
			// ValidateComponent2 reads this into useLimits. When it is false, the per-axis minimum
			// and maximum fields keep whatever values they already held.
			get { return _LimitsActive.Value; }
			set { _LimitsActive.SetValue(value); }
		}

		// <member name="MinRotation" source="Zalrafen.Kernel/Core/Attributes/PropertyAttribute.cs" kind="member">
		// <summary>
		// Mimimum value of rotation around the rotation axis in degrees
		// </summary>
		// <type kind="">Zalrafen.Kernel.CModel.VSingle</type>
		// </member>
		[VCategory("Limits")]
		[DefaultValue(-90.0f)]
		[Sort(1, 0)]
		public Single MinRotation
		{
			get { return _MinRotation.Value; }
			set { _MinRotation.SetValue(value); }
		}

		// <member name="MaxRotation" source="Zalrafen.Kernel/Core/Attributes/PropertyAttribute.cs" kind="member">
		// <summary>
		// Maximum value of rotation around the rotation axis in degrees
		// </summary>
		// <type kind="">Zalrafen.Kernel.CModel.VSingle</type>
		// </member>
		[VCategory("Limits")]
		[DefaultValue(90.0f)]
		[Sort(0, 0)]
		public Single MaxRotation
		{
			get { return _MaxRotation.Value; }
			set { _MaxRotation.SetValue(value); }
		}

		// Reset

		// <member name="ResetAngle" source="Zalrafen.Kernel/Core/Attributes/PropertyAttribute.cs" kind="member">
		// <summary>
		// Defines the target angle in degrees that the rotation axis will reset to
		// </summary>
		// <type kind="">Zalrafen.Kernel.CModel.VSingle</type>
		// </member>
		[VCategory("Reset")]
		[DefaultValue(0.0f)]
		[Sort(5, 0)]
		public Single ResetAngle
		{
			// A change to this value triggers the reset animation in ValidateComponent2, but only
			// while isResetAnimationActive is set.
			get { return _ResetAngle.Value; }
			set { _ResetAngle.SetValue(value); }
		}

		// Current

		// <member name="Angle" source="Zalrafen.Kernel/Core/Attributes/PropertyAttribute.cs" kind="member">
		// <summary>
		// Describes the angle under consideration of wrapping, limits and animations
		// </summary>
		// <type kind="">Zalrafen.Kernel.CModel.VSingle</type>
		// </member>
		[VBindable(VBindableSupport.Source)]
		[DefaultValue(0.0f)]
		[VCategory("Current")]
		public Single Angle
		{
			// ValidateComponent2 overwrites this from the final rotation whenever the Z group is
			// validated, so it acts as an output. OnDeserialization is the one place here that
			// reads it back into activeTransformation.
			get { return _Angle.Value; }
			set { _Angle.SetValue(value); }
		}

		// ### /Properties ###
		#endregion

        private float StartAngle { get; set; }
        /// <summary>
        /// StartAngle and CurrentAngle are degrees produced by the mapping functions, not read from
        /// the node. The applied rotation is always CurrentAngle - StartAngle, so StartAngle is
        /// moved to CurrentAngle whenever a fresh reference is needed: at touch begin, when the
        /// threshold is crossed with a nonzero threshold, and at touch end.
        /// </summary>
        private float CurrentAngle { get; set; }

		/// <summary>
		/// Indicates whether the gesture is active, i.e. a component has already started transforming.
		/// </summary>
		/// <seealso cref="GestureBase.IsGestureProcessing" />
		/// <seealso cref="IsTouchWhileResetAllowed"/>
		public override bool IsGestureActive=> PrimaryActiveTouch != null;
	}
	// ### /Members ###
}

// <constructor source="Zalrafen.Kernel/Core/Comps/MetaDataElement.cs">
namespace Zalrafen.Basics
{
	partial class GestureSingleTouchRotation
	{
		/// <summary>
		/// Initial values mirror the DefaultValue attributes: axis 2 is RotationAxis.Z, and 0 is
		/// OnAxis and WrappingMode.None. The settings are registered under BGroup.A | BGroup.Z.
		/// _Angle uses only BGroup.z, the same flag ValidateComponent2 raises when Angle changes.
		/// </summary>
		public GestureSingleTouchRotation(VSite site, string name) : base(site, name)
		{
			// Input Mapping
			_InputMappingAxis = new VInt32(BGroup.A | BGroup.Z, this, 2);
			_InputMappingMode = new VInt32(BGroup.A | BGroup.Z, this, 0);
			_InputMappingWrap = new VInt32(BGroup.A | BGroup.Z, this, 0);

			// Limits
			_LimitsActive = new VBoolean(BGroup.A | BGroup.Z, this, false);
			_MinRotation = new VSingle(BGroup.A | BGroup.Z, this, -90.0f);
			_MaxRotation = new VSingle(BGroup.A | BGroup.Z, this, 90.0f);

			// Reset
			_ResetAngle = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);

			// Current
			_Angle = new VSingle(BGroup.z, this, 0.0f);

			// Favorites
			_InputMappingAxis.Favored = true;
			_InputMappingMode.Favored = true;
			_Angle.Favored = true;

			// This tells the base class which property the gesture drives. OnDeserialization
			// assigns the same value again.
			tickProperty = TickPropertyType.Rotation;
		}
	}
}
// </constructor>

// <methods id="System.Classes/Modes/Gestures/GestureSingleTouchRotation">
namespace Zalrafen.Basics
{
	/// <part of="global::Zalrafen.Basics.GestureSingleTouchRotation" />
	public partial class GestureSingleTouchRotation : GestureObjectTransformable
	{
		#region - ABS -
		/// <summary>
		/// Per-node touch handler. All its state except bIsTouchEnding lives on gestureNode, so
		/// StartAngle, CurrentAngle, PrimaryActiveTouch and MappingScaleFactor are shared across
		/// the begin, move and end calls.
		/// </summary>
		private class ABS : GestureObjectTransformable.ABS
		{
			private GestureSingleTouchRotation gestureNode { get; set; }

			public ABS(GestureSingleTouchRotation gestureBase)
				: base(gestureBase)
			{
				this.gestureNode = gestureBase;
			}

			/// <summary>
			/// Only the primary touch counts as bound; further fingers on the node are not tracked
			/// by this gesture.
			/// </summary>
			public override bool HasBoundTouch(Touch touch)
			{
				return touch == gestureNode.PrimaryActiveTouch;
			}

			public override void ReleaseAllTouches()
			{
				// The primary touch is cleared before the base call, so IsGestureActive already
				// reads false while the base releases its touches.
				gestureNode.PrimaryActiveTouch = null;

				base.ReleaseAllTouches();
			}

            /// <summary>
            /// A touch is accepted purely by group filter; its type and method are ignored. Any
            /// shared bit between GroupFilter and touchGroup is enough for acceptance.
            /// </summary>
            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                return (gestureNode.GroupFilter & touchGroup) != 0;
            }

			protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
			{
                // While a reset blocks touches, this returns before the base call, so the base
                // never sees this touch begin.
                if (!gestureNode.IsTouchWhileResetAllowed()) return;

				// Only the first finger becomes primary. Later touches skip the mapping and go
				// straight to the base.
				if (gestureNode.PrimaryActiveTouch == null)
				{
					// This is called before the new touch and its reference angle are set. It is
					// the same call used when processing begins in TouchHasMoved and after
					// OnDeserialization fills activeTransformation.
					gestureNode.FlushTransformation();

					gestureNode.PrimaryActiveTouch = teEntry.Touch;
					// This is the radius of the touch from the gesture origin in gesture space; a
					// touch at gesture-space (3, 4, 0) gives 5. It serves as the circle radius for
					// the threshold test and as the tangent-line distance for off-axis mapping.
					gestureNode.MappingScaleFactor = TransformWorldToGestureSpace(teEntry.WorldPosition).Length();
		
					// For off-axis mapping the radius is negated when the touch lies on the far
					// side of the origin as seen from the camera. In that case the vectors
					// origin-to-touch and origin-to-viewer point apart and their dot product is
					// negative.
					if (gestureNode.InputMappingMode == RotationMappingMode.OffAxis)
					{
						// The gesture origin and the camera position are both taken to world space
						// to build the two vectors for the side test.
						Vector3 mappingPlaneOrigin = TransformGestureToWorldSpace(new Vector3(0.0f, 0.0f, 0.0f));
						Vector3 viewPosition = TransformViewToWorldSpace(new Vector3(0, 0, 0));

						Vector3 directionToView = Vector3.Subtract(teEntry.WorldPosition, mappingPlaneOrigin);                    
						Vector3 directionCentreToView = Vector3.Subtract(viewPosition, mappingPlaneOrigin);
						if (Vector3.Dot(directionToView, directionCentreToView) < 0.0f)
						{
							gestureNode.MappingScaleFactor *= -1.0f;
						}
					}

					// This is necessary for touch position change computation!!!
					this.UpdateLocalPlaneOffsets(teEntry.WorldPosition);

                    // mappedValue stays 0 if the axis matches no case. The bool results of the
                    // mapping calls are not checked here, so whatever they output becomes the
                    // reference angle.
                    float mappedValue = 0.0f;
					switch (gestureNode.InputMappingAxis)
					{
						case RotationAxis.X:
							if (gestureNode.InputMappingMode == RotationMappingMode.OnAxis)
							{
								Vector3 mappedTouchPosition;
								this.MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.YZ, out mappedTouchPosition);
								this.MapLocalPointToRadialMapping(mappedTouchPosition.Y, mappedTouchPosition.Z, gestureNode.CurrentAngle, out mappedValue);
							}
							else
							{
								this.MapLocalPointToOffAxisMapping(renderer.Device, teEntry, RotationAxis.X, gestureNode.MappingScaleFactor, out mappedValue);
							}
							break;
						case RotationAxis.Y:
							if (gestureNode.InputMappingMode == RotationMappingMode.OnAxis)
							{
								Vector3 mappedTouchPosition;
								this.MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XZ, out mappedTouchPosition);
								// The Y case negates Z both here and in the threshold circle
								// points, so the two stay consistent for this axis.
								this.MapLocalPointToRadialMapping(mappedTouchPosition.X, -1.0f * mappedTouchPosition.Z, gestureNode.CurrentAngle, out mappedValue);
							}
							else
							{
								this.MapLocalPointToOffAxisMapping(renderer.Device, teEntry, RotationAxis.Y, gestureNode.MappingScaleFactor, out mappedValue);
							}
							break;
						case RotationAxis.Z:
							if (gestureNode.InputMappingMode == RotationMappingMode.OnAxis)
							{
								Vector3 mappedTouchPosition;
								this.MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out mappedTouchPosition);
								this.MapLocalPointToRadialMapping(mappedTouchPosition.X, mappedTouchPosition.Y, gestureNode.CurrentAngle, out mappedValue);
							}
							else
							{
								this.MapLocalPointToOffAxisMapping(renderer.Device, teEntry, RotationAxis.Z, gestureNode.MappingScaleFactor, out mappedValue);
							}
							break;
					}

                    // Both angles start equal, so the first move measures its delta from exactly
                    // where the finger landed.
                    gestureNode.StartAngle = gestureNode.CurrentAngle = mappedValue;
				}

				base.TouchHasBegun(renderer, teEntry);
			}

            /// <summary>
            /// This is true only while TouchHasEnded replays a final move. It keeps that replay
            /// from starting the gesture and from requesting exclusivity.
            /// </summary>
            private bool bIsTouchEnding = false;
			protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
			{
                // Moves of non-primary touches only reach the base call at the end.
                if (teEntry.Touch == gestureNode.PrimaryActiveTouch)
				{
					// Find plane on which to perform gesture using the starting point
					switch (gestureNode.InputMappingAxis)
					{
						case RotationAxis.X:
							if (gestureNode.InputMappingMode == RotationMappingMode.OnAxis)
							{
								Vector3 mappedTouchPosition;
                                float angle;
								// If either mapping step fails, CurrentAngle keeps its previous
								// value, so a frame whose touch cannot be mapped applies no new
								// rotation.
								if (this.MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.YZ, out mappedTouchPosition) &&
									this.MapLocalPointToRadialMapping(mappedTouchPosition.Y, mappedTouchPosition.Z, gestureNode.CurrentAngle, out angle))
								{
									gestureNode.CurrentAngle = angle;
								}
							}
							else
							{
								float angle;
								// The mapping returns false for a zero radius or a ray along the
								// positive axis; CurrentAngle is then left unchanged.
								if (MapLocalPointToOffAxisMapping(renderer.Device, teEntry, RotationAxis.X, gestureNode.MappingScaleFactor, out angle))
								{
									gestureNode.CurrentAngle = angle;
								}
							}
							break;
						case RotationAxis.Y:
							if (gestureNode.InputMappingMode == RotationMappingMode.OnAxis)
							{
								Vector3 mappedTouchPosition;
                                float angle;
								if (this.MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XZ, out mappedTouchPosition) &&
									this.MapLocalPointToRadialMapping(mappedTouchPosition.X, -1.0f * mappedTouchPosition.Z, gestureNode.CurrentAngle, out angle))
								{
									gestureNode.CurrentAngle = angle;
								}
							}
							else
							{
								float angle;
								if (MapLocalPointToOffAxisMapping(renderer.Device, teEntry, RotationAxis.Y, gestureNode.MappingScaleFactor, out angle))
								{
									gestureNode.CurrentAngle = angle;
								}
							}
							break;
						case RotationAxis.Z:
							if (gestureNode.InputMappingMode == RotationMappingMode.OnAxis)
							{
								Vector3 mappedTouchPosition;
                                float angle;
								if (this.MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out mappedTouchPosition) &&
									this.MapLocalPointToRadialMapping(mappedTouchPosition.X, mappedTouchPosition.Y, gestureNode.CurrentAngle, out angle))
								{
									gestureNode.CurrentAngle = angle;
								}
							}
							else
							{
								float angle;
								if (MapLocalPointToOffAxisMapping(renderer.Device, teEntry, RotationAxis.Z, gestureNode.MappingScaleFactor, out angle))
								{
									gestureNode.CurrentAngle = angle;
								}
							}
							break;
					}
                    
                    // This is the movement threshold in screen pixels from the project
                    // configuration. A threshold of 0 starts the gesture on the first move.
                    float threshold = renderer.UriManager.GetProjectFile().Config.Gestures.MovementThresholdInPixels;
					switch (gestureNode.InputMappingAxis)
					{
						case RotationAxis.X:
							// This block runs until the threshold is crossed once. After that,
							// IsGestureProcessing skips it for the rest of the touch.
							if (!gestureNode.IsGestureProcessing && !bIsTouchEnding)
							{
								if (threshold == 0.0f)
								{
									gestureNode.IsGestureProcessing = true;
	
									gestureNode.FlushTransformation();
								}
								else
								{
									// The start and end angles pass through
									// ComputeResultRotationX, then become points on a circle of
									// radius MappingScaleFactor in the YZ plane. For example,
									// start 0 and end 90 with radius 2 give (0, 2, 0) and (0, 0,
									// 2).
									float start = gestureNode.ComputeResultRotationX(0.0f) + gestureNode.StartAngle;
									float end = gestureNode.ComputeResultRotationX(gestureNode.CurrentAngle - gestureNode.StartAngle) + gestureNode.StartAngle;
	
									Vector3 startPoint = new Vector3(0.0f, 
                                        (float)Math.Cos((start * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor,
                                        (float)Math.Sin((start * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor);
									Vector3 endPoint = new Vector3(0.0f,
                                        (float)Math.Cos((end * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor,
                                        (float)Math.Sin((end * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor);

									Matrix absoluteWorldMatrix = this.RetrieveAbsoluteWorldMatrix(true);
									Matrix absoluteProjectionMatrix = this.RetrieveAbsoluteProjectionMatrix(true, renderer.Device);
									Matrix absoluteViewMatrix = this.RetrieveAbsoluteViewMatrix(true);
									// The matrices are combined as world, then view, then
									// projection, so Vector3.Project below maps gesture-space
									// points to screen pixels.
									Matrix combinedTransformation = Matrix.Multiply(absoluteWorldMatrix, Matrix.Multiply(absoluteViewMatrix, absoluteProjectionMatrix));
	
									Viewport viewport;
                                    // For virtual touches this axis uses the fixed viewport
                                    // VR_THRES_VP instead of the node's own viewport.
                                    if (teEntry.Type != Touch.TouchType.Virtual)
                                    {
                                        viewport = this.RetrieveAbsoluteViewport(true, renderer.Device);
                                    }
                                    else
                                    {
                                        viewport = VR_THRES_VP;
                                    }

									Vector3 startUnprojected = Vector3.Project(startPoint,
										viewport.X, viewport.Y, viewport.Width, viewport.Height, 0.0f, 1.0f,
										combinedTransformation);
									Vector3 endUnprojected = Vector3.Project(endPoint,
										viewport.X, viewport.Y, viewport.Width, viewport.Height, 0.0f, 1.0f,
										combinedTransformation);

									// This is the distance between the two screen positions in
									// pixels, and reaching the threshold starts processing. With
									// threshold 10, points 12 pixels apart start the gesture and
									// points 8 pixels apart do not.
									if (Vector3.Distance(startUnprojected, endUnprojected) >= threshold)
									{
										gestureNode.IsGestureProcessing = true;
	
										gestureNode.FlushTransformation();
									}
								}
	
								// First frame the gesture is processing we reset the offset on angle to not get a jump
								// It will still move the offset from first frame detection in a threshold gesture
								if (gestureNode.IsGestureProcessing)
								{
									// This is skipped for threshold 0, so the first move's full
									// delta from the touch-down angle is applied.
									if (threshold > 0.0f)
									{
										gestureNode.StartAngle = gestureNode.CurrentAngle;
									}
	
									// Once processing starts, this asks the input manager to give
									// this touch to this gesture alone.
									renderer.InputManager.RequestExclusivityForTouch(renderer, gestureNode, teEntry.Touch);
								}
							}
	
							// The applied rotation is the difference from the reference angle, not
							// the absolute mapped angle.
							if (gestureNode.IsGestureProcessing)
							{
								gestureNode.activeTransformation.XRot = gestureNode.CurrentAngle - gestureNode.StartAngle;
								gestureNode.MatrixRequiresUpdate = true;
							}
							break;
						case RotationAxis.Y:
							if (!gestureNode.IsGestureProcessing && !bIsTouchEnding)
							{
								if (threshold == 0.0f)
								{
									gestureNode.IsGestureProcessing = true;
	
									gestureNode.FlushTransformation();
								}
								else
								{
									// This is the same test as for the X axis, done in the XZ
									// plane with Z negated to match the Y mapping.
									float start = gestureNode.ComputeResultRotationY(0.0f) + gestureNode.StartAngle;
									float end = gestureNode.ComputeResultRotationY(gestureNode.CurrentAngle - gestureNode.StartAngle) + gestureNode.StartAngle;
	
									Vector3 startPoint = new Vector3(
                                        (float)Math.Cos((start * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor,
                                        0.0f, 
                                        -1.0f * (float)Math.Sin((start * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor);
									Vector3 endPoint = new Vector3(
                                        (float)Math.Cos((end * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor,
                                        0.0f, 
                                        -1.0f * (float)Math.Sin((end * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor);
	
									Matrix absoluteWorldMatrix = this.RetrieveAbsoluteWorldMatrix(true);
									Matrix absoluteProjectionMatrix = this.RetrieveAbsoluteProjectionMatrix(true, renderer.Device);
									Matrix absoluteViewMatrix = this.RetrieveAbsoluteViewMatrix(true);
									Viewport viewport = this.RetrieveAbsoluteViewport(true, renderer.Device);
									Matrix combinedTransformation = Matrix.Multiply(absoluteWorldMatrix, Matrix.Multiply(absoluteViewMatrix, absoluteProjectionMatrix));
	
									Vector3 startUnprojected = Vector3.Project(startPoint,
										viewport.X, viewport.Y, viewport.Width, viewport.Height, 0.0f, 1.0f,
										combinedTransformation);
									Vector3 endUnprojected = Vector3.Project(endPoint,
										viewport.X, viewport.Y, viewport.Width, viewport.Height, 0.0f, 1.0f,
										combinedTransformation);
	
									if (Vector3.Distance(startUnprojected, endUnprojected) >= threshold)
									{
										gestureNode.IsGestureProcessing = true;
	
										gestureNode.FlushTransformation();
									}
								}
	
								// First frame the gesture is processing we reset the offset on angle to not get a jump
								// It will still move the offset from first frame detection in a threshold gesture
								if (gestureNode.IsGestureProcessing)
								{
									if (threshold > 0.0f)
									{
										gestureNode.StartAngle = gestureNode.CurrentAngle;
									}
	
									renderer.InputManager.RequestExclusivityForTouch(renderer, gestureNode, teEntry.Touch);
								}
							}
	
							if (gestureNode.IsGestureProcessing)
							{
								gestureNode.activeTransformation.YRot = gestureNode.CurrentAngle - gestureNode.StartAngle;
								gestureNode.MatrixRequiresUpdate = true;
							}
							break;
						case RotationAxis.Z:
							if (!gestureNode.IsGestureProcessing && !bIsTouchEnding)
							{
								if (threshold == 0.0f)
								{
									gestureNode.IsGestureProcessing = true;
	
									gestureNode.FlushTransformation();
								}
								else
								{
									// This is the same test done in the XY plane, using
									// ComputeResultRotationZ.
									float start = gestureNode.ComputeResultRotationZ(0.0f) + gestureNode.StartAngle;
									float end = gestureNode.ComputeResultRotationZ(gestureNode.CurrentAngle - gestureNode.StartAngle) + gestureNode.StartAngle;
	
									Vector3 startPoint = new Vector3(
                                        (float)Math.Cos((start * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor,
                                        (float)Math.Sin((start * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor, 
                                        0.0f);
									Vector3 endPoint = new Vector3(
                                        (float)Math.Cos((end * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor,
                                        (float)Math.Sin((end * Math.PI) / 180.0f) * gestureNode.MappingScaleFactor, 
                                        0.0f);
	
									Matrix absoluteWorldMatrix = this.RetrieveAbsoluteWorldMatrix(true);
									Matrix absoluteProjectionMatrix = this.RetrieveAbsoluteProjectionMatrix(true, renderer.Device);
									Matrix absoluteViewMatrix = this.RetrieveAbsoluteViewMatrix(true);
									Viewport viewport = this.RetrieveAbsoluteViewport(true, renderer.Device);
									Matrix combinedTransformation = Matrix.Multiply(absoluteWorldMatrix, Matrix.Multiply(absoluteViewMatrix, absoluteProjectionMatrix));
	
									Vector3 startUnprojected = Vector3.Project(startPoint,
										viewport.X, viewport.Y, viewport.Width, viewport.Height, 0.0f, 1.0f,
										combinedTransformation);
									Vector3 endUnprojected = Vector3.Project(endPoint,
										viewport.X, viewport.Y, viewport.Width, viewport.Height, 0.0f, 1.0f,
										combinedTransformation);
	
									if (Vector3.Distance(startUnprojected, endUnprojected) >= threshold)
									{
										gestureNode.IsGestureProcessing = true;
	
										gestureNode.FlushTransformation();
									}
								}
	
								// First frame the gesture is processing we reset the offset on angle to not get a jump
								// It will still move the offset from first frame detection in a threshold gesture
								if (gestureNode.IsGestureProcessing)
								{
									if (threshold > 0.0f)
									{
										gestureNode.StartAngle = gestureNode.CurrentAngle;
									}
	
									renderer.InputManager.RequestExclusivityForTouch(renderer, gestureNode, teEntry.Touch);
								}
							}
	
							if (gestureNode.IsGestureProcessing)
							{
								gestureNode.activeTransformation.ZRot = gestureNode.CurrentAngle - gestureNode.StartAngle;
								gestureNode.MatrixRequiresUpdate = true;
							}
							break;
					}

					// Do some preliminary wrapping in case the angle goes into the hundreds
					// this is for the purpose of exposing unwrapped accumulation to the angle property
					if (gestureNode.InputMappingWrap != WrappingMode.None)
					{
                        // % keeps the sign of the dividend: 725 becomes 5 and -400 becomes -40.
                        // All three axes are trimmed, not only the mapped one.
                        gestureNode.activeTransformation.XRot = gestureNode.activeTransformation.XRot % 360.0f;
                        gestureNode.activeTransformation.YRot = gestureNode.activeTransformation.YRot % 360.0f;
                        gestureNode.activeTransformation.ZRot = gestureNode.activeTransformation.ZRot % 360.0f;
					}
				}

				// The base receives every move, whether or not it belongs to the primary touch.
				base.TouchHasMoved(renderer, teEntry);
			}

			protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
			{
				// The final position is replayed through TouchHasMoved before the primary touch is
				// cleared, because TouchHasMoved ignores any touch that is not primary.
				if (teEntry.Touch == gestureNode.PrimaryActiveTouch)
				{
		            bIsTouchEnding = true;
		            // The replay also calls base.TouchHasMoved once more for this end event,
		            // before base.TouchHasEnded below.
		            this.TouchHasMoved(renderer, teEntry);
		            gestureNode.PrimaryActiveTouch = null;
                    // Resetting the reference means a later touch-down starts with no leftover
                    // delta; bIsTouchEnding is then cleared for the next touch.
                    gestureNode.StartAngle = gestureNode.CurrentAngle;
		            bIsTouchEnding = false; 
				}

				base.TouchHasEnded(renderer, teEntry, isCanceled);
			}

			/// <summary>
			/// Computes an angle for a touch that need not lie in the rotation plane. It builds a
			/// ray through the touch in object space, intersects it with a plane through a tangent
			/// line at distance scalingFactor from the axis, and turns the offset along that line
			/// into degrees. It returns false with angle 0 when no mapping is possible.
			/// </summary>
			protected bool MapLocalPointToOffAxisMapping(VDevice device, DeviceMultiTouch.TouchEventEntry teEntry, RotationAxis axis, float scalingFactor, out float angle)
			{
				// A zero radius would divide by zero in the score below.
				if (scalingFactor == 0.0f)
				{
					angle = 0.0f;

					return false;
				}

                Vector3 rayOrigin, rayDirection;
				Matrix worldMatrix = RetrieveAbsoluteWorldMatrix(true);
                // Real touches are turned into a ray by unprojecting the touch at depth 0 and
                // depth 1. Virtual touches supply their ray directly.
                if (teEntry.Type != Touch.TouchType.Virtual)
                {
                    Matrix projectionMatrix = this.RetrieveAbsoluteProjectionMatrix(true, device);
                    Matrix viewMatrix = this.RetrieveAbsoluteViewMatrix(true);

                    Viewport absoluteViewport;
                    // In preview mode the cluster preview viewport sizes the touch; otherwise the
                    // device's cluster viewport does.
                    if (MachineManager.LocalInternal[Linkable.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.Preview)
                        absoluteViewport = MachineManager.LocalInternal[Linkable.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
                    else
                        absoluteViewport = device.RenderSetupClusterViewport;

                    Viewport viewport = this.RetrieveAbsoluteViewport(true, device, true);

                    // teEntry.X and Y are multiplied by the viewport size, so they are treated as
                    // fractions of it: 0.5 on a 1920-wide viewport gives pixel 960.
                    Vector2 p = new Vector2(teEntry.X * absoluteViewport.Width, teEntry.Y * absoluteViewport.Height);

                    rayOrigin = new Vector3(p.X, p.Y, 0.0f);
                    Vector3 end = new Vector3(p.X, p.Y, 1.0f);

                    // worldMatrix is part of the unprojection, so the origin and direction come
                    // out in the node's object space, where the rotation axes are the unit vectors
                    // used below.
                    rayOrigin = VMath.Unproject(rayOrigin, viewport, projectionMatrix, viewMatrix, worldMatrix);
                    end = VMath.Unproject(end, viewport, projectionMatrix, viewMatrix, worldMatrix);

                    // The direction runs from the near point to the far point and is normalized
                    // below.
                    rayDirection = end - rayOrigin;
                }
                else
                {
                    teEntry.GetRayVectorsInObjectSpace(ref worldMatrix, out rayOrigin, out rayDirection);
                }

				Vector3 normalizedRayDirection = rayDirection;
				normalizedRayDirection.Normalize();

				// Check if touch is parallel to rotation axis
				if ((axis == RotationAxis.Z && Math.Abs(normalizedRayDirection.Z - 1.0f) < float.Epsilon) ||
					(axis == RotationAxis.Y && Math.Abs(normalizedRayDirection.Y - 1.0f) < float.Epsilon) ||
					(axis == RotationAxis.X && Math.Abs(normalizedRayDirection.X - 1.0f) < float.Epsilon))
				{
					// Only a ray pointing along the positive rotation axis counts as parallel
					// here. For such a ray the cross products below would be zero.
					angle = 0.0f;

					return false;
				}

				// tangentDirection is perpendicular to both the ray and the axis.
				// tangentLineDifferenceDirection is perpendicular to the axis and the tangent, so
				// it lies in the rotation plane. The Z case crosses in the opposite order from X
				// and Y, which flips the sign of its tangent.
				Vector3 tangentDirection, tangentLineDifferenceDirection;
				switch (axis)
				{
					case RotationAxis.X:
						tangentDirection = Vector3.Cross(normalizedRayDirection, new Vector3(1.0f, 0.0f, 0.0f));
						tangentDirection.Normalize();
						tangentLineDifferenceDirection = Vector3.Cross(new Vector3(1.0f, 0.0f, 0.0f), tangentDirection);
						break;
					case RotationAxis.Y:
						tangentDirection = Vector3.Cross(normalizedRayDirection, new Vector3(0.0f, 1.0f, 0.0f));
						tangentDirection.Normalize();
						tangentLineDifferenceDirection = Vector3.Cross(new Vector3(0.0f , 1.0f, 0.0f), tangentDirection);
						break;
					case RotationAxis.Z:
						tangentDirection = Vector3.Cross(new Vector3(0.0f, 0.0f, 1.0f), normalizedRayDirection);
						tangentDirection.Normalize();
						tangentLineDifferenceDirection = Vector3.Cross(new Vector3(0.0f, 0.0f, 1.0f), tangentDirection);
						break;
					default:
						tangentDirection = new Vector3(0.0f, 0.0f, 0.0f);
						tangentLineDifferenceDirection = new Vector3(0.0f, 0.0f, 0.0f);
						break;
				}

				// Get the t in the ray equation q = p + t * v that corresponds to the needed affine coordinate to compute the desired value
				float t = -1.0f * (Vector3.Dot(rayOrigin, tangentLineDifferenceDirection) + scalingFactor) / Vector3.Dot(normalizedRayDirection, tangentLineDifferenceDirection);

				// Compute q, the 3D coordinate of the intersection by computing the ray equation
				Vector3 q = rayOrigin + t * normalizedRayDirection;

				// Compute the score by projecting the intersection onto the tangent line and dividing by the tangent vector's length
				float score = Vector3.Dot(q, tangentDirection) / scalingFactor;

				// The score is the hit's offset along the tangent line in units of the radius. A
				// hit 1 unit along the tangent with radius 2 gives 0.5, which maps to 30 degrees.
				MapLocalPointToAngleMapping(score, out angle);

				return true;
			}

			/// <summary>
			/// Inside ±0.70710677 (sin 45°) the score maps through arcsine. Outside it continues
			/// linearly at 90 degrees per unit from ±45, so the result is continuous at the
			/// boundary and stays defined past ±1, where Asin would return NaN. Examples: 0.5 gives
			/// 30, 1.0 gives about 71.36, and -1.0 gives about -71.36.
			/// </summary>
			protected static void MapLocalPointToAngleMapping(float localPosition, out float mappedValue)
			{
				if (localPosition >= -0.70710677f && localPosition <= 0.70710677f)
				{
					mappedValue = (float)(Math.Asin(localPosition) / Math.PI * 180.0);
				}
				else
				{
					if (localPosition > 0.0)
					{
						mappedValue = 90.0f * (localPosition - 0.70710677f) + 45.0f;
					}
					else
					{
						mappedValue = 90.0f * (localPosition + 0.70710677f) - 45.0f;
					}
				}
			}
		}
		#endregion
	}
}
// </methods>

// <cons id="Zalrafen.Basics.GestureSingleTouchRotation">
namespace Zalrafen.Basics
{
	partial class GestureSingleTouchRotation
	{
		/// <summary>
		/// Writes version 3, then the fields in a fixed order with Angle before ResetAngle.
		/// Deserialize must read them back in exactly this order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion((byte)3);

			// Input Mapping
			serializer.Write(_InputMappingAxis);
			serializer.Write(_InputMappingMode);
			serializer.Write(_InputMappingWrap);

			// Limits
			serializer.Write(_LimitsActive);
			serializer.Write(_MinRotation);
			serializer.Write(_MaxRotation);

			// Current
			serializer.Write(_Angle);

			// Reset
			serializer.Write(_ResetAngle);
		}

		/// <summary>
		/// Each V* field is replaced with the deserialized object rather than having values copied
		/// into it. The reads follow Serialize's order after checking the same version 3.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion((byte)3);

			// Input Mapping
			_InputMappingAxis = (VInt32)deserializer.ReadObject();
			_InputMappingMode = (VInt32)deserializer.ReadObject();
			_InputMappingWrap = (VInt32)deserializer.ReadObject();

			// Limits
			_LimitsActive = (VBoolean)deserializer.ReadObject();
			_MinRotation = (VSingle)deserializer.ReadObject();
			_MaxRotation = (VSingle)deserializer.ReadObject();

			// Current
			_Angle = (VSingle)deserializer.ReadObject();

			// Reset
			_ResetAngle = (VSingle)deserializer.ReadObject();
		}

		/// <summary>
		/// The transformation is rebuilt from the stored Angle. activeTransformation is set to
		/// identity, the saved angle goes onto the mapped axis only, and the result is flushed.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			tickProperty = TickPropertyType.Rotation;

			// Convert new rotation properties to old rotation content (old files contain X=0,Y=0,Z=0)
            this.activeTransformation.SetToIdentity();
			switch (InputMappingAxis)
			{
				case RotationAxis.X:
					this.activeTransformation.XRot = _Angle.Value;
					break;
				case RotationAxis.Y:
					this.activeTransformation.YRot = _Angle.Value;
					break;
				case RotationAxis.Z:
					this.activeTransformation.ZRot = _Angle.Value;
					break;
			}

			this.FlushTransformation();
		}

		/// <summary>
		/// Signed examples: 370 becomes 10, 200 becomes -160 and -200 becomes 160. Because % keeps
		/// the sign, both branches are needed, and exactly 180 and -180 are returned unchanged.
		/// Unsigned examples: -30 becomes 330 and 720 becomes 0.
		/// </summary>
		protected override float CalculateWrappedAngle(float angle)
		{
			switch (InputMappingWrap)
			{
				case WrappingMode.None:
					return angle;
				case WrappingMode.Signed:
					angle %= 360.0f;
					if (angle > 180.0f)
					{
						return angle - 360.0f;
					}
					else if (angle < -180.0f)
					{
						return angle + 360.0f;
					}
					else
					{
						return angle;
					}
				case WrappingMode.Unsigned:
					angle %= 360.0f;
					if (angle < 0.0f)
					{
						return angle + 360.0f;
					}
					else
					{
						return angle;
					}
				default:
					return angle;
			}
		}

		/// <summary>
		/// Group A pushes the reset and limit settings into base-class fields before the base
		/// validation. Group Z afterwards reads the final rotation back into Angle.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Update reset settings
				bool requiresResetAnimation = false;
				switch (InputMappingAxis)
				{
					case RotationAxis.X:
						this.ResetRotY();
						this.ResetRotZ();

						// The new target is compared with the old reset value before the next line
						// overwrites it. The other two axes get reset target 0.
						requiresResetAnimation = !(rotXReset == _ResetAngle.Value);
						(rotXReset, rotYReset, rotZReset) = (_ResetAngle.Value, 0.0f, 0.0f);
						break;
					case RotationAxis.Y:
						this.ResetRotX();
						this.ResetRotZ();

						requiresResetAnimation = !(rotYReset == _ResetAngle.Value);
						(rotXReset, rotYReset, rotZReset) = (0.0f, _ResetAngle.Value, 0.0f);
						break;
					case RotationAxis.Z:
						this.ResetRotX();
						this.ResetRotY();

						requiresResetAnimation = !(rotZReset == _ResetAngle.Value);
						(rotXReset, rotYReset, rotZReset) = (0.0f, 0.0f, _ResetAngle.Value);
						break;
				}
				// A reset animation starts only when reset animations are enabled and the target
				// angle actually changed.
				if ((isResetAnimationActive) && requiresResetAnimation) this.startResetAnimation = true;

				// Update limit settings
				this.useLimits = _LimitsActive.Value;
				if (useLimits)
				{
					switch (InputMappingAxis)
					{
						case RotationAxis.X:
							rotXMinimum = _MinRotation.Value;
							rotXMaximum = _MaxRotation.Value;
							// Single.MinValue and Single.MaxValue leave the two unselected axes
							// effectively unbounded.
							rotYMinimum = Single.MinValue;
							rotYMaximum = Single.MaxValue;
							rotZMinimum = Single.MinValue;
							rotZMaximum = Single.MaxValue;
							break;
						case RotationAxis.Y:
							rotXMinimum = Single.MinValue;
							rotXMaximum = Single.MaxValue;
							rotYMinimum = _MinRotation.Value;
							rotYMaximum = _MaxRotation.Value;
							rotZMinimum = Single.MinValue;
							rotZMaximum = Single.MaxValue;
							break;
						case RotationAxis.Z:
							rotXMinimum = Single.MinValue;
							rotXMaximum = Single.MaxValue;
							rotYMinimum = Single.MinValue;
							rotYMaximum = Single.MaxValue;
							rotZMinimum = _MinRotation.Value;
							rotZMaximum = _MaxRotation.Value;
							break;
					}
				}
			}

			// The base validation runs between the two parts, so it sees the reset and limit
			// values just updated.
			groups = base.ValidateComponent2(renderer, device, groups);

			if ((groups & BGroup.Z) != 0)
			{
				// Retrieve current angle from gesture
				switch (InputMappingAxis)
				{
					case RotationAxis.X:
						// BGroup.z is added only when SetValue returns true. For example,
						// RotationFinalX of 370 with Signed wrapping stores 10.
						if (_Angle.SetValue(CalculateWrappedAngle(RotationFinalX))) groups |= BGroup.z;
						break;
					case RotationAxis.Y:
						if (_Angle.SetValue(CalculateWrappedAngle(RotationFinalY))) groups |= BGroup.z;
						break;
					case RotationAxis.Z:
						if (_Angle.SetValue(CalculateWrappedAngle(RotationFinalZ))) groups |= BGroup.z;
						break;
				}
			}

			return groups;
		}
		protected override void OnGestureReset()
		{
			base.OnGestureReset();

			// Clearing the touch after the base reset also makes IsGestureActive false.
			this.PrimaryActiveTouch = null;
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			// Each call builds a new ABS bound to this node, and that ABS reads and writes the
			// node's touch and angle state directly.
			return new ABS(this);
		}
	}
}
// </cons>
