/*
 * Contracts for audio clips and the internal audio player behind them, plus shared playback enums.
 * IAudioPlayer is loaded from a file name or URI and driven by Play, Pause, Restart, Scrub and
 * Animate with float positions. It reports problems as an AVError through Error and is released
 * with Unload. It also provides waveforms through IWaveformProvider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using static Zalrafen.Video.ClipEngine;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using static Zalrafen.Video.ClipEngine.FFAPI;

namespace Zalrafen.Video
{
    public interface IAudioClip : IVComponent, IValidateable, IDisposableEx
    {
        AudioClipOptions Options { get; set; }
    }

    internal interface IAudioPlayer : IWaveformProvider
    {



        bool Loaded { get; }
        Guid ID { get; set; }

        void Load( string filenameOrUri, int audioPair, bool? multiPlay, uint streamMask, bool disableCompensation );
        void Unload();
        void SetStreams(AudioStreamPara[] streams);

        bool Looped { get; set; }

        List<Tuple<int, string, string, string>> Metadata { get; }
        float Position { get; set; }
        float Duration { get; }
        int SampleRate { get; }

        AVError Error { get; }

        void Play();
        void Restart();
        void Pause();
        bool GetCompleteSignal();

        void Scrub(float position);

        bool Paused { get; set; }
        void Animate( float position );
        void UpdateState();

        long CPUMemory { get; }
    }

    /// <summary>
    /// The sign gives the direction: -1 backward, 0 pause, 1 forward.
    /// </summary>
    public enum PlayMode
    {
        Backward = -1,
        Pause    = 0,
        Forward  = 1
    }

    public enum AfterSeekAction
    {
        Preserve = 1,
        Play     = 2,
        Pause    = 3,
    }

    public enum NullTextureImage
    {
        Black = 0,
        Transparent = 1,
        White = 2
    }

    /// <summary>
    /// None is zero and hidden from property browsers, and MergeMonoStreams is bit 1.
    /// </summary>
    [Flags]
    public enum AudioFlags
    {
        [Browsable(false)]
        None = 0,
        [GroupFlags(1, false, DisplayName = "Merge mono streams")]
        MergeMonoStreams = 1,
    }
}
