/*
 * Moves Value toward Target with a damped spring step that runs once per validation pass rather
 * than per elapsed time. Input passes latch the scaled period, the damping divisor and the target,
 * and they start swinging when the value differs from the target. While swinging, Input or Frame
 * passes call GenerateValue, which adds a velocity pulled toward the target and divided by the
 * damping factor. The motion ends once velocity, pull and remaining distance are all tiny, and
 * Reached is then queued. When Active is off the motion ends immediately without Reached.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	[Serializable()]
	[VToolBoxItem("Oscillator", "Osci", "Icons.Oscillator.png", "Zalrafen.Nodes.Design", BaseItem = typeof(InterpolatorBase), ParentItem = typeof(InterpolatorBase))]
	[Category("Logic")]
	[Sort(40)]
	[ClassIcon("Icons.Oscillator.png", "Zalrafen.Nodes.Design")]
	public class Oscillator : InterpolatorBase
	{
		#region class implementation
		#region Inputs / Output / Properties / Events ...

		// VProperties
        protected VSingle _Damping;
        protected VSingle _Period;

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Input | BGroup.Other | BGroup.Frame;
			}
		}

        bool swinging = false;
		float period = 0.0f;
		float damping = 0.0f;
		float target = 0.0f;
		float velocity = 0.0f;

		public Oscillator(VSite site, string name)
			: base(site, name)
		{
			_Damping = new VSingle(BGroup.Input, this, 1.0f);
			_Period = new VSingle(BGroup.Input, this, 10.0f);
		}

        // -- Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Damping);
            serializer.Write(_Period);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Damping = (VSingle)deserializer.ReadObject();
            _Period = (VSingle)deserializer.ReadObject();
        }

		#endregion

		#region Damping
        [Category("Oscillation")]
        [DefaultValue(1.0f)]
        [MinMax(0f)]
		[VBindable()]
		public float Damping
		{
			get { return _Damping.Value; }
			set { _Damping.SetValue(value); }
		}
		#endregion


		#region Period
		[DefaultValue(10.0f)]
		[MinMax(0f)]
        [Category("Oscillation")]
        [VBindable()]
		public float Period
		{
			get { return _Period.Value; }
			set { _Period.SetValue(value); }
		}
		#endregion

		// -- Validation
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Input) != 0)
			{
				period = _Period.Value;
				if (period < 0.0f)
					period = 0.0f;
				// Period is divided by 1000 to become the pull per unit of distance, so the
				// default 10 gives 0.01.
				period /= 1000.0f;   

				// Damping is a percentage added to 1, so the default 1 gives a divisor of 1.01 per
				// step. Negative settings are clamped to no damping.
				damping = 1.0f + _Damping.Value / 100.0f;
				if (damping < 1.0f)
					damping = 1.0f;

				target = _Target.Value;

				// A target equal to the current value does not start motion.
				if (target != _Value.Value)
					swinging = true;
			}
			if ((groups & (BGroup.Input | BGroup.Frame)) != 0 && swinging)
			{
				if (_Active.Value)
				{
					GenerateValue(renderer, ref groups);
				}
				else
				{
					_Value.Value = _Target.Value;
				    velocity = 0.0f;
                    swinging = false;
					groups |= BGroup.Output;
				}
			}
			return groups;
		}

		internal void GenerateValue(VRenderer renderer, ref BGroup groups)
		{
			if (swinging)
			{
				float distance = target - _Value.Value;
				// Example with the defaults, value 0 and target 100: k is 1, velocity becomes
				// 1/1.01 (about 0.99), and Value moves to about 0.99 on this step.
				float k = period * distance;
				velocity = (velocity + k) / damping;
				_Value.Value += velocity;
				groups |= BGroup.Output;

				// All three thresholds must hold before the value snaps, so a value that passes
				// through the target at speed keeps swinging.
				if (System.Math.Abs(velocity) < 0.01f && System.Math.Abs(k) < 0.001f &&
					System.Math.Abs(target - _Value.Value) < 0.001f)
				{
					_Value.Value = target;
					swinging = false;
					_Reached.EnqueueFire(EventArgs.Empty);
				}
			}
		}

       
		#endregion
	}
    
}
