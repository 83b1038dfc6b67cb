/*
 * Provides static access to global setup state, remembering the main thread and a synchronisation
 * object created on it, and exposing flags read from VSetup.SETUP. A one-shot presenter timer
 * queries Dongle asynchronously one second after each check. If the result is false or the query
 * throws, HardwareChanged is posted back through the timer's synchronising object.
 */
using System;

namespace Zalrafen.Kernel
{
    public sealed class VSetupP
    {
        private static System.ComponentModel.ISynchronizeInvoke syncInvoke = null;
        public static System.ComponentModel.ISynchronizeInvoke SyncInvoke
        {
            get
            {
                return syncInvoke;
            }
        }


        private static System.Threading.Thread mainThread = null;
        public static System.Threading.Thread MainThread
        {
            get
            {
                return mainThread;
            }
        }

        /// <summary>
        /// Creating the control here binds SyncInvoke to the calling thread. Calls marshalled
        /// through it run only when that thread processes its message loop.
        /// </summary>
        public static void SetMainThread()
        {

            mainThread = System.Threading.Thread.CurrentThread;

            System.Windows.Forms.Control c = new System.Windows.Forms.Control();
            c.CreateControl();
            syncInvoke = c;
        }


        public static VSetupMode SetupMode
        {
            get
            {
                return VSetup.SETUP.SetupMode;
            }
        }
        public static void SetupCheck()
        {
            VSetup.SETUP.HardwareChanged();
        }

        private static System.Timers.Timer presenterTimer = null;


        /// <summary>
        /// The timer is rebuilt only when none exists or the owner changed, and any previous timer
        /// is disposed. Otherwise the existing timer is restarted. With AutoReset off, it fires
        /// once, one second after each call. An owner that is not ISynchronizeInvoke leaves
        /// SynchronizingObject null.
        /// </summary>
        public static void SetupCheckPresenter(System.Windows.Forms.IWin32Window owner)
        {
            if (VSetup.DesignMode)
                return;

            if (presenterTimer == null 
                || presenterTimer.SynchronizingObject != owner as System.ComponentModel.ISynchronizeInvoke)
            {
                if (presenterTimer != null)
                    presenterTimer.Dispose();

                presenterTimer = new System.Timers.Timer(1000.0);
                presenterTimer.AutoReset = false;
                presenterTimer.SynchronizingObject = owner as System.ComponentModel.ISynchronizeInvoke;
                presenterTimer.Elapsed += new System.Timers.ElapsedEventHandler(presenterTimer_Elapsed);
            }

            presenterTimer.Start();
        }

        static void presenterTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // This ignores elapsed events from a timer that was already replaced.
            if (sender != presenterTimer)
                return;

            // The Dongle query runs asynchronously through the delegate. The state array carries
            // the delegate, which is needed for EndInvoke, and the synchronising object used to
            // post the result.
            DongleHandler dh = DongleCall;
            dh.BeginInvoke(DongleCB, new object[] { dh, presenterTimer.SynchronizingObject });
        }

        #region Dongle

        private delegate bool DongleHandler();

        private static bool DongleCall()
        {
            return Dongle;
        }

        private delegate void VoidHandler();

        /// <summary>
        /// An exception from the Dongle query is treated as false, which triggers HardwareChanged
        /// just as a false result does.
        /// </summary>
        private static void DongleCB(IAsyncResult ar)
        {
            object[] os = (object[])ar.AsyncState;
            DongleHandler dh = (DongleHandler)os[0];
            System.ComponentModel.ISynchronizeInvoke wf = (System.ComponentModel.ISynchronizeInvoke)os[1];

            bool b = false;
            try
            {
                b = dh.EndInvoke(ar);
            }
            catch
            {
            }

            if (!b)
            {
                wf.BeginInvoke(new VoidHandler(VSetup.SETUP.HardwareChanged), new object[0]);
            }
        }

        #endregion


        /// <summary>
        /// Returns false when VSetup.SETUP is null, and otherwise returns true if any D bit is set.
        /// </summary>
        public static bool IsD
        {
            get
            {
                if (VSetup.SETUP == null)
                    return false;

                return (VSetup.SETUP.SetupMode & VSetupMode.D) != 0;
            }
        }

        public static bool Dongle
        {
            get
            {
                if (VSetup.SETUP == null)
                    return false;

                return VSetup.SETUP.Dongle;
            }
        }
    }
}
