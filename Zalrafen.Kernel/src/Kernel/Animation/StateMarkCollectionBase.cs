/*
 * Keeps an ordered, growable array of StateMark items that outside callers can read, search,
 * enumerate and dispose, but cannot add to or replace. Subclasses add marks through InternalAdd
 * and take them out through InternalRemove, which stateMark_Disposed calls when a mark reports its
 * disposal. Both methods bump a generation counter and then call OnModified, which sorts the used
 * part of the array and raises Modified. Enumerators capture the generation and fail once it
 * changes. All locking is on the instance itself, which is also SyncRoot.
 */
using System;

namespace Zalrafen.Kernel.Animation
{
	using Zalrafen.Kernel.IO;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using System.Runtime.CompilerServices;
	using CS = System.Runtime.CompilerServices;
	using CM = System.ComponentModel;

	#region StateMarkCollectionBase
	public class StateMarkCollectionBase : IList, IEnumerable<StateMark>, IVSerializable, IDeserializationCallback
	{
		/// <summary>
		/// Only the first stateMarkCount slots are in use; slots past that are null or unused
		/// capacity.
		/// </summary>
		protected StateMark[] stateMarks     = null;
		protected int         stateMarkCount = 0;
		/// <summary>
		/// Not serialized; it exists only so that live enumerators can detect changes.
		/// </summary>
		protected int         generation     = 0;

		public event EventHandler	Modified;
		public void					OnModified()
		{
			// Sorts just the used range, so StateMark must be comparable. It runs outside the lock
			// and does not bump generation.
			Array.Sort<StateMark>(this.stateMarks, 0, this.stateMarkCount);
			if(this.Modified != null) this.Modified(this, null);
		}


		protected internal StateMarkCollectionBase()
		{
		}
		

		#region Serialization
		public virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
			// The deserializer reads the array first and then the count, so this order must match
			// Deserialize.
			serializer.WriteVersion( 1); 
			serializer.Write(this.stateMarks); 
			serializer.Write(this.stateMarkCount);	
		}

		public virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion( 1); 
			// The whole array is restored, including its null tail, and the count then marks how
			// much of it is live.
			this.stateMarks     = (StateMark[])deserializer.ReadObject(); 
			this.stateMarkCount = deserializer.ReadInt32(); 
		}
		
		public virtual void OnDeserialization(object sender)
		{
		}
		#endregion


		#region IList Members
		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}
		
		object System.Collections.IList.this[int index]
		{
			get
			{
				return this[index];
			}
			set
			{
				this[index] = (StateMark)value;
			}
		}
		public StateMark this[int index]
		{
			get
			{
				lock(this)
				{
					if(index < 0 || index >= this.stateMarkCount) throw new IndexOutOfRangeException();
					return this.stateMarks[index];
				}
			}
			set
			{
				// Marks cannot be replaced by index; the collection only changes through
				// InternalAdd and InternalRemove.
				throw new InvalidOperationException();
			}
		}

		void IList.Insert(int index, object value)
		{
			throw new InvalidOperationException();
		}

		void IList.Remove(object value)
		{
			this.Remove((StateMark)value);
		}
		public void Remove(StateMark stateMark)
		{
			lock(this)
			{
				int index = this.IndexOf(stateMark);
				if(index >= 0) this.RemoveAt(index);
			}
		}

		public void RemoveAt(int index)
		{
			lock(this)
			{
				if(index < 0 || index >= this.stateMarkCount) throw new IndexOutOfRangeException();

				// Nothing is taken out here directly; the slot is freed only if the disposal leads
				// to InternalRemove, for example via stateMark_Disposed.
				this.stateMarks[index].Dispose();
			}
		}
		
		bool IList.Contains(object value)
		{
			return this.Contains((StateMark)value);
		}

		public bool Contains(StateMark stateMark)
		{
			return this.IndexOf(stateMark) >= 0;
		}


		public void	Clear()
		{
			lock(this)
			{
				// The count drops only through InternalRemove, so each pass relies on disposing
				// the first mark to remove it.
				while(this.stateMarkCount > 0)
				{
					this.stateMarks[0].Dispose();
				}
			}
		}

		int IList.IndexOf(object value)
		{
			return this.IndexOf((StateMark)value);
		}

		public int IndexOf(StateMark stateMark)
		{
			lock(this)
			{
				for(int nr = 0; nr < this.stateMarkCount; ++nr)
				{
					if(this.stateMarks[nr] == stateMark) return nr;
				}
				return -1;
			}
		}

		int IList.Add(object value)
		{
			throw new InvalidOperationException();
		}
		protected virtual void InternalAdd(StateMark stateMark)
		{
			lock(this)
			{
				if(this.stateMarks == null)
				{
					// The first add allocates 4 slots; each later overflow doubles the array, so 4
					// becomes 8, then 16.
					this.stateMarks = new StateMark[4];
				}
				else if(this.stateMarkCount == this.stateMarks.Length)
				{
					// For example, a fifth add with count 4 copies the 4 marks into a new array of
					// 8 and stores the new mark at index 4.
					StateMark[] clone = new StateMark[this.stateMarks.Length * 2];
					Array.Copy(this.stateMarks, 0, clone, 0, this.stateMarks.Length);
					this.stateMarks = clone;
				}
				this.stateMarks[this.stateMarkCount++] = stateMark;
								
				++this.generation;
			}
			this.OnModified();
		}
		
		protected virtual void InternalRemove(StateMark stateMark)
		{
			lock(this)
			{
				int index = this.IndexOf(stateMark);
				if(index >= 0)
				{
					// Shifts the tail left one slot. Removing index 1 of 4 copies 2 items down,
					// nulls slot 3 and leaves the count at 3.
					Array.Copy(this.stateMarks, index + 1, this.stateMarks, index, this.stateMarkCount - index - 1);
					this.stateMarks[--this.stateMarkCount] = null;
					++this.generation;
				}
			}
			// Raised even when the mark was not found.
			this.OnModified();
		}

		public bool IsFixedSize
		{
			get
			{
				return false;
			}
		}

		#endregion

		#region ICollection Members
		public bool IsSynchronized
		{
			get
			{
				return true;
			}
		}

		public int Count
		{
			get
			{
				return this.stateMarkCount;
			}
		}

		public void CopyTo(Array array, int index)
		{
			lock(this)
			{
				if(this.stateMarkCount > 0)
				{
					// An empty collection copies nothing, so an unallocated array is never
					// touched.
					Array.Copy(this.stateMarks, 0, array, index, this.stateMarkCount);
				}
			}
		}

		public object SyncRoot
		{
			get
			{
				return this;
			}
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator<StateMark> GetEnumerator()
		{
			return new StateMarkCollectionEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		[Localizable(false)]
		private class StateMarkCollectionEnumerator : IEnumerator<StateMark>
		{
			private StateMarkCollectionBase collection;
			private int generation;
			private int pos = -1;

			public StateMarkCollectionEnumerator(StateMarkCollectionBase collection)
			{
				this.collection = collection;
				// Snapshot compared on every MoveNext and Current; any add or remove after this
				// point makes both throw.
				this.generation = this.collection.generation;
			}

			public void Reset()
			{
				this.pos = -1;
			}

			object IEnumerator.Current { get { return Current; } }

			public void Dispose()
			{
			}

			public StateMark Current
			{
				get
				{
					if(this.generation != this.collection.generation) throw new InvalidOperationException("collection has been modified due enumerating items");
					if(this.pos < 0 || this.pos >= this.collection.stateMarkCount) throw new IndexOutOfRangeException();
					return this.collection.stateMarks[this.pos];
				}
			}

			public bool MoveNext()
			{
				if(this.generation != this.collection.generation) throw new InvalidOperationException("collection has been modified due enumerating items");
				// The first call moves from -1 to 0, so an empty collection returns false at once.
				return ++this.pos < this.collection.stateMarkCount;
			}
		}
		#endregion


		protected void stateMark_Disposed(object sender, EventArgs e)
		{
			StateMark stateMark = (StateMark)sender;
			this.InternalRemove(stateMark);
		}
	}
	#endregion
}
