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

		public bool Contains(TreeNodeAdv node)
		{
			return list.Contains(node);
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

		public Color TextColor
		{
			get { return ForeColor; }
			set { ForeColor = value; }
		}

		/// <summary>On a LoadOnDemand tree a childless node gets an empty stand-in child, so that it can be expanded.</summary>
		internal void ShowPlaceholder()
		{
			TreeViewAdv tree = TreeView as TreeViewAdv;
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

		public new event EventHandler AfterSelect;
		public new event TreeViewAdvCancelableNodeEventHandler BeforeExpand;
		public event TreeViewAdvBeforeEditEventHandler BeforeEdit;
		public event TreeNodeAdvEditEventHandler NodeEditorValidated;

		protected override void OnAfterSelect(TreeViewEventArgs e)
		{
			base.OnAfterSelect(e);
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
			if (LoadOnDemand && node.Nodes.Count == 0)
			{
				node.Nodes.RemovePlaceholder();
				e.Cancel = true;
			}
		}

		protected override void OnBeforeLabelEdit(NodeLabelEditEventArgs e)
		{
			base.OnBeforeLabelEdit(e);
			TreeNodeAdv node = e.Node as TreeNodeAdv;
			if (node == null || BeforeEdit == null)
				return;
			var args = new TreeNodeAdvBeforeEditEventArgs(node);
			BeforeEdit(this, args);
			e.CancelEdit = args.Cancel;
		}

		protected override void OnAfterLabelEdit(NodeLabelEditEventArgs e)
		{
			base.OnAfterLabelEdit(e);
			TreeNodeAdv node = e.Node as TreeNodeAdv;
			// A null label means the edit was left unchanged.
			if (node == null || e.CancelEdit || e.Label == null)
				return;
			node.Text = e.Label;
			if (NodeEditorValidated != null)
				NodeEditorValidated(this, new TreeNodeAdvEditEventArgs(node, e.Label));
		}

		public void BeginInit() { BeginUpdate(); }
		public void EndInit() { EndUpdate(); }
	}
}
