using System;
using System.Windows.Forms;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>A control the renderer shows its frames in: made ready for a device, released, its pointer shown or hidden.</summary>
	public interface IRenderControl
	{
		void Initialize(DevCreateParams devParams);
		void Uninitialize();
		Control GetOwner();
		bool ShowPointer { set; }
	}

	/// <summary>A render window that asks for frames itself (on its paint messages).</summary>
	public interface IWindowedRenderControl
	{
		event EventHandler RenderFrame;
		void Uninitialize();
	}

	/// <summary>A render control that can render on its paint events instead of the renderer's loop.</summary>
	public interface IUsePaintEvents
	{
		bool UsePaintEvents { get; set; }
	}

	/// <summary>The fullscreen render control: the user asks it to leave or enter fullscreen (Alt+Enter, Escape).</summary>
	public interface IFSControl
	{
		event EventHandler ToggleFullscreen;
	}
}
