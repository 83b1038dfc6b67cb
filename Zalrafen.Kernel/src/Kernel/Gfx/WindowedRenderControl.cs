using System;
using System.Windows.Forms;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The render window of the Designer and the Presenter: a panel around the control the frames are shown in
	/// (<see cref="GetRenderControl"/>, its first child); controls added to the panel (a label, a logo) lie beside or over it.
	/// </summary>
	public class WindowedRenderControl : UserControl, IUsePaintEvents
	{
		readonly RenderWindow pane = new RenderWindow();

		public WindowedRenderControl()
		{
			pane.Dock = DockStyle.Fill;
			pane.Name = "RenderWindow";
			pane.TabStop = true;
			Controls.Add(pane);
		}

		/// <summary>The control the renderer renders into.</summary>
		public RenderWindow GetRenderControl() { return pane; }

		public bool UsePaintEvents { get { return pane.UsePaintEvents; } set { pane.UsePaintEvents = value; } }

		/// <summary>Gives the render pane the keyboard focus (its input goes to the scene).</summary>
		public void DoFocus() { pane.Focus(); }
	}

	/// <summary>
	/// The borderless window that covers a screen when the renderer shows its frames in "virtual fullscreen" (instead of
	/// exclusive fullscreen). Alt+Enter (and Escape in the Designer) asks to leave it; in the Designer it can't be closed.
	/// </summary>
	public class VirtualFSRenderControl : Form, IUsePaintEvents, IFSControl
	{
		readonly RenderWindow pane = new RenderWindow();
		readonly bool designer;

		public VirtualFSRenderControl(Form owner, bool designer)
		{
			this.designer = designer;
			BackColor = System.Drawing.Color.Black;
			FormBorderStyle = FormBorderStyle.None;
			KeyPreview = true;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "VirtualFSRenderControl";
			StartPosition = FormStartPosition.Manual;
			Text = "Zalrafen Renderer";
			pane.Dock = DockStyle.Fill;
			Controls.Add(pane);
			if (owner != null) Owner = owner;
		}

		/// <summary>The control the renderer renders into.</summary>
		public RenderWindow GetRenderControl() { return pane; }

		public bool UsePaintEvents { get { return pane.UsePaintEvents; } set { pane.UsePaintEvents = value; } }

		public event EventHandler ToggleFullscreen;

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (designer) e.Cancel = true;
			base.OnClosing(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Modifiers == Keys.Menu)
			{
				e.Handled = true;
			}
			else if (e.Modifiers == Keys.Alt && e.KeyCode == Keys.Return || (designer && e.KeyCode == Keys.Escape))
			{
				e.Handled = true;
				try { if (ToggleFullscreen != null) ToggleFullscreen(this, EventArgs.Empty); }
				catch { }
			}
			else
			{
				base.OnKeyDown(e);
			}
		}
	}
}
