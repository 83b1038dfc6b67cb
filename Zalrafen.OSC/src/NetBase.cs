/*
 * Provides the dispose pattern as a base: Dispose() and the finalizer both route into the
 * overridable Dispose(bool), passing true from Dispose and false from the finalizer.
 */
using System;
using System.Net.Sockets;

namespace Zalrafen.OSC
{
	// --------------------------------------------------------
	public class NetBase : IDisposable
	{
		// --------------------------------------------------------
		protected NetBase ()
		{
		}

		// --------------------------------------------------------
		~NetBase()
		{
			Dispose (false);
		}

		// --------------------------------------------------------
		public void Dispose ()
		{
			Dispose (true);
			// Skips the finalizer once explicit disposal has run.
			GC.SuppressFinalize (this);
		}

		// --------------------------------------------------------
		protected virtual void Dispose(bool disposing)
		{
		}

	} //..end of class NetBase

}//.. end namespace
