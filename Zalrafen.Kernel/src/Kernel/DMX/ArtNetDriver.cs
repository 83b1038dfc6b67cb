/*
 * Runs an Art-Net DMX driver over UDP. Init looks for a local IPv4 address that, masked with the
 * configured mask, equals the configured network address. It binds a broadcast-capable socket
 * there on the Art-Net port, builds four nodes of four input and four output universes each,
 * starts the receive loop and sends a poll reply. Each datagram goes from OnReceive to
 * ParsePacket, and then the next receive is posted. Each frame, OnPreValidate swaps the trigger
 * buffers and prepares the inputs, and OnPostValidate merges the outputs and sends DMX. Log
 * messages become Art-Net diagnostic packets for controllers that asked for them within the last
 * 30 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using static Zalrafen.Config.MachineConfigFile;
using AN=Zalrafen.Kernel.DMX.ArtNet;

namespace Zalrafen.Kernel.DMX
{
    public partial class ArtNetDriver : IDMXDriver, IDisposable
    {
        static readonly ushort OemCode = 0xFF;

        // Not actually used for much:
        // See https://uk.artisticlicence.com/WebUserGuide/webhelp/dmx_driver_manufacturers_codes.htm
        // for available codes.

        private int disposed; // we use 1 as disposed value to enable Interlocked.Exchange
        /// <summary>
        /// When true, OnPostValidate leaves at least 25 ms between DMX sends, which caps output at
        /// 40 sends per second.
        /// </summary>
        private bool limitRate;
        /// <summary>
        /// Stays at DateTime's default until the first send succeeds, so the first rate-limit check
        /// always passes.
        /// </summary>
        DateTime lastSent;
        /// <summary>
        /// In Directed mode, Init also sets ReuseAddress on the socket.
        /// </summary>
        CDMX.CArtNet.CSendMode sendMode;
        Socket sock; // With ReuseAddress, we could make use of multiple interfaces. Because links can be reconfigured via Art-Net packets, though, this is unlikely to be used.
        /// <summary>
        /// 65536 bytes holds any UDP datagram. GetPacket reads from this buffer after each
        /// completion, and StartReceive is only called again once parsing has finished.
        /// </summary>
        byte[] recBuffer;
        SocketAsyncEventArgs recArgs;
        /// <summary>
        /// Built from the configured strings. Entries that do not parse as IP addresses are
        /// dropped.
        /// </summary>
        List<IPAddress> unicastDest = new List<IPAddress>();
        NetInformation netInfo;
        bool syncMode;
        DateTime lastSync;

        /// <summary>
        /// A node's position in this list, plus one, is its bindIndex.
        /// </summary>
        List<Node> nodes;
        /// <summary>
        /// Keyed by the 15-bit port address that CreateNode builds from net, subnet and universe.
        /// inputMap and outputMap are keyed by running indices instead.
        /// </summary>
        ConcurrentDictionary<int, Internal.InputUniverse> uniMap; // We want to return IDMXInputUniverse to the API, but keep using the local interface, so a separate array.
        ConcurrentDictionary<int, IDMXInputUniverse> inputMap;
        ConcurrentDictionary<int, Internal.OutputUniverse> outputMap;
        int inputCount;
        int outputCount;
        /// <summary>
        /// Held while OnPreValidate walks the nodes.
        /// </summary>
        object syncLock = new object();

        /// <summary>
        /// One Art-Net node with its own names, report code and universes. _net and _subnet hold a
        /// remote override, and -1 means there is none, so Net and Subnet fall back to the values
        /// given at construction.
        /// </summary>
        class Node
        {
            public readonly ArtNetDriver driver;
            public int bindIndex;
            public int Net => _net >= 0 ? _net : origNet;
            public int Subnet => _subnet >= 0 ? _subnet : origSubnet;
            public byte[] shortName, longName;
            public AN.NodeReportCodes reportCode = AN.NodeReportCodes.PowerOk;
            public int pollResponseSent;
            
            /// <summary>
            /// True as soon as any net, subnet or universe override differs from the -1 sentinel.
            /// </summary>
            public bool IsReconfigured
            {
                get
                {
                    if (_net >= 0 || _subnet >= 0)
                        return true;
                    foreach (var uni in inputs)
                        if (uni._universe >= 0)
                            return true;
                    foreach (var uni in outputs)
                        if (uni._universe >= 0)
                            return true;
                    return false;
                }
            }

            public List<Internal.InputUniverse> inputs = new List<Internal.InputUniverse>();
            public List<Internal.OutputUniverse> outputs = new List<Internal.OutputUniverse>();
            public int _net = -1;
            public int _subnet = -1;
            public int origNet;
            public int origSubnet;

            /// <summary>
            /// bindIndex is one-based. The names are NUL-terminated ASCII, cut to 17 and 63
            /// characters, so they fit Art-Net's 18- and 64-byte fields. For bindIndex 2 on host
            /// STAGE, the short name is "Vz2@STAGE".
            /// </summary>
            public Node(ArtNetDriver drv, int index, int net, int sub, int baseIn, int nIn, int baseOut, int nOut, bool keepLastOuts)
            {
                driver = drv;
                bindIndex = index + 1;
                origNet = net;
                origSubnet = sub;
                var hostname = Environment.MachineName;

                var sname = string.Format("Vz{0}@{1}", bindIndex, hostname);
                if (sname.Length > 17)
                    sname = sname.Substring(0, 17);
                shortName = Encoding.ASCII.GetBytes(sname + "\0");

                var lname = string.Format("Zalrafen Runtime {0} ({1})", bindIndex, hostname);
                if (lname.Length > 63)
                    lname = lname.Substring(0, 63);
                longName = Encoding.ASCII.GetBytes(lname + "\0");

                // Inputs take universe numbers baseIn to baseIn+nIn-1. The label prints net as two
                // hex digits and subnet and universe as one each, so net 0, subnet 1, universe 12
                // reads "Art-Net 00-1-C".
                for (int k=0; k<nIn; k++)
                    inputs.Add(new Internal.InputUniverse(baseIn + k, string.Format("Art-Net {0:X02}-{1:X01}-{2:X01}", net, sub, baseIn + k)));

                for (int k=0; k<nOut; k++)
                    outputs.Add(new Internal.OutputUniverse(baseOut + k, keepLastOuts, string.Format("Art-Net {0:X02}-{1:X01}-{2:X01}", net, sub, baseOut + k)));
            }

            public void OnSync()
            {
                foreach (var i in inputs)
                    i.Sync(1);
            }

            public void OnPreValidate()
            {
                foreach (var i in inputs)
                    i.PreValidate();
            }

            /// <summary>
            /// Merges every output, even after one has already produced data, because |= in the
            /// driver relies on all of them being merged. Returns true if any output ends up with
            /// merged data.
            /// </summary>
            public bool OnPostValidate()
            {
                bool ret = false;
                foreach(var o in outputs)
                {
                    o.Merge();
                    if (o.mergedData != null)
                        ret = true;
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns false when the config is disabled, when either address fails to parse, or when
        /// no interface matches. Only a true return leaves the socket, maps and receive loop set
        /// up.
        /// </summary>
        public bool Init(CDMX.CArtNet config)
        {
            if (config?.Enabled == false)
                return false;

            IPAddress target, mask;
            if (!IPAddress.TryParse(config.NetworkIP, out target) || !IPAddress.TryParse(config.NetworkMask, out mask))
            {
                VLog.Error(SR.ArtNet_Module, SR.E21201, VPopup.DesignOnly);
                return false;
            }

            // Both arrays are four bytes for IPv4. The masking loops below assume that length.
            byte[] t = target.GetAddressBytes();
            byte[] m = mask.GetAddressBytes();

            var nics = NetworkInterface.GetAllNetworkInterfaces();
            bool done = false;

            foreach (var ni in nics)
            {
                // An interface that throws while being inspected or bound is skipped, and any
                // socket opened for it is closed first.
                try
                {
                    var props = ni.GetIPProperties();

                    foreach (var ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily == target.AddressFamily && ua.IPv4Mask.Equals(mask))
                        {
                            byte[] a = ua.Address.GetAddressBytes();

                            for (int i = 0; i < 4; i++)
                                a[i] &= m[i];

                            if (a.SequenceEqual(t))
                            {
                                byte[] bc = (byte[])a.Clone();
                                for (int i = 0; i < bc.Length; i++)
                                    bc[i] |= (byte)~m[i];

                                netInfo = new NetInformation
                                {
                                    MacAddress = ni.GetPhysicalAddress(),
                                    CanDhcp = true,
                                    IsDhcp = props.GetIPv4Properties().IsDhcpEnabled,
                                    IpAddress = ua.Address,
                                    BroadcastAddress = new IPAddress(bc),
                                };

                                // The socket is bound to the matching interface address rather
                                // than to any address, so traffic stays on that network.
                                sock =  new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                                if (config.SendMode == CDMX.CArtNet.CSendMode.Directed)
                                    sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                                sock.Bind(new IPEndPoint(netInfo.IpAddress, AN.Constants.Port));
                                // Needed so Send can address BroadcastAddress.
                                sock.EnableBroadcast = true;
                                done = true;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    if (sock != null)
                    {
                        sock.Close();
                        sock = null;
                    }
                }

                // The first matching address wins, and the outer loop stops there.
                if (done)
                    break;
            }

            if (!done)
            {
                VLog.Error(SR.ArtNet_Module, string.Format(SR.E21202, target, mask), VPopup.Never);
                return false;
            }

            sendMode = config.SendMode;
            limitRate = config.LimitSendRate;
            foreach (string d in config.UnicastDestinations)
            {
                IPAddress addr;
                if (IPAddress.TryParse(d, out addr))
                    unicastDest.Add(addr);
            }

            recBuffer = new byte[65536];
            recArgs = new SocketAsyncEventArgs();
            // The buffer is set once and reused for every receive.
            recArgs.SetBuffer(recBuffer, 0, 65536);
            recArgs.Completed += OnReceive;

            nodes = new List<Node>();
            inputMap = new ConcurrentDictionary<int, IDMXInputUniverse>();
            outputMap = new ConcurrentDictionary<int, Internal.OutputUniverse>();
            uniMap = new ConcurrentDictionary<int, Internal.InputUniverse>();

            // All four nodes share the configured net and subnet. Their universes start at 0, 4, 8
            // and 12, so together they cover 0 to 15.
            for (int i=0; i<4; i++)
                CreateNode(config.Network, config.SubNet, 4 * i, config.BlackoutUnused);

            // The receive loop is started before the first poll reply is sent.
            StartReceive();
            SendPollReply();

            // Forwards log output as diagnostics. Dispose removes this handler.
            VLog.MessageHandler += OnLogMessage;
            return true;
        }

        /// <summary>
        /// Inputs and outputs of a node use the same base universe. inputCount and outputCount keep
        /// growing across nodes, so indices run 0 to 15 over four nodes.
        /// </summary>
        private void CreateNode(int net, int subnet, int baseUni, bool blackoutUnused)
        {
            var n = new Node(this, nodes.Count, net, subnet, baseUni, 4, baseUni, 4, !blackoutUnused);
            for (int i=0; i<n.inputs.Count; i++)
            {
                var idu = n.inputs[i];
                inputMap.TryAdd(inputCount++, idu);

                // Mapping http://wiki.ypass.net/ArtNetUniverseConversion
                int a = (n.Net << 8) | (n.Subnet << 4) | idu.Universe;
                // Example: net 1, subnet 2, universe 3 gives (1<<8)|(2<<4)|3 = 291. The indexer
                // overwrites any earlier universe with the same address.
                uniMap[a] = idu;
            }

            for (int i=0; i<n.outputs.Count; i++)
                outputMap.TryAdd(outputCount++, n.outputs[i]);

            nodes.Add(n);
        }

        public int GetInputUniverseCount()
        {
            return inputCount;
        }

        /// <summary>
        /// An unknown index gets a DummyUniverse that is stored in the map, so later calls with
        /// that index return the same dummy.
        /// </summary>
        public IDMXInputUniverse GetInputUniverse(int index)
        {
            return inputMap.GetOrAdd(index, _ => new Internal.DummyUniverse());
        }

        public int GetOutputUniverseCount()
        {
            return outputCount;
        }

        /// <summary>
        /// Builds a new Instance wrapper on every call around the shared OutputUniverse. An unknown
        /// index gets a fresh dummy that is not stored.
        /// </summary>
        public IDMXOutputUniverse GetOutputUniverse(int index)
        {
            if (!outputMap.TryGetValue(index, out var u))
                return new Internal.DummyUniverse().GetOutInstance();

            return new Internal.OutputUniverse.Instance(u);
        }

        /// <summary>
        /// The Interlocked exchange lets the body run at most once. Socket, receive args and the
        /// log handler are released only when disposing is true; the finalizer path only drops the
        /// buffer reference.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return; //already disposed
            if (disposing)
            {
                VLog.MessageHandler -= OnLogMessage;
                sock?.Close();
                sock = null;
                recArgs?.Dispose();
                recArgs = null;
            }
            recBuffer = null;
        }

        ~ArtNetDriver()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// On error, OperationAborted returns at once and other errors are logged before a new
        /// receive is posted. On success, the packet is parsed and the next receive is always
        /// posted.
        /// </summary>
        private void OnReceive(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success)
            {
                // On Intel adapters with Manual IP assignment the system throws this at us if the cable is removed.
                // However we still want to receive packets on that adapter later on - so it's kindof OK to ignore.
                if (e.SocketError == SocketError.OperationAborted)
                    return;

                VLog.Error(SR.ArtNet_Module, SR.E21203, VPopup.DesignOnly);
                StartReceive();
                return;
            }

            try
            {
                // ReceiveFromAsync fills RemoteEndPoint with the sender's address.
                ParsePacket(((IPEndPoint)e.RemoteEndPoint).Address);
            }
            catch (Exception ex)
            {
                // Just drop any invalid packets.
                VLog.Debug(SR.ArtNet_Module, SR.E21204 + ex.Message);
                // A parse failure is recorded on the first node's report code.
                if (nodes.Count > 0)
                    nodes[0].reportCode = AN.NodeReportCodes.ParseFail;
            }
            
            StartReceive();
        }

        /// <summary>
        /// Reads a T that follows the 10-byte header (8-byte ID plus opcode). Returns false with a
        /// default T if the datagram is too short. For example, with a 20-byte struct and a 40-byte
        /// datagram, 10 trailing bytes go into extra, cut to extra's length.
        /// </summary>
        bool GetPacket<T>(out T packet, byte[] extra = null) where T : new() 
        {
            int sz = recArgs.BytesTransferred;
            int stSz = Marshal.SizeOf(typeof(T));
            if (sz < (10 + stSz))
            {
                packet = new T();
                return false;
            }

            // The bytes are copied into unmanaged memory so the marshaller can lay them out as the
            // struct. The memory is freed right after.
            IntPtr ptr = Marshal.AllocHGlobal(stSz);
            Marshal.Copy(recBuffer, 10, ptr, stSz);
            packet = (T)Marshal.PtrToStructure(ptr, typeof(T));
            Marshal.FreeHGlobal(ptr);

            if (extra != null)
                Array.Copy(recBuffer, 10 + stSz, extra, 0, Math.Min(sz - (stSz + 10), extra.Length));

            return true;
        }

        void StartReceive()
        {
            try
            {
                // RemoteEndPoint is reset before each receive so datagrams from any sender on the
                // Art-Net port are accepted.
                recArgs.RemoteEndPoint = new IPEndPoint(IPAddress.Any, AN.Constants.Port);
                // A false return means the receive finished synchronously and Completed will not
                // fire, so the handler is queued on the thread pool.
                var s = sock;
                // The queued handler gets the socket and args captured here, not whatever the
                // fields hold later.
                var args = recArgs;
                if (!s.ReceiveFromAsync(args))
                    ThreadPool.QueueUserWorkItem(_ => OnReceive(s, args));
            }
            catch (Exception ex)
            {
                // Failures here, including calls made after Dispose has cleared sock and recArgs,
                // are logged and not rethrown.
                VLog.Error("ArtNet Driver", "Receive failed", ex, VPopup.Never);
            }
        }

        /// <summary>
        /// Requesters seen in the last 30 seconds count, and older ones are removed. One requester
        /// that asked for unicast gets the message directly, while two or more, or any that asked
        /// for broadcast, make it a broadcast. The lowest minimum priority among them decides
        /// whether prio is high enough to send.
        /// </summary>
        void SendDiag(AN.PriorityCodes prio, string text)
        {
            if (gotPollInfo.Count == 0)
                return;

            IPAddress sendTo = IPAddress.Any;
            byte prioLimit = 255;
            DateTime now = DateTime.UtcNow;

            // ToArray takes a snapshot, so removing entries during the loop is allowed.
            foreach (var pi in gotPollInfo.ToArray())
            {
                var ts = now - pi.Value.lastRecd;
                if (ts.TotalSeconds < 30d)
                {
                    if (pi.Value.sendDiag)
                    {
                        if (pi.Value.broadcastDiag || sendTo != IPAddress.Any)
                            sendTo = netInfo.BroadcastAddress;
                        else
                            sendTo = pi.Key;

                        prioLimit = Math.Min(prioLimit, pi.Value.minPrority);
                    }
                }
                else
                    gotPollInfo.TryRemove(pi.Key, out var _);
            }

            if (sendTo == IPAddress.Any || prio < (AN.PriorityCodes)prioLimit)
                return;

            var bytes = Encoding.ASCII.GetBytes(text);
            // Text is cut to 511 bytes plus a NUL. A 600-byte message therefore sends 512 bytes,
            // with lengthHi 2 and lengthLo 0.
            int len = Math.Min(bytes.Length, 511);
            byte[] extra = new byte[len + 1];
            Array.Copy(bytes, extra, len);
            extra[len++] = 0; //null

            var data = new AN.PkDiagData
            {
                protVerHi = AN.Constants.ProtHi,
                protVerLo = AN.Constants.ProtLo,
                priority = prio,

                lengthHi = ((byte)(len >> 8)),
                lengthLo = ((byte)(len & 0xFF)),
            };

            Send(sendTo, AN.Opcodes.DiagData, ref data, extra);
        }

        /// <summary>
        /// Builds the datagram as an 8-byte header, a 2-byte opcode, the marshalled struct, then
        /// extra. Each call uses its own SocketAsyncEventArgs, which OnTransmitted disposes on both
        /// the synchronous and the asynchronous path.
        /// </summary>
        void Send<T>(IPAddress addr, AN.Opcodes opcode, ref T packet, byte[] extra = null)
        {
            int sz = Marshal.SizeOf(typeof(T));
            byte[] rec = new byte[sz + 10 + (extra != null ? extra.Length : 0)];
            // RecEnd: see ArtNet Section 4 Figure 2.

            Array.Copy(AN.Constants.PacketHeader, rec, 8);
            // BitConverter writes the opcode in host byte order. Art-Net expects it low byte
            // first.
            Array.Copy(BitConverter.GetBytes((ushort)opcode), 0, rec, 8, 2);

            IntPtr ptr = Marshal.AllocHGlobal(sz);
            Marshal.StructureToPtr(packet, ptr, true);
            Marshal.Copy(ptr, rec, 10, sz);
            Marshal.FreeHGlobal(ptr);

            if (extra != null)
                Array.Copy(extra, 0, rec, sz + 10, extra.Length);

            SocketAsyncEventArgs e = new SocketAsyncEventArgs();
            e.SetBuffer(rec, 0, rec.Length);
            e.Completed += OnTransmitted;
            e.RemoteEndPoint = new IPEndPoint(addr, AN.Constants.Port);

            if (!sock.SendToAsync(e))
                OnTransmitted(sock, e);
        }

        void OnTransmitted(object sender, SocketAsyncEventArgs e)
        {
            e.Dispose();
        }

        /// <summary>
        /// Levels 0 and above 40 are dropped. The rest map in bands of ten, so level 25 becomes Med
        /// and level 5 becomes Critical.
        /// </summary>
        void OnLogMessage(int level, string module, string message, Guid source)
        {
            if (level == 0) // Trace
                return;

            AN.PriorityCodes prio;
            if (level <= 10) // Critical
                prio = AN.PriorityCodes.Critical;
            else if (level <= 20) // Warning
                prio = AN.PriorityCodes.High;
            else if (level <= 30) // Error
                prio = AN.PriorityCodes.Med;
            else if (level <= 40) // Debug
                prio = AN.PriorityCodes.Low;
            else
                return;

            SendDiag(prio, module + ": " + message);
        }

        object triggerLock = new object();
        /// <summary>
        /// These two lists act as a double buffer. OnPreValidate makes whatever newTriggers holds
        /// visible to GetTrigger for one frame, then empties the other list for refilling.
        /// </summary>
        List<Tuple<DMXTriggerType, int>> newTriggers = new List<Tuple<DMXTriggerType, int>>(20);
        List<Tuple<DMXTriggerType, int>> currentTriggers = new List<Tuple<DMXTriggerType, int>>(20);

        public bool GetTrigger(DMXTriggerType type, int index)
        {
            // Tuple equality compares values, so a newly built tuple matches a stored entry with
            // the same type and index.
            lock (triggerLock)
                return currentTriggers.Contains(new Tuple<DMXTriggerType, int>(type, index));
        }

        public void OnPreValidate()
        {
            lock(triggerLock)
            {
                // The swap is skipped when both lists are empty.
                if (newTriggers.Count > 0 || currentTriggers.Count > 0)
                {
                    var tmp = currentTriggers;
                    currentTriggers = newTriggers;
                    newTriggers = tmp;
                    newTriggers.Clear();
                }
            }

            lock(syncLock)
                foreach(var n in nodes)
                    n.OnPreValidate();
        }

        /// <summary>
        /// Poll replies older than 10 seconds are dropped from the front of the queue, which
        /// assumes it is in arrival order. If SendDMX throws, lastSent stays unchanged, so the next
        /// frame tries again without waiting.
        /// </summary>
        public void OnPostValidate()
        {
            var now = DateTime.UtcNow;
            var expire = now - TimeSpan.FromSeconds(10d);

            // Purge old PollReply data
            while (pollReplies.TryPeek(out var rec) && rec.time < expire)
                pollReplies.TryDequeue(out rec);

            // Send DMX data
            bool send = false;
            foreach (var n in nodes)
                send |= n.OnPostValidate();

            if (send)
            {
                if (!limitRate || ((now - lastSent).TotalMilliseconds >= 25))
                {
                    try
                    {
                        SendDMX();
                        lastSent = now;
                    }
                    catch (Exception ex)
                    {
                        VLog.Warning(SR.ArtNet_Module, string.Format(SR.E21205, ex.Message), VPopup.Never);
                    }
                }
            }
        }

        /// <summary>
        /// Filled once by Init from the matched interface. CanDhcp is always set to true there.
        /// </summary>
        class NetInformation
        {
            public PhysicalAddress MacAddress;
            public IPAddress IpAddress;
            public IPAddress BroadcastAddress;
            public bool CanDhcp;
            public bool IsDhcp;
        }

        /// <summary>
        /// Per-controller diagnostic settings, stored in gotPollInfo under the sender's address.
        /// lastRecd decides whether the entry is still within the 30-second window.
        /// </summary>
        class PollInfo
        {
            public DateTime lastRecd;
            public bool sendDiag;
            public bool broadcastDiag;
            public byte minPrority;
        }

        /// <summary>
        /// time is what the 10-second purge in OnPostValidate compares against.
        /// </summary>
        class RecdPollReply
        {
            public AN.PkPollReply reply;
            public DateTime time;
        }

        ConcurrentDictionary<IPAddress, PollInfo> gotPollInfo = new ConcurrentDictionary<IPAddress, PollInfo>();
        ConcurrentQueue<RecdPollReply> pollReplies = new ConcurrentQueue<RecdPollReply>();
    }
}
