/*
 * Generates indexed triangle-list meshes for three primitives: a capped elliptical drum whose
 * bottom and top sizes may differ, an ellipsoid, and a torus. Each parameter struct holds sizes,
 * alignment and tessellation levels. Its Update computes vertex and face counts and throws when
 * either reaches 65535. SphereRG and TorusRG unbox the parameters in GenerateResource, reuse or
 * create a VResMesh, and call CreateGeo. CreateGeo opens the geometry with BeginLoad, has
 * FillVertexBuffer and FillIndexBuffer write through raw pointers, and closes it with EndLoad. For
 * the cone and sphere, the vertex and index fillers must agree on one buffer layout: rings of
 * segment count plus one, with a duplicated seam vertex, and lid or pole centers repeated once per
 * segment.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using SlimDX;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Annotations;
using Zalrafen.Kernel;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
    #region GeoGenerator Top Class
    /// ------------------------------------------------------------------------------------
    public static partial class GeoGenerator
    {
        public partial class ConeRG : IResourceGenerator
        {
            public static readonly ConeRG SINGLETON = new ConeRG();

            #region Cone Geometry Creator stuff

            /// <summary>
            /// Writes the cone vertices in five consecutive blocks: vertsInRing copies of the
            /// bottom center, ringsHalf bottom rings of vertsInRing+1 vertices, vertsInRing copies
            /// of the top center, ringsHalf top rings, then ringsMid lateral rings. FillIndexBuffer
            /// hard-codes this order. With all tessellation levels 0 the blocks total 3+4+3+4+8 =
            /// 22 vertices, and the caller's buffer must hold them. It also reports the bounding
            /// box corners.
            /// </summary>
            unsafe private static void FillVertexBuffer(VertexPNBT* verts, ConePS paramSet, out Vector3 bbc1, out Vector3 bbc2)
            {
                // origZ defaults to -Length/2, which centers the drum on z=0; the bottom lid sits
                // at origZ and the top lid at origZ + Length.
                float origX = 0;                  //offset of the two circle origins
                float origY = 0;
                float origZ = -paramSet.Length / 2;
                float maxCylAngle = (float)(Math.PI * 2);

                // Radius increment per lid ring: ring i (0-based) sits at (i+1)*step, so the
                // outermost ring reaches exactly half of that end's size. Example: BottomX=4,
                // TessLevelRing=1 gives step 1 and rings at radius 1 and 2.
                float rstepBottomX = paramSet.BottomX / 2 / (paramSet.TessLevelRing + 1);
                float rstepBottomY = paramSet.BottomY / 2 / (paramSet.TessLevelRing + 1);
                float rstepTopX = paramSet.TopX / 2 / (paramSet.TessLevelRing + 1);
                float rstepTopY = paramSet.TopY / 2 / (paramSet.TessLevelRing + 1);

                float lstepX, lstepY;
                // Axial spacing of the lateral rings; there are TessLevelLength+1 gaps, so the
                // last lateral ring lands at Length.
                float ystep = paramSet.Length / (paramSet.TessLevelLength + 1);

                // Angle between neighbouring ring vertices; each ring has TessLevelSegm+3 distinct
                // positions, so there are never fewer than 3 segments.
                float segmstep = 2 * (float)Math.PI / (paramSet.TessLevelSegm + 3);

                int counter = 0;
                float n, nx, ny, nz;

                // vertsInRing counts distinct positions per ring, and each ring is stored with one
                // extra seam vertex. ringsMid here is the number of lateral vertex rings, one more
                // than the band count FillIndexBuffer keeps under the same name.
                int vertsInRing = paramSet.TessLevelSegm + 3;
                int ringsHalf = paramSet.TessLevelRing + 1;
                int ringsMid = (paramSet.TessLevelLength + 2);

                //calculate alignment offsets
                switch (paramSet.AlignX)
                {
                    // Left and Right shift by half the bottom width only, so the bottom end's edge
                    // touches x=0; any other alignment keeps the center at 0.
                    case VAlignmentX.Left:
                        origX = paramSet.BottomX / 2;
                        break;
                    case VAlignmentX.Right:
                        origX = -paramSet.BottomX / 2;
                        break;
                }
                switch (paramSet.AlignY)
                {
                    case VAlignmentY.Bottom:
                        origY = paramSet.BottomY / 2;
                        break;
                    case VAlignmentY.Top:
                        origY = -paramSet.BottomY / 2;
                        break;
                }

                switch (paramSet.AlignZ)
                {
                    // Front puts the bottom lid at z=0 with the drum running along +z; Rear makes
                    // the top lid end at z=0.
                    case VAlignmentZ.Front:
                        origZ = 0;
                        break;
                    case VAlignmentZ.Rear:
                        origZ = -paramSet.Length;
                        break;
                }

                //calculate bounding box
                var xrad = Math.Max(Math.Abs(paramSet.BottomX), Math.Abs(paramSet.TopX)) / 2;
                // The box takes the larger end in each axis, so it encloses the drum whichever end
                // is wider; Abs also covers negative sizes.
                var yrad = Math.Max(Math.Abs(paramSet.BottomY), Math.Abs(paramSet.TopY)) / 2;

                bbc1 = new Vector3(-xrad + origX, -yrad + origY, origZ);
                bbc2 = new Vector3(xrad + origX, yrad + origY, paramSet.Length + origZ);

                // Wrap mode maps lids with u running around the ring and v going from 1 at the
                // center to 0 at the rim. The other mode projects lid positions onto the texture
                // plane, centered at (0.5, 0.5).
                if (paramSet.Texturable == TextureMode.Wrap)
                {
                    // Lids
                    for (int j = 0; j < vertsInRing; j++)
                    {
                        // One center copy per segment, each with its own u, so each fan triangle
                        // gets a distinct texture coordinate at its tip; u spans 0..1 over the
                        // vertsInRing copies.
                        verts[j].Set(origX, origY, origZ, 0, 0, -1, ((float)j) / (vertsInRing - 1), 1, 0, 0, 0, 1);
                    }

                    counter = vertsInRing;

                    for (int i = 0; i < ringsHalf; i++)
                    {
                        for (int j = 0; j < vertsInRing + 1; j++)
                        {
                            int k = j == vertsInRing ? 0 : j; // make sure last tris is slightly wider (for better texture alignment)

                            // Bottom rings go around with decreasing angle. The seam vertex
                            // j=vertsInRing repeats the angle of j=0 but gets u=1, so the texture
                            // does not jump back across the last segment.
                            verts[j + counter].Set(
                                (i + 1) * rstepBottomX * (float)Math.Cos(maxCylAngle - k * segmstep) + origX,
                                (i + 1) * rstepBottomY * (float)Math.Sin(maxCylAngle - k * segmstep) + origY,
                                origZ, 0, 0, -1,
                                ((float)j) / vertsInRing, 1 - ((float)(i + 1)) / ringsHalf, 0, 0, 0, 1);
                        }

                        // Each ring takes vertsInRing+1 slots because of the seam duplicate;
                        // FillIndexBuffer steps through rings by the same stride.
                        counter += vertsInRing + 1;
                    }

                    for (int j = 0; j < vertsInRing; j++)
                    {
                        // Top center copies run u from 1 down to 0, mirroring the bottom lid.
                        verts[j + counter].Set(origX, origY, paramSet.Length + origZ, 0, 0, 1, 1 - ((float)j) / (vertsInRing - 1), 1, 0, 0, 0, 1);
                    }

                    counter += vertsInRing;

                    for (int i = 0; i < ringsHalf; i++)
                    {
                        for (int j = 0; j < vertsInRing + 1; j++)
                        {
                            int k = j == 0 ? vertsInRing : j; // make sure last tris is slightly wider (for better texture alignment)

                            // While j rises, vertsInRing - k runs 0, vertsInRing-1, ..., 1, 0, so
                            // the top ring is walked in increasing angle, the opposite of the
                            // bottom ring. With the shared index template this reverses triangle
                            // winding, giving the lid facing +z.
                            verts[j + counter].Set(
                                (i + 1) * rstepTopX * (float)Math.Cos(maxCylAngle - (vertsInRing - k) * segmstep) + origX,
                                (i + 1) * rstepTopY * (float)Math.Sin(maxCylAngle - (vertsInRing - k) * segmstep) + origY,
                                paramSet.Length + origZ, 0, 0, 1,
                                1 - ((float)j) / vertsInRing, 1 - ((float)(i + 1)) / ringsHalf, 0, 0, 0, 1);
                        }

                        counter += vertsInRing + 1;
                    }
                }
                else
                {
                    // In planar mode nTexX/nTexY hold the ring offset from the lid center before
                    // alignment, so the texture coordinates do not depend on AlignX or AlignY.
                    float nTexX = 0, nTexY = 0;

                    // Lids
                    for (int j = 0; j < vertsInRing; j++)
                    {
                        // Centers sit at the middle of the planar texture.
                        verts[j].Set(origX, origY, origZ, 0, 0, -1, 0.5f, 0.5f, 0, 0, 0, 1);
                    }

                    counter = vertsInRing;

                    for (int i = 0; i < ringsHalf; i++)
                    {
                        for (int j = 0; j < vertsInRing + 1; j++)
                        {
                            int k = j == vertsInRing ? 0 : j; // make sure last tris is slightly wider (for better texture alignment)
                            nTexX = (i + 1) * rstepBottomX * (float)Math.Cos(maxCylAngle - k * segmstep);
                            nTexY = (i + 1) * rstepBottomY * (float)Math.Sin(maxCylAngle - k * segmstep);

                            // u = offset/BottomX + 0.5 maps the rim at ±BottomX/2 onto 0..1, and v
                            // is flipped so +y goes toward v=0. Example: BottomX=4 with offset 2
                            // gives u=1.
                            verts[j + counter].Set(
                                nTexX + origX,
                                nTexY + origY,
                                origZ, 0, 0, -1,
                                nTexX / paramSet.BottomX + 0.5f,
                                0.5f - nTexY / paramSet.BottomY,
                                0, 0, 0, 1);
                        }

                        counter += vertsInRing + 1;
                    }

                    for (int j = 0; j < vertsInRing; j++)
                    {
                        verts[j + counter].Set(origX, origY, paramSet.Length + origZ, 0, 0, 1, 0.5f, 0.5f, 0, 0, 0, 1);
                    }

                    counter += vertsInRing;

                    for (int i = 0; i < ringsHalf; i++)
                    {
                        for (int j = 0; j < vertsInRing + 1; j++)
                        {
                            int k = j == 0 ? vertsInRing : j; // make sure last tris is slightly wider (for better texture alignment)
                            nTexX = (i + 1) * rstepTopX * (float)Math.Cos(maxCylAngle - (vertsInRing - k) * segmstep);
                            nTexY = (i + 1) * rstepTopY * (float)Math.Sin(maxCylAngle - (vertsInRing - k) * segmstep);

                            // Same planar mapping, using the top end's sizes.
                            verts[j + counter].Set(
                                nTexX + origX,
                                nTexY + origY,
                                paramSet.Length + origZ, 0, 0, 1,
                                nTexX / paramSet.TopX + 0.5f,
                                0.5f - nTexY / paramSet.TopY,
                                0, 0, 0, 1);
                        }

                        counter += vertsInRing + 1;
                    }
                }

                //drum lateral surface
                float lstepXB = ((paramSet.TessLevelRing + 1) * (paramSet.BottomX / 2 / (paramSet.TessLevelRing + 1)));
                // Each product reduces to the full half-size of its end, the same as the outermost
                // lid ring's radius, so the lateral surface meets the lid rims. XB/YB belong to
                // the bottom end and XE/YE to the top.
                float lstepYB = ((paramSet.TessLevelRing + 1) * (paramSet.BottomY / 2 / (paramSet.TessLevelRing + 1)));
                float lstepXE = ((paramSet.TessLevelRing + 1) * (paramSet.TopX / 2 / (paramSet.TessLevelRing + 1)));
                float lstepYE = ((paramSet.TessLevelRing + 1) * (paramSet.TopY / 2 / (paramSet.TessLevelRing + 1)));

                // Squared length, used in the slope term of the normal below.
                float l2 = paramSet.Length * paramSet.Length;

                for (int i = 0; i < ringsMid; i++)
                {
                    // ratio goes from 0 at the bottom ring to 1 at the top, so the elliptical
                    // radii change linearly along the axis.
                    float ratio = (float)i / (ringsMid - 1f);
                    lstepX = Misc.Lerp(lstepXB, lstepXE, ratio);
                    lstepY = Misc.Lerp(lstepYB, lstepYE, ratio);

                    for (int j = 0; j < vertsInRing + 1; j++)
                    {
                        int k = j == vertsInRing ? 0 : j; // make sure last tris is slightly wider (for better texture alignment)
                        // phs matches the bottom ring angles. Each lateral vertex therefore shares
                        // its position with a lid rim vertex, but it is a separate vertex with its
                        // own normal.
                        float phs = maxCylAngle - k * segmstep;

                        float sin = (float)Math.Sin(phs);
                        float cx = (float)Math.Cos(phs);

                        //Normalberechnung
                        //Analytische Berechnung (Frontend)
                        if (lstepX == 0 && lstepY == 0) { nx = cx; ny = sin; }
                        else
                        {
                            // For an ellipse x=a cos t, y=b sin t, the outward direction is
                            // proportional to (b cos t, a sin t). Where both radii are zero (a
                            // pointed end), the branch above falls back to the circular direction
                            // so the vector is never zero.
                            nx = (lstepY * cx);
                            ny = (lstepX * sin);
                        }
                        // The horizontal part is normalized to unit length first, then combined
                        // with nz below and normalized again.
                        n = (float)Math.Sqrt(nx * nx + ny * ny);
                        nx /= n;
                        ny /= n;

                        var xe = (double)(lstepXE * cx); //endsei
                        xe *= xe;
                        var ye = (double)(lstepYE * sin);
                        ye *= ye;
                        double r2 = Math.Sqrt(xe + ye);

                        var xa = (double)(lstepXB * cx); //Anfangsseitel
                        xa *= xa;
                        var ya = (double)(lstepYB * sin);
                        ya *= ya;
                        double r1 = Math.Sqrt(xa + ya);

                        // nz = (r1 - r2) / sqrt(Length² + (r1 - r2)²), with r1 and r2 the bottom
                        // and top radii in this direction. It is positive when the bottom is wider
                        // and zero for a straight drum. Example: r1=1, r2=0, Length=1 gives nz ≈
                        // 0.707 before the final normalization.
                        nz = (float)((r1 - r2) / Math.Sqrt(l2 + (r1 - r2) * (r1 - r2)));
                        n = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);

                        // u runs from 1 to 0 around the ring, and v from 0 at the bottom ring to 1
                        // at the top ring.
                        verts[j + counter].Set(
                            lstepX * cx + origX, lstepY * sin + origY, i * ystep + origZ, //vertex
                            nx / n, ny / n, nz / n, //normal
                            1.0f - ((float)j) / vertsInRing, ((float)i) / (ringsMid - 1), 0, 0, 0, 1);
                    }

                    counter += vertsInRing + 1;
                }
            }


            /// <summary>
            /// Writes index triples in this order: bottom fan, bottom ring bands, top fan, top ring
            /// bands, lateral bands. Each block's start is computed directly rather than carried in
            /// one running counter. With V = TessLevelSegm+3 the total is 6V + 12V*TessLevelRing +
            /// 6V*(TessLevelLength+1); for all levels 0 that is 18 + 0 + 18 = 36 indices.
            /// </summary>
            unsafe private static void FillIndexBuffer(UInt32* indices, ConePS paramSet)
            {
                int i, j, k;

                int vertsInRing = paramSet.TessLevelSegm + 3;

                int ringsHalf = paramSet.TessLevelRing + 1;

                // Number of lateral quad bands, one less than the vertex rings written by
                // FillVertexBuffer.
                int ringsMid = ((paramSet.TessLevelLength + 1));

                int startIndex = 0;
                int polyInds = 0;

                //lids:
                //each lid will have a center vertex, and tris to connect to the circle (like a pie tort)
                //they will index psudo sequentially, only modified by an offset in the from of the first index of the circle
                UInt32[] lidTriInds = new UInt32[3] { 0, (uint)vertsInRing, ((uint)vertsInRing) + 1 };
                // Quad template between a ring starting at V and the next ring at 2V+1 (stride
                // V+1). It forms triangles (a_j, b_j, b_j+1) and (a_j, b_j+1, a_j+1). Adding
                // startIndex + j moves it to any band and segment.
                UInt32[] lidQuadInds = new UInt32[6] { (uint)vertsInRing, (((uint)vertsInRing) + 1) * 2 - 1, ((uint)vertsInRing + 1) * 2, (uint)vertsInRing, ((uint)vertsInRing + 1) * 2, (uint)vertsInRing + 1 };

                for (j = 0; j < vertsInRing; j++)
                {
                    // Triangle j joins center copy j to vertices j and j+1 of the first bottom
                    // ring, which starts at index V.
                    indices[j * 3 + 0] = lidTriInds[0] + (uint)j;
                    indices[j * 3 + 1] = lidTriInds[1] + (uint)j;
                    indices[j * 3 + 2] = lidTriInds[2] + (uint)j;
                }

                // Top fan offset: the bottom fan (3V indices) plus TessLevelRing bands of 6V,
                // which is (2*TessLevelRing+1)*3V. startIndex is the top center block: V bottom
                // centers plus TessLevelRing+1 rings of V+1. Example: V=3, TessLevelRing=1 gives
                // 27 and 11.
                polyInds = (2 * paramSet.TessLevelRing + 1) * (paramSet.TessLevelSegm + 3) * 3;
                startIndex = (paramSet.TessLevelSegm + 3) * 2 + 1 + paramSet.TessLevelRing * (paramSet.TessLevelSegm + 4);
                for (j = 0; j < vertsInRing; j++)
                {
                    indices[j * 3 + 0 + polyInds] = lidTriInds[0] + (uint)j + (uint)startIndex;
                    indices[j * 3 + 1 + polyInds] = lidTriInds[1] + (uint)j + (uint)startIndex;
                    indices[j * 3 + 2 + polyInds] = lidTriInds[2] + (uint)j + (uint)startIndex;
                }

                // Bottom bands start right after the bottom fan; i starts at 1 because ringsHalf
                // rings form ringsHalf-1 bands.
                polyInds = ((paramSet.TessLevelSegm + 3) * 3); // *3 attention!!!!
                startIndex = 0;
                for (i = 1; i < ringsHalf; i++)
                {
                    for (j = 0; j < vertsInRing; j++)
                    {
                        indices[polyInds + 0] = lidQuadInds[0] + (uint)j + (uint)startIndex;
                        indices[polyInds + 1] = lidQuadInds[1] + (uint)j + (uint)startIndex;
                        indices[polyInds + 2] = lidQuadInds[2] + (uint)j + (uint)startIndex;
                        indices[polyInds + 3] = lidQuadInds[3] + (uint)j + (uint)startIndex;
                        indices[polyInds + 4] = lidQuadInds[4] + (uint)j + (uint)startIndex;
                        indices[polyInds + 5] = lidQuadInds[5] + (uint)j + (uint)startIndex;
                        polyInds += 6;
                    }
                    // Advances to the next ring with the same V+1 stride the vertex writer used.
                    startIndex += vertsInRing + 1;
                }

                // Top bands follow the top fan; startIndex again points at the top center block,
                // so the template's V lands on the first top ring.
                polyInds = (2 * paramSet.TessLevelRing + 1) * (paramSet.TessLevelSegm + 3) * 3 + ((paramSet.TessLevelSegm + 3) * 3); // *3 attention!!!!
                startIndex = (paramSet.TessLevelSegm + 3) * 2 + 1 + paramSet.TessLevelRing * (paramSet.TessLevelSegm + 4);
                for (i = 1; i < ringsHalf; i++)
                {
                    for (j = 0; j < vertsInRing; j++)
                    {
                        indices[polyInds + 0] = lidQuadInds[0] + (uint)j + (uint)startIndex;
                        indices[polyInds + 1] = lidQuadInds[1] + (uint)j + (uint)startIndex;
                        indices[polyInds + 2] = lidQuadInds[2] + (uint)j + (uint)startIndex;
                        indices[polyInds + 3] = lidQuadInds[3] + (uint)j + (uint)startIndex;
                        indices[polyInds + 4] = lidQuadInds[4] + (uint)j + (uint)startIndex;
                        indices[polyInds + 5] = lidQuadInds[5] + (uint)j + (uint)startIndex;
                        polyInds += 6;
                    }
                    startIndex += vertsInRing + 1;
                }

                //drum lateral surface
                startIndex += vertsInRing + 1; //offset the counter by the current length of the vtx buffer
                // After the top bands, startIndex is topStart + TessLevelRing*(V+1). The extra V+1
                // added above, plus the template's V, lands on the first lateral ring.
                for (i = 0; i < ringsMid; i++)
                {
                    for (j = 0; j < vertsInRing; j++)
                    {
                        k = j + startIndex;
                        indices[polyInds + 0] = lidQuadInds[0] + (uint)k;
                        indices[polyInds + 1] = lidQuadInds[1] + (uint)k;
                        indices[polyInds + 2] = lidQuadInds[2] + (uint)k;
                        indices[polyInds + 3] = lidQuadInds[3] + (uint)k;
                        indices[polyInds + 4] = lidQuadInds[4] + (uint)k;
                        indices[polyInds + 5] = lidQuadInds[5] + (uint)k;
                        polyInds += 6;
                    }
                    startIndex += vertsInRing + 1;
                }
            }

            #endregion Cone Geometry Creator stuff
        }

        /// <summary>
        /// Parameters for an ellipsoid with full extents Width, Height and Depth along x, y and z.
        /// NumVerts and NumFaces are derived by Update and take no part in equality.
        /// </summary>
        [Obfuscation(Exclude = true), VDNEnum("CGBasicGeo1"), EditorBrowsable(EditorBrowsableState.Never)]
        public struct SpherePS : IResourcePSName
        {
            public float Width, Height, Depth;
            public VAlignmentX AlignX;
            public VAlignmentY AlignY;
            public VAlignmentZ AlignZ;
            public ushort TessLevelRing, TessLevelSegm;

            internal int NumVerts;
            internal int NumFaces;

            public SpherePS(float width, float height, float depth,
                VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ,
                ushort tessLevelSegm, ushort tessLevelRing)
            {
                Width = width;
                Height = height;
                Depth = depth;
                AlignX = alignX;
                AlignY = alignY;
                AlignZ = alignZ;
                TessLevelRing = tessLevelRing;
                TessLevelSegm = tessLevelSegm;

                // The counts stay zero until Update runs; CreateGeo calls Update itself.
                NumVerts = 0;
                NumFaces = 0;
            }

            internal void Update()
            {
                // NumVerts is two pole blocks of V=TessLevelSegm+3 copies plus TessLevelRing+2
                // latitude rings of V+1. NumFaces is two fans of V triangles plus TessLevelRing+1
                // bands of 2V. Example: both levels 0 give 14 vertices and 12 faces.
                NumVerts = 2 * (TessLevelSegm + 3) + (TessLevelRing + 2) * (TessLevelSegm + 4);
                NumFaces = (TessLevelSegm + 3) * 2 + (TessLevelRing + 1) * (TessLevelSegm + 3) * 2;

                // Both counts must stay below 65535 even though 32-bit indices are written. A
                // higher tessellation throws here, before BeginLoad is reached.
                if (NumFaces >= 65535 || NumVerts >= 65535)
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
            }

            public override bool Equals(object obj)
            {
                // Returns false for any other type, including a boxed value of another parameter
                // struct.
                if (obj is SpherePS == false) return false;

                SpherePS para = (SpherePS)obj;

                return
                    para.Width == Width &&
                    para.Height == Height &&
                    para.Depth == Depth &&
                    para.AlignX == AlignX &&
                    para.AlignY == AlignY &&
                    para.AlignZ == AlignZ &&
                    para.TessLevelRing == TessLevelRing &&
                    para.TessLevelSegm == TessLevelSegm;
            }
            public override int GetHashCode()
            {
                // Uses only the sizes, which stays consistent with Equals because equal structs
                // have equal sizes. Sizes are truncated to int, so sets that differ slightly
                // collide. Example: 1 x 2 x 0.5 gives 102 + 2500 = 2602.
                return (int)(Width * 100 + Height) + (int)(Depth * 5000);
            }

            public string GetResourcePSName()
            {
                // Only the sizes appear, so parameter sets that differ in alignment or
                // tessellation share a display name.
                return string.Format("Sphere {0} x {1} x {2}", Width, Height, Depth);
            }
        }

        [Obfuscation(Exclude = true), ValueType("Sphere", ComponentType.Geometry), VDNEnum("CGBasicGeo1"), EditorBrowsable(EditorBrowsableState.Never)]
        public class SphereRG : IResourceGenerator
        {
            /// <summary>
            /// The private constructor leaves this as the only instance.
            /// </summary>
            public static readonly SphereRG SINGLETON = new SphereRG();
            private SphereRG() { }

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // Unboxes the parameters; a different boxed type throws InvalidCastException here,
                // outside the try.
                SpherePS para = (SpherePS)parameterSet;

                // Update runs outside the try, so a too-high tessellation reaches the caller as
                // ArgumentException instead of being logged.
                para.Update();

                Vector3 bbc1 = Vector3Ex.Empty;
                Vector3 bbc2 = Vector3Ex.Empty;

                // Reuses the mesh passed in when it is a VResMesh; otherwise a new one is built on
                // the same manager and device.
                VResMesh ret = reuse is VResMesh ? reuse as VResMesh : new VResMesh(manager, device);

                try
                {
                    GeometryHandle h = ret.GetGeo();
                    CreateGeo(para, h, out bbc1, out bbc2);
                    ret.SetGeo(h, bbc1, bbc2, false);
                }
                catch
                {
                    // Any exception from getting, building or setting the geometry is logged, and
                    // the mesh is returned as it is.
                    VLog.Error(SR.Mesh_Module, SR.E20076, VPopup.Never);
                }

                return ret;
            }

            internal unsafe void CreateGeo(SpherePS paramSet, GeometryHandle geo,
                out Vector3 bbc1, out Vector3 bbc2)
            {
                bbc1 = Vector3Ex.Empty;
                bbc2 = Vector3Ex.Empty;

                // CreateGeo works on its own copy of the struct, so the counts are recomputed here
                // whatever the caller did.
                paramSet.Update();

                if (paramSet.NumVerts > 0 && paramSet.NumFaces > 0)
                {
                    VertexFormat myFVF = VertexFormat.Position | VertexFormat.Normal | VertexFormat.Texture1;

                    GeometryPara para = new GeometryPara();
                    para.UpdatePattern = BufferUpdatePattern.Static;
                    para.Flags = GeometryParaFlags.NormalsGenerate | GeometryParaFlags.SourceGenerate;
                    para.Topology = Topology.TriangleList;
                    para.VertexFormat = myFVF;
                    // 32-bit triangle indices, which is why the index pointer reaches
                    // FillIndexBuffer as UInt32*; there are three indices per face.
                    para.IndexFormat = IndexFormat.Triangle32;
                    para.VertexCount = paramSet.NumVerts;
                    para.IndexCount = paramSet.NumFaces * 3;
                    para.SubsetCount = 1;

                    VertexPNBT* vb;
                    IndexTriangle32* ib;
                    GeometrySubset* pSubset;

                    // BeginLoad fills in the vertex, index and subset pointers, sized by para,
                    // that the code below writes through.
                    geo.BeginLoad(ref para, (void**)&vb, (void**)&ib, &pSubset);

                    try
                    {
                        // Vertices are written first, then indices. Both fillers assume the counts
                        // from Update, so changing a filler's layout means changing Update as
                        // well.
                        FillVertexBuffer(vb, paramSet, out bbc1, out bbc2);
                        FillIndexBuffer((UInt32*)ib, paramSet);

                        // A single subset covers the whole index and vertex range.
                        pSubset->IndexFirst = 0;
                        pSubset->IndexCount = para.IndexCount;
                        pSubset->VertexFirst = 0;
                        pSubset->VertexCount = para.VertexCount;
                    }
                    catch
                    {
                        // Exceptions from the fillers are not rethrown here, so GenerateResource's
                        // catch does not see them.
                        geo.CancelLoad();
                    }

                    geo.EndLoad(-1, -1, -1);
                }
            }

            /// <summary>
            /// Writes V=TessLevelSegm+3 copies of the top pole, then TessLevelRing+2 latitude rings
            /// of V+1 vertices, then V copies of the bottom pole, matching NumVerts. The pole
            /// copies give each fan triangle its own u at the tip.
            /// </summary>
            unsafe private static void FillVertexBuffer(VertexPNBT* verts, SpherePS paramSet,
                out Vector3 bbc1, out Vector3 bbc2)
            {
                float origX = 0;
                float origY = 0;
                float origZ = 0;
                double maxCylAngle = Math.PI * 2;
                float x;
                float y;
                float z;
                float nx;
                float ny;
                float nz;
                float n;

                int counter = 0;

                float width = paramSet.Width / 2;
                float depth = paramSet.Depth / 2;
                float height = paramSet.Height / 2;
                // The latitude step splits the half circle into TessLevelRing+3 parts. Rings use
                // steps 1..TessLevelRing+2, leaving 0 and π to the pole vertices. Example:
                // TessLevelRing=0 places rings at π/3 and 2π/3, where y = ±height/2.
                float yrstep = (float)Math.PI / (paramSet.TessLevelRing + 3);
                float xzstep = 2 * (float)Math.PI / (paramSet.TessLevelSegm + 3);
                // ringsMid counts latitude positions including both poles, so the ring loop runs
                // from 1 to ringsMid-2.
                int ringsMid = (paramSet.TessLevelRing + 4);
                int circVert = (paramSet.TessLevelSegm + 3);

                //calculate alignment offsets
                switch (paramSet.AlignX)
                {
                    case VAlignmentX.Left:
                        origX = paramSet.Width / 2;
                        break;
                    case VAlignmentX.Right:
                        origX = -paramSet.Width / 2;
                        break;
                }
                switch (paramSet.AlignY)
                {
                    case VAlignmentY.Bottom:
                        origY = paramSet.Height / 2;
                        break;
                    case VAlignmentY.Top:
                        origY = -paramSet.Height / 2;
                        break;
                }

                switch (paramSet.AlignZ)
                {
                    //Werte von Bedingungen angepasst, da diese wie in der Y Berechnung sonst 
                    //den falschen Vektor springen lassen bei den Ringen
                    case VAlignmentZ.Front:
                        // Front shifts the center by +Depth/2 and Rear by -Depth/2, so the shape
                        // spans 0..Depth or -Depth..0 along z.
                        origZ = paramSet.Depth / 2;
                        break;
                    case VAlignmentZ.Rear:
                        origZ = -paramSet.Depth / 2;
                        break;
                }

                // The box is exactly the ellipsoid's extents, moved by the alignment offset.
                bbc1 = new Vector3(-(paramSet.Width / 2) + origX, -(paramSet.Height / 2) + origY, -(paramSet.Depth / 2) + origZ);
                bbc2 = new Vector3((paramSet.Width / 2) + origX, (paramSet.Height / 2) + origY, (paramSet.Depth / 2) + origZ);

                for (int j = 0; j < circVert; j++)
                {
                    // Top pole copies sit at +height with normal +y and v=0.
                    verts[counter++].Set(origX, height + origY, origZ, 0, 1, 0, 1 - ((float)j) / (circVert - 1), 0, 0, 0, 0, 1);
                }

                for (int i = 1; i < ringsMid - 1; i++)
                    for (int j = 0; j < circVert + 1; j++)
                    {
                        int k = j == circVert ? 0 : j; // make sure last tris is slightly wider (for better texture alignment)
                        // Longitude comes from k*xzstep and latitude from i*yrstep. The seam
                        // vertex j=circVert repeats k=0 but gets u=0.
                        x = width * (float)(Math.Cos(maxCylAngle - k * xzstep) * Math.Sin(maxCylAngle - i * yrstep)); //Breite
                        z = depth * (float)(Math.Sin(maxCylAngle - k * xzstep) * Math.Sin(maxCylAngle - i * yrstep)); //Tiefe
                        y = height * (float)Math.Cos(i * yrstep); //Höhe

                        //Normalberechnung
                        //Analytische Berechnung (Frontend)
                        nx = (2 * x / ((width) * (width)));
                        // This is the gradient of x²/a² + y²/b² + z²/c², with a, b, c the
                        // half-sizes, which is normal to the ellipsoid; it is normalized by n
                        // below. For equal half-sizes it points along the vertex position.
                        ny = (2 * y / ((height) * (height)));
                        nz = (2 * z / ((depth) * (depth)));
                        n = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                        // v is i/(ringsMid-1), so the rings fall strictly between the poles' v
                        // values of 0 and 1.
                        verts[counter++].Set(x + origX, y + origY, z + origZ, nx / n, ny / n, nz / n,
                            1 - ((float)j) / circVert, ((float)i) / (ringsMid - 1), 0, 0, 0, 1);
                    }

                for (int j = 0; j < circVert; j++)
                {
                    // Bottom pole copies sit at -height with normal -y and v=1.
                    verts[counter++].Set(origX, -height + origY, origZ, 0, -1, 0, 1 - ((float)j) / (circVert - 1), 1, 0, 0, 0, 1);
                }
            }

            /// <summary>
            /// Emits the top fan, then TessLevelRing+1 bands between neighbouring latitude rings,
            /// then the bottom fan, for 3*NumFaces indices. ringsMid here is TessLevelRing+3, one
            /// less than in FillVertexBuffer, so the band loop runs TessLevelRing+1 times.
            /// </summary>
            unsafe private static void FillIndexBuffer(UInt32* indices, SpherePS paramSet)
            {
                int i, j;
                int vertsInRing = paramSet.TessLevelSegm + 3;

                int ringsMid = paramSet.TessLevelRing + 3;

                int startIndex = 0;
                int polyInds = 0;

                // Fan offsets: from pole copy j at index j, entries [0] and [1] reach ring
                // vertices j and j+1, since the first ring starts at V. Entry [2] reaches from a
                // last-ring vertex to the matching bottom pole copy.
                UInt32[] polyInds0 = new UInt32[] { (uint)vertsInRing, (uint)(vertsInRing + 1), (uint)(vertsInRing + 1) };
                // Same band template as the cone: rings use stride V+1 and the first ring starts
                // at V.
                UInt32[] polyInds1 = new UInt32[] { (uint)vertsInRing, (((uint)vertsInRing + 1) * 2) - 1, ((uint)(vertsInRing + 1) * 2), (uint)vertsInRing, (((uint)vertsInRing + 1) * 2), (uint)(vertsInRing + 1) };

                for (i = 0; i < vertsInRing; i++)
                {
                    indices[polyInds++] = (uint)i;
                    indices[polyInds++] = polyInds0[0] + (uint)i;
                    indices[polyInds++] = polyInds0[1] + (uint)i;
                }


                for (i = 1; i < ringsMid - 1; i++)
                {
                    for (j = 0; j < vertsInRing; j++)
                    {
                        int k = j + startIndex;
                        indices[polyInds++] = polyInds1[0] + (uint)k;
                        indices[polyInds++] = polyInds1[1] + (uint)k;
                        indices[polyInds++] = polyInds1[2] + (uint)k;
                        indices[polyInds++] = polyInds1[3] + (uint)k;
                        indices[polyInds++] = polyInds1[4] + (uint)k;
                        indices[polyInds++] = polyInds1[5] + (uint)k;
                    }
                    startIndex += vertsInRing + 1;
                }
                // After the loop, startIndex is (TessLevelRing+1)*(V+1); adding V makes it the
                // first index of the last latitude ring. Example: V=3, TessLevelRing=0 gives 4 + 3
                // = 7.
                startIndex += vertsInRing;
                for (i = 0; i < vertsInRing; i++)
                {
                    int k = i + startIndex;

                    // Forms triangle (ring vertex i, pole copy i, ring vertex i+1); the bottom
                    // pole block starts V+1 after the last ring's start.
                    indices[polyInds++] = (uint)k;
                    indices[polyInds++] = polyInds0[2] + (uint)k;
                    indices[polyInds++] = 1 + (uint)k;
                }
            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }

            public Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }
        }

        /// <summary>
        /// Parameters for a torus given by TorusRadius and TubeRadius. As with SpherePS, NumVerts
        /// and NumFaces come from Update and are left out of Equals.
        /// </summary>
        [Obfuscation(Exclude = true), VDNEnum("CGBasicGeo1"), EditorBrowsable(EditorBrowsableState.Never)]
        public struct TorusPS : IResourcePSName
        {
            public float TorusRadius, TubeRadius;
            public VAlignmentX AlignX;
            public VAlignmentY AlignY;
            public VAlignmentZ AlignZ;
            public ushort TessLevelRing, TessLevelSegm;

            internal int NumVerts;
            internal int NumFaces;

            public TorusPS(float torusRadius, float tubeRadius,
                VAlignmentX alignX, VAlignmentY alignY, VAlignmentZ alignZ,
                ushort tessLevelSegm, ushort tessLevelRing)
            {
                TorusRadius = torusRadius;
                TubeRadius = tubeRadius;
                AlignX = alignX;
                AlignY = alignY;
                AlignZ = alignZ;
                TessLevelRing = tessLevelRing;
                TessLevelSegm = tessLevelSegm;

                NumVerts = 0;
                NumFaces = 0;
            }

            internal void Update()
            {
                // The counts are (TessLevelSegm+5)*(TessLevelRing+5) vertices and two triangles
                // for each of (TessLevelSegm+4)*(TessLevelRing+4) cells. Both levels 0 give 25
                // vertices and 32 faces, under the same 65535 limit.
                NumVerts = (TessLevelSegm + 5) * (TessLevelRing + 5);
                NumFaces = (TessLevelSegm + 4) * (TessLevelRing + 4) * 2;

                if (NumFaces >= 65535 || NumVerts >= 65535)
                    throw new ArgumentException("Number of vertices and faces for requested geometry exceeds limits! Try lower tesselation level.");
            }

            public override bool Equals(object obj)
            {
                if (obj is TorusPS == false) return false;

                TorusPS para = (TorusPS)obj;

                return
                    para.TorusRadius == TorusRadius &&
                    para.TubeRadius == TubeRadius &&
                    para.AlignX == AlignX &&
                    para.AlignY == AlignY &&
                    para.AlignZ == AlignZ &&
                    para.TessLevelRing == TessLevelRing &&
                    para.TessLevelSegm == TessLevelSegm;
            }
            public override int GetHashCode()
            {
                // Uses the radii and TessLevelRing, all of which Equals compares, so equal
                // parameter sets hash alike; TessLevelSegm and the alignments are ignored.
                return (int)(TorusRadius * 100 + TubeRadius)
                    + (TessLevelRing * 5000);
            }

            public string GetResourcePSName()
            {
                // Only the radii appear, so different tessellations or alignments share a name.
                return string.Format("Torus {0} x {1}", TorusRadius, TubeRadius);
            }

        }

        [Obfuscation(Exclude = true), ValueType("Torus", ComponentType.Geometry), VDNEnum("CGBasicGeo1"), EditorBrowsable(EditorBrowsableState.Never)]
        public partial class TorusRG : IResourceGenerator
        {
            public static readonly TorusRG SINGLETON = new TorusRG();
            private TorusRG() { }

            /// <summary>
            /// Follows the same flow as SphereRG.GenerateResource: the cast and Update run outside
            /// the try, so a wrong type or oversize tessellation reaches the caller. Failures from
            /// getting, building or setting the geometry are logged instead.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                TorusPS para = (TorusPS)parameterSet;
                para.Update();

                Vector3 bbc1 = Vector3Ex.Empty;
                Vector3 bbc2 = Vector3Ex.Empty;

                VResMesh ret = reuse is VResMesh ? reuse as VResMesh : new VResMesh(manager, device);

                try
                {
                    GeometryHandle h = ret.GetGeo();
                    CreateGeo(para, h, out bbc1, out bbc2);
                    ret.SetGeo(h, bbc1, bbc2, false);
                }
                catch
                {
                    VLog.Error(SR.Mesh_Module, SR.E20076, VPopup.Never);
                }

                return ret;
            }

            /// <summary>
            /// Mirrors SphereRG.CreateGeo with the torus counts; the torus FillVertexBuffer and
            /// FillIndexBuffer must write exactly NumVerts vertices and NumFaces*3 indices.
            /// </summary>
            internal unsafe void CreateGeo(TorusPS paramSet, GeometryHandle geo,
                out Vector3 bbc1, out Vector3 bbc2)
            {
                bbc1 = Vector3Ex.Empty;
                bbc2 = Vector3Ex.Empty;

                paramSet.Update();

                if (paramSet.NumVerts > 0 && paramSet.NumFaces > 0)
                {
                    VertexFormat myFVF = VertexFormat.Position | VertexFormat.Normal | VertexFormat.Texture1;
                    var stride = CustomVertex.PositionNormalTextured.StrideSize;

                    GeometryPara para = new GeometryPara();
                    para.UpdatePattern = BufferUpdatePattern.Static;
                    para.Flags = GeometryParaFlags.NormalsGenerate | GeometryParaFlags.SourceGenerate;
                    para.Topology = Topology.TriangleList;
                    para.VertexFormat = myFVF;
                    para.IndexFormat = IndexFormat.Triangle32;
                    para.VertexCount = paramSet.NumVerts;
                    para.IndexCount = paramSet.NumFaces * 3;
                    para.SubsetCount = 1;

                    VertexPNBT* vb;
                    IndexTriangle32* ib;
                    GeometrySubset* pSubset;

                    geo.BeginLoad(ref para, (void**)&vb, (void**)&ib, &pSubset);

                    try
                    {
                        FillVertexBuffer(vb, paramSet, out bbc1, out bbc2);
                        FillIndexBuffer((UInt32*)ib, paramSet);

                        pSubset->IndexFirst = 0;
                        pSubset->IndexCount = para.IndexCount;
                        pSubset->VertexFirst = 0;
                        pSubset->VertexCount = para.VertexCount;
                    }
                    catch
                    {
                        geo.CancelLoad();
                    }

                    geo.EndLoad(-1, -1, -1);
                }
            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }

            public Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }
        }
    }
    #endregion ----------------------- GeoGenerator Top Class
}
