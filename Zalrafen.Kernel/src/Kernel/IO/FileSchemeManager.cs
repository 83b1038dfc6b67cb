/*
 * Serves "file" addresses from the local disk. Each operation turns the address into a local path
 * with MakeAbsolute, which resolves relative addresses against the working folder fixed in the
 * constructor, and then calls the System.IO file API. The base class checks the scheme before any
 * of these Core methods runs. All watches share one FileWatcher, which is made on the first Watch
 * and released on Dispose.
 */
namespace Zalrafen.Kernel.IO
{
	using System;
	using System.Collections;
	using System.IO;

	using Zalrafen.Kernel.Remoting;

	public class FileSchemeManager : SchemeManager
	{		
		private FileWatcher fileWatcher;

		#region Protected

		protected override void Dispose(bool disposing)
		{
			// Only an explicit Dispose releases the watcher. From the finalizer (disposing false)
			// the watcher is left alone and only the base flag is set.
			if (disposing)
			{
				if (this.fileWatcher != null)
					this.fileWatcher.Dispose();
				this.fileWatcher = null;
			}
			base.Dispose(disposing);
		}		

		protected override bool ExistsCore(Uri uri)
		{
			string localPath = this.MakeAbsolute (uri);
			return File.Exists (localPath);
		}		

		/// <summary>
		/// A missing file makes FileInfo.Length throw FileNotFoundException, which is an
		/// IOException, so the result is -1. queryExtern is not read here, and other exceptions,
		/// such as denied access, still propagate.
		/// </summary>
		protected override long GetSizeCore (Uri uri, bool queryExtern)
		{
            long retVal;
            try
            {                
                retVal = new FileInfo(this.MakeAbsolute(uri)).Length;
            }
            catch(IOException)
            {
                retVal = -1;
            }
			return retVal;
		}

		protected override string GetLocalFSPathCore (Uri uri, 
            out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
		{
            string localPath = this.MakeAbsolute(uri);
            offset = 0;

            // offset is always 0 and length covers the whole file. keepFilename has no effect
            // here.
            if (isDirectory)
            {
                length = 0;
                if (!Directory.Exists(localPath))
                    throw new DirectoryNotFoundException(localPath);
            }
            else
            {
                // For a file that does not exist, FileInfo.Length throws FileNotFoundException, so
                // this step also checks that the file exists.
                length = new System.IO.FileInfo(localPath).Length;
            }
			return localPath;
		}

		internal override string GetLocalFSPathUnchecked(Uri uri)
		{
			return this.MakeAbsolute(uri);
		}

		protected override Stream GetReadStreamCore(Uri uri)
		{
            // FileShare.ReadWrite lets the file be read while another handle is writing to it.
            return File.Open(this.MakeAbsolute(uri), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		protected override Uri[] GetEntriesCore(Uri pattern)
        {
            string path = this.MakeAbsolute(pattern);
            string dir = Path.GetDirectoryName(path);
            string file = Path.GetFileName(path);

            ArrayList list = new ArrayList();
            foreach (string item in Directory.GetFiles(dir, file))
                list.Add(ZalrafenUri.FromPath(item));
            return (Uri[])list.ToArray(typeof(Uri));
        }        

		protected override Stream GetWriteStreamCore(Uri uri)
		{
			// FileMode.Create makes the file, or truncates an existing one to zero length.
			return File.Open(this.MakeAbsolute (uri), FileMode.Create, FileAccess.Write);
		}

		protected override void WatchCore(Uri uri, IWatchNotify notify, object stateObject)
		{
			// The watcher is made on first use. An Unwatch before any Watch finds no watcher and
			// does nothing.
			if (this.fileWatcher == null)
				this.fileWatcher = new FileWatcher();
			this.fileWatcher.Watch(this.MakeAbsolute(uri), notify, stateObject);
		}

		protected override void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject)
		{
			if (this.fileWatcher != null)
				this.fileWatcher.Unwatch(this.MakeAbsolute(uri), notify, stateObject);
		}

		#endregion

	    string cwd;
        static string [] schemes = {Uri.UriSchemeFile};

        #region Public Implementation

        public override string[] ManagedSchemes
        {
            get { return FileSchemeManager.schemes; }
        }

        /// <summary>
        /// An absolute address gives its own local path. A relative one is resolved against the
        /// working folder plus a trailing separator: with cwd C:\proj, "media/a.mov" gives
        /// C:\proj\media\a.mov. Without the separator, Uri resolution drops the base's last segment
        /// and gives C:\media\a.mov.
        /// </summary>
        private string MakeAbsolute(Uri uri)
        {
            if (uri.IsAbsoluteUri)
                return uri.LocalPath;
            var relUri = new Uri(new Uri(this.cwd + Path.DirectorySeparatorChar), uri);            
            return relUri.LocalPath;
        }

        public override void PurgeWatches()
        {
            if (fileWatcher != null)
                fileWatcher.Purge();
        }

        #endregion

		public FileSchemeManager(string cwd)
            : this(cwd, false)
		{
		}

        public FileSchemeManager(string cwd, bool isReadOnly)
            : base (isReadOnly)
        {
            // The folder must already exist. It is stored as a full path, so a relative cwd is
            // fixed against the process's current directory once, here.
            if (cwd == null || !Directory.Exists(Path.GetFullPath(cwd)))
                throw new ArgumentException("Invalid CWD", "cwd");
            this.cwd = Path.GetFullPath(cwd);
        }
	}
}
