using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>Directions a scan back through the link tree may take beyond the plain parents.</summary>
	[Flags]
	public enum ScanBackMode
	{
		None = 0,
		/// <summary>Into the contents of containers met on the way.</summary>
		DiveIn = 1,
		/// <summary>Out of a container's root into the container's own parents.</summary>
		DiveOut = 2,
		Both = DiveIn | DiveOut,
	}

	/// <summary>
	/// Called for each link met while scanning back (towards the parents); returns false to stop
	/// the scan at that link.
	/// </summary>
	public delegate bool ScanBackHandler(VLink link, object stateObject);

	/// <summary>A mark that tree walks leave on the linkables they visit.</summary>
	public enum VLinkState : byte
	{
		None = 0,
		Visited = 1,
		Done = 2,
	}

	/// <summary>Where an inserted or moved node goes relative to a link.</summary>
	public enum VLinkOperation
	{
		None,
		Before,
		After,
		AsChild,
		AsFirstChild,
		AsParent,
	}

	/// <summary>
	/// A link of the scene tree: from an output (<see cref="LinkList"/>) of the parent
	/// (<see cref="Source"/>) to a child (<see cref="Target"/>).
	/// </summary>
	public sealed class VLink : IVSerializable, IDisposableEx
	{
		internal VLinkList linkList;
		internal VLinkable target;
		private bool collapsed, blocked, isDisposed;

		internal VLink(VLinkList linkList, VLinkable target)
		{
			this.linkList = linkList;
			this.target = target;
		}

		public VLinkable Source { get { return linkList?.Owner; } }
		public VLinkable Target { get { return target; } }
		public ILinkList LinkList { get { return linkList; } }
		public int Index { get { return linkList != null ? linkList.IndexOf(this) : -1; } }
		public string Name { get { return linkList?.Name; } }

		/// <summary>The designer shows the target's subtree collapsed.</summary>
		public bool Collapsed { get { return collapsed; } set { collapsed = value; } }

		/// <summary>A blocked link is skipped when the tree is scanned.</summary>
		public bool Blocked
		{
			get { return blocked; }
			set
			{
				if (blocked == value) return;
				blocked = value;
				Source?.Site?.LinksModified();
			}
		}

		public object DesignTag { get; set; }

		public override string ToString()
		{
			return string.Format("{0}.{1} -> {2}", Source, Name, target);
		}

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(linkList);
			serializer.Write(target);
			serializer.Write(collapsed);
			serializer.Write(blocked);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			linkList = (VLinkList)deserializer.ReadObject();
			target = (VLinkable)deserializer.ReadObject();
			collapsed = deserializer.ReadBoolean();
			blocked = deserializer.ReadBoolean();
		}

		public bool IsDisposed { get { return isDisposed; } }
		public event EventHandler Disposed;

		/// <summary>Unlinks the target from its parent.</summary>
		public void Dispose()
		{
			if (isDisposed) return;
			isDisposed = true;
			var site = Source?.Site;
			linkList?.InternalRemove(this);
			target?.RemoveReferer(this);
			site?.LinksModified();
			Disposed?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// A list of links. As an output of a linkable it holds the links to its children; as the
	/// referer list of a linkable (its <c>Links</c>) it holds the links from its parents.
	/// </summary>
	public class VLinkList : ILinkList, IVSerializable, IDeserializationCallback
	{
		private List<VLink> links = new List<VLink>();
		private VLinkable owner;
		private string name;
		private bool collapsed, blocked, isDisposed;

		public event EventHandler CollectionModified;
		public event EventHandler Disposed;

		public VLinkList(VLinkable owner) : this(owner, null) { }

		public VLinkList(VLinkable owner, string name)
		{
			this.owner = owner;
			this.name = name;
		}

		public VLinkable Owner { get { return owner; } }
		public virtual string Name { get { return name; } set { name = value; } }
		public object DesignTag { get; set; }
		public bool IsEmpty { get { return links.Count == 0; } }
		public bool Collapsed { get { return collapsed; } set { collapsed = value; } }
		public bool Blocked
		{
			get { return blocked; }
			set
			{
				if (blocked == value) return;
				blocked = value;
				owner?.Site?.LinksModified();
			}
		}
		public Image Image { get; set; }
		public VLinkable Proxy { get; set; }
		/// <summary>Keywords the user gives the output; null for none.</summary>
		public string[] KeyWords { get; set; }

		public virtual VLink this[int index]
		{
			get { return links[index]; }
			set
			{
				links[index] = value;
				OnModified();
			}
		}

		public VLink this[string name]
		{
			get
			{
				foreach (var l in links)
					if (l.Target != null && l.Target.Name == name) return l;
				return null;
			}
		}

		public int IndexOf(VLink link) { return links.IndexOf(link); }

		/// <summary>Links <paramref name="target"/> as the last child of this output.</summary>
		public VLink LinkTo(VLinkable target)
		{
			return LinkTo(target, -1);
		}

		/// <summary>Links <paramref name="target"/> as a child of this output at <paramref name="index"/> (-1: at the end).</summary>
		public VLink LinkTo(VLinkable target, int index)
		{
			if (target == null) throw new ArgumentNullException("target");
			if (isDisposed) throw new ObjectDisposedException(name);
			if (target.Site != owner.Site) throw new InvalidOperationException("site-to-site links not allowed");
			if (target == owner || IsAncestor(target, owner)) throw new InvalidOperationException("circular link");

			var link = new VLink(this, target);
			Insert(index < 0 || index > links.Count ? links.Count : index, link);
			target.AddReferer(link);
			OnModified();
			owner.Site?.LinksModified();
			return link;
		}

		/// <summary>Whether <paramref name="node"/> is a parent (at any depth) of <paramref name="of"/>.</summary>
		private static bool IsAncestor(VLinkable node, VLinkable of)
		{
			var seen = new HashSet<VLinkable>();
			var todo = new Stack<VLinkable>();
			todo.Push(of);
			while (todo.Count > 0)
			{
				var cur = todo.Pop();
				if (!seen.Add(cur)) continue;
				foreach (VLink l in cur.Links)
				{
					if (l.Source == node) return true;
					if (l.Source != null) todo.Push(l.Source);
				}
			}
			return false;
		}

		/// <summary>Puts <paramref name="link"/> at <paramref name="index"/> of the list.</summary>
		protected internal virtual void Insert(int index, VLink link)
		{
			links.Insert(index, link);
			OnModified();
		}

		protected internal virtual void RemoveAt(int index)
		{
			links.RemoveAt(index);
			OnModified();
		}

		internal void Add(VLink link)
		{
			Insert(links.Count, link);
		}

		internal bool Remove(VLink link)
		{
			int i = links.IndexOf(link);
			if (i < 0) return false;
			RemoveAt(i);
			return true;
		}

		internal void InternalRemove(VLink link)
		{
			Remove(link);
		}

		public void Swap(int index1, int index2)
		{
			var t = links[index1];
			links[index1] = links[index2];
			links[index2] = t;
			OnModified();
			owner?.Site?.LinksModified();
		}

		public string MakeUniqueName(string template)
		{
			var names = new HashSet<string>();
			foreach (var l in links)
				if (l.Target != null) names.Add(l.Target.Name);
			if (!names.Contains(template)) return template;
			for (int i = 1; ; i++)
			{
				string n = template + i;
				if (!names.Contains(n)) return n;
			}
		}

		public string GetToolTip()
		{
			return name;
		}

		/// <summary>
		/// Scans from the links of this list towards the parents: each link goes to
		/// <paramref name="scanBack"/>, then the scan goes on from the link's source.
		/// </summary>
		public void ScanBack(ScanBackHandler scanBack, ScanBackMode mode, object stateObject)
		{
			foreach (var l in links.ToArray())
			{
				if (l.Blocked) continue;
				if (scanBack(l, stateObject) && l.Source != null)
					l.Source.ScanBack(scanBack, mode, stateObject);
			}
		}

		private void OnModified()
		{
			CollectionModified?.Invoke(this, EventArgs.Empty);
		}

		#region ICollection
		public int Count { get { return links.Count; } }
		public bool IsSynchronized { get { return false; } }
		public object SyncRoot { get { return this; } }
		public void CopyTo(Array array, int index) { ((ICollection)links).CopyTo(array, index); }
		public IEnumerator GetEnumerator() { return links.ToArray().GetEnumerator(); }
		#endregion

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context) { Serialize(serializer, context); }
		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context) { Deserialize(deserializer, context); }
		void IDeserializationCallback.OnDeserialization(object sender) { OnDeserialization(sender); }

		protected virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(2);
			serializer.Write(owner);
			serializer.Write(name);
			// A copy of selected nodes keeps only the links between nodes of the selection.
			var selection = (context.Context as SelectionContext)?.Selection;
			serializer.Write(selection == null ? links.ToArray()
				: links.FindAll(l => selection.IsSelected(l.Source) != SelectionMode.None && selection.IsSelected(l.Target) != SelectionMode.None).ToArray());
			serializer.Write(collapsed);
			serializer.Write(blocked);
			serializer.Write(KeyWords);
		}

		protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			byte version = deserializer.ReadVersion(2);
			owner = (VLinkable)deserializer.ReadObject();
			name = deserializer.ReadString();
			links = new List<VLink>((VLink[])deserializer.ReadObject() ?? new VLink[0]);
			collapsed = deserializer.ReadBoolean();
			blocked = deserializer.ReadBoolean();
			if (version >= 2) KeyWords = deserializer.ReadObject() as string[];
		}

		protected virtual void OnDeserialization(object sender)
		{
		}

		public bool IsDisposed { get { return isDisposed; } }

		/// <summary>Disposes the links of an output (children are unlinked); a referer list only empties.</summary>
		public void Dispose()
		{
			if (isDisposed) return;
			isDisposed = true;
			foreach (var l in links.ToArray())
				l.Dispose();
			links.Clear();
			Disposed?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>The outputs of a linkable.</summary>
	public sealed class VLinkListCollection : ILinkListCollection, IVSerializable
	{
		private List<ILinkList> lists = new List<ILinkList>();
		private VLinkable owner;
		private bool isDisposed;

		public event EventHandler CollectionModified;
		public event EventHandler Disposed;

		public VLinkListCollection(VLinkable owner)
		{
			this.owner = owner;
		}

		public VLinkable Owner { get { return owner; } }
		public bool IsEmpty { get { return lists.Count == 0; } }
		public ILinkList this[int index] { get { return lists[index]; } }
		public int IndexOf(ILinkList linkList) { return lists.IndexOf(linkList); }

		public ILinkList CreateLinkList(string name, int index = -1)
		{
			return InsertLinkList(new VLinkList(owner, name), index);
		}

		public ILinkList AddLinkList(ILinkList linkList)
		{
			return InsertLinkList(linkList, -1);
		}

		public ILinkList InsertLinkList(ILinkList linkList, int index)
		{
			if (index < 0 || index > lists.Count) lists.Add(linkList);
			else lists.Insert(index, linkList);
			OnModified();
			return linkList;
		}

		public void DeleteLinkList(ILinkList linkList)
		{
			if (!lists.Remove(linkList)) return;
			linkList.Dispose();
			OnModified();
			owner?.Site?.LinksModified();
		}

		public void Swap(int index1, int index2)
		{
			var t = lists[index1];
			lists[index1] = lists[index2];
			lists[index2] = t;
			OnModified();
			owner?.Site?.LinksModified();
		}

		/// <summary>Orders the outputs by their proxies; false when the proxies don't match the outputs.</summary>
		public bool SetOrder(VLinkable[] proxies)
		{
			if (proxies == null || proxies.Length != lists.Count) return false;
			var ordered = new List<ILinkList>();
			foreach (var p in proxies)
			{
				var l = lists.Find(x => x.Proxy == p);
				if (l == null || ordered.Contains(l)) return false;
				ordered.Add(l);
			}
			lists = ordered;
			OnModified();
			return true;
		}

		private void OnModified()
		{
			CollectionModified?.Invoke(this, EventArgs.Empty);
		}

		#region ICollection
		public int Count { get { return lists.Count; } }
		public bool IsSynchronized { get { return false; } }
		public object SyncRoot { get { return this; } }
		public void CopyTo(Array array, int index) { ((ICollection)lists).CopyTo(array, index); }
		public IEnumerator GetEnumerator() { return lists.ToArray().GetEnumerator(); }
		#endregion

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(owner);
			serializer.Write(lists.ToArray());
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			owner = (VLinkable)deserializer.ReadObject();
			lists = new List<ILinkList>((ILinkList[])deserializer.ReadObject() ?? new ILinkList[0]);
		}

		public bool IsDisposed { get { return isDisposed; } }

		public void Dispose()
		{
			if (isDisposed) return;
			isDisposed = true;
			foreach (var l in lists.ToArray())
				l.Dispose();
			lists.Clear();
			Disposed?.Invoke(this, EventArgs.Empty);
		}
	}
}
