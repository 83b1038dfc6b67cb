/*
 * Keeps the records for cluster event transactions: a node address made of a non-empty Guid and a
 * port string, single transactions with a status and a timeout, and bundles that collect
 * transactions for one machine and node. A bundle keys its transactions by transaction ID until
 * SetClusterMachineIDs switches it to server mode. After that, entries are keyed by machine ID,
 * and IsSyncCompleted reports whether every expected machine has one. NodeID2Address and
 * Address2NodeID convert between a node address and its path string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Web;
using System.Runtime.Remoting.Messaging;

using Zalrafen.Kernel;
using Zalrafen.OSC;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Identifies a node by Guid and port string. The constructor rejects an empty Guid and a null
    /// port, so every instance has both set.
    /// </summary>
    class NodeAddress
    {
        internal Guid NodeID { get; private set; }
        internal string PortAddress { get; private set; }

        internal NodeAddress(Guid nodeID, string portAddress)
        {
            Guid invalidGuid = Guid.Empty;
            if (invalidGuid.Equals(nodeID))
            {
                throw new ArgumentException("Invalid Guid specified!");
            }
            if (portAddress == null)
            {
                throw new ArgumentException("Invalid port index address specified!");
            }
            NodeID = nodeID;
            PortAddress = portAddress;
        }

        /// <summary>
        /// Two addresses are equal when their port strings and Guids match; the length check only
        /// returns early before the full string comparison. Hashing uses the Guid alone, which
        /// agrees with this because equal addresses share a Guid.
        /// </summary>
        public override bool Equals(object obj)
        {
            NodeAddress na = obj as NodeAddress;
            if (na != null)
            {
                if (PortAddress.Length != na.PortAddress.Length)
                {
                    return false;
                }
                if (!PortAddress.Equals(na.PortAddress))
                {
                    return false;
                }
                return NodeID.Equals(na.NodeID);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return NodeID.GetHashCode();
        }
    }

    /// <summary>
    /// AddTransaction on a bundle sets ParentBundle and RemoveTransaction clears it; ToString adds
    /// machine and node details only while it is set.
    /// </summary>
    class EventTransaction
    {
        internal int TransactionID { get; private set; }
        internal TransactionStatus Status { get; set; }
        internal TransactionBundle ParentBundle { get; set; }
        internal ulong Timeout { get; set; }

        internal EventTransaction(int transactionID, TransactionStatus status = TransactionStatus.Unknown)
        {
            TransactionID = transactionID;
            Status = status;
        }

        public override string ToString()
        {
            if (ParentBundle != null)
            {
                return string.Format("Machine: {0}.{1} TAID: {2} Status: {3} GUID: {4}", ClusterActionManager.LocalGroupID, ParentBundle.MachineID, TransactionID, Status, ParentBundle.NodeID);                
            }
            else
            {
                return string.Format("TAID: {0} Status: {1}", TransactionID, Status);                
            }
        }
    }

    class TransactionBundle
    {
        /// <summary>
        /// Latches true once IsSyncCompleted has found every cluster machine, so later checks
        /// return true without comparing again.
        /// </summary>
        private bool syncCompleted = false;
        /// <summary>
        /// Set by SetClusterMachineIDs; while true, TransactionList is keyed by machine ID instead
        /// of transaction ID.
        /// </summary>
        private bool serverMode = false;
        internal SortedList<int, EventTransaction> TransactionList { get; private set; }
        internal HashSet<int> ClusterMachines { get; private set; }
        internal int MachineID { get; set; }
        internal NodeAddress NodeID { get; set; }
        internal string Address { get; private set; }
        internal int CurrentTransactionID { get; set; }
        internal ulong Timeout { get; set; }
        internal ulong TimeoutFrames { get; set; }
        internal ulong ProcessDelay { get; set; }


        /// <summary>
        /// Timeout starts at ulong.MaxValue, and passing machines puts the bundle straight into
        /// server mode.
        /// </summary>
        internal TransactionBundle(int machineId, NodeAddress nodeAddr, int[] machines = null)
        {
            MachineID = machineId;
            NodeID = nodeAddr;
            Address = NodeID2Address(nodeAddr.NodeID, nodeAddr.PortAddress);
            Timeout = ulong.MaxValue;
            TransactionList = new SortedList<int, EventTransaction>();
            if (machines != null)
            {
                SetClusterMachineIDs(machines);
            }
        }

        /// <summary>
        /// A null argument keeps the current machine ID.
        /// </summary>
        internal void Reset(int? newMachineID)
        {
            TransactionList.Clear();
            CurrentTransactionID = 0;
            if (ClusterMachines != null)
            {
                ClusterMachines.Clear();
            }
            if (newMachineID.HasValue)
            {
                MachineID = newMachineID.Value;
            }
        }

        /// <summary>
        /// Duplicates collapse in the set, so IsSyncCompleted compares against distinct IDs; for
        /// example, {3, 3, 5} expects two entries.
        /// </summary>
        internal void SetClusterMachineIDs(int[] machines)
        {
            ClusterMachines = new HashSet<int>();
            foreach (int m in machines)
            {
                ClusterMachines.Add(m);
            }
            serverMode = true;
        }

        /// <summary>
        /// The key depends on the mode: the transaction ID normally, the machineID argument in
        /// server mode. An existing key keeps its first entry and the new one is not stored, which
        /// avoids the exception SortedList.Add throws on a duplicate key.
        /// </summary>
        internal void AddTransaction(EventTransaction eta, int machineID)
        {
            if (eta == null)
            {
                return;
            }

            eta.ParentBundle = this;
            if (!serverMode)
            {
                if (!TransactionList.ContainsKey(eta.TransactionID))
                {
                    TransactionList.Add(eta.TransactionID, eta);
                }
            }
            else
            {
                if (!TransactionList.ContainsKey(machineID))
                {
                    TransactionList.Add(machineID, eta);
                }
            }
        }

        /// <summary>
        /// Looks up with the same mode-dependent key as AddTransaction and detaches the entry
        /// before removing it; an unknown key does nothing.
        /// </summary>
        internal void RemoveTransaction(int transactionID, int machineID)
        {
            EventTransaction eta;
            if (TransactionList.TryGetValue(serverMode ? machineID : transactionID, out eta))
            {
                eta.ParentBundle = null;
                if (!serverMode)
                {
                    TransactionList.Remove(transactionID);
                }
                else
                {
                    TransactionList.Remove(machineID);
                }
            }
        }

        /// <summary>
        /// Passes id through unchanged, so callers must give a machine ID in server mode and a
        /// transaction ID otherwise.
        /// </summary>
        internal bool TryGetValue(int id, out EventTransaction eta)
        {
            return TransactionList.TryGetValue(id, out eta);
        }

        /// <summary>
        /// Completes when the number of transactions equals the number of cluster machines and each
        /// machine ID is a key. For example, machines {1,2} with keys 1 and 2 return true, while
        /// keys 1 and 3 return false.
        /// </summary>
        internal bool IsSyncCompleted()
        {
            if (ClusterMachines == null)
            {
                throw new InvalidOperationException("Call only onServer Machine!");
            }
            if (syncCompleted)
            {
                return true;
            }
            if (ClusterMachines.Count != TransactionList.Count)
            {
                return false;
            }
            foreach (int clusterMachine in ClusterMachines)
            {
                if (!TransactionList.ContainsKey(clusterMachine))
                {
                    return false;
                }
            }
            syncCompleted = true;
            return syncCompleted;
        }

        /// <summary>
        /// Format N writes the Guid as 32 hex digits without hyphens, giving a slash, the digits, a
        /// slash, then the port.
        /// </summary>
        internal static string NodeID2Address(Guid guid, string portAddress)
        {
            return string.Format("/{0:N}/{1}", guid, portAddress);
        }

        /// <summary>
        /// Reverses NodeID2Address. The 32 characters after the leading slash are parsed as the
        /// Guid, and everything from index 34 onward is the port, which skips the separator at 33.
        /// For port "ab" the string has 36 characters, and Substring(34, 2) yields "ab". A string
        /// shorter than 35 characters, an unparsable Guid or any exception, such as one from a null
        /// address, gives null. The out values may already hold partial results in that case.
        /// </summary>
        internal static NodeAddress Address2NodeID(string address, out Guid guid, out string portAddress)
        {
            guid = Guid.Empty;
            portAddress = null;
            try
            {
                if (address.Length < 35)
                {
                    return null;
                }

                string hexGuid = address.Substring(1, 32);
                portAddress = address.Substring(34, address.Length-34);

                if (Guid.TryParse(hexGuid, out guid))
                {
                    return new NodeAddress(guid, portAddress);
                }
            }
            catch { }
            return null;
        }
    }
}
