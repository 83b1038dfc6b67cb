// Stand-in for the native video pipe (Zalrafen.Video.VideoPipe) of the video engine: the boards,
// streams, crosspoints, tracking and render-to-disk writer behind the kernel's machine manager.
// There is no video hardware and no native engine: the pipe holds only the streams its default
// configurations create (one DirectX output, or shared-surface outputs), no input, board, audio or
// tracking device, and render-to-disk never starts. Audio sources and sinks are only registered;
// the LTC decoder works for real on the samples it is given. Its options hold their values for real.
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Config;
using SM = Zalrafen.Remoting4.SceneModel;

namespace Zalrafen.Video
{
    /// <summary>Access to the live options of a machine (implemented by the machine manager's option manager).</summary>
    public interface ILiveOptionsAccess
    {
        Zalrafen.Remoting4.Templates.TemplateData OptionData { get; }
        object GetValue(string dataItem, bool throwException);
        object SetValue(string dataItem, object value, bool throwException);
        event EventHandler RenderFlagsChanged;
        int RenderFrameCount { get; set; }
    }

    public class VideoPipe : IDisposable
    {
        #region enums
        public enum VendorIdEnum { Unknown = 0, ZALRAFEN, REALTIME_PC, VirtualDeviceR2D, ViO, ViO3G, OPENVR, MOTALK, MOCORE, MOSYS, ARTOOLKIT, SharedSurface, VP_VENDOR_NDI }
        public enum TrackingVendorEnum { Unknown = 0, MoTalk, MoCoRe, Mosys, ARToolkit, HTC, Oculus }
        public enum PipeUsage { Default = 0, Program, Preview }
        public enum RgbBufferFormat { UInt8 = 0, RGB_888_P = UInt8, UInt10, UInt16, Float16, Float32 }
        /// <summary>Same values as the kernel's PlayoutImageFormat.</summary>
        public enum RenderToDiskFileFormat { NONE = 0, TGA, TIF, JPG, PNG, BMP, XDCAMIMX, XDCAMHD422GOP, TestNull }
        public enum VideoFormat { Cinema = 0, PAL, NTSC, HD720p_50, HD720p_5994, HD1080i_50, HD1080i_5994, HD1080p_25, HD1080p_2398, HD1080p_2997 }
        [Flags] public enum AudioMatrixFlags { None = 0, SwapChannels = 1, MuteLeft = 2, MuteRight = 4, Mono = 8 }
        public enum InputEventType { None = 0, KeyDown, KeyUp, TouchAdd, TouchMove, TouchRemove, TouchTerminate, TouchReset }
        [Flags]
        public enum StreamLicenseInfo
        {
            None = 0, CHANNEL_IO_ONE = 1, CHANNEL_IO_TWO = 2, CHANNEL_IO_THREE = 4, CHANNEL_IO_FOUR = 8,
            HOUT_DOPESHEET = 16, MONITOR_FEED = 32, SYSTEM_HOUT_IPHIGH = 64, VG_INTERFACE = 128, NTI_INTERFACE = 256,
        }
        /// <summary>Stream options; pairs (Key0/Key1, CropX/CropX+1 …) stay adjacent.</summary>
        public enum StreamOption
        {
            OUTPUT_ALPHA = 0, Key, Key0 = Key, Key1, DsKey, DsKey0 = DsKey, DsKey1, CropX, CropX1, CropY, CropY1,
            KeyGamma, KeyPostGamma, KeyBalance, HueAngle, DsShift, DsBalance, DownScale, CkThreshold, CkOut,
            ChromaThreshold, ChromaSustain, BalManual,
        }
        #endregion

        #region small types
        public struct Rate
        {
            public int Num, Den;
            public Rate(int num, int den) { Num = num; Den = den; }
            public double Value => Den == 0 ? 0 : (double)Num / Den;
        }
        public class EnumValue
        {
            public int Value; public string Name;
            public EnumValue(int value, string name) { Value = value; Name = name; }
            public override string ToString() => Name;
        }
        public class ValueHolder<T> { public T Value; }
        public class RateHolder { public Rate Rate; }
        public struct InputEvent { public InputEventType Type; public uint ID; public float X, Y; }
        public struct TrackingData
        {
            public Zalrafen.Kernel.Engine.Matrix44 Ws2Cs0, Ws2Cs1, Cs2Ss0, Cs2Ss1;
            public float ZNear, ZFar;
            public int LensDistortion;
            public int Stereo;
        }
        public class PcFormatInfo { public int SizeX = 1920, SizeY = 1080; }
        public class PcFieldsInfo { public bool Interlaced; }
        /// <summary>Created streams by kind, for the licence details.</summary>
        public struct StreamCounter
        {
            public StreamLicenseInfo AccumulatedFlags;
            public int OutSdi, OutSdi3GOnly, OutNdi, OutSharedSurface, OutNullDevice, OutVio, OutEncStream, OutHighendIp, OutDirectX, InVio;
            /// <summary>All counted streams, and the number of kinds in use.</summary>
            public void Summarize(out int streams, out int kinds)
            {
                var all = new[] { OutSdi, OutSdi3GOnly, OutNdi, OutSharedSurface, OutNullDevice, OutVio, OutEncStream, OutHighendIp, OutDirectX, InVio };
                streams = all.Sum();
                kinds = all.Count(n => n > 0);
            }
        }
        public enum StreamState { Stopped = 0, Running, Ok = Running, Error }
        public class AudioDelayInfo : IDisposable
        {
            public StreamInfo FromStream, ToStream;
            public int FromStereoPair, ToStereoPair;
            public void Dispose() { FromStream = ToStream = null; }
        }
        public class AudioDelayGroup
        {
            public string Name;
            /// <summary>The group's stereo matrix (left, right, left-to-right, right-to-left) and the frame it applies from.</summary>
            public float VolL = 1, VolR = 1, VolLS, VolRS; public ulong VolumeFrame;
            /// <summary>Sets the matrix from the given frame on; true on failure (never: the values are only held).</summary>
            public bool SetVolume(float volL, float volR, float volLS, float volRS, ulong frame)
            {
                VolL = volL; VolR = volR; VolLS = volLS; VolRS = volRS; VolumeFrame = frame;
                return false;
            }
        }
        public class BoardInfo
        {
            public VendorIdEnum Vendor;
            public string KeyCode;
            public List<Option> Settings = new List<Option>();
            public BoardInfo(VendorIdEnum vendor, string keyCode) { Vendor = vendor; KeyCode = keyCode; }
        }
        public class PortInfo { public int Port; }
        #endregion

        #region options
        /// <summary>A setting of the video engine, shown as a live option.</summary>
        public abstract class Option : ILocalOption
        {
            protected Option(Zalrafen.Kernel.SettingFlagsAttribute attr) { Attribute = attr; }
            public Zalrafen.Kernel.SettingFlagsAttribute Attribute { get; }
            public string Name => Attribute?.Name;
            public int Opt { get; set; }
            public event EventHandler SettingChanged;
            protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
            public abstract object ObjectValue { get; set; }
            object ILocalOption.Value { get { return ObjectValue; } set { ObjectValue = value; } }
            public abstract SM.DataItem CreateDataItem();
            protected T Init<T>(T p) where T : SM.Property
            {
                p.Name = Name; p.Label = Name;
                p.Mode = SM.DataMode.Read | SM.DataMode.Write;
                p.Tag = this;
                p.Default = Convert.ToString(ObjectValue, System.Globalization.CultureInfo.InvariantCulture);
                return p;
            }
        }
        public abstract class Option<T> : Option
        {
            T value;
            protected Option(Zalrafen.Kernel.SettingFlagsAttribute attr, T value) : base(attr) { this.value = value; }
            public virtual T Value
            {
                get { return value; }
                set { if (!EqualityComparer<T>.Default.Equals(this.value, value)) { this.value = Coerce(value); OnSettingChanged(); } }
            }
            protected virtual T Coerce(T v) => v;
            public override object ObjectValue { get { return Value; } set { Value = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } }
        }
        public class OptionBool : Option<bool>
        {
            public OptionBool(Zalrafen.Kernel.SettingFlagsAttribute attr, bool value) : base(attr, value) { }
            public override SM.DataItem CreateDataItem() => Init(new SM.Boolean());
        }
        public class OptionInt : Option<int>
        {
            public int Min { get; }
            public int Max { get; }
            public OptionInt(Zalrafen.Kernel.SettingFlagsAttribute attr, int value, int min, int max) : base(attr, Math.Max(min, Math.Min(max, value))) { Min = min; Max = max; }
            protected override int Coerce(int v) => Math.Max(Min, Math.Min(Max, v));
            public override SM.DataItem CreateDataItem() { var i = Init(new SM.Integer()); i.Min = Min; i.Max = Max; return i; }
        }
        public class OptionString : Option<string>
        {
            public OptionString(Zalrafen.Kernel.SettingFlagsAttribute attr, string value) : base(attr, value) { }
            public override SM.DataItem CreateDataItem() => Init(new SM.String());
        }
        public class OptionEnum : Option<string>
        {
            public string[] Choices { get; }
            public OptionEnum(Zalrafen.Kernel.SettingFlagsAttribute attr, string[] choices, string value) : base(attr, value ?? (choices.Length > 0 ? choices[0] : null)) { Choices = choices; }
            public override SM.DataItem CreateDataItem() { var e = Init(new SM.Enum()); e.Elements = Choices; return e; }
        }
        #endregion

        #region StreamInfo
        public class StreamInfo
        {
            /// <summary>None: straight (de-multiplied) alpha; RGBA: the rendered, premultiplied output; RGB_Alpha: alpha recovered only.</summary>
            public enum AlphaOutputEnum
            {
                Default = 0, None = Default, No = Default, Straight = Default,
                RGBA = 1, Keep = RGBA, Premultiplied = RGBA,
                RGB_Alpha = 2, Combined = RGB_Alpha,
                Graphics_premult = 3,
            }

            readonly Dictionary<StreamOption, int> options = new Dictionary<StreamOption, int>();
            public StreamInfo(BoardInfo master, string keyCode) { Master = master; KeyCode = keyCode; }

            public BoardInfo Master { get; }
            public string KeyCode { get; }
            public Guid Guid { get; } = Guid.NewGuid();
            public int Handle { get; private set; }
            public StreamState State { get; private set; } = StreamState.Running;
            public PcFormatInfo PcFormat { get; } = new PcFormatInfo();
            public PcFieldsInfo PcFields { get; } = new PcFieldsInfo();
            public bool LocalDesignerR2d { get; set; }
            public bool IsNdi => false;
            public bool IsOutputSharedSurface => Master.Vendor == VendorIdEnum.SharedSurface;
            public bool IsOutputDirectX => Master.Vendor == VendorIdEnum.REALTIME_PC;
            public bool IsOutputKey => false;
            public bool IsChromaKey => false;
            public bool IsSoftwareChromaKey => false;
            public bool IsExternalChromaKeySimple => false;
            public bool IsExternalChromaKey => false;
            public bool IsSoftwareKey => false;
            public bool IsStereoscopic => false;
            public bool AdditiveAlpha { get; set; }
            public int EffectBleed { get; set; }
            /// <summary>Border colour as 0xAARRGGBB.</summary>
            public int BorderColor { get; set; } = unchecked((int)0xFF000000);
            public Zalrafen.Kernel.Engine.PixelFormat D3DFormat => RgbFormatToD3DFormat(RgbFormat);
            /// <summary>No GPU surfaces: the handles are null.</summary>
            public Zalrafen.Kernel.Engine.TextureHandle OutputSurface => default;
            public Zalrafen.Kernel.Engine.TextureHandle OutputSurface2 => default;
            public Zalrafen.Kernel.Engine.TextureHandle InputTexture => default;
            public long ShareHandle => 0;
            /// <summary>The stand-in's streams are outputs: no input delivers frames, so there is no depth texture or frame info.</summary>
            public bool IsInput => false;
            public string DisplayName => KeyCode;
            public List<Option> Settings { get; } = new List<Option>();
            public bool Enabled { get; private set; } = true;
            public void Enable() { Enabled = true; }
            public void Disable() { Enabled = false; }
            /// <summary>Releases an input a texture resource held; nothing is held here.</summary>
            public void DontNeedAnyMore() { }
            public int Field => 0;
            public Zalrafen.Kernel.Engine.TextureHandle DepthTexture => default;
            public int InputWidth => Width;
            public int InputHeight => Height;
            /// <summary>No board carries ancillary data: the packet is dropped.</summary>
            public void SendAnc(uint fourCC, byte[] data) { }
            public bool GetFrameInfo(out long pts, out int progressive, out float srcLine, out float bottomLine) { pts = 0; progressive = 1; srcLine = bottomLine = 0; return false; }
            public long CpuMemory => 0;
            public long GpuMemory => 0;

            static int nextHandle;
            public void NewStream() { Handle = System.Threading.Interlocked.Increment(ref nextHandle); Created = true; State = StreamState.Running; Width = PcFormat.SizeX; Height = PcFormat.SizeY; }
            public void DeleteStream() { Handle = 0; Created = false; State = StreamState.Stopped; }
            public void UpdateStreamInfo() { }
            public void UpdateVideoBuffer() { }
            public void SetErrorState() { State = StreamState.Error; }
            public void SetStreamState(StreamState state) { State = state; }
            public void CopyOptions(StreamInfo other) { foreach (var kv in other.options) options[kv.Key] = kv.Value; }
            public Rate GetRate(out VideoFormat format) { format = VideoFormat.Cinema; return PcRate.Rate; }
            /// <summary>Whether the stream's format is interlaced (PAL, NTSC, 1080i).</summary>
            public bool IsInterlaced
            {
                get
                {
                    VideoFormat f;
                    GetRate(out f);
                    return f == VideoFormat.PAL || f == VideoFormat.NTSC || f == VideoFormat.HD1080i_50 || f == VideoFormat.HD1080i_5994;
                }
            }
            public void GetFormatDetails(out int resX, out int resY, out int interlaced, out int rate, out float pixelAspect)
            {
                resX = Width; resY = Height; interlaced = PcFields.Interlaced ? 1 : 0;
                rate = (int)Math.Round(PcRate.Rate.Value); pixelAspect = 1f;
            }
            /// <summary>No ancillary data arrives.</summary>
            public byte[] ReceiveAnc(uint fourcc, int index, bool remove) => null;
            public bool GetTrackingData(ref TrackingData data) => false;
            public bool Created { get; set; } = true;
            public bool IsAudioOnly { get; set; }
            public bool IsOutputNull { get; set; }
            public bool IsOutputR2D => Master.Vendor == VendorIdEnum.VirtualDeviceR2D;
            public bool DirectX_FrameLock { get; set; }
            public bool DirectX_VirtualFullscreen { get; set; }
            public Zalrafen.Config.AVConfigFile.CMultisampling Multisampling { get; set; }
            public bool IsTracking => false;
            public bool IsHmd => false;
            public int Width { get; set; } = 1920;
            public int Height { get; set; } = 1080;
            public RateHolder PcRate { get; } = new RateHolder { Rate = new Rate(50, 1) };
            public ValueHolder<EnumValue> _RgbFormat { get; } = new ValueHolder<EnumValue> { Value = new EnumValue(0, RgbBufferFormat.UInt8.ToString()) };
            public RgbBufferFormat RgbFormat => (RgbBufferFormat)(_RgbFormat.Value?.Value ?? 0);
            public List<PortInfo> Ports { get; } = new List<PortInfo> { new PortInfo() };
            public event EventHandler VideoBufferChanged;

            public int GetOption(StreamOption option) { options.TryGetValue(option, out var v); return v; }
            public void SetOption(StreamOption option, int value) { options[option] = value; }
            public AlphaOutputEnum GetAlphaOutput() => (AlphaOutputEnum)GetOption(StreamOption.OUTPUT_ALPHA);

            /// <summary>No tracking device: no data.</summary>
            public bool GetTrackingData(out Zalrafen.Kernel.Engine.Matrix44 ws2cs, out Zalrafen.Kernel.Engine.Matrix44 cs2ss, out Zalrafen.Kernel.Engine.Matrix44 info, out float[] dmap, int eye)
            {
                ws2cs = default; cs2ss = default; info = default; dmap = null;
                return false;
            }

            /// <summary>The engine's pixel format for an RGB buffer format.</summary>
            public static Zalrafen.Kernel.Engine.PixelFormat RgbFormatToD3DFormat(RgbBufferFormat fmt)
            {
                switch (fmt)
                {
                    case RgbBufferFormat.UInt10: return Zalrafen.Kernel.Engine.PixelFormat.Bpp1010102;
                    case RgbBufferFormat.UInt16: return Zalrafen.Kernel.Engine.PixelFormat.Bpp64;
                    case RgbBufferFormat.Float16: return Zalrafen.Kernel.Engine.PixelFormat.ARGBF;
                    case RgbBufferFormat.Float32: return Zalrafen.Kernel.Engine.PixelFormat.R32G32B32F;
                    default: return Zalrafen.Kernel.Engine.PixelFormat.A8R8G8B8;
                }
            }
        }
        #endregion

        readonly bool designer;
        object hardware;
        int suspendCrossPoints;

        public VideoPipe(bool simulate, bool designer, object hardware)
        {
            this.designer = designer;
            this.hardware = hardware;
        }

        public List<StreamInfo> Streams { get; } = new List<StreamInfo>();
        public List<StreamInfo> VideoInputStreams { get; } = new List<StreamInfo>();
        public List<StreamInfo> VideoOutputStreams { get; } = new List<StreamInfo>();
        public List<StreamInfo> AudioOutputStreams { get; } = new List<StreamInfo>();
        public List<AudioDelayGroup> AudioDelayGroups { get; } = new List<AudioDelayGroup>();
        public Dictionary<string, BoardInfo> Boards { get; } = new Dictionary<string, BoardInfo>();
        public Dictionary<string, Option> SettingsByName { get; } = new Dictionary<string, Option>();
        public StreamInfo TrackingStream { get; private set; }
        public Rate GlobalRate { get; private set; } = new Rate(50, 1);
        public int FrameRateMultiplier => 1;
        /// <summary>Speakers of the audio output; stereo without an audio board.</summary>
        public int AudioSpeakers => 2;
        /// <summary>No live video output device.</summary>
        public string LiveVideoDevice => null;
        public int LiveVideoOutput => 0;
        public int ActivePipes => Math.Max(1, VideoOutputStreams.Count);
        public event EventHandler SettingChanged;

        /// <summary>The live-option group of the video engine's settings.</summary>
        public SM.Group DataItem
        {
            get
            {
                var g = new SM.Group { Name = "AVC", Label = "Video" };
                foreach (var o in SettingsByName.Values) g.Items.Add(o.CreateDataItem());
                return g;
            }
        }

        public void Initialize(object hardware) { this.hardware = hardware; }

        /// <summary>Licence-relevant count of the created streams.</summary>
        public StreamCounter? GetCounterForCreatedStreams()
        {
            var c = new StreamCounter();
            foreach (var s in Streams.Where(s => s.Created))
            {
                if (s.IsOutputSharedSurface) c.OutSharedSurface++;
                else if (s.IsOutputDirectX) c.OutDirectX++;
            }
            return c;
        }

        /// <summary>Reads an AV configuration; the stand-in knows only its default configurations.</summary>
        public IList<ConfigValidationIssue> FromXML(string xml) => CreateDefaultDirectX();
        /// <summary>The AV configuration to store: none, the stand-in keeps no configuration of its own.</summary>
        public string ToXML() => null;

        IList<ConfigValidationIssue> CreateOutputs(VendorIdEnum vendor, int count)
        {
            Streams.Clear(); VideoOutputStreams.Clear(); Boards.Clear();
            var board = new BoardInfo(vendor, vendor.ToString());
            Boards[board.KeyCode] = board;
            for (int i = 0; i < count; i++)
            {
                var s = new StreamInfo(board, board.KeyCode + "_OUT" + i);
                Streams.Add(s);
                VideoOutputStreams.Add(s);
            }
            return new List<ConfigValidationIssue>();
        }
        public IList<ConfigValidationIssue> CreateDefaultDirectX() => CreateOutputs(VendorIdEnum.REALTIME_PC, 1);
        public IList<ConfigValidationIssue> CreateDefaultSharedSurface(int outputs) => CreateOutputs(VendorIdEnum.SharedSurface, outputs);

        /// <summary>A camera-tracking override: the flags, nodal point, zoom, sensor size, lens distortion and centre shift.</summary>
        public struct TrackingOverride
        {
            public Zalrafen.Kernel.Sys.TrackingOverrideHack.TrackingOverrideFlags Flags;
            public float NodalPoint, ZoomX, ZoomY, SensorSizeX, SensorSizeY, K1, K2, CenterShiftX, CenterShiftY;
        }
        /// <summary>No tracking device: there is no tracking to override.</summary>
        public void OverrideTracking(ref TrackingOverride value) { }

        public void FindTrackingStream() { TrackingStream = null; }
        public StreamInfo GetTrackingStream() => TrackingStream;
        public void DisableUnusedAudio() { }
        public void LogVideoEngineState() { }
        public void SuspendCreateAutomaticCrossPoints() { suspendCrossPoints++; }
        public void ResumeCreateAutomaticCrossPoints() { suspendCrossPoints--; }
        public AudioDelayInfo CreateAudioDelayInfo() => new AudioDelayInfo();

        public bool TryFindStream(string key, ref StreamInfo strm)
        {
            strm = Streams.FirstOrDefault(s => s.KeyCode == key);
            return strm != null;
        }
        public StreamInfo GetVideoOutput(int pipe) => pipe >= 0 && pipe < VideoOutputStreams.Count ? VideoOutputStreams[pipe] : null;
        public IEnumerable<StreamInfo> GetVideoInputs(int pipe) => VideoInputStreams;
        public IEnumerable<BoardInfo> GetAudioOutputBoards(int pipe) => Enumerable.Empty<BoardInfo>();
        public int[] GetAudioNames(int pipe, bool input) => new int[0];
        public string GetZalrafenAudioName(int channel, bool input) => (input ? "In " : "Out ") + (channel + 1);
        /// <summary>Devices map one to one: the index of a pipe's device is the device's own ordinal.</summary>
        public int GetMappedOrdinal(MachineDeviceType type, int pipe, int index) => index;

        public void Dispose()
        {
            Streams.Clear(); VideoInputStreams.Clear(); VideoOutputStreams.Clear(); AudioOutputStreams.Clear();
        }

        #region static engine calls
        public static class AVAPIPublic
        {
            public static int GetInputEvent(out InputEvent ev) { ev = default; return 0; }
            public static int OpenVrGetTrackingVendor() => (int)TrackingVendorEnum.Unknown;
            /// <summary>No tracked controller is connected: there is nothing to vibrate.</summary>
            public static void OpenVrVibrate(int controller, float strength) { }
            public static void AudioSyncPoint() { }
            /// <summary>Fills count stereo float frames at data for the source registered with user.</summary>
            public delegate void AudioCallback(IntPtr user, int count, IntPtr data);
            internal static readonly Dictionary<IntPtr, Tuple<int, AudioCallback>> audioSources = new Dictionary<IntPtr, Tuple<int, AudioCallback>>();
            /// <summary>Adds a source to the audio pair; there is no audio device, so nothing pulls from it.</summary>
            public static void RegisterAudioSource(int pair, IntPtr user, AudioCallback callback) { lock (audioSources) audioSources[user] = Tuple.Create(pair, callback); }
            public static void UnregisterAudioSource(IntPtr user) { lock (audioSources) audioSources.Remove(user); }
        }
        /// <summary>Receives the audio of an input pair in OnData (count stereo float frames); there is no audio input, so no data comes.</summary>
        public abstract class AudioSink : IDisposable
        {
            internal static readonly List<AudioSink> sinks = new List<AudioSink>();
            public int Pair { get; }
            protected AudioSink(int pair) { Pair = pair; lock (sinks) sinks.Add(this); }
            protected abstract void OnData(int count, IntPtr data);
            public void Dispose() => Dispose(true);
            protected virtual void Dispose(bool disposing) { lock (sinks) sinks.Remove(this); }
        }
        /// <summary>
        /// Decodes SMPTE linear timecode (biphase mark code) from the left channel of count stereo
        /// float frames. GetTimecode hands out the 64 data bits of the newest whole frame (bit 0 first
        /// sent; bit 58 set when the frame was played backwards) once, else ulong.MaxValue.
        /// </summary>
        public sealed class LtcDecoder
        {
            bool high, half;
            int run;
            double period;
            ulong lo, frame = ulong.MaxValue;
            ushort hi;

            public unsafe void InputSamples(int count, IntPtr data)
            {
                float* p = (float*)data;
                for (int i = 0; i < count; i++)
                {
                    float s = p[2 * i];
                    run++;
                    if (high ? s < -0.05f : s > 0.05f) { high = !high; Edge(run); run = 0; }
                }
            }

            void Edge(int len)
            {
                // A full bit cell holds one transition, a 1 a second one in its middle.
                if (period == 0 || len > period * 1.5) period = len;
                else if (len < period * 0.35) period = len * 2;
                if (len > period * 0.75) { period = period * 0.9 + len * 0.1; half = false; Bit(false); }
                else if (half) { half = false; Bit(true); }
                else half = true;
            }

            void Bit(bool one)
            {
                lo = (lo >> 1) | ((ulong)(hi & 1) << 63);
                hi = (ushort)((hi >> 1) | (one ? 0x8000 : 0));
                if (hi == 0xBFFC)   // sync word 0011111111111101 after the data bits
                    frame = lo & ~(1UL << 58);
                else if ((lo & 0xFFFF) == 0x3FFD)   // the same word reversed, before the data bits
                {
                    ulong x = (lo >> 16) | ((ulong)hi << 48), d = 0;
                    for (int i = 0; i < 64; i++) d |= ((x >> i) & 1) << (63 - i);
                    frame = d | (1UL << 58);
                }
            }

            public ulong GetTimecode()
            {
                var f = frame;
                frame = ulong.MaxValue;
                return f;
            }
        }
        static readonly HashSet<int> runningR2D = new HashSet<int>();
        /// <summary>Marks the stream's writer running; there is no encoder, so no file is written.</summary>
        public static int StartR2D(int handle, string path, long start, long frames, long frameStart, bool keepAlpha, bool writeAudio, Zalrafen.Kernel.Sys.PlayoutImageFormat format, bool overwrite, uint flags)
        {
            lock (runningR2D) runningR2D.Add(handle);
            return 0;
        }
        public static void StopR2D(int handle) { lock (runningR2D) runningR2D.Remove(handle); }
        public static bool IsR2DRunning(int handle) { lock (runningR2D) return runningR2D.Contains(handle); }
        public static bool GetR2DStatistic(int handle, ref Tuple<long, float, float, float> stats) { stats = Tuple.Create(0L, 0f, 0f, 0f); return false; }
        public static bool CheckRenderToDiskError(int handle) => false;
        public static float DecibelToLinear(float db) => (float)Math.Pow(10.0, db / 20.0);
        /// <summary>The 2x2 stereo matrix for a volume and a balance (-1 left … 1 right).</summary>
        public static void CalcAudioMatrix(float volume, float balance, AudioMatrixFlags flags, out float v00, out float v01, out float v10, out float v11)
        {
            float l = volume * Math.Min(1f, 1f - balance), r = volume * Math.Min(1f, 1f + balance);
            v00 = l; v01 = 0; v10 = 0; v11 = r;
            if ((flags & AudioMatrixFlags.Mono) != 0) { v00 = v01 = l * 0.5f; v10 = v11 = r * 0.5f; }
            if ((flags & AudioMatrixFlags.SwapChannels) != 0) { var t0 = v00; var t1 = v01; v00 = v10; v01 = v11; v10 = t0; v11 = t1; }
            if ((flags & AudioMatrixFlags.MuteLeft) != 0) { v00 = 0; v01 = 0; }
            if ((flags & AudioMatrixFlags.MuteRight) != 0) { v10 = 0; v11 = 0; }
        }
        #endregion
    }
}
