// Stand-in for Syncfusion's form and control classes (Syncfusion.Tools.Windows, Syncfusion.Shared.Base)
// that the Designer uses, which no registry serves: each is the WinForms control it extends, with
// the members callers set and read. Looks (themes, gradients, Office 2007 frames) are kept simple.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Syncfusion.Drawing;

namespace Syncfusion.Windows.Forms
{
	/// <summary>A form with an Office 2007 frame: the plain WinForms form.</summary>
	public class Office2007Form : Form
	{
		/// <summary>
		/// ColorScheme is only stored and nothing here reads it, whereas Syncfusion colours the
		/// Office 2007 frame from it.
		/// </summary>
		public Office2007Theme ColorScheme { get; set; }
	}

	public enum ColorUISelectedGroup { None, CustomColors, StandardColors, SystemColors, UserColors }

	/// <summary>A button that picks a colour with the colour dialog and raises ColorSelected.</summary>
	public class ColorPickerButton : Button
	{
		Color selectedColor = Color.Black;

		public Color SelectedColor
		{
			get { return selectedColor; }
			set
			{
				selectedColor = value;
				if (SelectedAsBackcolor)
					BackColor = value;
			}
		}

		public bool SelectedAsBackcolor { get; set; }
		public ColorUISelectedGroup SelectedColorGroup { get; set; }
		/// <summary>
		/// ColorUISize is only stored, since this stub opens the standard colour dialog; Syncfusion
		/// sizes its colour drop-down from it.
		/// </summary>
		public Size ColorUISize { get; set; }

		public event EventHandler ColorSelected;

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			using (var dlg = new ColorDialog { Color = selectedColor, FullOpen = SelectedColorGroup == ColorUISelectedGroup.CustomColors })
			{
				if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
					return;
				SelectedColor = dlg.Color;
			}
			if (ColorSelected != null)
				ColorSelected(this, EventArgs.Empty);
		}
	}

	public enum FolderBrowserFolder { Desktop = 0, Programs = 2, Personal = 5, MyComputer = 17, NetworkNeighborhood = 18 }

	[Flags]
	public enum FolderBrowserStyles
	{
		None = 0, RestrictToFilesystem = 1, RestrictToDomain = 2, RestrictToSubfolders = 8, ShowTextBox = 16,
		ValidateSelection = 32, NewDialogStyle = 64, BrowseForComputer = 0x1000, BrowseForPrinter = 0x2000,
		BrowseForEverything = 0x4000, BrowseForDomain = 0x8000, ReturnFSDirsOnly = 0x10000, MinDialog = 0x20000,
	}

	/// <summary>The folder dialog: WinForms' FolderBrowserDialog; DirectoryPath holds the choice.</summary>
	public class FolderBrowser : Component
	{
		public FolderBrowser() { }
		public FolderBrowser(IContainer container) : this() { if (container != null) container.Add(this); }

		public string Description { get; set; }
		public FolderBrowserFolder StartLocation { get; set; }
		public FolderBrowserStyles Style { get; set; }
		public string DirectoryPath { get; set; }

		public DialogResult ShowDialog() { return ShowDialog(null); }

		public DialogResult ShowDialog(IWin32Window owner)
		{
			using (var dlg = new FolderBrowserDialog())
			{
				dlg.Description = Description ?? string.Empty;
				// Only NewDialogStyle is read here, as the New Folder button, and the other style
				// flags have no effect, unlike Syncfusion.
				dlg.ShowNewFolderButton = (Style & FolderBrowserStyles.NewDialogStyle) != 0;
				dlg.RootFolder = (Environment.SpecialFolder)(int)StartLocation;
				if (!string.IsNullOrEmpty(DirectoryPath))
					dlg.SelectedPath = DirectoryPath;
				DialogResult result = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
				if (result == DialogResult.OK)
					DirectoryPath = dlg.SelectedPath;
				return result;
			}
		}
	}
}

namespace Syncfusion.Windows.Forms.Tools
{
	public enum ComboFlatStyle { Standard, Flat, Popup, System }

	public class ComboBoxAdv : ComboBox, ISupportInitialize
	{
		public void BeginInit() { }
		public void EndInit() { }

		public new ComboFlatStyle FlatStyle
		{
			get { return (ComboFlatStyle)base.FlatStyle; }
			set { base.FlatStyle = (System.Windows.Forms.FlatStyle)value; }
		}
	}

	/// <summary>A tab control; HitTestTabs finds the tab at a point, SetTabPanelBounds tells derived classes where the tabs stand.</summary>
	public class TabControlAdv : System.Windows.Forms.TabControl, ISupportInitialize
	{
		public void BeginInit() { }
		public void EndInit() { }

		public bool ThemesEnabled { get; set; }

		/// <summary>The index of the tab at the point, or -1.</summary>
		public int HitTestTabs(Point point)
		{
			for (int i = 0; i < TabCount; i++)
				if (GetTabRect(i).Contains(point))
					return i;
			return -1;
		}

		protected virtual void SetTabPanelBounds(RectangleF tabPanelBounds) { }

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
			if (TabCount == 0)
				return;
			Rectangle r = GetTabRect(0);
			for (int i = 1; i < TabCount; i++)
				r = Rectangle.Union(r, GetTabRect(i));
			SetTabPanelBounds(new RectangleF(0, r.Top, Width, r.Bottom + 2));
		}
	}

	public class TabPageAdv : TabPage
	{
		public TabPageAdv() { }
		public TabPageAdv(string text) : base(text) { }

		public bool ThemesEnabled { get; set; }
	}

	/// <summary>A text box whose border may take its own colour.</summary>
	public class TextBoxExt : TextBox
	{
		/// <summary>
		/// BorderColor is only stored, so the box keeps its standard border, where Syncfusion draws
		/// the border in this colour.
		/// </summary>
		public Color BorderColor { get; set; }
	}

	/// <summary>A panel painted with a BrushInfo fill; its initialization defers nothing.</summary>
	public class GradientPanel : Panel, ISupportInitialize
	{
		BrushInfo backgroundColor;

		public GradientPanel()
		{
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
			BorderColor = SystemColors.ControlDark;
			BorderSides = Border3DSide.All;
		}

		public BrushInfo BackgroundColor
		{
			get { return backgroundColor; }
			set { backgroundColor = value; Invalidate(); }
		}

		/// <summary>
		/// These border settings are stored but never drawn here, since OnPaintBackground only
		/// fills the brush; Syncfusion paints the border as set.
		/// </summary>
		public Color BorderColor { get; set; }
		public Border3DSide BorderSides { get; set; }
		public Border3DStyle Border3DStyle { get; set; }

		public void BeginInit() { }
		public void EndInit() { }

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			if (backgroundColor == null)
			{
				base.OnPaintBackground(e);
				return;
			}
			BrushPaint.FillRectangle(e.Graphics, ClientRectangle, backgroundColor);
		}
	}

	public enum ProgressBarStyles { Constant, Gradient, Tube, MultipleColors, Metro, WaitingGradient, Image, System }
	public enum ProgressBarBackgroundStyles { None, Gradient, Tube, MultipleColors, VerticalGradient, Image, System }
	public enum ProgressBarTextStyles { None, Percentage, Value, Both, Custom }

	/// <summary>A progress bar that paints its fill (solid, gradient or tube) and its value as text.</summary>
	public class ProgressBarAdv : Control, ISupportInitialize
	{
		int value, minimum, maximum = 100;

		public void BeginInit() { }
		public void EndInit() { }

		public ProgressBarAdv()
		{
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
			Step = 1;
			BorderColor = Color.Black;
			FontColor = Color.Black;
			TextStyle = ProgressBarTextStyles.Percentage;
			ProgressStyle = ProgressBarStyles.Constant;
		}

		public int Maximum { get { return maximum; } set { maximum = value; Invalidate(); } }

		public int Value
		{
			get { return value; }
			set { this.value = Math.Max(minimum, Math.Min(maximum, value)); Invalidate(); }
		}

		public int Step { get; set; }

		public ProgressBarStyles ProgressStyle { get; set; }
		public ProgressBarBackgroundStyles BackgroundStyle { get; set; }
		public ProgressBarTextStyles TextStyle { get; set; }
		public Color BackGradientStartColor { get; set; }
		public Color BackGradientEndColor { get; set; }
		public Color BackTubeStartColor { get; set; }
		public Color BackTubeEndColor { get; set; }
		public Color[] BackMultipleColors { get; set; }
		public bool BackSegments { get; set; }
		public Color BorderColor { get; set; }
		public bool CustomWaitingRender { get; set; }
		public Color FontColor { get; set; }
		public Image ForegroundImage { get; set; }
		public Color GradientStartColor { get; set; }
		public Color GradientEndColor { get; set; }
		public Color[] MultipleColors { get; set; }
		public int SegmentWidth { get; set; }
		public bool ThemesEnabled { get; set; }
		public Color TubeStartColor { get; set; }
		public Color TubeEndColor { get; set; }
		public int WaitingGradientWidth { get; set; }

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Rectangle r = ClientRectangle;
			r.Width--;
			r.Height--;
			g.Clear(BackColor);
			int range = Math.Max(1, maximum - minimum);
			var fill = new Rectangle(r.X + 1, r.Y + 1, (int)((long)(r.Width - 1) * (value - minimum) / range), r.Height - 1);
			if (fill.Width > 0 && fill.Height > 0)
			{
				// Only Gradient and Tube get their own fill; every other style, such as
				// MultipleColors or Image, draws as a solid ForeColor bar, and the Back* settings,
				// segments and ForegroundImage are not drawn, unlike Syncfusion.
				switch (ProgressStyle)
				{
					case ProgressBarStyles.Gradient:
						using (var b = new LinearGradientBrush(r, GradientStartColor, GradientEndColor, LinearGradientMode.Horizontal))
							g.FillRectangle(b, fill);
						break;
					case ProgressBarStyles.Tube:
						using (var b = new LinearGradientBrush(r, TubeStartColor, TubeEndColor == Color.Transparent ? ControlPaint.Light(TubeStartColor) : TubeEndColor, LinearGradientMode.Vertical))
							g.FillRectangle(b, fill);
						break;
					default:
						using (var b = new SolidBrush(ForeColor))
							g.FillRectangle(b, fill);
						break;
				}
			}
			using (var p = new Pen(BorderColor))
				g.DrawRectangle(p, r);
			string text = DisplayText();
			if (text.Length > 0)
				TextRenderer.DrawText(g, text, Font, ClientRectangle, FontColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}

		string DisplayText()
		{
			int percent = (int)(100L * (value - minimum) / Math.Max(1, maximum - minimum));
			switch (TextStyle)
			{
				case ProgressBarTextStyles.Percentage: return percent + "%";
				case ProgressBarTextStyles.Value: return value.ToString();
				case ProgressBarTextStyles.Both: return value + " (" + percent + "%)";
				case ProgressBarTextStyles.Custom: return Text;
				default: return string.Empty;
			}
		}
	}

	/// <summary>A check box; with ImageCheckBox it draws CheckedImage or UncheckedImage in place of the box.</summary>
	public class CheckBoxAdv : CheckBox, ISupportInitialize
	{
		public void BeginInit() { }
		public void EndInit() { }

		/// <summary>
		/// The border, gradient, hot-border and shadow settings are only stored in this stub, while
		/// Syncfusion draws the box with them.
		/// </summary>
		public Color BorderColor { get; set; }
		public Image CheckedImage { get; set; }
		public Image UncheckedImage { get; set; }
		public Color GradientStart { get; set; }
		public Color GradientEnd { get; set; }
		public Color HotBorderColor { get; set; }
		public bool ImageCheckBox { get; set; }
		public Size ImageCheckBoxSize { get; set; }
		public Color ShadowColor { get; set; }
		public Point ShadowOffset { get; set; }
		public bool StretchImage { get; set; }
		public bool ThemesEnabled { get; set; }

		protected override void OnPaint(PaintEventArgs e)
		{
			Image image = Checked ? CheckedImage : UncheckedImage;
			if (!ImageCheckBox || image == null)
			{
				base.OnPaint(e);
				return;
			}
			if (Parent != null)
				e.Graphics.Clear(Parent.BackColor);
			Size size = StretchImage || ImageCheckBoxSize.IsEmpty ? ClientSize : ImageCheckBoxSize;
			e.Graphics.DrawImage(image, new Rectangle(Point.Empty, size));
			if (!string.IsNullOrEmpty(Text))
				TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(size.Width + 2, 0, Width - size.Width - 2, Height), ForeColor, TextFormatFlags.VerticalCenter);
		}
	}

	/// <summary>A part of a rich tool tip: text, font and picture.</summary>
	public class ToolTipItem
	{
		public string Text { get; set; }
		public Font Font { get; set; }
		public Image Image { get; set; }
	}

	/// <summary>The content of a SuperToolTip: header, body and footer.</summary>
	public class ToolTipInfo
	{
		readonly ToolTipItem header = new ToolTipItem(), body = new ToolTipItem(), footer = new ToolTipItem();

		public ToolTipItem Header { get { return header; } }
		public ToolTipItem Body { get { return body; } }
		public ToolTipItem Footer { get { return footer; } }
		public bool Separator { get; set; }
		public Color BackColor { get; set; }

		public override string ToString()
		{
			string text = string.Empty;
			foreach (ToolTipItem item in new[] { header, body, footer })
				if (!string.IsNullOrEmpty(item.Text))
					text += (text.Length > 0 ? "\n\n" : string.Empty) + item.Text;
			return text;
		}
	}

	/// <summary>Rich tool tips shown as WinForms tool tips with the header, body and footer texts.</summary>
	public class SuperToolTip : Component
	{
		public enum FadingType { System, Fade, None }

		readonly ToolTip toolTip = new ToolTip();

		public SuperToolTip(Control container) { }

		public int InitialDelay { get { return toolTip.InitialDelay; } set { toolTip.InitialDelay = value; } }
		/// <summary>
		/// MaxWidth is only stored, and the tip shows plain text without the items' fonts, images
		/// or separator, unlike Syncfusion's formatted header, body and footer.
		/// </summary>
		public int MaxWidth { get; set; }
		/// <summary>
		/// Setting System reads back as Fade here, because the WinForms tool tip only has fading on
		/// or off.
		/// </summary>
		public FadingType UseFading { get { return toolTip.UseFading ? FadingType.Fade : FadingType.None; } set { toolTip.UseFading = value != FadingType.None; } }

		/// <summary>How long a tip stays, in milliseconds; 0 keeps it until the pointer leaves.</summary>
		public int ToolTipDuration { get { return toolTip.AutoPopDelay; } set { toolTip.AutoPopDelay = value > 0 ? value : 32767; } }

		public void SetToolTip(Control control, ToolTipInfo info)
		{
			if (info != null && info.BackColor != Color.Empty)
			{
				toolTip.OwnerDraw = false;
				toolTip.BackColor = info.BackColor;
			}
			toolTip.SetToolTip(control, info == null ? null : info.ToString());
		}

		public void Hide()
		{
			toolTip.Active = false;
			toolTip.Active = true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				toolTip.Dispose();
			base.Dispose(disposing);
		}
	}
}
