// Stand-in for SlimDX.DirectSound (the sound device): a plain stand-in that lets callers run. Enumeration finds
// the primary sound driver and one output device, and no capture devices; buffers hold the bytes written to
// them, and a playing buffer's position advances with the clock at the format's byte rate; nothing is heard.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SlimDX.Multimedia;

namespace SlimDX.DirectSound
{
    public enum CooperativeLevel { Normal = 1, Priority = 2, Exclusive = 3, WritePrimary = 4 }
    [Flags] public enum BufferFlags { None = 0, PrimaryBuffer = 1, Static = 2, LocateInHardware = 4, LocateInSoftware = 8, Control3D = 0x10, ControlFrequency = 0x20, ControlPan = 0x40, ControlVolume = 0x80, ControlPositionNotify = 0x100, ControlEffects = 0x200, StickyFocus = 0x4000, GlobalFocus = 0x8000, GetCurrentPosition2 = 0x10000, Mute3DAtMaxDistance = 0x20000, Defer = 0x40000 }
    [Flags] public enum LockFlags { None = 0, FromWriteCursor = 1, EntireBuffer = 2 }
    [Flags] public enum PlayFlags { None = 0, Looping = 1, LocateInHardware = 2, LocateInSoftware = 4, TerminateByTime = 8, TerminateByDistance = 16, TerminateByPriority = 32 }
    [Flags] public enum SoundStatus { None = 0, Playing = 1, BufferLost = 2, Looping = 4, LocatedInHardware = 8, LocatedInSoftware = 16, Terminated = 32 }
    public enum Mode3D { Normal = 0, HeadRelative = 1, Disable = 2 }

    public class DeviceInformation
    {
        public Guid DriverGuid { get; set; }
        public string Description { get; set; }
        public string ModuleName { get; set; }
    }

    public class DeviceCollection : List<DeviceInformation> { }

    public class Capabilities
    {
    }

    public class BufferCapabilities
    {
        public BufferFlags Flags { get; set; }
        public int BufferSize { get; set; }
        public bool ControlEffects => (Flags & BufferFlags.ControlEffects) != 0;
    }

    /// <summary>The 3D algorithms a secondary buffer can ask for.</summary>
    public static class DirectSound3DAlgorithmGuid
    {
        public static readonly Guid LightHrt3DAlgorithm = new Guid("C2413342-1C1B-11D2-94F5-00C04FC28ACA");
    }

    public class SoundBufferDescription
    {
        public int SizeInBytes { get; set; }
        public BufferFlags Flags { get; set; }
        public WaveFormat Format { get; set; }
        public Guid AlgorithmFor3D { get; set; }
    }

    public class DirectSound : ComObject
    {
        public DirectSound(Guid device) { Device = device; }
        public Guid Device { get; }
        public Capabilities Capabilities { get; } = new Capabilities();
        public Result SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel cooperativeLevel) => Result.Ok;
        public static DeviceCollection GetDevices() => new DeviceCollection
        {
            new DeviceInformation { DriverGuid = Guid.Empty, Description = "Primary Sound Driver", ModuleName = "" },
            new DeviceInformation { DriverGuid = new Guid("b9a47a5e-6d12-4b7c-9f39-1f6b3c0e2a01"), Description = "Stand-in audio output", ModuleName = "standin.sys" },
        };
    }

    public class DirectSoundCapture : ComObject
    {
        public static DeviceCollection GetDevices() => new DeviceCollection();
    }

    public abstract class SoundBuffer : ComObject
    {
        byte[] data;
        readonly Stopwatch clock = new Stopwatch();
        int startPosition;
        bool looping;

        protected SoundBuffer(DirectSound device, SoundBufferDescription description)
        {
            Device = device;
            Format = description.Format ?? new WaveFormat();
            data = new byte[Math.Max(0, description.SizeInBytes)];
            Capabilities = new BufferCapabilities { Flags = description.Flags, BufferSize = data.Length };
        }

        public DirectSound Device { get; }
        public WaveFormat Format { get; private set; }
        public BufferCapabilities Capabilities { get; }
        public int Volume { get; set; }
        public int Pan { get; set; }

        int Position
        {
            get
            {
                if (!clock.IsRunning || data.Length == 0) return startPosition;
                long bytes = (long)(clock.Elapsed.TotalSeconds * Math.Max(1, Format.AverageBytesPerSecond));
                long p = startPosition + bytes - bytes % Math.Max(1, (int)Format.BlockAlignment);
                if (looping) return (int)(p % data.Length);
                if (p >= data.Length) { clock.Reset(); startPosition = 0; return 0; }
                return (int)p;
            }
        }
        public int CurrentPlayPosition { get => Position; set { startPosition = value; if (clock.IsRunning) clock.Restart(); } }
        public int CurrentWritePosition => Position;
        public SoundStatus Status
        {
            get
            {
                int unused = Position;
                return clock.IsRunning ? SoundStatus.Playing | (looping ? SoundStatus.Looping : 0) | SoundStatus.LocatedInSoftware : SoundStatus.None;
            }
        }

        public Result Play(int priority, PlayFlags flags)
        {
            looping = (flags & PlayFlags.Looping) != 0;
            clock.Restart();
            return Result.Ok;
        }
        public Result Stop()
        {
            startPosition = Position;
            clock.Reset();
            return Result.Ok;
        }
        public Result Restore() => Result.Ok;
        public Result SetFormat(WaveFormat format) { Format = format; return Result.Ok; }

        public Result Write<T>(T[] source, int bufferOffset, LockFlags flags) where T : struct => Write(source, 0, source.Length, bufferOffset, flags);
        public Result Write<T>(T[] source, int startIndex, int count, int bufferOffset, LockFlags flags) where T : struct
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            if ((flags & LockFlags.EntireBuffer) != 0) bufferOffset = 0;
            if ((flags & LockFlags.FromWriteCursor) != 0) bufferOffset = CurrentWritePosition;
            var bytes = new byte[count * size];
            var h = System.Runtime.InteropServices.GCHandle.Alloc(source, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { System.Runtime.InteropServices.Marshal.Copy(h.AddrOfPinnedObject() + startIndex * size, bytes, 0, bytes.Length); }
            finally { h.Free(); }
            for (int i = 0; i < bytes.Length && data.Length > 0; i++) data[(bufferOffset + i) % data.Length] = bytes[i];
            return Result.Ok;
        }
        public Result Read<T>(T[] destination, int bufferOffset, LockFlags flags) where T : struct => Read(destination, 0, destination.Length, bufferOffset, flags);
        public Result Read<T>(T[] destination, int startIndex, int count, int bufferOffset, LockFlags flags) where T : struct
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            if ((flags & LockFlags.EntireBuffer) != 0) bufferOffset = 0;
            var bytes = new byte[count * size];
            for (int i = 0; i < bytes.Length && data.Length > 0; i++) bytes[i] = data[(bufferOffset + i) % data.Length];
            var h = System.Runtime.InteropServices.GCHandle.Alloc(destination, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { System.Runtime.InteropServices.Marshal.Copy(bytes, 0, h.AddrOfPinnedObject() + startIndex * size, bytes.Length); }
            finally { h.Free(); }
            return Result.Ok;
        }
    }

    public class SecondarySoundBuffer : SoundBuffer
    {
        public SecondarySoundBuffer(DirectSound device, SoundBufferDescription description) : base(device, description) { }
    }

    public class PrimarySoundBuffer : SoundBuffer
    {
        public PrimarySoundBuffer(DirectSound device, SoundBufferDescription description) : base(device, description) { }
    }

    /// <summary>The 3D parameters of a buffer, kept as set.</summary>
    public class SoundBuffer3D : ComObject
    {
        public SoundBuffer3D(SoundBuffer buffer) { Buffer = buffer; }
        public SoundBuffer Buffer { get; }
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public float MinDistance { get; set; } = 1;
        public float MaxDistance { get; set; } = 1e9f;
        public Mode3D Mode { get; set; }
        public int InsideConeAngle { get; set; } = 360;
        public int OutsideConeAngle { get; set; } = 360;
        public int ConeOutsideVolume { get; set; }
        public Vector3 ConeOrientation { get; set; } = new Vector3(0, 0, 1);
        /// <summary>All 3D parameters at once.</summary>
        public Buffer3DSettings AllParameters
        {
            get
            {
                return new Buffer3DSettings
                {
                    Position = Position, Velocity = Velocity, MinDistance = MinDistance, MaxDistance = MaxDistance, Mode = Mode,
                    InsideConeAngle = InsideConeAngle, OutsideConeAngle = OutsideConeAngle, ConeOutsideVolume = ConeOutsideVolume, ConeOrientation = ConeOrientation,
                };
            }
            set
            {
                Position = value.Position; Velocity = value.Velocity; MinDistance = value.MinDistance; MaxDistance = value.MaxDistance; Mode = value.Mode;
                InsideConeAngle = value.InsideConeAngle; OutsideConeAngle = value.OutsideConeAngle; ConeOutsideVolume = value.ConeOutsideVolume; ConeOrientation = value.ConeOrientation;
            }
        }
    }

    /// <summary>The 3D parameters of a buffer.</summary>
    public struct Buffer3DSettings
    {
        public Vector3 Position, Velocity, ConeOrientation;
        public float MinDistance, MaxDistance;
        public Mode3D Mode;
        public int InsideConeAngle, OutsideConeAngle, ConeOutsideVolume;
    }

    /// <summary>The listener's 3D parameters, kept as set.</summary>
    public class SoundListener3D : ComObject
    {
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public Vector3 FrontOrientation { get; set; } = new Vector3(0, 0, 1);
        public Vector3 TopOrientation { get; set; } = new Vector3(0, 1, 0);
        public float DistanceFactor { get; set; } = 1;
        public float DopplerFactor { get; set; } = 1;
    }
}
