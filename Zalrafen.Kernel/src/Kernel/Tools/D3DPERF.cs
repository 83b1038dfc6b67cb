/*
 * Brackets a piece of work as a named, coloured event for a Direct3D 9 profiler by calling the
 * D3DPERF functions in d3d9.dll. Constructing an instance begins the event, and disposing or
 * finalizing it ends the event. SetMarker records a single point marker without an instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Drawing;

namespace Zalrafen.Kernel.Tools
{
	public class D3DPERF : IDisposable
	{
		[DllImport("d3d9.dll", EntryPoint = "D3DPERF_BeginEvent", CharSet = CharSet.Auto)]
		[SuppressUnmanagedCodeSecurity]
		private static extern int BeginEventDirect(int col, string wszName);

		[DllImport("d3d9.dll", EntryPoint = "D3DPERF_EndEvent")]
		[SuppressUnmanagedCodeSecurity]
		private static extern int EndEventDirect();

		[DllImport("d3d9.dll", EntryPoint = "D3DPERF_SetMarker", CharSet = CharSet.Auto)]
		[SuppressUnmanagedCodeSecurity]
		private static extern void SetMarkerDirect(int col, string wszName);

		public D3DPERF(System.Drawing.Color color, string name)
		{
			BeginEventDirect(color.ToArgb(), name);
		}
		
		public static void SetMarker(System.Drawing.Color color, string name)
		{
			SetMarkerDirect(color.ToArgb(), name);
		}

		~D3DPERF() { Dispose(false); }

		#region IDisposable Members

		void IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Both disposal and the finalizer end the event. Dispose suppresses finalization, so the
		/// finalizer does not end it a second time.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			EndEventDirect();
		}

		#endregion
	}
}
