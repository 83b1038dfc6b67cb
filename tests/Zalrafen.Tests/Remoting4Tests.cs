/*
 * Starts a Remoting4Server on a free TCP port and drives it with a plain TcpClient, using OSC
 * packets built by Request and read back by Response. The test sends a log level set and then a
 * get. Each request's first integer is an ID that the answer echoes. It then sends bytes that are
 * not valid OSC, after which the server closes the session.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Zalrafen.Kernel.CModel;
using Zalrafen.Remoting4.Internal;

namespace Zalrafen.Tests
{
    public class Remoting4Tests
    {
        static byte[] Request(string address, params int[] args)
        {
            var w = new OscWriter(true);
            var e = w.BeginPacket().BeginElement(address);
            foreach (int a in args)
                e.WriteInt32(a);
            w.EndElement().EndPacket();
            var seg = w.Close();
            // Close returns a segment of a buffer, so only its Count bytes from Offset are sent.
            return seg.Data.Skip(seg.Offset).Take(seg.Count).ToArray();
        }

        static OscMessage Response(NetworkStream stream)
        {
            var buffer = new byte[65536];
            int filled = 0;
            for (;;)
            {
                // Reads keep appending after the bytes already received, so a reply that arrives
                // in several TCP chunks is parsed whole.
                int n = stream.Read(buffer, filled, buffer.Length - filled);
                Assert.True(n > 0, "the session closed");
                filled += n;
                // Parses from offset 0 each time and returns once the message no longer reports
                // IncompleteData.
                var m = new OscMessage(new OscDataSegment(buffer, 0, filled));
                if (!m.IncompleteData)
                    return m;
            }
        }

        /// <summary>
        /// Remote control (the server the machine's start opens on its default port, here on a free
        /// one): a client's OSC request over TCP is answered with the request's ID; a packet that is
        /// no OSC ends the session.
        /// </summary>
        [Fact]
        public void RemoteControlAnswersRequestsOverTcp()
        {
            int port = TestMachine.FreeTcpPort();

            var server = new Remoting4Server(port);
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    var stream = client.GetStream();
                    // Without a timeout, a missing reply would hang the test; with it, Read throws
                    // instead.
                    stream.ReadTimeout = 5000;

                    var set = Request("/Zalrafen/LogLevel", 7, 75);       // set: clamped to 50
                    stream.Write(set, 0, set.Length);
                    var answer = Response(stream);
                    Assert.Equal("/Zalrafen/LogLevel", answer.Address);
                    Assert.Equal(new object[] { 7, 50 }, answer.Elements.Take(2));

                    // A get carries only the ID (8) and answers with the value the set left, 50.
                    var get = Request("/Zalrafen/LogLevel", 8);
                    stream.Write(get, 0, get.Length);
                    Assert.Equal(new object[] { 8, 50 }, Response(stream).Elements.Take(2));

                    var bad = new byte[] { 0, 0, 0, 8, (byte)'/', 0, 0, 0, (byte)',', (byte)'x', 0, 0 };
                    stream.Write(bad, 0, bad.Length);
                    // A Read returning 0 shows the server closed the connection.
                    Assert.Equal(0, stream.Read(new byte[16], 0, 16));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the listener on the port is shut down.
                server.Shutdown();
            }
        }
    }
}
