using System.Windows.Forms;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The window the renderer presents its frames in (the inner control of an outer render control): it paints
	/// nothing itself and erases no background, so only the device's frames show.
	/// </summary>
	public class RenderWindow : Control
	{
		public RenderWindow()
		{
			SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
			TabStop = false;
		}
	}
}
