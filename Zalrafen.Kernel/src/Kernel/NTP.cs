using System;
using System.Net.Sockets;
using System.Net;

namespace Zalrafen.Kernel 
{
	/// <summary>
	/// Queries NTP servers for the current time; a DateTime with zero ticks means no answer.
	/// </summary>
	internal class NTP
	{
		/// <summary>
		/// Tried in this order; the first server that answers wins.
		/// </summary>
		static string[] servers = {
									  "time-a.nist.gov",
									  "time-b.nist.gov",
									  "utcnist.colorado.edu",
									  "time.nist.gov",
									  "time-nw.nist.gov",
									  "nist1.datum.com",
									  "nist1.dc.certifiedtime.com",
								  };

		/// <summary>
		/// Makes a timeout configurable UdpClient.
		/// </summary>
		private class _UdpClient : UdpClient
		{
			public _UdpClient(int timeout)
			{
				// The receive timeout is in milliseconds, so each server can block for about one
				// second.
				this.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
			}
		}

		private NTP()
		{
		}

		public static DateTime GetInternetTime()
		{
			foreach (string  ntpserver in servers)
			{
				DateTime res = GetInternetTime(ntpserver);
				// Zero ticks is the failure value from the single-host call, so that server is
				// skipped.
				if (res.Ticks != 0)
				{
					return (res);
				}
			}

			return new DateTime(0);
		}

		public static DateTime GetInternetTime(string host)
		{
			try 
			{
				int intNTPDataSize = 48;
				byte[] arrNTPData = new byte[intNTPDataSize];
				// Interrogate DNS for given host name.
				IPHostEntry hostAddresses = Dns.Resolve(host);
				// Only the first resolved address is tried; 123 is the NTP port.
				IPEndPoint IPEndpoint = new IPEndPoint(hostAddresses.AddressList[0], 123);
				UdpClient RequestSocket =  new _UdpClient(1000); 

				// Bind the requst object to the endpoint.
				try 
				{
					// Set the first byte of the message such that there is a 
					//   positive response to the C>S message from the server.
					RequestSocket.Connect(  IPEndpoint);
					// 0x1B sets leap indicator 0, version 3 and mode 3 (client) in the first
					// header byte.
					arrNTPData[0] = 27;//0x1B;
					// Send the request.
					RequestSocket.Send(arrNTPData, arrNTPData.Length);
					// Receive the response.
					arrNTPData = RequestSocket.Receive( ref IPEndpoint );
					// Validate the response.
					if (arrNTPData == null || arrNTPData.Length < intNTPDataSize)
						throw new Exception("Inavlid data");
					// Seconds
					// The Receive Timestamp is the time at which the request arrived at the server, 
					//   in 64-bit timestamp format.
					ulong intData = 0;
					// Bytes 32 to 35 hold whole seconds since 1900 in big-endian order.
					for (int i = 0; i <= 3; i++)
						intData = 256*intData + arrNTPData[32+ i];
					// Faction
					ulong intPart = 0;
					// Bytes 36 to 39 hold the fraction of a second in units of 1/2^32.
					for (int i = 4; i <= 7; i++)
						intPart = 256*intPart + arrNTPData[32+ i];
					// Given the response, it is then possible to extract the 
					//   time value from the response data.
					TimeSpan span = TimeSpan.FromMilliseconds(intData*1000 + (intPart * 1000)/0x100000000L);
					// NTP counts from 1 January 1900, and the result is UTC.
					DateTime dt = new DateTime(1900, 01, 01);
					dt += span;
					// Set up the return value.
					return dt;
				}
				finally 
				{
					// Explicity close the socket as by default the connection request 
					//   remains in a wait state for several minutes.
					RequestSocket.Close();
				}
			} 
			catch {}

			// Any failure (DNS, timeout, short reply) comes back as zero ticks, not as an
			// exception.
			return new DateTime(0);
		}
	}
}
