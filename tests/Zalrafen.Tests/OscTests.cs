using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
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
        static byte[] Bytes(OscMessage m)
        {
            var ms = new MemoryStream();
            m.ToStream(ms);
            return ms.ToArray();
        }

        static OscMessage RoundTrip(OscMessage m) => OscMessage.FromStream(new MemoryStream(Bytes(m)));

        static int FreePort()
        {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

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

        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void Element_IsWrittenInOsc10WireFormat()
        {
            var bytes = Bytes(new OscElement("/ab", new object[] { 1, 1.0f, "xyz", new byte[] { 7 } }));
            var expected = new byte[] {
                (byte)'/', (byte)'a', (byte)'b', 0,
                (byte)',', (byte)'i', (byte)'f', (byte)'s', (byte)'b', 0, 0, 0,
                0, 0, 0, 1,
                0x3f, 0x80, 0, 0,
                (byte)'x', (byte)'y', (byte)'z', 0,
                0, 0, 0, 1, 7, 0, 0, 0 };
            Assert.Equal(expected, bytes);
        }

        [Fact]
        public void Element_RoundTripsEveryArgumentType()
        {
            var bmp = new Bitmap(3, 2);
            var args = new object[] { -5, 2.5f, "plain", 1L << 40, 0x0000000280000000UL, 0.125, true, false, null,
                new byte[] { 1, 2, 3, 4, 5 }, new OscUnicodeString("Grüße"), new OscImage(bmp) };

            var back = (OscElement)RoundTrip(new OscElement("/all/types", args));

            Assert.Equal("/all/types", back.Address);
            Assert.Equal(new object[] { -5, 2.5f, "plain", 1L << 40, 0x0000000280000000UL, 0.125, true, false, null,
                new byte[] { 1, 2, 3, 4, 5 }, "Grüße" }, back.Args.Take(11).ToArray());
            var img = Assert.IsType<Bitmap>(back.Args[11]);
            Assert.Equal(new Size(3, 2), img.Size);
        }

        [Fact]
        public void Bundle_RoundTripsNestedElementsAndTimeTag()
        {
            var due = new DateTime(2030, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            ulong tag = (ulong)(due - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds << 32 | 0x80000000UL;
            var inner = new OscBundle(0, new OscElement("/in", new object[] { "x" }));
            var bundle = new OscBundle(tag, new OscElement("/a", new object[] { 1 }), inner);

            var bytes = Bytes(bundle);
            Assert.Equal("#bundle\0", System.Text.Encoding.ASCII.GetString(bytes, 0, 8));
            Assert.Equal(12, bytes[19]); // size of the first element: "/a", ",i", 1

            var back = (OscBundle)RoundTrip(bundle);
            Assert.Equal(tag, back.TimeTag);
            Assert.Equal(due.AddSeconds(0.5).ToLocalTime(), back.DateTime);
            Assert.Equal(2, back.Elements.Count);
            Assert.Equal(1, ((OscElement)back.Elements[0]).Args[0]);
            var nested = (OscBundle)back.Elements[1];
            Assert.Equal(DateTime.MinValue, nested.DateTime);
            Assert.Equal("/in", ((OscElement)nested.Elements[0]).Address);
        }

        [Fact]
        public void Errors_BadPacketsAddressesAndArguments()
        {
            Assert.Null(OscMessage.FromStream(new MemoryStream(new byte[] { 1, 2, 3, 4 })));
            var cut = Bytes(new OscElement("/a", new object[] { 1, "long string" }));
            Assert.Null(OscMessage.FromStream(new MemoryStream(cut, 0, cut.Length - 4)));
            Assert.Null(OscMessage.FromStream(new MemoryStream(Bytes(new OscElement("/a", new object[] { 1 })).Select((b, i) => i == 5 ? (byte)'x' : b).ToArray())));

            Assert.Throws<OscException>(() => new OscElement("", new object[] { 1 }));
            Assert.Throws<OscException>(() => new OscElement("/a b", new object[0]));
            Assert.Throws<OscException>(() => new OscElement("/a/[b/c]", new object[0]));
            Assert.Equal("x", new OscElement("x", false, 1).Address);
            OscElement.ValidateAddressPattern("/a/{b,c}/[0-9]*");
            Assert.Throws<OscException>(() => OscElement.ValidateServerAddress("/a/*"));
            Assert.Throws<OscException>(() => Bytes(new OscElement("/a", new object[] { DateTime.Now })));
        }

        [Fact]
        public void Match_FollowsOscPatterns()
        {
            Func<string, string, bool> m = (p, a) => new OscElement(p, false).Match(a);
            Assert.True(m("/ZALRAFEN/MachineID", "/ZALRAFEN/MachineID"));
            Assert.False(m("/ZALRAFEN/Machine", "/ZALRAFEN/MachineID"));
            Assert.True(m("/a/*/c", "/a/bbb/c"));
            Assert.False(m("/a/*", "/a/b/c"));
            Assert.True(m("/ch?n", "/chan"));
            Assert.True(m("/x[0-3]", "/x2"));
            Assert.False(m("/x[!0-3]", "/x2"));
            Assert.True(m("/{foo,bar}/1", "/bar/1"));
            Assert.False(m("/{foo,bar}/1", "/baz/1"));
        }

        [Fact]
        public void Dispatcher_RaisesEventsForWhatAUdpReaderReceives()
        {
            int port = FreePort();
            using (var reader = new UdpReader(port))
            using (var writer = new UdpWriter("127.0.0.1", port))
            {
                var dispatcher = new OscDispatcher();
                dispatcher.AddNetReader(reader);
                var log = new List<string>();
                dispatcher.Message += (d, msg, r) => log.Add("M" + (r == reader));
                dispatcher.Bundle += (d, b) => log.Add("B" + b.Elements.Count);
                dispatcher.Element += (d, e) => log.Add("E" + e.Address);
                dispatcher.ElementEx += (d, e, r) => log.Add("X" + (r == reader));

                writer.SendBundle(new OscBundle(0, new OscElement("/a", new object[] { 1 }),
                    new OscBundle(0, new OscElement("/b", new object[] { 2f }))));
                writer.Send(new OscElement("/c", new object[0]));
                System.Threading.Thread.Sleep(200);
                dispatcher.Purge();

                Assert.Equal(new[] { "MTrue", "B2", "E/a", "XTrue", "B1", "E/b", "XTrue", "MTrue", "E/c", "XTrue" }, log);
            }
        }

        class QueueReader : NetReader
        {
            public Queue<OscMessage> Queue = new Queue<OscMessage>();
            public override OscMessage Receive() => Queue.Count > 0 ? Queue.Dequeue() : null;
        }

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

            ulong at(DateTime t) => (ulong)(t.ToUniversalTime() - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds << 32;
            reader.Queue.Enqueue(new OscBundle(at(dispatcher.Now.AddSeconds(10)), new OscElement("/later", new object[0])));
            reader.Queue.Enqueue(new OscBundle(1, new OscElement("/now1", new object[0])));
            reader.Queue.Enqueue(new OscElement("/plain", new object[0]));
            reader.Queue.Enqueue(new OscBundle(1, new OscElement("/now2", new object[0])));

            dispatcher.Purge();
            Assert.Equal(new[] { "/now1", "/plain", "/now2" }, log);

            dispatcher.Now = dispatcher.Now.AddSeconds(11);
            dispatcher.Purge();
            Assert.Equal("/later", log[3]);
        }

        [Fact]
        public void OscTest_SendButtonSendsTheFormsValues()
        {
            int port = FreePort();
            using (var reader = new UdpReader(port))
            using (var form = new OSC_Test.Form1())
            {
                Field<NumericUpDown>(form, "Port_UpDown").Maximum = 65535;
                Field<NumericUpDown>(form, "Port_UpDown").Value = port;
                Field<TextBox>(form, "OSC_TextBox").Text = "/test/values";
                Field<ComboBox>(form, "ComboBox_Type").Text = "Float";
                Field<TextBox>(form, "Data_TextBox_2").Text = "2.5";
                Field<TextBox>(form, "Data_TextBox_4").Text = "-1";

                form.GetType().GetMethod("Button_Send_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { form, EventArgs.Empty });

                var bundle = Assert.IsType<OscBundle>(Wait(reader));
                var element = (OscElement)Assert.Single(bundle.Elements);
                Assert.Equal("/test/values", element.Address);
                Assert.Equal(new object[] { 0f, 2.5f, 0f, -1f }, element.Args);
            }
        }

        [Fact]
        public void OscManager_SendsAControlsValueOnChangeAndGroupsOnTrigger()
        {
            int port = FreePort();
            using (var reader = new UdpReader(port))
            using (var manager = new OscManager())
            {
                manager.DestPort = port;
                manager.DestIP = "127.0.0.1";
                var bar = new TrackBar();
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
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });

                var elements = ((OscBundle)Wait(reader)).Elements;
                Assert.Equal("grouped", ((OscElement)Assert.Single(elements)).Args[0]);
                Assert.Null(reader.Receive());
            }
        }
    }
}
