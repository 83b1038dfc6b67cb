using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys.DELTACAST
{
	/// <summary>Sample width of an audio channel's buffer.</summary>
	public enum AudioFormat : int
	{
		Bits_16 = 0,
		Bits_20 = 1,
		Bits_24 = 2,
	}

	/// <summary>One audio channel of an audio group, handed to the board by value: its mode, sample format and buffer.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AudioChannel
	{
		public AudioMode Mode;
		public AudioFormat BufferFormat;
		/// <summary>The samples; the caller owns the memory.</summary>
		public IntPtr Data;
		/// <summary>Bytes in Data: the buffer size going in, the bytes filled coming out.</summary>
		public int DataSize;

		private int res1;
		private int res2;
	}
}
