/*
 * Imports a 3D scene file through the Assimp library and turns it into editor components: axes,
 * materials, mesh renderers, cameras and lights. The constructor restores or creates the run's
 * GUIDs. It then runs DoImport between BeginUpdate and EndUpdate, either under a progress worker
 * or directly in test mode. DoImport runs the stages in a fixed order: ImportScene, AnalyseScene,
 * ImportMeshes, ImportMaterials, ImportTextures, BuildTree. Each stage fills dictionaries that the
 * later ones read, so the order cannot change. Components are matched to scene nodes across runs
 * by GUID attributes and, for materials and meshes, by an import index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Sys;

using Assimp;

using SlimDX;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.FileFormat;
using System.IO;

namespace Zalrafen.Basics
{
	internal partial class GeoImportRunAssimp : GeoImportRunBase, IDisposable
	{
		#region Assimp importer
		/// <summary>
		/// File system handed to Assimp, so the scene and every file it references are opened
		/// through FindFile. A successful read also records the requested path and the resolved
		/// local path in the import run's files dictionary.
		/// </summary>
		private class IO : IOSystem
		{
			private GeoImportRunAssimp importRun;
			/// <summary>
			/// Local path of the scene file. ImportScene passes it to Assimp, and its directory is
			/// the base for every relative lookup in FindFile.
			/// </summary>
			public string BaseFile { get; private set;  }

			public IO(GeoImportRunAssimp importRun, string baseFile)
			{
				this.importRun = importRun;
				BaseFile = baseFile;
			}


			/// <summary>
			/// Returns null rather than an invalid stream when nothing could be opened. The
			/// half-built stream is disposed first. ImportTextures relies on this null to report a
			/// missing texture.
			/// </summary>
			public override IOStream OpenFile(string pathToFile, FileIOMode fileMode)
			{
				STREAM stream = new STREAM(this, pathToFile, fileMode);
				if (stream.IsValid)
					return stream;
				else
				{
					stream.Dispose();
					return null;
				}
			}

			/// <summary>
			/// Tries three places in order: the path as an absolute path, the path relative to the
			/// scene's directory, and then each trailing part of the path relative to that
			/// directory. The first existing file wins.
			/// </summary>
			private bool FindFile(string path, out string foundPath)
			{
				// Forward slashes from the scene file become backslashes, so the colon and
				// backslash tests below see a single separator.
				path = path.Replace('/', '\\');
				// The literal is a dot followed by two backslashes. Dropping the dot leaves a path
				// that starts with a backslash, which the next test treats as absolute.
				if (path.StartsWith(".\\\\"))
					path = path.Substring(1);
				// A path counts as absolute when a colon comes before the first backslash, for
				// example "C:\tex\a.png" (colon at 1, backslash at 2), or when it starts with a
				// backslash. With no backslash at all, IndexOf returns -1, so "C:a.png" is not
				// absolute.
				if ((path.Contains(":") && path.IndexOf(':') < path.IndexOf('\\')) || path.StartsWith("\\"))
				{
					if (File.Exists(path))
					{
						foundPath = path;
						return true;
					}
				}
				// An absolute path that does not exist still falls through to the relative lookups
				// below.
				string baseDir = Path.GetDirectoryName(BaseFile);
				string possibleFullPath = Path.Combine(baseDir, path);
				if (File.Exists(possibleFullPath))
				{
					foundPath = possibleFullPath;
					return true;
				}
				try
				{
					// Walks backslashes from right to left, so shorter suffixes are tried first.
					// For "textures\wood\a.png" it tries baseDir\a.png, then baseDir\wood\a.png. A
					// trailing backslash is skipped because it leaves an empty suffix.
					for (int i = path.LastIndexOf('\\', path.Length - 1); i >= 0; i = path.LastIndexOf('\\', i - 1))
					{
						if (i < path.Length - 1)
						{
							string tryPath = path.Substring(i + 1);
							possibleFullPath = Path.Combine(baseDir, tryPath);
							if (File.Exists(possibleFullPath))
							{
								foundPath = possibleFullPath;
								return true;
							}
						}
						// Stops at index 0, because the next LastIndexOf call would get a start
						// index of -1 and throw. Any other exception in the loop is swallowed and
						// the lookup ends as not found.
						if (i == 0)
							break;
					}
				}
				catch { }

				// Not found leaves foundPath null, so OpenRead opens no stream and the stream
				// stays invalid.
				foundPath = null;
				return false;
			}


			/// <summary>
			/// Adapts a FileStream to Assimp's IOStream. The stream is valid only when the
			/// FileStream could be opened.
			/// </summary>
			[Localizable(false)]
			public class STREAM : IOStream
			{
				private IO m_parent;

				private FileStream m_fileStream;

				public override bool IsValid => m_fileStream != null;

				public STREAM(IO parent, string pathToFile, FileIOMode fileMode) : base(pathToFile, fileMode)
				{
					m_parent = parent;
					// The three read modes go through the path lookup and the two write modes open
					// the path directly. Any other mode opens nothing, so IsValid is false.
					switch (fileMode)
					{
						case FileIOMode.Write:
						case FileIOMode.WriteAppend:
							{
								OpenWrite(pathToFile, fileMode);
								break;
							}
						case FileIOMode.ReadBinary:
						case FileIOMode.Read:
						case FileIOMode.ReadAppend:
							{
								OpenRead(pathToFile, fileMode);
								break;
							}
						default:
							break;
					}
				}

				/// <summary>
				/// Checks the arguments and the stream before writing. It returns the requested
				/// count, not a count measured from the stream. The cast to int cannot overflow,
				/// because count is at most the array's length.
				/// </summary>
				public override long Write(byte[] dataToWrite, long count)
				{
					if (dataToWrite == null)
						throw new ArgumentOutOfRangeException("dataToWrite", "Data to write cannot be null.");
					if (count < 0 || dataToWrite.Length < count)
						throw new ArgumentOutOfRangeException("count", "Number of bytes to write is greater than data size.");
					if (m_fileStream == null || !m_fileStream.CanWrite)
						throw new IOException("Stream is not writable.");

					m_fileStream.Write(dataToWrite, 0, (int)count);
					return count;
				}

				/// <summary>
				/// Returns the number of bytes FileStream actually read, which can be fewer than
				/// count. At end of file it returns 0, which ends the copy loop in ImportTextures.
				/// </summary>
				public override long Read(byte[] dataRead, long count)
				{
					if (dataRead == null)
						throw new ArgumentOutOfRangeException("dataRead", "Array to store data in cannot be null.");
					if (count < 0 || dataRead.Length < count)
						throw new ArgumentOutOfRangeException("count", "Number of bytes to read is greater than data store size.");
					if (m_fileStream == null || !m_fileStream.CanRead)
						throw new IOException("Stream is not readable.");

					return m_fileStream.Read(dataRead, 0, (int)count);
				}

				/// <summary>
				/// Maps Assimp's origin to SeekOrigin. An unmatched value keeps the Begin default
				/// from the declaration. Success is returned whenever FileStream.Seek does not
				/// throw.
				/// </summary>
				public override ReturnCode Seek(long offset, Origin seekOrigin)
				{
					if (m_fileStream == null || !m_fileStream.CanSeek)
						throw new IOException("Stream does not support seeking.");

					System.IO.SeekOrigin origin = System.IO.SeekOrigin.Begin;
					switch (seekOrigin)
					{
						case Origin.Set:
							origin = System.IO.SeekOrigin.Begin;
							break;
						case Origin.Cur:
							origin = System.IO.SeekOrigin.Current;
							break;
						case Origin.End:
							origin = System.IO.SeekOrigin.End;
							break;
					}
					m_fileStream.Seek(offset, origin);
					return ReturnCode.Success;
				}

				/// <summary>
				/// -1 signals that no file is open; 0 would be a valid position.
				/// </summary>
				public override long GetPosition()
				{
					if (m_fileStream == null)
						return -1;
					return m_fileStream.Position;
				}

				/// <summary>
				/// Reports an unopened stream as an empty file.
				/// </summary>
				public override long GetFileSize()
				{
					if (m_fileStream == null)
						return 0;
					return m_fileStream.Length;
				}

				public override void Flush()
				{
					if (m_fileStream == null)
						return;
					m_fileStream.Flush();
				}

				/// <summary>
				/// Closes the file only on an explicit dispose that has not happened yet. The base
				/// class is disposed inside the same branch, so a second call does nothing.
				/// </summary>
				protected override void Dispose(bool disposing)
				{
					if (!IsDisposed && disposing)
					{
						if (m_fileStream != null)
							m_fileStream.Close();
						m_fileStream = null;
						base.Dispose(disposing);
					}
				}

				/// <summary>
				/// On success, stores the resolved path under the path Assimp asked for, so later
				/// opens of the same reference are recorded too. On failure nothing is recorded and
				/// the stream stays invalid.
				/// </summary>
				private void OpenRead(string pathToFile, FileIOMode fileMode)
				{
					if (m_parent.FindFile(pathToFile, out string path))
					{
						m_fileStream = File.OpenRead(path);
						m_parent.importRun.files[pathToFile] = path;
					}
				}

				/// <summary>
				/// Writes use the path exactly as given, without the lookup that reads go through.
				/// </summary>
				private void OpenWrite(string pathToFile, FileIOMode fileMode)
				{
					m_fileStream = File.OpenWrite(pathToFile);
				}
			}
		}

		/// <summary>
		/// Base name for the mesh file when all meshes share one type. ImportScene sets it from the
		/// parameters or from the source file name.
		/// </summary>
		private string basename;
		/// <summary>
		/// Maps each node's FriendlyName to a GUID. The constructor loads it from importRunData and
		/// writes it back, so a later import finds the same components again.
		/// </summary>
		private Dictionary<string, Guid> assimpNodeGuids;

		private AssimpContext context;
		private Scene scene;

		/// <summary>
		/// Indexed by scene mesh index; true only for meshes that passed both validity checks in
		/// AnalyseScene.
		/// </summary>
		private bool[] meshValid;
		/// <summary>
		/// Groups valid mesh indices by their combined MeshType flags. Each key becomes one mesh
		/// file in ImportMeshes.
		/// </summary>
		private Dictionary<MeshType, List<int>> meshTypes;
		private Dictionary<int, List<int>> meshMaterials;
		/// <summary>
		/// Scene nodes that reference each mesh index, and each node's accumulated transform,
		/// collected by CollectMeshNodes.
		/// </summary>
		private Dictionary<int, List<Node>> meshNodes;
		private Dictionary<Node, Matrix4x4> nodeTransform;
		/// <summary>
		/// Names of nodes that animation channels, cameras or lights refer to. The tree builders
		/// keep these nodes even when they have no meshes or children.
		/// </summary>
		private HashSet<string> referencedNodes;

		/// <summary>
		/// Keyed by scene mesh index; only valid meshes get an entry. SetMesh therefore creates no
		/// renderer for an invalid mesh.
		/// </summary>
		private Dictionary<int, MeshDesc> importedMeshes = null;
		/// <summary>
		/// Describes one valid scene mesh: the shared mesh-file URI of its type group, its name,
		/// its type flags and its index. It also holds the list of ways renderers use it.
		/// </summary>
		private class MeshDesc
		{
			/// <summary>
			/// Negative, -(position in type group + 1), so every mesh starts in its own group.
			/// MergeSubsetsSameVZM assigns positive numbers from 1, so the two ranges never clash.
			/// </summary>
			public int DefaultMergeGroup;
			public Uri Uri { get; private set; }
			public string Name { get; private set; }
			public MeshType MeshType { get; private set; }
			public int MeshIndex { get; private set; }

			public List<InstanceDesc> Instances = new List<InstanceDesc>();

			public MeshDesc(Uri uri, string name, MeshType meshType, int meshIndex)
			{
				Uri = uri;
				Name = name;
				MeshType = meshType;
				MeshIndex = meshIndex;
			}

			/// <summary>
			/// One use of a mesh: the renderers sharing it, the baked transform, whether the
			/// transform mirrors geometry, and the merge group.
			/// </summary>
			public class InstanceDesc
			{
				/// <summary>
				/// Null when transformations are not baked; the renderer's own transform is used
				/// instead.
				/// </summary>
				public Matrix44? ImportTransformation;
				public bool IsInverted;

				public int MergeGroup = 0;

				public List<GeoRenderer> UsedByGeos;
				public MeshDesc MeshDesc;
			}
		}

		/// <summary>
		/// Rejects meshes with no vertices, no faces, or any face with fewer than three indices.
		/// Each case logs a warning with the mesh name, and the first failure stops the check.
		/// </summary>
		private bool IsValidMesh(int index)
		{
			var m = scene.Meshes[index];
			if (m.VertexCount == 0) // No vertices
			{
				Warning(SR.E20239, GetMeshName(index));
				return false;
			}

			var n = m.FaceCount;
			if (n == 0) // No faces?
			{
				Warning(SR.E20240, GetMeshName(index));
				return false;
			}

			for (int i = 0; i < n; i++)
			{
				var f = m.Faces[i];
				if (f.IndexCount < 3) // Not enough indices for a face
				{
					Warning(SR.E20241, GetMeshName(index));
					return false;
				}
			}

			return true;
		}

		const int INDEX_COUNT = 3;

		/// <summary>
		/// Builds the type key: starts from PT_Point and ORs in one flag per data stream the mesh
		/// has. The switch adds at most one primitive flag, and a PrimitiveType value that matches
		/// no single case adds none. Meshes with equal flags share a key and later a mesh file.
		/// </summary>
		private static MeshType GetMeshType(Mesh m)
		{
			MeshType mt = MeshType.PT_Point;
			if (m.HasVertices)
				mt |= MeshType.C_Vertices;
			if (m.HasFaces)
				mt |= MeshType.C_Faces;
			if (m.HasNormals)
				mt |= MeshType.C_Normals;
			if (m.HasTextureCoords(0))
				mt |= MeshType.C_Texture0;
			if (m.HasTextureCoords(1))
				mt |= MeshType.C_Texture1;
			if (m.HasTangentBasis)
				mt |= MeshType.C_TangentBasis;
			if (m.HasVertexColors(0))
				mt |= MeshType.C_Color;

			switch (m.PrimitiveType)
			{
				case PrimitiveType.Line:
					mt |= MeshType.PT_Line;
					break;
				case PrimitiveType.Point:
					mt |= MeshType.PT_Point;
					break;
				case PrimitiveType.Triangle:
					mt |= MeshType.PT_Triangle;
					break;
				case PrimitiveType.Polygon:
					mt |= MeshType.PT_Polygon;
					break;
			}

			return mt;
		}
		#endregion

		/// <summary>
		/// Order matters here: restore GUIDs, fill missing ones, check arguments, pick a
		/// subdirectory, resolve the local file, run the import, and write the GUIDs back. An early
		/// return after the argument check skips the import and the write-back.
		/// </summary>
		public GeoImportRunAssimp(GeoImportPara para, VRenderer renderer, VSingleLinkable linkable, ImportRunData importRunData)
		{
			// Case-insensitive, so the same file referenced with different letter case keeps one
			// entry.
			files = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			if (importRunData != null)
			{
				importRunGuid = importRunData.importRunGuid;
				assimpNodeGuids = importRunData.nodeGuids;
				scaleNodeGuid = importRunData.scaleNodeGuid;
				animNodeGuid = importRunData.animNodeGuid;
			}

			this.para = para;
			this.renderer = renderer;
			rootLinkable = linkable;

			// Init the GUIDs if they're not initialized already
			if (importRunGuid == Guid.Empty)
				importRunGuid = Guid.NewGuid();
			if (scaleNodeGuid == Guid.Empty)
				scaleNodeGuid = Guid.NewGuid();
			if (animNodeGuid == Guid.Empty)
				animNodeGuid = Guid.NewGuid();
			if (assimpNodeGuids == null)
				assimpNodeGuids = new Dictionary<string, Guid>();
			// If we inherit the nodes...
			if (referencedNodes == null)
				referencedNodes = new HashSet<string>();

			// GUIDs have already been created at this point, but returning here leaves
			// importRunData unchanged.
			if (this.para == null || this.renderer == null || rootLinkable == null)
			{
				Error(SR.E20242);
				return;
			}

			// Generate a default name if we don't have an export directory yet
			if (string.IsNullOrWhiteSpace(para.SubDirectory))
				para.SubDirectory = "Imported_" + Path.GetFileNameWithoutExtension(para.SourceFile.AbsolutePath) + "_" + importRunGuid;

			// Get the file
			long size, modified;
			string path = renderer.UriManager.GetLocalFSPath(this.para.SourceFile, out size, out modified);

			// The IO system captures this import run, so successful reads are recorded in the
			// files dictionary.
			IO ioSystem = new IO(this, path);

			// Animations are copied only inside SetTransformation, which does nothing when baking.
			// The two options together therefore import no animation.
			if (para.BakeTransformations && para.ImportAnimations)
				Warning(SR.E20243);

			try
			{
				// Batches component changes for the whole import. The finally block ends both
				// updates even when DoImport throws.
				rootLinkable.Site.BeginUpdate();
				rootLinkable.Parent.Components.BeginUpdate();

				if (!UserStartupOptions.Testing)
				{
					// The worker runs DoImport with itself as progress reporter, so DoImport can
					// report percentages and check for cancellation.
					ProgressWorker<bool, bool>.Run(Global.GLOBALBRIDGE,
														SR.Progress_Mesh_import_title,
														SR.Progress_Mesh_import_msg,
														null,
														null,
														100,
														true,
														false,
														(pw, a) => DoImport(pw, a, ioSystem)
														);
				}
				else
				{
					// Ignore progress and cancellation in test mode
					VLog.Info(SR.Import_Module, string.Format(SR.E20244, para.SourceFile.ToString()));
					// A null worker makes DoImport skip progress reports and cancellation checks.
					DoImport(null, false, ioSystem);
				}
			}
			finally
			{
				rootLinkable.Site.EndUpdate();
				rootLinkable.Parent.Components.EndUpdate();
			}

			// Write out the guids for use in update mode again
			if (importRunData != null)
			{
				importRunData.importRunGuid = importRunGuid;
				importRunData.nodeGuids = assimpNodeGuids;
				importRunData.scaleNodeGuid = scaleNodeGuid;
				importRunData.animNodeGuid = animNodeGuid;
			}
		}

		private Dictionary<string, string> files;
		/// <summary>
		/// Runs the stages in the order their shared state needs and returns true on every path. A
		/// cancellation seen between stages clears the scene and stops. The percentages rise from
		/// 10 to 100 across the stages.
		/// </summary>
		private bool DoImport(IProgressWorker pw, bool a, IO ioSystem)
		{
			pw?.ReportProgress(10, SR.Progress_Mesh_import_import_scene);

			// Assimp's own progress is forwarded through the worker while the file loads.
			if (pw != null)
				ImportScene(ioSystem, new Action<int, string>((int percent, string message) => pw.ReportProgress(percent, message)));
			else
				ImportScene(ioSystem, null);

			if (pw != null && pw.CancellationPending)
			{
				scene = null;
				return true;
			}

			// Scene stays null when ImportScene caught an exception or had no source file, so all
			// later stages are skipped.
			if (scene != null)// Don't import if that failed!
			{
				pw?.ReportProgress(50, SR.Progress_Mesh_import_analyse_scene);
				AnalyseScene();

				pw?.ReportProgress(55, SR.Progress_Mesh_import_import_meshes);
				ImportMeshes();

				// Without material import, importedMaterials stays null. ImportTextures then finds
				// no textures, SetMaterial creates no material nodes, and meshes hang directly
				// under their parents.
				if (para.ImportMaterials)
				{
					pw?.ReportProgress(60, SR.Progress_Mesh_import_import_materials);
					ImportMaterials();
				}

				if (pw != null && pw.CancellationPending)
				{
					scene = null;
					return true;
				}

				pw?.ReportProgress(65, SR.Progress_Mesh_import_import_textures);
				ImportTextures(ioSystem);

				if (pw != null && pw.CancellationPending)
				{
					scene = null;
					return true;
				}

				pw?.ReportProgress(70, SR.Progress_Mesh_import_building_tree);
				BuildTree(pw);

				if (pw != null && pw.CancellationPending)
				{
					scene = null;
					return true;
				}

				// Runs only when animations were imported and cleaning was requested.
				if (para.ImportAnimations && para.OptimizeCleanAnimations)
				{
					pw?.ReportProgress(90, SR.Progress_Mesh_import_clean_up);
					CleanUpAnimations();
				}

				pw?.ReportProgress(100, SR.Progress_Mesh_import_import_done);
			}

			return true;
		}

		/// <summary>
		/// Loads the scene through the custom IO system, then makes node names unique and assigns
		/// GUIDs to them. Any exception is logged, and the scene field is left as it was before the
		/// failing step.
		/// </summary>
		private void ImportScene(IO ioSystem, Action<int, string> progressAction)
		{
			if (para.SourceFile != null)
			{
				// Get file format hint
				string formatHint = para.FormatHint;
				if (string.IsNullOrWhiteSpace(formatHint))
					formatHint = Path.GetExtension(para.SourceFile.AbsolutePath);

				// Get file base name
				basename = para.BaseName;
				if (string.IsNullOrWhiteSpace(basename))
					basename = Path.GetFileNameWithoutExtension(para.SourceFile.AbsolutePath);

				try
				{
					// Assimp messages carry a level prefix before a colon. The text after the
					// first colon is logged at the matching level. With no colon, IndexOf gives -1
					// and the whole message is kept.
					LogStream log = new LogStream(new LoggingCallback((m, u) =>
					{
						string msg = m.Substring(m.IndexOf(':') + 1);
						if (m.StartsWith("Error"))
							Error(msg);
						else if (m.StartsWith("Warn"))
							Warning(msg);
						else if (m.StartsWith("Info"))
							Info(msg);
						else
							Debug(msg);
					}));

					log.Attach();

					// Kept in a field so Dispose can release the native context after the import.
					context = new AssimpContext();
					context.SetIOSystem(ioSystem);

					// Starts from the quality preset plus left-handed conversion. Each optional
					// step is then cleared and added back only when its parameter asks for it, so
					// the preset does not decide these steps. Tangent-space calculation is always
					// removed.
					PostProcessSteps flags = PostProcessPreset.TargetRealTimeMaximumQuality | PostProcessPreset.ConvertToLeftHanded;
					flags &= ~PostProcessSteps.RemoveRedundantMaterials;
					if (para.OptimizeMergeMaterials)
						flags |= PostProcessSteps.RemoveRedundantMaterials;
					flags &= ~PostProcessSteps.FixInFacingNormals;
					if (para.ProcessNormals == GeometryImportBase.NormalsProcessing.AutomaticFix)
						flags |= PostProcessSteps.FixInFacingNormals;
					flags &= ~PostProcessSteps.FlipWindingOrder;
					// The winding flip step is added whenever the parameter is anything other than
					// Flip.
					if (para.FlipWindingOrder != GeometryImportBase.WindingOrderProcessing.Flip)
						flags |= PostProcessSteps.FlipWindingOrder;
					flags &= ~PostProcessSteps.OptimizeGraph;
					if (para.OptimizeMergeTransformations)
						flags |= PostProcessSteps.OptimizeGraph;
					flags &= ~PostProcessSteps.CalculateTangentSpace;

					// Tells the FBX importer to look for textures embedded in the file.
					context.SetConfig(new Assimp.Configs.BooleanPropertyConfig("IMPORT_FBX_SEARCH_EMBEDDED_TEXTURES", true));

					scene = context.ImportFile(ioSystem.BaseFile, flags, progressAction);

					log.Detach();
					log.Dispose();


					// Duplicate names must be resolved before GUIDs are assigned, because GUIDs
					// are keyed by FriendlyName. Names already in the dictionary keep their GUID.
					UpdateIDs(assimpNodeGuids, MakeNamesUnique());
				}
				catch (Exception e)
				{
					Error(e, SR.E20245);
				}
			}
			else
				Error(SR.E20246);
		}

		/// <summary>
		/// Validates meshes and groups them by type and material, records which nodes use which
		/// mesh and each node's accumulated transform, and collects node names that animations,
		/// cameras and lights refer to.
		/// </summary>
		private void AnalyseScene()
		{
			meshTypes = new Dictionary<MeshType, List<int>>();
			meshMaterials = new Dictionary<int, List<int>>();

			int n = scene.Meshes.Count;
			meshValid = new bool[n];
			for (var i = 0; i < n; i++)
			{
				var m = scene.Meshes[i];
				MeshType mt = GetMeshType(scene.Meshes[i]);
				// A mesh must pass both the type check and IsValidMesh. A rejected mesh stays out
				// of meshTypes and so never gets a MeshDesc.
				if (IsValidMeshType(mt, GetMeshName(i), true) && IsValidMesh(i))
				{
					meshValid[i] = true;

					if (!meshTypes.TryGetValue(mt, out List<int> list))
					{
						list = new List<int>();
						meshTypes.Add(mt, list);
					}
					list.Add(i);

					if (!meshMaterials.TryGetValue(m.MaterialIndex, out list))
					{
						list = new List<int>();
						meshMaterials.Add(m.MaterialIndex, list);
					}
					list.Add(i);
				}
				else
					Warning(SR.E20247, GetMeshName(i));
			}

			meshNodes = new Dictionary<int, List<Node>>();
			nodeTransform = new Dictionary<Node, Matrix4x4>();
			// Starting from identity, the root's entry is its own transform.
			CollectMeshNodes(scene.RootNode, Matrix4x4.Identity);

			// Animations
			foreach (var anim in scene.Animations)
			{
				foreach (var chan in anim.NodeAnimationChannels)
					referencedNodes.Add(chan.NodeName);
			}

			// Also add all cameras!
			foreach (var cam in scene.Cameras)
				referencedNodes.Add(cam.Name);

			// And all lights!
			foreach (var light in scene.Lights)
				referencedNodes.Add(light.Name);
		}

		/// <summary>
		/// Depth-first walk from the root. t accumulates as node.Transform * parentProduct, and the
		/// result is stored per node object. The same mesh index can collect several nodes when the
		/// scene instances a mesh.
		/// </summary>
		private void CollectMeshNodes(Node node, Matrix4x4 t)
		{
			if (node == null)
				return;

			// Collect transformations
			t = node.Transform * t;
			nodeTransform[node] = t;

			// Collect meshes
			if (node.HasMeshes)
			{
				foreach (var mi in node.MeshIndices)
				{
					if (!meshNodes.TryGetValue(mi, out var list))
					{
						list = new List<Node>();
						meshNodes.Add(mi, list);
					}
					list.Add(node);
				}
			}

			// Sub nodes
			if (node.HasChildren)
			{
				foreach (var child in node.Children)
					CollectMeshNodes(child, t);
			}
		}

		/// <summary>
		/// One URI per type group: count is the group's position and meshTypes.Count the group
		/// count. With two groups the names become "02" and "12"; with one group the base name is
		/// used. Inside a group, meshes get DefaultMergeGroup -1, -2, … in list order.
		/// </summary>
		private void ImportMeshes()
		{
			importedMeshes = new Dictionary<int, MeshDesc>();

			int count = 0;
			foreach (var mt in meshTypes)
			{
				var uri = GetMeshUri(count, meshTypes.Count);

				int iii = 0;
				foreach (var mi in mt.Value)
				{
					var md = new MeshDesc(uri, GetMeshName(mi), mt.Key, mi) { DefaultMergeGroup = -(iii + 1) };
					importedMeshes.Add(mi, md);
					iii++;
				}

				count++;
			}
		}

		/// <summary>
		/// Wraps one Assimp material under a display name. Apply copies its colors, opacity and
		/// texture slots onto a MaterialV6 and its element list.
		/// </summary>
		private class MaterialDesc
		{
			private GeoImportRunAssimp importRun;
			private Material mat;
			public string Name { get; private set; }

			public MaterialDesc(GeoImportRunAssimp importRun, Material mat, string name)
			{
				this.importRun = importRun;
				this.mat = mat;
				Name = name;
			}

			/// <summary>
			/// Converts the 0–1 float color via the engine's Vector4 packing into the integer that
			/// FromArgb expects.
			/// </summary>
			private System.Drawing.Color ToColor(Color4D color)
			{
				return System.Drawing.Color.FromArgb((int)new Zalrafen.Kernel.Engine.Vector4(color.R, color.G, color.B, color.A).GetColor());
			}

			/// <summary>
			/// Looks up the copied image for the slot's path; if it is missing, an internal
			/// placeholder image is used (dimple for height, checker otherwise). It reuses an
			/// existing loader-based texture element with the same target and operation, or creates
			/// one. It then resets the color and alpha functions, points the loader at the image
			/// and applies the mapping.
			/// </summary>
			private void ApplyTexture(IGroupPropertyList<PgMaterialElement> M, GeoImportRunAssimp importRun, TexTarget target, TextureSlot textureSlot, TexOperation op = TexOperation.Modulate)
			{
				if (textureSlot.FilePath != null)
				{
					Uri imageUrl;
					bool found = importRun.importedTextures.TryGetValue(textureSlot.FilePath, out imageUrl);
					if (!found)
					{
						if (target == TexTarget.Height)
							imageUrl = new Uri("internal://Images/dimple.png");
						else
							imageUrl = new Uri("internal://Images/checker.png");
					}

					var t = GetOrCreate<PgTexture, PgMaterialElement>(M, x => (x.Texture is PgTextureLoader)
																			&& x.Color.Target == target
																			&& x.Color.Operation == op, true);

					t.Color = new ComponentFunction() { Target = target, Operation = op };
					t.Alpha = new ComponentFunction() { Target = TexTarget.Black };
					if (!(t.Texture is PgTextureLoader))
						t._Texture.SelectPreset<PgTextureLoader>();
					((PgTextureLoader)t.Texture).File = imageUrl;

					ApplyMapping(M, importRun, t, textureSlot);
				}
			}

			/// <summary>
			/// Unlike ApplyTexture there is no placeholder: if the image was not imported, the
			/// normal map keeps its current file. The mapping is applied either way.
			/// </summary>
			private void ApplyNormalMap(IGroupPropertyList<PgMaterialElement> M, GeoImportRunAssimp importRun, TextureSlot textureSlot)
			{
				var N = GetOrCreate<PgNormalMap, PgMaterialElement>(M, t => t.Texture is PgTextureLoader, true);

				Uri imageUrl;
				if (importRun.importedTextures.TryGetValue(textureSlot.FilePath, out imageUrl))
				{
					if (!(N.Texture is PgTextureLoader))
						N._Texture.SelectPreset<PgTextureLoader>();
					((PgTextureLoader)N.Texture).File = imageUrl;
				}

				ApplyMapping(M, importRun, N, textureSlot);
			}

			/// <summary>
			/// The fixed 0.5 amount is set only when the image was found, so an existing element
			/// keeps its amount otherwise.
			/// </summary>
			private void ApplyDisplacementMap(IGroupPropertyList<PgMaterialElement> M, GeoImportRunAssimp importRun, TextureSlot textureSlot)
			{
				var D = GetOrCreate<PgDisplacementMap, PgMaterialElement>(M, t => t.Texture is PgTextureLoader, true);

				Uri imageUrl;
				if (importRun.importedTextures.TryGetValue(textureSlot.FilePath, out imageUrl))
				{
					if (!(D.Texture is PgTextureLoader))
						D._Texture.SelectPreset<PgTextureLoader>();
					((PgTextureLoader)D.Texture).File = imageUrl;
					D.Amount = 0.5F;
				}

				ApplyMapping(M, importRun, D, textureSlot);
			}

			/// <summary>
			/// UV channels 0 and 1 map to their presets and spherical mapping to the spherical
			/// preset. Any other channel or mapping logs a warning and falls back to UV0.
			/// </summary>
			private void ApplyMapping(IGroupPropertyList<PgMaterialElement> M, GeoImportRunAssimp importRun, PgTextureStage texture, TextureSlot textureSlot)
			{
				float blend = textureSlot.BlendFactor;

				switch (textureSlot.Mapping)
				{
					case TextureMapping.FromUV:
						switch (textureSlot.UVIndex)
						{
							case 0:
								texture.MappingProperty.SelectPreset<PgMappingNoTransform>(PgMappingNoTransform.PRESET_Uv0);
								break;
							case 1:
								texture.MappingProperty.SelectPreset<PgMappingNoTransform>(PgMappingNoTransform.PRESET_Uv1);
								break;
							default:
								importRun.Warning(SR.E20249, textureSlot.FilePath, mat.Name, textureSlot.UVIndex);
								texture.MappingProperty.SelectPreset<PgMappingNoTransform>(PgMappingNoTransform.PRESET_Uv0);
								break;
						}
						break;
					
					case TextureMapping.Sphere:
						texture.MappingProperty.SelectPreset<PgMappingNoTransform>(PgMappingNoTransform.PRESET_Spherical);
						break;
					default:
						importRun.Warning(SR.E20250, textureSlot.FilePath, mat.Name, textureSlot.Mapping);
						texture.MappingProperty.SelectPreset<PgMappingNoTransform>(PgMappingNoTransform.PRESET_Uv0);
						break;
				}
			}

			/// <summary>
			/// Switches to Phong lighting only if the material has at least one of the four colors,
			/// and copies only the colors present. Opacity 0–1 becomes a percentage, optionally
			/// inverted, then clamped: 0.25 gives 25 (75 inverted), 1.2 gives 120, clamped to 100.
			/// </summary>
			public void Apply(MaterialV6 mtr, GeoImportRunAssimp importRun)
			{
				if (mat.HasColorAmbient || mat.HasColorDiffuse || mat.HasColorEmissive || mat.HasColorSpecular)
				{
					mtr.MaterialDefinition.SetPresetLightingModel<PgLightingPhong>();
					if (mtr.MaterialDefinition.LightingModel is PgLightingPhong light)
					{
						if (mat.HasColorAmbient)
							light.Ambient = ToColor(mat.ColorAmbient);
						if (mat.HasColorDiffuse)
							light.BaseColor = ToColor(mat.ColorDiffuse);
						if (mat.HasColorEmissive)
							light.Emissive = ToColor(mat.ColorEmissive);
						if (mat.HasColorSpecular)
							light.Specular = ToColor(mat.ColorSpecular);
					}
				}
				if (mat.HasOpacity)
				{
					float v = mat.Opacity * 100;

					if (importRun.para.InvertAlpha)
						v = 100 - v;

					mtr.MaterialDefinition.AlphaValue = v < 0 ? 0 : (v > 100 ? 100 : v);
				}

				Apply(mtr.MaterialDefinition.M, importRun);
			}

			/// <summary>
			/// Properties the editor cannot represent only produce warnings. A light map uses the
			/// diffuse target with Mix; because ApplyTexture matches on target and operation, it
			/// becomes a separate element beside a Modulate diffuse texture.
			/// </summary>
			public void Apply(IGroupPropertyList<PgMaterialElement> M, GeoImportRunAssimp importRun)
			{
				if (mat.HasColorReflective)
					importRun.Warning(SR.E20251, Name);  // Not Used in Zalrafen
				if (mat.HasColorTransparent)
					importRun.Warning(SR.E20252, Name);  // Not Used in Zalrafen
				if (mat.HasReflectivity)
					importRun.Warning(SR.E20253, Name);  // Not Used in Zalrafen
				if (mat.HasShininess)
					importRun.Warning(SR.E20254, Name);  // Not Used in Zalrafen
				if (mat.HasShininessStrength)
					importRun.Warning(SR.E20255, Name);  // Not Used in Zalrafen

				if (mat.HasTextureAmbient)
					ApplyTexture(M, importRun, TexTarget.AmbientOcclusion, mat.TextureAmbient, TexOperation.Modulate);
				if (mat.HasTextureDiffuse)
					ApplyTexture(M, importRun, TexTarget.Diffuse, mat.TextureDiffuse, TexOperation.Modulate);
				if (mat.HasTextureDisplacement)
					ApplyDisplacementMap(M, importRun, mat.TextureDisplacement);
				if (mat.HasTextureEmissive)
					ApplyTexture(M, importRun, TexTarget.Emissive, mat.TextureEmissive, TexOperation.Add);
				if (mat.HasTextureHeight)
					importRun.Warning(SR.E20256, Name);   // Not Used in Zalrafen
				if (mat.HasTextureLightMap)
					ApplyTexture(M, importRun, TexTarget.Diffuse, mat.TextureLightMap, TexOperation.Mix);
				if (mat.HasTextureNormal)
					ApplyNormalMap(M, importRun, mat.TextureNormal);
				if (mat.HasTextureOpacity)
					ApplyTexture(M, importRun, TexTarget.Opacity, mat.TextureOpacity, TexOperation.Modulate);
				if (mat.HasTextureReflection)
					importRun.Warning(SR.E20257, Name);   // Not Used in Zalrafen
				if (mat.HasTextureSpecular)
					ApplyTexture(M, importRun, TexTarget.Specular, mat.TextureSpecular, TexOperation.Modulate);

				if (mat.HasTwoSided)
				{
					// Ignore
				}
				if (mat.HasWireFrame)
				{
					// Ignore
				}
				if (mat.HasShadingMode)
				{
					// Ignore
				}
				if (mat.HasBlendMode)
				{
					// Ignore
				}
				if (mat.HasBumpScaling)
				{
					// Ignore
				}
			}
		}
		/// <summary>
		/// Keyed by scene material index; holds every scene material, not only those used by valid
		/// meshes.
		/// </summary>
		private Dictionary<int, MaterialDesc> importedMaterials = null;
		private void ImportMaterials()
		{
			importedMaterials = new Dictionary<int, MaterialDesc>();

			int n = scene.MaterialCount;
			for (var i = 0; i < n; i++)
			{
				var md = new MaterialDesc(this, scene.Materials[i], GetMaterialName(i));

				importedMaterials.Add(i, md);
			}
		}


		/// <summary>
		/// Maps each texture path from the scene to the URI it was written to, case-insensitively.
		/// ApplyTexture, ApplyNormalMap and ApplyDisplacementMap read it.
		/// </summary>
		private Dictionary<string, Uri> importedTextures = null;
		/// <summary>
		/// Collects every texture path used by imported materials and writes each one once into the
		/// project. Embedded textures are written from memory, and external files are copied
		/// through the IO system's lookup. A failure is logged per file and the loop goes on.
		/// </summary>
		private void ImportTextures(IO ioSystem)
		{
			importedTextures = new Dictionary<string, Uri>(StringComparer.InvariantCultureIgnoreCase);

			// Find all textures
			HashSet<string> textureFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

			if (importedMaterials != null)
			{
				foreach (var im in importedMaterials)
				{
					var mat = scene.Materials[im.Key];

					// Height and reflection maps are copied too, although Apply only warns about
					// them.
					if (mat.HasTextureAmbient)
						textureFiles.Add(mat.TextureAmbient.FilePath);
					if (mat.HasTextureDiffuse)
						textureFiles.Add(mat.TextureDiffuse.FilePath);
					if (mat.HasTextureDisplacement)
						textureFiles.Add(mat.TextureDisplacement.FilePath);
					if (mat.HasTextureEmissive)
						textureFiles.Add(mat.TextureEmissive.FilePath);
					if (mat.HasTextureHeight)
						textureFiles.Add(mat.TextureHeight.FilePath);
					if (mat.HasTextureLightMap)
						textureFiles.Add(mat.TextureLightMap.FilePath);
					if (mat.HasTextureNormal)
						textureFiles.Add(mat.TextureNormal.FilePath);
					if (mat.HasTextureOpacity)
						textureFiles.Add(mat.TextureOpacity.FilePath);
					if (mat.HasTextureReflection)
						textureFiles.Add(mat.TextureReflection.FilePath);
					if (mat.HasTextureSpecular)
						textureFiles.Add(mat.TextureSpecular.FilePath);
				}
			}

			// Go through textures provided
			byte[] buffer = new byte[1024 * 1024];
			// Every file reuses the one 1 MiB copy buffer.
			foreach (var fileName in textureFiles)
			{
				try
				{
					// A path of "*" plus a number refers to a texture embedded in the scene. A
					// non-numeric suffix makes int.Parse throw, which the catch below logs for
					// this file only.
					if (fileName.StartsWith("*"))
					{
						// Embedded Texture
						int teidx = int.Parse(fileName.Substring(1));
						if (teidx < 0 || teidx >= scene.TextureCount)
							throw new Exception(SR.E20258);

						var embTex = scene.Textures[teidx];
						// For index 3 this gives "_EMBEDDED_3_"; a compressed texture with hint
						// "png" is then written as "_EMBEDDED_3_.png".
						string basename = string.Format("_EMBEDDED_{0}_", teidx);

						// Compressed texture
						if (embTex.IsCompressed)
						{
							if (!string.IsNullOrEmpty(embTex.CompressedFormatHint))
								basename += "." + embTex.CompressedFormatHint;
							//Extension can be like: png, bmp, gif, etc.
							var uri = GetTextureUri(basename);
							// Compressed data is written byte for byte, without decoding.
							using (Stream fs = renderer.UriManager.GetWriteStream(uri))
								fs.Write(embTex.CompressedData, 0, embTex.CompressedDataSize);
							importedTextures.Add(fileName, uri);
						}
						else
						{
							//Not compressed texture

							if (embTex.Width == 0 || embTex.Height == 0 || embTex.NonCompressedData == null || embTex.NonCompressedData.Length < embTex.Width * embTex.Height)
								throw new Exception(SR.E20259);

							var uri = GetTextureUri(basename + ".vzt");

							// Convert to VZT
							string path = renderer.UriManager.GetLocalFSPathUnchecked(uri);
							// Texels are taken as 4 bytes each, so a row is 4 × width bytes and a
							// 256×128 image passes 131072 bytes to AddTextureEx.
							CreateTextureExPara texPara = new CreateTextureExPara()
							{
								SizeX = (uint)embTex.Width,
								SizeY = (uint)embTex.Height,
								SourcePitch = (uint)(4 * embTex.Width),
								DestFormat = PixelFormat.R8G8B8A8,
								DestMipmaps = 0,
								Flags = CreateTextureExFlags.FORCE_SIZE | CreateTextureExFlags.CHECK_DATA_SIZE | CreateTextureExFlags.CHECK_SIZE,
								Gamma = GammaEnum.Auto,
								HeightmapAmount = 0.0f
							};

							using (var doc = new Document())
							{
								unsafe
								{
									// The pinned pointer is valid only inside the fixed block, so
									// AddTextureEx must take the pixel data before the block ends.
									fixed (Texel* p = &embTex.NonCompressedData[0])
									{
										doc.AddTextureEx(ref texPara, new IntPtr(p), 4 * embTex.Width * embTex.Height, true, sPixelCompression.LZ4);
									}
								}
								doc.Write(path);
							}

							// Save that for later
							importedTextures.Add(fileName, uri);
						}
					}
					else
					{
						// External textures keep their scene path as the name of the target URI.
						var uri = GetTextureUri(fileName);

						// Opent the source file
						if (ioSystem.OpenFile(fileName, Assimp.FileIOMode.Read) is IO.STREAM fs)
						{
							using (fs)
							{
								// Save it as a texture file
								using (Stream s = renderer.UriManager.GetWriteStream(uri))
								{
									long totalBytes = 0;
									// Each pass copies one chunk of up to 1 MiB; a read of 0 bytes
									// marks the end of the source file.
									while ((totalBytes = fs.Read(buffer, buffer.Length)) > 0)
									{
										s.Write(buffer, 0, (int)totalBytes);
									}

									importedTextures.Add(fileName, uri);
								}
							}
						}
						else
							Error(SR.E20260, fileName);
					}
				}
				catch (Exception ex)
				{
					Error(ex, SR.E20261, fileName);
				}
			}
		}

		/// <summary>
		/// Builds or updates the component tree below the root, either mirroring the scene
		/// hierarchy or grouped by material. It then merges subsets if asked and writes the mesh
		/// files for every imported mesh. Exceptions are logged and not rethrown.
		/// </summary>
		private void BuildTree(IProgressWorker pw)
		{
			try
			{
				VSingleLinkable rootLinkable = this.rootLinkable;

				// In test mode all existing children of the root are deleted first, so each run
				// starts from an empty tree.
				if (UserStartupOptions.Testing)
				{
					var sel = new VAdvancedSelection();

					var children = rootLinkable.GetChildLinks();
					if (children != null && children.Count > 0)
					{
						foreach (VLink l in children)
							sel.Add(l);
						VLinkManager.Delete(sel);
					}
				}


				// When baking, the stack starts with the scale matrix, so every baked mesh matrix
				// includes ScaleFactor. Otherwise the scale goes on a separate "Scale" axis below.
				List<Matrix4x4> transformationStack = !para.BakeTransformations ? null : new List<Matrix4x4>();
				if (transformationStack != null)
					transformationStack.Add(Matrix4x4.FromScaling(new Vector3D(para.ScaleFactor)));

				if (!para.BakeTransformations)
				{
					// An earlier scale axis is found by its fixed GUID. A new one is created only
					// when none exists and node creation is on. The local rootLinkable then points
					// at it, so all built nodes hang below the scale.
					var s = FindImportedNodesByGuid<Axis>(para.NodesToUpdate, rootLinkable, scaleNodeGuid, -1);
					if (s.Count == 0 && para.CreateNodes)
					{
						var axis = rootLinkable.InsertToOut(new Axis(rootLinkable.Site, "Scale"));
						axis[ATTRIB_IMPORTRUN] = importRunGuid;
						axis[ATTRIB_NODEGUID] = scaleNodeGuid;
						s.Add(axis);
					}

					if (s.Count > 0)
					{
						// The first is the one we will use for future imports
						var s0 = s[0];
						s0.ScalingFactorAll = para.ScaleFactor;

						s0.Flash();
						s0.Site.NeedSave = true;

						rootLinkable = s0;
					}
				}

				if (pw != null)
					pw.ReportProgress(85, SR.Progress_Mesh_import_gen_nodes);

				List<GeoRenderer> createdMeshes = null;

				// Any other order leaves createdMeshes null, which skips merging and mesh-file
				// creation.
				switch (para.SortSubsetsBy)
				{
					case GeometryImportBase.SubsetOrder.Original:
						createdMeshes = BuildStructure_Original(scene.RootNode, rootLinkable, transformationStack);
						break;
					case GeometryImportBase.SubsetOrder.Material:
						createdMeshes = BuildStructure_Material(scene.RootNode, rootLinkable, transformationStack);
						break;
					default:
						break;
				}

				if (createdMeshes != null)
				{

					if (para.OptimizeMergeSubsets)
					{
						if (pw != null)
							pw.ReportProgress(90, SR.Progress_Mesh_import_merge_subsets);
						MergeSubsets(createdMeshes);
					}

					if (pw != null)
						pw.ReportProgress(95, SR.Progress_Mesh_import_create_mesh_files);

					CreateVZM(importedMeshes.Values);
				}
			}
			catch (Exception ex)
			{
				VLog.Error(rootLinkable, SR.E20262, ex, VPopup.Never);
			}
		}

		/// <summary>
		/// Renames duplicate node names across the whole tree and returns every name in visiting
		/// order. UpdateIDs uses that list to assign GUIDs.
		/// </summary>
		private List<string> MakeNamesUnique(List<string> names = null)
		{
			if (names == null)
				names = new List<string>();
			int newNamesIndex = 0;

			if (scene != null)
			{
				MakeNamesUnique(scene.RootNode, names, ref newNamesIndex);
			}

			return names;
		}

		/// <summary>
		/// Pre-order walk with one counter shared by the whole tree. For two nodes named "Wheel",
		/// the second becomes "Wheel_vz_0"; if that name is taken, the counter moves on to
		/// "Wheel_vz_1". Nodes without a name are skipped. Only FriendlyName changes, and matching
		/// against animations, cameras and lights uses Name.
		/// </summary>
		private void MakeNamesUnique(Node node, List<string> names, ref int newNamesIndex)
		{
			if (node.FriendlyName != null)
			{
				string name = node.FriendlyName;
				if (names.Contains(name))
				{
					do
					{
						name = node.FriendlyName + "_vz_" + (newNamesIndex++);
					}
					while (names.Contains(name));
					node.FriendlyName = name;
				}
				names.Add(node.FriendlyName);
			}

			foreach (var child in node.Children)
				MakeNamesUnique(child, names, ref newNamesIndex);
		}

		/// <summary>
		/// Adds GUIDs only for new names, so components from an earlier run keep matching. Names
		/// that no longer occur keep their entries.
		/// </summary>
		private void UpdateIDs(Dictionary<string, Guid> dict, List<string> names)
		{
			foreach (var name in names)
			{
				if (!dict.ContainsKey(name))
					dict[name] = Guid.NewGuid();
			}
		}

		/// <summary>
		/// An unknown name yields Guid.Empty, the default from TryGetValue.
		/// </summary>
		private Guid GetGuidForNode(Node node)
		{
			assimpNodeGuids.TryGetValue(node.FriendlyName, out Guid g);
			return g;
		}

		/// <summary>
		/// Writes a node's local transform onto an axis. Identity gives zero position and rotation
		/// and unit scale. Otherwise the Assimp matrix is copied transposed (A1, B1, C1, D1 become
		/// the first row) into a SlimDX matrix. It is split by polar decomposition, and the
		/// rotation is turned into Euler angles in the requested order.
		/// </summary>
		private void FillTransformation(Axis axis, Node node, Axis.AxisRotationOrder preferredOrder)
		{
			var t = node.Transform;
			if (t.IsIdentity)
			{
				axis.PositionX = 0;
				axis.PositionY = 0;
				axis.PositionZ = 0;
				axis.RotationX = 0;
				axis.RotationY = 0;
				axis.RotationZ = 0;
				axis.RotationOrder = preferredOrder;
				axis.ScalingX = 1;
				axis.ScalingY = 1;
				axis.ScalingZ = 1;
				axis.ScalingFactorAll = 1;
			}
			else
			{
				SlimDX.Matrix m2 = new SlimDX.Matrix()
				{
					M11 = t.A1,
					M12 = t.B1,
					M13 = t.C1,
					M14 = t.D1,
					M21 = t.A2,
					M22 = t.B2,
					M23 = t.C2,
					M24 = t.D2,
					M31 = t.A3,
					M32 = t.B3,
					M33 = t.C3,
					M34 = t.D3,
					M41 = t.A4,
					M42 = t.B4,
					M43 = t.C4,
					M44 = t.D4,
				};

				SlimDX.Vector3 scale;
				SlimDX.Quaternion rot;
				SlimDX.Vector3 trans;
				PolarDecomposition.Decompose(m2, out scale, out rot, out trans);

				float x, y, z;
				bool symm;

				MatrixDecomposition.ExtractEulerAngles(SlimDX.Matrix.RotationQuaternion(rot), preferredOrder, out x, out y, out z, out symm);

				axis.PositionX = trans.X;
				axis.PositionY = trans.Y;
				axis.PositionZ = trans.Z;
				axis.RotationX = x;
				axis.RotationY = y;
				axis.RotationZ = z;
				axis.RotationOrder = preferredOrder;
				axis.ScalingX = scale.X;
				axis.ScalingY = scale.Y;
				axis.ScalingZ = scale.Z;
				axis.ScalingFactorAll = 1;
			}
		}

		private void CopyAxis(Axis dst, Axis src)
		{
			dst.PositionX = src.PositionX;
			dst.PositionY = src.PositionY;
			dst.PositionZ = src.PositionZ;
			dst.RotationX = src.RotationX;
			dst.RotationY = src.RotationY;
			dst.RotationZ = src.RotationZ;
			dst.RotationOrder = src.RotationOrder;
			dst.ScalingX = src.ScalingX;
			dst.ScalingY = src.ScalingY;
			dst.ScalingZ = src.ScalingZ;
			dst.ScalingFactorAll = src.ScalingFactorAll;
		}

		private void FillMaterial(MaterialV6 dst, MaterialDesc matDesc)
		{
			matDesc.Apply(dst, this);
		}

		/// <summary>
		/// Reuses the instance this renderer already uses with the same inversion flag, or adds a
		/// new one. It resets the instance's transform and merge group, points the renderer at the
		/// mesh file with subset -1, and gives it either the baked matrix or a base transform.
		/// </summary>
		private void FillMesh(GeoRenderer dst, MeshDesc meshDesc, Matrix44? transformation, bool isInverted)
		{
			var md = meshDesc.Instances.FirstOrDefault(m => m.IsInverted == isInverted && m.UsedByGeos.Contains(dst));
			if (md == null)
			{
				md = new MeshDesc.InstanceDesc();
				md.UsedByGeos = new List<GeoRenderer>();
				md.UsedByGeos.Add(dst);
				meshDesc.Instances.Add(md);
			}
			md.IsInverted = isInverted;
			md.ImportTransformation = transformation;
			md.MergeGroup = meshDesc.DefaultMergeGroup;
			md.MeshDesc = meshDesc;

			var l = dst.GeometryProperty.SelectPreset<PgMeshLoader>();
			l.File.SetValue(meshDesc.Uri);
			dst.Subset.SetValue(-1);
			if (transformation != null)
			{
				dst.SetPresetTransform<PgTransformationMatrix>(false).Matrix = transformation.Value.ToSlim();
			}
			else
			{
				dst.SetPresetTransform<PgTransformationBase>(true);
			}


		}


		/// <summary>
		/// Mirrors the scene hierarchy. A node is kept if it has children, meshes, or is
		/// referenced. Its axis (or the parent when no axis is made) becomes the parent for its
		/// materials, meshes, cameras, lights and children. The baking stack is pushed on entry and
		/// popped on exit, so it always holds the current path.
		/// </summary>
		private List<GeoRenderer> BuildStructure_Original(Node node, VSingleLinkable linkable, List<Matrix4x4> transformationStack, List<GeoRenderer> createdMeshes = null)
		{
			if (createdMeshes == null)
				createdMeshes = new List<GeoRenderer>();

			if (node.HasChildren || node.HasMeshes || referencedNodes.Contains(node.Name))
			{
				if (transformationStack != null)
					transformationStack.Add(node.Transform);

				var nodeGuid = GetGuidForNode(node);

				// Find target(s)
				var targets = FindImportedNodesByGuid(para.NodesToUpdate, linkable, nodeGuid, -1);

				// Find the transformation that fits that node
				VSingleLinkable parent = linkable;
				parent = SetTransformation(targets, node, nodeGuid, parent);

				if (node.HasMeshes)
				{
					var mtrList = targets.OfType<MaterialV6>().ToList();
					var meshList = targets.OfType<GeoRenderer>().ToList();

					// Counts meshes within this node only. Together with the node's GUID it
					// identifies each material and renderer again on a later import.
					int importIndex = 0;

					foreach (var mi in node.MeshIndices)
					{
						// A negative determinant of the full root-to-node transform means the
						// geometry is mirrored.
						var inv = para.RepairWindingOrder ? (GetTransformationAssimpNode(node).Determinant() < 0) : false;

						VSingleLinkable newParent = parent;
						newParent = SetMaterial(mtrList, scene.Meshes[mi].MaterialIndex, node, nodeGuid, importIndex, newParent);
						newParent = SetMesh(meshList, mi, node, nodeGuid, importIndex, newParent, transformationStack, inv);

						// A material node that ends up with no mesh below it is disposed.
						if (newParent is GeoRenderer g)
							createdMeshes.Add(g);
						else if (newParent is MaterialV6 m)
							m.Dispose();

						importIndex++;
					}
				}

				if (para.ImportCameras)
				{
					foreach (var cam in scene.Cameras)
					{
						if (cam.Name == node.Name)
						{
							var cams = targets.OfType<Camera>().ToList();
							SetCamera(cams, node, cam, nodeGuid, parent);
						}
					}
				}
				if (para.ImportLights)
				{
					foreach (var light in scene.Lights)
					{
						if (light.Name == node.Name)
						{
							var lights = targets.OfType<LightsBase>().ToList();
							SetLight(lights, node, light, nodeGuid, parent);
						}
					}
				}


				if (node.HasChildren)
				{
					foreach (var child in node.Children)
						createdMeshes = BuildStructure_Original(child, parent, transformationStack, createdMeshes);
				}

				if (transformationStack != null)
					transformationStack.RemoveAt(transformationStack.Count - 1);
			}

			return createdMeshes;
		}

		/// <summary>
		/// Material order: finds the materials used anywhere below the node, sorts them by name,
		/// and for each one creates a material under the root and walks the whole subtree, building
		/// only meshes that use it. Cameras and lights are built once beforehand.
		/// </summary>
		private List<GeoRenderer> BuildStructure_Material(Node node, VSingleLinkable linkable, List<Matrix4x4> transformationStack)
		{
			// Import Scene types are now sorted by material for all meshes that belong to this node and its sub nodes.

			List<MaterialDesc> usedMaterials = GetUsedMaterials(node);
			usedMaterials.Sort((a, b) => string.Compare(a.Name, b.Name));

			// A single null entry means the tree is still walked once, without filtering and
			// without a material node.
			if (usedMaterials.Count == 0)
				usedMaterials.Add(null);

			// Transformations (don't have to care about animations here)
			List<Node> currentPath = null;
			// A synthetic node whose transform is the product of the stack starts the path, so
			// baked paths begin with the scale matrix.
			if (transformationStack != null && transformationStack.Count > 0)
				currentPath = new List<Node>() {new Node()
			{
				Transform = GetTransformationAssimp(transformationStack)
			} };

			BuildStructure_Material_NonMesh(linkable, node, currentPath);

			int importIndex = 0;
			List<GeoRenderer> createdMeshes = null;

			foreach (var mat in usedMaterials)
			{
				// importIndex is shared by materials and meshes. With materials A and B, A takes
				// 0, its meshes 1 and 2, then B takes 3 and its meshes 4 and up. A later import
				// must visit them in the same order to match.
				var nodeGuid = GetGuidForNode(node);

				// Find all material components
				var targets = FindImportedNodesByGuid<MaterialV6>(para.NodesToUpdate, linkable, nodeGuid, -1);

				// Now find the first matching target
				VSingleLinkable parent = linkable;
				if (mat != null)
					parent = SetMaterial(targets, mat, node, nodeGuid, importIndex++, linkable, mat.Name);

				// Build path
				currentPath = null;
				if (transformationStack != null && transformationStack.Count > 0)
					currentPath = new List<Node>() {new Node()
				{
					Transform = GetTransformationAssimp(transformationStack)
				} };

				// Build up the tree starting with this node and moving down.
				createdMeshes = BuildStructure_Material(parent, node, mat, ref importIndex, currentPath, createdMeshes);
			}

			return createdMeshes;
		}


		/// <summary>
		/// Collects the distinct materials of all meshes in the subtree in depth-first first-use
		/// order. Meshes whose material was not imported are skipped.
		/// </summary>
		private List<MaterialDesc> GetUsedMaterials(Node node, List<MaterialDesc> usedMaterials = null)
		{
			if (usedMaterials == null)
				usedMaterials = new List<MaterialDesc>();

			if (node != null && importedMaterials != null)
			{
				if (node.HasMeshes)
				{
					foreach (int mi in node.MeshIndices)
					{
						if (importedMaterials.TryGetValue(scene.Meshes[mi].MaterialIndex, out MaterialDesc desc))
						{
							if (!usedMaterials.Contains(desc))
								usedMaterials.Add(desc);
						}
					}
				}

				if (node.HasChildren)
				{
					for (int _c = 0; _c < node.ChildCount; _c++)
					{
						Node child = node.Children[_c];
						GetUsedMaterials(child, usedMaterials);
					}
				}
			}
			return usedMaterials;
		}

		/// <summary>
		/// Walks the subtree while keeping the current path of nodes. For each mesh that matches
		/// the material filter (or every mesh when the filter is null), BuildPath creates the chain
		/// of axes and the renderer.
		/// </summary>
		private List<GeoRenderer> BuildStructure_Material(VSingleLinkable root, Node node, MaterialDesc material, ref int importIndex, List<Node> currentPath = null, List<GeoRenderer> createdMeshes = null)
		{
			if (createdMeshes == null)
				createdMeshes = new List<GeoRenderer>();

			if (node.HasChildren || node.HasMeshes)
			{
				if (currentPath == null)
					currentPath = new List<Node>();
				currentPath.Add(node);

				// Should the node be serialized?
				if (node.HasMeshes)
				{
					foreach (int mi in node.MeshIndices)
					{
						// Only do this if the material is null OR the node uses the material we are looking for
						if (material == null || (importedMaterials != null && importedMaterials.TryGetValue(scene.Meshes[mi].MaterialIndex, out MaterialDesc desc) && desc == material))
						{
							GeoRenderer res = BuildPath(root, currentPath, mi, importIndex++);
							if (res != null)
								createdMeshes.Add(res);
						}
					}
				}

				// Continue to the sub-nodes
				if (node.HasChildren)
				{
					for (int _c = 0; _c < node.ChildCount; _c++)
					{
						Node child = node.Children[_c];
						BuildStructure_Material(root, child, material, ref importIndex, currentPath, createdMeshes);
					}
				}

				// Pops this node so siblings see only their own ancestors; each Node object occurs
				// once in the path.
				currentPath.Remove(node);
			}

			return createdMeshes;
		}


		/// <summary>
		/// Walks the path from the top. For each node it looks up components by the node's GUID
		/// under the root and sets or creates its axis below the previous link. The renderer is
		/// created at the last node, with the path's baked transform when baking.
		/// </summary>
		private GeoRenderer BuildPath(VSingleLinkable root, List<Node> currentPath, int meshIndex, int importIndex)
		{
			GeoRenderer res = null;
			VSingleLinkable currentLink = root;

			// Transformations
			List<Matrix4x4> transformationStack = !para.BakeTransformations ? null : new List<Matrix4x4>();

			int pathCount = currentPath.Count;
			int pathCurrent = 0;
			foreach (var mi in currentPath)
			{
				var nodeGuid = GetGuidForNode(mi);

				// Find all components
				var targets = FindImportedNodesByGuid(para.NodesToUpdate, root, nodeGuid);

				if (transformationStack != null)
					transformationStack.Add(mi.Transform);

				// First set the transformation
				currentLink = SetTransformation(targets, mi, nodeGuid, currentLink);

				pathCurrent++;
				if (pathCount == pathCurrent)
				{
					// Only the sign of the determinant is used, so a mirrored transform anywhere
					// on the path flips the result.
					var inv = para.RepairWindingOrder ? (GetTransformationAssimpNode(currentPath).Determinant() < 0) : false;
					res = SetMesh(targets.OfType<GeoRenderer>(), meshIndex, mi, nodeGuid, importIndex, currentLink, transformationStack, inv) as GeoRenderer;
				}
			}

			return res;
		}


		/// <summary>
		/// Walks nodes that have children or are referenced. For a referenced node whose name
		/// matches a camera or light, the axis chain is built once, on the first match, and every
		/// matching camera and light is attached to it.
		/// </summary>
		private void BuildStructure_Material_NonMesh(VSingleLinkable root, Node node, List<Node> currentPath = null)
		{
			if (referencedNodes.Contains(node.Name) || node.HasChildren)
			{
				if (currentPath == null)
					currentPath = new List<Node>();
				currentPath.Add(node);

				// Should the node be serialized?
				if (referencedNodes.Contains(node.Name))
				{
					var nodeGuid = GetGuidForNode(node);

					// Find all components
					var targets = FindImportedNodesByGuid(para.NodesToUpdate, root, nodeGuid);

					VSingleLinkable parent = null;

					if (para.ImportCameras)
					{
						foreach (var cam in scene.Cameras.Where(c => c.Name == node.Name))
						{
							if (parent == null)
								parent = BuildPath_NonMesh(root, currentPath);

							SetCamera(targets.OfType<Camera>(), node, cam, nodeGuid, parent);
						}
					}
					if (para.ImportLights)
					{
						foreach (var light in scene.Lights.Where(l => l.Name == node.Name))
						{
							if (parent == null)
								parent = BuildPath_NonMesh(root, currentPath);

							SetLight(targets.OfType<LightsBase>(), node, light, nodeGuid, parent);
						}
					}
				}

				// Continue to the sub-nodes
				if (node.HasChildren)
				{
					for (int _c = 0; _c < node.ChildCount; _c++)
					{
						Node child = node.Children[_c];
						BuildStructure_Material_NonMesh(root, child, currentPath);
					}
				}

				currentPath.Remove(node);
			}
		}

		/// <summary>
		/// Same axis chain as BuildPath but without a mesh; the last link becomes the parent of
		/// cameras and lights.
		/// </summary>
		private VSingleLinkable BuildPath_NonMesh(VSingleLinkable root, List<Node> currentPath)
		{
			VSingleLinkable currentLink = root;

			// Transformations
			List<Matrix4x4> transformationStack = !para.BakeTransformations ? null : new List<Matrix4x4>();

			int pathCount = currentPath.Count;
			foreach (var mi in currentPath)
			{
				var nodeGuid = GetGuidForNode(mi);

				// Find all components
				var targets = FindImportedNodesByGuid(para.NodesToUpdate, root, nodeGuid);

				if (transformationStack != null)
					transformationStack.Add(mi.Transform);

				// First set the transformation
				currentLink = SetTransformation(targets, mi, nodeGuid, currentLink);
			}

			return currentLink;
		}

		/// <summary>
		/// Does nothing when baking and returns the parent. Otherwise it finds axes by GUID and may
		/// create one. A new or updating run refreshes the first axis's animation and transform and
		/// copies them to the others. The first axis becomes the new parent.
		/// </summary>
		private VSingleLinkable SetTransformation(IEnumerable<VComponent> targetNodes, Node node, Guid nodeGuid, VSingleLinkable parent)
		{
			VSingleLinkable newParent = parent;
			if (!para.BakeTransformations)
			{
				List<Axis> targets = targetNodes.OfType<Axis>().ToList();
				bool exactInherit = para.CreateNodes && targets.Count == 0;
				if (exactInherit)
				{
					// Only add an axis if the node actually has some kind of transformation
					var m = node.Transform;
					// Pass-through nodes get no axis. An identity node with no meshes and at most
					// one child, and not referenced, is skipped, so its child attaches to the
					// parent.
					bool createNode = !m.IsIdentity || node.HasMeshes || node.ChildCount > 1 || referencedNodes.Contains(node.Name);

					if (createNode)
					{
						var axis = parent.AddToOut(new Axis(parent.Site, node.FriendlyName));
						axis[ATTRIB_IMPORTRUN] = importRunGuid;
						axis[ATTRIB_NODEGUID] = nodeGuid;
						targets.Add(axis);
					}
				}

				if (targets.Count > 0)
				{
					if (exactInherit || para.UpdateNodes)
					{
						Axis a0 = targets[0];

						// Refresh animations
						Axis.AxisRotationOrder preferred = Axis.AxisRotationOrder.ZXY;
						var anim = SetAnimation(node, a0, nodeGuid, ref preferred);

						// Bind all other targets using the same animation
						BindAnimation(node.FriendlyName, nodeGuid, anim, a0);

						// Refresh transformations
						FillTransformation(a0, node, preferred);

						// Reset base axis and restart animations
						if (anim != null)
						{
							anim.Reanimate();
							anim.Flash();
						}

						foreach (Axis axis in targets)
						{
							if (a0 != axis)
							{
								BindAnimation(node.FriendlyName, nodeGuid, anim, axis);
								CopyAxis(axis, a0);
							}

							axis.Flash();
							axis.Site.NeedSave = true;
						}
					}

					newParent = targets[0];
				}
			}

			return newParent;
		}
		/// <summary>
		/// Copies every channel that targets this node into slices of one animation. Each channel
		/// replaces the keys of its destination curves. With merged slices, all animations write
		/// into "Default", so a later animation replaces the keys an earlier one wrote on the same
		/// curve.
		/// </summary>
		private Zalrafen.Kernel.Animation.Animation SetAnimation(Node node, Axis axis, Guid nodeGuid, ref Axis.AxisRotationOrder preferredOrder)
		{
			if (!para.ImportAnimations)
				return null;

			Zalrafen.Kernel.Animation.Animation anim = null;

			foreach (var animIndex in scene.Animations)
			{
				foreach (var chan in animIndex.NodeAnimationChannels)
				{
					string animName;
					Slice slice;
					double speed;

					// Is this for our node?
					if (chan.NodeName != node.Name)
						continue;

					// Get our target animation/slice
					anim = FindOrCreateAnimation(node.FriendlyName, axis, nodeGuid);
					if (anim == null)
						return null;

					// Kill the animation in the editor!
					Global.GLOBALBRIDGE?.KillAnimationEditor(anim);

					// Get our target slice
					animName = para.MergeAnimationSlices ? null : animIndex.Name;
					if (string.IsNullOrEmpty(animName))
						animName = "Default";
					slice = anim.Slices.OfType<Slice>().FirstOrDefault(s => s.Name == animName);

					// Create animation if it is missing
					if (slice == null)
					{
						string name;
						uint index;
						anim.Slices.GetUniqueName(out name, out index);
						slice = anim.AddSlice(name, index);
						slice.Name = animName;
					}

					// Actual anim speed
					speed = para.AnimationSpeed / (animIndex.TicksPerSecond > 0 ? animIndex.TicksPerSecond : 1.0);

					// Replaces all keys of the channel with the given ones
					void CopyKeys<T>(IEnumerable<T> source, Func<T, double> getTime, Func<T, float, float> getValue, PropertyChannel dest)
					{
						var kfc = slice.GetKeyFrameCollection(dest);

						kfc.BeginUpdate();

						while (kfc.Count > 0)
							kfc.RemoveAt(0);

						foreach (var t in source)
						{
							var time = getTime(t) * speed;
							// After clearing, the value comes only from keys added earlier in this
							// loop, or 0 if there are none. It is the fallback for non-finite
							// values.
							var initVal = kfc.GetValueAt(time) is float f ? f : 0;

							var k = kfc.CreateKeyFrame(time) as SplineKeyFrameBase;

							// Do we need to override the old one?
							if (k == null)
							{
								k = kfc.GetOrCreateKeyFrame(time) as SplineKeyFrameBase;
								k.Interpolation = SplineInterpolationMode.Const;
								time += 1e-4;
								k = kfc.CreateKeyFrame(time) as SplineKeyFrameBase;
							}

							if (k != null)
							{
								var v = getValue(t, initVal);
								if (float.IsNaN(v) || float.IsInfinity(v))
									// Pick the default value again
									v = initVal;

								k.SetValue(v);
								k.Interpolation = SplineInterpolationMode.Linear;
							}
						}

						kfc.EndUpdate();
					}

					// Now actually copy channels
					if (chan.HasPositionKeys)
					{
						// The third argument picks the channel group; this method uses 0 for
						// position, 1 for rotation and 2 for scaling.
						var (pdx, pdy, pdz) = GetAnimChannelsXYZ(anim, node.FriendlyName, 0, true);
						CopyKeys(chan.PositionKeys, k => k.Time, (k, _) => k.Value.X, pdx);
						CopyKeys(chan.PositionKeys, k => k.Time, (k, _) => k.Value.Y, pdy);
						CopyKeys(chan.PositionKeys, k => k.Time, (k, _) => k.Value.Z, pdz);
					}
					if (chan.HasRotationKeys)
					{
						var (rdx, rdy, rdz) = GetAnimChannelsXYZ(anim, node.FriendlyName, 1, true);

						// Quaternions are built with W last. The conversion may change the
						// preferred order, and its results line up by index with the rotation
						// keys.
						var quats = chan.RotationKeys.Select(k => new SlimDX.Quaternion(k.Value.X, k.Value.Y, k.Value.Z, k.Value.W)).ToList();
						var vecs = RotationQuaternionsToEuler(quats, ref preferredOrder);

						var rpairs = new List<(double, SlimDX.Vector3)>();
						for (int i = 0; i < chan.RotationKeys.Count; i++)
							rpairs.Add((chan.RotationKeys[i].Time, vecs[i]));
						CopyKeys(rpairs, k => k.Item1, (k, o) => k.Item2.X, rdx);
						CopyKeys(rpairs, k => k.Item1, (k, o) => k.Item2.Y, rdy);
						CopyKeys(rpairs, k => k.Item1, (k, o) => k.Item2.Z, rdz);
					}
					if (chan.HasScalingKeys)
					{
						var (sdx, sdy, sdz) = GetAnimChannelsXYZ(anim, node.FriendlyName, 2, true);
						CopyKeys(chan.ScalingKeys, k => k.Time, (k, _) => k.Value.X, sdx);
						CopyKeys(chan.ScalingKeys, k => k.Time, (k, _) => k.Value.Y, sdy);
						CopyKeys(chan.ScalingKeys, k => k.Time, (k, _) => k.Value.Z, sdz);
					}
				}
			}

			return anim;
		}

		/// <summary>
		/// Resolves a scene material index. If that material was not imported, the parent is
		/// returned unchanged.
		/// </summary>
		private VSingleLinkable SetMaterial(IEnumerable<MaterialV6> materials, int matIndex, Node node, Guid nodeGuid, int importIndex, VSingleLinkable parent)
		{
			VSingleLinkable newParent = parent;
			if (importedMaterials != null && importedMaterials.TryGetValue(matIndex, out MaterialDesc desc))
			{
				newParent = SetMaterial(materials, desc, node, nodeGuid, importIndex, parent);
			}

			return newParent;
		}

		/// <summary>
		/// Matches existing materials by import index among the GUID's components. It creates one
		/// when none match and creation is on, and fills all of them on creation or update. The
		/// optional name is used in material order, where the material is named after itself rather
		/// than the node.
		/// </summary>
		private VSingleLinkable SetMaterial(IEnumerable<MaterialV6> materials, MaterialDesc matDesc, Node node, Guid nodeGuid, int importIndex, VSingleLinkable parent, string name = null)
		{
			VSingleLinkable newParent = parent;

			List<MaterialV6> targetMats = materials.Where(m => m[ATTRIB_IMPORTINDEX] is int mii && mii == importIndex).ToList();
			bool exactInherit = para.CreateNodes && targetMats.Count == 0;
			if (exactInherit)
			{
				var mtr = parent.AddToOut(new MaterialV6(parent.Site, name ?? node.FriendlyName));
				mtr[ATTRIB_IMPORTRUN] = importRunGuid;
				mtr[ATTRIB_NODEGUID] = nodeGuid;
				mtr[ATTRIB_IMPORTINDEX] = importIndex;
				targetMats.Add(mtr);
			}

			if (targetMats.Count > 0)
			{
				if (exactInherit || para.UpdateNodes)
				{
					MaterialV6 m0 = targetMats[0];
					FillMaterial(m0, matDesc);

					foreach (MaterialV6 m in targetMats)
					{
						if (m0 != m)
							FillMaterial(m, matDesc);

						m.Flash();
						m.Site.NeedSave = true;
					}
				}

				newParent = targetMats[0];
			}

			return newParent;
		}

		/// <summary>
		/// Cameras are matched by GUID only, so every camera component of the node is updated. A
		/// new one is created when none exists and creation is on.
		/// </summary>
		private VLinkable SetCamera(IEnumerable<Camera> cameras, Node node, Assimp.Camera acam, Guid nodeGuid, VSingleLinkable parent)
		{
			VLinkable newParent = parent;
			List<Camera> targets = cameras.ToList();
			bool exactInherit = para.CreateNodes && targets.Count == 0;
			if (exactInherit)
			{
				var cam = parent.AddToOut(new Camera(parent.Site, node.FriendlyName));
				cam[ATTRIB_IMPORTRUN] = importRunGuid;
				cam[ATTRIB_NODEGUID] = nodeGuid;
				targets.Add(cam);
			}

			if (targets.Count > 0)
			{
				if (exactInherit || para.UpdateNodes)
				{
					Camera c0 = targets[0];
					FillCamera(c0, acam);

					foreach (Camera cam in targets)
					{
						if (c0 != cam)
							FillCamera(cam, acam);

						cam.Flash();
						cam.Site.NeedSave = true;
					}
				}

				newParent = targets[0];
			}

			return newParent;
		}

		/// <summary>
		/// Negates Z of position, direction and up, then builds an orthonormal frame from forward
		/// and up. Direction (0,0,1) with up (0,1,0) gives z=(0,0,-1), x=(-1,0,0), y=(0,1,0).
		/// Decomposed with order ZXY, the Y angle becomes pan, X tilt and Z roll.
		/// </summary>
		private void FillCamera(Camera cam, Assimp.Camera acam)
		{
			var pos = new SlimDX.Vector3(acam.Position.X, acam.Position.Y, -acam.Position.Z);

			var z = new SlimDX.Vector3(acam.Direction.X, acam.Direction.Y, -acam.Direction.Z);
			z.Normalize();
			var y = new SlimDX.Vector3(acam.Up.X, acam.Up.Y, -acam.Up.Z);
			y.Normalize();
			var x = SlimDX.Vector3.Cross(y, z);
			x.Normalize();
			y = SlimDX.Vector3.Cross(z, x);
			y.Normalize();
			SlimDX.Matrix m = new SlimDX.Matrix()
			{
				M11 = x.X,
				M12 = x.Y,
				M13 = x.Z,
				M14 = 0,
				M21 = y.X,
				M22 = y.Y,
				M23 = y.Z,
				M24 = 0,
				M31 = z.X,
				M32 = z.Y,
				M33 = z.Z,
				M34 = 0,
				M41 = pos.X,
				M42 = pos.Y,
				M43 = pos.Z,
				M44 = 1.0f,

			};

			SlimDX.Vector3 scale;
			SlimDX.Quaternion rot;
			SlimDX.Vector3 trans;
			PolarDecomposition.Decompose(m, out scale, out rot, out trans);

			float rx, ry, rz;
			bool symm;
			MatrixDecomposition.ExtractEulerAngles(SlimDX.Matrix.RotationQuaternion(rot), Axis.AxisRotationOrder.ZXY, out rx, out ry, out rz, out symm);

			var cvc = cam._View.SelectPreset<Camera.CameraViewPanTiltRoll>();
			cvc.PositionX = trans.X;
			cvc.PositionY = trans.Y;
			cvc.PositionZ = trans.Z;
			cvc.Pan = ry;
			cvc.Tilt = rx;
			cvc.Roll = rz;

			var coc = cam._Projection.SelectPreset<Camera.CameraProjectionFOV>();
			coc.FovAxis = Camera.CameraProjectionFOV.FovAxisType.Horizontal;
			// Assimp gives the field of view in radians; the editor expects degrees.
			coc.Fov = acam.FieldOfview * 180f / (float)Math.PI;
			// Keeps the near plane at least 0.001 after scaling: near 0.0001 with scale 1 becomes
			// 0.001, with scale 100 it stays 0.0001. Far is kept at least ten times near.
			coc.Near = Math.Max(acam.ClipPlaneNear * para.ScaleFactor, 0.001f) / para.ScaleFactor;
			coc.Far = Math.Max(acam.ClipPlaneFar, 10 * coc.Near);
		}
		/// <summary>
		/// Creates a light class matching the Assimp type. Any type besides directional, point and
		/// spot logs an error and returns null, with no light created.
		/// </summary>
		private VLinkable SetLight(IEnumerable<LightsBase> lights, Node node, Assimp.Light alight, Guid nodeGuid, VSingleLinkable parent)
		{
			VLinkable newParent = parent;
			List<LightsBase> targets = lights.ToList();
			bool exactInherit = para.CreateNodes && targets.Count == 0;
			if (exactInherit)
			{
				LightsBase newLight = null;
				switch (alight.LightType)
				{
					case LightSourceType.Directional:
						newLight = new DirectionalLight(parent.Site, node.FriendlyName);
						break;
					case LightSourceType.Point:
						newLight = new PointLight(parent.Site, node.FriendlyName);
						break;
					case LightSourceType.Spot:
						newLight = new SpotLight(parent.Site, node.FriendlyName);
						break;
					default:
						break;
				}

				if (newLight != null)
				{
					var light = parent.AddToOut(newLight);
					light[ATTRIB_IMPORTRUN] = importRunGuid;
					light[ATTRIB_NODEGUID] = nodeGuid;
					targets.Add(light);
				}
				else
				{
					Error(string.Format(SR.E20263, node.FriendlyName, alight.LightType));
					return null;
				}
			}

			if (targets.Count > 0)
			{
				if (exactInherit || para.UpdateNodes)
				{
					LightsBase l0 = targets[0];
					FillLight(l0, alight);

					foreach (LightsBase light in targets)
					{
						if (l0 != light)
							FillLight(light, alight);

						light.Flash();
						light.Site.NeedSave = true;
					}
				}

				newParent = targets[0];
			}

			return newParent;
		}

		/// <summary>
		/// Builds the same frame as FillCamera and copies the colors scaled to 0–255, capped at 255
		/// (1.5 becomes 255). It then sets the angles, position, range and cone fields that fit the
		/// light type. A component of a different light class gets an error instead.
		/// </summary>
		private void FillLight(LightsBase light, Assimp.Light alight)
		{
			var pos = new SlimDX.Vector3(alight.Position.X, alight.Position.Y, -alight.Position.Z);

			var z = new SlimDX.Vector3(alight.Direction.X, alight.Direction.Y, -alight.Direction.Z);
			z.Normalize();
			var y = new SlimDX.Vector3(alight.Up.X, alight.Up.Y, -alight.Up.Z);
			y.Normalize();
			var x = SlimDX.Vector3.Cross(y, z);
			x.Normalize();
			y = SlimDX.Vector3.Cross(z, x);
			y.Normalize();
			SlimDX.Matrix m = new SlimDX.Matrix()
			{
				M11 = x.X,
				M12 = x.Y,
				M13 = x.Z,
				M14 = 0,
				M21 = y.X,
				M22 = y.Y,
				M23 = y.Z,
				M24 = 0,
				M31 = z.X,
				M32 = z.Y,
				M33 = z.Z,
				M34 = 0,
				M41 = pos.X,
				M42 = pos.Y,
				M43 = pos.Z,
				M44 = 1.0f,

			};

			SlimDX.Vector3 scale;
			SlimDX.Quaternion rot;
			SlimDX.Vector3 trans;
			PolarDecomposition.Decompose(m, out scale, out rot, out trans);

			float rx, ry, rz;
			bool symm;
			MatrixDecomposition.ExtractEulerAngles(SlimDX.Matrix.RotationQuaternion(rot), Axis.AxisRotationOrder.ZXY, out rx, out ry, out rz, out symm);

			light.Ambient = System.Drawing.Color.FromArgb(Math.Min(255, (int)(alight.ColorAmbient.R * 255)), Math.Min(255, (int)(alight.ColorAmbient.G * 255)), Math.Min(255, (int)(alight.ColorAmbient.B * 255)));
			light.Diffuse = System.Drawing.Color.FromArgb(Math.Min(255, (int)(alight.ColorDiffuse.R * 255)), Math.Min(255, (int)(alight.ColorDiffuse.G * 255)), Math.Min(255, (int)(alight.ColorDiffuse.B * 255)));
			light.Specular = System.Drawing.Color.FromArgb(Math.Min(255, (int)(alight.ColorSpecular.R * 255)), Math.Min(255, (int)(alight.ColorSpecular.G * 255)), Math.Min(255, (int)(alight.ColorSpecular.B * 255)));

			switch (alight.LightType)
			{
				case LightSourceType.Directional:
					if (light is DirectionalLight dl)
					{
						dl.Yaw = rx;
						dl.Pitch = ry;
						dl.Roll = rz;
					}
					else
						Error(string.Format(SR.E20264, light.Name));
					break;
				case LightSourceType.Point:
					if (light is PointLight pl)
					{
						pl.PositionX = trans.X;
						pl.PositionY = trans.Y;
						pl.PositionZ = trans.Z;

						pl.Range = 1e8f;
					}
					else
						Error(string.Format(SR.E20264, light.Name));
					break;
				case LightSourceType.Spot:
					if (light is SpotLight sl)
					{
						sl.PositionX = trans.X;
						sl.PositionY = trans.Y;
						sl.PositionZ = trans.Z;
						sl.Yaw = rx;
						sl.Pitch = ry;
						sl.Roll = rz;
						// Cone angles are converted from radians to degrees.
						sl.InnerCone = alight.AngleInnerCone * 180 / (float)Math.PI;
						sl.OuterCone = alight.AngleOuterCone * 180 / (float)Math.PI;

						sl.Range = 1e8f;
					}
					else
						Error(string.Format(SR.E20264, light.Name));
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// Only valid meshes are handled. Existing renderers are matched by import index. One
		/// transform is computed from the baking stack and shared by all matched renderers, and the
		/// first renderer becomes the new parent.
		/// </summary>
		private VSingleLinkable SetMesh(IEnumerable<GeoRenderer> meshes, int meshIndex, Node node, Guid nodeGuid, int importIndex, VSingleLinkable parent, List<Matrix4x4> transformationStack = null, bool isInverted = false)
		{
			VSingleLinkable newParent = parent;
			// Prepare the mesh (later)
			if (importedMeshes != null && importedMeshes.TryGetValue(meshIndex, out MeshDesc desc))
			{
				// Find all components
				var targetMeshes = meshes.Where(m => m[ATTRIB_IMPORTINDEX] is int mii && mii == importIndex).ToList();
				bool exactInherit = para.CreateNodes && targetMeshes.Count == 0;
				if (exactInherit)
				{
					var gr = parent.AddToOut(new GeoRenderer(parent.Site, node.FriendlyName));
					gr[ATTRIB_IMPORTRUN] = importRunGuid;
					gr[ATTRIB_NODEGUID] = nodeGuid;
					gr[ATTRIB_IMPORTINDEX] = importIndex;
					targetMeshes.Add(gr);
				}

				if (targetMeshes.Count > 0)
				{
					if (exactInherit || para.UpdateNodes)
					{
						GeoRenderer gr0 = targetMeshes[0];
						Matrix44? m = null;
						if (transformationStack != null)
							m = GetTransformation(transformationStack);
						FillMesh(gr0, desc, m, isInverted);

						foreach (GeoRenderer gr in targetMeshes)
						{
							if (gr0 != gr)
								FillMesh(gr, desc, m, isInverted);

							gr.Flash();
							gr.Site.NeedSave = true;
						}
					}

					newParent = targetMeshes[0];
				}
			}

			return newParent;
		}

		/// <summary>
		/// Multiplies each entry on the left: [S, A, B] gives B*A*S.
		/// </summary>
		private Matrix4x4 GetTransformationAssimp(List<Matrix4x4> ts)
		{
			Matrix4x4 t = Matrix4x4.Identity;

			if (ts != null)
			{
				foreach (var m in ts)
					t = m * t;
			}

			return t;
		}
		/// <summary>
		/// The path's transforms multiplied the same way, each node on the left of its ancestors.
		/// </summary>
		private Matrix4x4 GetTransformationAssimpNode(List<Node> nodes)
		{
			Matrix4x4 t = Matrix4x4.Identity;

			if (nodes != null)
			{
				foreach (var m in nodes)
					t = m.Transform * t;
			}

			return t;
		}
		/// <summary>
		/// Multiplies from the node up through its parents. It is used only for its determinant,
		/// whose sign doesn't depend on the order.
		/// </summary>
		private Matrix4x4 GetTransformationAssimpNode(Node node)
		{
			Matrix4x4 t = Matrix4x4.Identity;

			while (node != null)
			{
				t = node.Transform * t;
				node = node.Parent;
			}

			return t;
		}


		/// <summary>
		/// Converts the stack product into the engine matrix with the same transposition as
		/// FillTransformation: the first Assimp column becomes row i, and so on.
		/// </summary>
		private Matrix44 GetTransformation(List<Matrix4x4> ts)
		{
			Matrix44 t = Matrix44.Identity;

			if (ts != null)
			{
				var m = GetTransformationAssimp(ts);
				t.i.x = m.A1;
				t.i.y = m.B1;
				t.i.z = m.C1;
				t.i.w = m.D1;

				t.j.x = m.A2;
				t.j.y = m.B2;
				t.j.z = m.C2;
				t.j.w = m.D2;

				t.k.x = m.A3;
				t.k.y = m.B3;
				t.k.z = m.C3;
				t.k.w = m.D3;

				t.l.x = m.A4;
				t.l.y = m.B4;
				t.l.z = m.C4;
				t.l.w = m.D4;
			}

			return t;
		}

		/// <summary>
		/// Only renderers that load a mesh file are merged, in groups sharing the same file URI.
		/// </summary>
		private void MergeSubsets(List<GeoRenderer> meshes)
		{
			if (meshes != null && meshes.Count > 1)
			{
				var ms = meshes.Where((m) => m.GeometryProperty.Value is PgMeshLoader).GroupBy((m) => (m.GeometryProperty.Value as PgMeshLoader).File);
				foreach (var meshGroup in ms)
				{
					MergeSubsetsSameVZM(meshGroup);
				}
			}
		}

		/// <summary>
		/// Renderers of one mesh file are grouped by the source of their first link. Each group
		/// gets merge group 1, 2, … in order. Each renderer's transform moves into its instance's
		/// baked transform and the renderer is reset; every renderer after the first in a group is
		/// disposed. For r1 and r2 under M and r3 under N: r1 and r2 get group 1 and r2 is removed,
		/// r3 gets group 2.
		/// </summary>
		private void MergeSubsetsSameVZM(IEnumerable<GeoRenderer> meshes)
		{
			int mergeGroup = 1;

			if (meshes != null && meshes.Count() > 1)
			{
				var targets = meshes.GroupBy(m => (m.Links.Count > 0) ? m.Links[0].Source : null);

				// Collect all mesh + useage instances for later use
				var allMeshInstances = new List<MeshDesc.InstanceDesc>();
				foreach (var m in importedMeshes)
					allMeshInstances.AddRange(m.Value.Instances);

				foreach (var meshes2 in targets)
				{
					bool first = false;
					foreach (GeoRenderer m in meshes2)
					{
						var md = allMeshInstances.FirstOrDefault(ii => ii.UsedByGeos.Contains(m));
						if (md != null)
						{
							md.MergeGroup = mergeGroup;
							// From an axis transform only the position is kept; a matrix transform
							// is kept whole.
							if (m.Transform.Value is PgTransformationAxis a)
								md.ImportTransformation = Matrix44.Translation(a.PositionX, a.PositionY, a.PositionZ);
							else if (m.Transform.Value is PgTransformationMatrix mtx)
							{
								var matrix = mtx.Matrix;
								md.ImportTransformation = Matrix44.FromSlim(ref matrix);
							}
							m.SetPresetTransform<PgTransformationBase>(true);
						}

						if (first)
						{

							md.UsedByGeos.Remove(m);
							m.Dispose();
						}
						else
							first = true;
					}
					mergeGroup++;
				}
			}
		}

		/// <summary>
		/// A material without a name gets its index with three digits, for example "Material007"
		/// for index 7.
		/// </summary>
		[Localizable(false)]
		private string GetMaterialName(int i)
		{
			Material m = scene.Materials[i];
			if (m == null)
				return "<NULL>";
			if (!m.HasName)
				return string.Format("Material{0:000}", i);
			else
				return m.Name;
		}

		/// <summary>
		/// A blank mesh name gets its index with three digits, for example "Mesh007".
		/// </summary>
		[Localizable(false)]
		private string GetMeshName(int i)
		{
			Mesh m = scene.Meshes[i];
			if (m == null)
				return "<NULL>";
			var name = m.Name;
			if (string.IsNullOrWhiteSpace(name))
				return string.Format("Mesh{0:000}", i);
			else
				return name;
		}

		/// <summary>
		/// Places the mesh file in the run's subdirectory of the geometry pool with a ".vzm"
		/// extension. Every "../" in the name is removed, so the file stays inside that
		/// subdirectory.
		/// </summary>
		private Uri GetMeshUri(int index, int count)
		{
			string name = count == 1 ? basename : string.Format("{0}{1}", index, count);

			// Fix for cases where a the base filename is something like “../Card_1”
			name = Path.Combine(para.SubDirectory, name.Replace("../", ""));
			return Zalrafen.Kernel.IO.ZalrafenProjectSchemeManager.GetUri(DataPoolEx.Geometries, name + ".vzm");
		}

		/// <summary>
		/// The field is cleared before disposing, so a second call finds nothing to release.
		/// </summary>
		public override void Dispose()
		{
			AssimpContext c = context;
			context = null;

			if (c != null && !(c.IsDisposed))
			{
				c.Dispose();
			}
		}
	}
}
