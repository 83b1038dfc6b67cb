/*
 * Adapts a .NET Stream to the COM UCOMIStream interface, forwarding reads, writes, seeks and
 * resizing to the wrapped stream and writing counts or positions back through caller pointers only
 * when they are non-zero. Disposing or finalizing closes the wrapped stream.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Zalrafen.Video
{
    class ComStream : UCOMIStream, IDisposable
    {
        System.IO.Stream inner;

        public ComStream(System.IO.Stream inner)
        {
            this.inner = inner;
        }

        ~ComStream()
        {
            Dispose();
        }

        public void Dispose()
        {
            inner.Close();
        }

        #region UCOMIStream Members

        public void Commit(int grfCommitFlags)
        {
        }

        public void Clone(out UCOMIStream ppstm)
        {
            ppstm = null;
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // COM seek origins 0, 1 and 2 line up with SeekOrigin Begin, Current and End, so the
            // cast maps, say, 2 to End.
            long result = this.inner.Seek(dlibMove, (System.IO.SeekOrigin)dwOrigin);
            
            if(plibNewPosition != IntPtr.Zero)
                Marshal.WriteInt64(plibNewPosition, result);            
        }

        public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
        }

        public void Revert()
        {
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            // Stream.Write writes every byte or throws, so cb is reported as the count written.
            this.inner.Write(pv, 0, cb);

            if(pcbWritten != IntPtr.Zero)
                Marshal.WriteInt32(pcbWritten, cb);
            
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
        }

        public void SetSize(long libNewSize)
        {
            this.inner.SetLength(libNewSize);
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // Read may return fewer than cb bytes, and zero at the end of the stream, so the
            // actual count is reported.
            int read = this.inner.Read(pv, 0, cb);

            if(pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, read);
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG();                             
        }

        #endregion
    }
}
