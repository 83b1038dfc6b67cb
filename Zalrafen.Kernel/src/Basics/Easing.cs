/*
 * Moves an output value from where it currently is toward a target over a set duration, using a
 * selectable easing curve to shape the progress. Each parameter lives in a bindable field, and a
 * double-underscore copy holds the value the last run was built from. ValidateComponent2 compares
 * live values with those copies. When something differs, or the base reports new parameters or a
 * new target, it rebuilds or reconfigures the easing function and restarts from the current
 * output. It then calls GenerateValue, which advances the elapsed time from renderer uptime and
 * writes the eased value. Serialize and Deserialize must keep the same field order.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Basics
{
    [MetaData]
    public class Easing : InterpolatorBase
    {
        VSingle   _Duration;
        VInt32    _Function;
        VInt32    _Mode;
        VSingle   _Amplitude;
        VInt32    _Bounces;
        VSingle   _Bounciness;
        VInt32    _Oscillations;
        VSingle   _Springiness;
        VSingle   _Exponent;
        VSingle   _Power;

        float               __Duration;
        EasingFunctionType  __Function;
        EasingMode          __Mode;
        float               __Amplitude;
        int                 __Bounces;
        float               __Bounciness;
        int                 __Oscillations;
        float               __Springiness;
        float               __Exponent;
        float               __Power;

        public Easing(VSite site, string name) : base(site, name)
        {
            // All ten parameters are registered with the same two group flags. For the numeric
            // ones, the third argument matches the DefaultValue attribute on the corresponding
            // property, such as 1f for Duration and 3 for Bounces.
            _Duration       = new VSingle(BGroup.A | BGroup.Z, this, 1f);
            _Function       = new VInt32 (BGroup.A | BGroup.Z, this, 4);
            _Mode           = new VInt32 (BGroup.A | BGroup.Z, this, 1);
            _Amplitude      = new VSingle(BGroup.A | BGroup.Z, this, 1f);
            _Bounces        = new VInt32 (BGroup.A | BGroup.Z, this, 3);
            _Bounciness     = new VSingle(BGroup.A | BGroup.Z, this, 2f);
            _Oscillations   = new VInt32 (BGroup.A | BGroup.Z, this, 3);
            _Springiness    = new VSingle(BGroup.A | BGroup.Z, this, 3f);
            _Exponent       = new VSingle(BGroup.A | BGroup.Z, this, 2f);
            _Power          = new VSingle(BGroup.A | BGroup.Z, this, 2f);

            // The cast -1 makes __Function differ from Function on the first validation. That pass
            // then creates easingFunction, which must exist before its Mode is assigned.
            __Function = (EasingFunctionType)(-1);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 covers exactly these ten writes, and Deserialize reads them back in the
            // same order and with the same casts. Any reordering or insertion has to change both
            // methods.
            serializer.WriteVersion(1);

            serializer.Write(_Duration);
            serializer.Write(_Function);
            serializer.Write(_Mode);
            serializer.Write(_Amplitude);
            serializer.Write(_Bounces);
            serializer.Write(_Bounciness);
            serializer.Write(_Oscillations);
            serializer.Write(_Springiness);
            serializer.Write(_Exponent);
            serializer.Write(_Power);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Duration       = (VSingle  )deserializer.ReadObject();
            _Function       = (VInt32   )deserializer.ReadObject();
            _Mode           = (VInt32   )deserializer.ReadObject();
            _Amplitude      = (VSingle  )deserializer.ReadObject();
            _Bounces        = (VInt32   )deserializer.ReadObject();
            _Bounciness     = (VSingle  )deserializer.ReadObject();
            _Oscillations   = (VInt32   )deserializer.ReadObject();
            _Springiness    = (VSingle  )deserializer.ReadObject();
            _Exponent       = (VSingle  )deserializer.ReadObject();
            _Power          = (VSingle  )deserializer.ReadObject();

            // After loading, the sentinel forces the easing function to be recreated and the
            // Hidden flags to be recomputed. A lastTime of -1 makes the next GenerateValue start
            // timing from one frame instead of measuring a gap back to some earlier uptime.
            __Function = (EasingFunctionType)(-1);
            lastTime = -1;
        }

        /// <summary>
        /// MinMax only constrains editing. ValidateComponent2 separately turns a negative or NaN
        /// duration into 0.
        /// </summary>
        [VCategory("Interpolation")]
        [DefaultValue(1f)]
        [VBindable]
        [MinMax(0f)]
        [Unit("s")]
        public float Duration
        {
            get
            {
                return _Duration.Value;
            }

            set
            {
                _Duration.SetValue(value);
            }
        }

        [VCategory("Interpolation")]
        [DefaultValue(EasingFunctionType.Elastic)]
        [VBindable]
        public EasingFunctionType Function
        {
            get
            {
                return (EasingFunctionType)_Function.Value;
            }

            set
            {
                _Function.SetValue((int)value);
            }
        }

        [VCategory("Interpolation")]
        [DefaultValue(EasingMode.Out)]
        [VBindable]
        public EasingMode Mode
        {
            get
            {
                return (EasingMode)_Mode.Value;
            }

            set
            {
                _Mode.SetValue((int)value);
            }
        }

        [VCategory("Parameter")]
        [DefaultValue(1f)]
        [VBindable]
        [MinMax(0f)]
        public float Amplitude
        {
            get
            {
                return _Amplitude.Value;
            }

            set
            {
                _Amplitude.SetValue(value);
            }
        }

        [VCategory("Parameter")]
        [DefaultValue(3)]
        [VBindable]
        [MinMax(0)]
        public int Bounces
        {
            get
            {
                return _Bounces.Value;
            }

            set
            {
                _Bounces.SetValue(value);
            }
        }

        [VCategory("Parameter")]
        [DefaultValue(2f)]
        [VBindable]
        [MinMax(0f)]
        public float Bounciness
        {
            get
            {
                return _Bounciness.Value;
            }

            set
            {
                _Bounciness.SetValue(value);
            }
        }

        [VCategory("Parameter")]
        [DefaultValue(3)]
        [VBindable]
        [MinMax(0)]
        public int Oscillations
        {
            get
            {
                return _Oscillations.Value;
            }

            set
            {
                _Oscillations.SetValue(value);
            }
        }

        [VCategory("Parameter")]
        [DefaultValue(3f)]
        [VBindable]
        [MinMax(0f)]
        public float Springiness
        {
            get
            {
                return _Springiness.Value;
            }

            set
            {
                _Springiness.SetValue(value);
            }
        }

        [VCategory("Parameter")]
        [DefaultValue(2f)]
        [VBindable]
        [MinMax(-20f, 20f)]
        public float Exponent
        {
            get
            {
                return _Exponent.Value;
            }

            set
            {
                _Exponent.SetValue(value);
            }
        }

        [VCategory("Parameter")]
        [DefaultValue(2f)]
        [VBindable]
        [MinMax(0f, 20f)]
        public float Power
        {
            get
            {
                return _Power.Value;
            }

            set
            {
                _Power.SetValue(value);
            }
        }

        /// <summary>
        /// The first block runs when any parameter differs from its cached copy or the target
        /// changed, and it restarts the interpolation. The second block advances or finishes a
        /// running interpolation on every pass that carries the A or Z group.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (HasNewParamsOrTarget(groups) ||
                __Duration != Duration || __Function != Function || __Mode != Mode ||
                __Amplitude != Amplitude || __Bounces != Bounces || __Bounciness != Bounciness ||
                __Oscillations != Oscillations || __Springiness != Springiness ||
                __Exponent != Exponent || __Power != Power)
            {
                // This runs only when the curve type changes. It creates a fresh easing function
                // and shows only the parameters that curve uses, for example Bounces and
                // Bounciness only for Bounce. In design mode the property editors are refreshed so
                // the visibility change appears.
                if (__Function != Function)
                {
                    __Function = Function;
                    easingFunction = EasingFunction.CreateInstance(__Function);

                    _Amplitude.Hidden = __Function != EasingFunctionType.Back;
                    _Bounces.Hidden = __Function != EasingFunctionType.Bounce;
                    _Bounciness.Hidden = __Function != EasingFunctionType.Bounce;
                    _Oscillations.Hidden = __Function != EasingFunctionType.Elastic;
                    _Springiness.Hidden = __Function != EasingFunctionType.Elastic;
                    _Exponent.Hidden = __Function != EasingFunctionType.Exponential;
                    _Power.Hidden = __Function != EasingFunctionType.Power;

                    if (VRenderer.DesignMode)
                        Global.GLOBALBRIDGE?.RefreshEditors(this, false);
                }

                // Snapshot every live value so the next pass sees no change unless something was
                // edited again.
                __Duration = Duration;
                __Function = Function;
                __Mode = Mode;
                __Amplitude = Amplitude;
                __Bounces = Bounces;
                __Bounciness = Bounciness;
                __Oscillations = Oscillations;
                __Springiness = Springiness;
                __Exponent = Exponent;
                __Power = Power;

                // Mode and the type-specific parameters are pushed to the current easing instance
                // on every restart, not just when the type changes. Parameters that belong to
                // other curve types are ignored.
                easingFunction.Mode = __Mode;

                if (easingFunction is EaseBack)
                    ((EaseBack)easingFunction).Amplitude = __Amplitude;
                else if (easingFunction is EaseBounce) {
                    ((EaseBounce)easingFunction).Bounces = __Bounces;
                    ((EaseBounce)easingFunction).Bounciness = __Bounciness;
                } else if (easingFunction is EaseElastic) {
                    ((EaseElastic)easingFunction).Oscillations = __Oscillations;
                    ((EaseElastic)easingFunction).Springiness = __Springiness;
                } else if (easingFunction is EaseExponential)
                    ((EaseExponential)easingFunction).Exponent = __Exponent;
                else if (easingFunction is EasePower)
                    ((EasePower)easingFunction).Power = __Power;

                // !(duration > 0) is also true for NaN, so both negative and NaN durations become
                // 0. Such a run completes on its first GenerateValue.
                duration = _Duration.Value;
                target = TargetValue;
                if (!(duration > 0))
                    duration = 0;
                // The run starts from the present output, not from the previous target, so a
                // retarget mid-run continues smoothly. For example, with output 10 and target 30,
                // start is 10 and range is 20.
                start = GetOutputValue();
                range = target - start;

                // A zero range leaves interpolating untouched here, so no new run is started when
                // the output already equals the target.
                if (range != 0)
                    interpolating = true;

                // lastTime is not cleared here. If it already holds a time, the first
                // GenerateValue adds the uptime since that moment to this zero.
                elapsedSum = 0;
            }

            if ((groups & (BGroup.A | BGroup.Z)) != 0 && interpolating)
            {
                if (_Active.Value)
                {
                    GenerateValue(renderer, ref groups);
                }
                else
                {
                    // When the component is inactive, the output jumps straight to the target and
                    // the run is cleared. The z group is added only if SetOutputValue reports a
                    // change.
                    if (SetOutputValue(TargetValue))
                        groups |= BGroup.z;

                    ResetInterpolation();
                }
            }

            return groups;
        }

        /// <summary>
        /// Created when Function changes and reconfigured on each restart. GenerateValue uses it
        /// for every eased step.
        /// </summary>
        EasingFunction easingFunction        ;
        float start, target;
        double duration;

        /// <summary>
        /// This advances the running interpolation by real elapsed renderer uptime rather than by a
        /// fixed step, so frame drops do not slow the motion. It adds the z group when the written
        /// output changed.
        /// </summary>
        internal void GenerateValue(VRenderer renderer, ref BGroup groups)
        {
            if(interpolating && !renderer.ClusterClock.TimerIsPaused)
            {
                double value = GetOutputValue();

                var now = VRenderer.RendererUpTime;
                // With no previous timestamp, one frame's worth of time is credited so the first
                // frame already moves.
                if(lastTime == -1)
                {
                    elapsedSum = renderer.ClusterClock.TimePerFrame;
                    lastTime = now;
                }
                else
                {
                    elapsedSum += now - lastTime;
                    lastTime = now;
                }

                if(duration == 0)
                {
                    value = target;
                }
                else
                {
                    // u is the fraction of the duration that has elapsed. For example, with
                    // duration 2 s and elapsedSum 0.5 s, u is 0.25 and the value is 20 *
                    // Ease(0.25) + 10 for the start and range above.
                    var u = elapsedSum / duration;
                    value = range * easingFunction.Ease(u) + start;
                }

                // The TPrecision tolerance ends the run when elapsedSum lands just short of
                // duration, so the run does not need one more frame. The value snaps exactly to
                // target, the run is reset, and the Reached event is queued.
                if(elapsedSum >= duration || Math.Abs(elapsedSum - duration) < TPrecision)
                {
                    value = target;

                    ResetInterpolation();

                    _Reached.EnqueueFire(EventArgs.Empty);
                }

                // The eased value is computed in double and narrowed to float only when written.
                if(SetOutputValue((float)value))
                    groups |= BGroup.z;
            }
            else if(interpolating && lastTime != -1)
                lastTime = VRenderer.RendererUpTime;
        }
    }
}
