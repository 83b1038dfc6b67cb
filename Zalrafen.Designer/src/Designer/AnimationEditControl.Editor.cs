using System;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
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

		/// <summary>
		/// Space plays the shown slice from the time line at normal speed (10, as auto play uses),
		/// backward with Shift; while the animation plays, it stops it.
		/// </summary>
		public void PlayManual(bool backward)
		{
			if (animation == null) return;
			IAnimation a = animation;
			if (a.Playing) a.Stop();
			else if (slice != null) a.StartPlaying(slice, backward, timeLine, 10);
		}

		/// <summary>Edits the node's name in place over its label; Enter takes the new name.</summary>
		public void TreeNodeRename(ChannelTreeNode treeNode)
		{
			Rectangle r = treeNodeDTGroup.Get(treeNode).Rectangle;
			r.Offset(treeArea.X + treePos.X + 2, treeArea.Y + treePos.Y + 1);
			new LabelEdit(this, ForeColor, BackColor, r, treeNode.Name, new LabelEditHandler(TreeNodeNameEditDone), treeNode, HorizontalAlignment.Left, true);
		}

		private void TreeNodeNameEditDone(object sender, LabelEditEventArgs e)
		{
			ChannelTreeNode treeNode = (ChannelTreeNode)e.StateObject;
			if (e.Result != DialogResult.OK || treeNode.Name == e.LabelText) return;
			try
			{
				OnPerformingAction("Rename TreeNode");
				treeNode.Name = e.LabelText;
			}
			catch (Exception x)
			{
				VLog.Error("AE", "Error Renaming TreeNode", x, VPopup.Always);
			}
			Invalidate();
		}

		/// <summary>Adds an empty folder node below the given node.</summary>
		public void TreeNodeCreate(ChannelTreeNode parent)
		{
			OnPerformingAction("Create TreeNode");
			parent.CreateFolder("Folder");
			Invalidate();
		}

		public bool CanCreateState
		{
			get { return animation != null; }
		}

		/// <summary>Adds a state with a unique name; the logic view places it.</summary>
		public void CreateState(bool softState)
		{
			if (animation == null) return;
			OnPerformingAction("Create State");
			animation.Logic.States.Add(softState);
			Invalidate();
		}

		/// <summary>Adds a state with a unique name centred at a point of the logic view.</summary>
		public void CreateState(Point position, bool softState)
		{
			if (animation == null) return;
			OnPerformingAction("Create State");
			State state = animation.Logic.States.Add(softState);
			Point p = MouseToLogic(position.X, position.Y);
			stateDTGroup.Get(state).Rectangle = new Rectangle(p.X - 16, p.Y - 16, 32, 32);
			Invalidate();
		}

		public bool CanCreateAnnotation
		{
			get { return animation != null; }
		}

		/// <summary>Adds a note of the annotations' default size (100 by 20) at a logic position.</summary>
		public void CreateAnnotaion(string text, Point position, Color backColor)
		{
			if (animation == null) return;
			OnPerformingAction("Create Annotation");
			animation.Logic.Annotations.Add(text, new Rectangle(position, new Size(100, 20)), backColor);
			Invalidate();
		}

		public bool CanAutoConnect
		{
			get { return animation != null && animation.Logic.States.Count > 1; }
		}

		/// <summary>
		/// CreateAll2AllConnections joins every pair of hard states that has no connection by a
		/// new slice (the first state's mark at 0, the other's at 1). CreateAnimateRules gives
		/// connections without rules the default Next/Prev rules, with OverwriteExistingRules all
		/// connections. CreateJumpRules finds no state rule to fill: the kernel's StateRule holds
		/// no method.
		/// </summary>
		public void AutoConnect(AutoConnectOptions options)
		{
			if (animation == null) return;
			OnPerformingAction("AutoConnect");

			if ((options & AutoConnectOptions.CreateAll2AllConnections) != 0)
			{
				State[] states = animation.States;
				for (int i = 0; i < states.Length; i++)
					for (int j = i + 1; j < states.Length; j++)
					{
						if (states[i].IsSoftState || states[j].IsSoftState) continue;
						bool reverse;
						if (animation.Logic.Connections.Find(states[i], states[j], out reverse) != null) continue;
						Slice s = animation.AddSlice();
						states[i].Marks.Add(s, 0, 0, true);
						states[j].Marks.Add(s, 1, 0, true);
					}
			}

			if ((options & AutoConnectOptions.CreateAnimateRules) != 0)
			{
				bool overwrite = (options & AutoConnectOptions.OverwriteExistingRules) != 0;
				foreach (StateConnection c in animation.Logic.Connections)
				{
					if (!overwrite && (c.RulesBegin != null || c.RulesEnd != null)) continue;
					c.ResetRulesBegin();
					c.ResetRulesEnd();
					c.SetDefaultRules();
				}
			}
			Invalidate();
		}

		/// <summary>
		/// Notices for the shown animation (or for all): RefreshAnimValues rereads the value
		/// panel, the others repaint.
		/// </summary>
		private void VDesigner_EditorService(object sender, EditorServiceType type, object obj)
		{
			if (animation == null || (obj != null && obj != animation)) return;
			if (type == EditorServiceType.RefreshAnimValues) SelectState(selectedState, false, false);
			else Invalidate();
		}
	}
}
