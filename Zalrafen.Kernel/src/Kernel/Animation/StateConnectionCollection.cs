namespace Zalrafen.Kernel.Animation
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	using Zalrafen.Kernel.IO;

	/// <summary>
	/// The connections between the state marks of a logic. A connection is looked up by its
	/// ConnectionID (the indexer), by its names, by its two states or by a slice position.
	/// Changes made between BeginUpdate and EndUpdate raise Updated once, at EndUpdate.
	/// </summary>
	public sealed class StateConnectionCollection : IEnumerable<StateConnection>, IVSerializable, IDeserializationCallback
	{
		List<StateConnection> connections = new List<StateConnection>();
		Logic logic;
		int updateLevel;
		bool changedWhileUpdating;
		bool inconsistent;

		public event EventHandler Updated;

		/// <summary>Used only when deserializing.</summary>
		private StateConnectionCollection() { }

		internal StateConnectionCollection(Logic logic)
		{
			if (logic == null) throw new ArgumentNullException("logic", "missing logic");
			this.logic = logic;
		}

		public Logic Logic { get { return logic; } }

		public int Count { get { return connections.Count; } }

		public bool IsConsistent { get { return !inconsistent; } }

		/// <summary>The connection with this ConnectionID, or null.</summary>
		public StateConnection this[int connectionID]
		{
			get
			{
				foreach (StateConnection c in connections)
					if (c.ConnectionID == connectionID)
						return c;
				return null;
			}
		}

		#region Update
		public void BeginUpdate()
		{
			updateLevel++;
		}

		public void EndUpdate()
		{
			if (updateLevel > 0 && --updateLevel == 0 && changedWhileUpdating)
			{
				changedWhileUpdating = false;
				OnUpdated();
			}
		}

		private void OnUpdated()
		{
			if (updateLevel > 0)
			{
				changedWhileUpdating = true;
				return;
			}
			if (Updated != null) Updated(this, EventArgs.Empty);
		}
		#endregion

		#region Add / Remove
		/// <summary>
		/// Adds the connection unless one between the same marks is there already; returns the one
		/// that is in the collection.
		/// </summary>
		public StateConnection AddOrGetExisting(StateConnection connection)
		{
			int idx = connections.IndexOf(connection);
			if (idx >= 0)
				return connections[idx];
			connections.Add(connection);
			OnUpdated();
			return connection;
		}

		public bool Remove(StateConnection connection)
		{
			if (!connections.Remove(connection))
				return false;
			OnUpdated();
			return true;
		}

		/// <summary>The connection of the collection that equals <paramref name="old"/> (same marks), or null.</summary>
		public StateConnection Refresh(StateConnection old)
		{
			if (old == null) return null;
			int idx = connections.IndexOf(old);
			return idx >= 0 ? connections[idx] : null;
		}
		#endregion

		#region Find
		/// <summary>The connection named <paramref name="name"/>: its forward name, or with <paramref name="reverse"/> its backward name.</summary>
		public StateConnection Find(string name, bool reverse)
		{
			foreach (StateConnection c in connections)
				if ((reverse ? c.NameBackward : c.NameForeward) == name)
					return c;
			return null;
		}

		/// <summary>The connection named <paramref name="name"/> forward or, else, backward.</summary>
		public StateConnection Find(string name, out bool backwards)
		{
			backwards = false;
			StateConnection c = Find(name, false);
			if (c == null)
			{
				c = Find(name, true);
				backwards = c != null;
			}
			return c;
		}

		/// <summary>
		/// The connection from <paramref name="from"/> to <paramref name="to"/>; a connection the
		/// other way round is returned with <paramref name="reverse"/> set.
		/// </summary>
		public StateConnection Find(State from, State to, out bool reverse)
		{
			reverse = false;
			foreach (StateConnection c in connections)
				if (c.Mark1.State == from && c.Mark2.State == to)
					return c;
			foreach (StateConnection c in connections)
				if (c.Mark1.State == to && c.Mark2.State == from)
				{
					reverse = true;
					return c;
				}
			return null;
		}

		/// <summary>The connection of <paramref name="slice"/> whose marks enclose <paramref name="position"/>, or null.</summary>
		public StateConnection Find(Slice slice, double position)
		{
			foreach (StateConnection c in connections)
			{
				if (c.Slice != slice) continue;
				double p1 = Math.Min(c.Mark1.Position, c.Mark2.Position);
				double p2 = Math.Max(c.Mark1.Position, c.Mark2.Position);
				if (position >= p1 && position <= p2)
					return c;
			}
			return null;
		}

		/// <summary>The connections of <paramref name="slice"/>; of all slices when it is null.</summary>
		public StateConnection[] Collect(Slice slice)
		{
			List<StateConnection> result = new List<StateConnection>();
			foreach (StateConnection c in connections)
				if (slice == null || c.Slice == slice)
					result.Add(c);
			return result.ToArray();
		}

		public StateConnection[] GetConnectionsSortedByID()
		{
			StateConnection[] result = connections.ToArray();
			Array.Sort(result, (a, b) => a.ConnectionID.CompareTo(b.ConnectionID));
			return result;
		}
		#endregion

		#region IDs
		/// <summary>The smallest ID above zero that no connection has.</summary>
		public int GetFreeConnectionID()
		{
			HashSet<int> used = new HashSet<int>();
			foreach (StateConnection c in connections)
				used.Add(c.ConnectionID);
			int id = 1;
			while (used.Contains(id))
				id++;
			return id;
		}

		public bool CheckNewID(int newID, bool throwOnError)
		{
			// Zero is never accepted as a connection id.
			if (newID == 0)
			{
				if (throwOnError) throw new AnimationException(SR.E20013);
				return false;
			}
			if (this[newID] != null)
			{
				if (throwOnError) throw new AnimationException(String.Format(SR.E20014, newID));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Looks for connections that share an ID. <paramref name="changed"/> tells whether one was
		/// found; with <paramref name="fix"/> each repeat gets a free ID.
		/// </summary>
		public void CheckCollectionConsistency(bool fix, out bool changed)
		{
			changed = false;
			HashSet<int> ids = new HashSet<int>();
			foreach (StateConnection c in connections)
			{
				if (ids.Add(c.ConnectionID))
					continue;
				changed = true;
				if (fix)
				{
					int id = 1;
					while (ids.Contains(id) || this[id] != null)
						id++;
					c.ConnectionID = id;
					ids.Add(id);
				}
			}
			inconsistent = changed && !fix;
		}
		#endregion

		#region IVSerializable
		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			// The order written here must match the order read in Deserialize.
			serializer.WriteVersion(1);
			serializer.Write(connections.ToArray());
			serializer.Write(logic);
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			StateConnection[] loaded = (StateConnection[])deserializer.ReadObject();
			connections = new List<StateConnection>(loaded ?? new StateConnection[0]);
			logic = (Logic)deserializer.ReadObject();
		}

		public void OnDeserialization(object sender)
		{
		}
		#endregion

		public IEnumerator<StateConnection> GetEnumerator()
		{
			return connections.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
