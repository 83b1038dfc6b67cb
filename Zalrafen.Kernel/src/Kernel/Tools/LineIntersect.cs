/*
 * Classifies and intersects 2D lines given as a start point plus a direction, or as consecutive
 * points. Parallelism is judged by angle. Each direction becomes an Atan2 angle folded into [0,
 * π), so opposite directions compare equal, and angles closer than MinAngleDiff4Intersetion count
 * as parallel. Directions with zero X are handled first, without angles. The intersection methods
 * then solve slope-intercept equations; one of them intersects a line through a rotation centre at
 * a given angle with a segment's supporting line.
 */
using System;
using SlimDX;

namespace Zalrafen.Kernel.Tools
{
    public static class LineIntersect
    {
        /// <summary>
        /// Tolerance, in radians, between folded direction angles below which lines are treated as
        /// parallel.
        /// </summary>
        public static readonly double MinAngleDiff4Intersetion = 0.000001;

        // 假定两线不会重合，从方向来判断，是否平行或者相交。
        public static IntersectionState IsIntersecting(
           Vector2 direct1,
           Vector2 direct2)
        {
            // 至少一边直线垂直X轴情况

            if (direct1.X == 0 || direct2.X == 0)
            {
                // A vertical direction has no finite slope, so these directions are compared by X
                // alone: both zero means both vertical and therefore parallel, while only one zero
                // means the lines cross.
                if (direct1.X == direct2.X)
                    return IntersectionState.Parallel;
                else
                    return IntersectionState.Intersecting;
            }

            // 两边都是斜率，求出直线斜率
            double a, b;
            // A horizontal direction is forced to angle 0 because Atan2(0, -1) is π, which the
            // fold below leaves unchanged, so it would not match (1, 0).
            if (direct1.Y == 0)
            {
                a = 0.0;
            }
            else
            {
                a = Math.Atan2(direct1.Y, direct1.X);
            }
            if (direct2.Y == 0.0f)
            {
                b = 0.0;
            }
            else
            {
                b = Math.Atan2(direct2.Y, direct2.X);
            }
            // Folding makes a direction and its reverse equal. For example, (-1, -1) gives -3π/4 +
            // π = π/4, the same as (1, 1).
            if (a < 0) a += Math.PI;
            if (b < 0) b += Math.PI;

            // 判定是否平行
            if (a == b || Math.Abs(a - b) < MinAngleDiff4Intersetion)
                return IntersectionState.Parallel;

            return IntersectionState.Intersecting;
        }

        /// <summary>
        /// Same test as the direction-only overload, except that two vertical lines with the same
        /// start X are reported as Congruent.
        /// </summary>
        public static IntersectionState IsIntersecting(
            Vector2 start1, Vector2 direct1, Vector2 start2, Vector2 direct2)
        {
            // 至少一边直线垂直X轴情况

            if (direct1.X == 0 || direct2.X == 0)
            {
                if (direct1.X == direct2.X)
                {
                    if (start1.X == start2.X)
                        return IntersectionState.Congruent;
                    else
                        return IntersectionState.Parallel;
                }
                else
                    return IntersectionState.Intersecting;
            }

            // 两边都是斜率，求出直线斜率
            double a, b;
            if (direct1.Y == 0)
            {
                a = 0.0;
            }
            else
            {
                a = Math.Atan2(direct1.Y, direct1.X);
            }
            if (direct2.Y == 0.0)
            {
                b = 0.0;
            }
            else
            {
                b = Math.Atan2(direct2.Y, direct2.X);
            }
            if (a < 0) a += Math.PI;
            if (b < 0) b += Math.PI;

            // 判定是否平行
            if (a == b || Math.Abs(a - b) < MinAngleDiff4Intersetion)
                return IntersectionState.Parallel;

            return IntersectionState.Intersecting;
        }

        /// <summary>
        /// Judges the segments point1→point2 and point2→point3, which share point2, with the same
        /// angle test.
        /// </summary>
        public static IntersectionState IsIntersecting(
            float point1X, float point1Y, float point2X, float point2Y,
            float point3X, float point3Y)
        {
            float vectorLeft = point2X - point1X;
            float vectorRight = point3X - point2X;
            float vectorUp = point2Y - point1Y;
            float vectorDown = point3Y - point2Y;

            // A zero-length segment has no direction, so None is returned before any angle is
            // taken.
            if ((vectorLeft == 0 && vectorUp == 0)
                || (vectorRight == 0 && vectorDown == 0))
                return IntersectionState.None;

            // 至少一边直线垂直X轴情况

            if (vectorLeft == 0 || vectorRight == 0)
            {
                if (vectorLeft == vectorRight)
                {
                    if (point1X == point2X)
                        return IntersectionState.Congruent;
                    else
                        return IntersectionState.Parallel;
                }
                else
                    return IntersectionState.Intersecting;
            }

            // 两边都是斜率，求出直线斜率
            double left;
            double right;
            if (vectorUp == 0)
            {
                left = 0.0;
            }
            else
            {
                left = Math.Atan2(vectorUp, vectorLeft);
            }
            if (vectorDown == 0.0)
            {
                right = 0.0;
            }
            else
            {
                right = Math.Atan2(vectorDown, vectorRight);
            }
            if (left < 0) left += Math.PI;
            if (right < 0) right += Math.PI;

            // 判定是否平行
            if (left == right || Math.Abs(left - right) < MinAngleDiff4Intersetion)
                return IntersectionState.Parallel;

            return IntersectionState.Intersecting;
        }

        /// <summary>
        /// 射线与2D线相交
        /// </summary>
        /// <param name="angle"> [0, 2Π) </param>
        /// <returns>false—两线平行无交叉 </returns>
        public static bool GetIntersection2D(Vector2 rotCenter, double angle, Vector2 lineStart, Vector2 lineEnd, out Vector2 intersection)
        {
            intersection = new Vector2(0f, 0f);

            float x = 0f, y = 0f;

            // Coinciding endpoints define no line, so there is nothing to intersect.
            if (lineStart.X == lineEnd.X && lineStart.Y == lineEnd.Y)
                return false;

            #region 平面旋转

            float recoverX = rotCenter.X;
            float recoverY = rotCenter.Y;

            // Shifting the segment by -rotCenter puts the ray origin at (0, 0), so the ray's
            // intercept b1 is 0; the shift is undone on the result.
            if (rotCenter.X != 0f)
            {
                rotCenter.X = 0f;

                lineStart.X -= recoverX;
                lineEnd.X -= recoverX;
            }

            if (rotCenter.Y != 0f)
            {
                rotCenter.Y = 0f;

                lineStart.Y -= recoverY;
                lineEnd.Y -= recoverY;
            }

            #endregion

            #region 射线参数
            // 射线斜率
            float slope1;
            // Tan is unbounded at π/2 and 3π/2, so these angles get an infinite slope; only exact
            // matches take this branch.
            if (angle == Math.PI / 2 || angle == 3 * Math.PI / 2) // 射线平行于Y轴
                slope1 = float.PositiveInfinity;
            else
                slope1 = (float)Math.Tan(angle);
            float b1 = 0;
            #endregion

            #region 线段参数
            float slope2;
            float b2;
            if (lineStart.X == lineEnd.X) // 线段平行于Y轴
            {
                slope2 = float.PositiveInfinity;
                b2 = 0;
            }
            else
            {
                // Slope and intercept of the segment's supporting line. For example, (0, 1)-(2, 3)
                // gives slope 1 and intercept 1.
                slope2 = (lineStart.Y - lineEnd.Y) / (lineStart.X - lineEnd.X);
                b2 = lineStart.Y - (slope2 * lineStart.X);
            }
            #endregion

            // Equal slopes, or two vertical lines, have no single crossing point.
            if (slope1 == slope2 || (float.IsInfinity(slope1) && float.IsInfinity(slope2))) return false;

            // A vertical ray is the line x = 0 in the shifted frame, so it meets the segment line
            // at the intercept b2.
            if (float.IsInfinity(slope1))
            {
                x = 0;
                y = b2;
            }
            else if (float.IsInfinity(slope2))
            {
                x = lineStart.X;
                y = slope1 * x + b1;
            }
            else
            {
                // Solves slope1·x + b1 = slope2·x + b2. For example, angle π/4 (slope 1) against
                // slope -1 with intercept 2 gives x = 1 and y = 1 before the shift back.
                x = (b2 - b1) / (slope1 - slope2);
                y = slope1 * x + b1;
            }

            // The point is shifted back from the rotCenter frame to the original frame.
            intersection.X = x + recoverX;
            intersection.Y = y + recoverY;

            return true;
        }

        /// <summary>
        /// Projects both 3D lines onto the XY plane by dropping Z and intersects them there.
        /// </summary>
        public static IntersectionState GetIntersection2D(Vector3 start1, Vector3 direct1,
                    Vector3 start2, Vector3 direct2, out Vector2 intersection)
        {
            return GetIntersection2D(new Vector2(start1.X, start1.Y),
                    new Vector2(direct1.X, direct1.Y),
                    new Vector2(start2.X, start2.Y),
                    new Vector2(direct2.X, direct2.Y), out intersection);
        }

        /// <summary>
        /// Returns Congruent or Parallel with intersection left at (0, 0); otherwise returns
        /// Intersecting with the crossing point of the two infinite lines.
        /// </summary>
        public static IntersectionState GetIntersection2D(Vector2 start1, Vector2 direct1,
            Vector2 start2, Vector2 direct2, out Vector2 intersection)
        {
            intersection = new Vector2();

            // 至少一边直线垂直X轴情况

            if (direct1.X == 0 || direct2.X == 0)
            {
                if (direct1.X == direct2.X)
                {
                    if (start1.X == start2.X)
                        return IntersectionState.Congruent;
                    else
                        return IntersectionState.Parallel;
                }

                // One line is vertical at start1.X (or start2.X), and the other line is evaluated
                // at that X by stepping along its slope. For example, a vertical line through (3,
                // 0) and a line from (0, 0) with direction (1, 2) give y = 0 - (0 - 3)·2 = 6.
                if (direct1.X == 0)
                {
                    intersection.X = start1.X;
                    intersection.Y = start2.Y - (start2.X - start1.X) * direct2.Y / direct2.X;
                }
                else
                {
                    intersection.X = start2.X;
                    intersection.Y = start1.Y - (start1.X - start2.X) * direct1.Y / direct1.X;
                }

                return IntersectionState.Intersecting;
            }

            // 两边都是斜率，求出直线斜率
            double a, b;
            if (direct1.Y == 0)
            {
                a = 0.0;
            }
            else
            {
                a = Math.Atan2(direct1.Y, direct1.X);
            }
            if (direct2.Y == 0.0)
            {
                b = 0.0;
            }
            else
            {
                b = Math.Atan2(direct2.Y, direct2.X);
            }
            if (a < 0) a += Math.PI;
            if (b < 0) b += Math.PI;

            // 判定是否平行
            if (a == b || Math.Abs(a - b) < MinAngleDiff4Intersetion)
                return IntersectionState.Parallel;

            float tga = direct1.Y / direct1.X;
            // cutA simplifies to start1.Y - start1.X·direct1.Y/direct1.X, the line's Y intercept;
            // cutB is computed the same way.
            float cutA = (start1.Y * (start1.X + direct1.X) - start1.X * (start1.Y + direct1.Y)) / direct1.X;

            float tgb = direct2.Y / direct2.X;
            float cutB = (start2.Y * (start2.X + direct2.X) - start2.X * (start2.Y + direct2.Y)) / direct2.X;

            // Equates tga·x + cutA with tgb·x + cutB. For example, (0,0)+(1,1) and (0,2)+(1,-1)
            // give tga 1, cutA 0, tgb -1 and cutB 2, so x = 2/2 = 1 and y = 1.
            intersection.X = (cutB - cutA) / (tga - tgb);
            intersection.Y = intersection.X * tga + cutA;
            return IntersectionState.Intersecting;
        }
    }
}
