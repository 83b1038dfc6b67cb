using System;


namespace Zalrafen.Import._3DS
{
	/// <summary>
    /// Custom attribute which is used to store wich chunk-id
    /// has to be mapped to which chunk-class-type
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
    public class ChunkAttribute : System.Attribute
    {
        /// <summary>
        /// holds chunk-id
        /// </summary>
        private int chunk;
        /// <summary>
        /// returns chunk-id
        /// </summary>
		public int Chunk
		{
			get { return this.chunk; }
		} 

        /// <summary>
        /// ctor.
        /// </summary>
		/// <param name="chunk">chunk-id</param>
        public ChunkAttribute(int chunk)
        {
            this.chunk = chunk;
        }

        /// <summary>
        /// custom equals impl.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Equality depends only on the chunk id, so attributes on different classes with the
            // same id compare equal.
            ChunkAttribute attrib = obj as ChunkAttribute;
            if (attrib != null)
            {
                return attrib.chunk == this.chunk;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The id itself serves as the hash, which matches Equals comparing only the id.
            return this.chunk;
        }
    }
}
