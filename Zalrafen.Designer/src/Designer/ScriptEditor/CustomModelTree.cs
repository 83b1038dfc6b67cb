/*
 * Shows a script's input or output items as a tree grouped by category, and keeps the item list
 * and the tree nodes in step. SetScriptItems keeps a reference to a caller-owned list and builds
 * one CategoryNode per distinct category for the named input/output items whose IsOutput matches
 * IsOutputPage. Adding, deleting, renaming and drag-moving then change both the list and the
 * nodes, and each change raises ScriptItemsModified. IsOutputPage takes effect only on the next
 * SetScriptItems or RefreshItems, because the filter is applied only there.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Script;

namespace Zalrafen.Designer.ScriptEditor
{
	public class CustomModelTree : UserControl
	{
		/// <summary>
		/// These serve as lastNames keys when a method item (input) or an event item (output) is
		/// renamed.
		/// </summary>
		private static Type	EVENT = typeof (EventInfo);
		private static Type	METHOD = typeof (MethodInfo);

		/// <summary>
		/// Image indexes that ItemNode picks by item kind and property type; they must match
		/// entries in the ImageList assigned to the control.
		/// </summary>
		private const int	NODE_PROPERTY_OBJECT = 41;
		private const int	NODE_PROPERTY_STRING = 47;
		private const int	NODE_PROPERTY_BOOL = 48;
		private const int	NODE_PROPERTY_FLOAT = 49;
		private const int	NODE_PROPERTY_INT = 50;
		private const int	NODE_PROPERTY_MATRIX = 51;
		private const int	NODE_METHOD = 52;
		private const int	NODE_EVENT = 53;


		/// <summary>
		/// Holds the last name used per type tag, so AddItem numbers new items after it;
		/// SetScriptItems clears it.
		/// </summary>
		private Dictionary <object, string>	lastNames = new Dictionary <object, string> ();
		/// <summary>
		/// Maps category text to its node; tree_AfterLabelEdit re-keys it on rename so keys keep
		/// matching node Text.
		/// </summary>
		private Dictionary <string, CategoryNode>
						categories = new Dictionary <string, CategoryNode> ();

		private EventHandler	onModified;
		private string			scriptItemFormat;
		private List <ScriptItem>
								scriptItems;
		private bool			isOutputPage;

		public event EventHandler	ScriptItemsModified
		{
			add		{ onModified += value; }
			remove	{ onModified -= value; }
		}

		void OnScriptItemsModified()
		{
			if (onModified != null)
				onModified (this, EventArgs.Empty);
		}

		public ImageList	ImageList
		{
			get	{ return tree.ImageList; }
			set	{ tree.ImageList = value; }
		}

		public void SetScriptItems (List <ScriptItem> scriptItems, string scriptItemFormat)
		{
			// The list is stored by reference, so AddItem and DeleteItem change the caller's list
			// in place.
			this.scriptItems = scriptItems;
			this.scriptItemFormat = scriptItemFormat;

			lastNames.Clear ();
			categories.Clear ();

			// BeginUpdate stops repainting while nodes are rebuilt; the finally block makes sure
			// EndUpdate runs even if building throws.
			tree.BeginUpdate ();
			tree.Nodes.Clear ();
			try
			{
				// With a null list the tree stays empty, and the editing methods return early.
				if (scriptItems != null)
					foreach (ScriptItem item in scriptItems)
					{
						ScriptNamedInputOutputItem	namedItem = item as ScriptNamedInputOutputItem;

						if (namedItem != null && namedItem.IsOutput == isOutputPage)
						{
							string	category = namedItem.Category;

							// A null or empty category is shown under "Script".
							if (category == null || category == "")
								category = "Script";

							CategoryNode	cat;

							if (!categories.TryGetValue (category, out cat))
							{
								cat = new CategoryNode (category);
								categories.Add (category, cat);
								tree.Nodes.Add (cat);
							}

							ItemNode	node = new ItemNode (namedItem);
							cat.Nodes.Add (node);
							
							if (!cat.IsExpanded)
								cat.Expand ();
						}
					}
			}
			finally
			{
				tree.EndUpdate ();
			}

			// Sorting runs after EndUpdate and orders nodes by their text.
			tree.Sort ();
		}

		public bool IsOutputPage
		{
			get	{ return isOutputPage; }
			set	{ isOutputPage = value; }
		}

		public CustomModelTree()
		{
			InitializeComponent();
		}

		public void BeginLabelEdit ()
		{
			if (scriptItems == null || tree.SelectedNode == null)
				return;

			tree.SelectedNode.BeginEdit ();
		}

		/// <summary>
		/// Rebuilds from the same list; this also clears lastNames, so numbering starts again from
		/// DefaultName.
		/// </summary>
		public void		RefreshItems ()
		{
			SetScriptItems (scriptItems, scriptItemFormat);
		}

		public bool DeleteItem ()
		{
			return DeleteItem (tree.SelectedNode as ItemNode);
		}

		public bool DeleteItem (ItemNode itemNode)
		{
			// Nodes from another tree are rejected; the node is detached only after the item is
			// actually removed from the list.
			if (itemNode == null || itemNode.TreeView != tree || itemNode.namedItem == null)
				return false;

			if (!scriptItems.Remove (itemNode.namedItem))
				return false;

			itemNode.Remove ();

			OnScriptItemsModified ();

			return true;
		}

		/// <summary>
		/// New names continue from the last name used for the type tag. If it is "Light07",
		/// GetNumberPart gives "Light", 7 and two digits, so the format is "{0}{1:00}" and
		/// "Light07", then "Light08" and so on are tried until no named item in the whole list has
		/// that name.
		/// </summary>
		public void AddItem (ScriptItemTemplate sit)
		{
			if (scriptItems == null)
				return;

			CategoryNode	cat = GetCurrentCategory ();

			// A null tag is replaced by "" because a Dictionary key cannot be null.
			object	typeTag = sit.TypeTag;
			if (typeTag == null)
				typeTag = "";

			string	name;
			if (!lastNames.TryGetValue (typeTag, out name))
				name = sit.DefaultName;

			int		numDigits;
			int		num = GetNumberPart (ref name, out numDigits);
			string	format = "{0}{1:" + new String ('0', numDigits) + "}";

			string	candidate = name;

			// A name without trailing digits gives 0, which is raised to 1, so "Light" becomes
			// "Light1".
			if (num == 0) num = 1;

			candidate = string.Format (format, name, num);

			for (;;)
			{
				int	i;

				for (i=0; i<scriptItems.Count; ++i)
				{
					ScriptNamedItem	namedItem = scriptItems [i] as ScriptNamedItem;

					if (namedItem != null)
						if (namedItem.Name == candidate)
							break;
				}

				if (i == scriptItems.Count)
					break;

				candidate = string.Format (format, name, ++ num);
			}

			// The next add starts from this name, finds it taken and moves on to the following
			// number.
			lastNames [typeTag] = candidate;

			// The new item gets the current category's text; if it is not a named input/output
			// item, nothing is added.
			ScriptNamedInputOutputItem item = sit.CreateItem (candidate, cat.Text) as ScriptNamedInputOutputItem;

			if (item != null)
			{
				scriptItems.Add (item);
				ItemNode	node = new ItemNode (item);
				cat.Nodes.Add (node);
				cat.Expand ();
				tree.ShowNodeToolTips = true;
				// Label editing opens at once so the user can rename the new item.
				node.BeginEdit ();

				OnScriptItemsModified();
			}
		}

		/// <summary>
		/// Splits off trailing digits. "Item12" sets name to "Item", numDigits to 2 and returns 12;
		/// "Item" returns 0 with name unchanged and numDigits 1; null or empty returns 0.
		/// </summary>
		int GetNumberPart (ref string name, out int numDigits)
		{
			numDigits = 1;

			if (name == null || name == "")
				return 0;

			int	i = name.Length - 1;

			while (i >= 0 && Char.IsDigit (name [i]))
				-- i;

			++ i;

			if (i >= name.Length)
				return 0;

			numDigits = name.Length - i;

			int	num = Int32.Parse (name.Substring (i));

			name = name.Substring (0, i);

			return num;
		}

		/// <summary>
		/// Picks the selected category, then the selected item's parent, then the first root node;
		/// with an empty tree it creates a category without opening an edit.
		/// </summary>
		CategoryNode GetCurrentCategory ()
		{
			if (tree.SelectedNode is CategoryNode)
				return tree.SelectedNode as CategoryNode;

			if (tree.SelectedNode is ItemNode)
				return tree.SelectedNode.Parent as CategoryNode;

			if (tree.Nodes.Count > 0)
				return tree.Nodes [0] as CategoryNode;

			return AddCategory (false);
		}

		public void AddCategory()
		{
			AddCategory (true);
		}

		/// <summary>
		/// Finds the first free name. If "Script" and "Script1" exist, i=0 tries "Script1", which
		/// is taken, and i=1 gives "Script2".
		/// </summary>
		CategoryNode AddCategory (bool edit)
		{
			if (scriptItems == null)
				return null;

			string	category = "Script";
			CategoryNode	cat;

			for (int i=0; categories.TryGetValue (category, out cat); ++i)
				category = string.Format ("Script{0}", i + 1);

			cat = new CategoryNode (category);
			categories.Add (cat.Text, cat);
			tree.Nodes.Add (cat);
			cat.Expand ();

			if (edit)
			{
				tree.SelectedNode = cat;
				cat.BeginEdit ();
			}

			return cat;
		}

		private void tree_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			// The flag is cleared first, so every return path below leaves it reset.
			LabelEditActive = false;

			if (e.Node is CategoryNode)
			{
				if (e.Label == null || e.Label == "")
				{
					e.CancelEdit = true;
					return;
				}

				{
					CategoryNode	existing;

					// A category may keep its own name, but a name held by another category
					// cancels the edit.
					if (categories.TryGetValue (e.Label, out existing))
						if (e.Node != existing)
						{
							e.CancelEdit = true;
							return;
						}
				}

				categories.Remove (e.Node.Text);
				categories.Add (e.Label, e.Node as CategoryNode);

				// The new category name is written into every child item so the data matches the
				// tree.
				foreach (ItemNode subNode in e.Node.Nodes)
					subNode.namedItem.Category = e.Label;

				OnScriptItemsModified();
			}
			else if (e.Node is ItemNode)
			{
				if (e.Label == null || e.Label == "")
				{
					e.CancelEdit = true;
					return;
				}

				// Names are checked against the whole list, including items on the other page that
				// are not shown in this tree.
				for (int i=0; i<scriptItems.Count; ++i)
				{
					ScriptNamedItem	namedItem = scriptItems [i] as ScriptNamedItem;

					if (namedItem != null)
						if (namedItem.Name == e.Label)
						{
							e.CancelEdit = true;

							VLog.Warning ("Script Editor", string.Format ("Duplicate name: {0}", e.Label), VPopup.Always);

							return;
						}
				}

				ItemNode	node = (ItemNode) e.Node;

				if (node.namedItem is ScriptPropertyItem)
				{
					ScriptPropertyItem	prop = (ScriptPropertyItem)node.namedItem;

					prop.Name = e.Label;
					// Property names are remembered by property type, and method/event names by
					// METHOD or EVENT below.
					lastNames [prop.PropertyType] = e.Label;

					OnScriptItemsModified ();
				}
				else if (node.namedItem is ScriptMethodEventItem)
				{
					ScriptMethodEventItem	me = (ScriptMethodEventItem)node.namedItem;

					me.Name = e.Label;
					lastNames [me.IsInput ? METHOD : EVENT] = e.Label;

					OnScriptItemsModified ();
				}
			}
		}

		private void tree_ItemDrag(object sender, ItemDragEventArgs e)
		{
			if (e.Item is ItemNode)
			{
				DataObject	dobj = new DataObject ();

				// The node itself is packed for moves within this tree, and the text, optionally
				// wrapped by scriptItemFormat, is packed for drops into other controls.
				dobj.SetData (e.Item);

				{
					string	itemText = ((ItemNode) e.Item).Text;

					if (scriptItemFormat != null)
						itemText = string.Format (scriptItemFormat, itemText);

					dobj.SetData (itemText);
				}

				tree.DoDragDrop (dobj, DragDropEffects.Move);
			}
		}

		/// <summary>
		/// Accepts only ItemNodes from this tree. The target is the category under the pointer, or
		/// the category of the item under it, and it must differ from the dragged node's current
		/// category. The target is selected for visual feedback.
		/// </summary>
		private CategoryNode CheckDragDrop (DragEventArgs e, out ItemNode itemNode)
		{
			itemNode = e.Data.GetData (typeof (ItemNode)) as ItemNode;

			if (itemNode != null && itemNode.TreeView == tree)
			{
				// Drag coordinates are in screen space and must be converted before hit-testing.
				Point	lp = tree.PointToClient (new Point (e.X, e.Y));

				CategoryNode	cat = null;

				ItemNode	inode = tree.GetNodeAt (lp) as ItemNode;

				if (inode != null)
					cat = inode.Parent as CategoryNode;
				else
					cat = tree.GetNodeAt (lp) as CategoryNode;

				if (cat != null && cat != itemNode.Parent)
				{
					tree.SelectedNode = cat;

					e.Effect = DragDropEffects.Move;

					return cat;
				}
			}

			e.Effect = DragDropEffects.None;

			return null;
		}

		private void tree_DragOver(object sender, DragEventArgs e)
		{
			ItemNode	node;

			CheckDragDrop (e, out node);
		}

		private void tree_DragDrop(object sender, DragEventArgs e)
		{
			ItemNode	node;

			// The drop repeats the check so that the target is taken from the final pointer
			// position.
			CategoryNode	cat = CheckDragDrop (e, out node);

			if (cat != null)
			{
				node.Remove ();
				cat.Nodes.Add (node);
				node.namedItem.Category = cat.Text;
				OnScriptItemsModified ();
			}
		}

		private void tree_DoubleClick(object sender, EventArgs e)
		{
			if (e is MouseEventArgs)
			{
				// Only a double-click on an item node raises ItemNodeDoubleClick; double-clicks on
				// categories and empty space are ignored.
				ItemNode	iter = tree.GetNodeAt (((MouseEventArgs) e).Location) as ItemNode;

				if (iter != null && onItemNodeDoubleClick != null)
					onItemNodeDoubleClick (this, new TreeViewEventArgs (iter));
			}
		}

		event TreeViewEventHandler	onItemNodeDoubleClick;

		public event TreeViewEventHandler	ItemNodeDoubleClick
		{
			add		{ onItemNodeDoubleClick += value; }
			remove	{ onItemNodeDoubleClick -= value; }
		}

		event EventHandler	onLabelEditActiveChanged;
		private void tree_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			LabelEditActive = true;
		}

		public bool LabelEditActive
		{
			get	{ return labelEditActive; }

			// The change event fires only when the value actually changes.
			set	{ if (labelEditActive != value) { labelEditActive = value; if (onLabelEditActiveChanged != null) onLabelEditActiveChanged (this, EventArgs.Empty); } }
		}

		bool labelEditActive;

		public event EventHandler	LabelEditActiveChanged
		{
			add		{ onLabelEditActiveChanged += value; }
			remove	{ onLabelEditActiveChanged -= value; }
		}

		public class ItemNode : TreeNode
		{
			public	ScriptNamedItem	namedItem;

			/// <summary>
			/// Node text comes from the item name. Methods and events get their own images, and
			/// only method (input) nodes get a tooltip. Properties whose TypeTag matches none of
			/// the listed types keep the object image.
			/// </summary>
			public ItemNode (ScriptNamedItem namedItem)
				: base (namedItem.Name)
			{
				this.namedItem = namedItem;

				if (this.namedItem is ScriptMethodEventItem)
				{
					int	imageIndex = ((ScriptMethodEventItem) this.namedItem).IsInput ? CustomModelTree.NODE_METHOD : CustomModelTree.NODE_EVENT;

					this.ImageIndex = imageIndex;
					this.SelectedImageIndex = imageIndex;

					if (((ScriptMethodEventItem) this.namedItem).IsInput)
						this.ToolTipText = "Double click to create method template or navigate to the existing method.";
				}
				else if (this.namedItem is ScriptPropertyItem)
				{
					int	imageIndex = NODE_PROPERTY_OBJECT;

					if (this.namedItem.TypeTag == typeof (string))
						imageIndex = NODE_PROPERTY_STRING;

					if (this.namedItem.TypeTag == typeof (float))
						imageIndex = NODE_PROPERTY_FLOAT;

					if (this.namedItem.TypeTag == typeof (int))
						imageIndex = NODE_PROPERTY_INT;

					if (this.namedItem.TypeTag == typeof (bool))
						imageIndex = NODE_PROPERTY_BOOL;

					if (this.namedItem.TypeTag == typeof (SlimDX.Matrix))
						imageIndex = NODE_PROPERTY_MATRIX;

					this.ImageIndex = imageIndex;
					this.SelectedImageIndex = imageIndex;
				}
			}
		}

		private class CategoryNode : TreeNode
		{
			public CategoryNode (string text)
				: base (text)
			{
				// Every category uses the same fixed image index.
				ImageIndex = 2;
				SelectedImageIndex = 2;
			}
		}
		private IContainer components;
		private System.Windows.Forms.TreeView tree;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the designer container is disposed here; the tree is a child control and is
			// disposed with the control.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tree = new System.Windows.Forms.TreeView();
			this.SuspendLayout();
			// 
			// tree
			// 
			this.tree.AllowDrop = true;
			this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tree.LabelEdit = true;
			this.tree.Location = new System.Drawing.Point(0, 0);
			this.tree.Name = "tree";
			this.tree.Size = new System.Drawing.Size(352, 443);
			this.tree.TabIndex = 1;
			this.tree.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.tree_AfterLabelEdit);
			this.tree.DoubleClick += new System.EventHandler(this.tree_DoubleClick);
			this.tree.DragDrop += new System.Windows.Forms.DragEventHandler(this.tree_DragDrop);
			this.tree.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.tree_BeforeLabelEdit);
			this.tree.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.tree_ItemDrag);
			this.tree.DragOver += new System.Windows.Forms.DragEventHandler(this.tree_DragOver);
			// 
			// CustomModelTree
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.tree);
			this.Name = "CustomModelTree";
			this.Size = new System.Drawing.Size(352, 443);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
