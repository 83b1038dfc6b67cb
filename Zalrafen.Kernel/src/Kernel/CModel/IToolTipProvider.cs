namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// A component that describes itself in a tool tip; a node bound to one shows the source's text.
	/// </summary>
	public interface IToolTipProvider
	{
		string GetToolTipText();
	}
}
