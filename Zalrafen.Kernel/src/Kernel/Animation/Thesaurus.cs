/*
 * Keeps the state marks, their connections and the time marks of an animation logic consistent
 * with each other. StateMarkCollection holds the marks of one state and creates new ones, passing
 * each one to the logic-wide AllStateMarksCollection. That collection rebuilds a slice's
 * connections whenever a mark on it is added, removed or moved. Neighbouring marks of the slice
 * are linked in sorted order, and each link records the first and last time mark between its two
 * marks. TimeMarkCollection keeps its time marks sorted and has the logic's mark collection redo
 * this work for every slice whose time marks change. Both mark collections set up their event
 * subscriptions again in OnDeserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Animation
{
	#region Using Directives
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using Zalrafen.Kernel.IO;
	#endregion
	
	/// <summary>
	/// holds all <see cref="StateMark"/>s of a <see cref="State"/>.
	/// </summary>
	public sealed class StateMarkCollection : StateMarkCollectionBase
	{
		#region State
		private State state;
		public State State
		{
			get { return state; }
		}
		
		/// <summary>
		/// Subscribes to the state's Disposed event and to the Disposed event of any marks already
		/// held.
		/// </summary>
		internal StateMarkCollection(State state)
		{
			if (state == null) throw new ArgumentNullException("state", "missing state");
            this.state = state;
			HookEvents();
		}
		#endregion
		
		#region Zalrafen.Kernel.IO.IVSerializable Members

		public override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(state);
		}
		
		public override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			state = (State)deserializer.ReadObject();
		}

		/// <summary>
		/// Deserialize only restores fields, so the subscriptions the constructor makes are made
		/// again here, after the base has finished.
		/// </summary>
		public override void OnDeserialization(object sender)
		{
			base.OnDeserialization (sender);
			HookEvents();
		}

		#endregion
		
		#region Hook Events
		private void HookEvents()
		{
			state.Disposed += new EventHandler(state_Disposed);
			for(int i=0; i<stateMarkCount; ++i)
				HookEvents(stateMarks[i]);
		}
		
		private void HookEvents(StateMark stateMark)
		{
			stateMark.Disposed += new EventHandler(stateMark_Disposed);
		}
		
		private void UnookEvents()
		{
			state.Disposed -= new EventHandler(state_Disposed);
			for(int i=0; i<stateMarkCount; ++i)
				UnookEvents(stateMarks[i]);
		}
		
		private void UnookEvents(StateMark stateMark)
		{
			stateMark.Disposed -= new EventHandler(stateMark_Disposed);
		}
		#endregion
		
		#region Add
		/// <summary>
		/// Negative positions are clamped to 0. For a state that is not soft, the new mark is glued
		/// to every channel of the slice's animation within the given tolerance. Soft states get a
		/// bare mark.
		/// </summary>
		public StateMark Add(Slice slice, double position, double tolerance, bool takeValueFromState)
		{
			lock(this)
			{
				if(slice == null) throw new ArgumentNullException("slice", "missing slice");
				if(position < 0) position = 0;			
				StateMark mark = AddInternal(slice, position);
				if (!state.IsSoftState)
				{
					foreach (ChannelBase channel in slice.Animation.Channels)
						mark.AutoGlue(channel, tolerance, takeValueFromState);
				}
				return mark;
			}
		}
		/// <summary>
		/// The lock is re-entrant, so Add can call this while already holding it.
		/// </summary>
		public StateMark AddInternal(Slice slice, double position)
		{
			lock(this)
			{
				StateMark mark = new StateMark(state, slice, position);
				InternalAdd(mark);
				HookEvents(mark);
				// Also registers the mark in the logic-wide collection, which rebuilds the
				// connections of its slice.
				state.Logic.Marks.Add(mark);
				slice.UpdateAutoName();
				return mark;
			}
		}		
		#endregion
		
		#region AutoGlue
		public void AutoGlue(ChannelBase channel, double tolerance, bool takeValueFromState)
		{
			foreach (StateMark mark in this)
				mark.AutoGlue(channel, tolerance, takeValueFromState);
		}
		
		#endregion
		
		#region Events
		/// <summary>
		/// Clears the marks first, then detaches from the state and from any marks still listed.
		/// </summary>
		private void state_Disposed(object sender, EventArgs e)
		{
			Clear();
			UnookEvents();
		}		
		#endregion

		#region SynchronizeValue
		/// <summary>
		/// Sets the value of one channel in all state marks of this collection.
		/// </summary>
		internal void SynchronizeValue(ChannelBase channel, object value)
		{
			foreach (StateMark mark in this)
				mark.SynchronizeValue(channel, value);
		}
		#endregion
	}
	
	/// <summary>
	/// collection of all state marks
	/// </summary>
	public sealed class AllStateMarksCollection : StateMarkCollectionBase
	{
		#region Logic
		private Logic logic;
		public Logic Logic
		{
			get { return logic; }
		}
		
		/// <summary>
		/// Hooks the position and disposal events of any marks already present.
		/// </summary>
		internal AllStateMarksCollection(Logic logic)
		{
			if (logic == null) throw new ArgumentNullException("logic", "missing logic");
			this.logic = logic;
			HookEvents();
		}
		#endregion
		
		#region Zalrafen.Kernel.IO.IVSerializable Members
		public override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(logic);
		}
		
		public override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			logic = (Logic)deserializer.ReadObject();
		}
		
		public override void OnDeserialization(object sender)
		{
			base.OnDeserialization (sender);
			HookEvents();
		}

		#endregion
		
		#region Add
		internal void Add(StateMark stateMark)
		{
			InternalAdd(stateMark);
		}
		#endregion
		
		#region Events
		private void HookEvents()
		{
			for(int i=0; i<stateMarkCount; ++i)
				HookEvents(stateMarks[i]);
		}
		private void HookEvents(StateMark stateMark)
		{
			stateMark.PositionChanged += new EventHandler(stateMark_PositionChanged);
			stateMark.Disposed += new EventHandler(stateMark_Disposed);
		}
		private void UnhookEvents()
		{
			for(int i=0; i<stateMarkCount; ++i)
				UnhookEvents(stateMarks[i]);
		}
		private void UnhookEvents(StateMark stateMark)
		{
			stateMark.PositionChanged -= new EventHandler(stateMark_PositionChanged);
			stateMark.Disposed -= new EventHandler(stateMark_Disposed);
		}
		#endregion
		
		#region Add / Remove
		/// <summary>
		/// The base list is changed before the rebuild, so the rebuild already sees the added mark.
		/// </summary>
		protected override void InternalAdd(StateMark stateMark)
		{
			base.InternalAdd (stateMark);
			UpdateConnections(stateMark.Slice);
			HookEvents(stateMark);
		}
		/// <summary>
		/// Likewise, the rebuild after removal no longer sees the removed mark.
		/// </summary>
		protected override void InternalRemove(StateMark stateMark)
		{
			base.InternalRemove(stateMark);
			UpdateConnections(stateMark.Slice);
			UnhookEvents(stateMark);
		}
		#endregion
		
		#region Connections
		/// <summary>
		/// Rebuilds the connections of one slice. Its marks are sorted and every adjacent pair is
		/// linked, reusing existing connections. Example: marks at 1, 4 and 7 give the links 1–4
		/// and 4–7. Removing the mark at 4 then adds 1–7 and removes both old links. A disposed
		/// slice ends up with no links, since all its old connections are removed.
		/// </summary>
		internal void UpdateConnections(Slice slice)
		{
			// collect connections before changes
			StateConnection[] oldConn = logic.Connections.Collect(slice);

			logic.Connections.BeginUpdate();
			try
			{
				// remember created connections to finish initialization
				ArrayList newConnections = new ArrayList();
					
				// check if we need to create new connections
				if (!slice.IsDisposed)
				{
					IEnumerator en = Enumerate(slice);
					ArrayList sms = new ArrayList(); //< StateMarks
	
					// gather state marks and
					// reset time marks to prevent the SortedCollection<StateMark>
					// to get mixed up while changes
					while(en.MoveNext())
					{
						StateMark m = (StateMark)en.Current;
						m.TimeMarkLeft = null;
						m.TimeMarkRight = null;
						sms.Add(m);
					}
					sms.Sort();
					
					// build connections
					int c = sms.Count;
					// Fewer than two marks give no connections, so every old one is removed below.
					if(c > 1)
						for(int i=1; i<c; i++)
						{
							// The connection returned here is matched against the snapshot taken
							// before the changes, to tell kept links from new ones.
							StateConnection conn = logic.Connections.AddOrGetExisting(new StateConnection((StateMark)sms[i-1], (StateMark)sms[i]));

							// remove newly created connections from oldConn
							int oldConnIndex = System.Array.IndexOf(oldConn, conn);
							if (oldConnIndex >= 0)
								oldConn[oldConnIndex] = null; // not new and still valid
							else
								newConnections.Add(conn); // new connection

							// look for time marks
							FindTimeMarks(conn);
						}
				}
				
				// remove invalid connections
				for (int i=0; i<oldConn.Length; ++i)
					if (oldConn[i] != null)
						logic.Connections.Remove(oldConn[i]);
					
				// finish initialization
				foreach(StateConnection conn in newConnections)
					conn.SetDefaultRules();
			}
			finally
			{
				// EndUpdate runs even if the rebuild throws.
				logic.Connections.EndUpdate();
			}

		}
		#endregion
		
		#region Time Marks
		/// <summary>
		/// Recomputes the time marks of every connection of the logic.
		/// </summary>
		internal void FindAllTimeMarks()
		{
			foreach (StateConnection sc in logic.Connections)
				FindTimeMarks(sc);
		}
		
		/// <summary>
		/// Example: marks at 2 and 6 with time marks at 1, 3, 5 and 8 give 3 as Mark1's right time
		/// mark and 5 as Mark2's left. With no time mark in [2, 6], both become null. The early
		/// break relies on time marks being enumerated in ascending position; TimeMarkCollection
		/// sorts its items after every change.
		/// </summary>
		private void FindTimeMarks(StateConnection conn)
		{
			double pos1 = conn.Mark1.Position;
			double pos2 = conn.Mark2.Position;
			
			// find time marks in range
			IEnumerator tmi = logic.TimeMarks.Enumerate(conn.Mark1.Slice);
			TimeMark tm1 = null;
			TimeMark tm2 = null;
			while(tmi.MoveNext())
			{
				TimeMark tm = (TimeMark)tmi.Current;
				if(tm.Position >= pos1 && tm.Position <= pos2)
				{
					if(tm1 == null) tm1 = tm;
					tm2 = tm;
				}
				if(tm.Position > pos2) break;
			}
			
			// set time marks
			conn.Mark1.TimeMarkRight = tm1;
			conn.Mark2.TimeMarkLeft = tm2;
		}
		#endregion
		
		#region Add
		/// <summary>
		/// Looks up the state by name and creates it with the given soft flag if it is missing,
		/// with lookup and creation under the state list's lock. The mark itself is added through
		/// the state's own collection, which registers it here.
		/// </summary>
		public StateMark Add(Slice slice, string stateName, double position, double tolerance, bool takeValueFromState, bool softState)
		{
			if(slice == null) throw new ArgumentNullException("slice", "missing slice");
			lock(logic.States.SyncRoot)
			{
				State state = logic.States[stateName];
				if (state == null)
					state = logic.States.Add(stateName, softState);
				return state.Marks.Add(slice, position, tolerance, takeValueFromState);
			}
		}
		#endregion
		
		#region enumerators
		/// <summary>
		/// enumerates a collection of state marks, filtered by slice
		/// </summary>
		public IEnumerator Enumerate(Slice slice)
		{
			if (slice == null) throw new ArgumentNullException("slice", "missing slice");
			return new MarksForSliceEnumerator(this, slice);
		}
		
		/// <summary>
		/// Walks the collection by index and yields only marks of the given slice. Index -1 means
		/// before the first item, and int.MaxValue means past the end. Current throws in either
		/// case, and MoveNext keeps returning false once past the end until Reset.
		/// </summary>
		private class MarksForSliceEnumerator : IEnumerator
		{
			#region Constructor
			public MarksForSliceEnumerator(AllStateMarksCollection allMarks, Slice slice)
			{
				this.allMarks = allMarks;
				this.slice = slice;
			}
			#endregion
		
			# region Variables
			AllStateMarksCollection allMarks;
			Slice slice;
			int index = -1;
			#endregion
		
			#region IEnumerator Members
			public void Reset()
			{
				this.index = -1;
			}

			public object Current
			{
				get 
				{
					if (this.index < 0 || this.index == int.MaxValue)
						throw new IndexOutOfRangeException();
					return this.allMarks[this.index];
				}
			}

			public bool MoveNext()
			{
				if (this.index == int.MaxValue) 
					return false;
				
				for (this.index++; this.index < allMarks.Count; ++this.index)
				{
					if (allMarks[this.index].Slice == this.slice)
						return true;
				}
				this.index = int.MaxValue;
				return false;
			}
			#endregion
		}
		#endregion

		/// <summary>
		/// A moved mark can change the order of marks on its slice, so the slice's connections are
		/// rebuilt.
		/// </summary>
		void stateMark_PositionChanged(object sender, EventArgs e)
		{
			OnModified();
			UpdateConnections(((StateMark)sender).Slice);
		}
		
    	#region FindStateMark
    	
    	/// <summary>
    	/// Tries to find a state mark for a given slice at a given position. If no such state mark is found
    	/// this method return null.
    	/// </summary>
    	/// <param name="slice">The slice to be searched for a state mark.</param>
    	/// <param name="position">The position of the state mark to search for.</param>
    	/// <returns>The found state mark or null if none can be found.</returns>
    	public StateMark FindStateMark(Slice slice, double position)
    	{
            // Returns null for a null slice or a negative position. Otherwise it scans linearly
            // and returns the first mark of that slice whose position equals the given one
            // exactly.
            if (slice == null)
               return null;

            if (position < 0)
               return null;

            for (int i = 0; i < stateMarkCount; ++i)
            {
				StateMark mark = stateMarks[i];
				if (mark.Position == position && mark.Slice == slice)
					return mark;
            }
            
            return null;
        }
        #endregion
	}
	
	/// <summary>
	/// a collection of time marks
	/// </summary>
	public class TimeMarkCollection : System.Collections.ObjectModel.ObservableCollection<TimeMark>, IVSerializable, IDeserializationCallback
	{
		#region Constructor
		
		private Logic logic;
		/// <summary>
		/// Called from Deserialize via reflection. It leaves logic null, so OnUpdateConnections
		/// does nothing until logic is read back.
		/// </summary>
		private TimeMarkCollection()
		{
		}
		public TimeMarkCollection(Logic logic)
		{
			this.logic = logic;
		}
		#endregion
		
		#region Enumerator
		/// <summary>
		/// enumerates a collection of time marks, filtered by slice
		/// </summary>
		public System.Collections.IEnumerator Enumerate(Slice slice)
		{
			if (slice == null) throw new ArgumentNullException("slice", "missing slice");
			return new TimeMarksForSliceEnumerator(this.GetEnumerator(), slice);
		}
		
		/// <summary>
		/// Wraps the collection's enumerator and skips time marks of other slices; Reset is passed
		/// through to the inner enumerator.
		/// </summary>
		private class TimeMarksForSliceEnumerator : System.Collections.IEnumerator
		{
			private System.Collections.Generic.IEnumerator<TimeMark> e;
			private Slice slice;
			
			public TimeMarksForSliceEnumerator(System.Collections.Generic.IEnumerator<TimeMark> e, Slice slice)
			{
				this.e = e;
				this.slice = slice;
			}

			#region IEnumerator Members

			public void Reset()
			{
				e.Reset();
			}

			public object Current
			{
				get { return e.Current; }
			}

			public bool MoveNext()
			{
				while (e.MoveNext())
					if (e.Current.Slice == this.slice)
						return true;
				return false;
			}

			#endregion
		}
		#endregion
		
		#region IVSerializable Members
		public void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(logic);
			// The Items of an ObservableCollection is a List by default, so the cast yields the
			// backing list.
			serializer.Write(((List<TimeMark>)this.Items).ToArray());
		}

		/// <summary>
		/// Holds the time marks that were read until OnDeserialization adds them to the list.
		/// </summary>
		TimeMark[] _deser;
		
		public void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			deserializer.ReadVersion(1);
			(this.GetType().GetConstructor(
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
				null, Type.EmptyTypes, null)).Invoke(this, null);
			// The constructor invoked just before re-runs the base collection setup on this
			// existing instance, before logic and the marks are read back.
			logic = (Logic)deserializer.ReadObject();
			_deser = (TimeMark[]) deserializer.ReadObject();
		}

		public void OnDeserialization (object sender)
		{
			// Adds the marks straight to the backing list and runs only the internal handler.
			// Their events get hooked and the list sorted, without raising CollectionChanged or
			// rebuilding connections.
			if(_deser != null)
			{
				((List<TimeMark>)this.Items).AddRange(_deser);
				OnCollectionChangedInternal(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
					System.Collections.Specialized.NotifyCollectionChangedAction.Add,
					(IList)this.Items, 0), false);
			}
			_deser = null;
		}
		#endregion
		
		#region List Handling
		/// <summary>
		/// Reports the current items as removed before clearing so their event handlers are
		/// detached. The Reset event raised by the base clear carries no items and only re-sorts.
		/// </summary>
		protected override void ClearItems()
		{
			OnCollectionChangedInternal(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
				System.Collections.Specialized.NotifyCollectionChangedAction.Remove,
				(IList)this.Items), true);
			
			base.ClearItems();
		}
		
		/// <summary>
		/// Internal handling runs first, so subscribers see a sorted list.
		/// </summary>
		protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			OnCollectionChangedInternal(e, true);
			base.OnCollectionChanged(e);
		}
		
		/// <summary>
		/// The dictionary serves as a set of affected slices, so a slice touched by several items
		/// is updated once. Sorting the backing list directly raises no further change events.
		/// </summary>
		private void OnCollectionChangedInternal(System.Collections.Specialized.NotifyCollectionChangedEventArgs e, bool updateConnections)
		{
			Dictionary<Slice, Object> update = new Dictionary<Slice, Object>();
			
			if (e.NewItems != null)
			{
				foreach(TimeMark tm in e.NewItems)
				{
					update[tm.Slice] = null;
					tm.Disposed += new EventHandler(tm_Disposed);
					tm.PositionChanged += new EventHandler(tm_PositionChanged);
				}
			}
			if (e.OldItems != null)
			{
				foreach(TimeMark tm in e.OldItems)
				{
					update[tm.Slice] = null;
					tm.Disposed -= new EventHandler(tm_Disposed);
					tm.PositionChanged -= new EventHandler(tm_PositionChanged);
				}
			}
			
			((List<TimeMark>)this.Items).Sort();
			
			if (updateConnections && update.Count > 0)
				OnUpdateConnections(update.Keys);
		}
		
		/// <summary>
		/// A moved time mark may change the sort order and the connection range it falls in, so the
		/// list is re-sorted and its slice recomputed.
		/// </summary>
		private void tm_PositionChanged(object sender, EventArgs e)
		{
			TimeMark tm = sender as TimeMark;
			if (tm != null)
			{
				((List<TimeMark>)this.Items).Sort();
				OnUpdateConnections(new Slice[] { tm.Slice });
			}
		}
		
		/// <summary>
		/// Removing raises a Remove change, which detaches the handlers and updates the slice.
		/// </summary>
		private void tm_Disposed(object sender, EventArgs e)
		{
			TimeMark tm = sender as TimeMark;
			if (tm != null)
				Remove(tm);
		}
		
		/// <summary>
		/// Does nothing while logic is null.
		/// </summary>
		private void OnUpdateConnections(IEnumerable<Slice> e)
		{
			if (logic != null && e != null)
			{
				foreach(Slice s in e)
					logic.Marks.UpdateConnections(s);
			}
		}
		
		#endregion
	}
}
