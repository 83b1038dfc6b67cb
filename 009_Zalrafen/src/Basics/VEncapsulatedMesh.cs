// Stand-in for the loader of the legacy encapsulated mesh files (versions 4 and 5, the files D3D-era
// importers wrote before the engine's own mesh format). Their layout is the maker's and not known here:
// LoadV5 reads the leading version word and then refuses the file, which VMesh reports as unreadable.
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
    }
}
