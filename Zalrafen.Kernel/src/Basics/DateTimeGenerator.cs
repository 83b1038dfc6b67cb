/*
 * Publishes the current date and time as bindable outputs: one whole DateTime, a date with its
 * parts, and a time of day with its parts. When input group A changes, validation copies the UTC
 * flag and the hour and minute offsets into private fields. When group Z is requested,
 * GenerateValue reads the clock, applies the offsets and pushes the result into the output slots.
 * Clock readings live in static fields keyed on the renderer's round trip, so every instance sees
 * the same instant within one round trip. Date parts report through group a, hours, minutes and
 * seconds through group b, and the whole value, time of day and milliseconds through group c.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using global::Zalrafen.Kernel.IO;


#pragma warning disable 1570

namespace Zalrafen.Basics
{


	///<summary>
	/// Provides the current date and time
	///</summary>
	[Zalrafen.Kernel.MetaData] public class DateTimeGenerator : VComponent, IValueGenerator, IManagedCategories
	{
		#region Public Properties

		[VCategory("DateTime")]
		[VBindable(VBindableSupport.Source)]
		public System.DateTime DateTime
		{
            get { return (System.DateTime)_DateTime.Value; }            
		}
		[VCategory("DateTime")]
		[DefaultValue(true)]
        [VBindable]
		public bool UTC
		{
			get { return _UTC.Value; }
			set { _UTC.SetValue(value); }
		}

        [VCategory("TimeZoneOffset")]
        [Sort(1, 0)]
        [DefaultValue(0)]
        [VBindable]
        [MinMax(-12, 12)]
        public int TimeZoneOffsetHours
        {
            get { return _TimeZoneOffsetHours.Value; }
            set { _TimeZoneOffsetHours.SetValue(value); }
        }

        [VCategory("TimeZoneOffset")]
        [Sort(2, 0)]
        [DefaultValue(0)]
        [VBindable]
        [MinMax(0, 59)]
        public int TimeZoneOffsetMinutes
        {
            get { return _TimeZoneOffsetMinutes.Value; }
            set { _TimeZoneOffsetMinutes.SetValue(value); }
        }

		[VCategory("Date")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(1, 0)]
		public DateTime Date
		{
			get { return (DateTime)_Date.Value; }
		}
		[VCategory("Date")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(4, 0)]
		public int Day
		{
			get { return _Day.Value; }
		}
		[VCategory("Date")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(5, 0)]
		public int DayOfWeek
		{
			// Cast from System.DayOfWeek, so Sunday is 0 and Saturday is 6.
			get { return _DayOfWeek.Value; }
		}
		[VCategory("Date")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(3, 0)]
		public int Month
		{
			get { return _Month.Value; }
		}
		[VCategory("Date")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
		public int Year
		{
			get { return _Year.Value; }
		}
		[VCategory("Time")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(1, 0)]
        public TimeSpan Time
		{
            get { return (TimeSpan)_Time.Value; }
		}
		[VCategory("Time")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(5, 0)]
		public int Millisecond
		{
			get { return _Millisecond.Value; }
		}
		[VCategory("Time")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(4, 0)]
		public int Second
		{
			get { return _Second.Value; }
		}
		[VCategory("Time")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(3, 0)]
		public int Minute
		{
			get { return _Minute.Value; }
		}
		[VCategory("Time")]
        [BrowsableAttribute(true)]
		[VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
		public int Hour
		{
			get { return _Hour.Value; }
		}

		#endregion

		#region Variables

		/// <summary>
		/// Plain copies of the inputs, refreshed only when group A is validated; GenerateValue
		/// reads these rather than the bindable slots.
		/// </summary>
		private bool utc;
        private int offsetHours;
        private int offsetMinutes;

        private VAnyObject _DateTime;
		private VBoolean _UTC;

        private VInt32 _TimeZoneOffsetHours;
        private VInt32 _TimeZoneOffsetMinutes;

        private VAnyObject _Date;
        private VInt32 _Day;
        private VInt32 _DayOfWeek;
        private VInt32 _Month;
        private VInt32 _Year;
         
        private VAnyObject _Time;

		private VInt32 _Millisecond;
		private VInt32 _Second;
		private VInt32 _Minute;
		private VInt32 _Hour;

		#endregion

		#region Generator

		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.Z; }
		}
 
		/// <summary>
		/// The group given to each slot decides which change flag it belongs to: A for the inputs,
		/// a for the date parts, b for hour, minute and second, and c for the values that change on
		/// every call.
		/// </summary>
		public DateTimeGenerator(VSite site, string name) : base(site, name) 
		{
			_UTC = new VBoolean(BGroup.A, this, false);
			_TimeZoneOffsetHours = new VInt32(BGroup.A, this, 0);
			_TimeZoneOffsetMinutes = new VInt32(BGroup.A, this, 0);
			_Date = new VAnyObject(BGroup.a, this, new DateTime());
			_Day = new VInt32(BGroup.a, this, 0);
			_DayOfWeek = new VInt32(BGroup.a, this, 0);
			_Month = new VInt32(BGroup.a, this, 0);
			_Year = new VInt32(BGroup.a, this, 0);
			_Second = new VInt32(BGroup.b, this, 0);
			_Minute = new VInt32(BGroup.b, this, 0);
			_Hour = new VInt32(BGroup.b, this, 0);
			_DateTime = new VAnyObject(BGroup.c, this, new DateTime());
			_Millisecond = new VInt32(BGroup.c, this, 0);
			_Time = new VAnyObject(BGroup.c, this, new TimeSpan());
		}
		
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The write order below must match the read order in Deserialize; the offsets come
			// last so that version 1 streams, which end before them, can still be read.
			serializer.WriteVersion(2);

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
            serializer.Write(_TimeZoneOffsetHours);
            serializer.Write(_TimeZoneOffsetMinutes);
		}
		
		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			byte version = deserializer.ReadVersion(2);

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

            // A version 1 stream holds no offsets, so zero offsets in group A are created instead
            // of reading past its end.
            _TimeZoneOffsetHours = (version >= 2) ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A, this, 0);
            _TimeZoneOffsetMinutes = (version >= 2) ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A, this, 0);
		}	

		#region Validation
		
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Input
			if ((groups & BGroup.A) != 0)
			{
				utc			= _UTC.Value;
                offsetHours = _TimeZoneOffsetHours.Value;
                offsetMinutes = _TimeZoneOffsetMinutes.Value;
			}

			// Generate
			if ((groups & BGroup.Z) != 0)
			{
				GenerateValue(renderer, ref groups);
			}

			return groups;
		}

		/// <summary>
		/// Category display order handed out by GetSortedCats.
		/// </summary>
		[Localizable(false)]
		private static string[] SORTED = new string[] { "DateTime", "Date", "Time" };

		public bool CanSort { get { return true; } }
		public string[] GetDefaultCollapsed() { return null; }
		public string[] GetSortedCats() { return SORTED; }

		#endregion

		/// <summary>
		/// Shared by all instances: the round trip of the last clock sample, and the local and UTC
		/// time taken at that moment.
		/// </summary>
		private static uint FRAME;
		private static DateTime NOW;
		private static DateTime NOWUTC;

		public void GenerateValue(VRenderer renderer, ref BGroup groups)
		{
			// The clock is read at most once per round trip; later instances in the same round
			// trip reuse NOW and NOWUTC, so their outputs agree.
			if (FRAME != renderer.RoundTrip)
			{
				FRAME = renderer.RoundTrip;
				NOW = System.DateTime.Now;
				NOWUTC = System.DateTime.UtcNow;
			}

			// Local time is the fallback: it is used unchanged while FRAME is 0, and kept if
			// shifting by the offset fails.
			var v = NOW;

			// AddMinutes throws when the result leaves the DateTime range; the empty catch then
			// leaves v at local NOW, with neither UTC nor the offset applied.
			try
			{
				if (FRAME > 0)
				{
                    // The offset in minutes is hours times 60 plus minutes. Hours 2 and minutes 30
                    // add 150 minutes. Hours -5 and minutes 30 give -300 + 30 = -270, which shifts
                    // the time four and a half hours back.
                    v = (utc ? NOWUTC : NOW).AddMinutes((offsetHours * 60) + offsetMinutes);
				}
			}
			catch { }

			bool d;

			d = false;

			// Each SetValue result serves as a changed flag, so group a is raised only if at least
			// one date part differs from its previous value.
			if (_Date.SetObjectValue(v.Date)) d = true;
			if (_Day.SetValue(v.Day)) d = true;
			if (_DayOfWeek.SetValue((int)v.DayOfWeek)) d = true;
			if (_Month.SetValue(v.Month)) d = true;
			if (_Year.SetValue(v.Year)) d = true;
			if (d) { groups |= BGroup.a; }

			d = false;

			// Same rule for the time parts: group b is raised only when hour, minute or second
			// actually changed.
			if (_Second.SetValue(v.Second)) d = true;
			if (_Minute.SetValue(v.Minute)) d = true;
			if (_Hour.SetValue(v.Hour)) d = true;
			if (d) { groups |= BGroup.b; }

			// These three are assigned without a change check, and group c is raised on every
			// call.
			_DateTime.Value = v;

			_Time.Value = v.TimeOfDay;
			_Millisecond.Value = v.Millisecond;
			
			groups |= BGroup.c;
		}
		#endregion
	}
}
