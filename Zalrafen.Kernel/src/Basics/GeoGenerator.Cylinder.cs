/*
 * Computes vertex profiles for bevelled cylinder edges and writes them straight into a VertexPNBT
 * buffer. CalcRadialBevelVertices writes one profile at a fixed angle phi around the axis, either
 * a round arc or a flat 45-degree chamfer. It splits the profile into a cover half and a hull half
 * with their own texture coordinates. CalcCoverBevelVertices writes a profile with a caller-given
 * horizontal normal and texture coordinates chosen by ApertureCoverMode. Both take a raw vertex
 * pointer and a ref offset that they advance once per vertex written, so the buffer must have room
 * and successive calls chain through the same offset.
 */
using System;
using System.CodeDom.Compiler;
using SlimDX;
using Zalrafen.Kernel.Gfx;
using VG = Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;
using static Zalrafen.Kernel.Tools.PerfMon;
using System.Xml.Serialization;

namespace Zalrafen.Basics
{
public static partial class GeoGenerator
{

    #region Cylinder

    public partial class CylinderRG : IResourceGenerator
    {
        /// <summary>
        /// Shared instance of this generator.
        /// </summary>
        public static readonly CylinderRG SINGLETON = new CylinderRG();
        /// <summary>
        /// Pair of Int32 bounds; Empty sets both to -1.
        /// </summary>
        internal struct Range
        {
            internal Range(Int32 start, Int32 end)
            { Start = start; End = end; }

            internal Int32 Start;
            internal Int32 End;
            internal static Range Empty = new Range(-1, -1);
        }

        /// <summary>
        /// Writes bevelSteps + 2 vertices at vertsTx[offset], all in the plane through the axis at
        /// angle phi. The vertex at step bevelSteps / 2 is written twice, once ending the first
        /// half and once starting the second, so cover and hull can carry different texture
        /// coordinates at the same position. Example: bevelSteps 4 gives steps 0..2 then 2..4, six
        /// vertices. Centre offsets are added last; the planar cover mapping uses positions without
        /// them.
        /// </summary>
        private static unsafe void CalcRadialBevelVertices(
                                                                   int bevelSteps, float bevelRadius, Bevels bevel, TextureMode topBottTexMode,
                                                                   float xRadius,
                                                                   float yRadius,
                                                                   float width,
                                                                   float height,
                                                                   float centerOffsX,
                                                                   float centerOffsY,
                                                                   float centerOffsZ,
                                                                   double phi,
                                                                   double deltaBeta,
                                                                   double betaOffset,
                                                                   bool betaClockwise,
                                                                   bool flatBevel,
                                                                   float hullU,
                                                                   float hullVStep,
                                                                   float hullVOffs,
                                                                   float topU,
                                                                   float topVStep,
                                                                   float topVOffs,
                                                                   VertexPNBT* vertsTx,
                                                                   ref int offset)
        {
            float cosPhi = (float)Math.Cos(phi);
            float sinPhi = (float)Math.Sin(phi);
            // Integer halving: 5 steps give 2, so the halves cover steps 0..2 and 2..5.
            int halfBevelSteps = bevelSteps >> 1;

            if (betaClockwise)
            {
                // A negative step sweeps the arc the other way, which also reverses the order of
                // the vertices along the profile.
                deltaBeta *= -1.0;
            }

            if (!flatBevel)
            {

                #region round bevel and hull type
                // Bottom bevels write the cover half first and the hull half second; every other
                // bevel value falls to the default branch, which writes the hull first and the
                // cover second.
                switch (bevel)
                {
                    #region bottom bevel
                    case Bevels.BottomInner:
                    case Bevels.BottomOuter:
                        #region bottom cover inside out
                        if (topBottTexMode == TextureMode.Wrap)
                        {
                            #region Wrap Bottom
                            for (int i = 0; i < (halfBevelSteps + 1); i++)
                            {
                                double cosBeta = Math.Cos(betaOffset + i * deltaBeta);
                                double sinBeta = Math.Sin(betaOffset + i * deltaBeta);

                                // The vertex lies on a circle of radius bevelRadius, offset along
                                // the radial direction (cos phi, sin phi) from the point at
                                // xRadius, yRadius and z = 0; with unequal radii that centre
                                // follows an ellipse.
                                float vx = (xRadius + bevelRadius * (float)cosBeta) * cosPhi;
                                float vy = (yRadius + bevelRadius * (float)cosBeta) * sinPhi;
                                float vz = bevelRadius * (float)sinBeta;

                                // (yRadius cos phi, xRadius sin phi) is the outward normal
                                // direction of the ellipse at phi, scaled by cos beta so it turns
                                // inward where cos beta is negative.
                                float nx = yRadius * cosPhi * (float)cosBeta;
                                float ny = xRadius * sinPhi * (float)cosBeta;
                                float nz = (float)sinBeta;

                                if (nx != 0f || ny != 0f)
                                {
                                    // f rescales the horizontal part to length |cos beta|, so with
                                    // nz = sin beta the normal has unit length; the result is cos
                                    // beta times the unit ellipse normal. Example: radii 1, phi 0
                                    // and beta 0 give (1, 0, 0). Where the horizontal part is zero
                                    // the guard skips the division, leaving (0, 0, ±1) when cos
                                    // beta is zero.
                                    float f = (float)(Math.Abs(cosBeta) / Math.Sqrt((nx * nx) + (ny * ny)));

                                    nx *= f;
                                    ny *= f;
                                }

                                // Wrap mode keeps u at topU and advances v by topVStep per step
                                // from topVOffs.
                                vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, nz, topU, i * topVStep + topVOffs, 0f, 0f, 0f, 1f); //texturing same as top cover
                            }
                            #endregion
                        }
                        else
                        {
                            #region No Wrap Bottom
                            for (int i = 0; i < (halfBevelSteps + 1); i++)
                            {
                                double cosBeta = Math.Cos(betaOffset + i * deltaBeta);
                                double sinBeta = Math.Sin(betaOffset + i * deltaBeta);

                                float vx = (xRadius + bevelRadius * (float)cosBeta) * cosPhi;
                                float vy = (yRadius + bevelRadius * (float)cosBeta) * sinPhi;
                                float vz = bevelRadius * (float)sinBeta;

                                float nx = yRadius * cosPhi * (float)cosBeta;
                                float ny = xRadius * sinPhi * (float)cosBeta;
                                float nz = (float)sinBeta;

                                if (nx != 0f || ny != 0f)
                                {
                                    float f = (float)(Math.Abs(cosBeta) / Math.Sqrt((nx * nx) + (ny * ny)));

                                    nx *= f;
                                    ny *= f;
                                }

                                // Planar mapping over the cover: a point on the axis maps to (0.5,
                                // 0.5), vx = width / 2 maps to u = 1, and vy = height / 2 maps to
                                // v = 0.
                                vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, nz, (vx / width) + 0.5f, 0.5f - (vy / height), 0f, 0f, 0f, 1f); //texturing same as top cover
                            }
                            #endregion
                        }
                        #endregion

                        #region bottom hull

                        // Starts again at the halfway step so the hull begins where the cover
                        // ended; subtracting halfBevelSteps makes the hull v restart at hullVOffs.
                        for (int i = halfBevelSteps; i < (bevelSteps + 1); i++)
                        {
                            double cosBeta = Math.Cos(betaOffset + i * deltaBeta);
                            double sinBeta = Math.Sin(betaOffset + i * deltaBeta);

                            float vx = (xRadius + bevelRadius * (float)cosBeta) * cosPhi;
                            float vy = (yRadius + bevelRadius * (float)cosBeta) * sinPhi;
                            float vz = bevelRadius * (float)sinBeta;

                            float nx = yRadius * cosPhi * (float)cosBeta;
                            float ny = xRadius * sinPhi * (float)cosBeta;
                            float nz = (float)sinBeta;

                            if (nx != 0f || ny != 0f)
                            {
                                float f = (float)(Math.Abs(cosBeta) / Math.Sqrt((nx * nx) + (ny * ny)));

                                nx *= f;
                                ny *= f;
                            }

                            vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, nz, hullU, (i - halfBevelSteps) * hullVStep + hullVOffs, 0f, 0f, 0f, 1f);
                        }
                        #endregion

                        break;
                    #endregion

                    #region top bevel
                    default:
                        #region bottom hull

                        // Top bevels start with the hull, whose v grows from hullVOffs over steps
                        // 0..halfBevelSteps.
                        for (int i = 0; i < (halfBevelSteps + 1); i++)
                        {
                            double cosBeta = Math.Cos(betaOffset + i * deltaBeta);
                            double sinBeta = Math.Sin(betaOffset + i * deltaBeta);

                            float vx = (xRadius + bevelRadius * (float)cosBeta) * cosPhi;
                            float vy = (yRadius + bevelRadius * (float)cosBeta) * sinPhi;
                            float vz = bevelRadius * (float)sinBeta;

                            float nx = yRadius * cosPhi * (float)cosBeta;
                            float ny = xRadius * sinPhi * (float)cosBeta;
                            float nz = (float)sinBeta;

                            if (nx != 0f || ny != 0f)
                            {
                                float f = (float)(Math.Abs(cosBeta) / Math.Sqrt((nx * nx) + (ny * ny)));

                                nx *= f;
                                ny *= f;
                            }

                            vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, nz, hullU, i * hullVStep + hullVOffs, 0f, 0f, 0f, 1f);
                        }
                        #endregion

                        #region top cover

                        if (topBottTexMode == TextureMode.Wrap)
                        {
                            #region Wrap Top
                            // The cover half starts at the shared halfway step, and its v restarts
                            // at topVOffs.
                            for (int i = halfBevelSteps; i < (bevelSteps + 1); i++)
                            {
                                double cosBeta = Math.Cos(betaOffset + i * deltaBeta);
                                double sinBeta = Math.Sin(betaOffset + i * deltaBeta);

                                float vx = (xRadius + bevelRadius * (float)cosBeta) * cosPhi;
                                float vy = (yRadius + bevelRadius * (float)cosBeta) * sinPhi;
                                float vz = bevelRadius * (float)sinBeta;

                                float nx = yRadius * cosPhi * (float)cosBeta;
                                float ny = xRadius * sinPhi * (float)cosBeta;
                                float nz = (float)sinBeta;

                                if (nx != 0f || ny != 0f)
                                {
                                    float f = (float)(Math.Abs(cosBeta) / Math.Sqrt((nx * nx) + (ny * ny)));

                                    nx *= f;
                                    ny *= f;
                                }

                                vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, nz, topU, (i - halfBevelSteps) * topVStep + topVOffs, 0f, 0f, 0f, 1f);
                            }
                            #endregion
                        }
                        else
                        {
                            #region No Wrap Top
                            for (int i = halfBevelSteps; i < (bevelSteps + 1); i++)
                            {
                                double cosBeta = Math.Cos(betaOffset + i * deltaBeta);
                                double sinBeta = Math.Sin(betaOffset + i * deltaBeta);

                                float vx = (xRadius + bevelRadius * (float)cosBeta) * cosPhi;
                                float vy = (yRadius + bevelRadius * (float)cosBeta) * sinPhi;
                                float vz = bevelRadius * (float)sinBeta;

                                float nx = yRadius * cosPhi * (float)cosBeta;
                                float ny = xRadius * sinPhi * (float)cosBeta;
                                float nz = (float)sinBeta;

                                if (nx != 0f || ny != 0f)
                                {
                                    float f = (float)(Math.Abs(cosBeta) / Math.Sqrt((nx * nx) + (ny * ny)));

                                    nx *= f;
                                    ny *= f;
                                }

                                // Same planar mapping as the bottom cover, so top and bottom use
                                // one texture layout.
                                vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, nz, (vx / width) + 0.5f, 0.5f - (vy / height), 0f, 0f, 0f, 1f);
                            }
                            #endregion
                        }
                        #endregion

                        break;
                    #endregion
                }
                return;
            #endregion
            }
            else
            {
                #region flat bevel

                // A fixed normal at 45 degrees between the radial direction (cos phi, sin phi) and
                // -z; unlike the round case it does not follow the ellipse.
                float nx = (float)(1 / Math.Sqrt(2)) * cosPhi;
                float ny = (float)(1 / Math.Sqrt(2)) * sinPhi;
                float nz = -(float)(1 / Math.Sqrt(2));

                // Each step moves the profile by bevWidth both radially and in z, so the chamfer
                // spans bevelRadius in each direction over bevelSteps steps.
                float bevWidth = bevelRadius / bevelSteps;
                // The radius at step i is xRadius + bevWidth * i * sign, so sign -1 shrinks it and
                // +1 grows it as z falls.
                float sign = -1;

                switch (bevel)
                {
                    #region bottom bevel

                    case Bevels.BottomInner:
                    case Bevels.BottomOuter:
                        nz *= -1f; // Winding is opposite and normal has to be flipped

                        #region bottom cover inside out

                        // BottomInner points the normal inward and keeps sign -1, so the radius
                        // shrinks as z falls; BottomOuter keeps the outward normal and grows the
                        // radius instead.
                        if (bevel == Bevels.BottomInner)
                        {
                            nx = -nx;
                            ny = -ny;
                        }
                        else
                        {
                            sign = 1;
                        }

                        if (topBottTexMode == TextureMode.Wrap)
                        {
                            #region Wrap Bottom
                            for (int i = 0; i < (halfBevelSteps + 1); i++)
                            {
                                float v = -bevWidth * i;

                                float vx = (xRadius - (v * sign)) * cosPhi;
                                float vy = (yRadius - (v * sign)) * sinPhi;

                                // Bottom profiles are lifted by bevelRadius, so z runs from
                                // bevelRadius at step 0 down to 0 at the last step. Example:
                                // bevelRadius 0.2 and 2 steps give z 0.2, 0.1, 0.
                                vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, v + centerOffsZ + bevelRadius, nx, ny, nz, topU, i * topVStep + topVOffs, 0f, 0f, 0f, 1f); //texturing same as top cover
                            }
                            #endregion
                        }
                        else
                        {
                            #region No Wrap Bottom
                            for (int i = 0; i < (halfBevelSteps + 1); i++)
                            {
                                float v = -bevWidth * i;

                                float vx = (xRadius - (v * sign)) * cosPhi;
                                float vy = (yRadius - (v * sign)) * sinPhi;

                                vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, v + centerOffsZ + bevelRadius, nx, ny, nz, (vx / width) + 0.5f, 0.5f - (vy / height), 0f, 0f, 0f, 1f); //texturing same as top cover
                            }
                            #endregion
                        }
                        #endregion

                        #region bottom hull

                        // The hull half repeats the halfway vertex with hull texture coordinates
                        // and continues to the last step.
                        for (int i = halfBevelSteps; i < (bevelSteps + 1); i++)
                        {
                            float v = -bevWidth * i;

                            float vx = (xRadius - (v * sign)) * cosPhi;
                            float vy = (yRadius - (v * sign)) * sinPhi;

                            vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, v + centerOffsZ + bevelRadius, nx, ny, nz, hullU, (i - halfBevelSteps) * hullVStep + hullVOffs, 0f, 0f, 0f, 1f);
                        }
                        #endregion
                        break;
                    #endregion

                    #region top bevel

                    default:
                        #region bottom hull

                        // Top profiles shift the start radius so the last step lands on the given
                        // radius. TopInner starts at xRadius - bevelRadius and grows; any other
                        // value starts at xRadius + bevelRadius and shrinks. Only the local copies
                        // of the radii change.
                        if (bevel == Bevels.TopInner)
                        {
                            nx = -nx;
                            ny = -ny;
                            sign = 1;

                            xRadius -= bevelRadius;
                            yRadius -= bevelRadius;
                        }
                        else
                        {
                            xRadius += bevelRadius;
                            yRadius += bevelRadius;
                        }

                        for (int i = 0; i < (halfBevelSteps + 1); i++)
                        {
                            float v = -bevWidth * i;

                            float vx = (xRadius - (v * sign)) * cosPhi;
                            float vy = (yRadius - (v * sign)) * sinPhi;

                            // Top profiles are not lifted: z runs from 0 down to -bevelRadius.
                            vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, v + centerOffsZ, nx, ny, nz, hullU, i * hullVStep + hullVOffs, 0f, 0f, 0f, 1f);
                        }
                        #endregion

                        #region top cover
                        if (topBottTexMode == TextureMode.Wrap)
                        {
                            #region Wrap Top
                            for (int i = halfBevelSteps; i < (bevelSteps + 1); i++)
                            {
                                float v = -bevWidth * i;

                                float vx = (xRadius - (v * sign)) * cosPhi;
                                float vy = (yRadius - (v * sign)) * sinPhi;

                                vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, v + centerOffsZ, nx, ny, nz, topU, (i - halfBevelSteps) * topVStep + topVOffs, 0f, 0f, 0f, 1f); //texturing same as top cover
                            }
                            #endregion
                        }
                        else
                        {
                            #region No Wrap Top
                            for (int i = halfBevelSteps; i < (bevelSteps + 1); i++)
                            {
                                float v = -bevWidth * i;

                                float vx = (xRadius - (v * sign)) * cosPhi;
                                float vy = (yRadius - (v * sign)) * sinPhi;

                                // u and v come from the shifted radius, so they follow the actual
                                // vertex position.
                                vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, v + centerOffsZ, nx, ny, nz, (vx / width) + 0.5f, 0.5f - (vy / height), 0f, 0f, 0f, 1f); //texturing same as top cover
                            }
                            #endregion
                        }
                        #endregion
                        break;
                    #endregion
                }
            }
            #endregion

        }

        /// <summary>
        /// Writes bevelSteps + 1 vertices at vertsTx[offset] for one angle phi, all sharing the
        /// horizontal normal (nx, ny, 0) given by the caller. Unlike CalcRadialBevelVertices, the
        /// arc angle decreases per step (betaOffset - i * deltaBeta) and the starting z comes from
        /// zOffset. In the textured modes v is vz / length, measured before centreOffsZ is added.
        /// </summary>
        private static unsafe void CalcCoverBevelVertices(
                                                       float radiusX,
                                                       float radiusY,
                                                       float zOffset,
                                                       float bevelRadius,
                                                       int bevelSteps,
                                                       float deltaBeta,
                                                       double betaOffset,
                                                       float length,
                                                       float strength,
                                                       float tuOffset,
                                                       float centerOffsX,
                                                       float centerOffsY,
                                                       float centerOffsZ,
                                                       ApertureCoverMode texturing,
                                                       Bevels bevel,
                                                       bool flatBevel,
                                                       float nx,
                                                       float ny,
                                                       float sinPhi,
                                                       float cosPhi,
                                                       VertexPNBT* vertsTx,
                                                       int coverIndex,
                                                       ref int offset
                                                      )
        {
            if (!flatBevel)
            {
#region round bevel
                // Zero mode writes every texture coordinate as 0.
                if (texturing == ApertureCoverMode.Zero)
                {
                    for (int i = 0; i < (bevelSteps + 1); i++)
                    {
                        float vx = (radiusX + bevelRadius * (float)Math.Cos(betaOffset - i * deltaBeta)) * cosPhi;
                        float vy = (radiusY + bevelRadius * (float)Math.Cos(betaOffset - i * deltaBeta)) * sinPhi;
                        float vz = zOffset + bevelRadius * (float)Math.Sin(betaOffset - i * deltaBeta);

                        vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, 0f, 0f, 0f, 0f, 0f, 0f, 1f);
                    }
                    return;
                }

                // FromHull keeps u at tuOffset along the whole profile and maps height to v.
                if (texturing == ApertureCoverMode.FromHull)
                {
                    for (int i = 0; i < (bevelSteps + 1); i++)
                    {
                        float vx = (radiusX + bevelRadius * (float)Math.Cos(betaOffset - i * deltaBeta)) * cosPhi;
                        float vy = (radiusY + bevelRadius * (float)Math.Cos(betaOffset - i * deltaBeta)) * sinPhi;
                        float vz = zOffset + bevelRadius * (float)Math.Sin(betaOffset - i * deltaBeta);

                        // Example: zOffset 1, bevelRadius 0.5, sine 1 and length 3 give vz 1.5 and
                        // v 0.5.
                        vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, 0f, tuOffset, vz / length, 0f, 0f, 0f, 1f);
                    }
                    return;
                }

                for (int i = 0; i < (bevelSteps + 1); i++)
                {
                    float zSub = (float)Math.Cos(betaOffset - i * deltaBeta);

                    float vx = (radiusX + bevelRadius * zSub) * cosPhi;
                    float vy = (radiusY + bevelRadius * zSub) * sinPhi;
                    float vz = zOffset + bevelRadius * (float)Math.Sin(betaOffset - i * deltaBeta);

                    // u follows the radial offset of the arc: bevelRadius 0.5, cosine 1, tuOffset
                    // 1 and strength 2 give tu = (0.5 + 1) / 2 = 0.75.
                    float tu = (bevelRadius * zSub + tuOffset) / strength;

                    vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, 0f, tu, vz / length, 0f, 0f, 0f, 1f);
                }

#endregion
            }
            else
            {
#region flat bevel
                // Each step moves the flat profile by width both radially and in z; bevelRadius
                // 0.4 with 4 steps gives width 0.1.
                float width = bevelRadius / bevelSteps;
                float rx = radiusX;
                float ry = radiusY;
                float tof = tuOffset;
                // tSign and ws default to -1, so unless a case below changes them, the radius
                // shrinks and z falls with each step. At the last step the radius has moved by
                // bevelRadius * tSign and z by bevelRadius * ws.
                float tSign = -1;
                float ws = -1;

                // The same bevel adjusts cover 0 and any other cover index differently; bevel
                // values not listed keep the defaults.
                if (coverIndex == 0)
                {
                    switch (bevel)
                    {
                        case Bevels.TopInner | Bevels.TopOuter:// keep bottom cover in original size
                            break;
                        case Bevels.TopOuter: //grow with shape
                            // With tSign -1, starting bevelRadius further out makes the profile
                            // end on radiusX; tof moves by the same amount so u tracks the radius.
                            rx += bevelRadius;
                            ry += bevelRadius;
                            tof += bevelRadius;
                            break;
                        case Bevels.TopInner: // shrink target begin z with shape end
                            // Here the radius shrinks from radiusX by bevelRadius while z climbs
                            // from zOffset - bevelRadius back to the given zOffset.
                            ws = 1;
                            zOffset -= bevelRadius;
                            break;
                        case Bevels.BottomInner: // shrink with shape
                            // The radius grows from radiusX - bevelRadius back to radiusX while z
                            // rises by bevelRadius.
                            tSign = 1;
                            ws = 1;
                            rx -= bevelRadius;
                            ry -= bevelRadius;
                            tof -= bevelRadius;
                            break;
                        case Bevels.BottomOuter: // adapt target begin z to shape end
                            // The radius grows from radiusX to radiusX + bevelRadius while z falls
                            // from zOffset + bevelRadius back to the given zOffset.
                            tSign = 1;
                            zOffset += bevelRadius;
                            break;
                    }
                }
                else
                {
                    // For the other cover: TopInner runs the radius from radiusX - bevelRadius out
                    // to radiusX while z falls by bevelRadius. TopOuter runs it from radiusX to
                    // radiusX + bevelRadius while z rises to zOffset. BottomOuter runs it from
                    // radiusX + bevelRadius in to radiusX while z rises. BottomInner runs it from
                    // radiusX in to radiusX - bevelRadius while z falls to zOffset.
                    switch (bevel)
                    {
                        case Bevels.TopInner: // shrink with shape
                            tSign = 1;
                            rx -= bevelRadius;
                            ry -= bevelRadius;
                            tof -= bevelRadius;
                            break;
                        case Bevels.TopOuter: // shrink target begin z with shape end
                            tSign = 1;
                            ws = 1;
                            zOffset -= bevelRadius;
                            break;
                        case Bevels.BottomOuter: // grow target with shape and set finish z to shape start
                            ws = 1;
                            rx += bevelRadius;
                            ry += bevelRadius;
                            tof += bevelRadius;
                            break;
                        case Bevels.BottomInner: // adapt target finish radius to shape end
                            zOffset += bevelRadius;
                            break;
                        case Bevels.TopInner | Bevels.TopOuter:// keep top cover at original size
                            break;
                    }
                }

                // Zero mode again writes every texture coordinate as 0.
                if (texturing == ApertureCoverMode.Zero)
                {
                    for (int i = 0; i < (bevelSteps + 1); i++)
                    {
                        float vx = (rx + width * i * tSign) * cosPhi;
                        float vy = (ry + width * i * tSign) * sinPhi;
                        float vz = zOffset + width * i * ws;

                        vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, 0f, 0f, 0f, 0f, 0f, 0f, 1f);
                    }
                    return;
                }

                if (texturing == ApertureCoverMode.FromHull)
                {
                    for (int i = 0; i < (bevelSteps + 1); i++)
                    {
                        float vx = (rx + width * i * tSign) * cosPhi;
                        float vy = (ry + width * i * tSign) * sinPhi;
                        float vz = zOffset + width * i * ws;

                        // FromHull uses the caller's tuOffset, not the shifted tof, so u stays
                        // constant along the profile.
                        vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, 0f, tuOffset, vz / length, 0f, 0f, 0f, 1f);
                    }
                    return;
                }


                for (int i = 0; i < (bevelSteps + 1); i++)
                {
                    float vx = (rx + width * i * tSign) * cosPhi;
                    float vy = (ry + width * i * tSign) * sinPhi;
                    float vz = zOffset + width * i * ws;

                    // tof was shifted together with rx, so u changes in step with the radius.
                    // Example: tof 1, width 0.1, tSign 1, i 2 and strength 2 give (0.2 + 1) / 2 =
                    // 0.6.
                    float tu = (width * i * tSign + tof) / strength;

                    // v is the profile height vz / length, taken before centreOffsZ is added.
                    vertsTx[offset++].Set(vx + centerOffsX, vy + centerOffsY, vz + centerOffsZ, nx, ny, 0f, tu, vz / length, 0f, 0f, 0f, 1f);
                }

#endregion
            }
        }
    }


    #endregion
}
}
