// Stand-in for Syncfusion's TreeViewAdv and TreeNodeAdv (Syncfusion.Tools.Windows), which no registry
// serves: a WinForms TreeView whose nodes are kept in TreeNodeAdvCollection lists that report their
// changes. With LoadOnDemand, a node without children shows an expander and gets BeforeExpand, so
// its children can be added then. Only the members the project calls.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools
{
	public class TreeNodeAdvStyleInfo
	{
		public bool EnsureDefaultOptionedChild { get; set; }
		public bool ThemesEnabled { get; set; }
		public bool ShowCheckBox { get; set; }
		public bool ShowOptionButton { get; set; }
		public bool ShowPlusMinus { get; set; }

		Font font;
		Color textColor;
		/// <summary>The node whose look this style sets (TreeNodeAdv.NodeStyle).</summary>
		internal TreeNodeAdv Owner;

		public Font Font
		{
			get { return Owner != null ? Owner.Font : font; }
			set { if (Owner != null) Owner.Font = value; else font = value; }
		}

		public Color TextColor
		{
			get { return Owner != null ? Owner.TextColor : textColor; }
			set { if (Owner != null) Owner.TextColor = value; else textColor = value; }
		}
	}

	public class StyleNamePair
	{
		public StyleNamePair(string name, TreeNodeAdvStyleInfo style)
		{
			Name = name;
			Style = style;
		}

		public string Name { get; private set; }
		public TreeNodeAdvStyleInfo Style { get; private set; }
	}

	public class StyleNamePairCollection : CollectionBase
	{
		public void AddRange(StyleNamePair[] pairs)
		{
			foreach (StyleNamePair p in pairs)
				List.Add(p);
		}
	}

	/// <summary>The node list of a tree or of a node; Add and Remove update the TreeView as well.</summary>
	public class TreeNodeAdvCollection : IEnumerable
	{
		readonly ArrayList list = new ArrayList();
		readonly TreeNodeCollection view;

		internal TreeNodeAdvCollection(TreeNodeCollection view)
		{
			this.view = view;
		}

		public event CollectionChangeEventHandler CollectionChanged;

		public int Count { get { return list.Count; } }

		public TreeNodeAdv this[int index] { get { return (TreeNodeAdv)list[index]; } }

		public int Add(TreeNodeAdv node)
		{
			RemovePlaceholder();
			list.Add(node);
			view.Add(node);
			node.ShowPlaceholder();
			OnChanged(CollectionChangeAction.Add, node);
			return list.Count - 1;
		}

		public void Remove(TreeNodeAdv node)
		{
			if (!list.Contains(node))
				return;
			list.Remove(node);
			view.Remove(node);
			OnChanged(CollectionChangeAction.Remove, node);
		}

		public void RemoveAt(int index)
		{
			Remove(this[index]);
		}

		public void Clear()
		{
			foreach (TreeNodeAdv node in GetEnumerableCopy())
				Remove(node);
			view.Clear();
		}

		/// <summary>Sorts the nodes by their text.</summary>
		public void Sort()
		{
			Sort(new TextComparer());
		}

		/// <summary>Sorts the nodes by their own order where they have one (IComparable), else by text.</summary>
		public void Sort(SortOrder order)
		{
			Sort(new NodeComparer(order == SortOrder.Descending));
		}

		void Sort(IComparer comparer)
		{
			list.Sort(comparer);
			TreeView tree = list.Count > 0 ? ((TreeNodeAdv)list[0]).TreeView : null;
			if (tree != null)
				tree.BeginUpdate();
			view.Clear();
			foreach (TreeNodeAdv node in list)
				view.Add(node);
			if (tree != null)
				tree.EndUpdate();
		}

		ArrayList GetEnumerableCopy() { return (ArrayList)list.Clone(); }

		class TextComparer : IComparer
		{
			public int Compare(object x, object y) { return string.Compare(((TreeNode)x).Text, ((TreeNode)y).Text, StringComparison.CurrentCulture); }
		}

		class NodeComparer : IComparer
		{
			readonly bool descending;
			public NodeComparer(bool descending) { this.descending = descending; }
			public int Compare(object x, object y)
			{
				IComparable c = x as IComparable;
				int r = c != null ? c.CompareTo(y) : new TextComparer().Compare(x, y);
				return descending ? -r : r;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return ((ArrayList)list.Clone()).GetEnumerator();
		}

		internal void RemovePlaceholder()
		{
			for (int i = view.Count - 1; i >= 0; i--)
				if (!(view[i] is TreeNodeAdv))
					view.RemoveAt(i);
		}

		void OnChanged(CollectionChangeAction action, TreeNodeAdv node)
		{
			if (CollectionChanged != null)
				CollectionChanged(this, new CollectionChangeEventArgs(action, node));
		}
	}

	public class TreeNodeAdv : TreeNode
	{
		TreeNodeAdvCollection nodes;

		public TreeNodeAdv() : this("") { }

		public TreeNodeAdv(string text) : base(text)
		{
			nodes = new TreeNodeAdvCollection(base.Nodes);
		}

		public new TreeNodeAdvCollection Nodes { get { return nodes; } }

		public new TreeNodeAdv Parent { get { return base.Parent as TreeNodeAdv; } }

		TreeViewAdv treeView;

		/// <summary>The tree showing the node; may be set before the node is added to it.</summary>
		public new TreeViewAdv TreeView { get { return base.TreeView as TreeViewAdv ?? treeView; } set { treeView = value; } }

		/// <summary>Whether the node is expanded; setting it expands or collapses the node.</summary>
		public bool Expanded
		{
			get { return IsExpanded; }
			set { if (value) Expand(); else Collapse(); }
		}

		int[] leftImageIndices;

		/// <summary>Images left of the text, from the tree's LeftImageList; the first one is shown.</summary>
		public int[] LeftImageIndices
		{
			get { return leftImageIndices; }
			set
			{
				leftImageIndices = value;
				ImageIndex = SelectedImageIndex = value != null && value.Length > 0 ? value[0] : -1;
			}
		}

		/// <summary>The node's own font, else its tree's; a node in no tree yet has the default font.</summary>
		public Font Font
		{
			get { return NodeFont ?? (TreeView != null ? TreeView.Font : Control.DefaultFont); }
			set { NodeFont = value; }
		}

		/// <summary>Set once the node was expanded for the first time.</summary>
		public bool ExpandedOnce { get; set; }

		CheckState checkState;

		/// <summary>Checked, unchecked or indeterminate (shown as checked); a change calls OnCheckStateChanged.</summary>
		public CheckState CheckState
		{
			get { return checkState; }
			set
			{
				if (checkState == value)
					return;
				checkState = value;
				Checked = value != CheckState.Unchecked;
				OnCheckStateChanged(EventArgs.Empty);
			}
		}

		protected virtual void OnCheckStateChanged(EventArgs e) { }

		public void BringIntoView() { EnsureVisible(); }

		/// <summary>Goes back to the tree's font.</summary>
		public void ResetFont() { NodeFont = null; }

		TreeNodeAdvStyleInfo nodeStyle;
		/// <summary>The node's own style: its font and text colour.</summary>
		public TreeNodeAdvStyleInfo NodeStyle
		{
			get { return nodeStyle ?? (nodeStyle = new TreeNodeAdvStyleInfo { Owner = this }); }
		}

		bool enabled = true;
		/// <summary>A disabled node is drawn grey and can be neither selected nor checked.</summary>
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				if (enabled == value)
					return;
				enabled = value;
				if (value)
					ForeColor = enabledForeColor;
				else
				{
					enabledForeColor = ForeColor;
					ForeColor = SystemColors.GrayText;
				}
			}
		}
		Color enabledForeColor;

		bool showPlusMinus;
		/// <summary>Shows an expander even before the node has children, so that they can be added on BeforeExpand.</summary>
		public bool ShowPlusMinus
		{
			get { return showPlusMinus; }
			set
			{
				showPlusMinus = value;
				if (value && nodes.Count == 0 && base.Nodes.Count == 0)
					base.Nodes.Add(new TreeNode(""));
			}
		}

		public Color TextColor
		{
			get { return ForeColor; }
			set { ForeColor = value; }
		}

		/// <summary>On a LoadOnDemand tree a childless node gets an empty stand-in child, so that it can be expanded.</summary>
		internal void ShowPlaceholder()
		{
			TreeViewAdv tree = TreeView;
			if (tree != null && tree.LoadOnDemand && nodes.Count == 0 && base.Nodes.Count == 0)
				base.Nodes.Add(new TreeNode(""));
		}
	}

	public class TreeViewAdvCancelableNodeEventArgs : CancelEventArgs
	{
		public TreeViewAdvCancelableNodeEventArgs(TreeNodeAdv node) { Node = node; }
		public TreeNodeAdv Node { get; private set; }
	}

	public class TreeNodeAdvBeforeEditEventArgs : CancelEventArgs
	{
		public TreeNodeAdvBeforeEditEventArgs(TreeNodeAdv node) { Node = node; }
		public TreeNodeAdv Node { get; private set; }
	}

	public class TreeNodeAdvEditEventArgs : EventArgs
	{
		public TreeNodeAdvEditEventArgs(TreeNodeAdv node, string label) { Node = node; Label = label; }
		public TreeNodeAdv Node { get; private set; }
		public string Label { get; private set; }
	}

	public delegate void TreeViewAdvCancelableNodeEventHandler(object sender, TreeViewAdvCancelableNodeEventArgs e);
	public delegate void TreeViewAdvBeforeEditEventHandler(object sender, TreeNodeAdvBeforeEditEventArgs e);
	public delegate void TreeNodeAdvEditEventHandler(object sender, TreeNodeAdvEditEventArgs e);

	public class TreeViewAdv : TreeView, ISupportInitialize
	{
		readonly TreeNodeAdvCollection nodes;
		readonly StyleNamePairCollection baseStylePairs = new StyleNamePairCollection();
		readonly Label helpTextControl = new Label();
		readonly Label toolTipControl = new Label();

		public TreeViewAdv()
		{
			nodes = new TreeNodeAdvCollection(base.Nodes);
		}

		public new TreeNodeAdvCollection Nodes { get { return nodes; } }

		public new TreeNodeAdv SelectedNode
		{
			get { return base.SelectedNode as TreeNodeAdv; }
			set { base.SelectedNode = value; }
		}

		public StyleNamePairCollection BaseStylePairs { get { return baseStylePairs; } }
		public Label HelpTextControl { get { return helpTextControl; } }
		public Label ToolTipControl { get { return toolTipControl; } }
		public bool LoadOnDemand { get; set; }
		public bool ThemesEnabled { get; set; }

		readonly SelectedNodesCollection selectedNodes = new SelectedNodesCollection();
		TreeNodeAdv editNode;
		bool escaped;
		bool ownerDrawNodes, ownerDrawNodesBackground;

		public bool ShowCheckBoxes { get { return CheckBoxes; } set { CheckBoxes = value; } }
		public SelectedNodesCollection SelectedNodes { get { return selectedNodes; } }
		public TreeSelectionMode SelectionMode { get; set; }
		public Color SelectedNodeForeColor { get; set; }
		public Syncfusion.Drawing.BrushInfo SelectedNodeBackground { get; set; }
		public Color InactiveSelectedNodeForeColor { get; set; }
		public Syncfusion.Drawing.BrushInfo InactiveSelectedNodeBackground { get; set; }
		public int GutterSpace { get; set; }
		public bool Office2007ScrollBars { get; set; }
		public Syncfusion.Windows.Forms.Office2007ColorScheme Office2007ScrollBarsColorScheme { get; set; }
		public System.Drawing.Drawing2D.DashStyle LineStyle { get; set; }
		public bool IgnoreThemeBackground { get; set; }
		public Syncfusion.Windows.Forms.AccelerateScrollingBehavior AccelerateScrolling { get; set; }
		public bool TransparentControls { get; set; }
		public bool KeepDottedSelection { get; set; }
		public bool DragOnText { get; set; }
		/// <summary>Images shown left of the nodes; the stand-in shows them as the node images.</summary>
		public ImageList LeftImageList { get { return ImageList; } set { ImageList = value; } }

		/// <summary>With this set, BeforeNodePaint and AfterNodePaint draw the nodes.</summary>
		public bool OwnerDrawNodes
		{
			get { return ownerDrawNodes; }
			set { ownerDrawNodes = value; UpdateDrawMode(); }
		}

		/// <summary>With this set, NodeBackgroundPaint paints the rows.</summary>
		public bool OwnerDrawNodesBackground
		{
			get { return ownerDrawNodesBackground; }
			set { ownerDrawNodesBackground = value; UpdateDrawMode(); }
		}

		public event TreeNodeAdvPaintEventHandler BeforeNodePaint;
		public event TreeNodeAdvPaintEventHandler AfterNodePaint;
		public event TreeNodeAdvPaintBackgroundEventHandler NodeBackgroundPaint;
		public event TreeNodeAdvCancelableEditEventHandler NodeEditorValidating;
		public new event TreeViewAdvBeforeCheckEventHandler BeforeCheck;
		public new event TreeNodeAdvEventHandler AfterCheck;

		public TreeNodeAdv GetNodeAtPoint(Point point) { return GetNodeAt(point) as TreeNodeAdv; }

		/// <summary>Starts the label edit of a node (label editing is switched on for it).</summary>
		public void BeginEdit(TreeNodeAdv node)
		{
			LabelEdit = true;
			node.BeginEdit();
		}

		/// <summary>Ends the label edit of the node being edited, keeping or dropping the new text.</summary>
		public virtual void EndEdit(bool cancel)
		{
			TreeNodeAdv node = editNode;
			editNode = null;
			if (node != null && node.IsEditing)
				node.EndEdit(cancel);
		}

		protected virtual void OnBeforeEdit(TreeNodeAdvBeforeEditEventArgs e)
		{
			editNode = e.Node;
			if (BeforeEdit != null)
				BeforeEdit(this, e);
		}

		protected override void OnBeforeCheck(TreeViewCancelEventArgs e)
		{
			base.OnBeforeCheck(e);
			TreeNodeAdv node = e.Node as TreeNodeAdv;
			if (node != null && !node.Enabled && e.Action != TreeViewAction.Unknown)
			{
				e.Cancel = true;
				return;
			}
			if (node == null || BeforeCheck == null)
				return;
			var args = new TreeNodeAdvBeforeCheckEventArgs(node, node.Checked ? CheckState.Unchecked : CheckState.Checked);
			BeforeCheck(this, args);
			e.Cancel = args.Cancel;
		}

		protected override void OnAfterCheck(TreeViewEventArgs e)
		{
			base.OnAfterCheck(e);
			TreeNodeAdv node = e.Node as TreeNodeAdv;
			// A click on the box toggles Checked: the node's CheckState follows.
			if (node != null && node.Checked != (node.CheckState != CheckState.Unchecked))
				node.CheckState = node.Checked ? CheckState.Checked : CheckState.Unchecked;
			if (node != null && AfterCheck != null)
				AfterCheck(this, new TreeNodeAdvEventArgs(node));
		}

		protected override void OnAfterExpand(TreeViewEventArgs e)
		{
			base.OnAfterExpand(e);
			TreeNodeAdv node = e.Node as TreeNodeAdv;
			if (node != null)
				node.ExpandedOnce = true;
		}

		void UpdateDrawMode()
		{
			DrawMode = ownerDrawNodes || ownerDrawNodesBackground ? TreeViewDrawMode.OwnerDrawText : TreeViewDrawMode.Normal;
		}

		/// <summary>Paints a node: background by NodeBackgroundPaint, text by BeforeNodePaint, or the default look.</summary>
		protected override void OnDrawNode(DrawTreeNodeEventArgs e)
		{
			base.OnDrawNode(e);
			TreeNodeAdv node = e.Node as TreeNodeAdv;
			if (node == null || e.Bounds.IsEmpty)
			{
				e.DrawDefault = true;
				return;
			}
			bool selected = (e.State & TreeNodeStates.Selected) != 0 || selectedNodes.Contains(node);
			var row = new Rectangle(e.Bounds.X, e.Bounds.Y, ClientSize.Width - e.Bounds.X, e.Bounds.Height);
			var bg = new TreeNodeAdvPaintBackgroundEventArgs(node, e.Graphics, row, selected);
			if (ownerDrawNodesBackground && NodeBackgroundPaint != null)
				NodeBackgroundPaint(this, bg);
			if (!bg.Handled)
			{
				Syncfusion.Drawing.BrushInfo fill = selected ? (Focused ? SelectedNodeBackground : InactiveSelectedNodeBackground) : null;
				if (fill != null)
					Syncfusion.Drawing.BrushPaint.FillRectangle(e.Graphics, e.Bounds, fill);
				else
					using (var b = new SolidBrush(selected ? SystemColors.Highlight : BackColor))
						e.Graphics.FillRectangle(b, e.Bounds);
			}
			Color selectedFore = SelectedNodeForeColor.IsEmpty ? SystemColors.HighlightText : SelectedNodeForeColor;
			var paint = new TreeNodeAdvPaintEventArgs(node, e.Graphics, e.Bounds, selected, node.ForeColor.IsEmpty ? ForeColor : node.ForeColor, selectedFore);
			if (ownerDrawNodes && BeforeNodePaint != null)
				BeforeNodePaint(this, paint);
			if (!paint.Handled && !(ownerDrawNodes && BeforeNodePaint != null))
				TextRenderer.DrawText(e.Graphics, node.Text, node.Font ?? Font, e.Bounds, selected ? paint.DefaultSelectedForeColor : paint.DefaultForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
			if (ownerDrawNodes && AfterNodePaint != null)
				AfterNodePaint(this, paint);
		}

		public new event EventHandler AfterSelect;
		public new event TreeViewAdvCancelableNodeEventHandler BeforeExpand;
		public event TreeViewAdvBeforeEditEventHandler BeforeEdit;
		public event TreeNodeAdvEditEventHandler NodeEditorValidated;

		protected override void OnAfterSelect(TreeViewEventArgs e)
		{
			base.OnAfterSelect(e);
			TreeNodeAdv selected = e.Node as TreeNodeAdv;
			bool multi = SelectionMode != TreeSelectionMode.Single && (ModifierKeys & Keys.Control) != 0;
			if (!multi)
				selectedNodes.Clear();
			if (selected != null)
			{
				if (multi && selectedNodes.Contains(selected))
					selectedNodes.Remove(selected);
				else
					selectedNodes.Add(selected);
			}
			if (AfterSelect != null)
				AfterSelect(this, EventArgs.Empty);
		}

		protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
		{
			base.OnBeforeExpand(e);
			TreeNodeAdv node = e.Node as TreeNodeAdv;
			if (node == null || e.Cancel)
				return;
			var args = new TreeViewAdvCancelableNodeEventArgs(node);
			if (BeforeExpand != null)
				BeforeExpand(this, args);
			e.Cancel = args.Cancel;
			// A node that got no children on demand loses its stand-in child and stays closed.
			if ((LoadOnDemand || node.ShowPlusMinus) && node.Nodes.Count == 0)
			{
				node.Nodes.RemovePlaceholder();
				e.Cancel = true;
			}
		}

		protected override void OnBeforeLabelEdit(NodeLabelEditEventArgs e)
		{
			base.OnBeforeLabelEdit(e);
			TreeNodeAdv node = e.Node as TreeNodeAdv;
			if (node == null)
				return;
			var args = new TreeNodeAdvBeforeEditEventArgs(node);
			OnBeforeEdit(args);
			e.CancelEdit = args.Cancel;
		}

		/// <summary>Notes whether the key the label editor gets is Escape (WM_KEYDOWN), before that key ends the edit.</summary>
		protected override bool ProcessKeyPreview(ref Message m)
		{
			if (m.Msg == 0x100)
				escaped = (Keys)(int)m.WParam == Keys.Escape;
			return base.ProcessKeyPreview(ref m);
		}

		protected override void OnAfterLabelEdit(NodeLabelEditEventArgs e)
		{
			base.OnAfterLabelEdit(e);
			TreeNodeAdv node = e.Node as TreeNodeAdv;
			bool cancelled = escaped;
			escaped = false;
			editNode = null;
			if (node == null || e.CancelEdit)
				return;
			// WinForms gives a null label for Escape and for an unchanged Enter: Escape cancels, Enter commits the text.
			if (cancelled)
			{
				EndEdit(true);
				return;
			}
			string label = e.Label ?? node.Text;
			if (NodeEditorValidating != null)
			{
				var validating = new TreeNodeAdvCancelableEditEventArgs(node, label);
				NodeEditorValidating(this, validating);
				if (validating.Cancel)
				{
					e.CancelEdit = true;
					if (validating.ContinueEditing)
						BeginInvoke((MethodInvoker)node.BeginEdit);
					return;
				}
			}
			node.Text = label;
			if (NodeEditorValidated != null)
				NodeEditorValidated(this, new TreeNodeAdvEditEventArgs(node, label));
			EndEdit(false);
		}

		public void BeginInit() { BeginUpdate(); }
		public void EndInit() { EndUpdate(); }
	}

	/// <summary>The selected nodes of a tree; more than one with a multiple SelectionMode and Ctrl held.</summary>
	public class SelectedNodesCollection : IEnumerable
	{
		readonly ArrayList list = new ArrayList();

		public int Count { get { return list.Count; } }
		public bool Contains(TreeNodeAdv node) { return list.Contains(node); }
		public void Add(TreeNodeAdv node) { if (!list.Contains(node)) list.Add(node); }
		public void Remove(TreeNodeAdv node) { list.Remove(node); }
		public void Clear() { list.Clear(); }
		public IEnumerator GetEnumerator() { return ((ArrayList)list.Clone()).GetEnumerator(); }
	}
}
