using System;
using SlimDX;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Native;

namespace Zalrafen.Tests
{
	/// <summary>The primitive nodes' generators: engine geometry from the Direct3D9 buffers they fill.</summary>
	public class PrimitivesTests
	{
		/// <summary>A renderer of its own (not the test machine's), started with no device config.</summary>
		internal static VRenderer Renderer()
		{
			// Each test gets its own renderer, so buffers and resources never carry over between
			// tests.
			var renderer = new VRenderer();
			renderer.Initialize(false, null, false, false, false, true);
			return renderer;
		}

		[Fact]
		public void RectangleAlignedTopLeftSpansItsSize()
		{
			var renderer = Renderer();
			var ps = new VRectangle.ParameterSet(2, 1, VAlignmentX.Left, VAlignmentY.Top, 0, 0, true, VVertexType.PosNormTex);
			var mesh = (VResMesh)VRectangle.RG.SINGLETON.GenerateResource(null, renderer.ResourceManager, null, ps, renderer.Device);

			Vector3 min, max;
			Assert.True(mesh.GetBoundingBox(out min, out max));
			// Top-left alignment puts the origin at the rectangle's top-left corner: a 2x1
			// rectangle runs right to x = 2 and down to y = -1, and it is flat in z.
			Assert.Equal(new Vector3(0, -1, 0), min);
			Assert.Equal(new Vector3(2, 0, 0), max);
			int vertices, indices, subsets; IntPtr v, i, s;
			Assert.True(NativeRenderer.GetGeometry(mesh.Geometry.Handle, out vertices, out indices, out subsets, out v, out i, out s));
			// One quad gives 4 shared vertices and 2 triangles, so 6 indices.
			Assert.Equal(4, vertices);
			Assert.Equal(6, indices);
		}

		[Fact]
		public void CircleWithZeroSweepFromNonZeroStartIsEmpty()
		{
			var renderer = Renderer();
			// With a zero sweep there must be no triangles, even with 17 segments and a non-zero
			// start angle.
			var ps = new VCircle.ParameterSet(1, 1, 0.5f, 90, 0, VAlignmentX.Center, VAlignmentY.Center, 17, 0, VCircle.TextureMode.None, VVertexType.PosNormTex);
			var mesh = (VResMesh)VCircle.RG.SINGLETON.GenerateResource(null, renderer.ResourceManager, null, ps, renderer.Device);

			int vertices, indices, subsets; IntPtr v, i, s;
			NativeRenderer.GetGeometry(mesh.Geometry.Handle, out vertices, out indices, out subsets, out v, out i, out s);
			Assert.Equal(0, indices);
		}

		/// <summary>
		/// Flat sides, edges and corners are written one after the other into the buffers; each
		/// triangle must reach written vertices (unit normals), not zeroed or overwritten ones.
		/// </summary>
		[Fact]
		public unsafe void BevelledCubeTrianglesUseWrittenVertices()
		{
			var renderer = Renderer();
			var ps = new VCube.ParameterSet(1, 1, 1, 0.1f, VAlignmentX.Center, VAlignmentY.Center, VAlignmentZ.Center,
				0, 0, 0, 2, VCube.TextureMode.Flat, VVertexType.PosNormTex);
			var mesh = (VResMesh)VCube.RG.SINGLETON.GenerateResource(null, renderer.ResourceManager, null, ps, renderer.Device);

			int vertices, indices, subsets; IntPtr v, i, s;
			Assert.True(NativeRenderer.GetGeometry(mesh.Geometry.Handle, out vertices, out indices, out subsets, out v, out i, out s));
			// Every face is a triangle, so there are exactly 3 indices per face.
			Assert.Equal(ps.NumFaces * 3, indices);
			int stride = NativeRenderer.GetGeometryStride(mesh.Geometry.Handle);
			for (int k = 0; k < indices; k++)
			{
				// Indices are read as 16-bit values, so the generated index buffer must use 16-bit
				// entries.
				int index = ((ushort*)i)[k];
				Assert.InRange(index, 0, vertices - 1);
				// In PosNormTex the floats 0-2 are the position and 3-5 the normal. The stride
				// comes from the geometry, not from a hard-coded size.
				float* f = (float*)((byte*)v + index * stride);
				// A zeroed or overwritten vertex fails this check: its squared normal length would
				// be 0 instead of about 1.
				Assert.InRange(f[3] * f[3] + f[4] * f[4] + f[5] * f[5], 0.99f, 1.01f);
				// The cube is 1x1x1 and centred, so no coordinate may leave ±0.5, with a small
				// tolerance.
				Assert.InRange(Math.Max(Math.Abs(f[0]), Math.Max(Math.Abs(f[1]), Math.Abs(f[2]))), 0f, 0.5001f);
			}
		}
	}
}
