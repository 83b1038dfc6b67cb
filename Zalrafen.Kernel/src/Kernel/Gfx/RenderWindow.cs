using System;
using System.Windows.Forms;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The window the renderer presents its frames in (the inner control of an outer render control): it paints
	/// nothing itself and erases no background, so only the device's frames show. With <see cref="UsePaintEvents"/>
	/// it asks for a frame (<see cref="RenderFrame"/>) on each paint message, else the renderer's loop renders into it.
	/// </summary>
	public class RenderWindow : Control, IWindowedRenderControl, IUsePaintEvents
	{
		public RenderWindow()
		{
			SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
			TabStop = false;
		}

		public bool UsePaintEvents { get; set; }

		public event EventHandler RenderFrame;

		/// <summary>Stops asking for frames.</summary>
		public void Uninitialize()
		{
			UsePaintEvents = false;
		}

		protected override void WndProc(ref Message m)
		{
			// Like FullscreenRenderControl: WM_PAINT is not validated, so the window keeps asking for frames.
			if (UsePaintEvents && m.Msg == 0x000f) // WM_PAINT
			{
				if (RenderFrame != null) RenderFrame(this, EventArgs.Empty);
				return;
			}
			base.WndProc(ref m);
		}
	}
}
