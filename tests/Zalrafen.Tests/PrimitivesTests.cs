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
			Assert.Equal(new Vector3(0, -1, 0), min);
			Assert.Equal(new Vector3(2, 0, 0), max);
			int vertices, indices, subsets; IntPtr v, i, s;
			Assert.True(NativeRenderer.GetGeometry(mesh.Geometry.Handle, out vertices, out indices, out subsets, out v, out i, out s));
			Assert.Equal(4, vertices);
			Assert.Equal(6, indices);
		}

		[Fact]
		public void CircleWithZeroSweepFromNonZeroStartIsEmpty()
		{
			var renderer = Renderer();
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
			Assert.Equal(ps.NumFaces * 3, indices);
			int stride = NativeRenderer.GetGeometryStride(mesh.Geometry.Handle);
			for (int k = 0; k < indices; k++)
			{
				int index = ((ushort*)i)[k];
				Assert.InRange(index, 0, vertices - 1);
				float* f = (float*)((byte*)v + index * stride);
				Assert.InRange(f[3] * f[3] + f[4] * f[4] + f[5] * f[5], 0.99f, 1.01f);
				Assert.InRange(Math.Max(Math.Abs(f[0]), Math.Max(Math.Abs(f[1]), Math.Abs(f[2]))), 0f, 0.5001f);
			}
		}

		/// <summary>
		/// The cylinder writes its indices as 32-bit values: the buffer it asks for holds four bytes an index, and each
		/// triangle read back joins three distinct vertices of the mesh.
		/// </summary>
		[Fact]
		public unsafe void CylinderIndexBufferHoldsTheThirtyTwoBitIndicesWritten()
		{
			var renderer = Renderer();
			var ps = new GeoGenerator.CylinderPS(1, 1, 1, 0, 0, Bevels.None, 0, 360, VAlignmentX.Center, VAlignmentY.Center, VAlignmentZ.Center,
				10, 1, 1, 0, CylinderSubsets.All, TextureMode.Flat, ApertureCoverMode.Zero);
			var mesh = (VResMesh)GeoGenerator.CylinderRG.SINGLETON.GenerateResource(null, renderer.ResourceManager, null, ps, renderer.Device);

			int vertices, indices, subsets; IntPtr v, i, s;
			Assert.True(NativeRenderer.GetGeometry(mesh.Geometry.Handle, out vertices, out indices, out subsets, out v, out i, out s));
			Assert.True(indices > 0);
			long indexSize = (NativeRenderer.MemoryUsed(mesh.Geometry.Handle) - (long)vertices * NativeRenderer.GetGeometryStride(mesh.Geometry.Handle)
				- subsets * sizeof(Zalrafen.Kernel.Engine.GeometrySubset)) / indices;
			Assert.Equal(4, indexSize);
			for (int k = 0; k < indices; k += 3)
			{
				uint* t = (uint*)i + k;
				Assert.True(t[0] < vertices && t[1] < vertices && t[2] < vertices && t[0] != t[1] && t[1] != t[2] && t[0] != t[2], k + ": " + t[0] + " " + t[1] + " " + t[2]);
			}
		}
	}
}
