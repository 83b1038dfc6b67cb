/*
 * Writes and reads zip archives of three kinds: a single scene, a presentation built from several
 * scenes and their project, and a selection of components. Each archive begins with a manifest
 * entry written by a VBinaryFormatter. A "UriList" resource table and content entries such as
 * "Scene", "Selection", "Profile" and "Snapshot" follow it. Every Write checks a license count
 * before it opens the zip. It then counts nodes again during serialization through a
 * SerializingObject handler that throws once the limit would be exceeded, and a finally block
 * detaches that handler. Read for scenes and selections takes the manifest's Tag as its context or
 * target container, while a presentation refuses to be read back.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;

using Zalrafen.License.Flow;

using Zalrafen.Remoting4;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using PublishContext = Zalrafen.Kernel.Sys.PublishContext;

using VLog = Zalrafen.Kernel.VLog;
using VModule = Zalrafen.Kernel.Sys.VModule;


namespace Zalrafen.Kernel.IO
{
	#region SingleSceneManifest

	/// <summary>
	/// Manifest for an archive holding one scene, an optional JPEG snapshot and, after the zip
	/// data, scene metadata. The private constructor is called only by this class's Write methods.
	/// </summary>
	public sealed class SingleSceneManifest : BaseManifest
	{
		private SingleSceneManifest()
		{
		}

		///////////////////////////////////////////////////////////////////////
		// Versioning
		///////////////////////////////////////////////////////////////////////
		#region Versioning

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The version is written after the base data, and Deserialize must read the same
			// version in the same order.
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
		}


		#endregion

		///////////////////////////////////////////////////////////////////////
		// Read
		///////////////////////////////////////////////////////////////////////
		#region Read

		public override object Read(UriManager uriManager, ZipFile zip,
			bool importResources,
			UriCollectionEventHandler handler,
			ProgressItem progress,
			EventHandler overwriteUserQuery)
		{
			// Reads the "Scene" entry that Write stores after the manifest and the resource table.
			ZipEntry zes = zip.GetEntry("Scene");
			Stream strm = zip.GetInputStream(zes);

			// The wrapper reports read progress against the entry's uncompressed size.
			if (progress != null)
				strm = new ProgressStream(strm, progress, zes.Size);

			IDictionary dict;

			VBinaryFormatter formatter = new VBinaryFormatter("Scene");
			// Tag travels in the streaming context so that objects being deserialized can reach
			// it.
			formatter.Context = new StreamingContext(StreamingContextStates.All, Tag);

			// The 'as' cast yields null when the entry deserializes to something other than a
			// VScene.
			VScene Result = formatter.Deserialize(strm, out dict) as VScene;

			return Result;
		}

		public override UriCollection ReadUriCollection(ZipFile zip)
		{
			// The resource table is stored under "UriList" by every Write in this class.
			return this.ReadUriCollection(zip, "UriList");
		}

		#endregion

		///////////////////////////////////////////////////////////////////////
		// Write
		///////////////////////////////////////////////////////////////////////
		#region Write

		//// This is used when we want to export this scene
		internal static void Write(Stream strm,
			ISceneHandle sceneHandle, AtalaImage snapshot,
			UriManager uriManager,
			PublishContext publishContext)
		{
			// Unwraps the handle and delegates to the overload that builds the resource table from
			// the scene.
			Write(strm, sceneHandle.Scene, snapshot, uriManager, publishContext);
		}


		/// <summary>
		/// Writes the manifest, a resource table built from the scene, the scene, and an optional
		/// snapshot in that order, then appends metadata to the raw stream behind the finished zip.
		/// Null stream, uriManager or scene throws ArgumentNullException before anything is
		/// written.
		/// </summary>
		internal static void Write(Stream strm,
			VScene scene, AtalaImage snapshot,
			UriManager uriManager,
			PublishContext publishContext)
		{
			if (strm == null)
				throw new ArgumentNullException("stream");
			if (uriManager == null)
				throw new ArgumentNullException("uriManager");
			if (scene == null)
				throw new ArgumentNullException("scene");

			// This pre-check rejects an over-limit scene before the stream is touched, so nothing
			// partial is written for it.
			var inf = scene.Flow_LLNCount;
			if(LicDetail.CountedOverall.WouldCauseSymptom(inf) == LicSymptom.LimitExceeded)
				throw new InvalidOperationException(LicDetail.CountedOverall.GetExceededMessage(inf));

			int count = 0;

			// IsStreamOwner is false, so disposing the zip writer leaves strm open. The metadata
			// step below needs that, and the caller keeps ownership of the stream.
			using (ZipOutputStream zipStrm = new ZipOutputStream(strm) { IsStreamOwner = false })
			{
				VBinaryFormatter formatter = new VBinaryFormatter("Scene");

				// count is captured by the closure and keeps growing across every entry serialized
				// by this formatter, not per entry. When it reaches the limit, the plain Exception
				// aborts serialization partway through an entry.
				SerializationEventHandler countNodes = delegate (object sender, SerializationEventArgs se)
				{
					if (VModule.IsCountedNode(se.Object))
					{
						count++;
						if (LicDetail.CountedOverall.WouldCauseSymptom(count) == LicSymptom.LimitExceeded)
							throw new Exception(LicDetail.CountedOverall.GetExceededMessage(count));
					}
				};
				// The handler must be detached in the finally below so that a later use of the
				// formatter does not keep counting into this closure.
				formatter.SerializingObject += countNodes;

				try
				{
					// Without a publish context the formatter keeps its default context.
					if (publishContext != null)
						formatter.Context = new StreamingContext(StreamingContextStates.Persistence, publishContext);

					// The maximum of 4 matches the four steps below, and the fourth is reached
					// only when a snapshot is given.
					ProgressItem progress = new ProgressItem(SR.Persistence_Progress_Saving_Scene, ProgressType.Absolute, 4);

					progress.Increase(SR.Persistence_Progress_Writing_Manifest);
					// The manifest entry comes first; MANIFEST_NAME is defined by the base class.
					zipStrm.PutNextEntry(new ZipEntry(MANIFEST_NAME));
					formatter.Serialize(zipStrm, new SingleSceneManifest());
					zipStrm.CloseEntry();

					progress.Increase(SR.Persistence_Progress_Writing_Resource_Table);
					zipStrm.PutNextEntry(new ZipEntry("UriList"));
					formatter.Serialize(zipStrm, scene.GetUriCollection(uriManager, null));
					zipStrm.CloseEntry();

					progress.Increase(SR.Persistence_Progress_Writing_Scene);
					zipStrm.PutNextEntry(new ZipEntry("Scene"));
					// The out dictionary of serialized objects is not needed here and is
					// discarded.
					formatter.Serialize(zipStrm, scene, out _);
					zipStrm.CloseEntry();

					if (snapshot != null)
					{
						progress.Increase(SR.Persistence_Progress_Writing_Snapshot);
						zipStrm.PutNextEntry(new ZipEntry("Snapshot"));
						// The image is encoded to memory first, and the buffer is rewound to 0
						// because otherwise CopyStream would start at the end and copy nothing.
						var snapshotStream = new MemoryStream();
						snapshot.Save(snapshotStream, new JpegEncoder(), null);
						snapshotStream.Flush();
						snapshotStream.Position = 0;
						IOUtils.CopyStream(snapshotStream, zipStrm);
						zipStrm.CloseEntry();
						snapshotStream.Close();
					}

					// Finish writes the zip central directory without closing strm. It must come
					// before the metadata so that the metadata lands after the complete zip data.
					zipStrm.Finish();
					progress.Finish();

					// Metadata failures are swallowed: the zip is already finished and stays
					// readable without them.
					try
					{
						long metadataSize = 0;
						Metadata.WriteMetadata(scene, strm, ref metadataSize);
					}
					catch { }
				}
				finally
				{
					formatter.SerializingObject -= countNodes;
				}
			}
		}


		/// <summary>
		/// Same sequence as the previous overload, except that the caller supplies the resource
		/// table instead of it being built from the scene. A null uriCollection is rejected as
		/// well.
		/// </summary>
		internal static void Write(Stream strm,
			VScene scene, AtalaImage snapshot,
			UriManager uriManager, UriCollection uriCollection,
			PublishContext publishContext)
		{
			if (strm == null)
				throw new ArgumentNullException("stream");
			if (uriManager == null)
				throw new ArgumentNullException("uriManager");
			if (scene == null)
				throw new ArgumentNullException("scene");
			if (uriCollection == null)
				throw new ArgumentNullException("uriCollection");

			var inf = scene.Flow_LLNCount;
			if(LicDetail.CountedOverall.WouldCauseSymptom(inf) == LicSymptom.LimitExceeded)
				throw new InvalidOperationException(LicDetail.CountedOverall.GetExceededMessage(inf));

			int count = 0;

			using (ZipOutputStream zipStrm = new ZipOutputStream(strm) { IsStreamOwner = false })
			{
				VBinaryFormatter formatter = new VBinaryFormatter("Scene");

				SerializationEventHandler countNodes = delegate (object sender, SerializationEventArgs se)
				{
					if (VModule.IsCountedNode(se.Object))
					{
						count++;
						if (LicDetail.CountedOverall.WouldCauseSymptom(count) == LicSymptom.LimitExceeded)
							throw new Exception(LicDetail.CountedOverall.GetExceededMessage(count));
					}
				};
				formatter.SerializingObject += countNodes;

				try
				{
					if (publishContext != null)
						formatter.Context = new StreamingContext(StreamingContextStates.Persistence, publishContext);

					ProgressItem progress = new ProgressItem(SR.Persistence_Progress_Saving_Scene, ProgressType.Absolute, 4);

					progress.Increase(SR.Persistence_Progress_Writing_Manifest);
					zipStrm.PutNextEntry(new ZipEntry(MANIFEST_NAME));
					formatter.Serialize(zipStrm, new SingleSceneManifest());
					zipStrm.CloseEntry();

					progress.Increase(SR.Persistence_Progress_Writing_Resource_Table);
					zipStrm.PutNextEntry(new ZipEntry("UriList"));
					// The caller's collection is stored as given, with no selection or
					// availability changes applied here.
					formatter.Serialize(zipStrm, uriCollection);
					zipStrm.CloseEntry();

					progress.Increase(SR.Persistence_Progress_Writing_Scene);
					zipStrm.PutNextEntry(new ZipEntry("Scene"));
					formatter.Serialize(zipStrm, scene, out _);
					zipStrm.CloseEntry();

					if (snapshot != null)
					{
						progress.Increase(SR.Persistence_Progress_Writing_Snapshot);
						zipStrm.PutNextEntry(new ZipEntry("Snapshot"));
						var snapshotStream = new MemoryStream();
						snapshot.Save(snapshotStream, new JpegEncoder(), null);
						snapshotStream.Flush();
						snapshotStream.Position = 0;
						IOUtils.CopyStream(snapshotStream, zipStrm);
						zipStrm.CloseEntry();
						snapshotStream.Close();
					}

					zipStrm.Finish();
					progress.Finish();

					try
					{
						long metadataSize = 0;
						Metadata.WriteMetadata(scene, strm, ref metadataSize);
					}
					catch { }
				}
				finally
				{
					formatter.SerializingObject -= countNodes;
				}
			}
		}

		#endregion

		///////////////////////////////////////////////////////////////////////
		// Snapshot
		///////////////////////////////////////////////////////////////////////
		#region Snapshot

		public override AtalaImage ReadImage(ZipFile zip)
		{
			// The snapshot is optional, and null is returned when the archive has none.
			ZipEntry ze = zip.GetEntry("Snapshot");
			if (ze != null)
			{
				Stream strm = zip.GetInputStream(ze);
				// The entry is buffered in memory using its uncompressed size, and exactly that
				// many bytes are copied, so the image decodes from a seekable stream independent
				// of the zip.
				MemoryStream mStrm = new MemoryStream((int)ze.Size);
				IOUtils.CopyStream(strm, mStrm, ze.Size);
				mStrm.Position = 0; // need to reset Position because Copy doesn't do it automatically
				AtalaImage image = new AtalaImage(mStrm);
				return image;
			}
			return null;
		}

		#endregion
	}
	#endregion

	#region SingleScenePresentationManifest

	/// <summary>
	/// Manifest of a presentation archive. It carries the project as XML, the layout identity and
	/// one URI per exported scene, and it cannot be imported as content.
	/// </summary>
	public sealed class SingleScenePresentationManifest : BaseManifest, IDeserializationCallback
	{
		private string layoutIdentity;

		public string LayoutIdentity
		{
			get { return this.layoutIdentity; }
		}

		public bool IsInternalLayout
		{
			// A layout is internal when its identity starts with "*"; a null identity counts as
			// not internal.
			get { return this.layoutIdentity != null && this.layoutIdentity.StartsWith("*"); }
		}

		private Uri[] uris;

		/// <summary>
		/// Holds one element per scene handle passed to Write, in the same order, with null for
		/// handles that were null or not valid.
		/// </summary>
		public Uri[] Uris
		{
			get { return this.uris; }
		}

		private ProjectFile projectFile;

		public ProjectFile ProjectFile
		{
			get { return this.projectFile; }
		}

		private RuntimeOptions options;

		/// <summary>The presentation's window and process options: those of its project's configuration.</summary>
		public RuntimeOptions Options
		{
			// Created on first access and cached; this requires projectFile to be set.
			get { return this.options ?? (this.options = new RuntimeOptions(this.projectFile.Config)); }
		}


		/// <summary>
		/// Only Write in this class constructs an instance, just to serialize it as the manifest.
		/// </summary>
		private SingleScenePresentationManifest(
			string layoutIdentity,
			Uri[] uris,
			ProjectFile projectFile)
		{
			this.layoutIdentity = layoutIdentity;
			this.uris = uris;
			this.projectFile = projectFile;
		}

		///////////////////////////////////////////////////////////////////////
		// Versioning
		///////////////////////////////////////////////////////////////////////
		#region Versioning

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The field order after the version (project XML, layout identity, URIs) must match
			// Deserialize exactly.
			serializer.WriteVersion(6);

			serializer.Write(this.projectFile.ToXML());
			serializer.Write(this.layoutIdentity);
			serializer.Write(this.uris);
			VLog.Info(SR.Persistence_Export_Module, string.Format("VPR exported with ID: {0}", projectFile.SaveID));
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(6);

			// The project is rebuilt from its XML, and its ID is taken from the generation ID
			// carried in that XML.
			this.projectFile = ProjectFile.FromXML(deserializer.ReadString());
			this.projectFile.ID = this.projectFile._GenerationID;
			this.layoutIdentity = deserializer.ReadString();

			// Note: In this deserialization we must NOT call further deserialization methods!
			this.uris = (Uri[])deserializer.ReadObject();
		}

		void IDeserializationCallback.OnDeserialization(object sender)
		{
		}

		#endregion

		///////////////////////////////////////////////////////////////////////
		// Read
		///////////////////////////////////////////////////////////////////////
		#region Read

		public override object Read(UriManager uriManager, ZipFile zip,
			bool importResources,
			UriCollectionEventHandler handler,
			ProgressItem progress,
			EventHandler overwriteUserQuery)
		{
			// Any attempt to read a presentation as importable content fails.
			throw new InvalidOperationException("Presentations (vpr) cannot be imported");
		}

		public override UriCollection ReadUriCollection(ZipFile zip)
		{
			return this.ReadUriCollection(zip, "UriList");
		}

		#endregion

		///////////////////////////////////////////////////////////////////////
		// Write
		///////////////////////////////////////////////////////////////////////
		#region Write

		public static void Write(
			Uri vprUri,
			ProjectFile projectFile, string layoutIdentity,
			ISceneHandle[] scenes,
			UriCollectionEventHandler handler,
			ProgressItem progress,
			PublishContext publishContext)
		{
			// Set only after the output stream is open, so the catch block deletes the target only
			// if this call created or opened it.
			bool opened = false;
			try
			{
				if (vprUri == null)
					throw new ArgumentNullException("uri");
				if (projectFile == null)
					throw new ArgumentNullException("projectFile");
				// An empty array is reported with the same ArgumentNullException as a null one.
				if (scenes == null || scenes.Length == 0)
					throw new ArgumentNullException("scenes");


				// Each scene is checked against the limit on its own; counts of different scenes
				// are not added together here.
				foreach (var scene in scenes)
				{
					var inf = scene.Scene.Flow_LLNCount;
					if(LicDetail.CountedOverall.WouldCauseSymptom(inf) == LicSymptom.LimitExceeded)
						throw new InvalidOperationException(LicDetail.CountedOverall.GetExceededMessage(inf));
				}

				// Enumerate all Uris and make them selected if they are included in the Scene.UriLoaders of a scene
				UriCollection uriCollection = new UriCollection();

				List<Uri> sceneUris = new List<Uri>();

				// Builds the resource table and the scene URI list together. sceneUris receives a
				// null for each invalid handle to keep the positions aligned with the scenes
				// array.
				foreach (ISceneHandle curScene in scenes)
					if (curScene != null && curScene.SceneValid)
					{
						uriCollection.AddUrisFromComponents(projectFile.UriManager, curScene.Scene.UriLoaders, publishContext);
						if (curScene.Uri != null)
						{
							uriCollection.Add(curScene.Uri);
							sceneUris.Add(curScene.Uri);
						}
						else if (UriEx.IsUnsaved(curScene.Uri))
						{
							// A scene whose URI is null and which UriEx reports as unsaved is
							// listed under a "New.vzs" placeholder in the workspace data pool.
							Uri unsavedUri = UriEx.FromDataPool(DataPoolEx.Workspace, "New.vzs");
							uriCollection.Add(unsavedUri);
							sceneUris.Add(unsavedUri);
						}
					}
					else
					{
						sceneUris.Add(null);
					}

				// Removing the exported scenes from all scene URIs leaves only scenes that are
				// referenced indirectly through resources.
				UriCollection scenesInRepository = uriCollection.GetSceneUris();

				foreach (Uri u in sceneUris)
				{
					scenesInRepository.Remove(u);
				}

				// The resource table of each indirectly referenced scene is merged in. A scene
				// whose table cannot be read is skipped rather than failing the export.
				int n = scenesInRepository.Count;
				for (int i = 0; i < n; i++)
				{
					try
					{
						UriCollection subUriCollection = Persistence.ReadUriCollection(scenesInRepository[i].Uri, projectFile.UriManager);
						uriCollection.Add(subUriCollection);
					}
					catch { }
				}


				// The table is narrowed to Zalrafen resources and marked available before the
				// handler sees it.
				uriCollection.SelectZalrafenOnly();
				uriCollection.MakeSelectedAvailable();

				// The handler may change the selection. Cancelling returns before any file is
				// opened, so nothing is written or deleted.
				if (handler != null)
				{
					UriCollectionEventArgs args = new UriCollectionEventArgs(uriCollection);
					handler.Invoke(null, args);
					if (args.Cancel)
						return;
				}

				// After the handler, HTTP and FTP resources are made available and the selection
				// is applied again.
				uriCollection.MakeHttpFtpAvailable();
				uriCollection.MakeSelectedAvailable();

				using (Stream strm = projectFile.UriManager.GetWriteStream(vprUri))
				using (ZipOutputStream zipStrm = new ZipOutputStream(strm) { IsStreamOwner = false })
				{
					opened = true;
					if (progress != null)
						progress.Max = 5 + uriCollection.CountSelected();

					int count = 0;
					VBinaryFormatter formatter = new VBinaryFormatter("Presentation");

					// count accumulates over the manifest, resource table and profile entries
					// serialized by this formatter.
					SerializationEventHandler countNodes = delegate (object sender, SerializationEventArgs se)
					{
						if (VModule.IsCountedNode(se.Object))
						{
							count++;
							if (LicDetail.CountedOverall.WouldCauseSymptom(count) == LicSymptom.LimitExceeded)
								throw new Exception(LicDetail.CountedOverall.GetExceededMessage(count));
						}
					};
					formatter.SerializingObject += countNodes;

					try
					{
					if (progress != null)
						progress.Increase(SR.Persistence_Progress_Writing_Manifest);
					zipStrm.PutNextEntry(new ZipEntry(MANIFEST_NAME));
					// The manifest stores sceneUris, including any nulls, in scene order.
					formatter.Serialize(zipStrm, new SingleScenePresentationManifest(layoutIdentity, sceneUris.ToArray(), projectFile));
					zipStrm.CloseEntry();

					if (progress != null)
						progress.Increase(SR.Persistence_Progress_Writing_Resource_Table);
					zipStrm.PutNextEntry(new ZipEntry("UriList"));
					formatter.Serialize(zipStrm, uriCollection);
					zipStrm.CloseEntry();

					if (progress != null)
						progress.Increase(SR.Persistence_Progress_Writing_Profile);
					// The hardware profile the Presenter's runners read back (IxsaZa's VProfile).
					if (ActiveProfile.Profile != null)
					{
						// The profile entry is written only when a profile is active, but its
						// progress step has already been counted.
						zipStrm.PutNextEntry(new ZipEntry("Profile"));
						formatter.Serialize(zipStrm, ActiveProfile.Profile);
						zipStrm.CloseEntry();
					}

					if (progress != null)
						progress.Increase(SR.Persistence_Progress_Writing_Icon);

					// The project icon is stored as PNG under the same "Snapshot" name that scene
					// archives use; ReadImage of this class takes the icon from the manifest's
					// project instead.
					if (projectFile.Config.General.Icon is Bitmap bmp)
					{
						zipStrm.PutNextEntry(new ZipEntry("Snapshot"));
						MemoryStream snapshotStream = new MemoryStream();
						projectFile.Config.General.Icon.Save(snapshotStream, System.Drawing.Imaging.ImageFormat.Png);
						snapshotStream.Flush();
						snapshotStream.Position = 0;
						IOUtils.CopyStream(snapshotStream, zipStrm);
						snapshotStream.Close();
						zipStrm.CloseEntry();
					}

					// The selected resources go in after the fixed entries and before the zip is
					// finished.
					WriteResources(zipStrm, uriCollection, projectFile.UriManager, progress, publishContext);

					zipStrm.Finish();
					}
					finally
					{
						formatter.SerializingObject -= countNodes;
					}
				}
			}
			catch (Exception e)
			{
				// A presentation that failed once its file was opened is removed, not left truncated.
				if (opened) try { projectFile.UriManager.DeleteFile(vprUri); } catch { }
				// Every failure, including argument and license errors, reaches the caller wrapped
				// in a plain Exception whose message ends with the target URI.
				throw new Exception(SR.E21124 + vprUri, e);
			}
		}

		#endregion

		///////////////////////////////////////////////////////////////////////
		// Snapshot
		///////////////////////////////////////////////////////////////////////
		#region Snapshot

		public override AtalaImage ReadImage(ZipFile zip)
		{
			// The image comes from the project's icon in the manifest, the zip is not read, and
			// null is returned when the icon is not a Bitmap.
			if (!(this.projectFile.Config.General.Icon is Bitmap icon))
				return null;

			return AtalaImage.FromBitmap(icon);
		}

		#endregion

	}
	#endregion

	#region SelectionArchiveManifest

	/// <summary>
	/// Manifest of an archive holding a serialized component selection, its resource table and,
	/// optionally, the resource files themselves.
	/// </summary>
	public sealed class SelectionArchiveManifest : BaseManifest
	{
		private SelectionArchiveManifest()
		{
		}
	
		///////////////////////////////////////////////////////////////////////
		// Versioning
		///////////////////////////////////////////////////////////////////////
		#region Versioning

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
		}

		#endregion

		///////////////////////////////////////////////////////////////////////
		// Read
		///////////////////////////////////////////////////////////////////////
		#region Read

		public override object Read(UriManager uriManager, ZipFile zip,
			bool importResources,
			UriCollectionEventHandler handler,
			ProgressItem progress,
			EventHandler overwriteUserQuery)
		{
			// The table read here lists the URIs that were stored in the archive; its indices name
			// the resource entries.
			VBinaryFormatter formatter = new VBinaryFormatter("Selection Uri Collection");
			
			// Note: This is the Uri collection of this Archive and NOT the Uris used by this selection
			//       We use it to know from where to copy the files (number & Uri) to the new location
			Stream strm = zip.GetInputStream(zip.GetEntry("UriList"));
			UriCollection uriCollection = formatter.Deserialize(strm) as UriCollection;

			// This is the collection of resources that will be imported for this selection import (changeable by the user handler)
			UriCollection result = new UriCollection();

			// Without importResources, result stays empty, so no handler is called and no files
			// are copied.
			if (importResources)
			{
				result = FilterExistingResources(zip, uriManager, uriCollection);

				UriCollectionEventArgs args = new UriCollectionEventArgs(result);
				if (handler != null)
				{
					// Cancelling returns null before the selection is deserialized or any file is
					// touched.
					handler.Invoke(this, args);
					if (args.Cancel)
						return null;
				}
			}

			// Preload selection
			IVComponent[] selection = VAdvancedSelection.Deserialize(zip.GetInputStream(zip.GetEntry("Selection")), this.Tag as IVContainer);

			// Copy files
			bool overwriteAll = false;
			// Both flags persist across iterations. After the user answers All, no further query
			// is made and overwriteThis keeps its last value, so a Yes plus All overwrites every
			// remaining existing file. With no query handler, overwriteThis stays false and
			// existing files are skipped.
			bool overwriteThis = false;

			if (importResources)
			{
				int n = result.Count;
				for (int i = 0; i < n; i++)
				{
					if (result[i].Selected)
					{
						if (result[i].Available)
						{
							// A resource's entry name is its index in the archive's table written
							// as a decimal string, so index 2 is read from the entry "2".
							string name = uriCollection.IndexOf(result[i].Uri, false).ToString();
							ZipEntry entry = zip.GetEntry(name);
							// A missing entry is logged and skipped, and the import continues with
							// the next resource.
							if (entry == null)
							{
								VLog.Warning("Import", "Missing archive entry: " + UriEx.DisplayPathLocal(result[i].Uri), VPopup.DesignOnly);
								continue;
							}

							bool exists = uriManager.Exists(result[i].Uri);

							if (exists && !overwriteAll && overwriteUserQuery != null)
							{
								OverwriteUserQueryEventArgs args = new OverwriteUserQueryEventArgs(result[i].Uri);
								overwriteUserQuery(this, args);
								overwriteThis = args.Yes;
								overwriteAll = args.All;
							}

							// Writes the file when it does not exist yet or when the user agreed
							// to overwrite it.
							if ((!exists) || overwriteThis)
							{
								try
								{
									strm = zip.GetInputStream(entry);
									using (Stream strmWrite = uriManager.GetWriteStream(result[i].Uri))
									{
										// Exactly the entry's uncompressed size is copied. A copy
										// failure is logged for that file only and does not stop
										// the import.
										IOUtils.CopyStream(strm, strmWrite, entry.Size);
									}
								}
								catch (Exception e)
								{
									VLog.Error("IO", "Could not copy resource file " + result[i].Uri.ToString(), e, VPopup.DesignOnly);
								}
							}
						}
					}
				}
			}
		
			// The selection is returned even when some resource copies failed.
			return selection;
		}

		public override UriCollection ReadUriCollection(ZipFile zip)
		{
			return this.ReadUriCollection(zip, "UriList");
		}

		#endregion

		///////////////////////////////////////////////////////////////////////
		// Write
		///////////////////////////////////////////////////////////////////////
		#region Write

		internal static bool Write(Stream stream, UriManager uriManager,
			VAdvancedSelection selection, bool withResources,
			UriCollectionEventHandler handler,
			ProgressItem progress,
			PublishContext publishContext)
		{
			// Returns false only when the handler cancels. Every other failure, including argument
			// and license errors, is wrapped with SR.E21125.
			try
			{
				if (stream == null)
					throw new ArgumentNullException("stream");
				if (uriManager == null)
					throw new ArgumentNullException("uriManager");
				if (selection == null)
					throw new ArgumentNullException("selection");

				{
					// The whole selection's countable nodes are checked before the zip is opened.
					var inf = selection.GetCountableNodeNumber();
					if(LicDetail.CountedOverall.WouldCauseSymptom(inf) == LicSymptom.LimitExceeded)
						throw new InvalidOperationException(LicDetail.CountedOverall.GetExceededMessage(inf));
				}

				int count = 0;

				// The caller keeps ownership of the stream because IsStreamOwner is false.
				using (ZipOutputStream zipStrm = new ZipOutputStream(stream) { IsStreamOwner = false })
				{
				VBinaryFormatter formatter = new VBinaryFormatter("Selection Archive");

				SerializationEventHandler countNodes = delegate (object sender, SerializationEventArgs se)
				{
					if (VModule.IsCountedNode(se.Object))
					{
						count++;
						if (LicDetail.CountedOverall.WouldCauseSymptom(count) == LicSymptom.LimitExceeded)
							throw new Exception(LicDetail.CountedOverall.GetExceededMessage(count));
					}
				};
				formatter.SerializingObject += countNodes;

				try
				{
					zipStrm.PutNextEntry(new ZipEntry(MANIFEST_NAME));
					formatter.Serialize(zipStrm, new SelectionArchiveManifest());
					zipStrm.CloseEntry();


					zipStrm.PutNextEntry(new ZipEntry("Selection"));
					IDictionary serialized;
					// The selection serializes itself and reports the objects it wrote, which are
					// used below to collect their resource URIs.
					selection.Serialize(zipStrm, out serialized);
					zipStrm.CloseEntry();

					UriCollection uriCollection = new UriCollection();

					// Only serialized objects that are both IVComponent and IUriLoader contribute
					// URIs; a null URI array adds nothing.
					IDictionaryEnumerator dictEnum = serialized.GetEnumerator();
					while(dictEnum.MoveNext())
						if (dictEnum.Key is IVComponent)
						{
							IUriLoader u = dictEnum.Key as IUriLoader;
							if (u != null)
							{
								System.Uri[] uris = u.GetURIs(uriManager, null);
								for (int i = 0; uris != null && i < uris.Length; i++)
									uriCollection.Add(uris[i]);
							}
						}

					#region Cleanup from existing ressource files
					uriCollection.SelectZalrafenOnly();
					uriCollection.MakeSelectedAvailable();
					#endregion

					#region Handler & Setting Uri's
					// With resources, the handler may edit the selection, and a cancel returns
					// false. Without resources, everything is unselected, so the table still lists
					// the references but no files are stored.
					if (withResources)
					{
						uriCollection.SelectZalrafenOnly();
						if (handler != null)
						{
							UriCollectionEventArgs args = new UriCollectionEventArgs(uriCollection);
							handler.Invoke(null, args);
							if (args.Cancel)
								return false;

							// The selection is re-applied only when a handler ran; otherwise the
							// earlier pass stands.
							uriCollection.MakeSelectedAvailable();
						}
					}
					else
					{
						uriCollection.UnselectAll();
						uriCollection.MakeSelectedAvailable();
					}
					#endregion

					zipStrm.PutNextEntry(new ZipEntry("UriList"));
					formatter.Serialize(zipStrm, uriCollection);
					zipStrm.CloseEntry();

					// Resource files are written only when requested, after the resource table
					// that names them.
					if (withResources)
						WriteResources(zipStrm, uriCollection, uriManager, progress, publishContext);
					
					zipStrm.Finish();
				}
				finally
				{
					formatter.SerializingObject -= countNodes;
				}
				}
			}
			catch (Exception e)
			{
				throw new Exception(SR.E21125, e);
			}

			return true;
		}

		#endregion _Persistence

		///////////////////////////////////////////////////////////////////////
		// Snapshot
		///////////////////////////////////////////////////////////////////////
		#region Snapshot

		public override AtalaImage ReadImage(ZipFile zip)
		{
			// Selection archives carry no preview image.
			return null;
		}

		#endregion
	}
	#endregion
}
