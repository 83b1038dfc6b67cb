/*
 * Maps a progress percentage through a selectable easing curve onto the range from Begin to Target
 * and publishes the result as the read-only Value. ValidateComponent2 does the work in two groups:
 * group B creates or reconfigures the easing function from the interpolation settings, and group A
 * clamps the progress, raises the begin and target events and computes the output. Serialize and
 * Deserialize must handle the fields in the same order. The easing function instance is not
 * serialized, so the -1 sentinel in __Function makes the next group B validation rebuild it after
 * construction or loading.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel;

namespace Zalrafen.Basics {
    [MetaData, Small]
    public class EasingMorph : VComponent {

		/// <summary>
		/// Group B covers the function type, mode and parameters, and group A covers progress and
		/// range; each inputs' group decides which half of ValidateComponent2 reacts to its
		/// changes.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.A | BGroup.B; } }

		#region Serialization
		/// <summary>
		/// Deserialize reads these back by position, so a field added, removed or moved here must
		/// change at the same point there.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context) {
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Morph);
			serializer.Write(_Begin);
			serializer.Write(_Target);
			serializer.Write(_Value);
			serializer.Write(_Function);
			serializer.Write(_Mode);
			serializer.Write(_Amplitude);
			serializer.Write(_Bounces);
			serializer.Write(_Bounciness);
			serializer.Write(_Oscillations);
			serializer.Write(_Springiness);
			serializer.Write(_Exponent);
			serializer.Write(_Power);
			serializer.Write(_BeginReached);
			serializer.Write(_TargetReached);
		}

		/// <summary>
		/// After the fields are read, __Function is reset so that the unsaved easingFunction is
		/// created again on the next group B validation.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer,	StreamingContext context) {
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Morph = (VSingle)deserializer.ReadObject();
			_Begin = (VSingle)deserializer.ReadObject();
			_Target = (VSingle)deserializer.ReadObject();
			_Value = (VSingle)deserializer.ReadObject();
			_Function = (VInt32)deserializer.ReadObject();
			_Mode = (VInt32)deserializer.ReadObject();
			_Amplitude = (VSingle)deserializer.ReadObject();
			_Bounces = (VInt32)deserializer.ReadObject();
			_Bounciness = (VSingle)deserializer.ReadObject();
			_Oscillations = (VInt32)deserializer.ReadObject();
			_Springiness = (VSingle)deserializer.ReadObject();
			_Exponent = (VSingle)deserializer.ReadObject();
			_Power = (VSingle)deserializer.ReadObject();
			_BeginReached = (VStaticEvent)deserializer.ReadObject();
			_TargetReached = (VStaticEvent)deserializer.ReadObject();
			__Function = (EasingFunctionType)(-1);
		}
		#endregion

		public EasingMorph(VSite site, string name): base(site, name) {
			_Morph = new VSingle(BGroup.A, this, 0F);
			_Begin = new VSingle(BGroup.A, this, 0F);
			_Target = new VSingle(BGroup.A, this, 1F);
			// The output belongs to lowercase group a, which ValidateComponent2 adds to its result
			// when the computed value changes.
			_Value = new VSingle(BGroup.a, this, 0F);
			_Function = new VInt32(BGroup.A|BGroup.B, this, (int)EasingFunctionType.Elastic);
			_Mode = new VInt32(BGroup.A|BGroup.B, this, (int)EasingMode.Out);
			_Amplitude = new VSingle(BGroup.A|BGroup.B, this, 1F);
			_Bounces = new VInt32(BGroup.A|BGroup.B, this, 3);
			_Bounciness = new VSingle(BGroup.A|BGroup.B, this, 2F);
			_Oscillations = new VInt32(BGroup.A|BGroup.B, this, 3);
			_Springiness = new VSingle(BGroup.A|BGroup.B, this, 3F);
			_Exponent = new VSingle(BGroup.A|BGroup.B, this, 2F);
			_Power = new VSingle(BGroup.A|BGroup.B, this, 2F);
			_BeginReached = new VStaticEvent(BGroup.z, this, "BeginReached", "Progress", Zalrafen.Kernel.MetaData.Nodes.EasingMorph_Event_BeginReached_Tooltip, "*");
			_TargetReached =  new VStaticEvent(BGroup.z, this, "TargetReached", "Progress", Zalrafen.Kernel.MetaData.Nodes.EasingMorph_Event_TargetReached_Tooltip, "*");
			// This sentinel is chosen to differ from Function, so the first group B validation
			// creates the easing function.
			__Function = (EasingFunctionType)(-1);
		}

		#region Values
		/// <summary>
		/// Progress (Percent)
		/// </summary>
		[VCategory("Value")]
		[DefaultValue(0f)]
		[VBindable]
		[MinMax(0f, 100f), Percentage]
		[Sort(1, 0)]
		public float Morph {
			// The value is stored as a percentage; ValidateComponent2 divides it by 100 to get the
			// easing input.
			get { return _Morph.Value; }
			set { _Morph.SetValue(value); }
		}

		/// <summary>
		/// Start value (Default 0)
		/// </summary>
		[VCategory("Value")]
		[DefaultValue(0f)]
		[VBindable]
		[Sort(2, 0)]
		public float Begin {
			get { return _Begin.Value; }
			set { _Begin.SetValue(value); }
		}

		/// <summary>
		/// End value (Default 1)
		/// </summary>
		[VCategory("Value")]
		[DefaultValue(1f)]
		[VBindable]
		[Sort(3, 0)]
		public float Target {
			get { return _Target.Value; }
			set { _Target.SetValue(value); }
		}

		/// <summary>
		/// Current value
		/// </summary>
		[VCategory("Value")]
		[VBindable(VBindableSupport.Source)]
		[Sort(4, 0)]
		public float Value {
			// There is no setter because ValidateComponent2 is the only code that writes _Value.
			get { return _Value.Value; }
		}
		#endregion

		#region  Method
		/// <summary>
		/// Interpolation function
		/// </summary>
		[VCategory("Interpolation")]
		[DefaultValue(EasingFunctionType.Elastic)]
		[VBindable]
		public EasingFunctionType Function {
			get { return (EasingFunctionType)_Function.Value; }
			set { _Function.SetValue((int)value); }
		}

		/// <summary>
		/// Interpolation mode
		/// </summary>
		[VCategory("Interpolation")]
		[DefaultValue(EasingMode.Out)]
		[VBindable]
		public EasingMode Mode {
			get { return (EasingMode)_Mode.Value; }
			set { _Mode.SetValue((int)value); }
		}

		/// <summary>
		/// Overshooting amount (if Function = Back)
		/// </summary>
		[VCategory("Parameter")]
		[DefaultValue(1f)]
		[VBindable]
		[MinMax(0f)]
		public float Amplitude {
			get { return _Amplitude.Value; }
			set { _Amplitude.SetValue(value); }
		}

		/// <summary>
		/// Number of bounces (if Function = Bounce)
		/// </summary>
		[VCategory("Parameter")]
		[DefaultValue(3)]
		[VBindable]
		[MinMax(0)]
		public int Bounces {
			get { return _Bounces.Value; }
			set { _Bounces.SetValue(value); }
		}

		/// <summary>
		/// Amplitude of repeated bounces (if Function = Bounce)
		/// </summary>
		[VCategory("Parameter")]
		[DefaultValue(2f)]
		[VBindable]
		[MinMax(0f)]
		public float Bounciness {
			get { return _Bounciness.Value; }
			set { _Bounciness.SetValue(value); }
		}

		/// <summary>
		/// Number of oscillations (if Function = Elastic)
		/// </summary>
		[VCategory("Parameter")]
		[DefaultValue(3)]
		[VBindable]
		[MinMax(0)]
		public int Oscillations {
			get { return _Oscillations.Value; }
			set { _Oscillations.SetValue(value); }
		}

		/// <summary>
		/// Dampening factor (if Function = Elastic)
		/// </summary>
		[VCategory("Parameter")]
		[DefaultValue(3f)]
		[VBindable]
		[MinMax(0f)]
		public float Springiness {
			get { return _Springiness.Value; }
			set { _Springiness.SetValue(value); }
		}

		/// <summary>
		/// Exponent (positive: Accelerating, negative: Decelerating) (if Function = Exponential)
		/// </summary>
		[VCategory("Parameter")]
		[DefaultValue(2f)]
		[VBindable]
		[MinMax(-20f, 20f)]
		public float Exponent {
			get { return _Exponent.Value; }
			set { _Exponent.SetValue(value); }
		}

		/// <summary>
		/// Power (if Function = Power)
		/// </summary>
		[VCategory("Parameter")]
		[DefaultValue(2f)]
		[VBindable]
		[MinMax(0f, 20f)]
		public float Power {
			get { return _Power.Value; }
			set { _Power.SetValue(value); }
		}
		#endregion

		#region Internal
		/// <summary>
		/// Group B runs first, so when both flags arrive together, group A eases with the updated
		/// function and parameters.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
			if (groups.HasFlag(BGroup.B)) {
				// A new instance is created only when the type changes; otherwise the existing one
				// is kept and only its settings are refreshed below.
				if (__Function != Function) {
					__Function = Function;
					easingFunction = EasingFunction.CreateInstance(__Function);
					// Only the parameters that the selected function uses stay visible, and
					// editors are refreshed in design mode so the change appears.
					_Amplitude.Hidden = __Function != EasingFunctionType.Back;
					_Bounces.Hidden = __Function != EasingFunctionType.Bounce;
					_Bounciness.Hidden = __Function != EasingFunctionType.Bounce;
					_Oscillations.Hidden = __Function != EasingFunctionType.Elastic;
					_Springiness.Hidden = __Function != EasingFunctionType.Elastic;
					_Exponent.Hidden = __Function != EasingFunctionType.Exponential;
					_Power.Hidden = __Function != EasingFunctionType.Power;
					if (VRenderer.DesignMode)
						Kernel.Global.GLOBALBRIDGE?.RefreshEditors(this, false);
				}
				// Mode and parameters are pushed on every group B validation, not only after a
				// rebuild, so edits reach the existing instance; a function type with no matching
				// branch receives only Mode.
				easingFunction.Mode = Mode;
				if (easingFunction is EaseBack) {
					((EaseBack)easingFunction).Amplitude = Amplitude;
				} else if (easingFunction is EaseBounce) {
					((EaseBounce)easingFunction).Bounces = Bounces;
					((EaseBounce)easingFunction).Bounciness = Bounciness;
				} else if (easingFunction is EaseElastic) {
					((EaseElastic)easingFunction).Oscillations = Oscillations;
					((EaseElastic)easingFunction).Springiness = Springiness;
				} else if (easingFunction is EaseExponential) {
					((EaseExponential)easingFunction).Exponent = Exponent;
				} else if (easingFunction is EasePower) {
					((EasePower)easingFunction).Power = Power;
				}
			}

			if (groups.HasFlag(BGroup.A)) {
				// For example, a Morph of 150 becomes 1.5 and is clamped to 1, and -20 becomes
				// -0.2 and is clamped to 0.
				var progress = _Morph.Value / 100d;
				if (progress < 0) {
					progress = 0;
				} else if (progress > 1) {
					progress = 1;
				}
				// Events fire only when progress moves onto an endpoint. Going from 0.4 to 1 fires
				// TargetReached once, and staying at 1 does not fire it again. Because
				// lastProgress starts at 0, an initial progress of 0 fires nothing.
				if (lastProgress != 0 && progress == 0) {
					_BeginReached.EnqueueFire(EventArgs.Empty);
				} else if (lastProgress != 1 && progress == 1) {
					_TargetReached.EnqueueFire(EventArgs.Empty);
				}
				lastProgress = progress;
				var begin = _Begin.Value;
				var target = _Target.Value;
				// If group B has not yet created a function, n is 1 and Value equals Target.
				var n = (easingFunction != null) ? (float)easingFunction.Ease(progress) : 1;
				// Linear mapping: with begin 10, target 20 and n 0.5, the result is 15. Group a is
				// added only when SetValue returns true.
				if (_Value.SetValue((target - begin) * n + begin)) {
					groups |= BGroup.a;
				}
			}

			return groups;
		}
		
		/// <summary>
		/// Raised from group A validation through EnqueueFire with empty arguments.
		/// </summary>
		protected VStaticEvent _BeginReached;
		protected VStaticEvent _TargetReached;
		
		private VSingle		_Morph;
		private VSingle		_Begin;
		private VSingle		_Target;
		private VSingle		_Value;
		private VInt32		_Function;
		private VInt32		_Mode;
		private VSingle		_Amplitude;
		private VInt32		_Bounces;
		private VSingle		_Bounciness;
		private VInt32		_Oscillations;
		private VSingle		_Springiness;
		private VSingle		_Exponent;
		private VSingle		_Power;
		/// <summary>
		/// This is the function type that easingFunction was last built for; comparing it with
		/// Function detects a type change.
		/// </summary>
		private EasingFunctionType __Function;
		/// <summary>
		/// This instance is rebuilt rather than serialized; its parameters are copied from the
		/// properties in group B.
		/// </summary>
		private EasingFunction easingFunction;
		/// <summary>
		/// This holds the clamped progress from the previous group A pass and is used to detect
		/// arrival at 0 or 1. It is not serialized, so after loading it starts again at 0.
		/// </summary>
		private double lastProgress = 0;
		#endregion
    }
}
