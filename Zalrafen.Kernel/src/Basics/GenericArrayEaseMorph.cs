/*
 * Produces an array that blends from a Begin array toward a Target array as the Morph percentage
 * moves from 0 to 100, shaped by a selectable easing curve. When Begin, Target or easing settings
 * change (group B), the component snapshots both arrays, rebuilds the easing object and
 * precomputes a per-element difference array. On every Morph or group-B change it clamps progress,
 * fires the begin or target event when an end is newly reached, and writes the eased result plus
 * its lengths to the outputs. The output array is kept in a private store so later passes can
 * reuse or clone it.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;


namespace Zalrafen.Basics
{
    /// <summary>
    /// Generic over the element type and a VProperty type; the element-wise arithmetic is delegated
    /// to the GenericArrayEase helpers, and the ends of the blend are signalled through two static
    /// events.
    /// </summary>
    [Creator("Zalrafen.Designer.Wizards.ArrayEaseMorphCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer", typeof(System.Single))]
    [MetaData()]
    public class GenericArrayEaseMorph<PRIMITIVE, VPROPERTY>
        : VComponent, IValueGenerator
        where PRIMITIVE : unmanaged
        where VPROPERTY : VProperty, new()
    {
        /// <summary>
        /// Only A and B trigger this component's validation; A carries Morph and B carries Begin
        /// and Target, while the easing parameters belong to both.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B; }
        }

        /// <summary>
        /// Outputs live in group a, inputs in A or B, and the events in z. The numeric arguments
        /// are the starting values of a new instance; the DefaultValue attributes on the properties
        /// are declared separately.
        /// </summary>
        public GenericArrayEaseMorph(VSite site, string name)
            : base(site, name)
        {
            _Value = new VArray<PRIMITIVE>(BGroup.a, this);
            _DefinedLength = new VInt32(BGroup.a, this);
            _FullLength = new VInt32(BGroup.a, this);

            _Morph = new VSingle(BGroup.A, this, 0);
            _Begin = new VArray<PRIMITIVE>(BGroup.B, this);
            _Target = new VArray<PRIMITIVE>(BGroup.B, this);
            _BeginReached = new VStaticEvent(BGroup.z, this, "BeginReached", 
                "Progress", Zalrafen.Kernel.MetaData.Nodes.EasingMorph_Event_BeginReached_Tooltip, "*");
            _TargetReached = new VStaticEvent(BGroup.z, this, "TargetReached", 
                "Progress", Zalrafen.Kernel.MetaData.Nodes.EasingMorph_Event_TargetReached_Tooltip, "*");

            _Function = new VInt32(BGroup.A | BGroup.B, this, 4);
            _Mode = new VInt32(BGroup.A | BGroup.B, this, 1);
            _Amplitude = new VSingle(BGroup.A | BGroup.B, this, 1);
            _Bounces = new VInt32(BGroup.A | BGroup.B, this, 3);
            _Bounciness = new VSingle(BGroup.A | BGroup.B, this, 2);
            _Oscillations = new VInt32(BGroup.A | BGroup.B, this, 3);
            _Springiness = new VSingle(BGroup.A | BGroup.B, this, 3);
            _Exponent = new VSingle(BGroup.A | BGroup.B, this, 2);
            _Power = new VSingle(BGroup.A | BGroup.B, this, 2);

            // Sentinel that, unless _Function itself holds -1, makes the first group-B pass see a
            // changed function and create easingFunction.
            __Function = (EasingFunctionType)(-1);
        }

        /// <summary>
        /// Writes version 1 followed by every V-object in a fixed order that Deserialize reads back
        /// one for one; reordering, inserting or removing an entry makes previously stored data
        /// unreadable.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1, Zalrafen6.V6_01, "Array Ease Morph");
            serializer.Write(_Value);
            serializer.Write(_DefinedLength);
            serializer.Write(_FullLength);
            serializer.Write(_Morph);
            serializer.Write(_Begin);
            serializer.Write(_Target);
            serializer.Write(_BeginReached);
            serializer.Write(_TargetReached);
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
            // Only version 1 is handled, and the ReadObject calls must mirror the Serialize order
            // exactly, because each result is cast straight to the expected type.
            deserializer.ReadVersion(1);
            _Value = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _DefinedLength = (VInt32)deserializer.ReadObject();
            _FullLength = (VInt32)deserializer.ReadObject();
            _Morph = (VSingle)deserializer.ReadObject();
            _Begin = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _Target = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _BeginReached = (VStaticEvent)deserializer.ReadObject();
            _TargetReached = (VStaticEvent)deserializer.ReadObject();
            _Function = (VInt32)deserializer.ReadObject();
            _Mode = (VInt32)deserializer.ReadObject();
            _Amplitude = (VSingle)deserializer.ReadObject();
            _Bounces = (VInt32)deserializer.ReadObject();
            _Bounciness = (VSingle)deserializer.ReadObject();
            _Oscillations = (VInt32)deserializer.ReadObject();
            _Springiness = (VSingle)deserializer.ReadObject();
            _Exponent = (VSingle)deserializer.ReadObject();
            _Power = (VSingle)deserializer.ReadObject();

            // easingFunction is not serialized, so the sentinel is reset to force it to be rebuilt
            // on the next group-B pass.
            __Function = (EasingFunctionType)(-1);
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Reconnects the private output store with the restored output array, so the first
            // GenerateValue after loading starts from the saved result.
            _value_store = _Value.Value;
        }

        /// <summary>Interpolated Value</summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public PRIMITIVE[] Value { get { return _Value.Value; } }

        /// <summary>The defined length of the array</summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public int DefinedLength { get { return _DefinedLength.Value; } }

        /// <summary>Length of the output array.</summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public int FullLength { get { return _FullLength.Value; } }

        /// <summary>Animation Morph value</summary>
        [VCategory("Value")]
        [global::System.ComponentModel.DefaultValueAttribute(0.0f)]
        [VBindable()]
        [MinMax(0f, 100f)]
        [Percentage]
        [Sort(1, 0)]
        public float Morph
        {
            get { return _Morph.Value; }
            set { _Morph.SetValue(value); }
        }

        /// <summary>Animation Begin value</summary>
        [VCategory("Value")]
        [global::System.ComponentModel.DefaultValueAttribute((string)null)]
        [VBindable()]
        [Sort(2, 0)]
        public PRIMITIVE[] Begin
        {
            get { return _Begin.Value; }
            set { _Begin.SetValue(value); }
        }

        /// <summary>Target value</summary>
        [VCategory("Value")]
        [global::System.ComponentModel.DefaultValueAttribute((string)null)]
        [VBindable()]
        [Sort(3, 0)]
        public PRIMITIVE[] Target
        {
            get { return _Target.Value; }
            set { _Target.SetValue(value); }
        }

        /// <summary>Easing Function</summary>
        [VCategory("Interpolation")]
        [global::System.ComponentModel.DefaultValueAttribute(EasingFunctionType.Elastic)]
        [VBindable()]
        public EasingFunctionType Function
        {
            get { return (EasingFunctionType)_Function.Value; }
            set { _Function.SetValue((int)value); }
        }

        /// <summary>Determines how this easing function is applied in blending</summary>
        [VCategory("Interpolation")]
        [global::System.ComponentModel.DefaultValueAttribute(EasingMode.Out)]
        [VBindable()]
        public EasingMode Mode
        {
            get { return (EasingMode)_Mode.Value; }
            set { _Mode.SetValue((int)value); }
        }

        /// <summary>Overshoot Amplitude</summary>
        [VCategory("Parameter")]
        [DefaultValue(1.0f)]
        [VBindable]
        [MinMax(0f)]
        public float Amplitude
        {
            get { return _Amplitude.Value; }
            set { _Amplitude.SetValue(value); }
        }

        /// <summary>Number of Bounces</summary>
        [VCategory("Parameter")]
        [DefaultValue(3)]
        [VBindable]
        [MinMax(0)]
        public int Bounces
        {
            get { return _Bounces.Value; }
            set { _Bounces.SetValue(value); }
        }

        /// <summary>Bounciness</summary>
        [VCategory("Parameter")]
        [DefaultValue(2.0f)]
        [VBindable]
        [MinMax(0f)]
        public float Bounciness
        {
            get { return _Bounciness.Value; }
            set { _Bounciness.SetValue(value); }
        }

        /// <summary>Number of Oscillations</summary>
        [VCategory("Parameter")]
        [DefaultValue(3)]
        [VBindable]
        [MinMax(0)]
        public int Oscillations
        {
            get { return _Oscillations.Value; }
            set { _Oscillations.SetValue(value); }
        }

        /// <summary>Springiness of the oscillations</summary>
        [VCategory("Parameter")]
        [DefaultValue(3.0f)]
        [VBindable]
        [MinMax(0f)]
        public float Springiness
        {
            get { return _Springiness.Value; }
            set { _Springiness.SetValue(value); }
        }

        /// <summary>Exponent</summary>
        [VCategory("Parameter")]
        [DefaultValue(2.0f)]
        [VBindable]
        [MinMax(-20f, 20f)]
        public float Exponent
        {
            get { return _Exponent.Value; }
            set { _Exponent.SetValue(value); }
        }

        /// <summary>Power</summary>
        [VCategory("Parameter")]
        [DefaultValue(2.0f)]
        [VBindable]
        [MinMax(0f, 20f)]
        public float Power
        {
            get { return _Power.Value; }
            set { _Power.SetValue(value); }
        }

        /// <summary>
        /// Reports whether a group-A pass brings new parameter values or a Target differing from
        /// the last snapshot. On a change it replaces target_copy with a clone of Target, which
        /// GenerateValue returns at full progress, and records the parameters. Without group A it
        /// returns false and changes nothing.
        /// </summary>
        protected bool HasNewParamsOrTarget(BGroup groups, float? p1 = null, float? p2 = null, int? i1 = null)
        {
            if ((groups & BGroup.A) != 0)
            {
                var target = Target;
                // The int parameter is compared against a nullable float field; both sides are
                // lifted, so two nulls compare equal and null against a value counts as a change.
                if (_p1 != p1 || _p2 != p2 || _i1 != i1 || !GenericArrayEase<PRIMITIVE,VPROPERTY>.IsArrayEqual(target_copy, target))
                {
                    target_copy = target != null ? (PRIMITIVE[])target.Clone() : null;
                    _p1 = p1;
                    _p2 = p2;
                    _i1 = i1;
                    return true;
                }
            }
            return false;
        }

        private float? _p1;
        private float? _p2;
        private float? _i1;

        /// <summary>
        /// Keeps the array in the private store as well as in the output property; the result of
        /// _Value.SetValue is what GenerateValue uses to decide whether to flag group a.
        /// </summary>
        protected bool SetOutputValue(PRIMITIVE[] value)
        {
            _value_store = value;
            return _Value.SetValue(value);
        }

        /// <summary>
        /// Without cloning it returns the stored reference itself, so writing into it alters the
        /// array that _Value already holds; with cloning the caller gets an independent copy, or
        /// null when nothing is stored.
        /// </summary>
        protected PRIMITIVE[] GetOutputValue(bool cloned = false)
        {
            if (!cloned) return _value_store;
            if (_value_store == null) return null;
            return (PRIMITIVE[])_value_store.Clone();
        }

        private PRIMITIVE[] _value_store = null;

        /// <summary>
        /// Group B rebuilds the easing setup and the difference array; group A or B then recomputes
        /// progress and the output. The returned groups gain a when any output changed.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.B) != 0)
            {
                // Only a change of function type recreates the easing object and updates which
                // parameters are visible, so switching back and forth resets nothing else.
                if (__Function != this.Function)
                {
                    __Function = this.Function;
                    easingFunction = EasingFunction.CreateInstance(__Function);
                    // Each parameter is hidden unless the chosen function uses it, for example
                    // Bounces and Bounciness stay visible only for Bounce.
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

                // Mode and the matching parameters are pushed on every group-B pass, not only when
                // the function changes, so edited parameter values take effect immediately.
                easingFunction.Mode = this.Mode;
                if (easingFunction is EaseBack) 
                    ((EaseBack)easingFunction).Amplitude = this.Amplitude;
                else if (easingFunction is EaseBounce)
                {
                    ((EaseBounce)easingFunction).Bounces = this.Bounces;
                    ((EaseBounce)easingFunction).Bounciness = this.Bounciness;
                }
                else if (easingFunction is EaseElastic)
                {
                    ((EaseElastic)easingFunction).Oscillations = this.Oscillations;
                    ((EaseElastic)easingFunction).Springiness = this.Springiness;
                }
                else if (easingFunction is EaseExponential)
                    ((EaseExponential)easingFunction).Exponent = this.Exponent;
                else if (easingFunction is EasePower)
                    ((EasePower)easingFunction).Power = this.Power;

                // Cloning freezes Begin and Target for this pass, so in-place edits to the bound
                // arrays have no effect until the next group-B validation.
                begin_copy = _Begin.Value != null ? (PRIMITIVE[])_Begin.Value.Clone() : null;
                target_copy = _Target.Value != null ? (PRIMITIVE[])_Target.Value.Clone() : null;

                SetupArrays(target_copy, begin_copy, ref groups);

                // SetupArrays leaves diff non-null in every case, so a missing Begin becomes a
                // default-valued array as long as diff; for example a Target of length 4 yields a
                // Begin of four default elements.
                if (begin_copy == null && diff != null)
                    begin_copy = new PRIMITIVE[diff.Length];
            }

            if ((groups & (BGroup.A | BGroup.B)) != 0)
            {
                // Morph is a percentage, so 37.5 gives progress 0.375; values outside 0 to 100 are
                // clamped to the ends.
                double progress = _Morph.Value / 100.0;
                if (progress < 0.0)
                    progress = 0.0;
                else if (progress > 1.0)
                    progress = 1.0;

                // Events fire only on the step that lands on an end, for example going from 0.5 to
                // 1.0 fires TargetReached once; because lastProgress starts at 0, a component that
                // starts at 0 fires no BeginReached.
                if (lastProgress != 0 && progress == 0.0)
                    _BeginReached.EnqueueFire(EventArgs.Empty);
                else if (lastProgress != 1.0 && progress == 1.0)
                    _TargetReached.EnqueueFire(EventArgs.Empty);

                lastProgress = progress;

                // GenerateValue eases the lastProgress field, so it must be updated before this
                // call.
                GenerateValue(lastProgress, ref groups);
            }

            return groups;
        }

        /// <summary>
        /// Writes the blended array for the given progress into the outputs: exact copies of the
        /// snapshots at the ends, otherwise an eased interpolation using diff. Length changes and
        /// content changes both set group a.
        /// </summary>
        internal void GenerateValue(double progress, ref BGroup groups)
        {
            // The first call after construction or loading reuses the stored array directly; every
            // later call works on a clone, so the array previously handed to _Value is left
            // untouched.
            PRIMITIVE[] value = GetOutputValue(outputCloned);
            outputCloned = true;
            int num_defined = 0, num_full = 0;
            // At the ends no easing is applied; the snapshot is cloned so the output never shares
            // storage with begin_copy or target_copy.
            if (progress == 0)
            {
                if (begin_copy != null) 
                    value = (PRIMITIVE[])begin_copy.Clone();
                else value = null;
            }
            else if (progress == 1)
            {
                // A null Target yields a null output and a FullLength of 0 at full progress.
                if (target_copy != null)
                    value = (PRIMITIVE[])target_copy.Clone();
                else value = null;
            }
            else if (diff != null)
            {
                // A reused array is kept only when its length already matches diff; otherwise a
                // fresh default-filled array is allocated.
                if (value == null || value.Length != diff.Length)
                    value = new PRIMITIVE[diff.Length];

                double pfloat = easingFunction.Ease(lastProgress);

                // diff can be longer than begin_copy only when Target is longer than Begin. For
                // Begin length 2 and Target length 5, diff has 5 elements, so num_defined is 2 and
                // num_full is 5.
                num_defined = Math.Min(diff.Length, begin_copy.Length);
                num_full = Math.Max(diff.Length, begin_copy.Length);

                // The first num_defined elements are blended from begin_copy and diff with the
                // eased factor.
                GenericArrayEase<PRIMITIVE, VPROPERTY>.InterpolateFull(
                    diff, begin_copy, value, pfloat, num_defined, typeof(PRIMITIVE));

                if (num_full != num_defined)
                {
                    // Elements past Begin's length have no begin value; in the 2-and-5 example,
                    // indices 2 to 4 are computed from diff, which holds the raw Target values
                    // there.
                    GenericArrayEase<PRIMITIVE, VPROPERTY>.InterpolateSimple(
                        diff, value, pfloat, num_defined, num_full, typeof(PRIMITIVE));
                }
                
            }

            // A null output is reported as length 0.
            if (_FullLength.SetValue(value != null ? value.Length : 0))
                groups |= BGroup.a;
            if (SetOutputValue(value))
                groups |= BGroup.a;
        }

        /// <summary>
        /// Builds diff from the snapshots and sets DefinedLength, which always ends up as Target's
        /// length (0 without a Target). diff is reused when its length already fits and is never
        /// left null.
        /// </summary>
        private void SetupArrays(PRIMITIVE[] targetArr, PRIMITIVE[] beginArr, ref BGroup groups)
        {
            // With neither array, diff becomes empty, and the caller then creates an empty Begin.
            if (targetArr == null && beginArr == null)
            {
                if (diff == null || diff.Length != 0)
                    diff = new PRIMITIVE[0];
                if (_DefinedLength.SetValue(0)) groups |= BGroup.a;
                return;
            }

            // Without a Target, diff has Begin's length and is filled from Begin by Negative over
            // every index.
            if (targetArr == null && beginArr != null)
            {
                if (diff == null || diff.Length != beginArr.Length)
                    diff = new PRIMITIVE[beginArr.Length];

                int maxLen = beginArr.Length;

                if (_DefinedLength.SetValue(0))
                    groups |= BGroup.a;

                GenericArrayEase<PRIMITIVE, VPROPERTY>.Negative(beginArr, diff, 0, maxLen, typeof(PRIMITIVE));
                return;
            }

            // Without a Begin, diff is a plain copy of Target; the caller pairs it with a
            // default-filled Begin of the same length.
            if (beginArr == null && targetArr != null)
            {
                if (diff == null || diff.Length != targetArr.Length)
                    diff = new PRIMITIVE[targetArr.Length];

                Array.Copy(targetArr, diff, targetArr.Length);

                if (_DefinedLength.SetValue(targetArr.Length))
                    groups |= BGroup.a;
                return;
            }

            // For Target length 3 and Begin length 5, diff gets 5 elements, CalcDiff covers
            // indices 0 to 2, and the tail is handled below.
            var maxLen2 = Math.Max(targetArr.Length, beginArr.Length);
            var minLen2 = Math.Min(targetArr.Length, beginArr.Length);
            if (diff == null || diff.Length != maxLen2)
                diff = new PRIMITIVE[maxLen2];

            GenericArrayEase<PRIMITIVE, VPROPERTY>.CalcDiff(targetArr, beginArr, diff, minLen2, typeof(PRIMITIVE));

            // When Target is shorter, the tail is filled from Begin by Negative, as in the
            // no-Target case.
            if (targetArr.Length < beginArr.Length)
            {
                GenericArrayEase<PRIMITIVE, VPROPERTY>.Negative(beginArr, diff, minLen2, maxLen2, typeof(PRIMITIVE));
            }
            else if (targetArr.Length > beginArr.Length)
            {
                // When Target is longer, the tail copies the Target values, which GenerateValue
                // later blends on their own.
                for (int i = minLen2; i < maxLen2; i++)
                    diff[i] = targetArr[i];
            }

            if (_DefinedLength.SetValue(targetArr.Length))
                groups |= BGroup.a;
        }

        protected VStaticEvent _BeginReached;
        protected VStaticEvent _TargetReached;
        protected VArray<PRIMITIVE> _Value;
        protected VInt32 _DefinedLength;
        protected VInt32 _FullLength;
        private VSingle _Morph;
        protected VArray<PRIMITIVE> _Begin;
        protected VArray<PRIMITIVE> _Target;
        private VInt32 _Function;
        private VInt32 _Mode;
        private VSingle _Amplitude;
        private VInt32 _Bounces;
        private VSingle _Bounciness;
        private VInt32 _Oscillations;
        private VSingle _Springiness;
        private VSingle _Exponent;
        private VSingle _Power;

        /// <summary>
        /// Snapshots taken on each group-B pass; target_copy can also be replaced by
        /// HasNewParamsOrTarget.
        /// </summary>
        private PRIMITIVE[] begin_copy;
        private PRIMITIVE[] target_copy;
        /// <summary>
        /// Precomputed per-element difference consumed by the interpolation helpers; its length is
        /// the longer of Begin and Target.
        /// </summary>
        private PRIMITIVE[] diff;

        /// <summary>
        /// Set after the first GenerateValue so that later calls clone the stored output before
        /// writing into it.
        /// </summary>
        private bool outputCloned = false;

        EasingFunctionType __Function;
        EasingFunction easingFunction;
        /// <summary>
        /// Clamped progress from the previous pass, used to detect newly reached ends and as the
        /// input to the easing function.
        /// </summary>
        double lastProgress = 0;
    }

}
