using System;
using System.Drawing;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// The Designer's text editor panel (Toolbox's VDesigner.TextEditor), which edits one text
	/// property at a time for the property grid.
	/// </summary>
	public interface ITextEditor
	{
		/// <summary>Shows <paramref name="text"/> for editing; <paramref name="changedHandler"/> hears of changes (as typed with live update).</summary>
		void SelectText(VTextType textType, EventHandler changedHandler, string text, bool liveUpdate, object owner, Font font, bool rtl, bool setFocus);
		/// <summary>Ends the editing of the text shown.</summary>
		void UnselectText();
		/// <summary>The text as edited.</summary>
		string GetText();
	}

	/// <summary>A node that tells the text editor which font to show its text in.</summary>
	public interface ITextEditorFontProvider
	{
		Font Font { get; }
	}
}
