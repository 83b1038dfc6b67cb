using System;
using System.IO;
using System.Globalization;

using Zalrafen.Kernel.Remoting;
//using Zalrafen.Kernel.Remoting.Tools;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// The public methods check the scheme and then call the matching Core method, so subclasses
	/// implement only the Core members.
	/// </summary>
	public abstract class SchemeManager : IDisposableEx
	{		
        private bool isReadOnly;

        public abstract string[] ManagedSchemes { get; }

		protected bool disposed = false;

		/// <summary>
		/// The base class only reports isReadOnly. None of the shown methods, including
		/// GetWriteStream, consult it.
		/// </summary>
		protected SchemeManager(bool isReadOnly)
		{
            this.isReadOnly = isReadOnly;
		}

        /// <summary>
        /// The finalizer passes false, so Disposed is never raised from the finalizer thread.
        /// </summary>
        ~SchemeManager()
        {
            this.Dispose(false);
        }

		public void Dispose ()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);	
		}
			
		protected virtual void Dispose (bool disposing)
		{
			if (!this.disposed)
			{	
				// The flag is set before Disposed fires, so handlers see IsDisposed as true and
				// repeated calls do nothing.
				this.disposed = true;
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
            // Relative URIs count as the file scheme, matching the collection's indexer.
            // Comparison is case-insensitive and invariant.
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
            if (!this.CanManage(uri))
                throw new IOException(String.Format("unable to handle scheme of {0}", uri));
            return this.GetLocalFSPathCore(uri, out offset, out length, keepFileExtension, isDirectory);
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
        /// This call takes no URI and so has no scheme check. Callers must accept null, which the
        /// base returns.
        /// </summary>
        public ZalrafenUri[] GetDataPoolItems(DataPool dataPool)
        {
            return GetDataPoolItemsCore(dataPool);
        }

        public Uri[] GetEntries(ZalrafenUri pattern)
        {
            if (!this.CanManage(pattern))
                throw new IOException(String.Format("unable to handle scheme of {0}", pattern));
            return this.GetEntriesCore(pattern);
        }


        #region Protected Implementation

        protected abstract bool ExistsCore(Uri uri);
        protected abstract Stream GetReadStreamCore(Uri uri);
        protected abstract Stream GetWriteStreamCore(Uri uri);
        protected abstract string GetLocalFSPathCore(Uri uri, out long offset, out long length, bool keepFileExtension, bool isDirectory);
        protected abstract void WatchCore(Uri uri, IWatchNotify notify, object stateObject);
        protected abstract void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject);
        protected abstract long GetSizeCore(Uri uri, bool queryExtern);
        protected abstract Uri [] GetEntriesCore(ZalrafenUri pattern);

        public abstract void PurgeWatches();

        #endregion

        protected virtual ZalrafenUri[] GetDataPoolItemsCore(DataPool dataPool)
        {
            return null;
        }

        public event EventHandler Disposed;
        public bool IsDisposed { get { return this.disposed; } }
    }
}
