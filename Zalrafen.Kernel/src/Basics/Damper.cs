/*
 * Eases an output value to TargetValue over Duration seconds, along a cosine or tanh curve
 * selected by Function. ValidateComponent2 picks up new parameters or targets. On passes that
 * touch group A or Z, it either advances the value through GenerateValue or, when inactive, jumps
 * straight to the target. GenerateValue fits a, b, c and d once per target, choosing the curve
 * shape from the sign of the measured velocity, and evaluates the curve at the accumulated elapsed
 * time.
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
	public class Damper : InterpolatorBase, IManagedCategories
	{
		private VSingle _Duration;
		private VInt32 _Function;
		double duration;
		float target;
		float lastTarget;
		float lastOutput;
		IntPolFuncs ipFunc = IntPolFuncs.Function_1;

		[Localizable(false)]
		private static string[] SORTED = new string[] { "Interpolation", "Damping" };

		/// <summary>
		/// Coefficients of output = c * f(a * (elapsedSum - b)) + d, where f is Math.Cos for
		/// Function_1 and Math.Tanh otherwise.
		/// </summary>
		double a;
		double b;
		double c;
		double d;

		public Damper(VSite site, string name)
			: base(site, name)
		{
			_Duration = new VSingle(BGroup.A | BGroup.Z, this, 1);
			_Function = new VInt32(BGroup.A | BGroup.Z, this, (int)IntPolFuncs.Function_1);
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Duration);
			serializer.Write(_Function);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Duration = (VSingle)deserializer.ReadObject();
			_Function = (VInt32)deserializer.ReadObject();

			// Setting lastTime to -1 makes the next frame step by TimePerFrame; NaN never equals
			// target, so the curve is refitted after loading.
			lastTime = -1;
			lastTarget = float.NaN;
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

		[VCategory("Damping")]
		[DefaultValue(IntPolFuncs.Function_1)]
		[VBindable]
		public IntPolFuncs Function
		{
			get { return (IntPolFuncs)_Function.Value; }
			set { _Function.SetValue((int)value); }
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if (HasNewParamsOrTarget(groups, _Duration.Value, null, _Function.Value))
			{
				duration = _Duration.Value;
				// Non-positive or NaN durations become 0, which GenerateValue treats as an instant
				// jump to the target.
				if (duration <= 0 || double.IsNaN(duration)) duration = 0;

				target = TargetValue;
				lastTarget = float.NaN;
				ipFunc = (IntPolFuncs)_Function.Value;
				float dif = target - GetOutputValue();
				if (dif != 0)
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
			// While the clock is paused, lastTime follows the up time, so the paused span is not
			// counted as elapsed when it resumes.
			if (interpolating && !renderer.ClusterClock.TimerIsPaused)
			{
				float result = GetOutputValue();

				float dif = target - result;
				if (duration != 0 && dif != 0)
				{
					// Calculate new Values for a, b, c, d
					if (lastTarget != target)
					{
						if (ipFunc == IntPolFuncs.Function_1)
						{
							// Zero or opposing velocity gives half a cosine with flat ends. For
							// result 0, target 10 and duration 2, c = -5, a = π/2 and d = 5, so t
							// = 1 yields 5 and t = 2 yields 10.
							if (velocity == 0)
							{
								// cos case with velocity = 0
								c = -dif / 2;
								a = System.Math.PI / duration;
								d = result - c;
								b = 0;
							}
							else if (Math.Sign(velocity) == Math.Sign(target - result))
							{
								// cos case with velocity != 0
								c = dif;
								// Velocity already heading toward the target gives a quarter
								// cosine that starts at full slope, so the existing motion
								// continues without a kink and flattens out at the target.
								a = System.Math.PI / (2 * duration);
								d = result;
								b = duration;
							}
							else
							{
								// cos case with velocity != 0 on different Sides 
								c = -dif / 2;
								a = System.Math.PI / duration;
								d = result - c;
								b = 0;
							}
						}
						else
						{
							// tanh(3) ≈ 0.995, so these curves begin and end within about half a
							// percent of dif from result and target.
							double tanhValue = 6.0;
							if (velocity == 0)
							{
								// tanh case with velocity = 0
								c = dif / 2.0;
								a = tanhValue / duration;
								d = result + c;
								b = duration / 2;
								lastOutput = result;
							}
							else if (Math.Sign(velocity) == Math.Sign(target - result))
							{
								// tanh case with velocity != 0
								c = dif;
								a = tanhValue / (2.0 * duration);
								d = result;
								b = 0;
							}
							else
							{
								// tanh case with velocity != 0 on different sides
								c = dif / 2.0;
								a = tanhValue / duration;
								d = result + c;
								b = duration / 2;
							}
						}

						// Later frames reuse these coefficients until the target changes, and the
						// curve restarts at t = 0.
						lastTarget = target;
						elapsedSum = 0;
					}

					double upTime = VRenderer.RendererUpTime;
					// On the first frame after a reset, the code assumes one frame has passed and
					// back-dates lastTime by that amount.
					if (lastTime == -1)
					{
						elapsed = renderer.ClusterClock.TimePerFrame;
						elapsedSum = elapsed;
						lastTime = upTime - elapsed;
					}
					else
					{
						elapsed = (upTime - lastTime);
						elapsedSum += elapsed;
						lastTime = upTime;
					}

					if (ipFunc == IntPolFuncs.Function_1)
						result = (float)(c * Math.Cos(a * (elapsedSum - b)) + d);
					else
						result = (float)(c * Math.Tanh(a * (elapsedSum - b)) + d);

					// The measured velocity chooses the curve shape at the next retarget.
					if (elapsed != 0)
						velocity = ((result - lastOutput) / (float)elapsed);
					else
						velocity = 0;

					lastOutput = result;

					// Snapping to target at the end absorbs the tanh shortfall and any rounding.
					if (elapsedSum >= duration ||
						(Math.Abs(elapsedSum - duration) < TPrecision))
					{
						result = target;
						ResetInterpolation();
						_Reached.EnqueueFire(EventArgs.Empty);
					}
				}
				else
				{
					result = target;
					ResetInterpolation();
					// No Reached event fires when duration is 0 and the output already equals the
					// target.
					if ((duration == 0 && dif != 0) || (duration != 0 && dif == 0))
						_Reached.EnqueueFire(EventArgs.Empty);
				}
			
				if (SetOutputValue(result))
					groups |= BGroup.z;
			}
			else if (interpolating && lastTime != -1)
				lastTime = VRenderer.RendererUpTime;
		}

		#region IManagedCategories Members

		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		/// <summary>
		/// Categories are listed as Interpolation, then Damping.
		/// </summary>
		public string[] GetSortedCats()
		{
			return SORTED;
		}

		#endregion
	}
}
