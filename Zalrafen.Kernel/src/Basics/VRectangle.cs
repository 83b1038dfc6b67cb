/*
 * Defines a rectangle mesh component whose size, alignment, texture mode and tessellation are held
 * in group-A backing values. When group A is validated, those values are clamped and normalized
 * into a ParameterSet. Geometry requests then hand that set to the resource manager together with
 * the shared RG generator. RG turns the set into a column-by-column grid of vertices, a 16-bit
 * index list with two triangles per grid cell, and a bounding box. Serialization writes the values
 * in a fixed order under format version 2, and Deserialize must read them back in the same order.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
    [VDynamicHelp("dcc66a32-09c6-0199-2bce-82cd75030760")]
    [VCategory( "Geometry" ),
    VToolBoxItem( "Rectangle", "Rect*", @"Icons.Rectangle.png", "Zalrafen.Designer" ),
    ClassIcon( "Icons.Rectangle.png", "Zalrafen.Designer" ), Sort(10)]
    public partial class VRectangle : VMeshBase, IManagedCategories
    {
        /// <summary>
        /// Reads and writes go straight to _SizeX; the DefaultValue of 1 matches the value the
        /// constructor creates.
        /// </summary>
        [VCategory( "Size" ), DefaultValue( ( float ) 1 ), Sort(1)]
        public float SizeX
        {
            get
            {
                return _SizeX.Value;
            }
            set
            {
                _SizeX.SetValue( value );
            }
        }

        [VCategory( "Size" ), DefaultValue( ( float ) 1 ), Sort(2)]
        public float SizeY
        {
            get
            {
                return _SizeY.Value;
            }
            set
            {
                _SizeY.SetValue( value );
            }
        }
        
        /// <summary>
        /// When true, ValidateComponent2 rescales the size so the longer side becomes 1 and the
        /// aspect ratio is kept.
        /// </summary>
        [VCategory( "Size" ), DefaultValue( false ), Sort(3)]
        public bool Normalize
        {
            get
            {
                return _Normalize.Value;
            }
            set
            {
                _Normalize.SetValue( value );
            }
        }

        /// <summary>
        /// Stored as an int in _AlignX and cast back on read; FillVertexBuffer uses it to place the
        /// grid horizontally around the origin.
        /// </summary>
        [VCategory( "Align" ), DefaultValue( VAlignmentX.Center )]
        public VAlignmentX AlignX
        {
            get
            {
                return (VAlignmentX) _AlignX.Value;
            }
            set
            {
                _AlignX.SetValue( (int) value );
            }
        }

        [VCategory( "Align" ), DefaultValue( VAlignmentY.Center )]
        public VAlignmentY AlignY
        {
            get
            {
                return (VAlignmentY) _AlignY.Value;
            }
            set
            {
                _AlignY.SetValue( (int) value );
            }
        }

        /// <summary>
        /// Flat makes ValidateComponent2 request textured vertices with UVs; None gives vertices
        /// with position and normal only.
        /// </summary>
        public enum TextureMode
        {
            None = 0,
            Flat = 1
        }
        
        [VCategory( "Texture" ), DefaultValue(TextureMode.Flat)]
        public TextureMode Texture
        {
            get
            {
                return (TextureMode) _Texture.Value;
            }
            set
            {
                _Texture.SetValue((int)value);
            }
        }

        /// <summary>
        /// Number of grid cells across; besides the MinMax range, ValidateComponent2 clamps the
        /// value again and stores it minus one in the ParameterSet.
        /// </summary>
        [VCategory( "Tesselation" ), DefaultValue( 1 ), MinMax(1, 150)]
        public int TesselationX
        {
            get
            {
                return _TesselationX.Value;
            }
            set
            {
                _TesselationX.SetValue( value );
            }
        }

        [VCategory( "Tesselation" ), DefaultValue( 1 ), MinMax( 1, 150 )]
        public int TesselationY
        {
            get
            {
                return _TesselationY.Value;
            }
            set
            {
                _TesselationY.SetValue( value );
            }
        }

        /// <summary>
        /// Every backing value is created in BGroup.A, the group ValidateComponent2 checks before
        /// rebuilding ps.
        /// </summary>
        protected VSingle _SizeX;
        protected VSingle _SizeY;
        protected VBoolean _Normalize;
        protected VInt32 _AlignX;
        protected VInt32 _AlignY;
        protected VInt32 _Texture;
        protected VInt32 _TesselationX;
        protected VInt32 _TesselationY;

        /// <summary>
        /// Rebuilt by ValidateComponent2; its Vertextype is carried over from the previous ps on
        /// each rebuild and overwritten on each geometry request.
        /// </summary>
        private ParameterSet ps;

        /// <summary>
        /// Category display order and default-collapsed categories, returned as these same shared
        /// arrays by the IManagedCategories members.
        /// </summary>
        private static readonly string[] SORTED = { "Size", "Align", "Tesselation", "Texture", "Tester", "State" };
        private static readonly string[] COLLAPSED = { "Tesselation", "Texture", "Tester" };

        public VRectangle( VSite site, string name )
            : base( site, name )
        {
            // These initial values must stay in step with the DefaultValue attributes on the
            // properties.
            _SizeX = new VSingle( BGroup.A, this, (float) 1 );
            _SizeY = new VSingle( BGroup.A, this, (float) 1 );
            _Normalize = new VBoolean( BGroup.A, this, false );
            _AlignX = new VInt32( BGroup.A, this, (int) VAlignmentX.Center );
            _AlignY = new VInt32( BGroup.A, this, (int) VAlignmentY.Center );
            _Texture = new VInt32( BGroup.A, this, (int)TextureMode.Flat);
            _TesselationX = new VInt32( BGroup.A, this, 1 );
            _TesselationY = new VInt32( BGroup.A, this, 1 );
            _SizeX.Favored = true;
            _SizeY.Favored = true;
        }

        protected override void Serialize( ISerializer serializer, StreamingContext context )
        {
            base.Serialize( serializer, context );
            // The field order below is the format; Deserialize reads the same sequence.
            serializer.WriteVersion( 2, Zalrafen2008.R5_15, "Rectangle", false );
            serializer.Write( _SizeX );
            serializer.Write( _SizeY );
            serializer.Write( _AlignX );
            serializer.Write( _AlignY );
            serializer.Write( _TesselationX );
            serializer.Write( _TesselationY );
            serializer.Write( _Texture );
            // Written last because Deserialize reads it only from version 2 or later data.
            serializer.Write( _Normalize );
        }

        protected override void Deserialize( IDeserializer deserializer, StreamingContext context )
        {
            base.Deserialize( deserializer, context );
            var version = deserializer.ReadVersion( 2 );
            _SizeX = ( VSingle ) deserializer.ReadObject();
            _SizeY = ( VSingle ) deserializer.ReadObject();
            _AlignX = ( VInt32 ) deserializer.ReadObject();
            _AlignY = ( VInt32 ) deserializer.ReadObject();
            _TesselationX = ( VInt32 ) deserializer.ReadObject();
            _TesselationY = ( VInt32 ) deserializer.ReadObject();
            _Texture = ( VInt32 ) deserializer.ReadObject();
            // Data below version 2 has no Normalize entry, so a false group-A value is created as
            // in the constructor.
            if (version >= 2)
                _Normalize = (VBoolean) deserializer.ReadObject();
            else
                _Normalize = new VBoolean( BGroup.A, this, false );
        }

        protected override VResGeometry GetGeometryUnchecked( VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType )
        {
            // ps is a struct field, so this assignment changes the stored set that is passed on
            // below.
            ps.Vertextype = vertexType;

            // The manager is given this component, the old geometry, the RG generator and the
            // current parameters.
            return ( VResGeometry ) renderer.ResourceManager.GetResource( ( IVComponent ) this, oldGeometry, RG.SINGLETON, ps, device );
        }

        protected override BGroup ValidateComponent2( Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
        {
            // The parameters are rebuilt only when group A is among the groups being validated.
            if ((groups & BGroup.A) != 0)
            {
                // Turns the 1-150 property into 0-149 extra grid lines, e.g. 1 gives 0 (2x2
                // vertices, 2 triangles) and 150 gives 149 (151x151 = 22801 vertices, 45000
                // faces), which stays under the ParameterSet limit.
                int xCount = _TesselationX.Value - 1;
                int yCount = _TesselationY.Value - 1;
                if (xCount < 0)
                    xCount = 0;
                else if (xCount > 149)
                    xCount = 149;
                if (yCount < 0)
                    yCount = 0;
                else if (yCount > 149)
                    yCount = 149;

                float sx = _SizeX.Value;
                float sy = _SizeY.Value;

                // Example: sx = 4, sy = 2 gives sy = 0.5 and sx = 1; sx = 2, sy = 4 gives sx = 0.5
                // and sy = 1.
                if (_Normalize.Value)
                {
                    if (sx > 0 && sy > 0)
                    {
                        if (sx > sy)
                        {
                            sy = sy/sx;
                            sx = 1;
                        }
                        else
                        {
                            sx = sx/sy;
                            sy = 1;
                        }
                    }
                    else
                    {
                        // If either side is zero or negative, normalizing collapses both sides to
                        // zero.
                        sx = 0;
                        sy = 0;
                    }
                }
                // The vertex type is taken from the previous ps because only GetGeometryUnchecked
                // supplies it.
                ps = new ParameterSet( sx, sy,
                                        (VAlignmentX) _AlignX.Value, (VAlignmentY) _AlignY.Value,
                                        (ushort) xCount, (ushort) yCount, _Texture.Value == (int)TextureMode.Flat, ps.Vertextype );

                // Cleared on every rebuild because the size and alignment that define the bounding
                // box may have changed.
                haveBB = false;
            }

            // The base runs after ps is rebuilt and receives the full group mask.
            return base.ValidateComponent2( renderer, device, groups );
        }
        /// <summary>
        /// Always true, so this component's categories follow GetSortedCats.
        /// </summary>
        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            // The shared static array itself is returned, so a caller that modifies it changes it
            // for every rectangle.
            return COLLAPSED;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        public partial struct ParameterSet : IResourcePSName
        {

            public float Width;
            public float Height;
            public VAlignmentX hAlign;
            public VAlignmentY vAlign;
            public ushort TessLevelX;
            public ushort TessLevelY;
            public bool Texturable;

            private bool dummy1;
            private bool dummy2;
            private bool dummy3;
            public VVertexType Vertextype;

            /// <summary>
            /// Derived in the constructor from the tessellation levels and used by RG to size both
            /// buffers.
            /// </summary>
            public readonly int NumVerts;
            public readonly int NumFaces;

            public ParameterSet(float width, float height,
                VAlignmentX hAlign, VAlignmentY vAlign,
                ushort tessLevelX, ushort tessLevelY, bool texturable, VVertexType vertexType)
            {
                this.Width = width;
                this.Height = height;
                this.hAlign = hAlign;
                this.vAlign = vAlign;

                this.TessLevelX = tessLevelX;
                this.TessLevelY = tessLevelY;

                this.Texturable = texturable;
                this.Vertextype = vertexType;
                dummy1 = dummy2 = dummy3 = false;

                // A level of n gives n + 2 vertices per side and n + 1 cells per side, with two
                // triangles per cell; level 0 gives 4 vertices and 2 faces.
                this.NumVerts = (tessLevelX + 2)*(tessLevelY + 2);
                this.NumFaces = (tessLevelX + 1)*(tessLevelY + 1)*2;

                // Indices are 16-bit, so both counts must stay below ushort.MaxValue; otherwise
                // the constructor throws ArgumentException.
                if (NumFaces >= ushort.MaxValue || NumVerts >= ushort.MaxValue)
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
            }

            public override string ToString()
            {
                return string.Format("PS Rectangle: Size {0}x{1} Align {2}x{3} Tess {4}x{5} Tex {6}",
                    Width, Height, hAlign, vAlign, TessLevelX, TessLevelY, Texturable);
            }

            public string GetResourcePSName()
            {
                // Only the size appears in this name.
                return string.Format("Rectangle {0} x {1}", Width, Height);
            }
        }

        public partial class RG : IResourceGenerator
        {
            /// <summary>
            /// The private constructor leaves SINGLETON as the only instance.
            /// </summary>
            private RG()
            {
            }

            #region IResourceGenerator Members

            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.Managed; }
            }

            public static readonly RG SINGLETON = new RG();

            /// <summary>
            /// Builds the mesh through the Direct3D9 buffers this generator fills; a VResMesh passed in as reuse is refilled.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // The boxed value must be a ParameterSet or the cast throws; the index count is
                // three per face.
                ParameterSet paramSet = (ParameterSet)parameterSet;
                return GenerateMesh(manager, device, reuse, paramSet.Texturable, paramSet.NumVerts, paramSet.NumFaces * 3,
                    (SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2) =>
                    {
                        FillVertexBuffer(vb, paramSet, out bbc1, out bbc2);
                        FillIndexBuffer(ib, paramSet);
                    });
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResGeometryToken; }
            }


            private void FillVertexBuffer(SlimDX.Direct3D9.VertexBuffer vb, ParameterSet paramSet, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2)
            {
                int i = 0;

                var ox = 0.0f;
                var oy = 0.0f;

                // z is the vertex count along x (columns) and w the count along y (rows).
                int z = (int)paramSet.TessLevelX + 2;
                int w = (int)paramSet.TessLevelY + 2;
                float v1 = paramSet.Width / (float)(z - 1);
                // The row step is negative, so rows run downward from oy.
                float v2 = -paramSet.Height / (float)(w - 1);

                // Alignment values not listed leave ox at 0, so the left edge sits on the origin.
                switch(paramSet.hAlign)
                {
                    case VAlignmentX.Center:
                        ox = -paramSet.Width/2.0f;
                        break;
                    case VAlignmentX.Right:
                        ox = -paramSet.Width;
                        break;
                }
                // Values not listed leave oy at 0, so the top edge sits on the origin.
                switch(paramSet.vAlign)
                {
                    case VAlignmentY.Bottom:
                        oy = paramSet.Height;
                        break;
                    case VAlignmentY.Center:
                        oy = paramSet.Height / 2.0f;
                        break;
                }

                // bbc1 is the minimum corner and bbc2 the maximum; e.g. Width 2, Height 1, both
                // centered gives ox = -1, oy = 0.5 and a box from (-1, -0.5) to (1, 0.5).
                bbc1 = new SlimDX.Vector3(ox, -paramSet.Height + oy, 0);
                bbc2 = new SlimDX.Vector3(paramSet.Width + ox, oy, 0);
                
                if (paramSet.Texturable)
                {
                    var data = new CustomVertex.PositionNormalTextured[paramSet.NumVerts];

                    // Vertices are stored column-major, so vertex (x, y) has index x * w + y,
                    // which FillIndexBuffer relies on.
                    for (int x = 0; x < z; ++x)
                        for (int y = 0; y < w; ++y)
                            data[i++] = new CustomVertex.PositionNormalTextured(x*v1 + ox, y*v2 + oy, 0, 0, 0, -1, x*v1/paramSet.Width, y*-v2/paramSet.Height);
                    CustomVertex.SetData(vb, data, SlimDX.Direct3D9.LockFlags.None);
                }
                else
                {
                    var data = new CustomVertex.PositionNormal[paramSet.NumVerts];

                    for (int x = 0; x < z; ++x)
                        for (int y = 0; y < w; ++y)
                            data[i++] = new CustomVertex.PositionNormal(x*v1 + ox, y*v2 + oy, 0, 0, 0, -1);

                    CustomVertex.SetData(vb, data, SlimDX.Direct3D9.LockFlags.None);
                }
            }

            private void FillIndexBuffer(SlimDX.Direct3D9.IndexBuffer ib, ParameterSet paramSet)
            {

                // Index template for the cell whose top-left vertex is 0: with w = 2 + TessLevelY,
                // the next column is at +w and the next row at +1, giving triangles (0, w, 1) and
                // (1, w, w + 1).
                ushort[] sa = {
                    0,
                    (ushort) (2 + paramSet.TessLevelY),
                    1,
                    1,
                    (ushort) (2 + paramSet.TessLevelY),
                    (ushort) (3 + paramSet.TessLevelY)
                };

                // cp is the write position in p, and mp is the top-left vertex index of the
                // current cell.
                int cp = 0;
                ushort mp = 0;

                var tlx = paramSet.TessLevelX + 1;
                var tly = paramSet.TessLevelY + 1;

                var p = new ushort[paramSet.NumFaces*3];

                for (int x = 0; x < tlx; ++x)
                {
                    for (int y = 0; y < tly; ++y)
                    {
                        p[cp++] = (ushort) (sa[0] + mp);
                        p[cp++] = (ushort) (sa[1] + mp);
                        p[cp++] = (ushort) (sa[2] + mp);
                        p[cp++] = (ushort) (sa[3] + mp);
                        p[cp++] = (ushort) (sa[4] + mp);
                        p[cp++] = (ushort) (sa[5] + mp);


                        // Moves to the cell one row down in the same column.
                        mp++;
                    }
                    // After tly cells mp is x * w + tly; this extra step skips the column's last
                    // vertex so mp becomes (x + 1) * w, the top of the next column.
                    mp++;
                }

                // p holds exactly NumFaces * 3 indices, the count passed to GenerateMesh.
                CustomVertex.SetData(ib, p, SlimDX.Direct3D9.LockFlags.None);
            }

            #endregion
        }
    }
}
