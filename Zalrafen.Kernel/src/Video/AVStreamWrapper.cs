/*
 * Adapts a .NET Stream to the read and seek callbacks that the native player in ClipEngine.FFAPI
 * calls. The constructor binds two Cdecl delegates to ReadPacket and Seek, and ReadProc and
 * SeekProc turn them into native function pointers. A caller puts those pointers into a player
 * config. It must keep the wrapper alive while the player can call back, and dispose it
 * afterwards, which also disposes the wrapped stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalrafen.Video
{
    public class AVStreamWrapper : IDisposable
    {
        protected Stream Stream;
        /// <summary>
        /// These delegates are held in fields because a pointer from GetFunctionPointerForDelegate
        /// does not keep its delegate alive. Without the fields, the collector could free a
        /// delegate while native code still calls through the pointer.
        /// </summary>
        private read_packet OnReadPacket;
        private seek OnSeekPacket;
        private const uint AVERROR_EOF = 0xdfb9b0bb;

        public AVStreamWrapper(Stream stream)
        {
            Stream = stream;

            OnReadPacket = new read_packet(ReadPacket);
            OnSeekPacket = new seek(Seek);
        }

        public IntPtr ReadProc
        {
            get { return Marshal.GetFunctionPointerForDelegate(OnReadPacket); }
        }

        public IntPtr SeekProc
        {
            get { return Marshal.GetFunctionPointerForDelegate(OnSeekPacket); }
        }

        enum SEEK
        {
            SET = 0,
            CUR = 1,
            END = 2,
            AVSIZE = 0x10000, /** Passing this flag as the "whence" parameter to a seek function causes it to
                                      return the filesize without seeking anywhere. Supporting this is optional.
                                      If it is not supported then the seek function will return <0. */
        }

        //int (*read_packet)(void *opaque, uint8_t *buf, int buf_size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int read_packet(IntPtr opaque, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buf, int buf_size);

        //int64_t (*seek)(void *opaque, int64_t offset, int whence);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int64 seek(IntPtr opaque, Int64 offset, int whence);

        /// <summary>
        /// Copies up to buf_size bytes into buf and returns the count read. A read of 0 bytes is
        /// reported as AVERROR_EOF. The unchecked cast is needed because the constant lies outside
        /// int's range as a uint. Any exception from the stream is swallowed and reported as -1.
        /// </summary>
        private int ReadPacket(IntPtr opaque, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buf, int buf_size)
        {
            int ret = -1;
            try
            {
                ret = Stream.Read(buf, 0, buf_size);
                if (ret == 0)
                    ret = unchecked((int)AVERROR_EOF);
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Returns the new position, or the stream length for AVSIZE. It returns -1 when the stream
        /// cannot seek, when the stream throws, or when whence matches none of the four enum
        /// values, so a whence with extra flag bits falls through to -1.
        /// </summary>
        private Int64 Seek(IntPtr opaque, Int64 offset, int whence)
        {
            Int64 ret = -1;
            try
            {
                if (Stream.CanSeek)
                {
                    switch ((SEEK)whence)
                    {
                        case SEEK.SET: ret = Stream.Seek(offset, SeekOrigin.Begin); break;
                        case SEEK.CUR: ret = Stream.Seek(offset, SeekOrigin.Current); break;
                        case SEEK.END: ret = Stream.Seek(offset, SeekOrigin.End); break;
                        case SEEK.AVSIZE: ret = Stream.Length; break;
                    }
                }
            }
            catch { ret = -1; }
            return ret;
        }

        /// <summary>
        /// Disposing the wrapper disposes the stream it was given, so the wrapper takes ownership
        /// of it.
        /// </summary>
        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}
