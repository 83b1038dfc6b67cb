/*
 * Writes the triangle index list for a cylinder into a caller-supplied unmanaged buffer and
 * reports where each drawn part starts and ends. The cylinder may have a hole, bevelled edges and
 * an angular cut. FillIndexBuffer walks the parts in a fixed order: top disk, bottom disk, outer
 * hull, inner hull, bevels, then cut covers. One running vertex offset carries from part to part,
 * so the vertices these indices refer to must be laid out in the same order with the same counts.
 * When the arc wraps past zero, each part is emitted in two passes set up by GetPass1ParameterIB
 * and GetPass2ParameterIB, while the matching VB helpers give the angle ranges for the vertex
 * side.
 */
using System;
using System.Linq;

using SlimDX;


using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
	/// <summary>
	/// This class provides generator devices for several geometric surfaces.
	/// </summary>
	public static partial class GeoGenerator
	{

		#region Cylinder Generator

		/// <summary>
		/// Cylinder Resource Generator
		/// </summary>
		public partial class CylinderRG : IResourceGenerator
		{
            /// <summary>
            /// The buffer must hold every index written here, because no bound is checked. Each
            /// part is emitted only when its CylinderSubsets flag is set and its geometry exists.
            /// For each emitted part, one Range entry records the triangle totals before and after
            /// it. Every index is an offset from vertOffset, a grid base or a boundary base, and
            /// those bases advance by exactly the vertex counts each part spans.
            /// </summary>
            private static unsafe void FillIndexBuffer(uint* indices, CylinderPS paramSet, out Range[] subsetRanges)
            {
                // An out parameter must be assigned on every path; callers receive null when
                // NumFaces is zero and must handle that case.
                subsetRanges = null;
                if (paramSet.NumFaces == 0)
                    return;

                // Faces around one ring for a single-pass cylinder: the segment tessellation plus
                // three, minus the segments erased at both ends of the cut. Example: TessLevelSegm
                // 5 with erasedSegmUp 1 and erasedSegmDwn 1 gives 6 faces, so each ring row has 7
                // vertices. In two-pass mode GetPass1ParameterIB and GetPass2ParameterIB replace
                // this with a value that subtracts only one end.
                int facesPerRing = paramSet.TessLevelSegm + 3 - (paramSet.erasedSegmUp + paramSet.erasedSegmDwn);
                // Ring rows in a disk. A non-zero hole radius adds one row, and the disks below
                // then emit no centre fan.
                int ringCount = paramSet.TessLevelRing + 1;
                if (paramSet.InnerRingRadius != 0.0f)
                    ringCount++;
                // Quad bands along the hull. The hull loops run this many bands and so span
                // TessLevelLength + 2 vertex rows.
                int lenRings = paramSet.TessLevelLength + 1;

                // Strip count used for each bevel edge that is flagged in BeveledEdges; unflagged
                // edges use 2 strips instead.
                int bevelCount = paramSet.TessLevelBevel;

                // Indices written so far. Subset boundaries are derived from it as triangle
                // counts.
                int idxCount = 0;
                // First vertex of the part being emitted. Every part advances it by exactly the
                // number of vertices it spans, which is how each following part locates its own
                // vertices.
                int vertOffset = 0;

                // Fan pattern: a centre vertex plus two neighbours on the first ring row, which
                // starts facesPerRing vertices later. With facesPerRing 4, face 0 gives (0, 4, 5)
                // and face 3 gives (3, 7, 8), so every face has its own centre vertex.
                uint[] baseIndices_I = new uint[] { 0, (uint)(facesPerRing), (uint)(facesPerRing + 1) };
                // Quad pattern between a ring row and the next one, with a row stride of
                // facesPerRing + 1: (v, v+f+1, v+f+2) and (v, v+f+2, v+1). With f 4 and v 0 this
                // gives (0, 5, 6) and (0, 6, 1).
                uint[] baseIndices_O = new uint[] { 0, (uint)(facesPerRing + 1), (uint)(facesPerRing + 2), 0, (uint)(facesPerRing + 2), 1 };

                // One pass by default. It is set to two below when the arc wraps past angle zero.
                int geometryPases = 1;
                int numSubsets = 0;
                // Triangle count at the end of the previous subset, which is also where the next
                // subset begins.
                int lastSubsetIdxOffset = 0;

                // Slots are filled from the front, one per emitted part; idx counts the filled
                // ones, and the rest stay Range.Empty.
                subsetRanges = new Range[11];
                int idx = 0;
                for (int s = 0; s < subsetRanges.Length; s++)
                    subsetRanges[s] = Range.Empty;

                // Angle1 greater than Angle2 means the arc crosses zero. The VB helpers split it
                // into 0 to Angle2 and Angle1 to PIx2, and every part below is emitted once per
                // range.
                if (paramSet.Angle1 > paramSet.Angle2)
                    geometryPases = 2;

                if ((paramSet.Subsets & CylinderSubsets.Top) != 0)
                {
                    // Two-pass protocol: GetPass1ParameterIB runs at the start of the first pass
                    // and GetPass2ParameterIB at its end, so the second pass uses the values set
                    // during the first. In single-pass mode neither runs and the values from the
                    // top of the method apply. Each part's first pass resets to pass-1 values, so
                    // a part never inherits the second-pass values the previous part left behind.
                    for (int pass = 1; pass <= geometryPases; pass++)
                    {
                        if (pass < geometryPases)
                            GetPass1ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);

                        // Without a hole the centre is a fan of facesPerRing triangles. With a
                        // hole this block is skipped, and the extra ring row counted above takes
                        // its place.
                        if (paramSet.InnerRingRadius == 0.0f)
                        {
                            // Inner Ring
                            for (int face = 0; face < facesPerRing; face++)
                            {
                                indices[idxCount++] = (uint)(baseIndices_I[0] + face + vertOffset);
                                indices[idxCount++] = (uint)(baseIndices_I[1] + face + vertOffset);
                                indices[idxCount++] = (uint)(baseIndices_I[2] + face + vertOffset);
                            }
                            // Moves past the centre vertices so that vertOffset points at the
                            // first ring row.
                            vertOffset += facesPerRing;
                        }

                        // Outer Rings
                        for (int ring = 1; ring < ringCount; ring++)
                        {
                            // ringCount rows form ringCount - 1 bands, which is why the loop
                            // starts at 1. Example: facesPerRing 8 and ringCount 3 give 2 bands of
                            // 16 triangles each, plus 8 fan triangles when there is no hole.
                            for (int face = 0; face < facesPerRing; face++)
                            {
                                int vOffset = face + vertOffset;
                                indices[idxCount++] = (uint)(baseIndices_O[0] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[1] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[2] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[3] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[4] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[5] + vOffset);
                            }
                            // Advances one full row. A row has one vertex more than it has faces,
                            // because its first and last vertex are separate entries.
                            vertOffset += facesPerRing + 1;
                        }

                        // Skips the last ring row, which the final band only used as its upper
                        // edge. A disk without a hole therefore spans facesPerRing + ringCount *
                        // (facesPerRing + 1) vertices, for example 8 + 3 * 9 = 35.
                        vertOffset += facesPerRing + 1; // fan vertices...

                        if (pass < geometryPases)
                            GetPass2ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);
                    }
                    // idxCount / 3 is exact because every write above comes in groups of three.
                    subsetRanges[idx++] = new Range(lastSubsetIdxOffset, idxCount / 3);
                    lastSubsetIdxOffset = idxCount / 3;
                }

                // Bottom disk: same layout and same winding as the top disk, starting at the
                // vertex right after the top disk's last row.
                if ((paramSet.Subsets & CylinderSubsets.Bottom) != 0)
                {
                    for (int pass = 1; pass <= geometryPases; pass++)
                    {
                        if (pass < geometryPases)
                            GetPass1ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);
                        if (paramSet.InnerRingRadius == 0.0f)
                        {
                            // Inner Ring
                            for (int face = 0; face < facesPerRing; face++)
                            {
                                int vOffset = face + vertOffset;
                                indices[idxCount++] = (uint)(baseIndices_I[0] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_I[1] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_I[2] + vOffset);
                            }
                            vertOffset += facesPerRing;
                        }
                        // Outer Rings
                        for (int ring = 1; ring < ringCount; ring++)
                        {
                            for (int face = 0; face < facesPerRing; face++)
                            {
                                int vOffset = face + vertOffset;
                                indices[idxCount++] = (uint)(baseIndices_O[0] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[1] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[2] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[3] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[4] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[5] + vOffset);
                            }
                            vertOffset += facesPerRing + 1;
                        }
                        vertOffset += facesPerRing + 1; // fan vertices...
                        if (pass < geometryPases)
                            GetPass2ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);
                    }
                    subsetRanges[idx++] = new Range(lastSubsetIdxOffset, idxCount/3);
                    lastSubsetIdxOffset = idxCount/3;
                }

                // Outer hull: quad bands only, with no fan, using the same quad pattern as the
                // disk rings.
                if ((paramSet.Subsets & CylinderSubsets.OuterHull) != 0)
                {
                    for (int pass = 1; pass <= geometryPases; pass++)
                    {
                        if (pass < geometryPases)
                            GetPass1ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);

                        // Outer Rings
                        for (int ring = 0; ring < lenRings; ring++)
                        {
                            // This loop starts at 0 and runs lenRings bands, unlike the disks, so
                            // the hull has lenRings + 1 vertex rows. Example: TessLevelLength 3
                            // gives 4 bands and 5 rows.
                            for (int face = 0; face < facesPerRing; face++)
                            {
                                int vOffset = face + vertOffset;
                                indices[idxCount++] = (uint)(baseIndices_O[0] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[1] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[2] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[3] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[4] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[5] + vOffset);
                            }
                            vertOffset += facesPerRing + 1;
                        }
                        // Skips the final row, so one hull pass spans (lenRings + 1) *
                        // (facesPerRing + 1) vertices.
                        vertOffset += facesPerRing + 1; // fan vertices...
                        if (pass < geometryPases)
                            GetPass2ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);
                    }

                    subsetRanges[idx++] = new Range(lastSubsetIdxOffset, idxCount / 3);
                    lastSubsetIdxOffset = idxCount / 3;
                }

                // The inner hull is emitted only with a positive hole radius, even when the
                // InnerHull flag is set.
                if (paramSet.InnerRingRadius > 0.0f && (paramSet.Subsets & CylinderSubsets.InnerHull) != 0)
                {
                    for (int pass = 1; pass <= geometryPases; pass++)
                    {
                        if (pass < geometryPases)
                            GetPass1ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);

                        // Outer Rings
                        for (int ring = 0; ring < lenRings; ring++)
                        {
                            for (int face = 0; face < facesPerRing; face++)
                            {
                                int vOffset = face + vertOffset;
                                // Same quads as the outer hull, but the second and third index of
                                // each triangle are swapped. This reverses the winding relative to
                                // the outer hull.
                                indices[idxCount++] = (uint)(baseIndices_O[0] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[2] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[1] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[3] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[5] + vOffset);
                                indices[idxCount++] = (uint)(baseIndices_O[4] + vOffset);
                            }
                            vertOffset += facesPerRing + 1;
                        }
                        vertOffset += facesPerRing + 1; // fan vertices...
                        if (pass < geometryPases)
                            GetPass2ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);
                    }
                    subsetRanges[idx++] = new Range(lastSubsetIdxOffset, idxCount / 3);
                    lastSubsetIdxOffset = idxCount / 3;
                }

                // Requires a positive BevelRadius as well as the BevelRound flag. Up to four edges
                // follow in order: top outer, bottom outer, then top inner and bottom inner when
                // there is a hole.
                if (paramSet.BevelRadius > 0.0f && (paramSet.Subsets & CylinderSubsets.BevelRound) != 0)
                {
                    for (int pass = 1; pass <= geometryPases; pass++)
                    {
                        if (pass < geometryPases)
                            GetPass1ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);
                        // Strip count of the current edge. Each vertex column of that edge holds
                        // bevelStrips + 2 vertices.
                        int bevelStrips = 0;
                        int bevelZipOffset = 0;

                        // top outer bevel
                        if (paramSet.BeveledEdges.HasFlag(Bevels.TopOuter))
                            bevelStrips = bevelCount;
                        else
                            bevelStrips = 2;

                        // Split point of each column. Example: bevelStrips 4 gives 2, so the first
                        // half uses column vertices 0 to 2 and, after the skip below, the second
                        // half uses 3 to 5. No triangle joins vertices 2 and 3, so each column
                        // forms two separate strips. An odd count such as 5 gives halves of 2 and
                        // 3 strips.
                        bevelZipOffset = bevelStrips >> 1;

                        // Each face joins one column to the next, which starts bevelStrips + 2
                        // vertices later.
                        for (int face = 0; face < facesPerRing; face++)
                        {
                            for (int strip = 0; strip < bevelZipOffset; strip++)
                            {
                                // Two triangles per strip: (c+s, n+s, n+s+1) and (c+s, n+s+1,
                                // c+s+1), where c is the current column and n the next one.
                                indices[idxCount++] = (uint)(vertOffset + strip);
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2));
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);

                                indices[idxCount++] = (uint)(vertOffset + strip);
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                indices[idxCount++] = (uint)(vertOffset + strip + 1);
                            }
                            // Skips one vertex so the second half starts one past the split point.
                            vertOffset++;
                            for (int strip = bevelZipOffset; strip < bevelStrips; strip++)
                            {
                                indices[idxCount++] = (uint)(vertOffset + strip);
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2));
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);

                                indices[idxCount++] = (uint)(vertOffset + strip);
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                indices[idxCount++] = (uint)(vertOffset + strip + 1);
                            }
                            // Together with the single increment above, this advances exactly one
                            // column of bevelStrips + 2 vertices.
                            vertOffset += bevelStrips + 1;
                        }
                        // Skips the last column. One bevel edge therefore spans (facesPerRing + 1)
                        // * (bevelStrips + 2) vertices, or (facesPerRing + 1) * 4 for an unflagged
                        // edge.
                        vertOffset += bevelStrips + 2;

                        // bottom outer bevel
                        if (paramSet.BeveledEdges.HasFlag(Bevels.BottomOuter))
                            bevelStrips = bevelCount;
                        else
                            bevelStrips = 2;

                        // The bottom outer edge uses the same column layout and winding as the top
                        // outer edge.
                        bevelZipOffset = bevelStrips >> 1;

                        for (int face = 0; face < facesPerRing; face++)
                        {
                            for (int strip = 0; strip < bevelZipOffset; strip++)
                            {
                                indices[idxCount++] = (uint)(vertOffset + strip);
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2));
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);

                                indices[idxCount++] = (uint)(vertOffset + strip);
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                indices[idxCount++] = (uint)(vertOffset + strip + 1);
                            }
                            vertOffset++;
                            for (int strip = bevelZipOffset; strip < bevelStrips; strip++)
                            {
                                indices[idxCount++] = (uint)(vertOffset + strip);
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2));
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);

                                indices[idxCount++] = (uint)(vertOffset + strip);
                                indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                indices[idxCount++] = (uint)(vertOffset + strip + 1);
                            }
                            vertOffset += bevelStrips + 1;
                        }
                        vertOffset += bevelStrips + 2;

                        // Inner bevel edges exist only with a hole.
                        if (paramSet.InnerRingRadius > 0.0f)
                        {
                            // top inner bevel
                            if (paramSet.BeveledEdges.HasFlag(Bevels.TopInner))
                                bevelStrips = bevelCount;
                            else
                                bevelStrips = 2;

                            bevelZipOffset = bevelStrips >> 1;

                            for (int face = 0; face < facesPerRing; face++)
                            {
                                for (int strip = 0; strip < bevelZipOffset; strip++)
                                {
                                    // Winding is reversed relative to the outer edges: (c+s,
                                    // n+s+1, n+s) and (c+s, c+s+1, n+s+1).
                                    indices[idxCount++] = (uint)(vertOffset + strip);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2));

                                    indices[idxCount++] = (uint)(vertOffset + strip);
                                    indices[idxCount++] = (uint)(vertOffset + strip + 1);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                }
                                vertOffset++;
                                for (int strip = bevelZipOffset; strip < bevelStrips; strip++)
                                {
                                    indices[idxCount++] = (uint)(vertOffset + strip);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2));

                                    indices[idxCount++] = (uint)(vertOffset + strip);
                                    indices[idxCount++] = (uint)(vertOffset + strip + 1);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                }
                                vertOffset += bevelStrips + 1;
                            }
                            vertOffset += bevelStrips + 2;
                        }

                        // Same layout, and the same reversed winding, as the top inner edge.
                        if (paramSet.InnerRingRadius > 0.0f)
                        {
                            // bottom inner bevel
                            if (paramSet.BeveledEdges.HasFlag(Bevels.BottomInner))
                                bevelStrips = bevelCount;
                            else
                                bevelStrips = 2;

                            bevelZipOffset = bevelStrips >> 1;

                            for (int face = 0; face < facesPerRing; face++)
                            {
                                for (int strip = 0; strip < bevelZipOffset; strip++)
                                {
                                    indices[idxCount++] = (uint)(vertOffset + strip);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2));

                                    indices[idxCount++] = (uint)(vertOffset + strip);
                                    indices[idxCount++] = (uint)(vertOffset + strip + 1);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                }
                                vertOffset++;
                                for (int strip = bevelZipOffset; strip < bevelStrips; strip++)
                                {
                                    indices[idxCount++] = (uint)(vertOffset + strip);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2));

                                    indices[idxCount++] = (uint)(vertOffset + strip);
                                    indices[idxCount++] = (uint)(vertOffset + strip + 1);
                                    indices[idxCount++] = (uint)(vertOffset + strip + (bevelStrips + 2) + 1);
                                }
                                vertOffset += bevelStrips + 1;
                            }
                            vertOffset += bevelStrips + 2;
                        }

                        // The pass-2 switch comes after all four edges, so the second pass repeats
                        // every edge with its own face count.
                        if (pass < geometryPases)
                            GetPass2ParameterIB(paramSet, ref baseIndices_I, ref baseIndices_O, out facesPerRing);
                    }

                    subsetRanges[idx++] = new Range(lastSubsetIdxOffset, idxCount / 3);
                    lastSubsetIdxOffset = idxCount / 3;
                }

                // Covers close the two cut faces of a partial cylinder, so they are skipped for
                // the full range 0 to PIx2. This is the last part, and vertOffset is not advanced
                // for it.
                if (paramSet.Angle1 != 0d || paramSet.Angle2 != PIx2)
                {
                    // Equal angles leave no cut face, so no cover is drawn even when the flag is
                    // set.
                    if (paramSet.Angle1 != paramSet.Angle2 && (paramSet.Subsets & CylinderSubsets.Cover) != 0)
                    {
                        // Cover indices

                        // strip without beveling => 1 strip => 2 triangles 
                        // strip with beveling    => 3 or 4 strips (TL, 2T, 4:TL)

                        // vertex base offsets
                        int coverBaseIdxGeo = vertOffset;
                        // Each cut face has coverBevelVertexCount boundary vertices first, then a
                        // grid of (coverRings + 1) * (coverSegments + 1) vertices. coverBaseIdxGeo
                        // points at the boundary vertices and coverBaseIdxTess at the grid.
                        int coverBaseIdxTess = vertOffset + paramSet.coverBevelVertexCount;

                        // Grid quads across the radius; each grid row holds coverRings + 1
                        // vertices.
                        int coverRings = paramSet.TessLevelRing + 1;
                        // Grid quads along the length; the grid has coverSegments + 1 rows.
                        int coverSegments = paramSet.TessLevelLength + 1;

                        // index base offsets
                        baseIndices_I = new uint[] { 0, (uint)(2 + paramSet.TessLevelRing), 1, 1, (uint)(2 + paramSet.TessLevelRing), 3 + (uint)(paramSet.TessLevelRing) };

                        // baseIndices_I now holds a grid quad pattern with row stride
                        // TessLevelRing + 2: (0, r+2, 1) and (1, r+2, r+3). For example,
                        // TessLevelRing 2 gives (0, 4, 1) and (1, 4, 5). Edges 0 and 1 are the two
                        // cut faces, and each uses its own vertex block.
                        for (int edge = 0; edge < 2; edge++)
                        {
                            // Without a bevel radius only the grid is drawn. With one, a ring of
                            // triangles joins the grid border to the boundary vertices: four
                            // corner fans and four side strips, walked in turn around the grid.
                            if (paramSet.BevelRadius > 0.0f)
                            {
                                int bevelStrips = 0;
                                // Running index into the boundary vertices. Each fan or strip
                                // begins at the last vertex of the section before it, so
                                // neighbouring sections share one vertex.
                                int subSectionBaseIdxGeo = 0;

                                // --- top lid bevel ---

                                // setup indices
                                if (edge == 0)
                                {
                                    // Corner flags for edge 0 run TopOuter, TopInner, BottomInner,
                                    // BottomOuter. Edge 1 uses TopInner, TopOuter, BottomOuter,
                                    // BottomInner, so the two faces visit the corners in opposite
                                    // order.
                                    if (paramSet.BeveledEdges.HasFlag(Bevels.TopOuter))
                                        bevelStrips = bevelCount;
                                    else
                                        bevelStrips = 2;
                                }
                                else
                                {
                                    if (paramSet.BeveledEdges.HasFlag(Bevels.TopInner))
                                        bevelStrips = bevelCount;
                                    else
                                        bevelStrips = 2;
                                }

                                // tessellate bevel
                                for (int strip = 0; strip < bevelStrips; strip++)
                                {
                                    // Corner fan around grid vertex 0: bevelStrips triangles of
                                    // the form (corner, geo+s+1, geo+s).
                                    indices[idxCount++] = (uint)coverBaseIdxTess;
                                    indices[idxCount++] = (uint)coverBaseIdxGeo + (uint)strip + 1;
                                    indices[idxCount++] = (uint)coverBaseIdxGeo + (uint)strip;
                                }

                                subSectionBaseIdxGeo = coverBaseIdxGeo + bevelStrips;

                                // --- top lid geomety ---
                                for (int quad = 0; quad < coverRings; quad++)
                                {
                                    // Strip along grid row 0: quad q joins grid vertices q and q+1
                                    // to boundary vertices q and q+1.
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + quad);
                                    indices[idxCount++] = (uint)(subSectionBaseIdxGeo + quad + 1);
                                    indices[idxCount++] = (uint)(subSectionBaseIdxGeo + quad);

                                    indices[idxCount++] = (uint)(coverBaseIdxTess + quad);
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + quad + 1);
                                    indices[idxCount++] = (uint)(subSectionBaseIdxGeo + quad + 1);
                                }

                                // --- body lid bevel ---
                                subSectionBaseIdxGeo += coverRings;

                                // setup indices
                                if (edge == 0)
                                {
                                    if (paramSet.BeveledEdges.HasFlag(Bevels.TopInner))
                                        bevelStrips = bevelCount;
                                    else
                                        bevelStrips = 2;
                                }
                                else
                                {
                                    if (paramSet.BeveledEdges.HasFlag(Bevels.TopOuter))
                                        bevelStrips = bevelCount;
                                    else
                                        bevelStrips = 2;
                                }

                                // tessellate bevel
                                for (int strip = 0; strip < bevelStrips; strip++)
                                {
                                    // Corner fan around grid vertex coverRings, the last vertex of
                                    // row 0.
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + coverRings);
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)strip + 1;
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)strip;
                                }

                                subSectionBaseIdxGeo += bevelStrips;

                                // --- body geomety ---
                                for (int quad = 0; quad < coverSegments; quad++)
                                {
                                    // Strip along the grid's last column. (q + 1) * (coverRings +
                                    // 1) - 1 is the last vertex of row q; with coverRings 3, rows
                                    // 0, 1 and 2 give grid vertices 3, 7 and 11.
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)quad;
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(quad + 1) * (uint)(coverRings + 1) - 1);
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(quad + 2) * (uint)(coverRings + 1) - 1);

                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)quad;
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(quad + 2) * (uint)(coverRings + 1) - 1);
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)quad + 1;
                                }

                                subSectionBaseIdxGeo += coverSegments;

                                // --- bottom lid bevel ---

                                // setup indices
                                if (edge == 0)
                                {
                                    if (paramSet.BeveledEdges.HasFlag(Bevels.BottomInner))
                                        bevelStrips = bevelCount;
                                    else
                                        bevelStrips = 2;
                                }
                                else
                                {
                                    if (paramSet.BeveledEdges.HasFlag(Bevels.BottomOuter))
                                        bevelStrips = bevelCount;
                                    else
                                        bevelStrips = 2;
                                }

                                // tessellate bevel
                                for (int strip = 0; strip < bevelStrips; strip++)
                                {
                                    // Corner fan around the grid's final vertex. With coverRings 3
                                    // and coverSegments 2, (4 * 3) - 1 gives offset 11 from the
                                    // grid start.
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(coverRings + 1) * (uint)(coverSegments + 1) - 1);
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)strip + 1;
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)strip;
                                }

                                subSectionBaseIdxGeo += bevelStrips;

                                // --- bottom lid geomety ---
                                for (int quad = 0; quad < coverRings; quad++)
                                {
                                    // Walks the last grid row backwards: quad q uses grid vertices
                                    // last - q and last - q - 1.
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(coverRings + 1) * (uint)(coverSegments + 1) - 1 - (uint)quad);
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)quad + 1;
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)quad;

                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(coverRings + 1) * (uint)(coverSegments + 1) - 1 - (uint)quad);
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + ((uint)(coverRings + 1) * (uint)(coverSegments + 1)) - (uint)(quad + 2));
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)quad + 1;
                                }

                                subSectionBaseIdxGeo += coverRings;

                                // --- bottom lid bevel ---

                                // setup indices
                                if (edge == 0)
                                {
                                    if (paramSet.BeveledEdges.HasFlag(Bevels.BottomOuter))
                                        bevelStrips = bevelCount;
                                    else
                                        bevelStrips = 2;
                                }
                                else
                                {
                                    if (paramSet.BeveledEdges.HasFlag(Bevels.BottomInner))
                                        bevelStrips = bevelCount;
                                    else
                                        bevelStrips = 2;
                                }

                                // tessellate bevel
                                for (int strip = 0; strip < bevelStrips; strip++)
                                {
                                    // Corner fan around the first vertex of the last grid row,
                                    // (coverRings + 1) * coverSegments; with coverRings 3 and
                                    // coverSegments 2 this is offset 8.
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(coverRings + 1) * (uint)coverSegments);
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)strip + 1;
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)strip;
                                }

                                subSectionBaseIdxGeo += bevelStrips;

                                // --- bottom lid geomety ---
                                for (int quad = 0; quad < coverSegments - 1; quad++)
                                {
                                    // Walks the first grid column from the last row up to row 1,
                                    // one quad short of row 0. The two triangles after the loop
                                    // close that gap. The first joins grid rows 1 and 0 to the
                                    // strip's last boundary vertex. The second joins grid vertex
                                    // 0, the first boundary vertex and that same last vertex,
                                    // closing the ring.
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(coverRings + 1) * (uint)(coverSegments - quad));
                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(coverRings + 1) * (uint)(coverSegments - (quad + 1)));
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)quad;

                                    indices[idxCount++] = (uint)(coverBaseIdxTess + (uint)(coverRings + 1) * (uint)(coverSegments - (quad + 1)));
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)quad + 1;
                                    indices[idxCount++] = (uint)subSectionBaseIdxGeo + (uint)quad;
                                }

                                // --- tube connection ---

                                // top tube connection 
                                indices[idxCount++] = (uint)(coverBaseIdxTess + coverRings + 1);
                                indices[idxCount++] = (uint)coverBaseIdxTess;
                                indices[idxCount++] = (uint)(subSectionBaseIdxGeo + coverSegments - 1);

                                // bottom tube connection 
                                indices[idxCount++] = (uint)(coverBaseIdxTess);
                                indices[idxCount++] = (uint)(coverBaseIdxGeo);
                                indices[idxCount++] = (uint)(subSectionBaseIdxGeo + coverSegments - 1);
                            }

                            // --- tube geometry ---
                            for (int quad = 0; quad < coverSegments; quad++)
                            {
                                // coverSegments rows of coverRings quads. coverBaseIdxTess itself
                                // serves as the cursor, so it no longer points at the grid start
                                // after this loop; the bevel code above reads it before the loop
                                // runs.
                                for (int strip = 0; strip < coverRings; strip++)
                                {
                                    indices[idxCount++] = baseIndices_I[0] + (uint)(coverBaseIdxTess);
                                    indices[idxCount++] = baseIndices_I[1] + (uint)(coverBaseIdxTess);
                                    indices[idxCount++] = baseIndices_I[2] + (uint)(coverBaseIdxTess);
                                    indices[idxCount++] = baseIndices_I[3] + (uint)(coverBaseIdxTess);
                                    indices[idxCount++] = baseIndices_I[4] + (uint)(coverBaseIdxTess);
                                    indices[idxCount++] = baseIndices_I[5] + (uint)(coverBaseIdxTess);

                                    coverBaseIdxTess++;
                                }
                                // Skips each row's last vertex, which serves only as the right
                                // edge of the row's final quad.
                                coverBaseIdxTess++;
                            }

                            // update base for 2nd edge of cover
                            int edgeVertexCount = (coverRings + 1) * (coverSegments + 1) + paramSet.coverBevelVertexCount;

                            // The second face's block begins after the first face's boundary
                            // vertices and grid. Example: coverRings 3, coverSegments 2 and
                            // coverBevelVertexCount 20 give 4 * 3 + 20 = 32, so edge 1 starts at
                            // vertOffset + 32 and its grid at vertOffset + 52.
                            coverBaseIdxGeo = vertOffset + edgeVertexCount;
                            coverBaseIdxTess = vertOffset + edgeVertexCount + paramSet.coverBevelVertexCount;
                        }

                        // Finish
                        subsetRanges[idx++] = new Range(lastSubsetIdxOffset, idxCount / 3);
                        lastSubsetIdxOffset = idxCount / 3;
                    }
                }
            }

			/// <summary>
			/// Returns the vertex parameter set for the first cylinder pass
			/// </summary>
			/// <param name="ps">parameter set for cylinder generator described by this resource generator</param>
			/// <param name="angleStart">starting angle of first cylinder pass</param>
			/// <param name="angleEnd">ending angle of first cylinder pass</param>
			/// <param name="erasedSegsUp">number of erased segments at the segment gap beginning (start angle of the second pass) for first pass</param>
			/// <param name="erasedSegsDwn">number of erased segments at the segment gap ending (end angle of the second pass) for first pass</param>
			/// <param name="partSegmUp">specifies whether the first segment should be tesselated partially or not for first pass</param>
			/// <param name="partSegmDwn">specifies whether the last segment should be tesselated partially or not for first pass</param>
			/// <param name="segments">number of total segments for first pass</param>
			/// <param name="rings">number of rings for first pass</param>
			private static void GetPass1ParameterVB(CylinderPS ps, out double angleStart, out double angleEnd, out int erasedSegsUp, out int erasedSegsDwn, out bool partSegmUp, out bool partSegmDwn, out int segments, out int rings)
            {
                // The first pass covers 0 to Angle2 and carries only the lower-end settings,
                // erasedSegmDwn and partialSegmDwn; its start has no erased or partial segment.
                // Its segment count minus erasedSegsDwn equals the facesPerRing from
                // GetPass1ParameterIB, which keeps vertices and indices in step.
                angleStart = 0.0d;
                angleEnd   = ps.Angle2;
                erasedSegsUp = 0;
                erasedSegsDwn= ps.erasedSegmDwn;
                partSegmUp = false;
                partSegmDwn= ps.partialSegmDwn;

                // These are the same counts FillIndexBuffer uses: TessLevelSegm + 3 segments, and
                // TessLevelRing + 1 rings, plus one ring when there is a hole.
                segments = ps.TessLevelSegm + 3;
                rings    = ps.TessLevelRing + 1;
                if (ps.InnerRingRadius != 0.0f)
                    rings++;
            }
            /// <summary>
            /// Returns the vertex parameter set for the second cylinder pass
            /// </summary>
            /// <param name="ps">parameter set for cylinder generator described by this resource generator</param>
            /// <param name="angleStart">starting angle of second cylinder pass</param>
            /// <param name="angleEnd">ending angle of second cylinder pass</param>
            /// <param name="erasedSegsUp">number of erased segments at the segment gap beginning (start angle of the second pass) for second pass</param>
            /// <param name="erasedSegsDwn">number of erased segments at the segment gap ending (end angle of the second pass) for second pass</param>
            /// <param name="partSegmUp">specifies whether the first segment should be tesselated partially or not for second pass</param>
            /// <param name="partSegmDwn">specifies whether the last segment should be tesselated partially or not for second pass</param>
            /// <param name="segments">number of total segments for second pass</param>
            /// <param name="rings">number of rings for second pass</param>
            private static void GetPass2ParameterVB(CylinderPS ps, out double angleStart, out double angleEnd, out int erasedSegsUp, out int erasedSegsDwn, out bool partSegmUp, out bool partSegmDwn, out int segments, out int rings)
            {
                // The second pass covers Angle1 to PIx2 and carries only the upper-end settings.
                // Its segments minus erasedSegsUp equal the facesPerRing from GetPass2ParameterIB.
                angleStart = ps.Angle1;
                angleEnd = PIx2;
                erasedSegsUp = ps.erasedSegmUp;
                erasedSegsDwn = 0;
                partSegmUp = ps.partialSegmUp;
                partSegmDwn = false;

                segments = ps.TessLevelSegm + 3;
                rings = ps.TessLevelRing + 1;
                if (ps.InnerRingRadius != 0.0f)
                    rings++;
            }
            /// <summary>
            /// Returns the index parameter set for the first cylinder pass
            /// </summary>
            /// <param name="ps">parameter set for cylinder generator described by this resource generator</param>
            /// <param name="baseIndices_I">base index vector for inner rings for first pass</param>
            /// <param name="baseIndices_O">base index vector for outer rings for first pass</param>
            /// <param name="facesPerRing">number of vertex faces per ring for first pass</param>
            private static void GetPass1ParameterIB(CylinderPS ps, ref uint[] baseIndices_I, ref uint[] baseIndices_O, out int facesPerRing)
            {
                // Subtracts only the erased segments at the Angle2 end, matching
                // GetPass1ParameterVB. Example: TessLevelSegm 5 with erasedSegmDwn 2 gives 6
                // faces.
                facesPerRing = ps.TessLevelSegm + 3 - ps.erasedSegmDwn;
                // Both patterns are rebuilt through ref because their offsets depend on the row
                // stride facesPerRing + 1.
                baseIndices_I = new uint[] { 0, (uint)(facesPerRing), (uint)(facesPerRing + 1) };
                baseIndices_O = new uint[] { 0, (uint)(facesPerRing + 1), (uint)(facesPerRing + 2), 0, (uint)(facesPerRing + 2), 1 };
            }
            /// <summary>
            /// Returns the index parameter set for the second cylinder pass
            /// </summary>
            /// <param name="ps">parameter set for cylinder generator described by this resource generator</param>
            /// <param name="baseIndices_I">base index vector for inner rings for second pass</param>
            /// <param name="baseIndices_O">base index vector for outer rings for second pass</param>
            /// <param name="facesPerRing">number of vertex faces per ring for second pass</param>
            private static void GetPass2ParameterIB(CylinderPS ps, ref uint[] baseIndices_I, ref uint[] baseIndices_O, out int facesPerRing)
            {
                // Same as the pass-1 version but for the Angle1 to PIx2 range, so it subtracts
                // erasedSegmUp instead.
                facesPerRing = ps.TessLevelSegm + 3 - ps.erasedSegmUp;
                baseIndices_I = new uint[] { 0, (uint)(facesPerRing), (uint)(facesPerRing + 1) };
                baseIndices_O = new uint[] { 0, (uint)(facesPerRing + 1), (uint)(facesPerRing + 2), 0, (uint)(facesPerRing + 2), 1 };
            }
            /// <summary>
            /// Calculates the input end and output start points of two neighbour surface segments
            /// </summary>
            /// <param name="partialSegment">specifies whether the segment is going to be tesselated partially or not</param>
            /// <param name="relHoleRadius">specifies the relative hole radius of the surface [0.0f, 1.0f]</param>
            /// <param name="bevelRadius">specifies the bevel radius if GeoCyliner shape is beveled</param>
            /// <param name="deltaPhi">angle delta as angle of segments</param>
            /// <param name="angle">global start angle of the overall surface</param>
            /// <param name="a">a-axis radius</param>
            /// <param name="b">b-axis radius</param>
            /// <param name="segments">number of surface segments</param>
            /// <param name="sOff">if partial segments, then curr segment start offset in angle, else 0</param>
            /// <param name="start">out input start point of a segment</param>
            /// <param name="end">out output end point of a segment</param>
            private static void CalcStartEndPoints(bool partialSegment, float relHoleRadius, float bevelRadius, float deltaPhi, double angle, float a, float b, int segments, int sOff, out Vector2 start, out Vector2 end)
            {
                // r0 is the smaller radius scaled by 1 - relHoleRadius, and subtracting it from
                // each axis radius gives the hole radius on that axis. Example: a 2, b 1 and
                // relHoleRadius 0.5 give r0 0.5 and hole radii 1.5 and 0.5.
                float Rmin = Math.Min(a, b);
                float r0 = Rmin - Rmin * relHoleRadius;
                float startDirA = (a - r0) / a;
                float startDirB = (b - r0) / b;

                // Without a hole the start point is the centre, and the bevel radius is not added.
                if (relHoleRadius <= 0.0f)
                {
                    startDirA = 0.0f;
                    startDirB = 0.0f;
                    start = Vector2.Zero;
                }
                else
                {
                    // startDirA * a equals a - r0, so the start lies on the hole ellipse pushed
                    // outward by bevelRadius on each axis. With the example above, bevelRadius 0.1
                    // and angle 0, the result is (1.6, 0).
                    start = new Vector2((startDirA * a + bevelRadius) * (float)Math.Cos(angle), (startDirB * b + bevelRadius) * (float)Math.Sin(angle));
                }

                // The end lies on the outer ellipse pulled inward by bevelRadius. With a 2, b 1,
                // bevelRadius 0.1 and an angle of a quarter turn, the result is roughly (0, 0.9).
                end = new Vector2((a - bevelRadius) * (float)Math.Cos(angle), (b - bevelRadius) * (float)Math.Sin(angle));
            }
            /// <summary>
            /// Calculates the intersection of two segment surface
            /// </summary>
            /// <param name="xRadius">x radius of current intersection section</param>
            /// <param name="yRadius">y radius of current intersection section</param>
            /// <param name="intersectionAngle">angle of intersection point</param>
            /// <returns>returns the point of intersection</returns>
            private static Vector2 CalcInterSegmentIntersection(float xRadius, float yRadius, double intersectionAngle)
            {
                Vector2 interSect = Vector2.Zero;
                // Point on the axis-aligned ellipse with the given radii at the given angle; radii
                // 2 and 1 at angle 0 give (2, 0).
                interSect.X = xRadius * (float)Math.Cos(intersectionAngle);
                interSect.Y = yRadius * (float)Math.Sin(intersectionAngle);
                return interSect;
            }
        }
		#endregion
	}
}
