using System;
using System.Collections;
using System.IO;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
	/// <summary>
	/// Base class for all hardware sets in the profile.
	/// </summary>
	public abstract class HardwareSet : VProfileItem, ICollection, IProfile_HardwareSet
	{
		/// <summary>
		/// Name of the hardware set.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// Returns true if the HardwareEntry type is of the correct type for a hardware set.
		/// </summary>
		/// <param name="hwSetType">HardwareEntry type.</param>
		/// <returns></returns>
		protected abstract bool CheckType(Type hwSetType);

		/// <summary>
		/// Creates the default entry for this hardware set.
		/// </summary>
		/// <param name="forIndex">Index of the entry used as parameter to create the correct shortcut for Tracking/Chroma/Synctricity.</param>
		/// <returns></returns>
		public abstract HardwareEntry CreateDefaultEntry(int forIndex);

		/// <summary>
		/// UI-independent variant of the CreateMenu method for this hardware set.
		/// </summary>
		/// <param name="parent">Parent of the submenu.</param>
		/// <param name="createSubMenuHandler">CreateSubMenuHandler callback to create each submenu.</param>
		public abstract void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler);

		#region IndexerProperty
		object IProfile_HardwareSet.this[int index] { get { return this[index]; } }
		/// <summary>
		/// Gets the item at a specific index.
		/// </summary>
		/// <value></value>
		public HardwareEntry this[int index]
		{
			get
			{
				// Out-of-range indexes return null instead of throwing.
				if (index < 0 || index >= this.entries.Count)
					return null;
				return (HardwareEntry)this.entries[index];
			}
		}
		#endregion

		ArrayList entries = new ArrayList();
		/// <summary>
		/// Initializes a new instance of the <see cref="HardwareSet"/> class.
		/// </summary>
		protected HardwareSet()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="HardwareSet"/> class.
		/// </summary>
		/// <param name="hardwareSet">The hardware set.</param>
		/// <param name="clone">if set to <c>true</c> then clone.</param>
		protected HardwareSet(HardwareSet hardwareSet, bool clone) :base(hardwareSet, clone)
		{
			// Entries are cloned, so the copy never shares entry instances with the source set.
			foreach (HardwareEntry entry in hardwareSet)
				Add(entry.Clone());
		}

		#region IKernelSerializable Members
		/// <summary>
		/// Serializes the hardwareset to the given serializer.
		/// </summary>
		/// <param name="serializer">The serializer.</param>
		/// <param name="context">The context.</param>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);
			serializer.WriteVersion(1);
			// The base data goes first, then this version, then the entries; Deserialize reads in
			// the same order.
			serializer.Write( (HardwareEntry[]) this.entries.ToArray(typeof(HardwareEntry)) );
		}

		private HardwareEntry[] _entries;
		/// <summary>
		/// Deserializes the hardwareset from the given deserializer.
		/// </summary>
		/// <param name="deserializer">The deserializer.</param>
		/// <param name="context">The context.</param>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion(1);
			// Held until OnDeserialization, when the entries array has been fully read.
			_entries = (HardwareEntry[]) deserializer.ReadObject();
		}

		/// <summary>
		/// Recreates the internal Array based data
		/// </summary>
		/// <param name="sender">The sender.</param>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization (sender);
			
			this.entries = new ArrayList();
			// Throws if the stream held a null array.
			for (int i = 0; i < _entries.Length; i++)
				this.entries.Add(_entries[i]);
			_entries = null;
		}
		#endregion


		/// <summary>
		/// Appends a new entry to the end of the collection.
		/// </summary>
		/// <param name="entry">The entry to add.</param>
		public void Add(HardwareEntry entry)
		{
			if (entry == null) throw new ArgumentNullException("HardwareEntry");
			if (!CheckType(entry.GetType())) throw new InvalidOperationException("Invalid type of HardwareEntry");
			// Contains uses Equals, so an entry equal to one already present is rejected as well.
			if (this.entries.Contains(entry)) throw new InvalidOperationException("duplicate HardwareEntry");
			this.entries.Add(entry);
		}

		/// <summary>
		/// Inserts the specified entry at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the entry.</param>
		/// <param name="entry">The entry.</param>
		public void Insert(int index, HardwareEntry entry)
		{
			if (entry == null) throw new ArgumentNullException("HardwareEntry");
			if (!CheckType(entry.GetType())) throw new InvalidOperationException("Invalid type of HardwareEntry");
			if (this.entries.Contains(entry)) throw new InvalidOperationException("duplicate HardwareEntry");
			// Unlike Move, Add, Insert and Remove do not call OnModified.
			this.entries.Insert(index, entry);
		}

		/// <summary>
		/// Gets the index of the specified entry.
		/// </summary>
		/// <param name="entry">The entry.</param>
		/// <returns>The zero-based index or -1 if the entry is not in the collection.</returns>
		public int IndexOf(HardwareEntry entry)
		{
			return this.entries.IndexOf(entry);
		}

		/// <summary>
		/// Removes the specified entry from the collection.
		/// </summary>
		/// <param name="entry">The entry to remove.</param>
		public void Remove(HardwareEntry entry)
		{
			int i = IndexOf(entry);
			if (i >= 0)
				RemoveAt(i);
		}

		/// <summary>
		/// Removes the entry at the given index from the collection.
		/// </summary>
		/// <param name="index">The zero-based index to remove.</param>
		public void RemoveAt(int index)
		{
			this.entries.RemoveAt(index);
		}

		/// <summary>
		/// Moves the specified entry to a new zero-based index.
		/// </summary>
		/// <param name="entry">The entry.</param>
		/// <param name="newIndex">The new zero-based index.</param>
		/// <remarks>
		/// OnModified is called.
		/// </remarks>
		public void Move(HardwareEntry entry, int newIndex)
		{
			// newIndex may equal Count; after the removal this places the entry at the end.
			// Example: Count 3, entry at 0, newIndex 3 throws in Insert, since only 2 items
			// remain.
			if (newIndex < 0 || newIndex > Count) throw new IndexOutOfRangeException();

			int oldIndex = IndexOf(entry);
			if (oldIndex < 0)
				return;

			if (newIndex != oldIndex)
			{
				this.entries.RemoveAt(oldIndex);
				this.entries.Insert(newIndex, entry);
				OnModified();
			}
		}

		/// <summary>
		/// Moves the index of the specified index.
		/// </summary>
		/// <param name="index">The old index.</param>
		/// <param name="newIndex">The new index.</param>
		/// <remarks>
		/// OnModified is called.
		/// </remarks>
		public void Move(int index, int newIndex)
		{
			// An invalid index gives a null entry, so IndexOf returns -1 and nothing moves.
			Move(this[index], newIndex);
		}


		/// <summary>
		/// Copies the item.
		/// </summary>
		/// <returns></returns>
		new public HardwareSet Copy()
		{
			return ((IProfileItem)this).Copy() as HardwareSet;
		}

		#region ICloneable Members

		/// <summary>
		/// Clones the item.
		/// </summary>
		new public HardwareSet Clone()
		{
			return ((ICloneable)this).Clone() as HardwareSet;
		}

		#endregion

		#region ICollection Members

		/// <summary>
		/// Gets a value indicating whether the <see cref="T:System.Collections.ICollection"/> is synchronized (thread safe).
		/// </summary>
		/// <value></value>
		public bool IsSynchronized
		{
			get { return false; }
		}

		/// <summary>
		/// Gets the number of elements contained in the <see cref="T:System.Collections.ICollection"/>.
		/// </summary>
		/// <value></value>
		public int Count
		{
			get { return this.entries.Count; }
		}

		/// <summary>
		/// Copies the elements of the <see cref="T:System.Collections.ICollection"/> 
		/// to an <see cref="T:System.Array"/>, starting at a particular <see cref="T:System.Array"/> index.
		/// </summary>
		/// <param name="array">The <see cref="T:System.Array"/> that is the destination of the elements copied from <see cref="T:System.Collections.ICollection"/>. The <see cref="T:System.Array"/> must have zero-based indexing.</param>
		/// <param name="index">The zero-based index in <paramref name="array"/> at which copying begins.</param>
		public void CopyTo(Array array, int index)
		{
			this.entries.CopyTo(array, index);
		}

		/// <summary>
		/// Gets an object that can be used to synchronize access to the <see cref="T:System.Collections.ICollection"/>.
		/// </summary>
		/// <value></value>
		public object SyncRoot
		{
			// Returns the set itself; IsSynchronized is false, so callers must lock on it
			// themselves.
			get { return this; }
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Returns an enumerator that can iterate through a collection.
		/// </summary>
		/// <returns>
		/// An <see cref="T:System.Collections.IEnumerator"/> that can be used to iterate through the collection.
		/// </returns>
		public IEnumerator GetEnumerator()
		{
			return this.entries.GetEnumerator();
		}

		#endregion

		/// <summary>
		/// Prints the specified hardware set into a readable format.
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <param name="indent">Text intend.</param>
		public override void Print(TextWriter writer, int indent)
		{
			writer.WriteLine("{0}{1}:", new string(' ', indent), Name);
			for (int i=0; i<Count; i++)
			{
				writer.Write("{0}{1} = ", new string(' ', indent+1), i);
				// Relies on the entry's Print writing its own line ending.
				this[i].Print(writer, 0);
			}
		}

		/// <summary>
		/// Returns true if a hardwareset hangs from another instance.
		/// </summary>
		public virtual bool IsLocalHardwareDependent
		{
			get
			{
				foreach (HardwareEntry entry in this)
					if (entry.IsLocalHardwareDependent) return true;
				return false;
			}
		}

	}
}
