/*
 * Works out how many vertices and triangles a cylinder, ring or angular slice of one will need,
 * then builds a triangle-list mesh of that size. CylinderPS.Update first normalizes the parameter
 * set: it clears bevel flags that cannot apply and turns Angle2 from a sweep into an end angle. It
 * then adds up the counts for each enabled subset and subtracts the segments that fall outside the
 * angle range, using GetNumOfErasedSegments and GetNumberOfErasedVertsPerBevelSegment.
 * CylinderRG.GenerateResource runs Update on its own copy of the parameters and sizes the vertex
 * and index buffers from NumVerts and NumFaces. It then lets FillVertexBuffer and FillIndexBuffer
 * write the data and turns the returned face ranges into mesh subsets.
 */
namespace Zalrafen.Basics
{
    public static partial class GeoGenerator
    {
        /// <summary>
        /// Parameterset for cylinders
        /// </summary>
        public partial struct CylinderPS : Zalrafen.Kernel.Gfx.IResourcePSName
        {
            /// <summary>
            /// Adds the counts for every selected subset to NumVerts and NumFaces and sets the
            /// erased-segment fields. Segment counts use TessLevelSegm + 3 segments around the
            /// circle, with one extra vertex per row (TessLevelSegm + 4). It also rewrites
            /// BeveledEdges, Angle1 and Angle2, so a second call would read the already normalized
            /// angles.
            /// </summary>
            internal void Update()
            {
                int bc = 0;  // bevelCount

                // Number of edges that have no rounded bevel but still get a flat four-vertex
                // strip: four edges (top and bottom, inner and outer) when a ring has a hole.
                int vc_bevel_m = 4;
                // A solid cylinder has only the two outer edges, so the inner flags are cleared
                // here and cannot be counted later.
                if (InnerRingRadius == 0)
                {
                    BeveledEdges &= ~(Zalrafen.Kernel.Gfx.Bevels.BottomInner | Zalrafen.Kernel.Gfx.Bevels.TopInner);
                    vc_bevel_m = 2;
                }
                // A zero bevel radius disables every bevel, and no flat strips are counted either.
                if (BevelRadius == 0)
                {
                    BeveledEdges = Zalrafen.Kernel.Gfx.Bevels.None;
                    vc_bevel_m = 0;
                }
                else
                {
                    if (BeveledEdges.HasFlag(Zalrafen.Kernel.Gfx.Bevels.TopOuter)) bc++;
                    if (BeveledEdges.HasFlag(Zalrafen.Kernel.Gfx.Bevels.BottomOuter)) bc++;
                    if (InnerRingRadius > 0)
                    {
                        if (BeveledEdges.HasFlag(Zalrafen.Kernel.Gfx.Bevels.TopInner)) bc++;
                        if (BeveledEdges.HasFlag(Zalrafen.Kernel.Gfx.Bevels.BottomInner)) bc++;
                    }
                    // Example: a ring with only TopOuter beveled gives bc = 1 and vc_bevel_m = 4 -
                    // 1 = 3. A solid cylinder with both outer edges beveled gives 2 - 2 = 0.
                    vc_bevel_m = vc_bevel_m - bc;
                }

                // padding empty slices...
                if (Angle2 == PI2) Angle1 = 0;
                else
                {
                    // Here Angle2 is read as a sweep and becomes the end angle. For example,
                    // Angle1 = 1.0 and sweep 2.0 give Angle2 = 3.0.
                    Angle2 = Angle1 + Angle2;
                    // An end angle that overshoots 2π by less than 1e-5 is snapped to exactly 2π,
                    // so rounding cannot wrap it to a tiny angle.
                    if ((Angle2 - PI2 < 0.00001) && (Angle2 - PI2 > 0))
                    {
                        Angle2 = PI2;
                    }
                    // Wrapping can leave Angle2 below Angle1. For example, Angle1 = 4.0 and sweep
                    // 3.0 give 7.0 % 2π ≈ 0.717. That triggers the wrap-around branch further
                    // down.
                    if (Angle2 > PI2) Angle2 = Angle2 % PI2;
                }

                // Counts for the top disc. Example with TessLevelSegm = 1 and TessLevelRing = 1: 4
                // segments give 4*2 + 1 + 1*5 = 14 vertices and 4 + 1*4*2 = 12 faces.
                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0)
                {
                    NumVerts = NumVerts + ((TessLevelSegm + 3) * 2 + 1 + TessLevelRing * (TessLevelSegm + 3 + 1));
                    NumFaces = NumFaces + ((TessLevelSegm + 3) + TessLevelRing * (TessLevelSegm + 3) * 2);
                }

                // The bottom disc uses the same formula as the top.
                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0)
                {
                    NumVerts = NumVerts + ((TessLevelSegm + 3) * 2 + 1 + TessLevelRing * (TessLevelSegm + 3 + 1));
                    NumFaces = NumFaces + ((TessLevelSegm + 3) + TessLevelRing * (TessLevelSegm + 3) * 2);
                }

                // The hull is a grid of TessLevelLength + 2 rows of TessLevelSegm + 4 vertices,
                // with two triangles per cell. With TessLevelSegm = 1 and TessLevelLength = 0 that
                // gives 10 vertices and 8 faces.
                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.OuterHull) != 0)
                {
                    NumVerts = NumVerts + ((TessLevelSegm + 4) * (TessLevelLength + 2));
                    NumFaces = NumFaces + ((TessLevelSegm + 3) * 2 * (TessLevelLength + 1));
                }

                // Each rounded edge adds TessLevelBevel + 2 rows and 2*TessLevelBevel faces per
                // segment. Each flat edge adds 4 rows and 4 faces per segment. Example:
                // TessLevelSegm = 1, TessLevelBevel = 2, bc = 1, vc_bevel_m = 1 gives 20 + 20 = 40
                // vertices and 16 + 16 = 32 faces.
                if (BevelRadius > 0 && ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.BevelRound) != 0))
                {
                    NumVerts = NumVerts + ((TessLevelSegm + 4) * (TessLevelBevel + 2) * bc + ((TessLevelSegm + 4) * 4 * vc_bevel_m));
                    NumFaces = NumFaces + ((TessLevelSegm + 3) * TessLevelBevel * 2 * bc + ((TessLevelSegm + 3) * 2 * 2 * vc_bevel_m));
                }

                // These are reset before the early returns, so an empty result never keeps
                // erased-segment values from earlier input.
                erasedSegmUp = 0;
                erasedSegmDwn = 0;
                partialSegmUp = false;
                partialSegmDwn = false;

                // An empty sweep produces no geometry; GenerateResource then skips buffer creation
                // because both counts are zero.
                if (Angle2 == 0 || Angle1 == Angle2)
                {
                    NumVerts = 0;
                    NumFaces = 0;
                    return;
                }

                // An inner ring radius above 1 also yields an empty mesh.
                if (InnerRingRadius > 1f || Angle2 == 0)
                {
                    NumFaces = 0;
                    NumVerts = 0;
                    return;
                }
                else
                {
                    // erasedSegmUp counts whole segments before the start angle, and erasedSegmDwn
                    // counts those after the end angle. With 4 segments of π/2, Angle1 = 2.0
                    // erases 1 segment and marks it partial; Angle2 = 5.0 leaves a gap of about
                    // 1.28, which erases 0 and is partial.
                    erasedSegmUp = GetNumOfErasedSegments(Angle1, out partialSegmUp);

                    erasedSegmDwn = GetNumOfErasedSegments(PI2 - Angle2, out partialSegmDwn);

                    // Angle1 < Angle2 means the slice does not cross angle 0, so one piece is
                    // counted.
                    if (Angle1 < Angle2)
                    {
                        // With a hole, each disc gains one vertex and TessLevelSegm + 3 faces. The
                        // inner hull is then counted like the outer hull.
                        if (InnerRingRadius <= 1f && InnerRingRadius != 0)
                        {
                            if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0)
                            {
                                NumVerts = NumVerts + 1;
                                NumFaces = NumFaces + TessLevelSegm + 3;
                            }

                            if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0)
                            {
                                NumVerts = NumVerts + 1;
                                NumFaces = NumFaces + TessLevelSegm + 3;
                            }

                            if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.InnerHull) != 0)
                            {
                                NumVerts = NumVerts + ((TessLevelSegm + 4) * (TessLevelLength + 2));
                                NumFaces = NumFaces + ((TessLevelSegm + 3) * 2 * (TessLevelLength + 1));
                            }

                            // Each erased segment removes one extra disc face per cap and one
                            // column of the inner hull, which is TessLevelLength + 2 vertices and
                            // 2*(TessLevelLength + 1) faces.
                            if (erasedSegmUp > 0)
                            {
                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0)
                                {
                                    NumFaces = NumFaces - erasedSegmUp;
                                }

                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0)
                                {
                                    NumFaces = NumFaces - erasedSegmUp;
                                }

                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.InnerHull) != 0)
                                {
                                    NumVerts = NumVerts - erasedSegmUp * (TessLevelLength + 2);
                                    NumFaces = NumFaces - (erasedSegmUp * ((TessLevelLength + 1) * 2));
                                }

                                // Bevel removal per segment includes the inner edges here because
                                // a hole exists.
                                if (BevelRadius > 0 && ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.BevelRound) != 0))
                                {
                                    int facesForBevelSegment;
                                    // For example, with TessLevelBevel = 2 and only TopOuter
                                    // beveled, each erased segment removes 4 + 4 + 4 + 4 = 16
                                    // vertices and 4*4 = 16 faces.
                                    int vertsForBevelSegment = GetNumberOfErasedVertsPerBevelSegment(this.BeveledEdges, this.TessLevelBevel, true, out facesForBevelSegment);

                                    NumVerts = NumVerts - (erasedSegmUp * vertsForBevelSegment);
                                    NumFaces = NumFaces - (erasedSegmUp * facesForBevelSegment);
                                }
                            }
                            if (erasedSegmDwn > 0)
                            {
                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0)
                                {
                                    NumFaces = NumFaces - erasedSegmDwn;
                                }

                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0)
                                {
                                    NumFaces = NumFaces - erasedSegmDwn;
                                }

                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.InnerHull) != 0)
                                {
                                    NumVerts = NumVerts - erasedSegmDwn * (TessLevelLength + 2);
                                    NumFaces = NumFaces - (erasedSegmDwn * ((TessLevelLength + 1) * 2));
                                }

                                if (BevelRadius > 0 && ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.BevelRound) != 0))
                                {
                                    int facesForBevelSegment;
                                    int vertsForBevelSegment = GetNumberOfErasedVertsPerBevelSegment(this.BeveledEdges, this.TessLevelBevel, true, out facesForBevelSegment);

                                    NumVerts = NumVerts - (erasedSegmDwn * vertsForBevelSegment);
                                    NumFaces = NumFaces - (erasedSegmDwn * facesForBevelSegment);
                                }
                            }
                        }
                        else if (BevelRadius > 0 && ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.BevelRound) != 0))
                        {
                            // A solid cylinder only removes outer-edge bevel rows, so
                            // hasInnerBevels is false.
                            if (erasedSegmUp > 0)
                            {
                                int facesForBevelSegment;
                                int vertsForBevelSegment = GetNumberOfErasedVertsPerBevelSegment(this.BeveledEdges, this.TessLevelBevel, false, out facesForBevelSegment);

                                NumVerts = NumVerts - (erasedSegmUp * vertsForBevelSegment);
                                NumFaces = NumFaces - (erasedSegmUp * facesForBevelSegment);
                            }
                            if (erasedSegmDwn > 0)
                            {
                                int facesForBevelSegment;
                                int vertsForBevelSegment = GetNumberOfErasedVertsPerBevelSegment(this.BeveledEdges, this.TessLevelBevel, false, out facesForBevelSegment);

                                NumVerts = NumVerts - (erasedSegmDwn * vertsForBevelSegment);
                                NumFaces = NumFaces - (erasedSegmDwn * facesForBevelSegment);
                            }
                        }
                    }
                    else
                    {
                        // The slice crosses angle 0, so everything is counted twice, as two
                        // copies. The subtractions below trim one copy by erasedSegmUp from the
                        // start and the other by erasedSegmDwn from the end, leaving [Angle1, 2π)
                        // plus [0, Angle2).
                        NumVerts = NumVerts * 2;
                        NumFaces = NumFaces * 2;

                        // The additions for rings with a hole are doubled as well, to match the
                        // two copies.
                        if (InnerRingRadius <= 1f && InnerRingRadius != 0)
                        {
                            if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0)
                            {
                                NumVerts = NumVerts + 2;
                                NumFaces = NumFaces + 2 * (TessLevelSegm + 3);
                            }

                            if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0)
                            {
                                NumVerts = NumVerts + 2;
                                NumFaces = NumFaces + 2 * (TessLevelSegm + 3);
                            }

                            if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.InnerHull) != 0)
                            {
                                NumVerts = NumVerts + 2 * ((TessLevelSegm + 4) * (TessLevelLength + 2));
                                NumFaces = NumFaces + 2 * ((TessLevelSegm + 3) * 2 * (TessLevelLength + 1));
                            }

                            if (erasedSegmUp > 0)
                            {
                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0)
                                {
                                    NumFaces = NumFaces - erasedSegmUp;
                                }

                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0)
                                {
                                    NumFaces = NumFaces - erasedSegmUp;
                                }

                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.InnerHull) != 0)
                                {
                                    NumVerts = NumVerts - erasedSegmUp * (TessLevelLength + 2);
                                    NumFaces = NumFaces - (erasedSegmUp * ((TessLevelLength + 1) * 2));
                                }

                                if (BevelRadius > 0 && ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.BevelRound) != 0))
                                {
                                    int facesForBevelSegment;
                                    int vertsForBevelSegment = GetNumberOfErasedVertsPerBevelSegment(this.BeveledEdges, this.TessLevelBevel, true, out facesForBevelSegment);

                                    NumVerts = NumVerts - (erasedSegmUp * vertsForBevelSegment);
                                    NumFaces = NumFaces - (erasedSegmUp * facesForBevelSegment);
                                }
                            }
                            if (erasedSegmDwn > 0)
                            {
                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0)
                                {
                                    NumFaces = NumFaces - erasedSegmDwn;
                                }

                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0)
                                {
                                    NumFaces = NumFaces - erasedSegmDwn;
                                }

                                if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.InnerHull) != 0)
                                {
                                    NumVerts = NumVerts - erasedSegmDwn * (TessLevelLength + 2);
                                    NumFaces = NumFaces - (erasedSegmDwn * ((TessLevelLength + 1) * 2));
                                }

                                if (BevelRadius > 0 && ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.BevelRound) != 0))
                                {
                                    int facesForBevelSegment;
                                    int vertsForBevelSegment = GetNumberOfErasedVertsPerBevelSegment(this.BeveledEdges, this.TessLevelBevel, true, out facesForBevelSegment);

                                    NumVerts = NumVerts - (erasedSegmDwn * vertsForBevelSegment);
                                    NumFaces = NumFaces - (erasedSegmDwn * facesForBevelSegment);
                                }
                            }
                        }
                        else if (BevelRadius > 0 && ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.BevelRound) != 0))
                        {
                            if (erasedSegmUp > 0)
                            {
                                int facesForBevelSegment;
                                // Both trims use outer-only bevel rows, the same way as the
                                // single-piece case.
                                int vertsForBevelSegment = GetNumberOfErasedVertsPerBevelSegment(this.BeveledEdges, this.TessLevelBevel, false, out facesForBevelSegment);

                                NumVerts = NumVerts - (erasedSegmUp * vertsForBevelSegment);
                                NumFaces = NumFaces - (erasedSegmUp * facesForBevelSegment);
                            }
                            if (erasedSegmDwn > 0)
                            {
                                int facesForBevelSegment;
                                int vertsForBevelSegment = GetNumberOfErasedVertsPerBevelSegment(this.BeveledEdges, this.TessLevelBevel, false, out facesForBevelSegment);

                                NumVerts = NumVerts - (erasedSegmDwn * vertsForBevelSegment);
                                NumFaces = NumFaces - (erasedSegmDwn * facesForBevelSegment);
                            }
                        }
                    }
                    // These subtractions apply to both branches. Each erased segment removes
                    // TessLevelRing + 2 vertices and 1 + 2*TessLevelRing faces per cap, plus one
                    // column of the outer hull. With TessLevelRing = 1 that is 3 vertices and 3
                    // faces per cap.
                    if (erasedSegmUp > 0)
                    {
                        if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0)
                        {
                            NumVerts = NumVerts - erasedSegmUp * (TessLevelRing + 2);
                            NumFaces = NumFaces - (erasedSegmUp * (1 + (TessLevelRing * 2)));
                        }

                        if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0)
                        {
                            NumVerts = NumVerts - erasedSegmUp * (TessLevelRing + 2);
                            NumFaces = NumFaces - (erasedSegmUp * (1 + (TessLevelRing * 2)));
                        }

                        if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.OuterHull) != 0)
                        {
                            NumVerts = NumVerts - erasedSegmUp * (TessLevelLength + 2);
                            NumFaces = NumFaces - ((erasedSegmUp) * (TessLevelLength + 1) * 2);
                        }
                    }
                    if (erasedSegmDwn > 0)
                    {
                        if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0)
                        {
                            NumVerts = NumVerts - erasedSegmDwn * (TessLevelRing + 2);
                            NumFaces = NumFaces - (erasedSegmDwn * (1 + (TessLevelRing * 2)));
                        }

                        if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0)
                        {
                            NumVerts = NumVerts - erasedSegmDwn * (TessLevelRing + 2);
                            NumFaces = NumFaces - (erasedSegmDwn * (1 + (TessLevelRing * 2)));
                        }

                        if ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.OuterHull) != 0)
                        {
                            NumVerts = NumVerts - erasedSegmDwn * (TessLevelLength + 2);
                            NumFaces = NumFaces - ((erasedSegmDwn) * (TessLevelLength + 1) * 2);
                        }
                    }

                    // Only a partial sweep has cut faces, so covers are added only when the slice
                    // does not span the full circle.
                    if (Angle1 != 0 || Angle2 != PI2)
                    {
                        if (Angle1 != Angle2 && ((Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Cover) != 0))
                        {
                            if (BevelRadius > 0)
                            {
                                // The bevel outline of one cut face: each rounded edge adds
                                // TessLevelBevel - 1 vertices, each of the 4 - bc other corners
                                // adds one, and there are two length columns and two ring columns.
                                // Example: bc = 1, TessLevelBevel = 2, TessLevelLength = 0,
                                // TessLevelRing = 0 gives 4 + 4 + 4 = 12. The result is also
                                // stored in coverBevelVertexCount.
                                coverBevelVertexCount = (bc * (TessLevelBevel - 1) + (4 - bc)) + (2 * (TessLevelLength + 2)) + (2 * (TessLevelRing + 2));
                                NumVerts = NumVerts + coverBevelVertexCount;

                                NumVerts = NumVerts + ((bc * (TessLevelBevel - 1) + (4 - bc)) + (2 * (TessLevelLength + 2)) + (2 * (TessLevelRing + 2)));   // for the second side
                                // Faces for both bevelled cut outlines, which is why the sum is
                                // doubled.
                                NumFaces = NumFaces + (bc * TessLevelBevel + (4 - bc) * 2 + 4 * (TessLevelLength + 1) + 4 * (TessLevelRing + 1)) * 2;
                            }

                            // Each cover is a (TessLevelLength + 2) × (TessLevelRing + 2) grid
                            // with two triangles per cell, for two covers. With both levels 0 that
                            // is 8 vertices and 4 faces.
                            NumVerts = NumVerts + 2 * (TessLevelLength + 2) * (TessLevelRing + 2);
                            NumFaces = NumFaces + 4 * (TessLevelLength + 1) * (TessLevelRing + 1);
                        }
                    }
                    // GenerateResource calls Update outside its try block, so this exception
                    // reaches the caller instead of being logged.
                    if (NumFaces >= int.MaxValue ||
                        NumVerts >= int.MaxValue)
                    {
                        throw new System.ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
                    }

                    return;
                }
            }

            /// <summary>
            /// Splits an angle into whole segments of 2π / (TessLevelSegm + 3). partSegm reports a
            /// leftover piece that is neither negligible nor almost a full segment. Zero returns 0
            /// and false.
            /// </summary>
            private int GetNumOfErasedSegments(double angle, out bool partSegm)
            {
                int result = 0;
                partSegm = false;
                if (angle != 0)
                {
                    const double PI2 = 2 * System.Math.PI;
                    double segmAngle = PI2 / (TessLevelSegm + 3);
                    var epsilon = 0.00001;

                    // The cast truncates, so for non-negative angles only fully covered segments
                    // count at first.
                    result = (int)(angle / segmAngle);
                    var segmCornerDiff = angle % segmAngle;
                    // If angle is close end of the segment (hugly epsilon).. 
                    // .. remove it anyway and overwrite it for full erasing
                    if (segmAngle - (angle - result * segmAngle) < epsilon)
                    {
                        result += 1;
                    }

                    if (segmCornerDiff != 0 && segmCornerDiff > epsilon && System.Math.Abs(segmCornerDiff - segmAngle) > epsilon)
                        partSegm = true;
                }
                return result;
            }

            /// <summary>
            /// Computes the bevel vertices and faces removed for a number of erased segments. Each
            /// selected side (inner, outer) contributes TessLevelBevel per row for a rounded edge
            /// and 2 for a flat one, and faces are 2*(vpr - 1) per segment. Example: outer only,
            /// TopOuter rounded, TessLevelBevel = 3: vpr = 5, and 2 segments remove 10 vertices and
            /// 16 faces. With no side selected, or no bevel radius, both outputs stay 0.
            /// </summary>
            private void GetNumOfErasedBevelVertsFaces(int erasedSegments, bool inner, bool outer, out int erasedVerts, out int erasedFaces)
            {
                erasedVerts = 0;
                erasedFaces = 0;
                if (!inner && !outer)
                {
                    return;
                }

                if (BevelRadius > 0)
                {
                    int vpr = 0;    // verticesPerRow
                    if (inner)
                    {
                        if (this.BeveledEdges.HasFlag(Zalrafen.Kernel.Gfx.Bevels.TopInner))
                            vpr = vpr + this.TessLevelBevel;
                        else vpr = vpr + 2;

                        if (this.BeveledEdges.HasFlag(Zalrafen.Kernel.Gfx.Bevels.BottomInner))
                            vpr = vpr + this.TessLevelBevel;
                        else vpr = vpr + 2;
                    }
                    if (outer)
                    {
                        if (this.BeveledEdges.HasFlag(Zalrafen.Kernel.Gfx.Bevels.TopOuter))
                            vpr = vpr + this.TessLevelBevel;
                        else vpr = vpr + 2;

                        if (this.BeveledEdges.HasFlag(Zalrafen.Kernel.Gfx.Bevels.BottomOuter))
                            vpr = vpr + this.TessLevelBevel;
                        else vpr = vpr + 2;
                    }
                    erasedVerts = erasedSegments * vpr;
                    erasedFaces += erasedSegments * ((vpr - 1) * 2);

                }

            }
            /// <summary>
            /// Returns the bevel vertices removed per erased segment and gives the matching face
            /// count. These are the per-segment shares of the totals Update adds: TessLevelBevel +
            /// 2 vertices and 2*TessLevelBevel faces for a rounded edge, and 4 and 4 for a flat
            /// strip. Inner edges are counted only when hasInnerBevels is true.
            /// </summary>
            private int GetNumberOfErasedVertsPerBevelSegment(Zalrafen.Kernel.Gfx.Bevels bevels, int tessLevelBevel, bool hasInnerBevels, out int facesPerBevelSegment)
            {
                int result = 0;
                facesPerBevelSegment = 0;

                if (hasInnerBevels)
                {
                    // insert inner bevels if set..
                    if (bevels.HasFlag(Zalrafen.Kernel.Gfx.Bevels.TopInner))
                    {
                        result = result + (tessLevelBevel + 2);
                        facesPerBevelSegment = facesPerBevelSegment + tessLevelBevel * 2;
                    }
                    else
                    {
                        result = result + (4);
                        facesPerBevelSegment = facesPerBevelSegment + (4);
                    }

                    if (bevels.HasFlag(Zalrafen.Kernel.Gfx.Bevels.BottomInner))
                    {
                        result = result + (tessLevelBevel + 2);
                        facesPerBevelSegment = facesPerBevelSegment + tessLevelBevel * 2;
                    }
                    else
                    {
                        result = result + (4);
                        facesPerBevelSegment = facesPerBevelSegment + (4);
                    }
                }

                // .. and outer bevels if set
                if (bevels.HasFlag(Zalrafen.Kernel.Gfx.Bevels.TopOuter))
                {
                    result = result + (tessLevelBevel + 2);
                    facesPerBevelSegment = facesPerBevelSegment + tessLevelBevel * 2;
                }
                else
                {
                    result = result + (4);
                    facesPerBevelSegment = facesPerBevelSegment + (4);
                }

                if (bevels.HasFlag(Zalrafen.Kernel.Gfx.Bevels.BottomOuter))
                {
                    result = result + (tessLevelBevel + 2);
                    facesPerBevelSegment = facesPerBevelSegment + (tessLevelBevel * 2);
                }
                else
                {
                    result = result + (4);
                    facesPerBevelSegment = facesPerBevelSegment + (4);
                }

                return result;
            }

            /// <summary>
            /// Builds the resource label from the width, height and length, for example "Cylinder 1
            /// x 2 x 3".
            /// </summary>
            public string GetResourcePSName()
            {
                return string.Format("Cylinder {0} x {1} x {2}", Width, Height, Length);
            }

            /// <summary>
            /// Update compares angles with this value by exact equality, so only a sweep of exactly
            /// 2π counts as a full circle.
            /// </summary>
            private static double PI2 = 2 * System.Math.PI;
        }

        /// <summary>
        /// Generates cylinder models.
        /// </summary>
        public partial class CylinderRG : Zalrafen.Kernel.Gfx.IResourceGenerator
        {
            /// <summary>
            /// Angle constants for whole, half and three-half turns.
            /// </summary>
            private const double PIx2 = 2 * System.Math.PI;
            private const double PI1_2 = 0.5 * System.Math.PI;
            private const double PI3_2 = 1.5 * System.Math.PI;

            /// <summary>
            /// Being private, this constructor lets only code inside CylinderRG create instances.
            /// </summary>
            private CylinderRG()
            { }

            /// <summary>
            /// Builds or refills a mesh from a boxed CylinderPS. Failures inside the try block are
            /// logged and the resource is still returned; with zero counts it gets no loaded
            /// geometry and empty bounds.
            /// </summary>
            public unsafe Zalrafen.Kernel.Gfx.VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, Zalrafen.Kernel.Gfx.VResourceManager manager, Zalrafen.Kernel.Gfx.VResource reuse, System.ValueType parameterSet, Zalrafen.Kernel.Gfx.VDevice device)
            {
                // Unboxing copies the struct, so Update changes only this local copy and not the
                // caller's boxed parameter set.
                var P = (CylinderPS)parameterSet;
                P.Update();

                SlimDX.Vector3 bbMin = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
                SlimDX.Vector3 bbMax = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;

                // A reusable VResMesh is refilled in place; any other or null value leads to a
                // fresh mesh.
                Zalrafen.Kernel.Gfx.VResMesh res = reuse is Zalrafen.Kernel.Gfx.VResMesh ? (Zalrafen.Kernel.Gfx.VResMesh)reuse : new Zalrafen.Kernel.Gfx.VResMesh(manager, device);

                const Zalrafen.Kernel.Engine.VertexFormat format = Zalrafen.Kernel.Engine.VertexFormat.UVW_PosNor | Zalrafen.Kernel.Engine.VertexFormat.Tangent;
                try
                {
                    Zalrafen.Kernel.Engine.GeometryHandle geo = res.GetGeo();

                    // Counts of zero from Update skip buffer creation, so bbMin and bbMax stay
                    // Empty.
                    if (P.NumVerts > 0 && P.NumFaces > 0)
                    {
                        Zalrafen.Kernel.Engine.GeometryPara gp = new Zalrafen.Kernel.Engine.GeometryPara();
                        gp.UpdatePattern = Zalrafen.Kernel.Engine.BufferUpdatePattern.Static;
                        gp.Flags = Zalrafen.Kernel.Engine.GeometryParaFlags.SubsetNames | Zalrafen.Kernel.Engine.GeometryParaFlags.SubsetInclude;
                        gp.Topology = Zalrafen.Kernel.Engine.Topology.TriangleList;
                        gp.VertexFormat = format;
                        gp.IndexFormat = Zalrafen.Kernel.Engine.IndexFormat.UInt32;
                        gp.VertexCount = P.NumVerts;
                        // Three 32-bit indices per triangle.
                        gp.IndexCount = P.NumFaces * 3;

                        // Subset slots are sized by the PossibleRanges member of the enum, one per
                        // range FillIndexBuffer may report.
                        const int PR = (int)Zalrafen.Kernel.Gfx.CylinderSubsets.PossibleRanges;

                        gp.SubsetCount = PR;

                        Zalrafen.Kernel.Engine.VertexPNBT* v;
                        uint* i;
                        Zalrafen.Kernel.Engine.GeometrySubset* s;

                        // ranges stays null if filling throws before FillIndexBuffer assigns it,
                        // and EndLoad then receives -1.
                        var ranges = default(Range[]);
                        geo.BeginLoad(ref gp, (void**)&v, (void**)&i, &s);

                        try
                        {
                            FillVertexBuffer(v, P, out bbMin, out bbMax);
                            FillIndexBuffer(i, P, out ranges);

                            // The loop is bounded by both lengths so neither the subset array nor
                            // ranges is read past its end.
                            for (int r = 0; r < System.Math.Min(gp.SubsetCount, ranges.Length); r++)
                            {
                                var start = ranges[r].Start;
                                var end = ranges[r].End;

                                // An End of -1 marks a subset with no faces, which is written as
                                // an empty range.
                                if (end == -1)
                                {
                                    s[r].IndexFirst = 0;
                                    s[r].IndexCount = 0;
                                    s[r].VertexFirst = 0;
                                    s[r].VertexCount = 0;
                                }
                                else
                                {
                                    // Range bounds are in faces, so they are scaled by 3 into
                                    // index positions. Every subset references the whole vertex
                                    // buffer.
                                    s[r].IndexFirst = start * 3;
                                    s[r].IndexCount = (end - start) * 3;
                                    s[r].VertexFirst = 0;
                                    s[r].VertexCount = P.NumVerts;
                                }
                            }
                        }
                        catch
                        {
                            // A failure while filling cancels the load, and the exception is not
                            // rethrown.
                            geo.CancelLoad();
                        }
                        geo.EndLoad(-1, -1, ranges != null ? ranges.Length : -1);
                    }

                    // The bounding box comes from FillVertexBuffer, or stays Empty when no
                    // geometry was loaded.
                    res.SetGeo(geo, bbMin, bbMax, false);
                }
                catch
                {
                    // Any failure is logged without a popup, and the possibly incomplete resource
                    // is still returned.
                    Zalrafen.Kernel.VLog.Error(SR.Mesh_Module, SR.E20076, Zalrafen.Kernel.VPopup.Never);
                }
                return res;
            }

            public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
            {
                get
                {
                    // Generated cylinder meshes are requested in the managed memory pool.
                    return Zalrafen.Kernel.Gfx.MemoryPools.Managed;
                }
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get
                {
                    // Generation time is attributed to the resource manager's shared geometry
                    // performance token.
                    return Zalrafen.Kernel.Gfx.VResourceManager.VResGeometryToken;
                }
            }
        }
    }
}
