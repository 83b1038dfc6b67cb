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
