using System;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary> The Windows events of a render window that are handed on to its receivers. </summary>
	public enum WindowEventType
	{
		KeyDown,
		KeyUp,
		MouseDown,
		MouseUp,
		MouseMove,
		MouseWheel,
		MouseEnter,
		MouseLeave,
		ResizeBegin,
		ResizeEnd
	}

	/// <summary> Takes the Windows events of a render window (e.g. a macro recording them). </summary>
	public interface IWindowEventReceiver
	{
		void OnWindowsEvent(VRenderer renderer, VDevice device, WindowEventType weType, object sender, EventArgs e);
	}
}
