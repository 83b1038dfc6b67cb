// Stand-in for TD.SandDock's renderers, which no registry serves: they hold the colours of a scheme;
// the manager stand-in paints its document area with Background.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TD.SandDock.Rendering
{
	public interface ITabControlRenderer
	{
		Color Background { get; }
	}

	public abstract class RendererBase : ITabControlRenderer
	{
		public Color Background { get; set; }
	}

	public enum Office2007ColorScheme { Blue, Silver, Black }

	public class Office2007Renderer : RendererBase
	{
		public Office2007Renderer() : this(Office2007ColorScheme.Blue) { }

		/// <summary>Document tab colours: a vertical blend from the light tone to the scheme's background.</summary>
		public ColorBlend DocumentNormalTabBackground { get { return Blend(Color.White, Background); } }
		public ColorBlend DocumentHotTabBackground { get { return Blend(Color.FromArgb(255, 244, 204), Color.FromArgb(255, 214, 154)); } }
		public ColorBlend DocumentSelectedTabBackground { get { return Blend(Color.White, ControlPaintLight(Background)); } }
		public Color DocumentNormalTabInnerBorder { get { return Color.White; } }
		public Color DocumentNormalTabOuterBorder { get { return ControlPaintDark(Background); } }
		public Color DocumentHotTabInnerBorder { get { return Color.FromArgb(255, 250, 230); } }
		public Color DocumentHotTabOuterBorder { get { return Color.FromArgb(219, 179, 112); } }
		public Color DocumentSelectedTabInnerBorder { get { return Color.White; } }
		public Color DocumentSelectedTabOuterBorder { get { return ControlPaintDark(Background); } }

		static ColorBlend Blend(Color top, Color bottom)
		{
			return new ColorBlend(2) { Colors = new[] { top, bottom }, Positions = new[] { 0f, 1f } };
		}

		static Color ControlPaintLight(Color c) { return System.Windows.Forms.ControlPaint.Light(c); }
		static Color ControlPaintDark(Color c) { return System.Windows.Forms.ControlPaint.Dark(c); }

		public Office2007Renderer(Office2007ColorScheme colorScheme)
		{
			switch (colorScheme)
			{
				case Office2007ColorScheme.Blue: Background = Color.FromArgb(191, 219, 255); break;
				case Office2007ColorScheme.Black: Background = Color.FromArgb(83, 83, 83); break;
				default: Background = Color.FromArgb(208, 212, 221); break;
			}
		}
	}

	public enum WindowsColorScheme { OrangeBlue }

	public class WhidbeyRenderer : RendererBase
	{
		public WhidbeyRenderer() : this(WindowsColorScheme.OrangeBlue) { }

		Color documentStrip1 = SystemColors.ControlLight;

		public Color DocumentStripBackgroundColor1 { get { return documentStrip1; } set { documentStrip1 = value; } }

		/// <summary>
		/// The scheme argument is ignored, and the title bar and document colours below start as
		/// Color.Empty, unlike SandDock, which sets them from the scheme.
		/// </summary>
		public WhidbeyRenderer(WindowsColorScheme colorScheme)
		{
			Background = SystemColors.Control;
		}

		public Color ActiveTitleBarBackgroundColor1 { get; set; }
		public Color ActiveTitleBarBackgroundColor2 { get; set; }
		public Color ActiveTitleBarForegroundColor { get; set; }
		public Color InactiveTitleBarBackgroundColor { get; set; }
		public Color InactiveTitleBarForegroundColor { get; set; }
		public Color ActiveDocumentBorderColor { get; set; }
		public Color ActiveDocumentShadowColor { get; set; }
		public Color ActiveDocumentHighlightColor { get; set; }
		public Color InactiveDocumentBorderColor { get; set; }
		public Color InactiveDocumentShadowColor { get; set; }
		public Color InactiveDocumentHighlightColor { get; set; }
	}
}
