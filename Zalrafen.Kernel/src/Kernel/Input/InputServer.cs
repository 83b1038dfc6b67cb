using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Zalrafen.OSC;

namespace Zalrafen.Kernel.Input
{
	/// <summary>
	/// An input source of the server: each poll it hands over the atoms that arrived since the
	/// last poll, as one bundle.
	/// </summary>
	public abstract class EventEntity : IDisposable
	{
		public DeviceTypes DeviceType { get; protected set; }
		public int DeviceID { get; protected set; }
		public int TouchGroups { get; protected set; }

		public void AssignDeviceID(int deviceID)
		{
			DeviceID = deviceID;
		}

		public abstract void BeginPoll();
		public abstract EventBundle PerformPoll();
		public abstract void EndPoll();

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected abstract void Dispose(bool disposing);
	}

	/// <summary>
	/// An entity whose atoms are queued by its event handlers (or fed from outside) and handed
	/// over at the next poll.
	/// </summary>
	public abstract class QueuedEventEntity : EventEntity
	{
		private readonly object sync = new object();
		private EventBundle pending = new EventBundle();
		private EventBundle polled;

		/// <summary> The atoms of the last poll, for filters that work on this entity's input. </summary>
		public EventBundle LastBundle { get { return polled; } }

		protected void Queue(EventAtom atom)
		{
			lock(sync)
				pending.Add(atom);
		}

		public override void BeginPoll() { }

		public override EventBundle PerformPoll()
		{
			lock(sync)
			{
				polled = pending;
				pending = new EventBundle();
			}
			return polled;
		}

		public override void EndPoll() { }

		protected override void Dispose(bool disposing) { }
	}

	/// <summary>
	/// Polls all input entities once a frame and sends their atoms, stamped with the time they
	/// are to be processed at, to the client: in the same process, or by UDP to the cluster.
	/// </summary>
	public class InputServer : IDisposable
	{
		private UdpClient udp;
		private int bundleID;

		public List<EventEntity> InputEntities { get; private set; }
		public InputClient DirectConnectedClient { get; set; }
		public string Address { get; set; }
		public ushort Port { get; set; }
		public int ClusterID { get; set; }

		public InputServer()
		{
			InputEntities = new List<EventEntity>();
		}

		public void SendInputData(double timeCode)
		{
			var bundle = new EventBundle { TimeCode = timeCode };
			foreach(var entity in InputEntities.ToArray())
			{
				entity.BeginPoll();
				var b = entity.PerformPoll();
				if(b != null)
					bundle.Atoms.AddRange(b.Atoms);
				entity.EndPoll();
			}

			if(bundle.Count == 0)
				return;

			if(DirectConnectedClient != null)
			{
				DirectConnectedClient.Receive(bundle);
				return;
			}

			if(string.IsNullOrEmpty(Address) || Port == 0)
				return;

			if(udp == null)
				udp = new UdpClient();

			var osc = new OscBundle();
			int id = ++bundleID;
			osc.AddElement(EventBundle.CreateTimeCodeMessage(ClusterID, bundle.TimeCode));
			foreach(var atom in bundle.Atoms)
				osc.AddElement(atom.SerializeToOSC(id));
			using(var ms = new MemoryStream())
			{
				osc.ToStream(ms);
				byte[] data = ms.ToArray();
				udp.Send(data, data.Length, Address, Port);
			}
		}

		public void Dispose()
		{
			if(udp != null)
				udp.Close();
			udp = null;
		}
	}
}
