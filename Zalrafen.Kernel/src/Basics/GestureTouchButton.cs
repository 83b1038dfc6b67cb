/*
 * Detects single-tap and tap-and-hold gestures from one tracked touch and raises them as queued
 * events. The nested ABS node captures the first touch that begins on it, recording its start time
 * and position, follows its position while it moves, and when it ends fires SingleTap if it was
 * short, not canceled, stayed within the movement threshold and no gesture was processing.
 * Tap-and-hold is polled in ValidateComponent2 while CheckForTapAndHold is set and fires once per
 * touch. Touch state lives on the outer node, and the ABS node reads and clears it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Sys;
using SlimDX;
using Zalrafen.Kernel.Remoting;

namespace Zalrafen.Basics
{
	[MetaData]
	public class GestureTouchButton : GestureObjectBased, IValueGenerator
	{
		protected VEvent _SingleTap;
		protected VEvent _TapAndHold;
		protected double lastFrameTime;

		/// <summary>
		/// True only while a touch is captured. Ending, reset or release clears it.
		/// </summary>
		public override bool IsGestureActive
		{
			get 
			{
				return SingleTapTouch != null;
			}
		}

		/// <summary>
		/// Holds at most one touch at a time; a touch that begins while another is held is not
		/// captured.
		/// </summary>
		Touch SingleTapTouch { get; set; }
		double SingleTapStartTime { get; set; }
		/// <summary>
		/// Armed when a touch is captured. Cleared when TapAndHold fires, the touch ends, or the
		/// gesture is reset or released, so the hold event fires at most once per touch.
		/// </summary>
		bool CheckForTapAndHold { get; set; }
		Vector2 SingleTapStartPosition { get; set; }
		Vector2 SingleTapCurrentPosition { get; set; }

		public GestureTouchButton(VSite site, string name)
			: base(site, name)
		{
			_SingleTap = new VStaticEvent(BGroup.z, this, "SingleTap", "Control", SR.Touch_descr_SingleTap, "*");
			_TapAndHold = new VStaticEvent(BGroup.z, this, "TapAndHold", "Control", SR.Touch_descr_TapAndHold, "*");

			_SingleTap .Favored = true;
			_TapAndHold.Favored = true;
		}


		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The version and then the two events are written in this order, and Deserialize reads
			// them back in the same order.
			serializer.WriteVersion(1);

			serializer.Write(_SingleTap);
			serializer.Write(_TapAndHold);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_SingleTap = (VEvent)deserializer.ReadObject();
			_TapAndHold = (VEvent)deserializer.ReadObject();
		}


        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            groups = base.ValidateComponent2(renderer, device, groups);

            // Runs only when BGroup.Z is among the groups being validated, so the hold is polled
            // on those passes rather than on a timer.
            if ((groups & BGroup.Z) != 0 && CheckForTapAndHold)
            {
                var config = renderer.UriManager.GetProjectFile().Config.Gestures;

                var holdDuration = config.TapAndHoldDuration;
                float movementThreshold = config.MovementThresholdInPixels;

                // Example: with a hold duration of 0.5 and a start time of 10.0, the time test
                // passes from uptime 10.5 on. Only the current position is measured, so a finger
                // that drifts away and returns within the threshold still qualifies.
                if ((VRenderer.RendererUpTime - this.SingleTapStartTime) >= holdDuration && !IsGestureProcessing && (Vector2.Distance(SingleTapStartPosition, SingleTapCurrentPosition) <= movementThreshold))
                {
                    // Disarmed before firing so later validation passes do not queue the event
                    // again.
                    this.CheckForTapAndHold = false;
                    _TapAndHold.EnqueueFire(EventArgs.Empty);
                }

            }

            return groups;
        }
        protected override void OnGestureReset()
        {
            SingleTapTouch = null;
            CheckForTapAndHold = false;

            base.OnGestureReset();
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        protected new class ABS : GestureObjectBased.ABS, IAbsWorld, IAbsBaseExt, IAbsBase
        {

            private GestureTouchButton gestureNode { get; set; }

            public ABS(GestureTouchButton gestureBase) : base(gestureBase)
            {
                gestureNode = gestureBase;
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
                    {
                        renderer.InputManager.ReEmitTouchesForAbsNode(renderer, device, this);
                        InvalidateWorld();
                    }
                    base.Validate2(renderer, device, manualBlocked);
                }
            }

            public override bool HasBoundTouch(Touch touch)
            {
                return touch == gestureNode.SingleTapTouch;
            }

            public override void ReleaseAllTouches()
            {
                gestureNode.SingleTapTouch = null;
                gestureNode.CheckForTapAndHold = false;

                base.ReleaseAllTouches();
            }

            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                // Only the group filter decides; the touch type and method arguments are ignored.
                return (gestureNode.GroupFilter & touchGroup) != 0;
            }

            protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                // Later touches skip capture but still reach the base handler.
                if (gestureNode.SingleTapTouch == null)
                {
                    gestureNode.SingleTapTouch = teEntry.Touch;
                    gestureNode.SingleTapStartTime = VRenderer.RendererUpTime;
                    gestureNode.SingleTapStartPosition = teEntry.ScreenPosition;
                    gestureNode.SingleTapCurrentPosition = teEntry.ScreenPosition;
                    gestureNode.CheckForTapAndHold = true;
                }

                base.TouchHasBegun(renderer, teEntry);
            }
            protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                // Movement of touches other than the captured one is ignored for the hold check.
                if (teEntry.Touch == gestureNode.SingleTapTouch)
                {
                    gestureNode.SingleTapCurrentPosition = teEntry.ScreenPosition;
                }

                base.TouchHasMoved(renderer, teEntry);
            }

            protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                if (teEntry.Touch == gestureNode.SingleTapTouch)
                {
                    var config = renderer.UriManager.GetProjectFile().Config.Gestures;

                    var singleTapDuration = config.SingleTapDuration;
                    var movementThreshold = config.MovementThresholdInPixels;

                    // Cleared whatever the outcome, so the node is free to capture the next touch.
                    gestureNode.SingleTapTouch = null;

                    // Uses the end position, not the stored current position. Example: with a
                    // single-tap duration of 0.3 and a start at 10.0, ending at 10.2 within the
                    // threshold fires SingleTap; ending at 10.4 does not.
                    if ((VRenderer.RendererUpTime - gestureNode.SingleTapStartTime) <= singleTapDuration
                        && !gestureNode.IsGestureProcessing
                        && !isCanceled && Vector2.Distance(gestureNode.SingleTapStartPosition, teEntry.ScreenPosition) <= movementThreshold)
                    {
                        gestureNode._SingleTap.EnqueueFire(EventArgs.Empty);
                    }

                    // Disarms any pending hold check, so a hold cannot fire after the touch has
                    // lifted.
                    gestureNode.CheckForTapAndHold = false;
                }
				
				base.TouchHasEnded(renderer, teEntry, isCanceled);
			}
		
			Matrix IAbsWorld.WorldMatrix
			{
				get { return World.WorldMatrix; }
			}
			public GeoSystem GetGeoSystem { get { return World.GetGeoSystem; } }

			/// <summary>
			/// Loads the world matrix into the device's model-to-world state before drawing.
			/// </summary>
			void IAbsWorld.ApplyWorld(VDevice device)
			{
				Matrix m = World.WorldMatrix;
				device.GfxState.SetMs2Ws(ref m);
			}
		}
    }
}
