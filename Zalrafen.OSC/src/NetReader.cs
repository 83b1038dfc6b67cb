using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Zalrafen.OSC
{
	// --------------------------------------------------------
	/// <summary>
	/// A source of OSC packets. Receive returns the next packet, or null when none is waiting.
	/// </summary>
	public abstract class NetReader : NetBase
	{
		public abstract OscMessage Receive ();

	} //..end of class NetReader


	// --------------------------------------------------------
	/// <summary>
	/// Receives OSC packets as UDP datagrams on a port, optionally joined to a multicast group.
	/// Receive does not block.
	/// </summary>
	public class UdpReader : NetReader
	{
		private Socket					socket;
		private byte[]					buffer = new byte[65536];

		// --------------------------------------------------------
		public UdpReader (int port)
			: this (port, null)
		{
		}

		// --------------------------------------------------------
		/// <summary>
		/// A negative port binds its absolute value shared, so other sockets on this machine may
		/// bind that port too. A null or empty multicastAddr joins no group.
		/// </summary>
		public UdpReader (int port, string multicastAddr)
		{
			socket = new Socket (AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			try
			{
				if (port < 0)
				{
					socket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
					port = -port;
				}
				socket.Bind (new IPEndPoint (IPAddress.Any, port));

				if (!string.IsNullOrEmpty (multicastAddr))
					socket.SetSocketOption (SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption (IPAddress.Parse (multicastAddr)));
			}
			catch
			{
				socket.Close ();
				throw;
			}
		}

		// --------------------------------------------------------
		/// <summary>
		/// Skips datagrams that are no OSC packet; null once nothing is waiting or after Dispose.
		/// </summary>
		public override OscMessage Receive ()
		{
			while (socket != null && socket.Available > 0)
			{
				int read = socket.Receive (buffer);
				OscMessage message = OscMessage.FromStream (new MemoryStream (buffer, 0, read, false));
				if (message != null)
					return (message);
			}

			return (null);
		}

		// --------------------------------------------------------
		protected override void Dispose (bool disposing)
		{
			if (disposing && socket != null)
			{
				socket.Close ();
				socket = null;
			}

			base.Dispose (disposing);
		}

	} //..end of class UdpReader

}//.. end namespace
