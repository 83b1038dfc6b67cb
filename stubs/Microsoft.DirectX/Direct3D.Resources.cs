// Stand-in for managed DirectX's Direct3D resources: surfaces and textures hold their bytes in memory (LockRectangle
// hands them out, UnlockRectangle keeps what was written); textures load images through System.Drawing; buffers
// hold their bytes.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    public abstract class Resource : IDisposable
    {
        protected Resource(Device device) { Device = device; }
        public Device Device { get; }
        public bool Disposed { get; private set; }
        public event EventHandler Disposing;
        /// <summary>
        /// Dispose only raises Disposing and sets Disposed; the stub holds no device memory to
        /// release.
        /// </summary>
        public void Dispose() { if (Disposed) return; Disposing?.Invoke(this, EventArgs.Empty); Disposed = true; }
    }

    static class Pixels
    {
        public static int Bytes(Format f)
        {
            switch (f)
            {
                case Format.A8: case Format.L8: case Format.P8: case Format.R3G3B2: case Format.A4L4: return 1;
                case Format.R5G6B5: case Format.X1R5G5B5: case Format.A1R5G5B5: case Format.A4R4G4B4: case Format.X4R4G4B4: case Format.A8R3G3B2:
                case Format.A8L8: case Format.L16: case Format.R16F: case Format.R8G8_B8G8: case Format.G8R8_G8B8: case Format.UYVY: case Format.Yuy2: return 2;
                case Format.R8G8B8: return 3;
                case Format.A16B16G16R16: case Format.A16B16G16R16F: case Format.G32R32F: return 8;
                case Format.A32B32G32R32F: return 16;
                // Unlisted formats count as 4 bytes a pixel, so formats that take 2 bytes in
                // Direct3D, such as D16 or V8U8, and the block-compressed Dxt formats are sized
                // differently here than in Direct3D.
                default: return 4;
            }
        }
    }

    public class Surface : Resource
    {
        internal byte[] Bytes;
        internal int Pitch;
        GraphicsStream locked;

        internal Surface(Device device, int width, int height, Format format, Usage usage, Pool pool) : base(device)
        {
            Description = new SurfaceDescription { Width = width, Height = height, Format = format, Usage = usage, Pool = pool, Type = ResourceType.Surface };
            // Rows are packed with no padding, while Direct3D may report a pitch wider than width
            // times pixel size.
            Pitch = width * Pixels.Bytes(format);
            Bytes = new byte[Pitch * height];
        }
        public SurfaceDescription Description { get; }

        public GraphicsStream LockRectangle(LockFlags flags, out int pitch)
        {
            pitch = Pitch;
            // A second lock without an unlock is accepted here, while Direct3D fails that call.
            return locked = new GraphicsStream(Bytes, 0, Bytes.Length, true, (flags & LockFlags.ReadOnly) == 0);
        }
        public GraphicsStream LockRectangle(Rectangle rect, LockFlags flags, out int pitch)
        {
            pitch = Pitch;
            int start = rect.Y * Pitch + rect.X * Pixels.Bytes(Description.Format);
            return locked = new GraphicsStream(Bytes, start, Bytes.Length - start, true, (flags & LockFlags.ReadOnly) == 0);
        }
        public void UnlockRectangle() { locked?.Dispose(); locked = null; }

        internal void Fill(int argb)
        {
            // Clear leaves a surface whose pixel size is not 4 bytes untouched here, while
            // Direct3D clears it.
            if (Pixels.Bytes(Description.Format) != 4) return;
            byte[] px = BitConverter.GetBytes(argb);
            for (int i = 0; i + 4 <= Bytes.Length; i += 4) Buffer.BlockCopy(px, 0, Bytes, i, 4);
        }
        internal void CopyFrom(Surface src, Rectangle? srcRect, Rectangle? dstRect)
        {
            Rectangle s = srcRect ?? new Rectangle(0, 0, src.Description.Width, src.Description.Height);
            Rectangle d = dstRect ?? new Rectangle(0, 0, Description.Width, Description.Height);
            int bpp = Pixels.Bytes(Description.Format);
            // Only pixel sizes are compared here, while UpdateSurface in Direct3D requires equal
            // formats. Unequal rectangles are stretched (4 wide into 2: target x 1 reads source x
            // 2), which UpdateSurface does not do.
            if (bpp != Pixels.Bytes(src.Description.Format) || d.Width <= 0 || d.Height <= 0) return;
            for (int y = 0; y < d.Height; y++)
            {
                int dy = d.Y + y, sy = s.Y + (int)((long)y * s.Height / d.Height);
                if (dy < 0 || dy >= Description.Height || sy < 0 || sy >= src.Description.Height) continue;
                for (int x = 0; x < d.Width; x++)
                {
                    int dx = d.X + x, sx = s.X + (int)((long)x * s.Width / d.Width);
                    if (dx < 0 || dx >= Description.Width || sx < 0 || sx >= src.Description.Width) continue;
                    Buffer.BlockCopy(src.Bytes, sy * src.Pitch + sx * bpp, Bytes, dy * Pitch + dx * bpp, bpp);
                }
            }
        }
        internal void FromBitmap(Bitmap bmp)
        {
            if (Pixels.Bytes(Description.Format) != 4) return;
            using (var scaled = new Bitmap(bmp, Description.Width, Description.Height))
            {
                var data = scaled.LockBits(new Rectangle(0, 0, scaled.Width, scaled.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < scaled.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, Bytes, y * Pitch, scaled.Width * 4);
                scaled.UnlockBits(data);
            }
        }
    }

    public abstract class BaseTexture : Resource
    {
        protected BaseTexture(Device device) : base(device) { }
        internal static int Levels(int levels, int w, int h)
        {
            if (levels > 0) return levels;
            int n = 1;
            while (w > 1 || h > 1) { w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); n++; }
            return n;
        }
    }

    public class Texture : BaseTexture
    {
        readonly Surface[] levels;
        public Texture(Device device, int width, int height, int numLevels, Usage usage, Format format, Pool pool) : base(device)
        {
            int n = (usage & Usage.AutoGenerateMipMap) != 0 && numLevels == 0 ? 1 : Levels(numLevels, width, height);
            levels = new Surface[n];
            for (int i = 0; i < n; i++) levels[i] = new Surface(device, Math.Max(1, width >> i), Math.Max(1, height >> i), format, usage, pool);
        }
        /// <summary>A texture holding the bitmap's pixels.</summary>
        public Texture(Device device, Bitmap image, Usage usage, Pool pool) : this(device, image.Width, image.Height, 1, usage, Format.A8R8G8B8, pool) { levels[0].FromBitmap(image); }
        public Texture(Device device, Stream data, Usage usage, Pool pool) : this(device, new Bitmap(data), usage, pool) { }

        public Surface GetSurfaceLevel(int level) => levels[level];
        public GraphicsStream LockRectangle(int level, LockFlags flags, out int pitch) => levels[level].LockRectangle(flags, out pitch);
        public GraphicsStream LockRectangle(int level, LockFlags flags) => levels[level].LockRectangle(flags, out int _);
        public GraphicsStream LockRectangle(int level, Rectangle rect, LockFlags flags, out int pitch) => levels[level].LockRectangle(rect, flags, out pitch);
        public void UnlockRectangle(int level) => levels[level].UnlockRectangle();
    }

    /// <summary>Bytes of a buffer.</summary>
    public abstract class GraphicsBuffer : Resource
    {
        internal byte[] Bytes;
        protected GraphicsBuffer(Device device, int sizeInBytes) : base(device)
        {
            Bytes = new byte[Math.Max(0, sizeInBytes)];
        }
        public int SizeInBytes => Bytes.Length;
    }

    public class VertexBuffer : GraphicsBuffer
    {
        public VertexBuffer(Device device, int sizeOfBufferInBytes, Usage usage, VertexFormats vertexFormat, Pool pool) : base(device, sizeOfBufferInBytes)
        { Usage = usage; VertexFormat = vertexFormat; Pool = pool; }
        public Usage Usage { get; }
        public VertexFormats VertexFormat { get; }
        public Pool Pool { get; }
    }

    public class Macro { public string Name; }
    public class Include { }
}
