/*
 * Builds and reads the Art-Net packets of the driver. ParsePacket checks the 8-byte header and the
 * opcode in the receive buffer, then dispatches on the opcode. A poll records what its sender
 * wants and answers at once. A reply is queued. DMX data goes to the input universe at its port
 * address. A sync turns on sync mode and tells every node. An address packet reprograms a node and
 * re-announces. A trigger with a matching OEM code is queued under triggerLock. SendPollReply and
 * SendDMX build packets from each node's current net, subnet and universes and pass them to Send.
 * Sync mode lapses once 4 seconds pass without an ArtSync.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using AN = Zalrafen.Kernel.DMX.ArtNet;
using static Zalrafen.Config.MachineConfigFile;

namespace Zalrafen.Kernel.DMX.ArtNet
{
	/// <summary>The fixed values of the Art-Net protocol (version 14).</summary>
	public static class Constants
	{
		/// <summary>"Art-Net" and a zero: the first 8 bytes of every packet.</summary>
		public static readonly byte[] PacketHeader = Encoding.ASCII.GetBytes("Art-Net\0");
		/// <summary>
		/// 0x1936 is 6454, the UDP port Art-Net uses for sending and receiving.
		/// </summary>
		public const ushort Port = 0x1936;
		/// <summary>
		/// The protocol version goes out as two bytes, high first, so version 14 is 0 then 14.
		/// </summary>
		public const byte ProtHi = 0;
		public const byte ProtLo = 14;
	}

	/// <summary>Packet kinds; the opcode goes out low byte first.</summary>
	public enum Opcodes : ushort
	{
		/// <summary>
		/// ParsePacket rebuilds these from bytes 8 and 9 as low | high &lt;&lt; 8, so the bytes
		/// 0x00 0x50 give 0x5000, Dmx.
		/// </summary>
		Poll = 0x2000,
		PollReply = 0x2100,
		DiagData = 0x2300,
		Command = 0x2400,
		Dmx = 0x5000,
		Nzs = 0x5100,
		Sync = 0x5200,
		Address = 0x6000,
		Input = 0x7000,
		Trigger = 0x9900,
	}

	/// <summary>The node's state as its poll reply reports it.</summary>
	public enum NodeReportCodes : ushort
	{
		/// <summary>
		/// SendPollReply prints a node's reportCode as four hex digits at the start of its node
		/// report text.
		/// </summary>
		Debug = 0x0000,
		PowerOk = 0x0001,
		PowerFail = 0x0002,
		SocketWr1 = 0x0003,
		ParseFail = 0x0004,
		UdpFail = 0x0005,
		ShNameOk = 0x0006,
		LoNameOk = 0x0007,
		DmxError = 0x0008,
		DmxUdpFull = 0x0009,
		DmxRxFull = 0x000a,
		SwitchErr = 0x000b,
		ConfigErr = 0x000c,
		DmxShort = 0x000d,
		FirmwareFail = 0x000e,
		UserFail = 0x000f,
	}

	/// <summary>Priorities of diagnostic messages.</summary>
	public enum PriorityCodes : byte
	{
		/// <summary>
		/// A poll's diagPriority is stored per sender as the lowest priority of diagnostics that
		/// sender asked for.
		/// </summary>
		Low = 0x10,
		Med = 0x40,
		High = 0x80,
		Critical = 0xe0,
		Volatile = 0xf0,
	}

	/// <summary>
	/// Packed with no padding, so the fields match the packet bytes one for one.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PkPoll
	{
		public byte protVerHi, protVerLo;
		/// <summary>Bit 2: send diagnostics; bit 3: diagnostics by unicast (else broadcast).</summary>
		public byte flags;
		public byte diagPriority;
	}

	/// <summary>
	/// SendPollReply sizes every array field to its SizeConst, through Fixed or a new array.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PkPollReply
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] ipAddress;
		public ushort port;
		public byte versInfoHi, versInfoLo;
		public byte netSwitch, subSwitch;
		public byte oemHi, oemLo;
		public byte ubeaVersion;
		public byte status1;
		public byte estaManLo, estaManHi;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public byte[] shortName;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] longName;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] nodeReport;
		public byte numPortsHi, numPortsLo;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] portTypes;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] goodInput;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] goodOutput;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] swIn;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] swOut;
		public byte acnPriority, swMacro, swRemote;
		public byte spare1, spare2, spare3;
		public byte style;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] mac;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] bindIp;
		public byte bindIndex;
		public byte status2;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] goodOutputB;
		public byte status3;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] defaultRespUid;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] public byte[] filler;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PkDiagData
	{
		public byte protVerHi, protVerLo;
		public byte filler1;
		public PriorityCodes priority;
		public byte filler2, filler3;
		public byte lengthHi, lengthLo;
	}

	/// <summary>
	/// The 512 channel bytes follow this header; lengthHi and lengthLo give their count big-endian.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PkDmx
	{
		public byte protVerHi, protVerLo;
		public byte sequence;
		public byte physical;
		/// <summary>Subnet (high nibble) and universe (low nibble) of the port address.</summary>
		public byte subUni;
		/// <summary>
		/// The net forms bits 8 to 14 of the 15-bit port address, above subUni.
		/// </summary>
		public byte net;
		public byte lengthHi, lengthLo;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PkAddress
	{
		public byte protVerHi, protVerLo;
		public byte netSwitch;
		public byte bindIndex;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public byte[] shortName;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] longName;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] swIn;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] swOut;
		public byte subSwitch;
		public byte swVideo;
		public byte command;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PkTrigger
	{
		public byte protVerHi, protVerLo;
		public byte filler1, filler2;
		public byte oemHi, oemLo;
		public byte key;
		public byte subKey;
	}
}

namespace Zalrafen.Kernel.DMX
{
	/// <summary>
	/// The Art-Net packets: polls and replies, DMX data (held back for ArtSync while senders
	/// synchronize), address programming, triggers and diagnostics.
	/// </summary>
	public partial class ArtNetDriver
	{
		/// <summary>
		/// Bit 7 of a switch byte means "set this value". A switch byte of 0 resets to the
		/// configured value (-1). Any other value leaves the setting as it is.
		/// </summary>
		const byte SwitchProgram = 0x80;

		/// <summary>Reads the received packet and acts on it.</summary>
		void ParsePacket(IPAddress from)
		{
			int len = recArgs.BytesTransferred;
			// Fewer than 10 bytes cannot hold the header and the opcode.
			if (recBuffer == null || len < 10) return;
			for (int i = 0; i < 8; i++)
				if (recBuffer[i] != AN.Constants.PacketHeader[i]) return;
			// The opcode comes low byte first.
			var opcode = (AN.Opcodes)(recBuffer[8] | (recBuffer[9] << 8));
			var now = DateTime.UtcNow;

			// Without an ArtSync for 4 seconds, data is taken at once again.
			if (syncMode && (now - lastSync).TotalSeconds > 4)
				syncMode = false;

			switch (opcode)
			{
				case AN.Opcodes.Poll:
					{
						AN.PkPoll poll;
						if (!GetPacket(out poll)) return;
						// Per-sender state is keyed by source address and created on that sender's
						// first poll.
						var info = gotPollInfo.GetOrAdd(from, _ => new PollInfo());
						info.lastRecd = now;
						info.sendDiag = (poll.flags & 0x04) != 0;
						// Bit 3 clear means broadcast, so flags 0x04 gives sendDiag true and
						// broadcastDiag true.
						info.broadcastDiag = (poll.flags & 0x08) == 0;
						info.minPrority = poll.diagPriority;
						// Every poll is answered at once with one reply per node.
						SendPollReply();
						break;
					}
				case AN.Opcodes.PollReply:
					{
						AN.PkPollReply reply;
						if (!GetPacket(out reply)) return;
						// Replies are only queued here, with their time of receipt.
						pollReplies.Enqueue(new RecdPollReply { reply = reply, time = now });
						break;
					}
				case AN.Opcodes.Dmx:
					{
						AN.PkDmx dmx;
						byte[] data = new byte[512];
						if (!GetPacket(out dmx, data)) return;
						// The declared length is clamped to the 512-byte buffer: 0x02 0x00 gives
						// 512, and 0x03 0x00 (768) also gives 512.
						int count = Math.Min(512, (dmx.lengthHi << 8) | dmx.lengthLo);
						// For example, net 1 and subUni 0x23 give address 0x123.
						int address = (dmx.net << 8) | dmx.subUni;
						var uni = FindInput(address);
						// Data comes in with priority 100. The last argument is 1 while sync mode
						// is on and 0 otherwise, which lets the input universe hold data until an
						// ArtSync.
						uni?.OnDMX(from, count, data, 100, syncMode ? 1 : 0);
						break;
					}
				case AN.Opcodes.Sync:
					// Each sync restarts the 4-second window checked above.
					syncMode = true;
					lastSync = now;
					foreach (var n in nodes)
						n.OnSync();
					break;
				case AN.Opcodes.Address:
					{
						AN.PkAddress address;
						if (!GetPacket(out address)) return;
						ProgramAddress(address);
						// The new reply lets controllers see the reprogrammed addresses.
						SendPollReply();
						break;
					}
				case AN.Opcodes.Trigger:
					{
						AN.PkTrigger trigger;
						if (!GetPacket(out trigger)) return;
						int oem = (trigger.oemHi << 8) | trigger.oemLo;
						// OEM code 0xFFFF accepts any receiver; any other code must equal this
						// driver's OemCode.
						if (oem != 0xFFFF && oem != OemCode) return;
						DMXTriggerType type;
						// Keys 0 to 3 map to trigger types; a packet with any other key is
						// dropped.
						switch (trigger.key)
						{
							case 0: type = DMXTriggerType.Ascii; break;
							case 1: type = DMXTriggerType.Macro; break;
							case 2: type = DMXTriggerType.Soft; break;
							case 3: type = DMXTriggerType.Show; break;
							default: return;
						}
						lock (triggerLock)
							newTriggers.Add(new Tuple<DMXTriggerType, int>(type, trigger.subKey));
						break;
					}
			}
		}

		/// <summary>The input universe at a 15-bit port address (net, subnet, universe), as the nodes are addressed now.</summary>
		Internal.InputUniverse FindInput(int address)
		{
			// The current addressing is checked first (Net, Subnet and the low nibble of
			// Universe). For example, Net 0, Subnet 2 and Universe 5 match 0x025. Only when
			// nothing matches is the address looked up in uniMap.
			foreach (var n in nodes)
				foreach (var uni in n.inputs)
					if (((n.Net << 8) | (n.Subnet << 4) | (uni.Universe & 0x0F)) == address)
						return uni;
			Internal.InputUniverse byCreation;
			return uniMap.TryGetValue(address, out byCreation) ? byCreation : null;
		}

		/// <summary>
		/// Applies an ArtAddress packet to the node it binds to: names, and net, subnet and port
		/// universes with bit 7 set (0 resets them to the configured ones).
		/// </summary>
		void ProgramAddress(AN.PkAddress a)
		{
			// A bind index of 0 is treated as 1.
			int index = Math.Max(1, (int)a.bindIndex);
			var node = nodes.Find(n => n.bindIndex == index);
			if (node == null) return;

			// A name whose first byte is 0 leaves the node's name unchanged.
			if (a.shortName != null && a.shortName[0] != 0)
				node.shortName = Terminated(a.shortName, 18);
			if (a.longName != null && a.longName[0] != 0)
				node.longName = Terminated(a.longName, 64);

			// netSwitch 0x85 sets net 5, 0x00 resets it to -1, and 0x05 leaves it alone. Net keeps
			// 7 bits; subnet and universes keep 4.
			if ((a.netSwitch & SwitchProgram) != 0) node._net = a.netSwitch & 0x7F;
			else if (a.netSwitch == 0) node._net = -1;
			if ((a.subSwitch & SwitchProgram) != 0) node._subnet = a.subSwitch & 0x0F;
			else if (a.subSwitch == 0) node._subnet = -1;

			for (int i = 0; i < 4; i++)
			{
				// Switch bytes for ports the node does not have are ignored.
				if (a.swIn != null && i < node.inputs.Count)
				{
					if ((a.swIn[i] & SwitchProgram) != 0) node.inputs[i]._universe = a.swIn[i] & 0x0F;
					else if (a.swIn[i] == 0) node.inputs[i]._universe = -1;
				}
				if (a.swOut != null && i < node.outputs.Count)
				{
					if ((a.swOut[i] & SwitchProgram) != 0) node.outputs[i]._universe = a.swOut[i] & 0x0F;
					else if (a.swOut[i] == 0) node.outputs[i]._universe = -1;
				}
			}
		}

		/// <summary>
		/// Copies at most size - 1 bytes, so the last byte stays 0; an 18-byte name keeps 17
		/// characters.
		/// </summary>
		static byte[] Terminated(byte[] text, int size)
		{
			var r = new byte[size];
			Array.Copy(text, r, Math.Min(text.Length, size - 1));
			return r;
		}

		/// <summary>
		/// Copies up to size bytes with no terminator kept; a null source gives all zeros.
		/// </summary>
		static byte[] Fixed(byte[] src, int size)
		{
			var r = new byte[size];
			if (src != null) Array.Copy(src, r, Math.Min(src.Length, size));
			return r;
		}

		/// <summary>Announces every node (one reply each) on the network's broadcast address.</summary>
		void SendPollReply()
		{
			// Without a socket or network info, nothing is sent.
			if (sock == null || netInfo == null) return;
			foreach (var n in nodes)
			{
				n.pollResponseSent++;
				// The counter counts every reply the node has sent. For example, reportCode 1 on
				// the 12345th reply gives "#0001 [2345] Zalrafen".
				string report = string.Format("#{0:X4} [{1:D4}] Zalrafen", (ushort)n.reportCode, n.pollResponseSent % 10000);
				var reply = new AN.PkPollReply
				{
					ipAddress = netInfo.IpAddress.GetAddressBytes(),
					port = AN.Constants.Port,
					versInfoHi = 0,
					versInfoLo = 1,
					netSwitch = (byte)n.Net,
					subSwitch = (byte)n.Subnet,
					oemHi = (byte)(OemCode >> 8),
					oemLo = (byte)OemCode,
					status1 = 0xD0, // indicators normal, addresses set by network
					shortName = Fixed(n.shortName, 18),
					longName = Fixed(n.longName, 64),
					nodeReport = Fixed(Encoding.ASCII.GetBytes(report), 64),
					numPortsLo = (byte)Math.Max(n.inputs.Count, n.outputs.Count),
					portTypes = new byte[4],
					goodInput = new byte[4],
					goodOutput = new byte[4],
					swIn = new byte[4],
					swOut = new byte[4],
					style = 0, // a DMX to / from Art-Net device
					mac = Fixed(netInfo.MacAddress?.GetAddressBytes(), 6),
					bindIp = netInfo.IpAddress.GetAddressBytes(),
					bindIndex = (byte)n.bindIndex,
					status2 = (byte)(0x08 | (netInfo.CanDhcp ? 0x04 : 0) | (netInfo.IsDhcp ? 0x02 : 0)), // 15-bit port addresses
					goodOutputB = new byte[4],
					defaultRespUid = new byte[6],
					filler = new byte[15],
				};
				// Ports past a node's input and output counts stay 0 in every array.
				for (int i = 0; i < 4; i++)
				{
					// Bit 7: can output from Art-Net to DMX; bit 6: can input to Art-Net.
					reply.portTypes[i] = (byte)((i < n.outputs.Count ? 0x80 : 0) | (i < n.inputs.Count ? 0x40 : 0));
					if (i < n.inputs.Count)
					{
						// Only the low nibble of the universe fits in a switch byte; net and
						// subnet go in netSwitch and subSwitch.
						reply.swIn[i] = (byte)(n.inputs[i].Universe & 0x0F);
						reply.goodInput[i] = (byte)(n.inputs[i].Active ? 0x80 : 0);
					}
					if (i < n.outputs.Count)
					{
						reply.swOut[i] = (byte)(n.outputs[i].Universe & 0x0F);
						reply.goodOutput[i] = (byte)(n.outputs[i].Active ? 0x80 : 0);
					}
				}
				// Every reply is broadcast, whichever sender polled.
				Send(netInfo.BroadcastAddress, AN.Opcodes.PollReply, ref reply);
			}
		}

		/// <summary>
		/// Sends the merged channels of every active output: to the unicast destinations when
		/// directed (the broadcast address when none is given), else broadcast.
		/// </summary>
		void SendDMX()
		{
			// Without a socket or network info, no data goes out.
			if (sock == null || netInfo == null) return;
			foreach (var n in nodes)
			{
				for (int i = 0; i < n.outputs.Count; i++)
				{
					var o = n.outputs[i];
					var channels = o.mergedData;
					// Outputs with no merged data are skipped.
					if (channels == null) continue;
					var data = new byte[512];
					// Channels are zero-padded to 512, so the length fields always say 512.
					Array.Copy(channels, data, Math.Min(channels.Length, 512));
					var pk = new AN.PkDmx
					{
						protVerHi = AN.Constants.ProtHi,
						protVerLo = AN.Constants.ProtLo,
						sequence = (byte)o.sequence,
						physical = (byte)i,
						subUni = (byte)((n.Subnet << 4) | (o.Universe & 0x0F)),
						net = (byte)n.Net,
						lengthHi = 512 >> 8,
						lengthLo = 512 & 0xFF,
					};
					// Sequence numbers run 1 to 255; 0 would switch the receiver's ordering off.
					o.sequence = o.sequence >= 255 ? 1 : o.sequence + 1;
					// The send time is recorded before the actual sends.
					o.lastSent = DateTime.UtcNow;

					// Directed mode with an empty destination list falls back to broadcast.
					if (sendMode == CDMX.CArtNet.CSendMode.Directed && unicastDest.Count > 0)
						foreach (var addr in unicastDest)
							Send(addr, AN.Opcodes.Dmx, ref pk, data);
					else
						Send(netInfo.BroadcastAddress, AN.Opcodes.Dmx, ref pk, data);
				}
			}
		}
	}
}
