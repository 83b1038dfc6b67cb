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
		/// <summary>The selected nodes may be moved, copied or linked elsewhere (as a drop on a container offers).</summary>
		Moveable = 0x100,
		Copyable = 0x200,
		Linkable = 0x400,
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
		/// <summary>The clipboard format of selected nodes written by <see cref="Serialize()"/>.</summary>
		public const string ZALRAFENCOMPONENTSBIN = "ZalrafenComponentsBin";

		private readonly List<VLink> links = new List<VLink>();
		/// <summary>Nodes added as nodes (not through a link), in the order added.</summary>
		private readonly List<IVComponent> added = new List<IVComponent>();
		private IVContainer container;
		private uint depth = 1;
		private int updateCount;
		private IVComponent[] indirect;
		private Dictionary<IVComponent, int> indirectSet;

		public VAdvancedSelection() : this(SelectionType.None, uint.MaxValue) { }

		public VAdvancedSelection(SelectionType type, uint maxCount)
		{
			Type = type;
			MaxCount = maxCount;
		}

		public SelectionType Type { get; set; }
		public uint MaxCount { get; }

		/// <summary>Raised by <see cref="Update"/>, when what the selection takes in may have changed.</summary>
		public event EventHandler Updated;

		/// <summary>Changes between this and <see cref="EndUpdate"/> raise one <see cref="Updated"/> at the end.</summary>
		public void BeginUpdate()
		{
			updateCount++;
		}

		public void EndUpdate()
		{
			if (updateCount > 0 && --updateCount == 0) Update();
		}

		/// <summary>Works out the <see cref="IndirectSelection"/> anew and raises <see cref="Updated"/>.</summary>
		public void Update()
		{
			indirect = null;
			indirectSet = null;
			if (updateCount > 0) return;
			Updated?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>How many bindings away from the selected nodes the <see cref="IndirectSelection"/> reaches (at least 1).</summary>
		public uint Depth
		{
			get { return depth; }
			set
			{
				value = Math.Max(1u, value);
				if (depth == value) return;
				depth = value;
				Update();
			}
		}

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
				var r = new List<IVComponent>(links.Count + added.Count);
				foreach (VLink l in links)
					if (!r.Contains(l.Target)) r.Add(l.Target);
				foreach (IVComponent c in added)
					if (!r.Contains(c)) r.Add(c);
				return r.ToArray();
			}
		}
		public int DirectSelectionCount { get { return DirectSelection.Length; } }
		public bool HasDirectSelection { get { return links.Count > 0 || added.Count > 0; } }

		/// <summary>The container the selected nodes lie in, else the one given to <see cref="Clear(IVContainer)"/>.</summary>
		public IVContainer Container
		{
			get
			{
				if (links.Count > 0) return links[0].Target.Parent;
				if (added.Count > 0) return added[0].Parent;
				return container;
			}
		}

		/// <summary>Adds the node that <paramref name="link"/> leads to; false when it is in already or the selection is full.</summary>
		public bool Add(VLink link)
		{
			if (link == null || link.Target == null || links.Contains(link) || links.Count + added.Count >= MaxCount) return false;
			links.Add(link);
			Update();
			return true;
		}

		/// <summary>Adds a node itself (a content node, or a tree node without naming its link).</summary>
		public bool Add(IVComponent component)
		{
			if (component == null || added.Contains(component) || links.Count + added.Count >= MaxCount) return false;
			added.Add(component);
			Update();
			return true;
		}

		public bool Remove(VLink link)
		{
			if (!links.Remove(link)) return false;
			Update();
			return true;
		}

		public void Clear()
		{
			links.Clear();
			added.Clear();
			Update();
		}

		/// <summary>Empties the selection, which then stands for <paramref name="container"/>.</summary>
		public void Clear(IVContainer container)
		{
			this.container = container;
			Clear();
		}

		/// <summary>
		/// The selected nodes and the nodes bound into them, up to <see cref="Depth"/> bindings away,
		/// in the order found; the nodes they bind into are followed only from selected nodes and
		/// from nodes with <see cref="IVComponent.FollowTargets"/>. Tree nodes reached this way are
		/// taken in but not followed further. Then come the other content nodes (not tree nodes) of
		/// the container given to <see cref="Clear(IVContainer)"/>, which the content view shows too.
		/// </summary>
		public IVComponent[] IndirectSelection
		{
			get
			{
				if (indirect != null) return indirect;
				var found = new List<IVComponent>();
				var level = new Dictionary<IVComponent, int>();
				foreach (IVComponent c in DirectSelection)
					if (!level.ContainsKey(c)) { level[c] = 0; found.Add(c); }
				for (int i = 0; i < found.Count; i++)
				{
					IVComponent c = found[i];
					int l = level[c];
					if (l >= depth || (l > 0 && c is VLinkable)) continue;
					foreach (VBinding b in Bindings(c, l == 0 || c.FollowTargets))
					{
						IVComponent other = b.SourceC == c ? b.TargetC : b.SourceC;
						if (other == null || level.ContainsKey(other)) continue;
						level[other] = l + 1;
						found.Add(other);
					}
				}
				if (container != null)
					foreach (VComponent c in container.Components)
						if (!(c is VLinkable) && !level.ContainsKey(c)) { level[c] = -1; found.Add(c); }
				indirectSet = level;
				return indirect = found.ToArray();
			}
		}

		private static IEnumerable<VBinding> Bindings(IVComponent c, bool withTargets)
		{
			if (c.Sources != null)
				foreach (VBinding b in c.Sources)
					if (b != null && !b.IsDisposed) yield return b;
			if (withTargets && c.Targets != null)
				foreach (VBinding b in c.Targets)
					if (b != null && !b.IsDisposed) yield return b;
		}

		private bool InIndirectSelection(IVComponent c)
		{
			if (indirectSet == null) { var unused = IndirectSelection; }
			return c != null && indirectSet.ContainsKey(c);
		}

		/// <summary>The bindings whose both ends lie in the <see cref="IndirectSelection"/>.</summary>
		public VBinding[] AllBindings
		{
			get
			{
				var r = new List<VBinding>();
				foreach (IVComponent c in IndirectSelection)
					if (c.Targets != null)
						foreach (VBinding b in c.Targets)
							if (b != null && !b.IsDisposed && InIndirectSelection(b.TargetC) && !r.Contains(b)) r.Add(b);
				return r.ToArray();
			}
		}

		/// <summary>The tree nodes in the <see cref="IndirectSelection"/> that were reached through bindings, not selected.</summary>
		public VLinkable[] LinkablesWithoutChildren
		{
			get
			{
				var direct = DirectSelection;
				var r = new List<VLinkable>();
				foreach (IVComponent c in IndirectSelection)
					if (c is VLinkable && Array.IndexOf(direct, c) < 0) r.Add((VLinkable)c);
				return r.ToArray();
			}
		}

		/// <summary>Whether <paramref name="component"/> has bindings to nodes that the <see cref="IndirectSelection"/> leaves out, or to nodes outside its container.</summary>
		public ExpandableMode GetExpandableMode(IVComponent component)
		{
			ExpandableMode m = ExpandableMode.No;
			if (component == null) return m;
			if (component.Sources != null)
				foreach (VBinding b in component.Sources)
				{
					if (b == null || b.IsDisposed || b.SourceC == null) continue;
					if (!InIndirectSelection(b.SourceC)) m |= ExpandableMode.MoreSources;
					if (b.SourceC.Parent != component.Parent) m |= ExpandableMode.ExternalSources;
				}
			if (component.Targets != null)
				foreach (VBinding b in component.Targets)
				{
					if (b == null || b.IsDisposed || b.TargetC == null) continue;
					if (!InIndirectSelection(b.TargetC)) m |= ExpandableMode.MoreTargets;
					if (b.TargetC.Parent != component.Parent) m |= ExpandableMode.ExternalTargets;
				}
			return m;
		}

		/// <summary>
		/// The selected nodes and the content nodes around them are of interest; tree nodes only reached through
		/// bindings are not, nor are the container's other content nodes while anything is selected.
		/// </summary>
		public TypeOfInterest GetTypeOfInterest(IVComponent component)
		{
			if (!InIndirectSelection(component) || (indirectSet[component] < 0 && HasDirectSelection)) return TypeOfInterest.None;
			if (component is VLinkable && Array.IndexOf(DirectSelection, component) < 0) return TypeOfInterest.None;
			return TypeOfInterest.Interest;
		}

		/// <summary>The selected container when exactly one container is selected, with its seal; else null and <see cref="Sealed.Open"/>.</summary>
		public IVContainer IsSingleContainer(out Sealed seal)
		{
			var d = DirectSelection;
			IVContainer c = d.Length == 1 ? d[0] as IVContainer : null;
			seal = c != null ? c.Sealed : Sealed.Open;
			return c;
		}

		/// <summary>The interface declaration of the single selected container; null when the selection is no single container.</summary>
		public InterfaceDecl InterfaceDeclaration
		{
			get
			{
				Sealed seal;
				IVContainer c = IsSingleContainer(out seal);
				return c != null ? InterfaceDecl.FromContainer(c) : null;
			}
		}

		public SelectionMode IsSelected(IVComponent component)
		{
			if (component == null) return SelectionMode.None;
			var direct = DirectSelection;
			if (Array.IndexOf(direct, component) >= 0) return SelectionMode.Direct;
			// The content of a selected container belongs to it.
			for (var p = component.Parent as IVComponent; p != null; p = p.Parent)
				if (Array.IndexOf(direct, p) >= 0) return SelectionMode.Indirect;
			// With UseCurrentLinks the nodes bound to the selected ones belong to it too.
			if ((Type & SelectionType.UseCurrentLinks) != 0 && InIndirectSelection(component)) return SelectionMode.Indirect;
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
						if (Array.IndexOf(direct, up.Source) >= 0) return SelectionMode.Indirect;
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
			foreach (IVComponent c0 in DirectSelection)
				if (c0 != null) todo.Push(c0);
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

		/// <summary>The selected nodes as <see cref="Serialize(System.IO.Stream, out System.Collections.IDictionary)"/> writes them, for the clipboard.</summary>
		public byte[] Serialize()
		{
			var ms = new System.IO.MemoryStream();
			System.Collections.IDictionary serialized;
			Serialize(ms, out serialized);
			return ms.ToArray();
		}

		/// <summary>Pastes nodes that <see cref="Serialize()"/> wrote into <paramref name="container"/>.</summary>
		public static IVComponent[] Deserialize(byte[] data, IVContainer container)
		{
			return data == null ? null : Deserialize(new System.IO.MemoryStream(data, false), container);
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
