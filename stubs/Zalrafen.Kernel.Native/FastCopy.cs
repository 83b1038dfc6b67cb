// Stand-in for the native assembly's memory copy (Zalrafen.Kernel.Native.FastCopy): copies the bytes for real.
using System;

namespace Zalrafen.Kernel.Native
{
    public static class FastCopy
    {
        /// <summary>Copies bytes from src to dst (the regions must not overlap).</summary>
        public static unsafe void Copy(IntPtr dst, IntPtr src, int bytes)
        {
            if (bytes > 0) Buffer.MemoryCopy((void*)src, (void*)dst, bytes, bytes);
        }
    }
}
