using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalrafen.Utilities
{
	/// <summary>
	/// Hands the content of a stream to native code: the rest of the stream is copied into
	/// unmanaged memory, whose address the action gets; the memory is freed afterwards.
	/// </summary>
	public static class StreamToNativeAdapter
	{
		public static void DoStream(Stream stream, Action<IntPtr> action)
		{
			byte[] data;
			using (var ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				data = ms.ToArray();
			}

			IntPtr mem = Marshal.AllocHGlobal(System.Math.Max(1, data.Length));
			try
			{
				Marshal.Copy(data, 0, mem, data.Length);
				action(mem);
			}
			finally
			{
				Marshal.FreeHGlobal(mem);
			}
		}
	}
}
