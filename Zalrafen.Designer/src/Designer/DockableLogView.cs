/*
 * Provides a dockable window that, while floating at run time, first offers command keys to the
 * main designer so its shortcuts still work. It also provides a log window built on that window,
 * which answers the Edit menu with Copy only and hands Copy to the VLogView it hosts as its first
 * child control.
 */
using System.Windows.Forms;
using TD.SandDock;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;

namespace Zalrafen.Designer
{
	public class ShorcutForwardingDockableWindow : DockableWindow
	{
		public ShorcutForwardingDockableWindow() { }
		public ShorcutForwardingDockableWindow(SandDockManager manager, Control control, string text) : base(manager, control, text) { }

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (!DesignMode && DockSituation == DockSituation.Floating && VDesigner.ZalrafenDesigner != null)
			{
				// A true result means the designer consumed the key, so the base handling is
				// skipped; otherwise the window's own key processing runs.
				if (VDesigner.ZalrafenDesigner.ProcessCmdKey(ref msg, keyData))
					return true;
			}
			return base.ProcessCmdKey (ref msg, keyData);
		}
	}

	public class DockableLogView : ShorcutForwardingDockableWindow, IEditMenuWindow
	{
		public DockableLogView()
		{
		}

		bool IEditMenuWindow.CanUndo { get { return false; } }
		bool IEditMenuWindow.CanRedo { get { return false; } }

		bool IEditMenuWindow.CanCut { get { return false; } }
		/// <summary>
		/// Copy is enabled only when the first child is a VLogView, and Copy re-checks this before
		/// casting, so calling it otherwise does nothing.
		/// </summary>
		bool IEditMenuWindow.CanCopy { get { return (Controls.Count > 0) && (Controls[0] is VLogView); } }
		bool IEditMenuWindow.CanPaste { get { return false; } }
		bool IEditMenuWindow.CanDelete { get { return false; } }

		void IEditMenuWindow.Undo() { }
		void IEditMenuWindow.Redo() { }

		void IEditMenuWindow.Cut() { }
		void IEditMenuWindow.Copy()  { if(((IEditMenuWindow)this).CanCopy) ((VLogView)Controls[0]).CopyToClipboard(); }
		void IEditMenuWindow.Paste() { }
		void IEditMenuWindow.Delete() { }
	}
}
