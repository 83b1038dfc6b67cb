/*
 * Provides spline key frames that hold a double or a float value on top of SplineKeyFrameBase. The
 * base class does the interpolation and calls back through ValueY, SetResult and FromDouble.
 * Setting Value stores the number, copies it into a glued partner key frame if there is one,
 * invalidates both frames and raises change events. Setup must run before animating, because it
 * caches the property that SetResult writes into. Serialize writes the base data first and the
 * value after it, and Deserialize reads them back in the same order.
 */
using System;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using System.Collections.Generic;

namespace Zalrafen.Kernel.Animation
{
    /// <summary>
    /// Key frame whose value is a double, the type the base class already computes in, so no range
    /// conversion is needed.
    /// </summary>
    public class KfDouble : SplineKeyFrameBase
    {
        /// <summary>
        /// The attribute-based serializer skips this field; Serialize writes it and Deserialize
        /// reads it back.
        /// </summary>
        [NonSerialized]
        private double valueY = 0;

        [VCategory("KeyFrame")]
        [VisualAttribute(VisualFlag.AnimatableAbsolute)]
        public double Value
        {
            get { return valueY; }
            set
            {
                // An equal value returns early, so no invalidation or events fire and a glued
                // partner is not touched.
                if (valueY != value)
                {
                    valueY = value;

                    if (glue != null)
                    {
                        // A glue links two key frames, and whichever side this one is on, the
                        // partner on the other side gets the same value. The partner's field is
                        // written directly rather than through Value, so its setter cannot send
                        // the change back here.
                        KfDouble otherKf = glue.leftKF == this ? (KfDouble)(object)glue.rightKF : (KfDouble)(object)glue.leftKF;
                        otherKf.valueY = value;
                        otherKf.Invalidate();
                        otherKf.OnValueChanged(valueY);
                    }

                    // Invalidate marks this frame and the previous one for recomputation before
                    // listeners hear about the new value.
                    Invalidate();
                    OnValueChanged(valueY);
                    OnAnimationChanged(this);
                }
            }
        }

        public override void SetValue(object value)
        {
            // Only a boxed double is taken here. Anything else, including NOVALUE, goes to the
            // base, which ignores it.
            if (value != KeyFrameBase.NOVALUE && value is double)
                Value = (double)value;
            else
                base.SetValue(value);
        }

        public override object GetValue()
        {
            return Value;
        }

        [Browsable(false)]
        public override double ValueY
        {
            get { return valueY; }
            // Routed through Value so that glue propagation and change events happen just as for a
            // direct set.
            set { if (valueY != value) Value = value; }
        }

        #region Construction

        /// <summary>
        /// The field is set directly, so constructing a key frame raises no change events.
        /// </summary>
        public KfDouble(double position, double value)
            : base(position)
        {
            valueY = value;
        }

        /// <summary>
        /// The value starts at zero, and the mode, handle angle and handle length go to the base.
        /// </summary>
        public KfDouble(double position, SplineInterpolationMode mode, double handleGrad, double handleLen)
            : base(position, mode, handleGrad, handleLen)
        {
            valueY = 0;
        }
        #endregion

        #region Serialization/Deserialization
        protected override void CopyTo(KeyFrameBase kf)
        {
            ((KfDouble)kf).valueY = valueY;
            base.CopyTo(kf);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.Write(valueY);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            valueY = deserializer.ReadDouble();
        }
        #endregion

        #region Animations
        /// <summary>
        /// Target property of the owning channel, cached by Setup and written by SetResult.
        /// </summary>
        VDouble vDouble;

        internal override void Setup(int index, int kfCount, KeyFrameCollection kfc, KeyFrameBase prevKF, KeyFrameBase nextKF)
        {
            // With no collection, the previously cached property is kept. The cast expects the
            // collection's channel to be a PropertyChannel whose property is a VDouble.
            if (kfc != null)
                this.vDouble = (VDouble)((PropertyChannel)kfc.Channel).VProperty;

            base.Setup(index, kfCount, kfc, prevKF, nextKF);
        }

        protected override object SetResult(double value)
        {
            // NaN is the base class's request to hold this key frame's own value. It is used
            // before the frame's position, at the last frame and for constant interpolation.
            if (Double.IsNaN(value))
                return (vDouble.Value = valueY);

            return (vDouble.Value = value);
        }

        protected override object FromDouble(double value)
        {
            // Same NaN rule as SetResult, but the value is only returned and no property is
            // written.
            if (Double.IsNaN(value))
                return valueY;

            return value;
        }
        #endregion
    }


    /// <summary>
    /// Float counterpart of KfDouble. The base class computes in double, so values are narrowed to
    /// float when they are stored.
    /// </summary>
    public class KfSingle : SplineKeyFrameBase
    {
        [NonSerialized]
        private float valueY;

        [VCategory("KeyFrame")]
        [VisualAttribute(VisualFlag.AnimatableAbsolute)]
        public float Value
        {
            get { return valueY; }
            set
            {
                if (valueY != value)
                {
                    valueY = value;

                    if (glue != null)
                    {
                        // Same glue propagation as in KfDouble, writing the partner's field
                        // directly.
                        KfSingle otherKf = glue.leftKF == this ? (KfSingle)(object)glue.rightKF : (KfSingle)(object)glue.leftKF;
                        otherKf.valueY = value;
                        otherKf.Invalidate();
                        otherKf.OnValueChanged(valueY);
                    }

                    Invalidate();
                    OnValueChanged(valueY);
                }
            }
        }

        public override void SetValue(object value)
        {
            if (value != KeyFrameBase.NOVALUE && value is float)
                Value = (float)value;
            else
                base.SetValue(value);
        }

        public override object GetValue()
        {
            return Value;
        }

        [Browsable(false)]
        public override double ValueY
        {
            get { return valueY; }
            set
            {
                // Out-of-range doubles are clamped before narrowing, so 1e40 becomes
                // float.MaxValue instead of infinity.
                if (value > float.MaxValue)
                    Value = float.MaxValue;
                else if (value < float.MinValue)
                    Value = float.MinValue;
                else
                    Value = (float)value;
            }
        }

        #region Construction

        public KfSingle(double position, float value)
            : base(position)
        {
            valueY = value;
        }

        public KfSingle(double position, SplineInterpolationMode mode, double handleGrad, double handleLen)
            : base(position, mode, handleGrad, handleLen)
        {
            valueY = 0;
        }
        #endregion

        #region Serialization/Deserialization
        protected override void CopyTo(KeyFrameBase kf)
        {
            ((KfSingle)kf).valueY = valueY;
            base.CopyTo(kf);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.Write(valueY);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // ReadSingle matches the float written by Serialize and keeps the stream aligned for
            // whatever is read next.
            valueY = deserializer.ReadSingle();
        }
        #endregion

        #region Animations
        /// <summary>
        /// Cached by Setup from the channel, as in KfDouble.
        /// </summary>
        VSingle vSingle;

        internal override void Setup(int index, int kfCount, KeyFrameCollection kfc, KeyFrameBase prevKF, KeyFrameBase nextKF)
        {
            if (kfc != null)
                this.vSingle = (VSingle)((PropertyChannel)kfc.Channel).VProperty;

            base.Setup(index, kfCount, kfc, prevKF, nextKF);
        }

        protected override object SetResult(double value)
        {
            // NaN holds this key frame's own value, as in KfDouble.
            if (Double.IsNaN(value))
                return (vSingle.Value = valueY);

            if (value > 2147483648.0)
                return (vSingle.Value = 2147483647.0f);

            if (value < -2147483648.0)
                return (vSingle.Value = -2147483648.0f);

            return (vSingle.Value = (float)value);
        }

        protected override object FromDouble(double value)
        {
            if (Double.IsNaN(value))
                return valueY;

            if (value > 2147483648.0)
                return int.MaxValue;

            if (value < -2147483648.0)
                return int.MinValue;

            return (float)value;
        }

        #endregion
    }
}
