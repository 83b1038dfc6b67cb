/*
 * Moves an output value in a straight line from its current value to TargetValue over Duration
 * seconds. ValidateComponent2 records the start point and slope whenever the parameters or the
 * target change. GenerateValue evaluates start + velocity * elapsedSum from the total elapsed time
 * rather than by per-frame steps, and snaps to the target at the end.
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
	public class Linear : InterpolatorBase
	{
		VSingle _Duration;
		double duration;
		float target;
		float start;

		public Linear(VSite site, string name)
			: base(site, name)
		{
			_Duration = new VSingle(BGroup.A | BGroup.Z, this, 1);
		}

		
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Duration);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Duration = (VSingle)deserializer.ReadObject();

			// The first frame after loading advances by one TimePerFrame.
			lastTime = -1;
		}

		[VCategory("Interpolation")]
		[DefaultValue(1.0f)]
		[VBindable]
		[MinMax(0.0f)]
		[Unit("s")]
		public float Duration
		{
			get { return _Duration.Value; }
			set { _Duration.SetValue(value); }
		}


		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// recalc-Configs
			if (HasNewParamsOrTarget(groups, _Duration.Value))
			{
				duration = _Duration.Value;
				target = TargetValue;

				// For start 2, target 10 and duration 4, velocity is 2, so elapsedSum 1 yields 4.
				// Zero, negative or NaN durations become 0 with an infinite velocity.
				if (duration > 0)
				{
					start = GetOutputValue();
					velocity = (target - start) / (float)duration;
				}
				else
				{
					duration = 0.0;
					velocity = float.PositiveInfinity;
				}

				if (velocity != 0)
					interpolating = true;
				// Restarts the timeline for the new segment.
				elapsedSum = 0;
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
			// While the clock is paused, lastTime follows the up time, so the pause is left out of
			// elapsedSum.
			if (interpolating && !renderer.ClusterClock.TimerIsPaused)
			{
				double result = GetOutputValue();

				double upTime = VRenderer.RendererUpTime;
				if (lastTime == -1)
				{
					elapsedSum = renderer.ClusterClock.TimePerFrame;
					lastTime = upTime;
				}
				else
				{
					elapsedSum += (upTime - lastTime);
					lastTime = upTime;
				}
				
				if (duration == 0)
				{
					result = target;
				}
				else
				{
					result = (velocity * elapsedSum) + start;
				}

				// With duration 0 this condition holds on the first frame, so the jump completes
				// and Reached fires at once.
				if (elapsedSum >= duration || 
					(Math.Abs(elapsedSum - duration) < TPrecision))
				{
					result = target;
					ResetInterpolation();
					_Reached.EnqueueFire(EventArgs.Empty);
				}

				if (SetOutputValue((float)result))
					groups |= BGroup.z;
			}
			else if (interpolating && lastTime != -1)
				lastTime = VRenderer.RendererUpTime;
		}
	}
}
