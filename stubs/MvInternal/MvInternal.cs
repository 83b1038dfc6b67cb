// Stand-in for the Matrox DSX board interop (MvInternal): the COM interfaces, structures, enums and
// timing helpers the kernel's Matrox wrappers (Zalrafen.Kernel/src/Kernel/Sys/Matrox) call. There is no board:
// the COM classes the wrappers create by CLSID do not exist, so nothing hands out these interfaces;
// the timing helpers compute for real. It is compiled into Zalrafen.Kernel, as the original interop
// was, because its structures carry the kernel's own Matrox enums (ScanMode, Polarity, SurfaceFormat...).
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys.Matrox
{
    public static class MvInternal
    {
        #region enums

        public enum EMvFrameRate
        {
            keFrameRateNull = 0, keMvFrameRate24, keMvFrameRate24_2997, keMvFrameRate25, keMvFrameRate29_97,
            keMvFrameRate30, keMvFrameRate50, keMvFrameRate59_94, keMvFrameRate60,
        }

        public enum EMvAspectRatio { keMvAspectRatioInvalid = 0, keMvAspectRatio_4_3, keMvAspectRatio_16_9 }
        public enum EMvColorimetry { keMvColorimetryInvalid = 0, keMvColorimetryITUR_BT_601, keMvColorimetryITUR_BT_709 }
        public enum EMvImageOrigin { keMvImageOriginInvalid = 0, keMvImageOriginTopLeft, keMvImageOriginBottomLeft }
        public enum EMvSurfaceType { keMvSurfaceTypeInvalid = 0, keMvSurfaceType2D }
        public enum EMvFaceType { keMvFaceTypeFront = 0 }
        public enum EMvFilterMode { keMvFilterModeNone = 0 }
        public enum EMvAliasAccessType { keMvAliasAccessTypeReadOnly = 0, keMvAliasAccessTypeWrite }
        public enum EMvColor { keMvColorBlack = 0, keMvColorWhite, keMvColorRed, keMvColorGreen, keMvColorBlue }
        public enum EMvIOCommand { keIOCommandGetCurrent = 0, keIOCommandSetCurrent, keIOCommandGetDefault, keIOCommandSetDefault }
        public enum EMvVideoOutputParameter { keVideoOutputWatchdogEnable = 0, keVideoOutputWatchdogTimeOut }
        public enum EMvGenlockParameter { keGenlockHorizontalDelay = 0, keGenlockVerticalDelay }
        public enum EMvGenlockSourceInternal { keGenlockAnalogBlackBurst = 2, keGenlockAnalogHighBandTriLevel = 8, keGenlockHDSync = 16, keGenlockWordClockTTL = 32 }
        [Flags] public enum EMvGenlockSource { keGenlockSourceNone = 0 }

        #endregion

        #region structures

        public struct SMvPointF { public float fX, fY; }

        public struct SMvResolutionInfo
        {
            public uint size;
            public EMvAspectRatio eAspectRatio;
            public EMvFrameRate eFrameRate;
            public ScanMode eScanMode;
            public uint ulWidth;
            public uint ulHeight;
            public uint ulComponentBitCount;
        }

        public struct SMvCreateSurfaceDescription
        {
            public int size;
            public EMvSurfaceType eType;
            public SurfaceFormat eFormat;
            public EMvColorimetry eColorimetry;
            public EMvImageOrigin eImageOrigin;
            public MemoryLocation eMemoryLocation;
            public Polarity ePolarity;
            public bool bUseAlpha;
            public bool bIsVideoShaped;
            public int ulComponentBitCount;
            public int ulWidth;
            public int ulHeight;
            public int ulDepth;
            public int ulMipmapCount;
            public SMvPointF ptDestinationPosition;
        }

        public struct SMvUserBufferSurfaceDescription
        {
            public int size;
            public EMvSurfaceType eType;
            public SurfaceFormat eFormat;
            public EMvColorimetry eColorimetry;
            public EMvImageOrigin eImageOrigin;
            public Polarity ePolarity;
            public bool bUseAlpha;
            public bool bIsVideoShaped;
            public int ulComponentBitCount;
            public int ulWidth;
            public int ulHeight;
            public int ulDepth;
            public SMvPointF ptDestinationPosition;
            public IntPtr pBuffer;
            public int ulBufferSizeInBytes;
            public int ulRowPitchInBytes;
        }

        public struct SMvLockSurfaceDescription
        {
            public int size;
            public IntPtr pBuffer;
            public uint ulRowPitchInBytes;
        }

        public struct SMvMGF2FileInfo
        {
            public int Size;
            public SurfaceFormat eSurfaceFormat;
            public EMvImageOrigin eImageOrigin;
            public int ulComponentBitCount;
            public int ulWidth;
            public int ulHeight;
        }

        public struct SMvHardwareProfileInfo
        {
            public HardwareProfile eHardwareProfileType;
            public int ulHardwareProfileIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string wszHardwareProfileName;
        }

        public struct SMvEnumHardwareProfileInfo
        {
            public int size;
            public bool bIsAvailable;
            public HardwareSerie eHardwareSerie;
            public int iXLinkID;
            public int iXLinkHDID;
            public SMvHardwareProfileInfo sHardwareProfileInfo;
        }

        public struct SMvDeviceCount
        {
            public int uiNumberOfAudioCaptureDevices;
            public int uiNumberOfAudioPlaybackDevices;
            public int uiNumberOfAudioVoiceOverMixerDevices;
            public int uiNumberOfIODevices;
        }

        public struct SMvIORange
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Unit;
            public double dMinimum;
            public double dMaximum;
            public double dSuggestedGranularity;
            public double dHardwareGranularity;
            public double dDefaultFactory;
        }

        public struct SMvVideoIOInfo
        {
            public int size;
            public VideoSignal eSupportedVideoSignalOutputs;
        }

        public struct SMvVideoPlaybackNotifications { public int size; }

        public struct SMvEffectCapabilities
        {
            public int size;
            public Guid EffectGUID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string wszInternalName;
            public bool bIsFilterSupported;
            public bool bIsPixelBasedFilter;
            public bool bIsDownstreamFilterOptimized;
            public bool bIsTransitionSupported;
            public bool bIsDownstreamTransitionOptimized;
            public bool bHasEffectKey;
            public bool bIsHostAccelerated;
            public bool bIsGraphicEngineAccelerated;
            public bool bIsShapedInputsSupported;
            public bool bIsUnshapedInputsSupported;
            public bool bIsShapedOutputSupported;
            public bool bIsUnshapedOutputSupported;
            public bool bIsMipmapNeededOnInput;
            public bool bIsGraphicOutMemoryNeededOnOutput;
        }

        #endregion

        #region interfaces

        public interface IMvFlexEngineCreator
        {
            void CreateEngine(HardwareProfile profileType, int profileIndex, int flags, out IMvFlexEngine engine);
        }

        public interface IMvHardwareProfileEnumerator
        {
            uint Next(int count, ref SMvEnumHardwareProfileInfo info, out int fetched);
        }

        public interface IMvFlexEngine
        {
            void SetThreadPriority(int priority);
            void CopySurface(IMvSurface source, IntPtr sourceRect, IMvSurface destination, IntPtr destinationRect, EMvFilterMode filter, int reserved);
            void CreateSurface(ref SMvCreateSurfaceDescription description, out IMvSurface surface);
            void CreateSurfaceForUserBufferEx(ScanMode scanMode, out IMvSurface surface);
            void CreateSurfaceAlias(out IMvSurface surface);
            void CreateAVContentPoolManager(int maxCount, IMvAVContentCompletionObserver observer, string name, out IMvAVContentPoolManager pool);
            void GetCompositorInterface(out IMvCompositor compositor);
            void GetInputOutputIndependentInterface(out IMvInputOutputIndependent io);
            void GetClockInterface(out IMvClock clock);
            void GetDeviceCount(out SMvDeviceCount count);
            void GetHardwareInformationInterface(out IMvHardwareInformation information);
        }

        public interface IMvInputOutputIndependent
        {
            void GetVideoCaptureInterface(VideoIOChannel channel, out IMvVideoCaptureControl control);
            void GetIODeviceInterface(int index, out IMvIODeviceControl control);
            void GetGenlockInterface(out IMvGenlockControl control);
            void ControlVideoCaptureResolution(EMvIOCommand command, ref SMvResolutionInfo resolution, VideoIOChannel channel);
            void ControlGenlockResolution(EMvIOCommand command, ref SMvResolutionInfo resolution);
            void GetVideoPlaybackInterface(VideoIOChannel channel, out IMvVideoPlaybackControl control);
            /// <summary>Name of an I/O device and the channels (VideoIOChannel bits) it captures and plays.</summary>
            void GetIODeviceInfo(int index, out string name, out VideoIOChannel captureChannels, out VideoIOChannel playbackChannels);
        }

        public interface IMvClock
        {
            void GetTime(out ulong time);
        }

        public interface IMvHardwareInformation { }

        public interface IMvMGF2Reader
        {
            void OpenFile(string fileName);
            void GetMGF2FileInfo(ref SMvMGF2FileInfo info);
            void ReadBuffer(IMvSurface surface);
            void Close();
        }

        public interface IMvSurface
        {
            void Lock(int level, EMvFaceType face, ref SMvLockSurfaceDescription description);
            void Unlock(int level, EMvFaceType face);
            void Clear(EMvColor color, float alpha, int threadPoolIndex);
            void AssignUserBufferReference(ref SMvUserBufferSurfaceDescription description);
            void AssignAliasReferenceEx(IMvSurface surface, EMvAliasAccessType access, ScanMode scanMode);
        }

        public interface IMvAVContent
        {
            void GetReadCompletionEvent(out IntPtr handle);
            void GetWriteCompletionEvent(out IntPtr handle);
            void Flush();
            void GetReadCount(out int count);
            void GetWriteCount(out int count);
            void IncrementReadCount();
            void IncrementWriteCount();
            bool IsReadyForRead();
            void SignalReadCompletion();
            void SignalWriteCompletion();
            void GetTimeStampInfo(out ulong timeStamp);
            void SetTimeStampInfo(ref ulong timeStamp);
        }

        public interface IMvAVContentCompletionObserver
        {
            void OnAVContentCompletion(IMvAVContent content);
        }

        public interface IMvAVContentPoolManager
        {
            int GetNumberOfLinkedAVContent();
            void LinkAVContent(IMvAVContent content);
            uint WaitForAVContent(out IMvAVContent content);
            uint GetAVContent(out IMvAVContent content);
        }

        public interface IMvCompositor
        {
            void UpstreamCompose(IMvSurface output, int count, IMvSurface[] inputs, IMvEffectSettings[] effects, int reserved);
            void DownstreamCompose(IMvSurface output, int count, IMvSurface[] inputs, IMvEffectSettings[] effects, IMvSurface background,
                EMvColor backgroundColor, BackgroundHandling backgroundHandling, int reserved);
        }

        public interface IMvEffectSettings
        {
            int GetVersion();
        }

        public interface IMvCompositorSettings : IMvEffectSettings
        {
            void SetLayerOpacity(float opacity);
        }

        public interface IMvEffectSettingsPool
        {
            void GetEffectSettings(out IMvEffectSettings settings);
        }

        public interface IMvEffectEnumerator
        {
            void Reset();
            int Next(int count, ref SMvEffectCapabilities capabilities, out int fetched);
        }

        public interface IMvVideoCaptureControl
        {
            void GetPreroll(out ulong preroll);
            void CaptureBuffer(IMvSurface surface);
            void CancelAll();
        }

        public interface IMvVideoPlaybackControl
        {
            void GetPreroll(out ulong preroll);
            void CancelAll();
            void CancelFrom(ulong time);
            void SetStillMode(StillMode mode, ulong time);
            void PlayBuffer(IMvSurface surface);
        }

        public interface IMvIODeviceControl
        {
            void ControlVideoSource(EMvIOCommand command, ref VideoSignal signal, IntPtr reserved, VideoIOChannel channel);
            void ControlVideoOutput(EMvIOCommand command, EMvVideoOutputParameter parameter, ref int value, int size, VideoIOChannel channel);
            void GetVideoIOInfo(VideoIOChannel channel, ref SMvVideoIOInfo info);
        }

        public interface IMvGenlockControl
        {
            void ControlGenlockSource(EMvIOCommand command, ref int source, ref int parameter);
            void GetSupportedGenlockSources(out EMvGenlockSource sources);
        }

        public interface IMvGenlockControl_Long
        {
            void ControlGenlock(EMvIOCommand command, EMvGenlockParameter parameter, ref int value, int size);
        }

        #endregion

        #region timing

        /// <summary>Frames per second of a frame rate (0 for none).</summary>
        static double FramesPerSecond(EMvFrameRate rate)
        {
            switch (rate)
            {
                case EMvFrameRate.keMvFrameRate24: return 24;
                case EMvFrameRate.keMvFrameRate24_2997: return 24000.0 / 1001;
                case EMvFrameRate.keMvFrameRate25: return 25;
                case EMvFrameRate.keMvFrameRate29_97: return 30000.0 / 1001;
                case EMvFrameRate.keMvFrameRate30: return 30;
                case EMvFrameRate.keMvFrameRate50: return 50;
                case EMvFrameRate.keMvFrameRate59_94: return 60000.0 / 1001;
                case EMvFrameRate.keMvFrameRate60: return 60;
                default: return 0;
            }
        }

        /// <summary>Length of one sample in 100-ns units: one field for interlaced scan, one frame for progressive.</summary>
        static double SampleDuration(ScanMode scanMode, EMvFrameRate rate)
        {
            var fps = FramesPerSecond(rate);
            if (fps <= 0) throw new ArgumentException("No frame rate set.", nameof(rate));
            return 1e7 / (scanMode == ScanMode.Progressive ? fps : fps * 2);
        }

        /// <summary>The sample that is running at the given time (time in 100-ns units).</summary>
        public static ulong GetSampleForNanoTime(ulong time, uint height, ScanMode scanMode, EMvFrameRate rate)
            => (ulong)Math.Floor(time / SampleDuration(scanMode, rate) + 1e-6);

        /// <summary>The time at which the given sample starts (in 100-ns units).</summary>
        public static ulong GetNanoTimeForSample(ulong sample, uint height, ScanMode scanMode, EMvFrameRate rate)
            => (ulong)Math.Ceiling(sample * SampleDuration(scanMode, rate) - 1e-6);

        /// <summary>The start time of the first sample that begins at or after the given time.</summary>
        public static ulong GetNextSampleNanoTime(ulong time, SMvResolutionInfo resolution)
        {
            var sample = GetSampleForNanoTime(time, resolution.ulHeight, resolution.eScanMode, resolution.eFrameRate);
            var start = GetNanoTimeForSample(sample, resolution.ulHeight, resolution.eScanMode, resolution.eFrameRate);
            return start >= time ? start : GetNanoTimeForSample(sample + 1, resolution.ulHeight, resolution.eScanMode, resolution.eFrameRate);
        }

        #endregion
    }
}
