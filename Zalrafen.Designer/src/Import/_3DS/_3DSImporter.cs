/*
 * Imports a 3DS file into the designer's scene tree. An options object chosen per call drives the
 * loader, which builds one mesh. That mesh is saved under a free name in the geometry pool. Then
 * either one mesh node is linked in, or a container is built that mirrors the loader's group
 * hierarchy as chains of axis, material, texture and subset-mesh nodes, all pointing at the saved
 * file. The options persist through a versioned serializer whose field order must match on both
 * sides.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.Serialization;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Windows;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Designer.Shared;
using Zalrafen.Import;
using Zalrafen.ImageProc;
using Zalrafen.Basics;

using SlimDX;
using SlimDX.Direct3D9;

namespace Zalrafen.Import._3DS
{
	public class _3DSImporter : Zalrafen.Import.ImporterBase
	{
		/// <summary>
		/// Options shown in a property grid; the coordinate and texture flips are kept as flag
		/// enums, and each axis is exposed as its own bool property that toggles one bit.
		/// </summary>
		private class _3DSOptions : Zalrafen.Kernel.IO.IVSerializable
		{

			/// <summary>
			/// Shared fallback instance used whenever Import receives options of another type;
			/// changing it through its setters changes that fallback for every later such import.
			/// </summary>
			public static readonly _3DSOptions Default = new _3DSOptions();

			#region Details: Members

			/// <summary>
			/// The field initializers set the values a new instance starts with.
			/// </summary>
			private SubMeshGrouping subMeshGrouping = SubMeshGrouping.ByObjectGroup;
			private bool singleMesh;
			private FlipCoordinates flipCoordinates;
			private FlipTextureCoordinates flipTextureCoordinates;
			private FaceCreationMode faceCreationMode = FaceCreationMode.CounterClockwise;
			private bool normalsCreate = true;
			private bool importTex2Project = true;
			private float angleLimit = 30f;

			#endregion


			#region IVSerializable Members

			void Zalrafen.Kernel.IO.IVSerializable.Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
			{
				// The version is written first, then every field in a fixed order, with enums
				// stored as Int32; Deserialize must read them back in exactly this order and with
				// the same types.
				serializer.WriteVersion(1);

				serializer.Write((int)this.subMeshGrouping);
				serializer.Write(this.singleMesh);
				serializer.Write((int)this.flipCoordinates);
				serializer.Write((int)this.flipTextureCoordinates);
				serializer.Write((int)this.faceCreationMode);
				serializer.Write(this.normalsCreate);
				serializer.Write(this.importTex2Project);
				serializer.Write(this.angleLimit);
			}

			void Zalrafen.Kernel.IO.IVSerializable.Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
			{
				// Reads mirror Serialize field for field; adding or reordering a field means
				// changing both methods together.
				deserializer.ReadVersion(1);

				this.subMeshGrouping = (SubMeshGrouping) deserializer.ReadInt32();
				this.singleMesh = deserializer.ReadBoolean();
				this.flipCoordinates = (FlipCoordinates) deserializer.ReadInt32();
				this.flipTextureCoordinates = (FlipTextureCoordinates)deserializer.ReadInt32();
				this.faceCreationMode = (FaceCreationMode) deserializer.ReadInt32();
				this.normalsCreate = deserializer.ReadBoolean();
				this.importTex2Project = deserializer.ReadBoolean();
				this.angleLimit = deserializer.ReadSingle();
			}

			#endregion

			#region Details: Properties

			/// <summary>
			/// Hidden from the grid so that the FlipX/FlipY/FlipZ bools edit the bits, while Import
			/// passes this whole enum to the loader.
			/// </summary>
			[Browsable(false)]
			public FlipCoordinates FlipCoordinates
			{
				get { return this.flipCoordinates; }
				set { this.flipCoordinates = value; }
			}

			[Browsable(false)]
			public FlipTextureCoordinates FlipTextureCoordinates
			{
				get { return this.flipTextureCoordinates; }
				set { this.flipTextureCoordinates = value; }
			}

			#endregion

			#region Properties

			[DefaultValue(FaceCreationMode.CounterClockwise)]
			[SortAttribute(1)]
			[VCategory("Faces")]
			public FaceCreationMode Faces
			{
				get { return this.faceCreationMode; }
				set { this.faceCreationMode = value; }
			}


			[VCategory("Grouping")]
			[DefaultValue(SubMeshGrouping.ByMaterial)]
			[SortAttribute(7)]
			public SubMeshGrouping Grouping
			{
				get { return this.subMeshGrouping; }
				set { this.subMeshGrouping = value; }
			}

			[DefaultValue(false)]
			[SortAttribute(8)]
			[VCategory("Grouping")]
			public bool SingleMesh
			{
				get { return this.singleMesh; }
				set { this.singleMesh = value; }
			}

			[VCategory("Flip Coordinates")]
			[SortAttribute(2)]
			[DefaultValue(false)]
			public bool FlipX
			{
				// The getter tests one bit; the setter ORs it in or masks it out and leaves the
				// other bits alone, e.g. FlipX|FlipZ with FlipY set to true becomes
				// FlipX|FlipY|FlipZ.
				get { return (this.flipCoordinates & FlipCoordinates.FlipX) != 0; }
				set	
				{
					if(value) this.flipCoordinates |= FlipCoordinates.FlipX;
					else this.flipCoordinates &= ~FlipCoordinates.FlipX;
				}
			}
			[SortAttribute(3)]
			[VCategory("Flip Coordinates")]
			[DefaultValue(false)]
			public bool FlipY
			{
				get { return (this.flipCoordinates & FlipCoordinates.FlipY) != 0; }
				set	
				{
					if(value) this.flipCoordinates |= FlipCoordinates.FlipY;
					else this.flipCoordinates &= ~FlipCoordinates.FlipY;
				}
			}
			[SortAttribute(4)]
			[VCategory("Flip Coordinates")]
			[DefaultValue(false)]
			public bool FlipZ
			{
				get { return (this.flipCoordinates & FlipCoordinates.FlipZ) != 0; }
				set	
				{
					if(value) this.flipCoordinates |= FlipCoordinates.FlipZ;
					else this.flipCoordinates &= ~FlipCoordinates.FlipZ;
				}
			}
			[SortAttribute(5)]
			[VCategory("Flip Texture Coordinates")]
			[DefaultValue(false)]
			public bool FlipU
			{
				get { return (this.flipTextureCoordinates & FlipTextureCoordinates.FlipU) != 0; }
				set	
				{
					if(value) this.flipTextureCoordinates |= FlipTextureCoordinates.FlipU;
					else this.flipTextureCoordinates &= ~FlipTextureCoordinates.FlipU;
				}
			}
			[VCategory("Flip Texture Coordinates")]
			[DefaultValue(false)]
			[SortAttribute(6)]
			public bool FlipV
			{
				get { return (this.flipTextureCoordinates & FlipTextureCoordinates.FlipV) != 0; }
				set	
				{
					if(value) this.flipTextureCoordinates |= FlipTextureCoordinates.FlipV;
					else this.flipTextureCoordinates &= ~FlipTextureCoordinates.FlipV;
				}
			}


			[DefaultValue(true)]
			[VCategory("Normals")]
			[SortAttribute(9)]
			public bool NormalsCreate
			{
				get { return this.normalsCreate; }
				set { this.normalsCreate= value; }
			}

			/// <summary>
			/// The grid limits this to 0 to 90 in steps of 1; Import passes it to the loader
			/// together with NormalsCreate.
			/// </summary>
			[MinMax(0f,90f,1f)]
			[DefaultValue(30f)]
			[VCategory("Normals")]
			[SortAttribute(10)]
			public float AngleLimit
			{
				get { return this.angleLimit; }
				set { this.angleLimit = value; }
			}

			/// <summary>
			/// When true, Import copies material textures into the project, and AddGroup then
			/// points texture nodes at data pool URIs instead of the original paths.
			/// </summary>
			[VCategory("Textures")]
			[DefaultValue(true)]
			[SortAttribute(11)]
			public bool Import
			{
				get { return this.importTex2Project; }
				set { this.importTex2Project = value; }
			
			}

			#endregion

			public override string ToString()
			{
				return "Import Options";
			}
	}
	public _3DSImporter()
	{
	}

	public override string Name
	{
		get { return "3DS"; }
	}

	public override object DefaultOptions
	{
		get { return _3DSOptions.Default; }
	}

  public override Zalrafen.Import.ImporterType ImporterType
	{
		get { return ImporterType.Geometry; }
	}

	public override string[] GetManagedExtensions()
	{
		return new string[] { "3ds" };
	}

	public override string GetFilter()
	{
		return "3D Studio 3DS (*.3ds)|*.3ds";
	}

	/// <summary>
	/// Returns false for every stream, so this importer never claims a stream by its content.
	/// </summary>
	protected override bool TestStreamForFormat(Stream importStream)
	{
		return false;
	}

	public override string ToString()
	{
		return "";
	}


	protected override bool Import(Device device, string path, UriManager uriManager, IVContainer container, VLinkable selected, TreeBuilder treeBuilder, object options)
	{
		// Starts with a total of 4; the multi-node branch later adds the number of groups in the
		// hierarchy.
		VProgressEventArgs progress = new VProgressEventArgs(0, 4, "Importing 3DS");

		_3DSOptions import;
		// Any other options object, including null, falls back to the shared Default.
		if(options is _3DSOptions) import = (_3DSOptions)options;
		else import = _3DSOptions.Default;

		_3DSLoader loader = new _3DSLoader(device, path);

		// A null mesh makes Import return false before anything is written or linked.
		Mesh cm = loader.Create(import.Grouping, import.FlipCoordinates, import.FlipTextureCoordinates, import.Faces,
			import.NormalsCreate, import.AngleLimit, import.SingleMesh, true);
		if(cm != null)
		{
			int[] subs2mats;
			// subs2mats maps a mesh subset index to an index into mats; AddGroup resolves each
			// group's material through it.
			ExtendedMaterial[] mats = loader.GetExtendedMaterials(out subs2mats);

			bool imported = false;
			// imported stays false when the option is off or there are no materials, which keeps
			// texture nodes on the original file paths.
			if(import.Import && mats != null && mats.Length > 0)
			{
				imported = ImportFile.ImportTextures(uriManager, mats);
			}

			string s = Path.GetFileNameWithoutExtension(path);
			ZalrafenUri u = null;
			// Tries names until the URI is free: for "car.3ds" it tries "car.vzm", then
			// "car_1.vzm", "car_2.vzm" and so on.
			for(int i = 0;; i++)
			{
				string file = i==0 ? s : string.Format("{0}_{1}", s, i);
				u = ZalrafenUri.FromDataPool(DataPool.Geometries, Path.ChangeExtension(file, "vzm"));
				if(!uriManager.Exists(u)) break;
			}

			// The mesh is written once; every VMesh node created below refers to this file through
			// u rather than to cm.
			using(Stream stream = uriManager.GetWriteStream(u))
				VEncapsulatedMesh.Save(stream, cm);

			// With several nodes, a container named after the file gets the group tree under the
			// first link list of its root.
			if(!import.SingleMesh)
			{
				progress.AddTotal(loader.GroupHierarchy.GetTotalGroupCount());
				VLinkableContainer master = treeBuilder.CreateContainer(container, Path.GetFileNameWithoutExtension(path));

				AddGroup(
					progress, u, master.Root.LinkLists[0], loader.GroupHierarchy,
					Path.GetDirectoryName(path), master, treeBuilder, mats, subs2mats, imported
					);

				// The new node goes under the selected node's first link list if it has one,
				// otherwise under the container's root if the container is a VLinkableContainer;
				// in any other case it is not linked.
				if(selected != null && selected.LinkLists.Count > 0)
					treeBuilder.LinkTo(master, selected.LinkLists[0]);
				else if(container is VLinkableContainer)
					((VLinkableContainer)container).Root.LinkLists[0].LinkTo(master);
			}
			else
			{
				VMesh m = treeBuilder.CreateMesh(container);
				// Unlike the per-group nodes in AddGroup, which take a real subset index, this
				// node gets -1.
				m.Subset = -1;

				m.File = u;

				if(selected != null && selected.LinkLists.Count > 0)
					treeBuilder.LinkTo(m, selected.LinkLists[0]);
				else if(container is VLinkableContainer)
					((VLinkableContainer)container).Root.LinkLists[0].LinkTo(m);
			}

			// Disposed once saved, since every node built here refers to the saved file and not to
			// this mesh object.
			if(cm != null) cm.Dispose();


			return true;
		}

		return false;

	}
	/// <summary>
	/// Walks the group hierarchy depth first. For each child group it appends an axis node to
	/// linkList. If the group has a subset and ArtfObject is false, it then chains material,
	/// optional texture and subset mesh below that axis. Child groups are attached to the axis's
	/// own link list, not to the end of that chain.
	/// </summary>
	private void AddGroup(VProgressEventArgs progress, ZalrafenUri uri, ILinkList linkList, GroupHierachy group, string path, IVContainer master, 
		TreeBuilder treeBuilder, ExtendedMaterial[] mats, int[] subs2mat, bool imported)
	{
		// A group without children ends this branch of the recursion.
		if(group.Groups == null) return;

        foreach (GroupHierachy g in group.Groups)
        {
            Axis a = null;
            ILinkList ll = null;

            a = treeBuilder.CreateAxis(master, g.GroupName);
            a.PositionX = g.transform.M41;
            a.PositionY = g.transform.M42;

            // X and Y are copied from the translation row, while Z is negated.
            a.PositionZ = (float)-g.transform.M43;

            const float rad2deg = 180f / (float)Math.PI;

            // Radians become degrees, and the Y and Z components are swapped, e.g. rot.Z = π/2
            // gives RotationY = 90.
            a.RotationX = g.rot.X * rad2deg;
            a.RotationY = g.rot.Z * rad2deg;
            a.RotationZ = g.rot.Y * rad2deg;

            a.ScalingX = g.scal.X;
            a.ScalingY = g.scal.Y;
            a.ScalingZ = g.scal.Z;

            treeBuilder.LinkTo(a, linkList, int.MaxValue);
            // ll tracks the end of the current chain; each node linked below becomes the new ll,
            // so the order is axis, material, texture, mesh.
            ll = a.LinkLists[0];

            int matIndex = g.SubsetIndex;
            if (matIndex >= 0 && !g.ArtfObject)
            {

                // mats and subs2mat must both be non-null here, and subs2mat must cover matIndex.
                ExtendedMaterial m = mats[subs2mat[matIndex]];
                SetMaterial mat = treeBuilder.CreateMaterial(master);

                mat.Ambient = m.MaterialD3D.Ambient.ToColor();
                mat.Emissive = m.MaterialD3D.Emissive.ToColor();
                mat.Specular = m.MaterialD3D.Specular.ToColor();
                // Diffuse is forced opaque; its alpha goes to AlphaValue on a 0 to 100 scale, e.g.
                // 0.5 becomes 50.
                mat.Diffuse = Color.FromArgb(255, m.MaterialD3D.Diffuse.ToColor());
                mat.Sharpness = m.MaterialD3D.Power;
                mat.AlphaValue = m.MaterialD3D.Diffuse.Alpha * 100f;

                treeBuilder.LinkTo(mat, ll, int.MaxValue);
                ll = mat.LinkLists[0];

                // Null, empty or whitespace-only texture names add no texture node, so the mesh
                // links directly under the material.
                if (m.TextureFileName != null && m.TextureFileName.Trim() != "")
                {
                    SetTexture tex = null;

                    // Lowercased only for the test, so ".DDS" also takes the DDS branch.
                    string ext = m.TextureFileName.ToLower();
                    if (ext.EndsWith(".dds"))
                    {
                        DDSLoader ic;
                        tex = treeBuilder.CreateTexture(master, out ic);

                        // Imported textures are looked up by file name alone in the Textures pool;
                        // otherwise the path stored in the material is used.
                        if(imported)
                            ic.File = ZalrafenUri.FromDataPool(DataPool.Textures, Path.GetFileName(m.TextureFileName));
                        else
                            ic.File = ZalrafenUri.FromPath(m.TextureFileName);
                        
                    }
                    else
                    {
                        ImageLoader ic;
                        tex = treeBuilder.CreateTexture(master, out ic);

						// Non-DDS images use the Images pool instead of Textures.
						if(imported)
							ic.File = ZalrafenUri.FromDataPool(DataPool.Images, Path.GetFileName(m.TextureFileName));
						else
							ic.File = ZalrafenUri.FromPath(m.TextureFileName);
                    }

                    treeBuilder.LinkTo(tex, ll);
                    ll = tex.LinkLists[0];
                }

                VMesh tg = treeBuilder.CreateMesh(master);
                // Each group node draws only its own subset of the single saved mesh file.
                tg.Subset = matIndex;

                treeBuilder.LinkTo(tg, ll);

                tg.File = uri;
            }

            // Recurses with the axis's link list, so children inherit the axis transform but not
            // this group's material or texture.
            AddGroup(progress, uri, a.LinkLists[0], g, path, master, treeBuilder, mats, subs2mat, imported);
        }

	}
}

}
