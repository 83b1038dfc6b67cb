using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Zalrafen.OSC
{
	// --------------------------------------------------------
	/// <summary>
	/// A destination for OSC packets.
	/// </summary>
	public abstract class NetWriter : NetBase
	{
		public abstract void Send (OscMessage message);

		// --------------------------------------------------------
		public void SendBundle (OscBundle bundle)
		{
			Send (bundle);
		}

	} //..end of class NetWriter


	// --------------------------------------------------------
	/// <summary>
	/// Sends each OSC packet as one UDP datagram to an IP address (unicast, multicast or
	/// broadcast) and port.
	/// </summary>
	public class UdpWriter : NetWriter
	{
		private Socket					socket;
		private IPEndPoint				endPoint;

		// --------------------------------------------------------
		public UdpWriter (string addr, int port)
		{
			endPoint = new IPEndPoint (IPAddress.Parse (addr), port);

			socket = new Socket (AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.EnableBroadcast = true;
		}

		// --------------------------------------------------------
		public override void Send (OscMessage message)
		{
			if (socket == null)
				throw new ObjectDisposedException (GetType ().Name);

			MemoryStream ms = new MemoryStream ();
			message.ToStream (ms);
			socket.SendTo (ms.GetBuffer (), (int) ms.Length, SocketFlags.None, endPoint);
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

	} //..end of class UdpWriter

}//.. end namespace
