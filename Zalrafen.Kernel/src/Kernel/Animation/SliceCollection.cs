using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;


namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// Specialized collection for animated objects. This collection is used
	/// foe the Animation.Slices member.
	/// </summary>
	[Localizable(false)]
	public class SliceCollection : ISliceCollection, IList, ICollection, IEnumerable, IVSerializable, IDeserializationCallback
	{
		private Animation animation;
		/// <summary>
		/// The array is null while the collection is empty, and slots at or above sliceCount are
		/// null.
		/// </summary>
		private Slice[] slices;
		private int sliceCount;

		public event SliceEventHandler SliceAdded;
		public event SliceEventHandler SliceRemoved;
		public event SliceEventHandler SliceMoved;
		public event SliceEventHandler SliceChanged;


		/// <summary>
		/// Gets the animation owning this collection.
		/// </summary>
		public Animation Animation
		{
			get { return animation; }
		}

		const string defaultName = "Slice";


		/// <summary>
		/// Initializes an instance of a slice collection object. This constructor rarely
		/// makes sense to be called manually.
		/// </summary>
		/// <param name="animation">The animation owning this collection.</param>
		public SliceCollection(Animation animation)
		{
			// The owner is required. The slice array itself is created lazily by the first Insert.
			if (animation == null)
			{
				throw new ArgumentNullException("animation");
			}
			this.animation = animation;			
		}


		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(this.animation);
			serializer.Write(this.slices);
			serializer.Write(this.sliceCount);
		}


		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			// The fields are read in the same order, and with the same version, as Serialize
			// writes them.
			deserializer.ReadVersion(1);
			this.animation = (Animation)deserializer.ReadObject();
			this.slices = (Slice[])deserializer.ReadObject();
			this.sliceCount = deserializer.ReadInt32();
		}


		/// <summary>
		/// Serialize writes no event subscriptions, so the collection must re-attach its handlers
		/// once the object graph is complete.
		/// </summary>
		public void OnDeserialization(object sender)
		{
			for (int i = 0; i < sliceCount; i++)
			{
				HookEvents(slices[i]);
			}
		}


		private void HookEvents(Slice slice)
		{
			slice.NameChanging += new ValueChangeEventHandler(slice_NameChanging);
			slice.OrdinalChanging += new ValueChangeEventHandler(slice_OrdinalChanging);
			slice.SliceChanged += new SliceEventHandler(SliceCollection_SliceChanged);
			slice.Disposed += new EventHandler(slice_Disposed);
		}


		private void UnhookEvents(Slice slice)
		{
			slice.NameChanging -= new ValueChangeEventHandler(slice_NameChanging);
			slice.OrdinalChanging -= new ValueChangeEventHandler(slice_OrdinalChanging);
			slice.SliceChanged -= new SliceEventHandler(SliceCollection_SliceChanged);
			slice.Disposed -= new EventHandler(slice_Disposed);
		}


		#region IList Members

		/// <summary>
		/// Specifies whether or not the collection is read-only; hard-wired to value false.
		/// </summary>
		public bool IsReadOnly
		{
			get { return false; }
		}


		/// <summary>
		/// This operation is not supported; the getter returns null and the setter has no effect.
		/// </summary>
		object IList.this[int index]
		{
			get { return null; }
			set { new NotImplementedException(); }
		}


		/// <summary>
		/// Gets the slice at the specified invariant index.
		/// </summary>
		public Slice this[int index]
		{
			get
			{
				if (index < 0 || index >= sliceCount)
				{
					throw new ArgumentOutOfRangeException();
				}
				return slices[index];
			}
		}


		/// <summary>
		/// Gets the slice with the specified ordinal.
		/// </summary>
		public Slice this[uint ordinal]
		{
			get { return GetSliceByOrdinal(ordinal); }
		}


		/// <summary>
		/// Gets the slice with the specified name.
		/// </summary>
		public Slice this[string name]
		{
			get { return GetSliceByName(name); }
		}


		/// <summary>
		/// Gets the slice with the specified name.
		/// </summary>
		/// <param name="name">The name of the slice.</param>
		/// <returns>A slice having the specified name.</returns>
		public Slice GetSliceByName(string name)
		{
			for (int i = 0; i < sliceCount; i++)
			{
				if (slices[i].Name == name)
				{
					return slices[i];
				}
			}
			// Lookup by name throws when nothing matches. IndexOf(string) returns -1 instead, for
			// callers that only need to check.
			throw new AnimationException("No slice matches specified name!");
		}


		/// <summary>
		/// Gets the slice with the specified ordinal.
		/// </summary>
		/// <param name="ordinal">The ordinal of the desired slice.</param>
		/// <returns>A slice having the specified ordinal.</returns>
		public Slice GetSliceByOrdinal(uint ordinal)
		{
			for (int i = 0; i < sliceCount; i++)
			{
				if (slices[i].Ordinal == ordinal)
				{
					return slices[i];
				}
			}
			throw new AnimationException("No slice matches specified ordinal!");
		}


		/// <summary>
		/// Inserts the specified slice at the specified invariant position.
		/// </summary>
		/// <param name="index">The index where to insert the slice.</param>
		/// <param name="value">The slice object to insert.</param>
		void IList.Insert(int index, object value)
		{
			Insert(index, (Slice)value);
		}


		private void Insert(int index, Slice slice)			
		{
			if (slices == null)
			{
				slices = new Slice[4];
			}
			else
			{
				// Capacity doubles when full, giving 4, 8, 16 and so on.
				if (sliceCount == slices.Length)
				{
					Slice[] newSlices = new Slice[slices.Length * 2];
					Array.Copy(slices, 0, newSlices, 0, slices.Length);
					slices = newSlices;
				}
			}

			// Opens a gap at index by shifting slices[index..sliceCount-1] one slot right.
			// Array.Copy handles the overlapping ranges. Index must lie in 0..Count, otherwise
			// Array.Copy throws before sliceCount changes.
			Array.Copy(slices, index, slices, index + 1, sliceCount - index);
			++sliceCount;
			slices[index] = slice;

			HookEvents(slice);
			if (SliceAdded != null)
			{
				SliceAdded(this, slice);
			}
			if (index != sliceCount - 1 && SliceMoved != null)
			{
				SliceMoved(this, slice);
			}
		}


		/// <summary>
		/// Appends a new slice to the collection.
		/// </summary>
		/// <param name="value">The slice object to append.</param>
		int IList.Add(object value)
		{
			return Add((Slice)value);
		}


		/// <summary>
		/// Appends the specified slice to the collection.
		/// </summary>
		/// <param name="slice">The slice object to append.</param>
		/// <returns>The position of the appended slice object.</returns>
		public int Add(Slice slice)
		{
			Insert(sliceCount, slice);
			// Insert appended at the old count, so the new slice sits at Count - 1.
			return sliceCount - 1;
		}


		/// <summary>
		/// Removes the specified object.
		/// </summary>
		/// <param name="value">The slice to remove.</param>
		void IList.Remove(object value)
		{
			Remove((Slice)value);
		}


		/// <summary>
		/// Removes the specified object.
		/// </summary>
		/// <param name="slice">The slice to remove.</param>
		public void Remove(Slice slice)
		{
			int pos = IndexOf(slice);
			if (pos >= 0)
			{
				RemoveAt(pos);
			}
		}


		/// <summary>
		/// Removes the item at the specified index or position.
		/// </summary>
		/// <param name="index">index of the item to remove</param>
		void IList.RemoveAt(int index)
		{
			RemoveAt(index);
		}


		/// <summary>
		/// Removes the item at the specified index or position.
		/// </summary>
		/// <param name="index">index of the item to remove</param>
		private void RemoveAt(int index)
		{
			if (index >= 0 && index < sliceCount)
			{
				Slice slice = slices[index];
				// Closes the gap by shifting the tail one slot left. With 4 slices and index 1,
				// slices[2..3] move to [1..2] and slot 3 is then cleared.
				Array.Copy(slices, index + 1, slices, index, sliceCount - index - 1);
				// Clears the freed slot so the array keeps no reference to the removed slice.
				// Every slot at or above sliceCount stays null.
				slices[--sliceCount] = null;

				if (sliceCount == 0)
				{
					// An empty collection drops its array, and the next Insert starts again with 4
					// slots.
					slices = null;
				}

				if (this.SliceRemoved != null)
				{
					// SliceRemoved fires after the slice has left the array but before it is
					// disposed, so listeners still see a live slice.
					this.SliceRemoved(this, slice);
				}
				// Handlers are detached before Dispose so that the slice's Disposed event no
				// longer reaches slice_Disposed, which would otherwise look the slice up and try
				// to remove it a second time.
				UnhookEvents(slice);
				slice.Dispose();
			}
			else
			{
				throw new AnimationException("Illegal slice index!");
			}
		}


		/// <summary>
		/// Removes all slices from the slice collection.
		/// </summary>
		public void Clear()
		{
			while (sliceCount > 0)
			{
				// Removing from the end means no slices have to be shifted. Each removal still
				// raises SliceRemoved and disposes the slice.
				RemoveAt(sliceCount - 1);
			}
			slices = null;
			sliceCount = 0;
		}


		/// <summary>
		/// Returns true, if the collection contains the specified object; false otherwise.
		/// </summary>
		/// <param name="value">The ellement to check.</param>
		/// <returns>True, if the collection contains the specified object; false otherwise.</returns>
		bool IList.Contains(object value)
		{
			return Contains((Slice)value);
		}


		/// <summary>
		/// Returns true, if the collection contains the specified slice; false otherwise.
		/// </summary>
		/// <param name="slice">The slice to check.</param>
		/// <returns>True, if the collection contains the specified slice; false otherwise.</returns>
		bool ISliceCollection.Contains(ISlice slice)
		{
			return Contains((Slice)slice);
		}


		/// <summary>
		/// Returns true, if the collection contains the specified slice; false otherwise.
		/// </summary>
		/// <param name="slice">The slice to check.</param>
		/// <returns>True, if the collection contains the specified slice; false otherwise.</returns>
		public bool Contains(Slice slice)
		{
			if (IndexOf(slice) >= 0)
			{
				return true;
			}
			return false;
		}


		/// <summary>
		/// Searches for the specified object and returns its index or -1 if not found.
		/// </summary>
		/// <param name="value">The slice to search.</param>
		/// <returns>The index of the slice object or -1 if not found.</returns>
		int IList.IndexOf(object value)
		{
			return IndexOf((Slice)value);
		}


		/// <summary>
		/// Searches for the specified object and returns its index or -1 if not found.
		/// </summary>
		/// <param name="slice">The slice to search.</param>
		/// <returns>The index of the slice object or -1 if not found.</returns>
		public int IndexOf(Slice slice)
		{
			for (int i = 0; i < sliceCount; i++)
			{
				if (slices[i].Equals(slice))
				{
					return i;
				}
			}
			return -1;
		}


		/// <summary>
		/// Searches for the slice with the specified name and returns its index or -1 if not found.
		/// </summary>
		/// <param name="sliceName">The name of the slice to search.</param>
		/// <returns>The index of the slice object or -1 if not found.</returns>
		public int IndexOf(string sliceName)
		{
			for (int i = 0; i < sliceCount; i++)
			{
				if (slices[i].Name == sliceName)
				{
					return i;
				}
			}
			return -1;
		}


		/// <summary>
		/// Specifies whether the collection has fixed size or not; hard-wired to value false.
		/// </summary>
		public bool IsFixedSize
		{
			get { return false; }
		}


		/// <summary>
		/// Moves the specified slice index.
		/// </summary>
		/// <param name="slice">The slice.</param>
		/// <param name="newIndex">The new index.</param>
		public void Move(Slice slice, int newIndex)
		{
			int pos = IndexOf(slice);
			if (pos != -1)
			{
				if (newIndex >= 0)
				{
					// An index past the end is clamped to the last position rather than rejected.
					if (newIndex >= sliceCount)
					{
						newIndex = sliceCount - 1;
					}
					Slice t = slice;

					// Moving from 1 to 3 shifts slices[2..3] down to [1..2] and then stores the
					// slice at 3. Moving from 3 to 1 shifts [1..2] up to [2..3]. When newIndex
					// equals pos nothing moves, but SliceMoved is still raised.
					if (newIndex > pos)
					{
						Array.Copy(slices, pos + 1, slices, pos, newIndex - pos);
						slices[newIndex] = t;
					}
					else if (newIndex < pos)
					{
						Array.Copy(slices, newIndex, slices, newIndex + 1, pos - newIndex);
						slices[newIndex] = t;
					}
					if (SliceMoved != null)
					{
						SliceMoved(this, slice);
					}
				}
				else
				{
					throw new AnimationException("Negative slice index!");
				}
			}
			else
			{
				throw new AnimationException("Slice not found in slice collection!");
			}
		}

		#endregion


		#region ICollection Members

		/// <summary>
		/// Specify whether collection is synchronized or not; hard-wired to value false.
		/// </summary>
		public bool IsSynchronized
		{
			get { return false; }
		}


		/// <summary>
		/// Gets the number of slices in the collection.
		/// </summary>
		public int Count
		{
			get { return sliceCount; }
		}


		/// <summary>
		/// Copies the collection to an array beginning at the specified index.
		/// </summary>
		/// <param name="array">Destination array to copy to.</param>
		/// <param name="index">Index in destination array to index.</param>
		public void CopyTo(Array array, int index)
		{
			// When the collection is empty, slices may be null, and Array.Copy would throw on a
			// null source. A negative destination index is treated as 0.
			if (sliceCount > 0)
			{
				Array.Copy(slices, 0, array, index < 0 ? 0 : index, sliceCount);
			}
		}


		/// <summary>
		/// Specifies the root object to synchronize with; hard-wired to return null.
		/// </summary>
		public object SyncRoot
		{
			get { return null; }
		}

		#endregion


		#region ISliceCollection Members

		int ISliceCollection.Count
		{
			get { return this.Count; }
		}


		ISlice ISliceCollection.this[string name]
		{
			get { return this[name]; }
		}


		ISlice ISliceCollection.this[int index]
		{
			get { return this[index]; }
		}

		#endregion


		#region IEnumerable Members

		private class SliceCollectionEnumerator : IEnumerator
		{
			private Slice[] items;
			private int itemCount;

			private int pos = -1;

			public SliceCollectionEnumerator(SliceCollection slices)
			{
				// The enumerator works on a copy of the array, so adding or removing slices during
				// a foreach does not disturb it. When the collection is empty, items stays null
				// and itemCount is 0, so Current never indexes it.
				this.itemCount = slices.sliceCount;
				if (slices.slices != null)
					this.items = (Slice[])slices.slices.Clone();
			}

			public void Reset()
			{
				pos = -1;
			}


			public object Current
			{
				get
				{
					if (pos < 0 || pos >= itemCount)
						throw new IndexOutOfRangeException();

					return items[pos];
				}
			}

			public bool MoveNext()
			{
				return ((++pos) < itemCount);
			}
		}


		/// <summary>
		/// Gets an enumerator for the collection.
		/// </summary>
		/// <returns>An IEnumerator object over the list.</returns>
		public IEnumerator GetEnumerator()
		{
			return new SliceCollectionEnumerator(this);
		}

		#endregion


		#region Utility members

		/// <summary>
		/// Gets an unique slice name that coult be used to create a new slice in this collection.
		/// Note that the new name will be known only as long as no other slices are
		/// added to the collection.
		/// </summary>
		/// <param name="newName">Contains the new name if the method succeeds.</param>
		/// <param name="newOrdinal">Contains the new ordinal if the method succeeds.</param>
		public void GetUniqueName(out string newName, out uint newOrdinal)
		{
			GetUniqueName(defaultName, out newName, out newOrdinal);
		}


		/// <summary>
		/// See GetUniqueName(out string, out uint);
		/// </summary>
		/// <param name="template">Contains the template or prefix that should be used.</param>
		/// <param name="newName">Contains the new name if the method succeeds.</param>
		/// <param name="newOrdinal">Contains the new ordinal if the method succeeds.</param>
		public void GetUniqueName(
			string template,
			out string newName,
			out uint newOrdinal)
		{
			if (template == null)
			{
				template = defaultName;
			}

			int i = 0;
			string uniqueName;
			while (true)
			{
				// Tries the template itself first, then "template (1)", "template (2)" and so on.
				// If "Slice" and "Slice (1)" are taken, the result is "Slice (2)".
				uniqueName = (i == 0 ? template : String.Format("{0} ({1})", template, i));
				int k = 0;
				for (k = 0; k < sliceCount; k++)
				{
					if (slices[k].Name == uniqueName)
					{
						break;
					}
				}
				if (k == sliceCount)
				{
					break;
				}
				++i;
			}

			// The ordinal is chosen apart from the name: it is the smallest unused value from 0.
			// For ordinals 0, 1 and 3 the result is 2. Both loops end, because at most sliceCount
			// values can be taken.
			uint uniqueOrdinal = 0;
			while (true)
			{
				int k;
				for (k = 0; k < sliceCount; k++)
				{
					if (slices[k].Ordinal == uniqueOrdinal)
					{
						break;
					}
				}
				if (k == sliceCount)
				{
					break;
				}
				++uniqueOrdinal;
			}

			newName = uniqueName;
			newOrdinal = uniqueOrdinal;
		}


		/// <summary>
		/// Returns true if the name is not yet in use.
		/// </summary>
		/// <param name="name">Suggested name.</param>
		/// <returns>True if the name is not yet in use.</returns>
		public bool IsUniqueName(string name)
		{
			for (int i = 0; i < sliceCount; i++)
			{
				if (name == slices[i].Name)
				{
					return false;
				}
			}
			return true;
		}


		/// <summary>
		/// Returns true if the ordinal is not yet in use.
		/// </summary>
		/// <param name="ordinal">Suggested ordinal.</param>
		/// <returns>True if the ordinal is not yet in use.</returns>
		public bool IsUniqueOrdinal(uint ordinal)
		{
			for (int i = 0; i < sliceCount; i++)
			{
				if (ordinal == slices[i].Ordinal)
				{
					return false;
				}
			}
			return true;
		}

		#endregion


		private void slice_NameChanging(object sender, ValueChangeEventArgs e)
		{
			e.Cancel = false;
			// A null name is always allowed. Slices marked IsAutoName are skipped, so their names
			// never block a rename.
			if (e.NewValue == null)
			{
				return;
			}
			for (int i = 0; i < sliceCount; i++)
			{
				if (!slices[i].IsAutoName && slices[i].Name == (string)e.NewValue)
				{
					e.Cancel = true;
					break;
				}
			}
		}

		private void slice_OrdinalChanging(object sender, ValueChangeEventArgs e)
		{
			e.Cancel = false;
			// Any slice already holding the new ordinal cancels the change, which keeps ordinals
			// unique.
			for (int i = 0; i < sliceCount; i++)
			{
				if (slices[i].Ordinal == (uint)e.NewValue)
				{
					e.Cancel = true;
					break;
				}
			}
		}

		/// <summary>
		/// A slice disposed from outside removes itself from the collection. Because RemoveAt
		/// unhooks first, this handler runs at most once per slice.
		/// </summary>
		private void slice_Disposed(object sender, EventArgs e)
		{
			int index = IndexOf((Slice)sender);
			if (index != -1)
			{
				RemoveAt(index);
			}
		}

		/// <summary>
		/// Passes a slice's own change notification on, with the collection as sender.
		/// </summary>
		private void SliceCollection_SliceChanged(object sender, ISlice slice)
		{
			if (this.SliceChanged != null)
				this.SliceChanged(this, slice);
		}
	}
}
