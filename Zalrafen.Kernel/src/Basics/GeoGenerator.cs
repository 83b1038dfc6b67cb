/*
 * Builds flat rectangle and rounded-rectangle meshes as engine resources. Each shape has a
 * value-type parameter set that is passed in as a ValueType and a stateless singleton generator
 * that reads it. GenerateResource first runs Update on its copy of the parameters to get vertex
 * and face counts, then reuses the given VResMesh or creates one. It opens the mesh's
 * GeometryHandle with BeginLoad, writes vertices, 32-bit indices and one subset through raw
 * pointers, and finishes with EndLoad. It then hands the handle and its bounding corners to
 * SetGeo. Exceptions thrown inside that block are logged and the mesh is still returned.
 */
using System;
using SlimDX;

using Zalrafen.Kernel.Engine;
using static Zalrafen.Kernel.Tools.PerfMon;

using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    static public partial class GeoGenerator
    {
        #region Rectangle
        /// <summary>
        /// Parameter set for a flat rectangle made of a regular grid of vertices; generators
        /// receive it by value, so each one works on its own copy.
        /// </summary>
        public struct RectanglePS : IResourcePSName
        {
            public float Width;
            public float Height;
            public VAlignmentX hAlign;
            public VAlignmentY vAlign;
            /// <summary>
            /// Number of inner vertex columns; the grid has TessLevelX + 2 columns, so the value 1
            /// gives three columns and two quads across.
            /// </summary>
            public UInt16 TessLevelX;
            public UInt16 TessLevelY;

            /// <summary>
            /// Zero until Update runs; Equals and GetHashCode ignore both counts.
            /// </summary>
            internal int NumVerts;
            internal int NumFaces;

            /// <summary>
            /// The simple 1 x 1 rectangle parameter set (tesselation 1x1)
            /// </summary>
            static public readonly RectanglePS SimpleRect = new RectanglePS(1, 1,
                VAlignmentX.Center, VAlignmentY.Center,
                1, 1);

            /// <summary>
            /// The counts start at zero, so Update must run before they are read.
            /// </summary>
            public RectanglePS(float width, float height,
                VAlignmentX hAlign, VAlignmentY vAlign,
                UInt16 tessLevelX, UInt16 tessLevelY)
            {
                this.Width = width;
                this.Height = height;
                this.hAlign = hAlign;
                this.vAlign = vAlign;
                this.TessLevelX = tessLevelX;
                this.TessLevelY = tessLevelY;

                this.NumVerts = 0;
                this.NumFaces = 0;
            }

            /// <summary>
            /// Derives the grid size from the tessellation levels; for 1x1 that is 3 * 3 = 9
            /// vertices and 2 * 2 * 2 = 8 triangles. It throws when either count reaches 0xffff,
            /// and faces reach it first: 181x181 gives 182 * 182 * 2 = 66248 faces, while 180x180
            /// gives 65522 and passes.
            /// </summary>
            internal void Update()
            {
                NumVerts = (TessLevelX + 2) * (TessLevelY + 2);
                NumFaces = (TessLevelX + 1) * (TessLevelY + 1) * 2;

                if (NumFaces >= 0xffff || NumVerts >= 0xffff)
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
            }

            public override string ToString()
            {
                return String.Format("PS Rectangle: Size {0}x{1} Align {2}x{3} Tess {4}x{5}",
                    Width, Height,
                    hAlign, vAlign,
                    TessLevelX, TessLevelY);
            }

            /// <summary>
            /// Compares the six public parameters with exact float equality; two sets that differ
            /// only in their cached counts are equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is RectanglePS)) return false;
                RectanglePS o = (RectanglePS)obj;
                return
                    o.Width == this.Width &&
                    o.Height == this.Height &&
                    o.hAlign == this.hAlign &&
                    o.vAlign == this.vAlign &&
                    o.TessLevelX == this.TessLevelX &&
                    o.TessLevelY == this.TessLevelY;
            }

            /// <summary>
            /// Mixes only Width, Height and TessLevelX, so sets that Equals treats as equal always
            /// share a hash. For example, Width 2, Height 3 and TessLevelX 1 give (int)203 + 5000 =
            /// 5203.
            /// </summary>
            public override int GetHashCode()
            {
                return
                    (int) (Width * 100 + Height) +
                    TessLevelX * 5000;
            }

            /// <summary>
            /// Only the size appears in the name, so sets that differ in alignment or tessellation
            /// give the same string.
            /// </summary>
            public string GetResourcePSName()
            {
                return String.Format("Rectangle {0} x {1}", Width, Height);
            }
        }

        /// <summary>
        /// Stateless generator; the private constructor leaves SINGLETON as the only instance.
        /// </summary>
        public class RectangleRG : IResourceGenerator
        {
            private RectangleRG() { }
            static public readonly RectangleRG SINGLETON = new RectangleRG();

            /// <summary>
            /// The cast and Update run before the try block, so a wrong parameter type or an
            /// over-limit tessellation throws to the caller. Errors raised while loading are
            /// logged, and the mesh is returned anyway.
            /// </summary>
            public VResource GenerateResource(Kernel.CModel.IVComponent creator,
                VResourceManager manager, VResource reuse,
                ValueType parameterSet, VDevice device)
            {
                RectanglePS p = (RectanglePS)parameterSet;

                // Runs on the local copy p; the caller's parameter set keeps its zero counts.
                p.Update();

                // These corners stay at Vector3Ex.Empty if CreateGeo returns before filling the
                // buffers.
                SlimDX.Vector3 bbc1 = Vector3Ex.Empty;
                SlimDX.Vector3 bbc2 = Vector3Ex.Empty;

                // A passed-in VResMesh is refilled in place; any other reuse object, or null,
                // leads to a fresh mesh.
                VResMesh g = reuse is VResMesh ? reuse as VResMesh : new VResMesh(manager, device);

                try
                {
                    GeometryHandle h = g.GetGeo();

                    this.CreateGeo(p, h, out bbc1, out bbc2);

                    g.SetGeo(h, bbc1, bbc2, false);
                }
                catch(Exception)
                {
                    Zalrafen.Kernel.VLog.Error(SR.Mesh_Module, SR.E20076, Kernel.VPopup.Never);
                }

                return g;
            }

            /// <summary>
            /// Fills geo from the parameter set and returns the min and max bounding corners. It
            /// calls Update itself, so it also works when called without GenerateResource.
            /// </summary>
            internal unsafe void CreateGeo(RectanglePS paramSet,
                GeometryHandle geo,
                out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2)
            {
                bbc1 = Vector3Ex.Empty;
                bbc2 = Vector3Ex.Empty;

                paramSet.Update();

                // With non-positive counts nothing is loaded, the handle keeps its previous
                // contents and the corners stay Empty.
                if (paramSet.NumVerts <= 0 || paramSet.NumFaces <= 0)
                    return;

                VertexFormat vertexFormat = VertexFormat.Pos3 | VertexFormat.Normal | VertexFormat.Tex0;
                
                GeometryPara para = new GeometryPara();
                para.UpdatePattern = BufferUpdatePattern.WriteOnly;                
                para.Flags = GeometryParaFlags.IndexLonger | GeometryParaFlags.VertexLegacy | GeometryParaFlags.PositionLegacy | GeometryParaFlags.ShouldCacheVertexOfMesh | GeometryParaFlags.ShouldCacheIndexOfMesh;
                para.Topology = Topology.TriangleList;
                para.VertexFormat = vertexFormat;
                para.IndexFormat = IndexFormat.UInt32;
                para.VertexCount = paramSet.NumVerts;
                // A triangle list needs three indices per face, so 8 faces need 24 indices.
                para.IndexCount = paramSet.NumFaces * 3;
                para.SubsetCount = 1;

                Zalrafen.Kernel.Engine.VertexPNBT* vptr;
                UInt32* iptr;
                GeometrySubset* geoSubset;

                // BeginLoad supplies pointers to buffers sized by para.VertexCount and
                // para.IndexCount, and the two fill methods write exactly that many entries.
                geo.BeginLoad(ref para, (void**)&vptr, (void**)&iptr, &geoSubset);
                try
                {
                    FillVertexBuffer(vptr, paramSet, out bbc1, out bbc2);
                    FillIndexBuffer(iptr, paramSet);

                    // A single subset spans every vertex and every index.
                    geoSubset->IndexFirst = 0;
                    geoSubset->IndexCount = para.IndexCount;
                    geoSubset->VertexFirst = 0;
                    geoSubset->VertexCount = para.VertexCount;
                }
                catch
                {
                    // The exception is not rethrown, and EndLoad below still runs after the
                    // cancel.
                    geo.CancelLoad();
                }
                
                geo.EndLoad(-1, -1, -1);
            }

            /// <summary>
            /// Generated geometry is placed in the managed memory pool.
            /// </summary>
            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.Managed; }
            }

            public Token PerformanceToken
            {
                get { return VResourceManager.VResGeometryToken; }
            }

            /// <summary>
            /// Writes the grid column by column: the outer loop walks X and the inner loop walks Y,
            /// so the vertex at (idvX, idvY) sits at index idvX * ysteps + idvY. FillIndexBuffer
            /// depends on this order.
            /// </summary>
            static private unsafe void FillVertexBuffer(Zalrafen.Kernel.Engine.VertexPNBT* verts, RectanglePS paramSet, out SlimDX.Vector3 bbc1, out SlimDX.Vector3 bbc2)
            {
                int idvX;
                int idvY;
                Int32 viset = 0;
                // start at 0 for left and top
                float xo = 0, yo = 0; 

                int xsteps = paramSet.TessLevelX + 2;
                int ysteps = paramSet.TessLevelY + 2;

                // ystep is negative, so rows run downward from yo to yo - Height. With Width 2,
                // Height 1 and tess 1x1, xstep is 1 and ystep is -0.5.
                float xstep = paramSet.Width / (xsteps - 1);
                float ystep = -paramSet.Height / (ysteps - 1);


                // Unmatched alignment values leave xo at 0, so the rectangle then spans 0 to
                // +Width; Right shifts it to -Width..0 and Center to -Width/2..Width/2.
                switch (paramSet.hAlign)
                {
                    case VAlignmentX.Right:
                        xo = -paramSet.Width;
                        break;
                    case VAlignmentX.Center:
                        xo = -paramSet.Width / 2.0f;
                        break;
                }

                // The y offset sets the top edge: 0 by default, Height/2 for Center and Height for
                // Bottom, so Bottom places the lower edge at y = 0.
                switch (paramSet.vAlign)
                {
                    case VAlignmentY.Center:
                        yo = paramSet.Height / 2.0f;
                        break;
                    case VAlignmentY.Bottom:
                        yo = paramSet.Height;
                        break;
                }

                // bbc1 is the minimum corner and bbc2 the maximum, both at z = 0. For 2x1 centered
                // they are (-1, -0.5, 0) and (1, 0.5, 0).
                bbc1 = new SlimDX.Vector3(xo, -paramSet.Height + yo, 0);
                bbc2 = new SlimDX.Vector3(paramSet.Width + xo, yo, 0);


                // Every normal is (0, 0, -1). Texture u runs from 0 at the left edge to 1 at the
                // right, and v runs from 0 at the top to 1 at the bottom.
                for (idvX = 0; idvX < xsteps; idvX++)
                    for (idvY = 0; idvY < ysteps; idvY++)
                        verts[viset++].Set(
                            idvX * xstep + xo, idvY * ystep + yo, 0, 0, 0, -1,
                            (idvX * xstep) / paramSet.Width, (idvY * -ystep) / paramSet.Height, 0, 0, 0, 1);
            }

            /// <summary>
            /// Emits two triangles per grid quad, walking the quads in the same column-major order
            /// as the vertices.
            /// </summary>
            static private unsafe void FillIndexBuffer(UInt32* indices, RectanglePS paramSet)
            {
                // Layout of the 4 vertices of the first quad
                // relative to vertices of the quads below
                // used to calculate index positions
                ushort[] relPosFirstQuad = new ushort[]{
                    0, (ushort)(2 + paramSet.TessLevelY), 1,
                    1, (ushort)(2 + paramSet.TessLevelY), (ushort)(3 + paramSet.TessLevelY),
                };


                int idvX, idvY;
                Int32 miset = 0;
                // Index of the current quad's first vertex. Update has already kept the vertex
                // count below 0xffff, so it fits in a UInt16.
                UInt16 vertexpm = 0;
                int xquads = paramSet.TessLevelX + 1;
                int yquads = paramSet.TessLevelY + 1;

                for (idvX = 0; idvX < xquads; idvX++)
                {
                    for (idvY = 0; idvY < yquads; idvY++)
                    {
                        indices[miset++] = (UInt32)relPosFirstQuad[0] + (UInt32)vertexpm;
                        indices[miset++] = (UInt32)relPosFirstQuad[1] + (UInt32)vertexpm;
                        indices[miset++] = (UInt32)relPosFirstQuad[2] + (UInt32)vertexpm;
                        indices[miset++] = (UInt32)relPosFirstQuad[3] + (UInt32)vertexpm;
                        indices[miset++] = (UInt32)relPosFirstQuad[4] + (UInt32)vertexpm;
                        indices[miset++] = (UInt32)relPosFirstQuad[5] + (UInt32)vertexpm;

                        // Moves down one quad within the column.
                        vertexpm++;
                    }
                    // Skips the column's last vertex, which has no quad below it. For 1x1 the
                    // stride is 3, the quads start at 0, 1, 3 and 4, and 24 indices are written in
                    // all.
                    vertexpm++;
                }
            }
        }
        #endregion


        #region Rounded Rectangle


        /// <summary>
        /// Parameter set for a rectangle whose corners can each be rounded separately. The rounding
        /// radius, its alignment, the corner tessellation, the texture mode and whether the middle
        /// is filled all feed into Update's counts.
        /// </summary>
        public struct RoundedRectanglePS : IResourcePSName
        {
            public float Width;
            public float Height;
            public VAlignmentX hAlign;
            public VAlignmentY vAlign;
            public bool RoundedTopLeft;
            public bool RoundedBottomLeft;
            public bool RoundedTopRight;
            public bool RoundedBottomRight;
            public float RoundedSize;
            public RoundedAlignmentTypes RoundedAlignment;
            public UInt16 TessLevelX;
            public UInt16 TessLevelY;
            public UInt16 TessLevelRoundness;
            public TextureModeRR Texturable;
            /// <summary>
            /// When false, the inner area gets no triangles; only the corner pieces and edge strips
            /// are counted.
            /// </summary>
            public bool SubsetFilled;

            internal int NumVerts;
            internal int NumFaces;

            /// <summary>
            /// A NaN width or height is replaced by 0; RoundedSize is stored as given.
            /// </summary>
            public RoundedRectanglePS(float width, float height,
                VAlignmentX hAlign, VAlignmentY vAlign,
                UInt16 tessLevelX, UInt16 tessLevelY, UInt16 tessLevelRoundness, TextureModeRR texturable, bool subsetFilled,
                bool roundedTopLeft, bool roundedBottomLeft, bool roundedTopRight, bool roundedBottomRight, float roundedSize, RoundedAlignmentTypes roundedAlignment)
            {
                if (float.IsNaN(width))
                    width = 0;
                if (float.IsNaN(height))
                    height = 0;

                this.Width = width;
                this.Height = height;
                this.hAlign = hAlign;
                this.vAlign = vAlign;

                this.TessLevelX = tessLevelX;
                this.TessLevelY = tessLevelY;
                this.TessLevelRoundness = tessLevelRoundness;
                this.Texturable = texturable;
                this.SubsetFilled = subsetFilled;
                this.RoundedTopLeft = roundedTopLeft;
                this.RoundedBottomLeft = roundedBottomLeft;
                this.RoundedTopRight = roundedTopRight;
                this.RoundedBottomRight = roundedBottomRight;
                this.RoundedSize = roundedSize;
                this.RoundedAlignment = roundedAlignment;

                this.NumVerts = 0;
                this.NumFaces = 0;
            }

            /// <summary>
            /// Compares all fifteen public parameters exactly and ignores the cached counts.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is RoundedRectanglePS))
                    return false;

                RoundedRectanglePS o = (RoundedRectanglePS)obj;
                return
                    o.Width == this.Width &&
                    o.Height == this.Height &&
                    o.hAlign == this.hAlign &&
                    o.vAlign == this.vAlign &&
                    o.TessLevelX == this.TessLevelX &&
                    o.TessLevelY == this.TessLevelY &&
                    o.TessLevelRoundness == this.TessLevelRoundness &&
                    o.RoundedTopLeft == this.RoundedTopLeft &&
                    o.RoundedBottomLeft == this.RoundedBottomLeft &&
                    o.RoundedTopRight == this.RoundedTopRight &&
                    o.RoundedBottomRight == this.RoundedBottomRight &&
                    o.RoundedSize == this.RoundedSize &&
                    o.RoundedAlignment == this.RoundedAlignment &&
                    o.Texturable == this.Texturable &&
                    o.SubsetFilled == this.SubsetFilled
                ;
            }

            /// <summary>
            /// Uses only Width, Height, TessLevelX and RoundedSize, which still keeps the hash
            /// consistent with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return
                    (int)(Width * 100 + Height) +
                    TessLevelX * 1000 +
                    (int)(RoundedSize * 10000)
                ;
            }

            public override string ToString()
            {
                return string.Format("PS Rounded Rectangle: Size {0}x{1} Align {2}x{3} Tess {4}x{5}x{6} Tex {7} Corners {8},{9},{10},{11} ({12},{13})",
                    Width, Height,
                    hAlign, vAlign,
                    TessLevelX, TessLevelY, TessLevelRoundness,
                    Texturable,
                    RoundedTopLeft, RoundedBottomLeft, RoundedTopRight, RoundedBottomRight,
                    RoundedSize, SubsetFilled
                    );
            }

            /// <summary>
            /// As with RectanglePS, only the size appears in the name.
            /// </summary>
            public string GetResourcePSName()
            {
                return string.Format("Rounded Rectangle {0} x {1}", Width, Height);
            }

            /// <summary>
            /// Computes the effective size and the clamped radius roundedMax. Center and Outer grow
            /// both sides by 2 * RoundedSize, while other alignments keep the given size. For Width
            /// 10, Height 4 and RoundedSize 3, roundedMax is min(3, 2) = 2 for other alignments, 3
            /// for Outer (size 16x10), and min(6, 5) = 5 for Center.
            /// </summary>
            internal void Update()
            {
                float roundedMax = Math.Min(RoundedSize, Math.Min(Width / 2, Height / 2));
                float height = Height;
                float width = Width;
                if (RoundedAlignment == RoundedAlignmentTypes.Center)
                {
                    height += RoundedSize * 2;
                    width += RoundedSize * 2;
                    roundedMax = Math.Min(RoundedSize * 2, Math.Min(width / 2, height / 2));
                }
                else if (RoundedAlignment == RoundedAlignmentTypes.Outer)
                {
                    height += RoundedSize * 2;
                    width += RoundedSize * 2;
                    roundedMax = Math.Min(RoundedSize, Math.Min(width / 2, height / 2));
                }

                // An empty or inverted effective size produces no geometry.
                if (width <= 0 || height <= 0)
                {
                    NumVerts = 0;
                    NumFaces = 0;
                }
                else if (RoundedSize <= 0)
                {
                    // Without rounding the shape is a plain RectanglePS-style grid, but only when
                    // the middle is filled; otherwise both counts stay zero.
                    if (SubsetFilled)
                    {
                        NumVerts = (TessLevelX + 2) * (TessLevelY + 2);
                        NumFaces = (TessLevelX + 1) * (TessLevelY + 1) * 2;
                    }
                    else
                    {
                        NumVerts = 0;
                        NumFaces = 0;
                    }
                }
                else
                {
                    NumVerts = 0;
                    NumFaces = 0;

                    // Tessellation steps per unit length, taking the denser axis. Width 10 with
                    // TessLevelX 5 gives 0.5, and Height 4 with TessLevelY 4 raises it to 1.
                    float texScale = 0.0f;
                    if (TessLevelX > 0 && width > 0)
                        texScale = TessLevelX / width;
                    if (TessLevelY > 0 && height > 0)
                        texScale = Math.Max(texScale, TessLevelY / height);


                    // Wrap mode uses TessLevelRoundness directly; other modes scale the radius by
                    // texScale so the corners match the body density, for example floor(2 * 1) =
                    // 2.
                    int rTessX = (Texturable == TextureModeRR.Wrap) ? TessLevelRoundness : (int)Math.Max(0, Math.Floor(roundedMax * texScale));
                    // Gives the straight middle span a share of the tessellation proportional to
                    // its length. Width 10 with roundedMax 2 gives ceil(0.6 * 5) = 3, while Height
                    // 4 gives ceil(0) = 0.
                    int middleTessX = (int)Math.Max(0, Math.Ceiling(((width - (2 * roundedMax)) / width) * TessLevelX));
                    int middleTessY = (int)Math.Max(0, Math.Ceiling(((height - (2 * roundedMax)) / height) * TessLevelY));


                    // Always odd: rTessX of 2 or 3 gives 3, and 0 gives 1.
                    int rTessXOdd = (rTessX / 2) * 2 + 1;
                    float middleWidth = width - (2 * roundedMax);
                    float middleHeight = height - (2 * roundedMax);

                    // Each corner adds a rounded fan grid of (2 + TessLevelRoundness) by (2 +
                    // rTessX) vertices when that corner is rounded. Otherwise it adds a square
                    // patch, which uses rTessXOdd in Wrap mode. With TessLevelRoundness 4 and
                    // rTessX 2, a rounded corner adds 24 vertices and 25 faces.
                    if (RoundedTopLeft)
                    {
                        NumVerts += (2 + TessLevelRoundness) * (2 + rTessX);
                        NumFaces += (1 + TessLevelRoundness) * (1 + 2 * rTessX);
                    }
                    else if (Texturable == TextureModeRR.Wrap)
                    {
                        NumVerts += (2 + rTessX) * (2 + rTessXOdd);
                        NumFaces += (1 + rTessXOdd) * (1 + 2 * rTessX);
                    }
                    else
                    {
                        NumVerts += (rTessX + 2) * (rTessX + 2);
                        NumFaces += (1 + rTessX) * (1 + rTessX) * 2;
                    }
                    // Same three-way choice for the bottom-left corner.
                    if (RoundedBottomLeft)
                    {
                        NumVerts += (2 + TessLevelRoundness) * (2 + rTessX);
                        NumFaces += (1 + TessLevelRoundness) * (1 + 2 * rTessX);
                    }
                    else if (Texturable == TextureModeRR.Wrap)
                    {
                        NumVerts += (2 + rTessX) * (2 + rTessXOdd);
                        NumFaces += (1 + rTessXOdd) * (1 + 2 * rTessX);
                    }
                    else
                    {
                        NumVerts += (rTessX + 2) * (rTessX + 2);
                        NumFaces += (1 + rTessX) * (1 + rTessX) * 2;
                    }
                    // Same three-way choice for the top-right corner.
                    if (RoundedTopRight)
                    {
                        NumVerts += (2 + TessLevelRoundness) * (2 + rTessX);
                        NumFaces += (1 + TessLevelRoundness) * (1 + 2 * rTessX);
                    }
                    else if (Texturable == TextureModeRR.Wrap)
                    {
                        NumVerts += (2 + rTessX) * (2 + rTessXOdd);
                        NumFaces += (1 + rTessXOdd) * (1 + 2 * rTessX);
                    }
                    else
                    {
                        NumVerts += (rTessX + 2) * (rTessX + 2);
                        NumFaces += (1 + rTessX) * (1 + rTessX) * 2;
                    }
                    // Same three-way choice for the bottom-right corner.
                    if (RoundedBottomRight)
                    {
                        NumVerts += (2 + TessLevelRoundness) * (2 + rTessX);
                        NumFaces += (1 + TessLevelRoundness) * (1 + 2 * rTessX);
                    }
                    else if (Texturable == TextureModeRR.Wrap)
                    {
                        NumVerts += (2 + rTessX) * (2 + rTessXOdd);
                        NumFaces += (1 + rTessXOdd) * (1 + 2 * rTessX);
                    }
                    else
                    {
                        NumVerts += (rTessX + 2) * (rTessX + 2);
                        NumFaces += (1 + rTessX) * (1 + rTessX) * 2;
                    }

                    // The middle grid is counted only when it is requested and has positive extent
                    // on both axes.
                    if (SubsetFilled)
                    {
                        if (middleWidth > 0 && middleHeight > 0)
                        {
                            NumVerts += (middleTessX + 2) * (middleTessY + 2);
                            NumFaces += (middleTessX + 1) * (middleTessY + 1) * 2;
                        }
                    }

                    // Two strips span middleWidth, each rTessX + 2 vertices deep, with two
                    // triangles per quad; they are skipped when the corners consume the whole
                    // width.
                    if (middleWidth > 0)
                    {
                        NumVerts += 2 * ((middleTessX + 2) * (rTessX + 2));
                        NumFaces += 4 * ((middleTessX + 1) * (rTessX + 1));
                    }
                    // The matching pair of strips spans middleHeight.
                    if (middleHeight > 0)
                    {
                        NumVerts += 2 * ((middleTessY + 2) * (rTessX + 2));
                        NumFaces += 4 * ((middleTessY + 1) * (rTessX + 1));
                    }
                }

                // Uses the same 0xffff limit as RectanglePS, applied to the combined totals.
                if (NumFaces >= 0xffff || NumVerts >= 0xffff)
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
            }
        }

        public partial class RoundedRectangleRG : IResourceGenerator
        {
            /// <summary>
            /// The private constructor leaves SINGLETON as the only instance.
            /// </summary>
            private RoundedRectangleRG() { }

            /// <summary>
            ///  The singletone Rounded Rectangle RG
            /// </summary>
            static public readonly RoundedRectangleRG SINGLETON = new RoundedRectangleRG();

            /// <summary>
            /// Does the load inline rather than through a CreateGeo helper. As in RectangleRG, the
            /// cast and Update sit outside the try block, so their exceptions reach the caller.
            /// </summary>
            public unsafe VResource GenerateResource(Kernel.CModel.IVComponent creator,
                VResourceManager manager,
                VResource reuse,
                ValueType parameterSet,
                VDevice device)
            {
                RoundedRectanglePS p = (RoundedRectanglePS)parameterSet;

                p.Update();

                SlimDX.Vector3 bbc1 = Vector3Ex.Empty;
                SlimDX.Vector3 bbc2 = Vector3Ex.Empty;

                VResMesh g = reuse is VResMesh ? reuse as VResMesh : new VResMesh(manager, device);

                try
                {
                    GeometryHandle h = g.GetGeo();

                    // With zero counts, BeginLoad is skipped and SetGeo below still runs with
                    // Empty corners.
                    if (p.NumVerts > 0 && p.NumFaces > 0)
                    {

                        VertexFormat vertexFormat = VertexFormat.Pos3 | VertexFormat.Normal | VertexFormat.Tex0;

                        GeometryPara para = new GeometryPara();
                        para.UpdatePattern = BufferUpdatePattern.WriteOnly;
                        para.Flags = GeometryParaFlags.IndexLonger | GeometryParaFlags.VertexLegacy | GeometryParaFlags.PositionLegacy | GeometryParaFlags.ShouldCacheVertexOfMesh | GeometryParaFlags.ShouldCacheIndexOfMesh;
                        para.Topology = Topology.TriangleList;
                        para.VertexFormat = vertexFormat;
                        para.IndexFormat = IndexFormat.UInt32;
                        para.VertexCount = p.NumVerts;
                        para.IndexCount = p.NumFaces * 3;
                        para.SubsetCount = 1;

                        Zalrafen.Kernel.Engine.VertexPNBT* vptr;
                        UInt32* iptr;
                        GeometrySubset* geoSubset;

                        // BeginLoad sizes the buffers from the counts Update produced, so the fill
                        // routine must write exactly NumVerts vertices and NumFaces * 3 indices.
                        h.BeginLoad(ref para, (void**)&vptr, (void**)&iptr, &geoSubset);
                        try
                        {


                            // Writes both buffers from p and returns the bounding corners through
                            // bbc1 and bbc2.
                            FillVertexAndIndexBuffer(vptr,iptr, p, out bbc1, out bbc2);

                            geoSubset->IndexFirst = 0;
                            geoSubset->IndexCount = para.IndexCount;
                            geoSubset->VertexFirst = 0;
                            geoSubset->VertexCount = para.VertexCount;
                        }
                        catch
                        {
                            // The exception is swallowed here, and EndLoad still runs after the
                            // cancel.
                            h.CancelLoad();
                        }

                        h.EndLoad(-1, -1, -1);
                    }

                    // Runs whether or not new geometry was loaded.
                    g.SetGeo(h, bbc1, bbc2, false);
                }
                catch(Exception)
                {
                    Zalrafen.Kernel.VLog.Error(SR.Mesh_Module, SR.E20076, Kernel.VPopup.Never);
                }

                return g;
            }

            /// <summary>
            /// Generated geometry is placed in the managed memory pool, as in RectangleRG.
            /// </summary>
            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.Managed; }
            }

            public Token PerformanceToken
            {
                get { return VResourceManager.VResGeometryToken; }
            }
        }
        #endregion
    }
}
