/*
 * Acts as the entry point for address-based IO. Each operation looks up the manager for the
 * address's scheme in the SchemeManagerCollection, throws IOException when none is registered, and
 * forwards the call; the manager then repeats its own scheme check. The collection starts empty,
 * so managers must be added through SchemeManagers before any lookup can succeed. Disposing this
 * object disposes every registered manager, and each one leaves the collection through its
 * Disposed event.
 */
namespace Zalrafen.Kernel.IO
{
	using System;
	using System.Collections;
	using Zalrafen.Kernel.Sys;
	using System.IO;

	using Zalrafen.Kernel.Remoting;
	//using Zalrafen.Kernel.Remoting.Tools;

	public sealed class UriManager : IDisposableEx
	{		
		/// <summary>
		/// Only handed out through ProjectFile; no operation in this class reads it.
		/// </summary>
		ProjectFile projectFile;
        SchemeManagerCollection managers;

		public ProjectFile ProjectFile { get { return this.projectFile; } }
        
        public SchemeManagerCollection SchemeManagers { get { return this.managers; } }

		public UriManager(ProjectFile projectFile)
		{
            this.managers = new SchemeManagerCollection();
			this.projectFile = projectFile;            
		}
	    
		/// <summary>
		/// A test run (UserStartupOptions) sets this for the whole process.
		/// </summary>
		public static bool TestingMode { get; set; }

		/// <summary>
		/// The manager deletes the file. The base resolves the path as a file, which also reads its
		/// length: with the file manager, a missing file throws before File.Delete runs, even
		/// though File.Delete alone would ignore it.
		/// </summary>
		public void DeleteFile(Uri uri)
		{			
            SchemeManager manager = this.managers[uri];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            manager.Delete(uri);
		}

		/// <summary>The path's %xx escapes decoded; '+' stays (unlike a query's UrlDecode).</summary>
		public static string UrlPathDecode(string path)
		{
			// Example: "a%20b+c" becomes "a b+c". A null path gives null.
			return path == null ? null : Uri.UnescapeDataString(path);
		}

		/// <summary>The path with '%' and '+' escaped, so an address made from it keeps them as written.</summary>
		public static string EncodePlus(string path)
		{
			// '%' is escaped first, because the other order would turn the '%' of a fresh "%2B"
			// into "%252B". Example: "a+b%" becomes "a%2Bb%25".
			return path == null ? null : path.Replace("%", "%25").Replace("+", "%2B");
		}

		/// <summary>The addresses that the components (IUriLoader) load.</summary>
		public UriCollection CreateUriCollection(Zalrafen.Kernel.CModel.VComponentList components, object context)
		{
			return new UriCollection(this, components, context);
		}

		/// <summary>The local path of the address, whether or not the file exists yet.</summary>
		public string GetLocalFSPathUnchecked(Uri uri)
		{
            // Looks up the manager by the address's scheme ("file" for relative addresses); the
            // manager then resolves the path without checking that the file exists.
            SchemeManager manager = this.managers[uri];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return manager.GetLocalFSPathUnchecked(uri);
		}

		public bool Exists (Uri uri)
		{
            SchemeManager manager = this.managers[uri];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return manager.Exists(uri);
        }

		public long GetSize(Uri uri)
		{
			return this.GetSize(uri, false);
		}

		public long GetSize(Uri uri, bool queryExtern)
		{
            SchemeManager manager = this.managers[uri];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return manager.GetSize(uri, queryExtern);
        }

		public string GetLocalFSPath (Uri uri)
		{
            long offset, length;
            // The short overloads fill in keepFileExtension false and isDirectory false and drop
            // offset and length. Only the KeepFilename overload does the lookup.
            return this.GetLocalFSPath(uri, out offset, out length, false, false);
        }

        public string GetLocalFSPath(Uri uri, bool isDirectory)
        {
            long offset, length;
            return this.GetLocalFSPath(uri, out offset, out length, false, isDirectory);
        }

		public string GetLocalFSPath (Uri uri, out long offset, out long length)
		{
            return this.GetLocalFSPath(uri, out offset, out length, false, false);
        }

		public string GetLocalFSPath(Uri uri, out long offset, out long length, bool keepFileExtension)
		{
            return this.GetLocalFSPath(uri, out offset, out length, keepFileExtension, false);
        }

		public string GetLocalFSPath(Uri uri, out long offset, out long length, bool keepFileExtension, bool isDirectory)
		{
            return this.GetLocalFSPath(uri, out offset, out length, keepFileExtension ? KeepFilename.Extension : KeepFilename.No, isDirectory);
		}

		public string GetLocalFSPath(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
		{
            // With the file manager, offset is 0 and length is the file size, and a missing file
            // or folder throws.
            SchemeManager manager = this.managers[uri];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return manager.GetLocalFSPath(uri, out offset, out length, keepFilename, isDirectory);
		}

		public Stream GetReadStream (Uri uri)
		{
            SchemeManager manager = this.managers[uri];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return manager.GetReadStream(uri);
        }

		public Stream GetWriteStream (Uri uri)
		{
            SchemeManager manager = this.managers[uri];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return manager.GetWriteStream(uri);
        }

        public Uri[] GetEntries(Uri pattern)
        {
            SchemeManager manager = this.managers[pattern];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", pattern));
            return manager.GetEntries(pattern);
        }
      
		public void Watch (Uri uri, IWatchNotify notify, object stateObject)
		{
            SchemeManager manager = this.managers[uri];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            manager.Watch(uri, notify, stateObject);
        }

		public void Unwatch (Uri uri, IWatchNotify notify, object stateObject)
		{
            SchemeManager manager = this.managers[uri];
            if (manager == null)
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            manager.Unwatch(uri, notify, stateObject);
        }

        /// <summary>Uri of a file in a data pool of the project.</summary>
        public Uri GetUri(DataPool dataPool, FilePath relPath)
        {
            // Gives the path exactly one leading slash: "media/x.wav" and "//media/x.wav" both
            // become "/media/x.wav".
            return ZalrafenProjectSchemeManager.GetUri(dataPool, "/" + relPath.ToString().TrimStart('/'));
        }

        public static Uri GetUri(String absPath)
        {
            // Only rooted paths are accepted; a relative path throws ArgumentException.
            if (!Path.IsPathRooted(absPath))
                throw new ArgumentException("need an absolute path", "path");
            return new UriBuilder(Uri.UriSchemeFile, null, 0, absPath).Uri;
        }

        public Uri[] GetDataPoolItems(DataPool dataPool) 
        {
            // Collects data-pool items from every manager in registration order. A manager that
            // returns null adds nothing, so with no pools the result is an empty array.
            ArrayList l = new ArrayList();
            foreach (SchemeManager manager in this.managers)
            {
                var items = manager.GetDataPoolItems(dataPool);
                if (items != null)
                    l.AddRange(items);
            }
            return (Uri[])l.ToArray(typeof (Uri));
        }

        #region Watchdog

        ~UriManager()
        {
            // The finalizer only marks this object disposed. It neither disposes the managers nor
            // raises Disposed.
            this.Dispose(false);
        }

        #region IDisposable Members

        /// <summary>
        /// Deinitializes the resource and releases all memory.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        bool disposed = false;
        public bool IsDisposed { get { return this.disposed; } }

        void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The flag is set first, so a second Dispose, including one reached while managers
                // are being disposed, does nothing.
                this.disposed = true;
                if (disposing)
                {
                    try
                    {
                        // Always takes the first entry: each manager's Dispose raises its Disposed
                        // event, the collection's handler removes it, and the count falls. Without
                        // that removal this loop would not advance.
                        while (this.managers.Count > 0)
                        {
                            SchemeManager manager = this.managers[0];
                            manager.Dispose();
                        }
                    }
                    finally
                    {
                        // Raised in finally, so listeners hear of disposal even when a manager's
                        // Dispose throws. That exception still propagates after the event.
                        if (Disposed != null)
                            Disposed(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler Disposed;

        #endregion

        #endregion
    }
}
