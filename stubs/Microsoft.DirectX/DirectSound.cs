// Stand-in for managed DirectX's DirectSound (the sound device): a plain stand-in that lets callers run.
// Enumeration finds the primary sound driver and one output device, and no capture devices; buffers hold the
// bytes written to them, and a playing buffer's position advances with the clock at the format's byte rate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel { Normal = 1, Priority = 2, WritePrimary = 4 }
    [Flags] public enum BufferPlayFlags { Default = 0, Looping = 1, LocateInHardware = 2, LocateInSoftware = 4, TerminateByTime = 8, TerminateByDistance = 16, TerminateByPriority = 32 }
    [Flags] public enum LockFlag { None = 0, FromWriteCursor = 1, EntireBuffer = 2 }
    [Flags] public enum BufferDescriptionFlags { None = 0, PrimaryBuffer = 1, StaticBuffer = 2, LocateInHardware = 4, LocateInSoftware = 8, Control3D = 0x10, ControlFrequency = 0x20, ControlPan = 0x40, ControlVolume = 0x80, ControlPositionNotify = 0x100, ControlEffects = 0x200, StickyFocus = 0x4000, GlobalFocus = 0x8000, CanGetCurrentPosition = 0x10000, Mute3DAtMaximumDistance = 0x20000, DeferLocation = 0x40000 }
    public enum Mode3D { Normal = 0, HeadRelative = 1, Disable = 2 }
    public enum WaveFormatTag : short { Pcm = 1, IeeeFloat = 3 }

    public struct WaveFormat
    {
        public WaveFormatTag FormatTag { get; set; }
        public short Channels { get; set; }
        public int SamplesPerSecond { get; set; }
        public int AverageBytesPerSecond { get; set; }
        public short BlockAlign { get; set; }
        public short BitsPerSample { get; set; }
    }

    public class DeviceInformation
    {
        public Guid DriverGuid { get; set; }
        public string Description { get; set; }
        public string ModuleName { get; set; }
    }

    public class DevicesCollection : IEnumerable
    {
        protected readonly List<DeviceInformation> Items = new List<DeviceInformation>();
        public DevicesCollection()
        {
            Items.Add(new DeviceInformation { DriverGuid = Guid.Empty, Description = "Primary Sound Driver", ModuleName = "" });
            Items.Add(new DeviceInformation { DriverGuid = new Guid("b9a47a5e-6d12-4b7c-9f39-1f6b3c0e2a01"), Description = "Stand-in audio output", ModuleName = "standin.sys" });
        }
        public int Count => Items.Count;
        public DeviceInformation this[int index] => Items[index];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class CaptureDevicesCollection : DevicesCollection
    {
        public CaptureDevicesCollection() { Items.Clear(); }
    }


    public class Device : IDisposable
    {
        public Device() : this(Guid.Empty) { }
        public Device(Guid guidDev) { }
        public bool Disposed { get; private set; }
        public void SetCooperativeLevel(Control owner, CooperativeLevel level) { }
        public void SetCooperativeLevel(IntPtr owner, CooperativeLevel level) { }
        public void Dispose() { Disposed = true; }
    }

    public class BufferDescription
    {
        public BufferDescription() { }
        public BufferDescription(WaveFormat format) { Format = format; }
        public BufferDescriptionFlags Flags { get; set; }
        public WaveFormat Format { get; set; }
        internal int BufferBytes { get; set; }
        public Guid Guid3DAlgorithm { get; set; }
        bool Has(BufferDescriptionFlags f) => (Flags & f) != 0;
        void Put(BufferDescriptionFlags f, bool on) => Flags = on ? Flags | f : Flags & ~f;
        public bool Control3D { get => Has(BufferDescriptionFlags.Control3D); set => Put(BufferDescriptionFlags.Control3D, value); }
        public bool ControlVolume { get => Has(BufferDescriptionFlags.ControlVolume); set => Put(BufferDescriptionFlags.ControlVolume, value); }
        public bool ControlPan { get => Has(BufferDescriptionFlags.ControlPan); set => Put(BufferDescriptionFlags.ControlPan, value); }
        public bool ControlEffects { get => Has(BufferDescriptionFlags.ControlEffects); set => Put(BufferDescriptionFlags.ControlEffects, value); }
        public bool GlobalFocus { get => Has(BufferDescriptionFlags.GlobalFocus); set => Put(BufferDescriptionFlags.GlobalFocus, value); }
    }

    public class BufferCaps
    {
        internal BufferCaps(BufferDescriptionFlags flags) { Flags = flags; }
        public BufferDescriptionFlags Flags { get; }
        public bool Control3D => (Flags & BufferDescriptionFlags.Control3D) != 0;
        public bool ControlEffects => (Flags & BufferDescriptionFlags.ControlEffects) != 0;
        public bool ControlVolume => (Flags & BufferDescriptionFlags.ControlVolume) != 0;
        public bool ControlPan => (Flags & BufferDescriptionFlags.ControlPan) != 0;
    }

    public class BufferStatus
    {
        internal BufferStatus(bool playing, bool looping) { Playing = playing; Looping = looping; }
        public bool Playing { get; }
        public bool Looping { get; }
    }

    public class Buffer : IDisposable
    {
        byte[] data;
        readonly Stopwatch clock = new Stopwatch();
        int start;
        bool looping;

        public Buffer(BufferDescription desc, Device parent)
        {
            Format = desc.Format;
            data = new byte[Math.Max(0, desc.BufferBytes)];
            Caps = new BufferCaps(desc.Flags);
        }
        public WaveFormat Format { get; protected set; }
        public BufferCaps Caps { get; protected set; }
        public int Volume { get; set; }
        public int Pan { get; set; }
        public int Frequency { get; set; }
        public bool Disposed { get; private set; }

        protected void SetData(byte[] bytes, BufferDescription desc)
        {
            data = bytes;
            Caps = new BufferCaps(desc.Flags);
        }
        int Position
        {
            get
            {
                if (!clock.IsRunning || data.Length == 0) return start;
                long p = start + (long)(clock.Elapsed.TotalSeconds * Math.Max(1, Format.AverageBytesPerSecond));
                p -= p % Math.Max(1, (int)Format.BlockAlign);
                if (looping) return (int)(p % data.Length);
                if (p >= data.Length) { clock.Reset(); start = 0; return 0; }
                return (int)p;
            }
        }
        public int PlayPosition => Position;
        public BufferStatus Status { get { int p = Position; return new BufferStatus(clock.IsRunning, clock.IsRunning && looping); } }
        public void SetCurrentPosition(int newPosition) { start = Math.Max(0, Math.Min(newPosition, data.Length)); if (clock.IsRunning) clock.Restart(); }
        public void Play(int priority, BufferPlayFlags flags) { looping = (flags & BufferPlayFlags.Looping) != 0; clock.Restart(); }
        public void Stop() { start = Position; clock.Reset(); }
        public void Restore() { }

        public void Write(int bufferStartingLocation, Array data, LockFlag flags)
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(data.GetType().GetElementType());
            var bytes = new byte[data.Length * size];
            System.Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            Put(bufferStartingLocation, bytes, flags);
        }
        public void Write(int bufferStartingLocation, Stream data, int numberBytesToWrite, LockFlag flags)
        {
            var bytes = new byte[numberBytesToWrite];
            int n = data.Read(bytes, 0, numberBytesToWrite);
            Array.Resize(ref bytes, n);
            Put(bufferStartingLocation, bytes, flags);
        }
        void Put(int at, byte[] bytes, LockFlag flags)
        {
            if ((flags & LockFlag.EntireBuffer) != 0) at = 0;
            if ((flags & LockFlag.FromWriteCursor) != 0) at = PlayPosition;
            for (int i = 0; i < bytes.Length && data.Length > 0; i++) data[(at + i) % data.Length] = bytes[i];
        }
        public Array Read(int bufferStartingLocation, Type returnedDataType, LockFlag flags, params int[] ranks)
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(returnedDataType), n = 1;
            foreach (int r in ranks) n *= r;
            var arr = Array.CreateInstance(returnedDataType, n);
            var bytes = new byte[n * size];
            for (int i = 0; i < bytes.Length && data.Length > 0; i++) bytes[i] = data[(bufferStartingLocation + i) % data.Length];
            System.Buffer.BlockCopy(bytes, 0, arr, 0, bytes.Length);
            return arr;
        }
        public void Dispose() { Disposed = true; }
    }

    public class SecondaryBuffer : Buffer
    {
        public SecondaryBuffer(BufferDescription desc, Device parent) : base(desc, parent) { }
        /// <summary>A buffer holding the samples of a WAVE stream (its format from the "fmt " chunk).</summary>
        public SecondaryBuffer(Stream source, BufferDescription desc, Device parent) : base(desc, parent) { Load(source, desc); }
        public SecondaryBuffer(Stream source, int length, BufferDescription desc, Device parent) : base(desc, parent) { Load(source, desc); }
        public SecondaryBuffer(string fileName, BufferDescription desc, Device parent) : base(desc, parent) { using (var s = File.OpenRead(fileName)) Load(s, desc); }
        public SecondaryBuffer(string fileName, Device parent) : this(fileName, new BufferDescription(), parent) { }

        void Load(Stream s, BufferDescription desc)
        {
            var r = new BinaryReader(s);
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file.");
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file.");
            byte[] bytes = new byte[0];
            while (s.Position + 8 <= s.Length)
            {
                string id = new string(r.ReadChars(4)); int size = r.ReadInt32(); long next = s.Position + size + (size & 1);
                if (id == "fmt ")
                    Format = new WaveFormat { FormatTag = (WaveFormatTag)r.ReadInt16(), Channels = r.ReadInt16(), SamplesPerSecond = r.ReadInt32(), AverageBytesPerSecond = r.ReadInt32(), BlockAlign = r.ReadInt16(), BitsPerSample = r.ReadInt16() };
                else if (id == "data") { bytes = r.ReadBytes(size); break; }
                s.Position = next;
            }
            desc.Format = Format;
            desc.BufferBytes = bytes.Length;
            SetData(bytes, desc);
        }
    }

    public struct Buffer3DSettings
    {
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public float MinDistance { get; set; }
        public float MaxDistance { get; set; }
        public Mode3D Mode { get; set; }
        public int InsideConeAngle { get; set; }
        public int OutsideConeAngle { get; set; }
        public int ConeOutsideVolume { get; set; }
        public Vector3 ConeOrientation { get; set; }
    }

    /// <summary>The 3D parameters of a buffer, kept as set.</summary>
    public class Buffer3D : IDisposable
    {
        Buffer3DSettings s = new Buffer3DSettings { MinDistance = 1, MaxDistance = 1e9f, InsideConeAngle = 360, OutsideConeAngle = 360, ConeOrientation = new Vector3(0, 0, 1) };
        public Buffer3D(Buffer lpDSBuffer) { Buffer = lpDSBuffer; }
        public Buffer Buffer { get; }
        public Buffer3DSettings AllParameters { get => s; set => s = value; }
        public Vector3 Position { get => s.Position; set => s.Position = value; }
        public Vector3 Velocity { get => s.Velocity; set => s.Velocity = value; }
        public float MinDistance { get => s.MinDistance; set => s.MinDistance = value; }
        public float MaxDistance { get => s.MaxDistance; set => s.MaxDistance = value; }
        public Mode3D Mode { get => s.Mode; set => s.Mode = value; }
        public Vector3 ConeOrientation { get => s.ConeOrientation; set => s.ConeOrientation = value; }
        public int ConeOutsideVolume { get => s.ConeOutsideVolume; set => s.ConeOutsideVolume = value; }
        public bool Deferred { get; set; }
        public void Dispose() { }
    }



    public struct Listener3DSettings
    {
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public Vector3 OrientFront { get; set; }
        public Vector3 OrientTop { get; set; }
        public float DistanceFactor { get; set; }
        public float DopplerFactor { get; set; }
    }

    /// <summary>The listener's 3D parameters, kept as set.</summary>
    public class Listener3D : IDisposable
    {
        Listener3DSettings s = new Listener3DSettings { OrientFront = new Vector3(0, 0, 1), OrientTop = new Vector3(0, 1, 0), DistanceFactor = 1, DopplerFactor = 1 };
        public Listener3D(Buffer lpDSBuffer) { }
        public Listener3DSettings AllParameters { get => s; set => s = value; }
        public Vector3 Position { get => s.Position; set => s.Position = value; }
        public Vector3 Velocity { get => s.Velocity; set => s.Velocity = value; }
        public float DistanceFactor { get => s.DistanceFactor; set => s.DistanceFactor = value; }
        public float DopplerFactor { get => s.DopplerFactor; set => s.DopplerFactor = value; }
        public bool Deferred { get; set; }
        public void Dispose() { }
    }
}
