// Stand-in for AltonaLite, the native helper library of the engine (logging bridge, GPU query,
// stb image decoding). There is no native library: log and assertion callbacks are kept but the
// library sends nothing, the GPU reports an unknown vendor, and images are decoded with
// System.Drawing into the 8-bit RGBA buffers stb would return (HDR images are not decoded).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys
{
    public sealed class AltonaLite : IDisposable
    {
        public enum GpuVendorEnum { Unknown = 0, Nvidia, AMD, Intel }

        public struct GpuConfig
        {
            public GpuVendorEnum GpuVendor;
        }

        /// <summary>A decoded image: SizeX*SizeY pixels of 4 bytes (or 4 floats when IsHdr != 0) at Data.</summary>
        public struct LoadImageResultStb
        {
            public IntPtr Data;
            public int SizeX, SizeY;
            public int IsHdr;
        }

        static int zalrafenMode;
        static bool debugLog;
        readonly Action<string> log, assertion;

        public AltonaLite(Action<string> log, Action<string> assertion)
        {
            this.log = log;
            this.assertion = assertion;
        }

        public static void SetZalrafenMode(int mode) { zalrafenMode = mode; }
        public static void EnableLogLevelDebug(bool enable) { debugLog = enable; }

        public static void GetGpuConfig(int adapterOrdinal, ref GpuConfig config)
        {
            config.GpuVendor = GpuVendorEnum.Unknown;
        }

        /// <summary>Decodes an image file's bytes to 8-bit RGBA; false if it can't be read.</summary>
        public static bool LoadImageStb(byte[] data, bool forceRgba, ref LoadImageResultStb result)
        {
            result = default;
            try
            {
                using (var ms = new MemoryStream(data))
                using (var src = new Bitmap(ms))
                using (var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, src.Width, src.Height);
                    var bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        int n = bmp.Width * bmp.Height * 4;
                        var buf = new byte[n];
                        for (int y = 0; y < bmp.Height; y++)
                            Marshal.Copy(bd.Scan0 + y * bd.Stride, buf, y * bmp.Width * 4, bmp.Width * 4);
                        // BGRA (GDI+) to RGBA (stb)
                        for (int i = 0; i < n; i += 4) { var b = buf[i]; buf[i] = buf[i + 2]; buf[i + 2] = b; }
                        result.Data = Marshal.AllocHGlobal(n);
                        Marshal.Copy(buf, 0, result.Data, n);
                        result.SizeX = bmp.Width;
                        result.SizeY = bmp.Height;
                        result.IsHdr = 0;
                    }
                    finally { bmp.UnlockBits(bd); }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void FreeImageStb(ref LoadImageResultStb result)
        {
            if (result.Data != IntPtr.Zero) Marshal.FreeHGlobal(result.Data);
            result.Data = IntPtr.Zero;
        }

        public void Dispose() { }
    }
}
