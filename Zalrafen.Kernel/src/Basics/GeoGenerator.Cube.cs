/*
 * Builds a box mesh, optionally with rounded (bevelled) edges and corners, into vertex and index
 * buffers. CubePS holds the sizes, bevel radius, alignment, tessellation and texture mode, and its
 * Update clamps the sizes, decides which flat face pairs exist and reserves vertex and triangle
 * counts for three stages. CubeRG.GenerateResource runs Update on its own copy, asks the mesh's
 * geometry handle for buffers of those sizes, and calls GenerateGeometry. GenerateGeometry fills
 * them in a fixed order: flat faces, then bevel edge strips, then corner patches, each stage
 * writing right after the previous one. A running vertex base (faceOffset) is shared by the stages
 * so that the indices CreateFaces writes point at the right vertices, and texture coordinates are
 * precomputed in arrays laid out in the same vertex order.
 */
using System;


using Zalrafen.Kernel.Gfx;
using SlimDX;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using VMath=Zalrafen.Kernel.Tools.VMath;

using System.Diagnostics;
using Vector3 = SlimDX.Vector3;
using Zalrafen.Kernel;

namespace Zalrafen.Basics
{
    public static partial class GeoGenerator
    {
        public partial struct CubePS : IResourcePSName
        {
            /// <summary>
            /// Stores the raw parameters; the flat extents computed here are then set to zero along
            /// with the face flags and all counts, so a CubePS must go through Update before its
            /// counts are used, as GenerateResource does.
            /// </summary>
            public CubePS(float width, float height, float depth, float bevelRadius,
                VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ, 
                ushort tessLevelX, ushort tessLevelY, ushort tessLevelZ, ushort tessLevelBevel,TextureMode3D texMode)
            {
                this.TessLevelX = tessLevelX;
                this.TessLevelY = tessLevelY;
                this.TessLevelZ = tessLevelZ;

                // n+1 for an input of n, used by Update for the corner patch counts; an input of 0
                // gives 1.
                this.TessBevelSphere = (ushort)((tessLevelBevel) + 1);
                // The result is always odd (input 1 gives 3), which CreateCylinderVertices relies
                // on when it splits each bevel edge at its middle row into two equal halves.
                tessLevelBevel = (ushort)(tessLevelBevel * 2 + 1);  //Convert bevel parameter to real vertex quantity
                this.TessLevelBevel = tessLevelBevel;
                this.AlignX = alignX;
                this.AlignY = alignY;
                this.AlignZ = alignZ;

                this.Texturable = texMode;

                this.Width = width;
                this.Height = height;
                this.Depth = depth;
                this.BevelRadiusAbs = bevelRadius;

                this.Width_Flat = width-2*bevelRadius;
                this.Height_Flat = height - 2 * bevelRadius;
                this.Depth_Flat = depth - 2 * bevelRadius;

                this.FrontBack = false;
                this.RightLeft = false;
                this.TopBottom = false;

                this.NumVerts = 0; 
                this.NumFaces = 0;
                this.NumVertsCube = 0;
                this.NumFaceCube = 0;
                this.NumVertsCyl = 0;
                this.NumFaceCyl = 0;
                this.NumVertsSphr = 0;
                this.NumFaceSphr = 0;

                this.Width_Flat = 0f;
                this.Height_Flat = 0f;
                this.Depth_Flat = 0f;

                this.FrontBack = false;
                this.RightLeft = false;
                this.TopBottom = false;
            }

            /// <summary>
            /// Derives everything the generator needs from the stored sizes: clamped sizes, flat
            /// extents, face pair flags and vertex and triangle totals, plus the per-stage counts
            /// (NumVertsCube, NumFaceCube, NumVertsCyl, NumFaceCyl) that GenerateGeometry uses as
            /// buffer offsets for the bevel and corner stages.
            /// </summary>
            internal void Update()
            {

#region Old Safty Code

                // A size smaller in magnitude than the bevel diameter is raised to exactly
                // 2*radius, leaving a zero flat extent; Width 0.5 with radius 0.5 becomes 1.0, so
                // Width_Flat is 0.
                if (Math.Abs(Width) - Math.Abs(2 * BevelRadiusAbs) < 0)
                    Width = 2 * BevelRadiusAbs;// it doesn't work with regative values

                if (Math.Abs(Height) - Math.Abs(2 * BevelRadiusAbs) < 0)
                    Height = 2 * BevelRadiusAbs;// it doesn't work with regative values

                if (Math.Abs(Depth) - Math.Abs(2 * BevelRadiusAbs) < 0)
                    Depth = 2 * BevelRadiusAbs;// it doesn't work with regative values

                this.Width_Flat = this.Width - 2 * this.BevelRadiusAbs;
                this.Height_Flat = this.Height - 2 * this.BevelRadiusAbs;
                this.Depth_Flat = this.Depth - 2 * this.BevelRadiusAbs;

                FrontBack = false;
                RightLeft = false;
                TopBottom = false;

                // A face pair exists only when both of its flat extents are non-zero; with
                // Width_Flat 0 both front/back and top/bottom drop out and only left/right remain.
                // The comparisons are exact, so a tiny non-zero extent still yields faces.
                if (Width_Flat != 0 && Height_Flat != 0)
                    FrontBack = true;
                if (Height_Flat != 0 && Depth_Flat != 0)
                    RightLeft = true;
                if (Width_Flat != 0 && Depth_Flat != 0)
                    TopBottom = true;

#endregion

                // At least two of the three flat extents must be non-zero, otherwise no flat face
                // pair exists.
                Debug.Assert(FrontBack || RightLeft || TopBottom);



                //Get estimated number of vertices
                int NV_FrBk = 0;
                int NV_RtLe = 0;
                int NV_TpBt = 0;


                // Each face is a grid with TessLevel+2 vertices per axis, two faces per pair;
                // TessLevelX = TessLevelY = 1 gives 3*3*2 = 18 vertices for front and back,
                // matching the loops in CreateCubeVertices and the arrays CalculateCubeUVs fills.
                if (FrontBack)
                    NV_FrBk = ((TessLevelX + 2) * (TessLevelY + 2)) * 2;
                if (RightLeft)
                    NV_RtLe = ((TessLevelY + 2) * (TessLevelZ + 2)) * 2;
                if (TopBottom)
                    NV_TpBt = ((TessLevelX + 2) * (TessLevelZ + 2)) * 2;


                // NumVertsCube keeps the flat-box share alone, which GenerateGeometry uses as the
                // first vertex of the bevel stage.
                NumVerts = NV_FrBk + NV_RtLe + NV_TpBt;
                NumVertsCube = NV_FrBk + NV_RtLe + NV_TpBt;

                //Get estimated number of faces; veretx order must be in CW direction. Because the vertex number is arranged in that way.
                int NF_FrBk = 0;
                int NF_RtLe = 0;
                int NF_TpBt = 0;


                // Each face has (TessLevel+1)^2 cells of two triangles, two faces per pair;
                // TessLevelX = TessLevelY = 1 gives 2*2*2*2 = 16 triangles, the number CreateFaces
                // writes for the pair.
                if (FrontBack)
                    NF_FrBk = ((TessLevelX + 1) * (TessLevelY + 1)) * 4;
                if (RightLeft)
                    NF_RtLe = ((TessLevelY + 1) * (TessLevelZ + 1)) * 4;
                if (TopBottom)
                    NF_TpBt = ((TessLevelX + 1) * (TessLevelZ + 1)) * 4;

                this.NumFaces = NF_FrBk + NF_RtLe + NF_TpBt;
                this.NumFaceCube = NF_FrBk + NF_RtLe + NF_TpBt;




                // Reset so that a zero radius leaves only the flat box counts.
                this.NumVertsCyl = 0;
                this.NumFaceCyl = 0;
                this.NumVertsSphr = 0;
                this.NumFaceSphr = 0;

                if (this.BevelRadiusAbs != 0)
                {

                    int NV_FrBkBvl = 0;
                    int NV_RtLeBvl = 0;
                    int NV_TpBtBvl = 0;

                    // Each of the four X edges has TessLevelX+2 columns of TessLevelBevel+3
                    // vertices: the TessLevelBevel+2 rows of the quarter circle plus the middle
                    // row stored twice where the strip is split. TessLevelX 1 and TessLevelBevel 3
                    // give 3*5*4 + 3*4 = 72.
                    if (Width_Flat != 0)
                    {
                        NV_FrBkBvl = ((TessLevelX + 2) * (TessLevelBevel + 2)) * 4;
                        NV_FrBkBvl += ((TessLevelX + 2)) * 4;       // ADDED for mapping seam correction
                    }

                    if (Height_Flat != 0)
                    {
                        NV_RtLeBvl = ((TessLevelY + 2) * (TessLevelBevel + 2)) * 4;
                        NV_RtLeBvl += ((TessLevelY + 2)) * 4;       // ADDED for mapping seam correction
                    }

                    if (Depth_Flat != 0)
                    {
                        NV_TpBtBvl = ((TessLevelZ + 2) * (TessLevelBevel + 2)) * 4;
                        NV_TpBtBvl += ((TessLevelZ + 2)) * 4;       // ADDED for mapping seam correction
                    }

                    NumVerts += NV_FrBkBvl + NV_RtLeBvl + NV_TpBtBvl;
                    this.NumVertsCyl = NV_FrBkBvl + NV_RtLeBvl + NV_TpBtBvl;

                    int NF_FrBkBvl = 0;
                    int NF_RtLeBvl = 0;
                    int NF_TpBtBvl = 0;
    
                    // Each edge is indexed as two half strips, each (Tess+1)*(TessLevelBevel+1)/2
                    // cells of two triangles, so four edges give the factor 8; TessLevelX 1 and
                    // TessLevelBevel 3 give 2*4*8 = 64 triangles.
                    if (Width_Flat != 0)
                    {
                        NF_FrBkBvl = ((TessLevelX + 1) * (TessLevelBevel + 1)) * 8; // /8 is because there are 4 quarters of a circl and it is convexForFrontAndFar&Top and concavForLeft&Right so (/4*2=/2)
                    }

                    if (Height_Flat != 0)
                    {
                        NF_RtLeBvl = ((TessLevelY + 1) * (TessLevelBevel + 1)) * 8;
                    }

                    if (Depth_Flat != 0)
                    {
                        NF_TpBtBvl = ((TessLevelZ + 1) * (TessLevelBevel + 1)) * 8;
                    }

                    NumFaces += NF_FrBkBvl + NF_RtLeBvl + NF_TpBtBvl;
                    this.NumFaceCyl = NF_FrBkBvl + NF_RtLeBvl + NF_TpBtBvl;

                    // Remove some unused area from Triagles
                    // One circle in the middle and three quarters in the corners (concav corners are excluded)
                    int NF_SphereTri = ((2 * TessBevelSphere + 1) * (2 * TessBevelSphere) + 2 * TessBevelSphere) * 8;
                    // With TessBevelSphere s, the vertex reservation for the eight corner patches
                    // is (2(s+1)^2 + (2s+1)(s+1) - 1) * 8; s = 2 gives (18 + 15 - 1) * 8 = 256,
                    // and this value is added to NumVerts and stored as NumVertsSphr.
                    NF_SphereTri = (2 * (TessBevelSphere + 1) * (TessBevelSphere + 1) + (2 * TessBevelSphere + 1) * (TessBevelSphere + 1) - 1) * 8;   // (2 x A) + x * B div 2 x 8 Faces

                    NumVerts += NF_SphereTri;
                    NumVertsSphr = NF_SphereTri;

                    // With TessLevelBevel b the corner triangle count is (b(b+1)*2 + (b+1)) * 8; b
                    // = 3 gives (24 + 4) * 8 = 224.
                    NF_SphereTri = (TessLevelBevel * (TessLevelBevel + 1) * 2 + (TessLevelBevel + 1)) * 8;  // ((x * (x - 1)) x 2 + x) x 8 Faces
                    NumFaces += NF_SphereTri;
                    NumFaceSphr = NF_SphereTri;
                }

                // CreateFaces builds every index in ushort arithmetic and the running faceOffset
                // is a ushort, although the index buffer is UInt32, so totals past that range
                // would wrap; this check rejects them before any buffer is requested.
                if (NumFaces > ushort.MaxValue || NumVerts >= ushort.MaxValue)
                    throw new ArgumentException("Number of vertex indices for requested geometry exceeds ushort range! Try lower tesselation level.");
            }

            /// <summary>
            /// Compares the stored inputs with exact float equality and ignores the flags and
            /// counts that Update derives.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is CubePS))
                    return false;

                CubePS cp = (CubePS)obj;

                return
                    cp.Width == Width &&
                    cp.Height == Height &&
                    cp.Depth == Depth &&
                    cp.BevelRadiusAbs == BevelRadiusAbs &&
                    cp.AlignX == AlignX &&
                    cp.AlignY == AlignY &&
                    cp.AlignZ == AlignZ &&
                    cp.TessLevelX == TessLevelX &&
                    cp.TessLevelY == TessLevelY &&
                    cp.TessLevelZ == TessLevelZ &&
                    cp.TessLevelBevel == TessLevelBevel &&
                    cp.Texturable == Texturable;
            }

            /// <summary>
            /// Uses only the sizes and the radius, truncated to int; Equals compares these too, so
            /// equal sets hash equal, while sets differing only in tessellation, alignment or
            /// texture mode share a hash. Depth 1, Width 2, Height 3, radius 0.5 give 1203 + 5000 =
            /// 6203.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(Depth * 1000 + Width * 100 + Height) + (int)(BevelRadiusAbs * 10000);
            }

            /// <summary>
            /// Only the three sizes appear, so sets differing in radius, tessellation or texture
            /// mode get the same name.
            /// </summary>
            public string GetResourcePSName()
            {
                return "Cube " + Width.ToString() + " x " + Height.ToString() + " x " + Depth.ToString();
            }
        }
     
        public partial class CubeRG : IResourceGenerator
        {
            /// <summary>
            /// Tolerance in radians within which SinCosSnap treats an angle as an exact quarter
            /// turn.
            /// </summary>
            private const float e = 1e-05f;

            /// <summary>
            /// Private, so instances can only be created from inside CubeRG.
            /// </summary>
            private CubeRG()
            {
            }
                
            /// <summary>
            /// Unboxes the parameter set, which throws InvalidCastException if it is not a CubePS,
            /// and fills either the reused resource when it is a VResMesh or a newly created mesh.
            /// </summary>
            public VResource GenerateResource(Kernel.CModel.IVComponent creator, VResourceManager manager,
                VResource reuse, ValueType parameterSet, Zalrafen.Kernel.Gfx.VDevice device)
            {
                CubePS ps = (CubePS)parameterSet;
                // Update changes only this unboxed copy, and that copy, now holding counts and
                // flags, is what GenerateGeometry receives. A too-high tessellation throws here,
                // before the try, so the caller gets the ArgumentException rather than a log
                // entry.
                ps.Update();
                
                // Stay Vector3Ex.Empty when nothing is generated; otherwise GenerateGeometry sets
                // them to the outer corners of the box.
                Vector3 bbc1 = Vector3Ex.Empty;
                Vector3 bbc2 = Vector3Ex.Empty;

                VResMesh mesh = (reuse is VResMesh) ?
                    (VResMesh)reuse : new VResMesh(manager, device);
                try
                {
                    GeometryHandle gh = mesh.GetGeo();

                    // With no vertices or faces, no buffers are loaded and the handle is set back
                    // with the empty bounds.
                    if (ps.NumVerts > 0 && ps.NumFaces > 0)
                    {
                        VertexFormat vf = VertexFormat.Position | VertexFormat.Normal | VertexFormat.Tangent | VertexFormat.Binormal;
                        // Sizes come straight from Update: three indices per triangle, and a
                        // single subset that spans the whole buffer.
                        GeometryPara gp = new GeometryPara()
                        {
                            UpdatePattern = BufferUpdatePattern.Index | BufferUpdatePattern.Locked,
                            Flags = GeometryParaFlags.BBCPrecalc,
                            Topology = Topology.TriangleList,
                            VertexFormat = vf,
                            IndexFormat = IndexFormat.UInt32,

                            VertexCount = ps.NumVerts,
                            IndexCount = ps.NumFaces * 3,
                            SubsetCount = 1
                        };

                        unsafe
                        {
                            VertexPNBT* vertices;
                            uint* indices;
                            GeometrySubset* subsets;
                            // GenerateGeometry writes directly through these pointers and relies
                            // on them holding VertexCount vertices and IndexCount indices.
                            gh.BeginLoad(ref gp, (void**)&vertices, (void**)&indices, &subsets);
                            try
                            {
                                GenerateGeometry(vertices, indices, ps, out bbc1, out bbc2);

                                subsets[0].IndexFirst = 0;
                                subsets[0].IndexCount = gp.IndexCount;

                                subsets[0].VertexFirst = 0;
                                subsets[0].VertexCount = gp.VertexCount;
                            }
                            catch
                            {
                                // Any failure while filling cancels the load and is rethrown to
                                // the outer catch.
                                gh.CancelLoad();
                                throw;
                            }
                            gh.EndLoad(-1, -1, -1, null);
                        }
                    }

                    mesh.SetGeo(gh, bbc1, bbc2, false);
                }
                catch
                {
                    // Failures inside the try are logged and swallowed, and the mesh is still
                    // returned.
                    Zalrafen.Kernel.VLog.Error(SR.Mesh_Module, SR.E20076, VPopup.Never);
                }

                return mesh;
            }

            public MemoryPools ResourceMemoryPool
            {
                get
                {
                    return MemoryPools.Managed;
                }
            }



            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResGeometryToken; }
            }



            /// <summary>
            /// Fills caller-supplied buffers; Update must already have run on parameterSet, since
            /// the stage offsets come from NumVertsCube, NumVertsCyl, NumFaceCube and NumFaceCyl,
            /// and vb and ib must hold at least the totals it reserved.
            /// </summary>
            public static unsafe void GenerateGeometry(VertexPNBT* vb, uint* ib, ValueType parameterSet, out Vector3 bbc1, out Vector3 bbc2)
            {
                CubePS paramSet = (CubePS)parameterSet;
                
                // Running vertex base shared by all stages: each CreateFaces call adds its grid's
                // vertex count, so after the flat faces it equals NumVertsCube, where the bevel
                // stage's vertices start.
                ushort faceOffset = 0;

                //Set all the creation values in two seperate structurs because they have different base values in the Cube or the Cylinder
                CreateContext cc = new CreateContext(ref paramSet);

                // Y pairs innerY1 with the minimum and innerY0 with the maximum, matching the top
                // face at innerY0 + radius (normal +Y) and the bottom at innerY1 - radius; adding
                // the radius pushes every side out to the outer surface.
                bbc1 = new Vector3(cc.innerX0 - cc.radius, cc.innerY1 - cc.radius, cc.innerZ0 - cc.radius);
                bbc2 = new Vector3(cc.innerX1 + cc.radius, cc.innerY0 + cc.radius, cc.innerZ1 + cc.radius);

                //Vertices and Triangles of a flat box (without beveled edge) will be generated
                CreateCubeVertices(vb, ib, paramSet, ref cc, 0, 0, ref faceOffset);

                // The bevel stages run only for a positive radius, and each starts after the
                // previous stage's vertices and indices, with three indices per triangle.
                if (paramSet.BevelRadiusAbs > 0)
                {
                    //Vertices and Triangles of the beveled corners (componente edges) will be generated
                    CreateCylinderVertices(vb, ib, paramSet, ref cc, paramSet.NumVertsCube, paramSet.NumFaceCube*3, ref faceOffset); //bevel edges

                    //Vertices and Triangles of the corners' edges will be generated
                    CreateSphereVertices(vb, ib, paramSet, ref cc, paramSet.NumVertsCube + paramSet.NumVertsCyl, (paramSet.NumFaceCube + paramSet.NumFaceCyl)*3, ref faceOffset); //bevel corners
                }
     
            }

            /// <summary>
            /// Writes two triangles per cell for a grid stored column by column, tessU+2 columns of
            /// tessV+2 vertices. Indices are offset by faceOffset and written from bufOffset, which
            /// ends up advanced by six per cell.
            /// </summary>
            private static unsafe ushort CreateFaces(uint* indices, CubePS paramSet, ushort faceOffset, ref int bufOffset, int tessU, int tessV, bool counterClockWise)
            {

                // Default pattern per cell: (base, next column, next row) and (base+1, next
                // column, next column's next row); counterClockWise swaps the last two of each
                // triangle. With tessV 1 and base 0 that is (0,3,1),(1,3,4) against
                // (0,1,3),(1,4,3).
                ushort a = (ushort)(2 + tessV);
                ushort b = 1;
                ushort c = (ushort)(2 + tessV);
                ushort d = (ushort)(3 + tessV);
                if (counterClockWise)
                {
                    a = 1;
                    b = (ushort)(2 + tessV);
                    c = (ushort)(3 + tessV);
                    d = (ushort)(2 + tessV);

                }


                int i, j;
                int offset0 = bufOffset;    //for static mesh
                ushort cornerStart = 0;
                ushort cornerBase = 0;
                int uCount = tessU + 1;
                int vCount = tessV + 1;
                // Triangles in the grid, used to advance bufOffset; tessU = tessV = 1 gives 2*2*2
                // = 8, that is 24 indices.
                int numTri = (tessU + 1) * (tessV + 1) * 2;

                for (i = 0; i < uCount; i++)
                {
                    for (j = 0; j < vCount; j++)
                    {
                        // Each index passes through ushort before it is stored in the uint buffer,
                        // which is why Update caps the totals.
                        cornerBase = (ushort)(cornerStart + faceOffset);
                        indices[offset0++] = cornerBase;
                        indices[offset0++] = (ushort)(a + cornerBase);
                        indices[offset0++] = (ushort)(b + cornerBase);

                        indices[offset0++] = (ushort)(1 + cornerBase);
                        indices[offset0++] = (ushort)(c + cornerBase);
                        indices[offset0++] = (ushort)(d + cornerBase);

                        cornerStart++;
                    }
                    // Skips the top vertex of each column, which starts no cell, so the next
                    // column begins on its first vertex. After the loops cornerStart is
                    // (tessU+1)*(tessV+2), and adding vCount+1 at the return gives
                    // (tessU+2)*(tessV+2), the grid's vertex count: 6 + 3 = 9 for tessU = tessV =
                    // 1.
                    cornerStart++;//for next column
                }
                // Update at the end of the function.
                bufOffset = bufOffset + numTri * 3;

                //faceOffset of the second mesh of the beveled phase is not returned because of a problem in VBO vertex order of the cubic object by which the orientation is changed
                return (ushort)(cornerStart + vCount + 1);
            }

            /// <summary>
            /// Writes the flat faces from the start of both buffers in pair order front, back,
            /// right, left, top, bottom, skipping absent pairs, then indexes them in the same
            /// order. The UV arrays are consumed in that order as well, so CalculateCubeUVs must
            /// fill them identically.
            /// </summary>
            private static unsafe void CreateCubeVertices(VertexPNBT* verts, uint* ib, CubePS paramSet, ref CreateContext cc, int vbOffset, int ibOffset, ref ushort faceOffset)
            {
                int i, j, k;
                int vbCount = 0;
                int uCount = 0;
                int vCount = 0;

                float[] uCoord = null;
                float[] vCoord = null;

                // The arrays hold one entry per flat-face vertex in emission order, read by uCount
                // and vCount.
                CalculateCubeUVs(paramSet, out uCoord, out vCoord);


                // Front and back
                if (paramSet.FrontBack)
                {
                    // Front face lies radius beyond innerZ0 with normal -Z, x in the outer loop
                    // and y in the inner, the column layout CreateFaces expects. Each face emits
                    // (xSubDiv+1)*(ySubDiv+1) vertices, which must equal the
                    // (TessLevelX+2)*(TessLevelY+2) that Update reserved.
                    for (i = 0; i <= cc.xSubDiv; i++)
                    {
                        for (j = 0; j <= cc.ySubDiv; j++)
                        {
                            verts[vbCount++].Set(
                                cc.innerX0 + cc.innerW * ((float)i / cc.xSubDiv),
                                cc.innerY0 + cc.innerH * ((float)j / cc.ySubDiv),
                                cc.innerZ0 - cc.radius,
                                0, 0, -1, uCoord[uCount++], vCoord[vCount++], 0f, 0f, 0f, 1f
                                );
                        }
                    }

                    // Back face runs x in reverse (xSubDiv - i), which mirrors the grid so that
                    // the same winding flag in CreateFaces makes its triangles face +Z.
                    for (i = 0; i <= cc.xSubDiv; i++)
                    {
                        for (j = 0; j <= cc.ySubDiv; j++)
                        {
                            verts[vbCount++].Set(
                                cc.innerX0 + cc.innerW * ((float)(cc.xSubDiv - i) / cc.xSubDiv),
                                cc.innerY0 + cc.innerH * ((float)j / cc.ySubDiv),
                                cc.innerZ1 + cc.radius,
                                0, 0, 1, uCoord[uCount++], vCoord[vCount++], 0f, 0f, 0f, 1f
                                );
                        }
                    }
                }

                // Left and right
                if (paramSet.RightLeft)
                {
                    // Right face at innerX1 + radius with z rising along the columns; the left
                    // face reverses z for the same reason the back face reverses x.
                    for (k = 0; k <= cc.zSubDiv; k++)
                    {
                        for (j = 0; j <= cc.ySubDiv; j++)
                        {
                            verts[vbCount++].Set(
                                cc.innerX1 + cc.radius,
                                cc.innerY0 + cc.innerH * ((float)j / cc.ySubDiv),
                                cc.innerZ0 + cc.innerD * ((float)k / cc.zSubDiv),
                                1, 0, 0, uCoord[uCount++], vCoord[vCount++], 0f, 0f, 0f, 1f
                                );
                        }
                    }

                    for (k = 0; k <= cc.zSubDiv; k++)
                    {
                        for (j = 0; j <= cc.ySubDiv; j++)
                        {
                            verts[vbCount++].Set(
                                cc.innerX0 - cc.radius,
                                cc.innerY0 + cc.innerH * ((float)j / cc.ySubDiv),
                                cc.innerZ0 + cc.innerD * ((float)(cc.zSubDiv - k) / cc.zSubDiv),
                                -1, 0, 0, uCoord[uCount++], vCoord[vCount++], 0f, 0f, 0f, 1f
                                );
                        }
                    }

                }

                // Top and bottom
                if (paramSet.TopBottom)
                {
                    // Top at innerY0 + radius with z reversed, bottom at innerY1 - radius with z
                    // rising; columns run along x and rows along z.
                    for (i = 0; i <= cc.xSubDiv; i++)
                    {
                        for (k = 0; k <= cc.zSubDiv; k++)
                        {
                            verts[vbCount++].Set(
                                cc.innerX0 + cc.innerW * ((float)i / cc.xSubDiv),
                                cc.innerY0 + cc.radius,
                                cc.innerZ0 + cc.innerD * ((float)(cc.zSubDiv - k) / cc.zSubDiv),
                                0, 1, 0, uCoord[uCount++], vCoord[vCount++], 0f, 0f, 0f, 1f
                                );
                        }
                    }


                    for (i = 0; i <= cc.xSubDiv; i++)
                    {
                        for (k = 0; k <= cc.zSubDiv; k++)
                        {
                            verts[vbCount++].Set(
                                cc.innerX0 + cc.innerW * ((float)i / cc.xSubDiv),
                                cc.innerY1 - cc.radius,
                                cc.innerZ0 + cc.innerD * ((float)k / cc.zSubDiv),
                                0, -1, 0, uCoord[uCount++], vCoord[vCount++], 0f, 0f, 0f, 1f
                                );
                        }
                    }
                }

                //Face definition
                int faceCount = 0;

                // faceCount is the index write position from 0, advanced by every call, while
                // faceOffset moves past each face's vertex grid. There is one call per face, in
                // the order the vertices were written.
                if (paramSet.FrontBack)
                {
                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref faceCount, paramSet.TessLevelX, paramSet.TessLevelY, false);
                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref faceCount, paramSet.TessLevelX, paramSet.TessLevelY, false);

                }

                //Face definition
                if (paramSet.RightLeft)
                {
                    // tessU is TessLevelZ and tessV TessLevelY, matching the k-outer, j-inner
                    // vertex loops.
                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref faceCount, paramSet.TessLevelZ, paramSet.TessLevelY, false);
                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref faceCount, paramSet.TessLevelZ, paramSet.TessLevelY, false);
                }
                //Face definition
                if (paramSet.TopBottom)
                {
                    // tessU is TessLevelX and tessV TessLevelZ, matching the i-outer, k-inner
                    // vertex loops.
                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref faceCount, paramSet.TessLevelX, paramSet.TessLevelZ, false);
                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref faceCount, paramSet.TessLevelX, paramSet.TessLevelZ, false);
                }
            }

            /// <summary>
            /// Returns texture coordinates for the flat-face vertices, NumVertsCube entries in
            /// vertex emission order. Each face is inset from its texture borders by a share of the
            /// bevel arc, which leaves room for the bevel strips to continue the mapping around the
            /// edges.
            /// </summary>
            private static void CalculateCubeUVs(CubePS paramSet, out float[] uCoord, out float[] vCoord)
            {
                int i, j, k;

                int NumVeUWidth = paramSet.TessLevelX + 2;
                int NumVeVHeght = paramSet.TessLevelY + 2;
                int NumVeWDepth = paramSet.TessLevelZ + 2;
                float uCoordDistFB = 0;
                float vCoordDistFB = 0;
                float uCoordDistLR = 0;
                float vCoordDistLR = 0;
                float uCooordBaseLR = 0;
                float vCoordBaseLR = 0;
                float vCoordBaseTB = 0;
                float uCooordBaseTB = 0;
                float uCoordOnCeZ = 0;
                float vCoordOnCeZ = 0;
                // radius*PI/4 is half the arc length of a quarter circle of that radius, the part
                // of each bevel given to an adjacent face.
                double bevelAngle = (paramSet.BevelRadiusAbs) * Math.PI / (2 * 2);

                uCoord = new float[paramSet.NumVertsCube];
                vCoord = new float[paramSet.NumVertsCube];

                int uCount = 0;
                int vCount = 0;

                if (paramSet.FrontBack)
                {
                    // Inset equals half-arc over the flat extent plus two half-arcs. Flat width 2
                    // and radius 0.5 give 0.393/(2+0.785) ≈ 0.141; with TessLevelX 1 (3 columns)
                    // the step is (1 - 0.282)/2 ≈ 0.359, so u = 0.141, 0.5, 0.859.
                    uCoordOnCeZ = (float)(bevelAngle / (paramSet.Width_Flat + (2 * bevelAngle)));
                    vCoordOnCeZ = (float)(bevelAngle / (paramSet.Height_Flat + (2 * bevelAngle)));

                    // In Flat mode both faces of a pair span the whole 0..1 square.
                    if (paramSet.Texturable == TextureMode3D.Flat)
                    {
                        uCoordDistFB = (1 - uCoordOnCeZ * 2) / (NumVeUWidth - 1);
                        vCoordDistFB = (1 - vCoordOnCeZ * 2) / (NumVeVHeght - 1);

                        for (i = 0; i < NumVeUWidth; i++)
                        {
                            for (j = 0; j < NumVeVHeght; j++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + i * uCoordDistFB;
                                vCoord[vCount++] = vCoordOnCeZ + j * vCoordDistFB;
                            }
                        }

                        for (i = 0; i < NumVeUWidth; i++)
                        {
                            for (j = 0; j < NumVeVHeght; j++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + i * uCoordDistFB;
                                vCoord[vCount++] = vCoordOnCeZ + j * vCoordDistFB;
                            }
                        }
                    }
                    else
                    {
                        // Other modes pack the six faces into a 3 by 2 atlas, so insets and spans
                        // are scaled to a cell of 1/3 by 1/2. Front sits at the origin and back
                        // 0.5 along v, left/right use u base 1/3 and top/bottom 2/3, and the
                        // second face of each pair is shifted by 0.5 in v.
                        uCoordOnCeZ /= 3;
                        vCoordOnCeZ /= 2;
                        uCoordDistFB = (1f / 3f - uCoordOnCeZ * 2) / (NumVeUWidth - 1);
                        vCoordDistFB = (1f / 2f - vCoordOnCeZ * 2) / (NumVeVHeght - 1);

                        for (i = 0; i < NumVeUWidth; i++)
                        {
                            for (j = 0; j < NumVeVHeght; j++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + i * uCoordDistFB;
                                vCoord[vCount++] = vCoordOnCeZ + j * vCoordDistFB;
                            }
                        }
                        vCoordBaseTB = 0.5f;//base for v-coordinates

                        for (i = 0; i < NumVeUWidth; i++)
                        {
                            for (j = 0; j < NumVeVHeght; j++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + i * uCoordDistFB;
                                vCoord[vCount++] = vCoordOnCeZ + j * vCoordDistFB + vCoordBaseTB;
                            }
                        }
                    }

                }

                // Left and right
                if (paramSet.RightLeft)
                {

                    // On the side faces the depth takes the place of the width.
                    uCoordOnCeZ = (float)(bevelAngle / (paramSet.Depth_Flat + (2 * bevelAngle)));//width = cube depth in this side
                    vCoordOnCeZ = (float)(bevelAngle / (paramSet.Height_Flat + (2 * bevelAngle)));

                    if (paramSet.Texturable == TextureMode3D.Flat)
                    {
                        uCoordDistLR = (1f - uCoordOnCeZ * 2) / (NumVeWDepth - 1);
                        vCoordDistLR = (1f - vCoordOnCeZ * 2) / (NumVeVHeght - 1);

                        for (k = 0; k < NumVeWDepth; k++)
                        {
                            for (j = 0; j < NumVeVHeght; j++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + k * uCoordDistLR;
                                vCoord[vCount++] = vCoordOnCeZ + j * vCoordDistLR;
                            }
                        }

                        for (k = 0; k < NumVeWDepth; k++)
                        {
                            for (j = 0; j < NumVeVHeght; j++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + k * uCoordDistLR;
                                vCoord[vCount++] = vCoordOnCeZ + j * vCoordDistLR;
                            }
                        }
                    }
                    else
                    {
                        uCoordOnCeZ /= 3;
                        vCoordOnCeZ /= 2;
                        uCoordDistLR = (1f / 3f - uCoordOnCeZ * 2) / (NumVeWDepth - 1);
                        vCoordDistLR = (1f / 2f - vCoordOnCeZ * 2) / (NumVeVHeght - 1);
                        uCooordBaseLR = 1f / 3f;//base for u-coordinates

                        for (k = 0; k < NumVeWDepth; k++)
                        {
                            for (j = 0; j < NumVeVHeght; j++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + k * uCoordDistLR + uCooordBaseLR;
                                vCoord[vCount++] = vCoordOnCeZ + j * vCoordDistLR;
                            }
                        }
                        vCoordBaseLR = 0.5f;//base for v-coordinates

                        for (k = 0; k < NumVeWDepth; k++)
                        {
                            for (j = 0; j < NumVeVHeght; j++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + k * uCoordDistLR + uCooordBaseLR;
                                vCoord[vCount++] = vCoordOnCeZ + j * vCoordDistLR + vCoordBaseLR;
                            }
                        }
                    }
                }

                // Top and bottom
                if (paramSet.TopBottom)
                {

                    uCoordOnCeZ = (float)(bevelAngle / (paramSet.Width_Flat + (2 * bevelAngle)));
                    vCoordOnCeZ = (float)(bevelAngle / (paramSet.Depth_Flat + (2 * bevelAngle)));

                    if (paramSet.Texturable == TextureMode3D.Flat)
                    {
                        uCoordDistFB = (1 - uCoordOnCeZ * 2) / (NumVeUWidth - 1);
                        vCoordDistFB = (1 - vCoordOnCeZ * 2) / (NumVeWDepth - 1);

                        for (i = 0; i < NumVeUWidth; i++)
                        {
                            for (k = 0; k < NumVeWDepth; k++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + i * uCoordDistFB;
                                vCoord[vCount++] = vCoordOnCeZ + k * vCoordDistFB;
                            }
                        }

                        for (i = 0; i < NumVeUWidth; i++)
                        {
                            for (k = 0; k < NumVeWDepth; k++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + i * uCoordDistFB;
                                vCoord[vCount++] = vCoordOnCeZ + k * vCoordDistFB;
                            }
                        }
                    }
                    else
                    {
                        uCoordOnCeZ /= 3;
                        vCoordOnCeZ /= 2;
                        uCoordDistFB = (1f / 3f - uCoordOnCeZ * 2) / (NumVeUWidth - 1);
                        vCoordDistFB = (1f / 2f - vCoordOnCeZ * 2) / (NumVeWDepth - 1);
                        uCooordBaseTB = 2f / 3f;//base for u-coordinates

                        for (i = 0; i < NumVeUWidth; i++)
                        {
                            for (k = 0; k < NumVeWDepth; k++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + i * uCoordDistFB + uCooordBaseTB;
                                vCoord[vCount++] = vCoordOnCeZ + k * vCoordDistFB;
                            }
                        }
                        vCoordBaseTB = 0.5f;//base for v-coordinates

                        for (i = 0; i < NumVeUWidth; i++)
                        {
                            for (k = 0; k < NumVeWDepth; k++)
                            {
                                uCoord[uCount++] = uCoordOnCeZ + i * uCoordDistFB + uCooordBaseTB;
                                vCoord[vCount++] = vCoordOnCeZ + k * vCoordDistFB + vCoordBaseTB;
                            }
                        }
                    }

                }

            }

            /// <summary>
            /// Angles within e of 0, 2PI, PI/2, PI or 3PI/2 get exact results, because Math.Sin and
            /// Math.Cos return tiny non-zero values at such angles. Exact values make bevel rows
            /// that start or end on a flat face land exactly on it, with an axis-aligned normal;
            /// other angles use Math.Sin and Math.Cos.
            /// </summary>
            private static void SinCosSnap(double v, out float s, out float c)
            {
                // The tolerance is used because of numarical issues with the sin and cos functions

                if (v < e || v > VMath.TwoPI - e)
                {
                    s = 0f;
                    c = 1f;
                }
                else if (v > VMath.Pi_2 - e && v < VMath.Pi_2 + e)
                {
                    s = 1f;
                    c = 0f;
                }
                else if (v > VMath.Pi - e && v < VMath.Pi + e)
                {
                    s = 0f;
                    c = -1f;
                }
                else if (v > VMath.Pi_2 * 3 - e && v < VMath.Pi_2 * 3 + e)
                {
                    s = -1f;
                    c = 0f;
                }
                else
                {
                    s = (float)Math.Sin(v);
                    c = (float)Math.Cos(v);
                }
            }

            /// <summary>
            /// Builds the bevel strips along the X, Y and Z edges, four edges each, as quarter
            /// circles of cc.radius around the inner box edges. Each edge is split at its middle
            /// row into two half strips written one after the other, with that row in both, so each
            /// half carries its own texture coordinates; the triangle stage then indexes eight half
            /// strips per axis.
            /// </summary>
            private static unsafe void CreateCylinderVertices(VertexPNBT* verts, uint* ib, CubePS paramSet, ref CreateContext cc, int vbOffset, int ibOffset, ref ushort faceOffset)
            {
                double deltaCorner = VMath.Pi_2;
                // PI/2 over TessLevelBevel+1 steps, so the TessLevelBevel+2 rows cover exactly a
                // quarter turn; input 1 gives TessLevelBevel 3, a step of PI/8, 5 rows and
                // seamRowCount 3.
                double deltaBevel = VMath.Pi / ((paramSet.TessLevelBevel + 1) * 2);//tessLevel=1:3verticesLine, 2:5verticesLine, 3:7vertices 

                double angle = 0d;
                int i, h, w;

                int bevelTessCount = paramSet.TessLevelBevel + 2;//three vertices in one edge
                // TessLevelBevel is odd, so bevelTessCount is odd and seamRowCount is its first
                // half including the middle row: 5 rows give 3, and the second half, rows 2 to 4,
                // also has 3.
                int seamRowCount = (bevelTessCount + 1) / 2;//three vertices in one edge
                // Write position of the second half strip, one half-block (columns times
                // seamRowCount) after the first; vcPos and vnPos track the same positions in the
                // UV arrays, which therefore share this layout.
                int vbAdd2 = vbOffset;//vertices beginnig after 2.corner
                int ibCount1 = 0;

                int vcPos1 = 0;
                int vcPos2 = 0;
                int vnPos1 = 0;
                int vnPos2 = 0;

                float[] uCoord = null;
                float[] vCoord = null;
                CalculateCylinderUVs(paramSet, out uCoord, out vCoord);


                // angle starts at 2PI and drops by PI/2 per edge, so consecutive edges continue
                // the rotation around the X axis: the first sweeps from +Z (cos 1) toward -Y, the
                // next from -Y toward -Z, and so on.
                if (cc.innerW != 0)
                {
                    ibCount1 = cc.xSubDiv + 1;
                    angle = VMath.TwoPI;
                    vbAdd2 = vbOffset + ibCount1 * seamRowCount;
                    vcPos2 = ibCount1 * seamRowCount;
                    vnPos2 = ibCount1 * seamRowCount;

                    for (int c = 0; c < 4; c++)//corner
                    {

                        // Centre of each quarter circle: c 0 and 1 use innerY1, c 2 and 3 innerY0;
                        // c 1 and 2 use innerZ0, c 0 and 3 innerZ1.
                        float BaseY = ((c & 2) != 0 ? cc.innerY0 : cc.innerY1);//0-3 -> 0101
                        float BaseZ = ((c == 1 || c == 2) ? cc.innerZ0 : cc.innerZ1);//0-3 -> 0110

                        for (i = 0; i < ibCount1; i++)//horizontally
                        {
                            // First half is rows 0 to seamRowCount-1, and the second loop starts
                            // again at seamRowCount-1, so the middle row is written into both
                            // halves. The normal is the radial direction (0, sin, cos).
                            for (h = 0; h < seamRowCount; h++)
                            {
                                float sin, cos;

                                SinCosSnap(angle - h * deltaBevel, out sin, out cos);

                                verts[vbOffset++].Set(
                                    cc.innerX0 + cc.innerW * ((float)i / cc.xSubDiv),
                                    BaseY + cc.radius * sin,
                                    BaseZ + cc.radius * cos,
                                    0, (float)sin, (float)cos, uCoord[vcPos1++], vCoord[vnPos1++], 0f, 0f, 0f, 1f
                                    );
                            }

                            for (w = seamRowCount - 1; w < bevelTessCount; w++)
                            {
                                float sin, cos;

                                SinCosSnap(angle - w * deltaBevel, out sin, out cos);


                                verts[vbAdd2++].Set(
                                    cc.innerX0 + cc.innerW * ((float)i / cc.xSubDiv),
                                    BaseY + cc.radius * sin,
                                    BaseZ + cc.radius * cos,
                                    0, (float)sin, (float)cos, uCoord[vcPos2++], vCoord[vnPos2++], 0f, 0f, 0f, 1f
                                    );
                            }

                        }
                        // The next edge's first half starts right after this edge's second half,
                        // and its second half one half-block later.
                        vbOffset = vbAdd2;
                        vbAdd2 = vbAdd2 + ibCount1 * seamRowCount;
                        vcPos1 = vcPos2;
                        vcPos2 = vcPos2 + ibCount1 * seamRowCount;
                        vnPos1 = vnPos2;
                        vnPos2 = vnPos2 + ibCount1 * seamRowCount;

                        angle -= deltaCorner;
                    }
                    vbAdd2 -= ibCount1 * seamRowCount;//delete the last loop increment to get the correct value
                    vcPos2 -= ibCount1 * seamRowCount;
                    vnPos2 -= ibCount1 * seamRowCount;
                }

                if (cc.innerH != 0)
                {
                    ibCount1 = cc.ySubDiv + 1;
                    angle = VMath.TwoPI;
                    // Continues from the end of the previous axis, or from the stage start if
                    // there was none: vbOffset is already there and vbAdd2 moves one half-block
                    // ahead using this axis's column count.
                    vbAdd2 = vbAdd2 + ibCount1 * seamRowCount;
                    vcPos2 = vcPos2 + ibCount1 * seamRowCount;
                    vnPos2 = vnPos2 + ibCount1 * seamRowCount;

                    for (int c = 0; c < 4; c++)//corner
                    {

                        float BaseX = ((c & 2) != 0) ? cc.innerX1 : cc.innerX0;//0-3 -> 0011
                        float BaseZ = (c == 1 || c == 2) ? cc.innerZ0 : cc.innerZ1;//0-3 -> 0110

                        for (i = 0; i < ibCount1; i++)
                        {
                            for (h = 0; h < seamRowCount; h++)
                            {
                                float sin, cos;

                                SinCosSnap(angle - h * deltaBevel, out sin, out cos);

                                // Columns run along y from innerY0 + innerH down to innerY0
                                // (ySubDiv - i); sin drives x and cos drives z.
                                verts[vbOffset++].Set(
                                    BaseX + cc.radius * sin,
                                    cc.innerY0 + cc.innerH * ((float)(cc.ySubDiv - i) / cc.ySubDiv),
                                    BaseZ + cc.radius * cos,
                                    (float)sin, 0, (float)cos, uCoord[vcPos1++], vCoord[vnPos1++], 0f, 0f, 0f, 1f
                                    );
                            }

                            for (w = seamRowCount - 1; w < bevelTessCount; w++)
                            {
                                float sin, cos;

                                SinCosSnap(angle - w * deltaBevel, out sin, out cos);

                                verts[vbAdd2++].Set(
                                    BaseX + cc.radius * sin,
                                    cc.innerY0 + cc.innerH * ((float)(cc.ySubDiv - i) / cc.ySubDiv),
                                    BaseZ + cc.radius * cos,
                                    (float)sin, 0, (float)cos, uCoord[vcPos2++], vCoord[vnPos2++], 0f, 0f, 0f, 1f
                                    );
                            }

                        }
                        vbOffset = vbAdd2;
                        vbAdd2 = vbAdd2 + ibCount1 * seamRowCount;
                        vcPos1 = vcPos2;
                        vcPos2 = vcPos2 + ibCount1 * seamRowCount;
                        vnPos1 = vnPos2;
                        vnPos2 = vnPos2 + ibCount1 * seamRowCount;

                        angle -= deltaCorner;
                    }
                    vbAdd2 -= ibCount1 * seamRowCount;//delete the last loop increment to get the correct value
                    vcPos2 -= ibCount1 * seamRowCount;
                    vnPos2 -= ibCount1 * seamRowCount;
                }

                if (cc.innerD != 0)
                {
                    // TessLevelZ+2 columns per Z edge, the count Update reserves for them.
                    ibCount1 = paramSet.TessLevelZ + 2;
                    angle = VMath.TwoPI;
                    vbAdd2 = vbAdd2 + ibCount1 * seamRowCount;
                    vcPos2 = vcPos2 + ibCount1 * seamRowCount;
                    vnPos2 = vnPos2 + ibCount1 * seamRowCount;

                    for (int c = 0; c < 4; c++)//corner
                    {

                        float BaseX = ((c & 2) != 0) ? cc.innerX1 : cc.innerX0;//0-3 -> 0101
                        float BaseY = (c == 1 || c == 2) ? cc.innerY1 : cc.innerY0;//0-3 -> 0110

                        for (i = 0; i < ibCount1; i++)
                        {
                            for (h = 0; h < seamRowCount; h++)
                            {
                                float sin, cos;

                                SinCosSnap(angle - h * deltaBevel, out sin, out cos);

                                // Here sin drives x and cos y, so the first edge starts pointing
                                // +Y and turns toward -X.
                                verts[vbOffset++].Set(
                                    BaseX + cc.radius * sin,
                                    BaseY + cc.radius * cos,
                                    cc.innerZ0 + cc.innerD * ((float)i / cc.zSubDiv),
                                    (float)sin, (float)cos, 0, uCoord[vcPos1++], vCoord[vnPos1++], 0f, 0f, 0f, 1f
                                    );
                            }

                            for (w = seamRowCount - 1; w < bevelTessCount; w++)
                            {
                                float sin, cos;

                                SinCosSnap(angle - w * deltaBevel, out sin, out cos);

                                verts[vbAdd2++].Set(
                                    BaseX + cc.radius * sin,
                                    BaseY + cc.radius * cos,
                                    cc.innerZ0 + cc.innerD * ((float)i / cc.zSubDiv),
                                    (float)sin, (float)cos, 0, uCoord[vcPos2++], vCoord[vnPos2++], 0f, 0f, 0f, 1f
                                    );
                            }

                        }
                        vbOffset = vbAdd2;
                        vbAdd2 = vbAdd2 + ibCount1 * seamRowCount;
                        vcPos1 = vcPos2;
                        vcPos2 = vcPos2 + ibCount1 * seamRowCount;
                        vnPos1 = vnPos2;
                        vnPos2 = vnPos2 + ibCount1 * seamRowCount;

                        angle -= deltaCorner;
                    }
                }

                // Triangle definition

                int faceCount = ibOffset;//for static mesh
                ushort[] indic = new ushort[paramSet.NumFaceCyl * 3];//3 vertices for each triangle
                int numBevelCorner = 4;

                int max_t_delta_loop_bevel_tess_x = paramSet.TessLevelBevel;
                // Cells across a half strip: (TessLevelBevel-1)/2, so CreateFaces' column length
                // of this plus 2 equals seamRowCount; TessLevelBevel 3 gives 1 and columns of 3.
                // Index writing starts at ibOffset, after the flat box's indices.
                max_t_delta_loop_bevel_tess_x = (paramSet.TessLevelBevel - 1) / 2;

                // Eight half strips per axis, two for each of the four edges, in the order they
                // were written.
                numBevelCorner = 8;

                // X and Z strips use counterClockWise true; Y strips run with y reversed, which
                // mirrors their grid, and take the opposite flag.
                if (cc.innerW != 0)
                {
                    for (int c = 0; c < numBevelCorner; c++)//Corners
                    {
                        // Each call adds the half strip's (TessLevelX+2)*seamRowCount vertices to
                        // faceOffset, keeping it level with the vertex layout built above.
                        faceOffset += CreateFaces(ib, paramSet, faceOffset, ref faceCount, paramSet.TessLevelX, max_t_delta_loop_bevel_tess_x, true);
                    }
                }

                if (cc.innerH != 0)
                {
                    for (int c = 0; c < numBevelCorner; c++)//Corners
                    {
                        faceOffset += CreateFaces(ib, paramSet, faceOffset, ref faceCount, paramSet.TessLevelY, max_t_delta_loop_bevel_tess_x, false);
                    }
                }

                if (cc.innerD != 0)
                {

                    for (int c = 0; c < numBevelCorner; c++)//Corners
                    {
                        faceOffset += CreateFaces(ib, paramSet, faceOffset, ref faceCount, paramSet.TessLevelZ, max_t_delta_loop_bevel_tess_x, true);
                    }
                }
            }
        }
    }
}
