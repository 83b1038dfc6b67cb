using System;
using System.IO;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Designer
{
    /// <summary>
    /// One playout of the Playout dialog: renders the captured time span of the render window
    /// frame by frame to disk through the kernel's render-to-disk service, as an image sequence in
    /// the chosen folder. Start blocks until done or cancelled and reports its progress (0..100).
    /// </summary>
    internal class Playout
    {
        private readonly PlayoutConfig config;
        private readonly string path;
        private RenderToDisk renderToDisk;
        private EventHandler progressHandler;

        /// <summary>
        /// modules are the scenes shown in the render window; the renderer renders them as they are.
        /// </summary>
        public Playout(PlayoutConfig config, VModule[] modules, string path)
        {
            this.config = config;
            this.path = path;
        }

        /// <summary>
        /// Percent of the frames written so far.
        /// </summary>
        public double Progress
        {
            get { return this.renderToDisk == null ? 0 : this.renderToDisk.Progress; }
        }

        /// <summary>
        /// The render-to-disk service writes image files only, so AVI output is refused with an
        /// exception (the dialog shows it).
        /// </summary>
        public void Start(EventHandler progress, bool noSceneActivate)
        {
            if (this.config.Output == PlayoutOutput.AVI)
                throw new NotSupportedException("The render-to-disk service writes image sequences; choose image output.");
            if (Global.Renderer == null)
                throw new InvalidOperationException("The renderer is not running.");

            int fps = (int)Math.Round(this.config.FPS);
            PlayoutConfig2 cfg = new PlayoutConfig2();
            cfg.OutputFolder = this.path;
            cfg.BaseFilename = this.config.BaseFilename;
            cfg.ImageFormat = this.config.ImageFormat;
            cfg.ImageWidth = (uint)this.config.Width;
            cfg.ImageHeight = (uint)this.config.Height;
            cfg.InterlaceMode = this.config.Interlacing;
            cfg.Alpha = this.config.Alpha;
            cfg.FPS = (ushort)fps;
            cfg.TimingMode = PlayoutConfig2.TimingModes.CustomFPS;
            cfg.FireSceneEventsMode = noSceneActivate ? PlayoutConfig2.SceneEventModes.None : PlayoutConfig2.SceneEventModes.OnStart;
            // The captured span in the renderer's frames: prepared from the frame the capture was armed at, captured
            // from the frame its real capture started at, as many frames as its time takes.
            cfg.CapturedInteraction = this.config.Source == PlayoutSource.Interactive;
            cfg.CapturedTime = this.config.CapturedTime;
            cfg.PrepareStartedFrame = FrameAt(this.config.CaptureStarted);
            cfg.CaptureStartedFrame = FrameAt(this.config.CaptureStartedReal);
            cfg.CaptureStoppedFrame = cfg.CaptureStartedFrame + (ulong)Math.Ceiling(this.config.CapturedTime * fps);
            cfg.DesignerLocal = true;

            this.progressHandler = progress;
            this.renderToDisk = RenderToDisk.Open(Global.Renderer);
            try
            {
                this.renderToDisk.RenderRecordingToDisk(new Zalrafen.Designer.Shared.VProgressEventHandler(this.OnProgress), cfg);
            }
            finally
            {
                this.renderToDisk.Finish();
                this.renderToDisk = null;
            }
        }

        /// <summary>
        /// The renderer's frame at a time of <see cref="PerformanceTimerHard"/> (the capture's clock): as many frames
        /// before its frame now as the time since then takes at its clock's rate, at the earliest its first frame.
        /// </summary>
        private static ulong FrameAt(ulong time)
        {
            ulong frame = Global.Renderer.ClusterFrameCounter;
            ulong back = (ulong)Math.Round(PerformanceTimerHard.GetElapsed(time) * Global.Renderer.ClusterClock.FPS);
            return frame - Math.Min(frame, back);
        }

        private void OnProgress(object sender, Zalrafen.Designer.Shared.VProgressEventArgs e)
        {
            if (this.progressHandler != null) this.progressHandler(this, EventArgs.Empty);
        }

        public void Cancel()
        {
            if (this.renderToDisk != null) this.renderToDisk.Cancel();
        }
    }
}
