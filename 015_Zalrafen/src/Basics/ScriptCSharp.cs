/*
 * Three script nodes that differ only in the ScriptLanguage they report and in the code editor
 * type attached to Source; all other behavior comes from the Script base class.
 */
using System.ComponentModel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics {


	[VToolBoxItem("C#.net Script", "Script", "Icons.CScript.png", "Zalrafen.Nodes.Design",
		BaseItem = typeof(Script), ParentItem = typeof(Script)
	)]
	[ClassIcon("Icons.CScript.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Category("Logic")]
	public class ScriptCSharp : Script
	{
		/// <summary>
		/// Language value read by the Script base to pick how Source is handled.
		/// </summary>
		protected override ScriptLanguage Language { get { return ScriptLanguage.CSharp; }}

		/// <summary>
		/// Source is overridden only to attach the C# code editor attribute; get and set pass
		/// straight to the base.
		/// </summary>
		[TextEditor(VTextType.CSharpCode, false)]
		public override string Source { get => base.Source; set => base.Source = value; }

		/// <summary>
		/// No state of its own; the constructor only forwards site and name.
		/// </summary>
		public ScriptCSharp(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
		}
	}


	[VToolBoxItem("J#.net Script", "Script", "Icons.JScript.png", "Zalrafen.Nodes.Design",
		BaseItem = typeof(Script), ParentItem = typeof(Script)
	)]
	[ClassIcon("Icons.JScript.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Category("Logic")]
	public class ScriptJSharp : Script
	{
		protected override ScriptLanguage Language { get { return ScriptLanguage.JSharp; }}

		/// <summary>
		/// Same pass-through as the C# node, with the J# code editor attached.
		/// </summary>
		[TextEditor(VTextType.JSharpCode, false)]
		public override string Source { get => base.Source; set => base.Source = value; }

		public ScriptJSharp(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
		}
	}


	[VToolBoxItem("VB.net Script", "Script", "Icons.VBScript.png", "Zalrafen.Nodes.Design",
		BaseItem = typeof(Script), ParentItem = typeof(Script)
	)]
	[ClassIcon("Icons.VBScript.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Category("Logic")]
	public class ScriptVB : Script
	{
		protected override ScriptLanguage Language { get { return ScriptLanguage.VB; }}

		/// <summary>
		/// Same pass-through as the C# node, with the Visual Basic code editor attached.
		/// </summary>
		[TextEditor(VTextType.VisualBasicCode, false)]
		public override string Source { get => base.Source; set => base.Source = value; }

		public ScriptVB(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
		}
	}
}
