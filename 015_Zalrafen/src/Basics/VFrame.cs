using Zalrafen.Kernel.Gfx;
using surf = Zalrafen.Kernel.Surfaces;
using dxs = Microsoft.DirectX.Direct3D;
using dx = Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Vector3 = Microsoft.DirectX.Vector3;
#pragma warning disable 414

namespace Zalrafen.Basics
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Design;
    using System.Resources;
    using System.Runtime.Serialization;
    using System.Windows.Forms;

    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;

    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    #if VMAN
    using Zalrafen.Kernel.Native;
    #endif
    using Zalrafen.Kernel.IO;

    

    public partial class VFrame : VMeshBase, IManagedCategories
    {
        private VFrame.ParameterSet ps;

        #region Properties


	[DefaultValue ((float) (0))]
	[Sort (1)]
	[Category ("Size")]
	public float BevelRadius {
		get {return _BevelRadius.Value;}
		set {_BevelRadius.SetValue (value);}
	}
	protected VSingle _BevelRadius;

	[Category ("Size")]
	[DefaultValue ((float) (1))]
	[Sort (2)]
	public float SizeX {
		get {return _SizeX.Value;}
		set {_SizeX.SetValue (value);}
	}
	protected VSingle _SizeX;

	[Sort (3)]
	[DefaultValue ((float) (1))]
	[Category ("Size")]
	public float SizeY {
		get {return _SizeY.Value;}
		set {_SizeY.SetValue (value);}
	}
	protected VSingle _SizeY;

	[MinMax ((float) (0), (float) (1), (float) (0.01))]
	[Category ("Size")]
	[Sort (4)]
	[DefaultValue ((float) (0))]
	public float Hole {
		get {return _Hole.Value;}
		set {_Hole.SetValue (value);}
	}
	protected VSingle _Hole;

	[Category ("Align")]
	[DefaultValue (VAlignmentX.Center)]
	public VAlignmentX AlignX {
		get {return (Zalrafen.Kernel.Gfx.VAlignmentX) _AlignX.Value;}
		set {_AlignX.SetValue ((System.Int32) value);}
	}
	protected VInt32 _AlignX;

	[Category ("Align")]
	[DefaultValue (VAlignmentY.Center)]
	public VAlignmentY AlignY {
		get {return (Zalrafen.Kernel.Gfx.VAlignmentY) _AlignY.Value;}
		set {_AlignY.SetValue ((System.Int32) value);}
	}
	protected VInt32 _AlignY;

	[Sort (1)]
	[DefaultValue (true)]
	[Category ("Round Corners")]
	public bool TopLeft {
		get {return _TopLeft.Value;}
		set {_TopLeft.SetValue (value);}
	}
	protected VBoolean _TopLeft;

	[Sort (2)]
	[Category ("Round Corners")]
	[DefaultValue (true)]
	public bool TopRight {
		get {return _TopRight.Value;}
		set {_TopRight.SetValue (value);}
	}
	protected VBoolean _TopRight;

	[Sort (3)]
	[Category ("Round Corners")]
	[DefaultValue (true)]
	public bool BottomLeft {
		get {return _BottomLeft.Value;}
		set {_BottomLeft.SetValue (value);}
	}
	protected VBoolean _BottomLeft;

	[Sort (4)]
	[Category ("Round Corners")]
	[DefaultValue (true)]
	public bool BottomRight {
		get {return _BottomRight.Value;}
		set {_BottomRight.SetValue (value);}
	}
	protected VBoolean _BottomRight;

	[DefaultValue (TextureMode.Flat)]
	[Category ("Texture")]
	public VFrame.TextureMode Texture {
		get {return (VFrame.TextureMode) _Texture.Value;}
		set {_Texture.SetValue ((System.Int32) value);}
	}
	protected VInt32 _Texture;

	[Category ("Tesselation")]
	[MinMax (1, 150)]
	[DefaultValue (1)]
	public int TesselationX {
		get {return _TesselationX.Value;}
		set {_TesselationX.SetValue (value);}
	}
	protected VInt32 _TesselationX;

	[Category ("Tesselation")]
	[DefaultValue (1)]
	[MinMax (1, 150)]
	public int TesselationY {
		get {return _TesselationY.Value;}
		set {_TesselationY.SetValue (value);}
	}
	protected VInt32 _TesselationY;

        #endregion

        #region Constructor
        
        public VFrame (VSite site, string name) : base (site, name)
        {

           

			_BevelRadius = new VSingle ((BGroup) 1, this, (float) (0));
			_SizeX = new VSingle ((BGroup) 1, this, (float) (1));
			_SizeY = new VSingle ((BGroup) 1, this, (float) (1));
			_Hole = new VSingle ((BGroup) 1, this, (float) (0));
			_AlignX = new VInt32 ((BGroup) 1, this, (int) (VAlignmentX.Center));
			_AlignY = new VInt32 ((BGroup) 1, this, (int) (VAlignmentY.Center));
			_TopLeft = new VBoolean ((BGroup) 1, this, (bool) (true));
			_TopRight = new VBoolean ((BGroup) 1, this, (bool) (true));
			_BottomLeft = new VBoolean ((BGroup) 1, this, (bool) (true));
			_BottomRight = new VBoolean ((BGroup) 1, this, (bool) (true));
			_Texture = new VInt32 ((BGroup) 1, this, (int) (TextureMode.Flat));
			_TesselationX = new VInt32 ((BGroup) 1, this, 1);
			_TesselationY = new VInt32 ((BGroup) 1, this, 1);

			_SizeX.Favored = true;
			_SizeY.Favored = true;
        
        }
        
        #endregion

        #region Serialize/Deserialize

        protected override void Serialize (ISerializer serializer, StreamingContext context)
        {
            base.Serialize (serializer, context);

            serializer.WriteVersion ((byte) 1);
            serializer.Write (_BevelRadius);
            serializer.Write (_SizeX);
            serializer.Write (_SizeY);
            serializer.Write (_Hole);
            serializer.Write (_AlignX);
            serializer.Write (_AlignY);
            serializer.Write (_TopLeft);
            serializer.Write (_TopRight);
            serializer.Write (_BottomLeft);
            serializer.Write (_BottomRight);
            serializer.Write (_TesselationX);
            serializer.Write (_TesselationY);
            serializer.Write (_Texture);
        }
    
        protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize (deserializer, context);

            deserializer.ReadVersion ((byte) 1);
            _BevelRadius = (VSingle) deserializer.ReadObject ();
            _SizeX = (VSingle) deserializer.ReadObject ();
            _SizeY = (VSingle) deserializer.ReadObject ();
            _Hole = (VSingle) deserializer.ReadObject ();
            _AlignX = (VInt32) deserializer.ReadObject ();
            _AlignY = (VInt32) deserializer.ReadObject ();
            _TopLeft = (VBoolean) deserializer.ReadObject ();
            _TopRight = (VBoolean) deserializer.ReadObject ();
            _BottomLeft = (VBoolean) deserializer.ReadObject ();
            _BottomRight = (VBoolean) deserializer.ReadObject ();
            _TesselationX = (VInt32) deserializer.ReadObject ();
            _TesselationY = (VInt32) deserializer.ReadObject ();
            _Texture = (VInt32) deserializer.ReadObject ();
        }

        #endregion

        public struct ParameterSet {

            public float Width;
            public float Height;
            public VAlignmentX hAlign;
            public VAlignmentY vAlign;
            public ushort TessLevelX;
            public ushort TessLevelY;
            public bool Texturable;
            private bool dummy1, dummy2, dummy3;
            public VVertexType Vertextype;
            
            /// <summary>
            /// Number of verticies for this parameter set.
            /// </summary>
            public readonly int NumVerts;
            /// <summary>
            /// Number of faces for this parameter set.
            /// </summary>
            public readonly int NumFaces;

            public ParameterSet(float width, float height, 
                                VAlignmentX hAlign, VAlignmentY vAlign, 
                                ushort tessLevelX, ushort tessLevelY,
                                bool texturable)
                : 
                this(width, height, hAlign, vAlign, 
                      tessLevelX, tessLevelY, texturable,
                      texturable ? VVertexType.PositionNormalTexture1 : VVertexType.PositionNormal) { }

            public ParameterSet(float width, float height, 
                                VAlignmentX hAlign, VAlignmentY vAlign, 
                                ushort tessLevelX, ushort tessLevelY,
                                bool texturable, VVertexType vertexType) {

                this.Width = width;
                this.Height = height;
                this.hAlign = hAlign;
                this.vAlign = vAlign;
                this.TessLevelX = tessLevelX;
                this.TessLevelY = tessLevelY;
                this.Texturable = texturable;
                this.Vertextype = vertexType;

                dummy1 = dummy2 = dummy3 = false;

                NumVerts = (tessLevelX + 2) * (tessLevelY + 2);
                NumFaces = (tessLevelX + 1) * (tessLevelY + 1) * 2;

                if (NumFaces >= ushort.MaxValue || NumVerts >= ushort.MaxValue) {
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
                }
            }

            public override string ToString() {
                return String.Format("PS Rectangle: Size {0}x{1} Align {2}x{3} Tess {4}x{5} Tex {6}",
                    this.Width, this.Height, this.hAlign, this.vAlign, this.TessLevelX, this.TessLevelY, this.Texturable);
            }
        }

        #region Enums
        public enum TextureMode {
            None, Flat, Wrap
        }
        #endregion

        #region RG
        /// <summary>
	    /// This one actualy builds the mesh
	    /// </summary>
	    public partial class RG : IResourceGenerator {

		    public static readonly RG SINGLETON = new RG ();
        
		    private RG () {
		    }

		    public Zalrafen.Kernel.Gfx.VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device) {

                ParameterSet ps = (ParameterSet)parameterSet;

			    dxs.Mesh mesh = null;
			    dx.Vector3 b_min = Vector3.Empty;
			    dx.Vector3 b_max = Vector3.Empty;
            
                if (ps.NumVerts > 0 && ps.NumFaces > 0)
                {
			        VertexFormats vertsfilter = VertexFormats.Position|VertexFormats.Normal|VertexFormats.Texture1;
				    int vertsize = CustomVertex.PositionNormalTextured.StrideSize;
				    if (!ps.Texturable) {
                        vertsfilter ^= VertexFormats.Texture1;
					    vertsize = CustomVertex.PositionNormal.StrideSize;
				    }

				    dx.Direct3D.VertexBuffer vb = null;
				    dx.Direct3D.IndexBuffer ib = null;

				    if (reuse != null) {
					    mesh = reuse.Value as dxs.Mesh;
					    if (mesh != null) {
						    vb = mesh.VertexBuffer;
						    ib = mesh.IndexBuffer;
					    }
				    }

				    if (mesh == null || mesh.Disposed || 
					    ((BaseMesh)mesh).Device != device.Device ||
					    vb.Description.VertexFormat != vertsfilter ||
					    vb.Description.Size / vertsize < ps.NumVerts ||
					    ib.Description.Size / sizeof (System.Int16) < ps.NumFaces * 3)
				    {
							
						    mesh = new Mesh
							    (
							    ps.NumFaces, 
							    ps.NumVerts, 
							    MeshFlags.Managed,
							    vertsfilter, 
							    device.Device);

						    vb = ((BaseMesh)mesh).VertexBuffer;
						    ib = ((BaseMesh)mesh).IndexBuffer;
				    }

				    FillVertexBuffer (vb, ps, out b_min, out b_max);
				    FillIndexBuffer (ib, ps);

                    int[] attrib = mesh.LockAttributeBufferArray(LockFlags.None);
                    attrib = new int[attrib.Length];
                    for (int i = ps.NumFaces; i < attrib.Length; i++) attrib[i] = 1; // generate group ids for the second sub-mesh (inverted normals) 
                    mesh.UnlockAttributeBuffer(attrib);

				    if (ps.Vertextype != VVertexType.None 
					    && ps.Vertextype != VVertexType.PositionNormal
					    && ps.Vertextype != VVertexType.PositionNormalTexture1)
				    {
					    VertexElement[] vfe = VVertexTypeElements.Get(ps.Vertextype);
					    dxs.Mesh src = mesh;
					    mesh = mesh.Clone(MeshFlags.Managed, vfe, device.Device);
					    if (reuse == null || !object.ReferenceEquals(src, reuse.Value)) src.Dispose();
                    if (ps.Vertextype == VVertexType.PositionNormalTangentTexture1) {
    					    mesh.ComputeTangent(0, 0, -1, 0);
                    } else if (ps.Vertextype == VVertexType.PositionNormalTangentBinormalTexture1) {
                        mesh.ComputeTangent(0, 0, 0, 0);
                    }

				    }
			    }
                
                ExtendedMaterial[] mtrl = new ExtendedMaterial[1];

			    if (reuse != null) {
				    ((VResMesh)reuse).SetMesh (mesh, mtrl, b_min, b_max);
				    return reuse;

			    } else {
				    return new VResMesh (manager, device, mesh, mtrl, b_min, b_max);
			    }

		    }

		    private void FillIndexBuffer(dx.Direct3D.IndexBuffer ib, ParameterSet paramSet) {

            ushort[] leftfacemap = {
									        0, // center bottom
									        (ushort)(2 + paramSet.TessLevelY), // center top
									        1, // left bottom
									        1, // left bottom
									        (ushort)(2 + paramSet.TessLevelY), // center top
									        (ushort)(3 + paramSet.TessLevelY), // left top
								        };

			    int fa = 0;
			    ushort indexofs = 0;
			
			    int numVertsX = paramSet.TessLevelX + 1;
			    int numVertsY = paramSet.TessLevelY + 1;

			    ushort[] faces = new ushort[paramSet.NumFaces * 3];

			    for (int x = 0; x < numVertsX; x++) {
				    for (int y = 0; y < numVertsY; y++) {

					    faces[fa++] = (ushort)(leftfacemap[0] + indexofs);
					    faces[fa++] = (ushort)(leftfacemap[1] + indexofs);
					    faces[fa++] = (ushort)(leftfacemap[2] + indexofs);
					    faces[fa++] = (ushort)(leftfacemap[3] + indexofs);
					    faces[fa++] = (ushort)(leftfacemap[4] + indexofs);
					    faces[fa++] = (ushort)(leftfacemap[5] + indexofs);
					
					    indexofs++;
				    }
				    indexofs++;
			    }

			    ib.SetData (faces, 0, LockFlags.None);

		    }

        }

        #endregion

		protected override Zalrafen.Kernel.Gfx.VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType) {

			ps.Vertextype = vertexType;
			return (VResGeometry) renderer.ResourceManager.GetResource (this, oldGeometry, RG.SINGLETON, ps, device);
		}

		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		static readonly string[] SORTED = new string[]
			{
				"Size", 
				"Align",
				"Round Corners" ,
				"Tesselation" ,
				"Texture",
				"Tester", 
				"State" 
			};
            
		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		static readonly string[] COLLAPSED = new string[]{
				"Tesselation",
				"Texture",
				"Tester",
				"Round Corners",
			};

	}
}
