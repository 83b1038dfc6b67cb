/*
 * Shows log messages in a list view, filtered by a chosen level. Messages from other threads are
 * queued under a lock, and a 250 ms timer drains that queue on the GUI thread. Every accepted
 * message is kept in a capped master list. The visible rows are rebuilt from that list whenever
 * the filter level changes or the control becomes visible. A first column can show a navigation
 * icon that raises LogViewNavigate with the message's source on double-click, and optional
 * skinning recolours headers and rows.
 */
namespace Zalrafen.Kernel
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Text;
	using Zalrafen.Designer.Shared;

	/// <summary>
	/// This is a log viewer control which displays log messages filtered by their level.
	/// </summary>
	[MetaData("MessageLog")]
	public class VLogView : System.Windows.Forms.UserControl, IHelpProvider
	{
		public VLogView()
		{
			InitializeComponent();

			// The inner list needs this back-reference in its resize handler to decide whether the
			// navigation column gets any width.
			list.logView = this;
		}

		/// <summary>
		/// Caps the master list, the visible rows and the pending queue alike; in each, the oldest
		/// entries are dropped first.
		/// </summary>
		private static int MaxSize = 1000;

		/// <summary>
		/// Kept separate from Visible: setting it to true acknowledges pending error notices by
		/// clearing HasNewMessage.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool ControlVisible							
		{
			get							
			{
				return controlVisible;
			}

			set							
			{
				controlVisible	= value;
				if (controlVisible)		
				{
					bHasNewMessage	= false;
				}
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool HasNewMessage
		{
			get { return this.bHasNewMessage; }
		}

		/// <summary>
		/// Snapshot of one AddItem call, held in pendingMessages until the GUI thread can turn it
		/// into a row.
		/// </summary>
		internal struct Logitem
		{
			internal Logitem(VLevel level, string module, string message, Guid source, bool popupShown)
			{
				Lvl = level;
				Mod = module;
				Msg = message;
				Src = source;
				Pop = popupShown;
			}
			internal VLevel Lvl;
			internal string Mod;
			internal string Msg;
			internal Guid Src;
			internal bool Pop;
		}

		private VLevel level		= VLevel.Warning;
		/// <summary>
		/// Changing the level rebuilds the visible rows from allItems, so earlier messages reappear
		/// or vanish under the new filter.
		/// </summary>
		public VLevel Level
		{
			get	{ return this.level; }
			set
			{
				if (this.level != value)
				{
					this.level		= value;
					this.FilterNow();
				}
			}
		}

		/// <summary>
		/// When true, choosing an entry in the context menu also copies Level into VLog.MaxLevel.
		/// </summary>
		private bool adjustVLog = true;
		public bool AdjustVLog
		{
			get { return this.adjustVLog; }
			set { this.adjustVLog = value; }
		}

		public bool GridLines
		{
			get { return this.list == null ? false : this.list.GridLines; }
			set
			{ 
				if(this.list != null)
					this.list.GridLines = value; 
			}
		}

		/// <summary>
		/// Master list of every accepted Item, visible or not; FilterNow rebuilds the rows from it.
		/// </summary>
		ArrayList allItems			= new ArrayList();
		Queue<Logitem> 
					pendingMessages	= new Queue<Logitem>();
		
		/// <summary>
		/// Passes VLevel.None only to drain the queue: AddItem flushes pending messages, and
		/// AddItemInternal ignores the None entry itself.
		/// </summary>
		private void PurgeQueue(object sender, EventArgs e)
		{
			AddItem(VLevel.None, null, null, Guid.Empty, false);
		}

		/// <summary>
		/// Any thread may call this. Only the GUI thread touches the list view, so queued messages
		/// are always shown before the current one, keeping arrival order.
		/// </summary>
		public void AddItem(VLevel level, string module, string message, Guid source, bool popupShown)
		{
			if (InvokeRequired)
			{	// If somebody is trying to drive our events from another thread, we'll write to a Queue in a thread-safe manner
				lock (this)
				{
					pendingMessages.Enqueue(new Logitem(level, module, message, source, popupShown));
				}
			}
			else
			{	// If we are called from the GUI thread, all is fine. 
				// We'll first handle the pending messages in the Queue and then play this event as well
				lock (this)
				{
					// Trims a backlog to MaxSize before replaying it. For example, 1500 queued
					// messages lose their oldest 500.
					while (pendingMessages.Count > MaxSize) {
						pendingMessages.Dequeue ();
					}
					while (pendingMessages.Count > 0)
					{
						Logitem item = pendingMessages.Dequeue();
						AddItemInternal(item.Lvl, item.Mod, item.Msg, item.Src, item.Pop);
					}
				}
				AddItemInternal(level, module, message, source, popupShown);
			}
		}

		/// <summary>
		/// Stores the message and, if it passes the filter and the control is visible, appends a
		/// row. It also decides whether to raise the new-error flag.
		/// </summary>
		private void AddItemInternal(VLevel level, string module, string message, Guid source, bool popupShown)
		{
			if (level != VLevel.None)
			{
				// Do maximum size here
				ReduceItems();

				Item i = new Item(level, module, message, source);
				allItems.Add(i);

				// Column 4 gets width -2, which the list view reads as "fill the remaining width".
				// Column 0 holds the navigation icon and collapses to 0 when nobody handles
				// LogViewNavigate.
				if (!initColWidth)		// reinitalise column width after first item has been added
				{
					list.ShowItemToolTips	= true;
					if (list.Columns.Count > 4)
					{
						list.Columns[4].Width = -2;
						list.Columns[0].Width = LogViewNavigate == null ? 0 : 20;
					}
					else if (list.Columns.Count > 0)
					{
						list.Columns[0].Width = LogViewNavigate == null ? 0 : 20;
					}

					initColWidth = true;
				}

				// Taken before the add, so the view auto-scrolls only if the user was already
				// looking at the newest row.
				bool lvis				= IsLastItemVisible();

				// An item passes the filter when its level is not above the filter level in
				// VLevel's ordering; FilterNow uses the same test.
				if (this.level >= level)
				{
					// Rows skipped while hidden are restored by the FilterNow call in
					// OnVisibleChanged.
					if (this.Visible)
					{
						list.Items.Add(i);
						if (lvis)
						{
							i.EnsureVisible();
						}
					}
					if ((level == VLevel.Error) || (level == VLevel.Fatal))
					{
						// An Error or Fatal message that passed the filter sets the flag only if
						// ControlVisible is false and no popup already showed it.
						if (!controlVisible)
						{
							if (!popupShown)
							{
								bHasNewMessage			= true;
							}
						}
					}
				}
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			if (this.Visible)
			{
				this.FilterNow();
			}
			base.OnVisibleChanged(e);
		}

		/// <summary>
		/// Compares the last row's bounds with the list's bounds; an empty list counts as not
		/// visible.
		/// </summary>
		private bool IsLastItemVisible()
		{
			if (list.Items.Count > 0) 
			{
				return (list.Items[list.Items.Count - 1]).GetBounds(ItemBoundsPortion.Entire).IntersectsWith(list.Bounds);
			}
			return false;
		}

		private LV list;
		private System.Windows.Forms.Timer timer1;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ColumnHeader colTime;
		private System.Windows.Forms.ColumnHeader colLevel;
		private System.Windows.Forms.ColumnHeader colModule;
		private System.Windows.Forms.ColumnHeader colMessage;
		private ContextMenuStrip ctxMenu;
		private ToolStripMenuItem ctxNoMessages;
		private ToolStripSeparator ctxSep1;
		private ToolStripMenuItem ctxFatal;
		private ToolStripMenuItem ctxError;
		private ToolStripMenuItem ctxWarning;
		private ToolStripMenuItem ctxInfo;
		private ToolStripMenuItem ctxDebug;
		private ToolStripMenuItem ctxDebugFF;
		private ToolStripMenuItem ctxClear;
		private ToolStripMenuItem ctxLevel;
		private ToolStripMenuItem ctxCopy;
		private ColumnHeader colSource;
		private bool controlVisible = false;
		private bool bHasNewMessage = false;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		void ClearItems() {
			allItems.Clear();
			list.Items.Clear();
		}

		/// <summary>
		/// Applies the cap to both stores. allItems is trimmed in one RemoveRange; rows are removed
		/// one at a time from the top.
		/// </summary>
		void ReduceItems() {
			while (allItems.Count > MaxSize) {
				allItems.RemoveRange (0, allItems.Count - MaxSize);
			}
			while (list.Items.Count > MaxSize) {
				list.Items.RemoveAt(0);
			}
		}

		/// <summary>
		/// BeginUpdate/EndUpdate suppress repainting while every row is re-added, then the view
		/// scrolls to the newest row.
		/// </summary>
		void FilterNow()
		{
			list.BeginUpdate();

			list.Items.Clear();
			foreach (Item i in allItems)
			{
				if (this.level >= i.Level)
				{
					list.Items.Add(i);
				}
			}

			list.EndUpdate();

			if (list.Items.Count > 0)
			{
				list.EnsureVisible(list.Items.Count - 1);
			}
		}


		private bool initColWidth;
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container ();
			System.ComponentModel.ComponentResourceManager resources = new Zalrafen.License.Names.NamesComponentResourceManager(typeof(VLogView));
			this.list = new LV ();
			this.colSource = new System.Windows.Forms.ColumnHeader ();
			this.colTime = new System.Windows.Forms.ColumnHeader ();
			this.colLevel = new System.Windows.Forms.ColumnHeader ();
			this.colModule = new System.Windows.Forms.ColumnHeader ();
			this.colMessage = new System.Windows.Forms.ColumnHeader ();
			this.ctxMenu = new ContextMenuStrip (this.components);
			this.ctxLevel = new ToolStripMenuItem ();
			this.ctxNoMessages = new ToolStripMenuItem ();
			this.ctxSep1 = new ToolStripSeparator ();
			this.ctxFatal = new ToolStripMenuItem ();
			this.ctxError = new ToolStripMenuItem ();
			this.ctxWarning = new ToolStripMenuItem ();
			this.ctxInfo = new ToolStripMenuItem ();
			this.ctxDebug = new ToolStripMenuItem ();
			this.ctxDebugFF = new ToolStripMenuItem ();
			this.ctxCopy = new ToolStripMenuItem ();
			this.ctxClear = new ToolStripMenuItem ();
			this.timer1 = new System.Windows.Forms.Timer (this.components);
			this.ctxMenu.SuspendLayout ();
			this.SuspendLayout ();

			// BorderStyle
			// 
			this.list.BorderStyle = System.Windows.Forms.BorderStyle.None;

			// 
			// list
			// 

			this.list.Columns.AddRange(new ColumnHeader[] { this.colSource, this.colTime, this.colLevel, this.colModule, this.colMessage });
			this.list.ContextMenuStrip = this.ctxMenu;
			resources.ApplyResources(this.list, "list");
			this.list.FullRowSelect = true;
			this.list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			this.list.HideSelection = false;
			this.list.Name = "list";
			this.list.OwnerDraw = true;
			this.list.UseCompatibleStateImageBehavior = false;
			this.list.View = System.Windows.Forms.View.Details;
			this.list.DrawColumnHeader += new DrawListViewColumnHeaderEventHandler(list_DrawColumnHeader); 
			this.list.DrawItem += new DrawListViewItemEventHandler(list_DrawItem);
			this.list.DrawSubItem += new DrawListViewSubItemEventHandler(list_DrawSubItem);
			this.list.DoubleClick += new EventHandler(list_DoubleClick);
			// 
			// colSource
			// 
			resources.ApplyResources(this.colSource, "colSource");
			// 
			// colTime
			// 
			resources.ApplyResources(this.colTime, "colTime");
			// 
			// colLevel
			// 
			resources.ApplyResources(this.colLevel, "colLevel");
			// 
			// colModule
			// 
			resources.ApplyResources(this.colModule, "colModule");
			// 
			// colMessage
			// 
			resources.ApplyResources(this.colMessage, "colMessage");

			// 
			// ctxMenu
			//

			this.ctxMenu.Items.AddRange(new ToolStripItem[] { this.ctxLevel, this.ctxCopy, this.ctxClear });
			this.ctxMenu.Name = "ctxMenu";
			resources.ApplyResources(this.ctxMenu, "ctxMenu");
			this.ctxMenu.Opening += new System.ComponentModel.CancelEventHandler(this.ctxMenu_Opening);
			// 
			// ctxLevel
			//
			this.ctxLevel.DropDownItems.AddRange(new ToolStripItem[] { this.ctxNoMessages, this.ctxSep1, this.ctxFatal, this.ctxError, this.ctxWarning, this.ctxInfo, this.ctxDebug, this.ctxDebugFF });
			this.ctxLevel.Name = "ctxLevel";
			resources.ApplyResources(this.ctxLevel, "ctxLevel");

			this.ctxNoMessages.Name = "ctxNoMessages";
			resources.ApplyResources(this.ctxNoMessages, "ctxNoMessages");
			this.ctxNoMessages.Click += new System.EventHandler(this.ctxClicked);
			// 
			// ctxSep1
			// 
			this.ctxSep1.Name = "ctxSep1";
			resources.ApplyResources(this.ctxSep1, "ctxSep1");
			this.ctxSep1.Click += new System.EventHandler(this.ctxClicked);
			// 
			// ctxFatal
			// 
			this.ctxFatal.Name = "ctxFatal";
			resources.ApplyResources(this.ctxFatal, "ctxFatal");
			this.ctxFatal.Click += new System.EventHandler(this.ctxClicked);
			// 
			// ctxError
			// 
			this.ctxError.Name = "ctxError";
			resources.ApplyResources(this.ctxError, "ctxError");
			this.ctxError.Click += new System.EventHandler(this.ctxClicked);
			// 
			// ctxWarning
			// 
			this.ctxWarning.Name = "ctxWarning";
			resources.ApplyResources(this.ctxWarning, "ctxWarning");
			this.ctxWarning.Click += new System.EventHandler(this.ctxClicked);
			// 
			// ctxInfo
			// 
			this.ctxInfo.Name = "ctxInfo";
			resources.ApplyResources(this.ctxInfo, "ctxInfo");
			this.ctxInfo.Click += new System.EventHandler(this.ctxClicked);
			// 
			// ctxDebug
			// 
			this.ctxDebug.Name = "ctxDebug";
			resources.ApplyResources(this.ctxDebug, "ctxDebug");
			this.ctxDebug.Click += new System.EventHandler(this.ctxClicked);
			this.ctxDebugFF.Name = "ctxDebugFF";
			resources.ApplyResources(this.ctxDebugFF, "ctxDebugFF");
			this.ctxDebugFF.Click += new System.EventHandler(this.ctxClicked);
			//
			// ctxCopy
			//
			this.ctxCopy.Name = "ctxCopy";
			resources.ApplyResources(this.ctxCopy, "ctxCopy");
			this.ctxCopy.Click += new System.EventHandler(this.ctxCopy_Click);
			// 
			// ctxClear
			// 
			this.ctxClear.Name = "ctxClear";
			resources.ApplyResources(this.ctxClear, "ctxClear");
			this.ctxClear.Click += new System.EventHandler(this.ctxClicked);

			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 250;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// VLogView
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.Controls.Add(this.list);
			this.Name = "VLogView";
			this.Load += new System.EventHandler(this.VLogView_Load);
			this.ctxMenu.ResumeLayout(false);
			this.ResumeLayout(false);
			
		}
		
		private void VLogView_Load(object sender, EventArgs e)
		{
			this.PurgeQueue(this, null);
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			this.PurgeQueue(sender, e);
		}

		/// <summary>
		/// Ticks the menu entry that matches the current filter level.
		/// </summary>
		private void ctxMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			ctxNoMessages.Checked	= this.level == VLevel.None;
			ctxFatal.Checked		= this.level == VLevel.Fatal;
			ctxError.Checked		= this.level == VLevel.Error;
			ctxWarning.Checked		= this.level == VLevel.Warning;
			ctxInfo.Checked			= this.level == VLevel.Info;
			ctxDebug.Checked			= this.level == VLevel.Debug;
			ctxDebugFF.Checked		= this.level == VLevel.DebugFFmpeg;
		}

		/// <summary>
		/// All level entries, Clear and the separator share this handler. A separator click matches
		/// no branch but still reaches the VLog sync below.
		/// </summary>
		private void ctxClicked(object sender, System.EventArgs e)
		{
			if (sender == this.ctxClear)
			{
				ClearItems ();
			}
			else if (sender == this.ctxNoMessages)
			{
				Level = VLevel.None;
			}
			else if (sender == this.ctxFatal)
			{
				Level = VLevel.Fatal;
			}
			else if (sender == this.ctxError)
			{
				Level = VLevel.Error;
			}
			else if (sender == this.ctxWarning)
			{
				Level = VLevel.Warning;
			}
			else if (sender == this.ctxInfo)
			{
				Level = VLevel.Info;
			}
			else if (sender == this.ctxDebug)
			{
				Level = VLevel.Debug;
			}
			else if (sender == this.ctxDebugFF)
			{
				Level = VLevel.DebugFFmpeg;
			}
			
			// Runs after any handled click, Clear included, so VLog.MaxLevel follows the viewer's
			// level.
			if (this.adjustVLog)
			{
				VLog.MaxLevel	= this.Level;
			}
		}


		private void ctxCopy_Click(object sender, System.EventArgs e)
		{
			CopyToClipboard();
		}

		[System.ComponentModel.Localizable(false)]
		public void CopyToClipboard()
		{
			StringBuilder sb = new StringBuilder();

			ICollection toExpose;
			if (list.SelectedItems.Count != 0)
			{
				toExpose = list.SelectedItems;
			}
			else
			{
				toExpose = list.Items;
			}
			foreach (Item item in toExpose)
			{
				sb.AppendFormat("{0}\r\n", item.ToString());
			}

			// Nothing is copied when there are no rows, because Clipboard.SetText rejects an empty
			// string.
			if (sb.Length > 0)
			{
				Clipboard.SetText(sb.ToString());
			}
		}

		private void list_DoubleClick(object sender, EventArgs e)
		{
			// Hit-tests the current mouse position, since DoubleClick carries no coordinates.
			Point p				  = list.PointToClient(MousePosition);
			Item i				  = this.list.GetItemAt(p.X, p.Y) as Item;
			if (i				 != null) {
				// Navigation happens only for messages with a non-empty source and only if a
				// handler is attached.
				if ((i.Source	 != default(Guid)) && (this.LogViewNavigate != null)) {
					this.LogViewNavigate(this, i.Source);
				}
			}
		}

		public event LogViewNavigateEventHandler LogViewNavigate;

		private void list_DrawItem(object sender, DrawListViewItemEventArgs e)
		{
		}

		/// <summary>
		/// Shared by all instances and loaded lazily on first draw.
		/// </summary>
		static Bitmap img_view_next = null;
		private void list_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
		{
			// Without a navigation handler, every cell uses default drawing, with the row's colour
			// copied so error and warning colours apply to all cells.
			if ((this.LogViewNavigate == null) || (e.ColumnIndex != 0))
			{
				e.SubItem.ForeColor = e.Item.ForeColor;
				e.DrawDefault = true;
				return;
			}

			int size = UIStyle.WithDpi(16);

			Item item = (Item) e.Item;
			if (item.Source != System.Guid.Empty)
			{
				Point p = new Point (e.Bounds.Right - size, e.Bounds.Top + UIStyle.WithDpi(1));
				if ( VLogView.img_view_next == null )
					VLogView.img_view_next = Zalrafen.Designer.Shared.UIStyle.IconManager.LookupImage("AppIcons.MenueBar.FindNext");
				e.Graphics.DrawImage (VLogView.img_view_next, new Rectangle (p, new Size (size, size)));
			}

			// Column 0 never draws its placeholder text; it shows only the icon, and only for rows
			// with a source.
			e.DrawDefault = false;
		}

		// skinning stuff

		private void list_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
		{
			if (!isSkinningEnabled)
			{
				e.DrawDefault = true;
				return;
			}
			
			e.DrawDefault = false;

			Rectangle r = e.Bounds;
			e.Graphics.FillRectangle(skinningBackgroundBrush, r);
			if (e.State.HasFlag(ListViewItemStates.Hot))
				e.Graphics.FillRectangle(skinningHotBrush, r);
			// One pixel taken off the height keeps the rectangle's bottom border inside the header
			// bounds.
			r.Height--; // shink the rectangle so that we will have a floating header;
			e.Graphics.DrawRectangle(skinningHeaderBorderPen, r);
			// Rebuilt so the header text uses the list's foreground colour instead of the system
			// one.
			e = new DrawListViewColumnHeaderEventArgs(e.Graphics, e.Bounds, e.ColumnIndex, e.Header, e.State, this.list.ForeColor, e.BackColor, e.Font);

			e.DrawText(TextFormatFlags.VerticalCenter);
		}

		private bool isSkinningEnabled = false;
		private Brush skinningBackgroundBrush = null;
		private Brush skinningHotBrush = null;
		private Pen skinningHeaderBorderPen = null;
		/// <summary>
		/// Must run before skinned headers are painted, because the brushes and pen stay null until
		/// this call. The row colours apply only to items created afterwards, since Item reads them
		/// in its constructor.
		/// </summary>
		public void ActivateSkinning(Color foreground, Color background, Color headerBorder, Color hot, Color error, Color warning)
		{
			isSkinningEnabled = true;

			// reinit the list: 
			this.list.BackColor = background;
			this.list.ForeColor = foreground;
			
			Item.ErrorColor = error;
			Item.WarningColor = warning;

			skinningBackgroundBrush = new SolidBrush(background);
			skinningHotBrush = new SolidBrush(hot);
			skinningHeaderBorderPen = new Pen(headerBorder);
		}

		private class LV : System.Windows.Forms.ListView
		{
			public VLogView logView;

			public LV()
			{
			}

			/// <summary>
			/// Reapplies the navigation-column width and fills the last column on every resize;
			/// logView may still be null while the control is being initialised.
			/// </summary>
			protected override void OnResize(EventArgs e)
			{
				Columns[0].Width = (logView != null && logView.LogViewNavigate != null) ? UIStyle.WithDpi(20) : 0;
				Columns[4].Width = -2;

				base.OnResize(e);
			}
		}
		/// <summary>
		/// Column 0 holds the placeholder "X"; sub-items 1 to 4 are time, level, module and
		/// message. ToString reads them by these indexes.
		/// </summary>
		private class Item : ListViewItem
		{
			public static Color ErrorColor		{ get; set; }
			public static Color WarningColor	{ get; set; }
			
			static Item()
			{
				ErrorColor = Color.Red;
				WarningColor = Color.Navy;
			}

			public Item(VLevel level, string module, string message, Guid source)
			{
				Level = level;
				Source = source;
				
				switch (level)
				{
					case VLevel.Fatal:
					case VLevel.Error:
						ForeColor = ErrorColor; break;
					case VLevel.Warning:
						ForeColor = WarningColor; break;
				}

				// Null module or message become empty strings, so every row always has all five
				// columns.
				if (module == null) {
					module = "";
				}
				if (message == null) {
					message = "";
				}

				DateTime now = DateTime.Now;
				
				this.Text = "X";
				this.SubItems.Add (String.Format ("{0} {1}", now.ToShortTimeString (), now.ToShortDateString ()));
				this.SubItems.Add(level.ToString());
				this.SubItems.Add(module);
				this.SubItems.Add(message);
			}

			public Guid Source;
			public VLevel Level;
			[Localizable(false)]
			public override string ToString()
			{
				return String.Format("{0:-12} {1,-7}: {2}: {3}", this.SubItems[1].Text, Level, this.SubItems[3].Text, this.SubItems[4].Text);
			}
		}

		/// <summary>
		/// Returns the control's own help, whatever child or position is asked about.
		/// </summary>
		HelpInfo IHelpProvider.GetHelpInfo(Control child, int x, int y)
		{
			return HelpAttribute.GetHelpInfo(this);
		}
	}
}
