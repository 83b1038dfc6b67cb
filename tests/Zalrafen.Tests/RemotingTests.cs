using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Zalrafen.Kernel.Remoting;
using Zalrafen.OSC;
using Zalrafen.RemoteShape;

namespace Zalrafen.Tests
{
    public class RemotingTests
    {
        static VShapeData Sample()
        {
            var d = new VShapeData();
            d.ControlPointsX = 2; d.ControlPointsY = 3;
            d.TesselationX = 12; d.TesselationY = 10; d.TesselationSoftedgeLeft = 4;
            d.SoftedgeLeft = 15f; d.SoftedgeBottom = 7.5f;
            d.ControlPoints = new float[] { -0.5f, 0.5f, -0.5f, 0f, -0.4f, -0.5f, 0.5f, 0.5f, 0.6f, 0f, 0.5f, -0.5f };
            d.RampLowLeft = 5f; d.RampInner = 90f; d.RampLX1 = 20f; d.RampBY2 = 80f;
            d.M11 = 1f; d.M22 = 1f; d.M33 = 1f; d.M31 = 0.25f; d.UseMatrix = true;
            return d;
        }

        /// <summary>A shape as Remote Shape edits it survives the shape file (.vsh) written and read back.</summary>
        [Fact]
        public void ShapeFileRoundTripKeepsEditedShape()
        {
            var edited = new ShapeData(Sample());
            edited[1, 2] = new System.Drawing.PointF(0.55f, 0.45f);

            var stream = new MemoryStream();
            edited.ToVShapeData().ToStream(stream);
            stream.Position = 0;
            var loaded = VShapeData.CreateFromStream(stream);

            Assert.Equal(edited.ToVShapeData().ToBytes(), loaded.ToBytes());
            var back = new ShapeData(loaded);
            Assert.Equal(new System.Drawing.PointF(0.55f, 0.45f), back[1, 2]);
            Assert.Equal(15f, loaded.SoftedgeLeft);
            Assert.Equal(0.25f, loaded.M31);
            Assert.True(loaded.UseMatrix);
        }

        [Fact]
        public void ShapeFileWithoutMagicIsRefused()
        {
            byte[] bytes = Sample().ToBytes();
            bytes[0] ^= 0xFF;
            Assert.Throws<IOException>(() => VShapeData.CreateFromBytes(bytes));
        }

        /// <summary>
        /// A version 2 shape (low values and one high value, no handles) is read both as Remote Shape's
        /// undo data and as a .vsh file: its ramp handles sit at 20 and 80 on the same 0..100 scale as Y.
        /// </summary>
        [Fact]
        public void Version2ShapeGetsRampHandlesOnHundredScale()
        {
            byte[] v2Ramp;
            using (var ms = new MemoryStream())
            {
                var w = new BinaryWriter(ms);
                w.Write(10f); w.Write(0f); w.Write(0f); w.Write(0f);   // low left, right, top, bottom
                w.Write(90f);                                          // high
                w.Write(0f); w.Write(0f); w.Write(0f);                 // T, Q, H (dropped)
                w.Flush();
                v2Ramp = ms.ToArray();
            }

            // Remote Shape's own stream: version, counts, soft edges and 2 x 3 points come first.
            byte[] v3 = new ShapeData(Sample()).ToBytes();
            var v2 = new MemoryStream();
            v2.Write(v3, 0, 2 + 16 + 16 + 6 * 8);
            v2.Write(v2Ramp, 0, v2Ramp.Length);
            byte[] shapeBytes = v2.ToArray();
            shapeBytes[0] = 2;
            var shape = new ShapeData(Sample());
            shape.FromBytes(shapeBytes);
            Assert.Equal(20f, shape.RampLX1);
            Assert.Equal(80f, shape.RampLX2);
            Assert.Equal(26f, shape.RampLY1, 3);
            Assert.Equal(74f, shape.RampLY2, 3);

            // The .vsh file: magic, version, counts, soft edges and the 12 control point values.
            byte[] file3 = Sample().ToBytes();
            var file2 = new MemoryStream();
            file2.Write(file3, 0, 4 + 2 + 16 + 16 + 4 + 12 * 4);
            file2.Write(v2Ramp, 0, v2Ramp.Length);
            byte[] fileBytes = file2.ToArray();
            fileBytes[4] = 2;
            var loaded = VShapeData.CreateFromBytes(fileBytes);
            Assert.Equal(20f, loaded.RampLX1);
            Assert.Equal(80f, loaded.RampBX2);
            Assert.Equal(26f, loaded.RampLY1, 3);
        }

        /// <summary>Edits a soft edge and undoes and redoes it the way the shape document does.</summary>
        [Fact]
        public void UndoRestoresSoftEdgeAndRedoReturns()
        {
            var shape = new ShapeData(Sample());
            var undo = new UndoBuffer();
            Assert.False(undo.CanUndo);

            undo.Save(shape.ToBytes());
            shape.SoftedgeLeft = 30f;
            undo.Save(shape.ToBytes());
            shape.SoftedgeLeft = 25f;

            shape.FromBytes(undo.Undo(shape.ToBytes()));
            Assert.Equal(30f, shape.SoftedgeLeft);
            shape.FromBytes(undo.Undo(shape.ToBytes()));
            Assert.Equal(15f, shape.SoftedgeLeft);
            Assert.False(undo.CanUndo);
            Assert.Null(undo.Undo(shape.ToBytes()));

            shape.FromBytes(undo.Redo());
            Assert.Equal(30f, shape.SoftedgeLeft);
            shape.FromBytes(undo.Redo());
            Assert.Equal(25f, shape.SoftedgeLeft);
            Assert.False(undo.CanRedo);

            // A new edit after an undo drops what could have been redone.
            shape.FromBytes(undo.Undo(shape.ToBytes()));
            undo.Save(shape.ToBytes());
            Assert.False(undo.CanRedo);
            Assert.True(undo.CanUndo);
        }

        /// <summary>
        /// A machine's /ZALRAFEN/MachineID announcement, sent to the receiver's port on this machine,
        /// is decoded by the receiver Remote Shape uses to find machines.
        /// </summary>
        [Fact]
        public void ReceiverDecodesMachineAnnouncement()
        {
            object[] args = { 2, "TEST-STAGE", 1, 7, true, 0, 19200, 0, 9000, 2, "127.0.0.1", "10.0.0.7",
                              5, 1L, 2L, 3L, 4L, 5L, 6L, 40f, 1f, 2f, 3f, 4f, 50f };
            var packet = new MemoryStream();
            new OscBundle(0, new OscElement("/ZALRAFEN/MachineID", args)).ToStream(packet);

            var received = new ManualResetEvent(false);
            MachineSignatur signature = default(MachineSignatur);
            var receiver = new MachineSignaturReceiver();
            receiver.SignatureReceived += (s, e) =>
            {
                if (e.Signatur.Name == "TEST-STAGE") { signature = e.Signatur; received.Set(); }
            };
            receiver.BeginInit();
            receiver.EndInit();
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    for (int i = 0; i < 20 && !received.WaitOne(0); i++)
                    {
                        socket.SendTo(packet.ToArray(), new IPEndPoint(IPAddress.Loopback, 19299));
                        received.WaitOne(250);
                    }
                }
                Assert.True(received.WaitOne(0));
            }
            finally
            {
                receiver.Dispose();
            }

            Assert.Equal("TEST-STAGE", signature.Name);
            Assert.Equal(7, signature.ID);
            Assert.True(signature.DesignMode);
            Assert.Equal(19200, signature.RemotingDotNetPort);
            Assert.Equal(new[] { "127.0.0.1", "10.0.0.7" }, signature.IPAddresses);
            Assert.Equal("TEST-STAGE [127.0.0.1, 10.0.0.7] Designer", signature.ToString());
        }
    }
}
