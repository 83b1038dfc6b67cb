/*
 * Scans a directory, optionally with its subfolders, for files matching semicolon-separated
 * patterns, sorts them, and publishes the joined list, an array copy and the count, while stepping
 * a Uri output through the files one per Next action. ValidateComponent2 asks the renderer's
 * resource manager for a VResScanFolderQueue keyed by a PS value; RG builds it, and
 * CreateScanFolderQueue creates a ScanFolderQueue inline or on a task. ScanFolderQueue keeps a
 * cursor over a ScanFolder, whose list is replaced whole under a lock on each rescan. Background
 * rescans are detected later through a generation counter compared in the Z pass, and completions
 * are reported through the queued Loaded and Failed events.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;

using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;

namespace Zalrafen.Text
{
    /// ----------------------------------------------------------------------------------------------
    /// <summary>
    /// A component to read a directory and get the contents.
    /// </summary>
    /// ----------------------------------------------------------------------------------------------
    [MetaData]
    public class VScanDirectory :
        VComponent,
        IValueGenerator
    {
        /// <summary>
        /// How results are ordered; stored as an int in _Sort. None skips sorting entirely in
        /// GetFileList, and Descending sorts ascending first and then reverses the list.
        /// </summary>
        public enum SortMode
        {
            None = 0,
            Ascending = 1,
            Descending = 2
        }

        /// <summary>
        /// Numeric values are not in declaration order and are stored as ints in _SortBy, which is
        /// serialized, so a saved component restores by number; renumbering a member changes the
        /// meaning of existing data. The natural variants compare names with embedded numbers by
        /// value, for example "img2" before "img10".
        /// </summary>
        public enum SortValue
        {
            [DisplayName("File Name")]
            Name = 0,

            [DisplayName("File Name using Natural Sort")]
            NameNatural = 5,

            [DisplayName("Full Path")]
            FullPath = 1,

            [DisplayName("Full Path using Natural Sort")]
            FullPathNatural = 6,

            [DisplayName("Date of Creation")]
            DateCreated = 2,

            [DisplayName("Date of last Modification")]
            DateModified = 3,

            [DisplayName("File Size")]
            Size = 4
        }

        #region Groups

        /// <summary>
        /// ValidateComponent2 tests exactly these three groups: A re-fetches the resource, B steps
        /// or rescans, and Z polls for finished asynchronous or background scans.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.B | BGroup.Z;
            }
        }

        #endregion

        #region Main Inputs


        /// <summary>
        /// Receives the file at the queue cursor; it is written only through UpdateUriFromFile,
        /// which clears it to null when the list is empty or no queue exists.
        /// </summary>
        private VUri _Uri;

        [VBindable(VBindableSupport.Source)]
        [VCategory("Directory")]
        public Uri Uri
        {
            get { return this._Uri.Value; }
        }

        /// <summary>
        /// An empty path makes RG skip scanning altogether, so no queue is created and no files are
        /// listed.
        /// </summary>
        protected VString _Path;

        /// ------------------------------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the Path where the directory should be scanned.
        /// </summary>
        /// ------------------------------------------------------------------------------------------
        [System.ComponentModel.DefaultValue("")]
        [TextEditor(VTextType.PlainSingleLine)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [Sort(0)]
        [VCategory("Directory")]
        public string Path
        {
            get { return this._Path.Value; }
            set { this._Path.SetValue(value); }
        }

        /// <summary>
        /// Split on ';' in GetFileList, and each piece is passed to Directory.GetFiles; null or an
        /// empty string lists every file in each folder.
        /// </summary>
        protected VString _SearchPattern;

        /// ------------------------------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the criteria a File should fullfill to be scanned.
        /// You can specify multible filters seperated by a ;.
        /// Example:
        /// *.* - shows all files
        /// *.sfx;*.bmp - shows all files with file extension sfx and bmp.
        /// </summary>
        /// ------------------------------------------------------------------------------------------
        [DefaultValue("*.jpg")]
        [TextEditor(VTextType.PlainSingleLine)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [Sort(1)]
        [VCategory("Directory")]
        public string SearchPattern
        {
            get { return this._SearchPattern.Value; }
            set { this._SearchPattern.SetValue(value); }
        }

        #endregion

        #region State

        /// <summary>
        /// Only takes effect when the renderer does not force synchronous validation; it was added
        /// with serialization version 4, and older streams default it to false.
        /// </summary>
        private VBoolean _ASync;

        [Sort(2)]
        [DefaultValue(false)]
        [VBindable]
        [VCategory("Directory")]
        public bool ASync
        {
            get { return this._ASync.Value; }
            set { this._ASync.SetValue(value); }
        }


        /// <summary>
        /// When true, the queue runs a lowest-priority thread that rescans about every five
        /// seconds, and reaching the end of the list with Next no longer triggers a rescan.
        /// </summary>
        private VBoolean _AutoUpdate;

        [Sort(3)]
        [DefaultValue(false)]
        [VBindable]
        [VCategory("Directory")]
        public bool AutoUpdate
        {
            get { return this._AutoUpdate.Value; }
            set { this._AutoUpdate.SetValue(value); }
        }

        /// <summary>
        /// Passed down to GetFilesRecursive; when true, every subdirectory is descended into with
        /// the same patterns.
        /// </summary>
        private VBoolean _Subfolders;

        [Sort(4)]
        [DefaultValue(true)]
        [VBindable]
        [VCategory("Directory")]
        public bool Subfolders
        {
            get { return this._Subfolders.Value; }
            set { this._Subfolders.SetValue(value); }
        }

        private VStaticMethod _Next;

        /// <summary>
        /// Invalidating only B, without setting updateNow, makes ValidateComponent2 advance the
        /// cursor by one file and move Uri without rescanning or touching the list outputs.
        /// </summary>
        [ManagedIcon("AppIcons.Misc.Control_Next")]
        [VCategory("Directory")]
        private void Next(object sender, EventArgs e)
        {
            Invalidate(BGroup.B);
        }

        private VStaticMethod _Update;

        [ManagedIcon("AppIcons.MenueBar.Update")]
        [VCategory("Directory")]
        private void Update(object sender, EventArgs e)
        {
            Invalidate(BGroup.B);
            updateNow = true;
        }

        private VInt32 _Sort;

        [Sort(5)]
        [DefaultValue(SortMode.Ascending)]
        [VBindable]
        [VCategory("Directory")]
        public SortMode Sort
        {
            get { return (SortMode)this._Sort.Value; }
            set { this._Sort.SetValue((int)value); }
        }

        private VInt32 _SortBy;

        [Sort(6)]
        [DefaultValue(SortValue.FullPath)]
        [VBindable]
        [VCategory("Directory")]
        public SortValue SortBy
        {
            get { return (SortValue)this._SortBy.Value; }
            set { this._SortBy.SetValue((int)value); }
        }

        #endregion

        #region Outputs



        /// <summary>
        /// Holds all paths joined with "\n"; the value is null when the scan found no files.
        /// </summary>
        private VString _Results;

        [VBindable(VBindableSupport.Source)]
        [VCategory("Directory")]
        [System.ComponentModel.Browsable(false)]
        public string Results
        {
            get { return this._Results.Value; }
        }

        /// <summary>
        /// Receives a fresh array copy from ScanFolder.FilesArray on each update, so callers do not
        /// share the live list.
        /// </summary>
        protected VArray<string> _ResultArray;

        [VBindable(VBindableSupport.Source)]
        [VCategory("Directory")]
        public string[] ResultArray
        {
            get { return this._ResultArray.Value; }
        }

        private VInt32 _Count;

        [VBindable(VBindableSupport.Source)]
        [VCategory("Directory")]
        public int Count
        {
            get { return this._Count.Value; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Both events are raised only through FireEvent, which queues them with EnqueueFire rather
        /// than firing them inline.
        /// </summary>
        private VStaticEvent _Loaded;
        private VStaticEvent _Failed;

        #endregion

        #region Structors

        public VScanDirectory(VSite site, string name)
            : base(site, name)
        {
            // Settings are created in group A, outputs in group a, the Uri in a and b, and the
            // events in z; the defaults repeat the DefaultValue attributes on the properties.
            this._Uri = new VUri(BGroup.a | BGroup.b, this);
            this._Path = new VString(BGroup.A, this, "");
            this._SearchPattern = new VString(BGroup.A, this, "*.jpg");
            this._ASync = new VBoolean(BGroup.A, this, false);
            this._AutoUpdate = new VBoolean(BGroup.A, this, false);
            this._Subfolders = new VBoolean(BGroup.A, this, true);
            this._Next = new VStaticMethod(BGroup.A, this, "Next", "Next", true);
            this._Update = new VStaticMethod(BGroup.A, this, "Update", "Update", false);
            this._Sort = new VInt32(BGroup.A, this, (int)SortMode.Ascending);
            this._SortBy = new VInt32(BGroup.A, this, (int)SortValue.FullPath);
            this._Results = new VString(BGroup.a, this, null);
            this._ResultArray = new VArray<String>(BGroup.a, this, null);
            this._Count = new VInt32(BGroup.a, this, 0);
            this._Loaded = new VStaticEvent(BGroup.z, this, "Loaded", "Status");
            this._Failed = new VStaticEvent(BGroup.z, this, "Failed", "Status");

            // Hiding Results is not serialized with the value here, so OnDeserialization applies
            // it again.
            this._Results.Hidden = true;
            this._Path.Favored = true;
            this._SearchPattern.Favored = true;
        }

        /// <summary>
        /// The write order must match Deserialize field for field. ASync and the two events come
        /// last because they only exist from version 4, which lets Deserialize stop early on older
        /// streams; a new field needs a higher version and a guarded read.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(4);

            serializer.Write(this._Uri);
            serializer.Write(this._Path);
            serializer.Write(this._SearchPattern);
            serializer.Write(this._AutoUpdate);
            serializer.Write(this._Subfolders);
            serializer.Write(this._Next);
            serializer.Write(this._Update);
            serializer.Write(this._Sort);
            serializer.Write(this._SortBy);
            serializer.Write(this._Results);
            serializer.Write(this._ResultArray);
            serializer.Write(this._Count);
            serializer.Write(this._ASync);
            serializer.Write(this._Loaded);
            serializer.Write(this._Failed);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Streams below version 4 lack ASync and the two events.
            var version = deserializer.ReadVersion(4);

            this._Uri = (VUri)deserializer.ReadObject();
            this._Path = (VString)deserializer.ReadObject();
            this._SearchPattern = (VString)deserializer.ReadObject();
            this._AutoUpdate = (VBoolean)deserializer.ReadObject();
            this._Subfolders = (VBoolean)deserializer.ReadObject();
            this._Next = (VStaticMethod)deserializer.ReadObject();
            this._Update = (VStaticMethod)deserializer.ReadObject();
            this._Sort = (VInt32)deserializer.ReadObject();
            this._SortBy = (VInt32)deserializer.ReadObject();
            this._Results = (VString)deserializer.ReadObject();
            this._ResultArray = (VArray<string>)deserializer.ReadObject();
            this._Count = (VInt32)deserializer.ReadObject();
            // For older streams a fresh ASync defaulting to false is created; the events are left
            // as they are and get created in OnDeserialization if they are null.
            this._ASync = version >= 4 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false);

            if (version >= 4)
            {
                this._Loaded = (VStaticEvent)deserializer.ReadObject();
                this._Failed = (VStaticEvent)deserializer.ReadObject();
            }
        }

        /// <summary>
        /// Runs after the whole object graph is read, re-applying the hidden flag and creating
        /// whichever events an older stream left null.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            this._Results.Hidden = true;

            /// make sure Events are always created
            if (this._Loaded == null)
                this._Loaded = new VStaticEvent(BGroup.z, this, "Loaded", "Status");
            if (this._Failed == null)
                this._Failed = new VStaticEvent(BGroup.z, this, "Failed", "Status");
        }

        #endregion

        #region ValidateComponent

        /// <summary>
        /// Key the resource manager uses to pick or rebuild a resource: every scan setting plus the
        /// owning component's hash code in _hash, so separate components with identical settings
        /// still produce different keys.
        /// </summary>
        struct PS : IResourcePSName
        {
            public PS(string Path, string SearchPattern, bool async, bool Automatic, bool Subfolders, SortMode sortMode, SortValue sortBy, int Hash)
            {
                this.Path = Path;
                this.SearchPattern = SearchPattern;
                this.ASync = async;
                this.sortMode = sortMode;
                this.sortBy = sortBy;
                this.AutoUpdate = Automatic;
                this.Subfolders = Subfolders;
                this._hash = Hash;
            }

            /// <summary>
            /// Supplies the label shown for the resource in ResourceInformation, for example
            /// "Directory: *.jpg".
            /// </summary>
            public string GetResourcePSName()
            {
                return String.Format("Directory: {0}", this.SearchPattern);
            }

            public override bool Equals(object obj)
            {
                if (!(obj is PS))
                    return false;
                var v = (PS)obj;

                // Cheap value fields are compared first, so most mismatches return before any
                // string comparison.
                if (_hash != v._hash || ASync != v.ASync || AutoUpdate != v.AutoUpdate
                    || Subfolders != v.Subfolders || this.sortMode != v.sortMode || this.sortBy != v.sortBy)
                    return false;

                if (this.SearchPattern == null && v.SearchPattern != null ||
                    this.SearchPattern != null && v.SearchPattern != null && (this.SearchPattern.Length != v.SearchPattern.Length || !this.SearchPattern.Equals(v.SearchPattern)))
                    return false;

                if ((this.Path == null && v.Path != null) ||
                    (this.Path != null && v.Path != null && (this.Path.Length != v.Path.Length || !this.Path.Equals(v.Path))))
                    return false;

                return true;
            }

            /// <summary>
            /// Mixes the settings with small multipliers, and C# integer arithmetic wraps silently
            /// on overflow. Example with null strings, sortBy FullPath (1), Ascending (1) and _hash
            /// 0: 17*11+1 = 188, then 188*3+1 = 565; with ASync set this becomes 565*7 = 3955.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = 17;

                if (this.Path != null)
                    hash = (hash * 13) + this.Path.GetHashCode();

                if (this.SearchPattern != null)
                    hash = (hash * 5) + this.SearchPattern.GetHashCode();

                hash = (hash * 11) + this.sortBy.GetHashCode();
                hash = (hash * 3) + this.sortMode.GetHashCode();

                if (ASync)
                    hash *= 7;

                if (AutoUpdate)
                    hash *= 13;

                if (Subfolders)
                    hash *= 17;


                hash += _hash;
                return hash;
            }

            public string Path;
            public string SearchPattern;
            public bool ASync;
            public SortMode sortMode;
            public SortValue sortBy;
            public bool AutoUpdate;
            public bool Subfolders;

            /// <summary>
            /// Set from the component's GetHashCode in ValidateComponent2, tying each key to one
            /// component.
            /// </summary>
            public int _hash;
        }

        /// <summary>
        /// Holds no state, so a single shared instance serves every component; GenerateResource
        /// reuses the passed resource when one is given instead of allocating a new one.
        /// </summary>
        class RG : IResourceGenerator
        {
            public static RG Singleton = new RG();

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // parameterSet is always the PS built in ValidateComponent2, so the unboxing cast
                // holds.
                var ps = (PS)parameterSet;
                var res = reuse != null ? (VResScanFolderQueue)reuse : new VResScanFolderQueue(manager);

                // Attention, we cannot use PS everywhere since we need 2 different path here!

                // The ProcessedPath needs to take potential relative uri references into account
                var processedPath = ps.Path;

                // With an empty path nothing is scanned and the resource is returned unchanged.
                if (!String.IsNullOrEmpty(processedPath))
                {
                    try
                    {
                        if (processedPath != null && (processedPath.StartsWith("./") || processedPath.StartsWith(".\\")))
                        {
                            var uri = UriEx.FromPath(processedPath);
                            processedPath = manager.Renderer.UriManager.GetLocalFSPath(uri, true);
                        }

                        // Runs asynchronously only if the component asked for it and the machine's
                        // renderer does not force synchronous validation; a null pattern becomes
                        // "" and so lists all files.
                        res.CreateScanFolderQueue(ps.ASync && !Zalrafen.Kernel.Sys.MachineManager.LocalInternal.Renderer.ForceSyncValidation, processedPath, ps.SearchPattern ?? "", ps.Subfolders, ps.AutoUpdate,
                            ps.sortMode, ps.sortBy);
                    }
                    catch (Exception e)
                    {
                        res.Exception = e;
                        res.SetScanFolderQueue(null);
                        VLog.Error(creator, SR.E20050, e, VPopup.Never);
                    }
                }
                return res;
            }

            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.System; }
            }

            public PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResMiscToken; }
            }
        }


        /// <summary>
        /// Owns at most one ScanFolderQueue at a time; replacements swap it under ScanFolderLock
        /// and dispose the old queue after the swap, so readers never get a disposed instance
        /// through this resource.
        /// </summary>
        class VResScanFolderQueue : VResource
        {
            public VResScanFolderQueue(VResourceManager resManager)
                : base(resManager, null)
            {

            }

            private ScanFolderQueue scanFolderQueue;
            /// <summary>
            /// Cancels a pending asynchronous scan when a newer one starts or the resource is
            /// disposed, so an outdated result is never published.
            /// </summary>
            System.Threading.CancellationTokenSource TokenSource = new CancellationTokenSource();

            public override object Value
            {
                get { return this.scanFolderQueue; }
            }

            public ScanFolderQueue ScanFolderQueue
            {
                get { return scanFolderQueue; }
            }

            private object ScanFolderLock = new object();

            /// <summary>
            /// Last failure of an asynchronous scan or of RG; cleared at the start of every
            /// CreateScanFolderQueue call.
            /// </summary>
            public Exception Exception;

            /// <summary>
            /// False while an asynchronous scan is pending, since the queue is null then, and after
            /// the queue is disposed.
            /// </summary>
            public override bool IsValid
            {
                get
                {
                    var folder = this.scanFolderQueue;
                    return folder != null && !folder.IsDisposed;
                }
            }

            public override bool IsAlive
            {
                get { return this.IsValid; }
            }

            public override ResourceInfo ResourceInformation
            {
                get
                {
                    string desc = null;

                    if (ParameterSet is IResourcePSName)
                        desc = ((IResourcePSName)ParameterSet).GetResourcePSName();

                    return new ResourceInfo(ResourceCategories.Data, desc);
                }
            }

            /// <summary>
            /// Counts only the path characters held by the queue, as reported by
            /// ScanFolder.GetMemoryUsage.
            /// </summary>
            public override ResourceMemoryLoad ResourceMemoryUse
            {
                get
                {
                    var folder = scanFolderQueue;
                    if (folder == null)
                        return ResourceMemoryLoad.None;

                    return new ResourceMemoryLoad(new MemoryUsage((long)folder.GetMemoryUsage(), true), MemoryUsage.None);
                }
            }

            public void CreateScanFolderQueue(bool async, string path, string searchPattern, bool includeSubFolders, bool autoUpdate, SortMode sortMode, SortValue sortBy)
            {
                // Indetermined reports whether the outcome is still pending; ValidateComponent2
                // copies it and later watches it fall back to false.
                this.Indetermined = async;
                this.Exception = null;

                // Cancelling first means an earlier task still running sees the request at its
                // lock check and disposes its queue instead of publishing it.
                if (this.TokenSource != null)
                {
                    this.TokenSource.Cancel();
                    this.TokenSource.Dispose();
                    this.TokenSource = null;
                }

                if (async)
                {
                    // Clearing the old queue first makes IsValid false until the new scan
                    // completes, so the old list is never reported as current.
                    SetScanFolderQueue(null);
                    this.TokenSource = new CancellationTokenSource();
                    var token = this.TokenSource.Token;

                    Task.Run(() =>
                    {
                        try
                        {
                            var newql = new ScanFolderQueue(path, searchPattern, includeSubFolders, autoUpdate, sortMode, sortBy, token);

                            // The cancellation check and the publish share the lock that
                            // DisposeResourceInternal takes before cancelling, so a queue cannot
                            // be installed after disposal has begun. SetScanFolderQueue takes the
                            // same lock again, which is allowed because Monitor locks are
                            // reentrant.
                            lock (ScanFolderLock)
                            {
                                if (!token.IsCancellationRequested)
                                {
                                    SetScanFolderQueue(newql);
                                    this.Indetermined = false;
                                    newql = null;
                                }
                            }

                            // newql is still set only when the result was discarded, so its thread
                            // and list are released here.
                            if (newql != null)
                                newql.Dispose();
                        }
                        catch (Exception e)
                        {
                            // Clearing Indetermined lets the Z pass notice completion; the queue
                            // stays null, so the component reports the stored exception through
                            // Failed.
                            this.Indetermined = false;
                            this.Exception = e;
                        }
                    }, token).ConfigureAwait(false);
                }
                else
                {
                    // Builds the queue on the calling thread with no cancellation, so the full
                    // scan blocks validation and exceptions propagate to the catch in RG.
                    SetScanFolderQueue(new ScanFolderQueue(path, searchPattern, includeSubFolders, autoUpdate, sortMode, sortBy, CancellationToken.None));
                }
            }

            /// <summary>
            /// The generation counter increments under the lock on every swap. The old queue is
            /// disposed after the lock is released, so its thread join of up to one second never
            /// holds ScanFolderLock.
            /// </summary>
            public void SetScanFolderQueue(ScanFolderQueue scanFolderQueue)
            {
                ScanFolderQueue old;

                lock (ScanFolderLock)
                {
                    old = this.scanFolderQueue;
                    this.scanFolderQueue = scanFolderQueue;
                    generation++;
                }

                if (old != null)
                    old.Dispose();
            }

            /// <summary>
            /// Cancels any pending scan under the lock so a running task cannot publish afterwards,
            /// then disposes the current queue outside the lock.
            /// </summary>
            protected override void DisposeResourceInternal()
            {
                ScanFolderQueue old = null;
                lock (ScanFolderLock)
                {
                    if (this.TokenSource != null)
                        this.TokenSource.Cancel();
                    old = this.scanFolderQueue;
                    this.scanFolderQueue = null;
                }

                if (old != null)
                    old.Dispose();

                base.DisposeResourceInternal();
            }
        }

        #endregion

        #region ScanFolderQueue

        /// <summary>
        /// Adds a read cursor and optional background rescanning on top of a ScanFolder; list reads
        /// and the ICollection members go straight to the ScanFolder.
        /// </summary>
        class ScanFolderQueue : IDisposable, ICollection
        {
            public bool AutoUpdate { get { return this.autoupdate; } }
            public string AllFiles { get { return this.scanFolder.allFiles; } }
            public string[] FilesArray { get { return this.scanFolder.FilesArray; } }
            public long AutoUpdateGeneration { get { return this.autoupdateGeneration; } }
            public bool FilesChanged { get { return this.filesChanged; } }

            ScanFolder scanFolder;
            int position;
            System.Threading.Thread thread;

            bool autoupdate;
            long autoupdateGeneration;
            bool filesChanged;
            /// <summary>
            /// Snapshot of the last published list, compared after each background rescan to set
            /// filesChanged.
            /// </summary>
            string[] lastFilesResult;

            /// <summary>
            /// ScanFolder's constructor scans immediately, so this constructor returns only after
            /// the first full scan; the auto-update thread starts afterwards.
            /// </summary>
            public ScanFolderQueue(string path, string searchPattern, bool includeSubFolders, bool automatic, SortMode sortMode,
                SortValue sortBy, CancellationToken token)
            {
                this.scanFolder = new ScanFolder(path, searchPattern, includeSubFolders, sortMode, sortBy, token);
                this.position = -1;
                this.autoupdate = automatic;
                this.lastFilesResult = this.scanFolder.FilesArray;
                if (this.autoupdate)
                {
                    thread = new System.Threading.Thread(Auto);
                    thread.Priority = System.Threading.ThreadPriority.Lowest;
                    thread.Start();
                }
            }

            /// <summary>
            /// With auto-update on, rescanning belongs to the background thread, so this call does
            /// nothing.
            /// </summary>
            public void Update()
            {
                if (!this.autoupdate)
                    this.scanFolder.Update(CancellationToken.None);
            }

            private bool singleUpdate;

            /// <summary>
            /// Starts a one-shot thread: with singleUpdate set, Auto rescans on its first pass,
            /// bumps the generation and exits. With auto-update on, nothing starts, and the running
            /// thread's next generation bump serves the caller instead.
            /// </summary>
            public void UpdateAsync()
            {
                if (!this.autoupdate)
                {
                    singleUpdate = true;

                    thread = new System.Threading.Thread(Auto);
                    thread.Priority = System.Threading.ThreadPriority.Lowest;
                    thread.Start();
                }
            }

            public string this[int index]
            {
                get { return this.scanFolder[index]; }
            }

            ~ScanFolderQueue()
            {
                this.Dispose(false);
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            private bool disposed;

            public bool IsDisposed { get { return disposed; } }

            /// <summary>
            /// Setting disposed ends the Auto loop at its next check; the thread gets up to one
            /// second to finish before Abort is tried, and any exception from Join or Abort is
            /// swallowed.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    this.disposed = true;

                    if (this.thread != null)
                    {
                        try
                        {
                            if (!this.thread.Join(1000))
                                this.thread.Abort();
                        }
                        catch
                        {
                        }
                        this.thread = null;
                    }
                }
            }

            /// <summary>
            /// Loops until disposal, sleeping 100 ms per pass. After a rescan the counter needs 51
            /// sleeps to reach 50 again, so rescans come about every 5.1 seconds plus scan time;
            /// singleUpdate forces a rescan on the first pass instead.
            /// </summary>
            private void Auto()
            {
                int keepAlive = 0;
                while (!this.disposed)
                {
                    if (keepAlive++ >= (50 /*5 sec */) || singleUpdate)
                    {
                        keepAlive = 0;

                        this.scanFolder.Update(CancellationToken.None);
                        var files = this.scanFolder.FilesArray;
                        if (files != null)
                        {
                            // SequenceEqual compares element by element in order, so a rescan that
                            // only reorders the files also counts as a change. A null result
                            // leaves filesChanged as it was.
                            this.filesChanged = !files.SequenceEqual(this.lastFilesResult);
                            if (this.filesChanged)
                                this.lastFilesResult = files;
                        }

                        // Incremented even when nothing changed, so ValidateComponent2 can tell
                        // that a rescan finished and clear asyncUpdateRunning.
                        this.autoupdateGeneration++;
                    }

                    if (singleUpdate)
                    {
                        singleUpdate = false;
                        return;
                    }

                    System.Threading.Thread.Sleep(100);
                }
            }


            /// <summary>
            /// Every read advances the cursor. At the end it rescans unless auto-update is on,
            /// wraps and returns the first file, or null if the list is empty. Example with three
            /// files and position 2: 3 &gt;= 3, so rescan, position -1, then 0, returning the first
            /// file.
            /// </summary>
            public string Next
            {
                get
                {
                    // A rescan on another thread can swap in a shorter list; the lock keeps it out
                    // between the Count check and the read.
                    lock (this.scanFolder.SyncRoot)
                    {
                        // SyncRoot is the ScanFolder itself, the same monitor that Update, Count
                        // and the indexer take; the nested acquisitions are allowed because
                        // Monitor is reentrant.
                        if (++this.position >= this.scanFolder.Count)
                        {
                            if (!this.autoupdate)
                                this.scanFolder.Update(CancellationToken.None);
                            this.position = -1;

                            if (this.scanFolder.Count == 0)
                                return null;

                            return this.scanFolder[++this.position];
                        }
                        return this.scanFolder[this.position];
                    }
                }
            }

            /// <summary>
            /// Zero when no scan has run; otherwise the UTF-16 size of all listed paths.
            /// </summary>
            public uint GetMemoryUsage()
            {
                if (this.scanFolder == null)
                    return 0;

                return this.scanFolder.GetMemoryUsage();
            }


            public bool IsSynchronized
            {
                get { return true; }
            }

            public int Count
            {
                get { return this.scanFolder.Count; }
            }

            public void CopyTo(Array array, int index)
            {
                this.scanFolder.CopyTo(array, index);
            }

            /// <summary>
            /// Returns the queue object, not the ScanFolder monitor that Next and the list reads
            /// use.
            /// </summary>
            public object SyncRoot
            {
                get { return this; }
            }

            public IEnumerator GetEnumerator()
            {
                return this.scanFolder.GetEnumerator();
            }
        }

        #endregion

        #region ScanFolder

        /// <summary>
        /// Holds the sorted path list. Update replaces the ArrayList whole under lock(this) rather
        /// than mutating it, so readers always see one complete scan.
        /// </summary>
        class ScanFolder : ICollection
        {
            private string path;
            private string searchPattern;
            private bool includeSubFolders;
            private ArrayList current;
            private SortMode sortMode;
            private SortValue sortBy;

            /// <summary>
            /// Newline-joined copy of the list, rebuilt on each Update; null when no files were
            /// found.
            /// </summary>
            public string allFiles;

            /// <summary>
            /// Each read allocates a new array copy; UpdateOutputsFromQueue reads it twice per
            /// update.
            /// </summary>
            public string[] FilesArray
            {
                get { return (string[])this.current.ToArray(typeof(string)); }
            }

            /// <summary>
            /// Scans immediately with the given token; a cancelled scan leaves a partial list.
            /// </summary>
            public ScanFolder(string path, string searchPattern, bool includeSubFolders, SortMode sortMode, SortValue sortBy, CancellationToken token)
            {
                this.path = path;
                this.sortMode = sortMode;
                this.sortBy = sortBy;
                this.searchPattern = searchPattern;
                this.includeSubFolders = includeSubFolders;

                this.Update(token);
            }

            /// <summary>
            /// The slow scan runs outside the lock, and only the swap of list and joined string
            /// happens inside it, so readers wait for the swap only.
            /// </summary>
            public void Update(CancellationToken token)
            {
                var tmp = GetFileList(path, searchPattern, includeSubFolders, sortMode, sortBy, token);

                lock (this)
                {
                    current = tmp;
                    allFiles = tmp.Count == 0
                                   ? null
                                   : string.Join("\n", (string[])tmp.ToArray(typeof(string)));
                }
            }

            /// <summary>
            /// Collects paths recursively, then sorts with Array.Sort(keys, items), which reorders
            /// items to follow the keys. Array.Sort is not stable, so items with equal keys, such
            /// as two files of the same size, end up in no fixed order.
            /// </summary>
            public static ArrayList GetFileList(string path, string searchPattern, bool includeSubFolders, SortMode sortMode,
                SortValue sortBy, CancellationToken token)
            {
                ArrayList newCurrent = new ArrayList();
                string[] searchPatterns = searchPattern == null ? null : searchPattern.Split(';');
                GetFilesRecursive(newCurrent, System.IO.Path.GetFullPath(path), searchPatterns, includeSubFolders, token);
                if (sortMode != SortMode.None)
                {
                    var items = (string[])newCurrent.ToArray(typeof(string));
                    var numItems = items.Length;
                    switch (sortBy)
                    {
                        case SortValue.Name:
                        case SortValue.NameNatural:
                            {
                                // Keys are file names only, so folders are ignored. Example:
                                // "C:\b\a.jpg" and "C:\a\z.jpg" give keys "a.jpg" and "z.jpg",
                                // putting the file from folder b first.
                                var names = new string[numItems];
                                for (int i = 0; i < numItems; ++i)
                                {
                                    names[i] = System.IO.Path.GetFileName(items[i]);
                                }
                                // A null comparer uses the default culture-sensitive string
                                // comparison; the natural comparer orders digit runs by numeric
                                // value.
                                var cmp = sortBy == SortValue.NameNatural ? new NaturalSortStringComparer() : null;
                                Array.Sort(names, items, cmp);
                                newCurrent = new ArrayList(items);
                            }
                            break;
                        case SortValue.FullPath:
                        case SortValue.FullPathNatural:
                            {
                                // The keys must be a separate copy because Array.Sort rearranges
                                // the key and item arrays together.
                                var clone = (string[])items.Clone();
                                var cmp = sortBy == SortValue.FullPathNatural ? new NaturalSortStringComparer() : null;
                                Array.Sort(clone, items, cmp);
                                newCurrent = new ArrayList(items);
                            }
                            break;
                        case SortValue.Size:
                            {
                                var sizes = new long[numItems];
                                for (int i = 0; i < numItems; ++i)
                                {
                                    // Files whose size or date cannot be read keep the key -1 and
                                    // so sort before all others in ascending order.
                                    sizes[i] = -1;
                                    try { sizes[i] = new System.IO.FileInfo(items[i]).Length; }
                                    catch { }
                                }
                                Array.Sort(sizes, items);
                                newCurrent = new ArrayList(items);
                            }
                            break;
                        case SortValue.DateCreated:
                            {
                                var dates = new long[numItems];
                                for (int i = 0; i < numItems; ++i)
                                {
                                    dates[i] = -1;
                                    try
                                    {
                                        DateTime dt = new System.IO.FileInfo(items[i]).CreationTime;
                                        dates[i] = dt.Ticks;
                                    }
                                    catch { }
                                }
                                Array.Sort(dates, items);
                                newCurrent = new ArrayList(items);
                            }
                            break;
                        case SortValue.DateModified:
                            {
                                var dates = new long[numItems];
                                for (int i = 0; i < numItems; ++i)
                                {
                                    dates[i] = -1;
                                    try
                                    {
                                        DateTime dt = new System.IO.FileInfo(items[i]).LastWriteTime;
                                        dates[i] = dt.Ticks;
                                    }
                                    catch { }
                                }
                                Array.Sort(dates, items);
                                newCurrent = new ArrayList(items);
                            }
                            break;
                    }
                    // Descending order is simply the ascending result reversed, including the -1
                    // entries, which then end up last.
                    if (sortMode == SortMode.Descending)
                        newCurrent.Reverse();
                }
                return newCurrent;
            }

            /// <summary>
            /// Adds matching files depth-first. Any exception, such as a denied folder, ends the
            /// scan of that folder and its remaining subfolders, but files already collected stay
            /// and the parent continues with its siblings. Cancellation returns early with a
            /// partial list.
            /// </summary>
            private static void GetFilesRecursive(ArrayList files, string path, string[] searchPatterns, bool includeSubFolders, CancellationToken token)
            {
                try
                {
                    // A null pattern list, or one made from an empty string, lists every file
                    // without filtering.
                    if (searchPatterns == null || (searchPatterns.Length == 1 && searchPatterns[0] == ""))
                    {
                        foreach (string f in System.IO.Directory.GetFiles(path))
                        {
                            if (token.IsCancellationRequested)
                                return;

                            // IndexOf searches the whole list so far, skipping files matched by
                            // more than one pattern, for example by both "*.jpg" and "*.*".
                            if (files.IndexOf(f) < 0 && System.IO.File.Exists(f))
                                files.Add(f);
                        }
                    }
                    else
                    {
                        foreach (string sp in searchPatterns)
                            foreach (string f in System.IO.Directory.GetFiles(path, sp))
                            {
                                if (token.IsCancellationRequested)
                                    return;

                                if (files.IndexOf(f) < 0 && System.IO.File.Exists(f))
                                    files.Add(f);
                            }
                    }

                    if (includeSubFolders)
                    {
                        foreach (string f in System.IO.Directory.GetDirectories(path))
                        {
                            if (token.IsCancellationRequested)
                                return;

                            if (System.IO.Directory.Exists(f))
                                GetFilesRecursive(files, f, searchPatterns, includeSubFolders, token);
                        }
                    }

                }
                catch (Exception)
                {

                }
                return;
            }

            /// <summary>
            /// Calls the Windows shell function StrCmpLogicalW from shlwapi.dll, so natural sorting
            /// requires Windows.
            /// </summary>
            class NaturalSortStringComparer : IComparer<string>
            {
                [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
                public static extern int StrCmpLogicalW(string psz1, string psz2);

                int IComparer<string>.Compare(string x, string y)
                {
                    return StrCmpLogicalW(x, y);
                }
            }

            /// <summary>
            /// Counts two bytes per UTF-16 character and ignores object overhead; for example, 1000
            /// paths of 40 characters report 80,000 bytes.
            /// </summary>
            public uint GetMemoryUsage()
            {
                uint res = 0;

                if (this.current != null)
                    for (int i = 0, c = this.current.Count; i < c; ++i)
                        res += (uint)((string)this.current[i]).Length * 2;

                return res;
            }

            public string this[int index]
            {
                get
                {
                    lock (this)
                        return this.current[index] as string;
                }
            }

            public bool IsSynchronized
            {
                get { return true; }
            }

            public int Count
            {
                get
                {
                    lock (this)
                        return this.current.Count;
                }
            }

            public void CopyTo(Array array, int index)
            {
                lock (this)
                    this.current.CopyTo(array, index);
            }

            public object SyncRoot
            {
                get { return this; }
            }

            /// <summary>
            /// The enumerator walks the list that was current at the call; a later Update installs
            /// a new list instead of changing that one, so the enumeration stays valid.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                lock (this)
                    return this.current.GetEnumerator();
            }
        }

        #endregion

        #region Misc

        /// <summary>
        /// Example: Path "C:\pics" with pattern "*.png" gives "C:\pics\*.png"; an empty path falls
        /// back to the base tooltip.
        /// </summary>
        public override String GetToolTip()
        {
            if (!String.IsNullOrEmpty(this._Path.Value))
                return string.Format("{0}\\{1}", this._Path.Value, this._SearchPattern.Value ?? "");

            return base.GetToolTip();
        }

        /// <summary>
        /// Set by the Update action and cleared in the next validation that reaches the rescan
        /// branch.
        /// </summary>
        private bool updateNow;
        /// <summary>
        /// Generation seen at the last check; a differing AutoUpdateGeneration means a background
        /// rescan has finished since then.
        /// </summary>
        private long lastAutoUpdateGen;

        /// <summary>
        /// Copy of res.Indetermined taken when the resource was last fetched; a Z pass that finds
        /// it true while the resource is no longer pending knows the asynchronous scan has
        /// finished.
        /// </summary>
        private bool IsIndetermined;
        /// <summary>
        /// Keeps the Z pass polling for a one-shot rescan even when auto-update is off; cleared
        /// once the generation changes.
        /// </summary>
        private bool asyncUpdateRunning;

        /// <summary>
        /// A non-null exception queues Failed and logs without a popup; otherwise Loaded is queued.
        /// </summary>
        private void FireEvent(Exception ex)
        {
            if (ex != null)
            {
                _Failed.EnqueueFire(EventArgs.Empty, 0);
                VLog.Error("Directory", SR.E20049, res.Exception, VPopup.Never);
            }
            else
            {
                _Loaded.EnqueueFire(EventArgs.Empty, 0);
            }
        }
        #endregion

        /// <summary>
        /// Current resource, passed back to GetResource on each A pass so it can be reused.
        /// </summary>
        VResScanFolderQueue res;

        /// <summary>
        /// SetValue reports whether the value actually changed, and only then is group b added to
        /// the returned groups.
        /// </summary>
        private void UpdateUriFromFile(ref BGroup groups, string file)
        {
            if (file != null)
            {
                if (this._Uri.SetValue(UriEx.FromString(file)))
                    groups |= BGroup.b;
            }
            else
            {
                if (this._Uri.SetValue(null))
                    groups |= BGroup.b;
            }
        }

        /// <summary>
        /// Group a is added only if at least one of the three outputs changed; a null queue resets
        /// them to null, null and 0.
        /// </summary>
        private void UpdateOutputsFromQueue(ref BGroup groups, ScanFolderQueue queue)
        {
            bool ch = false;
            if (queue != null)
            {
                ch |= this._Results.SetValue(queue.AllFiles);
                ch |= this._ResultArray.SetValue(queue.FilesArray);
                ch |= this._Count.SetValue(queue.FilesArray.Length);
            }
            else
            {
                ch |= this._Results.SetValue(null);
                ch |= this._ResultArray.SetValue(null);
                ch |= this._Count.SetValue(0);
            }

            if (ch)
                groups |= BGroup.a;
        }

        /// <summary>
        /// Runs in three stages: an A pass fetches the resource, changed inputs or a finished
        /// asynchronous scan publish the outputs or step the cursor, and a Z pass picks up finished
        /// background rescans. The returned groups gain a or b for each output that changed.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            bool isASync = this._ASync.Value && !renderer.ForceSyncValidation;

            if ((groups & BGroup.A) != 0)
            {
                // The key carries the raw ASync setting, while the ForceSyncValidation check
                // happens in RG.
                res = (VResScanFolderQueue)renderer.ResourceManager.GetResource(this, res, RG.Singleton,
                                new PS(this._Path.Value, this._SearchPattern.Value, this._ASync.Value, this._AutoUpdate.Value, this._Subfolders.Value, this.Sort, this.SortBy, GetHashCode()));

                IsIndetermined = res.Indetermined;
            }

            // Inputs or actions are applied right away unless an asynchronous scan is still
            // pending.
            bool updateOutputsBecauseOfQueueChange =
                ((groups & (BGroup.A | BGroup.B)) != 0) && (!isASync || !IsIndetermined);

            bool updateOutputsBecauseAsyncHasFinished = ((groups & BGroup.Z) != 0) && IsIndetermined && !res.Indetermined;

            if (updateOutputsBecauseOfQueueChange || updateOutputsBecauseAsyncHasFinished)
            {
                // Update now
                this.IsIndetermined = false;

                var q = res != null ? res.ScanFolderQueue : null;

                if (q != null)
                {
                    // The first result of an asynchronous scan advances the cursor, publishes the
                    // outputs and queues Loaded.
                    if (updateOutputsBecauseAsyncHasFinished)
                    {
                        this.UpdateUriFromFile(ref groups, q.Next);
                        this.UpdateOutputsFromQueue(ref groups, q);
                        this.FireEvent(null);
                    }
                    else if ((groups & BGroup.A) == 0 && !updateNow)
                    {
                        this.UpdateUriFromFile(ref groups, q.Next);
                    }
                    else
                    {
                        // Each q.Next read advances the cursor. During a requested update the Uri
                        // is refreshed only when it is null, so the shown file usually stays put.
                        if (!updateNow || this._Uri.Value == null && q.Next != null)
                            this.UpdateUriFromFile(ref groups, q.Next);

                        updateNow = false;
                        if (!isASync)
                        {
                            // With auto-update on, the background thread owns rescanning, so only
                            // the outputs are refreshed from the current list.
                            if (!q.AutoUpdate)
                                q.Update();

                            this.UpdateOutputsFromQueue(ref groups, q);
                            this.FireEvent(null);
                        }
                        else
                        {
                            // The outputs are published later by the Z pass, once the one-shot
                            // thread bumps the generation recorded here.
                            asyncUpdateRunning = true;
                            lastAutoUpdateGen = q.AutoUpdateGeneration;
                            q.UpdateAsync();
                        }
                    }
                }
                else
                {
                    // No queue means an empty path, a pending scan cleared by failure, or an
                    // error; the outputs are cleared, and Failed or Loaded follows from the stored
                    // exception.
                    UpdateUriFromFile(ref groups, null);
                    UpdateOutputsFromQueue(ref groups, null);
                    FireEvent(res != null ? res.Exception : null);
                }
            }

            if ((groups & BGroup.Z) != 0)
            {
                if (this._AutoUpdate.Value || asyncUpdateRunning)
                {
                    var q = res != null ? res.ScanFolderQueue : null;

                    if (q != null)
                    {
                        // Example: recorded generation 3 and a rescan bumps it to 4 with an
                        // unchanged list; only asyncUpdateRunning is cleared, and no outputs
                        // change and no event is queued.
                        if (this.lastAutoUpdateGen != q.AutoUpdateGeneration)
                        {
                            lastAutoUpdateGen = q.AutoUpdateGeneration;

                            if (q.FilesChanged)
                            {
                                this.UpdateOutputsFromQueue(ref groups, q);
                                if (_Uri.Value == null && q.Next != null)
                                    this.UpdateUriFromFile(ref groups, q.Next);
                                this.FireEvent(null);
                            }
                            asyncUpdateRunning = false;
                        }
                    }
                }
            }

            return groups;
        }
    }
}
