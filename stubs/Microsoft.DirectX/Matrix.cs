// Stand-in for managed DirectX's Matrix (Microsoft.DirectX math, computed for real): row-major 4x4 for row vectors (v * M),
// translation in the fourth row, left-handed builders unless the name ends in RH, as in Direct3D.
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX
{
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
    public partial struct Matrix : IEquatable<Matrix>
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static readonly int SizeInBytes = 64;

        public float[] ToArray() => new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        static Matrix FromArray(float[] a) => new Matrix
        {
            M11 = a[0], M12 = a[1], M13 = a[2], M14 = a[3], M21 = a[4], M22 = a[5], M23 = a[6], M24 = a[7],
            M31 = a[8], M32 = a[9], M33 = a[10], M34 = a[11], M41 = a[12], M42 = a[13], M43 = a[14], M44 = a[15]
        };

        public static Matrix Add(Matrix a, Matrix b) { float[] x = a.ToArray(), y = b.ToArray(); for (int i = 0; i < 16; i++) x[i] += y[i]; return FromArray(x); }
        public static Matrix Multiply(Matrix a, float s) { float[] x = a.ToArray(); for (int i = 0; i < 16; i++) x[i] *= s; return FromArray(x); }
        public static Matrix Divide(Matrix a, float s) => Multiply(a, 1f / s);
        public static Matrix Divide(Matrix a, Matrix b) { float[] x = a.ToArray(), y = b.ToArray(); for (int i = 0; i < 16; i++) x[i] /= y[i]; return FromArray(x); }

        public static bool operator ==(Matrix a, Matrix b)
        {
            float[] x = a.ToArray(), y = b.ToArray();
            for (int i = 0; i < 16; i++) if (x[i] != y[i]) return false;
            return true;
        }
        public static bool operator !=(Matrix a, Matrix b) => !(a == b);

        public bool Equals(Matrix other) => this == other;
        public override bool Equals(object obj) => obj is Matrix m && this == m;
        public override int GetHashCode() { int h = 17; foreach (float f in ToArray()) h = h * 31 + f.GetHashCode(); return h; }
        public override string ToString() => string.Format(CultureInfo.CurrentCulture,
            "[M11:{0} M12:{1} M13:{2} M14:{3}] [M21:{4} M22:{5} M23:{6} M24:{7}] [M31:{8} M32:{9} M33:{10} M34:{11}] [M41:{12} M42:{13} M43:{14} M44:{15}]",
            M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
    }
}
