using System;
using System.Windows.Forms;

namespace Zalrafen.Kernel
{
	/// <summary> Helpers for the application's windows. </summary>
	public static class VAppliactionHelper
	{
		/// <summary> Runs the action on the thread of the application's first window (queued when called from another thread). </summary>
		public static void OnWindowThread(Action action)
		{
			Form window = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
			if (window != null && window.InvokeRequired)
				window.BeginInvoke(action);
			else
				action();
		}
	}
}
