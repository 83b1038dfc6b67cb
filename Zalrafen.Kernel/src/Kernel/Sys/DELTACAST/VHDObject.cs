/*
 * Base for native-handle owners, giving a one-time dispose path, disposed checks and
 * Disposing/Disposed events around the release of native resources.
 */
using System;

namespace Zalrafen.Kernel.Sys.DELTACAST
{
	class VHDObject : IDisposable
	{
		string className;
		bool isDisposed;
		public VHDObject(string className)
		{
			this.className = className;
		}

		public bool IsDisposed { get { return isDisposed; } }

		public event EventHandler Disposing;
		public event EventHandler Disposed;

		protected void CheckDisposed()
		{
			if (isDisposed)
				throw new ObjectDisposedException(className);
		}

		~VHDObject()
		{
			// The finalizer passes false, so FreeUnmanaged still runs but neither event is raised.
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (isDisposed)
				return;
			// The flag is set before any work, so re-entrant or repeated calls return at once and
			// FreeUnmanaged runs at most once.
			isDisposed = true;

			if (disposing && Disposing != null)
				Disposing(this, EventArgs.Empty);

			FreeUnmanaged();

			if (disposing && Disposed != null)
				Disposed(this, EventArgs.Empty);
		}

		/// <summary>
		/// Subclasses override this to release native resources; it runs on both the Dispose and
		/// the finalizer paths.
		/// </summary>
		protected virtual void FreeUnmanaged()
		{
		}
	}
}
