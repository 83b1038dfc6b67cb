/*
 * Keeps the states of one Logic in a growable array, and a state leaves the collection only when
 * it is disposed. Add(name, softState) checks the name, builds the State, appends it through
 * InternalAdd and subscribes to its Disposed event. RemoveAt, Remove and Clear call Dispose, and
 * state_Disposed then compacts the array through InternalRemove. Each add or remove bumps the
 * generation counter, which enumerators compare against, and raises Modified followed by
 * Logic.NotifyStateTopologyChange. After deserialization, OnDeserialization re-subscribes to each
 * state's Disposed event.
 */
namespace Zalrafen.Kernel.Animation
{
	using System;
	using System.Collections;
	using System.Runtime.Serialization;

	using Zalrafen.Kernel.IO;
    using System.Collections.Generic;

	/// <summary>
	/// This collection is optimized for speed, not for memory.
	/// </summary>
	public sealed class StateCollection : IList, IEnumerable<State>, IVSerializable, IDeserializationCallback
	{
		/// <summary>
		/// Only the first stateCount slots hold states; the rest are null, whether left from growth
		/// or cleared by InternalRemove.
		/// </summary>
		State[] states;
		int stateCount;
		/// <summary>
		/// Incremented on every add and remove so that live enumerators can tell that the contents
		/// changed.
		/// </summary>
		int generation;

		public event System.EventHandler Modified;
		/// <summary>
		/// Raises Modified with null event args, then tells the owning Logic that the set of states
		/// changed.
		/// </summary>
		public void OnModified()
		{
			if (Modified != null) Modified(this, null);
            Logic.NotifyStateTopologyChange();
		}

		
		Logic logic;
		public Logic Logic
		{
			[System.Diagnostics.DebuggerStepThrough]
            get { return logic; }
		}


		// Error in Collection found
		bool inconsistent;
        /// <summary>
        /// Reflects the result of the last CheckCollectionConsistency call.
        /// </summary>
        public bool IsConsistent { get { return !inconsistent; } }


        private StateCollection()
        {
        }

		
		internal StateCollection(Logic logic)
		{
			if(logic == null) throw new ArgumentNullException("logic", "missing logic");
			this.logic = logic;

			// stateCount is still zero here, so this loop hooks nothing.
			HookEvents();
		}

        private void HookEvents()
        {
            for (int i = 0; i < stateCount; i++) HookEvents(states[i]);
        }



        private void HookEvents(State state)
        {
            state.Disposed += new EventHandler(state_Disposed);
        }

        private void UnhookEvents()
        {
            for (int i = 0; i < stateCount; i++) UnhookEvents(states[i]);
        }
        private void UnhookEvents(State state)
        {
            // A fresh delegate removes the earlier subscription because delegates compare equal by
            // target and method.
            state.Disposed -= new EventHandler(state_Disposed);
        }



		#region IVSerializable Member

		/// <summary>
		/// Writes the whole array, null slots included, before the count; Deserialize must read the
		/// fields back in this same order.
		/// </summary>
		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(states);
			serializer.Write(stateCount);
			serializer.Write(logic);
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			states = (State[])deserializer.ReadObject();
			stateCount = deserializer.ReadInt32();
			logic = (Logic)deserializer.ReadObject();
		}

		/// <summary>
		/// Deserialize hooks no events, so Disposed handlers are attached here once the object
		/// graph has been read.
		/// </summary>
		public void OnDeserialization(object sender)
		{
			HookEvents();
		}

		#endregion

		#region Check Methods
		
        public void CheckNewName(string name)
        {
            this.CheckNewName(name, true);
        }

        /// <summary>
        /// A null or empty name raises AnimationException, while a name already in use raises
        /// InvalidOperationException. The lookup goes through the name indexer.
        /// </summary>
        public bool CheckNewName(string name, bool throwOnError)
        {
            if (name == null || name.Length == 0)
            {
                if(throwOnError) throw new AnimationException(SR.E20011);
                return false;
            }
            if (this[name] != null)
            {
                if (throwOnError) throw new System.InvalidOperationException(SR.E20012);
                return false;
            }
            return true;
        }
        

        public void CheckNewID(int newID)
        {
            this.CheckNewID(newID, true);
        }

        public bool CheckNewID(int newID, bool throwOnError)
        {
            // Zero is never accepted as an ID, which matches GetFreeStateID counting from 1.
            if (newID == 0)
            {
                if (throwOnError) throw new AnimationException(SR.E20013);
                return false;
            }
            if (this.Count == 0)
                return true;
            for (int i = 0; i < this.Count; i++)
            {
                if (newID == states[i].StateID)
                {
                    if (throwOnError) throw new AnimationException(String.Format(SR.E20014, newID));
                    return false;
                }
            }
            return true;
        }
        
		/// <summary>
		/// Tries S1, S2, and so on, and returns the first name not taken. For example, with S1 and
		/// S2 present it returns S3.
		/// </summary>
		public string GetUniqueName()
		{
            int id = 1;
			while(true)
			{
				string uni = string.Format("S{0}", id);
				if (this[uni] == null)
					return uni;
				id++;
			}
		}
		
        /// <summary>
        ///   checks all existing items and tries to find a free id.
        /// </summary>
        /// <returns>new id</returns>
        public int GetFreeStateID()
        {
            // Returns the smallest positive ID not in use: with IDs {1,2,4} it yields 3, and with
            // {2,3} it yields 1. Zero and negative IDs never block a candidate.
            int id;
            if (Count == 0)
                return 1;
            
            // get all id's and sort them
            int[] l = new int[Count];
            for (int i = 0; i < this.Count; i++)
                l[i] = states[i].StateID;            
            System.Array.Sort<int>(l);
            
            // check ids
            id = 0;
            int cid = 1;
            while (id == 0)
            {
                bool found = false;
                // check if in list
                for (int i = 0; i < this.Count; i++)
                {
                    if (l[i] == cid)
                    {
                        found = true;
                        break;
                    }
                }
                // free or next?
                if (!found)
                    id = cid;
                else
                    cid++;
            }

            return id;
        }


		/// <summary>
		/// Dictionary.Add throws ArgumentException on a duplicate key, so the first repeated ID or
		/// name stops its loop and sets the clash flag. A null name raises ArgumentNullException,
		/// which derives from ArgumentException, so it also counts as a name clash.
		/// </summary>
		internal void CheckCollectionConsistency(bool throwOnError, out bool nameClashes, out bool idClashes)
		{
			nameClashes = false;
			idClashes = false;

			if(this.Count == 0)
			{
				inconsistent = false;
				return;
			}
			
			Dictionary<int, int> ids = new Dictionary<int, int>();
			for(int i = 0; i < this.Count; i++)
			{
				try
				{
                    ids.Add(states[i].StateID, i);
				}
                catch (System.ArgumentException)
				{
					idClashes = true;
					break;
				}
			}
			
			Dictionary<string, int> names = new Dictionary<string, int>();
            for (int i = 0; i < this.Count; i++)
            {
                try
                {
                    names.Add(states[i].Name, i);
                }
                catch (System.ArgumentException)
                {
                    nameClashes = true;
                    break;
                }
            }

			if(idClashes || nameClashes)
			{
				// The flag is set before any throw, so IsConsistent reports false even when the
				// exception propagates.
				inconsistent = true;

				if (throwOnError)
				{
                    throw new AnimationException(String.Format(SR.E20010, Logic.Animation.Name));
				}
			}
			else 
			{
				inconsistent = false;
			}
		}

		#endregion


		#region IList Member

		public bool IsReadOnly			{ get { return false; } }
		object IList.this[int index]
		{
			get { return this[index]; }
			set { this[index] = (State)value; }
		}

		/// <summary>
		/// Linear scan that returns the first state whose name matches, or null.
		/// </summary>
		public State this[string name]
		{
			get
			{
				lock(this)
				{
					for(int i = 0; i < stateCount; i++)
					{
						if(states[i].Name == name)
						{
							return states[i];
						}
					}
					return null;
				}
			}
		}

		/// <summary>
		/// Returns only the first state of the given type, or null if none has it.
		/// </summary>
		public State this[StateType type]
		{
			get
			{
				lock(this)
				{
					for(int i = 0; i < stateCount; i++)
					{
						if(states[i].StateType == type)
						{
							return states[i];
						}
					}
					return null;
				}
			}
		}

		/// <summary>
		/// The bool is ignored; it only separates this ID lookup from the positional indexer.
		/// </summary>
		public State this[int stateID, bool dummy]
		{
			get
			{
				lock(this)
				{
					for(int i = 0; i < stateCount; i++)
					{
						if(states[i].StateID == stateID)
						{
							return states[i];
						}
					}
					return null;
				}
			}
		}

		public State this[int index]
		{
			get 
			{ 
				lock(this)
				{
					if (index < 0 || index >= stateCount)
						throw new System.IndexOutOfRangeException();
					return states[index];
				}
			}
			set
			{
				// States can be placed only through the Add overloads, so positional assignment is
				// refused.
				throw new System.InvalidOperationException();
			}
		}

		void IList.Insert(int index, object value)
		{
			throw new System.InvalidOperationException();
		}

		void IList.Remove(object value)
		{
			this.Remove((State)value);
		}

		public void Remove(State state)
		{
			lock(this)
			{
				int idx = this.IndexOf(state);
				if (idx >= 0) 
					this.RemoveAt(idx);
			}
		}

		public void RemoveAt(int index)
		{
			lock(this)
			{
				if (index < 0 || index >= stateCount)
					throw new System.IndexOutOfRangeException();
				// Disposing the state is what removes it: its Disposed event reaches
				// state_Disposed, which calls InternalRemove.
				states[index].Dispose();
			}
		}

		bool IList.Contains(object value)
		{
			return this.Contains((State)value);
		}

		public bool Contains(State state)
		{
			return this.IndexOf(state) >= 0;
		}

		public void Clear()
		{
			lock(this)
			{
				// Each Dispose shifts the remaining states down through state_Disposed and lowers
				// stateCount, so the first slot is disposed repeatedly until the count reaches
				// zero.
				while(stateCount > 0)
				{
					states[0].Dispose();
				}
			}
		}

		int IList.IndexOf(object value)
		{
			return this.IndexOf((State)value);
		}

		public int IndexOf(State state)
		{
			lock(this)
			{
				for(int i = 0; i < stateCount; i++)
				{
					if (states[i] == state)
						return i;
				}
				return -1;
			}
		}

		int IList.Add(object value)
		{
			throw new System.InvalidOperationException();
		}

		public State Add(bool softState)
		{
			return Add(GetUniqueName(), softState);
		}

		/// <summary>
		/// Creates a state under a generated unique name and returns the mark added to it.
		/// </summary>
		public StateMark Add(Slice slice, double position, double tolerance, bool takeValueFromState, bool softState)
		{
			State state = this.Add(softState);
			return state.Marks.Add(slice, position, tolerance, takeValueFromState);
		}

		public State Add(string name, bool softState)
		{
			lock(this)
			{
				// Throws before any State is built, so a rejected name leaves the collection
				// unchanged.
				CheckNewName(name);
				State state = new State(this, name, softState);
				// InternalAdd locks again on the same object, which the monitor allows, and it
				// raises OnModified while this outer lock is still held.
				this.InternalAdd(state);
				HookEvents(state);
				return state;
			}
		}

		private void InternalAdd(State state)
		{
			lock(this)
			{
				// Capacity starts at 4 and doubles when full; the fifth add, for example, copies
				// four entries into an eight-slot array.
				if (states == null)
				{
					states = new State[4];
				}
				else if (stateCount == states.Length)
				{
					State[] newStates = new State[states.Length * 2];
					Array.Copy(states, 0, newStates, 0, states.Length);
					states = newStates;
				}
				states[stateCount++] = state;
				generation++;
			}
			OnModified();
		}

		private void InternalRemove(State state)
		{
			lock(this)
			{
				int idx = this.IndexOf(state);
				// Shifts the entries after idx left by one. With stateCount 5 and idx 1, three
				// entries move, and the old last slot is then cleared.
				Array.Copy(states, idx + 1, states, idx, stateCount - idx - 1);
				states[--stateCount] = null;
				generation++;
			}
			OnModified();
		}

		public bool IsFixedSize			{ get { return false; } }
		#endregion
		#region ICollection Member
		/// <summary>
		/// SyncRoot is the collection itself, the same object every lock(this) uses.
		/// </summary>
		public bool IsSynchronized	{ get { return true; } }
		public int Count				{ get { return stateCount; } }

		public void CopyTo(System.Array array, int index)
		{
			lock(this)
			{
				if(stateCount > 0)
				{
					// Copies only the live entries, never the null slots.
					Array.Copy(states, 0, array, index, stateCount);
				}
			}
		}
		public object SyncRoot			{ get { return this;} }
		#endregion
		#region Enumerator

		[System.Diagnostics.DebuggerStepThrough]
		public IEnumerator<State> GetEnumerator()
		{
			return new StateCollectionEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Captures the generation at creation, so any add or remove afterwards makes MoveNext and
		/// Current throw. Reset does not refresh the captured value.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		[System.ComponentModel.Localizable(false)]
		private class StateCollectionEnumerator : IEnumerator<State>
		{
			StateCollection collection;
			int generation;
			int pos = -1;

			public StateCollectionEnumerator(StateCollection collection)
			{
				this.collection = collection;
				this.generation = collection.generation;
			}

			public void Reset()
			{
				pos = -1;
			}

			object IEnumerator.Current { get { return Current; } }

			public void Dispose()
			{
			}

			public State Current 
			{ 
				get 
				{
					if(generation != collection.generation) throw new InvalidOperationException("collection has been modified due enumerating items");
					if(pos < 0 || pos >= collection.stateCount) throw new IndexOutOfRangeException();
					return collection.states[pos]; 
				}
			}

			public bool MoveNext()
			{
				if(generation != collection.generation) throw new InvalidOperationException("collection has been modified due enumerating items");
				// Pre-increments the position from -1, so the first call lands on slot 0 and
				// returns false once past the last live state.
				return (++pos < collection.stateCount);
			}
		}
		#endregion

		/// <summary>
		/// Compacts the array first and then drops the subscription to the disposed state.
		/// </summary>
		private void state_Disposed(object sender, System.EventArgs e)
		{
			State state = (State)sender;
			this.InternalRemove(state);
			UnhookEvents(state);
		}

	}
}
