using System.Windows.Forms;

namespace Zalrafen.Designer
{
	/// <summary> Gives the controls of a dialog (the ConfigForm's buttons) a help text shown while the mouse rests on them. </summary>
	public class DynamicHelpText : ToolTip
	{
		public void SetHelpText(Control control, string text)
		{
			SetToolTip(control, text);
		}
	}
}
