/*
 * Counts time from the renderer's uptime clock, forward or backward from a start time. It
 * publishes the count as milliseconds, seconds, a time span and a running flag. Start, Stop,
 * Continue and Reset only change the private running and current fields. Validation copies the
 * group A inputs into private fields, and on group Z calls GenerateValue, which advances the
 * count, writes the outputs and adds z only when something changed. In reverse with StopAtZero
 * set, reaching zero stops the count and queues Elapsed.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Basics
{
	[MetaData]
	public class TimerGenerator : VComponent, IValueGenerator
	{
		private VStaticMethod	_Start;
		private VStaticMethod	_Stop;
		private VStaticMethod	_Continue;
		private VStaticMethod	_Reset;
		private VStaticEvent	_Elapsed;
		private VBoolean		_Reverse;
		private VBoolean		_StopAtZero;
		private VSingle			_StartTime;
		private VInt32			_Millisecond;
		private VAnyObject		_TimeSpan;
		private VBoolean		_Running;
		private VSingle			_Seconds;

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A | BGroup.Z;
			}
		}

		/// <summary>
		/// Copies of the inputs, refreshed only when group A is validated; the tick logic reads
		/// these rather than the input objects.
		/// </summary>
		private bool		reverse;
		private bool		stopAtZero;
		private bool		running;
		private bool		didResetOnFirstValidation;

		private double		startTime;
		private double		current;

		/// <summary>
		/// notJustLoaded starts false so the first GenerateValue call writes outputs even if the
		/// cached values match. lastCurrent starts as NaN, which never equals current.
		/// </summary>
		private bool		notJustLoaded;
		private double		lastNow;
		private double		lastCurrent = double.NaN;
		private int			lastMilli;
		private bool		lastRunning;


		public TimerGenerator(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
		{
			_Reverse		= new VBoolean(BGroup.A | BGroup.Z, this, false);
			_StopAtZero		= new VBoolean(BGroup.A | BGroup.Z, this, true);
			_StartTime		= new VSingle(BGroup.A, this, 0f);
			
			_Millisecond	= new VInt32(BGroup.z, this);
			_TimeSpan		= new VAnyObject(BGroup.z, this, new VTimeSpan(0));
			_Running		= new VBoolean(BGroup.z, this, false);
			_Seconds		= new VSingle(BGroup.z, this);
			
		

			_Start			= new VStaticMethod(BGroup.A, this, "Start", "Start", true);
			_Stop			= new VStaticMethod(BGroup.A, this, "Stop", "Stop", true);
			_Continue		= new VStaticMethod(BGroup.A, this, "Continue", "Continue", true);
			_Reset			= new VStaticMethod(BGroup.A, this, "Reset", "Reset", true);

			_Elapsed		= new VStaticEvent(BGroup.z, this, "Elapsed", "Timer", SR.Node_Timer_Elapsed_Tooltip, "*");
		}

		#region Methods 

		[VCategory("Timer")]
		[ManagedIcon("AppIcons.Misc.Control_Next")]
		private void Start(object sender, EventArgs e)
		{
			// Reset first, so Start always begins again from startTime, then Continue takes the
			// clock reading.
			Reset(sender, e);
			Continue(sender, e);
		}

		[VCategory("Timer")]
		[ManagedIcon("AppIcons.Misc.Control_Stop")]
		private void Stop(object sender, EventArgs e)
		{
			running = false;
		}

		[VCategory("Timer")]
		[ManagedIcon("AppIcons.Misc.Control_NextSlide")]
		private void Continue(object sender, EventArgs e)
		{
			running = true;
			// Taking the clock reading here means the next step measures only the time since this
			// call, not the time spent stopped.
			lastNow = VRenderer.RendererUpTime;
		}


		[VCategory("Timer")]
		[ManagedIcon("AppIcons.Misc.Reset")]
		private void Reset(object sender, EventArgs e)
		{
			// Uses the startTime copy from the last group A validation, not the input object.
			current = startTime;
			running = false;
		}

		#endregion


		#region Serialization

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2); // increment version number here!

			serializer.Write(_Reverse);
			serializer.Write(_StopAtZero);
			serializer.Write(_StartTime);
			serializer.Write(_Millisecond);
			serializer.Write(_TimeSpan);
			serializer.Write(_Running);
			serializer.Write(_Start);
			serializer.Write(_Stop);
			serializer.Write(_Continue);
			serializer.Write(_Reset);
			serializer.Write(_Elapsed);
			serializer.Write(_Seconds);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2); // increment version number here!

			_Reverse = (VBoolean)deserializer.ReadObject();
			_StopAtZero = (VBoolean)deserializer.ReadObject();
			_StartTime = (VSingle)deserializer.ReadObject();
			_Millisecond = (VInt32)deserializer.ReadObject();
			_TimeSpan = (VAnyObject)deserializer.ReadObject();
			_Running = (VBoolean)deserializer.ReadObject();
			_Start = (VStaticMethod)deserializer.ReadObject();
			_Stop = (VStaticMethod)deserializer.ReadObject();
			_Continue = (VStaticMethod)deserializer.ReadObject();
			_Reset = (VStaticMethod)deserializer.ReadObject();
			_Elapsed = (VStaticEvent)deserializer.ReadObject();
			_Seconds = (VSingle)deserializer.ReadObject();
		}

		#endregion


		#region Value Properties 
		
		[VCategory("Timer")]
		[VBindable]
		[DefaultValue(false)]
		[Sort(2, 0)]
		public bool Reverse
		{
			get
			{
				return _Reverse.Value;
			}
			set
			{
				_Reverse.SetValue(value);
			}
		}

		[VCategory("Timer")]
		[VBindable]
		[DefaultValue(true)]
		[Sort(3, 0)]
		public bool StopAtZero
		{
			get
			{
				return _StopAtZero.Value;
			}
			set
			{
				_StopAtZero.SetValue(value);
			}
		}

		[VCategory("Timer")]
		[VBindable]
		[DefaultValue(0f)]
		[Sort(1, 0)]
		[Unit("s")]
		public float StartTime
		{
			get
			{
				return _StartTime.Value;
			}
			set
			{
				_StartTime.SetValue(value);
			}
		}



		[Browsable(true)]
		[VCategory("Time")]
		[VBindable(VBindableSupport.Source)]
		public int Millisecond
		{
			get
			{
				return _Millisecond.Value;
			}
		}

		[VCategory("Timer")]
		[VBindable(VBindableSupport.Source)]
		public VTimeSpan TimeSpan
		{
			get
			{
				// Falls back to Zero when the stored object is not a VTimeSpan, which includes
				// null.
				var ts = _TimeSpan.Value;
				if (!(ts is VTimeSpan))
					return VTimeSpan.Zero;

				return (VTimeSpan)ts;
			}
		}

		[VCategory("Timer")]
		[VBindable(VBindableSupport.Source)]
		public bool Running
		{
			get
			{
				return _Running.Value;
			}
		}

		[Browsable(true)]
		[VCategory("Time")]
		[VBindable(VBindableSupport.Source)]
		public float Seconds
		{
			get
			{
				return _Seconds.Value;
			}
		}

		#endregion


		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Runs once, before the group A branch, so the count starts from the StartTime input
			// even before the startTime copy has been filled.
			if (!didResetOnFirstValidation)
			{
				didResetOnFirstValidation = true;
				_TimeSpan.Value = new VTimeSpan(0);
				current = _StartTime.Value;
			}

			if ((groups & BGroup.A) != 0)
			{
				reverse = _Reverse.Value;
				stopAtZero = _StopAtZero.Value;
				startTime = _StartTime.Value;
			}

			if ((groups & BGroup.Z) != 0)
				if (GenerateValue(renderer, ref groups))
					groups |= BGroup.z;

			return groups;

		}

		public bool GenerateValue(VRenderer renderer, ref BGroup groups)
		{
			if (running)
			{
				double now = VRenderer.RendererUpTime;

				// A zero lastNow means no reference time has been taken yet, so this step only
				// records the clock.
				if (lastNow != 0)
				{
					double dif = VRenderer.RendererUpTime - lastNow;

					if (reverse)
					{
						current -= dif;
						// Only reverse counting stops by itself. Without StopAtZero it goes
						// negative, and a forward count runs until Stop is called.
						if (stopAtZero)
							if (current < 0)
							{
								current = 0;
								running = false;
							}
					}
					else
						current += dif;
				}

				lastNow = now;

				// Running can be false here only if the zero stop happened in this call, so
				// Elapsed is queued once per stop.
				if (!running) _Elapsed.EnqueueFire(EventArgs.Empty);
			}

			// Truncates toward zero; for example, 1.2345 s gives 1234.
			var milli = (int)(current * 1000);
			
			// When nothing has changed since the last write, the outputs stay untouched and false
			// keeps z out of groups.
			if (notJustLoaded && lastCurrent == current && lastMilli == milli && lastRunning == running) return false;
			
			// Rounds the count to hundredths before building the span. For example, 1.2345 gives
			// Math.Round(123.45) = 123, times 100000 = 12300000. Seconds is read back from the
			// span, so it carries this rounding, while Millisecond does not.
			var ts = new VTimeSpan((long)Math.Round(current * 100) * 100000);

			_TimeSpan.Value = ts;
			_Seconds.Value = (float)ts.TotalSeconds;
			_Millisecond.Value = milli;
			_Running.Value = running;

			lastCurrent = current;
			lastRunning = running;
			lastMilli = milli;

			notJustLoaded = true;
			return true;
		}
	}
}
