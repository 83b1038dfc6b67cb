/*
 * Defines a cone-shaped mesh node with editable sizes, alignment, texture mode and tesselation
 * levels. Each setting is held in a variable object, saved and loaded in a fixed order, and
 * exposed as a categorized property. When geometry is requested, the current values are packed
 * into a ParameterSet, which also computes and checks the vertex and face counts. That set is
 * handed to the resource manager together with the RG singleton. RG builds or reuses a Direct3D
 * mesh, fills its vertex buffer and its 16-bit index buffer, and marks the used faces by
 * attribute; for richer vertex types it also clones the mesh and computes tangents.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics {
  /// <summary>
  /// The VCone node
  /// </summary>
  [VToolBoxItem("Cone", "Cone*", "Icons.Cone.png", AssemblyName="Zalrafen.Nodes.Design")]
  [ClassIcon   ("Icons.Cone.png", AssemblyName="Zalrafen.Nodes.Design"         )]
  [Category("Geometry")]
  [Sort(60)]
  public partial class VCone : VMeshBase, IManagedCategories {
    
    //
    // Class members
    //
    protected VSingle                         _SizeBottomX;
    protected VSingle                         _SizeBottomY;
    protected VSingle                         _SizeTopX;
    protected VSingle                         _SizeTopY;
    protected VSingle                         _SizeZ;
    /// <summary>
    /// Alignments are VAlignmentX/Y/Z members stored as ints and cast both ways in the AlignX,
    /// AlignY and AlignZ properties.
    /// </summary>
    protected VInt32                          _AlignX;
    protected VInt32                          _AlignY;
    protected VInt32                          _AlignZ;
    /// <summary>
    /// Holds a TextureMode stored as an int; the Texture property casts it both ways.
    /// </summary>
    protected VInt32                          _Texture;
    /// <summary>
    /// GetGeometryUnchecked narrows these tesselation levels to ushort and passes them to
    /// ParameterSet as segment, ring and depth counts.
    /// </summary>
    protected VInt32                          _TesselationRing;
    protected VInt32                          _TesselationSegment;
    protected VInt32                          _TesselationDepth;

    //
    // Construction, serialization and property part
    //   (those methods should be in the constructor order)
    //

    /// <summary>
    /// Default ctor
    /// </summary>
    /// <param name="site">Parent site</param>
    public VCone (VSite site, string name) : base(site, name) {
      
      // 
      // Class Members
      //
      _SizeBottomX = new VSingle    (BGroup.Default, this, 1f);
      // The defaults give a base of size 1 by 1, a top of size 0 and a depth of 1, matching the
      // DefaultValue attributes on the properties.
      _SizeBottomY = new VSingle    (BGroup.Default, this, 1f);
      _SizeTopX = new VSingle    (BGroup.Default, this, 0f);
      _SizeTopY = new VSingle    (BGroup.Default, this, 0f);
      _SizeZ = new VSingle    (BGroup.Default, this, 1f);
      _AlignX = new VInt32     (BGroup.Default, this, (int)VAlignmentX.Left);
      _AlignY = new VInt32     (BGroup.Default, this, (int)VAlignmentY.Bottom);
      _AlignZ = new VInt32     (BGroup.Default, this, (int)VAlignmentZ.Back);
      _Texture = new VInt32     (BGroup.Default, this, (int)VCone.TextureMode.Flat);
      _TesselationRing = new VInt32     (BGroup.Default, this, 5);
      _TesselationSegment = new VInt32     (BGroup.Default, this, 18);
      _TesselationDepth = new VInt32     (BGroup.Default, this, 5);

      // Only the size and tesselation variables are marked as favored; alignment and texture are
      // not.
      _SizeBottomX.Favored = true;
      _SizeBottomY.Favored = true;
      _SizeTopX.Favored = true;
      _SizeTopY.Favored = true;
      _SizeZ.Favored = true;
      _TesselationRing.Favored = true;
      _TesselationSegment.Favored = true;
      _TesselationDepth.Favored = true;
    }
    
    /// <summary>
    /// Serialization (save) of all contained variables
    /// </summary>
    /// <param name="serializer">Serializer object</param>
    /// <param name="context">Streaming context</param>
    protected override void Serialize(ISerializer serializer, StreamingContext context) {
      // Base state is written first, then version 1 and the variables. Deserialize must read them
      // in exactly this order, which puts the tesselation values before _Texture, unlike the field
      // declaration order.
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_SizeBottomX);
      serializer.Write(_SizeBottomY);
      serializer.Write(_SizeTopX);
      serializer.Write(_SizeTopY);
      serializer.Write(_SizeZ);
      serializer.Write(_AlignX);
      serializer.Write(_AlignY);
      serializer.Write(_AlignZ);
      serializer.Write(_TesselationRing);
      serializer.Write(_TesselationSegment);
      serializer.Write(_TesselationDepth);
      serializer.Write(_Texture);
    }
    
    /// <summary>
    /// Serialization (load) of all contained variables
    /// </summary>
    /// <param name="deserializer">Deserializer object</param>
    /// <param name="context">Streaming context</param>
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
      base.Deserialize(deserializer, context);
      // Reads the same sequence that Serialize writes. Changing either side alone would assign
      // values to the wrong variables, and a VSingle and a VInt32 swapping places would make the
      // cast throw.
      deserializer.ReadVersion(1);
      _SizeBottomX = (VSingle)deserializer.ReadObject();
      _SizeBottomY = (VSingle)deserializer.ReadObject();
      _SizeTopX = (VSingle)deserializer.ReadObject();
      _SizeTopY = (VSingle)deserializer.ReadObject();
      _SizeZ = (VSingle)deserializer.ReadObject();
      _AlignX = (VInt32)deserializer.ReadObject();
      _AlignY = (VInt32)deserializer.ReadObject();
      _AlignZ = (VInt32)deserializer.ReadObject();
      _TesselationRing = (VInt32)deserializer.ReadObject();
      _TesselationSegment = (VInt32)deserializer.ReadObject();
      _TesselationDepth = (VInt32)deserializer.ReadObject();
      _Texture = (VInt32)deserializer.ReadObject();
    }

    /// <summary>
    /// Each property reads the wrapped Value and writes through SetValue; the enum-typed ones cast
    /// between the enum and the stored int.
    /// </summary>
    [Category("Size"      ), DefaultValue(typeof(float),"1" )] public float  SizeBottomX { get { return this._SizeBottomX.Value      ; } set { this._SizeBottomX.SetValue(value); } }
    [Category("Size"      ), DefaultValue(typeof(float),"1" )] public float  SizeBottomY { get { return this._SizeBottomY.Value      ; } set { this._SizeBottomY.SetValue(value); } }
    [Category("Size"      ), DefaultValue(typeof(float),"0" )] public float  SizeTopX { get { return this._SizeTopX.Value      ; } set { this._SizeTopX.SetValue(value); } }
    [Category("Size"      ), DefaultValue(typeof(float),"0" )] public float  SizeTopY { get { return this._SizeTopY.Value      ; } set { this._SizeTopY.SetValue(value); } }
    [Category("Size"      ), DefaultValue(typeof(float),"1" )] public float  SizeZ { get { return this._SizeZ.Value      ; } set { this._SizeZ.SetValue(value); } }
    [Category("Align"      ), DefaultValue(typeof(VAlignmentX),"Left" )] public VAlignmentX  AlignX { get { return (VAlignmentX)this._AlignX.Value ; } set { this._AlignX.SetValue((int)value); } }
    [Category("Align"      ), DefaultValue(typeof(VAlignmentY),"Bottom" )] public VAlignmentY  AlignY { get { return (VAlignmentY)this._AlignY.Value ; } set { this._AlignY.SetValue((int)value); } }
    [Category("Align"      ), DefaultValue(typeof(VAlignmentZ),"Back" )] public VAlignmentZ  AlignZ { get { return (VAlignmentZ)this._AlignZ.Value ; } set { this._AlignZ.SetValue((int)value); } }
    [Category("Texture"      ), DefaultValue(typeof(VCone.TextureMode),"Flat" )] public VCone.TextureMode  Texture { get { return (VCone.TextureMode)this._Texture.Value ; } set { this._Texture.SetValue((int)value); } }
    /// <summary>
    /// At the MinMax upper bound of 100 for all three levels, ParameterSet gives 31822 vertices and
    /// 62212 faces, still below its 65535 limit.
    /// </summary>
    [Category("Tesselation"      ), DefaultValue(typeof(int),"5" ),MinMax(1, 100)] public int  TesselationRing { get { return this._TesselationRing.Value      ; } set { this._TesselationRing.SetValue(value); } }
    [Category("Tesselation"      ), DefaultValue(typeof(int),"18" ),MinMax(1, 100)] public int  TesselationSegment { get { return this._TesselationSegment.Value      ; } set { this._TesselationSegment.SetValue(value); } }
    [Category("Tesselation"      ), DefaultValue(typeof(int),"5" ),MinMax(1, 100)] public int  TesselationDepth { get { return this._TesselationDepth.Value      ; } set { this._TesselationDepth.SetValue(value); } }
    
    /// <summary>
    /// Keeps the parameter set of the most recent geometry request.
    /// </summary>
    ParameterSet ps;
    protected override VResGeometry GetGeometryUnchecked (VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType) {
      // Angle is always 0, and the tesselation levels are passed segment first, as the constructor
      // expects. vertexType is forwarded as given rather than derived from Texture.
      ps = new ParameterSet(SizeBottomX, SizeBottomY, SizeTopX, SizeTopY, SizeZ, 0f, AlignX, AlignY, AlignZ,
        (ushort)TesselationSegment, (ushort)TesselationRing, (ushort)TesselationDepth, Texture, vertexType);
      // The previous geometry is passed along so the generator can reuse its mesh.
      return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);      
    }
    
    public bool CanSort { get { return true; } }
    
    /// <summary>
    /// Describes one cone geometry; it travels to the resource manager as a ValueType and is
    /// unboxed in RG.GenerateResource.
    /// </summary>
    public struct ParameterSet
    {
      public readonly int NumVerts, NumFaces;
      public float BottomX, BottomY, TopX, TopY, Length, Angle;
      public VAlignmentX AlignX;
      public VAlignmentY AlignY;
      public VAlignmentZ AlignZ;
      public ushort TessLevelRing, TessLevelSegm, TessLevelLength, dummy;
      public VCone.TextureMode Texturable;
      public VVertexType Vertextype;
      
      /// <summary>
      /// Derives the vertex type from the texture mode: None gives position and normal only, and
      /// any other mode adds texture coordinates.
      /// </summary>
      public ParameterSet (float bottomX, float bottomY, float topX, float topY, float length, float angle, VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ, ushort tessLevelSegm, ushort tessLevelRing, ushort tessLevelLength, VCone.TextureMode texturable)
        : this (bottomX, bottomY, topX, topY, 
            length, angle, alignX, alignY, alignZ, 
            tessLevelSegm, tessLevelRing, tessLevelLength, 
            texturable, (texturable==TextureMode.None) ? VVertexType.NormalPosition : VVertexType.NormalPositionTexUV)
      {
      }

      public ParameterSet (float bottomX, float bottomY, float topX, float topY, float length, float angle, VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ, ushort tessLevelSegm, ushort tessLevelRing, ushort tessLevelLength, VCone.TextureMode texturable, VVertexType vertextype)
      {
        BottomX = bottomX;
        BottomY = bottomY;
        TopX = topX;
        TopY = topY;
        Length = length;
        Angle = angle;
        AlignX = alignX;
        AlignY = alignY;
        AlignZ = alignZ;
        TessLevelRing = tessLevelRing;
        TessLevelSegm = tessLevelSegm;
        TessLevelLength = tessLevelLength;
        // A struct constructor must assign every field, so dummy is set to 0.
        dummy = (ushort) 0;
        Texturable = texturable;
        Vertextype = vertextype;

        // Each cap has 2m+1 vertices for its first two rows plus m+1 per ring, where m is
        // segments+3; both caps count. The side adds m+1 vertices for each of length+2 rows.
        // Defaults 18/5/5: (43+110)*2 + 22*7 = 460.
        NumVerts =  ((tessLevelSegm+3)*2+1+tessLevelRing*(tessLevelSegm+4))*2+(tessLevelSegm+4)*(tessLevelLength+2);
        // Each cap has m fan triangles plus 2m per ring, and the side has 2m per band over
        // length+1 bands. Defaults: (21+210)*2 + 21*2*6 = 714.
        NumFaces =  (tessLevelSegm+3+tessLevelRing*(tessLevelSegm+3)*2)*2+(tessLevelSegm+3)*2*(tessLevelLength+1);
        
        // Indices are 16-bit values, so counts at or above 65535 are rejected before any buffer is
        // made.
        if(NumFaces >= 65535 || NumVerts >= 65535) throw new System.ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
      }
    }

    private static readonly string[] SORTED = new string[] {
"Size", "Align", "Tesselation", "Texture", 
"Tester", 

"State"};
    private static readonly string[] COLLAPSED = new string[] {
"Tesselation", "Texture", 
"Tester"};
    public string[] GetDefaultCollapsed() { return COLLAPSED; }
    public string[] GetSortedCats() { return SORTED; }

    /// <summary>
    /// None is the only mode that drops texture coordinates, both in the ParameterSet constructor
    /// and in GenerateResource.
    /// </summary>
    public enum TextureMode
    {
      None = 0,
      Flat = 1,
      Wrap = 2
    }

    /// <summary>
    /// Resource generator
    /// </summary>
    public partial class RG : IResourceGenerator {
      /// <summary>
      /// The private constructor makes SINGLETON the only instance.
      /// </summary>
      private RG() { }
      
      /// <summary>
      /// Unboxes the parameters, reuses or creates a mesh, and fills it. It then wraps the mesh,
      /// with its bounds and one material, in a VResMesh.
      /// </summary>
      public VResource GenerateResource (IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device) {
        ParameterSet paramSet = (ParameterSet)parameterSet;
        Mesh mesh = null;
        Vector3 vmin = Vector3.Empty, vmax = Vector3.Empty;
        
        if(paramSet.NumVerts > 0 && paramSet.NumFaces > 0)
        {
          // The textured format is assumed first. Its stride must match the format, or the reuse
          // check below misjudges vertex capacity; for example, 460 vertices at 32 bytes each need
          // 14720 bytes.
          VertexFormats        vdFormat  = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
          int                 vdStride  = CustomVertex.PositionNormalTextured.StrideSize;
          
          if(paramSet.Texturable == TextureMode.None)
          {
            vdFormat = VertexFormats.Position | VertexFormats.Normal;
            vdStride  = CustomVertex.PositionNormal.StrideSize;
          }
  
          VertexBuffer vb = null;
          IndexBuffer  ib = null;
          // The old resource is reused only if its value is a Mesh; otherwise mesh stays null and
          // a new one is created.
          if(reuse != null)
          {
            mesh = reuse.Value as Mesh;
            if(mesh != null)
            {
              vb = mesh.VertexBuffer;
              ib = mesh.IndexBuffer;
            }
          }
          // A new mesh is made if the old one is disposed, belongs to another device, uses a
          // different vertex format, or is too small. Larger buffers are kept. Index capacity is
          // bytes/2 because each index is 16 bits.
          if(mesh == null || mesh.Disposed || mesh.Device != device.Device ||
              vb.Description.VertexFormat != vdFormat ||
              (vb.Description.Size / vdStride) < paramSet.NumVerts ||
              (ib.Description.Size / 2) < paramSet.NumFaces * 3)
          { 
            mesh = new Mesh(paramSet.NumFaces, paramSet.NumVerts, MeshFlags.Managed | MeshFlags.VertexBufferManaged, vdFormat, device.Device);
            vb = mesh.VertexBuffer;
            ib = mesh.IndexBuffer;
          }
          
          // FillVertexBuffer also returns the bounding box that is handed to VResMesh.
          FillVertexBuffer(vb, paramSet, out vmin, out vmax);
          
          FillIndexBuffer(ib, paramSet);
          
          // The locked contents are replaced by a zeroed array of the same length. Faces 0 to
          // NumFaces-1 get attribute 0, and any extra faces of a larger reused mesh get 1, keeping
          // them out of subset 0.
          int[] attribs = mesh.LockAttributeBufferArray(LockFlags.None);
          attribs = new int[attribs.Length];          
          for(int i = paramSet.NumFaces; i<attribs.Length; i++)
            attribs[i] = 1;
            
          mesh.UnlockAttributeBuffer(attribs);
          
          // Default and the two basic types are served by the FVF mesh; any other type gets a
          // clone with that type's vertex elements.
          if(paramSet.Vertextype != VVertexType.Default &&
              paramSet.Vertextype != VVertexType.NormalPosition &&
              paramSet.Vertextype != VVertexType.NormalPositionTexUV)
          {
            VertexElement[] elements = VVertexTypeElements.Get(paramSet.Vertextype);
            
            mesh = mesh.Clone(MeshFlags.Managed | MeshFlags.VertexBufferManaged, elements, device.Device);
            
            // The tangent-only type passes -1 as the binormal index, while the binormal type
            // requests both at index 0.
            if(paramSet.Vertextype == VVertexType.NormalPositionTexUVTan)
              mesh.ComputeTangent( 0, 0, -1,  0);
            else if(paramSet.Vertextype == VVertexType.NormalPositionTexUVTanBin)
              mesh.ComputeTangent( 0, 0,  0,  0);
          }
        }
        // A single default material accompanies the mesh.
        ExtendedMaterial[] mats = new ExtendedMaterial[ 1 ];
        
        // When a resource was supplied, its wrapper is updated in place and returned, even if a
        // new or cloned mesh was built.
        if(reuse != null) 
        { 
          ((VResMesh)reuse).SetMesh(mesh, mats, vmin, vmax); 
          return reuse; 
        }
        return new VResMesh(manager, device, mesh, mats, vmin, vmax);
        
      }
      
      /// <summary>
      /// Writes indices in this order: front fan, front rings, back fan, back rings, side bands.
      /// Each cap's vertices form a row of m, then ring+1 rows of m+1, and the side vertices follow
      /// both caps.
      /// </summary>
      private void FillIndexBuffer (IndexBuffer ib, ParameterSet paramSet) {
        int  i, j, k;
        // m is the number of steps around the cone, n-1 is the number of ring passes per cap, and
        // o is the number of side bands.
        int  m = paramSet.TessLevelSegm + 3;
        int n = paramSet.TessLevelRing + 1;
        int o = paramSet.TessLevelLength + 1;
        int     offset = 0, offset2 = 0;
        
        // Fan triangle i joins vertex i of the first row with vertices i and i+1 of the second
        // row, which starts at m.
        ushort[] m1 = new ushort[3] { (ushort)(0), (ushort) (m), (ushort)(m + 1) };
      
        // Quad template between the row starting at m and the next row at 2m+1: two triangles
        // sharing the edge from m to 2m+2. Adding offset2 moves it one row at a time.
        ushort[] n1 = new ushort[6] { (ushort)(m), (ushort) ((m + 1)*2 - 1), (ushort)((m + 1)*2), (ushort)(m), (ushort)((m + 1)*2), (ushort)(m + 1) };
        
        ushort[] data = new ushort[paramSet.NumFaces * 3];
        
        // Front Face
        for (i = 0; i<m; i++)
        {
          data[i * 3] = (ushort)(m1[0] + i);
          data[i * 3 + 1] = (ushort)(m1[1] + i);
          data[i * 3 + 2] = (ushort)(m1[2] + i);
        }
        
        // Back Face
        offset = ((paramSet.TessLevelRing << 1) + 1) * ((paramSet.TessLevelSegm + 3) * 3);
        offset2 = ((paramSet.TessLevelSegm + 3) * 2 + 1 + paramSet.TessLevelRing * (paramSet.TessLevelSegm + 4));
        for (i = 0; i<m; i++)
        {
          data[i * 3 + offset] = (ushort)(m1[0] + i + offset2);
          data[i * 3 + offset + 1] = (ushort)(m1[1] + i + offset2);
          data[i * 3 + offset + 2] = (ushort)(m1[2] + i + offset2);
        }
        
        // Front rings follow the front fan at slot m*3. Each ring writes m quads of 6 indices and
        // then shifts by one row of m+1 vertices.
        offset = (m) * 3;
        offset2 = 0;
        for (j = 1; j<n; j++)
        {
          for (i = 0; i<m; i++)
          {
            data[offset] = (ushort)(n1[0] + i + offset2);
            data[offset + 1] = (ushort)(n1[1] + i + offset2);
            data[offset + 2] = (ushort)(n1[2] + i + offset2);
            data[offset + 3] = (ushort)(n1[3] + i + offset2);
            data[offset + 4] = (ushort)(n1[4] + i + offset2);
            data[offset + 5] = (ushort)(n1[5] + i + offset2);
            offset += 6;
          }
          offset2 += m + 1;
        }
        
        // Back rings start after the back fan, with the same per-ring stepping.
        offset = ((paramSet.TessLevelRing << 1) + 1) * ((paramSet.TessLevelSegm + 3) * 3) + (m) * 3;
        
        offset2 = ((paramSet.TessLevelSegm + 3) * 2 + 1 + paramSet.TessLevelRing * (paramSet.TessLevelSegm + 4));
        for (j = 1; j<n; j++)
        {
          for (i = 0; i<m; i++)
          {
            data[offset] = (ushort)(n1[0] + i + offset2);
            data[offset + 1] = (ushort)(n1[1] + i + offset2);
            data[offset + 2] = (ushort)(n1[2] + i + offset2);
            data[offset + 3] = (ushort)(n1[3] + i + offset2);
            data[offset + 4] = (ushort)(n1[4] + i + offset2);
            data[offset + 5] = (ushort)(n1[5] + i + offset2);
            offset += 6;
          }
          offset2 += m + 1;
        }
        // After the back rings, offset2 is capVerts + ring*(m+1). One more row step plus the
        // template's base m puts the first side index on 2*capVerts; defaults: 21 + 263 + 22 = 306
        // = 2*153.
        offset2 += m + 1;
        
        // Writes o bands of m quads. With the defaults the last index is 44+415 = 459, the final
        // vertex of 460, and the last slot is 2141 of 714*3.
        for (k = 0; k<o; k++)
        {
          for (i = 0; i<m; i++)
          {
            j = i + offset2;
            
            data[offset] = (ushort)(n1[0] + j);
            data[offset + 1] = (ushort)(n1[1] + j);
            data[offset + 2] = (ushort)(n1[2] + j);
            data[offset + 3] = (ushort)(n1[3] + j);
            data[offset + 4] = (ushort)(n1[4] + j);
            data[offset + 5] = (ushort)(n1[5] + j);
            offset += 6;
          }
          offset2 += m + 1;
        }
        
        
        // The array is written from the start of the buffer and sets only NumFaces*3 indices.
        ib.SetData(data, 0, LockFlags.None);
        
      }
      
      /// <summary>
      /// The shared generator that GetGeometryUnchecked passes to the resource manager.
      /// </summary>
      public static readonly VCone.RG     SINGLETON = new VCone.RG();

    }
  }


}
