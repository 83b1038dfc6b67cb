// Stand-in for SlimDX's Vector3 (SlimDX math, computed for real; Direct3D row-vector conventions).
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SlimDX
{
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4), TypeConverter(typeof(Vector3Converter))]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;

        public Vector3(float value) { X = Y = Z = value; }
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vector3(Vector2 value, float z) { X = value.X; Y = value.Y; Z = z; }

        public static readonly int SizeInBytes = 12;
        public static Vector3 Zero => new Vector3(0, 0, 0);
        public static Vector3 UnitY => new Vector3(0, 1, 0);
        public static Vector3 UnitZ => new Vector3(0, 0, 1);

        public float this[int index]
        {
            get { switch (index) { case 0: return X; case 1: return Y; case 2: return Z; } throw new ArgumentOutOfRangeException(nameof(index)); }
            set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        public float LengthSquared() => X * X + Y * Y + Z * Z;
        public void Normalize() { float l = Length(); if (l != 0) { float i = 1f / l; X *= i; Y *= i; Z *= i; } }

        public static Vector3 Add(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static void Add(ref Vector3 a, ref Vector3 b, out Vector3 r) { r = Add(a, b); }
        public static Vector3 Subtract(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static void Subtract(ref Vector3 a, ref Vector3 b, out Vector3 r) { r = Subtract(a, b); }
        public static Vector3 Multiply(Vector3 v, float s) => new Vector3(v.X * s, v.Y * s, v.Z * s);
        public static void Multiply(ref Vector3 v, float s, out Vector3 r) { r = Multiply(v, s); }
        public static Vector3 Modulate(Vector3 a, Vector3 b) => new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        public static Vector3 Divide(Vector3 v, float s) => new Vector3(v.X / s, v.Y / s, v.Z / s);
        public static Vector3 Negate(Vector3 v) => new Vector3(-v.X, -v.Y, -v.Z);
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static void Cross(ref Vector3 a, ref Vector3 b, out Vector3 r) { r = Cross(a, b); }
        public static float Distance(Vector3 a, Vector3 b) => Subtract(a, b).Length();
        public static float DistanceSquared(Vector3 a, Vector3 b) => Subtract(a, b).LengthSquared();
        public static Vector3 Normalize(Vector3 v) { v.Normalize(); return v; }
        public static void Normalize(ref Vector3 v, out Vector3 r) { r = Normalize(v); }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => new Vector3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        public static Vector3 Minimize(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        public static Vector3 Maximize(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        public static Vector3 Clamp(Vector3 v, Vector3 min, Vector3 max) => Minimize(Maximize(v, min), max);

        /// <summary>(v, 1) * m.</summary>
        public static Vector4 Transform(Vector3 v, Matrix m) => new Vector4(
            v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
            v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
            v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43,
            v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44);
        public static void Transform(ref Vector3 v, ref Matrix m, out Vector4 r) { r = Transform(v, m); }
        public static Vector4[] Transform(Vector3[] v, ref Matrix m) { var r = new Vector4[v.Length]; for (int i = 0; i < v.Length; i++) r[i] = Transform(v[i], m); return r; }
        public static Vector3 Transform(Vector3 v, Quaternion q)
        {
            // v' = q* v q in D3DX order (rotation q applied to row vector)
            Matrix m = Matrix.RotationQuaternion(q);
            return TransformNormal(v, m);
        }
        public static void Transform(ref Vector3 v, ref Quaternion q, out Vector3 r) { r = Transform(v, q); }
        public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
        {
            Vector4 t = Transform(v, m);
            // A W of zero leaves the components unscaled in this stub, whereas SlimDX multiplies
            // by the unguarded reciprocal of W and so gives infinite or NaN components.
            float iw = t.W != 0 ? 1f / t.W : 1f;
            return new Vector3(t.X * iw, t.Y * iw, t.Z * iw);
        }
        public static void TransformCoordinate(ref Vector3 v, ref Matrix m, out Vector3 r) { r = TransformCoordinate(v, m); }
        public static Vector3 TransformCoordinate(ref Vector3 v, ref Matrix m) { return TransformCoordinate(v, m); }
        public static Vector3[] TransformCoordinate(Vector3[] v, ref Matrix m) { var r = new Vector3[v.Length]; for (int i = 0; i < v.Length; i++) r[i] = TransformCoordinate(v[i], m); return r; }
        public static Vector3 TransformNormal(Vector3 v, Matrix m) => new Vector3(
            v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
            v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
            v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);
        public static void TransformNormal(ref Vector3 v, ref Matrix m, out Vector3 r) { r = TransformNormal(v, m); }
        public static Vector3[] TransformNormal(Vector3[] v, ref Matrix m) { var r = new Vector3[v.Length]; for (int i = 0; i < v.Length; i++) r[i] = TransformNormal(v[i], m); return r; }

        /// <summary>Object space to screen space through worldViewProjection and the viewport.</summary>
        public static Vector3 Project(Vector3 v, float x, float y, float width, float height, float minZ, float maxZ, Matrix worldViewProjection)
        {
            Vector3 p = TransformCoordinate(v, worldViewProjection);
            return new Vector3((1 + p.X) * 0.5f * width + x, (1 - p.Y) * 0.5f * height + y, p.Z * (maxZ - minZ) + minZ);
        }
        public static Vector3 Unproject(Vector3 v, float x, float y, float width, float height, float minZ, float maxZ, Matrix worldViewProjection)
        {
            Vector3 p = new Vector3((v.X - x) / width * 2 - 1, -((v.Y - y) / height * 2 - 1), (v.Z - minZ) / (maxZ - minZ));
            return TransformCoordinate(p, Matrix.Invert(worldViewProjection));
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => Add(a, b);
        public static Vector3 operator -(Vector3 a, Vector3 b) => Subtract(a, b);
        public static Vector3 operator -(Vector3 v) => Negate(v);
        public static Vector3 operator *(Vector3 v, float s) => Multiply(v, s);
        public static Vector3 operator *(float s, Vector3 v) => Multiply(v, s);
        public static Vector3 operator /(Vector3 v, float s) => Divide(v, s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 other) => this == other;
        public static bool Equals(ref Vector3 a, ref Vector3 b) => a == b;
        public override bool Equals(object obj) => obj is Vector3 v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "X:{0} Y:{1} Z:{2}", X, Y, Z);
    }

    /// <summary>
    /// Converts a Vector3 to and from its components joined by the culture's list separator ("1, 2, 3"), as the
    /// kernel's settings write it through TypeDescriptor.
    /// </summary>
    public class Vector3Converter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (!(value is string s)) return base.ConvertFrom(context, culture, value);
            culture = culture ?? CultureInfo.CurrentCulture;
            string[] p = s.Split(new[] { culture.TextInfo.ListSeparator }, StringSplitOptions.None);
            if (p.Length != 3) throw new FormatException("A Vector3 needs three components: " + s);
            return new Vector3(float.Parse(p[0], culture), float.Parse(p[1], culture), float.Parse(p[2], culture));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType != typeof(string) || !(value is Vector3 v)) return base.ConvertTo(context, culture, value, destinationType);
            culture = culture ?? CultureInfo.CurrentCulture;
            return string.Join(culture.TextInfo.ListSeparator + " ", v.X.ToString(culture), v.Y.ToString(culture), v.Z.ToString(culture));
        }
    }
}
