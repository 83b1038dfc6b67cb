using System;
using System.IO;
using SlimDX;
using SlimDX.Direct3D9;
using Xunit;
using Zalrafen.Import;
using Zalrafen.Import.OBJ;
using Zalrafen.Import.RTG;
using Zalrafen.Import._3DS;

namespace Zalrafen.Tests
{
	/// <summary>The Designer's geometry importers read small files written for the tests (Import folder).</summary>
	public class ImportTests
	{
		internal static string File(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Import", name);
		}

		/// <summary>The device the machine's renderer made, which the scene document's Import Geometry hands the importers.</summary>
		internal static Device NewDevice()
		{
			return TestMachine.Start().Device.Device;
		}

		private static Vector3 Position(Mesh mesh, int vertex)
		{
			DataStream s = mesh.LockVertexBuffer(LockFlags.ReadOnly);
			try
			{
				s.Position = vertex * mesh.BytesPerVertex;
				return s.Read<Vector3>();
			}
			finally { mesh.UnlockVertexBuffer(); }
		}

		[Fact]
		public void ObjQuadBecomesTwoTriangles()
		{
			var loader = new OBJLoader(NewDevice(), File("quad.obj"));
			Mesh mesh = loader.Create(OBJSubMeshGrouping.Simple, FlipCoordinates.Default, FlipTextureCoordinates.Default, FaceCreationMode.CounterClockwise, false, false);

			Assert.Equal(2, mesh.FaceCount);
			Assert.Equal(4, mesh.VertexCount);
			float maxX = 0, maxY = 0;
			for (int i = 0; i < mesh.VertexCount; i++)
			{
				Vector3 p = Position(mesh, i);
				maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
			}
			Assert.Equal(1f, maxX);
			Assert.Equal(1f, maxY);
		}

		/// <summary>An OBJ face may count its corners back from the last vertex read (-1 is the last).</summary>
		[Fact]
		public void ObjFaceWithRelativeIndicesUsesTheLastVertices()
		{
			var loader = new OBJLoader(NewDevice(), File("relative.obj"));
			Mesh mesh = loader.Create(OBJSubMeshGrouping.Simple, FlipCoordinates.Default, FlipTextureCoordinates.Default, FaceCreationMode.CounterClockwise, false, false);

			Assert.Equal(2, mesh.FaceCount);
			Assert.Equal(4, mesh.VertexCount);
			for (int i = 0; i < mesh.VertexCount; i++)
				Assert.True(Position(mesh, i).X <= 1f);
		}

		/// <summary>A material line as the file's very last line ends the loading like any other line.</summary>
		[Fact]
		public void ObjEndingInAMaterialLineFinishesLoading()
		{
			Device device = NewDevice();
			Mesh mesh = null;
			var load = System.Threading.Tasks.Task.Run(() => mesh = new OBJLoader(device, File("usemtl-last.obj")).Create(OBJSubMeshGrouping.Simple, FlipCoordinates.Default, FlipTextureCoordinates.Default, FaceCreationMode.CounterClockwise, false, false));

			Assert.True(load.Wait(TimeSpan.FromSeconds(30)), "the loading never ends");
			Assert.Equal(1, mesh.FaceCount);
		}

		/// <summary>An MTL transparency (Tr) is the opacity taken from 1: Tr 0 leaves the material opaque.</summary>
		[Fact]
		public void ObjMaterialWithTransparencyZeroStaysOpaque()
		{
			var loader = new OBJLoader(NewDevice(), File("opaque.obj"));
			loader.Create(OBJSubMeshGrouping.ByMaterial, FlipCoordinates.Default, FlipTextureCoordinates.Default, FaceCreationMode.CounterClockwise, false, false);

			Assert.Equal(1f, loader.ExtMaterials[0].MaterialD3D.Diffuse.Alpha);
		}

		[Fact]
		public void ImportedMeshFileLoadsAsEngineGeometry()
		{
			Mesh mesh = new OBJLoader(NewDevice(), File("quad.obj")).Create(OBJSubMeshGrouping.Simple, FlipCoordinates.Default, FlipTextureCoordinates.Default, FaceCreationMode.CounterClockwise, false, false);
			var file = new MemoryStream();
			Zalrafen.Kernel.Gfx.VEncapsulatedMesh.Save(file, mesh);
			file.Position = 0;
			int version;
			var geometry = Zalrafen.Kernel.Gfx.VEncapsulatedMesh.LoadV5(file, out version, true);

			int vertices, indices, subsets;
			IntPtr v, i, s;
			Assert.True(Zalrafen.Kernel.Native.NativeRenderer.GetGeometry(geometry.Handle, out vertices, out indices, out subsets, out v, out i, out s));
			Assert.Equal(4, vertices);
			Assert.Equal(6, indices);
		}

		/// <summary>An X file loaded as a single mesh still gets its texture names resolved against its folder.</summary>
		[Fact]
		public void XSingleMeshResolvesTextureNamesAgainstItsFolder()
		{
			var loader = new XLoader(NewDevice(), File("cube.x"));
			loader.GetMesh(true, XSubMeshGrouping.ByMaterial, true, false);

			Assert.Equal(File("cube.png"), loader.GetExtendedMaterials()[0].TextureFileName);
		}

		[Fact]
		public void ThreeDsTriangleWithItsKeyframerNode()
		{
			var loader = new _3DSLoader(NewDevice(), File("tri.3ds"));
			Mesh mesh = loader.Create(SubMeshGrouping.ByObjectGroup, FlipCoordinates.Default, FlipTextureCoordinates.Default, FaceCreationMode.CounterClockwise, false, 45f, false, false);

			Assert.Equal(1, mesh.FaceCount);
			Assert.Equal(3, mesh.VertexCount);
			// The object node of the keyframer data (KFDATA) names the one top-level group.
			Assert.Equal("tri", loader.GroupHierarchy.Groups[0].GroupName);
		}

		[Fact]
		public void RtgTriangleTurnsToLeftHandedZ()
		{
			var loader = new RTGLoader(NewDevice(), File("tri.rtg"));
			Mesh mesh = loader.Create(SubMeshGrouping.Simple, FlipCoordinates.Default, FlipTextureCoordinates.Default, FaceCreationMode.CounterClockwise, false, false, true, false);

			Assert.Equal(1, mesh.FaceCount);
			Assert.Equal(3, mesh.VertexCount);
			// The file's right-handed z = 1 is read as -1.
			Assert.Equal(-1f, Position(mesh, 0).Z);
		}

		/// <summary>
		/// A COLLADA camera given one field of view (or one magnification) and the aspect ratio, xfov / yfov (xmag / ymag):
		/// the other is worked out from that ratio.
		/// </summary>
		[Fact]
		public void ColladaCameraWithOneFieldOfViewTakesTheOtherFromTheAspectRatio()
		{
			string path = Path.Combine(Path.GetTempPath(), "zalrafen-camera-" + Guid.NewGuid().ToString("N") + ".dae");
			System.IO.File.WriteAllText(path, "<COLLADA xmlns='http://www.collada.org/2005/11/COLLADASchema' version='1.4.1'><library_cameras>"
				+ "<camera id='persp'><optics><technique_common><perspective><yfov>40</yfov><aspect_ratio>1.5</aspect_ratio><znear>1</znear><zfar>100</zfar></perspective></technique_common></optics></camera>"
				+ "<camera id='top'><optics><technique_common><orthographic><ymag>10</ymag><aspect_ratio>2</aspect_ratio><znear>1</znear><zfar>100</zfar></orthographic></technique_common></optics></camera>"
				+ "</library_cameras><library_visual_scenes><visual_scene id='scene'><node id='a'><instance_camera url='#persp'/></node><node id='b'><instance_camera url='#top'/></node>"
				+ "</visual_scene></library_visual_scenes></COLLADA>");
			try
			{
				var loader = new Zalrafen.Import.COLLADA.COLLADALoader(NewDevice(), path);
				loader.Create(new Zalrafen.Import.COLLADA.COLLADAImporter.ColladaOptions { CameraImport = true, Grouping = SubMeshGrouping.ByObjectGroup });

				Assert.Equal(60f, ((CameraParameter)loader.Cameras[0]).FovX);
				Assert.Equal(20f, ((CameraParameter)loader.Cameras[1]).SizeX);
			}
			finally { System.IO.File.Delete(path); }
		}

		/// <summary>COLLADA keys keep their interpolation: step holds the value, linear runs straight, bezier is smooth.</summary>
		[Fact]
		public void ColladaKeyInterpolationKeepsItsMode()
		{
			Assert.Equal(Zalrafen.Kernel.Animation.SplineInterpolationMode.Const, ImportedKeyFrame.GetSplineInterpolationCollada("STEP"));
			Assert.Equal(Zalrafen.Kernel.Animation.SplineInterpolationMode.Linear, ImportedKeyFrame.GetSplineInterpolationCollada("linear"));
			Assert.Equal(Zalrafen.Kernel.Animation.SplineInterpolationMode.Bezier, ImportedKeyFrame.GetSplineInterpolationCollada("bezier"));
		}
	}
}
