namespace Zalrafen.Designer.Fonts
{
	partial class VFontTreeView
	{
		private partial class FontNode
		{
			/// <summary>
			/// Inside a family group the row shows the style alone ("s" format, e.g. "BoldItalic");
			/// without groups it shows the family name before the style.
			/// </summary>
			public FontNode(Zalrafen.Fonts.VTypeface2 typeface, bool showGroups)
			{
				this.Typeface = typeface;
				string style = typeface.ToString("s", null);
				this.Text = showGroups ? style : typeface.ToString("g", null) + " " + style;
			}
		}
	}
}
