/*
 * Wraps a native media library behind managed video and audio player objects, plus waveform
 * buffers that can be drawn from them. ClipEngine owns two lists of players: NewVideoPlayer and
 * NewAudioPlayer add to them, DeleteVideoPlayer and DeleteAudioPlayer remove and dispose, and
 * Dispose tears down all remaining players before the native library is shut down. A host calls
 * Tick once per frame; it advances every video player, ticks all native audio players at most once
 * per distinct cluster clock value, and refreshes the editors when any waveform status changed.
 * Each player keeps managed snapshots of native info and stats that are refreshed by UpdateState,
 * and most properties read those snapshots rather than calling native code. The nested FFAPI class
 * holds the P/Invoke declarations and the structs and enums whose layout must match the native
 * side.
 */
namespace Zalrafen.Video
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Runtime.InteropServices;
    using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel;

    /// <summary>
    /// Lifetime is constructor (native init and empty lists), any number of Tick and player
    /// create/delete calls, then Dispose (players first, native exit last). The instance itself is
    /// the lock object for the player lists, so Tick, NewVideoPlayer, DeleteVideoPlayer,
    /// NewAudioPlayer and DeleteAudioPlayer are serialised against each other.
    /// </summary>
    public class ClipEngine : IDisposable
    {
        #region creation and disposal

        /// <summary>
        /// Created in InitFFmpeg and never replaced; the null checks in Dispose and Tick only
        /// matter if construction failed before the lists were assigned.
        /// </summary>
        private List<VideoPlayer> videoPlayers;
        private List<AudioPlayer> audioPlayers;
        /// <summary>
        /// Last cluster clock for which TickAllAudioPlayers ran; starts null so the very first Tick
        /// always differs from it and triggers the native audio tick.
        /// </summary>
        private long? prevClusterclock = null;

        public ClipEngine()
        {
            InitFFmpeg();
        }

        /// <summary>
        /// Players are deleted before CloseFFmpeg because deleting them calls into the native
        /// library, which must still be initialised.
        /// </summary>
        public void Dispose()
        {
            if (videoPlayers != null)
            {
                // Iterates a copy because DeleteVideoPlayer removes the player from the list, and
                // removing from a List while enumerating it directly would throw.
                foreach (var v in videoPlayers.ToArray())
                    DeleteVideoPlayer(v);
            }
            if (audioPlayers != null)
            {
                foreach (var a in audioPlayers.ToArray())
                    DeleteAudioPlayer(a);
            }
            CloseFFmpeg();
        }

        #endregion


        #region tick

        /// <summary>
        /// Runs the whole frame update under the engine lock so players cannot be added or removed
        /// mid-iteration. Order is: video players first, then the shared native audio tick, then
        /// the waveform change check, then the managed audio player snapshots, so the audio
        /// snapshots read state produced by this frame's native tick.
        /// </summary>
        public void Tick(long clusterclock)
        {
            lock (this)
            {
                if (videoPlayers != null && videoPlayers.Count > 0)
                {
                    foreach (var v in videoPlayers)
                        v.Tick(clusterclock);
                }

                // Guards against calling the native audio tick twice for the same clock value. For
                // example, Tick(100), Tick(100), Tick(101) runs TickAllAudioPlayers on the first
                // and third call only; the video and audio player loops still run on all three.
                if (prevClusterclock != clusterclock)
                {
                    prevClusterclock = clusterclock;
                    FFAPI.TickAllAudioPlayers();
                }

                // A non-zero result from the native side means some waveform changed status since
                // it was last asked; the editors are then refreshed, and the null-conditional
                // skips this when no bridge is set.
                if (FFAPI.AnyWaveformStatusChanged() != 0)
                    Global.GLOBALBRIDGE?.RefreshEditors(this, false);

                // Each managed AudioPlayer only copies native info, error and position into its
                // fields here; the actual audio advance happened in TickAllAudioPlayers above.
                if (audioPlayers != null && audioPlayers.Count > 0)
                {
                    foreach (var a in audioPlayers)
                        a.Tick(clusterclock);
                }
            }
        }

        #endregion

        #region FFamp Init/Exit

        /// <summary>
        /// The lists are created before the native init call, so even if native init throws,
        /// Dispose and Tick can still see non-null lists.
        /// </summary>
        private void InitFFmpeg()
        {
            videoPlayers = new List<VideoPlayer>();
            audioPlayers = new List<AudioPlayer>();
            FFAPI.InitFfmpeg();
        }

        private void CloseFFmpeg()
        {
            FFAPI.ExitFfmpeg();
        }

        static string _FFmpegLicense = null;
        /// <summary>
        /// Lazily asks the native library for its license text and caches it in a static field for
        /// the process. The buffer starts at 32768 bytes and grows by 8192 each time GetLicenseInfo
        /// returns 0, so a text that does not fit tries 32768, then 40960, then 49152 bytes and so
        /// on until it fits.
        /// </summary>
        public static string FFmpegLicense
        {
            get
            {
                if (_FFmpegLicense == null)
                {
                    var n = (32768);

                    while (true)
                    {
                        // A fresh unmanaged buffer is allocated on every attempt because its size
                        // changes between iterations; the finally block frees each one whether the
                        // native call succeeds, fails or throws.
                        var p = Marshal.AllocCoTaskMem(n);
                        try
                        {
                            if (FFAPI.GetLicenseInfo(p, n) != 0)
                            {
                                // The text is read as a null-terminated UTF-16 string and copied
                                // into a managed string before the finally block frees the buffer,
                                // so the cached value does not depend on the freed memory.
                                _FFmpegLicense = Marshal.PtrToStringUni(p);
                                break;
                            }
                            else
                                n += 8192;
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(p);
                        }
                    }
                }
                return _FFmpegLicense;
            }
        }

        #endregion

        #region Video Player Support

        /// <summary>
        /// Passed unchanged to the native config as OverrideColorSpace; UnknownOrAuto (0) leaves
        /// the choice to the decoder, the others force a specific colour space.
        /// </summary>
        public enum AVColorSpace
        {
            UnknownOrAuto = 0,
            RGB = 1,
            BT601 = 2,
            BT709 = 3,
            SMPTE240M = 4,
            FCC = 5,
        }

        /// <summary>
        /// Packs two independent settings into one value: the low nibble (GammaMask 0x0F) holds one
        /// gamma choice and the high nibble (PremulMask 0xF0) one premultiply choice. The nibble
        /// values are numbered choices, not single bits, so combine at most one from each group;
        /// for example GammaSrgb | PremulByFile gives 0x23, and masking that with GammaMask gives
        /// back 0x03.
        /// </summary>
        [Flags]
        public enum AVGammaAndPremul
        {
            GammaMask = 0x0F,
            GammaUnspecified = 0x01,
            GammaAuto = 0x02,
            GammaSrgb = 0x03,
            Gamma2_2 = 0x04,
            GammaLinear = 0x05,
            GammaNormalMap = 0x06,
            GammaHeightmapSoft = 0x07,
            GammaHeightmapHard = 0x08,

            PremulMask = 0xF0,
            PremulPreserve = 0x10,
            PremulByFile = 0x20,
            PremulAlways = 0x30,
        }

        /// <summary>
        /// The player is constructed inside the lock so that it is in the list before any
        /// concurrent Tick can run; its native player and control handles are created in the
        /// VideoPlayer constructor.
        /// </summary>
        internal IVideoPlayer NewVideoPlayer(Guid id)
        {
            lock (this)
            {
                var player = new VideoPlayer(id);
                videoPlayers.Add(player);
                return player;
            }
        }

        /// <summary>
        /// A player not created by this engine, or already deleted, fails the Contains check and is
        /// ignored, so calling this twice for the same player only disposes it once.
        /// </summary>
        internal void DeleteVideoPlayer(IVideoPlayer player)
        {
            lock (this)
            {
                if (videoPlayers.Contains(player))
                {
                    videoPlayers.Remove(player as VideoPlayer);
                    (player as VideoPlayer).Dispose();
                }
            }
        }


        /// <summary>
        /// Pairs a native player handle with a control handle created on it; the control handle
        /// drives playback (play direction, seek, loop, timeline control) and the player handle is
        /// used for state, info, stats, metadata and waveforms. The shown texture wrapper is kept
        /// for the player's whole life and only has its handle swapped: to a decoded frame when one
        /// is available, otherwise to a placeholder texture.
        /// </summary>
        private class VideoPlayer : IVideoPlayer, IWaveformProvider
        {
            #region variables

            /// <summary>
            /// Native handles typed as int-based enums; 0 is NULL and the code treats any value
            /// greater than 0 as live.
            /// </summary>
            FFAPI.AVPlayerHandle player;
            FFAPI.AVControlHandle control;

            /// <summary>
            /// Snapshots filled by UpdateState; most public properties read these, so they can lag
            /// the native state by up to one UpdateState call.
            /// </summary>
            FFAPI.AVPlayerInfo info;
            FFAPI.AVPlayerStats stats;
            FFAPI.AVPlayerState state;
            /// <summary>
            /// Error shown to callers; UpdateState refreshes it from native state unless it is
            /// FileNotFound, which stays until changed through the ErrorCode setter.
            /// </summary>
            AVError errorCode;
            /// <summary>
            /// Metadata as (stream index, prefix, key, value) tuples, filled once per load in
            /// UpdateState and reset to null by Load and Unload.
            /// </summary>
            List<Tuple<int, string, string, string>> metadata;

            VTexture texture;
            /// <summary>
            /// Placeholder texture shown whenever there is no decoded frame; the handle is looked
            /// up from emptyTextureImage and replaced by SetEmptyTexture.
            /// </summary>
            TextureHandle emptyTexture;
            DeviceTexResource emptyTextureImage = DeviceTexResource.DefaultEmptyMovieTexture;
            /// <summary>
            /// Latched true by Tick whenever the wrapper's handle is swapped, and cleared only by
            /// CheckTextureChangeAndReset.
            /// </summary>
            bool textureChanged = false;
            public Guid ID { get { return id; } set { id = value; } }
            Guid id;

            PlayMode AutoPlay;
            /// <summary>
            /// AutoPlay and AsyncFlag are copied from the last Load and used when the player is
            /// re-enabled. TriedLoading is true between Load and Unload and gates the Enabled
            /// setter; JustLoaded makes the first enable after a load restart playback even when
            /// unflushing reports nothing.
            /// </summary>
            bool AsyncFlag, TriedLoading;
            public bool JustLoaded;

            WaveForm waveForm;
            #endregion


            #region get/set/init/dispose

            internal FFAPI.AVPlayerHandle PlayerHandle { get { return this.player; } }
            internal FFAPI.AVControlHandle ControlHandle { get { return control; } }
            /// <summary>
            /// The control handle is created from the new player handle, so the player must exist
            /// first. The wrapper starts on the default placeholder, and UpdateState fills the
            /// snapshots so properties have values before any Load.
            /// </summary>
            public VideoPlayer(Guid id)
            {
                this.id = id;
                player = FFAPI.NewAVPlayer();
                control = FFAPI.NewAVControl(player);
                emptyTexture = EngineApi.GetTexResource(emptyTextureImage);
                texture = new VTexture(emptyTexture);
                texture.DontDestoryTextureHandle = true;
                UpdateState();
            }

            /// <summary>
            /// Only the placeholder is swapped. If the wrapper currently shows the old placeholder
            /// it is moved to the new one (as a black/empty update); if it shows a decoded frame it
            /// is left alone and the new placeholder appears the next time there is no frame.
            /// </summary>
            public void SetEmptyTexture(DeviceTexResource newImage)
            {
                if (newImage != emptyTextureImage)
                {
                    var oldHandle = emptyTexture.Handle;
                    emptyTexture = EngineApi.GetTexResource(newImage);
                    emptyTextureImage = newImage;
                    // Compared by raw handle value taken before emptyTexture was overwritten,
                    // since after the assignment the old handle is no longer reachable through the
                    // field.
                    if (texture.Handle.Handle == oldHandle)
                        texture.UpdateHandle(emptyTexture, true);
                }
            }

            /// <summary>
            /// Per-frame update called by ClipEngine.Tick under the engine lock. It ticks the
            /// native control, asks for the frame for this cluster clock when playback is enabled,
            /// swaps the wrapper's handle when the result differs, and then refreshes the snapshots
            /// if the player lock is free.
            /// </summary>
            public void Tick(long clusterclock)
            {
                FFAPI.AVControlTick(control); //(internal control tick)
                var oldTexture = texture != null ? texture.Handle : TextureHandle.Null;
                var newTexture = oldTexture;
                // The placeholder is turned into a null handle before it is handed to the native
                // update, so the native side is only ever given one of its own frames or null,
                // never the placeholder.
                if (newTexture.Handle == emptyTexture.Handle) newTexture = TextureHandle.Null;

                if (Enabled)
                {
                    var cctick = MachineManager.LocalInternal.Renderer.ClusterClock.GetCurrentClockMessage(); //hack what we really need is the local fps but this is the same value as the fps of the currently started renderer
                    // The arguments are the cluster clock, the field to show, 1 when the renderer
                    // forces sync validation (passed as the native rendertodisk parameter), and
                    // the frame rate of the current cluster clock message as numerator and
                    // denominator. The texture is passed by ref and receives the frame to show, or
                    // null when there is none.
                    FFAPI.AVControlUpdateVideo(control, clusterclock, MachineManager.LocalInternal.LockedField, MachineManager.LocalInternal.Renderer.ForceSyncValidation ? 1 : 0, cctick.RateNum, cctick.RateDen, ref newTexture);
                }

                var SetBlack = false;
                // No frame (disabled player, nothing decoded yet, or null returned) falls back to
                // the placeholder, and SetBlack tells the wrapper that this is an empty image
                // rather than video.
                if (newTexture.IsNull)
                {
                    newTexture = emptyTexture;
                    SetBlack = true;
                }
                // Only a real change of handle touches the wrapper and raises textureChanged, so
                // consumers polling CheckTextureChangeAndReset see one change per swap, not one
                // per frame.
                if (!newTexture.Equals(oldTexture))
                {
                    texture.UpdateHandle(newTexture, SetBlack);
                    textureChanged = true;
                }

                bool _lock = false;
                try
                {
                    // TryEnter rather than lock, so the engine-wide tick is not held up while
                    // another thread is inside Load, Unload or UpdateState on this player; in that
                    // case the snapshots are simply refreshed on a later tick.
                    System.Threading.Monitor.TryEnter(this, ref _lock);
                    if (_lock)
                        UpdateState();
                }
                finally
                {
                    if (_lock)
                        System.Threading.Monitor.Exit(this);
                }
            }

            /// <summary>
            /// Reads and clears the latch in one call, so each texture swap is reported to exactly
            /// one caller.
            /// </summary>
            public bool CheckTextureChangeAndReset()
            {
                var ret = textureChanged;
                textureChanged = false;
                return ret;
            }

            /// <summary>
            /// Refreshes stats, state, error and info from the native player under the player lock.
            /// Updating the waveform happens after the lock is released and works on a local copy
            /// of the field, so a concurrent DisposeWaveform that nulls the field cannot cause a
            /// null dereference here.
            /// </summary>
            public void UpdateState()
            {
                lock (this)
                {
                    FFAPI.GetAVPlayerStats(player, out stats);
                    // While errorCode is FileNotFound, state and errorCode are not refreshed, so
                    // that error stays visible until something sets ErrorCode to another value;
                    // stats and info are still read.
                    if (errorCode != AVError.FileNotFound)
                    {
                        errorCode = AVError.Ok;
                        state = FFAPI.GetAVPlayerState(player);
                        if (state == FFAPI.AVPlayerState.PS_Error)
                            errorCode = (AVError)FFAPI.GetAVPlayerError(player);
                        else
                            errorCode = AVError.Ok;
                    }
                    FFAPI.GetAVPlayerInfo(player, out info);

                    // Metadata is read once per load, as soon as the state has reached
                    // PS_LoadMetadata or any later state in the enum order. The loop asks for
                    // index 0, 1, 2 and so on and stops at the first index for which the native
                    // call returns 0, so a file with three entries produces three tuples.
                    if ((metadata == null) && state >= FFAPI.AVPlayerState.PS_LoadMetadata)
                    {
                        metadata = new List<Tuple<int, string, string, string>>();
                        FFAPI.MetadataInfo mi;
                        for (int i = 0; FFAPI.GetAVPlayerMetadata(player, i, out mi) != 0; i++)
                            metadata.Add(new Tuple<int, string, string, string>(mi.Stream, mi.Prefix, mi.Key, mi.Value));
                    }
                }

                var w = waveForm;
                if (w != null) w.UpdateInfo();
            }

            /// <summary>
            /// Release order matters: the waveform was created from the player handle and is freed
            /// first, then the control (created from the player), then the player itself. Handles
            /// are reset to NULL after deletion, so a second Dispose skips the native deletes.
            /// </summary>
            public void Dispose()
            {
                DisposeWaveform();

                if (control > 0)
                    FFAPI.DeleteAVControl(control);
                control = FFAPI.AVControlHandle.NULL;

                if (player > 0)
                    FFAPI.DeleteAVPlayer(player);
                player = FFAPI.AVPlayerHandle.NULL;

                if (texture != null)
                {
                    texture.Dispose();
                    texture = null;
                }
            }

            #endregion

            #region waveform
            /// <summary>
            /// True only while a waveform object exists; it does not say whether the waveform has
            /// finished decoding.
            /// </summary>
            public bool HasWaveform { get { return waveForm != null; } }

            /// <summary>
            /// Creates the waveform lazily, and only for a live handle whose state counts as
            /// Loaded; otherwise it returns the existing waveform or null. Later calls return the
            /// same object until Load, Unload-driven disposal or Dispose drops it.
            /// </summary>
            public IWaveForm GetWaveForm()
            {
                if (waveForm == null && player > 0 && Loaded)
                    waveForm = new WaveForm(this);

                return waveForm;
            }

            public void OnWaveformStatusChanged(object sender, EventArgs e)
            {
            }

            /// <summary>
            /// Returns whether a waveform existed, so Load can recreate one for a caller that had
            /// it before.
            /// </summary>
            private bool DisposeWaveform()
            {
                if (waveForm != null)
                {
                    waveForm.Dispose();
                    waveForm = null;
                    return true;
                }
                return false;
            }
            #endregion


            #region state control functions

            public void SetSceneActive(bool active)
            {
                if (player > 0)
                    FFAPI.SetAVPlayerSceneActive(player, active ? 1 : 0);
            }

            /// <summary>
            /// Both paths first set play direction 0. With audio, the player is force-paused and
            /// moved by timeline control to the converted tick. Without audio, the pause is
            /// released and a plain seek in seconds is used. Seconds are converted with the current
            /// deinterlace on/off flag and the locked field, so interlaced material lands on a
            /// field-accurate tick.
            /// </summary>
            public void Scrub(float position, bool withAudio)
            {
                if (control > 0)
                {
                    FFAPI.AVControlPlay(control, 0);
                    int deinterlace = DeInterlace == DeInterlaceMode.Off ? 0 : 1;
                    int field = MachineManager.LocalInternal.LockedField;
                    if (withAudio)
                    {
                        FFAPI.AVControlForcePause(control, true);
                        FFAPI.AVControlTimelineControl(control, FFAPI.AVControlSecondsToTick(control, position, deinterlace, field));
                    }
                    else
                    {
                        FFAPI.AVControlForcePause(control, false);
                        FFAPI.AVControlSeekInSeconds(control, position, deinterlace, field);
                    }
                }
            }

            /// <summary>
            /// Stops the current direction, releases any forced pause and moves the timeline to the
            /// given seconds, converted with the same deinterlace and field arguments as Scrub.
            /// </summary>
            public void PlayAt(float position)
            {
                if (control > 0)
                {
                    FFAPI.AVControlPlay(control, 0);
                    FFAPI.AVControlForcePause(control, false);
                    int deinterlace = DeInterlace == DeInterlaceMode.Off ? 0 : 1;
                    int field = MachineManager.LocalInternal.LockedField;
                    FFAPI.AVControlTimelineControl(control, FFAPI.AVControlSecondsToTick(control, position, deinterlace, field));
                }
            }

            public void Pause()
            {
                if (control > 0)
                {
                    FFAPI.AVControlForcePause(control, true);
                }
            }

            /// <summary>
            /// Like PlayAt but only while Enabled (state Play or Seek) and without setting play
            /// direction to 0 first, so it does nothing while the player is flushed or still
            /// loading.
            /// </summary>
            public void Animate(float position)
            {
                if (control > 0 && Enabled)
                {
                    FFAPI.AVControlForcePause(control, false);
                    int deinterlace = DeInterlace == DeInterlaceMode.Off ? 0 : 1;
                    int field = MachineManager.LocalInternal.LockedField;
                    FFAPI.AVControlTimelineControl(control, FFAPI.AVControlSecondsToTick(control, position, deinterlace, field));
                }
            }
            #endregion

            #region functions

            /// <summary>
            /// Stored by Load and read when converting seconds to ticks; any mode other than Off
            /// counts as deinterlaced for those conversions.
            /// </summary>
            public DeInterlaceMode DeInterlace { get; set; }

            public bool DeInterlaceOddLines { get { return stats.DeInterlaceOddLines != 0; } }

            public int DeInterlaceField { get { return stats.DeInterlaceField; } }

            /// <summary>
            /// The getter asks the native player directly, not the snapshot, and is true only in
            /// PS_Play or PS_Seek. Setting true after a Load unflushes the control; if that reports
            /// a change, or this is the first enable since Load, playback is restarted according to
            /// AutoPlay and, for synchronous loads, waits in Sync. Setting false flushes the
            /// control. Before any Load, or after Unload, the setter does nothing.
            /// </summary>
            public bool Enabled
            {
                get
                {
                    var state = FFAPI.GetAVPlayerState(player);
                    return (state == FFAPI.AVPlayerState.PS_Play) || (state == FFAPI.AVPlayerState.PS_Seek);
                }
                set
                {
                    if (!TriedLoading) return;
                    if (value)
                    {
                        if (FFAPI.AVControlUnflush(control) != 0 || JustLoaded)
                        {
                            JustLoaded = false;
                            if (AutoPlay != PlayMode.Pause)
                                Restart(AutoPlay);
                            else FFAPI.AVControlPlay(control, 0);

                            if (!AsyncFlag)
                                Sync();
                        }
                    }
                    else
                    {
                        FFAPI.AVControlFlush(control);
                    }
                }
            }

            /// <summary>
            /// Uses the enum order of AVPlayerState: PS_Play, PS_Seek and PS_WaitForStream all
            /// count as loaded, while PS_LoadInfo and earlier do not.
            /// </summary>
            public bool Loaded { get { return FFAPI.GetAVPlayerState(player) >= FFAPI.AVPlayerState.PS_Play; } }

            public bool IsReady { get { return FFAPI.GetAVControlStatus(control).HasFlag(FFAPI.AVControlStatus.CS_IsReady); } }

            public bool IsPlaying { get { return FFAPI.GetAVControlStatus(control).HasFlag(FFAPI.AVControlStatus.CS_IsPlaying); } }

            /// <summary>
            /// Configures and starts loading a clip under the player lock. The steps are: drop any
            /// waveform, remember the playback options, build the native config and buffer
            /// parameters from the arguments, reset the snapshots, set loop points and mode, load,
            /// optionally start playing and wait, then recreate the waveform if one existed. Loop
            /// points are set before AVControlLoad so the load already uses them.
            /// </summary>
            public void Load(
                MovieClipBufferMode mode,
                int bufferCount,
                string filenameOrUri, bool mipmaps,
                int videoStream, uint audioStreamMask,
                PlayMode autoplay,
                bool async, bool stream,
                float clipstart, float loopstart, float loopend, float clipend,
                LoopMode loop,
                bool enabled,
                DeInterlaceMode deinterlace,
                AVColorSpace colorspace,
                OverrideColorRange colorrange,
                bool disableThreading, bool disableCompensation,
                bool ignoreDuration,
                bool deClick,
                string displayName,
                int imageSeqStartSearchIndex,
                int imageSeqStartSearchRange,
                GammaAndPremul hint,
                NullTextureImage nullTexture,
                float overrideframerate,
                bool mergeAudio,
                uint overrideBufferSize)
            {
                lock (this)
                {

                    var wasWaveform = DisposeWaveform();

                    TriedLoading = true;
                    // Set before loading so the first Enabled = true after this call restarts
                    // playback even if unflushing reports no change.
                    JustLoaded = true;
                    AutoPlay = autoplay;
                    AsyncFlag = async;
                    DeInterlace = deinterlace;

                    #region configuration
                    FFAPI.AVPlayerConfig cfg = new FFAPI.AVPlayerConfig();
                    cfg.Filename = filenameOrUri;
                    cfg.Displayname = displayName;
                    cfg.DurationMode = FFAPI.AVPlayerDuration.PCD_GoodEstimate;
                    // Audio scrubbing is always requested; the options below only add flags. The
                    // deinterlace lines map each DeInterlaceMode: OddFirst sets the odd-first
                    // flag, OddFirstFP sets odd-first plus the pause flag, and the even modes do
                    // the same with the even-first flag.
                    cfg.Flags = FFAPI.AVPlayerConfigFlags.PCF_ScrubAudio;
                    if (mipmaps) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_Mipmaps;
                    if (deinterlace == DeInterlaceMode.OddFirst || deinterlace == DeInterlaceMode.OddFirstFP) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_DeInterlaceOddFirst;
                    if (deinterlace == DeInterlaceMode.EvenFirst || deinterlace == DeInterlaceMode.EvenFirstFP) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_DeInterlaceEvenFirst;
                    if (deinterlace == DeInterlaceMode.EvenFirstFP || deinterlace == DeInterlaceMode.OddFirstFP) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_DeInterlacePause;
                    if (colorrange == OverrideColorRange.Full) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_ColorRangeFull;
                    if (colorrange == OverrideColorRange.Limited) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_ColorRangeLimited;
                    if (disableThreading) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_DisableThreading;
                    if (disableCompensation) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_DisableCompensation;
                    if (ignoreDuration) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_IgnoreDuration;
                    if (deClick) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_DeClick;
                    if (stream) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_StreamMode;
                    if (async) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_Async;
                    if (mergeAudio) cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_MergeAudioStreams;
                    cfg.ImageSequenceStartSearchIndex = imageSeqStartSearchIndex;
                    cfg.ImageSequenceStartSearchRange = imageSeqStartSearchRange;
                    cfg.OverrideColorSpace = colorspace;
                    // The engine's GammaAndPremul value is cast numerically, so its numbers must
                    // match AVGammaAndPremul's nibble layout.
                    cfg.GammaHint = (AVGammaAndPremul)hint;
                    cfg.VideoStreamIndex = videoStream;
                    cfg.AudioStreamMask = audioStreamMask;
                    cfg.LogGuid = id;
                    // The output rate is the local display rate; AVControlLoad below is given the
                    // same numerator and denominator.
                    cfg.OutputFrameRateNum = MachineManager.LocalInternal.DisplayRateNum;
                    cfg.OutputFrameRateDen = MachineManager.LocalInternal.DisplayRateDen;
                    cfg.OverrideFramerate = overrideframerate;
                    cfg.OverrideBufferSize = overrideBufferSize;
                    // Picks the placeholder shown when there is no frame: Transparent uses the
                    // default empty movie texture, White uses white, and every other value falls
                    // back to black.
                    switch (nullTexture)
                    {
                        case NullTextureImage.Transparent: SetEmptyTexture(DeviceTexResource.DefaultEmptyMovieTexture); break;
                        case NullTextureImage.White: SetEmptyTexture(DeviceTexResource.DefaultWhiteTexture); break;
                        default: SetEmptyTexture(DeviceTexResource.DefaultBlackTexture); break;
                    }
                    #endregion

                    #region playback
                    FFAPI.AVPlayerPara para = new FFAPI.AVPlayerPara();

                    para.Flags = FFAPI.PlaybackFlags.PF_ReadAhead;
                    // Async loads prebuffer up to ten frames but never more than the buffer count,
                    // while synchronous loads prebuffer one. For example, bufferCount 4 gives 4
                    // and bufferCount 25 gives 10 in async mode. The minimum and maximum buffer
                    // counts are both set to bufferCount, so the pool has a fixed size.
                    if (AsyncFlag) para.PreBuffers = Math.Min(10, bufferCount);
                    else para.PreBuffers = 1;
                    para.MinBuffers = bufferCount;
                    para.MaxBuffers = bufferCount;
                    para.MaxSeek = 300;
                    para.ImpreciseSeeking = 0;
                    para.Mute = 0;

                    // When the license check passes, an extra playback flag bit is OR-ed in that
                    // is not one of the named PlaybackFlags members.
                    if (License.Flow.IInfoExtensions.IsLicensed(License.Flow.LicDetail.FFAPI8_3BitTexturesDxt7))
                        para.Flags |= (FFAPI.PlaybackFlags)0x100;

                    // ReversePlay changes the playback parameters (read behind as well as ahead),
                    // while BufferAll changes the player config; Normal leaves both as they are.
                    switch (mode)
                    {
                        case MovieClipBufferMode.ReversePlay: para.Flags |= FFAPI.PlaybackFlags.PF_ReadBehind; break;
                        case MovieClipBufferMode.BufferAll: cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_BufferAll; break;
                        case MovieClipBufferMode.Normal: break;
                    }


                    if (MachineManager.LocalInternal.TimingEnableClusterClock)
                        cfg.Flags |= FFAPI.AVPlayerConfigFlags.PCF_ClusterSync;
                    // Snapshots are cleared before the native load, so properties do not show
                    // values from the previous clip, and metadata is read again once the new clip
                    // reaches PS_LoadMetadata.
                    metadata = null;
                    info = new FFAPI.AVPlayerInfo();
                    stats = new FFAPI.AVPlayerStats();
                    FFAPI.SetAVControlLoopPointsInSeconds(control, clipstart, loopstart, loopend, clipend);
                    FFAPI.SetAVControlLoopMode(control, (int)loop);
                    // An enabled player is loaded up to PS_LoadInfo, a disabled one only to
                    // PS_LoadMetadata; the disabled player is taken further later through the
                    // Enabled setter.
                    FFAPI.AVControlLoad(control, ref cfg, ref para, MachineManager.LocalInternal.DisplayRateNum, MachineManager.LocalInternal.DisplayRateDen, enabled ? FFAPI.AVPlayerState.PS_LoadInfo : FFAPI.AVPlayerState.PS_LoadMetadata);

                    if (enabled)
                        FFAPI.AVControlPlay(control, (int)AutoPlay);

                    // A synchronous, enabled load blocks in Sync until the clip plays or fails.
                    // The non-short-circuit & evaluates both booleans, which has no side effects
                    // here.
                    if (!AsyncFlag & enabled)
                        Sync();
                    #endregion

                    // The waveform is recreated only if GetWaveForm's conditions hold at this
                    // moment (for an async load that has not reached Play yet, it stays null until
                    // a later GetWaveForm call).
                    if (wasWaveform) GetWaveForm();
                    OnWaveformStatusChanged(waveForm, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Ticks the control every 10 ms until the player reaches PS_Play or PS_Error, blocking
            /// the calling thread, which holds the player lock when called from Load. After more
            /// than 10000 ms it logs an error without a popup and returns, leaving the player in
            /// whatever state it reached.
            /// </summary>
            void Sync()
            {
                int start = Environment.TickCount;
                while (true)
                {
                    FFAPI.AVControlTick(control);
                    var s = FFAPI.GetAVPlayerState(player);
                    if (s == FFAPI.AVPlayerState.PS_Play || s == FFAPI.AVPlayerState.PS_Error)
                        break;

                    // Subtracting two TickCount values in the default unchecked arithmetic gives
                    // the right elapsed time even if the counter wraps between them.
                    if ((Environment.TickCount - start) > (10000))
                    {
                        VLog.Error(SR.MovieClip_Module, SR.E20401, VPopup.Never);
                        break;
                    }

                    System.Threading.Thread.Sleep(10);
                }
            }


            /// <summary>
            /// Clears TriedLoading so the Enabled setter is ignored until the next Load. The
            /// snapshots are reset, the native control is unloaded, and the wrapper is switched
            /// back to the placeholder as an empty image before the state is read again. The
            /// waveform object is left as it is.
            /// </summary>
            void IVideoPlayer.Unload()
            {
                lock (this)
                {
                    TriedLoading = false;
                    metadata = null;
                    info = new FFAPI.AVPlayerInfo();
                    stats = new FFAPI.AVPlayerStats();
                    FFAPI.AVControlUnload(control);
                    texture.UpdateHandle(emptyTexture, true);
                    UpdateState();
                }
            }

            public void SeekStart()
            {
                FFAPI.AVControlSeekStart(control);
            }

            public void Play(PlayMode mode)
            {
                FFAPI.AVControlPlay(control, (int)mode);
            }

            /// <summary>
            /// Backward: set direction -1, seek to the largest tick (the end), and set -1 again
            /// after the seek. Forward: stop with direction 0, seek to the clip start, then play
            /// with direction 1. Any mode other than Backward takes the forward path.
            /// </summary>
            public void Restart(PlayMode mode)
            {
                if (mode == PlayMode.Backward)
                {
                    FFAPI.AVControlPlay(control, -1);
                    FFAPI.AVControlSeek(control, long.MaxValue);
                    FFAPI.AVControlPlay(control, -1);
                }
                else
                {
                    FFAPI.AVControlPlay(control, 0);
                    FFAPI.AVControlSeekStart(control);
                    FFAPI.AVControlPlay(control, 1);
                }
            }


            public void ForcePause(bool on)
            {
                FFAPI.AVControlForcePause(control, on);
            }

            public void SeekFrames(int nFrames)
            {
                FFAPI.AVControlSeekFrames(control, nFrames);
            }

            /// <summary>
            /// Converts seconds using the deinterlace on/off flag and the locked field, as in
            /// Scrub, so time-based seeks are field-accurate; the frame overload below passes the
            /// frame number straight through.
            /// </summary>
            public void Seek(float time)
            {
                int deinterlace = DeInterlace == DeInterlaceMode.Off ? 0 : 1;
                int field = MachineManager.LocalInternal.LockedField;
                FFAPI.AVControlSeekInSeconds(control, time, deinterlace, field);
            }

            public void Seek(int frame)
            {
                FFAPI.AVControlSeekInFrames(control, frame);
            }

            public long GetTick()
            {
                return FFAPI.GetAVControlTick(control);
            }


            /// <summary>
            /// A null or empty array clears the stream parameters with a null pointer and a count
            /// of zero. Otherwise the array is pinned with fixed only for the duration of the
            /// native call, so the pointer is valid just inside that call.
            /// </summary>
            public void SetAudioStreams(FFAPI.AudioStreamPara[] streams)
            {
                if (streams == null || streams.Length == 0)
                {
                    FFAPI.SetAVControlAudioStreamPara(control, IntPtr.Zero, 0);
                    return;
                }

                unsafe
                {
                    fixed (FFAPI.AudioStreamPara* ptr = &streams[0])
                    {
                        FFAPI.SetAVControlAudioStreamPara(control, (IntPtr)ptr, streams.Length);
                    }
                }
            }

            public void SetLoopMode(LoopMode mode)
            {
                FFAPI.SetAVControlLoopMode(control, (int)mode);
            }

            public void SetLoopPoints(float start, float startLoop, float endLoop, float end)
            {
                FFAPI.SetAVControlLoopPointsInSeconds(control, start, startLoop, endLoop, end);
            }

            /// <summary>
            /// Non-negative frames are converted to a control tick before preloading; any negative
            /// frame is passed as -1.
            /// </summary>
            public void PreloadLoopFrame(int frame)
            {
                if (frame >= 0)
                {
                    var tick = FFAPI.AVControlConvertFrameToTick(control, frame);
                    FFAPI.AVPlayerPreloadLoop(player, tick);
                }
                else
                    FFAPI.AVPlayerPreloadLoop(player, -1);
            }

            #endregion


            #region public properties 

            public FFAPI.AVPlayerState State { get { return state; } }

            /// <summary>
            /// Setting FileNotFound here freezes state and error refresh in UpdateState until
            /// another value is set.
            /// </summary>
            public AVError ErrorCode
            {
                get => errorCode;
                set { errorCode = value; }
            }

            public long Memory { get { return stats.CpuMemory; } }

            public long CPUMemory { get { return stats.ResourceCpuBytes; } }

            public long GPUMemory { get { return stats.ResourceGpuBytes; } }

            /// <summary>
            /// True once the native stats report the resource byte counts as ready; until then
            /// CPUMemory and GPUMemory should not be relied on.
            /// </summary>
            public bool MemoryValuesValid { get { return stats.ResourceBytesReady != 0; } }

            public VTexture Texture { get { return texture; } }

            /// <summary>
            /// True when there is no wrapper (after Dispose) or when the wrapper shows the
            /// placeholder rather than a decoded frame.
            /// </summary>
            public bool IsTextureEmpty
            {
                get
                {
                    return texture == null || texture.Handle.Handle == emptyTexture.Handle;
                }
            }

            public List<Tuple<int, string, string, string>> Metadata { get { return metadata; } }

            public int Width { get { return info.SizeX; } }

            public int Height { get { return info.SizeY; } }

            /// <summary>
            /// Returns -1 while the control has no valid timebase (for example before a load
            /// completes); otherwise the control's current tick is converted to seconds.
            /// </summary>
            public float Position { get { if (FFAPI.AVControlTimebaseIsValid(control) == 0) return -1; return FFAPI.AVControlTickToSeconds(control, GetTick()); } }

            /// <summary>
            /// Returns 0 without a valid timebase; otherwise the duration from the last stats
            /// snapshot is converted to seconds, so its accuracy follows DurationPrecision.
            /// </summary>
            public float Duration { get { if (FFAPI.AVControlTimebaseIsValid(control) == 0) return 0; return FFAPI.AVControlTickToSeconds(control, stats.Duration); } }

            /// <summary>
            /// The native frame count is a long and is truncated to int by the cast.
            /// </summary>
            public int FrameCount { get { return (int)info.TotalFrames; } }

            public FFAPI.AVPlayerDuration DurationPrecision { get { return stats.DurationMode; } }

            public string VideoCodec { get { return info.VideoCodec; } }

            public string AudioCodec { get { return info.AudioCodec; } }

            public string ContainerFormat { get { return info.ContainerFormat; } }

            public string PixelFormatName { get { return info.PixelFormatName; } }

            public int AudioChannels { get { return info.AudioChannels; } }

            public int AudioFrequency { get { return info.AudioFrequency; } }

            public float PixelAspect { get { return info.PixelAspect; } }

            public bool HasAlpha { get { return info.HasAlpha != 0; } }

            public bool HasAudio { get { return info.HasAudio != 0; } }

            /// <summary>
            /// Asks the native player directly for its current AVSignals flags, such as loaded,
            /// seeked, completed, error or looped.
            /// </summary>
            public FFAPI.AVSignals PullSignals() { return FFAPI.AVPlayerPullSignals(player); }

            /// <summary>
            /// Returns -1 when the denominator is not positive (nothing loaded yet). For example,
            /// 30000/1001 gives about 29.97 and 25/1 gives 25.
            /// </summary>
            public float FrameRate
            {
                get
                {
                    if (info.FrameRateDen > 0)
                        return (float)info.FrameRateNum / info.FrameRateDen;
                    return -1;
                }
            }

            public int FrameRateNum { get { return info.FrameRateNum; } }

            public int FrameRateDen { get { return info.FrameRateDen; } }
            #endregion
        }

        /// <summary>
        /// Owns one native waveform handle created from a file, an audio player or a video player,
        /// and renders ranges of it into caller-supplied 32-bit pixel buffers. Its status is polled
        /// in UpdateInfo until decoding reports Ok. The provider only receives status change
        /// notifications and is released on Dispose.
        /// </summary>
        private class WaveForm : IWaveForm, IDisposable
        {
            /// <summary>
            /// Upper memory limit passed to every native waveform: 16 MiB times 4, which is
            /// 67,108,864 bytes (64 MiB).
            /// </summary>
            const int MAXBYTES = (1024 * 1024 * 16) * 4;
            IWaveformProvider waveformProvider;
            IntPtr wf;
            FFAPI.WaveformInfo info;

            public FFAPI.WaveformStatus Status { get => info.Status; }

            void OnStatusChanged()
            {
                var w = waveformProvider;
                if (w != null) { w.OnWaveformStatusChanged(this, EventArgs.Empty); }
            }

            /// <summary>
            /// Loads a waveform directly from a file, using stream index 0 and the given id as the
            /// log guid.
            /// </summary>
            public WaveForm(IWaveformProvider waveformProvider, string filename, Guid id)
            {
                this.waveformProvider = waveformProvider;
                wf = FFAPI.WaveformLoad(filename, ref id, 0, MAXBYTES);
                UpdateInfo();
            }

            /// <summary>
            /// The argument must be this engine's AudioPlayer: for any other IAudioPlayer the
            /// as-cast yields null and reading PlayerHandle throws.
            /// </summary>
            public WaveForm(IAudioPlayer audioPlayer)
            {
                var p = audioPlayer as AudioPlayer;
                this.waveformProvider = p;
                wf = FFAPI.AudioPlayerCreateWaveform(p.PlayerHandle, MAXBYTES);
                UpdateInfo();
            }

            /// <summary>
            /// As with the audio constructor, the argument must be this engine's VideoPlayer, whose
            /// player handle the waveform is created from.
            /// </summary>
            public WaveForm(IVideoPlayer videoPlayer)
            {
                var p = videoPlayer as VideoPlayer;
                this.waveformProvider = p;
                wf = FFAPI.AVPlayerCreateWaveform(p.PlayerHandle, MAXBYTES);
                UpdateInfo();
            }

            /// <summary>
            /// Queries the native side only while there is a handle and the status is not yet Ok;
            /// once Ok, later calls do nothing until Dispose resets info. A provider is notified
            /// only when the status actually changes, for example from Decoding to Ok.
            /// </summary>
            public void UpdateInfo()
            {
                if (wf != IntPtr.Zero && info.Status != FFAPI.WaveformStatus.Ok)
                {
                    var oldStatus = info.Status;
                    FFAPI.WaveformGetInfo(wf, ref info);
                    if (oldStatus != info.Status)
                        OnStatusChanged();
                }
            }

            /// <summary>
            /// The finalizer still frees the native waveform if Dispose was never called;
            /// Dispose(true) suppresses it so the handle is not freed twice.
            /// </summary>
            ~WaveForm()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Both paths do the same work. Zeroing the handle makes a second call a no-op, and
            /// resetting info makes Status read as Idle (the first enum value).
            /// </summary>
            void Dispose(bool disposing)
            {
                if (wf != IntPtr.Zero)
                {
                    FFAPI.WaveformDelete(wf);
                    wf = IntPtr.Zero;
                    info = new FFAPI.WaveformInfo();
                }

                waveformProvider = null;
            }

            /// <summary>
            /// Refreshes the status first so a waveform that has just finished decoding can be
            /// drawn on this call. Times are in seconds: start is clamped to at least 0 and end to
            /// at least start, then both are converted to sample indices by multiplying with the
            /// sample rate and truncating. For example, at 48000 Hz, start 1.5 and end 2.0 give
            /// samples 72000 and 96000. Returns false when there is no handle or the status is not
            /// Ok; otherwise it returns the result of the spectrum or ARGB renderer.
            /// </summary>
            public bool UpdateBuffer(bool spectrum, int stride, double start, double end, int pixels, IntPtr buffer, uint basecolor)
            {
                if (wf != IntPtr.Zero)
                {
                    UpdateInfo();

                    if (info.Status == FFAPI.WaveformStatus.Ok)
                    {
                        if (start < 0) start = 0;
                        if (end < start) end = start;
                        var i0 = (int)(info.SampleRate * start);
                        var i1 = (int)(info.SampleRate * end);

                        if (spectrum)
                            return FFAPI.WaveformUpdateBufferSpectrum(wf, i0, i1, pixels, buffer, stride, basecolor);

                        return FFAPI.WaveformUpdateBuffer32Argb(wf, i0, i1, pixels, buffer, stride, basecolor);
                    }
                }
                return false;
            }
        }


        #region unmanaged FFAPI
        /// <summary>
        /// Suppresses the runtime's unmanaged code security stack walk on these calls, which is
        /// significant for the per-frame calls. Every import uses the cdecl calling convention of
        /// the native library named below.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        protected internal static class FFAPI
        {
            /// <summary>
            /// All imports load from this library; renaming it means changing this constant only.
            /// </summary>
            public const string FFMPEG_DLL_NAME = "Zalrafen.Pure.dll";
            public const long AV_UnknownEndOfFile = long.MaxValue;

            #region Player Functions

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void InitFfmpeg();

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ExitFfmpeg();

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetLicenseInfo(IntPtr buffer, int buffersize);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void LogFfmpeg(int all);


            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AVPlayerHandle NewAVPlayer();

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void DeleteAVPlayer(AVPlayerHandle hnd);


            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVPlayerConfig(AVPlayerHandle hnd, ref AVPlayerConfig cfg);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SetAVPlayerState(AVPlayerHandle hnd, AVPlayerState state);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AVPlayerState GetAVPlayerState(AVPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AVPlayerError GetAVPlayerError(AVPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVPlayerPara(AVPlayerHandle hnd, ref AVPlayerPara para);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetAVPlayerVideo(AVPlayerHandle hnd, long time, int field, ref TextureHandle texhandle);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void GetAVPlayerAudio(AVPlayerHandle hnd, long time, int lag, IntPtr buffer, int samples, int pause);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void GetAVPlayerInfo(AVPlayerHandle hnd, out AVPlayerInfo info);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void GetAVPlayerStats(AVPlayerHandle hnd, out AVPlayerStats stats);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVPlayerTick(AVPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVPlayerHintLoop(AVPlayerHandle hnd, long start, long end);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVPlayerPreloadLoop(AVPlayerHandle hnd, long time);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVPlayerPreloadStart(AVPlayerHandle hnd, long time);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVPlayerMute(AVPlayerHandle hnd, bool mute);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetAVPlayerMetadata(AVPlayerHandle hnd, int index, out MetadataInfo info);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVPlayerPauseFlag(AVPlayerHandle hnd, int pause);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AVSignals AVPlayerPullSignals(AVPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlSetSignals(AVPlayerHandle hnd, int signals);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVPlayerScrubAudio(AVPlayerHandle hnd, long tick, IntPtr buffer, int samples);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVPlayerAudioStreamPara(AVPlayerHandle hnd, IntPtr para, int nPara);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr AVPlayerCreateWaveform(AVPlayerHandle hnd, int maxbytes);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AVPlayerTimestampToWaveformSample(AVPlayerHandle hnd, IntPtr wf, long tick);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVPlayerSceneActive(AVPlayerHandle hnd, int active);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetAVPlayerSceneActive(AVPlayerHandle hnd);

            #endregion

            #region Playback Functions

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AVControlHandle NewAVControl(AVPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void DeleteAVControl(AVControlHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlTick(AVControlHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AVControlUpdateVideo(AVControlHandle hnd, long clusterclock, int field, int rendertodisk, int frn, int frd, ref TextureHandle texhandle);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlLoad(AVControlHandle hnd, ref AVPlayerConfig cfg, ref AVPlayerPara para, int frameratenum, int framerateden, AVPlayerState startstate);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlUnload(AVControlHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlFlush(AVControlHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AVControlUnflush(AVControlHandle hnd);

            /// <summary>
            /// dir is used as a play direction by the code above: -1 backward, 0 stopped and 1
            /// forward.
            /// </summary>
            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlPlay(AVControlHandle hnd, int dir);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlSeekStart(AVControlHandle hnd);

            /// <summary>
            /// A C# bool parameter is marshalled by default as a 4-byte Win32 BOOL, so the native
            /// side must take an int-sized value here and in the other bool imports.
            /// </summary>
            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlForcePause(AVControlHandle hnd, bool p);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlSeekFrames(AVControlHandle hnd, int n);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlSeek(AVControlHandle hnd, long tick);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlTimelineControl(AVControlHandle hnd, long tick);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern long GetAVControlTick(AVControlHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AVControlStatus GetAVControlStatus(AVControlHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVControlLoopMode(AVControlHandle hnd, int mode);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVControlLoopPoints(AVControlHandle hnd, long l0, long l1, long l2, long l3);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVControlAudioStreamPara(AVControlHandle hnd, IntPtr para, int nPara);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AVControlTimebaseIsValid(AVControlHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern float AVControlTickToSeconds(AVControlHandle hnd, long tick);

            /// <summary>
            /// interlaced is 0 or 1 and field is the locked field; VideoPlayer always passes both
            /// so seconds convert to field-accurate ticks.
            /// </summary>
            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern long AVControlSecondsToTick(AVControlHandle hnd, float time, int interlaced, int field);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlSeekInSeconds(AVControlHandle hnd, float time, int interlaced, int field);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlSeekInFrames(AVControlHandle hnd, long time);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern long AVControlConvertFrameToTick(AVControlHandle hnd, long time);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AVControlPauseSeekPlay(AVControlHandle hnd, long seektick, long playclusterclock, int playdir);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern float GetAVControlTickInSeconds(AVControlHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAVControlLoopPointsInSeconds(AVControlHandle hnd, float l0, float l1, float l2, float l3);

            #endregion

            #region AudioPlayer API

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AudioPlayerHandle NewAudioPlayer();

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void DeleteAudioPlayer(AudioPlayerHandle hnd);

            /// <summary>
            /// CharSet.Unicode makes LPTStr marshal the name as a UTF-16 string.
            /// </summary>
            [DllImport(FFMPEG_DLL_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AudioPlayerLoad(AudioPlayerHandle hnd, [MarshalAs(UnmanagedType.LPTStr)] string name, ref AudioPlayerPara para);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AudioPlayerUnload(AudioPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void AudioPlayerRestart(AudioPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAudioPlayerLoop(AudioPlayerHandle hnd, bool loopall);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetAudioPlayerCompleteSignal(AudioPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AudioPlayerRender(AudioPlayerHandle hnd, IntPtr data, int samples);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AVPlayerError GetAudioPlayerError(AudioPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern long GetAudioPlayerDuration(AudioPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern long GetAudioPlayerPosition(AudioPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAudioPlayerPosition(AudioPlayerHandle hnd, long pos);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetAudioPlayerSampleRate(AudioPlayerHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AudioPlayerState SetAudioPlayerPlayMode(AudioPlayerHandle hnd, AudioPlayerPlayMode mode);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetAudioPlayerMetadata(AudioPlayerHandle hnd, int index, out MetadataInfo mi);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAudioPlayerStreamPara(AudioPlayerHandle hnd, IntPtr para, int nPara);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void GetAudioPlayerInfo(AudioPlayerHandle hnd, out AudioPlayerInfo info);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr AudioPlayerCreateWaveform(AudioPlayerHandle hnd, int maxbytes);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AudioPlayerTimestampToWaveformSample(AudioPlayerHandle hnd, IntPtr Waveform, long tick);

            /// <summary>
            /// Advances every native audio player at once; ClipEngine.Tick calls it at most once
            /// per distinct cluster clock value.
            /// </summary>
            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr TickAllAudioPlayers();

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr WaveformLoad([MarshalAs(UnmanagedType.LPTStr)] string name, ref Guid guid, int streamindex, int maxbytes);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void WaveformDelete(IntPtr wf);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void WaveformGetInfo(IntPtr wf, ref WaveformInfo info);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool WaveformUpdateBuffer(IntPtr wf, int sample0, int sample1, int sizex, int sizey, IntPtr buffer, int stride);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool WaveformUpdateBuffer32Bit(IntPtr wf, int sample0, int sample1, int lines, IntPtr buffer);

            /// <summary>
            /// The bool return is marshalled by default as a 4-byte Win32 BOOL, not a single byte.
            /// </summary>
            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool WaveformUpdateBuffer32Argb(IntPtr wf, int sample0, int sample1, int lines, IntPtr buffer, int stride, uint basecolor);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool WaveformUpdateBufferSpectrum(IntPtr wf, int sample0, int sample1, int lines, IntPtr buffer, int stride, uint basecolor);

            /// <summary>
            /// Non-zero when any waveform changed status since the last call; ClipEngine.Tick polls
            /// it each frame to decide whether editors need a refresh.
            /// </summary>
            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AnyWaveformStatusChanged();

            #endregion

            #region AVEncoder API

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern AVEncoderHandle NewAVEncoder();

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void DeleteAVEncoder(AVEncoderHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int BeginAVEncoding(AVEncoderHandle hnd, ref EncodePara para);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int EndAVEncoding(AVEncoderHandle hnd);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AddVideoFrame(AVEncoderHandle hnd, IntPtr data, int bytestride);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int AddAudioFrame(AVEncoderHandle hnd, IntPtr data, int stereosamples);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int CompatibleVideoEncoding(VideoCodecEnum codec, ContainerEnum container, FfmpegFormatEnum format);

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int CompatibleAudioEncoding(AudioCodecEnum codec, ContainerEnum container);
            #endregion

            [DllImport(FFMPEG_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern TextureHandle LoadVideoAsTextureArray(ref AVStreamConfig cfg, int streamindex, bool mipmaps, GammaEnum gamma, int premul, int startIndex);


            #region DLL enums, structures and defines

            /// <summary>
            /// Handles are int-based enums rather than IntPtr, so they cannot be mixed up with each
            /// other; NULL is 0 and the player code treats values above 0 as live.
            /// </summary>
            public enum AVControlHandle { NULL = 0 };

            [Flags]
            public enum AVControlStatus { CS_IsReady = 0x01, CS_IsPlaying = 0x02 };

            /// <summary>
            /// Bit values that are combined in AudioPlayer.Load, for example DecodeAll | MultiPlay
            /// | DisableCompensation = 1 + 4 + 8 = 13.
            /// </summary>
            public enum AudioPlayerFlags { APF_Empty = 0, APF_DecodeAll = 1, APF_MultiPlay = 4, APF_DisableCompensation = 8 };

            public enum AudioPlayerHandle { NULL = 0 };
            public enum AVEncoderHandle { NULL = 0 };

            public enum AVPlayerHandle { NULL = 0 };

            /// <summary>
            /// Sequential layout: the field order and sizes must match the native struct filled by
            /// GetAudioPlayerInfo.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct AudioPlayerInfo
            {
                public long FirstSample;
                public long LastSample;
                public long Position;
                public AVPlayerError Error;
                public AudioPlayerState State;
                public AudioPlayerPlayMode PlayMode;
                public long CpuMemory;
                public int ScrubSize;
                public long PositionByTime;
                public float PositionError;
                public long SamplesCompensated;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct AudioPlayerPara
            {
                public AudioPlayerFlags Flags;
                public Guid LogGuid;
                public uint StreamMask;
            }


            public enum AudioPlayerPlayMode { APM_Pause, APM_Play, APM_Scrub, APM_Animated }

            public enum AudioPlayerState { APS_Empty, APS_Loading, APS_Playing, APS_EndOfFile, APS_Error }

            public struct AudioStreamPara
            {
                public int Stream;
                public int Channel;
                public int Pair;
                public float V00, V01, V10, V11;
            }

            /// <summary>
            /// The two strings are inline fixed buffers of 2048 UTF-16 characters each; the
            /// marshaller truncates longer values to fit. Field order must match the native config
            /// exactly, since it is passed by ref.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct AVPlayerConfig
            {
                public IntPtr ReadProc, SeekProc, UserPtr;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
                public string Filename;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
                public string Displayname;
                public AVPlayerDuration DurationMode;
                public AVPlayerConfigFlags Flags;
                public Guid LogGuid;
                public float OverrideFramerate;
                public uint OverrideBufferSize;
                public uint AudioStreamMask;
                public int VideoStreamIndex;
                public AVColorSpace OverrideColorSpace;
                public AVGammaAndPremul GammaHint;
                public int ImageSequenceStartSearchIndex;
                public int ImageSequenceStartSearchRange;
                public int OutputFrameRateNum;
                public int OutputFrameRateDen;
            }

            [Flags]
            public enum AVPlayerConfigFlags
            {
                PCF_Mipmaps = 1 << 0,
                PCF_StreamMode = 1 << 1,
                PCF_DisableThreading = 1 << 2,
                PCF_Preview = 1 << 3,

                PCF_BufferAll = 1 << 4,
                PCF_PullStream = 1 << 5,

                PCF_ClusterSync = 1 << 6,
                PCF_ScrubAudio = 1 << 7,

                PCF_DeInterlaceOddFirst = 1 << 8,
                PCF_DeInterlaceEvenFirst = 1 << 9,
                /// <summary>
                /// The mask covers both field-order bits; Load sets at most one of them for a given
                /// DeInterlaceMode.
                /// </summary>
                PCF_DeInterlaceMask = (PCF_DeInterlaceOddFirst | PCF_DeInterlaceEvenFirst),

                PCF_ColorRangeFull = 1 << 10,
                PCF_ColorRangeLimited = 1 << 11,
                PCF_ColorRangeMask = (PCF_ColorRangeFull | PCF_ColorRangeLimited),

                PCF_DeClick = 1 << 12,
                PCF_DisableCompensation = 1 << 13,
                PCF_DeInterlacePause = 1 << 14,
                PCF_IgnoreDuration = 1 << 15,

                PCF_Async = 1 << 16,

                PCF_MergeAudioStreams = 1 << 17,
            }

            public enum AVPlayerDuration
            {
                PCD_Unknown, PCD_BadEstimate, PCD_GoodEstimate, PCD_Precise
            }

            public enum AVPlayerError
            {
                AVE_Ok, AVE_BadFile, AVE_UnknownFormat, AVE_UnsupportedFeature, AVE_BadFormat, AVE_NoVideo,
                AVE_InternalError, AVE_OutOfMemory,
                AVE_FfmpegError, AVE_NoAudio,
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct AVPlayerInfo
            {
                public int SizeX, SizeY;
                public int FrameRateNum, FrameRateDen;
                public long CommonTimebaseNum, CommonTimebaseDen;
                public int AudioChannels, AudioFrequency;
                public float PixelAspect;
                public int HasAlpha;
                public int HasAudio;
                public long TotalFrames;
                public int FirstFrameFound;
                public int CanLoopBackwards;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string VideoCodec;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string AudioCodec;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string ContainerFormat;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string PixelFormatName;
                public AVColorSpace ColorSpace;
            }

            public struct AVPlayerPara
            {
                public PlaybackFlags Flags;
                public int PreBuffers;
                public int MinBuffers, MaxBuffers;
                public int MaxSeek;
                public int ImpreciseSeeking;
                public int Mute;
                public int Sleep;
                public long StartTime;
            }

            /// <summary>
            /// The order is significant: VideoPlayer compares states with &gt;=, so PS_LoadMetadata
            /// and later states count as having metadata, and PS_Play and later count as loaded.
            /// </summary>
            public enum AVPlayerState { PS_Error, PS_Busy, PS_Empty, PS_LoadMetadata, PS_LoadInfo, PS_Play, PS_Seek, PS_WaitForStream }

            /// <summary>
            /// Filled by GetAVPlayerStats. Duration is in control ticks and is turned into seconds
            /// by the VideoPlayer Duration property; ResourceBytesReady tells whether the two
            /// resource byte counts are valid.
            /// </summary>
            public struct AVPlayerStats
            {
                public long Duration;
                public AVPlayerDuration DurationMode;
                public long CpuMemory;
                public int VideoFrameRequestedCount;
                public int DeInterlaceOddLines;
                public int DeInterlaceField;
                public int ResourceBytesReady;
                public long ResourceGpuBytes, ResourceCpuBytes;
            }

            [Flags]
            public enum AVSignals { AVS_Loaded = 0x01, AVS_Seeked = 0x02, AVS_Completed = 0x04, AVS_Error = 0x08, AVS_Looped = 0x10 }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct AVStreamConfig
            {
                public IntPtr ReadProc, SeekProc, UserPtr;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
                public string Filename;
            }

            public enum AudioCodecEnum { Error, None, Pcm16, Flac, Mp2, Pcm24, Max }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct EncodePara
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
                public string Filename;
                public ContainerEnum Container;
                public VideoCodecEnum VideoCodec;
                public AudioCodecEnum AudioCodec;
                public FfmpegFormatEnum FrameFormat;
                public YuvColorSpaceEnum YuvColorSpace;
                public uint VideoEncoderFlags;
                public int VideoBitrate;
                public int AudioBitrate;
                public int SizeX;
                public int SizeY;
                public int FrameRateNum;
                public int FrameRateDen;
                public int Interlaced;
                public int GopSize;
                public int Silence;
                public int SampleRate;
            }

            public enum ContainerEnum { Error, Avi, Matroska, Mpeg2, XdcamMxf, Mov, Max }

            public enum FfmpegFormatEnum { Error, RGB_8, RGBA_8, RGB_16, RGBA_16, YUV422_8, YUV420_8, Max }

            /// <summary>
            /// Fixed inline buffers of 64, 64 and 256 UTF-16 characters; the metadata loops copy
            /// each entry into a managed tuple.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct MetadataInfo
            {
                public int Stream;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
                public string Prefix;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
                public string Key;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string Value;
            }

            [Flags]
            public enum PlaybackFlags
            {
                PF_ReadAhead = 1 << 0,
                PF_ReadBehind = 1 << 1,
                PF_LessBuffers = 1 << 2,
            }


            public enum VideoCodecEnum { Error, HuffYuv, Uncompressed, Mpeg2, Hap, HapQ, DNx, Max }

            /// <summary>
            /// Status is polled by WaveForm.UpdateInfo; SampleRate converts seconds into sample
            /// indices in UpdateBuffer.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct WaveformInfo
            {
                public WaveformStatus Status;

                public int SampleRate;
                public int SampleCount;
                public int BytesUsed;
            }

            /// <summary>
            /// Ok is the only status in which WaveForm renders, and after it is reached the status
            /// is no longer polled.
            /// </summary>
            public enum WaveformStatus
            {
                Idle, Decoding, Failed, Ok,
            }

            public enum YuvColorSpaceEnum { Unspecified, BT601, BT709 }

            #endregion
        }
        #endregion

        #endregion

        #region Audio Player Support

        /// <summary>
        /// Same pattern as NewVideoPlayer: the native audio player is created in the constructor
        /// and the object is added to the list under the engine lock before it is returned.
        /// </summary>
        internal IAudioPlayer NewAudioPlayer(Guid id)
        {
            lock (this)
            {
                var player = new AudioPlayer(id);
                audioPlayers.Add(player);
                return player;
            }
        }

        /// <summary>
        /// Ignores players this engine does not hold, so deleting twice disposes once.
        /// </summary>
        internal void DeleteAudioPlayer(IAudioPlayer player)
        {
            lock (this)
            {
                if (audioPlayers.Contains(player))
                {
                    audioPlayers.Remove(player as AudioPlayer);
                    (player as AudioPlayer).Dispose();
                }
            }
        }

        /// <summary>
        /// Creates a file-based waveform that is not tied to any player list.
        /// </summary>
        internal static IWaveForm CreateWaveForm(IWaveformProvider waveformProvider, string filename, Guid id)
        {
            return new WaveForm(waveformProvider, filename, id);
        }


        /// <summary>
        /// Managed wrapper around one native audio player handle. Load and Unload change the loaded
        /// flag and refresh duration, sample rate and metadata through UpdateInfo. UpdateState
        /// refreshes info, error and position and is called each Tick and after most control calls.
        /// Positions are kept in samples and shown in seconds by dividing by the sample rate.
        /// </summary>
        internal class AudioPlayer : IAudioPlayer, IWaveformProvider
        {
            #region variables
            FFAPI.AudioPlayerHandle player;
            Guid id;
            FFAPI.AVPlayerError error;
            FFAPI.AudioPlayerInfo info;

            /// <summary>
            /// position and duration are in samples; sampleRate is 0 while nothing is loaded, and
            /// the seconds properties then return 0.
            /// </summary>
            long position, duration;
            int sampleRate;
            List<Tuple<int, string, string, string>> metadata;
            /// <summary>
            /// Last stream parameter array passed to SetStreams; UpdateStreams reads it.
            /// </summary>
            FFAPI.AudioStreamPara[] audioStreams;
            bool loaded, looped;

            WaveForm waveForm;
            #endregion

            #region get/set/init/dispose

            internal FFAPI.AudioPlayerHandle PlayerHandle { get { return this.player; } }

            /// <summary>
            /// Nothing is loaded yet, so UpdateInfo sets duration, sample rate and metadata to
            /// their empty values.
            /// </summary>
            public AudioPlayer(Guid id)
            {
                this.id = id;
                player = FFAPI.NewAudioPlayer();

                UpdateState();
                UpdateInfo();
            }

            /// <summary>
            /// The waveform is freed before the native player it was created from; the handle is
            /// reset so a second Dispose makes no native call.
            /// </summary>
            public void Dispose()
            {
                DisposeWaveform();

                if (player > 0)
                    FFAPI.DeleteAudioPlayer(player);
                player = FFAPI.AudioPlayerHandle.NULL;
            }

            /// <summary>
            /// The cluster clock is not used here: the audio itself is advanced by
            /// TickAllAudioPlayers, and this only copies the resulting state.
            /// </summary>
            public void Tick(long clusterclock)
            {
                UpdateState();
            }

            public void UpdateState()
            {
                if (player != FFAPI.AudioPlayerHandle.NULL)
                {
                    FFAPI.GetAudioPlayerInfo(player, out info);
                    error = FFAPI.GetAudioPlayerError(player);
                    position = FFAPI.GetAudioPlayerPosition(player);
                }
            }

            /// <summary>
            /// While loaded, metadata is read until the first index for which the native call
            /// returns 0, as in the video player. When not loaded, all three values are cleared, so
            /// Position and Duration read 0.
            /// </summary>
            void UpdateInfo()
            {
                if (loaded)
                {
                    duration = FFAPI.GetAudioPlayerDuration(player);
                    sampleRate = FFAPI.GetAudioPlayerSampleRate(player);
                    metadata = new List<Tuple<int, string, string, string>>();
                    FFAPI.MetadataInfo mi;
                    for (int i = 0; FFAPI.GetAudioPlayerMetadata(player, i, out mi) != 0; i++)
                        metadata.Add(new Tuple<int, string, string, string>(mi.Stream, mi.Prefix, mi.Key, mi.Value));
                }
                else
                {
                    duration = 0;
                    sampleRate = 0;
                    metadata = null;
                }
            }

            public void SetStreams(FFAPI.AudioStreamPara[] streams)
            {
                audioStreams = streams;
                UpdateStreams();
            }
            /// <summary>
            /// Does nothing without a native handle. For a null or empty array the parameters are
            /// cleared with a null pointer and count 0; otherwise the array is pinned only for the
            /// duration of the native call.
            /// </summary>
            void UpdateStreams()
            {
                if (player == FFAPI.AudioPlayerHandle.NULL) return;

                if (audioStreams == null || audioStreams.Length == 0)
                {
                    FFAPI.SetAudioPlayerStreamPara(player, IntPtr.Zero, 0);
                    return;
                }

                unsafe
                {
                    fixed (FFAPI.AudioStreamPara* ptr = &audioStreams[0])
                    {
                        FFAPI.SetAudioPlayerStreamPara(player, (IntPtr)ptr, audioStreams.Length);
                    }
                }
            }
            #endregion


            #region functions

            public bool Loaded { get { return loaded; } }

            /// <summary>
            /// Unloads first and remembers whether a waveform existed. multiPlay chooses the flags:
            /// null adds none, false adds DecodeAll, true adds DecodeAll and MultiPlay (1 + 4 = 5);
            /// disableCompensation adds 8 on top. loaded is true only when the native load returns
            /// non-zero, and the waveform is recreated only in that case, because GetWaveForm
            /// requires loaded.
            /// </summary>
            public void Load(string filenameOrUri, int audioPair, bool? multiPlay, uint streamMask, bool disableCompensation)
            {
                var wf = Unload();

                FFAPI.AudioPlayerFlags flags = FFAPI.AudioPlayerFlags.APF_Empty;
                if (multiPlay != null)
                {
                    flags |= FFAPI.AudioPlayerFlags.APF_DecodeAll;
                    if (multiPlay == true) flags |= FFAPI.AudioPlayerFlags.APF_MultiPlay;
                }
                if (disableCompensation)
                    flags |= FFAPI.AudioPlayerFlags.APF_DisableCompensation;

                FFAPI.AudioPlayerPara para = new FFAPI.AudioPlayerPara();
                para.Flags = flags;
                para.LogGuid = id;
                para.StreamMask = streamMask;

                loaded = FFAPI.AudioPlayerLoad(player, filenameOrUri, ref para) != 0;

                UpdateInfo();
                UpdateState();
                if (wf) GetWaveForm();
                OnWaveformStatusChanged(waveForm, EventArgs.Empty);
            }

            /// <summary>
            /// The interface version calls the status hook only if a waveform was actually dropped.
            /// </summary>
            void IAudioPlayer.Unload()
            {
                if (Unload())
                    OnWaveformStatusChanged(waveForm, EventArgs.Empty);
            }

            /// <summary>
            /// Unloads natively only when something is loaded, drops the waveform, and clears
            /// duration, sample rate and metadata. It returns whether a waveform existed, which
            /// Load uses to decide on recreation.
            /// </summary>
            bool Unload()
            {
                if (loaded) FFAPI.AudioPlayerUnload(player);
                loaded = false;

                var wf = DisposeWaveform();

                UpdateInfo();
                UpdateState();
                return wf;
            }


            /// <summary>
            /// The value is stored even without a native handle but is only forwarded to the native
            /// player while the handle is live.
            /// </summary>
            public bool Looped { get { return looped; } set { looped = value; if (player > 0) FFAPI.SetAudioPlayerLoop(player, looped); } }
            #endregion


            #region waveform
            public bool HasWaveform { get { return waveForm != null; } }

            /// <summary>
            /// Created lazily and only while a file is loaded; otherwise it returns the current
            /// field, which may be null.
            /// </summary>
            public IWaveForm GetWaveForm()
            {
                if (waveForm == null && player > 0 && loaded)
                    waveForm = new WaveForm(this);

                return waveForm;
            }

            public void OnWaveformStatusChanged(object sender, EventArgs e)
            {
            }

            private bool DisposeWaveform()
            {
                if (waveForm != null)
                {
                    waveForm.Dispose();
                    waveForm = null;
                    return true;
                }
                return false;
            }
            #endregion


            #region public properties

            public Guid ID { get { return id; } set { id = value; } }

            public AVError Error { get { return (AVError)info.Error; } }

            public List<Tuple<int, string, string, string>> Metadata { get { return metadata; } }

            /// <summary>
            /// Getter: samples divided by sample rate, for example 96000 at 48000 Hz gives 2.0
            /// seconds, and 0 when no rate is known. Setter: seconds multiplied by the rate and
            /// truncated to a sample index, then the snapshot is refreshed so the getter shows the
            /// new position at once.
            /// </summary>
            public float Position
            {
                get
                {
                    if (sampleRate <= 0) return 0;
                    else return (float)position / sampleRate;
                }
                set
                {
                    if (player > 0)
                    {
                        FFAPI.SetAudioPlayerPosition(player, (long)(value * sampleRate));
                        UpdateState();
                    }
                }
            }

            public float Duration
            {
                get
                {
                    if (sampleRate <= 0) return 0;
                    else return (float)duration / sampleRate;
                }
            }

            public int SampleRate { get { return sampleRate; } }

            public long CPUMemory { get { return info.CpuMemory; } }
            #endregion


            #region functions

            public void Play()
            {
                if (player > 0)
                {
                    FFAPI.SetAudioPlayerPlayMode(player, FFAPI.AudioPlayerPlayMode.APM_Play);
                    UpdateState();
                }
            }

            public void Restart()
            {
                if (player > 0)
                {
                    FFAPI.AudioPlayerRestart(player);
                    UpdateState();
                }
            }

            public void Pause()
            {
                if (player > 0)
                {
                    FFAPI.SetAudioPlayerPlayMode(player, FFAPI.AudioPlayerPlayMode.APM_Pause);
                    UpdateState();
                }
            }

            /// <summary>
            /// The getter reads the info snapshot, so a change made through the setter (which does
            /// not call UpdateState) appears only after the next UpdateState, such as the next
            /// Tick.
            /// </summary>
            public bool Paused
            {
                get
                {
                    if (player <= 0) return false;
                    return info.PlayMode == FFAPI.AudioPlayerPlayMode.APM_Pause;
                }
                set
                {
                    if (player > 0)
                    {
                        if (value)
                            FFAPI.SetAudioPlayerPlayMode(player, FFAPI.AudioPlayerPlayMode.APM_Pause);
                        else FFAPI.SetAudioPlayerPlayMode(player, FFAPI.AudioPlayerPlayMode.APM_Play);
                    }
                }
            }

            /// <summary>
            /// Returns false without a live handle; otherwise it passes on the native complete
            /// signal as a bool.
            /// </summary>
            public bool GetCompleteSignal() { return player > 0 ? FFAPI.GetAudioPlayerCompleteSignal(player) != 0 : false; }

            /// <summary>
            /// A negative position pauses the player. Otherwise the player switches to scrub mode
            /// and moves to the position in samples, for example 0.5 s at 44100 Hz gives sample
            /// 22050. The snapshot is not refreshed here.
            /// </summary>
            public void Scrub(float position)
            {
                if (player > 0)
                {
                    if (position < 0)
                        FFAPI.SetAudioPlayerPlayMode(player, FFAPI.AudioPlayerPlayMode.APM_Pause);
                    else
                    {
                        FFAPI.SetAudioPlayerPlayMode(player, FFAPI.AudioPlayerPlayMode.APM_Scrub);
                        FFAPI.SetAudioPlayerPosition(player, (long)(position * sampleRate));
                    }
                }
            }

            /// <summary>
            /// Same as Scrub, but switches to animated mode, so the player keeps running from the
            /// given position; a negative position pauses.
            /// </summary>
            public void Animate(float position)
            {
                if (player > 0)
                {
                    if (position < 0)
                        FFAPI.SetAudioPlayerPlayMode(player, FFAPI.AudioPlayerPlayMode.APM_Pause);
                    else
                    {
                        FFAPI.SetAudioPlayerPlayMode(player, FFAPI.AudioPlayerPlayMode.APM_Animated);
                        FFAPI.SetAudioPlayerPosition(player, (long)(position * sampleRate));
                    }
                }
            }
            #endregion

        }

        #endregion
    }
}
