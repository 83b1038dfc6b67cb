/*
 * Coordinates frame-synchronized events and values across the machines of a render cluster by
 * exchanging OSC messages over UDP on one port, with the machine holding the lowest ID in the
 * cluster list acting as server. Modules register per node and port through InitTransactionBundle
 * and are held by weak reference. A synced event becomes a numbered transaction: a client sends it
 * as a request and the server records it directly. The server collects requests per machine and,
 * once IsSyncCompleted holds or the timeout passes, sends a Completed or Timeout response carrying
 * a due frame to all machines; it can also push event, value and reset commands stamped with
 * ClusterFrame plus a delay. Incoming elements reach ReceiveMessage through the dispatcher and are
 * delivered to modules at once or parked in frame-sorted queues, while Process, run per frame
 * after InitManager, rebuilds networking and the server role on discovery changes and then runs
 * completion, timeout and due-queue checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Net.Sockets;

using Zalrafen.Kernel.Gfx;
using Zalrafen.OSC;
using static Zalrafen.DeviceIO.OSCBase;
using static Zalrafen.DeviceIO.OSCBaseOut;
using Zalrafen.License;
using System.Net.NetworkInformation;
using Zalrafen.License.Flow;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys
{
    public static class ClusterActionManager
    {
        /// <summary>
        /// Becomes true in UpdateManager when no ID in ClusterMachineIDs is lower than
        /// LocalMachineID; only then are requests collected, completions and server timeouts
        /// checked, and event, value and reset commands sent.
        /// </summary>
        public static bool ServerMode { get; private set; } = false;
        /// <summary>
        /// Group filter: ReceiveMessage returns early for any message whose first argument differs
        /// from this value, and every outgoing message carries it as its first argument.
        /// </summary>
        public static int LocalGroupID { get; private set; }

        /// <summary>
        /// Refreshed in Process from MachineManager.LocalInternal.ID; a change resets transactions
        /// and re-runs the server election. An ID of 0 forces single-machine operation in design
        /// mode.
        /// </summary>
        static int LocalMachineID = 0;

        /// <summary>
        /// Sentinel for every machine in the machine field of responses and value commands;
        /// receivers map it to their own ID. SendSyncedClusterEvent also passes it as transaction
        /// ID, where any negative value makes ProcessTransactionItem allocate a new one.
        /// </summary>
        const int MultiMachineID = -1;

        /// <summary>
        /// UDP port shared by the reader and by every writer, unicast or manycast.
        /// </summary>
        const int PORT = 19333;

        /// <summary> Multicast IP </summary>
        const string MULTICASTIP = "233.3.3.3";
        /// <summary> Broadcast IP </summary>
        const string BROADCASTIP = "255.255.255.255";

        /// <summary>
        /// OSC address of reset commands; it is not a node address, so ReceiveMessage accepts it
        /// explicitly when Address2NodeID returns null.
        /// </summary>
        const string CAMADDR = "/__CAMADDR__";


        /// <summary>
        /// Per node and port, the bundle of transactions this machine has started or is tracking,
        /// looked up inside the bundle by transaction ID. Created on registration or first use and
        /// removed when the last module of that address unregisters.
        /// </summary>
        static Dictionary<NodeAddress, TransactionBundle> ClientTransactions = new Dictionary<NodeAddress, TransactionBundle>();
        /// <summary>
        /// Server side: per node and port, one bundle per transaction ID, each holding an
        /// EventTransaction per requesting machine until IsSyncCompleted or its timeout removes it.
        /// </summary>
        static Dictionary<NodeAddress, Dictionary<int, TransactionBundle>> ServerTransactions = new Dictionary<NodeAddress, Dictionary<int, TransactionBundle>>();
        /// <summary>
        /// Modules to notify for each node and port. Weak references do not keep modules alive;
        /// entries whose target was collected are skipped when notifying.
        /// </summary>
        static Dictionary<NodeAddress, List<WeakReference>> SceneReferences = new Dictionary<NodeAddress, List<WeakReference>>();
        /// <summary>
        /// Transaction status updates waiting for a future due frame. SortedList keeps frames
        /// ascending, which lets CheckDueDelayed stop at the first frame still in the future.
        /// </summary>
        static SortedList<ulong, List<Tuple<NodeAddress, TransactionStatus, int?>>> DueEvents = new SortedList<ulong, List<Tuple<NodeAddress, TransactionStatus, int?>>>();
        /// <summary>
        /// Event commands (node, event index, optional argument) waiting for their due frame,
        /// drained like DueEvents.
        /// </summary>
        static SortedList<ulong, List<Tuple<NodeAddress, int, int?>>> DueEventCmds = new SortedList<ulong, List<Tuple<NodeAddress, int, int?>>>();
        /// <summary>
        /// Value commands (node, payload start index, full OSC argument array) waiting for their
        /// due frame.
        /// </summary>
        static SortedList<ulong, List<Tuple<NodeAddress, int, object[]>>> DueValueCmds = new SortedList<ulong, List<Tuple<NodeAddress, int, object[]>>>();


        /// <summary> Array of all Machine IDs</summary>
        static int[] ClusterMachineIDs = null;
        /// <summary> List of the IP adresses excluding the local IP </summary>
        static List<string> ClusterIPs = null;
        /// <summary>
        /// Maps each writer key to the machine ID written into event and reset commands sent
        /// through that writer. Unicast: one entry per cluster IP; multicast or broadcast: only
        /// ManycastIP mapped to -1.
        /// </summary>
        static Dictionary<string, int> IP2ID = null;
        /// <summary>
        /// Render setup mode seen at the last rebuild; Process rebuilds when the local machine's
        /// mode differs. In design mode any mode other than Cluster forces single-machine
        /// operation.
        /// </summary>
        static VRenderSetupMode RSMode = VRenderSetupMode.Exclusive;

        /// <summary> Last generation set on the discover cluster</summary>
        static int LastClusterDiscoveryGen = -1;

        /// <summary> Manycast IP </summary>
        static string ManycastIP = MULTICASTIP;

        /// <summary> Reader class from OSC </summary>
        static VResNetReader VrnReader = null;
        /// <summary> Dictionary with one instance per IP to allow simultaneous sending</summary>
        static Dictionary<string, VResNetWriter> VrnWriters = null;

        /// <summary>
        /// Result of the GfxCluster license check in InitManager; without it IsSingle is set and
        /// the cluster shrinks to this machine.
        /// </summary>
        static bool CO = false;
        /// <summary>
        /// When true, UpdateManager replaces the discovered machine list with only the local ID and
        /// IP, so the election makes this machine server.
        /// </summary>
        static bool IsSingle = false;

        /// <summary>
        /// True if any scene references are registered
        /// </summary>
        public static bool IsActive => SceneReferences.Count > 0;
        /// <summary>
        /// Guards against repeated InitManager or ShutDown and gates Process, Send and
        /// ReceiveMessage. Set only after InitManager finished without exception.
        /// </summary>
        static bool Initialized = false;

        /// <summary>
        /// Set by InitManager. Unicast uses one writer per cluster IP; Multicast and Broadcast use
        /// a single writer to ManycastIP, and Multicast also makes the reader join that group.
        /// </summary>
        static SendStrategy SendMode = SendStrategy.Unicast;
        /// <summary>
        /// When true, send methods only append elements to each writer's bundle and Send()
        /// transmits them once per frame; when false each send method transmits at once. Reset
        /// messages are transmitted immediately in both modes.
        /// </summary>
        static bool SingleSendPerFrame = false;


        /// <summary>
        /// Minimum argument count accepted by ReceiveMessage, and the index where a value command's
        /// payload starts after its four header fields.
        /// </summary>
        static int MinMsgLen = 4;//GID, MID, MSG_TYPE, TIMEOUT

        /// <summary> Current cluster frame </summary>
        public static ulong ClusterFrame
        {
            // Set only in Process, and only when the frame passed in differs from the stored one.
            // Due frames and timeouts are compared against it.
            get;
            private set;
        }

        /// <summary>
        /// LateClusterTasks counts transaction status deliveries made after their due frame;
        /// LateClusterData counts the same for event and value commands. Only ShutDown resets them.
        /// </summary>
        public static int LateClusterTasks { get; private set; } = 0;
        public static int LateClusterData { get; private set; } = 0;

        /// <summary>
        /// Stores IDs and send settings, checks the license and subscribes to the dispatcher. The
        /// UpdateManager call passes nulls, which UpdateManager ignores, so the reader, writers and
        /// server role are first built by Process once the discovery generation differs from
        /// LastClusterDiscoveryGen, which starts at -1. If anything throws, Initialized stays false
        /// and a later call starts over.
        /// </summary>
        static internal void InitManager(VRenderer renderer, SendStrategy sendStrategy, bool sendInSingleBundle, int localGroupID, int localMachineID)
        {
            if (Initialized) return;
            try
            {
                LocalGroupID = localGroupID;
                LocalMachineID = localMachineID;

                CO = IInfoExtensions.IsLicensed(LicDetail.GfxCluster);
                IsSingle = !CO;



                SendMode = sendStrategy;
                SingleSendPerFrame = sendInSingleBundle;

                UpdateManager(renderer, null, null, null);
                // OSC elements raised by VResNetReader.DISPATCHER are routed to ReceiveMessage
                // from here on; ShutDown removes this handler.
                VResNetReader.DISPATCHER.ElementEx += DISPATCHER_Element;

                Initialized = true;
            }
            catch (Exception e)
            {
                VLog.Error(SR.ClusterActionManager_Module, string.Format(SR.E22301, e.Message), VPopup.DesignOnly);
            }
        }

        /// <summary>
        /// Disposes every writer and the reader, clears machine lists, client and server
        /// transactions, module references and DueEvents, resets counters and the discovery
        /// generation, and unsubscribes. VrnWriters is emptied but kept, so a later UpdateManager
        /// refills the same dictionary; VrnReader is set to null so UpdateManager creates a new
        /// one.
        /// </summary>
        static internal void ShutDown()
        {
            if (!Initialized) return;
            try
            {
                if (VrnWriters != null)
                {
                    foreach (var item in VrnWriters)
                    {
                        item.Value.Dispose();
                    }
                    VrnWriters.Clear();
                }
                if (VrnReader != null)
                {
                    VrnReader.Dispose();
                    VrnReader = null;
                }
                if (ClusterIPs != null) ClusterIPs.Clear();
                if (ClusterMachineIDs != null) ClusterMachineIDs = null;
                if (ClientTransactions != null) ClientTransactions.Clear();
                if (ServerTransactions != null) ServerTransactions.Clear();
                if (SceneReferences != null) SceneReferences.Clear();
                if (DueEvents != null) DueEvents.Clear();


                LateClusterData = 0;
                LateClusterTasks = 0;
                // With -1 the first Process after a new InitManager sees a generation change and
                // rebuilds networking.
                LastClusterDiscoveryGen = -1;
                VResNetReader.DISPATCHER.ElementEx -= DISPATCHER_Element;

                Initialized = false;
            }
            catch (Exception e)
            {
                VLog.Error(SR.ClusterActionManager_Module, string.Format(SR.E20063, e.Message), VPopup.DesignOnly);
            }

        }

        /// <summary>
        /// Starts a synchronized event: MultiMachineID as transaction ID makes
        /// ProcessTransactionItem allocate the next ID of the node's bundle and stamp its timeout.
        /// On its request path the server records the request in its own server table, while a
        /// client sends it to the cluster; modules learn the outcome later from the Completed or
        /// Timeout response. The timeout argument 0 is unused for new requests and the delay 0
        /// applies only if the bundle is created here.
        /// </summary>
        static public void SendSyncedClusterEvent(Guid nodeID, string portAddress, int? eventArg)
        {
            EventTransaction eta = ProcessTransactionItem(TransactionStatus.EventRequest, LocalGroupID, LocalMachineID, 0, 0, nodeID, portAddress, MultiMachineID, eventArg, out TransactionBundle taBundle);
        }

        /// <summary>
        /// Server-only: on clients the call does nothing. Sends an event command due at
        /// ClusterFrame plus procDelay, so each receiver delivers it once its own frame reaches
        /// that value; eventIndex and the optional eventArg travel with it. Example: sent at frame
        /// 500 with procDelay 2, receivers deliver at frame 502.
        /// </summary>
        static public void SendClusterEvent(Guid nodeID, string portAddress, int procDelay, int? eventArg, int eventIndex)
        {
            if (ServerMode)
            {
                SendEventMessage(nodeID, portAddress, eventIndex, eventArg, (ulong)procDelay);
            }
        }

        /// <summary>
        /// Server-only like SendClusterEvent: args go out as a value command due at ClusterFrame
        /// plus procDelay, and receivers hand them to modules starting at argument index MinMsgLen.
        /// </summary>
        static public void SendClusterValues(Guid nodeID, string portAddress, int procDelay, params object[] args)
        {
            if (ServerMode)
            {
                SendValueMessage(nodeID, portAddress, (ulong)procDelay, args);
            }

            
        }

        /// <summary>
        /// Registers module for a node and port: ensures a client bundle created with
        /// LocalMachineID and adds a weak reference unless one already targets the same module, so
        /// registering twice leaves one entry. Several modules can share one address and one
        /// bundle. A null portAddress throws before any state changes.
        /// </summary>
        static public void InitTransactionBundle(VModule module, Guid nodeID, string portAddress)
        {
            if (portAddress == null)
                throw new NullReferenceException("Parameter portAddress is null!");
            NodeAddress na = new NodeAddress(nodeID, portAddress);
            if (!ClientTransactions.TryGetValue(na, out TransactionBundle taBundle))
            {
                taBundle = new TransactionBundle(LocalMachineID, na, null);
                ClientTransactions.Add(na, taBundle);
            }
            if (!SceneReferences.TryGetValue(na, out List<WeakReference> refList))
            {
                refList = new List<WeakReference>();
                SceneReferences.Add(na, refList);
            }
            bool found = false;
            foreach (var r in refList)
            {
                if (r.Target == module)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                refList.Add(new WeakReference(module));
            }
        }

        /// <summary>
        /// Unregisters module; when no references remain for the address, both the client bundle
        /// and the reference list are dropped, so pending transactions of that address are no
        /// longer tracked. If the module is not registered, sceneRef stays null and Remove changes
        /// nothing.
        /// </summary>
        static public void RemoveTransactionBundle(VModule module, Guid nodeID, string portAddress)
        {
            if (portAddress == null)
                throw new NullReferenceException("Parameter portAddress is null!");
            List<WeakReference> refList = null;
            WeakReference sceneRef = null;
            NodeAddress na = new NodeAddress(nodeID, portAddress);
            if (SceneReferences.TryGetValue(na, out refList))
            {
                foreach (var r in refList)
                {
                    if (r.Target == module)
                    {
                        sceneRef = r;
                        break;
                    }
                }
                refList.Remove(sceneRef);
            }
            // Cleanup runs only when a list exists and is now empty; an unknown address leaves
            // ClientTransactions untouched.
            if (refList != null && refList.Count == 0)
            {
                ClientTransactions.Remove(na);
                SceneReferences.Remove(na);
            }
        }


        /// <summary>
        /// Changes an existing client bundle only; unknown addresses are ignored. TimeoutFrames is
        /// read when a transaction is created, so pending transactions keep their timeout, while
        /// ProcessDelay is read by later sends and by CheckClientTimeouts for pending transactions
        /// too.
        /// </summary>
        static public void UpdateTransactionParams(Guid nodeID, string portAddress, ulong timeoutFrames, int processingDelay)
        {
            TransactionBundle taBundle = null;
            if (ClientTransactions.TryGetValue(new NodeAddress(nodeID, portAddress), out taBundle))
            {
                taBundle.TimeoutFrames = timeoutFrames;
                taBundle.ProcessDelay = (ulong)processingDelay;
            }
        }

        /// <summary>
        /// Process() method is called each frame and updates states of writers and readers/NetWriters, checks for transaction timeouts, etc.
        /// </summary>
        /// <param name="renderer"> Instance of current renderer</param>
        /// <param name="newClusterFrame"> Updated frame counter</param>
        static public void Process(VRenderer renderer, ulong newClusterFrame)
        {
            // Work runs once per distinct frame; repeated calls with the same frame, including
            // frame 0 before anything has run, return without effect.
            if (Initialized && newClusterFrame != ClusterFrame)
            {
                ClusterFrame = newClusterFrame;
                // A new discovery generation rebuilds networking with fresh machine IDs and IPs
                // even if the local machine is unchanged.
                if (ClusterMachineDiscovery.Generation != LastClusterDiscoveryGen)
                {
                    LastClusterDiscoveryGen = ClusterMachineDiscovery.Generation;
                    // On a local ID change the server first tells all machines to reset, using the
                    // writers still set up for the old list, then local transactions are reset to
                    // the new ID before UpdateManager re-elects the server.
                    if (MachineManager.LocalInternal.ID != LocalMachineID)
                    {
                        if (ServerMode)
                        {
                            SendResetMessage();
                        }

                        //reset loc. TA
                        ResetTransactions(MachineManager.LocalInternal.ID);
                    }
                    LocalMachineID = MachineManager.LocalInternal.ID;
                    RSMode = MachineManager.LocalInternal[null].RenderSetupMode;
                    UpdateManager(renderer, ClusterMachineDiscovery.MachineIDs.ToArray(), ClusterMachineDiscovery.MachineIPs.ToArray(), ClusterMachineDiscovery.IP2ID);
                }
                else if(MachineManager.LocalInternal.ID != LocalMachineID || MachineManager.LocalInternal[null].RenderSetupMode != RSMode)
                {
                    if (MachineManager.LocalInternal.ID != LocalMachineID)
                    {
                        if (ServerMode)
                        {
                            SendResetMessage();
                        }

                        //reset loc. TA
                        ResetTransactions(MachineManager.LocalInternal.ID);
                    }
                    LocalMachineID = MachineManager.LocalInternal.ID;
                    RSMode = MachineManager.LocalInternal[null].RenderSetupMode;

                    UpdateManager(renderer, ClusterMachineDiscovery.MachineIDs.ToArray(), ClusterMachineDiscovery.MachineIPs.ToArray(), ClusterMachineDiscovery.IP2ID);
                }
                VResNetReader.Purge((uint)ClusterFrame);
                // Completions are checked before server timeouts, so a bundle that is complete on
                // the frame its timeout arrives is answered Completed and is already gone when
                // timeouts are scanned.
                if (ServerMode)
                {
                    CheckSyncCompleted();
                    CheckServerTimeouts();
                }

                // Queued status updates and commands whose frame has arrived are delivered before
                // client timeouts are checked.
                CheckDueDelayed();

                // Runs on every machine, the server included, because ProcessTransactionItem also
                // keeps client bundles for the server's own requests.
                CheckClientTimeouts();

                
            }
        }

        /// <summary>
        /// Transmits the bundles collected during the frame, only in single-send mode; otherwise
        /// the send methods already transmitted. An exception from one writer ends the loop for the
        /// remaining writers and is logged at debug level.
        /// </summary>
        public static void Send()
        {
            if (!Initialized || !SingleSendPerFrame) return;
            try
            {
                if (VrnWriters != null)
                {
                    foreach (var writer in VrnWriters)
                    {
                        writer.Value.SendBundle();
                    }
                }
            }
            catch (Exception e)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E20064, e.Message));
            }
        }

        #region TRANSACTIONS

        /// <summary>
        /// Finds or creates the client bundle for the node and port and resolves the transaction: a
        /// negative transactionID allocates a new one, a known ID returns the stored one, and an
        /// unknown ID in a response is created with the given timeout unless it is below the bundle
        /// counter. Requests are then routed: the server feeds them into its own request handling,
        /// a client sends them. Returns null for stale responses and on any exception, in which
        /// case taBundle may already be set.
        /// </summary>
        static EventTransaction ProcessTransactionItem(TransactionStatus status, int groupID, int machineID, ulong timeout, ulong procDelay, Guid nodeID, string portAddress, int transactionID, int? eventArg, out TransactionBundle taBundle)
        {
            taBundle = null;
            try
            {
                EventTransaction currentTransaction = null;

                NodeAddress na = new NodeAddress(nodeID, portAddress);
                if (!ClientTransactions.TryGetValue(na, out taBundle))
                {

                    taBundle = new TransactionBundle(machineID, na, null)
                    {
                        ProcessDelay = procDelay
                    };
                    ClientTransactions.Add(na, taBundle);
                }

                //not found or not set
                if (transactionID < 0 || !taBundle.TryGetValue(transactionID, out currentTransaction))
                {
                    if (transactionID < 0)
                    {
                        //new request
                        transactionID = taBundle.CurrentTransactionID++;
                        currentTransaction = new EventTransaction(transactionID, status)
                        {
                            Timeout = ClusterFrame + taBundle.TimeoutFrames
                        };

                        taBundle.AddTransaction(currentTransaction, machineID);
                    }
                    else if ((status & TransactionStatus.Response) != 0)
                    {
                        //response and ta not found --> check if it's not an old response
                        if (transactionID < taBundle.CurrentTransactionID)
                        {
                            // Example: counter 6 and a response for ID 3 that is not stored means
                            // the transaction already finished or timed out here, so it is
                            // ignored.
                            return null;
                        }
                        //create new one
                        currentTransaction = new EventTransaction(transactionID, status)
                        {
                            Timeout = timeout
                        };

                        // IDs at or above the counter are stored with the timeout taken from the
                        // message.
                        taBundle.AddTransaction(currentTransaction, machineID);

                    }
                }

                // Only requests go further. The server passes its own request to
                // ReceiveEventMessage so it is recorded as this machine's request, with the
                // transaction's timeout and the bundle delay; a client puts it on the wire.
                if ((status & TransactionStatus.Request) != 0)
                {
                    if (ServerMode)
                        ReceiveEventMessage(groupID, machineID, currentTransaction.Timeout, taBundle.ProcessDelay, transactionID, status, eventArg, nodeID, portAddress);
                    else
                        SendEventMessage(currentTransaction, taBundle.ProcessDelay);
                }
                return currentTransaction;
            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, "ProcessTransactionItem() failed: " + ex.Message);
                return null;
            }

        }
        /// <summary>
        /// Server bookkeeping for one message: locates the bundle for this node, port and
        /// transaction ID, creating it from the first non-response message with the current machine
        /// list, timeout and delay, and records an EventTransaction for the sending machine.
        /// Responses for unknown transactions return null. Failures are rethrown wrapped for
        /// ReceiveEventMessage to log.
        /// </summary>
        static EventTransaction ProcessServerTransactionItem(TransactionStatus status, int groupID, int machineID, ulong timeout, ulong procDelay, Guid nodeID, string portAddress, int transactionID)
        {
            try
            {
                TransactionBundle taBundle = null;
                Dictionary<int, TransactionBundle> storedBundle = null;

                NodeAddress na = new NodeAddress(nodeID, portAddress);
                ServerTransactions.TryGetValue(na, out storedBundle);

                if (storedBundle == null || storedBundle.Count == 0 || !storedBundle.ContainsKey(transactionID))
                {
                    if ((status & TransactionStatus.Response) != 0)
                    {
                        return null;
                    }
                    if (storedBundle == null)
                    {
                        storedBundle = new Dictionary<int, TransactionBundle>();
                        ServerTransactions.Add(na, storedBundle);
                    }
                    //create bundle and an empty transaction, if there is no bundle
                    taBundle = new TransactionBundle(machineID, na, ClusterMachineIDs)
                    {
                        CurrentTransactionID = transactionID,
                        Timeout = timeout,
                        ProcessDelay = procDelay
                    };
                    // Keyed by the incoming transaction ID; the bundle's timeout and delay come
                    // from this first message, and later requests for the same ID do not change
                    // them.
                    storedBundle.Add(taBundle.CurrentTransactionID, taBundle);
                }
                else
                {
                    //get last bundle
                    taBundle = storedBundle[transactionID];

                    // A bundle whose machine list is empty gets the current ClusterMachineIDs
                    // here.
                    if (taBundle.ClusterMachines.Count == 0) taBundle.SetClusterMachineIDs(ClusterMachineIDs);
                }
                //transaction will be updated/completed or a new one will be created.
                EventTransaction srvTransaction = null;
                // Here the lookup key is the sending machine's ID, whereas client code looks up
                // bundles by transaction ID.
                if (!taBundle.TryGetValue(machineID, out srvTransaction))
                {
                    srvTransaction = new EventTransaction(transactionID, status);
                }

                taBundle.AddTransaction(srvTransaction, machineID);
                return srvTransaction;
            }

            catch (Exception ex)
            {
                throw new Exception("Could not retrieve EventTransaction!", ex);
            }

        }

        /// <summary>
        /// Resets every client bundle with newMachineID, which is null for reset commands and the
        /// switch to client mode, and empties each server per-address dictionary; the address keys
        /// stay in ServerTransactions.
        /// </summary>
        static void ResetTransactions(int? newMachineID)
        {
            foreach (var tb in ClientTransactions)
            {
                tb.Value.Reset(newMachineID);
            }
            foreach (var tb in ServerTransactions)
            {
                tb.Value.Clear();
            }
        }

        /// <summary>
        /// Send TransactionBundle succeded/failed to Scene in Node
        /// </summary>
        /// <param name="nodeAddress"></param>
        /// <param name="status">TransactionSucceded or Failed</param>
        /// <param name="eventArg"></param>
        /// <param name="dueFrame"></param>
        static void SendEventUpdateToNodes(NodeAddress nodeAddress, TransactionStatus status, int? eventArg, ulong dueFrame = 0)
        {
            // Delivers a transaction status to every live module registered for the address once
            // dueFrame is reached, or parks it in DueEvents. dueFrame 0 means immediate with no
            // lateness; a due frame in the past adds to LateClusterTasks, e.g. due 100 at
            // ClusterFrame 103 gives lateness 3.
            if (dueFrame <= ClusterFrame)
            {
                int lateness = 0;
                if (dueFrame > 0 && dueFrame < ClusterFrame)
                {
                    LateClusterTasks++;
                    lateness = (int)(ClusterFrame - dueFrame);
                }

                if (SceneReferences.TryGetValue(nodeAddress, out var list))
                {
                    foreach (var sceneItem in list)
                    {
                        if (sceneItem.IsAlive)
                        {
                            (sceneItem.Target as VModule).UpdateClusterEventNode(nodeAddress.NodeID, status, lateness, eventArg);
                        }
                    }
                }
            }
            else
            {
                //do it later
                if (!DueEvents.TryGetValue(dueFrame, out List<Tuple<NodeAddress, TransactionStatus, int?>> frameList))
                {
                    frameList = new List<Tuple<NodeAddress, TransactionStatus, int?>>();
                    DueEvents.Add(dueFrame, frameList);
                }


                // CheckDueDelayed later replays the entry with its frame as dueFrame, which is
                // then not above ClusterFrame, so it is delivered rather than queued again.
                frameList.Add(new Tuple<NodeAddress, TransactionStatus, int?>(nodeAddress, status, eventArg));
            }
        }

        /// <summary>
        /// Send received events to Scene in Node
        /// </summary>
        /// <param name="nodeAddress"></param>
        /// <param name="eventIndex"></param>
        /// <param name="eventArg"></param>
        /// <param name="dueFrame"></param>
        static void SendEventUpdateToNodes(NodeAddress nodeAddress, int eventIndex, int? eventArg, ulong dueFrame = 0)
        {
            // Same timing rules for event commands: on time or late they go to
            // UpdateClusterValueNode with the event index and optional argument, late ones
            // counting in LateClusterData; future ones wait in DueEventCmds.
            if (dueFrame <= ClusterFrame)
            {
                int lateness = 0;
                if (dueFrame > 0 && dueFrame < ClusterFrame)
                {
                    LateClusterData++;
                    lateness = (int)(ClusterFrame - dueFrame);
                }

                if (SceneReferences.TryGetValue(nodeAddress, out var list))
                {
                    foreach (var sceneItem in list)
                    {
                        if (sceneItem.IsAlive)
                        {
                            (sceneItem.Target as VModule).UpdateClusterValueNode(nodeAddress.NodeID, eventIndex, lateness, eventArg);
                        }
                    }
                }
            }
            else
            {
                //do it later
                if (!DueEventCmds.TryGetValue(dueFrame, out List<Tuple<NodeAddress, int, int?>> frameList))
                {
                    frameList = new List<Tuple<NodeAddress, int, int?>>();
                    DueEventCmds.Add(dueFrame, frameList);
                }


                frameList.Add(new Tuple<NodeAddress, int, int?>(nodeAddress, eventIndex, eventArg));
            }
        }
        /// <summary>
        /// Value commands: args is the whole received argument array and startIndex is MinMsgLen,
        /// so the payload starts at index 4. Example: [group, -1, DataCommand, 80, 0.5, 7] with
        /// startIndex 4 carries 0.5 and 7. Timing and lateness follow the event overloads; future
        /// ones wait in DueValueCmds.
        /// </summary>
        static void SendDataUpdateToNodes(NodeAddress nodeAddress, object[] args, int startIndex, ulong dueFrame = 0)
        {
            if (dueFrame <= ClusterFrame)
            {
                int lateness = 0;
                if (dueFrame > 0 && dueFrame < ClusterFrame)
                {
                    LateClusterData++;
                    lateness = (int)(ClusterFrame - dueFrame);
                }

                if (SceneReferences.TryGetValue(nodeAddress, out var list))
                {
                    foreach (var sceneItem in list)
                    {
                        if (sceneItem.IsAlive)
                        {
                            (sceneItem.Target as VModule).UpdateClusterValueNode(nodeAddress.NodeID, startIndex, lateness, args);
                        }
                    }
                }
            }
            else
            {
                //do it later
                if (!DueValueCmds.TryGetValue(dueFrame, out List<Tuple<NodeAddress, int, object[]>> frameList))
                {
                    frameList = new List<Tuple<NodeAddress, int, object[]>>();
                    DueValueCmds.Add(dueFrame, frameList);
                }


                frameList.Add(new Tuple<NodeAddress, int, object[]>(nodeAddress, startIndex, args));
            }
        }
        #endregion

        #region OSC-TransactionMessages
        /// <summary>
        /// Parses each incoming OSC element. Arguments 0 to 2 are group, target machine and status
        /// flags. Without the Command flag it is a transaction message: timeout, delay or due
        /// frame, transaction ID and an optional event argument follow. With it, a command follows
        /// with its due frame at index 3 and then an event index and argument, a value payload, or
        /// nothing for a reset. Parse failures are logged at debug level and any exception is
        /// swallowed.
        /// </summary>
        static void ReceiveMessage(OscElement element)
        {
            if (!Initialized || element == null) return;
            try
            {
                if (element.Args.Length >= MinMsgLen)
                {

                    bool success = true;
                    int groupID, machineID, status, transactionID;
                    Guid guid; string pureAddr = null;

                    // Arguments are parsed from their text form, so any OSC type whose text is an
                    // integer is accepted.
                    success &= int.TryParse(element.Args[0].ToString(), out groupID);
                    //ignore other groups
                    if (groupID != LocalGroupID) return;

                    success &= int.TryParse(element.Args[1].ToString(), out machineID);
                    success &= int.TryParse(element.Args[2].ToString(), out status);


                    var msgType = (TransactionStatus)status;

                    // Command flag clear: a transaction request or response.
                    if ((msgType & TransactionStatus.Command) == 0)
                    {
                        if ((msgType & TransactionStatus.Response) != 0 && machineID != MultiMachineID && machineID != LocalMachineID)
                        {
                            //Responses are only for specific machine
                            //ignore other responses. looks like message came late for old transaction
                            return;
                        }

                        // From here on a message addressed to -1 is handled as addressed to this
                        // machine.
                        if (machineID == MultiMachineID) machineID = LocalMachineID;
                        if (!ServerMode && (msgType & TransactionStatus.Request) != 0) return; //if it was not set by port

                        //store NodeID and portaddress
                        NodeAddress nodeAdr = TransactionBundle.Address2NodeID(element.Address, out guid, out pureAddr);


                        // Address2NodeID splits the OSC address into node ID and port address and
                        // yields null when the address does not parse; such messages are dropped.
                        success &= nodeAdr != null;

                        if (!success) return;


                        success &= ulong.TryParse(element.Args[3].ToString(), out ulong timeout);
                        success &= ulong.TryParse(element.Args[4].ToString(), out ulong delayframe);
                        success &= int.TryParse(element.Args[5].ToString(), out transactionID);
                        int? eventArg = null;
                        // The optional argument is parsed with int.Parse, which throws on
                        // non-integer text; the outer handler logs that.
                        if (element.Args.Length > 6) eventArg = int.Parse(element.Args[6].ToString());

                        if (success)
                        {
                            ReceiveEventMessage(groupID, machineID, timeout, delayframe, transactionID, msgType, eventArg, guid, pureAddr);
                        }
                        else
                        {
                            VLog.Debug(SR.ClusterActionManager_Module, SR.E22302);
                        }

                    }
                    else
                    {
                        //ignore other responses. looks like message came late for old transaction
                        if (machineID != MultiMachineID && machineID != LocalMachineID)
                        {
                            return;
                        }
                        // Commands addressed to -1, the form used by manycast writers and value
                        // commands, are treated as addressed to this machine.
                        if (machineID == MultiMachineID) machineID = LocalMachineID;

                        NodeAddress nodeAdr = TransactionBundle.Address2NodeID(element.Address, out guid, out pureAddr);
                        bool corrAdr = nodeAdr != null;
                        // Reset commands use CAMADDR, which is not a node address; for them
                        // nodeAdr stays null and is not needed.
                        if (!corrAdr) corrAdr = element.Address.Equals(CAMADDR);
                        success &= corrAdr;

                        if (!success) return;


                        // Commands carry the due frame at index 3, set by the server as its
                        // ClusterFrame plus delay; reset commands carry 0 there.
                        success &= ulong.TryParse(element.Args[3].ToString(), out ulong delayframe);
                        // Flags are tested in the order Event, Data, Reset; the first one set
                        // decides.
                        if ((msgType & TransactionStatus.Event) != 0)
                        {
                            success &= int.TryParse(element.Args[4].ToString(), out int eventIndex);
                            int? eventArg = null;
                            if (element.Args.Length > 5) eventArg = int.Parse(element.Args[5].ToString());
                            if (success)
                            {
                                SendEventUpdateToNodes(nodeAdr, eventIndex, eventArg, delayframe);
                            }
                            else
                            {
                                VLog.Debug(SR.ClusterActionManager_Module, SR.E22302);
                            }
                        }
                        else if ((msgType & TransactionStatus.Data) != 0)
                        {
                            if (success)
                            {
                                // The whole argument array is passed with MinMsgLen as start so
                                // the four header fields are skipped.
                                SendDataUpdateToNodes(nodeAdr, element.Args, MinMsgLen, delayframe);
                            }
                            else
                            {
                                VLog.Debug(SR.ClusterActionManager_Module, SR.E22302);
                            }
                        }
                        else if ((msgType & TransactionStatus.Reset) != 0)
                        {
                            if (success)
                            {
                                // Passes null as machine ID, so every client bundle is reset and
                                // every server table emptied.
                                ResetTransactions(null);
                            }
                            else
                            {
                                VLog.Debug(SR.ClusterActionManager_Module, SR.E22302);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22303, ex.Message));
            }
        }

        /// <summary>
        /// Applies a parsed transaction message. Responses update the client bundle: the stored
        /// transaction takes the new status, is removed once Completed or Timeout, and the status
        /// reaches modules at the frame carried in procDelay, which for server responses is the
        /// server's ClusterFrame plus delay. Requests reaching the server are recorded per sending
        /// machine for the completion check.
        /// </summary>
        private static void ReceiveEventMessage(int groupID, int machineID, ulong timeout, ulong procDelay, int transactionID, TransactionStatus status, int? eventArg, Guid guid, string portAddress)
        {
            try
            {
                if (groupID == LocalGroupID && (status & TransactionStatus.Response) != 0)
                {
                    if (SendMode == SendStrategy.Unicast && machineID != LocalMachineID) return;//unicast responses are not for all machines!
                    TransactionBundle taBundle = null;
                    // LocalMachineID becomes the bundle's machine ID if the bundle has to be
                    // created here.
                    EventTransaction eta = ProcessTransactionItem(status, groupID, LocalMachineID, timeout, procDelay, guid, portAddress, transactionID, eventArg, out taBundle);

                    //Do things in Client(s)
                    if (taBundle != null)
                    {
                        if (taBundle.TryGetValue(transactionID, out EventTransaction myta))
                        {
                            myta.Status = status;
                            // Update tasks
                            if ((status & TransactionStatus.Completed) != 0 || (status & TransactionStatus.Timeout) != 0)
                            {
                                taBundle.RemoveTransaction(myta.TransactionID, LocalMachineID);
                            }
                            //Frame counter based on server's clock.
                            SendEventUpdateToNodes(taBundle.NodeID, status, null, procDelay);
                        }
                        // Remotely triggered new reference frame.
                        if ((status & TransactionStatus.Timeout) != 0)
                        {
                            // The counter is set to one past the timed-out ID, e.g. a timeout for
                            // 7 makes the next request use 8, and responses for lower unknown IDs
                            // count as stale in ProcessTransactionItem.
                            taBundle.CurrentTransactionID = transactionID + 1;
                        }
                            
                    }
                    if (VLog.IsDebugLevel)
                    {
                        VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22304, status, transactionID, guid, timeout));
                    }
                }
                // Requests are only recorded here; the server answers later from
                // CheckSyncCompleted or CheckServerTimeouts.
                if (ServerMode && (status & TransactionStatus.Request) != 0 && groupID == LocalGroupID)
                {
                    var storedBundle = ProcessServerTransactionItem(status, groupID, machineID, timeout, procDelay, guid, portAddress, transactionID);
                    if (VLog.IsDebugLevel)
                    {
                        VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22306, status, groupID, machineID, transactionID, guid, timeout));
                    }
                }

            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22305, ex.Message));
            }
        }

        /// <summary>
        /// Triggered when osc msg arrives. Message will be added to queue in VResNetReader
        /// </summary>
        /// <param name="dispatcher"></param>
        /// <param name="element"></param>
        /// <param name="netReader"></param>
        static void DISPATCHER_Element(OscDispatcher dispatcher, OscElement element, NetReader netReader)
        {
            ReceiveMessage(element);
        }
        /// <summary>
        /// Sends one transaction message per writer with the bundle's address and machine ID, the
        /// transaction's status, timeout and ID, and procDelay in the delay slot. With
        /// SingleSendPerFrame it is only queued until Send().
        /// </summary>
        static void SendEventMessage(EventTransaction eta, ulong procDelay)
        {
            try
            {
                foreach (var writer in VrnWriters)
                {

                    OscBundle currentOSCBundle = writer.Value.GetBundle();
                    OscElement element = GetMsgElement(eta.ParentBundle.Address, LocalGroupID, eta.ParentBundle.MachineID, (int)eta.Status, eta.Timeout, procDelay, eta.TransactionID);
                    currentOSCBundle.AddElement(element);
                    if (!SingleSendPerFrame)
                    {
                        writer.Value.SendBundle();
                    }
                }

            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22307, ex.Message));
            }
        }

        /// <summary>
        /// Each writer gets its own element because the machine field comes from IP2ID for that
        /// writer key: the target's ID in unicast, -1 for the single manycast writer, which the
        /// receiver's filter in ReceiveMessage accepts as its own or as -1. The event argument is
        /// appended only when present, and ReceiveMessage detects it by argument count.
        /// </summary>
        static void SendEventMessage(Guid nodeID, string portAddress, int eventIndex, int? eventArg, ulong procDelay)
        {
            try
            {
                string strAdr = TransactionBundle.NodeID2Address(nodeID, portAddress);
                ulong refFrame = ClusterFrame + procDelay;

                foreach (var writer in VrnWriters)
                {
                    int id = IP2ID[writer.Key];
                    OscElement element = null;
                    if (!eventArg.HasValue)
                    {
                        element = new OscElement(strAdr, false, LocalGroupID, id, (int)TransactionStatus.EventCommand, refFrame, eventIndex);
                    }
                    else
                    {
                        element = new OscElement(strAdr, false, LocalGroupID, id, (int)TransactionStatus.EventCommand, refFrame, eventIndex, eventArg.Value);
                    }

                    OscBundle currentOSCBundle = writer.Value.GetBundle();
                    currentOSCBundle.AddElement(element);
                    if (!SingleSendPerFrame)
                    {
                        writer.Value.SendBundle();
                    }
                }

            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22308, ex.Message));
            }

        }
        /// <summary>
        /// Builds one element shared by all writers: four header fields (group, -1 so every machine
        /// accepts it, DataCommand, due frame) followed by the caller's values. Example: args {0.5,
        /// 7} at frame 80 with delay 0 gives [group, -1, DataCommand, 80, 0.5, 7]; null args send
        /// the header alone.
        /// </summary>
        static void SendValueMessage(Guid nodeID, string portAddress, ulong procDelay, object[] args)
        {
            try
            {
                string strAdr = TransactionBundle.NodeID2Address(nodeID, portAddress);
                ulong refFrame = ClusterFrame + procDelay;

                var cnt = (args != null ? args.Length : 0);

                var oargs = new object[cnt + 4];

                if (cnt > 0) Array.Copy(args, 0, oargs, 4, cnt);

                oargs[0] = LocalGroupID;
                oargs[1] = MultiMachineID;
                oargs[2] = (int)TransactionStatus.DataCommand;
                oargs[3] = refFrame;

                OscElement element = new OscElement(strAdr, false, oargs);

                foreach (var writer in VrnWriters)
                {
                    OscBundle currentOSCBundle = writer.Value.GetBundle();
                    currentOSCBundle.AddElement(element);
                    if (!SingleSendPerFrame)
                    {
                        writer.Value.SendBundle();
                    }
                }

            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22309, ex.Message));
            }

        }

        /// <summary>
        /// Tells the machines reached by the writers to reset their transactions. Each writer's
        /// bundle is transmitted right away regardless of SingleSendPerFrame, with the target ID
        /// from IP2ID and 0 in the due-frame slot.
        /// </summary>
        static void SendResetMessage()
        {
            try
            {
                foreach (var writer in VrnWriters)
                {
                    OscBundle currentOSCBundle = writer.Value.GetBundle();
                    OscElement element = new OscElement(CAMADDR, false, LocalGroupID, IP2ID[writer.Key], (int)TransactionStatus.ResetCommand, 0);
                    currentOSCBundle.AddElement(element);

                    writer.Value.SendBundle();


                }

            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22307, ex.Message));
            }
        }

        /// <summary>
        /// Can be used for multiple element message
        /// </summary>
        /// <param name="elements"></param>
        static void SendOSCMessage(List<OscElement> elements)
        {
            try
            {
                foreach (var writer in VrnWriters)
                {
                    OscBundle currentOSCBundle = writer.Value.GetBundle();
                    foreach (var el in elements)
                    {
                        currentOSCBundle.AddElement(el);
                    }
                    if (!SingleSendPerFrame)
                    {
                        writer.Value.SendBundle();
                    }
                }
            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22310, ex.Message));
            }
        }

        /// <summary>
        /// Argument order matches what ReceiveMessage reads for transaction messages: group,
        /// machine, status, timeout, delay or due frame, transaction ID.
        /// </summary>
        static OscElement GetMsgElement(string address, int groupID, int machineID, int messageType, ulong timeout, ulong time, int transActID)
        {
            return new OscElement(address, false, groupID, machineID, messageType, timeout, time, transActID);
        }

        #endregion

        #region CHECK_TIMEOUTS
        /// <summary>
        /// Server only. For each node address, bundles are handled in ascending transaction ID; a
        /// bundle whose timeout is at or before ClusterFrame is removed and answered with a Timeout
        /// message to -1 that carries its delay plus ClusterFrame as due frame and its
        /// CurrentTransactionID, set to the transaction ID at creation. All timeouts of the frame
        /// go out in one SendOSCMessage call.
        /// </summary>
        static void CheckServerTimeouts()
        {
            try
            {
                if (ServerMode)
                {
                    if (ServerTransactions.Count == 0)
                    {
                        return;
                    }

                    TransactionBundle tb = null;
                    List<OscElement> timeoutElems = new List<OscElement>();


                    foreach (var adrDicItem in ServerTransactions)
                    {
                        //Sort TA by transaction number. This method is used to check bundle whether it's timed out or not
                        List<KeyValuePair<int, TransactionBundle>> listkv = adrDicItem.Value.ToList();
                        // The sort works on a copy, so removing from the dictionary inside the
                        // loop does not disturb enumeration.
                        listkv.Sort(
                            delegate (KeyValuePair<int, TransactionBundle> x, KeyValuePair<int, TransactionBundle> y)
                            {
                                return x.Key.CompareTo(y.Key);
                            });
                        //foreach  item in dic
                        foreach (var kvpairs in listkv)
                        {
                            tb = kvpairs.Value;
                            if (tb.Timeout <= ClusterFrame)
                            {
                                //remove timed out bundle
                                adrDicItem.Value.Remove(kvpairs.Key);
                                //add them to check if there is a missing transactbundle result
                                timeoutElems.Add(GetMsgElement(tb.Address, LocalGroupID, MultiMachineID, (int)TransactionStatus.Timeout, tb.Timeout, tb.ProcessDelay + ClusterFrame, tb.CurrentTransactionID));
                            }
                        }
                    }
                    //send if there is one
                    if (timeoutElems.Count > 0)
                    {
                        SendOSCMessage(timeoutElems);
                        if (VLog.IsDebugLevel)
                        {
                            VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22311, timeoutElems.Count, ClusterFrame));
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22312, ex.Message));
            }
        }

        /// <summary>
        /// Expires local transactions once Timeout plus the bundle's ProcessDelay is reached, e.g.
        /// timeout 200 and delay 5 expire at frame 205. Modules get the Timeout status immediately,
        /// and removal waits until the enumeration of the transaction list is finished.
        /// </summary>
        static void CheckClientTimeouts()
        {
            try
            {
                foreach (var item in ClientTransactions)
                {
                    TransactionBundle tb = item.Value;
                    if (tb.TransactionList.Count == 0) continue;
                    List<int> finishedTransactions = new List<int>();
                    foreach (var ta in tb.TransactionList)
                    {
                        if (ta.Value.Timeout + (uint)tb.ProcessDelay <= ClusterFrame)
                        {
                            finishedTransactions.Add(ta.Key);


                            //inform Scene
                            SendEventUpdateToNodes(item.Key, TransactionStatus.Timeout, null);
                        }
                    }
                    //remove transactions
                    foreach (var ft in finishedTransactions)
                    {
                        tb.RemoveTransaction(ft, LocalMachineID);
                    }
                }

            }
            catch (Exception ex)
            {
                VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22313, ex.Message));
            }

        }
        /// <summary>
        /// Server only. Every bundle for which IsSyncCompleted is true is answered with a Completed
        /// message to -1 and removed. The due frame is the bundle's ProcessDelay plus ClusterFrame,
        /// so each machine delivers once its own frame reaches it: delay 3 at frame 50 means
        /// delivery at frame 53. Responses of all addresses are sent together.
        /// </summary>
        static void CheckSyncCompleted()
        {
            if (ServerMode)
            {
                lock (ServerTransactions)
                {

                    if (ServerTransactions.Count == 0)
                    {
                        return;
                    }
                    List<OscElement> responseElems = new List<OscElement>();

                    foreach (var adrDicItem in ServerTransactions)
                    {

                        List<int> finishedTransactions = new List<int>();
                        //TA[key] & TransactionBundle[Value] dictionary
                        foreach (var taItem in adrDicItem.Value)
                        {
                            TransactionBundle tb = taItem.Value;
                            //if each client received StartTransaction msg
                            if (tb.IsSyncCompleted())
                            {
                                //tell clients to start
                                responseElems.Add(GetMsgElement(tb.Address, LocalGroupID, MultiMachineID, (int)TransactionStatus.Completed, tb.Timeout, tb.ProcessDelay + ClusterFrame, taItem.Key));
                                //remove ready TA
                                finishedTransactions.Add(taItem.Key);
                            }
                        }
                        //clear dictionary
                        foreach (var ft in finishedTransactions)
                        {
                            adrDicItem.Value.Remove(ft);
                        }

                    }
                    if (responseElems.Count > 0)
                    {
                        SendOSCMessage(responseElems);
                        if (VLog.IsDebugLevel)
                        {
                            VLog.Debug(SR.ClusterActionManager_Module, string.Format(SR.E22314, responseElems.Count, ClusterFrame));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drains the three due queues in ascending frame order and stops at the first frame still
        /// in the future. Each replay passes the stored frame as dueFrame, which is not above
        /// ClusterFrame, so the delivery method takes its immediate branch; a frame below
        /// ClusterFrame counts as late, e.g. key 98 at frame 100 gives lateness 2. Keys are removed
        /// after enumeration.
        /// </summary>
        static void CheckDueDelayed()
        {
            if (DueEvents.Count > 0)
            {
                List<ulong> toDel = new List<ulong>();

                List<Tuple<NodeAddress, TransactionStatus, int?>> frameEvents = null;
                ulong frame = 0;
                foreach (var entry in DueEvents)
                {
                    frame = entry.Key;
                    if (frame > ClusterFrame)
                    {
                        //if not here already. They are all later.
                        break;
                    }
                    frameEvents = entry.Value;
                    foreach (var evts in frameEvents)
                    {
                        SendEventUpdateToNodes(evts.Item1, evts.Item2, null, frame);
                    }
                    toDel.Add(entry.Key);
                }

                if (toDel.Count > 0)
                {
                    foreach (var entry in toDel)
                    {
                        DueEvents.Remove(entry);
                    }
                }
            }


            if (DueEventCmds.Count > 0)
            {
                List<ulong> toDel = new List<ulong>();

                List<Tuple<NodeAddress, int, int?>> frameEvents = null;
                ulong frame = 0;
                foreach (var entry in DueEventCmds)
                {
                    frame = entry.Key;
                    if (frame > ClusterFrame)
                    {
                        //if not here already. They are all later.
                        break;
                    }
                    frameEvents = entry.Value;
                    foreach (var evts in frameEvents)
                    {
                        SendEventUpdateToNodes(evts.Item1, evts.Item2, evts.Item3, frame);
                    }
                    toDel.Add(entry.Key);
                }

                if (toDel.Count > 0)
                {
                    foreach (var entry in toDel)
                    {
                        DueEventCmds.Remove(entry);
                    }
                }
            }

            if (DueValueCmds.Count > 0)
            {
                List<ulong> toDel = new List<ulong>();

                List<Tuple<NodeAddress, int, object[]>> frameEvents = null;
                ulong frame = 0;
                foreach (var entry in DueValueCmds)
                {
                    frame = entry.Key;
                    if (frame > ClusterFrame)
                    {
                        //if not here already. They are all later.
                        break;
                    }
                    frameEvents = entry.Value;
                    foreach (var evts in frameEvents)
                    {
                        // Tuple items are reordered to match the parameter order args, start
                        // index.
                        SendDataUpdateToNodes(evts.Item1, evts.Item3, evts.Item2, frame);
                    }
                    toDel.Add(entry.Key);
                }

                if (toDel.Count > 0)
                {
                    foreach (var entry in toDel)
                    {
                        DueValueCmds.Remove(entry);
                    }
                }
            }
        }

        #endregion



        #region INIT_OSC
        /// <summary>
        /// Rebuilds networking from a discovery result and does nothing if any input is null. It
        /// copies the lists, applies single-machine mode, picks the manycast address, creates the
        /// reader once, syncs writers with the send strategy and finally elects the server: this
        /// machine is server when no listed ID is lower than its own. Example: IDs {3, 5, 7} make
        /// machine 3 server and 5 and 7 clients. Failures are logged without a popup.
        /// </summary>
        static void UpdateManager(VRenderer renderer, int[] clusterMachineIDs, string[] clusterMachine_IPs, Dictionary<string, int> ip2id)
        {
            if (clusterMachineIDs != null && clusterMachine_IPs != null && ip2id != null)
            {
                try
                {
                    ClusterMachineIDs = clusterMachineIDs;
                    ClusterIPs = new List<string>(clusterMachine_IPs);
                    IP2ID = new Dictionary<string, int>(ip2id);

                    // In design mode single-machine operation is decided again on each rebuild:
                    // machine ID 0 or a render setup other than Cluster forces it, otherwise the
                    // license result applies.
                    if (VRenderer.DesignMode)
                    {
                        if (LocalMachineID == 0 || RSMode != VRenderSetupMode.Cluster)
                        {
                            IsSingle = true;
                        }
                        else
                        {
                            IsSingle = !CO;
                        }
                    }

                    // Single mode shrinks the cluster to this machine, so the election below makes
                    // it server and unicast messages go only to its own IP.
                    if (IsSingle)
                    {
                        string localIp = ClusterMachineDiscovery.LocalMachineIP;
                        ClusterMachineIDs = new int[] { LocalMachineID };
                        ClusterIPs.Clear();
                        ClusterIPs.Add(localIp);
                        IP2ID.Clear();
                        IP2ID.Add(localIp, LocalMachineID);
                    }
                    // Unicast leaves ManycastIP untouched; it is then not used for writers.
                    if (SendMode == SendStrategy.Multicast)
                    {
                        ManycastIP = MULTICASTIP;
                    }
                    else if (SendMode == SendStrategy.Broadcast)
                    {
                        ManycastIP = BROADCASTIP;
                    }

                    // The reader is created once and reused across rebuilds; only Multicast passes
                    // the group address to UdpReader.
                    if (VrnReader == null)
                    {
                        UdpReader udpReader = null;
                        if (SendMode == SendStrategy.Multicast)
                        {
                            udpReader = new UdpReader(PORT, ManycastIP);
                        }
                        else
                        {
                            udpReader = new UdpReader(PORT);
                        }

                        VrnReader = new VResNetReader(renderer.ResourceManager, udpReader);
                        VrnReader.ChangeParameterSet(new PSFake(PORT.ToString()));
                        VLog.Info(SR.ClusterActionManager_Module, string.Format(SR.E22315, PORT));
                    }


                    if (VrnWriters == null)
                    {
                        VrnWriters = new Dictionary<string, VResNetWriter>();
                    }
                    StringBuilder ipAdr = new StringBuilder();
                    // Manycast: one writer for ManycastIP is added if missing, and IP2ID is
                    // reduced to ManycastIP mapped to -1 so commands sent through it address every
                    // machine.
                    if (SendMode != SendStrategy.Unicast)
                    {
                        if (!VrnWriters.ContainsKey(ManycastIP))
                        {
                            UdpWriter udpWriter = null;

                            udpWriter = new UdpWriter(ManycastIP, PORT);
                            VResNetWriter vrnWriter = new VResNetWriter(renderer.ResourceManager, udpWriter);
                            vrnWriter.ChangeParameterSet(new PSFake(ManycastIP));
                            VrnWriters.Add(ManycastIP, vrnWriter);
                        }
                        IP2ID.Clear();
                        IP2ID.Add(ManycastIP, -1);
                        ipAdr.Append("MULTICAST " + ManycastIP);

                    }
                    else
                    {

                        // Unicast: writers for IPs no longer listed are disposed and removed, then
                        // a writer is added for each new IP; existing writers are kept.
                        List<string> removedips = new List<string>();
                        foreach (var item in VrnWriters)
                        {
                            if (!ClusterIPs.Contains(item.Key))
                            {
                                removedips.Add(item.Key);
                            }
                        }
                        foreach (var removed in removedips)
                        {
                            var vvrnWriter = VrnWriters[removed];
                            vvrnWriter.Dispose();
                            VrnWriters.Remove(removed);
                        }


                        foreach (string ip in ClusterIPs)
                        {
                            if (!VrnWriters.ContainsKey(ip))
                            {
                                UdpWriter udpWriter = new UdpWriter(ip, PORT);
                                VResNetWriter vrnWriter = new VResNetWriter(renderer.ResourceManager, udpWriter);
                                vrnWriter.ChangeParameterSet(new PSFake(ip));
                                VrnWriters.Add(ip, vrnWriter);

                            }
                            ipAdr.Append(ip);
                            ipAdr.Append(", ");

                        }

                    }
                    // The loop stops at the first lower ID, so lowIDCnt ends as 0 or 1 and only
                    // tells whether any lower ID exists.
                    int lowIDCnt = 0;

                    foreach (int id in ClusterMachineIDs)
                    {
                        if (id < LocalMachineID)
                        {
                            lowIDCnt++;
                            break;
                        }
                    }
                    bool isTheLowestId = lowIDCnt == 0;

                    // The mode changes only on a transition, so a rebuild that keeps the same role
                    // sends no reset.
                    if (ServerMode != isTheLowestId)
                    {
                        if (isTheLowestId)
                        {
                            SwitchToServerMode();
                        }
                        else
                        {
                            SwitchToClientMode();
                        }
                    }

                    VLog.Info(SR.ClusterActionManager_Module, string.Format(SR.E22316, ipAdr.ToString()));
                }
                catch (Exception ex)
                {
                    VLog.Error(SR.ClusterActionManager_Module, string.Format(SR.E22317, ex.Message), VPopup.Never);
                }

            }
        }

        /// <summary>
        /// Sets the flag first, then sends reset commands over the current writers so every machine
        /// they reach resets its transactions.
        /// </summary>
        static void SwitchToServerMode()
        {
            ServerMode = true;
            SendResetMessage(); //reset all clients
            VLog.Info(SR.ClusterActionManager_Module, SR.E22318);
        }
        /// <summary>
        /// Only local state changes: client and server transactions are reset with null as machine
        /// ID, and nothing is sent.
        /// </summary>
        static void SwitchToClientMode()
        {
            ServerMode = false;
            ResetTransactions(null);//reset on client
            VLog.Info(SR.ClusterActionManager_Module, SR.E22319);

        }

        /// <summary>
        /// Minimal value handed to ChangeParameterSet; it holds only the port or IP text the reader
        /// or writer was set up with.
        /// </summary>
        internal struct PSFake { internal PSFake(string ps) { PS = ps; } private string PS; }
        #endregion
    }
}
