/*
 * Defines two vertex layouts for Direct3D vertex buffers and a set of 2D line-relationship tests.
 * Each vertex struct has sequential float and int fields, a static flexible vertex Format and a
 * StrideSize taken with sizeof, so the field order is the memory layout that Format describes. The
 * IsIntersecting overloads classify two lines as None, Parallel, Congruent or Intersecting. They
 * compare direction angles folded into a half-turn and handle zero x components as a separate
 * vertical case. GetIntersection2D keeps only the X and Y of its 3D inputs and delegates to the
 * Vector2 overload.
 */
using ex = Zalrafen.Kernel.Sys.VAbort;

using System;

using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Imaging;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Sys.CS;
using Zalrafen.Kernel.Sys.LS;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Gfx.Media;
using Zalrafen.Kernel.Gfx.FX;
using Zalrafen.Kernel.Gfx.Anim;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Basics
{
    #region Positional Vertices

    /// <summary>
    /// Vertex with position, normal, a packed 32-bit diffuse colour and one 2D texture coordinate:
    /// nine 4-byte fields, 36 bytes.
    /// </summary>
    public struct PositionNormalColorTextured
    {
        /// <summary>
        /// The fields run position, normal, colour, texture, which is the order Direct3D expects
        /// for these Format flags; reordering them would misalign every vertex the device reads.
        /// </summary>
        public float X, Y, Z;
        public float Nx, Ny, Nz;
        public int Color;
        public float Tu, Tv;

        public Vector3 Position { get { return new Vector3(X, Y, Z); } set { X = value.X; Y = value.Y; Z = value.Z; } }
        public Vector3 Normal { get { return new Vector3(Nx, Ny, Nz); } set { Nx = value.X; Ny = value.Y; Nz = value.Z; } }

        /// <summary>
        /// The flags are OR-ed, so their order here does not matter; only the field order does.
        /// </summary>
        unsafe public static VertexFormats Format { get { return VertexFormats.Normal | VertexFormats.Position | VertexFormats.Texture1 | VertexFormats.Diffuse; } }
        /// <summary>
        /// sizeof on a user struct needs an unsafe context; it gives 36 with the current fields and
        /// follows any added field automatically.
        /// </summary>
        unsafe public static int StrideSize { get { return sizeof(PositionNormalColorTextured); } }

        public PositionNormalColorTextured(Vector3 pos, Vector3 nor, int c, float u, float v)
        {
            X = pos.X; Y = pos.Y; Z = pos.Z;
            Nx = nor.X; Ny = nor.Y; Nz = nor.Z;
            Color = c;
            Tu = u; Tv = v;
        }

        /// <summary>
        /// The parameters Nx, Ny and Nz share the field names, which is why those three assignments
        /// go through this.
        /// </summary>
        public PositionNormalColorTextured(float x, float y, float z, float Nx, float Ny, float Nz, int c, float u, float v)
        {
            X = x; Y = y; Z = z;
            this.Nx = Nx; this.Ny = Ny; this.Nz = Nz;
            Color = c;
            Tu = u; Tv = v;
        }
    }

    /// <summary>
    /// Format declares position, normal and two texture sets, and StrideSize includes the three
    /// tangent floats: 11 floats, 44 bytes. The tangent is carried as the second, three-float texture set.
    /// </summary>
    public struct PositionNormalTexturedTangent
    {
        /// <summary>
        /// Same order as the declared layout: 3 position, 3 normal, 2 texture and 3 tangent floats.
        /// </summary>
        public float X, Y, Z;
        public float Nx, Ny, Nz;
        public float Tu, Tv;
        public float TanX, TanY, TanZ;

        public Vector3 Position { get { return new Vector3(X, Y, Z); } set { X = value.X; Y = value.Y; Z = value.Z; } }
        public Vector3 Normal { get { return new Vector3(Nx, Ny, Nz); } set { Nx = value.X; Ny = value.Y; Nz = value.Z; } }
        public Vector3 Tangent { get { return new Vector3(TanX, TanY, TanZ); } set { TanX = value.X; TanY = value.Y; TanZ = value.Z; } }

        /// <summary>
        /// Size3(1) widens texture set 1 to three floats; set 0 keeps two floats for Tu and Tv.
        /// </summary>
        unsafe public static VertexFormats Format { get { return VertexFormats.Normal | VertexFormats.Position | VertexFormats.Texture2 | VertexTextureCoordinate.Size3(1); } }
        unsafe public static int StrideSize { get { return sizeof(PositionNormalTexturedTangent); } }

        public PositionNormalTexturedTangent(Vector3 pos, Vector3 norm, float u, float v, Vector3 tan)
        {
            X = pos.X; Y = pos.Y; Z = pos.Z;
            Nx = norm.X; Ny = norm.Y; Nz = norm.Z;
            Tu = u; Tv = v;
            TanX = tan.X; TanY = tan.Y; TanZ = tan.Z;

        }

        public PositionNormalTexturedTangent(float x, float y, float z, float nx, float ny, float nz, float u, float v, float tanX, float tanY, float tanZ)
        {
            X = x; Y = y; Z = z;
            Nx = nx; Ny = ny; Nz = nz;
            Tu = u; Tv = v;
            TanX = tanX; TanY = tanY; TanZ = tanZ;
        }
    }

    #endregion

    #region Intersection
    public partial class LineIntersect
    {
        //Prevent the lines from being parallel when nomal of one is nearly zero
        public static readonly double MinAngleDiff4Intersetion = 0.000001;
       
        //Estimate whether two lines are intersect from point1 to point2 and from point2 to point3
        //Notice: there are all two dimensions
        public static IntersectionState IsIntersecting(float point1X, float point1Y, float point2X,float point2Y,float point3X, float point3Y)
        {
            // The first line runs from point1 to point2 and the second from point2 to point3, so
            // both lines pass through point2.
            float xOffset01 = point2X - point1X;
            float xOffset12 = point3X - point2X;
            float yOffset01 = point2Y - point1Y;
            float yOffset12 = point3Y - point2Y;

            // A zero-length offset has no direction, so the pair cannot be classified; for example
            // point1 = point2 = (3,4) returns None.
            if (xOffset01 == 0 && yOffset01 == 0 || xOffset12 == 0 && yOffset12 == 0)
            {
                //can not estimate
                return IntersectionState.None;
            }
            else if (xOffset01 == 0 || xOffset12 == 0)
            {
                // Reached when at least one line is vertical. If both x offsets are zero, both
                // lines are vertical through point2, point1X equals point2X, and the result is
                // Congruent. If only one is vertical, the lines cross at point2.
                if (xOffset01 == xOffset12)
                {
                    if (point1X == point2X)
                    {
                        return IntersectionState.Congruent;
                    }          
                    else
                    {
                        return IntersectionState.Parallel;
                    }             
                }       
                else
                {
                    return IntersectionState.Intersecting;
                } 
            }
             
         
            double angle01 = 0;
            // A horizontal offset is pinned to 0 instead of going through Atan2, which would give
            // pi for a leftward offset; this keeps leftward and rightward horizontals equal.
            if (yOffset01 == 0)
            {
                angle01 = 0;
            }
            else
            {
                angle01 = Math.Atan2(yOffset01, xOffset01);
            }

            double angle12 = 0;
            if (yOffset12 == 0)
            {
                angle12 = 0;
            }
            else
            {
                angle12 = Math.Atan2(yOffset12, xOffset12);
            }

            // Atan2 returns a value in (-pi, pi]. Adding pi to negative angles folds opposite
            // directions together, so only the orientation remains and every angle lies in [0,
            // pi). Example: offset (-1,-1) gives -3pi/4, which folds to pi/4, the same as (1,1).
            if (angle01 < 0)
            {
                angle01 = Math.PI + angle01;
            }
           
            if (angle12 < 0)
            {
                angle12 = Math.PI + angle12;
            }
          
            // Angles closer than MinAngleDiff4Intersetion, one millionth of a radian, count as
            // parallel; this absorbs float rounding in the offsets.
            if (angle01 == angle12 || Math.Abs(angle01 - angle12) < MinAngleDiff4Intersetion)
            {
                return IntersectionState.Parallel;
            }

            //Can not estimate whether all from left to right

            return IntersectionState.Intersecting;
        }

        //Estimate whether two lines are intersect in two dimension
        public static IntersectionState IsIntersecting(Vector2 direct1, Vector2 direct2)
        {
            // With directions only and no positions, two vertical directions can only be reported
            // Parallel, and one vertical with one non-vertical always intersects.
            if (direct1.X == 0 || direct2.X == 0)
            {
                if (direct1.X == direct2.X)
                {
                    return IntersectionState.Parallel;
                }
                else
                {
                    return IntersectionState.Intersecting;
                }
            } 
  
            // Same folding as the point overload: horizontal pinned to 0, negatives shifted by pi,
            // then compared within MinAngleDiff4Intersetion. For example (2,0) and (-5,0) both
            // give 0 and return Parallel.
            double angle1 = 0;
            if (direct1.Y == 0)
            {
                angle1 = 0;
            }
            else
            {
                angle1 = Math.Atan2(direct1.Y, direct1.X);
               
            }

            double angle2 = 0;
            if (direct2.Y == 0)
            {
                angle2 = 0;
            }
            else
            {
                angle2 = Math.Atan2(direct2.Y, direct2.X);

            }
          
            if (angle1 < 0)
            {
                angle1 = Math.PI + angle1;
            }
           
            if (angle2 < 0)
            {
                angle2 = Math.PI + angle2;
            }
          
            if (angle1 == angle2 || Math.Abs(angle1-angle2) < MinAngleDiff4Intersetion)
            {               
                return IntersectionState.Parallel;
            }

            //Can not estimate whether all from left to right

            return IntersectionState.Intersecting;
        }

        /// <summary>
        /// Start points are consulted only when both directions are vertical: equal start X means
        /// the same line (Congruent), otherwise Parallel. Non-vertical lines with equal angles
        /// return Parallel whatever their start points.
        /// </summary>
        public static IntersectionState IsIntersecting(Vector2 start1, Vector2 direct1, Vector2 start2, Vector2 direct2)
        {
            if (direct1.X == 0 || direct2.X == 0)
            {
                if (direct1.X == direct2.X)
                {
                    if (start1.X == start2.X)
                    {
                        return IntersectionState.Congruent;
                    }
                    else
                    {
                        return IntersectionState.Parallel;
                    }
                }
                else
                {
                    return IntersectionState.Intersecting;
                }
            } 
  
            double angle1 = 0;
            if (direct1.Y == 0)
            {
                angle1 = 0;
            }
            else
            {
                angle1 = Math.Atan2(direct1.Y, direct1.X);
               
            }

            double angle2 = 0;
            if (direct2.Y == 0)
            {
                angle2 = 0;
            }
            else
            {
                angle2 = Math.Atan2(direct2.Y, direct2.X);

            }

            if (angle1 < 0)
            {
                angle1 = Math.PI + angle1;
            }
           
            if (angle2 < 0)
            {
                angle2 = Math.PI + angle2;
            }
          
            if (angle1 == angle2 || Math.Abs(angle1-angle2) < MinAngleDiff4Intersetion)
            {
                return IntersectionState.Parallel;
            }

            //Can not estimate whether all from left to right

            return IntersectionState.Intersecting;
        }


        //Gets the intersection of the lines in two dimension
        //The first line is passed by start1, and it's direction is direct1
        //The second line is passed by start2, and it's direction is direct2
        public static IntersectionState GetIntersection2D(Vector3 start1, Vector3 direct1, 
            Vector3 start2, Vector3 direct2, out Vector2 intersection)
        {
            // The Z components of all four vectors are dropped, which projects both lines onto the
            // XY plane; the Vector2 overload's state and intersection are returned as they are.
            return GetIntersection2D(new Vector2(start1.X, start1.Y), new Vector2(direct1.X,direct1.Y),
                new Vector2(start2.X, start2.Y), new Vector2(direct2.X, direct2.Y), out intersection);
        }
    }

    #endregion
  
}
