using System;
using System.Linq;
using System.Drawing;
using System.Globalization;

using Zalrafen;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Engine;
using INPUT = Zalrafen.Kernel.Input;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Internal Only MachineManager Code
    /// </summary>
    internal sealed partial class MachineManagerInternal : MachineManager, IRunlevel, License.Flow.IInfo
    {
        /// <summary>
        /// Machine instance local information (currently output only)
        /// </summary>
        /// <remarks>This class is used on server machines per pipe and on render machines for the used pipe</remarks>
        internal partial class MachinePipe
        {
            /// <summary>
            /// Returns a list of Device Names filtered by Type
            /// </summary>
            /// <param name="type"></param>
            internal string[] GetDeviceNames(Config.MachineDeviceType type, out string[] hints)
            {
                hints = null;
                switch (type)
                {
                    case Config.MachineDeviceType.VideoOut: return new[] { outputStream.KeyCode };
                    case Config.MachineDeviceType.VideoIn: return mm.videoPipe.GetVideoInputs(index).Select(p => p.KeyCode).ToArray();

                    case Config.MachineDeviceType.Gamepad:
                        int ng = mm.hw.Gamepads != null ? mm.hw.Gamepads.Length : 0;
                        // One entry per hardware slot: each slot is mapped to a device ordinal,
                        // and an out-of-range mapping becomes a null name. The arrays stay aligned
                        // with the slot numbers.
                        return Enumerable.Range(0, ng) // Mapped index for all configured controller slots
                                         .Select(i => mm.videoPipe.GetMappedOrdinal(type, this.index, i))
                                         .Select(i => (i >= 0 && i < ng) ? INPUT.HIDInputDevice.GamepadNames[i] : null)
                                         .ToArray();

                    case Config.MachineDeviceType.Midi:
                        int nm = mm.hw.MidiInputs != null ? mm.hw.MidiInputs.Length : 0;
                        return Enumerable.Range(0, nm) // Mapped index for all configured controller slots
                                         .Select(i => mm.videoPipe.GetMappedOrdinal(type, this.index, i))
                                         .Select(i => (i >= 0 && i < nm) ? mm.hw.MidiInputs[i].Name : null)
                                         .ToArray();

                    case Config.MachineDeviceType.MidiOut:
                        int nmo = mm.hw.MidiOutputs != null ? mm.hw.MidiOutputs.Length : 0;
                        return Enumerable.Range(0, nmo) // Mapped index for all configured controller slots
                                         .Select(i => mm.videoPipe.GetMappedOrdinal(type, this.index, i))
                                         .Select(i => (i >= 0 && i < nmo) ? mm.hw.MidiOutputs[i].Name : null)
                                         .ToArray();

                    case Config.MachineDeviceType.SerialPort:
                        int ns = mm.hw.SerialCOMs != null ? mm.hw.SerialCOMs.Length : 0;
                        return Enumerable.Range(0, ns) // Mapped index for all configured controller slots
                                         .Select(i => mm.videoPipe.GetMappedOrdinal(type, this.index, i))
                                         .Select(i => (i >= 0 && i < ns) ? mm.hw.SerialCOMs[i].Name : null)
                                         .ToArray();

                    case Config.MachineDeviceType.AudioOut:
                        // The hints hold readable names in the same order as the returned ordinal
                        // strings; a negative ordinal reads "not connected". Both lists call
                        // GetAudioNames, so the two calls must agree in order and count.
                        hints = mm.videoPipe.GetAudioNames(index, false).Select(p => p >= 0 ? mm.videoPipe.GetZalrafenAudioName(p, false) : "not connected").ToArray();
                        return mm.videoPipe.GetAudioNames(index, false).Select(p => p.ToString()).ToArray();

                    case Config.MachineDeviceType.AudioIn:
                        hints = mm.videoPipe.GetAudioNames(index, true ).Select(p => p >= 0 ? mm.videoPipe.GetZalrafenAudioName(p, true) : "not connected").ToArray();
                        return mm.videoPipe.GetAudioNames(index, true ).Select(p => p.ToString()).ToArray();

                    case Config.MachineDeviceType.AudioOutBoard: return mm.videoPipe.GetAudioOutputBoards(index).Select(p => p.KeyCode).ToArray();
                    case Config.MachineDeviceType.AudioDelayGroup: // Crosspoint (Audio Delay, maybe Dante)
                        int n = mm.videoPipe.AudioDelayGroups.Count;
                        return Enumerable.Range(0, n) // Mapped index for crosspoints
                                         .Select(i => mm.videoPipe.GetMappedOrdinal(type, this.index, i))
                                         .Select(i => (i >= 0 && i < n) ? mm.videoPipe.AudioDelayGroups[i].Name : null)
                                         .ToArray();
                }
                // Device types not handled above yield an empty array and leave hints null.
                return new string[0];
            }

            internal bool HasSwitchableSource(Config.MachineDeviceType type, int ordinal)
            {
                if (type == Config.MachineDeviceType.VideoIn)
                {
                    var inputs = mm.videoPipe.GetVideoInputs(index).ToArray();
                    // An ordinal outside the input list, or any type other than VideoIn, is
                    // reported as not switchable.
                    if (ordinal >= 0 && ordinal < inputs.Length)
                        return inputs[ordinal].IsNdi;
                }
                return false;
            }

            #region Ordinal <-> Index Mapping
            /// <summary>
            /// Returns a specific gamepad index from mapping
            /// </summary>
            /// <param name="index">Specific context mapped device ordinal</param>
            public int GetGamepad(int index) { return mm.videoPipe.GetMappedOrdinal(Config.MachineDeviceType.Gamepad, this.index, index); }

            /// <summary>
            /// Returns a specific MIDI input index from mapping
            /// </summary>
            /// <param name="index">Specific context mapped device ordinal</param>
            public int GetMidiIn(int index) { return mm.videoPipe.GetMappedOrdinal(Config.MachineDeviceType.Midi, this.index, index); }

            /// <summary>
            /// Returns a specific MIDI output index from mapping
            /// </summary>
            /// <param name="index">Specific context mapped device ordinal</param>
            public int GetMidiOut(int index) { return mm.videoPipe.GetMappedOrdinal(Config.MachineDeviceType.MidiOut, this.index, index); }

            /// <summary>
            /// Returns a specific Serial Com index from mapping
            /// </summary>
            /// <param name="index">Specific context mapped device ordinal</param>
            public string GetSerialCom(int index)
            {
                index = mm.videoPipe.GetMappedOrdinal(Config.MachineDeviceType.SerialPort, this.index, index);
                // Returns null when the mapping is negative, no ports exist, or the index is past
                // the end.
                if (index < 0 || mm.hw.SerialCOMs == null || index >= mm.hw.SerialCOMs.Length) return null;
                return mm.hw.SerialCOMs[index].Name;
            }

            public Video.VideoPipe.AudioDelayGroup GetCrosspointGroup(int index)
            {
                index = mm.videoPipe.GetMappedOrdinal(Config.MachineDeviceType.AudioDelayGroup, this.index, index);
                if (index < 0 || mm.videoPipe.AudioDelayGroups == null || index >= mm.videoPipe.AudioDelayGroups.Count) return null;
                return mm.videoPipe.AudioDelayGroups[index];
            }

            /// <summary>
            /// Returns a audio board/digital audio device GUID from a specified context mapped device ordinal
            /// </summary>
            /// <param name="index">Specific context mapped device ordinal</param>
            /// <returns></returns>
            public Guid GetAudioBoard(int index)
            {
                index = mm.videoPipe.GetMappedOrdinal(Config.MachineDeviceType.AudioOutBoard, this.index, index);
                if (index >= 0 && index < (mm.videoPipe.AudioOutputStreams.Count - 1))
                {
                    // AudioOutputStreams slot 0 is skipped, so mapped ordinal k reads slot k+1 and
                    // the upper bound is Count - 1. With 4 streams, ordinals 0..2 are valid and
                    // read slots 1..3; any other ordinal returns Guid.Empty.
                    var info = mm.videoPipe.AudioOutputStreams[index + 1]; // Sic! +1 to skip first dummy output for reserved digital output
                    if (info != null) return info.Guid;
                }
                return Guid.Empty;
            }

            /// <summary>
            /// Returns a specific audio output index from mapping
            /// </summary>
            /// <param name="index">Specific context mapped device ordinal</param>
            public int GetAudioOut(int index) { return mm.videoPipe.GetMappedOrdinal(Config.MachineDeviceType.AudioOut, this.index, index); }

            /// <summary>
            /// Returns a specific audio input port from mapping
            /// </summary>
            /// <param name="index">Specific context mapped device ordinal</param>
            public int GetAudioIn(int index) { return mm.videoPipe.GetMappedOrdinal(Config.MachineDeviceType.AudioIn, this.index, index); }

            /// <summary>
            /// Returns a specific video input stream from mapping
            /// </summary>
            /// <param name="index">Context mapped device ordinal inside a video pipe</param>
            public Video.VideoPipe.StreamInfo GetVideoIn(int index)
            {
                index = mm.videoPipe.GetMappedOrdinal(Config.MachineDeviceType.VideoIn, this.index, index);
                if (index < 0 || index >= mm.videoPipe.VideoInputStreams.Count) return null;
                return mm.videoPipe.VideoInputStreams[index];
            }

            /// <summary>
            /// Returns a specific vio video input stream from given port
            /// </summary>
            /// <param name="index">Context mapped device ordinal inside a video pipe</param>
            public Video.VideoPipe.StreamInfo GetVioPort(int index)
            {
                foreach (var s in mm.videoPipe.VideoInputStreams)
                {
                    // Matches on the first port of each ViO3G stream. A stream with no ports would
                    // make First() throw.
                    if (s.Master.Vendor == Video.VideoPipe.VendorIdEnum.ViO3G && s.Ports.First().Port == index)
                        return s;
                }
                return null;
            }

            /// <summary>
            /// Returns a video output stream from mapping
            /// </summary>
            public Video.VideoPipe.StreamInfo GetVideoOut()
            {
                return outputStream;
            }

            /// <summary>
            /// Returns the current framerate multiplier
            /// </summary>
            public int GetFrameRateMultiplier() {
                return mm.videoPipe.FrameRateMultiplier;
            }
            #endregion

            #region Render Setups

            public VRenderSetup RenderSetup { get; private set; }

            public RenderSetupFile RenderSetupFile { get; private set; }

            public Zalrafen.RenderSetup.VRenderSetupXml RenderSetupXml { get; private set; }

            public VRenderSetupMode RenderSetupMode { get; set; }

            public VRenderSetupTechnique RenderSetupTechnique { get; private set; }

            public VRenderTouchSetup TouchSetup { get; private set; }

            /// <summary>
            /// Initializes the render setup from a render setup file string
            /// </summary>
            /// <param name="rsParams">Render Setup Data parameters</param>
            public void InitializeRenderSetup(DevCreateParams.RenderSetupParams rsParams)
            {
                // A null rsParams resets the setup: file, XML and blit targets are cleared and
                // aspect correction goes back to 1. Listeners are still notified.
                if (rsParams == null)
                {
                    RenderSetupFile = null;
                    RenderSetupXml = null;

                    // RenderSetup is dereferenced here even on the reset path, so it must already
                    // exist.
                    RenderSetup.BlitInfoVP = null;
                    RenderSetup.BlitInfoDX = null;
                    aspectCorrection = 1;
                    mm.OnRenderSetupModified(this);
                    return;
                }

                #region Set in/out textures for the device product

                if (rsParams.BlitInfoVP != null)
                {
                    var o = this.GetVideoOut();

                    // The input surface for rendering (equals to video out device 1)
                    // This is also used as output surface from pipelines
                    rsParams.BlitInfoVP.Texture = new VTexture(o.OutputSurface); // Sic! 'OutputSurface is input surface for Output Pipeline'
                    // The handle belongs to the output stream's surface, so disposing this wrapper
                    // must not destroy it.
                    rsParams.BlitInfoVP.Texture.DontDestoryTextureHandle = true;

                    if (o.OutputSurface2.IsValid)
                    {
                        var ot2 = new VTexture(o.OutputSurface2);
                        ot2.DontDestoryTextureHandle = true;

                        rsParams.BlitInfoVP.MultiTexture = new VTexture[2];
                        // Slot 0 shares the primary texture instance; slot 1 is the second output
                        // surface, which is only used when it is valid.
                        rsParams.BlitInfoVP.MultiTexture[0] = rsParams.BlitInfoVP.Texture;
                        rsParams.BlitInfoVP.MultiTexture[1] = ot2;
                    }
                }

                // The DirectX blit target is the device's root back buffer.
                if (rsParams.BlitInfoDX != null) rsParams.BlitInfoDX.Texture = mm.Device.GetRootBackBuffer();

                #endregion

                this.RenderSetupFile = rsParams.RenderSetupFile;
                this.RenderSetupXml = rsParams.RenderSetupXml;
                this.RenderSetup.BlitInfoVP = rsParams.BlitInfoVP; // Set device info
                this.RenderSetup.BlitInfoDX = rsParams.BlitInfoDX;

                // Copy aspect from machine for each render setup (scaling of render result on output in device pipeline)
                aspectCorrection = (float)rsParams.AspectCorrection;

                // Copy touch setup from global properties to machine
                this.TouchSetup = rsParams.TouchSetup;

                #region Select setup depending on render setup mode

                var renderSetupMode = this.RenderSetupMode;
                // RenderSetupFile is dereferenced without a null check, so a non-null rsParams
                // must carry a file.
                IRenderSetup renderSetup = this.RenderSetupFile.Setup;
                var clusterSetup = renderSetup as VRenderClusterSetup;
                bool multimachine = clusterSetup != null && clusterSetup.IsMultiMachineSetup;

                // Select render setup for current machine!
                VRenderMachineSetup machineSetup = default(VRenderMachineSetup);
                // Per-machine selection happens only for cluster setups with a positive local
                // machine ID. Otherwise the whole setup is used as it is.
                if ((clusterSetup != null) && (MachineManager.Local.ID > 0))
                {
                    // Machine ID configured by available render setups?
                    if (clusterSetup.TryGetValue(MachineManager.Local.ID, out machineSetup))
                        renderSetup = machineSetup;
                    else
                    {
                        // "FallBack" for Designer: Switch to Cluster Preview mode
                        if (VRenderer.DesignMode)
                        {
                            // Only the local renderSetupMode changes here. The property is updated
                            // only when the setup is not an AutoSetup.
                            renderSetupMode = VRenderSetupMode.ClusterPreview;

                            // Display log message for AutoSetups only ("Sabotage" default display for main users of Zalrafen Designer - see 16849)
                            if (!this.RenderSetupFile.IsAutoSetup)
                            {
                                VLog.Warning("Render Setup",
                                            string.Format("RenderSetup for specified Machine ID [{0}] not found. Switching back to Cluster Preview mode.", MachineManager.Local.ID),
                                            VPopup.Never);
                                this.RenderSetupMode = renderSetupMode;
                            }
                        }

                        // if AutoSetup (Placeholder for all algorhythmically-detected render setups goes here)
                        else if (this.RenderSetupFile.IsAutoSetup)
                        {
                            // Default [0] from auto-detected Render Setups
                            if (clusterSetup.TryGetValue(0, out machineSetup))
                                renderSetup = machineSetup;
                        }

                        // Not found - Cluster Preview
                        else
                        {
                            // The mode switch is stored on the property too, so the later viewport
                            // queries also see ClusterPreview.
                            renderSetupMode = VRenderSetupMode.ClusterPreview;
                            this.RenderSetupMode = renderSetupMode;
                            VLog.Warning(SR.Renderer_Module, string.Format(SR.E20079 /*"No render setup specified for Machine (ID {0})."*/, MachineManager.Local.ID), VPopup.Never);
                        }
                    }
                }

                #endregion

                #region Touch Setup

                // full < self-contained - Left/Top [Design Resolution]
                if (TouchSetup != null && renderSetup != null)
                {
                    // Calculate design resolution from production (DPI!) resolution
                    TouchSetup.Init(clusterSetup, renderSetup, renderSetupMode);

                    // Message about best fit mode (not full cluster touch area)
                    if (!TouchSetup.IsFullClusterTouchable)
                    {
                        // Calculate layout for table
                        System.Drawing.RectangleF trcr = TouchSetup.TouchRectangleClusterRelative;
                        System.Drawing.Rectangle tr = TouchSetup.TouchRectangle;

                        // The literal "\\n" puts a backslash-n sequence into the text, not a line
                        // break. InvariantCulture keeps the number formatting the same on every
                        // locale.
                        var message = string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3} ({4}, {5}, {6}, {7})\\n",
                                                    tr.Left, tr.Top, tr.Width, tr.Height, trcr.Left, trcr.Top, trcr.Width, trcr.Height);

                        VLog.Info(SR.InputSubsystem_Module, string.Format(SR.E20605 /*"Touch output coordinates are calculated differently due to your render setup:\r{0}You should use an optimal render setup."*/, message));
                    }
                }

                #endregion

                #region Generate needed render setup passes from config

                // Passes are built from the selected per-machine setup, while the full file setup,
                // shaping and touch data are passed along with it.
                if (renderSetup != null) RenderSetup.SetPassesFromConfig(renderSetup, renderSetupMode, RenderSetupFile.Setup, RenderSetupFile.IsAutoSetup,
                                                                         multimachine, RenderSetupFile.Shaping, TouchSetup);

                #endregion

                #region Render Shaping Preview Warning

                // Warns when warping is enabled on a key output, since the shaping result may not
                // be visible there.
                if (RenderSetup.ShapingConfig != null && RenderSetup.ShapingConfig.WarpEnable && GetVideoOut().IsOutputKey)
                    VLog.Warning(SR.Renderer_Module, SR.E20080 /*"You may not be able to check your Render Shaping because you apply it on a key output!"*/, VPopup.Always);

                #endregion

                // Listeners are notified only after the passes have been rebuilt.
                mm.OnRenderSetupModified(this);
            }

            public VRenderSetupTechnique GetActiveMachineRenderTechnique()
            {
                if (RenderSetupFile == null || RenderSetupFile.Setup == null)
                    return VRenderSetupTechnique.SingleScreen;	// fallback

                return RenderSetupFile.Setup.SetupTechnique;
            }

            public float GetProjectionAspect()
            {
                if (RenderSetupFile == null || RenderSetupFile.Setup == null)
                    return 1;		// fallback

                // The design aspect is scaled by the aspect correction. For example 1920/1080 with
                // a correction of 1 gives about 1.778; a zero DesignResolutionY would give
                // infinity.
                return RenderSetupFile.Setup.DesignResolutionX / (float)RenderSetupFile.Setup.DesignResolutionY * this.aspectCorrection;
            }

            /// <summary>
            /// If we are in single-screen modes, we will return the same viewport.
            /// In cluster modes, we will scale the viewport to make it fit into a section of the actual desktop viewport
            /// </summary>
            /// <param name="logicalBaseVP">Logical base viewport</param>
            public Viewport GetClusterViewport(Viewport logicalBaseVP)
            {
                // The viewport is returned unscaled outside distributed cluster modes and when
                // either setup is missing.
                if (RenderSetupFile == null || RenderSetupFile.Setup == null || RenderSetupMode == VRenderSetupMode.ClusterPreview)
                    return logicalBaseVP;		// fallback

                var clusterSetup = RenderSetupFile.Setup as VRenderClusterSetup;
                if (clusterSetup == null)
                    return logicalBaseVP;

                var previewSetup = clusterSetup.GetRenderSetup(VRenderSetupMode.ClusterPreview, 0);
                var currentSetup = clusterSetup.GetRenderSetup(VRenderSetupMode.DistributedMachine, MachineManager.Local.ID);

                if (previewSetup == null || currentSetup == null)
                    return logicalBaseVP;		// fallback

                var ret = logicalBaseVP;

                // the ratio between the preview area and the actual setup
                double ratioX = previewSetup.DesignResolutionX / (double)currentSetup.DesignResolutionX;
                double ratioY = previewSetup.DesignResolutionY / (double)currentSetup.DesignResolutionY;

                double x = ret.X * ratioX;
                double y = ret.Y * ratioY;
                double w = ret.Width * ratioX;
                double h = ret.Height * ratioY;

                // Adding 0.5 before truncating rounds to the nearest pixel for the non-negative
                // values used here.
                ret.X = (int)(x + 0.5);
                ret.Y = (int)(y + 0.5);
                ret.Width = (int)(w + 0.5);
                ret.Height = (int)(h + 0.5);

                return ret;
            }

            /// <summary>
            /// Given the logical viewport used for rendering, find the actually visible part on the real machine.
            /// </summary>
            public Viewport GetVisualViewport(Viewport baseVP, Viewport logicalVP)
            {
                // Only the origin and size are clamped, each separately, so a viewport with a
                // shifted X can still extend past the right edge of the base viewport.
                if (logicalVP.X < baseVP.X) logicalVP.X = baseVP.X;
                if (logicalVP.Y < baseVP.Y) logicalVP.Y = baseVP.Y;
                if (logicalVP.Width > baseVP.Width) logicalVP.Width = baseVP.Width;
                if (logicalVP.Height > baseVP.Height) logicalVP.Height = baseVP.Height;


                // In ClusterPreview the clamped logical viewport is the visible one.
                if (RenderSetupFile == null || RenderSetupFile.Setup == null || RenderSetupMode == VRenderSetupMode.ClusterPreview)
                    return logicalVP;               // fallback (in ClusterPreview we have use logical)

                var clusterSetup = RenderSetupFile.Setup as VRenderClusterSetup;
                if (clusterSetup == null)
                    return logicalVP;

                var machineSetup = clusterSetup.GetRenderSetup(VRenderSetupMode.DistributedMachine, MachineManager.Local.ID);
                if (machineSetup == null)
                    return logicalVP;		// fallback

                var ret = logicalVP;

                if (machineSetup.SetupTechnique == VRenderSetupTechnique.SingleScreen) // single screen => single pass render
                {
                    if (clusterSetup.IsMultiMachineSetup == false)
                    {
                        ret = logicalVP;
                    }
                    else
                    {
                        // For multi-machine setups, the visible area comes from this machine's
                        // first design pass. DesignPassDefinitions must hold at least one entry.
                        IRenderSetupPass designPass = new VRenderSetupPass(RenderChannel.Color, machineSetup.DesignPassDefinitions[0], 0, null);
                        ret = designPass.GetViewport(baseVP, logicalVP);
                    }
                }

                else // multi display setups need to go the long way
                {
                    if (clusterSetup.IsMultiMachineSetup == false)
                    {
                        if (this.RenderSetupMode != VRenderSetupMode.MachinePreview) ret = logicalVP;
                        else
                        {
                            // Machine preview maps production pixels back to design size. For
                            // example 1920/3840 = 0.5 turns a width of 2000 into 1000, truncated
                            // rather than rounded.
                            float factorX = machineSetup.DesignResolutionX / (float)machineSetup.ProductionResolutionX;
                            float factorY = machineSetup.DesignResolutionY / (float)machineSetup.ProductionResolutionY;

                            ret.X = (int)(ret.X * factorX);
                            ret.Y = (int)(ret.Y * factorY);

                            ret.Width = (int)(ret.Width * factorX);
                            ret.Height = (int)(ret.Height * factorY);
                        }
                    }
                    else // multimachine
                    {
                        IRenderSetupPass designPass = new VRenderSetupPass(RenderChannel.Color, machineSetup.DesignPassDefinitions[0], 0, null);
                        ret = designPass.GetViewport(baseVP, logicalVP);
                        if (this.RenderSetupMode == VRenderSetupMode.MachinePreview)
                        {
                            float factorX = machineSetup.DesignResolutionX / (float)machineSetup.ProductionResolutionX;
                            float factorY = machineSetup.DesignResolutionY / (float)machineSetup.ProductionResolutionY;

                            ret.X = (int)(ret.X * factorX);
                            ret.Y = (int)(ret.Y * factorY);

                            ret.Width = (int)(ret.Width * factorX);
                            ret.Height = (int)(ret.Height * factorY);
                        }
                    }
                }

                return ret;
            }

            #endregion

            internal VTexture GetSnapshot()
            {
                if (RenderSetup != null)
                    return RenderSetup.GetLastFrameSnapshot();

                return null;
            }

            /// <summary>
            /// HACK: Used to calculate gamma from float
            /// Float to int converted in the native module
            /// </summary>
            /// <param name="v">a float in an int</param>
            /// <returns></returns>
            private unsafe float convertFloat(int v)
            {
                // Copied into a local so its address can be taken; the pointer must not outlive
                // this frame.
                var t = v;
                // Reinterprets the bits of the int as an IEEE 754 single rather than converting
                // its value. For example 0x3F800000 yields 1.0f, while a plain cast of that int
                // would yield about 1.065e9.
                return *(float*)&t;
            }

            #region SDI Key

            /// <summary>
            /// Keying for the sdi output to eg Chyron
            /// keying pipe gets the actual live output channel 
            /// input is rendered img + video
            /// output the other or-connected channel to the render target
            /// </summary>
            /// <param name="bld"></param>
            /// <param name="device"></param>
            /// <param name="context"></param>
            /// <param name="back"></param>
            /// <param name="fore"></param>
            /// <param name="activeRenderTarget"></param>
            public void SdiChromaKey(IppBuilder bld, VDevice device, VRenderContext context, ref IppBuilderState back, ref IppBuilderState fore, ref IppBuilderState cover, VTexture activeRenderTarget)
            {
                var link = -1;
                var os = this.outputStream;
                var input = this.outputStream.InputTexture;

                // software chroma keying
                if (outputStream.IsSoftwareChromaKey && !input.IsNull)
                {
                    IppState.TailColorDiffKeyPara para;

                    //so here we actually HAVE a chroma key, so do the init of the own ChromaKey part 
                    para = new IppState.TailColorDiffKeyPara();

                    var threshold = os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.CkThreshold);
                    var outmode = os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.CkOut);
                    // Every option below is stored as float bits inside an int and must go through
                    // convertFloat. Threshold and CkOut are the only options read as plain
                    // integers.
                    para.KeyPreGamma = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.KeyGamma));
                    para.KeyPostGamma = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.KeyPostGamma));
                    para.SetKeyBalance(convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.KeyBalance)));
                    para.DSScale = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.DownScale));
                    para.Key0 = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.Key0));
                    para.Key1 = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.Key1));
                    para.DS0 = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.DsKey0));
                    para.DS1 = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.DsKey1));
                    para.CropX0 = 0.0f + convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.CropX));
                    para.CropY0 = 0.0f + convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.CropY));
                    // CropX + 1 and CropY + 1 address the option right after CropX and CropY, so
                    // those enum values must stay adjacent. The crop amounts are subtracted from
                    // 1, so a crop of 0.1 gives a right or bottom edge of 0.9.
                    para.CropX1 = 1.0f - (convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.CropX + 1)));
                    para.CropY1 = 1.0f - (convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.CropY + 1)));

                    para.DSBalance = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.DsBalance));
                    para.DSShift = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.DsShift));
                    float hue = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.HueAngle));
                    // Converts degrees to radians. For example 90 gives 0.25 * 2π, about 1.571.
                    hue = (hue / 360.0f) * Numerics.TwoPi;

                    var balance = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.BalManual));
                    var chroma = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.ChromaThreshold));
                    var chromaSustain = convertFloat(os.GetOption(Zalrafen.Video.VideoPipe.StreamOption.ChromaSustain));
                    para.SetHue(
                        hue, threshold,
                        balance, chroma, chromaSustain);

                    // The keyed input becomes a new state at the head of the chain, so the later
                    // blends land on top of the keyed video.
                    var firstState = bld.MakeTexture(input);
                    bld.ChainNewState(firstState);
                    link = bld.NewTail(IppProcessType.PrColorDiffKey);
                    bld.Current.TailColorDiffKey(link, ref para, outmode);

                    // Only CkOut mode 0 layers cover, then back, then fore onto the keyed image.
                    // Any other mode leaves the key result alone, and the method returns either
                    // way.
                    if (outmode == 0) // add depth
                    {
                        if (cover.Current != null)
                        {
                            link = bld.NewTail(IppProcessType.Blend);
                            bld.Current.TailBlend(link, cover.Current, IppBlendMode.Over, 1, IppSamplerType.Linear, false, false);
                        }
                        if (back.Current != null)
                        {
                            link = bld.NewTail(IppProcessType.Blend);
                            bld.Current.TailBlend(link, back.Current, IppBlendMode.PreMultiplied, 1, IppSamplerType.Linear, false, false);
                        }
                        if (fore.Current != null)
                        {
                            // The tail link comes from device.IppBuilder here, while the blend is
                            // applied on bld.Current.
                            link = device.IppBuilder.NewTail(IppProcessType.Blend);
                            bld.Current.TailBlend(link, fore.Current, IppBlendMode.Over, 1, IppSamplerType.Linear, false, false);
                        }
                    }
                    return;
                }

                // PHANTOM key
                else if (outputStream.IsExternalChromaKeySimple)
                {
                    if (back.Current != null)
                    {
                        bld.LoadState(ref back);
                        link = device.IppBuilder.NewTail(IppProcessType.Fill);
                        // Multiplying alpha by 0 keeps the background color but makes it fully
                        // transparent before fore and cover are blended over it.
                        bld.Current.TailColorMul(link, new Vector4(1, 1, 1, 0));

                        if (fore.Current != null)
                        {
                            link = device.IppBuilder.NewTail(IppProcessType.Blend);
                            bld.Current.TailBlend(link, fore.Current, IppBlendMode.Over, 1, IppSamplerType.Linear, false, false);
                        }
                        if (cover.Current != null)
                        {
                            link = device.IppBuilder.NewTail(IppProcessType.Blend);
                            // Cover is blended in BackgroundAlpha mode, unlike the Over mode used
                            // for fore.
                            bld.Current.TailBlend(link, cover.Current, IppBlendMode.BackgroundAlpha, 1, IppSamplerType.Linear, false, false);
                        }
                        return;
                    }
                    if (fore.Current != null)
                    {
                        bld.LoadState(ref fore);
                        return;
                    }
                    // With no back and no fore layer, a full-size black blit is emitted so the
                    // output chain still has a state.
                    bld.NewState();
                    bld.Current.ModeBlit();
                    bld.Current.OutputSizeScaleViewport(1, 1);
                    bld.Current.HeadBlack();
                    return;
                }
                else if (outputStream.IsExternalChromaKey) // defaults/DE21 keys
                {
                    var foreChild = default(IppState);
                    if (fore.Current != null)
                    {
                        // Fore is paused and kept as a side reference rather than merged, so the
                        // external keyer receives fill and key as separate sources.
                        fore.Current.PauseProcessing();
                        foreChild = fore.Current;
                    }
                    else
                    {
                        bld.NewState();
                        bld.Current.ModeBlit();
                        bld.Current.OutputSizeScaleViewport(1, 1);
                        bld.Current.HeadBlack();
                        // A black placeholder for fore is written straight to the active render
                        // target and paused, so the additional reference always exists.
                        bld.Current.OutputFinal(activeRenderTarget.Handle);
                        bld.Current.PauseProcessing();
                        foreChild = bld.Current;
                    }

                    if (back.Current != null)
                    {
                        bld.LoadState(ref back);
                    }
                    else
                    {
                        bld.NewState();
                        bld.Current.ModeBlit();
                        bld.Current.OutputSizeScaleViewport(1, 1);
                        bld.Current.HeadBlack();
                    }

                    if (cover.Current != null)
                    {
                        link = bld.NewTail(IppProcessType.AlphaFill);
                        // The cover layer replaces the alpha of the background state instead of
                        // being blended over it.
                        bld.Current.TailReplaceAlpha(link, cover.Current);
                    }

                    if (foreChild != null)
                        bld.Current.AdditionalRef = foreChild.Private;
                }
                else if (back.Current != null)
                {
                    bld.LoadState(ref back);
                    if (fore.Current != null)
                    {
                        link = device.IppBuilder.NewTail(IppProcessType.Blend);
                        bld.Current.TailBlend(link, fore.Current, IppBlendMode.Over, 1, IppSamplerType.Linear, false, false);
                    }
                    return;
                }
                else
                {
                    if (fore.Current != null)
                    {
                        bld.LoadState(ref fore);
                        return;
                    }
                    bld.NewState();
                    bld.Current.ModeBlit();
                    bld.Current.OutputSizeScaleViewport(1, 1);
                    bld.Current.HeadBlack();
                    return;
                }
            }

            #endregion

            /// <summary>
            /// For software key fill for AJAs
            /// </summary>
            /// <param name="bld"></param>
            /// <param name="device"></param>
            /// <param name="context"></param>
            public void SdiSoftwareKey(IppBuilder bld, VDevice device, VRenderContext context)
            {
                var link = -1;
                var os = this.outputStream;
                var input = this.outputStream.InputTexture;

                // Nothing is added when the stream is not a software key or has no input texture.
                // Otherwise the input texture is blended premultiplied over the current state.
                if (outputStream.IsSoftwareKey && !input.IsNull)
                {
                    var firstState = bld.MakeTexture(input);
                    link = bld.NewTail(IppProcessType.Blend);
                    bld.Current.TailBlend(link, firstState, IppBlendMode.PreMultiplied, 1, IppSamplerType.Linear, false, false);

                    return;
                }
            }

            #region GPIO

            /// <summary>
            /// Returns element from GetGpioInput(index)
            /// </summary>
            /// <param name="index">Array index</param>
            public object GetGpioInput(int index) { return mm.GetGpioInput(index); }

            /// <summary>
            /// Sets element via mm.SetGpioOutput(index, value)
            /// </summary>
            /// <param name="index">Array index</param>
            public void SetGpioOutput(int index, object value) { mm.SetGpioOutput(index, value); }
            #endregion
        }
    }
}
