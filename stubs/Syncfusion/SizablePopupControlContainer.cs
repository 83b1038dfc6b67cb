// Stand-in for Syncfusion's SizablePopupControlContainer (Syncfusion.Tools.Windows), which no
// registry serves: a PopupControlContainer whose window has a sizing frame; BeforeCloseUp may keep
// it open.
using System.ComponentModel;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools
{
	public class SizablePopupControlContainer : PopupControlContainer
	{
		public SizablePopupControlContainer(Control parentControl) { ParentControl = parentControl; }

		public event CancelEventHandler BeforeCloseUp;

		/// <summary>Whether the popup window first takes the size of the container's content.</summary>
		public bool FitToChildControlSize { get; set; }
		public bool ShowCloseButton { get; set; }

		protected override PopupHost CreatePopupHost()
		{
			return new PopupHost { FormBorderStyle = FormBorderStyle.SizableToolWindow, ControlBox = false, Text = string.Empty };
		}

		protected override bool CanCloseUp(PopupCloseType closeType)
		{
			var e = new CancelEventArgs();
			if (BeforeCloseUp != null)
				BeforeCloseUp(this, e);
			return !e.Cancel;
		}

		protected override void OnControlAdded(ControlEventArgs e)
		{
			base.OnControlAdded(e);
			if (FitToChildControlSize)
			{
				Size = e.Control.Size;
				e.Control.Dock = DockStyle.Fill;
			}
		}
	}
}
