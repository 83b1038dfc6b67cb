/*
 * Implements the shared part of spline key frames. Each frame stores a left and a right handle
 * relative to its own position and value, plus an interpolation mode and easing parameters, and
 * computes the animated value between itself and the next frame. Setup records the next frame,
 * Invalidate flags this frame and the previous one, and Validate turns the handles into absolute
 * Bezier control points in this frame's paramR and the next frame's paramL. Animate and GetValueAt
 * dispatch on the mode and pass the result through the derived class's SetResult or FromDouble,
 * where NaN means hold this frame's value. Glued pairs share handle constraints, handle mode and
 * value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;


using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Animation
{
    /// <summary>
    /// Derived types supply ValueY and the two conversion hooks; everything else here works on
    /// doubles.
    /// </summary>
    public abstract class SplineKeyFrameBase : KeyFrameBase, IManagedCategories
    {
        /// <summary>
        /// Default handle length along x. ResetHandles and the position-only constructor use it,
        /// and the angle constructor uses it as an upper bound.
        /// </summary>
        private const double DEFAULT_HANDLE_OFFSET = 3.0;

        /// <summary>
        /// Serialize writes these fields and Deserialize reads them in a fixed order, so the
        /// attribute-based serializer skips them.
        /// </summary>
        [NonSerialized]
        private SplineInterpolationMode interpolationMode;
        [NonSerialized]
        private EasingMode easingMode;
        [NonSerialized]
        private SplineHandleMode handleMode;
        [NonSerialized]
        private byte easeParam1;
        [NonSerialized]
        private float easeParam2;

        #region Bounce&Elastic

        /// <summary>
        /// Easing instances shared by all key frames. Each call first configures them and then
        /// evaluates, so those two steps run under a lock.
        /// </summary>
        static EaseBounce   Bounce  = new EaseBounce();
        static EaseElastic  Elastic = new EaseElastic();

        #endregion
        #region Abstract

        /// <summary>
        /// Value as a double for the spline math. HandleLeftAbs, CalcParameters and the
        /// interpolation methods read it from both this frame and the next.
        /// </summary>
        [Browsable(false)]
        public abstract double ValueY
        {
            get;
            set;
        }

        /// <summary>
        /// Derived classes write the value into the animated property and return it; NaN asks for
        /// this key frame's own value.
        /// </summary>
        protected abstract object SetResult(double value);

        /// <summary>
        /// Like SetResult, but it only converts and writes no property; GetValueAt uses it.
        /// </summary>
        protected abstract object FromDouble(double value);
        #endregion

        #region EasingMode

        [Category("Interpolation")]
        [Sort(3, 0)]
        [DefaultValue(EasingMode.Out)]
        public EasingMode EasingMode
        {
            get { return easingMode; }
            // Raises OnAnimationChanged but does not invalidate, because CalcParameters does not
            // read the easing mode.
            set { if (easingMode != value) { easingMode = value; OnAnimationChanged(this); } }
        }

        [Category("Interpolation")]
        [Sort(4, 0)]
        [DefaultValue(3)]
        public int EaseParam1
        {
            get { return easeParam1; }
            set
            {
                // Clamped into byte range because the field is a byte and is serialized as one, so
                // 300 becomes 255 and -5 becomes 0.
                byte k = value < 0 ? (byte)0 : value > 255 ? (byte)255 : (byte)value;
                if (easeParam1 != k) { easeParam1 = k; OnAnimationChanged(this); }
            }
        }

        [Category("Interpolation")]
        [Sort(4, 0)]
        [DefaultValue(3.0f)]
        public float EaseParam2
        {
            get { return easeParam2; }
            set { if (easeParam2 != value) { easeParam2 = value; OnAnimationChanged(this); } }
        }
        #endregion

        #region Bezier
        /// <summary>
        /// Bezier control points in absolute coordinates. This frame's CalcParameters fills paramR,
        /// and the previous frame's CalcParameters fills paramL.
        /// </summary>
        [NonSerialized]
        DVector paramL;
        [NonSerialized]
        DVector paramR;
        /// <summary>
        /// Handles relative to this frame's position and value. The setters keep the left handle's
        /// x at or below zero and the right handle's x at or above zero.
        /// </summary>
        [NonSerialized]
        DVector handleL;
        [NonSerialized]
        DVector handleR;
        /// <summary>
        /// Set by Invalidate and Deserialize, and cleared only by Validate after CalcParameters has
        /// rebuilt the control points.
        /// </summary>
        [NonSerialized]
        bool invalid = false;
        /// <summary>
        /// The following key frame, or null if it is not a spline key frame. Setup sets it, and
        /// Bezier, Linear, Bounce and Elastic interpolation read it.
        /// </summary>
        [NonSerialized]
        SplineKeyFrameBase nextSFK;

        [Browsable(false)]
        public DVector ParamLeft
        {
            get { return paramL; }
        }
        [Browsable(false)]
        public DVector ParamRight
        {
            get { return paramR; }
        }

        [Category("LeftHandle")]
        [VisualAttribute(VisualFlag.AnimatableRelative)]
        [DefaultValue(-3.0f)]
        public float LeftHandleX
        {
            get { return (float)handleL.X; }
            set
            {
                HandleLeft = new DVector(value, handleL.Y);
                Invalidate();
            }
        }

        [Category("LeftHandle")]
        [VisualAttribute(VisualFlag.AnimatableRelative)]
        [DefaultValue(0.0f)]
        public float LeftHandleY
        {
            get { return (float)handleL.Y; }
            set
            {
                HandleLeft = new DVector(handleL.X, value);
                Invalidate();
            }
        }

        [Category("RightHandle")]
        [VisualAttribute(VisualFlag.AnimatableRelative)]
        [DefaultValue(3.0f)]
        public float RightHandleX
        {
            get { return (float)handleR.X; }
            set
            {
                HandleRight = new DVector(value, handleR.Y);
                Invalidate();
            }
        }

        [Category("RightHandle")]
        [VisualAttribute(VisualFlag.AnimatableRelative)]
        [DefaultValue(0.0f)]
        public float RightHandleY
        {
            get { return (float)handleR.Y; }
            set
            {
                HandleRight = new DVector(handleR.X, value);
                Invalidate();
            }
        }

        /// <summary>
        /// Restores horizontal handles of length 3. The right handle is assigned last, so the
        /// handle-mode constraint is applied from the right handle.
        /// </summary>
        public void ResetHandles()
        {
            HandleLeft = new DVector(-DEFAULT_HANDLE_OFFSET, 0);
            HandleRight = new DVector(DEFAULT_HANDLE_OFFSET, 0);
        }

        [Browsable(false)]
        public DVector HandleLeft
        {
            get { return handleL; }
            set
            {
                double x = value.X, y = value.Y;
                // The left handle may not point forward in time, so any positive x is set to 0.
                if (x > 0) x = 0;

                handleL.X = x;
                handleL.Y = y;

                // When this frame is the left half of a single glue, the opposite handle belongs
                // to the glued frame on the right, so the constraint is applied to that frame's
                // right handle instead of this one's.
                SplineKeyFrameBase otherkf = this;
                if ((flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.LeftGlue)
                    otherkf = (SplineKeyFrameBase) glue.rightKF;


                // Direction points the opposite handle the other way but keeps its length,
                // Position mirrors only x, Full mirrors both coordinates, and other modes leave it
                // alone. For a left handle of (-3, 4), Full gives a right handle of (3, -4) and
                // Position gives (3, 4). Direction, with a right handle of length 10, gives (6,
                // -8).
                switch (handleMode)
                {
                    default:
                        break;
                    case SplineHandleMode.Direction:
                        double len1 = Math.Sqrt(x * x + y * y);
                        double x1 = otherkf.handleR.X;
                        double y1 = otherkf.handleR.Y;
                        double len2 = Math.Sqrt(x1 * x1 + y1 * y1);
                        // A zero-length handle has no direction, so the opposite handle is left
                        // unchanged instead of dividing by zero.
                        if (len1 > 0)
                        {
                            otherkf.handleR.X = x / len1 * -len2;
                            otherkf.handleR.Y = y / len1 * -len2;
                        }
                        break;
                    case SplineHandleMode.Position:
                        otherkf.handleR.X = -x;
                        otherkf.handleR.Y = y;
                        break;
                    case SplineHandleMode.Full:
                        otherkf.handleR.X = -x;
                        otherkf.handleR.Y = -y;
                        break;
                }
                Invalidate();
            }
        }

        [Browsable(false)]
        public DVector HandleRight
        {
            get { return handleR; }
            set
            {
                double x = value.X, y = value.Y;
                if (x < 0) x = 0;

                handleR.X = x;
                handleR.Y = y;

                // Mirror of the HandleLeft setter. x is clamped to zero or more, and under a right
                // single glue the constraint goes to the left partner's left handle.
                SplineKeyFrameBase otherkf = this;
                if ((flags & KeyFrameFlags.SingleGlue) == KeyFrameFlags.RightGlue)
                    otherkf = (SplineKeyFrameBase) glue.leftKF;

                switch (handleMode)
                {
                    default:
                        break;
                    case SplineHandleMode.Direction:
                        double len1 = Math.Sqrt(x * x + y * y);
                        double x1 = otherkf.handleL.X;
                        double y1 = otherkf.handleL.Y;
                        double len2 = Math.Sqrt(x1 * x1 + y1 * y1);
                        if (len1 > 0)
                        {
                            otherkf.handleL.X = x / len1 * -len2;
                            otherkf.handleL.Y = y / len1 * -len2;
                        }
                        break;
                    case SplineHandleMode.Position:
                        otherkf.handleL.X = -x;
                        otherkf.handleL.Y = y;
                        break;
                    case SplineHandleMode.Full:
                        otherkf.handleL.X = -x;
                        otherkf.handleL.Y = -y;
                        break;
                }
                Invalidate();
            }
        }

        [Browsable(false)]
        public DVector HandleLeftAbs
        {
            // Absolute coordinates are the relative handle plus this frame's position and value,
            // so position 10, value 5 and left handle (-3, 1) give (7, 6). The setter converts
            // back through HandleLeft, so clamping and the handle mode still apply.
            get { return new DVector(handleL.X + position, handleL.Y + ValueY); }
            set { HandleLeft = new DVector(value.X - Position, value.Y - ValueY); }
        }

        [Browsable(false)]
        public DVector HandleRightAbs
        {
            get { return new DVector(handleR.X + position, handleR.Y + ValueY); }
            set { HandleRight = new DVector(value.X - Position, value.Y - ValueY); }
        }

        [VCategory("Interpolation")]
        [VisualAttribute(VisualFlag.AnimatableAbsolute)]
        [Sort(2, 0)]
        public SplineInterpolationMode Interpolation
        {
            get { return interpolationMode; }
            // Only invalidates; the next Validate rebuilds the control points for the new mode.
            set { if (interpolationMode != value) { interpolationMode = value; Invalidate(); } }
        }

        [VCategory("Interpolation")]
        [VisualAttribute(VisualFlag.AnimatableAbsolute)]
        [Sort(1, 0)]
        [DefaultValue(SplineHandleMode.Full)]
        public SplineHandleMode HandleMode
        {
            get { return handleMode; }
            set
            {
                if (handleMode != value)
                {
                    handleMode = value;

                    // The glued partner gets the same mode through its field, so its setter does
                    // not run again.
                    if (glue != null)
                    {
                        SplineKeyFrameBase otherkf = glue.leftKF == this ? (SplineKeyFrameBase)(object)glue.rightKF : (SplineKeyFrameBase)(object)glue.leftKF;
                        otherkf.handleMode = value;
                        otherkf.Invalidate();
                    }

                    // Reassigning the right handle reapplies the new mode's constraint to the
                    // matching left handle.
                    HandleRight = HandleRight;
                    Invalidate();
                }
            }
        }
        #endregion

        #region Glue
       
		internal override void SetGlue(Glue glue)
        {
            base.SetGlue(glue);
            // Once the glue is removed, ConstGlued becomes plain Const; Animate and GetValueAt
            // treat the two modes the same.
            if (glue == null && interpolationMode == SplineInterpolationMode.ConstGlued)
                interpolationMode = SplineInterpolationMode.Const;
        }
        #endregion

        #region Construction
        /// <summary>
        /// Defaults to horizontal handles three units each way, Bezier interpolation and Full
        /// handle mode.
        /// </summary>
        protected SplineKeyFrameBase(double position)
            : this(position, SplineHandleMode.Full, new DVector(-DEFAULT_HANDLE_OFFSET, 0), new DVector(DEFAULT_HANDLE_OFFSET, 0))
        {
        }

        protected SplineKeyFrameBase(double position, SplineInterpolationMode mode, double handleGrad, double handleLen)
            : base(position)
        {

            double HANDLE_OFFSET = handleLen;

            // A length above the default, or exactly zero, falls back to 3, so any positive input
            // gives a length of at most 3.
            if (HANDLE_OFFSET > DEFAULT_HANDLE_OFFSET || HANDLE_OFFSET == 0.0) HANDLE_OFFSET = DEFAULT_HANDLE_OFFSET;

            // The handles point along the angle handleGrad in radians, the left one opposite the
            // right. For angle 0 and length 2 they are (-2, 0) and (2, 0).
            double px = HANDLE_OFFSET * Math.Cos(handleGrad),
                   py = HANDLE_OFFSET * Math.Sin(handleGrad);

            // The handle mode is Full here whatever the handles are. Easing starts at Out with
            // parameters 3 and 3.0, matching the DefaultValue attributes.
            handleMode = SplineHandleMode.Full;

            handleL = new DVector(-px, -py);
            handleR = new DVector(px, py);

            interpolationMode = mode;
            easingMode = EasingMode.Out;
            easeParam1 = 3;
            easeParam2 = 3.0f;
        }
        
        protected SplineKeyFrameBase(double position, SplineHandleMode handleMode, DVector handleL, DVector handleR)
            : base(position)
        {
            
            interpolationMode = SplineInterpolationMode.Bezier;
            this.handleMode = handleMode;
            this.handleL = handleL;
            this.handleR = handleR;

            easingMode = EasingMode.Out;
            easeParam1 = 3;
            easeParam2 = 3.0f;
        }
        #endregion

        #region Serialization/Deserialization

        /// <summary>
        /// Copies the interpolation, handle and easing settings to the target, then lets the base
        /// copy its own state. paramL, paramR and the invalid flag are not copied.
        /// </summary>
        protected override void CopyTo(KeyFrameBase kf)
        {
            SplineKeyFrameBase skfb = (SplineKeyFrameBase)kf;

            skfb.interpolationMode = interpolationMode;
            skfb.handleMode = handleMode;
            skfb.handleL = handleL;
            skfb.handleR = handleR;
            skfb.easingMode = easingMode;
            skfb.easeParam1 = easeParam1;
            skfb.easeParam2 = easeParam2;

            base.CopyTo(kf);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 2 layout: interpolation and handle mode as bytes, then both handles, then
            // easing data only for Elastic and Bounce.
            serializer.WriteVersion(2);

            serializer.Write((byte)interpolationMode);
            serializer.Write((byte)handleMode);
            handleL.Serialize(serializer);
            handleR.Serialize(serializer);
            // Easing data is written only for the modes that use it, and Deserialize tests the
            // same condition to stay aligned with the stream.
            if (interpolationMode == SplineInterpolationMode.Elastic ||
                interpolationMode == SplineInterpolationMode.Bounce)
            {
                serializer.Write((byte)easingMode);
                serializer.Write(easeParam1);
                serializer.Write(easeParam2);
            }
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(2);

            interpolationMode = (SplineInterpolationMode)deserializer.ReadByte();
            handleMode = (SplineHandleMode)deserializer.ReadByte();
            handleL.Deserialize(deserializer);
            handleR.Deserialize(deserializer);
            // Control points are not stored, so the frame is flagged for the next Validate to
            // recompute them.
            invalid = true;

            if (interpolationMode == SplineInterpolationMode.Elastic ||
                interpolationMode == SplineInterpolationMode.Bounce)
            {
                easingMode = (EasingMode)deserializer.ReadByte();
                easeParam1 = deserializer.ReadByte();
                easeParam2 = deserializer.ReadSingle();
            }
            else
            {
                // Other modes have no stored easing data and get the constructor defaults.
                easingMode = EasingMode.Out;
                easeParam1 = 3;
                easeParam2 = 3.0f;
            }
        }

        #endregion

        #region Validation and Invalidation

        internal override void Setup(int index, int kfCount, KeyFrameCollection kfc, KeyFrameBase prevKF, KeyFrameBase nextKF)
        {
            base.Setup(index, kfCount, kfc, prevKF, nextKF);
            // A following key frame that is not a spline key frame leaves nextSFK null, which
            // makes CalcParameters skip the Bezier calculation.
            this.nextSFK = nextKF as SplineKeyFrameBase;
        }

        public override void Invalidate()
        {
            if (isDisposed)
                return;

            // BeginUpdate and EndUpdate bracket the change. OnAnimationChanged runs in finally, so
            // listeners are notified even if base.Invalidate throws.
            kfc.BeginUpdate();
            try
            {
                // The previous frame is flagged too, because its Bezier segment ends at this frame
                // and its CalcParameters writes this frame's paramL. When this frame is already
                // invalid, the previous one is not flagged again.
                if (!invalid)
                {
                    invalid = true;
                    // The cast expects the previous key frame in the collection to be a spline key
                    // frame.
                    if (index > 0)
                        ((SplineKeyFrameBase)kfc[index - 1]).invalid = true;
                }

                base.Invalidate();
            }
            finally
            {
                kfc.EndUpdate();
                OnAnimationChanged(this);
            }
        }

        public override bool Valid
        {
            get { return !invalid; }
        }


        /// <summary>
        /// Recomputes the control points from the current handles and values, then clears the flag
        /// that Valid reports.
        /// </summary>
        public override void Validate()
        {
            CalcParameters();
            invalid = false;
        }

        #endregion

        #region Other
        /// <summary>
        /// Runs only for Bezier frames that have a spline successor. While a handle is shorter than
        /// the segment, the control point's x offset is 0.8 times the handle's x. Longer handles
        /// are squeezed by an arctangent into 0.8 to 1.0 times the segment length, because atan
        /// lies within plus or minus pi/2, which scaled by 0.2/pi and shifted by 0.9 gives that
        /// range. Each control point's y keeps the handle's slope.
        /// </summary>
        private void CalcParameters()
        {
            if (interpolationMode == SplineInterpolationMode.Bezier &&
                nextSFK != null)
            {
                // Calculate bezier parameters

                double dist = 0;
                double mhl, mhr, mhl2, mhr2;

                double t = 0;
                double t2 = 0;

                dist = nextSFK.Position - this.Position;

                // Right handle of this KF
                mhl = this.handleR.X;
                mhl2 = HandleRight.Y;

                // Left handle of the next KF
                mhr = nextSFK.handleL.X;
                mhr2 = nextSFK.handleL.Y;

                // Calc left control point x

                if (mhl < dist)
                {
                    t = mhl * 0.8f;
                }
                else
                {
                    t = dist * ((float)Math.Atan((double)((mhl - dist - 100.0) / 50.0)) * 0.2f / Math.PI + 0.8f + 0.1f);
                }

                // Calc right control point x
                if (Math.Abs(mhr) < dist)
                {
                    t2 = mhr * 0.8f;
                }
                else
                {
                    t2 = -dist * ((float)Math.Atan((double)((-mhr - dist - 100.0) / 50.0)) * 0.2f / Math.PI + 0.8f + 0.1f);
                }

                paramR.X = Position + t;
                nextSFK.paramL.X = nextSFK.Position + t2;

                // Calc left control point y
                if (t != 0)
                {
                    paramR.Y = (ValueY + mhl2 * t / mhl);
                }
                else
                {
                    paramR.Y = (ValueY + mhl2 * (0.8f));
                }

                // Calc right control point Y
                if (t2 != 0)
                {
                    nextSFK.paramL.Y = (nextSFK.ValueY + mhr2 * t2 / mhr);
                }
                else
                {
                    nextSFK.paramL.Y = (nextSFK.ValueY + mhr2 * (0.8f));
                }
            }
        }

        /// <summary>
        /// Accepts only a boxed double; other values and NOVALUE are ignored.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value != KeyFrameBase.NOVALUE && value is double)
                ValueY = (double)value;
            else
                return;
        }

        public override object GetValue()
        {
            return ValueY;
        }

        public override bool HasVisualValue
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Computes this segment's value at an absolute position and writes it through SetResult.
        /// Positions before this frame, and the frame flagged Last, yield NaN, which means this
        /// frame's own value. At exactly this frame's position the curve modes return the stored
        /// value without evaluating the curve, and the Const modes hold it through NaN.
        /// </summary>
        public override object Animate(object sender, double position, AnimateMode mode, StateConnection scrubConnection)
        {
            double start = this.Position;
            double p = position - start;

            // Swallow if position is before first frame
            if (p < 0 || (this.flags & KeyFrameFlags.Last) != 0)
                return SetResult(Double.NaN);

            if (p == 0)
                switch (interpolationMode)
                {
                    case SplineInterpolationMode.Linear:
                    case SplineInterpolationMode.Bezier:
                    case SplineInterpolationMode.Elastic:
                    case SplineInterpolationMode.Bounce:
                        return SetResult(this.ValueY);

                    case SplineInterpolationMode.Const:
                    case SplineInterpolationMode.ConstGlued:
                        return SetResult(Double.NaN);
                }

			// Linear, Bounce and Elastic use the fraction of the segment covered, so frames at 10
			// and 20 with position 15 give 0.5. Bezier instead solves on the absolute position.
			switch (interpolationMode)
			{
				case SplineInterpolationMode.Bezier:
					return SetResult(this.GetBezier(position));
				
				case SplineInterpolationMode.Const:
				case SplineInterpolationMode.ConstGlued:
					return SetResult(Double.NaN);

				case SplineInterpolationMode.Linear:
					return SetResult(GetLinear(p / (nextSFK.Position - start)));

				case SplineInterpolationMode.Bounce:
					return SetResult(GetBounce(p / (nextSFK.Position - start)));

				case SplineInterpolationMode.Elastic:
					return SetResult(GetElastic(p / (nextSFK.Position - start)));
			}

			// Reached only for interpolation modes not listed above.
			return null;
        }

        double GetBounce(double t)
        {

            double a = this.ValueY;
            double b = nextSFK.ValueY;

            // Easing returns a progress factor that is mapped onto the value range, so values 2
            // and 6 with factor 0.5 give 4.
            return (b - a) * GetBounce(t, easingMode, easeParam1, easeParam2) + a;
        }


        static double GetBounce(double t, EasingMode mode, int bounces, double bounciness)
        {
            // Locking should not be needed but does not hurt

            lock (Bounce)
            {
                // Setting the three parameters and calling Ease stay inside one lock, because the
                // instance is shared by every key frame.
                Bounce.Mode = mode;
                Bounce.Bounces = bounces;
                Bounce.Bounciness = bounciness;
                return Bounce.Ease(t);
            }
        }

        double GetElastic(double t)
        {
            double a = this.ValueY;
            double b = nextSFK.ValueY;

            // Same mapping as GetBounce, with the elastic curve's factor.
            return (b - a) * GetElastic(t, easingMode, easeParam1, easeParam2) + a;
        }

        static double GetElastic(double t, EasingMode mode, int oscillations, double springiness)
        {
            // Locking should not be needed but does not hurt

            lock (Elastic)
            {
                Elastic.Mode = mode;
                Elastic.Oscillations = oscillations;
                Elastic.Springiness = springiness;
                return Elastic.Ease(t);
            }
        }


        /// <summary>
        /// Like Animate, but converts with FromDouble and writes nothing. Only Bezier, Const and
        /// Linear are handled, other modes return null, and there is no special case at this
        /// frame's position.
        /// </summary>
        public override object GetValueAt(double position)
        {
            double start = this.Position;
            double p = position - start;

            // Swallow if position is before first frame
            if (p < 0 || (this.flags & KeyFrameFlags.Last) != 0)
                return FromDouble(Double.NaN);

            switch (interpolationMode)
            {
                case SplineInterpolationMode.Bezier:
                    return FromDouble(this.GetBezier(position));

                case SplineInterpolationMode.Const:
                case SplineInterpolationMode.ConstGlued:
                    return FromDouble(Double.NaN);

                case SplineInterpolationMode.Linear:
                    return FromDouble(GetLinear(p / (nextSFK.Position - start)));

                default:
                    return null;
            }
        }

        public override double GetDoubleValue()
        {
            return ValueY;
        }

        /// <summary>
        /// Parameter and control points from the last GetBezier call. GetGradientAngle reads them
        /// straight after calling it, so the two methods share this state.
        /// </summary>
        double t = 0d;
        DVector P1, P2, P3, P4;

        /// <summary>
        /// Calculates a value for a given position
        /// </summary>
        protected double GetBezier(double position)
        {
            // Solves x(t) = position for the cubic a t^3 + b t^2 + c t + d = 0 and then evaluates
            // y at that t. t is reset first: in the branches that test for a root in [0, 1],
            // finding none leaves t at 0, so the result is this frame's value.
            this.t = 0;

            double t0 = 0, t1 = 0, t2 = 0;

            P1 = new DVector(this.Position, this.ValueY);
            P2 = paramR;
            P3 = nextSFK.paramL;
            P4 = new DVector(nextSFK.Position, nextSFK.ValueY);

            double a, b, c, d;
            a = (-P1.X) + 3.0f * P2.X - 3.0f * P3.X + P4.X;
            b = 3.0f * P1.X - 6.0f * P2.X + 3.0f * P3.X;
            c = -3.0f * P1.X + 3.0f * P2.X;
            d = P1.X - position;

            // With a = 0 the equation is no longer cubic, and with b = 0 as well it is linear and
            // solved as -d / c.
            if (a == 0)
            {
                if (b == 0)
                {
                    t = -d / c;
                }
                else
                {
                    double k0, k1;
                    k0 = c / b;
                    k1 = d / b;
                    t0 = -k0 + Math.Sqrt(k0 * k0 - k1);
                    t1 = -k0 - Math.Sqrt(k0 * k0 - k1);
                    if (0 <= t0 && t0 <= 1)
                        t = t0;
                    else if (0 <= t1 && t1 <= 1)
                        t = t1;
                }
            }
            else
            {
                // Cardano's method: substituting t = s - b / (3a) gives s^3 + k0 s + k1 = 0. The
                // sign of the discriminant k2 chooses between three real roots in trigonometric
                // form and a single real root.
                double k0, k1, k2, z0;
                k0 = (3 * a * c - b * b) / (3 * a * a);
                k1 = 2 * b * b * b / (27 * a * a * a) - b * c / (3 * a * a) + d / a;
                k2 = Math.Pow((k0 / 3), 3) + Math.Pow((k1 / 2), 2);

                if (k2 < 0)
                {
                    z0 = Math.Acos(-k1 / (2 * Math.Sqrt(-Math.Pow(k0 / 3, 3)))) / 3;
                    t0 = 2 * Math.Sqrt(-k0 / 3) * Math.Cos(z0) - b / (3 * a);

                    // The first of the three roots that lies in [0, 1] is used.
                    if (0 <= t0 && t0 <= 1) { t = t0; }
                    else
                    {
                        t1 = 2 * Math.Sqrt(-k0 / 3) * Math.Cos(z0 + Math.PI * 2 / 3) - b / (3 * a);
                        if (0 <= t1 && t1 <= 1) { t = t1; }
                        else
                        {
                            t2 = 2 * Math.Sqrt(-k0 / 3) * Math.Cos(z0 + Math.PI * 4 / 3) - b / (3 * a);
                            if (0 <= t2 && t2 <= 1) { t = t2; }
                        }
                    }
                }
                else if (k2 > 0)
                {
                    double uv = Math.Sqrt(k2);
                    double u = -k1 / 2 + uv;
                    double v = -k1 / 2 - uv;
                    double uRoot = 0;
                    double vRoot = 0;

                    // Real cube roots are taken as exp(log(|u|) / 3) with the sign restored,
                    // because Math.Log of a negative number gives NaN.
                    if (u > 0) uRoot = Math.Exp(Math.Log(u, Math.E) / 3.0);
                    else uRoot = -Math.Exp(Math.Log(-u, Math.E) / 3.0);

                    if (v > 0) vRoot = Math.Exp(Math.Log(v, Math.E) / 3.0);
                    else vRoot = -Math.Exp(Math.Log(-v, Math.E) / 3.0);
                    t = uRoot + vRoot - b / (3 * a);
                }
                else if (k2 == 0)
                {
                    if (k0 == 0 && k1 == 0)
                    {
                        t = -b / (3 * a);
                    }
                    else
                    {
                        if (k1 > 0)
                        {
                            t0 = -Math.Exp(Math.Log(4 * k1, Math.E) / 3) - b / (3 * a);
                            t1 = Math.Exp(Math.Log(k1 / 2, Math.E) / 3) - b / (3 * a);
                        }
                        else
                        {
                            t0 = Math.Exp(Math.Log(-4 * k1, Math.E) / 3) - b / (3 * a);
                            t1 = Math.Exp(Math.Log(-k1 / 2, Math.E) / 3) - b / (3 * a);
                        }

                        if (0 <= t0 && t0 <= 1) t = t0;
                        else if (0 <= t1 && t1 <= 1) t = t1;
                    }
                }
            }

            // Bernstein form with q = 1 - t. t = 0 gives this frame's value, and t = 1 gives the
            // next frame's.
            double q = 1 - t;
            double y = P1.Y * q * q * q + P2.Y * q * q * 3 * t + P3.Y * q * 3 * t * t + P4.Y * t * t * t;

            return y;
        }

        /// <summary>
        /// Returns the tangent angle in radians of the Bezier segment at a position. GetBezier must
        /// run first, because it sets t and P1 to P4. dx/dt and dy/dt are formed from them, and the
        /// angle is atan(dy/dx), or plus or minus pi/2 when dx is 0, or 0 when both are 0. Being an
        /// arctangent, the result lies within [-pi/2, pi/2] and does not tell left-pointing from
        /// right-pointing tangents apart.
        /// </summary>
        public double GetGradientAngle(double position)
        {
            GetBezier(position);

            double d = t * t * 3.0;
            double y = (-P1.Y) * 3 * (1 - t) * (1 - t) + P2.Y * 3 * (1 - 4 * t + d) + P3.Y * 3 * (2 * t - d) + P4.Y * 3 * t * t;
            double x = (-P1.X) * 3 * (1 - t) * (1 - t) + P2.X * 3 * (1 - 4 * t + d) + P3.X * 3 * (2 * t - d) + P4.X * 3 * t * t;

            if (x != 0.0)
                return System.Math.Atan(y / x);
            else
            {
                if (y < 0)
                    return -Math.PI / 2.0;
                else if (y > 0)
                    return Math.PI / 2.0;
            }

            return 0.0;
        }


        /// <summary>
        /// Straight interpolation between this frame's value and the next frame's, so percent 0.25
        /// between 2 and 6 gives 3. Values outside 0 to 1 extrapolate.
        /// </summary>
        protected double GetLinear(double percent)
        {
            double a = this.ValueY;
            double b = nextSFK.ValueY;
            return (b - a) * percent + a;
        }
        #endregion

        #region Glues 
        /// <summary>
        /// Acts only on a double-sided glued pair; single glues and non-spline partners are
        /// ignored. A right-glued frame takes the partner's interpolation, handles, handle mode and
        /// value, then sets the partner to ConstGlued. A left-glued frame copies the handles, mode
        /// and value and sets itself to ConstGlued. Both frames are invalidated afterwards.
        /// </summary>
        internal override void Split(KeyFrameBase kf)
        {
            SplineKeyFrameBase sfkb = kf as SplineKeyFrameBase;
            if (!IsGlued || IsSingleGlue || sfkb == null)
                return;
            if (IsRightGlue)
            {
                this.interpolationMode = sfkb.interpolationMode;
                this.handleR = sfkb.handleR;
                this.handleL = sfkb.handleL;
                // HandleMode goes through its setter, so when the mode differs the handle
                // constraint is reapplied.
                this.HandleMode = sfkb.handleMode;
                this.SetValue(sfkb.GetValue());
                sfkb.interpolationMode = SplineInterpolationMode.ConstGlued;
                this.Invalidate();
                sfkb.Invalidate();
            }
            else if (IsLeftGlue)
            {


                this.handleR = sfkb.handleR;
                this.handleL = sfkb.handleL;
                this.HandleMode = sfkb.handleMode;
                this.SetValue(sfkb.GetValue());
                this.interpolationMode = SplineInterpolationMode.ConstGlued;


                this.Invalidate();
                sfkb.Invalidate();
            }
        }

        /// <summary>
        /// Copies one handle from the glued partner: the left handle when isLeft is false,
        /// otherwise the right handle together with the interpolation mode. The fields are assigned
        /// directly, so no handle-mode constraint is applied.
        /// </summary>
        internal override void Join(KeyFrameBase kf, bool isLeft)
        {
            SplineKeyFrameBase sfkb = kf as SplineKeyFrameBase;
            if (!IsGlued || sfkb == null)
                return;
            if (!isLeft)
            {
                handleL = sfkb.handleL;
                Invalidate();
            }
            else
            {
                handleR = sfkb.handleR;
                interpolationMode = sfkb.interpolationMode;
                Invalidate();
            }

        }
        #endregion


        #region Managed categories

        bool IManagedCategories.CanSort
        {
            get { return true; }
        }

        /// <summary>
        /// Category order for the property view. GetSortedCats returns this shared array itself,
        /// not a copy.
        /// </summary>
        [Localizable(false)]
        static private string[] sorted_cats = new string[] { "KeyFrame", "Interpolation", "LeftHandle", "RightHandle" };

        [Browsable(false)]
        public virtual string[] GetSortedCats()
        {
            return sorted_cats;
        }

        [Browsable(false)]
        public virtual string[] GetDefaultCollapsed()
        {
            // No list of default-collapsed categories is given.
            return null;
        }
        #endregion
    }
}
