// Stand-in for managed DirectX's Mesh, Line and CustomVertex: a mesh holds its vertex, index and attribute data in
// memory; cloning into another declaration and computing tangents are done for real; DrawSubset and Line draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    public class Mesh : IDisposable
    {
        readonly VertexElement[] declaration;
        readonly int stride;
        int[] attributes;

        public Mesh(int numFaces, int numVertices, MeshFlags options, VertexElement[] declaration, Device device)
        {
            Device = device; Options = options; NumberFaces = numFaces; NumberVertices = numVertices;
            this.declaration = declaration.TakeWhile(e => e.Stream != 255).ToArray();
            VertexFormat = FormatOf(this.declaration);
            stride = this.declaration.Length == 0 ? 0 : this.declaration.Max(e => e.Offset + Size(e.DeclarationType));
            bool use32 = (options & MeshFlags.Use32Bit) != 0;
            VertexBuffer = new VertexBuffer(device, numVertices * stride, Usage.None, VertexFormat, Pool.SystemMemory);
            IndexBuffer = new IndexBuffer(use32 ? typeof(int) : typeof(short), numFaces * 3, device, Usage.None, Pool.SystemMemory);
            attributes = new int[numFaces];
        }
        public Mesh(int numFaces, int numVertices, MeshFlags options, VertexFormats vertexFormat, Device device)
            : this(numFaces, numVertices, options, DeclarationOf(vertexFormat), device) { }

        public Device Device { get; }
        public MeshFlags Options { get; }
        public int NumberFaces { get; }
        public int NumberVertices { get; }
        public VertexFormats VertexFormat { get; }
        public VertexElement[] Declaration => declaration.Concat(new[] { VertexElement.VertexDeclarationEnd }).ToArray();
        public VertexBuffer VertexBuffer { get; }
        public IndexBuffer IndexBuffer { get; }
        public bool Disposed { get; private set; }

        public int[] LockAttributeBufferArray(LockFlags flags) => (int[])attributes.Clone();
        public void UnlockAttributeBuffer(int[] dataAttribute) { if (dataAttribute != null) Array.Copy(dataAttribute, attributes, Math.Min(dataAttribute.Length, attributes.Length)); }
        public void UnlockAttributeBuffer() { }
        public void DrawSubset(int attributeID) { }

        int Index(int i) => IndexBuffer.SixteenBit ? (ushort)BitConverter.ToInt16(IndexBuffer.Bytes, i * 2) : BitConverter.ToInt32(IndexBuffer.Bytes, i * 4);

        /// <summary>A copy with another vertex declaration: elements both have are copied, the others are zero.</summary>
        public Mesh Clone(MeshFlags options, VertexElement[] declaration, Device device)
        {
            var m = new Mesh(NumberFaces, NumberVertices, options | (Options & MeshFlags.Use32Bit), declaration, device);
            for (int v = 0; v < NumberVertices; v++)
                foreach (var d in m.declaration)
                {
                    var s = this.declaration.FirstOrDefault(e => e.DeclarationUsage == d.DeclarationUsage && e.UsageIndex == d.UsageIndex && e.DeclarationType != DeclarationType.Unused);
                    int size = Math.Min(Size(s.DeclarationType), Size(d.DeclarationType));
                    if (size == 0 || (s.DeclarationUsage != d.DeclarationUsage)) continue;
                    Buffer.BlockCopy(VertexBuffer.Bytes, v * stride + s.Offset, m.VertexBuffer.Bytes, v * m.stride + d.Offset, size);
                }
            int isz = IndexBuffer.SixteenBit ? 2 : 4;
            if (m.IndexBuffer.SixteenBit == IndexBuffer.SixteenBit) Buffer.BlockCopy(IndexBuffer.Bytes, 0, m.IndexBuffer.Bytes, 0, NumberFaces * 3 * isz);
            else for (int i = 0; i < NumberFaces * 3; i++) m.IndexBuffer.SetData(m.IndexBuffer.SixteenBit ? (object)(short)Index(i) : Index(i), i * (m.IndexBuffer.SixteenBit ? 2 : 4), LockFlags.None);
            Array.Copy(attributes, m.attributes, NumberFaces);
            return m;
        }
        public Mesh Clone(MeshFlags options, VertexFormats vertexFormat, Device device) => Clone(options, DeclarationOf(vertexFormat), device);

        /// <summary>Per-vertex tangents (and binormals when binormIndex ≥ 0) from positions and the texture coordinates of texStage.</summary>
        public void ComputeTangent(int texStage, int tangentIndex, int binormIndex, int wrap)
        {
            VertexElement? E(DeclarationUsage u, int idx) { foreach (var e in declaration) if (e.DeclarationUsage == u && e.UsageIndex == idx) return e; return null; }
            var pos = E(DeclarationUsage.Position, 0); var uv = E(DeclarationUsage.TextureCoordinate, texStage);
            var tan = tangentIndex >= 0 ? E(DeclarationUsage.Tangent, tangentIndex) : null;
            var bin = binormIndex >= 0 ? E(DeclarationUsage.BiNormal, binormIndex) : null;
            if (pos == null || uv == null || (tan == null && bin == null)) return;
            byte[] vb = VertexBuffer.Bytes;
            float F(int v, VertexElement e, int k) => BitConverter.ToSingle(vb, v * stride + e.Offset + k * 4);
            Vector3 P(int v) => new Vector3(F(v, pos.Value, 0), F(v, pos.Value, 1), F(v, pos.Value, 2));
            var ts = new Vector3[NumberVertices]; var bs = new Vector3[NumberVertices];
            for (int f = 0; f < NumberFaces; f++)
            {
                int a = Index(f * 3), b = Index(f * 3 + 1), c = Index(f * 3 + 2);
                Vector3 e1 = P(b) - P(a), e2 = P(c) - P(a);
                float du1 = F(b, uv.Value, 0) - F(a, uv.Value, 0), dv1 = F(b, uv.Value, 1) - F(a, uv.Value, 1);
                float du2 = F(c, uv.Value, 0) - F(a, uv.Value, 0), dv2 = F(c, uv.Value, 1) - F(a, uv.Value, 1);
                float det = du1 * dv2 - du2 * dv1;
                if (Math.Abs(det) < 1e-12f) continue;
                float r = 1f / det;
                Vector3 t = (e1 * dv2 - e2 * dv1) * r, bt = (e2 * du1 - e1 * du2) * r;
                foreach (int v in new[] { a, b, c }) { ts[v] += t; bs[v] += bt; }
            }
            void Put(int v, VertexElement e, Vector3 x)
            {
                x.Normalize();
                int o = v * stride + e.Offset;
                Buffer.BlockCopy(BitConverter.GetBytes(x.X), 0, vb, o, 4); Buffer.BlockCopy(BitConverter.GetBytes(x.Y), 0, vb, o + 4, 4); Buffer.BlockCopy(BitConverter.GetBytes(x.Z), 0, vb, o + 8, 4);
            }
            for (int v = 0; v < NumberVertices; v++)
            {
                if (tan != null) Put(v, tan.Value, ts[v]);
                if (bin != null) Put(v, bin.Value, bs[v]);
            }
        }

        static int Size(DeclarationType t)
        {
            switch (t)
            {
                case DeclarationType.Float1: case DeclarationType.Color: case DeclarationType.Ubyte4: case DeclarationType.Short2: case DeclarationType.UByte4N:
                case DeclarationType.Short2N: case DeclarationType.UShort2N: case DeclarationType.UDec3: case DeclarationType.Dec3N: case DeclarationType.HalfTwo: return 4;
                case DeclarationType.Float2: case DeclarationType.Short4: case DeclarationType.Short4N: case DeclarationType.UShort4N: case DeclarationType.HalfFour: return 8;
                case DeclarationType.Float3: return 12;
                case DeclarationType.Float4: return 16;
                default: return 0;
            }
        }
        static VertexElement[] DeclarationOf(VertexFormats f)
        {
            var list = new List<VertexElement>(); short o = 0;
            void Add(DeclarationType t, DeclarationUsage u, byte i) { list.Add(new VertexElement(0, o, t, DeclarationMethod.Default, u, i)); o += (short)Size(t); }
            if ((f & VertexFormats.PositionMask) == VertexFormats.Position) Add(DeclarationType.Float3, DeclarationUsage.Position, 0);
            else if ((f & VertexFormats.PositionMask) == VertexFormats.PositionRhw) Add(DeclarationType.Float4, DeclarationUsage.PositionTransformed, 0);
            if ((f & VertexFormats.Normal) != 0) Add(DeclarationType.Float3, DeclarationUsage.Normal, 0);
            if ((f & VertexFormats.PointSize) != 0) Add(DeclarationType.Float1, DeclarationUsage.PointSize, 0);
            if ((f & VertexFormats.Diffuse) != 0) Add(DeclarationType.Color, DeclarationUsage.Color, 0);
            if ((f & VertexFormats.Specular) != 0) Add(DeclarationType.Color, DeclarationUsage.Color, 1);
            int tex = ((int)f >> 8) & 0xf;
            for (int i = 0; i < tex; i++) Add(DeclarationType.Float2, DeclarationUsage.TextureCoordinate, (byte)i);
            return list.ToArray();
        }
        static VertexFormats FormatOf(VertexElement[] decl)
        {
            VertexFormats f = VertexFormats.None; int tex = 0;
            foreach (var e in decl)
                switch (e.DeclarationUsage)
                {
                    case DeclarationUsage.Position: f |= VertexFormats.Position; break;
                    case DeclarationUsage.PositionTransformed: f |= VertexFormats.PositionRhw; break;
                    case DeclarationUsage.Normal: f |= VertexFormats.Normal; break;
                    case DeclarationUsage.Color: f |= e.UsageIndex == 0 ? VertexFormats.Diffuse : VertexFormats.Specular; break;
                    case DeclarationUsage.TextureCoordinate: tex++; break;
                }
            return f | (VertexFormats)(tex << 8);
        }

        public void Dispose() { if (Disposed) return; VertexBuffer.Dispose(); IndexBuffer.Dispose(); Disposed = true; }
    }

    /// <summary>Screen-space line drawing: accepts its calls and keeps its settings; draws nothing.</summary>
    public class Line : IDisposable
    {
        public Line(Device device) { Device = device; }
        public Device Device { get; }
        public float Width { get; set; } = 1;
        public void Begin() { }
        public void Draw(Vector2[] vertexList, System.Drawing.Color color) { }
        public void Draw(Vector2[] vertexList, int color) { }
        public void End() { }
        public void Dispose() { }
    }

    /// <summary>The fixed vertex layouts.</summary>
    public static class CustomVertex
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct PositionOnly
        {
            public float X, Y, Z;
            public PositionOnly(float x, float y, float z) { X = x; Y = y; Z = z; }
            public PositionOnly(Vector3 pos) : this(pos.X, pos.Y, pos.Z) { }
            public Vector3 Position { get => new Vector3(X, Y, Z); set { X = value.X; Y = value.Y; Z = value.Z; } }
            public const VertexFormats Format = VertexFormats.Position;
            public static int StrideSize => 12;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionNormal
        {
            public float X, Y, Z, Nx, Ny, Nz;
            public PositionNormal(float x, float y, float z, float nx, float ny, float nz) { X = x; Y = y; Z = z; Nx = nx; Ny = ny; Nz = nz; }
            public PositionNormal(Vector3 pos, Vector3 nor) : this(pos.X, pos.Y, pos.Z, nor.X, nor.Y, nor.Z) { }
            public Vector3 Position { get => new Vector3(X, Y, Z); set { X = value.X; Y = value.Y; Z = value.Z; } }
            public Vector3 Normal { get => new Vector3(Nx, Ny, Nz); set { Nx = value.X; Ny = value.Y; Nz = value.Z; } }
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Normal;
            public static int StrideSize => 24;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionTextured
        {
            public float X, Y, Z, Tu, Tv;
            public PositionTextured(float x, float y, float z, float u, float v) { X = x; Y = y; Z = z; Tu = u; Tv = v; }
            public PositionTextured(Vector3 pos, float u, float v) : this(pos.X, pos.Y, pos.Z, u, v) { }
            public Vector3 Position { get => new Vector3(X, Y, Z); set { X = value.X; Y = value.Y; Z = value.Z; } }
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Texture1;
            public static int StrideSize => 20;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionNormalTextured
        {
            public float X, Y, Z, Nx, Ny, Nz, Tu, Tv;
            public PositionNormalTextured(float x, float y, float z, float nx, float ny, float nz, float u, float v) { X = x; Y = y; Z = z; Nx = nx; Ny = ny; Nz = nz; Tu = u; Tv = v; }
            public PositionNormalTextured(Vector3 pos, Vector3 nor, float u, float v) : this(pos.X, pos.Y, pos.Z, nor.X, nor.Y, nor.Z, u, v) { }
            public Vector3 Position { get => new Vector3(X, Y, Z); set { X = value.X; Y = value.Y; Z = value.Z; } }
            public Vector3 Normal { get => new Vector3(Nx, Ny, Nz); set { Nx = value.X; Ny = value.Y; Nz = value.Z; } }
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
            public static int StrideSize => 32;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionNormalColored
        {
            public float X, Y, Z, Nx, Ny, Nz;
            public int Color;
            public PositionNormalColored(float x, float y, float z, float nx, float ny, float nz, int c) { X = x; Y = y; Z = z; Nx = nx; Ny = ny; Nz = nz; Color = c; }
            public PositionNormalColored(Vector3 pos, Vector3 nor, int c) : this(pos.X, pos.Y, pos.Z, nor.X, nor.Y, nor.Z, c) { }
            public Vector3 Position { get => new Vector3(X, Y, Z); set { X = value.X; Y = value.Y; Z = value.Z; } }
            public Vector3 Normal { get => new Vector3(Nx, Ny, Nz); set { Nx = value.X; Ny = value.Y; Nz = value.Z; } }
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse;
            public static int StrideSize => 28;
        }
    }
}
