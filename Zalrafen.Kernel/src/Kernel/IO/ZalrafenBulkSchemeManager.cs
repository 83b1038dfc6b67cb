/*
 * Serves read streams for the "vbulk" URI scheme. The URI host selects a ZalrafenBulk attached
 * under that name, and the URI path names an entry inside it. Callers register bulks with
 * AttatchBulk. Each attached bulk's Disposed event removes it from the name table, so later reads
 * no longer find it. Attaching and removal both change the table under a lock on the manager.
 * Existence checks return false, size queries return -1, and the watch methods have empty bodies.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;

namespace Zalrafen.Kernel.IO
{
	public class ZalrafenBulkSchemeManager : SchemeManager
	{
		const string ZALRAFEN_BULK = "vbulk";
		static string[] schemes   = new string[] {
													 ZALRAFEN_BULK,
												 };
		public override string[] ManagedSchemes { get { return schemes; } }

		public ZalrafenBulkSchemeManager() : this(false)
		{	}

		/// <summary>
		/// Keys are bulk names compared without regard to case, so "Data" and "data" clash on
		/// attach, and either spelling of the host finds the same bulk on read.
		/// </summary>
		Hashtable bulks = CollectionsUtil.CreateCaseInsensitiveHashtable();

		public ZalrafenBulkSchemeManager(bool isReadOnly) : base(isReadOnly)
		{
		}
		#region Base Methods

		#region Core Methods
		protected override bool ExistsCore(Uri uri)
		{
			return false;
		}

		protected override long GetSizeCore(Uri uri, bool queryExtern)
		{
			return -1;
		}

		protected override string GetLocalFSPathCore(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
		{
			throw new NotImplementedException("GetLocalFSPathCore");
		}

		protected override Uri[] GetEntriesCore(Uri pattern)
		{
			throw new System.NotImplementedException("directory browsing for ZalrafenBulk not implemented yet");
		}

		protected override Stream GetReadStreamCore(Uri uri)
		{
			string host = uri.Host;

			if (host != null)
			{
				ZalrafenBulk bulk = bulks[host] as ZalrafenBulk;

				if (bulk != null)
				{
					string path = Uri.UnescapeDataString(uri.AbsolutePath);

					while(path.Length > 0 && path[0] == '/')
						path = path.Substring(1);

					return bulk.GetReadStream(path);
				}
			}

			// Reached when no bulk is attached under the URI's host name.
			throw new FileNotFoundException("Bulk file", uri.ToString());
		}

		protected override Stream GetWriteStreamCore(Uri uri)
		{
			throw new NotImplementedException("GetWriteStreamCore for bulk");
		}
		#endregion

		public void AttatchBulk(string name, ZalrafenBulk bulk)
		{
			if (bulk == null)
				throw new ArgumentNullException("bulk");

			if (bulk.IsDisposed)
				throw new ObjectDisposedException("bulk");

			if (name == null)
				throw new ArgumentNullException("name");

			// A read-only manager refuses bulks that were opened for writing.
			if (IsReadOnly && bulk.ForWriting)
				throw new ArgumentException("can not attach a writing-bulk to a readonly manager");

			lock(this)
			{
				// Names must be unique, but one bulk object may be attached under several names;
				// each attach adds another Disposed handler.
				if (bulks.ContainsKey(name))
					throw new ArgumentException(string.Format("a bulk with name '{0}' already exists", name), "name");

				bulks[name] = bulk;
				bulk.Disposed += new EventHandler(bulk_Disposed);
			}
		}
		void bulk_Disposed(object sender, EventArgs e)
		{
			lock(this)
			{
				// Matching keys are collected first and removed only after enumeration, because
				// changing a Hashtable while enumerating it invalidates the enumerator. Every name
				// the disposed bulk was attached under is dropped.
				ArrayList l = new ArrayList();
				IDictionaryEnumerator  en = bulks.GetEnumerator();
				while(en.MoveNext())
					if (en.Value == sender)
						l.Add(en.Key);
	
				foreach(string str in l)
					bulks.Remove(str);
			}
		}

		protected override void WatchCore(Uri uri, IWatchNotify notify, object stateObject)
		{
		}
		protected override void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject)
		{
		}
		public override void PurgeWatches()
		{
		}

		#endregion


	}
}
