/*
 * Runs the CLI TCP listener. A background thread accepts connections on the configured port and
 * registers a CliClient for each one, and that client then reads and answers on its own thread.
 * Triggers reported through EventFired are queued, and Purge, driven by a round-trip counter,
 * formats the queue into one message, offers it to every client and empties the queue. Dispose
 * stops the listener after disposing each client, relying on each client to remove itself from the
 * shared list under this object's lock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Web;
using System.Collections;
using System.Globalization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Remoting;

using CIndexing = Zalrafen.Config.MachineConfigFile.CRemoting.CCLI.CIndexing;

using LoadBehavior = Zalrafen.Kernel.Remoting.LoadBehavior;

namespace Zalrafen.Kernel.CModel
{
    public partial class CliServer : System.IDisposable
    {
        ISolbeDoremote remoting;
        TcpListener tcp;
        Thread thread;
        /// <summary>
        /// Connected clients, guarded by lock(this). CliClient.Dispose takes the same lock to
        /// remove itself.
        /// </summary>
        ArrayList clis;
        bool vprMode;
        /// <summary>
        /// The last round-trip value handled by Purge, so events are flushed at most once per
        /// distinct value.
        /// </summary>
        uint lastRoundTrip;
        /// <summary>
        /// Each entry is a two-element array holding the trigger and its event args.
        /// </summary>
        ArrayList eventList;


        /// <summary>
        /// Starts listening on all interfaces before the accept thread runs. VPR mode is read once
        /// here and disables scene commands for every client.
        /// </summary>
        public CliServer(VCommonRemoting remoting)
        {
            this.remoting = remoting;
            this.vprMode = MachineManager.Local.Mode == Remoting4.MachineMode.VPR;

            clis = new ArrayList();
            lock(this)
            {
                eventList = new ArrayList();
            }

            tcp = new TcpListener(IPAddress.Any, MachineManager.Local.MachineConfig.Remoting.CLI.Port);
            tcp.Start();

            thread = new Thread(Listen);
            thread.Start();
        }

        void Listen()
        {
            VLog.Info("CLI", string.Format("listening to Port {0}", MachineManager.Local.MachineConfig.Remoting.CLI.Port));

            while (!this.isDisposed)
            {
                try
                {
                    // Blocks until a connection arrives. tcp.Stop in Dispose makes this throw, and
                    // the isDisposed check keeps that exception out of the log.
                    Socket s = tcp.AcceptSocket();
                    if (s != null)
                    {
                        lock(this)
                        {
                            // The client's constructor starts its reading thread, so it may
                            // already be serving before it is added to clis.
                            CliClient c = new CliClient(this, s);
                            this.clis.Add(c);
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (!this.isDisposed)
                    {
                        VLog.Error("CLI", "Network error", ex, VPopup.Never);
                    }
                }
            }
        }

        public void Purge(uint roundTrip)
        {
            if (this.isDisposed) return;
            // A repeated call with the same round-trip value does nothing.
            if (this.lastRoundTrip == roundTrip)
                return;
            this.lastRoundTrip = roundTrip;

            if (this.eventList != null)
            {
                if (this.eventList.Count > 0)
                {
                    try
                    {
                        this.SendEvents();
                    }
                    catch(System.Exception ex)
                    {
                        VLog.Error("CLI", "Sending CLI Events failed", ex, VPopup.Never);
                    }
                    // The queue is cleared even if sending failed, so those events are dropped
                    // rather than retried.
                    this.eventList.Clear();
                }
            }
        }

        void SendEvents()
        {
            lock(this)
            {
                if (this.clis.Count == 0)
                    return;
                
                var sb = new StringBuilder();

                // The header counts every queued entry. A "LineSep!<path>" line follows only for
                // dataflow triggers whose data item has a legacy external path.
                sb.Append(CliClient.CliParser.Result(201, this.eventList.Count.ToString(CultureInfo.InvariantCulture)));

                foreach(object[] _e in this.eventList)
                {
                    Zalrafen.Remoting4.SceneModel.Trigger trigger = _e[0] as Zalrafen.Remoting4.SceneModel.Trigger;

                    if (trigger != null && trigger.Mode.HasFlag(Zalrafen.Remoting4.SceneModel.Router.Mode.FDataflow))
                    {
                        var dptag = trigger.GetDataItemTag();
                        var path = dptag.LegacyExternalPath;

                        if (path != null)
                            sb.AppendFormat("{1}!<{0}>", System.Web.HttpUtility.HtmlEncode(path), MachineManager.Local.MachineConfig.Remoting.CLI.LineSep);
                    }
                }

                sb.Append(MachineManager.Local.MachineConfig.Remoting.CLI.CmdSep);
                var data = sb.ToString();

                // Each client applies its own events flag, so clients that never enabled events
                // receive nothing.
                foreach(CliClient c in this.clis)
                    c.SendEvents(data);
            }
        }

        public void EventFired(Zalrafen.Remoting4.SceneModel.Trigger trigger, EventArgs e)
        {
            this.eventList.Add(new object[] { trigger, e });
        }


        ~CliServer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        bool isDisposed = false;
        private void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;

                lock(this)
                {
                    // This loop ends only because each client's Dispose removes it from clis. The
                    // nested lock that client takes on this object is reentrant on the same
                    // thread.
                    while(this.clis.Count > 0)
                    {
                        CliClient c = (CliClient)this.clis[0];
                        c.Dispose();
                    }

                    this.tcp.Stop();
                }
            }
        }
    }

}
