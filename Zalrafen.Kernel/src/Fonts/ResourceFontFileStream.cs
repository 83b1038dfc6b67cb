//AssetFilter/DirectWrite/Interop/ResourceFontFileStream.cs

using System;

using SharpDX;
using SharpDX.DirectWrite;

namespace Zalrafen.Fonts
{
    // Implementation of IDWriteFontFileStream

    class ResourceFontFileStream : CallbackBase, FontFileStream
    {
        /// <summary>
        /// Holds a whole font file in memory. `ReadFileFragment` moves its position, so all reads
        /// go through that method.
        /// </summary>
        readonly DataStream stream;

        internal ResourceFontFileStream(DataStream stream)
            : base()
        {
            this.stream = stream;
        }

        /// <summary>
        /// Returns a pointer into the in-memory buffer at `fileOffset` without copying, and
        /// `fragmentSize` is not checked here. The lock keeps setting `Position` and reading
        /// `PositionPointer` together, so concurrent calls cannot pick up each other's offsets.
        /// </summary>
        void FontFileStream.ReadFileFragment(out IntPtr fragmentStart, long fileOffset, long fragmentSize, out IntPtr fragmentContext)
        {
            lock (this)
            {
                try
                {
                    fragmentContext = IntPtr.Zero;

                    stream.Position = fileOffset;
                    fragmentStart = stream.PositionPointer;
                }
                catch (Exception ex)
                {
                    Zalrafen.Kernel.VLog.Error(global::SR.DirectWrite_Module, "ResourceFontFileStream.ReadFileFragment failed: " + ex.Message, Zalrafen.Kernel.VPopup.Never);
                    throw;
                }
            }
        }

        /// <summary>
        /// Nothing needs releasing, because fragments point into the stream's own buffer, which
        /// lives until the stream is disposed.
        /// </summary>
        void FontFileStream.ReleaseFileFragment(IntPtr fragmentContext)
        {
            //N.A.
        }

        long FontFileStream.GetFileSize()
        {
            try
            {
                return stream.Length;
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error(global::SR.DirectWrite_Module, "ResourceFontFileStream.GetFileSize() failed: " + ex.Message, Zalrafen.Kernel.VPopup.Never);
                throw;
            }
        }

        /// <summary>
        /// Returns 0 as the write time, since in-memory fonts carry none.
        /// </summary>
        long FontFileStream.GetLastWriteTime()
        {
            return 0;
        }
    }
}
