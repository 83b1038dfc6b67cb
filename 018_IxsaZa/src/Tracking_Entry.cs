/*
 * Abstract base for tracking entries: subclasses give a device name and may override how a
 * receiver is built and how the configuration is edited.
 */
using System.Windows.Forms;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	public abstract class Tracking_Entry : HardwareEntry, Zalrafen.Kernel.Sys.IProfile_Tracking
	{
		public abstract string GetDeviceName();

		public Tracking_Entry()
		{
		}

		protected Tracking_Entry(Tracking_Entry entry, bool clone) : base(entry, clone)
		{
		}

		public virtual Zalrafen.Kernel.Sys.VTrackingReceiver CreateReceiver()
		{
			// Entries that do not override this build no receiver.
			return null;
		}

		public virtual void EditConfig(IWin32Window owner)
		{
			return;
		}
	}
}
