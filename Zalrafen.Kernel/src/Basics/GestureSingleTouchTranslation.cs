/*
 * Moves its parent by dragging a single touch. The first touch captures a start point on the local
 * XY plane. Later moves record the current point and start processing only once the drag crosses
 * the configured pixel threshold on screen, then write the current-minus-start delta into
 * activeTransformation. Validation copies the limit and reset settings into base-class fields and
 * pushes the final translation back into the bindable X and Y values. Serialize and Deserialize
 * must handle the same nine values in the same order, and OnDeserialization rebuilds the
 * transformation from the loaded X and Y.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Sys;
using SlimDX;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
    /// <summary>
    /// This node allows touch translation (moving) of its parents (based on <see cref="GestureObjectTransformable"/>).
    /// </summary>
    /// <remarks>
    /// You can also bind its <see cref="X"/> and <see cref="Y"/> properties to other nodes (for example a <see cref="Basics.PathSequence"/> node to create a curve).
    /// You can use <see cref="ResetX"/> and <see cref="ResetY"/> to define the position the gizmo resets to.
    /// </remarks>
    [Zalrafen.Kernel.MetaData]
    public class GestureSingleTouchTranslation : GestureObjectTransformable, IValueGenerator
    {
        #region Properties


        /// <summary>
        /// <b>If enabled</b>, minimum and maximum properties are activated.
        /// </summary>
        [VCategory("Limits")]
        [DefaultValue(false)]
        [Sort(0, 0)]
        public bool LimitsActive
        {
            get { return _LimitsActive.Value; }
            set { _LimitsActive.SetValue(value); }
        }
        /// <summary>
        /// Created in groups A and Z, so a change reaches the A branch of ValidateComponent2, where
        /// it is copied into useLimits.
        /// </summary>
        protected VBoolean _LimitsActive;

        /// <summary>
        /// <b>When translating X to left, this property defines the limit.</b><br/>
        /// This property is only used when "<see cref="LimitsActive"/>" is set to "True"
        /// </summary>
        [VCategory("Limits")]
        [DefaultValue(-1f)]
        [Sort(1, 0)]
        public float MinX
        {
            get { return _MinX.Value; }
            set { _MinX.SetValue(value); }
        }
        protected VSingle _MinX;

        /// <summary>
        /// <b>When translating X to right, this property defines the limit.</b><br/>
        /// This property is only used when "<see cref="LimitsActive"/>" is set to "True"
        /// </summary>
        [VCategory("Limits")]
        [DefaultValue(1f)]
        [Sort(2, 0)]
        public float MaxX
        {
            get { return _MaxX.Value; }
            set { _MaxX.SetValue(value); }
        }
        protected VSingle _MaxX;

        /// <summary>
        /// <b>When translating Y to bottom, this property defines the limit.</b><br/>
        /// This property is only used when "<see cref="LimitsActive"/>" is set to "True"
        /// </summary>
        [VCategory("Limits")]
        [DefaultValue(-1f)]
        [Sort(3, 0)]
        public float MinY
        {
            get { return _MinY.Value; }
            set { _MinY.SetValue(value); }
        }
        protected VSingle _MinY;

        /// <summary>
        /// <b>When translating Y to top, this property defines the limit.</b><br/>
        /// This property is only used when "<see cref="LimitsActive"/>" is set to "True"
        /// </summary>
        [VCategory("Limits")]
        [DefaultValue(1f)]
        [Sort(4, 0)]
        public float MaxY
        {
            get { return _MaxY.Value; }
            set { _MaxY.SetValue(value); }
        }
        protected VSingle _MaxY;

        /// <summary>
        /// <b>The position on the X-axis that the gizmo resets to.</b><br/>
        /// You can use this property, if you want the gizmo to always reset to the same position (for example the center or the initial X-position of your object).
        /// </summary>
        [VCategory("Reset")]
        [DefaultValue(0f)]
        [Sort(5, 0)]
        public float ResetX
        {
            get { return _ResetX.Value; }
            set { _ResetX.SetValue(value); }
        }
        protected VSingle _ResetX;

        /// <summary>
        /// <b>The position on the Y-axis that the gizmo resets to.</b><br/>
        /// You can use this property, if you want the gizmo to always reset to the same position (for example the center or the initial Y-position of your object).
        /// </summary>
        [VCategory("Reset")]
        [DefaultValue(0f)]
        [Sort(6, 0)]
        public float ResetY
        {
            get { return _ResetY.Value; }
            set { _ResetY.SetValue(value); }
        }
        protected VSingle _ResetY;


        /// <summary>
        /// <b>The gizmo's current position on the X-axis</b>
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [DefaultValue(0f)]
        [VCategory("Current")]
        public float X
        {
            get { return _X.Value; }
            set { _X.SetValue(value); }
        }
        /// <summary>
        /// Created in group z only and written by ValidateComponent2 from TranslationFinalX;
        /// OnDeserialization reads it back into activeTransformation.XPos.
        /// </summary>
        protected VSingle _X;

        /// <summary>
        /// <b>The gizmo's current position on the Y-axis</b>
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [DefaultValue(0f)]
        [VCategory("Current")]
        public float Y
        {
            get { return _Y.Value; }
            set { _Y.SetValue(value); }
        }
        /// <summary>
        /// Same role as _X for the Y axis, written from TranslationFinalY.
        /// </summary>
        protected VSingle _Y;

        /// <summary>
        /// Mapped touch point that the drag delta is measured from. It is rebased to the current
        /// point when the threshold is crossed and when the touch ends, and it returns to the
        /// origin in OnGestureReset.
        /// </summary>
        private Vector3 StartWorldPosition
        {
            get;
            set;
        }
        /// <summary>
        /// Latest mapped point of the primary touch; CurrentWorldPosition minus StartWorldPosition
        /// is the translation applied while processing.
        /// </summary>
        private Vector3 CurrentWorldPosition
        {
            get;
            set;
        }

        /// <summary>
        /// True as soon as a primary touch is held, even before the movement threshold has been
        /// crossed.
        /// </summary>
        public override bool IsGestureActive
        {
            get
            {
                return PrimaryActiveTouch != null;
            }
        }

        #endregion

        #region ¤¤¤ Construction -> Serialization -> Deserialization ¤¤¤

        public GestureSingleTouchTranslation(VSite site, string name)
            : base(site, name)
        {
            _LimitsActive = new VBoolean(BGroup.A | BGroup.Z, this, false);
            _MinX = new VSingle(BGroup.A | BGroup.Z, this, -1f);
            _MaxX = new VSingle(BGroup.A | BGroup.Z, this, 1f);
            _MinY = new VSingle(BGroup.A | BGroup.Z, this, -1f);
            _MaxY = new VSingle(BGroup.A | BGroup.Z, this, 1f);
            _ResetX = new VSingle(BGroup.A | BGroup.Z, this, 0f);
            _ResetY = new VSingle(BGroup.A | BGroup.Z, this, 0f);
            // X and Y use only group z, unlike the settings above, and they are the two values
            // marked Favored.
            _X = new VSingle(BGroup.z, this, 0f);
            _Y = new VSingle(BGroup.z, this, 0f);
            _X.Favored = true;
            _Y.Favored = true;

            // Set again in OnDeserialization, so a loaded node also uses translation ticking.
            tickProperty = TickPropertyType.Translation;
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The nine values follow the version in a fixed order that Deserialize reads back one
            // by one, so reordering or inserting here breaks reading stored data unless both sides
            // change together.
            serializer.WriteVersion((byte)2);

            serializer.Write(_LimitsActive);
            serializer.Write(_MinX);
            serializer.Write(_MaxX);
            serializer.Write(_MinY);
            serializer.Write(_MaxY);

            serializer.Write(_X);
            serializer.Write(_Y);

            serializer.Write(_ResetX);
            serializer.Write(_ResetY);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion((byte)2);

            _LimitsActive = (VBoolean)deserializer.ReadObject();
            _MinX = (VSingle)deserializer.ReadObject();
            _MaxX = (VSingle)deserializer.ReadObject();
            _MinY = (VSingle)deserializer.ReadObject();
            _MaxY = (VSingle)deserializer.ReadObject();

            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();

            _ResetX = (VSingle)deserializer.ReadObject();
            _ResetY = (VSingle)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            tickProperty = TickPropertyType.Translation;

            // Rebuilds the transformation from the stored position, so a loaded node resumes at
            // its saved offset; for example X = 0.5 and Y = -0.2 give XPos 0.5 and YPos -0.2 with
            // every other component at identity, which is then flushed.
            activeTransformation.SetToIdentity();
            activeTransformation.XPos = _X.Value;
            activeTransformation.YPos = _Y.Value;
            FlushTransformation();
        }

        #endregion

        #region ¤¤¤ Validation ¤¤¤

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Settings are copied into the base-class fields only when group A is being validated.
            // Limits are copied only while active; otherwise the old minimum and maximum stay but
            // useLimits is false.
            if ((groups & BGroup.A) != 0)
            {
                useLimits = _LimitsActive.Value;
                if (useLimits)
                {
                    posXMinimum = _MinX.Value;
                    posXMaximum = _MaxX.Value;
                    posYMinimum = _MinY.Value;
                    posYMaximum = _MaxY.Value;
                }

                // The comparison has to run before posXReset and posYReset are overwritten below;
                // otherwise a changed reset target during a running reset animation would never be
                // noticed and the animation would not restart.
                if (isResetAnimationActive)
                {
                    if (_ResetX.Value != posXReset || _ResetY.Value != posYReset)
                    {
                        startResetAnimation = true;
                    }
                }
                posXReset = _ResetX.Value;
                posYReset = _ResetY.Value;
            }

            // Base validation runs after the fields above are updated, so it sees the new limits
            // and reset target.
            groups = base.ValidateComponent2(renderer, device, groups);
            if ((groups & BGroup.Z) != 0)
            {
                // When SetValue reports true for either axis, group z is added to the returned
                // groups.
                if (_X.SetValue(TranslationFinalX))
                {
                    groups |= BGroup.z;
                }
                if (_Y.SetValue(TranslationFinalY))
                {
                    groups |= BGroup.z;
                }
            }

            return groups;
        }

        protected override void OnGestureReset()
        {
            base.OnGestureReset();

            // Clearing the primary touch makes IsGestureActive false and lets the next touch
            // become primary.
            CurrentWorldPosition = StartWorldPosition = new Vector3(0f, 0f, 0f);
            this.PrimaryActiveTouch = null;
        }

        #endregion

        #region ¤¤¤ ABS ¤¤¤

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Forwards touch events to the node. Most drag state lives on the node; bIsEnding is the
        /// only state kept here.
        /// </summary>
        private class ABS : GestureObjectTransformable.ABS
        {
            /// <summary>
            /// True only while TouchHasEnded replays TouchHasMoved, so the release cannot start
            /// processing through the threshold check.
            /// </summary>
            private bool bIsEnding = false;

            private GestureSingleTouchTranslation gestureNode { get; set; }
            public ABS(GestureSingleTouchTranslation gestureBase)
                : base(gestureBase)
            {
                this.gestureNode = gestureBase;
            }

            public override bool HasBoundTouch(Touch touch)
            {
                // Only the primary touch counts as bound; any further touches are not.
                return touch == gestureNode.PrimaryActiveTouch;
            }

            public override void ReleaseAllTouches()
            {
                gestureNode.PrimaryActiveTouch = null;
                base.ReleaseAllTouches();
            }

            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                // Accepts a touch whose group overlaps GroupFilter; the touch type and method are
                // not consulted.
                return (gestureNode.GroupFilter & touchGroup) != 0;
            }

            // Events
            protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                // When a touch is not allowed during reset, the method returns early and the base
                // handler is not called either.
                if (!gestureNode.IsTouchWhileResetAllowed())
                {
                    return;
                }

                // Only the first touch becomes primary; later touches while one is held still
                // reach the base handler but leave both positions untouched.
                if (gestureNode.PrimaryActiveTouch == null)
                {
                    // Flushing before capture makes the new drag start from the committed
                    // transformation, not from an old delta.
                    gestureNode.FlushTransformation();
                    gestureNode.PrimaryActiveTouch = teEntry.Touch;

                    // The plane offsets are refreshed from the touch's world position before
                    // mapping, so the mapping below uses them.
                    UpdateLocalPlaneOffsets(teEntry.WorldPosition);

                    Vector3 startWorldPosition;
                    // The mapping's return value is not checked here; startWorldPosition is stored
                    // either way.
                    MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out startWorldPosition);

                    gestureNode.StartWorldPosition = startWorldPosition;
                    gestureNode.CurrentWorldPosition = startWorldPosition;
                }

                base.TouchHasBegun(renderer, teEntry);
            }


            protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                Vector3 XYWorldPosition;
                // Only the primary touch is processed, and only when it maps onto the plane. The
                // base handler runs in every case.
                if (teEntry.Touch == gestureNode.PrimaryActiveTouch && MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out XYWorldPosition))
                {
                    gestureNode.CurrentWorldPosition = XYWorldPosition;

                    // Threshold phase: it runs on each move until processing starts and is skipped
                    // during the final replay from TouchHasEnded.
                    if (!gestureNode.IsGestureProcessing && !bIsEnding)
                    {
                        var inputSettings = (renderer.UriManager.GetProjectFile()).Config.Gestures;
                        var screenThreshold = inputSettings.MovementThresholdInPixels;

                        // A zero threshold starts processing on the first mapped move.
                        if (screenThreshold == 0f)
                        {
                            gestureNode.IsGestureProcessing = true;
                            gestureNode.FlushTransformation();
                        }
                        else
                        {
                            // Both points go through ComputeResultTranslationX/Y, the start with a
                            // zero delta and the moved point with the current delta, each plus the
                            // start position. The screen distance compared below is therefore that
                            // of the resulting translation.
                            float originalX = gestureNode.ComputeResultTranslationX(0f) + gestureNode.StartWorldPosition.X;
                            float originalY = gestureNode.ComputeResultTranslationY(0f) + gestureNode.StartWorldPosition.Y;
                            float movedX = gestureNode.ComputeResultTranslationX(gestureNode.CurrentWorldPosition.X - gestureNode.StartWorldPosition.X) + gestureNode.StartWorldPosition.X;
                            float movedY = gestureNode.ComputeResultTranslationY(gestureNode.CurrentWorldPosition.Y - gestureNode.StartWorldPosition.Y) + gestureNode.StartWorldPosition.Y;

                            Vector3 startTouch = new Vector3(originalX, originalY, 0);
                            Vector3 endTouch = new Vector3(movedX, movedY, 0);

                            Matrix absW = this.RetrieveAbsoluteWorldMatrix(true);
                            Matrix absP = this.RetrieveAbsoluteProjectionMatrix(true, renderer.Device);
                            Matrix absV = this.RetrieveAbsoluteViewMatrix(true);

                            // World times (view times projection) puts the points into clip space
                            // for Vector3.Project.
                            Matrix absWVP = Matrix.Multiply(absW, Matrix.Multiply(absV, absP));

                            Viewport vpRect;
                            // VR touches are measured against the fixed VR_THRES_VP viewport
                            // instead of the node's own viewport.
                            if (teEntry.Type != Touch.TouchType.VR)
                            {
                                vpRect = this.RetrieveAbsoluteViewport(true, renderer.Device, false);
                            }
                            else
                            {
                                vpRect = VR_THRES_VP;
                            }
                            // Both points are projected into pixel coordinates of the chosen
                            // viewport with depth range 0 to 1, so their difference can be
                            // compared with a pixel threshold.
                            Vector3 screenTouchStart = Vector3.Project(startTouch, (float)vpRect.X, (float)vpRect.Y, (float)vpRect.Width, (float)vpRect.Height, 0f, 1f, absWVP);
                            Vector3 screenTouchEnd = Vector3.Project(endTouch, (float)vpRect.X, (float)vpRect.Y, (float)vpRect.Width, (float)vpRect.Height, 0f, 1f, absWVP);

                            // Either axis alone can trigger. With threshold 10, start (100, 200)
                            // and end (106, 212) give a Y difference of 12 ≥ 10, so processing
                            // starts although X moved only 6.
                            if (Math.Abs(screenTouchStart.X - screenTouchEnd.X) >= screenThreshold || Math.Abs(screenTouchStart.Y - screenTouchEnd.Y) >= screenThreshold)
                            {
                                gestureNode.IsGestureProcessing = true;
                                gestureNode.FlushTransformation();
                            }
                        }

                        if (gestureNode.IsGestureProcessing)
                        {
                            // With a positive threshold, the start point is rebased to the current
                            // point so the object does not jump by the distance already travelled.
                            // With a zero threshold the first move is already the start.
                            if (screenThreshold > 0)
                            {
                                gestureNode.StartWorldPosition = gestureNode.CurrentWorldPosition;
                            }
                            // Exclusivity is requested once, on the move where processing begins.
                            renderer.InputManager.RequestExclusivityForTouch(renderer, gestureNode, teEntry.Touch);
                        }
                    }

                    if (gestureNode.IsGestureProcessing)
                    {
                        // The translation is the plain delta from the start point. For example
                        // start (0.2, 0.1) and current (0.5, -0.3) give XPos 0.3 and YPos -0.4,
                        // and the matrix is flagged for an update.
                        gestureNode.activeTransformation.XPos = gestureNode.CurrentWorldPosition.X - gestureNode.StartWorldPosition.X;
                        gestureNode.activeTransformation.YPos = gestureNode.CurrentWorldPosition.Y - gestureNode.StartWorldPosition.Y;

                        gestureNode.MatrixRequiresUpdate = true;
                    }

                }
                base.TouchHasMoved(renderer, teEntry);
            }

            protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                if (teEntry.Touch == gestureNode.PrimaryActiveTouch)
                {
                    // The release position is applied through one more move pass, with bIsEnding
                    // blocking the threshold phase. The touch is then dropped and the start point
                    // rebased, so a later drag measures from here.
                    bIsEnding = true;
                    TouchHasMoved(renderer, teEntry);
                    gestureNode.PrimaryActiveTouch = null;
                    gestureNode.StartWorldPosition = gestureNode.CurrentWorldPosition;
                    bIsEnding = false;
                }
                // The base handler runs for every ending touch, primary or not, and whether
                // canceled or not.
                base.TouchHasEnded(renderer, teEntry, isCanceled);
            }
        }

        #endregion
    }

}
