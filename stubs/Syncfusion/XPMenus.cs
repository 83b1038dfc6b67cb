// Stand-in for Syncfusion's XPMenus (Syncfusion.Tools.Windows), which no registry serves: the bar
// manager, parent and list items, popup menus and tool bars around 004's BarItem. Menus and bars
// show as WinForms tool strips built from the items; a click on one calls the item's PerformClick.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools.XPMenus
{
	[Flags]
	public enum BarStyle
	{
		None = 0, AllowQuickCustomizing = 1, DrawDragBorder = 2, DrawDragBorderWhenFloating = 4,
		IsMainMenu = 8, MultiLine = 16, RotateWhenVertical = 32, Visible = 64, UseWholeRow = 128,
		DockingFullRow = 256, IsStatusBar = 512, HideAll = 1024, HideCustomization = 2048,
		AllowQuickCustomizingAndVisible = AllowQuickCustomizing | Visible, Default = AllowQuickCustomizing | DrawDragBorder | Visible
	}

	/// <summary>A list of bar items that tells its owner when it changes.</summary>
	public class BarItems : CollectionBase
	{
		public event EventHandler Changed;

		public BarItem this[int index] { get { return (BarItem)List[index]; } }

		public int Add(BarItem item) { return List.Add(item); }

		public void AddRange(BarItem[] items)
		{
			foreach (BarItem item in items)
				List.Add(item);
		}

		public void Remove(BarItem item) { if (List.Contains(item)) List.Remove(item); }
		public int IndexOf(BarItem item) { return List.IndexOf(item); }

		/// <summary>An ID is valid for an item when no other item of the list carries it.</summary>
		public bool IsValidItemID(BarItem item, string id)
		{
			if (string.IsNullOrEmpty(id))
				return true;
			foreach (BarItem other in List)
				if (other != item && other.ID == id)
					return false;
			return true;
		}

		protected override void OnInsertComplete(int index, object value)
		{
			((BarItem)value).OnContainmentChanged(new ContainmentChangedEventArgs(this, true));
			OnChanged();
		}

		protected override void OnRemoveComplete(int index, object value)
		{
			((BarItem)value).OnContainmentChanged(new ContainmentChangedEventArgs(this, false));
			OnChanged();
		}

		protected override void OnClearComplete() { OnChanged(); }

		void OnChanged()
		{
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}
	}

	/// <summary>Owns the items of a form's bars: their image lists, IDs and the clicked-item event.</summary>
	public class BarManager : Component
	{
		readonly BarItems items = new BarItems();
		readonly StringCollection categories = new StringCollection();

		public BarItems Items { get { return items; } }
		public StringCollection Categories { get { return categories; } }
		public ImageList ImageList { get; set; }
		public ImageList LargeImageList { get; set; }
		public BarItem SelectedItem { get; set; }
		public bool Customizing { get; set; }
		public Form Form { get; set; }

		public virtual MainFrameBarManager MainFrameBarManager { get { return this as MainFrameBarManager; } }

		public new bool DesignMode { get { return base.DesignMode; } }

		public event BarItemClickedEventHandler ItemClicked;

		protected internal virtual void OnItemClicked(BarItemClickedEventArgs args)
		{
			if (ItemClicked != null)
				ItemClicked(this, args);
		}
	}

	/// <summary>The bar manager of a main form; it keeps the items clicked most recently first.</summary>
	public class MainFrameBarManager : BarManager
	{
		readonly ArrayList recentlyUsed = new ArrayList();

		public void RecordRecentlyUsedItemClicked(BarItem item)
		{
			recentlyUsed.Remove(item);
			recentlyUsed.Insert(0, item);
		}
	}

	/// <summary>An item that opens a submenu of its Items.</summary>
	public class ParentBarItem : BarItem
	{
		readonly BarItems items = new BarItems();
		readonly ArrayList separatorIndices = new ArrayList();

		public ParentBarItem() { }
		public ParentBarItem(string text) : base(text) { }

		public BarItems Items { get { return items; } }

		/// <summary>Indices of the items that a separator precedes.</summary>
		public ArrayList SeparatorIndices { get { return separatorIndices; } }

		/// <summary>
		/// Style and Office2007Theme are only stored in this stub, so the menus keep the tool
		/// strip's default look; in Syncfusion they choose the visual style the popup is drawn in.
		/// </summary>
		public VisualStyle Style { get; set; }
		public Office2007Theme Office2007Theme { get; set; }

		public event EventHandler BeforePopup;
		public event EventHandler Popup;
		public event EventHandler PopupClosed;

		/// <summary>Puts a separator in front of the item.</summary>
		public void BeginGroupAt(BarItem item)
		{
			int i = items.IndexOf(item);
			if (i >= 0 && !separatorIndices.Contains(i))
				separatorIndices.Add(i);
		}

		internal void OnBeforePopup()
		{
			if (BeforePopup != null)
				BeforePopup(this, EventArgs.Empty);
			if (Popup != null)
				Popup(this, EventArgs.Empty);
		}

		internal void OnPopupClosed()
		{
			if (PopupClosed != null)
				PopupClosed(this, EventArgs.Empty);
		}

		/// <summary>Fills a tool strip item list with the menu entries of this item's children.</summary>
		internal void FillMenu(ToolStripItemCollection target)
		{
			target.Clear();
			for (int i = 0; i < items.Count; i++)
			{
				BarItem item = items[i];
				if (!item.Visible)
					continue;
				if (separatorIndices.Contains(i) && target.Count > 0)
					target.Add(new ToolStripSeparator());
				ListBarItem list = item as ListBarItem;
				if (list != null)
					list.AddEntries(target);
				else
					target.Add(MenuItems.Create(item));
			}
		}
	}

	public class ListBarItemClickedEventArgs : EventArgs
	{
		public ListBarItemClickedEventArgs(int indexClicked) { IndexClicked = indexClicked; }
		public int IndexClicked { get; private set; }
	}

	/// <summary>An item that shows as one menu entry per caption; a click raises Click with the entry's index.</summary>
	public class ListBarItem : BarItem
	{
		readonly StringCollection childCaptions = new StringCollection();
		readonly ArrayList tags = new ArrayList();
		readonly ArrayList checkedIndices = new ArrayList();

		public ListBarItem() { }

		public StringCollection ChildCaptions { get { return childCaptions; } }
		public ArrayList Tags { get { return tags; } }
		public ArrayList CheckedIndices { get { return checkedIndices; } }
		public bool UseNumberedList { get; set; }

		internal void AddEntries(ToolStripItemCollection target)
		{
			for (int i = 0; i < childCaptions.Count; i++)
			{
				string caption = childCaptions[i];
				if (caption == "-")
				{
					target.Add(new ToolStripSeparator());
					continue;
				}
				if (UseNumberedList)
					caption = "&" + (i + 1) + " " + caption;
				int index = i;
				var entry = new ToolStripMenuItem(caption) { Checked = checkedIndices.Contains(i), Enabled = Enabled };
				var fontArgs = new ProvideFontInfoEventArgs(entry.Font);
				OnProvideFontInfo(fontArgs);
				entry.Font = fontArgs.Font;
				entry.Click += delegate { PerformListClick(index); };
				target.Add(entry);
			}
		}

		public void PerformListClick(int index)
		{
			OnItemClicked(new ListBarItemClickedEventArgs(index));
		}
	}

	/// <summary>Turns bar items into tool strip items.</summary>
	internal static class MenuItems
	{
		public static ToolStripItem Create(BarItem item)
		{
			ParentBarItem parent = item as ParentBarItem;
			var entry = new ToolStripMenuItem(item.Text)
			{
				Enabled = item.Enabled,
				Checked = item.Checked,
				ShortcutKeyDisplayString = item.ShortcutText,
				ToolTipText = item.Tooltip,
				Image = ImageOf(item),
			};
			if (parent != null)
			{
				entry.DropDownItems.Add(new ToolStripMenuItem());
				entry.DropDownOpening += delegate
				{
					parent.OnBeforePopup();
					parent.FillMenu(entry.DropDownItems);
				};
				entry.DropDownClosed += delegate { parent.OnPopupClosed(); };
			}
			else
				entry.Click += delegate { item.PerformClick(); };
			return entry;
		}

		public static Image ImageOf(BarItem item)
		{
			ImageList list = item.ImageList;
			if (list != null && item.ImageIndex >= 0 && item.ImageIndex < list.Images.Count)
				return list.Images[item.ImageIndex];
			return null;
		}
	}

	/// <summary>A context menu of a ParentBarItem's items.</summary>
	public class PopupMenu : Component
	{
		ContextMenuStrip strip;

		public PopupMenu() { }
		public PopupMenu(IContainer container) : this() { if (container != null) container.Add(this); }

		public ParentBarItem ParentBarItem { get; set; }
		public bool SynchronousPopup { get; set; }
		public bool IsShowing() { return strip != null && strip.Visible; }

		public event EventHandler BeforePopup;

		/// <summary>Shows the menu at a point of the control.</summary>
		public bool Show(Control control, Point location)
		{
			return ShowPopup(control, control.PointToScreen(location));
		}

		bool ShowPopup(Control owner, Point screenLocation)
		{
			if (ParentBarItem == null)
				return false;
			if (BeforePopup != null)
				BeforePopup(this, EventArgs.Empty);
			CloseStrip();
			strip = new ContextMenuStrip();
			ParentBarItem.OnBeforePopup();
			ParentBarItem.FillMenu(strip.Items);
			if (strip.Items.Count == 0)
				return false;
			ParentBarItem pbi = ParentBarItem;
			strip.Closed += delegate { pbi.OnPopupClosed(); };
			if (owner != null)
				strip.Show(owner, owner.PointToClient(screenLocation));
			else
				strip.Show(screenLocation);
			if (SynchronousPopup)
			{
				ContextMenuStrip shown = strip;
				while (shown.Visible && !shown.IsDisposed)
					Application.DoEvents();
			}
			return true;
		}

		void CloseStrip()
		{
			if (strip != null)
			{
				strip.Close();
				strip = null;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && strip != null)
				strip.Dispose();
			base.Dispose(disposing);
		}
	}

	/// <summary>A row of items: the content of a tool bar.</summary>
	public class Bar
	{
		readonly BarItems items = new BarItems();

		public Bar(BarManager manager, string barName)
		{
			Manager = manager;
			BarName = barName;
			Text = barName;
		}

		/// <summary>
		/// dockState and rowInfo are ignored in this stub, so a bar built this way gets only its
		/// style; in Syncfusion these arguments set where the bar docks and which row it takes.
		/// </summary>
		public Bar(BarManager manager, string barName, BarStyle barStyle, object dockState, object rowInfo) : this(manager, barName)
		{
			BarStyle = barStyle;
		}

		public BarManager Manager { get; private set; }
		public string BarName { get; set; }
		public string Text { get; set; }
		public BarStyle BarStyle { get; set; }
		public BarItems Items { get { return items; } }
	}

	/// <summary>Finds the bar item under a point of a tool bar.</summary>
	public class BarRenderer
	{
		readonly ToolStrip strip;

		internal BarRenderer(ToolStrip strip) { this.strip = strip; }

		/// <summary>The index of the item at the point, or -1.</summary>
		public int HitTestBarItems(Point point)
		{
			Point p = strip.PointToClient(strip.Parent.PointToScreen(point));
			for (int i = 0; i < strip.Items.Count; i++)
				if (strip.Items[i].Bounds.Contains(p))
					return i;
			return -1;
		}
	}

	/// <summary>A tool bar control showing the items of its Bar as buttons.</summary>
	public class XPToolBar : Control
	{
		readonly ToolStrip strip = new ToolStrip { Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden, CanOverflow = true };
		Bar bar;
		protected BarRenderer barRenderer;

		public XPToolBar()
		{
			Controls.Add(strip);
			barRenderer = new BarRenderer(strip);
			Bar = new Bar(null, "");
		}

		public Bar Bar
		{
			get { return bar; }
			set
			{
				if (bar != null)
					bar.Items.Changed -= items_Changed;
				bar = value ?? new Bar(null, "");
				bar.Items.Changed += items_Changed;
				Rebuild();
			}
		}

		public BarItems Items { get { return bar.Items; } }
		/// <summary>
		/// ThemesEnabled is only stored in this stub and does not change how the strip is drawn,
		/// unlike Syncfusion, where it turns on drawing with the system's visual styles.
		/// </summary>
		public bool ThemesEnabled { get; set; }

		void items_Changed(object sender, EventArgs e) { Rebuild(); }

		/// <summary>Makes a button for each visible item; a parent item becomes a drop-down.</summary>
		public void Rebuild()
		{
			strip.Items.Clear();
			foreach (BarItem item in bar.Items)
			{
				if (!item.Visible)
					continue;
				ParentBarItem parent = item as ParentBarItem;
				ToolStripItem button;
				if (parent != null)
				{
					var dd = new ToolStripDropDownButton(item.Text, MenuItems.ImageOf(item));
					dd.DropDownItems.Add(new ToolStripMenuItem());
					dd.DropDownOpening += delegate { parent.OnBeforePopup(); parent.FillMenu(dd.DropDownItems); };
					button = dd;
				}
				else
				{
					var b = new ToolStripButton(item.Text, MenuItems.ImageOf(item)) { Checked = item.Checked };
					BarItem clicked = item;
					b.Click += delegate { clicked.PerformClick(); };
					button = b;
				}
				button.Enabled = item.Enabled;
				button.ToolTipText = item.Tooltip;
				button.DisplayStyle = button.Image != null && item.PaintStyle != PaintStyle.ImageAndText ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.ImageAndText;
				item.PropertyChanged -= item_PropertyChanged;
				item.PropertyChanged += item_PropertyChanged;
				strip.Items.Add(button);
			}
		}

		void item_PropertyChanged(object sender, Syncfusion.ComponentModel.SyncfusionPropertyChangedEventArgs e)
		{
			int i = bar.Items.IndexOf((BarItem)sender);
			if (i < 0)
				return;
			if (e.PropertyName == "Enabled" || e.PropertyName == "Checked")
			{
				BarItem item = (BarItem)sender;
				foreach (ToolStripItem b in strip.Items)
					if (b.Text == item.Text)
					{
						b.Enabled = item.Enabled;
						if (b is ToolStripButton)
							((ToolStripButton)b).Checked = item.Checked;
					}
			}
			else
				Rebuild();
		}
	}
}
