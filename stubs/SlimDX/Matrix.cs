// Stand-in for SlimDX's Matrix (SlimDX math, computed for real): row-major 4x4 for row vectors (v * M),
// translation in the fourth row, left-handed builders unless the name ends in RH, as in Direct3D.
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SlimDX
{
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Matrix : IEquatable<Matrix>
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static readonly int SizeInBytes = 64;
        public static Matrix Identity => new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

        public float this[int row, int column]
        {
            get
            {
                if (row < 0 || row > 3 || column < 0 || column > 3) throw new ArgumentOutOfRangeException();
                return ToArray()[row * 4 + column];
            }
            set
            {
                if (row < 0 || row > 3 || column < 0 || column > 3) throw new ArgumentOutOfRangeException();
                float[] a = ToArray(); a[row * 4 + column] = value; this = FromArray(a);
            }
        }

        public bool IsIdentity => this == Identity;

        public Vector4 get_Columns(int col) => new Vector4(this[0, col], this[1, col], this[2, col], this[3, col]);
        public void set_Columns(int col, Vector4 v) { this[0, col] = v.X; this[1, col] = v.Y; this[2, col] = v.Z; this[3, col] = v.W; }

        public float[] ToArray() => new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        internal static Matrix FromArray(float[] a) => new Matrix
        {
            M11 = a[0], M12 = a[1], M13 = a[2], M14 = a[3], M21 = a[4], M22 = a[5], M23 = a[6], M24 = a[7],
            M31 = a[8], M32 = a[9], M33 = a[10], M34 = a[11], M41 = a[12], M42 = a[13], M43 = a[14], M44 = a[15]
        };

        public void Invert() { this = Invert(this); }

        /// <summary>The four rows (M11..M14, M21..M24, M31..M34, M41..M44).</summary>
        public Vector4[] Rows
        {
            get
            {
                return new[] { new Vector4(M11, M12, M13, M14), new Vector4(M21, M22, M23, M24), new Vector4(M31, M32, M33, M34), new Vector4(M41, M42, M43, M44) };
            }
        }

        public float Determinant()
        {
            float a = M33 * M44 - M34 * M43, b = M32 * M44 - M34 * M42, c = M32 * M43 - M33 * M42;
            float d = M31 * M44 - M34 * M41, e = M31 * M43 - M33 * M41, f = M31 * M42 - M32 * M41;
            return M11 * (M22 * a - M23 * b + M24 * c) - M12 * (M21 * a - M23 * d + M24 * e)
                 + M13 * (M21 * b - M22 * d + M24 * f) - M14 * (M21 * c - M22 * e + M23 * f);
        }

        /// <summary>Splits into scale, rotation and translation (scale, then rotate, then translate).</summary>
        public bool Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 translation)
        {
            translation = new Vector3(M41, M42, M43);
            Vector3 r1 = new Vector3(M11, M12, M13), r2 = new Vector3(M21, M22, M23), r3 = new Vector3(M31, M32, M33);
            scale = new Vector3(r1.Length(), r2.Length(), r3.Length());
            if (Vector3.Dot(Vector3.Cross(r1, r2), r3) < 0) scale.X = -scale.X;
            if (scale.X == 0 || scale.Y == 0 || scale.Z == 0) { rotation = Quaternion.Identity; return false; }
            r1 /= scale.X; r2 /= scale.Y; r3 /= scale.Z;
            Matrix m = Identity;
            m.M11 = r1.X; m.M12 = r1.Y; m.M13 = r1.Z;
            m.M21 = r2.X; m.M22 = r2.Y; m.M23 = r2.Z;
            m.M31 = r3.X; m.M32 = r3.Y; m.M33 = r3.Z;
            rotation = Quaternion.RotationMatrix(m);
            return true;
        }

        public static Matrix Add(Matrix a, Matrix b) { float[] x = a.ToArray(), y = b.ToArray(); for (int i = 0; i < 16; i++) x[i] += y[i]; return FromArray(x); }
        public static Matrix Subtract(Matrix a, Matrix b) { float[] x = a.ToArray(), y = b.ToArray(); for (int i = 0; i < 16; i++) x[i] -= y[i]; return FromArray(x); }
        public static Matrix Multiply(Matrix a, float s) { float[] x = a.ToArray(); for (int i = 0; i < 16; i++) x[i] *= s; return FromArray(x); }
        public static Matrix Divide(Matrix a, Matrix b) { float[] x = a.ToArray(), y = b.ToArray(); for (int i = 0; i < 16; i++) x[i] /= y[i]; return FromArray(x); }
        public static Matrix Lerp(Matrix a, Matrix b, float t) => Add(a, Multiply(Subtract(b, a), t));
        public static void Lerp(ref Matrix a, ref Matrix b, float t, out Matrix r) { r = Lerp(a, b, t); }

        public static Matrix Multiply(Matrix a, Matrix b)
        {
            Matrix r;
            r.M11 = a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41;
            r.M12 = a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42;
            r.M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43;
            r.M14 = a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44;
            r.M21 = a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41;
            r.M22 = a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42;
            r.M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43;
            r.M24 = a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44;
            r.M31 = a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41;
            r.M32 = a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42;
            r.M33 = a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43;
            r.M34 = a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44;
            r.M41 = a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41;
            r.M42 = a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42;
            r.M43 = a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43;
            r.M44 = a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44;
            return r;
        }
        public static void Multiply(ref Matrix a, ref Matrix b, out Matrix r) { r = Multiply(a, b); }

        public static Matrix Transpose(Matrix m) => new Matrix
        {
            M11 = m.M11, M12 = m.M21, M13 = m.M31, M14 = m.M41, M21 = m.M12, M22 = m.M22, M23 = m.M32, M24 = m.M42,
            M31 = m.M13, M32 = m.M23, M33 = m.M33, M34 = m.M43, M41 = m.M14, M42 = m.M24, M43 = m.M34, M44 = m.M44
        };

        /// <summary>The inverse by cofactors; a singular matrix is returned unchanged.</summary>
        public static Matrix Invert(Matrix m)
        {
            float[] a = m.ToArray(), inv = new float[16];
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            float det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
            if (det == 0) return m;
            float id = 1f / det;
            for (int i = 0; i < 16; i++) inv[i] *= id;
            return FromArray(inv);
        }
        public static void Invert(ref Matrix m, out Matrix r) { r = Invert(m); }

        public static Matrix Translation(float x, float y, float z) { Matrix m = Identity; m.M41 = x; m.M42 = y; m.M43 = z; return m; }
        public static Matrix Translation(Vector3 v) => Translation(v.X, v.Y, v.Z);
        public static void Translation(ref Vector3 v, out Matrix r) { r = Translation(v); }
        public static Matrix Scaling(float x, float y, float z) { Matrix m = Identity; m.M11 = x; m.M22 = y; m.M33 = z; return m; }
        public static Matrix Scaling(Vector3 v) => Scaling(v.X, v.Y, v.Z);
        public static void Scaling(ref Vector3 v, out Matrix r) { r = Scaling(v); }
        public static Matrix RotationX(float a) { float c = (float)Math.Cos(a), s = (float)Math.Sin(a); Matrix m = Identity; m.M22 = c; m.M23 = s; m.M32 = -s; m.M33 = c; return m; }
        public static Matrix RotationY(float a) { float c = (float)Math.Cos(a), s = (float)Math.Sin(a); Matrix m = Identity; m.M11 = c; m.M13 = -s; m.M31 = s; m.M33 = c; return m; }
        public static void RotationY(float a, out Matrix r) { r = RotationY(a); }
        public static void RotationX(float a, out Matrix r) { r = RotationX(a); }
        public static Matrix RotationZ(float a) { float c = (float)Math.Cos(a), s = (float)Math.Sin(a); Matrix m = Identity; m.M11 = c; m.M12 = s; m.M21 = -s; m.M22 = c; return m; }
        public static void RotationZ(float a, out Matrix r) { r = RotationZ(a); }
        public static Matrix RotationAxis(Vector3 axis, float angle)
        {
            axis.Normalize();
            float x = axis.X, y = axis.Y, z = axis.Z, c = (float)Math.Cos(angle), s = (float)Math.Sin(angle), t = 1 - c;
            Matrix m = Identity;
            m.M11 = t * x * x + c; m.M12 = t * x * y + s * z; m.M13 = t * x * z - s * y;
            m.M21 = t * x * y - s * z; m.M22 = t * y * y + c; m.M23 = t * y * z + s * x;
            m.M31 = t * x * z + s * y; m.M32 = t * y * z - s * x; m.M33 = t * z * z + c;
            return m;
        }
        public static Matrix RotationQuaternion(Quaternion q)
        {
            float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z, xy = q.X * q.Y, zw = q.Z * q.W, zx = q.Z * q.X, yw = q.Y * q.W, yz = q.Y * q.Z, xw = q.X * q.W;
            Matrix m = Identity;
            m.M11 = 1 - 2 * (yy + zz); m.M12 = 2 * (xy + zw); m.M13 = 2 * (zx - yw);
            m.M21 = 2 * (xy - zw); m.M22 = 1 - 2 * (zz + xx); m.M23 = 2 * (yz + xw);
            m.M31 = 2 * (zx + yw); m.M32 = 2 * (yz - xw); m.M33 = 1 - 2 * (yy + xx);
            return m;
        }
        public static void RotationQuaternion(ref Quaternion q, out Matrix r) { r = RotationQuaternion(q); }
        /// <summary>Roll about Z, then pitch about X, then yaw about Y.</summary>
        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll) => RotationQuaternion(Quaternion.RotationYawPitchRoll(yaw, pitch, roll));

        public static Matrix LookAtLH(Vector3 eye, Vector3 target, Vector3 up) => LookAt(eye, Vector3.Normalize(target - eye), up);
        public static Matrix LookAtRH(Vector3 eye, Vector3 target, Vector3 up) => LookAt(eye, Vector3.Normalize(eye - target), up);
        static Matrix LookAt(Vector3 eye, Vector3 zaxis, Vector3 up)
        {
            Vector3 xaxis = Vector3.Normalize(Vector3.Cross(up, zaxis));
            Vector3 yaxis = Vector3.Cross(zaxis, xaxis);
            Matrix m = Identity;
            m.M11 = xaxis.X; m.M21 = xaxis.Y; m.M31 = xaxis.Z;
            m.M12 = yaxis.X; m.M22 = yaxis.Y; m.M32 = yaxis.Z;
            m.M13 = zaxis.X; m.M23 = zaxis.Y; m.M33 = zaxis.Z;
            m.M41 = -Vector3.Dot(xaxis, eye); m.M42 = -Vector3.Dot(yaxis, eye); m.M43 = -Vector3.Dot(zaxis, eye);
            return m;
        }

        public static Matrix PerspectiveFovLH(float fov, float aspect, float znear, float zfar)
        {
            float ys = (float)(1.0 / Math.Tan(fov * 0.5)), xs = ys / aspect;
            return PerspectiveOffCenterLH(-znear / xs, znear / xs, -znear / ys, znear / ys, znear, zfar);
        }
        public static Matrix PerspectiveFovRH(float fov, float aspect, float znear, float zfar)
        {
            float ys = (float)(1.0 / Math.Tan(fov * 0.5)), xs = ys / aspect;
            return PerspectiveOffCenterRH(-znear / xs, znear / xs, -znear / ys, znear / ys, znear, zfar);
        }
        public static Matrix PerspectiveOffCenterLH(float left, float right, float bottom, float top, float znear, float zfar)
        {
            Matrix m = new Matrix();
            m.M11 = 2 * znear / (right - left); m.M22 = 2 * znear / (top - bottom);
            m.M31 = (left + right) / (left - right); m.M32 = (top + bottom) / (bottom - top);
            m.M33 = zfar / (zfar - znear); m.M34 = 1;
            m.M43 = znear * zfar / (znear - zfar);
            return m;
        }
        public static Matrix PerspectiveOffCenterRH(float left, float right, float bottom, float top, float znear, float zfar)
        {
            Matrix m = new Matrix();
            m.M11 = 2 * znear / (right - left); m.M22 = 2 * znear / (top - bottom);
            m.M31 = (left + right) / (right - left); m.M32 = (top + bottom) / (top - bottom);
            m.M33 = zfar / (znear - zfar); m.M34 = -1;
            m.M43 = znear * zfar / (znear - zfar);
            return m;
        }
        public static Matrix OrthoLH(float width, float height, float znear, float zfar) => OrthoOffCenterLH(-width / 2, width / 2, -height / 2, height / 2, znear, zfar);
        public static Matrix OrthoRH(float width, float height, float znear, float zfar) => OrthoOffCenterRH(-width / 2, width / 2, -height / 2, height / 2, znear, zfar);
        public static Matrix OrthoOffCenterLH(float left, float right, float bottom, float top, float znear, float zfar)
        {
            Matrix m = Identity;
            m.M11 = 2 / (right - left); m.M22 = 2 / (top - bottom); m.M33 = 1 / (zfar - znear);
            m.M41 = (left + right) / (left - right); m.M42 = (top + bottom) / (bottom - top); m.M43 = znear / (znear - zfar);
            return m;
        }
        public static Matrix OrthoOffCenterRH(float left, float right, float bottom, float top, float znear, float zfar)
        {
            Matrix m = OrthoOffCenterLH(left, right, bottom, top, znear, zfar);
            m.M33 = 1 / (znear - zfar);
            return m;
        }

        /// <summary>Scaling about scalingCenter oriented by scalingRotation, rotation about rotationCenter, then translation.</summary>
        public static Matrix Transformation(Vector3 scalingCenter, Quaternion scalingRotation, Vector3 scaling, Vector3 rotationCenter, Quaternion rotation, Vector3 translation)
        {
            Matrix sr = RotationQuaternion(scalingRotation);
            Matrix m = Translation(-scalingCenter);
            m = Multiply(m, Transpose(sr));
            m = Multiply(m, Scaling(scaling));
            m = Multiply(m, sr);
            m = Multiply(m, Translation(scalingCenter - rotationCenter));
            m = Multiply(m, RotationQuaternion(rotation));
            m = Multiply(m, Translation(rotationCenter + translation));
            return m;
        }
        public static Matrix Billboard(Vector3 objectPosition, Vector3 cameraPosition, Vector3 cameraUpVector, Vector3 cameraForwardVector)
        {
            Vector3 z = objectPosition - cameraPosition;
            float l = z.Length();
            z = l < 1e-6f ? -cameraForwardVector : z / l;
            Vector3 x = Vector3.Normalize(Vector3.Cross(cameraUpVector, z));
            Vector3 y = Vector3.Cross(z, x);
            Matrix m = Identity;
            m.M11 = x.X; m.M12 = x.Y; m.M13 = x.Z; m.M21 = y.X; m.M22 = y.Y; m.M23 = y.Z;
            m.M31 = z.X; m.M32 = z.Y; m.M33 = z.Z; m.M41 = objectPosition.X; m.M42 = objectPosition.Y; m.M43 = objectPosition.Z;
            return m;
        }
        public static Matrix Reflection(Plane plane)
        {
            plane.Normalize();
            float a = plane.Normal.X, b = plane.Normal.Y, c = plane.Normal.Z, d = plane.D;
            Matrix m = Identity;
            m.M11 = 1 - 2 * a * a; m.M12 = -2 * a * b; m.M13 = -2 * a * c;
            m.M21 = -2 * a * b; m.M22 = 1 - 2 * b * b; m.M23 = -2 * b * c;
            m.M31 = -2 * a * c; m.M32 = -2 * b * c; m.M33 = 1 - 2 * c * c;
            m.M41 = -2 * a * d; m.M42 = -2 * b * d; m.M43 = -2 * c * d;
            return m;
        }

        public static Matrix operator *(Matrix a, Matrix b) => Multiply(a, b);
        public static Matrix operator *(float s, Matrix a) => Multiply(a, s);
        public static Matrix operator +(Matrix a, Matrix b) => Add(a, b);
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
