// Stand-in for the loader of the legacy encapsulated mesh files (versions 4 and 5, the files D3D-era
// importers wrote before the engine's own mesh format). Their layout is the maker's and not known here:
// LoadV5 reads the leading version word and then refuses the file, which VMesh reports as unreadable.
// Save (the importers' writer) puts a mesh into a plain layout of its own behind that version word.
using System;
using System.IO;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
    public static class VEncapsulatedMesh
    {
        /// <summary>
        /// Loads a legacy mesh file (v5 when v5 is set, else v4) into a new engine geometry. The file's
        /// version is handed out; files of either layout are refused with an InvalidDataException.
        /// </summary>
        public static GeometryHandle LoadV5(Stream stream, out int version, bool v5)
        {
            var reader = new BinaryReader(stream);
            version = reader.ReadInt32();
            throw new InvalidDataException(string.Format("Legacy mesh file (version {0}, read as {1}) cannot be read.", version, v5 ? "v5" : "v4"));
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
