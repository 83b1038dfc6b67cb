// The encapsulated mesh files (versions 4 and 5, the files the D3D-era importers write beside the engine's
// own mesh format). The maker's layout of them is not known here: Save (the importers' writer) puts a mesh
// into a plain layout of its own behind the version word 5, and LoadV5 reads that layout into an engine
// geometry; files of any other version are refused, which VMesh reports as unreadable.
using System;
using System.IO;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
    public static class VEncapsulatedMesh
    {
        /// <summary>
        /// Loads a mesh file that Save wrote into a new engine geometry of position, normal and first
        /// texture coordinate, one subset per attribute id. The file's version is handed out; other
        /// versions, the v4 reading and vertices without a plain position are refused with an
        /// InvalidDataException.
        /// </summary>
        public static unsafe GeometryHandle LoadV5(Stream stream, out int version, bool v5)
        {
            var reader = new BinaryReader(stream);
            version = reader.ReadInt32();
            var fvf = v5 && version == 5 ? (SlimDX.Direct3D9.VertexFormat)reader.ReadInt32() : SlimDX.Direct3D9.VertexFormat.None;
            if ((fvf & SlimDX.Direct3D9.VertexFormat.PositionMask) != SlimDX.Direct3D9.VertexFormat.Position)
                throw new InvalidDataException(string.Format("Legacy mesh file (version {0}, read as {1}) cannot be read.", version, v5 ? "v5" : "v4"));
            bool use32 = ((SlimDX.Direct3D9.MeshFlags)reader.ReadInt32() & SlimDX.Direct3D9.MeshFlags.Use32Bit) != 0;
            int vertexCount = reader.ReadInt32(), faceCount = reader.ReadInt32();
            byte[] vertices = reader.ReadBytes(reader.ReadInt32());
            byte[] indices = reader.ReadBytes(reader.ReadInt32());
            reader.ReadBytes(reader.ReadInt32()); // the per-face attribute ids, which the table sums up
            var table = new SlimDX.Direct3D9.AttributeRange[reader.ReadInt32()];
            int subsetCount = 0;
            for (int n = 0; n < table.Length; n++)
            {
                table[n] = new SlimDX.Direct3D9.AttributeRange { AttribId = reader.ReadInt32(), FaceStart = reader.ReadInt32(), FaceCount = reader.ReadInt32(), VertexStart = reader.ReadInt32(), VertexCount = reader.ReadInt32() };
                subsetCount = Math.Max(subsetCount, table[n].AttribId + 1);
            }
            int indexStride = use32 ? 4 : 2;
            if (vertexCount <= 0 || vertices.Length % vertexCount != 0 || indices.Length != faceCount * 3 * indexStride)
                throw new InvalidDataException("The mesh file's buffers do not match its counts.");

            // Offsets in the flexible vertex format: position, normal, point size, diffuse, specular, texture coordinates.
            int stride = vertices.Length / vertexCount, offset = 12, normal = -1, uv = -1;
            if ((fvf & SlimDX.Direct3D9.VertexFormat.Normal) != 0) { normal = offset; offset += 12; }
            if ((fvf & SlimDX.Direct3D9.VertexFormat.PointSize) != 0) offset += 4;
            if ((fvf & SlimDX.Direct3D9.VertexFormat.Diffuse) != 0) offset += 4;
            if ((fvf & SlimDX.Direct3D9.VertexFormat.Specular) != 0) offset += 4;
            if ((fvf & SlimDX.Direct3D9.VertexFormat.TextureCountMask) != 0) uv = offset;

            var para = new GeometryPara
            {
                Flags = GeometryParaFlags.Initial, UpdatePattern = BufferUpdatePattern.Static, Topology = Topology.TriangleList,
                VertexFormat = VertexFormat.PositionNormalTextured, IndexFormat = use32 ? IndexFormat.UInt32 : IndexFormat.U16,
                VertexCount = vertexCount, IndexCount = faceCount * 3, SubsetCount = Math.Max(1, subsetCount),
            };
            var geometry = EngineApi.CreateGeometry();
            VertexPNT* v; byte* i; GeometrySubset* s;
            geometry.BeginLoad(ref para, out v, out i, out s);
            fixed (byte* source = vertices)
                for (int n = 0; n < vertexCount; n++)
                {
                    float* f = (float*)(source + n * stride);
                    float* fn = normal < 0 ? null : (float*)(source + n * stride + normal);
                    float* ft = uv < 0 ? null : (float*)(source + n * stride + uv);
                    v[n].Set(f[0], f[1], f[2], fn == null ? 0 : fn[0], fn == null ? 0 : fn[1], fn == null ? 0 : fn[2], ft == null ? 0 : ft[0], ft == null ? 0 : ft[1]);
                }
            for (int n = 0; n < indices.Length; n++) i[n] = indices[n];
            if (table.Length == 0)
                s[0] = new GeometrySubset { IndexFirst = 0, IndexCount = faceCount * 3, VertexFirst = 0, VertexCount = vertexCount };
            foreach (var r in table)
                s[r.AttribId] = new GeometrySubset { IndexFirst = r.FaceStart * 3, IndexCount = r.FaceCount * 3, VertexFirst = r.VertexStart, VertexCount = r.VertexCount };
            geometry.EndLoad();
            return geometry;
        }

        /// <summary>
        /// Writes an imported mesh: version 5, vertex format, options and counts, then the vertex,
        /// index and per-face attribute data, the attribute table and the materials' texture names.
        /// </summary>
        public static void Save(Stream stream, SlimDX.Direct3D9.Mesh mesh)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(5);
            writer.Write((int)mesh.VertexFormat);
            writer.Write((int)mesh.CreationOptions);
            writer.Write(mesh.VertexCount);
            writer.Write(mesh.FaceCount);
            WriteBlock(writer, mesh.LockVertexBuffer(SlimDX.Direct3D9.LockFlags.ReadOnly));
            mesh.UnlockVertexBuffer();
            WriteBlock(writer, mesh.LockIndexBuffer(SlimDX.Direct3D9.LockFlags.ReadOnly));
            mesh.UnlockIndexBuffer();
            WriteBlock(writer, mesh.LockAttributeBuffer(SlimDX.Direct3D9.LockFlags.ReadOnly));
            mesh.UnlockAttributeBuffer();
            var table = mesh.GetAttributeTable();
            writer.Write(table.Length);
            foreach (var r in table)
            {
                writer.Write(r.AttribId); writer.Write(r.FaceStart); writer.Write(r.FaceCount);
                writer.Write(r.VertexStart); writer.Write(r.VertexCount);
            }
            var materials = mesh.GetMaterials();
            writer.Write(materials.Length);
            foreach (var m in materials)
                writer.Write(m.TextureFileName ?? string.Empty);
            writer.Flush();
        }

        static void WriteBlock(BinaryWriter writer, Stream data)
        {
            var bytes = new byte[data.Length];
            data.Position = 0;
            data.Read(bytes, 0, bytes.Length);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }
}
