/*
 * Draws and runs a tree control in which each node is a text box, indented one step per level and
 * joined by connector lines. Each paint lays out every visible node, records its box on the node
 * for later hit tests, and measures the total extent. That extent feeds SetPanPosition, which
 * clamps the pan offset and updates the native scroll bars. Scroll messages, middle-button drag
 * and the mouse wheel all move the pan through the same clamp. Mouse handlers share one small
 * state machine for window sizing, panning and node clicks. EndInit must run before the first
 * paint because it builds the row metrics and the pens.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using System.Runtime.InteropServices;

namespace Zalrafen.Repository
{
	public delegate void VTreeViewHandler(VTreeView sender, VTreeNode treeNode);

	public class VTreeView : System.Windows.Forms.Control, ISupportInitialize
	{
		#region Win32 API scroolbar stuff
		
		/// <summary>
		/// Window style bits OR-ed into CreateParams so the control gets native horizontal and
		/// vertical scroll bars.
		/// </summary>
		private const int WS_VSCROLL = 0x200000;
		private const int WS_HSCROLL = 0x100000;

		private const int WM_HSCROLL = 0x114;
		private const int WM_VSCROLL = 0x115;

		/// <summary>
		/// Mirrors the Win32 SCROLLINFO layout field for field, so it can be passed by ref to
		/// SetScrollInfo.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)] // BYValue
			struct SCROLLINFO
		{
			public int cbSize;
			public int fMask;
			public int nMin;
			public int nMax;
			public int nPage;
			public int nPos;
			public int nTrackPos;
		}
 
		[DllImport("User32")] // defaults: CharSet.Ansi, ExactSpelling = false (named SetScrollInfo)
		private static extern bool SetScrollInfo(IntPtr hWnd, int fnBar, ref SCROLLINFO info, bool redraw);

		private const int SIF_RANGE = 0x1;
		private const int SIF_PAGE = 0x2;
		private const int SIF_POS = 0x4;
		private const int SIF_DISABLENOSCROLL = 0x8;
		private const int SIF_TRACKPOS = 0x10;
		/// <summary>
		/// SIF_DISABLENOSCROLL is not included, so Windows removes a bar rather than greying it
		/// when the whole range fits in one page.
		/// </summary>
		private const int SIF_ALL = (SIF_RANGE + SIF_PAGE + SIF_POS + SIF_TRACKPOS);

		private const int SB_HORZ = 0;
		private const int SB_VERT = 1;
		private const int SB_CTL = 2;
		private const int SB_BOTH = 3;

		#endregion

		/// <summary>
		/// Extent of the laid-out tree in pixels, including the 4-pixel margin on each side, as
		/// measured by the last paint.
		/// </summary>
		private Size visibleSize = Size.Empty;
		/// <summary>
		/// Step used by the scroll arrows and page clicks: one indent wide and one row pitch high.
		/// </summary>
		private Size sizePerItem = Size.Empty;
		/// <summary>
		/// Offset added to content when drawing. After clamping, each coordinate lies between
		/// (client size - visible size) and 0, and the scroll position is its negation.
		/// </summary>
		private Point panPosition = new Point(0, 0);
		private SCROLLINFO hScroll;
		private SCROLLINFO vScroll;

		#region Dispose - Construction
		private void InitScrollBars()
		{
			this.hScroll = new SCROLLINFO();
			this.vScroll = new SCROLLINFO();
			// Win32 requires cbSize to hold the struct size before SetScrollInfo accepts it.
			this.hScroll.cbSize = Marshal.SizeOf(this.hScroll);
			this.vScroll.cbSize = Marshal.SizeOf(this.vScroll);
		}

		/// <summary>
		/// Range is 0..extent-1 and the page is the client size, so the thumb is proportional.
		/// Example: visible height 500, client 200, pan.Y -100 gives nMax 499, nPage 200 and nPos
		/// 100.
		/// </summary>
		private void SetScrollBars() 
		{				
			this.hScroll.fMask = SIF_ALL;
			this.hScroll.nMin = 0;
			this.hScroll.nMax = this.visibleSize.Width - 1;
			this.hScroll.nPos = -this.panPosition.X;
			this.hScroll.nPage = this.ClientSize.Width;
			SetScrollInfo(this.Handle, SB_HORZ, ref this.hScroll, true);			

			this.vScroll.fMask = SIF_ALL;
			this.vScroll.nMin = 0;
			this.vScroll.nMax = this.visibleSize.Height - 1;
			this.vScroll.nPos = -this.panPosition.Y;
			this.vScroll.nPage = this.ClientSize.Height;
			SetScrollInfo(this.Handle, SB_VERT, ref this.vScroll, true);			
		}

		private void SetPanPosition()
		{
			this.SetPanPosition(this.panPosition);
		}

		/// <summary>
		/// Clamps a requested pan so no empty space shows past either end. Example: visible 500,
		/// client 200 gives min -300, so -350 becomes -300 and +20 becomes 0. If the content fits,
		/// the axis is pinned to 0.
		/// </summary>
		private void SetPanPosition(Point p)
		{
			int x = p.X;
			int y = p.Y;			
			if (this.visibleSize.Width <= this.ClientSize.Width)
			{
				x = 0;
			}
			else
			{
				int min = this.ClientSize.Width - this.visibleSize.Width;
				if (x < min)
					x = min;

				if (x > 0)
					x = 0;
			}

			if (this.visibleSize.Height <= this.ClientSize.Height)
			{
				y = 0;
			}
			else
			{
				int min = this.ClientSize.Height - this.visibleSize.Height;
				if (y < min)
					y = min;

				if (y > 0)
					y = 0;
			}

			p = new Point(x, y);
			// Invalidates only on a real change. OnPaint calls this method itself, so an
			// unconditional Invalidate would repaint without end.
			if (p != this.panPosition)
			{
				this.panPosition = p;
				this.Invalidate();
			}
			// Scroll bars are refreshed even when the pan is unchanged, because client size or
			// extent may have changed.
			this.SetScrollBars();
		}
		
		// Scroll bars!
		private void WmHScroll(ref Message m)
		{
			// A zero lParam means the message comes from the window's own scroll bar and not from
			// a child scroll bar control.
			if (m.LParam == IntPtr.Zero)
			{
				// Low word is the scroll request code. High word is the thumb position, which is
				// meaningful only for thumb requests.
				int type = ((int)m.WParam) & 0xFFFF;
				short pos = (short)(((int)m.WParam)>>16 & 0xFFFF);

				Point p = this.panPosition;
				switch (type)
				{
					// Codes 0 and 1 are line left and line right, moving a quarter item. Codes 2
					// and 3 are page moves of one item. Raising pan.X moves the view toward the
					// start. Other codes leave p unchanged, and p still goes through the clamp.
					case 0 : p.X += this.sizePerItem.Width /4 ; break;
					case 1 : p.X -= this.sizePerItem.Width /4 ; break;
					case 2 : p.X += this.sizePerItem.Width ; break;
					case 3 : p.X -= this.sizePerItem.Width ; break;

					case 4 : 
					case 5 : 
						// Thumb position and thumb track both set the pan to the negated thumb
						// position, matching nPos = -pan.
						p.X = -pos ;
						break;
				}
				this.SetPanPosition(p);
			}
		}

		private void WmVScroll(ref Message m)
		{
			if (m.LParam == IntPtr.Zero)
			{
				// Same decoding as the horizontal handler. Example: row pitch 17 gives a line step
				// of 4 (integer division) and a page step of 17.
				int type = ((int)m.WParam) & 0xFFFF;
				short pos = (short)(((int)m.WParam)>>16 & 0xFFFF);

				Point p = this.panPosition;
				switch (type)
				{
					case 0 : p.Y += this.sizePerItem.Height /4; break;
					case 1 : p.Y -= this.sizePerItem.Height /4; break;
					case 2 : p.Y += this.sizePerItem.Height ; break;
					case 3 : p.Y -= this.sizePerItem.Height ; break;
	
					case 4 : 
					case 5 : 
							 p.Y = -pos ;
							 break;
				}
				this.SetPanPosition(p);
			}
		}
		
		protected override void WndProc(ref Message m)
		{
			switch(m.Msg)
			{
				case WM_HSCROLL: this.WmHScroll(ref m); break;
				case WM_VSCROLL: this.WmVScroll(ref m); break;
			}
			// The base window procedure still runs after a scroll message, so the default scroll
			// bar handling is kept.
			base.WndProc(ref m);
		}
		
		#region Style modifiers
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				cp.Style |= WS_VSCROLL;
				cp.Style |= WS_HSCROLL;
				return cp;
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// When true, a border and a size grip are drawn, and dragging the grip resizes the
		/// top-level form.
		/// </summary>
		private bool withResize = true;
		private int boxHPadding = 5;
		private int boxVPadding = 1;
		private int rowDistance = 3;
		private int indention = 10;
		private bool drawRootLines = true;
		private bool fullRowSelect = true;
		/// <summary>
		/// rowHeight is the box height and rowHeightAbs the row pitch; both are filled by
		/// CalcRowHeight.
		/// </summary>
		private int rowHeight;
		private int rowHeightAbs;

		
		private Color hotColor = Color.Black;
		private Pen forePen;
		private Brush foreBrush;
		private Pen forePenHot;
		private Brush foreBrushHot;

		/// <summary>
		/// Grip bounds in client coordinates, set during paint. The grip stays empty, so it is
		/// never hit, until a paint with withResize on.
		/// </summary>
		private Rectangle sizingGripR = Rectangle.Empty;
		/// <summary>
		/// Mouse state: mouse down leaves None for Sizing or Pan, and only a release of the
		/// matching button returns to None.
		/// </summary>
		private enum Action { None, Sizing, Pan }
		private Action action = Action.None;
		private Size startSize;
		private Point startMousePos;
		private Point startPan;


		/// <summary>
		/// overNode is the hot node under the cursor. clickNode is the node under the cursor when a
		/// non-special button went down, and it is cleared on mouse up.
		/// </summary>
		private VTreeNode overNode;
		private VTreeNode clickNode;
		private MouseButtons clickButton;
		private StringFormat stringFormat = new StringFormat(StringFormat.GenericTypographic);
			
		private VTreeNodeCollection root;
		/// <summary>
		/// Nesting depth of BeginUpdate calls; the modified event fires only when it drops back to
		/// zero.
		/// </summary>
		private int update;

		/// <summary>
		/// To diagnose HashCode problems
		/// </summary>
		public int AAA_HASH
		{
			get
			{
				return GetHashCode();
			}
		}
		

		public VTreeView()
		{
			this.InitScrollBars();
			
			// The root collection is created with this view and no owning node.
			this.root = new VTreeNodeCollection(this, null);
			this.stringFormat = new StringFormat(StringFormat.GenericTypographic);
			this.stringFormat.Alignment = StringAlignment.Center;
			this.stringFormat.LineAlignment = StringAlignment.Center;


			// UserPaint with DoubleBuffer has OnPaint draw everything off-screen. ResizeRedraw
			// repaints on resize so the pan clamp and scroll bars are recomputed.
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SetStyle(ControlStyles.ResizeRedraw, true);
			this.SetStyle(ControlStyles.DoubleBuffer, true);
			this.SetStyle(ControlStyles.Selectable, true);
		} // constructor
				
		#region Events
		public event System.EventHandler TreeViewModified;
		public event VTreeViewHandler NodeClick;
		public event VTreeViewHandler NodeDoubleClick;
		public event EventHandler NoNodeClick;
		#endregion

		#region Dispose - Construction


		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		#endregion



		#region Properties
		[DefaultValue(true)]
		public bool WithResize
		{
			get
			{
				return this.withResize;
			}
			set
			{
				this.withResize = value;
				this.Invalidate();
			}
		}

		[DefaultValue(typeof(Color), "Black")]
		public Color HotColor
		{
			get
			{
				return this.hotColor;
			}
			set
			{
				this.hotColor = value;
				this.Invalidate();
			}
		}

		[DefaultValue(StringAlignment.Center)]
		public StringAlignment TextHAlign
		{
			get
			{
				return this.stringFormat.Alignment;
			}
			set
			{
				this.stringFormat.Alignment = value;
				this.Invalidate();
			}
		}

		[DefaultValue(StringAlignment.Center)]
		public StringAlignment TextVAlign
		{
			get
			{
				return this.stringFormat.LineAlignment;
			}
			set
			{
				this.stringFormat.LineAlignment = value;
				this.Invalidate();
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]		
		public VTreeNodeCollection Nodes
		{
			get
			{
				return this.root;
			}
		}

		[DefaultValue(true)]
		public bool FullRowSelect
		{
			get
			{
				return this.fullRowSelect;
			}
			set
			{
				this.fullRowSelect = value;
			}
		}

		[DefaultValue(true)]
		public bool DrawRootLines
		{
			get
			{
				return this.drawRootLines;
			}
			set
			{
				if (this.drawRootLines != value)
				{
					this.drawRootLines = value;
					this.Invalidate();
				}
			}
		}

		[DefaultValue(3)]
		public int RowDistance
		{
			get
			{
				return this.rowDistance;
			}
			set
			{
				// Negative values are clamped to 0, and equal values skip the recalculation and
				// repaint.
				if (value < 0)
					value = 0;

				if (this.rowDistance != value)
				{
					this.rowDistance = value;
					this.CalcRowHeight();
					this.Invalidate();
				}
			}
		}
		
		[DefaultValue(10)]
		public int Indention
		{
			get
			{
				return this.indention;
			}
			set
			{
				if (value < 0)
					value = 0;

				if (this.indention != value)
				{
					this.indention = value;
					// The indent sets the horizontal scroll step, so the item size is recomputed.
					this.CalcRowHeight();
					this.Invalidate();
				}
			}
		}

		[DefaultValue(5)]
		public int BoxHPadding
		{
			get
			{
				return this.boxHPadding;
			}
			set
			{
				if (value < 0)
					value = 0;

				if (this.boxHPadding != value)
				{
					this.boxHPadding = value;
					this.CalcRowHeight();
					this.Invalidate();
				}
			}
		}

		[DefaultValue(1)]
		public int BoxVPadding
		{
			get
			{
				return this.boxVPadding;
			}
			set
			{
				if (value < 0)
					value = 0;

				if (this.boxVPadding != value)
				{
					this.boxVPadding = value;
					this.CalcRowHeight();
					this.Invalidate();
				}
			}
		}

		public override Color ForeColor
		{
			set
			{
				base.ForeColor = value;
				// Only the setter is overridden so that the shared pens and brushes are rebuilt
				// from the new color.
				this.CalcColors();
			}
		}
		#endregion


		/// <summary>
		/// rowHeight is one node box; rowHeightAbs adds the gap and is the pitch between rows, e.g.
		/// font 13 + padding 1 = 14, plus distance 3 = 17. An item, the scroll bars' step, is one
		/// indent wide and one row pitch high.
		/// </summary>
		private void CalcRowHeight()
		{
			this.rowHeight	 = this.FontHeight + this.boxVPadding;				
			this.rowHeightAbs = this.rowHeight + this.rowDistance;
			this.sizePerItem = new Size(this.indention, this.rowHeightAbs);
		}

		private void CalcColors()
		{
			// Pens and brushes shared by all nodes. The hot ones take hotColor as it is at the
			// time of this call.
			this.forePen = new Pen(this.ForeColor);
			this.foreBrush = new SolidBrush(this.ForeColor);
			this.forePenHot = new Pen(this.hotColor);
			this.foreBrushHot = new SolidBrush(this.hotColor);
		}

		#region ModifiedEvent
		public void BeginUpdate()
		{
			// Calls nest: two BeginUpdate calls need two EndUpdate calls before the modified event
			// fires.
			this.update++;
		}

		public void EndUpdate()
		{
			int ec;			
			// Example: after Begin, Begin, End the counter is 1 and nothing fires; the next End
			// reaches 0 and raises the event. An unmatched End gives -1, which is reset to 0 and
			// also fires.
			this.update = ec = this.update - 1;
			if (ec <= 0)
			{
				this.update = 0;
				this.OnTreeViewModified();
			}
		}

		protected virtual void OnTreeViewModified()
		{
			this.Invalidate();

			if (this.TreeViewModified != null)
				this.TreeViewModified(this, EventArgs.Empty);
		}
		#endregion
		
		#region Mouse Events
		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (this.action == Action.Sizing)
			{
				// Screen coordinates are used because the form changes size under the cursor,
				// which would skew client coordinates. New size = size at mouse down + mouse
				// travel.
				int dx = Control.MousePosition.X - this.startMousePos.X;
				int dy = Control.MousePosition.Y - this.startMousePos.Y;
				this.TopLevelControl.Size = new Size(this.startSize.Width + dx, this.startSize.Height + dy);
				this.TopLevelControl.PerformLayout();
			}
			else if (this.action == Action.Pan)
			{
				int dx = Control.MousePosition.X - this.startMousePos.X;
				int dy = Control.MousePosition.Y - this.startMousePos.Y;
				// Example: the pan started at -100 and the mouse moved 30 pixels down, so the
				// requested pan is -70 before clamping.
				Point p = new Point(this.startPan.X + dx, this.startPan.Y + dy);
				this.SetPanPosition(p);
			}
			else
				this.DoMouseOver(e.X, e.Y);
			
			base.OnMouseMove(e);
		}

		/// <summary>
		/// Updates the hot node and cursor for a client point and returns the hot node. The grip
		/// takes priority over nodes. Client coordinates become content coordinates by removing the
		/// pan; FindTreeNodeAt removes the margin.
		/// </summary>
		public VTreeNode DoMouseOver(int x, int y)
		{
			VTreeNode newOver = null;
			if (this.withResize && this.sizingGripR.Contains(x, y))
			{
				this.Cursor = Cursors.SizeNWSE;
			}
			else
			{
				this.Cursor = Cursors.Default;

				newOver = this.FindTreeNodeAt(x - this.panPosition.X, y - this.panPosition.Y);
				// While a button is held on a node, only that node can be hot, so moving off it
				// clears the highlight.
				if (this.clickNode != null && newOver != this.clickNode)
				{
					newOver = null;
				}
			}

			if (newOver != this.overNode)
			{
				this.overNode = newOver;
				this.Invalidate();
			}

			return this.overNode;
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// Half the wheel delta in pixels: one 120-unit notch moves 60 pixels, and rolling up
			// moves the view toward the top.
			this.SetPanPosition(new Point(this.panPosition.X, this.panPosition.Y + e.Delta /2));
			base.OnMouseWheel (e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// A new press is ignored while sizing or panning is in progress.
			if (this.action == Action.None)
			{
				if (e.Button == MouseButtons.Left && this.withResize && this.sizingGripR.Contains(e.X, e.Y))
				{
					this.action = Action.Sizing;
					this.startSize = this.TopLevelControl.Size;
					this.startMousePos = Control.MousePosition;
					this.clickNode = null;
					this.Capture = true;
				}
				else if (e.Button == MouseButtons.Middle)
				{
					this.action = Action.Pan;
					this.startMousePos = Control.MousePosition;
					this.startPan = this.panPosition;
					this.clickNode = null;
					this.Capture = true;

					this.Cursor = Cursors.NoMove2D;
				}
				else
				{
					// Any other button records the hot node (possibly null) and the button, for
					// the click and collapse checks.
					this.clickNode = this.overNode;
					this.clickButton = e.Button;
				}
			}

			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (this.action == Action.Sizing && e.Button == MouseButtons.Left)
			{
				this.action = Action.None;
				this.Capture = false;
			}
			else if (this.action == Action.Pan && e.Button == MouseButtons.Middle)
			{
				this.action = Action.None;
				this.Capture = false;
				this.Cursor = Cursors.Default;
			}
			else
			{
				// Only a right button pressed and released on the same node toggles its collapsed
				// state.
				if (this.clickNode != null
								&& this.overNode == this.clickNode
								&& this.clickButton == e.Button
								&& e.Button == MouseButtons.Right)
				{
					this.clickNode.Collapsed = ! this.clickNode.Collapsed;
					this.Invalidate();
				}

				this.clickNode = null;
				this.clickButton = MouseButtons.None;
			}

			base.OnMouseUp(e);
		}

		protected override void OnClick(EventArgs e)
		{
			if (this.clickNode != null && this.overNode == this.clickNode)
			{
				this.OnNodeClick(this.clickNode);
			}

			// Reached only when no node was pressed and none is hot, meaning a click on empty
			// space.
			if (this.clickNode == null && this.overNode == this.clickNode)
			{
				this.OnNoNodeClick();
			}

			base.OnClick(e);
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			if (this.clickNode != null && this.overNode == this.clickNode)
			{
				this.OnNodeDoubleClick(this.clickNode);
			}

			base.OnDoubleClick(e);
		}

		protected virtual void OnNoNodeClick()
		{
			if (this.NoNodeClick != null)
				this.NoNodeClick(this, EventArgs.Empty);
		}

		protected virtual void OnNodeClick(VTreeNode treeNode)
		{
			if (this.NodeClick != null)
				this.NodeClick(this, treeNode);
		}	
	
		protected virtual void OnNodeDoubleClick(VTreeNode treeNode)
		{
			if (this.NodeDoubleClick != null)
				this.NodeDoubleClick(this, treeNode);
		}
		#endregion

		public VTreeNode FindTreeNodeAt(int x, int y)
		{
			// Removes the 4-pixel margin that OnPaint adds through TranslateTransform, leaving box
			// coordinates.
			return this.FindTreeNodeAt2(this.root, x-4, y-4);
		}
			
		/// <summary>
		/// Depth-first search in paint order that skips collapsed subtrees. It tests the BoxRect
		/// values stored by the last paint. In full-row mode only the row's vertical span is
		/// compared, so x is ignored.
		/// </summary>
		public VTreeNode FindTreeNodeAt2(VTreeNodeCollection nodes, int x, int y)
		{
			foreach (VTreeNode treeNode in nodes)
			{
				if (this.fullRowSelect)
				{
					if (y >= treeNode.BoxRect.Y && y < treeNode.BoxRect.Bottom)
					{
						return treeNode;
					}
				}
				else
				{
					if (treeNode.BoxRect.Contains(x, y))
					{
						return treeNode;
					}
				}
				if (! treeNode.Collapsed)
				{
					VTreeNode newNode = this.FindTreeNodeAt2(treeNode.Nodes, x, y);
					if (newNode != null)
					{
						return newNode;
					}
				}
			}

			return null;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Example: Width 200 gives a border from x=1 spanning 197 pixels. After the inset, the
			// clip starts at 4 and spans 192.
			Rectangle clipRect = new Rectangle(1, 1, this.Width-3, this.Height-3);
			if (this.withResize)
				e.Graphics.DrawRectangle(this.forePen, clipRect);

			clipRect.X += 3;
			clipRect.Y += 3;
			clipRect.Width -= 5;
			clipRect.Height -= 5;

			Region oldClip = e.Graphics.Clip;
			e.Graphics.SetClip(clipRect);

			// Content is drawn at a 4-pixel margin plus the pan offset.
			e.Graphics.TranslateTransform(4 + this.panPosition.X, 4 + this.panPosition.Y);

			int x = 0;
			Point max = Point.Empty;
			// Roots start one indent in when root lines are drawn, leaving room for their
			// connector left of the boxes.
			this.PaintTreeNodeCollection(e.Graphics, drawRootLines ? 1 : 0, ref x, this.root, ref max);

			e.Graphics.Transform = new System.Drawing.Drawing2D.Matrix();
			e.Graphics.Clip = oldClip;
			if (this.withResize)
			{
				this.sizingGripR = new Rectangle(this.Width - 14 - 3, this.Height - 14 - 2, 14, 14);
				ControlPaint.DrawSizeGrip(e.Graphics,
							this.BackColor,
							this.sizingGripR);
			}

			// Adds the 4-pixel margin on both sides. SetPanPosition then reclamps and updates the
			// scroll bars from this extent.
			this.visibleSize.Width = max.X + 8;
			this.visibleSize.Height = max.Y + 8;
			this.SetPanPosition();

			base.OnPaint (e);
		} // this.OnPaint

		/// <summary>
		/// Lays out one sibling list. y counts rows, not pixels, and advances past each node and
		/// its expanded subtree. y2 ends as the row just after the last direct child's own box.
		/// </summary>
		private void PaintTreeNodeCollection(Graphics g, int x, ref int y, VTreeNodeCollection nodes, ref Point max)
		{
			int x1 = x;
			int y1 = y;
			int y2 = y;
			foreach (VTreeNode node in nodes)
			{
						y2 = this.PaintTreeNode(g, x, ref y, node, nodes, ref max);
			}
			
			if (this.drawRootLines || ! nodes.IsRoot)
			{
				int h = y2 - y1;
				if (h > 0)
				{
					int lx = x1 * this.indention - this.indention/2;
					// For nested lists the vertical line starts at the bottom of the parent box
					// one row above; for roots it starts at half a row.
					int ytop = nodes.IsRoot ? this.rowHeight / 2 : ((y1-1) * this.rowHeightAbs + this.rowHeight);
					// Example: children start at row 3 and the last direct child sits at row 5, so
					// y2 is 6 and h is 3. The line ends at row 5's middle, and with indent 10 and
					// x1 2 it runs at lx 15.
					int ybot = (y1 + h-1) * this.rowHeightAbs + this.rowHeight / 2;
					g.DrawLine(this.forePen, lx, ytop + 1, lx, ybot);
					if (nodes.IsRoot)
						g.DrawLine(this.forePen, lx, ytop, lx - this.indention/2, ytop);
				}
			}
		}

		private int PaintTreeNode(Graphics g, int x, ref int y, VTreeNode treeNode, VTreeNodeCollection nodes, ref Point max)
		{
			
			int width;
			Rectangle rect;
			SizeF bounds = g.MeasureString(treeNode.Text, Font);
			width = (int)Math.Ceiling(bounds.Width);
			// Box at column x times the indent and row y times the pitch; its width is the text
			// width plus horizontal padding and its height is one box height.
			rect = new Rectangle(x*this.indention, y*this.rowHeightAbs, width + this.boxHPadding, this.rowHeight);
			treeNode.BoxRect = rect;

			Rectangle realBox = rect;
			realBox.Offset(4 + this.panPosition.X, 4 + this.panPosition.Y);
			// RealBox is the same box in client coordinates: margin plus pan.
			treeNode.RealBox = realBox;

			if (rect.Right > max.X)
				max.X = rect.Right;

			if (rect.Bottom > max.Y)
				max.Y = rect.Bottom;

			bool isHot = this.overNode == treeNode;
			Color foreColor = treeNode.GetForeColor();
			Pen pen = isHot ? this.forePenHot : new Pen(foreColor);
			if (treeNode.Collapsed)
			{
				// A collapsed node gets an extra line below and one to the right, offset one pixel
				// like a shadow.
				g.DrawLine(pen, rect.Left+1, rect.Bottom+1, rect.Right, rect.Bottom+1);
				g.DrawLine(pen, rect.Right+1, rect.Top+1, rect.Right+1, rect.Bottom+1);
			}

			if (treeNode.BackColor != Color.Empty)
				using (Brush backBrush = new SolidBrush(treeNode.BackColor))
					g.FillRectangle(backBrush, rect);
			g.DrawRectangle(pen, rect);
			Brush textBrush = isHot ? this.foreBrushHot : new SolidBrush(foreColor);
			g.DrawString(treeNode.Text, Font, textBrush, rect, this.stringFormat);
			// Per-node pen and brush are disposed; the hot ones are shared fields and stay alive.
			if (!isHot)
			{
				pen.Dispose();
				textBrush.Dispose();
			}

			if (drawRootLines || ! nodes.IsRoot)
			{
				int hx = rect.Left;
				int hy = rect.Top + rect.Height / 2;
				// Horizontal connector from the parent's vertical line, half an indent to the
				// left, to the box's left edge.
				g.DrawLine(this.forePen, hx - this.indention/2, hy, hx-1, hy);
			}

			y ++;
			// Returned row is the one right after this node's box, before its children, so the
			// parent's line stops at its last direct child.
			int res = y;
			if (! treeNode.Collapsed)
			{
				this.PaintTreeNodeCollection(g, x + 1, ref y, treeNode.Nodes, ref max);
			} // if

			return res;
		}// PaintTreeNode

		#region ISupportInitialize Members
		public void BeginInit()
		{
		}

		public void EndInit()
		{
			// Row metrics and pens are built here, and painting uses them.
			this.CalcRowHeight();
			this.CalcColors();

			// In the designer, sample nodes are added so the layout can be seen.
			if (this.DesignMode)
			{
				VTreeNode n = this.Nodes.Add("A");
				n.Nodes.Add("A1");
				VTreeNode n2 = n.Nodes.Add("A2");
				n2.Nodes.Add("A2.1");
				n2.Nodes.Add("A2.2");
				n2.Nodes.Add("A2.3");
				n.Nodes.Add("A3");
				n = this.Nodes.Add("B");
				n.Nodes.Add("B1");
				this.Nodes.Add("C");
			}
		}
		#endregion
	}
}
