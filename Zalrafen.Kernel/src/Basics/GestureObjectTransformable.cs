/*
 * Turns touch and VR-controller gestures into a translation, Euler rotation, quaternion rotation
 * and uniform scale, and keeps the object moving after release through decaying inertia, snapping
 * to evenly spaced ticks, or an eased animation back to reset values. The motion lives in two
 * TransformationData records: activeTransformation holds the phase in progress and
 * completedTransformation the accumulated result, and FlushTransformation folds the first into the
 * second. ValidateComponent2 is the per-frame step: it advances the reset animation, chooses
 * between inertia and tick attraction, rebuilds useMatrix, fires MotionStopped and samples a short
 * time-window cache that supplies release velocities. The nested ABS node multiplies useMatrix
 * into its world matrix and reports touch begin, move and end back through shared flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing;

using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Tools;

using Quaternion = SlimDX.Quaternion;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
    [CustomVerbs("Zalrafen.Designer.Wizards.GestureBehaviorCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [Zalrafen.Kernel.MetaData]
    public abstract partial class GestureObjectTransformable : GestureTouchButton, IAbsBoundingBox, ILocalTransformation
    {
        #region Member Variables

        /// <summary>
        /// Age limit, in seconds of renderer time, for transformation cache entries;
        /// UpdateTransformationCache drops older samples, so release velocities are measured over
        /// roughly this span (about three frames at 60 Hz).
        /// </summary>
        protected const float TRANSFORMATION_CACHE_WINDOW = 0.05f;
        /// <summary>
        /// Backing value of BehaviorMotion; ValidateComponent2 copies it into
        /// CachedBehaviorMotionApplied, and while it is false the local matrix is forced to
        /// identity.
        /// </summary>
        protected VBoolean _BehaviorMotion;
        /// <summary>
        /// Holds the EasingType as a boxed value; ResetAnimation casts it back, and AnimateToReset
        /// reads it only when an animation starts.
        /// </summary>
        protected VValueType _ResetAnimation;
        /// <summary>
        /// Raw reset duration in seconds; ValidateComponent2 copies it into resetDuration and
        /// clamps negative values to 0.
        /// </summary>
        protected VSingle _ResetDuration;
        /// <summary>
        /// ResetPolicyTypes flags stored as an int and cast back by ResetPolicy.
        /// </summary>
        protected VInt32 _ResetPolicy;
        /// <summary>
        /// Master switch for every min/max pair below; while false the result getters,
        /// FlushTransformation, UpdateUseMatrix, inertia bouncing and tick target clamping all skip
        /// the limits.
        /// </summary>
        protected bool useLimits = false;
        /// <summary>
        /// Translation limits per axis, compared with completed plus active position; the
        /// constructor and OnDeserialization set them to the full float range, so clamping against
        /// them changes nothing until narrower values are assigned.
        /// </summary>
        protected float posXMinimum;
        protected float posXMaximum;
        protected float posYMinimum;
        protected float posYMaximum;
        protected float posZMinimum;
        protected float posZMaximum;
        /// <summary>
        /// Rotation limits in degrees, compared with the summed Euler angles before UpdateUseMatrix
        /// converts them to radians.
        /// </summary>
        protected float rotXMinimum;
        protected float rotXMaximum;
        protected float rotYMinimum;
        protected float rotYMaximum;
        protected float rotZMinimum;
        protected float rotZMaximum;
        /// <summary>
        /// Scale limits apply to the product of completed and active scale, not to either factor
        /// alone.
        /// </summary>
        protected float scaleAllMinimum;
        protected float scaleAllMaximum;

        /// <summary>
        /// Enqueued by ValidateComponent2 on the frame all motion comes to rest: release, inertia,
        /// tick attraction and reset animation.
        /// </summary>
        protected VStaticEvent _MotionStopped;
        /// <summary>
        /// Mirror of isResetAnimationActive exposed through IsResetting; refreshed on each
        /// per-frame validation pass.
        /// </summary>
        protected VBoolean _IsResetting;
        /// <summary>
        /// Chooses the single channel tick attraction snaps: translation, Euler rotation or scale
        /// in log2 space; None turns tick attraction off everywhere it is checked.
        /// </summary>
        protected TickPropertyType tickProperty = TickPropertyType.None;
        /// <summary>
        /// True while useMatrix is identity; lets ABS.Validate2 skip the matrix multiply and
        /// GetLocalMatrix report identity cheaply.
        /// </summary>
        protected bool useMatrixIsIdentity = false;
        /// <summary>
        /// Transform of the gesture or motion phase in progress, relative to
        /// completedTransformation; every flush folds it in and resets it to identity.
        /// </summary>
        protected TransformationData activeTransformation = new TransformationData();
        /// <summary>
        /// Accumulated transform of finished phases; effective positions and angles are completed
        /// plus active, effective scale and quaternion completed times active.
        /// </summary>
        protected TransformationData completedTransformation = new TransformationData();
        /// <summary>
        /// Release rates from CheckInertiaThreshold: positions and angles per second, ScaleAll in
        /// log2 units per second, QRot a per-frame rotation step. Tick attraction reuses the same
        /// fields as its running speed.
        /// </summary>
        protected TransformationData inertiaVelocity = new TransformationData();
        /// <summary>
        /// Distance from the effective value to the tick target, captured when tick attraction
        /// starts; unused channels hold 0 and scale 1.
        /// </summary>
        protected TransformationData tickVelocity = new TransformationData();
        /// <summary>
        /// Tick values being snapped to: the effective value rounded to a multiple of TickSpacing,
        /// clamped to the limits when they are enabled.
        /// </summary>
        protected TransformationData targetTickValue = new TransformationData();
        /// <summary>
        /// Local matrix returned by GetLocalMatrix and multiplied into the world matrix by ABS;
        /// UpdateUseMatrix rebuilds it, or ValidateComponent2 forces identity when motion is off.
        /// </summary>
        protected Matrix useMatrix = MatrixEx.Identity;
        /// <summary>
        /// Reset targets: the reset delta is measured as current minus these, and the last animated
        /// frame writes them straight into completedTransformation to remove rounding drift.
        /// </summary>
        protected float posXReset = 0;
        protected float posYReset = 0;
        protected float posZReset = 0;
        protected float rotXReset = 0;
        protected float rotYReset = 0;
        protected float rotZReset = 0;
        protected Quaternion rotQReset = Quaternion.Identity;
        protected float scaleAllReset = 1;
        /// <summary>
        /// Validated copy of ResetDuration, never negative; with 0 the first animated frame already
        /// satisfies elapsedTime &gt;= resetDuration and writes the reset values.
        /// </summary>
        protected float resetDuration;
        /// <summary>
        /// Request flag set by OnGestureReset; AnimateToReset consumes it on the next per-frame
        /// pass and clears it whether or not an animation actually starts.
        /// </summary>
        protected bool startResetAnimation = false;
        /// <summary>
        /// True from the start of an eased reset until elapsedTime reaches resetDuration or a touch
        /// calls AbortResetAnimation.
        /// </summary>
        protected bool isResetAnimationActive = false;

        // state management for tick logic
        private bool TickAttractionReachedPosX;
        /// <summary>
        /// Per-channel overshoot flags: once a channel crosses its tick,
        /// GenerateTickAttractionComponent stops accelerating it and only the halving reversals
        /// damp it onto the tick. CheckTickAttractionThreshold clears all of them when a new
        /// attraction starts.
        /// </summary>
        private bool TickAttractionReachedPosY;
        private bool TickAttractionReachedPosZ;
        private bool TickAttractionReachedRotX;
        private bool TickAttractionReachedRotY;
        private bool TickAttractionReachedRotZ;
        private bool TickAttractionReachedScaleAll;

        /// <summary>
        /// Recent effective transforms with their frame times, oldest at the head; Peek supplies
        /// the reference sample for every velocity estimate.
        /// </summary>
        private System.Collections.Generic.Queue<TransformationCacheEntry> transformationCache;

        // ResetAnimation related
        private double resetAnimationStartTime = 0;
        /// <summary>
        /// Seconds since resetAnimationStartTime, recomputed on each animated frame and fed to the
        /// easing function as elapsed/duration.
        /// </summary>
        private double elapsedTime = 0;
        /// <summary>
        /// Amount removed from resetBegin over the animation: current minus reset value per
        /// channel, and for QRot the relative rotation from the current to the reset orientation.
        /// </summary>
        protected TransformationData resetDelta = new TransformationData();
        /// <summary>
        /// Effective transform at the moment the reset animation started; each animated frame
        /// writes completedTransformation relative to it.
        /// </summary>
        protected TransformationData resetBegin = new TransformationData();
      
        /// <summary>
        /// Created from ResetAnimation when an eased reset starts; the easing helpers use it only
        /// while isResetAnimationActive is set.
        /// </summary>
        private EasingFunction resetEaseFunction = null;

        /// <summary>
        /// Whether bbRotC, bbSclC and bbPos hold valid data; cleared whenever the matrix is rebuilt
        /// with motion applied or motion is switched off, so GetBoundingBoxData refills them.
        /// </summary>
        protected bool haveBB = false;
        private Vector3 bbRotC;
        private Vector3 bbSclC;
        private Vector3 bbPos;

        #endregion

        #region Properties
        /// <summary>
        /// Takes effect only when ValidateComponent2 copies the value into
        /// CachedBehaviorMotionApplied; until then useMatrix keeps its previous meaning.
        /// </summary>
        [VCategory("Behavior"), DefaultValue(true), Sort(2)]
        public bool BehaviorMotion
        {
            get
            {
                return _BehaviorMotion.Value;
            }
            set
            {
                _BehaviorMotion.SetValue(value);
            }
        }

        /// <summary>
        /// Animation of the motion back to the reset position.
        /// </summary>
        [VCategory("Reset"), Sort(2), Visual(VisualFlag.EditorType)]
        [DefaultValue(typeof(EasingType), "Linear")]
        public EasingType ResetAnimation
        {
            get
            {
                return (EasingType)_ResetAnimation.Value;
            }
            set
            {
                _ResetAnimation.SetValue(value);
            }
        }

        /// <summary>
        /// The duration of the animation back to the reset position.
        /// </summary>
        [VCategory("Reset"), Sort(3)]
        [MinMax(0.0f), Unit("s"), DefaultValue(1.0f)]
        public float ResetDuration
        {
            get
            {
                return _ResetDuration.Value;
            }
            set
            {
                _ResetDuration.SetValue(value);
            }
        }

        /// <summary>
        /// Read-only and bindable as a source; reflects isResetAnimationActive as of the most
        /// recent per-frame validation.
        /// </summary>
        [VCategory("Control"), VBindable(VBindableSupport.Source)]
        public bool IsResetting
        {
            get
            {
                return _IsResetting.Value;
            }
        }

        /// <summary>
        /// Channel chosen for tick attraction; only one channel snaps at a time, and scaling is
        /// snapped in log2 space.
        /// </summary>
        public enum TickPropertyType
        {
            None,
            Translation,
            Rotation,
            Scaling
        }

        /// <summary>
        /// Flags may be combined; FullRestriction (0) means IsTouchWhileResetAllowed refuses
        /// touches during a reset and IsResetWhileTouchAllowed refuses resets during a touch.
        /// </summary>
        [FlagsAttribute, System.ComponentModel.Editor(typeof(System.FlagsAttribute), typeof(System.Attribute))]
        public enum ResetPolicyTypes
        {
            [System.ComponentModel.Browsable(false)]
            FullRestriction = 0,

            /// <summary>
            /// If this flag is set, a reset operation is cancelled 
            /// if the user starts a touch during the reset animation.
            /// </summary>
            ResetWhileTouch = 1,

            /// <summary>
            /// If this flag is set, a touch operation will be blocked 
            /// while a reset is running.
            /// </summary>
            TouchWhileReset = 2,
        }

        /// <summary>
        /// Defines the behavior if the motion of the object is reset to its initial position.
        /// </summary>
        [VCategory("Reset"), VBindable(VBindableSupport.None), DefaultValue(ResetPolicyTypes.TouchWhileReset), Sort(4)]
        public ResetPolicyTypes ResetPolicy
        {
            get
            {
                return (ResetPolicyTypes)_ResetPolicy.Value;
            }
            set
            {
                _ResetPolicy.SetValue((int)value);
            }
        }

        #endregion

        #region Auxiliary Member Variables

        /// <summary>
        /// Effective X translation: completed plus active, including the XPosRot part, clamped when
        /// limits are on. Velocity, cache and reset code read these getters rather than the raw
        /// fields, so all of them see clamped values.
        /// </summary>
        protected float TranslationFinalX
        {
            get
            {
                return ComputeResultTranslationX(activeTransformation.XPos + activeTransformation.XPosRot);
            }
        }

        protected float TranslationFinalY
        {
            get
            {
                return ComputeResultTranslationY(activeTransformation.YPos + activeTransformation.YPosRot);
            }
        }

        protected float TranslationFinalZ
        {
            get
            {
                return ComputeResultTranslationZ(activeTransformation.ZPos + activeTransformation.ZPosRot);
            }
        }

        /// <summary>
        /// Effective Euler angle in degrees: completed plus active, clamped to the rotation limits
        /// when enabled.
        /// </summary>
        protected float RotationFinalX
        {
            get
            {
                return ComputeResultRotationX(activeTransformation.XRot);
            }
        }

        protected float RotationFinalY
        {
            get
            {
                return ComputeResultRotationY(activeTransformation.YRot);
            }
        }

        protected float RotationFinalZ
        {
            get
            {
                return ComputeResultRotationZ(activeTransformation.ZRot);
            }
        }

        /// <summary>
        /// Effective quaternion rotation: completed times active, normalized; no limits apply to
        /// it.
        /// </summary>
        protected Quaternion RotationFinalQ
        {
            get
            {
                return ComputeResultRotationQ(activeTransformation.QRot);
            }
        }

        /// <summary>
        /// Effective uniform scale: completed times active, clamped when limits are on; e.g.
        /// completed 2 and active 1.5 give 3.
        /// </summary>
        protected float ScaleFinalAll
        {
            get
            {
                return ComputeResultScaling(activeTransformation.ScaleAll);
            }
        }

        /// <summary>
        /// Set when release velocity passes CheckInertiaThreshold; GenerateInertia clears it at the
        /// start of each step and sets it again only while some channel still moves.
        /// </summary>
        protected bool InertiaActive { get; set; }

        /// <summary>
        /// Renderer time that inertia measures elapsed time from; moved to the current frame when
        /// inertia bounces off a limit or tick attraction starts.
        /// </summary>
        protected double InertiaStartTime { get; set; }

        /// <summary>
        /// Setter is private, but the nested ABS touch handlers still clear it directly because
        /// nested types can reach private members.
        /// </summary>
        protected bool TickAttractionActive { get; private set; }

        /// <summary>
        /// Lets code request a matrix rebuild on the next per-frame pass; UpdateUseMatrix clears it
        /// on every run.
        /// </summary>
        protected bool MatrixRequiresUpdate { get; set; }

        /// <summary>
        /// Accounts for transformations changes 
        /// between this->Invalidate() and this->Validate().
        /// </summary>
        protected bool CachedBehaviorMotionApplied { get; set; }

        /// <summary>
        /// Output scale factor refreshed by ABS.Validate2, optionally multiplied by the larger
        /// viewport side over 500; inertia and tick thresholds are divided by it so they follow the
        /// display size. Starts at 1.
        /// </summary>
        protected float CachedOutputDisplayScalingFactor { get; private set; }

        protected Touch PrimaryActiveTouch { get; set; }

        protected Touch SecondaryActiveTouch { get; set; }

        protected Vector3 PrimaryTouchLocalPositionStart { get; set; }

        protected Vector3 PrimaryTouchLocalPositionCurrent { get; set; }

        protected Vector3 SecondaryTouchLocalPositionStart { get; set; }

        protected Vector3 SecondaryTouchLocalPositionCurrent { get; set; }

        protected Matrix PrimaryVRControllerMatrixCurrent { get; set; }

        protected Matrix SecondaryVRControllerMatrixCurrent { get; set; }

        protected float MappingScaleFactor { get; set; }

        /// <summary>
        /// Set when the last touch ends or all touches are force-released; the next per-frame pass
        /// consumes it to choose between tick attraction and inertia.
        /// </summary>
        private bool UserInteractionEnded { get; set; }

        /// <summary>
        /// Screen touches store their X/Y with z = 0; VR controllers store the controller position
        /// unchanged. The three setters below apply the same rule to the other start and current
        /// slots.
        /// </summary>
        protected void SetPrimaryTouchLocalPositionStart(DeviceMultiTouch.TouchEventEntry teEntry)
        {
            if (teEntry.Type != Touch.TouchType.VRController)
            {
                this.PrimaryTouchLocalPositionStart = new Vector3(teEntry.X, teEntry.Y, 0);
            }
            else
            {
                this.PrimaryTouchLocalPositionStart = teEntry.ControllerPosition;
            }
        }

        protected void SetPrimaryTouchLocalPositionCurrent(DeviceMultiTouch.TouchEventEntry teEntry)
        {
            if (teEntry.Type != Touch.TouchType.VRController)
            {
                this.PrimaryTouchLocalPositionCurrent = new Vector3(teEntry.X, teEntry.Y, 0);
            }
            else
            {
                this.PrimaryTouchLocalPositionCurrent = teEntry.ControllerPosition;
            }
        }

        protected void SetSecondaryTouchLocalPositionStart(DeviceMultiTouch.TouchEventEntry teEntry)
        {
            if (teEntry.Type != Touch.TouchType.VRController)
            {
                this.SecondaryTouchLocalPositionStart = new Vector3(teEntry.X, teEntry.Y, 0);
            }
            else
            {
                this.SecondaryTouchLocalPositionStart = teEntry.ControllerPosition;
            }
        }

        protected void SetSecondaryTouchLocalPositionCurrent(DeviceMultiTouch.TouchEventEntry teEntry)
        {
            if (teEntry.Type != Touch.TouchType.VRController)
            {
                this.SecondaryTouchLocalPositionCurrent = new Vector3(teEntry.X, teEntry.Y, 0);
            }
            else
            {
                this.SecondaryTouchLocalPositionCurrent = teEntry.ControllerPosition;
            }
        }

        #endregion

        /// <summary>
        /// Creates the bindable values with their defaults, widens every limit to the full float
        /// range and resets both transforms, so the object starts unmoved with nothing clamped.
        /// </summary>
        public GestureObjectTransformable(VSite site, string name)
            : base(site, name)
        {
            this.BehaviorSettings = new VGestureBehaviorSettings();
            this.CachedOutputDisplayScalingFactor = 1;

            // Defaults here pair with the DefaultValue attributes on the properties: motion on, 1
            // s reset duration, TouchWhileReset policy.
            this._BehaviorMotion = new VBoolean(BGroup.A | BGroup.Z, this, true);
            this._ResetAnimation = new VValueType(BGroup.A | BGroup.Z, this, new EasingType());
            this._ResetDuration = new VSingle(BGroup.A | BGroup.Z, this, 1.0f);
            this._ResetPolicy = new VInt32(BGroup.A | BGroup.Z, this, (int)ResetPolicyTypes.TouchWhileReset);
            this._MotionStopped = new VStaticEvent(BGroup.z, this, "MotionStopped", "Behavior", SR.Touch_descr_MotionStopped, "*");
            this._IsResetting = new VBoolean(BGroup.z, this, false);

            // favour them on the left side
            this._BehaviorMotion.Favored = true;
            this._MotionStopped.Favored = true;

            this.tickProperty = TickPropertyType.None;

            // With float.MinValue and float.MaxValue every clamp in the getters, flushes and
            // UpdateUseMatrix leaves values unchanged.
            this.posXMinimum = float.MinValue;
            this.posXMaximum = float.MaxValue;
            this.posYMinimum = float.MinValue;
            this.posYMaximum = float.MaxValue;
            this.posZMinimum = float.MinValue;
            this.posZMaximum = float.MaxValue;
            this.rotXMinimum = float.MinValue;
            this.rotXMaximum = float.MaxValue;
            this.rotYMinimum = float.MinValue;
            this.rotYMaximum = float.MaxValue;
            this.rotZMinimum = float.MinValue;
            this.rotZMaximum = float.MaxValue;
            this.scaleAllMinimum = float.MinValue;
            this.scaleAllMaximum = float.MaxValue;
            // Identity means zero offsets and angles, scale 1 and identity quaternion, so the
            // first matrix UpdateUseMatrix builds is identity.
            this.activeTransformation.SetToIdentity();
            this.completedTransformation.SetToIdentity();
            this.transformationCache = new Queue<TransformationCacheEntry>();
        }

        #region TouchBase Implementation

        public VGestureBehaviorSettings BehaviorSettings { get; set; }

        /// <summary>
        /// Function for serializing the Gesture event to the given stream.
        /// </summary>
        /// <param name="stream">Stream to write to</param>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            // Serialize the base class object.
            base.Serialize(serializer, context);

            // Write the version identifier.
            serializer.WriteVersion((byte)6);

            // Write the event objects.
            serializer.Write(_MotionStopped);

            // Write all behavior settings.
            serializer.Write(this.BehaviorSettings);

            // Write all properties.
            serializer.Write(_BehaviorMotion);
            // The write order is the stream format: Deserialize reads the same objects in the same
            // order after checking version 6, so any addition needs a matching read.
            serializer.Write(_ResetAnimation);
            serializer.Write(_ResetDuration);
            serializer.Write(_IsResetting);
            serializer.Write(_ResetPolicy);
        }

        /// <summary>
        /// Function for serializing the Gesture event to the given stream.
        /// </summary>
        /// <param name="stream">Stream to write to</param>
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            // Deserialize the base class object.
            base.Deserialize(deserializer, context);

            // Read the version identifier.
            deserializer.ReadVersion(6);

            // Read the event objects.
            this._MotionStopped = (VStaticEvent)deserializer.ReadObject();

            // Read all behavior settings.
            this.BehaviorSettings = (VGestureBehaviorSettings)deserializer.ReadObject();

            // Read all properties.
            this._BehaviorMotion = (VBoolean)deserializer.ReadObject();
            // Reads mirror the writes in Serialize one for one; if the stream order differs, a
            // cast fails with InvalidCastException.
            this._ResetAnimation = (VValueType)deserializer.ReadObject();
            this._ResetDuration = (VSingle)deserializer.ReadObject();
            this._IsResetting = (VBoolean)deserializer.ReadObject();
            this._ResetPolicy = (VInt32)deserializer.ReadObject();
        }

        /// <summary>
        /// Invoked when the deserialization has finished.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            // Invoke base OnDeserialization.
            base.OnDeserialization(sender);

            // Initialize all other variables...
            this.posXMinimum = float.MinValue;
            // No runtime motion state is stored in the stream: limits return to the full range,
            // both transforms to identity and the velocity cache is emptied, so a loaded object
            // starts unmoved.
            this.posXMaximum = float.MaxValue;
            this.posYMinimum = float.MinValue;
            this.posYMaximum = float.MaxValue;
            this.posZMinimum = float.MinValue;
            this.posZMaximum = float.MaxValue;
            this.rotXMinimum = float.MinValue;
            this.rotXMaximum = float.MaxValue;
            this.rotYMinimum = float.MinValue;
            this.rotYMaximum = float.MaxValue;
            this.rotZMinimum = float.MinValue;
            this.rotZMaximum = float.MaxValue;
            this.scaleAllMinimum = float.MinValue;
            this.scaleAllMaximum = float.MaxValue;
            this.completedTransformation.SetToIdentity();
            this.activeTransformation.SetToIdentity();
            this.transformationCache = new Queue<TransformationCacheEntry>();

            // Neutral factor until ABS.Validate2 computes the real display factor.
            this.CachedOutputDisplayScalingFactor = 1;

            // Restores scale 1 and the identity quaternion as reset targets.
            this.scaleAllReset = 1;
            this.rotQReset = Quaternion.Identity;
        }

        /// <summary>
        /// Executed if the component is technically validated.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Base validation runs first; the returned bits decide which passes below run, and
            // further changes are reported by adding the z bit.
            groups = base.ValidateComponent2(renderer, device, groups);
            // Property pass: snapshot BehaviorMotion and the reset duration.
            if ((groups & BGroup.A) > 0)
            {
                this.CachedBehaviorMotionApplied = _BehaviorMotion.Value;

                // With motion off the object renders untransformed: the matrix becomes identity,
                // gesture nodes and their reverse nodes are invalidated, and the cached bounding
                // box is dropped.
                if (!this.CachedBehaviorMotionApplied)
                {
                    this.useMatrix = Matrix.Identity;
                    this.useMatrixIsIdentity = true;
                    if (absNodes != null)
                    {
                        absNodes.Invalidate(AbsGroup.Gesture);
                        absNodes.InvalidateRevNodes();
                    }

                    haveBB = false;
                }
                else
                {
                    // Motion on: rebuild useMatrix from the current transforms; UpdateUseMatrix
                    // also invalidates the nodes.
                    this.UpdateUseMatrix();
                }

                groups |= BGroup.z;

                // A negative duration would make elapsed/duration negative; clamping to 0 instead
                // ends any reset on its first animated frame.
                this.resetDuration = _ResetDuration.Value;
                if (this.resetDuration < 0)
                    this.resetDuration = 0;
            }
            // Per-frame motion pass: reset animation, inertia or tick attraction, matrix rebuild,
            // stop event and cache sample, in that order.
            if ((groups & BGroup.Z) > 0)
            {
                // Retrieve current renderer time...
                double currentFrameTime = VRenderer.RendererUpTime;

                // Snapshot of whether anything was moving before this frame's updates; compared
                // with the state after them to fire MotionStopped on the frame motion comes to
                // rest, including a release that starts neither inertia nor snapping.
                bool anyUserInteractionOrMotionActive = UserInteractionEnded || this.InertiaActive || this.TickAttractionActive || this.isResetAnimationActive;

                // Check whether any animation has to be started...
                if (this.startResetAnimation || this.isResetAnimationActive)
                {
                    // Runs while a reset is requested or active; starting one sets
                    // IsBehaviorApplied false, which routes the code below into the branch that
                    // stops inertia and tick attraction.
                    this.AnimateToReset(renderer, currentFrameTime);
                }

                // Update IsReset property since it might be changed.
                if (this._IsResetting.SetValue(this.isResetAnimationActive))
                {
                    groups |= BGroup.z;
                }

                // Check for inertia if necessary...  
                if (this.IsBehaviorApplied == true)
                {
                    // Release: tick attraction is tried first, then inertia; if neither threshold
                    // passes both flags stay as they were, which after a touch means off.
                    if (UserInteractionEnded)
                    {
                        UserInteractionEnded = false;

                        // Either continue active tick attraction or immediately start a new one
                        if (CheckTickAttractionThreshold(currentFrameTime, false))
                        {
                            this.TickAttractionActive = true;
                            this.InertiaActive = false;
                        }
                        else if (CheckInertiaThreshold(currentFrameTime))
                        {
                            this.TickAttractionActive = false;
                            this.InertiaActive = true;
                        }
                    }
                    else if (!IsGestureActive && !this.TickAttractionActive)
                    {
                        // Idle without a touch: a slow object that is off its tick starts
                        // snapping; inertia keeps whatever state it has otherwise.
                        this.TickAttractionActive = CheckTickAttractionThreshold(currentFrameTime, false);

                        if (TickAttractionActive)
                        {
                            this.InertiaActive = false;
                        }
                        // else leave inertia in whatever state it is
                    }

                    // Inertia step, unless tick attraction can take over at the current speed.
                    if (this.InertiaActive)
                    {
                        // Check whether Tick Attraction should take over from inertia
                        if (CheckTickAttractionThreshold(currentFrameTime, false))
                        {
                            this.TickAttractionActive = true;
                            this.InertiaActive = false;
                        }
                        else
                        {
                            // Only GestureTouchGrab nodes are checked; when the first gesture
                            // node's last touch was a VR controller, the quaternion inertia decay
                            // is scaled by VRRotationCoefficient instead of 1.
                            bool wasVRTouch = false;
                            if (this is GestureTouchGrab)
                            {
                                GestureTouchGrab gtg = (GestureTouchGrab)this;
                                if (gtg.absNodes?.Nodes?.Length > 0)
                                {
                                    var abstmp = (ABS)gtg.absNodes.Nodes[0];
                                    wasVRTouch = abstmp.WasVRTouch;
                                }
                            }
                            // Process inertia if necessary
                            GenerateInertia(renderer, currentFrameTime, wasVRTouch ? BehaviorSettings.VRRotationCoefficient : 1f);
                            groups |= BGroup.z;

                            // When InertiaActive ends, maybe it activates TickAttraction
                            if (!InertiaActive)
                            {
                                // Once inertia has died out, bIgnoreVelocity = true lets tick
                                // attraction start regardless of the remaining speed, so the
                                // object settles on a tick.
                                this.TickAttractionActive = CheckTickAttractionThreshold(currentFrameTime, true);
                            }
                        }
                    }

                    // Also runs on the same frame tick attraction was switched on above.
                    if (this.TickAttractionActive)
                    {
                        // Process tick attraction if necessary
                        GenerateTickAttraction(renderer, currentFrameTime);
                        groups |= BGroup.z;
                    }
                }
                else
                {
                    // Behavior not applied, as during a reset animation: a pending release and
                    // both motion modes are dropped.
                    UserInteractionEnded = false;
                    this.TickAttractionActive = false;
                    this.InertiaActive = false;
                }

                // Update useMatrix if necessary.
                if (this.MatrixRequiresUpdate)
                {
                    // Deferred rebuild requested through MatrixRequiresUpdate.
                    this.UpdateUseMatrix();
                    groups |= BGroup.z;
                    this.MatrixRequiresUpdate = false;
                }

                // Fire OnStopped event only, if there was some motion,...
                // i.e. whenever the motion has been active in the last frame.
                if (anyUserInteractionOrMotionActive && !this.InertiaActive && !this.TickAttractionActive && !this.isResetAnimationActive)
                {
                    _MotionStopped.EnqueueFire(EventArgs.Empty);
                }

                // lastFrameTime advances once per distinct frame time, so repeated validations in
                // one frame add a single cache sample. GenerateInertia and GenerateTickAttraction
                // run before this update and read it as the previous frame's time.
                if (this.lastFrameTime != currentFrameTime)
                {
                    this.lastFrameTime = currentFrameTime;
                    this.UpdateTransformationCache(currentFrameTime);
                }
            }

            return groups;
        }

        /// <summary>
        /// Sliding window of effective transforms: samples older than TRANSFORMATION_CACHE_WINDOW
        /// are dropped from the head before the current one is appended. With samples at 0.0,
        /// 0.0167, 0.0333, 0.05 and now 0.0667, only the first is removed since 0.0667 − 0.0 &gt;
        /// 0.05, leaving a head about 0.05 s old.
        /// </summary>
        protected virtual void UpdateTransformationCache(double currentFrameTime)
        {
            // Clear entries from the transformation cache that are older than x frames.
            while (this.transformationCache.Count > 0 && currentFrameTime - this.transformationCache.Peek().frame > TRANSFORMATION_CACHE_WINDOW)
            {
                this.transformationCache.Dequeue();
            }

            //Copy the current transformation plus the completed transformation
            var transf = new TransformationData();
            transf.XPos = this.TranslationFinalX;
            transf.YPos = this.TranslationFinalY;
            transf.ZPos = this.TranslationFinalZ;
            transf.XRot = this.RotationFinalX;
            transf.YRot = this.RotationFinalY;
            transf.ZRot = this.RotationFinalZ;
            transf.QRot = this.RotationFinalQ;
            transf.ScaleAll = this.ScaleFinalAll;

            // Save it in the transformation cache.
            this.transformationCache.Enqueue(new TransformationCacheEntry(currentFrameTime, transf));
        }

        /// <summary>
        /// Cancels inertia and snapping, empties the velocity cache so no old sample feeds a later
        /// release, and requests the reset animation that AnimateToReset starts on the next
        /// per-frame pass; the base call comes last.
        /// </summary>
        protected override void OnGestureReset()
        {
            // Stop inertia if object will be reset
            this.InertiaActive = false;

            //Stop tick attraction if object will be reset
            this.TickAttractionActive = false;

            // Clear transformation cache
            this.transformationCache.Clear();

            // Start animation to initial position...
            this.startResetAnimation = true;

            //Rese is done after we started animation
            base.OnGestureReset();
        }

        /// <summary>
        /// Estimates the release velocity from the cache head to now and reports whether it is
        /// large enough for inertia; on success it flushes the active transform and marks the start
        /// time. Example: X moved from 100 to 130 over frameDiff 0.05 s, giving 600 units/s; with
        /// InertiaActivationThreshold 50 and display factor 2 the threshold is 25, so inertia
        /// starts.
        /// </summary>
        protected virtual bool CheckInertiaThreshold(double currentFrameTime)
        {
            // Acquire oldest transformation in the cache.
            // The oldest transformation will cover almost all time of the touch being on the object.
            if (transformationCache.Count == 0)
            {
                return false;
            }

            // Select oldest transformation
            TransformationData oldestTransf = transformationCache.Peek().data;

            float frameDiff = (float)(currentFrameTime - transformationCache.Peek().frame);

            // Do not scale down by Min(Width,Height) since filter also scales
            this.inertiaVelocity.XPos = (TranslationFinalX - oldestTransf.XPos) / frameDiff;
            this.inertiaVelocity.YPos = (TranslationFinalY - oldestTransf.YPos) / frameDiff;
            this.inertiaVelocity.ZPos = (TranslationFinalZ - oldestTransf.ZPos) / frameDiff;

            // Angular rates in degrees per second, matching the Euler fields.
            this.inertiaVelocity.XRot = (RotationFinalX - oldestTransf.XRot) / frameDiff;
            this.inertiaVelocity.YRot = (RotationFinalY - oldestTransf.YRot) / frameDiff;
            this.inertiaVelocity.ZRot = (RotationFinalZ - oldestTransf.ZRot) / frameDiff;

            // Relative rotation since the oldest sample; slerping from identity toward it by
            // TimePerFrame/frameDiff gives a per-frame step, e.g. 1/60 over 0.05 s keeps a third
            // of it.
            Quaternion rotDiff = (Quaternion.Invert(oldestTransf.QRot) * RotationFinalQ);

            float invFrameDiff = (float)Zalrafen.Kernel.CModel.VCommonRemoting2.Renderer.ClusterClock.TimePerFrame / frameDiff;
            this.inertiaVelocity.QRot = Quaternion.Slerp(Quaternion.Identity, rotDiff, invFrameDiff);

            // Scale rate in log2 units per second, so doubling and halving have equal magnitude: 1
            // to 2 over 0.05 s gives +20, 2 to 1 gives −20.
            this.inertiaVelocity.ScaleAll = (float)(Math.Log(Math.Abs(ScaleFinalAll), 2) - Math.Log(Math.Abs(oldestTransf.ScaleAll), 2)) / frameDiff;

            // Check whether any motion response in .... 
            // Let Threshold be a constant being insensitive to Min(Screen.Width,Screen.Height) 
            float threshold = (this.BehaviorSettings.InertiaActivationThreshold) / this.CachedOutputDisplayScalingFactor;

            // Translation and Euler rates must all stay below the threshold, and the scale rate
            // below a tenth of it, for no inertia to start.
            if (Math.Abs(inertiaVelocity.XPos) < threshold &&
                Math.Abs(inertiaVelocity.YPos) < threshold &&
                Math.Abs(inertiaVelocity.ZPos) < threshold &&
                Math.Abs(inertiaVelocity.XRot) < threshold &&
                Math.Abs(inertiaVelocity.YRot) < threshold &&
                Math.Abs(inertiaVelocity.ZRot) < threshold &&
                Math.Abs(inertiaVelocity.QRot.W) < (threshold / 10f) &&
                Math.Abs(inertiaVelocity.ScaleAll) < (threshold / 10f))
            {
                // No inertia...
                return false;
            }

            // Flush current transformation information to completed transformation
            FlushTransformation();

            // Mark this as new start point in time for our inertia calculation.
            InertiaStartTime = this.lastFrameTime;

            return true;
        }

        /// <summary>
        /// Advances every channel one frame along a decelerating path and keeps InertiaActive true
        /// only while some channel still moves. When nothing moves the result is flushed; otherwise
        /// limits make channels bounce and the matrix is rebuilt.
        /// </summary>
        public virtual void GenerateInertia(VRenderer renderer, double currentFrameTime, float vrCoefficient)
        {
            // We initialize this again during inertia calculation.
            InertiaActive = false;

            // Times are relative to InertiaStartTime; the previous frame's time is clamped at 0 so
            // the first step covers only the time since the start.
            float relativeClusterTimeNow = (float)(currentFrameTime - this.InertiaStartTime);
            float relativeClusterTimeLastFrame = (float)Math.Max(lastFrameTime - this.InertiaStartTime, 0);

            // Common for the following calculations:
            // Let x be the position of an infinitesimal small point on the line from P0 to P1
            // (P0 being the position where the gesture ended, P1 being the final position).
            // We would like to know how long it takes until x reaches P1. x = S0 + (P1-P0) * t,
            // with S0 = P0 + Velocity * t - Velocity * t * t. We solve x(t) = P1.

            // Translation inertia
            float translationSpeedModule = (float)Math.Sqrt(inertiaVelocity.XPos * inertiaVelocity.XPos +
                                                            inertiaVelocity.YPos * inertiaVelocity.YPos +
                                                            inertiaVelocity.ZPos * inertiaVelocity.ZPos);

            // Translation inertia
            if ((translationSpeedModule != 0) &&
                (relativeClusterTimeNow <= Math.Abs(translationSpeedModule / (2 * BehaviorSettings.InertiaDeceleration * 1000))))
            {
                // Increment = v·((t − t₀) − k·(t² − t₀²)/|v|) with k = InertiaDeceleration·1000:
                // the position under constant deceleration 2k along the direction of motion, taken
                // between last and current frame. With |v| = 600 and k = 100 the object stops at t
                // = 3 s after 900 units, which is where the condition above turns false.
                this.activeTransformation.XPos += this.inertiaVelocity.XPos * (relativeClusterTimeNow - relativeClusterTimeLastFrame - this.BehaviorSettings.InertiaDeceleration * 1000 * (relativeClusterTimeNow * relativeClusterTimeNow - relativeClusterTimeLastFrame * relativeClusterTimeLastFrame) / translationSpeedModule);
                this.activeTransformation.YPos += this.inertiaVelocity.YPos * (relativeClusterTimeNow - relativeClusterTimeLastFrame - this.BehaviorSettings.InertiaDeceleration * 1000 * (relativeClusterTimeNow * relativeClusterTimeNow - relativeClusterTimeLastFrame * relativeClusterTimeLastFrame) / translationSpeedModule);
                this.activeTransformation.ZPos += this.inertiaVelocity.ZPos * (relativeClusterTimeNow - relativeClusterTimeLastFrame - this.BehaviorSettings.InertiaDeceleration * 1000 * (relativeClusterTimeNow * relativeClusterTimeNow - relativeClusterTimeLastFrame * relativeClusterTimeLastFrame) / translationSpeedModule);
                this.InertiaActive = true;
            }

            // Rotation inertia
            float rotationDegModule = (float)Math.Sqrt(inertiaVelocity.XRot * inertiaVelocity.XRot +
                                                       inertiaVelocity.YRot * inertiaVelocity.YRot +
                                                       inertiaVelocity.ZRot * inertiaVelocity.ZRot);
            if ((rotationDegModule != 0) &&
                (relativeClusterTimeNow <= Math.Abs(rotationDegModule / (2 * BehaviorSettings.InertiaDeceleration * 8000))))
            {
                // Same decelerated path as translation with k = InertiaDeceleration·8000; the
                // shared factor makes all three angles stop together.
                float s_ = relativeClusterTimeNow - relativeClusterTimeLastFrame - this.BehaviorSettings.InertiaDeceleration * 8000 * (relativeClusterTimeNow * relativeClusterTimeNow - relativeClusterTimeLastFrame * relativeClusterTimeLastFrame) / rotationDegModule;

                this.activeTransformation.XRot += this.inertiaVelocity.XRot * s_;
                this.activeTransformation.YRot += this.inertiaVelocity.YRot * s_;
                this.activeTransformation.ZRot += this.inertiaVelocity.ZRot * s_;
                this.InertiaActive = true;
            }

            // Quaternion rotation
            float quaternionW = this.inertiaVelocity.QRot.W;
            // Quaternion inertia is frame based rather than time based: each frame applies the
            // current step, then slerps the step toward identity by
            // InertiaDeceleration·vrCoefficient and renormalizes it; it runs while W is not
            // exactly 1.
            if (quaternionW != 1)
            {
                this.activeTransformation.QRot = (activeTransformation.QRot * inertiaVelocity.QRot);

                inertiaVelocity.QRot = Quaternion.Slerp(inertiaVelocity.QRot, Quaternion.Identity, BehaviorSettings.InertiaDeceleration * vrCoefficient);
                inertiaVelocity.QRot.Normalize();

                this.InertiaActive = true;
            }

            // Scaling inertia
            if ((this.inertiaVelocity.ScaleAll != 0) &&
                (relativeClusterTimeNow <= Math.Abs(this.inertiaVelocity.ScaleAll / (2 * BehaviorSettings.InertiaDeceleration * 100))))
            {
                // Decelerated path in log2 space with k = InertiaDeceleration·100, converted back
                // with 2^x, so growing and shrinking decay symmetrically.
                float s_ = relativeClusterTimeNow - relativeClusterTimeLastFrame - this.BehaviorSettings.InertiaDeceleration * 100 * (relativeClusterTimeNow * relativeClusterTimeNow - relativeClusterTimeLastFrame * relativeClusterTimeLastFrame) / Math.Abs(inertiaVelocity.ScaleAll);

                this.activeTransformation.ScaleAll = (float)Math.Pow(2, Math.Log(this.activeTransformation.ScaleAll, 2) + (this.inertiaVelocity.ScaleAll * s_));
                this.InertiaActive = true;
            }
           
            // Nothing moved this frame: fold the result into completedTransformation so the next
            // gesture starts from it.
            if (!this.InertiaActive)
            {
                this.FlushTransformation();
            }
            else
            {
                // Limit bounce: when a channel has passed a bound while moving toward it, its
                // active value is pulled back by 1.5 times the overshoot, landing half the
                // overshoot inside, and its velocity is reversed and scaled by LimitElasticity.
                // Example: maximum 100, effective 110, active reduced by 15, effective 95.
                if (this.useLimits)
                {
                    bool hasToResetInertiaTime = false;

                    // Handle effective translation limits...
                    if (this.posXMinimum != this.posXMaximum)
                        if ((this.inertiaVelocity.XPos < 0 && this.activeTransformation.XPos + this.completedTransformation.XPos <= this.posXMinimum) ||
                            (this.inertiaVelocity.XPos > 0 && this.activeTransformation.XPos + this.completedTransformation.XPos >= this.posXMaximum))
                        {
                            this.activeTransformation.XPos -= (this.inertiaVelocity.XPos < 0) ? 1.5f * (this.activeTransformation.XPos + this.completedTransformation.XPos - this.posXMinimum) : 1.5f * (this.activeTransformation.XPos + this.completedTransformation.XPos - this.posXMaximum);
                            this.inertiaVelocity.XPos *= (-1 * this.BehaviorSettings.LimitElasticity);
                            hasToResetInertiaTime = true;
                        }

                    // Axes whose minimum equals their maximum skip bouncing; the getters and
                    // FlushTransformation still clamp them.
                    if (this.posYMinimum != this.posYMaximum)
                        if ((this.inertiaVelocity.YPos < 0 && this.activeTransformation.YPos + this.completedTransformation.YPos <= this.posYMinimum) ||
                            (this.inertiaVelocity.YPos > 0 && this.activeTransformation.YPos + this.completedTransformation.YPos >= this.posYMaximum))
                        {
                            this.activeTransformation.YPos -= (this.inertiaVelocity.YPos < 0) ? 1.5f * (this.activeTransformation.YPos + this.completedTransformation.YPos - this.posYMinimum) : 1.5f * (this.activeTransformation.YPos + this.completedTransformation.YPos - this.posYMaximum);
                            this.inertiaVelocity.YPos *= (-1 * this.BehaviorSettings.LimitElasticity);
                            hasToResetInertiaTime = true;
                        }

                    if (this.posZMinimum != this.posZMaximum)
                        if ((this.inertiaVelocity.ZPos < 0 && this.activeTransformation.ZPos + this.completedTransformation.ZPos <= this.posZMinimum) ||
                            (this.inertiaVelocity.ZPos > 0 && this.activeTransformation.ZPos + this.completedTransformation.ZPos >= this.posZMaximum))
                        {
                            this.activeTransformation.ZPos -= (this.inertiaVelocity.ZPos < 0) ? 1.5f * (this.activeTransformation.ZPos + this.completedTransformation.ZPos - this.posZMinimum) : 1.5f * (this.activeTransformation.ZPos + this.completedTransformation.ZPos - this.posZMaximum);
                            this.inertiaVelocity.ZPos *= (-1 * this.BehaviorSettings.LimitElasticity);
                            hasToResetInertiaTime = true;
                        }

                    // Readjust the inertia speed and inertia start time as it were a new inertia ....
                    if (hasToResetInertiaTime)
                    {
                        // Restarts the decelerated path from now, with the bounced velocity
                        // reduced to the speed reached at relativeClusterTimeNow: 1 − 2k·t/|v| is
                        // the fraction left. Example: |v| 600, k 100, t 1 s gives 2/3.
                        this.InertiaStartTime = currentFrameTime;

                        this.inertiaVelocity.XPos *= 1.0f - (2 * this.BehaviorSettings.InertiaDeceleration * 1000 * relativeClusterTimeNow) / translationSpeedModule;
                        this.inertiaVelocity.YPos *= 1.0f - (2 * this.BehaviorSettings.InertiaDeceleration * 1000 * relativeClusterTimeNow) / translationSpeedModule;
                        this.inertiaVelocity.ZPos *= 1.0f - (2 * this.BehaviorSettings.InertiaDeceleration * 1000 * relativeClusterTimeNow) / translationSpeedModule;
                    }

                    // Reset inertia time for rotation limits...
                    bool hasToResetInertiaTimeRot = false;

                    // Handle effective rotation limits...
                    if ((this.inertiaVelocity.XRot < 0 && this.activeTransformation.XRot + this.completedTransformation.XRot <= this.rotXMinimum) ||
                        (this.inertiaVelocity.XRot > 0 && this.activeTransformation.XRot + this.completedTransformation.XRot >= this.rotXMaximum))
                    {
                        // Rotation bounds use the same pull-back and elasticity rule, checked
                        // without the min ≠ max test used for positions.
                        this.activeTransformation.XRot -= (this.inertiaVelocity.XRot < 0) ? 1.5f * (this.activeTransformation.XRot + this.completedTransformation.XRot - this.rotXMinimum) : 1.5f * (this.activeTransformation.XRot + this.completedTransformation.XRot - this.rotXMaximum);
                        this.inertiaVelocity.XRot *= (-1 * this.BehaviorSettings.LimitElasticity);
                        hasToResetInertiaTimeRot = true;
                    }

                    if ((this.inertiaVelocity.YRot < 0 && this.activeTransformation.YRot + this.completedTransformation.YRot <= this.rotYMinimum) ||
                        (this.inertiaVelocity.YRot > 0 && this.activeTransformation.YRot + this.completedTransformation.YRot >= this.rotYMaximum))
                    {
                        this.activeTransformation.YRot -= (this.inertiaVelocity.YRot < 0) ? 1.5f * (this.activeTransformation.YRot + this.completedTransformation.YRot - this.rotYMinimum) : 1.5f * (this.activeTransformation.YRot + this.completedTransformation.YRot - this.rotYMaximum);
                        this.inertiaVelocity.YRot *= (-1 * this.BehaviorSettings.LimitElasticity);
                        hasToResetInertiaTimeRot = true;
                    }

                    if ((this.inertiaVelocity.ZRot < 0 && this.activeTransformation.ZRot + this.completedTransformation.ZRot <= this.rotZMinimum) ||
                        (this.inertiaVelocity.ZRot > 0 && this.activeTransformation.ZRot + this.completedTransformation.ZRot >= this.rotZMaximum))
                    {
                        this.activeTransformation.ZRot -= (this.inertiaVelocity.ZRot < 0) ? 1.5f * (this.activeTransformation.ZRot + this.completedTransformation.ZRot - this.rotZMinimum) : 1.5f * (this.activeTransformation.ZRot + this.completedTransformation.ZRot - this.rotZMaximum);
                        this.inertiaVelocity.ZRot *= (-1 * this.BehaviorSettings.LimitElasticity);
                        hasToResetInertiaTimeRot = true;
                    }

                    // Readjust inertia speed if necessary...
                    if (hasToResetInertiaTimeRot)
                    {
                        // Same restart as for translation, with the rotational constant 8000.
                        this.InertiaStartTime = currentFrameTime;

                        this.inertiaVelocity.XRot *= 1.0f - (2 * this.BehaviorSettings.InertiaDeceleration * 8000 * relativeClusterTimeNow) / rotationDegModule;
                        this.inertiaVelocity.YRot *= 1.0f - (2 * this.BehaviorSettings.InertiaDeceleration * 8000 * relativeClusterTimeNow) / rotationDegModule;
                        this.inertiaVelocity.ZRot *= 1.0f - (2 * this.BehaviorSettings.InertiaDeceleration * 8000 * relativeClusterTimeNow) / rotationDegModule;
                    }

                    // Handle effective scale limits...
                    if ((this.inertiaVelocity.ScaleAll < 0 && this.activeTransformation.ScaleAll * this.completedTransformation.ScaleAll <= this.scaleAllMinimum) ||
                        (this.inertiaVelocity.ScaleAll > 0 && this.activeTransformation.ScaleAll * this.completedTransformation.ScaleAll >= this.scaleAllMaximum))
                    {
                        // Scale bounce works on the product: effective scale becomes (3·bound −
                        // effective)/2, half the overshoot inside the bound, divided by the
                        // completed scale to get the active factor. Example: maximum 2, effective
                        // 2.4, completed 1 gives active 1.8.
                        this.activeTransformation.ScaleAll = (((this.inertiaVelocity.ScaleAll < 0) ? this.scaleAllMinimum : this.scaleAllMaximum) * 3 - this.activeTransformation.ScaleAll * this.completedTransformation.ScaleAll) * 0.5f / this.completedTransformation.ScaleAll;
                        this.inertiaVelocity.ScaleAll *= (-1 * this.BehaviorSettings.LimitElasticity);
                    }
                }
                else if (this.activeTransformation.ScaleAll * this.completedTransformation.ScaleAll <= 0)
                {
                    // Without limits, a scale product at or below zero is pinned at 0 and its rate
                    // stopped.
                    this.activeTransformation.ScaleAll = 0;
                    this.inertiaVelocity.ScaleAll = 0;
                }

                // Rebuild the local matrix from the moved transforms.
                this.UpdateUseMatrix();
            }
        }

        /// <summary>Snap translation and/or rotation to evenly spaced values</summary>
        public void GenerateTickAttraction(VRenderer renderer, double currentFrameTime)
        {
            // No channel or zero spacing: tick attraction stops at once.
            if (tickProperty == TickPropertyType.None || BehaviorSettings.TickSpacing == 0.0f)
            {
                this.TickAttractionActive = false;
                return;
            }

            // Frame length from lastFrameTime, which still holds the previous frame's time because
            // ValidateComponent2 advances it only after this call.
            float timeFrame = (float)(currentFrameTime - this.lastFrameTime);

            // Recomputed as the OR of the per-channel results below, so it stays true while any
            // channel still moves.
            TickAttractionActive = false;

            if (tickProperty == TickPropertyType.Translation)
            {
                // Each call moves one channel; arguments are the effective value, the completed
                // part, the active part to change, the tick, the running speed (stored in
                // inertiaVelocity), the overshoot flag and the start distance.
                this.TickAttractionActive |= GenerateTickAttractionComponent(
                    timeFrame,
                    TranslationFinalX,
                    this.completedTransformation.XPos,
                    ref this.activeTransformation.XPos,
                    this.targetTickValue.XPos,
                    ref this.inertiaVelocity.XPos,
                    ref this.TickAttractionReachedPosX,
                    this.tickVelocity.XPos
                    );
                this.TickAttractionActive |= GenerateTickAttractionComponent(
                    timeFrame,
                    TranslationFinalY,
                    this.completedTransformation.YPos,
                    ref this.activeTransformation.YPos,
                    this.targetTickValue.YPos,
                    ref this.inertiaVelocity.YPos,
                    ref this.TickAttractionReachedPosY,
                    this.tickVelocity.YPos
                    );
                this.TickAttractionActive |= GenerateTickAttractionComponent(
                    timeFrame,
                    TranslationFinalZ,
                    this.completedTransformation.ZPos,
                    ref this.activeTransformation.ZPos,
                    this.targetTickValue.ZPos,
                    ref this.inertiaVelocity.ZPos,
                    ref this.TickAttractionReachedPosZ,
                    this.tickVelocity.ZPos
                    );
            }
            else if (tickProperty == TickPropertyType.Rotation)
            {
                this.TickAttractionActive |= GenerateTickAttractionComponent(
                    timeFrame,
                    RotationFinalX,
                    this.completedTransformation.XRot,
                    ref this.activeTransformation.XRot,
                    this.targetTickValue.XRot,
                    ref this.inertiaVelocity.XRot,
                    ref this.TickAttractionReachedRotX,
                    this.tickVelocity.XRot
                    );
                this.TickAttractionActive |= GenerateTickAttractionComponent(
                    timeFrame,
                    RotationFinalY,
                    this.completedTransformation.YRot,
                    ref this.activeTransformation.YRot,
                    this.targetTickValue.YRot,
                    ref this.inertiaVelocity.YRot,
                    ref this.TickAttractionReachedRotY,
                    this.tickVelocity.YRot
                    );
                this.TickAttractionActive |= GenerateTickAttractionComponent(
                    timeFrame,
                    RotationFinalZ,
                    this.completedTransformation.ZRot,
                    ref this.activeTransformation.ZRot,
                    this.targetTickValue.ZRot,
                    ref this.inertiaVelocity.ZRot,
                    ref this.TickAttractionReachedRotZ,
                    this.tickVelocity.ZRot
                    );
            }
            else if (tickProperty == TickPropertyType.Scaling)
            {
                // We need this one in log2 space
                float currentValue = (float)Math.Log(Math.Abs(this.ScaleFinalAll), 2);
                // All values are converted to log2 so ticks are spaced by factors; with
                // TickSpacing 1 the scale snaps to powers of two such as 0.5, 1, 2, 4.
                float completedValue = (float)Math.Log(Math.Abs(this.completedTransformation.ScaleAll), 2);
                float activeValue = (float)Math.Log(Math.Abs(this.activeTransformation.ScaleAll), 2);
                float targetValue = (float)Math.Log(Math.Abs(this.targetTickValue.ScaleAll), 2);
                float inertiaValue = (float)Math.Log(Math.Abs(this.inertiaVelocity.ScaleAll), 2);

                this.TickAttractionActive |= GenerateTickAttractionComponent(
                    timeFrame,
                    currentValue,
                    completedValue,
                    ref activeValue,
                    targetValue,
                    ref inertiaValue,
                    ref this.TickAttractionReachedScaleAll,
                    this.tickVelocity.ScaleAll
                    );

                // Transform back from log2 space
                this.activeTransformation.ScaleAll = (float)Math.Pow(2, activeValue);
                this.inertiaVelocity.ScaleAll = (float)Math.Pow(2, inertiaValue);
            }

            // While still moving, retarget each channel to the tick nearest its updated value,
            // clamped to the limits. Example: spacing 10, value 14.6 gives 10; after overshooting
            // to 15.2 it gives 20. Math.Round rounds halves to even.
            if (TickAttractionActive)
            {
                if (tickProperty == TickPropertyType.Translation)
                {
                    this.targetTickValue.XPos = (float)(Math.Round((TranslationFinalX) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);
                    this.targetTickValue.YPos = (float)(Math.Round((TranslationFinalY) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);
                    this.targetTickValue.ZPos = (float)(Math.Round((TranslationFinalZ) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);

                    if (useLimits)
                    {
                        this.targetTickValue.XPos = Math.Max(posXMinimum, Math.Min(targetTickValue.XPos, posXMaximum));
                        this.targetTickValue.YPos = Math.Max(posYMinimum, Math.Min(targetTickValue.YPos, posYMaximum));
                        this.targetTickValue.ZPos = Math.Max(posZMinimum, Math.Min(targetTickValue.ZPos, posZMaximum));
                    }
                }
                else if (tickProperty == TickPropertyType.Rotation)
                {
                    this.targetTickValue.XRot = (float)(Math.Round((RotationFinalX) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);
                    this.targetTickValue.YRot = (float)(Math.Round((RotationFinalY) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);
                    this.targetTickValue.ZRot = (float)(Math.Round((RotationFinalZ) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);

                    if (useLimits)
                    {
                        this.targetTickValue.XRot = Math.Max(rotXMinimum, Math.Min(targetTickValue.XRot, rotXMaximum));
                        this.targetTickValue.YRot = Math.Max(rotYMinimum, Math.Min(targetTickValue.YRot, rotYMaximum));
                        this.targetTickValue.ZRot = Math.Max(rotZMinimum, Math.Min(targetTickValue.ZRot, rotZMaximum));
                    }
                }
                else if (tickProperty == TickPropertyType.Scaling)
                {
                    // Scale ticks are powers of 2^TickSpacing: log2 of the scale is rounded to a
                    // multiple of the spacing. Example: spacing 0.5, scale 1.3, log2 0.379,
                    // rounded to 0.5, target about 1.414.
                    this.targetTickValue.ScaleAll = (float)Math.Pow(2, Math.Round(Math.Log(Math.Abs(this.ScaleFinalAll), 2) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);

                    if (useLimits)
                    {
                        this.targetTickValue.ScaleAll = Math.Max(scaleAllMinimum, Math.Min(targetTickValue.ScaleAll, scaleAllMaximum));
                    }
                }
            }

            // Update Targets and set ResultMatrix
            UpdateUseMatrix();
        }

        /// <summary>
        /// Steps one channel toward its tick and returns whether it still moves. Within 0.001 it
        /// snaps exactly (active = tick − completed) and stops. Before the first overshoot the
        /// speed grows by TickAttractionSpeed toward the tick on each call; each step that reaches
        /// or crosses the tick sets the flag and reverses and halves the speed, so the value
        /// oscillates onto the tick. Example: current 9, tick 10, speed 0, TickAttractionSpeed 30,
        /// frame 1/60: speed 30, step 0.5.
        /// </summary>
        private bool GenerateTickAttractionComponent(float timeFrame, float current, float completed, ref float active, float tickTarget, ref float inertiaVel, ref bool reachedTick, float tickVel)
        {
            float deltaTick = tickTarget - current;
            if (Math.Abs(deltaTick) <= 0.001f)
            {
                // Closed enough
                active = tickTarget - completed;
                inertiaVel = 0f;
                return false;
            }

            // Acceleration is added per call, not per second, so the ramp-up depends on the frame
            // rate.
            if (!reachedTick)
            {
                // Accelerate
                inertiaVel += Math.Sign(deltaTick) * BehaviorSettings.TickAttractionSpeed;
            }

            float velDiff = inertiaVel * timeFrame;
            // A zero step, as when timeFrame is 0 or the speed has cancelled out, reports this
            // channel as not moving.
            if (velDiff == 0)
            {
                return false;
            }

            active += velDiff;

            // Crossing test: the remaining distance after the step has the opposite sign or is
            // zero. Example: delta 0.3, step 0.5 gives (−0.2)·0.3 < 0, crossed.
            bool isMovingOverTick = (deltaTick - velDiff) * deltaTick <= 0;

            if (isMovingOverTick)
            {
                // if we cross the tick value we deccelerate
                reachedTick = true;
                inertiaVel *= -0.5f;
            }

            return true;
        }

        /// <summary>Determine if we should transition from inertia/translation/rotation to tick attraction</summary>
        private bool CheckTickAttractionThreshold(double currentFrameTime, bool bIgnoreVelocity)
        {
            // Snapping needs a channel, positive spacing and positive attraction speed; without a
            // cache sample there is no velocity to measure either.
            if (tickProperty == TickPropertyType.None || BehaviorSettings.TickSpacing <= 0.0f || BehaviorSettings.TickAttractionSpeed <= 0.0f)
            {
                return false;
            }

            // Acquire oldest transformation in the cache.
            // The oldest transformation will cover almost all time of the touch being on the object.
            if (transformationCache.Count == 0)
            {
                return false;
            }

            // How much time has passed
            double delta = currentFrameTime - transformationCache.Peek().frame;

            // Select oldest transformation
            TransformationData oldestTransf = transformationCache.Peek().data;

            // For the chosen channel: compute the nearest tick clamped to the limits, give up if
            // already exactly on it, measure velocity from the cache head and refuse while faster
            // than the threshold unless bIgnoreVelocity is set. Example: spacing 10, value 14,
            // tick 10; 5 units over 0.05 s is 100/s, refused against a threshold of 50.
            if (tickProperty == TickPropertyType.Translation)
            {
                this.targetTickValue.XPos = (float)(Math.Round((TranslationFinalX) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);
                this.targetTickValue.YPos = (float)(Math.Round((TranslationFinalY) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);
                this.targetTickValue.ZPos = (float)(Math.Round((TranslationFinalZ) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);

                if (useLimits)
                {
                    this.targetTickValue.XPos = Math.Max(posXMinimum, Math.Min(targetTickValue.XPos, posXMaximum));
                    this.targetTickValue.YPos = Math.Max(posYMinimum, Math.Min(targetTickValue.YPos, posYMaximum));
                    this.targetTickValue.ZPos = Math.Max(posZMinimum, Math.Min(targetTickValue.ZPos, posZMaximum));
                }

                // Translation is already there
                if (TranslationFinalX == targetTickValue.XPos && TranslationFinalY == targetTickValue.YPos && TranslationFinalZ == targetTickValue.ZPos)
                {
                    return false;
                }

                // Translation speed is already too high, no need to add more inertia..
                float velX = (TranslationFinalX - oldestTransf.XPos) / (float)delta;
                float velY = (TranslationFinalY - oldestTransf.YPos) / (float)delta;
                float velZ = (TranslationFinalZ - oldestTransf.ZPos) / (float)delta;
                // Same display-factor scaling as the inertia threshold.
                float threshold = this.BehaviorSettings.TickAttractionThreshold / this.CachedOutputDisplayScalingFactor;

                // Allow by velocity if current speed is high enough (or exceeds threshold)
                if (Math.Abs(velX) > threshold || Math.Abs(velY) > threshold || Math.Abs(velZ) > threshold)
                {
                    if (!bIgnoreVelocity)
                    {
                        return false;
                    }
                }

                // The measured velocity seeds the running speed GenerateTickAttractionComponent
                // accelerates from, so the hand-over from a drag or from inertia stays continuous.
                inertiaVelocity.XPos = velX;
                inertiaVelocity.YPos = velY;
                inertiaVelocity.ZPos = velZ;

                // Start distance per axis; the unused rotation channels get 0 and scale 1.
                tickVelocity.XPos = targetTickValue.XPos - TranslationFinalX;
                tickVelocity.YPos = targetTickValue.YPos - TranslationFinalY;
                tickVelocity.ZPos = targetTickValue.ZPos - TranslationFinalZ;
                tickVelocity.XRot = tickVelocity.YRot = tickVelocity.ZRot= 0;
                tickVelocity.ScaleAll = 1;
            }
            else if (tickProperty == TickPropertyType.Rotation)
            {
                this.targetTickValue.XRot = (float)(Math.Round((RotationFinalX) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);
                this.targetTickValue.YRot = (float)(Math.Round((RotationFinalY) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);
                this.targetTickValue.ZRot = (float)(Math.Round((RotationFinalZ) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);

                if (useLimits)
                {
                    this.targetTickValue.XRot = Math.Max(rotXMinimum, Math.Min(targetTickValue.XRot, rotXMaximum));
                    this.targetTickValue.YRot = Math.Max(rotYMinimum, Math.Min(targetTickValue.YRot, rotYMaximum));
                    this.targetTickValue.ZRot = Math.Max(rotZMinimum, Math.Min(targetTickValue.ZRot, rotZMaximum));
                }

                // Rotation is already there
                if (RotationFinalX == targetTickValue.XRot && RotationFinalY == targetTickValue.YRot && RotationFinalZ == targetTickValue.ZRot)
                {
                    return false;
                }

                // Rotational speed is already too high, no need to add more inertia..

                float velX = (RotationFinalX - oldestTransf.XRot) / (float)delta;
                float velY = (RotationFinalY - oldestTransf.YRot) / (float)delta;
                float velZ = (RotationFinalZ - oldestTransf.ZRot) / (float)delta;
                float threshold = this.BehaviorSettings.TickAttractionThreshold / this.CachedOutputDisplayScalingFactor;

                // Allow by velocity if current speed is high enough (or exceeds threshold)
                if (Math.Abs(velX) > threshold || Math.Abs(velY) > threshold || Math.Abs(velZ) > threshold)
                {
                    if (!bIgnoreVelocity)
                    {
                        return false;
                    }
                }

                inertiaVelocity.XRot = velX;
                inertiaVelocity.YRot = velY;
                inertiaVelocity.ZRot = velZ;

                tickVelocity.XPos = tickVelocity.YPos = tickVelocity.ZPos = 0;
                tickVelocity.XRot = targetTickValue.XRot - RotationFinalX;
                tickVelocity.YRot = targetTickValue.YRot - RotationFinalY;
                tickVelocity.ZRot = targetTickValue.ZRot - RotationFinalZ;
                tickVelocity.ScaleAll = 1;
            }
            else if (tickProperty == TickPropertyType.Scaling)
            {
                // Same log2 rounding and clamping as GenerateTickAttraction uses for retargeting.
                this.targetTickValue.ScaleAll = (float)Math.Pow(2, Math.Round(Math.Log(Math.Abs(this.ScaleFinalAll), 2) / BehaviorSettings.TickSpacing) * BehaviorSettings.TickSpacing);

                if (useLimits)
                {
                    this.targetTickValue.ScaleAll = Math.Max(scaleAllMinimum, Math.Min(targetTickValue.ScaleAll, scaleAllMaximum));
                }

                // Scale is already there
                if (ScaleFinalAll == targetTickValue.ScaleAll)
                {
                    return false;
                }

                // Scaling speed is already too high, no need to add more inertia..
                float currentValue = (float)Math.Log(Math.Abs(this.ScaleFinalAll), 2);
                float oldestValue = (float)Math.Log(Math.Abs(oldestTransf.ScaleAll), 2);
                // Log2 rate, as in CheckInertiaThreshold; the threshold for it is a twentieth of
                // the linear one.
                float vel = (currentValue - oldestValue) / (float)delta;
                // Note that we divide by 20 since the scale handling is not relative but affects other transformations

                if (Math.Abs(vel) > BehaviorSettings.TickAttractionThreshold / 20 / this.CachedOutputDisplayScalingFactor && !bIgnoreVelocity)
                {
                    return false;
                }

                inertiaVelocity.ScaleAll = vel;
                tickVelocity.XPos = tickVelocity.YPos = tickVelocity.ZPos = 0;
                tickVelocity.XRot = 0f;
                tickVelocity.YRot = 0f;
                tickVelocity.ZRot = 0f;
                tickVelocity.ScaleAll = vel;
            }
            else
            {
                return false;
            }

            // Flush current transformation information to completed transformation
            FlushTransformation();

            // Mark this as new start point in time for our inertia calculation.
            InertiaStartTime = currentFrameTime;

            inertiaVelocity.ScaleAll = 1;
            // Start state for the new attraction: every overshoot flag is cleared so each channel
            // accelerates again. The flush above moved the effective values into
            // completedTransformation, so snapping works on fresh active values.
            TickAttractionReachedPosX = false;
            TickAttractionReachedPosY = false;
            TickAttractionReachedPosZ = false;
            TickAttractionReachedRotX = false;
            TickAttractionReachedRotY = false;
            TickAttractionReachedRotZ = false;
            TickAttractionReachedScaleAll = false;
            return true;
        }

        /// <summary>Begin the motion back to reset position and prepare the delta target.</summary>
        /// <returns>True if a reset will occur, false if you are already at the target</returns>
        protected virtual bool GetResetBeginAndDelta()
        {
            // Calculate reset delta...
            this.resetDelta.XPos = this.TranslationFinalX - posXReset;
            this.resetDelta.YPos = this.TranslationFinalY - posYReset;
            this.resetDelta.ZPos = this.TranslationFinalZ - posZReset;
            // Let reset animation computations deal with rotations >= 180°.
            this.resetDelta.XRot = this.CalculateWrappedAngle(this.RotationFinalX) - rotXReset;
            // Angles pass through CalculateWrappedAngle for both delta and begin, so the animation
            // starts from the same wrapped value it measured the delta against.
            this.resetDelta.YRot = this.CalculateWrappedAngle(this.RotationFinalY) - rotYReset;
            this.resetDelta.ZRot = this.CalculateWrappedAngle(this.RotationFinalZ) - rotZReset;
            // Scale delta is a difference, not a ratio, so scale moves linearly by the eased
            // fraction: from 3 toward 1 the delta is 2, and at half way the scale is 2.
            this.resetDelta.ScaleAll = this.ScaleFinalAll - scaleAllReset;
            // Relative rotation from the current orientation to the reset one; AnimateToReset
            // lerps from identity toward it and multiplies the result onto resetBegin.QRot.
            this.resetDelta.QRot = Quaternion.Invert(this.RotationFinalQ) * this.rotQReset;

            // Remember current beginning tranformation...
            this.resetBegin.XPos = this.TranslationFinalX;
            // Snapshot of the effective values to animate from; each frame overwrites
            // completedTransformation relative to these while activeTransformation stays identity.
            this.resetBegin.YPos = this.TranslationFinalY;
            this.resetBegin.ZPos = this.TranslationFinalZ;
            this.resetBegin.XRot = this.CalculateWrappedAngle(this.RotationFinalX);
            this.resetBegin.YRot = this.CalculateWrappedAngle(this.RotationFinalY);
            this.resetBegin.ZRot = this.CalculateWrappedAngle(this.RotationFinalZ);
            this.resetBegin.ScaleAll = this.ScaleFinalAll;
            this.resetBegin.QRot = this.RotationFinalQ;

            // Apparently this sometimes happens! We do not know why ...
            if (float.IsNaN(this.resetDelta.ScaleAll))
                this.resetDelta.ScaleAll = 1.0f;
            if (float.IsNaN(this.resetBegin.ScaleAll))
                this.resetBegin.ScaleAll = 1.0f;

            // IsZero tests scale against 0, which fits a delta; when every channel already matches
            // its reset value no animation starts.
            return !this.resetDelta.IsZero();
        }

        /// <summary>
        /// Animates all current motion back to their initial values by using 
        /// some easing function and creating a completed transformation.
        /// </summary>
        /// <param name="currentFrameTime">current frame time of the renderer</param>
        protected void AnimateToReset(VRenderer renderer, double currentFrameTime)
        {
            // Need to start a new reset animation?
            if (this.startResetAnimation)
            {
                // Elapsed time counts from this frame, so the first animated frame has elapsedTime
                // 0.
                this.resetAnimationStartTime = currentFrameTime;

                bool canReset = this.GetResetBeginAndDelta();
                // One-shot path: the flag is cleared here, IsBehaviorApplied takes
                // _BehaviorApply's value again, and the reset values are written at once.
                if (ResetOnLoadJumpAnim)
                {
                    // When reset on load, we just instantly jump to the reset position
                    // without starting an animation.
                    this.ResetOnLoadJumpAnim = false;

                    this.resetEaseFunction = null;
                    this.isResetAnimationActive = false;
                    this.IsBehaviorApplied = this._BehaviorApply.Value;

                    this.completedTransformation.XPos = posXReset;
                    this.completedTransformation.YPos = posYReset;
                    this.completedTransformation.ZPos = posZReset;
                    this.completedTransformation.XRot = rotXReset;
                    this.completedTransformation.YRot = rotYReset;
                    this.completedTransformation.ZRot = rotZReset;
                    this.completedTransformation.ScaleAll = scaleAllReset;
                    this.completedTransformation.QRot = rotQReset;

                    UpdateUseMatrix();

                    // We can block the rest of this method, since we have set
                    // reset completion.
                    canReset = false;
                }

                // From here the whole transform lives in completedTransformation and is animated
                // from resetBegin; IsBehaviorApplied false makes ValidateComponent2 drop inertia
                // and tick attraction until AbortResetAnimation restores it.
                if (canReset)
                {
                    // Convert current position to identity transformation...
                    this.activeTransformation.SetToIdentity();

                    // Disable motion and any further gesture processing...
                    IsBehaviorApplied = false;

                    EasingType easeM = ResetAnimation;
                    resetEaseFunction = EasingFunction.CreateInstance(easeM);

                    this.isResetAnimationActive = true;
                }

                // Animation has been started...
                this.startResetAnimation = false;
            }

            // Each channel is placed at begin − delta·ease(elapsed/duration). Example with an
            // easing that returns the fraction itself: X from 200 to reset 0 over 1 s, at 0.25 s:
            // 200 − 200·0.25 = 150.
            if (this.isResetAnimationActive)
            {
                // Calculate elapsed time...
                this.elapsedTime = currentFrameTime - this.resetAnimationStartTime;

                // Calculate easing for the current time based on exponential speed...
                float xPosEase = (float)AnimationEase(resetEaseFunction, elapsedTime, resetDuration, resetDelta.XPos);
                float yPosEase = (float)AnimationEase(resetEaseFunction, elapsedTime, resetDuration, resetDelta.YPos);
                float zPosEase = (float)AnimationEase(resetEaseFunction, elapsedTime, resetDuration, resetDelta.ZPos);
                float xRotEase = (float)AnimationEase(resetEaseFunction, elapsedTime, resetDuration, resetDelta.XRot);
                float yRotEase = (float)AnimationEase(resetEaseFunction, elapsedTime, resetDuration, resetDelta.YRot);
                float zRotEase = (float)AnimationEase(resetEaseFunction, elapsedTime, resetDuration, resetDelta.ZRot);
                float scaleEase = (float)AnimationEase(resetEaseFunction, elapsedTime, resetDuration, resetDelta.ScaleAll);
                Quaternion rotQEase = AnimationEase(resetEaseFunction, elapsedTime, resetDuration, resetDelta.QRot);

                this.completedTransformation.XPos = resetBegin.XPos - xPosEase;
                this.completedTransformation.YPos = resetBegin.YPos - yPosEase;
                this.completedTransformation.ZPos = resetBegin.ZPos - zPosEase;
                this.completedTransformation.XRot = resetBegin.XRot - xRotEase;
                this.completedTransformation.YRot = resetBegin.YRot - yRotEase;
                this.completedTransformation.ZRot = resetBegin.ZRot - zRotEase;
                // Begin rotation times the partial relative rotation; at full ease this equals
                // rotQReset because resetBegin.QRot is the rotation the delta was measured from.
                this.completedTransformation.QRot = resetBegin.QRot * rotQEase;
                this.completedTransformation.ScaleAll = resetBegin.ScaleAll - scaleEase;

                // Check whether we have reached the end of the animation...
                if (elapsedTime >= this.resetDuration)
                {
                    // fixup eventual rounding errors!
                    this.completedTransformation.XPos = posXReset;
                    this.completedTransformation.YPos = posYReset;
                    this.completedTransformation.ZPos = posZReset;
                    this.completedTransformation.XRot = rotXReset;
                    this.completedTransformation.YRot = rotYReset;
                    this.completedTransformation.ZRot = rotZReset;
                    this.completedTransformation.ScaleAll = scaleAllReset;
                    this.completedTransformation.QRot = rotQReset;

                    // Ends the animation and hands control back to gestures.
                    AbortResetAnimation();
                }

                // Rebuilt on every animated frame, including the final one.
                this.UpdateUseMatrix();
            }
        }

        /// <summary>
        /// Stops a running or requested reset without touching the transforms, so the object stays
        /// where the animation left it; called when a touch begins and when an animation completes.
        /// </summary>
        protected void AbortResetAnimation()
        {
            this.isResetAnimationActive = false;
            // Disable motion meanwhile...
            this.startResetAnimation = false;
            // Reset motion.. done
            this.IsBehaviorApplied = this._BehaviorApply.Value;
        }

        /// <summary>
        /// Touches are refused only while a reset animates and TouchWhileReset is clear;
        /// ABS.TouchHasBegun returns early in that case.
        /// </summary>
        protected override bool IsTouchWhileResetAllowed()
        {
            if (this.isResetAnimationActive && !this.ResetPolicy.HasFlag(ResetPolicyTypes.TouchWhileReset))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A reset is refused only while a gesture is active and ResetWhileTouch is clear.
        /// </summary>
        protected override bool IsResetWhileTouchAllowed()
        {
            if (this.IsGestureActive && !this.ResetPolicy.HasFlag(ResetPolicyTypes.ResetWhileTouch))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Eased share of a scalar delta; a zero delta returns 0 without calling the easing
        /// function, so a still channel cannot pick up NaN when the duration is 0.
        /// </summary>
        private static double AnimationEase(EasingFunction func, double elapsedTime, double resetDuration, double easeDelta)
        {
            if (easeDelta == 0)
            {
                return 0;
            }
            else
            {
                return easeDelta * func.Ease(elapsedTime / resetDuration);
            }
        }

        /// <summary>
        /// Quaternion variant: an identity delta returns identity; otherwise it lerps from identity
        /// toward the delta by the eased fraction.
        /// </summary>
        private static Quaternion AnimationEase(EasingFunction func, double elapsedTime, double resetDuration, Quaternion easeDelta)
        {
            if (easeDelta == Quaternion.Identity)
            {
                return Quaternion.Identity;
            }
            else
            {
                return Quaternion.Lerp(Quaternion.Identity, easeDelta, (float)func.Ease(elapsedTime / resetDuration));
            }
        }

        /// <summary>
        /// VR-controller variant: screen touches go to the overload below, a ray-intersecting
        /// controller uses its ray in object space, and otherwise the direction from the
        /// object-space controller position to the translation stored in objectMatrix is projected
        /// on X and Y and mapped to angles.
        /// </summary>
        internal static bool MapTouchToOffAxisMapping(VDevice device, AbsNodeBase gestureNode, DeviceMultiTouch.TouchEventEntry teEntry, float scalingFactor, out float azimuth, out float inclination)
        {
            if (teEntry.Type != Touch.TouchType.VRController)
            {
                return MapTouchToOffAxisMapping(device, gestureNode, teEntry.X, teEntry.Y, scalingFactor, out azimuth, out inclination);
            }

            Matrix objectMatrix = gestureNode.RetrieveAbsoluteWorldMatrix(true);

            Vector3 rayPos = new Vector3(), rayDir = new Vector3();

            // prepare for actual mapping
            if (teEntry.IsRayIntersection)
            {
                teEntry.GetRayVectorsInObjectSpace(ref objectMatrix, ref rayPos, ref rayDir);
                return MapTouchToOffAxisMappingCore(rayPos, rayDir, scalingFactor, out azimuth, out inclination);
            }

            Vector3 pos = teEntry.ControllerPosition;

            Matrix objectMatrixInv = objectMatrix;
            objectMatrixInv.Invert();

            rayPos = Vector3.TransformCoordinate(pos, objectMatrixInv);
            Vector3 rayOrigin = new Vector3(objectMatrix.M41, objectMatrix.M42, objectMatrix.M43);
            rayDir = rayOrigin - rayPos;

            // Y uses the negated direction and |scalingFactor|, so a negative factor mirrors only
            // the horizontal angle.
            float localX = Vector3.Dot(rayDir, new Vector3(1, 0, 0)) / scalingFactor;
            float localY = Vector3.Dot(-rayDir, new Vector3(0, 1, 0)) / Math.Abs(scalingFactor);

            MapLocalPointToAngleMapping(localX, out azimuth);
            MapLocalPointToAngleMapping(localY, out inclination);

            return true;
        }

        /// <summary>
        /// Screen-touch variant: touch X/Y are treated as fractions of the cluster viewport (the
        /// preview viewport in preview mode, the device's otherwise), scaled to pixels and
        /// unprojected at depths 0 and 1 into object space to form a ray. A zero scalingFactor
        /// returns false with both angles 0.
        /// </summary>
        internal static bool MapTouchToOffAxisMapping(VDevice device, AbsNodeBase gestureNode, float touchX, float touchY, float scalingFactor, out float azimuth, out float inclination)
        {
            if (scalingFactor == 0)
            {
                azimuth = inclination = 0;
                return false;
            }

            Matrix objectMatrix = gestureNode.RetrieveAbsoluteWorldMatrix(true);
            Matrix projection = gestureNode.RetrieveAbsoluteProjectionMatrix(true, device, false, null);
            Matrix view = gestureNode.RetrieveAbsoluteViewMatrix(true);

            // Figure out viewport of the renderer if we are in preview mode, otherwise use device config
            Viewport clusterViewport;
            if(MachineManager.LocalInternal[gestureNode.Linkable.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.PreviewMode)
            {
                clusterViewport = MachineManager.LocalInternal[gestureNode.Linkable.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
            }
            else
            {
                // device is always on master if it is valid in this scope
                clusterViewport = device.RenderSetupClusterViewport;
            }
            // The node's own viewport is used for unprojecting, while the cluster viewport only
            // scales the touch to pixels.
            Viewport viewport = gestureNode.RetrieveAbsoluteViewport(false, device, true);

            // Scale touch coordinates to viewport coordinates...
            Vector2 touch = new Vector2(touchX * clusterViewport.Width, touchY * clusterViewport.Height);

            // Calculate projection position to world space...
            Vector3 start = new Vector3(touch.X, touch.Y, 0);
            Vector3 end = new Vector3(touch.X, touch.Y, 1);
            // Passing objectMatrix as the world matrix puts start and end in the object's own
            // space.
            start = VMath.Unproject(start, viewport, projection, view, objectMatrix);
            end = VMath.Unproject(end, viewport, projection, view, objectMatrix);
            Vector3 rayDir = end - start;

            return MapTouchToOffAxisMappingCore(start, rayDir, scalingFactor, out azimuth, out inclination);
        }

        /// <summary>
        /// Intersects the ray with a vertical plane and turns the hit into angles. side is
        /// horizontal and perpendicular to the ray, up completes the frame, and sideNormal is the
        /// horizontal normal pointing along the ray; t solves dot(rayPos + t·dir, sideNormal) =
        /// −scalingFactor. A ray pointing straight up has no horizontal side vector and returns
        /// false.
        /// </summary>
        private static bool MapTouchToOffAxisMappingCore(Vector3 rayPos, Vector3 rayDir, float scalingFactor, out float azimuth, out float inclination)
        {
            // Normalize direction
            Vector3 rayDirBase = rayDir;
            rayDirBase.Normalize();

            if (Math.Abs(rayDirBase.Y - 1.0f) < 0.00001)
            {
                azimuth = inclination = 0;
                return false;
            }

            // side = D cross D0, D0=> (0,1,0) where (0,1,0) is arbitrary point on vertical plane
            Vector3 side = Vector3.Cross(rayDirBase, new Vector3(0, 1, 0));

            // Up = Up of Original Setup
            Vector3 up = Vector3.Cross(side, rayDirBase);

            // Normalize both in case they were not correctly perpendicular
            side.Normalize();
            up.Normalize();

            // Side Normal Vector 
            Vector3 sideNormal = Vector3.Cross(new Vector3(0, 1, 0), side);

            // Some derivation with the plane equation...
            float t = (-1 * (Vector3.Dot(rayPos, sideNormal) + scalingFactor)) / Vector3.Dot(rayDirBase, sideNormal);

            // Point of intersection...
            Vector3 hit = rayPos + (t * rayDirBase);

            // Calculate local hit position...
            float localX = Vector3.Dot(hit, side) / scalingFactor;
            float localY = Vector3.Dot(hit, up) / Math.Abs(scalingFactor);

            // Map local hit position to off-axis angle mapping...
            MapLocalPointToAngleMapping(localX, out azimuth);
            MapLocalPointToAngleMapping(localY, out inclination);

            return true;
        }

        /// <summary>
        /// Piecewise map from a local coordinate to degrees: within ±0.7071 (sin 45°) it is asin;
        /// beyond that a line of slope 90 joins asin at ±45°. Example: 0.5 gives 30°, 1.0 gives 45
        /// + 90·0.2929 ≈ 71.4°.
        /// </summary>
        internal static void MapLocalPointToAngleMapping(float localPosition, out float mappedValue)
        {
            if (localPosition >= -0.70710678f && localPosition <= 0.70710678f)
            {
                mappedValue = (float)(Math.Asin(localPosition) / Math.PI * 180);
            }
            else if (localPosition > 0)
            {
                mappedValue = 90 * (localPosition - 0.70710678f) + 45;
            }
            else
            {
                mappedValue = 90 * (localPosition + 0.70710678f) - 45;
            }
        }

        /// <summary>
        /// Folds active into completed: positions and angles add (positions include the PosRot
        /// parts), the quaternion multiplies and is renormalized, scale multiplies. It then clamps
        /// to the limits when enabled, refreshes IsIdentity and resets active to identity, so
        /// effective values change only by clamping.
        /// </summary>
        protected virtual void FlushTransformation()
        {
            this.completedTransformation.XPos += this.activeTransformation.XPos + this.activeTransformation.XPosRot;
            this.completedTransformation.YPos += this.activeTransformation.YPos + this.activeTransformation.YPosRot;
            this.completedTransformation.ZPos += this.activeTransformation.ZPos + this.activeTransformation.ZPosRot;
            this.completedTransformation.XRot += this.activeTransformation.XRot;
            this.completedTransformation.YRot += this.activeTransformation.YRot;
            this.completedTransformation.ZRot += this.activeTransformation.ZRot;
            this.completedTransformation.QRot = Quaternion.Normalize(this.completedTransformation.QRot * this.activeTransformation.QRot);
            this.completedTransformation.ScaleAll *= this.activeTransformation.ScaleAll;

            // Enforce effective limits...
            if (useLimits)
            {
                this.completedTransformation.XPos = Math.Max(this.posXMinimum, Math.Min(this.posXMaximum, this.completedTransformation.XPos));
                this.completedTransformation.YPos = Math.Max(this.posYMinimum, Math.Min(this.posYMaximum, this.completedTransformation.YPos));
                this.completedTransformation.ZPos = Math.Max(this.posZMinimum, Math.Min(this.posZMaximum, this.completedTransformation.ZPos));
                this.completedTransformation.XRot = Math.Max(this.rotXMinimum, Math.Min(this.rotXMaximum, this.completedTransformation.XRot));
                this.completedTransformation.YRot = Math.Max(this.rotYMinimum, Math.Min(this.rotYMaximum, this.completedTransformation.YRot));
                this.completedTransformation.ZRot = Math.Max(this.rotZMinimum, Math.Min(this.rotZMaximum, this.completedTransformation.ZRot));
                this.completedTransformation.ScaleAll = Math.Max(this.scaleAllMinimum, Math.Min(this.scaleAllMaximum, this.completedTransformation.ScaleAll));
            }

            if (this.completedTransformation.XPos == 0 &&
                this.completedTransformation.YPos == 0 &&
                this.completedTransformation.ZPos == 0 &&
                this.completedTransformation.XRot == 0 &&
                this.completedTransformation.YRot == 0 &&
                this.completedTransformation.ZRot == 0 &&
                this.completedTransformation.ScaleAll == 1)
            {
                this.completedTransformation.IsIdentity = true;
            }
            else
            {
                this.completedTransformation.IsIdentity = false;
            }

            this.activeTransformation.SetToIdentity();
        }

        /// <summary>
        /// Scale-only flush: the active scale is multiplied into completed and reset to 1, while
        /// the other active channels keep running.
        /// </summary>
        protected virtual void FlushScaling()
        {
            this.completedTransformation.ScaleAll *= this.activeTransformation.ScaleAll;

            // Enforce scale limit...
            if (useLimits)
            {
                this.completedTransformation.ScaleAll = Math.Max(this.scaleAllMinimum, Math.Min(this.scaleAllMaximum, this.completedTransformation.ScaleAll));
            }

            if (this.completedTransformation.XPos == 0 &&
                this.completedTransformation.YPos == 0 &&
                this.completedTransformation.ZPos == 0 &&
                this.completedTransformation.XRot == 0 &&
                this.completedTransformation.YRot == 0 &&
                this.completedTransformation.ZRot == 0 &&
                this.completedTransformation.ScaleAll == 1)
            {
                this.completedTransformation.IsIdentity = true;
            }
            else
            {
                this.completedTransformation.IsIdentity = false;
            }

            this.activeTransformation.ScaleAll = 1;
        }

        /// <summary>
        /// Hook applied to each Euler angle when a reset begins; the base returns the angle
        /// unchanged.
        /// </summary>
        protected virtual float CalculateWrappedAngle(float angle)
        {
            return angle;
        }

        /// <summary>
        /// Zeroes the X angle in both records, clamps it back into the limits since 0 may lie
        /// outside them, and refreshes IsIdentity; the Y and Z versions below are identical.
        /// </summary>
        protected void ResetRotX()
        {
            this.completedTransformation.XRot = this.activeTransformation.XRot = 0;

            // Enforce effective limits...
            if (useLimits)
            {
                this.completedTransformation.XRot = Math.Max(this.rotXMinimum, Math.Min(this.rotXMaximum, this.completedTransformation.XRot));
            }

            this.completedTransformation.CheckForIdentity();
        }

        protected void ResetRotY()
        {
            this.completedTransformation.YRot = this.activeTransformation.YRot = 0;

            // Enforce effective limits...
            if (useLimits)
            {
                this.completedTransformation.YRot = Math.Max(this.rotYMinimum, Math.Min(this.rotYMaximum, this.completedTransformation.YRot));
            }

            this.completedTransformation.CheckForIdentity();
        }

        protected void ResetRotZ()
        {
            this.completedTransformation.ZRot = this.activeTransformation.ZRot = 0;

            // Enforce effective limits...
            if (useLimits)
            {
                this.completedTransformation.ZRot = Math.Max(this.rotZMinimum, Math.Min(this.rotZMaximum, this.completedTransformation.ZRot));
            }

            this.completedTransformation.CheckForIdentity();
        }

        /// <summary>
        /// Effective-value helpers: completed plus the given active amount, clamped when useLimits
        /// is set; the Final getters pass the active values in.
        /// </summary>
        protected float ComputeResultTranslationX(float activeValue)
        {
            float translationX = this.completedTransformation.XPos + activeValue;
            return (!this.useLimits) ? translationX : Math.Max(this.posXMinimum, Math.Min(translationX, this.posXMaximum));
        }

        protected float ComputeResultTranslationY(float activeValue)
        {
            float translationY = this.completedTransformation.YPos + activeValue;
            return (!this.useLimits) ? translationY : Math.Max(this.posYMinimum, Math.Min(translationY, this.posYMaximum));
        }

        protected float ComputeResultTranslationZ(float activeValue)
        {
            float translationZ = this.completedTransformation.ZPos + activeValue;
            return (!this.useLimits) ? translationZ : Math.Max(this.posZMinimum, Math.Min(translationZ, this.posZMaximum));
        }

        protected float ComputeResultRotationX(float activeValue)
        {
            float rotationX = this.completedTransformation.XRot + activeValue;
            return (!this.useLimits) ? rotationX : Math.Max(this.rotXMinimum, Math.Min(rotationX, this.rotXMaximum));
        }

        protected float ComputeResultRotationY(float activeValue)
        {
            float rotationY = this.completedTransformation.YRot + activeValue;
            return (!this.useLimits) ? rotationY : Math.Max(this.rotYMinimum, Math.Min(rotationY, this.rotYMaximum));
        }

        protected float ComputeResultRotationZ(float activeValue)
        {
            float rotationZ = this.completedTransformation.ZRot + activeValue;
            return (!this.useLimits) ? rotationZ : Math.Max(this.rotZMinimum, Math.Min(rotationZ, this.rotZMaximum));
        }

        /// <summary>
        /// Completed and active quaternions are multiplied in that order and normalized.
        /// </summary>
        protected Quaternion ComputeResultRotationQ(Quaternion activeValue)
        {
            Quaternion rotationQ = Quaternion.Normalize(this.completedTransformation.QRot * this.activeTransformation.QRot);
            return rotationQ;
        }

        /// <summary>
        /// Scale combines by multiplication, then clamps.
        /// </summary>
        protected float ComputeResultScaling(float activeValue)
        {
            float scaling = this.completedTransformation.ScaleAll * activeValue;
            return (!this.useLimits) ? scaling : Math.Max(this.scaleAllMinimum, Math.Min(scaling, this.scaleAllMaximum));
        }

        /// <summary>
        /// Builds useMatrix from completed plus active values, without the PosRot parts, clamped to
        /// the limits, and picks the simplest matrix for the channels present. Angles are divided
        /// by RAD to get radians, with Y as yaw, X as pitch and Z as roll. With motion applied it
        /// also drops the cached bounding box and invalidates the gesture nodes.
        /// </summary>
        protected virtual void UpdateUseMatrix()
        {
            // Initially...
            bool hasTranslation = true;
            bool hasRotation = true;
            bool hasScaling = true;
            // Calculate effective translation, rotation and scaling...
            float translationX = this.completedTransformation.XPos + this.activeTransformation.XPos;
            float translationY = this.completedTransformation.YPos + this.activeTransformation.YPos;
            float translationZ = this.completedTransformation.ZPos + this.activeTransformation.ZPos;
            float rotationX = this.completedTransformation.XRot + this.activeTransformation.XRot;
            float rotationY = this.completedTransformation.YRot + this.activeTransformation.YRot;
            float rotationZ = this.completedTransformation.ZRot + this.activeTransformation.ZRot; 
            float scaling = this.completedTransformation.ScaleAll * this.activeTransformation.ScaleAll;

            // Enforce effective limits...
            if (this.useLimits)
            {
                translationX = Math.Max(this.posXMinimum, Math.Min(this.posXMaximum, translationX));
                translationY = Math.Max(this.posYMinimum, Math.Min(this.posYMaximum, translationY));
                translationZ = Math.Max(this.posZMinimum, Math.Min(this.posZMaximum, translationZ));
                rotationX = Math.Max(this.rotXMinimum, Math.Min(this.rotXMaximum, rotationX));
                rotationY = Math.Max(this.rotYMinimum, Math.Min(this.rotYMaximum, rotationY));
                rotationZ = Math.Max(this.rotZMinimum, Math.Min(this.rotZMaximum, rotationZ));
                scaling = Math.Max(this.scaleAllMinimum, Math.Min(this.scaleAllMaximum, scaling));
            }

            // Check for zero parameters...
            if (translationX == 0 && translationY == 0 && translationZ == 0)
                hasTranslation = false;
            if (rotationX == 0 && rotationY == 0 && rotationZ == 0)
                hasRotation = false;
            if (scaling == 1)
                hasScaling = false;

            // Update matrix information...
            if (!hasTranslation && !hasRotation && !hasScaling)
            {
                this.useMatrix = Matrix.Identity;
                this.useMatrixIsIdentity = true;
                MatrixRequiresUpdate = false;
            }
            else
            {
                this.useMatrixIsIdentity = false;

                // Single-channel cases use the direct builders; mixed cases go through
                // Matrix.Transformation, which applies scale, then rotation, then translation.
                if (!hasRotation && !hasScaling) 
                {
                    this.useMatrix = Matrix.Translation(translationX, translationY, translationZ);
                }
                else if (!hasTranslation && !hasScaling) 
                {
                    this.useMatrix = Matrix.RotationYawPitchRoll(rotationY / TransformationData.RAD, rotationX / TransformationData.RAD, rotationZ / TransformationData.RAD);
                }
                else if (!hasTranslation && !hasRotation) 
                {
                    this.useMatrix = Matrix.Scaling(scaling, scaling, scaling);
                }
                else
                {
                    this.useMatrix = Matrix.Transformation(new Vector3(0, 0, 0), Quaternion.Identity, new Vector3(scaling, scaling, scaling), new Vector3(0, 0, 0), Quaternion.RotationYawPitchRoll(rotationY / TransformationData.RAD, rotationX / TransformationData.RAD, rotationZ / TransformationData.RAD), new Vector3(translationX, translationY, translationZ));
                }

                MatrixRequiresUpdate = false;
            }

            // When invalidated we have to update caches and bounding boxes...
            if (this.CachedBehaviorMotionApplied)
            {
                // Only when motion is applied; otherwise ValidateComponent2 has already
                // invalidated the nodes and ABS ignores useMatrix.
                haveBB = false;

                if (this.absNodes != null)
                {
                    this.absNodes.Invalidate(AbsGroup.Gesture);
                    this.absNodes.InvalidateRevNodes();
                }
            }
        }
        #endregion

        #region IAbsBoundingBox / ILocalTransformation Implementation

        /// <summary>
        /// Blocked: default data and false. Inactive: empty vectors, no flags, true. Otherwise the
        /// three vectors are zeroed and cached until haveBB is cleared; flags are written only when
        /// the cache is rebuilt, and the type is always Axis.
        /// </summary>
        public bool GetBoundingBoxData(ref BBData bbData)
        {
            if (this.__blocked)
            {
                haveBB = false;
                bbData = default(BBData);
                return false;
            }

            if (this.__inactive)
            {
                bbData.V1 = Vector3Ex.Empty;
                bbData.V2 = Vector3Ex.Empty;
                bbData.V3 = Vector3Ex.Empty;
                bbData.Flags = AbsBBFlags.None;
                bbData.Type = AbsBoundingBoxType.Axis;
                haveBB = false;
                return true;
            }

            if (haveBB)
            {
                bbData.V1 = bbRotC;
                bbData.V2 = bbSclC;
                bbData.V3 = bbPos;
            }
            else
            {
                haveBB = true;

                bbRotC = Vector3.Zero;
                bbSclC = Vector3.Zero;
                bbPos = Vector3.Zero;

                bbData.V1 = bbRotC;
                bbData.V2 = bbSclC;
                bbData.V3 = bbPos;
                bbData.Flags = AbsBBFlags.ApplyTransform;

                if (!bbRotC.Equals(Vector3Ex.Empty))
                    bbData.Flags |= AbsBBFlags.RCNotAtOrigin;
                if (!bbSclC.Equals(Vector3Ex.Empty))
                    bbData.Flags |= AbsBBFlags.SCNotAtOrigin;
            }

            bbData.Type = AbsBoundingBoxType.Axis;
            return true;
        }

        /// <summary>
        /// Returns useMatrix and its identity flag; an inactive object reports identity.
        /// </summary>
        public Matrix GetLocalMatrix(out bool isIdentity)
        {
            if (this.__inactive)
            {
                isIdentity = true;
                return Matrix.Identity;
            }

            isIdentity = this.useMatrixIsIdentity;
            return this.useMatrix;
        }

        #endregion

        /// <summary>
        /// Gesture node for the object: each unblocked validation refreshes the display scaling
        /// factor and, when its world or gesture state is invalid, rebuilds its world as useMatrix
        /// times the incoming World matrix. Its touch handlers turn begin, move and end into the
        /// owner's inertia, tick and reset flags.
        /// </summary>
        protected abstract class ABS : GestureTouchButton.ABS, IAbsWorld, IAbsBaseExt, IAbsBase
        {
            private GestureObjectTransformable gestureObjectBased;
            private Matrix world;

            /// <summary>
            /// True when the last ended touch on this node was a VR controller; ValidateComponent2
            /// reads it to pick the quaternion inertia coefficient.
            /// </summary>
            public bool WasVRTouch { get; protected set; }

            public ABS(GestureObjectTransformable gestureObjectBased)
                : base(gestureObjectBased)
            {
                this.gestureObjectBased = gestureObjectBased;
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    // update display scaling factor
                    gestureObjectBased.CachedOutputDisplayScalingFactor = Zalrafen.Kernel.Sys.MachineManager.Local.MachineConfig.Interaction.Output.ScaleFactor;
                    if (Zalrafen.Kernel.Sys.MachineManager.Local.MachineConfig.Interaction.Output.ScaleWithSize)
                    {
                        if (device.ResultViewport.Width > 0 || device.ResultViewport.Height > 0)
                        {
                            // Example: factor 1 on a 1920×1080 viewport gives 1920/500 = 3.84,
                            // making every motion threshold 3.84 times smaller.
                            gestureObjectBased.CachedOutputDisplayScalingFactor *= Math.Max(device.ResultViewport.Width, device.ResultViewport.Height) / 500f;
                        }
                    }

                    if ((this.InvalidGroups & AbsGroup.InactiveWorld) != 0 || (this.InvalidGroups & AbsGroup.InactiveGesture) != 0)
                    {
                        // We have to update world *AND* changes regarding behavior application
                        // immediately (before the validation of the component) and not after
                        // the local component has been validated (which could need access to 
                        // the world matrix before it is even finally validated...).
                        if (gestureObjectBased.__inactive)
                        {
                            // Inactive: the incoming world passes through unchanged.
                            this.world = this.World.WorldMatrix;
                        }
                        else
                        {
                            Matrix childWorld = this.World.WorldMatrix;
                            // Skips the multiply when the local matrix is identity or motion is
                            // off.
                            if (gestureObjectBased.useMatrixIsIdentity || !gestureObjectBased.CachedBehaviorMotionApplied)
                            {
                                this.world = childWorld;
                            }
                            else
                            {
                                Matrix.Multiply(ref gestureObjectBased.useMatrix, ref childWorld, out this.world);
                            }
                        }

                        InvalidateWorld();
                    }

                    base.Validate2(renderer, device, manualBlocked);
                }
            }

            /// <summary>
            /// Hands this node to the device's world state; Restore undoes it after rendering.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Setup(this);
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();
            }

            /// <summary>
            /// Returns true when a world point lies on the far side of the object's origin along
            /// the viewer direction projected onto the plane perpendicular to the object's up axis.
            /// vector0 = up × (toViewer × up) is that projected direction; when up and toViewer are
            /// parallel it returns false.
            /// </summary>
            protected bool CheckInvertedMapping(Vector3 worldPosition)
            {
                // Get current object's world transformation matrix without touch interaction being applied...
                Matrix relativeWS = this.RetrieveAbsoluteWorldMatrix(false);

                // Calculate original up and side vector of the object (without touch interaction)...
                Vector3 basePos = this.TransformGestureToWorldSpace(Vector3.Zero);
                // Up-Vector should always face towards the viewer (should always be locked)
                Vector3 viewPos = this.TransformViewToWorldSpace(Vector3.Zero);
                Vector3 yAxis = Vector3.Subtract(viewPos, basePos);

                // If yAxis and object normal are parallel, skip the calculation
                if (Math.Abs(Math.Abs(Vector3.Dot(yAxis, Vector3.TransformNormal(Vector3.UnitY, relativeWS))) - 1) < 0.00001f)
                {
                    return false;
                }

                Vector3 vector3 = Vector3.Cross(yAxis, Vector3.TransformNormal(Vector3.UnitY, relativeWS));
                Vector3 vector0 = Vector3.Cross(Vector3.TransformNormal(Vector3.UnitY, relativeWS), vector3);
                vector0.Normalize();

                return Vector3.Dot(vector0, Vector3.Subtract(worldPosition, basePos)) < 0;
            }

            #region IAbsWorldImplementation

            Matrix IAbsWorld.WorldMatrix
            {
                get
                {
                    return this.world;
                }
            }

            /// <summary>
            /// Sets the device's model-to-world transform to this node's world.
            /// </summary>
            void IAbsWorld.ApplyWorld(VDevice device)
            {
                device.GfxState.SetMs2Ws(ref this.world);
            }

            #endregion

            /// <summary>
            /// Forced release: ends processing and flags the release so the next validation can
            /// start inertia or tick attraction.
            /// </summary>
            public override void ReleaseAllTouches()
            {
                this.gestureObjectBased.IsGestureProcessing = false;
                this.gestureObjectBased.UserInteractionEnded = true;
                base.ReleaseAllTouches();
            }

            #region TouchHandlingFunctions

            /// <summary>
            /// VR controllers are refused here; other touches are accepted when their group matches
            /// GroupFilter.
            /// </summary>
            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                return (type != Touch.TouchType.VRController) && ((gestureObjectBased.GroupFilter & touchGroup) != 0);
            }

            /// <summary>
            /// A touch refused during a reset is dropped before the base sees it. An accepted touch
            /// stops inertia and snapping and aborts a running reset, leaving the object where the
            /// animation reached.
            /// </summary>
            protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                if (!this.gestureObjectBased.IsTouchWhileResetAllowed())
                {
                    return;
                }
                this.gestureObjectBased.UserInteractionEnded = false;
                this.gestureObjectBased.InertiaActive = false;
                this.gestureObjectBased.TickAttractionActive = false;
                this.gestureObjectBased.AbortResetAnimation();
                base.TouchHasBegun(renderer, teEntry);
            }

            /// <summary>
            /// Only touches bound to this node interrupt motion; every move is still passed on to
            /// the base.
            /// </summary>
            protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                if (this.HasBoundTouch(teEntry.Touch))
                {
                    this.gestureObjectBased.UserInteractionEnded = false;
                    this.gestureObjectBased.InertiaActive = false;
                    this.gestureObjectBased.TickAttractionActive = false;
                }
                base.TouchHasMoved(renderer, teEntry);
            }

            /// <summary>
            /// After the base handler, when no gesture remains active but processing was on, the
            /// release is flagged for ValidateComponent2.
            /// </summary>
            protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                base.TouchHasEnded(renderer, teEntry, isCanceled);
                if(teEntry.Touch != null)
                {
                    WasVRTouch = teEntry.Touch.Type == Touch.TouchType.VRController;
                }

                if ((!gestureObjectBased.IsGestureActive && this.gestureObjectBased.IsGestureProcessing))
                {
                    this.gestureObjectBased.IsGestureProcessing = false;
                    this.gestureObjectBased.UserInteractionEnded = true;
                }

            }

            #endregion

        } // end of abstract class ABS
    } // end of class GestureObjectTransformable

}
