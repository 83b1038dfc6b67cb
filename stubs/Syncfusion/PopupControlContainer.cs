// Stand-in for Syncfusion's PopupControlContainer (Syncfusion.Shared.Base), which no registry serves:
// a panel that ShowPopup lifts out of its parent into a frameless window at a screen point; the
// window closes on a mouse press outside it or when it loses the focus, and the panel goes back,
// hidden, to where it was. A close that HidePopup asks for raises CloseUp once that call has returned.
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

	/// <summary>A popup child that can be told to close.</summary>
	public interface IPopupChild
	{
		void HidePopup(PopupCloseType closeType);
	}

	/// <summary>The frameless window a PopupControlContainer shows in.</summary>
	public class PopupHost : Form
	{
		public PopupHost()
		{
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
		}

		public PopupControlContainer PopupControlContainer { get; internal set; }
		public bool NeedShadow { get; set; }
		public Color OverlapBorderColor { get; set; }

		/// <summary>Closes the popup; derived hosts may first take their content apart.</summary>
		public virtual void HidePopup()
		{
			if (PopupControlContainer != null)
				PopupControlContainer.ClosePopup(PopupCloseType.Done);
		}
	}

	public class PopupControlContainer : Panel, IMessageFilter, IPopupChild
	{
		Form popup;
		Control homeParent;
		Point homeLocation;
		PopupHost popupHost;
		bool requested;

		public PopupControlContainer() { }
		public PopupControlContainer(IContainer container) : this() { if (container != null) container.Add(this); }

		public event CancelEventHandler BeforePopup;
		public event PopupClosedEventHandler CloseUp;
		public event EventHandler Popup;

		/// <summary>The control the popup belongs to.</summary>
		public Control ParentControl { get; set; }
		/// <summary>Whether the popup leaves the focus where it was; kept as set.</summary>
		public bool FakeFocus { get; set; }

		/// <summary>The window the popup shows in; made on first use.</summary>
		public PopupHost PopupHost
		{
			get { return popupHost; }
			set
			{
				if (popupHost != null)
					popupHost.Deactivate -= popupHost_Deactivate;
				popupHost = value;
				if (value != null)
				{
					value.PopupControlContainer = this;
					value.Deactivate += popupHost_Deactivate;
				}
			}
		}

		void popupHost_Deactivate(object sender, EventArgs e)
		{
			if (popup != null)
				Close(PopupCloseType.Deactivated);
		}

		public void EnsurePopupHost()
		{
			if (popupHost == null)
				PopupHost = CreatePopupHost();
		}

		protected virtual PopupHost CreatePopupHost() { return new PopupHost(); }

		/// <summary>Whether the popup may close now; derived containers may refuse.</summary>
		protected virtual bool CanCloseUp(PopupCloseType closeType) { return true; }

		public void HidePopup(PopupCloseType closeType)
		{
			if (popup == null)
				return;
			requested = true;
			try
			{
				if (closeType == PopupCloseType.Done && popupHost != null)
					popupHost.HidePopup();
				else
					Close(closeType);
			}
			finally { requested = false; }
		}

		internal void ClosePopup(PopupCloseType closeType) { Close(closeType); }

		public bool IsShowing() { return popup != null; }

		public void ShowPopup(Point location)
		{
			if (popup != null)
				return;
			// The host is there before BeforePopup, whose handlers style it.
			EnsurePopupHost();
			var e = new CancelEventArgs();
			if (BeforePopup != null)
				BeforePopup(this, e);
			if (e.Cancel)
				return;

			homeParent = Parent;
			homeLocation = Location;
			Form owner = homeParent != null ? homeParent.FindForm() : null;
			popup = popupHost;
			popup.Location = location;
			// A container that fills its host takes the size the caller gave the host.
			if (Dock != DockStyle.Fill)
				popup.ClientSize = Size;
			if (homeParent != null)
				homeParent.Controls.Remove(this);
			Location = Point.Empty;
			Visible = true;
			popup.Controls.Add(this);
			Application.AddMessageFilter(this);
			popup.Show(owner);
			if (Popup != null)
				Popup(this, EventArgs.Empty);
		}

		public void HidePopup()
		{
			HidePopup(PopupCloseType.Done);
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
			if (form == null || !CanCloseUp(closeType))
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
			form.Hide();
			var e = new PopupClosedEventArgs(closeType);
			// The caller of HidePopup hears of its close after the call, so a CloseUp handler that
			// closes the popup again doesn't come back into it.
			if (requested)
				form.BeginInvoke((MethodInvoker)delegate { if (CloseUp != null) CloseUp(this, e); });
			else if (CloseUp != null)
				CloseUp(this, e);
		}
	}
}
