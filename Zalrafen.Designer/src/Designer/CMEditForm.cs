/*
 * Provides a modal tool window for editing the members of an ICustomModel object. The Input tab
 * shows input properties and methods, and the Output tab shows output properties and events,
 * either grouped by category or grouped by member kind in model order. ShowDialog stores the
 * model, and each load or tab switch runs AdjustView, which sets up the toolbar, calls AdjustTools
 * to ask the model what may be added, and calls ScanItems to rebuild the tree from the model's
 * items. New items and categories enter as placeholder nodes under label edit;
 * tree_NodeEditorValidated commits them and tree_EditCancelled discards them. Drag and drop either
 * recategorizes items or reorders them through ICustomModelOrdered, and most changes end with a
 * full ScanItems rebuild rather than patching nodes in place.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Syncfusion.Windows.Forms.Tools;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
	internal class CMEditForm : System.Windows.Forms.Form
	{
		#region Controls

		private TD.SandDock.TabControl tabs;
		private TD.SandDock.TabPage tabInput;
		private TD.SandDock.TabPage tabOutput;
		/// <summary>
		/// The one tree control is shared by both tab pages; AdjustView moves it into whichever
		/// page is selected.
		/// </summary>
		private CMEditForm.TreeViewAdvCM tree;
		private System.Windows.Forms.ToolStrip toolsMain;
		private System.Windows.Forms.ToolStripButton tiViewCat;
		private System.Windows.Forms.ToolStripButton tiViewOrd;
		private System.Windows.Forms.ToolStripSeparator tiSepView;
		private System.Windows.Forms.ToolStripButton tiUp;
		private System.Windows.Forms.ToolStripButton tiDown;
		private System.Windows.Forms.ToolStripSeparator tiSepUpDown;
		private System.Windows.Forms.ToolStripButton tiAddCat;
		private System.Windows.Forms.ToolStripDropDownButton tiAddInputProp;
		private System.Windows.Forms.ToolStripDropDownButton tiAddOutputProp;
		private System.Windows.Forms.ToolStripButton tiAddMethod;
		private System.Windows.Forms.ToolStripSeparator tiSepAdd;
		private System.Windows.Forms.ToolStripButton tiAddEvent;
		private System.Windows.Forms.ToolStripButton tiDelete;
		private TreeViewAdvDragHighlightTracker tracker;

		#endregion

		#region Fields

		/// <summary>
		/// Set only by AdjustView, and read by AdjustTools and ScanItems to choose which member
		/// kinds to handle.
		/// </summary>
		private CMEditForm.ViewPage viewPage;
		/// <summary>
		/// Starts as Categorized because it is the first enum member, and keeps its value between
		/// dialog showings unless ShowDialog forces Categorized for a model that cannot be ordered.
		/// </summary>
		private CMEditForm.ViewMode viewMode;
		/// <summary>
		/// Built from the tree font in the constructor and given to every category node.
		/// </summary>
		private Font bold;
		/// <summary>
		/// Maps category text to its CatNode for the tree as currently built; ScanItems clears and
		/// refills it, and in Ordered view the keys are the member-kind names from
		/// GetTypeDisplayName.
		/// </summary>
		private Hashtable catNodes;
		/// <summary>
		/// Holds the model only for the duration of a ShowDialog call and is set back to null
		/// afterwards.
		/// </summary>
		private ICustomModel cmObject;
		/// <summary>
		/// Non-null only when the model supports ordering; it gates the Ordered view, the Up and
		/// Down moves and ordered drops.
		/// </summary>
		private ICustomModelOrdered cmObjectOrdered;

		#endregion

		#region ItemNodes

		/// <summary>
		/// Root placeholder for a category the user is still naming; validation replaces it with a
		/// real CatNode, and cancelling removes it while its text is still empty.
		/// </summary>
		private class TempCatNode : TreeNodeAdv
		{
			public TempCatNode(string category) : base(category)
			{
			}
		}

		private class CatNode : TreeNodeAdv
		{
			/// <summary>
			/// Renaming a category rewrites the category of every child, so this is true only if
			/// every child allows that change; a category with no children returns true.
			/// </summary>
			public bool CanEdit
			{
				get
				{
					foreach (ItemNode item in this.Nodes)
					{
						if (!item.CanChangeCategory)
							return false;
					}
					return true;
				}
			}

			public CatNode(Font font, string category) : base(category)
			{
				this.Font = font;
			}
		}

		/// <summary>
		/// Wraps one model item and forwards the ICustomModelItem members to it when the item
		/// implements that interface; otherwise the node is read-only and is named by the item's
		/// ToString.
		/// </summary>
		private class ItemNode : TreeNodeAdv, ICustomModelItem, System.IComparable
		{
			private object item;
			private ICustomModelItem cmItem;
			private ICustomModel cmObject;
			private CustomModelTypes type;

			public object Item { get { return item; } }

			public ItemNode(ICustomModel cmObject, object item, CustomModelTypes type)
			{
				this.cmObject = cmObject;
				this.item = item;
				this.type = type;
				this.cmItem = item as ICustomModelItem;

				// The label is read once here; the tree shows later model changes only after it is
				// rebuilt.
				this.Text = this.Name;

				// Picks an image by member kind; kinds outside these four get no left image.
				switch (type)
				{
				case CustomModelTypes.PropertyInput:
					this.LeftImageIndices = new int[] { 9 };
					break;
				case CustomModelTypes.PropertyOutput:
					this.LeftImageIndices = new int[] { 10 };
					break;
				case CustomModelTypes.Method:
					this.LeftImageIndices = new int[] { 6 };
					break;
				case CustomModelTypes.Event:
					this.LeftImageIndices = new int[] { 4 };
					break;
				}
			}

			#region ICustomModelItem Members

			/// <summary>
			/// The setter does nothing for items that refuse renaming, and after a successful
			/// rename it marks the model modified.
			/// </summary>
			public string Name
			{
				get
				{
					if (cmItem != null)
						return cmItem.Name;
					else
						return item.ToString();
				}
				set
				{
					if (cmItem != null && cmItem.CanChangeName)
					{
						cmItem.Name = value;
						CMEditForm.OnModified(cmObject);
					}
				}
			}

			public bool CanChangeName
			{
				get { return (cmItem != null) ? cmItem.CanChangeName : false; }
			}

			public string Category
			{
				// Null for items that do not implement ICustomModelItem, and ScanItems places such
				// items at the tree root in Categorized view.
				get { return (cmItem != null) ? cmItem.Category : null; }
				set
				{
					if (cmItem != null && cmItem.CanChangeCategory)
					{
						cmItem.Category = value;
						CMEditForm.OnModified(cmObject);
					}
				}
			}

			public bool CanChangeCategory
			{
				get { return (cmItem != null) ? cmItem.CanChangeCategory : false; }
			}

			public string TypeName
			{
				get { return (cmItem != null) ? cmItem.TypeName : null; }
			}

			#endregion

			#region IComparable Members

			/// <summary>
			/// Used when sorting category children: nodes compare first by the numeric
			/// CustomModelTypes value and then by name. For example, two methods named "Alpha" and
			/// "Beta" give a negative result. A null argument sorts before this node, and a
			/// non-ItemNode argument throws.
			/// </summary>
			public int CompareTo(object obj)
			{
				if (obj != null && obj is CMEditForm.ItemNode == false)
					throw new ArgumentException();

				ItemNode otherNode = (ItemNode)obj;
				if (otherNode == null)
					return 1;

				if (type != otherNode.type)
					return ((int)type).CompareTo((int)otherNode.type);
				else
					return this.Name.CompareTo(otherNode.Name);
			}

			#endregion
		}

		/// <summary>
		/// Placeholder for a member that has not been created yet; it carries the template object
		/// from the clicked toolbar item and the target category until the label edit is committed
		/// or cancelled.
		/// </summary>
		private class AddItemNode : TreeNodeAdv
		{
			private object itemObject;
			private string category;

			public object ItemObject { get { return itemObject; } }
			public string Category { get { return category; } }

			public AddItemNode(string name, object itemObject, string category) : base(name)
			{
				this.itemObject = itemObject;
				this.category = category;
			}
		}

		#endregion

		#region TreeView Control

		/// <summary>
		/// Records the node whose edit began so that EndEdit can report which node a cancelled edit
		/// belonged to.
		/// </summary>
		private class TreeViewAdvCM : TreeViewAdv
		{
			private TreeNodeAdv editNode;

			public TreeViewAdvCM() : base()
			{
			}

			public event TreeNodeAdvEditEventHandler EditCancelled;
			public event System.EventHandler EditDone;

			protected override void OnBeforeEdit(TreeNodeAdvBeforeEditEventArgs e)
			{
				editNode = e.Node;

				base.OnBeforeEdit(e);
			}

			/// <summary>
			/// Exceptions from the base call are swallowed, and one of the two events is raised
			/// even when no edit was active, in which case EditCancelled carries a null node.
			/// </summary>
			public override void EndEdit(bool cancel)
			{
				try
				{
					base.EndEdit(cancel);
				}
				catch {  }

				if (cancel)
				{
					if (this.EditCancelled != null)
						this.EditCancelled(this, new TreeNodeAdvEditEventArgs(this.editNode, null));
				}
				else
				{
					if (this.EditDone != null)
						this.EditDone(this, EventArgs.Empty);
				}
				editNode = null;
			}
		}

		#endregion

		#region Methods

		#region Initialization

		/// <summary>
		/// catNodes must exist before anything can scan, and the bold font is derived only after
		/// InitializeComponent has created the tree.
		/// </summary>
		public CMEditForm()
		{
			this.catNodes = new Hashtable();

			InitializeComponent();

			tabs.Renderer = ZalrafenStyle.TabRenderer;
			tabs.BackColor = ZalrafenStyle.TabContainerBackground;
			tabInput.BackColor = ZalrafenStyle.TabPageBackground;
			tabOutput.BackColor = ZalrafenStyle.TabPageBackground;

			this.BackColor = ZalrafenStyle.ToolWindowBackground;
			tree.BackColor = ZalrafenStyle.ToolWindowBackground;
			this.ForeColor = ZalrafenStyle.DefaultForeColor;
			tree.ForeColor = ZalrafenStyle.DefaultForeColor;

			tracker = new TreeViewAdvDragHighlightTracker(this.tree);
			this.tracker.QueryAllowedPositionsForNode += new QueryAllowedPositionsEventHandler(tracker_QueryAllowedPositionsForNode);

			this.bold = new Font(tree.Font, FontStyle.Bold);
		}

		private void InitializeComponent()
		{
			Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo treeNodeAdvStyleInfo1 = new Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CMEditForm));
			this.tabs = new TD.SandDock.TabControl();
			this.tabInput = new TD.SandDock.TabPage();
			this.tree = new CMEditForm.TreeViewAdvCM();
			this.tabOutput = new TD.SandDock.TabPage();
			this.toolsMain = new System.Windows.Forms.ToolStrip();
			this.tiViewCat = new System.Windows.Forms.ToolStripButton();
			this.tiViewOrd = new System.Windows.Forms.ToolStripButton();
			this.tiSepView = new System.Windows.Forms.ToolStripSeparator();
			this.tiUp = new System.Windows.Forms.ToolStripButton();
			this.tiDown = new System.Windows.Forms.ToolStripButton();
			this.tiSepUpDown = new System.Windows.Forms.ToolStripSeparator();
			this.tiAddCat = new System.Windows.Forms.ToolStripButton();
			this.tiAddInputProp = new System.Windows.Forms.ToolStripDropDownButton();
			this.tiAddOutputProp = new System.Windows.Forms.ToolStripDropDownButton();
			this.tiAddMethod = new System.Windows.Forms.ToolStripButton();
			this.tiAddEvent = new System.Windows.Forms.ToolStripButton();
			this.tiSepAdd = new System.Windows.Forms.ToolStripSeparator();
			this.tiDelete = new System.Windows.Forms.ToolStripButton();
			this.tabs.SuspendLayout();
			this.tabInput.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.tree)).BeginInit();
			this.toolsMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabs
			// 
			this.tabs.Controls.Add(this.tabInput);
			this.tabs.Controls.Add(this.tabOutput);
			this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabs.Location = new System.Drawing.Point(0, 25);
			this.tabs.Name = "tabs";
			this.tabs.SelectedIndex = 0;
			this.tabs.Size = new System.Drawing.Size(273, 293);
			this.tabs.TabIndex = 0;
			this.tabs.SelectedPageChanged += new System.EventHandler(this.tabs_SelectedIndexChanged);
			// 
			// tabInput
			// 
			this.tabInput.Controls.Add(this.tree);
			this.tabInput.Location = new System.Drawing.Point(4, 22);
			this.tabInput.Name = "tabInput";
			this.tabInput.Size = new System.Drawing.Size(265, 267);
			this.tabInput.TabIndex = 1;
			this.tabInput.Text = "Input";
			// 
			// tree
			// 
			this.tree.AllowDrop = true;
			treeNodeAdvStyleInfo1.EnsureDefaultOptionedChild = true;
			treeNodeAdvStyleInfo1.ThemesEnabled = false;
			this.tree.BaseStylePairs.AddRange(new Syncfusion.Windows.Forms.Tools.StyleNamePair[] {
				new Syncfusion.Windows.Forms.Tools.StyleNamePair("Standard", treeNodeAdvStyleInfo1)});
			this.tree.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tree.FullRowSelect = true;
			this.tree.HelpTextControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.tree.HelpTextControl.Location = new System.Drawing.Point(732, 0);
			this.tree.HelpTextControl.Name = "helpText";
			this.tree.HelpTextControl.Size = new System.Drawing.Size(50, 17);
			this.tree.HelpTextControl.TabIndex = 0;
			this.tree.HelpTextControl.Text = "help text";
			this.tree.Indent = 7;
			this.tree.ItemHeight = 17;
			this.tree.LabelEdit = true;
			this.tree.Location = new System.Drawing.Point(0, 0);
			this.tree.Name = "tree";
			this.tree.Office2007ScrollBars = true;
			this.tree.Office2007ScrollBarsColorScheme = Syncfusion.Windows.Forms.Office2007ColorScheme.Black;
			this.tree.SelectionMode = Syncfusion.Windows.Forms.Tools.TreeSelectionMode.MultiSelectSameLevel;
			this.tree.ShowLines = false;
			this.tree.ShowRootLines = false;
			this.tree.Size = new System.Drawing.Size(265, 267);
			this.tree.TabIndex = 0;
			this.tree.ThemesEnabled = false;
			this.tree.ToolTipControl.BackColor = System.Drawing.SystemColors.Info;
			this.tree.ToolTipControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.tree.ToolTipControl.Location = new System.Drawing.Point(642, 0);
			this.tree.ToolTipControl.Name = "toolTip";
			this.tree.ToolTipControl.Size = new System.Drawing.Size(41, 17);
			this.tree.ToolTipControl.TabIndex = 1;
			this.tree.ToolTipControl.Text = "toolTip";
			this.tree.AfterSelect += new System.EventHandler(this.tree_AfterSelect);
			this.tree.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.tree_ItemDrag);
			this.tree.EditCancelled += new Syncfusion.Windows.Forms.Tools.TreeNodeAdvEditEventHandler(this.tree_EditCancelled);
			this.tree.EditDone += new System.EventHandler(this.tree_EditDone);
			this.tree.DragOver += new System.Windows.Forms.DragEventHandler(this.tree_DragOver);
			this.tree.DragDrop += new System.Windows.Forms.DragEventHandler(this.tree_DragDrop);
			this.tree.BeforeEdit += new Syncfusion.Windows.Forms.Tools.TreeViewAdvBeforeEditEventHandler(this.tree_BeforeEdit);
			this.tree.NodeEditorValidated += new Syncfusion.Windows.Forms.Tools.TreeNodeAdvEditEventHandler(this.tree_NodeEditorValidated);
			this.tree.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this.tree_QueryContinueDrag);
			// 
			// tabOutput
			// 
			this.tabOutput.Location = new System.Drawing.Point(4, 22);
			this.tabOutput.Name = "tabOutput";
			this.tabOutput.Size = new System.Drawing.Size(265, 267);
			this.tabOutput.TabIndex = 1;
			this.tabOutput.Text = "Output";
			// 
			// toolsMain
			// 
			this.toolsMain.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolsMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.tiViewCat,
				this.tiViewOrd,
				this.tiSepView,
				this.tiUp,
				this.tiDown,
				this.tiSepUpDown,
				this.tiAddCat,
				this.tiAddInputProp,
				this.tiAddOutputProp,
				this.tiAddMethod,
				this.tiAddEvent,
				this.tiSepAdd,
				this.tiDelete});
			this.toolsMain.Location = new System.Drawing.Point(0, 0);
			this.toolsMain.Name = "toolsMain";
			this.toolsMain.Size = new System.Drawing.Size(273, 25);
			this.toolsMain.TabIndex = 3;
			this.toolsMain.TabStop = true;
			this.toolsMain.Text = "toolStrip1";
			// 
			// tiViewCat
			// 
			this.tiViewCat.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiViewCat.Image = ((System.Drawing.Image)(resources.GetObject("tiViewCat.Image")));
			this.tiViewCat.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiViewCat.Name = "tiViewCat";
			this.tiViewCat.Size = new System.Drawing.Size(23, 22);
			this.tiViewCat.Text = "View Categorized";
			this.tiViewCat.Click += new System.EventHandler(this.biView_Click);
			// 
			// tiViewOrd
			// 
			this.tiViewOrd.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiViewOrd.Image = ((System.Drawing.Image)(resources.GetObject("tiViewOrd.Image")));
			this.tiViewOrd.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiViewOrd.Name = "tiViewOrd";
			this.tiViewOrd.Size = new System.Drawing.Size(23, 22);
			this.tiViewOrd.Text = "View Order";
			this.tiViewOrd.Click += new System.EventHandler(this.biView_Click);
			// 
			// tiSepView
			// 
			this.tiSepView.Name = "tiSepView";
			this.tiSepView.Size = new System.Drawing.Size(6, 25);
			// 
			// tiUp
			// 
			this.tiUp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiUp.Image = ((System.Drawing.Image)(resources.GetObject("tiUp.Image")));
			this.tiUp.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiUp.Name = "tiUp";
			this.tiUp.Size = new System.Drawing.Size(23, 22);
			this.tiUp.Text = "Up";
			this.tiUp.Click += new System.EventHandler(this.biUp_Click);
			// 
			// tiDown
			// 
			this.tiDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiDown.Image = ((System.Drawing.Image)(resources.GetObject("tiDown.Image")));
			this.tiDown.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiDown.Name = "tiDown";
			this.tiDown.Size = new System.Drawing.Size(23, 22);
			this.tiDown.Text = "Down";
			this.tiDown.Click += new System.EventHandler(this.biDown_Click);
			// 
			// tiSepUpDown
			// 
			this.tiSepUpDown.Name = "tiSepUpDown";
			this.tiSepUpDown.Size = new System.Drawing.Size(6, 25);
			// 
			// tiAddCat
			// 
			this.tiAddCat.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiAddCat.Image = ((System.Drawing.Image)(resources.GetObject("tiAddCat.Image")));
			this.tiAddCat.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiAddCat.Name = "tiAddCat";
			this.tiAddCat.Size = new System.Drawing.Size(23, 22);
			this.tiAddCat.Text = "Add Category";
			this.tiAddCat.Click += new System.EventHandler(this.biAddCategory_Click);
			// 
			// tiAddInputProp
			// 
			this.tiAddInputProp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiAddInputProp.Image = ((System.Drawing.Image)(resources.GetObject("tiAddInputProp.Image")));
			this.tiAddInputProp.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiAddInputProp.Name = "tiAddInputProp";
			this.tiAddInputProp.Size = new System.Drawing.Size(29, 22);
			this.tiAddInputProp.Text = "Add Input Property";
			this.tiAddInputProp.Click += new System.EventHandler(this.AddItem_Click);
			// 
			// tiAddOutputProp
			// 
			this.tiAddOutputProp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiAddOutputProp.Image = ((System.Drawing.Image)(resources.GetObject("tiAddOutputProp.Image")));
			this.tiAddOutputProp.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiAddOutputProp.Name = "tiAddOutputProp";
			this.tiAddOutputProp.Size = new System.Drawing.Size(29, 22);
			this.tiAddOutputProp.Text = "Add Output Property";
			this.tiAddOutputProp.Click += new System.EventHandler(this.AddItem_Click);
			// 
			// tiAddMethod
			// 
			this.tiAddMethod.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiAddMethod.Image = ((System.Drawing.Image)(resources.GetObject("tiAddMethod.Image")));
			this.tiAddMethod.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiAddMethod.Name = "tiAddMethod";
			this.tiAddMethod.Size = new System.Drawing.Size(23, 22);
			this.tiAddMethod.Text = "Add Method";
			this.tiAddMethod.Click += new System.EventHandler(this.AddItem_Click);
			// 
			// tiAddEvent
			// 
			this.tiAddEvent.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiAddEvent.Image = ((System.Drawing.Image)(resources.GetObject("tiAddEvent.Image")));
			this.tiAddEvent.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiAddEvent.Name = "tiAddEvent";
			this.tiAddEvent.Size = new System.Drawing.Size(23, 22);
			this.tiAddEvent.Text = "Add Event";
			this.tiAddEvent.Click += new System.EventHandler(this.AddItem_Click);
			// 
			// tiSepAdd
			// 
			this.tiSepAdd.Name = "tiSepAdd";
			this.tiSepAdd.Size = new System.Drawing.Size(6, 25);
			// 
			// tiDelete
			// 
			this.tiDelete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tiDelete.Image = ((System.Drawing.Image)(resources.GetObject("tiDelete.Image")));
			this.tiDelete.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tiDelete.Name = "tiDelete";
			this.tiDelete.Size = new System.Drawing.Size(23, 22);
			this.tiDelete.Text = "Delete";
			this.tiDelete.Click += new System.EventHandler(this.biDelete_Click);
			// 
			// CMEditForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(273, 318);
			this.Controls.Add(this.tabs);
			this.Controls.Add(this.toolsMain);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(228, 120);
			this.Name = "CMEditForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Custom Model";
			this.Load += new System.EventHandler(this.CMEditForm_Load);
			this.tabs.ResumeLayout(false);
			this.tabInput.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.tree)).EndInit();
			this.toolsMain.ResumeLayout(false);
			this.toolsMain.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Detaches the tracker handler; passing a new delegate instance works because delegate
		/// equality compares target and method.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.tracker != null)
			{
				this.tracker.QueryAllowedPositionsForNode -= new QueryAllowedPositionsEventHandler(tracker_QueryAllowedPositionsForNode);
				this.tracker = null;
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Hides Form.ShowDialog with a variant that takes the model to edit; a null model shows
		/// nothing.
		/// </summary>
		public void ShowDialog(IWin32Window owner, ICustomModel cmObject)
		{
			if (cmObject == null)
				return;

			this.cmObject = cmObject;
			this.cmObjectOrdered = this.cmObject as ICustomModelOrdered;
			// The Ordered view can only be chosen for models that support ordering.
			tiViewOrd.Enabled = this.cmObjectOrdered != null;

			if (cmObjectOrdered == null)
				viewMode = CMEditForm.ViewMode.Categorized;

			// Clears any selection left from an earlier showing.
			tree.SelectedNode = null;
			try
			{
				base.ShowDialog(owner);
				// Cancels any label edit still open when the dialog closes, so a half-typed
				// placeholder is not committed.
				tree.EndEdit(true);
			}
			catch (Exception ex)
			{
				// Failures are logged without a popup, and the model reference is still released
				// below.
				VLog.Error("CMEdit", "Internal Error", ex, VPopup.None);
			}

			this.cmObject = null;
		}

		private void CMEditForm_Load(object sender, System.EventArgs e)
		{
			AdjustView();
		}

		#endregion

		#region View

		/// <summary>
		/// Sets the page from the selected tab and shows the add buttons for that page's member
		/// kinds, then lets the view mode override them: Ordered hides all add buttons and Delete
		/// and shows Up and Down. It then refreshes the add templates and rebuilds the tree.
		/// </summary>
		private void AdjustView()
		{
			if (tabs.SelectedPage == tabInput)
			{
				this.viewPage = ViewPage.Input;
				tiAddMethod.Visible = tiAddMethod.Enabled = true;
				tiAddInputProp.Visible = tiAddInputProp.Enabled = true;
				tiAddOutputProp.Visible = tiAddOutputProp.Enabled = false;
				tiAddEvent.Visible = tiAddEvent.Enabled = false;
				tiDelete.Visible = true;

				// Moves the shared tree into the selected page before it is refilled.
				tree.Parent.Controls.Remove(tree);
				tabInput.Controls.Add(tree);
			}
			else
			{
				this.viewPage = ViewPage.Output;
				tiAddMethod.Visible = tiAddMethod.Enabled = false;
				tiAddInputProp.Visible = tiAddInputProp.Enabled = false;
				tiAddOutputProp.Visible = tiAddOutputProp.Enabled = true;
				tiAddEvent.Visible = tiAddEvent.Enabled = true;
				tiDelete.Visible = true;

				tree.Parent.Controls.Remove(tree);
				tabOutput.Controls.Add(tree);
			}

			if (this.viewMode == CMEditForm.ViewMode.Categorized)
			{
				tiViewCat.Checked = true;
				tiViewOrd.Checked = false;
				tiUp.Visible = tiUp.Enabled = false;
				tiDown.Visible = tiDown.Enabled = false;
				tiSepUpDown.Visible = tiDown.Visible;
				tiAddCat.Visible = tiAddCat.Enabled = true;
			}
			else if (this.viewMode == CMEditForm.ViewMode.Ordered)
			{
				tiViewCat.Checked = false;
				tiViewOrd.Checked = true;
				tiUp.Visible = tiUp.Enabled = true;
				tiDown.Visible = tiDown.Enabled = true;
				tiSepUpDown.Visible = tiDown.Visible;
				tiAddCat.Visible = tiAddCat.Enabled = false;
				tiAddMethod.Visible = tiAddMethod.Enabled = false;
				tiAddInputProp.Visible = tiAddInputProp.Enabled = false;
				tiAddOutputProp.Visible = tiAddOutputProp.Enabled = false;
				tiAddEvent.Visible = tiAddEvent.Enabled = false;
				tiDelete.Visible = false;
			}

			// AdjustTools may enable a button that the Ordered branch hid; the button stays
			// invisible.
			AdjustTools();

			this.ScanItems();
		}

		/// <summary>
		/// Resets all four add buttons and then asks the model for templates of the kinds its
		/// CanAdd flags allow on the current page. The Method and Event buttons keep only the first
		/// template as their Tag. The property drop-downs get one menu entry per non-null template,
		/// labelled by its ToString, and each entry is routed to AddItem_Click.
		/// </summary>
		private void AdjustTools()
		{
			CustomModelTypes addType = cmObject.CanAdd;

			this.tiAddMethod.Enabled = false;
			this.tiAddMethod.Tag = null;
			// Clearing first stops entries from piling up across repeated view changes.
			this.tiAddInputProp.DropDownItems.Clear();
			this.tiAddInputProp.Enabled = false;
			this.tiAddEvent.Enabled = false;
			this.tiAddEvent.Tag = null;
			this.tiAddOutputProp.DropDownItems.Clear();
			this.tiAddOutputProp.Enabled = false;

			if (viewPage == CMEditForm.ViewPage.Input)
			{
				if ((addType & CustomModelTypes.Method) != 0)
				{
					object[] objs = cmObject.GetAddItems(CustomModelTypes.Method);
					if (objs != null && objs.Length > 0 && objs[0] != null)
					{
						this.tiAddMethod.Enabled = true;
						this.tiAddMethod.Tag = objs[0];
					}
				}

				if ((addType & CustomModelTypes.PropertyInput) != 0)
				{
					object[] objs = cmObject.GetAddItems(CustomModelTypes.PropertyInput);
					if (objs != null && objs.Length > 0)
						foreach (object obj in objs)
						{
							if (obj != null)
							{
								ToolStripMenuItem item = new ToolStripMenuItem(obj.ToString());
								item.Tag = obj;
								item.Click += new System.EventHandler(this.AddItem_Click);

								this.tiAddInputProp.DropDownItems.Add(item);
								this.tiAddInputProp.Enabled = true;
							}
						}
				}
			}
			else if (viewPage == CMEditForm.ViewPage.Output)
			{
				if ((addType & CustomModelTypes.Event) != 0)
				{
					object[] objs = cmObject.GetAddItems(CustomModelTypes.Event);

					if (objs != null && objs.Length > 0 && objs[0] != null)
					{
						this.tiAddEvent.Enabled = true;
						this.tiAddEvent.Tag = objs[0];
					}
				}

				if ((addType & CustomModelTypes.PropertyOutput) != 0)
				{
					object[] objs = cmObject.GetAddItems(CustomModelTypes.PropertyOutput);
					if (objs != null && objs.Length > 0)
						foreach (object obj in objs)
						{
							if (obj != null)
							{
								ToolStripMenuItem item = new ToolStripMenuItem(obj.ToString());
								item.Tag = obj;
								item.Click += new System.EventHandler(this.AddItem_Click);

								this.tiAddOutputProp.DropDownItems.Add(item);
								this.tiAddOutputProp.Enabled = true;
							}
						}
				}
			}
		}

		#endregion

		#region Scan Items

		/// <summary>
		/// Remembers expanded categories by their text, because the CatNode objects are discarded
		/// by the rebuild.
		/// </summary>
		private void ScanItems()
		{
			ArrayList openCats = new ArrayList();
			foreach (CMEditForm.CatNode catNode in this.catNodes.Values)
				if (catNode.Expanded == true)
					openCats.Add(catNode.Text);

			// Suspends repainting while every node is replaced.
			this.tree.BeginUpdate();
			this.tree.Nodes.Clear();
			this.catNodes.Clear();

			if (this.viewPage == CMEditForm.ViewPage.Input)
				this.ScanItems2(new CustomModelTypes[] { CustomModelTypes.PropertyInput, CustomModelTypes.Method });
			else if (viewPage == CMEditForm.ViewPage.Output)
				this.ScanItems2(new CustomModelTypes[] { CustomModelTypes.PropertyOutput, CustomModelTypes.Event });

			// Only the Categorized view is sorted; in Ordered view items keep the sequence in
			// which the model returned them.
			if (this.viewMode == CMEditForm.ViewMode.Categorized)
			{
				foreach (CMEditForm.CatNode catNode in this.catNodes.Values)
					catNode.Nodes.Sort(SortOrder.Ascending);

				this.tree.Nodes.Sort();

				foreach (string cat in openCats)
				{
					CMEditForm.CatNode catNode = (CMEditForm.CatNode)this.catNodes[cat];
					if (catNode != null)
						catNode.Expand();
				}
			}
			this.tree.EndUpdate();
		}

		/// <summary>
		/// Treats the model's deletable items of each kind as the list of existing members and
		/// wraps each in an ItemNode. In Categorized view an item goes under its category node, or
		/// at the root when its category is null; in Ordered view it goes under a node named after
		/// its kind.
		/// </summary>
		private void ScanItems2(CustomModelTypes[] types)
		{
			foreach (CustomModelTypes type in types)
			{
				object[] deleteItems = this.cmObject.GetDeleteItems(type);
				if (deleteItems != null && deleteItems.Length > 0)
				{
					foreach (object item in deleteItems)
					{
						CMEditForm.ItemNode itemNode = new CMEditForm.ItemNode(cmObject, item, type);
						itemNode.TreeView = tree;
						string category = itemNode.Category;

						TreeNodeAdvCollection addSite = tree.Nodes;
						if (this.viewMode == CMEditForm.ViewMode.Categorized)
						{
							if (category != null)
							{
								CMEditForm.CatNode cat = GetCatNode(category);
								addSite = cat.Nodes;
							}
						}
						else if (this.viewMode == CMEditForm.ViewMode.Ordered)
						{
							CMEditForm.CatNode cat = GetCatNode(this.GetTypeDisplayName(type));
							addSite = cat.Nodes;
						}

						addSite.Add(itemNode);
					}
				}
			}
		}

		/// <summary>
		/// Input and output properties share "Properties", which does not clash because a page
		/// scans only one of the two kinds.
		/// </summary>
		private string GetTypeDisplayName(CustomModelTypes type)
		{
			switch (type)
			{
			case CustomModelTypes.PropertyInput:
				return "Properties";
			case CustomModelTypes.PropertyOutput:
				return "Properties";
			case CustomModelTypes.Method:
				return "Methods";
			case CustomModelTypes.Event:
				return "Events";
			default:
				return "???";
			}
		}

		/// <summary>
		/// Looks up a category node, or creates one, registers it, adds it at the root and expands
		/// it. AddItem_Click and the commit of a new category use this too, so a category node can
		/// exist before any item belongs to it.
		/// </summary>
		private CMEditForm.CatNode GetCatNode(string cat)
		{
			CMEditForm.CatNode catNode = (CMEditForm.CatNode)this.catNodes[cat];
			if (catNode == null)
			{
				catNode = new CMEditForm.CatNode(this.bold, cat);
				catNode.TreeView = this.tree;
				this.catNodes.Add(cat, catNode);
				this.tree.Nodes.Add(catNode);
				catNode.Expand();
			}
			return catNode;
		}

		#endregion

		#region Toolbar Clicks

		/// <summary>
		/// The sender chooses the mode; clicking the button of the mode already active changes
		/// nothing.
		/// </summary>
		private void biView_Click(object sender, System.EventArgs e)
		{
			CMEditForm.ViewMode newViewMode = (ViewMode)99;
			if (sender == tiViewCat)
				newViewMode = CMEditForm.ViewMode.Categorized;
			else if (sender == tiViewOrd)
				newViewMode = CMEditForm.ViewMode.Ordered;

			if (newViewMode != viewMode)
			{
				viewMode = newViewMode;
				AdjustView();
				tree.SelectedNode = null;
			}
		}

		/// <summary>
		/// Picks the target category: the model's default, or "Custom" when that is null, replaced
		/// by the selected category or by the selected item's parent. It ensures that category has
		/// a node, adds an AddItemNode with a unique name and opens it for editing; the model is
		/// changed only when the edit validates. Senders without a Tag, such as the drop-down
		/// buttons themselves, add nothing.
		/// </summary>
		private void AddItem_Click(object sender, System.EventArgs e)
		{
			// Add new item to the child collection of the currently selected node
			// (or the root item or category node)

			tree.EndEdit(false);
			ToolStripItem add = ((ToolStripItem)sender);
			if (add != null && add.Tag != null)
			{
				TreeNodeAdvCollection newNodes = tree.Nodes;
				string category = this.cmObject.DefaultCategory;
				if (category == null)
					category = "Custom";

				if (tree.SelectedNode is CMEditForm.CatNode)
				{
					newNodes = ((CMEditForm.CatNode)tree.SelectedNode).Nodes;
					category = ((CMEditForm.CatNode)tree.SelectedNode).Text;
				}
				else if (tree.SelectedNode is CMEditForm.ItemNode)
				{
					newNodes = ((CMEditForm.ItemNode)tree.SelectedNode).Parent.Nodes;
					category = ((CMEditForm.ItemNode)tree.SelectedNode).Parent.Text;
				}

				if (category != null)
				{
					CatNode catNode = GetCatNode(category);
					newNodes = catNode.Nodes;
					catNode.Expand();
				}

				// determine item name
				string itemName = "NEW";
				try
				{
					// Appends a counter starting at 1 to the template's text until no sibling has
					// that label; for example, with siblings "Property1" and "Property2" and
					// template text "Property", the result is "Property3".
					int iCount = 1;
					string name;
					do
					{
						name = add.Tag.ToString() + iCount++;
						bool match = false;

						foreach (TreeNodeAdv subNode in newNodes)
							if (subNode.Text == name)
							{
								match = true;
								break;
							}

						if (!match)
							break;
					} while (true);

					// If building the name throws, the name stays "NEW".
					itemName = name;
				}
				catch { }

				// create new node for new item
				CMEditForm.AddItemNode addItemNode = new CMEditForm.AddItemNode(
					itemName, add.Tag, category);

				newNodes.Add(addItemNode);
				tree.BeginEdit(addItemNode);
			}
		}

		/// <summary>
		/// Cancels any open edit, adds an empty TempCatNode at the root and starts editing it.
		/// </summary>
		private void biAddCategory_Click(object sender, System.EventArgs e)
		{
			tree.EndEdit(true);
			TempCatNode newCat = new TempCatNode("");
			this.tree.Nodes.Add(newCat);
			this.tree.BeginEdit(newCat);
		}

		/// <summary>
		/// Each selected ItemNode is deleted on its own; a failure is reported with a popup and the
		/// loop goes on. The tree is rebuilt at the end.
		/// </summary>
		private void biDelete_Click(object sender, System.EventArgs e)
		{
			// Delete all selected items (if they are ItemNodes)
			// from the ICustomModel items

			foreach (TreeNodeAdv node in tree.SelectedNodes)
			{
				ItemNode itemNode = node as ItemNode;
				if (itemNode != null)
				{
					try
					{
						this.cmObject.DeleteItem(itemNode.Item);
						CMEditForm.OnModified(cmObject);
					}
					catch (Exception ex)
					{
						VLog.Error("CMEdit", "Error deleting item", ex, VPopup.Show);
					}
				}
			}

			this.ScanItems();
		}

		private void biUp_Click(object sender, System.EventArgs e)
		{
			this.MoveItem(true);
		}

		private void biDown_Click(object sender, System.EventArgs e)
		{
			this.MoveItem(false);
		}

		/// <summary>
		/// Works only for an ordered model with exactly one selected ItemNode, and passes a null
		/// reference item with the direction flag. The tree is rebuilt even when nothing moved.
		/// </summary>
		private void MoveItem(bool before)
		{
			try
			{
				if (cmObjectOrdered != null)
				{
					CMEditForm.ItemNode itemNode = tree.SelectedNode as CMEditForm.ItemNode;
					if (itemNode != null &&
						tree.SelectedNodes.Count == 1)
					{
						cmObjectOrdered.MoveItem(itemNode.Item, null, before);
					}

					this.ScanItems();
				}
			}
			catch (Exception ex)
			{
				VLog.Error("CMEdit", "Could not move item", ex, VPopup.Show);
			}

		}

		#endregion

		#region Controls Event Handling

		private void tabs_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.AdjustView();
		}

		private void tree_EditDone(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Placeholder nodes pass this check whenever the view is Categorized.
		/// </summary>
		private void tree_BeforeEdit(object sender, Syncfusion.Windows.Forms.Tools.TreeNodeAdvBeforeEditEventArgs e)
		{
			// Disallow editing when not in categorized mode

			if (this.viewMode != CMEditForm.ViewMode.Categorized)
				e.Cancel = true;

			// On Categories: Check if all child items allow category change
			// On Items: Check if item allows name change

			if (e.Node is CMEditForm.CatNode)
			{
				if (!((CMEditForm.CatNode)e.Node).CanEdit)
					e.Cancel = true;
			}
			else if (e.Node is CMEditForm.ItemNode)
			{
				if (!((CMEditForm.ItemNode)e.Node).CanChangeName)
					e.Cancel = true;
			}
		}

		/// <summary>
		/// A named TempCatNode is kept after a cancel; only an empty one is removed.
		/// </summary>
		private void tree_EditCancelled(object sender, Syncfusion.Windows.Forms.Tools.TreeNodeAdvEditEventArgs e)
		{
			if (e.Node is CMEditForm.AddItemNode)
				e.Node.Parent.Nodes.Remove(e.Node);

			if (e.Node is TempCatNode && e.Node.Text == "")
				e.Node.Parent.Nodes.Remove(e.Node);
		}

		/// <summary>
		/// For a new item, the model builds the member from the template, the edited text and the
		/// category; the returned members are not used, and the rebuild replaces the placeholder
		/// whether or not the add succeeded. Renaming a category rewrites each child's category and
		/// rebuilds, so renaming to an existing name merges the two. A new category becomes a
		/// CatNode that stays only until the next rebuild unless items are moved into it.
		/// </summary>
		private void tree_NodeEditorValidated(object sender, Syncfusion.Windows.Forms.Tools.TreeNodeAdvEditEventArgs e)
		{
			// Change name or category on item or category nodes,
			// add new items on addItemNodes

			if (e.Node is CMEditForm.AddItemNode)
			{
				CMEditForm.AddItemNode addItemNode = (CMEditForm.AddItemNode)e.Node;

				try
				{
					IMember newInput, newOutput;
					this.cmObject.AddItem(addItemNode.ItemObject, addItemNode.Text, addItemNode.Category, out newInput, out newOutput);
					CMEditForm.OnModified(cmObject);
				}
				catch (Exception ex)
				{
					VLog.Error("CMEdit", "Error adding item", ex, VPopup.Show);
				}

				this.ScanItems();
			}
			else if (e.Node is CMEditForm.ItemNode)
			{
				CMEditForm.ItemNode itemNode = (CMEditForm.ItemNode)e.Node;
				try
				{
					itemNode.Name = e.Label;
				}
				catch (Exception ex)
				{
					VLog.Error("CMEdit", "Error renaming item", ex, VPopup.Show);
				}
			}
			else if (e.Node is CMEditForm.CatNode)
			{
				foreach (CMEditForm.ItemNode itemNode in e.Node.Nodes)
				{
					try
					{
						itemNode.Category = e.Label;
					}
					catch (Exception ex)
					{
						VLog.Error("CMEdit", "Error renaming category", ex, VPopup.Show);
					}
				}
				this.ScanItems();
			}
			else if (e.Node is CMEditForm.TempCatNode)
			{
				CMEditForm.CatNode cat = GetCatNode(e.Node.Text);
				cat.Expand();
				e.Node.Parent.Nodes.Remove(e.Node);
			}
		}

		/// <summary>
		/// Follows only the primary selected node; biDelete still skips anything that is not an
		/// item in a multi-selection.
		/// </summary>
		private void tree_AfterSelect(object sender, System.EventArgs e)
		{
			tiDelete.Enabled = (tree.SelectedNode is CMEditForm.ItemNode);
		}

		#endregion

		#region DragDrop

		/// <summary>
		/// Drag state: the source category is set when a drag starts, the targets are set during
		/// DragOver, and all three are cleared after DoDragDrop returns.
		/// </summary>
		CatNode ddCatNode;
		CatNode ddTargetCatNode;
		ItemNode ddTargetItemNode;
		/// <summary>
		/// In Categorized view, a drop on a category lands on the node itself with 1-pixel edges,
		/// while items take above or below drops with edges a quarter of the node height; with the
		/// 17-pixel item height, that is 4 pixels. In Ordered view categories refuse drops.
		/// </summary>
		private void tracker_QueryAllowedPositionsForNode(object sender, QueryAllowedPositionsEventArgs e)
		{
			if (this.viewMode == CMEditForm.ViewMode.Categorized)
			{
				if (e.HighlightNode is CMEditForm.CatNode)
				{
					e.AllowedPositions = TreeViewDropPositions.OnNode;
					this.tracker.EdgeSensitivityOnTop = 1;
					this.tracker.EdgeSensitivityAtBottom = 1;
				}
				else if (e.HighlightNode is CMEditForm.ItemNode)
				{
					e.AllowedPositions = TreeViewDropPositions.AboveNode | TreeViewDropPositions.BelowNode;
					this.tracker.EdgeSensitivityOnTop = e.HighlightNode.Bounds.Height / 4;
					this.tracker.EdgeSensitivityAtBottom = e.HighlightNode.Bounds.Height / 4;
				}
			}
			else
			{
				if (e.HighlightNode is CMEditForm.CatNode)
				{
					e.AllowedPositions = TreeViewDropPositions.None;
					this.tracker.EdgeSensitivityOnTop = 1;
					this.tracker.EdgeSensitivityAtBottom = 1;
				}
				else if (e.HighlightNode is CMEditForm.ItemNode)
				{
					e.AllowedPositions = TreeViewDropPositions.AboveNode | TreeViewDropPositions.BelowNode;
					this.tracker.EdgeSensitivityOnTop = e.HighlightNode.Bounds.Height / 4;
					this.tracker.EdgeSensitivityAtBottom = e.HighlightNode.Bounds.Height / 4;
				}
			}
		}

		/// <summary>
		/// A drag starts only when every selected node is an ItemNode that allows category change
		/// and all share one CatNode parent; Ordered view also needs a single node. Items at the
		/// root have no CatNode parent and cannot be dragged. DoDragDrop blocks until the drop
		/// ends, so the finally block clears state only after the drag is over.
		/// </summary>
		private void tree_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
		{
			try
			{
				TreeNodeAdv[] selectedItems = e.Item as TreeNodeAdv[];
				CatNode catNode = null;
				if (selectedItems != null && selectedItems.Length > 0)
				{
					if (this.viewMode == ViewMode.Ordered && selectedItems.Length != 1)
						return;

					for (int i = 0; i < selectedItems.Length; i++)
					{
						ItemNode node = selectedItems[i] as ItemNode;

						if (node == null)
							return;

						if (!node.CanChangeCategory)
							return;

						if (catNode == null)
							catNode = node.Parent as CatNode;
						if (catNode != node.Parent)
							return;
					}

					if (catNode == null)
						return;

					this.ddCatNode = catNode;
					tree.DoDragDrop(selectedItems, DragDropEffects.Move);
				}
			}
			finally
			{
				this.ddCatNode = null;
				this.ddTargetCatNode = null;
				this.ddTargetItemNode = null;
			}
		}

		private void tree_QueryContinueDrag(object sender, System.Windows.Forms.QueryContinueDragEventArgs e)
		{
			if (e.EscapePressed)
				e.Action = DragAction.Cancel;
		}

		private void tree_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// Drag coordinates arrive in screen space and must be converted before hit testing.
			Point pt = this.tree.PointToClient(new Point(e.X, e.Y));
			if (e.Data.GetDataPresent(typeof(TreeNodeAdv[])))
			{
				TreeNodeAdv nodeAt = this.tree.GetNodeAtPoint(pt);
				// The target is the hovered category, or the category of the hovered item, and it
				// must differ from the source category.
				if (this.viewMode == ViewMode.Categorized)
				{
					CatNode catNode = null;

					if (nodeAt is CMEditForm.ItemNode)
						catNode = nodeAt.Parent as CMEditForm.CatNode;
					if (catNode == null)
						catNode = nodeAt as CMEditForm.CatNode;

					if (catNode != null && catNode != this.ddCatNode)
					{
						this.ddTargetCatNode = catNode;
						e.Effect = DragDropEffects.Move;
						tracker.SetHighlightNode(catNode, pt);
						return;
					}
				}
				else
				{
					// The target must be an item other than the single dragged one.
					if (nodeAt is ItemNode)
					{
						TreeNodeAdv[] selectedItems = e.Data.GetData(typeof(TreeNodeAdv[])) as TreeNodeAdv[];
						if (selectedItems.Length == 1 && selectedItems[0] is ItemNode && nodeAt != selectedItems[0])
						{
							this.ddTargetItemNode = (ItemNode)nodeAt;
							e.Effect = DragDropEffects.Move;
							tracker.SetHighlightNode(nodeAt, pt);
							return;
						}
					}
				}
			}

			// Anything else refuses the drop and clears both the targets and the highlight.
			this.ddTargetCatNode = null;
			this.ddTargetItemNode = null;
			e.Effect = DragDropEffects.None;
			tracker.SetHighlightNode(null, Point.Empty);
		}

		/// <summary>
		/// A Categorized drop sets each draggable item's category to the target's text. An Ordered
		/// drop moves the item before the target when the tracker reports AboveNode, and passes
		/// false otherwise. Both cases rebuild the tree.
		/// </summary>
		private void tree_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			if (this.viewMode == ViewMode.Categorized)
			{
				if (this.ddTargetCatNode != null && e.Data.GetDataPresent(typeof(TreeNodeAdv[])))
				{
					TreeNodeAdv[] selectedItems = e.Data.GetData(typeof(TreeNodeAdv[])) as TreeNodeAdv[];

					for (int i = 0; i < selectedItems.Length; i++)
					{
						ItemNode node = selectedItems[i] as ItemNode;

						if (node != null && node.CanChangeCategory)
							node.Category = this.ddTargetCatNode.Text;
					}
					this.ScanItems();
				}
			}
			else
			{
				if (this.ddTargetItemNode != null && e.Data.GetDataPresent(typeof(TreeNodeAdv[])))
				{
					TreeNodeAdv[] selectedItems = e.Data.GetData(typeof(TreeNodeAdv[])) as TreeNodeAdv[];

					for (int i = 0; i < selectedItems.Length; i++)
					{
						ItemNode node = selectedItems[i] as ItemNode;

						if (node != null)
						{
							try
							{
								cmObjectOrdered.MoveItem(node.Item, this.ddTargetItemNode.Item, this.tracker.DropPosition == TreeViewDropPositions.AboveNode);
							}
							catch (Exception ex)
							{
								VLog.Error("CMEdit", "Could not move item", ex, VPopup.Show);
							}
						}
					}
					this.ScanItems();
				}
			}

			this.tracker.SetHighlightNode(null, Point.Empty);
		}

		#endregion

		#endregion

		#region Misc

		/// <summary>
		/// None is the value before AdjustView first runs.
		/// </summary>
		private enum ViewPage
		{
			None,
			Input,
			Output
		}

		private enum ViewMode
		{
			Categorized,
			Ordered
		}

		/// <summary>
		/// Acts only on IVComponent objects: if one is sited in a VScene, the scene is flagged as
		/// needing a save, and editors are told to refresh it. Other objects are ignored.
		/// </summary>
		private static void OnModified(object obj)
		{
			if (obj is IVComponent)
			{
				VScene scene = ((IVComponent)obj).Site as VScene;
				if (scene != null)
					scene.NeedSave = true;

				VDesigner.NotifyEditors(null, EditorServiceType.Refresh, obj);
			}
		}

		#endregion
	}
}
