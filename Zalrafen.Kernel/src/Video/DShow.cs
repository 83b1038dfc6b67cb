/*
 * Wraps a DirectShow filter graph COM object and keeps a static registry of live graphs, which
 * UpdateAllFrames polls. Each poll drains pending media events through UpdateFrame into
 * OnMediaEvent, and a completion event raises Complete. AudioPlaybackGraph plays a file through a
 * DirectSound renderer and rewinds on completion when Looping is set. MovieGraph routes video into
 * a texture renderer and reads clip size and frame rate from its input pin. A graph registers
 * itself on construction and leaves the registry only in Dispose, which stops the graph and
 * releases its COM interfaces; subclasses release their own filters first.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters;
using System.Diagnostics.CodeAnalysis;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel;

using DevTag = System.Collections.Generic.Dictionary<string, string>;

#pragma warning disable 0169
#pragma warning disable 0649

namespace Zalrafen.Video
{
    /// <summary>
    /// Encapsulates the DirectShow FilterGraph
    /// </summary>
    public class FilterGraph : IDisposable
    {
        /// <summary>
        /// Holds every live graph and is guarded by a lock on the FilterGraph type object; the
        /// constructor adds to it and Dispose removes from it.
        /// </summary>
        static ArrayList allFilterGraphs = new ArrayList();
        static void AddInstance(FilterGraph graph)
        {
            lock (typeof(FilterGraph))
            {
                allFilterGraphs.Add(graph);
            }
        }
        static void RemoveInstance(FilterGraph graph)
        {
            lock (typeof(FilterGraph))
            {
                if (allFilterGraphs.Contains(graph))
                {
                    allFilterGraphs.Remove(graph);
                }
            }
        }

        public static void UpdateAllFrames()
        {
            lock (typeof(FilterGraph))
            {
                // The loop enumerates a snapshot because a Complete handler may dispose a graph,
                // and RemoveInstance can re-enter the lock on the same thread and change the list.
                // Each graph's exceptions are swallowed, so one failing graph doesn't stop the
                // rest.
                foreach (FilterGraph graph in allFilterGraphs.ToArray())
                {
                    try { if (graph != null) graph.UpdateFrame(); }
                    catch { }
                }
            }
        }



        /// <summary>
        /// All of these except clock come from the single graphBuilder object through 'as' casts,
        /// so any can be null; the accessors below check them.
        /// </summary>
        internal DShowInternal.IGraphBuilder graphBuilder;
        internal DShowInternal.IMediaControl mediaControl;
        internal DShowInternal.IMediaEvent mediaEvent;
        internal DShowInternal.IMediaSeeking mediaSeeking;
        internal DShowInternal.IMediaFilter mediaFilter;
        internal DShowInternal.IBasicAudio basicAudio;
        internal DShowInternal.IReferenceClock clock;

        public bool IsSupportedTimeFormat(TimeFormat format)
        {
            if (mediaSeeking != null)
            {
                Guid id = DShowInternal.VEnum.GetID(format);
                // IsFormatSupported returns an HRESULT, and only 0 (S_OK) counts as supported;
                // S_FALSE (1) and errors give false.
                return mediaSeeking.IsFormatSupported(ref id) == 0;
            }
            return false;
        }
        public void SetTimeFormat(TimeFormat format)
        {
            if (mediaSeeking != null)
            {
                Guid id = DShowInternal.VEnum.GetID(format);
                mediaSeeking.SetTimeFormat(ref id);
            }
        }
        public TimeFormat GetTimeFormat()
        {
            if (mediaSeeking != null)
            {
                Guid id;
                mediaSeeking.GetTimeFormat(out id);
                return (TimeFormat)DShowInternal.VEnum.FromID(id, typeof(TimeFormat));
            }
            return TimeFormat.None;
        }

        /// <summary>
        /// DirectShow volume is in hundredths of a decibel, from -10000 (silent) to 0 (full). The
        /// setter clamps, so 500 becomes 0 and -20000 becomes -10000. The getter's 0 without an
        /// audio interface reads the same as full volume.
        /// </summary>
        public int Volume
        {
            get
            {
                if (basicAudio != null)
                {
                    int i; basicAudio.get_Volume(out i);
                    return i;
                }
                return 0;
            }
            set
            {
                if (value < -10000) value = -10000;
                else if (value > 0) value = 0;

                if (basicAudio != null)
                {
                    basicAudio.put_Volume(value);
                }
            }
        }

        /// <summary>
        /// The base graph never applies a transform and reports the identity matrix.
        /// </summary>
        public virtual bool TransformApply { get { return false; } }
        public virtual SlimDX.Matrix TransformMatrix { get { return MatrixEx.Identity; } }

        /// <summary>
        /// Balance runs from -10000 (left only) to 10000 (right only), with 0 centred; values
        /// outside that range are clamped.
        /// </summary>
        public int Balance
        {
            get
            {
                if (basicAudio != null)
                {
                    int i; basicAudio.get_Balance(out i);
                    return i;
                }
                return 0;
            }
            set
            {
                if (value < -10000) value = -10000;
                else if (value > 10000) value = 10000;

                if (basicAudio != null)
                {
                    basicAudio.put_Balance(value);
                }
            }
        }

        /// <summary>
        /// Read only by AudioPlaybackGraph.OnMediaEvent to decide whether to rewind on completion.
        /// </summary>
        private bool looping;
        public bool Looping
        {
            get { return looping; }
            set { looping = value; }
        }


        private bool disposed;


        /// <summary>
        /// Creates a new FilterGraph
        /// </summary>
        public FilterGraph()
        {
            graphBuilder = (DShowInternal.IGraphBuilder)Activator.CreateInstance(DShowInternal.TYPE_FilterGraph);

            mediaControl = graphBuilder as DShowInternal.IMediaControl;
            mediaEvent = graphBuilder as DShowInternal.IMediaEvent;
            mediaSeeking = graphBuilder as DShowInternal.IMediaSeeking;
            mediaFilter = graphBuilder as DShowInternal.IMediaFilter;
            basicAudio = graphBuilder as DShowInternal.IBasicAudio;

            if (mediaFilter != null)
            {
                // Stores the graph's current reference clock when IMediaFilter is available.
                mediaFilter.GetSyncSource(out clock);
            }


            // Because the static list holds a reference, the graph stays reachable and its
            // finalizer cannot run until Dispose removes it.
            AddInstance(this);
        }

        /// <summary>
        /// Adds a new filter to the graph
        /// </summary>
        public void AddFilter(BaseFilter filter, string name)
        {
            graphBuilder.AddFilter(filter.IBaseFilter, name);
        }

        /// <summary>
        /// Removes the filter from the graph
        /// </summary>
        public void RemoveFilter(BaseFilter filter)
        {
            graphBuilder.RemoveFilter(filter.IBaseFilter);
        }

        /// <summary>
        /// Starts the graph
        /// </summary>
        public virtual void Run()
        {
            // These control calls go straight to mediaControl without a null check, so they need a
            // graph that has not been disposed.
            mediaControl.Run();
        }

        /// <summary>
        /// Stops the graph
        /// </summary>
        public virtual void Stop()
        {
            mediaControl.Stop();
        }
        /// <summary>
        /// Stops the graph when ready
        /// </summary>
        public virtual void StopWhenReady()
        {
            mediaControl.StopWhenReady();
        }

        /// <summary>
        /// Pauses the graph
        /// </summary>
        public virtual void Pause()
        {
            mediaControl.Pause();
        }


        /// <summary>
        /// Disposes all interfaces and releases the graph
        /// </summary>
        ~FilterGraph()
        {
            Dispose(false);
        }


        /// <summary>
        /// Disposes all interfaces and releases the graph
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag is set first, so a second call returns at once; clearing
            // evComplete stops Complete from firing during or after teardown.
            if (disposed) return;
            try
            {
                disposed = true;

                evComplete = null;

                // The graph is stopped and aborted before its interfaces are released.
                mediaControl.Stop();
                graphBuilder.Abort();

                int i;
                // Each loop calls ReleaseComObject until it returns 0, so the runtime wrapper's
                // count reaches zero however many references it had gathered.
                if (mediaControl != null) { do { i = Marshal.ReleaseComObject(mediaControl); } while (i > 0); }
                mediaControl = null;

                if (mediaEvent != null) { do { i = Marshal.ReleaseComObject(mediaEvent); } while (i > 0); }
                mediaEvent = null;

                if (mediaSeeking != null) { do { i = Marshal.ReleaseComObject(mediaSeeking); } while (i > 0); }
                mediaSeeking = null;

                if (graphBuilder != null) { do { i = Marshal.ReleaseComObject(graphBuilder); } while (i > 0); }
                graphBuilder = null;

                if (basicAudio != null) { do { i = Marshal.ReleaseComObject(basicAudio); } while (i > 0); }
                basicAudio = null;

                // Any exception during teardown is swallowed by the catch below.
                System.GC.Collect();
            }
            catch (Exception)
            {
            }

            // This sits outside the try, so the graph leaves the registry even if releasing fails.
            RemoveInstance(this);
        }


        /// <summary>
        /// Updates the current frame
        /// </summary>
        public virtual bool UpdateFrame()
        {
            try
            {
                IntPtr param1, param2;
                DShowInternal.EvCode evCode;

                // A timeout of 0 makes GetEvent non-blocking; a nonzero HRESULT (empty queue) or
                // an event code of 0 ends the loop. The finally frees each event's parameters even
                // when the handler throws.
                while (mediaEvent.GetEvent(out evCode, out param1, out param2, 0) == 0 && evCode != 0)
                {
                    try
                    {
                        OnMediaEvent(evCode, param1, param2);
                    }
                    finally
                    {
                        mediaEvent.FreeEventParams(evCode, param1, param2);
                    }
                }
            }
            catch (Exception)
            {
            }
            // The base class always reports false; exceptions, including those after disposal, are
            // swallowed above.
            return false;
        }

        EventHandler evComplete;
        /// <summary>
        /// Called when filtergraph hits the end
        /// </summary>
        public event EventHandler Complete
        {
            // Synchronized accessors lock on the instance, so handlers added or removed on
            // different threads don't lose each other.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                evComplete = (EventHandler)Delegate.Combine(evComplete, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                evComplete = (EventHandler)Delegate.Remove(evComplete, value);
            }
        }

        /// <summary>
        /// Only a completion event raises Complete, on whatever thread called UpdateFrame.
        /// </summary>
        internal virtual void OnMediaEvent(DShowInternal.EvCode evCode, IntPtr p1, IntPtr p2)
        {
            if (evCode == DShowInternal.EvCode.Complete)
            {
                if (evComplete != null) evComplete(this, EventArgs.Empty);
            }
        }

        public virtual ResourceMemoryLoad GetResourceMemoryLoad()
        {
            return ResourceMemoryLoad.Unknown;
        }
    }

    /// <summary>
    /// Used to playback an audio file using DShow
    /// </summary>
    public class AudioPlaybackGraph : FilterGraph
    {
        /// <summary>
        /// Seeking is offered only when the graph ends up in this format, whose units are 100
        /// nanoseconds.
        /// </summary>
        static readonly Guid SUITABLE_TIMEFORMAT = new Guid("7b785574-8c82-11cf-bc0c-00aa00ac74f6");	// TIME_FORMAT_MEDIA_TIME

        DShowInternal.IBaseFilter audioRenderer;
        bool canSeek;

        public bool CanSeek { get { return canSeek; } }

        /// <summary>
        /// Creates a new AudioPlaybackGraph
        /// </summary>
        public AudioPlaybackGraph(string file)
        {
            try
            {
                // The DirectSound renderer is added before RenderFile, so the graph can connect
                // the file's audio stream to it.
                audioRenderer = (DShowInternal.IBaseFilter)Activator.CreateInstance(DShowInternal.TYPE_DSoundRender);

                graphBuilder.AddFilter(audioRenderer, "DSoundRender");
                graphBuilder.RenderFile(file, null);

                // The code tries to switch to media time and ignores a failed switch, then
                // re-reads the format. canSeek is true only if the graph really ended up in media
                // time, and stays false when either interface is missing.
                if (mediaSeeking != null && mediaControl != null)
                {
                    // check for time formats
                    Guid guid;
                    mediaSeeking.GetTimeFormat(out guid);
                    if (guid != SUITABLE_TIMEFORMAT)
                    {
                        try
                        {
                            guid = SUITABLE_TIMEFORMAT;
                            mediaSeeking.SetTimeFormat(ref guid);
                        }
                        catch
                        {
                        }
                    }

                    mediaSeeking.GetTimeFormat(out guid);
                    canSeek = guid == SUITABLE_TIMEFORMAT;
                }
            }
            catch
            {
                // Any failure disposes the partly built graph, which unregisters it, and rethrows
                // with the original stack.
                Dispose();
                throw;
            }
        }


        /// <summary>
        /// Disposes all interfaces and releases the graph
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The renderer is released before the base tears down the graph; nulling it makes a
            // repeated call skip this step.
            if (audioRenderer != null) { var cnt = 0; do { cnt = Marshal.ReleaseComObject(audioRenderer); } while (cnt > 0); }
            audioRenderer = null;

            base.Dispose(disposing);
        }

        internal override void OnMediaEvent(DShowInternal.EvCode evCode, IntPtr p1, IntPtr p2)
        {
            // On completion with Looping set, the current position is moved to 0 and the stop
            // position is left as it was.
            if (evCode == DShowInternal.EvCode.Complete && Looping && mediaSeeking != null)
            {
                long lpos = 0;
                mediaSeeking.SetPositions(
                    ref lpos, DShowInternal.SeekingFlags.AbsolutePositioning,
                    ref lpos, DShowInternal.SeekingFlags.NoPositioning);
            }

            // Complete is raised even when looping, so handlers see the end of every pass.
            base.OnMediaEvent(evCode, p1, p2);
        }
    }

    /// <summary>
    /// Used to playback a movie file using DShow
    /// </summary>
    public class MovieGraph : FilterGraph
    {
        /// <summary>
        /// The custom filter that renders decoded frames into a Direct3D texture; it is null after
        /// Dispose.
        /// </summary>
        TextureRenderer renderer;
        BaseFilter audioOutput;

        InterlaceMode interlace;
        SlimDX.Direct3D9.Device device;
        System.Drawing.Size clipSize;
        float fps;

        public SlimDX.Direct3D9.Device Device
        {
            get { return device; }
            set
            {
                // The device is forwarded to the renderer only when it actually changes.
                if (device != value)
                {
                    device = value;
                    renderer.Device = value;
                }
            }
        }


        public SlimDX.Direct3D9.Texture Texture
        {
            get { return renderer.Texture; }
        }

        public override bool UpdateFrame()
        {
            // Once the renderer is gone, events are no longer drained either. Otherwise the latest
            // frame is pushed to the texture before pending events are handled.
            if (renderer == null) return false;
            renderer.UpdateFrame();
            return base.UpdateFrame();
        }

        public System.Drawing.Size ClipSize { get { return clipSize; } }
        public float FPS { get { return fps; } }

        public void DeviceReset(SlimDX.Direct3D9.Device device)
        {
            // These forward device loss and reset to the renderer and need a graph that has not
            // been disposed.
            renderer.DeviceReset(device);
        }

        public void DeviceLost(SlimDX.Direct3D9.Device device)
        {
            renderer.DeviceLost(device);
        }

        /// <summary>
        /// Creates a new MovieGraph
        /// </summary>
        public MovieGraph(SlimDX.Direct3D9.Device device, AudioOutputDevice dev, string file, bool forceAlpha, InterlaceMode interlace)
        {
            try
            {
                this.interlace = interlace;


                // The renderer is added before RenderFile, so the graph connects the file's video
                // stream to it.
                renderer = new TextureRenderer(device, null, forceAlpha, interlace);
                AddFilter(renderer, "Zalrafen Texture Renderer");

                // Audio is optional; a failure to create or add the output filter is logged, and
                // playback continues without it.
                try
                {
                    // Create and configure the audio output
                    if (dev != null)
                    {
                        audioOutput = dev.CreateFilter();
                        AddFilter(audioOutput, "Audio Output");
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("Movie", "Unable to initialize Audio device", ex, VPopup.Never);
                }

                
                graphBuilder.RenderFile(file, null);

                DShowInternal.IPin conn = null;
                try
                {
                    renderer.Pins[0].IPin.ConnectedTo(out conn);
                }
                catch { /* will generate an exception in case nothing is connected (yes, really..) */ }
                // A null connection on the renderer's first input pin means RenderFile found no
                // path to it; the throw reaches the outer catch, which disposes the graph.
                if (conn == null)
                {
                    throw new Exception("Unable to connect pin to TextureRenderer. Missing a codec?");
                }

                try
                {
                    // Size and rate are best effort; if reading the media type fails they stay
                    // Empty and 0.
                    clipSize = System.Drawing.Size.Empty;
                    fps = 0f;

                    DShowInternal.AM_MEDIA_TYPE type;
                    renderer.Pins[0].IPin.ConnectionMediaType(out type);
                    Video.MediaType stype = new MediaType(type);

                    clipSize = new System.Drawing.Size(stype.Width, stype.Height);
                    // AvgTimePerFrame is in 100-nanosecond units, so 400000 gives 1e7/400000 = 25
                    // fps, and 333667 gives 29.97 after rounding to two decimals.
                    fps = (float)Math.Round(1e7 / stype.AvgTimePerFrame, 2);
                }
                catch (Exception ex)
                {
                    VLog.Warning("Movie", "Couldn't determine frame size/rate", ex, VPopup.Never);
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Disposes all interfaces and releases the graph
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            int i = 0;
            if (renderer != null)
            {
                // The renderer's filter interface is released down to zero first; the Release
                // below balances the reference that GetIUnknownForObject adds. The renderer is
                // then disposed before the base tears down the graph.
                do { i = Marshal.ReleaseComObject(renderer.IBaseFilter); } while (i > 0);

                i = Marshal.Release(Marshal.GetIUnknownForObject(renderer));

                renderer.Dispose();
            }
            renderer = null;

            base.Dispose(disposing);
        }

        internal override void OnMediaEvent(DShowInternal.EvCode evCode, IntPtr p1, IntPtr p2)
        {
            // Adds nothing to the base handling, so Complete is raised the same way as in
            // FilterGraph.
            base.OnMediaEvent(evCode, p1, p2);
        }
        public override ResourceMemoryLoad GetResourceMemoryLoad()
        {
            // The renderer's load is reported while it exists; after disposal the base's Unknown
            // is returned.
            if (renderer != null) return renderer.GetResourceMemoryLoad();
            return base.GetResourceMemoryLoad();
        }
    }
}
