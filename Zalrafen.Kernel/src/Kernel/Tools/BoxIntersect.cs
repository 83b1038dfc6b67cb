/*
 * Tests whether a point lies inside an axis-aligned box, with inclusive bounds, and if so reports
 * its distance to the box centre; a point outside gets false and -1.
 */
using SlimDX;

namespace Zalrafen.Kernel.Tools
{
    public static class BoxIntersect
    {
        /// <summary>
        /// 点是否在盒体内
        /// </summary>
        public static bool IsInside(Vector3 bbMin, Vector3 bbMax, Vector3 point, out float distanceToCenter)
        {
            distanceToCenter = -1;

            if (point.X >= bbMin.X && point.X <= bbMax.X
                && point.Y >= bbMin.Y && point.Y <= bbMax.Y
                && point.Z >= bbMin.Z && point.Z <= bbMax.Z)
            {
                // For example, box (0,0,0)-(2,2,2) and point (1,1,2) give centre (1,1,1) and
                // distance 1.
                Vector3 center = bbMin + Vector3.Multiply(bbMax - bbMin, 0.5f);
                distanceToCenter = Vector3.Distance(center, point);

                return true;
            }

            return false;
        }
    }
}
