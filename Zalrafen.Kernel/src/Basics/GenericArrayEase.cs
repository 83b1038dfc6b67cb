/*
 * Eases an array of numbers from its current output toward a target array over a set duration,
 * following a selectable easing curve and mode; arithmetic is done only for float and double
 * elements. ValidateComponent2 is the entry point: when the target or any easing property differs
 * from its cached copy, it rebuilds the easing function, snapshots the current output as start and
 * lets SetupArrays compute a per-element diff (target minus start), with ArrayOptions deciding how
 * unequal lengths are resolved. While a run is active, each validation carrying A or Z calls
 * GenerateValue when Active is set. GenerateValue adds renderer up time to elapsedSum, writes
 * start + diff × eased factor to the output and, once elapsedSum reaches the duration, writes the
 * final values, resets the run and fires Reached. The fields start, diff, target_copy,
 * fillUpStartIndex, isNaNFillUp, elapsedSum and lastTime carry state between these calls, and
 * _value_store mirrors the output array.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel;

#region Created with Code Generator DLL

#pragma warning disable 126
#pragma warning disable 109
#pragma warning disable 219

namespace Zalrafen.Basics {

    [Creator("Zalrafen.Designer.Wizards.ArrayEaseCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer", typeof(float))]
    [MetaData]
    public class GenericArrayEase<PRIMITIVE,VPROPERTY> : VComponent, IValueGenerator
        where PRIMITIVE : unmanaged
        where VPROPERTY : VProperty, new() {
        // Groups

        protected const BGroup BGroup_TARGET = BGroup.A | BGroup.Z;
        protected const BGroup BGroup_PARAMS = BGroup.A | BGroup.Z;

        #region Fields

        /// <summary>
        /// Fired through EnqueueFire when a run reaches its duration in GenerateValue. It is not
        /// fired when Active is false and the target is copied straight to the output.
        /// </summary>
        protected VStaticEvent _Reached;
        /// <summary>
        /// _Value is the eased output, created in group z. Target1 and Target2 are alternative
        /// inputs, and GetTarget picks one of them by UseTarget2.
        /// </summary>
        protected VArray<PRIMITIVE> _Value, _Target1, _Target2;
        /// <summary>
        /// _DefinedLength is set by SetupArrays to the target length, or 0 when there is no target.
        /// _FullLength is set to the length of each output GenerateValue writes, and to the
        /// target_copy length when Active is false.
        /// </summary>
        protected VInt32 _DefinedLength, _FullLength;
        protected VBoolean _UseTarget2;
        /// <summary>
        /// Holds an ArrayDifferencesHandling value as an int. It decides what happens when start
        /// and target lengths differ: Automatic, KeepOldValues or FillUp.
        /// </summary>
        protected VInt32 _ArrayOptions;
        /// <summary>
        /// Its Value is cast to PRIMITIVE and used to pad the output when FillUp is chosen and the
        /// target is shorter than the output. A NaN value makes SetupArrays take separate branches
        /// through isNaNFillUp.
        /// </summary>
        protected VPROPERTY _FillUpValue;
        /// <summary>
        /// When false, ValidateComponent2 skips easing and copies target_copy to the output in the
        /// same validation.
        /// </summary>
        protected VBoolean _Active;

        /// <summary>
        /// The easing parameters below are pushed onto easingFunction only when it has the matching
        /// concrete type. Parameters that don't belong to the current Function are hidden in the
        /// editor.
        /// </summary>
        private VSingle _Duration;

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
        /// Parameter values from the last call to HasNewParamsOrTarget that found a change. The
        /// call in ValidateComponent2 passes none, so there they stay null and only the target
        /// comparison decides.
        /// </summary>
        private float? _p1 = null, _p2 = null;
        private float? _i1 = null;

        /// <summary>
        /// Matches the group that every input property is created with, while the output properties
        /// use z.
        /// </summary>
        protected override BGroup InputGroups {
            get {
                return BGroup.A | BGroup.Z;
            }
        }
        #endregion Fields

        #region State
        /// <summary>
        /// Set when a new run begins in ValidateComponent2 and cleared by ResetInterpolation.
        /// GenerateValue does nothing while it is false.
        /// </summary>
        protected bool interpolating = false;
        protected double elapsed = 0.0;
        /// <summary>
        /// Seconds accumulated in the current run. It is compared with duration both to compute the
        /// easing input and to detect the end of the run.
        /// </summary>
        protected double elapsedSum = 0.0;
        /// <summary>
        /// Renderer up time of the last step, with -1 meaning no step yet. The first step then
        /// seeds elapsedSum with one frame time instead of a time difference.
        /// </summary>
        protected double lastTime = -1;
        /// <summary>
        /// Index in the output where padded fill-up elements begin, or -1 when no padding is in
        /// place. It is serialized so padding can be undone after a reload.
        /// </summary>
        protected int fillUpStartIndex = -1;
        /// <summary>
        /// Nothing in this class clears it after the first GenerateValue step. From the second step
        /// on, steps work on a clone of the stored output instead of writing into the array last
        /// handed to _Value.
        /// </summary>
        protected bool outputCloned = false;
        /// <summary>
        /// Recomputed whenever group A is validated, but only for float or double PRIMITIVE.
        /// SetupArrays also clears it once NaN padding has been removed.
        /// </summary>
        protected bool isNaNFillUp = false;

        #endregion State

        /// <summary>
        /// Output properties go into group z and inputs into A|Z. The defaults are a 1 s duration
        /// with Elastic Out easing and 3 oscillations at springiness 3.
        /// </summary>
        public GenericArrayEase(VSite site, string name) : base(site, name) {
            _Value = new VArray<PRIMITIVE>(BGroup.z, this);
            _DefinedLength = new VInt32(BGroup.z, this, 0);
            _FullLength = new VInt32(BGroup.z, this, 0);
            _Target1 = new VArray<PRIMITIVE>(BGroup.A | BGroup.Z, this);
            _Target2 = new VArray<PRIMITIVE>(BGroup.A | BGroup.Z, this);
            _UseTarget2 = new VBoolean(BGroup.A | BGroup.Z, this, false);
            _ArrayOptions = new VInt32(BGroup.A | BGroup.Z, this, 0);

            // VPROPERTY is only known through its new() constraint, so it cannot take owner and
            // group through a constructor like the other properties; both are set afterwards
            // instead.
            _FillUpValue = new VPROPERTY();
            _FillUpValue.SetOwner(this);
            _FillUpValue.SetBGroup(BGroup.A | BGroup.Z);

            _Active = new VBoolean(BGroup.A | BGroup.Z, this, true);

            _Reached = new VStaticEvent(BGroup.z, this, "Reached", "Target", Kernel.MetaData.Nodes.InterpolatorBase_Event_Reached_Tooltip);
            _Duration = new VSingle(BGroup.A | BGroup.Z, this, 1.0f);
            _Function = new VInt32(BGroup.A | BGroup.Z, this, (int)EasingFunctionType.Elastic);
            _Mode = new VInt32(BGroup.A | BGroup.Z, this, (int)EasingMode.Out);

            _Amplitude = new VSingle(BGroup.A | BGroup.Z, this, 1.0f);
            _Bounces = new VInt32(BGroup.A | BGroup.Z, this, 3);
            _Bounciness = new VSingle(BGroup.A | BGroup.Z, this, 2.0f);
            _Oscillations = new VInt32(BGroup.A | BGroup.Z, this, 3);
            _Springiness = new VSingle(BGroup.A | BGroup.Z, this, 3.0f);
            _Exponent = new VSingle(BGroup.A | BGroup.Z, this, 2.0f);
            _Power = new VSingle(BGroup.A | BGroup.Z, this, 2.0f);

            // The default Elastic never equals this cast value, so the first validation sees a
            // function change and creates easingFunction. The code that sets Mode on
            // easingFunction needs that instance to exist.
            __Function = (EasingFunctionType)(-1);
        }

        /// <summary>
        /// Writes the version tag, then every property, then the two fill-up state fields. The
        /// order must match Deserialize item for item. The rest of the run state, such as start and
        /// diff, is not written and is rebuilt when validation starts a new run.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1, Zalrafen.Kernel.IO.Zalrafen6.V6_01, "Array Ease");

            serializer.Write(_Value);
            serializer.Write(_DefinedLength);
            serializer.Write(_FullLength);
            serializer.Write(_Target1);
            serializer.Write(_Target2);
            serializer.Write(_UseTarget2);
            serializer.Write(_Active);
            serializer.Write(_Reached);
            serializer.Write(_ArrayOptions);
            serializer.Write(_FillUpValue);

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

            serializer.Write(fillUpStartIndex);
            serializer.Write(isNaNFillUp);
        }
        /// <summary>
        /// Reads the items back in the same order that Serialize wrote them. Resetting __Function
        /// forces the next validation to recreate the easing function and start a run. Resetting
        /// lastTime makes that run reseed its time base.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Value = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _DefinedLength = (VInt32)deserializer.ReadObject();
            _FullLength = (VInt32)deserializer.ReadObject();
            _Target1 = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _Target2 = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _UseTarget2 = (VBoolean)deserializer.ReadObject();
            _Active = (VBoolean)deserializer.ReadObject();
            _Reached = (VStaticEvent)deserializer.ReadObject();
            _ArrayOptions = (VInt32)deserializer.ReadObject();
            _FillUpValue = (VPROPERTY)deserializer.ReadObject();

            _Duration = (VSingle)deserializer.ReadObject();
            _Function = (VInt32)deserializer.ReadObject();
            _Mode = (VInt32)deserializer.ReadObject();
            _Amplitude = (VSingle)deserializer.ReadObject();
            _Bounces = (VInt32)deserializer.ReadObject();
            _Bounciness = (VSingle)deserializer.ReadObject();
            _Oscillations = (VInt32)deserializer.ReadObject();
            _Springiness = (VSingle)deserializer.ReadObject();
            _Exponent = (VSingle)deserializer.ReadObject();
            _Power = (VSingle)deserializer.ReadObject();

            fillUpStartIndex = deserializer.ReadInt32();
            isNaNFillUp = deserializer.ReadBoolean();

            __Function = (EasingFunctionType)(-1);
            lastTime = -1;
        }

        /// <summary>
        /// Mirrors the array last given to _Value, so GetOutputValue can hand it out or clone it.
        /// Deserialize replaces _Value without touching this cache, which is why OnDeserialization
        /// copies the loaded value into it.
        /// </summary>
        private PRIMITIVE[] _value_store = null;
        protected override void OnDeserialization(object sender) {
            base.OnDeserialization(sender);
            _value_store = _Value.Value;
        }

        #region External Properties

        #region In Value
        /// <summary>
        /// The eased result, read from the output property.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public PRIMITIVE[] Value {
            get { return _Value.Value; }
        }

        /// <summary>
        /// Length of the target that the current run eases toward, including padding added by
        /// FillUp. It is 0 when there is no target.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public int DefinedLength {
            get { return _DefinedLength.Value; }
        }

        /// <summary>
        /// Length of the last array written to the output.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Value")]
        public int FullLength {
            get { return _FullLength.Value; }
        }
        #endregion In Value

        #region In Target
        /// <summary>
        /// Changing a target array does not affect a running interpolation until the next A
        /// validation. HasNewParamsOrTarget then detects the change and clones the new target.
        /// </summary>
        [VCategory("Target")]
        [DefaultValue(null)]
        [VBindable]
        [Sort(1)]
        public PRIMITIVE[] Target1 {
            get { return this._Target1.Value; }
            set { this._Target1.SetValue(value); }
        }
        [VCategory("Target")]
        [DefaultValue(null)]
        [VBindable]
        [Sort(2)]
        public PRIMITIVE[] Target2 {
            get { return this._Target2.Value; }
            set { this._Target2.SetValue(value); }
        }
        /// <summary>
        /// Switching this restarts easing only if the newly selected target differs element by
        /// element from target_copy.
        /// </summary>
        [VCategory("Target")]
        [DefaultValue(false)]
        [Sort(3)]
        public bool UseTarget2 {
            get { return this._UseTarget2.Value; }
            set { this._UseTarget2.SetValue(value); }
        }

        /// <summary>
        /// Stored as an int in _ArrayOptions and cast back on every read.
        /// </summary>
        [VCategory("Target")]
        [DefaultValue(ArrayDifferencesHandling.Automatic)]
        [Sort(3)]
        public ArrayDifferencesHandling ArrayOptions {
            get { return (ArrayDifferencesHandling)this._ArrayOptions.Value; }
            set { this._ArrayOptions.SetValue((int)value); }
        }

        /// <summary>
        /// The setter goes through ISetValue&lt;PRIMITIVE&gt; because VPROPERTY itself exposes no
        /// typed setter here.
        /// </summary>
        [VCategory("Interpolation")]
        [DefaultValue(0)]
        [VBindable]
        [Sort(2)]
        public PRIMITIVE FillUpValue {
            get { return (PRIMITIVE)this._FillUpValue.Value; }
            set { ((ISetValue<PRIMITIVE>)this._FillUpValue).SetValue(value); }
        }
        #endregion In Target

        #region Properties
        [VCategory("Interpolation")]
        [DefaultValue(true)]
        public bool Active {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }

        /// <summary>
        /// With 0 and Automatic handling, GenerateValue jumps straight to the target. With 0 and
        /// another handling, the factor is fixed at 1.
        /// </summary>
        [VCategory("Interpolation")]
        [DefaultValue(1f)]
        [VBindable]
        [MinMax(0f)]
        [Unit("s")]
        public float Duration {
            get { return this._Duration.Value; }
            set { this._Duration.SetValue(value); }
        }

        /// <summary>
        /// A new value makes ValidateComponent2 create a fresh easing function and toggle which
        /// parameter properties are hidden.
        /// </summary>
        [VCategory("Interpolation")]
        [DefaultValue(EasingFunctionType.Elastic)]
        [VBindable]
        public EasingFunctionType Function {
            get { return (EasingFunctionType)this._Function.Value; }
            set { this._Function.SetValue((int)value); }
        }

        [VCategory("Interpolation")]
        [DefaultValue(EasingMode.Out)]
        [VBindable]
        public EasingMode Mode {
            get { return (EasingMode)this._Mode.Value; }
            set { this._Mode.SetValue((int)value); }
        }

        /// <summary>
        /// Used only by EaseBack. Bounces and Bounciness go to EaseBounce, Oscillations and
        /// Springiness to EaseElastic, Exponent to EaseExponential and Power to EasePower.
        /// </summary>
        [VCategory("Parameter")]
        [DefaultValue(1f)]
        [VBindable]
        [MinMax(0f)]
        public float Amplitude {
            get { return this._Amplitude.Value; }
            set { this._Amplitude.SetValue(value); }
        }

        [VCategory("Parameter")]
        [DefaultValue(3)]
        [VBindable]
        [MinMax(0)]
        public int Bounces {
            get { return this._Bounces.Value; }
            set { this._Bounces.SetValue(value); }
        }

        [VCategory("Parameter")]
        [DefaultValue(2f)]
        [VBindable]
        [MinMax(0f)]
        public float Bounciness {
            get { return this._Bounciness.Value; }
            set { this._Bounciness.SetValue(value); }
        }

        [VCategory("Parameter")]
        [DefaultValue(3)]
        [VBindable]
        [MinMax(0)]
        public int Oscillations {
            get { return this._Oscillations.Value; }
            set { this._Oscillations.SetValue(value); }
        }

        [VCategory("Parameter")]
        [DefaultValue(3f)]
        [VBindable]
        [MinMax(0f)]
        public float Springiness {
            get { return this._Springiness.Value; }
            set { this._Springiness.SetValue(value); }
        }

        [VCategory("Parameter")]
        [DefaultValue(2f)]
        [VBindable]
        [MinMax(-20f, 20f)]
        public float Exponent {
            get { return this._Exponent.Value; }
            set { this._Exponent.SetValue(value); }
        }

        [VCategory("Parameter")]
        [DefaultValue(2f)]
        [VBindable]
        [MinMax(0f, 20f)]
        public float Power {
            get { return this._Power.Value; }
            set { this._Power.SetValue(value); }
        }
        #endregion Properties
        #endregion External Properties
        #region External Methods


        #endregion External Methods
        #region Custom Methods

        /// <summary>
        /// Returns true only when group A is being validated and either the parameters or the
        /// selected target differ from the cached ones. The comparison is element by element, so a
        /// new array holding the same values, such as {1,2} replacing {1,2}, does not restart the
        /// run.
        /// </summary>
        protected bool HasNewParamsOrTarget(BGroup groups, float? p1 = null, float? p2 = null, int? i1 = null) {

            if ((groups & BGroup.A) != 0) {
                var target = GetTarget();
                if (!(_p1 == p1 && _p2 == p2 && _i1 == i1 && IsArrayEqual(target_copy, target))) {
                    // Set new target and parameters for calculations
                    target_copy = target?.Clone() as PRIMITIVE[];  // Target copy for calculations
                    _p1 = p1;
                    _p2 = p2;
                    _i1 = i1;
                    return true;
                }
            }
            return false;
        }

        private PRIMITIVE[] GetTarget() {
            if (!UseTarget2) {
                return Target1;
            } else {
                return Target2;
            }
        }

        /// <summary>
        /// Updates the cache before the property so that GetOutputValue always sees the newest
        /// array. The result is whatever SetValue returns, and callers OR z into groups when it is
        /// true.
        /// </summary>
        protected bool SetOutputValue(PRIMITIVE[] value) {
            _value_store = value;
            return _Value.SetValue(value);
        }

        /// <summary>
        /// Cloning lets a caller modify the array without writing into the one currently held by
        /// _Value. A null store stays null either way.
        /// </summary>
        protected PRIMITIVE[] GetOutputValue(bool cloned = false) {
            if (cloned)
                return (_value_store == null) ? null : (_value_store.Clone() as PRIMITIVE[]);
            else
                return _value_store;
        }

        /// <summary>
        /// Ends the current run. Setting lastTime to -1 makes the next run reseed its clock.
        /// Dropping diff means GenerateValue computes nothing until SetupArrays builds a new one.
        /// </summary>
        protected void ResetInterpolation() {
            this.interpolating = false;
            this.lastTime = -1;
            this.elapsed = 0;
            this.elapsedSum = 0;

            diff = null;
        }
        #endregion Custom Methods
        #region Validation

        /// <summary>
        /// Values applied at the last restart. ValidateComponent2 compares them with the live
        /// properties to detect a change.
        /// </summary>
        float __Duration;
        EasingFunctionType __Function;
        EasingMode __Mode;
        float __Amplitude;
        int __Bounces;
        float __Bounciness;
        int __Oscillations;
        float __Springiness;
        float __Exponent;
        float __Power;

        /// <summary>
        /// The run state built at each restart. start is a cloned snapshot of the output, diff
        /// holds target minus start per element, and target_copy is the cloned target that the run
        /// ends on.
        /// </summary>
        double duration;
        EasingFunction easingFunction;
        PRIMITIVE[] start;
        PRIMITIVE[] diff;
        PRIMITIVE[] target_copy;

        /// <summary>
        /// Starts a new run when the target or any easing property changed, then advances or
        /// finishes it. The updated groups are returned with z added whenever an output property
        /// changed.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {

            if (HasNewParamsOrTarget(groups) ||
                __Duration != Duration ||
                __Function != Function || __Mode != Mode ||
                __Amplitude != Amplitude || __Bounces != Bounces || __Bounciness != Bounciness ||
                __Oscillations != Oscillations || __Springiness != Springiness ||
                __Exponent != Exponent || __Power != Power) {


                // type has changed
                if (__Function != Function) {

                    __Function = Function;

                    // A fresh instance is created for each function change. Its mode and
                    // parameters are applied below, after every cached value has been updated.
                    easingFunction = EasingFunction.CreateInstance(__Function);

                    // Each parameter is shown only for the one easing type that reads it.
                    _Amplitude.Hidden = !(__Function == EasingFunctionType.Back);
                    _Bounces.Hidden = !(__Function == EasingFunctionType.Bounce);
                    _Bounciness.Hidden = !(__Function == EasingFunctionType.Bounce);
                    _Oscillations.Hidden = !(__Function == EasingFunctionType.Elastic);
                    _Springiness.Hidden = !(__Function == EasingFunctionType.Elastic);
                    _Exponent.Hidden = !(__Function == EasingFunctionType.Exponential);
                    _Power.Hidden = !(__Function == EasingFunctionType.Power);

                    // Refresh 
                    if (VRenderer.DesignMode) {
                        // Makes open editors pick up the Hidden changes while designing.
                        Global.GLOBALBRIDGE?.RefreshEditors(this);
                    }

                }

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

                // Mode is applied to every type. Only the parameters that match the concrete
                // easing class are set, and the others stay as they were.
                easingFunction.Mode = __Mode;
                if (easingFunction is EaseBack) {
                    EaseBack backEaseingFunction = (EaseBack)easingFunction;
                    backEaseingFunction.Amplitude = __Amplitude;
                } else if (easingFunction is EaseBounce) {
                    EaseBounce bounceBackEaseingFunction = (EaseBounce)easingFunction;
                    bounceBackEaseingFunction.Bounces = __Bounces;
                    bounceBackEaseingFunction.Bounciness = __Bounciness;
                } else if (easingFunction is EaseElastic) {
                    EaseElastic elasticBackEaseingFunction = (EaseElastic)easingFunction;
                    elasticBackEaseingFunction.Oscillations = __Oscillations;
                    elasticBackEaseingFunction.Springiness = __Springiness;
                } else if (easingFunction is EaseExponential) {
                    EaseExponential exponentialBackEaseingFunction = (EaseExponential)easingFunction;
                    exponentialBackEaseingFunction.Exponent = __Exponent;
                } else if (easingFunction is EasePower) {
                    EasePower powerBackEaseingFunction = (EasePower)easingFunction;
                    powerBackEaseingFunction.Power = __Power;
                }

                duration = (double)this._Duration.Value;
                // A clone, so later steps that write into the output never alter the values the
                // run started from.
                start = GetOutputValue(true);

                // May replace target_copy, rewrite start or the stored output for fill-up, replace
                // diff and set the length properties.
                SetupArrays(target_copy, start, ref groups);

                // A missing output counts as all zeros. For example, with target {4,6} and no
                // output, diff is {4,6} and start becomes {0,0}, so a factor of 0.5 gives {2,3}.
                if (start == null && diff != null) {
                    start = new PRIMITIVE[diff.Length];
                }

                // Set even when Active is false, so that the block below copies the target and
                // ends the run at once.
                interpolating = true;
                elapsedSum = 0;
            }

            // Check for NaN 
            if ((groups & BGroup.A) != 0) {
                // Only float and double can hold NaN. For other types the flag keeps its previous
                // value.
                if (typeof(PRIMITIVE) == typeof(float)) {
                    isNaNFillUp = float.IsNaN((float)_FillUpValue.Value);
                } else if (typeof(PRIMITIVE) == typeof(double)) {
                    isNaNFillUp = double.IsNaN((double)_FillUpValue.Value);
                }
            }

            // Nothing is written unless a run is in progress.
            if ((groups & (BGroup.A | BGroup.Z)) != 0 && this.interpolating) {
                if (this._Active.Value) {
                    GenerateValue(renderer, ref groups);
                } else {
                    // No generation, just copy the target to the output.
                    if (SetOutputValue(this.target_copy)) {
                        groups |= BGroup.z;
                    }
                    // This path ends the run without firing Reached.
                    ResetInterpolation();
                }
            }

            return groups;
        }

        /// <summary>
        /// Advances the current run by the renderer time since the last step and writes the eased
        /// output. While the cluster clock is paused, it only moves lastTime forward.
        /// </summary>
        internal void GenerateValue(VRenderer renderer, ref BGroup groups) {

            // Following the up time during a pause keeps the paused span out of elapsedSum when
            // the clock resumes.
            if (this.interpolating && renderer.ClusterClock.TimerIsPaused && this.lastTime != -1) {
                this.lastTime = VRenderer.RendererUpTime;
            }
            if (this.interpolating && !renderer.ClusterClock.TimerIsPaused) {
                var outputValue = GetOutputValue(outputCloned);
                outputCloned = true;
                var rendererUpTime = VRenderer.RendererUpTime;
                ArrayDifferencesHandling currentHandling = (ArrayDifferencesHandling)this._ArrayOptions.Value;

                // The first step counts one full frame. For example, a frame time of 1/60 s with a
                // 1 s duration eases from about 0.0167 rather than from 0.
                if (this.lastTime == -1) {
                    this.elapsedSum = renderer.ClusterClock.TimePerFrame;
                    this.lastTime = rendererUpTime;
                } else {
                    elapsedSum += rendererUpTime - this.lastTime;
                    this.lastTime = rendererUpTime;
                }

                int minLen = 0;
                int maxLen = 0;

                // A zero duration under Automatic handling skips easing and takes the target as it
                // is, or null when there is none.
                if (duration == 0.0f && currentHandling == ArrayDifferencesHandling.Automatic) {
                    if (target_copy != null)
                        outputValue = target_copy.Clone() as PRIMITIVE[];
                    else
                        outputValue = null;
                } else if (diff != null) {
                    // A new output array is allocated when there is none, when Automatic handling
                    // finds a length different from diff, or when another handling finds it
                    // shorter than diff. A longer output kept under KeepOldValues or FillUp leaves
                    // its extra elements untouched.
                    if (outputValue == null || (currentHandling == ArrayDifferencesHandling.Automatic && outputValue.Length != diff.Length) || (currentHandling != ArrayDifferencesHandling.Automatic && outputValue.Length < diff.Length)) {
                        outputValue = new PRIMITIVE[diff.Length];
                    }

                    double factor = 1.0;
                    if (duration > 0) {
                        // elapsedSum can overshoot duration on the last step and is passed to Ease
                        // unclamped. For example, 1.02 s of a 1 s run gives Ease(1.02), and the
                        // completion block below then overwrites the result.
                        factor = easingFunction.Ease(elapsedSum / duration);
                    }

                    minLen = Math.Min(diff.Length, start.Length);
                    maxLen = Math.Max(diff.Length, start.Length);

                    // Under KeepOldValues or FillUp with a shorter target, only the diff length is
                    // eased, and the rest of the output keeps its values.
                    if (currentHandling != ArrayDifferencesHandling.Automatic && diff.Length < start.Length) {
                        maxLen = diff.Length;
                        minLen = maxLen;
                    }

                    // output[i] = diff[i] × factor + start[i] for the elements present in both
                    // arrays.
                    InterpolateFull(diff, start, outputValue, factor, minLen, typeof(PRIMITIVE));

                    if (maxLen != minLen) {
                        // Elements between minLen and maxLen exist in only one of diff and start,
                        // and get diff × factor.
                        InterpolateSimple(diff, outputValue, factor, minLen, maxLen, typeof(PRIMITIVE));
                    }
                }

                // The small tolerance ends the run when accumulated rounding leaves elapsedSum a
                // hair below duration.
                if (elapsedSum >= duration || Math.Abs(elapsedSum - duration) < 0.000001) {

                    // Automatic handling ends on an exact copy of the target, or on zeros of
                    // length maxLen when there is no target.
                    if (currentHandling == ArrayDifferencesHandling.Automatic) {
                        if (target_copy != null)
                            outputValue = target_copy.Clone() as PRIMITIVE[];
                        else
                            outputValue = new PRIMITIVE[maxLen];
                    } else if (target_copy != null) {
                        // Other handlings take the whole target when the lengths differ. Otherwise
                        // they copy only the target's elements over the head of the output. For
                        // example, KeepOldValues with start {1,2,3} and target {5} ends on
                        // {5,2,3}.
                        if (maxLen != minLen) {
                            outputValue = target_copy.Clone() as PRIMITIVE[];
                        } else {
                            Array.Copy(target_copy, outputValue, minLen);
                        }
                    }

                    ResetInterpolation();
                    // EnqueueFire queues the event instead of raising it inside validation.
                    this._Reached.EnqueueFire(EventArgs.Empty);
                }

                // Both outputs OR z into groups when their SetValue returns true.
                if (this._FullLength.SetValue((outputValue != null) ? outputValue.Length : 0)) {
                    groups |= BGroup.z;
                }

                if (SetOutputValue(outputValue)) {
                    groups |= BGroup.z;
                }
            }
        }

        /// <summary>
        /// Builds diff = target − start for the current handling and sets DefinedLength. For FillUp
        /// and NaN padding it may also rewrite target_copy, targetArr, startArr or the stored
        /// output in place, so ValidateComponent2 must call it after start is cloned.
        /// </summary>
        private void SetupArrays(PRIMITIVE[] targetArr, PRIMITIVE[] startArr, ref BGroup groups) {
            var currentHandling = (ArrayDifferencesHandling)this._ArrayOptions.Value;

            // With Active off there is no easing, so target_copy is shaped into the final output
            // instead. KeepOldValues with start {1,2,3} and target {9} gives {9,2,3}. FillUp with
            // fill value 0 gives {9,0,0} and sets fillUpStartIndex to 1.
            if (!_Active.Value) {

                if (currentHandling != ArrayDifferencesHandling.Automatic) {
                    if (currentHandling == ArrayDifferencesHandling.KeepOldValues && targetArr != null && startArr != null && targetArr.Length < startArr.Length) {
                        //copy old values at the end!
                        for (int i = 0; i < targetArr.Length; ++i) {
                            startArr.SetValue(targetArr.GetValue(i), i);
                        }
                        target_copy = startArr as PRIMITIVE[];
                    } else if (currentHandling == ArrayDifferencesHandling.KeepOldValues && target_copy == null) {
                        target_copy = startArr as PRIMITIVE[];
                    } else if (currentHandling == ArrayDifferencesHandling.FillUp && startArr != null && (targetArr == null || (targetArr != null && targetArr.Length < startArr.Length))) {
                        //set fillUp value at the end
                        int targetLength = targetArr != null ? targetArr.Length : 0;
                        for (int i = 0; i < targetLength; ++i) {
                            startArr.SetValue(targetArr.GetValue(i), i);
                        }
                        var fillUpValue = _FillUpValue.Value;
                        for (int i = targetLength; i < startArr.Length; ++i) {
                            startArr.SetValue(fillUpValue, i);
                        }
                        fillUpStartIndex = targetLength;
                        target_copy = startArr as PRIMITIVE[];
                    }
                }

                // Both lengths are the length of the array that ValidateComponent2 is about to
                // copy to the output.
                var definedLength = target_copy != null ? target_copy.Length : 0;
                var fullLength = target_copy != null ? target_copy.Length : 0;

                if (this._DefinedLength.SetValue(definedLength)) {
                    groups |= BGroup.z;
                }
                if (this._FullLength.SetValue(fullLength)) {
                    groups |= BGroup.z;
                }
                diff = null;
                return;
            }

            // For a fill value that is not NaN, a missing target becomes an empty one. The
            // both-present branch then pads the target to the start length with the fill value,
            // and the output eases toward it.
            if (targetArr == null && currentHandling == ArrayDifferencesHandling.FillUp && !isNaNFillUp) {
                // Simulate an empty target array (so the array will be filled up with the fill-up value).
                targetArr = new PRIMITIVE[0];
            }

            // With neither array there is nothing to ease. An empty diff makes GenerateValue write
            // an empty output, and FullLength is left for GenerateValue to update.
            if (targetArr == null && startArr == null) {
                if (diff == null || diff.Length != 0) {
                    diff = new PRIMITIVE[0];
                }
                if (_DefinedLength.SetValue(0)) {
                    groups |= BGroup.z;
                }
                return;
            }

            if (targetArr == null && startArr != null) {

                // With diff null, GenerateValue computes nothing and the output keeps its values
                // until the run ends.
                if (currentHandling == ArrayDifferencesHandling.KeepOldValues) {
                    if (this._DefinedLength.SetValue(0)) {
                        groups |= BGroup.z;
                    }
                    diff = null;
                    return;
                }

                // Only a NaN fill value reaches this point, since other fill values were turned
                // into an empty target above. The output is replaced at once by an array of the
                // start length holding the fill value.
                if (currentHandling == ArrayDifferencesHandling.FillUp) {
                    // set current array value to fillup values   
                    PRIMITIVE fillUpValue = (PRIMITIVE)_FillUpValue.Value;
                    PRIMITIVE[] fillUpArray = new PRIMITIVE[startArr.Length];
                    fillUpStartIndex = 0;
                    for (int k = 0; k < startArr.Length; k++) {
                        fillUpArray[k] = fillUpValue;
                    }
                    SetOutputValue(fillUpArray);
                    groups |= BGroup.z;

                    if (this._DefinedLength.SetValue(0)) {
                        groups |= BGroup.z;
                    }
                    diff = null;
                    return;
                }

                // Automatic handling eases a target-less output toward zero. For example, start
                // {2,4} gives diff {-2,-4}, so a factor of 1 yields {0,0}.
                if (diff == null || diff.Length != startArr.Length) {
                    diff = new PRIMITIVE[startArr.Length];
                }

                var len = startArr.Length;
                if (this._DefinedLength.SetValue(0)) {
                    groups |= BGroup.z;
                }
                Negative(startArr, diff, 0, len, typeof(PRIMITIVE));

            } else if (startArr == null && targetArr != null) {

                //just copy values
                if (diff == null || diff.Length != targetArr.Length) {
                    // With no start the diff is the target itself, since ValidateComponent2 then
                    // substitutes a zero start.
                    diff = new PRIMITIVE[targetArr.Length];
                }
                Array.Copy(targetArr, diff, targetArr.Length);
                if (this._DefinedLength.SetValue(targetArr.Length)) {
                    groups |= BGroup.z;
                }

            } else {

                // calcLen is the overlap where both arrays have values, and maxLen is how far diff
                // reaches.
                int maxLen = Math.Max(targetArr.Length, startArr.Length);
                int calcLen = Math.Min(targetArr.Length, startArr.Length);

                // KeepOldValues and FillUp ease only the target's own length when the target is
                // shorter.
                if (currentHandling != ArrayDifferencesHandling.Automatic && targetArr.Length < startArr.Length) {
                    maxLen = targetArr.Length;
                    calcLen = maxLen;
                }

                if (currentHandling == ArrayDifferencesHandling.FillUp) {
                    // Not cloned: the writes below go into the stored output array itself.
                    var currentStatusValue = GetOutputValue();
                    var fillUpValue = (PRIMITIVE)this._FillUpValue.Value;

                    if (targetArr.Length < startArr.Length) {
                        if (isNaNFillUp) {
                            // Fill up with NaN
                            if (fillUpStartIndex < 0 || fillUpStartIndex > targetArr.Length) {
                                for (int i = maxLen; i < currentStatusValue.Length; ++i) {
                                    currentStatusValue[i] = fillUpValue;
                                }
                                fillUpStartIndex = maxLen;
                            } else if (fillUpStartIndex < targetArr.Length) {
                                for (int i = fillUpStartIndex; i < maxLen; ++i) {
                                    // set output value to zero, so there will be no effects
                                    currentStatusValue[i] = default;
                                    // set start-value to zero,so there will be no effects after change to other FillUpOption
                                    startArr[i] = default;
                                }
                                fillUpStartIndex = maxLen;
                            }
                        } else {
                            // Fill up with value
                            if (fillUpStartIndex < 0 || fillUpStartIndex > targetArr.Length) {
                                // The padded target takes the previous fill-up index as its length
                                // when one is set, and the start length otherwise. For example,
                                // start {1,2,3,4}, target {7,8}, index -1 and fill value 0 give
                                // {7,8,0,0}, an index of 2, and calcLen = maxLen = 4.
                                var newTargetArr = new PRIMITIVE[(fillUpStartIndex >= 0) ? fillUpStartIndex : startArr.Length];
                                Array.Copy(targetArr, newTargetArr, targetArr.Length);

                                for (int k = targetArr.Length; k < newTargetArr.Length; k++) {
                                    newTargetArr[k] = fillUpValue;
                                }

                                targetArr = newTargetArr;
                                target_copy = newTargetArr;
                                fillUpStartIndex = maxLen;
                                maxLen = targetArr.Length;
                                calcLen = maxLen;
                            }
                        }
                    } else if (fillUpStartIndex >= 0) {
                        if (isNaNFillUp) {
                            // Fill up with NaN
                            int fillUpMaxBorder = Math.Min(currentStatusValue.Length, maxLen);
                            for (int i = fillUpStartIndex; i < fillUpMaxBorder; i++) {
                                // set output value to zero, so there will be no effects
                                currentStatusValue[i] = default;
                                // set start-value to zero, so there will be no effects after change to other FillUpOption
                                startArr[i] = default;
                            }
                        }
                        isNaNFillUp = false;
                        fillUpStartIndex = -1;
                    }
                } else if (fillUpStartIndex >= 0 && isNaNFillUp) {
                    var currentStatusValue = GetOutputValue();
                    // Fill up with NaN
                    for (int i = fillUpStartIndex; i < startArr.Length; i++) {
                        // set output value to zero, so there will be no effects
                        currentStatusValue[i] = default;
                        // set start-value to zero, so there will be no effects after change to other FillUpOption
                        startArr[i] = default;
                    }
                    fillUpStartIndex = -1;
                    isNaNFillUp = false;
                }

                // The existing diff array is reused when its length already fits.
                if (diff == null || diff.Length != maxLen) {
                    diff = new PRIMITIVE[maxLen];
                }

                CalcDiff(targetArr, startArr, diff, calcLen, typeof(PRIMITIVE));


                // Tail elements exist only in the longer array. A shorter target, which reaches
                // here only under Automatic, gets a tail of −start. A longer target gets its own
                // values, since start counts as zero there.
                if ((currentHandling == ArrayDifferencesHandling.Automatic) ||
                   (currentHandling != ArrayDifferencesHandling.Automatic && targetArr.Length > startArr.Length)) {
                    if (targetArr.Length < startArr.Length) {
                        Negative(startArr, diff, calcLen, maxLen, typeof(PRIMITIVE));
                    } else if (targetArr.Length > startArr.Length) {
                        for (int i = calcLen; i < maxLen; i++) {
                            diff.SetValue(targetArr.GetValue(i), i);
                        }
                    }
                }

                // Set to the final targetArr, which includes any padding added above.
                if (this._DefinedLength.SetValue(targetArr.Length)) {
                    groups |= BGroup.z;
                }
            }
        }

        /// <summary>
        /// Compares element by element through boxed Equals. Because float and double Equals treat
        /// NaN as equal to NaN, a target holding NaN still matches its copy and does not restart
        /// the run on every validation.
        /// </summary>
        internal static bool IsArrayEqual(PRIMITIVE[] arr1, PRIMITIVE[] arr2) {
            if (arr1 == null && arr2 == null) return true;
            if (arr1 != null && arr2 == null) return false;
            if (arr1 == null && arr2 != null) return false;
            if (arr1.Length != arr2.Length) return false;

            int len = arr1.Length;
            for (int i = 0; i < len; ++i) {
                if (!arr1.GetValue(i).Equals(arr2.GetValue(i))) {
                    return false;
                }
            }

            return true;
        }

        #region Calculation methods
        /// <summary>
        /// Writes result[i] = array1[i] − array2[i] for the first len elements, and writes nothing
        /// for other element types. The pointers have no bounds check, so len must not exceed the
        /// length of any of the three arrays.
        /// </summary>
        internal unsafe static void CalcDiff(PRIMITIVE[] array1, PRIMITIVE[] array2, PRIMITIVE[] result, int len, Type arrayType) {
            fixed (PRIMITIVE* arr1 = array1, arr2 = array2, res = result) {
                if (arrayType == typeof(float)) {
                    float* ptr1 = (float*)arr1;
                    float* ptr2 = (float*)arr2;
                    float* result0 = (float*)res;
                    for (int i = 0; i < len; i++) {
                        *result0 = *ptr1 - *ptr2;
                        ptr1++;
                        ptr2++;
                        result0++;
                    }
                } else if (arrayType == typeof(double)) {
                    double* ptr1 = (double*)arr1;
                    double* ptr2 = (double*)arr2;
                    double* result0 = (double*)res;
                    for (int i = 0; i < len; i++) {
                        *result0 = *ptr1 - *ptr2;
                        ptr1++;
                        ptr2++;
                        result0++;
                    }
                }
            }
        }


        /// <summary>
        /// Writes result[i] = array1[i] × factor + array2[i] for the first len elements, with
        /// array1 holding diff and array2 holding start. As with CalcDiff, the caller guarantees
        /// that len fits all three arrays.
        /// </summary>
        internal unsafe static void InterpolateFull(PRIMITIVE[] array1, PRIMITIVE[] array2, PRIMITIVE[] result, double factor, int len, Type arrayType) {
            fixed (PRIMITIVE* arr1 = array1, arr2 = array2, res = result) {
                if (arrayType == typeof(float)) {
                    // The float path rounds the factor to float once, before the loop.
                    float fallOff = (float)factor;
                    float* ptr1 = (float*)arr1;
                    float* ptr2 = (float*)arr2;
                    float* result0 = (float*)res;
                    for (int i = 0; i < len; i++) {
                        *result0 = ((*ptr1) * fallOff) + *ptr2;  // diffValue * factor + start value
                        ptr1++;
                        ptr2++;
                        result0++;
                    }
                } else if (arrayType == typeof(double)) {
                    double* ptr1 = (double*)arr1;
                    double* ptr2 = (double*)arr2;
                    double* result0 = (double*)res;
                    for (int i = 0; i < len; i++) {
                        *result0 = ((*ptr1) * factor) + *ptr2;  // diffValue * factor + start value
                        ptr1++;
                        ptr2++;
                        result0++;
                    }
                }
            }
        }

        /// <summary>
        /// Computes result[i] = diff[i] * factor for the elements from..to-1, whose start value
        /// counts as zero (a target longer than the start). Only float and double are written.
        /// </summary>
        internal unsafe static void InterpolateSimple(PRIMITIVE[] diff, PRIMITIVE[] result, double factor, int from, int to, Type arrayType) {
            // Indexing through the pinned pointers has no bounds check, so to must not exceed the
            // length of diff or result.
            fixed (PRIMITIVE* d = diff, res = result) {
                if (arrayType == typeof(float)) {
                    for (int i = from; i < to; i++)
                        ((float*)res)[i] = ((float*)d)[i] * (float)factor;
                } else if (arrayType == typeof(double)) {
                    for (int i = from; i < to; i++)
                        ((double*)res)[i] = ((double*)d)[i] * factor;
                }
            }
        }

        /// <summary>
        /// Writes result[i] = -array[i] for the elements from..to-1: the difference to a missing
        /// target, which counts as zero. Only float and double are written.
        /// </summary>
        internal unsafe static void Negative(PRIMITIVE[] array, PRIMITIVE[] result, int from, int to, Type arrayType) {
            // Also unchecked, so to must fit both array and result.
            fixed (PRIMITIVE* arr = array, res = result) {
                if (arrayType == typeof(float)) {
                    for (int i = from; i < to; i++)
                        ((float*)res)[i] = -((float*)arr)[i];
                } else if (arrayType == typeof(double)) {
                    for (int i = from; i < to; i++)
                        ((double*)res)[i] = -((double*)arr)[i];
                }
            }
        }

        #endregion Calculation methods

        #endregion Validation
    }
}

#endregion
