/*
 * Probes a stream with the native player and returns its properties as a string-keyed dictionary.
 * GetVideoInfoAsync wraps the stream in AVStreamWrapper and configures a new player handle with
 * the wrapper's callbacks. It then drives the player through the metadata and info load states
 * with SetAndWaitForState, which polls the state and turns a failure state into an exception.
 * Info, stats and metadata are copied into the dictionary before the handle is deleted. The passed
 * stream is disposed together with the wrapper when the call ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static Zalrafen.Video.ClipEngine.FFAPI;

namespace Zalrafen.Video
{
    /// <summary>
    /// Various static Video Helper Functions.
    /// </summary>
    [Localizable(false)]
    public static class AVTools
    {
        /// <summary>
        /// Duration, DurationF, VideoCodec, SizeX, SizeY, the frame-rate keys, PixelAspect and
        /// Container are set on every successful call. AudioCodec and AudioChannels appear only
        /// when HasAudio is nonzero, and each metadata key appears only when the player reports
        /// such a stream. precise picks between the precise and good-estimate duration modes.
        /// Errors and timeouts propagate to the caller after the handle is deleted.
        /// </summary>
        public static async Task<Dictionary<string, object>> GetVideoInfoAsync(Stream stream, string filename = null, bool precise = true)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            using (AVStreamWrapper proxy = new AVStreamWrapper(stream))
            {
                var hnd = ClipEngine.FFAPI.NewAVPlayer();
                try
                {
                    var cfg = new AVPlayerConfig()
                    {
                        ReadProc = proxy.ReadProc,
                        SeekProc = proxy.SeekProc,
                        Filename = String.IsNullOrEmpty(filename) ? "" : filename,
                        DurationMode = precise ? AVPlayerDuration.PCD_Precise : AVPlayerDuration.PCD_GoodEstimate,
                        Flags = AVPlayerConfigFlags.PCF_DisableThreading,
                        AudioStreamMask = 0x8000_0000, // All audio-streams disabled
                        VideoStreamIndex = -1,
                        OutputFrameRateNum = 60000,
                        OutputFrameRateDen = 1000,
                    };

                    // Non-seekable streams are flagged as stream mode; for them the wrapper's Seek
                    // would return -1 anyway.
                    if (!stream.CanSeek)
                        cfg.Flags |= AVPlayerConfigFlags.PCF_StreamMode;

                    ClipEngine.FFAPI.SetAVPlayerConfig(hnd, ref cfg);

                    // Metadata is loaded before info. Each wait allows up to 3000 polls, and an
                    // error or timeout throws out of the method.
                    await SetAndWaitForState(hnd, AVPlayerState.PS_LoadMetadata, 3000);
                    await SetAndWaitForState(hnd, AVPlayerState.PS_LoadInfo, 3000);

                    AVPlayerInfo info;
                    AVPlayerStats stats;

                    ClipEngine.FFAPI.GetAVPlayerInfo(hnd, out info);
                    ClipEngine.FFAPI.GetAVPlayerStats(hnd, out stats);

                    // Duration is counted in the common timebase and converted to seconds. The
                    // cast to double comes first, so nothing is truncated. For example, 180000
                    // ticks with a timebase of 1/90000 gives 2.0.
                    result["Duration"] = (double)stats.Duration * info.CommonTimebaseNum / info.CommonTimebaseDen;
                    result["DurationF"] = info.TotalFrames;
                    result["VideoCodec"] = info.VideoCodec;
                    result["SizeX"] = info.SizeX;
                    result["SizeY"] = info.SizeY;
                    // For example, 30000/1001 gives about 29.97. The exact numerator and
                    // denominator are also stored for callers that need them.
                    result["Framerate"] = (double)info.FrameRateNum / info.FrameRateDen;
                    result["FramerateFnum"] = info.FrameRateNum;
                    result["FramerateFden"] = info.FrameRateDen;
                    result["PixelAspect"] = (double)info.PixelAspect;

                    if (info.HasAudio != 0)
                    {
                        result["AudioCodec"] = info.AudioCodec;
                        result["AudioChannels"] = info.AudioChannels;
                    }

                    result["Container"] = info.ContainerFormat;

                    // The first pass creates an empty dictionary for each "streamtype" entry and
                    // records its stream number in a parallel list. Position i in videoStreamIdx
                    // therefore names the dictionary at index i of VideoMetaData, and the audio
                    // lists match the same way. A negative stream number marks container-level
                    // metadata. The loop ends when GetAVPlayerMetadata returns 0.
                    int idx = 0;
                    MetadataInfo mi;
                    List<int> videoStreamIdx = new List<int>();
                    List<int> audioStreamIdx = new List<int>();

                    while (ClipEngine.FFAPI.GetAVPlayerMetadata(hnd, idx, out mi) != 0)
                    {
                        if (mi.Key == "streamtype")
                        {
                            if (mi.Stream >= 0)
                            {
                                if (mi.Value == "video")
                                {
                                    if (!result.ContainsKey("VideoMetaData"))
                                        result["VideoMetaData"] = new List<Dictionary<string, string>>();

                                    ((ICollection<Dictionary<string, string>>)result["VideoMetaData"]).Add(new Dictionary<string, string>());
                                    videoStreamIdx.Add(mi.Stream);
                                }
                                else if (mi.Value == "audio")
                                {
                                    if (!result.ContainsKey("AudioMetaData"))
                                        result["AudioMetaData"] = new List<Dictionary<string, string>>();

                                    ((ICollection<Dictionary<string, string>>)result["AudioMetaData"]).Add(new Dictionary<string, string>());
                                    audioStreamIdx.Add(mi.Stream);
                                }
                            }
                            else
                                result["ContainerMetaData"] = new Dictionary<string, string>();
                        }
                        idx++;
                    }

                    // The second pass fills the dictionaries from the first pass with every other
                    // key, so it must run after that pass. Entries for streams typed neither video
                    // nor audio are skipped, and a repeated key overwrites the earlier value.
                    idx = 0;
                    while (ClipEngine.FFAPI.GetAVPlayerMetadata(hnd, idx, out mi) != 0)
                    {
                        if (mi.Key != "streamtype")
                        {
                            if (mi.Stream >= 0)
                            {
                                int i = videoStreamIdx.IndexOf(mi.Stream);

                                if (i >= 0)
                                {
                                    ((List<Dictionary<string, string>>)result["VideoMetaData"])[i][mi.Key] = mi.Value;
                                }
                                else
                                {
                                    i = audioStreamIdx.IndexOf(mi.Stream);

                                    if (i >= 0)
                                    {
                                        ((List<Dictionary<string, string>>)result["AudioMetaData"])[i][mi.Key] = mi.Value;
                                    }
                                }
                            }
                            else
                                ((Dictionary<string, string>)result["ContainerMetaData"])[mi.Key] = mi.Value;
                        }
                        idx++;
                    }
                }
                finally
                {
                    // This finally block runs inside the using, so the player is deleted before
                    // the wrapper disposes the stream and its callbacks become collectible.
                    ClipEngine.FFAPI.DeleteAVPlayer(hnd);
                }
            }

            return result;
        }
        
        /// <summary>
        /// Requests the state, then polls up to timeout times with a 5 ms delay between polls.
        /// timeout therefore counts polls, not milliseconds: 3000 means at least 15 seconds.
        /// PS_Empty is treated as a failure just like PS_Error.
        /// </summary>
        static async Task SetAndWaitForState(AVPlayerHandle hnd, AVPlayerState state, int timeout)
        {
            SetAVPlayerState(hnd, state);

            for (int i = 0; i < timeout; i++)
            {
                AVPlayerState cur = GetAVPlayerState(hnd);

                if (cur == state)
                    return;

                if (cur == AVPlayerState.PS_Empty || cur == AVPlayerState.PS_Error)
                {
                    // Builds the exception text from the error enum name. It drops the first four
                    // characters and puts a space before each capital letter, so a remainder
                    // "AbCd" becomes "Ab Cd".
                    string err = ClipEngine.FFAPI.GetAVPlayerError(hnd).ToString().Substring(4);
                    err = System.Text.RegularExpressions.Regex.Replace(err, "[A-Z]", " $0").Trim();
                    throw new Exception(err);
                }

                await Task.Delay(5);
            }

            throw new TimeoutException();
        }
    }
}
