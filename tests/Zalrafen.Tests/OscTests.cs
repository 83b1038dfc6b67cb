/*
 * Checks the OSC library from both ends. Packets are built here byte by byte in OSC 1.0 wire
 * format, sent over loopback UDP and read back through a UdpReader and an OscDispatcher, whose
 * events must come in a fixed order. A queue-fed reader and a dispatcher with a settable clock
 * test how bundles are held until their time tag. A float input node, the sample form's send
 * button and the OscManager's per-control sending are checked against the same hand-made encoding.
 * Wait polls a reader, and Field reaches the form's private controls by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zalrafen.OSC;

namespace Zalrafen.Tests
{
    public class OscTests
    {
        /// <summary>
        /// Polls up to 200 times with 10 ms between tries, about 2 s in all, and returns null if
        /// nothing came. Callers cast the result straight away, so a missing packet fails the test
        /// there.
        /// </summary>
        static OscMessage Wait(NetReader reader)
        {
            for (int i = 0; i < 200; i++)
            {
                var m = reader.Receive();
                if (m != null) return m;
                System.Threading.Thread.Sleep(10);
            }
            return null;
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field gives a
        /// NullReferenceException rather than a clear assertion.
        /// </summary>
        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        // OSC 1.0 wire format, as another program's sender writes it: padded strings, big-endian numbers.
        static byte[] Str(string v)
        {
            // Always leaves at least one zero terminator and rounds up to a multiple of 4: "/a"
            // gives 4 bytes, "#bundle" (7) gives 8, and a 4-character string gives 8 with four
            // zeros.
            var b = new byte[(v.Length / 4 + 1) * 4];
            System.Text.Encoding.ASCII.GetBytes(v, 0, v.Length, b, 0);
            return b;
        }
        /// <summary>
        /// Big-endian: the most significant byte comes first and each cast keeps only the low 8
        /// bits.
        /// </summary>
        static byte[] Int(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        /// <summary>
        /// GetBytes and ToInt32 use the same machine byte order, so the int holds the float's IEEE
        /// bits, which Int then writes big-endian.
        /// </summary>
        static byte[] Flt(float v) => Int(BitConverter.ToInt32(BitConverter.GetBytes(v), 0));
        static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
        /// <summary>
        /// A bundle element is its content prefixed by the content's length as a 4-byte int.
        /// </summary>
        static byte[] Sized(byte[] content) => Cat(Int(content.Length), content);

        [Fact]
        public void Dispatcher_RaisesEventsForThePacketsAUdpReaderReceives()
        {
            int port = TestMachine.FreeUdpPort();
            using (var reader = new UdpReader(port))
            using (var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                var dispatcher = new OscDispatcher();
                dispatcher.AddNetReader(reader);
                var log = new List<string>();
                var args = new List<object[]>();
                dispatcher.Message += (d, msg, r) => log.Add("M" + (r == reader));
                dispatcher.Bundle += (d, b) => log.Add("B" + b.Elements.Count);
                dispatcher.Element += (d, e) => { log.Add("E" + e.Address); args.Add(e.Args); };
                dispatcher.ElementEx += (d, e, r) => log.Add("X" + (r == reader));

                // Time tag 1 means "immediately" in OSC.
                byte[] now = { 0, 0, 0, 0, 0, 0, 0, 1 };
                // Type tags i, f, s and b; the blob is its size (1) followed by one byte 7, padded
                // to 4 bytes.
                byte[] a = Cat(Str("/a"), Str(",ifsb"), Int(1), Flt(2.5f), Str("xyz"), Int(1), new byte[] { 7, 0, 0, 0 });
                // A bundle nested inside the outer bundle, holding one message.
                byte[] inner = Cat(Str("#bundle"), now, Sized(Cat(Str("/b"), Str(",f"), Flt(2f))));
                var to = new IPEndPoint(IPAddress.Loopback, port);
                sender.SendTo(new byte[] { 1, 2, 3, 4 }, to);                          // no OSC packet: skipped
                sender.SendTo(Cat(Str("#bundle"), now, Sized(a), Sized(inner)), to);
                sender.SendTo(Cat(Str("/c"), Str(",")), to);
                // Purge drains on this thread, so the packets must have arrived first.
                System.Threading.Thread.Sleep(200);
                dispatcher.Purge();

                // One Message per received packet, then a Bundle with its element count, and for
                // each message its Element followed by ElementEx. The nested bundle's B1 comes
                // between /a and /b, and the skipped packet raises nothing.
                Assert.Equal(new[] { "MTrue", "B2", "E/a", "XTrue", "B1", "E/b", "XTrue", "MTrue", "E/c", "XTrue" }, log);
                Assert.Equal(new object[] { 1, 2.5f, "xyz", new byte[] { 7 } }, args[0]);
                Assert.Equal(new object[] { 2f }, args[1]);
                // "," with no type tags gives an empty argument array.
                Assert.Empty(args[2]);
            }
        }

        // A float input node takes a number another program sends as text, on a machine whose decimal separator is a comma.
        [Fact]
        public void OscFloatNode_ReadsANumberSentAsTextAlikeOnACommaDecimalMachine()
        {
            int port = TestMachine.FreeUdpPort();
            var scene = new Zalrafen.Kernel.Sys.VScene();
            var node = new Zalrafen.DeviceIO.OSCFloat(scene, "osc") { Port = port, Address = "/v" };
            // One frame runs before anything is sent. The loop then runs a frame every 20 ms until
            // Arg1 leaves 0, or about 2 s pass.
            TestMachine.RunFrames(scene, 1);
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            using (var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            try
            {
                // The culture is switched only around sending and reading, and the finally
                // restores it. Under de-DE a culture-sensitive parse of "1.5" would not give 1.5.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                sender.SendTo(Cat(Str("/v"), Str(",s"), Str("1.5")), new IPEndPoint(IPAddress.Loopback, port));
                for (int i = 0; i < 100 && node.Arg1 == 0; i++)
                {
                    System.Threading.Thread.Sleep(20);
                    TestMachine.RunFrames(scene, 1);
                }
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(1.5f, node.Arg1);
        }

        /// <summary>
        /// Hands prepared messages to the dispatcher without a socket; null means nothing is
        /// waiting.
        /// </summary>
        class QueueReader : NetReader
        {
            public Queue<OscMessage> Queue = new Queue<OscMessage>();
            public override OscMessage Receive() => Queue.Count > 0 ? Queue.Dequeue() : null;
        }

        /// <summary>
        /// The dispatcher reads its clock through GetDateTime, so setting Now moves time without
        /// waiting.
        /// </summary>
        class ClockDispatcher : OscDispatcher
        {
            public DateTime Now;
            public ClockDispatcher() : base(true) { }
            protected override DateTime GetDateTime() => Now;
        }

        [Fact]
        public void Dispatcher_HoldsBundlesUntilTheirTimeTag()
        {
            var reader = new QueueReader();
            var dispatcher = new ClockDispatcher { Now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Local) };
            dispatcher.AddNetReader(reader);
            var log = new List<string>();
            dispatcher.Element += (d, e) => log.Add(e.Address);

            // NTP time tag: whole seconds since 1900-01-01 UTC go into the upper 32 bits, with a
            // zero fraction. The cast applies before the shift.
            ulong at(DateTime t) => (ulong)(t.ToUniversalTime() - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds << 32;
            reader.Queue.Enqueue(new OscBundle(at(dispatcher.Now.AddSeconds(10)), new OscElement("/later", new object[0])));
            reader.Queue.Enqueue(new OscBundle(1, new OscElement("/now1", new object[0])));
            reader.Queue.Enqueue(new OscElement("/plain", new object[0]));
            reader.Queue.Enqueue(new OscBundle(1, new OscElement("/now2", new object[0])));

            dispatcher.Purge();
            // The bundle tagged 10 s ahead is held, while the plain message and the immediate
            // bundles pass in arrival order.
            Assert.Equal(new[] { "/now1", "/plain", "/now2" }, log);

            // 11 s later the held tag is in the past, so this Purge releases /later after the
            // first three.
            dispatcher.Now = dispatcher.Now.AddSeconds(11);
            dispatcher.Purge();
            Assert.Equal("/later", log[3]);
        }

        [Fact]
        public void OscTest_SendButtonSendsTheFormsValuesInOsc10WireFormat()
        {
            using (var receiver = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            using (var form = new OSC_Test.Form1())
            {
                // Port 0 lets the system pick a free port, which is read back below.
                receiver.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                receiver.ReceiveTimeout = 2000;
                // Maximum is raised first because setting Value above Maximum throws.
                Field<NumericUpDown>(form, "Port_UpDown").Maximum = 65535;
                Field<NumericUpDown>(form, "Port_UpDown").Value = ((IPEndPoint)receiver.LocalEndPoint).Port;
                Field<TextBox>(form, "OSC_TextBox").Text = "/test/values";
                Field<ComboBox>(form, "ComboBox_Type").Text = "Float";
                Field<TextBox>(form, "Data_TextBox_2").Text = "2.5";
                Field<TextBox>(form, "Data_TextBox_4").Text = "-1";

                // The private click handler is called directly, with no form shown.
                form.GetType().GetMethod("Button_Send_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { form, EventArgs.Empty });

                var packet = new byte[1024];
                int n = receiver.Receive(packet);
                // The first 8 bytes are the padded "#bundle" and the 8-byte time tag is not
                // compared. The rest is one sized message whose second and fourth floats come from
                // text boxes 2 and 4, with 0 in the others.
                Assert.Equal(Str("#bundle"), packet.Take(8));
                Assert.Equal(Sized(Cat(Str("/test/values"), Str(",ffff"), Flt(0), Flt(2.5f), Flt(0), Flt(-1))), packet.Skip(16).Take(n - 16));
            }
        }

        [Fact]
        public void OscManager_SendsAControlsValueOnChangeAndGroupsOnTrigger()
        {
            int port = TestMachine.FreeUdpPort();
            using (var reader = new UdpReader(port))
            using (var manager = new OscManager())
            {
                manager.DestPort = port;
                manager.DestIP = "127.0.0.1";
                var bar = new TrackBar();
                // The address is given without a leading slash and arrives as "/slider".
                manager.SetAddress(bar, "slider");
                bar.Value = 3;

                var element = (OscElement)Assert.Single(((OscBundle)Wait(reader)).Elements);
                Assert.Equal("/slider", element.Address);
                Assert.Equal(new object[] { 3 }, element.Args);

                var group = new OscGroup();
                var text = new TextBox();
                var button = new Button();
                manager.SetAddress(text, "/text");
                manager.SetGroup(text, group);
                manager.SetGroup(button, group);
                manager.SetGroupTrigger(button, true);
                text.Text = "grouped";   // in a group without trigger: nothing is sent
                // OnClick is protected, so it is invoked by reflection. The trigger sends the
                // group's values, including the text set above.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });

                var elements = ((OscBundle)Wait(reader)).Elements;
                Assert.Equal("grouped", ((OscElement)Assert.Single(elements)).Args[0]);
                // The group send is the only further packet.
                Assert.Null(reader.Receive());
            }
        }

        [Fact]
        public void OscManager_DomainUpDownWithoutASelectedItemGivesNoElement()
        {
            using (var manager = new OscManager())
            {
                var domain = new DomainUpDown();
                domain.Items.Add("a");
                manager.SetAddress(domain, "/d");
                // Without a selected item there is no value, so Evaluate gives null.
                Assert.Null(manager.Evaluate(domain));
                domain.SelectedIndex = 0;
                Assert.Equal(new object[] { "a" }, manager.Evaluate(domain).Args);
            }
        }

        // A writer is shared by the managers sending to one address:port and closed when the last
        // leaves: going back to an earlier destination, or leaving one another manager still uses,
        // must keep the sending manager's writer open.
        [Fact]
        public void OscManager_KeepsSendingAfterDestinationChangesAndAnotherManagerLeaves()
        {
            int port1 = TestMachine.FreeUdpPort(), port2 = TestMachine.FreeUdpPort();
            using (var reader1 = new UdpReader(port1))
            using (var reader2 = new UdpReader(port2))
            using (var manager = new OscManager())
            {
                var bar = new TrackBar();
                manager.DestIP = "127.0.0.1";
                manager.DestPort = port1;
                manager.SetAddress(bar, "/v");
                // Switching to port2 and back to port1 must leave the writer for port1 usable.
                manager.DestPort = port2;
                manager.DestPort = port1;
                bar.Value = 4;
                Assert.Equal(new object[] { 4 }, ((OscElement)Assert.Single(((OscBundle)Wait(reader1)).Elements)).Args);

                // This manager uses the same destination, so its Dispose must not close the first
                // manager's writer.
                var other = new OscManager();
                other.DestIP = "127.0.0.1";
                other.DestPort = port1;
                other.Dispose();
                bar.Value = 5;
                Assert.Equal(new object[] { 5 }, ((OscElement)Assert.Single(((OscBundle)Wait(reader1)).Elements)).Args);
                // No value was sent while port2 was the destination.
                Assert.Null(reader2.Receive());
            }
        }
    }
}
