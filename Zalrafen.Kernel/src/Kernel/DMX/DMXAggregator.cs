/*
 * Combines several DMX drivers into one driver whose input and output universes form a single
 * index range, laid out in the order drivers were added. A universe index is resolved by walking
 * the drivers and subtracting each one's universe count until the index falls inside one of them.
 * Negative or past-the-end indices get an Internal.DummyUniverse cached per index, and input and
 * output share that cache. Validation and dispose calls are forwarded to every driver, and a
 * trigger counts as set if any driver reports it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalrafen.Kernel.DMX
{

	class DMXAggregator : IDMXDriver
	{
		public void Add(IDMXDriver driver)
		{
			drivers.Add(driver);
		}

		public void Dispose()
		{
			foreach (var d in drivers)
				d.Dispose();
			drivers = null;
		}

		public IDMXInputUniverse GetInputUniverse(int index)
		{
			if (index < 0) return GetDummyInput(index);

			// Example: drivers with 2 and 3 input universes and index 3 skip the first driver (3 →
			// 1) and return the second driver's universe 1.
			foreach (var d in drivers)
			{
				var c = d.GetInputUniverseCount();
				if (index < c)
					return d.GetInputUniverse(index);
				index -= c;
			}

			// The loop has subtracted the full total from index, so adding it back restores the
			// caller's index as the cache key (drivers of 2 and 3, index 7 → 2 + 5 = 7).
			return GetDummyInput(index + GetInputUniverseCount());
		}

		public int GetInputUniverseCount()
		{
			return drivers.Sum(d => d.GetInputUniverseCount());
		}

		public IDMXOutputUniverse GetOutputUniverse(int index)
		{
			if (index < 0) return GetDummyOutput(index);

			foreach (var d in drivers)
			{
				var c = d.GetOutputUniverseCount();
				if (index < c)
					return d.GetOutputUniverse(index);
				index -= c;
			}

			return GetDummyOutput(index + GetOutputUniverseCount());
		}

		public int GetOutputUniverseCount()
		{
			return drivers.Sum(d => d.GetOutputUniverseCount());
		}

		public bool GetTrigger(DMXTriggerType type, int index)
		{
			// Any short-circuits, so drivers after the first one reporting true are not queried.
			return drivers.Any(d => d.GetTrigger(type, index));
		}

		public void OnPostValidate()
		{
			foreach (var d in drivers)
				d.OnPostValidate();
		}

		public void OnPreValidate()
		{
			foreach (var d in drivers)
				d.OnPreValidate();
		}

		private Internal.DummyUniverse GetDummyInput(int index)
		{
			return dummies.GetOrAdd(index,
				i => new Internal.DummyUniverse(i)
			);
		}

		private IDMXOutputUniverse GetDummyOutput(int index)
		{
			// The output is derived from the input DummyUniverse at the same index, so both
			// directions share one cached object per index.
			return this.GetDummyInput(index).GetOutInstance();
		}

		private List<IDMXDriver> drivers = new List<IDMXDriver>(16);

		private ConcurrentDictionary<int, Internal.DummyUniverse> dummies = new ConcurrentDictionary<int, Internal.DummyUniverse>();
	}
}
