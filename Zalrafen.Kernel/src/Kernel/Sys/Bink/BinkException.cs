/*
 * Exception for Bink failures; the parameterless constructor takes its message from the native
 * library's BinkGetError, marshalled as an ANSI string.
 */
using System;

namespace Zalrafen.Kernel.Sys.Bink
{
	/// <summary>
	/// Class for Handling Bink Errors
	/// </summary>
	public class BinkException : Exception
	{
		[System.Runtime.InteropServices.DllImport("binkw32")]
		[return : System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
		private static extern string BinkGetError();

		public BinkException() : base(BinkGetError()) {}
		public BinkException(string message) : base(message) {}
	}
}
