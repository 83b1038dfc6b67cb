// Stand-in for the native video bridge (Zalrafen.Video.Native) behind the Blackmagic DeckLink board:
// the DirectShow frame source that the board fills with rendered frames. There is no native bridge
// and no DeckLink device: no frame source is created, and its buffers are empty.
using System;

namespace Zalrafen.Video
{
    public static class Native
    {
        /// <summary>Would create the DirectShow frame source with the given number of buffers; there is none.</summary>
        public static object CreateDecklinkFrameSource(int bufferCount, out IntPtr source)
        {
            source = IntPtr.Zero;
            return null;
        }

        /// <summary>Hands out a free frame buffer (0 = got one); with no source the buffer is empty.</summary>
        public static int GetFrameBuffer(IntPtr source, ref IntPtr buffer, ref int totalBytes)
        {
            buffer = IntPtr.Zero;
            totalBytes = 0;
            return 0;
        }

        /// <summary>Gives a filled buffer back to the frame source; with no source there is nothing to deliver.</summary>
        public static void Deliver(IntPtr source, IntPtr buffer) { }
    }
}
