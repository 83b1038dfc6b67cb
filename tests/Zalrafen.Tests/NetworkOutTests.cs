/*
 * Checks the sending nodes against listeners on the loopback interface. OSCOut gets a float input
 * through its custom model, and the datagrams it sends are decoded by hand. The TcpClient node's
 * Send method is invoked after a frame; a listening server must receive one ASCII line, and a port
 * with no listener must produce a log message that names the port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using Zalrafen.DeviceIO;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
    /// <summary>The sending nodes, OSC out and the TCP client, reaching listeners on this machine.</summary>
    public class NetworkOutTests
    {

        [Fact]
        public void OscOut_SendsItsFloatInputWhenItChanges()
        {
            // Port 0 lets the OS choose a free port; OSCOut is pointed at the chosen one below.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Receive throws after 3 s instead of blocking the test forever.
                udp.Client.ReceiveTimeout = 3000;
                var scene = new VScene();
                var osc = new OSCOut(scene, "osc") { IP = "127.0.0.1", Port = ((IPEndPoint)udp.Client.LocalEndPoint).Port, Address = "/value" };
                var model = (ICustomModel)osc;
                IMember input, output;
                // Adds a float input named "f" using the first property-input kind the model
                // offers.
                Assert.True(model.AddItem(model.GetAddItems(CustomModelTypes.PropertyInput)[0], "f", model.DefaultCategory, out input, out output));
                // Frames run before the value changes, so the input's initial 0 is sent first.
                TestMachine.RunFrames(scene, 2);
                ((VProperty)input).PropertyDescriptor.SetValue(osc, 2.5f);
                TestMachine.RunFrames(scene, 2);

                IPEndPoint from = null;
                udp.Receive(ref from); // the first frame sends the input's first value, 0
                byte[] data = udp.Receive(ref from);
                string text = Encoding.ASCII.GetString(data);
                Assert.StartsWith("#bundle", text);
                // OSC pads strings with nulls to a multiple of 4: "/value" (6 bytes) gets 2 nulls
                // and ",f" gets 2.
                Assert.Contains("/value\0\0,f\0\0", text);
                // The message ends with the float argument, which OSC sends big-endian; its bytes
                // are reversed for BitConverter on a little-endian machine.
                byte[] f = { data[data.Length - 1], data[data.Length - 2], data[data.Length - 3], data[data.Length - 4] };
                Assert.Equal(2.5f, BitConverter.ToSingle(f, 0));

                // A later change goes out in the very frame that changed it.
                ((VProperty)input).PropertyDescriptor.SetValue(osc, 5f);
                // Only one frame is run, so the datagram must come from that frame.
                TestMachine.RunFrames(scene, 1);
                data = udp.Receive(ref from);
                f = new[] { data[data.Length - 1], data[data.Length - 2], data[data.Length - 3], data[data.Length - 4] };
                Assert.Equal(5f, BitConverter.ToSingle(f, 0));
            }
        }

        [Fact]
        public void TcpClient_SendsItsMessageToAServer_AndFailsOnAClosedPort()
        {
            // Port 0 again lets the OS pick; the actual port is read back from the listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                var scene = new VScene();
                var tcp = new Zalrafen.DeviceIO.Network.TcpClient(scene, "tcp") { ServerAddress = "127.0.0.1", ServerPort = port };
                TestMachine.RunFrames(scene, 1);
                // The first method whose name starts with "Send" is invoked as an event handler,
                // with the test as its sender.
                tcp.GetMethods().First(m => m.Name.StartsWith("Send")).Invoke(this, EventArgs.Empty);
                TestMachine.RunFrames(scene, 1);
                // AcceptTcpClient fails after 3 s if the node never connects.
                listener.Server.ReceiveTimeout = 3000;
                using (var client = listener.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 3000;
                    // The server must read exactly one ASCII line, "Message".
                    Assert.Equal("Message", new StreamReader(client.GetStream(), Encoding.ASCII).ReadLine());
                }
            }
            finally { listener.Stop(); }

            // Nothing listens on a port freed again: the failure is logged.
            port = TestMachine.FreeTcpPort();
            var messages = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Keeps only each message's text; the message queue is safe to fill from threads other
            // than the test's.
            Action<int, string, string, Guid> log = (level, module, message, source) => messages.Enqueue(message);
            // Subscribed before the send and removed in finally so that later tests do not fill
            // this queue.
            VLog.MessageHandler += log;
            try
            {
                var scene = new VScene();
                var tcp = new Zalrafen.DeviceIO.Network.TcpClient(scene, "tcp") { ServerAddress = "127.0.0.1", ServerPort = port };
                TestMachine.RunFrames(scene, 1);
                tcp.GetMethods().First(m => m.Name.StartsWith("Send")).Invoke(this, EventArgs.Empty);
                // Polls for at most 100 × 20 ms = 2 s; the leading space keeps a longer number
                // that merely ends with the port's digits from matching.
                for (int i = 0; i < 100 && !messages.Any(m => m.Contains(" " + port)); i++) System.Threading.Thread.Sleep(20);
                Assert.Contains(messages, m => m.Contains(" " + port));
            }
            finally { VLog.MessageHandler -= log; }
        }
    }
}
