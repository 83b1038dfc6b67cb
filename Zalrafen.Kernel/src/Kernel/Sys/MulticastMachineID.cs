/*
 * Announces this machine by sending an OSC bundle over UDP multicast at a set interval from a
 * thread started in the constructor. Each bundle carries the local machine's name, group and ID,
 * the design-mode flag, the ports of enabled remoting services, every local IP address and a block
 * of PerfMon performance figures. The thread runs while the watched control exists, or outside
 * design mode also before it is first created. It stops once Dispose has set the disposed flag,
 * and the thread itself releases the UDP writer.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using Zalrafen.OSC;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Periodically announces this machine via OSC multicast
    /// </summary>
    public class MulticastMachineID : IDisposable
    {

        private const string DEFAULT_IP = "225.225.225.1";
        private const int DEFAULT_PORT = 19299;
        private const int DEFAULT_INTERVAL = 1000;

        private Control control;
        private string multicastIP;
        private int port;
        private int interval;
        private Thread thread;
        private UdpWriter udp = null;
        const string OSC_ADDRESS = "/ZALRAFEN/MachineID";

        private bool designMode;
        private bool afterMainformCreation = false;

        private bool disposed;

        #region Constructors

        public MulticastMachineID(Control control, bool designMode)
            : this(control, designMode, DEFAULT_IP, DEFAULT_PORT, DEFAULT_INTERVAL) { }

        public MulticastMachineID(Control control, bool designMode, string multicastIP)
            : this(control, designMode, multicastIP, DEFAULT_PORT, DEFAULT_INTERVAL) { }

        public MulticastMachineID(Control control, bool designMode, string multicastIP, int port)
            : this(control, designMode, multicastIP, port, DEFAULT_INTERVAL) { }

        /// <summary>
        /// Create a new Multicast Machine ID service
        /// </summary>
        public MulticastMachineID(Control control, bool designMode, string multicastIP, int port, int interval)
        {
            this.control = control;
            this.designMode = designMode;
            this.multicastIP = multicastIP;
            this.port = port;
            // Negative intervals are clamped to 0; the wait below still sleeps at least 500 ms per
            // cycle.
            this.interval = (interval < 0) ? 0 : interval;
            this.thread = new Thread(new ThreadStart(Run));
            this.thread.Priority = ThreadPriority.BelowNormal;
            this.thread.Start();
            
        }
        #endregion

        private void Run()
        {
            // In design mode the thread ends at once if the control has not been created yet;
            // outside design mode it also runs before creation.
            while ((control.Created || (designMode == false)) & !disposed)
            {
                // Latches once the control exists, after which destroying the control stops the
                // thread in either mode.
                if (control.Created)
                    afterMainformCreation = true;

                // Waits in 500 ms steps so a stop request is noticed quickly. Example: interval
                // 1000 gives i = 1000, 500, 0, which is three sleeps, so about 1.5 s between
                // bundles.
                for (int i = interval; (i >= 0) & !disposed; i -= 500)
                {

                    if (!afterMainformCreation)
                    {
                        if (!(control.Created || (designMode == false)) | disposed)
                        {
                            // Dispose only sets the flag, so after this break one last bundle is
                            // still sent before the outer loop condition ends the thread.
                            Dispose();
                            break;
                        }
                    }
                    else
                    {
                        if (!control.Created | disposed)
                        {
                            Dispose();
                            break;
                        }   
                    }

                    Thread.Sleep(500);
                }

                try
                {

                    // Created lazily, and again after any send failure drops the writer.
                    if (udp == null) udp = new UdpWriter(multicastIP, port);

                    string[] ipaddresses = GetIpAddresses();

                    // Ten fixed fields, then one per IP address, then 13 performance values.
                    // Example: with 2 addresses the array holds 25 items and the performance block
                    // starts at index 12.
                    object[] args = new object[10 + ipaddresses.Length + 13];
                    args[0] = 2;
                    args[1] = MachineManager.Local.Name;
                    args[2] = MachineManager.Local.GroupID;
                    args[3] = MachineManager.Local.ID;
                    args[4] = designMode;
                    // A disabled remoting service is reported as port 0.
                    args[5] = MachineManager.Local.MachineConfig.Remoting.CLI.Enabled ?
                                MachineManager.Local.MachineConfig.Remoting.CLI.Port : 0;
                    args[6] = MachineManager.Local.MachineConfig.Remoting.NetRemoting.Enabled ?
                                MachineManager.Local.MachineConfig.Remoting.NetRemoting.Port : 0;
                    args[7] = MachineManager.Local.MachineConfig.Remoting.Miranda.Enabled ? // Zalrafen 4
                                MachineManager.Local.MachineConfig.Remoting.Miranda.Port : 0;
                    args[8] = MachineManager.Local.MachineConfig.Remoting.OSC.Enabled ? // Zalrafen 3
                                MachineManager.Local.MachineConfig.Remoting.OSC.Port : 0;
                    // The address count comes before the addresses, so a receiver can locate the
                    // performance block.
                    args[9] = ipaddresses.Length;
                    for (int i = 0; i < ipaddresses.Length; i++)
                    {
                        args[10 + i] = ipaddresses[i];
                    }

                    // performance data
                    int p = 10 + ipaddresses.Length;
                    PerfMon.OscPerfStats pf = PerfMon.oscPerfStats;

                    args[p] = pf.generation;  // used as sequence counter
                    args[p + 1] = pf.availableSysMem;
                    // -> system memory allocated by Zalrafen
                    args[p + 2] = pf.sysMemGPUAllocated;
                    args[p + 3] = pf.sysMemCPUAllocated;
                    // -> video memory available for rendering
                    args[p + 4] = pf.availableGPUMem;
                    // -> video memory limit for textures
                    args[p + 5] = pf.gpuMemSwappable;
                    // -> estimated video memory for resident textures [bytes]
                    args[p + 6] = pf.gpuMemFixed;
                    // -> wanted and available render time...ms
                    args[p + 7] = pf.availableTimePerFrame;
                    args[p + 8] = pf.contentTime;
                    args[p + 9] = pf.hierarchyTime;
                    args[p + 10] = pf.renderTime;
                    args[p + 11] = pf.videoTime;
                    // -> current frame rate of engine
                    args[p + 12] = pf.fps;

                    udp.Send(new OscBundle(0, new OscElement(OSC_ADDRESS, args)));
                }
                catch (ThreadAbortException) { break; }
                catch
                {
                    // Any other failure discards the writer so the next cycle builds a new one.
                    if (udp != null) udp.Dispose();
                    udp = null;
                }
            }
            // Releases the writer when the loop ends, ignoring errors.
            try
            {
                if (udp != null) udp.Dispose();
            }
            catch
            {
            }
        }


        private static string[] GetIpAddresses()
        {
            IPAddress[] ips = IPAdapterUtil.GetAllIPAddresses();
            string[] addresses = new string[ips.Length];
            for (int i = 0; i < ips.Length; i++)
            {
                addresses[i] = ips[i].ToString();
            }
            return addresses;
        }



        /// <summary>
        /// Only sets the flag and does not wait; the thread sees it at its next check, normally
        /// within about 500 ms, and cleans up itself.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
        }
    }
}
