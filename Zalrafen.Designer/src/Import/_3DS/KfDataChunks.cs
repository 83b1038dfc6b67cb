using System.IO;

using SlimDX;

namespace Zalrafen.Import._3DS
{
    /// <summary>
    /// KFDATA (0xB000): the keyframer's main chunk; its OBJECT_NODE_TAG subchunks hold the
    /// object hierarchy.
    /// </summary>
    [Chunk(0xB000)]
    public class KfDataChunk : ChunkBase
    {
        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        public override string ToString()
        {
            return "KfData";
        }
    }

    /// <summary>
    /// OBJECT_NODE_TAG (0xB002): one node of the hierarchy, with its NODE_HDR and PIVOT subchunks.
    /// </summary>
    [Chunk(0xB002)]
    public class ObjectNodeTagChunk : ChunkBase
    {
        /// <summary>
        /// Name and hierarchy value of the NODE_HDR subchunk and the PIVOT point; without a
        /// NODE_HDR the name is null and the level -1.
        /// </summary>
        public void GetHierarchyData(out string objName, out int objLevel, out Vector3 pivot)
        {
            objName = null;
            objLevel = -1;
            pivot = Vector3.Zero;

            foreach (ChunkBase sub in GetSubChunks())
            {
                if (sub is NodeHeaderChunk)
                {
                    objName = ((NodeHeaderChunk)sub).Name;
                    objLevel = ((NodeHeaderChunk)sub).Hierarchy;
                }
                else if (sub is PivotChunk)
                    pivot = ((PivotChunk)sub).Pivot;
            }
        }

        protected override int ReadData(BinaryReader bin, int length)
        {
            return ContinueSubChunks(bin, length);
        }

        public override string ToString()
        {
            return "ObjectNodeTag";
        }
    }

    /// <summary>
    /// NODE_HDR (0xB010): object name, two flag words and the hierarchy value (0xFFFF for a
    /// top-level object).
    /// </summary>
    [Chunk(0xB010)]
    public class NodeHeaderChunk : ChunkBase
    {
        private string name;
        private int hierarchy;

        public string Name { get { return name; } }
        public int Hierarchy { get { return hierarchy; } }

        protected override int ReadData(BinaryReader bin, int length)
        {
            int count;
            name = ReadString(bin, out count);
            bin.ReadUInt16();
            bin.ReadUInt16();
            hierarchy = bin.ReadUInt16();
            return SkipPendingData(bin, length, count + 6);
        }

        public override string ToString()
        {
            return string.Format("NodeHeader {0} {1}", name, hierarchy);
        }
    }

    /// <summary>
    /// PIVOT (0xB013): the pivot point of a hierarchy node.
    /// </summary>
    [Chunk(0xB013)]
    public class PivotChunk : ChunkBase
    {
        private Vector3 pivot;

        public Vector3 Pivot { get { return pivot; } }

        protected override int ReadData(BinaryReader bin, int length)
        {
            pivot.X = bin.ReadSingle();
            pivot.Y = bin.ReadSingle();
            pivot.Z = bin.ReadSingle();
            return SkipPendingData(bin, length, 12);
        }

        public override string ToString()
        {
            return string.Format("Pivot {0},{1},{2}", pivot.X, pivot.Y, pivot.Z);
        }
    }
}
