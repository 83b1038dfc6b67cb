// Stand-in for TD.SandDock's TabControl and TabPage, which no registry serves: the WinForms tab
// control with SandDock's names (SelectedPage, TabImage, TabStripBounds, GetTabPageAt). Renderer,
// border and tab layout are kept as set; the tabs draw the WinForms way.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TD.SandDock.Rendering;

namespace TD.SandDock.Rendering
{
	public enum BorderStyle { None, Flat, RaisedThin, RaisedThick, SunkenThin, SunkenThick }
}

namespace TD.SandDock
{
	public enum TabLayout { SingleLineFixed, SingleLineAutoSize, SingleLineScrollable, MultiLine, Scrollable, FitChampion }

	public class TabPage : System.Windows.Forms.TabPage
	{
		Image tabImage;

		public TabPage() { }
		public TabPage(string text) : base(text) { }

		public TD.SandDock.Rendering.BorderStyle BorderStyle { get; set; }

		/// <summary>The picture on the tab; it goes into the tab control's image list.</summary>
		public Image TabImage
		{
			get { return tabImage; }
			set
			{
				tabImage = value;
				ApplyImage();
			}
		}

		internal void ApplyImage()
		{
			TabControl tabs = Parent as TabControl;
			if (tabs == null)
				return;
			if (tabImage == null)
			{
				ImageIndex = -1;
				return;
			}
			if (tabs.ImageList == null)
				tabs.ImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
			// Mono's ImageList can't look an image up (IndexOf throws), so the control keeps its own map.
			int i;
			if (!tabs.imageIndices.TryGetValue(tabImage, out i))
			{
				tabs.ImageList.Images.Add(tabImage);
				i = tabs.ImageList.Images.Count - 1;
				tabs.imageIndices.Add(tabImage, i);
			}
			ImageIndex = i;
		}

		protected override void OnParentChanged(EventArgs e)
		{
			base.OnParentChanged(e);
			ApplyImage();
		}
	}

	public class TabControl : System.Windows.Forms.TabControl
	{
		readonly TabPageCollection pages;
		ITabControlRenderer renderer;
		internal readonly System.Collections.Generic.Dictionary<Image, int> imageIndices = new System.Collections.Generic.Dictionary<Image, int>();

		public TabControl()
		{
			pages = new TabPageCollection(this);
		}

		public new TabPageCollection TabPages { get { return pages; } }

		public TabPage SelectedPage
		{
			get { return SelectedTab as TabPage; }
			set { SelectedTab = value; }
		}

		public event EventHandler SelectedPageChanged;

		public TD.SandDock.Rendering.BorderStyle BorderStyle { get; set; }

		public ITabControlRenderer Renderer
		{
			get { return renderer; }
			set
			{
				renderer = value;
				if (renderer != null)
					BackColor = renderer.Background;
			}
		}

		public TabLayout TabLayout
		{
			get
			{
				if (Multiline)
					return TabLayout.MultiLine;
				return SizeMode == TabSizeMode.Fixed ? TabLayout.SingleLineFixed : TabLayout.SingleLineAutoSize;
			}
			set
			{
				Multiline = value == TabLayout.MultiLine;
				SizeMode = value == TabLayout.SingleLineFixed ? TabSizeMode.Fixed : TabSizeMode.Normal;
			}
		}

		/// <summary>The band that holds the tabs, in client coordinates.</summary>
		public Rectangle TabStripBounds
		{
			get
			{
				Rectangle display = DisplayRectangle;
				switch (Alignment)
				{
					case TabAlignment.Bottom: return new Rectangle(0, display.Bottom, Width, Height - display.Bottom);
					case TabAlignment.Left: return new Rectangle(0, 0, display.Left, Height);
					case TabAlignment.Right: return new Rectangle(display.Right, 0, Width - display.Right, Height);
					default: return new Rectangle(0, 0, Width, Math.Max(0, display.Top));
				}
			}
		}

		/// <summary>The page whose tab is at the point, or null.</summary>
		public TabPage GetTabPageAt(Point position)
		{
			for (int i = 0; i < TabCount; i++)
				if (GetTabRect(i).Contains(position))
					return base.TabPages[i] as TabPage;
			return null;
		}

		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			base.OnSelectedIndexChanged(e);
			if (SelectedPageChanged != null)
				SelectedPageChanged(this, EventArgs.Empty);
		}
	}
}
