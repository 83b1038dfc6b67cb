// Stand-in for the parts of SlimDX.Direct3D11, SlimDX.Direct2D, SlimDX.DirectWrite and SlimDX.Direct3D9FX that the
// code names (the Direct3D 11 device and map modes, Direct2D's factory type, DirectWrite's font style, the effect
// class); nothing is rendered.
namespace SlimDX.Direct3D11
{
    public enum MapMode { Read = 1, Write = 2, ReadWrite = 3, WriteDiscard = 4, WriteNoOverwrite = 5 }
    public enum DriverType { Unknown = 0, Hardware = 1, Reference = 2, Null = 3, Software = 4, Warp = 5 }
    [System.Flags] public enum DeviceCreationFlags { None = 0, SingleThreaded = 1, Debug = 2, SwitchToRef = 4, PreventThreadingOptimizations = 8, BgraSupport = 32 }

    public class Device : ComObject
    {
        public Device(DriverType driverType) : this(driverType, DeviceCreationFlags.None) { }
        public Device(DriverType driverType, DeviceCreationFlags flags) { DriverType = driverType; CreationFlags = flags; }
        public DriverType DriverType { get; }
        public DeviceCreationFlags CreationFlags { get; }
    }
}

namespace SlimDX.Direct2D
{
    public enum FactoryType { SingleThreaded = 0, Multithreaded = 1 }
}

namespace SlimDX.DirectWrite
{
    public enum FontStyle { Normal = 0, Oblique = 1, Italic = 2 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Normal = 400, Medium = 500, DemiBold = 600, Bold = 700, ExtraBold = 800, Black = 900, ExtraBlack = 950 }
    public enum FontStretch { Undefined = 0, UltraCondensed = 1, ExtraCondensed = 2, Condensed = 3, SemiCondensed = 4, Normal = 5, SemiExpanded = 6, Expanded = 7, ExtraExpanded = 8, UltraExpanded = 9 }
}

namespace SlimDX.Direct3D9FX
{
    /// <summary>The effect framework's effect object; the code imports this namespace but calls none of its members.</summary>
    public class Effect : ComObject { }
}
