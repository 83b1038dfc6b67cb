/*
 * A Windows Forms user control that shows a repository as tabs of folders and items and lets the
 * user browse, create, edit, delete, copy, paste and drag entries. Assigning Repository runs
 * UpdateAll, which hands the root RepItem to the Tabs control. RepUpdateHelper then reconciles the
 * Tabs, Page and Item view tree against the repository tree by ID, recursing through each node's
 * RepItem setter. Each Page keeps its own current folder and rebuilds its list view from that
 * folder's child Items. Shared fields tie the handlers together: locked gates most editing paths,
 * disablePopup keeps the hover popup away during dialogs and drags, and the dd fields carry a drag
 * payload from DragEnter to DragDrop. A 5 s timer refreshes the repository, and a one-shot 500 ms
 * timer shows the hover popup.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using System.IO;

using TD.SandDock;
using TD.SandDock.Rendering;

using Syncfusion.Windows.Forms;
using Syncfusion.Windows.Forms.Tools.XPMenus;

using Zalrafen;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.CModel;

using Zalrafen.Designer.Shared;

namespace Zalrafen.Repository
{

	/// <summary>
	/// Implements IEditMenuWindow so the designer's Edit menu can query CanCopy, CanPaste and the
	/// rest and call Copy, Paste and Delete on this control; UpdateAll passes the control to
	/// UpdateEditMenu after each rebuild.
	/// </summary>
	public class RepositoryControl : UserControl, IEditMenuWindow
	{

		/// <summary>
		/// While true, the creating, editing, deleting, dropping and pasting paths return early.
		/// The Repository setter sets it when the new repository has a Password, and only a
		/// matching password entered in biRepLocked_Click clears it.
		/// </summary>
		bool	locked			=	false;
		bool	isProject		=	false;
		/// <summary>
		/// Set around modal dialogs and during a drag started from a list; timerPopup_Elapsed
		/// checks it and hides the popup instead of showing one.
		/// </summary>
		bool	disablePopup	=	false;

		/// <summary>
		/// Change this only through the Repository property, so the Reloaded subscription stays
		/// paired with the instance that is held here.
		/// </summary>
		Repository	repository;

		#region CONSTRUCT

		/// <summary>
		/// Loaded once from embedded resources when the class is first used. Item.RepItem falls
		/// back to these icons when a RepItem has no Image of its own: the folder icon for folders,
		/// and the unknown icon for everything else.
		/// </summary>
		internal static readonly Image		IMG_Unknown		=	Image.FromStream(typeof(RepositoryControl).Assembly.GetManifestResourceStream("Images.Unknown.png"));
		internal static readonly Image		IMG_Folder		=	Image.FromStream(typeof(RepositoryControl).Assembly.GetManifestResourceStream("Images.Folder.png"));

		public bool IsProject
		{
			get { return isProject; }
			set { isProject = value; }
		}

		public Repository Repository
		{
			get { return repository; }
			// Switching repositories moves the Reloaded subscription to the new one and relocks
			// when it has a password. Setting null in Dispose unsubscribes, so a disposed control
			// no longer receives reload events.
			set
			{
				if (repository != value)
				{
					if (repository != null)
					{
						repository.Reloaded -= new ReloadedHandler(repository_Reloaded);
					}

					repository	=	value;

					// Reset before the password check, so a repository without a password, or a
					// null repository, always starts unlocked.
					locked	=	false;
					if (repository != null)
					{
						if (repository.Password != null) locked	=	true;
						repository.Reloaded += new ReloadedHandler(repository_Reloaded);
					}
					// Rebuilds the whole view tree from the new root; with a null repository every
					// tab is removed.
					UpdateAll();
				}
			}
		}

		/// <summary>
		/// A reload swaps in the replacement repository through the setter, so subscriptions and
		/// lock state follow.
		/// </summary>
		private void repository_Reloaded(Repository sender, Repository newRepository)
		{
			Repository	=	newRepository;
		}

		/// <summary>
		/// Hides the popup and restarts the one-shot timer, so a tooltip appears only after 500 ms
		/// without mouse activity.
		/// </summary>
		private void HidePopup(Page page)
		{
			tooltipPopup.HidePopup();
			// Setting Enabled to false and then to true restarts a System.Timers.Timer interval
			// from zero, so each call pushes the popup another 500 ms into the future.
			timerPopup.Enabled	=	false;
			timerPopup.Enabled	=	true;
		}

		/// <summary>
		/// The timer fires on the UI thread through SynchronizingObject. The popup is skipped when
		/// disposed, suppressed, while the context menu is open, or when the mouse is outside the
		/// control.
		/// </summary>
		private void timerPopup_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// MousePosition is in screen coordinates and is converted to client coordinates before
			// the bounds test. The check on the context menu keeps the popup from covering an open
			// menu.
			if (IsDisposed || disablePopup || ctxMenu.Visible || ! ClientRectangle.Contains(PointToClient(MousePosition)))
			{
				tooltipPopup.HidePopup();
				return;
			}

			// With no tabs, or a selected page that is not a Page, no popup is shown.
			Page	page	=	tabs.SelectedPage as Page;

			if (page != null)
			{
				// OverItem is the list entry under the mouse. The ".." entry is an UpItem, not an
				// Item, so it never gets a popup.
				VListViewItem	item	=	page.OverItem;

				if (item == null) return;

				if (item is Item)
				{
					Item	i		=	(Item) item;
					string	hint	=	i.RepItem.Hint;
					string	docu	=	i.RepItem.Docu;
					Image	img		=	i.RepItem.Snapshot;

					string	txt		=	"";

					// A hint that is blank after trimming is dropped. For example, hint "Box" with
					// docs "A crate" gives "Box\nA crate", while a blank hint with the same docs
					// gives just "A crate".
					if (hint != null && hint.Trim() != "") txt	=	hint + "\n";
					if (docu != null)	txt	=	txt	+ docu;

					// The popup has three layouts: picture only at 146x146, text only sized to the
					// measured text, and picture with text at 344x146. The text is 192 px wide
					// with 8 px margins; for example, 40 px of text gives a popup 58 px high.
					if (img == null && txt == "") return;

					if (img != null && txt == "")
					{
						tooltipPopup.Size	=	new Size(146, 146);

						// The label keeps the size and position of the combined layout while
						// hidden, so switching back to that layout needs no change here.
						lDesc.Size			=	new Size(192, 128);
						lDesc.Text			=	"";
						lDesc.Location		=	new Point(144, 8);
						lDesc.Visible		=	false;

						pbSnapshot.Image	=	img;
						panSnapshot.Visible	=	true;
					}
					else if (img == null && txt != "")
					{
						// The text is measured with the label's own font at the 192 px width it
						// wraps to, so the popup height matches the wrapped text.
						Graphics gfx	=	lDesc.CreateGraphics();

						Size		txtSize		=	gfx.MeasureString(txt, lDesc.Font, 192).ToSize();
						int			tooltipSize	=	txtSize.Height + 18;
						// The Graphics object comes from CreateGraphics and is disposed once the
						// measuring is done.
						gfx.Dispose();

						tooltipPopup.Size	=	new Size(208, tooltipSize);

						lDesc.Size			=	new Size(192, txtSize.Height);
						lDesc.Text			=	txt;
						lDesc.Location		=	new Point(8, 8);
						lDesc.Visible		=	true;

						pbSnapshot.Image	=	null;
						panSnapshot.Visible	=	false;
					}
					else if (img != null && txt != "")
					{
						tooltipPopup.Size	=	new Size(344, 146);

						lDesc.Size			=	new Size(192, 128);
						lDesc.Text			=	txt;
						lDesc.Location		=	new Point(144, 8);
						lDesc.Visible		=	true;

						pbSnapshot.Image	=	img;
						panSnapshot.Visible	=	true;
					}
					else
					{
						return;
					}

					// Shows the popup at the current screen mouse position, which may have moved
					// since the timer started.
					tooltipPopup.ShowPopup(MousePosition);
				}
			}
		}

		/// <summary>
		/// Sets up designer components, styling and the link back to this control. The view buttons
		/// and menu states start disabled because there are no tabs yet.
		/// </summary>
		public RepositoryControl()
		{
			InitializeComponent();

			this.Load			+= new EventHandler(RepositoryControl_Load);

			tabs.Renderer		=	ZalrafenStyle.TabRenderer;
			tabs.BackColor		=	ZalrafenStyle.TabContainerBackground;

			BackColor			=	ZalrafenStyle.TabPageBackground;
			ForeColor			=	ZalrafenStyle.DefaultForeColor;

			// Tabs passes this reference to every Page and Item it creates, so it is set before
			// any repository can be assigned.
			tabs.RepositoryControl	=	this;

			UpdateView();
			UpdateEdit();
		}

		private void RepositoryControl_Load(object sender, EventArgs e)
		{
			// Starts the first popup countdown once the control has loaded; after that, HidePopup
			// restarts the countdown on each mouse event in a list.
			timerPopup.Enabled	=	true;
		}

		/// <summary>
		/// Disposing sets Repository to null, which unsubscribes from Reloaded and empties the
		/// tabs, and then disposes the designer components.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Repository	=	null;

				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region COMPONENTS AND COLOR-DEFINES
		private System.ComponentModel.IContainer components;
		private System.Timers.Timer refreshTimer;
		private Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem pbiPopup;
		private System.Windows.Forms.PictureBox pbSnapshot;
		private System.Windows.Forms.Label lDesc;
		private Syncfusion.Windows.Forms.PopupControlContainer tooltipPopup;
		private System.Timers.Timer timerPopup;
		private System.Windows.Forms.Panel panSnapshot;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton tiLarge;
		private System.Windows.Forms.ToolStripButton tiList;
		private System.Windows.Forms.ToolStripButton tiAlign;
		private System.Windows.Forms.ToolStripButton tiRefresh;
		private System.Windows.Forms.ToolStripButton tiProperties;
		private System.Windows.Forms.ToolStripButton tiLocked;
		private System.Windows.Forms.ToolStripSeparator tiSep1;
		private System.Windows.Forms.ContextMenuStrip ctxMenu;
		private System.Windows.Forms.ToolStripMenuItem ctxCreateFolder;
		private System.Windows.Forms.ToolStripMenuItem ctxCreateTab;
		private System.Windows.Forms.ToolStripMenuItem ctxEditTab;
		private System.Windows.Forms.ToolStripMenuItem ctxDeleteTab;
		private System.Windows.Forms.ToolStripMenuItem ctxEditItem;
		private System.Windows.Forms.ToolStripMenuItem ctxRecover;
		private RepositoryControl.Tabs tabs;
		private System.Windows.Forms.LinkLabel linkCreateTab;

		/// <summary>
		/// Designer-built layout and event wiring. The three view buttons share biView_Click, and
		/// the create, edit and delete tab entries plus the Create Tab link share biTab_Click; both
		/// handlers tell the buttons apart by comparing the sender.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RepositoryControl));
			this.refreshTimer = new System.Timers.Timer();
			this.pbiPopup = new Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem();
			this.tooltipPopup = new Syncfusion.Windows.Forms.PopupControlContainer();
			this.lDesc = new System.Windows.Forms.Label();
			this.panSnapshot = new System.Windows.Forms.Panel();
			this.pbSnapshot = new System.Windows.Forms.PictureBox();
			this.timerPopup = new System.Timers.Timer();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.tiLarge = new System.Windows.Forms.ToolStripButton();
			this.tiList = new System.Windows.Forms.ToolStripButton();
			this.tiAlign = new System.Windows.Forms.ToolStripButton();
			this.tiSep1 = new System.Windows.Forms.ToolStripSeparator();
			this.tiRefresh = new System.Windows.Forms.ToolStripButton();
			this.tiProperties = new System.Windows.Forms.ToolStripButton();
			this.tiLocked = new System.Windows.Forms.ToolStripButton();
			this.ctxMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.ctxCreateFolder = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxCreateTab = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxEditTab = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxDeleteTab = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxEditItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxRecover = new System.Windows.Forms.ToolStripMenuItem();
			this.tabs = new RepositoryControl.Tabs();
			this.linkCreateTab = new System.Windows.Forms.LinkLabel();
			((System.ComponentModel.ISupportInitialize)(this.refreshTimer)).BeginInit();
			this.tooltipPopup.SuspendLayout();
			this.panSnapshot.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pbSnapshot)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.timerPopup)).BeginInit();
			this.toolStrip1.SuspendLayout();
			this.ctxMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// refreshTimer
			// 
			this.refreshTimer.Enabled = true;
			this.refreshTimer.Interval = 5000;
			this.refreshTimer.SynchronizingObject = this;
			this.refreshTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.refreshTimer_Elapsed);
			// 
			// pbiPopup
			// 
			this.pbiPopup.Style = Syncfusion.Windows.Forms.VisualStyle.OfficeXP;
			// 
			// tooltipPopup
			// 
			this.tooltipPopup.BackColor = System.Drawing.SystemColors.Info;
			this.tooltipPopup.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.tooltipPopup.Controls.Add(this.lDesc);
			this.tooltipPopup.Controls.Add(this.panSnapshot);
			this.tooltipPopup.Location = new System.Drawing.Point(120, 120);
			this.tooltipPopup.Name = "tooltipPopup";
			this.tooltipPopup.Size = new System.Drawing.Size(344, 146);
			this.tooltipPopup.TabIndex = 2;
			this.tooltipPopup.Visible = false;
			// 
			// lDesc
			// 
			this.lDesc.Location = new System.Drawing.Point(144, 8);
			this.lDesc.Name = "lDesc";
			this.lDesc.Size = new System.Drawing.Size(192, 128);
			this.lDesc.TabIndex = 1;
			// 
			// panSnapshot
			// 
			this.panSnapshot.BackColor = System.Drawing.Color.Black;
			this.panSnapshot.Controls.Add(this.pbSnapshot);
			this.panSnapshot.Location = new System.Drawing.Point(8, 8);
			this.panSnapshot.Name = "panSnapshot";
			this.panSnapshot.Size = new System.Drawing.Size(130, 130);
			this.panSnapshot.TabIndex = 0;
			// 
			// pbSnapshot
			// 
			this.pbSnapshot.BackColor = System.Drawing.Color.Silver;
			this.pbSnapshot.Location = new System.Drawing.Point(1, 1);
			this.pbSnapshot.Name = "pbSnapshot";
			this.pbSnapshot.Size = new System.Drawing.Size(128, 128);
			this.pbSnapshot.TabIndex = 0;
			this.pbSnapshot.TabStop = false;
			// 
			// timerPopup
			// 
			this.timerPopup.AutoReset = false;
			this.timerPopup.Enabled = false;
			this.timerPopup.Interval = 500;
			this.timerPopup.SynchronizingObject = this;
			this.timerPopup.Elapsed += new System.Timers.ElapsedEventHandler(this.timerPopup_Elapsed);
			// 
			// toolStrip1
			// 
			this.toolStrip1.Dock = System.Windows.Forms.DockStyle.Left;
			this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tiLarge,
            this.tiList,
            this.tiAlign,
            this.tiSep1,
            this.tiRefresh,
            this.tiProperties,
            this.tiLocked});
			this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.VerticalStackWithOverflow;
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(24, 320);
			this.toolStrip1.TabIndex = 3;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// tiLarge
			// 
			this.tiLarge.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiLarge.Image = ((System.Drawing.Image)(resources.GetObject("tiLarge.Image")));
			this.tiLarge.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiLarge.Name = "tiLarge";
			this.tiLarge.Size = new System.Drawing.Size(21, 20);
			this.tiLarge.Text = "Large Icons";
			this.tiLarge.Click += new System.EventHandler(this.biView_Click);
			// 
			// tiList
			// 
			this.tiList.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiList.Image = ((System.Drawing.Image)(resources.GetObject("tiList.Image")));
			this.tiList.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiList.Name = "tiList";
			this.tiList.Size = new System.Drawing.Size(21, 20);
			this.tiList.Text = "View List";
			this.tiList.Click += new System.EventHandler(this.biView_Click);
			// 
			// tiAlign
			// 
			this.tiAlign.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiAlign.Image = ((System.Drawing.Image)(resources.GetObject("tiAlign.Image")));
			this.tiAlign.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiAlign.Name = "tiAlign";
			this.tiAlign.Size = new System.Drawing.Size(21, 20);
			this.tiAlign.Text = "View Top-Down";
			this.tiAlign.Click += new System.EventHandler(this.biView_Click);
			// 
			// tiSep1
			// 
			this.tiSep1.Name = "tiSep1";
			this.tiSep1.Size = new System.Drawing.Size(21, 6);
			// 
			// tiRefresh
			// 
			this.tiRefresh.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiRefresh.Image = ((System.Drawing.Image)(resources.GetObject("tiRefresh.Image")));
			this.tiRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiRefresh.Name = "tiRefresh";
			this.tiRefresh.Size = new System.Drawing.Size(21, 20);
			this.tiRefresh.Text = "Refresh";
			this.tiRefresh.Click += new System.EventHandler(this.biRefresh_Click);
			// 
			// tiProperties
			// 
			this.tiProperties.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiProperties.Image = ((System.Drawing.Image)(resources.GetObject("tiProperties.Image")));
			this.tiProperties.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiProperties.Name = "tiProperties";
			this.tiProperties.Size = new System.Drawing.Size(21, 20);
			this.tiProperties.Text = "Properties";
			this.tiProperties.Click += new System.EventHandler(this.biRepEdit_Click);
			// 
			// tiLocked
			// 
			this.tiLocked.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiLocked.Image = ((System.Drawing.Image)(resources.GetObject("tiLocked.Image")));
			this.tiLocked.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiLocked.Name = "tiLocked";
			this.tiLocked.Size = new System.Drawing.Size(21, 20);
			this.tiLocked.Text = "Locked";
			this.tiLocked.Click += new System.EventHandler(this.biRepLocked_Click);
			// 
			// ctxMenu
			// 
			this.ctxMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxCreateFolder,
            this.ctxCreateTab,
            this.ctxEditTab,
            this.ctxDeleteTab,
            this.ctxEditItem,
            this.ctxRecover});
			this.ctxMenu.Name = "ctxMenu";
			this.ctxMenu.Size = new System.Drawing.Size(152, 136);
			this.ctxMenu.Opening += new System.ComponentModel.CancelEventHandler(this.ctxMenu_Opening);
			// 
			// ctxCreateFolder
			// 
			this.ctxCreateFolder.Image = ((System.Drawing.Image)(resources.GetObject("ctxCreateFolder.Image")));
			this.ctxCreateFolder.Name = "ctxCreateFolder";
			this.ctxCreateFolder.Size = new System.Drawing.Size(151, 22);
			this.ctxCreateFolder.Text = "Create Folder";
			this.ctxCreateFolder.Click += new System.EventHandler(this.biCreateFolder_Click);
			// 
			// ctxCreateTab
			// 
			this.ctxCreateTab.Image = ((System.Drawing.Image)(resources.GetObject("ctxCreateTab.Image")));
			this.ctxCreateTab.Name = "ctxCreateTab";
			this.ctxCreateTab.Size = new System.Drawing.Size(151, 22);
			this.ctxCreateTab.Text = "Create Tab";
			this.ctxCreateTab.Click += new System.EventHandler(this.biTab_Click);
			// 
			// ctxEditTab
			// 
			this.ctxEditTab.Image = ((System.Drawing.Image)(resources.GetObject("ctxEditTab.Image")));
			this.ctxEditTab.Name = "ctxEditTab";
			this.ctxEditTab.Size = new System.Drawing.Size(151, 22);
			this.ctxEditTab.Text = "Edit Tab";
			this.ctxEditTab.Click += new System.EventHandler(this.biTab_Click);
			// 
			// ctxDeleteTab
			// 
			this.ctxDeleteTab.Image = ((System.Drawing.Image)(resources.GetObject("ctxDeleteTab.Image")));
			this.ctxDeleteTab.Name = "ctxDeleteTab";
			this.ctxDeleteTab.Size = new System.Drawing.Size(151, 22);
			this.ctxDeleteTab.Text = "Delete Tab";
			this.ctxDeleteTab.Click += new System.EventHandler(this.biTab_Click);
			// 
			// ctxEditItem
			// 
			this.ctxEditItem.Image = ((System.Drawing.Image)(resources.GetObject("ctxEditItem.Image")));
			this.ctxEditItem.Name = "ctxEditItem";
			this.ctxEditItem.Size = new System.Drawing.Size(151, 22);
			this.ctxEditItem.Text = "Edit Item";
			this.ctxEditItem.Click += new System.EventHandler(this.biItem_Click);
			// 
			// ctxRecover
			// 
			this.ctxRecover.Image = ((System.Drawing.Image)(resources.GetObject("ctxRecover.Image")));
			this.ctxRecover.Name = "ctxRecover";
			this.ctxRecover.Size = new System.Drawing.Size(151, 22);
			this.ctxRecover.Text = "Recover";
			this.ctxRecover.Click += new System.EventHandler(this.biRecover_Click);
			// 
			// tabs
			// 
			this.tabs.AllowDrop = true;
			this.tabs.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
			this.tabs.ContextMenuStrip = this.ctxMenu;
			this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabs.Location = new System.Drawing.Point(24, 0);
			this.tabs.Name = "tabs";
			this.tabs.Renderer = new WhidbeyRenderer();
			this.tabs.RepItem = null;
			this.tabs.RepositoryControl = null;
			this.tabs.Size = new System.Drawing.Size(448, 307);
			this.tabs.TabIndex = 4;
			this.tabs.TabLayout = TD.SandDock.TabLayout.Scrollable;
			this.tabs.DoubleClick += new System.EventHandler(this.tabs_DoubleClick);
			this.tabs.SelectedPageChanged += new System.EventHandler(this.tabs_SelectedPageChanged);
			// 
			// linkCreateTab
			// 
			this.linkCreateTab.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.linkCreateTab.Location = new System.Drawing.Point(24, 307);
			this.linkCreateTab.Name = "linkCreateTab";
			this.linkCreateTab.Size = new System.Drawing.Size(448, 13);
			this.linkCreateTab.TabIndex = 5;
			this.linkCreateTab.TabStop = true;
			this.linkCreateTab.Text = "Create Tab";
			this.linkCreateTab.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.linkCreateTab.Click += new System.EventHandler(this.biTab_Click);
			// 
			// RepositoryControl
			// 
			this.Controls.Add(this.tabs);
			this.Controls.Add(this.linkCreateTab);
			this.Controls.Add(this.tooltipPopup);
			this.Controls.Add(this.toolStrip1);
			this.Name = "RepositoryControl";
			this.Size = new System.Drawing.Size(472, 320);
			((System.ComponentModel.ISupportInitialize)(this.refreshTimer)).EndInit();
			this.tooltipPopup.ResumeLayout(false);
			this.panSnapshot.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pbSnapshot)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.timerPopup)).EndInit();
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ctxMenu.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		bool updateAllInProgress = false;
		/// <summary>
		/// UpdateEdit sets this to whether the selected page has at least one Item selected; the
		/// CanDelete property works out the same thing on its own from the page.
		/// </summary>
		bool canDelete = false;

		/// <summary>
		/// Reentrancy guard: UpdateAll can fire again while running, for example from
		/// SelectedPageChanged when RepItem rebuilds the tabs.
		/// </summary>
		private void UpdateAll()
		{
			if (updateAllInProgress) return;

			try
			{
				updateAllInProgress	=	true;

				try
				{
					// Assigning RepItem rebuilds all tabs and items from the repository tree; a
					// null repository clears them.
					tabs.RepItem	=	(repository == null ? null : repository.Root);

					// UpdateView and UpdateEdit run after the rebuild, so they read the selection
					// and view mode of the rebuilt pages.
					UpdateView();
					UpdateEdit();


					// The Locked button's checked state shows the lock; biRepLocked_Click reads
					// that state to decide between unlocking and locking.
					tiLocked.Checked	=	locked;

					// Makes the designer's Edit menu query CanCopy, CanPaste and CanDelete again,
					// so it follows the new selection.
					VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
				}
				finally
				{
					updateAllInProgress	=	false;
				}
			}
			catch (Exception ex)
			{
				// Errors from a rebuild are logged with VPopup.Message and not rethrown, so the
				// event handlers and dialogs that call UpdateAll carry on.
				VLog.Error("REP", "Error in Repository", ex, VPopup.Message);
			}
		}

		#region VIEW
		/// <summary>
		/// The three view buttons mirror the selected page's view flags; with no page they are
		/// disabled and unchecked.
		/// </summary>
		private void UpdateView()
		{
			Page	page	=	tabs.SelectedPage as Page;

			if (page != null)
			{
				tiLarge.Enabled		=	true;
				tiList.Enabled		=	true;
				tiAlign.Enabled		=	true;
			
				tiLarge.Checked	=	page.ViewLarge;
				tiList.Checked	=	page.ViewList;
				tiAlign.Checked	=	page.ViewAlign;
			}
			else
			{
				tiLarge.Enabled		=	false;
				tiList.Enabled		=	false;
				tiAlign.Enabled		=	false;

				tiLarge.Checked	=	false;
				tiList.Checked	=	false;
				tiAlign.Checked	=	false;
			}
		}

		/// <summary>
		/// Each button toggles one flag on the selected page. Large and List are separate bits of
		/// ViewMode, so all four combinations of the two can be set.
		/// </summary>
		private void biView_Click(object sender, EventArgs e)
		{
			Page	page	=	tabs.SelectedPage as Page;

			if (page != null)
			{
				if (sender == tiLarge)
				{
					page.ViewLarge	=	! page.ViewLarge;
				}
				else if (sender == tiList)
				{
					page.ViewList	=	! page.ViewList;
				}
				else if (sender == tiAlign)
				{
					page.ViewAlign	=	! page.ViewAlign;
				}
				UpdateView();
			}
		}
		#endregion

		#region FOLDERS
		/// <summary>
		/// The new folder goes into the folder the page is showing, which is the tab's own folder
		/// when the page is at its root.
		/// </summary>
		private void biCreateFolder_Click(object sender, EventArgs e)
		{
			Page	page	=	tabs.SelectedPage as Page;

			if (page != null)
			{
				AddFolder(page.SelectedParent, "Folder");
				UpdateEdit();
			}
		}

		/// <summary>
		/// Moves the selected page one level up; at the tab root MoveUp leaves the page as it is.
		/// </summary>
		private void FolderUp()
		{
			Page	page	=	tabs.SelectedPage as Page;

			if (page != null)
			{
				page.MoveUp();
				UpdateEdit();
			}
		}
		#endregion

		#region ITEMS
		/// <summary>
		/// Opens the edit dialog only when exactly one Item is selected; a selected ".." entry is
		/// not counted.
		/// </summary>
		private void biItem_Click(object sender, EventArgs e)
		{
			Page	page	=	tabs.SelectedPage as Page;

			if (page != null)
			{
				Item[]		items	=	page.SelectedItems;

				if (sender == ctxEditItem		&& items.Length == 1) ChangeFolder(items[0].RepItem);
			}
		}
		#endregion

		#region EDIT
		/// <summary>
		/// Sets the enabled state of the edit commands from the lock and from the selected page's
		/// selection.
		/// </summary>
		private void UpdateEdit()
		{
			Page	page	=	tabs.SelectedPage as Page;

			if (page != null)
			{
				ctxCreateTab.Enabled		=	!locked;
				ctxEditTab.Enabled			=	!locked;
				ctxDeleteTab.Enabled		=	!locked;

				tiProperties.Enabled		=	!locked;
				// The Locked button is shown only for repositories that have a password.
				tiLocked.Visible			=	(repository != null && repository.Password != null);

				ctxCreateFolder.Enabled		=	!locked;

				ctxRecover.Enabled			=	(repository != null ? repository.CanRecover : false);
				// Recover is hidden here on every update; ctxMenu_Opening shows it only while Ctrl
				// is held.
				ctxRecover.Visible			=	false;

				Item[]	items	=	page.SelectedItems;

				canDelete				=	(items.Length > 0);
				ctxEditItem.Enabled		=	(items.Length == 1);
			}
			else
			{
				// Without a selected page, creating a tab is still allowed when unlocked, but the
				// commands that need a tab or a selection are disabled.
				ctxCreateTab.Enabled		=	!locked;
				ctxEditTab.Enabled			=	false;
				ctxDeleteTab.Enabled		=	false;

				ctxCreateFolder.Enabled		=	false;

				canDelete					=	false;

				tiLocked.Visible			=	(repository != null && repository.Password != null);
				ctxEditItem.Enabled			=	false;

				ctxRecover.Enabled			=	(repository != null ? repository.CanRecover : false);
				ctxRecover.Visible			=	false;
			}
		}
		#endregion

		/// <summary>
		/// Dispatches by sender. New tabs are folders under the repository root named from the
		/// template "Tab", so they come out as "Tab", "Tab1", "Tab2" and so on.
		/// </summary>
		private void biTab_Click(object sender, EventArgs e)
		{
			if (locked) return;

			if (sender == ctxCreateTab || sender == linkCreateTab)
			{
				// Clears the visited state so the link keeps its normal colour after it is
				// clicked.
				linkCreateTab.LinkVisited	=	false;
				if (repository != null) AddFolder(repository.Root, "Tab");
			}
			else if (sender == ctxEditTab)
			{
				Page	page	=	tabs.SelectedPage as Page;

				if (page != null) ChangeFolder(page.RepItem);
			}
			else if (sender == ctxDeleteTab)
			{
				Page	page	=	tabs.SelectedPage as Page;

				if (page != null) DeleteFolder(page.RepItem);
			}

			UpdateEdit();
		}

		/// <summary>
		/// A double-click on a folder opens it even while locked, because navigating changes
		/// nothing; a data item opens the edit dialog only when unlocked.
		/// </summary>
		private void ItemDoubleClick(Item item)
		{
			if (item != null)
			{
				if (item.RepItem.ItemType == RepItemType.Folder)
				{
					item.page.MoveTo(item);
				}
				else
				{
					if (! locked) ChangeFolder(item.RepItem);
				}
			}
		}


		#region FOLDER EDIT

		/// <summary>
		/// A single dialog, created on first use and shared by every create and edit path. Each
		/// caller resets all its fields before ShowDialog, so nothing from an earlier use carries
		/// over.
		/// </summary>
		FolderEdit		folderEdit			=	null;

		public void AddFolder(RepItem parent, string nameTemplate)
		{
			if (locked) return;

			if (folderEdit == null) folderEdit	=	new FolderEdit();

			string	newName		=	nameTemplate;
			// Counts up from 0 with a pre-increment. For example, with "Folder" and "Folder1"
			// already present, the template "Folder" gives "Folder2".
			int		i			=	0;

			while (parent.Items[newName] != null) newName	=	string.Format("{0}{1}", nameTemplate, ++i);

			folderEdit.FolderName			=	newName;
			folderEdit.FolderHint			=	"";
			folderEdit.FolderDoc			=	"";
			folderEdit.FolderImage			=	null;
			folderEdit.FolderSort			=	0;
			folderEdit.KeyWords				=	null;
			// The dialog gets the current repository before it is shown.
			folderEdit.Repository			=	repository;
			folderEdit.SnapshotImage		=	null;
			folderEdit.Text					=	"Create Folder";
			folderEdit.ToolboxCategory		=	RepToolboxCategory.None;

			// HidePopup restarts the popup timer. disablePopup keeps it from showing over the
			// modal dialog and is reset in finally, even if the dialog throws.
			HidePopup(null);
			disablePopup	=	true;

			try
			{
				if (folderEdit.ShowDialog() ==  DialogResult.OK)
				{
					try
					{
						// Only the name, hint, docs and image from the dialog go into the new
						// folder.
						repository.AddFolder(parent, folderEdit.FolderName, folderEdit.FolderHint, folderEdit.FolderDoc, folderEdit.FolderImage);
					}
					catch (RepositoryException e)
					{
						VLog.Error("REP", "Repository Error", e, VPopup.Message);
					}
					catch (Exception e)
					{
						VLog.Error("REP", "Repository Error", e, VPopup.Message);
					}
				}
				// Runs whether the dialog was confirmed or cancelled, so the view is rebuilt
				// either way.
				UpdateAll();
			}
			finally
			{
				disablePopup	=	false;
			}

		}

		/// <summary>
		/// Opens the dialog filled from the given item and writes every field back to the
		/// repository on OK. Tabs, folders and data items all use this path.
		/// </summary>
		public void ChangeFolder(RepItem repItem)
		{
			if (locked) return;

			if (repository != null)
			{
				if (folderEdit == null) folderEdit	=	new FolderEdit();

				// Every field is loaded from repItem, so a cancelled dialog leaves no stale values
				// behind for the next caller.
				folderEdit.FolderName				=	repItem.Name;
				folderEdit.FolderHint				=	repItem.Hint;
				folderEdit.FolderDoc				=	repItem.Docu;
				folderEdit.FolderImage				=	repItem.Image;
				folderEdit.FolderSort				=	repItem.Sort;
				folderEdit.KeyWords					=	repItem.KeyWords;
				folderEdit.Repository				=	repository;
				folderEdit.SnapshotImage			=	repItem.Snapshot;
				folderEdit.Text						=	"Edit Item";
				// Scene items never get a toolbox category in the editor.
				if (repItem.TagFormat == "SceneInfo")
				{
					folderEdit.ToolboxCategory		=	RepToolboxCategory.None;
				}
				else
				{
					folderEdit.ToolboxCategory		=	repItem.Category;
				}

				HidePopup(null);
				disablePopup	=	true;

				try
				{
					if (folderEdit.ShowDialog() ==  DialogResult.OK)
					{
						try
						{
							// Sends all dialog fields back, including the snapshot, sort order,
							// toolbox category and keywords.
							repository.ChangeFolder(repItem, folderEdit.FolderName, folderEdit.FolderHint, folderEdit.FolderDoc, folderEdit.FolderImage, folderEdit.SnapshotImage, folderEdit.FolderSort, folderEdit.ToolboxCategory, folderEdit.KeyWords);
						}
						catch (RepositoryException e)
						{
							VLog.Error("REP", "Repository Error", e, VPopup.Message);
						}
						catch (Exception e)
						{
							VLog.Error("REP", "Repository Error", e, VPopup.Message);
						}
					}
					UpdateAll();
				}
				finally
				{
					disablePopup	=	false;
				}
			}
		}

		/// <summary>
		/// Asks for confirmation except for empty folders, then deletes the item and rebuilds the
		/// view.
		/// </summary>
		public void DeleteFolder(RepItem repItem)
		{
			if (locked) return;

			if (repository != null)
			{
				// Picks the wording of the question; for example, a data item named "Box" gives
				// "Do you really want to delete the Item/s 'Box' and all it's content ?".
				string t = repItem.ItemType != RepItemType.Folder ? "Item/s" : "Tab/Folder";

				// An empty folder is deleted without asking. Anything else needs an explicit Yes,
				// and the default button is No.
				if ((repItem.ItemType == RepItemType.Folder && repItem.Items.Count == 0) || System.Windows.Forms.MessageBox.Show(VDesigner.ZalrafenDesigner.MainForm, 
						string.Format("Do you really want to delete the {0} '{1}' and all it's content ?", t, repItem.Name),
							"Delete Tab/Folder", 
							MessageBoxButtons.YesNo, 
							MessageBoxIcon.Question, 
							MessageBoxDefaultButton.Button2) == DialogResult.Yes)
				{
					try
					{
						repository.DeleteFolder(repItem);
					}
					catch (RepositoryException e)
					{
						VLog.Error("REP", "Repository Error", e, VPopup.Message);
					}
					catch (Exception e)
					{
						VLog.Error("REP", "Repository Error", e, VPopup.Message);
					}
					// The rebuild removes the views whose IDs no longer resolve under their
					// parent.
					UpdateAll();
				}
			}
		}

		#endregion

		#region Repository Refresh

		/// <summary>
		/// Holds back tab-image updates until the refresh ends, so they run once. A refreshed
		/// repository replaces the current one only when Refresh returns a new instance.
		/// </summary>
		public void RefreshRepository()
		{
			// The outer try also covers the image update and the menu refresh, so a timer tick
			// cannot raise an error out of this method.
			try
			{
				BeginUpdatePageImages();
				try
				{
					if (repository != null)
					{
						// A null result keeps the current repository; a new instance goes through
						// the Repository setter, which moves the Reloaded subscription and resets
						// the lock.
						Repository NewRepository = repository.Refresh();

						if (NewRepository != null)
						{
							Repository = NewRepository;
						}
					}
				}
				catch(RepositoryException e)
				{
					VLog.Error("REP", "Repository Error", e, VPopup.Message);
				}
				catch(Exception e)
				{
					VLog.Error("REP", "Repository Error", e, VPopup.Message);
				}
				// Reached after either catch, so Begin and End stay paired when Refresh throws,
				// and the tab icons are brought up to date once.
				EndUpdatePageImages();

				UpdateView();
				UpdateEdit();
			}
			catch (Exception ex)
			{
				VLog.Error("REP", "Failed to refresh Repository", ex, VPopup.Message);
			}
		}

		#endregion

		#region TOOLBAR
		private void biRefresh_Click(object sender, EventArgs e)
		{
			RefreshRepository();
		}

		/// <summary>
		/// Runs every 5 s on the UI thread through SynchronizingObject.
		/// </summary>
		private void refreshTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Skips the tick while no repository is assigned.
			if (repository != null) RefreshRepository();
		}
		#endregion

		#region IMAGES

		/// <summary>
		/// Nesting counter: only the outermost EndUpdatePageImages refreshes the tab images. The
		/// counter is clamped at 0, so an unmatched End does not go negative.
		/// </summary>
		int		updatePageImages	=	0;

		private void BeginUpdatePageImages()
		{
			updatePageImages++;
		}

		private void EndUpdatePageImages()
		{
			// For example, Begin, Begin, End leaves the counter at 1 and does nothing; the second
			// End brings it to 0 and refreshes the icons.
			if (--updatePageImages <= 0)
			{
				updatePageImages	=	0;
				UpdatePageImages();
			}
		}

		/// <summary>
		/// Copies each page's RepItem image into its tab icon, or clears the icon when the page has
		/// no RepItem.
		/// </summary>
		private void UpdatePageImages()
		{
			try
			{
				// Each TabPage is cast to Page; an exception anywhere in the loop is ignored and
				// leaves the remaining pages as they are.
				foreach (Page page in tabs.TabPages)
				{
					if (page.RepItem != null)
					{
						page.TabImage	=	page.RepItem.Image;
					}
					else
					{
						page.TabImage	=	null;
					}
				}
			}
			catch
			{
			}
		}

		#endregion

		#region DragAndDrop

		/// <summary>
		/// Which kind of drag payload DDEnter found; None means a drop will be refused.
		/// </summary>
		enum DDType
		{
			None,
			Selection,
			Scene,
			RepItem,
		}

		/// <summary>
		/// The payload fields below are filled by DDEnter and read by DDPerform on the later
		/// DragOver and DragDrop events of the same drag.
		/// </summary>
		DDType					ddType		=	DDType.None;

		VAdvancedSelection		ddSelection;
		SelectionInfo			ddSelectionInfo;
		VScene					ddScene;
		Bitmap					ddSceneSnapshot;
		RepItem					ddRepItem;

		/// <summary>
		/// Records which kind of payload is being dragged. Selection is checked first, then Scene,
		/// then RepItem. Anything else, or a locked or missing repository, resets the state so
		/// DDPerform rejects the drop.
		/// </summary>
		private void DDEnter(Page page, DragEventArgs e)
		{
			if (repository != null && !locked)
			{
				if (e.Data.GetDataPresent(typeof(VAdvancedSelection)))
				{
					ddType					=	DDType.Selection;

					ddSelection				=	(VAdvancedSelection)	e.Data.GetData(typeof(VAdvancedSelection));

					if (e.Data.GetDataPresent(typeof(SelectionInfo)))	
					{
						ddSelectionInfo			=	(SelectionInfo)			e.Data.GetData(typeof(SelectionInfo));
					}
					else											
					{
						// Without SelectionInfo, an empty one is used; CreateItem then names the
						// item "Selection".
						ddSelectionInfo			=	new SelectionInfo();
					}
					return;
				}
				else if (e.Data.GetDataPresent(typeof(VScene)))
				{
					ddType				=	DDType.Scene;
					ddScene				=	(VScene)e.Data.GetData(typeof(VScene));
						
					if (e.Data.GetDataPresent(typeof(Bitmap)))	
						ddSceneSnapshot			=	(Bitmap)e.Data.GetData(typeof(Bitmap));
					else											
						ddSceneSnapshot			=	null;

					return;
				}
				else if (e.Data.GetDataPresent(typeof(RepItem)))
				{
					ddType				=	DDType.RepItem;
					ddRepItem			=	(RepItem)e.Data.GetData(typeof(RepItem));

					return;
				}
			}

			DDLeave(page);
		}

		/// <summary>
		/// Clears the payload. The selection info becomes an empty SelectionInfo rather than null,
		/// so code that reads its Name and Image gets an object to read.
		/// </summary>
		private void DDLeave(Page page)
		{
			ddType	=	DDType.None;

			ddSelection			=	null;
			ddSelectionInfo		=	new SelectionInfo();
			ddScene				=	null;
			ddSceneSnapshot		=	null;
			ddRepItem			=	null;
		}

		/// <summary>
		/// Called with doDrop false on DragOver, where only the drag effect is set, and with doDrop
		/// true on DragDrop, where the item is created or moved. While locked it returns without
		/// touching the effect.
		/// </summary>
		private void DDPerform(Page page, DragEventArgs e, bool doDrop)
		{
			if (locked) return;

			switch (ddType)
			{
				case DDType.Selection:
					DDPerformSelection(page, e, doDrop);
					break;

				case DDType.Scene:
					DDPerformScene(page, e, doDrop);
					break;

				case DDType.RepItem:
					DDPerformRepItem(page, e, doDrop);
					break;

				default:
					e.Effect	=	DragDropEffects.None;
					break;
			}
		}

		#region DragDrop ITEMS
		/// <summary>
		/// Pastes into the folder the selected page is showing.
		/// </summary>
		private void MoveItemPaste(RepItem src, bool copy)
		{
			if (src == null) return;

			Page	page		=	tabs.SelectedPage as Page;

			if (page == null) return;

			MoveItem(src, page.SelectedParent, copy);
		}

		/// <summary>
		/// Drops into the folder under the mouse, or into the shown folder when the mouse is not
		/// over a folder.
		/// </summary>
		private void MoveItemDD(RepItem src, bool copy)
		{
			if (src == null) return;

			Page	page		=	tabs.SelectedPage as Page;

			if (page == null) return;

			MoveItem(src, page.OverParent, copy);
		}

		/// <summary>
		/// Copies or moves src, recursively for folders, into folder. A folder is recreated and its
		/// children are moved one by one. A move then deletes the source from its own repository,
		/// which may differ from this one. Item data is streamed from the source reader into the
		/// new item's writer.
		/// </summary>
		private void MoveItem(RepItem src, RepItem folder, bool copy)
		{
			if (src == null)	return;
			if (folder == null)	return;

			// Refuses to drop an item into itself or into any of its descendants, since that would
			// recurse without end.
			for (RepItem tmp = folder; tmp != null; tmp = tmp.Parent)
			{
				// For example, dragging folder A onto its child A/B walks B, then A, finds A and
				// stops before anything is created.
				if (tmp == src) return;
			}

			string	name;

			name	=	src.Name;
			if (copy)
			{
				// Copying within the same folder gets the "Copy of " prefix. Moving within the
				// same folder is a no-op.
				if (src.Parent == folder)
				{
					name	=	string.Format("Copy of {0}", name);
				}
			}
			else
			{
				// Moving an item into the folder it is already in returns before any change.
				if (src.Parent == folder) return;
			}

			int	nextID	=	1;

			// For example, when "Box" is taken, the loop tries "Box (1)", then "Box (2)". A copy
			// within the same folder starts from "Copy of Box", then tries "Copy of Box (1)".
			string	newName	=	name;
			while (folder.Items[newName] != null) newName	=	string.Format("{0} ({1})", name, nextID++);

			HidePopup(null);
			disablePopup	=	true;

			try
			{
				try
				{
					if (src.ItemType == RepItemType.Folder)
					{
						// The folder is recreated in this control's repository, with the source's
						// hint, docs and image, even when the source came from another repository.
						RepItem	newParent	=	repository.AddFolder(folder, newName, src.Hint, src.Docu, src.Image);
						RepItem[]	items		=	new RepItem[src.Items.Count];
						// Children are snapshotted first, because a move deletes entries from
						// src.Items while iterating.
						src.Items.CopyTo(items, 0);
						for (int i = 0;	i < items.Length; i++) MoveItem(items[i], newParent, copy);

						// The source folder is deleted only when all its children have been moved
						// out; a child whose move failed is logged and stays, so the folder stays
						// too.
						if (!copy && src.Items.Count == 0)	src.Repository.DeleteFolder(src);
					}
					else
					{
						// Creates the new entry with all of the source's metadata and tag; the
						// data itself follows in the next step.
						RepItem	newItem = repository.AddItem(RepItemType.Data, folder, newName, src.Hint, src.Docu, src.Image, src.Snapshot, src.Sort, src.Category, src.KeyWords, src.TagFormat, src.Tag, null);
			
						// The reader comes from the source's repository and the writer from this
						// one; the nested using blocks dispose the writer before the reader.
						using (Stream rd = src.Repository.GetDataReader(src))
							using (Stream wr = repository.GetDataWriter(newItem))
								IOUtils.CopyStream(rd, wr);
			
						// On a move, the source is deleted only after its data has been copied; if
						// the copy throws, the catch below logs the error and the source stays.
						if (!copy)	src.Repository.DeleteItem(src);
					}
				}
				catch (Exception ex)
				{
					VLog.Error("REP", "Create Item Error", ex, VPopup.Message);
				}
				// Runs after every call, including each recursive call for a folder's children.
				UpdateAll();
			}
			finally
			{
				disablePopup	=	false;
			}
		}
		#endregion

		#region DragDrop SELECTION
		private void CreateItem(
			byte[]				selectionData, 
			SelectionInfo		selectionInfo
			)
		{
			CreateItem(null, selectionData, selectionInfo, null);
		}

		private void CreateItem(
			VAdvancedSelection	selection, 
			SelectionInfo		selectionInfo
			)
		{
			CreateItem(selection, null, selectionInfo, null);
		}

		/// <summary>
		/// Selection drops pass the page under the drag; the other overloads pass null and fall
		/// back to the selected page.
		/// </summary>
		private void CreateItem(
			VAdvancedSelection	selection, 
			byte[]				selectionData, 
			SelectionInfo		selectionInfo,
			Page				page
			)
		{
			// Only the selection is exported. When just selectionData is given, success stays
			// false and the new item is deleted again.
			if (selection == null && selectionData == null) return;
			if (page == null) page	=	tabs.SelectedPage as Page;
			if (page == null) return;

			string	name;

			// Uses the trimmed name from the selection info. For example, "  Lamp " gives "Lamp",
			// and a null or blank name gives "Selection"; clashes then go "Lamp", "Lamp1",
			// "Lamp2".
			name	=	(selectionInfo.Name == null ? "" : selectionInfo.Name.Trim());
			if (name == "") name	=	"Selection";
			string	newName		=	name;

			int		i			=	1;

			while (page.RepItem.Items[newName] != null) newName	=	string.Format("{0}{1}", name, i++);

			if(folderEdit == null) folderEdit	=	new FolderEdit();
			folderEdit.FolderName			=	newName;
			// The selection's description becomes the hint shown in the dialog.
			folderEdit.FolderHint			=	selectionInfo.Description;
			folderEdit.FolderDoc			=	null;
			// Cloned because the dialog takes over the image; selectionInfo keeps its own copy.
			folderEdit.FolderImage			=	(selectionInfo.Image == null ? null : (Image)selectionInfo.Image.Clone());
			folderEdit.FolderSort			=	0;
			folderEdit.KeyWords				=	null;
			folderEdit.Repository			=	repository;
			folderEdit.SnapshotImage		=	null;
			folderEdit.Text					=	"Create Item";
			folderEdit.ToolboxCategory		=	RepToolboxCategory.None;

			HidePopup(null);
			disablePopup	=	true;

			try
			{
				if (folderEdit.ShowDialog() == DialogResult.OK)
				{
					try
					{
						string[]	kw		=	folderEdit.KeyWords;
						// An empty keyword array is stored as null.
						if (kw != null && kw.Length == 0) kw = null;
						// The item is stored with the tag format "SelectionInfo" and the selection
						// info as its tag, so the dialog's snapshot is not passed here.
						RepItem newItem = repository.AddItem(
							RepItemType.Data, 
							page.SelectedParent, 
							folderEdit.FolderName, 
							folderEdit.FolderHint,
							folderEdit.FolderDoc, 
							folderEdit.FolderImage, 
							null, 
							folderEdit.FolderSort, 
							folderEdit.ToolboxCategory, 
							kw, 
							"SelectionInfo", 
							selectionInfo, 
							null);

						// If the export fails or throws, the half-created repository item is
						// deleted, so no empty entry remains. Errors during that cleanup are
						// swallowed. The original exception is rethrown to the outer handler,
						// which logs it.
						try
						{
							bool success = false;
			
							using (Stream wr = repository.GetDataWriter(newItem))
							{
								if (selection != null)
								{
									// Writes the exported selection into the item's data stream.
									// Export_Uris lets the user choose which resources go along,
									// and the returned flag decides whether the item is kept.
									success	= Persistence.ExportSelection(wr, VDesigner.ZalrafenDesigner.UriManager, selection, true, new UriCollectionEventHandler(Export_Uris), null, null);
								}
							}
							if (!success) 
							{
								try
								{
									repository.DeleteItem(newItem);
								}
								catch
								{
								}
							}
						}
						catch
						{
							try
							{
								repository.DeleteItem(newItem);
							}
							catch
							{
							}
							throw;
						}
					}
					catch (Exception e)
					{
						VLog.Error("REP", "Create Item Error", e, VPopup.Message);
					}
					UpdateAll();
				}
			}
			finally
			{
				disablePopup	=	false;
			}
		}

		/// <summary>
		/// Creates a repository item from a dropped scene. The name comes from the scene handle's
		/// identity, or "Scene" when there is no handle, with the same numbered suffix on clashes.
		/// </summary>
		private void CreateItem(
			VScene		scene, 
			Bitmap		snapshot,
			Page		page
			)
		{
			if (scene == null) return;
			if (page == null) page	=	tabs.SelectedPage as Page;
			if (page == null) return;

			string	name;

			name	=	(scene.SceneHandle == null ? "Scene" : scene.SceneHandle.Identity);
			string	newName		=	name;

			int		i			=	1;

			while (page.RepItem.Items[newName] != null) newName	=	string.Format("{0}{1}", name, i++);

			if(folderEdit == null) folderEdit	=	new FolderEdit();
			folderEdit.FolderName			=	newName;
			folderEdit.FolderHint			=	null;
			folderEdit.FolderDoc			=	null;
			// A dropped snapshot yields a 32 px icon here and a 128 px snapshot below, which the
			// hover popup later shows.
			folderEdit.FolderImage			=	(snapshot == null ? null : FolderEdit.MakeIcon(snapshot, 32));
			folderEdit.FolderSort			=	0;
			folderEdit.KeyWords				=	null;
			folderEdit.Repository			=	repository;
			folderEdit.SnapshotImage		=	(snapshot == null ? null : FolderEdit.MakeIcon(snapshot, 128));
			folderEdit.Text					=	"Create Scene Item";
			folderEdit.ToolboxCategory		=	RepToolboxCategory.None;
		

			HidePopup(null);
			disablePopup	=	true;

			try
			{
				if (folderEdit.ShowDialog() == DialogResult.OK)
				{
					try
					{
						string[]	kw		=	folderEdit.KeyWords;
						if (kw != null && kw.Length == 0) kw = null;
						// The tag format "SceneInfo" is what ChangeFolder checks to keep scene
						// items out of toolbox categories.
						RepItem newItem = repository.AddItem(
							RepItemType.Data, 
							page.SelectedParent, 
							folderEdit.FolderName, 
							folderEdit.FolderHint,
							folderEdit.FolderDoc, 
							folderEdit.FolderImage, 
							folderEdit.SnapshotImage, 
							folderEdit.FolderSort, 
							folderEdit.ToolboxCategory, 
							kw, 
							"SceneInfo", 
							new SceneInfo(scene), 
							null);

						// Same cleanup as for selections: a failed or throwing export deletes the
						// new item, and the exception goes on to the outer catch.
						try
						{
							bool success = false;
			
							using (Stream wr = repository.GetDataWriter(newItem))
							{
								if (scene != null)
								{
									// Writes the scene archive for the scene handle into the
									// item's data stream.
									success	=	Persistence.ExportArchive(wr, VDesigner.ZalrafenDesigner.UriManager, scene.SceneHandle, new UriCollectionEventHandler(Export_Uris), null, null, true, null);
								}
							}
							if (!success) 
							{
								try
								{
									repository.DeleteItem(newItem);
								}
								catch
								{
								}
							}
						}
						catch
						{
							try
							{
								repository.DeleteItem(newItem);
							}
							catch
							{
							}
							throw;
						}
					}
					catch (Exception e)
					{
						VLog.Error("REP", "Create Item Error", e, VPopup.Message);
					}
					UpdateAll();
				}
			}
			finally
			{
				disablePopup	=	false;
			}
		}

		/// <summary>
		/// Shows the resource chooser during an export; its return value is stored in e.Cancel, and
		/// the main form becomes the owner.
		/// </summary>
		private void Export_Uris(object sender, UriCollectionEventArgs e)
		{
			e.Cancel	=	VDesigner.ZalrafenDesigner.ShowUriCollectionForm("Select Resources to be written to Repository", e.UriCollection, UriCollectionFormSizes.Sizes, true, true);
			e.UseOwner	=	VDesigner.ZalrafenDesigner.MainForm;
		}

		#endregion

		/// <summary>
		/// During a hover it only allows a copy; the drop then creates a new item on the page under
		/// the mouse.
		/// </summary>
		private void DDPerformSelection(Page page, DragEventArgs e, bool doDrop)
		{
			if(! doDrop)
			{
				e.Effect = DragDropEffects.Copy;
				return;
			}

			CreateItem(ddSelection, null, ddSelectionInfo, page);
		}

		/// <summary>
		/// During a hover it only allows a copy; the drop creates a scene item from the payload
		/// captured in DDEnter.
		/// </summary>
		private void DDPerformScene(Page page, DragEventArgs e, bool doDrop)
		{
			if(! doDrop)
			{
				e.Effect = DragDropEffects.Copy;
				return;
			}

			CreateItem(ddScene, ddSceneSnapshot, page);
		}

		private void DDPerformRepItem(Page page, DragEventArgs e, bool doDrop)
		{
			// Holding Ctrl copies the item; without Ctrl it is moved.
			bool	controlPressed	=	((Control.ModifierKeys & Keys.Control) != 0);

			if(! doDrop)
			{
				// The effect is worked out again on each DragOver, so pressing or releasing Ctrl
				// mid-drag switches between copy and move.
				e.Effect = ((controlPressed) ? DragDropEffects.Copy : DragDropEffects.Move);
				return;
			}

			MoveItemDD(ddRepItem, controlPressed);
		}

		#endregion

		#region IEditMenuWindow Members

		/// <summary>
		/// This control has no undo, redo or cut; the matching methods do nothing.
		/// </summary>
		public bool CanUndo	{ get { return false; } }
		public void Undo()	{ }


		public bool CanRedo	{ get { return false; } }
		public void Redo()	{ }


		public bool CanCut	{ get { return false; } }
		/// <summary>
		/// Copy is possible when the selected page has at least one Item selected; ".." alone does
		/// not count.
		/// </summary>
		public bool CanCopy	{ get { Page	page = tabs.SelectedPage as Page; return (page != null && page.SelectedItems.Length > 0); } }
		/// <summary>
		/// Paste is offered for any of three clipboard formats: a selection object, selection
		/// binary data, or repository item IDs.
		/// </summary>
		public bool CanPaste
		{
			get 
			{
				Page	page	=	tabs.SelectedPage as Page;

				if (page != null && Clipboard.GetDataObject().GetDataPresent(typeof(VAdvancedSelection)))		return true;
				if (page != null && Clipboard.GetDataObject().GetDataPresent(VAdvancedSelection.ZALRAFENCOMPONENTSBIN)) return true;
				if (page != null && Clipboard.GetDataObject().GetDataPresent(REPOSITORYITEMIDS))		return true;

				return false;
			}
		}
		/// <summary>
		/// Uses HasSelectedItems, so a selection made of only the ".." entry cannot be deleted.
		/// </summary>
		public bool CanDelete	{ get { Page	page = tabs.SelectedPage as Page; return (page != null && page.HasSelectedItems); } }

		public void Cut() {}

		/// <summary>
		/// Clipboard format name under which Copy stores the Guid array of the selected items.
		/// </summary>
		public static string REPOSITORYITEMIDS	=	"SolbeDorepositoryItemIDS";
		/// <summary>
		/// Only IDs go on the clipboard, not item data, so Paste works only while
		/// RepItem.GetRepItems can still resolve those IDs.
		/// </summary>
		public void Copy()
		{
			if (CanCopy)
			{
				Page	page	=	tabs.SelectedPage as Page;

				Item[]		items	=	page.SelectedItems;
				DataObject	data	=	new DataObject();

				RepItem[]	ri		=	new RepItem[items.Length];
				for (int i = 0; i < items.Length; i++) ri[i]	=	items[i].RepItem;

				data.SetData(REPOSITORYITEMIDS, RepItem.GetIDS(ri));
				Clipboard.SetDataObject(data);
			}
		}

		public void Paste()
		{
			// Re-checks both the clipboard contents and the lock, because Paste can be called from
			// the Edit menu without a prior CanPaste check.
			if (CanPaste && !locked)
			{
				try
				{
					IDataObject data	=	Clipboard.GetDataObject();

					// Repository IDs take priority over selection formats present in the same
					// clipboard data.
					if (data.GetDataPresent(REPOSITORYITEMIDS))
					{
						// IDs are resolved back to live RepItems, and every paste copies, never
						// moves, into the shown folder.
						Guid[]		ids	 =	(Guid[])data.GetData(REPOSITORYITEMIDS);
						RepItem[]	items	=	RepItem.GetRepItems(ids);

						if (items != null)
						{
							for (int i = 0; i < items.Length; i++) 
							{
								MoveItemPaste(items[i], true);
							}
						}
					}
					else
					{
						VAdvancedSelection	selection;

						selection				=	(VAdvancedSelection)	data.GetData(typeof(VAdvancedSelection));
						byte[]				bin				=	(byte[])				data.GetData(VAdvancedSelection.ZALRAFENCOMPONENTSBIN);

						// The selection info is read from the same clipboard data and supplies the
						// default name, hint and icon.
						SelectionInfo		selectionInfo	=	SelectionInfo.FromDataObject(data);

						if (bin != null)
						{
							IVComponent[]	comps	=	VAdvancedSelection.Deserialize(bin);
							// Clipboard binary data is rebuilt into a fresh selection. The bytes
							// take priority over a selection object present in the same data.
							selection	=	new VAdvancedSelection(SelectionType.All, 0xffffffff);
							selection.BeginUpdate();
							for (int i = 0; i < comps.Length; i++) selection.Add(comps[i]);
							selection.EndUpdate();

							// Goes through the two-argument overload, so the item is created on
							// the selected page.
							CreateItem(selection, selectionInfo);
						}
						else if(selection != null)
						{
							CreateItem(selection, selectionInfo);
						}
					}
				}
				catch(Exception ex)
				{
					VLog.Error("REP", "Save to Repository failed", ex, VPopup.Message);
				}
			}
		}

		/// <summary>
		/// Each selected item goes through DeleteFolder, so each non-empty one gets its own
		/// confirmation and triggers its own rebuild. The items array is taken before the loop, so
		/// those rebuilds do not change it.
		/// </summary>
		public void Delete()
		{
			try
			{
				Page	page	=	tabs.SelectedPage as Page;

				if (page != null && page.HasSelectedItems)
				{
					Item[]	items = page.SelectedItems;
					for (int i = 0; i < items.Length; i++) DeleteFolder(items[i].RepItem);
				}
			}
			catch(Exception ex)
			{
				VLog.Error("REP", "Couldn't delete Repository Items", ex, VPopup.Message);
			}
		}
		#endregion

		#region TOOLBAR
		/// <summary>
		/// The button's checked state mirrors the lock. Unlocking asks for the password, and a
		/// cancelled dialog returns null and leaves the lock as is. Locking only takes effect when
		/// the repository has a password.
		/// </summary>
		private void biRepLocked_Click(object sender, EventArgs e)
		{
			if (repository != null)
			{
				if (tiLocked.Checked)
				{
					// A cancelled dialog gives null, which leaves the lock unchanged.
					string pw = RepositoryPW.ShowPWDialog(VDesigner.ZalrafenDesigner.MainForm);
					if (pw != null)
					{
						if(repository.Password == null || repository.Password == pw)
						{
							locked	=	false;
						}
						else
						{
							VLog.Error("REP", "Wrong Password - Write Access not granted", VPopup.Message);
						}
					}
				}
				else
				{
					// Locking takes effect only when the repository has a password; otherwise the
					// lock stays off.
					if (repository.Password != null) locked	=	true;
				}
				// Rebuilds so the menus and the Locked button show the new state.
				UpdateAll();
			}
		}

		/// <summary>
		/// Edits name, docs and password through ref parameters and applies them with UpdateInfo
		/// only when the dialog returns OK. Errors are logged and shown.
		/// </summary>
		private void biRepEdit_Click(object sender, EventArgs e)
		{
			try
			{
				if (repository != null && !locked)
				{
					string name=repository.Name;
					string docu=repository.Docu;
					string pw=repository.Password;
					if (RepositoryEdit.Edit(VDesigner.ZalrafenDesigner.MainForm, ref name, ref docu, ref pw) == DialogResult.OK)
					{
						repository.UpdateInfo(name, docu, pw);
					}
				}
			}
			catch(Exception ex)
			{
				VLog.Error("REP", "Error changing Repository Data", ex, VPopup.Message);
			}
		}

		/// <summary>
		/// The Recover entry is visible only when the menu opens with Ctrl held; UpdateEdit sets
		/// its Enabled state from CanRecover.
		/// </summary>
		private void biRecover_Click(object sender, EventArgs e)
		{
			repository.RecoverLostItems();
		}
		#endregion

		#region VIEWS

		/// <summary>
		/// A double-click on the tab control edits the selected tab's own folder, unless the
		/// control is locked.
		/// </summary>
		private void tabs_DoubleClick(object sender, EventArgs e)
		{
			if (locked) return;

			Page	page	=	tabs.SelectedPage as Page;

			if (page != null)
			{
				ChangeFolder(page.RepItem);
			}
		}

		private void tabs_SelectedPageChanged(object sender, EventArgs e)
		{
			// UpdateAll's guard absorbs the SelectedPageChanged events that fire while UpdateAll
			// itself rebuilds the tabs.
			UpdateAll();
		}

		/// <summary>
		/// Ctrl held while opening the menu reveals Recover. The other entries depend on what is
		/// under the mouse: no tabs, the tab strip, the list area, or a tab header.
		/// </summary>
		void ctxMenu_Opening(object sender, CancelEventArgs e)
		{
			// An exact comparison, so Ctrl together with Shift or Alt does not reveal Recover.
			ctxRecover.Visible	=	(ModifierKeys == Keys.Control);

			if (tabs.TabPages.Count == 0)
			{
				ctxEditItem.Visible		=	false;
				ctxCreateFolder.Visible	=	false;

				ctxCreateTab.Visible	=	true;
				ctxDeleteTab.Visible	=	false;
				ctxEditTab.Visible		=	false;
			}
			else
			{
				Point		p		=	tabs.PointToClient(Control.MousePosition);
				// GetTabPageAt finds a tab only over its header; a point in the list area gives
				// null and falls into the branch below.
				TD.SandDock.TabPage		page	=	tabs.GetTabPageAt(p);

				if (page == null || !(page is Page))
				{
					if (tabs.TabStripBounds.Contains(p))
					{
						ctxEditItem.Visible		=	false;
						ctxCreateFolder.Visible	=	false;
	
						ctxCreateTab.Visible	=	true;
						ctxDeleteTab.Visible	=	false;
						ctxEditTab.Visible		=	false;
					}
					else
					{
						ctxEditItem.Visible		=	true;
						ctxCreateFolder.Visible	=	true;

						ctxCreateTab.Visible	=	true;
						ctxDeleteTab.Visible	=	false;
						ctxEditTab.Visible		=	false;
					}
				}
				else
				{
					ctxEditItem.Visible		=	false;
					ctxCreateFolder.Visible	=	false;

					ctxCreateTab.Visible	=	true;
					ctxDeleteTab.Visible	=	true;
					ctxEditTab.Visible		=	true;
				}
			}
		}
		#endregion

		#region Enums and Helper Classes

		/// <summary>
		/// Common shape of the Tabs, Page and Item views: each holds a RepItem and its child views,
		/// and can create, remove and sort them. RepUpdateHelper reconciles a tree through this
		/// interface only.
		/// </summary>
		interface IRepUpdate
		{
			RepItem					RepItem		{ get; set; }
			IRepUpdate[]			Children	{ get; }
			IRepUpdate				CreateChild(RepositoryControl repControl);
			void					RemoveChild(IRepUpdate child);
			void					Sort();
		}

		/// <summary>
		/// Each view node owns one helper, built with the node as owner, and calls it from its
		/// RepItem setter.
		/// </summary>
		class RepUpdateHelper
		{
			IRepUpdate owner;

			public RepUpdateHelper(IRepUpdate owner)
			{
				this.owner			=	owner;
			}

			/// <summary>
			/// Reconciles the child views of an IRepUpdate owner with the children of repItem,
			/// matched by ID. A child whose ID still resolves to an item under the same parent
			/// keeps its view and only gets the fresh RepItem. Items with no view get a new child,
			/// and views with no matching item are removed. Always returns true, so the callers'
			/// setters always apply the new value.
			/// </summary>
			public bool SetRepItem(RepItem repItem, RepositoryControl repControl)
			{
				IRepUpdate[]	children	=	owner.Children;

				if (repItem != null)
				{
					// Snapshots the child IDs of the new item; IDs still set after the matching
					// pass are the ones that need new views.
					RepItem[]		items		=	new RepItem[repItem.Items.Count];
					repItem.Items.CopyTo(items, 0);
					Guid[]			ids			=	new Guid[items.Length];
					for (int i = 0; i < items.Length; i++) ids[i]	=	items[i].ID;

					for (int i = 0; i < children.Length; i++)
					{
						if (children[i] != null && children[i].RepItem != null)
						{
							Guid	id			=	children[i].RepItem.ID;
							// Looks the ID up across the whole repository, so an item that moved
							// to another parent is not treated as a match.
							RepItem	newRepItem	=	repItem.Repository[id];
				
							if (newRepItem != null && newRepItem.Parent == repItem)
							{
								children[i].RepItem	= newRepItem;
								// Nulling the slot marks this child as kept, so the removal pass
								// below skips it. The array is a copy from Children, so the
								// owner's collection itself is untouched.
								children[i]		=	null;

								int	foundChildID	=	Array.IndexOf(ids, id);
								// Guid.Empty marks the ID as handled, so the creation pass makes
								// no second view for it.
								if (foundChildID >= 0) ids[foundChildID] = Guid.Empty;
							}
						}
					}

					for (int i = 0; i < ids.Length; i++)
					{
						Guid	id	=	ids[i];

						if (id != Guid.Empty)
						{
							IRepUpdate	newChild	=	owner.CreateChild(repControl);
							// Setting RepItem on the new child recurses into its own SetRepItem,
							// so a whole subtree is built in one call.
							if (newChild != null) newChild.RepItem = repItem.Repository[id];
						}
					}
				}

				// Runs even when repItem is null, so a null item removes every child view.
				for (int i = 0; i < children.Length; i++)
				{
					if (children[i] != null) 
					{
						owner.RemoveChild(children[i]);
						children[i]		=	null;
					}
				}

				// Page sorts its list here; for Tabs and Item, Sort does nothing.
				owner.Sort();
				return true;
			}
		}

		/// <summary>
		/// View of one RepItem under a tab. local holds the child Items, and page and parent link
		/// the item back for navigation and for the path label.
		/// </summary>
		private class Item : VListViewItem, IRepUpdate, IDynamicHintProvider
		{
			RepItem	repItem;
			RepUpdateHelper	helper;
			internal Page page;
			internal Item parent;
			RepositoryControl repControl;
				
			public RepositoryControl RepositoryControl
			{
				set{repControl = value;}
				get{return repControl;}
			}

			/// <summary>
			/// Child Items of this folder, shown when the page navigates into it.
			/// </summary>
			internal VListViewItemCollection local	=	new VListViewItemCollection();

			public Item(RepositoryControl repControl, Page page, Item parent)
			{
				this.page							=	page;
				this.parent							=	parent;
				this.repControl						=	repControl;

				// Selects the highlighting style the list uses for this entry's image.
				this.ImageHighlighting				=	VListViewImageHighlighting.BlurPopup;

				helper = new RepUpdateHelper(this);
			}

			public void Sort() {}

			public RepItem RepItem
			{
				get { return repItem; }
				set
				{
					// Reconciles this item's children first, so the subtree matches value before
					// the item's own text and image are set.
					if (helper.SetRepItem(value, repControl))
					{
						repItem	=	value;
						Text	=	repItem == null ? "" : repItem.Name;

						if (repItem != null)
						{
							if (repItem.Image != null)
							{
								Image	=	repItem.Image;
							}
							else
							{
								switch(repItem.ItemType)
								{
									case RepItemType.Folder:
										Image	=	RepositoryControl.IMG_Folder;
										break;

									case RepItemType.Data:
									default:
										Image	=	RepositoryControl.IMG_Unknown;
										break;
								}
							}
						}
						else
						{
							Image	=	null;
						}

						// Folders and items without a RepItem get no border. Data items whose tag
						// implements IRepositoryStyle get a border that marks their style, and
						// other data items get none.
						switch (repItem == null ? RepItemType.None : repItem.ItemType)
						{
							case RepItemType.None:
							case RepItemType.Folder:
								Border	=	VListViewBorder.None;
								BorderDepth	=	1;
								break;

							case RepItemType.Data:
								if (repItem.Tag is IRepositoryStyle)
								{
									switch(((IRepositoryStyle)repItem.Tag).Style)
									{
										case RepositoryStyle.Group:	Border	= VListViewBorder.HBraces;		break;
										case RepositoryStyle.Proxy:	Border	= VListViewBorder.VBraces;		break;
										case RepositoryStyle.Card:	Border	= VListViewBorder.Solid;		break;
										case RepositoryStyle.Scene:	Border	= VListViewBorder.Corners;		break;
										default:					Border	= VListViewBorder.None;			break;
									}
								}
								else
								{
									Border	= VListViewBorder.None;
								}
								BorderDepth	=	1;
								break;
						}
					}
				}
			}

			/// <summary>
			/// Returns the item's hint, or null when no RepItem is set.
			/// </summary>
			public override string GetItemToolTip(VListViewMode viewMode)
			{
				if (repItem == null) return null;
				return repItem.Hint;
			}

			public IRepUpdate[] Children
			{
				get
				{
					IRepUpdate[]	tmp	=	new IRepUpdate[local.Count];
					local.CopyTo(tmp, 0);
					return tmp;
				}
			}
			/// <summary>
			/// A new child Item keeps this item as its parent; the page is told, so the list
			/// refreshes if it is showing this folder.
			/// </summary>
			public IRepUpdate CreateChild(RepositoryControl repControl)
			{
				Item	tmp			=	new Item(repControl, page, this);
				local.Add(tmp);
				page.ItemAdded(tmp);
				return tmp;
			}

			/// <summary>
			/// Removes the child from this folder and lets the page refresh, or jump to the root if
			/// the child was the folder on screen.
			/// </summary>
			public void RemoveChild(IRepUpdate child)
			{
				Item	tmp	=	child as Item;

				if (tmp != null)
				{
					local.Remove(tmp);
					page.ItemRemoved(tmp);
				}
			}

#region IDynamicHintProvider Members

			/// <summary>
			/// The hint provider entries read the RepItem directly; Text gives an empty string when
			/// there are no docs.
			/// </summary>
			string IDynamicHintProvider.Title
			{
				get { return repItem.Name; }
			}

			string IDynamicHintProvider.UseTag
			{
				get { return null; }
			}

			string IDynamicHintProvider.Description
			{
				get { return repItem.Hint; }
			}

			string IDynamicHintProvider.Text
			{
				get { return repItem.Docu == null ? "" : repItem.Docu; }
			}
#endregion

			/// <summary>
			/// The page is told first, so the path label is rebuilt when a folder on the current
			/// path is renamed.
			/// </summary>
			protected override void OnTextChanged()
			{
				page.ItemRenamed(this);
				base.OnTextChanged();
			}

			#region IComparable Members

			/// <summary>
			/// Orders by Sort, then by name. Items without a RepItem come first.
			/// </summary>
			public override int CompareTo(object obj)
			{
				// Only Items can be compared; any other entry throws ArgumentException.
				if (!(obj is Item)) throw new ArgumentException();

				Item	other	=	(Item)obj;

				if (repItem == null && other.repItem == null) return 0;
				if (repItem == null) return -1;
				if (other.repItem == null) return 1;

				int	cmp;

				// For example, Sort 0 "Box" and Sort 0 "Apple" order Apple first by name, while an
				// item with Sort -1 comes before both.
				cmp	=	repItem.Sort.CompareTo(other.repItem.Sort);
				if (cmp == 0)
				{
					return repItem.Name.CompareTo(other.repItem.Name);
				}
				else
				{
					return cmp;
				}
			}
			#endregion
		}

		/// <summary>
		/// The ".." entry at the top of a subfolder list. It is not an Item, so selections, popups
		/// and item commands ignore it.
		/// </summary>
		private class UpItem : VListViewItem, IDynamicHintProvider
		{
			/// <summary>
			/// Loaded once from an embedded resource and shared by every UpItem.
			/// </summary>
			static Image UPICON		=	Image.FromStream(typeof(RepositoryControl.UpItem).Assembly.GetManifestResourceStream("Images.FolderUp.png"));

			public	UpItem()
			{
				Text	=	"..";
				Image	=	UPICON;
			}

			#region IDynamicHintProvider Members

			string IDynamicHintProvider.Title
			{
				get { return ""; }
			}

			string IDynamicHintProvider.UseTag
			{
				// A fixed tag the hint system uses for this entry in place of a title and text.
				get { return "Repository.FolderUpItem"; }
			}

			string IDynamicHintProvider.Description
			{
				get { return null; }
			}

			string IDynamicHintProvider.Text
			{
				get { return ""; }
			}

			#endregion
		}

		/// <summary>
		/// One tab, tied to a child of the repository root. The list shows either the tab's own
		/// top-level Items or the children of currentItem, and currentItem is null at the tab root.
		/// </summary>
		private class Page : TD.SandDock.TabPage, IRepUpdate, IDynamicHintProvider
		{
			RepItem					repItem;
			Label					label;
			VListView				listView;
			RepUpdateHelper			helper;
			Label					hintLabel;

			/// <summary>
			/// The folder currently shown; ItemRemoved resets it to null when that folder's view is
			/// removed.
			/// </summary>
			Item					currentItem;

			/// <summary>
			/// Top-level Items of this tab, shown when currentItem is null.
			/// </summary>
			VListViewItemCollection	local		=	new VListViewItemCollection();

			/// <summary>
			/// The source bitmap behind the 16 px tab icon; the TabImage getter returns it rather
			/// than the icon, and the setter compares against it.
			/// </summary>
			Bitmap					originalTabImage;

			public	Image				TabImage
			{
				get { return originalTabImage; }
				set
				{
					// Non-Bitmap images and null both clear the tab icon. A Bitmap that is the
					// same instance as before is skipped, so no new 16px icon is built on every
					// refresh.
					if (value is Bitmap)
					{
						Bitmap	bmp	=	(Bitmap)value;

						if (bmp == originalTabImage) return;

						base.TabImage	=	FolderEdit.MakeIcon(bmp, 16);
						originalTabImage =	bmp;
					}
					else
					{
						base.TabImage	=	null;
						originalTabImage	=	null;
					}
				}
			}

			public bool OnRoot
			{
				// True while the page shows the tab's own folder rather than a subfolder.
				get { return currentItem == null; }
			}

			/// <summary>
			/// The folder being shown: the current subfolder's RepItem, or the tab's RepItem at the
			/// root.
			/// </summary>
			public RepItem SelectedParent
			{
				get
				{
					if (currentItem != null)	return currentItem.RepItem;
					else						return RepItem;
				}
			}

			public RepItem OverParent
			{
				get
				{
					// Dropping onto a folder item targets that folder. Anywhere else, the drop
					// goes to the folder currently shown.
					if (OverItem is Item && ((Item)OverItem).RepItem.ItemType == RepItemType.Folder)	return ((Item)OverItem).RepItem;
					else																				return SelectedParent;
				}
			}

			/// <summary>
			/// Rebuilds the whole list from the current folder and shows or hides the path label
			/// and the usage hint to match.
			/// </summary>
			internal void RefreshItemsFromCurrent()
			{
				if (currentItem == null)
				{
					listView.Items.BeginUpdate();
					listView.Items.Clear();
					// Between BeginUpdate and EndUpdate, the list is cleared and refilled in one
					// batch.
					listView.Items.AddRange(local);
					listView.Items.EndUpdate();

					label.Visible			= false;
					// The usage hint covers the list only when a tab root is empty; inside a
					// subfolder it stays hidden.
					hintLabel.Visible		= (local.Count == 0);
				}
				else
				{
					listView.Items.BeginUpdate();
					listView.Items.Clear();
					// The ".." entry is an UpItem rather than an Item. SelectedItems and
					// HasSelectedItems filter it out, and a double-click on it means FolderUp.
					listView.Items.Add(new UpItem());
					listView.Items.AddRange(currentItem.local);
					listView.Items.EndUpdate();

					hintLabel.Visible	=	false;

					System.Text.StringBuilder sb = new System.Text.StringBuilder();
					// Builds the path by walking from the current folder up to the root,
					// prepending each name. For example, A > B > C gives "/A/B/C".
					for(Item item=currentItem; item != null; item = item.parent)
					{
						sb.Insert(0, string.Format("/{0}", item.Text));
					}
					label.Text	=	sb.ToString();

					label.Visible	=	true;
				}
			}

			internal void ItemAdded(Item item)
			{
				// Only the list currently on screen needs rebuilding; items added under other
				// folders show up when the user navigates there.
				if (item.parent == currentItem) RefreshItemsFromCurrent();
			}

			internal void ItemRemoved(Item item)
			{
				if (item.parent == currentItem)
				{
					RefreshItemsFromCurrent();
				}
				else if (item == currentItem)
				{
					// The folder on screen has itself been removed, so the page falls back to its
					// root.
					currentItem	=	null;
					RefreshItemsFromCurrent();
				}
			}

			/// <summary>
			/// Only folders show up in the path label, so renaming a plain item never needs a
			/// refresh. A refresh happens only when the renamed folder is the current folder or one
			/// of its ancestors.
			/// </summary>
			internal void ItemRenamed(Item item)
			{
				if (item.RepItem.ItemType != RepItemType.Folder) return;

				for(Item tmp = currentItem; tmp != null; tmp = tmp.parent)
				{
					if (tmp == item)
					{
						RefreshItemsFromCurrent();
						return;
					}
				}
			}

			/// <summary>
			/// The entry under the mouse in the list, which may be an Item or the ".." entry.
			/// </summary>
			public VListViewItem	OverItem	{ get { return listView.OverItem; } }

			public void MoveUp()
			{
				if (currentItem != null)
				{
					// A top-level Item has a null parent, so moving up from it returns the page to
					// its root.
					currentItem	=	currentItem.parent;
					RefreshItemsFromCurrent();
				}
			}

			public void MoveTo(Item item)
			{
				// Shows the children of the given item; ItemDoubleClick calls this only for
				// folders.
				currentItem	=	item;
				RefreshItemsFromCurrent();
			}

			/// <summary>
			/// Filters out everything that is not an Item. For example, ".." plus two items
			/// selected gives an array of two.
			/// </summary>
			public Item[]	SelectedItems
			{
				get
				{
					VListViewItem[]	items	=	listView.SelectedItems;
					ArrayList		list	=	new ArrayList();

					for (int i = 0; i < items.Length; i++)
					{
						if (items[i] is Item) list.Add(items[i]);
					}

					return (Item[])list.ToArray(typeof(Item));
				}
			}

			public bool HasSelectedItems
			{
				get
				{
					if (listView.HasSelectedItems)
					{
						VListViewItem[]	items	=	listView.SelectedItems;

						for (int i = 0; i < items.Length; i++)
						{
							if (items[i] is Item) return true;
						}
					}
					return false;
				}
			}

			RepositoryControl repControl;
			public RepositoryControl RepositoryControl
			{
				set{repControl = value;}
				get{return repControl;}
			}
			/// <summary>
			/// Builds the list view, the path label and the usage hint. The helper is created last,
			/// and the tab's RepItem is assigned later by the Tabs reconcile.
			/// </summary>
			public Page(RepositoryControl repControl)
			{
				this.BackColor		=	ZalrafenStyle.TabPageBackground;
				this.repControl		=	repControl;

				// List
				listView							=	new VListView();
				listView.BeginInit();
				listView.EnableTooltip				=	false;
				listView.ItemBgdAlphaHL				=	48;
				listView.LargeImageSize				=	new Size(32, 32);
				listView.SmallImageSize				=	new Size(16, 16);
				listView.Dock						=	DockStyle.Fill;
				listView.ForeColor					=	ZalrafenStyle.DefaultForeColor;
				listView.BackColor					=	ZalrafenStyle.TabPageBackground;
				listView.ViewMode					=	VListViewMode.LargeIconList;
				listView.Center						=	false;
				listView.HighlightColor				=	ZalrafenStyle.DefaultSelectedForeColor;
				listView.SelectionColor				=	Color.FromArgb(255, 128, 0);
				listView.Selectable					=	true;
				listView.MultiSelection				=	true;

				listView.AllowDrop					=	true;
				listView.Padding					=	new Padding(0);

				listView.SelectionChanged			+= new EventHandler(listView_SelectionChanged);
				listView.DoubleClick				+= new EventHandler(listView_DoubleClick);
				listView.DragEnter					+= new DragEventHandler(listView_DragEnter);
				listView.DragLeave					+= new EventHandler(listView_DragLeave);
				listView.DragOver					+= new DragEventHandler(listView_DragOver);
				listView.DragDrop					+= new DragEventHandler(listView_DragDrop);
				listView.ItemDrag					+= new VItemDragEventHandler(listView_ItemDrag);
				listView.GiveFeedback				+= new GiveFeedbackEventHandler(listView_GiveFeedback);
				listView.OverIndexChanged			+= new EventHandler(listView_OverIndexChanged);
				listView.MouseEnter					+= new EventHandler(listView_MouseEnter);
				listView.Leave						+= new EventHandler(listView_Leave);
				listView.MouseMove					+= new MouseEventHandler(listView_MouseMove);
				listView.MouseDown					+= new MouseEventHandler(listView_MouseDown);

				// Label
				label			=	new Label();
				label.Text		=	"";
				label.Dock		=	DockStyle.Top;
				label.BackColor	=	listView.BackColor;
				label.ForeColor	=	listView.ForeColor;
				label.Visible	=	false;

				hintLabel							=	new System.Windows.Forms.Label();
				hintLabel.Text						=	"Use the Repository to store nodes and elements for later re-use.\r\nInsert nodes by selecting them in the Hierarchy or Content Editor\r\nand Drag&Drop them here. Or simply use Copy/Paste (Ctrl-C, Ctrl-V)";
				hintLabel.Dock						=	System.Windows.Forms.DockStyle.Fill;
				hintLabel.BackColor					=	System.Drawing.Color.Transparent;
				hintLabel.AutoSize					=	false;
				hintLabel.TextAlign					=	System.Drawing.ContentAlignment.MiddleCenter;
				hintLabel.Visible					=	false;

				Controls.Add(listView);
				Controls.Add(label);
				// The usage hint sits inside the list view and is shown only for an empty tab
				// root.
				listView.Controls.Add(hintLabel);

				listView.EndInit();

				// Fills the list once at construction, so a new tab starts with its usage hint
				// visible.
				RefreshItemsFromCurrent();

				helper						= new RepUpdateHelper(this);
			}

			/// <summary>
			/// Acts only on a single selection: an Item goes to ItemDoubleClick, and anything else,
			/// which in this list is the ".." entry, moves one folder up.
			/// </summary>
			private void listView_DoubleClick(object sender, EventArgs e)
			{
				if (repControl != null && listView.SelectedItems.Length == 1)
				{
					if (listView.SelectedItem is Item)	repControl.ItemDoubleClick((Item) listView.SelectedItem);
					else								repControl.FolderUp();
				}
			}

			public bool ViewLarge
			{
				// Large and List are separate bits of ViewMode, so each property sets or clears
				// its own bit and leaves the other alone.
				get { return (listView.ViewMode & VListViewMode.Large) != 0; }
				set 
				{
					if (value)	listView.ViewMode |= VListViewMode.Large;
					else		listView.ViewMode &= ~VListViewMode.Large;
				}
			}

			public bool ViewList
			{
				get { return (listView.ViewMode & VListViewMode.List) != 0; }
				set 
				{
					if (value)	listView.ViewMode |= VListViewMode.List;
					else		listView.ViewMode &= ~VListViewMode.List;
				}
			}

			public bool ViewAlign
			{
				get { return (listView.Alignment == VListViewAlignment.TopDown); }
				// True means a top-down layout; false means the top-right layout.
				set { listView.Alignment = (value ? VListViewAlignment.TopDown : VListViewAlignment.TopRight); }
			}

			public void Sort()
			{
				// Orders the list through Item.CompareTo, by Sort value and then by name.
				listView.Items.Sort();
			}

			#region IRepUpdate Members

			public RepItem RepItem
			{
				get { return repItem; }
				set
				{
					if (helper.SetRepItem(value, repControl))
					{
						repItem	=	value;
						Text	=	repItem == null ? "" : repItem.Name;
						// Begin and End called back to back refresh the tab icons at once, unless
						// an outer Begin, as in RefreshRepository, is active; then the refresh
						// waits for the outer End.
						repControl.BeginUpdatePageImages();
						repControl.EndUpdatePageImages();
					}
				}
			}

			public IRepUpdate[] Children
			{
				get
				{
					IRepUpdate[]	tmp	= new IRepUpdate[local.Count];
					local.CopyTo(tmp, 0);
					return tmp;
				}
			}
			/// <summary>
			/// Top-level Items get a null parent; ItemAdded refreshes the list when the page is at
			/// its root.
			/// </summary>
			public IRepUpdate CreateChild(RepositoryControl repControl)
			{
				Item	tmp			=	new Item(repControl, this, null);
				local.Add(tmp);
				ItemAdded(tmp);
				return tmp;
			}

			public void RemoveChild(IRepUpdate child)
			{
				Item	tmp	=	child as Item;

				if (tmp != null)
				{
					local.Remove(tmp);
				}
				// Called even when the cast failed, with tmp null; ItemRemoved then compares null
				// against currentItem.
				ItemRemoved(tmp);
			}

			#endregion

			#region IDynamicHintProvider Members

			string IDynamicHintProvider.Title
			{
				get { return repItem.Name; }
			}

			string IDynamicHintProvider.UseTag
			{
				get { return null; }
			}

			string IDynamicHintProvider.Description
			{
				get { return repItem.Hint; }
			}

			string IDynamicHintProvider.Text
			{
				get { return repItem.Docu == null ? "" : repItem.Docu; }
			}

			#endregion

			#region DD

			/// <summary>
			/// Counts DragOver events at an unchanged mouse position, starting from the screen
			/// position recorded in lastItemMousePos.
			/// </summary>
			int		dragovercount;
			Point	lastItemMousePos;

			private void listView_DragEnter(object sender, DragEventArgs e)
			{
				// Each drag starts its hover count from zero; DDEnter then records which payload
				// is being dragged.
				dragovercount = 0;
				lastItemMousePos	=	 MousePosition;
				repControl.DDEnter(this, e);
			}

			private void listView_DragLeave(object sender, EventArgs e)
			{
				dragovercount = 0;
				repControl.DDLeave(this);
			}

			/// <summary>
			/// dragovercount counts DragOver events while the mouse stays put. Holding a drag still
			/// over a folder for more than 10 events opens it, and over ".." it moves up. Any mouse
			/// movement, or hovering a non-folder item, restarts the count.
			/// </summary>
			private void listView_DragOver(object sender, DragEventArgs e)
			{
				dragovercount++;
				// MousePosition is the screen position; any change restarts the hover count.
				if (MousePosition != lastItemMousePos) 
				{
					dragovercount = 0;
					lastItemMousePos	=	 MousePosition;
				}

				if (listView.OverItem != null)
				{
					if (listView.OverItem is Item)
					{
						if (((Item)listView.OverItem).RepItem.ItemType == RepItemType.Folder)
						{
							if (dragovercount > 10) 
							{
								dragovercount = 0;
								// For a folder this navigates into it, so its children become the
								// drop target.
								repControl.ItemDoubleClick((Item)listView.OverItem);
								return;
							}
						}
						else
						{
							dragovercount = 0;
						}
					}
					else
					{
						if (dragovercount > 10) 
						{
							dragovercount = 0;
							// Hovering over the ".." entry long enough moves the page one level up
							// while the drag goes on.
							repControl.FolderUp();
							return;
						}
					}
				}

				// Sets the drag effect only; the item is created or moved on DragDrop.
				repControl.DDPerform(this, e, false);
			}

			private void listView_DragDrop(object sender, DragEventArgs e)
			{
				repControl.DDPerform(this, e, true);
			}
				
			/// <summary>
			/// Only Items can be dragged. The RepItem itself is the payload, so DDEnter in any
			/// RepositoryControl sees a RepItem drag, and DragDropEffects.All lets the target
			/// choose copy or move.
			/// </summary>
			private void listView_ItemDrag(VListView listView, VItemDragEventArgs e)
			{
				if (e.Item is Item)
				{
					MakeDDCursors((Item)e.Item);

					// The popup is suppressed for the whole drag because DoDragDrop blocks until
					// the drop completes.
					repControl.disablePopup	=	true;
					listView.DoDragDrop(((Item)e.Item).RepItem, DragDropEffects.All);
					repControl.disablePopup	=	false;
				}
			}

			Cursor	ddCursorYes		=	null;
			Cursor	ddCursorNo		=	null;
			/// <summary>
			/// Uses the custom cursors when MakeDDCursors built them; any effect other than None
			/// shows the "drop allowed" cursor.
			/// </summary>
			private void listView_GiveFeedback(object sender, GiveFeedbackEventArgs e)
			{
				if (ddCursorYes != null)
				{
					e.UseDefaultCursors = false;
					if ((e.Effect & DragDropEffects.All) != 0)
					{
						Cursor.Current = ddCursorYes;
					}
					else
					{
						Cursor.Current = ddCursorNo;
					}
				}
				else
				{
					e.UseDefaultCursors = true;
				}
			}

			/// <summary>
			/// Builds two translucent 32x32 cursors from the item's image. Matrix33 scales alpha:
			/// 0.5 is used for the "no drop" cursor and 0.3 for the "drop allowed" cursor. Both
			/// cursors are hot-spotted at the centre (16,16).
			/// </summary>
			private void MakeDDCursors(Item item)
			{
				Bitmap	bmp	=	item.Image as Bitmap;
				bool	retryPartial	=	false;

				if (bmp != null)
				{
					while(true)
					{
						try
						{
							ImageAttributes		attrib	=	new ImageAttributes();
							ColorMatrix			col		=	new ColorMatrix();

							col.Matrix33 = 0.5f;
							attrib.SetColorMatrix(col);

							Bitmap				tmp		=	new Bitmap(32, 32, PixelFormat.Format32bppArgb);
							Graphics			gfx		=	Graphics.FromImage(tmp);

							gfx.DrawImage(
								bmp,
								new Rectangle(0, 0, 32, 32),
								0, 0, bmp.Width, bmp.Height,
								GraphicsUnit.Pixel,
								attrib);


							ddCursorNo	=	GraphicsTools.GetTransparentCursor(tmp, new Point(16, 16));
										
							// Clears the same bitmap so it can be reused for the second cursor.
							gfx.Clear(Color.Empty);

							col.Matrix33 = 0.3f;
							attrib.SetColorMatrix(col);
										
							gfx.DrawImage(
								bmp,
								new Rectangle(0, 0, 32, 32),
								0, 0, bmp.Width, bmp.Height,
								GraphicsUnit.Pixel,
								attrib);


							ddCursorYes	=	GraphicsTools.GetTransparentCursor(tmp, new Point(16, 16));

							break;
						}
						catch (OutOfMemoryException)
						{
							if (! retryPartial)
							{
								try
								{
									retryPartial	=	true;
									Atalasoft.Imaging.AtalaImage	atala	=	Atalasoft.Imaging.AtalaImage.FromBitmap(bmp);
									bmp						=	atala.ToBitmap();
									atala.Dispose();
									continue;
								}catch
								{
									ddCursorYes		=	null;
									ddCursorNo		=	null;
									break;
								}
							}
							break;
						}
						catch
						{
							// Any other failure leaves both cursors null, and GiveFeedback then
							// uses the default cursors.
							ddCursorYes		=	null;
							ddCursorNo		=	null;
							break;
						}
					}
				}
				else
				{
					// Items without a Bitmap image get no custom cursors.
					ddCursorYes		=	null;
					ddCursorNo		=	null;
				}
			}
			#endregion

			private void listView_SelectionChanged(object sender, EventArgs e)
			{
				// A selection change rebuilds through UpdateAll, so the menus and the Edit menu
				// follow the new selection.
				repControl.UpdateAll();
			}

			private void listView_OverIndexChanged(object sender, EventArgs e)
			{
				// Does nothing in design mode.
				if (DesignMode) return;

				int	index	=	listView.OverIndex;

				// The hint object is the entry under the mouse, or the page itself when the mouse
				// is over empty list space.
				if (index >= 0) VDesigner.DynamicHint.SetHintObject(listView.Items[index]);
				else			VDesigner.DynamicHint.SetHintObject(this);
			}

			private void listView_MouseEnter(object sender, EventArgs e)
			{
				// Each of these mouse events hides the popup and restarts its 500 ms countdown.
				repControl.HidePopup(this);
			}

			private void listView_Leave(object sender, EventArgs e)
			{
				repControl.HidePopup(this);
			}

			private void listView_MouseMove(object sender, MouseEventArgs e)
			{
				repControl.HidePopup(this);
			}

			private void listView_MouseDown(object sender, MouseEventArgs e)
			{
				repControl.HidePopup(this);
			}
		}

		/// <summary>
		/// Root of the view tree: one Page per child of the repository root, built and removed by
		/// RepUpdateHelper through this node.
		/// </summary>
		private class Tabs : TD.SandDock.TabControl, IRepUpdate
		{
			RepItem				repItem;
			RepUpdateHelper		helper;
			/// <summary>
			/// Counts DragOver events while the mouse stays over the same tab header.
			/// </summary>
			int					dragovercount;
			RepositoryControl	repControl;

			public RepositoryControl RepositoryControl
			{
				set{repControl = value;}
				get{return repControl;}
			}
				
			/// <summary>
			/// 9999 serves only as a "no tab seen yet" marker that never equals a real index or -1.
			/// </summary>
			int					lastTab = 9999;

			public Tabs()
			{
				// The helper is created in the constructor because the RepItem setter uses it on
				// first assignment.
				helper = new RepUpdateHelper(this);
				AllowDrop = true;
			}

			public void Sort() {}

			public RepItem RepItem
			{
				get { return repItem; }
				set
				{
					if (helper.SetRepItem(value, repControl))
					{
						repItem	=	value;
						Text	=	repItem == null ? "" : repItem.Name;
					}
				}
			}

			public IRepUpdate[] Children
			{
				get
				{
					// Every tab page is expected to be a Page, since CreateChild only adds Pages.
					IRepUpdate[]	tmp	=	new IRepUpdate[TabPages.Count];
					for (int i = 0; i < TabPages.Count; i++) tmp[i]	=	(IRepUpdate) TabPages[i];
					return tmp;
				}
			}
			public IRepUpdate CreateChild(RepositoryControl repControl)
			{
				Page	tmp	=	new Page(repControl);
				
				// The page takes the RepItem that the helper assigns after CreateChild returns.
				TabPages.Add(tmp);
				// The "Create Tab" link is shown only while there are no tabs.
				repControl.linkCreateTab.Visible	=	TabPages.Count == 0;

				return tmp;
			}

			public void RemoveChild(IRepUpdate child)
			{
				Page	tmp	=	child as Page;

				if (tmp != null)
				{
					TabPages.Remove(tmp);
					// Removed pages are disposed here, since the Tabs control owns them.
					tmp.Dispose();
				}
				// Runs even when the cast failed, so the link's visibility always matches the tab
				// count.
				repControl.linkCreateTab.Visible	=	TabPages.Count == 0;
			}

			protected override void OnDragLeave(EventArgs e)
			{
				dragovercount = 0;
				// Resets the hover count and the tab marker, so the next drag over the tabs starts
				// fresh.
				lastTab = 9999;
				base.OnDragLeave (e);
			}

			/// <summary>
			/// Hovering a drag over a tab header for more than 10 DragOver events selects that tab,
			/// so items can be dropped into it. The count restarts whenever the tab under the mouse
			/// changes; -1 means no tab.
			/// </summary>
			protected override void OnDragOver(DragEventArgs drgevent)
			{
				dragovercount++;

				// The drag coordinates are in screen space and are converted before the header hit
				// test.
				Point		p		=	new Point(drgevent.X, drgevent.Y);
				p					=	PointToClient(p);
				TD.SandDock.TabPage		page	=	GetTabPageAt(p);

				int i = page == null ? -1 : TabPages.IndexOf(page);
				if (i != lastTab)
				{
					// reset the drag over time counter
					dragovercount = 0;
					lastTab = i;
				}
					
				// For example, after 11 DragOver events over tab 2 while tab 0 is selected, tab 2
				// is selected; -1, meaning no tab, never selects anything.
				if (dragovercount > 10 && i != -1 && SelectedIndex != i)
				{
					SelectedIndex = i;
				}
       
				// The base handler still runs after the tab selection changes.
				base.OnDragOver (drgevent);
			}
		}
		#endregion

	}
}
