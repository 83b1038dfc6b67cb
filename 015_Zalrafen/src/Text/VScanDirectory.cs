/*
 * Steps through the files of a folder one at a time and publishes each file as the Uri output. The
 * path, pattern, subfolder and auto-update settings go into a PS parameter set; on input changes
 * the resource manager has RG build a ScanFolderQueue, wrapped in a VResScanFolderQueue. The Next
 * method invalidates the Trigger group, and validation then reads the queue's next file. The
 * Update method sets updateNow, so the following validation rescans instead of advancing. The
 * queue's ScanFolder list is rescanned by a background thread when automatic, or on wrap-around
 * and on Update otherwise.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Collections;
using System.IO;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Text
{
	[VToolBoxItem("Directory", "DIR", "Icons.Directory.png", "Zalrafen.Nodes.Design"), ClassIcon("Icons.Directory.png", "Zalrafen.Nodes.Design"), Category("Logic")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Sort(91)]
	public class VScanDirectory : VComponent
	{
		#region Properties
		private VUri _Uri;
		protected VString _Path;
		protected VString _SearchPattern;
		private VBoolean _AutoUpdate;
		private VBoolean _Subfolders;
		 
        /// <summary>
        /// Trigger counts as an input group so that Next and Update invalidations reach
        /// ValidateComponent2 without rebuilding the resource.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.Input | BGroup.Trigger; } }
        [VBindable(VBindableSupport.Read)]
        public ZalrafenUri Uri { get { return _Uri.Value; } }

        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[Sort(0)]
		[Category("Directory"), DefaultValue(""), TextEditor(VTextType.FileNamePath, false)]			
		public string Path { get { return _Path.Value; } set { _Path.SetValue(value); } }
			 
		[Category("Directory"), DefaultValue("*.jpg"), TextEditor(VTextType.FileNamePath, false)]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[Sort(1)]
		public string SearchPattern { get { return _SearchPattern.Value; } set { _SearchPattern.SetValue(value); } }

		[Sort(2)]
		[VBindable, Category("Directory"), DefaultValue(false)]			
		public bool AutoUpdate { get { return _AutoUpdate.Value; } set { _AutoUpdate.SetValue(value); } }

		[DefaultValue(true), VBindable, Category("Directory")]
		[Sort(3)]
		public bool Subfolders { get { return _Subfolders.Value; } set { _Subfolders.SetValue(value); } }
		
		#endregion

		#region Variables
		private VStaticMethod _Next;
		private VStaticMethod _Update;
		#endregion

		#region Events
		/// <summary>
		/// Only invalidates; the actual step to the next file happens in ValidateComponent2.
		/// </summary>
		private void Next(object sender, EventArgs e)
		{
			Invalidate(BGroup.Trigger);
		}
		private void Update(object sender, EventArgs e)
		{
			Invalidate(BGroup.Trigger);
			// Read and cleared by the next validation, which then rescans instead of advancing.
			updateNow = true;
		}
		#endregion

		#region Constructor
		public VScanDirectory(VSite site, string name)
			: base(site, name)
		{
			_Uri = new VUri(BGroup.HasResult, this);

			_Path = new VString(BGroup.Input, this, "");
			_Path.Favored = true;

			_SearchPattern = new VString(BGroup.Input, this, "*.jpg");
			_SearchPattern.Favored = true;

			_AutoUpdate = new VBoolean(BGroup.Input, this, false);
			_Subfolders = new VBoolean(BGroup.Input, this, true);

			_Next = new VStaticMethod(BGroup.Input, this, "Next", "Next", true);
			_Update = new VStaticMethod(BGroup.Input, this, "Update", "Update", false);
		}

		#endregion

		#region Serialization

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);
			// Written in version 1 order; Deserialize must read the same seven objects in the same
			// order.
			serializer.WriteVersion(1);

			serializer.Write(_Uri);
			serializer.Write(_Path);
			serializer.Write(_SearchPattern);
			serializer.Write(_AutoUpdate);
			serializer.Write(_Subfolders);
			serializer.Write(_Next);
			serializer.Write(_Update);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Uri = (VUri)deserializer.ReadObject();
			_Path = (VString)deserializer.ReadObject();
			_SearchPattern = (VString)deserializer.ReadObject();
			_AutoUpdate = (VBoolean)deserializer.ReadObject();
			_Subfolders = (VBoolean)deserializer.ReadObject();
			_Next = (VStaticMethod)deserializer.ReadObject();
			_Update = (VStaticMethod)deserializer.ReadObject();
		}

		#endregion

		#region ResourceGenerator

		/// <summary>
		/// Parameter set for RG. It carries every setting the queue is built from, plus the owning
		/// component's hash code, so it differs between components whose hash codes differ even
		/// when their settings match.
		/// </summary>
		struct PS
		{
			public string Path;
			public string SearchPattern;
			public bool Automatic;
			public bool Subfolders;
			public bool _dummy1;
			public bool _dummy2;
			public int _hash;
			 
			public PS(string Path, string SearchPattern, bool Automatic, bool Subfolders, int Hash)
			{
				this.Path = Path;
				this.SearchPattern = SearchPattern;
				this.Automatic = Automatic;
				this.Subfolders = Subfolders;
				_dummy1 = false; _dummy2 = false;
				_hash = Hash;
			}			 
		}
		 
		class RG : IResourceGenerator
		{
			/// <summary>
			/// A null or empty path yields no queue, and a constructor failure is logged and also
			/// yields none. The result, null or not, is stored into the reused resource, which
			/// disposes any queue it held, or is wrapped in a new resource.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
			{
				PS ps = (PS)parameterSet;

				ScanFolderQueue scanFolderQueue = null;
				if (ps.Path != null && ps.Path != "")
				{
					try
					{
						// A null pattern becomes empty, which the scan treats as matching all
						// files.
						scanFolderQueue = new ScanFolderQueue(ps.Path, ps.SearchPattern == null ? "" : ps.SearchPattern, ps.Subfolders, ps.Automatic);
					}
					catch (Exception e)
					{
						VLog.Error("Directory", "Could not scan folder", e, VPopup.Normal);
					}
				}

				if(reuse != null)
				{
					VResScanFolderQueue res = (VResScanFolderQueue) reuse;
					res.SetScanFolderQueue(scanFolderQueue);
					return res;
				}
				return new VResScanFolderQueue(manager, scanFolderQueue);
			}
			public static RG Singleton = new RG();
		}


		class VResScanFolderQueue : VResource
		{
			ScanFolderQueue scanFolderQueue;
			public override object Value { get { return scanFolderQueue; } }
			public ScanFolderQueue ScanFolderQueue { get { return scanFolderQueue; } }

			/// <summary>
			/// A resource without a queue, or whose queue was disposed, counts as neither valid nor
			/// alive.
			/// </summary>
			public override bool IsValid { get { return ((scanFolderQueue != null) && (!scanFolderQueue.IsDisposed)); } }
			public override bool IsAlive { get { return IsValid; } }

			/// <summary>
			/// Disposing the old queue stops its background scan thread, if it had one, before the
			/// new queue takes its place.
			/// </summary>
			public void SetScanFolderQueue(ScanFolderQueue scanFolderQueue)
			{
				if (this.scanFolderQueue != null)
					this.scanFolderQueue.Dispose();
				this.scanFolderQueue = null;

				this.scanFolderQueue = scanFolderQueue;
			}

			protected override void DisposeResource()
			{
				if (scanFolderQueue != null)
					scanFolderQueue.Dispose();
				scanFolderQueue = null;

 				base.DisposeResource();
			}

			public VResScanFolderQueue(VResourceManager resManager, ScanFolderQueue scanFolderQueue)
				: base(resManager, null, typeof(ScanFolderQueue))
			{
				SetScanFolderQueue(scanFolderQueue);
			}

		}
		#endregion

		#region ResolveResource
		VResScanFolderQueue res;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Input) != BGroup.None)
			{
				// Runs only on input changes. The previous resource is offered for reuse, and the
				// result is kept in res for later trigger-only validations.
				res = (VResScanFolderQueue) renderer.ResourceManager.GetResource(this, res, RG.Singleton, new PS(_Path.Value, _SearchPattern.Value, _AutoUpdate.Value, _Subfolders.Value, GetHashCode()));
			}

			if ((groups & (BGroup.Input | BGroup.Trigger)) != BGroup.None)
			{
				ScanFolderQueue scanFolderQueue = (res != null ? res.ScanFolderQueue : null);

				// An Update request rescans a manual queue and leaves the Uri as it is; automatic
				// queues already rescan on their own thread.
				if(updateNow)
				{
					updateNow = false;
					if (scanFolderQueue != null && !scanFolderQueue.Automatic)
						scanFolderQueue.Update();					
				}
				else 
				{
					// evaluate Uri
					bool needPropagate = false;

					if (scanFolderQueue != null)
					{
						// Advances the queue; null means the file list is empty, which clears the
						// Uri.
						string uri = scanFolderQueue.Next;
						if (uri != null)
							needPropagate = _Uri.SetValue(ZalrafenUri.FromString(uri));
						else
							needPropagate = _Uri.SetValue(null);
					}
					else
					{
						needPropagate = _Uri.SetValue(null);
					}

					// HasResult is added only when SetValue returned true.
					if (needPropagate)
						groups |= BGroup.HasResult;
				}
			}

			return groups;
		}

		bool updateNow = false;
		#endregion

		#region ScanFolder and Queue
		/// <summary>
		/// List of file paths shared across threads. Update builds the new list outside the lock
		/// and swaps it in under lock(this), so readers see either the old list or the new one,
		/// never a partial one. SyncRoot is the object itself, so outside code can lock the same
		/// monitor.
		/// </summary>
		class ScanFolder : ICollection
		{
			string path;
			string searchPattern;
			bool includeSubFolders;

			ArrayList current;

			public ScanFolder(string path, string searchPattern, bool includeSubFolders)
			{
				this.path = path;
				this.searchPattern = searchPattern;
				this.includeSubFolders = includeSubFolders;

				Update();				
			}

			public void Update()
			{
				ArrayList files = GetFileList(path, searchPattern, includeSubFolders);

				lock (this)
				{
					current = files;
				}
			}

			public static ArrayList GetFileList(string path, string searchPattern, bool includeSubFolders)
			{
				ArrayList files = new ArrayList();
				// Patterns are separated by ';', so "*.jpg;*.png" gives two patterns, each
				// searched in every folder.
				string[] searchPatterns = searchPattern == null ? null : searchPattern.Split(';');

				GetFilesRecursive(files, System.IO.Path.GetFullPath(path), searchPatterns, includeSubFolders);

				return files;
			}

			static void GetFilesRecursive(ArrayList files, string path, string[] searchPatterns, bool includeSubFolders)
			{
				// Any exception, such as from an unreadable folder, ends the scan of this folder
				// and its remaining subfolders; files already collected are kept.
				try
				{
					// Get files of given patterns
					if (searchPatterns == null || (searchPatterns.Length == 1 && searchPatterns[0] == ""))
					{
						foreach (string f in System.IO.Directory.GetFiles(path))						
							if (files.IndexOf(f) < 0 && System.IO.File.Exists(f))
								files.Add(f);
					}
					else
					{
						foreach (string searchPattern in searchPatterns)
							foreach (string f in System.IO.Directory.GetFiles(path, searchPattern))
								if (files.IndexOf(f) < 0 && System.IO.File.Exists(f))
									files.Add(f);
					}

					// Recurse into subfolders
					if (includeSubFolders)
						foreach (string dir in System.IO.Directory.GetDirectories(path))
							if (System.IO.Directory.Exists(dir))
								GetFilesRecursive(files, dir, searchPatterns, includeSubFolders);

				}
				catch (Exception)
				{
				}
			}

			public string this[int index]
			{
				get
				{
					string o;
					lock (this)
					{
						o = current[index] as string;
					}

					return o;
				}
			}

			public bool IsSynchronized
			{
				get 
				{
					return true;
				}
			}

			public int Count
			{
				get 
				{
					int result;
					lock (this)
					{
						result = current.Count;
					}
					return result;
				}
			}

			public void CopyTo(Array array, int index)
			{
				lock (this)
				{
					current.CopyTo(array, index);
				}
			}

			public object SyncRoot
			{
				get 
				{ 
					return this;
				}
			}

			/// <summary>
			/// Enumerates the list that is current at the time of the call; a later Update swaps in
			/// a new list and leaves this enumeration unaffected.
			/// </summary>
			public IEnumerator GetEnumerator()
			{
				IEnumerator result;
				lock (this)
				{
					result = current.GetEnumerator();
				}
				return result;
			}
		}

		/// <summary>
		/// Cycles through a ScanFolder's files with a position cursor. The cursor starts at -1, so
		/// the first Next returns index 0. When automatic, a lowest-priority thread rescans the
		/// folder in the background until the queue is disposed.
		/// </summary>
		class ScanFolderQueue : IDisposable, ICollection
		{
			public bool Automatic { get { return automatic; } }

			bool automatic;
			ScanFolder scanFolder;
			int position;

			public ScanFolderQueue(string path, string searchPattern, bool includeSubFolders, bool automatic)
			{
				this.scanFolder = new ScanFolder(path, searchPattern, includeSubFolders);

				this.position = -1;
				this.automatic = automatic;

				if (this.automatic)
				{
					thread = new Thread(Auto);
					thread.Priority = ThreadPriority.Lowest;
					thread.Start();
				}
			}

			/// <summary>
			/// Manual queues only; automatic queues are rescanned by Auto.
			/// </summary>
			public void Update()
			{
				if (!automatic)
					scanFolder.Update();
			}

			public string this[int index]
			{
				get
				{
					return scanFolder[index];
				}
			}

			~ScanFolderQueue()
			{
				Dispose(false);
			}

			#region Implement IDisposeable
			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			bool disposed;
			public bool IsDisposed { get { return disposed; } }

			protected virtual void Dispose(bool disposing)
			{
				if (!disposed)
				{
					// Set first so that the Auto loop sees it and exits. Join waits up to one
					// second before Abort is tried, and errors from either are ignored.
					disposed = true;

					if (thread != null)
						try
						{
							if (!thread.Join(1000))
								thread.Abort();
						}
						catch { }
					thread = null;
				}
			}
			#endregion

			Thread thread;
			private void Auto()
			{
				int i = 0;
				while(!disposed)
				{
					// i counts 100 ms sleeps; it passes 50 after about five seconds and then
					// restarts from 0.
					if (i++ == 50) // 5 sec
					{
						i = 0;
						scanFolder.Update();
					}

					Thread.Sleep(1000 / 10);
				}
			}

			public string Next
			{
				get
				{
					// Locks the ScanFolder itself, the same monitor its members take, so Count and
					// indexing cannot straddle a rescan; nested locks on the same monitor are
					// reentrant.
					lock (scanFolder.SyncRoot)
					{
					// With 3 files, position goes 0, 1, 2; the fourth call reaches 3, rescans a
					// manual list, resets to -1 and returns index 0 again. An empty list returns
					// null on every call.
					if (++position >= scanFolder.Count)
					{
						if (!automatic)
							scanFolder.Update();

						position = -1;

						if (scanFolder.Count == 0)
							return null;
						return scanFolder[++position];
					}

					return scanFolder[position];
					}
				}
			}

			public bool IsSynchronized
			{
				get 
				{
					return true;
				}
			}

			public int Count
			{
				get 
				{
					return scanFolder.Count;
				}
			}

			public void CopyTo(Array array, int index)
			{
				scanFolder.CopyTo(array, index);
			}

			public object SyncRoot
			{
				get 
				{ 
					return this;
				}
			}

			public IEnumerator GetEnumerator()
			{
				return scanFolder.GetEnumerator();
			}
		}

		#endregion
	}
}
