/*
 * Drives render-to-disk jobs: a project's timeline is played through a VRenderer and each rendered
 * frame is handed to a video-pipeline output stream. One shared instance does the work. Open binds
 * it to a renderer, and RenderRecordingToDisk copies a PlayoutConfig2 into fields and checks them.
 * RenderToDiskBegin then opens the stream, activates the current render item and waits for the
 * pipeline to start, and UpdateProgress starts a background task that polls the cluster frame
 * counter until the stop frame or a cancel, then calls RenderToDiskEnd. The cancel flag and
 * activeStreamHandle are shared between the calling thread and that task. Remoting clients reach
 * the same flow through the explicit IRenderToDisk members, and the class reports advanced-codec
 * license usage through IInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.License.Flow;
using Zalrafen.Remoting2;
using Zalrafen.Video;
using static Zalrafen.Video.VideoPipe;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Responsible to playout projects to disk (Generate files from all frames on the timeline of a project).
    /// </summary>
    public sealed class RenderToDisk : MarshalByRefObject, IRenderToDisk, IInfo
    {
        /// <summary>
        /// Created eagerly when the class is first touched; Open, Stop and
        /// GetSingletonForTimelineR2D all hand out or act on this one instance, so only one job's
        /// settings can be held at a time.
        /// </summary>
        private static readonly RenderToDisk Singleton = new RenderToDisk();

        /// <summary>
        /// Upper bound in pixels that both CheckConfig overloads enforce separately on width and
        /// height; 16384 itself is still accepted.
        /// </summary>
        public const int MAX_SIZE = 16384;

        private string path;
        private string basefilename;
        private bool keepAlpha;
        private bool timelineR2D;
        private StreamInfo.AlphaOutputEnum alphaOutput;
        private PlayoutConfig2.SceneEventModes fireSceneEventsMode = PlayoutConfig2.SceneEventModes.OnStart;
        private PlayoutImageFormat imageFormat = PlayoutImageFormat.None;
        private bool startInteractionPlayback;
        private bool startRemoteCommandPlayback;
        private PlayoutInterlacing interlaceMode = PlayoutInterlacing.None;
        private uint imageWidth;
        private uint imageHeight;
        private bool writeAudio;

        private Stopwatch stopwatch = new Stopwatch();
        private PlayoutConfig2.TimingModes timingMode;
        /// <summary>
        /// Frames per second as a whole number; the renderer and the stream receive it as
        /// captureFPS * 1000 over a divisor of 1000 or 1001.
        /// </summary>
        private ushort captureFPS;
        private uint encodeFlags;
        private bool useTimebase1001;
        private bool use16Bit;
        private bool designerLocal;
        /// <summary>
        /// Absolute cluster frame numbers for the job; both CheckConfig overloads require
        /// PrepareStart &lt;= FrameStart &lt;= FrameStop, and RenderToDiskBegin and UpdateProgress
        /// derive their frame counts from the differences.
        /// </summary>
        private ulong R2DPrepareStart;
        private ulong R2DFrameStart;
        private ulong R2DFrameStop;

        private VRenderer renderer = null;
        private double progress = 0;
        /// <summary>
        /// Set by Cancel, DeInit, StopPlayoutToDisk and the polling task itself; the polling task
        /// started in UpdateProgress leaves its loop as soon as it reads true.
        /// </summary>
        private bool cancel = false;
        private EventHandler playbackFinished;
        /// <summary>
        /// Handle returned by InitializeR2DStream; a value above zero means a stream is open. It is
        /// volatile because the polling task reads it while other threads reset it to zero in
        /// RenderToDiskEnd.
        /// </summary>
        private volatile int activeStreamHandle = 0;
        private Zalrafen.Kernel.Timeline.IR2DCallbacks r2dCallbacks = null;
        /// <summary>
        /// Holds 1 when the last requested image format was XDCAMHD422GOP or XDCAMIMX, otherwise 0;
        /// CheckDetail returns it for the AdvCodecsGOP license detail.
        /// </summary>
        private int lastConfig_adv_codecs;


        private RenderToDisk()
        {
            // RegisterMe runs on a thread-pool task, so building the static singleton does not
            // wait for it to finish.
            Task.Run(() =>
            {
                this.RegisterMe();
            });
        }
        public VRenderer Renderer { get { return renderer; } }
        /// <summary>
        /// Progress (0..100)
        /// </summary>
        public double Progress { get { return progress; } }
        /// <summary>
        /// Stops a running Render-to-disk job and Releases all resources acquired by it.
        /// </summary>
        public void Cancel()
        {
            // The flag is set before the stream is torn down, so a running progress task stops
            // polling instead of reading a stream that no longer exists.
            cancel = true;
            RenderToDiskEnd();
        }

        internal static RenderToDisk GetSingletonForTimelineR2D()
        {
            return Singleton;
        }

        /// <summary>
        /// Renders the current project and produces one image file of the rendered output for every frame on the timeline
        /// </summary>
        public static RenderToDisk Open(VRenderer renderer)
        {
            // Init rebinds the singleton to the given renderer and subscribes to its Disposed and
            // PlaybackFinished events; the same instance is returned to every caller.
            return Singleton.Init(renderer);
        }
        /// <summary>
        /// Stops a running Render-to-disk job and Releases all resources acquired by it.
        /// </summary>
        public static void Stop()
        {
            Singleton.DeInit();
        }

        //Sets this Object to its initial state. Clears openend files and must be called before a new configuration.
        public void Finish()
        {
            // DeInit stops any running job and unhooks the renderer events first; the field resets
            // below only clear the configuration and do not touch the renderer reference.
            DeInit();

            progress = 0;

            path = null;
            basefilename = null;
            imageFormat = PlayoutImageFormat.None;
            interlaceMode = PlayoutInterlacing.None;
            keepAlpha = false;
            alphaOutput = StreamInfo.AlphaOutputEnum.Default;
            fireSceneEventsMode = PlayoutConfig2.SceneEventModes.OnPrepare;
            startInteractionPlayback = false;
            captureFPS = 0;
            useTimebase1001 = false;
            use16Bit = false;
            R2DPrepareStart = 0;
            R2DFrameStart = 0;
            R2DFrameStop = 0;
        }

        private RenderToDisk Init(VRenderer renderer)
        {
            if (renderer == null)
            {
                // A null renderer is rejected before any event subscription, so the singleton
                // keeps its previous renderer in that case.
                throw new ArgumentNullException(SR.R2D_Module, SR.E21401);
            }
            this.renderer = renderer;
            this.renderer.Disposed += this.Renderer_Disposed;
            if (this.renderer.InputManager != null)
                this.renderer.InputManager.PlaybackFinished += this.InputManager_PlaybackFinished;
            progress = 0;

            return this;
        }

        private void DeInit()
        {
            cancel = true;
            if (renderer != null)
            {
                try
                {
                    // The teardown order matters: the output stream ends first, then input
                    // recording, input playback and command recording stop. The event handlers are
                    // unhooked last, and any exception along the way is only logged at debug
                    // level.
                    RenderToDiskEnd();
                    StopRecording();
                    StopPlayback();
                    renderer.StopRenderToDiskCommandRecording();
                    cancel = true;
                    renderer.Disposed -= this.Renderer_Disposed;
                    if (this.renderer.InputManager != null)
                        this.renderer.InputManager.PlaybackFinished -= this.InputManager_PlaybackFinished;
                }
                catch (Exception e)
                {
                    if (VLog.IsDebugLevel)
                    {
                        VLog.Debug(SR.R2D_Module, string.Format(SR.E21407, e.Message));
                    }
                }
            }
        }
        private void Renderer_Disposed(object sender, EventArgs e)
        {
            // Finish runs DeInit while the renderer is still set, so the event handlers are
            // removed. Clearing the reference afterwards makes every later CheckRenderer call fail
            // until Open is called again.
            Finish();
            cancel = true;
            renderer = null;
        }

        /// <summary>
        /// Input recording: Records user interaction in the main project (when the Renderer is running) until either 
        ///  * StopRecording() is called manually or
        ///  * kMaxInputRecordMilliseconds is reached.
        /// </summary>
        /// <returns>Stop frame</returns>
        public ulong StartRecording(bool captureUserInteraction)
        {
            // Passing true also rejects a disposed renderer; the stop, discard and playback-stop
            // paths pass false so they still work on a disposed renderer.
            CheckRenderer(true);

            return renderer.StartRenderToDiskInputRecording(captureUserInteraction);
        }
        /// <summary>
        /// Input recording: Stops recording user interaction in the main project.
        /// </summary>
        /// <returns>Stop frame</returns>
        public ulong StopRecording()
        {
            CheckRenderer(false);

            return renderer.StopRenderToDiskInputRecording();
        }


        /// <summary>
        /// Input Playback: Start the playback of a formerly recorded user interaction during Render-to-disk/Playback-to-disk
        /// </summary>
        public void StartPlayback(VProgressEventHandler progressHandler, PlayoutConfig2 poCfg)
        {
            // The TestNull format is set on a new PlayoutConfig2 built from poCfg, so the caller's
            // object keeps its own ImageFormat.
            var cfg = new PlayoutConfig2(poCfg);
            cfg.ImageFormat = PlayoutImageFormat.TestNull;

            RenderRecordingToDisk(progressHandler, cfg);
        }
        /// <summary>
        /// Input Playback: Stop the playback of a formerly recorded user interaction during Render-to-disk/Playback-to-disk
        /// </summary>
        public void StopPlayback()
        {
            CheckRenderer(false);
            renderer.RestoreRendererFromPlayback();
            renderer.StopInputManagerPlayback();
            renderer.StopSchedulerPlayback();
        }
        /// <summary>
        /// Input Playback: Save input records in specified URI
        /// </summary>
        public bool SaveInputRecords(Uri uri)
        {
            CheckRenderer(true);

            return renderer.SaveInputRecords(uri);
        }
        /// <summary>
        /// Input Playback: Save input records in specified stream
        /// </summary>
        public bool SaveInputRecords(Stream stream)
        {
            CheckRenderer(true);

            return renderer.SaveInputRecords(stream);
        }
        /// <summary>
        /// Input Playback: Load input records from specified URI
        /// </summary>
        public bool LoadInputRecords(Uri uri)
        {
            CheckRenderer(true);

            return renderer.LoadInputRecords(uri);
        }
        /// <summary>
        /// Input Playback: Load input records from specified stream
        /// </summary>
        public bool LoadInputRecords(Stream stream)
        {
            CheckRenderer(true);

            return renderer.LoadInputRecords(stream);
        }
        /// <summary>
        /// Input Playback: Discards all loaded/recorded input records
        /// </summary>
        public void DiscardInputRecords()
        {
            // Only renderer nullness is checked here; a renderer without an InputManager would
            // fail on the next line.
            CheckRenderer(false);

            renderer.InputManager.DiscardInputRecords();
        }
        /// <summary>
        /// Input Playback: Returns the Cluster frame index
        /// </summary>
        public ulong GetClusterclockFrameIndex()
        {
            CheckRenderer(true);

            return renderer.ClusterFrameCounter;
        }
        /// <summary>
        /// Input Playback: Returns the FPS used in the class ClusterClock
        /// </summary>
        public void GetActiveFrameRate(out int dividend, out int divisor)
        {
            CheckRenderer(true);

            renderer.ClusterClock.GetRate(out dividend, out divisor);
        }
        private void InputManager_PlaybackFinished(object sender, EventArgs e)
        {
            // Forwards the InputManager's event with its original sender; subscribers are added
            // through the PlaybackFinished event below.
            if (playbackFinished != null)
                playbackFinished(sender, e);
        }
        /// <summary>
        /// Input Playback: Event to notify registered external subject (Zalrafen Designer(R)) when a Input Manager Playback has finished
        /// </summary>
        public event EventHandler PlaybackFinished
        {
            add { playbackFinished += value; }
            remove { playbackFinished -= value; }
        }
        /// <summary>
        /// Play the Render-Recording
        /// </summary>
        /// <param name="progressHandler">Callback to Designer/GUI</param>
        /// <param name="poCfg">Playout configuration</param>
        public void RenderRecordingToDisk(VProgressEventHandler progressHandler, PlayoutConfig2 poCfg, Timeline.IR2DCallbacks r2dCallbacks = null)
        {
            // Every setting is copied into fields before validation, so the fields hold the new
            // values even when CheckConfig rejects them.
            this.r2dCallbacks = r2dCallbacks;
            this.stopwatch.Restart();
            this.timelineR2D = poCfg.TimelineR2D;
            this.path = poCfg.OutputFolder;
            this.basefilename = poCfg.BaseFilename;
            this.imageFormat = poCfg.ImageFormat;
            this.interlaceMode = poCfg.InterlaceMode;
            this.imageWidth = poCfg.ImageWidth;
            this.imageHeight = poCfg.ImageHeight;
            this.keepAlpha = poCfg.Alpha;
            this.alphaOutput = poCfg.AlphaOutput;
            // Without Alpha the alpha output is forced to No whatever AlphaOutput requested; the
            // chosen mode is later passed to InitializeR2DStream.
            if (!this.keepAlpha)
                this.alphaOutput = StreamInfo.AlphaOutputEnum.No;
            this.writeAudio = poCfg.WriteAudio;
            this.encodeFlags = poCfg.EncodeFlags;
            this.fireSceneEventsMode = poCfg.FireSceneEventsMode;
            this.startInteractionPlayback = poCfg.CapturedInteraction;
            this.startRemoteCommandPlayback = poCfg.CapturedRemoteCommands;
            this.R2DPrepareStart = poCfg.PrepareStartedFrame;
            this.R2DFrameStart = poCfg.CaptureStartedFrame;
            this.R2DFrameStop = poCfg.CaptureStoppedFrame;
            this.captureFPS = poCfg.FPS;
            this.use16Bit = poCfg.Use16Bit;
            this.designerLocal = poCfg.DesignerLocal;
            this.useTimebase1001 = poCfg.UseTimeBase1001;
            this.timingMode = poCfg.TimingMode;

            try
            {
                // Any validation failure, including the license exception, reaches the caller as
                // an ArgumentException that carries the original exception as its inner exception.
                CheckConfig();
            }
            catch (Exception e)
            {
                throw new ArgumentException("Some Render-To-Disk configuration parameter are invalid!", e);
            }

            // Begin only returns after the pipeline is running; the frames themselves are produced
            // later while the progress task polls.
            RenderToDiskBegin(progressHandler);
        }

        /// <summary>
        /// Start of Render-to-disk mechanic. Start a new platform instance for video pipeline capture, setup video pipeline capture 
        /// and initialize client/input manager to use recorded data instead of interactively captured.
        /// </summary>
        private void RenderToDiskBegin(VProgressEventHandler progressHandler)
        {
            // call early to check the license
            if (designerLocal)
            {
                // Designer-local jobs are checked against the TiDi detail and all others against
                // TiS. When the limit is reached the error is logged and the method returns
                // without starting anything or throwing.
                if (IInfoExtensions.ShouldStopWorking(LicDetail.TiDi, 1))
                {
                    VLog.Error(SR.R2D_Module, IInfoExtensions.GetExceededMessage(LicDetail.TiDi, 1), VPopup.Never);
                    return;
                }
            }
            else
            {
                if (IInfoExtensions.ShouldStopWorking(LicDetail.TiS, 1))
                {
                    VLog.Error(SR.R2D_Module, IInfoExtensions.GetExceededMessage(LicDetail.TiS, 1), VPopup.Never);
                    return;
                }
            }

            // Reset here so a cancel left over from a previous job does not end the new progress
            // task at once.
            cancel = false;
            progress = 0;

            // convert absolute and relative frames for images.
            long imagestart = (long)R2DPrepareStart;
            // Example: PrepareStart 10, FrameStart 20, FrameStop 120 gives imagestart 10,
            // imageframes 10 and imageframestart1 100.
            int imageframes = ((int)(R2DFrameStart - R2DPrepareStart));
            int imageframestart1 = ((int)(R2DFrameStop - R2DFrameStart));

            var preFrames = 0;
            // When preparation and capture start on the same frame above zero, one extra frame
            // before it is rendered. With both at 20, imageframes becomes 1, preFrames 1 and
            // imagestart 19.
            if (imageframes == 0 && imagestart > 0)
            {
                imageframes = 1;
                preFrames = 1;
                imagestart -= 1;
            }

            // shift I frame for half alpha
            int imageframestart2 = imageframes;
            // In interlaced mode the counts are halved and the start is moved to an even frame.
            // With the example above, imageframestart1 becomes 50, imageframes 5 and
            // imageframestart2 20. For the 19 case, imagestart becomes 18, imageframes 0 and
            // preFrames 2.
            if (interlaceMode != PlayoutInterlacing.None)
            {
                // interlaced
                imageframestart1 /= 2;
                if ((imagestart % 2) != 0)
                {
                    imagestart -= 1;
                }
                if ((imageframestart1 % 2) != 0)
                {
                    imageframestart1 += 1;
                }
                imageframes /= 2;
                imageframestart2 *= 2;
                preFrames *= 2;
            }
            else
            {
                // Progressive mode adds one frame to imageframes, so the example's 10 becomes 11.
                // imageframestart2 was copied before this and stays 10.
                imageframes += 1;
                // progressive
            }

            // Begin is called before renderer setup, so it has already run if
            // InitRendererForPlayback fails and the method returns.
            r2dCallbacks?.Begin();

            // Rate is passed as numerator and denominator: 30 fps with the 1001 timebase becomes
            // 30000/1001, about 29.97 frames per second; without it, 30000/1000.
            if (!renderer.InitRendererForPlayback(R2DPrepareStart, captureFPS * 1000, (useTimebase1001 ? 1001 : 1000), this.timelineR2D))
            {
                return;
            }


            // The clock is paused and scene events are held off while the stream is created.
            // Events are switched back on right after the stream call, and the clock is resumed
            // either in the failure branch below or in the finally block.
            renderer.ClusterClock.TimerPause();
            renderer.RenderLayoutManager.DisableSceneEvents();

            // Interlacing is passed as a plain flag, and the buffer depth is UInt16 when use16Bit
            // is set, otherwise UInt8.
            activeStreamHandle = MachineManager.LocalInternal.InitializeR2DStream(
                (int)imageWidth,
                (int)imageHeight,
                captureFPS * 1000,
                (useTimebase1001 ? 1001 : 1000),
                (interlaceMode != PlayoutInterlacing.None) ? true : false,
                use16Bit ? RgbBufferFormat.UInt16 : RgbBufferFormat.UInt8,
                imageFormat,
                alphaOutput,
                designerLocal);
            renderer.RenderLayoutManager.EnableSceneEvents();
            // A handle of zero or less means stream creation failed. This throw happens before the
            // try, so the clock is resumed here and the stream is not torn down here.
            if (activeStreamHandle <= 0)
            {
                renderer.ClusterClock.TimerContinue();
                throw new Exception("Couldn't create valid Render-To-Disk output stream");
            }

            try
            {
                // CreateDirectory also creates any missing parent folders of path.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // imageframestart2 becomes the activation delay: 0 when scene events are off,
                // preFrames for OnPrepare, and the frame count computed above for any other mode.
                if (fireSceneEventsMode == PlayoutConfig2.SceneEventModes.None)
                {
                    imageframestart2 = 0;
                    renderer.RenderLayoutManager.DisableSceneEvents();
                }
                else if (fireSceneEventsMode == PlayoutConfig2.SceneEventModes.OnPrepare)
                {
                    imageframestart2 = preFrames;
                }

                // activate for render - will deactivate other renderers if playback active (because they are not watching the interaction records)
                if (!ActivateForRender(imageframestart2))
                {
                    // Throwing here goes through the catch below, which ends the freshly created
                    // stream before rethrowing.
                    throw new Exception("Render-To-Disk failed. Could not re-configure Renderer for playout.");
                }


                // The output file path is the configured folder joined with the base name, which
                // CheckConfig has already stopped from containing slashes.
                VideoPipe.StartR2D(
                    activeStreamHandle,
                    Path.Combine(path, basefilename),
                    imagestart,
                    imageframes,
                    imageframestart1,
                    keepAlpha,
                    writeAudio,
                    imageFormat,
                    true,
                    encodeFlags
                );

                int attempts = 0;
                // The video pipeline only reports that it is running after the machine has
                // completed at least one Begin/End cycle. Each pass drives one cycle. After 100
                // tries without it, the render is aborted and the catch below ends the stream.
                while (!MachineManager.LocalInternal.RenderToDiskIsRunning)
                {
                    attempts++;
                    // run rendering!
                    MachineManager.LocalInternal.Begin();
                    MachineManager.LocalInternal.End();

                    // The counter is checked after each Begin/End pair, so up to 101 cycles run
                    // before the exception is thrown.
                    if (attempts > 100)
                    {
                        throw new Exception("Render-To-Disk failed. Could not activate Video Pipeline for playout.");
                    }
                }

                // Interaction playback is checked first; remote command playback only starts when
                // interaction playback is not requested.
                if (startInteractionPlayback)
                {
                    renderer.StartInputManagerPlayback(null); // no callback needed here, if playback stopps video pipeline should stop sending frames, this initiates the end of RenderToDisk
                }
                else if (startRemoteCommandPlayback)
                {
                    renderer.StartSchedulerPlayback();
                }
            }
            catch
            {
                // The stream is closed before the exception is passed on, so a failed start leaves
                // no stream handle open.
                RenderToDiskEnd();
                throw;
            }
            finally
            {
                // Runs on success and on failure, so scene events are always enabled and the clock
                // resumed when Begin leaves; this also ends the scene-event suppression set for
                // mode None.
                renderer.RenderLayoutManager.EnableSceneEvents();
                renderer.ClusterClock.TimerContinue();
            }

            // Reached only when the pipeline started; from here on the background task decides
            // when RenderToDiskEnd runs.
            UpdateProgress(progressHandler);
        }

        /// <summary>
        /// Clears and stops Render-to-disk instances.
        /// </summary>
        private void RenderToDiskEnd()
        {
            try
            {
                // Only an open stream is torn down; because the handle is reset to zero below, a
                // second call skips this block and only stops playback.
                if (activeStreamHandle > 0)
                {
                    VideoPipe.StopR2D(activeStreamHandle);

                    //wait until SUPER goes idle
                    {
                        MachineManager.LocalInternal.Begin();
                        MachineManager.LocalInternal.End();
                        MachineManager.LocalInternal.Begin();
                        MachineManager.LocalInternal.End();
                    }
                    if (stopwatch != null && stopwatch.IsRunning)
                    {
                        stopwatch.Stop();
                    }

                    // Playout mode is left before the stream is uninitialized, and the handle is
                    // zeroed only after both steps succeed.
                    renderer.ClusterClock.DeactivatePlayoutMode();
                    MachineManager.LocalInternal.UninitializeR2DStream();
                    activeStreamHandle = 0;
                    this.r2dCallbacks?.End();
                }
            }
            finally
            {
                // In a finally block, so input and scheduler playback stop even if stopping the
                // stream throws; StopPlayback itself throws when the renderer is null.
                StopPlayback();
            }
        }


        #region Performance statistics
        /// <summary>
        /// Returns stream statistics
        /// </summary>
        /// <param name="byteWritten">Total byte written for all frames</param>
        /// <param name="totalSeconds">Total writing time</param>
        /// <param name="encodeSeconds">Encoding time calculated for all frames</param>
        /// <param name="diskWaitSeconds">Times frame were waiting for disk to drain</param>
        /// <returns>If data was valid.</returns>
        public bool GetStatistics(ref long byteWritten, ref float totalSeconds, ref float encodeSeconds, ref float diskWaitSeconds)
        {
            // With no open stream the ref arguments are left unchanged and false is returned.
            if (activeStreamHandle <= 0)
            {
                return false;
            }
            Tuple<Int64, float, float, float> stats = null;
            var ret = VideoPipe.GetR2DStatistic(activeStreamHandle, ref stats);
            // The tuple is read as bytes, total seconds, disk-wait seconds, then encode seconds,
            // which is not the order of the parameters.
            byteWritten = stats.Item1;
            totalSeconds = stats.Item2;
            diskWaitSeconds = stats.Item3;
            encodeSeconds = stats.Item4;
            return ret;
        }

        #endregion 

        /// <summary>
        /// Verifies progress of Render-to-disk in another task and writes progression values in Progress-Property
        /// </summary>
        /// <param name="progressHandler"></param>
        private void UpdateProgress(VProgressEventHandler progressHandler)
        {
            // Counted from the prepare frame, not the capture frame. Example: PrepareStart 100 and
            // FrameStop 350 give 250, and at cluster frame 225 progress is 100 * 125 / 250 = 50.
            ulong framesToRender = R2DFrameStop - R2DPrepareStart;
            VProgressEventArgs progressItem = null;
            if (progressHandler != null)
            {
                progressItem = new VProgressEventArgs(0, (int)framesToRender);
            }
            // The polling runs on a separate task; the continuation below is bound to the
            // synchronization context that is current when UpdateProgress is called.
            Task.Factory.StartNew(() =>
            {

                const int UPDATESTEP_MS = 20;
                // With zero frames to render the task ends at once and the continuation closes the
                // stream straight away.
                if (framesToRender > 0)
                {
                    ulong last = renderer.ClusterFrameCounter;
                    Thread.Sleep(100);
                    while (!cancel)
                    {
                        ulong frameNr = renderer.ClusterFrameCounter - R2DPrepareStart;
                        progress = 100 * (frameNr / (double)framesToRender);
                        // Once the counter passes the stop frame, the loop waits in 20 ms steps
                        // for the pipeline to report stopped, unless cancelled, then reports
                        // completion once and leaves.
                        if (renderer.ClusterFrameCounter > R2DFrameStop)
                        {
                            while (!cancel && !MachineManager.LocalInternal.RenderToDiskIsStopped)
                            {
                                Thread.Sleep(20);
                            }
                            progress = 100;
                            if (progressHandler != null)
                            {
                                progressItem.Complete();
                                progressHandler.Invoke(this, progressItem);
                            }
                            break;
                        }
                        else
                        {
                            var cf = renderer.ClusterFrameCounter;
                            // The handler is only invoked when the cluster frame has changed since
                            // the last report, so a stalled clock does not repeat the same update
                            // every 20 ms.
                            if (last != cf)
                            {
                                last = cf;
                                if (progressHandler != null)
                                {
                                    progressItem.Update((int)frameNr);
                                    progressHandler.Invoke(this, progressItem);
                                }
                            }
                        }
                        Thread.Sleep(UPDATESTEP_MS);

                        // A closed stream or a pipeline error sets cancel, which ends the loop on
                        // its next check without a completion report.
                        if (activeStreamHandle <= 0 || VideoPipe.CheckRenderToDiskError(activeStreamHandle))
                        {
                            cancel = true;
                        }

                    }
                }
            }).ContinueWith(t =>
                        {
                            // Runs however the polling task ended, whether finished, cancelled or
                            // faulted, so the stream is always released after a job that reached
                            // UpdateProgress.
                            RenderToDiskEnd();
                        }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Check config of the PO 
        /// </summary>
        /// <exception cref="Exception"></exception>
        private static void CheckConfig(PlayoutConfig2 cfg)
        {
            // Applies the same rules as the instance CheckConfig, but to a PlayoutConfig2 that is
            // not yet stored in fields; the remoting StartPlayoutToDisk uses it before starting
            // the job.
            if (cfg == null)
            {
                throw new ArgumentNullException("cfg", SR.E21402);
            }

            if (cfg.FPS <= 0)
                throw new ArgumentException("Invalid number for Frame Per Second (FPS)!");

            if (cfg.InterlaceMode != PlayoutInterlacing.None)
                if (cfg.FPS % 2 != 0)
                    throw new ArgumentException("In Interlaced mode the FPS value must be even!");

            if (cfg.CaptureStoppedFrame < cfg.CaptureStartedFrame)
                throw new ArgumentException("Capture start time is larger than end time!");

            if (cfg.CaptureStartedFrame < cfg.PrepareStartedFrame)
                throw new ArgumentException("Prepare start time is larger than Capture start time!");

            if (cfg.ImageWidth > MAX_SIZE)
                throw new ArgumentException(string.Format("Capture frame width exceeds {0} pixel!", MAX_SIZE));

            if (cfg.ImageHeight > MAX_SIZE)
                throw new ArgumentException(string.Format("Capture frame height exceeds {0} pixel!", MAX_SIZE));

            if (string.IsNullOrEmpty(cfg.OutputFolder))
            {
                throw new ArgumentNullException("OutputFolder", SR.E21403);
            }

            if (string.IsNullOrEmpty(cfg.BaseFilename))
            {
                throw new ArgumentException("No BaseFilename specified!");
            }
            if (cfg.BaseFilename.Contains('/') || cfg.BaseFilename.Contains('\\'))
            {
                throw new ArgumentException("Filename cannot contain / or \\ characters!");
            }
            // Both XDCAM formats need the AdvCodecsGOP license; XDCAMIMX must also match one of
            // the combinations accepted by CheckXDCAMConfig.
            if (cfg.ImageFormat == PlayoutImageFormat.XDCAMHD422GOP || cfg.ImageFormat == PlayoutImageFormat.XDCAMIMX)
            {
                if (!IInfoExtensions.IsLicensed(LicDetail.AdvCodecsGOP))
                    throw new ArgumentException(IInfoExtensions.GetExceededMessage(LicDetail.AdvCodecsGOP, 1));
            }
            if (cfg.ImageFormat == PlayoutImageFormat.XDCAMIMX)
            {
                VideoFormat videoFormat;
                bool xdcamOk = CheckXDCAMConfig(cfg.ImageWidth, cfg.ImageHeight, cfg.FPS, cfg.InterlaceMode != PlayoutInterlacing.None, cfg.UseTimeBase1001, out videoFormat);
                if (!xdcamOk)
                {
                    throw new ArgumentException(string.Format("XDCAM does not support specified format: Width = {0}, Height = {1}, FPS = {2}, Interlace Mode = {3}, Dropframe Timing = {4}", cfg.ImageWidth, cfg.ImageHeight, cfg.FPS, cfg.InterlaceMode, cfg.UseTimeBase1001));
                }
            }

            var dirInfo = new DirectoryInfo(cfg.OutputFolder);
            var fileInfo = new FileInfo(Path.Combine(cfg.OutputFolder, cfg.BaseFilename));
        }

        /// <summary>
        /// Check config of Render-to-disk
        /// </summary>
        /// <exception cref="Exception"></exception>
        private void CheckConfig()
        {
            // The license flag is updated before any validation, so the requested format is
            // recorded even when a later check throws.
            this.lastConfig_adv_codecs = (this.imageFormat == PlayoutImageFormat.XDCAMHD422GOP || this.imageFormat == PlayoutImageFormat.XDCAMIMX) ? 1 : 0;
            this.UpdateIsNotExceeded(LicDetail.AdvCodecsGOP);


            if (captureFPS <= 0)
                throw new ArgumentException("Invalid number for Frame Per Second (FPS)!");

            // Example: interlaced at 25 fps is rejected because 25 % 2 is 1, while 50 fps passes.
            if (interlaceMode != PlayoutInterlacing.None)
                if (captureFPS % 2 != 0)
                    throw new ArgumentException("In Interlaced mode the FPS value must be even!");

            if (R2DFrameStop < R2DFrameStart)
                throw new ArgumentException("Capture start time is larger than end time!");

            if (R2DFrameStart < R2DPrepareStart)
                throw new ArgumentException("Prepare start time is larger than Capture start time!");

            if (imageWidth > MAX_SIZE)
                throw new ArgumentException(string.Format("Capture frame width exceeds {0} pixel!", MAX_SIZE));

            if (imageHeight > MAX_SIZE)
                throw new ArgumentException(string.Format("Capture frame height exceeds {0} pixel!", MAX_SIZE));

            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path", SR.E21403);
            }

            if (string.IsNullOrEmpty(basefilename))
            {
                throw new ArgumentException("No BaseFilename specified!");
            }
            // Both separators are refused so that Path.Combine(path, basefilename) always names a
            // file directly inside path.
            if (basefilename.Contains('/') || basefilename.Contains('\\'))
            {
                throw new ArgumentException("Filename cannot contain / or \\ characters!");
            }
            if (imageFormat == PlayoutImageFormat.XDCAMHD422GOP || imageFormat == PlayoutImageFormat.XDCAMIMX)
            {
                if (!IInfoExtensions.IsLicensed(LicDetail.AdvCodecsGOP))
                    throw new ArgumentException(IInfoExtensions.GetExceededMessage(LicDetail.AdvCodecsGOP, 1));
            }
            if (imageFormat == PlayoutImageFormat.XDCAMIMX)
            {
                VideoFormat videoFormat;
                bool xdcamOk = CheckXDCAMConfig(imageWidth, imageHeight, captureFPS, interlaceMode != PlayoutInterlacing.None, useTimebase1001, out videoFormat);
                if (!xdcamOk)
                {
                    throw new ArgumentException(string.Format("XDCAM does not support specified format: Width = {0}, Height = {1}, FPS = {2}, Interlace Mode = {3}, Dropframe Timing = {4}", imageWidth, imageHeight, captureFPS, interlaceMode, useTimebase1001));
                }
            }

            DirectoryInfo dirInfo = new DirectoryInfo(path);
            FileInfo fileInfo = new FileInfo(Path.Combine(path, basefilename));
        }

        internal static bool CheckXDCAMConfig(uint width, uint height, int fps, bool interlaced, bool dropframe, out VideoFormat videoFormat)
        {

            // Cinema serves as the no-match marker: the method returns true only when one of the
            // branches below replaced it.
            videoFormat = VideoFormat.Cinema;

            // 1920x1080 interlaced accepts 50 fps without drop frame or 60 fps with it;
            // progressive accepts 25 without drop frame, and 24 or 30 with it. Example: interlaced
            // 60 with dropframe false leaves Cinema, so the method returns false.
            if (width == 1920 && height == 1080)
            {
                if (interlaced)
                {
                    if (fps == 50 && dropframe == false) { videoFormat = VideoFormat.HD1080i_50; }
                    else if (fps == 60) { if (dropframe) { videoFormat = VideoFormat.HD1080i_5994; } }
                }
                else
                {
                    if (fps == 25 && dropframe == false) { videoFormat = VideoFormat.HD1080p_25; }
                    else if (fps == 24 && dropframe == true) { videoFormat = VideoFormat.HD1080p_2398; }
                    else if (fps == 30) { if (dropframe) { videoFormat = VideoFormat.HD1080p_2997; } }
                }
            }
            else if (width == 1280 && height == 720)
            {
                // 1280x720 is only accepted progressive, at 50 fps without drop frame or 60 fps
                // with it; interlaced 720 always returns false.
                if (!interlaced)
                {
                    if (fps == 50 && dropframe == false) { videoFormat = VideoFormat.HD720p_50; }
                    else if (fps == 60) { if (dropframe) { videoFormat = VideoFormat.HD720p_5994; } }
                }
            }
            return (videoFormat != VideoFormat.Cinema);
        }

        /// <summary>
        /// Checks if there are any renderer running and if it's disposed.
        /// </summary>
        /// <param name="checkIfDisposed">Control if the renderer object can be disposed.</param>
        /// <exception cref="InvalidOperationException" />
        private void CheckRenderer(bool checkIfDisposed, bool calledByRemoting = false)
        {
            // Local callers get an InvalidOperationException; remoting callers have the error
            // reported through VCommonRemoting2 with the R2D error code instead.
            if (!calledByRemoting)
            {
                if (renderer == null)
                {
                    throw new InvalidOperationException("Renderer is null!");
                }
                if (checkIfDisposed && renderer.IsDisposed)
                {
                    throw new InvalidOperationException("Renderer is disposed!");
                }
            }
            else
            {
                if (renderer == null)
                {
                    CModel.VCommonRemoting2.Exception(Remoting2.SolbeDoremotingError.R2D, "Renderer is null!");
                }
                if (checkIfDisposed && renderer.IsDisposed)
                {
                    CModel.VCommonRemoting2.Exception(Remoting2.SolbeDoremotingError.R2D, "Renderer is disposed!");
                }
            }
        }

        private bool ActivateForRender(int delay)
        {
            const int RETRY = 5;
            const int RETRY_SLEEP = 500;

            // The condition tests retry before decrementing it, so the body runs for retry values
            // 5 down to 0: up to six attempts with 500 ms pauses between failed ones, about 2.5 s
            // in all.
            var retry = RETRY;
            bool activated = false;
            while (retry-- >= 0)
            {
                try
                {
                    // The current item is deactivated and then activated again with the given
                    // delay, so a render item restarts with the new timing.
                    if (renderer.CurrentRenderItem != null)
                    {
                        renderer.CurrentRenderItem.Deactivated(renderer);
                    }
                    if (renderer.CurrentRenderItem != null)
                    {
                        renderer.CurrentRenderItem.Activated(renderer, delay);
                    }
                    activated = true;
                }
                catch
                {
                    // After the sixth failure retry is -1, so the loop ends without sleeping and
                    // activated stays false.
                    if (retry < 0) break;

                    Thread.Sleep(RETRY_SLEEP);
                    continue;
                }

                // No exception:
                break;
            }

            // One render pass is made only after a successful activation; on failure the caller
            // throws.
            if (activated) renderer.Render();

            return activated;
        }


        /// <summary>
        /// IRenderToDisk
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // For .NET Remoting a null lease means this object is never collected by lease expiry
            // while the application domain lives.
            return null;
        }

        void IRenderToDisk.StartRenderToDiskMode()
        {
            CheckRenderer(true, true);
            try
            {
                // The license check throws inside the try, so an exceeded TiS limit is reported
                // through VCommonRemoting2 with the text below, like any other failure.
                if (IInfoExtensions.ShouldStopWorking(LicDetail.TiS, 1))
                {
                    throw new InvalidOperationException(IInfoExtensions.GetExceededMessage(LicDetail.TiS, 1));
                }
                renderer.InitRemoteRenderToDisk();
                VLog.Info(SR.R2D_Module, SR.R2D_started);
            }
            catch (Exception e)
            {
                string text = "Render-to-disk: Could not initialize Remote Render-to-disk mode on the Renderer ";
                CModel.VCommonRemoting2.Exception(e, text);
            }
        }
        void IRenderToDisk.StopRenderToDiskMode()
        {
            CheckRenderer(false, true);
            try
            {
                renderer.DeinitRemoteRenderToDisk();
                VLog.Info(SR.R2D_Module, SR.R2D_stopped);
            }
            catch (Exception e)
            {
                string text = "Render-to-disk: Could not stop Remote Render-to-disk mode on the Renderer  ";
                CModel.VCommonRemoting2.Exception(e, text);
            }
        }
        void IRenderToDisk.StartCommandRecording(ulong when)
        {
            CheckRenderer(true, true);
            try
            {
                // Prepare and capture start are both set to the recording start, so a later remote
                // StartPlayoutToDisk has no prepare frames before capture.
                this.R2DFrameStart = when;
                this.R2DPrepareStart = when;
                renderer.StartRenderToDiskCommandRecording(when);
                VLog.Info(SR.R2D_Module, string.Format(SR.R2D_Command_recording_started, R2DFrameStart));
            }
            catch (Exception e)
            {
                string text = "Render-to-disk: Could not start Remote Commands recording on the Renderer  ";
                CModel.VCommonRemoting2.Exception(e, text);
            }
        }
        void IRenderToDisk.StopCommandRecording(ulong when)
        {
            CheckRenderer(false, true);
            try
            {
                this.R2DFrameStop = when;
                renderer.StopRenderToDiskCommandRecording();
                // Any open render-to-disk stream is also closed when command recording stops.
                this.RenderToDiskEnd();
                VLog.Info(SR.R2D_Module, string.Format(SR.R2D_Command_recording_stopped, R2DFrameStop));
            }
            catch (Exception e)
            {
                string text = "Render-to-disk: Could not stop Remote Commands recording on the Renderer ";
                CModel.VCommonRemoting2.Exception(e, text);
            }
        }
        void IRenderToDisk.ClearRecordedCommands()
        {
            CheckRenderer(true, true);
            try
            {
                renderer.ClearRecordedCommands();
                VLog.Info(SR.R2D_Module, string.Format(SR.R2D_Command_recording_cleared, R2DFrameStop));
            }
            catch (Exception e)
            {
                string text = "Render-to-disk: Could not clear recorded Remote Commands on the Renderer ";
                CModel.VCommonRemoting2.Exception(e, text);
            }
        }
        void IRenderToDisk.StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands)
        {
            (this as IRenderToDisk).StartPlayoutToDisk(frameRate, useTimeBase1001, imageFormat, PlayoutInterlacing.None, (uint)renderer.ProjectFile.Config.Format.Width, (uint)renderer.ProjectFile.Config.Format.Height, outputFolder, baseName, keepAlpha, doNotFireSceneEvents, playbackInteraction, playbackRemoteCommands);
        }
        void IRenderToDisk.StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, uint frameWidth, uint frameHeight, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands)
        {
            (this as IRenderToDisk).StartPlayoutToDisk(frameRate, useTimeBase1001, imageFormat, PlayoutInterlacing.None, frameWidth, frameHeight, outputFolder, baseName, keepAlpha, doNotFireSceneEvents, playbackInteraction, playbackRemoteCommands);
        }
        void IRenderToDisk.StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, PlayoutInterlacing interlaceMode, uint frameWidth, uint frameHeight, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands)
        {
            (this as IRenderToDisk).StartPlayoutToDisk(frameRate, useTimeBase1001, imageFormat, interlaceMode, false, frameWidth, frameHeight, outputFolder, baseName, keepAlpha, doNotFireSceneEvents, playbackInteraction, playbackRemoteCommands);
        }
        void IRenderToDisk.StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, PlayoutInterlacing interlaceMode, bool withAudio, uint frameWidth, uint frameHeight, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands)
        {
            (this as IRenderToDisk).StartPlayoutToDisk(frameRate, useTimeBase1001, imageFormat, interlaceMode, 0, withAudio, frameWidth, frameHeight, outputFolder, baseName, keepAlpha, doNotFireSceneEvents, playbackInteraction, playbackRemoteCommands);
        }
        void IRenderToDisk.StartPlayoutToDisk(int frameRate, bool useTimeBase1001, PlayoutImageFormat imageFormat, PlayoutInterlacing interlaceMode, uint encoderFlags, bool withAudio, uint frameWidth, uint frameHeight, string outputFolder, string baseName, bool keepAlpha, bool doNotFireSceneEvents, bool playbackInteraction, bool playbackRemoteCommands)
        {
            CheckRenderer(true, true);
            progress = 0;

            // Records the requested format for the AdvCodecsGOP license detail before the
            // configuration is checked.
            this.lastConfig_adv_codecs = (imageFormat == PlayoutImageFormat.XDCAMHD422GOP || imageFormat == PlayoutImageFormat.XDCAMIMX) ? 1 : 0;
            this.UpdateIsNotExceeded(LicDetail.AdvCodecsGOP);

            PlayoutConfig2 config = new PlayoutConfig2();
            config.ImageFormat = imageFormat;
            config.InterlaceMode = interlaceMode;
            config.ImageWidth = frameWidth;
            config.ImageHeight = frameHeight;
            config.EncodeFlags = encoderFlags;
            config.OutputFolder = outputFolder;
            config.BaseFilename = baseName;
            config.Alpha = keepAlpha;
            // The boolean maps onto two of the scene event modes: None when set, otherwise
            // OnPrepare.
            if (doNotFireSceneEvents)
            {
                config.FireSceneEventsMode = PlayoutConfig2.SceneEventModes.None;
            }
            else
            {
                config.FireSceneEventsMode = PlayoutConfig2.SceneEventModes.OnPrepare;
            }
            config.CapturedInteraction = playbackInteraction;
            config.CapturedRemoteCommands = playbackRemoteCommands;
            // The frame rate is cast to ushort; the checks then reject a result of 0.
            config.FPS = (ushort)frameRate;
            config.UseTimeBase1001 = useTimeBase1001;
            config.TimingMode = PlayoutConfig2.TimingModes.CustomFPS;
            // The capture window is the one set by StartCommandRecording and StopCommandRecording,
            // with prepare and capture starting on the same frame.
            config.CaptureStartedFrame = R2DFrameStart;
            config.PrepareStartedFrame = R2DFrameStart;
            config.CaptureStoppedFrame = R2DFrameStop;
            config.WriteAudio = withAudio;
            try
            {
                CheckConfig(config);
            }
            catch (Exception e)
            {
                string text = "Render-to-disk: Playout configuration is invalid ";
                CModel.VCommonRemoting2.Exception(e, text);
            }
            VLog.Info(SR.R2D_Module, SR.R2D_started);
            // On the renderer's main thread the job starts directly; on any other thread the
            // configuration is handed to the renderer to start later.
            if (VRenderer.IsMainThread)
            {
                try
                {
                    RenderRecordingToDisk(null, config);
                }
                catch (Exception e)
                {
                    string text = "Render-to-disk: Playout to disk failed ";
                    CModel.VCommonRemoting2.Exception(e, text);
                }
            }
            else
            {
                renderer.ScheduleRenderToDiskPlayout(config);
            }
        }
        void IRenderToDisk.StopPlayoutToDisk()
        {
            // Only sets the flag. The polling task from UpdateProgress sees it, leaves its loop,
            // and its continuation then calls RenderToDiskEnd.
            cancel = true;
        }
        void IRenderToDisk.RendererDuringCommandRecording(bool enableUpdate)
        {
            CheckRenderer(true, true);
            renderer.RendererDuringCommandRecording(enableUpdate);
        }
        double IRenderToDisk.GetPlayoutProgress()
        {
            return this.Progress;
        }

        public IEnumerable<LicDetail> ResponsibleFor()
        {
            // AdvCodecsGOP is the only detail this class reports, matching the one case
            // CheckDetail handles.
            return new LicDetail[]
            {
                LicDetail.AdvCodecsGOP
            };
        }

        public System.Linq.Expressions.Expression Cat(System.Linq.Expressions.Expression inExp, System.Linq.Expressions.Expression thisExp, LicDetail detail)
        {
            if (inExp == null)
            {
                // For a null input expression, builds a call to the private CheckDetail on thisExp
                // with the detail as a constant; for any other input it returns null.
                return System.Linq.Expressions.Expression.Call(thisExp, this.GetType().GetMethod("CheckDetail", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic), System.Linq.Expressions.Expression.Constant(detail));
            }
            return null;
        }
        int CheckDetail(LicDetail detail)
        {
            int res = 0;
            // Any detail other than AdvCodecsGOP throws; for that one the value is 1 or 0,
            // depending on the last requested image format.
            if (detail == LicDetail.AdvCodecsGOP)
            {
                res = this.lastConfig_adv_codecs;
            }
            else 
                throw new Exception($"Can not create info for {detail}.");
            return res;
        }
    }
}
