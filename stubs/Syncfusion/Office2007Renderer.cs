// Stand-in for Syncfusion's Office 2007 tool strip renderer and colour tables, which no registry
// serves: a ToolStripProfessionalRenderer (RoundedEdges is its own) drawing with blue, black or
// silver colour tables.
using System.Drawing;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms
{
	public enum Office2007Theme { Blue, Silver, Black }

	public class Office2007Renderer : ToolStripProfessionalRenderer
	{
		/// <summary>
		/// In this stub the renderer adds nothing to ToolStripProfessionalRenderer: strips get the
		/// professional look in the given table's colours, not Syncfusion's own Office 2007
		/// painting.
		/// </summary>
		public Office2007Renderer(ProfessionalColorTable colorTable) : base(colorTable) { }
	}

	/// <summary>Tool strip colours from a light and a dark tone.</summary>
	public class Office2007ColorTable : ProfessionalColorTable
	{
		readonly Color light, dark, border;

		protected Office2007ColorTable(Color light, Color dark, Color border)
		{
			this.light = light;
			this.dark = dark;
			this.border = border;
		}

		public override Color ToolStripGradientBegin { get { return light; } }
		public override Color ToolStripGradientMiddle { get { return light; } }
		public override Color ToolStripGradientEnd { get { return dark; } }
		public override Color ToolStripBorder { get { return border; } }
		public override Color MenuStripGradientBegin { get { return light; } }
		public override Color MenuStripGradientEnd { get { return dark; } }
		public override Color ToolStripDropDownBackground { get { return light; } }
		public override Color ImageMarginGradientBegin { get { return light; } }
		public override Color ImageMarginGradientMiddle { get { return light; } }
		public override Color ImageMarginGradientEnd { get { return dark; } }
		public override Color MenuBorder { get { return border; } }
		public override Color SeparatorDark { get { return border; } }
	}

	public class Office2007BlueColorTable : Office2007ColorTable
	{
		public Office2007BlueColorTable() : base(Color.FromArgb(227, 239, 255), Color.FromArgb(175, 210, 255), Color.FromArgb(111, 157, 217)) { }
	}

	public class Office2007BlackColorTable : Office2007ColorTable
	{
		public Office2007BlackColorTable() : base(Color.FromArgb(222, 224, 229), Color.FromArgb(186, 190, 198), Color.FromArgb(76, 83, 92)) { }
	}

	public class Office2007SilverColorTable : Office2007ColorTable
	{
		public Office2007SilverColorTable() : base(Color.FromArgb(243, 244, 250), Color.FromArgb(214, 218, 228), Color.FromArgb(165, 172, 181)) { }
	}
}
