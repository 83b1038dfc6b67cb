// Stand-in for managed DirectX's Direct3D (the renderer): a plain stand-in that lets callers run. Manager reports
// one adapter; a Device accepts calls and keeps the state that callers read back; its surfaces hold their bytes in
// memory; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinZ { get; set; }
        public float MaxZ { get; set; }
        public override string ToString() => $"X:{X} Y:{Y} Width:{Width} Height:{Height} MinZ:{MinZ} MaxZ:{MaxZ}";
    }

    /// <summary>A light slot of the device; Update accepts the call.</summary>
    public class Light
    {
        public void Update() { }
    }

    public struct Caps
    {
        public DeviceType DeviceType { get; set; }
        public int AdapterOrdinal { get; set; }
    }

    public class AdapterDetails
    {
        public string Description => "Stand-in display adapter";
    }

    public class AdapterInformation
    {
        internal AdapterInformation(int adapter) { Adapter = adapter; }
        public int Adapter { get; }
        public AdapterDetails Information { get; } = new AdapterDetails();
    }

    public class AdapterListCollection : IEnumerable<AdapterInformation>
    {
        readonly List<AdapterInformation> list = new List<AdapterInformation> { new AdapterInformation(0) };
        public int Count => list.Count;
        public AdapterInformation Default => list[0];
        public IEnumerator<AdapterInformation> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    /// <summary>Adapter enumeration and capability checks: one adapter that supports what is asked.</summary>
    public static class Manager
    {
        public static AdapterListCollection Adapters { get; } = new AdapterListCollection();
        /// <summary>
        /// Any adapter number is accepted and echoed back, and the other caps stay at their
        /// defaults.
        /// </summary>
        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType) => new Caps { AdapterOrdinal = adapter, DeviceType = deviceType };
    }

    public class PresentParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public Format BackBufferFormat { get; set; }
        public bool Windowed { get; set; } = true;
        public PresentParameters Clone() => (PresentParameters)MemberwiseClone();
    }

    public class Device : IDisposable
    {
        readonly Dictionary<int, Surface> renderTargets = new Dictionary<int, Surface>();
        Surface backBuffer;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
            : this(adapter, deviceType, renderWindow?.Handle ?? IntPtr.Zero, behaviorFlags, presentationParameters) { }
        public Device(int adapter, DeviceType deviceType, IntPtr renderWindowHandle, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
            DeviceCaps = Manager.GetDeviceCaps(adapter, deviceType);
            Reset(presentationParameters);
        }

        public Caps DeviceCaps { get; }
        public PresentParameters PresentationParameters { get; private set; }
        public Viewport Viewport { get; set; }
        public bool Disposed { get; private set; }

        public event EventHandler DeviceLost;
        public event EventHandler DeviceReset;
        public event EventHandler Disposing;

        public void Reset(params PresentParameters[] presentationParameters)
        {
            var pp = presentationParameters != null && presentationParameters.Length > 0 && presentationParameters[0] != null ? presentationParameters[0] : new PresentParameters();
            PresentationParameters = pp.Clone();
            // A zero width or height becomes 1 here, while windowed Direct3D takes the window's
            // client-area size.
            int w = Math.Max(1, pp.BackBufferWidth), h = Math.Max(1, pp.BackBufferHeight);
            // Unknown becomes X8R8G8B8 here, while windowed Direct3D uses the current display
            // format.
            backBuffer = new Surface(this, w, h, pp.BackBufferFormat == Format.Unknown ? Format.X8R8G8B8 : pp.BackBufferFormat, Usage.RenderTarget, Pool.Default);
            renderTargets.Clear(); renderTargets[0] = backBuffer;
            Viewport = new Viewport { Width = w, Height = h, MaxZ = 1 };
            // This stub never raises DeviceLost, so DeviceReset comes only from Reset calls,
            // including the one the constructor makes.
            DeviceReset?.Invoke(this, EventArgs.Empty);
        }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil) => Clear(flags, color.ToArgb(), zdepth, stencil);
        public void Clear(ClearFlags flags, int color, float zdepth, int stencil)
        {
            if ((flags & ClearFlags.Target) != 0 && renderTargets.TryGetValue(0, out var rt)) rt.Fill(color);
        }
        /// <summary>
        /// The regions are ignored, so the whole target is cleared rather than only the listed
        /// rectangles.
        /// </summary>
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil, Rectangle[] regions) => Clear(flags, color, zdepth, stencil);

        public Surface CreateOffscreenPlainSurface(int width, int height, Format format, Pool pool) => new Surface(this, width, height, format, Usage.None, pool);
        public void UpdateSurface(Surface sourceSurface, Surface destinationSurface) => destinationSurface.CopyFrom(sourceSurface, null, null);
        public void UpdateSurface(Surface sourceSurface, Rectangle sourceRect, Surface destinationSurface, Point destPoint) => destinationSurface.CopyFrom(sourceSurface, sourceRect, new Rectangle(destPoint, sourceRect.Size));

        public void Dispose()
        {
            if (Disposed) return;
            Disposing?.Invoke(this, EventArgs.Empty);
            Disposed = true;
        }
    }

    public struct SurfaceDescription
    {
        public Format Format { get; set; }
        public ResourceType Type { get; set; }
        public Usage Usage { get; set; }
        public Pool Pool { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
