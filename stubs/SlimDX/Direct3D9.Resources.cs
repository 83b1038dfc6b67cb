// Stand-in for SlimDX.Direct3D9's resources: surfaces, textures, vertex and index buffers hold their bytes in
// memory (Lock hands them out, Unlock keeps what was written); images load and save through System.Drawing;
// shaders and declarations keep what they were made from.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX.Direct3D9
{
    public abstract class Resource : ComObject
    {
        protected Resource(Device device) { Device = device; }
        public Device Device { get; }
        public int Priority { get; set; }
        public virtual ResourceType ResourceType => ResourceType.Surface;
        public void PreLoad() { }
    }

    public class Surface : Resource
    {
        internal byte[] Bytes;
        internal int Pitch;
        DataStream locked;

        internal Surface(Device device, int width, int height, Format format, Usage usage, Pool pool) : base(device)
        {
            Description = new SurfaceDescription { Width = width, Height = height, Format = format, Usage = usage, Pool = pool, Type = ResourceType.Surface };
            Pitch = Formats.Pitch(format, width);
            Bytes = new byte[Pitch * Formats.Rows(format, height)];
        }

        public SurfaceDescription Description { get; }
        public override ResourceType ResourceType => ResourceType.Surface;

        public static Surface CreateRenderTarget(Device device, int width, int height, Format format, MultisampleType multisampleType, int multisampleQuality, bool lockable)
            => new Surface(device, width, height, format, Usage.RenderTarget, Pool.Default);
        public static Surface CreateOffscreenPlain(Device device, int width, int height, Format format, Pool pool)
            => new Surface(device, width, height, format, Usage.None, pool);
        public static Surface CreateDepthStencil(Device device, int width, int height, Format format, MultisampleType multisampleType, int multisampleQuality, bool discard)
            => new Surface(device, width, height, format, Usage.DepthStencil, Pool.Default);

        public DataRectangle LockRectangle(LockFlags flags)
        {
            locked = new DataStream(Bytes, 0, Bytes.Length, true, (flags & LockFlags.ReadOnly) == 0);
            return new DataRectangle(Pitch, locked);
        }
        public DataRectangle LockRectangle(Rectangle rect, LockFlags flags)
        {
            int bpp = Formats.BytesPerPixel(Description.Format), start = rect.Y * Pitch + rect.X * bpp;
            locked = new DataStream(Bytes, start, Bytes.Length - start, true, (flags & LockFlags.ReadOnly) == 0);
            return new DataRectangle(Pitch, locked);
        }
        public Result UnlockRectangle() { locked?.Dispose(); locked = null; return Result.Ok; }

        /// <summary>A GDI device context drawn into a bitmap; ReleaseDC copies the drawing into the surface's bytes.</summary>
        public IntPtr GetDC()
        {
            dcBitmap = ToBitmap();
            dcGraphics = Graphics.FromImage(dcBitmap);
            return dcGraphics.GetHdc();
        }
        public Result ReleaseDC(IntPtr hdc)
        {
            if (dcGraphics == null) return Result.Ok;
            dcGraphics.ReleaseHdc(hdc); dcGraphics.Dispose(); dcGraphics = null;
            FromBitmap(dcBitmap, new Rectangle(0, 0, Description.Width, Description.Height));
            dcBitmap.Dispose(); dcBitmap = null;
            return Result.Ok;
        }
        Bitmap dcBitmap; Graphics dcGraphics;

        internal void Fill(int argb) => Fill(argb, new Rectangle(0, 0, Description.Width, Description.Height));
        internal void Fill(int argb, Rectangle r)
        {
            int bpp = Formats.BytesPerPixel(Description.Format);
            if (bpp != 4) return;
            byte[] px = BitConverter.GetBytes(argb);
            r.Intersect(new Rectangle(0, 0, Description.Width, Description.Height));
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    Buffer.BlockCopy(px, 0, Bytes, y * Pitch + x * 4, 4);
        }

        /// <summary>Copies a rectangle of another surface, nearest pixel when the sizes differ.</summary>
        internal void CopyFrom(Surface src, Rectangle? srcRect, Rectangle? dstRect)
        {
            Rectangle s = srcRect ?? new Rectangle(0, 0, src.Description.Width, src.Description.Height);
            Rectangle d = dstRect ?? new Rectangle(0, 0, Description.Width, Description.Height);
            int bpp = Formats.BytesPerPixel(Description.Format);
            if (bpp != Formats.BytesPerPixel(src.Description.Format) || d.Width <= 0 || d.Height <= 0) return;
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
            if (Formats.BytesPerPixel(Description.Format) != 4) return bmp;
            bool opaque = Description.Format == Format.X8R8G8B8;
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                Buffer.BlockCopy(Bytes, y * Pitch, row, 0, w * 4);
                if (opaque) for (int x = 3; x < row.Length; x += 4) row[x] = 255;
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, w * 4);
            }
            bmp.UnlockBits(data);
            return bmp;
        }
        internal void FromBitmap(Bitmap bmp, Rectangle dest)
        {
            if (Formats.BytesPerPixel(Description.Format) != 4) return;
            using (var scaled = new Bitmap(bmp, Math.Max(1, dest.Width), Math.Max(1, dest.Height)))
            {
                var data = scaled.LockBits(new Rectangle(0, 0, scaled.Width, scaled.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < scaled.Height; y++)
                {
                    int dy = dest.Y + y;
                    if (dy < 0 || dy >= Description.Height) continue;
                    int x0 = Math.Max(0, dest.X), x1 = Math.Min(Description.Width, dest.X + scaled.Width);
                    if (x1 <= x0) continue;
                    Marshal.Copy(data.Scan0 + y * data.Stride + (x0 - dest.X) * 4, Bytes, dy * Pitch + x0 * 4, (x1 - x0) * 4);
                }
                scaled.UnlockBits(data);
            }
        }
        static ImageFormat GdiFormat(ImageFileFormat f) =>
            f == ImageFileFormat.Jpg ? ImageFormat.Jpeg : f == ImageFileFormat.Png ? ImageFormat.Png : ImageFormat.Bmp;

        public static Result ToFile(Surface surface, string fileName, ImageFileFormat format)
        {
            using (var bmp = surface.ToBitmap()) bmp.Save(fileName, GdiFormat(format));
            return Result.Ok;
        }
        public static Result ToFile(Surface surface, string fileName, ImageFileFormat format, Rectangle rectangle)
        {
            using (var bmp = surface.ToBitmap()) using (var part = bmp.Clone(rectangle, bmp.PixelFormat)) part.Save(fileName, GdiFormat(format));
            return Result.Ok;
        }
        public static DataStream ToStream(Surface surface, ImageFileFormat format)
        {
            using (var bmp = surface.ToBitmap()) using (var ms = new MemoryStream())
            {
                bmp.Save(ms, GdiFormat(format));
                return new DataStream(ms.ToArray(), true, false);
            }
        }
        public static Result FromFile(Surface surface, string fileName, Filter filter, int colorKey)
        {
            using (var bmp = new Bitmap(fileName)) surface.FromBitmap(bmp, new Rectangle(0, 0, surface.Description.Width, surface.Description.Height));
            return Result.Ok;
        }
        public static Result FromStream(Surface surface, Stream stream, Filter filter, int colorKey)
        {
            using (var bmp = new Bitmap(stream)) surface.FromBitmap(bmp, new Rectangle(0, 0, surface.Description.Width, surface.Description.Height));
            return Result.Ok;
        }
        public static Result FromSurface(Surface destination, Surface source, Filter filter, int colorKey)
        {
            destination.CopyFrom(source, null, null);
            return Result.Ok;
        }
        public static Result FromSurface(Surface destination, Surface source, Filter filter, int colorKey, Rectangle sourceRectangle, Rectangle destinationRectangle)
        {
            destination.CopyFrom(source, sourceRectangle, destinationRectangle);
            return Result.Ok;
        }
    }

    public abstract class BaseTexture : Resource
    {
        protected BaseTexture(Device device) : base(device) { }
        public abstract int LevelCount { get; }
        public int LevelOfDetail { get; set; }
        public TextureFilter AutoMipGenerationFilter { get; set; } = TextureFilter.Linear;
        public void GenerateMipSublevels() { }
        public static Result ToFile(BaseTexture texture, string fileName, ImageFileFormat format)
        {
            if (texture is Texture t) return Surface.ToFile(t.GetSurfaceLevel(0), fileName, format);
            if (texture is CubeTexture c) return Surface.ToFile(c.GetCubeMapSurface(CubeMapFace.PositiveX, 0), fileName, format);
            return Result.Ok;
        }
        public static DataStream ToStream(BaseTexture texture, ImageFileFormat format)
            => texture is Texture t ? Surface.ToStream(t.GetSurfaceLevel(0), format) : new DataStream(0, true, false);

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
            for (int i = 0; i < n; i++)
                levels[i] = new Surface(device, Math.Max(1, width >> i), Math.Max(1, height >> i), format, usage, pool);
            Usage = usage; Pool = pool; Format = format;
        }

        public Usage Usage { get; }
        public Pool Pool { get; }
        public Format Format { get; }
        public override int LevelCount => levels.Length;
        public override ResourceType ResourceType => ResourceType.Texture;

        public Surface GetSurfaceLevel(int level) => levels[level];
        public SurfaceDescription GetLevelDescription(int level) => levels[level].Description;
        public DataRectangle LockRectangle(int level, LockFlags flags) => levels[level].LockRectangle(flags);
        public DataRectangle LockRectangle(int level, Rectangle rect, LockFlags flags) => levels[level].LockRectangle(rect, flags);
        public Result UnlockRectangle(int level) => levels[level].UnlockRectangle();
        public Result AddDirtyRectangle() => Result.Ok;
        public Result AddDirtyRectangle(Rectangle rect) => Result.Ok;

        /// <summary>Loads an image System.Drawing can read into an A8R8G8B8 texture (of the image's size unless given).</summary>
        public static Texture FromFile(Device device, string fileName) => FromFile(device, fileName, 0, 0, 1, Usage.None, Format.A8R8G8B8, Pool.Managed, Filter.Default, Filter.Default, 0);
        public static Texture FromFile(Device device, string fileName, Usage usage, Pool pool) => FromFile(device, fileName, 0, 0, 1, usage, Format.A8R8G8B8, pool, Filter.Default, Filter.Default, 0);
        public static Texture FromFile(Device device, string fileName, int width, int height, int numLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
        {
            using (var bmp = new Bitmap(fileName)) return FromBitmap(device, bmp, width, height, numLevels, usage, format, pool);
        }
        public static Texture FromFile(Device device, string fileName, int width, int height, int numLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey, out ImageInformation imageInformation)
        {
            using (var bmp = new Bitmap(fileName))
            {
                imageInformation = new ImageInformation { Width = bmp.Width, Height = bmp.Height, Depth = 1, MipLevels = 1, Format = Format.A8R8G8B8, ResourceType = ResourceType.Texture, ImageFileFormat = Formats.FileFormat(fileName) };
                return FromBitmap(device, bmp, width, height, numLevels, usage, format, pool);
            }
        }
        public static Texture FromStream(Device device, Stream stream) => FromStream(device, stream, 0, 0, 1, Usage.None, Format.A8R8G8B8, Pool.Managed, Filter.Default, Filter.Default, 0);
        public static Texture FromStream(Device device, Stream stream, Usage usage, Pool pool) => FromStream(device, stream, 0, 0, 1, usage, Format.A8R8G8B8, pool, Filter.Default, Filter.Default, 0);
        public static Texture FromStream(Device device, Stream stream, int width, int height, int numLevels, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
        {
            using (var bmp = new Bitmap(stream)) return FromBitmap(device, bmp, width, height, numLevels, usage, format, pool);
        }
        public static Texture FromMemory(Device device, byte[] memory) => FromStream(device, new MemoryStream(memory));
        public static Texture FromMemory(Device device, byte[] memory, Usage usage, Pool pool) => FromStream(device, new MemoryStream(memory), usage, pool);
        static Texture FromBitmap(Device device, Bitmap bmp, int width, int height, int numLevels, Usage usage, Format format, Pool pool)
        {
            if (width <= 0) width = bmp.Width;
            if (height <= 0) height = bmp.Height;
            if (format == Format.Unknown || Formats.BytesPerPixel(format) != 4) format = Format.A8R8G8B8;
            var t = new Texture(device, width, height, numLevels, usage, format, pool);
            for (int i = 0; i < t.LevelCount; i++)
            {
                var s = t.levels[i];
                s.FromBitmap(bmp, new Rectangle(0, 0, s.Description.Width, s.Description.Height));
            }
            return t;
        }
        /// <summary>Wraps a texture that native code made; the stand-in's wrapper has one 1x1 level and keeps the pointer.</summary>
        public static Texture FromPointer(IntPtr pointer) => new Texture(null, 1, 1, 1, Usage.None, Format.A8R8G8B8, Pool.Default) { ComPointer = pointer };
        public static Result ComputeNormalMap(Texture texture, Texture sourceTexture, int flags, int channel, float amplitude) => Result.Ok;
    }

    public class CubeTexture : BaseTexture
    {
        readonly Surface[,] faces;
        public CubeTexture(Device device, int edgeLength, int levelCount, Usage usage, Format format, Pool pool) : base(device)
        {
            int n = Levels(levelCount, edgeLength, edgeLength);
            faces = new Surface[6, n];
            for (int f = 0; f < 6; f++)
                for (int i = 0; i < n; i++)
                    faces[f, i] = new Surface(device, Math.Max(1, edgeLength >> i), Math.Max(1, edgeLength >> i), format, usage, pool);
        }
        public override int LevelCount => faces.GetLength(1);
        public override ResourceType ResourceType => ResourceType.CubeTexture;
        public Surface GetCubeMapSurface(CubeMapFace face, int level) => faces[(int)face, level];
        public SurfaceDescription GetLevelDescription(int level) => faces[0, level].Description;
        public DataRectangle LockRectangle(CubeMapFace face, int level, LockFlags flags) => faces[(int)face, level].LockRectangle(flags);
        public Result UnlockRectangle(CubeMapFace face, int level) => faces[(int)face, level].UnlockRectangle();
        /// <summary>Wraps a cube texture that native code made; the stand-in's wrapper has 1x1 faces and keeps the pointer.</summary>
        public static CubeTexture FromPointer(IntPtr pointer) => new CubeTexture(null, 1, 1, Usage.None, Format.A8R8G8B8, Pool.Default) { ComPointer = pointer };
        public static CubeTexture FromFile(Device device, string fileName)
        {
            using (var bmp = new Bitmap(fileName))
            {
                var t = new CubeTexture(device, bmp.Width, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);
                for (int f = 0; f < 6; f++) t.faces[f, 0].FromBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Width));
                return t;
            }
        }
    }

    public struct VertexBufferDescription
    {
        public Format Format { get; set; }
        public ResourceType Type { get; set; }
        public Usage Usage { get; set; }
        public Pool Pool { get; set; }
        public int SizeInBytes { get; set; }
        public VertexFormat FVF { get; set; }
    }

    public struct IndexBufferDescription
    {
        public Format Format { get; set; }
        public ResourceType Type { get; set; }
        public Usage Usage { get; set; }
        public Pool Pool { get; set; }
        public int SizeInBytes { get; set; }
    }

    /// <summary>Common part of vertex and index buffers: the bytes and Lock/Unlock.</summary>
    public abstract class BufferResource : Resource
    {
        internal byte[] Bytes;
        DataStream locked;
        protected BufferResource(Device device, int sizeInBytes) : base(device) { Bytes = new byte[Math.Max(0, sizeInBytes)]; }
        public DataStream Lock(int offset, int size, LockFlags flags)
        {
            if (size == 0) size = Bytes.Length - offset;
            locked = new DataStream(Bytes, offset, size, true, (flags & LockFlags.ReadOnly) == 0);
            return locked;
        }
        public Result Unlock() { locked?.Dispose(); locked = null; return Result.Ok; }
    }

    public class VertexBuffer : BufferResource
    {
        public VertexBuffer(Device device, int sizeInBytes, Usage usage, VertexFormat format, Pool pool) : base(device, sizeInBytes)
        {
            Description = new VertexBufferDescription { SizeInBytes = sizeInBytes, Usage = usage, FVF = format, Pool = pool, Format = Format.VertexData, Type = ResourceType.VertexBuffer };
        }
        public VertexBufferDescription Description { get; }
        public override ResourceType ResourceType => ResourceType.VertexBuffer;
    }

    public class IndexBuffer : BufferResource
    {
        public IndexBuffer(Device device, int sizeInBytes, Usage usage, Pool pool, bool sixteenBit) : base(device, sizeInBytes)
        {
            Description = new IndexBufferDescription { SizeInBytes = sizeInBytes, Usage = usage, Pool = pool, Format = sixteenBit ? Format.Index16 : Format.Index32, Type = ResourceType.IndexBuffer };
        }
        public IndexBufferDescription Description { get; }
        public override ResourceType ResourceType => ResourceType.IndexBuffer;
    }

    public class VertexDeclaration : ComObject
    {
        readonly VertexElement[] elements;
        public VertexDeclaration(Device device, VertexElement[] elements) { Device = device; this.elements = (VertexElement[])elements.Clone(); }
        public Device Device { get; }
        public VertexElement[] Elements => (VertexElement[])elements.Clone();
    }

    /// <summary>Compiled shader code: the stand-in keeps the bytes (or the source text) it was given.</summary>
    public class ShaderBytecode : ComObject
    {
        readonly byte[] code;
        public ShaderBytecode(byte[] code) { this.code = code ?? new byte[0]; }
        public ShaderBytecode(DataStream data) { code = new byte[data.Length]; data.Position = 0; data.Read(code, 0, code.Length); }
        public DataStream Data => new DataStream(code, true, false);
        public byte[] GetBytes() => (byte[])code.Clone();
        public ConstantTable ConstantTable => new ConstantTable(this);
        public int Version => 0x300;

        public static ShaderBytecode Compile(string shaderSource, string functionName, string profile, ShaderFlags flags) => new ShaderBytecode(System.Text.Encoding.UTF8.GetBytes(shaderSource ?? ""));
        public static ShaderBytecode Compile(string shaderSource, Macro[] defines, Include includeFile, string functionName, string profile, ShaderFlags flags)
            => Compile(shaderSource, functionName, profile, flags);
        public static ShaderBytecode Compile(string shaderSource, Macro[] defines, Include includeFile, string functionName, string profile, ShaderFlags flags, out string compilationErrors)
        { compilationErrors = string.Empty; return Compile(shaderSource, functionName, profile, flags); }
        public static ShaderBytecode CompileFromFile(string fileName, string functionName, string profile, ShaderFlags flags) => Compile(File.ReadAllText(fileName), functionName, profile, flags);
        public static ShaderBytecode CompileFromFile(string fileName, Macro[] defines, Include includeFile, string functionName, string profile, ShaderFlags flags)
            => CompileFromFile(fileName, functionName, profile, flags);
        public static ShaderBytecode CompileFromFile(string fileName, Macro[] defines, Include includeFile, string functionName, string profile, ShaderFlags flags, out string compilationErrors)
        { compilationErrors = string.Empty; return CompileFromFile(fileName, functionName, profile, flags); }
        public static ShaderBytecode Assemble(string source, Macro[] defines, Include includeFile, ShaderFlags flags) => Compile(source, null, null, flags);
    }

    public struct Macro
    {
        public Macro(string name, string definition) { Name = name; Definition = definition; }
        public string Name { get; set; }
        public string Definition { get; set; }
    }

    public enum IncludeType { Local, System }
    public interface Include
    {
        void Open(IncludeType type, string fileName, Stream parentStream, out Stream stream);
        void Close(Stream stream);
    }

    public class VertexShader : ComObject
    {
        public VertexShader(Device device, ShaderBytecode function) { Device = device; Function = function; }
        public Device Device { get; }
        public ShaderBytecode Function { get; }
    }

    public class PixelShader : ComObject
    {
        public PixelShader(Device device, ShaderBytecode function) { Device = device; Function = function; }
        public Device Device { get; }
        public ShaderBytecode Function { get; }
    }

    public class EffectHandle
    {
        public EffectHandle(string name) { Name = name; }
        public string Name { get; }
        public static implicit operator EffectHandle(string name) => new EffectHandle(name);
        public override string ToString() => Name;
    }

    public struct ConstantDescription
    {
        public string Name { get; set; }
        public RegisterSet RegisterSet { get; set; }
        public int RegisterIndex { get; set; }
        public int RegisterCount { get; set; }
        public ParameterClass Class { get; set; }
        public ParameterType Type { get; set; }
        public int Rows { get; set; }
        public int Columns { get; set; }
        public int Elements { get; set; }
        public int StructMembers { get; set; }
        public int Bytes { get; set; }
    }

    /// <summary>A shader's constants by name; the stand-in gives each name it is asked for its own register.</summary>
    public class ConstantTable : ComObject
    {
        readonly Dictionary<string, ConstantDescription> constants = new Dictionary<string, ConstantDescription>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public ConstantTable(ShaderBytecode function) { Function = function; }
        public ConstantTable(Device device, ShaderBytecode function) : this(function) { }
        public ShaderBytecode Function { get; }
        public EffectHandle GetConstant(EffectHandle handle, int index) => GetConstantByName(handle, "[" + index + "]");
        public EffectHandle GetConstant(EffectHandle handle, string name) => GetConstantByName(handle, name);
        public EffectHandle GetConstantByName(EffectHandle handle, string name)
        {
            string full = handle == null ? name : handle.Name + "." + name;
            if (!constants.ContainsKey(full))
                constants[full] = new ConstantDescription { Name = name, RegisterSet = RegisterSet.Float4, RegisterIndex = constants.Count, RegisterCount = 1, Class = ParameterClass.Vector, Type = ParameterType.Float, Rows = 1, Columns = 4, Elements = 1, Bytes = 16 };
            return new EffectHandle(full);
        }
        public EffectHandle GetConstantElement(EffectHandle handle, int index) => GetConstant(handle, index);
        public ConstantDescription GetConstantDescription(EffectHandle handle) => constants.TryGetValue(handle.Name, out var d) ? d : new ConstantDescription { Name = handle.Name };
        public int GetSamplerIndex(EffectHandle handle) => GetConstantDescription(handle).RegisterIndex;
        public Result SetDefaults(Device device) => Result.Ok;
        public Result SetValue<T>(Device device, EffectHandle parameter, T value) where T : struct { values[parameter.Name] = value; return Result.Ok; }
        public Result SetValue<T>(Device device, EffectHandle parameter, T[] value) where T : struct { values[parameter.Name] = value.Clone(); return Result.Ok; }
        public Result SetValue(Device device, EffectHandle parameter, Matrix value) { values[parameter.Name] = value; return Result.Ok; }
        public Result SetValue(Device device, EffectHandle parameter, Vector4 value) { values[parameter.Name] = value; return Result.Ok; }
        public Result SetValue(Device device, EffectHandle parameter, float value) { values[parameter.Name] = value; return Result.Ok; }
        public Result SetValue(Device device, EffectHandle parameter, bool value) { values[parameter.Name] = value; return Result.Ok; }
        public Result SetValue(Device device, EffectHandle parameter, int value) { values[parameter.Name] = value; return Result.Ok; }
        public Result SetValue(Device device, EffectHandle parameter, float[] value) { values[parameter.Name] = value.Clone(); return Result.Ok; }
        public object GetValue(EffectHandle parameter) => values.TryGetValue(parameter.Name, out var v) ? v : null;
    }
}
