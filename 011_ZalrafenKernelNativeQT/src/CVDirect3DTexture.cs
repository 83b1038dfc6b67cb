using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Native.QT
{
    public class CVDirect3DTexture
    {
        public static unsafe ulong GetCurrentHostTime()
        {
            ulong h = Module1.CVGetCurrentHostTime();
            return h;
        }
        public static unsafe double GetHostClockFrequency()
        {
            double h = Module1.CVGetHostClockFrequency();
            return h;
        }
        public static unsafe IntPtr GetName(IntPtr ptr)
        {
            IntPtr h;
            // The native handle is wrapped as an IntPtr so callers need no unsafe code.
            var q = new IntPtr(Module1.CVDirect3DTextureGetName(ptr.ToPointer()));
            h = q;
            return h;
        }
        public static unsafe void Release(IntPtr image)
        {
            // The image pointer must not be used after this call.
            Module1.CVDirect3DTextureRelease(image.ToPointer());
        }
        /// <summary>
        /// The bool is marshalled as a single byte to callers across the interop boundary.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool IsFlipped(IntPtr image)
        {
            bool h;
            // A nonzero native result counts as flipped; comparing against default(bool) leaves
            // that value unchanged.
            var r = Module1.CVDirect3DTextureIsFlipped(image.ToPointer()) != 0;
            h = r != default(bool);
            return h;
        }
    }
}
