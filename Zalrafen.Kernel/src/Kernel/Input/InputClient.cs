using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SlimDX;
using Zalrafen.OSC;

namespace Zalrafen.Kernel.Input
{
	/// <summary>
	/// Takes the bundles of the server (in the same process, or by UDP), holds each until its time
	/// code is due and then plays its atoms out to the virtual devices and the InputEvent
	/// listeners. It can record what it plays and play a recording back.
	/// </summary>
	public class InputClient : IDisposable
	{
		public delegate void InputEventHandler(EventAtom atom);

		private readonly object sync = new object();
		private readonly List<EventBundle> pending = new List<EventBundle>();
		private UdpClient udp;
		private ushort port;
		private bool recording;
		private double recordStart;
		private int playbackIndex = -1;

		public event InputEventHandler InputEvent;

		public List<VirtualDevice> VirtualDevices { get; private set; }
		public int ClusterID { get; set; }
		public string Address { get; set; }

		public List<EventBundle> RecordedBundles { get; set; }
		public int RecordedBundlesCount { get { return RecordedBundles != null ? RecordedBundles.Count : 0; } }

		public InputClient()
		{
			VirtualDevices = new List<VirtualDevice>();
		}

		/// <summary> Setting the port starts listening on it; if that fails the client stays unconnected. </summary>
		public ushort Port
		{
			get { return port; }
			set
			{
				port = value;
				if(udp != null)
					udp.Close();
				udp = null;
				try
				{
					var u = new UdpClient();
					u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
					u.Client.Bind(new IPEndPoint(IPAddress.Any, port));
					IPAddress group;
					if(!string.IsNullOrEmpty(Address) && IPAddress.TryParse(Address, out group) && IsMulticast(group))
						u.JoinMulticastGroup(group);
					udp = u;
				}
				catch(SocketException)
				{
				}
			}
		}

		public bool IsConnected { get { return udp != null; } }

		private static bool IsMulticast(IPAddress a)
		{
			byte[] b = a.GetAddressBytes();
			return b.Length == 4 && b[0] >= 224 && b[0] <= 239;
		}

		/// <summary> A bundle from the server. </summary>
		public void Receive(EventBundle bundle)
		{
			lock(sync)
				pending.Add(bundle);
		}

		/// <summary> Polls an entity directly (design mode without a server) and queues its atoms for the given time. </summary>
		public void FeedBundles(EventEntity entity, double timeCode)
		{
			if(entity == null)
				return;
			entity.BeginPoll();
			var b = entity.PerformPoll();
			if(b != null && b.Count > 0)
			{
				var copy = new EventBundle { TimeCode = timeCode };
				copy.Atoms.AddRange(b.Atoms);
				Receive(copy);
			}
			entity.EndPoll();
		}

		private void ReceiveNetwork()
		{
			if(udp == null)
				return;
			try
			{
				while(udp.Available > 0)
				{
					IPEndPoint from = null;
					byte[] data = udp.Receive(ref from);
					var bundle = ParseOSC(OscMessage.FromStream(new MemoryStream(data)) as OscBundle);
					if(bundle != null)
						Receive(bundle);
				}
			}
			catch(SocketException)
			{
			}
		}

		/// <summary> The bundle of a server's OSC bundle: its time code message and its atoms. </summary>
		internal static EventBundle ParseOSC(OscBundle body)
		{
			if(body == null)
				return null;
			var bundle = new EventBundle();
			foreach(var el in body.Elements)
			{
				var msg = el as OscElement;
				if(msg == null)
					continue;
				string[] parts = msg.Address.Split('/');
				if(parts.Length == 4 && parts[3] == "InputTimecode" && msg.Args.Length == 1 && msg.Args[0] is double)
					bundle.TimeCode = (double)msg.Args[0];
				else if(parts.Length == 7)
				{
					DeviceTypes type;
					int deviceID, bundleID;
					if(!Enum.TryParse(parts[3], out type) || !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out deviceID))
						continue;
					int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out bundleID);
					var atom = CreateInputAtomForParameters(type, deviceID, parts[5], bundleID, msg.Args);
					if(atom != null)
						bundle.Add(atom);
				}
			}
			return bundle;
		}

		/// <summary>
		/// The atom an OSC message describes: the touch groups come first, the values after them
		/// tell its kind (see <see cref="EventAtom.SerializeToOSC"/>). Unknown layouts give null.
		/// </summary>
		public static EventAtom CreateInputAtomForParameters(DeviceTypes deviceType, int deviceID, string eventID, int bundleID, object[] args)
		{
			if(args == null || args.Length < 1 || !(args[0] is int))
				return null;
			int groups = (int)args[0];
			int n = args.Length - 1;
			Func<int, float> f = i => Convert.ToSingle(args[i], CultureInfo.InvariantCulture);

			if(n == 0)
				return new EventAtom(deviceType, deviceID, eventID, groups);
			if(n == 1 && args[1] is int)
				return new EventAtomInt(deviceType, deviceID, eventID, groups, (int)args[1]);
			if(n == 1 && args[1] is bool)
				return new EventAtomBoolean(deviceType, deviceID, eventID, groups, (bool)args[1]);
			if(n == 3 && args[1] is float)
				return new EventAtomPosition(deviceType, deviceID, eventID, groups, f(1), f(2), f(3));
			if(n == 7 && args[1] is int && args[2] is string)
				return new EventAtomTouch(deviceType, deviceID, eventID, groups, (Touch.TouchType)(int)args[1], (string)args[2],
					f(3), f(4), f(5), f(6), f(7));
			if(n == 27 && args[1] is string)
			{
				var m = new Matrix();
				for(int r = 0; r < 4; r++)
					for(int c = 0; c < 4; c++)
						m[r, c] = f(4 + r * 4 + c);
				return new EventAtomVR(deviceType, deviceID, eventID, groups, (string)args[1], (TouchMethodEnum)(int)args[2], f(3), m,
					(uint)(int)args[20], (uint)(int)args[21], (uint)(int)args[22], f(23), f(24), f(25), f(26), f(27));
			}
			return null;
		}

		/// <summary>
		/// Plays out every bundle that is due at <paramref name="timeCode"/> (all of them with
		/// <paramref name="noDelay"/>), in time order, to the devices and listeners.
		/// </summary>
		public void Poll(double timeCode, bool noDelay)
		{
			ReceiveNetwork();

			List<EventBundle> due;
			lock(sync)
			{
				due = pending.Where(b => noDelay || b.TimeCode <= timeCode).OrderBy(b => b.TimeCode).ToList();
				foreach(var b in due)
					pending.Remove(b);
			}

			foreach(var device in VirtualDevices)
				device.BeginFrame();

			foreach(var bundle in due)
			{
				if(recording && bundle.TimeCode >= recordStart)
					RecordedBundles.Add(bundle);
				foreach(var atom in bundle.Atoms)
				{
					foreach(var device in VirtualDevices)
					{
						if(device.Accepts(atom))
							device.Feed(atom);
					}
					var h = InputEvent;
					if(h != null)
						h(atom);
				}
			}
		}

		/// <summary> Called once the frame has processed the polled input. </summary>
		public void PollProcessed()
		{
		}

		public void ClearAllTouches(bool localTouchesOnly)
		{
			foreach(var device in VirtualDevices)
			{
				if(!localTouchesOnly || device.DeviceID < 0)
					device.ClearAllTouches();
			}
		}

		/// <summary> Records the bundles played from <paramref name="startTimeCode"/> on. </summary>
		public void StartEventBundleRecording(double startTimeCode)
		{
			recordStart = startTimeCode;
			RecordedBundles = new List<EventBundle>();
			recording = true;
		}

		public void StopEventBundleRecording()
		{
			recording = false;
		}

		public void DiscardRecordedBundles()
		{
			recording = false;
			RecordedBundles = null;
			playbackIndex = -1;
		}

		/// <summary> Starts playing the recorded bundles; false if there are none. </summary>
		public bool StartRecordPlayback()
		{
			recording = false;
			playbackIndex = RecordedBundlesCount > 0 ? 0 : -1;
			return playbackIndex == 0;
		}

		/// <summary>
		/// Queues the next recorded bundle for <paramref name="timeCode"/> (with
		/// <paramref name="keepTimeCode"/>, at its recorded time); false once the recording is
		/// played through.
		/// </summary>
		public bool PlaybackNextRecord(double timeCode, bool keepTimeCode)
		{
			if(playbackIndex < 0 || playbackIndex >= RecordedBundlesCount)
				return false;
			var rec = RecordedBundles[playbackIndex++];
			var b = new EventBundle { TimeCode = keepTimeCode ? rec.TimeCode : timeCode };
			b.Atoms.AddRange(rec.Atoms);
			if(keepTimeCode)
				b.TimeCode = Math.Min(b.TimeCode, timeCode);
			Receive(b);
			return playbackIndex < RecordedBundlesCount;
		}

		public void Dispose()
		{
			if(udp != null)
				udp.Close();
			udp = null;
		}
	}
}
