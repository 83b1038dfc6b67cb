/*
 * Implements a scrollable Windows Forms control that lays out a collection of items as a grid of
 * image cells, optionally with a text column, and handles hover, selection, panning and drag
 * start. Every appearance setter calls LayoutItems, which turns the sizes, gaps, paddings, mode
 * and alignment into cell geometry and content size. LayoutItems then clamps the pan offset and
 * pushes it to the native scroll bars. OnPaint and GetItemIndexAt both read that cached geometry,
 * so they agree only after a layout has run. Mouse handlers move a small state machine (None, Pan,
 * Selecting, DragDrop) that decides when a click selects an item and when a drag event fires.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Repository
{
	[DefaultEvent("SelectionChanged")]
	public class VListView : Control, System.ComponentModel.ISupportInitialize
	{
		/// <summary>
		/// Image size used for cells in the Large and LargeIconList modes.
		/// </summary>
		private Size largeImageSize = new Size(32, 32);
		[VCategory("Property Changed")]
		public event EventHandler LargeImageSizeChanged;
		[Category("Appearance")]
		public Size LargeImageSize
		{
			get { return largeImageSize; }
			set
			{
				if (largeImageSize != value)
				{
					largeImageSize = value;
                    LayoutItems();
					if (LargeImageSizeChanged != null) LargeImageSizeChanged(this, EventArgs.Empty);
				}
			}
		}

        /// <summary>
        /// Image size used for cells in the Icon and List modes.
        /// </summary>
        private Size smallImageSize = new Size(16, 16);
        [VCategory("Property Changed")]
        public event EventHandler SmallImageSizeChanged;
        [VCategory("Appearance")]
        public Size SmallImageSize
        {
            get { return smallImageSize; }
            set
            {
                if (smallImageSize != value)
                {
                    smallImageSize = value;
                    LayoutItems();
                    if (SmallImageSizeChanged != null) SmallImageSizeChanged(this, EventArgs.Empty);
                }
            }
        }

		private int hGap = 8;
		[VCategory("Property Changed")]
		public event EventHandler HGapChanged;
		[VCategory("Appearance")]
		[DefaultValue(8)]
		public int HGap
		{
			get { return hGap; }
			set
			{
				// Negative gaps are stored as 0, so the column pitch (item width plus gap) never
				// drops below the item width.
				if (value < 0) value = 0;
				if (value != hGap)
				{
					hGap = value;
                    LayoutItems();
					if (HGapChanged != null) HGapChanged(this, EventArgs.Empty);
				}
			}
		}

		private int vGap = 8;
		[VCategory("Property Changed")]
		public event EventHandler VGapChanged;
		[VCategory("Appearance")]
		[DefaultValue(8)]
		public int VGap
		{
			get { return vGap; }
			set
			{
				if (value < 0) value = 0;
				if (value != vGap)
				{
					vGap = value;
                    LayoutItems();
					if (VGapChanged != null) VGapChanged(this, EventArgs.Empty);
				}
			}
		}

		private int hPadding = 8;
		[VCategory("Property Changed")]
		public event EventHandler HPaddingChanged;
		[VCategory("Appearance")]
		[DefaultValue(8)]
		public int HPadding
		{
			get { return hPadding; }
			set
			{
				// Padding is subtracted twice from the client size in LayoutItems, once per side,
				// so it is clamped at 0 here.
				if (value < 0) value = 0;
				if (value != hPadding)
				{
					hPadding = value;
                    LayoutItems();
					if (HPaddingChanged != null) HPaddingChanged(this, EventArgs.Empty);
				}
			}
		}

		private int vPadding = 8;
		[VCategory("Property Changed")]
		public event EventHandler VPaddingChanged;
		[VCategory("Appearance")]
		[DefaultValue(8)]
		public int VPadding
		{
			get { return vPadding; }
			set
			{
				if (value < 0) value = 0;
				if (value != vPadding)
				{
					vPadding = value;
                    LayoutItems();
					if (VPaddingChanged != null) VPaddingChanged(this, EventArgs.Empty);
				}
			}
		}

        private int textColumnWidth = 120;
        [VCategory("Property Changed")]
        public event EventHandler TextColumnWidthChanged;
        [VCategory("Appearance")]
        [DefaultValue(120)]
        public int TextColumnWidth
        {
            get { return textColumnWidth; }
            set
            {
                if (value < 0) value = 0;
                if (value != textColumnWidth)
                {
                    textColumnWidth = value;
                    LayoutItems();
                    if (TextColumnWidthChanged != null) TextColumnWidthChanged(this, EventArgs.Empty);
                }
            }
        }

        private VListViewMode viewMode = VListViewMode.Large;
        [VCategory("Property Changed")]
        public event EventHandler ViewModeChanged;
        [VCategory("Appearance")]
        [DefaultValue(VListViewMode.Large)]
        public VListViewMode ViewMode
        {
            get { return viewMode; }
            set
            {
                if (viewMode != value)
                {
                    viewMode = value;
                    LayoutItems();
                    if (ViewModeChanged != null) ViewModeChanged(this, EventArgs.Empty);
                }
            }
        }

        private bool center = false;
        [VCategory("Property Changed")]
        public event EventHandler CenterChanged;
        [VCategory("Appearance")]
        [DefaultValue(false)]
        public bool Center
        {
            get { return center; }
            set
            {
                if (center != value)
                {
                    center = value;
                    LayoutItems();
                    if (CenterChanged != null) CenterChanged(this, EventArgs.Empty);
                }
            }
        }

		private VListViewAlignment alignment = VListViewAlignment.TopRight;
		[VCategory("Property Changed")]
		public event EventHandler AlignmentChanged;
		[VCategory("Appearance")]
		[DefaultValue(VListViewAlignment.TopRight)]
		public VListViewAlignment Alignment
		{
			get { return alignment; }
			set
			{
				if (alignment != value)
				{
					alignment = value;
                    LayoutItems();
					if (AlignmentChanged != null) AlignmentChanged(this, EventArgs.Empty);
				}
			}
		}

		private int itemBgdAlpha = 32;
		[VCategory("Property Changed")]
		public event EventHandler ItemBgdAlphaChanged;
		[VCategory("Appearance")]
		[DefaultValue(32)]
		public int ItemBgdAlpha
		{
			get { return itemBgdAlpha; }
			set
			{
				// The value is clamped to the 0–255 alpha range, so setting 300 stores 255. Only a
				// repaint follows, because alpha does not change the geometry.
				value = value < 0 ? 0 : (value > 255 ? 255 : value);
				if (itemBgdAlpha != value)
				{
					itemBgdAlpha = value;
                    Invalidate();
					if (ItemBgdAlphaChanged != null) ItemBgdAlphaChanged(this, EventArgs.Empty);
				}
			}
		}

		private int itemBgdAlphaHL = 48;
		[VCategory("Property Changed")]
		public event EventHandler ItemBgdAlphaHLChanged;
		[VCategory("Appearance")]
		[DefaultValue(32)]
		public int ItemBgdAlphaHL
		{
			get { return itemBgdAlphaHL; }
			set
			{
				value = value < 0 ? 0 : (value > 255 ? 255 : value);
				if (itemBgdAlphaHL != value)
				{
					itemBgdAlphaHL = value;
                    Invalidate();
					if (ItemBgdAlphaHLChanged != null) ItemBgdAlphaHLChanged(this, EventArgs.Empty);
				}
			}
		}

		private Color highlightColor = Color.Black;
		[VCategory("Property Changed")]
		public event EventHandler HighlightColorChanged;
		[VCategory("Appearance")]
		[DefaultValue("Black")]
		public Color HighlightColor
		{
			get { return highlightColor; }
			set
			{
				if (highlightColor != value)
				{
					highlightColor = value;
                    Invalidate(); 
					if (HighlightColorChanged != null) HighlightColorChanged(this, EventArgs.Empty);
				}
			}
		}

		private Color selectionColor = Color.Black;
		[VCategory("Property Changed")]
		public event EventHandler SelectionColorChanged;
		[VCategory("Appearance")]
		[DefaultValue("Black")]
		public Color SelectionColor
		{
			get { return selectionColor; }
			set
			{
				if (selectionColor != value)
				{
					selectionColor = value;
                    Invalidate(); 
					if (SelectionColorChanged != null) SelectionColorChanged(this, EventArgs.Empty);
				}
			}
		}

		private VListViewItemCollection items;
		[VCategory("Property Changed")]
		public event EventHandler ItemsChanged;
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public VListViewItemCollection Items
		{
			get { return items; }
			set
			{
				if (items != value)
				{
					// The old selection refers to items of the previous collection, so it is
					// emptied before the swap.
					selection.Clear();
					if (items != null)
					{
						// Handlers are moved from the old collection to the new one so that only
						// the current collection drives layout and selection cleanup.
						items.Modified -= new EventHandler(items_Modified);
						items.ItemRemoved -= new VListViewItemEventHandler(items_ItemRemoved);
					}
					items = value;
					if (items != null)
					{
						items.Modified += new EventHandler(items_Modified);
						items.ItemRemoved += new VListViewItemEventHandler(items_ItemRemoved);
					}
					LayoutItems();
					if (ItemsChanged != null) ItemsChanged(this, EventArgs.Empty);
				}
			}
		}

		void items_Modified(object sender, EventArgs e)
		{
			LayoutItems();
		}

		/// <summary>
		/// Keeps the selection from holding items that are no longer in the collection.
		/// </summary>
		void items_ItemRemoved(VListViewItemCollection items, VListViewItem item)
		{
			selection.Remove(item);
		}

		private bool multiSelection = false;
		[VCategory("Property Changed")]
		public event EventHandler MultiSelectionChanged;
		[VCategory("Behavior")]
		[DefaultValue(false)]
		public bool MultiSelection
		{
			get { return multiSelection; }
			set
			{
				if (multiSelection != value)
				{
					multiSelection = value;
					// When multi-selection is turned off, only the most recently added selected
					// item is kept.
					if (!multiSelection && selection.Count > 0)
					{
						selection.BeginUpdate();
						VListViewItem last = selection[selection.Count - 1];
						selection.Clear();
						selection.Add(last);
						selection.EndUpdate();
					}
					if (MultiSelectionChanged != null) MultiSelectionChanged(this, EventArgs.Empty);
				}
			}
		}

		private bool selectable = true;
		[VCategory("Property Changed")]
		public event EventHandler SelectableChanged;
		[VCategory("Behavior")]
		[DefaultValue(true)]
		public bool Selectable
		{
			get { return selectable; }
			set
			{
				if (selectable != value)
				{
					selectable = value;
					if (!selectable) selection.Clear();
					if (SelectableChanged != null) SelectableChanged(this, EventArgs.Empty);
				}
			}
		}

		private VItemDragEventHandler itemDrag;
		[VCategory("Action")]
		public event VItemDragEventHandler ItemDrag
		{
			add { itemDrag = (VItemDragEventHandler)Delegate.Combine(itemDrag, value); }
			remove { itemDrag = (VItemDragEventHandler)Delegate.Remove(itemDrag, value); }
		}

		private VListViewItemCollection selection;
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public VListViewItem[] SelectedItems
		{
			get
			{
				// Returns a copy, so callers can change the array without touching the internal
				// selection.
				VListViewItem[] items = new VListViewItem[selection.Count];
				selection.CopyTo(items, 0);
				return items;
			}
		}
		public bool HasSelectedItems { get { return selection != null && selection.Count > 0; } }
		public VListViewItem SelectedItem
		{
			get { return selection.Count > 0 ? selection[0] : null; }
		}

		private void selection_Modified(object sender, EventArgs e)
		{
			OnSelectionModified();
		}

		protected virtual void OnSelectionModified()
		{
            Invalidate();
			if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
		}

		[VCategory("Action")]
		public event EventHandler SelectionChanged;

		public event EventHandler ItemClicked;

		protected virtual void OnItemClicked(int index)
		{
			if (ItemClicked != null) ItemClicked(this, EventArgs.Empty);
		}

		/// <summary>
		/// ItemClicked is raised before any selection check, so it also fires when Selectable is
		/// false or the index is out of range.
		/// </summary>
		protected void SelectItem(int index)
		{
            OnItemClicked(index);

			if (!selectable)
			{
				selection.Clear();
				return;
			}
			if (items == null) return;

			// An out-of-range index gives a null item, which only clears the selection.
			VListViewItem item = (index >= 0 && index < items.Count) ? items[index] : null;
			lock (selection.SyncRoot)
			{
				selection.BeginUpdate();
				// Without multi-selection and a held Shift key, the selection is cleared first, so
				// the item is then always added. With both, a click toggles the item in or out of
				// the existing set.
				if (!multiSelection || (Control.ModifierKeys & Keys.Shift) == 0)
					selection.Clear();
				if (item != null)
				{
					if (selection.Contains(item)) selection.Remove(item);
					else selection.Add(item);
				}
				selection.EndUpdate();
			}
		}

		public VListViewItem OverItem
		{
			get { return (overIndex >= 0 && overIndex < items.Count) ? items[overIndex] : null; }
		}


		/// <summary>
		/// The parameterless constructor turns the native scroll bars on.
		/// </summary>
		public VListView()
			: this(true)
		{
		}

		#region Constructor and WS_VSCROLL
		/// <summary>
		/// Shared text format for the text column: left-aligned, vertically centered, and trimmed
		/// with an ellipsis when the text is too wide.
		/// </summary>
		private static StringFormat fmtNearCenter;
		static VListView()
		{
			fmtNearCenter = new StringFormat(StringFormat.GenericTypographic);
			fmtNearCenter.Alignment = StringAlignment.Near;
			fmtNearCenter.LineAlignment = StringAlignment.Center;
			fmtNearCenter.Trimming = StringTrimming.EllipsisCharacter;
		}
		protected bool scrollBars;
		const int WS_VSCROLL = 0x200000;
		const int WS_HSCROLL = 0x100000;
		public VListView(bool scrollBars)
		{
			// The flag must be set before the window handle exists, because CreateParams reads it
			// to add the scroll bar styles.
			this.scrollBars = scrollBars;
			InitScrollBars();

			SetStyle(ControlStyles.DoubleBuffer, true);
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);

			// The selection collection is created before Items is assigned, because the Items
			// setter calls selection.Clear.
			selection = new VListViewItemCollection();
			selection.Modified += new EventHandler(selection_Modified);

			Items = new VListViewItemCollection();

			toolTip = new ToolTip();
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing) toolTip.Dispose();
			base.Dispose(disposing);
		}
		#endregion

		#region Design control
		bool initializing = false;
		/// <summary>
		/// While initializing, LayoutItems returns at once, so a batch of property sets does not
		/// relayout for each change. EndInit then performs a single layout.
		/// </summary>
		public void BeginInit()
		{
			initializing = true;
		}
		public void EndInit()
		{
			initializing = false;
			LayoutItems();
		}
		#endregion

		#region Helptext
		bool enableTooltip = true;
		[DefaultValue(true)]
		public bool EnableTooltip
		{
			get { return enableTooltip; }
			// Resets the cached tooltip text to null, so the next hover applies its text again.
			set { enableTooltip = value; SetToolTip(null); }
		}
		ToolTip toolTip;
		string lastToolTip;
		/// <summary>
		/// The last text is cached, so repeated hover updates over the same item do not reset the
		/// tooltip.
		/// </summary>
		protected void SetToolTip(string value)
		{
			if (value != lastToolTip)
			{
				if (enableTooltip) toolTip.SetToolTip(this, value);
				lastToolTip = value;
			}
		}
		#endregion

		#region LayoutItems and Scroll
		protected override void OnResize(EventArgs e)
		{
			LayoutItems();

			base.OnResize(e);
		}

		public override Font Font
		{
			get
			{
				return base.Font;
			}
			set
			{
				// Item height in the List modes depends on Font.Height, so a font change needs a
				// new layout.
				base.Font = value;
				LayoutItems();
			}
		}

		/// <summary>
		/// Offset of the content relative to the client area. It is 0 or negative on each axis, and
		/// the scroll position is its negation.
		/// </summary>
		Point panPosition = new Point(0, 0);

		protected override CreateParams CreateParams
		{
			get
			{
				if (scrollBars)
				{
					CreateParams cp = base.CreateParams;
					cp.Style |= WS_VSCROLL;
					cp.Style |= WS_HSCROLL;
					return cp;
				}
				else return base.CreateParams;
			}
		}

		#region ScrollBar
		enum Action
		{
			None,
			Pan,
			Selecting,
			DragDrop
		}
		private const int SIF_RANGE = 0x1;
		private const int SIF_PAGE = 0x2;
		private const int SIF_POS = 0x4;
		private const int SIF_DISABLENOSCROLL = 0x8;
		private const int SIF_TRACKPOS = 0x10;
		/// <summary>
		/// Range, page, position and track position are all sent on every update.
		/// </summary>
		private const int SIF_ALL = (SIF_RANGE | SIF_PAGE | SIF_POS | SIF_TRACKPOS);
		private const int SB_HORZ = 0;
		private const int SB_VERT = 1;
		private const int SB_CTL = 2;
		private const int SB_BOTH = 3;

		/// <summary>
		/// Field order must match the native scroll info structure passed to SetScrollInfo. cbSize
		/// is filled from Marshal.SizeOf in InitScrollBars.
		/// </summary>
		private struct SCROLLINFO
		{
			public int cbSize;
			public int fMask;
			public int nMin;
			public int nMax;
			public int nPage;
			public int nPos;
			public int nTrackPos;
		}

		private SCROLLINFO hScroll;
		private SCROLLINFO vScroll;

		[DllImport("User32")]
		private static extern bool SetScrollInfo(IntPtr hWnd, int fnBar, ref SCROLLINFO info, bool redraw);

		private void InitScrollBars()
		{
			if (!scrollBars) return;

			hScroll = new SCROLLINFO();
			vScroll = new SCROLLINFO();

			hScroll.cbSize = Marshal.SizeOf(hScroll);
			vScroll.cbSize = Marshal.SizeOf(vScroll);
		}

		private void SetScrollBars()
		{
			if (!scrollBars) return;
			if (this.IsDisposed) return;

			hScroll.fMask = SIF_ALL;
			hScroll.nMin = 0;
			// nMax is the last content pixel and nPage is the client size. For example, a content
			// width of 500 in a 300-wide client gives range 0–499 and a page of 300.
			hScroll.nMax = visibleSize.Width - 1;
			hScroll.nPos = -panPosition.X;
			hScroll.nPage = this.ClientSize.Width;
			SetScrollInfo(this.Handle, SB_HORZ, ref hScroll, true);

			vScroll.fMask = SIF_ALL;
			vScroll.nMin = 0;
			vScroll.nMax = visibleSize.Height - 1;
			vScroll.nPos = -panPosition.Y;
			vScroll.nPage = this.ClientSize.Height;
			SetScrollInfo(this.Handle, SB_VERT, ref vScroll, true);
		}

		private void SetPanPosition()
		{
			SetPanPosition(panPosition);
		}
		/// <summary>
		/// Clamps the requested offset so the content never shows empty space past its edges.
		/// Example: client width 300 and content width 500 give an allowed X range of −200 to 0, so
		/// −250 becomes −200. If the content fits, the offset is 0.
		/// </summary>
		private void SetPanPosition(Point p)
		{
			int x = p.X;
			int y = p.Y;

			if (visibleSize.Width <= this.ClientSize.Width)
			{
				x = 0;
			}
			else
			{
				int minX = this.ClientSize.Width - visibleSize.Width;
				if (x < minX) x = minX;
				if (x > 0) x = 0;
			}
			if (visibleSize.Height <= this.ClientSize.Height)
			{
				y = 0;
			}
			else
			{
				int minY = this.ClientSize.Height - visibleSize.Height;
				if (y < minY) y = minY;
				if (y > 0) y = 0;
			}
			p = new Point(x, y);
			// Repaints only when the offset actually changed, but the scroll bars are always
			// resynced because the range or page may have changed.
			if (p != panPosition)
			{
				panPosition = p;
				Invalidate();
			}
			SetScrollBars();
		}
		private void WmHScroll(ref Message m)
		{
			// Only messages with a zero LParam are handled; for the window's own scroll bars that
			// parameter is zero.
			if (m.LParam == IntPtr.Zero)
			{
				// The low word holds the scroll command. The high word, sign-extended through
				// short, holds the thumb position used by commands 4 and 5.
				int cmd = (int)m.WParam & 0xFFFF;
				int arg = (short)((((int)m.WParam) >> 16) & 0xFFFF);
				Point p = panPosition;

				switch (cmd)
				{
					// Commands 0 and 1 step by a quarter cell and commands 2 and 3 by a whole
					// cell. Adding to the offset moves the content back toward its start.
					case 0:
						p.X += sizePerItem.Width / 4;
						break;
					case 1:
						p.X -= sizePerItem.Width / 4;
						break;
					case 2:
						p.X += sizePerItem.Width;
						break;
					case 3:
						p.X -= sizePerItem.Width;
						break;
					case 4:
					case 5:
						// The thumb position is the negated offset, matching how SetScrollBars
						// writes nPos.
						p.X = -arg;
						break;
				}
				SetPanPosition(p);
			}
		}
		private void WmVScroll(ref Message m)
		{
			if (m.LParam == IntPtr.Zero)
			{
				int cmd = (int)m.WParam & 0xFFFF;
				int arg = (short)((((int)m.WParam) >> 16) & 0xFFFF);
				Point p = panPosition;

				switch (cmd)
				{
					case 0:
						p.Y += sizePerItem.Height / 4;
						break;
					case 1:
						p.Y -= sizePerItem.Height / 4;
						break;
					case 2:
						p.Y += sizePerItem.Height;
						break;
					case 3:
						p.Y -= sizePerItem.Height;
						break;
					case 4:
					case 5:
						p.Y = -arg;
						break;
				}
				SetPanPosition(p);
			}
		}
		protected override void WndProc(ref Message m)
		{
			// Messages 276 and 277 go to the horizontal and vertical handlers. Every message,
			// including these, still reaches base.WndProc.
			switch (m.Msg - 276)
			{
				case 0: WmHScroll(ref m); break;
				case 1: WmVScroll(ref m); break;
			}

			base.WndProc(ref m);
		}
		#endregion

		/// <summary>
		/// Layout cache written by LayoutItems and read by painting, hit testing and scrolling.
		/// </summary>
		private Size sizePerItem = Size.Empty;
		int colsFit = 0;
		int rowsFit = 0;
		int useHPadding = 0;
		int useVPadding = 0;
		int rowsVisible = 0;
		int colsVisible = 0;
		Size useImageSize = Size.Empty;
		Point relImagePos = Point.Empty;
		bool drawText = false;
		Rectangle textRect = Rectangle.Empty;
		Size visibleSize = Size.Empty;
		[Browsable(false)]
		public Size SizePerItem { get { return sizePerItem; } }
		[Browsable(false)]
		public Size VisibleSize { get { return visibleSize; } }
		/// <summary>
		/// Computes the cell size, image and text offsets, grid counts and content size, then
		/// reclamps the pan offset. Example in Large mode with 32×32 images: a cell is 36×36, and
		/// in a 300-wide client with padding 8 and gap 8, colsFit = (284+8)/44 = 6. Ten items then
		/// give 6 visible columns and 2 rows, for a content width of 16 + 6·44 − 8 = 272.
		/// </summary>
		public void LayoutItems()
		{
			if (initializing) return;

			sizePerItem = Size.Empty;
			relImagePos = Point.Empty;
			textRect = Rectangle.Empty;
			visibleSize = Size.Empty;

			// The font height sets a minimum row height in the List modes, so text is never taller
			// than its cell.
			int h = Font.Height;
			int itemcount = items == null ? 0 : Items.Count;

			switch (ViewMode)
			{
				case VListViewMode.Icon:
					sizePerItem.Width = smallImageSize.Width + 4;
					sizePerItem.Height = smallImageSize.Height + 4;
					useImageSize = smallImageSize;
					relImagePos.X = 2;
					relImagePos.Y = 2;
					drawText = false;
					break;
				case VListViewMode.Large:
					sizePerItem.Width = largeImageSize.Width + 4;
					sizePerItem.Height = largeImageSize.Height + 4;
					useImageSize = largeImageSize;
					relImagePos.X = 2;
					relImagePos.Y = 2;
					drawText = false;
					break;
				case VListViewMode.List:
					sizePerItem.Width = smallImageSize.Width + textColumnWidth;
					// The image is centered vertically in the row. Example: a 16-pixel image in a
					// 20-pixel row gives (20−16)/2+2 = 4.
					sizePerItem.Height = Math.Max(smallImageSize.Height + 4, h);
					useImageSize = smallImageSize;
					relImagePos.X = 2;
					relImagePos.Y = (sizePerItem.Height - useImageSize.Height) / 2 + 2;
					drawText = true;
					textRect.X = smallImageSize.Width + 6 + 4;
					textRect.Y = 0;
					textRect.Width = textColumnWidth - 6;
					textRect.Height = sizePerItem.Height;
					break;
				case VListViewMode.LargeIconList:
					sizePerItem.Width = largeImageSize.Width + 4 + textColumnWidth;
					sizePerItem.Height = Math.Max(largeImageSize.Height + 4, h);
					useImageSize = largeImageSize;
					relImagePos.X = 2;
					relImagePos.Y = (sizePerItem.Height - useImageSize.Height) / 2 + 2;
					drawText = true;
					textRect.X = largeImageSize.Width + 6 + 4;
					textRect.Y = 0;
					textRect.Width = textColumnWidth - 6;
					textRect.Height = sizePerItem.Height;
					break;
			}

			int w = ClientSize.Width;
			int h2 = ClientSize.Height;
			w -= 2 * hPadding;
			h2 -= 2 * vPadding;

			if (Alignment == VListViewAlignment.TopRight)
			{
				// One gap is added before dividing because n cells need only n−1 gaps between
				// them.
				int w2 = w + hGap;
				colsFit = w2 / (sizePerItem.Width + hGap);
				// At least one column is kept even when the client is narrower than a cell, which
				// avoids dividing by zero in painting and hit testing.
				if (colsFit == 0) colsFit = 1;
				// In this alignment rows are unbounded, so the row check in GetItemIndexAt never
				// rejects a point.
				rowsFit = int.MaxValue;
				colsVisible = Math.Min(colsFit, itemcount);
				rowsVisible = (itemcount - 1) / colsFit + 1;

				if (center)
				{
					// Centering replaces the horizontal padding with half the leftover width.
					// Example: six 36-pixel columns with gap 8 occupy 256 pixels, so a 300-wide
					// client gets a left offset of 22.
					useHPadding = (ClientSize.Width - (colsVisible * (sizePerItem.Width + hGap) - (colsVisible > 0 ? hGap : 0))) / 2;
					useVPadding = vPadding;
				}
				else
				{
					useHPadding = hPadding;
					useVPadding = vPadding;
				}
			}
			else if (Alignment == VListViewAlignment.TopDown)
			{
				// Mirrors the row-first case: rows are fitted to the height, columns are
				// unbounded, and centering applies vertically.
				int h22 = h2 + vGap;
				rowsFit = h22 / (sizePerItem.Height + vGap);
				if (rowsFit == 0) rowsFit = 1;
				colsFit = int.MaxValue;
				colsVisible = (itemcount - 1) / rowsFit + 1;
				rowsVisible = Math.Min(rowsFit, itemcount);
				
				if (center)
				{
					useHPadding = hPadding;
					useVPadding = (ClientSize.Height - (rowsVisible * (sizePerItem.Height + vGap) - (rowsVisible > 0 ? vGap : 0))) / 2;
				}
				else
				{
					useHPadding = hPadding;
					useVPadding = vPadding;
				}
			}
			// The content size is the occupied grid plus padding on both sides. It drives the
			// scroll range and the pan clamp.
			visibleSize.Width = 2 * useHPadding + (colsVisible * (sizePerItem.Width + hGap) - hGap);
			visibleSize.Height = 2 * useVPadding + (rowsVisible * (sizePerItem.Height + vGap) - vGap);

			SetPanPosition();
			Invalidate();
		}
		#endregion
		#region Painting
		/// <summary>
		/// Current mouse interaction. Pan and Selecting begin in OnMouseDown and end in OnMouseUp.
		/// DragDrop lasts only while the drag event handler runs.
		/// </summary>
		Action action = Action.None;
		Point panStartMouse;
		Point panStart;

		int selectingIndex;
		Point selectingStartMouse;
		bool dragEventFired;

		protected override void OnPaint(PaintEventArgs e)
		{
			if (items == null) return;
			// Drawing is shifted by the pan offset. The clip rectangle is shifted the opposite
			// way, so it can be compared with item rectangles in content coordinates.
			e.Graphics.TranslateTransform(panPosition.X, panPosition.Y);
			Rectangle clip = e.ClipRectangle;
			clip.Offset(-panPosition.X, -panPosition.Y);
			int itemcount = items.Count;
			for (int i = 0; i < itemcount; ++i)
			{
				int x, y;
				if (alignment == VListViewAlignment.TopRight)
				{
					// Row-first order fills each row left to right; column-first order fills each
					// column top to bottom. This matches the index formula in GetItemIndexAt.
					x = useHPadding + (i % colsFit) * (sizePerItem.Width + hGap);
					y = useVPadding + (i / colsFit) * (sizePerItem.Height + vGap);
				}
				else
				{
					x = useHPadding + (i / rowsFit) * (sizePerItem.Width + hGap);
					y = useVPadding + (i % rowsFit) * (sizePerItem.Height + vGap);
				}
				Rectangle r = new Rectangle(x, y, sizePerItem.Width, sizePerItem.Height);
				// Only cells that overlap the invalidated region are painted. An
				// IndexOutOfRangeException from one item is swallowed, so the rest still paint.
				if (clip.IntersectsWith(r))
				{
					try { PaintItem(e.Graphics, items[i], i, r); }
					catch (IndexOutOfRangeException) { }
				}
			}
			base.OnPaint(e);
		}

		private void PaintItem(Graphics g, VListViewItem item, int index, Rectangle r)
		{
			bool select = selection.Contains(item);

			Color foreBase = this.ForeColor;
			if (item.ForeColor != Color.Empty) foreBase = item.ForeColor;

			// The hovered item is drawn with HighlightColor. The others use the item's own
			// ForeColor, or the control's when the item has none.
			Color fore = index != overIndex ? foreBase : HighlightColor;
            Pen pen = new Pen(fore);
			// The image rectangle grows by 1 pixel for the background and by 2 pixels for the
			// border. With 32-pixel images at cell (10,10), the image is (12,12,32,32), the
			// background (11,11,34,34), and the border fills the 36-pixel cell exactly.
			Rectangle ri = new Rectangle(r.Location, useImageSize);
			ri.Offset(relImagePos);
			ri.Inflate(1, 1);
			item.PaintBackground(g, ri, index != overIndex ? itemBgdAlpha : itemBgdAlphaHL);
			ri.Inflate(-1, -1);
			item.PaintImage(g, ri, index == overIndex, pen);
			ri.Inflate(2, 2);
			item.PaintBorder(g, ri, pen);
			if (select)
			{
                Rectangle ri2 = ri;
                // The selection frame is inset by 1 pixel and shrunk by 3, because DrawRectangle
                // covers width+1 pixels. This keeps it inside the border.
                ri2.X += 1; ri2.Y += 1;
                ri2.Width -= 3; ri2.Height -= 3;
				g.DrawRectangle(new Pen(this.selectionColor), ri2);
			}

			if (drawText)
			{
				// The text rectangle is stored relative to the cell, so it is moved to the cell's
				// location here.
				Rectangle rt = textRect;
				rt.Offset(r.Location);
				// Text uses the control's ForeColor, or HighlightColor when hovered, not the
				// item's own ForeColor.
				g.DrawString(item.Text, Font, new SolidBrush(index != overIndex ? ForeColor : HighlightColor), rt, fmtNearCenter);
			}
		}

		#endregion
		#region Mouse

		protected override void OnDragOver(DragEventArgs drgevent)
		{
			// During a drag over the control, the hover index follows the pointer so the item
			// under it is highlighted.
			UpdateMouseOverIndex(false);

			base.OnDragOver(drgevent);
		}
		protected override void OnLeave(EventArgs e)
		{
			// Forcing the update re-raises OverIndexChanged and resets the tooltip even if the
			// index is unchanged.
			UpdateMouseOverIndex(true);
			base.OnLeave(e);
		}
		protected override void OnEnter(EventArgs e)
		{
			UpdateMouseOverIndex(true);
			base.OnEnter(e);
		}
		protected override void OnMouseMove(MouseEventArgs e)
		{
			switch (action)
			{
				case Action.None:
					UpdateMouseOverIndex(false);
					break;
				case Action.Pan:
					// The content moves by the mouse delta from where the pan started, and
					// SetPanPosition clamps the result.
					SetPanPosition(new Point(panStart.X + e.X - panStartMouse.X, panStart.Y + e.Y - panStartMouse.Y));
					break;
				case Action.Selecting:
					if (!dragEventFired)
					{
						int difX = e.X - selectingStartMouse.X;
						int difY = e.Y - selectingStartMouse.Y;
						// A drag begins only after the pointer moves more than 2 pixels from the
						// press point, and it fires at most once per press.
						if (Math.Abs(difX) > 2 || Math.Abs(difY) > 2)
						{
							dragEventFired = true;
							if (itemDrag != null)
							{
                                // The pressed item is selected before the handler runs, so
                                // SelectedItems includes it.
                                SelectItem(selectingIndex);
								VListViewItem[] drag = this.SelectedItems;
								// The drag handler runs synchronously while the action is
								// DragDrop. Resetting the action to None afterwards means the
								// following mouse-up does not select again. With no handler
								// attached, the action stays Selecting and the mouse-up selects
								// instead.
								action = Action.DragDrop;
                                VItemDragEventArgs vide = new VItemDragEventArgs(drag, selectingIndex);
                                itemDrag(this, vide);
								action = Action.None;
							}
						}
					}
					UpdateMouseOverIndex(false);
					break;
			}

			base.OnMouseMove(e);
		}
		bool forceFocus = true;
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool ForceFocusOnMouseDown
		{
			get { return forceFocus; }
			set
			{
				forceFocus = value;
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (forceFocus) Focus();

			UpdateMouseOverIndex(false);

			if (action == Action.None)
			{
				// Middle-button panning starts only when the content is larger than the client on
				// at least one axis. The hover is cleared while panning.
				if (e.Button == System.Windows.Forms.MouseButtons.Middle && (visibleSize.Width > ClientSize.Width || visibleSize.Height > ClientSize.Height))
				{
					action = Action.Pan;
					panStartMouse = new Point(e.X, e.Y);
					panStart = panPosition;
					this.Cursor = Cursors.NoMove2D;
					overIndex = -1;
					Invalidate();
				}

				// A left press on an enabled item only records the press. Selection waits for
				// mouse-up or a drag.
				if (e.Button == System.Windows.Forms.MouseButtons.Left && overIndex >= 0 && items[overIndex].Enabled == true)
				{
					action = Action.Selecting;
					selectingIndex = overIndex;
					selectingStartMouse = new Point(e.X, e.Y);
					dragEventFired = false;
				}
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			switch (action)
			{
				case Action.None:
					break;
				case Action.Pan:
					if (e.Button == System.Windows.Forms.MouseButtons.Middle)
					{
						action = Action.None;
						this.Cursor = Cursors.Default;
					}
					break;
				case Action.Selecting:
					if (e.Button == System.Windows.Forms.MouseButtons.Left)
					{
						action = Action.None;
						// The click selects only if the pointer is released over the same item.
						// During Selecting, UpdateMouseOverIndex reports −1 for any other item.
						if (selectingIndex == overIndex) SelectItem(selectingIndex);
					}
					break;
			}

			base.OnMouseUp(e);
		}

		private int overIndex = -1;
		public int OverIndex { get { return overIndex; } }
		private void UpdateMouseOverIndex(bool forceEvent)
		{
			Point p = PointToClient(Control.MousePosition);
			int index = GetItemIndexAt(p.X, p.Y);
			// While a press is in progress, no other item can become hovered, which keeps the
			// click bound to the pressed item.
			if (index >= 0 && action == Action.Selecting && index != selectingIndex) index = -1;
			if (overIndex != index || forceEvent)
			{
				overIndex = index;
				if (overIndex >= 0)
				{
					SetToolTip(items[overIndex].GetItemToolTip(viewMode));
				}
				else
				{
					SetToolTip(null);
				}
				Invalidate();
				OnOverIndexChanged();
			}
		}

		public event EventHandler OverIndexChanged;
		protected virtual void OnOverIndexChanged()
		{
			if (OverIndexChanged != null) OverIndexChanged(this, EventArgs.Empty);
		}


		/// <summary>
		/// Maps client coordinates to an item index, or returns −1 for gaps, padding, empty slots
		/// or points outside the grid. Example with padding 8, 36-pixel cells, gap 8 and no pan: x
		/// = 60 gives 52, and 52 mod 44 = 8 lands in column 1. x = 50 gives 42, which falls in the
		/// gap and returns −1.
		/// </summary>
		public int GetItemIndexAt(int x, int y)
		{
			// Before the first layout the cell size is empty, so no point can hit an item.
			if (sizePerItem.Width < 1 || sizePerItem.Height < 1) return -1;

			x -= panPosition.X;
			y -= panPosition.Y;

			int itemcount = items == null ? 0 : Items.Count;
			if (itemcount == 0) return -1;

			x -= useHPadding;
			y -= useVPadding;

			// This check is needed because C# % and / truncate toward zero; without it, points
			// left of or above the grid would map to cell 0.
			if (x < 0 || y < 0) return -1;

			int cx = x % (sizePerItem.Width + hGap);
			int cy = y % (sizePerItem.Height + vGap);

			if (cx >= sizePerItem.Width || cy >= sizePerItem.Height) return -1;

			x /= (sizePerItem.Width + hGap);
			y /= (sizePerItem.Height + vGap);

			// One bound is always int.MaxValue, so only the axis constrained by the client size
			// can reject a point here.
			if (x >= colsFit || y >= rowsFit) return -1;

			if (alignment == VListViewAlignment.TopRight)
			{
				int index = y * colsFit + x;
				if (index >= itemcount) return -1;
				return index;
			}
			else
			{
				int index = x * rowsFit + y;
				if (index >= itemcount) return -1;
				return index;
			}
		}

		#endregion
	}

}
