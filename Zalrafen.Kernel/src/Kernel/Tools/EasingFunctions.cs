/*
 * Maps a normalized progress value through one of several easing curves, and describes which curve
 * and settings to use as a small value type that can be edited, serialized and written as text.
 * Each curve subclass supplies only its ease-in shape. The base class gets ease-out by mirroring
 * that shape, and builds the two combined modes by running both halves at double speed and
 * squeezing each into half of the output range. EasingType holds a function id plus three general
 * slots: a mode, an int and a float. What the int and float slots mean depends on the function.
 * One per-function slot map decides which slots are shown, written, parsed and turned into
 * properties of a configured EasingFunction, so all those paths stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

namespace Zalrafen.Kernel.Tools
{

    /// <summary>
    /// Easing function base class
    /// </summary>
    public abstract class EasingFunction
    {
        /// <summary>
        /// Gets or sets the mode that specifies which part of the function to apply.
        /// </summary>
        /// <value>The mode.</value>
        public EasingMode Mode { get; set; }

        /// <summary>
        /// Tolerance used by IsZero and IsOne, equal to ten times the double machine epsilon.
        /// Parameters this close to 0 or 1 take a special branch so the Exponential, Elastic and
        /// Bounce formulas never divide by a denominator that is nearly zero.
        /// </summary>
        protected const double DBL_EPSILON_TIMES_10 = 2.220446049250313e-15;
        protected const double PI_TIMES_2 = 2.0 * Math.PI;
        protected const double PI_OVER_2 = 0.5 * Math.PI;

        protected static bool IsZero(double value)
        {
            return Math.Abs(value) < DBL_EPSILON_TIMES_10;
        }

        protected static bool IsOne(double value)
        {
            return Math.Abs(value - 1.0) < DBL_EPSILON_TIMES_10;
        }

        #region Factories

        /// <summary>
        /// Creates a curve with its constructor defaults only. Mode keeps the enum's zero value
        /// rather than the Out used by EasingType presets. An unrecognised function value falls
        /// back to Linear instead of throwing.
        /// </summary>
        public static EasingFunction CreateInstance(EasingFunctionType functionType)
        {
            switch (functionType)
            {
                case EasingFunctionType.Linear: return new EaseLinear();
                case EasingFunctionType.Back: return new EaseBack();
                case EasingFunctionType.Bounce: return new EaseBounce();
                case EasingFunctionType.Circle: return new EaseCircle();
                case EasingFunctionType.Elastic: return new EaseElastic();
                case EasingFunctionType.Sine: return new EaseSine();
                case EasingFunctionType.Quadratic: return new EaseQuadratic();
                case EasingFunctionType.Cubic: return new EaseCubic();
                case EasingFunctionType.Quatic: return new EaseQuatic();
                case EasingFunctionType.Quintic: return new EaseQuintic();
                case EasingFunctionType.Exponential: return new EaseExponential();
                case EasingFunctionType.Power: return new EasePower();
                default: return new EaseLinear();
            }
        }

        /// <summary>
        /// Copies EasingType's slots into the matching properties. Para0 becomes Mode for every
        /// function but Linear, Para1 feeds Bounce and Elastic, and the float Para2 is widened to
        /// double for Back, Bounce, Elastic, Exponential and Power. The slots used here match
        /// GetPara0PD, GetPara1PD and GetPara2PD.
        /// </summary>
        public static EasingFunction CreateInstance(EasingType easingType)
        {
            switch (easingType.Function)
            {
                case EasingFunctionType.Linear:
                {
                    // Linear gives the same output in every mode, so Para0 is not copied.
                    return new EaseLinear();
                }

                case EasingFunctionType.Back:
                {
                    var functionInstance = new EaseBack();
                    functionInstance.Mode = easingType.Para0;
                    functionInstance.Amplitude = easingType.Para2;
                    return functionInstance;
                }

                case EasingFunctionType.Bounce:
                {
                    var functionInstance = new EaseBounce();
                    functionInstance.Mode = easingType.Para0;
                    functionInstance.Bounces = easingType.Para1;
                    functionInstance.Bounciness = easingType.Para2;
                    return functionInstance;
                }

                case EasingFunctionType.Circle:
                {
                    var functionInstance = new EaseCircle();
                    functionInstance.Mode = easingType.Para0;
                    return functionInstance;
                }

                case EasingFunctionType.Elastic:
                {
                    var functionInstance = new EaseElastic();
                    functionInstance.Mode = easingType.Para0;
                    functionInstance.Oscillations = easingType.Para1;
                    functionInstance.Springiness = easingType.Para2;
                    return functionInstance;
                }

                case EasingFunctionType.Sine:
                {
                    var functionInstance = new EaseSine();
                    functionInstance.Mode = easingType.Para0;
                    return functionInstance;
                }

                case EasingFunctionType.Quadratic:
                {
                    var functionInstance = new EaseQuadratic();
                    functionInstance.Mode = easingType.Para0;
                    return functionInstance;
                }

                case EasingFunctionType.Cubic:
                {
                    var functionInstance = new EaseCubic();
                    functionInstance.Mode = easingType.Para0;
                    return functionInstance;
                }

                case EasingFunctionType.Quatic:
                {
                    var functionInstance = new EaseQuatic();
                    functionInstance.Mode = easingType.Para0;
                    return functionInstance;
                }

                case EasingFunctionType.Quintic:
                {
                    var functionInstance = new EaseQuintic();
                    functionInstance.Mode = easingType.Para0;
                    return functionInstance;
                }

                case EasingFunctionType.Exponential:
                {
                    var functionInstance = new EaseExponential();
                    functionInstance.Mode = easingType.Para0;
                    functionInstance.Exponent = easingType.Para2;
                    return functionInstance;
                }

                case EasingFunctionType.Power:
                {
                    var functionInstance = new EasePower();
                    functionInstance.Mode = easingType.Para0;
                    functionInstance.Power = easingType.Para2;
                    return functionInstance;
                }

                default:
                    return new EaseLinear();
            }
        }

        #endregion

        /// <summary>
        /// Ease a normalized input [0.0-1.0] value. 
        /// </summary>
        /// <param name="value">value in the range 0.0 to 1.0.</param>
        /// <returns>the eased value</returns>
        public double Ease(double value)
        {

            // Apply easing mode
            switch (Mode)
            {
                // In and Out pass the value straight through, so input outside 0..1 reaches the
                // curve unchanged. Only Circle clamps it.
                case EasingMode.In:
                    return EaseInCore(value);

                case EasingMode.Out:
                    return EaseOutCore(value);

                // Runs the first half as ease-in at double speed and the second as ease-out, each
                // scaled into half the range. With Cubic, 0.25 gives 0.5*0.5^3 = 0.0625 and 0.75
                // gives 0.5*(1-0.5^3)+0.5 = 0.9375. The halves meet at 0.5 when the curve maps 0
                // to 0 and 1 to 1.
                case EasingMode.InOut:
                    if (value < 0.5)
                        return 0.5 * EaseInCore(value * 2.0);
                    else
                        return 0.5 * EaseOutCore((value - 0.5) * 2.0) + 0.5;

                // The mirror of InOut: ease-out into the midpoint, then ease-in away from it, so
                // motion slows around 0.5 instead of at the ends.
                case EasingMode.OutIn:
                    if (value < 0.5)
                        return 0.5 * EaseOutCore(value * 2.0);
                    else
                        return 0.5 * EaseInCore((value - 0.5) * 2.0) + 0.5;

                // A Mode value outside the four cases returns the input unchanged, which is a
                // linear result.
                default:
                    return value;
            }
        }

        /// <summary>
        /// The only shape a subclass must supply. Every mode is derived from it, so a change here
        /// affects all four modes at once.
        /// </summary>
        protected abstract double EaseInCore(double value);

        /// <summary>
        /// Mirrors the ease-in curve through the centre point. For Quadratic at 0.25 this gives 1 -
        /// 0.75^2 = 0.4375. An override would also change the second half of InOut and the first
        /// half of OutIn.
        /// </summary>
        protected virtual double EaseOutCore(double value) { return (1.0 - EaseInCore(1.0 - value)); }
    }


    /// <summary>
    /// Linear interpolation (no easing)
    /// </summary>
    public class EaseLinear : EasingFunction
    {

        /// <summary>
        /// Identity, so every mode and both mirrored halves reduce to the input value.
        /// </summary>
        protected override double EaseInCore(double value)
        {
            return value;
        }

        public override string ToString()
        {
            return "Linear";
        }
    }


    /// <summary>
    /// Back easing function.
    /// The back mode can be used to over-shoot the value at the beginning or end of the interpolation.
    /// </summary>
    public class EaseBack : EasingFunction
    {
        public double Amplitude { get; set; }

        public EaseBack()
        {
            Amplitude = 1.0;
        }

        protected override double EaseInCore(double value)
        {
            // A negative amplitude is treated as 0, which leaves a plain cubic.
            double amp = Math.Max(0.0, Amplitude);

            // Subtracting a sine hump pulls the curve below zero before it rises to 1. With
            // amplitude 1, value 0.5 gives 0.125 - 0.5 = -0.375. At value 1 the sine term vanishes
            // and the result is 1.
            return Math.Pow(value, 3) - (value * amp * Math.Sin(Math.PI * value));
        }

        public override string ToString()
        {
            return "Back";
        }
    }


    /// <summary>
    /// Bounce easing function.
    /// The bounce mode can be used to apply a 'bounce' effect at the start and/or end of the interpolation.
    /// </summary>
    public class EaseBounce : EasingFunction
    {
        public int Bounces { get; set; }

        public double Bounciness { get; set; }

        public EaseBounce()
        {
            Bounces = 3;
            Bounciness = 2.0;
        }

        protected override double EaseInCore(double value)
        {
            // Negative bounce counts are treated as 0.
            int bounces = Math.Max(0, Bounces);
            double bounciness = Bounciness;

            // Bounciness at or below 1 would make parabolebase zero, or make the log base 1 or
            // less, so it is forced just above 1.
            if (bounciness < 1.0 || IsOne(bounciness))
            {
                bounciness = 1.001;
            }

            // The timeline is split into segments of geometric length 1, b, b^2 and so on, plus a
            // final half segment. scale is their total: the sum (1-b^n)/(1-b) plus half of b^n.
            // With the defaults b=2 and n=3, scale = 7 + 4 = 11.
            double exponential = Math.Pow(bounciness, bounces);
            double parabolebase = 1.0 - bounciness;
            double scale = (1.0 - exponential) / parabolebase + exponential * 0.5;
            double vs = value * scale;
            // Inverts the geometric sum to find which segment the scaled position falls in. At
            // value 0.5 with the defaults, vs=5.5 and log2(6.5)=2.70, so bounce=2.
            double bounce = Math.Floor(Math.Log(-vs * (1.0 - bounciness) + 1.0, bounciness));
            double nextBounce = bounce + 1.0;
            // Start and end of the found segment in input units. For bounce 2 with the defaults
            // these are 3/11 and 7/11, giving midpoint 5/11 and half-width 2/11.
            double parabolamin = (1.0 - Math.Pow(bounciness, bounce)) / (parabolebase * scale);
            double parabolamax = (1.0 - Math.Pow(bounciness, nextBounce)) / (parabolebase * scale);
            double parabolamid = (parabolamin + parabolamax) * 0.5;
            double vOff = value - parabolamid;
            double parabolawidth = parabolamid - parabolamin;

            // A downward parabola that is zero at the segment's ends and peaks at the midpoint.
            // The peak is scaled by (1/b)^(bounces-bounce), so earlier bounces are lower. In the
            // example the peak is 0.5 and value 0.5 yields 0.234375. The last segment is centred
            // on value 1 and peaks there at exactly 1.
            return -Math.Pow(1.0 / bounciness, bounces - bounce) / (parabolawidth * parabolawidth) * (vOff - parabolawidth) * (vOff + parabolawidth);
        }

        public override string ToString()
        {
            return "Bounce";
        }
    }


    /// <summary>
    /// Circle easing function.
    /// The circle mode returns an arc segment when easing in.
    /// </summary>
    public class EaseCircle : EasingFunction
    {
        protected override double EaseInCore(double value)
        {
            // Clamping keeps the square root's argument from going negative, which would return
            // NaN for input beyond ±1.
            value = Math.Max(0.0, Math.Min(1.0, value));
            // A quarter-circle arc: 0 maps to 0, 1 maps to 1, and 0.5 maps to about 0.134.
            return (1.0 - Math.Sqrt(1.0 - value * value));
        }

        public override string ToString()
        {
            return "Circle";
        }
    }


    /// <summary>
    /// Cubic easing function based on the formula value^3
    /// </summary>
    public class EaseCubic : EasingFunction
    {
        protected override double EaseInCore(double value)
        {
            return value * value * value;
        }

        public override string ToString()
        {
            return "Cubic";
        }
    }


    /// <summary>
    /// Elastic easing function.
    /// The elastic mode can be used to apply a bounce effect like a rubber band with at controllable springiness value.
    /// </summary>
    public class EaseElastic : EasingFunction
    {
        public int Oscillations { get; set; }

        public double Springiness { get; set; }

        public EaseElastic()
        {
            Oscillations = 3;
            Springiness = 3.0;
        }


        protected override double EaseInCore(double value)
        {
            // Negative oscillation and springiness values are treated as 0.
            double oscillations = Math.Max(0.0, Oscillations);
            double springiness = Math.Max(0.0, Springiness);

            double expoly;
            // At zero springiness the normalized exponential would be 0/0, so a linear envelope is
            // used instead.
            if (IsZero(springiness))
                expoly = value;
            else
                expoly = (Math.Exp(springiness * value) - 1.0) / (Math.Exp(springiness) - 1.0);

            // The frequency 2π·oscillations + π/2 makes the sine equal 1 at value 1 for any whole
            // number of oscillations, so the curve ends at exactly 1 after that many swings.
            return expoly * Math.Sin((PI_TIMES_2 * oscillations + PI_OVER_2) * value);
        }

        public override string ToString()
        {
            return "Elastic";
        }
    }


    /// <summary>
    /// Exponential easing function.
    /// The exponential mode can be used to apply an exponential curve to the easing over the whole interpolation range.
    /// You control the exponent value to control the slope. An exponent of zero represent a linear function. 
    /// </summary>
    public class EaseExponential : EasingFunction
    {
        public double Exponent { get; set; }

        public EaseExponential()
        {
            Exponent = 2.0;
        }

        protected override double EaseInCore(double value)
        {
            // Not clamped. A negative exponent bends the curve the other way, rising quickly at
            // first.
            double exponent = Exponent;

            // The normalized formula is 0/0 at exponent zero, so that case returns the linear
            // value.
            if (IsZero(exponent))
                return value;

            // Normalized so value 0 maps to 0 and value 1 maps to 1. With exponent 2, value 0.5
            // gives (e-1)/(e^2-1) ≈ 0.269.
            return (Math.Exp(exponent * value) - 1.0) / (Math.Exp(exponent) - 1.0);
        }

        public override string ToString()
        {
            return "Exponential";
        }
    }

    /// <summary>
    /// Power easing function.
    /// </summary>
    public class EasePower : EasingFunction
    {
        public double Power { get; set; }

        public EasePower()
        {
            Power = 2.0;
        }

        protected override double EaseInCore(double value)
        {
            // Negative powers are treated as 0. Fractional powers pass through to Math.Pow.
            double p = Math.Max(0.0, Power);

            return Math.Pow(value, p);
        }

        public override string ToString()
        {
            return "Power";
        }
    }


    /// <summary>
    /// Quadratic easing function based on the formula value^2
    /// </summary>
    public class EaseQuadratic : EasingFunction
    {
        protected override double EaseInCore(double value)
        {
            return value * value;
        }

        public override string ToString()
        {
            return "Quadratic";
        }
    }


    /// <summary>
    /// Quartic easing function based on the formula value^4
    /// </summary>
    public class EaseQuatic : EasingFunction
    {
        protected override double EaseInCore(double value)
        {
            return value * value * value * value;
        }

        public override string ToString()
        {
            return "Quatic";
        }
    }


    /// <summary>
    /// Quintic easing, based on the formula value^5
    /// </summary>
    public class EaseQuintic : EasingFunction
    {
        protected override double EaseInCore(double value)
        {
            return value * value * value * value * value;
        }

        public override string ToString()
        {
            return "Quintic";
        }
    }


    /// <summary>
    /// Sine wave easing function.
    /// The sine mode can be used to apply a sine shape to the interpolation.
    /// </summary>
    public class EaseSine : EasingFunction
    {

        protected override double EaseInCore(double value)
        {
            // Equals 1 - cos(π·value/2). It gives 0 at 0, 1 at 1, and about 0.293 at 0.5.
            return 1.0 - Math.Sin(PI_OVER_2 * (1.0 - value));
        }

        public override string ToString()
        {
            return "Sine";
        }
    }




    /// <summary>
    /// A value type. TC supplies its string form, its standard presets and the per-function
    /// property list shown for editing.
    /// </summary>
    [TypeConverter(typeof(TC))]
    public struct EasingType : IEasingType, Zalrafen.Kernel.IO.IVSerializable
    {
        /// <summary>
        /// Assigned only in TC's static constructor, which also lists the EasingProperty
        /// descriptors below in pdcAll.
        /// </summary>
        private static PropertyDescriptor pdFunction;
        private static PropertyDescriptorCollection pdcAll;

        /// <summary>
        /// Shared descriptors for the function-specific settings. Each one's type argument picks
        /// the slot it reads and writes: EasingMode uses Para0, int uses Para1 and float uses
        /// Para2. So Amplitude, Bounciness, Springiness, Exponent and Power all edit Para2, and
        /// Bounces and Oscillations both edit Para1. The default values drive CanResetValue and
        /// ResetValue and match the presets in TC.
        /// </summary>
        private static EasingProperty<EasingMode> pdMode = new EasingProperty<EasingMode>("Mode", EasingMode.Out, 
            new Attribute[] { new Zalrafen.Kernel.CModel.SortAttribute(1) });
        private static EasingProperty<float> pdAmplitude = new EasingProperty<float>("Amplitude", 1.0f,
            new Attribute[] { new Zalrafen.Kernel.CModel.MinMaxAttribute(0.0f), new Zalrafen.Kernel.CModel.SortAttribute(2) });
        private static EasingProperty<int> pdBounces = new EasingProperty<int>("Bounces", 3,
            new Attribute[] { new Zalrafen.Kernel.CModel.MinMaxAttribute(0), new Zalrafen.Kernel.CModel.SortAttribute(3) });
        private static EasingProperty<float> pdBounciness = new EasingProperty<float>("Bounciness", 2.0f,
            new Attribute[] { new Zalrafen.Kernel.CModel.MinMaxAttribute(0.0f), new Zalrafen.Kernel.CModel.SortAttribute(4) });
        private static EasingProperty<int> pdOscillations = new EasingProperty<int>("Oscillations", 3,
            new Attribute[] { new Zalrafen.Kernel.CModel.MinMaxAttribute(0), new Zalrafen.Kernel.CModel.SortAttribute(5) });
        private static EasingProperty<float> pdSpringiness = new EasingProperty<float>("Springiness", 3.0f,
            new Attribute[] { new Zalrafen.Kernel.CModel.MinMaxAttribute(0.0f), new Zalrafen.Kernel.CModel.SortAttribute(6) });
        private static EasingProperty<float> pdExponent = new EasingProperty<float>("Exponent", 2.0f,
            new Attribute[] { new Zalrafen.Kernel.CModel.MinMaxAttribute(-20.0f, 20.0f), new Zalrafen.Kernel.CModel.SortAttribute(7) });
        private static EasingProperty<float> pdPower = new EasingProperty<float>("Power", 2.0f,
            new Attribute[] { new Zalrafen.Kernel.CModel.MinMaxAttribute(0.0f, 20.0f), new Zalrafen.Kernel.CModel.SortAttribute(8) });

        /// <summary>
        /// A descriptor whose name is only a label. It reaches the value through
        /// IEasingType.GetPara&lt;T&gt; and SetPara&lt;T&gt;, so its type argument, not its name,
        /// decides which slot it touches.
        /// </summary>
        private class EasingProperty<T> : PropertyDescriptor
        {
            T defaultValue;

            public EasingProperty(string name, T defaultValue, Attribute[] attributes)
                : base(name, attributes)
            {
                this.defaultValue = defaultValue;
            }

            public override Type PropertyType
            {
                get { return typeof(T); }
            }

            public override object GetValue(object component)
            {
                // Any component that does not implement IEasingType is rejected with an
                // ArgumentException.
                if (!(component is IEasingType))
                    throw new ArgumentException();

                return ((IEasingType)component).GetPara<T>();
            }

            /// <summary>
            /// The cast to T throws InvalidCastException when the value's runtime type differs, for
            /// example a double given to a float descriptor. The change lands in whatever boxed
            /// object is passed, so the caller must keep and use that same box.
            /// </summary>
            public override void SetValue(object component, object value)
            {
                if (!(component is IEasingType))
                    throw new ArgumentException();

                ((IEasingType)component).SetPara<T>((T)value);
            }

            public override bool CanResetValue(object component)
            {
                // Reset is offered only while the current slot value differs from this
                // descriptor's default. Both values are compared as boxed objects.
                return  !System.Object.Equals(defaultValue, GetValue(component));
            }

            public override void ResetValue(object component)
            {
                SetValue(component, defaultValue);
            }

            public override Type ComponentType
            {
                get { return typeof(EasingType); }
            }

            public override bool IsReadOnly
            {
                get { return false; }
            }

            /// <summary>
            /// Always true, so every shown setting counts as worth persisting, even at its default.
            /// </summary>
            public override bool ShouldSerializeValue(object component)
            {
                return true;
            }
        }

        [Zalrafen.Kernel.CModel.Sort(0)]
        public EasingFunctionType Function { get; set; }

        /// <summary>
        /// Easing mode slot. It has no effect for Linear.
        /// </summary>
        public EasingMode Para0 { get; set; }

        /// <summary>
        /// Integer slot. It is the bounce count for Bounce and the oscillation count for Elastic.
        /// </summary>
        public int Para1 { get; set; }

        /// <summary>
        /// Float slot. It holds the single real-valued parameter of Back, Bounce, Elastic,
        /// Exponential or Power.
        /// </summary>
        public float Para2 { get; set; }

        /// <summary>
        /// T must be exactly EasingMode, Int32 or Single. The round trip through object is what
        /// lets a generic T be cast to a concrete slot type. Any other T throws ArgumentException.
        /// </summary>
        T IEasingType.GetPara<T>()
        {
            if      (typeof(T) == typeof(EasingMode)) return (T)(object)Para0;
            else if (typeof(T) == typeof(Int32)) return (T)(object)Para1;
            else if (typeof(T) == typeof(Single)) return (T)(object)Para2;
            else throw new ArgumentException();
        }

        /// <summary>
        /// Same type-to-slot rule as GetPara. Writing through a boxed copy changes only that box.
        /// </summary>
        void IEasingType.SetPara<T>(T value)
        {
            if      (typeof(T) == typeof(EasingMode)) Para0 = (EasingMode)(object)value;
            else if (typeof(T) == typeof(Int32)) Para1 = (Int32)(object)value;
            else if (typeof(T) == typeof(Single)) Para2 = (Single)(object)value;
            else throw new ArgumentException();
        }


        /// <summary>
        /// Returns a descriptor only when the function uses that slot. A non-null result is the
        /// test used for editing, serialization and text conversion alike.
        /// </summary>
        private PropertyDescriptor GetPara0PD()
        {
            if (Function != EasingFunctionType.Linear) return pdMode;

            return null;
        }

        /// <summary>
        /// Only Bounce and Elastic use the integer slot.
        /// </summary>
        private PropertyDescriptor GetPara1PD()
        {
            switch (Function)
            {
                case EasingFunctionType.Bounce: return pdBounces;
                case EasingFunctionType.Elastic: return pdOscillations;
            }

            return null;
        }

        /// <summary>
        /// Circle, Sine and the fixed polynomials use no float slot.
        /// </summary>
        private PropertyDescriptor GetPara2PD()
        {
            switch (Function)
            {
                case EasingFunctionType.Back: return pdAmplitude;
                case EasingFunctionType.Bounce: return pdBounciness;
                case EasingFunctionType.Elastic: return pdSpringiness;
                case EasingFunctionType.Exponential: return pdExponent;
                case EasingFunctionType.Power: return pdPower;
            }

            return null;
        }

        /// <summary>
        /// Layout: version 1, the function as Int32, then only the slots that function uses. The
        /// mode is written as a byte, so EasingMode values must fit in one byte. Bounce writes
        /// Int32, byte, Int32, Single, while Linear writes just the Int32.
        /// </summary>
        void Zalrafen.Kernel.IO.IVSerializable.Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write((Int32)Function);

            if (GetPara0PD() != null) serializer.Write((byte)Para0);
            if (GetPara1PD() != null) serializer.Write(Para1);
            if (GetPara2PD() != null) serializer.Write(Para2);
        }

        /// <summary>
        /// Reads fields in the order Serialize writes them. Function is read first so the same slot
        /// map decides which fields follow. Slots the function does not use keep this instance's
        /// earlier values. Changing the slot map would misread data written before the change.
        /// </summary>
        void Zalrafen.Kernel.IO.IVSerializable.Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            deserializer.ReadVersion(1);
            Function = (EasingFunctionType)deserializer.ReadInt32();
            
            if (GetPara0PD() != null) Para0 = (EasingMode)deserializer.ReadByte();
            if (GetPara1PD() != null) Para1 = deserializer.ReadInt32();
            if (GetPara2PD() != null) Para2 = deserializer.ReadSingle();
        }

        public override string ToString()
        {
            // Goes through TC so the text matches what ConvertFrom parses, for example "Bounce,
            // Out, 3, 2".
            return TypeDescriptor.GetConverter(typeof(EasingType)).ConvertToInvariantString(this);
        }

        /// <summary>
        /// Provides text conversion, a per-function property list, rebuilding from edited
        /// properties, re-expansion when Function changes, and a preset list.
        /// </summary>
        public class TC : TypeConverter, Zalrafen.Kernel.CModel.IExpandableProperty
        {
            /// <summary>
            /// One preset for each function, all in Out mode. Their slot values match the
            /// EasingProperty defaults and the Ease class constructors.
            /// </summary>
            static EasingType[] stdValues = new EasingType[]
            {
                new EasingType() { Function = EasingFunctionType.Linear, Para0 = EasingMode.Out, Para1 = 0, Para2 = 0 },
                new EasingType() { Function = EasingFunctionType.Back, Para0 = EasingMode.Out, Para1 = 0, Para2 = 1 },
                new EasingType() { Function = EasingFunctionType.Bounce, Para0 = EasingMode.Out, Para1 = 3, Para2 = 2 },
                new EasingType() { Function = EasingFunctionType.Circle, Para0 = EasingMode.Out, Para1 = 0, Para2 = 0 },
                new EasingType() { Function = EasingFunctionType.Elastic, Para0 = EasingMode.Out, Para1 = 3, Para2 = 3 },
                new EasingType() { Function = EasingFunctionType.Sine, Para0 = EasingMode.Out, Para1 = 0, Para2 = 0 },
                new EasingType() { Function = EasingFunctionType.Quadratic, Para0 = EasingMode.Out, Para1 = 0, Para2 = 0 },
                new EasingType() { Function = EasingFunctionType.Cubic, Para0 = EasingMode.Out, Para1 = 0, Para2 = 0 },
                new EasingType() { Function = EasingFunctionType.Quatic, Para0 = EasingMode.Out, Para1 = 0, Para2 = 0 },
                new EasingType() { Function = EasingFunctionType.Quintic, Para0 = EasingMode.Out, Para1 = 0, Para2 = 0 },
                new EasingType() { Function = EasingFunctionType.Exponential, Para0 = EasingMode.Out, Para1 = 0, Para2 = 2 },
                new EasingType() { Function = EasingFunctionType.Power, Para0 = EasingMode.Out, Para1 = 0, Para2 = 2 }
            };

            /// <summary>
            /// Fills the outer struct's static descriptor fields. pdFunction is taken by reflection
            /// from the Function property. pdcAll holds every descriptor so CreateInstance can find
            /// any of them by name, whatever the function.
            /// </summary>
            static TC()
            {
                pdFunction = TypeDescriptor.GetProperties(typeof(EasingType))["Function"];

                pdcAll = new PropertyDescriptorCollection(new PropertyDescriptor[] { 
                    pdFunction, pdMode, pdAmplitude, pdBounces, pdBounciness, pdOscillations, pdSpringiness, pdExponent, pdPower });
            }

            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(string)) return true;
                return base.CanConvertTo(context, destinationType);
            }

            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                // Checked before the destination type, so a value that is not an EasingType throws
                // even when base conversion could have handled it.
                if (!(value is EasingType)) throw new ArgumentException();

                if (destinationType == typeof(string))
                {
                    EasingType e = (EasingType)value;

                    var sb = new StringBuilder(e.Function.ToString());

                    // Slots are appended in fixed order, and only when used, in invariant culture
                    // so float slots always use a dot. This is the order ConvertFrom reads them
                    // back.
                    if (e.GetPara0PD() != null) sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, ", {0}", e.Para0);
                    if (e.GetPara1PD() != null) sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, ", {0}", e.Para1);
                    if (e.GetPara2PD() != null) sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, ", {0}", e.Para2);

                    return sb.ToString();
                }

                return base.ConvertTo(context, culture, value, destinationType);
            }

            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                if (sourceType == typeof(string)) return true;
                return base.CanConvertFrom(context, sourceType);

            }

            /// <summary>
            /// Splits on commas and reads tokens in the order ConvertTo writes them, only for the
            /// slots the parsed function uses. Enum parsing ignores case, and the parsers accept
            /// the space after each comma. Too few tokens throw FormatException, while extra tokens
            /// are ignored. Slots that are not read stay at zero.
            /// </summary>
            public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                if (value is string)
                {
                    int curIdx = 0;
                    string[] list = ((string)value).Split(',');
                    if (list.Length < curIdx + 1) throw new FormatException();

                    EasingType t = new EasingType();
                    // An unknown function name, or an empty string, makes Enum.Parse throw
                    // ArgumentException rather than FormatException.
                    t.Function = (EasingFunctionType)Enum.Parse(typeof(EasingFunctionType), list[curIdx++], true);

                    if (t.GetPara0PD() != null) 
                    {
                        if (list.Length < curIdx + 1) throw new FormatException();
                        t.Para0 = (EasingMode)Enum.Parse(typeof(EasingMode), list[curIdx++], true);
                    }

                    if (t.GetPara1PD() != null)
                    {
                        if (list.Length < curIdx + 1) throw new FormatException();
                        t.Para1 = Int32.Parse(list[curIdx++], System.Globalization.CultureInfo.InvariantCulture);
                    }

                    if (t.GetPara2PD() != null)
                    {
                        if (list.Length < curIdx + 1) throw new FormatException();
                        t.Para2 = Single.Parse(list[curIdx++], System.Globalization.CultureInfo.InvariantCulture);
                    }

                    return t;
                }

                return base.ConvertFrom(context, culture, value);
            }

            public override bool GetPropertiesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
            {
                // Values that are not EasingType get no property list.
                if (!(value is EasingType)) return null;

                EasingType t = (EasingType)value;

                // Builds a fresh list with Function first, followed only by the descriptors the
                // current function uses. Bounce shows Mode, Bounces and Bounciness, while Cubic
                // shows only Mode.
                PropertyDescriptorCollection pdc = new PropertyDescriptorCollection(new PropertyDescriptor[] { });

                pdc.Add(pdFunction);

                PropertyDescriptor etpd0 = t.GetPara0PD();
                if (etpd0 != null) pdc.Add(etpd0);

                PropertyDescriptor etpd1 = t.GetPara1PD();
                if (etpd1 != null) pdc.Add(etpd1);

                PropertyDescriptor etpd2 = t.GetPara2PD();
                if (etpd2 != null) pdc.Add(etpd2);

                return pdc;
            }

            public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            /// <summary>
            /// Each key must be the name of a descriptor in pdcAll. The struct is boxed once so
            /// that SetValue changes the same copy that gets returned.
            /// </summary>
            public override object CreateInstance(ITypeDescriptorContext context, System.Collections.IDictionary propertyValues)
            {
                // Slots missing from the dictionary stay at zero. Several keys can share one slot,
                // as Amplitude and Power both write Para2, and then the value enumerated last
                // wins.
                object boxed = new EasingType();

                System.Collections.IDictionaryEnumerator e = propertyValues.GetEnumerator();
                while (e.MoveNext())
                {
                    pdcAll[(string)e.Key].SetValue(boxed, e.Value);
                }

                return boxed;
            }

            /// <summary>
            /// Changing Function changes which slots exist, so the expanded property list must be
            /// rebuilt.
            /// </summary>
            public bool NeedReexpand(string propertyChanged)
            {
                return (propertyChanged == "Function");
            }

            public bool NeedReexpand(object oldValue, object newValue)
            {
                // Re-expansion is needed only when the function differs. Edits to the parameters
                // alone keep the same list.
                if (oldValue is EasingType && newValue is EasingType) return (((EasingType)oldValue).Function != ((EasingType)newValue).Function);

                return false;
            }

            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                // Wraps the shared preset array itself, so callers should not modify the
                // collection's contents.
                return new TypeConverter.StandardValuesCollection(stdValues);
            }
        }
    }
}
