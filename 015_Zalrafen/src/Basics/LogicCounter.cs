/*
 * Keeps an integer Value inside a start-to-end range and changes it through the Increase,
 * Decrease, Reset and Autorun triggers. Range settings are copied into private fields at each Init
 * validation, where the end is adjusted for exclusivity and the current value is clamped again.
 * Changes go through SetValue, which clamps, queues StartReached or EndReached at the bounds and
 * invalidates the Trigger group; in loop mode __Increase and __Decrease wrap instead and queue
 * Overrun or Underrun. Autorun advances by Step every Interval renderer round trips and stops when
 * a step leaves the value unchanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Microsoft.DirectX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Misc;

namespace Zalrafen.Basics
{
	/// <summary>
	/// A simple counter with a range, endpoint actions and autorun
	/// </summary>
	[VToolBoxItem("Counter", "Counter", "Icons.Counter.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.Counter.png", "Zalrafen.Nodes.Design")]
	[Category("Logic")]
	public class LogicCounter :	LogicBase,
								IValueGenerator, 
								IManagedCategories 
	{
		[
		Category("Value"),
		VBindable(VBindableSupport.Values)
		]
		public int Value
		{
			get { return _Value.Value; }
		}

		[
		Category("Range"),
		Sort(1),
		VBindable()
		]
		public int RangeStart
		{
			get { return _RangeStart.Value; }
			set { _RangeStart.SetValue(value); }
		}

		[
		Category("Range"),
		Sort(2),
		VBindable()
		]
		public int RangeEnd
		{
			get { return _RangeEnd.Value; }
			set { _RangeEnd.SetValue(value); }
		}

		[
		Category("Range"),
		Sort(2),
		DefaultValue(1),
		VBindable(),
		MinMax(1),
		]
		public int Step
		{
			get { return _Step.Value; }
			set { _Step.SetValue(value); }
		}

		[
		Category("Autorun"),
		Sort(1),
		DefaultValue(1),
		VBindable(),
		MinMax(1),
		]
		public int Interval
		{
			get { return _Interval.Value; }
			set { _Interval.SetValue(value); }
		}

		[
		Category("Range"),
		VBindable(),
		Sort(4)
		]
		public bool RangeEndExcl
		{
			get { return _RangeEndExcl.Value; }
			set { _RangeEndExcl.SetValue(value); }
		}

		[
		Category("Range"),
		Sort(5),
		DefaultValue(false)
		]
		public bool RangeLoop
		{
			get { return	_RangeLoop.Value; }
			set { _RangeLoop.SetValue(value); }
		}

		[
		Category("Count"),
		Icon("Icons.navigate_beginning.ico", "Zalrafen.Nodes.Design")
		]
		private void Method_Reset(object sender, EventArgs e)
		{
			running = false;
			SetValue(min);
		}

		[
		Category("Autorun"),
		Icon("Icons.Play.ico", "Zalrafen.Nodes.Design")
		]
		private void Method_Autorun(object sender, EventArgs e)
		{
			Method_Reset(sender, e);
            running = true;
			// intervalDec is counted down once per round trip in ValidateComponent2, so with
			// Interval 3 the first step comes on the fourth counted round trip and later ones
			// every third.
			intervalDec = Math.Max(interval, 1) + 1;
		}

		[
		Category("Count"),
		Icon("Icons.navigate_plus.ico", "Zalrafen.Nodes.Design")
		]
		private void Method_Increase(object sender, EventArgs e)
		{
			// An event carrying VEventArgsInt32, as EventTee fires, supplies the amount; otherwise
			// the cached step is used. A negative amount reverses direction and zero does nothing.
			int amount = (e is VEventArgsInt32) ? (e as VEventArgsInt32).Arg : step;
			if (amount > 0) __Increase(amount);
			else if (amount < 0) __Decrease(-amount);
		}

		[
		Category("Count"),
		Icon("Icons.navigate_minus.ico", "Zalrafen.Nodes.Design")
		]
		private void Method_Decrease(object sender, EventArgs e)
		{
			int amount = (e is VEventArgsInt32) ? (e as VEventArgsInt32).Arg : step;
			// Mirror of Method_Increase: a negative amount increases.
			if (amount > 0) __Decrease(amount);
			else if (amount < 0) __Increase(-amount);
		}

		private void __Increase(int arg)
		{
			int val = _Value.Value;
			// Wrapping applies only in loop mode; without it SetValue clamps, so 8 + 5 with range
			// 0..9 ends at 9.
			if (val + arg > max && loop)
			{
				_Overrun.EnqueueFire(EventArgs.Empty);
				// A range of {-5 .. 5} would create numRange == 11
				int numRange = max - min + 1;
				if (numRange == 0)
				{
					SetValue(min);
				}
				else
				{
					// Example: range 0..9 gives numRange 10; value 8 plus 5 is 13, reduced once to
					// 3. The loop also handles steps larger than the range.
					val += arg;
					while (val > max) val -= numRange;

					SetValue(val);
				}
			}
			else SetValue(val + arg);

		}

		private void __Decrease(int arg)
		{
			int val = _Value.Value;
			if (val - arg < min && loop)
			{
				_Underrun.EnqueueFire(EventArgs.Empty);
				int numRange = max - min + 1;
				if (numRange == 0)
				{
					SetValue(max);
				}
				else
				{
					// Example: range 0..9, value 1 minus 4 is -3, raised by 10 to 7.
					val -= arg;
					while (val < min) val += numRange;
					SetValue(val);
				}
			}
			else SetValue(val - arg);
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Init) != 0)
			{
				loop = _RangeLoop.Value;
				min = _RangeStart.Value;
				max = _RangeEnd.Value;
				step = Math.Max(_Step.Value, 1);
				interval = Math.Max(_Interval.Value, 1);
				// With RangeEndExcl, start 0 and end 10 give max 9; start 5 and end 5 give max 4,
				// which the next line raises back to 5.
				if (_RangeEndExcl.Value) max--;
				if (max < min) max = min;
				// Clamps the stored value into the new range, which may fire the endpoint events.
				SetValue(_Value.Value);
			}

			// The RoundTrip check limits autorun to one tick per renderer round trip, even when
			// the node validates several times within it.
			if (((groups & (BGroup.Trigger)) != 0) 
				&& running 
				&& lastRoundTrip != renderer.RoundTrip)
			{
				lastRoundTrip = renderer.RoundTrip;
				if (--intervalDec <= 0)
				{
					intervalDec = Math.Max(interval, 1);
					int oldval = _Value.Value;
					__Increase(step);
					// An unchanged value means the end was reached without loop, or the range
					// holds one value, so autorun stops.
					if (oldval == _Value.Value) running = false;
				}
			}
			// lastValue starts at int.MinValue, so the first validation normally reports Output;
			// later only a changed Value does.
			if (lastValue != _Value.Value)
			{
				lastValue = _Value.Value;
				groups |= BGroup.Output;
			}

			return groups;
		}

		private void SetValue(int value)
		{
			if (value < min)
            {
				value = min;
            }
			if (value > max)
			{
				value = max;
			}
			// Events and the Trigger invalidation happen only when _Value.SetValue returns true;
			// with min equal to max both endpoint events queue. Invalidating Trigger lets the next
			// validation run the autorun stage.
			if (_Value.SetValue(value))
			{
				if (value == min) _StartReached.EnqueueFire(EventArgs.Empty);
				if (value == max) _EndReached.EnqueueFire(EventArgs.Empty);

				Invalidate(BGroup.Trigger);
			}
		}


		public LogicCounter(VSite site, string name)
			: base(site, name)
		{
			_Value = new VInt32(BGroup.Output, this, 0);

			// Range inputs use InputGroups (Init and Trigger), the same groups OnDeserialization
			// assigns when it finds them in Init only.
			_RangeStart = new VInt32(InputGroups, this, 0);
			_RangeEnd = new VInt32(InputGroups, this, 9);
			_Step = new VInt32(InputGroups, this, 1);
			_RangeEndExcl = new VBoolean(InputGroups, this, false);
			_RangeLoop = new VBoolean(InputGroups, this, false);
			_Interval = new VInt32(InputGroups, this, 1);

			_Increase	= new VStaticMethod(BGroup.Trigger, this, "Increase", "Method_Increase");
			_Decrease	= new VStaticMethod(BGroup.Trigger, this, "Decrease", "Method_Decrease");
			_Reset		= new VStaticMethod(BGroup.Trigger, this, "Reset", "Method_Reset");
			_Autorun	= new VStaticMethod(BGroup.Trigger, this, "Autorun", "Method_Autorun");

			_StartReached	= new VStaticEvent(BGroup.Output, this, "StartReached",	"Events", "Occurs if Value equals the Start value");
			_EndReached		= new VStaticEvent(BGroup.Output, this, "EndReached",	"Events", "Occurs if Value equals the End value");
			_Overrun		= new VStaticEvent(BGroup.Output, this, "Overrun",		"Events", "Occurs if Value overruns the end value in loop mode");
			_Underrun		= new VStaticEvent(BGroup.Output, this, "Underrun",		"Events", "Occurs if Value underruns the start value in loop mode");
		}

		protected VInt32 _Value;
		protected VInt32 _RangeStart;
		protected VInt32 _RangeEnd;
		protected VInt32 _Step;
		protected VInt32 _Interval;
		protected VBoolean _RangeEndExcl;
		protected VBoolean _RangeLoop;
		
		private VStaticMethod _Reset;
		private VStaticMethod _Autorun;
		private VStaticMethod _Increase;
		private VStaticMethod _Decrease;
		
		private VStaticEvent _StartReached;
		private VStaticEvent _EndReached;
		private VStaticEvent _Overrun;
		private VStaticEvent _Underrun;


		/// <summary>
		/// Cached copies of the range inputs, valid after the first Init validation; step and
		/// interval are at least 1 and max is at least min.
		/// </summary>
		private bool loop;
		private int min;
		private int max;
		private int step;
		private int interval;

		/// <summary>
		/// Autorun state: running is set by Autorun and cleared by Reset or a stalled step;
		/// intervalDec counts round trips to the next step; lastRoundTrip is the last round trip
		/// that ticked.
		/// </summary>
		private bool running;
		private int lastValue = int.MinValue;
		private int intervalDec;
		private uint lastRoundTrip;
		protected override BGroup InputGroups
		{
			get { return BGroup.Init | BGroup.Trigger;}
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);
			// Field order must match Deserialize; the fields read only from versions 2 and 3 come
			// last.
			serializer.WriteVersion(3);
			serializer.Write(_Value);
			serializer.Write(_RangeStart);
			serializer.Write(_RangeEnd);
			serializer.Write(_RangeLoop);
			serializer.Write(_Reset);
			serializer.Write(_Increase);
			serializer.Write(_Decrease);
			serializer.Write(_StartReached);
			serializer.Write(_EndReached);
			serializer.Write(_Overrun);
			serializer.Write(_Underrun);
			serializer.Write(_RangeEndExcl);
			serializer.Write(_Step);
			serializer.Write(_Autorun);
			serializer.Write(_Interval);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			byte version = deserializer.ReadVersion(3);
			
			_Value = (VInt32)deserializer.ReadObject();
			_RangeStart = (VInt32)deserializer.ReadObject();
			_RangeEnd = (VInt32)deserializer.ReadObject();
			_RangeLoop = (VBoolean)deserializer.ReadObject();
			_Reset = (VStaticMethod)deserializer.ReadObject();
			_Increase = (VStaticMethod)deserializer.ReadObject();
			_Decrease = (VStaticMethod)deserializer.ReadObject();
			_StartReached = (VStaticEvent)deserializer.ReadObject();
			_EndReached = (VStaticEvent)deserializer.ReadObject();
			_Overrun = (VStaticEvent)deserializer.ReadObject();
			_Underrun = (VStaticEvent)deserializer.ReadObject();
			_RangeEndExcl = version >= 2 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.Init, this, false);
			_Step = version >= 3 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.Init, this, 1);
			// Version 1 and 2 streams carry no Autorun; OnDeserialization creates it.
			if (version >= 3)
			{
				_Autorun = (VStaticMethod)deserializer.ReadObject();
			}
			_Interval = version >= 3 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.Init, this, 1);
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization (sender);
			if (_Autorun == null)
			{
				_Autorun = new VStaticMethod(BGroup.Trigger, this, "Autorun", "Method_Autorun");
			}
			// Quick fix for wrong groupping for new properties
			if (_RangeStart.BGroup == BGroup.Init)
			{
				// Moves all six range inputs to InputGroups, as the constructor sets them.
				_RangeStart.SetBGroup(InputGroups);
				_RangeEnd.SetBGroup(InputGroups);
				_Step.SetBGroup(InputGroups);
				_RangeEndExcl.SetBGroup(InputGroups);
				_RangeLoop.SetBGroup(InputGroups);
				_Interval.SetBGroup(InputGroups);
			}
		}

		#region IManagedCategories Members

		public bool CanSort
		{
			get { return true; }
		}

		/// <summary>
		/// The Autorun category starts collapsed; GetSortedCats gives the order Count, Range,
		/// Autorun.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			return new string[]
				{
					"Autorun"
				};
		}

		public string[] GetSortedCats()
		{
			return new string[]
				{
					"Count",
					"Range",
					"Autorun",
				};
		}


		#endregion
	}
}
