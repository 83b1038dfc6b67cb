using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Zalrafen.Kernel.Sys.Matrox
{
	/// <summary>
	/// Wraps a native wait handle.
	/// </summary>
	public class NativeWaitHandle : WaitHandle
	{
		/// <summary>
		/// Initializes a new instance of <see cref="NativeWaitHandle"/> with a handle.
		/// </summary>
		/// <param name="handle">The native wait handle.</param>
		public NativeWaitHandle(IntPtr handle)
		{
			// ownsHandle is false, so the SafeWaitHandle never closes the native handle. The
			// native side keeps ownership and must outlive this wrapper.
			base.SafeWaitHandle = new SafeWaitHandle(handle, false);
		}

		/// <summary>
		/// Dispose the object.
		/// </summary>
		protected override void Dispose(bool explicitDisposing)
		{ }
	}
}
