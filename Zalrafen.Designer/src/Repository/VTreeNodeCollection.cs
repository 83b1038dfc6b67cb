using System.Collections;

namespace Zalrafen.Repository
{
	/// <summary>
	/// The child nodes of a <see cref="VTreeNode"/>, or the top level of a <see cref="VTreeView"/>
	/// (no parent). A change repaints the tree and raises its TreeViewModified, unless an update
	/// (BeginUpdate) is open.
	/// </summary>
	public class VTreeNodeCollection : IEnumerable
	{
		private readonly VTreeView treeView;
		private readonly VTreeNode parent;
		private readonly ArrayList list = new ArrayList();

		public VTreeNodeCollection(VTreeView treeView, VTreeNode parent)
		{
			this.treeView = treeView;
			this.parent = parent;
		}

		public VTreeNode Parent
		{
			get { return this.parent; }
		}

		/// <summary>The top level of the tree.</summary>
		public bool IsRoot
		{
			get { return this.parent == null; }
		}

		public int Count
		{
			get { return this.list.Count; }
		}

		public VTreeNode this[int index]
		{
			get { return (VTreeNode)this.list[index]; }
		}

		public VTreeNode Add(string text)
		{
			VTreeNode node = new VTreeNode(this.treeView, text);
			this.Add(node);
			return node;
		}

		public int Add(VTreeNode node)
		{
			int index = this.list.Add(node);
			this.Modified();
			return index;
		}

		public void InsertAt(VTreeNode node, int index)
		{
			this.list.Insert(index, node);
			this.Modified();
		}

		public int IndexOf(VTreeNode node)
		{
			return this.list.IndexOf(node);
		}

		public void Remove(VTreeNode node)
		{
			int index = this.list.IndexOf(node);
			if (index >= 0)
				this.RemoveAt(index);
		}

		public void RemoveAt(int index)
		{
			this.list.RemoveAt(index);
			this.Modified();
		}

		public void Clear()
		{
			this.list.Clear();
			this.Modified();
		}

		public IEnumerator GetEnumerator()
		{
			return this.list.GetEnumerator();
		}

		private void Modified()
		{
			if (this.treeView != null)
			{
				this.treeView.BeginUpdate();
				this.treeView.EndUpdate();
			}
		}
	}
}
