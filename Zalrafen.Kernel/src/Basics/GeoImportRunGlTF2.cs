/*
 * Imports a glTF 2.0 scene, either JSON text or the binary GLB container, into the component tree
 * below a given linkable. The constructor restores or creates the GUIDs that tag imported
 * components, opens the source stream and runs DoImport, then hands the GUIDs back through
 * ImportRunData so a later run updates the same components instead of adding new ones. DoImport
 * goes in a fixed order: GLB chunk split, JSON parse, version and extension checks, parent table,
 * materials, skins and rig files, scene hierarchies with axes, animations, cameras and renderers,
 * animation cleanup, and finally ImportGeometries. Buffers are loaded and pinned on first use by
 * GetBuffer and unpinned in Dispose, and Accessor reads typed values from them while mirroring Z.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Zalrafen.FileFormat;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;
using Zalrafen.Utilities;
using Matrix = SlimDX.Matrix;
using Quaternion = SlimDX.Quaternion;
using Vector3 = SlimDX.Vector3;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;

namespace Zalrafen.Basics
{
	internal partial class GeoImportRunGlTF2 : GeoImportRunBase, IDisposable
	{
		/// <summary>
		/// Maps string keys to component GUIDs: a node index as text ("5"), "m" plus a material
		/// index, or "r" plus a skin index, so the three kinds never collide. The same dictionary
		/// object travels in and out through ImportRunData.
		/// </summary>
		private Dictionary<string, Guid> nodeGuids;
		/// <summary>
		/// Source stream. After ReadGLB it is replaced by a MemoryStream over the JSON chunk, so
		/// the JSON parse in DoImport is the same for .gltf and .glb files.
		/// </summary>
		private Stream stream;
		/// <summary>
		/// Binary GLB chunks in file order; GetBuffer uses the glTF buffer index directly as an
		/// index into this list when a buffer has no "uri".
		/// </summary>
		private List<byte[]> glbChunks;
		/// <summary>
		/// Distinct material keys sorted so that BLEND materials come after the others; stays null
		/// unless ImportMaterials ran with SortSubsetsBy set to Material, and BuildSceneTree then
		/// falls back to a single unfiltered pass.
		/// </summary>
		private List<int> materialOrder;
		private string basename;
		private IDictionary<string, object> glTFRoot;
		/// <summary>
		/// Parent node index for every glTF node, -1 for nodes that no node lists as a child.
		/// Filled by BuildHelpers before skins are read, and used by MergeSkins, SiftUpUsedNodes,
		/// FindCommonRoots, GetAnchorForSkinRoot and BuildSkeleton.
		/// </summary>
		private List<int> parents;

		/// <summary>
		/// Groups every mesh instance by its MeshType flag combination, so primitives with the same
		/// vertex layout share one GeometryDesc and its subset lists.
		/// </summary>
		private Dictionary<MeshType, GeometryDesc> Geometries=new Dictionary<MeshType, GeometryDesc>();
		/// <summary>
		/// Every MeshInstance that ended up with a renderer, in the order AddMeshInstance saw them.
		/// </summary>
		private List<MeshInstance> Instances=new List<MeshInstance>();
		/// <summary>
		/// Cache of loaded buffer bytes keyed by glTF buffer index; entries stay pinned from their
		/// first GetBuffer call until Dispose.
		/// </summary>
		private Dictionary<int, PinnedBuffer> buffers=new Dictionary<int, PinnedBuffer>();
		/// <summary>
		/// Distinct parsed materials keyed by the glTF index of the first material with that
		/// definition; with OptimizeMergeMaterials, later equal materials add no entry.
		/// </summary>
		private Dictionary<int, GLTFMaterial> materialDefs=new Dictionary<int, GLTFMaterial>();
		/// <summary>
		/// Indexed by glTF material index, holding the key into materialDefs. With merging,
		/// materials 0, 1, 2 where 2 equals 0 give [0, 1, 0].
		/// </summary>
		private List<int> materialMap=new List<int>();
		/// <summary>
		/// Image source index to the URI it was written to, so an image shared by several textures
		/// or materials is copied only once.
		/// </summary>
		private Dictionary<int, Uri> importedTextures=new Dictionary<int, Uri>();
		/// <summary>
		/// Skin index that MergeSkins folded into another skin, mapped to the skin that absorbed
		/// it; BuildSkeleton and BuildHierarchy resolve skin references through it.
		/// </summary>
		private Dictionary<int, int> skinMap=new Dictionary<int, int>();
		/// <summary>
		/// For a merged skin, position s in its own joint list mapped to the position of the same
		/// joint in the absorbing skin's list.
		/// </summary>
		private Dictionary<int, List<int>> skinJointsMap=new Dictionary<int, List<int>>();
		/// <summary>
		/// Inverse bind matrices per skin index, already converted by Accessor.GetMatrix;
		/// MergeSkins appends to these lists in place.
		/// </summary>
		private Dictionary<int, List<Matrix>> skinInverseBinds=new Dictionary<int, List<Matrix>>();
		/// <summary>
		/// Node index to the Axis created for it by SetTransform. Key -1 holds the parent of the
		/// current hierarchy pass, so walks up the parent chain in GetAnchorForSkinRoot stop there
		/// at the latest.
		/// </summary>
		private Dictionary<int, VSingleLinkable> nodeToAxis=new Dictionary<int, VSingleLinkable>();
		private Dictionary<int, GeoAnimationRig> animRigs=new Dictionary<int, GeoAnimationRig>();
		/// <summary>
		/// Per rig, the parent of its single common root node, or -1 when the joints and skinned
		/// meshes span several roots.
		/// </summary>
		private Dictionary<int, int> skinRoots=new Dictionary<int, int>();
		/// <summary>
		/// Per rig, the animation slices with their time ranges, used when BuildHierarchy binds
		/// slice names and progress keys.
		/// </summary>
		private Dictionary<int, List<sAnimRigSlice>> animRigSlices=new Dictionary<int, List<sAnimRigSlice>>();

		/// <summary>
		/// Runs the whole import in the constructor. Errors are reported through Error and make it
		/// return early, leaving importRunData untouched when the parameters or the source file are
		/// unusable.
		/// </summary>
		public GeoImportRunGlTF2(GeoImportPara para, VRenderer renderer, VSingleLinkable linkable, ImportRunData importRunData)
		{
			// Carries over the GUIDs from a previous run of the same import so
			// FindImportedNodesByGuid and the tag lookups find the components created back then.
			if(importRunData!=null)
			{
				importRunGuid=importRunData.importRunGuid;
				nodeGuids=importRunData.nodeGuids;
				scaleNodeGuid=importRunData.scaleNodeGuid;
				animNodeGuid=importRunData.animNodeGuid;
			}

			this.para=para;
			this.renderer=renderer;
			rootLinkable=linkable;

			// A first run gets fresh GUIDs; each of these three is created only when no earlier
			// value was passed in.
			if(importRunGuid==Guid.Empty)
				importRunGuid=Guid.NewGuid();

			if(scaleNodeGuid==Guid.Empty)
				scaleNodeGuid=Guid.NewGuid();

			if(animNodeGuid==Guid.Empty)
				animNodeGuid=Guid.NewGuid();

			if(nodeGuids==null)
				nodeGuids=new Dictionary<string, Guid>();

			if(this.para==null||this.renderer==null||rootLinkable==null)
			{
				Error("Invalid parameter");
				return;
			}

			// The default subdirectory contains the run GUID, e.g. "Imported_Robot_" plus that
			// GUID for Robot.gltf, so two separate imports of the same file do not write their
			// rigs and textures over each other.
			if(String.IsNullOrWhiteSpace(para.SubDirectory))
				para.SubDirectory="Imported_"+Path.GetFileNameWithoutExtension(para.SourceFile.AbsolutePath)+"_"+importRunGuid;

			try
			{
				stream=renderer.UriManager.GetReadStream(this.para.SourceFile);
				if(stream==null)
					throw new FileNotFoundException(stream.ToString());
			}
			catch(Exception ex)
			{
				Error(ex, "Can't open file {0}", stream);
				return;
			}

			// Only a warning; the import continues, and BuildHierarchy skips per-node axes (and
			// with them SetAnimation) when transformations are baked.
			if(para.BakeTransformations&&para.ImportAnimations)
				Warning("Can't import animations when transformations are baked.");

			try
			{
				// Both update scopes are closed in the finally block, so an exception inside
				// DoImport cannot leave the site or the component list in update mode.
				rootLinkable.Site.BeginUpdate();
				rootLinkable.Parent.Components.BeginUpdate();

				// Interactive runs go through a progress dialog; in testing mode DoImport is
				// called directly with no progress worker, which is why every progress report
				// inside it checks pw for null.
				if(!UserStartupOptions.Testing)
					ProgressWorker<bool, bool>.Run((System.Windows.Forms.IWin32Window)Global.GLOBALBRIDGE, "Geometry Import", "Importing...", null, null, 100, true, false, (pw, a) => DoImport(pw, a));
				else
				{
					VLog.Info("Import Test: ", "Importing "+para.SourceFile.ToString());
					DoImport(null, false);
				}
			}
			finally
			{
				rootLinkable.Site.EndUpdate();
				rootLinkable.Parent.Components.EndUpdate();
			}

			// Hands back the GUIDs and the node GUID map, including entries added during this run,
			// so a repeated import reuses them.
			if(importRunData!=null)
			{
				importRunData.importRunGuid=importRunGuid;
				importRunData.nodeGuids=nodeGuids;
				importRunData.scaleNodeGuid=scaleNodeGuid;
				importRunData.animNodeGuid=animNodeGuid;
			}
		}

		/// <summary>
		/// Releases every pinned buffer handle; byte pointers handed out by GetBuffer, including
		/// those held by Accessor values, must not be used after this.
		/// </summary>
		public override void Dispose()
		{
			foreach(var b in buffers)
				b.Value.Unpin();
		}

		/// <summary>
		/// Returns false at the first fatal problem after reporting it. Every later step depends on
		/// glTFRoot and on the helper tables built earlier, so the order of the stages below must
		/// be kept.
		/// </summary>
		private bool DoImport(IProgressWorker pw, bool a)
		{
			basename=para.BaseName;

			if(String.IsNullOrWhiteSpace(basename))
				basename=Path.GetFileNameWithoutExtension(para.SourceFile.AbsolutePath);

			// The extension is compared in lower case, so ".GLB" also takes the binary path; any
			// other extension is read as JSON text.
			var ext=Path.GetExtension(para.SourceFile.AbsolutePath).ToLower();
			if(ext==".glb")
			{
				if(pw!=null)
					pw.ReportProgress(0, "Reading GLB file...");
				if(!ReadGLB())
					return false;
			}

			if(pw!=null)
				pw.ReportProgress(0, "Parsing glTF file...");
			try
			{
				// Disposing the reader also closes the stream, which is read exactly once here.
				using(var sr=new StreamReader(stream, Encoding.UTF8))
				{
					var txt=sr.ReadToEnd();
					glTFRoot=fastJSON.JSON.Instance.Parse(txt) as IDictionary<string, object>;
				}

				if(glTFRoot==null)
				{
					Error("Not a valid glTF file");
					return false;
				}
			}
			catch
			{
				Error("Not a valid glTF file");
				return false;
			}

			try
			{
				// The importer supports 2.0. A minVersion takes precedence: "2.1" is rejected
				// because its minor part exceeds 0. Without it only the major part of "version" is
				// checked, so "2.5" passes and "3.0" fails.
				int MaxVersionMajor=2, MaxVersionMinor=0;
				var assetObj=(IDictionary<string, object>)glTFRoot["asset"];

				if(assetObj.ContainsKey("minVersion"))
				{
					(int major, int minor)=ParseVersion(assetObj["minVersion"] as string);

					if(major<0)
					{
						Error("Malformed minVersion tag");
						return false;
					}

					if(major>MaxVersionMajor||(major==MaxVersionMajor&&minor>MaxVersionMinor))
					{
						Error($"Unsupported minimum glTF version {major}.{minor}, importer is {MaxVersionMajor}.{MaxVersionMinor}");
						return false;
					}

				}
				else if(assetObj.ContainsKey("version"))
				{
					(int major, int minor)=ParseVersion(assetObj["version"] as string);

					if(major<0)
					{
						Error("Malformed version tag");
						return false;
					}
					if(major!=MaxVersionMajor)
					{
						Error($"Unsupported glTF version {major}.{minor}, can only import {MaxVersionMajor}.x");
						return false;
					}
				}
				else
				{
					Error("Missing version tag");
					return false;
				}
			}
			catch
			{
				Error("No valid glTF file");
				return false;
			}
			try
			{
				// Required extensions that are not in the handled list abort the import, while
				// unknown extensions that are merely used only produce a warning below.
				if(glTFRoot.ContainsKey("extensionsRequired"))
				{
					var extUsed=((IList<object>)glTFRoot["extensionsRequired"]).OfType<string>().ToList();
					extUsed.RemoveAll(e => e=="KHR_materials_pbrSpecularGlossiness"
										   ||e=="KHR_materials_unlit"||e=="KHR_texture_transform"
										   ||e=="KHR_blend"||e=="MSFT_texture_dds");
					var t=String.Join(", ", extUsed);
					if(!String.IsNullOrEmpty(t))
					{
						Error("Unsupported glTF2 extension(s): "+t);
						return false;
					}
				}
				if(glTFRoot.ContainsKey("extensionsUsed"))
				{
					var extUsed=((IList<object>)glTFRoot["extensionsUsed"]).OfType<string>().ToList();
					extUsed.RemoveAll(e => e=="KHR_materials_pbrSpecularGlossiness"
										   ||e=="KHR_materials_unlit"||e=="KHR_texture_transform"
										   ||e=="KHR_blend"||e=="MSFT_texture_dds");
					var t=String.Join(", ", extUsed);
					if(!String.IsNullOrEmpty(t))
					{
						Warning("Ignoring unsupported glTF2 extension(s): "+t);
					}
				}

				if(pw!=null)
					pw.ReportProgress(5, "Preparing...");
				// The parent table must exist before MergeSkins and BuildSkeleton walk node
				// ancestry.
				if(!BuildHelpers())
					return false;

				if(pw!=null)
					pw.ReportProgress(10, "Importing materials...");
				// Materials must be parsed before the scenes, because BuildHierarchy reads
				// materialMap and materialOrder while filtering and naming material nodes.
				if(para.ImportMaterials)
					ImportMaterials();

				if(para.ImportAnimationRigs&&glTFRoot.ContainsKey("skins"))
				{
					if(pw!=null)
						pw.ReportProgress(30, "Importing skins...");
					var skins=(IList<object>)glTFRoot["skins"];

					// Inverse bind matrices for all skins are read first, because MergeSkins
					// compares and extends these lists before any rig is written.
					for(int sn=0; sn<skins.Count; sn++)
					{
						var skin=(IDictionary<string, object>)skins[sn];

						var accessor=new Accessor();
						int an=GetJsonInt(skin, "inverseBindMatrices", -1);
						if(an>=0)
						{
							accessor=new Accessor(this, an, Matrix.Identity);

							int ct=accessor.Count;
							var lm=new List<Matrix>();
							for(int i=0; i<ct; i++)
							{
								var m=accessor.GetMatrix();
								lm.Add(m);
							}
							skinInverseBinds[sn]=lm;
						}
					}
					if(para.OptimizeMergeAnimationRigs)
						MergeSkins();

					// Skins absorbed by MergeSkins are null in the list by now, and BuildSkeleton
					// returns at once for them.
					for(int sn=0; sn<skins.Count; sn++)
						BuildSkeleton(sn, (IDictionary<string, object>)skins[sn], rootLinkable);
				}

				if(glTFRoot.ContainsKey("scenes"))
				{
					if(pw!=null)
						pw.ReportProgress(40, "Importing scenes...");

					var scenes=glTFRoot["scenes"] as IList<object>;
					// The default scene is honoured only when there are several scenes. With three
					// scenes and "scene": 1, the axes of scenes 0 and 2 are blocked when
					// UpdateNodes is set.
					int enableScene=scenes.Count>1&&glTFRoot.ContainsKey("scene") ? Convert.ToInt32(glTFRoot["scene"])
																				  : 0;

					for(int i=0; i<scenes.Count; i++)
					{
						var c=BuildSceneTree(i);
						if(c!=null&&para.UpdateNodes)
							c.Blocked=i!=enableScene;
					}
				}

				// Runs after the scene trees, because the animations it cleans are created while
				// building them.
				if(para.ImportAnimations&&para.OptimizeCleanAnimations)
				{
					if(pw!=null)
						pw.ReportProgress(45, "Cleaning up animations...");
					CleanUpAnimations();
				}

				if(pw!=null)
					pw.ReportProgress(50, "Importing meshes...");
				// Geometry comes last so that every MeshInstance, subset and renderer has been
				// registered by the scene passes.
				ImportGeometries();
			}
			catch(Exception ex)
			{
				Error(ex, "Could not read glTF file");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns the JSON "name" when it is a string, else the default name, with the index
		/// appended when one is given: no name, "Mesh", 3 gives "Mesh 3"; index -1 gives "Mesh".
		/// </summary>
		private static string MakeName(IDictionary<string, object> obj, string defaultName, int index=-1)
		{
			obj.TryGetValue("name", out var name);

			if(!(name is string s))
			{
				if(index<0)
					return defaultName;
				else
					s=$"{defaultName} {index}";
			}
			return s;
		}
		/// <summary>
		/// Returns the value only when it has exactly type T; a present value of another type
		/// yields the default just like a missing key.
		/// </summary>
		private static T GetJsonProp<T>(IDictionary<string, object> obj, string name, T def=default)
		{
			if(obj!=null&&obj.TryGetValue(name, out var v)&&v is T)
				return (T)v;
			return def;
		}
		/// <summary>
		/// Accepts any value Convert.ToInt32 can convert, so numbers parsed as long or double both
		/// work; a non-numeric value throws.
		/// </summary>
		private static int GetJsonInt(IDictionary<string, object> obj, string name, int def=0)
		{
			if(obj!=null&&obj.TryGetValue(name, out var v))
				return Convert.ToInt32(v);
			return def;
		}
		private static float GetJsonFloat(IDictionary<string, object> obj, [System.ComponentModel.Localizable(false)] string name, float def=0f)
		{
			if(obj!=null&&obj.TryGetValue(name, out var v))
				return Convert.ToSingle(v);
			return def;
		}
		/// <summary>
		/// Expects at least three list elements; a value that is not a list yields the default.
		/// </summary>
		private static Zalrafen.Kernel.Engine.Vector3 GetJsonVec3(IDictionary<string, object> obj, string name, Zalrafen.Kernel.Engine.Vector3 def)
		{
			if(obj!=null&&obj.TryGetValue(name, out var v))
				if(v is IList<object> l)
					return new Zalrafen.Kernel.Engine.Vector3(Convert.ToSingle(l[0]), Convert.ToSingle(l[1]), Convert.ToSingle(l[2]));
			return def;
		}
		private static Vector4 GetJsonVec4(IDictionary<string, object> obj, string name, Vector4 def)
		{
			if(obj!=null&&obj.TryGetValue(name, out var v))
				if(v is IList<object> l)
					return new Vector4(Convert.ToSingle(l[0]), Convert.ToSingle(l[1]),
									   Convert.ToSingle(l[2]), Convert.ToSingle(l[3]));
			return def;
		}
		/// <summary>
		/// Looks up obj["extensions"][name] and returns null when the object, the extensions block
		/// or the named entry is missing or not an object.
		/// </summary>
		private static IDictionary<string, object> GetExtension(IDictionary<string, object> obj, string name)
		{
			if(obj==null)
				return null;

			obj.TryGetValue("extensions", out var ext);
			object v=null;
			(ext as IDictionary<string, object>)?.TryGetValue(name, out v);
			return v as IDictionary<string, object>;
		}
		/// <summary>
		/// Creates and remembers a GUID on first request, so the same key yields the same GUID for
		/// the rest of this run and, through ImportRunData, in later runs.
		/// </summary>
		private Guid GetNodeGuidInt(string id)
		{
			if(!nodeGuids.TryGetValue(id, out var g))
			{
				g=Guid.NewGuid();
				nodeGuids[id]=g;
			}

			return g;
		}
		private Guid GetNodeGuid(int nn)
		{
			return GetNodeGuidInt(nn.ToString());
		}
		private Guid GetMaterialGuid(int mn)
		{
			return GetNodeGuidInt("m"+mn);
		}
		private Guid GetAnimRigGuid(int mn)
		{
			return GetNodeGuidInt("r"+mn);
		}
		private IDictionary<string, object> GetNode(int nn)
		{
			var nodes=(IList<object>)glTFRoot["nodes"];
			return (IDictionary<string, object>)nodes[nn];
		}
		/// <summary>
		/// Creates the linkable and stamps custom tags 2 and 3 with the run GUID and the item GUID;
		/// BuildSkeleton reads the same two tags back to recognise its rig.
		/// </summary>
		private T NewLinkable<T>(string name, in Guid guid) where T:VLinkable
		{
			var r=(T)Activator.CreateInstance(typeof(T), rootLinkable.Site, name);
			((VComponent)r)[2]=importRunGuid;
			((VComponent)r)[3]=guid;
			return r;
		}
		/// <summary>
		/// Additionally stores the index in tag 4; BuildSceneTree uses this to tell the scene axes
		/// apart, since they all share scaleNodeGuid.
		/// </summary>
		private T NewLinkable<T>(string name, in Guid guid, int index) where T:VLinkable
		{
			var r=NewLinkable<T>(name, guid);
			((VComponent)r)[4]=index;
			return r;
		}
		/// <summary>
		/// Takes the first "digits.digits" match anywhere in the string: "2.0" gives (2, 0). Null
		/// or a string without such a pair gives (-1, -1), which callers treat as malformed.
		/// </summary>
		private static (int, int) ParseVersion(string ver)
		{
			if(ver==null)
				return (-1, -1);

			var match=Regex.Match(ver, @"(\d+)\.(\d+)");
			if(match.Success)
			{
				return (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
			}
			return (-1, -1);
		}
		/// <summary>
		/// Negates Z to mirror glTF's right-handed space into the left-handed convention used here:
		/// [1, 2, 3] becomes (1, 2, -3). Every position, direction and matrix read in this class
		/// applies the same mirror.
		/// </summary>
		private static Vector3 GetTranslation(IList<object> trans)
		{
			if(trans==null)
				return Vector3.Zero;
			return new Vector3(Convert.ToSingle(trans[0]), Convert.ToSingle(trans[1]), -Convert.ToSingle(trans[2]));
		}
		private static Vector3 GetScale(IList<object> scale)
		{
			if(scale==null)
				return new Vector3(1,1,1);
			return new Vector3(Convert.ToSingle(scale[0]), Convert.ToSingle(scale[1]), Convert.ToSingle(scale[2]));
		}
		/// <summary>
		/// Mirroring across the Z plane turns quaternion (x, y, z, w) into (-x, -y, z, w), keeping
		/// the rotation consistent with the negated Z positions.
		/// </summary>
		private static Quaternion GetRotation(IList<object> rot)
		{
			if(rot==null)
				return Quaternion.Identity;
			return new Quaternion(-Convert.ToSingle(rot[0]), -Convert.ToSingle(rot[1]),
								   Convert.ToSingle(rot[2]), Convert.ToSingle(rot[3]));
		}
		/// <summary>
		/// glTF stores matrices column-major; reading them in order into M11..M44 gives the
		/// transposed, row-vector layout this code multiplies with. Each entry where exactly one of
		/// row or column is the third is negated, which is the Z mirror applied on both sides.
		/// </summary>
		private static Matrix GetMatrix(IList<object> mtx)
		{
			if(mtx!=null)
				return new Matrix {
					M11=Convert.ToSingle(mtx[0]), M12=Convert.ToSingle(mtx[1]), M13= -Convert.ToSingle(mtx[2]), M14=Convert.ToSingle(mtx[3]),
					M21=Convert.ToSingle(mtx[4]), M22=Convert.ToSingle(mtx[5]), M23= -Convert.ToSingle(mtx[6]), M24=Convert.ToSingle(mtx[7]),
					M31= -Convert.ToSingle(mtx[8]), M32= -Convert.ToSingle(mtx[9]), M33=Convert.ToSingle(mtx[10]), M34= -Convert.ToSingle(mtx[11]),
					M41=Convert.ToSingle(mtx[12]), M42=Convert.ToSingle(mtx[13]), M43= -Convert.ToSingle(mtx[14]), M44=Convert.ToSingle(mtx[15]),
				};
			return Matrix.Identity;
		}
		/// <summary>
		/// A "matrix" property wins over TRS. For TRS the row-vector product S*R*T applies scale
		/// first, then rotation, then translation, as glTF defines.
		/// </summary>
		private static Matrix GetMatrixFromNode(IDictionary<string, object> node)
		{
			if(GetJsonProp<IList<object>>(node, "matrix")is IList<object> list)
			{
				return GetMatrix(list);
			}

			// Process TRS:  M=SRT
			var tra=GetJsonProp<IList<object>>(node, "translation");
			var rot=GetJsonProp<IList<object>>(node, "rotation");
			var scl=GetJsonProp<IList<object>>(node, "scale");

			var T=Matrix.Translation(GetTranslation(tra));
			var R=Matrix.RotationQuaternion(GetRotation(rot));
			var S=Matrix.Scaling(GetScale(scl));

			var m=Matrix.Multiply(S, R);
			m=Matrix.Multiply(m, T);
			return m;
		}
		/// <summary>
		/// Builds the combined topology and attribute flags for a primitive. A missing "mode" means
		/// triangles, fans map to PT_Polygon, and both JOINTS_0 and WEIGHTS_0 set C_Skin.
		/// Attributes not listed, such as TEXCOORD_2 or COLOR_1, add nothing.
		/// </summary>
		private static MeshType GetMeshType(IDictionary<string, object> prim)
		{
			var topo=MeshType.PT_Point;

			var ptype=(int)GLTFPrimType.Triangles;
			if(prim.TryGetValue("mode", out var v))
				ptype=Convert.ToInt32(v);

			switch((GLTFPrimType)ptype)
			{
				case GLTFPrimType.Points:
					topo|=MeshType.PT_Point;
					break;

				case GLTFPrimType.Lines:
					topo|=MeshType.PT_Line;
					break;

				case GLTFPrimType.LineLoop:
					topo|=MeshType.PT_LineLoop;
					break;

				case GLTFPrimType.LineStrip:
					topo|=MeshType.PT_LineStrip;
					break;

				case GLTFPrimType.Triangles:
					topo|=MeshType.PT_Triangle;
					break;

				case GLTFPrimType.TriangleStrip:
					topo|=MeshType.PT_TriangleStrip;
					break;

				case GLTFPrimType.TriangleFan:
					topo|=MeshType.PT_Polygon;
					break;
			}

			var attr=(IDictionary<string, object>)prim["attributes"];
			foreach(var v2 in attr)
			{
				switch(v2.Key)
				{
					case "POSITION":
						topo|=MeshType.C_Vertices|MeshType.C_Faces;
						break;

					case "NORMAL":
						topo|=MeshType.C_Normals;
						break;

					case "TANGENT":
						topo|=MeshType.C_TangentBasis;
						break;

					case "TEXCOORD_0":
						topo|=MeshType.C_Texture0;
						break;

					case "TEXCOORD_1":
						topo|=MeshType.C_Texture1;
						break;

					case "COLOR_0":
						topo|=MeshType.C_Color;
						break;

					case "JOINTS_0":
						topo|=MeshType.C_Skin;
						break;

					case "WEIGHTS_0":
						topo|=MeshType.C_Skin;
						break;
				}
			}

			return topo;
		}
		/// <summary>
		/// Translates a glTF blend equation into this engine's numeric operation code; any value
		/// not listed yields 1, the same code as Add.
		/// </summary>
		private static int GetBlendOperation(GLTFBlendEquation eq)
		{
			switch(eq)
			{
				case GLTFBlendEquation.Add: return 1;
				case GLTFBlendEquation.Subtract: return 2;
				case GLTFBlendEquation.RevSubtract: return 3;
				case GLTFBlendEquation.Min: return 4;
				case GLTFBlendEquation.Max: return 4;
			}
			return 1;
		}
		/// <summary>
		/// Translates a glTF blend factor into this engine's numeric argument code; unknown factors
		/// yield 1, the code for Zero.
		/// </summary>
		private static int GetBlendArgument(GLTFBlendFactor fac)
		{
			switch(fac)
			{
				case GLTFBlendFactor.Zero: return 1;
				case GLTFBlendFactor.One: return 2;
				case GLTFBlendFactor.SrcColor: return 3;
				case GLTFBlendFactor.InvSrcColor: return 4;
				case GLTFBlendFactor.SrcAlpha: return 5;
				case GLTFBlendFactor.InvSrcAlpha: return 6;
				case GLTFBlendFactor.DstAlpha: return 7;
				case GLTFBlendFactor.InvDstAlpha: return 8;
				case GLTFBlendFactor.DstColor: return 9;
				case GLTFBlendFactor.InvDstColor: return 10;
			}
			return 1;
		}

		/// <summary>
		/// Finds this scene's axis among the nodes to update, matching scaleNodeGuid plus the scene
		/// index, or creates it when creation is allowed. Returns null when neither applies, so the
		/// scene is skipped.
		/// </summary>
		private VLinkable BuildSceneTree(int index)
		{
			try
			{
				var scenes=(IList<object>)glTFRoot["scenes"];
				var scene=(IDictionary<string, object>)scenes[index];

				var axis=FindImportedNodesByGuid<Axis>(para.NodesToUpdate, rootLinkable, scaleNodeGuid, index).FirstOrDefault();
				bool updateNode=para.UpdateNodes;

				if(axis==null&&para.CreateNodes)
				{
					axis=rootLinkable.AddToOut(NewLinkable<Axis>(MakeName(scene, "Scene", index), scaleNodeGuid, index));
					updateNode=true;
				}

				if(axis==null)
					return null;

				// The scale factor is written only on a newly created axis or when updating is
				// requested, so a user's change to an existing axis survives a plain re-import.
				if(updateNode)
					axis.ScalingFactorAll=para.ScaleFactor;

				// Material ordering splits the build into passes: first transforms and cameras
				// without meshes, then meshes without a material, then one pass per material, each
				// under its own material node in sorted order.
				if(para.SortSubsetsBy==GeometryImportBase.SubsetOrder.Material&&materialOrder!=null)
				{
					BuildHierarchy(scene, axis, BHFilter.NonMeshes);
					BuildHierarchy(scene, axis, BHFilter.NoMaterial);
					for(int i=0; i<materialOrder.Count; i++)
						BuildHierarchy(scene, axis, BHFilter.Material, materialOrder[i]);
				}
				else
					BuildHierarchy(scene, axis, BHFilter.All);

				return axis;
			}
			catch(Exception ex)
			{
				Error(ex, "Can't import scene {0}", index);
				return null;
			}
		}
		/// <summary>
		/// Merges skins driven by the same set of animations. Each skin's node set is its joints
		/// plus all their ancestors; anibinds records which animations target any node in that set.
		/// Two skins with equal sets, including two skins no animation touches, are merged when
		/// both have inverse bind matrices. The absorbed skin becomes null and is recorded in
		/// skinMap and skinJointsMap.
		/// </summary>
		private void MergeSkins()
		{
			if(!glTFRoot.ContainsKey("animations"))
				return;

			var skins=(IList<object>)glTFRoot["skins"];
			var anims=(IList<object>)glTFRoot["animations"];

			var anibinds=new List<HashSet<int>>();
			var skinnodes=new List<List<int>>();
			var nodesets=new List<HashSet<int>>();

			for(int sn=0; sn<skins.Count; sn++)
			{
				var skin=(IDictionary<string, object>)skins[sn];
				var cj=((skin["joints"] as IList<object>).Select(ch => Convert.ToInt32(ch))).ToList();
				var ns=new HashSet<int>();
				// Adds each joint and every ancestor up to a root, since animating a parent also
				// moves the joints below it.
				foreach(var j in cj)
				{
					int t=j;
					while(t>=0)
					{
						ns.Add(t);
						t=parents[t];
					}
				}
				skinnodes.Add(cj);
				nodesets.Add(ns);
				anibinds.Add(new HashSet<int>());
			}

			for(int ai=0; ai<anims.Count; ai++)
			{
				var anim=(IDictionary<string, object>)anims[ai];
				var chans=(IList<object>)anim["channels"];

				for(int ci=0; ci<chans.Count; ci++)
				{
					var chan=(IDictionary<string, object>)chans[ci];
					var targ=(IDictionary<string, object>)chan["target"];
					int nn=Convert.ToInt32(targ["node"]);

					for(int sn=0; sn<skins.Count; sn++)
					{
						if(nodesets[sn].Contains(nn))
							anibinds[sn].Add(ai);
					}
				}
			}

			for(int i1=0; i1<skins.Count; i1++)
			{
				var ab1=anibinds[i1];
				if(ab1==null) continue;
				for(int i2=i1+1; i2<skins.Count; i2++)
				{
					var ab2=anibinds[i2];
					if(ab2==null) continue;
					if(ab2.SetEquals(ab1))
					{
						var js1=skinnodes[i1];
						var js2=skinnodes[i2];

						// Combine lists js1, js2
						skinInverseBinds.TryGetValue(i1, out var ibm1);
						skinInverseBinds.TryGetValue(i2, out var ibm2);
						if(ibm1!=null&&ibm2!=null)
						{
							// Joints of the second skin are appended unless the same node with the
							// same inverse bind already exists. Example: js1 [4, 5], js2 [5, 6]
							// with equal matrices for 5 gives map [1, 2] and js1 [4, 5, 6].
							var map=new List<int>();
							for(int s=0; s<js2.Count; s++)
							{
								int j2=js2[s];
								int t=js1.IndexOf(j2);
								if(t>=0&&ibm1[t]!=ibm2[s]) t= -1;
								if(t<0)
								{
									t=js1.Count;
									js1.Add(j2);
									ibm1.Add(ibm2[s]);
								}

								map.Add(t);
							}

							((IDictionary<string, object>)skins[i1])["joints"]=js1.Select(j => (object)j).ToList();

							skins[i2]=null;
							skinMap[i2]=i1;
							skinJointsMap[i2]=map;

							// Abort further combining skins j2
							anibinds[i2]=null;
						}
					}
				}
			}
		}
		/// <summary>
		/// Builds one animation rig per remaining skin: a node tree covering the joints and skinned
		/// meshes, per-node translate, rotate and scale channels for every animation, and joint
		/// records with inverse binds. It writes them to a .vzrig file and finds or creates the
		/// GeoAnimationRig component pointing at it.
		/// </summary>
		private void BuildSkeleton(int sn, IDictionary<string, object> skin, VComponent root)
		{
			if(skin==null)
				return; // Skin was already merged

			var name=MakeName(skin, "Skin", sn);
			var basename1=Geometries.Count==1 ? basename : $"{basename}_{sn:x}";
				// Strips "../" from the base name so the rig path stays inside the import
				// subdirectory.
				var vzrig=Path.Combine(para.SubDirectory, basename1.Replace("../", ""));
				var uri=ZalrafenProjectSchemeManager.GetUri(DataPoolEx.Animation, vzrig+".vzrig");

			var keys=new List<sAnimRigKeyframe>();
			var tangs=new List<sAnimRigTangents>();
			var chans=new List<sAnimRigChannel>();
			var snodes=new List<sAnimRigNode>();
			var jnodes=new List<sAnimRigJoint>();
			var slices=new List<sAnimRigSlice>();

			var nodes=(IList<object>)glTFRoot["nodes"];
			var animations=GetJsonProp<IList<object>>(glTFRoot, "animations");

			uint nAnims=(uint)(animations?.Count??0);
			uint nChannels=0;

			// Slice bounds start inverted so the first key time read for a slice sets both minT
			// and maxT.
			for(int i=0; i<(int)nAnims; i++)
			{
				var anim=animations!=null&&animations.Count>0 ? (IDictionary<string, object>)animations[i] : null;
				var slice=new sAnimRigSlice();

				slice.minT=float.MaxValue;
				slice.maxT=float.MinValue;
				slice.Name=MakeName(anim, "Anim", i);

				slices.Add(slice);
			}

			var joints=new List<int>((skin["joints"] as IList<object>).Select(j => Convert.ToInt32(j)));
			// Common roots are computed once for the joints, then again together with every node
			// that uses this skin (directly or through skinMap), so the rig root also covers the
			// skinned meshes.
			IList<int> commonRoots=FindCommonRoots(joints);

			var allJoints=new List<int>(commonRoots);
			for(int nn=0; nn<nodes.Count; nn++)
			{
				var node=(IDictionary<string, object>)nodes[nn];
				int sk=GetJsonInt(node, "skin", -1);
				if(skinMap.ContainsKey(sk))
					sk=skinMap[sk];
				if(sk==sn)
					allJoints.Add(nn);
			}
			commonRoots=FindCommonRoots(allJoints);

			// nodemap turns a glTF node index into the rig node index assigned during
			// BuildNodeTree.
			int[] nodemap=new int[nodes.Count];
			var use=new bool[nodes.Count];
			foreach(var j in joints)
				use[j]=true;

			// Marks the ancestors of the joints up to, but not beyond, the common roots, so
			// intermediate nodes that are not joints still appear in the rig hierarchy.
			SiftUpUsedNodes(use, commonRoots);

			int ni=0;
			// Depth-first, parent before children, so each rig node's ParentNode index is smaller
			// than its own. A node that is not marked is skipped together with its whole subtree.
			void BuildNodeTree(int nn, int parent)
			{
				if(!use[nn])
					return;

				nodemap[nn]=ni;
				var rigNode=new sAnimRigNode {
					ParentNode=parent,
					TranslateChannel=MakeReduceChannel(nn, "translation"),
					RotateChannel=MakeReduceChannel(nn, "rotation"),
					ScaleChannel=MakeReduceChannel(nn, "scale"),
				};
				snodes.Add(rigNode);
				parent=ni;
				ni++;

				var node=(IDictionary<string, object>)nodes[nn];
				if(node.ContainsKey("children"))
					foreach(var ch in (IList<object>)node["children"])
						BuildNodeTree(Convert.ToInt32(ch), parent);
			}

			foreach(var nn in commonRoots)
				BuildNodeTree(nn, -1);

			// Slices are made to start at 0 unless their first key is negative, in which case the
			// negative start is kept and a warning is given.
			for(int i=0; i<slices.Count; i++)
			{
				var s=slices[i];
				if(s.minT<0f)
					Warning("Animation '"+s.Name+"' has start time < 0 and may not play correctly");
				else
					s.minT=0f;
				slices[i]=s;
			}

			skinInverseBinds.TryGetValue(sn, out var ibms);
			// One joint record per skin joint in skin order, pointing at its rig node. Without an
			// inverse bind list every joint gets the identity matrix.
			for(int i=0; i<joints.Count; i++)
			{
				var ibm=ibms?[i] ?? Matrix.Identity;
				jnodes.Add(new sAnimRigJoint {
					Node=nodemap[joints[i]],
					M00=ibm.M11, M01=ibm.M12, M02=ibm.M13, M03=ibm.M14,
					M10=ibm.M21, M11=ibm.M22, M12=ibm.M23, M13=ibm.M24,
					M20=ibm.M31, M21=ibm.M32, M22=ibm.M33, M23=ibm.M34,
					M30=ibm.M41, M31=ibm.M42, M32=ibm.M43, M33=ibm.M44,
				});
			}

			try
			{
				// The rig file is first opened and closed through the URI manager and then written
				// by the Document through the local file path of the same URI. A failure is
				// reported and the rig component is still set up.
				var prov=MachineManager.LocalInternal.Renderer?.UriManager;

				if(prov!=null)
				{
					using(prov.GetWriteStream(uri)) { }

					using(var d=new Document())
					{
						d.AddAnimationRig(slices.ToArray(), keys.ToArray(), tangs.ToArray(), chans.ToArray(), snodes.ToArray(), jnodes.ToArray(), true);
						d.Write(prov.GetLocalFSPathUnchecked(uri));
					}
				}
			}
			catch(Exception ex)
			{
				Error(ex, "Failed to save animation rig {0}", uri);
			}

			var rigGuid=GetAnimRigGuid(sn);

			// Recognises a rig from an earlier run by its custom tags: run GUID in tag 2 and rig
			// GUID in tag 3.
			var animRig=root.Parent.Components.OfType<GeoAnimationRig>().FirstOrDefault(comp
				=> comp.HasCustomTags&&importRunGuid.Equals((Guid)comp[2])&&rigGuid.Equals(comp[3]));

			if(animRig==null&&para.CreateNodes)
			{
				animRig=new GeoAnimationRig(root.Site, name);
				animRig[2]=importRunGuid;
				animRig[3]=rigGuid;
				root.Parent.Components.Add(animRig);

				// Under testing the new rig gets a fixed ID instead of a random one.
				if(UserStartupOptions.Testing)
					animRig.SetID(new Guid("00000000-0000-0000-0000-0000A1A1A1A1"));
			}

			if(animRig==null)
				return;

			animRig.File.SetValue(uri);
			animRig.AutoUpdate.SetValue(true);

			animRigs.Add(sn, animRig);
			animRigSlices.Add(sn, slices);
			// Only a single common root gives a usable skin root; its parent index (possibly -1)
			// is stored for GetAnchorForSkinRoot.
			skinRoots.Add(sn, commonRoots.Count==1 ? parents[commonRoots[0]] : -1);

			// Appends one channel per animation for this node and property: keys from the first
			// matching animation channel, or a single static key when that animation does not
			// touch it. The returned index is a running counter that grows by one per call, not by
			// the number of channels added.
			uint MakeReduceChannel(int nn, string semantic)
			{
				var node=(IDictionary<string, object>)nodes[nn];
				// Only rotation channels are flagged for normalisation, since interpolated
				// quaternions lose unit length.
				byte normalize=semantic=="rotation" ? (byte)1 : (byte)0;

				if(animations!=null&&animations.Count>0)
				{
					for(int i=0; i<(long)nAnims; ++i)
					{
						var anim=(IDictionary<string, object>)animations[i];
						var channels=(IList<object>)anim["channels"];

						bool matched=false;
						foreach(var channel in channels)
						{
							var channelObj=(IDictionary<string, object>)channel;
							var targetObj=(IDictionary<string, object>)channelObj["target"];
							// Only the first channel of an animation that targets this node and
							// path is used; the break below ends the search for this animation.
							if(GetJsonInt(targetObj, "node", -1)==nn&&GetJsonProp<string>(targetObj, "path")==semantic)
							{
								var sampler=(IDictionary<string, object>)((IList<object>)anim["samplers"])[GetJsonInt(channelObj, "sampler")];
								var interpolation=sAnimRigInterpolation.Linear;

								switch(GetJsonProp<string>(sampler, "interpolation"))
								{
									case "STEP": interpolation=sAnimRigInterpolation.Const; break;
									case "LINEAR": interpolation=sAnimRigInterpolation.Linear; break;
									case "CUBICSPLINE": interpolation=sAnimRigInterpolation.Bezier; break;
								}

								var input=new Accessor(this, GetJsonInt(sampler, "input"), Matrix.Identity);
								var output=new Accessor(this, GetJsonInt(sampler, "output"), Matrix.Identity);
								// A CUBICSPLINE output stores in-tangent, value and out-tangent
								// for each key, so three reads per key in that order keep the
								// output cursor aligned: 2 keys consume 6 output elements.
								bool interleaved=interpolation==sAnimRigInterpolation.Bezier;

								Vector4 ReadChannelValue()
								{
									switch(semantic)
									{
										case "translation":
											var tr=output.GetTranslation();
											return new Vector4(tr.X, tr.Y, tr.Z, 0f);
										case "rotation":
											var rot=output.GetRotation();
											return new Vector4(rot.X, rot.Y, rot.Z, rot.W);
										case "scale":
											var sc=output.GetScale();
											return new Vector4(sc.X, sc.Y, sc.Z, 0f);
										default:
											return default(Vector4);
									}
								}

								// KeyIndex points at the first of KeyCount keys about to be
								// appended; TangentIndex points into the parallel tangent list
								// only for Bezier channels and is -1 otherwise.
								var newChan=new sAnimRigChannel {
									Interpolation=interpolation,
									KeyIndex=keys.Count,
									TangentIndex=interleaved ? tangs.Count : -1,
									KeyCount=input.Count,
									Normalize=normalize
								};

								// Track slice bounds
								var s=slices[i];
								float minT=s.minT;
								float maxT=s.maxT;

								for(int k=0; k<input.Count; k++)
								{
									var key=new sAnimRigKeyframe();
									var tang=new sAnimRigTangents();

									float t=(float)input.GetTime();
									key.Time=t;
									if(t<minT)
										minT=t;
									if(t>maxT)
										maxT=t;

									if(interleaved)
									{
										var pre=ReadChannelValue();
										tang.InX=pre.x;
										tang.InY=pre.y;
										tang.InZ=pre.z;
										tang.InW=pre.w;
									}

									var val=ReadChannelValue();
									key.X=val.x;
									key.Y=val.y;
									key.Z=val.z;
									key.W=val.w;

									if(interleaved)
									{
										var post=ReadChannelValue();
										tang.OutX=post.x;
										tang.OutY=post.y;
										tang.OutZ=post.z;
										tang.OutW=post.w;
									}

									keys.Add(key);
									if(interleaved)
										tangs.Add(tang);
								}

								s.minT=minT;
								s.maxT=maxT;
								slices[i]=s;

								chans.Add(newChan);
								matched=true;
								break;
							}
						}

						if(!matched)
							MakeStaticChannel();
					}
				}
				else
				{
					// No animations
					MakeStaticChannel();
				}
				return nChannels++;

				// A constant channel holding the node's rest translation, rotation or scale as one
				// key at time 0, so the rig has a value for every node, property and animation.
				void MakeStaticChannel()
				{
					// Use a static value
					GetNodeSRT(node, out var s, out var r, out var t);
					var defVal=new sAnimRigKeyframe { Time=0f };

					switch(semantic)
					{
						case "translation":
							defVal.X=t.X; defVal.Y=t.Y; defVal.Z=t.Z; defVal.W=0f;
							break;
						case "rotation":
							defVal.X=r.X; defVal.Y=r.Y; defVal.Z=r.Z; defVal.W=r.W;
							break;
						case "scale":
							defVal.X=s.X; defVal.Y=s.Y; defVal.Z=s.Z; defVal.W=0f;
							break;
					}

					chans.Add(new sAnimRigChannel { Interpolation=sAnimRigInterpolation.Const, KeyIndex=keys.Count, TangentIndex= -1, KeyCount=1, Normalize=normalize });
					keys.Add(defVal);
				}
			}
		}

		/// <summary>
		/// Marks the parent of every used node, repeating whole passes until one changes nothing,
		/// so a used node's whole ancestor chain ends up marked. Nodes listed in roots do not pass
		/// the mark to their parents.
		/// </summary>
		private void SiftUpUsedNodes(bool[] useNodes, IList<int> roots=null)
		{
			bool again=true;
			while(again)
			{
				again=false;
				for(int i=0; i<parents.Count; i++)
				{
					if(useNodes[i])
						if(roots==null||!roots.Contains(i))
						{
							int p=parents[i];
							if(p>=0&&!useNodes[p])
								useNodes[p]=again=true;
						}
				}
			}
		}

		/// <summary>
		/// Returns a WorldAnchor for the skin root, or null when no axis was created between the
		/// mesh node and the root (the root itself excluded). Otherwise it climbs from the root to
		/// the nearest node with an axis, reusing its first output anchor or inserting a new one
		/// named after the axis in parentheses.
		/// </summary>
		private WorldAnchor GetAnchorForSkinRoot(int node, int rootnode)
		{
			bool found=false;
			int nn=node;
			while(nn!=rootnode)
			{
				if(nodeToAxis.ContainsKey(nn))
					found=true;
				nn=parents[nn];
			}
			if(!found)
				return null;

			VSingleLinkable anc=null;
			// Terminates at latest at -1, which BuildHierarchy registers as the current pass's
			// parent.
			while(!nodeToAxis.TryGetValue(nn, out anc))
				nn=parents[nn];

			if(!(anc.Out[0].target is WorldAnchor wa))
			{
				wa=new WorldAnchor(anc.Site, "("+anc.Name+")");
				anc.InsertToOut(wa);
			}
			return wa;
		}

		/// <summary>
		/// Builds one pass of the scene tree. It marks which nodes this filter keeps, adds their
		/// ancestors, then recursively creates axes, material nodes, renderers and cameras. In a
		/// Material pass every renderer sits under one material node built for filterParam;
		/// otherwise each primitive with a material gets its own.
		/// </summary>
		private void BuildHierarchy(IDictionary<string, object> scene, VSingleLinkable parent, BHFilter filter, int filterParam=-1)
		{
			// Registers the pass parent under -1 so parent walks in GetAnchorForSkinRoot end at
			// this pass's parent.
			nodeToAxis[-1]=parent;
			MaterialV6 mtrlNode=null;

			if(para.ImportMaterials&&filter==BHFilter.Material)
			{
				var nodeGuid=GetMaterialGuid(filterParam);

				var materials=(IList<object>)glTFRoot["materials"];
				var material=(IDictionary<string, object>)materials[filterParam];

				// mtrlNode is captured by the fill callback and later read in the renderer
				// callback to adjust lighting and shadow options.
				parent=(VSingleLinkable)CreateUpdateLinkable<MaterialV6>(parent, nodeGuid, -1, MakeName(material, "Material", filterParam), false, false,
					(mat) => FillMaterial(mtrlNode=mat, filterParam));
			}

			var nodes=(IList<object>)glTFRoot["nodes"];
			var meshes=(IList<object>)glTFRoot["meshes"];

			var useNodes=new bool[nodes.Count];
			for(int nn=0; nn<nodes.Count; nn++)
			{
				var node=(IDictionary<string, object>)nodes[nn];
				if(filter!=BHFilter.NonMeshes&&node.ContainsKey("mesh"))
				{
					var mesh=(IDictionary<string, object>)meshes[Convert.ToInt32(node["mesh"])];
					if(filter==BHFilter.All)
						useNodes[nn]=true;
					else
					{
						var primitives=(IList<object>)mesh["primitives"];
						// In a Material pass a mesh node is kept when any of its primitives maps
						// to the filtered material after merging; in a NoMaterial pass, when any
						// primitive has no material.
						foreach(IDictionary<string, object> prim in primitives)
						{
							if(filter==BHFilter.Material&&prim.ContainsKey("material")&&materialMap[Convert.ToInt32(prim["material"])]==filterParam)
							{
								useNodes[nn]=true;
							}
							if(filter==BHFilter.NoMaterial&&!prim.ContainsKey("material"))
							{
								useNodes[nn]=true;
							}
						}
					}
				}
				// Camera nodes belong to the All and NonMeshes passes only, so material passes
				// never create cameras twice.
				if((filter==BHFilter.All||filter==BHFilter.NonMeshes)&&para.ImportCameras&&node.ContainsKey("camera"))
				{
					useNodes[nn]=true;
				}
			}

			// Adds the ancestors of kept nodes, so their transform axes are created and the
			// hierarchy stays intact.
			SiftUpUsedNodes(useNodes);
			var nodesInScene=scene["nodes"] as IList<object>;

			foreach(var n in nodesInScene)
				BuildNode(parent, Convert.ToInt32(n), Matrix.Identity);

			// Creates the node's axis (unless baking) and content, then recurses into children.
			// When baking, the transform accumulates as node matrix times parent matrix, the
			// row-vector order for local-then-parent. An exception only skips this node's subtree
			// and is reported.
			void BuildNode(VSingleLinkable linkable, int nn, Matrix transform)
			{
				try
				{
					if(!useNodes[nn])
						return;

					var node=(IDictionary<string, object>)nodes[nn];
					var children=node.ContainsKey("children") ? ((IList<object>)node["children"]).Select(ch => Convert.ToInt32(ch)).ToArray()
							   : new int[0];

					// SetTransform returns the given linkable unchanged when the node has no
					// transform data, so children then attach to the same parent.
					var axis=para.BakeTransformations ? null : SetTransform(linkable, nn);

					if(para.BakeTransformations)
						transform=Matrix.Multiply(GetMatrixFromNode(node), transform);
					else
						linkable=axis;

					if(node.ContainsKey("mesh")&&filter!=BHFilter.NonMeshes)
					{
						var mesh=(IDictionary<string, object>)meshes[Convert.ToInt32(node["mesh"])];
						var primitives=(IList<object>)mesh["primitives"];
						// orgskin keeps the skin index from the file for the geometry data, while
						// skin is resolved through skinMap and set to -1 when no rig was built for
						// it.
						int orgskin=GetJsonInt(node, "skin", -1);

						int skin=orgskin;
						if(skinMap.ContainsKey(skin))
							skin=skinMap[skin];

						if(skin>=0&&!animRigs.ContainsKey(skin))
							skin=-1;

						for(int pn=0; pn<primitives.Count; pn++)
						{
							var prim=(IDictionary<string, object>)primitives[pn];
							int mn=-1;
							if(para.ImportMaterials&&prim.ContainsKey("material"))
								mn=materialMap[Convert.ToInt32(prim["material"])];

							bool doit=true;
							if(filter==BHFilter.Material) doit&=mn==filterParam;
							if(filter==BHFilter.NoMaterial)doit&=mn==-1;

							if(doit)
							{
								var meshname=MakeName(mesh, "Mesh");
								// The factory runs only when AddMeshInstance finds no existing
								// subset renderer to reuse.
								AddMeshInstance(prim, meshname, mn, orgskin, skin, in transform, linkable, () => {
									var rendererParent=linkable;
									if(para.ImportMaterials&&filter!=BHFilter.Material&&mn>=0)
									{
										var materials=(IList<object>)glTFRoot["materials"];
										var material=(IDictionary<string, object>)materials[mn];
										// Per-primitive material nodes are keyed by the node GUID
										// plus the primitive index, so re-imports find the same
										// node for each primitive.
										rendererParent=(VSingleLinkable)CreateUpdateLinkable<MaterialV6>(linkable, GetNodeGuid(nn), pn, MakeName(material, "Material", mn), false, false,
											mat => FillMaterial(mtrlNode=mat, mn));
									}

									var nodeGuid=GetNodeGuid(nn);
									return CreateUpdateLinkable<GeoRenderer>(rendererParent, nodeGuid, pn, meshname, false, false, gr => {
										// Primitives with vertex colours switch a Phong lighting
										// model to use them as base colour.
										if(mtrlNode!=null&&GetMeshType(prim).HasFlag(MeshType.C_Color))
										{
											if((mtrlNode.MaterialProperty.Value as PgMaterialDefinition)?.LightingModel.Value is PgLightingPhong phong)
												phong.Options|=PgLightingGouraud.OptionsEnum.VertexColorToBase;
										}

										var geo=gr.GeometryProperty.SelectPreset<PgMeshLoader>();
										geo.AnimationFromCpu.SetValue(false);

										// Bindings are unbound only when they point at a different
										// source and bound only when unbound, so repeated imports
										// leave correct bindings alone.
										if(skin>=0&&animRigs.TryGetValue(skin, out var rig))
										{
											if(gr.SkinningMatrices.Binding!=null
											   &&gr.SkinningMatrices.Binding.SourceP!=rig.SkinningMatrices)
												gr.SkinningMatrices.Unbind();

											if(gr.SkinningMatrices.Binding==null)
												gr.SkinningMatrices.BindTo(rig.SkinningMatrices);

											var anchor=GetAnchorForSkinRoot(nn, this.skinRoots[skin]);
											if(anchor!=null)
											{
												if(gr.SkinRoot.Binding!=null
												   &&gr.SkinRoot.Binding.SourceP!=anchor.OutAnchorProperty)
													gr.SkinRoot.Unbind();

												if(gr.SkinRoot.Binding==null)
													gr.SkinRoot.BindTo(anchor.OutAnchorProperty);
											}
											else if(gr.SkinRoot.Binding!=null)
												gr.SkinRoot.Unbind();

											// Skinned renderers get SimpleCasterShader turned off
											// on their material's shadow options.
											if(mtrlNode?.MaterialDefinition is PgMaterialDefinition m1)
												(m1.ShadowOptions.Value ?? m1.ShadowOptions.SelectPreset<PgShadowOptions>()).SimpleCasterShader=false;

											var slices=animRigSlices[skin];
											// Slice control keys are written only when one
											// animation node is used and slices are not merged
											// into one, or there is just one slice.
											if(para.ImportAnimations&&para.SingleAnimationNode&&(!para.MergeAnimationSlices||slices.Count==1))
											{
												// Bind animation slice
												var anim=FindOrCreateAnimation(axis.Name, axis, nodeGuid);
												var anchg=GetAnimChannel<string>(anim, rig, "Animation", "SliceName");
												var anchp=GetAnimChannel<float>(anim, rig, "Animation", "Progress");

												// Bind SliceName now, to avoid creating an empty unnamed Default slice
												if(!rig.SliceName.IsBound) rig.SliceName.BindTo(anchg.VProperty);
												if(!rig.Progress.IsBound) rig.Progress.BindTo(anchp.VProperty);

												foreach(var sl in slices)
												{
													var sname=para.MergeAnimationSlices ? "Default" : sl.Name;
													var slice=anim.Slices.OfType<Slice>().FirstOrDefault(s => s.Name==sname);
													if(slice==null)
													{
														anim.Slices.GetUniqueName(out var slname, out var slindex);
														slice=anim.AddSlice(slname, slindex);
														slice.Name=sname;
													}

													// The slice's SliceName channel gets a key at the
													// slice start holding the rig slice name.
													var kfc=slice.GetKeyFrameCollection(anchg);
													kfc.BeginUpdate();
													var kfg=kfc.GetOrCreateKeyFrame(sl.minT*para.AnimationSpeed);
													kfg.SetValue(sl.Name);
													kfc.EndUpdate();

													// Progress runs linearly from 0 at the scaled start
													// to 100 at the scaled end: a slice from 0 to 2 with
													// AnimationSpeed 0.5 gets keys at 0 and 1.
													var kfc2=slice.GetKeyFrameCollection(anchp);
													kfc2.BeginUpdate();
													while(kfc2.Count>0)
														kfc2.RemoveAt(0);

													var k0=(SplineKeyFrameBase)kfc2.GetOrCreateKeyFrame(sl.minT*para.AnimationSpeed);
													k0.SetValue(0.0f);
													k0.Interpolation=SplineInterpolationMode.Linear;

													var k1=(SplineKeyFrameBase)kfc2.GetOrCreateKeyFrame(sl.maxT*para.AnimationSpeed);
													k1.SetValue(100.0f);

													kfc2.EndUpdate();
												}
											}
										}
										else
										{
											if(gr.SkinningMatrices.Binding!=null)
												gr.SkinningMatrices.Unbind();
											if(gr.SkinRoot.Binding!=null)
												gr.SkinRoot.Unbind();
										}
									}) as GeoRenderer;
								});
							}
						}
					}
					if(para.ImportCameras&&node.ContainsKey("camera"))
					{
						int camIdx=GetJsonInt(node, "camera");
						var camera=(IDictionary<string, object>)((IList<object>)glTFRoot["cameras"])[camIdx];

						CreateUpdateLinkable<Camera>(linkable, GetNodeGuid(nn), -1, MakeName(camera, "Cam", camIdx), false, false, cam =>
						{
							switch((string)camera["type"])
							{
								case "orthographic":
								{
									var ortho=(IDictionary<string, object>)camera["orthographic"];
									var op=cam._Projection.SelectPreset<Camera.CameraProjectionOrthogonal>();
									op.Collapsed=false;
									// glTF xmag and ymag are half extents, so xmag 2 gives a width
									// of 4.
									op.Width=2*GetJsonFloat(ortho, "xmag", 1f);
									op.Height=2*GetJsonFloat(ortho, "ymag", 1f);
									op.Near=GetJsonFloat(ortho, "znear", 0.01f);
									op.Far=GetJsonFloat(ortho, "zfar", 10000f);
									break;
								}
								case "perspective":
								{
									var persp=(IDictionary<string, object>)camera["perspective"];
									var pp=cam._Projection.SelectPreset<Camera.CameraProjectionFOV>();
									pp.Collapsed=false;

									pp.FovAxis=Camera.CameraProjectionFOV.FovAxisType.Vertical;
									// yfov is in radians and converted to degrees: 0.5 becomes
									// about 28.65.
									pp.Fov=GetJsonFloat(persp, "yfov", 0.5f)*180f/(float)Math.PI;
									pp.Near=GetJsonFloat(persp, "znear", 0.01f);
									pp.Far=GetJsonFloat(persp, "zfar", 10000f);

									// A given aspect ratio is fixed; without one the aspect
									// follows the layer.
									if(persp.ContainsKey("aspectRatio"))
									{
										pp.AspectRelation=Camera.CameraProjectionFOV.AspectType.Fixed;
										pp.Aspect=GetJsonFloat(persp, "aspectRatio", 0f);
									}
									else
									{
										pp.AspectRelation=Camera.CameraProjectionFOV.AspectType.RelativLayer;
										pp.Aspect=1f;
									}

									break;
								}
							}

							var vp=cam._View.SelectPreset<Camera.CameraViewPanTiltRoll>();
							// When baking there is no axis above the camera, so the accumulated
							// transform is decomposed into position and negated ZXY Euler angles.
							// Otherwise the camera sits under its node's axis and keeps a zero,
							// collapsed view.
							if(para.BakeTransformations)
							{
								PolarDecomposition.Decompose(transform, out Vector3 s, out Quaternion r, out Vector3 t);
								MatrixDecomposition.ExtractEulerAngles(Matrix.RotationQuaternion(r), Axis.AxisRotationOrder.ZXY, out float x, out float y, out float z, out bool go);

								vp.PositionX=t.X;
								vp.PositionY=t.Y;
								vp.PositionZ=t.Z;
								vp.Pan= -y;
								vp.Tilt= -x;
								vp.Roll= -z;
								vp.Collapsed=false;
							}
							else
							{
								vp.PositionX=vp.PositionY=vp.PositionZ=0f;
								vp.Tilt=vp.Roll=vp.Pan=0f;
								vp.Collapsed=true;
							}
						});
					}
					// Children attach to this node's axis when one was created, else to the
					// current parent.
					foreach(var ch in children)
						BuildNode(axis??linkable, ch, transform);
				}
				catch(Exception ex)
				{
					Error(ex, "Can't import node {0}", nn);
				}
			}
		}

		/// <summary>
		/// Registers a primitive instance and assigns it a subset of the geometry for its mesh
		/// type. An invalid mesh type skips the primitive. Instances joining an existing subset
		/// reuse its first renderer; only a new subset calls the factory.
		/// </summary>
		private void AddMeshInstance(IDictionary<string, object> primitive, string name, int mtrl, int orgskin, int skin, in Matrix transform, VSingleLinkable parent,
									 Func<GeoRenderer> factory)
		{
			var meshType=GetMeshType(primitive);
			if(!IsValidMeshType(meshType, name, false))
				return;

			if(!Geometries.TryGetValue(meshType, out var gd))
			{
				gd=new GeometryDesc();
				Geometries.Add(meshType, gd);
			}

			var inst=new MeshInstance {
				primitive=primitive,
				transform=transform,
				material=mtrl,
				geo=gd,
				parent=parent,
				orgskin=orgskin,
				skin=skin,
			};

			int subsetIndex=-1;
			GeoRenderer renderer=null;

			List<MeshInstance> common=null;
			// Baked instances share subsets by material alone, because their placement is already
			// in the vertices. With OptimizeMergeSubsets they also need the same parent and
			// resolved skin; otherwise every instance gets its own subset.
			if(para.BakeTransformations)
				common=gd.subsets.FirstOrDefault(ss => ss[0].material==mtrl);
			else if(para.OptimizeMergeSubsets)
				common=gd.subsets.FirstOrDefault(ss => ss[0].material==mtrl&&ss[0].parent==parent&&ss[0].skin==skin);

			if(common!=null)
			{
				subsetIndex=gd.subsets.IndexOf(common);
				renderer=common[0].renderer;
				common.Add(inst);
			}

			if(subsetIndex<0)
			{
				subsetIndex=gd.subsets.Count;
				var ss=new List<MeshInstance> { inst };
				gd.subsets.Add(ss);
			}

			inst.subset=subsetIndex;
			inst.renderer=renderer??factory();

			// Only instances that received a renderer are recorded for geometry import.
			if(inst.renderer!=null)
				Instances.Add(inst);
		}

		/// <summary>
		/// Outputs scale, rotation and translation with identity defaults. Returns false only when
		/// the node has neither a matrix nor any TRS property; a matrix equal to identity keeps the
		/// defaults and still returns true.
		/// </summary>
		private static bool GetNodeSRT(IDictionary<string, object> node, out Vector3 s, out Quaternion r, out Vector3 t)
		{
			s=new Vector3(1, 1, 1);
			r=Quaternion.Identity;
			t=Vector3.Zero;

			if(GetJsonProp<IList<object>>(node, "matrix")is IList<object> list)
			{
				var m=GetMatrix(list);
				if(!m.IsIdentity)
					m.Decompose(out s, out r, out t);
				return true;
			}

			// Process TRS:  M=SRT
			var tra=GetJsonProp<IList<object>>(node, "translation");
			var rot=GetJsonProp<IList<object>>(node, "rotation");
			var scl=GetJsonProp<IList<object>>(node, "scale");

			if(tra==null&&rot==null&&scl==null)
				return false;

			s=GetScale(scl);
			r=GetRotation(rot);
			t=GetTranslation(tra);
			return true;
		}
		/// <summary>
		/// Creates or updates the Axis for a node with transform data and registers it in
		/// nodeToAxis. A node without any transform gets no axis, and the parent is returned in its
		/// place.
		/// </summary>
		private VSingleLinkable SetTransform(VSingleLinkable parent, int nn)
		{
			var node=GetNode(nn);
			if(!GetNodeSRT(node, out var s, out var r, out var t))
				return parent;

			var nodeGuid=GetNodeGuid(nn);
			var axisLinkable=(VSingleLinkable)CreateUpdateLinkable<Axis>(parent, nodeGuid, -1, MakeName(node, "Node", nn), false, false, axis => {
				var order=Axis.AxisRotationOrder.ZXY;
				// Animation is set up before the rest rotation is converted, because SetAnimation
				// may change the rotation order, and the static Euler angles must use the same
				// order as the keyframes.
				var anim=SetAnimation(nn, axis, nodeGuid, ref order);
				axis.PositionX=t.X;
				axis.PositionY=t.Y;
				axis.PositionZ=t.Z;

				MatrixDecomposition.ExtractEulerAngles(Matrix.RotationQuaternion(r), order, out float rx, out float ry, out float rz, out bool fl);
				axis.RotationX=rx;
				axis.RotationY=ry;
				axis.RotationZ=rz;
				axis.RotationOrder=order;

				axis.ScalingX=s.X;
				axis.ScalingY=s.Y;
				axis.ScalingZ=s.Z;
				axis.ScalingFactorAll=1f;

				// Call bind only now, so transformations are up-to-date
				BindAnimation(para.SortSubsetsBy!=default(GeometryImportBase.SubsetOrder) ? (object)axis.Name : axis, nodeGuid, anim, axis);
				anim?.Reanimate();
				anim?.Flash();
			});

			nodeToAxis[nn]=axisLinkable;
			return axisLinkable;
		}
		/// <summary>
		/// True when animations are imported and any animation channel targets the node, whatever
		/// its path.
		/// </summary>
		private bool HasAnimation(int node)
		{
			if(!para.ImportAnimations||!glTFRoot.ContainsKey("animations"))
				return false;

			var allAnims=(IList<object>)glTFRoot["animations"];
			foreach(IDictionary<string, object> anim in allAnims)
			{
				var channels=(IList<object>)anim["channels"];
				foreach(var channel in channels)
				{
					var channelObj=(IDictionary<string, object>)channel;
					var targetObj=(IDictionary<string, object>)channelObj["target"];
					if(targetObj.ContainsKey("node")&&Convert.ToInt32(targetObj["node"])==node)
						return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Writes keyframes for every animation channel that targets the node into one Animation
		/// found or created for the axis. Each glTF animation goes into a slice of that name, or
		/// "Default" when slices are merged. preferredOrder may be changed by the rotation
		/// conversion and is passed back to SetTransform.
		/// </summary>
		private Animation SetAnimation(int node, Axis axis, in Guid nodeGuid, ref Axis.AxisRotationOrder preferredOrder)
		{
			if(!para.ImportAnimations||!glTFRoot.ContainsKey("animations"))
				return null;

			var allAnims=(IList<object>)glTFRoot["animations"];
			Animation result=null;

			foreach(IDictionary<string, object> anim in allAnims)
			{
				var channels=(IList<object>)anim["channels"];
				foreach(var channel in channels)
				{
					var channelObj=(IDictionary<string, object>)channel;
					var targetObj=(IDictionary<string, object>)channelObj["target"];
					if(targetObj.ContainsKey("node")&&Convert.ToInt32(targetObj["node"])==node)
					{
						if(result==null)
							result=FindOrCreateAnimation(axis.Name, axis, nodeGuid);
						if(result==null)
							return null;

						// Any open animation editor on this animation is closed before its
						// keyframes are replaced.
						Global.GLOBALBRIDGE?.KillAnimationEditor(result);

						// The index is folded into the default name, so an unnamed third animation
						// becomes "Anim 2" and a named one keeps its name.
						var animName=para.MergeAnimationSlices ? null : MakeName(anim, $"Anim {allAnims.IndexOf(anim)}");
						if(String.IsNullOrEmpty(animName))
							animName="Default";

						var slice=result.Slices.OfType<Slice>().FirstOrDefault(s => s.Name==animName);
						if(slice==null)
						{
							result.Slices.GetUniqueName(out var sliceName, out var sliceIndex);
							slice=result.AddSlice(sliceName, sliceIndex);
							slice.Name=animName;
						}

						var samplerObj=(IDictionary<string, object>)((IList<object>)anim["samplers"])[GetJsonInt(channelObj, "sampler")];
						var inter=SplineInterpolationMode.Linear;

						switch(GetJsonProp<string>(samplerObj, "interpolation"))
						{
							case "STEP": inter=SplineInterpolationMode.Const; break;
							case "LINEAR": inter=SplineInterpolationMode.Linear; break;
							case "CUBICSPLINE": inter=SplineInterpolationMode.Bezier; break;
						}

						var input=new Accessor(this, GetJsonInt(samplerObj, "input"), Matrix.Identity);
						var output=new Accessor(this, GetJsonInt(samplerObj, "output"), Matrix.Identity);

						var rawkeys=new List<RawKey>(input.Count);
						int eval=-1;

						switch((string)targetObj["path"])
						{
							case "translation":
								eval=0;
								// For cubic splines the in-tangent is stored negated as the left
								// tangent; the right tangent is the out-tangent as read.
								if(inter==SplineInterpolationMode.Bezier)
									for(int k=0; k<input.Count; k++)
									{
										var inTan=output.GetTranslation();
										var val=output.GetTranslation();
										var outTan=output.GetTranslation();
										rawkeys.Add(new RawKey { time=input.GetTime(), value=val, lt= -inTan, rt=outTan });
									}
								else
									for(int k=0; k<input.Count; k++)
										rawkeys.Add(new RawKey { time=input.GetTime(), value=output.GetTranslation() });
								break;

							// Rotation tangents are read only to skip them and the interpolation
							// drops to Linear, since the quaternions are turned into Euler angles
							// and quaternion tangents would not fit them.
							case "rotation":
								eval=1;
								var rots=new List<Quaternion>();
								for(int i=0; i<output.Count; i++)
								{
									if(inter==SplineInterpolationMode.Bezier)
										output.GetRotation();
									rots.Add(output.GetRotation());
									if(inter==SplineInterpolationMode.Bezier)
										output.GetRotation();
								}
								if(inter==SplineInterpolationMode.Bezier)
									inter=SplineInterpolationMode.Linear;

								var euler=RotationQuaternionsToEuler(rots, ref preferredOrder);
								for(int i=0; i<input.Count; i++)
									rawkeys.Add(new RawKey { time=input.GetTime(), value=euler[i] });
								break;

							case "scale":
								eval=2;
								if(inter==SplineInterpolationMode.Bezier)
									for(int k=0; k<input.Count; k++)
									{
										var inTan=output.GetScale();
										var val=output.GetScale();
										var outTan=output.GetScale();
										rawkeys.Add(new RawKey { time=input.GetTime(), value=val, lt= -inTan, rt=outTan });
									}
								else
									for(int k=0; k<input.Count; k++)
										rawkeys.Add(new RawKey { time=input.GetTime(), value=output.GetScale() });
								break;
						}

						if(eval>=0)
						{
							var (xChan, yChan, zChan)=GetAnimChannelsXYZ(result, para.SortSubsetsBy!=default(GeometryImportBase.SubsetOrder) ? (object)axis.Name : axis, eval, true);

							// Replaces all keys of one component channel in this slice with the
							// raw keys, scaling times by AnimationSpeed.
							void WriteChannel(Func<Vector3, float> getValue, PropertyChannel dest)
							{
								var kfc=slice.GetKeyFrameCollection(dest);
								kfc.BeginUpdate();
								while(kfc.Count>0)
									kfc.RemoveAt(0);

								for(int i=0; i<rawkeys.Count; i++)
								{
									var k=rawkeys[i];
									double time=k.time*para.AnimationSpeed;
									float value=getValue(k.value);

									// The value already in effect at this time, used both to
									// detect a jump and to replace NaN or infinite values.
									float prev=(kfc.GetValueAt(time) is float v ? v : 0f);

									var spline=kfc.CreateKeyFrame(time) as SplineKeyFrameBase;

									// When no new key is created at this time and the value jumps
									// by more than 0.001, the key at that time becomes constant
									// and a new key goes 0.0001 later, forming a step: prev 1 at
									// t=2 with new value 3 gives a constant key at 2 and 3 at
									// 2.0001.
									if(spline==null&&Math.Abs(prev-value)>0.001)
									{
										spline=kfc.GetOrCreateKeyFrame(time) as SplineKeyFrameBase;
										spline.Interpolation=SplineInterpolationMode.Const;
										time+=0.0001;
										spline=kfc.CreateKeyFrame(time) as SplineKeyFrameBase;
									}

									if(spline!=null)
									{
										if(Single.IsNaN(value)||Single.IsInfinity(value))
											value=prev;
										spline.SetValue(value);
										spline.Interpolation=inter;
										spline.HandleMode=SplineHandleMode.None;
										// Handles reach a third of the way to the neighbouring key
										// in time, with a third of the tangent component as
										// height: keys at 0 and 3, speed 1, right tangent 6 give a
										// right handle of (1, 2).
										if(inter==SplineInterpolationMode.Bezier)
										{
											if(i>0)
												spline.HandleLeft=new DVector((rawkeys[i-1].time-k.time)*para.AnimationSpeed/3d, getValue(k.lt)/3d);
											if(i<rawkeys.Count-1)
												spline.HandleRight=new DVector((rawkeys[i+1].time-k.time)*para.AnimationSpeed/3d, getValue(k.rt)/3d);
										}
									}
								}
								kfc.EndUpdate();
							}

							WriteChannel(v => v.X, xChan);
							WriteChannel(v => v.Y, yChan);
							WriteChannel(v => v.Z, zChan);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the GLB header, then chunks until no complete chunk header remains. The one JSON
		/// chunk is kept and binary chunks are collected in file order; other chunk types are read
		/// and dropped. The file stream is then closed and replaced by a stream over the JSON.
		/// </summary>
		private bool ReadGLB()
		{
			byte[] json=null;
			var header=new GLBHeader();
			if(!ReadStruct(ref header))
			{
				Error("File is truncated");
				return false;
			}
			if(header.magic!=(uint)GLBConstants.Magic)
			{
				Error("Not a GLB file");
				return false;
			}
			if(header.version!=2)
			{
				Error("Unsupported GLB version");
				return false;
			}

			var chunk=new GLBChunkHeader();
			while(ReadStruct(ref chunk))
			{
				var data=new byte[chunk.chunkLength];
				if(stream.Read(data, 0, (int)chunk.chunkLength)<chunk.chunkLength)
				{
					Error("File is truncated");
					return false;
				}

				switch((GLBConstants)chunk.chunkType)
				{
					case GLBConstants.JSONChunk:
						if(json!=null)
						{
							Error("Duplicate JSON chunk in GLB file");
							return false;
						}
						json=data;
						break;

					case GLBConstants.BinaryChunk:
						if(glbChunks==null)
							glbChunks=new List<byte[]>();
						glbChunks.Add(data);
						break;
				}
			}

			stream.Close();
			stream=new MemoryStream(json);
			return true;
		}
		/// <summary>
		/// Reads exactly the marshalled size of T (12 bytes for GLBHeader, 8 for GLBChunkHeader
		/// with Pack=1) and copies it into the structure through a temporarily pinned array. A
		/// short read or read error returns false.
		/// </summary>
		private bool ReadStruct<T>(ref T theStructure)
		{
			int size=Marshal.SizeOf(typeof(T));
			var data=new byte[size];
			try
			{
				if(stream.Read(data, 0, size)<size)
					return false;
			}
			catch
			{
				return false;
			}

			var handle=GCHandle.Alloc(data, GCHandleType.Pinned);
			theStructure=(T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
			handle.Free();
			return true;
		}
		/// <summary>
		/// Only base64 data URIs are decoded: "data:image/png;base64," followed by data sets
		/// mimeType "image/png" and returns the decoded bytes. A data URI without ";base64" sets
		/// the MIME type but returns null.
		/// </summary>
		private static byte[] GetEmbeddedDataFromURI(string uri, out string mimeType)
		{
			mimeType=null;
			var pattern=@"^data:([-\w]+/[-\w\+\.]+)(;base64)?,";
			var match=Regex.Match(uri, pattern);
			if(match.Success)
			{
				mimeType=match.Groups[1].ToString();
				var base64=match.Groups[2].ToString();
				if(!String.IsNullOrEmpty(base64))
					return Convert.FromBase64String(uri.Substring(match.Length));
			}
			return null;
		}
		/// <summary>
		/// Loads buffer bn on first use from a data URI, a file relative to the source, or the GLB
		/// chunk with the same index, then caches and pins it. Later calls return the same pointer
		/// and the full array length.
		/// </summary>
		public unsafe byte* GetBuffer(int bn, out int len)
		{
			if(!buffers.ContainsKey(bn))
			{
				byte[] data=null;
				var buffer=(IDictionary<string, object>)((IList<object>)glTFRoot["buffers"])[bn];

				if(buffer.ContainsKey("uri"))
				{
					var uri=buffer["uri"] as string;
					if(uri.StartsWith("data:"))
					{
						// The "uri" entry is removed from the JSON once decoded; the decoded bytes
						// live on in the buffer cache.
						buffer.Remove("uri");
						data=GetEmbeddedDataFromURI(uri, out _);
					}
					else
					{
						var bufferUri=new Uri(para.SourceFile, uri);
						using(var s=renderer.UriManager.GetReadStream(bufferUri))
						{
							data=new byte[s.Length];
							s.Read(data, 0, (int)s.Length);
						}
					}
				}
				else if(glbChunks!=null)
					data=glbChunks[bn];

				if(data==null)
					throw new FileNotFoundException($"Buffer {bn}");

				int byteLength=GetJsonInt(buffer, "byteLength", -1);
				if(byteLength>0)
				{
					if(data.Length<byteLength)
						throw new Exception($"Buffer {bn} seems to be truncated (should be {byteLength} bytes, is {data.Length})");

					// The declared length is rounded up to a multiple of 4 before the size check:
					// byteLength 10 allows 12 bytes silently, while 16 bytes gives a warning.
					byteLength=(byteLength+3)&~3;
					if(data.Length>byteLength)
						Warning($"Buffer {bn} is bigger than expected (should be {byteLength} bytes, is {data.Length})");
				}

				buffers[bn]=new PinnedBuffer { data=data };
			}

			var pb=buffers[bn];
			len=pb.data.Length;
			return pb.Pin();
		}

		/// <summary>
		/// Parses each material and fills materialMap in file order. With OptimizeMergeMaterials a
		/// material equal to an earlier one maps to that earlier key. Equality is the struct's
		/// field-wise Equals, so any differing factor, texture or mode keeps materials apart. A
		/// material that fails to parse is reported and adds no map entry.
		/// </summary>
		private void ImportMaterials()
		{
			if(!glTFRoot.ContainsKey("materials"))
				return;

			int mn=0;
			foreach(IDictionary<string, object> mobj in (IList<object>)glTFRoot["materials"])
			{
				try
				{
					var mat=new GLTFMaterial(mobj);
					int index=-1;
					if(para.OptimizeMergeMaterials)
					{
						foreach(var kv in materialDefs)
						{
							if(mat.Equals(kv.Value))
							{
								index=kv.Key;
								break;
							}
						}
					}
					if(index<0)
					{
						materialDefs[mn]=mat;
						index=mn;
					}
					materialMap.Add(index);
				}
				catch(Exception ex)
				{
					Error(ex, "Can't read material {0}", mn);
				}
				mn++;
			}

			// OrderBy is stable, so opaque and masked materials keep file order and BLEND
			// materials follow them, also in file order.
			if(para.SortSubsetsBy==GeometryImportBase.SubsetOrder.Material)
				materialOrder=materialDefs.Keys.OrderBy(m => GetMaterialSortOrder(m)).ToList();
		}
		private int GetMaterialSortOrder(int mn)
		{
			return materialDefs[mn].alphaMode=="BLEND" ? 1 : 0;
		}

		/// <summary>
		/// Reuses or creates a texture stage whose loader matches colorFunc and fills it from the
		/// texture info. When the texture cannot be imported the stage points at a checker image.
		/// With no texture, matching stages are disabled, so a re-import removes a texture that is
		/// gone from the file.
		/// </summary>
		private void SetTextureStage(IGroupPropertyList<PgMaterialElement> M, ComponentFunction colorFunc, ComponentFunction alphaFunc, in GLTFMaterial.TextureInfo texture, GammaAndPremul gamma)
		{
			if(texture.index>=0)
			{
				var stage=GetOrCreate<PgTexture, PgMaterialElement>(M, t => t.Texture is PgTextureLoader&&t.Color.Equals(colorFunc), true);
				stage.IsEnabled=true;
				stage.Color=colorFunc;
				stage.Alpha=alphaFunc;
				stage.Amount=100f*texture.factor;

				var loader=stage._Texture.SelectPreset<PgTextureLoader>();
				loader.File=GetTexture(in texture)??new Uri("internal://Images/checker.png");
				loader.Hint=gamma;
				SetTextureMapping(stage, in texture);
				return;
			}

			foreach(var e in M)
			{
				if(e.Value is PgTexture tex&&tex.Color.Equals(colorFunc))
					tex.IsEnabled=false;
			}
		}
		/// <summary>
		/// Like SetTextureStage but for the single normal-map stage, with a dimple fallback image
		/// and a linear hint, since normal data is not colour.
		/// </summary>
		private void SetNormalStage(IGroupPropertyList<PgMaterialElement> M, in GLTFMaterial.TextureInfo texture)
		{
			if(texture.index>=0)
			{
				var stage=GetOrCreate<PgNormalMap, PgMaterialElement>(M, t => t.Texture is PgTextureLoader, true);
				stage.IsEnabled=true;
				stage.Amount=100f*texture.factor;

				var loader=stage._Texture.SelectPreset<PgTextureLoader>();
				loader.File=GetTexture(in texture)??new Uri("internal://Images/dimple.png");
				loader.Hint=GammaAndPremul.Linear;
				SetTextureMapping(stage, in texture);
				return;
			}

			foreach(var e in M)
			{
				if(e.Value is PgNormalMap nm)
					nm.IsEnabled=false;
			}
		}
		/// <summary>
		/// A stage is matched on all three channel functions, so a texture feeding different
		/// component sets gets separate stages; each channel's factor becomes a percentage.
		/// </summary>
		private void SetCompTextureStage(IGroupPropertyList<PgMaterialElement> M, ComponentFunction rFunc, float rFactor, ComponentFunction gFunc, float gFactor, ComponentFunction bFunc, float bFactor, in GLTFMaterial.TextureInfo texture, GammaAndPremul gamma)
		{
			if(texture.index>=0)
			{
				var stage=GetOrCreate<PgTextureComp, PgMaterialElement>(M, t => t.Texture is PgTextureLoader&&t.FuncR.Equals(rFunc)&&t.FuncG.Equals(gFunc)&&t.FuncB.Equals(bFunc), true);
				stage.IsEnabled=true;
				stage.FuncR=rFunc;
				stage.AmountR=100f*rFactor;
				stage.FuncG=gFunc;
				stage.AmountG=100f*gFactor;
				stage.FuncB=bFunc;
				stage.AmountB=100f*bFactor;

				var loader=stage._Texture.SelectPreset<PgTextureLoader>();
				loader.File=GetTexture(in texture)??new Uri("internal://Images/checker.png");
				loader.Hint=gamma;
				SetTextureMapping(stage, in texture);
				return;
			}

			foreach(var e in M)
			{
				if(e.Value is PgTextureComp tc&&tc.FuncR.Equals(rFunc)&&tc.FuncG.Equals(gFunc)&&tc.FuncB.Equals(bFunc))
					tc.IsEnabled=false;
			}
		}
		/// <summary>
		/// Alpha goes from the 0 to 255 range to percent: A 128 gives about 50.2.
		/// </summary>
		private void SetColorStage(IGroupPropertyList<PgMaterialElement> M, ComponentFunction colorFunc, ComponentFunction alphaFunc, System.Drawing.Color color, float factor)
		{
			var stage=GetOrCreate<PgConstColor, PgMaterialElement>(M, t => t.Color.Equals(colorFunc), true);
			stage.IsEnabled=true;
			stage.Color=colorFunc;
			stage.Alpha=alphaFunc;
			stage.ColorValue=color;
			stage.AlphaValue=100f*color.A/255f;
			stage.Amount=factor;
		}
		/// <summary>
		/// Converts a KHR_texture_transform into the engine's mapping by inverting it: scaling
		/// becomes 1/scale, rotation is negated and turned into degrees, and the offset is rotated
		/// and divided by the scale. Offset (0.5, 0), rotation 0, scale (2, 2) gives position 0.25
		/// and scaling 0.5. Only texCoord 1 selects the second UV set; other values use the first.
		/// </summary>
		private void SetTextureMapping(PgTextureStage ts, in GLTFMaterial.TextureInfo ti)
		{
			if(ti.useTransform)
			{
				var mapping=ts.MappingProperty.SelectPreset<PgMapping2D>(ti.texCoord==1 ? PgMapping2D.PRESET_Uv1 : PgMapping2D.PRESET_Uv0);

				float sin=Misc.Sin(ti.rotation);
				float cos=Misc.Cos(ti.rotation);
				mapping.AlignX=VAlignmentX.Left;
				mapping.AlignY=VAlignmentY.Top;
				mapping.PositionX=(cos*ti.offsetU-sin*ti.offsetV)/ti.scaleU;
				mapping.PositionY=(cos*ti.offsetV+sin*ti.offsetU)/ti.scaleV;
				mapping.ScalingX=1f/ti.scaleU;
				mapping.ScalingY=1f/ti.scaleV;
				mapping.RotationZ= -ti.rotation*180f/(float)Math.PI;
			}
			else
				ts.MappingProperty.SelectPreset<PgMappingNoTransform>(ti.texCoord==1 ? PgMappingNoTransform.PRESET_Uv1 : PgMappingNoTransform.PRESET_Uv0);

			var tex=(IDictionary<string, object>)((IList<object>)glTFRoot["textures"])[ti.index];
			if(tex.ContainsKey("sampler"))
			{
				var sampler=(IDictionary<string, object>)((IList<object>)glTFRoot["samplers"])[GetJsonInt(tex, "sampler")];
				var adv=ts.SamplerProperty.SelectPreset<PgTextureSamplerAdvanced>();

				// Wrap codes other than clamp or mirror, including a missing value, mean repeat.
				switch((GLTFSamplerWrap)GetJsonInt(sampler, "wrapS", (int)GLTFSamplerWrap.Repeat))
				{
					case GLTFSamplerWrap.Clamp: adv.AddressU=TexAddress.Clamp; break;
					case GLTFSamplerWrap.Mirror: adv.AddressU=TexAddress.Mirror; break;
					default: adv.AddressU=TexAddress.Wrap; break;
				}

				switch((GLTFSamplerWrap)GetJsonInt(sampler, "wrapT", (int)GLTFSamplerWrap.Repeat))
				{
					case GLTFSamplerWrap.Clamp: adv.AddressV=TexAddress.Clamp; break;
					case GLTFSamplerWrap.Mirror: adv.AddressV=TexAddress.Mirror; break;
					default: adv.AddressV=TexAddress.Wrap; break;
				}

				if((GLTFSamplerFilter)GetJsonInt(sampler, "magFilter", (int)GLTFSamplerFilter.Linear)!=GLTFSamplerFilter.Nearest)
					adv.MaxFilter=TexFilter.Anisotropic;
				else
					adv.MaxFilter=TexFilter.Point;

				// Each case returns, so the simple sampler below applies only to textures without
				// a sampler. A missing minFilter gives anisotropic with linear mips.
				switch((GLTFSamplerFilter)GetJsonInt(sampler, "minFilter", (int)GLTFSamplerFilter.Linear_Mipmap_Linear))
				{
					case GLTFSamplerFilter.Linear:
						adv.MinFilter=TexFilter.Anisotropic;
						adv.MipFilter=TexFilter.None;
						return;
					case GLTFSamplerFilter.Nearest:
						adv.MinFilter=TexFilter.Point;
						adv.MipFilter=TexFilter.None;
						return;
					case GLTFSamplerFilter.Nearest_Mipmap_Linear:
						adv.MinFilter=TexFilter.Point;
						adv.MipFilter=TexFilter.Linear;
						return;
					case GLTFSamplerFilter.Nearest_Mipmap_Nearest:
						adv.MinFilter=TexFilter.Point;
						adv.MipFilter=TexFilter.Point;
						return;
					case GLTFSamplerFilter.Linear_Mipmap_Nearest:
						adv.MinFilter=TexFilter.Anisotropic;
						adv.MipFilter=TexFilter.Point;
						return;
					default:
						adv.MinFilter=TexFilter.Anisotropic;
						adv.MipFilter=TexFilter.Linear;
						return;
				}
			}

			ts.SamplerProperty.SelectPreset<PgTextureSamplerSimple>(PgTextureSamplerSimple.PRESET_WRAP);
		}
		/// <summary>
		/// Resolves a texture to an image written into the project and returns its URI, or null. An
		/// MSFT_texture_dds source overrides the standard one. Images come from a buffer view, an
		/// embedded data URI, or a file next to the source, and each image source is written once
		/// and then served from importedTextures.
		/// </summary>
		private unsafe Uri GetTexture(in GLTFMaterial.TextureInfo ti)
		{
			if(!glTFRoot.ContainsKey("textures"))
				return null;

			var textures=(IList<object>)glTFRoot["textures"];
			if(ti.index<0||ti.index>=textures.Count)
				return null;

			try
			{
				var tex=(IDictionary<string, object>)textures[ti.index];
				int source=GetJsonInt(tex, "source", -1);
				source=GetJsonInt(GetExtension(tex, "MSFT_texture_dds"), "source", source);
				if(source<0)
					return null;

				if(importedTextures.TryGetValue(source, out var uri))
					return uri;

				var image=(IDictionary<string, object>)((IList<object>)glTFRoot["images"])[source];
				if(image.ContainsKey("bufferView"))
				{
					var bv=(IDictionary<string, object>)((IList<object>)glTFRoot["bufferViews"])[GetJsonInt(image, "bufferView")];
					byte* data=GetBuffer(GetJsonInt(bv, "buffer"), out int bufferLen);
					int offset=GetJsonInt(bv, "byteOffset");
					int length=GetJsonInt(bv, "byteLength");

					// Checked in long arithmetic so a huge offset plus length cannot wrap around
					// the int range.
					if(offset<0||length<0||(long)offset+length>bufferLen)
						throw new ArgumentOutOfRangeException("Image buffer view is out of bounds");

					uri=GetTextureUri(GetImageName(GetJsonProp<string>(image, "mimeType")));
					using(var src=new UnmanagedMemoryStream(data+offset, length))
					{
						using(var dst=renderer.UriManager.GetWriteStream(uri))
							src.CopyTo(dst);
					}
				}
				else if(image.ContainsKey("uri"))
				{
					var path=(string)image["uri"];
					if(path.StartsWith("data:"))
					{
						var bytes=GetEmbeddedDataFromURI(path, out var mimeType);
						if(bytes!=null)
						{
							uri=GetTextureUri(GetImageName(mimeType));
							using(var dst=renderer.UriManager.GetWriteStream(uri))
								dst.Write(bytes, 0, bytes.Length);
						}
					}
					else
					{
						uri=GetTextureUri(Path.GetFileName(path));
						using(var src=renderer.UriManager.GetReadStream(new Uri(para.SourceFile, path)))
						{
							using(var dst=renderer.UriManager.GetWriteStream(uri))
								src.CopyTo(dst);
						}
					}
				}

				importedTextures[source]=uri;
				return uri;

				// Names the copy after the image index with the first extension registered for the
				// MIME type, e.g. "Image_3.png"; an unknown or missing type gives ".image" and a
				// warning.
				string GetImageName(string type)
				{
					string ext=".image";
					List<SpecificDataPool?> specificPools=null;
					List<string[]> extensions=null;
					List<DataPool?> pools=null;

					if(type!=null)
					{
						DataPoolManager.GetDataPools(type, ref pools, ref specificPools, ref extensions);
						if(extensions.Count>0)
							ext=extensions[0][0];
						else
							Warning($"Image #{source} has unsupported MIME type {type}");
					}
					else
						Warning($"Image #{source} is missing MIME type");

					return $"Image_{source}{ext}";
				}
			}
			catch(Exception ex)
			{
				Error(ex, "Can't import texture {0}", ti.index);
				return null;
			}
		}

		/// <summary>
		/// Fills parents from every node's children list; a node listed by two parents keeps the
		/// last one seen.
		/// </summary>
		private bool BuildHelpers()
		{
			var nodes=(IList<object>)glTFRoot["nodes"];
			parents=Enumerable.Repeat(-1, nodes.Count).ToList();
			for(int nn=0; nn<nodes.Count; nn++)
			{
				var node=(IDictionary<string, object>)nodes[nn];
				if(node.ContainsKey("children"))
				{
					foreach(var ch in (IList<object>)node["children"])
						parents[Convert.ToInt32(ch)]=nn;
				}
			}
			return true;
		}
		private int GetRoot(int nn)
		{
			while(true)
			{
				int p=parents[nn];
				if(p<0)
					return nn;
				nn=p;
			}
		}
		/// <summary>
		/// Returns the path from the root down to nn, e.g. [0, 2, 5] when 5's parent is 2 and 2's
		/// parent is 0. A repeated node ends the walk, so a parent cycle cannot loop forever.
		/// </summary>
		private IList<int> TraceToRoot(int nn)
		{
			var trace=new List<int>();
			do
			{
				trace.Add(nn);
				nn=parents[nn];
			} while(nn>=0&&!trace.Contains(nn));
			trace.Reverse();
			return trace;
		}
		/// <summary>
		/// Reduces the nodes pairwise to their lowest common ancestor, one tree per round. Traces
		/// [0, 2, 5] and [0, 2, 6] give 2, and an ancestor paired with its descendant gives the
		/// ancestor. Nodes in another tree go to the next round. With several results each is
		/// replaced by its tree's root.
		/// </summary>
		private IList<int> FindCommonRoots(IEnumerable<int> nns)
		{
			var pending=new List<int>(nns);
			var roots=new List<int>();

			while(pending.Count>0)
			{
				var current=pending;
				int common=-1;
				pending=new List<int>();

				while(current.Count>1)
				{
					if(current[0]==current[1])
						common=current[0];
					else
					{
						var trace0=TraceToRoot(current[0]);
						var trace1=TraceToRoot(current[1]);
						if(trace0[0]!=trace1[0])
						{
							// Different trees
							pending.Add(current[1]);
							current.RemoveAt(1);
							continue;
						}

						for(int i=0; i<trace0.Count&&i<trace1.Count&&trace0[i]==trace1[i]; i++)
							common=trace0[i];
					}
					current[0]=common;
					current.RemoveAt(1);
				}
				roots.Add(current[0]);
			}

			if(roots.Count>1)
				roots=roots.Select(r => GetRoot(r)).ToList();
			return roots;
		}

		/// <summary>
		/// One animation key before it is split into X, Y and Z channels; the tangents are filled
		/// only for cubic splines.
		/// </summary>
		private struct RawKey
		{
			public double time;
			public Vector3 value;
			public Vector3 lt; // in-tangent
			public Vector3 rt; // out-tangent
		}

		private partial struct Accessor
		{
			/// <summary>
			/// Cursor over the elements of one accessor: each read consumes one element by moving
			/// offset by the stride and decrementing count, so count is the number of elements
			/// left.
			/// </summary>
			private struct RawAccessor
			{
				public unsafe byte* buffer;
				public int bufferLen;
				public int offset;
				public int stride;
				public int comps;
				public GLTFComponentType comptype;
				public bool normalized;
				public int count;
				public int compsize;

				/// <summary>
				/// Resolves the buffer view and buffer, combines the two byte offsets and checks
				/// that the last element fits. Offset 8, count 3, stride 12, float VEC3 needs 8 +
				/// 2*12 + 12 = 44 bytes at most.
				/// </summary>
				public unsafe RawAccessor(GeoImportRunGlTF2 ctx, IDictionary<string, object> acc)
				{
					var root=ctx.glTFRoot;
					var bv=(IDictionary<string, object>)((IList<object>)root["bufferViews"])[GetJsonInt(acc, "bufferView")];
					int bn=GetJsonInt(bv, "buffer");

					buffer=ctx.GetBuffer(bn, out bufferLen);
					offset=GetJsonInt(acc, "byteOffset")+GetJsonInt(bv, "byteOffset");
					stride=GetJsonInt(bv, "byteStride");

					switch(GetJsonProp<string>(acc, "type"))
					{
						case "SCALAR": comps=1; break;
						case "VEC2": comps=2; break;
						case "VEC3": comps=3; break;
						case "VEC4": comps=4; break;
						case "MAT2": comps=4; break;
						case "MAT3": comps=9; break;
						case "MAT4": comps=16; break;
						default: comps=0; break;
					}
					comptype=(GLTFComponentType)GetJsonInt(acc, "componentType", 0);

					compsize=0;
					switch(comptype)
					{
						case GLTFComponentType.Byte:
						case GLTFComponentType.UByte: compsize=1; break;
						case GLTFComponentType.Short:
						case GLTFComponentType.UShort: compsize=2; break;
						case GLTFComponentType.UInt:
						case GLTFComponentType.Float: compsize=4; break;
					}

					// A stride of 0 means tightly packed elements, so the stride is the element
					// size.
					if(stride==0)
						stride=compsize*comps;

					normalized=GetJsonProp<bool>(acc, "normalized");
					count=GetJsonInt(acc, "count");

					long mmax=offset+(long)(count-1)*stride+compsize*comps;

					if(offset<0||mmax<0||mmax>bufferLen)
						throw new ArgumentOutOfRangeException("Accessor is out of bounds");
				}

				/// <summary>
				/// Reads up to c components of the current element as floats, dividing by the
				/// type's maximum when normalized (UByte 255 gives 1.0). Components beyond the
				/// accessor's count, or all when no elements remain, are set to 0, and the cursor
				/// always advances.
				/// </summary>
				public unsafe void GetFloat(float* ptr, int c)
				{
					// Get as many values as the buffer has
					int n=Math.Min(c, comps);
					if(count<=0)
						n=0;
					switch(comptype)
					{
						case GLTFComponentType.Byte:
						{
							var src=(sbyte*)(buffer+offset);
							float f=normalized ? 1f/127f : 1;
							for(int i=0; i<n; i++)
								ptr[i]=src[i]*f;
							break;
						}
						case GLTFComponentType.UByte:
						{
							var src=(buffer+offset);
							float f=normalized ? 1f/255f : 1;
							for(int i=0; i<n; i++)
								ptr[i]=src[i]*f;
							break;
						}
						case GLTFComponentType.Short:
						{
							var src=(short*)(buffer+offset);
							float f=normalized ? 1f/32767f : 1;
							for(int i=0; i<n; i++)
								ptr[i]=src[i]*f;
							break;
						}
						case GLTFComponentType.UShort:
						{
							var src=(ushort*)(buffer+offset);
							float f=normalized ? 1f/65535f : 1;
							for(int i=0; i<n; i++)
								ptr[i]=src[i]*f;
							break;
						}
						case GLTFComponentType.UInt:
						{
							var src=(uint*)(buffer+offset);
							float f=normalized ? 1f/4294967295f : 1;
							for(int i=0; i<n; i++)
								ptr[i]=src[i]*f;
							break;
						}
						case GLTFComponentType.Float:
						{
							var src=(float*)(buffer+offset);
							for(int i=0; i<n; i++)
								ptr[i]=src[i];
							break;
						}
						default:
							n=0;
							break;
					}
					// Fill remaining values with 0
					for(int i=n; i<c; i++)
						ptr[i]=0f;

					Advance();
				}

				/// <summary>
				/// Reads the current element as an unsigned integer without advancing, so IntGet
				/// can compare it with the element index before consuming it; other component types
				/// read as 0.
				/// </summary>
				public unsafe uint PeekUInt()
				{
					if(count>0)
						switch(comptype)
						{
							case GLTFComponentType.UByte: return buffer[offset];
							case GLTFComponentType.UShort: return (*(ushort*)(buffer+offset));
							case GLTFComponentType.UInt: return (*(uint*)(buffer+offset));
						}
					return 0;
				}

				/// <summary>
				/// Like GetFloat but unsigned: only UByte, UShort and UInt are read, anything else
				/// writes zeros.
				/// </summary>
				public unsafe void GetUInt(uint* ptr, int c)
				{
					// Get as many values as the buffer has
					int n=Math.Min(c, comps);
					if(count<=0)
						n=0;
					switch(comptype)
					{
						case GLTFComponentType.UByte:
						{
							var src=buffer+offset;
							for(int i=0; i<n; i++)
								ptr[i]=src[i];
							break;
						}
						case GLTFComponentType.UShort:
						{
							var src=(ushort*)(buffer+offset);
							for(int i=0; i<n; i++)
								ptr[i]=src[i];
							break;
						}
						case GLTFComponentType.UInt:
						{
							var src=(uint*)(buffer+offset);
							for(int i=0; i<n; i++)
								ptr[i]=src[i];
							break;
						}
						default:
							n=0;
							break;
					}
					// Fill remaining values with 0
					for(int i=n; i<c; i++)
						ptr[i]=0;

					Advance();
				}

				public void Advance()
				{
					offset+=stride;
					count--;
				}
			}

			/// <summary>
			/// Fixed-size scratch buffers for reading small vectors on the stack.
			/// </summary>
			public unsafe struct Float4 { public fixed float val[4]; }
			public unsafe struct Int4 { public fixed uint val[4]; }
			public unsafe struct Short4 { public fixed ushort val[4]; }

			private RawAccessor values;
			private RawAccessor sparseIndices;
			private RawAccessor sparseValues;
			private Matrix transformMatrix;
			private readonly bool doTransform;

			/// <summary>
			/// Element count of the base accessor; sparse entries replace elements but never add
			/// any.
			/// </summary>
			public int Count { get; private set; }

			/// <summary>
			/// Index of the next element, compared with the next sparse index.
			/// </summary>
			private int curIdx;

			/// <summary>
			/// Sets up the base reader and, for sparse accessors, readers for the indices and
			/// replacement values. The index reader is packed single components; the value reader
			/// takes component count, type and normalisation from the base accessor. A non-identity
			/// matrix enables transforming positions, normals, tangents and UVs.
			/// </summary>
			public Accessor(GeoImportRunGlTF2 ctx, int an, Matrix xform)
			{
				var root=ctx.glTFRoot;
				var acc=(IDictionary<string, object>)((IList<object>)root["accessors"])[an];
				values=new RawAccessor(ctx, acc);
				Count=values.count;

				if((GetJsonProp<object>(acc, "sparse") as IDictionary<string, object>) is IDictionary<string, object> sparse)
				{
					int n=GetJsonInt(sparse, "count");
					sparseIndices=new RawAccessor(ctx, sparse["indices"] as IDictionary<string, object>) { count=n, comps=1 };
					sparseIndices.stride=sparseIndices.compsize;
					sparseValues=new RawAccessor(ctx, sparse["values"] as IDictionary<string, object>)
					{
						count=n,
						comps=values.comps,
						comptype=values.comptype,
						normalized=values.normalized,
						stride=values.compsize*values.comps,
					};
				}
				else
				{
					sparseIndices=new RawAccessor();
					sparseValues=new RawAccessor();
				}

				transformMatrix=xform;
				doTransform=transformMatrix!=Matrix.Identity;
				curIdx=0;
				// Bounds start inverted so the first position read sets both min and max.
				min=new Zalrafen.Kernel.Engine.Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
				max=new Zalrafen.Kernel.Engine.Vector3(float.MinValue, float.MinValue, float.MinValue);
			}

			/// <summary>
			/// Reads two floats and, when transforming, runs them through the full matrix with Z 0,
			/// so the translation row also offsets the UV. Advances dest by 8 bytes.
			/// </summary>
			public unsafe void GetUV(ref byte* dest)
			{
				float* fp=(float*)dest;
				IntGet(fp, 2);

				if(doTransform)
				{
					var v3=Vector3.Transform(new Vector3(*fp, fp[1], 0), transformMatrix);
					*fp=v3.X;
					fp[1]=v3.Y;
				}
				dest+=8;
			}
			public Zalrafen.Kernel.Engine.Vector3 min, max;

			/// <summary>
			/// Reads a position, mirrors Z, applies the transform and widens the bounds with the
			/// result, then advances dest by 12 bytes.
			/// </summary>
			public unsafe void GetPos(ref byte* dest)
			{
				float* fp=(float*)dest;
				IntGet(fp, 3);
				fp[2]= -fp[2];

				if(doTransform)
				{
					var v3=Vector3.Transform(new Vector3(*fp, fp[1], fp[2]), transformMatrix);
					*fp=v3.X;
					fp[1]=v3.Y;
					fp[2]=v3.Z;
				}

				if(*fp<min.x) min.x=*fp;
				if(fp[1]<min.y) min.y=fp[1];
				if(fp[2]<min.z) min.z=fp[2];
				if(*fp>max.x) max.x=*fp;
				if(fp[1]>max.y) max.y=fp[1];
				if(fp[2]>max.z) max.z=fp[2];
				dest+=12;
			}
			/// <summary>
			/// Normals use TransformNormal, which ignores the translation row.
			/// </summary>
			public unsafe void GetNormal(ref byte* dest)
			{
				float* fp=(float*)dest;
				IntGet(fp, 3);
				fp[2]= -fp[2];

				if(doTransform)
				{
					var v3=Vector3.TransformNormal(new Vector3(*fp, fp[1], fp[2]), transformMatrix);
					*fp=v3.X;
					fp[1]=v3.Y;
					fp[2]=v3.Z;
				}
				dest+=12;
			}
			/// <summary>
			/// The fourth tangent component is the bitangent sign, which is also negated because
			/// mirroring Z reverses handedness. Advances dest by 16 bytes.
			/// </summary>
			public unsafe void GetTangent(ref byte* dest)
			{
				float* fp=(float*)dest;
				IntGet(fp, 4);
				fp[2]= -fp[2];
				fp[3]= -fp[3];
				if(doTransform)
				{
					var v3=Vector3.TransformNormal(new Vector3(*fp, fp[1], fp[2]), transformMatrix);
					*fp=v3.X;
					fp[1]=v3.Y;
					fp[2]=v3.Z;
				}
				dest+=16;
			}
			public unsafe void GetIndex(ref uint* dest)
			{
				IntGet(dest, 1);
				dest+=1;
			}

			public unsafe double GetTime()
			{
				var f4=new Float4();
				IntGet(f4.val, 1);
				return f4.val[0];
			}

			/// <summary>
			/// Reads sixteen floats straight into the matrix fields and applies the same Z mirror
			/// as the static GetMatrix.
			/// </summary>
			public unsafe Matrix GetMatrix()
			{
				Matrix m;
				IntGet((float*)&m, 16);
				m.M13= -m.M13;
				m.M23= -m.M23;
				m.M31= -m.M31;
				m.M32= -m.M32;
				m.M34= -m.M34;
				m.M43= -m.M43;
				return m;
			}

			/// <summary>
			/// Reads the next base element and replaces it with the sparse value when the next
			/// sparse index equals the current element index. Sparse indices must be ascending:
			/// with [2, 5], elements 2 and 5 are replaced.
			/// </summary>
			private unsafe void IntGet(float* ptr, int count)
			{
				values.GetFloat(ptr, count);

				if(sparseIndices.count>0&&sparseIndices.PeekUInt()==curIdx)
				{
					sparseIndices.Advance();
					sparseValues.GetFloat(ptr, count);
				}

				curIdx++;
			}
			private unsafe void IntGet(uint* ptr, int count)
			{
				values.GetUInt(ptr, count);

				if(sparseIndices.count>0&&sparseIndices.PeekUInt()==curIdx)
				{
					sparseIndices.Advance();
					sparseValues.GetUInt(ptr, count);
				}

				curIdx++;
			}
		}

		/// <summary>
		/// Selects which nodes one BuildHierarchy pass emits.
		/// </summary>
		private enum BHFilter
		{
			All=0,
			Material,
			NoMaterial,
			NonMeshes,
		}

		/// <summary>
		/// uri is where this mesh type's geometry is stored; subsets group instances that share one
		/// renderer and material.
		/// </summary>
		private class GeometryDesc
		{
			public Uri uri;
			public List<List<MeshInstance>> subsets=new List<List<MeshInstance>>();
		}
		/// <summary>
		/// One primitive placed in the scene. material is the merged key into materialDefs (-1 for
		/// none); orgskin is the skin index from the file, skin the resolved rig index or -1.
		/// </summary>
		private class MeshInstance
		{
			public IDictionary<string, object> primitive;
			public Matrix transform;
			public GeoRenderer renderer;
			public VSingleLinkable parent;
			public int material;
			public GeometryDesc geo;
			public int subset;
			public int orgskin;
			public int skin;
			public Zalrafen.Kernel.Engine.Vector3 offset;
		}
		/// <summary>
		/// Holds buffer bytes and pins them on first Pin; later calls return the same address until
		/// Unpin.
		/// </summary>
		private class PinnedBuffer
		{
			public byte[] data;
			public System.Runtime.InteropServices.GCHandle handle;

			public unsafe byte* Pin()
			{
				if(!handle.IsAllocated&&data!=null)
					handle=System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);

				return (byte*)handle.AddrOfPinnedObject();
			}
			public void Unpin()
			{
				if(handle.IsAllocated)
					handle.Free();
			}
		}
		private partial class GeoConverter
		{
			public Accessor position;
			Accessor normal;
			Accessor tangent;
			Accessor color0;
			Accessor tex0;
			Accessor tex1;
			Accessor joints;
			Accessor weights;
			Accessor indices;
			private readonly GeoImportPara para;
			private readonly bool indicesDirect;
			private readonly bool flipWinding;
			private readonly bool emptyTangents;
			public int VertexCount { get; private set; }
			public int IndexCount { get; private set; }
			private readonly MeshType topo;
			public VertexFormat VFormat { get; set; }
			public GeometryParaFlags ParaFlags { get; private set; }
			public Topology Topology { get; private set; }
			private readonly MeshInstance instance;
			private readonly List<int> jointsMap;

			/// <summary>
			/// Writes VertexCount vertices in a fixed attribute order matching VFormat, then writes
			/// indices either as given or expanded to the target topology. Afterwards both pointers
			/// must have moved exactly by the expected sizes, and every index must be below the
			/// vertex count, or an exception is thrown.
			/// </summary>
			public unsafe void CopyToGeometry(byte* vptr, uint* iptr)
			{
				// Debug copy
				var viptr=iptr;
				var ivptr=vptr;
				var vc=VertexCount;
				var ic=indices.Count;
				var ic2=IndexCount;

				// Joints are written as shorts unless the format has the UInt32 flag; weights as
				// floats when it has the Integer flag, else as bytes.
				bool jointsShort=(VFormat&VertexFormat.UInt32)==0;
				bool weigthsFloat=(VFormat&VertexFormat.Integer)!=0;

				for(var i=0; i<vc; i++)
				{
					position.GetPos(ref vptr);
					if(normal.Count>0)
						normal.GetNormal(ref vptr);
					if(color0.Count>0)
						color0.GetColor(ref vptr);
					if(tex0.Count>0)
						tex0.GetUV(ref vptr);
					if(tex1.Count>0)
						tex1.GetUV(ref vptr);
					if(tangent.Count>0)
						tangent.GetTangent(ref vptr);
					else if(emptyTangents)
						vptr+=16;

					if(joints.Count>0)
						if(jointsShort)
							joints.GetJointsS(ref vptr, jointsMap);
						else
							joints.GetJointsB(ref vptr, jointsMap);
					if(weights.Count>0)
						if(weigthsFloat)
							weights.GetWeightsF(ref vptr);
						else
							weights.GetWeightsB(ref vptr);
				}

				// Direct mode copies IndexCount indices unchanged from the accessor.
				if(indicesDirect)
				{
					for(int i=0; i<ic2; i++)
						indices.GetIndex(ref iptr);
				}
				else
				{
					uint[] fullIdxs;

					if(ic!=0)
					{
						// Copy indices
						fullIdxs=new uint[ic];
						var h=System.Runtime.InteropServices.GCHandle.Alloc(fullIdxs, System.Runtime.InteropServices.GCHandleType.Pinned);
						var piptr=(uint*)h.AddrOfPinnedObject();
						for(int i=0; i<ic; i++)
							indices.GetIndex(ref piptr);
						h.Free();
					}
					else
					{
						// Without an index accessor the vertices are used in order: 0, 1, 2, and
						// so on up to the vertex count.
						ic=vc;
						fullIdxs=new uint[ic];
						for(int j=0; j<ic; j++)
							fullIdxs[j]=(uint)j;
					}

					// Swapping a and b reverses the first two vertices of every segment or
					// triangle, which flips the winding.
					int a=0, b=1;
					if(flipWinding) Misc.Swap(ref a, ref b);

					// Convert Indices to regular triangle list
					switch(topo)
					{
						case MeshType.PT_Point:
						{
							for(int i=0; i<ic; i++)
								*iptr++=fullIdxs[i];
							break;
						}
						case MeshType.PT_Line:
						{
							for(int i=0; i<ic; i+=2)
							{
								*iptr++=fullIdxs[i+a];
								*iptr++=fullIdxs[i+b];
							}
							break;
						}
						case MeshType.PT_LineStrip:
						{
							// A strip of n indices becomes n-1 line segments: [0, 1, 2] gives (0,
							// 1) and (1, 2).
							for(int i=0; i<ic-1; i++)
							{
								*iptr++=fullIdxs[i+a];
								*iptr++=fullIdxs[i+b];
							}
							break;
						}
						case MeshType.PT_LineLoop:
						{
							for(int i=0; i<ic-1; i++)
							{
								*iptr++=fullIdxs[i+a];
								*iptr++=fullIdxs[i+b];
							}
							*iptr++=fullIdxs[(ic-b)%ic];
							*iptr++=fullIdxs[(ic-a)%ic];
							break;
						}
						case MeshType.PT_Triangle:
						{
							// Each triangle keeps its third index; flipping writes (1, 0, 2) for
							// the triangle (0, 1, 2).
							for(int i=0; i<ic; i+=3)
							{
								*iptr++=fullIdxs[i+a];
								*iptr++=fullIdxs[i+b];
								*iptr++=fullIdxs[i+2];
							}
							break;
						}
						case MeshType.PT_TriangleStrip:
						{
							// Repeating the first index adds a degenerate triangle that shifts
							// strip parity, so every following triangle has reversed winding: [0,
							// 1, 2, 3] becomes [0, 0, 1, 2, 3].
							if(flipWinding)
							{
								*iptr++=fullIdxs[0];
								for(int i=0; i<ic; i++)
									*iptr++=fullIdxs[i];
							}
							else
							{
								for(int i=0; i<ic; i++)
									*iptr++=fullIdxs[i];
							}
						}
						break;

						case MeshType.PT_Polygon:
						{
							// For fans the centre stays first and the rim is reversed: [0, 1, 2,
							// 3] becomes [0, 3, 2, 1].
							if(flipWinding)
							{
								*iptr++=fullIdxs[0];
								for(int i=1; i<ic; i++)
									*iptr++=fullIdxs[ic-i];
							}
							else
							{
								for(int i=0; i<ic; i++)
									*iptr++=fullIdxs[i];
							}
							break;
						}
					}
				}

				if(vptr!=ivptr+vc*EngineApi.GetVertexStride(VFormat))
					throw new Exception("INTERNAL ERROR: vertex buffer size mismatch");
				if(iptr!=viptr+ic2)
					throw new Exception("INTERNAL ERROR: index buffer size mismatch");

				// If conversion was faulty
				for(int i=0; i<ic2; i++)
					if(viptr[i]>=vc)
						throw new Exception("Vertex indices out of range");
			}
		}
		/// <summary>
		/// Compared with the header magic and each chunk's type field; chunks of any other type are
		/// read and dropped.
		/// </summary>
		private enum GLBConstants : uint
		{
			Magic=0x46546C67,
			JSONChunk=0x4E4F534A,
			BinaryChunk=0x004E4942
		}

		/// <summary>
		/// Packed to exactly 12 bytes so ReadStruct can map the raw file bytes onto it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		private struct GLBHeader
		{
			public uint magic;
			public uint version;
			public uint length;
		}

		/// <summary>
		/// Packed to 8 bytes; chunkLength is the number of data bytes ReadGLB reads right after the
		/// header.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		private struct GLBChunkHeader
		{
			public uint chunkLength;
			public uint chunkType;
		}

		private enum GLTFBufferViewTarget
		{
			ArrayBuffer=34962,
			ElementArrayBuffer=34963
		}
		/// <summary>
		/// Numeric glTF componentType codes read from accessors; RawAccessor derives the component
		/// size from them.
		/// </summary>
		private enum GLTFComponentType
		{
			Byte=5120,
			UByte=5121,
			Short=5122,
			UShort=5123,
			UInt=5125,
			Float=5126
		}
		/// <summary>
		/// glTF primitive "mode" values, mapped to MeshType in GetMeshType.
		/// </summary>
		private enum GLTFPrimType
		{
			Points=0,
			Lines=1,
			LineLoop=2,
			LineStrip=3,
			Triangles=4,
			TriangleStrip=5,
			TriangleFan=6
		}

		/// <summary>
		/// glTF sampler filter codes; SetTextureMapping uses Linear and Linear_Mipmap_Linear as
		/// defaults when a sampler omits them.
		/// </summary>
		private enum GLTFSamplerFilter
		{
			Nearest=9728,
			Linear=9729,
			Nearest_Mipmap_Nearest=9984,
			Linear_Mipmap_Nearest=9985,
			Nearest_Mipmap_Linear=9986,
			Linear_Mipmap_Linear=9987
		}

		/// <summary>
		/// glTF wrap codes; missing values default to Repeat.
		/// </summary>
		private enum GLTFSamplerWrap
		{
			Clamp=33071,
			Mirror=33648,
			Repeat=10497
		}
		private enum GLTFBlendFactor
		{
			Zero=0,
			One=1,
			SrcColor=0x300,
			InvSrcColor=0x301,
			SrcAlpha=0x302,
			InvSrcAlpha=0x303,
			DstAlpha=0x304,
			InvDstAlpha=0x305,
			DstColor=0x306,
			InvDstColor=0x307,
		}
		private enum GLTFBlendEquation
		{
			Add=0x8006,
			Subtract=0x800A,
			RevSubtract=0x800B,
			Min=0x8007,
			Max=0x8008,
		}
		/// <summary>
		/// Plain value copy of one glTF material with glTF defaults filled in, so ImportMaterials
		/// can compare two materials with Equals when merging.
		/// </summary>
		private struct GLTFMaterial
		{
			public struct TextureInfo
			{
				public int index;
				public int texCoord;
				public float factor;
				public bool useTransform;
				public float offsetU;
				public float offsetV;
				public float scaleU;
				public float scaleV;
				public float rotation;

				/// <summary>
				/// Reads one texture reference; a missing entry gives index -1, which the stage
				/// setters treat as no texture. factorname selects the scalar to read, such as
				/// "scale" for normal maps or "strength" for occlusion, defaulting to 1. A
				/// KHR_texture_transform texCoord overrides the plain one.
				/// </summary>
				public TextureInfo(IDictionary<string, object> parent, string name, string factorname=null)
				{
					object o=null;
					parent?.TryGetValue(name, out o);
					var t=o as IDictionary<string, object>;

					index=GetJsonInt(t, "index", -1);
					texCoord=GetJsonInt(t, "texCoord");
					factor=String.IsNullOrEmpty(factorname) ? 1 : GetJsonFloat(t, factorname, 1);

					var ext=GetExtension(t, "KHR_texture_transform");
					useTransform=ext!=null;
					var os=GetJsonProp<IList<object>>(ext, "offset");
					offsetU=os!=null ? Convert.ToSingle(os[0]) : 0;
					offsetV=os!=null ? Convert.ToSingle(os[1]) : 0;
					var sc=GetJsonProp<IList<object>>(ext, "scale");
					scaleU=sc!=null ? Convert.ToSingle(sc[0]) : 1;
					scaleV=sc!=null ? Convert.ToSingle(sc[1]) : 1;
					rotation=GetJsonFloat(ext, "rotation");
					texCoord=GetJsonInt(ext, "texCoord", texCoord);
				}

				/// <summary>
				/// Debug text such as "t3 uv0 x1", or "none" without a texture.
				/// </summary>
				public override string ToString()
				{
					if(index<0)
						return "none";
					return $"t{index} uv{texCoord} x{factor}";
				}
			}

			public Vector4 baseColorFactor;
			public TextureInfo baseColorTexture;
			public float metallicFactor;
			public float roughnessFactor;
			public TextureInfo metallicRoughnessTexture;

			public bool usePbrSpecularGlossiness;
			public TextureInfo diffuseTexture;
			public TextureInfo specularGlossinessTexture;
			public Vector4 diffuseFactor;
			public Zalrafen.Kernel.Engine.Vector3 specularFactor;
			public float glossinessFactor;

			public bool unlit;

			public bool useBlend;
			public GLTFBlendEquation colorBlendEq;
			public GLTFBlendEquation alphaBlendEq;
			public GLTFBlendFactor srcColBlendFactor;
			public GLTFBlendFactor dstColBlendFactor;
			public GLTFBlendFactor srcAlphaBlendFactor;
			public GLTFBlendFactor dstAlphaBlendFactor;			

			public TextureInfo normalTexture;
			public TextureInfo occlusionTexture;
			public TextureInfo emissiveTexture;
			public Zalrafen.Kernel.Engine.Vector3 emissiveFactor;
			public string alphaMode;
			public float alphaCutoff;
			public bool doubleSided;

			/// <summary>
			/// Fills every field whether or not the optional extensions are present, using glTF
			/// defaults: white base colour, metallic and roughness 1, no emission, OPAQUE with
			/// cutoff 0.5. Missing blend data gives Add with factors One and Zero, which replaces
			/// the destination.
			/// </summary>
			public GLTFMaterial(IDictionary<string, object> mobj)
			{
				mobj.TryGetValue("pbrMetallicRoughness", out var o);
				var mr=o as IDictionary<string, object>;

				baseColorFactor=GetJsonVec4(mr, "baseColorFactor", new Vector4(1, 1, 1, 1));
				baseColorTexture=new GLTFMaterial.TextureInfo(mr, "baseColorTexture");
				metallicFactor=GetJsonFloat(mr, "metallicFactor", 1);
				roughnessFactor=GetJsonFloat(mr, "roughnessFactor", 1);
				metallicRoughnessTexture=new GLTFMaterial.TextureInfo(mr, "metallicRoughnessTexture");

				var psg=GetExtension(mobj, "KHR_materials_pbrSpecularGlossiness");
				usePbrSpecularGlossiness=psg!=null;
				diffuseTexture=new GLTFMaterial.TextureInfo(psg, "diffuseTexture");
				specularGlossinessTexture=new GLTFMaterial.TextureInfo(psg, "specularGlossinessTexture");
				diffuseFactor=GetJsonVec4(psg, "diffuseFactor", new Vector4(1, 1, 1, 1));
				specularFactor=GetJsonVec3(psg, "specularFactor", new Zalrafen.Kernel.Engine.Vector3(1, 1, 1));
				glossinessFactor=GetJsonFloat(psg, "glossinessFactor", 1);

				unlit=GetExtension(mobj, "KHR_materials_unlit")!=null;

				var eblend=GetExtension(mobj, "KHR_blend");
				useBlend=eblend!=null;
				var beq=GetJsonProp<IList<object>>(eblend, "blendEquation");
				colorBlendEq=(GLTFBlendEquation)(beq!=null ? Convert.ToInt32(beq[0]) : (int)GLTFBlendEquation.Add);
				alphaBlendEq=(GLTFBlendEquation)(beq!=null ? Convert.ToInt32(beq[1]) : (int)GLTFBlendEquation.Add);
				var bfac=GetJsonProp<IList<object>>(eblend, "blendFactors");
				srcColBlendFactor=(GLTFBlendFactor)(bfac!=null ? Convert.ToInt32(bfac[0]) : (int)GLTFBlendFactor.One);
				dstColBlendFactor=(GLTFBlendFactor)(bfac!=null ? Convert.ToInt32(bfac[1]) : (int)GLTFBlendFactor.Zero);
				srcAlphaBlendFactor=(GLTFBlendFactor)(bfac!=null ? Convert.ToInt32(bfac[2]) : (int)GLTFBlendFactor.One);
				dstAlphaBlendFactor=(GLTFBlendFactor)(bfac!=null ? Convert.ToInt32(bfac[3]) : (int)GLTFBlendFactor.Zero);
				normalTexture=new GLTFMaterial.TextureInfo(mobj, "normalTexture", "scale");
				occlusionTexture=new GLTFMaterial.TextureInfo(mobj, "occlusionTexture", "strength");
				emissiveTexture=new GLTFMaterial.TextureInfo(mobj, "emissiveTexture");
				emissiveFactor=GetJsonVec3(mobj, "emissiveFactor", new Zalrafen.Kernel.Engine.Vector3(0, 0, 0));
				alphaMode=GetJsonProp<string>(mobj, "alphaMode", "OPAQUE");
				alphaCutoff=GetJsonFloat(mobj, "alphaCutoff", 0.5f);
				doubleSided=GetJsonProp<bool>(mobj, "doubleSided");
			}

			/// <summary>
			/// Opacity in percent: OPAQUE always gives 100; otherwise the alpha of the diffuse or
			/// base colour factor, so BLEND with base alpha 0.4 gives 40.
			/// </summary>
			public float Opacity => alphaMode=="OPAQUE" ? 100f : (usePbrSpecularGlossiness ? diffuseFactor.w : baseColorFactor.w)*100f;
		}
	}
}
