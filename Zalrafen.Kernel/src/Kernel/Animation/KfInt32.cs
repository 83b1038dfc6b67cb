/*
 * An integer key frame on a spline-interpolated channel. SplineKeyFrameBase works in doubles
 * through ValueY and returns interpolated results through SetResult and FromDouble. This class
 * turns those doubles into int by clamping to the int range and rounding. SetResult also writes
 * the result into the channel's VInt32 property, which Setup caches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
    public class KfInt32 : SplineKeyFrameBase
    {
        private int valueY;
        private VInt32 vInt32;

        [VCategory("KeyFrame")]
		[Visual(VisualFlag.Hierarchy | VisualFlag.OutSocket | VisualFlag.Track)]
        public int Value
        {
            get
            {
                return valueY;
            }

            set
            {
                if (valueY != value)
                {
                    valueY = value;
                    // As in the non-spline key frame types, the value is mirrored into the glued
                    // partner's field directly, so only this key frame raises OnAnimationChanged.
                    if (glue != null)
                    {
                        KfInt32 other = (KfInt32)(glue.leftKF == this ? glue.rightKF : glue.leftKF);
                        other.valueY = value;
                        other.Invalidate();
                        other.OnValueChanged(valueY);
                    }
                    Invalidate();
                    OnValueChanged(valueY);
                    this.OnAnimationChanged(this);
                }
            }
        }

        #region ISplineKeyFrameBase implementation
        [Browsable(false)]
        public override double ValueY
        {
            get
            {
                return valueY;
            }
            set
            {
                // Out-of-range doubles saturate at the int limits instead of overflowing in the
                // cast.
                if (value > int.MaxValue)
                {
                    Value = int.MaxValue;
                }
                else if (value < int.MinValue)
                {
                    Value = int.MinValue;
                }
                else
                {
                    // Math.Round rounds halves to the even neighbour: 2.5 becomes 2 and 3.5
                    // becomes 4. The result goes through Value, so the glue and change events
                    // apply.
                    Value = (int)Math.Round(value);
                }
            }
        }
        #endregion


		public override void SetValue(object value)
		{
			// A boxed int is set directly; anything else, including NOVALUE, is passed to the base
			// SetValue.
			if (value != NOVALUE && value is int) Value = (int)value;
			else base.SetValue(value);
		}

        public override object GetValue()
        {
            return Value;
        }


        public KfInt32(double position, int value)
            : base(position)
        {
            this.valueY = value;
        }

        /// <summary>
        /// Passes the mode and handle values on to the spline base; the value starts at 0.
        /// </summary>
        public KfInt32(double position, SplineInterpolationMode mode, double handleGrad, double handleLen)
            : base(position, mode, handleGrad, handleLen)
        {
            this.valueY = 0;
        }

		#region CopyTo
		protected override void CopyTo(KeyFrameBase kf)
		{
			((KfInt32)kf).valueY = this.valueY;
			base.CopyTo(kf);
		}
		#endregion

		#region Serialize / Deserialize
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.Write(valueY);
        }
        /// <summary>
        /// Must read in the same order Serialize writes: base data first, then the int.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            valueY = deserializer.ReadInt32();
        }
        #endregion


        #region Setup
        internal override void Setup(int index, int kfCount, KeyFrameCollection kfc, KeyFrameBase prevKF, KeyFrameBase nextKF)
        {
            if (kfc != null)
            {
                // The channel must be a PropertyChannel whose VProperty is a VInt32; SetResult
                // writes through this field.
                vInt32 = (VInt32)((PropertyChannel)kfc.Channel).VProperty;
            }
            base.Setup(index, kfCount, kfc, prevKF, nextKF);
        }
        #endregion

        #region SetResult/FromDouble
        /// <summary>
        /// Stores an interpolated double in the channel's property and returns the same int, boxed.
        /// NaN falls back to this key frame's own value; otherwise the value is clamped, then
        /// rounded, so 1e10 gives int.MaxValue and -7.5 gives -8.
        /// </summary>
        protected override object SetResult(double value)
        {
            if (double.IsNaN(value))
            {
                return vInt32.Value = this.valueY;
            }
            if (value > int.MaxValue)
            {
                return vInt32.Value = int.MaxValue;
            }
            if (value < int.MinValue)
            {
                return vInt32.Value = int.MinValue;
            }
            return vInt32.Value = (int)Math.Round(value);
        }

        /// <summary>
        /// Same conversion as SetResult, but without touching the channel's property.
        /// </summary>
        protected override object FromDouble(double value)
        {
            if (double.IsNaN(value))
            {
                return this.valueY;
            }
            if (value > int.MaxValue)
            {
                return int.MaxValue;
            }
            if (value < int.MinValue)
            {
                return int.MinValue;
            }
            return (int)Math.Round(value);
        }
        #endregion
    }
}
