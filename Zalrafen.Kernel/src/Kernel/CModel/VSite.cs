using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// A component that holds other components (a content or linkable container).
	/// </summary>
	public interface IVContainer : IVComponent
	{
		VComponentList Components { get; }
		bool IsInterfaceContainer { get; set; }
		bool CanChangeInterfaceState { get; }
		/// <summary>Removes the interface members that are connected to nothing.</summary>
		void CleanUpInterface();
		bool ContainerAbsBlocked { get; }
		Substance Durability { get; }
		IVComponent IconExposer { get; set; }
		bool CanDropContent(InterfaceDecl decl, bool isLinkable);
		/// <summary>Whether the container's content is closed to the editors.</summary>
		Sealed Sealed { get; set; }
	}

	/// <summary>How a container's content is closed to the editors.</summary>
	public enum Sealed
	{
		/// <summary>Not sealed: the content can be opened and edited.</summary>
		Open,
		/// <summary>Sealed by the user; can be opened again.</summary>
		Temporary,
		/// <summary>Sealed for good; can't be opened again.</summary>
		Permanent,
		/// <summary>Closed because the container takes its pins from another; not changed by the user.</summary>
		InheritedVPins,
	}

	public static class SealedExtensions
	{
		/// <summary>True when <paramref name="component"/> lies inside a container that is not <see cref="Sealed.Open"/>.</summary>
		public static bool IsSealedContainerContent(this IVComponent component)
		{
			for (IVContainer p = component?.Parent; p != null; p = p.Parent)
				if (p.Sealed != Sealed.Open) return true;
			return false;
		}
	}

	/// <summary>A container that is a node of the scene tree: its children hang below its <see cref="Root"/>.</summary>
	public interface IVLinkableContainer : IVContainer
	{
		IVContainerRoot Root { get; }
		void SetDurability(Substance s);
	}

	/// <summary>
	/// The linkable root inside a linkable container, where the container's children hang.
	/// </summary>
	public interface IVContainerRoot : IVComponent
	{
		bool CanSelect { get; }
		IVComponent[] ForcedTreeSelection { get; }
		/// <summary>The links from the root to the container's top nodes; null where the root links nothing.</summary>
		ILinkList Out { get; }
		/// <summary>The root's outputs, where the container's top nodes hang.</summary>
		ILinkListCollection LinkLists { get; }
	}

	public delegate void VComponentListEventHandler(VComponentList list, VComponent item);

	/// <summary>
	/// The components of a container or site. An owning list disposes its components with itself.
	/// </summary>
	public sealed class VComponentList : IList<VComponent>, IList, IVSerializable, IDisposable
	{
		private List<VComponent> items = new List<VComponent>();
		private bool owning;
		private int updateCount;
		private bool modifiedInUpdate;

		public event VComponentListEventHandler ItemAdded;
		public event VComponentListEventHandler ItemRemoved;
		public event EventHandler CollectionModified;

		public VComponentList() : this(false) { }

		public VComponentList(bool owning)
		{
			this.owning = owning;
		}

		public bool Owning { get { return owning; } }

		public int Count { get { return items.Count; } }
		public int Length { get { return items.Count; } }

		public VComponent this[int index]
		{
			get { return items[index]; }
			set
			{
				VComponent old = items[index];
				items[index] = value;
				if (old != null) OnRemoved(old);
				if (value != null) OnAdded(value);
			}
		}

		public VComponent this[string name]
		{
			get
			{
				foreach (var c in items)
					if (c.Name == name) return c;
				return null;
			}
		}

		public void Add(VComponent item)
		{
			if (item == null) throw new ArgumentNullException("item");
			if (items.Contains(item)) return;
			items.Add(item);
			OnAdded(item);
		}

		public void AddRange(IEnumerable<VComponent> range)
		{
			BeginUpdate();
			try
			{
				foreach (var c in range) Add(c);
			}
			finally { EndUpdate(); }
		}

		public void Insert(int index, VComponent item)
		{
			if (item == null) throw new ArgumentNullException("item");
			if (items.Contains(item)) return;
			items.Insert(index, item);
			OnAdded(item);
		}

		public bool Remove(VComponent item)
		{
			if (!items.Remove(item)) return false;
			OnRemoved(item);
			return true;
		}

		public void RemoveAt(int index)
		{
			VComponent item = items[index];
			items.RemoveAt(index);
			OnRemoved(item);
		}

		public void Clear()
		{
			BeginUpdate();
			try
			{
				for (int i = items.Count - 1; i >= 0; i--) RemoveAt(i);
			}
			finally { EndUpdate(); }
		}

		public bool Contains(VComponent item) { return items.Contains(item); }
		public int IndexOf(VComponent item) { return items.IndexOf(item); }

		/// <summary>The item with that ID; null when there is none.</summary>
		public VComponent this[Guid id]
		{
			get
			{
				foreach (var c in items)
					if (c != null && c.ID == id) return c;
				return null;
			}
		}

		/// <summary>Moves the item one place back (to a higher index); returns its index.</summary>
		public int IncreaseIndex(VComponent item)
		{
			return Move(item, +1);
		}

		/// <summary>Moves the item one place forward (to a lower index); returns its index.</summary>
		public int DecreaseIndex(VComponent item)
		{
			return Move(item, -1);
		}

		private int Move(VComponent item, int step)
		{
			int i = items.IndexOf(item);
			if (i < 0) return -1;
			int j = i + step;
			if (j < 0 || j >= items.Count) return i;
			items[i] = items[j];
			items[j] = item;
			OnModified();
			return j;
		}
		public void CopyTo(VComponent[] array, int arrayIndex) { items.CopyTo(array, arrayIndex); }
		public VComponent[] ToArray() { return items.ToArray(); }
		public IEnumerator<VComponent> GetEnumerator() { return items.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
		public bool IsReadOnly { get { return false; } }

		/// <summary>Holds CollectionModified back until the matching EndUpdate.</summary>
		public void BeginUpdate() { updateCount++; }

		public void EndUpdate()
		{
			if (updateCount > 0 && --updateCount == 0 && modifiedInUpdate)
			{
				modifiedInUpdate = false;
				CollectionModified?.Invoke(this, EventArgs.Empty);
			}
		}

		private void OnAdded(VComponent item)
		{
			ItemAdded?.Invoke(this, item);
			OnModified();
		}

		private void OnRemoved(VComponent item)
		{
			ItemRemoved?.Invoke(this, item);
			OnModified();
		}

		private void OnModified()
		{
			if (updateCount > 0) modifiedInUpdate = true;
			else CollectionModified?.Invoke(this, EventArgs.Empty);
		}

		#region IList
		object IList.this[int index] { get { return items[index]; } set { this[index] = (VComponent)value; } }
		int IList.Add(object value) { Add((VComponent)value); return items.IndexOf((VComponent)value); }
		bool IList.Contains(object value) { return items.Contains(value as VComponent); }
		int IList.IndexOf(object value) { return items.IndexOf(value as VComponent); }
		void IList.Insert(int index, object value) { Insert(index, (VComponent)value); }
		void IList.Remove(object value) { Remove(value as VComponent); }
		bool IList.IsFixedSize { get { return false; } }
		void ICollection.CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
		bool ICollection.IsSynchronized { get { return false; } }
		object ICollection.SyncRoot { get { return this; } }
		#endregion

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(owning);
			serializer.Write(items.ToArray());
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			owning = deserializer.ReadBoolean();
			items = new List<VComponent>((VComponent[])deserializer.ReadObject() ?? new VComponent[0]);
		}

		public void Dispose()
		{
			if (owning)
				foreach (var c in items.ToArray())
					c.Dispose();
			items.Clear();
		}
	}

	/// <summary>
	/// The registry of the components of one scene or project: every component is created on a
	/// site. It counts changes (BeginUpdate/EndUpdate, BeginUpdateLinks/EndUpdateLinks), marks the
	/// document as needing a save, and knows the render pipe it is shown in.
	/// </summary>
	public class VSite : IVSerializable, IDeserializationCallback, IFinalDeserializationCallback, IDisposableEx
	{
		private VComponentList components = new VComponentList(false);
		private WatchManager watchManager;
		private string name;
		private bool needSave;
		private int updateCount, linkUpdateCount;
		private bool modifiedInUpdate, linksModifiedInUpdate;
		private int? pipeIndex;
		private bool isDisposed, isDisposing;

		/// <summary>Raised when a component of the site changed (after the outermost EndUpdate).</summary>
		public event EventHandler ModelModified;
		/// <summary>Raised when links between the components changed.</summary>
		public event EventHandler LinksChanged;
		public event EventHandler NeedSaveChanged;
		public event EventHandler Disposed;

		public VSite()
		{
			watchManager = new WatchManager(this);
		}

		public virtual string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>The designer's state of the document (saved with it).</summary>
		public object DesignTag { get; set; }

		/// <summary>All components created on this site.</summary>
		public VComponentList Components { get { return components; } }

		public WatchManager WatchManager { get { return watchManager; } }

		/// <summary>A read-only site (a referenced module) can't be edited.</summary>
		public bool ReadOnly { get; set; }

		public int TriggerRankMethod { get; set; }
		public int TriggerRankEvent { get; set; }
		public int PendingExpressionsForCompile { get; set; }
		public bool SubstanceWarningShown { get; set; }

		/// <summary>The render pipe that shows this site, if any.</summary>
		public int? PipeIndex
		{
			get { return pipeIndex; }
			set
			{
				if (pipeIndex == value) return;
				pipeIndex = value;
				foreach (var c in components.ToArray())
					(c as IPipeIndexDependant)?.PipeIndexChanged(value);
			}
		}

		/// <summary>The pipe index, 0 when there is none.</summary>
		public int PipeIndexPositive { get { return pipeIndex.HasValue && pipeIndex.Value > 0 ? pipeIndex.Value : 0; } }

		internal void Add(VComponent component)
		{
			if (isDisposing) return;
			components.Add(component);
			Modified(component);
		}

		internal void Remove(VComponent component)
		{
			components.Remove(component);
			if (!isDisposing) Modified(component);
		}

		/// <summary>A component of the site was invalidated.</summary>
		internal virtual void ComponentInvalidated(VComponent component)
		{
		}

		#region Change tracking

		public virtual bool NeedSave
		{
			get { return needSave; }
			set
			{
				if (isDisposing || needSave == value) return;
				needSave = value;
				OnNeedSaveChanged();
			}
		}

		protected virtual void OnNeedSaveChanged()
		{
			NeedSaveChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>True between BeginUpdate and the matching EndUpdate.</summary>
		public bool Updating { get { return updateCount > 0; } }

		public void BeginUpdate()
		{
			updateCount++;
		}

		public void EndUpdate()
		{
			if (updateCount == 0) throw new InvalidOperationException("EndUpdate without BeginUpdate");
			if (--updateCount == 0 && modifiedInUpdate)
			{
				modifiedInUpdate = false;
				Update();
			}
		}

		public void BeginUpdateLinks()
		{
			linkUpdateCount++;
		}

		public void EndUpdateLinks()
		{
			if (linkUpdateCount == 0) throw new InvalidOperationException("EndUpdateLinks without BeginUpdateLinks");
			if (--linkUpdateCount == 0 && linksModifiedInUpdate)
			{
				linksModifiedInUpdate = false;
				LinksModified();
			}
		}

		/// <summary><paramref name="component"/> changed: the site needs a save and its model an update.</summary>
		public void Modified(object component)
		{
			if (isDisposing) return;
			NeedSave = true;
			Update();
		}

		/// <summary>The model changed; listeners are told now, or at the outermost EndUpdate.</summary>
		public void Update()
		{
			if (isDisposing) return;
			if (updateCount > 0)
			{
				modifiedInUpdate = true;
				return;
			}
			ModelModified?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Links changed: the model is invalid; told now, or at the outermost EndUpdateLinks.</summary>
		public void LinksModified()
		{
			if (isDisposing) return;
			if (linkUpdateCount > 0)
			{
				linksModifiedInUpdate = true;
				return;
			}
			InvalidateModel();
			LinksChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>The structure of the scene changed and has to be scanned again.</summary>
		public virtual void InvalidateModel()
		{
		}

		/// <summary>
		/// The scene's external interface: the root folder (the main container's, holding the nodes
		/// outside any externalized one) and a folder for each externalized node, nested as the
		/// nodes are; each folder holds the externals of the nodes for which it is the nearest one.
		/// </summary>
		public VExternalCollection CollectExternals()
		{
			IVComponent rootNode = null;
			foreach (VComponent c in components)
				if (c.Parent == null && (rootNode == null || c is VModuleMainContainer))
					rootNode = c;
			var folders = new Dictionary<IVComponent, VExternalCollection>();
			var root = new VExternalCollection(rootNode as IExternalizable);
			if (rootNode != null) folders[rootNode] = root;
			foreach (VComponent c in components)
			{
				VExternalCollection folder = FolderOf(c, root, folders);
				foreach (PropertyDescriptor pd in c.Properties)
				{
					VProperty p = (pd as VPropertyDescriptor)?.VProperty;
					if (p != null && p.IsExternal) folder.Add(p.External);
				}
				foreach (VMethod m in c.Methods)
					if (m.IsExternal) folder.Add(m.External);
				foreach (VEvent e in c.Events)
					if (e.IsExternal) folder.Add(e.External);
			}
			return root;
		}

		/// <summary>The folder of the nearest externalized node at or above <paramref name="c"/>; the root when there is none.</summary>
		static VExternalCollection FolderOf(IVComponent c, VExternalCollection root, Dictionary<IVComponent, VExternalCollection> folders)
		{
			IVComponent f = c;
			while (f != null && !((f as IExternalizable)?.Externalized ?? false))
				f = f.Parent;
			if (f == null) return root;
			VExternalCollection coll;
			if (!folders.TryGetValue(f, out coll))
			{
				folders[f] = coll = new VExternalCollection(f as IExternalizable);
				FolderOf(f.Parent, root, folders).AddSubFolder(coll);
			}
			return coll;
		}

		#endregion

		#region Serialization

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context) { Serialize(serializer, context); }
		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context) { Deserialize(deserializer, context); }
		void IDeserializationCallback.OnDeserialization(object sender) { OnDeserialization(sender); }
		void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context) { OnFinalDeserialization(sender, context); }

		protected virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(name);
			serializer.Write(DesignTag is IVSerializable ? DesignTag : null);
			serializer.Write(components);
			serializer.Write(watchManager);
		}

		protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			name = deserializer.ReadString();
			DesignTag = deserializer.ReadObject();
			components = (VComponentList)deserializer.ReadObject();
			watchManager = (WatchManager)deserializer.ReadObject();
		}

		protected virtual void OnDeserialization(object sender)
		{
		}

		/// <summary>Runs after every deserialization callback.</summary>
		protected virtual void OnFinalDeserialization(object sender, StreamingContext context)
		{
		}

		#endregion

		#region Dispose

		public bool IsDisposed { get { return isDisposed; } }
		public bool IsDisposing { get { return isDisposing; } }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Disposes every component of the site.</summary>
		protected virtual void Dispose(bool disposing)
		{
			if (isDisposed || !disposing) return;
			isDisposing = true;
			try
			{
				foreach (var c in components.ToArray())
					c.Dispose();
				components.Clear();
			}
			finally
			{
				isDisposing = false;
				isDisposed = true;
			}
			Disposed?.Invoke(this, EventArgs.Empty);
		}

		#endregion
	}
}
