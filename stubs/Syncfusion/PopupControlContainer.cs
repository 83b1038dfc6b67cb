// Stand-in for Syncfusion's PopupControlContainer (Syncfusion.Shared.Base), which no registry serves:
// a panel that ShowPopup lifts out of its parent into a frameless window at a screen point; the
// window closes on a mouse press outside it or when it loses the focus, and the panel goes back,
// hidden, to where it was.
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

	public class PopupControlContainer : Panel, IMessageFilter
	{
		Form popup;
		Control homeParent;
		Point homeLocation;

		public event CancelEventHandler BeforePopup;
		public event PopupClosedEventHandler CloseUp;

		public bool IsShowing() { return popup != null; }

		public void ShowPopup(Point location)
		{
			if (popup != null)
				return;
			var e = new CancelEventArgs();
			if (BeforePopup != null)
				BeforePopup(this, e);
			if (e.Cancel)
				return;

			homeParent = Parent;
			homeLocation = Location;
			Form owner = homeParent != null ? homeParent.FindForm() : null;
			popup = new Form
			{
				FormBorderStyle = FormBorderStyle.None,
				ShowInTaskbar = false,
				StartPosition = FormStartPosition.Manual,
				Location = location,
				ClientSize = Size,
			};
			if (homeParent != null)
				homeParent.Controls.Remove(this);
			Location = Point.Empty;
			Visible = true;
			popup.Controls.Add(this);
			popup.Deactivate += delegate { Close(PopupCloseType.Deactivated); };
			Application.AddMessageFilter(this);
			popup.Show(owner);
		}

		public void HidePopup()
		{
			Close(PopupCloseType.Done);
		}

		/// <summary>A mouse press outside the popup closes it, as losing the focus does.</summary>
		bool IMessageFilter.PreFilterMessage(ref Message m)
		{
			const int WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204, WM_MBUTTONDOWN = 0x207;
			if (popup != null && (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_MBUTTONDOWN))
			{
				Control target = Control.FromHandle(m.HWnd);
				if (target == null || (target != popup && !popup.Contains(target)))
					Close(PopupCloseType.Deactivated);
			}
			return false;
		}

		void Close(PopupCloseType closeType)
		{
			Form form = popup;
			if (form == null)
				return;
			popup = null;
			Application.RemoveMessageFilter(this);
			form.Controls.Remove(this);
			Visible = false;
			if (homeParent != null)
			{
				homeParent.Controls.Add(this);
				Location = homeLocation;
			}
			form.Close();
			form.Dispose();
			if (CloseUp != null)
				CloseUp(this, new PopupClosedEventArgs(closeType));
		}
	}
}
