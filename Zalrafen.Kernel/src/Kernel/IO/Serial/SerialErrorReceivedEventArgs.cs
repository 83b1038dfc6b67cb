/*
 * Carries the SerialError code of an error notification; only this assembly constructs it, and
 * EventType returns that code unchanged.
 */
using System;

namespace Zalrafen.Kernel.IO.Serial
{
	
    public class SerialErrorReceivedEventArgs : EventArgs {
	private SerialError errorType;

	/// <include file='doc\SerialErrorReceivedEventArgs.uex' path='docs/doc[@for="SerialErrorReceivedEventArgs.EventType"]/*' />
	public SerialError EventType
	    {
	    get {
		return errorType;
	    }    	
	}

	internal SerialErrorReceivedEventArgs(SerialError eventCode)
	    {
		errorType = eventCode;
	    }
    }
}
