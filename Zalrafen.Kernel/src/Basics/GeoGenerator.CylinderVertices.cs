/*
 * Fills a caller-supplied vertex array with an elliptical cylinder along Z and reports its aligned
 * bounding box through bbc1 and bbc2. The body can be hollow (InnerRingRadius), cut to an angular
 * slice between Angle1 and Angle2, and given bevelled or square edges and flat covers on the cut
 * faces. Sections are written in a fixed order, each gated by a Subsets flag: Top cap, Bottom cap,
 * outer hull, inner hull, edge strips, then the two covers. A single running counter gives the
 * next free slot throughout. When Angle1 exceeds Angle2, every section except the covers runs
 * twice, and GetPass1ParameterVB and GetPass2ParameterVB overwrite the shared locals angle1,
 * angle2, i1, i2, b1, b2, max and nn before each pass. Rounded edges are delegated to
 * CalcRadialBevelVertices and CalcCoverBevelVertices, which advance the same counter by reference.
 */
using System;
using System.Linq;
using SDXM = SlimDX;
using SDX = Zalrafen.Kernel.Engine;
using E = Zalrafen.Kernel.Engine;

namespace Zalrafen.Basics
{
    public static unsafe partial class GeoGenerator
    {
        public partial class CylinderRG : Zalrafen.Kernel.Gfx.IResourceGenerator
        {
            /// <summary>
            /// Writes vertices from vertsTx[0] onward and receives no buffer length, so the caller
            /// must supply room for every vertex the enabled subsets produce; all write offsets
            /// come from the running counter. bbc1 and bbc2 receive the minimum and maximum corners
            /// of a box spanning the full outer ellipse and the full length after alignment. The
            /// box ignores the slice angles and the bevels.
            /// </summary>
            static unsafe void FillVertexBuffer(SDX.VertexPNBT* vertsTx, CylinderPS paramSet, out SDXM.Vector3 bbc1, out SDXM.Vector3 bbc2)
            {
                // Out parameters must be assigned before the early return below. Both corners
                // start as Vector3Ex.Empty and keep that value when there is nothing to build.
                bbc1 = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
                bbc2 = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;

                // A parameter set reporting zero vertices writes nothing and returns with the box
                // corners still at their initial value.
                if (paramSet.NumVerts == 0)
                    return;

                // u, v and w are added to every emitted position. u and v shift the ellipse in X
                // and Y for alignment, and w is the Z of the Top end. With the default w =
                // -Length/2, a body of Length 10 runs from Z -5 to Z 5.
                float u = 0;
                float v = 0;
                float w = -paramSet.Length / 2;
                float bevelRadius = paramSet.BevelRadius;
                // kleineHauptachseEllipse is bevelRadius times pi over four, about 0.785 for
                // radius 1. It feeds only the texture-coordinate ratios below, where it reserves a
                // share of each V range for bevel bands. With no bevel it is zero and those shares
                // vanish.
                float kleineHauptachseEllipse = (float)(bevelRadius * Math.PI / 4);
                // rx and ry are the outer semi-axes. Every ring, hull and edge point is built as
                // (semi-axis-x * cos, semi-axis-y * sin), so Width and Height are the full outer
                // extents. Width 4 and Height 2 give rx = 2 and ry = 1.
                float rx = paramSet.Width / 2;
                float ry = paramSet.Height / 2;
                // h is the Z spacing of hull rows over the straight part between the two bevel
                // bands. Length 10, bevelRadius 1 and TessLevelLength 3 give h = 8 / 4 = 2. The mm
                // = 5 rows then sit at offsets 1, 3, 5, 7 and 9 from w, and the last row reaches
                // Length - bevelRadius.
                float h = (paramSet.Length - 2 * bevelRadius) / (paramSet.TessLevelLength + 1);
                // phi is the angular step of one column, and the +3 keeps at least three columns
                // even when TessLevelSegm is 0. TessLevelSegm 5 gives 8 columns and phi = pi/4.
                // Column j sits at angle 2 pi - j*phi on the Top cap, the hulls and the edges, and
                // at j*phi on the Bottom cap.
                float phi = (float)Math.PI * 2 / (paramSet.TessLevelSegm + 3);
                float phi2 = 0;
                // phi2 splits a quarter turn into TessLevelBevel steps for the bevel helpers. It
                // stays zero when there is no bevel, and in that case neither bevel helper is ever
                // called.
                if (paramSet.BevelRadius > 0)
                    phi2 = (float)(Math.PI / 2 / paramSet.TessLevelBevel);

                // counter is the index of the next free vertex and the only positional link
                // between sections. Every write goes to counter or to an offset from it, and each
                // block leaves counter just past its last vertex.
                int counter = 0;
                int cc;
                int j;
                int i;
                // max is the exclusive upper bound of the column loops; nearly every section
                // rewrites it, trimming erased columns or widening it by one to close a row.
                // segments keeps the untouched column count. It serves as the U divisor and as the
                // base from which the hull and edge sections restart max.
                int max = paramSet.TessLevelSegm + 3;
                int segments = max;

                // nn counts cap rings, and later the steps and points across a cover. mm counts
                // hull rows including both end rows, TessLevelLength + 2. n is the bevel step
                // count handed to the bevel helpers.
                int nn = paramSet.TessLevelRing + 1;
                int mm = paramSet.TessLevelLength + 2;
                int n = paramSet.TessLevelBevel;
                float innerRad1 = bevelRadius / rx;
                float innerRad2 = bevelRadius / ry;
                // waist is the radial wall thickness of a hollow body, taken from the smaller
                // semi-axis so the wall is equally thick all round. rx 2, ry 1 and InnerRingRadius
                // 0.25 give waist = 1 - 0.25 = 0.75, which leaves an inner ellipse of 1.25 by
                // 0.25. A non-positive InnerRingRadius means a solid body and forces waist to 0.
                float waistOffset = Math.Min(rx, ry);
                float waist = waistOffset - waistOffset * paramSet.InnerRingRadius;

                if (paramSet.InnerRingRadius <= 0)
                    waist = 0;

                // hullFactor1 * rx and hullFactor2 * ry equal the inner semi-axes rx - waist and
                // ry - waist, the radius where hollow cap rings begin. The Flat cover later uses
                // hullFactor1 == 0 as its test for a solid body.
                float hullFactor1 = (rx - waist) / rx;
                float hullFactor2 = (ry - waist) / ry;

                // waistOffset2 is the radial width reserved for bevel bands on a cap. A hollow cap
                // has an inner and an outer edge and so loses twice bevelRadius, while a solid
                // disc loses one bevelRadius at its rim.
                float waistOffset2 = bevelRadius;
                if (paramSet.InnerRingRadius > 0)
                    waistOffset2 = bevelRadius * 2;

                // hx and hy are the radial ring spacing across a hollow cap. Take rx = ry = 1,
                // InnerRingRadius 0.5, bevelRadius 0.1 and TessLevelRing 3: waist is 0.5 and hx =
                // (0.5 - 0.2) / 4 = 0.075. The ring radii then run 0.6, 0.675, up to 0.9, from
                // inner edge plus bevel to rim minus bevel.
                float hx = (waist - waistOffset2) / nn;
                float hy = (waist - waistOffset2) / nn;

                // A solid body has no inner edge, so its rings start at the axis and spread over
                // rx - bevelRadius and ry - bevelRadius separately. rx 2, ry 1, bevelRadius 0.2
                // and TessLevelRing 3 give hx = 1.8 / 4 = 0.45 and hy = 0.8 / 4 = 0.2. The
                // outermost ring therefore lands at (1.8, 0.8).
                if (paramSet.InnerRingRadius <= 0)
                {
                    waist = 0;
                    hullFactor1 = 0;
                    hullFactor2 = 0;
                    hx = (rx - waistOffset2) / nn;
                    hy = (ry - waistOffset2) / nn;
                }

                float r;

                float angle;
                float s1;
                float vvLen;
                // i1 and i2 count columns removed at the angle1 end and the angle2 end of a row.
                // b1 and b2 choose whether an extra vertex from CalcInterSegmentIntersection is
                // placed exactly at angle1 or angle2. All four are overwritten by the pass helpers
                // and by the sections themselves.
                int i1 = paramSet.erasedSegmUp;
                int i2 = paramSet.erasedSegmDwn;

                // ei1 and ei2 hold the original erased counts, because i1 and i2 are replaced
                // during the pass loops. The covers restore from these copies.
                int ei1 = paramSet.erasedSegmUp;
                int ei2 = paramSet.erasedSegmDwn;
                bool b1 = paramSet.partialSegmUp;
                bool b2 = paramSet.partialSegmDwn;

                // pass is 1 for an ordinary slice and becomes 2 below when angle1 exceeds angle2.
                int pass = 1;

                // The sines and cosines of both cut angles are computed once, for the cover bevel
                // helper calls at the end. angle1 and angle2 may be replaced in between, but these
                // values stay tied to the parameter set.
                double angle1 = paramSet.Angle1;
                double angle2 = paramSet.Angle2;
                float cosAngle1 = (float)Math.Cos(angle1);
                float sinAngle1 = (float)Math.Sin(angle1);
                float cosAngle2 = (float)Math.Cos(angle2);
                float sinAngle2 = (float)Math.Sin(angle2);

                // Alignment moves the named side onto the origin. Left adds rx, so the leftmost X,
                // -rx + u, becomes 0; Right subtracts rx. Unlisted values fall to the default case
                // and keep the centred offset.
                switch (paramSet.AlignX)
                {
                    case Zalrafen.Kernel.Gfx.VAlignmentX.Center:
                        break;
                    case Zalrafen.Kernel.Gfx.VAlignmentX.Left:
                        u = rx;
                        break;
                    case Zalrafen.Kernel.Gfx.VAlignmentX.Right:
                        u = -rx;
                        break;
                    default:
                        break;
                }
                // Top sets v = -ry, which places the upper edge ry + v at 0. Bottom sets v = ry,
                // which places the lower edge -ry + v at 0.
                switch (paramSet.AlignY)
                {
                    case Zalrafen.Kernel.Gfx.VAlignmentY.Center:
                        break;
                    case Zalrafen.Kernel.Gfx.VAlignmentY.Top:
                        v = -ry;
                        break;
                    case Zalrafen.Kernel.Gfx.VAlignmentY.Bottom:
                        v = ry;
                        break;
                    default:
                        break;
                }
                // Front starts the body at Z = 0 and runs it to Length. Rear starts it at -Length,
                // so it ends at 0. Centre keeps the -Length/2 start set above.
                switch (paramSet.AlignZ)
                {
                    case Zalrafen.Kernel.Gfx.VAlignmentZ.Center:
                        break;
                    case Zalrafen.Kernel.Gfx.VAlignmentZ.Front:
                        w = 0;
                        break;
                    case Zalrafen.Kernel.Gfx.VAlignmentZ.Rear:
                        w = -paramSet.Length;
                        break;
                    default:
                        break;
                }

                // Width 4, Height 2, Length 10 with Left and default Y and Z alignment gives u = 2
                // and w = -5. The box then runs from (0, -1, -5) to (4, 1, 5).
                bbc1 = new SDXM.Vector3(-rx + u, -ry + v, w);
                bbc2 = new SDXM.Vector3(rx + u, ry + v, paramSet.Length + w);

                // Each swept section is split into two passes, with the parameters for each pass
                // supplied by GetPass1ParameterVB and GetPass2ParameterVB.
                if (angle1 > angle2)
                    pass = 2;

                // l is the radial width that a cap's Wrap V spans: waist for a hollow body and the
                // smaller semi-axis for a solid one. factor counts the bevel bands across that
                // width, two for a ring and one for a disc.
                float l = (float)Math.Min(rx * (1 - paramSet.InnerRingRadius), ry * (1 - paramSet.InnerRingRadius));
                float factor = 2;
                if (paramSet.InnerRingRadius == 0)
                    factor = 1;

                // factor1 is the share of V taken by the ring spacing, and factorC is the share of
                // one bevel band, which is zero for a disc because factor - 1 is 0. With no bevel,
                // kleineHauptachseEllipse is 0, so factor1 = 1 and factorC = 0. On a solid cap, V
                // then falls linearly from 1 at the centre to 0 at the last ring.
                var factor1 = (l - factor * bevelRadius) / (l - factor * bevelRadius + factor * kleineHauptachseEllipse);
                var factorC = kleineHauptachseEllipse / (l - factor * bevelRadius + factor * kleineHauptachseEllipse) * (factor - 1);
                int start = 0;
                // r is the radial offset of the first ring from the inner edge. A hollow cap
                // starts one bevelRadius out, while a solid cap resets r to 0 when it writes its
                // centre vertices.
                r = bevelRadius;
                // A hollow cap gets one extra ring, so that rows exist at both the inner and the
                // outer boundary. On a solid cap the centre vertices take the place of the inner
                // boundary.
                if (paramSet.InnerRingRadius != 0)
                    nn++;

                // Wrap mode maps caps in polar form: U follows the angle and V follows the ring.
                // The else branch below maps caps by position instead, with U = x / Width + 0.5
                // and V = -y / Height + 0.5.
                if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                {
                    // maxI is the fixed V divisor, the ring count of a solid cap. Neither the
                    // extra hollow ring nor the pass helpers change it.
                    int maxI = paramSet.TessLevelRing + 1;

                    // Top cap: lies in the plane z = w with normal (0, 0, -1).
                    if (((paramSet.Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0))
                    {
                        // On a single-pass slice neither helper is called, and the values prepared
                        // above are used. With two passes, GetPass1ParameterVB prepares the first
                        // pass. GetPass2ParameterVB, called at the end of that pass, prepares the
                        // second.
                        for (var renderPass = 1; renderPass <= pass; renderPass++)
                        {
                            // With two passes, the helper replaces angle1, angle2, i1, i2, b1, b2,
                            // max and nn for the first pass. nn is therefore overwritten here
                            // along with the rest.
                            if (renderPass < pass)
                                GetPass1ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);

                            // A solid cap first writes a run of coincident centre vertices, one
                            // per kept column and each with its own U, so every column of the
                            // first ring has a centre vertex with matching U. Setting start = 1
                            // then shifts the numbering so that ring cc sits at radius hx * (cc +
                            // 1).
                            if (paramSet.InnerRingRadius == 0)
                            {
                                r = 0;
                                // Centre U is j / (max - 1) over columns i2 to max - i1 - 1. For 8
                                // columns with no erasures this gives 0, 1/7, up to 1.
                                for (j = i2; j < max - i1; j++)
                                {
                                    vertsTx[j - i2 + counter].Set(u, v, w, 0, 0, -1, (float)j / (float)(max - 1), 1, 0, 0, 0, 1);
                                }
                                // The centre run holds max - (i1 + i2) vertices, counted before
                                // max is trimmed below.
                                counter += max - (i1 + i2);
                                start = 1;
                            }

                            // Trimming max by i1 drops the erased columns at the angle1 end of
                            // each row. When b1 is false, one more column is kept. With 8 columns,
                            // no erasures and b1 false, the extra column j = 8 returns to angle 0
                            // with U = 1, a seam twin of column 0, which has U = 0.
                            max -= i1;
                            if (!b1)
                                max++;

                            // When angle2 is not a full turn and b2 is set, an intersection vertex
                            // takes the first slot of each row, so the regular columns start one
                            // later. The increment happens once, outside the ring loop.
                            if (angle2 != Math.PI * 2)
                                if (b2)
                                    i2 += 1;

                            // Each ring writes an optional vertex at angle2, then columns i2 to
                            // max - 1, then an optional vertex at angle1. counter ends just past
                            // the row.
                            for (cc = 0; cc < nn; cc++)
                            {
                                // factorF is the ring's Wrap V. On a hollow cap the rings cc = 0
                                // to TessLevelRing + 1 run V from 1 - factorC down to exactly
                                // factorC. This leaves the bands from 1 to 1 - factorC and from
                                // factorC to 0 for the inner and outer edge strips.
                                float factorF = 1 - factorC - (float)(cc + start) / (float)(maxI) * factor1;
                                // f1 and f2 are the ring's semi-axes: inner semi-axis plus r plus
                                // (cc + start) ring steps. On a solid cap the first two terms are
                                // 0.
                                float f1 = hullFactor1 * rx + r + hx * (cc + start);
                                float f2 = hullFactor2 * ry + r + hy * (cc + start);

                                // The angle2 vertex gets U = 1 - angle2 / (2 pi), the same rule
                                // the regular columns follow, since column j at angle 2 pi - j*phi
                                // has U = j / segments. For example, with 8 columns, column 2 sits
                                // at 3 pi / 2 and gets U = 0.25.
                                if (angle2 != Math.PI * 2)
                                {
                                    if (b2)
                                    {
                                        // CalcInterSegmentIntersection returns a point for this
                                        // ring's semi-axes f1, f2 and angle2. Only its X and Y are
                                        // used, offset by u and v.
                                        SDXM.Vector2 p = CalcInterSegmentIntersection(f1, f2, angle2);
                                        vertsTx[counter].Set(p.X + u, p.Y + v, w, 0, 0, -1, (float)(1 - angle2 / (Math.PI * 2)), factorF, 0, 0, 0, 1);

                                        counter++;
                                    }
                                }

                                // Column j is written at j + counter - i2, so column i2 lands at
                                // the current counter. counter is not advanced inside this loop.
                                for (j = i2; j < max; j++)
                                {
                                    vertsTx[j + counter - i2].Set(f1 * (float)Math.Cos((Math.PI * 2) - j * phi) + u, f2 * (float)Math.Sin((Math.PI * 2) - j * phi) + v, w, 0, 0, -1, (float)j / (float)segments, factorF, 0, 0, 0, 1);
                                }

                                // After the loop j equals max, so the angle1 vertex goes directly
                                // after the last column and the row length is max + 1 - i2.
                                // Without it the row is max - i2. The slot taken by an angle2
                                // vertex has already been added to counter.
                                if (angle1 != 0 && b1)
                                {
                                    SDXM.Vector2 p = CalcInterSegmentIntersection(f1, f2, angle1);
                                    vertsTx[j + counter - i2].Set(p.X + u, p.Y + v, w, 0, 0, -1, (float)(1 - angle1 / (Math.PI * 2)), factorF, 0, 0, 0, 1);
                                    counter += max + 1 - i2;
                                }
                                else
                                    counter += max - i2;
                            }

                            // This runs only at the end of the first of two passes, so the second
                            // pass starts with its own angles, column bounds and ring count.
                            if (renderPass < pass)
                                GetPass2ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);
                        }
                    }

                    // Bottom cap: lies at z = Length + w with normal (0, 0, 1). Columns run at
                    // angle j*phi instead of 2 pi - j*phi, so the two ends swap roles. i1 now
                    // trims the start of each row, i2 trims the end, and the angle1 vertex comes
                    // first.
                    if (((paramSet.Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0))
                    {
                        for (var renderPass = 1; renderPass <= pass; renderPass++)
                        {
                            if (renderPass < pass)
                                GetPass1ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);

                            // i1 and i2 are reloaded from the parameter set because the Top
                            // section modified them. This also overrides the values the helper has
                            // just returned. On a two-pass slice, the first pass erases nothing at
                            // the angle1 end and the second pass erases nothing at the angle2 end.
                            if (renderPass < pass)
                                i1 = 0;
                            else
                                i1 = paramSet.erasedSegmUp;

                            if (renderPass == 1)
                                i2 = paramSet.erasedSegmDwn;
                            else
                                i2 = 0;

                            // max is restored to the full column count because the Top section
                            // trimmed it.
                            max = paramSet.TessLevelSegm + 3;

                            // Centre vertices sit at z = Length + w, and their U is mirrored to 1
                            // - j / (max - 1) to follow the reversed column direction.
                            if (paramSet.InnerRingRadius == 0)
                            {
                                r = 0;
                                for (j = i1; j < max - i2; j++)
                                {
                                    vertsTx[j + counter - i1].Set(u, v, paramSet.Length + w, 0, 0, 1, 1 - (float)j / (float)(max - 1), 1, 0, 0, 0, 1);
                                }
                                counter += max - (i1 + i2);
                                start = 1;
                            }

                            // This mirrors the Top trimming: i2 now cuts the end of the row, and
                            // b2 decides whether one closing column is added.
                            max -= i2;
                            if (!b2)
                                max++;

                            // When angle1 is not zero and b1 is set, the angle1 vertex opens each
                            // row, so the regular columns start one later.
                            if (angle1 != 0)
                                if (b1)
                                    i1 += 1;

                            for (cc = 0; cc < nn; cc++)
                            {
                                float factorF = 1 - factorC - (float)(cc + start) / (float)(maxI) * factor1;
                                float f1 = hullFactor1 * rx + r + hx * (cc + start);
                                float f2 = hullFactor2 * ry + r + hy * (cc + start);

                                if (angle1 != 0)
                                {
                                    if (b1)
                                    {
                                        SDXM.Vector2 p = CalcInterSegmentIntersection(f1, f2, angle1);
                                        vertsTx[counter].Set(p.X + u, p.Y + v, paramSet.Length + w, 0, 0, 1, (float)(1 - angle1 / (Math.PI * 2)), factorF, 0, 0, 0, 1);

                                        counter++;
                                    }
                                }

                                // U = 1 - j / segments equals 1 - angle / (2 pi) for angle j*phi.
                                // Both intersection vertices on this cap use the same rule.
                                for (j = i1; j < max; j++)
                                {
                                    vertsTx[j + counter - i1].Set(f1 * (float)Math.Cos(j * phi) + u, f2 * (float)Math.Sin(j * phi) + v, paramSet.Length + w, 0, 0, 1, 1 - (float)j / (float)segments, factorF, 0, 0, 0, 1);
                                }

                                // The angle2 vertex goes at max + counter - i1, right after the
                                // last column, because j equals max after the loop.
                                if (angle2 != Math.PI * 2 && b2)
                                {
                                    SDXM.Vector2 p = CalcInterSegmentIntersection(f1, f2, angle2);
                                    vertsTx[max + counter - i1].Set(p.X + u, p.Y + v, paramSet.Length + w, 0, 0, 1, (float)(1 - angle2 / (Math.PI * 2)), factorF, 0, 0, 0, 1);
                                    counter += max + 1 - i1;
                                }
                                else
                                    counter += max - i1;
                            }

                            if (renderPass < pass)
                                GetPass2ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);
                        }
                    }
                }
                else
                {
                    // Planar Top cap: texture coordinates come from position. The rim point (rx,
                    // 0) maps to (1, 0.5) and the centre maps to (0.5, 0.5). The ring structure
                    // matches the Wrap branch, but the row ends are closed differently.
                    if (((paramSet.Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Top) != 0))
                    {
                        for (var renderPass = 1; renderPass <= pass; renderPass++)
                        {

                            if (renderPass < pass)
                                GetPass1ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);

                            // The centre vertices are all identical here because planar UV does
                            // not depend on the column. There is still one per kept column, max -
                            // (i1 + i2) in all.
                            if (paramSet.InnerRingRadius == 0)
                            {
                                r = 0;

                                for (j = 0; j < max - (i1 + i2); j++)
                                {
                                    // U and V of 0.5 are the planar image of the axis point.
                                    vertsTx[j + counter].Set(u, v, w, 0, 0, -1, .5f, .5f, 0, 0, 0, 1);
                                }
                                counter += max - (i1 + i2);
                                start = 1;
                            }

                            // Unlike the Wrap branch, the extra column is added only when angle1
                            // is not zero. A row ending at angle zero is closed by one of the
                            // explicit end cases below instead.
                            max -= i1;
                            if (angle1 != 0 && !b1)
                                max++;

                            // This is the same angle2 shift as in the Wrap branch.
                            if (angle2 != Math.PI * 2)
                                if (b2)
                                    i2 += 1;

                            for (cc = 0; cc < nn; cc++)
                            {
                                float f1 = hullFactor1 * rx + r + hx * (cc + start);
                                float f2 = hullFactor2 * ry + r + hy * (cc + start);

                                if (angle2 != Math.PI * 2)
                                {
                                    if (b2)
                                    {
                                        SDXM.Vector2 p = CalcInterSegmentIntersection(f1, f2, angle2);
                                        // The intersection vertex takes its planar UV from its own
                                        // position, p.X / Width + 0.5 and -p.Y / Height + 0.5, so
                                        // no angle rule is needed.
                                        vertsTx[counter].Set(p.X + u, p.Y + v, w, 0, 0, -1, (p.X / paramSet.Width) + .5f, -(p.Y / paramSet.Height) + .5f, 0, 0, 0, 1);
                                        counter++;
                                    }
                                }

                                // x_float and y_float are offsets from the axis before alignment,
                                // which keeps the planar UV independent of u and v.
                                for (j = i2; j < max; j++)
                                {
                                    float x_float = f1 * (float)Math.Cos(Math.PI * 2 - j * phi);
                                    float y_float = f2 * (float)Math.Sin(Math.PI * 2 - j * phi);

                                    vertsTx[j + counter - i2].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                }

                                // Four end cases follow. An angle1 intersection vertex closes the
                                // row. An angle1 of 0 with angle2 short of a full turn adds one
                                // more regular column at index max. A full range adds a copy of
                                // the row's first vertex, closing the ring with the same position
                                // and UV. Otherwise the extra column was already included in max.
                                if (angle1 != 0 && b1)
                                {
                                    SDXM.Vector2 p = CalcInterSegmentIntersection(f1, f2, angle1);
                                    vertsTx[j + counter - i2].Set(p.X + u, p.Y + v, w, 0, 0, -1, (p.X / paramSet.Width) + .5f, -(p.Y / paramSet.Height) + .5f, 0, 0, 0, 1);

                                    counter += max + 1 - i2;
                                }
                                else if (angle2 != Math.PI * 2 && angle1 == 0)
                                {
                                    // Column max is evaluated like the loop columns, one step past
                                    // the trimmed end.
                                    float xPoint = f1 * (float)Math.Cos(Math.PI * 2 - max * phi);
                                    float yPoint = f2 * (float)Math.Sin(Math.PI * 2 - max * phi);
                                    vertsTx[j + counter - i2].Set(xPoint + u, yPoint + v, w, 0, 0, -1, xPoint / paramSet.Width + .5f, -yPoint / paramSet.Height + .5f, 0, 0, 0, 1);

                                    counter += max + 1 - i2;
                                }
                                else if (angle1 == 0)
                                {
                                    // In the full-range case no angle2 vertex was written, so
                                    // counter still points at this row's column i2, and that
                                    // vertex is duplicated into the closing slot.
                                    vertsTx[counter + max - i2] = vertsTx[counter];

                                    counter += max + 1 - i2;
                                }
                                else
                                    counter += max - i2;
                            }

                            if (renderPass < pass)
                                GetPass2ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);
                        }
                    }

                    // Planar Bottom cap: mirrors the planar Top cap with ascending angles, normal
                    // (0, 0, 1), and the angle1 and angle2 roles swapped.
                    if (((paramSet.Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Bottom) != 0))
                    {
                        for (var renderPass = 1; renderPass <= pass; renderPass++)
                        {

                            if (renderPass < pass)
                                GetPass1ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);

                            if (renderPass < pass)
                                i1 = 0;
                            else
                                i1 = paramSet.erasedSegmUp;

                            if (renderPass == 1)
                                i2 = paramSet.erasedSegmDwn;
                            else
                                i2 = 0;

                            max = paramSet.TessLevelSegm + 3;

                            if (paramSet.InnerRingRadius == 0)
                            {
                                r = 0;

                                for (j = 0; j < max - (i1 + i2); j++)
                                {
                                    vertsTx[j + counter].Set(u, v, paramSet.Length + w, 0, 0, 1, .5f, .5f, 0, 0, 0, 1);
                                }
                                counter += max - (i1 + i2);
                                start = 1;
                            }

                            // Only a row that stops short of a full turn and has no angle2 vertex
                            // gets the extra column here.
                            max -= i2;
                            if (angle2 != Math.PI * 2 && !b2)
                                max++;

                            // On this cap the angle1 intersection vertex opens the row, so its
                            // shift goes to i1.
                            if (angle1 != 0)
                                if (b1)
                                    i1 += 1;

                            for (cc = 0; cc < nn; cc++)
                            {
                                float f1 = hullFactor1 * rx + r + hx * (cc + start);
                                float f2 = hullFactor2 * ry + r + hy * (cc + start);

                                if (angle1 != 0)
                                {
                                    if (b1)
                                    {
                                        SDXM.Vector2 p = CalcInterSegmentIntersection(f1, f2, angle1);
                                        vertsTx[counter].Set(p.X + u, p.Y + v, paramSet.Length + w, 0, 0, 1, (p.X / paramSet.Width) + .5f, -(p.Y / paramSet.Height) + .5f, 0, 0, 0, 1);
                                        counter++;
                                    }
                                }

                                for (j = i1; j < max; j++)
                                {
                                    float tmpX = f1 * (float)Math.Cos((j * phi));
                                    float tmpY = f2 * (float)Math.Sin((j * phi));

                                    // Planar UV ignores u and v here as well. The point (0, ry) at
                                    // angle pi/2 maps to (0.5, 0), and (0, -ry) maps to (0.5, 1).
                                    vertsTx[j + counter - i1].Set(tmpX + u, tmpY + v, paramSet.Length + w, 0, 0, 1, tmpX / paramSet.Width + .5f, -tmpY / paramSet.Height + .5f, 0, 0, 0, 1);
                                }

                                // These mirror the Top end cases. An angle2 intersection vertex
                                // closes the row. A full-turn angle2 with a nonzero angle1 adds
                                // one explicit column at max*phi. The full range copies the row's
                                // first vertex. Otherwise nothing is added.
                                if (angle2 != Math.PI * 2 && b2)
                                {
                                    SDXM.Vector2 tmpPoint = CalcInterSegmentIntersection(f1, f2, angle2);
                                    vertsTx[max + counter - i1].Set(tmpPoint.X + u, tmpPoint.Y + v, paramSet.Length + w, 0, 0, 1, tmpPoint.X / paramSet.Width + .5f, -tmpPoint.Y / paramSet.Height + .5f, 0, 0, 0, 1);
                                    counter += max + 1 - i1;
                                }
                                else if (angle2 == Math.PI * 2 && angle1 != 0)
                                {
                                    float xPoint = f1 * (float)Math.Cos(max * phi);
                                    float yPoint = f2 * (float)Math.Sin(max * phi);
                                    vertsTx[max + counter - i1].Set(xPoint + u, yPoint + v, paramSet.Length + w, 0, 0, 1, xPoint / paramSet.Width + .5f, -yPoint / paramSet.Height + .5f, 0, 0, 0, 1);
                                    counter += max + 1 - i1;
                                }
                                else if (angle2 == Math.PI * 2)
                                {
                                    // No angle1 vertex was written in the full-range case, so
                                    // counter is this row's first column.
                                    vertsTx[counter + max - i1] = vertsTx[counter];

                                    counter += max + 1 - i1;
                                }
                                else
                                    counter += max - i1;
                            }

                            if (renderPass < pass)
                                GetPass2ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);
                        }
                    }
                }

                // hm2 and factorn2 split the hull's V range. factorn2 is reserved at each end for
                // a bevel band and hm2 covers the straight part, so factorn2 + hm2 + factorn2 = 1.
                // Length 10 and bevelRadius 1 give a denominator of 8 + 1.571 = 9.571, so hm2 ≈
                // 0.836 and factorn2 ≈ 0.082.
                float hm2 = (paramSet.Length - 2 * bevelRadius) / (paramSet.Length - 2 * bevelRadius + 2 * kleineHauptachseEllipse);
                float factorn2 = kleineHauptachseEllipse / (paramSet.Length - 2 * bevelRadius + 2 * kleineHauptachseEllipse);

                // These bounds are also what the edge-strip section reads when both hull sections
                // are skipped. That section restarts max from segments - i1, and it re-adds the b2
                // shift only on two-pass slices.
                if (pass == 2)
                    i1 = 0;
                else
                    i1 = paramSet.erasedSegmUp;

                i2 = paramSet.erasedSegmDwn;

                // max is segments - i1, plus one column when b1 is false. With 8 columns, no
                // erasures and b1 false the row has 9 columns, and the last one repeats angle 0
                // with hull U 0 where column 0 has U 1.
                max = segments - i1;
                if (!b1)
                    max++;

                // Regular columns start one later when an angle2 intersection vertex opens each
                // row.
                if (angle2 != Math.PI * 2)
                    if (b2)
                        i2 += 1;

                // Outer hull: mm rows from z = bevelRadius + w to Length - bevelRadius + w. Each
                // row is one column sweep at angle 2 pi - j*phi.
                if ((paramSet.Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.OuterHull) != 0)
                {
                    ///Hull

                    for (var renderPass = 1; renderPass <= pass; renderPass++)
                    {
                        if (renderPass < pass)
                            GetPass1ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);

                        // This uses the same per-pass erasure rule as the Bottom cap. On a
                        // two-pass slice, the first pass erases nothing at the angle1 end and the
                        // second erases nothing at the angle2 end.
                        if (renderPass < pass)
                            i1 = 0;
                        else
                            i1 = paramSet.erasedSegmUp;

                        if (renderPass == 1)
                            i2 = paramSet.erasedSegmDwn;
                        else
                            i2 = 0;

                        // max restarts from segments because the previous section or pass left it
                        // trimmed. The b1 and b2 handling matches the Wrap Top cap.
                        max = segments - i1;
                        if (!b1)
                            max++;

                        if (angle2 != Math.PI * 2)
                            if (b2)
                                i2 += 1;

                        // There are TessLevelLength + 2 rows, so TessLevelLength 0 still produces
                        // both end rows.
                        for (i = 0; i < mm; i++)
                        {
                            // factorL is the row's V. It runs from factorn2 at the first row to 1
                            // - factorn2 at the last, leaving the two end bands for the edge
                            // strips.
                            float factorL = factorn2 + ((float)i / (float)(mm - 1)) * hm2;

                            // The angle2 vertex sits at the point CalcInterSegmentIntersection
                            // gives for the outer semi-axes. Its U is angle2 / (2 pi), the hull's
                            // U rule.
                            if (angle2 != Math.PI * 2)
                            {
                                if (b2)
                                {
                                    SDXM.Vector2 p = CalcInterSegmentIntersection(rx, ry, angle2);

                                    s1 = (float)angle2;
                                    // The ellipse normal at parameter s is proportional to (ry cos
                                    // s, rx sin s): the gradient of x^2/rx^2 + y^2/ry^2, scaled by
                                    // rx*ry/2. Normalised, it becomes (cos s, sin s) on a circle.
                                    // For rx 2, ry 1 it is (1, 0) at s = 0 and (0, 1) at s = pi/2.
                                    float x2 = ry * (float)Math.Cos(s1);
                                    float y2 = rx * (float)Math.Sin(s1);

                                    vvLen = (float)Math.Sqrt(x2 * x2 + y2 * y2);

                                    vertsTx[counter].Set(p.X + u, p.Y + v, (i * h + bevelRadius + w), x2 / vvLen, y2 / vvLen, 0, (float)(angle2 / (Math.PI * 2)), factorL, 0, 0, 0, 1);

                                    counter++;
                                }
                            }

                            // Hull U is 1 - j / segments, which equals angle / (2 pi) for angle 2
                            // pi - j*phi. With 8 columns, column 2 at 3 pi / 2 gets 0.75.
                            for (j = i2; j < max; j++)
                            {
                                angle = (float)Math.PI * 2 - j * phi;

                                // vx3 and vy3 apply the normal formula at the column angle, so rx
                                // and ry are swapped relative to the position.
                                float vx3 = ry * (float)Math.Cos(angle);
                                float vy3 = rx * (float)Math.Sin(angle);
                                float vLen = (float)Math.Sqrt(vx3 * vx3 + vy3 * vy3);

                                // Rows stack at i*h + bevelRadius + w, and row mm - 1 reaches
                                // Length - bevelRadius + w.
                                vertsTx[j + counter - i2].Set(
                                     rx * (float)Math.Cos(angle) + u, ry * (float)Math.Sin(angle) + v, i * h + bevelRadius + w, vx3 / vLen, vy3 / vLen, 0, (float)(1 - (float)j / (float)segments), factorL, 0, 0, 0, 1);
                            }

                            // The angle1 vertex closes the row at max + counter - i2 and uses the
                            // same normal formula as the regular columns.
                            if (angle1 != 0 && b1)
                            {
                                SDXM.Vector2 p = CalcInterSegmentIntersection(rx, ry, angle1);

                                angle = (float)angle1;
                                float vx4 = ry * (float)Math.Cos(angle);
                                float vy4 = rx * (float)Math.Sin(angle);
                                float vLen = (float)Math.Sqrt(vx4 * vx4 + vy4 * vy4);

                                vertsTx[max + counter - i2].Set(p.X + u, p.Y + v, i * h + bevelRadius + w, vx4 / vLen, vy4 / vLen, 0, (float)(angle1 / (Math.PI * 2)), factorL, 0, 0, 0, 1);
                                counter += max + 1 - i2;
                            }
                            else
                                counter += max - i2;
                        }

                        // This prepares the second pass of the outer hull.
                        if (renderPass < pass)
                            GetPass2ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);
                    }
                }

                ///Innner hull

                if (paramSet.InnerRingRadius > 0)
                {
                    // Inner hull: the bore wall of a hollow body. It is built like the outer hull
                    // but on the inner ellipse (rx - waist, ry - waist), with negated normals that
                    // point toward the axis.
                    if ((paramSet.Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.InnerHull) != 0)
                    {
                        for (var renderPass = 1; renderPass <= pass; renderPass++)
                        {
                            if (renderPass < pass)
                                GetPass1ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);

                            if (renderPass < pass)
                                i1 = 0;
                            else
                                i1 = paramSet.erasedSegmUp;

                            if (renderPass == 1)
                                i2 = paramSet.erasedSegmDwn;
                            else
                                i2 = 0;

                            max = segments - i1;
                            if (!b1)
                                max++;

                            if (angle2 != Math.PI * 2)
                                if (b2)
                                    i2 += 1;

                            float rxn = rx - waist;
                            float ryn = ry - waist;

                            // Rows use the outer hull's Z positions and its U and V rules, so the
                            // inner and outer walls share the same texture layout.
                            for (i = 0; i < mm; i++)
                            {
                                float factorL = factorn2 + ((float)i / (float)(mm - 1)) * hm2;

                                if (angle2 != Math.PI * 2)
                                {
                                    if (b2)
                                    {
                                        SDXM.Vector2 p = CalcInterSegmentIntersection(rxn, ryn, angle2);

                                        s1 = (float)angle2;
                                        // This is the negated ellipse normal for the inward-facing
                                        // wall; on a circular bore at angle 0 it is (-1, 0).
                                        float x2 = -ryn * (float)Math.Cos(s1);
                                        float y2 = -rxn * (float)Math.Sin(s1);

                                        vvLen = (float)Math.Sqrt(x2 * x2 + y2 * y2);

                                        vertsTx[counter].Set(p.X + u, p.Y + v, (i * h + bevelRadius + w), x2 / vvLen, y2 / vvLen, 0, (float)(angle2 / (Math.PI * 2)), factorL, 0, 0, 0, 1);

                                        counter++;
                                    }
                                }

                                for (j = i2; j < max; j++)
                                {
                                    angle = (float)Math.PI * 2 - j * phi;

                                    float vx3 = -ryn * (float)Math.Cos(angle);
                                    float vy3 = -rxn * (float)Math.Sin(angle);
                                    float vLen = (float)Math.Sqrt(vx3 * vx3 + vy3 * vy3);

                                    vertsTx[j + counter - i2].Set(
                                    rxn * (float)Math.Cos(angle) + u, ryn * (float)Math.Sin(angle) + v, i * h + bevelRadius + w, vx3 / vLen, vy3 / vLen, 0, 1 - (float)j / (float)segments, factorL, 0, 0, 0, 1);
                                }

                                if (angle1 != 0 && b1)
                                {
                                    SDXM.Vector2 p = CalcInterSegmentIntersection(rxn, ryn, angle1);

                                    angle = (float)angle1;
                                    float vx4 = -ryn * (float)Math.Cos(angle);
                                    float vy4 = -rxn * (float)Math.Sin(angle);
                                    float vLen = (float)Math.Sqrt(vx4 * vx4 + vy4 * vy4);

                                    vertsTx[max + counter - i2].Set(p.X + u, p.Y + v, i * h + bevelRadius + w, vx4 / vLen, vy4 / vLen, 0, (float)(angle1 / (Math.PI * 2)), factorL, 0, 0, 0, 1);
                                    counter += max + 1 - i2;
                                }
                                else
                                    counter += max - i2;
                            }

                            if (renderPass < pass)
                                GetPass2ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);
                        }
                    }
                }

                // Edge strips fill the gap between caps and hulls and exist only for bevelled
                // bodies. With bevelRadius 0 the caps already reach rx and the hull already starts
                // at z = w, so no strip is needed. Each of the four edges either goes to
                // CalcRadialBevelVertices when its Bevels flag is set, or is built here as a
                // square corner of four vertices per column.
                if (bevelRadius > 0)
                {
                    if ((paramSet.Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.BevelRound) != 0)
                    {
                        ///Round edges
                        float factorn = kleineHauptachseEllipse / (paramSet.Length - 2 * bevelRadius + 2 * kleineHauptachseEllipse);
                        // factorn is the same value as factorn2, the hull V reserved per bevel
                        // band. sectionSteps is 2 * factorn / n and innerStep is 2 * innerFactor /
                        // n; both are used only as arguments to CalcRadialBevelVertices.
                        float sectionSteps = factorn / n * 2;
                        // innerFactor is kleineHauptachseEllipse divided by (cap width, taken as
                        // in l above, minus two bevelRadius plus two kleineHauptachseEllipse).
                        float innerFactor = kleineHauptachseEllipse / (Math.Min(rx * (1 - paramSet.InnerRingRadius), ry * (1 - paramSet.InnerRingRadius)) - 2 * bevelRadius + 2 * kleineHauptachseEllipse);
                        float innerStep = innerFactor / n * 2;

                        float sin;
                        float cos;
                        // Each pass emits the TopOuter, BottomOuter, TopInner and BottomInner
                        // strips in that order; the inner two are emitted only for a hollow body.
                        for (var renderPass = 1; renderPass <= pass; renderPass++)
                        {
                            if (renderPass < pass)
                                GetPass1ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);

                            // Column bounds carry on from the hull set-up or the previous pass,
                            // since i1 and i2 are not reloaded here. The b2 shift is re-applied
                            // only when a pass helper has just replaced i2. On a single pass, i2
                            // still holds the shift made during the hull set-up.
                            max = segments - i1;
                            if (!b1)
                                max++;

                            if (pass == 2 && angle2 != Math.PI * 2)
                                if (b2)
                                    i2 += 1;

                            // Bevelled TopOuter edge: the helper receives the outer semi-axes
                            // shrunk by bevelRadius and the Z w + bevelRadius. It is called once
                            // per column, with the angle2 and angle1 intersection columns added at
                            // the ends when present. Each call advances counter itself.
                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopOuter) != 0))
                            {
                                float tmpRx = rx - bevelRadius;
                                float tmpRy = ry - bevelRadius;

                                if (angle2 != Math.PI * 2)
                                {
                                    if (b2)
                                    {
                                        // For the angle2 intersection column the helper gets
                                        // angle2 itself, with U values angle2 / (2 pi) and 1 -
                                        // angle2 / (2 pi).
                                        CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.TopOuter, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w + bevelRadius, angle2, phi2, 0, true, paramSet.FlatBevel, (float)(angle2 / (Math.PI * 2)), -sectionSteps, factorn, (float)(1 - angle2 / (Math.PI * 2)), innerStep, 0, vertsTx, ref counter);
                                    }
                                }

                                for (i = i2; i < max; i++)
                                {
                                    // The column angle -i*phi is the same direction as 2 pi -
                                    // i*phi. The helper also receives both 1 - i / segments and i
                                    // / segments, which are the hull's U and the Wrap Top cap's U
                                    // for this column.
                                    CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.TopOuter, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w + bevelRadius, -i * phi, phi2, 0, true, paramSet.FlatBevel, 1 - ((float)i / (float)segments), -sectionSteps, factorn, (float)i / (float)segments, innerStep, 0, vertsTx, ref counter);
                                }

                                if (angle1 != 0)
                                {
                                    if (b1)
                                    {
                                        CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.TopOuter, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w + bevelRadius, angle1, phi2, 0, true, paramSet.FlatBevel, (float)(angle1 / (Math.PI * 2)), -sectionSteps, factorn, (float)(1 - angle1 / (Math.PI * 2)), innerStep, 0, vertsTx, ref counter);
                                    }
                                }
                            }
                            else
                            {

                                // Square TopOuter edge: each column gets two vertices with the
                                // hull normal, at z = w + bevelRadius and at z = w, covering the
                                // band before the hull's first row. Two more with normal -Z sit at
                                // the rim and one bevelRadius inward, covering the band beyond the
                                // cap's last ring.
                                if (angle2 != Math.PI * 2)
                                {
                                    if (b2)
                                    {
                                        SDXM.Vector2 p = CalcInterSegmentIntersection(rx, ry, angle2);

                                        float tmpl = p.Length();

                                        cos = (float)Math.Cos(angle2);
                                        sin = (float)Math.Sin(angle2);
                                        float x_float = rx * cos;
                                        float y_float = ry * sin;

                                        s1 = ry * cos;
                                        float y2_float = rx * sin;

                                        vvLen = (float)Math.Sqrt(s1 * s1 + y2_float * y2_float);

                                        // The first hull-side vertex has V factorn, which equals
                                        // the hull's first-row V factorn2.
                                        vertsTx[counter].Set(x_float + u, y_float + v, w + bevelRadius, s1 / vvLen, y2_float / vvLen, 0, (float)(angle2 / (Math.PI * 2)), factorn, 0, 0, 0, 1);
                                        counter++;

                                        // The same point at z = w gets V 0, so the pair spans from
                                        // the Top plane to the hull's first row.
                                        vertsTx[counter].Set(x_float + u, y_float + v, w, s1 / vvLen, y2_float / vvLen, 0, (float)(angle2 / (Math.PI * 2)), 0, 0, 0, 0, 1);
                                        counter++;

                                        // In Wrap mode the cap-facing pair gets V 0 at the rim and
                                        // factorC inward; on a solid body factorC is 0, so both
                                        // get V 0. In planar mode both take their UV from
                                        // position.
                                        if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                        {
                                            vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, (float)(1 - angle2 / (Math.PI * 2)), 0, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set((x_float - bevelRadius * cos) + u, (y_float - bevelRadius * sin) + v, w, 0, 0, -1, (float)(1 - angle2 / (Math.PI * 2)), factorC, 0, 0, 0, 1);
                                            counter++;
                                        }
                                        else
                                        {
                                            vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;

                                            float tmpx = (tmpl - bevelRadius) * cos;
                                            float tmpy = (tmpl - bevelRadius) * sin;

                                            vertsTx[counter].Set(x_float - bevelRadius * cos + u, y_float - bevelRadius * sin + v, w, 0, 0, -1, tmpx / paramSet.Width + .5f, -tmpy / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;
                                        }
                                    }
                                }

                                // Regular columns use the same four-vertex layout, with the rim at
                                // (rx cos, ry sin) and the inset point at ((rx - bevelRadius) cos,
                                // (ry - bevelRadius) sin).
                                for (i = i2; i < max; i++)
                                {
                                    cos = (float)Math.Cos(Math.PI * 2 - i * phi);
                                    sin = (float)Math.Sin(Math.PI * 2 - i * phi);
                                    float x_float = rx * cos;
                                    float y_float = ry * sin;

                                    s1 = ry * cos;
                                    float y2_float = rx * sin;

                                    vvLen = (float)Math.Sqrt(s1 * s1 + y2_float * y2_float);

                                    // The hull-side pair uses U 1 - i / segments, the hull rule
                                    // for this column.
                                    vertsTx[counter].Set(x_float + u, y_float + v, w + bevelRadius, s1 / vvLen, y2_float / vvLen, 0, 1 - (float)i / (float)segments, factorn, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(x_float + u, y_float + v, w, s1 / vvLen, y2_float / vvLen, 0, 1 - (float)i / (float)segments, 0, 0, 0, 0, 1);
                                    counter++;

                                    if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                    {
                                        // The cap-side pair uses U i / segments, the Wrap Top cap
                                        // rule for the same column.
                                        vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, (float)i / (float)segments, 0, 0, 0, 0, 1);
                                        counter++;

                                        vertsTx[counter].Set((rx - bevelRadius) * cos + u, (ry - bevelRadius) * sin + v, w, 0, 0, -1, (float)i / (float)segments, factorC, 0, 0, 0, 1);
                                        counter++;
                                    }
                                    else
                                    {
                                        vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                        counter++;

                                        x_float = ((rx - bevelRadius) * cos);
                                        y_float = ((ry - bevelRadius) * sin);

                                        vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                        counter++;
                                    }
                                }

                                if (angle1 != 0)
                                {
                                    if (b1)
                                    {
                                        SDXM.Vector2 tmpPoint = CalcInterSegmentIntersection(rx, ry, angle1);

                                        float tmplen = tmpPoint.Length();

                                        cos = (float)Math.Cos(angle1);
                                        sin = (float)Math.Sin(angle1);
                                        float x_float = rx * cos;
                                        float y_float = ry * sin;

                                        s1 = ry * cos;
                                        float y2_float = rx * sin;

                                        vvLen = (float)Math.Sqrt(s1 * s1 + y2_float * y2_float);

                                        vertsTx[counter].Set(x_float + u, y_float + v, w + bevelRadius, s1 / vvLen, y2_float / vvLen, 0, (float)(angle1 / (Math.PI * 2)), factorn, 0, 0, 0, 1);
                                        counter++;

                                        vertsTx[counter].Set(x_float + u, y_float + v, w, s1 / vvLen, y2_float / vvLen, 0, (float)(angle1 / (Math.PI * 2)), 0, 0, 0, 0, 1);
                                        counter++;

                                        if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                        {
                                            vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, (float)(1 - angle1 / (Math.PI * 2)), 0, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set((x_float - bevelRadius * cos) + u, (y_float - bevelRadius * sin) + v, w, 0, 0, -1, (float)(1 - angle1 / (Math.PI * 2)), factorC, 0, 0, 0, 1);
                                            counter++;
                                        }
                                        else
                                        {
                                            vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;

                                            x_float -= bevelRadius * cos;
                                            y_float -= bevelRadius * sin;

                                            vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;
                                        }
                                    }
                                }
                            }

                            // Bevelled BottomOuter edge: placed at z = Length + w - bevelRadius
                            // with start angle pi/2. The V argument starts at 1, and innerStep is
                            // negated with innerFactor as its start, compared to TopOuter.
                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomOuter) != 0))
                            {
                                float tmpRx = rx - bevelRadius;
                                float tmpRy = ry - bevelRadius;

                                if (angle2 != Math.PI * 2)
                                {
                                    if (b2)
                                    {
                                        CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.BottomOuter, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w - bevelRadius + paramSet.Length, angle2, phi2, Math.PI / 2, true, paramSet.FlatBevel, (float)(angle2 / (Math.PI * 2)), -sectionSteps, 1f, (float)(1 - angle2 / (Math.PI * 2)), -innerStep, innerFactor, vertsTx, ref counter);
                                    }
                                }

                                for (i = i2; i < max; i++)
                                {
                                    CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.BottomOuter, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w - bevelRadius + paramSet.Length, -i * phi, phi2, Math.PI / 2, true, paramSet.FlatBevel, 1 - ((float)i / (float)segments), -sectionSteps, 1f, (float)i / (float)segments, -innerStep, innerFactor, vertsTx, ref counter);
                                }

                                if (angle1 != 0)
                                {
                                    if (b1)
                                    {
                                        CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.BottomOuter, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w - bevelRadius + paramSet.Length, angle1, phi2, Math.PI / 2, true, paramSet.FlatBevel, (float)(angle1 / (Math.PI * 2)), -sectionSteps, 1f, (float)(1 - angle1 / (Math.PI * 2)), -innerStep, innerFactor, vertsTx, ref counter);
                                    }
                                }
                            }
                            else
                            {
                                float cos2;
                                float sin2;

                                float xpoint;
                                float ypoint;
                                // Square BottomOuter edge: each column gets the inset point and
                                // the rim point on the Bottom plane with normal +Z, then the rim
                                // at z = Length + w and one bevelRadius back toward the Top. This
                                // is the reverse of the TopOuter order.
                                if (angle2 != Math.PI * 2)
                                {
                                    if (b2)
                                    {
                                        SDXM.Vector2 tmpPoint = CalcInterSegmentIntersection(rx, ry, angle2);

                                        float tmpl = tmpPoint.Length();

                                        cos = (float)Math.Cos(angle2);
                                        sin = (float)Math.Sin(angle2);
                                        xpoint = rx * cos;
                                        ypoint = ry * sin;

                                        cos2 = ry * cos;
                                        sin2 = rx * sin;
                                        vvLen = (float)Math.Sqrt(cos2 * cos2 + sin2 * sin2);

                                        if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                        {
                                            // Wrap V is factorC at the inset and 0 at the rim. U 1
                                            // - angle2 / (2 pi) is the Bottom cap's U rule at this
                                            // angle.
                                            vertsTx[counter].Set(xpoint - bevelRadius * cos + u, ypoint - bevelRadius * sin + v, w + paramSet.Length, 0, 0, 1,
                                                (float)(1 - angle2 / (Math.PI * 2)), factorC, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1,
                                                (float)(1 - angle2 / (Math.PI * 2)), 0, 0, 0, 0, 1);
                                            counter++;
                                        }
                                        else
                                        {
                                            float x_float = xpoint - bevelRadius * cos;
                                            float y_float = ypoint - bevelRadius * sin;
                                            vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, 0, 0, 1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1, xpoint / paramSet.Width + .5f, -ypoint / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;
                                        }

                                        // The hull-side pair begins at the Bottom plane with V 1.
                                        vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, cos2 / vvLen, sin2 / vvLen, 0, (float)(angle2 / (Math.PI * 2)), 1, 0, 0, 0, 1);
                                        counter++;

                                        // The last vertex sits at z = Length + w - bevelRadius
                                        // with V 1 - factorn2, the V of the hull's last row.
                                        vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length - bevelRadius, cos2 / vvLen, sin2 / vvLen, 0, (float)(angle2 / (Math.PI * 2)), 1 - factorn2, 0, 0, 0, 1);
                                        counter++;
                                    }
                                }

                                for (i = i2; i < max; i++)
                                {
                                    cos = (float)Math.Cos(Math.PI * 2 - i * phi);
                                    sin = (float)Math.Sin(Math.PI * 2 - i * phi);
                                    xpoint = rx * cos;
                                    ypoint = ry * sin;
                                    cos2 = ry * cos;
                                    sin2 = rx * sin;
                                    vvLen = (float)Math.Sqrt(cos2 * cos2 + sin2 * sin2);

                                    if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                    {
                                        // U i / segments matches the Bottom cap, since at angle 2
                                        // pi - i*phi that cap's rule 1 - angle / (2 pi) gives i /
                                        // segments.
                                        vertsTx[counter].Set((rx - bevelRadius) * cos + u, (ry - bevelRadius) * sin + v, w + paramSet.Length, 0, 0, 1,
                                            (float)i / (float)segments, factorC, 0, 0, 0, 1);
                                        counter++;

                                        vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1,
                                            (float)i / (float)segments, 0, 0, 0, 0, 1);
                                        counter++;
                                    }
                                    else
                                    {
                                        float x_float = (rx - bevelRadius) * cos;
                                        float y_float = (ry - bevelRadius) * sin;

                                        vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, 0, 0, 1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                        counter++;

                                        vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1, xpoint / paramSet.Width + .5f, -ypoint / paramSet.Height + .5f, 0, 0, 0, 1);
                                        counter++;
                                    }

                                    // The hull-side pair uses the ellipse normal with V 1 and 1 -
                                    // factorn2, as in the angle2 column.
                                    vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, cos2 / vvLen, sin2 / vvLen, 0, 1 - (float)i / (float)segments, 1, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length - bevelRadius, cos2 / vvLen, sin2 / vvLen, 0, 1 - (float)i / (float)segments, 1 - factorn2, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (angle1 != 0)
                                {
                                    if (b1)
                                    {
                                        SDXM.Vector2 tmpPoint = CalcInterSegmentIntersection(rx, ry, angle1);

                                        float tmpl = tmpPoint.Length();

                                        cos = (float)Math.Cos(angle1);
                                        sin = (float)Math.Sin(angle1);
                                        xpoint = rx * cos;
                                        ypoint = ry * sin;

                                        cos2 = ry * cos;
                                        sin2 = rx * sin;
                                        vvLen = (float)Math.Sqrt(cos2 * cos2 + sin2 * sin2);

                                        if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                        {
                                            vertsTx[counter].Set(xpoint - bevelRadius * cos + u, ypoint - bevelRadius * sin + v, w + paramSet.Length, 0, 0, 1,
                                                (float)(1 - angle1 / (Math.PI * 2)), factorC, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1,
                                                (float)(1 - angle1 / (Math.PI * 2)), 0, 0, 0, 0, 1);
                                            counter++;
                                        }
                                        else
                                        {
                                            float x_float = xpoint - bevelRadius * cos;
                                            float y_float = ypoint - bevelRadius * sin;
                                            vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, 0, 0, 1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1, xpoint / paramSet.Width + .5f, -ypoint / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;
                                        }

                                        vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, cos2 / vvLen, sin2 / vvLen, 0, (float)(angle1 / (Math.PI * 2)), 1, 0, 0, 0, 1);
                                        counter++;

                                        vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length - bevelRadius, cos2 / vvLen, sin2 / vvLen, 0, (float)(angle1 / (Math.PI * 2)), 1 - factorn2, 0, 0, 0, 1);
                                        counter++;
                                    }
                                }
                            }


                            // Inner edges exist only on a hollow body.
                            if (paramSet.InnerRingRadius > 0)
                            {
                                // Bevelled TopInner edge: the helper gets the inner ellipse grown
                                // by bevelRadius, start angle pi, and false where the outer edges
                                // pass true.
                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopInner) != 0))
                                {
                                    // The inner ellipse grown by bevelRadius is the radius of the
                                    // hollow cap's first ring.
                                    float tmpRx = rx - waist + bevelRadius;
                                    float tmpRy = ry - waist + bevelRadius;

                                    if (angle2 != Math.PI * 2)
                                    {
                                        if (b2)
                                        {
                                            CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.TopInner, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w + bevelRadius, angle2, phi2, Math.PI, false, paramSet.FlatBevel, (float)(angle2 / (Math.PI * 2)), -sectionSteps, factorn, (float)(1 - angle2 / (Math.PI * 2)), -innerStep, 1, vertsTx, ref counter);
                                        }
                                    }

                                    for (i = i2; i < max; i++)
                                    {
                                        CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.TopInner, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w + bevelRadius, -i * phi, phi2, Math.PI, false, paramSet.FlatBevel, 1 - ((float)i / (float)segments), -sectionSteps, factorn, (float)i / (float)segments, -innerStep, 1, vertsTx, ref counter);
                                    }

                                    if (angle1 != 0)
                                    {
                                        if (b1)
                                        {
                                            CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.TopInner, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w + bevelRadius, angle1, phi2, Math.PI, false, paramSet.FlatBevel, (float)(angle1 / (Math.PI * 2)), -sectionSteps, factorn, (float)(1 - angle1 / (Math.PI * 2)), -innerStep, 1, vertsTx, ref counter);
                                        }
                                    }
                                }
                                else
                                {
                                    // Square TopInner edge: a bore-side pair at z = w +
                                    // bevelRadius and z = w with the inward normal, then a Top cap
                                    // pair at the inner rim and one bevelRadius outward.
                                    float cos2;
                                    float sin2;
                                    float tmpRx = rx - waist;
                                    float tmpRy = ry - waist;
                                    if (angle2 != Math.PI * 2)
                                    {
                                        if (b2)
                                        {
                                            SDXM.Vector2 p = CalcInterSegmentIntersection(tmpRx, tmpRy, angle2);
                                            float tmpl = p.Length();

                                            cos = (float)Math.Cos(angle2);
                                            sin = (float)Math.Sin(angle2);
                                            float x_float = tmpRx * cos;
                                            float y_float = tmpRy * sin;

                                            cos2 = tmpRy * cos;
                                            sin2 = tmpRx * sin;
                                            vvLen = (float)Math.Sqrt(cos2 * cos2 + sin2 * sin2);

                                            // Bore-side V factorn2 and 0 continue the inner hull's
                                            // first-row V down to the Top plane.
                                            vertsTx[counter].Set(x_float + u, y_float + v, w + bevelRadius, -cos2 / vvLen, -sin2 / vvLen, 0, (float)(angle2 / (Math.PI * 2)), factorn2, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set(x_float + u, y_float + v, w, -cos2 / vvLen, -sin2 / vvLen, 0, (float)(angle2 / (Math.PI * 2)), 0, 0, 0, 0, 1);
                                            counter++;

                                            if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                            {
                                                vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1,
                                                    (float)(1 - angle2 / (Math.PI * 2)), 1, 0, 0, 0, 1);
                                                counter++;

                                                // The inset moves outward by bevelRadius to the
                                                // first ring. Its Wrap V 1 - factorC equals that
                                                // ring's factorF, since cc = 0 gives 1 - factorC.
                                                vertsTx[counter].Set(x_float + bevelRadius * cos + u, y_float + bevelRadius * sin + v, w, 0, 0, -1,
                                                    (float)(1 - angle2 / (Math.PI * 2)), 1 - factorC, 0, 0, 0, 1);
                                                counter++;
                                            }
                                            else
                                            {
                                                vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                                counter++;

                                                x_float += bevelRadius * cos;
                                                y_float += bevelRadius * sin;
                                                vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                                counter++;
                                            }
                                        }
                                    }

                                    // Regular columns repeat the same four vertices; the cap pair
                                    // uses U i / segments and the bore pair uses 1 - i / segments.
                                    for (i = i2; i < max; i++)
                                    {
                                        cos = (float)Math.Cos(Math.PI * 2 - i * phi);
                                        sin = (float)Math.Sin(Math.PI * 2 - i * phi);
                                        float x_float = tmpRx * cos;
                                        float y_float = tmpRy * sin;

                                        cos2 = tmpRy * cos;
                                        sin2 = tmpRx * sin;
                                        vvLen = (float)Math.Sqrt(cos2 * cos2 + sin2 * sin2);

                                        vertsTx[counter].Set(x_float + u, y_float + v, w + bevelRadius, -cos2 / vvLen, -sin2 / vvLen, 0, 1 - (float)i / (float)segments, factorn2, 0, 0, 0, 1);
                                        counter++;

                                        vertsTx[counter].Set(x_float + u, y_float + v, w, -cos2 / vvLen, -sin2 / vvLen, 0, 1 - (float)i / (float)segments, 0, 0, 0, 0, 1);
                                        counter++;

                                        if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                        {
                                            vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1,
                                                (float)i / (float)segments, 1, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set((tmpRx + bevelRadius) * cos + u, (tmpRy + bevelRadius) * sin + v, w, 0, 0, -1,
                                                (float)i / (float)segments, 1 - factorC, 0, 0, 0, 1);
                                            counter++;
                                        }
                                        else
                                        {
                                            vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;

                                            x_float = (tmpRx + bevelRadius) * cos;
                                            y_float = (tmpRy + bevelRadius) * sin;
                                            vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;
                                        }
                                    }

                                    if (angle1 != 0)
                                    {
                                        if (b1)
                                        {
                                            SDXM.Vector2 tmpPoint = CalcInterSegmentIntersection(tmpRx, tmpRy, angle1);
                                            float tmpl = tmpPoint.Length();

                                            cos = (float)Math.Cos(angle1);
                                            sin = (float)Math.Sin(angle1);
                                            float x_float = tmpRx * cos;
                                            float y_float = tmpRy * sin;

                                            cos2 = tmpRy * cos;
                                            sin2 = tmpRx * sin;
                                            vvLen = (float)Math.Sqrt(cos2 * cos2 + sin2 * sin2);

                                            vertsTx[counter].Set(x_float + u, y_float + v, w + bevelRadius, -cos2 / vvLen, -sin2 / vvLen, 0, (float)(angle1 / (Math.PI * 2)), factorn2, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set(x_float + u, y_float + v, w, -cos2 / vvLen, -sin2 / vvLen, 0, (float)(angle1 / (Math.PI * 2)), 0, 0, 0, 0, 1);
                                            counter++;

                                            if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                            {
                                                vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1,
                                                    (float)(1 - angle1 / (Math.PI * 2)), 1, 0, 0, 0, 1);
                                                counter++;

                                                vertsTx[counter].Set(x_float + bevelRadius * cos + u, y_float + bevelRadius * sin + v, w, 0, 0, -1,
                                                    (float)(1 - angle1 / (Math.PI * 2)), 1 - factorC, 0, 0, 0, 1);
                                                counter++;
                                            }
                                            else
                                            {
                                                vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                                counter++;

                                                x_float += bevelRadius * cos;
                                                y_float += bevelRadius * sin;
                                                vertsTx[counter].Set(x_float + u, y_float + v, w, 0, 0, -1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                                counter++;
                                            }
                                        }
                                    }
                                }
                            }


                            // BottomInner mirrors TopInner on the Bottom plane at the far end of
                            // the bore.
                            if (paramSet.InnerRingRadius > 0)
                            {
                                // The bevel helper gets start angle pi/2 here, and innerStep with
                                // 1 - innerFactor as its start.
                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomInner) != 0))
                                {
                                    float tmpRx = rx - waist + bevelRadius;
                                    float tmpRy = ry - waist + bevelRadius;

                                    if (angle2 != Math.PI * 2)
                                    {
                                        if (b2)
                                        {
                                            CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.BottomInner, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w - bevelRadius + paramSet.Length, angle2, phi2, Math.PI / 2, false, paramSet.FlatBevel, (float)(angle2 / (Math.PI * 2)), -sectionSteps, 1f, (float)(1 - angle2 / (Math.PI * 2)), innerStep, 1 - innerFactor, vertsTx, ref counter);
                                        }
                                    }

                                    for (i = i2; i < max; i++)
                                    {
                                        CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.BottomInner, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w - bevelRadius + paramSet.Length, -i * phi, phi2, Math.PI / 2, false, paramSet.FlatBevel, 1 - ((float)i / (float)segments), -sectionSteps, 1f, (float)i / (float)segments, innerStep, 1 - innerFactor, vertsTx, ref counter);
                                    }

                                    if (angle1 != 0)
                                    {
                                        if (b1)
                                        {
                                            CalcRadialBevelVertices(n, bevelRadius, Zalrafen.Kernel.Gfx.Bevels.BottomInner, paramSet.Texturable, tmpRx, tmpRy, paramSet.Width, paramSet.Height, u, v, w - bevelRadius + paramSet.Length, angle1, phi2, Math.PI / 2, false, paramSet.FlatBevel, (float)(angle1 / (Math.PI * 2)), -sectionSteps, 1f, (float)(1 - angle1 / (Math.PI * 2)), innerStep, 1 - innerFactor, vertsTx, ref counter);
                                        }
                                    }
                                }
                                else
                                {
                                    // Square BottomInner edge: the cap pair comes first, the
                                    // first-ring point then the inner rim, followed by the
                                    // bore-side pair at z = Length + w and one bevelRadius back.
                                    float cos2;
                                    float sin2;
                                    float tmpRx = rx - waist;
                                    float tmpRy = ry - waist;

                                    if (angle2 != Math.PI * 2)
                                    {
                                        if (b2)
                                        {
                                            SDXM.Vector2 p = CalcInterSegmentIntersection(tmpRx, tmpRy, angle2);
                                            float tmpl = p.Length();

                                            cos = (float)Math.Cos(angle2);
                                            sin = (float)Math.Sin(angle2);
                                            float x_float = tmpRx * cos;
                                            float y_float = tmpRy * sin;

                                            cos2 = tmpRy * cos;
                                            sin2 = tmpRx * sin;
                                            vvLen = (float)Math.Sqrt(cos2 * cos2 + sin2 * sin2);
                                            if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                            {
                                                // Wrap V is 1 - factorC at the first-ring radius and
                                                // 1 at the inner rim, matching the hollow Bottom
                                                // cap's first ring.
                                                vertsTx[counter].Set((x_float + bevelRadius * cos) + u, (y_float + bevelRadius * sin) + v, w + paramSet.Length, 0, 0, 1,
                                                    (float)(1 - angle2 / (Math.PI * 2)), 1 - factorC, 0, 0, 0, 1);
                                                counter++;

                                                vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, 0, 0, 1,
                                                    (float)(1 - angle2 / (Math.PI * 2)), 1, 0, 0, 0, 1);
                                                counter++;
                                            }
                                            else
                                            {
                                                float xpoint = (x_float + bevelRadius * cos);
                                                float ypoint = (y_float + bevelRadius * sin);
                                                vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1, xpoint / paramSet.Width + .5f, -ypoint / paramSet.Height + .5f, 0, 0, 0, 1);
                                                counter++;

                                                xpoint = (x_float);
                                                ypoint = (y_float);
                                                vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1, xpoint / paramSet.Width + .5f, -ypoint / paramSet.Height + .5f, 0, 0, 0, 1);
                                                counter++;

                                            }
                                            // The bore-side pair has V 1 at the Bottom plane and 1
                                            // - factorn2 one bevelRadius back, matching the inner
                                            // hull's last row.
                                            vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, -cos2 / vvLen, -sin2 / vvLen, 0, (float)(angle2 / (Math.PI * 2)), 1, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length - bevelRadius, -cos2 / vvLen, -sin2 / vvLen, 0, (float)(angle2 / (Math.PI * 2)), 1 - factorn2, 0, 0, 0, 1);
                                            counter++;
                                        }
                                    }

                                    for (i = i2; i < max; i++)
                                    {
                                        cos = (float)Math.Cos(Math.PI * 2 - i * phi);
                                        sin = (float)Math.Sin(Math.PI * 2 - i * phi);
                                        float x_float = tmpRx * cos;
                                        float y_float = tmpRy * sin;

                                        cos2 = tmpRy * cos;
                                        sin2 = tmpRx * sin;
                                        vvLen = (float)Math.Sqrt(cos2 * cos2 + sin2 * sin2);

                                        if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                        {
                                            vertsTx[counter].Set((tmpRx + bevelRadius) * cos + u, (tmpRy + bevelRadius) * sin + v, w + paramSet.Length, 0, 0, 1,
                                                (float)i / (float)segments, 1 - factorC, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, 0, 0, 1,
                                                (float)i / (float)segments, 1, 0, 0, 0, 1);
                                            counter++;
                                        }
                                        else
                                        {
                                            x_float = (tmpRx + bevelRadius) * cos;
                                            y_float = (tmpRy + bevelRadius) * sin;

                                            vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, 0, 0, 1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;

                                            x_float = (tmpRx) * cos;
                                            y_float = (tmpRy) * sin;
                                            vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, 0, 0, 1, x_float / paramSet.Width + .5f, -y_float / paramSet.Height + .5f, 0, 0, 0, 1);
                                            counter++;
                                        }

                                        // The bore-side pair uses the negated inner normal, like
                                        // the inner hull.
                                        vertsTx[counter].Set(tmpRx * cos + u, tmpRy * sin + v, w + paramSet.Length, -cos2 / vvLen, -sin2 / vvLen, 0, 1 - (float)i / (float)segments, 1, 0, 0, 0, 1);
                                        counter++;

                                        vertsTx[counter].Set(tmpRx * cos + u, tmpRy * sin + v, w + paramSet.Length - bevelRadius, -cos2 / vvLen, -sin2 / vvLen, 0, 1 - (float)i / (float)segments, 1 - factorn2, 0, 0, 0, 1);
                                        counter++;
                                    }

                                    if (angle1 != 0)
                                    {
                                        if (b1)
                                        {
                                            SDXM.Vector2 p = CalcInterSegmentIntersection(tmpRx, tmpRy, angle1);
                                            float tmpl = p.Length();

                                            cos = (float)Math.Cos(angle1);
                                            sin = (float)Math.Sin(angle1);
                                            float x_float = tmpRx * cos;
                                            float y_float = tmpRy * sin;

                                            cos2 = tmpRy * cos;
                                            sin2 = tmpRx * sin;
                                            vvLen = (float)Math.Sqrt(cos2 * cos2 + sin2 * sin2);
                                            if (paramSet.Texturable == Zalrafen.Kernel.Gfx.TextureMode.Wrap)
                                            {
                                                vertsTx[counter].Set(x_float + bevelRadius * cos + u, y_float + bevelRadius * sin + v, w + paramSet.Length, 0, 0, 1,
                                                    (float)(1 - angle1 / (Math.PI * 2)), 1 - factorC, 0, 0, 0, 1);
                                                counter++;

                                                vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, 0, 0, 1,
                                                    (float)(1 - angle1 / (Math.PI * 2)), 1, 0, 0, 0, 1);
                                                counter++;
                                            }
                                            else
                                            {
                                                float xpoint = (x_float + bevelRadius * cos);
                                                float ypoint = (y_float + bevelRadius * sin);
                                                vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1, xpoint / paramSet.Width + .5f, -ypoint / paramSet.Height + .5f, 0, 0, 0, 1);
                                                counter++;

                                                xpoint = (x_float);
                                                ypoint = (y_float);
                                                vertsTx[counter].Set(xpoint + u, ypoint + v, w + paramSet.Length, 0, 0, 1, xpoint / paramSet.Width + .5f, -ypoint / paramSet.Height + .5f, 0, 0, 0, 1);
                                                counter++;
                                            }

                                            vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length, -cos2 / vvLen, -sin2 / vvLen, 0, (float)(angle1 / (Math.PI * 2)), 1, 0, 0, 0, 1);
                                            counter++;

                                            vertsTx[counter].Set(x_float + u, y_float + v, w + paramSet.Length - bevelRadius, -cos2 / vvLen, -sin2 / vvLen, 0, (float)(angle1 / (Math.PI * 2)), 1 - factorn2, 0, 0, 0, 1);
                                            counter++;
                                        }
                                    }
                                }
                            }

                            // This prepares the second pass once all four strips of the first pass
                            // are written.
                            if (renderPass < pass)
                                GetPass2ParameterVB(paramSet, out angle1, out angle2, out i1, out i2, out b1, out b2, out max, out nn);
                        }
                    }
                }

                // Covers close the two flat cut faces of a slice. They are skipped for the full
                // range (angle1 0 and angle2 2 pi) and when both angles are equal. They run once,
                // outside any pass loop.
                if ((angle1 != 0 || angle2 != Math.PI * 2) && angle1 != angle2 && (paramSet.Subsets & Zalrafen.Kernel.Gfx.CylinderSubsets.Cover) != 0)
                {
                    ///Create the cover

                    max = paramSet.TessLevelSegm + 3;
                    // Angles, partial flags and ring count are reloaded, and i1 and i2 come from
                    // the saved ei1 and ei2, because the sections above left per-pass values in
                    // these variables.
                    angle1 = paramSet.Angle1;
                    angle2 = paramSet.Angle2;
                    i1 = ei1;
                    i2 = ei2;
                    b1 = paramSet.partialSegmUp;
                    b2 = paramSet.partialSegmDwn;
                    nn = paramSet.TessLevelRing + 1;

                    // These are the same intersection-column shifts as on the caps, so the column
                    // indices passed to CalcStartEndPoints below include them.
                    if (angle2 != Math.PI * 2)
                        if (b2)
                            i2 += 1;

                    if (angle1 != 0)
                        if (b1)
                            i1 += 1;

                    SDXM.Vector2 sp1, sp2;
                    // sp1 and sp2 bound the angle1 face across its width, with sp2 at the outer
                    // side. This call passes the bevel radius; the ep points computed later pass
                    // 0.
                    CalcStartEndPoints(b1, paramSet.InnerRingRadius, bevelRadius, phi, angle1, rx, ry, max - i1, 1, out sp1, out sp2);

                    if (paramSet.InnerRingRadius == 0)
                    {
                        // For a solid body, sp1 is placed on the sp2 ray one bevelRadius from the
                        // axis. For example, sp2 = (3, 4) with length 5 and bevelRadius 0.5 gives
                        // sp1 = (0.3, 0.4). With no bevel, sp1 is the axis point.
                        sp1.X = sp2.X * bevelRadius / sp2.Length();
                        sp1.Y = sp2.Y * bevelRadius / sp2.Length();
                    }

                    SDXM.Vector2 ep1, ep2;
                    // deltaX and deltaY step from sp1 to sp2 in nn equal parts. After nn is raised
                    // below, points j = 0 to nn - 1 land exactly on sp2 at the last one;
                    // TessLevelRing 3 gives four steps and five points.
                    float deltaX = (sp2.X - sp1.X) / nn;
                    float deltaY = (sp2.Y - sp1.Y) / nn;

                    // r4, r5 is the normal of the angle1 face: the ellipse tangent (-rx sin s, ry
                    // cos s), negated and normalised. On a circle at s = pi/2 it is (1, 0). The
                    // angle2 face uses the tangent without negation.
                    s1 = (float)angle1;
                    float r4 = rx * (float)Math.Sin(s1);
                    float r5 = -ry * (float)Math.Cos(s1);
                    float lr4r5 = (float)Math.Sqrt(r5 * r5 + r4 * r4);
                    r4 /= lr4r5;
                    r5 /= lr4r5;

                    // nn now counts points across the face, one more than the steps used for
                    // deltaX and deltaY.
                    nn++;

                    // FromHull: every vertex of this face has U angle1 / (2 pi), and V is the Z
                    // fraction (bevelRadius + i*h) / Length.
                    if (paramSet.ApertureMode == Zalrafen.Kernel.Gfx.ApertureCoverMode.FromHull)
                    {
                        float ai = (float)(angle1 / (Math.PI * 2));
                        float fm = 0;
                        // With a bevel, the face border is written first as one loop. It goes from
                        // the TopOuter corner along the Top edge inward to the TopInner corner, up
                        // the inner side in Z to the BottomInner corner, along the Bottom edge
                        // outward to the BottomOuter corner, then back along the outer side. Each
                        // corner is a CalcCoverBevelVertices call when its Bevels flag is set, or
                        // otherwise three square-corner vertices.
                        if (bevelRadius > 0)
                        {
                            // ep1 and ep2 come from the same helper with a bevel radius of 0. The
                            // square corners and the side columns use them.
                            CalcStartEndPoints(b1, paramSet.InnerRingRadius, 0, phi, angle1, rx, ry, max - i1, 1, out ep1, out ep2);

                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopOuter) != 0))
                            {
                                CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, bevelRadius, bevelRadius, n, phi2, 0, paramSet.Length, 0, ai, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.TopOuter, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                            }
                            else
                            {
                                // Square TopOuter corner: ep2 at z = bevelRadius and on the Top
                                // plane, then sp2 on the Top plane. The first point has V
                                // bevelRadius / Length, the Z fraction.
                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, bevelRadius + w, r4, r5, 0, ai, bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(sp2.X + u, sp2.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;
                            }

                            // Top edge interior points run from j = nn - 2 down to 1, from the sp2
                            // side toward sp1. The end points j = nn - 1 and 0 belong to the
                            // corners.
                            for (j = nn - 2; j > 0; j--)
                            {
                                vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;
                            }

                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopInner) != 0))
                            {
                                CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, bevelRadius, bevelRadius, n, phi2, PI3_2, paramSet.Length, 0, ai, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.TopInner, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                            }
                            else
                            {
                                vertsTx[counter].Set(sp1.X + u, sp1.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, bevelRadius + w, r4, r5, 0, ai, bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                counter++;
                            }

                            // Inner side rows i = 1 to mm - 2 lie at ep1. Rows 0 and mm - 1, at
                            // bevelRadius and Length - bevelRadius, belong to the corners.
                            for (i = 1; i < mm - 1; i++)
                            {
                                // fm uses the same Z fraction as the grid rows, so side and grid
                                // vertices at the same Z share V.
                                fm = (bevelRadius + (float)i * h) / paramSet.Length;
                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, (float)i * h + bevelRadius + w, r4, r5, 0, ai, fm, 0, 0, 0, 1);
                                counter++;
                            }

                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomInner) != 0))
                            {
                                CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, phi2, Math.PI, paramSet.Length, 0, ai, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.BottomInner, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                            }
                            else
                            {
                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, ai, 1 - bevelRadius / paramSet.Length,
                                    0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length + w, r4, r5, 0, ai,
                                    1, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(sp1.X + u, sp1.Y + v, paramSet.Length + w, r4, r5, 0, ai,
                                    1, 0, 0, 0, 1);
                                counter++;
                            }

                            // Bottom edge interior points run from sp1 toward sp2, the reverse of
                            // the Top edge, continuing the loop.
                            for (j = 1; j < nn - 1; j++)
                            {
                                vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, paramSet.Length + w, r4, r5, 0, ai, 1, 0, 0, 0, 1);
                                counter++;
                            }

                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomOuter) != 0))
                            {
                                CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, phi2, Math.PI / 2, paramSet.Length, 0, ai, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.BottomOuter, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                            }
                            else
                            {
                                vertsTx[counter].Set(sp2.X + u, sp2.Y + v, paramSet.Length + w, r4, r5, 0, ai, 1, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length + w, r4, r5, 0, ai, 1, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, ai, 1 - bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                counter++;
                            }

                            // Outer side rows descend from mm - 2 to 1, closing the loop back at
                            // the TopOuter corner.
                            for (i = mm - 2; i >= 1; i--)
                            {
                                fm = (bevelRadius + (float)i * h) / paramSet.Length;
                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, i * h + bevelRadius + w, r4, r5, 0, ai, fm, 0, 0, 0, 1);
                                counter++;
                            }
                        }

                        // Next comes the face grid: mm rows in Z by nn points across, each row
                        // running from sp2 (j = nn - 1) to sp1 (j = 0). TessLevelLength 3 and
                        // TessLevelRing 3 give 5 x 5 = 25 vertices. The grid is written with or
                        // without a bevel.
                        for (i = 0; i < mm; i++)
                        {
                            fm = (bevelRadius + (float)i * h) / paramSet.Length;

                            for (j = (nn - 1); j >= 0; j--)
                            {
                                vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, i * h + bevelRadius + w, r4, r5, 0, ai, fm, 0, 0, 0, 1);
                                counter++;
                            }
                        }
                    }
                    else
                    {
                        // Flat: U runs across the face and V is the Z fraction, as in FromHull.
                        if (paramSet.ApertureMode == Zalrafen.Kernel.Gfx.ApertureCoverMode.Flat)
                        {
                            // startX is the face width used as the U divisor: waist for a hollow
                            // body. deltaX3 is the U step between the two bevel insets, so fm3
                            // runs from bevelRadius / startX at j = 0 to 1 - bevelRadius / startX
                            // at j = nn - 1.
                            float startX = waist;
                            float deltaX3 = (startX - 2 * bevelRadius) / (nn - 1);
                            float fm3, start3;

                            start3 = 0;
                            fm3 = 0;

                            // A solid body uses the radius at the cut angle instead. For example,
                            // rx = ry = 2, bevelRadius 0.2 and TessLevelRing 3 (nn now 5) give
                            // startX 2, deltaX3 = 1.6 / 4 = 0.4, and fm3 = 0.1, 0.3, 0.5, 0.7,
                            // 0.9.
                            if (hullFactor1 == 0)
                            {
                                float xx = rx * (float)Math.Cos(s1);
                                float yy = ry * (float)Math.Sin(s1);

                                startX = (float)Math.Sqrt(xx * xx + yy * yy);
                                deltaX3 = (startX - 2 * bevelRadius) / (nn - 1);
                            }

                            // The border loop matches FromHull's. Corner U is 1 at ep2, 1 -
                            // bevelRadius / startX at sp2, bevelRadius / startX at sp1 and 0 at
                            // ep1, so border and grid U agree wherever they share a position.
                            if (bevelRadius > 0)
                            {
                                CalcStartEndPoints(b1, paramSet.InnerRingRadius, 0, phi, angle1, rx, ry, max - i1, 1, out ep1, out ep2);

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopOuter) != 0))
                                {
                                    CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, bevelRadius, bevelRadius, n, phi2, 0, paramSet.Length, startX, startX - bevelRadius, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.TopOuter, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, bevelRadius + w, r4, r5, 0, 1, bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, w, r4, r5, 0, 1, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(sp2.X + u, sp2.Y + v, w, r4, r5, 0, 1 - bevelRadius / startX, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (j = nn - 2; j > 0; j--)
                                {
                                    // Top edge points take the grid's U for their j.
                                    fm3 = (bevelRadius + (float)j * deltaX3) / startX;

                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, w, r4, r5, 0, fm3, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopInner) != 0))
                                {
                                    CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, bevelRadius, bevelRadius, n, phi2, PI3_2, paramSet.Length, startX, bevelRadius, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.TopInner, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(sp1.X + u, sp1.Y + v, w, r4, r5, 0, bevelRadius / startX, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, bevelRadius + w, r4, r5, 0, 0, bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (i = 1; i < mm - 1; i++)
                                {
                                    // The inner side column has U 0 and V as the Z fraction of its
                                    // row.
                                    start3 = (bevelRadius + (float)i * h) / paramSet.Length;
                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, i * h + bevelRadius + w, r4, r5, 0, 0, start3, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomInner) != 0))
                                {
                                    CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, phi2, Math.PI, paramSet.Length, startX, bevelRadius, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.BottomInner, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, 0,
                                        1 - bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length + w, r4, r5, 0, 0,
                                        1, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(sp1.X + u, sp1.Y + v, paramSet.Length + w, r4, r5, 0, bevelRadius / startX,
                                         1, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (j = 1; j < nn - 1; j++)
                                {
                                    fm3 = (bevelRadius + (float)j * deltaX3) / startX;
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, paramSet.Length + w, r4, r5, 0, fm3, 1, 0, 0, 0, 1);
                                    counter++;
                                }
                                // The outer corners pass startX and startX - bevelRadius to the
                                // helper; the inner corners pass startX and bevelRadius.
                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomOuter) != 0))
                                {
                                    CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, phi2, Math.PI / 2, paramSet.Length, startX, startX - bevelRadius, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.BottomOuter, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(sp2.X + u, sp2.Y + v, paramSet.Length + w, r4, r5, 0, 1 - bevelRadius / startX, 1, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length + w, r4, r5, 0, 1, 1, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, 1, 1 - bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (i = mm - 2; i >= 1; i--)
                                {
                                    start3 = (bevelRadius + (float)i * h) / paramSet.Length;
                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, i * h + bevelRadius + w, r4, r5, 0, 1, start3, 0, 0, 0, 1);
                                    counter++;
                                }
                            }

                            // Face grid for Flat mode: V is start3 by row and U is fm3 by point.
                            for (i = 0; i < mm; i++)
                            {
                                start3 = (bevelRadius + (float)i * h) / paramSet.Length;

                                for (j = (nn - 1); j >= 0; j--)
                                {
                                    fm3 = (bevelRadius + (float)j * deltaX3) / startX;
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, i * h + bevelRadius + w, r4, r5, 0, fm3, start3, 0, 0, 0, 1);
                                    counter++;
                                }
                            }
                        }
                        else
                        {
                            // Any other ApertureMode writes the same border and grid positions,
                            // but every texture coordinate is 0 and the bevel helper receives
                            // ApertureCoverMode.Zero.
                            if (bevelRadius > 0)
                            {
                                CalcStartEndPoints(b1, paramSet.InnerRingRadius, 0, phi, angle1, rx, ry, max - i1, 1, out ep1, out ep2);
                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopOuter) != 0))
                                {
                                    CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, bevelRadius, bevelRadius, n, phi2, 0, 0, 0, 0, u, v, w, Zalrafen.Kernel.Gfx.ApertureCoverMode.Zero, Zalrafen.Kernel.Gfx.Bevels.TopOuter, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(sp2.X + u, sp2.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (j = nn - 2; j > 0; j--)
                                {
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopInner) != 0))
                                {
                                    CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, bevelRadius, bevelRadius, n, phi2, PI3_2, 0, 0, 0, u, v, w, Zalrafen.Kernel.Gfx.ApertureCoverMode.Zero, Zalrafen.Kernel.Gfx.Bevels.TopInner, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(sp1.X + u, sp1.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (i = 1; i < mm - 1; i++)
                                {
                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, i * h + bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomInner) != 0))
                                {
                                    CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, phi2, Math.PI, 0, 0, 0, u, v, w, Zalrafen.Kernel.Gfx.ApertureCoverMode.Zero, Zalrafen.Kernel.Gfx.Bevels.BottomInner, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(sp1.X + u, sp1.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (j = 1; j < nn - 1; j++)
                                {
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomOuter) != 0))
                                {
                                    CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, phi2, Math.PI / 2, 0, 0, 0, u, v, w, Zalrafen.Kernel.Gfx.ApertureCoverMode.Zero, Zalrafen.Kernel.Gfx.Bevels.BottomOuter, paramSet.FlatBevel, r4, r5, sinAngle1, cosAngle1, vertsTx, 0, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(sp2.X + u, sp2.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (i = mm - 2; i >= 1; i--)
                                {
                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, i * h + bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }
                            }

                            // The Zero-mode grid has the same layout as the other modes; only the
                            // texture pairs differ.
                            for (i = 0; i < mm; i++)
                            {
                                for (j = (nn - 1); j >= 0; j--)
                                {
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, i * h + bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }
                            }
                        }
                    }

                    // nn drops back to the step count so the angle2 deltas divide by steps rather
                    // than points. It is raised again below.
                    nn--;
                    // The angle2 face passes column i2 and -1 where the angle1 face passed max -
                    // i1 and 1. sp1 is again moved onto the sp2 ray for a solid body.
                    CalcStartEndPoints(b2, paramSet.InnerRingRadius, bevelRadius, phi, angle2, rx, ry, i2, -1, out sp1, out sp2);

                    if (paramSet.InnerRingRadius == 0)
                    {
                        sp1.X = sp2.X * bevelRadius / sp2.Length();
                        sp1.Y = sp2.Y * bevelRadius / sp2.Length();
                    }

                    // These are the step vectors from sp1 to sp2 on the angle2 face, divided the
                    // same way as before.
                    deltaX = (sp2.X - sp1.X) / nn;
                    deltaY = (sp2.Y - sp1.Y) / nn;

                    // Normal of the angle2 face: the ellipse tangent at angle2, normalised. On a
                    // circle at pi/2 it is (-1, 0).
                    s1 = (float)angle2;
                    r4 = -rx * (float)Math.Sin(s1);
                    r5 = ry * (float)Math.Cos(s1);
                    lr4r5 = (float)Math.Sqrt(r5 * r5 + r4 * r4);
                    r4 /= lr4r5;
                    r5 /= lr4r5;

                    nn++;

                    // FromHull for angle2 walks the border the other way. It starts at the
                    // TopInner corner, goes outward along the Top edge to TopOuter, along the
                    // outer side to BottomOuter, back along the Bottom edge to BottomInner, then
                    // down the inner side. The bevel helper receives -phi2 and 1 where the angle1
                    // face passes phi2 and 0.
                    if (paramSet.ApertureMode == Zalrafen.Kernel.Gfx.ApertureCoverMode.FromHull)
                    {
                        // Every FromHull vertex of this face has U angle2 / (2 pi).
                        float ai = (float)(angle2 / (Math.PI * 2));
                        float fm = 0;
                        if (bevelRadius > 0)
                        {
                            CalcStartEndPoints(b2, paramSet.InnerRingRadius, 0, phi, angle2, rx, ry, i2, -1, out ep1, out ep2);

                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopInner) != 0))
                            {
                                CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, bevelRadius, bevelRadius, n, -phi2, Math.PI, paramSet.Length, 0, ai, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.TopInner, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                            }
                            else
                            {
                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, bevelRadius + w, r4, r5, 0, ai, bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(sp1.X + u, sp1.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;
                            }

                            // Top edge interior points run from sp1 toward sp2 on this face.
                            for (j = 1; j < nn - 1; j++)
                            {
                                vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;
                            }

                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopOuter) != 0))
                            {
                                CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, bevelRadius, bevelRadius, n, -phi2, PI3_2, paramSet.Length, 0, ai, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.TopOuter, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                            }
                            else
                            {
                                vertsTx[counter].Set(sp2.X + u, sp2.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, w, r4, r5, 0, ai, 0, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, bevelRadius + w, r4, r5, 0, ai, bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                counter++;
                            }

                            // Outer side rows ascend here at ep2, because the loop direction is
                            // reversed.
                            for (i = 1; i < mm - 1; i++)
                            {
                                fm = (bevelRadius + (float)i * h) / paramSet.Length;
                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, i * h + bevelRadius + w, r4, r5, 0, ai, fm, 0, 0, 0, 1);
                                counter++;
                            }

                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomOuter) != 0))
                            {
                                CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, -phi2, 0, paramSet.Length, 0, ai, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.BottomOuter, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                            }
                            else
                            {
                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, ai, 1 - bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length + w, r4, r5, 0, ai, 1, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(sp2.X + u, sp2.Y + v, paramSet.Length + w, r4, r5, 0, ai, 1, 0, 0, 0, 1);
                                counter++;
                            }

                            // Bottom edge interior points return from the sp2 side toward sp1.
                            for (j = nn - 2; j >= 1; j--)
                            {
                                vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, paramSet.Length + w, r4, r5, 0, ai, 1, 0, 0, 0, 1);
                                counter++;
                            }

                            if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomInner) != 0))
                            {
                                CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, -phi2, Math.PI / 2, paramSet.Length, 0, ai, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.BottomInner, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                            }
                            else
                            {
                                vertsTx[counter].Set(sp1.X + u, sp1.Y + v, paramSet.Length + w, r4, r5, 0, ai, 1, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length + w, r4, r5, 0, ai, 1, 0, 0, 0, 1);
                                counter++;

                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, ai, 1 - bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                counter++;
                            }

                            for (i = mm - 2; i >= 1; i--)
                            {
                                fm = (bevelRadius + (float)i * h) / paramSet.Length;
                                vertsTx[counter].Set(ep1.X + u, ep1.Y + v, i * h + bevelRadius + w, r4, r5, 0, ai, fm, 0, 0, 0, 1);
                                counter++;
                            }
                        }

                        // The angle2 grid runs j upward from sp1 to sp2, the reverse of the angle1
                        // face, matching its reversed border.
                        for (i = 0; i < mm; i++)
                        {
                            fm = (bevelRadius + (float)i * h) / paramSet.Length;

                            for (j = 0; j < nn; j++)
                            {
                                vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, i * h + bevelRadius + w, r4, r5, 0, ai, fm, 0, 0, 0, 1);
                                counter++;
                            }
                        }
                    }
                    else
                    {
                        // Flat for angle2 uses the same startX and deltaX3 rules.
                        if (paramSet.ApertureMode == Zalrafen.Kernel.Gfx.ApertureCoverMode.Flat)
                        {
                            float startX = waist;
                            float deltaX3 = (startX - 2 * bevelRadius) / (nn - 1);
                            float fm3, start3;

                            start3 = 0;
                            fm3 = 0;

                            // s1 was set to angle2 above, so the solid-body width is measured
                            // along the angle2 ray.
                            if (hullFactor1 == 0)
                            {
                                float xx = rx * (float)Math.Cos(s1);
                                float yy = ry * (float)Math.Sin(s1);

                                startX = (float)Math.Sqrt(xx * xx + yy * yy);
                                deltaX3 = (startX - 2 * bevelRadius) / (nn - 1);
                            }

                            if (bevelRadius > 0)
                            {
                                // ep1 and ep2 are computed without the bevel inset, for column i2
                                // with direction -1.
                                CalcStartEndPoints(b2, paramSet.InnerRingRadius, 0, phi, angle2, rx, ry, i2, -1, out ep1, out ep2);

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopInner) != 0))
                                {
                                    CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, bevelRadius, bevelRadius, n, -phi2, Math.PI, paramSet.Length, startX, bevelRadius, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.TopInner, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, bevelRadius + w, r4, r5, 0, 0, bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(sp1.X + u, sp1.Y + v, w, r4, r5, 0, bevelRadius / startX, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                // Top edge points run from sp1 outward, with U fm3 rising with j.
                                for (j = 1; j < nn - 1; j++)
                                {
                                    fm3 = (bevelRadius + (float)j * deltaX3) / startX;
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, w, r4, r5, 0, fm3, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopOuter) != 0))
                                {
                                    CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, bevelRadius, bevelRadius, n, -phi2, PI3_2, paramSet.Length, startX, startX - bevelRadius, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.TopOuter, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(sp2.X + u, sp2.Y + v, w, r4, r5, 0, 1 - bevelRadius / startX, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, w, r4, r5, 0, 1, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, bevelRadius + w, r4, r5, 0, 1, bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (i = 1; i < mm - 1; i++)
                                {
                                    start3 = (bevelRadius + (float)i * h) / paramSet.Length;
                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, i * h + bevelRadius + w, r4, r5, 0, 1, start3, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomOuter) != 0))
                                {
                                    CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, -phi2, 0, paramSet.Length, startX, startX - bevelRadius, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.BottomOuter, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, 1, 1 - bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length + w, r4, r5, 0, 1, 1, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(sp2.X + u, sp2.Y + v, paramSet.Length + w, r4, r5, 0, 1 - bevelRadius / startX, 1, 0, 0, 0, 1);
                                    counter++;
                                }

                                // Bottom edge points come back from the sp2 side toward sp1.
                                for (j = nn - 2; j >= 1; j--)
                                {
                                    fm3 = (bevelRadius + (float)j * deltaX3) / startX;
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, paramSet.Length + w, r4, r5, 0, fm3, 1, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomInner) != 0))
                                {
                                    CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, -phi2, Math.PI / 2, paramSet.Length, startX, bevelRadius, u, v, w, paramSet.ApertureMode, Zalrafen.Kernel.Gfx.Bevels.BottomInner, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(sp1.X + u, sp1.Y + v, paramSet.Length + w, r4, r5, 0, bevelRadius / startX, 1, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length + w, r4, r5, 0, 0, 1, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, 0, 1 - bevelRadius / paramSet.Length, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (i = mm - 2; i >= 1; i--)
                                {
                                    start3 = (bevelRadius + (float)i * h) / paramSet.Length;
                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, i * h + bevelRadius + w, r4, r5, 0, 0, start3, 0, 0, 0, 1);
                                    counter++;
                                }
                            }

                            // Flat grid for the angle2 face: rows by Z fraction, points from sp1
                            // to sp2.
                            for (i = 0; i < mm; i++)
                            {
                                start3 = (bevelRadius + (float)i * h) / paramSet.Length;

                                for (j = 0; j < nn; j++)
                                {
                                    fm3 = (bevelRadius + (float)j * deltaX3) / startX;
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, i * h + bevelRadius + w, r4, r5, 0, fm3, start3, 0, 0, 0, 1);
                                    counter++;
                                }
                            }
                        }
                        else
                        {
                            // Zero-coordinate variant for angle2, with the same reversed border
                            // order and all texture pairs 0.
                            if (bevelRadius > 0)
                            {
                                CalcStartEndPoints(b2, paramSet.InnerRingRadius, 0, phi, angle2, rx, ry, i2, -1, out ep1, out ep2);

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopInner) != 0))
                                {
                                    CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, bevelRadius, bevelRadius, n, -phi2, Math.PI, 0, 0, 0, u, v, w, Zalrafen.Kernel.Gfx.ApertureCoverMode.Zero, Zalrafen.Kernel.Gfx.Bevels.TopInner, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(sp1.X + u, sp1.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (j = 1; j < nn - 1; j++)
                                {
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.TopOuter) != 0))
                                {
                                    CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, bevelRadius, bevelRadius, n, -phi2, PI3_2, 0, 0, 0, u, v, w, Zalrafen.Kernel.Gfx.ApertureCoverMode.Zero, Zalrafen.Kernel.Gfx.Bevels.TopOuter, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(sp2.X + u, sp2.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (i = 1; i < mm - 1; i++)
                                {
                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, i * h + bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomOuter) != 0))
                                {
                                    CalcCoverBevelVertices(rx - bevelRadius, ry - bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, -phi2, 0, 0, 0, 0, u, v, w, Zalrafen.Kernel.Gfx.ApertureCoverMode.Zero, Zalrafen.Kernel.Gfx.Bevels.BottomOuter, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep2.X + u, ep2.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(sp2.X + u, sp2.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (j = nn - 2; j >= 1; j--)
                                {
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                if (((paramSet.BeveledEdges & Zalrafen.Kernel.Gfx.Bevels.BottomInner) != 0))
                                {
                                    CalcCoverBevelVertices(rx - waist + bevelRadius, ry - waist + bevelRadius, paramSet.Length - bevelRadius, bevelRadius, n, -phi2, Math.PI / 2, 0, 0, 0, u, v, w, Zalrafen.Kernel.Gfx.ApertureCoverMode.Zero, Zalrafen.Kernel.Gfx.Bevels.BottomInner, paramSet.FlatBevel, r4, r5, sinAngle2, cosAngle2, vertsTx, 1, ref counter);
                                }
                                else
                                {
                                    vertsTx[counter].Set(sp1.X + u, sp1.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;

                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, paramSet.Length - bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }

                                for (i = mm - 2; i >= 1; i--)
                                {
                                    vertsTx[counter].Set(ep1.X + u, ep1.Y + v, i * h + bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }
                            }

                            // This is the final grid of the angle2 face; counter ends one past the
                            // last vertex this method writes.
                            for (i = 0; i < mm; i++)
                            {
                                for (j = 0; j < nn; j++)
                                {
                                    vertsTx[counter].Set(j * deltaX + sp1.X + u, j * deltaY + sp1.Y + v, i * h + bevelRadius + w, r4, r5, 0, 0, 0, 0, 0, 0, 1);
                                    counter++;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
