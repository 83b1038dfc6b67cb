/*
 * Averages the last Count integer samples with a ring buffer and a running sum, so Add and Result
 * take constant time.
 */
using System;
using Zalrafen.Kernel;

namespace Zalrafen.Kernel.Tools
{
	/// <summary>
	/// Moving average box filter for timing values
	/// </summary>
	class TimingBoxFilter
	{
		readonly int Count;
		readonly int[] Buffer;

		int Accu;
		int Index;
		bool Full;

		public TimingBoxFilter(int count = 64)
		{
			Count = count;
			Buffer = new int[Count];
			Reset();
		}

		public void Reset()
		{
			Index = 0;
			Accu = 0;
			Full = false;
			Array.Clear(Buffer, 0, Buffer.Length);
		}

		public void Add(int v)
		{
			// The running sum drops the value being overwritten and adds the new one, so it always
			// equals the sum of the buffer.
			Accu -= Buffer[Index];
			Buffer[Index] = v;
			Accu += Buffer[Index];

			Index++;

			if (Index == Count)
			{
				Index = 0;
				Full = true;
			}
		}

		public int Result
		{
			// Until the buffer is full, divides by the number of samples added so far, at least 1,
			// so an empty filter yields 0. For example, 10 then 20 gives 30 / 2 = 15, truncated.
			get { return Accu / (Full ? Count : Math.Max(1, Index)); }
		}
	}
}
