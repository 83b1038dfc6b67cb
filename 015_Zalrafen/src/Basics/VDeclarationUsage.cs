using System;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Vertex Format bitmask.
    /// </summary>
    /// <remarks>
    /// Used to define a vertex format. (See <see cref="Zalrafen.Kernel.Gfx.VMesh.Declaration">VMesh.Declaration</see>). 
    /// </remarks>
    [Flags]
    public enum VDeclarationUsage
    {
        /// <summary>
        /// Vertex is a position element.
        /// </summary>
        Position = 0x01,
        /// <summary>
        /// Vertex is a normal vector element.
        /// </summary>
        Normal = 0x02,
        /// <summary>
        /// Vertex is a texture coordinate element.
        /// </summary>
        TextureCoordinate = 0x04,
        /// <summary>
        /// Vertex is a tangent element.
        /// </summary>
        Tangent = 0x08,
        /// <summary>
        /// Vertex is a binormal element.
        /// </summary>
        Binormal = 0x010
    }
}
