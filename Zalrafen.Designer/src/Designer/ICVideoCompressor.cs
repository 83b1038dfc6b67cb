/*
 * Wraps a video compressor handle opened through msvfw32.dll in compress mode, and exposes its
 * about and configure dialogs and its opaque state bytes through ICSendMessage. Each constructor
 * opens the handle, the other members send messages on it, and Dispose or the finalizer closes it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
    public class ICVideoCompressor : IDisposable
    {
		private ICInfo	info;
		private IntPtr  hic;

		[DllImport("msvfw32.dll")]
		private static extern IntPtr	ICOpen(ICType type, IntPtr handler, ICMode mode);
		[DllImport("msvfw32.dll")]
		private static extern int		ICClose(IntPtr hic);
		[DllImport("msvfw32.dll")]
		private static extern int		ICSendMessage(IntPtr hic, int msg, int dw1, int dw2);
		[DllImport("msvfw32.dll")]
		private static extern int		ICSendMessage(IntPtr hic, int msg, IntPtr ptr, int dw2);
		[DllImport("msvfw32.dll")]
		private static extern int		ICSendMessage(IntPtr hic, int msg,
			[MarshalAs(UnmanagedType.LPArray),In, Out]  byte[] state, int dw2);

		public ICInfo	Info
		{
			get
			{
				return info;
			}
		}
		public bool	CanAbout
		{
			get
			{
				// Probe call with -1 and 1; a zero return is taken to mean the dialog is
				// supported.
				return (ICSendMessage(hic, 0x5000+11, -1, 1) == 0);
			}
		}
		public void	ShowAbout(IWin32Window owner)
		{
			if (!CanAbout)
				return;
			// A null owner sends IntPtr.Zero as the parent window.
			ICSendMessage(hic, 0x5000+11, 
				owner == null ? IntPtr.Zero : owner.Handle, 0);
		}
		public bool	CanConfigure
		{
			get
			{
				return (ICSendMessage(hic, 0x5000+10, -1, 1) == 0);
			}
		}
		public void	ShowConfigure(IWin32Window owner)
		{
			if (!CanConfigure)
				return;

			ICSendMessage(hic, 0x5000+10, 
				owner == null ? IntPtr.Zero : owner.Handle, 0);
		}
		public byte[]	State
		{
			get 
			{
				// get size
				int s = ICSendMessage(hic, 0x5000+0, 0, 0);
				if (s > 0)
				{
					byte[]  b = new byte[s];
					int r = ICSendMessage(hic, 0x5000 + 0, b, s);
					if (r < 0)
						throw new Exception("couldn't get state");

					return b;
				}
				return null;
			}
			set 
			{
				int s = ICSendMessage(hic, 0x5000+0, 0, 0);
				// A null value, or one whose length differs from the current size, is ignored
				// without an error.
				if (s > 0 && value != null && value.Length == s)
				{
					int r = ICSendMessage(hic, 0x5000 + 1, value, s);
					if (r < 0)
						throw new Exception("couldn't set state");
				}
			}
		}

		public ICVideoCompressor(ICInfo info)
		{
			this.info = info;
			this.hic = ICOpen(ICType.Video, info.fccHandler, ICMode.Compress);
		}

		public ICVideoCompressor(IntPtr fcc, int width, int height, bool alpha)
		{
			// Looks up the handler info by fcc in a collection built for this width, height and
			// alpha.
			this.info = new ICVideoCompressionInfoCollection(width, height, alpha)[fcc];
			this.hic = ICOpen(ICType.Video, info.fccHandler, ICMode.Compress);
		}

		~ICVideoCompressor ()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (this.hic != IntPtr.Zero)
			{
                ICClose(hic);
                // Zeroing the handle keeps a second Dispose or the finalizer from closing it
                // again.
                this.hic = IntPtr.Zero;
			}
		}
    }
}
