/*
 * Combines 512-channel DMX output from several writers into one frame. Each Instance owns a buffer
 * and registers it, together with the channel range it has touched, under itself as key through
 * AddOutData; Dispose removes that registration. Merge rebuilds mergedData only after a change and
 * takes the highest value per channel where ranges overlap. DummyUniverse presents such a merged
 * output as an input universe.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Zalrafen.Kernel.DMX.Internal
{
	public class OutputUniverse
	{
		public struct OutPacket
		{
			public byte[] channels;

			public int minCh;
			public int maxCh;

			public OutPacket(byte[] c, int min, int max)
			{
				channels = c;
				minCh = min;
				maxCh = max;
			}
		}


		public ConcurrentDictionary<object, OutPacket> outData = new ConcurrentDictionary<object, OutPacket>();
		/// <summary>
		/// Scratch flags that Merge reuses to mark channels already set by a writer in the current
		/// pass.
		/// </summary>
		public bool[] written = new bool[512];

		public bool dirty;
		public byte[] mergedData;
		/// <summary>
		/// Base frame for the next merge. It is only updated when keepLast is set, so channels that
		/// no writer covers keep their last merged value instead of 0.
		/// </summary>
		public byte[] lastData;
		public DateTime lastSent = DateTime.UtcNow;
		public DateTime lastChanged;

		public int sequence = 1;
		public readonly string description;
		public readonly int origUniverse;

		public bool keepLast;

		public int _universe = -1;
		public int Universe => _universe >= 0 ? _universe : origUniverse;
		public bool Active => mergedData != null;

		#region Merging

		public OutputUniverse(int orgUni, bool keep, string desc)
		{
			origUniverse = orgUni;
			keepLast = keep;
			description = desc;
		}

		public void AddOutData(byte[] data, int minCh, int maxCh, object from)
		{
			var packet = new OutPacket(data, minCh, maxCh);
			outData.AddOrUpdate(from, packet, (_, p) => packet);
			dirty = true;
		}

		public void RemOutData(object from)
		{
			if (outData.TryRemove(from, out OutPacket _))
			{
				dirty = true;
			}
		}

		public void Merge()
		{
			if (!dirty) return;
			dirty = false;
			if (outData.Count == 0)
			{
				mergedData = null;
				return;
			}

			// Starts from the kept frame, or from zeros. Cloning means the array already handed
			// out as mergedData is not modified.
			var data = (byte[]) lastData?.Clone() ?? new byte[512];
			Array.Clear(written, 0, 512);

			foreach (var p in outData.ToArray())
			{
				var chs = p.Value.channels;
				int minIx = Math.Max(0, p.Value.minCh);
				// Clamps each writer's half-open range [minCh, maxCh) to the universe.
				int maxIx = Math.Min(512, p.Value.maxCh);

				for (int i = minIx; i < maxIx; i++)
				{
					// The first writer of a channel overwrites the base value, and later writers
					// can only raise it. Example: writers with 30 and 80 on channel 5 give 80.
					if (written[i]) data[i] = Math.Max(data[i], chs[i]);
					else
					{
						data[i] = chs[i];
						written[i] = true;
					}
				}
			}

			// Keeps the previous array when the content is unchanged, so lastChanged moves only on
			// a real change.
			if (mergedData == null || !mergedData.SequenceEqual(data))
			{
				mergedData = data;
				if (keepLast)
					lastData = data;
				lastChanged = DateTime.UtcNow;
			}
		}

		#endregion

		#region Out Instance

		/// <summary>
		/// 	Represents an instance of a Dmx output. Can output data on the <see cref="OutputUniverse"/>
		/// </summary>
		internal class Instance : IDMXOutputUniverse
		{
			OutputUniverse universe;
			byte[] outData;
			int maxCh;
			/// <summary>
			/// minCh 512 and maxCh 0 make the range empty until the first write.
			/// </summary>
			int minCh = 512;

			public Instance(OutputUniverse uni)
			{
				universe = uni;
				outData = new byte[512];
			}

			public bool Active => true;

			public byte[] GetChannels()
			{
				return outData;
			}

			public void SetChannel(int index, byte value)
			{
				if (index < 0 || index >= 512) throw new ArgumentOutOfRangeException(nameof(index));

				outData[index] = value;

				minCh = Math.Min(minCh, index);
				maxCh = Math.Max(maxCh, index + 1);

				// Re-registers the same buffer by reference on every write, with the widened
				// range.
				universe.AddOutData(outData, minCh, maxCh, this);
			}

			public void SetChannels(int index, byte[] values, int count = -1, int offset = 0)
			{
				if (index < 0 || index >= 512) throw new ArgumentOutOfRangeException(nameof(index));
				if (values == null) throw new ArgumentNullException(nameof(values));
				if (count < 0) count = values.Length;
				if (count > values.Length) throw new ArgumentOutOfRangeException(nameof(count));
				if (index + count > 512) throw new ArgumentOutOfRangeException(nameof(count));
				if (offset < 0 || offset + count > values.Length) throw new ArgumentOutOfRangeException(nameof(offset));

				Array.Copy(values, offset, outData, index, count);

				minCh = Math.Min(minCh, index);
				maxCh = Math.Max(maxCh, index + count);

				universe.AddOutData(outData, minCh, maxCh, this);
			}

			public override string ToString()
			{
				return universe.description;
			}

			#region IDisposable Implementation

			public void Dispose()
			{
				universe?.RemOutData(this);
				universe = null;
			}
			#endregion
		}

		#endregion
	}

	class DummyUniverse : IDMXInputUniverse
	{
		private OutputUniverse outUni;

		byte[] data = new byte[512];

		public DummyUniverse()
		{
			outUni = new OutputUniverse(0, true, "dummy");
		}

		public DummyUniverse(int uni)
		{
			outUni = new OutputUniverse(uni, true, $"dummy {uni}");
		}

		public IDMXOutputUniverse GetOutInstance()
		{
			return new OutputUniverse.Instance(outUni);
		}

		public bool Active => outUni.Active;
		public byte[] GetChannels()
		{
			outUni.Merge();
			// Keeps the previous frame when no writer is registered, because Merge then sets
			// mergedData to null.
			return data = outUni.mergedData ?? data;
		}

		public override string ToString()
		{
			return outUni.ToString();
		}
	}
}
