/*
 * Keeps a short-lived set of members reported by scene lifecycle events so they can be monitored
 * during rendering. Each starting or started event stamps the member with MONITOR_CYCLES and adds
 * it to the set. BeforeRender runs once per render while monitoring is on; it counts every member
 * down and drops it at zero, so a member stays active only while events keep renewing it.
 * GetMonitorCounter reports whether a member, resolved through RealMember, is currently in the
 * set.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace Zalrafen.Kernel.Sys
{
    public static class MemberMonitor
    {
        public const int MONITOR_CYCLES = 25;
        static object locker;
        static HashSet<IMonitorMember> activeMembers;
        public static Func<bool> IsUiMonitoringFunc { get; set; }

        public static Boolean? IsMonitoring
        {
            get
            {
                // Null means undetermined: the call is off the main thread or the machine is not
                // yet initialized.
                if (!VRenderer.IsMainThread) return null;
                if (!MachineManager.IsInitialized) return null;
                var rend = MachineManager.LocalInternal.Renderer;
                if (rend == null) return false;
                if (PerfMon.NeedStats && PerfMon.ShowWatches) return true;
                return IsUiMonitoringFunc?.Invoke() ?? false;
            }
        }

        static MemberMonitor()
        {
            locker = new object();
            SceneUserBase.SceneEvent += SceneManager_SceneEvent;
        }

        public static IMonitorMember GetMonitorCounter(IMonitorMember m)
        {
            if (m != null && activeMembers != null)
            {
                m = m.RealMember as IMonitorMember ?? m;
                lock (locker)
                {
                    if (activeMembers?.Contains(m) ?? false)
                        return m;
                }
            }
            return null;
        }

        internal static bool BeforeRender()
        {
            if (IsMonitoring != true)
                return false;

            lock (locker)
            {
                if (activeMembers?.Count > 0)
                {
                    foreach (var m in activeMembers.ToArray())
                    {
                        // A member added with tag 25 and not renewed is removed on the 25th call.
                        if (--m.MonitorTag <= 0)
                            activeMembers.Remove(m);
                    }
                }
            }

            return true;
        }

        static void SceneManager_SceneEvent(SceneEventType eventType, ISceneHandle scene, ISceneUser user, object data, object data2)
        {
            // Only an explicit false clears the set. A null result falls through and still records
            // the member.
            if (IsMonitoring == false)
            {
                // Checked again under the lock because another thread may have cleared the set in
                // the meantime.
                if (activeMembers != null)
                    lock (locker)
                        if (activeMembers != null)
                        {
                            activeMembers.Clear();
                            activeMembers = null;
                        }

                return;
            }

            switch (eventType)
            {
                case SceneEventType.LifecycleStarting:
                case SceneEventType.LifecycleStarted:
                    if (data is IMonitorMember m1)
                    {
                        // Resets the countdown, so repeated events keep the member in the set.
                        m1.MonitorTag = MONITOR_CYCLES;
                        m1.MonitorData = data2;

                        lock (locker)
                        {
                            if (activeMembers == null)
                                activeMembers = new HashSet<IMonitorMember>();

                            activeMembers.Add(m1);
                        }
                    }
                    break;
            }
        }
    }
}
