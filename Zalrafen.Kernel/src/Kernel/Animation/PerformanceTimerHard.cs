/*
 * Gives static access to a high-resolution tick counter and converts tick counts to seconds. The
 * static constructor reads the frequency once. Now returns raw ticks; GetElapsed and GetInSeconds
 * divide tick counts by that frequency.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Animation
{
	[System.ComponentModel.Localizable(false)]
	public class PerformanceTimerHard
	{
		// This machine's performance counter: Stopwatch reads kernel32's QueryPerformanceCounter on Windows and the
		// monotonic clock elsewhere (Mono has no kernel32).
		private static bool QueryPerformanceFrequency(out ulong PerformanceFrequency) { PerformanceFrequency = (ulong)System.Diagnostics.Stopwatch.Frequency; return true; }

		private static bool QueryPerformanceCounter(out ulong PerformanceCount) { PerformanceCount = (ulong)System.Diagnostics.Stopwatch.GetTimestamp(); return true; }


		private static ulong frequency;

		public static ulong Frequency { get { return frequency; } }

		static PerformanceTimerHard()
		{
			if (!QueryPerformanceFrequency(out frequency)) throw new Exception("unable to query performance counter frequency");
		}

		public static ulong Now
		{
			get
			{
				ulong o;
				if (!QueryPerformanceCounter(out o)) throw new Exception("unable to query performance counter");
				return o;
			}
		}

		/// <summary>
		/// Seconds since startedAt. At 10,000,000 ticks per second, going from 5,000,000 to
		/// 20,000,000 gives 1.5. A start later than now gives 0 rather than wrapping the unsigned
		/// subtraction.
		/// </summary>
		public static double GetElapsed(ulong startedAt)
		{
			var now = Now;
			if (startedAt > now) return 0.0;
			return (now - startedAt) / (double)frequency;

		}

		/// <summary>
		/// Same as above with a caller-supplied now, so several measurements can share one reading.
		/// </summary>
		public static double GetElapsed(ulong startedAt, ulong now)
		{
			if (startedAt > now) return 0.0;
			return (now - startedAt) / (double)frequency;
		}

		public static double GetInSeconds(ulong time)
		{
			return time / (double)frequency;
		}
	}
}
