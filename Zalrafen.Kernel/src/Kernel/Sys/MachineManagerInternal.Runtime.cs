/*
 * Runtime half of the machine manager. It binds the render device, reacts to Device and Resource
 * runlevel changes, and tears everything down in a fixed order on Dispose. Each frame, Tick checks
 * the renderer's clock against a hardware timer to catch refresh-rate mismatches, forwards the
 * tick to subscribers and sets an audio sync point. ID and render-setup overrides rebuild the
 * custom render setup, re-initialize the renderer and push info through Remoting4Server. The rest
 * maps pipe indices, reads and decodes camera-tracking data, and hands out clip-engine players.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;

using Zalrafen.Config;
using Zalrafen.Kernel.Gfx;
using Zalrafen.RenderSetup;
using Zalrafen.Kernel.IO;
using Zalrafen.Utilities;
using Zalrafen.Kernel.CModel;
using Zalrafen.Remoting4;
using Zalrafen.Kernel.Engine;
using Zalrafen.License.Flow;

using D3D9 = SlimDX.Direct3D9;
using Comp = Zalrafen.Kernel.Tools;
using System.Drawing;
using Zalrafen.Video;
using Zalrafen.Kernel.DMX;
using Zalrafen.Kernel.CEF;
using Zalrafen.Kernel.Layers;
using Chromium.Remote;

namespace Zalrafen.Kernel.Sys
{
    internal sealed partial class MachineManagerInternal : MachineManager, IRunlevel, IInfo
    {
        /// <summary>
        /// The setter does nothing while altonaLite is null. Assigning a different non-null device
        /// first runs the Resource init hook and then reads the GPU vendor for that device's
        /// adapter. Assigning null only clears the field: no OnExit hook runs here.
        /// </summary>
        public Zalrafen.Kernel.Gfx.VDevice Device
        {
            get { return vDevice; }
            internal set
            {
                // The early return leaves vDevice at its old value. This is why Dispose clears
                // Device before it nulls altonaLite.
                if (altonaLite == null)
                    return;

                // Reassigning the same reference skips the resource refresh and the GPU query, so
                // repeated sets are cheap.
                if (vDevice != value)
                {
                    vDevice = value;

                    // The video buffers and pipes are refreshed before the vendor lookup, so they
                    // already see the new vDevice when the GPU is queried.
                    if (vDevice != null)
                    {
                        ((IRunlevel)this).OnInit(Runlevel.Resource);

                        // The struct starts zeroed and is filled by reference for the adapter
                        // ordinal this device was created on.
                        AltonaLite.GpuConfig gpuConfig = default(AltonaLite.GpuConfig);
                        AltonaLite.GetGpuConfig(vDevice.CreateParams.AdapterOrdinal, ref gpuConfig);

                        gpuVendor = gpuConfig.GpuVendor;

                        VLog.Info(MODULE, string.Format("Rendering on a {0} GPU.", GPUVendor));
                    }
                }
            }
        }

        #region IRunlevel

        /// <summary>
        /// Levels are compared with ==, so a call carrying a combined flag value matches neither
        /// branch. Device level only builds a fresh shaping device. Resource level rebuilds each
        /// video input buffer, tells every pipe the device changed, then republishes per-pipe info.
        /// </summary>
        void IRunlevel.OnInit(Runlevel level)
        {
            if (level == Runlevel.Device)
            {
                shapingDevice = new Zalrafen.Config.Shaping.wDevice();
            }

            if (level == Runlevel.Resource)
            {
                // This step dereferences videoPipe, so it must exist by the time the Resource
                // level is reached. PipeCount is 0 when pipes is null, which skips the pipe loop.
                foreach (Zalrafen.Video.VideoPipe.StreamInfo s in videoPipe.VideoInputStreams)
                {
                    s.UpdateVideoBuffer();
                }

                for (int i = 0; i < PipeCount; i++)
                {
                    pipes[i].NotifyDeviceUpdated();
                }

                Notify_IID_Info();
            }
        }

        /// <summary>
        /// At Resource level both shaping objects only drop their DirectX resources and stay alive
        /// for reuse. At Device level the machine's own shaping device is disposed and nulled, so
        /// the next OnInit(Device) creates a new one. The method returns false on every path.
        /// </summary>
        bool IRunlevel.OnExit(Runlevel level)
        {
            if (level == Runlevel.Resource)
            {
                if (shapingDevice != null)
                    shapingDevice.ResetDX();

                if (customRSF != null && customRSF.Shaping != null)
                    customRSF.Shaping.ResetDX();
            }
            if (level == Runlevel.Device)
            {
                if (shapingDevice != null)
                {
                    shapingDevice.Dispose();
                    shapingDevice = null;
                }
            }

            return false;
        }

        /// <summary>
        /// These are the runlevels this object reacts to, matching the two levels handled in OnInit
        /// and OnExit.
        /// </summary>
        Runlevel IRunlevel.Filter
        {
            get
            {
                return Runlevel.Device | Runlevel.Resource;
            }
        }

        RunlevelPriority IRunlevel.Priority
        {
            get { return RunlevelPriority.Machine; }
        }

        #endregion

        /// <summary>
        /// Sends one notification per pipe, using the pipe index cast to IID: three pipes send IIDs
        /// 0, 1 and 2. Nothing is sent while pipes is null.
        /// </summary>
        void Notify_IID_Info()
        {
            if (pipes != null)
            {
                for (int i = 0; i < pipes.Length; i++)
                    Remoting4Server.Notify_IID_Info((Zalrafen.Remoting4.IID)i);
            }
        }

        /// <summary>
        /// Logs every issue: errors and fatal issues as errors, anything else as a warning, all
        /// with a design-only popup. It returns the first fatal issue seen, or null. Example:
        /// warning, fatal A, fatal B logs warning, error, error and returns A. Null input logs
        /// nothing and returns null.
        /// </summary>
        private Zalrafen.Config.ConfigValidationIssue LogConfigValidationIssues(IEnumerable<Zalrafen.Config.ConfigValidationIssue> issues)
        {
            Zalrafen.Config.ConfigValidationIssue ret = null;

            if (issues != null)
            {
                foreach (var ic in issues)
                {
                    if (ic.IsFatal && ret == null)
                        ret = ic;

                    if (ic.IsError)
                        VLog.Error(MODULE,
                            ic.Message,
                            VPopup.DesignOnly);
                    else if (ic.IsFatal)
                        VLog.Error(MODULE,
                            ic.Message,
                            VPopup.DesignOnly);
                    else
                        VLog.Warning(MODULE,
                            ic.Message,
                            VPopup.DesignOnly);
                }
            }
            return ret;
        }

        /// <summary>
        /// The disposed flag is set before any teardown, even when disposing is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            disposed = true;

            if (disposing)
            {
                if (UserStartupOptions.Testing)
                {
                    // In testing mode the shader coverage report is written into the shaders
                    // folder before any subsystem shuts down.
                    String coverageFile = Path.Combine(IOConstants.SHADERS, "coverage.xml");
                    Zalrafen.Kernel.Engine.EngineApi.ShaderCoverage(coverageFile);
                }

                VCommonRemoting.Dispose();
                Remoting4Server.Dispose();
                machineID?.Dispose();
                V4Import.Shutdown();

                if (rsfWatcher != null)
                    rsfWatcher.Dispose();

                rsfWatcher = null;

                // This must run while altonaLite is still set, because the Device setter returns
                // early once altonaLite is null.
                Device = null;

                if (videoPipe != null)
                    videoPipe.Dispose();
                videoPipe = null;

                if (clipEngine != null)
                {
                    // Unsubscribing before the engine is disposed stops later Tick calls from
                    // reaching a disposed clip engine.
                    OnTick -= clipEngine.Tick;
                    clipEngine.Dispose();
                }
                clipEngine = null;

                if (webCore3 != null)
                {
                    webCore3.Dispose();
                }
                webCore3 = null;

                if (gpioDeviceManager != null)
                {
                    gpioDeviceManager.Dispose();
                }
                gpioDeviceManager = null;

                if (dmxDriver != null)
                {
                    dmxDriver.Dispose();
                }
                dmxDriver = null;

                Comp.PerfMon.Exit();

                // The runlevel drops to Initial before altonaLite is disposed and before this
                // object unregisters from Runlevels.
                Runlevels.SetRunlevel(Runlevel.Initial);

                if (altonaLite != null)
                    altonaLite.Dispose();
                altonaLite = null;

                Runlevels.UnRegister(this);
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Uses the cluster clock's rate when a device, renderer and clock all exist; otherwise it
        /// falls back to the video pipe's global rate. Num and Den each call GetRate separately, so
        /// a rate change between the two reads can pair values from different rates.
        /// </summary>
        public int DisplayRateNum
        {
            get
            {
                if (vDevice == null || vDevice.VRenderer == null || vDevice.VRenderer.ClusterClock == null)
                    return videoPipe.GlobalRate.Num;

                int num, den;
                vDevice.VRenderer.ClusterClock.GetRate(out num, out den);
                return num;
            }
        }

        public int DisplayRateDen
        {
            get
            {
                if (vDevice == null || vDevice.VRenderer == null || vDevice.VRenderer.ClusterClock == null)
                    return videoPipe.GlobalRate.Den;

                int num, den;
                vDevice.VRenderer.ClusterClock.GetRate(out num, out den);
                return den;
            }
        }

        /// <summary>
        /// measuring acts as a three-state flag. Null means waiting to start, true means a window
        /// is open, and false means this run is finished. A finished check does not repeat until
        /// clusterclock returns to 0 or playout mode resets it. The check only runs for DX output.
        /// </summary>
        public void Tick(long clusterclock, bool playOutMode)
        {
            // Wait 500ms until you start measuring to allow things to calm down a bit
            if (IsDXOutput == true)
            {
                if (playOutMode)
                {
                    measuring = null;
                }
                else
                {
                    // A clock restart at 0 clears the state, so the mismatch check runs again
                    // after every restart.
                    if (clusterclock == 0)
                        measuring = null;

                    if (!measuring.HasValue)
                    {
                        // Both the cluster clock value and the hardware timer are captured at the
                        // same tick, so the two elapsed times cover the same span.
                        if (clusterclock > 500)
                        {
                            measureStart = clusterclock;
                            measureStartPC = Zalrafen.Kernel.Animation.PerformanceTimerHard.Now;
                            measuring = true;
                        }
                    }
                    else if (measuring == true)
                    {
                        var dt = clusterclock - measureStart;
                        // The window closes on the first tick more than 300 clock units after the
                        // start. It then runs once and sets measuring to false.
                        if (dt > 300)
                        {
                            measuring = false;
                            
                            var msElapsed = Zalrafen.Kernel.Animation.PerformanceTimerHard.GetElapsed(measureStartPC);

                            int num, den;
                            vDevice.VRenderer.ClusterClock.GetRate(out num, out den);

                            // Example: rate 60/1 with dt 301 gives 301*1/60, about 5.017. If
                            // msElapsed were 5.2, diff is about 0.036, which is more than 1%, so
                            // the warning fires.
                            double msClockSpeed = dt * den / (double)num;

                            double diff = Math.Abs(1.0f - msElapsed / msClockSpeed);
                            if (diff > 0.01)
                            {
                                VLog.Warning(MODULE, 
                                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                        "Refresh rate mismatch! Renderer runs on {0:0.00}Hz but the actual refresh rate of the graphics adapter differs by more than {1:0.00}%. Please adjust the graphics adapter settings or specify a refresh rate override in AV configuration to fix this issue.",
                                        num / (double)den,
                                        diff * 100),
                                    VPopup.Never);
                            }
                        }
                    }
                }
            }

            // Subscribers, including the clip engine, run after the measurement and before the
            // audio sync point.
            if (OnTick != null)
                OnTick(clusterclock);

            // Progressive clocks set a sync point on every tick. Interlaced clocks set one only on
            // ticks where LockedField is 0.
            if (!renderer.ClusterClock.Interlaced || LockedField == 0)
                VideoPipe.AVAPIPublic.AudioSyncPoint();
        }

        /// <summary>
        /// The video pipe lookup takes a ref argument. strm is set to null first so it is defined
        /// even when the lookup fails.
        /// </summary>
        public bool TryFindStream(string key, out VideoPipe.StreamInfo strm)
        {
            strm = null;
            return videoPipe.TryFindStream(key, ref strm);
        }

        public override ZalrafenConfigFile ZalrafenConfig
        {
            get { return vcf; }
        }

        public override MachineConfigFile MachineConfig
        {
            get { return mcf; }
        }

        /// <summary>
        /// Exposes pipe 0's render setup, or null when there are no pipes. RenderSetupXml1 follows
        /// the same rule.
        /// </summary>
        public override Zalrafen.Kernel.Gfx.RenderSetupFile RenderSetup1
        {
            get 
            {
                if (PipeCount <= 0)
                    return null;

                return this[0].RenderSetupFile;
            }
        }

        public override Zalrafen.RenderSetup.VRenderSetupXml RenderSetupXml1
        {
            get
            {
                if (PipeCount <= 0)
                    return null;

                return this[0].RenderSetupXml;
            }
        }

        /// <summary>
        /// Scene users receive a reset with a null device when there is no renderer. IID info is
        /// then republished before the base handler runs.
        /// </summary>
        internal override void OnRenderSetupModified(object sender)
        {
            SceneUserBase.NotifyDeviceReset(renderer, renderer != null ? renderer.Device : null);
                        
            Notify_IID_Info();

            base.OnRenderSetupModified(sender);
        }

        /// <summary>
        /// The || short-circuits, so RenderSetup1 is only read when pipe 0 is not in screenshot
        /// mode.
        /// </summary>
        public override bool CanCreateThumbnails
        {
            get 
            {
                return PipeCount > 0 && (this[0].RenderSetupMode == Gfx.VRenderSetupMode.Screenshot
                    || RenderSetup1.IsAutoSetup);
            }
        }

        /// <summary>
        /// Color index 0 is used when GroupID is not positive; otherwise it is ID % 10 + 1.
        /// Example: ID 23 gives 4, and non-negative IDs give indices 1 to 10. The running flag is
        /// set only when a pipe exists.
        /// </summary>
        public override void RSProgressVisualBegin()
        {
            if (PipeCount > 0)
            {
                int ci = 0;

                if (GroupID > 0)
                    ci = ID % 10 + 1;

                this[0].RenderSetup.ProgressVisualBegin(
                    Color.Black,
                    ProgressColors[ci],
                    MachineConfig.Progress,
                    120);

                rsProgVisRunning = true;
            }
        }

        public override void RSProgressVisualIncrease(float progress)
        {
            // Increase needs an earlier Begin that found at least one pipe. Otherwise it throws,
            // even when there are no pipes to draw on.
            if (!rsProgVisRunning)
                throw new InvalidOperationException("Progress visualization not initialized yet!");

            if (PipeCount > 0)
                this[0].RenderSetup.ProgressVisualIncrease(progress);
        }

        public override void RSProgressVisualEnd()
        {
            if (PipeCount > 0)
            {
                // The running flag is cleared only when a pipe exists. With no pipes, End leaves
                // the flag unchanged.
                rsProgVisRunning = false;
                this[0].RenderSetup.ProgressVisualEnd();
            }
        }

        public override string Name
        {
            get
            {
                return vcf.Name;
            }
        }

        /// <summary>
        /// Startup options win over the config file. With a renderer, the value is cached per
        /// cluster frame: the first read in a frame stores _options.ID, and later reads in that
        /// frame return the cached value even if _options.ID changed in between. Without a
        /// renderer, the value is read live every time.
        /// </summary>
        public override int ConfiguredID
        {
            get
            {
                if (_options != null)
                {
                    if (renderer != null)
                    {
                        if (lastFrameCounter == renderer.ClusterFrameCounter)
                            return cachedConfID;

                        lastFrameCounter = renderer.ClusterFrameCounter;
                        cachedConfID = _options.ID;
                        return cachedConfID;
                    }
                    return _options.ID;
                }
                return vcf.ID;
            }
        }

        /// <summary>
        /// A set override wins and its sign is dropped: an override of -3 gives ID 3. A null
        /// override falls back to ConfiguredID.
        /// </summary>
        public override int ID
        {
            get
            {
                if (IDOverride.HasValue)
                    return Math.Abs(IDOverride.Value);
                else
                    return ConfiguredID;
            }
        }

        /// <summary>
        /// There is no equality check, so setting the same value still re-initializes the renderer
        /// and raises OnIDChanged. The Preview warning fires only when moving from no override, or
        /// a non-positive one, to a positive one while a custom render setup is loaded. A null
        /// value never triggers it, because a lifted &gt; comparison with null is false.
        /// </summary>
        public override int? IDOverride
        {
            get
            {
                return _IDOverride;
            }
            set
            {
                if (_IDOverride == null || _IDOverride <= 0)
                {
                    if (value > 0 && Mode == MachineMode.Preview && customRSF != null)
                    {
                        VLog.Warning(MODULE, "No touch and mouse interaction in Production Preview mode!", VPopup.Never);
                    }
                }

                _IDOverride = value;

                // The render setup mode is updated before the renderer is re-initialized, so
                // Initialize sees the mode that matches the new ID.
                UpdateRenderSetupMode();

                Zalrafen.Kernel.CModel.Remoting4Server.Notify_Zalrafen_Info();

                if (renderer != null)
                {
                    // Message tables are cleared before re-initialization. When Initialize returns
                    // false, scene users are told about a device reset instead.
                    renderer.ClusterClock.ClearMsgTables();

                    // This passes true in the last argument, the position where SetRSOverride
                    // passes !doNotKeepLayoutScene.
                    if (!renderer.Initialize(Gfx.VRenderer.DesignMode, null, renderer.FullScreen, true, false, true))
                    {
                        SceneUserBase.NotifyDeviceReset(renderer, renderer.Device);
                    }
                }


                OnIDChanged();
            }
        }

        public override int GroupID
        {
            get
            {
                return vcf.GroupID;
            }
        }

        /// <summary>
        /// Startup options win over the config file's render setup name. RS then prefers a non-null
        /// override over this value.
        /// </summary>
        public override string ConfiguredRS
        {
            get
            {
                if (_options != null)
                {
                    return _options.RS;
                }

                return vcf.RenderSetup;
            }
        }

        public override string RS
        {
            get
            {
                if (rsOverride == null)
                    return ConfiguredRS;
                return rsOverride;
            }
        }

        /// <summary>
        /// OnRSChanged is raised even when SetRSOverride fails to load and restores the previous
        /// override.
        /// </summary>
        public override string RSOverride
        {
            get
            {
                return rsOverride;
            }
            set
            {
                SetRSOverride(value, false);
                OnRSChanged();
            }
        }

        /// <summary>
        /// Allowed only in testing mode. Unlike the RSOverride setter, it asks for the name to be
        /// loaded as a full path.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        internal void FIT_SetRSOverride(string renderSetupFile)
        {
            if(!UserStartupOptions.Testing)
                throw new InvalidOperationException("Method is only allowed to be called during Testing mode.");

            SetRSOverride(renderSetupFile, false, true);
            OnRSChanged();
        }

        bool IsPlayoutRS(string rsName)
        {
            Int32 width, height;
            return IsPlayoutRS(rsName, out width, out height);
        }

        /// <summary>
        /// Accepts names of the form width*height with both parts positive integers. "1920*1080"
        /// gives true with 1920 and 1080. "1920*" leaves one segment after empty entries are
        /// removed, so it is false. "1*2*3" is false. "a*b" makes int.Parse throw and is caught as
        /// false. On a false return, width and height may already hold parsed values: "0*5" returns
        /// false with height 5. Callers should use them only when the result is true.
        /// </summary>
        bool IsPlayoutRS(string rsName, out Int32 width, out Int32 height)
        {
            width = 0;
            height = 0;

            if (string.IsNullOrWhiteSpace(rsName))
                return false;

            if (!rsName.Contains("*"))
                return false;

            var segments = rsName.Split(new[] { "*" }, StringSplitOptions.RemoveEmptyEntries);
            if (segments == null || segments.Length != 2)
                return false;

            try
            {
                width = int.Parse(segments[0]);
                height = int.Parse(segments[1]);

                if (width <= 0 || height <= 0)
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The new value is stored before loading. On load failure it is restored to preValue, and
        /// customRSF and customRSXML keep their old objects. A playout name builds a single-machine
        /// cluster in memory and skips LoadRenderSetup, which leaves customRSXML null.
        /// </summary>
        private void SetRSOverride(string value, bool doNotKeepLayoutScene = false, bool fullPath = false)
        {            
            string preValue = rsOverride;

            rsOverride = value;
                                    
            RenderSetupFile rsf = null;

            Int32 width, height;
            if (IsPlayoutRS(value, out width, out height))
            {
                rsf = new RenderSetupFile();

                Gfx.VRenderClusterSetup Cluster = new Zalrafen.Kernel.Gfx.VRenderClusterSetup();
                Cluster.Add(Gfx.VRenderMachineSetup.CreateSingleMachineSetup(width, height));
                // The cluster is validated before being attached, so the render setup file only
                // receives a validated cluster.
                Cluster.Validate();

                rsf.Setup = Cluster;
                }

            VRenderSetupXml customRSXMLtemp = null;

            if (rsf == null && !LoadRenderSetup(out rsf, out customRSXMLtemp, fullPath))
                {                    
                rsOverride = preValue;
                return;
            }

            customRSF = rsf;
            customRSXML = customRSXMLtemp;

            Zalrafen.Kernel.CModel.Remoting4Server.Notify_Zalrafen_Info();

            if (renderer != null)
            {
                // doNotKeepLayoutScene is inverted here. The default of false passes true, the
                // same value the IDOverride setter uses.
                if (!renderer.Initialize(Gfx.VRenderer.DesignMode, null, renderer.FullScreen, true, false, !doNotKeepLayoutScene))
                    SceneUserBase.NotifyDeviceReset(renderer, renderer.Device);
            }
        }

        /// <summary>
        /// A changed value reassigns RSOverride to itself. That reruns SetRSOverride and
        /// OnRSChanged with the current override, rebuilding the render setup. Because NaN != NaN
        /// is true, assigning NaN triggers a rebuild on every set.
        /// </summary>
        public override float PixelAspectTemp
        {
            get
            {
                return pixelAspectTemp;
            }
            set
            {
                if (pixelAspectTemp != value)
                {
                    pixelAspectTemp = value;
                    RSOverride = RSOverride;
                }
            }
        }

        /// <summary>
        /// Common remoting is given the renderer together with its URI manager, or null when there
        /// is no renderer. The Remoting4 server is started separately in phase 2.
        /// </summary>
        public override void InitializeRemotingPhase1(Gfx.VRenderer renderer)
        {
            VCommonRemoting.Initialize(renderer);
            VCommonRemoting.UriManager = renderer != null ? renderer.UriManager : null;
            VCommonRemoting2.Initialize(renderer);
        }

        public override void InitializeRemotingPhase2(Gfx.VRenderer renderer)
        {
            Zalrafen.Kernel.CModel.Remoting4Server.Initialize(renderer);
        }

        public override Size GetOutputResolution(int pipe)
        {
            // The field is copied to a local so the bounds check and the indexing use the same
            // array. Out-of-range pipes, or pipes without a video output, return Size.Empty.
            MachinePipe[] pipes = this.pipes;
            if (pipes != null && 0 <= pipe && pipe < pipes.Length)
            {
                VideoPipe.StreamInfo videoOut = pipes[pipe].GetVideoOut();
                if (videoOut != null)
                    return new Size(videoOut.Width, videoOut.Height);
            }

            return Size.Empty;
        }

        public MachineManagerInternal.MachinePipe this[int? pipe]
        {
            get
            {
                // A null pipe means pipe 0; a negative pipe n means pipe -n-1 (as in
                // AbsRootNode.ActivateRenderSetup), so -1 is pipe 0. Out-of-range values throw.
                int n = pipe.GetValueOrDefault();
                // Example: -3 becomes 2, and null becomes 0 through GetValueOrDefault.
                if (n < 0) n = -n - 1;
                if (n < 0 || n >= pipes.Length)
                    throw new IndexOutOfRangeException("invalid pipe");
                return pipes[n];
            }
        }

        public int PipeCount
        {
            get
            {
                if (pipes == null)
                    return 0;

                return pipes.Length;
            }
        }

        /// <summary>
        /// Without a tracking stream, this returns identity matrices, a default lens, a null map
        /// and false. Otherwise the stream packs the lens into a 4x4 matrix. Row i holds the center
        /// and sensor size, j.y and j.z hold K1N2 and K2N4, row k holds D1 to D4, l.x and l.y hold
        /// N1 and N3, and l.w holds a model code. When the stream returns false, lens stays default
        /// while the matrices and map keep what the stream wrote.
        /// </summary>
        public bool GetTrackingData(out Zalrafen.Kernel.Engine.Matrix44 ws2cs, out Zalrafen.Kernel.Engine.Matrix44 cs2ss, out Zalrafen.Kernel.Layers.CameraInfo.Distortion lens, out float[] dmap, int eye)
        {
            if (videoPipe.TrackingStream == null)
            {
                ws2cs = Zalrafen.Kernel.Engine.Matrix44.Identity;
                cs2ss = Zalrafen.Kernel.Engine.Matrix44.Identity;
                lens = new Zalrafen.Kernel.Layers.CameraInfo.Distortion();
                dmap = null;
                return false;
            }

            Zalrafen.Kernel.Engine.Matrix44 info;
            var ret = videoPipe.TrackingStream.GetTrackingData(out ws2cs, out cs2ss, out info, out dmap, eye);

            lens = new Zalrafen.Kernel.Layers.CameraInfo.Distortion();
            if (ret)
            {
                lens.CenterX = info.i.x;
                lens.CenterY = info.i.y;
                lens.SensorSizeX = info.i.z;
                lens.SensorSizeY = info.i.w;
                lens.K1N2 = info.j.y;
                lens.K2N4 = info.j.z;
                lens.D1 = info.k.x;
                lens.D2 = info.k.y;
                lens.D3 = info.k.z;
                lens.D4 = info.k.w;
                lens.N1 = info.l.x;
                lens.N3 = info.l.y;

                // Model codes 1 to 4 map to K2, N4D4Inverted, N4D4Straight and Mosys170 in that
                // order. Any other value, including 0, turns distortion off.
                if (info.l.w == 1.0f)
                    lens.Model = Zalrafen.Kernel.Layers.CameraInfo.DistortionModel.K2;
                else if (info.l.w == 2.0f)
                    lens.Model = Zalrafen.Kernel.Layers.CameraInfo.DistortionModel.N4D4Inverted;
                else if (info.l.w == 3.0f)
                    lens.Model = Zalrafen.Kernel.Layers.CameraInfo.DistortionModel.N4D4Straight;
                else if (info.l.w == 4.0f)
                    lens.Model = Zalrafen.Kernel.Layers.CameraInfo.DistortionModel.Mosys170;
                else
                    lens.Model = Zalrafen.Kernel.Layers.CameraInfo.DistortionModel.Off;
            }
            return ret;
        }

        public bool IsTracking
        {
            get
            {
                return videoPipe.TrackingStream != null;
            }
        }

        /// <summary>
        /// Unknown is returned unless a tracking stream exists. For a vendor not listed in the
        /// switch, Unknown is still returned, but isTracking and isHmd are filled from the stream.
        /// For OpenVR, the native vendor value is cast directly to the enum.
        /// </summary>
        public VideoPipe.TrackingVendorEnum GetTrackingVendor(out bool isTracking, out bool isHmd)
        {
            VideoPipe.TrackingVendorEnum ret = Zalrafen.Video.VideoPipe.TrackingVendorEnum.Unknown;
            isTracking = false;
            isHmd = false;

            if (videoPipe.TrackingStream != null)
            {
                isTracking = videoPipe.TrackingStream.IsTracking;
                isHmd = videoPipe.TrackingStream.IsHmd;

                switch (videoPipe.TrackingStream.Master.Vendor)
                {
                    case VideoPipe.VendorIdEnum.OPENVR:
                        ret = (VideoPipe.TrackingVendorEnum)VideoPipe.AVAPIPublic.OpenVrGetTrackingVendor();
                        break;
                    case VideoPipe.VendorIdEnum.MOTALK:
                        ret = Video.VideoPipe.TrackingVendorEnum.MoTalk;
                        break;
                    case VideoPipe.VendorIdEnum.MOCORE:
                        ret = Video.VideoPipe.TrackingVendorEnum.MoCoRe;
                        break;
                    case VideoPipe.VendorIdEnum.MOSYS:
                        ret = Video.VideoPipe.TrackingVendorEnum.Mosys;
                        break;
                    case VideoPipe.VendorIdEnum.ARTOOLKIT:
                        ret = Video.VideoPipe.TrackingVendorEnum.ARToolkit;
                        break;
                }
            }

            return ret;
        }

        [System.ComponentModel.Localizable(false)]
        public void LogTracking()
        {
            if (!IsTracking)
            {
                Comp.PerfMon.PrintSystem("Tracking not configured\n\f");
                return;
            }

            Zalrafen.Kernel.Engine.Matrix44 ws2cs, cs2ss;
            Zalrafen.Kernel.Layers.CameraInfo.Distortion lens;

            float[] map;
            if (!GetTrackingData(out ws2cs, out cs2ss, out lens, out map, 0))
            {
                Comp.PerfMon.PrintSystem("Tracking has no data\n\f");
                return;
            }

            string df1 = "  [!Distortion Off]\n";
            string df2 = "\n";
            string df3 = "\n";
            string df4 = "\n\f";

            if (lens.Model == CameraInfo.DistortionModel.K2)
            {
                // Composite format indexes choose which argument is printed, so unused arguments
                // are ignored. Here {1,10:E3} prints K1N2 right-aligned in 10 characters in
                // scientific notation with 3 decimals.
                df1 = string.Format("  [!K1] {1,10:E3}\n",
                    lens.CenterX, lens.K1N2, lens.K2N4);
                df2 = string.Format("  [!K2] {2,10:E3}\n",
                    lens.CenterX, lens.K1N2, lens.K2N4);
                df3 = string.Format("  cx {0,7:F4}\n",
                    lens.CenterX, lens.K1N2, lens.K2N4);
                df4 = string.Format("  cy {0,7:F4}\n\f",
                    lens.CenterY, lens.K1N2, lens.K2N4);
            }
            else if (lens.Model == CameraInfo.DistortionModel.N4D4Inverted)
            {
                df1 = string.Format("  [!Rational]    N1 {1,10:E3}  D1 {2,10:E3}\n",
                    lens.N1, lens.N1, lens.D1);
                df2 = string.Format("  [!Inverted]    N2 {1,10:E3}  D2 {2,10:E3}\n",
                    lens.K1N2, lens.K1N2, lens.D2);
                df3 = string.Format("  cx {2,7:F4}  N2 {0,10:E3}  D3 {1,10:E3}\n",
                    lens.N3, lens.D3, lens.CenterX);
                df4 = string.Format("  cy {2,7:F4}  N3 {0,10:E3}  D4 {1,10:E3}\n\f",
                    lens.K2N4, lens.D4, lens.CenterY);
            }
            else if (lens.Model == CameraInfo.DistortionModel.N4D4Straight)
            {
                df1 = string.Format("  [!Rational]    N1 {1,10:E3}  D1 {2,10:E3}\n",
                    lens.N1, lens.N1, lens.D1);
                df2 = string.Format("  [!Polynomial]  N2 {1,10:E3}  D2 {2,10:E3}\n",
                    lens.K1N2, lens.K1N2, lens.D2);
                df3 = string.Format("  cx {2,7:F4}  N2 {0,10:E3}  D3 {1,10:E3}\n",
                    lens.N3, lens.D3, lens.CenterX);
                df4 = string.Format("  cy {2,7:F4}  N3 {0,10:E3}  D4 {1,10:E3}\n\f",
                    lens.K2N4, lens.D4, lens.CenterY);
            }
            else if (lens.Model == CameraInfo.DistortionModel.Mosys170)
            {
                df1 = string.Format("  [!K1] {1,10:E3}\n",
                    lens.CenterX, lens.K1N2, lens.K2N4);
                df2 = string.Format("  [!K2] {2,10:E3}\n",
                    lens.CenterX, lens.K1N2, lens.K2N4);
                df3 = string.Format("  center {0,7:F4} {1,7:F4}\n",
                    lens.CenterX, lens.CenterY);
                df4 = string.Format("  FxDistorted {0,7:F4}\n\f",
                    lens.N1, lens.K1N2, lens.K2N4);
            }
            else if (map != null && map.Length >= 2)
            {
                // The first two map values are printed as integer point counts, so a map starting
                // 16, 9 prints "16 x 9 points".
                df1 = string.Format("  [!distortion map]\n");
                df2 = string.Format("  {0} x {1} points\n", (int)map[0], (int)map[1]);
            }

            string s1 = string.Format("[!Tracking] {0,7:F4}{1,7:F4}{2,7:F4}{3,7:F4}  [!proj] {4,7:F4}{5,7:F4}{6,7:F4}{7,7:F4}",
                ws2cs.i.x, ws2cs.i.y, ws2cs.i.z, ws2cs.i.w, cs2ss.i.x, cs2ss.i.y, cs2ss.i.z, cs2ss.i.w);
            string s2 = string.Format("         {0,7:F4}{1,7:F4}{2,7:F4}{3,7:F4}       {4,7:F4}{5,7:F4}{6,7:F4}{7,7:F4}",
                ws2cs.j.x, ws2cs.j.y, ws2cs.j.z, ws2cs.j.w, cs2ss.j.x, cs2ss.j.y, cs2ss.j.z, cs2ss.j.w);
            string s3 = string.Format("         {0,7:F4}{1,7:F4}{2,7:F4}{3,7:F4}       {4,7:F4}{5,7:F4}{6,7:F4}{7,7:F4}",
                ws2cs.k.x, ws2cs.k.y, ws2cs.k.z, ws2cs.k.w, cs2ss.k.x, cs2ss.k.y, cs2ss.k.z, cs2ss.k.w);
            // The last matrix row uses F2 for the first three columns and F4 for the fourth, with
            // single spaces keeping the columns aligned with the F4 rows above.
            string s4 = string.Format("          {0,6:F2} {1,6:F2} {2,6:F2}{3,7:F4}        {4,6:F2} {5,6:F2} {6,6:F2}{7,7:F4}",
                ws2cs.l.x, ws2cs.l.y, ws2cs.l.z, ws2cs.l.w, cs2ss.l.x, cs2ss.l.y, cs2ss.l.z, cs2ss.l.w);

            Comp.PerfMon.PrintSystem(s1 + df1);
            Comp.PerfMon.PrintSystem(s2 + df2);
            Comp.PerfMon.PrintSystem(s3 + df3);
            Comp.PerfMon.PrintSystem(s4 + df4);
        }


        /// <summary>
        /// Players are only available while a clip engine exists. Creation returns null otherwise,
        /// and deletion is silently skipped.
        /// </summary>
        public Zalrafen.Video.IVideoPlayer CreateVideoPlayer(Guid id)
        {
            return clipEngine == null ? null : clipEngine.NewVideoPlayer(id);
        }

        public void DeleteVideoPlayer(Zalrafen.Video.IVideoPlayer player)
        {
            if (clipEngine != null)
                clipEngine.DeleteVideoPlayer(player);
        }
        public Zalrafen.Video.IAudioPlayer CreateAudioPlayer(Guid id)
        {
            return clipEngine == null ? null : clipEngine.NewAudioPlayer(id);
        }

        public void DeleteAudioPlayer(Zalrafen.Video.IAudioPlayer player)
        {
            if (clipEngine != null)
                clipEngine.DeleteAudioPlayer(player);
        }

        /// <summary>
        /// Pads the list to exactly 8 entries when the pipe reports fewer. Every null slot,
        /// including nulls among the original entries, becomes "&lt;type&gt; #i" with the hint "No
        /// device mapped". Example: 3 names give slots 3 to 7 filled this way. A list of 8 or more
        /// is returned unchanged, nulls included.
        /// </summary>
        public override string[] GetDeviceNames(int? pipe, MachineDeviceType type, out string[] hints)
        {
            var r = this[pipe].GetDeviceNames(type, out hints);
            if (r.Length < 8)
            {
                Array.Resize<string>(ref r, 8);
                Array.Resize<string>(ref hints, 8);
                for (var i = 0; i < r.Length; i++)
                {
                    if (r[i] == null)
                    {
                        r[i] = string.Format("{0} #{1}", type, i);
                        hints[i] = ("No device mapped");
                    }
                }
            }
            return r;
        }

        public override bool HasSwitchableSource(int? pipe, MachineDeviceType type, int ordinal)
        {
            return this[pipe].HasSwitchableSource(type, ordinal);
        }

        public Guid[] GetGamepads()
        {
            // Returns the GUID of each gamepad known to the hardware layer, in that layer's order.
            return hw.Gamepads.Select(gp => gp.Guid).ToArray();
        }

        /// <summary>
        /// Starts from RGB_888_P and keeps the greatest RgbFormat found among the pipes' video
        /// outputs. This relies on the enum's numeric order ranking the formats. Pipes without a
        /// video output are skipped, and the winner is converted to its Direct3D pixel format.
        /// </summary>
        public Zalrafen.Kernel.Engine.PixelFormat HighestRgbFormat
        {
            get
            {
                VideoPipe.RgbBufferFormat hrgb = VideoPipe.RgbBufferFormat.RGB_888_P;
                for (int i = 0; i < pipes.Length; i++)
                {
                    VideoPipe.StreamInfo vout = pipes[i].GetVideoOut();
                    if (vout != null && vout.RgbFormat > hrgb)
                        hrgb = vout.RgbFormat;
                }

                return VideoPipe.StreamInfo.RgbFormatToD3DFormat(hrgb);
            }
        }
    }
}
