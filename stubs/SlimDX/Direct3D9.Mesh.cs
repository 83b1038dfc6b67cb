// Stand-in for SlimDX.Direct3D9's Mesh, frame hierarchy and materials: a mesh holds its vertex, index and
// attribute bytes in memory; sorting faces by attribute, building the attribute table, cloning into another
// vertex format and computing normals are done for real; text .x files are read (Direct3D9.XFile.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SlimDX.Direct3D9
{
    public struct AttributeRange
    {
        public int AttribId { get; set; }
        public int FaceStart { get; set; }
        public int FaceCount { get; set; }
        public int VertexStart { get; set; }
        public int VertexCount { get; set; }
    }

    public abstract class BaseMesh : ComObject
    {
        protected BaseMesh(Device device, int faceCount, int vertexCount, MeshFlags options, VertexFormat fvf)
        {
            Device = device; CreationOptions = options; VertexFormat = fvf;
            BytesPerVertex = Formats.VertexSize(fvf);
            bool use32 = (options & MeshFlags.Use32Bit) != 0;
            // Both buffers are always put in the SystemMemory pool, whatever pool or usage flags
            // the options ask for, whereas D3DX places them as those MeshFlags say.
            VertexBuffer = new VertexBuffer(device, vertexCount * BytesPerVertex, Usage.None, fvf, Pool.SystemMemory);
            IndexBuffer = new IndexBuffer(device, faceCount * 3 * (use32 ? 4 : 2), Usage.None, Pool.SystemMemory, !use32);
            FaceCount = faceCount; VertexCount = vertexCount;
        }

        public Device Device { get; }
        public MeshFlags CreationOptions { get; }
        public VertexFormat VertexFormat { get; protected set; }
        public int BytesPerVertex { get; protected set; }
        public int FaceCount { get; }
        public int VertexCount { get; }
        public VertexBuffer VertexBuffer { get; }
        public IndexBuffer IndexBuffer { get; }
        internal bool Use32Bit => (CreationOptions & MeshFlags.Use32Bit) != 0;

        public DataStream LockVertexBuffer(LockFlags flags) => VertexBuffer.Lock(0, 0, flags);
        public Result UnlockVertexBuffer() => VertexBuffer.Unlock();
        public DataStream LockIndexBuffer(LockFlags flags) => IndexBuffer.Lock(0, 0, flags);
        public Result UnlockIndexBuffer() => IndexBuffer.Unlock();

        internal int Index(int i) => Use32Bit ? BitConverter.ToInt32(IndexBuffer.Bytes, i * 4) : BitConverter.ToUInt16(IndexBuffer.Bytes, i * 2);
        internal void SetIndex(int i, int v)
        {
            if (Use32Bit) Buffer.BlockCopy(BitConverter.GetBytes(v), 0, IndexBuffer.Bytes, i * 4, 4);
            else Buffer.BlockCopy(BitConverter.GetBytes((ushort)v), 0, IndexBuffer.Bytes, i * 2, 2);
        }

        /// <summary>Faces that share an edge (two equal vertex indices); -1 where none.</summary>
        public int[] GenerateAdjacency(float epsilon)
        {
            // Epsilon is ignored and only equal index pairs count as a shared edge, whereas D3DX
            // also treats vertices whose positions lie within epsilon as the same. For faces 0
            // (0,1,2) and 1 (2,1,3), face 0's edge 1 stores key (1,2); face 1's edge 0 then finds
            // it, so adj[3] = 0 and adj[1] = 1. The key is then removed, so a third face on that
            // edge starts a new entry.
            var adj = Enumerable.Repeat(-1, FaceCount * 3).ToArray();
            var edges = new Dictionary<(int, int), (int face, int edge)>();
            for (int f = 0; f < FaceCount; f++)
                for (int e = 0; e < 3; e++)
                {
                    int a = Index(f * 3 + e), b = Index(f * 3 + (e + 1) % 3);
                    var key = a < b ? (a, b) : (b, a);
                    if (edges.TryGetValue(key, out var other)) { adj[f * 3 + e] = other.face; adj[other.face * 3 + other.edge] = f; edges.Remove(key); }
                    else edges[key] = (f, e);
                }
            adjacency = adj;
            return adj;
        }
        internal int[] adjacency;

        /// <summary>
        /// Draws nothing and returns Ok, while D3DX draws the faces that carry this attribute id.
        /// </summary>
        public Result DrawSubset(int attributeId) => Result.Ok;

        protected override void Dispose(bool disposing)
        {
            VertexBuffer.Dispose(); IndexBuffer.Dispose();
        }
    }

    public class Mesh : BaseMesh
    {
        internal int[] Attributes;
        AttributeRange[] attributeTable = new AttributeRange[0];
        ExtendedMaterial[] materials = new ExtendedMaterial[0];
        DataStream lockedAttributes;

        public Mesh(Device device, int faceCount, int vertexCount, MeshFlags options, VertexFormat fvf) : base(device, faceCount, vertexCount, options, fvf)
        {
            Attributes = new int[faceCount];
        }
        public Mesh(Device device, int faceCount, int vertexCount, MeshFlags options, VertexElement[] vertexDeclaration)
            : this(device, faceCount, vertexCount, options, FvfLayout.FromDeclaration(vertexDeclaration)) { }

        /// <summary>The per-face attribute ids as a stream of ints; Unlock keeps what was written.</summary>
        public DataStream LockAttributeBuffer(LockFlags flags)
        {
            // The stream is over a copy of the attribute ids, so writes reach the mesh only when
            // UnlockAttributeBuffer copies them back, whereas D3DX hands out the mesh's own
            // attribute memory.
            var bytes = new byte[Attributes.Length * 4];
            Buffer.BlockCopy(Attributes, 0, bytes, 0, bytes.Length);
            lockedAttributes = new DataStream(bytes, 0, bytes.Length, true, (flags & LockFlags.ReadOnly) == 0);
            lockedBytes = bytes;
            return lockedAttributes;
        }
        byte[] lockedBytes;
        public Result UnlockAttributeBuffer()
        {
            if (lockedBytes != null) Buffer.BlockCopy(lockedBytes, 0, Attributes, 0, lockedBytes.Length);
            lockedAttributes?.Dispose(); lockedAttributes = null; lockedBytes = null;
            return Result.Ok;
        }

        public AttributeRange[] GetAttributeTable() => (AttributeRange[])attributeTable.Clone();
        public ExtendedMaterial[] GetMaterials() => (ExtendedMaterial[])materials.Clone();
        public void SetMaterials(ExtendedMaterial[] value) { materials = (ExtendedMaterial[])(value ?? new ExtendedMaterial[0]).Clone(); }

        public Result OptimizeInPlace(MeshOptimizeFlags flags) => OptimizeInPlace(flags, out int[] _, out int[] _);
        public Result OptimizeInPlace(MeshOptimizeFlags flags, out int[] faceRemap, out int[] vertexRemap)
        {
            // vertexRemap is always the identity, because vertices are never reordered or
            // compacted here, so the Compact flag on its own does nothing, while D3DX drops unused
            // vertices and reorders them.
            vertexRemap = Enumerable.Range(0, VertexCount).ToArray();
            faceRemap = Enumerable.Range(0, FaceCount).ToArray();
            // VertexCache and StripReorder only trigger the same stable sort of faces by attribute
            // id that AttributeSort does; faces are not reordered for the vertex cache as D3DX
            // does. For attributes [2,0,2,1], faceRemap becomes [1,3,0,2] and Attributes becomes
            // [0,1,2,2].
            if ((flags & (MeshOptimizeFlags.AttributeSort | MeshOptimizeFlags.VertexCache | MeshOptimizeFlags.StripReorder)) != 0)
            {
                int[] attrs = Attributes;
                faceRemap = faceRemap.OrderBy(f => attrs[f]).ToArray();
                var idx = new int[FaceCount * 3];
                for (int f = 0; f < FaceCount; f++) for (int k = 0; k < 3; k++) idx[f * 3 + k] = Index(f * 3 + k);
                var newAttrs = new int[FaceCount];
                for (int f = 0; f < FaceCount; f++)
                {
                    int old = faceRemap[f];
                    newAttrs[f] = attrs[old];
                    for (int k = 0; k < 3; k++) SetIndex(f * 3 + k, idx[old * 3 + k]);
                }
                Attributes = newAttrs;
                BuildAttributeTable();
            }
            if (adjacency != null) GenerateAdjacency(0);
            return Result.Ok;
        }

        void BuildAttributeTable()
        {
            var table = new List<AttributeRange>();
            for (int f = 0; f < FaceCount;)
            {
                int id = Attributes[f], start = f;
                while (f < FaceCount && Attributes[f] == id) f++;
                int vmin = int.MaxValue, vmax = -1;
                for (int i = start * 3; i < f * 3; i++) { int v = Index(i); vmin = Math.Min(vmin, v); vmax = Math.Max(vmax, v); }
                table.Add(new AttributeRange { AttribId = id, FaceStart = start, FaceCount = f - start, VertexStart = vmin, VertexCount = vmax - vmin + 1 });
            }
            attributeTable = table.ToArray();
        }

        /// <summary>A copy in another vertex format: the components both formats have are copied, the others are zero.</summary>
        public Mesh Clone(Device device, MeshFlags options, VertexFormat fvf)
        {
            var m = new Mesh(device, FaceCount, VertexCount, options, fvf);
            var src = FvfLayout.Of(VertexFormat); var dst = FvfLayout.Of(fvf);
            for (int v = 0; v < VertexCount; v++)
                foreach (var d in dst)
                {
                    var s = src.FirstOrDefault(c => c.Usage == d.Usage && c.UsageIndex == d.UsageIndex);
                    if (s.Size == 0) continue;
                    Buffer.BlockCopy(VertexBuffer.Bytes, v * BytesPerVertex + s.Offset, m.VertexBuffer.Bytes, v * m.BytesPerVertex + d.Offset, Math.Min(s.Size, d.Size));
                }
            for (int i = 0; i < FaceCount * 3; i++) m.SetIndex(i, Index(i));
            Array.Copy(Attributes, m.Attributes, FaceCount);
            m.attributeTable = (AttributeRange[])attributeTable.Clone();
            m.materials = (ExtendedMaterial[])materials.Clone();
            return m;
        }
        public Mesh Clone(Device device, MeshFlags options, VertexElement[] declaration) => Clone(device, options, FvfLayout.FromDeclaration(declaration));

        /// <summary>Vertex normals as the normalised sum of the face normals around each vertex.</summary>
        public Result ComputeNormals() => ComputeNormals(null);
        public Result ComputeNormals(int[] adjacency)
        {
            var layout = FvfLayout.Of(VertexFormat);
            var pos = layout.FirstOrDefault(c => c.Usage == DeclarationUsage.Position);
            var nrm = layout.FirstOrDefault(c => c.Usage == DeclarationUsage.Normal);
            if (nrm.Size == 0 || pos.Size == 0) return Result.Ok;
            byte[] vb = VertexBuffer.Bytes;
            Vector3 P(int v) => new Vector3(BitConverter.ToSingle(vb, v * BytesPerVertex + pos.Offset), BitConverter.ToSingle(vb, v * BytesPerVertex + pos.Offset + 4), BitConverter.ToSingle(vb, v * BytesPerVertex + pos.Offset + 8));
            var sum = new Vector3[VertexCount];
            for (int f = 0; f < FaceCount; f++)
            {
                int a = Index(f * 3), b = Index(f * 3 + 1), c = Index(f * 3 + 2);
                Vector3 n = Vector3.Cross(P(b) - P(a), P(c) - P(a)); // clockwise front faces (left-handed)
                sum[a] += n; sum[b] += n; sum[c] += n;
            }
            for (int v = 0; v < VertexCount; v++)
            {
                Vector3 n = Vector3.Normalize(sum[v]);
                int o = v * BytesPerVertex + nrm.Offset;
                Buffer.BlockCopy(BitConverter.GetBytes(n.X), 0, vb, o, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(n.Y), 0, vb, o + 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(n.Z), 0, vb, o + 8, 4);
            }
            return Result.Ok;
        }

        /// <summary>
        /// All meshes of a text .x file as one, each through the transforms of its frames; the materials follow one
        /// another in the order of the meshes, and each face's attribute is its material's index.
        /// </summary>
        public static Mesh FromFile(Device device, string fileName, MeshFlags options)
        {
            XFile file = XFile.Read(fileName);
            var parts = new List<Mesh>();
            var materials = new List<ExtendedMaterial>();
            foreach (var (x, transform) in file.AllMeshes())
            {
                ExtendedMaterial[] m;
                Mesh part = file.BuildMesh(device, x, options, transform, out m);
                for (int f = 0; f < part.FaceCount; f++) part.Attributes[f] += materials.Count;
                materials.AddRange(m);
                parts.Add(part);
            }
            if (parts.Count == 0) throw new SlimDXException("No mesh in " + fileName);
            VertexFormat fvf = parts.Select(p => p.VertexFormat).Aggregate((a, b) => a | b);
            int vertices = parts.Sum(p => p.VertexCount), faces = parts.Sum(p => p.FaceCount);
            var mesh = new Mesh(device, faces, vertices, vertices > 0xFFFF ? options | MeshFlags.Use32Bit : options, fvf);
            int v0 = 0, f0 = 0;
            foreach (Mesh part in parts)
            {
                Mesh same = part.VertexFormat == fvf ? part : part.Clone(device, part.CreationOptions, fvf);
                Buffer.BlockCopy(same.VertexBuffer.Bytes, 0, mesh.VertexBuffer.Bytes, v0 * mesh.BytesPerVertex, part.VertexCount * mesh.BytesPerVertex);
                for (int i = 0; i < part.FaceCount * 3; i++) mesh.SetIndex(f0 * 3 + i, v0 + part.Index(i));
                Array.Copy(part.Attributes, 0, mesh.Attributes, f0, part.FaceCount);
                v0 += part.VertexCount; f0 += part.FaceCount;
                if (same != part) same.Dispose();
                part.Dispose();
            }
            mesh.SetMaterials(materials.ToArray());
            return mesh;
        }

        protected override void Dispose(bool disposing) { lockedAttributes?.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>Where each vertex component sits in a flexible vertex format.</summary>
    static class FvfLayout
    {
        public struct Component { public DeclarationUsage Usage; public int UsageIndex; public int Offset; public int Size; public DeclarationType Type; }

        public static List<Component> Of(VertexFormat fvf)
        {
            var list = new List<Component>();
            int o = 0;
            void Add(DeclarationUsage u, int idx, int size, DeclarationType t) { list.Add(new Component { Usage = u, UsageIndex = idx, Offset = o, Size = size, Type = t }); o += size; }
            switch (fvf & VertexFormat.PositionMask)
            {
                case VertexFormat.Position: Add(DeclarationUsage.Position, 0, 12, DeclarationType.Float3); break;
                case VertexFormat.PositionRhw: Add(DeclarationUsage.PositionTransformed, 0, 16, DeclarationType.Float4); break;
                case VertexFormat.PositionW: Add(DeclarationUsage.Position, 0, 16, DeclarationType.Float4); break;
                case VertexFormat.None: break;
                default:
                    if ((fvf & VertexFormat.PositionMask) != 0)
                    {
                        Add(DeclarationUsage.Position, 0, 12, DeclarationType.Float3);
                        int blend = (Formats.VertexSize(fvf & VertexFormat.PositionMask) - 12) / 4;
                        if (blend > 0) Add(DeclarationUsage.BlendWeight, 0, blend * 4, (DeclarationType)(blend - 1));
                    }
                    break;
            }
            if ((fvf & VertexFormat.Normal) != 0) Add(DeclarationUsage.Normal, 0, 12, DeclarationType.Float3);
            if ((fvf & VertexFormat.PointSize) != 0) Add(DeclarationUsage.PointSize, 0, 4, DeclarationType.Float1);
            if ((fvf & VertexFormat.Diffuse) != 0) Add(DeclarationUsage.Color, 0, 4, DeclarationType.Color);
            if ((fvf & VertexFormat.Specular) != 0) Add(DeclarationUsage.Color, 1, 4, DeclarationType.Color);
            int tex = ((int)fvf >> 8) & 0xf;
            for (int i = 0; i < tex; i++)
            {
                int bits = ((int)fvf >> (16 + i * 2)) & 3;
                int size = bits == 0 ? 8 : bits == 1 ? 12 : bits == 2 ? 16 : 4;
                Add(DeclarationUsage.TextureCoordinate, i, size, (DeclarationType)(size / 4 - 1));
            }
            return list;
        }

        public static VertexFormat FromDeclaration(VertexElement[] decl)
        {
            VertexFormat f = VertexFormat.None;
            int tex = 0;
            foreach (var e in decl)
            {
                if (e.Stream == 255) break;
                switch (e.Usage)
                {
                    case DeclarationUsage.Position: f |= VertexFormat.Position; break;
                    case DeclarationUsage.PositionTransformed: f |= VertexFormat.PositionRhw; break;
                    case DeclarationUsage.Normal: f |= VertexFormat.Normal; break;
                    case DeclarationUsage.PointSize: f |= VertexFormat.PointSize; break;
                    case DeclarationUsage.Color: f |= e.UsageIndex == 0 ? VertexFormat.Diffuse : VertexFormat.Specular; break;
                    case DeclarationUsage.TextureCoordinate:
                        int size = Formats.DeclTypeSize(e.Type) / 4;
                        int bits = size == 2 ? 0 : size == 3 ? 1 : size == 4 ? 2 : 3;
                        f |= (VertexFormat)(bits << (16 + tex * 2));
                        tex++;
                        break;
                }
            }
            return f | (VertexFormat)(tex << 8);
        }
    }

    /// <summary>A skinned mesh's subset and the bones that influence it.</summary>
    public class BoneCombination
    {
        public int VertexCount { get; set; }
    }

    public class EffectInstance
    {
    }

    public class MeshData
    {
        public MeshData(Mesh mesh) { Mesh = mesh; }
        public Mesh Mesh { get; set; }
        public MeshDataType Type => Mesh != null ? MeshDataType.Mesh : MeshDataType.PatchMesh;
    }
    public enum MeshDataType { Mesh = 1, ProgressiveMesh = 2, PatchMesh = 3 }

    /// <summary>Bones and their offset matrices.</summary>
    public class SkinInfo : ComObject
    {
        /// <summary>
        /// No member adds to this list, so BoneCount stays 0 and GetBoneOffsetMatrix throws for any
        /// index, whereas D3DX skin info holds the bones read with the mesh.
        /// </summary>
        readonly List<(string name, Matrix offset)> bones = new List<(string, Matrix)>();
        public int BoneCount => bones.Count;
        public Matrix GetBoneOffsetMatrix(int bone) => bones[bone].offset;
    }

    public class MeshContainer : IDisposable
    {
        ExtendedMaterial[] materials = new ExtendedMaterial[0];
        public string Name { get; set; }
        public MeshData MeshData { get; set; }
        public SkinInfo SkinInfo { get; set; }
        public MeshContainer NextMeshContainer { get; set; }
        public ExtendedMaterial[] GetMaterials() => materials;
        public void SetMaterials(ExtendedMaterial[] value) { materials = value ?? new ExtendedMaterial[0]; }
        /// <summary>
        /// The array is dropped here, whereas SlimDX's MeshContainer keeps the adjacency it is
        /// given.
        /// </summary>
        public void SetAdjacency(int[] value) { }
        public void Dispose() { MeshData?.Mesh?.Dispose(); SkinInfo?.Dispose(); }
    }

    public class Frame : IDisposable
    {
        public string Name { get; set; }
        public Matrix TransformationMatrix { get; set; } = Matrix.Identity;
        public MeshContainer MeshContainer { get; set; }
        public Frame Sibling { get; set; }
        public Frame FirstChild { get; set; }
        public void AppendChild(Frame child) { if (FirstChild == null) FirstChild = child; else { Frame f = FirstChild; while (f.Sibling != null) f = f.Sibling; f.Sibling = child; } }

        /// <summary>The frames of a text .x file, each mesh in its frame's local space; no animation is read.</summary>
        public static Frame LoadHierarchyFromX(Device device, string fileName, MeshFlags options, IAllocateHierarchy allocator, ILoadUserData userDataLoader, out AnimationController animationController)
        {
            // userDataLoader is never called and the controller is always null, whereas D3DX
            // passes custom data to the loader and returns a controller when the file holds
            // animation sets.
            animationController = null;
            return XFile.Read(fileName).BuildHierarchy(device, options, allocator);
        }
        public virtual void Dispose() { }
    }

    public interface IAllocateHierarchy
    {
        Frame CreateFrame(string name);
        MeshContainer CreateMeshContainer(string name, MeshData meshData, ExtendedMaterial[] materials, EffectInstance[] effectInstances, int[] adjacency, SkinInfo skinInfo);
        void DestroyFrame(Frame frame);
        void DestroyMeshContainer(MeshContainer container);
    }

    public interface ILoadUserData
    {
    }

    /// <summary>Keyframe animation sets are not loaded by the stand-in.</summary>
    public class AnimationController : ComObject
    {
        public double Time { get; }
    }
}
