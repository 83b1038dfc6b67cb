// Stand-in for managed DirectX's own forms of the math calls (Empty, LengthSq, in-place instance methods, the
// viewport forms of Project/Unproject), Plane (A, B, C, D) and Geometry's bound probes: computed for real.
using System;
using System.Globalization;
using Microsoft.DirectX.Direct3D;

namespace Microsoft.DirectX
{
    public partial struct Vector2
    {
        public static Vector2 Empty => new Vector2(0, 0);
        public float LengthSq() => LengthSquared();
        public void Add(Vector2 v) { this = this + v; }
        public void Subtract(Vector2 v) { this = this - v; }
        public void Scale(float s) { this = this * s; }
        public void Multiply(float s) { this = this * s; }
    }

    public partial struct Vector3
    {
        public static Vector3 Empty => new Vector3(0, 0, 0);
        public float LengthSq() => LengthSquared();
        public static float Length(Vector3 v) => v.Length();
        public static float LengthSq(Vector3 v) => v.LengthSquared();
        public static Vector3 Scale(Vector3 v, float s) => v * s;
        public void Add(Vector3 v) { this = this + v; }
        public void Subtract(Vector3 v) { this = this - v; }
        public void Scale(float s) { this = this * s; }
        public void Multiply(float s) { this = this * s; }
        public void TransformCoordinate(Matrix m) { this = TransformCoordinate(this, m); }
        public void TransformNormal(Matrix m) { this = TransformNormal(this, m); }
        public Vector4 Transform(Matrix m) => Transform(this, m);

        /// <summary>Object space to the viewport through world, view and projection.</summary>
        public static Vector3 Project(Vector3 v, Viewport viewport, Matrix projection, Matrix view, Matrix world)
            => Project(v, viewport.X, viewport.Y, viewport.Width, viewport.Height, viewport.MinZ, viewport.MaxZ, world * view * projection);
        public static Vector3 Unproject(Vector3 v, Viewport viewport, Matrix projection, Matrix view, Matrix world)
            => Unproject(v, viewport.X, viewport.Y, viewport.Width, viewport.Height, viewport.MinZ, viewport.MaxZ, world * view * projection);
        public void Project(Viewport viewport, Matrix projection, Matrix view, Matrix world) { this = Project(this, viewport, projection, view, world); }
        public void Unproject(Viewport viewport, Matrix projection, Matrix view, Matrix world) { this = Unproject(this, viewport, projection, view, world); }
    }

    public partial struct Vector4
    {
        public static Vector4 Empty => new Vector4(0, 0, 0, 0);
        public float LengthSq() => LengthSquared();
    }

    public partial struct Matrix
    {
        public static Matrix Zero => new Matrix();
        public float Determinant => DeterminantOf(this);
        static float DeterminantOf(Matrix m) => m.ComputeDeterminant();
        public void Multiply(Matrix m) { this = Multiply(this, m); }
        public void Translate(float x, float y, float z) { this = Translation(x, y, z); }
        public void Translate(Vector3 v) { this = Translation(v); }
        public void Scale(float x, float y, float z) { this = Scaling(x, y, z); }
        public void Scale(Vector3 v) { this = Scaling(v); }
        public void RotateX(float angle) { this = RotationX(angle); }
        public void RotateY(float angle) { this = RotationY(angle); }
        public void RotateZ(float angle) { this = RotationZ(angle); }
        public void RotateAxis(Vector3 axis, float angle) { this = RotationAxis(axis, angle); }
        public void RotateYawPitchRoll(float yaw, float pitch, float roll) { this = RotationYawPitchRoll(yaw, pitch, roll); }
        public void RotateQuaternion(Quaternion q) { this = RotationQuaternion(q); }
        public void Transpose(Matrix m) { this = TransposeMatrix(m); }
    }

    public partial struct Quaternion
    {
        public static Quaternion Zero => new Quaternion(0, 0, 0, 0);
        public float LengthSq() => LengthSquared();
        public static void ToAxisAngle(Quaternion q, ref Vector3 axis, ref float angle) { axis = q.Axis; angle = q.Angle; }
    }

    /// <summary>The plane A·x + B·y + C·z + D = 0.</summary>
    [Serializable]
    public struct Plane
    {
        public float A, B, C, D;
        public Plane(float a, float b, float c, float d) { A = a; B = b; C = c; D = d; }
        public static Plane Empty => new Plane();
        public void Normalize() { float l = (float)Math.Sqrt(A * A + B * B + C * C); if (l != 0) { A /= l; B /= l; C /= l; D /= l; } }
        public static Plane Normalize(Plane p) { p.Normalize(); return p; }
        public float Dot(Vector4 v) => A * v.X + B * v.Y + C * v.Z + D * v.W;
        public float Dot(Vector3 v) => A * v.X + B * v.Y + C * v.Z + D;
        public static float DotCoordinate(Plane p, Vector3 v) => p.Dot(v);
        public static float DotNormal(Plane p, Vector3 v) => p.A * v.X + p.B * v.Y + p.C * v.Z;
        public static Plane FromPointNormal(Vector3 point, Vector3 normal) => new Plane(normal.X, normal.Y, normal.Z, -Vector3.Dot(normal, point));
        public static Plane FromPoints(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            Vector3 n = Vector3.Normalize(Vector3.Cross(p2 - p1, p3 - p1));
            return FromPointNormal(p1, n);
        }
        public static Vector3 IntersectLine(Plane p, Vector3 v1, Vector3 v2)
        {
            Vector3 d = v2 - v1;
            float den = DotNormal(p, d);
            if (den == 0) return Vector3.Empty;
            return v1 + d * (-p.Dot(v1) / den);
        }
        /// <summary>Transforms by m (planes transform by the inverse transpose).</summary>
        public static Plane Transform(Plane p, Matrix m)
        {
            Vector4 v = Vector4.Transform(new Vector4(p.A, p.B, p.C, p.D), Matrix.TransposeMatrix(Matrix.Invert(m)));
            return new Plane(v.X, v.Y, v.Z, v.W);
        }
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "A:{0} B:{1} C:{2} D:{3}", A, B, C, D);
    }

    /// <summary>Bounding-volume helpers.</summary>
    public static class Geometry
    {
        /// <summary>Whether the ray from rayPosition along rayDirection meets the axis-aligned box.</summary>
        public static bool BoxBoundProbe(Vector3 minVector, Vector3 maxVector, Vector3 rayPosition, Vector3 rayDirection)
        {
            float tmin = float.MinValue, tmax = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float o = rayPosition[i], d = rayDirection[i], lo = minVector[i], hi = maxVector[i];
                if (Math.Abs(d) < 1e-12f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            return tmax >= 0;
        }
        /// <summary>Whether the ray from rayPosition along rayDirection meets the sphere.</summary>
        public static bool SphereBoundProbe(Vector3 center, float radius, Vector3 rayPosition, Vector3 rayDirection)
        {
            Vector3 m = rayPosition - center;
            float a = Vector3.Dot(rayDirection, rayDirection), b = Vector3.Dot(m, rayDirection), c = Vector3.Dot(m, m) - radius * radius;
            if (c > 0 && b > 0) return false;
            return b * b - a * c >= 0 && a != 0;
        }
        public static float ComputeBoundingSphere(Vector3[] points, out Vector3 center)
        {
            center = Vector3.Empty;
            if (points.Length == 0) return 0;
            foreach (var p in points) center += p;
            center /= points.Length;
            float r = 0;
            foreach (var p in points) r = Math.Max(r, Vector3.Distance(center, p));
            return r;
        }
        public static void ComputeBoundingBox(Vector3[] points, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue); max = new Vector3(float.MinValue);
            foreach (var p in points) { min = Vector3.Minimize(min, p); max = Vector3.Maximize(max, p); }
        }
        public static float DegreeToRadian(float degree) => (float)(degree * Math.PI / 180.0);
        public static float RadianToDegree(float radian) => (float)(radian * 180.0 / Math.PI);
    }

    public class DirectXException : Exception
    {
        public DirectXException() { }
        public DirectXException(string message) : base(message) { }
        public DirectXException(string message, Exception inner) : base(message, inner) { }
        public int ErrorCode { get; set; }
    }
}
