/*
 * Small math helpers: clamping for int, float and double; mapping a screen point back into object
 * space with SlimDX matrices; and packing four characters into a FourCC code.
 */
using System;
using Zalrafen.Kernel.Engine;
using System.Linq.Expressions;
using SlimDX;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Kernel.Tools
{
    public static class VMath
    {
        public const double Pi = Math.PI;
        public const double Pi_2 = Math.PI / 2;
        public const double TwoPI = Math.PI * 2;

        /// <summary>
        /// Equal bounds are allowed and return that bound. For the float and double overloads, a
        /// NaN value fails both comparisons and comes back as max.
        /// </summary>
        public static int ClipToBounds(int value, int min, int max)
        {
            if (max < min) throw new ArgumentException("max value must be greater than min value");

            if (min <= value && value <= max)
                return value;

            if (value < min)
                return min;
            else
                return max;
        }

        public static Single ClipToBounds(Single value, Single min, Single max)
        {
            if (max < min) throw new ArgumentException("max value must be greater than min value");

            if (min <= value && value <= max)
                return value;

            if (value < min)
                return min;
            else
                return max;
        }

        public static Double ClipToBounds(Double value, Double min, Double max)
        {
            if (max < min) throw new ArgumentException("max value must be greater than min value");

            if (min <= value && value <= max)
                return value;

            if (value < min)
                return min;
            else
                return max;
        }

        public static Vector3 Unproject(Vector3 vector, Viewport vp, Matrix proj, Matrix view, Matrix world)
        {
            // Combines world, then view, then projection in SlimDX's row-vector order. The depth
            // range is fixed at 0 to 1, not taken from the viewport.
            return Unproject(vector, vp.X, vp.Y, vp.Width, vp.Height, 0, 1, Matrix.Multiply(Matrix.Multiply(world, view), proj));
        }

        public static Vector3 Unproject(Vector3 vector, Single x, Single y, Single width, Single height, Single minZ, Single maxZ, Matrix worldViewProjection)
        {
            Vector3 result;
            Matrix matrix = Matrix.Invert(worldViewProjection);

            // Maps the screen point into normalized device coordinates. The viewport centre
            // becomes 0, its left and right edges become -1 and 1, and Y is negated because screen
            // Y grows downward.
            result.X = (float) (((vector.X - x) / width) * 2f) - 1f;
            result.Y = -((float)(((vector.Y - y) / height) * 2f) - 1f);
            result.Z = (vector.Z - minZ) / (maxZ - minZ);
            // Applies the inverse matrix with a perspective divide, returning the point in the
            // space the matrix maps from.
            result = Vector3.TransformCoordinate(result, matrix);

            return result;
        }

        public static uint MakeFourCC(String X)
        {
            if ((X == null) || (X.Length != 4))
                throw new ArgumentOutOfRangeException("Invalid string for FourCC creation");

            // Places the first character in the lowest byte, so "ABCD" packs as 'A' | 'B'<<8 |
            // 'C'<<16 | 'D'<<24. Characters above 255 spill into the neighbouring bytes.
            return X[0] | ((UInt32)X[1] << 8) | ((UInt32)X[2] << 16) | ((UInt32)X[3] << 24);
        }

    }
}
