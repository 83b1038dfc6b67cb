using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// The edits of a scene tree: inserting, moving, copying, exchanging, unlinking and deleting
	/// nodes relative to a link (the link from a parent's output to a child). The methods with a
	/// <c>checkOnly</c> argument only tell whether the edit can be done when it is true.
	/// </summary>
	public static class VLinkManager
	{
		#region Insert

		/// <summary>Creates a node of <paramref name="type"/> and puts it relative to <paramref name="link"/>.</summary>
		public static bool Insert(Type type, string name, VLink link, VLinkOperation operation)
		{
			return Insert(type, name, link, operation, false);
		}

		public static bool Insert(Type type, string name, VLink link, VLinkOperation operation, bool checkOnly)
		{
			if (!CanCreate(type) || !CanPlace(link, operation)) return false;
			if (checkOnly) return true;
			Insert(Create(type, name, link.Target), link, operation);
			return true;
		}

		/// <summary>Creates a node of <paramref name="type"/> as the last child on <paramref name="output"/>.</summary>
		public static bool Insert(Type type, string name, ILinkList output, bool checkOnly)
		{
			if (!CanCreate(type) || output == null || output.Owner == null) return false;
			if (checkOnly) return true;
			output.LinkTo(Create(type, name, output.Owner));
			return true;
		}

		/// <summary>Puts <paramref name="node"/> (not linked yet, or linked elsewhere too) relative to <paramref name="link"/>.</summary>
		public static VLink Insert(VLinkable node, VLink link, VLinkOperation operation)
		{
			if (node == null || !CanPlace(link, operation)) return null;
			VLinkable target = link.Target;
			switch (operation)
			{
				case VLinkOperation.Before:
					return link.LinkList.LinkTo(node, link.Index);
				case VLinkOperation.After:
					return link.LinkList.LinkTo(node, link.Index + 1);
				case VLinkOperation.AsChild:
					return target.LinkLists[0].LinkTo(node);
				case VLinkOperation.AsFirstChild:
					return target.LinkLists[0].LinkTo(node, 0);
				case VLinkOperation.AsParent:
					{
						// The node takes the target's place under its parent, the target hangs below it.
						ILinkList parentOutput = link.LinkList;
						int index = link.Index;
						link.Dispose();
						VLink placed = parentOutput.LinkTo(node, index);
						node.LinkLists[0].LinkTo(target);
						return placed;
					}
			}
			return null;
		}

		private static bool CanCreate(Type type)
		{
			return type != null && !type.IsAbstract && typeof(VLinkable).IsAssignableFrom(type);
		}

		/// <summary>Whether a node can go to <paramref name="operation"/> of <paramref name="link"/>.</summary>
		private static bool CanPlace(VLink link, VLinkOperation operation)
		{
			if (link == null || link.IsDisposed || link.Target == null) return false;
			switch (operation)
			{
				case VLinkOperation.Before:
				case VLinkOperation.After:
					return link.LinkList != null && link.Source != null;
				case VLinkOperation.AsChild:
				case VLinkOperation.AsFirstChild:
					return link.Target.LinkLists.Count > 0;
				case VLinkOperation.AsParent:
					return link.LinkList != null && link.Source != null;
			}
			return false;
		}

		/// <summary>A new node of <paramref name="type"/> on the site and in the container of <paramref name="near"/>.</summary>
		private static VLinkable Create(Type type, string name, VLinkable near)
		{
			if (string.IsNullOrEmpty(name)) name = type.Name;
			var node = (VLinkable)Activator.CreateInstance(type, near.Site, name);
			AddToContainer(node, near.Parent);
			return node;
		}

		private static void AddToContainer(VLinkable node, IVContainer container)
		{
			if (container == null || node.Parent == container) return;
			if (!container.Components.Contains(node)) container.Components.Add(node);
			node.Parent = container;
		}

		#endregion

		#region Move, copy, exchange

		/// <summary>Moves the selected nodes (with their subtrees) relative to <paramref name="link"/>; <paramref name="moved"/> holds their new links.</summary>
		public static bool Move(VAdvancedSelection selection, VLink link, VLinkOperation operation, bool checkOnly, out VAdvancedSelection moved)
		{
			moved = null;
			if (selection == null || selection.Length == 0 || !CanPlace(link, operation)) return false;
			foreach (VLink l in selection.Links)
			{
				// A node can't go into its own subtree, nor next to or around itself.
				if (l.Target == link.Target || IsBelow(link.Target, l.Target)) return false;
			}
			if (checkOnly) return true;

			moved = new VAdvancedSelection(selection.Type, selection.MaxCount);
			VLink at = link;
			foreach (VLink l in selection.Links)
			{
				VLinkable node = l.Target;
				l.Dispose();
				VLink placed = Insert(node, at, operation);
				moved.Add(placed);
				// The next node follows the one placed before.
				if (operation == VLinkOperation.Before || operation == VLinkOperation.After)
				{
					at = placed;
					operation = VLinkOperation.After;
				}
			}
			return true;
		}

		/// <summary>
		/// Copies the selected nodes relative to <paramref name="link"/>: each copy is a new node of the
		/// same type with the same property values, with copies of its subtree when the selection
		/// takes the children.
		/// </summary>
		public static bool Copy(VAdvancedSelection selection, VLink link, VLinkOperation operation, bool checkOnly, CopyFlags flags)
		{
			if (selection == null || selection.Length == 0 || !CanPlace(link, operation)) return false;
			foreach (VLink l in selection.Links)
				if (!CanCreate(l.Target.GetType())) return false;
			if (checkOnly) return true;

			bool withChildren = (selection.Type & SelectionType.WithChildren) != 0;
			VLink at = link;
			foreach (VLink l in selection.Links)
			{
				VLinkable copy = CopyNode(l.Target, link.Target, withChildren);
				VLink placed = Insert(copy, at, operation);
				if (operation == VLinkOperation.Before || operation == VLinkOperation.After)
				{
					at = placed;
					operation = VLinkOperation.After;
				}
			}
			return true;
		}

		private static VLinkable CopyNode(VLinkable original, VLinkable near, bool withChildren)
		{
			var copy = (VLinkable)Activator.CreateInstance(original.GetType(), near.Site, original.Name);
			AddToContainer(copy, near.Parent);
			foreach (PropertyDescriptor pd in original.Properties)
			{
				if (pd.IsReadOnly) continue;
				PropertyDescriptor to = copy.Properties[pd.Name];
				if (to != null && !to.IsReadOnly) to.SetValue(copy, pd.GetValue(original));
			}
			if (withChildren)
			{
				for (int i = 0; i < original.LinkLists.Count && i < copy.LinkLists.Count; i++)
					foreach (VLink child in original.LinkLists[i])
						copy.LinkLists[i].LinkTo(CopyNode(child.Target, copy, true));
			}
			return copy;
		}

		/// <summary>Swaps the first selected node with <paramref name="component"/> in the tree: each takes the other's parents.</summary>
		public static bool Exchange(VAdvancedSelection selection, IVComponent component, bool checkOnly)
		{
			var other = component as VLinkable;
			if (selection == null || selection.Length == 0 || other == null) return false;
			VLinkable node = selection.Links[0].Target;
			if (node == other || IsBelow(node, other) || IsBelow(other, node)) return false;
			if (checkOnly) return true;

			var nodeParents = Places(node);
			var otherParents = Places(other);
			foreach (var p in nodeParents) p.Key.Dispose();
			foreach (var p in otherParents) p.Key.Dispose();
			foreach (var p in nodeParents) p.Key.LinkList.LinkTo(other, p.Value);
			foreach (var p in otherParents) p.Key.LinkList.LinkTo(node, p.Value);
			return true;
		}

		/// <summary>The links to <paramref name="node"/> from its parents, with their places.</summary>
		private static List<KeyValuePair<VLink, int>> Places(VLinkable node)
		{
			var r = new List<KeyValuePair<VLink, int>>();
			foreach (VLink l in node.Links)
				r.Add(new KeyValuePair<VLink, int>(l, l.Index));
			return r;
		}

		/// <summary>Whether <paramref name="node"/> lies in the subtree of <paramref name="root"/>.</summary>
		private static bool IsBelow(VLinkable node, VLinkable root)
		{
			var seen = new HashSet<VLinkable>();
			var todo = new Stack<VLinkable>();
			todo.Push(node);
			while (todo.Count > 0)
			{
				var cur = todo.Pop();
				if (!seen.Add(cur)) continue;
				foreach (VLink l in cur.Links)
				{
					if (l.Source == root) return true;
					if (l.Source != null) todo.Push(l.Source);
				}
			}
			return false;
		}

		#endregion

		#region Unlink, delete

		/// <summary>Cuts <paramref name="links"/>; with <paramref name="deleteOrphans"/> the nodes left without a parent are deleted.</summary>
		public static void Unlink(VLink[] links, bool deleteOrphans)
		{
			foreach (VLink l in links)
			{
				VLinkable node = l.Target;
				l.Dispose();
				if (deleteOrphans && node != null && node.Links.Count == 0) DeleteNode(node, true);
			}
		}

		public static void Delete(VAdvancedSelection selection)
		{
			Delete(selection, true);
		}

		/// <summary>
		/// Deletes the selected nodes. Without <see cref="SelectionType.WithChildren"/> and with
		/// <paramref name="relinkChildren"/>, the children of a deleted node take its place under its
		/// parent; otherwise its subtree goes with it (nodes linked elsewhere too stay). Nodes selected
		/// as nodes, not through a link (content nodes), leave their container unless something links them.
		/// </summary>
		public static void Delete(VAdvancedSelection selection, bool relinkChildren)
		{
			if (selection == null) return;
			bool withChildren = (selection.Type & SelectionType.WithChildren) != 0 || !relinkChildren;
			foreach (VLink l in selection.Links)
			{
				if (l.IsDisposed) continue;
				VLinkable node = l.Target;
				ILinkList parentOutput = l.LinkList;
				int index = l.Index;
				if (!withChildren && parentOutput != null)
				{
					foreach (VLink child in node.GetChildLinks())
					{
						VLinkable c = child.Target;
						child.Dispose();
						parentOutput.LinkTo(c, index++);
					}
				}
				l.Dispose();
				if (node.Links.Count == 0) DeleteNode(node, withChildren);
			}
			foreach (IVComponent c in selection.DirectSelection)
			{
				var node = c as VComponent;
				if (node != null && !node.IsDisposed && !(node is VLinkable && ((VLinkable)node).Links.Count > 0)) DeleteNode(node, withChildren);
			}
		}

		private static void DeleteNode(VComponent node, bool withChildren)
		{
			if (withChildren && node is VLinkable)
			{
				foreach (VLink child in ((VLinkable)node).GetChildLinks())
				{
					VLinkable c = child.Target;
					child.Dispose();
					if (c != null && c.Links.Count == 0) DeleteNode(c, true);
				}
			}
			node.Parent?.Components.Remove(node);
			node.Dispose();
		}

		#endregion
	}
}
