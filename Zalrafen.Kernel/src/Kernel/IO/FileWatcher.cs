/*
 * Tracks single files for change, delete and rename by keeping one FileSystemWatcher per
 * directory, keyed by directory path. Each directory watcher holds a case-insensitive map from
 * bare file name to the notify and state pairs registered for that file. Watch and Unwatch first
 * make the path absolute, then find or create the directory watcher and add or remove an entry
 * under the file name. Callbacks on the system watcher's threads only queue a snapshot of the
 * matching entries. Nothing reaches a notify until Purge drains the queue on the caller's thread.
 */
using Zalrafen.Kernel;
using System;
using System.Collections;
using System.IO;
using System.ComponentModel;

namespace Zalrafen.Kernel.IO
{
	public class FileWatcher : Component, IWatcher
	{
        public FileWatcher() : this(null)
	    {
	    }

		/// <summary>
		/// A non-null container registers the component so it is disposed with the container; the
		/// parameterless constructor passes null and skips this.
		/// </summary>
		public FileWatcher(IContainer container)
		{
			if (container != null)
				container.Add(this);
		}

        /// <summary>
        /// Maps a directory path, as given by Path.GetDirectoryName of a full path, to its
        /// _FileSystemWatcher.
        /// </summary>
        private Hashtable watchers = new Hashtable();
        /// <summary>
        /// Holds pending events as two-element arrays of event args and entry snapshot; it is
        /// synchronized because watcher threads enqueue while Purge dequeues.
        /// </summary>
        private Queue events = Queue.Synchronized(new Queue());

        protected override void Dispose(bool disposing)
        {
            // Directory watchers are disposed only on explicit disposal, not from the finalizer
            // path.
            if (disposing)
                this.Clear();
            base.Dispose(disposing);
        }

        /// <summary>
        /// One registration: the callback and a caller state object that is handed back unchanged
        /// on each notification.
        /// </summary>
        private class Entry
        {
            public IWatchNotify Notify;
            public object StateObject;

            public Entry(IWatchNotify notify, object stateObject)
            {
                this.Notify = notify;
                this.StateObject = stateObject;
            }

            #region Overrides
            /// <summary>
            /// Both fields are compared by reference, so Unwatch can match a registration with a
            /// freshly built Entry holding the same notify and state.
            /// </summary>
            public override bool Equals(object obj)
            {
                Entry e = (obj as Entry);

                return e != null &&
                    e.Notify == this.Notify &&
                    e.StateObject == this.StateObject;
            }

            /// <summary>
            /// Hashing only Notify stays consistent with Equals, since equal entries share Notify;
            /// Watch rejects a null notify.
            /// </summary>
            public override int GetHashCode()
            {
                return this.Notify.GetHashCode();
            }
            #endregion
        }

        private class _FileSystemWatcher : FileSystemWatcher
        {
            private FileWatcher fileWatcher;
            private Hashtable watchEntries;

            public _FileSystemWatcher(FileWatcher fileWatcher, string path, string filter)
                : base(path, filter)
            {
                // File names match ignoring case, so "App.CFG" and "app.cfg" share one entry list.
                this.watchEntries = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                this.fileWatcher = fileWatcher;

                // The settings sit between BeginInit and EndInit, so listening starts only once
                // the filter and handlers are in place.
                this.BeginInit();
                // Only files directly in the directory raise events.
                this.IncludeSubdirectories = false;
                this.EnableRaisingEvents = true;
                this.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                this.Renamed += new RenamedEventHandler(watcher_Renamed);
                this.Deleted += new FileSystemEventHandler(watcher_Event);
                this.Changed += new FileSystemEventHandler(watcher_Event);
                this.EndInit();                
            }
            
            /// <summary>
            /// RenamedEventArgs derives from FileSystemEventArgs, so it takes the same lookup;
            /// FullPath is the new name, so entries under the new file name match.
            /// </summary>
            private void watcher_Renamed(object sender, RenamedEventArgs e)
		    {
                this.watcher_Event(sender, e);
		    }

            private void watcher_Event(object sender, FileSystemEventArgs e)
		    {
                ArrayList entryList = null;
                Entry[] entries = null;

                // The list is copied under the lock, so later Watch or Unwatch calls cannot alter
                // the queued snapshot, and callbacks never run while this lock is held.
                lock (this)
                {
                    // The key is the bare file name; for example, C:\data\app.cfg looks up
                    // "app.cfg".
                    entryList = (ArrayList)watchEntries[System.IO.Path.GetFileName(System.IO.Path.GetFullPath(e.FullPath))];
                    if (entryList != null)
                        entries = (Entry[])(entryList.ToArray(typeof(Entry)));
                }

                if (entries != null)
                {
                    fileWatcher.Enqueue(this, e, entries);
                }
		    }

            /// <summary>
            /// The list is created the first time a name is seen; registering the same pair twice
            /// adds two entries, and that pair is then notified twice.
            /// </summary>
            public void Watch(string file, Entry entry)
            {
                lock (this)
                {
                    ArrayList entryList = (ArrayList)this.watchEntries[file];
                    if (entryList == null)
                    {
                        entryList = new ArrayList();
                        this.watchEntries.Add(file, entryList);
                    }

                    entryList.Add(entry);
                }
            }

            /// <summary>
            /// Returns true once no file in this directory remains registered; an unknown name
            /// leaves the map unchanged.
            /// </summary>
            public bool Unwatch(string file, Entry entry)
            {
                bool isEmpty = false;
                lock (this)
                {
                    ArrayList entryList = (ArrayList)this.watchEntries[file];

                    if (entryList != null)
                    {
                        entryList.Remove(entry);
                        if (entryList.Count == 0)
                        {
                            this.watchEntries.Remove(file);
                        }
                    }

                    isEmpty = this.watchEntries.Count == 0;
                }

                return isEmpty;
            }
        }

        /// <summary>
        /// Runs on watcher threads and only queues; the callbacks happen later in Purge.
        /// </summary>
        private void Enqueue(_FileSystemWatcher watcher, FileSystemEventArgs e, Entry[] entries)
        {
            this.events.Enqueue
                (new object[] { e, entries });
        }

        /// <summary>
        /// The owner must call this for any notification to happen. Events are delivered in arrival
        /// order, and Count is rechecked each round, so events queued during callbacks are also
        /// delivered in the same call.
        /// </summary>
        public void Purge()
        {
            while (this.events.Count > 0)
            {
                object[] eventData = (object[])this.events.Dequeue();

                FileSystemEventArgs e = (FileSystemEventArgs)eventData[0];
                Entry[] entries = (Entry[])eventData[1];

                for (int i = 0; i < entries.Length; i++)
                {
                    // Each change flag maps to its notification flag; a Deleted event gives
                    // Deleted, while a change with none of the three flags gives None and is
                    // skipped.
                    WatcherNotificationType type = WatcherNotificationType.None;
                    if ((e.ChangeType & WatcherChangeTypes.Changed) != 0)
                        type |= WatcherNotificationType.Changed;
                    if ((e.ChangeType & WatcherChangeTypes.Deleted) != 0)
                        type |= WatcherNotificationType.Deleted;
                    if ((e.ChangeType & WatcherChangeTypes.Renamed) != 0)
                        type |= WatcherNotificationType.Renamed;

                    if (type != WatcherNotificationType.None)
                    {
                        entries[i].Notify.Notify(this,
                            type,
                            entries[i].StateObject);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a null path or a missing directory, so Watch quietly ignores such
        /// files; with create false, only an existing watcher is returned.
        /// </summary>
        private _FileSystemWatcher GetWatcher(string path, bool create)
        {
            if (path == null || !System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(path)))
                return null;

            lock (this.watchers.SyncRoot)
            {
                // Check if we already have a watcher for that path
                string watchPath = Path.GetDirectoryName(path);
                // GetDirectoryName gives null for a root such as "C:\", which has no parent to
                // watch.
                if (watchPath == null)
                    return null;    // Root directory

                _FileSystemWatcher watcher;
                watcher = (_FileSystemWatcher)this.watchers[watchPath];

                // or should we create one
                if (watcher == null && create)
                {
                    // The "*.*" filter lets every file in the directory raise events; the entry
                    // map decides who gets notified.
                    watcher = new _FileSystemWatcher(this, watchPath, "*.*");
                    this.watchers.Add(watchPath, watcher);
                }

                return watcher;
            }
        }
        
        /// <summary>
        /// Disposing the watcher stops events for every file registered in that directory.
        /// </summary>
        private void DeleteWatcher(string path)
        {
            if (path == null)
                return;

            string watchPath = Path.GetDirectoryName(path);
            _FileSystemWatcher watcher = (_FileSystemWatcher)this.watchers[watchPath];
            if (watcher != null)
            {
                watcher.Dispose();
                this.watchers.Remove(watchPath);
            }
        }

        /// <summary>
        /// Values are copied out first so the table is not enumerated while disposing; queued
        /// events stay until Purge.
        /// </summary>
        private void DeleteAllWatchers()
        {
            _FileSystemWatcher[] watchArray = new _FileSystemWatcher[this.watchers.Count];
            this.watchers.Values.CopyTo(watchArray, 0);

            for (int i = 0; i < watchArray.Length; i++)
            {
                watchArray[i].Dispose();
            }

            this.watchers.Clear();
        }


        #region IWatcher Members

        /// <summary>
        /// A null path or notify is ignored; GetFullPath makes relative and absolute spellings of a
        /// file share one directory watcher and key.
        /// </summary>
        public void Watch(string path, IWatchNotify notify, object stateObject)
        {
            if (path == null || notify == null)
                return;

            path = Path.GetFullPath(path);

            lock (this)
            {
                // Check if we already have a watcher for that path
                _FileSystemWatcher watcher = GetWatcher(path, true);

                // Watch this file
                if (watcher != null)
                    watcher.Watch(Path.GetFileName(path), new Entry(notify, stateObject));
            }
        }

        /// <summary>
        /// With create false, unwatching a file never creates a watcher.
        /// </summary>
        public void Unwatch(string path, IWatchNotify notify, object stateObject)
        {
            if (path == null || notify == null)
                return;

            path = Path.GetFullPath(path);

            lock (this)
            {
                // check if we have a watcher for that path
                _FileSystemWatcher watcher = GetWatcher(path, false);

                // Unwatch this file
                if (watcher != null)
                    watcher.Unwatch(Path.GetFileName(path), new Entry(notify, stateObject));
            }
        }

        /// <summary>
        /// Disposes every directory watcher and drops all registrations with them.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                this.DeleteAllWatchers();
            }
        }

        #endregion
    }
}
