/*
 * Collects the Win32 plumbing for a serial port: sequential-layout structs mirroring the kernel32
 * communication structures, P/Invoke declarations for opening, configuring, reading, writing and
 * purging a comm handle, and helpers that turn failures into .NET exceptions. Native calls are
 * declared with SetLastError, so after a failed call a caller can use WinIOError. That method
 * reads the last error and picks an exception type. Codes it does not map get system message text
 * from FormatMessage plus an HRESULT built by MakeHRFromErrorCode. All other messages are fixed
 * key-like strings passed as they are.
 */
namespace Zalrafen.Kernel.IO.Serial
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Runtime.Versioning;
    using System.Security;
    using System.Security.Permissions;
    using System.Text;
    using System.Threading;

    internal class SerialInterop
    {

	/// <summary>
	/// Marshaled field by field in declaration order, so the order and widths must match the native
	/// structure that GetCommProperties fills.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	    internal struct COMMPROP
	    {
		public ushort wPacketLength;
		public ushort wPacketVersion;
		public int dwServiceMask;
		public int dwReserved1;
		public int dwMaxTxQueue;
		public int dwMaxRxQueue;
		public int dwMaxBaud;
		public int dwProvSubType;
		public int dwProvCapabilities;
		public int dwSettableParams;
		public int dwSettableBaud;
		public ushort wSettableData;
		public ushort wSettableStopParity;
		public int dwCurrentTxQueue;
		public int dwCurrentRxQueue;
		public int dwProvSpec1;
		public int dwProvSpec2;
		public char wcProvChar;
	    }

	[StructLayout(LayoutKind.Sequential)]
	    internal struct COMMTIMEOUTS
	    {
		public int ReadIntervalTimeout;
		public int ReadTotalTimeoutMultiplier;
		public int ReadTotalTimeoutConstant;
		public int WriteTotalTimeoutMultiplier;
		public int WriteTotalTimeoutConstant;
	    }

	/// <summary>
	/// Flags holds the native structure's bit fields packed into one uint; cbInQue and cbOutQue are
	/// the byte counts waiting in the input and output queues.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	    internal struct COMSTAT
	    {
		public uint Flags;
		public uint cbInQue;
		public uint cbOutQue;
	    }

	/// <summary>
	/// Flags likewise packs the native bit fields into one uint, and DCBlength is the structure's
	/// own size, which the native side expects to be set.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	    internal struct DCB
	    {
		public uint DCBlength;
		public uint BaudRate;
		public uint Flags;
		public ushort wReserved;
		public ushort XonLim;
		public ushort XoffLim;
		public byte ByteSize;
		public byte Parity;
		public byte StopBits;
		public byte XonChar;
		public byte XoffChar;
		public byte ErrorChar;
		public byte EofChar;
		public byte EvtChar;
		public ushort wReserved1;
	    }



	/// <summary>
	/// This helper and the next few always throw, so a call to one ends the caller's path.
	/// </summary>
	internal static void EndOfFile()
	    {

		throw new EndOfStreamException("IO_EOF_ReadBeyondEOF");
	    }

	internal static void EndReadCalledTwice()
	    {
		throw new ArgumentException("InvalidOperation_EndReadCalledMultiple");
	    }
	internal static void EndWriteCalledTwice()
	    {
		throw new ArgumentException("InvalidOperation_EndWriteCalledMultiple");
	    }
	internal static void FileNotOpen()
	    {
		throw new ObjectDisposedException(null, "Port_not_open");
	    }
	/// <summary>
	/// Asks the system for the text of errorCode into a 512-character buffer. FormatMessage returns
	/// the count of characters written, and zero means no text was found, which leads to the
	/// fallback message with the numeric code.
	/// </summary>
	internal static string GetMessage(int errorCode)
            {
                const int FORMAT_MESSAGE_IGNORE_INSERTS  = 0x00000200;
                const int FORMAT_MESSAGE_FROM_SYSTEM     = 0x00001000;
                const int FORMAT_MESSAGE_ARGUMENT_ARRAY  = 0x00002000;

		StringBuilder sb = new StringBuilder(512);
		// With FROM_SYSTEM the source handle is unused, and language 0 lets the system choose.
		// IGNORE_INSERTS leaves any placeholders in the text as they are, since no arguments are
		// passed.
		if (FormatMessage(FORMAT_MESSAGE_IGNORE_INSERTS | FORMAT_MESSAGE_FROM_SYSTEM |FORMAT_MESSAGE_ARGUMENT_ARRAY, new HandleRef(null, (IntPtr)0),errorCode,0,sb, sb.Capacity, (IntPtr)0) != 0)
		    {
			return sb.ToString();
		    }
		return "IO_UnknownError "+errorCode.ToString();
	    }


	[DllImport("kernel32.dll", EntryPoint="FormatMessage", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern int FormatMessage(int dwFlags, HandleRef lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr arguments);

	/// <summary>
	/// OR-ing in -2147024896 (0x80070000) sets the failure bit and the Win32 facility, so error
	/// code 5 becomes 0x80070005.
	/// </summary>
	internal static int MakeHRFromErrorCode(int errorCode)
	    {
		return ((-2147024896 | errorCode));
	    }

	/// <summary>
	/// Reads the last Win32 error first, so it must be called straight after the failed native
	/// call, before anything else can overwrite that value.
	/// </summary>
	internal static void WinIOError()
	    {
		int errorCode = Marshal.GetLastWin32Error();
		WinIOError(errorCode, string.Empty);
	    }

	internal static void WinIOError(string str)
	    {
		int errorCode = Marshal.GetLastWin32Error();
		WinIOError(errorCode, str);
	    }

	internal static void WinIOError(int errorCode, string str)
	    {
		// Each branch throws, so this overload never returns normally. str must be non-null
		// because its Length is read; the two overloads above pass string.Empty. Codes 2 and 3
		// give a port-not-found IOException, 5 an UnauthorizedAccessException, 32 a
		// sharing-violation IOException and 0xce a PathTooLongException, each adding str when it
		// is not empty.
		switch (errorCode)
		    {
		    case 2:
		    case 3:
			if (str.Length == 0)
			    {
				throw new IOException("IO_PortNotFound");
			    }
			throw new IOException("IO_PortNotFoundFileName "+str);

		    // Code 4 shares the default path, which yields system message text and an HRESULT; for
		    // example, code 4 yields HRESULT 0x80070004.
		    case 4:
		    default:
			throw new IOException(GetMessage(errorCode), MakeHRFromErrorCode(errorCode));

		    case 5:
			if (str.Length == 0)
			    {
				throw new UnauthorizedAccessException("UnauthorizedAccess_IODenied_NoPathName");
			    }
			throw new UnauthorizedAccessException("UnauthorizedAccess_IODenied_Path "+str);

		    case 32:
			if (str.Length == 0)
			    {
				throw new IOException("IO_SharingViolation_NoFileName");
			    }
			throw new IOException("IO_SharingViolation_File "+str);

		    case 0xce:
			throw new PathTooLongException("IO_PathTooLong");
		    }
	    }

	internal static void WrongAsyncResult()
	    {
		throw new ArgumentException("Arg_WrongAsyncResult");
	    }



	/// <summary>
	/// SetLastError on each import keeps the native error code available to
	/// Marshal.GetLastWin32Error for WinIOError. CreateFile reports failure with an invalid handle
	/// value of -1 rather than an exception.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint="CreateFile", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern IntPtr CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr securityAttrs, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);
	[DllImport("kernel32.dll", EntryPoint="CloseHandle", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool CloseHandle(IntPtr hFile);
	[DllImport("kernel32.dll", SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern int GetFileType(IntPtr hFile);
	[DllImport("kernel32.dll", EntryPoint="GetCommProperties", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool GetCommProperties(IntPtr hFile, ref COMMPROP lpCommProp);
	[DllImport("kernel32.dll", EntryPoint="ClearCommBreak", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool ClearCommBreak(IntPtr hFile);
	/// <summary>
	/// There are two forms of ClearCommError. This one takes the status pointer as IntPtr, so
	/// IntPtr.Zero can be passed when no COMSTAT is wanted; the next one fills a COMSTAT with the
	/// queue counts.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint="ClearCommError", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool ClearCommError(IntPtr hFile, ref int lpErrors, IntPtr lpStat);
	[DllImport("kernel32.dll", EntryPoint="ClearCommError", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool ClearCommError(IntPtr hFile, ref int lpErrors, ref COMSTAT lpStat);
	[DllImport("kernel32.dll", SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool EscapeCommFunction(IntPtr hFile, int dwFunc);
	[DllImport("kernel32.dll", EntryPoint="FlushFileBuffers", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool FlushFileBuffers(IntPtr hFile);
	[DllImport("kernel32.dll", EntryPoint="GetCommModemStatus", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool GetCommModemStatus(IntPtr hFile, ref int lpModemStat);
	[DllImport("kernel32.dll", EntryPoint="GetCommState", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool GetCommState(IntPtr hFile, ref DCB lpDCB);
	/// <summary>
	/// With bWait true this blocks until the overlapped operation finishes, then writes the
	/// transferred byte count.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint="GetOverlappedResult", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
	internal unsafe static extern bool GetOverlappedResult(IntPtr hFile, NativeOverlapped* lpOverlapped, ref int lpNumberOfBytesTransferred, bool bWait);
	[DllImport("kernel32.dll", EntryPoint="SetCommMask", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool SetCommMask(IntPtr hFile, int dwEvtMask);
	[DllImport("kernel32.dll", EntryPoint="SetCommTimeouts", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool SetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);
	[DllImport("kernel32.dll", EntryPoint="SetCommState", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool SetCommState(IntPtr hFile, ref DCB lpDCB);
	[DllImport("kernel32.dll", EntryPoint="SetCommBreak", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool SetCommBreak(IntPtr hFile);
	[DllImport("kernel32.dll", EntryPoint="SetupComm", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool SetupComm(IntPtr hFile, int dwInQueue, int dwOutQueue);
	[DllImport("kernel32.dll", SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal unsafe static extern bool WaitCommEvent(IntPtr hFile, ref int lpEvtMask, NativeOverlapped* lpOverlapped);
	/// <summary>
	/// Overlapped read: the byte-count pointer is an IntPtr so IntPtr.Zero can be passed, and the
	/// real count is fetched later through GetOverlappedResult. A nonzero return means success.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal unsafe static extern int ReadFile(IntPtr handle, byte* bytes, int numBytesToRead, IntPtr numBytesRead, NativeOverlapped* overlapped);
    
	/// <summary>
	/// Synchronous read: the count comes back directly, and overlapped is passed as IntPtr.Zero.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError=true), ResourceExposure(ResourceScope.None)]
	internal unsafe static extern int ReadFile(IntPtr handle, byte* bytes, int numBytesToRead, out int numBytesRead, IntPtr overlapped);

	/// <summary>
	/// The synchronous and overlapped write forms mirror the two ReadFile imports.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError=true), ResourceExposure(ResourceScope.None)]
	internal unsafe static extern int WriteFile(IntPtr handle, byte* bytes, int numBytesToWrite, out int numBytesWritten, IntPtr lpOverlapped);

	[DllImport("kernel32.dll", SetLastError=true), ResourceExposure(ResourceScope.None)]
	internal unsafe static extern int WriteFile(IntPtr handle, byte* bytes, int numBytesToWrite, IntPtr numBytesWritten, NativeOverlapped* lpOverlapped);

	[DllImport("kernel32.dll", EntryPoint="PurgeComm", CharSet=CharSet.Auto, SetLastError=true), ResourceExposure(ResourceScope.None)]
        internal static extern bool PurgeComm(IntPtr hFile, uint dwFlags);

    }
}
