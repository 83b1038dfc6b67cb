/*
 * Moves an output value toward TargetValue at a constant rate, taken from Attack when rising and
 * from Decay when falling. ValidateComponent2 sets the signed velocity whenever the rates or the
 * target change. GenerateValue then advances the output by velocity times the real elapsed time
 * each frame, and clamps it once it reaches or passes the target. An infinite velocity marks an
 * instant jump.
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
	public class Decaying : InterpolatorBase
	{
		VSingle _Decay;
		VSingle _Attack;
		float decay;
		float attack;
		float target;


		public Decaying(VSite site, string name)
			: base(site, name)
		{
			_Decay = new VSingle(BGroup.A | BGroup.Z, this, 20);
			_Attack = new VSingle(BGroup.A | BGroup.Z, this, 10);
		}
		
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Decay);
			serializer.Write(_Attack);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Decay = (VSingle)deserializer.ReadObject();
			_Attack = (VSingle)deserializer.ReadObject();

			// Makes the first frame after loading advance by one TimePerFrame.
			lastTime = -1;
		}

		[VCategoryAttribute("Interpolation")]
		[DefaultValue(20.0f)]
		[VBindableAttribute]
		[MinMax(0.0f)]
		public float Decay
		{
			get { return _Decay.Value; }
			set { _Decay.SetValue(value); }
		}

		[VCategoryAttribute("Interpolation")]
		[DefaultValue(10.0f)]
		[VBindableAttribute]
		[MinMax(0.0f)]
		public float Attack
		{
			get { return _Attack.Value; }
			set { _Attack.SetValue(value); }
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// recalc-Configs
			if (HasNewParamsOrTarget(groups, _Decay.Value, _Attack.Value))
			{
				decay = _Decay.Value;
				attack = _Attack.Value;

				target = TargetValue;
				float actual = GetOutputValue();

				if (target > actual)
				{
					// The rate is 500 / Attack per unit of up time, so Attack 10 gives 50, and the
					// default Decay of 20 gives -25 below. A zero rate setting means jump at once,
					// in either direction.
					if (attack > 0)
						velocity = ((1 / attack) * 500.0f);
					else
						velocity = float.PositiveInfinity;
				}
				else if (target < actual)
				{
					if (decay > 0)
						velocity = (- 1 / decay * 500.0f);
					else
						velocity = float.PositiveInfinity;
				}

				if (velocity != 0)
					interpolating = true;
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
			// While the clock is paused, lastTime is cleared to -1, so the first frame after
			// resuming advances by one TimePerFrame instead of the whole paused span.
			if (interpolating && !renderer.ClusterClock.TimerIsPaused)
			{
				double result = GetOutputValue();

				double upTime = VRenderer.RendererUpTime;
				if (lastTime == -1)
				{
					elapsed = renderer.ClusterClock.TimePerFrame;
					lastTime = upTime;
				}
				else
				{
					elapsed = (upTime - lastTime);
					lastTime = upTime;
				}

				if (!float.IsPositiveInfinity(velocity))
					result += (velocity * elapsed);
				else
				{
					result = target;
					ResetInterpolation();
				}

				// The overshoot checks use the sign of velocity; an instant jump lands on the
				// target through the equality test and also fires Reached.
				if ((velocity > 0 && result > target) || // velocity > 0 // they have reached target
					(velocity < 0 && result < target) || // velocity < 0 // they have reached target
					(result == target))
				{												// Result == target
					result = target;
					ResetInterpolation();
					_Reached.EnqueueFire(EventArgs.Empty);
				}

				// A changed output adds BGroup.z to the returned groups.
				if (SetOutputValue((float)result))
					groups |= BGroup.z;
			}
			else if (interpolating)
				lastTime = -1;
		}
	}
}
