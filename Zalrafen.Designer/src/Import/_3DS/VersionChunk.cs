using System;

using System.IO;

namespace Zalrafen.Import._3DS
{
	/// <summary>
	/// Implements the VERSION3DS (0x0002) chunk. 
	/// Description: This gives the version of the .3ds file. It is an int 32. 
	/// Chunk is found under MAIN3DS (0x4D4D). The opposite is .prj.
	/// </summary>
	[Chunk(0x0002)]
	public class VersionChunk:ChunkBase
	{
		/// <summary>
		/// hold the version.
		/// </summary>
		private int version;
	
		/// <summary>
		/// ctor.
		/// </summary>
		public VersionChunk()
		{
		}

		/// <summary>
		/// Implements ChunkBase.ReadData()
		/// </summary>
		/// <param name="bin"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		protected override int  ReadData(BinaryReader bin, int length)
		{
			// eat one int
			this.version = bin.ReadInt32();
			// Only the 4-byte version is read here, whatever the chunk's length.
			return 4;
		}

		public override string  ToString()
		{
			// Dump prints this text for the chunk.
			return String.Format("Version {0}", this.version);
		}


    }
}
