// Stand-in for TD.SandDock's renderers, which no registry serves: they hold the colours of a scheme;
// the manager stand-in paints its document area with Background.
using System.Drawing;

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
