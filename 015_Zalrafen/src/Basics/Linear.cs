/*
 * Interpolates an output value along a straight line, from where it stood when the inputs last
 * changed to the target, over Duration units of renderer up-time. ValidateComponent2 captures the
 * start value and computes velocity as (target - start) / duration. GenerateValue then adds the
 * elapsed time to elapsedSum and places the value at start + velocity * elapsedSum until the
 * duration is exceeded.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	/// <summary>
	/// This Interpolator Node generates a linear curve between its value and a target value over a given period of time (Duration)   
	/// </summary>
	[Serializable, CategoryAttribute("Logic"), VToolBoxItem("Linear", "Lin", "Icons.Linear.png", "Zalrafen.Nodes.Design", BaseItem = typeof(Zalrafen.Basics.InterpolatorBase), ParentItem = typeof(Zalrafen.Basics.InterpolatorBase)), Sort(10), ClassIcon("Icons.Linear.png", "Zalrafen.Nodes.Design")]
	public class Linear : InterpolatorBase
	{
		private const BGroup InputGroupsMask = (BGroup)131;
		private const BGroup ValueOutput = (BGroup)512;

		private VSingle _Duration;

		#region Properties
		
		protected override BGroup InputGroups
		{
			get
			{
				return InputGroupsMask;
			}
		}
		
		#endregion
		 
		private float duration = 0;
		private float target = 0;

		private bool interpolating = false;
		private float velocity = 0.0f;
		private float start = 0.0f;

		private double lastTime = -1;
		private double elapsedSum = 0;

		
		#region TOM
		
		public Linear(VSite site, String name)
			: base(site, name)
		{
			_Duration = new VSingle(VBasicGroups.Input, this, 1.0f);
		}

		
		
		protected override void Serialize(ISerializer serializer, StreamingContext context)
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
			// Puts back the no-previous-sample marker so that timing restarts after loading.
			lastTime = -1;
		}
		#endregion TOM

		/// <summary>
		/// The time span for the interpolation.
		/// </summary>
		[DefaultValue(1.0f), MinMax(0.0f), VBindable, CategoryAttribute("Interpolation")]
		public Single Duration
		{
			get { return _Duration.Value; }
			set { _Duration.SetValue(value); }
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & VBasicGroups.Input) != 0)
			{	// Input -> process input
				duration = _Duration.Value;
				target = _Target.Value;

				if (duration > 0.0f)
				{
					start = _Value.Value;
					// A start of 0, a target of 10 and a Duration of 2 give a velocity of 5: the
					// value is 5 after 1 time unit, and the run ends once elapsedSum passes 2.
					velocity = ((target - start) / duration);
				}
				else
				{
					duration = 0;
					// A zero or negative Duration is treated as zero and marked with infinite
					// velocity; GenerateValue then sets the value directly to the target.
					velocity = float.PositiveInfinity;
				}

				if (velocity != 0)
					interpolating = true;
				// Each input change restarts the elapsed count, so a new target arriving mid-run
				// starts a fresh line from the current value.
				elapsedSum = 0;
			}

			if ((groups & VBasicGroups.Input) != 0 || (groups & VBasicGroups.Active) != 0) // Input or Active -> generate value
			{
				if (interpolating)
				{
					if ((_Active.Value))
					{
						GenerateValue(renderer, ref groups);
					}
					else
					{
						_Value.Value = _Target.Value;
						interpolating = false;
						lastTime = -1;
						groups |= ValueOutput;
					}
				}
			}

			return groups;
		}

		internal void GenerateValue( VRenderer renderer, ref BGroup groups)
		{
			if (interpolating)
			{
				double cur = _Value.Value;

				double now = VRenderer.RendererUpTime;
				if (lastTime == -1)
				{
					lastTime = now;
					now = 0;
					elapsedSum = 0;
				}
				else
				{
					elapsedSum = (elapsedSum + ((now - lastTime)));
					lastTime = now;
				}

				// With zero duration the first step already shows the target, but Reached fires
				// only on the next step, when elapsedSum first exceeds 0.
				if (duration == 0.0f)
				{
					cur = target;
				}
				else
					cur = (((velocity * elapsedSum) + start));

				// The test is strictly greater, so reaching exactly Duration keeps the run going
				// one more step, which then clamps to the target.
				if ((elapsedSum > duration))
				{
					cur = target;
					elapsedSum = 0;
					lastTime = -1;
					velocity = 0;
					interpolating = false;
					_Reached.EnqueueFire(EventArgs.Empty);
				}

				_Value.Value = (float)cur;
				groups |= ValueOutput;
			}
		}
	}
}
