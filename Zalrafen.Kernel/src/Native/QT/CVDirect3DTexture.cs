/*
 * Static wrappers forward host-clock queries and texture calls to Module1 functions, passing each
 * IntPtr handle as a raw pointer and wrapping any returned native pointer back into an IntPtr.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Native.QT
{
    public class CVDirect3DTexture
    {
        public static unsafe ulong GetCurrentHostTime()
        {
            return Module1.CVGetCurrentHostTime();
        }
        public static unsafe double GetHostClockFrequency()
        {
            return Module1.CVGetHostClockFrequency();
        }
        public static unsafe IntPtr GetName(IntPtr ptr)
        {
            return new IntPtr(Module1.CVDirect3DTextureGetName(ptr.ToPointer()));
        }
        public static unsafe void Release(IntPtr image)
        {
            Module1.CVDirect3DTextureRelease(image.ToPointer());
        }
        /// <summary>
        /// U1 marshals the returned bool as a single byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool IsFlipped(IntPtr image)
        {
            // A nonzero native result counts as flipped.
            return Module1.CVDirect3DTextureIsFlipped(image.ToPointer()) != 0;
        }
    }
}
