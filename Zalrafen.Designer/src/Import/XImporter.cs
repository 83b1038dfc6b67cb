/*
 * Imports a DirectX .x file into the project. An XLoader reads and prepares the mesh, its
 * materials and a group hierarchy. Import writes the mesh once as a .vzm file in the internal mesh
 * pool and then builds scene nodes that refer to it. With SingleMesh set, one mesh node covers the
 * whole file; otherwise AddGroup walks the hierarchy recursively and creates an axis or group per
 * entry, each with a chain of material, optional texture and subset mesh below it. Textures may
 * first be copied into the project, and whether that succeeded decides if texture nodes point into
 * the data pools or at the original files.
 */
namespace Zalrafen.Import
{
	using System;
	using System.IO;
	using System.ComponentModel;
	using Zalrafen.Basics;
	using Zalrafen.Designer;
	using Zalrafen.Designer.Shared;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.IO;

	using SD = System.Drawing;
	using SM = SlimDX;
	using SMD = SlimDX.Direct3D9;

	/// <summary>
	/// Importer to Import X DirectX Files
	/// </summary>
	public class XImporter : ImporterBase
	{
		/// <summary>
		///  X-Options Class
		/// </summary>
		class XOptions : IVSerializable
		{
			public XOptions()
			{
			}

			[System.ComponentModel.DefaultValue(XSubMeshGrouping.ByMaterial)]
			[VCategory("Grouping")]
			public XSubMeshGrouping Grouping
			{
				get
				{
					return subMeshGrouping;
				}
				set
				{
					subMeshGrouping = value;
				}
			}

			/// <summary>
			/// When true, Import makes one mesh node for the whole file instead of the per-group
			/// node tree.
			/// </summary>
			[System.ComponentModel.DefaultValue(false)]
			[VCategory("Grouping")]
			public bool SingleMesh
			{
				get
				{
					return  singleMesh;
				}
				set
				{
					singleMesh = value;
				}
			}

			[System.ComponentModel.DefaultValue(true)]
			[VCategory("Normals")]
			public bool NormalsCreate
			{
				get
				{
					return normalsCreate;
				}
				set
				{
					normalsCreate = value;
				}
			}

			/// <summary>
			/// When true, Import copies the material textures into the project before building
			/// nodes.
			/// </summary>
			[VCategory("Textures")]
			[System.ComponentModel.DefaultValue(true)]			
			public bool Import
			{
				get
				{
					return importTex2Project;
				}
				set
				{
					importTex2Project = value;
				}
			}

			/// <summary>
			/// Passed to XLoader, which then moves rooted texture paths into the .x file's
			/// directory, keeping only the file name.
			/// </summary>
			[VCategory("Textures")]
			[System.ComponentModel.DefaultValue(false)]			
			public bool LocalPath
			{
				get
				{
					return localPath;
				}
				set
				{
					localPath = value;
				}
			}

			/// <summary>
			/// These initial values match the DefaultValue attributes on the properties above.
			/// </summary>
			private XSubMeshGrouping subMeshGrouping = XSubMeshGrouping.ByMaterial;
			private bool normalsCreate = true;
			private bool importTex2Project = true;
			private bool singleMesh = false;
			private bool localPath = false;

			/// <summary>
			/// Shared instance, returned by DefaultOptions and used by Import whenever the options
			/// passed in are not an XOptions.
			/// </summary>
			public static readonly XOptions Default = new XOptions();

			/// <summary>
			/// Writes version 2 and then the fields in a fixed order; Deserialize must read them
			/// back in exactly this order, so a new field goes at the end with a higher version.
			/// </summary>
			void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
			{
				serializer.WriteVersion(2);

				serializer.Write((int)subMeshGrouping);
				serializer.Write(normalsCreate);
				serializer.Write(importTex2Project);
				serializer.Write(localPath);
				serializer.Write(singleMesh);
			}

			void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
			{
				byte version = deserializer.ReadVersion(2);

				subMeshGrouping		= (XSubMeshGrouping)deserializer.ReadInt32();
				normalsCreate		= deserializer.ReadBoolean();
				importTex2Project	= deserializer.ReadBoolean();
				localPath			= deserializer.ReadBoolean();

				// Version 1 data ends after localPath, so singleMesh falls back to false for it.
				if(version >= 2)
				{
					singleMesh = deserializer.ReadBoolean();
				}
				else
					singleMesh = false;

			}
                        
			public override string ToString()
			{
				return "Import Options X";
			}
		}

		public XImporter() { }

		public override string Name { get { return "X"; } }
        
		public override object DefaultOptions
		{ 
			get
			{
				return XOptions.Default;
			}
		}

        public override ImporterType ImporterType { get { return ImporterType.Geometry; } }

        public override string[] GetManagedExtensions() { return new string[] { "x" }; }
        
        public override string GetFilter() { return "DirectX File X (*.x)|*.x"; }

		/// <summary>
		/// Returns false for every stream, so no stream is recognised as .x by its content.
		/// </summary>
		protected override bool TestStreamForFormat(Stream importStream)
		{
			return false;
		}

        public override string ToString()
        {
            return "";
        }

		protected override bool Import(SMD.Device device, string path, UriManager uriManager, IVContainer container, VLinkable selected, TreeBuilder treeBuilder, object options)
		{
			VProgressEventArgs progress = new VProgressEventArgs(0, 100, "Importing X-File");

			XOptions opt = options as XOptions;
			if (opt == null)
				opt = XOptions.Default;

			// The XLoader constructor throws if the device is null or the file does not exist.
			XLoader loader = new XLoader(device, path);
			// GetMesh also fills the materials and hierarchy that are read below, so it must run
			// before GetExtendedMaterials and GroupHierarchy.
			SMD.Mesh mesh = loader.GetMesh(opt.NormalsCreate, opt.Grouping, opt.SingleMesh, opt.LocalPath);
			
			if(mesh == null)
				return false;

			SMD.ExtendedMaterial[] mats = loader.GetExtendedMaterials();
			bool imported = false;

			// imported records whether ImportTextures succeeded; AddGroup uses it to choose pool
			// URIs over file paths.
			if(opt.Import && mats != null && mats.Length > 0)
			{
				imported = ImportFile.ImportTextures(uriManager, mats);
			}

			string urlName = Path.GetFileNameWithoutExtension(path);

			ZalrafenUri uri = null;
			// Tries names until one is free: for chair.x this is chair.vzm, then chair_1.vzm,
			// chair_2.vzm and so on, so an existing mesh is not overwritten.
			int counter = 0;
			while(true)
			{
                string name = (counter == 0) ? urlName : String.Format("{0}_{1}", urlName, counter);
				uri = ZalrafenUri.FromDataPool(DataPool.InternalMesh, Path.ChangeExtension(name, "vzm"));
				if(uriManager.Exists(uri) == false)
					break;
				counter += 1;
			}
			
			// The mesh is stored once, and every mesh node created below refers to this URI and
			// selects its part by subset index.
			using(Stream stream = uriManager.GetWriteStream(uri))
			{
				Zalrafen.Kernel.Gfx.VEncapsulatedMesh.Save(stream, mesh);
			}

			if(opt.SingleMesh == false)
			{
				// Adds one step per group so that the Advance calls in AddGroup count against the
				// total.
				progress.AddTotal(loader.GroupHierarchy.GetTotalGroupCount());
                
				// Nodes are built inside a new container named after the file, starting at its
				// root's first link list.
				VLinkableContainer container2 = treeBuilder.CreateContainer(container, Path.GetFileNameWithoutExtension(path));
				AddGroup(progress, uri, container2.Root.LinkLists[0], loader.GroupHierarchy, Path.GetDirectoryName(path), container2, treeBuilder, mats, imported);

				// The container goes under the selected node if it has a link list; otherwise
				// under the target container's root if that container is linkable.
				if(selected != null && selected.LinkLists.Count > 0)
				{
					treeBuilder.LinkTo(container2, selected.LinkLists[0]);
				}
				else if (container is VLinkableContainer)
				{
					((VLinkableContainer)container).Root.LinkLists[0].LinkTo(container2);
				}
			}
			else
			{
				VMesh meshNode = treeBuilder.CreateMesh(container);
                // The single node gets subset -1 rather than a subset index.
                meshNode.Subset = -1;
                meshNode.File = uri;

                if (selected != null && selected.LinkLists.Count > 0)
                {
                    treeBuilder.LinkTo(meshNode, selected.LinkLists[0]);
                }
                else if (container is VLinkableContainer)
                {
                    ((VLinkableContainer)container).Root.LinkLists[0].LinkTo(meshNode);
                }
			}
            
            // The Direct3D mesh is needed only for saving, so it is released before returning.
            if (mesh != null)
                mesh.Dispose();
                              
            return true;
		}

		/// <summary>
		/// Turns each child of group into nodes under linkList and then recurses into that child
		/// with the new node's list. Only children are processed, so the node for the root itself
		/// is never created here.
		/// </summary>
		private void AddGroup(VProgressEventArgs progress, ZalrafenUri uri, ILinkList linkList, GroupHierachy group, string path, IVContainer master, TreeBuilder treeBuilder, SMD.ExtendedMaterial[] mats, bool imported)
		{
			if(group.Groups == null)
				return;

			// One progress step per call whose group has children.
			progress.Advance("Group " + group.GroupName);

			foreach(GroupHierachy sub_group in group.Groups)
			{
				Axis axis = null;
				Group group2 = null;
				ILinkList list = null;
				// Entries from real frames become Axis nodes with pivots; artificial entries that
				// XLoader adds for extra materials or for simple mode become plain Group nodes.
				if(sub_group.ArtfObject == false)
				{
					axis = treeBuilder.CreateAxis(master, sub_group.GroupName);
					axis.RotationCenterX =  sub_group.rotPiv.X;
					axis.RotationCenterY =  sub_group.rotPiv.Y;
					// X and Y of the pivot are copied as they are and Z is negated, for both the
					// rotation center and the scaling center.
					axis.RotationCenterZ = -sub_group.rotPiv.Z;
					axis.ScalingCenterX = sub_group.rotPiv.X;
					axis.ScalingCenterY = sub_group.rotPiv.Y;
					axis.ScalingCenterZ = -sub_group.rotPiv.Z;
					
					treeBuilder.LinkTo(axis, linkList, int.MaxValue);
					list = axis.LinkLists[0];
				}
				else
				{
					group2 = treeBuilder.CreateGroup(master, sub_group.GroupName);
					treeBuilder.LinkTo(group2, linkList, int.MaxValue);
					list = group2.LinkLists[0];
				}

				int subSetIndex = sub_group.SubsetIndex;

				// A negative index means the entry has no geometry of its own, so no material or
				// mesh nodes are made for it.
				if(subSetIndex >= 0)
				{
					// Subset index and material index are the same, so the material is looked up
					// directly.
					SMD.ExtendedMaterial mat = mats[subSetIndex];
					SetMaterial setMat = treeBuilder.CreateMaterial(master);
					setMat.Ambient = mat.MaterialD3D.Ambient.ToColor();
					setMat.Emissive = mat.MaterialD3D.Emissive.ToColor();
					setMat.Specular = mat.MaterialD3D.Specular.ToColor();
					// Diffuse is forced opaque here; its alpha goes to AlphaValue, scaled so that
					// alpha 0.5 gives 50.
					setMat.Diffuse = SD.Color.FromArgb(255, mat.MaterialD3D.Diffuse.ToColor());
					setMat.Sharpness = mat.MaterialD3D.Power;
					setMat.AlphaValue = mat.MaterialD3D.Diffuse.Alpha * 100f;

					treeBuilder.LinkTo(setMat, list, int.MaxValue);

					// Each node in the chain is linked under the previous one, giving axis or
					// group, then material, then optional texture, then mesh.
					list = setMat.LinkLists[0];

					if(mat.TextureFileName != null && mat.TextureFileName.Trim() != "")
					{
						Zalrafen.ImageProc.SetTexture setTex = null;
						// Lowercasing lets both .DDS and .dds select the DDS loader.
						string name = mat.TextureFileName.ToLower();

						if(name.EndsWith(".dds"))
						{
							Zalrafen.ImageProc.DDSLoader loader = null;

							setTex = treeBuilder.CreateTexture(master, out loader);
							// If textures were imported, the URI names the file in the DDS pool by
							// file name only; otherwise it uses the path that XLoader prepared.
							if(imported)
							{
								loader.File = ZalrafenUri.FromDataPool(DataPool.InternalDDS, Path.GetFileName(mat.TextureFileName));
							}
							else
							{
								loader.File = ZalrafenUri.FromPath(mat.TextureFileName);
							}
						}
						else
						{
							Zalrafen.ImageProc.ImageLoader loader = null;

							
							setTex = treeBuilder.CreateTexture(master, out loader);
							// Same choice as for DDS, but with the general texture pool.
							if(imported)
							{
								loader.File = ZalrafenUri.FromDataPool(DataPool.InternalTexture, Path.GetFileName(mat.TextureFileName));
							}
							else
							{
								loader.File = ZalrafenUri.FromPath(mat.TextureFileName);
							}
						}

						treeBuilder.LinkTo(setTex, list);
    					list = setTex.LinkLists[0];
                    }
					// The mesh node points at the saved file and draws only this subset.
					VMesh subMesh = treeBuilder.CreateMesh(master);
					subMesh.Subset = subSetIndex;
					treeBuilder.LinkTo(subMesh, list);
					subMesh.File = uri;
				}

				// Children are linked under the new axis or group node, after its material chain.
				if(sub_group.ArtfObject == false)
				{
					AddGroup(progress, uri, axis.LinkLists[0], sub_group, path, master, treeBuilder, mats, imported);
				}
				else
				{
					AddGroup(progress, uri, group2.LinkLists[0], sub_group, path, master, treeBuilder, mats, imported);
				}
			}
		}

	}
}
