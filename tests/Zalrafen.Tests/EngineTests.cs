using System.Collections.Generic;
using Xunit;
using Zalrafen.Kernel.Engine;
using Slim = SlimDX;

namespace Zalrafen.Tests
{
    public class EngineTests
    {
        static void Near(float expected, float actual) { Assert.InRange(actual, expected - 1e-4f, expected + 1e-4f); }

        static void Near(Slim.Matrix a, Slim.Matrix b)
        {
            float[] x = a.ToArray(), y = b.ToArray();
            for (int n = 0; n < 16; n++) Near(x[n], y[n]);
        }

        // Nodes take their placements from SlimDX (FromSlim), combine and invert them as Matrix44A and hand
        // them back (ToSlim): the result must match SlimDX's own product and inverse.
        [Fact]
        public void Matrix44A_from_SlimDX_multiplies_and_inverts_like_SlimDX()
        {
            Slim.Matrix a = Slim.Matrix.Multiply(Slim.Matrix.RotationYawPitchRoll(0.3f, -0.7f, 1.1f), Slim.Matrix.Translation(2, -3, 5));
            Slim.Matrix b = Slim.Matrix.Multiply(Slim.Matrix.Scaling(2, 1, 0.5f), Slim.Matrix.Translation(-1, 4, 0));
            Matrix44A ea = Matrix44A.FromSlim(ref a), eb = Matrix44A.FromSlim(ref b);

            Near(Slim.Matrix.Multiply(a, b), Matrix44A.Mul(ref ea, ref eb).ToSlim());
            Near(Slim.Matrix.Invert(a), ea.Invert().ToSlim());

            Matrix44 full = Matrix44.FromSlim(ref a);
            Near(a, full.ToSlim());
        }

        // SplinePath takes the up vector of a segment as the normal of the plane its tangents lie in.
        [Fact]
        public void Plane_fit_of_points_finds_the_normal_as_last_axis()
        {
            Slim.Matrix tilt = Slim.Matrix.RotationX(0.5f);
            var points = new List<Vector3>();
            for (int n = 0; n < 12; n++)
            {
                var p = Slim.Vector3.TransformNormal(new Slim.Vector3((float)System.Math.Cos(n * 0.5), (float)System.Math.Sin(n * 0.5) * 0.6f, 0), tilt);
                points.Add(p);
            }
            var cov = Misc.MakeCovarianceMatrix(points);
            Vector3 center = default(Vector3);
            Matrix33 axes = default(Matrix33);
            Misc.FitPlaneToCovarianceMatrix(ref cov, ref center, ref axes);

            Slim.Vector3 normal = Slim.Vector3.TransformNormal(new Slim.Vector3(0, 0, 1), tilt);
            Near(1f, System.Math.Abs(Slim.Vector3.Dot(axes.k.ToSlim(), normal)));
            Near(0f, Slim.Vector3.Dot(axes.i.ToSlim(), normal));
        }

        // A mesh resource loads its vertices through a geometry handle and reads its bounds back.
        [Fact]
        public unsafe void Geometry_loads_vertices_and_reports_their_bounding_box()
        {
            GeometryHandle geo = EngineApi.CreateGeometry();
            var para = new GeometryPara { VertexFormat = VertexFormat.PositionTextured, VertexCount = 3, IndexCount = 3, SubsetCount = 1 };
            Assert.True(geo.TryBeginLoad(ref para, out void* v, out void* i, out GeometrySubset* s));
            var vb = (VertexPT*)v;
            vb[0].Set(-1, 2, 0, 0, 0);
            vb[1].Set(3, -4, 1, 1, 0);
            vb[2].Set(0, 0, 5, 0, 1);
            geo.EndLoad();

            Assert.True(geo.CalcBoundingBox(-1, out Vector3 min, out Vector3 max));
            Near(-1, min.x); Near(-4, min.y); Near(0, min.z);
            Near(3, max.x); Near(2, max.y); Near(5, max.z);
            geo.Destroy();
            Assert.False(geo.IsValid);
        }
    }
}
