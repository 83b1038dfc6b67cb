using System.Drawing;

namespace Zalrafen.Repository
{
	public delegate void VTreeNodeHandler(VTreeNodeCollection nodes,VTreeNode node,int index);

	/// <summary>
	/// A box in a <see cref="VTreeView"/>: its text, colours, collapsed state and child nodes. The
	/// view sets BoxRect and RealBox while painting and hit-tests against them.
	/// </summary>
	public class VTreeNode
	{
		private VTreeView treeView;
		private string text;
		private bool collapsed;
		private Color backColor = Color.Empty;
		private VTreeNodeCollection nodes;

		/// <summary>Box of the last paint, in tree coordinates (before pan and frame offset).</summary>
		public Rectangle BoxRect;
		/// <summary>Box of the last paint, in the control's client coordinates.</summary>
		public Rectangle RealBox;

		public VTreeNode(VTreeView treeView, string text)
		{
			this.treeView = treeView;
			this.text = text;
			this.nodes = new VTreeNodeCollection(treeView, this);
		}

		public VTreeView TreeView
		{
			get { return this.treeView; }
		}

		public VTreeNodeCollection Nodes
		{
			get { return this.nodes; }
		}

		public string Text
		{
			get { return this.text; }
			set
			{
				this.text = value;
				this.Modified();
			}
		}

		public Color BackColor
		{
			get { return this.backColor; }
			set
			{
				this.backColor = value;
				this.Modified();
			}
		}

		public bool Collapsed
		{
			get { return this.collapsed; }
			set
			{
				if (this.collapsed != value)
				{
					this.collapsed = value;
					this.OnCollapsedChanged();
				}
			}
		}

		protected virtual void OnCollapsedChanged()
		{
			this.Modified();
		}

		/// <summary>Colour of the box and text; the tree's fore colour unless overridden.</summary>
		public virtual Color GetForeColor()
		{
			return this.treeView != null ? this.treeView.ForeColor : Color.Black;
		}

		internal void Modified()
		{
			if (this.treeView != null)
			{
				this.treeView.BeginUpdate();
				this.treeView.EndUpdate();
			}
		}

		public override string ToString()
		{
			return this.text;
		}
	}
}
