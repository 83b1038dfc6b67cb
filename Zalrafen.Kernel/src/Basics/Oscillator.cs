/*
 * Pulls an output value toward TargetValue like a damped spring, advancing one fixed step per
 * validation pass without reading the clock's elapsed time. Each step adds period times the
 * remaining distance to the velocity, divides the velocity by the damping factor, and adds the
 * result to the output. The motion may overshoot and swing back until it settles.
 */
using System;

using System.Drawing.Design;

using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
	[MetaData]
	public class Oscillator : InterpolatorBase
	{
		protected VSingle _Damping;
		protected VSingle _Period;
		float period;
		float damping;
		float target;

		public Oscillator(VSite site, string name)
			: base(site, name)
		{
			_Damping = new VSingle(BGroup.A | BGroup.Z, this, 1);
			_Period = new VSingle(BGroup.A | BGroup.Z, this, 10);
		}
		
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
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

		[VCategory("Oscillation")]
		[DefaultValue(1.0f)]
		[VBindable]
		[MinMax(0.0f)]
		public float Damping
		{
			get { return _Damping.Value; }
			set { _Damping.SetValue(value); }
		}

		[VCategory("Oscillation")]
		[DefaultValue(10.0f)]
		[VBindable]
		[MinMax(0.0f)]
		public float Period
		{
			get { return _Period.Value; }
			set { _Period.SetValue(value); }
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// recalc-Configs
			if (HasNewParamsOrTarget(groups, _Damping.Value, _Period.Value))
			{				
				// Period is scaled by 1/1000, and damping becomes 1 + Damping/100 with a minimum
				// of 1, so the defaults of 10 and 1 give 0.01 and 1.01.
				period = _Period.Value;
				if (period < 0.0f) period = 0.0f;
				period /= 1000.0f;

				damping = 1.0f + _Damping.Value / 100.0f;
				if (damping < 1.0f) damping = 1.0f;

				target = TargetValue;
				if (target != GetOutputValue()) interpolating = true;
			}
			if ((groups & (BGroup.A | BGroup.Z)) != 0 && interpolating)
			{
				if (_Active.Value)
					GenerateValue(renderer, ref groups);
				else
				{
					if (SetOutputValue(TargetValue))
						groups |= BGroup.z;
					ResetInterpolation();
				}
			}

			return groups;
		}

		internal void GenerateValue(VRenderer renderer, ref BGroup groups)
		{
			if (interpolating && !renderer.ClusterClock.TimerIsPaused)
			{
				float dif = target - GetOutputValue();
				// With the defaults, output 0 and target 10, acc = 0.1 and velocity = 0.1 / 1.01 ≈
				// 0.099, so the output moves to about 0.099.
				float acc = period * dif;

				velocity = (velocity + acc) / (damping);

				if (SetOutputValue(GetOutputValue() + velocity))
					groups |= BGroup.z;

				// The motion settles only when speed, pull and remaining distance are all small;
				// it then snaps to the target and fires Reached.
				if (Math.Abs(velocity) < 0.01f
					&& Math.Abs(acc) < 0.001f
					&& Math.Abs(target - GetOutputValue()) < 0.001f)
				{
					if (SetOutputValue(target))
						groups |= BGroup.z;

					ResetInterpolation();
					_Reached.EnqueueFire(EventArgs.Empty);
				}
			}
		}
	}
}
