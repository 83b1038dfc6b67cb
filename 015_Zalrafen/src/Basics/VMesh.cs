/*
 * Loads a mesh from a URI and serves it as render geometry, optionally limiting drawing to one
 * subset. The File slot sits in the Prepare group and the Subset slot in the Create group. When
 * geometry is requested, GetGeometryUnchecked records the needed vertex layout in the PS parameter
 * set. It then asks the renderer's resource manager for a resource, passing MeshResourceGenerator
 * to read the stream, load the mesh and convert its vertex layout if needed. The class also
 * reports its file URI to loaders, offers the loaded mesh's icon and orders its property
 * categories.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Reporting;

namespace Zalrafen.Basics
{
	[CategoryAttribute("Geometry"),
	ClassIcon("Icons.MeshAsset.png", "Zalrafen.Nodes.Design"),
	VToolBoxItem("Mesh Loader", "Mesh", "Icons.MeshAsset.png", "Zalrafen.Nodes.Design"),
	Sort(200)]
	public partial class VMesh : VMeshBase, IUriLoader, IManagedCategories
	{
		private VUri _File;

		/// <summary>
		/// Subset index slot, -1 by default as set in the constructor.
		/// </summary>
		public VInt32 _Subset;

		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPool.Mesh | DataPool.Static)]
		[Category("Asset"), VBindable]
		public ZalrafenUri File
		{
			get { return _File.Value; }
			set { _File.SetValue(value); }
		}

		[Category("Mesh"), VBindable, MinMax(-1), DefaultValue(-1)]
		public int Subset
		{
			get { return _Subset.Value; }
			set { _Subset.SetValue(value); }
		}


		public VMesh(VSite site, string name) : base(site, name)
		{
			_File = new VUri(BGroup.Prepare, this);
			_Subset = new VInt32(BGroup.Create, this, -1);
			this._File.Favored = true;
			this._Subset.Favored = true;
		}


		protected override BGroup InputGroups { get { return BGroup.Prepare | BGroup.Create; } }

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Unlike the float-array components, base state is written first here, and Deserialize
			// reads it first to match.
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_File);
			serializer.Write(_Subset);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_File = (VUri)deserializer.ReadObject();
			_Subset = (VInt32)deserializer.ReadObject();
		}

		/// <summary>
		/// Value-type parameter set handed to the resource manager, carrying the mesh URI and the
		/// vertex layout the caller needs.
		/// </summary>
		private struct PS : IResourceMessage
		{
			public ZalrafenUri URI;
			public VVertexType Vertextype;

			public PS(ZalrafenUri URI)
			{
				this.URI = URI;
				this.Vertextype = VVertexType.Unspecified;
			}
			public ResourceMessageEventArgs GetMessage()
			{
				// Progress text for the load; a null URI prints as <null>.
				return new ResourceMessageEventArgs("Loading Mesh {0}", this.URI != null ? this.URI.ToString() : "<null>");
			}
		}

		class MeshResourceGenerator : IResourceGenerator
		{
			/// <summary>
			/// One shared instance with no state, passed to every GetResource call in this class.
			/// </summary>
			public static MeshResourceGenerator Singleton = new MeshResourceGenerator();
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				try 
				{
					// parameterSet must be a boxed PS; any other type throws here and the outer
					// catch returns null.
					PS ps = (PS)parameterSet;
					Mesh mesh = null;
					ExtendedMaterial[] mtrl = null;
					// With a null URI no load is tried, yet a resource holding a null mesh and
					// null materials is still produced.
					if (ps.URI!=null)
					{
						try{
							
							int matCount=0;
							// The stream is disposed right after loading, and matCount receives
							// the material count from the loader.
							using(Stream stream=manager.Renderer.UriManager.GetReadStream(ps.URI)){
								mesh=VEncapsulatedMesh.Load(stream, device.Device, MeshFlags.Managed, out matCount);
							}

							// Conversion happens only when a layout was requested and the loaded
							// declaration cannot satisfy it.
							if(ps.Vertextype!=VVertexType.Unspecified){
								VVertexType meshVType=VVertexTypeElements.GetVertexType(mesh.Declaration);
								if(! VVertexTypeElements.IsDeclarationSufficient(ps.Vertextype, meshVType))
								{
									VertexElement[] decls=VVertexTypeElements.Get(ps.Vertextype);
									mesh=mesh.Clone(MeshFlags.Managed, decls, device.Device);
									// Tangents are computed only for Vertex32WNTex and
									// Vertex32WNTBi, whose calls differ in the third argument; the
									// WNT and WN layouts are cloned without this step.
									if(ps.Vertextype!=VVertexType.Vertex32WNT && ps.Vertextype!=VVertexType.Vertex32WN){
										if(ps.Vertextype==VVertexType.Vertex32WNTex){
											mesh.ComputeTangent(0, 0, -1, 0);
										}else if(ps.Vertextype==VVertexType.Vertex32WNTBi){
											mesh.ComputeTangent(0, 0, 0, 0);
										}
									}
								}
							}
							
							// Only the material count comes from the file; the entries keep their
							// default values.
							mtrl=new ExtendedMaterial[matCount];
																					
						}catch(Exception e){
							// A load or conversion error is logged and generation continues with
							// whatever mesh was obtained, which may be null.
							VLog.Error("MeshLoader", "Loading Mesh failed.", e);
						}
					}

					// A reuse resource is updated in place and returned as the same object instead
					// of allocating a new one.
					if (reuse != null) 
					{
						((VResMesh)reuse).SetMesh(mesh, mtrl, new Vector3(), new Vector3());
						return reuse;
					}
					else
						return new VResMesh(manager, device, mesh, mtrl, new Vector3(), new Vector3());
				}
				catch { }
				// Any other failure yields null rather than an exception.
				return null;
			}



	
		}

		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
		{
			// ps is a struct field, so this line changes the component's own copy, and boxing it
			// for GetResource passes a snapshot of it.
			ps.Vertextype=vertexType;
			return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, MeshResourceGenerator.Singleton, ps, device);
		}

		PS ps;

		int subSet = -1;

		protected override bool ShouldRenderSubset(int id)
		{
			// A negative subSet draws every subset; otherwise only the subset whose id matches is
			// drawn.
			if (subSet < 0 || id == subSet)
				return true;
			return false;
		}

		protected override bool IsSingleSubset()
		{
			// Only -1 counts as drawing all subsets here.
			if (subSet == -1)
				return false;
			return true;
		}

		protected override int GetSubsetToRender()
		{
			return this.subSet;
		}

		public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			VResMesh mesh;
			// Uses the loaded mesh's own icon when the inherited geometry is a valid VResMesh,
			// otherwise the class icon.
			if (geometry != null && geometry.IsValid && (mesh = geometry as VResMesh) != null)
			{
				return mesh.GetIcon(renderer);
			}

			return classIconProvider.GetClassIcon(this.GetType());
		}

		#region IManagedCategories Members

		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		public string[] GetDefaultCollapsed()
		{
			// The Tester category starts collapsed.
			return new string[] { 
				"Tester",
			};
		}

		public string[] GetSortedCats()
		{
			// Fixed order in which the property categories are listed.
			return new string[] { 
				"Asset",
				"Mesh",
				"Tester",
				"State",
			};
		}

		#endregion

		#region IUriLoader Members

		ZalrafenUri[] IUriLoader.GetURIs(UriManager uriManager)
		{
			// Returns null when there is no File slot or its URI is not marked for serialization;
			// otherwise returns a one-element array holding the file URI.
			if (this._File == null || !this._File.ShouldSerializeUri())
				return null;

			return new ZalrafenUri[]{
				this._File.Value
			};
		}

		#endregion
	}
}
