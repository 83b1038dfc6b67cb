/*
 * Serves asset uris by turning each one into the project's Repository uri and passing every core
 * operation on to the project's scheme manager. Listed entries come back through the reverse
 * mapping, so callers only ever see asset uris. Static GetAssetUri builds the asset form of a
 * repository path.
 */
using System;
using System.IO;
using System.Linq;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// The asset: scheme. An asset lives in the project's asset repository: asset://repository/PATH
	/// is the project's zalrafen://Repository/PATH, read and written through the project's scheme
	/// manager.
	/// </summary>
	public class ZalrafenAssetSchemeManager : SchemeManager
	{
		public const string ASSET_SCHEME = "asset";
		const string HOST = "repository";

		static readonly string[] schemes = { ASSET_SCHEME };
		readonly SchemeManager projectManager;

		public ZalrafenAssetSchemeManager(SchemeManager projectManager, bool isReadOnly) : base(isReadOnly)
		{
			this.projectManager = projectManager;
		}

		public override string[] ManagedSchemes => schemes;

		/// <summary>The asset uri of a path in the repository.</summary>
		public static Uri GetAssetUri(string path)
		{
			if (path == null) return null;
			return new UriBuilder(ASSET_SCHEME, HOST) { Path = path.Replace('\\', '/').TrimStart('/') }.Uri;
		}

		/// <summary>The project uri an asset uri stands for.</summary>
		Uri ToProject(Uri uri) => ZalrafenProjectSchemeManager.GetUri(DataPool.Repository, uri.AbsolutePath.TrimStart('/'));

		Uri ToAsset(Uri projectUri)
		{
			// AbsolutePath keeps percent-escapes, so the path is unescaped first: My%20File.png
			// becomes My File.png before GetAssetUri builds the uri.
			var path = Uri.UnescapeDataString(projectUri.AbsolutePath).TrimStart('/');
			return GetAssetUri(path);
		}

		protected override bool ExistsCore(Uri uri) => projectManager.Exists(ToProject(uri));
		protected override Stream GetReadStreamCore(Uri uri) => projectManager.GetReadStream(ToProject(uri));
		protected override Stream GetWriteStreamCore(Uri uri) => projectManager.GetWriteStream(ToProject(uri));
		protected override string GetLocalFSPathCore(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
			=> projectManager.GetLocalFSPath(ToProject(uri), out offset, out length, keepFilename, isDirectory);
		protected override void WatchCore(Uri uri, IWatchNotify notify, object stateObject) => projectManager.Watch(ToProject(uri), notify, stateObject);
		protected override void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject) => projectManager.Unwatch(ToProject(uri), notify, stateObject);
		protected override long GetSizeCore(Uri uri, bool queryExtern) => projectManager.GetSize(ToProject(uri), queryExtern);
		/// <summary>
		/// The pattern goes out as a project uri, and each result is mapped back to the asset
		/// scheme.
		/// </summary>
		protected override Uri[] GetEntriesCore(Uri pattern) => projectManager.GetEntries(ToProject(pattern)).Select(ToAsset).ToArray();
		/// <summary>
		/// Watches are registered with projectManager through WatchCore, so this manager keeps none
		/// of its own to purge.
		/// </summary>
		public override void PurgeWatches() { }
	}
}
