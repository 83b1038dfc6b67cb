// Stand-in for the further event arguments of Syncfusion's TreeViewAdv (Syncfusion.Tools.Windows)
// that the Designer handles, which no registry serves: painting, checking and label validation;
// and TreeViewAdvDragHighlightTracker, which tells where over a node a drag would drop and marks
// that place on the tree.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools
{
	public class TreeNodeAdvEventArgs : EventArgs
	{
		public TreeNodeAdvEventArgs(TreeNodeAdv node) { Node = node; }
		public TreeNodeAdv Node { get; private set; }
	}

	public delegate void TreeNodeAdvEventHandler(object sender, TreeNodeAdvEventArgs e);

	public class TreeNodeAdvBeforeCheckEventArgs : CancelEventArgs
	{
		public TreeNodeAdvBeforeCheckEventArgs(TreeNodeAdv node, CheckState newCheckState)
		{
			Node = node;
			NewCheckState = newCheckState;
		}

		public TreeNodeAdv Node { get; private set; }
		public CheckState NewCheckState { get; private set; }
	}

	public delegate void TreeViewAdvBeforeCheckEventHandler(object sender, TreeNodeAdvBeforeCheckEventArgs e);

	public class TreeNodeAdvCancelableEditEventArgs : CancelEventArgs
	{
		public TreeNodeAdvCancelableEditEventArgs(TreeNodeAdv node, string label)
		{
			Node = node;
			Label = label;
		}

		public TreeNodeAdv Node { get; private set; }
		public string Label { get; set; }
		/// <summary>With Cancel, keeps the editor open on the rejected text.</summary>
		public bool ContinueEditing { get; set; }
	}

	public delegate void TreeNodeAdvCancelableEditEventHandler(object sender, TreeNodeAdvCancelableEditEventArgs e);

	public class TreeNodeAdvPaintEventArgs : EventArgs
	{
		public TreeNodeAdvPaintEventArgs(TreeNodeAdv node, Graphics graphics, Rectangle bounds, bool selected, Color defaultForeColor, Color defaultSelectedForeColor)
		{
			Node = node;
			Graphics = graphics;
			Bounds = bounds;
			Selected = selected;
			DefaultForeColor = defaultForeColor;
			DefaultSelectedForeColor = defaultSelectedForeColor;
		}

		public TreeNodeAdv Node { get; private set; }
		public Graphics Graphics { get; private set; }
		public Rectangle Bounds { get; private set; }
		public bool Selected { get; private set; }
		public Color DefaultForeColor { get; private set; }
		public Color DefaultSelectedForeColor { get; private set; }
		/// <summary>Set by a handler that drew the node itself.</summary>
		public bool Handled { get; set; }
	}

	public delegate void TreeNodeAdvPaintEventHandler(object sender, TreeNodeAdvPaintEventArgs e);

	public class TreeNodeAdvPaintBackgroundEventArgs : EventArgs
	{
		public TreeNodeAdvPaintBackgroundEventArgs(TreeNodeAdv node, Graphics graphics, Rectangle bounds, bool selected)
		{
			Node = node;
			Graphics = graphics;
			Bounds = bounds;
			Selected = selected;
		}

		public TreeNodeAdv Node { get; private set; }
		public Graphics Graphics { get; private set; }
		public Rectangle Bounds { get; private set; }
		public bool Selected { get; private set; }
		/// <summary>Set by a handler that painted the background, so the default one is left out.</summary>
		public bool Handled { get; set; }
	}

	public delegate void TreeNodeAdvPaintBackgroundEventHandler(object sender, TreeNodeAdvPaintBackgroundEventArgs e);

	[Flags]
	public enum TreeViewDropPositions { None = 0, AboveNode = 1, OnNode = 2, BelowNode = 4 }

	public class QueryAllowedPositionsEventArgs : EventArgs
	{
		public QueryAllowedPositionsEventArgs(TreeNodeAdv highlightNode, TreeViewDropPositions allowedPositions)
		{
			HighlightNode = highlightNode;
			AllowedPositions = allowedPositions;
		}

		public TreeNodeAdv HighlightNode { get; private set; }
		public TreeViewDropPositions AllowedPositions { get; set; }
	}

	public delegate void QueryAllowedPositionsEventHandler(object sender, QueryAllowedPositionsEventArgs e);

	/// <summary>
	/// Works out where a drag over a node would drop: above it within EdgeSensitivityOnTop pixels of
	/// its top, below it within EdgeSensitivityAtBottom of its bottom, else on it; the handler of
	/// QueryAllowedPositionsForNode limits the choice. The place is marked on the tree: a line for
	/// above or below, the node's frame for on.
	/// </summary>
	public class TreeViewAdvDragHighlightTracker
	{
		readonly TreeViewAdv tree;
		TreeNodeAdv node;

		public TreeViewAdvDragHighlightTracker(TreeViewAdv tree)
		{
			this.tree = tree;
			EdgeSensitivityOnTop = 4;
			EdgeSensitivityAtBottom = 4;
			tree.Paint += tree_Paint;
		}

		public event QueryAllowedPositionsEventHandler QueryAllowedPositionsForNode;

		public int EdgeSensitivityOnTop { get; set; }
		public int EdgeSensitivityAtBottom { get; set; }
		public TreeViewDropPositions DropPosition { get; private set; }

		/// <summary>Takes the node under the pointer (null to clear) and the pointer in the tree's coordinates.</summary>
		public void SetHighlightNode(TreeNodeAdv highlightNode, Point point)
		{
			node = highlightNode;
			DropPosition = TreeViewDropPositions.None;
			if (node != null)
			{
				var e = new QueryAllowedPositionsEventArgs(node, TreeViewDropPositions.AboveNode | TreeViewDropPositions.OnNode | TreeViewDropPositions.BelowNode);
				if (QueryAllowedPositionsForNode != null)
					QueryAllowedPositionsForNode(this, e);
				Rectangle b = node.Bounds;
				TreeViewDropPositions allowed = e.AllowedPositions;
				if ((allowed & TreeViewDropPositions.AboveNode) != 0 && point.Y < b.Top + EdgeSensitivityOnTop)
					DropPosition = TreeViewDropPositions.AboveNode;
				else if ((allowed & TreeViewDropPositions.BelowNode) != 0 && point.Y >= b.Bottom - EdgeSensitivityAtBottom)
					DropPosition = TreeViewDropPositions.BelowNode;
				else if ((allowed & TreeViewDropPositions.OnNode) != 0)
					DropPosition = TreeViewDropPositions.OnNode;
				else if ((allowed & TreeViewDropPositions.AboveNode) != 0 && point.Y < b.Top + b.Height / 2)
					DropPosition = TreeViewDropPositions.AboveNode;
				else if ((allowed & TreeViewDropPositions.BelowNode) != 0)
					DropPosition = TreeViewDropPositions.BelowNode;
				else if ((allowed & TreeViewDropPositions.AboveNode) != 0)
					DropPosition = TreeViewDropPositions.AboveNode;
			}
			tree.Invalidate();
		}

		void tree_Paint(object sender, PaintEventArgs e)
		{
			if (node == null || DropPosition == TreeViewDropPositions.None)
				return;
			Rectangle b = node.Bounds;
			using (var pen = new Pen(tree.ForeColor, 2))
			{
				if (DropPosition == TreeViewDropPositions.OnNode)
					e.Graphics.DrawRectangle(pen, b);
				else
				{
					int y = DropPosition == TreeViewDropPositions.AboveNode ? b.Top : b.Bottom;
					e.Graphics.DrawLine(pen, b.Left, y, tree.ClientSize.Width, y);
				}
			}
		}
	}
}
