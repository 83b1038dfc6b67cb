/*
 * Imports an OBJ file by loading it through OBJLoader with the settings held in ObjOptions,
 * optionally copying its textures into the project, and saving the Direct3D mesh under a free name
 * in the geometry data pool. It then builds scene nodes in one of two layouts. One is a single
 * mesh node. The other is a container whose group tree mirrors the loader's group hierarchy, where
 * each group that owns a subset gets a chained material, an optional texture and a mesh node.
 * ObjOptions is stored with a version number so that older option streams still load.
 */
namespace Zalrafen.Import.OBJ{
	using System;


	using System.IO;
  using System.ComponentModel;
  using System.Drawing;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.Remoting;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.IO;
  using System.Runtime.Serialization;
  using SlimDX.Direct3D9;

	using Zalrafen.Designer.Shared;
	using Zalrafen.Basics;
	using Zalrafen.ImageProc;

  /// <summary>
  /// Imports Alias/Wavefront OBJ files. The geometry is stored as a mesh file in the
  /// model data pool and the scene is built from groups, materials, textures and meshes.
  /// </summary> 
  public class OBJImporter : ImporterBase
  {
    #region Construction
    /// <summary>
    /// Creates a new instance of the <code>OBJImporter</code> class.
    /// </summary> 
    public OBJImporter()
    {
    }
    #endregion 

    /// <summary>
    /// Gets the plugin name as it should appear in menus and lists.
    /// </summary> 
    public override string Name
    {
      get { return "OBJ"; }
    }

    /// <summary>
    /// The returned object is one shared static instance, and Import also falls back to it when the
    /// options passed in are not ObjOptions.
    /// </summary>
    public override object DefaultOptions
    {
      get { return ObjOptions.Default; }
    }

    public override ImporterType ImporterType
    {
      get
      {
        return Zalrafen.Import.ImporterType.Geometry;
      }
    }

    /// <summary>
    /// Gets the list of file extensions, supported by this plugin.
    /// </summary> 
    public override string[] GetManagedExtensions()
    {
      return new string[] { "obj" };
    }
    /// <summary>
    /// Gets a filter as used by the standard windows file dialog to select
    /// a file for this plugin.
    /// </summary> 
    public override string GetFilter()
    {
      return "Alias/Wavefront OBJ (*.obj)|*.obj";
    }

    protected override bool TestStreamForFormat(Stream importStream)
    {
      return false;
    }

    #region ToString()
    public override string ToString()
    {
      return "";
    }
    #endregion

    [Serializable]
    private class ObjOptions : IVSerializable
    {
      /// <summary>
      /// This single mutable instance is shared, so changing its properties changes the settings of
      /// every later import that falls back to it.
      /// </summary>
      public static readonly ObjOptions Default = new ObjOptions();

      private OBJSubMeshGrouping subMeshGrouping = OBJSubMeshGrouping.ByMaterial;
      private bool singleMesh = false;

      /// <summary>
      /// Combined bitwise by FlipX, FlipY and FlipZ; the raw enum properties are hidden from the
      /// property grid so that only those per-axis booleans show.
      /// </summary>
      private FlipCoordinates flipCoordinates = FlipCoordinates.Default;
      private FlipTextureCoordinates flipTextureCoordinates = FlipTextureCoordinates.Default;
      private FaceCreationMode faceCreationMode = FaceCreationMode.CounterClockwise;
      private bool normalsCreate = true;
      private bool importTex2Project = true;

      private bool normalsFlip = false;

      #region IVSerializable Members

      /// <summary>
      /// The write order must match Deserialize exactly. normalsFlip comes last and is only read
      /// when the stored version is above 1, so any new field belongs after it together with a
      /// higher version.
      /// </summary>
      void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
      {
        serializer.WriteVersion(2);
        serializer.Write((int)subMeshGrouping);
        serializer.Write(singleMesh);
        serializer.Write((int)flipCoordinates);
        serializer.Write((int)flipTextureCoordinates);
        serializer.Write((int)faceCreationMode);
        serializer.Write(normalsCreate);
        serializer.Write(importTex2Project);

        serializer.Write(normalsFlip);
      }

      void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
      {
        // A version 1 stream ends after importTex2Project, so normalsFlip is not read from it and
        // is reset to false.
        var version = deserializer.ReadVersion(2);

        subMeshGrouping = (OBJSubMeshGrouping)deserializer.ReadInt32();
        singleMesh = deserializer.ReadBoolean();
        flipCoordinates = (FlipCoordinates)deserializer.ReadInt32();
        flipTextureCoordinates = (FlipTextureCoordinates)deserializer.ReadInt32();
        faceCreationMode = (FaceCreationMode)deserializer.ReadInt32();
        normalsCreate = deserializer.ReadBoolean();
        importTex2Project = deserializer.ReadBoolean();
        if(version>1)
          normalsFlip = deserializer.ReadBoolean();
        else
          normalsFlip = false;
      }

      #endregion

      [Browsable(false)]
      public FlipCoordinates FlipCoordinates
      {
        get { return flipCoordinates; }
        set { flipCoordinates = value; }
      }

      [Browsable(false)]
      public FlipTextureCoordinates FlipTextureCoordinates
      {
        get { return flipTextureCoordinates; }
        set { flipTextureCoordinates = value; }
      }

      [DefaultValue(FaceCreationMode.CounterClockwise), VCategory("Faces")]
      public FaceCreationMode Faces
      {
        get { return faceCreationMode; }
        set { faceCreationMode = value; }
      }

      [DefaultValue(OBJSubMeshGrouping.ByMaterial), VCategory("Grouping")]
      public OBJSubMeshGrouping Grouping
      {
        get { return subMeshGrouping; }
        set { subMeshGrouping = value; }
      }

      [DefaultValue(false), VCategory("Grouping")]
      public bool SingleMesh
      {
        get { return singleMesh; }
        set { singleMesh = value; }
      }

      [DefaultValue(false), VCategory("Flip Coordinates")]
      public bool FlipX
      {
        // The getter tests one bit, and the setter sets the bit with OR or clears it with AND-NOT.
        // For example, FlipX set, then FlipY = true gives FlipX|FlipY, and then FlipX = false
        // leaves only FlipY.
        get { return (flipCoordinates & FlipCoordinates.FlipX) != 0; }
        set {
          if (value) flipCoordinates |= FlipCoordinates.FlipX;
          else flipCoordinates &= ~FlipCoordinates.FlipX;
        }
      }

      [DefaultValue(false), VCategory("Flip Coordinates")]
      public bool FlipY
      {
        get { return (flipCoordinates & FlipCoordinates.FlipY) != 0; }
			  set {
				  if (value) flipCoordinates |= FlipCoordinates.FlipY;
				  else flipCoordinates &= ~FlipCoordinates.FlipY;
			  }
      }

      [DefaultValue(false), VCategory("Flip Coordinates")]
      public bool FlipZ
      {
        get { return (flipCoordinates & FlipCoordinates.FlipZ) != 0; }
        set {
          if (value) flipCoordinates |= FlipCoordinates.FlipZ;
          else flipCoordinates &= ~FlipCoordinates.FlipZ;
        }
      }

      [DefaultValue(false), VCategory("Flip Texture Coordinates")]
      public bool FlipU
      {
        get { return (flipTextureCoordinates & FlipTextureCoordinates.FlipU) != 0; }
        set {
          if (value) flipTextureCoordinates |= FlipTextureCoordinates.FlipU;
          else flipTextureCoordinates &= ~FlipTextureCoordinates.FlipU;
        }
      }

      [DefaultValue(false), VCategory("Flip Texture Coordinates")]
      public bool FlipV
      {
        get { return (flipTextureCoordinates & FlipTextureCoordinates.FlipV) != 0; }
        set {
          if (value) flipTextureCoordinates |= FlipTextureCoordinates.FlipV;
          else flipTextureCoordinates &= ~FlipTextureCoordinates.FlipV;
        }
      }

      [DefaultValue(true), VCategory("Normals")]
      public bool NormalsCreate
      {
        get { return normalsCreate; }
        set { normalsCreate = value; }
      }

      [DefaultValue(false), VCategory("Normals")]
      public bool NormalsFlip
      {
        get { return normalsFlip; }
        set { normalsFlip = value; }
      }

      /// <summary>
      /// Besides choosing whether ImportFile.ImportTextures runs, this decides whether AddGroup
      /// points textures at the data pools or at the paths stored in the materials.
      /// </summary>
      [DefaultValue(true), VCategory("Textures")]
      public bool Import
      {
        get { return importTex2Project; }
        set { importTex2Project = value; }
      }

      public override string ToString()
      {
        return "Import Options";
      }
    }

    protected override bool Import(SlimDX.Direct3D9.Device device, string path, UriManager uriManager, IVContainer container, VLinkable selected, TreeBuilder treeBuilder, object options)
    {
      // The total starts at 4 and grows by the group count only in the multi-node layout; only
      // AddGroup advances it.
      VProgressEventArgs progress = new VProgressEventArgs(0, 4, "Importing OBJ");


      // A null options object or one of another type falls back to the shared defaults.
      var importOptions = options as ObjOptions;
      if (importOptions == null)
        importOptions = ObjOptions.Default;

      OBJLoader loader = new OBJLoader(device, path);
      Mesh objMesh = loader.Create(importOptions.Grouping, importOptions.FlipCoordinates, importOptions.FlipTextureCoordinates, importOptions.Faces, importOptions.NormalsCreate, importOptions.NormalsFlip);
      // A failed load returns false before any mesh file is written or any node is created.
      if (objMesh == null) return false;

      int[] mat2mat;
      // mat2mat maps a subset index to an index in extendedMaterials; AddGroup uses it to find
      // each subset's material.
      ExtendedMaterial[] extendedMaterials = loader.GetExtendedMaterials(out mat2mat);

      bool importedTextures = false;
      // importedTextures stays false when the option is off or there are no materials, so AddGroup
      // then refers to the original texture paths.
      if (importOptions.Import && extendedMaterials != null && extendedMaterials.Length > 0)
        importedTextures = ImportFile.ImportTextures(uriManager, extendedMaterials);

      string name = Path.GetFileNameWithoutExtension(path);
      ZalrafenUri meshUri = null;
      // The loop has no end condition and stops only after it writes a file. It tries "chair.vzm",
      // then "chair_1.vzm", "chair_2.vzm" and so on until it finds a URI that does not exist yet.
      for (int i = 0; ; i++)
      {
        string baseName = (i == 0) ? name : string.Format("{0}_{1}", name, i);
        meshUri = ZalrafenUri.FromDataPool(DataPool.Geometries, Path.ChangeExtension(baseName, "vzm"));

        if (!uriManager.Exists(meshUri))
        {
          using (var stream = uriManager.GetWriteStream(meshUri))
            VEncapsulatedMesh.Save(stream, objMesh);
          break;
        }
      }

      if (!importOptions.SingleMesh)
      {
        progress.AddTotal(loader.GroupHierarchy.GetTotalGroupCount());
        var root = treeBuilder.CreateContainer(container, Path.GetFileNameWithoutExtension(path));
        // The loader's top hierarchy node is passed in itself, so only its children and their
        // descendants become Group nodes under the container root.
        AddGroup(progress, meshUri, root.Root.LinkLists[0], loader.GroupHierarchy, Path.GetDirectoryName(path), root, treeBuilder, extendedMaterials, mat2mat, importedTextures);

        // The new root goes under the selected node's first link list, or else under the
        // container's root. If neither applies, it is left unlinked.
        if (selected != null && selected.LinkLists.Count > 0)
          treeBuilder.LinkTo(root, selected.LinkLists[0]);
        else if (container is VLinkableContainer)
          ((VLinkableContainer)container).Root.LinkLists[0].LinkTo(root);
      }
      else
      {
        var vmesh = treeBuilder.CreateMesh(container);
        // This single node covers the file as a whole with subset -1, unlike the per-group nodes,
        // which each get a non-negative subset index.
        vmesh.Subset = -1;
        vmesh.File = meshUri;

        if (selected != null && selected.LinkLists.Count > 0)
          treeBuilder.LinkTo(vmesh, selected.LinkLists[0]);
        else if (container is VLinkableContainer)
          ((VLinkableContainer)container).Root.LinkLists[0].LinkTo(vmesh);
      }

      // The mesh is released once saved; the scene nodes refer to it only through meshUri.
      if (objMesh != null) objMesh.Dispose();
      return true;
    }

    /// <summary>
    /// Works depth-first. Each child hierarchy node becomes a Group appended to linkList, and the
    /// progress is advanced once for each hierarchy node that has a child list.
    /// </summary>
    private void AddGroup(VProgressEventArgs progress, ZalrafenUri uri, ILinkList linkList, GroupHierachy group, string path, IVContainer master, TreeBuilder treeBuilder, ExtendedMaterial[] mats, int[] mat2mat, bool imported)
    {
      // A null child list ends the recursion, and such a node does not advance the progress.
      if (group.Groups == null) return;

      progress.Advance("Group " + group.GroupName);

      foreach (GroupHierachy g in group.Groups)
      {
        Group newGroup = null;

        newGroup = treeBuilder.CreateGroup(master, g.GroupName);

        treeBuilder.LinkTo(newGroup, linkList, int.MaxValue);

        ILinkList attachTo = newGroup.LinkLists[0];

        // A negative subset index means the group holds no geometry, so it gets only a Group node
        // and the recursion continues into its children.
        int subsetIndex = g.SubsetIndex;

        if (subsetIndex >= 0)
        {

          if (mats != null)
          {
            // The subset index is translated before the lookup. For example, subset 3 with
            // mat2mat[3] = 1 uses extendedMaterials[1].
            var mat = mats[mat2mat[subsetIndex]];

            var setMaterial = treeBuilder.CreateMaterial(master);
            setMaterial.Ambient = mat.MaterialD3D.Ambient.ToColor();
            setMaterial.Emissive = mat.MaterialD3D.Emissive.ToColor();
            setMaterial.Specular = mat.MaterialD3D.Specular.ToColor();
            // Diffuse is forced opaque, and its alpha is stored separately as AlphaValue scaled by
            // 100, so 0.5 becomes 50.
            setMaterial.Diffuse = Color.FromArgb(255, mat.MaterialD3D.Diffuse.ToColor());
            setMaterial.Sharpness = mat.MaterialD3D.Power;
            setMaterial.AlphaValue = mat.MaterialD3D.Diffuse.Alpha * 100;

            treeBuilder.LinkTo(setMaterial, attachTo, int.MaxValue);
            // The nodes form a chain of group, then material, then optional texture, then mesh,
            // with each one linked under the previous node's first link list.
            attachTo = setMaterial.LinkLists[0];

            if (mat.TextureFileName != null && mat.TextureFileName.Trim() != "")
            {
              SetTexture texture = null;
              // The case-insensitive extension check sends DDS files to a DDSLoader and every
              // other file to an ImageLoader.
              if (mat.TextureFileName.ToLower().EndsWith(".dds"))
              {
                DDSLoader loader;
                texture = treeBuilder.CreateTexture(master, out loader);
                // Imported textures are referenced by file name alone in the Textures pool.
                // Otherwise the path written in the material is used as given.
                if (imported)
                  loader.File = ZalrafenUri.FromDataPool(DataPool.Textures, Path.GetFileName(mat.TextureFileName));
                else loader.File = ZalrafenUri.FromPath(mat.TextureFileName);
              }
              else
              {
                ImageLoader loader;
                texture = treeBuilder.CreateTexture(master, out loader);
                // Non-DDS textures that were imported are looked up by file name in the Images
                // pool.
                if (imported)
                  loader.File = ZalrafenUri.FromDataPool(DataPool.Images, Path.GetFileName(mat.TextureFileName));
                else loader.File = ZalrafenUri.FromPath(mat.TextureFileName);
              }
              treeBuilder.LinkTo(texture, attachTo);
              attachTo = texture.LinkLists[0];
            }
          }
          var vmesh = treeBuilder.CreateMesh(master);
          // Every mesh node points at the same saved file and differs only by subset index.
          vmesh.Subset = subsetIndex;
          treeBuilder.LinkTo(vmesh, attachTo);
          vmesh.File = uri;
        }
        // Recursing with the group's own link list puts nested groups directly under their parent
        // group, beside the material chain rather than inside it.
        AddGroup(progress, uri, newGroup.LinkLists[0], g, path, master, treeBuilder, mats, mat2mat, imported);
      }
    }
  }
}
