/*
 * Stores cumulative total-time and CPU-time readings in a fixed ring buffer and reports the CPU
 * share of elapsed time between the oldest and newest readings.
 */
using System;

namespace Zalrafen.Kernel.Tools
{
	class DifferentialTimingBoxFilter
	{
		readonly int Count;
		readonly Entry[] Buffer;
		int Index;
		bool Full;

		public DifferentialTimingBoxFilter(int count = 64)
		{
			Count = count;
			Index = count - 1;
			Buffer = new Entry[Count];
			Reset();
		}

		public void Reset()
		{
			Index = 0;
			Full = false;
		}

		public void Add(long totaltime, long cputime)
		{
			Buffer[Index] = new Entry(totaltime, cputime);

			Index++;
			if (Index == Count)
			{
				Index = 0;
				Full = true;
			}
		}

		public float Result
		{
			get
			{
				if (!Full && Index == 0) return 0.0f;

				int start = Full ? Index : 0;
				// When full, Index marks the oldest entry and the slot before it the newest; for
				// example, Count 4 after 5 adds gives start 1 and end 0.
				int end = Full ? (Index + Count - 1) % Count : Index - 1;

				long totalDur = Buffer[end].TotalTime - Buffer[start].TotalTime;
				long cpuDur = Buffer[end].CpuTime - Buffer[start].CpuTime;

				// A lone sample has start equal to end, so it also returns zero here.
				if (totalDur <= 1) return 0.0f;
				return cpuDur / (float)totalDur;
			}
		}

		struct Entry
		{
			public long TotalTime;
			public long CpuTime;

			public Entry(long t, long c) { TotalTime = t; CpuTime = c; }
		}

	}
}
