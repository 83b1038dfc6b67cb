/*
 * Declares the exception that the OSC code throws for a malformed packet, a bad address or an
 * argument type it cannot send, and the delegate signatures for handlers of dispatched messages,
 * bundles and elements.
 */
using System;

namespace Zalrafen.OSC
{
	// --------------------------------------------------------
	public class OscException : Exception
	{
		public OscException (string message)
			: base (message)
		{
		}

		public OscException (string message, Exception innerException)
			: base (message, innerException)
		{
		}

	} //..end of class OscException


	// The events of OscDispatcher.
	public delegate void OscMessagetHandler (OscDispatcher dispatcher, OscMessage message, NetReader netReader);
	public delegate void OscBundleHandler (OscDispatcher dispatcher, OscBundle bundle);
	public delegate void OscElementHandler (OscDispatcher dispatcher, OscElement element);
	public delegate void OscElementHandlerEx (OscDispatcher dispatcher, OscElement element, NetReader netReader);

}//.. end namespace
