// Stand-in for SlimDX's Quaternion (SlimDX math, computed for real). Multiply(a, b) is "a, then b",
// so that Matrix.RotationQuaternion(Multiply(a, b)) == RotationQuaternion(a) * RotationQuaternion(b), as in Direct3D.
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SlimDX
{
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float X, Y, Z, W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public Quaternion(Vector3 value, float w) { X = value.X; Y = value.Y; Z = value.Z; W = w; }

        public static readonly int SizeInBytes = 16;
        public static Quaternion Identity => new Quaternion(0, 0, 0, 1);
        public bool IsIdentity => X == 0 && Y == 0 && Z == 0 && W == 1;

        public Vector3 Axis
        {
            get
            {
                float s = (float)Math.Sqrt(Math.Max(0, 1 - W * W));
                return s < 1e-6f ? new Vector3(1, 0, 0) : new Vector3(X / s, Y / s, Z / s);
            }
        }
        public float Angle => (float)(2 * Math.Acos(Math.Max(-1, Math.Min(1, W))));

        public float Length() => (float)Math.Sqrt(LengthSquared());
        public float LengthSquared() => X * X + Y * Y + Z * Z + W * W;
        public void Normalize() { float l = Length(); if (l != 0) { X /= l; Y /= l; Z /= l; W /= l; } }
        public void Invert() { this = Invert(this); }

        public static Quaternion Add(Quaternion a, Quaternion b) => new Quaternion(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
        public static Quaternion Subtract(Quaternion a, Quaternion b) => new Quaternion(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
        public static Quaternion Multiply(Quaternion q, float s) => new Quaternion(q.X * s, q.Y * s, q.Z * s, q.W * s);
        public static Quaternion Negate(Quaternion q) => new Quaternion(-q.X, -q.Y, -q.Z, -q.W);
        public static float Dot(Quaternion a, Quaternion b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

        /// <summary>The rotation a followed by b (the Hamilton product b·a).</summary>
        public static Quaternion Multiply(Quaternion a, Quaternion b) => new Quaternion(
            b.W * a.X + b.X * a.W + b.Y * a.Z - b.Z * a.Y,
            b.W * a.Y - b.X * a.Z + b.Y * a.W + b.Z * a.X,
            b.W * a.Z + b.X * a.Y - b.Y * a.X + b.Z * a.W,
            b.W * a.W - b.X * a.X - b.Y * a.Y - b.Z * a.Z);
        public static void Multiply(ref Quaternion a, ref Quaternion b, out Quaternion r) { r = Multiply(a, b); }

        public static Quaternion Invert(Quaternion q)
        {
            float l = q.LengthSquared();
            if (l == 0) return q;
            return new Quaternion(-q.X / l, -q.Y / l, -q.Z / l, q.W / l);
        }
        public static Quaternion Normalize(Quaternion q) { q.Normalize(); return q; }

        public static Quaternion RotationAxis(Vector3 axis, float angle)
        {
            axis.Normalize();
            float s = (float)Math.Sin(angle * 0.5), c = (float)Math.Cos(angle * 0.5);
            return new Quaternion(axis.X * s, axis.Y * s, axis.Z * s, c);
        }

        /// <summary>Roll about Z, then pitch about X, then yaw about Y.</summary>
        public static Quaternion RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            double hy = yaw * 0.5, hp = pitch * 0.5, hr = roll * 0.5;
            double sy = Math.Sin(hy), cy = Math.Cos(hy), sp = Math.Sin(hp), cp = Math.Cos(hp), sr = Math.Sin(hr), cr = Math.Cos(hr);
            return new Quaternion(
                (float)(cy * sp * cr + sy * cp * sr),
                (float)(sy * cp * cr - cy * sp * sr),
                (float)(cy * cp * sr - sy * sp * cr),
                (float)(cy * cp * cr + sy * sp * sr));
        }

        /// <summary>The rotation part of a (row-vector) rotation matrix.</summary>
        public static Quaternion RotationMatrix(Matrix m)
        {
            float trace = m.M11 + m.M22 + m.M33;
            Quaternion q;
            if (trace > 0)
            {
                float s = (float)Math.Sqrt(trace + 1) * 2;
                q = new Quaternion((m.M23 - m.M32) / s, (m.M31 - m.M13) / s, (m.M12 - m.M21) / s, 0.25f * s);
            }
            else if (m.M11 >= m.M22 && m.M11 >= m.M33)
            {
                float s = (float)Math.Sqrt(1 + m.M11 - m.M22 - m.M33) * 2;
                q = new Quaternion(0.25f * s, (m.M12 + m.M21) / s, (m.M13 + m.M31) / s, (m.M23 - m.M32) / s);
            }
            else if (m.M22 > m.M33)
            {
                float s = (float)Math.Sqrt(1 + m.M22 - m.M11 - m.M33) * 2;
                q = new Quaternion((m.M21 + m.M12) / s, 0.25f * s, (m.M32 + m.M23) / s, (m.M31 - m.M13) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1 + m.M33 - m.M11 - m.M22) * 2;
                q = new Quaternion((m.M31 + m.M13) / s, (m.M32 + m.M23) / s, 0.25f * s, (m.M12 - m.M21) / s);
            }
            return q;
        }

        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            float s = Dot(a, b) < 0 ? -t : t;
            Quaternion r = new Quaternion(a.X * (1 - t) + b.X * s, a.Y * (1 - t) + b.Y * s, a.Z * (1 - t) + b.Z * s, a.W * (1 - t) + b.W * s);
            r.Normalize();
            return r;
        }

        /// <summary>Spherical interpolation along the shorter arc.</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            bool flip = d < 0;
            if (flip) d = -d;
            float s1, s2;
            if (d > 0.999999f) { s1 = 1 - t; s2 = t; }
            else
            {
                double om = Math.Acos(d), inv = 1.0 / Math.Sin(om);
                s1 = (float)(Math.Sin((1 - t) * om) * inv);
                s2 = (float)(Math.Sin(t * om) * inv);
            }
            if (flip) s2 = -s2;
            return new Quaternion(s1 * a.X + s2 * b.X, s1 * a.Y + s2 * b.Y, s1 * a.Z + s2 * b.Z, s1 * a.W + s2 * b.W);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => Multiply(a, b);
        public static Quaternion operator +(Quaternion a, Quaternion b) => Add(a, b);
        public static Quaternion operator -(Quaternion q) => Negate(q);
        public static bool operator ==(Quaternion a, Quaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public bool Equals(Quaternion other) => this == other;
        public override bool Equals(object obj) => obj is Quaternion q && this == q;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919) ^ (W.GetHashCode() * 31);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "X:{0} Y:{1} Z:{2} W:{3}", X, Y, Z, W);
    }
}
