// Stand-in for Syncfusion.Drawing's BrushInfo, GradientStyle and BrushPaint (Syncfusion.Shared.Base),
// which no registry serves: a solid or two-colour gradient fill painted with System.Drawing.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Syncfusion.Drawing
{
	/// <summary>
	/// This stub has only the linear styles; Syncfusion's own GradientStyle also has path
	/// gradients, such as PathEllipse and PathRectangle, which cannot be set or drawn here.
	/// </summary>
	public enum GradientStyle { None, Vertical, Horizontal, ForwardDiagonal, BackwardDiagonal }

	/// <summary>A fill: one colour, or a gradient through the colours in the given direction.</summary>
	public class BrushInfo
	{
		public BrushInfo(Color color)
		{
			Style = GradientStyle.None;
			Colors = new[] { color };
		}

		public BrushInfo(GradientStyle style, Color color1, Color color2)
		{
			Style = style;
			Colors = new[] { color1, color2 };
		}

		public GradientStyle Style { get; private set; }
		public Color[] Colors { get; private set; }
	}

	public static class BrushPaint
	{
		public static void FillRectangle(Graphics g, Rectangle r, BrushInfo brush)
		{
			FillRectangle(g, r, brush.Style, brush.Colors);
		}

		public static void FillRectangle(Graphics g, Rectangle r, GradientStyle style, Color[] colors)
		{
			if (r.Width <= 0 || r.Height <= 0 || colors == null || colors.Length == 0)
				return;
			if (style == GradientStyle.None || colors.Length == 1)
			{
				using (var b = new SolidBrush(colors[0]))
					g.FillRectangle(b, r);
				return;
			}
			LinearGradientMode mode;
			switch (style)
			{
				case GradientStyle.Horizontal: mode = LinearGradientMode.Horizontal; break;
				case GradientStyle.ForwardDiagonal: mode = LinearGradientMode.ForwardDiagonal; break;
				case GradientStyle.BackwardDiagonal: mode = LinearGradientMode.BackwardDiagonal; break;
				default: mode = LinearGradientMode.Vertical; break;
			}
			using (var b = new LinearGradientBrush(r, colors[0], colors[colors.Length - 1], mode))
			{
				if (colors.Length > 2)
				{
					var blend = new ColorBlend(colors.Length) { Colors = colors, Positions = new float[colors.Length] };
					for (int i = 0; i < colors.Length; i++)
						blend.Positions[i] = (float)i / (colors.Length - 1);
					b.InterpolationColors = blend;
				}
				g.FillRectangle(b, r);
			}
		}
	}
}
