namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// The kind of text a <see cref="TextEditorAttribute"/> edits. The Designer's text editor
	/// switches on SingleLine, MultiLine, Xml and CS; the kernel's members name the same kinds
	/// PlainSingleLine, PlainMultiLine, XML and CSExpression.
	/// </summary>
	public enum VTextType
	{
		None = 0,
		SingleLine = 1,
		MultiLine = 2,
		Xml = 3,
		CS = 4,

		PlainSingleLine = SingleLine,
		PlainMultiLine = MultiLine,
		XML = Xml,
		CSExpression = CS,
	}
}
