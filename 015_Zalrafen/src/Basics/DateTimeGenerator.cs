/*
 * Publishes the current clock and a stopwatch as bindable values of renderer components. Each
 * generator keeps its outputs in value slots tied to invalidation groups. When the component is
 * validated, ValidateComponent2 first copies Static settings into plain fields and then calls
 * GenerateValue, which writes the slots and ORs the groups it touched into the returned mask.
 * DateTimeGenerator reads one shared clock sample per renderer round trip, while TimerGenerator
 * adds renderer uptime between calls while its Start, Stop, Continue and Reset handlers leave it
 * running.
 */
using System;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using System.ComponentModel;

namespace Zalrafen.Basics
{
	#region DateTimeGenerator

	/// <summary>
	/// Generates a DateTime-Struct to be used with bindings.
	/// </summary>
	[Serializable]
	[ClassIcon("Icons.DateTime.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("DateTime", "DateTime", "Icons.DateTime.png", "Zalrafen.Nodes.Design")]
	[Category("Logic")]
	[Sort(100)]
	public class DateTimeGenerator : VComponent, IValueGenerator, IManagedCategories
	{
		VAnyObject _DateTime;
		VBoolean _UTC;
		VAnyObject _Date;
		VInt32 _Day;
		VInt32 _DayOfWeek;
		VInt32 _Month;
		VInt32 _Year;
		VAnyObject _Time;
		VInt32 _Millisecond;
		VInt32 _Second;
		VInt32 _Minute;
		VInt32 _Hour;

		protected override BGroup InputGroups
		{
			get { return BGroup.Static | BGroup.Value; }
		}

		/// <summary>
		/// Slots are grouped so that dependents are told only about what moved: Date, Day,
		/// DayOfWeek, Month and Year share BGroup.DateTime, and Hour, Minute and Second share
		/// BGroup.Time. The full DateTime, Time and Millisecond share BGroup.Dynamic, which
		/// GenerateValue flags on every call.
		/// </summary>
		public DateTimeGenerator(VSite site, string name) : base(site, name)
		{
			_UTC = new VBoolean(BGroup.Static, this, false);

			_Date = new VAnyObject(BGroup.DateTime, this, new DateTime());
			_Day = new VInt32(BGroup.DateTime, this, 0);
			_DayOfWeek = new VInt32(BGroup.DateTime, this, 0);
			_Month = new VInt32(BGroup.DateTime, this, 0);
			_Year = new VInt32(BGroup.DateTime, this, 0);
			
			_Second = new VInt32(BGroup.Time, this, 0);
			_Minute = new VInt32(BGroup.Time, this, 0);
			_Hour = new VInt32(BGroup.Time, this, 0);

			_DateTime = new VAnyObject(BGroup.Dynamic, this, new DateTime());
			_Millisecond = new VInt32(BGroup.Dynamic, this, 0);
			// _Time starts out holding a DateTime, so the Time getter reports TimeSpan.Zero until
			// GenerateValue first stores a TimeOfDay.
			_Time = new VAnyObject(BGroup.Dynamic, this, new DateTime());
		}


		/// <summary>
		/// Deserialize reads the slots back by position with casts, so any write added, removed or
		/// reordered here without the same change there misaligns every later slot.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_DateTime);
			serializer.Write(_UTC);

			serializer.Write(_Date);
			serializer.Write(_Day);
			serializer.Write(_DayOfWeek);
			serializer.Write(_Month);
			serializer.Write(_Year);
			serializer.Write(_Time);
			serializer.Write(_Millisecond);
			serializer.Write(_Second);
			serializer.Write(_Minute);
			serializer.Write(_Hour);
		}
		
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_DateTime = (VAnyObject)deserializer.ReadObject();
			_UTC = (VBoolean)deserializer.ReadObject();
			
			_Date = (VAnyObject)deserializer.ReadObject();
			_Day = (VInt32)deserializer.ReadObject();
			_DayOfWeek = (VInt32)deserializer.ReadObject();
			_Month = (VInt32)deserializer.ReadObject();
			_Year = (VInt32)deserializer.ReadObject();
			_Time = (VAnyObject)deserializer.ReadObject();
			_Millisecond = (VInt32)deserializer.ReadObject();
			_Second = (VInt32)deserializer.ReadObject();
			_Minute = (VInt32)deserializer.ReadObject();
			_Hour = (VInt32)deserializer.ReadObject();
		}

		

		

		[Category("DateTime")]
		[VBindable(VBindableSupport.Read)]
		public DateTime DateTime
		{
			get { return (DateTime)_DateTime.Value; }
		}
		[Category("DateTime")]
		[VBindable]
		[DefaultValue(true)]
		public bool UTC
		{
			set { _UTC.SetValue(value); }
			get { return _UTC.Value; }
		}

		[Category("Date")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(1)]
		public DateTime Date
		{
			get { return (DateTime)_Date.Value; }
		}
		[Category("Date")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(4)]
		public int Day
		{
			get { return _Day.Value; }
		}
		[Category("Date")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(5)]
		public int DayOfWeek
		{
			get { return _DayOfWeek.Value; }
		}
		[Category("Date")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(3)]
		public int Month
		{
			get { return _Month.Value; }
		}
		[Category("Date")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(2)]
		public int Year
		{
			get { return _Year.Value; }
		}

		[Category("Time")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(1)]
		public TimeSpan Time
		{
			get { return _Time.Value is TimeSpan ? (TimeSpan)_Time.Value : TimeSpan.Zero; }
		}
		[Category("Time")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(5)]
		public int Millisecond
		{
			get { return _Millisecond.Value; }
		}
		[Category("Time")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(4)]
		public int Second
		{
			get { return _Second.Value; }
		}
		[Category("Time")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(3)]
		public int Minute
		{
			get { return _Minute.Value; }
		}
		[Category("Time")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true), Sort(2)]
		public int Hour
		{
			get { return _Hour.Value; }
		}
		
		static readonly object DateTimeSiteItemKey = new object();
		static readonly object DateTimeUTCSiteItemKey = new object();


		/// <summary>
		/// Static is handled before Value so that a UTC change is used by the GenerateValue call in
		/// the same pass; the returned mask is the input plus whatever groups GenerateValue added.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Static) != (BGroup)0)
			{
				utc = _UTC.Value;
			}

			if ((groups & BGroup.Value) != (BGroup)0)
			{
				GenerateValue(renderer, ref groups);
			}

			return groups;
		}

		/// <summary>
		/// Cached copy of the UTC slot, refreshed only when BGroup.Static is being validated.
		/// </summary>
		bool utc = false;

		/// <summary>
		/// Shared by every DateTimeGenerator: the clock is read once per renderer RoundTrip, so all
		/// instances validated in the same round report the same instant.
		/// </summary>
		static uint FRAME = 0;
		static DateTime NOW;
		static DateTime NOWUTC;

		public void GenerateValue(VRenderer renderer, ref BGroup groups)
		{
			if (FRAME != renderer.RoundTrip)
			{
				FRAME = renderer.RoundTrip;
				NOW = DateTime.Now;
				NOWUTC = DateTime.UtcNow;
			}

			DateTime d = utc ? NOWUTC : NOW;
			bool x = false;

			//date part
			x = false;
			// x records whether any setter in this group returned true; BGroup.DateTime is added
			// only then, so date dependents are not flagged on calls where every setter returned
			// false.
			if (_Date.SetObjectValue(d.Date)) x = true;
			if (_Day.SetValue(d.Day)) x = true;
			// DayOfWeek is the .NET enum value, from Sunday as 0 through Saturday as 6.
			if (_DayOfWeek.SetValue((int)d.DayOfWeek)) x = true;
			if (_Month.SetValue(d.Month)) x = true;
			if (_Year.SetValue(d.Year)) x = true;
			if (x) groups |= BGroup.DateTime;

			//time part
			x = false;
			// Same scheme for the time of day: with d at 14:05:09.250, Hour, Minute and Second
			// receive 14, 5 and 9.
			if (_Second.SetValue(d.Second)) x = true;
			if (_Minute.SetValue(d.Minute)) x = true;
			if (_Hour.SetValue(d.Hour)) x = true;
			if (x) groups |= BGroup.Time;

			// These three are assigned directly and BGroup.Dynamic is added unconditionally; for
			// 14:05:09.250, Millisecond gets 250 and Time gets 14:05:09.25.
			_DateTime.Value = d;
			_Time.Value = d.TimeOfDay;
			_Millisecond.Value = d.Millisecond;
			groups |= BGroup.Dynamic;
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
		/// Lists, in order, the Category names used on the properties above.
		/// </summary>
		public string[] GetSortedCats()
		{
			return new string[]
			{
				"DateTime",
				"Date",
				"Time",
			};
		}
		#endregion
	}

	#endregion

	#region TimeGenerator
	/// <summary>
	/// A seconds counter that, while running, moves by the renderer uptime elapsed between
	/// validations, upward or, with Reverse, downward. Its TimeSpan, Seconds, Millisecond and
	/// Running outputs share BGroup.Special.
	/// </summary>
	[Serializable]
	[ClassIcon("Icons.DateTime.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("Timer", "Timer", "Icons.DateTime.png", "Zalrafen.Nodes.Design")]
	[Category("Logic")]
    [Sort(110)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class TimerGenerator : VComponent, IValueGenerator
	{
		VStaticMethod _Start;
		VStaticMethod _Stop;
		VStaticMethod _Continue;
		VStaticMethod _Reset;
		VStaticEvent _Elapsed;

		VBoolean _Reverse;
		VBoolean _StopAtZero;
		VSingle _StartTime;
		VInt32 _Millisecond;
		VAnyObject _TimeSpan;
		VBoolean _Running;
		VSingle _Seconds;

		protected override BGroup InputGroups
		{
			get { return BGroup.Static | BGroup.Value; }
		}

		/// <summary>
		/// Reverse, StopAtZero and StartTime are Static inputs that are copied into fields during
		/// validation; the published outputs all sit in BGroup.Special.
		/// </summary>
		public TimerGenerator(VSite site, string name) : base(site, name)
		{
			_Reverse = new VBoolean(BGroup.Static, this, false);
			_StopAtZero = new VBoolean(BGroup.Static, this, true);
			_StartTime = new VSingle(BGroup.Static, this, 0);
			
			_Millisecond = new VInt32(BGroup.Special, this, 0);
			_TimeSpan = new VAnyObject(BGroup.Special, this, new VTimeSpan(0));
			_Running = new VBoolean(BGroup.Special, this, false);
			_Seconds = new VSingle(BGroup.Special, this, 0);

			_Start = new VStaticMethod(BGroup.Static, this, "Start", "Start", true);
			_Stop = new VStaticMethod(BGroup.Static, this, "Stop", "Stop", true);
			_Continue = new VStaticMethod(BGroup.Static, this, "Continue", "Continue", true);
			_Reset = new VStaticMethod(BGroup.Static, this, "Reset", "Reset", true);

			// Elapsed is raised only from GenerateValue, on the call where a reversed timer with
			// StopAtZero is clamped at zero.
			_Elapsed = new VStaticEvent(BGroup.Special, this, "Elapsed", "Timer", "Occurs if a reversed timer runs to zero");
		}

		[Icon("Icons.Play.ico", "Zalrafen.Nodes.Design")]
		[Category("Timer")]
		void Start(object sender, EventArgs e)
		{
			// Rewinds to the cached startTime and then resumes, so Start always begins from the
			// configured start value rather than from the current one.
			Reset(sender, e);
			Continue(sender, e);
		}

		[Icon("Icons.Pause.ico", "Zalrafen.Nodes.Design")]
		[Category("Timer")]
		void Stop(object sender, EventArgs e)
		{
			// Only clears running; current keeps its value so that Continue resumes from it.
			running = false;
		}

		[Icon("Icons.Continue.ico", "Zalrafen.Nodes.Design")]
		[Category("Timer")]
		void Continue(object sender, EventArgs e)
		{
			running = true;

			// Re-basing lastNow here keeps the time spent stopped from being added on the next
			// GenerateValue.
			lastNow = VRenderer.RendererUpTime;
		}

		[Icon("Icons.Stop.ico", "Zalrafen.Nodes.Design")]
		[Category("Timer")]
		void Reset(object sender, EventArgs e)
		{
			// startTime is the StartTime value captured at the last Static validation, not
			// necessarily the slot's latest value.
			current = startTime;
			running = false;
		}

		
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 appends _Seconds as the last slot, and Deserialize reads it only for that
			// version.
			serializer.WriteVersion(2);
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
		
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			short version = deserializer.ReadVersion(2);
			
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

			// Version 1 data has no Seconds slot, so _Seconds stays null here until
			// OnDeserialization creates it.
			if (version >= 2)
				_Seconds = (VSingle)deserializer.ReadObject();
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			// The stored span is discarded on load, and a Seconds slot missing from version 1 data
			// is recreated in BGroup.Special with 0.
			this._TimeSpan.Value = new VTimeSpan(0);
			if (this._Seconds == null)
				this._Seconds = new VSingle(BGroup.Special, this, 0);
		}


		#region Properties
		[Category("Timer")]
		[VBindable]
		[DefaultValue(false)]
		[Sort(2)]
		public bool Reverse
		{
			set { _Reverse.SetValue(value); }
			get { return _Reverse.Value; }
		}
		[Category("Timer")]
		[VBindable]
		[DefaultValue(true)]
		[Sort(3)]
		public bool StopAtZero
		{
			set { _StopAtZero.SetValue(value); }
			get { return _StopAtZero.Value; }
		}
		[Category("Timer")]
		[VBindable]
		[DefaultValue(0f)]
		[Sort(1)]
		public float StartTime
		{
			set { _StartTime.SetValue(value); }
			get { return _StartTime.Value; }
		}

		[Category("Time")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true)]
		public int Millisecond
		{
			get { return _Millisecond.Value; }
		}
		[Category("Timer")]
		[VBindable(VBindableSupport.Read)]
		public VTimeSpan TimeSpan
		{
			get { return _TimeSpan.Value is VTimeSpan ? (VTimeSpan)_TimeSpan.Value : VTimeSpan.Zero; }
		}
		[Category("Timer")]
		[VBindable(VBindableSupport.Read)]
		public bool Running
		{
			get { return _Running.Value; }
		}

		
		[Category("Time")]
		[VBindable(VBindableSupport.Read)]
		[Browsable(true)]
		public float Seconds
		{
			get { return _Seconds.Value; }
		}
		#endregion

		/// <summary>
		/// BGroup.Special is added only when GenerateValue reports that it rewrote the published
		/// outputs.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Static) != (BGroup)0)
			{
				reverse = _Reverse.Value;
				stopAtZero = _StopAtZero.Value;
				startTime = _StartTime.Value;
			}

			if ((groups & BGroup.Value) != (BGroup)0)
			{
				if (GenerateValue(renderer, ref groups))
					groups |= BGroup.Special;
			}
			return groups;
		}

		bool reverse = false;
		bool stopAtZero = false;
		/// <summary>
		/// startTime holds the StartTime float widened to double.
		/// </summary>
		double startTime = 0;

		/// <summary>
		/// current is the timer value, treated as seconds (ms = current * 1000), and lastNow is the
		/// renderer uptime at the last accumulation. The last* fields hold what was last published,
		/// for change detection.
		/// </summary>
		double lastNow = 0;
		bool running = false;
		double current = 0;
		/// <summary>
		/// Stays false until the first publish, which forces the first call after construction or
		/// load to write every output.
		/// </summary>
		bool notJustLoaded;
		double lastCurrent = double.NaN;
		int lastMilli = 0;
		bool lastRunning = false;

		public bool GenerateValue(VRenderer renderer, ref BGroup groups)
		{
			if (running)
			{
				double now = VRenderer.RendererUpTime;

				// A zero lastNow skips accumulation for this call and only records the uptime as
				// the new base.
				if (lastNow != 0)
				{
					// For example, lastNow 10.0 and an uptime of 10.25 give a diff of 0.25, taking
					// current from 3.0 to 2.75 when reversed and to 3.25 otherwise.
					double diff = VRenderer.RendererUpTime - lastNow;

					if (reverse)
					{
						current -= diff;
						// With StopAtZero the countdown is clamped at 0 and stopped; without it,
						// current keeps going negative.
						if (stopAtZero && current < 0)
						{
							current = 0;
							running = false;
						}
					}
					else
					{
						current += diff;
					}
				}
				
				lastNow = now;
				
				// Inside this branch running can only turn false through the clamp above, so
				// Elapsed is enqueued once, on the call where the countdown reached zero.
				if(!running)
					((VEvent)_Elapsed).EnqueueFire(EventArgs.Empty, 0);
			}

			// The conversion truncates: a current of 1.2345 gives 1234.
			int ms = (int)(current * 1000);

			// Outputs are rewritten only on the first call or when current, the millisecond count
			// or the run state changed; lastCurrent starts as NaN, which compares unequal to any
			// value.
			if (!notJustLoaded ||
				lastCurrent != current ||
				lastMilli != ms ||
				lastRunning != running)
			{
				// current is rounded to hundredths before scaling: 1.2345 becomes 123, and 123 *
				// 100000 = 12300000 is passed to VTimeSpan. Seconds is then read back from this
				// rounded span, not from current.
				VTimeSpan vts = new VTimeSpan((long)(Math.Round(current * 100)) * 100000);
				this._TimeSpan.Value = vts;
				this._Seconds.Value = (float)vts.TotalSeconds;
				this._Millisecond.Value = ms;
				this._Running.Value = running;
				lastCurrent = current;
				lastRunning = running;
				lastMilli = ms;
				notJustLoaded = true;
				return true;
			}

			return false;
		}

		static readonly object DateTimeSiteItemKey = new object();
		static readonly object DateTimeUTCSiteItemKey = new object();
	}
	#endregion
}
