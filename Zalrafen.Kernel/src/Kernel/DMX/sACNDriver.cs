/*
 * Sends and receives DMX universes over sACN (E1.31) on UDP port 5568, by multicast or unicast.
 * Init must run first: it reads the configuration, derives a source id from the MAC addresses,
 * binds the socket, sizes the universe maps and starts the receive loop. Input and output
 * universes are created lazily on first request, under syncLock, and each joins its multicast
 * group then. Received datagrams go through StartReceive, OnReceive and ParsePacket, then
 * StartReceive again, all sharing one buffer. Each cycle calls OnPreValidate on inputs, then
 * OnPostValidate, which merges outputs, sends DMX and may schedule sync and discovery packets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Zalrafen.Config.MachineConfigFile.CDMX;
using Zalrafen.Kernel.DMX.Internal;

namespace Zalrafen.Kernel.DMX
{
    public partial class sACNDriver : IDMXDriver, IDisposable
    {
        /// <summary>
        /// Set to 1 by the first Dispose call through Interlocked.Exchange, so later calls return
        /// at once.
        /// </summary>
        private int disposed;
        /// <summary>
        /// Filled only in Unicast mode, from the configured entries that parse as IP addresses;
        /// entries that fail to parse are skipped.
        /// </summary>
        private List<IPAddress> unicastDest = new List<IPAddress>();
        /// <summary>
        /// Universes whose multicast group has been joined, so AddMembership is issued once per
        /// universe.
        /// </summary>
        private HashSet<int> subscriptions = new HashSet<int>();
        /// <summary>
        /// Both timestamps start at DateTime.MinValue, so neither the rate limit nor the discovery
        /// interval delays the first send.
        /// </summary>
        private DateTime lastSentData;
        private DateTime lastSentDiscovery;
        private CsACN config;

        private Guid machineId;
        /// <summary>
        /// Fixed 64-byte, zero-padded copy of the UTF-8 source name.
        /// </summary>
        private byte[] sourceNameBytes;

        private Socket sock;
        /// <summary>
        /// One buffer shared by every receive; its contents are valid only until StartReceive
        /// re-arms the socket.
        /// </summary>
        private byte[] recBuffer;
        private SocketAsyncEventArgs recArgs;

        /// <summary>
        /// Wraps from 255 back to 0.
        /// </summary>
        private int syncSequence;

        /// <summary>
        /// Guards the universe maps and the inputs and outputs lists, which are filled lazily from
        /// callers and read in the validate callbacks.
        /// </summary>
        private readonly object syncLock = new object();
        /// <summary>
        /// Slot i stands for universe config.InputUniverse + i and stays null until first
        /// requested; outputMap works the same way.
        /// </summary>
        private InputUniverse[] inputMap;
        private OutputUniverse[] outputMap;
        private List<InputUniverse> inputs = new List<InputUniverse>();
        private List<OutputUniverse> outputs = new List<OutputUniverse>();

        public bool Init(CsACN config)
        {
            this.config = config;

            // Only an explicit Enabled == false disables the driver; the false return tells the
            // caller nothing was set up.
            if (config?.Enabled == false)
            {
                return false;
            }

            // Concatenates the MAC bytes of every interface in enumeration order; interfaces
            // without an address add no bytes.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(i => i.GetPhysicalAddress()?.GetAddressBytes() ?? new byte[0])
                    .ToArray();

            using (var md5 = MD5.Create())
            {
                // MD5 yields exactly 16 bytes, the length the Guid(byte[]) constructor requires.
                machineId = new Guid(md5.ComputeHash(mac));
            }

            var sourceName = $"Zalrafen Runtime ({Environment.MachineName})";
            var sourceNameUTF8 = Encoding.UTF8.GetBytes(sourceName);
            sourceNameBytes = new byte[64];
            // Bytes past the name's UTF-8 length stay zero.
            Array.Copy(sourceNameUTF8, sourceNameBytes, sourceNameUTF8.Length);

            try
            {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                if (config.NetworkMode == CsACN.CNetworkMode.Multicast)
                {
                    // ReuseAddress lets other receivers on the same host also bind port 5568 in
                    // multicast mode.
                    sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                }
                sock.Bind(new IPEndPoint(IPAddress.Any, 5568));
            }
            catch(Exception e)
            {
                // On failure sock stays null, yet Init carries on and returns true; StartReceive
                // and Send then do nothing.
                VLog.Error(SR.sACN_Module, string.Format(SR.E21207, e.Message), VPopup.Always);
                sock?.Close();
                sock = null;
            }

            // 65536 bytes holds the largest possible UDP datagram.
            recBuffer = new byte[65536];
            recArgs = new SocketAsyncEventArgs();
            recArgs.SetBuffer(recBuffer, 0, recBuffer.Length);
            recArgs.Completed += this.OnReceive;

            inputMap = new InputUniverse[config.InputUniverseCount];
            outputMap = new OutputUniverse[config.OutputUniverseCount];

            if (config.NetworkMode == CsACN.CNetworkMode.Unicast)
            {
                foreach(var ip in config.UnicastDestinations)
                {
                    if(IPAddress.TryParse(ip, out var address))
                    {
                        unicastDest.Add(address);
                    }
                }
            }

            if (config.OutputUniverseCount > 0)
            {
                if(config.SyncOutputs)
                {
                    // Joins the group of the first output universe, the same universe SendSync
                    // addresses its packets to.
                    SubscribeToUniverse(config.OutputUniverse);
                }

                if(config.NetworkMode == CsACN.CNetworkMode.Multicast)
                {
                    // This fixed universe is joined only in multicast mode and only when outputs
                    // are configured.
                    SubscribeToUniverse(64214);
                }
            }

            StartReceive();
            return true;
        }

        public int GetInputUniverseCount()
        {
            return inputMap.Length;
        }

        public IDMXInputUniverse GetInputUniverse(int index)
        {
            // An out-of-range index gets a fresh DummyUniverse that is never stored, not an
            // exception.
            if (index < 0 || index >= inputMap.Length)
            {
                return new DummyUniverse();
            }

            lock (syncLock)
            {
                if (inputMap[index] == null)
                {
                    // Example: InputUniverse 10 and index 2 give universe 12, named "sACN 12",
                    // joining 239.255.0.12.
                    var universe = config.InputUniverse + index;
                    var uni = new InputUniverse(universe, $"sACN {universe}");
                    inputMap[index] = uni;
                    inputs.Add(uni);
                    SubscribeToUniverse(universe);
                }

                return inputMap[index];
            }
        }

        public int GetOutputUniverseCount()
        {
            return outputMap.Length;
        }

        public IDMXOutputUniverse GetOutputUniverse(int index)
        {
            if (index < 0 || index >= outputMap.Length)
            {
                return new DummyUniverse().GetOutInstance();
            }

            lock (syncLock)
            {
                if (outputMap[index] == null)
                {
                    var universe = config.OutputUniverse + index;
                    // The second constructor argument is the negated BlackoutUnused setting.
                    var uni = new OutputUniverse(universe, !config.BlackoutUnused, $"sACN {universe}");
                    outputMap[index] = uni;
                    outputs.Add(uni);
                    SubscribeToUniverse(universe);
                }
            }

            // Every call returns a new Instance wrapper around the one shared OutputUniverse for
            // that slot.
            return new OutputUniverse.Instance(outputMap[index]);
        }


        protected virtual void Dispose(bool disposing)
        {
            // Exchange makes Dispose run once even if Dispose and the finalizer race.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
                return;

            if (disposing)
            {
                // Closing the socket aborts the pending receive; OnReceive sees OperationAborted
                // and does not re-arm.
                sock?.Close();
                sock = null;

                recArgs?.Dispose();
                recArgs = null;
            }

            recBuffer = null;
        }

        ~sACNDriver()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void SubscribeToUniverse(int uni)
        {
            // Nothing happens outside multicast mode; universes 1 to 65535 fit the two low address
            // bytes.
            if(config.NetworkMode != CsACN.CNetworkMode.Multicast || uni < 1 || uni >= 65536)
            {
                return;
            }

            // HashSet.Add returns false for a duplicate, so a group is joined once; on failure the
            // entry is removed so a later call can retry.
            if (subscriptions.Add(uni))
            {
                IPAddress address = null;
                try
                {
                    address = GetMulticastAddress(uni);
                    sock.SetSocketOption(
                        SocketOptionLevel.IP,
                        SocketOptionName.AddMembership, new MulticastOption(address));
                }
                catch (Exception e)
                {
                    VLog.Error(SR.sACN_Module, string.Format(SR.E21208, address?.ToString() ?? "<unknown>", e), VPopup.Never);
                    subscriptions.Remove(uni);
                }
            }
        }

        private static IPAddress GetMulticastAddress(int uni)
        {
            // Example: universe 258 (0x0102) maps to 239.255.1.2.
            var addr = new byte[4];
            addr[0] = 239;
            addr[1] = 255;
            addr[2] = (byte)((uni >> 8) & 0xFF);
            addr[3] = (byte)(uni & 0xFF);
            return new IPAddress(addr);
        }

        private void OnReceive(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success)
            {
                // OperationAborted comes from closing the socket, so the loop ends here instead of
                // re-arming.
                if (e.SocketError == SocketError.OperationAborted)
                {
                    return;
                }

                VLog.Error(SR.sACN_Module, "Socket error on receive", VPopup.DesignOnly);
                // Other errors are logged and the receive is re-armed, so one failure does not
                // stop reception.
                StartReceive();
                return;
            }

            try
            {
                // Parse failures are logged only at debug level, and the loop continues either
                // way.
                ParsePacket((e.RemoteEndPoint as IPEndPoint).Address);
            }
            catch (Exception ex)
            {
                VLog.Debug(SR.sACN_Module, "Can't parse packet: " + ex.Message);
            }

            StartReceive();
        }

        private bool GetStruct<T>(int offs, out T struc) where T : new()
        {
            var available = recArgs.BytesTransferred;
            // T must be a marshalable type; if offs + len runs past the bytes received, struc is a
            // default T and the result is false.
            var len = Marshal.SizeOf(typeof(T));
            if (available < offs + len)
            {
                struc = new T();
                return false;
            }

            // The bytes are copied to unmanaged memory because PtrToStructure reads from a
            // pointer.
            var tmp = Marshal.AllocHGlobal(len);
            Marshal.Copy(recBuffer, offs, tmp, len);
            struc = (T)Marshal.PtrToStructure(tmp, typeof(T));
            Marshal.FreeHGlobal(tmp);
            return true;
        }

        private void StartReceive()
        {
            if (sock == null)
            {
                return;
            }

            // RemoteEndPoint must be set before each ReceiveFromAsync; the call overwrites it with
            // the sender.
            recArgs.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 5568);
            // A false result means the receive finished synchronously and Completed will not fire,
            // so the handler is queued to the thread pool.
            var args = recArgs;
            if (!sock.ReceiveFromAsync(args))
            {
                ThreadPool.QueueUserWorkItem(_ => OnReceive(this, args));
            }
        }

        private void OnTransmitted(object sender, SocketAsyncEventArgs e)
        {
            // Each send owns its SocketAsyncEventArgs, disposed here whether the send finished
            // synchronously or not.
            e.Dispose();
        }

        public bool GetTrigger(DMXTriggerType type, int index)
        {
            // This driver exposes no triggers.
            return false;
        }

        public void OnPreValidate()
        {
            lock (syncLock)
            {
                foreach (var uni in inputs)
                {
                    uni.PreValidate();
                }
            }
        }

        public void OnPostValidate()
        {
            // One timestamp serves the rate check and both stored times.
            var now = DateTime.UtcNow;

            var mayTransmitData = true;

            if (config.LimitSendRate)
            {
                // A 25 ms minimum spacing caps data sends at 40 per second.
                if ((now - lastSentData).TotalMilliseconds < 25)
                {
                    mayTransmitData = false;
                }
            }

            bool sentData = false;
            lock (syncLock)
            {
                foreach (var uni in outputs)
                {
                    // Every output is merged even when sending is held back; only active ones are
                    // sent.
                    uni.Merge();
                    if (uni.Active)
                    {
                        if (mayTransmitData)
                        {
                            SendDMX(uni);
                            sentData = true;
                        }
                    }
                }
            }

            if (sentData)
            {
                lastSentData = now;
                if (config.SyncOutputs)
                {
                    // The sync packet goes out on the thread pool about 2 ms after the data
                    // packets were queued.
                    Task.Delay(2).ContinueWith(_ => SendSync());
                }

                if(config.NetworkMode == CsACN.CNetworkMode.Multicast)
                {
                    if ((now - lastSentDiscovery).TotalSeconds >= 10)
                    {
                        List<int> list;
                        lock (syncLock)
                        {
                            // The active universe list is copied under the lock so SendDiscovery
                            // runs without holding it.
                            list = outputs.Where(o => o.Active).Select(o => o.Universe).ToList();
                        }

                        // SendDiscovery is called with index 0, 1, 2, … until it returns false.
                        for (int index = 0; SendDiscovery(list, index); ++index) ;
                        lastSentDiscovery = now;
                    }
                }
                
            }
        }

        private unsafe void SendSync()
        {
            // 49-byte packet; the sync framing structure is written at offset 38 (8 + 30).
            byte[] tosend = new byte[8 + 8 + 33];

            int uni = config.OutputUniverse;
            fixed (byte* pdata = &tosend[0])
            {
                SetPacketRootLayer(pdata, 8, 33);

                var pfl = (sACN.PacketFramingLayerSync*)(&pdata[8 + 30]);
                // 0x7000 sets the flag bits; the low 12 bits carry a length of 11.
                pfl->FlagsLen = 0x7000 | 11;
                pfl->Vector = 0x00000001;
                pfl->SyncAddress = (ushort)uni;
                pfl->SequenceNumber = (byte)syncSequence;
                // FixEndian runs last, once every field holds its final value.
                pfl->FixEndian();

                syncSequence = (syncSequence + 1) & 0xFF;
            }

            Send(uni, tosend, tosend.Length);
        }

        private void Send(int uni, byte[] data, int len)
        {
            if(config.NetworkMode == CsACN.CNetworkMode.Multicast)
            {
                // Multicast sends one packet to the universe's group; unicast sends a copy to
                // every destination, whatever the universe.
                Send(GetMulticastAddress(uni), data, len);
            }
            else
            {
                foreach(var address in unicastDest)
                {
                    Send(address, data, len);
                }
            }
        }

        private void Send(IPAddress dest, byte[] data, int len)
        {
            if (sock == null)
            {
                return;
            }

            // A new SocketAsyncEventArgs per packet, because earlier sends may still be pending;
            // data must not be reused until completion.
            var tx = new SocketAsyncEventArgs();
            tx.SetBuffer(data, 0, len);
            tx.Completed += this.OnTransmitted;
            tx.RemoteEndPoint = new IPEndPoint(dest, 5568);

            if (!sock.SendToAsync(tx))
            {
                // A synchronous completion does not raise Completed, so the handler is called
                // directly to dispose the args.
                OnTransmitted(sock, tx);
            }
        }
    }
}
