/*
 * Moves an output value toward a target at a constant rate, using the Attack speed when rising and
 * the Decay speed when falling. ValidateComponent2 sets a signed velocity when inputs change, then
 * GenerateValue steps the value on each validation by velocity times the renderer time since its
 * previous step, clamps it at the target and fires Reached. A lastTime of -1 means the next step
 * starts a fresh timing.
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
	/// This Interpolator Node moves a value towards a target value at a constant rate. You can define the speed 
  /// of the reaction (attack and decay) upto and down the target value
	/// </summary>
	[Serializable, VToolBoxItem("Decay", "Decay", "Icons.Decay.png", "Zalrafen.Nodes.Design", BaseItem = typeof(Zalrafen.Basics.InterpolatorBase), ParentItem = typeof(Zalrafen.Basics.InterpolatorBase)), Sort(20), CategoryAttribute("Logic"), ClassIcon("Icons.Decay.png", "Zalrafen.Nodes.Design")]
	public class Decaying : InterpolatorBase
	{
		private const BGroup InputGroupsMask = (BGroup)131;
		private const BGroup ValueOutput = (BGroup)512;

		private VSingle _Decay;
		private VSingle _Attack;

		#region Properties

		protected override BGroup InputGroups
		{
			get
			{
				return InputGroupsMask;
			}
		}
		
		#endregion
		 
		private float decay = 0;
		private float attack = 0;
		private float target = 0;
		private bool interpolating = false;
		private float velocity = 0.0f;

		/// <summary>
		/// -1 marks that there is no previous time sample, and every stop or reload puts it back.
		/// </summary>
		private double lastTime = -1;
		private double elapsed = 0;

		
		#region TOM
		
		public Decaying(VSite site, String name) :
			base(site, name)
		{
			_Decay = new VSingle(VBasicGroups.Input, this, 20.0f);
			_Attack = new VSingle(VBasicGroups.Input, this, 10.0f);
		}

		
		
		protected override void Serialize(ISerializer serializer, StreamingContext context)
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
			// Resetting the marker makes the first step after loading measure time from itself
			// instead of from an older timestamp.
			lastTime = -1;
		}
		#endregion TOM

		/// <summary>
		/// The speed of the decay phase of the filter.
		/// </summary>
		[DefaultValue(20.0f), MinMax(0.0f), VBindable, CategoryAttribute("Interpolation")]
		public Single Decay
		{
			get { return _Decay.Value; }
			set { _Decay.SetValue(value); }
		}
		
		/// <summary>
		/// The speed of the attack phase of the filter
		/// </summary>
		[DefaultValue(10.0f), MinMax(0.0f), VBindable, CategoryAttribute("Interpolation")]
		public Single Attack
		{
			get { return _Attack.Value; }
			set { _Attack.SetValue(value); }
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & VBasicGroups.Input) != 0)
			{	// Input -> process input
				decay = _Decay.Value;
				attack = _Attack.Value;
				target = _Target.Value;

				float cur = _Value.Value;

				if (target > cur)
				{
					if (attack > 0.0f)
					{
						// A larger Attack means a slower rise: velocity is 500 divided by Attack
						// per unit of renderer up-time, so the default Attack of 10 gives 50 and
						// the default Decay of 20 gives -25 below.
						velocity = (1.0f / ((attack)) * 500);
					}
					else
					{
						// Positive infinity marks an immediate jump and is used for both
						// directions; GenerateValue checks for it and snaps the value to the
						// target.
						velocity = float.PositiveInfinity;
					}
				}
				else if (target < cur)
				{
					if (decay > 0.0f)
					{
						velocity = (-1.0f / ((decay)) * 500);
					}
					else
					{
						velocity = float.PositiveInfinity;
					}
				}

				if (velocity != 0.0f)
					interpolating = true;
			}

			if (((groups & VBasicGroups.Input) != 0) || ((groups & VBasicGroups.Active) != 0)) // Input or Active -> generate value
			{
				if (interpolating)
				{
					if ((_Active.Value))
					{
						GenerateValue(renderer, ref groups);
					}
					else
					{
						// When not Active, a running interpolation ends by jumping straight to the
						// target, without firing Reached.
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
				// The first step only records the time, so the value does not move until the
				// following frame.
				if (lastTime == -1)
				{
					lastTime = now;
					now = 0;
					elapsed = 0;
				}
				else
				{
					elapsed = now - lastTime;
					lastTime = now;
				}

				if (!(float.IsPositiveInfinity(velocity)))
				{
					cur = (cur) + velocity * elapsed;
				}
				else
				{
					cur = target;
					velocity = 0;
					lastTime = -1;
					interpolating = false;
				}

				// Overshoot is clamped: going from 0 toward 100 at velocity 50, a step of 2.1 time
				// units gives 105, which becomes 100 and fires Reached. The infinity branch also
				// lands here, because cur already equals target.
				if ((velocity > 0 && cur > target) || (velocity < 0 && cur < target) || (cur == target))
				{
					cur = target;
					velocity = 0;
					lastTime = -1;
					interpolating = false;
					_Reached.EnqueueFire(EventArgs.Empty);
				}

				_Value.Value = (float)cur;
				groups |= ValueOutput;
			}
		}
	}
}
