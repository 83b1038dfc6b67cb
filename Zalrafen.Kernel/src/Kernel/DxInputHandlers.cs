using SlimDX.DirectInput;

namespace Zalrafen.Kernel
{
	/// <summary> The DirectInput mouse capture's new state. </summary>
	public delegate void DxMouseEventHandler(object sender, DxMouseState state);

	/// <summary> The DirectInput keyboard's new state. </summary>
	public delegate void DxKeyboardHandler(object sender, KeyboardState state);
}
