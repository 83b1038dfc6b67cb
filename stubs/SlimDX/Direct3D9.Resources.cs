// Stand-in for SlimDX.Direct3D9's resources: surfaces, textures, vertex and index buffers hold their bytes in
// memory (Lock hands them out, Unlock keeps what was written); images load and save through System.Drawing;
// shaders and declarations keep what they were made from.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SlimDX.Direct3D9
{
    public abstract class Resource : ComObject
    {
        protected Resource(Device device) { Device = device; }
        public Device Device { get; }
        public int Priority { get; set; }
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

        /// <summary>
        /// The multisample type, multisample quality and lockable flag are ignored here, so the
        /// target is a plain in-memory surface. Direct3D creates the target with the requested
        /// multisampling.
        /// </summary>
        public static Surface CreateRenderTarget(Device device, int width, int height, Format format, MultisampleType multisampleType, int multisampleQuality, bool lockable)
            => new Surface(device, width, height, format, Usage.RenderTarget, Pool.Default);
        public static Surface CreateOffscreenPlain(Device device, int width, int height, Format format, Pool pool)
            => new Surface(device, width, height, format, Usage.None, pool);
        /// <summary>
        /// Multisampling and the discard flag are ignored here. Direct3D applies both to the
        /// depth-stencil surface it creates.
        /// </summary>
        public static Surface CreateDepthStencil(Device device, int width, int height, Format format, MultisampleType multisampleType, int multisampleQuality, bool discard)
            => new Surface(device, width, height, format, Usage.DepthStencil, Pool.Default);

        /// <summary>
        /// Lock flags other than ReadOnly change nothing here, and any surface can be locked,
        /// render targets included. Direct3D refuses to lock a render target that was not created
        /// lockable.
        /// </summary>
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
        /// <summary>
        /// Unlocking returns Ok here even when nothing is locked. Direct3D reports an invalid call
        /// for a surface that is not locked.
        /// </summary>
        public Result UnlockRectangle() { locked?.Dispose(); locked = null; return Result.Ok; }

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
            for (int i = 0; i < n; i++)
                levels[i] = new Surface(device, Math.Max(1, width >> i), Math.Max(1, height >> i), format, usage, pool);
            Usage = usage; Pool = pool; Format = format;
        }

        public Usage Usage { get; }
        public Pool Pool { get; }
        public Format Format { get; }

        public Surface GetSurfaceLevel(int level) => levels[level];
        public DataRectangle LockRectangle(int level, LockFlags flags) => levels[level].LockRectangle(flags);
        public DataRectangle LockRectangle(int level, Rectangle rect, LockFlags flags) => levels[level].LockRectangle(rect, flags);
        public Result UnlockRectangle(int level) => levels[level].UnlockRectangle();

        /// <summary>Wraps a texture that native code made; the stand-in's wrapper has one 1x1 level and keeps the pointer.</summary>
        public static Texture FromPointer(IntPtr pointer) => new Texture(null, 1, 1, 1, Usage.None, Format.A8R8G8B8, Pool.Default) { ComPointer = pointer };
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
        public DataRectangle LockRectangle(CubeMapFace face, int level, LockFlags flags) => faces[(int)face, level].LockRectangle(flags);
        public Result UnlockRectangle(CubeMapFace face, int level) => faces[(int)face, level].UnlockRectangle();
        /// <summary>Wraps a cube texture that native code made; the stand-in's wrapper has 1x1 faces and keeps the pointer.</summary>
        public static CubeTexture FromPointer(IntPtr pointer) => new CubeTexture(null, 1, 1, Usage.None, Format.A8R8G8B8, Pool.Default) { ComPointer = pointer };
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
    }

    public class IndexBuffer : BufferResource
    {
        public IndexBuffer(Device device, int sizeInBytes, Usage usage, Pool pool, bool sixteenBit) : base(device, sizeInBytes)
        {
            Description = new IndexBufferDescription { SizeInBytes = sizeInBytes, Usage = usage, Pool = pool, Format = sixteenBit ? Format.Index16 : Format.Index32, Type = ResourceType.IndexBuffer };
        }
        public IndexBufferDescription Description { get; }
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
        public DataStream Data => new DataStream(code, true, false);
        public byte[] GetBytes() => (byte[])code.Clone();
        public ConstantTable ConstantTable => new ConstantTable(this);
        /// <summary>
        /// The version is fixed here, whatever the code holds. SlimDX reads it from the bytecode
        /// itself.
        /// </summary>
        public int Version => 0x300;

        /// <summary>
        /// Nothing is compiled here. The entry point, profile and flags are ignored, and the
        /// source's UTF-8 bytes become the code, so faulty HLSL never fails. SlimDX throws when
        /// compilation fails.
        /// </summary>
        public static ShaderBytecode Compile(string shaderSource, string functionName, string profile, ShaderFlags flags) => new ShaderBytecode(System.Text.Encoding.UTF8.GetBytes(shaderSource ?? ""));
        /// <summary>
        /// Macros and the include handler are never used here, and the error text is always empty.
        /// </summary>
        public static ShaderBytecode Compile(string shaderSource, Macro[] defines, Include includeFile, string functionName, string profile, ShaderFlags flags, out string compilationErrors)
        { compilationErrors = string.Empty; return Compile(shaderSource, functionName, profile, flags); }
    }

    public struct Macro
    {
        public string Name { get; set; }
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
        public string Name { get; }
        public override string ToString() => Name;
    }

    public struct ConstantDescription
    {
        public string Name { get; set; }
        public ParameterClass Class { get; set; }
        public ParameterType Type { get; set; }
    }

    /// <summary>A shader's constants by name; the stand-in gives each name it is asked for its own register.</summary>
    public class ConstantTable : ComObject
    {
        readonly Dictionary<string, ConstantDescription> constants = new Dictionary<string, ConstantDescription>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public ConstantTable(ShaderBytecode function) { Function = function; }
        public ShaderBytecode Function { get; }
        /// <summary>
        /// Values are only stored in this table by parameter name, and the device argument is
        /// ignored. SlimDX writes them to the device's shader constant registers.
        /// </summary>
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
