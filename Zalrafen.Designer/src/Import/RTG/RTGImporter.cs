/*
 * Imports RTG geometry files into the designer's scene tree. RTGLoader reads the file into a
 * Direct3D mesh according to an RtgOptions object; the mesh is saved once as a VZM file under a
 * name not yet taken, and its materials' textures can be copied into the project. Import then
 * either links one mesh node to the whole file or has AddGroup walk the loader's group hierarchy
 * recursively. AddGroup builds axis or group nodes, each followed by a nested material, texture
 * and mesh-subset chain. All mesh nodes refer to the same saved VZM, so the in-memory mesh is
 * disposed once the file is written.
 */
using System;
using System.Drawing;
using System.IO;
using System.ComponentModel;

using SlimDX;
using SlimDX.Direct3D9;

using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Import.RTG
{
  #region RTG Class

  /// <summary>
  /// Geometry importer for the "rtg" extension; the work is done by the protected Import override,
  /// with import settings supplied as RtgOptions.
  /// </summary>
  public class RTGImporter : ImporterBase
  {
    public RTGImporter()
    {
    }

    #region Override from ImporterBase

    public override string Name
    {
      get { return "RTG"; }
    }

    /// <summary>
    /// Returns the single static RtgOptions instance, the same object Import falls back to when it
    /// is given no usable options.
    /// </summary>
    public override object   DefaultOptions { get { return RtgOptions.Default; } }

    #region RTGOptions

    // *******************************************************************
    class  RtgOptions : IVSerializable
    // *******************************************************************
    {
      public static readonly RtgOptions Default = new RtgOptions();

      #region IVSerializable Members

      // ***************************************************************
      void  IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
      // ***************************************************************
      {
        // Writes format version 2. Field order here must match Deserialize exactly, and new fields
        // go at the end behind a version check.
        serializer.WriteVersion(2);

        serializer.Write((int) subMeshGrouping);
        serializer.Write(singleMesh);
        serializer.Write((int)flipCoordinates);
        serializer.Write((int)flipTextureCoordinates);
        serializer.Write((int)faceCreationMode);

        serializer.Write(normalsCreate);
        serializer.Write(importTex2Project);
        serializer.Write(localPath);
        serializer.Write(normalsFlip);
      }

      // ***************************************************************
      void  IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
      // ***************************************************************
      {
        // Accepts streams up to version 2. Version 1 streams end after localPath, so normalsFlip
        // is read only when ver is above 1 and otherwise reset to false.
        byte  ver = deserializer.ReadVersion(2);

        subMeshGrouping           = (SubMeshGrouping) deserializer.ReadInt32();
        singleMesh                = deserializer.ReadBoolean();
        flipCoordinates           = (FlipCoordinates)       deserializer.ReadInt32();
        flipTextureCoordinates    = (FlipTextureCoordinates)deserializer.ReadInt32();
        faceCreationMode          = (FaceCreationMode)      deserializer.ReadInt32();

        normalsCreate             = deserializer.ReadBoolean();
        importTex2Project         = deserializer.ReadBoolean();
        localPath                 = deserializer.ReadBoolean();
        if(ver>1)
          normalsFlip             = deserializer.ReadBoolean();
        else
          normalsFlip             = false;
      }

      #endregion


      SubMeshGrouping   subMeshGrouping = SubMeshGrouping.ByObjectGroup;
      FaceCreationMode  faceCreationMode = FaceCreationMode.CounterClockwise;

      bool singleMesh;
      bool normalsFlip;
      bool localPath;

      FlipCoordinates flipCoordinates;
      /// <summary>
      /// Hidden from the property grid because the per-axis bool properties below edit the same
      /// bits.
      /// </summary>
      [ System.ComponentModel.Browsable(false)  ]
      public  FlipCoordinates         FlipCoordinates         { get { return flipCoordinates; } set { flipCoordinates = value; } }

      FlipTextureCoordinates flipTextureCoordinates;
      [ System.ComponentModel.Browsable(false)  ]
      public  FlipTextureCoordinates  FlipTextureCoordinates  { get { return flipTextureCoordinates; } set { flipTextureCoordinates = value; } }

      [ VCategory("Faces")                      ]
      [ DefaultValue(FaceCreationMode.CounterClockwise) ]
      public  FaceCreationMode        Faces                   { get { return faceCreationMode; } set { faceCreationMode = value; } }

      [ DefaultValue(SubMeshGrouping.ByMaterial)]
      [VCategory("Grouping")]
      public SubMeshGrouping Grouping
      {
        get { return subMeshGrouping; }
        set { subMeshGrouping = value; }
      }

      [ VCategory("Grouping")]
      [ DefaultValue(false) ]
      public bool SingleMesh
      {
        get { return singleMesh; }
        set { singleMesh = value; }
      }

      [ VCategory("Flip Coordinates")           ]
      [ DefaultValue(false)                     ]
      public  bool                    FlipX
      { 
        // Each setter touches only its own bit. For example, with FlipX|FlipZ set, assigning FlipY
        // = false leaves FlipX|FlipZ unchanged, and assigning FlipY = true yields all three.
        get { return (flipCoordinates & FlipCoordinates.FlipX) != 0; }
        set
        {
          if(value)
            flipCoordinates |= FlipCoordinates.FlipX;
          else
            flipCoordinates &= ~FlipCoordinates.FlipX;
        }
      }

      [ VCategory("Flip Coordinates")           ]
      [ DefaultValue(false)                     ]
      public  bool                    FlipY
      { 
        get { return (flipCoordinates & FlipCoordinates.FlipY) != 0; }
        set
        {
          if(value)
            flipCoordinates |= FlipCoordinates.FlipY;
          else
            flipCoordinates &= ~FlipCoordinates.FlipY;
        }
      }

      [VCategory("Flip Coordinates")]
      [DefaultValue(false)]
      public bool FlipZ
      {
        get { return (flipCoordinates & FlipCoordinates.FlipZ) != 0; }
        set
        {
          if (value)
            flipCoordinates |= FlipCoordinates.FlipZ;
          else
            flipCoordinates &= ~FlipCoordinates.FlipZ;
        }
      }


      [ VCategory("Flip Texture Coordinates")   ]
      [ DefaultValue(false)                     ]
      public  bool                    FlipU
      { 
        // Same bit handling as the coordinate flags, applied to the texture coordinate enum.
        get { return (flipTextureCoordinates & FlipTextureCoordinates.FlipU) != 0; }
        set
        {
          if(value)
            flipTextureCoordinates |= FlipTextureCoordinates.FlipU;
          else
            flipTextureCoordinates &= ~FlipTextureCoordinates.FlipU;
        }
      }

      [ VCategory("Flip Texture Coordinates")   ]
      [ DefaultValue(false)                     ]
      public  bool                    FlipV
      { 
        get { return (flipTextureCoordinates & FlipTextureCoordinates.FlipV) != 0; }
        set
        {
          if(value)
            flipTextureCoordinates |= FlipTextureCoordinates.FlipV;
          else
            flipTextureCoordinates &= ~FlipTextureCoordinates.FlipV;
        }
      }

      [ VCategory("Normals")                    ]
      [ DefaultValue(true)                      ]
      public bool NormalsCreate
      {
        get { return normalsCreate; }
        set { normalsCreate = value; }
      } bool normalsCreate = true;

      [VCategory("Normals")]
      [DefaultValue(false)]
      public bool NormalsFlip
      {
        get { return normalsFlip; }
        set { normalsFlip = value; }
      }


      /// <summary>
      /// Controls whether Import copies material textures into the project. AddGroup then builds
      /// texture URIs from the data pool rather than from the original paths.
      /// </summary>
      [ VCategory("Textures")                   ]
      [ DefaultValue(true)                      ]
      public bool Import
      {
        get { return importTex2Project; }
        set { importTex2Project = value; }
      } bool importTex2Project = true;

      [ VCategory("Textures")                   ]
      [ DefaultValue(false)                     ]
      public bool LocalPath
      {
        get { return localPath; }
        set { localPath = value; }
      }

      public  override  string        ToString()
      {
        return "Import Options";
      }
    }

    #endregion

    public override ImporterType ImporterType
    {
      get { return ImporterType.Geometry; }
    }

    public override string[] GetManagedExtensions()
    {
      return new string[]    {"rtg"};
    }

    public override string GetFilter()
    {
      return "Alias Realtime Graphics RTG (*.rtg)|*.rtg";
    }

    protected override bool TestStreamForFormat(System.IO.Stream importStream)
    {
      return false;
    }

    public override string ToString()
    {
      return "";
    }

    protected override bool Import(SlimDX.Direct3D9.Device device, string path,
      UriManager uriManager, IVContainer container, Zalrafen.Kernel.CModel.VLinkable selected, TreeBuilder treeBuilder, object options)
    {
      // Progress starts with a total of 4; in hierarchy mode the group count is added to it later.
      VProgressEventArgs  progress = new VProgressEventArgs(0, 4, "Importing RTG");

      {
        // A null or foreign options object falls back to the shared default instance, so the later
        // property reads never see null.
        RtgOptions o  = options as RtgOptions;
        if (o==null)  o = RtgOptions.Default;

        RTGLoader loader = new RTGLoader(device,path);
        // Argument order must match RTGLoader.Create. The raw flag enums are passed, not the
        // per-axis bool properties.
        Mesh mesh = loader.Create( o.Grouping, 
                                   o.FlipCoordinates, o.FlipTextureCoordinates, 
                                   o.Faces, o.NormalsCreate,o.NormalsFlip,
                                   o.SingleMesh, o.LocalPath);
        
        // A null mesh means loading failed; the method returns false without saving anything or
        // touching the tree.
        if(mesh!=null)
        {
          int[] mats2Subs;
          
          // The out array is indexed by subset index and yields an index into mats, as AddGroup
          // uses it: mats[array[subset]].
          ExtendedMaterial[] mats = loader.GetExtendedMaterials(out mats2Subs);
          bool importedTex = false;
          // Texture import runs only when enabled and when materials exist. Its result tells
          // AddGroup whether textures now live in the project's data pools.
          if(o.Import && mats!=null && mats.Length>0)
            importedTex = ImportFile.ImportTextures(uriManager, mats);
         
          // Save the mesh into its own VZM
          string name       = Path.GetFileNameWithoutExtension(path);
          ZalrafenUri uri = null;
          // Probes for a free file name with no upper bound. For "car.rtg" it tries car.vzm, then
          // car_1.vzm, car_2.vzm, and so on, stopping at the first URI the manager reports as
          // missing.
          for(int i=0;true;i++)
          {
            string s        = (i!=0) ? String.Format("{0}_{1}",name,i) : name;
            uri = ZalrafenUri.FromDataPool(DataPool.MeshBasics, Path.ChangeExtension(s, "vzm"));
            if(!uriManager.Exists(uri))
              break;
          }

          {
            // The using block closes the write stream before any tree node refers to the file.
            using(System.IO.Stream stream = uriManager.GetWriteStream(uri))
              VEncapsulatedMesh.Save(stream,mesh);
          }

          if(!o.SingleMesh)
          {
            VLinkableContainer rotator;

            // Adds the total group count from the loader's hierarchy to the progress total.
            progress.AddTotal(loader.GroupHierarchy.GetTotalGroupCount());

            // A new container named after the file holds the whole imported hierarchy. AddGroup
            // creates every node inside it and starts linking under its root's first link list.
            rotator   = treeBuilder.CreateContainer(container,Path.GetFileNameWithoutExtension(path));

            AddGroup(progress, uri,rotator.Root.LinkLists[0], loader.GroupHierarchy,Path.GetDirectoryName(path),rotator,treeBuilder,mats,mats2Subs, importedTex);

            // Whichever branch is taken, the new container is linked under the selected object's
            // first link list when one exists. Otherwise it goes under the target container's
            // root, but only if that container is a VLinkableContainer; if not, it is left
            // unlinked.
            if (selected!=null && selected.LinkLists.Count>0)
                                                // Use the same "container" as the selected one...
              treeBuilder.LinkTo(rotator, selected.LinkLists[0]);
            else
            {
              if (container is VLinkableContainer)
                ((VLinkableContainer)container).Root.LinkLists[0].LinkTo(rotator);
            }
          }
          else
          {
            Zalrafen.Basics.VMesh vMesh     = treeBuilder.CreateMesh(container);
            // -1 is set here instead of one of the subset indices (0 or greater) that AddGroup
            // assigns, and the node points at the whole saved file.
            vMesh.Subset                  = -1;

            vMesh.File                    = uri;

                                                // Add it to the source
            if (selected!=null && selected.LinkLists.Count>0)
                                                // Use the same "container" as the selected one...
              treeBuilder.LinkTo(vMesh, selected.LinkLists[0]);
            else
            {
              // Same fallback as the hierarchy branch: link under the root only when the container
              // is a VLinkableContainer.
              if (container is VLinkableContainer)
                ((VLinkableContainer)container).Root.LinkLists[0].LinkTo(vMesh);
            }
          }
        }
        else
          return false;
        
        // The mesh is released here because the scene refers to the saved VZM through its URI, not
        // to this object.
        if (mesh != null)
          mesh.Dispose();
      }

      return true;
    }

    /// <summary>
    /// Depth-first walk of the group hierarchy. Children are processed in list order, and each
    /// child's subtree is finished before its next sibling. A null Groups list ends recursion for
    /// that branch.
    /// </summary>
    private void AddGroup(VProgressEventArgs progress, ZalrafenUri uri, ILinkList linkList, GroupHierachy group, 
      string path, IVContainer master,TreeBuilder treeBuilder, ExtendedMaterial[] mats, int[] subs2mat, bool imported)
    {
      if(group.Groups==null) return;

      foreach(GroupHierachy child in group.Groups)
      {
        Zalrafen.Basics.Axis      child_axis    = null;
        Zalrafen.Basics.Group     child_group   = null;
        ILinkList               childLinks    = null;
        // Children that are not ArtfObject become transform axes. ArtfObject children become plain
        // groups with no transform values copied.
        if(!child.ArtfObject)
        {
          child_axis                = treeBuilder.CreateAxis(master, child.GroupName);

          child_axis.RotationCenterX= child.rotPiv.X;
          child_axis.RotationCenterY= child.rotPiv.Y;
          // Every Z component of pivots, translation and Z rotation is negated, while scale Z is
          // not. This mirrors the data along Z, switching handedness between the file and the
          // scene.
          child_axis.RotationCenterZ= -child.rotPiv.Z;
          child_axis.ScalingCenterX = child.scalPiv.X;
          child_axis.ScalingCenterY = child.scalPiv.Y;
          child_axis.ScalingCenterZ = -child.scalPiv.Z;
          child_axis.PositionX      = child.trans.X;
          child_axis.PositionY      = child.trans.Y;
          child_axis.PositionZ      = -child.trans.Z;
          // Converts radians to degrees. For example, rot.X of 1.5708 becomes about 90.
          float o                   = (180.0f/3.141592653589f);
          child_axis.RotationX      = child.rot.X*o;
          child_axis.RotationY      = child.rot.Y*o;
          child_axis.RotationZ      = -child.rot.Z * o;
          child_axis.ScalingX       = child.scal.X;
          child_axis.ScalingY       = child.scal.Y;
          child_axis.ScalingZ       = child.scal.Z;
          treeBuilder.LinkTo(child_axis, linkList,Int32.MaxValue);
          childLinks                = child_axis.LinkLists[0] ;
        }
        else
        {
          child_group               = treeBuilder.CreateGroup(master, child.GroupName);
          treeBuilder.LinkTo(child_group, linkList,Int32.MaxValue);
          childLinks                = child_group.LinkLists[0] ;
        }
        // A negative SubsetIndex means the group carries no geometry, so no material, texture or
        // mesh nodes are created for it.
        int s = child.SubsetIndex;
        if (s>=0)
        {
          // Translates the subset index into a material index first. The same material can
          // therefore back several subsets, and each use gets its own SetMaterial node.
          ExtendedMaterial mat  = mats[subs2mat[s]];
          
          Zalrafen.Basics.SetMaterial vMat  = treeBuilder.CreateMaterial(master);
          vMat.Ambient                    = mat.MaterialD3D.Ambient.ToColor();
          vMat.Emissive                   = mat.MaterialD3D.Emissive.ToColor();
          vMat.Specular                   = mat.MaterialD3D.Specular.ToColor();
          // Diffuse is made fully opaque here. The original diffuse alpha is kept separately as a
          // percentage, so 0.5 becomes AlphaValue 50.
          vMat.Diffuse                    = System.Drawing.Color.FromArgb(255,mat.MaterialD3D.Diffuse.ToColor());
          vMat.Sharpness                  = mat.MaterialD3D.Power;
          vMat.AlphaValue                 = mat.MaterialD3D.Diffuse.Alpha * 100.0f;

          treeBuilder.LinkTo(vMat, childLinks,Int32.MaxValue);
          // From here childLinks moves down the chain, so the texture nests under the material and
          // the mesh under the texture, or directly under the material when there is no texture.
          childLinks                      = vMat.LinkLists[0];

          // Empty or whitespace-only texture names create no texture node.
          if(mat.TextureFileName!=null && mat.TextureFileName.Trim()!="")
          {
            Zalrafen.ImageProc.SetTexture vTex=null;
            // The name is lowercased only for the extension test. The URIs below use the original
            // TextureFileName.
            string file               = mat.TextureFileName.ToLower();
            
            // DDS files get a DDS loader and a URI in the Textures pool. Any other extension gets
            // an ImageLoader and a URI in the Images pool.
            if(file.EndsWith(".dds"))
            {
              Zalrafen.ImageProc.DDSLoader dds;
              vTex                      = treeBuilder.CreateTexture(master, out dds);
              // Imported textures are found by file name alone in the data pool, with the original
              // directory dropped. Otherwise the original path is used as written.
              if (imported)
                dds.File = ZalrafenUri.FromDataPool(DataPool.Textures, Path.GetFileName(mat.TextureFileName));
              else
                dds.File = ZalrafenUri.FromPath(mat.TextureFileName);
            }
            else
            {
              Zalrafen.ImageProc.ImageLoader il;
              vTex                      = treeBuilder.CreateTexture(master, out il);
              if (imported)
              {
                il.File                   = ZalrafenUri.FromDataPool(DataPool.Images, Path.GetFileName(mat.TextureFileName));
              }
              else
              {
                il.File                   = ZalrafenUri.FromPath(mat.TextureFileName);
              }
            }

            treeBuilder.LinkTo(vTex, childLinks);
            childLinks                = vTex.LinkLists[0];
          }

          Zalrafen.Basics.VMesh     vMesh = treeBuilder.CreateMesh(master);
          // Each mesh node selects one subset of the shared saved file through s. Every group's
          // geometry is a slice of the same VZM.
          vMesh.Subset                  = s;
          treeBuilder.LinkTo(vMesh, childLinks);

          vMesh.File                    = uri;
        }

        // Recursion starts from the axis or group's own link list, not from the end of the
        // material chain, so grandchild groups are siblings of the material node rather than
        // children of the mesh.
        if (!child.ArtfObject)
          AddGroup(progress, uri,child_axis.LinkLists[0],child,path,master,treeBuilder,mats, subs2mat, imported);
        else
          AddGroup(progress, uri, child_group.LinkLists[0], child, path, master, treeBuilder, mats, subs2mat, imported);
      }
    
    }

    #endregion
  }

  #endregion

}
