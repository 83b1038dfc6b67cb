/*
 * Builds a grid mesh of two triangles per cell as a scene node with editable size, alignment,
 * texture mode and tesselation. Each property sits in a value object in group Obj, so any change
 * makes VMeshBase invalidate the render node's geometry, and the values are serialized in a fixed
 * order. GetGeometryUnchecked hands a ParameterSet to the resource manager with the singleton
 * generator RG. RG reuses or creates a managed Direct3D mesh, fills its vertex and 16-bit index
 * buffers, and clones it into a tangent layout when the vertex type asks. ParameterSet derives
 * vertex and face counts from the tesselation levels and throws when they reach 65535.
 */
namespace Zalrafen.Basics {
	using System;
	using System.ComponentModel;	// to enable runtime property changes
	using System.Runtime.Serialization;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.Sys;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Remoting;
	using Zalrafen.Kernel.Gfx;

	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

	/// <summary>
	/// Summary description for VRectangle.
	/// </summary>
	[VToolBoxItem( "Rectangle", "Rect*", "Icons.Rectangle.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.Rectangle.png", "Zalrafen.Nodes.Design")]
    [Category("Geometry"),Sort(10)]
    public partial class VRectangle : VMeshBase, IManagedCategories {
		
		#region Properties

		[DefaultValue(1f)]
		[Category("Size")]
		public float SizeX { 
			get { return _SizeX.Value; } 
			set { _SizeX.SetValue(value); } 
		}

		[DefaultValue(1f)]
		[Category("Size")]
		public float SizeY { 
			get { return _SizeY.Value; } 
			set { _SizeY.SetValue(value); } 
		}

		/// <summary>
		/// Enum values are stored as plain ints in VInt32 properties and cast back on read.
		/// </summary>
		[Category("Align")]
		[DefaultValue(VAlignmentX.Center)]
		public VAlignmentX AlignX { 
			get { return (VAlignmentX) _AlignX.Value; } 
			set { _AlignX.SetValue((int)value); } 
		}

		[Category("Align")]
		[DefaultValue(VAlignmentY.Center)]
		public VAlignmentY AlignY { 
			get { return (VAlignmentY) _AlignY.Value; } 
			set { _AlignY.SetValue((int) value); } 
		}
        
		
		[Category("Texture")]
		[DefaultValue(TextureMode.Flat)]
		public TextureMode Texture { 
			get { return (TextureMode)_Texture.Value; } 
			set { _Texture.SetValue((int)value); } 
		}
		
		/// <summary>
		/// MinMax keeps the editor value within 1..150; at level 150 on both axes the grid has
		/// 152*152 = 23104 vertices and 151*151*2 = 45602 faces, below the 65535 limit ParameterSet
		/// enforces.
		/// </summary>
		[Category("Tesselation")] 
		[DefaultValue(1)]
		[MinMax(1,150)]
		public int TesselationX { 
			get { return _TesselationX.Value; } 
			set { _TesselationX.SetValue(value); } 
		}

		[Category("Tesselation")] 
		[DefaultValue(1)]
        [MinMax(1, 150)]
		public int TesselationY { 
			get { return _TesselationY.Value; } 
			set { _TesselationY.SetValue(value); } 
		}

		#endregion

		/// <summary>
		/// All backing values use group Obj, so a change to any of them reaches
		/// VMeshBase.ValidateComponent2 as an object change and invalidates geometry.
		/// </summary>
		protected VSingle	_SizeX;
		protected VSingle	_SizeY;
		protected VInt32		_AlignX;
		protected VInt32		_AlignY;

		protected VInt32		_Texture;
		
		protected VInt32		_TesselationX;
		protected VInt32		_TesselationY;

		/// <summary>
		/// Parameters sent to the generator; GetGeometryUnchecked sets only its vertex type before
		/// each request.
		/// </summary>
		private ParameterSet ps;

		#region Constructor, Serialization

		/// <summary>
		/// Defaults give a 1x1 rectangle, centered on both axes, with flat texturing and one
		/// subdivision per axis.
		/// </summary>
		public VRectangle(VSite site, string name) : base(site, name) {
			_SizeX = new VSingle(BGroup.Obj, this, 1f);
			_SizeY = new VSingle(BGroup.Obj, this, 1f);
			_AlignX = new VInt32(BGroup.Obj, this, (int) VAlignmentX.Center);		
			_AlignY = new VInt32(BGroup.Obj, this, (int) VAlignmentY.Center);
			_Texture = new VInt32(BGroup.Obj, this, (int) TextureMode.Flat);
			
			_TesselationX = new VInt32(BGroup.Obj, this, 1);
			_TesselationY = new VInt32(BGroup.Obj, this, 1);

            _SizeX.Favored = true;
            _SizeY.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context) {
			base.Serialize(serializer, context);	// always at beginning for versioning

			// Texture is written after the tesselation values, and Deserialize must read the seven
			// objects in exactly this order.
			serializer.WriteVersion(1);
			serializer.Write(_SizeX);
			serializer.Write(_SizeY);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_TesselationX);
			serializer.Write(_TesselationY);
			serializer.Write(_Texture);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
			base.Deserialize(deserializer, context);
			// The version read is not checked, since Serialize writes only the version 1 layout.
			deserializer.ReadVersion(1);

			_SizeX = (VSingle) deserializer.ReadObject();
			_SizeY = (VSingle) deserializer.ReadObject();
			_AlignX = (VInt32) deserializer.ReadObject();
			_AlignY = (VInt32) deserializer.ReadObject();
			_TesselationX = (VInt32) deserializer.ReadObject();
			_TesselationY = (VInt32) deserializer.ReadObject();
			_Texture = (VInt32) deserializer.ReadObject();
		}

		#endregion

        /// <summary>
        /// ParameterSet is a struct, so the copy boxed into the call carries the vertex type set
        /// just before; exceptions from the resource manager are caught and logged by
        /// VMeshBase.GetGeometry.
        /// </summary>
        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType) {
            ps.Vertextype = vertexType;

            return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
		}

        #region IManagedCategories Members

        public bool CanSort
        {
            get { return true; }
        }

        /// <summary>
        /// Editor order of property categories; COLLAPSED lists the categories shown folded at
        /// first.
        /// </summary>
        static readonly string[] SORTED = new string[] {
                                                           "Size", "Align", "Tesselation", "Texture", "Tester", "State"
                                                       };

        public string[] GetDefaultCollapsed()
        {
            return COLLAPSED;
        }
        static readonly string[] COLLAPSED = new string[] { "Tesselation", "Texture", "Tester" };

        #endregion

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #region ParameterSet

        public struct ParameterSet
        {
            public float Width;
            public float Height;

            public VAlignmentX hAlign;
            public VAlignmentY vAlign;

            public ushort TessLevelX;			// vertical subdivisions
            public ushort TessLevelY;			// horizontal subdivisions

            public bool Texturable;

            private bool dummy1;
            private bool dummy2;
            private bool dummy3;

            public VVertexType Vertextype;

            /// <summary>
            /// Computed only by the constructors; a default ParameterSet has both at zero, which
            /// GenerateResource turns into an empty mesh with a zero box.
            /// </summary>
            public readonly int NumVerts;
            public readonly int NumFaces;

            /// <summary>
            /// Picks the vertex type from texturability: PositionNormalTexture when texturable,
            /// PositionNormal otherwise.
            /// </summary>
            public ParameterSet(
                float width,
                float height,
                VAlignmentX hAlign,
                VAlignmentY vAlign,
                ushort tessLevelX,
                ushort tessLevelY,
                bool texturable)
                :
                this(width, height, hAlign, vAlign, tessLevelX, tessLevelY, texturable, texturable ? VVertexType.PositionNormalTexture : VVertexType.PositionNormal)
            {
            }

            public ParameterSet(
                float width,
                float height,
                VAlignmentX hAlign,
                VAlignmentY vAlign,
                ushort tessLevelX,
                ushort tessLevelY,
                bool texturable,
                VVertexType vertexType)
            {
                Width = width;
                Height = height;
                this.hAlign = hAlign;
                this.vAlign = vAlign;
                TessLevelX = tessLevelX;
                TessLevelY = tessLevelY;
                Texturable = texturable;
                Vertextype = vertexType;

                bool dummy = false;

                dummy1 = dummy;
                dummy2 = dummy;
                dummy3 = dummy;

                // A tesselation level n gives n+1 cells and n+2 vertices per axis; for levels 1x1
                // that is 3*3 = 9 vertices and 2*2*2 = 8 triangles.
                NumVerts = (tessLevelX + 2) * (tessLevelY + 2);
                NumFaces = (tessLevelX + 1) * (tessLevelY + 1) * 2;

                // Indices are 16-bit, so counts of 65535 or more throw rather than build a mesh
                // whose indices would wrap.
                if (NumFaces >= 65535 || NumVerts >= 65535)
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
            }

            /// <summary>
            /// The text lists size, alignment, tesselation and texturing but leaves out the vertex
            /// type.
            /// </summary>
            public override string ToString()
            {
                return String.Format("PS Rectangle: Size {0}x{1} Align {2}x{3} Tess {4}x{5} Tex {6}",
                    Width, Height, hAlign, vAlign, TessLevelX, TessLevelY, Texturable);
            }
        }
        #endregion

        #region Resource Generator
        #region enum 

		public enum TextureMode
		{
            None,
		    Flat
		}
        #endregion

        public partial class RG : IResourceGenerator
        {
            /// <summary>
            /// The private constructor leaves SINGLETON as the only generator instance, which
            /// GetGeometryUnchecked passes to the resource manager.
            /// </summary>
            private RG() { }
            public static readonly RG SINGLETON = new RG();
            
            #region IResourceGenerator Members

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                ParameterSet parms = (ParameterSet)parameterSet;
                Mesh mesh = null;
                Vector3 bbMin = Vector3.Empty, bbMax = Vector3.Empty;

                // With zero vertices or faces the mesh stays null and the box stays zero, yet a
                // VResMesh is still returned.
                if (parms.NumVerts > 0 && parms.NumFaces > 0)
                {
                    // The texturable layout uses the DirectX PositionNormalTextured stride;
                    // otherwise texture coordinates are dropped and PositionNormal's stride
                    // applies.
                    VertexFormats vertexFormat = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
                    int vertexStrideSize = CustomVertex.PositionNormalTextured.StrideSize;

                    if (!parms.Texturable)
                    {
                        vertexFormat = VertexFormats.Position | VertexFormats.Normal;
                        vertexStrideSize = CustomVertex.PositionNormal.StrideSize;
                    }

                    // Try to reuse VB and IB
                    VertexBuffer vb = null;
                    IndexBuffer ib = null;

                    // Reuse starts from the buffers of the previous mesh; they are kept only if
                    // the check below finds them fit.
                    if (reuse != null)
                    {
                        mesh = reuse.Value as Mesh;
                        if (mesh != null)
                        {
                            vb = mesh.VertexBuffer;
                            ib = mesh.IndexBuffer;
                        }
                    }

                    // Rebuilds when the old mesh is missing, disposed, on another device, in
                    // another format, or too small: the vertex buffer needs NumVerts strides, and
                    // the index buffer needs 3 two-byte indices per face, e.g. 8 faces need 24
                    // indices, 48 bytes. Larger buffers are kept.
                    if (
                        mesh == null || mesh.Disposed ||
                        mesh.Device != device.Device ||
                        vb.Description.VertexFormat != vertexFormat ||
                        vb.Description.Size / vertexStrideSize < parms.NumVerts ||
                        ib.Description.Size / 2 < parms.NumFaces * 3)
                    {
                        // Create mesh (managed)
                        mesh = new Mesh(
                            parms.NumFaces,
                            parms.NumVerts,
                            MeshFlags.Managed | MeshFlags.VertexBufferManaged | MeshFlags.IndexBufferManaged,
                            vertexFormat,
                            device.Device);

                        vb = mesh.VertexBuffer;
                        ib = mesh.IndexBuffer;
                    }
                    // Fill VertexBuffer
                    FillVertexBuffer(vb, parms, out bbMin, out bbMax);

                    // Fill IndexBuffer
                    FillIndexBuffer(ib, parms);

                    // Fix Attributes
                    int[] attrs = mesh.LockAttributeBufferArray(0);
                    // A fresh zeroed array replaces the locked contents; faces beyond NumFaces,
                    // which exist only in a larger reused mesh, get attribute 1, so subset 0 holds
                    // exactly the current faces.
                    attrs = new int[attrs.Length];
                    for (int i = parms.NumFaces; i < attrs.Length; ++i)
                        attrs[i] = 1;
                    mesh.UnlockAttributeBuffer(attrs);

                    // Other vertex types need a clone into their element layout, since the buffers
                    // above hold at most position, normal and one texture coordinate; tangents are
                    // then computed on the clone.
                    if (parms.Vertextype != VVertexType.Undefined &&
                        parms.Vertextype != VVertexType.PositionNormal &&
                        parms.Vertextype != VVertexType.PositionNormalTexture)
                    {
                        VertexElement[] ve = VVertexTypeElements.Get(parms.Vertextype);
                        mesh = mesh.Clone(MeshFlags.Managed | MeshFlags.VertexBufferManaged | MeshFlags.IndexBufferManaged, ve, device.Device);

                        if (parms.Vertextype == VVertexType.PositionNormalTextureTangent)
                            mesh.ComputeTangent(0, 0, -1, 0);
                        else if (parms.Vertextype == VVertexType.PositionNormalTextureTangentBinormal)
                            mesh.ComputeTangent(0, 0, 0, 0);
                    }
                }

                // A reused resource is assumed to be a VResMesh and gets the new mesh, which may
                // be null, plus the new box in place.
                ExtendedMaterial[] mats = new ExtendedMaterial[1];
				if (reuse != null)
				{
					((VResMesh) reuse).SetMesh(mesh, mats, bbMin, bbMax);
					return reuse;
				}
				else
				{
                    return new VResMesh(manager, device, mesh, mats, bbMin, bbMax);
				}
            }

            /// <summary>
            /// Vertices are read as columns of TessLevelY+2 each, column after column. Each cell
            /// adds two triangles from a six-index pattern shifted by a running offset.
            /// </summary>
            private void FillIndexBuffer(IndexBuffer ib, ParameterSet paramSet)
            {
                // Offset TessLevelY+2 is the same row in the next column; for TessLevelY=1 the
                // pattern is 0,3,1 and 1,3,4.
                ushort[] quadIndices = new ushort[] { 
				    0, (ushort)(2 + paramSet.TessLevelY), 1, 
				    1, (ushort)(2 + paramSet.TessLevelY), (ushort)(3 + paramSet.TessLevelY) 
                };

                ushort vertexIndexOffset = 0;
                int indexIndex = 0;

                // Fill IndexBuffer with the correct Indices and its Attribute Group.
                ushort numTilesH = (ushort)(paramSet.TessLevelX + 1);
                ushort numTilesV = (ushort)(paramSet.TessLevelY + 1);

                // Three indices per face; the loops below fill exactly
                // (TessLevelX+1)*(TessLevelY+1) cells of six indices.
                ushort[] indices = new ushort[(paramSet.NumFaces * 3)];

                for (int hIndex = 0; hIndex < numTilesH; hIndex++)
                {
                    for (int vIndex = 0; vIndex < numTilesV; vIndex++)
                    {
                        indices[indexIndex++] = (ushort)(quadIndices[0] + vertexIndexOffset);
                        indices[indexIndex++] = (ushort)(quadIndices[1] + vertexIndexOffset);
                        indices[indexIndex++] = (ushort)(quadIndices[2] + vertexIndexOffset);
                        indices[indexIndex++] = (ushort)(quadIndices[3] + vertexIndexOffset);
                        indices[indexIndex++] = (ushort)(quadIndices[4] + vertexIndexOffset);
                        indices[indexIndex++] = (ushort)(quadIndices[5] + vertexIndexOffset);
                        // Steps to the next vertex down the column, e.g. for TessLevelY=1 the
                        // second cell uses 1,4,2 and 2,4,5.
                        vertexIndexOffset++;
                    }
                    // After the last cell in a column the offset also skips that column's bottom
                    // vertex, so the next column starts at a multiple of TessLevelY+2, e.g. 3 for
                    // TessLevelY=1.
                    vertexIndexOffset++;
                }

                // Writes from offset 0; in a larger reused buffer the remaining old indices stay,
                // and their faces carry attribute 1.
                ib.SetData(indices, 0, LockFlags.None);

                return; 
            }

            #endregion
        }
        #endregion
    }
}
