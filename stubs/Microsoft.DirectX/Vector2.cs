// Stand-in for managed DirectX's Vector2 (Microsoft.DirectX math, computed for real; Direct3D row-vector conventions).
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX
{
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
    public partial struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static readonly int SizeInBytes = 8;
        public static Vector2 Zero => new Vector2(0, 0);

        public float Length() => (float)Math.Sqrt(X * X + Y * Y);

        public static Vector2 Add(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 Divide(Vector2 v, float s) => new Vector2(v.X / s, v.Y / s);

        public static Vector2 operator +(Vector2 a, Vector2 b) => Add(a, b);
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object obj) => obj is Vector2 v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "X:{0} Y:{1}", X, Y);
    }
}
