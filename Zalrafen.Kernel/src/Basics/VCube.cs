/*
 * Generates a box mesh with optional rounded edges and corners, per-axis tessellation, alignment
 * and two texture layouts. ValidateComponent2 clamps the editable values into a ParameterSet and
 * caches it in ps. The ParameterSet constructor fixes every vertex and triangle count and rejects
 * counts that exceed the 16-bit index range. GetGeometryUnchecked hands ps, with the RG generator,
 * to the resource manager. RG fills one vertex buffer and one index buffer in three consecutive
 * parts (flat sides, edge strips and corner pieces), and the three parts share a running vertex
 * base. Each part's vertex order must match its UV helper and its index builder calls, and
 * serialization stores the value holders under a version number.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using VectorF = SlimDX.Vector3;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Registers the cube under its category, toolbox entry and icon, passing the attribute strings
    /// through as they stand. The class keeps its editable state in value holders and rebuilds a
    /// cached ParameterSet from them whenever the groups passed to ValidateComponent2 include
    /// BGroup.A.
    /// </summary>
    [VCategory("Geometry")]
    [VDynamicHelp("65378ef8-0aa8-ab3d-8fe4-0649d3980a08")]
    [VToolBoxItem("Cube", "Cube*", "Icons.Cube.png", "Zalrafen.Designer")]
    [ClassIcon("Icons.Cube.png", "Zalrafen.Designer")]
    [Sort(20)]
    public class VCube : VMeshBase, IManagedCategories
    {
        /// <summary>
        /// Determines the texture mode to apply on the cube
        /// </summary>
        public enum TextureMode
        {
            /// <summary>
            /// No texture to the used (just colors)
            /// </summary>
            None,
            /// <summary>
            /// Applies the texture to each side as far as possible
            /// </summary>
            Flat,
            /// <summary>
            /// Applies the texture to all six sides packed in a 3x2 matrix
            /// </summary>
            Dice
        };

        #region Members, Enum, etc
        /// <summary>
        /// Each size and the radius are held in a VSingle and read through Value. The properties
        /// never validate, so negative or tiny sizes reach ParameterSet, which enlarges any
        /// dimension smaller than twice the bevel radius.
        /// </summary>
        protected VSingle _SizeX;
        protected VSingle _SizeY;
        protected VSingle _SizeZ;
        protected VSingle _BevelRadius;
        /// <summary>
        /// Alignment is stored as a plain int and cast back to its enum by the properties, so any
        /// int survives a round trip. The flat-side switches place any value they do not list like
        /// Left, Top or Front.
        /// </summary>
        protected VInt32 _AlignX;
        protected VInt32 _AlignY;
        protected VInt32 _AlignZ;
        /// <summary>
        /// Holds the TextureMode as an int. The constructor's 1 is Flat, the second enum member,
        /// while 0 (None) selects vertices without texture coordinates and no duplicated seam rows
        /// in every generator.
        /// </summary>
        protected VInt32 _Texture;
        /// <summary>
        /// User-facing tessellation values start at 1. ValidateComponent2 subtracts one, so a
        /// stored 1 means no inner splits and a side grid of 2 by 2 vertices.
        /// </summary>
        protected VInt32 _TesselationX;
        protected VInt32 _TesselationY;
        protected VInt32 _TesselationZ;
        /// <summary>
        /// Bevel tessellation has its own range, 1..10. After ValidateComponent2 subtracts one,
        /// ParameterSet stores 2n+1, and every arc then has that value plus 2 vertices, so the
        /// default 5 gives n=4, 9 and 11 vertices per arc.
        /// </summary>
        protected VInt32 _TesselationBevel;

        /// <summary>
        /// Cached geometry parameters, rebuilt by ValidateComponent2 and read by
        /// GetGeometryUnchecked. Until the first rebuild it is the default struct with zero counts,
        /// because GetGeometryUnchecked only overwrites its vertex type.
        /// </summary>
        private ParameterSet ps;

        /// <summary>
        /// Category order reported through GetSortedCats. The same static array instance is handed
        /// to every caller, so changing its contents would change the order for every cube.
        /// </summary>
        private static readonly string[] SORTED = new string[] { "Size", "Align", "Tesselation", "Texture", "Tester", "State" };
        /// <summary>
        /// Categories reported as collapsed by default through GetDefaultCollapsed. The array is
        /// shared in the same way as SORTED.
        /// </summary>
        private static readonly string[] COLLAPSED = new string[] { "Tesselation", "Texture", "Tester" };
        #endregion

        #region Properties
        /// <summary>
        /// Writes go straight to the holder. A size below twice the bevel radius is not rejected
        /// here but enlarged when ParameterSet is built. Example: SizeX 1 with radius 0.75 renders
        /// 1.5 wide with Width_Flat 0, so the front, back, top and bottom sides are dropped.
        /// </summary>
        [VCategory("Size")]
        [DefaultValue(1.0f)]
        public float SizeX { get { return _SizeX.Value; } set { _SizeX.SetValue(value); } }
        [VCategory("Size")]
        [DefaultValue(1.0f)]
        public float SizeY { get { return _SizeY.Value; } set { _SizeY.SetValue(value); } }
        [VCategory("Size")]
        [DefaultValue(1.0f)]
        public float SizeZ { get { return _SizeZ.Value; } set { _SizeZ.SetValue(value); } }

        /// <summary>
        /// Negative values are stored as given but treated as 0 when the parameter set is built. A
        /// radius of 0 produces a plain box with no edge or corner parts, and the bevel
        /// tessellation then has no effect on the mesh.
        /// </summary>
        [VCategory("Size")]
        [DefaultValue(0.0f)]
        public float BevelRadius { get { return _BevelRadius.Value; } set { _BevelRadius.SetValue(value); } }

        /// <summary>
        /// For the flat sides, only Center and Right move the box in x, and Left keeps the left
        /// face at x=0. The edge and corner builders reread the same value and derive their own
        /// offsets from it.
        /// </summary>
        [VCategory("Align")]
        [DefaultValue(VAlignmentX.Center)]
        public VAlignmentX AlignX { get { return (VAlignmentX)_AlignX.Value; } set { _AlignX.SetValue((int)value); } }

        [VCategory("Align")]
        [DefaultValue(VAlignmentY.Center)]
        public VAlignmentY AlignY { get { return (VAlignmentY)_AlignY.Value; } set { _AlignY.SetValue((int)value); } }

        [VCategory("Align")]
        [DefaultValue(VAlignmentZ.Center)]
        public VAlignmentZ AlignZ { get { return (VAlignmentZ)_AlignZ.Value; } set { _AlignZ.SetValue((int)value); } }

        /// <summary>
        /// The stored int is cast back without a range check. The generators compare it only with
        /// None and Flat, so every other value produces the Dice layout.
        /// </summary>
        [VCategory("Texture")]
        [DefaultValue(TextureMode.Flat)]
        public TextureMode Texture { get { return (TextureMode)_Texture.Value; } set { _Texture.SetValue((int)value); } }

        /// <summary>
        /// MinMax bounds only editor input. Values set in code or read from a stream are clamped to
        /// 1..50 in ValidateComponent2. Each unit adds one vertex column to the front, back, top
        /// and bottom grids and to the four edges running along x.
        /// </summary>
        [VCategory("Tesselation")]
        [MinMax(1,50)]
        [DefaultValue(1)]
        public int TesselationX { get { return _TesselationX.Value; } set { _TesselationX.SetValue(value); } }
        /// <summary>
        /// Each unit adds one vertex row to the front, back, right and left grids and one column to
        /// the four edges running along y.
        /// </summary>
        [VCategory("Tesselation")]
        [MinMax(1, 50)]
        [DefaultValue(1)]
        public int TesselationY { get { return _TesselationY.Value; } set { _TesselationY.SetValue(value); } }
        /// <summary>
        /// Each unit adds one vertex column to the right, left, top and bottom grids and to the
        /// four edges running along z.
        /// </summary>
        [VCategory("Tesselation")]
        [MinMax(1, 50)]
        [DefaultValue(1)]
        public int TesselationZ { get { return _TesselationZ.Value; } set { _TesselationZ.SetValue(value); } }
        /// <summary>
        /// Clamped to 1..10 in ValidateComponent2. Because ParameterSet doubles it, raising it by
        /// one adds two vertices to every edge arc and grows the corner counts roughly with its
        /// square.
        /// </summary>
        [VCategory("Tesselation")]
        [MinMax(1, 10)]
        [DefaultValue(5)]
        public int TesselationBevel { get { return _TesselationBevel.Value; } set { _TesselationBevel.SetValue(value); } }
        #endregion

        #region Constructor
        /// <summary>
        /// Creates one holder per editable value, all in BGroup.A, the group ValidateComponent2
        /// tests before rebuilding the parameter set. The initial sizes, radius, texture mode and
        /// tessellation repeat their DefaultValue attributes. Deserialize later replaces these
        /// holders with the ones read from a stream.
        /// </summary>
        public VCube(VSite site, string name)
            : base(site, name)
        {
            // Sizes 1 and radius 0 make a new cube a plain unit box with no edge or corner
            // geometry.
            _SizeX = new VSingle(BGroup.A, this, 1f);
            _SizeY = new VSingle(BGroup.A, this, 1f);
            _SizeZ = new VSingle(BGroup.A, this, 1f);
            _BevelRadius = new VSingle(BGroup.A, this, 0f);
            _AlignX = new VInt32(BGroup.A, this, 0);
            _AlignY = new VInt32(BGroup.A, this, 0);
            _AlignZ = new VInt32(BGroup.A, this, 0);
            // 1 is TextureMode.Flat.
            _Texture = new VInt32(BGroup.A, this, 1);
            _TesselationX = new VInt32(BGroup.A, this, 1);
            _TesselationY = new VInt32(BGroup.A, this, 1);
            _TesselationZ = new VInt32(BGroup.A, this, 1);
            // Bevel level 5, which ParameterSet turns into 9 once a nonzero radius is set.
            _TesselationBevel = new VInt32(BGroup.A, this, 5);
            // Only the three sizes, the bevel radius and its tessellation are marked Favored here.
            // Alignment, texture mode and axis tessellation are left unmarked.
            _BevelRadius.Favored = true;
            _TesselationBevel.Favored = true;
            _SizeX.Favored = true;
            _SizeY.Favored = true;
            _SizeZ.Favored = true;
        }
        #endregion

        #region Internal Structurs
        /// <summary>
        /// ParameterSet for cube geometry generation.
        /// </summary>
        public struct ParameterSet : IResourcePSName
        {

            #region Variables
            /// <summary>
            /// Full box size after enlargement to at least twice the bevel radius. It is used for
            /// alignment offsets, the bounding box and the resource name.
            /// </summary>
            public float Width;
            public float Height;
            public float Depth;

            /// <summary>
            /// Length of the straight part of each dimension: size minus twice the radius. A value
            /// of exactly 0 drops the sides and the edge strips that depend on it. Otherwise it is
            /// the length divided among that axis's grid steps.
            /// </summary>
            public float Width_Flat;
            public float Height_Flat;
            public float Depth_Flat;

            /// <summary>
            /// Each flag is set when both flat extents of its plane are nonzero. The count code,
            /// CreateCubeVertices and CalculateCubeUVs all read the same flags, so a pair is
            /// skipped consistently in vertices, UVs and indices.
            /// </summary>
            public bool FrontBack;
            public bool RightLeft;
            public bool TopBottom;

            //padding for parameterset
            public bool _dummy;

            /// <summary>
            /// The bevel radius as passed in, and ValidateComponent2 never passes a negative value.
            /// GenerateGeometry builds edges and corners only when it is above 0.
            /// </summary>
            public float BevelRadiusAbs;

            public VAlignmentX AlignX;
            public VAlignmentY AlignY;
            public VAlignmentZ AlignZ;

            /// <summary>
            /// Zero-based inner split counts: a side has TessLevel+2 vertices and TessLevel+1 quads
            /// along that axis.
            /// </summary>
            public ushort TessLevelX;
            public ushort TessLevelY;
            public ushort TessLevelZ;
            /// <summary>
            /// Holds the doubled, odd bevel level, not the caller's value. Every arc has
            /// TessLevelBevel+2 vertices and every corner ring the same number.
            /// </summary>
            public ushort TessLevelBevel;

            /// <summary>
            /// Texture mode copied from the component. None gives vertices without UVs, Flat gives
            /// one full texture per side, and any other value gives the Dice atlas.
            /// </summary>
            public TextureMode Texturable;
            /// <summary>
            /// Vertex type requested by the renderer. GetGeometryUnchecked overwrites it on the
            /// cached field before each request, and ValidateComponent2 carries the previous one
            /// into a rebuilt set.
            /// </summary>
            public VVertexType Vertextype;

            /// <summary>
            /// Totals over all three parts. GenerateResource sizes the buffers with NumVerts
            /// vertices and NumFaces*3 indices.
            /// </summary>
            public readonly int NumVerts;
            public readonly int NumFaces;

            /// <summary>
            /// Flat side counts. They also serve as the vertex offset, and times 3 as the index
            /// offset, at which the edge part is written.
            /// </summary>
            public readonly int NumVertsCube;
            public readonly int NumFaceCube;

            /// <summary>
            /// Edge strip counts, zero without a bevel. The corner part starts after
            /// NumVertsCube+NumVertsCyl vertices.
            /// </summary>
            public readonly int NumVertsCyl;
            public readonly int NumFaceCyl;

            /// <summary>
            /// Corner counts, zero without a bevel. They size the corner vertex, UV and index
            /// arrays.
            /// </summary>
            public readonly int NumVertsSphr;
            public readonly int NumFaceSphr;
            #endregion

            /// <summary>
            /// Initializes a new instance of the <see cref="ParameterSet"/> structure.
            /// </summary>
            /// <param name="width">Width in world space</param>
            /// <param name="height">Height in world space</param>
            /// <param name="depth">Depth in world space</param>
            /// <param name="bevelRadius">Radius of the rounded edges</param>
            /// <param name="alignX">Alignment in x</param>
            /// <param name="alignY">Alignment in y</param>
            /// <param name="alignZ">Alignment in z</param>
            /// <param name="tessLevelX">Tesselation level in x</param>
            /// <param name="tessLevelY">Tesselation level in y</param>
            /// <param name="tessLevelZ">Tesselation level in z</param>
            /// <param name="tessLevelBevel">Tesselation level of the rounded edges</param>
            /// <param name="texMode">Texture mode</param>
            /// <param name="vertextype">Vertex type</param>
            public ParameterSet(float width, float height, float depth, float bevelRadius, VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ, ushort tessLevelX, ushort tessLevelY, ushort tessLevelZ, ushort tessLevelBevel, TextureMode texMode, VVertexType vertextype)
            {
                // A struct constructor has to assign every field before it returns, so the padding
                // field is set as well.
                _dummy = false;
                // Axis levels are stored unchanged, because ValidateComponent2 has already clamped
                // them to 0..49.
                TessLevelX = tessLevelX;
                TessLevelY = tessLevelY;
                TessLevelZ = tessLevelZ;
                // Stored as 2*n+1, so a bevel level n in 0..9 gives 1..19 segments per quarter
                // arc, always odd. The odd count leaves a middle vertex row where a textured edge
                // is split in two. Example: n=4 gives 9.
                tessLevelBevel = (ushort)((tessLevelBevel * 2) + 1);
                // The parameter itself is reassigned above, so the field and every count below use
                // the odd 2n+1 value, never the caller's n.
                TessLevelBevel = tessLevelBevel;
                AlignX = alignX;
                AlignY = alignY;
                AlignZ = alignZ;
                // Texture mode and vertex type are copied without checks.
                Texturable = texMode;
                Vertextype = vertextype;
                // If the box is thinner than twice the radius, that dimension grows to 2*radius so
                // its flat part is zero and never negative. Example: width 0.5 with radius 0.4
                // becomes 0.8.
                if ( Math.Abs( width ) - Math.Abs(2 * bevelRadius) < 0)
                {
                    width = 2 * bevelRadius;
                }
                if (Math.Abs(height) - Math.Abs(2 * bevelRadius) < 0)
                {
                    height = 2 * bevelRadius;
                }
                if (Math.Abs(depth) - Math.Abs(2 * bevelRadius) < 0)
                {
                    depth = 2 * bevelRadius;
                }
                // The possibly enlarged sizes are stored and used from here on, including in the
                // flat lengths below.
                Width = width;
                Height = height;
                Depth = depth;
                BevelRadiusAbs = bevelRadius;
                // For an enlarged dimension the flat length is exactly 0, because it subtracts the
                // same 2*radius that was assigned. Example: width 3 with radius 0.5 gives 2.
                Width_Flat = width - 2 * bevelRadius;
                Height_Flat = height - 2 * bevelRadius;
                Depth_Flat = depth - 2 * bevelRadius;
                
                // All three flags start false, so a pair is built only when a check below allows
                // it.
                FrontBack = false;
                RightLeft = false;
                TopBottom = false;
                // A side pair is built only when both of its flat extents are nonzero. A zero flat
                // extent drops that side and leaves only the rounded surfaces there.
                if ( Width_Flat != 0 && Height_Flat != 0)
                {
                    FrontBack = true;
                }
                if (Width_Flat != 0 && Depth_Flat != 0)
                {
                    TopBottom = true;
                }
                if (Height_Flat != 0 && Depth_Flat != 0)
                {
                    RightLeft = true;
                }

                //calculate vertices sum
                int sideXY1 = 0;
                int sideXZ = 0;
                int sideYZ = 0;
                // The ssside locals count the four edges along one axis: ssideXY the edges along x
                // (tied to Width_Flat), ssideYZ those along y (Height_Flat) and ssideXZ those
                // along z (Depth_Flat). sphereS is reused, first for corner vertices and then for
                // corner triangles.
                int ssideXY = 0;
                int ssideXZ = 0;
                int ssideYZ = 0;
                int sphereS = 0;

                // Vertex counts per pair of opposite sides. A grid with tessellation t has t+2
                // vertices per axis, doubled for the two sides. Example: tx=ty=0 gives 2*2*2 = 8
                // vertices for front and back.
                if (FrontBack)
                {
                    sideXY1 = (tessLevelX + 2) * (tessLevelY + 2) * 2;
                }
                if (RightLeft)
                {
                    // Example for right and left: ty=1 and tz=3 give 3*5*2 = 30 vertices.
                    sideYZ = (tessLevelY + 2) * (tessLevelZ + 2) * 2;
                }
                if (TopBottom)
                {
                    sideXZ = (tessLevelX + 2) * (tessLevelZ + 2) * 2;
                }
                // NumVerts keeps growing below when there is a bevel, while NumVertsCube keeps
                // only the flat part for use as an offset.
                NumVerts = sideXY1 + sideYZ + sideXZ;
                NumVertsCube = sideXY1 + sideYZ + sideXZ;

                // The same locals are reused for the triangle counts of the flat part.
                sideXY1 = sideYZ = sideXZ = 0;
                // Triangle counts per pair. Each grid has (t+1)^2 quads, two triangles per quad,
                // two sides, so the factor is 4. Example: tx=ty=0 gives 4.
                if (FrontBack)
                {
                    sideXY1 = (tessLevelX + 1) * (tessLevelY + 1) * 4;
                }
                if (RightLeft)
                {
                    sideYZ = (tessLevelY + 1) * (tessLevelZ + 1) * 4;
                }
                if (TopBottom)
                {
                    sideXZ = (tessLevelX + 1) * (tessLevelZ + 1) * 4;
                }
                // Example with tx=ty=tz=1 and all pairs present: each pair has 2*2*4 = 16
                // triangles, 48 in total.
                NumFaces = sideXY1 + sideYZ + sideXZ;
                NumFaceCube = sideXY1 + sideYZ + sideXZ;

                // Readonly struct fields must be assigned in the constructor, so the edge and
                // corner counts are set to 0 first and overwritten only in the bevel branch.
                NumVertsCyl = 0;
                NumFaceCyl = 0;

                NumVertsSphr = 0;
                NumFaceSphr = 0;
                // The edge and corner counts apply only with a nonzero radius. Otherwise the Cyl
                // and Sphr counts stay zero and only the flat sides are generated.
                if (bevelRadius != 0)
                {
                    sideXY1 = sideYZ = sideXZ = 0;
                    // Edges along x exist whenever Width_Flat is nonzero, even if the neighbouring
                    // sides are dropped. CreateCylinderVertices and CalculateCylinderUVs test the
                    // same condition. Example: tx=0 with level 9, untextured, gives 2*11*4 = 88
                    // vertices.
                    if (Width_Flat != 0)
                    {
                        // Each of the four edges along an axis has (t+2)*(bevel+2) vertices. The
                        // textured case adds one extra row per edge, because the edge is split at
                        // its middle row so each half can take its own UV region.
                        ssideXY = (tessLevelX + 2) * (tessLevelBevel + 2) * 4;
                        if (Texturable != 0)
                        {
                            // Continuing the example, texturing adds 2*4 = 8 for 96 in all, which
                            // is 2*12*4. Each column then holds two halves of 6 vertices, with the
                            // middle vertex of the arc stored twice.
                            ssideXY += (tessLevelX + 2) * 4;
                        }
                    }
                    if (Height_Flat != 0)
                    {
                        ssideYZ = (tessLevelY + 2) * (tessLevelBevel + 2) * 4;
                        if (Texturable != 0)
                        {
                            ssideYZ += (tessLevelY + 2) * 4;
                        }
                    }
                    if (Depth_Flat != 0)
                    {
                        ssideXZ = (tessLevelZ + 2) * (tessLevelBevel + 2) * 4;
                        if (Texturable != 0)
                        {
                            ssideXZ += (tessLevelZ + 2) * 4;
                        }
                    }
                    // The edge totals of all three axes are added to NumVerts and also kept
                    // separately, because the corner part is written after them.
                    NumVerts += (ssideXY + ssideYZ + ssideXZ);
                    NumVertsCyl = ssideXY + ssideYZ + ssideXZ;

                    sideXY1 = sideYZ = sideXZ = 0;
                    // The triangle count is the same with and without texturing. Each textured
                    // half has (level-1)/2+1 quad rows, and two halves make up the level+1 rows of
                    // an untextured strip. Example: level 9 gives 10 quad rows either way.
                    if (Width_Flat != 0)
                    {
                        // Each edge quad strip has (t+1)*(bevel+1) quads. Two triangles per quad
                        // over four edges gives the factor 8.
                        ssideXY = (tessLevelX + 1) * (tessLevelBevel + 1) * 8;
                    }
                    if (Height_Flat != 0)
                    {
                        ssideYZ = (tessLevelY + 1) * (tessLevelBevel + 1) * 8;
                    }
                    if (Depth_Flat != 0)
                    {
                        ssideXZ = (tessLevelZ + 1) * (tessLevelBevel + 1) * 8;
                    }
                    NumFaces += (ssideXY + ssideYZ + ssideXZ);
                    NumFaceCyl = ssideXY + ssideYZ + ssideXZ;

                    // Corner vertices for all eight corners, four upper and four lower. Texturing
                    // adds duplicated seam rows so the three face regions of a corner can use
                    // separate UVs.
                    sphereS = (((tessLevelBevel + 1) * ((tessLevelBevel + 2)) + (tessLevelBevel + 1)) * 8);
                    // Untextured example at level 9: (10*11 + 10)*8 = 960 corner vertices, 120 per
                    // corner.
                    if (Texturable != 0)
                    {
                        sphereS += ((tessLevelBevel + 2) * 2) * 8;
                    }
                    NumVerts += sphereS;
                    NumVertsSphr = sphereS;
                    // Corner triangle count for the eight corners. This must match what the sphere
                    // index builders emit, or the index array is overrun or left partly unwritten.
                    sphereS = ((tessLevelBevel * ((tessLevelBevel + 1) * 2)) + ((tessLevelBevel + 1) * 1)) * 8;
                    // Example at level 9: (9*20 + 10)*8 = 1520 corner triangles, 190 per corner,
                    // the same for textured and untextured corners.
                    NumFaces += sphereS;
                    NumFaceSphr = sphereS;
                }

                // Indices are written as 16-bit ushort, so every vertex index must stay below
                // 65535. Larger tessellation throws here, before any buffer is filled.
                if (NumFaces > 65535 || NumVerts >= 65535)
                {
                    // With the clamps in ValidateComponent2, the largest request stays below both
                    // limits. All axes at 49 with bevel 19 give 60240 triangles and at most 32926
                    // vertices.
                    throw new ArgumentException("Number of vertex indices for requested geometry exceeds ushort range! Try lower tesselation level.");
                }
            }

            #region Additional Interfaces
            /// <summary>
            /// Example: a default cube returns "Cube 1 x 1 x 1". string.Format uses the current
            /// culture for the floats, and a cube enlarged for its bevel reports the enlarged size.
            /// </summary>
            public string GetResourcePSName()
            {
                // This name identifies the geometry resource. Only the size goes into it, not the
                // tessellation, alignment or bevel.
                return string.Format("Cube {0} x {1} x {2}", Width, Height, Depth);
            }
            #endregion
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Writes the base state, then version 2, then the twelve holders. The two bevel holders
        /// come last, so Deserialize reads the first ten the same way for every version.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version sits after the base data and before the fields, which is where
            // Deserialize reads it back.
            serializer.WriteVersion(2);
            serializer.Write(_SizeX);
            serializer.Write(_SizeY);
            serializer.Write(_SizeZ);
            serializer.Write(_AlignX);
            serializer.Write(_AlignY);
            serializer.Write(_AlignZ);
            serializer.Write(_TesselationX);
            serializer.Write(_TesselationY);
            serializer.Write(_TesselationZ);
            serializer.Write(_Texture);
            serializer.Write(_BevelRadius);
            serializer.Write(_TesselationBevel);
        }

        /// <summary>
        /// Replaces the holders created by the constructor with the ones read from the stream, in
        /// the order Serialize wrote them.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Version 1 streams have no bevel fields. They fall back to radius 0 and bevel
            // tessellation 1, so older files load as a plain box.
            short version = deserializer.ReadVersion(2);
            // Each ReadObject result is cast, so an object of another type at that position throws
            // InvalidCastException.
            _SizeX = (VSingle)deserializer.ReadObject();
            _SizeY = (VSingle)deserializer.ReadObject();
            _SizeZ = (VSingle)deserializer.ReadObject();
            _AlignX = (VInt32)deserializer.ReadObject();
            _AlignY = (VInt32)deserializer.ReadObject();
            _AlignZ = (VInt32)deserializer.ReadObject();
            _TesselationX = (VInt32)deserializer.ReadObject();
            _TesselationY = (VInt32)deserializer.ReadObject();
            _TesselationZ = (VInt32)deserializer.ReadObject();
            _Texture = (VInt32)deserializer.ReadObject();
            // Read order must match the write order in Serialize exactly, because the fields carry
            // no tags.
            if (version >= 2)
            {
                _BevelRadius = (VSingle)deserializer.ReadObject();
                _TesselationBevel = (VInt32)deserializer.ReadObject();
            }
            else
            {
                // The fallback bevel tessellation is 1, while a new cube starts at 5. With radius
                // 0 neither value changes the geometry.
                _BevelRadius = new VSingle(BGroup.A, this, 0);
                _TesselationBevel = new VInt32(BGroup.A, this, 1);
            }
        }
        #endregion

        #region VMeshBase Members
        /// <summary>
        /// Runs after validation. The vertex type is written into the cached ps field itself, not a
        /// copy, so the next rebuild in ValidateComponent2 keeps it. RG.SINGLETON is passed as the
        /// generator, together with the previous geometry.
        /// </summary>
        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
        {
            //produce parameterset
            ps.Vertextype = vertexType;
            // The parameter set built in ValidateComponent2 is handed to the shared generator. The
            // vertex type is updated here because the renderer can ask for a different type than
            // the one used when ps was last built.
            return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Only a change in BGroup.A rebuilds the parameter set, from the clamped holder values
            // and the previous vertex type. The base call runs afterwards in every case. If the
            // ParameterSet constructor throws ArgumentException, ps stays as it was and the base
            // call is skipped.
            if ((groups & BGroup.A) != 0)
            {
                // User values run 1..50 (bevel 1..10) and are shifted to 0-based tessellation
                // here. They are clamped again because the MinMax attribute only limits editor
                // input, and a value out of range would break the ushort index limits.
                int tx = _TesselationX.Value - 1;
                int ty = _TesselationY.Value - 1;
                int tz = _TesselationZ.Value - 1;
                int tb = _TesselationBevel.Value - 1;

                // Example: TesselationX 0, below the MinMax range, becomes tx 0, the same as 1. A
                // value of 60 becomes 49, the same as 50.
                if (tx < 0)
                {
                    tx = 0;
                }
                else if (tx > 49)
                {
                    tx = 49;
                }

                if (ty < 0)
                {
                    ty = 0;
                }
                else if (ty > 49)
                {
                    ty = 49;
                }

                if (tz < 0)
                {
                    tz = 0;
                }
                else if (tz > 49)
                {
                    tz = 49;
                }
              
                // Bevel: user values 1..10 map to 0..9, which ParameterSet turns into 1..19.
                if (tb < 0)
                {
                    tb = 0;
                }
                else if (tb > 9)
                {
                    tb = 9;
                }

                float bevelRadiusValue = _BevelRadius.Value;
                // A negative radius is treated as 0, so the flat-size math in ParameterSet never
                // sees a negative bevel.
                if (bevelRadiusValue < 0)
                {
                    bevelRadiusValue = 0;
                }

                //propagate changes to the parameterset
                ps = new ParameterSet(
                    _SizeX.Value,
                    _SizeY.Value,
                    _SizeZ.Value,
                    bevelRadiusValue,
                    (VAlignmentX)_AlignX.Value,
                    (VAlignmentY)_AlignY.Value,
                    (VAlignmentZ)_AlignZ.Value,
                    (ushort)tx,
                    (ushort)ty,
                    (ushort)tz,
                    (ushort)tb,
                    (TextureMode)_Texture.Value,
                    ps.Vertextype);
                // Clears the cached bounding box so it is taken again from the regenerated
                // geometry.
                haveBB = false;
            }

            //and now let base class call GetGeometry
            return base.ValidateComponent2(renderer, device, groups);
        }
        #endregion

        #region IManagedCategories Members
        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }
        #endregion

        #region CreateGeometry
        /// <summary>
        /// GeometryGenerator to create cube geometry.
        /// </summary>
        public class RG : IResourceGenerator
        {
            /// <summary>
            /// The one instance passed by GetGeometryUnchecked, since the private constructor
            /// blocks any other. The class has no other fields, so every call works only from its
            /// arguments.
            /// </summary>
            public static readonly RG SINGLETON = new RG();
            private RG()
            {}

            #region Additional Interfaces
            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }
            #endregion

            /// <summary>
            /// Builds the mesh through the Direct3D9 buffers this generator fills; a VResMesh passed in as reuse is refilled.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // Unboxes a copy of the parameter set. Any other value type passed here throws
                // InvalidCastException.
                ParameterSet paramSet = (ParameterSet)parameterSet;
                // The textured flag selects the vertex format, and the sizes come from the totals
                // fixed in the ParameterSet constructor. GenerateGeometry runs as the callback
                // that fills both buffers and reports the bounding box corners.
                return GenerateMesh(manager, device, reuse, paramSet.Texturable != TextureMode.None, paramSet.NumVerts, paramSet.NumFaces * 3,
                    (SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2) =>
                    {
                        GenerateGeometry(vb, ib, paramSet, out bbc1, out bbc2);
                    });
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResGeometryToken; }
            }

            /// <summary>
            /// Fills the given buffers for one parameter set. The flat part always runs and alone
            /// sets the bounding box. Edges and corners follow only for a positive radius, each
            /// written after the parts before it.
            /// </summary>
            public void GenerateGeometry(SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, System.ValueType parameterSet, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2)
            {
                // Unboxing yields a copy, so nothing done during generation reaches the cached ps.
                ParameterSet paramSet = (ParameterSet)parameterSet;
                // A running vertex base shared by all three parts. Each part's indices point past
                // the vertices of the parts written before it, within one buffer.
                ushort ffaceOffset = 0;
                    //Create Vertices and indices for flat cube
                    CreateCubeVertices(vb, ib, paramSet, 0, 0, ref ffaceOffset, out bbc1, out bbc2);

                    // Edges and corners are appended right after the flat part in both buffers.
                    // Vertex offsets are in vertices, index offsets are in indices (faces times
                    // 3).
                    if (paramSet.BevelRadiusAbs > 0)
                    {
                        //Create verticesand indices for cylindrical part
                        CreateCylinderVertices(vb, ib, paramSet, paramSet.NumVertsCube, paramSet.NumFaceCube * 3, ref ffaceOffset);

                        //Create Vertices and indices for sphere parts
                        CreateSphereVertices(vb, ib, paramSet, paramSet.NumVertsCube + paramSet.NumVertsCyl, (paramSet.NumFaceCube + paramSet.NumFaceCyl) * 3, ref ffaceOffset);
                    }
            }

            #region CreateFaces
            /// <summary>
            /// Creates the triangle indices of a tesselated quad grid.
            /// </summary>
            /// <param name="ibTemp">Index array to write to.</param>
            /// <param name="paramSet">Parameterset for geometry.</param>
            /// <param name="faceOffset">Index of the first vertex of the grid.</param>
            /// <param name="bufOffset">Write position within <paramref name="ibTemp"/>.</param>
            /// <param name="tessU">Tesselation in u direction.</param>
            /// <param name="tessV">Tesselation in v direction.</param>
            /// <param name="counterClockWise">Winding order of the triangles.</param>
            /// <returns>Offset needed for the next grid.</returns>
            private ushort CreateFaces(ushort[] ibTemp, ParameterSet paramSet, ushort faceOffset, ref int bufOffset, int tessU, int tessV, bool counterClockWise)
            {
                // Appends the triangles of one (tessU+2) by (tessV+2) vertex grid to ibTemp at
                // bufOffset, with vertex numbers starting at faceOffset. Example: tessU=tessV=0,
                // faceOffset 10 and the flag false give 10,12,11 and 11,12,13.
                int id, id2;
                // Vertices are laid out column by column, with tessV+2 vertices per column, so the
                // next column starts tessV+2 further on. The two triangles of a quad are (0, next
                // column, 1) and (1, next column, next column+1). The flag only swaps winding.
                ushort v00 = (ushort)(2 + tessV);
                ushort v01 = 1;
                ushort v10 = (ushort)(2 + tessV);
                ushort v11 = (ushort)(3 + tessV);
                // With the flag set, each quad becomes (0, 1, next column) and (1, next column+1,
                // next column), the same two triangles in reverse order.
                if (counterClockWise)
                {
                    v00 = 1;
                    v01 = (ushort)(2 + tessV);
                    v10 = (ushort)(3 + tessV);
                    v11 = (ushort)(2 + tessV);
                }
                // idIndex walks the local index array, and face is the grid-local number of the
                // first vertex of the current quad.
                int idIndex = 0;
                ushort face = 0;
                ushort off = 0;

                // From here on, tessU and tessV hold quad counts rather than inner-split counts.
                tessU = tessU + 1;
                tessV = tessV + 1;
                // Two triangles per quad and three indices each. Example: tessU=2 and tessV=1
                // before the increment give 3*2*2 = 12 triangles and 36 indices.
                int numFaces = ((tessU) * (tessV)) * 2;
                ushort[] indices = new ushort[numFaces * 3];
                for (id = 0; id < tessU; id++)
                {
                    for (id2 = 0; id2 < tessV; id2++)
                    {
                        // The quad starts at face, and face+1, the next vertex in the same column,
                        // closes it together with the two vertices of the next column.
                        off = (ushort)(face + faceOffset);
                        indices[idIndex++] = (ushort)(0 + off);
                        indices[idIndex++] = (ushort)(v00 + off);
                        indices[idIndex++] = (ushort)(v01 + off);
                        
                        indices[idIndex++] = (ushort)(1 + off);
                        indices[idIndex++] = (ushort)(v10 + off);
                        indices[idIndex++] = (ushort)(v11 + off);
                        face = (ushort)(face + 1);
                    }
                    // Skips the last vertex of each column, which starts no quad.
                    face = (ushort)(face + 1);
                }
                // Copies the grid's indices into the caller's array. If the array is too short,
                // Array.Copy throws ArgumentException instead of writing part of them.
                Array.Copy(indices, 0, ibTemp, bufOffset, indices.Length);
                // bufOffset advances by the indices written, so consecutive calls pack their grids
                // back to back. After the loops, face is tessU*(tessV+1), and the returned value
                // works out to (tessU+1)*(tessV+1), the grid's vertex count. Callers add it to
                // their running vertex base. Example: a 2 by 2 grid returns 4.
                bufOffset += indices.Length;
                //return value is the amount of vertices + 1
                //so to say it is the maximum offset needed for the next face
                return (ushort)(face + tessV + 1);

            }
            #endregion

            #region Flat Cube
            /// <summary>
            /// Build vertices for cube geometry.
            /// </summary>
            /// <param name="vb">Vertex buffer to write to.</param>
            /// <param name="paramSet">Parameterset for geometry.</param>
            /// <param name="vbOffset">Starting offset within <paramref name="vb"/>.</param>
            private void CreateCubeVertices(SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, ParameterSet paramSet, int vbOffset, int ibOffset, ref ushort faceOffset, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2)
            {

                // Writes the flat side grids into vb at vbOffset and their triangles into ib at
                // ibOffset, pair by pair: front/back, right/left, top/bottom. Pairs whose flag is
                // false are skipped. Each grid is laid out column by column, so its outer loop
                // axis is the u and its inner loop axis the v of CreateFaces.
                bool front = paramSet.FrontBack;
                bool right = paramSet.RightLeft;
                bool top = paramSet.TopBottom;

                int id0, id1, id2;
                // xPos, yPos and zPos are alignment offsets: xPos and zPos are the box's minimum x
                // and z, yPos its maximum y.
                float xPos = 0, yPos = 0, zPos = 0;
                float radius = paramSet.BevelRadiusAbs;
                
                // Vertices per axis is tessellation+2, so the step divides the flat length by
                // (count-1). Y steps are negative because rows are laid from the top down.
                int xs = paramSet.TessLevelX + 2;
                int ys = paramSet.TessLevelY + 2;
                int zs = paramSet.TessLevelZ + 2;

                // newx and newz step along the flat length, and newy steps down. Example:
                // width_flat 2 with tx=1 gives xs 3 and newx 1, so columns sit at 0, 1 and 2 past
                // the inset. The divisor is never 0, because xs is at least 2.
                float newx = paramSet.Width_Flat / (xs - 1);
                float newy = -paramSet.Height_Flat / (ys - 1);
                float newz = paramSet.Depth_Flat / (zs - 1);

                int index = 0;
                // Left, Top and Forward keep position 0. The box then extends to +x, -y and +z
                // from the origin.
                switch (paramSet.AlignX)
                {
                    // Center places the box from -Width/2 to Width/2 in x, and Right from -Width
                    // to 0.
                    case VAlignmentX.Center:
                        xPos = -paramSet.Width / 2;
                        break;
                    case VAlignmentX.Right:
                        xPos = -paramSet.Width;
                        break;
                    //position: left
                    default:
                        break;
                }
                switch (paramSet.AlignY)
                {
                    // Bottom puts the bottom face at y=0, and Center centres the box on y=0.
                    case VAlignmentY.Bottom:
                        yPos = paramSet.Height;
                        break;
                    case VAlignmentY.Center:
                        yPos = paramSet.Height / 2;
                        break;
                    //position: top
                    default:
                        break;
                }
                switch (paramSet.AlignZ)
                {

                    case VAlignmentZ.Center:
                        zPos = -paramSet.Depth / 2;
                        break;
                    // Rear places the box from -Depth to 0 in z.
                    case VAlignmentZ.Rear:
                        zPos = -paramSet.Depth;
                        break;
                    //position: forward
                    default:
                        break;
                }

                // The bounding box covers the full size including the bevel, not just the flat
                // part.
                bbc1 = new SlimDX.Vector3(xPos, yPos - paramSet.Height, zPos);
                // With positive sizes, bbc1 is the minimum and bbc2 the maximum corner.
                bbc2 = new SlimDX.Vector3(paramSet.Width + xPos, yPos, paramSet.Depth + zPos);

                // The textured and untextured branches place the same positions in the same order;
                // only the vertex format and the UVs differ.
                if (paramSet.Texturable != TextureMode.None)
                {
                    

                    //Add space for additional vertices needed for application of UV coords for texturing
                    CustomVertex.PositionNormalTextured[] vertices = new CustomVertex.PositionNormalTextured[paramSet.NumVertsCube];
                    // ui and vi advance together with i, so vertex k takes UV k. CalculateCubeUVs
                    // must fill its arrays in exactly this pair and loop order.
                    float[] uCoords, vCoords;
                    int ui = 0;
                    int vi = 0;
                    int i = 0;
                    //calculate the uv coords for the cube geometry
                    CalculateCubeUVs(paramSet, out uCoords, out vCoords);

                    // The pair flags decide which grids exist. Vertex, UV and index code test the
                    // same flags, so their orders stay aligned.
                    if (front)
                    {
                        // Create vertices for 'front'
                        for (id0 = 0; id0 < xs; id0++)
                        {
                            // Each column of a side holds ys vertices, from the top row down.
                            for (id1 = 0; id1 < ys; id1++)
                            {
                                // Front lies on the box's minimum z plane, inset by the radius in
                                // x and y so its border meets the edge strips. Example: xPos 0
                                // with radius 0.5 starts x at 0.5.
                                vertices[i++] = new CustomVertex.PositionNormalTextured(
                                    id0 * newx + xPos + radius, id1 * newy + yPos - radius, 0 + zPos,
                                    0, 0, -1,
                                    uCoords[ui++], vCoords[vi++]);
                            }
                        }
                        // Create vertices for 'back'
                        for (id0 = 0; id0 < xs; id0++)
                        {
                            for (id1 = 0; id1 < ys; id1++)
                            {
                                // The back side runs x in reverse so both sides keep the same
                                // winding when viewed from outside.
                                vertices[i++] = new CustomVertex.PositionNormalTextured(
                                    paramSet.Width - id0 * newx + xPos - radius, id1 * newy + yPos - radius, paramSet.Depth + zPos,
                                    0, 0, 1,
                                    uCoords[ui++], vCoords[vi++]);
                            }
                        }
                    }
                    if (right)
                    {
                        // Create vertices for 'right'
                        for (id2 = 0; id2 < zs; id2++)
                        {
                            for (id1 = 0; id1 < ys; id1++)
                            {
                                // Right lies on the maximum x plane, with y and z inset by the
                                // radius, and z grows with the column.
                                vertices[i++] = new CustomVertex.PositionNormalTextured(
                                    paramSet.Width + xPos, id1 * newy + yPos - radius, id2 * newz + zPos + radius,
                                    1, 0, 0,
                                    uCoords[ui++], vCoords[vi++]);
                            }
                        }
                        // Create vertices for 'left'
                        for (id2 = 0; id2 < zs; id2++)
                        {
                            for (id1 = 0; id1 < ys; id1++)
                            {
                                // Left runs z in reverse, from Depth-radius down. This mirrors the
                                // right side, so both face outward with the same index winding.
                                vertices[i++] = new CustomVertex.PositionNormalTextured(
                                    0 + xPos, id1 * newy + yPos - radius, paramSet.Depth - id2 * newz + zPos - radius,
                                    -1, 0, 0,
                                    uCoords[ui++], vCoords[vi++]);
                            }
                        }
                    }
                    if (top)
                    {
                        // Create vertices for 'top'
                        for (id0 = 0; id0 < xs; id0++)
                        {
                            for (id2 = 0; id2 < zs; id2++)
                            {
                                // Top lies on y=yPos and runs z in reverse, while the bottom at
                                // yPos-Height runs z forward, so the shared CreateFaces winding
                                // faces outward on both.
                                vertices[i++] = new CustomVertex.PositionNormalTextured(
                                    id0 * newx + xPos + radius, yPos, paramSet.Depth - id2 * newz + zPos - radius,
                                    0, 1, 0,
                                    uCoords[ui++], vCoords[vi++]);
                            }
                        }
                        // Create vertices for 'bottom'
                        for (id0 = 0; id0 < xs; id0++)
                        {
                            for (id2 = 0; id2 < zs; id2++)
                            {
                                vertices[i++] = new CustomVertex.PositionNormalTextured(
                                    id0 * newx + xPos + radius, yPos - paramSet.Height, id2 * newz + zPos + radius,
                                    0, -1, 0,
                                    uCoords[ui++], vCoords[vi++]);
                            }
                        }
                    }
                    // The byte offset is the vertex offset times the stride. Here vbOffset is 0,
                    // because the flat part opens the buffer.
                    CustomVertex.SetData(vb, vertices, CustomVertex.PositionNormalTextured.StrideSize * vbOffset, SlimDX.Direct3D9.LockFlags.None);
                }
                else
                {
                    // Create vertices for 'front'
                    CustomVertex.PositionNormal[] vertices = new CustomVertex.PositionNormal[paramSet.NumVertsCube];
                    // The same positions and order as the textured branch, without UVs.
                    if (front)
                    {
                        for (id0 = 0; id0 < xs; id0++)
                        {
                            for (id1 = 0; id1 < ys; id1++)
                            {
                                vertices[index++] = new CustomVertex.PositionNormal(
                                    id0 * newx + xPos + radius, id1 * newy + yPos - radius, 0 + zPos,
                                    0, 0, -1);
                            }
                        }
                        // Create vertices for 'back'
                        for (id0 = 0; id0 < xs; id0++)
                        {
                            for (id1 = 0; id1 < ys; id1++)
                            {
                                vertices[index++] = new CustomVertex.PositionNormal(
                                    paramSet.Width - id0 * newx + xPos - radius, id1 * newy + yPos - radius, paramSet.Depth + zPos,
                                    0, 0, 1);
                            }
                        }
                    }
                    if (right)
                    {
                        // Create vertices for 'right'
                        for (id2 = 0; id2 < zs; id2++)
                        {
                            for (id1 = 0; id1 < ys; id1++)
                            {
                                vertices[index++] = new CustomVertex.PositionNormal(
                                    paramSet.Width + xPos, id1 * newy + yPos - radius, id2 * newz + zPos + radius,
                                    1, 0, 0);
                            }
                        }
                        // Create vertices for 'left'
                        for (id2 = 0; id2 < zs; id2++)
                        {
                            for (id1 = 0; id1 < ys; id1++)
                            {
                                vertices[index++] = new CustomVertex.PositionNormal(
                                    0 + xPos, id1 * newy + yPos - radius, paramSet.Depth - id2 * newz + zPos - radius,
                                    -1, 0, 0);
                            }
                        }
                    }
                    if (top)
                    {
                        // Create vertices for 'top'
                        for (id0 = 0; id0 < xs; id0++)
                        {
                            for (id2 = 0; id2 < zs; id2++)
                            {
                                vertices[index++] = new CustomVertex.PositionNormal(
                                    id0 * newx + xPos + radius, yPos, paramSet.Depth - id2 * newz + zPos - radius,
                                    0, 1, 0);
                            }
                        }
                        // Create vertices for 'bottom'
                        for (id0 = 0; id0 < xs; id0++)
                        {
                            for (id2 = 0; id2 < zs; id2++)
                            {
                                vertices[index++] = new CustomVertex.PositionNormal(
                                    id0 * newx + xPos + radius, yPos - paramSet.Height, id2 * newz + zPos + radius,
                                    0, -1, 0);
                            }
                        }
                    }
                    CustomVertex.SetData(vb, vertices, CustomVertex.PositionNormal.StrideSize * vbOffset, SlimDX.Direct3D9.LockFlags.None);
                }    

                //Index creation
                
                int index2 = 0;
                // Each pair of CreateFaces calls must follow the same side order as the vertex
                // writes above.
                ushort[] indices = new ushort[paramSet.NumFaceCube * 3];
                // faceOffset enters as the running vertex base and leaves past the flat grids.
                // Each pair contributes two grids, and each grid advances it by its own vertex
                // count.
                if (front)
                {
                    // Front, then back, both with x as columns and y inside. Each call returns the
                    // (TessLevelX+2)*(TessLevelY+2) vertices of one side.
                    faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, paramSet.TessLevelX, paramSet.TessLevelY, false));
                    faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, paramSet.TessLevelX, paramSet.TessLevelY, false));
                }
                if(right)
                {
                    // Right, then left, with z as the column axis, matching their outer loops.
                    faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, paramSet.TessLevelZ, paramSet.TessLevelY, false));
                    faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, paramSet.TessLevelZ, paramSet.TessLevelY, false));
                }
                if (top)
                {
                    // Top, then bottom, with x columns and z inside each column.
                    faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, paramSet.TessLevelX, paramSet.TessLevelZ, false));
                    faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, paramSet.TessLevelX, paramSet.TessLevelZ, false));
                }
                // The offset is in bytes. Each index is a 2-byte ushort.
                CustomVertex.SetData(ib, indices, 2 * ibOffset, SlimDX.Direct3D9.LockFlags.None);
            }
            #endregion

            #region CalculateCubeUVs

            /// <summary>
            /// Calculates the texture coordinates of the flat cube sides.
            /// </summary>
            /// <param name="paramSet">Parameterset for geometry.</param>
            /// <param name="uCoord">Resulting u coordinates.</param>
            /// <param name="vCoord">Resulting v coordinates.</param>
            private void CalculateCubeUVs(ParameterSet paramSet, out float[] uCoord, out float[] vCoord)
            {
                // Produces one UV per flat side vertex in the vertex order of CreateCubeVertices,
                // with a margin on every border that the edge and corner UVs fill. Flat maps each
                // side to the whole texture and gives both sides of a pair identical UVs.
                int idX, idY, idZ;

                int xs = paramSet.TessLevelX + 2;
                int ys = paramSet.TessLevelY + 2;
                int zs = paramSet.TessLevelZ + 2;

                float xscale = 0.0f;
                float yscale = 0.0f;
                float ox = 0.0f;
                float oy = 0.0f;
                float fcoff = 0.0f;
                float vcoff = 0.0f;

                // The UV length given to a bevel is a quarter arc, radius*pi/4. The flat area is
                // inset by it so the rounded edges continue the same texture. Example: radius 1 on
                // width_flat 2 gives texSpace 0.785, so u runs from about 0.22 to 0.78.
                double texSpace = (paramSet.BevelRadiusAbs * Math.PI) / 4;

                // The arrays have exactly NumVertsCube entries, and a pair whose flag is false
                // writes none.
                uCoord = new float[paramSet.NumVertsCube];
                vCoord = new float[paramSet.NumVertsCube];
                int i = 0, j = 0;

                if(paramSet.FrontBack)
                {
                    // The texture share given to one margin along u and along v. The neighbouring
                    // side takes the same share, so a whole edge gets 2*texSpace, which is
                    // radius*pi/2, the length of its quarter arc. With radius 0 both shares are 0
                    // and the side fills 0..1.
                    fcoff = (float)((texSpace) / (paramSet.Width_Flat + 2 * (texSpace)));
                    vcoff = (float)((texSpace) / (paramSet.Height_Flat + 2 * (texSpace)));

                    // Any mode other than Flat takes the Dice branch. None never reaches this
                    // method, because it is called only for textured cubes.
                    if (paramSet.Texturable == TextureMode.Flat)
                    {
                        // The steps across the texture between the margins. Example: xs 3 with
                        // fcoff 0.22 gives xscale 0.28, so u is 0.22, 0.5 and 0.78.
                        xscale = (1 - (fcoff * 2)) / (xs - 1);
                        yscale = (1 - (vcoff * 2)) / (ys - 1);

                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < ys; idY++)
                            {
                                uCoord[i++] = (idX * xscale) + fcoff;
                                vCoord[j++] = (idY * yscale) + vcoff;
                            }
                        }
                        // The back side repeats the front UVs. With its reversed x order, the
                        // texture reads the same way on both when seen from outside.
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < ys; idY++)
                            {
                                uCoord[i++] = (idX * xscale) + fcoff;
                                vCoord[j++] = (idY * yscale) + vcoff;
                            }
                        }
                    }
                    else //PackedBox
                    {
                        // Dice mode packs six sides into a 3x2 atlas. Insets are scaled to one
                        // cell, which is 1/3 wide and 1/2 high. Front and back use column 0. Right
                        // and left use column 1 (ox=1/3). Top and bottom use column 2 (ox=2/3).
                        // The second side of each pair takes the lower half (oy=0.5).
                        fcoff = fcoff / 3;
                        // The insets shrink with the cell. Example: fcoff 0.22 becomes 0.073 in u,
                        // so the cell's usable u runs from 0.073 to about 0.26.
                        vcoff = vcoff / 2;
                        xscale = ((1.0f / 3.0f) - (fcoff * 2)) / (xs - 1);
                        yscale = ((1.0f / 2.0f) - (vcoff * 2)) / (ys - 1);

                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < ys; idY++)
                            {
                                uCoord[i++] = idX * xscale + fcoff;
                                vCoord[j++] = idY * yscale + vcoff;
                            }
                        }
                        oy = 0.5f;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < ys; idY++)
                            {
                                uCoord[i++] = idX * xscale + fcoff;
                                vCoord[j++] = idY * yscale + vcoff + oy;
                            }
                        }
                    }
                }
                // Right and left use depth along u and height along v, the same axes as their
                // vertex loops.
                if (paramSet.RightLeft)
                {
                    fcoff = (float)((texSpace) / (paramSet.Depth_Flat + 2 * (texSpace)));
                    vcoff = (float)((texSpace) / (paramSet.Height_Flat + 2 * (texSpace)));
                    if (paramSet.Texturable == TextureMode.Flat)
                    {
                        xscale = (1 - (fcoff * 2)) / (zs - 1);
                        yscale = (1 - (vcoff * 2)) / (ys - 1);

                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < ys; idY++)
                            {
                                uCoord[i++] = (idZ * xscale) + fcoff;
                                vCoord[j++] = (idY * yscale) + vcoff;
                            }
                        }
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < ys; idY++)
                            {
                                uCoord[i++] = (idZ * xscale) + fcoff;
                                vCoord[j++] = (idY * yscale) + vcoff;
                            }
                        }
                    }
                    else //PackedBox
                    {
                        fcoff = fcoff / 3;
                        vcoff = vcoff / 2;
                        xscale = ((   1.0f / 3.0f)-(fcoff*2)) / (zs - 1);
                        yscale = ((   1.0f / 2.0f)-(vcoff*2)) / (ys - 1);
                        ox = 1f / 3f;

                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < ys; idY++)
                            {
                                uCoord[i++] = fcoff + idZ * xscale + ox;
                                vCoord[j++] = idY * yscale + vcoff;
                            }
                        }
                        oy = 0.5f;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < ys; idY++)
                            {
                                uCoord[i++] = fcoff + idZ * xscale + ox;
                                vCoord[j++] = idY * yscale + vcoff + oy;
                            }
                        }
                    }
                }
                // Top and bottom use width along u and depth along v.
                if (paramSet.TopBottom)
                {
                    fcoff = (float)((texSpace) / (paramSet.Width_Flat + 2 * (texSpace)));
                    vcoff = (float)((texSpace) / (paramSet.Depth_Flat + 2 * (texSpace)));
                    
                    if (paramSet.Texturable == TextureMode.Flat)
                    {
                        xscale = (1 - (fcoff * 2)) / (xs - 1);
                        yscale = (1 - (vcoff * 2)) / (zs - 1);

                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idZ = 0; idZ < zs; idZ++)
                            {
                                uCoord[i++] = (idX * xscale) + fcoff;
                                vCoord[j++] = (idZ * yscale) + vcoff;
                            }
                        }
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idZ = 0; idZ < zs; idZ++)
                            {
                                uCoord[i++] = (idX * xscale) + fcoff;
                                vCoord[j++] = (idZ * yscale) + vcoff;
                            }
                        }
                    }
                    else //PackedBox
                    {
                        fcoff = fcoff / 3;
                        vcoff = vcoff / 2;
                        xscale = ((1.0f / 3.0f) - (fcoff * 2)) / (xs - 1);
                        yscale = ((1.0f / 2.0f) - (vcoff * 2)) / (zs - 1);
                        ox = 2.0f / 3.0f;

                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idZ = 0; idZ < zs; idZ++)
                            {
                                uCoord[i++] = fcoff + (idX * xscale) + ox;
                                vCoord[j++] = (idZ * yscale) + vcoff;
                            }
                        }
                        oy = 0.5f;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idZ = 0; idZ < zs; idZ++)
                            {
                                uCoord[i++] = fcoff + (idX * xscale) + ox;
                                vCoord[j++] = (idZ * yscale) + vcoff + oy;
                            }
                        }
                    }
                }
            }
            #endregion

            #region Cylindric Part

            /// <summary>
            /// Writes the quarter-cylinder strips that round the edges in three axis groups (x, y,
            /// z) of four edges each, right after the flat part, and appends their triangles. A
            /// group exists only when the flat length along its axis is nonzero. A strip has one
            /// column per grid step along the edge and TessLevelBevel+2 vertices around its arc.
            /// </summary>
            private void CreateCylinderVertices(SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, ParameterSet paramSet, int vbOffset, int ibOffset, ref ushort faceOffset)
            {
                float xbottompos = 0;
                float ybottompos = 0;
                float zedbottompos = 0;
                // half extends of the flat part of the cube
                float h = paramSet.Width_Flat  / 2;
                // h, ho and de are half the flat lengths, so an edge's axis lies at plus or minus
                // these values from the box centre across it. The loops overwrite them with signed
                // values, but the last entry of every array is the positive one, so each group
                // leaves them positive for the next group's arrays.
                float ho = paramSet.Height_Flat / 2;
                float de = paramSet.Depth_Flat / 2;
                // signed offsets of the four edges along each axis
                float[] m_WArray;
                float[] m_HArray;
                float[] m_DeArray;
                // alpha is the quarter turn between consecutive edges. beta starts at 2*pi, and
                // each edge's arc runs from beta down to beta-pi/2.
                double alpha = Math.PI / 2;
                // The angle step per bevel segment. A quarter arc split into TessLevelBevel+1
                // steps.
                double twoo = Math.PI / ((paramSet.TessLevelBevel + 1) * 2);
                double beta = 0;
                double phi = 0;
                float radius = paramSet.BevelRadiusAbs;
                float segmentLength = 0;
                int x,y;
                // Example at level 9: cols is 11 and rows is 6, and row 5 is shared by both
                // halves.
                int cols = paramSet.TessLevelBevel + 2;
                // The index of the middle row of the arc, since TessLevelBevel is odd. Textured
                // edges write rows 0..rows-1 and rows-1..cols-1 into separate blocks, repeating
                // the middle row, so each half can carry the UVs of a different face.
                int rows = (cols+1)/2;
                int count = 0;
                float X, Y, length;
                // cylVertexCount is the write position for first halves and for every untextured
                // vertex; index is the write position for second halves.
                int cylVertexCount = 0;
                int index = 0;
                //generate the vertices
                if (paramSet.Texturable != TextureMode.None)
                {
                    // Sized to NumVertsCyl. In the textured layout each column stores 2*rows
                    // vertices, one more than cols, because the middle row appears in both halves.
                    CustomVertex.PositionNormalTextured[] vertices = new CustomVertex.PositionNormalTextured[paramSet.NumVertsCyl];
                    int ui = 0;
                    int vi = 0;
                    int ui2 = 0;
                    int vi2 = 0;

                    float[] uCoords, vCoords;

                    //fill the u vcoords array
                    CalculateCylinderUVs(paramSet, out uCoords, out vCoords);
                    // segmentLength is 0 exactly when Width_Flat is 0, the same test ParameterSet
                    // used for this group's counts.
                    segmentLength = paramSet.Width_Flat / (paramSet.TessLevelX + 1);
                    if (segmentLength != 0)
                    {
                        // For the x group, xbottompos is the box's minimum x, while ybottompos and
                        // zedbottompos are its centre in y and z. Adding the signed ho and de then
                        // reaches the edge axes.
                        switch (paramSet.AlignX)
                        {
                            case VAlignmentX.Left:
                                xbottompos = 0;
                                break;
                            case VAlignmentX.Center:
                                xbottompos = -paramSet.Width / 2;
                                break;
                            case VAlignmentX.Right:
                                xbottompos = -paramSet.Width;
                                break;
                        }
                        switch (paramSet.AlignY)
                        {
                            case VAlignmentY.Bottom:
                                ybottompos = paramSet.Height / 2;
                                break;
                            case VAlignmentY.Center:
                                ybottompos = 0;
                                break;
                            case VAlignmentY.Top:
                                ybottompos = -paramSet.Height / 2;
                                break;
                        }
                        switch (paramSet.AlignZ)
                        {
                            case VAlignmentZ.Front:
                                zedbottompos = paramSet.Depth / 2;
                                break;
                            case VAlignmentZ.Center:
                                zedbottompos = 0;
                                break;
                            case VAlignmentZ.Rear:
                                zedbottompos = -paramSet.Depth / 2;
                                break;
                        }
                        // count equals the front grid's column count and segmentLength equals its
                        // step, so strip column x lines up with front column x.
                        count = paramSet.TessLevelX + 2;
                        // beta is reset for every axis group, so each group starts its first edge
                        // at the same angle.
                        beta = Math.PI * 2;
                        // The second half of each edge is written one block of count*rows after
                        // the first half. After each edge the write positions jump past both
                        // blocks.
                        index = count * rows;
                        ui2 = count * rows;
                        vi2 = count * rows;

                        // The four edges parallel to x sit at the corners of the flat y/z
                        // rectangle. beta rotates 90 degrees per edge to match.
                        m_HArray = new float[] { -ho, -ho, ho, ho };
                        m_DeArray = new float[] { de, -de, -de, de };
                        // The four edges go around the x axis. Edge 0 at (-ho, +de) turns its
                        // normal from +z to -y, edge 1 from -y to -z, edge 2 from -z to +y and
                        // edge 3 from +y back to +z, so consecutive edges meet along the flat
                        // sides.
                        for (int idX = 0; idX < 4; idX++)
                        {
                            ho = m_HArray[idX];
                            de = m_DeArray[idX];
                            for (x = 0; x < count; x++)
                            {
                                for (y = 0; y < rows; y++)
                                {
                                    // First half: arc rows 0 to rows-1, starting at the normal of
                                    // the first face.
                                    phi = beta - y * twoo;

                                    X = radius * (float)Math.Cos(phi);
                                    Y = radius * (float)Math.Sin(phi);
                                    // length equals the radius, so the normal is the unit
                                    // direction away from the edge axis. It is never 0 here,
                                    // because this method runs only for a positive radius.
                                    length = (float)Math.Sqrt(X * X + Y * Y);
                                    vertices[cylVertexCount++] = new CustomVertex.PositionNormalTextured(x * segmentLength + xbottompos + radius, Y + ybottompos + ho, X + zedbottompos + de, 0, Y / length, X / length, uCoords[ui++], vCoords[vi++]);
                                }
                                // Second half: rows rows-1 to cols-1, so the middle row is written
                                // again with the other half's UV.
                                for (y = rows - 1; y < cols; y++)
                                {
                                    phi = beta - (y * twoo);

                                    X = radius * (float)Math.Cos(phi);
                                    Y = radius * (float)Math.Sin(phi);
                                    length = (float)Math.Sqrt(X * X + Y * Y);
                                    vertices[index++] = new CustomVertex.PositionNormalTextured(x * segmentLength + xbottompos + radius, Y + ybottompos + ho, X + zedbottompos + de, 0, Y / length, X / length, uCoords[ui2++], vCoords[vi2++]);
                                }
                            }
                            // After an edge, first halves continue after its second-half block,
                            // and the second-half position skips the next edge's first-half block.
                            // The UV read positions make the same jumps.
                            cylVertexCount = index;
                            index += count * rows;
                            ui = ui2;
                            ui2 += count * rows;
                            vi = vi2;
                            vi2 += count * rows;
                            beta = beta - alpha;
                        }
                        // Steps back one block so the next axis group starts right after the last
                        // half written.
                        index -= count * rows;
                        ui2 -= count * rows;
                        vi2 -= count * rows;
                    }
                    //height
                    segmentLength = paramSet.Height_Flat / (paramSet.TessLevelY + 1);
                    // Edges along y are laid from the bottom of the box upwards.
                    if (segmentLength != 0)
                    {
                        // For the y group, x and z are box centres, and ybottompos is the box's
                        // minimum y.
                        switch (paramSet.AlignX)
                        {
                            case VAlignmentX.Left:
                                xbottompos = paramSet.Width / 2;
                                break;
                            case VAlignmentX.Center:
                                xbottompos = 0;
                                break;
                            case VAlignmentX.Right:
                                xbottompos = -paramSet.Width / 2;
                                break;
                        }
                        switch (paramSet.AlignY)
                        {
                            case VAlignmentY.Bottom:
                                ybottompos = 0;
                                break;
                            case VAlignmentY.Center:
                                ybottompos = -paramSet.Height / 2;
                                break;
                            case VAlignmentY.Top:
                                ybottompos = -paramSet.Height;
                                break;
                        }
                        switch (paramSet.AlignZ)
                        {
                            case VAlignmentZ.Front:
                                zedbottompos = paramSet.Depth / 2;
                                break;
                            case VAlignmentZ.Center:
                                zedbottompos = 0;
                                break;
                            case VAlignmentZ.Rear:
                                zedbottompos = -paramSet.Depth / 2;
                                break;
                        }
                        // count and the step match the side grids' rows, so strip columns line up
                        // with those rows counted from the bottom.
                        count = paramSet.TessLevelY + 2;

                        beta = Math.PI * 2;
                        // The y group's second-half block starts one first-half block after the
                        // end of the x group.
                        index += count * rows;
                        ui2 += count * rows;
                        vi2 += count * rows;

                        // Edge axes go around the y axis at the signed h and de.
                        m_WArray = new float[] { -h, -h, h, h };
                        m_DeArray = new float[] { de, -de, -de, de };
                        for (int idX = 0; idX < 4; idX++)
                        {
                            h = m_WArray[idX];
                            de = m_DeArray[idX];
                            for (x = 0; x < count; x++)
                            {
                                for (y = 0; y < rows; y++)
                                {
                                    phi = beta - y * twoo;

                                    X = radius * (float)Math.Cos(phi);
                                    Y = radius * (float)Math.Sin(phi);
                                    length = (float)Math.Sqrt(X * X + Y * Y);

                                    // Position and normal put Y into x and X into z, so the arc
                                    // turns in the x/z plane while the column index climbs along
                                    // y.
                                    vertices[cylVertexCount++] = new CustomVertex.PositionNormalTextured(Y + xbottompos + h, x * segmentLength + ybottompos + radius, X + zedbottompos + de, Y / length, 0, X / length, uCoords[ui++], vCoords[vi++]);
                                }
                                for (y = rows - 1; y < cols; y++)
                                {
                                    phi = beta - (y * twoo);

                                    X = radius * (float)Math.Cos(phi);
                                    Y = radius * (float)Math.Sin(phi);
                                    length = (float)Math.Sqrt(X * X + Y * Y);
                                    vertices[index++] = new CustomVertex.PositionNormalTextured(Y + xbottompos + h, x * segmentLength + ybottompos + radius, X + zedbottompos + de, Y / length, 0, X / length, uCoords[ui2++], vCoords[vi2++]);
                                }
                            }
                            cylVertexCount = index;
                            index += count * rows;
                            ui = ui2;
                            ui2 += count * rows;
                            vi = vi2;
                            vi2 += count * rows;
                            beta = beta - alpha;
                        }
                        index -= count * rows;
                        ui2 -= count * rows;
                        vi2 -= count * rows;
                    }
                    //depth
                    segmentLength = paramSet.Depth_Flat / (paramSet.TessLevelZ + 1);
                    if (segmentLength != 0)
                    {
                        switch (paramSet.AlignX)
                        {
                            case VAlignmentX.Left:
                                xbottompos = paramSet.Width / 2;
                                break;
                            case VAlignmentX.Center:
                                xbottompos = 0;
                                break;
                            case VAlignmentX.Right:
                                xbottompos = -paramSet.Width / 2;
                                break;
                        }
                        switch (paramSet.AlignY)
                        {
                            case VAlignmentY.Bottom:
                                ybottompos = paramSet.Height / 2;
                                break;
                            case VAlignmentY.Center:
                                ybottompos = 0;
                                break;
                            case VAlignmentY.Top:
                                ybottompos = -paramSet.Height / 2;
                                break;
                        }
                        // For the z group, x and y are box centres, and zedbottompos is the box's
                        // minimum z.
                        switch (paramSet.AlignZ)
                        {
                            case VAlignmentZ.Front:
                                zedbottompos = 0;
                                break;
                            case VAlignmentZ.Center:
                                zedbottompos = -paramSet.Depth / 2;
                                break;
                            case VAlignmentZ.Rear:
                                zedbottompos = -paramSet.Depth;
                                break;
                        }
                        // count and the step match the right side's z columns, so these strips
                        // line up with the right and left grids.
                        count = paramSet.TessLevelZ + 2;

                        beta = Math.PI * 2;
                        index += count * rows;
                        ui2 += count * rows;
                        vi2 += count * rows;

                        m_WArray = new float[] { -h, -h, h, h };
                        m_HArray = new float[] { ho, -ho, -ho, ho };

                        for (int idX = 0; idX < 4; idX++)
                        {
                            h = m_WArray[idX];
                            ho = m_HArray[idX];
                            for (x = 0; x < count; x++)
                            {
                                for (y = 0; y < rows; y++)
                                {
                                    phi = beta - y * twoo;

                                    X = radius * (float)Math.Cos(phi);
                                    Y = radius * (float)Math.Sin(phi);
                                    length = (float)Math.Sqrt(X * X + Y * Y);

                                    // Here Y goes into x and X into y, so the arc lies in the x/y
                                    // plane.
                                    vertices[cylVertexCount++] = new CustomVertex.PositionNormalTextured(Y + xbottompos + h, X + ybottompos + ho, x * segmentLength + zedbottompos + radius, Y / length, X / length, 0, uCoords[ui++], vCoords[vi++]);
                                }
                                for (y = rows - 1; y < cols; y++)
                                {
                                    phi = beta - (y * twoo);

                                    X = radius * (float)Math.Cos(phi);
                                    Y = radius * (float)Math.Sin(phi);
                                    length = (float)Math.Sqrt(X * X + Y * Y);
                                    vertices[index++] = new CustomVertex.PositionNormalTextured(Y + xbottompos + h, X + ybottompos + ho, x * segmentLength + zedbottompos + radius, Y / length, X / length, 0, uCoords[ui2++], vCoords[vi2++]);
                                }
                            }
                            cylVertexCount = index;
                            index += count * rows;
                            ui = ui2;
                            ui2 += count * rows;
                            vi = vi2;
                            vi2 += count * rows;
                            beta = beta - alpha;
                        }
                    }

                    // The edge vertices are written after the flat vertices, vbOffset vertices
                    // into the buffer.
                    CustomVertex.SetData(vb, vertices, CustomVertex.PositionNormalTextured.StrideSize * vbOffset, SlimDX.Direct3D9.LockFlags.None);
                }
                else
                {
                    //generate the non textured vertices and normals
                    CustomVertex.PositionNormal[] vertices = new CustomVertex.PositionNormal[paramSet.NumVertsCyl];

                    // The untextured layout writes each full arc of cols vertices into one block
                    // per column, with no repeated middle row.
                    segmentLength = paramSet.Width_Flat  / (paramSet.TessLevelX + 1);
                    if (segmentLength != 0)
                    {
                        switch (paramSet.AlignX)
                        {
                            case VAlignmentX.Left:
                                xbottompos = 0;
                                break;
                            case VAlignmentX.Center:
                                xbottompos = -paramSet.Width / 2;
                                break;
                            case VAlignmentX.Right:
                                xbottompos = -paramSet.Width;
                                break;
                        }
                        switch (paramSet.AlignY)
                        {
                            case VAlignmentY.Bottom:
                                ybottompos = paramSet.Height / 2;
                                break;
                            case VAlignmentY.Center:
                                ybottompos = 0;
                                break;
                            case VAlignmentY.Top:
                                ybottompos = -paramSet.Height / 2;
                                break;
                        }
                        switch (paramSet.AlignZ)
                        {
                            case VAlignmentZ.Front:
                                zedbottompos = paramSet.Depth / 2;
                                break;
                            case VAlignmentZ.Center:
                                zedbottompos = 0;
                                break;
                            case VAlignmentZ.Rear:
                                zedbottompos = -paramSet.Depth / 2;
                                break;
                        }
                        count = paramSet.TessLevelX + 2;
                        // each of the four edges is rotated by 90 degrees
                        beta = Math.PI * 2;

                        m_HArray = new float[] { -ho, -ho, ho, ho };
                        m_DeArray = new float[] { de, -de, -de, de };
                        for (int idX = 0; idX < 4; idX++)
                        {
                            ho = m_HArray[idX];
                            de = m_DeArray[idX];
                            for (x = 0; x < count; x++)
                            {
                                // A full arc per column, which gives CreateFaces cols vertices per
                                // column when its tessV is the level.
                                for (y = 0; y < cols; y++)
                                {
                                    phi = beta - y * twoo;

                                    X = radius * (float)Math.Cos(phi);
                                    Y = radius * (float)Math.Sin(phi);
                                    length = (float)Math.Sqrt(X * X + Y * Y);

                                    vertices[cylVertexCount++] = new CustomVertex.PositionNormal(x * segmentLength + xbottompos + radius, Y + ybottompos + ho, X + zedbottompos + de, 0, Y / length, X / length);
                                }
                            }
                            beta = beta - alpha;
                        }
                    }
                    //height
                    segmentLength = paramSet.Height_Flat  / (paramSet.TessLevelY + 1);
                    if (segmentLength != 0)
                    {
                        switch (paramSet.AlignX)
                        {
                            case VAlignmentX.Left:
                                xbottompos = paramSet.Width / 2;
                                break;
                            case VAlignmentX.Center:
                                xbottompos = 0;
                                break;
                            case VAlignmentX.Right:
                                xbottompos = -paramSet.Width / 2;
                                break;
                        }
                        switch (paramSet.AlignY)
                        {
                            case VAlignmentY.Bottom:
                                ybottompos = 0;
                                break;
                            case VAlignmentY.Center:
                                ybottompos = -paramSet.Height / 2;
                                break;
                            case VAlignmentY.Top:
                                ybottompos = -paramSet.Height;
                                break;
                        }
                        switch (paramSet.AlignZ)
                        {
                            case VAlignmentZ.Front:
                                zedbottompos = paramSet.Depth / 2;
                                break;
                            case VAlignmentZ.Center:
                                zedbottompos = 0;
                                break;
                            case VAlignmentZ.Rear:
                                zedbottompos = -paramSet.Depth / 2;
                                break;
                        }
                        count = paramSet.TessLevelY + 2;
                        // each of the four edges is rotated by 90 degrees
                        beta = Math.PI * 2;

                        m_WArray = new float[] { -h, -h, h, h };
                        m_DeArray = new float[] { de, -de, -de, de };
                        for (int idX = 0; idX < 4; idX++)
                        {
                            h = m_WArray[idX];
                            de = m_DeArray[idX];
                            for (x = 0; x < count; x++)
                            {
                                for (y = 0; y < cols; y++)
                                {
                                    phi = beta - y * twoo;

                                    X = radius * (float)Math.Cos(phi);
                                    Y = radius * (float)Math.Sin(phi);
                                    length = (float)Math.Sqrt(X * X + Y * Y);

                                    vertices[cylVertexCount++] = new CustomVertex.PositionNormal(Y + xbottompos + h, x * segmentLength + ybottompos + radius, X + zedbottompos + de, Y / length, 0, X / length);
                                }
                            }
                            beta = beta - alpha;
                        }
                    }
                    //depth
                    segmentLength = paramSet.Depth_Flat / (paramSet.TessLevelZ + 1);
                    if (segmentLength != 0)
                    {
                        switch (paramSet.AlignX)
                        {
                            case VAlignmentX.Left:
                                xbottompos = paramSet.Width / 2;
                                break;
                            case VAlignmentX.Center:
                                xbottompos = 0;
                                break;
                            case VAlignmentX.Right:
                                xbottompos = -paramSet.Width / 2;
                                break;
                        }
                        switch (paramSet.AlignY)
                        {
                            case VAlignmentY.Bottom:
                                ybottompos = paramSet.Height / 2;
                                break;
                            case VAlignmentY.Center:
                                ybottompos = 0;
                                break;
                            case VAlignmentY.Top:
                                ybottompos = -paramSet.Height / 2;
                                break;
                        }
                        switch (paramSet.AlignZ)
                        {
                            case VAlignmentZ.Front:
                                zedbottompos = 0;
                                break;
                            case VAlignmentZ.Center:
                                zedbottompos = -paramSet.Depth / 2;
                                break;
                            case VAlignmentZ.Rear:
                                zedbottompos = -paramSet.Depth;
                                break;
                        }
                        count = paramSet.TessLevelZ + 2;
                        // each of the four edges is rotated by 90 degrees
                        beta = Math.PI * 2;

                        m_WArray = new float[] { -h, -h, h, h };
                        m_HArray = new float[] { ho, -ho, -ho, ho };

                        for (int idX = 0; idX < 4; idX++)
                        {
                            h = m_WArray[idX];
                            ho = m_HArray[idX];
                            for (x = 0; x < count; x++)
                            {
                                for (y = 0; y < cols; y++)
                                {
                                    phi = beta - y * twoo;

                                    X = radius * (float)Math.Cos(phi);
                                    Y = radius * (float)Math.Sin(phi);
                                    length = (float)Math.Sqrt(X * X + Y * Y);

                                    vertices[cylVertexCount++] = new CustomVertex.PositionNormal(Y + xbottompos + h, X + ybottompos + ho, x * segmentLength + zedbottompos + radius, Y / length, X / length, 0);
                                }
                            }
                            beta = beta - alpha;
                        }
                    }

                    CustomVertex.SetData(vb, vertices, CustomVertex.PositionNormal.StrideSize * vbOffset, SlimDX.Direct3D9.LockFlags.None);
                }
                //index section
                int index2 = 0;
                // One index array for all edge strips, copied to ib at ibOffset indices after the
                // flat part.
                ushort[] indices = new ushort[paramSet.NumFaceCyl * 3];

                // Four strips per axis, or eight when textured because each edge is split into two
                // half strips. d becomes the quad count of a half strip.
                int faceOffIndex = 4;
                // Example at level 9: untextured, four strips per axis with 9 inner splits (11
                // vertices around). Textured, eight half strips with d = 4 (6 vertices around
                // each).
                int d = paramSet.TessLevelBevel;
                if (paramSet.Texturable != TextureMode.None)
                {
                    d = (d - 1) / 2;
                    faceOffIndex = 8;
                }
                // The grids are consumed in vertex order: per edge, the first-half block and then
                // the second-half block, or one full block when untextured. This keeps faceOffset
                // aligned with the vertices.
                if (paramSet.Width_Flat != 0)
                {
                    for (int i = 0; i < faceOffIndex; i++)
                    {
                        // Edges along x and z pass true and edges along y pass false. Changing one
                        // flag turns every triangle of that group to face the other way.
                        faceOffset += CreateFaces(indices, paramSet, faceOffset, ref index2, paramSet.TessLevelX, d, true);
                    }
                }       
                if (paramSet.Height_Flat != 0)
                {
                    for (int i = 0; i < faceOffIndex; i++)
                    {
                        faceOffset += CreateFaces(indices, paramSet, faceOffset, ref index2, paramSet.TessLevelY, d, false);
                    }
                }
                if (paramSet.Depth_Flat != 0)
                {
                    for (int i = 0; i < faceOffIndex; i++)
                    {
                        faceOffset += CreateFaces(indices, paramSet, faceOffset, ref index2, paramSet.TessLevelZ, d, true);
                    }
                }
                // The index offset is converted to bytes, two per ushort index.
                CustomVertex.SetData(ib, indices, ibOffset * 2, SlimDX.Direct3D9.LockFlags.None);
            }
            #endregion

            #region CalculateCylinderUVs

            /// <summary>
            /// Calculates the texture coordinates of the rounded edges.
            /// </summary>
            /// <param name="paramSet">Parameterset for geometry.</param>
            /// <param name="uCoord">Resulting u coordinates.</param>
            /// <param name="vCoord">Resulting v coordinates.</param>
            private void CalculateCylinderUVs(ParameterSet paramSet, out float[] uCoord, out float[] vCoord)
            {
                // Fills one UV per edge vertex in the textured order of CreateCylinderVertices:
                // for each axis group with a nonzero flat length, eight half strips, two per edge.
                // Along the edge a strip follows the flat sides' u or v range. Across the edge
                // each half stays inside the margin of the flat side it borders, sized by that
                // side's flat length.
                int idX, idY, idZ;

                int xs = paramSet.TessLevelX + 2;
                int ys = paramSet.TessLevelY + 2;
                int zs = paramSet.TessLevelZ + 2;
                // cyls is the arc vertex count, TessLevelBevel+2.
                int cyls = paramSet.TessLevelBevel + 2;
                // The number of rows in one textured half edge. It must equal rows in
                // CreateCylinderVertices, or the UV arrays misalign.
                int bevels = (cyls + 1) / 2;
                float wget = 0.0f;
                float geht = 0.0f;
                float breitezylinder = 0.0f;
                float tiefezylinder = 0.0f;
                float breitebevel = 0.0f;
                float hoehebevel = 0.0f;
                // The same margin length as CalculateCubeUVs, so these UVs meet the flat sides'
                // borders.
                double texSpace = (paramSet.BevelRadiusAbs * Math.PI)/4;

                // The arrays have NumVertsCyl entries. Each half strip fills one column per grid
                // step along the edge, with bevels values each.
                uCoord = new float[paramSet.NumVertsCyl];
                vCoord = new float[paramSet.NumVertsCyl];
                int i = 0, j = 0;
                // Width_Flat, Height_Flat and Depth_Flat gate the three groups exactly as in
                // CreateCylinderVertices, so a group's UVs are present exactly when its vertices
                // are.
                if (paramSet.Width_Flat != 0)
                {
                    // Flat mode, x group: u runs along the edge between breitebevel and
                    // 1-breitebevel like the front, back, top and bottom grids, forward or
                    // mirrored. v stays in a margin at v=0 or at v=1. The row touching a flat side
                    // repeats that side's border UV, and the middle row lands on the texture edge.
                    if (paramSet.Texturable == TextureMode.Flat)
                    {
                        // breitebevel is the u margin from the width. hoehebevel is recomputed per
                        // half from Height_Flat or Depth_Flat, depending on whether the half
                        // touches a side whose v runs over height or over depth.
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                        wget = (1 - breitebevel * 2) / (xs - 1);
                        // The row order of these UV blocks follows the vertex order in
                        // CreateCylinderVertices: two half blocks for each of the four edges. The
                        // half near each flat side takes the texture margin next to that side.
                        geht = hoehebevel / (bevels - 1);
                        tiefezylinder = 1 - hoehebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                // Edge 0's first half borders the back side, which runs x in
                                // reverse, so u is mirrored and v covers 1-hoehebevel..1 with the
                                // height margin.
                                uCoord[i++] = 1.0f - (idX * wget + breitebevel);
                                vCoord[j++] = idY * geht + tiefezylinder;
                            }
                        }
                        // Edge 0's second half borders the bottom side, whose v runs over depth,
                        // so the margin comes from Depth_Flat and u runs forward like the bottom
                        // grid.
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                        geht = hoehebevel / (bevels - 1);
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitebevel;
                                vCoord[j++] = 1 - idY * geht;
                            }
                        }
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitebevel;
                                vCoord[j++] = hoehebevel - idY * geht;
                            }
                        }
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                        geht = hoehebevel / (bevels - 1);
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitebevel;
                                vCoord[j++] = 1 - idY * geht;
                            }
                        }
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                        geht = hoehebevel / (bevels - 1);
                        tiefezylinder = hoehebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitebevel;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                        geht = hoehebevel / (bevels - 1);
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitebevel;
                                vCoord[j++] = 1 - idY * geht;
                            }
                        }
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitebevel;
                                vCoord[j++] = hoehebevel - idY * geht;
                            }
                        }
                        // Edge 3's second half borders the back side again, so it returns to
                        // mirrored u and a v margin starting at 0, the back's top border.
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                        geht = hoehebevel / (bevels - 1);
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = 1.0f - (idX * wget + breitebevel);
                                vCoord[j++] = idY * geht;
                            }
                        }
                    }
                    else // PackedBox
                    {
                        // Dice mode, x group: the same half strips placed in atlas cells. Margins
                        // are divided by 3 in u and by 2 in v, and u comes from column 0
                        // (front/back) or column 2 (top/bottom), whichever side the half borders.
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                        wget = ((1.0f / 3.0f) - (breitebevel * 2)) / (xs - 1);
                        breitezylinder = (1.0f / 3.0f) - breitebevel;
                        geht = hoehebevel / (bevels - 1);
                        tiefezylinder = 1 - hoehebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder - (idX * wget);
                                vCoord[j++] = idY * geht + tiefezylinder;
                            }
                        }
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                        geht = hoehebevel / (bevels - 1);
                        breitezylinder = (2.0f / 3.0f) + breitebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitezylinder;
                                vCoord[j++] = 1 - idY * geht;
                            }
                        }
                        tiefezylinder = 0.5f + hoehebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                        geht = hoehebevel / (bevels - 1);
                        breitezylinder = breitebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitezylinder;
                                vCoord[j++] = 0.5f - idY * geht;
                            }
                        }
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                        geht = hoehebevel / (bevels - 1);
                        tiefezylinder = hoehebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                        geht = hoehebevel / (bevels - 1);
                        breitezylinder = (2.0f / 3.0f) + breitebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitezylinder;
                                vCoord[j++] = 0.5f - idY * geht;
                            }
                        }
                        tiefezylinder = hoehebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = idX * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                        geht = hoehebevel / (bevels - 1);
                        breitezylinder = (1.0f / 3.0f) - breitebevel;
                        for (idX = 0; idX < xs; idX++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder - idX * wget;
                                vCoord[j++] = 0.5f + idY * geht;
                            }
                        }
                    }
                }
                if (paramSet.Height_Flat != 0)
                {
                    // Flat mode, y group: v runs from 1-hoehebevel down to hoehebevel as the strip
                    // climbs, matching the side grids' v at the same height. u stays in a margin
                    // at u=0 or u=1, sized by Width_Flat next to front or back and by Depth_Flat
                    // next to right or left.
                    if (paramSet.Texturable == TextureMode.Flat)
                    {
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                        wget = breitebevel / (bevels - 1);
                        geht = (1 - hoehebevel * 2) / (ys - 1);
                        breitezylinder = 1 - breitebevel;
                        tiefezylinder = 1 - hoehebevel;
                        // Edge 0 of this group starts next to the back side, so u covers
                        // 1-breitebevel..1, the back's border at minimum x.
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = breitezylinder + idX * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        // The next half borders the left side, whose u runs over depth from its
                        // far end, so u covers 0..breitebevel with the depth margin.
                        breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                        wget = breitebevel / (bevels - 1);
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idZ = 0; idZ < bevels; idZ++)
                            {
                                uCoord[i++] = idZ * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitezylinder = 1 - breitebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idZ = 0; idZ < bevels; idZ++)
                            {
                                uCoord[i++] = idZ * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                        wget = breitebevel / (bevels - 1);
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = idX * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitezylinder = 1 - breitebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = idX * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                        wget = breitebevel / (bevels - 1);
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idZ = 0; idZ < bevels; idZ++)
                            {
                                uCoord[i++] = idZ * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitezylinder = 1 - breitebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idZ = 0; idZ < bevels; idZ++)
                            {
                                uCoord[i++] = idZ * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                        wget = breitebevel / (bevels - 1);
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = idX * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                    }
                    else // PackedBox
                    {
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                        wget = breitebevel / (bevels - 1);
                        // geht spans the usable half height, 0.5 minus both margins, so v stays
                        // inside one atlas row.
                        geht = (0.5f - (hoehebevel * 2)) / (ys - 1);
                        breitezylinder = (1.0f / 3.0f) - breitebevel;
                        tiefezylinder = 1 - hoehebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = breitezylinder + idX * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                        wget = breitebevel / (bevels - 1);
                        breitezylinder = 1.0f / 3.0f;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idZ = 0; idZ < bevels; idZ++)
                            {
                                uCoord[i++] = idZ * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitezylinder = (2.0f / 3.0f) - breitebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idZ = 0; idZ < bevels; idZ++)
                            {
                                uCoord[i++] = idZ * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                        wget = breitebevel / (bevels - 1);
                        tiefezylinder = 0.5f - hoehebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = idX * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitezylinder = (1.0f / 3.0f) - breitebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = idX * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                        wget = breitebevel / (bevels - 1);
                        breitezylinder = 1.0f / 3.0f;
                        tiefezylinder = 0.5f - hoehebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idZ = 0; idZ < bevels; idZ++)
                            {
                                uCoord[i++] = idZ * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitezylinder = (2.0f / 3.0f) - breitebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idZ = 0; idZ < bevels; idZ++)
                            {
                                uCoord[i++] = idZ * wget + breitezylinder;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                        wget = breitebevel / (bevels - 1);
                        tiefezylinder = 1 - hoehebevel;
                        for (idY = 0; idY < ys; idY++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = idX * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                    }
                }
                if (paramSet.Depth_Flat != 0)
                {
                    // Flat mode, z group: along the edge, u or v follows the depth axis of the
                    // neighbouring side, and across the edge the half stays in that side's margin.
                    // Right and left run depth along u, top and bottom along v.
                    if (paramSet.Texturable == TextureMode.Flat)
                    {
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                        wget = breitebevel / (bevels - 1);
                        geht = (1 - hoehebevel * 2) / (zs - 1);
                        breitezylinder = breitebevel;
                        tiefezylinder = 1 - hoehebevel;
                        // idZ runs along the edge. v falls from 1-hoehebevel, matching the top
                        // side at minimum z, because the top runs z in reverse.
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = breitezylinder - idX * wget;
                                vCoord[j++] = tiefezylinder - idZ * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                        wget = (1 - breitebevel * 2) / (zs - 1);
                        geht = hoehebevel / (bevels - 1);
                        breitezylinder = 1 - breitebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder - idZ * wget;
                                vCoord[j++] = idY * geht;
                            }
                        }
                        tiefezylinder = 1 - hoehebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder - idZ * wget;
                                vCoord[j++] = tiefezylinder + idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                        wget = breitebevel / (bevels - 1);
                        geht = (1 - hoehebevel * 2) / (zs - 1);
                        tiefezylinder = hoehebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = idX * wget;
                                vCoord[j++] = tiefezylinder + idZ * geht;
                            }
                        }
                        breitezylinder = 1 - breitebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = breitezylinder + idX * wget;
                                vCoord[j++] = tiefezylinder + idZ * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                        wget = (1 - breitebevel * 2) / (zs - 1);
                        geht = hoehebevel / (bevels - 1);
                        breitezylinder = breitebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder + idZ * wget;
                                vCoord[j++] = 1 - idY * geht;
                            }
                        }
                        tiefezylinder = hoehebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder + idZ * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                        wget = breitebevel / (bevels - 1);
                        geht = (1 - hoehebevel * 2) / (zs - 1);
                        tiefezylinder = 1 - hoehebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = 1 - idX * wget;
                                vCoord[j++] = tiefezylinder - idZ * geht;
                            }
                        }
                    }
                    else // PackedBox
                    {
                        // Dice, z group: halves next to top or bottom land in atlas column 2, and
                        // halves next to right or left land in column 1. Each uses the atlas half
                        // that its side's place in its pair selects.
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                        wget = breitebevel / (bevels - 1);
                        geht = (0.5f - hoehebevel * 2) / (zs - 1);
                        breitezylinder = (2.0f / 3.0f) + breitebevel;
                        tiefezylinder = 0.5f - hoehebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = breitezylinder - idX * wget;
                                vCoord[j++] = tiefezylinder - idZ * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                        wget = ((1.0f / 3.0f) - breitebevel * 2) / (zs - 1);
                        geht = hoehebevel / (bevels - 1);
                        breitezylinder = (2.0f / 3.0f) - breitebevel;
                        tiefezylinder = 0.5f;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder - idZ * wget;
                                vCoord[j++] = idY * geht + tiefezylinder;
                            }
                        }
                        tiefezylinder = 1 - hoehebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder - idZ * wget;
                                vCoord[j++] = tiefezylinder + idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                        wget = breitebevel / (bevels - 1);
                        geht = (0.5f - hoehebevel * 2) / (zs - 1);
                        breitezylinder = 2.0f / 3.0f;
                        tiefezylinder = 0.5f + hoehebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = idX * wget + breitezylinder;
                                vCoord[j++] = idZ * geht + tiefezylinder;
                            }
                        }
                        breitezylinder = 1 - breitebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = breitezylinder + idX * wget;
                                vCoord[j++] = tiefezylinder + idZ * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                        hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                        wget = ((1.0f / 3.0f) - breitebevel * 2) / (zs - 1);
                        geht = hoehebevel / (bevels - 1);
                        breitezylinder = (1.0f / 3.0f) + breitebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder + idZ * wget;
                                vCoord[j++] = 0.5f - idY * geht;
                            }
                        }
                        tiefezylinder = hoehebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idY = 0; idY < bevels; idY++)
                            {
                                uCoord[i++] = breitezylinder + idZ * wget;
                                vCoord[j++] = tiefezylinder - idY * geht;
                            }
                        }
                        breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                        hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                        wget = breitebevel / (bevels - 1);
                        geht = (0.5f - hoehebevel * 2) / (zs - 1);
                        tiefezylinder = 0.5f - hoehebevel;
                        for (idZ = 0; idZ < zs; idZ++)
                        {
                            for (idX = 0; idX < bevels; idX++)
                            {
                                uCoord[i++] = 1 - idX * wget;
                                vCoord[j++] = tiefezylinder - idZ * geht;
                            }
                        }
                    }
                }
            }
            #endregion

            #region Sphere Vertices


            /// <summary>
            /// Build vertices and indices for the rounded corners.
            /// </summary>
            /// <param name="vb">Vertex buffer to write to.</param>
            /// <param name="ib">Index buffer to write to.</param>
            /// <param name="paramSet">Parameterset for geometry.</param>
            /// <param name="vbOffset">Starting offset within <paramref name="vb"/>.</param>
            /// <param name="ibOffset">Starting offset within <paramref name="ib"/>.</param>
            private void CreateSphereVertices(SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, ParameterSet paramSet, int vbOffset, int ibOffset, ref ushort faceOffset)
            {
                // Writes the eight corner pieces after the edge part and appends their triangles:
                // four upper corners, then four lower ones, each an eighth of a sphere around a
                // centre offset by the signed half flat lengths. Each piece has TessLevelBevel+2
                // rings from pole to equator, and each ring spans a quarter turn with the same
                // number of vertices.
                float xbottompos = 0;
                float ybottompos = 0;
                float zedbottompos = 0;
                // Half flat lengths locate every corner centre, so with a zero flat length two
                // neighbouring corners share a centre.
                float h = paramSet.Width_Flat / 2;
                float ho = paramSet.Height_Flat / 2;
                float de = paramSet.Depth_Flat / 2;
                float[] m_WArray;
                float[] m_DeArray;
                // sphereBeta is the quarter turn added to beta per corner. It is also the polar
                // offset of the lower corners, which start at the equator.
                double alphaset = 2 * Math.PI;
                double sphereBeta = Math.PI / 2;
                float radius = paramSet.BevelRadiusAbs;
                // f_up2 is the squared radius used by the gradient normals below. The radius is
                // positive here, because this method runs only with a bevel.
                float f_up2 = radius * radius;
                // alpha and betanew both step a quarter circle in TessLevelBevel+1 parts, one
                // around the corner and one from the pole down.
                double alpha = (2 * Math.PI) / (4 * (paramSet.TessLevelBevel + 1));
                double betanew = Math.PI / (2 * (paramSet.TessLevelBevel + 1));
                double beta = 0;
                // Example at level 9: 11 columns and 11 rows, with rowshalf 6.
                int cols = paramSet.TessLevelBevel + 2;
                int rows = paramSet.TessLevelBevel + 2;
                // The middle row and column. Textured corners are written as three patches, a cap
                // plus two quads, each in a separate block, so every patch can use the UVs of its
                // neighbouring face.
                int rowshalf = (cols + 1) / 2;
                float X, Y, Z, X2, Y2, Z2, length;
                int sphereVertexCount = 0;

                // All three offsets here are box centres, unlike the edge groups, which use a
                // minimum along their own axis.
                switch (paramSet.AlignX)
                {
                    case VAlignmentX.Left:
                        xbottompos = paramSet.Width / 2;
                        break;
                    case VAlignmentX.Center:
                        xbottompos = 0;
                        break;
                    case VAlignmentX.Right:
                        xbottompos = -paramSet.Width / 2;
                        break;
                }
                switch (paramSet.AlignY)
                {
                    case VAlignmentY.Bottom:
                        ybottompos = paramSet.Height / 2;
                        break;
                    case VAlignmentY.Center:
                        ybottompos = 0;
                        break;
                    case VAlignmentY.Top:
                        ybottompos = -paramSet.Height / 2;
                        break;
                }
                switch (paramSet.AlignZ)
                {
                    case VAlignmentZ.Front:
                        zedbottompos = paramSet.Depth / 2;
                        break;
                    case VAlignmentZ.Center:
                        zedbottompos = 0;
                        break;
                    case VAlignmentZ.Rear:
                        zedbottompos = -paramSet.Depth / 2;
                        break;
                }

                // Corner order around the vertical axis is (-h,+de), (+h,+de), (+h,-de), (-h,-de)
                // for the upper and the lower loop. The azimuth start beta advances a quarter turn
                // with each corner.
                m_WArray = new float[] { -h, h, h, -h };
                m_DeArray = new float[] { de, de, -de, -de };

                // An upper textured corner is written as a cap and then two quad patches, and a
                // lower one as two patches and then a cap. The seam rows and columns therefore
                // exist twice with different UVs.
                if (paramSet.Texturable != TextureMode.None)
                {
                    CustomVertex.PositionNormalTextured[] vertices = new CustomVertex.PositionNormalTextured[paramSet.NumVertsSphr];
                    float[] uCoords, vCoords;
                    int ui = 0;
                    int vi = 0;

                    CalculateSphereUVs(paramSet, out uCoords, out vCoords);
                    //upper hemispheres
                    for (int id3 = 0; id3 < 4; id3++)
                    {
                        h = m_WArray[id3];
                        de = m_DeArray[id3];
                        // The pole is repeated cols-1 times so each top triangle fan can have its
                        // own vertex and UV.
                        for (int j = 0; j < cols - 1; ++j)
                        {
                            vertices[sphereVertexCount++] = new CustomVertex.PositionNormalTextured(xbottompos + h, radius + ybottompos + ho, zedbottompos + de, 0, 1, 0, uCoords[ui++], vCoords[vi++]);
                        }
                        // Cap rings: i from 1 to rowshalf-1, each a full row of cols vertices,
                        // below the pole copies that give each fan triangle its own vertex.
                        for (int i = 1; i < rowshalf; ++i)
                        {
                            for (int j = 0; j < cols; ++j)
                            {
                                // i steps the polar angle away from the pole, and j steps the
                                // azimuth across the corner's quarter turn, starting at beta. Z is
                                // the height above the corner centre.
                                X = radius * (float)(Math.Cos(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - i * betanew));
                                Y = radius * (float)(Math.Sin(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - i * betanew));
                                Z = radius * (float)Math.Cos(i * betanew);
                                // This is the gradient of the sphere x^2+y^2+z^2=r^2, normalized
                                // below. The result is the same as the outward radius direction. Y
                                // and Z are swapped when written, because Z is used as the
                                // vertical axis.
                                X2 = 2 * X / f_up2;
                                Z2 = 2 * Z / f_up2;
                                Y2 = 2 * Y / f_up2;
                                length = (float)Math.Sqrt(X2 * X2 + Z2 * Z2 + Y2 * Y2);
                                // Position and normal swap Y and Z, putting Z on the vertical axis
                                // and Y on depth.
                                vertices[sphereVertexCount++] = new CustomVertex.PositionNormalTextured(X + xbottompos + h, Z + ybottompos + ho, Y + zedbottompos + de, X2 / length, Z2 / length, Y2 / length, uCoords[ui++], vCoords[vi++]);
                            }
                        }
                        // First patch: rings rowshalf-1 to the equator and columns 0 to
                        // rowshalf-1, so its first row repeats the cap's last ring and its last
                        // column is the middle column.
                        for (int i = rowshalf - 1; i < cols; ++i)
                        {
                            for (int j = 0; j < rowshalf; ++j)
                            {
                                X = radius * (float)(Math.Cos(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - i * betanew));
                                Y = radius * (float)(Math.Sin(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - i * betanew));
                                Z = radius * (float)Math.Cos(i * betanew);
                                X2 = 2 * X / f_up2;
                                Z2 = 2 * Z / f_up2;
                                Y2 = 2 * Y / f_up2;
                                length = (float)Math.Sqrt(X2 * X2 + Z2 * Z2 + Y2 * Y2);
                                vertices[sphereVertexCount++] = new CustomVertex.PositionNormalTextured(X + xbottompos + h, Z + ybottompos + ho, Y + zedbottompos + de, X2 / length, Z2 / length, Y2 / length, uCoords[ui++], vCoords[vi++]);
                            }
                        }
                        // Second patch: the same rings with columns rowshalf-1 to cols-1,
                        // repeating the first patch's middle column. Example at level 9: each
                        // patch is 6 by 6 vertices.
                        for (int i = rowshalf - 1; i < cols; ++i)
                        {
                            for (int j = rowshalf - 1; j < cols; ++j)
                            {
                                X = radius * (float)(Math.Cos(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - i * betanew));
                                Y = radius * (float)(Math.Sin(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - i * betanew));
                                Z = radius * (float)Math.Cos(i * betanew);
                                X2 = 2 * X / f_up2;
                                Z2 = 2 * Z / f_up2;
                                Y2 = 2 * Y / f_up2;
                                length = (float)Math.Sqrt(X2 * X2 + Z2 * Z2 + Y2 * Y2);
                                vertices[sphereVertexCount++] = new CustomVertex.PositionNormalTextured(X + xbottompos + h, Z + ybottompos + ho, Y + zedbottompos + de, X2 / length, Z2 / length, Y2 / length, uCoords[ui++], vCoords[vi++]);
                            }
                        }
                        // The next corner starts its azimuth a quarter turn further on.
                        beta += sphereBeta;
                    }

                    //lower hemispheres
                    beta = 0;
                    // Lower corners sit at -ho and use polar angles from the equator (i*betanew +
                    // pi/2) towards the bottom pole.
                    for (int id3 = 0; id3 < 4; id3++)
                    {
                        h = m_WArray[id3];
                        de = m_DeArray[id3];
                        // First lower patch: rings 0 to rowshalf-1 below the equator, columns 0 to
                        // rowshalf-1.
                        for (int i = 0; i < rowshalf; ++i)
                        {
                            for (int j = 0; j < rowshalf; ++j)
                            {
                                X = radius * (float)(Math.Cos(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - (i * betanew + sphereBeta)));
                                Y = radius * (float)(Math.Sin(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - (i * betanew + sphereBeta)));
                                Z = radius * (float)Math.Cos(i * betanew + sphereBeta);
                                X2 = 2 * X / f_up2;
                                Z2 = 2 * Z / f_up2;
                                Y2 = 2 * Y / f_up2;
                                length = (float)Math.Sqrt(X2 * X2 + Z2 * Z2 + Y2 * Y2);
                                // Lower corners take ybottompos - ho instead of + ho.
                                vertices[sphereVertexCount++] = new CustomVertex.PositionNormalTextured(X + xbottompos + h, Z + ybottompos - ho, Y + zedbottompos + de, X2 / length, Z2 / length, Y2 / length, uCoords[ui++], vCoords[vi++]);
                            }
                        }
                        for (int i = 0; i < rowshalf; ++i)
                        {
                            for (int j = rowshalf - 1; j < cols; ++j)
                            {
                                X = radius * (float)(Math.Cos(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - (i * betanew + sphereBeta)));
                                Y = radius * (float)(Math.Sin(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - (i * betanew + sphereBeta)));
                                Z = radius * (float)Math.Cos(i * betanew + sphereBeta);
                                X2 = 2 * X / f_up2;
                                Z2 = 2 * Z / f_up2;
                                Y2 = 2 * Y / f_up2;
                                length = (float)Math.Sqrt(X2 * X2 + Z2 * Z2 + Y2 * Y2);
                                vertices[sphereVertexCount++] = new CustomVertex.PositionNormalTextured(X + xbottompos + h, Z + ybottompos - ho, Y + zedbottompos + de, X2 / length, Z2 / length, Y2 / length, uCoords[ui++], vCoords[vi++]);
                            }
                        }
                        // Lower cap: rings rowshalf-1 to rows-2 at full width, then the pole
                        // copies, which take the place of ring rows-1.
                        for (int i = rowshalf - 1; i < rows - 1; ++i)
                        {
                            for (int j = 0; j < cols; ++j)
                            {
                                X = radius * (float)(Math.Cos(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - (i * betanew + sphereBeta)));
                                Y = radius * (float)(Math.Sin(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - (i * betanew + sphereBeta)));
                                Z = radius * (float)Math.Cos(i * betanew + sphereBeta);
                                X2 = 2 * X / f_up2;
                                Z2 = 2 * Z / f_up2;
                                Y2 = 2 * Y / f_up2;
                                length = (float)Math.Sqrt(X2 * X2 + Z2 * Z2 + Y2 * Y2);
                                vertices[sphereVertexCount++] = new CustomVertex.PositionNormalTextured(X + xbottompos + h, Z + ybottompos - ho, Y + zedbottompos + de, X2 / length, Z2 / length, Y2 / length, uCoords[ui++], vCoords[vi++]);
                            }
                        }
                        // cols-1 copies of the bottom pole, one per fan triangle.
                        for (int j = 0; j < cols - 1; ++j)
                        {
                            vertices[sphereVertexCount++] = new CustomVertex.PositionNormalTextured(xbottompos + h, -radius + ybottompos - ho, zedbottompos + de, 0.0f, -1.0f, 0.0f, uCoords[ui++], vCoords[vi++]);
                        }

                        beta += sphereBeta;
                    }
                    CustomVertex.SetData(vb, vertices, CustomVertex.PositionNormalTextured.StrideSize * vbOffset, SlimDX.Direct3D9.LockFlags.None);
                }
                else
                {
                    // Untextured: each corner is one block. Upper corners hold the pole copies and
                    // then every ring down to the equator; lower corners hold the rings from the
                    // equator and then the pole copies.
                    CustomVertex.PositionNormal[] vertices = new CustomVertex.PositionNormal[paramSet.NumVertsSphr];
                    //upper hemispheres
                    for (int id3 = 0; id3 < 4; id3++)
                    {
                        h = m_WArray[id3];
                        de = m_DeArray[id3];
                        for (int j = 0; j < cols - 1; ++j)
                        {
                            vertices[sphereVertexCount++] = new CustomVertex.PositionNormal(xbottompos + h, radius + ybottompos + ho, zedbottompos + de, 0, 1, 0);
                        }
                        // Rings i = 1 to rows-1, down to and including the equator. Example at
                        // level 9: 10 pole copies plus 10 rings of 11 make 120 vertices.
                        for (int i = 1; i < rows; ++i)
                        {
                            for (int j = 0; j < cols; ++j)
                            {
                                X = radius * (float)(Math.Cos(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - i * betanew));
                                Y = radius * (float)(Math.Sin(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - i * betanew));
                                Z = radius * (float)Math.Cos(i * betanew);
                                X2 = 2 * X / f_up2;
                                Z2 = 2 * Z / f_up2;
                                Y2 = 2 * Y / f_up2;
                                length = (float)Math.Sqrt(X2 * X2 + Z2 * Z2 + Y2 * Y2);
                                vertices[sphereVertexCount++] = new CustomVertex.PositionNormal(X + xbottompos + h, Z + ybottompos + ho, Y + zedbottompos + de, X2 / length, Z2 / length, Y2 / length);
                            }
                        }
                        beta += sphereBeta;
                    }
                    //lower hemispheres
                    beta = 0;

                    for (int id3 = 0; id3 < 4; id3++)
                    {
                        h = m_WArray[id3];
                        de = m_DeArray[id3];
                        // Rings i = 0 to rows-2 from the equator; the pole copies replace ring
                        // rows-1.
                        for (int i = 0; i < rows - 1; ++i)
                        {
                            for (int j = 0; j < cols; ++j)
                            {
                                X = radius * (float)(Math.Cos(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - (i * betanew + sphereBeta)));
                                Y = radius * (float)(Math.Sin(alphaset - (j * alpha + beta)) * Math.Sin(alphaset - (i * betanew + sphereBeta)));
                                Z = radius * (float)Math.Cos(i * betanew + sphereBeta);
                                X2 = 2 * X / f_up2;
                                Z2 = 2 * Z / f_up2;
                                Y2 = 2 * Y / f_up2;
                                length = (float)Math.Sqrt(X2 * X2 + Z2 * Z2 + Y2 * Y2);
                                vertices[sphereVertexCount++] = new CustomVertex.PositionNormal(X + xbottompos + h, Z + ybottompos - ho, Y + zedbottompos + de, X2 / length, Z2 / length, Y2 / length);
                            }
                        }
                        for (int j = 0; j < cols - 1; ++j)
                        {
                            vertices[sphereVertexCount++] = new CustomVertex.PositionNormal(xbottompos + h, (-radius) + ybottompos - ho, zedbottompos + de, 0, -1, 0);
                        }
                        beta += sphereBeta;
                    }
                    CustomVertex.SetData(vb, vertices, CustomVertex.PositionNormal.StrideSize * vbOffset, SlimDX.Direct3D9.LockFlags.None);
              }

                //Texturingcounts for half sphere
                int csphrhalf = paramSet.TessLevelBevel + 1;
                // The cap's ring count. Untextured it is TessLevelBevel+1 and covers every ring;
                // textured it reaches only the middle ring. Example at level 9: 10 untextured, 5
                // textured.
                bool textured = paramSet.Texturable != TextureMode.None;
                if (textured)
                {
                    // In the textured case each hemisphere cap covers only half the rings. The
                    // other half is drawn as two quad patches with quadTess splits.
                    csphrhalf = ((paramSet.TessLevelBevel + 3) / 2) - 1;
                }
                // quadTess is the inner split count of each patch. At level 9 it is (9-1)/2 = 4,
                // giving 6 by 6 vertices.
                int quadTess = (paramSet.TessLevelBevel - 1) / 2;

                //start again to create the indices
                int index2 = 0;
                // One index array for all corners, copied to ib at ibOffset indices after the
                // edges.
                ushort[] indices = new ushort[paramSet.NumFaceSphr * 3];
                // Index order must follow the vertex blocks. For upper corners that is cap then
                // two patches. For lower corners it is two patches then cap.
                for (int index3 = 0; index3 < 4; index3++)
                {
                    // Each call returns its piece's vertex count, so faceOffset always points at
                    // the next block in vertex order.
                    faceOffset = (ushort)(faceOffset + CreateSphereFacesUpHemi(indices, paramSet, csphrhalf, faceOffset, ref index2));
                    if (textured)
                    {
                        // Two patches with the same winding, each returning (quadTess+2)^2
                        // vertices.
                        faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, quadTess, quadTess, false));
                        faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, quadTess, quadTess, false));

                    }
                }
                for (int index3 = 0; index3 < 4; index3++)
                {
                    if (textured)
                    {
                        faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, quadTess, quadTess, false));
                        faceOffset = (ushort)(faceOffset + CreateFaces(indices, paramSet, faceOffset, ref index2, quadTess, quadTess, false));
                    }
                    // The lower cap comes after its patches, matching the vertex writes where the
                    // pole copies come last.
                    faceOffset = (ushort)(faceOffset + CreateSphereFacesLowHemi(indices, paramSet, csphrhalf, faceOffset, ref index2));
                }

                CustomVertex.SetData(ib, indices, ibOffset * 2, SlimDX.Direct3D9.LockFlags.None);
            }
            #endregion

            #region CalculateSphereUVs

            /// <summary>
            /// Calculates the texture coordinates of the rounded corners.
            /// </summary>
            /// <param name="paramSet">Parameterset for geometry.</param>
            /// <param name="uCoord">Resulting u coordinates.</param>
            /// <param name="vCoord">Resulting v coordinates.</param>
            private void CalculateSphereUVs(ParameterSet paramSet, out float[] uCoord, out float[] vCoord)
            {
                // Fills one UV per corner vertex in the textured order of CreateSphereVertices.
                // Each upper corner has pole copies, cap rings and two patches; each lower corner
                // has two patches, cap rings and pole copies. A cap maps onto a margin square at a
                // corner of the texture, and each patch onto a margin corner of the side it
                // borders.
                int idX, idY;

                // bevels is the vertex count per ring. At level 9 it is 11, and p is 6.
                int bevels = paramSet.TessLevelBevel + 2;
                // p is the half-row count of the corner patches. It must equal rowshalf in
                // CreateSphereVertices.
                int p = (bevels + 1) / 2;
                float wget = 0.0f;
                float geht = 0.0f;
                float breitesphere = 0.0f;
                float hohesphere = 0.0f;
                float breitebevel = 0.0f;
                float hoehebevel = 0.0f;
                double texSpace = (paramSet.BevelRadiusAbs * Math.PI)/4;

                // Per corner the loops write (bevels-1) + (p-1)(2p-1) + 2p*p UVs, 137 at level 9,
                // the same number the vertex loops write.
                uCoord = new float[paramSet.NumVertsSphr];
                vCoord = new float[paramSet.NumVertsSphr];
                int i = 0, j = 0;
                if (paramSet.Texturable == TextureMode.Flat)
                {
                    //upper hemisphere 1
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    // Upper corner 1's cap uses the texture corner near (0,0). All pole copies get
                    // (breitebevel, hoehebevel), the inner corner of the top side's margins there.
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    breitesphere = breitebevel;
                    hohesphere = hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                    // Each ring idY draws an L around the pole point. The first leg holds u at
                    // breitebevel*(1-idY/(p-1)) while v falls, and the second holds the v reached
                    // while u returns to breitebevel. The last ring therefore lies on u=0 and v=0.
                    for (idY = 1; idY < p; idY++)
                    {
                        wget = breitebevel / (p - 1);
                        geht = hoehebevel / (p - 1) * idY / (p - 1);
                        breitesphere = breitebevel - idY * wget;
                        hohesphere = hoehebevel;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere - idX * geht;
                        }
                        hohesphere = hohesphere - (idX - 1) * geht;
                        wget = wget * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere + idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                    }
                    // First patch: a p by p grid in u 0..breitebevel (depth margin) and v
                    // 0..hoehebevel (height margin), the corner of the left side, whose u runs
                    // over depth.
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }
                    // Second patch: u from 1 down to 1-breitebevel with the width margin, the top
                    // corner of the back side, which runs x in reverse.
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = 1 - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }

                    //upper hemisphere 2
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    // Corner 2 uses the texture corner at u=1, v=0. Its ring legs run in mirrored
                    // directions, so the last ring again reaches the texture border.
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    breitesphere = 1 - breitebevel;
                    hohesphere = hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                    for (idY = 1; idY < p; idY++)
                    {
                        wget = breitebevel / (p - 1) * idY / (p - 1);
                        geht = hoehebevel / (p - 1);
                        breitesphere = 1 - breitebevel;
                        hohesphere = hoehebevel - idY * geht;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere + idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                        breitesphere = breitesphere + (idX - 1) * wget;
                        geht = geht * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere + idX * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = 1 - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }

                    //upper hemisphere 3
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    // Corner 3 uses the texture corner at u=1, v=1, with legs growing towards both
                    // borders.
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    breitesphere = 1 - breitebevel;
                    hohesphere = 1 - hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                    for (idY = 1; idY < p; idY++)
                    {
                        wget = breitebevel / (p - 1);
                        geht = hoehebevel / (p - 1) * idY / (p - 1);
                        breitesphere = 1 - breitebevel + idY * wget;
                        hohesphere = 1 - hoehebevel;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere + idX * geht;
                        }
                        hohesphere = hohesphere + (idX - 1) * geht;
                        wget = wget * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = 1 - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }

                    //upper hemisphere 4
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    // Corner 4 uses the texture corner at u=0, v=1.
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    breitesphere = breitebevel;
                    hohesphere = 1 - hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                    for (idY = 1; idY < p; idY++)
                    {
                        wget = breitebevel / (p - 1) * idY / (p - 1);
                        geht = hoehebevel / (p - 1);
                        breitesphere = breitebevel;
                        hohesphere = 1 - hoehebevel + idY * geht;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                        breitesphere = breitesphere - (idX - 1) * wget;
                        geht = geht * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere - idX * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = 1 - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }

                    //lower hemisphere 1
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    // Lower corner 1 starts with its two patches, whose v lies in 1-hoehebevel..1,
                    // the bottom margin of the side regions.
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    hohesphere = 1 - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = 1 - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    // Cap rings run in reverse, outermost first, because the lower vertex block
                    // lists rings from the equator towards the pole.
                    for (idY = p - 1; idY > 0; idY--)
                    {
                        wget = breitebevel / (p - 1);
                        geht = hoehebevel / (p - 1) * idY / (p - 1);
                        breitesphere = breitebevel - idY * wget;
                        hohesphere = 1 - hoehebevel;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere + idX * geht;
                        }
                        hohesphere = hohesphere + (idX - 1) * geht;
                        wget = wget * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere + idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                    }
                    // The pole copies come last, all at the point where the reversed rings
                    // converge.
                    breitesphere = breitebevel;
                    hohesphere = 1 - hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }

                    //lower hemisphere 2
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    // Lower corner 2 follows the same pattern, with the width and depth patches
                    // swapped to match the sides next to it.
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    hohesphere = 1 - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = 1 - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    for (idY = p - 1; idY > 0; idY--)
                    {
                        wget = breitebevel / (p - 1) * idY / (p - 1);
                        geht = hoehebevel / (p - 1);
                        breitesphere = 1 - breitebevel;
                        hohesphere = 1 - hoehebevel + idY * geht;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere + idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                        breitesphere = breitesphere + (idX - 1) * wget;
                        geht = geht * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere - idX * geht;
                        }
                    }
                    breitesphere = 1 - breitebevel;
                    hohesphere = 1 - hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }

                    //lower hemisphere 3
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    // Lower corner 3 uses the texture corner at u=1, v=0 for its cap.
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    hohesphere = 1 - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = 1 - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    for (idY = p - 1; idY > 0; idY--)
                    {
                        wget = breitebevel / (p - 1);
                        geht = hoehebevel / (p - 1) * idY / (p - 1);
                        breitesphere = 1 - breitebevel + idY * wget;
                        hohesphere = hoehebevel;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere - idX * geht;
                        }
                        hohesphere = hohesphere - (idX - 1) * geht;
                        wget = wget * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                    }
                    breitesphere = 1 - breitebevel;
                    hohesphere = hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }

                    //lower hemisphere 4
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    // Lower corner 4 uses the texture corner at u=0, v=0 for its cap.
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    hohesphere = 1 - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    wget = breitebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = 1 - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace));
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace));
                    for (idY = p - 1; idY > 0; idY--)
                    {
                        wget = breitebevel / (p - 1) * idY / (p - 1);
                        geht = hoehebevel / (p - 1);
                        breitesphere = breitebevel;
                        hohesphere = hoehebevel - idY * geht;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                        breitesphere = breitesphere - (idX - 1) * wget;
                        geht = geht * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere + idX * geht;
                        }
                    }
                    breitesphere = breitebevel;
                    hohesphere = hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                }
                else // PackedBox
                {
                    //upper hemisphere 1
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    // Dice: the same corners mapped into atlas cells, with margins divided by 3 in
                    // u and by 2 in v. For corner 1 the cap sits in column 2 (top/bottom), and the
                    // patches in column 1 (right/left) and column 0 (front/back), in the atlas
                    // half of the side each borders.
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                    breitesphere = (2.0f / 3.0f) + breitebevel;
                    hohesphere = hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                    for (idY = 1; idY < p; idY++)
                    {
                        wget = breitebevel / (p - 1);
                        geht = hoehebevel / (p - 1) * idY / (p - 1);
                        breitesphere = (2.0f / 3.0f) + breitebevel - idY * wget;
                        hohesphere = hoehebevel;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere - idX * geht;
                        }
                        hohesphere = hohesphere - (idX - 1) * geht;
                        wget = wget * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere + idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                    }
                    // Patch next to the left side: column 1, lower half, because left is the
                    // second side of its pair.
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    breitesphere = (1.0f / 3.0f) + breitebevel;
                    hohesphere = 0.5f;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = idY * geht + hohesphere;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    wget = breitebevel / (p - 1);
                    breitesphere = 1.0f / 3.0f;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = idY * geht + hohesphere;
                        }
                    }

                    //upper hemisphere 2
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    // Corner 2's cap is at the right border of column 2, in the upper half used by
                    // the top side.
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                    breitesphere = 1 - breitebevel;
                    hohesphere = hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                    for (idY = 1; idY < p; idY++)
                    {
                        wget = breitebevel / (p - 1) * idY / (p - 1);
                        geht = hoehebevel / (p - 1);
                        breitesphere = 1 - breitebevel;
                        hohesphere = hoehebevel - idY * geht;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere + idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                        breitesphere = breitesphere + (idX - 1) * wget;
                        geht = geht * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere + idX * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    hohesphere = 0.5f;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = idY * geht + hohesphere;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                    wget = breitebevel / (p - 1);
                    breitesphere = 2.0f / 3.0f;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }

                    //upper hemisphere 3
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    // Corner 3's cap is near v=0.5 in column 2, still within the top side's half.
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                    breitesphere = 1 - breitebevel;
                    hohesphere = 0.5f - hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                    for (idY = 1; idY < p; idY++)
                    {
                        wget = breitebevel / (p - 1);
                        geht = hoehebevel / (p - 1) * idY / (p - 1);
                        breitesphere = 1 - breitebevel + idY * wget;
                        hohesphere = 0.5f - hoehebevel;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere + idX * geht;
                        }
                        hohesphere = hohesphere + (idX - 1) * geht;
                        wget = wget * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    breitesphere = (1.0f / 3.0f) + breitebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    wget = breitebevel / (p - 1);
                    breitesphere = 1.0f / 3.0f;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }

                    //upper hemisphere 4
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    // Corner 4's cap sits at the left of column 2, near v=0.5.
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                    breitesphere = (2.0f / 3.0f) + breitebevel;
                    hohesphere = 0.5f - hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                    for (idY = 1; idY < p; idY++)
                    {
                        wget = breitebevel / (p - 1) * idY / (p - 1);
                        geht = hoehebevel / (p - 1);
                        breitesphere = (2.0f / 3.0f) + breitebevel;
                        hohesphere = 0.5f - hoehebevel + idY * geht;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                        breitesphere = breitesphere - (idX - 1) * wget;
                        geht = geht * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere - idX * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitebevel - idX * wget;
                            vCoord[j++] = idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                    wget = breitebevel / (p - 1);
                    breitesphere = 2.0f / 3.0f;
                    hohesphere = 0.5f;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }

                    //lower hemisphere 1
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                    // Lower Dice corners place their patches first and their caps last, with the
                    // caps in the lower half of column 2 used by the bottom side.
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    breitesphere = (1.0f / 3.0f) + breitebevel;
                    hohesphere = 1 - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    wget = breitebevel / (p - 1);
                    breitesphere = 1.0f / 3.0f;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                    // Reversed rings, outermost first, as in the Flat branch.
                    for (idY = p - 1; idY > 0; idY--)
                    {
                        wget = breitebevel / (p - 1);
                        geht = hoehebevel / (p - 1) * idY / (p - 1);
                        breitesphere = (2.0f / 3.0f) + breitebevel - idY * wget;
                        hohesphere = 1 - hoehebevel;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere + idX * geht;
                        }
                        hohesphere = hohesphere + (idX - 1) * geht;
                        wget = wget * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere + idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                    }
                    breitesphere = (2.0f / 3.0f) + breitebevel;
                    hohesphere = 1 - hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }

                    //lower hemisphere 2
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    // Lower corner 2: the width patch goes in column 0 and the depth patch in
                    // column 1.
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    breitesphere = breitebevel;
                    hohesphere = 1 - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                    wget = breitebevel / (p - 1);
                    breitesphere = 2.0f / 3.0f;
                    hohesphere = 0.5f - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                    for (idY = p - 1; idY > 0; idY--)
                    {
                        wget = breitebevel / (p - 1) * idY / (p - 1);
                        geht = hoehebevel / (p - 1);
                        breitesphere = 1 - breitebevel;
                        hohesphere = 1 - hoehebevel + idY * geht;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere + idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                        breitesphere = breitesphere + (idX - 1) * wget;
                        geht = geht * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere - idX * geht;
                        }
                    }
                    breitesphere = 1 - breitebevel;
                    hohesphere = 1 - hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }

                    //lower hemisphere 3
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                    // Lower corner 3 mirrors corner 1's placement towards the other atlas borders.
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    breitesphere = (1.0f / 3.0f) + breitebevel;
                    hohesphere = 0.5f - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    wget = breitebevel / (p - 1);
                    breitesphere = 1.0f / 3.0f;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                    for (idY = p - 1; idY > 0; idY--)
                    {
                        wget = breitebevel / (p - 1);
                        geht = hoehebevel / (p - 1) * idY / (p - 1);
                        breitesphere = 1 - breitebevel + idY * wget;
                        hohesphere = 0.5f + hoehebevel;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere - idX * geht;
                        }
                        hohesphere = hohesphere - (idX - 1) * geht;
                        wget = wget * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                    }
                    breitesphere = 1 - breitebevel;
                    hohesphere = 0.5f + hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }

                    //lower hemisphere 4
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    // Lower corner 4 closes the list. After it the UV arrays have been filled up
                    // to the last written vertex.
                    hoehebevel = (float)(texSpace / (paramSet.Height_Flat + 2 * texSpace) / 2);
                    wget = breitebevel / (p - 1);
                    geht = hoehebevel / (p - 1);
                    breitesphere = breitebevel;
                    hohesphere = 0.5f - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 3);
                    wget = breitebevel / (p - 1);
                    breitesphere = 2.0f / 3.0f;
                    hohesphere = 1 - hoehebevel;
                    for (idY = 0; idY < p; idY++)
                    {
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere + idY * geht;
                        }
                    }
                    breitebevel = (float)(texSpace / (paramSet.Width_Flat + 2 * texSpace) / 3);
                    hoehebevel = (float)(texSpace / (paramSet.Depth_Flat + 2 * texSpace) / 2);
                    for (idY = p - 1; idY > 0; idY--)
                    {
                        wget = breitebevel / (p - 1) * idY / (p - 1);
                        geht = hoehebevel / (p - 1);
                        breitesphere = (2.0f / 3.0f) + breitebevel;
                        hohesphere = 0.5f + hoehebevel - idY * geht;
                        for (idX = 0; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere - idX * wget;
                            vCoord[j++] = hohesphere;
                        }
                        breitesphere = breitesphere - (idX - 1) * wget;
                        geht = geht * idY / (p - 1);
                        for (idX = 1; idX < p; idX++)
                        {
                            uCoord[i++] = breitesphere;
                            vCoord[j++] = hohesphere + idX * geht;
                        }
                    }
                    breitesphere = (2.0f / 3.0f) + breitebevel;
                    hohesphere = 0.5f + hoehebevel;
                    for (idX = 0; idX < bevels - 1; idX++)
                    {
                        uCoord[i++] = breitesphere;
                        vCoord[j++] = hohesphere;
                    }
                }
            }
            #endregion

            #region CreateSphereFacesUpHemi
            /// <summary>
            /// Creates the triangle indices of an upper corner hemisphere part.
            /// </summary>
            /// <param name="ibTemp">Index array to write to.</param>
            /// <param name="paramSet">Parameterset for geometry.</param>
            /// <param name="rings">Number of rings.</param>
            /// <param name="faceOffset">Index of the first vertex.</param>
            /// <param name="bufOffset">Write position within <paramref name="ibTemp"/>.</param>
            /// <returns>Offset needed for the next part.</returns>
            private ushort CreateSphereFacesUpHemi(ushort[] ibTemp, ParameterSet paramSet, int rings, ushort faceOffset, ref int bufOffset)
            {
                // Emits the triangles of one upper cap: a fan from the pole copies to the first
                // ring, then two triangles per quad between each pair of rings. Vertices must be
                // cols pole copies followed by rings of cols+1 vertices, where cols here is
                // TessLevelBevel+1, one less than the vertices per ring.
                int i, j;
                int cols = paramSet.TessLevelBevel + 1;
                // One fan row around the pole plus two triangles per quad on each further ring.
                int faceCount = ((rings - 1) * cols * 2 + cols);
                // vertBelowCounter is the offset of the current quad row's upper ring from the
                // first ring.
                int vertBelowCounter = 0;
                int vertCounter = 0;
                // Fan offsets: pole copy i pairs with ring vertices i and i+1, which sit cols and
                // cols+1 further on.
                ushort v00 = (ushort)cols;
                ushort v01 = (ushort)(cols + 1);
                ushort v10 = (ushort)cols;
                ushort v11 = (ushort)((cols + 1) * 2 - 1);
                ushort v12 = (ushort)((cols + 1) * 2);
                // Quad offsets: v10 is the current ring's vertex j, and v11 and v12 are the next
                // ring's j and j+1. The second triangle closes with the current ring's j+1.
                ushort v20 = (ushort)cols;
                ushort v21 = (ushort)((cols + 1) * 2);
                ushort v22 = (ushort)(cols + 1);
                int index = 0;
                ushort[] indices = new ushort[faceCount * 3];
                // Example with cols 2, rings 2 and faceOffset 0: fan (0,2,3) and (1,3,4), then
                // quads (2,5,6), (2,6,3), (3,6,7) and (3,7,4).
                for (i = 0; i < cols; i++)
                {
                    vertCounter = i + faceOffset;
                    indices[index++] = (ushort)vertCounter;
                    indices[index++] = (ushort)(v00 + vertCounter) ;
                    indices[index++] = (ushort)(v01 + vertCounter);
                }
                for ( i = 1; i < rings; i++)
                {
                    for (j = 0; j < cols; j++)
                    {
                        vertCounter = j + vertBelowCounter + faceOffset;
                        indices[index++] = (ushort)(v10 + vertCounter);
                        indices[index++] = (ushort)(v11 + vertCounter);
                        indices[index++] = (ushort)(v12 + vertCounter);

                        indices[index++] = (ushort)(v20 + vertCounter);
                        indices[index++] = (ushort)(v21 + vertCounter);
                        indices[index++] = (ushort)(v22 + vertCounter);
                    }
                    // The next ring pair starts one ring of cols+1 vertices further on.
                    vertBelowCounter += cols + 1;
                }
                // Appends at bufOffset and advances it, like CreateFaces.
                Array.Copy(indices, 0, ibTemp, bufOffset, indices.Length);
                bufOffset += indices.Length;
                // Vertices used by this cap, rings*(cols+1)+cols. This matches the pole copies
                // plus the ring rows written for it.
                return (ushort)(rings * (cols + 1) + cols);

            }

            #endregion
            #region CreateSphereFacesLowHemi
            /// <summary>
            /// Creates the triangle indices of a lower corner hemisphere part.
            /// </summary>
            /// <param name="ibTemp">Index array to write to.</param>
            /// <param name="paramSet">Parameterset for geometry.</param>
            /// <param name="rings">Number of rings.</param>
            /// <param name="faceOffset">Index of the first vertex.</param>
            /// <param name="bufOffset">Write position within <paramref name="ibTemp"/>.</param>
            /// <returns>Offset needed for the next part.</returns>
            private ushort CreateSphereFacesLowHemi(ushort[] ibTemp, ParameterSet paramSet, int rings, ushort faceOffset, ref int bufOffset)
            {
                // Emits a lower cap for the opposite vertex order: rings of cols+1 vertices first,
                // then cols pole copies. Quads join each ring to the next, then a fan joins the
                // last ring to the pole copies. The triangle count is the same as the upper cap's
                // for equal rings.
                int i, j;
                int cols = paramSet.TessLevelBevel + 1;

                int faceCount = ((rings - 1) * cols * 2 + cols);
                int vertBelowCounter = 0;
                int verticalCounter = 0;
                // v00 and v01 are the next ring's j and j+1, cols+1 and cols+2 ahead. v12 = 1 is
                // the current ring's j+1.
                ushort v00 = (ushort)(cols + 1);
                ushort v01 = (ushort)(cols + 2);
                ushort v10 = (ushort)(cols + 2);
                ushort v11 = (ushort)(cols + 1);
                ushort v12 = 1;
                int index = 0;

                ushort[] indices = new ushort[faceCount * 3];
                // Example with cols 2, rings 2 and faceOffset 0: quads (0,3,4), (0,4,1), (1,4,5)
                // and (1,5,2), then fan (3,6,4) and (4,7,5).
                for (i = 1; i < rings; i++)
                {
                    for (j = 0; j < cols; j++)
                    {
                        verticalCounter = j + vertBelowCounter + faceOffset;
                        indices[index++] = (ushort)verticalCounter;
                        indices[index++] = (ushort)(v00 + verticalCounter);
                        indices[index++] = (ushort)(v01 + verticalCounter);

                        indices[index++] = (ushort)verticalCounter;
                        indices[index++] = (ushort)(v10 + verticalCounter) ;
                        indices[index++] = (ushort)(v12 + verticalCounter);
                    }
                    vertBelowCounter = vertBelowCounter + cols + 1;
                }
                // After the quad rows, vertBelowCounter points at the last ring, and pole copy i
                // lies cols+1 beyond ring vertex i.
                for (i = 0; i < cols; i++)
                {
                    verticalCounter = i + vertBelowCounter + faceOffset;
                    indices[index++] = (ushort)verticalCounter;
                    indices[index++] = (ushort)(v11 + verticalCounter);
                    indices[index++] = (ushort)(v12 + verticalCounter);

                }
                Array.Copy(indices, 0, ibTemp, bufOffset, indices.Length);
                bufOffset += indices.Length;
                // Returns the same vertex total as the upper cap, rings*(cols+1)+cols. Example: 2
                // rings of 3 plus 2 pole copies make 8.
                return (ushort)(rings * (cols + 1) + cols);

            }
            #endregion
        }
        #endregion
    }
}
