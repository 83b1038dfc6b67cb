using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Engine
{
    /// <summary>
    /// One triangle of an index buffer in IndexFormat.Triangle32: three 32-bit vertex indices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IndexTriangle32
    {
        public uint i0, i1, i2;

        public IndexTriangle32(uint i0, uint i1, uint i2)
        {
            this.i0 = i0;
            this.i1 = i1;
            this.i2 = i2;
        }
    }
}
