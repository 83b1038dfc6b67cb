/*
 * Sets up a cube generation context from a cube parameter set. It takes the flat (unbeveled)
 * width, height and depth plus the absolute bevel radius, places the inner box on each axis
 * according to the alignment, and derives per-axis subdivision counts from the tessellation
 * levels.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using SlimDX;
using PS = Zalrafen.Basics.GeoGenerator.CubePS;

namespace Zalrafen.Basics
{
    static partial class GeoGenerator
    {
        #region Cube
        #region Resource Generation
        #region Generator

        public partial class CubeRG : IResourceGenerator
        {
            #region Filling buffers

            private partial struct CreateContext
            {
                public CreateContext(ref PS paramSet)
                {
                    innerW = paramSet.Width_Flat;
                    // Height is stored negated, so innerY1 = innerY0 + innerH lies below innerY0;
                    // e.g. centered with Height_Flat 4 gives Y0 = 2, Y1 = -2.
                    innerH = -paramSet.Height_Flat;
                    innerD = paramSet.Depth_Flat;
                    radius = paramSet.BevelRadiusAbs;

                    switch(paramSet.AlignX)
                    {
                        // Left shifts by the bevel radius so the outer beveled edge starts at x =
                        // 0, e.g. width 4, radius 1 gives X0 = 1, X1 = 5; Right mirrors this so
                        // the outer edge ends at 0.
                        case VAlignmentX.Left: innerX0 = radius; break;
                        case VAlignmentX.Right: innerX0 = -(innerW + radius); break;
                        default: innerX0 = -innerW / 2; break;
                    }
                    innerX1 = innerX0 + innerW;

                    switch(paramSet.AlignY)
                    {
                        // Bottom with Height_Flat 4 and radius 1 gives Y0 = 5, Y1 = 1, putting the
                        // outer bottom edge at y = 0; Top puts the outer top edge at 0.
                        case VAlignmentY.Bottom: innerY0 = -innerH + radius; break;
                        case VAlignmentY.Top: innerY0 = -radius; break;
                        default: innerY0 = -innerH / 2; break;
                    }
                    innerY1 = innerY0 + innerH;

                    switch(paramSet.AlignZ)
                    {
                        // Front and Rear follow the same rule as X, keeping the outer beveled face
                        // at z = 0.
                        case VAlignmentZ.Front: innerZ0 = radius; break;
                        case VAlignmentZ.Rear: innerZ0 = -(innerD + radius); break;
                        default: innerZ0 = -innerD / 2; break;
                    }
                    innerZ1 = innerZ0 + innerD;

                    // Counts are one more than the tessellation level, so level 0 leaves a single
                    // span per axis.
                    xSubDiv = paramSet.TessLevelX + 1;
                    ySubDiv = paramSet.TessLevelY + 1;
                    zSubDiv = paramSet.TessLevelZ + 1;
                }
            }

            #endregion Filling buffers
        }

        #endregion Generator
        #endregion Resource Generation
        #endregion Cube
    }
}
