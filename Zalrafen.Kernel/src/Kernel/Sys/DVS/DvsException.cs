/*
 * Wraps nonzero return codes of the native dvsoem library in an exception whose message adds the
 * library's own error text.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys.DVS
{
	public class DvsException: Exception
	{
		private int errorCode;

		public int ErrorCode { get { return errorCode;	} }

		[DllImport("dvsoem.dll")]
		private static extern IntPtr sv_geterrortext (int errorCode);

		private static string _sv_geterrortext (int errorCode)
		{
			IntPtr text = sv_geterrortext (errorCode);
			if (text != IntPtr.Zero) return Marshal.PtrToStringAnsi (text);
			return "Unknown";
		}

		/// <summary>
		/// For message "open" and code 5 the text reads "open ExitCode=5: " followed by the native
		/// text, or "Unknown" when the library returns a null pointer.
		/// </summary>
		public DvsException(
			int errorCode,
			string message) :
				base(string.Format("{0} ExitCode={1}: {2}",
					message, errorCode, _sv_geterrortext (errorCode)))
		{
			this.errorCode = errorCode;
		}

		public static void ApiCall(int exitCode, string message)
		{
			if (exitCode != 0) throw new DvsException (exitCode, message);
		}
	}
}
