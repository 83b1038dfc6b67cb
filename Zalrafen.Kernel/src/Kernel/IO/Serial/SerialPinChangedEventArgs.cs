/*
 * Carries the SerialPinChange code of a pin-change notification; only this assembly constructs it,
 * and EventType returns that code unchanged.
 */
using System;

namespace Zalrafen.Kernel.IO.Serial 
{	
    public class SerialPinChangedEventArgs : EventArgs
    {
		private SerialPinChange pinChanged;
	
	/// <include file='doc\SerialPinChangeEventArgs.uex' path='docs/doc[@for="SerialPinChangeEventArgs.EventType"]/*' />
		public SerialPinChange EventType
		{
			get
			{
				return pinChanged;
			}
		}
		
		internal SerialPinChangedEventArgs(SerialPinChange eventCode) 
		{
			pinChanged = eventCode;
			
		}
	}
}
