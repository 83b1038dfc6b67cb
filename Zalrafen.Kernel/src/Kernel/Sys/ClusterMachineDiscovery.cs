/*
 * Tracks which cluster machines are present by listening to a VMS discovery service and rebuilding
 * lists of machine IDs and IPs. Start sets up the state and subscribes the handler, and
 * UpdateMachines runs at start, on each discovery change and on each group filter change.
 * UpdateMachines filters the discovered items, folds their states into one cluster state and swaps
 * in new lists when membership changed, bumping Generation. Expected machine IDs given through
 * ChangeExpectedMachineIDs are checked during that update to report a missing machine. The
 * published lists are replaced by reference under the lock rather than edited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Web;

using Zalrafen.Remoting4.MachineService;
using Zalrafen.Remoting4;
using Zalrafen.Kernel;

namespace Zalrafen.Kernel.Sys
{
	internal static class ClusterMachineDiscovery
	{
		// member variables
		private static object LOCK = new object();
		/// <summary>
		/// Guards UpdateMachines and the change methods; it is set only after discovery is wired
		/// up.
		/// </summary>
		private static bool Started = false;
        private static bool TestModeLogged = false;

		private static VMSDiscovery VmsDiscovery = null;
        /// <summary>
        /// Zero selects only the local system's entry; a positive value selects every item with
        /// that group ID.
        /// </summary>
        private static int GroupIDFilter = 0;
        /// <summary>
        /// When true, Unstable machines are left out of the lists as well as Invalid and Stopped
        /// ones.
        /// </summary>
        private static bool ConsiderRunningMachinesOnly = false;

        /// <summary>
        /// State folded from the filtered discovery items by the last update that matched at least
        /// one item.
        /// </summary>
        private static VMSState VMS_State = VMSState.Ready;

        private static List<int> machineIDs = null;
        /// <summary>
        /// IDs that must appear among the counted machines; if any is absent, ClusterAliveState
        /// becomes MachineMissing.
        /// </summary>
        private static List<int> expectedMachineIDsByRS = null;
        private static List<string> machineIPs = null;
        private static Dictionary<string, int> ip2id = null;
        /// <summary>
        /// The getter returns the current list reference under the lock. Updates swap in new lists,
        /// so a caller holds a fixed snapshot and sees no later changes through it.
        /// </summary>
        internal static List<int> MachineIDs
        {
            get
            {
                lock (LOCK)
                {
                    return machineIDs;
                }
            }
            private set
            {
                machineIDs = value;
            }
        }
        internal static List<string> MachineIPs
        {
            get
            {
                lock (LOCK)
                {
                    return machineIPs;
                }
            }
            private set
            {
                machineIPs = value;
            }
        }
        internal static Dictionary<string, int> IP2ID
        {
            get
            {
                lock (LOCK)
                {
                    return ip2id;
                }
            }
            private set
            {
                ip2id = value;
            }
        }
        internal static string LocalMachineIP { get; private set; }
        internal static ClusterState ClusterAliveState { get; private set; }
        /// <summary>
        /// Incremented on each swap of the lists, so callers can compare values to notice
        /// membership changes.
        /// </summary>
        internal static int Generation { get; private set; }

		// methods
		internal static void Start(int groupIDFilter, bool considerRunningMachinesOnly = false)
		{
            // A second call returns at once and keeps the first settings. Started is set only
            // after Discover, so any change events raised before then are ignored by
            // UpdateMachines, which then runs once explicitly to build the initial lists.
            if (Started)
            {
                return;
            }
            GroupIDFilter = groupIDFilter;
            ConsiderRunningMachinesOnly = considerRunningMachinesOnly;
            machineIDs = new List<int>();
            machineIPs = new List<string>();
            ip2id = new Dictionary<string, int>();
            expectedMachineIDsByRS = new List<int>();
            VMS_State = VMSState.Unstable;
            ClusterAliveState = ClusterState.Unknown;

            VmsDiscovery = new VMSDiscovery(7.5, 0, null);
            VmsDiscovery.PropertyChanged += new PropertyChangedEventHandler(VmsDiscovery_Changed);
            VmsDiscovery.Discover();

            Started = true;

            UpdateMachines();
		}

        internal static void ChangeGroupIDFilter(int groupIDFilter)
        {
            if (!Started)
            {
                throw new InvalidOperationException("ClusterMachineDiscovery not started yet!");
            }
            GroupIDFilter = groupIDFilter;
            UpdateMachines();
        }

        /// <summary>
        /// Null clears the expectation. The lists are not rebuilt here, so the new set takes effect
        /// on the next update.
        /// </summary>
        internal static void ChangeExpectedMachineIDs(int[] expectedMachineIDs)
        {
            if (!Started)
            {
                throw new InvalidOperationException("ClusterMachineDiscovery not started yet!");
            }
            expectedMachineIDsByRS.Clear();
            if (expectedMachineIDs != null)
            {
                expectedMachineIDsByRS.AddRange(expectedMachineIDs);
            }
        }

		private static void VmsDiscovery_Changed(object sender, PropertyChangedEventArgs e)
		{
			UpdateMachines();
		}

        /// <summary>
        /// Builds new lists in temporaries and publishes them only if an ID or IP is new or the
        /// count differs, so a removal is caught by the count alone. For example, old IPs {A,B} and
        /// new {A} give a count of 1 against 2 and trigger the swap. Exceptions are logged, not
        /// thrown.
        /// </summary>
        private static void UpdateMachines()
		{
			if (!Started)
				return;

			try
			{
                VMS[] vmss = VmsDiscovery.Items;

                List<int> tmpMachineIDs = new List<int>();
                List<string> tmpMachineIPs = new List<string>();
                Dictionary<string, int> tmpIP2ID = new Dictionary<string, int>();

                bool changed = false;
                int machineCount = 0;
                VMSState? lastVmsState = null;
                foreach (VMS vms in vmss)
                {
                    // With filter zero only the local system entry matches; otherwise the item's
                    // group must equal the filter.
                    if ((GroupIDFilter > 0 && vms.GroupID == GroupIDFilter) || (GroupIDFilter == 0 && vms.IsLocalSystemId))
                    {
                        if (vms.IsLocalSystemId)
                        {
                            LocalMachineIP = vms.IPAddress.ToString();
                        }

                        //Calc best knowledge about all machines
                        if (lastVmsState == null)
                        {
                            // The first matching item seeds the fold. Later items only move Ready
                            // to Starting or Unstable, and Starting to Unstable, so Ready,
                            // Starting, Unstable ends as Unstable, and a later Invalid or Stopped
                            // state never replaces the value.
                            lastVmsState = vms.State;
                        }
                        else if (vms.State == VMSState.Unstable && (lastVmsState == VMSState.Starting || lastVmsState == VMSState.Ready))
                        {
                            lastVmsState = VMSState.Unstable;
                        }
                        else if (vms.State == VMSState.Starting && lastVmsState == VMSState.Ready)
                        {
                            lastVmsState = VMSState.Starting;
                        }
                        //else leave current state 

                        if (vms.State != VMSState.Invalid && vms.State != VMSState.Stopped 
                            && (!ConsiderRunningMachinesOnly || (vms.State != VMSState.Unstable)))
                        {
                            // A machine is counted only when it is not Invalid or Stopped and,
                            // with ConsiderRunningMachinesOnly, not Unstable; any ID or IP missing
                            // from the published lists marks a change.
                            machineCount++;
                            if (!MachineIDs.Contains(vms.ID))
                            {
                                changed = true;
                            }
                            tmpMachineIDs.Add(vms.ID);

                            string curIP = vms.IPAddress.ToString();
                            if (!MachineIPs.Contains(curIP))
                            {
                                changed = true;
                            }
                            tmpMachineIPs.Add(curIP);
                            // Indexer assignment keeps the last ID for a repeated IP instead of
                            // throwing.
                            tmpIP2ID[curIP] = vms.ID;
                        }                            
                    }
                    if(GroupIDFilter == 0 && vms.IsLocalSystemId)
                    {
                        //Server or single mode only. Consider from here localparent subtree only
                        break;
                    }
                }

                // Testing mode replaces the discovered lists with one machine, ID 0 on the
                // loopback address, while the folded state from discovery is still used below.
                if (UserStartupOptions.Testing)
                {
                    if (!TestModeLogged)
                    {
                        VLog.Info(SR.ClusterActionManager_Module, SR.E22320, VPopup.Never);
                        TestModeLogged = true;
                    }

                    //single machine testmode
                    int tmpid = 0;
                    string tmpip = "127.0.0.1";
                    tmpMachineIDs = new List<int>(new[] { tmpid });
                    tmpMachineIPs = new List<string>(new[] { tmpip });
                    tmpIP2ID = new Dictionary<string, int>();
                    tmpIP2ID[tmpip] = tmpid;
                    LocalMachineIP = tmpip;
                    machineCount = 1;
                }
                 

                // With no matching item, the previous VMS_State and ClusterAliveState stay.
                // Otherwise a missing expected machine comes first, then states ordered before
                // Ready in the enum, then Unstable, Starting and finally Ready.
                if (lastVmsState != null)
                {
                    VMS_State = (VMSState)lastVmsState;
                    bool missingExpected = false;
                    foreach (int expectedMachine in expectedMachineIDsByRS)
                    {
                        if (!tmpMachineIDs.Contains(expectedMachine))
                        {
                            missingExpected = true;
                            break;
                        }
                    }

                    if (missingExpected)
                    {
                        ClusterAliveState = ClusterState.MachineMissing;
                    }
                    else if (VMS_State < VMSState.Ready)
                    {
                        ClusterAliveState = ClusterState.MachineMissing;
                    }
                    else if (VMS_State == VMSState.Unstable)
                    {
                        ClusterAliveState = ClusterState.RuntimeMissing;
                    }
                    else if (VMS_State == VMSState.Starting)
                    {
                        ClusterAliveState = ClusterState.Startup;
                    }
                    else
                    {
                        ClusterAliveState = ClusterState.Ready;
                    }
                }
                
                // The count is compared with the published IP list, so a machine that drops out
                // with no new one still causes a swap.
                if (changed || machineCount != MachineIPs.Count)
                {
                    //Some machines changed
                    lock (LOCK)
                    {
                        machineIDs = tmpMachineIDs;
                        machineIPs = tmpMachineIPs;
                        ip2id = tmpIP2ID;
                    }
                    Generation++;
                }
			}
			catch (Exception ex)
			{
				VLog.Error(SR.ClusterActionManager_Module, string.Format(SR.E22321, ex.Message), VPopup.Never);
			}
		}

	}
}
