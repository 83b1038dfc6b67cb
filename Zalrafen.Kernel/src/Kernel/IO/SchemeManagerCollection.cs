/*
 * Keeps the registered scheme managers in insertion order. Beside them it keeps a case-insensitive
 * table from each scheme name to its manager, so a scheme resolves to at most one manager. Insert
 * validates every scheme of a manager before touching either table, and subscribes to the
 * manager's Disposed event so that a disposed manager removes itself. Writes and most reads lock
 * on the collection itself, the same object that SyncRoot returns.
 */
namespace Zalrafen.Kernel.IO
{
	using System;
	using System.Collections;
    using System.Collections.Specialized;

	[CLSCompliant(false)]
	public sealed class SchemeManagerCollection : IList, ICollection, IEnumerable
	{
		/// <summary>
		/// Registration order; the int indexer and enumeration use it.
		/// </summary>
		ArrayList managers;		
        /// <summary>
        /// Maps a scheme name to its manager. Keys compare case-insensitively, so "File" and "file"
        /// are the same entry.
        /// </summary>
        Hashtable managedSchemes;
		
		public SchemeManagerCollection()
		{
			this.managers = new ArrayList();
            this.managedSchemes = CollectionsUtil.CreateCaseInsensitiveHashtable();
		}

        public string [] ManagedSchemes 
        {
            get 
            {
                lock (this)
                {
                    // Copies the keys under the lock, so the caller gets a snapshot that later Add
                    // or Remove calls do not change.
                    String[] retVal = new String[this.managedSchemes.Keys.Count];
                    this.managedSchemes.Keys.CopyTo(retVal, 0);
                    return retVal;
                }
            }
        }

		public int Add(SchemeManager schemeManager)
		{
			if(schemeManager == null)
				throw new ArgumentNullException("schemeManager");

            lock (this)
            {
                this.Insert(this.managers.Count, schemeManager);
                // Returns the count after insertion, e.g. 1 for the first manager. For a manager
                // already present nothing is added, and the unchanged count comes back.
                return this.managers.Count;
            }
		}
		
		public void Insert(int index, SchemeManager schemeManager)
		{
			if(schemeManager == null)
				throw new ArgumentNullException("schemeManager");

            lock (this)
            {
                // A manager that is already present is ignored silently, before the index is
                // checked.
                if (this.managers.Contains(schemeManager))
                    return;
                if (index < 0 || index > this.managers.Count)
                    throw new IndexOutOfRangeException();

                string[] schemes = schemeManager.ManagedSchemes;
                // All schemes are checked first and only then stored. A manager with a clash, such
                // as a second "file" manager, throws InvalidOperationException and leaves both
                // tables unchanged.
                foreach (string item in schemes)
                {
                    if (item == null)
                        throw new InvalidOperationException(String.Format("Manager has invalid scheme <NULL>"));
                    if (!Uri.CheckSchemeName(item))
                        throw new InvalidOperationException(String.Format("Manager has invalid scheme {0}", item));
                    if (this.managedSchemes.ContainsKey(item))
                        throw new InvalidOperationException(String.Format("Scheme '{0}' already managed", item));
                }
                foreach (string item in schemes)
                    this.managedSchemes[item] = schemeManager;
                this.managers.Insert(index, schemeManager);
                // This subscription ties the manager's lifetime to the collection: calling Dispose
                // on the manager calls back here and removes it.
                schemeManager.Disposed += new EventHandler(this.schemeManager_Disposed);
            }            
		}

        private void schemeManager_Disposed(object sender, EventArgs e)
        {
            // Runs on the manager's own Dispose. UriManager.Dispose relies on this removal to
            // shrink the list while it disposes managers.
            Remove((SchemeManager)sender);
        }

		public void Remove(SchemeManager schemeManager)
		{			
            if (schemeManager != null)
            {
                lock (this)
                {
                    if (this.managers.Contains(schemeManager))
                    {
                        string[] schemes = schemeManager.ManagedSchemes;
                        foreach (string item in schemes)
                            this.managedSchemes.Remove(item);
                        this.managers.Remove(schemeManager);
                        // A new delegate for the same method and target equals the one added, so
                        // this detaches the handler.
                        schemeManager.Disposed -= new EventHandler(this.schemeManager_Disposed);
                    }
                }
            }
		}

		public void Clear()
		{
            // Both tables are emptied, but the Disposed handlers stay attached. A later Dispose of
            // a former manager calls Remove, which finds nothing and returns.
            lock (this)
            {
                this.managers.Clear();
                this.managedSchemes.Clear();
            }
		}

		public SchemeManager this[int index]
		{
			get	{ return (SchemeManager)this.managers[index]; }
		}

        public SchemeManager this[string scheme]
        {
            // An unknown scheme gives null from the Hashtable rather than throwing, so callers
            // test for null.
            get { return (SchemeManager)this.managedSchemes[scheme]; }
        }

        public SchemeManager this[Uri uri]
        {
            // A relative address has no scheme and is looked up as "file".
            get { return (SchemeManager)this.managedSchemes[uri.IsAbsoluteUri ? uri.Scheme : Uri.UriSchemeFile]; }
        }
        

		public bool Contains(SchemeManager schemeManager)
		{
            lock (this)
                return this.managers.Contains(schemeManager);
        }

		public int IndexOf(SchemeManager schemeManager)
		{
            lock (this)
                return this.managers.IndexOf(schemeManager);
        }

		public bool IsReadOnly { get {return false;} }

		#region IList
		
		object IList.this[int index]
		{
			get	{ return this[index]; }
			// Setting by index throws. Changes go through Insert and Remove, which keep the scheme
			// table in step.
			set	{ throw new InvalidOperationException(); }
		}

		public void RemoveAt(int index)
		{
			// An index out of range throws from the list before Remove runs.
			this.Remove(this[index]);
		}

		void IList.Insert(int index, object value)
		{
			this.Insert(index, (SchemeManager)value);
		}

		void IList.Remove(object value)
		{
			this.Remove((SchemeManager)value);
		}

		bool IList.Contains(object value)
		{
			return this.Contains((SchemeManager)value);
		}

		int IList.IndexOf(object value)
		{
			return this.IndexOf((SchemeManager)value);
		}

		int IList.Add(object value)
		{
			return this.Add((SchemeManager) value);
		}

		public bool IsFixedSize { get { return false; } }
		
		#endregion

		#region ICollection

		public bool IsSynchronized { get { return true; } }
		public int Count { get { return this.managers.Count; } }

		public void CopyTo(Array array, int index)
		{
			this.managers.CopyTo(array, index);
		}

		public object SyncRoot {	get { return this; } }

		#endregion

		#region IEnumerable

		public IEnumerator GetEnumerator()
		{
			return this.managers.GetEnumerator();
		}

		#endregion

        public void PurgeWatches()
        {
            // Calls each manager in registration order.
            foreach (SchemeManager item in this.managers)
                item.PurgeWatches();
        }
	}
}
