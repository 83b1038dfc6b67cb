// Stand-in for managed DirectX's DirectSound (the sound device): a plain stand-in that lets callers run; the device
// can be made and disposed, nothing plays.
using System;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel { Normal = 1, Priority = 2, WritePrimary = 4 }
    public enum Mode3D { Normal = 0, HeadRelative = 1, Disable = 2 }
    public enum WaveFormatTag : short { Pcm = 1, IeeeFloat = 3 }

    public class Device : IDisposable
    {
        public Device() : this(Guid.Empty) { }
        public Device(Guid guidDev) { }
        public bool Disposed { get; private set; }
        public void Dispose() { Disposed = true; }
    }
}
