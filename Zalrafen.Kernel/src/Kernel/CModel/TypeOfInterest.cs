namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Whether a node matters to the current selection: the content editor shows nodes of no
	/// interest dimmed and draws their bindings faded.
	/// </summary>
	public enum TypeOfInterest
	{
		None,
		Interest
	}
}
