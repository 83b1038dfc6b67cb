#region Usings

using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Net;
using ICSharpCode.SharpZipLib.Zip;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using System.Linq;

using Image = System.Drawing.Image;

using System.Diagnostics;

using Zalrafen.Fonts;
using System.Reflection;
using Zalrafen.Utilities;
using Color = System.Drawing.Color;
using static Zalrafen.Kernel.IO.AssetHandler;
using Zalrafen.Kernel.Tools;

#endregion Usings

namespace Zalrafen.Kernel.IO
{
    public sealed class VFontPresetTypeAttribute : Attribute
    {
        private VFontPresetType presetType;
        public VFontPresetType PresetType
        {
            get
            {
                return this.presetType;
            }
        }
        public VFontPresetTypeAttribute(VFontPresetType presetType)
        {
            this.presetType = presetType;
        }
    }

    /// <summary>
    /// Special scheme manager for http and ftp file systems
    /// </summary>
    public class HttpFtpSchemeManager : SchemeManager
    {
        private static string[] schemes = new string[] { "ftp", "http", "https" };
        private static FtpRequestCreator FtpCreator;

        /// <summary>
        /// Runs once, before any instance exists. From then on, WebRequest.Create for ftp: URIs in
        /// this AppDomain goes through FtpRequestCreator.
        /// </summary>
        static HttpFtpSchemeManager()
        {
            FtpCreator = new FtpRequestCreator();
            WebRequest.RegisterPrefix("ftp:", FtpCreator);
        }

        public override string[] ManagedSchemes
        {
            get { return schemes; }
        }

        /// <summary>
        /// Maps each URI to its downloaded temp copy. The copies are deleted on dispose.
        /// </summary>
        private Dictionary<Uri, string> localFSPathes = new Dictionary<Uri, string>();


        public HttpFtpSchemeManager()
            : base(true)
        {
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (KeyValuePair<Uri, string> kv in localFSPathes)
                {
                    try
                    {
                        // A failed delete is logged and the remaining files are still tried.
                        System.IO.File.Delete(kv.Value);
                    }
                    catch (Exception E)
                    {
                        VLog.Warning("IO", string.Format("Couldn't delete temporary file {0}", kv.Value), E, VPopup.Never);
                    }
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Checks if a VFile at the given URI exists.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns>True if the resource exists, false otherwise.</returns>
        protected override bool ExistsCore(Uri uri)
        {
            // Remote existence and size are never probed here: existence is always false and the
            // size is always unknown.
            return false;
        }

        /// <summary>
        /// Checks, whether the uri denotes a query. A false result <i>does not</i> mean, that the opposite is true (it can also be false!)
        /// </summary>
        protected override bool IsQueryCore(Uri uri)
        {
            return false;
        }

        /// <summary>
        /// Gets the size in bytes of a VFile
        /// </summary>
        /// <param name="uri">The URI</param>
        /// <param name="queryExtern">true to allow extern queries (for example on networks)</param>
        /// <returns>-1 if unknown else the size of the file in bytes</returns>
        protected override long GetSizeCore(Uri uri, bool queryExtern)
        {
            return -1;
        }



        /// <summary>
        /// Attempts to return the path on the file system of the requested asset. If the file is only
        /// available in memory or resides in another place, a temporary file may be created.
        /// </summary>
        protected override string GetLocalFSPathCore(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
        {
            string S;
            // Each URI is fetched once. Later calls return the same local copy even if the remote
            // resource has changed.
            if (!localFSPathes.TryGetValue(uri, out S))
            {
                if (keepFilename == KeepFilename.Yes)
                {
                    S = Path.Combine(Path.GetTempPath(), Path.GetFileName(uri.LocalPath));
                }
                else
                {
                    S = Path.GetTempFileName();
                    if (keepFilename == KeepFilename.Extension)
                    {
                        // The temp name keeps its stem and takes the remote extension, e.g.
                        // tmp1A2B.tmp with .../a.png becomes tmp1A2B.png.
                        S = Path.ChangeExtension(S, Path.GetExtension(uri.LocalPath));
                    }
                }

                // create a temporary file
                using (Stream read = GetReadStreamCore(uri))
                {
                    using (FileStream write = File.Create(S))
                    {
                        IOUtils.CopyStream(read, write);
                    }
                }
                localFSPathes[uri] = S;
            }
            // The whole resource is the file, so the offset is always 0 and the length is the
            // copy's size.
            length = new FileInfo(S).Length;
            offset = 0;
            return S;
        }

        /// <summary>
        /// Gets all sub-URIs of an uri (e.g. for directories or archives). Empty if none exist.
        /// </summary>
        ///  <param name="pattern">The URI pattern</param>
        protected override Uri[] GetEntriesCore(Uri pattern)
        {
            throw new NotImplementedException("directory browsing for HTTP/FTP not implemented yet");
        }

        /// <summary>
        /// Returns all existing URIs of considered to be media content. Empty if none exist.
        /// </summary>
        /// <param name="pattern">The URI pattern</param>
        protected override Uri[] GetItemsCore(Uri pattern)
        {
            throw new NotImplementedException("directory browsing for HTTP/FTP not implemented yet");
        }

        /// <summary>
        /// Asynchronously returns all URIs of existing VFile queries. Empty if none exist.
        /// </summary>
        ///  <param name="pattern">The URI pattern</param>
        protected override Uri[] GetQueriesCore(Uri pattern)
        {
            throw new NotImplementedException("directory browsing for HTTP/FTP not implemented yet");
        }

        /// <summary>
        /// Deletes a file from the given URI
        /// </summary>
        protected override void DeleteCore(Uri uri)
        {
            throw new NotImplementedException("deleting files via HTTP/FTP not implemented yet");
        }

        /// <summary>
        /// Gets the input-stream from the given URI (or null if not available)
        /// </summary>
        /// <param name="uri">The URI</param>
        /// <returns>A ReadStream on the wanted VFile or null if nonexisting</returns>
        protected override Stream GetReadStreamCore(Uri uri)
        {
            // FTP responses are streamed. Every other scheme is downloaded fully into memory
            // first.
            if (uri.Scheme == Uri.UriSchemeFtp)
            {
                WebRequest R = WebRequest.Create(uri);
                R.Method = System.Net.WebRequestMethods.Ftp.DownloadFile;
                if (uri.UserInfo != null && uri.UserInfo != "")
                {
                    string[] Logins = System.Web.HttpUtility.UrlDecode(uri.UserInfo).Split(':');
                    // Only the first two ':'-separated parts are used. User info without ':' sends
                    // no credentials.
                    if (Logins.Length >= 2)
                        R.Credentials = new NetworkCredential(Logins[0], Logins[1]);
                }

                return R.GetResponse().GetResponseStream();
            }

            WebClient W = new WebClient();
            if (uri.UserInfo != null && uri.UserInfo != "")
            {
                string[] Logins = System.Web.HttpUtility.UrlDecode(uri.UserInfo).Split(':');
                if (Logins.Length >= 2)
                    W.Credentials = new NetworkCredential(Logins[0], Logins[1]);
            }

            var res = W.DownloadData(uri.ToString());

            // The returned stream over the downloaded bytes is read-only.
            return new MemoryStream(res, false);
        }

        /// <summary>
        /// Gets the output-stream from the given URI (or null if not writable)
        /// </summary>
        /// <param name="uri">The URI</param>
        /// <returns>A WriteStream on the wanted VFile or null if it can not be created</returns>
        protected override Stream GetWriteStreamCore(Uri uri)
        {
            throw new NotImplementedException("HttpFtpSchemeManager.GetWriteStreamCore");
        }

        /// <summary>
        /// This function will register a watch on a given resource.
        /// When anything is changed in this ressource (as defined by the scheme manager) the watch is notified.
        /// </summary>
        /// <param name="uri">The uri to watch.</param>
        /// <param name="notify">The notify to call when changed.</param>
        /// <param name="stateObject">This state object is send with every nofify call.</param>
        protected override void WatchCore(Uri uri, IWatchNotify notify, object stateObject)
        {
            // can't watch HTTP connections...
        }

        /// <summary>
        /// This function will unregister a watch on a given resource.
        /// When anything is changed in this ressource (as defined by the scheme manager) the watch is notified.
        /// </summary>
        /// <param name="uri">The uri to watch.</param>
        /// <param name="notify">The notify to call when changed.</param>
        /// <param name="stateObject">This state object is send with every nofify call.</param>
        protected override void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject)
        {
        }

        /// <summary>
        /// Executes all waiting watch notifications.
        /// </summary>
        public override void PurgeWatches()
        {
        }
    }

    /// <summary>
    /// Scheme manager for the internal: scheme.
    /// This schem can get and set resources for Internal Scenes or load resources from embedded resources.
    /// </summary>
    public class ZalrafenInternalSchemeManager : SchemeManager, IEqualityComparer<Uri>
    {
        private static string[] schemes = new string[] { "internal" };

        private const string FileNotFoundMessage = "File not found";


        /// <summary>
        /// An in-memory file allowing either one writer or any number of readers, never both. A
        /// write replaces the whole content when its stream closes.
        /// </summary>
        class RamFile
        {
            private Uri uri;
            public long Length
            {
                get { return data.Length; }
            }
            private Dictionary<IWatchNotify, object> watchers = new Dictionary<IWatchNotify, object>();
            private byte[] data;
            private bool changed = false;
            private List<RamStream> readers = new List<RamStream>();
            private RamStream writer;

            public RamFile(Uri uri)
            {
                this.uri = uri;
                data = new byte[0];
            }

            /// <summary>
            /// Returns the watchers to notify and leaves the instance dead, so later calls throw
            /// ObjectDisposedException. A second Delete returns null. Open streams make it throw
            /// and leave the file intact.
            /// </summary>
            public KeyValuePair<IWatchNotify, object>[] Delete()
            {
                lock (this)
                {
                    if (uri != null)
                    {
                        if (writer != null)
                        {
                            throw new IOException("Stream already open for writing");
                        }
                        if (readers.Count > 0)
                        {
                            throw new IOException("Stream already open for reading");
                        }
                        // Copied before the field is cleared, because the caller delivers the
                        // notifications afterwards.
                        var R = watchers.ToArray();
                        this.uri = null;
                        this.data = null;
                        this.readers = null;
                        this.watchers = null;

                        return R;
                    }
                    return null;
                }
            }

            class RamStream : MemoryStream
            {
                readonly Action<RamStream> closeAction;

                /// <summary>
                /// Wraps the current array read-only; MemoryStream does not copy it.
                /// </summary>
                public RamStream(Action<RamStream> closeAction, byte[] data)
                    : base(data, false)
                {
                    this.closeAction = closeAction;
                }

                /// <summary>
                /// An expandable stream starting empty, so a write replaces the content rather than
                /// appending to it.
                /// </summary>
                public RamStream(Action<RamStream> closeAction)
                {
                    this.closeAction = closeAction;
                }

                /// <summary>
                /// Stream.Dispose calls Close, so disposing a stream also runs the callback. The
                /// base close comes first, and ToArray still works on a closed MemoryStream.
                /// </summary>
                public override void Close()
                {
                    base.Close();
                    if (closeAction != null) closeAction(this);
                }
            }

            public Stream GetReadStream()
            {
                lock (this)
                {
                    if (this.uri == null)
                    {
                        throw new ObjectDisposedException("RamFile");
                    }

                    if (writer != null)
                    {
                        throw new IOException("Stream already open for writing");
                    }
                    RamStream R = new RamStream(strm =>
                    {
                        lock (this)
                        {
                            readers.Remove(strm);
                        }
                    }, this.data);

                    readers.Add(R);
                    return R;
                }
            }

            public Stream GetWriteStream()
            {
                lock (this)
                {
                    if (this.uri == null)
                    {
                        throw new ObjectDisposedException("RamFile");
                    }

                    if (writer != null)
                    {
                        throw new IOException("Stream already open for writing");
                    }

                    if (readers.Count > 0)
                    {
                        throw new IOException("Stream already open for reading");
                    }

                    RamStream W = new RamStream(strm =>
                    {
                        lock (this)
                        {
                            // Marks the file for the next PurgeWatch. Several writes between
                            // purges collapse into one Modified notification.
                            data = strm.ToArray();
                            writer = null;
                            changed = true;
                        }
                    });

                    writer = W;
                    return W;
                }
            }


            internal void AddWatch(IWatchNotify notify, object stateObject)
            {
                lock (this)
                {
                    if (this.uri == null)
                    {
                        throw new ObjectDisposedException("RamFile");
                    }
                    // One entry per notify; adding it again replaces its state object. RemoveWatch
                    // ignores stateObject.
                    watchers[notify] = stateObject;
                }
            }

            internal void RemoveWatch(IWatchNotify notify, object stateObject)
            {
                lock (this)
                {
                    if (this.uri == null)
                    {
                        throw new ObjectDisposedException("RamFile");
                    }
                    watchers.Remove(notify);
                }
            }

            internal void PurgeWatch()
            {
                lock (this)
                {
                    // Notifies only if a write completed since the last purge. Callbacks run with
                    // the file's lock held.
                    if (changed)
                    {
                        // make copy of watchers
                        var W = watchers.ToArray();

                        foreach (var W2 in W)
                        {
                            W2.Key.Notify(this, WatcherNotificationType.Modified, W2.Value);
                        }
                        changed = false;
                    }
                }
            }

        }

        /// <summary>
        /// Every access goes through lock(ram); RamFile then takes its own lock inside it.
        /// </summary>
        Dictionary<Uri, RamFile> ram;

        public override string[] ManagedSchemes
        {
            get { return schemes; }
        }


        private string GetResourcePath(Uri uri, bool inKernelIO)
        {
            if (uri == null)
            {
                return null;
            }

            var path = string.Format("Internal.{0}{1}", uri.Host, uri.AbsolutePath);
            path = path.Replace("/", ".");

            while (path.EndsWith(".")) path = path.Substring(0, path.Length - 1);


            if (inKernelIO)
            {
                // The Kernel.IO form also removes every "~~~", so an internal-scene name maps to
                // the resource stored without that marker.
                return ("Zalrafen.Kernel.IO." + path).Replace("~~~", "");
            }
            return path;

        }

        /// <summary>
        /// Return the Uri to a live video source.
        /// </summary>
        public static Uri GetLiveVideoUri(int index)
        {
            return new Uri(String.Format("{0}://LiveVideo/{1}", schemes[0], index));
        }

        private void CheckScheme(Uri uri)
        {
            // Only the first managed scheme is accepted, compared ignoring case.
            if (!uri.Scheme.Equals(ManagedSchemes[0], StringComparison.InvariantCultureIgnoreCase))
                throw new InvalidOperationException("invalid scheme: " + uri.Scheme);
        }

        public System.Drawing.Bitmap GetThumbnail(string uri)
        {
            // Any failure gives null: a malformed URI string, a missing resource, or data that is
            // not an image.
            try
            {
                var U = new Uri(uri);
                // URIs of other schemes return null without being read.
                if (CanManage(U))
                {
                    using (var s = GetReadStreamCore(U))
                    {
                        using (var img = System.Drawing.Image.FromStream(s) as System.Drawing.Bitmap)
                        {
                            var si = Zalrafen.Designer.Shared.UIStyle.IconSize;
                            return Icons.FromBitmap(img, si, si, true);
                        }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Bechecks if a VFile at the given URI exists.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns>True if the resource exists, false otherwise.</returns>
        protected override bool ExistsCore(Uri uri)
        {
            // Lookup order is: style resources by absolute URI, then names from the plain resource
            // path, then names with the Zalrafen.Kernel.IO prefix, then RAM files. GetSizeCore and
            // GetReadStreamCore use the same order, so all three agree on which source answers.
            CheckScheme(uri);
            int i;
            if (oemResources != null && oemResources.TryGetValue(uri.AbsoluteUri, out i))
            {
                return true;
            }

            var p = GetResourcePath(uri, false);
            string value;
            if (resources.TryGetValue(p, out value))
            {
                return true;
            }
            var pp = GetResourcePath(uri, true);
            if (resources.TryGetValue(pp, out value))
            {
                return true;
            }

            lock (ram)
            {
                return ram.ContainsKey(uri);
            }
        }

        /// <summary>
        /// Checks, whether the uri denotes a query. A false result <i>does not</i> mean, that the opposite is true (it can also be false!)
        /// </summary>
        protected override bool IsQueryCore(Uri uri)
        {
            return false;
        }

        /// <summary>
        /// Gets the size in bytes of a VFile
        /// </summary>
        /// <param name="uri">The URI</param>
        /// <param name="queryExtern">true to allow extern queries (for example on networks)</param>
        /// <returns>-1 if unknown else the size of the file in bytes</returns>
        protected override long GetSizeCore(Uri uri, bool queryExtern)
        {
            CheckScheme(uri);
            int i;
            if (oemResources != null && oemResources.TryGetValue(uri.AbsoluteUri, out i))
            {
                // If the style yields no data stream, the lookup falls through to the embedded
                // resources.
                var S = Zalrafen.Utilities.Style.GetDataStream(DataPoolManager.CStyle.InternalResources[i].Data);
                if (S != null) return S.Length;
            }

            var p = GetResourcePath(uri, false);
            string value;
            if (resources.TryGetValue(p, out value))
            {
                var asm = typeof(ZalrafenInternalSchemeManager).Assembly;
                using (Stream s = asm.GetManifestResourceStream(value))
                {
                    return s.Length;
                }
            }
            var pp = GetResourcePath(uri, true);
            if (resources.TryGetValue(pp, out value))
            {
                // Names from both assemblies share one dictionary. The prefixed form is opened
                // from the InternalAssetHandler assembly, the plain form from this class's
                // assembly.
                var asm = typeof(InternalAssetHandler).Assembly;
                using (Stream s = asm.GetManifestResourceStream(value))
                {
                    return s.Length;
                }
            }

            lock (ram)
            {
                RamFile f;
                if (ram.TryGetValue(uri, out f))
                {
                    return f.Length;
                }
            }

            // Unlike the HTTP manager, an unknown URI throws here instead of returning -1.
            throw new FileNotFoundException(FileNotFoundMessage, uri.ToString());
        }


        internal override string GetLocalFSPathUnchecked(Uri uri)
        {
            throw new NotImplementedException("GetLocalFSPathUnchecked");
        }

        /// <summary>
        /// Attempts to return the path on the file system of the requested asset. If the file is only
        /// available in memory or resides in another place, a temporary file may be created.
        /// </summary>
        protected override string GetLocalFSPathCore(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
        {
            throw new NotImplementedException("GetLocalFSPathCore");
        }

        /// <summary>
        /// Gets all sub-URIs of an uri (e.g. for directories or archives). Empty if none exist.
        /// </summary>
        ///  <param name="pattern">The URI pattern</param>
        protected override Uri[] GetEntriesCore(Uri pattern)
        {
            return null;
        }

        /// <summary>
        /// Returns all existing URIs of considered to be media content. Empty if none exist.
        /// </summary>
        /// <param name="pattern">The URI pattern</param>
        protected override Uri[] GetItemsCore(Uri pattern)
        {
            return null;
        }

        /// <summary>
        /// Asynchronously returns all URIs of existing VFile queries. Empty if none exist.
        /// </summary>
        ///  <param name="pattern">The URI pattern</param>
        protected override Uri[] GetQueriesCore(Uri pattern)
        {
            return null;
        }


        /// <summary>
        /// Returns all existing URIs from a given data pool folder. Empty if none exist.
        /// </summary>
        /// <param name="dataPool">Data pool type</param>
        protected override Uri[] GetDataPoolItemsCore(DataPoolEx dataPool)
        {
            return null;
        }

        /// <summary>
        /// Asynchronously returns flat list of item URIs (async version of GetDataPoolItem) from a given data pool sub-folder. Empty if none exist.
        /// </summary>
        /// <param name="relFolderPath">The relative path to the sub-folder</param>
        /// <param name="dataPool">Data pool type</param>
        protected override Uri[] GetDataPoolFolderItemsCore(string relFolderPath, DataPoolEx dataPool)
        {
            return null;
        }




        /// <summary>
        /// Gets the input-stream from the given URI (or null if not available)
        /// </summary>
        /// <param name="uri">The URI</param>
        /// <returns>A ReadStream on the wanted VFile or null if nonexisting</returns>
        protected override Stream GetReadStreamCore(Uri uri)
        {
            CheckScheme(uri);
            int i;
            if (oemResources != null && oemResources.TryGetValue(uri.AbsoluteUri, out i))
            {
                var S = Zalrafen.Utilities.Style.GetDataStream(DataPoolManager.CStyle.InternalResources[i].Data);
                if (S != null) return S;
            }

            var p = GetResourcePath(uri, false);
            string value;
            if (resources.TryGetValue(p, out value))
            {
                var asm = typeof(ZalrafenInternalSchemeManager).Assembly;
                return asm.GetManifestResourceStream(value);
            }

            var pp = GetResourcePath(uri, true);
            if (resources.TryGetValue(pp, out value))
            {
                var asm = typeof(InternalAssetHandler).Assembly;
                return asm.GetManifestResourceStream(value);
            }

            lock (ram)
            {
                RamFile f;
                if (ram.TryGetValue(uri, out f))
                {
                    return f.GetReadStream();
                }
            }

            throw new FileNotFoundException(FileNotFoundMessage, uri.ToString());
        }

        /// <summary>
        /// Gets the output-stream from the given URI (or null if not writable)
        /// </summary>
        /// <param name="uri">The URI</param>
        /// <returns>A WriteStream on the wanted VFile or null if it can not be created</returns>
        protected override Stream GetWriteStreamCore(Uri uri)
        {
            // Writes and deletes neither check the scheme nor consult style resources. Reads
            // prefer a style resource, so a RAM file written at a URI that also has a style entry
            // is not what reads return.
            var p = GetResourcePath(uri, false);
            string value;
            if (resources.TryGetValue(p, out value))
            {
                throw new IOException("Can't write to internal resources");
            }

            var pp = GetResourcePath(uri, true);
            if (resources.TryGetValue(pp, out value))
            {
                throw new IOException("Can't write to internal resources");
            }

            lock (ram)
            {
                RamFile f;
                if (!ram.TryGetValue(uri, out f))
                {
                    // The entry exists from the moment the write stream opens. Until it is closed,
                    // ExistsCore is true, the size reads 0 and reads throw IOException.
                    f = new RamFile(uri);
                    ram.Add(uri, f);
                }
                return f.GetWriteStream();
            }
        }

        protected override void DeleteCore(Uri uri)
        {
            var p = GetResourcePath(uri, false);
            string value;
            if (resources.TryGetValue(p, out value))
            {
                throw new IOException("Can't delete internal resources");
            }

            var pp = GetResourcePath(uri, true);
            if (resources.TryGetValue(pp, out value))
            {
                throw new IOException("Can't delete internal resources");
            }

            lock (ram)
            {
                RamFile f;
                if (ram.TryGetValue(uri, out f))
                {
                    // RamFile.Delete throws IOException while a stream is open, and the entry then
                    // stays in ram. Removed notifications are not sent here; they are queued for
                    // PurgeWatches.
                    var watchers = f.Delete();
                    if(watchers != null)
                        pendingDeleteNotifications.AddRange(watchers);
                    ram.Remove(uri);
                }
            }
        }

        /// <summary>
        /// Queued by DeleteCore, and delivered and cleared by the next PurgeWatches.
        /// </summary>
        List<KeyValuePair<IWatchNotify, object>> pendingDeleteNotifications = new List<KeyValuePair<IWatchNotify, object>>();

        /// <summary>
        /// This function will register a watch on a given resource.
        /// When anything is changed in this ressource (as defined by the scheme manager) the watch is notified.
        /// </summary>
        /// <param name="uri">The uri to watch.</param>
        /// <param name="notify">The notify to call when changed.</param>
        /// <param name="stateObject">This state object is send with every nofify call.</param>
        protected override void WatchCore(Uri uri, IWatchNotify notify, object stateObject)
        {
            lock (ram)
            {
                RamFile f;
                if (ram.TryGetValue(uri, out f))
                {
                    // Watching a URI without a RAM file does nothing, so embedded and style
                    // resources never notify.
                    f.AddWatch(notify, stateObject);
                }
            }
        }

        /// <summary>
        /// This function will unregister a watch on a given resource.
        /// When anything is changed in this ressource (as defined by the scheme manager) the watch is notified.
        /// </summary>
        /// <param name="uri">The uri to watch.</param>
        /// <param name="notify">The notify to call when changed.</param>
        /// <param name="stateObject">This state object is send with every nofify call.</param>
        protected override void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject)
        {
            lock (ram)
            {
                RamFile f;
                if (ram.TryGetValue(uri, out f))
                {
                    f.RemoveWatch(notify, stateObject);
                }
            }
        }

        /// <summary>
        /// Executes all waiting watch notifications.
        /// </summary>
        public override void PurgeWatches()
        {
            // Modified notifications go out before Removed ones. All callbacks run while holding
            // lock(ram) and each file's own lock, so a callback on another thread that touches
            // this manager waits for them.
            lock (ram)
            {
                foreach (var ramFile in ram)
                {
                    ramFile.Value.PurgeWatch();
                }

                if (pendingDeleteNotifications.Count > 0)
                {
                    foreach (var notify in pendingDeleteNotifications)
                    {
                        notify.Key.Notify(this, WatcherNotificationType.Removed, notify.Value);
                    }
                    pendingDeleteNotifications.Clear();
                }
            }
        }


        static ZalrafenInternalSchemeManager()
        {
            // Load default embedded resources
            string[] n = typeof(ZalrafenInternalSchemeManager).Assembly.GetManifestResourceNames().Concat(typeof(InternalAssetHandler).Assembly.GetManifestResourceNames()).ToArray();

            // Runs before resources is assigned; it only fills oemResources.
            OEM_UpdateResources();

            resources = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var resName in n)
            {
                // Both lists are the kernel's own when it holds the internal assets itself.
                if ((resName.StartsWith("Internal") || resName.StartsWith("Zalrafen.Kernel.IO.Internal")) && !resources.ContainsKey(resName))
                {
                    resources.Add(resName, resName);
                }
            }
        }

        static Dictionary<string, string> resources;
        static Dictionary<string, int> oemResources;

        internal static void OEM_UpdateResources()
        {
            // If we have the styling then add that to the internal resources
            if (DataPoolManager.CStyle?.InternalResources?.Length > 0)
            {
                oemResources = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
                int R = 0;
                foreach (var e in DataPoolManager.CStyle?.InternalResources)
                {
                    try
                    {
                        // Both arguments are evaluated before Add runs, so R advances even when
                        // Add throws. The stored number therefore always equals the position in
                        // InternalResources. A duplicate URI (ignoring case) is logged and keeps
                        // its first index. A null URI is logged and skipped.
                        oemResources.Add(e.Uri, R++);
                    }
                    catch (Exception ex)
                    {
                        VLog.Debug("ZalrafenInternalSchemeManager", "Styling Error: " + ex.Message);
                    }
                }
            }
            else
            {
                // Null means no style resources, and every lookup skips the style step.
                oemResources = null;
            }
        }

        public ZalrafenInternalSchemeManager()
            : base(true)
        {
            ram = new Dictionary<Uri, RamFile>();
        }

        bool IEqualityComparer<Uri>.Equals(Uri x, Uri y)
        {
            // Equality uses UriEx.RealEquals rather than Uri.Equals.
            return UriEx.RealEquals(x, y);
        }

        int IEqualityComparer<Uri>.GetHashCode(Uri obj)
        {
            return obj.GetHashCode();
        }

        public static bool IsInternalScene(Uri uri)
        {
            if (uri == null) return false;
            if (!uri.IsAbsoluteUri)
            {
                // Relative URIs use OriginalString because Uri.LocalPath throws on a relative Uri.
                return IsInternalScene(uri.OriginalString);

            }
            return IsInternalScene(uri.LocalPath);
        }

        public static bool IsInternalScene(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Internal scenes are marked by a file name starting with "~~~", e.g.
            // "/x/~~~intro.xml" is one and "/x/intro.xml" is not.
            return Path.GetFileNameWithoutExtension(path).StartsWith("~~~");
        }

    }

    /// <summary>
    /// Special scheme manager for (zip) package files containing all data of the Zalrafen project
    /// </summary>
    public class ZalrafenZipSchemeManager : SchemeManager
    {
        private static string[] schemes = new string[] { "zalrafen" };

        /// <summary>
        /// The position of a URI in uris is its zip entry name, e.g. the URI at index 7 is stored
        /// as entry "7".
        /// </summary>
        private UriCollection uris;
        private ZipFile zip;


        public ZalrafenZipSchemeManager(UriCollection uris, ZipFile zip)
            : base(true)
        {
            this.uris = uris;
            this.zip = zip;
        }

        protected override void Dispose(bool disposing)
        {
            // Temp copies are deleted whether or not disposing is true.
            foreach (string S in localFSPathes.Values)
            {
                try
                {
                    File.Delete(S);
                }
                catch (Exception E)
                {
                    VLog.Warning("IO", string.Format("Couldn't delete temporary file {0}", S), E, VPopup.Never);
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A Hashtable returns null for a missing key, which the lookup below treats as not yet
        /// extracted.
        /// </summary>
        private Hashtable localFSPathes = new Hashtable();


        public override string[] ManagedSchemes
        {
            get { return schemes; }
        }


        /// <summary>
        /// Checks if a VFile at the given URI exists.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns>True if the resource exists, false otherwise.</returns>
        protected override bool ExistsCore(Uri uri)
        {
            if (uri == null)
            {
                return false;
            }
            int index = uris.IndexOf(uri, true);
            // A URI counts only if it is listed, marked Available, and present in the zip.
            if (index < 0 || !uris[index].Available)
            {
                // not found, return false
                return false;
            }
            // found in list, so query zip file for presence
            if (zip.GetEntry(index.ToString()) == null)
            {
                return false;
            }
            // return true
            return true;
        }

        /// <summary>
        /// Checks, whether the uri denotes a query. A false result <i>does not</i> mean, that the opposite is true (it can also be false!)
        /// </summary>
        protected override bool IsQueryCore(Uri uri)
        {
            return false;
        }

        /// <summary>
        /// Gets the size in bytes of a VFile
        /// </summary>
        /// <param name="uri">The URI</param>
        /// <param name="queryExtern">true to allow extern queries (for example on networks)</param>
        /// <returns>-1 if unknown else the size of the file in bytes</returns>
        protected override long GetSizeCore(Uri uri, bool queryExtern)
        {
            try
            {
                // FileNotFoundException derives from IOException, so every missing case, and any
                // other IO error, returns -1 instead of throwing.
                int index = uris.IndexOf(uri, true);
                if (index < 0 || !uris[index].Available)
                {
                    // not found, throw
                    throw new System.IO.FileNotFoundException(uri.ToString());
                }
                // found in list, so get file
                ZipEntry entry = zip.GetEntry(index.ToString());
                if (entry == null)
                {
                    throw new System.IO.FileNotFoundException(uri.ToString());
                }
                return entry.Size;
            }
            catch (System.IO.IOException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Attempts to return the path on the file system of the requested asset. If the file is only
        /// available in memory or resides in another place, a temporary file may be created.
        /// </summary>
        protected override string GetLocalFSPathCore(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
        {
            string S = (string)localFSPathes[uri];
            if (S == null)
            {
                if (keepFilename == KeepFilename.Yes)
                {
                    // Keeping the file name uses IOConstants.VPRTEMP rather than the system temp
                    // folder.
                    S = Path.Combine(IOConstants.VPRTEMP, Path.GetFileName(uri.LocalPath));
                }
                else
                {
                    S = Path.GetTempFileName();
                    if (keepFilename == KeepFilename.Extension)
                    {
                        S = Path.ChangeExtension(S, Path.GetExtension(uri.LocalPath));
                    }
                }
                // create a temporary file
                using (Stream read = GetReadStreamCore(uri, out length))
                {
                    using (FileStream write = File.Create(S))
                    {
                        IOUtils.CopyStream(read, write);
                    }
                }
                localFSPathes[uri] = S;
            }
            else
            {
                // The length comes from the zip entry on first extraction and from the file on
                // later calls.
                length = new FileInfo(S).Length;
            }
            offset = 0;
            return S;
        }

        /// <summary>
        /// Gets the input-stream from the given URI (or null if not available)
        /// </summary>
        /// <param name="uri">The URI</param>
        /// <returns>A ReadStream on the wanted VFile or null if nonexisting</returns>
        protected override Stream GetReadStreamCore(Uri uri)
        {
            long length;
            return GetReadStreamCore(uri, out length);
        }

        private Stream GetReadStreamCore(Uri uri, out long length)
        {
            // first, match the URI in the uri table and get the index
            int index = uris.IndexOf(uri, true);
            if (index < 0 || !uris[index].Available)
            {
                // not found, throw
                throw new System.IO.FileNotFoundException(uri.ToString());
            }
            // found in list, so get file
            ZipEntry entry = zip.GetEntry(index.ToString());
            if (entry == null)
            {
                throw new System.IO.FileNotFoundException(uri.ToString());
            }
            length = entry.Size;
            // The whole entry is copied into memory, with capacity set from its declared size.
            MemoryStream data = new MemoryStream((int)entry.Size);
            IOUtils.CopyStream(zip.GetInputStream(entry), data, length);
            // Rewound so the caller reads from the start.
            data.Position = 0;
            return data;
        }

        /// <summary>
        /// Gets all sub-URIs of an uri (e.g. for directories or archives). Empty if none exist.
        /// </summary>
        /// <param name="pattern">The URI pattern</param>
        protected override Uri[] GetEntriesCore(Uri pattern)
        {
            // wildcard matching of URIs in zip file
            string s = pattern.AbsoluteUri;
            int slash = s.LastIndexOf('/');
            ArrayList ents = new ArrayList();
            if (slash > 0)
            {
                string pat = s.Substring(slash + 1);
                string path = s.Substring(0, slash + 1);
                for (int i = 0; i < uris.Count; i++)
                {
                    if (uris[i].Available)
                    {
                        string ru = UriManager.UrlPathDecode(uris[i].Uri.AbsoluteUri);
                        if (ru.StartsWith(path) && ru.Length > slash + 1)
                        {
                            string sub = ru.Substring(slash + 1);
                            if (sub.IndexOf('/') < 0 && Microsoft.VisualBasic.CompilerServices.StringType.StrLikeText(sub, pat))
                            {
                                ents.Add(uris[i].Uri);
                            }
                        }
                    }
                }
            }
            return (Uri[])ents.ToArray(typeof(Uri));
        }

        /// <summary>
        /// Returns all existing URIs of considered to be media content. Empty if none exist.
        /// </summary>
        /// <param name="pattern">The URI pattern</param>
        protected override Uri[] GetItemsCore(Uri pattern)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Asynchronously returns all URIs of existing VFile queries. Empty if none exist.
        /// </summary>
        ///  <param name="pattern">The URI pattern</param>
        protected override Uri[] GetQueriesCore(Uri pattern)
        {
            throw new NotImplementedException();
        }

        protected override Uri[] GetDataPoolItemsCore(DataPoolEx dataPool)
        {
            // filter by host
            int count = uris.Count;
            List<Uri> list = new List<Uri>();
            for (int i = 0; i < count; i++)
            {
                // Uri hosts are lowercase, and the comparison ignores case anyway.
                string host = dataPool.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                if (uris[i].Available && uris[i].Uri.Host.Equals(host, StringComparison.InvariantCultureIgnoreCase))
                {
                    list.Add(uris[i].Uri);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gets the output-stream from the given URI (or null if not writable)
        /// </summary>
        /// <param name="uri">The URI</param>
        /// <returns>A WriteStream on the wanted VFile or null if it can not be created</returns>
        protected override Stream GetWriteStreamCore(Uri uri)
        {
            throw new NotImplementedException("GetWriteStreamCore");
        }

        protected override void DeleteCore(Uri uri)
        {
            throw new NotImplementedException("DeleteCore");
        }

        /// <summary>
        /// This function will register a watch on a given resource.
        /// When anything is changed in this ressource (as defined by the scheme manager) the watch is notified.
        /// </summary>
        /// <param name="uri">The uri to watch.</param>
        /// <param name="notify">The notify to call when changed.</param>
        /// <param name="stateObject">This state object is send with every nofify call.</param>
        protected override void WatchCore(Uri uri, IWatchNotify notify, object stateObject)
        {
        }

        /// <summary>
        /// This function will unregister a watch on a given resource.
        /// When anything is changed in this ressource (as defined by the scheme manager) the watch is notified.
        /// </summary>
        /// <param name="uri">The uri to watch.</param>
        /// <param name="notify">The notify to call when changed.</param>
        /// <param name="stateObject">This state object is send with every nofify call.</param>
        protected override void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject)
        {
        }

        /// <summary>
        /// Executes all waiting watch notifications.
        /// </summary>
        public override void PurgeWatches()
        {
        }
    }
}
