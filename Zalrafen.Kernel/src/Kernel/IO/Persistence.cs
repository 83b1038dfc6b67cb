using System;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;

using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

using System.ComponentModel;

using ICSharpCode.SharpZipLib.Zip;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using PublishContext = Zalrafen.Kernel.Sys.PublishContext;
using Zalrafen.Kernel.IO.VZipChecksum;

using Zalrafen.Remoting4;
using Atalasoft.Imaging.Codec;

#region Implementation
#pragma warning disable 1591 // no binary compatibility here
namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// Static utility class for reading and writing of scenes that need File system/Streaming access
	/// </summary>
	public static class Persistence
	{
		/// <summary>
		/// Reads a scene from the specified URI using the given UriManager
		/// </summary>
		/// <param name="uri">The URI to read the scene from</param>
		/// <param name="uriManager">The UriManager to get everything from</param>
		/// <param name="progress">The optional progress</param> 
		/// <returns>TThe scene that is stored at the specified location. If an unknown file version is read, null is returned.</returns>
		/// <exception cref="ArgumentNullException">When uri or uriManager are null</exception>
		/// <exception cref="Exception">When something goes horribly wrong</exception>
		public static VScene ReadScene(Uri uri, UriManager uriManager, ProgressItem progress)
		{
			try
			{
				if (uri == null) { throw new ArgumentNullException("uri"); }
				if (uriManager == null) { throw new ArgumentNullException("uriManager"); }

				// Resources are not imported and no tag is passed. The as cast yields null when
				// the archive returns something other than a VScene.
				return ReadArchive(uri, uriManager, false, null, progress, null) as VScene;
			}
			catch (Exception e)
			{
				// The URI is put into the message so the failing file can be identified.
				throw new Exception(SR.E21120 + uri + "\n" + e.Message, e);
			}
		}

		/// <summary>
        /// Writes a scene to the given URI
		/// </summary>
		/// <param name="uri">The URI to write the scene to</param>
		/// <param name="uriManager">The UriManager to write to</param>
        /// <param name="scene">The scene to write</param> 
		/// <param name="snapshot">An optional snapshot</param>
		/// <param name="publishContext">The publish context</param>
		/// <exception cref="ArgumentNullException">When uri or uriManager are null</exception>
		/// <exception cref="Exception">When something goes horribly wrong</exception>
		public static void WriteScene(Uri uri, UriManager uriManager, ISceneHandle scene , Atalasoft.Imaging.AtalaImage snapshot, PublishContext publishContext)
		{
			try
			{
				if (uri == null) { throw new ArgumentNullException("uri"); }
				if (uriManager == null) { throw new ArgumentNullException("uriManager"); }
				if (scene == null) { throw new ArgumentNullException("scene"); }


				// The scene is serialized into memory first, so the target stream is opened only
				// after serialization succeeded.
				using (Stream	strm = new MemoryStream())
				{
					// The wrapper keeps the memory stream open after the manifest writer is done
					// with it.
					SingleSceneManifest.Write(new NonClosingStreamWrapper(strm), scene, snapshot, uriManager, publishContext);
					strm.Flush();
					// Rewind so the copy starts at the first byte written.
					strm.Position = 0;

					using (Stream writeStream = uriManager.GetWriteStream(uri))
						{
						IOUtils.CopyStream(strm, writeStream);
					}
				}
			}
            catch (System.OutOfMemoryException mem)
            {
                //Bugfix #25972, Not throwing the wrong "installation broken" exception if we're out of memory
                throw mem;
            }
			catch (Exception e)
			{
				throw new Exception(SR.E21121 + uri + "\n" + e.Message, e);
			}
		}

        /// <summary>
        /// Writes straight into the caller's stream with a caller-supplied resource list, without
        /// the in-memory buffer.
        /// </summary>
        public static void WriteScene(Stream stream, UriManager uriManager, VScene scene, UriCollection uriCollection, Atalasoft.Imaging.AtalaImage snapshot, PublishContext publishContext)
        {
            try
            {
                if (stream == null) { throw new ArgumentNullException("stream"); }
                if (uriManager == null) { throw new ArgumentNullException("uriManager"); }
                if (scene == null) { throw new ArgumentNullException("scene"); }
                if (uriCollection == null) { throw new ArgumentNullException("uriCollection"); }

                SingleSceneManifest.Write(stream, scene, snapshot, uriManager, uriCollection, publishContext);
            }
            catch (System.OutOfMemoryException mem)
            {
                //Bugfix #25972, Not throwing the wrong "installation broken" exception if we're out of memory
                throw mem;
            }
            catch (Exception e)
            {
                throw new Exception(SR.E21121 + e.Message, e);
            }
        }

		/// <summary>
		/// Exports a scene (scene and all its resources) as archive (zip) to the given URI
		/// </summary>
		/// <param name="uri">The URI to export the archive to</param>
		/// <param name="uriManager">The UriManager to use for writing</param>
		/// <param name="scene">The scene to export</param>
		/// <param name="handler">The optional event handler, that is invoked with an <see cref="UriCollection"/> before actually writing the archive. If the handler sets <see cref="UriCollectionEventArgs.Cancel"/> to true, the write operation is aborted and false is returned</param>
		/// <param name="progress">The optional progress</param> 
		/// <param name="snapShot">The optional image to be used to display the scene in the window manager</param>
		/// <param name="forRepository">Export for Repository archive?</param>
		/// <param name="publishContext">The publish context</param>
		/// <returns>false if the archive writing operation was aborted by the event handler</returns>
		/// <exception cref="ArgumentNullException">When uri or uriManager are null</exception>
		/// <exception cref="Exception">When something goes horribly wrong</exception>
		public static bool ExportArchive(Uri uri, UriManager uriManager, ISceneHandle scene, UriCollectionEventHandler handler, ProgressItem progress, Atalasoft.Imaging.AtalaImage snapShot, bool forRepository, PublishContext publishContext)
		{
			bool		write = false;

			// The using block closes the target before a cancelled export deletes it.
			using (Stream	strm = uriManager.GetWriteStream(uri))
				write = ExportArchive(strm, uriManager, scene, handler, progress, snapShot, forRepository, publishContext);
			
			// A cancelled export leaves no file at the target URI.
			if ( !write )
				uriManager.DeleteFile(uri);

			return write;
		}

		/// <summary>
		/// Exports a scene (scene and all its resources) as archive (zip) to the given URI
		/// </summary>
		/// <param name="stream">The stream to export the archive to. Also receives uri/file data.</param>
		/// <param name="uriManager">The UriManager to use for writing</param>
		/// <param name="scene">The scene to export</param>
		/// <param name="handler">The optional event handler, that is invoked with an <see cref="UriCollection"/> before actually writing the archive. If the handler sets <see cref="UriCollectionEventArgs.Cancel"/> to true, the write operation is aborted and false is returned</param>
		/// <param name="progress">The optional progress</param> 
		/// <param name="snapShot">The optional image to be used to display the scene in the window manager</param>
		/// <param name="forRepository">Export for Repository archive?</param>
		/// <param name="publishContext">The publish context</param>
		/// <returns>false if the archive writing operation was aborted by the event handler</returns>
		/// <exception cref="ArgumentNullException">When uri or uriManager are null</exception>
		/// <exception cref="Exception">When something goes horribly wrong</exception>
		public static bool ExportArchive(Stream stream, UriManager uriManager, ISceneHandle scene, UriCollectionEventHandler handler, ProgressItem progress, Atalasoft.Imaging.AtalaImage snapShot, bool forRepository, PublishContext publishContext)
		{
			return SingleSceneArchiveManifest.Write(stream, uriManager, scene, handler, snapShot, progress, forRepository, publishContext);
		}

		/// <summary>
		/// Imports a selection, advanced selection or single scene (scene and all its resources) as archive (zip) from the given URI
		/// </summary>
		/// <param name="stream">The stream of the selection archive to import</param>
		/// <param name="container">The target container or null to import into the current active container</param>
		/// <param name="uriManager">The UriManager to use for reading</param>
		/// <param name="importResources">If true, all resources from the archive are imported to the target location, if it doesn't already exist in the target location</param>
		/// <param name="handler">The optional event handler, that is invoked with the read <see cref="UriCollection"/> before actually importing the selection. If the handler sets <see cref="UriCollectionEventArgs.Cancel"/> to true, the read operation is aborted and false is returned</param>
		/// <param name="progress">The optional progress</param> 
		/// <param name="overwriteUserQuery">The optional event handler to be invoked when <see cref="OverwriteUserQueryEventArgs"/> should be asked for user choice</param> 
		/// <returns>The object read from the archive</returns>
		public static object ImportSelection(Stream stream, IVContainer container, UriManager uriManager, bool importResources, UriCollectionEventHandler handler, ProgressItem progress, EventHandler overwriteUserQuery = null)
		{
			return Persistence.ReadArchive(stream, uriManager, importResources, handler, container, progress, overwriteUserQuery);
		}

		/// <summary>
		/// Exports a selection or advanced selection as archive (zip) to the specified stream 
		/// </summary>
		/// <param name="stream">The stream to export the archive to</param>
		/// <param name="uriManager">The UriManager to use for reading and writing</param>
		/// <param name="selection">The advanced selection to export</param>
		/// <param name="withResources">Resources should be exported with the selection (if false - only selection without resources)</param>
		/// <param name="handler">The optional event handler, that is invoked with an <see cref="UriCollection"/> before actually exporting the selection. If the handler sets <see cref="UriCollectionEventArgs.Cancel"/> to true, the write operation is aborted and false is returned</param>
		/// <param name="progress">The optional progress</param>
		/// <param name="publishContext">The publish context</param>
		public static bool ExportSelection(Stream stream, UriManager uriManager, VAdvancedSelection selection, bool withResources, UriCollectionEventHandler handler, ProgressItem progress, PublishContext publishContext)
		{
			return SelectionArchiveManifest.Write(stream, uriManager, selection, withResources, handler, progress, publishContext);
		}

		/// <summary>
		/// Publishes a presentation resp. presentation part (set of scenes) to the specified uri
		/// </summary>
		/// <param name="uri">The uri of the new presentation to create.</param>
		/// <param name="projectFile">The project file to read resources for the new presentation from.</param>
		/// <param name="layoutIdentity">To target layout identity.</param>
		/// <param name="scenes">Array of scenes to publish");</param>
		/// <param name="handler">UriCollectionEventHandler to be invoked before actual writing is done. Can be used to retain and check resources to be included in bundle.</param>
		/// <param name="progress">The optional progress.</param> 
		/// <param name="publishContext">The optional publish context.</param>
		/// <exception cref="Exception">When something goes horribly wrong.</exception>
		public static void Publish(Uri uri, Zalrafen.Kernel.Sys.ProjectFile projectFile, string layoutIdentity, ISceneHandle[] scenes, UriCollectionEventHandler handler, ProgressItem progress, PublishContext publishContext)
		{
			SingleScenePresentationManifest.Write(uri, projectFile, layoutIdentity, scenes, handler, progress, publishContext);
		}

		/// <summary>
		/// Get the manifest from a archive or scene file.
		/// </summary>
		/// <param name="strm">The stream of the archive.</param>
		/// <param name="zip">Receives the ZipFile data object.</param> 
		public static BaseManifest GetManifest(Stream strm, out ZipFile zip)
        {
			zip = new ZipFile(strm);
			zip.IsStreamOwner = false;	// the caller owns the stream: the archive, once unreferenced, must not close it from the finalizer thread

			VBinaryFormatter format = new VBinaryFormatter(BaseManifest.MANIFEST_NAME);
		
			ZipEntry manifestFile = zip.GetEntry(BaseManifest.MANIFEST_NAME);
			Stream manifestStream = zip.GetInputStream(manifestFile);

			// The as cast yields null when the entry holds something other than a manifest.
			return format.Deserialize(manifestStream) as BaseManifest;
		}

		/// <summary>
		/// Get the manifest from a archive or scene file, with the archive as the kernel's ZipCompression reads it.
		/// </summary>
		public static BaseManifest GetManifest(Stream strm, out ZipCompression.ZFileRead zip)
		{
			ZipFile zipFile;
			BaseManifest manifest = GetManifest(strm, out zipFile);
			zip = zipFile;
			return manifest;
		}

		/// <summary>
		/// Reads a ZalrafenArchive (VSA) or ZalrafenScene (VZS) archive and evaluates the manifest to call the Read() method of the referenced object.
		/// </summary>
		/// <param name="uri">The URI to read the archive.</param>
		/// <param name="uriManager">The UriManager to use for reading</param>
		/// <param name="importResources">enables/disables import of resources</param>
		/// <param name="handler">The optional event handler, that is invoked with an <see cref="UriCollection"/> before actually writing the archive. If the handler sets <see cref="UriCollectionEventArgs.Cancel"/> to true, the write operation is aborted and false is returned</param>
		/// <param name="progress">The optional progress</param>
		/// <exception cref="Exception">When an unexpected error occured.</exception>
		public static object ReadArchive(Uri uri, UriManager uriManager, bool importResources, UriCollectionEventHandler handler, ProgressItem progress, EventHandler overwriteUserQuery = null)
		{
			return ReadArchive(uri, uriManager, importResources, handler, null, progress, overwriteUserQuery);
		}

		/// <summary>
		/// Reads a ZalrafenArchive (VSA) or ZalrafenScene (VZS) archive and evaluates the manifest to call the Read() method of the referenced object.
		/// </summary>
		/// <param name="uri">The URI to read the archive.</param>
		/// <param name="uriManager">The UriManager to use for reading</param>
		/// <param name="importResources">enables/disables import of resources</param>
		/// <param name="handler">The optional event handler, that is invoked with an <see cref="UriCollection"/> before actually writing the archive. If the handler sets <see cref="UriCollectionEventArgs.Cancel"/> to true, the write operation is aborted and false is returned</param>
		/// <param name="tag">The optional tag (either a target container or scene handle to configure new scenes)</param>
		/// <param name="progress">The optional progress</param>
		/// <exception cref="Exception">When an unexpected error occured.</exception>
		public static object ReadArchive(Uri uri, UriManager uriManager, bool importResources, UriCollectionEventHandler handler, object tag, ProgressItem progress, EventHandler overwriteUserQuery)
		{
			if (uri == null) { throw new ArgumentNullException("uri"); }

			using (Stream strm = uriManager.GetReadStream(uri))
				return ReadArchive(strm, uriManager, importResources, handler, tag, progress, overwriteUserQuery);
		}

		public static object ReadArchive(Stream strm, UriManager uriManager, bool importResources, UriCollectionEventHandler handler, ProgressItem progress, EventHandler overwriteUserQuery = null)
		{
			return ReadArchive(strm, uriManager, importResources, handler, null, progress, overwriteUserQuery);
		}
		public static object ReadArchive(Stream strm, UriManager uriManager, bool importResources, UriCollectionEventHandler handler, object tag, ProgressItem progress, EventHandler overwriteUserQuery)
		{
			// uriManager may be null only when resources are not imported.
			if (importResources && uriManager == null)
				throw new ArgumentNullException("uriManager");

			ZipFile zip;
			BaseManifest manifest = GetManifest(strm, out zip);
			// The tag must be set before Read, which consumes it.
			manifest.Tag = tag;

			if (progress != null)
			{
				// Reading reports progress against a fixed scale of 100.
				progress.Max = 100;
				progress.Message(SR.Persistence_Progress_Reading_Scene_Content);
			}
			return manifest.Read(uriManager, zip, importResources, handler, progress, overwriteUserQuery);
		}

		/// <summary>
		/// Read the image from the scene manifest
		/// </summary>
		public static Atalasoft.Imaging.AtalaImage ReadImage(Stream strm)
		{
			ZipFile zip;
			BaseManifest manifest = GetManifest(strm, out zip);
			if (manifest == null)
				return null;

            return manifest.ReadImage(zip);
		}

		public static void MergeAllRepositoryUris(UriManager uriManager, Dictionary<Uri, int> uris)
		{
			// The extension is compared case-insensitively, so ".VRD" is included too.
			foreach (Uri projFile in uriManager.GetDataPoolItems(DataPoolEx.Repository))
				if (System.IO.Path.GetExtension(projFile.PathAndQuery).ToLowerInvariant() == ".vrd")
					MergeUris(uriManager, uris, projFile, true);

		}
		/// <summary>
		/// Collects all scene files in the current project and count references.
		/// </summary>
		/// <param name="uriManager">The Repository UriManager.</param>
		/// <param name="uris">The UriCollection to be filled.</param>
		public static void MergeAllSceneUris(UriManager uriManager, Dictionary<Uri, int> uris)
		{
			foreach (Uri sceneFile in uriManager.GetDataPoolItems(DataPoolEx.Scenes))
				MergeUris(uriManager, uris, sceneFile, true);

		}

		/// <summary>
		/// Collects all existing resources that are mentioned in the scene file recursively and count references.
		/// </summary>
		/// <param name="uriManager">The UriManager to read for the current project. Can be null.</param>
		/// <param name="uris">The UriCollection to be filled.</param>
		/// <param name="file">The source media file for recursive resource lookup. (e.g. a scene file)</param>
		/// <param name="withSubScenes">Look also for subscenes.</param>
		public static void MergeUris(UriManager uriManager, Dictionary<Uri, int> uris, Uri file, bool withSubScenes)
		{
			UriCollection collect = Persistence.ReadUriCollection(file, uriManager);
			UriCollection uriCollect = collect.GetSceneUris();

			Uri[] readArray = collect.ToArray();
			foreach (Uri uri in readArray)
			{
				// Only Zalrafen and file URIs are counted.
				if (UriEx.IsZalrafen(uri) || (uri.IsFile))
				{
					// Scene URIs are skipped here because the second loop counts them, so each is
					// counted once per reference.
					if (!uriCollect.Contains(uri))
					{
						int count = 0;

						// TryGetValue leaves count at 0 for an unknown URI, so the first reference
						// stores 1.
						uris.TryGetValue(uri, out count);
						uris[uri] = ++count;
					}
				}
			}

			Uri[] subScenes = uriCollect.ToArray();
			foreach (Uri uri in subScenes)
			{
				int count = 0;

				uris.TryGetValue(uri, out count);
				uris[uri] = ++count;

				// Each sub-scene is expanded only the first time it is counted in this dictionary.
				// That ends reference cycles: if A references B and B references A, A is expanded
				// once more and stops when its reference to B reaches a count of 2.
				if (count == 1)
					if (withSubScenes)
						MergeUris(uriManager, uris, uri, withSubScenes);
			}
		}

		/// <summary>
		/// Reads the UriCollection from the scene/selection archive from the given URI
		/// </summary>
		/// <param name="uri">The URI to read the scene/selection from</param>
		/// <param name="uriManager">The UriManager to get everything from</param>
		/// <returns>The uniform resource identifier collection that is stored at the specified location.</returns>
		/// <exception cref="ArgumentNullException">When uri or uriManager are null</exception>
		/// <exception cref="Exception">When something goes horribly wrong</exception>
		public static UriCollection ReadUriCollection(Uri uri, UriManager uriManager)
		{
			if (uri == null) { throw new ArgumentNullException("uri"); }

			using (Stream strm = uriManager.GetReadStream(uri))
				return ReadUriCollection(strm);
		}

		/// <summary>
		/// ReadUriCollection
		/// </summary>
		public static UriCollection ReadUriCollection(Stream strm)
		{
			ZipFile zip;
			BaseManifest manifest = GetManifest(strm, out zip);

			return manifest.ReadUriCollection(zip);
		}

		#region 2008 conversion code stuff (Windows x64 need this)
		/// <summary>
		/// Checks if the given URI points to a scene file that was a Zalrafen 2008 scene file.
		/// </summary>
		/// <param name="uriManager">The UriManager to read the file from</param>
		/// <param name="uri">The uniform resource identifier to the scene to check</param>
		/// <returns>True if the file is a Zalrafen 2008 scene file, otherwise false</returns>
		public static bool IsZalrafen2008(UriManager uriManager, Uri uri)
		{
			bool version2008 = false;

			// try to open presentation structure file
			try
			{
				// The 2008 format is detected from the sibling .vrs structure file, not from the
				// scene file itself.
				Uri uri2 = UriEx.FromAbsoluteUri(Path.ChangeExtension(uri.AbsoluteUri, "vrs"));
				using (Stream navFile = uriManager.GetReadStream(uri2))
				{
					using (BinaryReader br = new BinaryReader(navFile))
					{
						int vers = br.ReadInt32(); // "VBIN"
						// The first four bytes, read as a little-endian Int32, must equal this
						// marker.
						if (vers == 0x4E494256)
						{
							version2008 = true;      // all ok
						}
					}
				}
			}
			catch { }

			return version2008;
		}
		#endregion

		/// <summary>
		/// Calls are removed from non-DEBUG builds.
		/// </summary>
		[Conditional("DEBUG")]
		[Localizable(false)]
		internal static void DEBUG_CreateIdSummary(IDictionary ids)
		{
		}
	}

	/// <summary>
	/// Base Manifest, Base Class
	/// </summary>
	public abstract class BaseManifest : IVSerializable, IDeserializationCallback
	{
		/// <summary>
		///  The filename used for the manifest inside the VSA
		/// </summary>
		public const string		MANIFEST_NAME = "Manifest";


		/// <summary>
		/// Optional opaque tag to be used when calling the Read() method
		/// </summary>
		public object Tag;


		#region Abstract Methods
		/// <summary>
		/// The read method that is called by the persistence to let the object to the work
		/// </summary>
		public abstract object Read(UriManager uriManager, ZipFile zip, bool importResources, UriCollectionEventHandler handler, ProgressItem progress, EventHandler overwriteUserQuery);

		/// <summary>
		/// Read the image from the zip file 
		/// </summary>
		public abstract Atalasoft.Imaging.AtalaImage ReadImage(ZipFile zip);
		#endregion

		public BaseManifest()
		{
		}

		#region Protected static helper methods for subclasses
		/// <summary>
		/// Helper method for usage by derived classes, that writes all resources mentioned in the uriCollection (if selected) into the zip archive.
		/// </summary>
		/// <param name="zip">The zip archive to write the files into</param>
		/// <param name="uriCollect">The uriCollection to get the actual data for writing</param>
		/// <param name="uriManager">The UriManager to get the stream for writing</param>
		/// <param name="progress">The optional progress</param>
		/// <param name="publishContext">The publish context</param>
		/// <returns>The number of files written</returns>
		protected static int WriteResources(ZipOutputStream zip, UriCollection uriCollect, UriManager uriManager, ProgressItem progress, PublishContext publishContext)
		{
			// metadataLength is passed by reference and accumulates across all scenes in this
			// archive.
			long metadataLength = 0;
			Zalrafen.Kernel.Sys.ProjectConfig.CFG_SystemLock CFG;
			// Without a publish context, one is built from the project's system lock serials and
			// access.
			if (publishContext == null)
			{
				CFG = uriManager.GetProjectFile().Config.SystemLock;
				publishContext = new PublishContext(null, PublishOptions.None, CFG.Serials, CFG.Access);
			}
			else
			{
				CFG = null; // no default lock retrieved
			}

			int count = uriCollect.Count;
			int entriesWritten = 0;
			for (int i = 0; i < count; i++)
			{
				// Cancellation is reported as -1 instead of an entry count.
				if (progress != null && progress.Visualisation != null && progress.Visualisation.Cancelled)
					return -1;

				if (uriCollect[i].Selected)
				{
					if (progress != null) { progress.Increase(SR.BaseManifest_Progress_Writing_0, uriCollect[i].Uri.ToString()); }

					// The entry name is the item's index in uriCollect, not its URI, and readers
					// look entries up by that same index. Unselected items leave gaps: with item 1
					// unselected, only entries "0" and "2" exist.
					ZipEntry entry = new ZipEntry(i.ToString());
					zip.PutNextEntry(entry);

					// The URI host names the data pool. Enum.Parse matches it case-insensitively
					// and throws if it is not a DataPoolEx name.
					DataPoolEx kind = (DataPoolEx)Enum.Parse(typeof(DataPoolEx), uriCollect[i].Uri.Host, true);
					// Non-scene resources are copied byte for byte. Scene files are copied raw
					// only for LockedPortsOnly, and otherwise re-serialized under the publish
					// context.
					if ( kind != DataPoolEx.Scenes || publishContext.Options == PublishOptions.LockedPortsOnly )
					{
						if (kind == DataPoolEx.Scenes)
						{
							int hwPortOpen;
							var hndl = SceneUserBase.FindScene(SceneTools.GetIdentity(uriCollect[i].Uri), out hwPortOpen);
							if (hwPortOpen > 0)
							{
								string warningMsg = string.Format(SR.E21122, hndl.Uri.ToString());
								VLog.Warning(SR.Persistence_Export_Module, warningMsg, VPopup.Never);
							}
						}

						ProgressItem actual = progress;
						if (progress != null && progress.Visualisation != null)
						{
							IProgressVisualisation sub = progress.Visualisation.CreateSubVisualisation();
							if (sub != null)
								actual = new ProgressItem(SR.Persistence_Progress_Resources, ProgressType.Percentage, 1, sub);
						}

						if (actual != null)
						{
							try
							{
								// The progress wrapper can throw OperationCanceledException, which
								// is turned into the -1 result.
								using (Stream strm = new BufferedStream(new ProgressStream(uriManager.GetReadStream(uriCollect[i].Uri), actual)))
									IOUtils.CopyStream(strm, zip);
							}
							catch (OperationCanceledException)
							{
								return -1;
							}
						}
						else
						{
							using (Stream strm = uriManager.GetReadStream(uriCollect[i].Uri))
								IOUtils.CopyStream(strm, zip);
						}
					}
					else // its a scene file, recreate it to remove editing specific stuff				
					{
						VScene apResScene2 = null, apScene2 = null;
						try
						{

							// A scene that is currently open is serialized from memory. Otherwise
							// it is loaded from its .vzs file.
							int hwPortOpen;
							var hndl = SceneUserBase.FindScene(SceneTools.GetIdentity(uriCollect[i].Uri), out hwPortOpen);
							if (hwPortOpen > 0)
							{
								apScene2 = hndl.Scene;
								if (hwPortOpen > 0)
								{
									string warningMsg = string.Format(SR.E21126, hndl.Uri.ToString());
									VLog.Info(SR.Persistence_Export_Module, warningMsg, VPopup.Never);
								}
							}
							else
							{
								try
								{
									Uri uri = UriEx.FromAbsoluteUri(Path.ChangeExtension(uriCollect[i].Uri.AbsoluteUri, "vzs"));
									apResScene2 = Persistence.ReadScene(uri, uriManager, null);
									apScene2 = apResScene2;
								}
								catch (Exception e)
								{
									// A scene that cannot be loaded is logged, and its entry is
									// closed empty but still counted as written.
									string warningMsg = SR.E21120 + e.Message;
									VLog.Error(SR.Persistence_Export_Module, warningMsg, VPopup.Never);
								}
							}

							if (apScene2 != null)
							{
								VBinaryFormatter format = new VBinaryFormatter("Scene");
								format.Context = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Persistence, publishContext);
								format.Serialize(zip, apScene2);
								try
								{
									if (apResScene2 != null)
										apResScene2.SceneHandle = new SceneHandle(SceneTools.GetIdentity(uriCollect[i].Uri), apResScene2, null);
									Metadata.WriteMetadata(apScene2, zip, ref metadataLength);
								}
								catch { }
							}
						}
						finally
						{
							// Only the scene loaded here is disposed. An open scene belongs to its
							// handle.
							if (apResScene2 != null)
								apResScene2.Dispose();
						}
					}

					zip.CloseEntry();
					entriesWritten++;
				}
			}

			if (progress != null) { progress.Increase(SR.Persistence_Progress_Done); }

			return entriesWritten;
		}
		#endregion

		/// <summary>
		/// Reads the UriCollection
		/// </summary>
		public virtual UriCollection ReadUriCollection(ZipFile zip)
		{
			// Manifests without a resource list return null.
			return null;
		}

		/// <summary>
		/// Reads the UriCollection
		/// </summary>
		protected UriCollection ReadUriCollection(ZipFile zip, string zipEntryName)
		{
			// Returns null when the archive has no entry of that name.
			ZipEntry uriListEntry = zip.GetEntry(zipEntryName);
			if (uriListEntry != null)
				return UriCollection.Load(zip.GetInputStream(uriListEntry));

			return null;
		}

		#region IVSerializable Members

		void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			Serialize(serializer, context);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			Deserialize(deserializer, context);
		}
		#endregion

		#region Protected Methods

		/// <summary>
		/// Virtual serialize method to be overrided by derived classes
		/// </summary>
		/// <param name="serializer">The base serializer class to write into</param>
		/// <param name="context">Current streaming context</param>
		protected virtual void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			// The base writes version 1 before any derived data, and Deserialize must read in the
			// same order.
			serializer.WriteVersion(1);
		}

		/// <summary>
		/// Virtual deserialize method to be overrided by derived classes
		/// </summary>
		/// <param name="deserializer">The base deserializer class to read from</param>
		/// <param name="context">Current streaming context</param>
		protected virtual void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			deserializer.ReadVersion(1);
		}
		#endregion
		#region IDeserializationCallback Members

		void IDeserializationCallback.OnDeserialization(object sender)
		{
			OnDeserialization(sender);
		}

		#endregion
		
		#region Helper Methods
		/// <summary>
		/// Filters the resources listed in uriCollection for resources that already exists on the target location given by uriManager.
		/// </summary>
		/// <param name="zip">The zip archive to use for comparison with the target files</param>
		/// <param name="uriManager">The UriManager to use for existence checking</param>
		/// <param name="uriCollection">The uri collection containing the resources.</param>
		/// <returns>An uri collection containing only the missing resources for being imported.</returns>
		protected UriCollection FilterExistingResources(ZipFile zip, UriManager uriManager, UriCollection uriCollection)
		{
			UriCollection	collection = new UriCollection();
			CSCRC32	crc = new CSCRC32();
			int count = uriCollection.Count;
			for (int i = 0; i < count; i++)
			{
				// Entry names follow the index scheme of WriteResources. A missing entry is
				// skipped, and a warning is logged only when the item was selected and available,
				// since only those were expected to be written.
				ZipEntry	zipEntry = zip.GetEntry(i.ToString());
				// One CRC instance is reused for every entry, so it must be reset before each
				// comparison or earlier data would be folded in.
				crc.Reset();

				if (zipEntry == null)
				{
					if (uriCollection[i].Available && uriCollection[i].Selected)
						VLog.Warning("Import", "Missing archive entry: " + UriEx.DisplayPathLocal(uriCollection[i].Uri), VPopup.DesignOnly);
					continue;
				}

				// A resource missing at the target is always imported.
				if (!uriManager.Exists(uriCollection[i].Uri))
				{
					collection.Add(uriCollection[i]);
				}
				else
				{
					using (Stream strm = uriManager.GetReadStream(uriCollection[i].Uri))
					{
						// A size mismatch proves the files differ without reading them. The CRC is
						// computed only when the sizes are equal, and only a match on both counts
						// as already present and leaves the resource out of the import.
						if (zipEntry.Size != strm.Length)
						{
							collection.Add(uriCollection[i]);
						}
						else
						{
							crc.Update(strm);
							if (zipEntry.Crc != crc.Value)
								collection.Add(uriCollection[i]);
						}
					}
				}
			}

			return collection;
		}

		#endregion

		protected virtual void OnDeserialization(object sender)
		{
		}
	}

	/// <summary>
	/// A ZipArchive Manifest that supports one scene
	/// </summary>
	public sealed class SingleSceneArchiveManifest : BaseManifest
	{
		private Uri uri;
		private string identity;

		private SingleSceneArchiveManifest(ISceneHandle scene)
		{
			// The uri stays null without a scene, which marks an archive without a target
			// location.
			uri = null;

			if (scene != null)
			{
				// Unsaved scenes get a placeholder location in the scenes pool.
				if (UriEx.IsUnsaved(scene.Uri))
					this.uri = UriEx.FromDataPool( DataPoolEx.Scenes, "New.vzs" );
				else
					this.uri = scene.Uri;
			}
			identity = scene != null ? scene.Identity : null;
		}

		#region BaseManifest Members
		/// <summary>
		/// Serialize the Manifest
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The derived version follows the base version. The fields below must be read back in
			// this order.
			serializer.WriteVersion(2);

			serializer.Write(uri);
			serializer.Write(identity);
		}

		/// <summary>
		/// Deserialize the Manifest
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);

			uri = (Uri)deserializer.ReadObject();
            identity = deserializer.ReadString();
		}


		public override object Read(UriManager uriManager, ZipFile zip, bool importResources, UriCollectionEventHandler handler, ProgressItem progress, EventHandler overwriteUserQuery = null)
		{
			VBinaryFormatter format = new VBinaryFormatter("VZA");

			// read urilist
			if (progress != null) { progress.Increase(SR.Persistence_Progress_Reading_Resource_List); }
			Stream listStream = zip.GetInputStream(zip.GetEntry("UriList"));
			UriCollection uriCollection = format.Deserialize(listStream) as UriCollection;
			UriCollection uriCollect = new UriCollection();

			if (importResources)
			{
				//filter existing resources
				uriCollect = FilterExistingResources(zip, uriManager, uriCollection);
				if (handler != null)
				{
					UriCollectionEventArgs ev = new UriCollectionEventArgs(uriCollect);
					// A cancelled handler returns null before the scene or any resource is
					// written.
					handler(this, ev);
					if (ev.Cancel)
						return null;
				}
			}

			// read scene
			if (progress != null) { progress.Increase(SR.Persistence_Progress_Reading_Scene); }
			ZipEntry sceneFile = zip.GetEntry("Scene");
			listStream = zip.GetInputStream(sceneFile);

			// copy the scene to its target location
			bool	overwriteSharedScene = false;
			bool	overwriteSharedSceneAll = false;
			VScene	scene = null;
			if (uri == null)
			{
				// the scene was stored without a target location
				scene = format.Deserialize(listStream) as VScene;
			}
			else
			{
				// The target location comes from archive data, so only Zalrafen URIs are accepted
				// as write destinations.
				if (!UriEx.IsZalrafen(uri))
					throw new InvalidDataException("Invalid scene location in archive: " + uri.ToString());

				// ask before overwriting an existing scene
				bool overwriteScene = uriManager.Exists(uri);
				// No overwrite question is asked without a query handler, so an existing scene is
				// then left untouched.
				if (overwriteScene && !overwriteSharedSceneAll && overwriteUserQuery != null)
				{
					OverwriteUserQueryEventArgs q = new OverwriteUserQueryEventArgs(uri);
					overwriteUserQuery(this, q);
					overwriteSharedScene = q.Yes;
					overwriteSharedSceneAll = q.All;
				}
				// Only a new scene or an explicit yes overwrites the target location.
				if ( !overwriteScene || overwriteSharedScene )
					using (Stream stm = uriManager.GetWriteStream(uri))
						IOUtils.CopyStream(listStream, stm, sceneFile.Size);
			}

			// make it available 
			int count = uriCollect.Count;
			// The three fixed steps are the resource list, the scene and completion, plus one step
			// per resource.
			if (progress != null) { progress.Max = 3 + count; }
			for (int i = 0; i < count; i++)
			{
				if (uriCollect[i].Selected && uriCollect[i].Available)
				{					
					if (progress != null) { progress.Increase(SR.Persistence_Progress_Reading_0, uriCollect[i].Uri.AbsoluteUri); }

					// Resources whose URI is not a Zalrafen location are never written.
					if (!UriEx.IsZalrafen(uriCollect[i].Uri))
					{
						VLog.Warning("Import", "Skipped archive entry with invalid location: " + uriCollect[i].Uri.ToString(), VPopup.DesignOnly);
						continue;
					}

					// Archive entries are named by their index in the full list written to the
					// archive, not by their index in the filtered uriCollect. IndexOf maps the
					// filtered item back to its original position, so the name matches what
					// WriteResources wrote.
					string fileName = uriCollection.IndexOf(uriCollect[i].Uri, false).ToString();
					sceneFile = zip.GetEntry(fileName);
					if (sceneFile == null)
					{
						VLog.Warning("Import", "Missing archive entry: " + UriEx.DisplayPathLocal(uriCollect[i].Uri), VPopup.DesignOnly);
						continue;
					}
					listStream = zip.GetInputStream(sceneFile);

					// overwrite all scene resources on user request
					bool overwriteSharedResource = uriManager.Exists(uriCollect[i].Uri);
					// Once the user answers with All, no further questions are asked, and the last
					// Yes or No applies to every remaining resource.
					if (overwriteSharedResource && !overwriteSharedSceneAll && overwriteUserQuery != null)
					{
						OverwriteUserQueryEventArgs q = new OverwriteUserQueryEventArgs(uriCollect[i].Uri);
						overwriteUserQuery(this, q);
						overwriteSharedScene = q.Yes;
						overwriteSharedSceneAll = q.All;
					}
					if ( !overwriteSharedResource || overwriteSharedScene )
					{
						try
						{
							ProgressItem actual = progress;
							if (progress != null && progress.Visualisation != null)
							{
								IProgressVisualisation sub = progress.Visualisation.CreateSubVisualisation();
								if (sub != null)
									actual = new ProgressItem(SR.Persistence_Progress_Resources, ProgressType.Percentage, 1, sub);
							}

							if (actual != null)
							{
								using (Stream strm = new BufferedStream( new ProgressStream(uriManager.GetWriteStream(uriCollect[i].Uri), actual)))
									IOUtils.CopyStream(listStream, strm, sceneFile.Size);
							}
							else
							{
								using (Stream strm = uriManager.GetWriteStream(uriCollect[i].Uri))
									IOUtils.CopyStream(listStream, strm, sceneFile.Size);
							}
						}
						catch (Exception ex)
						{
							if (ex is OperationCanceledException)
							{
								Zalrafen.Kernel.VLog.Info("Import", "Scene Imported cancelled!", VPopup.Never);
								// Cancellation stops the whole resource loop. Other copy failures
								// are logged and the loop continues with the next resource.
								break;
							}
							else
							{
								VLog.Error("IO", "Could not copy resource file " + uriCollect[i].Uri.ToString(), ex, VPopup.DesignOnly);
							}
						}
					}
				}
			}

			// if (uri != null) return it, otherwise return the VScene
			return uri == null ? scene : uri;
		}



		/// <summary>
		/// Writes a VSA archive using the given manifest, scene, and resource information
		/// </summary>
		public static bool Write(Stream strm, UriManager uriManager, ISceneHandle scene, UriCollectionEventHandler handler, Atalasoft.Imaging.AtalaImage snapshot, ProgressItem progress, bool forRepository, PublishContext publishContext)
		{
			try
			{
				if (uriManager == null) { throw new ArgumentNullException("uriManager"); }
				// The license limit is checked against the scene's own node count before anything
				// is written, so a blocked scene produces no output at all.
				if( Zalrafen.License.Flow.IInfoExtensions.WouldCauseSymptom( Zalrafen.License.Flow.LicDetail.MaxScene_LowLevelNodes, scene.Scene.Flow_LLNCount ) == Zalrafen.License.Flow.LicSymptom.Blocking)
					throw new InvalidOperationException( Zalrafen.License.Flow.IInfoExtensions.GetExceededMessage( Zalrafen.License.Flow.LicDetail.MaxScene_LowLevelNodes, scene.Scene.Flow_LLNCount ) );

				UriCollection uriCollect = scene.Scene.GetUriCollection(uriManager, publishContext);


				UriCollection sceneCollect = uriCollect.GetSceneUris();
				int count = sceneCollect.Count;
				for (int i = 0; i < count; i++)
				{
					try
					{
						UriCollection tmpCollect = Persistence.ReadUriCollection(sceneCollect[i].Uri, uriManager);
						// Resources of sub-scenes are merged into the list. A sub-scene whose list
						// cannot be read is skipped rather than failing the export.
						uriCollect.Add(tmpCollect);
					}
					catch { }
				}
				uriCollect.SelectZalrafenOnly();
				// The handler sees only Zalrafen resources, already made available.
				uriCollect.MakeSelectedAvailable();

				if (handler != null)
				{
					UriCollectionEventArgs ev = new UriCollectionEventArgs(uriCollect);
					handler(null, ev);
					if (ev.Cancel)
						return false;
				}

				// retrieve missing URIs
				uriCollect.MakeSelectedAvailable();

                int cnt = 0;

				// With IsStreamOwner set, disposing the zip stream also closes strm. Callers of
				// this overload must not use their stream after it returns.
				using (ZipOutputStream zip = new ZipOutputStream(strm) { IsStreamOwner = true })
				{
					if (progress != null) { progress.Max = 4 + uriCollect.CountSelected(); }
					VBinaryFormatter format = new VBinaryFormatter("VZA");
					// Counted nodes are tallied across every Serialize call made with this
					// formatter in this archive. The write aborts as soon as the tally reaches the
					// blocking license limit.
					SerializationEventHandler countNodes = delegate(object sender, SerializationEventArgs se)
					{
						if (VModule.IsCountedNode(se.Object))
						{
							if (Zalrafen.License.Flow.IInfoExtensions.WouldCauseSymptom( Zalrafen.License.Flow.LicDetail.MaxScene_LowLevelNodes, ++cnt ) == Zalrafen.License.Flow.LicSymptom.Blocking)
								throw new Exception( Zalrafen.License.Flow.IInfoExtensions.GetExceededMessage( Zalrafen.License.Flow.LicDetail.MaxScene_LowLevelNodes, cnt ) );
						}
					};
					format.SerializingObject += countNodes;

					try
					{

						if( publishContext != null )
							format.Context = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Persistence, publishContext );

						// write manifest                            
						if (progress != null) { progress.Increase(SR.Persistence_Progress_Writing_Manifest); }
						zip.PutNextEntry(new ZipEntry(MANIFEST_NAME));
						// For repository export the manifest holds no scene, so its uri is null
						// and Read returns the deserialized VScene instead of copying it into a
						// data pool.
						format.Serialize(zip, new SingleSceneArchiveManifest(forRepository ? null : scene));
						zip.CloseEntry();

						// write urilist
						if (progress != null) { progress.Increase(SR.Persistence_Progress_Writing_Resource_Table); }
						zip.PutNextEntry(new ZipEntry("UriList"));

						format.Serialize(zip, uriCollect);
						zip.CloseEntry();

						// write scene 
						if (progress != null) { progress.Increase(SR.Persistence_Progress_Writing_Scene); }
						zip.PutNextEntry(new ZipEntry("Scene"));
						if (scene != null)
						{
							using (MemoryStream str = new MemoryStream())
							{
                                // For repository export the Scene entry holds the bare serialized
                                // scene. Otherwise it holds a complete single-scene file with its
                                // own manifest, which is the layout ReadImage opens as a nested
                                // archive.
                                if (forRepository)
                                {
                                    format.Serialize(str, scene.Scene);
                                }
                                else 
                                {
                                    // The wrapper keeps str open after the manifest writer
                                    // finishes, so it can be rewound and copied into the zip.
                                    SingleSceneManifest.Write(new NonClosingStreamWrapper(str), scene, snapshot, uriManager, publishContext);
                                }
								str.Position = 0;
								IOUtils.CopyStream(str, zip);
							}
						}
						zip.CloseEntry();

						// write resources
						if (-1 == WriteResources(zip, uriCollect, uriManager, progress, publishContext))
						{
							if (progress != null)
								progress.Finish();
							return false;
						}

						// write snapshot
						if (snapshot != null)
						{
							zip.PutNextEntry(new ZipEntry("Snapshot"));

							MemoryStream ms = new MemoryStream();
							snapshot.Save(ms, new JpegEncoder(), null);
							ms.Flush();
							ms.Position = 0;
							IOUtils.CopyStream(ms, zip);
							zip.CloseEntry();

							ms.Close();
						}

						zip.Finish();
						if (progress != null)
							progress.Finish();
					
					}
					finally
					{
						// The counting handler is detached even on failure, so it does not stay
						// attached to the formatter.
						format.SerializingObject -= countNodes;
					}
				}
				return true;

			}
			catch (Exception e)
			{
				// Every failure, including argument checks, is wrapped in one exception carrying
				// the original as inner exception.
				throw new Exception(SR.E21123, e);
			}
		}

		#endregion
		
		/// <summary>
		/// Reads the image from the zip file 
		/// </summary>
		public override Atalasoft.Imaging.AtalaImage ReadImage(ZipFile zip)
		{
			// The entry is copied into memory because ZipFile needs a seekable stream, and the
			// nested Scene entry is read as its own archive.
			ZipEntry entry = zip.GetEntry("Scene");
			MemoryStream sceneStream = new MemoryStream();
			IOUtils.CopyStream(zip.GetInputStream(entry), sceneStream, entry.Size);
			sceneStream.Position = 0;
			return Persistence.ReadImage(sceneStream);
		}

		/// <summary>
		/// Reads the UriCollection
		/// </summary>
		public override UriCollection ReadUriCollection(ZipFile zip)
		{
			return ReadUriCollection(zip, "UriList");
		}
	}
}
#endregion Implementation
#pragma warning restore 1591 // no binary compatibility here
