/*
 * Loads a DirectX .x file through Direct3D 9 and prepares what XImporter needs: an optimized mesh,
 * its material array, and a GroupHierachy that maps frames to subset indices. The constructor only
 * checks the input. GetMesh does all the work and must run before GroupHierarchy or
 * GetExtendedMaterials return anything. For grouped imports the file is read twice, once as a flat
 * mesh and once as a frame tree, and mat2Subset links the two by matching each frame's materials
 * to the flat mesh's material indices. In simple mode, one group and one default gray material
 * replace the file's materials.
 */
using System;
using System.IO;
using System.Collections;
using Zalrafen.Kernel.Gfx;

using SD = System.Drawing;
using SM = SlimDX;
using SMD = SlimDX.Direct3D9;

namespace Zalrafen.Import
{
	internal class XLoader
	{
		private SMD.Device device;
		private string path;
		private string fileName;
		private SMD.ExtendedMaterial[] extMaterials;
		/// <summary>
		/// Maps each distinct material to an ascending list of the material indices that use it;
		/// AddChild consumes entries from the front of each list.
		/// </summary>
		private Hashtable mat2Subset;
		/// <summary>
		/// Built by GetMesh; null until then.
		/// </summary>
		private GroupHierachy hierarchy;

	
		/// <summary>
		/// Keeps directory and file name separately; GetMesh and ParseGroupHierachyFromX join them
		/// again.
		/// </summary>
		internal XLoader(SMD.Device device, string path)
		{
			if (device == null)
                throw new ArgumentNullException("Device is Null!");

			this.device = device;

			this.path = Path.GetDirectoryName(path); 
			this.fileName = Path.GetFileName(path); 
			if(!File.Exists(path))
				throw new ArgumentException("Specified X-File not found");
		}

		public GroupHierachy GroupHierarchy
		{
			get
			{
				return hierarchy; 
			}
		}

        public SMD.ExtendedMaterial[] GetExtendedMaterials()
		{
			return extMaterials;
		}

        public SMD.Mesh GetMesh(bool createNormals, XSubMeshGrouping grouping, bool singleMesh, bool localPath)
		{
			string fileName = Path.Combine(path, this.fileName);

			// Materials are read right after loading, and their indices serve as subset indices
			// from here on.
			SMD.Mesh mesh = SMD.Mesh.FromFile(device, fileName, SMD.MeshFlags.SystemMemory);
			extMaterials = mesh.GetMaterials();

			int[] adjacency	  = new int[mesh.FaceCount * 3];
			int[] newToOldFace = new int[mesh.FaceCount];
			// Adjacency is generated with epsilon 0, so only exactly matching vertex positions
			// count as shared, before the in-place optimization.
			mesh.GenerateAdjacency(0);
			mesh.OptimizeInPlace(SMD.MeshOptimizeFlags.VertexCache|SMD.MeshOptimizeFlags.AttributeSort, out newToOldFace, out adjacency);

			// Normals are added only when they are requested and missing: the mesh is cloned with
			// a normal channel, the old mesh is released, and normals are computed.
			if((mesh.VertexFormat & SMD.VertexFormat.Normal) != SMD.VertexFormat.Normal && createNormals)
			{
				SMD.Mesh old = mesh;
				mesh = old.Clone(device, old.CreationOptions, old.VertexFormat | SMD.VertexFormat.Normal);
				old.Dispose();
				mesh.ComputeNormals();
			}

			if(grouping != XSubMeshGrouping.Simple)
			{
				mat2Subset = new Hashtable(extMaterials.Length);
                
				// map all materials to the subsets using them, makes assignment much
				// more easier
				for(int i = 0; i < extMaterials.Length; i++)
				{
					// Materials that compare equal through the wrapper share one list, so equal
					// materials 0 and 2 give one key holding [0, 2].
					ExtMaterialWrap wrap = new ExtMaterialWrap(extMaterials[i]);
					if(mat2Subset.ContainsKey(wrap))
					{
						ArrayList list = (ArrayList)mat2Subset[wrap];
						list.Add(i);
					}
					else
					{
						ArrayList list = new ArrayList();
						list.Add(i);
						mat2Subset.Add(wrap, list);
					}
				}

				// The frame pass depends on mat2Subset being complete.
				ParseGroupHierachyFromX();
				hierarchy.CleanHierarchyTree(ObjectInSubtree.All);

                //fix special file
                if (hierarchy.ChildGroupCount == 0 && hierarchy.MeshInChild)
                {
                    // When cleaning leaves a root that has a mesh but no children, a child named
                    // mesh takes subset 0 and the root's transform, and the root becomes identity,
                    // because XImporter only creates nodes for children.
                    GroupHierachy fix = new GroupHierachy("mesh");
                    fix.SubsetIndex = 0;
                    fix.MeshInChild = true;
                    fix.transform = hierarchy.transform;
                    hierarchy.transform = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
                    hierarchy.AddGroup(fix);
                }

				for(int i = 0; i < extMaterials.Length; i++)
				{
					if(extMaterials[i].TextureFileName != null && extMaterials[i].TextureFileName.Trim() != "")
					{
						// Relative names are resolved against the .x file's directory, so
						// tex\a.png next to C:\m\f.x becomes C:\m\tex\a.png; rooted names are kept
						// unless localPath is set, which keeps only the file name in that
						// directory.
						string fileName2 = extMaterials[i].TextureFileName;
						if(!Path.IsPathRooted(fileName2))
                            extMaterials[i].TextureFileName = Path.Combine(path, fileName2);
						else
						    if(localPath)
							extMaterials[i].TextureFileName = Path.Combine(path, Path.GetFileName(fileName2));
					}
				}
			}
			// create single Group
			else if (grouping == XSubMeshGrouping.Simple)
			{
				mesh.LockAttributeBuffer(SMD.LockFlags.None);

				mesh.UnlockAttributeBuffer();

				// One artificial group covers subset 0, so XImporter builds one Group node and one
				// mesh node for it.
				GroupHierachy group = new GroupHierachy("default");
				group.SubsetIndex = 0;
				group.ArtfObject = true;
				hierarchy = new GroupHierachy();
				hierarchy.AddGroup(group);

				// fake material and texture data, beacause X loads always 
				// materials and textures and the mesh needs materials.This may
				// cause problem if the X files has textures but they should not
				// be loaded
				extMaterials = new SMD.ExtendedMaterial[1];
				extMaterials[0] = new SMD.ExtendedMaterial();
				SMD.Material material = new SMD.Material();
				// Color4 takes alpha first, so these colors are opaque: black emissive and
				// ambient, 0.7 gray diffuse and 0.4 gray specular.
				material.Emissive = new SM.Color4(1.0f, 0.0f, 0.0f, 0.0f);				
				material.Diffuse = new SM.Color4(1.0f, 0.7f, 0.7f, 0.7f);
				material.Ambient = new SM.Color4(1.0f, 0.0f, 0.0f, 0.0f);	
				material.Specular = new SM.Color4(1.0f, 0.4f, 0.4f, 0.4f);
				material.Power	 = 30.0f;
				extMaterials[0].TextureFileName = null;
				extMaterials[0].MaterialD3D = material;
			}

			// because torii supports only RGB-Format, all alpha values are
			// set to 1. If the Alpha value is 0, all channels are changed 
			// to keep the piment object
			for(int i = 0; i < extMaterials.Length; i++)
			{
				// Material is a value type, so this copy is changed and then written back at the
				// end of the loop.
				SMD.Material material = extMaterials[i].MaterialD3D;
    
				SM.Color4 color;
    
				// Only an alpha of exactly 0 is raised: (0, 0.5, 0.5, 0.5) becomes (1, 0.5, 0.5,
				// 0.5), while an alpha of 0.3 stays as it is.
				if(material.Diffuse.Alpha == 0)
				{
					SM.Color4 tmp = material.Diffuse;
					color = new SM.Color4(tmp.ToColor3());
					color.Alpha = 1;
					material.Diffuse = color;
				}
				if(material.Ambient.Alpha == 0)
				{
					SM.Color4 tmp = material.Ambient;
					color = new SM.Color4(tmp.ToColor3());
					color.Alpha = 1;
					material.Ambient = color;
				}
				if(material.Emissive.Alpha == 0)
				{
					SM.Color4 tmp = material.Emissive;
					color = new SM.Color4(tmp.ToColor3());
					color.Alpha = 1;
					material.Emissive = color;
				}
				if(material.Specular.Alpha == 0)
				{
					SM.Color4 tmp = material.Specular;
					color = new SM.Color4(tmp.ToColor3());
					color.Alpha = 1;
					material.Specular = color;
				}

				extMaterials[i].MaterialD3D = material;
			}

			return mesh;
		}

		private void ParseGroupHierachyFromX()
		{
			// Allocate Hierachy
			AllocateHierarchyDerived allocHier = new AllocateHierarchyDerived();

			// create group structure
			SMD.AnimationController controller = null;
			// The frame tree comes from the derived allocator; the cast below throws if the root
			// frame is not a FrameDerived.
			SMD.Frame root = SMD.Frame.LoadHierarchyFromX(device, Path.Combine(path, fileName), SMD.MeshFlags.Managed, allocHier, null, out controller);

			// Allocate and fill hierachy
			hierarchy = new GroupHierachy();
			FrameDerived frame = (FrameDerived)root;
			AddChild(frame, hierarchy);
        }

		// handles the recursive parsing of the sibling element 
		// of a frame
		private void AddSibling(FrameDerived frame, GroupHierachy group)
		{
			// group is the parent of the chain: each later sibling becomes another child of it and
			// is filled by AddChild, with an empty name replaced by _.
			while(frame.Sibling != null)
			{
				string name = frame.Sibling.Name;
				if(name == null || name == "")
					name = "_";

				GroupHierachy groupNew = new GroupHierachy(name);
				group.AddGroup(groupNew);
		
				AddChild((FrameDerived)frame.Sibling, groupNew);

				frame = (FrameDerived)frame.Sibling;
			}
		}
		

		// handles the recursive parsing of the childnode element 
		// of a frame
		private void AddChild(FrameDerived frame, GroupHierachy group)
		{
			// fill hierachy object with data, because they are used 
			// to create Zalrafen Torii group structure
			SM.Matrix trafo = frame.TransformationMatrix;
			group.transform = trafo;
			// The pivot is the matrix translation row plus the Root group's pivot, so a Root pivot
			// of (1,0,0) and a translation of (0,2,0) give (1,2,0); the scaling pivot is the same
			// point.
			group.rotPiv = new SM.Vector3(trafo.M41, trafo.M42, trafo.M43);
			if(group.Root != null)
				group.rotPiv += group.Root.rotPiv;
			group.scalPiv = group.rotPiv;

			// does the Frame Object contains a mesh container
			if(frame.ContainsMesh == false)
            {
				// -1 marks a frame without geometry, and XImporter makes no mesh node for it.
				group.SubsetIndex = -1;
            }
			else
			{
				group.MeshInChild = true;
				SMD.ExtendedMaterial[] matMesh = frame.MeshContainer.GetMaterials();
				if(matMesh != null && matMesh.Length > 0)
				{
					if(matMesh.Length == 1)
					{
						// translate the animation material reference to then
						// non animation material reference
						ExtMaterialWrap wrap = new ExtMaterialWrap(matMesh[0]);
						// Takes and removes the first unused index for this material, so the next
						// frame with an equal material gets the next one: [0, 2] yields 0 and then
						// 2.
						ArrayList list = (ArrayList)mat2Subset[wrap];
						group.SubsetIndex = (int)list[0];
                        list.RemoveAt(0);
					}
					else
					{
						// With several materials, the frame itself holds no subset; one artificial
						// child per material is added instead, named Box_1, Box_2 and so on for a
						// frame named Box.
						group.SubsetIndex = -1;
						for(int i = 0; i < matMesh.Length; i++)
						{
							GroupHierachy subGroup = new GroupHierachy(group.GroupName + "_" + (i + 1));
							group.AddGroup(subGroup);

							ExtMaterialWrap wrap = new ExtMaterialWrap(matMesh[i]);
							ArrayList list = (ArrayList)mat2Subset[wrap];
							subGroup.SubsetIndex = (int)list[0];
							subGroup.ArtfObject = true;
							subGroup.MeshInChild = true;
						    list.RemoveAt(0);
						}
					}
				}
				else
					group.SubsetIndex = 0;
			}

			// parsing recursive child elements
			if(frame.FirstChild != null)
			{
				// The first child is added under group, and its siblings go under the same group
				// through AddSibling.
				string name = frame.FirstChild.Name;
				if(name == null || name == "")
					name = "_";

				GroupHierachy groupNew = new GroupHierachy(name);
				group.AddGroup(groupNew);

				AddChild((FrameDerived)frame.FirstChild, groupNew);
				
				// parsing recursive sibling elements
				AddSibling((FrameDerived)frame.FirstChild, group);
			}
		}
	}
}
