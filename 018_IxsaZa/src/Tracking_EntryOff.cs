/*
 * Placeholder tracking entry for the off state: it has no device name, builds no receiver and is
 * shown as Off.
 */
using System.Windows.Forms;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	public class Tracking_EntryOff : Tracking_Entry
	{
		public Tracking_EntryOff()
		{
		}

		protected Tracking_EntryOff(Tracking_EntryOff entry, bool clone) : base(entry, clone)
		{
		}

		public override string GetDeviceName()
		{
			return null;
		}

		public override string ToString() 
		{
			return "Off";
		}
	}
}
