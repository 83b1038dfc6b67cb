/*
 * Declares an empty sealed class with no members that nothing outside it can create or subclass.
 */
using System; using System.IO; using Microsoft.Win32; using System.Windows.Forms; using System.Diagnostics; using System.Reflection; using System.Globalization; using System.Collections; using System.Text; using System.Threading; using System.Drawing;


namespace Launcher {
	public sealed class DESIGNER {
		/// <summary>
		/// The private constructor blocks any outside code from creating instances.
		/// </summary>
		private DESIGNER() {}
	}
}
