using System;
using System.IO;

namespace Zalrafen.Import._3DS
{
    /// <summary>
    /// Class handles unknown chunks.
    /// </summary>
    [Chunk(0x0000)]
    public class UnknownChunk:ChunkBase
    {
        /// <summary>
        /// holds the chunk-id
        /// </summary>
        private int chunk;
        /// <summary>
        /// holds the raw chunk-data
        /// </summary>
        private byte[] rawData;

        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="chunk"></param>
        public UnknownChunk(int chunk)
        {
            this.chunk = chunk;
        }

        /// <summary>
        /// Reads the chunk-data
        /// </summary>
        /// <param name="bin"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        protected override int ReadData(BinaryReader bin, int length)
        {
            if (length > 0)
            {
                this.rawData = bin.ReadBytes(length);
            }
            else
            {
                this.rawData = new byte[0];
            }

            return length;
        }

        public override string ToString()
        {
            return String.Format("Unknown 0x{0:x}: ({1} bytes)", this.chunk, this.rawData.Length);
        }

    }
}
