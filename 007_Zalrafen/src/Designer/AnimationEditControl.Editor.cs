using Zalrafen.Kernel.Animation;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		/// <summary>The channel tree node that has the keyboard focus, or null.</summary>
		public ChannelTreeNode TreeFocus
		{
			get { return TreeHasFocus == null ? null : TreeHasFocus.TreeNode; }
		}

		/// <summary>
		/// Shows the shown slice at the time line (the values jump there, no playing); with
		/// invalidateTargets the animated nodes are asked to redraw.
		/// </summary>
		public void Jump(bool invalidateTargets)
		{
			if (animation == null || slice == null) return;
			animation.Animate(slice, timeLine, AnimateMode.Jump);
			if (invalidateTargets) animation.InvalidateTargets();
		}

		/// <summary>
		/// The node's name no longer follows the object it was named after (as Control+R in the
		/// tree does).
		/// </summary>
		public void TreeNodeReleaseName(ChannelTreeNode treeNode)
		{
			treeNode.ReleaseNameObject();
			Invalidate();
		}

		/// <summary>Deletes the node with its channels (the caller asks the user first).</summary>
		public void TreeNodeDelete(ChannelTreeNode treeNode)
		{
			OnPerformingAction("Delete TreeNode");
			if (TreeHasFocus != null && TreeHasFocus.TreeNode == treeNode) TreeHasFocus = null;
			treeNode.Delete();
			Invalidate();
		}

		/// <summary>While set, the animation editor leaves its slice tabs as they are.</summary>
		public bool NoUpdateSliceTabs
		{
			get { return noUpdateSliceTabs; }
		}
	}
}
