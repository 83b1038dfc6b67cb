/*
 * Supplies timestamps in Stopwatch ticks, either live from the counter or, while Soft is true,
 * from whatever value was last stored through the Now setter, so time can be stepped by hand.
 * GetAdvanceValue converts seconds to ticks and GetElapsed converts a tick span back to seconds,
 * both using the frequency read once by the static constructor.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Animation
{
	public class PerformanceTimerSoft
	{
		// This machine's performance counter, as PerformanceTimerHard reads it.
		private static bool QueryPerformanceFrequency(out ulong PerformanceFrequency) { PerformanceFrequency = (ulong)System.Diagnostics.Stopwatch.Frequency; return true; }
		private static bool QueryPerformanceCounter(out ulong PerformanceCount) { PerformanceCount = (ulong)System.Diagnostics.Stopwatch.GetTimestamp(); return true; }
		static ulong frequency;
		static PerformanceTimerSoft()
		{
			if (! QueryPerformanceFrequency(out frequency))
				throw new System.Exception("unable to query performance counter frequency"); 
		}

		public static ulong Frequency
		{
			get { return frequency; }
		}

		public static ulong GetAdvanceValue(double seconds)
		{
			// Truncates toward zero: with a frequency of 10,000,000, 0.25 seconds gives 2,500,000
			// ticks.
			return (ulong) (frequency * seconds);
		}

		static bool soft;
		static ulong softNow;
		public static bool Soft 
		{ 
			get { return soft; }
			set
			{
				soft = value;
			}
		}

		public static ulong Now 
		{ 
			get
			{
				if (soft)
					return softNow;
				else
				{
					ulong ret;
					if (! QueryPerformanceCounter(out ret))
						throw new System.Exception("unable to query performance counter");
					return ret;
				}
			}
			set
			{
				softNow = value;
			}
		}

		public static double GetElapsed(ulong startedAt)
		{
			ulong now = Now;
			// Returns 0 here instead of letting the unsigned subtraction below wrap to a huge
			// value.
			if (startedAt > now)
				return 0;		// can it go backwards in time (e.g. SMP system?)

			return (double) (now - startedAt) / frequency; 
		}
	}
}
