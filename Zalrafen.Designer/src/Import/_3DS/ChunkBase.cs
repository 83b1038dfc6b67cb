using System;
using System.IO;
using System.Text;
using System.Collections;

using SlimDX;

namespace Zalrafen.Import._3DS
{
    /// <summary>
    /// Base-Class implements the io-methods for Chunk-Classes
    /// </summary>
    public abstract class ChunkBase
    {
        /// <summary>
        /// HashTable that maps chunk-ids to types
        /// </summary>
        private static Hashtable chunkTypes;

        /// <summary>
        /// Static constructor for resolving all 3DS-types implemented
        /// in the loaded assembly.
        /// </summary>
        static ChunkBase()
        {
            ChunkBase.chunkTypes = new Hashtable();

            // Only types in the assembly that declares ChunkBase are scanned. Chunk classes from
            // other assemblies are never registered and are read as UnknownChunk.
            Type[] types = typeof(ChunkBase).Assembly.GetTypes();

            foreach (Type type in types)
            {
                if (type.IsSubclassOf(typeof(ChunkBase)))
                {
                    object[] attribs = type.GetCustomAttributes(typeof(ChunkAttribute), false);
                    // A class without ChunkAttribute is left out of the map. Hashtable.Add throws
                    // on a duplicate key, so two classes sharing an id make this static
                    // constructor fail.
                    if (attribs != null && attribs.Length == 1)
                    {
                        int chunk = ((ChunkAttribute)attribs[0]).Chunk;
                        ChunkBase.chunkTypes.Add(chunk, type);
                    }
                }
            }
        }

        /// <summary>
        /// holds subchunks
        /// </summary>
        private ArrayList subChunks = new ArrayList();

        /// <summary>
        /// pointer to parent object
        /// </summary>
        private ChunkBase parent;

        /// <summary>
        /// holds the chunk- id of the class
        /// </summary>
        private int chunkID;
        /// <summary>
        /// returns chunk-id
        /// </summary>
        public int ChunkID
        {
            get { return this.chunkID; }
        } 


        /// <summary>
        /// protected ctor.
        /// </summary>
        protected ChunkBase()
        {
        }

        /// <summary>
        /// Reads chunks from path
        /// </summary>
        /// <param name="path">file to read from</param>
        /// <returns>chunk</returns>
        public static ChunkBase Read(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return Read(stream);
            }
        }
        /// <summary>
        /// Reads chunks from stream
        /// </summary>
        /// <param name="stream">stream to read from</param>
        /// <returns>chunk</returns>
        public static ChunkBase Read(Stream stream)
        {
            return Read(new BinaryReader(stream, Encoding.ASCII));
        }

        /// <summary>
        /// Reads chunks from BinaryReader
        /// </summary>
        /// <param name="bin">reader to read from</param>
        /// <returns>chunk</returns>
        public static ChunkBase Read(BinaryReader bin)
        {
            int eaten;
            return ChunkBase.ReadInternal(null, bin, out eaten);
        }


        /// <summary>
        /// Inits the parent member.
        /// </summary>
        /// <param name="parent">parent object</param>
        /// <param name="bin">reader</param>
        /// <param name="eaten">bytes to read</param>
        /// <returns>ChunkBase</returns>
        protected static ChunkBase ReadInternal(ChunkBase parent, BinaryReader bin, out int eaten)
        {
            // first chunk
            int chunk = bin.ReadUInt16();
            // The header is a 2-byte id and a 4-byte length, and the stored length counts those 6
            // bytes. For example, a stored 10 leaves 4 bytes of payload.
            int length = bin.ReadInt32() - 6;
            // eaten comes from the header and not from what Init returns. The stream stays in step
            // for the parent's loop only if ReadData consumes exactly length bytes.
            eaten = length + 6;

            System.Type type = (System.Type)ChunkBase.chunkTypes[chunk];

            ChunkBase result;

            if (type != null)
            {
                // Activator.CreateInstance needs a public parameterless constructor on every
                // registered chunk class.
                result = (ChunkBase)Activator.CreateInstance(type);
                result.Init(parent, bin, length);
                // chunkID is assigned only after Init returns, so ReadData still sees the default
                // 0.
                result.chunkID = chunk;

                return result;
            }
            else
            {
                // An id with no registered class still gets a node, so it appears among the
                // subchunks and in Dump.
                UnknownChunk uchunk = new UnknownChunk(chunk);
                uchunk.Init(parent, bin, length);
                uchunk.chunkID = chunk;
                return uchunk;
            }
        }

        /// <summary>
        /// Reads a null-terminated string.
        /// </summary>
        /// <param name="bin">reader</param>
        /// <param name="eaten">bytes read</param>
        /// <returns>string</returns>
        protected string ReadString(BinaryReader bin, out int eaten)
        {
            StringBuilder sb = new StringBuilder();
            eaten = 0;
            while (true)
            {
                // With the ASCII reader made by Read(Stream), each char is one byte, so eaten
                // counts bytes including the terminating zero. A string with no zero before the
                // end of the stream makes ReadChar throw.
                char c = bin.ReadChar();
                eaten++;
                if (c == 0)
                    break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Inits the object.
        /// </summary>
        /// <param name="parent">parent.</param>
        /// <param name="bin">Reader.</param>
        /// <param name="length">bytes to read.</param>
        /// <returns></returns>
        public int Init(ChunkBase parent, BinaryReader bin, int length)
        {
            this.parent = parent;

            if (this.parent != null)
            {
                // A child joins its parent before reading its own data, so subchunks are listed in
                // file order.
                this.parent.subChunks.Add(this);
            }

            return this.ReadData(bin, length);
        }

        /// <summary>
        /// Returns a list of all subchunks.
        /// </summary>
        /// <returns></returns>
        public virtual ChunkBase[] GetSubChunks()
        {
            // This builds a new array on each call and returns an empty array, never null, when
            // there are no subchunks.
            return (ChunkBase[])subChunks.ToArray(typeof(ChunkBase));
        }

        /// <summary>
        /// When overriden, reads all chunk-data from the stream.
        /// </summary>
        /// <param name="bin">reader</param>
        /// <param name="length">bytes to read</param>
        /// <returns></returns>
        protected abstract int ReadData(BinaryReader bin, int length);

        /// <summary>
        /// Continues by reading subchunks.
        /// </summary>
        /// <param name="bin">reader</param>
        /// <param name="length">bytes to read.</param>
        /// <returns></returns>
        protected int ContinueSubChunks(BinaryReader bin, int length)
        {
            int eaten = length;
            // The loop keeps reading child chunks until the declared length is used up. A length
            // of 0 reads nothing.
            while (eaten > 0)
            {
                int eaten2;
                ChunkBase.ReadInternal(this, bin, out eaten2);
                eaten -= eaten2;
            }

            // The full length is reported even if the children's sizes do not add up to it
            // exactly.
            return length;
        }

        /// <summary>
        /// Skips the padding bytes at the end of a chunk. Every chunk is padded
        /// to achieve uniform alignement.
        /// </summary>
        /// <param name="bin"></param>
        /// <param name="length"></param>
        /// <param name="eaten"></param>
        /// <returns></returns>
        protected int SkipPendingData(BinaryReader bin, int length, int eaten)
        {
            // Nothing is skipped when eaten already reaches or passes length. The caller gets
            // eaten back, not length.
            if (length - eaten > 0)
            {
                bin.ReadBytes(length-eaten);
            }

            return eaten;
        }

        /// <summary>
        /// Dumps chunk data
        /// </summary>
        /// <param name="writer"></param>
        public void Dump(TextWriter writer)
        {
            Dump(writer, 0);
        }
        /// <summary>
        /// Dumps file-contents.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="indent">character indentation</param>
        private void Dump(TextWriter writer, int indent)
        {
            for (int i = 0; i < indent; i++)
                writer.Write("  ");
            // This writes the subclass's ToString override, one line per chunk, indented two
            // spaces per level.
            writer.WriteLine(this);

            for (int i = 0; i < this.subChunks.Count; i++)
                ((ChunkBase)this.subChunks[i]).Dump(writer, indent + 1);
        }
    }
}
