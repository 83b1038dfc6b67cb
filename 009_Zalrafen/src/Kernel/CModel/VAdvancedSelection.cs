using System;
using System.Collections.Generic;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>What a selection takes in besides the links added to it.</summary>
	[Flags]
	public enum SelectionType : uint
	{
		None = 0,
		Selectable = 0x01,
		Editable = 0x02,
		Detectable = 0x04,
		/// <summary>The subtrees below the selected links belong to the selection.</summary>
		WithChildren = 0x08,
		/// <summary>The nodes bound into the selected ones are kept with them.</summary>
		WithSources = 0x10,
		AnyLinkableWithConnection = 0x20,
		UseCurrentLinks = 0x40,
		UseMouseOverComponent = 0x80,
		All = 0xffffffff,
	}

	/// <summary>How far a node or binding lies in a selection.</summary>
	public enum SelectionMode
	{
		None,
		/// <summary>A selected node, or a binding between selected nodes.</summary>
		Direct,
		/// <summary>Below a selected node (with <see cref="SelectionType.WithChildren"/>).</summary>
		Indirect,
	}

	/// <summary>
	/// Selected nodes of a scene tree, each given by the link that leads to it, for the tree
	/// operations of <see cref="VLinkManager"/>.
	/// </summary>
	public class VAdvancedSelection
	{
		private readonly List<VLink> links = new List<VLink>();

		public VAdvancedSelection() : this(SelectionType.None, uint.MaxValue) { }

		public VAdvancedSelection(SelectionType type, uint maxCount)
		{
			Type = type;
			MaxCount = maxCount;
		}

		public SelectionType Type { get; }
		public uint MaxCount { get; }

		public VLink[] Links { get { return links.ToArray(); } }
		public int Length { get { return links.Count; } }

		/// <summary>The links to the selected nodes (the ones added, not those below them).</summary>
		public VLink[] DirectLinks { get { return links.ToArray(); } }
		public int DirectLinksCount { get { return links.Count; } }

		/// <summary>The selected nodes (the ones added, not those below them).</summary>
		public IVComponent[] DirectSelection
		{
			get
			{
				var r = new IVComponent[links.Count];
				for (int i = 0; i < r.Length; i++)
					r[i] = links[i].Target;
				return r;
			}
		}
		public int DirectSelectionCount { get { return links.Count; } }
		public bool HasDirectSelection { get { return links.Count > 0; } }

		/// <summary>The container the selected nodes lie in.</summary>
		public IVContainer Container
		{
			get { return links.Count > 0 ? links[0].Target.Parent : null; }
		}

		/// <summary>Adds the node that <paramref name="link"/> leads to; false when it is in already or the selection is full.</summary>
		public bool Add(VLink link)
		{
			if (link == null || link.Target == null || links.Contains(link) || links.Count >= MaxCount) return false;
			links.Add(link);
			return true;
		}

		public bool Remove(VLink link)
		{
			return links.Remove(link);
		}

		public void Clear()
		{
			links.Clear();
		}

		public SelectionMode IsSelected(IVComponent component)
		{
			if (component == null) return SelectionMode.None;
			foreach (VLink l in links)
				if (l.Target == component) return SelectionMode.Direct;
			// The content of a selected container belongs to it.
			for (var p = component.Parent as IVComponent; p != null; p = p.Parent as IVComponent)
				foreach (VLink l in links)
					if (l.Target == p) return SelectionMode.Indirect;
			if ((Type & SelectionType.WithChildren) != 0 && component is VLinkable)
			{
				var seen = new HashSet<VLinkable>();
				var todo = new Stack<VLinkable>();
				todo.Push((VLinkable)component);
				while (todo.Count > 0)
				{
					var cur = todo.Pop();
					if (!seen.Add(cur)) continue;
					foreach (VLink up in cur.Links)
					{
						if (up.Source == null) continue;
						foreach (VLink l in links)
							if (l.Target == up.Source) return SelectionMode.Indirect;
						todo.Push(up.Source);
					}
				}
			}
			return SelectionMode.None;
		}

		/// <summary>
		/// The nodes of the selection that the licence counts (Sys.VModule.IsCountedNode): the
		/// selected ones and, with <see cref="SelectionType.WithChildren"/>, those below them.
		/// </summary>
		public int GetCountableNodeNumber()
		{
			var seen = new HashSet<IVComponent>();
			var todo = new Stack<IVComponent>();
			foreach (VLink l in links)
				if (l.Target != null) todo.Push(l.Target);
			int count = 0;
			while (todo.Count > 0)
			{
				var c = todo.Pop();
				if (!seen.Add(c)) continue;
				if (Sys.VModule.IsCountedNode(c)) count++;
				if ((Type & SelectionType.WithChildren) == 0) continue;
				var linkable = c as VLinkable;
				if (linkable != null)
					foreach (VLink down in linkable.GetChildLinks())
						if (down.Target != null) todo.Push(down.Target);
				var container = c as IVContainer;
				if (container != null && container.Components != null)
					foreach (VComponent inner in container.Components)
						if (inner != null) todo.Push(inner);
			}
			return count;
		}

		/// <summary>
		/// Writes the selected nodes (with what belongs to them: their content, the links and
		/// bindings among them, and with <see cref="SelectionType.WithChildren"/> the nodes below
		/// them) but not the site, the container or the nodes outside. <paramref name="serialized"/>
		/// holds every object written.
		/// </summary>
		public void Serialize(System.IO.Stream stream, out System.Collections.IDictionary serialized)
		{
			var formatter = new Zalrafen.Kernel.IO.VBinaryFormatter("Selection");
			formatter.Context = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Clone, new SelectionContext(this));
			formatter.Serialize(stream, DirectSelection, out serialized);
		}

		/// <summary>The nodes that <see cref="Serialize"/> wrote, as <see cref="Deserialize(System.IO.Stream, IVContainer)"/> without a container gives them.</summary>
		public static IVComponent[] Deserialize(byte[] data)
		{
			return data == null ? null : Deserialize(new System.IO.MemoryStream(data, false), null);
		}

		/// <summary>
		/// Reads nodes that <see cref="Serialize"/> wrote. With a <paramref name="container"/> they
		/// are pasted into it: they join its site under new IDs, and the top nodes are added to its
		/// components.
		/// </summary>
		public static IVComponent[] Deserialize(System.IO.Stream stream, IVContainer container)
		{
			var formatter = new Zalrafen.Kernel.IO.VBinaryFormatter("Selection");
			formatter.Context = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Clone, container);
			System.Collections.IDictionary read;
			var comps = formatter.Deserialize(stream, out read) as IVComponent[];
			if (comps == null || container == null)
				return comps;
			var site = container.Site;
			site?.BeginUpdate();
			try
			{
				foreach (var o in read.Values)
				{
					var c = o as VComponent;
					if (c == null) continue;
					c.RenewID();
					c.SetSite(site);
					site?.Add(c);
				}
				foreach (var ic in comps)
				{
					var c = ic as VComponent;
					if (c == null) continue;
					if (c.Parent == null) c.Parent = container;
					container.Components.Add(c);
				}
			}
			finally
			{
				site?.EndUpdate();
			}
			return comps;
		}

		/// <summary>A binding is selected directly when both its ends are in the selection.</summary>
		public SelectionMode IsSelected(VBinding binding)
		{
			if (binding == null) return SelectionMode.None;
			return IsSelected(binding.SourceC) != SelectionMode.None && IsSelected(binding.TargetC) != SelectionMode.None
				? SelectionMode.Direct : SelectionMode.None;
		}
	}

	/// <summary>The streaming context's state while a selection is written: what belongs to the copy.</summary>
	public class SelectionContext
	{
		public SelectionContext(VAdvancedSelection selection) : this(selection, false, null) { }

		public SelectionContext(VAdvancedSelection selection, bool contentOnly, IVComponent contentProvider)
		{
			Selection = selection;
			ContentOnly = contentOnly;
			ContentProvider = contentProvider;
		}

		public VAdvancedSelection Selection { get; }
		/// <summary>Only the content below <see cref="ContentProvider"/> is written.</summary>
		public bool ContentOnly { get; }
		public IVComponent ContentProvider { get; }

		/// <summary>The tags of the bindings to scene, project or main animation data written with the selection.</summary>
		public List<string> DataBindings { get; } = new List<string>();

		public void AddDataBinding(string tag)
		{
			DataBindings.Add(tag);
		}
	}
}
