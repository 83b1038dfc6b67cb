using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.DMX.Internal;

namespace Zalrafen.Kernel.DMX.sACN
{
	/// <summary>
	/// The framing layer of an E1.31 synchronization packet (after the 38-byte root layer).
	/// Multi-byte fields go out in network order: call <see cref="FixEndian"/> once when all are set.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PacketFramingLayerSync
	{
		public ushort FlagsLen;
		public uint Vector;
		public byte SequenceNumber;
		public ushort SyncAddress;
		public ushort Reserved;

		public void FixEndian()
		{
			FlagsLen = (ushort)IPAddress.HostToNetworkOrder((short)FlagsLen);
			Vector = (uint)IPAddress.HostToNetworkOrder((int)Vector);
			SyncAddress = (ushort)IPAddress.HostToNetworkOrder((short)SyncAddress);
		}
	}
}

namespace Zalrafen.Kernel.DMX
{
	/// <summary>
	/// The E1.31 (streaming ACN) packets: DMX data, synchronization and universe discovery. A
	/// packet is a root layer (38 bytes), a framing layer and the data layer; lengths count from
	/// each layer's flags-and-length field, multi-byte numbers are big-endian.
	/// </summary>
	public partial class sACNDriver
	{
		const uint VECTOR_ROOT_E131_DATA = 0x00000004;
		const uint VECTOR_ROOT_E131_EXTENDED = 0x00000008;
		const uint VECTOR_E131_DATA_PACKET = 0x00000002;
		const uint VECTOR_E131_EXTENDED_SYNCHRONIZATION = 0x00000001;
		const uint VECTOR_E131_EXTENDED_DISCOVERY = 0x00000002;
		const uint VECTOR_UNIVERSE_DISCOVERY_UNIVERSE_LIST = 0x00000001;
		const int DISCOVERY_UNIVERSE = 64214;
		const int ROOT_LAYER_SIZE = 38;
		const byte DEFAULT_PRIORITY = 100;

		static readonly byte[] AcnPacketIdentifier = { 0x41, 0x53, 0x43, 0x2d, 0x45, 0x31, 0x2e, 0x31, 0x37, 0x00, 0x00, 0x00 };

		static unsafe void Put16(byte* p, int value) { p[0] = (byte)(value >> 8); p[1] = (byte)value; }
		static unsafe void Put32(byte* p, uint value) { p[0] = (byte)(value >> 24); p[1] = (byte)(value >> 16); p[2] = (byte)(value >> 8); p[3] = (byte)value; }
		static int Get16(byte[] b, int o) { return (b[o] << 8) | b[o + 1]; }
		static uint Get32(byte[] b, int o) { return (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]); }

		/// <summary>
		/// Writes the root layer: preamble, the ACN packet identifier, the root PDU's flags and
		/// <paramref name="length"/> (the packet's size less 16), the vector and this machine's CID.
		/// </summary>
		private unsafe void SetPacketRootLayer(byte* p, uint vector, int length)
		{
			Put16(p, 0x0010);
			Put16(p + 2, 0x0000);
			for (int i = 0; i < AcnPacketIdentifier.Length; i++)
				p[4 + i] = AcnPacketIdentifier[i];
			Put16(p + 16, 0x7000 | length);
			Put32(p + 18, vector);
			var cid = machineId.ToByteArray();
			for (int i = 0; i < 16; i++)
				p[22 + i] = cid[i];
		}

		/// <summary>Writes the source name into 64 bytes at <paramref name="p"/>.</summary>
		private unsafe void PutSourceName(byte* p)
		{
			for (int i = 0; i < 64; i++)
				p[i] = sourceNameBytes[i];
		}

		/// <summary>Sends the merged channels of an output universe as a data packet.</summary>
		private unsafe void SendDMX(OutputUniverse uni)
		{
			var channels = uni.mergedData;
			if (channels == null) return;
			int n = Math.Min(channels.Length, 512);
			int total = 126 + n;
			var packet = new byte[total];
			int universe = uni.Universe;

			byte seq = (byte)uni.sequence;
			uni.sequence = (uni.sequence + 1) & 0xFF;

			fixed (byte* p = &packet[0])
			{
				SetPacketRootLayer(p, VECTOR_ROOT_E131_DATA, total - 16);

				byte* f = p + ROOT_LAYER_SIZE;
				Put16(f, 0x7000 | (total - ROOT_LAYER_SIZE));
				Put32(f + 2, VECTOR_E131_DATA_PACKET);
				PutSourceName(f + 6);
				f[70] = DEFAULT_PRIORITY;
				Put16(f + 71, config.SyncOutputs ? config.OutputUniverse : 0);
				f[73] = seq;
				f[74] = 0; // options
				Put16(f + 75, universe);

				byte* d = f + 77;
				Put16(d, 0x7000 | (total - ROOT_LAYER_SIZE - 77));
				d[2] = 0x02; // VECTOR_DMP_SET_PROPERTY
				d[3] = 0xa1; // address and data type
				Put16(d + 4, 0x0000); // first property address
				Put16(d + 6, 0x0001); // address increment
				Put16(d + 8, 1 + n); // property value count: start code and channels
				d[10] = 0; // DMX start code
				for (int i = 0; i < n; i++)
					d[11 + i] = channels[i];
			}

			uni.lastSent = DateTime.UtcNow;
			Send(universe, packet, total);
		}

		/// <summary>
		/// Sends page <paramref name="page"/> of the universe discovery list (512 universes a page,
		/// sorted); returns whether more pages follow.
		/// </summary>
		private unsafe bool SendDiscovery(List<int> universes, int page)
		{
			var sorted = new List<int>(universes);
			sorted.Sort();
			int lastPage = sorted.Count == 0 ? 0 : (sorted.Count - 1) / 512;
			if (page > lastPage) return false;
			int first = page * 512;
			int count = Math.Max(0, Math.Min(512, sorted.Count - first));
			int total = ROOT_LAYER_SIZE + 74 + 8 + 2 * count;
			var packet = new byte[total];

			fixed (byte* p = &packet[0])
			{
				SetPacketRootLayer(p, VECTOR_ROOT_E131_EXTENDED, total - 16);

				byte* f = p + ROOT_LAYER_SIZE;
				Put16(f, 0x7000 | (total - ROOT_LAYER_SIZE));
				Put32(f + 2, VECTOR_E131_EXTENDED_DISCOVERY);
				PutSourceName(f + 6);
				// 4 reserved bytes stay 0.

				byte* u = f + 74;
				Put16(u, 0x7000 | (total - ROOT_LAYER_SIZE - 74));
				Put32(u + 2, VECTOR_UNIVERSE_DISCOVERY_UNIVERSE_LIST);
				u[6] = (byte)page;
				u[7] = (byte)lastPage;
				for (int i = 0; i < count; i++)
					Put16(u + 8 + 2 * i, sorted[first + i]);
			}

			Send(DISCOVERY_UNIVERSE, packet, total);
			return page < lastPage;
		}

		/// <summary>
		/// Reads the received packet: DMX data (start code 0) goes to the input universe of its
		/// number, held back for a synchronization address when it names one; a synchronization
		/// packet releases the data held for its address. Preview data, terminated streams and
		/// other packets are ignored.
		/// </summary>
		private void ParsePacket(IPAddress from)
		{
			var b = recBuffer;
			int len = recArgs.BytesTransferred;
			if (b == null || len < ROOT_LAYER_SIZE + 11) return;
			for (int i = 0; i < AcnPacketIdentifier.Length; i++)
				if (b[4 + i] != AcnPacketIdentifier[i]) return;

			uint rootVector = Get32(b, 18);
			int f = ROOT_LAYER_SIZE;
			uint framingVector = Get32(b, f + 2);

			if (rootVector == VECTOR_ROOT_E131_DATA && framingVector == VECTOR_E131_DATA_PACKET)
			{
				if (len < 126) return;
				int priority = b[f + 70];
				int syncAddress = Get16(b, f + 71);
				int options = b[f + 74];
				int universe = Get16(b, f + 75);
				// Preview data (bit 7) is not for output; a terminated stream (bit 6) ends.
				if ((options & 0xC0) != 0) return;
				int d = f + 77;
				int values = Get16(b, d + 8) - 1;
				if (b[d + 10] != 0 || values < 0) return;
				values = Math.Min(Math.Min(values, 512), len - (d + 11));
				var data = new byte[512];
				Array.Copy(b, d + 11, data, 0, values);

				InputUniverse target = null;
				lock (syncLock)
					foreach (var uni in inputs)
						if (uni.Universe == universe) { target = uni; break; }
				target?.OnDMX(from, values, data, priority, syncAddress);
			}
			else if (rootVector == VECTOR_ROOT_E131_EXTENDED && framingVector == VECTOR_E131_EXTENDED_SYNCHRONIZATION)
			{
				int syncAddress = Get16(b, f + 7);
				if (syncAddress == 0) return;
				InputUniverse[] targets;
				lock (syncLock)
					targets = inputs.ToArray();
				foreach (var uni in targets)
					uni.Sync(syncAddress);
			}
		}
	}
}
