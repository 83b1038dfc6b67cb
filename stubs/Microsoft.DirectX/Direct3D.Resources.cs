// Stand-in for managed DirectX's Direct3D resources: surfaces, textures, vertex and index buffers hold
// their bytes in memory (Lock hands them out, Unlock keeps what was written); images load and save through
// System.Drawing; shaders keep what they were made from.
using System;
using System.Collections.Generic;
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
        public int Priority { get; set; }
        public virtual ResourceType Type => ResourceType.Surface;
        public event EventHandler Disposing;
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
                default: return 4;
            }
        }
        public static ImageFormat Gdi(ImageFileFormat f) => f == ImageFileFormat.Jpg ? ImageFormat.Jpeg : f == ImageFileFormat.Png ? ImageFormat.Png : ImageFormat.Bmp;
    }

    public class Surface : Resource
    {
        internal byte[] Bytes;
        internal int Pitch;
        GraphicsStream locked;

        internal Surface(Device device, int width, int height, Format format, Usage usage, Pool pool) : base(device)
        {
            Description = new SurfaceDescription { Width = width, Height = height, Format = format, Usage = usage, Pool = pool, Type = ResourceType.Surface };
            Pitch = width * Pixels.Bytes(format);
            Bytes = new byte[Pitch * height];
        }
        public SurfaceDescription Description { get; }

        public GraphicsStream LockRectangle(LockFlags flags, out int pitch)
        {
            pitch = Pitch;
            return locked = new GraphicsStream(Bytes, 0, Bytes.Length, true, (flags & LockFlags.ReadOnly) == 0);
        }
        public GraphicsStream LockRectangle(Rectangle rect, LockFlags flags, out int pitch)
        {
            pitch = Pitch;
            int start = rect.Y * Pitch + rect.X * Pixels.Bytes(Description.Format);
            return locked = new GraphicsStream(Bytes, start, Bytes.Length - start, true, (flags & LockFlags.ReadOnly) == 0);
        }
        public void UnlockRectangle() { locked?.Dispose(); locked = null; }

        Bitmap gdi; Graphics gdiGraphics;

        internal void Fill(int argb)
        {
            if (Pixels.Bytes(Description.Format) != 4) return;
            byte[] px = BitConverter.GetBytes(argb);
            for (int i = 0; i + 4 <= Bytes.Length; i += 4) Buffer.BlockCopy(px, 0, Bytes, i, 4);
        }
        internal void CopyFrom(Surface src, Rectangle? srcRect, Rectangle? dstRect)
        {
            Rectangle s = srcRect ?? new Rectangle(0, 0, src.Description.Width, src.Description.Height);
            Rectangle d = dstRect ?? new Rectangle(0, 0, Description.Width, Description.Height);
            int bpp = Pixels.Bytes(Description.Format);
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
        internal Bitmap ToBitmap()
        {
            int w = Description.Width, h = Description.Height;
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            if (Pixels.Bytes(Description.Format) != 4) return bmp;
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                Buffer.BlockCopy(Bytes, y * Pitch, row, 0, w * 4);
                if (Description.Format == Format.X8R8G8B8) for (int x = 3; x < row.Length; x += 4) row[x] = 255;
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, w * 4);
            }
            bmp.UnlockBits(data);
            return bmp;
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
        public abstract int LevelCount { get; }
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

        public override int LevelCount => levels.Length;
        public override ResourceType Type => ResourceType.Texture;
        public Surface GetSurfaceLevel(int level) => levels[level];
        public GraphicsStream LockRectangle(int level, LockFlags flags, out int pitch) => levels[level].LockRectangle(flags, out pitch);
        public GraphicsStream LockRectangle(int level, LockFlags flags) => levels[level].LockRectangle(flags, out int _);
        public GraphicsStream LockRectangle(int level, Rectangle rect, LockFlags flags, out int pitch) => levels[level].LockRectangle(rect, flags, out pitch);
        public void UnlockRectangle(int level) => levels[level].UnlockRectangle();
        public static Texture FromBitmap(Device device, Bitmap image, Usage usage, Pool pool) => new Texture(device, image, usage, pool);
        public static Texture FromStream(Device device, Stream data, Usage usage, Pool pool) => new Texture(device, data, usage, pool);
    }

    public class CubeTexture : BaseTexture
    {
        readonly Surface[,] faces;
        public CubeTexture(Device device, int edgeLength, int levels, Usage usage, Format format, Pool pool) : base(device)
        {
            int n = Levels(levels, edgeLength, edgeLength);
            faces = new Surface[6, n];
            for (int f = 0; f < 6; f++) for (int i = 0; i < n; i++) faces[f, i] = new Surface(device, Math.Max(1, edgeLength >> i), Math.Max(1, edgeLength >> i), format, usage, pool);
        }
        public override int LevelCount => faces.GetLength(1);
        public override ResourceType Type => ResourceType.CubeTexture;
        public Surface GetCubeMapSurface(CubeMapFace face, int level) => faces[(int)face, level];
        public GraphicsStream LockRectangle(CubeMapFace face, int level, LockFlags flags, out int pitch) => faces[(int)face, level].LockRectangle(flags, out pitch);
        public void UnlockRectangle(CubeMapFace face, int level) => faces[(int)face, level].UnlockRectangle();
    }

    /// <summary>Image loading and saving through System.Drawing (formats it reads; DDS is not read).</summary>
    public static class TextureLoader
    {
        static ImageInformation Info(Bitmap b) => new ImageInformation { Width = b.Width, Height = b.Height, Depth = 1, MipLevels = 1, Format = Format.A8R8G8B8, ResourceType = ResourceType.Texture, ImageFileFormat = ImageFileFormat.Bmp };
        public static ImageInformation ImageInformationFromStream(Stream stream)
        {
            long p = stream.CanSeek ? stream.Position : 0;
            try { using (var b = new Bitmap(stream)) return Info(b); }
            finally { if (stream.CanSeek) stream.Position = p; }
        }
        public static ImageInformation ImageInformationFromStream(Stream stream, int readBytes) => ImageInformationFromStream(stream);
        public static Texture FromStream(Device device, Stream stream) => FromStream(device, stream, 0, 0, 1, Usage.None, Format.A8R8G8B8, Pool.Managed, Filter.None, Filter.None, 0);
        public static Texture FromStream(Device device, Stream stream, Usage usage, Pool pool) => FromStream(device, stream, 0, 0, 1, usage, Format.A8R8G8B8, pool, Filter.None, Filter.None, 0);
        public static Texture FromStream(Device device, Stream stream, int width, int height, int mipLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
            => FromStream(device, stream, 0, width, height, mipLevels, usage, format, pool, filter, mipFilter, colorKey);
        public static Texture FromStream(Device device, Stream stream, int readBytes, int width, int height, int mipLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
        {
            using (var bmp = new Bitmap(stream))
            {
                if (width <= 0) width = bmp.Width;
                if (height <= 0) height = bmp.Height;
                if (Pixels.Bytes(format) != 4) format = Format.A8R8G8B8;
                var t = new Texture(device, width, height, mipLevels, usage, format, pool);
                for (int i = 0; i < t.LevelCount; i++) t.GetSurfaceLevel(i).FromBitmap(bmp);
                return t;
            }
        }
        public static Texture FromFile(Device device, string srcFile) { using (var s = File.OpenRead(srcFile)) return FromStream(device, s); }
        public static Texture FromFile(Device device, string srcFile, int width, int height, int mipLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
        { using (var s = File.OpenRead(srcFile)) return FromStream(device, s, width, height, mipLevels, usage, format, pool, filter, mipFilter, colorKey); }
        public static CubeTexture FromCubeStream(Device device, Stream stream) => FromCubeStream(device, stream, 0, 1, Usage.None, Format.A8R8G8B8, Pool.Managed, Filter.None, Filter.None, 0);
        public static CubeTexture FromCubeStream(Device device, Stream stream, int size, int mipLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
            => FromCubeStream(device, stream, 0, size, mipLevels, usage, format, pool, filter, mipFilter, colorKey);
        public static CubeTexture FromCubeStream(Device device, Stream stream, int readBytes, int size, int mipLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
        {
            using (var bmp = new Bitmap(stream))
            {
                if (size <= 0) size = bmp.Width;
                var t = new CubeTexture(device, size, mipLevels, usage, Format.A8R8G8B8, pool);
                for (int f = 0; f < 6; f++) for (int i = 0; i < t.LevelCount; i++) t.GetCubeMapSurface((CubeMapFace)f, i).FromBitmap(bmp);
                return t;
            }
        }
        public static GraphicsStream SaveToStream(ImageFileFormat destFormat, BaseTexture srcTexture)
        {
            Surface s = srcTexture is Texture t ? t.GetSurfaceLevel(0) : ((CubeTexture)srcTexture).GetCubeMapSurface(CubeMapFace.PositiveX, 0);
            using (var bmp = s.ToBitmap()) using (var ms = new MemoryStream()) { bmp.Save(ms, Pixels.Gdi(destFormat)); return new GraphicsStream(ms.ToArray()); }
        }
        public static void Save(string destFile, ImageFileFormat destFormat, BaseTexture srcTexture)
        {
            using (var gs = SaveToStream(destFormat, srcTexture)) using (var f = File.Create(destFile)) gs.CopyTo(f);
        }
    }

    public static class SurfaceLoader
    {
        public static void Save(string destFile, ImageFileFormat destFormat, Surface srcSurface) { using (var b = srcSurface.ToBitmap()) b.Save(destFile, Pixels.Gdi(destFormat)); }
        public static GraphicsStream SaveToStream(ImageFileFormat destFormat, Surface srcSurface)
        { using (var b = srcSurface.ToBitmap()) using (var ms = new MemoryStream()) { b.Save(ms, Pixels.Gdi(destFormat)); return new GraphicsStream(ms.ToArray()); } }
        public static void FromSurface(Surface destSurface, Surface srcSurface, Filter filter, int colorKey) => destSurface.CopyFrom(srcSurface, null, null);
        public static void FromStream(Surface destSurface, Stream stream, Filter filter, int colorKey) { using (var b = new Bitmap(stream)) destSurface.FromBitmap(b); }
    }

    /// <summary>Bytes of a buffer; when made for a vertex type, Lock hands out an array of it and Unlock stores it back.</summary>
    public abstract class GraphicsBuffer : Resource
    {
        internal byte[] Bytes;
        readonly Type elementType;
        Array lockedArray; int lockedOffset;
        GraphicsStream lockedStream;

        protected GraphicsBuffer(Device device, Type elementType, int sizeInBytes) : base(device)
        {
            this.elementType = elementType;
            Bytes = new byte[Math.Max(0, sizeInBytes)];
        }
        public int SizeInBytes => Bytes.Length;

        public Array Lock(int offsetToLock, LockFlags flags)
        {
            if (elementType == null) throw new InvalidOperationException("The buffer was not created for a vertex or index type.");
            int size = Marshal.SizeOf(elementType), n = (Bytes.Length - offsetToLock) / size;
            var arr = Array.CreateInstance(elementType, n);
            var h = GCHandle.Alloc(arr, GCHandleType.Pinned);
            try { Marshal.Copy(Bytes, offsetToLock, h.AddrOfPinnedObject(), n * size); } finally { h.Free(); }
            lockedArray = (flags & LockFlags.ReadOnly) == 0 ? arr : null; lockedOffset = offsetToLock;
            return arr;
        }
        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags)
        {
            if (sizeToLock == 0) sizeToLock = Bytes.Length - offsetToLock;
            return lockedStream = new GraphicsStream(Bytes, offsetToLock, sizeToLock, true, (flags & LockFlags.ReadOnly) == 0);
        }
        public void Unlock()
        {
            if (lockedArray != null)
            {
                int size = Marshal.SizeOf(elementType);
                var h = GCHandle.Alloc(lockedArray, GCHandleType.Pinned);
                try { Marshal.Copy(h.AddrOfPinnedObject(), Bytes, lockedOffset, Math.Min(lockedArray.Length * size, Bytes.Length - lockedOffset)); } finally { h.Free(); }
                lockedArray = null;
            }
            lockedStream?.Dispose(); lockedStream = null;
        }
        /// <summary>Copies a struct or an array of structs into the buffer at the byte offset.</summary>
        public void SetData(object data, int lockAtOffset, LockFlags flags)
        {
            using (var gs = Lock(lockAtOffset, 0, LockFlags.None)) gs.Write(data);
            Unlock();
        }
    }

    public class VertexBuffer : GraphicsBuffer
    {
        public VertexBuffer(Device device, int sizeOfBufferInBytes, Usage usage, VertexFormats vertexFormat, Pool pool) : base(device, null, sizeOfBufferInBytes)
        { Usage = usage; VertexFormat = vertexFormat; Pool = pool; }
        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool)
            : base(device, typeVertexType, numVerts * Marshal.SizeOf(typeVertexType)) { Usage = usage; VertexFormat = vertexFormat; Pool = pool; }
        public Usage Usage { get; }
        public VertexFormats VertexFormat { get; }
        public Pool Pool { get; }
        public override ResourceType Type => ResourceType.VertexBuffer;
    }

    public class IndexBuffer : GraphicsBuffer
    {
        public IndexBuffer(Device device, int sizeOfBufferInBytes, Usage usage, Pool pool, bool sixteenBitIndices) : base(device, sixteenBitIndices ? typeof(short) : typeof(int), sizeOfBufferInBytes)
        { Usage = usage; Pool = pool; SixteenBit = sixteenBitIndices; }
        public IndexBuffer(Type typeIndexType, int numberIndices, Device device, Usage usage, Pool pool)
            : base(device, typeIndexType, numberIndices * Marshal.SizeOf(typeIndexType)) { Usage = usage; Pool = pool; SixteenBit = Marshal.SizeOf(typeIndexType) == 2; }
        public Usage Usage { get; }
        public Pool Pool { get; }
        public bool SixteenBit { get; }
        public override ResourceType Type => ResourceType.IndexBuffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VertexElement
    {
        public static readonly VertexElement VertexDeclarationEnd = new VertexElement(255, 0, DeclarationType.Unused, DeclarationMethod.Default, DeclarationUsage.Position, 0);
        public VertexElement(short stream, short offset, DeclarationType declType, DeclarationMethod declMethod, DeclarationUsage declUsage, byte usageIndex)
        { Stream = stream; Offset = offset; DeclarationType = declType; DeclarationMethod = declMethod; DeclarationUsage = declUsage; UsageIndex = usageIndex; }
        public short Stream { get; set; }
        public short Offset { get; set; }
        public DeclarationType DeclarationType { get; set; }
        public DeclarationMethod DeclarationMethod { get; set; }
        public DeclarationUsage DeclarationUsage { get; set; }
        public byte UsageIndex { get; set; }
    }

    public class VertexDeclaration : IDisposable
    {
        readonly VertexElement[] elements;
        public VertexDeclaration(Device device, VertexElement[] elements) { Device = device; this.elements = (VertexElement[])elements.Clone(); }
        public Device Device { get; }
        public VertexElement[] Declaration => (VertexElement[])elements.Clone();
        public void Dispose() { }
    }

    public class VertexShader : IDisposable
    {
        public VertexShader(Device device, GraphicsStream functionStream) { Device = device; Function = Copy(functionStream); }
        public VertexShader(Device device, int[] function) { Device = device; }
        internal static byte[] Copy(GraphicsStream s) { if (s == null) return new byte[0]; var b = new byte[s.Length]; s.Position = 0; s.Read(b, 0, b.Length); s.Position = 0; return b; }
        public Device Device { get; }
        public byte[] Function { get; }
        public void Dispose() { }
    }

    public class PixelShader : IDisposable
    {
        public PixelShader(Device device, GraphicsStream functionStream) { Device = device; Function = VertexShader.Copy(functionStream); }
        public PixelShader(Device device, int[] function) { Device = device; }
        public Device Device { get; }
        public byte[] Function { get; }
        public void Dispose() { }
    }

    public class Macro { public string Name; public string Definition; }
    public class Include { }

    /// <summary>Shader "compilation": the stand-in keeps the source text as the shader's bytes and makes its constant table.</summary>
    public static class ShaderLoader
    {
        static GraphicsStream Bytes(string s) => new GraphicsStream(System.Text.Encoding.UTF8.GetBytes(s ?? ""));
        public static GraphicsStream CompileShader(string sourceData, string functionName, Macro[] defines, Include includeFile, string profile, ShaderFlags flags, out string compilationErrors, out ConstantTable constantTable)
        { compilationErrors = string.Empty; constantTable = new ConstantTable(); return Bytes(sourceData); }
        public static GraphicsStream CompileShader(string sourceData, string functionName, Macro[] defines, Include includeFile, string profile, ShaderFlags flags)
            => Bytes(sourceData);
        public static GraphicsStream FromString(string sourceData, Macro[] defines, ShaderFlags flags, out string compilationErrors) { compilationErrors = string.Empty; return Bytes(sourceData); }
        public static GraphicsStream FromString(string sourceData, Macro[] defines, ShaderFlags flags) => Bytes(sourceData);
        public static GraphicsStream FromFile(string file, Macro[] defines, ShaderFlags flags) => Bytes(File.ReadAllText(file));
    }

    public class EffectHandle
    {
        internal EffectHandle(string name) { Name = name; }
        public string Name { get; }
        public static implicit operator EffectHandle(string name) => new EffectHandle(name);
        public override string ToString() => Name;
    }

    /// <summary>A shader's constants by name; values set are kept.</summary>
    public class ConstantTable : IDisposable
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly Dictionary<string, int> registers = new Dictionary<string, int>();
        public EffectHandle GetConstant(EffectHandle constant, string name)
        {
            string full = constant == null ? name : constant.Name + "." + name;
            if (!registers.ContainsKey(full)) registers[full] = registers.Count;
            return new EffectHandle(full);
        }
        public EffectHandle GetConstant(EffectHandle constant, int index) => GetConstant(constant, "[" + index + "]");
        public void SetValue(Device device, EffectHandle effectHandle, object value) { if (effectHandle != null) values[effectHandle.Name] = value; }
        public void SetValue(Device device, EffectHandle effectHandle, Matrix value) => SetValue(device, effectHandle, (object)value);
        public void SetValue(Device device, EffectHandle effectHandle, Vector4 value) => SetValue(device, effectHandle, (object)value);
        public void SetValue(Device device, EffectHandle effectHandle, float value) => SetValue(device, effectHandle, (object)value);
        public void SetValue(Device device, EffectHandle effectHandle, bool value) => SetValue(device, effectHandle, (object)value);
        public void SetValue(Device device, EffectHandle effectHandle, int value) => SetValue(device, effectHandle, (object)value);
        public void SetValue(Device device, EffectHandle effectHandle, float[] value) => SetValue(device, effectHandle, (object)value.Clone());
        public void SetValue(Device device, EffectHandle effectHandle, Vector4[] value) => SetValue(device, effectHandle, (object)value.Clone());
        public void SetValue(Device device, EffectHandle effectHandle, Matrix[] value) => SetValue(device, effectHandle, (object)value.Clone());
        public object GetValue(EffectHandle effectHandle) => effectHandle != null && values.TryGetValue(effectHandle.Name, out var v) ? v : null;
        public void Dispose() { }
    }
}
