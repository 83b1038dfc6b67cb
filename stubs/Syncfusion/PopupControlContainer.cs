// Stand-in for Syncfusion's PopupControlContainer (Syncfusion.Shared.Base), which no registry serves:
// a panel that ShowPopup lifts out of its parent into a drop-down at a screen point; the drop-down
// closes on a click outside it, and the panel goes back, hidden, to where it was.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms
{
	public enum PopupCloseType { Done, Canceled, Deactivated }

	public class PopupClosedEventArgs : EventArgs
	{
		public PopupClosedEventArgs(PopupCloseType popupCloseType) { PopupCloseType = popupCloseType; }
		public PopupCloseType PopupCloseType { get; private set; }
	}

	public delegate void PopupClosedEventHandler(object sender, PopupClosedEventArgs e);

	public class PopupControlContainer : Panel
	{
		ToolStripDropDown dropDown;
		Control homeParent;
		Point homeLocation;

		public event CancelEventHandler BeforePopup;
		public event PopupClosedEventHandler CloseUp;

		public bool IsShowing() { return dropDown != null; }

		public void ShowPopup(Point location)
		{
			if (dropDown != null)
				return;
			var e = new CancelEventArgs();
			if (BeforePopup != null)
				BeforePopup(this, e);
			if (e.Cancel)
				return;

			homeParent = Parent;
			homeLocation = Location;
			if (homeParent != null)
				homeParent.Controls.Remove(this);
			Visible = true;

			var host = new ToolStripControlHost(this) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = Size };
			dropDown = new ToolStripDropDown { Padding = Padding.Empty };
			dropDown.Items.Add(host);
			dropDown.Closed += dropDown_Closed;
			dropDown.Show(location);
		}

		public void HidePopup()
		{
			if (dropDown != null)
				dropDown.Close(ToolStripDropDownCloseReason.CloseCalled);
		}

		void dropDown_Closed(object sender, ToolStripDropDownClosedEventArgs e)
		{
			ToolStripDropDown dd = dropDown;
			dropDown = null;
			dd.Items.Clear();
			Visible = false;
			if (homeParent != null)
			{
				homeParent.Controls.Add(this);
				Location = homeLocation;
			}
			dd.Dispose();
			if (CloseUp != null)
				CloseUp(this, new PopupClosedEventArgs(e.CloseReason == ToolStripDropDownCloseReason.CloseCalled ? PopupCloseType.Done : PopupCloseType.Deactivated));
		}
	}
}
