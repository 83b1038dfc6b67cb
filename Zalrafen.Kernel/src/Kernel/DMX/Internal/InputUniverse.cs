/*
 * Merges DMX data from several network senders into one 512-channel universe. OnDMX stores the
 * newest packet per sender address. Packets with a sync token wait in nextpackets until Sync
 * receives that token; other packets trigger an immediate merge. Sync builds a fresh frame into
 * actualData, and PreValidate copies that reference to postSyncData, which is what GetChannels
 * returns. Readers therefore see a new frame only after PreValidate runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Zalrafen.Kernel.DMX.Internal
{
	public class InputUniverse : IDMXInputUniverse
	{
		public ConcurrentDictionary<IPAddress, DMXPacket> curpackets = new ConcurrentDictionary<IPAddress, DMXPacket>();
		public ConcurrentDictionary<IPAddress, DMXPacket> nextpackets = new ConcurrentDictionary<IPAddress, DMXPacket>();

		public bool mergeLTP;
		public bool merging;

		/// <summary>
		/// When a packet arrives from this address, all stored packets are dropped first and this
		/// field resets to Any.
		/// </summary>
		public IPAddress cancelMerge = IPAddress.Any;

		public byte[] actualData = new byte[512];
		public byte[] postSyncData;

		public DateTime lastReceived;


		public readonly string description;
		public readonly int origUniverse;

		public int _universe = -1;



		#region Recv

		public class DMXPacket
		{
			public byte[] data;
			public int len;
			public DateTime time;
			public int prio;

			public int syncToken;
		}


		public InputUniverse(int uni, string desc)
		{
			origUniverse = uni;
			postSyncData = actualData;
			description = desc;
		}

		public void OnDMX(IPAddress from, int len, byte[] data, int prio, int syncToken)
		{
			if (Equals(cancelMerge, from))
			{
				curpackets.Clear();
				nextpackets.Clear();
				cancelMerge = IPAddress.Any;
			}

			var dmx = new DMXPacket {data = data, len = len, time = DateTime.UtcNow, prio = prio, syncToken = syncToken};

			if (syncToken != 0)
			{
				// Held back until Sync is called with the same token.
				nextpackets.AddOrUpdate(from, dmx, (_,__) => dmx);
				return;
			}

			curpackets.AddOrUpdate(from, dmx, (_, __) => dmx);
			Sync(0);
		}

		public void Sync(int token)
		{
			KeyValuePair<IPAddress, DMXPacket>[] newPackets;
			var data = new byte[512];

			DateTime now;
			int maxPrio = int.MinValue;

			if (token != 0)
			{
				if (nextpackets.IsEmpty) return;

				var pack = nextpackets.ToArray();
				foreach (var ixpvt in pack)
				{
					if (ixpvt.Value.syncToken == token)
					{
						curpackets.AddOrUpdate(ixpvt.Key, ixpvt.Value, (_, __) => ixpvt.Value);
						nextpackets.TryRemove(ixpvt.Key, out DMXPacket _);
					}
				}
			}

			if (curpackets.IsEmpty) return;
			newPackets = curpackets.ToArray();
			now = DateTime.UtcNow;


			// Oldest first, so with equal priority and mergeLTP the newest packet is copied last
			// and wins.
			foreach (var p in newPackets.OrderBy(p => p.Value.time))
			{
				// Senders silent for 10 seconds or more are removed from curpackets and skipped.
				if ((now - p.Value.time).TotalSeconds < 10.0)
				{
					if (p.Value.prio >= maxPrio)
					{
						// A higher priority replaces the frame, and lower priorities are ignored.
						// Equal priorities take the highest value per channel unless mergeLTP is
						// set. Example: two priority-100 senders with 50 and 200 on one channel
						// give 200.
						if ((mergeLTP || p.Value.prio > maxPrio))
						{
							Array.Copy(p.Value.data, 0, data, 0, p.Value.len);
						}
						else if (p.Value.prio == maxPrio)
						{
							for (int i = 0; i < p.Value.len; i++)
								data[i] = Math.Max(data[i], p.Value.data[i]);
						}

						maxPrio = p.Value.prio;
					}
				}
				else
				{
					curpackets.TryRemove(p.Key, out DMXPacket _);
				}
			}

			actualData = data;
			// True when more than one sender is still stored after pruning.
			merging = curpackets.Count > 1;
			if (curpackets.Count > 0)
				lastReceived = now;
		}

		#endregion



		#region Impl

		public void PreValidate()
		{
			postSyncData = actualData;
		}

		public byte[] GetChannels()
		{
			return postSyncData;
		}

		#endregion

		public int Universe => _universe >= 0 ? _universe : origUniverse;
		/// <summary>
		/// True while the last merged packet is under 5 seconds old.
		/// </summary>
		public bool Active => (DateTime.UtcNow - lastReceived).TotalSeconds < 5;

		public override string ToString()
		{
			return description;
		}
	}
}
