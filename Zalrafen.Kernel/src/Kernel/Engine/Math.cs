// The engine's own math and rectangles, in the layout the renderer reads them (row vectors, rows i, j, k, l
// of a 4x4 matrix like SlimDX's M1x..M4x). FromSlim/ToSlim convert to and from SlimDX's types; the
// SlimDX stand-in holds those and knows nothing of the engine.
using System;
using Slim = SlimDX;

namespace Zalrafen.Kernel.Engine
{
    public partial struct Vector2
    {
        /// <summary>
        /// The two floats are the whole state, and C# lays struct fields out in order, so x comes
        /// first in memory and y follows it; X and Y below read and write these same fields.
        /// </summary>
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float X { get { return x; } set { x = value; } }
        public float Y { get { return y; } set { y = value; } }

        /// <summary>
        /// A static readonly struct is handed out by value, so callers get a copy. Calling the
        /// mutating Set on Vector2.Zero runs on a hidden copy, and Zero itself keeps 0, 0.
        /// </summary>
        public static readonly Vector2 Zero = new Vector2(0, 0);
        public static readonly Vector2 One = new Vector2(1, 1);

        /// <summary>
        /// Writes this instance in place. On a readonly field or a property result it changes only
        /// a temporary copy.
        /// </summary>
        public void Set(float x, float y) { this.x = x; this.y = y; }
        public Slim.Vector2 ToSlim() { return new Slim.Vector2(x, y); }
        public static Vector2 FromSlim(Slim.Vector2 v) { return new Vector2(v.X, v.Y); }
        /// <summary>
        /// The conversions work in both directions, so an engine vector and a SlimDX vector can be
        /// passed for each other with no explicit call. Each conversion builds a new struct from
        /// the two components.
        /// </summary>
        public static implicit operator Vector2(Slim.Vector2 v) { return new Vector2(v.X, v.Y); }
        public static implicit operator Slim.Vector2(Vector2 v) { return new Slim.Vector2(v.x, v.y); }
        /// <summary>
        /// string.Format uses the current culture, so a value such as 0.5 may print as "0,5" on
        /// some systems.
        /// </summary>
        public override string ToString() { return string.Format("{0} {1}", x, y); }
    }

    public partial struct Vector3
    {
        /// <summary>
        /// Three floats and no w; Vector40 and Vector41 have the same layout, with the w implied
        /// rather than stored.
        /// </summary>
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// Only red, green and blue go into x, y and z. Color4's alpha is dropped.
        /// </summary>
        public Vector3(ref Slim.Color4 c) { x = c.Red; y = c.Green; z = c.Blue; }
        public Vector3(ref Slim.Color3 c) { x = c.Red; y = c.Green; z = c.Blue; }
        /// <summary>
        /// Copies the three components of a direction or a position. The implied w of 0 or 1 is
        /// lost, because Vector3 has no w.
        /// </summary>
        public Vector3(ref Vector40 v) { x = v.x; y = v.y; z = v.z; }
        public Vector3(ref Vector41 v) { x = v.x; y = v.y; z = v.z; }

        public float X { get { return x; } set { x = value; } }
        public float Y { get { return y; } set { y = value; } }
        public float Z { get { return z; } set { z = value; } }

        public static readonly Vector3 Zero3 = new Vector3(0, 0, 0);
        public static readonly Vector3 One3 = new Vector3(1, 1, 1);

        public void Set(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        /// <summary>
        /// The Euclidean length, worked in float. For example, (3, 0, 4) gives 5.
        /// </summary>
        public float Length() { return (float)Math.Sqrt(x * x + y * y + z * z); }
        /// <summary>
        /// Skips the square root, which is enough when comparing lengths. For example, (3, 0, 4)
        /// gives 25.
        /// </summary>
        public float LengthSquared { get { return x * x + y * y + z * z; } }

        /// <summary>The distance of the point v from the origin.</summary>
        public static float Dist(ref Vector3 v) { return v.Length(); }

        /// <summary>The vector scaled to length 1 (this one stays as it is); a zero vector stays zero.</summary>
        public Vector3 Normalize()
        {
            // For example, (3, 0, 4) has length 5 and gives (0.6, 0, 0.8).
            float l = Length();
            // The test l > 0 is false both for length 0 and for NaN. A vector with NaN components
            // is therefore returned as it is instead of being divided.
            return l > 0 ? new Vector3(x / l, y / l, z / l) : this;
        }

        /// <summary>A colour 0xRRGGBB as r, g, b in 0..1.</summary>
        public static Vector3 MakeColor(uint rgb)
        {
            // Each byte is masked out and divided by 255, and bits above the low 24 are ignored.
            // For example, 0xFF8000 gives (1, 128/255 ≈ 0.502, 0).
            return new Vector3(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        /// <summary>The colour as 0xAARRGGBB with alpha 0, each channel clamped to 0..1.</summary>
        public uint GetColor()
        {
            // The channels are packed red, green, blue from bit 16 down, and alpha stays 0. For
            // example, (1, 0.5, 0) gives 0x00FF8000, since ToByte(0.5) rounds 127.5 up to 128. A
            // colour from MakeColor packs back to the same bytes.
            return ((uint)Misc.ToByte(x) << 16) | ((uint)Misc.ToByte(y) << 8) | Misc.ToByte(z);
        }

        /// <summary>The linear colour in sRGB (each channel by the sRGB transfer curve).</summary>
        public Vector3 LinearToSRGB() { return new Vector3(ToSRGB(x), ToSRGB(y), ToSRGB(z)); }
        /// <summary>
        /// Values at or below 0.0031308, negatives included, take the linear branch, so Math.Pow
        /// never sees a negative base. For example, 0.5 maps to about 1.055 * 0.749 - 0.055 ≈
        /// 0.735, and 1 maps to 1.
        /// </summary>
        static float ToSRGB(float c) { return c <= 0.0031308f ? 12.92f * c : 1.055f * (float)Math.Pow(c, 1 / 2.4) - 0.055f; }

        /// <summary>
        /// ToSlim, FromSlim and the implicit operators all copy x, y and z one to one, so
        /// converting to SlimDX and back returns the same vector.
        /// </summary>
        public Slim.Vector3 ToSlim() { return new Slim.Vector3(x, y, z); }
        public static Vector3 FromSlim(Slim.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }
        public static implicit operator Vector3(Slim.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }
        public static implicit operator Slim.Vector3(Vector3 v) { return new Slim.Vector3(v.x, v.y, v.z); }
        public static implicit operator Vector3(Slim.Color3 c) { return new Vector3(c.Red, c.Green, c.Blue); }
        /// <summary>
        /// Each byte is divided by 255 and alpha is ignored. For example, Color.Red gives (1, 0,
        /// 0).
        /// </summary>
        public static implicit operator Vector3(System.Drawing.Color c) { return new Vector3(c.R / 255f, c.G / 255f, c.B / 255f); }
        /// <summary>
        /// Each operator returns a new vector and leaves both operands unchanged.
        /// </summary>
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        /// <summary>
        /// The scalar goes on the right in this operator: write v * 2, not 2 * v.
        /// </summary>
        public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.x * s, a.y * s, a.z * s); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public override string ToString() { return string.Format("{0} {1} {2}", x, y, z); }
    }

    public partial struct Vector4
    {
        /// <summary>
        /// Four floats in x, y, z, w order. This matches Slim.Vector4, and the conversions below
        /// copy component by component.
        /// </summary>
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        /// <summary>
        /// Assigning to this copies all four fields at once.
        /// </summary>
        public Vector4(ref Vector4 v) { this = v; }
        /// <summary>
        /// Sets w to 0, as for a direction. The implicit conversion from Vector40 uses this
        /// constructor.
        /// </summary>
        public Vector4(ref Vector40 v) { x = v.x; y = v.y; z = v.z; w = 0; }
        /// <summary>
        /// The caller picks w: 1 for a position, 0 for a direction, or any other value such as a
        /// plane distance.
        /// </summary>
        public Vector4(ref Vector3 v, float w) { x = v.x; y = v.y; z = v.z; this.w = w; }

        public float X { get { return x; } set { x = value; } }
        public float Y { get { return y; } set { y = value; } }
        public float Z { get { return z; } set { z = value; } }
        public float W { get { return w; } set { w = value; } }

        public static readonly Vector4 Zero = new Vector4(0, 0, 0, 0);

        public void Set(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public void Set(ref Vector3 v, float w) { x = v.x; y = v.y; z = v.z; this.w = w; }
        public void Set(ref Slim.Vector3 v, float w) { x = v.X; y = v.Y; z = v.Z; this.w = w; }
        /// <summary>
        /// Takes alpha into w. Compare the overload below, which replaces it.
        /// </summary>
        public void Set(ref Slim.Color4 c) { x = c.Red; y = c.Green; z = c.Blue; w = c.Alpha; }
        /// <summary>The colour's red, green and blue with another alpha.</summary>
        public void Set(ref Slim.Color4 c, float alpha) { x = c.Red; y = c.Green; z = c.Blue; w = alpha; }

        /// <summary>The 4D dot product of a position (w 1) and a direction (w 0).</summary>
        public static float Dot(ref Vector41 p, ref Vector40 d) { return p.x * d.x + p.y * d.y + p.z * d.z; }

        /// <summary>The colour as 0xAARRGGBB, each channel clamped to 0..1.</summary>
        public uint GetColor()
        {
            // Alpha goes into the top byte. For example, (1, 0.5, 0, 1) gives 0xFFFF8000. Each
            // channel is clamped and rounded by ToByte, so 1.7 gives 255 and -0.2 gives 0.
            return ((uint)Misc.ToByte(w) << 24) | ((uint)Misc.ToByte(x) << 16) | ((uint)Misc.ToByte(y) << 8) | Misc.ToByte(z);
        }

        public Slim.Vector4 ToSlim() { return new Slim.Vector4(x, y, z, w); }
        public static Vector4 FromSlim(Slim.Vector4 v) { return new Vector4(v.X, v.Y, v.Z, v.W); }
        public static implicit operator Vector4(Slim.Vector4 v) { return new Vector4(v.X, v.Y, v.Z, v.W); }
        public static implicit operator Slim.Vector4(Vector4 v) { return new Slim.Vector4(v.x, v.y, v.z, v.w); }
        public static implicit operator Vector4(Slim.Color4 c) { return new Vector4(c.Red, c.Green, c.Blue, c.Alpha); }
        /// <summary>
        /// Unlike the Vector3 conversion, this one keeps alpha. Each byte is divided by 255, so A =
        /// 255 gives w = 1.
        /// </summary>
        public static implicit operator Vector4(System.Drawing.Color c) { return new Vector4(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f); }
        /// <summary>
        /// Negates w as well, so a position with w = 1 becomes one with w = -1.
        /// </summary>
        public static Vector4 operator -(Vector4 v) { return new Vector4(-v.x, -v.y, -v.z, -v.w); }
        /// <summary>Component by component.</summary>
        public static Vector4 operator /(Vector4 a, Vector4 b) { return new Vector4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w); }
        public override string ToString() { return string.Format("{0} {1} {2} {3}", x, y, z, w); }
    }

    /// <summary>A direction: a row of a matrix whose fourth component is 0.</summary>
    public partial struct Vector40
    {
        /// <summary>
        /// A direction stored as 12 bytes; its w of 0 is implied by the type and never stored.
        /// </summary>
        public float x, y, z;

        public Vector40(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector40(ref Vector3 v) { x = v.x; y = v.y; z = v.z; }

        public void Set(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        /// <summary>
        /// For example, (1, 2, 3) · (4, 5, 6) = 4 + 10 + 18 = 32.
        /// </summary>
        public static float Dot(Vector40 a, Vector40 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public static Vector40 Cross(ref Vector40 a, ref Vector40 b)
        {
            // The order of the operands matters. For example, x × y is (0·0 − 0·1, 0·0 − 1·0, 1·1
            // − 0·0) = (0, 0, 1), while y × x gives (0, 0, −1).
            return new Vector40(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        /// <summary>The vector scaled to length 1; a zero vector stays zero.</summary>
        public static Vector40 Normalize(ref Vector40 v)
        {
            // The length is the square root of the vector's dot product with itself.
            float l = (float)Math.Sqrt(Dot(v, v));
            // A zero vector, or one with NaN components, fails l > 0 and is returned unchanged.
            return l > 0 ? new Vector40(v.x / l, v.y / l, v.z / l) : v;
        }

        public static Vector40 operator +(Vector40 a, Vector40 b) { return new Vector40(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector40 operator -(Vector40 a, Vector40 b) { return new Vector40(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector40 operator -(Vector40 a) { return new Vector40(-a.x, -a.y, -a.z); }
        /// <summary>
        /// Widens to a Vector4 with w = 0 through the ref constructor, so a direction stays a
        /// direction in 4D.
        /// </summary>
        public static implicit operator Vector4(Vector40 v) { return new Vector4(ref v); }
        public static Vector40 operator *(Vector40 a, float s) { return new Vector40(a.x * s, a.y * s, a.z * s); }
    }

    /// <summary>A position: a row of a matrix whose fourth component is 1.</summary>
    public partial struct Vector41
    {
        /// <summary>
        /// A position stored as 12 bytes; its w of 1 is implied by the type and never stored.
        /// </summary>
        public float x, y, z;

        public Vector41(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector41(ref Vector3 v) { x = v.x; y = v.y; z = v.z; }
        /// <summary>Sets the position; w, the fourth column of an affine row, is always 1.</summary>
        public void Set(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; }

        /// <summary>
        /// Writes the three stored components. There is no w field to set.
        /// </summary>
        public void Set(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    /// <summary>A full 4x4 matrix (projections); rows i, j, k, l.</summary>
    public partial struct Matrix44
    {
        /// <summary>
        /// Four rows of four floats make 64 bytes, in the same row-major order as SlimDX's
        /// M11..M44. A row vector v is transformed as v * M.
        /// </summary>
        public Vector4 i, j, k, l;

        public static readonly Matrix44 Identity = new Matrix44
        {
            i = new Vector4(1, 0, 0, 0), j = new Vector4(0, 1, 0, 0), k = new Vector4(0, 0, 1, 0), l = new Vector4(0, 0, 0, 1)
        };

        /// <summary>
        /// The by-value overload only forwards to the ref form, which reads m without copying it
        /// again.
        /// </summary>
        public static Matrix44 FromSlim(Slim.Matrix m) { return FromSlim(ref m); }
        public static Matrix44 FromSlim(ref Slim.Matrix m)
        {
            // SlimDX row n (Mn1..Mn4) becomes row i, j, k or l, so FromSlim(m.ToSlim()) returns m
            // unchanged.
            return new Matrix44
            {
                i = new Vector4(m.M11, m.M12, m.M13, m.M14), j = new Vector4(m.M21, m.M22, m.M23, m.M24),
                k = new Vector4(m.M31, m.M32, m.M33, m.M34), l = new Vector4(m.M41, m.M42, m.M43, m.M44)
            };
        }

        public Slim.Matrix ToSlim()
        {
            // The exact inverse of FromSlim: row i fills M11..M14, and so on down to l in
            // M41..M44.
            return new Slim.Matrix
            {
                M11 = i.x, M12 = i.y, M13 = i.z, M14 = i.w, M21 = j.x, M22 = j.y, M23 = j.z, M24 = j.w,
                M31 = k.x, M32 = k.y, M33 = k.z, M34 = k.w, M41 = l.x, M42 = l.y, M43 = l.z, M44 = l.w
            };
        }

        /// <summary>a then b (row vectors: v * a * b).</summary>
        public static Matrix44 Mul(ref Matrix44 a, ref Matrix44 b)
        {
            // The multiplication is done by SlimDX's Matrix.Multiply. With row vectors the left
            // operand is applied first. For example, Mul(translation, scale) moves a point and
            // then scales both the point and the move.
            Slim.Matrix sa = a.ToSlim(), sb = b.ToSlim();
            Slim.Matrix r = Slim.Matrix.Multiply(sa, sb);
            return FromSlim(ref r);
        }

        /// <summary>
        /// The three mixed overloads widen each affine operand through the implicit conversion,
        /// which adds the column 0, 0, 0, 1, and then multiply full matrices. The result is a
        /// Matrix44 even when both inputs are Matrix44A.
        /// </summary>
        public static Matrix44 Mul(ref Matrix44 a, ref Matrix44A b) { Matrix44 bb = b; return Mul(ref a, ref bb); }
        public static Matrix44 Mul(ref Matrix44A a, ref Matrix44 b) { Matrix44 aa = a; return Mul(ref aa, ref b); }
        public static Matrix44 Mul(ref Matrix44A a, ref Matrix44A b) { Matrix44 aa = a, bb = b; return Mul(ref aa, ref bb); }

        public Matrix44 Invert()
        {
            // The matrix is converted to SlimDX, inverted there and converted back, so inversion
            // works as SlimDX's Matrix.Invert does.
            Slim.Matrix r = Slim.Matrix.Invert(ToSlim());
            return FromSlim(ref r);
        }

        public static Matrix44 Translation(float x, float y, float z)
        {
            // Identity is copied here, so the shared Identity value is not touched. With row
            // vectors the translation sits in row l: (1, 2, 3, 1) * m gives (1 + x, 2 + y, 3 + z,
            // 1).
            Matrix44 m = Identity;
            m.l = new Vector4(x, y, z, 1);
            return m;
        }

        /// <summary>A left-handed perspective projection with the given x and y scale (1/tan of the half
        /// field of view) and near and far planes, depth mapped to 0..1.</summary>
        public static Matrix44 Projection(float scaleX, float scaleY, float zNear, float zFar)
        {
            // For example, zNear 1 and zFar 101 give q = 1.01. A point at z = 1 gets z' = 1.01 −
            // 1.01 = 0 and w = 1, so depth 0. At z = 101, z' = 1.01 × 100 = 101 and w = 101, so
            // depth 1.
            float q = zFar / (zFar - zNear);
            // Row k's w of 1 copies the view z into the output w, which drives the perspective
            // divide. Row l's w of 0 keeps the translation out of w.
            return new Matrix44
            {
                i = new Vector4(scaleX, 0, 0, 0), j = new Vector4(0, scaleY, 0, 0),
                k = new Vector4(0, 0, q, 1), l = new Vector4(0, 0, -q * zNear, 0)
            };
        }

        /// <summary>
        /// These accessors cover the diagonal scale terms and the translation row. Other entries
        /// are reached through the row fields.
        /// </summary>
        public float M11 { get { return i.x; } set { i.x = value; } }
        public float M22 { get { return j.y; } set { j.y = value; } }
        public float M33 { get { return k.z; } set { k.z = value; } }
        public float M41 { get { return l.x; } set { l.x = value; } }
        public float M42 { get { return l.y; } set { l.y = value; } }
        public float M43 { get { return l.z; } set { l.z = value; } }

        public static implicit operator Matrix44(Matrix44A a)
        {
            // The fourth column is filled with 0, 0, 0, 1, so converting this result back to
            // Matrix44A gives the input again exactly.
            return new Matrix44
            {
                i = new Vector4(a.i.x, a.i.y, a.i.z, 0), j = new Vector4(a.j.x, a.j.y, a.j.z, 0),
                k = new Vector4(a.k.x, a.k.y, a.k.z, 0), l = new Vector4(a.l.x, a.l.y, a.l.z, 1)
            };
        }
    }

    /// <summary>An affine 4x4 matrix (placements): rows i, j, k are directions (w 0), l the position (w 1).</summary>
    public partial struct Matrix44A : IEquatable<Matrix44A>
    {
        /// <summary>
        /// Three directions and one position make 48 bytes. The fourth column is never stored; it
        /// is always 0, 0, 0, 1.
        /// </summary>
        public Vector40 i, j, k;
        public Vector41 l;

        /// <summary>The determinant of the 3x3 part (negative: the matrix mirrors).</summary>
        public float Determinant
        {
            get
            {
                // The triple product i · (j × k). Identity gives 1, a uniform scale by 2 gives 8,
                // and any matrix whose i and j rows are exchanged, as by SwapXY, has the sign
                // flipped.
                return i.x * (j.y * k.z - j.z * k.y) - i.y * (j.x * k.z - j.z * k.x) + i.z * (j.x * k.y - j.y * k.x);
            }
        }

        public static readonly Matrix44A Identity = new Matrix44A
        {
            i = new Vector40(1, 0, 0), j = new Vector40(0, 1, 0), k = new Vector40(0, 0, 1), l = new Vector41(0, 0, 0)
        };

        /// <summary>The 2D scale and translation as a placement in the xy plane.</summary>
        public Matrix44A(ref Matrix33ST st)
        {
            // A 2D scale and translation become a placement in the xy plane. For example, s = (2,
            // 3) and t = (5, 7) send the point (1, 1, z) to (7, 10, z), with z passing through
            // unchanged.
            i = new Vector40(st.s.x, 0, 0); j = new Vector40(0, st.s.y, 0); k = new Vector40(0, 0, 1); l = new Vector41(st.t.x, st.t.y, 0);
        }

        /// <summary>
        /// Assigning m to this goes through the implicit Matrix44 to Matrix44A conversion, which
        /// drops the fourth column. A projection's perspective terms are lost on the way.
        /// </summary>
        public Matrix44A(ref Matrix44 m) { this = m; }

        /// <summary>Takes the affine part of a SlimDX matrix; the fourth column is dropped.</summary>
        public static Matrix44A FromSlim(Slim.Matrix m) { return FromSlim(ref m); }
        public static Matrix44A FromSlim(ref Slim.Matrix m)
        {
            // M14, M24, M34 and M44 are ignored. A SlimDX matrix with a perspective column comes
            // out as its affine part only.
            return new Matrix44A
            {
                i = new Vector40(m.M11, m.M12, m.M13), j = new Vector40(m.M21, m.M22, m.M23),
                k = new Vector40(m.M31, m.M32, m.M33), l = new Vector41(m.M41, m.M42, m.M43)
            };
        }

        public Slim.Matrix ToSlim()
        {
            // The fixed column 0, 0, 0, 1 is written back, so the result is a proper affine SlimDX
            // matrix.
            return new Slim.Matrix
            {
                M11 = i.x, M12 = i.y, M13 = i.z, M14 = 0, M21 = j.x, M22 = j.y, M23 = j.z, M24 = 0,
                M31 = k.x, M32 = k.y, M33 = k.z, M34 = 0, M41 = l.x, M42 = l.y, M43 = l.z, M44 = 1
            };
        }

        /// <summary>a then b (row vectors: v * a * b).</summary>
        public static Matrix44A Mul(ref Matrix44A a, ref Matrix44A b)
        {
            // Rows i, j and k are directions, so they pass through b's 3x3 part only. The position
            // row also gets b's translation added, because its w is 1. For example, a at l = (1,
            // 0, 0) followed by b scaling by 2 with l = (0, 5, 0) gives r.l = (2, 5, 0).
            Matrix44A r = default(Matrix44A);
            r.i = Row(a.i.x, a.i.y, a.i.z, ref b);
            r.j = Row(a.j.x, a.j.y, a.j.z, ref b);
            r.k = Row(a.k.x, a.k.y, a.k.z, ref b);
            Vector40 p = Row(a.l.x, a.l.y, a.l.z, ref b);
            r.l = new Vector41(p.x + b.l.x, p.y + b.l.y, p.z + b.l.z);
            return r;
        }

        /// <summary>
        /// Multiplies the row vector (x, y, z) by the 3x3 part of b, without translation. Mul and
        /// Invert use it for directions and for the position's rotated part.
        /// </summary>
        static Vector40 Row(float x, float y, float z, ref Matrix44A b)
        {
            return new Vector40(x * b.i.x + y * b.j.x + z * b.k.x, x * b.i.y + y * b.j.y + z * b.k.y, x * b.i.z + y * b.j.z + z * b.k.z);
        }

        /// <summary>The inverse placement (a singular matrix gives the identity).</summary>
        public Matrix44A Invert()
        {
            // The same triple product as Determinant, computed inline.
            float det = i.x * (j.y * k.z - j.z * k.y) - i.y * (j.x * k.z - j.z * k.x) + i.z * (j.x * k.y - j.y * k.x);
            // Only an exactly zero determinant gives the identity. Any other value, however small,
            // goes on to be divided.
            if (det == 0) return Identity;
            float d = 1f / det;
            Matrix44A r = default(Matrix44A);
            // Each entry of the inverse 3x3 is a 2x2 cofactor divided by the determinant. For
            // example, a diagonal scale (2, 4, 8) has determinant 64, and its inverse is the
            // diagonal (0.5, 0.25, 0.125).
            r.i = new Vector40((j.y * k.z - j.z * k.y) * d, (i.z * k.y - i.y * k.z) * d, (i.y * j.z - i.z * j.y) * d);
            r.j = new Vector40((j.z * k.x - j.x * k.z) * d, (i.x * k.z - i.z * k.x) * d, (i.z * j.x - i.x * j.z) * d);
            r.k = new Vector40((j.x * k.y - j.y * k.x) * d, (i.y * k.x - i.x * k.y) * d, (i.x * j.y - i.y * j.x) * d);
            // The inverse translation is −l multiplied by the inverse 3x3. For example, a scale of
            // 2 with l = (4, 0, 0) gives r.l = (−2, 0, 0), so the point (4, 0, 0) maps back to 4 ×
            // 0.5 − 2 = 0.
            Vector40 p = Row(l.x, l.y, l.z, ref r);
            r.l = new Vector41(-p.x, -p.y, -p.z);
            return r;
        }

        /// <summary>Rotation about x by ax, then y by ay, then z by az (radians).</summary>
        public static Matrix44A EulerXYZ(float ax, float ay, float az)
        {
            // The product is RotationX × RotationY × RotationZ. With row vectors the x rotation is
            // applied to a point first and the z rotation last.
            Slim.Matrix m = Slim.Matrix.Multiply(Slim.Matrix.Multiply(Slim.Matrix.RotationX(ax), Slim.Matrix.RotationY(ay)), Slim.Matrix.RotationZ(az));
            // The SlimDX result has a fourth column of 0, 0, 0, 1 and a zero translation, so
            // FromSlim loses nothing.
            return FromSlim(ref m);
        }

        /// <summary>The matrix with its x and y axes exchanged.</summary>
        public static Matrix44A SwapXY(ref Matrix44A m)
        {
            // r starts as a copy of m, so rows k and l are kept. Exchanging rows i and j flips the
            // determinant's sign, which makes the result a mirror of m.
            Matrix44A r = m;
            r.i = m.j;
            r.j = m.i;
            return r;
        }

        /// <summary>The affine part of a full matrix; its fourth column is dropped.</summary>
        public static implicit operator Matrix44A(Matrix44 m)
        {
            // The w of each row is dropped. Converting a Matrix44A up and back here returns it
            // exactly.
            return new Matrix44A
            {
                i = new Vector40(m.i.x, m.i.y, m.i.z), j = new Vector40(m.j.x, m.j.y, m.j.z),
                k = new Vector40(m.k.x, m.k.y, m.k.z), l = new Vector41(m.l.x, m.l.y, m.l.z)
            };
        }

        /// <summary>
        /// The names follow SlimDX's M row-column scheme. Column 4 has no accessor because it is
        /// fixed at 0, 0, 0, 1.
        /// </summary>
        public float M11 { get { return i.x; } set { i.x = value; } }
        public float M12 { get { return i.y; } set { i.y = value; } }
        public float M13 { get { return i.z; } set { i.z = value; } }
        public float M21 { get { return j.x; } set { j.x = value; } }
        public float M22 { get { return j.y; } set { j.y = value; } }
        public float M23 { get { return j.z; } set { j.z = value; } }
        public float M31 { get { return k.x; } set { k.x = value; } }
        public float M32 { get { return k.y; } set { k.y = value; } }
        public float M33 { get { return k.z; } set { k.z = value; } }
        public float M41 { get { return l.x; } set { l.x = value; } }
        public float M42 { get { return l.y; } set { l.y = value; } }
        public float M43 { get { return l.z; } set { l.z = value; } }

        public bool Equals(Matrix44A o)
        {
            // Floats are compared exactly, so a tiny rounding difference makes two matrices
            // unequal. A matrix holding NaN is not equal to itself.
            return i.x == o.i.x && i.y == o.i.y && i.z == o.i.z && j.x == o.j.x && j.y == o.j.y && j.z == o.j.z
                && k.x == o.k.x && k.y == o.k.y && k.z == o.k.z && l.x == o.l.x && l.y == o.l.y && l.z == o.l.z;
        }

        public override bool Equals(object obj) { return obj is Matrix44A && Equals((Matrix44A)obj); }
        /// <summary>
        /// The hash mixes only the diagonal and the translation with the weights 1, 3, 7, 11, 13
        /// and 17. Matrices that differ only in their off-diagonal terms, such as two rotations
        /// with the same diagonal, share a hash and are told apart by Equals.
        /// </summary>
        public override int GetHashCode() { return (i.x + j.y * 3 + k.z * 7 + l.x * 11 + l.y * 13 + l.z * 17).GetHashCode(); }
    }

    /// <summary>A 3x3 matrix: rows i, j, k.</summary>
    public partial struct Matrix33
    {
        /// <summary>
        /// Three Vector3 rows. A row vector v is transformed as v * M, as in the 4x4 types.
        /// </summary>
        public Vector3 i, j, k;

        public static readonly Matrix33 Identity = new Matrix33 { i = new Vector3(1, 0, 0), j = new Vector3(0, 1, 0), k = new Vector3(0, 0, 1) };

        public static Matrix33 Mul(ref Matrix33 a, ref Matrix33 b)
        {
            // Each row of a is multiplied by b, so a is applied first and then b, as in the other
            // Mul methods.
            return new Matrix33 { i = Row(ref a.i, ref b), j = Row(ref a.j, ref b), k = Row(ref a.k, ref b) };
        }

        static Vector3 Row(ref Vector3 v, ref Matrix33 b)
        {
            // Row times matrix: x·b.i + y·b.j + z·b.k, worked per column.
            return new Vector3(v.x * b.i.x + v.y * b.j.x + v.z * b.k.x, v.x * b.i.y + v.y * b.j.y + v.z * b.k.y, v.x * b.i.z + v.y * b.j.z + v.z * b.k.z);
        }

        /// <summary>Rotation about x by ax, then y by ay, then z by az (radians).</summary>
        public static Matrix33 EulerXYZ(float ax, float ay, float az)
        {
            // Reuses the 4x4 Euler rotation and keeps its 3x3 part. The translation there is zero
            // anyway.
            Matrix44A m = Matrix44A.EulerXYZ(ax, ay, az);
            return new Matrix33 { i = new Vector3(m.i.x, m.i.y, m.i.z), j = new Vector3(m.j.x, m.j.y, m.j.z), k = new Vector3(m.k.x, m.k.y, m.k.z) };
        }
    }

    /// <summary>A 2D scale s then translation t of texture coordinates: uv * s + t.</summary>
    public partial struct Matrix33ST
    {
        /// <summary>
        /// Scale s and translation t act per axis, with no rotation or shear between u and v.
        /// </summary>
        public Vector2 s, t;

        public static readonly Matrix33ST Identity = new Matrix33ST { s = new Vector2(1, 1), t = new Vector2(0, 0) };

        /// <summary>
        /// The values are compared exactly, so a scale of 0.9999999 counts as not identity.
        /// </summary>
        public bool IsIdentity { get { return s.x == 1 && s.y == 1 && t.x == 0 && t.y == 0; } }

        /// <summary>a then b.</summary>
        public static Matrix33ST Mul(Matrix33ST a, Matrix33ST b)
        {
            // Applying a and then b gives (uv·a.s + a.t)·b.s + b.t. For example, with a (s 2, t 1)
            // and b (s 3, t 4): s = 6 and t = 1·3 + 4 = 7, so uv 1 maps to 13 both step by step
            // and through the product.
            return new Matrix33ST
            {
                s = new Vector2(a.s.x * b.s.x, a.s.y * b.s.y),
                t = new Vector2(a.t.x * b.s.x + b.t.x, a.t.y * b.s.y + b.t.y)
            };
        }

        public static Matrix33ST Mul(ref Matrix33ST a, ref Matrix33ST b) { return Mul(a, b); }

        /// <summary>The transform that maps the rectangle from onto the rectangle to.</summary>
        public static Matrix33ST CalcTransform(FRect from, FRect to)
        {
            // A source with zero width or height gets scale 1 on that axis, which avoids a
            // division by zero; only the offset then moves that axis.
            float sx = from.SizeX != 0 ? to.SizeX / from.SizeX : 1;
            float sy = from.SizeY != 0 ? to.SizeY / from.SizeY : 1;
            // t is chosen so that from's top-left corner lands on to's. For example, from (0, 0,
            // 2, 2) to (10, 10, 14, 14) gives s = 2 and t = 10, and the point 1 maps to 12.
            return new Matrix33ST { s = new Vector2(sx, sy), t = new Vector2(to.x0 - from.x0 * sx, to.y0 - from.y0 * sy) };
        }

        public static Matrix33ST CalcTransform(ref FRect from, ref FRect to) { return CalcTransform(from, to); }
    }

    /// <summary>An integer rectangle from (x0, y0) inclusive to (x1, y1) exclusive.</summary>
    public partial struct Rect
    {
        /// <summary>
        /// Ints, with x1 and y1 exclusive, so the size is x1 − x0 with no +1.
        /// </summary>
        public int x0, y0, x1, y1;

        public Rect(int x0, int y0, int x1, int y1) { this.x0 = x0; this.y0 = y0; this.x1 = x1; this.y1 = y1; }

        /// <summary>
        /// The float casts truncate toward zero. For example, 1.9 becomes 1 and −0.5 becomes 0.
        /// </summary>
        public Rect(float x0, float y0, float x1, float y1) : this((int)x0, (int)y0, (int)x1, (int)y1) { }

        /// <summary>
        /// Right and Bottom of a System.Drawing.Rectangle are X + Width and Y + Height, which
        /// matches the exclusive ends here.
        /// </summary>
        public Rect(System.Drawing.Rectangle r) : this(r.Left, r.Top, r.Right, r.Bottom) { }

        public static Rect FromSize(int x, int y, int sizeX, int sizeY) { return new Rect(x, y, x + sizeX, y + sizeY); }
        /// <summary>
        /// Position and size are truncated separately. For example, x 0.6 and size 0.6 give 0..0,
        /// an empty rectangle, even though the float span 0.6..1.2 crosses pixel 1.
        /// </summary>
        public static Rect FromSize(float x, float y, float sizeX, float sizeY) { return FromSize((int)x, (int)y, (int)sizeX, (int)sizeY); }

        /// <summary>
        /// Setting X or Y moves the rectangle and keeps its size. For example, (10, 0, 30, 5) with
        /// X = 0 becomes (0, 0, 20, 5).
        /// </summary>
        public int X { get { return x0; } set { x1 += value - x0; x0 = value; } }
        public int Y { get { return y0; } set { y1 += value - y0; y0 = value; } }
        /// <summary>
        /// Setting Width or Height keeps the left or top edge and moves the right or bottom edge.
        /// </summary>
        public int Width { get { return x1 - x0; } set { x1 = x0 + value; } }
        public int Height { get { return y1 - y0; } set { y1 = y0 + value; } }
        public int SizeX { get { return x1 - x0; } }
        public int SizeY { get { return y1 - y0; } }
        public int Left { get { return x0; } }
        public int Top { get { return y0; } }
        public int Right { get { return x1; } }
        public int Bottom { get { return y1; } }
        /// <summary>
        /// Both sizes must be above zero. A rectangle with zero width, or an inverted one such as
        /// the result of And on two disjoint rectangles, counts as empty.
        /// </summary>
        public bool IsPositive { get { return x1 > x0 && y1 > y0; } }
        public bool IsEmpty() { return !IsPositive; }

        public void Move(int dx, int dy) { x0 += dx; x1 += dx; y0 += dy; y1 += dy; }
        /// <summary>
        /// The centre is returned as a float because the exclusive end would round it away. For
        /// example, (0, 0, 3, 3) gives 1.5.
        /// </summary>
        public float CenterX { get { return (x0 + x1) * 0.5f; } }
        public float CenterY { get { return (y0 + y1) * 0.5f; } }
        /// <summary>Scales the corners about the origin (rounded to pixels).</summary>
        public void Scale(float sx, float sy) { x0 = (int)Math.Round(x0 * sx); x1 = (int)Math.Round(x1 * sx); y0 = (int)Math.Round(y0 * sy); y1 = (int)Math.Round(y1 * sy); }
        /// <summary>
        /// Each side moves out by margin, so the width grows by 2 × margin. A negative margin
        /// shrinks the rectangle and may invert it.
        /// </summary>
        public void Extend(int margin) { x0 -= margin; y0 -= margin; x1 += margin; y1 += margin; }
        /// <summary>
        /// Like Extend, but with a separate margin for each axis.
        /// </summary>
        public void Inflate(int dx, int dy) { x0 -= dx; y0 -= dy; x1 += dx; y1 += dy; }

        /// <summary>Intersects this rectangle with r.</summary>
        public void And(Rect r) { x0 = Math.Max(x0, r.x0); y0 = Math.Max(y0, r.y0); x1 = Math.Min(x1, r.x1); y1 = Math.Min(y1, r.y1); }

        /// <summary>
        /// Prints the two corners, with the end corner exclusive.
        /// </summary>
        public override string ToString() { return string.Format("{0},{1} - {2},{3}", x0, y0, x1, y1); }
    }

    /// <summary>A float rectangle from (x0, y0) to (x1, y1).</summary>
    public partial struct FRect
    {
        public float x0, y0, x1, y1;

        public FRect(float x0, float y0, float x1, float y1) { this.x0 = x0; this.y0 = y0; this.x1 = x1; this.y1 = y1; }
        /// <summary>
        /// The int corners are copied to floats exactly, so the float rectangle covers the same
        /// span.
        /// </summary>
        public FRect(ref Rect r) { x0 = r.x0; y0 = r.y0; x1 = r.x1; y1 = r.y1; }

        /// <summary>
        /// The size is added to the corner, so a negative size gives an inverted rectangle.
        /// </summary>
        public static FRect FromSize(float x, float y, float sizeX, float sizeY) { return new FRect(x, y, x + sizeX, y + sizeY); }

        public float X { get { return x0; } }
        public float Y { get { return y0; } }
        /// <summary>
        /// Width and SizeX compute the same value, as do Height and SizeY. The value is negative
        /// for an inverted rectangle.
        /// </summary>
        public float Width { get { return x1 - x0; } }
        public float Height { get { return y1 - y0; } }
        public float SizeX { get { return x1 - x0; } }
        public float SizeY { get { return y1 - y0; } }
        public float Right { get { return x1; } }
        public float Bottom { get { return y1; } }

        public void Move(float dx, float dy) { x0 += dx; x1 += dx; y0 += dy; y1 += dy; }
        /// <summary>
        /// Scales about the origin, not about the centre, with no rounding. For example, (1, 1, 2,
        /// 2) scaled by 2 gives (2, 2, 4, 4).
        /// </summary>
        public void Scale(float sx, float sy) { x0 *= sx; x1 *= sx; y0 *= sy; y1 *= sy; }
        public float CenterX { get { return (x0 + x1) * 0.5f; } }
        public float CenterY { get { return (y0 + y1) * 0.5f; } }
        /// <summary>Whether the point lies in the rectangle (edges included).</summary>
        public bool Hit(float x, float y) { return x >= x0 && x <= x1 && y >= y0 && y <= y1; }
        public void Extend(float margin) { x0 -= margin; y0 -= margin; x1 += margin; y1 += margin; }
        /// <summary>
        /// Each side takes its own field of margin: x0 pushes the left edge out and x1 the right
        /// edge, and likewise for y.
        /// </summary>
        public void Extend(FRect margin) { x0 -= margin.x0; y0 -= margin.y0; x1 += margin.x1; y1 += margin.y1; }

        public static FRect And(FRect a, ref FRect b)
        {
            // The intersection of a and b. When they do not overlap, the result is inverted: (0,
            // 0, 1, 1) and (2, 2, 3, 3) give (2, 2, 1, 1), whose Width is −1.
            return new FRect(Math.Max(a.x0, b.x0), Math.Max(a.y0, b.y0), Math.Min(a.x1, b.x1), Math.Min(a.y1, b.y1));
        }

        /// <summary>
        /// All four floats are compared exactly.
        /// </summary>
        public bool Equals(ref FRect r) { return x0 == r.x0 && y0 == r.y0 && x1 == r.x1 && y1 == r.y1; }

        /// <summary>Whether the two rectangles overlap.</summary>
        public bool IsPartiallyInside(ref FRect r) { return x0 < r.x1 && x1 > r.x0 && y0 < r.y1 && y1 > r.y0; }
    }

    /// <summary>A double rectangle from (x0, y0) to (x1, y1).</summary>
    public partial struct DRect
    {
        /// <summary>
        /// The double form of FRect, for coordinates that need more precision than a float.
        /// </summary>
        public double x0, y0, x1, y1;

        public DRect(double x0, double y0, double x1, double y1) { this.x0 = x0; this.y0 = y0; this.x1 = x1; this.y1 = y1; }

        /// <summary>
        /// Edges are inclusive here, while IsPartiallyInside uses strict tests, so rectangles that
        /// only touch do not overlap.
        /// </summary>
        public bool Hit(double x, double y) { return x >= x0 && x <= x1 && y >= y0 && y <= y1; }
        public double SizeX { get { return x1 - x0; } }
        public double CenterX { get { return (x0 + x1) * 0.5; } }
        public void Move(double dx, double dy) { x0 += dx; x1 += dx; y0 += dy; y1 += dy; }
        /// <summary>Whether the two rectangles overlap.</summary>
        public bool IsPartiallyInside(ref DRect r) { return x0 < r.x1 && x1 > r.x0 && y0 < r.y1 && y1 > r.y0; }
    }

    /// <summary>A rendering viewport in pixels, with its depth range.</summary>
    public partial struct Viewport : IEquatable<Viewport>
    {
        /// <summary>
        /// Pixel origin and size, with the depth range in MinZ and MaxZ.
        /// </summary>
        public int X, Y, Width, Height;
        public float MinZ, MaxZ;

        /// <summary>
        /// This constructor sets depth 0..1. A default(Viewport) has MaxZ 0 and so is not equal to
        /// a constructed one of the same size.
        /// </summary>
        public Viewport(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; MinZ = 0; MaxZ = 1; }

        public int SizeX { get { return Width; } }
        public System.Drawing.Rectangle AsRectangle() { return new System.Drawing.Rectangle(X, Y, Width, Height); }
        public int SizeY { get { return Height; } }

        /// <summary>
        /// The depth range is compared too, so two viewports of the same pixels but different depth
        /// are unequal.
        /// </summary>
        public bool Equals(Viewport o) { return X == o.X && Y == o.Y && Width == o.Width && Height == o.Height && MinZ == o.MinZ && MaxZ == o.MaxZ; }
        public override bool Equals(object obj) { return obj is Viewport && Equals((Viewport)obj); }
        /// <summary>
        /// The depth range is not hashed, so viewports that differ only in depth share a hash and
        /// are told apart by Equals. The shifted fields overlap once they exceed 8 bits.
        /// </summary>
        public override int GetHashCode() { return X ^ (Y << 8) ^ (Width << 16) ^ (Height << 24); }
        public static bool operator ==(Viewport a, Viewport b) { return a.Equals(b); }
        public static bool operator !=(Viewport a, Viewport b) { return !a.Equals(b); }
    }

    /// <summary>The engine's math constants.</summary>
    public static class Constants
    {
        public const float Pi = (float)Math.PI;
        /// <summary>
        /// Computed in double and then cast, which can differ in the last bit from Pi * 2 worked in
        /// float.
        /// </summary>
        public const float Pi2 = (float)(2 * Math.PI);
    }

    /// <summary>The engine's fixed math helpers.</summary>
    public static partial class Misc
    {
        public const float Pi = (float)Math.PI;

        /// <summary>
        /// When v is NaN, both comparisons are false and NaN is returned. When min is above max, a
        /// v below min returns min.
        /// </summary>
        public static float Clamp(this float v, float min, float max) { return v < min ? min : (v > max ? max : v); }
        public static int Clamp(this int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
        public static uint Clamp(this uint v, uint min, uint max) { return v < min ? min : (v > max ? max : v); }
        public static double Clamp(double v, double min, double max) { return v < min ? min : (v > max ? max : v); }
        /// <summary>
        /// Clamps to 0..1. NaN passes through, as with Clamp.
        /// </summary>
        public static float Saturate(this float v) { return Clamp(v, 0f, 1f); }
        /// <summary>The value as a 16-bit half float, clamped to the half range (±65504); NaN gives 0.</summary>
        public static unsafe ushort FloatToHalfSafe(this float v)
        {
            // NaN is caught first, because Clamp would pass it through unchanged.
            if (float.IsNaN(v)) return 0;
            // The clamp also turns infinities into ±65504, so the half exponent below never goes
            // above 30.
            v = Clamp(v, -65504f, 65504f);
            // Reads the IEEE 754 bits of the float without converting its value.
            uint bits = *(uint*)&v;
            // Moves the float sign from bit 31 to the half sign at bit 15.
            uint sign = (bits >> 16) & 0x8000;
            // Changes the exponent bias from 127 to 15. For example, 1.0 has a float exponent of
            // 127, which gives 15.
            int exp = (int)((bits >> 23) & 0xFF) - 127 + 15;
            uint mant = bits & 0x7FFFFF;
            // An exponent of 0 or below means a subnormal half. The hidden leading 1 is put back
            // and the value is shifted right by 14 − exp. Below −10 the shift exceeds the 24 bits,
            // so only the signed zero is left. Dropped low bits are cut off, not rounded.
            if (exp <= 0)
                return exp < -10 ? (ushort)sign : (ushort)(sign | ((mant | 0x800000) >> (14 - exp)));
            // For example, 1.0 gives (15 << 10) = 0x3C00. The largest clamped value, 65504, has
            // exp 30 and a top mantissa of 0x3FF, which gives 0x7BFF.
            return (ushort)(sign | ((uint)exp << 10) | (mant >> 13));
        }
        /// <summary>
        /// t = 0 gives a and t = 1 gives b. A t outside 0..1 extrapolates instead of clamping.
        /// </summary>
        public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
        /// <summary>
        /// These wrappers work in double through System.Math and cast the result back to float.
        /// </summary>
        public static float Pow(float a, float b) { return (float)Math.Pow(a, b); }
        public static float Sqrt(float a) { return (float)Math.Sqrt(a); }
        public static float Sin(float a) { return (float)Math.Sin(a); }
        public static float Cos(float a) { return (float)Math.Cos(a); }
        public static float Tan(float a) { return (float)Math.Tan(a); }
        public static float ASin(float a) { return (float)Math.Asin(a); }
        public static float ATan(float a) { return (float)Math.Atan(a); }
        public static float ATan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static void Swap<T>(ref T a, ref T b) { T t = a; a = b; b = t; }

        /// <summary>A four-character code, first byte lowest.</summary>
        public static uint FourCC(byte a, byte b, byte c, byte d) { return (uint)(a | (b << 8) | (c << 16) | (d << 24)); }
        /// <summary>
        /// Each char is cast to a byte, so only its low 8 bits count. For example, 'a', 'b', 'c',
        /// 'd' give 0x64636261.
        /// </summary>
        public static uint FourCC(char a, char b, char c, char d) { return FourCC((byte)a, (byte)b, (byte)c, (byte)d); }

        /// <summary>The points' mean and covariance.</summary>
        public struct Covariance
        {
            /// <summary>
            /// The mean and the covariance are returned together, because
            /// FitPlaneToCovarianceMatrix needs both.
            /// </summary>
            public Vector3 Mean;
            public Matrix33 Matrix;
        }

        /// <summary>
        /// The points are read twice: the first pass finds the mean and the second adds up the
        /// squared deviations from it. The list must stay unchanged between the two passes.
        /// </summary>
        public static Covariance MakeCovarianceMatrix(System.Collections.Generic.IList<Vector3> points)
        {
            Covariance c = new Covariance();
            int n = points.Count;
            // An empty list returns a zero mean and a zero matrix, which avoids dividing by zero.
            if (n == 0) return c;
            foreach (Vector3 p in points) c.Mean = c.Mean + p;
            c.Mean = c.Mean * (1f / n);
            float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (Vector3 p in points)
            {
                Vector3 d = p - c.Mean;
                // The matrix is symmetric, so only the six distinct products are added up; the
                // three lower ones are copied below.
                xx += d.x * d.x; xy += d.x * d.y; xz += d.x * d.z; yy += d.y * d.y; yz += d.y * d.z; zz += d.z * d.z;
            }
            // Divides by n, not n − 1. For example, the points (0, 0, 0) and (2, 0, 0) have mean
            // (1, 0, 0) and xx = (1 + 1) / 2 = 1.
            float s = 1f / n;
            c.Matrix.i = new Vector3(xx * s, xy * s, xz * s);
            c.Matrix.j = new Vector3(xy * s, yy * s, yz * s);
            c.Matrix.k = new Vector3(xz * s, yz * s, zz * s);
            return c;
        }

        /// <summary>Fits a plane to points given by their covariance: center is their mean, the rows of axes
        /// are the eigenvectors by falling eigenvalue, so axes.k is the plane's normal (Jacobi rotations).</summary>
        public static void FitPlaneToCovarianceMatrix(ref Covariance cov, ref Vector3 center, ref Matrix33 axes)
        {
            // The matrix is copied to doubles, so that the repeated rotations lose less precision
            // than float would.
            double[,] a =
            {
                { cov.Matrix.i.x, cov.Matrix.i.y, cov.Matrix.i.z },
                { cov.Matrix.j.x, cov.Matrix.j.y, cov.Matrix.j.z },
                { cov.Matrix.k.x, cov.Matrix.k.y, cov.Matrix.k.z },
            };
            // Starts as the identity and collects every rotation. When the loop ends, its columns
            // are the eigenvectors.
            double[,] v = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            // At most 50 sweeps. If the off-diagonal terms have not fallen below the threshold by
            // then, the current diagonal is taken as the eigenvalues anyway.
            for (int sweep = 0; sweep < 50; sweep++)
            {
                // Only the upper triangle is summed, because each rotation keeps the matrix
                // symmetric.
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-12) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        // An entry this close to zero is skipped, which also keeps the division in
                        // theta away from a near-zero denominator.
                        if (Math.Abs(a[p, q]) < 1e-15) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        // tt is the smaller root of t² + 2θt − 1 = 0, which keeps the rotation
                        // angle at 45° or less. When θ is 0, that is when app equals aqq, tt is 1,
                        // a rotation of exactly 45°.
                        double tt = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        double c = 1 / Math.Sqrt(tt * tt + 1), sn = tt * c;
                        // The rotation is applied to columns p and q, then to rows p and q;
                        // together they zero a[p, q] and a[q, p].
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - sn * akq; a[k, q] = sn * akp + c * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - sn * aqk; a[q, k] = sn * apk + c * aqk;
                        }
                        // The same rotation is applied to the columns of v, so that v keeps the
                        // product of all rotations so far.
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - sn * vkq; v[k, q] = sn * vkp + c * vkq;
                        }
                    }
            }
            int[] order = { 0, 1, 2 };
            // The negated diagonal is used as the sort key, so order is arranged by falling
            // eigenvalue. For example, a diagonal of 3, 1, 2 gives the order 0, 2, 1.
            Array.Sort(new[] { -a[0, 0], -a[1, 1], -a[2, 2] }, order);
            Vector3[] rows = new Vector3[3];
            // Column order[r] of v becomes row r of axes, so each row is an eigenvector and its
            // eigenvalue falls from row i to row k.
            for (int r = 0; r < 3; r++) rows[r] = new Vector3((float)v[0, order[r]], (float)v[1, order[r]], (float)v[2, order[r]]);
            // axes.k has the smallest variance, so it is the plane's normal; i and j span the
            // plane.
            axes.i = rows[0]; axes.j = rows[1]; axes.k = rows[2];
            center = cov.Mean;
        }

        /// <summary>
        /// Clamps to 0..1, scales by 255 and adds 0.5 before the byte cast, so the value is
        /// rounded. For example, 0.5 gives 128 and 2.0 gives 255.
        /// </summary>
        internal static byte ToByte(float v) { return (byte)(Saturate(v) * 255f + 0.5f); }
    }
}
