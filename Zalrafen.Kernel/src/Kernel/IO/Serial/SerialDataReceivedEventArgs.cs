/*
 * Carries the SerialData code of a data-received notification; only this assembly can construct
 * it, and EventType returns the code unchanged.
 */
namespace Zalrafen.Kernel.IO.Serial
{
    using System;

    public class SerialDataReceivedEventArgs : EventArgs
    {
	internal SerialData receiveType;

	internal SerialDataReceivedEventArgs(SerialData eventCode)
            {

		receiveType = eventCode;
	    }

	/// <include file='doc\SerialDataReceivedEventArgs.uex' path='docs/doc[@for="SerialDataReceivedEventArgs.EventType"]/*' />
	public SerialData EventType
	    {
		get {
		    return receiveType;
		}
	    }
    }
}
