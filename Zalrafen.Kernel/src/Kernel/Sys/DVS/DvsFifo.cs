/*
 * Wraps a native DVS FIFO handle from dvsoem.dll: the constructor creates the FIFO on an existing
 * device handle, and each method forwards to the matching native function, handing its return code
 * to DvsException.ApiCall. Start and Stop keep a started flag so repeated calls are ignored.
 * Buffers are taken with GetBuffer and returned with PutBuffer, while GetStatus fills
 * DvsFifoStatus for depth checks such as ReduceOutputDepth. Dispose or the finalizer frees the
 * FIFO handle once; the device handle sv is not released here.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys.DVS
{
	/// <summary>
	/// Filled by sv_fifo_status through a ref parameter, so the order, types and count of fields,
	/// padding included, make up the marshalled layout and must not change.
	/// </summary>
	public struct DvsFifoStatus
	{
		int nbuffers;
		int availbuffers;
		int tick;
		int clock_high;
		int clock_low;
		int dropped;
		int clocknow_high;
		int clocknow_low;
		int waitdropped;
		int waitnotintime;
		int audioinerror;
		int videoinerror;
		int displaytick;
		int recordtick;
		int openprogram;
		int opentick;

		int _pad0;
		int _pad1;
		int _pad2;
		int _pad3;
		int _pad4;
		int _pad5;
		int _pad6;
		int _pad7;

		public int Dropped
		{
			get { return this.dropped; }
		}
		public int BuffersCount
		{
			get { return this.nbuffers; }
		}
		public int BuffersAvailable
		{
			get { return this.availbuffers; }
		}
	}

	public class DvsFIFO : IDisposable
	{
		const int SV_FIFO_SANITY_VERSION_DEFAULT = 0;
		const int SV_FIFO_SANITY_VERSION_1 = 1;

		IntPtr sv;
		IntPtr fifo;

		bool started = false;

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_init")]
		static extern int sv_fifo_init(
			IntPtr sv, out IntPtr fifo, int jack, int bshared,
			DvsDmaMode bdma, DvsFifoFlags flagbase, int nframes);

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_free")]
		static extern int sv_fifo_free(IntPtr sv, IntPtr fifo);

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_status")]
		static extern int sv_fifo_status(IntPtr sv, IntPtr fifo, ref DvsFifoStatus fifoInfo);

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_start")]
		static extern int sv_fifo_start(IntPtr sv, IntPtr fifo);

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_startex")]
		static extern int sv_fifo_startex(
			IntPtr sv, IntPtr fifo,
			out int pwhen, out uint pclockhigh, out uint pclocklow, int pspare);


		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_stop")]
		static extern int sv_fifo_stop(IntPtr sv, IntPtr fifo, int flags);

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_reset")]
		static extern int sv_fifo_reset(IntPtr sv, IntPtr fifo);

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_stopex")]
		static extern int sv_fifo_stopex(
			IntPtr sv, IntPtr fifo,
			int flags, out int pwhen, out uint pclockhigh, out uint pclocklow, int pspare);

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_wait")]
		static extern int sv_fifo_wait(IntPtr sv, IntPtr fifo);

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_vsyncwait")]
		static extern int sv_fifo_vsyncwait(IntPtr sv, IntPtr fifo);

		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_sanitylevel")]
		static extern int sv_fifo_sanitylevel(IntPtr sv, IntPtr fifo, int level, int version);


		[DllImport("dvsoem.dll", SetLastError = false, EntryPoint = "sv_fifo_sanitycheck")]
		static extern int sv_fifo_sanitycheck(IntPtr sv, IntPtr fifo);


		public void SetSanityLevel(DvsFifoSanityLevel level)
		{
			DvsException.ApiCall(
				sv_fifo_sanitylevel(sv, fifo, (int)level, SV_FIFO_SANITY_VERSION_1),
				"sv_fifo_sanitylevel failed");
		}

		public bool SanityCheck()
		{
			return SanityCheck(false);
		}

		public bool SanityCheck(bool throwException)
		{
			// Zero means the check passed; the same code becomes the bool result whether or not it
			// is also handed to ApiCall.
			int err = sv_fifo_sanitycheck(sv, fifo);
			if (throwException)
				DvsException.ApiCall(err, "sv_fifo_sanitycheck failed");

			return err == 0;
		}

		/// <summary>
		/// sv is stored as given and reused by every later call; fifo receives the new handle from
		/// sv_fifo_init, with jack.Index choosing the jack and nBuffers passed as the frame count.
		/// </summary>
		public DvsFIFO(
			IntPtr sv,
			DvsJack jack,
			DvsDmaMode dma,
			DvsFifoFlags flags,
			int nBuffers)
		{
			this.sv = sv;

			DvsException.ApiCall(
				sv_fifo_init(sv, out fifo, jack.Index, false ? 1 : 0, dma, flags, nBuffers),
				"sv_fifo_init failed");
		}


		public DvsFifoStatus GetStatus()
		{
			DvsFifoStatus info = new DvsFifoStatus();
			DvsException.ApiCall(sv_fifo_status(sv, fifo, ref info), "sv_fifo_status failed");

			return info;
		}

		public void Start()
		{
			if (started)
				return;

			DvsException.ApiCall(sv_fifo_start(sv, fifo), "sv_fifo_start failed");

			started = true;
		}

		public void Reset()
		{
			DvsException.ApiCall(sv_fifo_reset(sv, fifo), "sv_fifo_reset failed");
		}

		public void Stop(bool flush)
		{
			if (!started)
				return;

			// flush selects a nonzero flag value for sv_fifo_stop; otherwise no flags are passed.
			int flags = flush ? 16 : 0;
			DvsException.ApiCall(sv_fifo_stop(sv, fifo, flags), "sv_fifo_stop failed");
			started = false;
		}

		public void Wait()
		{
			DvsException.ApiCall(sv_fifo_wait(sv, fifo), "sv_fifo_wait failed");
		}

		public void VSyncWait()
		{
			DvsException.ApiCall(sv_fifo_vsyncwait(sv, fifo), "sv_fifo_vsyncwait failed");
		}

		/// <summary>
		/// The buffer works on this FIFO's sv and fifo handles, which Dispose invalidates.
		/// </summary>
		public DvsBuffer GetBuffer(DvsFifoFlags flags, bool throwOnError)
		{
			return new DvsBuffer(sv, fifo, flags, throwOnError);
		}

		public void PutBuffer(DvsBuffer buffer)
		{
			buffer.PutBuffer();
		}

		/// <summary>
		/// Blocks until the buffers in use, BuffersCount minus BuffersAvailable, number at most
		/// depth, waiting one vertical sync between polls, and returns that count. Example: 8
		/// buffers with 2 available gives 6; with depth 4 it keeps waiting until at least 4 are
		/// available.
		/// </summary>
		public int ReduceOutputDepth(int depth)
		{
			while (true)            
			{
				DvsFifoStatus s = GetStatus();
				int d = s.BuffersCount - s.BuffersAvailable;

				if (d <= depth)
					return d;

				VSyncWait();
			}
		}


		#region public void Dispose()
		~DvsFIFO()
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
			// Zeroing fifo after freeing stops a second Dispose or the finalizer from freeing it
			// again; exceptions from the native call are swallowed so the finalizer does not
			// throw.
			if (fifo != IntPtr.Zero)
			{
				try { sv_fifo_free(sv, fifo); }
				catch { }
				fifo = IntPtr.Zero;
			}
		}
		#endregion
	} // class DvsFIFO
}
