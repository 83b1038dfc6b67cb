/*
 * Defines the shared contract of a handler for one or more address schemes. Each public operation
 * first asks CanManage whether the address's scheme is one of ManagedSchemes, throws IOException
 * if it is not, and then calls the matching protected Core method that a subclass implements.
 * Relative addresses count as "file". The data-pool queries skip this check and return null in the
 * base. Disposal follows the usual dispose pattern and raises Disposed once, on an explicit
 * Dispose, which lets a collection holding the manager drop it.
 */
using System;
using System.IO;
using System.Globalization;

using Zalrafen.Kernel.Remoting;
//using Zalrafen.Kernel.Remoting.Tools;

namespace Zalrafen.Kernel.IO
{
	public abstract class SchemeManager : IDisposableEx
	{		
        /// <summary>
        /// Set once by the constructor; in this class it is only exposed through IsReadOnly.
        /// </summary>
        private bool isReadOnly;

        public abstract string[] ManagedSchemes { get; }

		/// <summary>
		/// Protected so that subclasses can see whether disposal has run. It is set before the
		/// event is raised, so the body of Dispose runs once.
		/// </summary>
		protected bool disposed = false;

		protected SchemeManager(bool isReadOnly)
		{
            this.isReadOnly = isReadOnly;
		}

        ~SchemeManager()
        {
            // The finalizer calls Dispose(false), which only marks the manager disposed and raises
            // no event.
            this.Dispose(false);
        }

		public void Dispose ()
		{
			this.Dispose(true);
			// After an explicit Dispose the finalizer is no longer needed, so it is taken off the
			// finalization queue.
			GC.SuppressFinalize(this);	
		}
			
		/// <summary>
		/// Overrides must call this base version, as the file manager does after freeing its
		/// watcher; otherwise the flag is not set and the Disposed event is skipped.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (!this.disposed)
			{	
				this.disposed = true;
				// Disposed is raised only when disposing is true, that is from Dispose() and not
				// from the finalizer, and only the first time.
				if (disposing)
                    if (this.Disposed != null)
                        this.Disposed(this, EventArgs.Empty);
			}
		}

        public bool IsReadOnly
        {
            get
            {
                return this.isReadOnly; 
            }
        }

        public bool CanManage(Uri uri)
        {
            string scheme = uri.IsAbsoluteUri ? uri.Scheme : Uri.UriSchemeFile;
            string[] schemes = this.ManagedSchemes;
            foreach (string item in schemes)
                if (String.Compare(scheme, item, true, CultureInfo.InvariantCulture) == 0)
                    return true;
            return false;
        }
       
		public bool Exists (Uri uri)
		{
            if (!this.CanManage(uri))
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return this.ExistsCore(uri);
        }
                
		public string GetLocalFSPath(Uri uri, out long offset, out long length, bool keepFileExtension, bool isDirectory)
		{
            // true maps to KeepFilename.Extension and false to KeepFilename.No.
            return this.GetLocalFSPath(uri, out offset, out length, keepFileExtension ? KeepFilename.Extension : KeepFilename.No, isDirectory);
        }

		public string GetLocalFSPath(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
		{
            if (!this.CanManage(uri))
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return this.GetLocalFSPathCore(uri, out offset, out length, keepFilename, isDirectory);
        }

        /// <summary>
        /// The local path of the address without checking that the file exists (for example an
        /// output folder that is still to be made). The base resolves it as GetLocalFSPath does.
        /// </summary>
        internal virtual string GetLocalFSPathUnchecked(Uri uri)
        {
            // Offset and length are dropped. GetLocalFSPathCore may check the file, so a subclass
            // whose Core method fails on a missing file overrides this; the file manager only
            // resolves the path.
            long offset, length;
            return this.GetLocalFSPathCore(uri, out offset, out length, KeepFilename.No, false);
        }

		public void Delete(Uri uri)
		{
            if (!this.CanManage(uri))
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            this.DeleteCore(uri);
        }

		public Stream GetReadStream (Uri uri)
		{
            if (!this.CanManage(uri))
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return this.GetReadStreamCore(uri);
        }

		public Stream GetWriteStream (Uri uri)
		{
            if (!this.CanManage(uri))
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return this.GetWriteStreamCore (uri);
        }

		public void Watch (Uri uri, IWatchNotify notify, object stateObject)
		{
            if (!this.CanManage(uri))
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            this.WatchCore(uri, notify, stateObject);
        }

		public void Unwatch (Uri uri, IWatchNotify notify, object stateObject)
		{
            if (!this.CanManage(uri))
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            this.UnwatchCore(uri, notify, stateObject);
        }

		public long GetSize(Uri uri, bool queryExtern)
		{
            if (!this.CanManage(uri))
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return this.GetSizeCore(uri, queryExtern);
        }
        
        /// <summary>
        /// Unlike the other public operations, the data-pool queries do not check the scheme. They
        /// pass straight to the virtual Core method, which returns null in the base.
        /// </summary>
        public Uri[] GetDataPoolItems(DataPool dataPool)
        {
            return GetDataPoolItemsCore(dataPool);
        }

        public Uri[] GetDataPoolFolderItems(string relFolderPath, DataPool dataPool)
        {
            return GetDataPoolFolderItemsCore(relFolderPath, dataPool);
        }

        public Uri[] GetEntries(Uri pattern)
        {
            if (!this.CanManage(pattern))
                throw new IOException(String.Format("unable to handle scheme of {0}", pattern));
            return this.GetEntriesCore(pattern);
        }


        #region Protected Implementation

        protected abstract bool ExistsCore(Uri uri);
        protected abstract Stream GetReadStreamCore(Uri uri);
        protected abstract Stream GetWriteStreamCore(Uri uri);
        protected abstract string GetLocalFSPathCore(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory);
        protected abstract void WatchCore(Uri uri, IWatchNotify notify, object stateObject);
        protected abstract void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject);
        protected abstract long GetSizeCore(Uri uri, bool queryExtern);
        protected abstract Uri [] GetEntriesCore(Uri pattern);

        /// <summary>
        /// SchemeManagerCollection.PurgeWatches calls this on each registered manager.
        /// </summary>
        public abstract void PurgeWatches();

        #endregion

        /// <summary>
        /// The base has no data pools and returns null, not an empty array.
        /// UriManager.GetDataPoolItems skips null results.
        /// </summary>
        protected virtual Uri[] GetDataPoolItemsCore(DataPool dataPool)
        {
            return null;
        }

        /// <summary>The items of one folder of a pool; null (nothing) in the base.</summary>
        protected virtual Uri[] GetDataPoolFolderItemsCore(string relFolderPath, DataPool dataPool)
        {
            return null;
        }

        /// <summary>Whether the address names a query rather than a file; false in the base.</summary>
        protected virtual bool IsQueryCore(Uri uri)
        {
            return false;
        }

        /// <summary>The media items matching the pattern; the base lists its entries.</summary>
        protected virtual Uri[] GetItemsCore(Uri pattern)
        {
            return this.GetEntriesCore(pattern);
        }

        /// <summary>The queries matching the pattern; none in the base.</summary>
        protected virtual Uri[] GetQueriesCore(Uri pattern)
        {
            return new Uri[0];
        }

        /// <summary>The base deletes the file at the address's local path.</summary>
        protected virtual void DeleteCore(Uri uri)
        {
            long offset, length;
            // Resolves the address as a file (isDirectory false, KeepFilename.No) before deleting,
            // so any check GetLocalFSPathCore makes on the path runs before File.Delete.
            File.Delete(this.GetLocalFSPathCore(uri, out offset, out length, KeepFilename.No, false));
        }

        /// <summary>
        /// SchemeManagerCollection subscribes here and removes the manager from its tables when
        /// this fires.
        /// </summary>
        public event EventHandler Disposed;
        public bool IsDisposed { get { return this.disposed; } }
    }
}
