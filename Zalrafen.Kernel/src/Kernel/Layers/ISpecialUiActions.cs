using System.Windows.Forms;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// A node that takes a selection dropped inside it in the editor (for example a reference
	/// layer that links the dropped layer).
	/// </summary>
	public interface ISpecialUiActions
	{
		/// <summary>The drop effect the node allows for <paramref name="sel"/>.</summary>
		DragDropEffects CanInside(VAdvancedSelection sel);

		/// <summary>Takes <paramref name="sel"/>; false when the node does not accept it.</summary>
		bool DoInside(VAdvancedSelection sel);
	}
}
