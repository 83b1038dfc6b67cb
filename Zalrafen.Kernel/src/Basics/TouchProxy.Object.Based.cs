/*
 * Defines a touch gesture that acts only as a proxy region, switched on or off by its Visible
 * property. The constructor creates the Visible value and sets Hidden on many inherited gesture
 * properties; OnDeserialization sets the same flags again after loading. Serialization writes the
 * base data, then a version number, then the Visible value, and Deserialize reads them back in
 * that order. Validation copies Visible into a cached field. The nested render node reports itself
 * as a proxy mapping, never binds touches, and accepts any touch whose group overlaps the
 * gesture's group filter.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using SD = System.Drawing;
using Zalrafen.Kernel.Input;

namespace Zalrafen.Basics
{
    [MetaData()]
    public class TouchProxy : GestureBase
    {
        /// <summary>
        /// Created in BGroup.A, the group that ValidateComponent2 checks before copying this value
        /// into visible.
        /// </summary>
        protected VBoolean _Visible;
        /// <summary>
        /// Cached copy of Visible, refreshed only when validation runs with BGroup.A set.
        /// </summary>
        protected bool visible;

        /// <summary>
        /// Determines whether the Proxy is visible or hidden of touch collections of groups using this gesture. 
        /// If it is hidden, the Proxy will not be used to determine hit regions of touchpoints. 
        /// If set to true, the Proxy will become a valid region for touch.
        /// </summary>
        [VCategory("Control"), DefaultValue(false)]
        public bool Visible
        {
            get { return _Visible.Value; }
            set { _Visible.SetValue(value); }
        }

        public TouchProxy(VSite site, string name)
            : base(site, name)
        {
            _Visible = new VBoolean(BGroup.A, this, false);
            _Visible.Favored = true;



            // Sets Hidden on inherited properties that this proxy gesture does not expose.
            _BehaviorApply.Hidden = true;
            _ControlEnabled.Hidden = true;
            _ResetOnLoad.Hidden = true;
            _Reset.Hidden = true;


            _TouchInside.Hidden = true;
            _TouchPressed.Hidden = true;
            _TouchProcessing.Hidden = true;

            _TouchBegin.Hidden = true;
            _TouchEnd.Hidden = true;
            _TouchEnter.Hidden = true;
            _TouchLeave.Hidden = true;

        }


        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The version must be written between the base data and _Visible so that Deserialize
            // can read the three in the same order.
            serializer.WriteVersion(1);
            serializer.Write(_Visible);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            // Replaces the instance built in the constructor with the stored one.
            _Visible = (VBoolean)deserializer.ReadObject();
        }


        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Repeats the constructor's list so that a loaded object has the same properties
            // hidden as a newly built one.
            _BehaviorApply.Hidden = true;
            _ControlEnabled.Hidden = true;
            _ResetOnLoad.Hidden = true;
            _Reset.Hidden = true;


            _TouchInside.Hidden = true;
            _TouchPressed.Hidden = true;
            _TouchProcessing.Hidden = true;

            _TouchBegin.Hidden = true;
            _TouchEnd.Hidden = true;
            _TouchEnter.Hidden = true;
            _TouchLeave.Hidden = true;
        }

        public override bool IsGestureActive
        {
            get
            {
                // Reports the gesture as active regardless of any touch state.
                return true;
            }
        }
        protected override void OnGestureReset()
        {
            base.OnGestureReset();
        }


        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // If groups holds only other flags, visible keeps its previous value. The base call
            // then receives groups unchanged.
            if ((groups & BGroup.A) != 0)
            {
                visible = _Visible.Value;

            }
            groups = base.ValidateComponent2(renderer, device, groups);
            return groups;
        }


        protected override Zalrafen.Kernel.Sys.AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        protected class ABS : GestureBase.ABS
        {
            private TouchProxy gestureNode;
            public ABS(TouchProxy gestureObjectBased)
                : base(gestureObjectBased)
            {
                gestureNode = gestureObjectBased;
            }
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Reads the live property through Linkable rather than the cached visible field.
                return (Linkable as TouchProxy).Visible;
            }


            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
            }

            public override GestureMappingType GetGestureMappingType()
            {
                return GestureMappingType.Proxy;
            }

            public override bool HasBoundTouch(Touch touch)
            {
                // Never claims a touch as bound.
                return false;
            }

            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                // Checks for any shared bit, so a filter holding two groups accepts touches from
                // either one; the touch type and method are ignored.
                return (gestureNode.GroupFilter & touchGroup) != 0;
            }
        }
    }
}
