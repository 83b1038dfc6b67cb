using SlimDX;
using SlimDX.Direct3D9;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Vertex buffer that keeps in mind the stride and fixed FVF of its vertices
    /// </summary>
    public class VertexBufferWithStride : VertexBuffer
    {
        private int stride;
        public int Stride { get { return stride; } }

        private VertexFormat fvf;
        public VertexFormat FVF { get { return fvf; } }

        /// <summary>
        /// The byte size is stride times count; a 32-byte stride with 100 elements gives 3200. The
        /// int product can overflow for large buffers.
        /// </summary>
        public VertexBufferWithStride(Device device, int stride, int elementCount, Usage usage, VertexFormat format, Pool pool)
            : base(device, stride * elementCount, usage, format, pool)
        {
            fvf = format;
            this.stride = stride;
        }
    }
}
