// Stand-in for SlimDX's Vector2 (SlimDX math, computed for real; Direct3D row-vector conventions).
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SlimDX
{
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;

        public Vector2(float value) { X = Y = value; }
        public Vector2(float x, float y) { X = x; Y = y; }

        public static readonly int SizeInBytes = 8;
        public static Vector2 Zero => new Vector2(0, 0);
        public static Vector2 One => new Vector2(1, 1);

        public float Length() => (float)Math.Sqrt(X * X + Y * Y);
        public float LengthSquared() => X * X + Y * Y;
        public void Normalize() { float l = Length(); if (l != 0) { X /= l; Y /= l; } }

        public static Vector2 Add(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 Subtract(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 Multiply(Vector2 v, float s) => new Vector2(v.X * s, v.Y * s);
        public static Vector2 Modulate(Vector2 a, Vector2 b) => new Vector2(a.X * b.X, a.Y * b.Y);
        public static Vector2 Divide(Vector2 v, float s) => new Vector2(v.X / s, v.Y / s);
        public static Vector2 Negate(Vector2 v) => new Vector2(-v.X, -v.Y);
        public static float Dot(Vector2 a, Vector2 b) => a.X * b.X + a.Y * b.Y;
        public static float Distance(Vector2 a, Vector2 b) => Subtract(a, b).Length();
        public static Vector2 Normalize(Vector2 v) { v.Normalize(); return v; }
        public static Vector2 Minimize(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
        public static Vector2 Maximize(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        public static Vector2 Clamp(Vector2 v, Vector2 min, Vector2 max) => Minimize(Maximize(v, min), max);
        public static Vector4 Transform(Vector2 v, Matrix m) => new Vector4(
            v.X * m.M11 + v.Y * m.M21 + m.M41, v.X * m.M12 + v.Y * m.M22 + m.M42,
            v.X * m.M13 + v.Y * m.M23 + m.M43, v.X * m.M14 + v.Y * m.M24 + m.M44);
        public static Vector2 TransformCoordinate(Vector2 v, Matrix m)
        {
            Vector4 t = Transform(v, m);
            // A W of zero leaves X and Y unscaled in this stub, whereas SlimDX multiplies by the
            // unguarded reciprocal of W and so gives infinite or NaN components.
            float iw = t.W != 0 ? 1f / t.W : 1f;
            return new Vector2(t.X * iw, t.Y * iw);
        }
        public static Vector2 TransformNormal(Vector2 v, Matrix m) => new Vector2(v.X * m.M11 + v.Y * m.M21, v.X * m.M12 + v.Y * m.M22);

        public static Vector2 operator +(Vector2 a, Vector2 b) => Add(a, b);
        public static Vector2 operator -(Vector2 a, Vector2 b) => Subtract(a, b);
        public static Vector2 operator -(Vector2 v) => Negate(v);
        public static Vector2 operator *(Vector2 v, float s) => Multiply(v, s);
        public static Vector2 operator *(float s, Vector2 v) => Multiply(v, s);
        public static Vector2 operator /(Vector2 v, float s) => Divide(v, s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object obj) => obj is Vector2 v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "X:{0} Y:{1}", X, Y);
    }
}
