// Stand-in for the native renderer that the kernel drives through Zalrafen.Kernel.Engine.EngineApi.
// The real one is a native Direct3D engine that no registry serves; this plain stand-in draws nothing. It
// accepts what it is given, hands out handles for textures, geometry and other engine objects, keeps what
// callers read back (texture sizes and pixels, geometry buffers, viewport, targets, settings) and counts
// draws. Its calls take only primitives and pointers: the kernel's own Engine types stay in the kernel,
// which references this assembly, never the reverse.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Native
{
    public static class NativeRenderer
    {
        sealed class Obj
        {
            public int Kind;
            // textures
            public int SizeX, SizeY, Format, Mipmaps, Flags;
            public byte[] Pixels;
            // geometry
            public int VertexCount, IndexCount, SubsetCount, VertexStride, IndexStride, SubsetStride;
            public IntPtr Vertices, Indices, Subsets;
            // anything else a caller sets and reads back (jitter, gamma, parameter blocks)
            public Dictionary<string, long> Values;
            public byte[] Block;
        }

        static readonly object sync = new object();
        static readonly Dictionary<uint, Obj> objects = new Dictionary<uint, Obj>();
        static readonly Dictionary<int, string> config = new Dictionary<int, string>();
        static readonly Stack<uint[]> targets = new Stack<uint[]>();
        static uint nextHandle = 1;
        static int vpX0, vpY0, vpX1 = 1920, vpY1 = 1080;
        static uint colorTarget, depthTarget;

        /// <summary>Draw calls accepted since the start.</summary>
        public static long DrawCalls;

        /// <summary>The one adapter the stand-in reports.</summary>
        public const string AdapterName = "Native renderer stand-in adapter";
        public const int MaxTextureSize = 16384;

        static Obj Get(uint h)
        {
            Obj o;
            lock (sync) return objects.TryGetValue(h, out o) ? o : null;
        }

        /// <summary>A new object of the caller's kind; 0 is never handed out.</summary>
        public static uint Create(int kind)
        {
            lock (sync)
            {
                uint h = nextHandle++;
                objects[h] = new Obj { Kind = kind };
                return h;
            }
        }

        public static bool IsAlive(uint h) { return Get(h) != null; }

        public static void Destroy(uint h)
        {
            Obj o;
            lock (sync)
            {
                if (!objects.TryGetValue(h, out o)) return;
                objects.Remove(h);
            }
            FreeGeometry(o);
        }

        public static void SetValue(uint h, string key, long value)
        {
            Obj o = Get(h);
            if (o == null) return;
            lock (sync) (o.Values ?? (o.Values = new Dictionary<string, long>()))[key] = value;
        }

        public static long GetValue(uint h, string key, long fallback)
        {
            Obj o = Get(h);
            long v;
            lock (sync) return o != null && o.Values != null && o.Values.TryGetValue(key, out v) ? v : fallback;
        }

        /// <summary>Keeps a copy of a caller's parameter block (bytes) with the object.</summary>
        public static void SetBlock(uint h, IntPtr data, int bytes)
        {
            Obj o = Get(h);
            if (o == null) return;
            byte[] b = new byte[bytes];
            if (bytes > 0) Marshal.Copy(data, b, 0, bytes);
            lock (sync) o.Block = b;
        }

        /// <summary>Copies the kept block back; false when none was kept.</summary>
        public static bool GetBlock(uint h, IntPtr data, int bytes)
        {
            Obj o = Get(h);
            byte[] b = o != null ? o.Block : null;
            if (b == null) return false;
            Marshal.Copy(b, 0, data, Math.Min(bytes, b.Length));
            return true;
        }

        // ---- textures ----

        public static uint CreateTexture(int kind, int sizeX, int sizeY, int format, int mipmaps, int flags, IntPtr data, long bytes)
        {
            uint h = Create(kind);
            Obj o = Get(h);
            o.SizeX = Math.Max(0, sizeX); o.SizeY = Math.Max(0, sizeY); o.Format = format; o.Mipmaps = mipmaps; o.Flags = flags;
            if (data != IntPtr.Zero && bytes > 0) WriteTexture(h, data, bytes);
            return h;
        }

        public static bool GetTexture(uint h, out int sizeX, out int sizeY, out int format, out int mipmaps, out int flags)
        {
            Obj o = Get(h);
            sizeX = o != null ? o.SizeX : 0; sizeY = o != null ? o.SizeY : 0; format = o != null ? o.Format : 0;
            mipmaps = o != null ? o.Mipmaps : 0; flags = o != null ? o.Flags : 0;
            return o != null;
        }

        /// <summary>Keeps the pixels a caller uploads.</summary>
        public static void WriteTexture(uint h, IntPtr data, long bytes)
        {
            Obj o = Get(h);
            if (o == null || data == IntPtr.Zero || bytes <= 0 || bytes > int.MaxValue) return;
            byte[] b = new byte[bytes];
            Marshal.Copy(data, b, 0, (int)bytes);
            o.Pixels = b;
        }

        /// <summary>Copies the kept pixels, row by row with the caller's pitch; what was never written reads as 0.</summary>
        public static void ReadTexture(uint h, IntPtr dst, int pitch, int rowBytes, int rows)
        {
            Obj o = Get(h);
            if (dst == IntPtr.Zero) return;
            byte[] src = o != null ? o.Pixels : null;
            byte[] row = new byte[rowBytes];
            for (int y = 0; y < rows; y++)
            {
                Array.Clear(row, 0, rowBytes);
                if (src != null)
                {
                    int off = y * rowBytes;
                    if (off < src.Length) Array.Copy(src, off, row, 0, Math.Min(rowBytes, src.Length - off));
                }
                Marshal.Copy(row, 0, dst + y * pitch, rowBytes);
            }
        }

        /// <summary>Fills a texture of 4-byte pixels with one colour (kept as its pixels).</summary>
        public static void FillTexture(uint h, uint argb)
        {
            Obj o = Get(h);
            if (o == null) return;
            long n = (long)o.SizeX * o.SizeY;
            if (n <= 0 || n * 4 > int.MaxValue) return;
            byte[] b = new byte[n * 4];
            for (long i = 0; i < n; i++)
            {
                b[i * 4] = (byte)argb; b[i * 4 + 1] = (byte)(argb >> 8); b[i * 4 + 2] = (byte)(argb >> 16); b[i * 4 + 3] = (byte)(argb >> 24);
            }
            o.Pixels = b;
        }

        public static void CopyTexture(uint src, uint dst)
        {
            Obj s = Get(src), d = Get(dst);
            if (s != null && d != null && s.Pixels != null) d.Pixels = (byte[])s.Pixels.Clone();
        }

        // ---- geometry ----

        /// <summary>Sizes a geometry's buffers and returns them for the caller to fill (zeroed memory).</summary>
        public static void LoadGeometry(uint h, int vertexCount, int vertexStride, int indexCount, int indexStride, int subsetCount, int subsetStride,
            out IntPtr vertices, out IntPtr indices, out IntPtr subsets)
        {
            vertices = indices = subsets = IntPtr.Zero;
            Obj o = Get(h);
            if (o == null) return;
            FreeGeometry(o);
            o.VertexCount = vertexCount; o.VertexStride = vertexStride; o.IndexCount = indexCount; o.IndexStride = indexStride;
            o.SubsetCount = subsetCount; o.SubsetStride = subsetStride;
            o.Vertices = vertices = Alloc((long)vertexCount * vertexStride);
            o.Indices = indices = Alloc((long)indexCount * indexStride);
            o.Subsets = subsets = Alloc((long)subsetCount * subsetStride);
        }

        public static bool GetGeometry(uint h, out int vertexCount, out int indexCount, out int subsetCount, out IntPtr vertices, out IntPtr indices, out IntPtr subsets)
        {
            Obj o = Get(h);
            vertexCount = o != null ? o.VertexCount : 0; indexCount = o != null ? o.IndexCount : 0; subsetCount = o != null ? o.SubsetCount : 0;
            vertices = o != null ? o.Vertices : IntPtr.Zero; indices = o != null ? o.Indices : IntPtr.Zero; subsets = o != null ? o.Subsets : IntPtr.Zero;
            return o != null;
        }

        public static int GetGeometryStride(uint h) { Obj o = Get(h); return o != null ? o.VertexStride : 0; }

        /// <summary>Bytes held by an object: its pixels and geometry buffers.</summary>
        public static long MemoryUsed(uint h)
        {
            Obj o = Get(h);
            if (o == null) return 0;
            return (o.Pixels != null ? o.Pixels.LongLength : 0) + (long)o.VertexCount * o.VertexStride + (long)o.IndexCount * o.IndexStride + (long)o.SubsetCount * o.SubsetStride;
        }

        static IntPtr Alloc(long bytes)
        {
            if (bytes <= 0) return IntPtr.Zero;
            IntPtr p = Marshal.AllocHGlobal(new IntPtr(bytes));
            byte[] zero = new byte[Math.Min(bytes, 65536)];
            for (long off = 0; off < bytes; off += zero.Length) Marshal.Copy(zero, 0, p + (int)off, (int)Math.Min(zero.Length, bytes - off));
            return p;
        }

        // ---- animation rigs ----

        /// <summary>
        /// Keeps an animation rig's bytes and its description with the rig object, in memory that is
        /// freed with it (its buffers); the address of each. The rig is not evaluated.
        /// </summary>
        public static void LoadRig(uint h, byte[] blob, byte[] description, out IntPtr blobCopy, out IntPtr descriptionCopy)
        {
            IntPtr subsets;
            LoadGeometry(h, blob.Length, 1, description.Length, 1, 0, 0, out blobCopy, out descriptionCopy, out subsets);
            if (blob.Length > 0) Marshal.Copy(blob, 0, blobCopy, blob.Length);
            if (description.Length > 0) Marshal.Copy(description, 0, descriptionCopy, description.Length);
        }

        static void FreeGeometry(Obj o)
        {
            if (o.Vertices != IntPtr.Zero) Marshal.FreeHGlobal(o.Vertices);
            if (o.Indices != IntPtr.Zero) Marshal.FreeHGlobal(o.Indices);
            if (o.Subsets != IntPtr.Zero) Marshal.FreeHGlobal(o.Subsets);
            o.Vertices = o.Indices = o.Subsets = IntPtr.Zero;
        }

        // ---- device ----

        public static void Draw(uint geometry) { System.Threading.Interlocked.Increment(ref DrawCalls); }

        public static void SetViewport(int x0, int y0, int x1, int y1) { vpX0 = x0; vpY0 = y0; vpX1 = x1; vpY1 = y1; }

        public static void GetViewport(out int x0, out int y0, out int x1, out int y1) { x0 = vpX0; y0 = vpY0; x1 = vpX1; y1 = vpY1; }

        public static void SetTarget(uint color, uint depth) { colorTarget = color; depthTarget = depth; }

        public static uint ColorTarget { get { return colorTarget; } }

        /// <summary>Renders into another target until the matching EndTarget.</summary>
        public static void BeginTarget(uint color, uint depth, int x0, int y0, int x1, int y1)
        {
            lock (sync) targets.Push(new uint[] { colorTarget, depthTarget, (uint)vpX0, (uint)vpY0, (uint)vpX1, (uint)vpY1 });
            SetTarget(color, depth);
            SetViewport(x0, y0, x1, y1);
        }

        public static void EndTarget()
        {
            uint[] t;
            lock (sync)
            {
                if (targets.Count == 0) return;
                t = targets.Pop();
            }
            SetTarget(t[0], t[1]);
            SetViewport((int)t[2], (int)t[3], (int)t[4], (int)t[5]);
        }

        public static void SetConfig(int key, string value) { lock (sync) config[key] = value; }

        public static string GetConfig(int key) { string v; lock (sync) return config.TryGetValue(key, out v) ? v : null; }

        public static int AdapterCount { get { return 1; } }

        /// <summary>The stand-in's one adapter covers a 1920x1080 desktop.</summary>
        public static bool GetAdapter(int index, out string name, out int left, out int top, out int right, out int bottom)
        {
            name = index == 0 ? AdapterName : null;
            left = top = 0; right = index == 0 ? 1920 : 0; bottom = index == 0 ? 1080 : 0;
            return index == 0;
        }
    }
}
