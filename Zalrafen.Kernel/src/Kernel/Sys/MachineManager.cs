namespace Zalrafen.Kernel.Sys
{
    using System;
    using System.Drawing;
    using Gfx;
    using Remoting4;
    using System.Windows.Threading;
    using RenderSetup;
    using static AltonaLite;

    /// <summary>
    /// DispatcherObject ties each instance to the dispatcher of the thread that created it.
    /// </summary>
    public abstract class MachineManager : DispatcherObject, IDisposable
    {
        /// <summary>
        /// The one shared local instance. It is null until Initialize runs and again after
        /// Deinitialize, which IsInitialized and Local both reflect.
        /// </summary>
        static MachineManagerInternal __LocalInternal;

        /// <summary>
        /// Initializes a new MachineManager.
        /// For internal use only.
        /// </summary>
        /// <param name="mode">The <see cref="MachineMode"/> this instance should run under.</param>
        protected MachineManager(Zalrafen.Remoting4.MachineMode mode)
        {
            Mode = mode;
        }

        ~MachineManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes the MachineManager. If this is indirectly called by the
        /// <see cref="Deinitialize"/> function, you do not need to call it manually.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already run, so the finalizer's Dispose(false) is skipped.
            GC.SuppressFinalize(this);
        }

        protected bool disposed;

        /// <summary>
        /// Disposes the MachineManager. If this is indirectly called by the
        /// <see cref="Deinitialize"/> function, you do not need to call it manually. 
        /// </summary>
        /// <param name="disposing">Need for VBPattern.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The base only records the flag. Overrides release their own resources and call this.
            disposed = true;
        }

        /// <summary>
        /// Initializes the MachineManager subsystem (Idempotentive).
        /// </summary>
        public static void Initialize(MachineMode mode)
        {
            // Only the first call takes effect, so a later call with a different mode is ignored
            // until Deinitialize has run.
            if (__LocalInternal == null)
            {
                // The field is set before the remoting phases, so Local is already non-null while
                // they run.
                __LocalInternal = new MachineManagerInternal(mode);

                // Phase 1 must finish before phase 2. Both get a null renderer here.
                __LocalInternal.InitializeRemotingPhase1(null);
                __LocalInternal.InitializeRemotingPhase2(null);

                // The Machine runlevel is entered only after both remoting phases have returned.
                Runlevels.EnterRunlevel(Runlevel.Machine);
            }
        }

        /// <summary>
        /// Deinitializes the MachineManager subsystem (Idempotentive).
        /// </summary>
        public static void Deinitialize()
        {
            if (__LocalInternal != null)
            {
                // Teardown runs in reverse order: the runlevel is left while the instance is still
                // alive, then it is disposed.
                Runlevels.LeaveRunlevel(Runlevel.Machine);

                __LocalInternal.Dispose();
                // Clearing the field lets a later Initialize build a fresh instance.
                __LocalInternal = null;
            }
        }

        internal static bool IsRunningAsUnitTest { get; set; }

        public abstract void InitializeRemotingPhase1(VRenderer renderer);
        public abstract void InitializeRemotingPhase2(VRenderer renderer);

        public abstract string[] GetDeviceNames(int? pipe, Config.MachineDeviceType type, out string[] hints);
        public abstract bool HasSwitchableSource(int? pipe, Config.MachineDeviceType type, int ordinal);

        /// <summary>
        /// Returns null before Initialize and after Deinitialize.
        /// </summary>
        public static MachineManager Local { get { return LocalInternal; } }

        /// <summary>
        /// Returns true if the Machine Manager as already been initialized.
        /// </summary>
        public static bool IsInitialized { get { return __LocalInternal != null; } }

        internal static MachineManagerInternal LocalInternal { get { return __LocalInternal; } }

        public abstract Config.ZalrafenConfigFile ZalrafenConfig { get; }
        public abstract Config.MachineConfigFile MachineConfig { get; }

        /// <summary>
        /// Initializes the Chromium embedded system.
        /// </summary>
        public abstract void InitChromium();

        public abstract Gfx.RenderSetupFile RenderSetup1 { get; }
        /// <summary>The render setup mode of the first pipe.</summary>
        public abstract VRenderSetupMode RenderSetupMode { get; }
        /// <summary>The render setup of the first pipe; null without pipes.</summary>
        internal abstract VRenderSetup RenderSetup { get; }
        public abstract VRenderSetupXml RenderSetupXml1 { get; }

        /// <summary>
        /// Returns a resolution object containing the resolution used by the requested pipe number.
        /// </summary>
        public abstract Size GetOutputResolution(int pipe);

        public abstract void RSProgressVisualBegin();
        public abstract void RSProgressVisualIncrease(float progress);
        public abstract void RSProgressVisualEnd();

        public abstract string Name { get; }

        public abstract int ConfiguredID { get; }

        /// <summary>
        /// The ID of the current machine. Use this if you want to support more than one machine mode. 
        /// </summary>
        public abstract int ID { get; }

        public abstract int? IDOverride { get; set; }

        public abstract int GroupID { get; }

        public event EventHandler IDChanged;

        protected void OnIDChanged()
        {
            // Does nothing when there are no subscribers.
            if (IDChanged != null)
                IDChanged(this, EventArgs.Empty);
        }

        public abstract string ConfiguredRS { get; }

        public abstract string RS { get; }

        public abstract float PixelAspectTemp { get; set; }

        public abstract string RSOverride { get; set; }


        public event EventHandler RSChanged;

        public MachineMode Mode { get; private set; }

        protected void OnRSChanged()
        {
            if (RSChanged != null)
                RSChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// Return true if the enditing will used the DirectX style output.
        /// </summary>
        public abstract bool? IsDXOutput { get; }


        /// <summary>
        /// Return the vendor of the GPU which outputs the editing.
        /// </summary>
        public abstract GpuVendorEnum GPUVendor { get; }

        /// <summary>
        /// Returns wether virtual fullscreen should be used
        /// </summary>
        public abstract bool? VirtualFullscreen { get; }

        public abstract Cinema4dManager Cinema4dManager { get; }

        /// <summary>
        /// Is the functionality of the MachineManager limited by preview mode?
        /// </summary>
        public abstract bool Preview { get; }

        public event EventHandler RenderSetupModified;

        /// <summary>
        /// The sender argument is not passed on. Subscribers always receive this manager as sender.
        /// </summary>
        internal virtual void OnRenderSetupModified(object sender)
        {
            if (RenderSetupModified != null)
                RenderSetupModified(this, EventArgs.Empty);
        }


        public static void UpdateStyle()
        {
            Zalrafen.Kernel.IO.DataPoolManager.InitStyle();
            Zalrafen.Kernel.IO.ZalrafenInternalSchemeManager.OEM_UpdateResources();
        }

        public virtual bool CanCreateThumbnails
        {
            get
            {
                // Defaults to false. Subclasses that can create thumbnails override this.
                return false;
            }
        }
        public abstract System.Drawing.Image GetIcon(VResource resource);

        public abstract IOptions Options
        {
            get;
        }
        public abstract object GetRawModule(string moduleName);
    }
}
