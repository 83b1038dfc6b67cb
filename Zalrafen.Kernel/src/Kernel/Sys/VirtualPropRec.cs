/*
 * Receives camera-tracking packets as OSC over UDP, holds them back by a set number of packets,
 * and writes the configured studio's tracking values into per-camera data buffers.
 * WaitingUdpReader owns the socket and decodes each datagram into an OscMessage. On every
 * ReceiveNowInternal call, VTrackingReceiver_Camera_TrackMen drains the reader into a queue that
 * persists between calls, then decodes only the newest message that has passed the delay.
 * VTrackingReceiver_Camera supplies each camera's buffer of 32 preallocated camera-data slots and
 * reads them back through GetCameraData. A buffer is fetched with GetBuffer, filled, and returned
 * with PutBuffer, so taking and releasing it stay paired.
 */
using System;
using System.IO;
using ThreadPriority = System.Threading.ThreadPriority;
using Thread = System.Threading.Thread;
using Zalrafen.OSC;

using System.Net;
using System.Net.Sockets;
using Zalrafen.Config;

namespace Zalrafen.Kernel.Sys
{

    public class VTrackingReceiver_Camera_TrackMen : VTrackingReceiver_Camera
    {
        WaitingUdpReader udp;
        int studioID;
        /// <summary>
        /// Packet delay: the number of newest received messages left queued after each call.
        /// Negative configured values are raised to 0.
        /// </summary>
        int latency;
        /// <summary>
        /// Holds received messages across calls, so the delay can span several receive rounds.
        /// </summary>
        System.Collections.Queue queue;

        /// <summary>
        /// TrackMen settings as a hardware profile's tracking entry holds them (IxsaZa's TrackMenConfig).
        /// </summary>
        public interface ITrackMenConfig
        {
            string MulticastAddress { get; }
            int Port { get; }
            int Latency { get; }
            int StudioID { get; }
        }

        /// <summary>
        /// Copies the interface settings into a machine-config entry. A null or empty address
        /// becomes null, which selects the plain, non-multicast socket.
        /// </summary>
        public VTrackingReceiver_Camera_TrackMen(ITrackMenConfig cfg)
            : this(new MachineConfigFile.CTrackingSystemTrackmen { MulticastIP = string.IsNullOrEmpty(cfg.MulticastAddress) ? null : cfg.MulticastAddress, Port = cfg.Port, Latency = cfg.Latency, StudioID = cfg.StudioID })
        {
        }

        /// <summary>
        /// Passes latency 0 to the base, so GetCameraData hands 0 to PeekBuffer and the packet
        /// delay lives only in this class's queue.
        /// </summary>
        public VTrackingReceiver_Camera_TrackMen(MachineConfigFile.CTrackingSystemTrackmen cfg) : base(0)
        {
            if (cfg.MulticastIP != null)
            {
                udp = new WaitingUdpReader(cfg.Port, cfg.MulticastIP);
            }
            else
            {
                udp = new WaitingUdpReader(cfg.Port);
            }
            latency = cfg.Latency < 0 ? 0 : cfg.Latency;

            queue = new System.Collections.Queue();
            studioID = cfg.StudioID;
        }

        protected override void Dispose(bool disposing)
        {
            // Nulling the reader makes a second Dispose skip it.
            if (udp != null) udp.Dispose();
            udp = null;

            base.Dispose(disposing);
        }

        protected override unsafe void ReceiveNowInternal(uint roundTrip)
        {
            OscMessage m;
            // Receive yields one decoded message per call and null once nothing is pending, so
            // this loop empties the socket.
            while ((m = udp.Receive()) != null)
            {
                queue.Enqueue(m);
            }

            // Dequeues down to the delay and keeps only the last message removed; older ones are
            // dropped. With latency 2 and 5 queued, three are removed, the third is decoded and
            // two stay. With 2 or fewer queued, m stays null and nothing is written this round.
            m = null;
            while (queue.Count > latency)
            {
                m = (OscMessage)queue.Dequeue();
            }

            if (m != null)
            {
                // Only bundles are decoded. A lone message is discarded, and so are bundle
                // elements that are not OscElement.
                if (m is OscBundle)
                {
                    OscBundle b = (OscBundle)m;
                    foreach (OscMessage em in b.Elements)
                    {
                        if (em is OscElement)
                        {
                            OscElement el = (OscElement)em;
                            // Any failure while decoding one element is swallowed, so the
                            // remaining elements of the bundle are still processed. Such failures
                            // include a non-numeric address part and a missing or mistyped
                            // argument.
                            try
                            {
                                string addr = el.Address;
                                // e.g. /Tracking/Camera/Trackmen/1_0/2
                                //                         studio/cam

                                if (addr.StartsWith("/Tracking/Camera/Trackmen/1_0/"))
                                {
                                    // The prefix is 30 characters long, so the remainder is
                                    // studio/cam. For a remainder of 3/1, split gives 3 and 1,
                                    // meaning studio 3 and camera 1. Any other number of parts is
                                    // ignored.
                                    string[] split = addr.Substring(30).Split('/');
                                    if (split.Length == 2)
                                    {
                                        int studio = int.Parse(split[0]);
                                        int cam = int.Parse(split[1]);

                                        // Elements addressed to other studios are skipped.
                                        if (studio == this.studioID)
                                        {
                                            var buf = GetBuffer(cam);
                                            var d = (VTrackingCameraData)buf.GetBuffer();
                                            try
                                            {
                                                object[] a = el.Args;

                                                d.RoundTrip = roundTrip;
                                                // Valid is cleared before writing and set only at
                                                // the end, so a slot left half-written by a failed
                                                // cast stays marked invalid.
                                                d.Valid = false;
                                                d.Index = (int)a[2];

                                                // Positions are multiplied by 10. Arguments 4 and 5
                                                // are swapped: argument 5 feeds PosY and argument 4
                                                // feeds PosZ.
                                                d.PosX = (float)a[3] * 10;
                                                d.PosY = (float)a[5] * 10;
                                                d.PosZ = (float)a[4] * 10;

                                                d.DirPan = (float)a[15];
                                                d.DirTilt = (float)a[16];
                                                d.DirRoll = (float)a[17];

                                                float w = (float)a[18];
                                                float h = (float)a[19];
                                                float f = (float)a[20];
                                                // Full viewing angle from sensor size and focal
                                                // length: 2·atan(size / 2 / f), converted to
                                                // degrees. With h = 9 and f = 10, atan(0.45) ≈
                                                // 24.2°, so the vertical angle is about 48.5°.
                                                double angX = System.Math.Atan(w / 2.0d / f) * 2.0d * 180 / System.Math.PI;
                                                double angY = System.Math.Atan(h / 2.0d / f) * 2.0d * 180 / System.Math.PI;
                                                // Trackmen sends always the horizontal viewing angle.
                                                // So calculate the vertical veiwing angle by our own.
                                                d.ViewFovy = (float)angY;
                                                // For a height of zero or less, w / h would be
                                                // meaningless, so 1.333 is used instead. With w = 16
                                                // and h = 9, the aspect is about 1.78.
                                                if (h > 0)
                                                {
                                                    d.ViewAspect = w / h;
                                                }
                                                else
                                                {
                                                    d.ViewAspect = 1.333f;
                                                }
                                                // also ignore the ratio data from message

                                                d.CenterX = (float)a[21];
                                                d.CenterY = (float)a[22];
                                                d.DistortionK1 = (float)a[23];
                                                d.DistortionK2 = (float)a[24];
                                                // Reuses arguments 18 and 19, the same width and
                                                // height that fed the angles above.
                                                d.CCDWidth = a[18] is float ? (float)a[18] : 0.0f;
                                                d.CCDHeight = a[19] is float ? (float)a[19] : 0.0f;

                                                d.Valid = true;
                                            }
                                            finally
                                            {
                                                // The buffer is handed back even when a cast throws,
                                                // so a failed element never leaves it taken.
                                                buf.PutBuffer();
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Base for camera receivers: one buffer of 32 VTrackingCameraData slots per camera id, read
    /// back with a fixed peek offset.
    /// </summary>
    public class VTrackingReceiver_Camera : VTrackingReceiver
    {
        public override VTrackingType TrackingType { get { return VTrackingType.Camera; } }

        const int BUFFER_SIZE = 32;

        public VTrackingReceiver_Camera(int latency)
        {
            this.latency = latency;
        }

        /// <summary>
        /// Returns whatever PeekBuffer yields for this receiver's latency on that camera's buffer.
        /// </summary>
        public VTrackingCameraData GetCameraData(int cameraID, uint roundTrip)
        {
            var buf = GetBuffer(cameraID);

            return (VTrackingCameraData)buf.PeekBuffer(latency);
        }

        /// <summary>
        /// Private to this class. The TrackMen subclass keeps its own separate field of the same
        /// name.
        /// </summary>
        int latency;
        /// <summary>
        /// Builds the data buffer for one camera id. It is filled up front with fresh
        /// VTrackingCameraData objects, so every slot can be cast to that type.
        /// </summary>
        protected override VTrackingDataBuffer CreateDataBuffer(int id)
        {
            VTrackingData[] a = new VTrackingData[BUFFER_SIZE];
            for (int i = 0; i < BUFFER_SIZE; ++i)
            {
                a[i] = new VTrackingCameraData();
            }

            return new VTrackingDataBuffer(this, a);
        }
    }


    public class WaitingUdpReader : NetReader
    {
        const int DEFAULT_BUFFER_SIZE = 32768;

        Socket socket;
        byte[] buffer;

        /// <summary>
        /// Poll takes microseconds, hence the factor of 1000: 5 ms becomes 5000 µs. Returns true
        /// when data is readable, and false after disposal.
        /// </summary>
        public bool Wait(int msTimeOut)
        {
            if (this.socket == null) return false;

            return this.socket.Poll(msTimeOut * 1000, SelectMode.SelectRead);
        }

        public WaitingUdpReader(int port) : this(port, null, DEFAULT_BUFFER_SIZE) { }
        public WaitingUdpReader(int port, string multicastAddr) : this(port, multicastAddr, DEFAULT_BUFFER_SIZE) { }

        /// <summary>
        /// Opens an IPv4 UDP socket bound to every local address on the port, and joins the
        /// multicast group when an address is given. bufferSize caps the bytes read from one
        /// datagram.
        /// </summary>
        public WaitingUdpReader(int port, string multicastAddr, int bufferSize)
        {
            buffer = new byte[bufferSize];

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // A 1 MiB receive buffer lets datagrams pile up between drain calls.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 1024 * 1024);
            socket.Bind(new IPEndPoint(IPAddress.Any, port));

            if (multicastAddr != null)
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(multicastAddr)));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The socket is released only on explicit disposal. Nulling it makes Wait return false
            // and makes repeated Dispose calls skip it.
            if (disposing)
            {
                if (socket != null)
                {
                    // The datagram socket is only bound, never connected, and some systems refuse
                    // Shutdown on it; Close still releases it.
                    try { socket.Shutdown(SocketShutdown.Both); }
                    catch (SocketException) { }
                    socket.Close();
                    socket = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Reads datagrams while any are pending and returns the first one that decodes; empty and
        /// undecodable datagrams are skipped. Returns null once nothing is pending.
        /// </summary>
        public override OscMessage Receive()
        {
            while (socket.Available > 0)
            {
                int read = socket.Receive(buffer, SocketFlags.None);
                if (read > 0)
                {
                    // Wraps the bytes just read in the shared buffer as a read-only stream. The
                    // next Receive overwrites that buffer.
                    OscMessage m = OscMessage.FromStream(new MemoryStream(buffer, 0, read, false));
                    if (m != null)
                    {
                        return m;
                    }
                }
            }

            return null;
        }
    }
}
