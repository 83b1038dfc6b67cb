using System;
using System.Collections;

namespace Zalrafen.Repository
{
	public class VListViewItemCollection : IList
	{
		public VListViewItemCollection() : base()
		{			
		}
		
		public bool AutoSort
		{
			get { return autoSort; }
			set { autoSort = value; }
		}
		
		public void BeginUpdate()
		{
			lock(this) update++;
		}
		
		public void EndUpdate()
		{
			EndUpdate(false);
		}
		
		/// <summary>
		/// Raises Modified only when no batch is open. With withBegin, the counter goes up and then
		/// down, so it ends where it started. For example, with update = 0 it goes 1, then 0, and
		/// the event fires. With update = 2 it goes 3, then 2, and nothing fires until the outer
		/// EndUpdate.
		/// </summary>
		private void EndUpdate(bool withBegin)
		{
			bool call = false;
			lock(this)
			{
				if(withBegin) update++;					
				// The counter is held at zero, so an extra EndUpdate call cannot push later
				// batches negative.
				if((--update) <= 0)
				{
					update = 0;
					call = true;
				}
			}
			
			// The event is raised after the lock is released, so handlers run without holding the
			// collection lock.
			if(call) OnEndUpdate();
		}
		
		public void Sort()
		{
			Sort(null);
		}

		public void Sort(IComparer comparer)
		{
			if(itemCount == 0) return;
			// The batch makes a sort raise a single Modified event. Sorting raises no added or
			// removed events, so open enumerators stay valid.
			BeginUpdate();
			try
			{
				if(comparer == null)
				{
					Array.Sort(items, 0, itemCount);
				} else Array.Sort(items, 0, itemCount, comparer);
			}
			finally
			{
				EndUpdate();
			}
		}
		
		public bool IsReadOnly { get { return false; } }

		/// <summary>
		/// IList interface accessor.
		/// </summary>
		/// <param name="index">the index to access</param>
		object IList.this[int index]
		{
			get
			{
				return this[index];
			}
			set
			{
				this[index] = (VListViewItem)value;
			}
		}
		
		/// <summary>
		/// Indexed accessor.
		/// </summary>
		/// <param name="index">the index to access</param>
		public VListViewItem this[int index]
		{
			get
			{				
				lock(this)
				{
					if(index < 0 || index >= itemCount) 
						throw new IndexOutOfRangeException();
					else
						return items[index];
				}
			}
			
			set
			{
				if(value == null) throw new ArgumentNullException();				
				VListViewItem item;
				lock(this)
				{
					if(index < 0 || index >= itemCount) 
						throw new IndexOutOfRangeException();
				
					item = items[index];
					// Assigning the same instance returns early and raises no events.
					if(object.ReferenceEquals(item, value)) return;				
					
					items[index] = value;
				}

				// Events are raised after the lock is released: first the removal of the old
				// entry, then the addition of the new one.
				OnItemRemoved(item);
				OnItemAdded(value);
			}
		}
		
		/// <summary>
		/// Removes an item from the collection by index.
		/// </summary>
		/// <param name="index">the index to remove</param>
		public void RemoveAt(int index)
		{				
			VListViewItem item;
			lock(this)
			{
				if(index < 0 || index >= itemCount) 
					throw new IndexOutOfRangeException();	

				item = items[index];

				if(index < (itemCount - 1))
				{
					// Closes the gap by shifting the tail left by one slot.
					Array.Copy(items, index + 1, items, index, itemCount - index - 1);
				}
			
				items[--itemCount] = null;
				
				// An emptied collection drops its array, and the next Insert allocates a fresh one
				// of 4 slots.
				if(itemCount == 0) items = null;				
			}
			OnItemRemoved(item);
		}
		
		void System.Collections.IList.Insert(int index, object value)
		{
			Insert(index, (VListViewItem)value);
		}
		
		/// <summary>
		/// Inserts a new item into the collection
		/// at the specified index.
		/// </summary>
		/// <param name="index">the index to add at</param>
		/// <param name="value">the new item to add</param>
		public void Insert(int index, VListViewItem value)
		{
			if(value == null) throw new ArgumentNullException();
					
			lock(this)
			{	
				if(index < 0 || index > itemCount) 
					throw new IndexOutOfRangeException();				
				
				if(items == null)
				{
					items = new VListViewItem[4];			
				} 
				else if(itemCount == items.Length) 
				{
					// Capacity doubles when the array is full: 4, 8, 16 and so on.
					VListViewItem[] newItems = new VListViewItem[itemCount * 2];
					Array.Copy(items, 0, newItems, 0, itemCount);
					items = newItems;
				}

				if(index < itemCount)
				{
					// Shifts the tail right by one slot to open a gap at index.
					Array.Copy(items, index, items, index + 1, itemCount - index);
				}
				
				items[index] = value;
				itemCount++;
			}	
			OnItemAdded(value);
		}
		
		void System.Collections.IList.Remove(object value)
		{
			Remove((VListViewItem)value);
		}
		
		/// <summary>
		/// Removes an item from the collection.
		/// </summary>
		/// <param name="value">item to remove</param>
		public void Remove(VListViewItem value)
		{						
			if(value == null) throw new ArgumentNullException();
			
			lock(this)
			{
				int idx = IndexOf(value);
				
				if(idx >= 0)
				{
					// RemoveAt takes the same lock again, which Monitor allows on the same thread.
					RemoveAt(idx);
				}
			}
		}

		bool System.Collections.IList.Contains(object value)
		{
			return Contains((VListViewItem)value);
		}
		
		public bool Contains(VListViewItem value)
		{
			return IndexOf(value) >= 0;
		}

		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		public void Clear()
		{						
			lock(this)
			{				
				while(itemCount > 0) RemoveAt(itemCount - 1);
			}		
		}
		
		int System.Collections.IList.IndexOf(object value)
		{
			return IndexOf((VListViewItem)value);
		}
		
		/// <summary>
		/// Gets the index of an item in the collection.
		/// </summary>
		/// <param name="value">the object to get the index for</param>
		/// <returns>index or -1 if not present</returns>
		public int IndexOf(VListViewItem value)
		{				
			// A null value is never found, so the result is -1.
			if(value != null)
			{
				lock(this)
				{
					for(int i = 0; i < itemCount; i++)
						if(object.ReferenceEquals(items[i], value)) return i;
				}
			}
			return -1;
		}

		int System.Collections.IList.Add(object value)
		{
			return Add((VListViewItem)value);
		}
		
		/// <summary>
		/// Adds an item to this collection.
		/// </summary>
		/// <param name="value">the item to add</param>
		/// <returns>index of the new item</returns>
		public int Add(VListViewItem value)
		{
			lock(this)
			{
				Insert(itemCount, value);
				// Add still holds the lock, so itemCount - 1 is the index of this insert.
				return itemCount - 1;
			}	
		}

		public void AddRange(ICollection coll)
		{
			// Null entries are skipped, and each Add raises its own events.
			foreach(VListViewItem item in coll) if(item != null) Add(item);			
		}
				
		public bool IsFixedSize { get { return false; } }		
		
		public bool IsSynchronized { get { return true; } }
			
		/// <summary>
		/// Gets the item count of this collection.
		/// </summary>
		public int Count { get { return itemCount; } }
		
		public void CopyTo(Array array,int index)
		{
			lock(this)if(itemCount > 0) Array.Copy(items, 0, array, index, itemCount);
		}
		
		public object SyncRoot { get { return this; } }

		class VListViewItemCollectionEnumerator : IEnumerator
		{
			VListViewItemCollection collection;
			int pos = -1;
			int generation;

			public VListViewItemCollectionEnumerator(VListViewItemCollection collection)
			{
				this.collection = collection;
				// Takes a snapshot of generation, so any later add, remove or replace is detected.
				this.generation = collection.generation;
			}
						
			public void Reset()
			{
				pos = -1;
			}
			
			public object Current
			{
				get
				{
					if(generation != collection.generation) 
						throw new InvalidOperationException(
							"collection has been modified during enumeration items");
					if(pos < 0 || pos >= collection.itemCount)
						throw new IndexOutOfRangeException();
					return collection.items[pos];
				} 
			}
					
			public bool MoveNext()
			{		
				if(generation != collection.generation) 
					throw new InvalidOperationException(
						"collection has been modified during enumeration items");						
				// Returns false once pos passes the last entry.
				return ++pos < collection.itemCount;
			}	
		}
		
		/// <summary>
		/// Gets the item enumerator.
		/// </summary>
		public IEnumerator GetEnumerator()
		{			
			lock(this) return new VListViewItemCollectionEnumerator(this);
		}

		/// <summary>
		/// Informs that an item has been added.
		/// </summary>
		protected virtual void OnItemAdded(VListViewItem item)
		{
			// Bumping generation makes any enumerator created earlier throw on its next MoveNext
			// or Current.
			generation++;
			// Subscribing here is what turns an entry's own Modified event into a Modified event
			// on the collection.
			item.Modified += new EventHandler(item_Modified);
			if(ItemAdded != null) ItemAdded(this, item);
			EndUpdate(true);
		}

		public event VListViewItemEventHandler ItemAdded;
		
		/// <summary>
		/// Informs that an item has been removed.
		/// </summary>
		protected virtual void OnItemRemoved(VListViewItem item)
		{
			generation++;
			// This removes the handler added in OnItemAdded, so a removed entry no longer signals
			// this collection.
			item.Modified -= new EventHandler(item_Modified);
			if(ItemRemoved != null) ItemRemoved(this, item);
			EndUpdate(true);
		}
		
		public event VListViewItemEventHandler ItemRemoved;
		
		protected virtual void OnEndUpdate()
		{
			if(Modified != null) Modified(this, EventArgs.Empty);
		}		
		
		public event EventHandler Modified;
					
		void DoAutoSort()
		{
			if(autoSort) Sort();			
		}
		
		private void item_Modified(object sender, EventArgs e) 
		{ 
			OnContentChanged((VListViewItem)sender); 
		}
		
		protected virtual void OnContentChanged(VListViewItem item)
		{
			// A content change counts as one single-step update, so it is folded into any batch
			// that is open.
			EndUpdate(true);
		}

		VListViewItem[] items;	
		int itemCount;
		int generation;
		bool autoSort;
		int update;
	}
}
