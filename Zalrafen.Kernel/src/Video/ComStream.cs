/*
 * Exposes a .NET Stream as a COM IStream: Read, Write, Seek and SetSize forward to the inner
 * stream, the other members do nothing, Clone returns null and Stat an empty STATSTG.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace Zalrafen.Video
{
	internal class ComStream : System.Runtime.InteropServices.ComTypes.IStream, IDisposable
	{
		Stream inner;

		#region Constructor/Destructor

		public ComStream(Stream inner)
		{
			this.inner = inner;
		}

		~ComStream()		                      
		{                                      
			Dispose();
		}

		#region IDisposable Members

		public void Dispose()
		{
			inner.Close();
		}

		#endregion

		#endregion

		#region IStream Members

		public void Commit(int grfCommitFlags)
		{
		}

		public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm)
		{
			ppstm = null;
		}

		public void LockRegion(long libOffset, long cb, int dwLockType)
		{
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			// The COM origin values 0, 1 and 2 match SeekOrigin Begin, Current and End, so a plain
			// cast works; the new position is written only when a pointer is given.
			long o = inner.Seek(dlibMove, (SeekOrigin)dwOrigin);
			if (plibNewPosition != IntPtr.Zero)
				Marshal.WriteInt64(plibNewPosition, o);
		}

		public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
		}

		public void Revert()
		{
		}

		public void Write(Byte[] pv, int cb, IntPtr pcbWritten)
		{
			// Reports cb as written, since Stream.Write either writes everything or throws.
			inner.Write(pv, 0, cb);
			if (pcbWritten != IntPtr.Zero)
				Marshal.WriteInt32(pcbWritten, cb);
		}
		public void UnlockRegion(long libOffset, long cb, int dwLockType)
		{
			return;
		}
		public void SetSize(long libNewSize)
		{
			inner.SetLength(libNewSize);
		}

		public void Read(Byte[] pv, int cb, IntPtr pcbRead)
		{
			// Unlike Write, the reported count is what Read actually returned, which may be below
			// cb near the end of the stream.
			int r = inner.Read(pv, 0, cb);
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt32(pcbRead, r);
		}

		public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
		{
			pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
		}

		#endregion
	}

}
