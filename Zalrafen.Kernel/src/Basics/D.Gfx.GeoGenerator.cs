/*
 * Builds texture coordinates and vertices for the rounded parts of a beveled cube.
 * CalculateCylinderUVs fills two parallel arrays with u and v values for the cylindrical bevel
 * strips along the cube's three axes. In flat mode each face uses the whole 0..1 range; otherwise
 * faces sit in a grid of cells one third wide and one half high. CreateSphereVertices builds the
 * eight rounded corners. For each corner it writes rows of position, normal and texture data into
 * a raw vertex buffer, taking UVs in order from CalculateSphereUVs, and then appends triangles
 * through the face helpers. Both methods depend on strict sequential order: the n-th UV entry
 * belongs to the n-th vertex written. faceOffset accumulates what the face helpers return.
 */
using System;

using Zalrafen.Kernel;




using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    public static unsafe partial class GeoGenerator
    {
        //--------------------------------------------------

        /// <summary>
        ///   <para>Resource generator for retrieving cubes.</para>
        /// </summary>
        public partial class CubeRG : IResourceGenerator
        {
            /// <summary>
            /// Fills uCoord and vCoord in up to three sections: width-axis strips if Width_Flat is
            /// non-zero, then height-axis strips if Height_Flat is non-zero, then depth-axis strips
            /// if Depth_Flat is non-zero. Each active section writes eight blocks of bHDim entries
            /// times that axis's vertex count. A section skipped for a zero size takes no space,
            /// and the next section starts where the previous one ended. NumVertsCyl must be at
            /// least the sum of the active sections, or a write past the end throws
            /// IndexOutOfRangeException.
            /// </summary>
            private static void CalculateCylinderUVs(CubePS paramSet, out float[] uCoord, out float[] vCoord)
            {
                int v;              // Vertical tess index
                int u;              // Horizontal tess index

                // Vertex counts along each axis are the tessellation level plus 2: the two end
                // vertices plus one per interior cut. TessLevelX 0 gives 2 vertices and a single
                // span.
                int hDim = paramSet.TessLevelX + 2;     // Width vertices
                int vDim = paramSet.TessLevelY + 2;     // Length vertices
                int zDim = paramSet.TessLevelZ + 2;     // Length vertices
                int bDim = paramSet.TessLevelBevel + 2; // Beveling vertices

                // Rows per half bevel, using integer division. TessLevelBevel 1 gives bDim 3 and
                // bHDim 2. TessLevelBevel 2 gives bDim 4 and still bHDim 2. TessLevelBevel 3 gives
                // bDim 5 and bHDim 3. Every step across a bevel below divides by bHDim - 1.
                int bHDim = (bDim + 1) / 2;     // Half-circle beveling row size


                float dU = 0;       // Increment of u for successive vertices
                float dV = 0;       // Increment of v for successive vertices

                float x0 = 0;       // Base x of u parmeter
                float y0 = 0;       // Base y of v parameter

                float start = 0;    // Start parameter 1
                float start2 = 0;   // Start parameter 2

                // BevelRadiusAbs * PI / 4 is half of the quarter-circle arc r·π/2. Each ratio
                // below adds two of these halves to a face's flat size, so each side of a face
                // receives half of an edge's rounded arc. Radius 1 gives about 0.785.
                double bevelL = (paramSet.BevelRadiusAbs * Math.PI / (2 * 2));    // Half-circle bevel length

                uCoord = new float[paramSet.NumVertsCyl];
                vCoord = new float[paramSet.NumVertsCyl];

                // a indexes uCoord and b indexes vCoord. Every write increments both, so they stay
                // equal, and the array position alone ties a UV pair to its vertex. Reordering or
                // resizing any block below shifts every later pair.
                int a = 0;
                int b = 0;

                //
                // Width face
                //
                if (paramSet.Width_Flat != 0)
                {
                    // Flat mode
                    if (paramSet.Texturable == TextureMode3D.Flat)
                    {
                        // start is the fraction of the unrolled width taken by one half-bevel at
                        // each end. Width_Flat 2 and radius 1 give 0.785 / (2 + 1.571) ≈ 0.22, so
                        // the straight part spans u 0.22 to 0.78. start2 is the same fraction
                        // measured against Height_Flat.
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL));
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL));

                        // dU spreads the hDim vertices evenly over the straight part; with hDim 2
                        // and start 0.22, dU ≈ 0.56. dV crosses the half-bevel in bHDim - 1 steps,
                        // so the last v value lands exactly start2 away from the base.
                        dU = (1 - start * 2) / (hDim - 1);
                        dV = start2 / (bHDim - 1);

                        // y0 = 1 - start2 puts this strip in the top start2 of the v range,
                        // climbing from 1 - start2 to 1.
                        y0 = 1 - start2;

                        // Front left side
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                // u is mirrored (1 minus the value), so this strip runs from 1 -
                                // start down to start, while the next strips run upward from
                                // start.
                                uCoord[a++] = 1.0f - (u * dU + start);
                                vCoord[b++] = v * dV + y0;
                            }
                        }

                        // Bottom side
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL));
                        // The following pair borders a face whose v span comes from Depth_Flat, so
                        // start2 and dV are recomputed from it. This strip descends from 1 to 1 -
                        // start2.
                        dV = start2 / (bHDim - 1);
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + start;
                                vCoord[b++] = 1f - v * dV;
                            }
                        }

                        // Top side
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + start;
                                // Low-v counterpart of the previous strip, descending from start2
                                // to 0.
                                vCoord[b++] = start2 - v * dV;
                            }
                        }


                        // Back left side

                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL));
                        // Back to the Height_Flat ratio; this strip descends from 1 to 1 - start2.
                        dV = start2 / (bHDim - 1);
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + start;
                                vCoord[b++] = 1.0f - v * dV;
                            }
                        }

                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL));
                        dV = start2 / (bHDim - 1);
                        // y0 = start2 makes the next strip run from start2 down to 0, the low-v
                        // partner of the previous strip.
                        y0 = start2;

                        // Bottom side
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + start;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Depth_Flat ratio again for two strips. The first descends from 1, and
                        // the unlabelled second loop descends from start2 to 0.
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL));
                        dV = start2 / (bHDim - 1);

                        // Top side
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + start;
                                vCoord[b++] = 1f - v * dV;
                            }
                        }
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + start;
                                vCoord[b++] = start2 - v * dV;
                            }
                        }
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL));
                        dV = start2 / (bHDim - 1);

                        // Back left side
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                // The last width strip mirrors u like the first one and climbs in
                                // v from 0 to start2.
                                uCoord[a++] = 1.0f - (u * dU + start);
                                vCoord[b++] = v * dV;
                            }
                        }
                    }
                    // Cross mode
                    else
                    {
                        // Cross mode places each face in a cell one third wide and one half high,
                        // so both ratios are divided accordingly. With the numbers above and
                        // Height_Flat 2, start ≈ 0.073 and start2 ≈ 0.11.
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL) / 3);
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL) / 2);
                        // dU covers the straight part of a one-third-wide cell, 1/3 - 2·start. x0
                        // = 1/3 - start is the right end of that part, so the first strip counts u
                        // down to start inside the first column.
                        dU = (1f / 3f - start * 2) / (hDim - 1);
                        x0 = 1f / 3f - start;

                        dV = start2 / (bHDim - 1);
                        // The first strip occupies the top start2 of v, from 1 - start2 to 1.
                        y0 = 1 - start2;
                        // Front left side
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = x0 - u * dU;
                                vCoord[b++] = v * dV + y0;
                            }
                        }

                        // Bottom side
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL) / 2);
                        dV = start2 / (bHDim - 1);
                        // x0 = 2/3 + start starts inside the third column; u then rises to 1 -
                        // start.
                        x0 = 2f / 3f + start;

                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = 1f - v * dV;
                            }
                        }

                        // Top side
                        y0 = 1f / 2f + start2;
                        // With y0 = 1/2 + start2, this strip descends to exactly 1/2, the lower
                        // edge of the upper row of cells.
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Back left side
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL) / 3);
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL) / 2);

                        dV = start2 / (bHDim - 1);
                        // x0 = start returns to the first column, rising to 1/3 - start, while v
                        // descends from 1/2.
                        x0 = start;
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = 1f / 2f - v * dV;
                            }
                        }

                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL) / 2);
                        dV = start2 / (bHDim - 1);


                        // y0 = start2 sends the next strip from start2 down to 0, the bottom edge
                        // of the lower row.
                        y0 = start2;

                        // Bottom side
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL) / 2);
                        dV = start2 / (bHDim - 1);

                        // Top side
                        x0 = 2f / 3f + start;
                        // Third column again, descending from 1/2 by the Depth_Flat-based start2
                        // set just above.
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = 1f / 2f - v * dV;
                            }
                        }
                        // Partner strip at the bottom of the third column, from start2 down to 0.
                        y0 = start2;
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Back left side
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL) / 2);
                        dV = start2 / (bHDim - 1);
                        // The closing width strip is mirrored in u, from 1/3 - start down to
                        // start, and climbs in v from 1/2.
                        x0 = 1f / 3f - start;
                        for (u = 0; u < hDim; u++)
                        {
                            for (v = 0; v < bHDim; v++)
                            {
                                uCoord[a++] = x0 - u * dU;
                                vCoord[b++] = 1f / 2f + v * dV;
                            }
                        }
                    }
                }

                //
                // Length face
                //
                if (paramSet.Height_Flat != 0)
                {
                    // Flat mode
                    if (paramSet.Texturable == TextureMode3D.Flat)
                    {
                        // The height section puts the length rows (vDim) in the outer loop and the
                        // half-bevel columns (bHDim) in the inner loop, the reverse of the width
                        // section. Here consecutive entries step across the bevel in u.
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL));
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL));
                        // dU now spans a half-bevel, and dV spans the straight length from 1 -
                        // start2 down to start2. Height_Flat 2, radius 1 and TessLevelY 0 give
                        // vDim 2 and dV ≈ 0.56.
                        dU = start / (bHDim - 1);
                        dV = (1 - 2 * start2) / (vDim - 1);

                        // x0 = 1 - start places this strip in the rightmost start of u, from 1 -
                        // start to 1.
                        x0 = 1f - start;
                        y0 = 1f - start2;

                        // Front right top
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 + u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Left side
                        start = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL));
                        // Strips next to the depth faces take their width from Depth_Flat. This
                        // one covers u 0 to start, and its partner below covers 1 - start to 1.
                        dU = start / (bHDim - 1);

                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        x0 = 1f - start;
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Right side
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL));
                        // Width_Flat ratio again for the pair at the left and right edges of u.
                        dU = start / (bHDim - 1);
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }
                        x0 = 1f - start;
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Bottom side
                        start = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL));
                        // Depth_Flat pair once more, at both u edges.
                        dU = start / (bHDim - 1);

                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        x0 = 1f - start;
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Back right top
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL));
                        // The final strip returns to the Width_Flat ratio at the left edge,
                        // completing the section's eight strips.
                        dU = start / (bHDim - 1);

                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }
                    }
                    // Cross mode
                    else
                    {
                        // Cross-mode height strips divide the ratios by 3 and 2. dV covers 0.5 -
                        // 2·start2, so the upper strips run from 1 - start2 down to 1/2 + start2.
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL) / 3);
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL) / 2);
                        dU = start / (bHDim - 1);
                        dV = (0.5f - 2 * start2) / (vDim - 1);

                        // x0 = 1/3 - start puts this strip just left of the first column boundary,
                        // from 1/3 - start up to 1/3.
                        x0 = 1f / 3f - start;
                        y0 = 1f - start2;

                        // Front right top
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 + u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Left side
                        start = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL) / 3);
                        dU = start / (bHDim - 1);
                        // Depth_Flat-based pair at both ends of the middle column: 1/3 up to 1/3 +
                        // start, then 2/3 - start up to 2/3.
                        x0 = 1f / 3f;

                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        x0 = 2f / 3f - start;
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Right side
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL) / 3);
                        dU = start / (bHDim - 1);
                        // Lower row of cells: y0 = 1/2 - start2 makes v descend from there to
                        // start2. The Width_Flat pair covers 0 to start and 1/3 - start to 1/3.
                        y0 = 1f / 2f - start2;
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }
                        x0 = 1f / 3f - start;
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }
                        start = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL) / 3);
                        dU = start / (bHDim - 1);
                        // Depth_Flat-based pair in the middle column of the lower row, at the same
                        // u positions as the upper-row pair.
                        x0 = 1f / 3f;
                        y0 = 1f / 2f - start2;
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }
                        x0 = 2f / 3f - start;
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL) / 3);
                        dU = start / (bHDim - 1);
                        // Back to the upper row for the last strip, at u 0 to start.
                        y0 = 1f - start2;
                        for (v = 0; v < vDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }
                    }
                }

                //
                // Depth face
                //
                if (paramSet.Depth_Flat != 0)
                {
                    // Flat mode
                    if (paramSet.Texturable == TextureMode3D.Flat)
                    {
                        // Depth section: zDim rows along the depth axis and bHDim entries across
                        // the bevel. Several strips below swap roles, filling u from the length
                        // step and v from the bevel step, so on those faces the strip runs along
                        // u.
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL));
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL));
                        dU = start / (bHDim - 1);
                        dV = (1 - 2 * start2) / (zDim - 1);

                        x0 = start;
                        y0 = 1f - start2;
                        // Lower right side
                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                // x0 = start with u subtracted, so this strip runs from start down
                                // to 0 while v descends over the straight length.
                                uCoord[a++] = x0 - u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Lower left side
                        start = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL));
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL));
                        dU = start / (bHDim - 1);

                        dV = (1 - 2 * start2) / (zDim - 1);

                        // start and start2 now come from Height_Flat and Depth_Flat, and the axes
                        // are swapped. u falls from 1 - start2 to start2 along the depth, and v
                        // crosses the bevel from 0 to start.
                        x0 = 1f - start2;
                        y0 = 1f - start;

                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 - v * dV;
                                vCoord[b++] = u * dU;
                            }
                        }

                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 - v * dV;
                                // Same u run, with v from 1 - start up to 1.
                                vCoord[b++] = y0 + u * dU;
                            }
                        }

                        // Upper left side
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL));
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL));
                        dU = start / (bHDim - 1);
                        dV = (1 - 2 * start2) / (zDim - 1);

                        // Unswapped again: v climbs from start2 to 1 - start2. u covers 0 to start
                        // here and 1 - start to 1 in the next block.
                        x0 = start;
                        y0 = start2;

                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU;
                                vCoord[b++] = y0 + v * dV;
                            }
                        }

                        x0 = 1f - start;
                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 + u * dU;
                                vCoord[b++] = y0 + v * dV;
                            }
                        }

                        // Upper right side
                        start = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL));
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL));
                        // Swapped strips: the across-bevel ratio comes from Height_Flat (start2)
                        // and the length ratio from Depth_Flat (start). u climbs from start to 1 -
                        // start. v falls from 1 to 1 - start2, then in the next block from start2
                        // to 0.
                        dU = start2 / (bHDim - 1);
                        dV = (1 - 2 * start) / (zDim - 1);
                        x0 = start;

                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 + v * dV;
                                vCoord[b++] = 1f - u * dU;
                            }
                        }

                        y0 = start2;

                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 + v * dV;
                                vCoord[b++] = y0 - u * dU;
                            }
                        }

                        // Lower right side
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL));
                        dU = start / (bHDim - 1);
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL));
                        dV = (1 - 2 * start2) / (zDim - 1);

                        y0 = 1f - start2;
                        // Lower right side
                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                // Last depth strip: u from 1 down to 1 - start, with v descending
                                // over the straight length.
                                uCoord[a++] = 1f - u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }
                    }
                    // Cross mode
                    else
                    {
                        // The first cross-mode depth strip lies in the lower row of the third
                        // column. u falls from 2/3 + start to 2/3, and v falls from 1/2 - start2
                        // to start2.
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL) / 3);
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL) / 2);
                        dU = start / (bHDim - 1);
                        dV = (0.5f - 2 * start2) / (zDim - 1);

                        x0 = 2f / 3 + start;
                        y0 = 1f / 2f - start2;

                        // Lower right side
                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 - u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }

                        // Lower left side
                        start = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL) / 3);
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL) / 2);
                        dU = start2 / (bHDim - 1);
                        // Swapped strips in the middle column. The length ratio is divided by 3,
                        // so u falls from 2/3 - start to 1/3 + start. v crosses the bevel from 1/2
                        // to 1/2 + start2 here, then from 1 - start2 to 1.
                        dV = (1f / 3f - 2 * start) / (zDim - 1);
                        x0 = 2 / 3f - start;
                        y0 = 1f / 2f;

                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 - v * dV;
                                vCoord[b++] = u * dU + y0;
                            }
                        }

                        y0 = 1f - start2;
                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 - v * dV;
                                vCoord[b++] = y0 + u * dU;
                            }
                        }

                        // Upper left side
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL) / 3);
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL) / 2);
                        dU = start / (bHDim - 1);
                        dV = (0.5f - 2 * start2) / (zDim - 1);

                        // Upper row of the third column: v climbs from 1/2 + start2 to 1 - start2.
                        // u covers 2/3 to 2/3 + start, then 1 - start to 1.
                        x0 = 2f / 3f;
                        y0 = 0.5f + start2;

                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = u * dU + x0;
                                vCoord[b++] = y0 + v * dV;
                            }
                        }

                        x0 = 1f - start;
                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 + u * dU;
                                vCoord[b++] = y0 + v * dV;
                            }
                        }

                        // Upper right side
                        start = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL) / 3);
                        start2 = (float)(bevelL / (paramSet.Height_Flat + 2 * bevelL) / 2);
                        dU = start2 / (bHDim - 1);
                        dV = (1f / 3f - 2 * start) / (zDim - 1);
                        // Middle column again with swapped axes: u rises from 1/3 + start to 2/3 -
                        // start. v falls from 1/2 to 1/2 - start2, then from start2 to 0.
                        x0 = 1f / 3f + start;

                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 + v * dV;
                                vCoord[b++] = 1f / 2f - u * dU;
                            }
                        }

                        y0 = start2;

                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = x0 + v * dV;
                                vCoord[b++] = y0 - u * dU;
                            }
                        }

                        // Lower right side
                        start = (float)(bevelL / (paramSet.Width_Flat + 2 * bevelL) / 3);
                        dU = start / (bHDim - 1);
                        start2 = (float)(bevelL / (paramSet.Depth_Flat + 2 * bevelL) / 2);
                        dV = (0.5f - 2 * start2) / (zDim - 1);

                        // Closing strip in the lower row of the third column: u from 1 down to 1 -
                        // start, v from 1/2 - start2 down to start2.
                        y0 = 1f / 2f - start2;
                        for (v = 0; v < zDim; v++)
                        {
                            for (u = 0; u < bHDim; u++)
                            {
                                uCoord[a++] = 1 - u * dU;
                                vCoord[b++] = y0 - v * dV;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Writes the vertices of eight rounded corners into verts starting at vbOffset, then
            /// their triangles into ib starting at ibOffset. Each corner is swept in rows of
            /// constant height, plus runs of coincident pole vertices. Every vertex sits at a
            /// corner point from cc plus radius times a direction that is also its normal.
            /// faceOffset is passed by reference and is advanced by each face helper's return
            /// value.
            /// </summary>
            private static void CreateSphereVertices(Zalrafen.Kernel.Engine.VertexPNBT* verts, UInt32* ib, CubePS paramSet, ref CreateContext cc, int vbOffset, int ibOffset, ref ushort faceOffset)
            {
                // t2 is a quarter turn. It is both the azimuth step between corners (added to t3)
                // and the angle offset that starts the bottom rows.
                double t2 = Math.PI / 2;                                 // Quarter circle
                // incr and incrH are the same angle, π / (2·(TessLevelBevel + 1)), so hDim - 1
                // steps cover exactly a quarter turn. TessLevelBevel 1 gives π/4 and azimuths 0,
                // π/4, π/2.
                double incr = (2 * Math.PI) / (4 * (paramSet.TessLevelBevel + 1));  // Circle tesselation
                double incrH = Math.PI / (2 * (paramSet.TessLevelBevel + 1));  // Half circle tesselation
                double t3 = 0;

                int j, i;

                // Both equal TessLevelBevel + 2, the same count bDim uses for the bevel strips.
                int hDim = paramSet.TessLevelBevel + 2;     // Beveling vertices
                int vDim = paramSet.TessLevelBevel + 2;

                // bHDim splits a quarter sweep into two overlapping halves. With TessLevelBevel 1,
                // hDim is 3 and bHDim 2, so index 1 belongs to both halves.
                int bHDim = (hDim + 1) / 2;     // Half-circle beveling row size


                float sins, sinh;
                float x, z;


                // vCount is the write position in verts and starts at vbOffset. uCount and vCount2
                // start at 0 because the UV arrays hold only this corner set.
                int vCount = vbOffset;
                int iCount = 0;
                int uCount = 0;
                int vCount2 = 0;
                float[] uCoord;     // Sphere U texture coordinates
                float[] vCoord;     // Sphere V texture coordinates

                // The loops below read uCoord and vCoord strictly in step with the vertex writes.
                // CalculateSphereUVs must therefore produce entries in exactly this emission order
                // and at least as many: 13 per corner and 104 in total for TessLevelBevel 1.
                CalculateSphereUVs(paramSet, out uCoord, out vCoord);

                //
                // Up side
                //
                for (int hh = 0; hh < 4; hh++)
                {
                    // Corner per hh: 0 → (innerX0, innerZ1), 1 → (innerX1, innerZ1), 2 → (innerX1,
                    // innerZ0), 3 → (innerX0, innerZ0). This walks around the box while t3 turns a
                    // quarter each step.
                    float x0 = (hh == 1 || hh == 2) ? cc.innerX1 : cc.innerX0;
                    float z1 = (hh < 2) ? cc.innerZ1 : cc.innerZ0;

                    // From above we start with the outer edge of the bevel. Left edge first.
                    for (i = 0; i < hDim - 1; i++)
                    {
                        // The pole is written hDim - 1 times at the same position with normal (0,
                        // 1, 0), one copy per span of the following row. The copies differ only in
                        // their UV entries.
                        verts[vCount++].Set(
                            x0,
                            cc.innerY0 + cc.radius,
                            z1,
                            0, 1, 0,
                            uCoord[uCount++],
                            vCoord[vCount2++],
                            0, 0, 0, 1);
                    }

                    // Now we draw the edge spans at the outer edge
                    for (j = 1; j < bHDim; j++)
                    {
                        // The first output of SinCosSnap scales the ring's horizontal radius. The
                        // second becomes the height and the y normal component for the whole row.
                        SinCosSnap(j * incrH, out sinh, out sins);

                        for (i = 0; i < hDim; i++)
                        {
                            // The azimuth is i·incr offset by t3, so each corner sweeps its own
                            // quarter turn. The two outputs become the z and x of the direction.
                            SinCosSnap(i * incr + t3, out z, out x);

                            // Negating x mirrors the sweep before both components are scaled by
                            // the ring factor. The resulting (x, sins, z) is used as the normal
                            // and, times radius, as the offset from the corner point.
                            x *= -sinh;
                            z *= sinh;

                            verts[vCount++].Set(
                                x0 + cc.radius * x,
                                cc.innerY0 + cc.radius * sins,
                                z1 + cc.radius * z,
                                x, sins, z,
                                uCoord[uCount++],
                                vCoord[vCount2++],
                                0, 0, 0, 1);
                        }
                    }

                    // Now we draw the remaining bottom part of the cross span. Half of all but the
                    // very last vertice
                    for (j = bHDim - 1; j < hDim; j++)
                    {
                        // This loop restarts at j = bHDim - 1, the last row of the previous loop,
                        // so that row is emitted again. Only azimuth indices 0 to bHDim - 1 are
                        // written here, the first half of each row.
                        float b1;       // ball radius at cross intersection between top bevel and upper body

                        SinCosSnap(j * incrH, out b1, out sins);

                        // Upper half of cross contains full number of vertices
                        for (i = 0; i < bHDim; i++)
                        {
                            SinCosSnap(i * incr + t3, out z, out x);

                            x *= -b1;
                            z *= b1;

                            verts[vCount++].Set(
                                x0 + cc.radius * x,
                                cc.innerY0 + cc.radius * sins,
                                z1 + cc.radius * z,
                                x, sins, z,
                                uCoord[uCount++],
                                vCoord[vCount2++],
                                0, 0, 0, 1);
                        }
                    }

                    // Last row of the cross is only half a row of vertices
                    for (j = bHDim - 1; j < hDim; j++)
                    {
                        float b1;       // ball radius at cross intersection between top bevel and upper body

                        SinCosSnap(j * incrH, out b1, out sins);

                        // Second half of the same rows, azimuth indices bHDim - 1 to hDim - 1.
                        // Index bHDim - 1 appears in both halves, so the halves share positions
                        // but own separate vertices and UVs.
                        for (i = bHDim - 1; i < hDim; i++)
                        {
                            SinCosSnap(i * incr + t3, out z, out x);

                            x *= -b1;
                            z *= b1;


                            verts[vCount++].Set(
                                x0 + cc.radius * x,
                                cc.innerY0 + cc.radius * sins,
                                z1 + cc.radius * z,
                                x, sins, z,
                                uCoord[uCount++],
                                vCoord[vCount2++],
                                0, 0, 0, 1);
                        }
                    }

                    // Now move to next cross span
                    t3 += t2;
                }


                //
                // Bottom side. This is like top except that each vertice coordinate has minus prefix
                //
                t3 = 0;

                // Bottom corners use the same corner order and a reset t3. Heights come from
                // innerY1, and angles start a quarter turn later (j·incrH + t2). The half rows
                // come first and the full rows and pole last, the reverse of the top.
                for (int hh = 0; hh < 4; hh++)
                {
                    float x0 = (hh == 1 || hh == 2) ? cc.innerX1 : cc.innerX0;
                    float z1 = (hh < 2) ? cc.innerZ1 : cc.innerZ0;

                    // Now we draw the edge spans at the outer edge. Next the three quarters
                    // of the vectical bevel cross span above cross intersection
                    for (j = 0; j < bHDim; j++)
                    {
                        float b0;       // ball radius at cross intersection between upper bevel and cylinder

                        SinCosSnap(j * incrH + t2, out b0, out sins);

                        // First half of each row, azimuth indices 0 to bHDim - 1, for rows j = 0
                        // to bHDim - 1.
                        for (i = 0; i < bHDim; i++)
                        {
                            SinCosSnap(i * incr + t3, out z, out x);

                            x *= -b0;
                            z *= b0;

                            verts[vCount++].Set(
                                x0 + cc.radius * x,
                                cc.innerY1 + cc.radius * sins,
                                z1 + cc.radius * z,
                                x, sins, z,
                                uCoord[uCount++],
                                vCoord[vCount2++],
                                0, 0, 0, 1);
                        }
                    }

                    // Now we draw the remaining bottom part of the cross span. Next the quarter
                    // vectical bevel cross span below cross intersection
                    for (j = 0; j < bHDim; j++)
                    {
                        float b0;       // ball radius at cross intersection between left bevel and cylinder

                        SinCosSnap(j * incrH + t2, out b0, out sins);

                        // Bottom two thirds of cross has the same number of vertices for all rows
                        for (i = bHDim - 1; i < hDim; i++)
                        {
                            // Second half of the same rows. The shared index bHDim - 1 is written
                            // again, as on the top.
                            SinCosSnap(i * incr + t3, out z, out x);

                            x *= -b0;
                            z *= b0;

                            verts[vCount++].Set(
                                x0 + cc.radius * x,
                                cc.innerY1 + cc.radius * sins,
                                z1 + cc.radius * z,
                                x, sins, z,
                                uCoord[uCount++],
                                vCoord[vCount2++],
                                0, 0, 0, 1);
                        }
                    }

                    // Last row of the cross is only half a row of vertices
                    for (j = bHDim - 1; j < vDim - 1; j++)
                    {
                        float b1;       // ball radius at cross intersection between left bevel and upper body

                        // Full rows resume at j = bHDim - 1 and stop before vDim - 1, because the
                        // last ring is replaced by the pole copies below. With TessLevelBevel 1
                        // this is the single row j = 1.
                        SinCosSnap(j * incrH + t2, out b1, out sins);

                        for (i = 0; i < hDim; i++)
                        {
                            SinCosSnap(i * incr + t3, out z, out x);

                            x *= -b1;
                            z *= b1;


                            verts[vCount++].Set(
                                x0 + cc.radius * x,
                                cc.innerY1 + cc.radius * sins,
                                z1 + cc.radius * z,
                                x, sins, z,
                                uCoord[uCount++],
                                vCoord[vCount2++],
                                0, 0, 0, 1);
                        }
                    }

                    // Pole copies at innerY1 - radius with normal (0, -1, 0), one per span of the
                    // last full row.
                    for (i = 0; i < hDim - 1; i++)
                    {
                        verts[vCount++].Set(
                            x0,
                            cc.innerY1 - cc.radius,
                            z1,
                            0, -1f, 0,
                            uCoord[uCount++],
                            vCoord[vCount2++],
                            0, 0, 0, 1);
                    }


                    // Now move to next cross span
                    t3 += t2;
                }


                //
                // Fill index buffer
                //

                int rowLenIn = (paramSet.TessLevelBevel + 3) / 2 - 1;
                // Integer division again. TessLevelBevel 1 gives rowLenIn 1 and face lengths 0.
                // TessLevelBevel 3 gives rowLenIn 2 and face lengths 1.
                int faceLenOut = (paramSet.TessLevelBevel - 1) / 2;
                int faceLenIn = (paramSet.TessLevelBevel - 1) / 2;
                // Indices are written from ibOffset onward, and every helper advances iCount
                // through its ref parameter.
                iCount = ibOffset;

                // Hemisphere, upper half
                for (int hh = 0; hh < 4; hh++)
                {
                    // Each upper corner gets its cap faces and then two CreateFaces runs, matching
                    // the order in which that corner's vertex blocks were written. Each call reads
                    // the faceOffset left by the previous one, so the order must stay. Being a
                    // ushort, faceOffset has each compound sum converted back to ushort.
                    faceOffset += CreateSphereFacesUpHemi(ib, paramSet, rowLenIn, faceOffset, ref iCount);

                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref iCount, faceLenOut, faceLenIn, false);
                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref iCount, faceLenOut, faceLenIn, false);
                }
                // Lower corners reverse the order, running CreateFaces twice before the bottom
                // cap. This matches the bottom vertex blocks, where the half rows come before the
                // full rows and the pole.
                for (int hh = 0; hh < 4; hh++)
                {
                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref iCount, faceLenOut, faceLenIn, false);
                    faceOffset += CreateFaces(ib, paramSet, faceOffset, ref iCount, faceLenOut, faceLenIn, false);

                    faceOffset += CreateSphereFacesLowHemi(ib, paramSet, rowLenIn, faceOffset, ref iCount);
                }
            }

        }
    }

}
