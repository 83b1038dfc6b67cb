/*
 * A touch gesture that teleports to a node. When the first touch lands on its node, or when
 * Teleport is invoked, it computes a local translation and the inverse of the node's world matrix,
 * stores the pair in the layer root's teleport tracker and queues the Teleported event. The nested
 * ABS class handles touches and records the one held touch on the owning gesture. Validation
 * copies RayIntersection into a cached field that touch handling reads. Invoking Teleport only
 * sets a flag; the next validation consumes it, unregisters the gesture's touches and teleports
 * using the node's own position.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
    [MetaData]
    public class GestureTouchTeleport : GestureObjectBased, IValueGenerator
    {
        /// <summary>
        /// Queued at the end of every OnTeleport that finds a tracked node, whether or not a
        /// tracker was available to store the matrices.
        /// </summary>
        protected VEvent Teleported;

        #region Public properties

        public override bool IsGestureActive
        {
            // The gesture counts as active exactly while a touch is held in SingleTapTouch.
            get { return SingleTapTouch != null; }
        }

        protected VStaticMethod _Teleport;
        [VCategory("Reset")]
        public void TeleportInvoke(object sender, EventArgs e)
        {
            // The work is deferred. Only a flag is set and every group is invalidated, so the
            // teleport runs in ValidateComponent2, where a renderer and device are available.
            if (IsResetWhileTouchAllowed())
            {
                ScheduledTeleport = true;
                Invalidate(BGroup.All);
            }
        }
        bool ScheduledTeleport;

        /// <summary>
        /// Specifies if the ray-cast should be used to find the correct coordinates to center the scene on the touch.
        /// </summary>
        protected VBoolean _RayIntersection;
        /// <summary>
        /// Snapshot of RayIntersection, refreshed when group A is validated; TouchHasBegun reads
        /// this field rather than the VBoolean.
        /// </summary>
        private bool rayIntersection;
        [DefaultValue(true)]
        public bool RayIntersection
        {
            get { return _RayIntersection.Value; }
            set { _RayIntersection.SetValue(value); }
        }
        #endregion

        /// <summary>
        /// The single touch that triggered the current teleport. It is set on the first begin and
        /// cleared on that touch's end, on ReleaseAllTouches or on gesture reset.
        /// </summary>
        private Touch SingleTapTouch { get; set; }

        public GestureTouchTeleport(VSite site, string name)
            : base(site, name)
        {
            _Teleport = new VStaticMethod(BGroup.A | BGroup.B | BGroup.Z, (IVComponent)this, "Teleport", "TeleportInvoke");
            _RayIntersection = new VBoolean(BGroup.A, (VComponent)this, true);
            Teleported = new VStaticEvent(BGroup.z, (IVComponent)this, "Teleported", "Control", global::SR.Touch_descr_Teleport, "*");
            Teleported.Favored = true;
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Layout after the base data is the teleport method, the event, then the
            // ray-intersection flag; Deserialize reads them back in the same order.
            serializer.WriteVersion(3);

            // Version 2:
            serializer.Write(_Teleport);

            serializer.Write(Teleported);
            serializer.Write(_RayIntersection);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            byte version = deserializer.ReadVersion(3);


            // Version 1:
            if (version < 2)
            {
                // Version 1 streams held three VSingle offsets where later versions store the
                // method. They are parked as late data under "Offset" so OnDeserialization can
                // dispose them.
                deserializer.AddLateData<VSingle[]>(this, "Offset",
                    new[]
                    {
                        (VSingle)deserializer.ReadObject(),
                        (VSingle)deserializer.ReadObject(),
                        (VSingle)deserializer.ReadObject(),
                    });
            }
            else
            {
                // Version 2:
                _Teleport = (VStaticMethod)deserializer.ReadObject();
            }

            Teleported = (VEvent)deserializer.ReadObject();

            // The ray-intersection flag exists only from version 3 on.
            if (version >= 3)
            {
                _RayIntersection = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                // Older streams carry no flag, so it defaults to true, matching the property's
                // DefaultValue.
                _RayIntersection = new VBoolean(BGroup.A, (VComponent)this, true);
            }
        }

        protected override void OnDeserialization(object sender)
        {
            VSingle[] deser;
            var d = (IDeserializer)sender;
            // The old offsets have no use any more and are only disposed.
            if (d.TryGetLateData(this, "Offset", out deser))
                foreach (var v in deser) v.Dispose();

            // Version 1 streams never read a method, so _Teleport is recreated as in the
            // constructor whenever it is still null.
            if (_Teleport == null)
            {
                _Teleport = new VStaticMethod(BGroup.A | BGroup.B | BGroup.Z, (IVComponent)this, "Teleport", "TeleportInvoke");
            }
            base.OnDeserialization(sender);
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            groups = base.ValidateComponent2(renderer, device, groups);
            // The cache changes only when group A is being validated.
            if ((groups & BGroup.A) != BGroup.None)
            {
                rayIntersection = RayIntersection;
            }
            if (ScheduledTeleport)
            {
                ScheduledTeleport = false;
                // The gesture's touches are unregistered before teleporting. Identity is passed
                // with no node, so OnTeleport replaces it with the first node's own translation.
                renderer.InputManager.UnregisterTouchesForGesture(renderer, device, this);
                OnTeleport(Matrix44A.Identity);
            }
            return groups;
        }

        /// <summary>
        /// When no node is given, local is rebuilt from FirstAbsNode's world translation. For
        /// example, a world translation of (5, 0, -2) gives local translation (5, 0, -2).
        /// </summary>
        private void OnTeleport(Matrix44A local, ITrackedWorld absNode = null)
        {
            if (absNode == null)
            {
                absNode = FirstAbsNode as ITrackedWorld;
                if (absNode != null)
                {
                    local = Matrix44A.Identity;
                    var absMatrix = absNode.WorldMatrix;
                    local.l = new Vector41(
                            absMatrix.M41,
                            absMatrix.M42,
                            absMatrix.M43);
                }
            }
            // If FirstAbsNode is not an ITrackedWorld, nothing is stored and no event fires.
            if (absNode == null)
            {
                return;
            }

            var ms = absNode.WorldMatrix;
            // The inverse of the node's world matrix is paired with the local matrix and stored in
            // the tracker under that node.
            var absM = Matrix44A.FromSlim(ref ms).Invert();

            var layer = LayerManager.GetLayerForComponent(this);
            var root = layer?.LayerRoot as Layer3DRoot;
            // Without a Layer3DRoot nothing is stored, but the event below still fires.
            root?.TeleportTracker.Set(absNode, new Tuple<Matrix44A, Matrix44A>(local, absM));

            Teleported.EnqueueFire(EventArgs.Empty);
        }

        protected override void OnGestureReset()
        {
            // Dropping the held touch makes IsGestureActive false; the tracker entries are cleared
            // along with it.
            SingleTapTouch = null;
            var layer = LayerManager.GetLayerForComponent(this);
            var root = layer?.LayerRoot as Layer3DRoot;
            root?.TeleportTracker.Clear();

            base.OnGestureReset();
        }

        #region ABS
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        protected class ABS : GestureObjectBased.ABS, ITrackedWorld
        {
            private GestureTouchTeleport gestureNode { get; set; }

            public ABS(GestureTouchTeleport gestureBase)
                : base(gestureBase)
            {
                gestureNode = gestureBase;
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // A manual block skips everything, including the base validation.
                if (manualBlocked != true)
                {
                    if ((InvalidGroups & AbsGroup.InactiveWorld) != AbsGroup.None)
                    {
                        // When the inactive-world group is invalid, touches are re-emitted for
                        // this node and the world is invalidated before base validation runs.
                        renderer.InputManager.ReEmitTouchesForAbsNode(renderer, device, this);

                        InvalidateWorld();
                    }

                    base.Validate2(renderer, device, manualBlocked);
                }
            }

            public override bool HasBoundTouch(Touch touch)
            {
                // Only the touch held by the gesture counts as bound to this node.
                return touch == gestureNode.SingleTapTouch;
            }

            public override void ReleaseAllTouches()
            {
                gestureNode.SingleTapTouch = null;
                base.ReleaseAllTouches();
            }

            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                // Accepts any touch whose group overlaps the gesture's GroupFilter; touch type and
                // method are ignored.
                return (gestureNode.GroupFilter & touchGroup) != TouchGroup.None;
            }

            protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                // Only the first touch teleports and is held until it ends; further touches on
                // the node while it is down do not teleport again.
                if (gestureNode.SingleTapTouch == null)
                {
                    gestureNode.SingleTapTouch = teEntry.Touch;
                    var local = Matrix44A.Identity;
                    // With ray intersection the translation is the touch's world hit point, so a
                    // hit at (1, 2, 3) gives local translation (1, 2, 3). Otherwise the node's
                    // world origin is used.
                    if (gestureNode.rayIntersection)
                    {
                        local.l = new Vector41(
                            teEntry.WorldPosition.X,
                            teEntry.WorldPosition.Y,
                            teEntry.WorldPosition.Z);
                    }
                    else
                    {
                        var absMatrix = ((IAbsWorld)this).WorldMatrix;
                        local.l = new Vector41(
                            absMatrix.M41,
                            absMatrix.M42,
                            absMatrix.M43);
                    }
                    gestureNode.OnTeleport(local, this);
                }
                // Base handling runs for every touch, including those that did not teleport.
                base.TouchHasBegun(renderer, teEntry);
            }

            protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                // Other touches ending leave the held touch in place.
                if (teEntry.Touch == gestureNode.SingleTapTouch)
                    gestureNode.SingleTapTouch = null;
                base.TouchHasEnded(renderer, teEntry, isCanceled);
            }

            /// <summary>
            /// Exposes the world matrix of this node's World for the tracker and OnTeleport.
            /// </summary>
            Matrix IAbsWorld.WorldMatrix
            {
                get { return World.WorldMatrix; }
            }

            public GeoSystem GetGeoSystem
            {
                get { return World.GetGeoSystem; }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                var m = World.WorldMatrix;
                // Loads this node's world matrix into the device's model-to-world state.
                device.GfxState.SetMs2Ws(ref m);
            }
            #endregion
        }
    }
}
