// Members of the engine's math types that the particle nodes use besides those in Math.cs.
namespace Zalrafen.Kernel.Engine
{
    public partial struct Vector3
    {
        /// <summary>The vector scaled to length 1; a zero vector stays zero.</summary>
        public Vector3 NormalizeSafe() { return Normalize(); }
    }

    public partial struct Vector40
    {
        public static Vector40 Cross(Vector40 a, Vector40 b) { return Cross(ref a, ref b); }

        public static Vector40 Normalize(Vector40 v) { return Normalize(ref v); }
    }

    public partial struct Matrix44
    {
        /// <summary>The full matrix of a placement.</summary>
        public Matrix44(ref Matrix44A m) { this = m; }
    }

    public partial struct Matrix44A
    {
        /// <summary>The point p placed by m (row vector: p * m).</summary>
        public static Vector41 Mul(ref Matrix44A m, ref Vector41 p)
        {
            return new Vector41(p.x * m.i.x + p.y * m.j.x + p.z * m.k.x + m.l.x,
                                p.x * m.i.y + p.y * m.j.y + p.z * m.k.y + m.l.y,
                                p.x * m.i.z + p.y * m.j.z + p.z * m.k.z + m.l.z);
        }
    }
}
