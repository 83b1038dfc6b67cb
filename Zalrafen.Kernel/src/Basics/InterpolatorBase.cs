/*
 * Base for components that move an output Value toward a target, holding the target selection,
 * modulo wrapping and motion state that subclasses drive. HasNewParamsOrTarget recomputes the
 * effective target when group A is dirty and reports whether it or the caller's parameters
 * changed; TargetValue then reads that cached target. Output goes through SetOutputValue, which
 * keeps an unwrapped copy and publishes the wrapped value. GetTarget uses that unwrapped copy so
 * that a wrapped target is approached the shorter way round.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Interpolates a value between two targets
    /// </summary>
    [MetaData, Small]
	[PropertyBindingTransformerAttribute(typeof(System.Single), typeof(VSingle), "Target1", "Value")]
	public class InterpolatorBase : VComponent, IValueGenerator
    {
        #region Variables

        /// <summary>
        /// Both constants equal InputGroups (A | Z).
        /// </summary>
        protected const BGroup BGroup_TARGET = BGroup.A | BGroup.Z;
        protected const BGroup BGroup_PARAMS = BGroup.A | BGroup.Z;

        protected VStaticEvent _Reached;

        protected VSingle _Value;
        protected VSingle _Target1;
        protected VSingle _Target2;
        protected VBoolean _UseTarget2;
        protected VSingle _Modulo;

        protected VBoolean _Active;

        /// <summary>
        /// Target and caller parameters seen by the last change check. They are null until the
        /// first check with group A dirty, so that first check always reports a change.
        /// </summary>
        private Single? _p1;
        private Single? _p2;
        private Single? _i1;
        private Single? _target;

        /// <summary>
        /// Unwrapped output that interpolation continues from; _Value holds its wrapped form when
        /// Modulo is positive.
        /// </summary>
        private float _value_no_modulo;

        #endregion

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.Z;
            }
        }

        #region Variables

        /// <summary>
        /// Motion state for subclasses; ResetInterpolation returns each of these fields to the
        /// value it starts with.
        /// </summary>
        protected bool interpolating;
        protected float velocity;

        protected double elapsed;
        protected double elapsedSum;
        protected double lastTime = -1;

        protected float range;

        #endregion

        #region Constructor & Serialization

        // Constructor for Creating Components

        public InterpolatorBase(VSite site, string name)
            : base(site, name)
        {
            // Value and the Reached event sit in output group z, and every setting sits in the
            // input groups A | Z.
            _Value = new VSingle(BGroup.z, this, 0.0f);
            _Modulo = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _Target1 = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
            _Target2 = new VSingle(BGroup.A | BGroup.Z, this, 1.0f);
            _UseTarget2 = new VBoolean(BGroup.A | BGroup.Z, this, false);

            _Active = new VBoolean(BGroup.A | BGroup.Z, this, true);

            _Reached = new VStaticEvent(BGroup.z, this, "Reached", "Target", Zalrafen.Kernel.MetaData.Nodes.InterpolatorBase_Event_Reached_Tooltip, "*");
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Fields added in later versions are appended after the older ones, so Deserialize can
            // stop reading at whatever an older stream contains.
            serializer.WriteVersion(4);

            serializer.Write(_Value);
            serializer.Write(_Target1);
            serializer.Write(_Active);
            serializer.Write(_Reached);
            serializer.Write(_Modulo);
            serializer.Write(_Target2);
            serializer.Write(_UseTarget2);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var version = deserializer.ReadVersion(4);

            _Value = (VSingle)deserializer.ReadObject();
            _Target1 = (VSingle)deserializer.ReadObject();
            // Version 1 has no Active and versions 1 and 2 no Reached.
            _Active = version > 1 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A | BGroup.Z, this, true);
            _Reached = version > 2 ? (VStaticEvent)deserializer.ReadObject() : new VStaticEvent(BGroup.z, this, "Reached", "Target", Zalrafen.Kernel.MetaData.Nodes.InterpolatorBase_Event_Reached_Tooltip, "*");

            // Version 3 and earlier lack these three fields and get the same defaults as the
            // constructor.
            if (version >= 4)
            {
                _Modulo = (VSingle)deserializer.ReadObject();
                _Target2 = (VSingle)deserializer.ReadObject();
                _UseTarget2 = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _Modulo = new VSingle(BGroup.A | BGroup.Z, this, 0.0f);
                _Target2 = new VSingle(BGroup.A | BGroup.Z, this, 1.0f);
                _UseTarget2 = new VBoolean(BGroup.A | BGroup.Z, this, false);
            }
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Only the wrapped Value is saved, so the unwrapped value restarts from it and any
            // whole turns are lost.
            _value_no_modulo = _Value.Value;
        }

        #endregion

        #region Input Properties

        [VCategory("Value"), VBindable(VBindableSupport.Source)]
        public Single Value
        {
            get { return _Value.Value; }
        }

        [VCategory("Target"), SortAttribute( 1, 0 )]
        [System.ComponentModel.DefaultValue((Single)0.0), VBindable]
        public Single Target1
        {
            get { return _Target1.Value; }
            set { _Target1.SetValue(value); }
        }


        [VCategory("Target"), SortAttribute( 2, 0 )]
        [System.ComponentModel.DefaultValue((Single)1.0), VBindable]
        public Single Target2
        {
            get { return _Target2.Value; }
            set { _Target2.SetValue(value); }
        }

        [VCategory("Target"), SortAttribute( 3, 0 )]
        [System.ComponentModel.DefaultValue(false)]
        public Boolean UseTarget2
        {
            get { return _UseTarget2.Value; }
            set { _UseTarget2.SetValue(value); }
        }

        [VCategory("Target"), MinMax(0f, Single.MaxValue), SortAttribute( 4, 0 )]
        [System.ComponentModel.DefaultValue((Single)0.0f), VBindable]
        public Single Modulo
        {
            get { return _Modulo.Value; }
            set { _Modulo.SetValue(value); }
        }

        [VCategory("Interpolation")]
        [System.ComponentModel.DefaultValue(true)]
        public Boolean Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        /// <summary>
        /// Uses the C# remainder, so the result keeps the sign of value: Mod(-30, 360) is -30. A
        /// mod of 0 or less disables wrapping.
        /// </summary>
        protected static float Mod(float value, float mod)
        {
            if (mod <= 0) return value;
            float mm = value % mod;
            return mm;
        }

        protected Single TargetValue
        {
            get {
                // Reads the target cached by HasNewParamsOrTarget, so a target must have been
                // stored first, because reading Value of an empty nullable throws. Infinite or NaN
                // targets become 0.
                var t = _target.Value;
                if (Single.IsInfinity(t) || Single.IsNaN(t)) t = 0;
                return t;
            }
        }

        protected bool HasNewParamsOrTarget(Zalrafen.Kernel.CModel.BGroup groups, Single? p1 = null, Single? p2 = null, Int32? i1 = null)
        {
            // Only a dirty group A can report a change. A subclass's parameters count like the
            // target, and when nothing differs the cache is left unchanged and false is returned.
            if ((groups & Zalrafen.Kernel.CModel.BGroup.A) != 0)
            {
                var x = GetTarget();

                if (_target == x && _p1 == p1 && _p2 == p2 && _i1 == i1)
                    return false;

                _target = x;
                _p1 = p1;
                _p2 = p2;
                _i1 = i1;
                return true;
            }
            return false;
        }

        private Single GetTarget ()
        {
            // With Modulo off, this is just the selected target. Otherwise it returns the target
            // shifted by whole turns to the copy closest to the unwrapped output.
            float target = this.UseTarget2 ? this.Target2 : this.Target1;
            var mod = Modulo;
            if (mod <= 0) return target;
            float halfMod = 0;
            float A = Mod(target, mod);
            float B = Mod(this._value_no_modulo, mod);
            int signA = Math.Sign(A);
            int signB = Math.Sign(B);
            var bb = A;
            var cc = B;
            // bb and cc are the target and output shifted into [0, mod), so their difference
            // measures distance around the circle.
            if (A < 0) bb = mod + A;
            if (B < 0) cc = mod + B;

            float delta = bb - cc;
            // More than half a turn apart means going the other way round. For example, with mod
            // 360, target 10 and output 350, delta = -340, so halfMod = 350 + (360 - 340) = 370, a
            // 20-unit move forward instead of 340 back.
            if (Math.Abs(delta) > mod / 2f) {
                if (delta > 0)
                {
                    halfMod = B - (mod - delta);
                }
                else
                {
                    halfMod = B + (mod + delta);
                }
            }
            else {
                // Within half a turn, keep A when both remainders share a sign; otherwise step
                // from B by delta. For example, target -10 and output 200 with mod 360 give 200 +
                // 150 = 350.
                if (signA == signB) {
                    halfMod = A;
                }
                else {
                    halfMod = B + delta;
                }
            }

            // Adds back the output's whole turns, truncated toward zero: with output 1070 and mod
            // 360 that is 2 turns, so 370 becomes 1090.
            int numHalfTimes = (int)(this._value_no_modulo / mod);
            halfMod += numHalfTimes * mod;

            return halfMod;
        }

        protected bool SetOutputValue(float value)
        {
            // Stores the unwrapped value, then publishes it wrapped into [0, mod): for example,
            // -30 with mod 360 becomes 330. Returns whatever _Value.SetValue returns.
            _value_no_modulo = value;
            var mod = Modulo;
            if (mod <= 0) return _Value.SetValue(value);
            var v = Mod(value, mod);
            if (v < 0) v += mod;
            return _Value.SetValue(v);
        }

        protected float GetOutputValue()
        {
            // Subclasses step from this unwrapped value, not from Value, so motion across the wrap
            // point stays continuous.
            return _value_no_modulo;
        }

        protected void ResetInterpolation()
        {
            this.interpolating = false;
            this.velocity = 0;
            this.lastTime = -1;
            this.elapsed = 0;
            this.elapsedSum = 0;
            this.range = 0;
        }

        public const double TPrecision = 0.000001;

        #endregion
    }
}
