namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// A type converter whose values the property editor can change by dragging: Reset at the
	/// start of a drag, then Move for each mouse step from the value the drag started at.
	/// </summary>
	public interface IPropEditInteractiveMove
	{
		void Reset();

		/// <summary>The value <paramref name="moved"/> pixels away from <paramref name="startValue"/>; modifier tells the keys held.</summary>
		object Move(object startValue, int moved, int modifier);
	}

	/// <summary>
	/// The modifier values IPropEditInteractiveMove.Move receives: the movement scales that
	/// DxMouseState.GetModifier gives for the keys held: Shift stands for Ctrl+Shift and CtrlAlt
	/// for Alt+Shift.
	/// </summary>
	public enum PropEditModifier
	{
		None = 100,
		Ctrl = 10,
		Shift = 1,
		Alt = 1000,
		CtrlAlt = 10000,
	}
}
