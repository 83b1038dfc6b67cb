/*
 * Declares the movie clip contract and the internal video player behind it, along with
 * color-range, deinterlace and loop enums. IVideoPlayer takes its whole setup in one Load call,
 * and is then driven by Play, Pause, Seek, Scrub and Animate. Frames come out as a VTexture, and
 * state, errors, memory use and stream details are read through properties.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SlimDX.Direct3D9;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Gfx.Shader;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;
using System.Drawing.Design;







using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Tools;



using static Zalrafen.Video.ClipEngine;


using System.Diagnostics.Contracts;
using Zalrafen.Kernel.Engine.Interfaces;
using FFAPI = Zalrafen.Video.ClipEngine.FFAPI;
using static Zalrafen.Video.ClipEngine.FFAPI;

namespace Zalrafen.Video
{
    /// <summary>
    /// Off is 0, the value of an unset field.
    /// </summary>
    public enum OverrideColorRange
    {
        Off = 0,
        Full = 1,
        Limited = 2,
    }

    public interface IMovieClip : IVComponent, IValidateable, IDisposableEx
    {
        bool HasOptions { get; }
        MovieClipOptions Options { get; set; }
    }

    /// <summary>
    /// Also provides waveforms through IWaveformProvider.
    /// </summary>
    internal interface IVideoPlayer : IWaveformProvider
    {
        void SetSceneActive(bool active);
        Guid ID { get; set; }
        bool IsReady { get; }
        bool IsPlaying { get;  }
        bool Loaded { get; }
        bool Enabled { get; set; }
        /// <summary>
        /// DeInterlace can be set after loading, while DeInterlaceOddLines and DeInterlaceField are
        /// read-only.
        /// </summary>
        DeInterlaceMode DeInterlace { get; set; }

        bool DeInterlaceOddLines { get; }
        int  DeInterlaceField { get; }

        /// <summary>
        /// Takes the whole setup at once: buffer mode and count, source, stream choice, autoplay
        /// direction, clip and loop points as floats, loop and deinterlace modes, color overrides,
        /// and image-sequence search settings. Loop settings can also be changed afterwards through
        /// SetLoopMode and SetLoopPoints, and audio streams through SetAudioStreams.
        /// </summary>
        void Load(
            MovieClipBufferMode mode,
            int        bufferCount,
            String     filenameOrUri, 
            Boolean    mipmaps,
            Int32      videoStream,
            UInt32     audioStreamMask,
            PlayMode   autoplay,
            Boolean    async, 
            Boolean    stream,
            float      clipstart,
            float      loopstart,
            float      loopend,
            float      clipend,
            LoopMode   loop,
            bool       enabled,
            DeInterlaceMode deinterlace,
            ClipEngine.AVColorSpace colorspace,
            OverrideColorRange colorrange,
            bool         disableThreading,
            bool         disableCompensation,
            bool         ignoreDuration,
            bool         deClick,
            string       displayName,
            int          imageSeqStartSearchIndex,
            int          imageSeqStartSearchRange,
            GammaAndPremul hint,
            NullTextureImage nullTexture,
            float           overrideframerate,
            bool            mergeAudio,
            uint            overridebuffersize);

        void Unload();

        void SeekStart();
        void Play(PlayMode mode);
        void Restart(PlayMode mode);
        void ForcePause( bool on );
        void SeekFrames( Int32 nFrames );
        /// <summary>
        /// Overloaded by argument type: a Single goes to a time and an Int32 to a frame number. So
        /// Seek(2) targets frame 2, while Seek(2f) targets time 2.
        /// </summary>
        void Seek(Single time);
        void Seek(Int32 frameNum);
        long GetTick();
        void SetAudioStreams(AudioStreamPara[] streams);

        void SetLoopMode(LoopMode mode);
        void SetLoopPoints(float start, float startLoop, float endLoop, float end);
        void PreloadLoopFrame(int frame);

        FFAPI.AVPlayerState State { get; }
        AVError             ErrorCode { get; set; }
        long   Memory { get; }
        long   GPUMemory { get; }
        long   CPUMemory { get; }
        bool   MemoryValuesValid { get; }

        VTexture Texture { get; }
        bool IsTextureEmpty { get; }
        bool CheckTextureChangeAndReset();

        void Scrub(float position, bool withAudio);
        void PlayAt(float position );
        void Pause();
        void Animate(float position);

        List<Tuple<int, string, string, string>> Metadata { get; }

        float Position { get; }
        string ContainerFormat { get; }
        float Duration { get; }
        int FrameCount { get; }
        AVPlayerDuration DurationPrecision { get; }

        bool HasAudio { get; }

        AVSignals PullSignals();
        void UpdateState();

        // Video Stream info
        int Width { get; }
        int Height { get; }
        string VideoCodec { get; }
        string PixelFormatName { get; }
        float PixelAspect { get; }
        bool HasAlpha { get; }

        // Audio Stream info
        string AudioCodec { get; }
        int AudioChannels { get; }
        int AudioFrequency { get; }

        float FrameRate { get; }
        int   FrameRateNum { get; }
        int   FrameRateDen { get; }
    }

    #region FFReader Options Enums

    /// <summary>
    /// Off is 0; the odd-first and even-first modes come as a plain pair and an FP pair.
    /// </summary>
    public enum DeInterlaceMode
    {
        Off = 0,
        OddFirst = 1,
        EvenFirst = 2,
        OddFirstFP = 3,
        EvenFirstFP = 4,
    }

    /// <summary>
    /// Disable is 0, so an unset value turns looping off.
    /// </summary>
    public enum LoopMode
    {
        Disable = 0,
        Normal = 1,
        PingPong = 2,
    }

    #endregion
}
