using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SlimDX.Direct3D9;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Import;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The Designer's project jobs as its menu handlers run them: new project, new scene, exports, model import, repositories.</summary>
	public class DesignerProjectTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "zalrafen-designer-" + Guid.NewGuid().ToString("N"));

		public DesignerProjectTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		/// <summary>
		/// The scene document's Import Geometry, past its file and options dialogs: the X importer with its default options.
		/// The cube's frame moves it up by 2.
		/// </summary>
		[Fact]
		public void XCubeImportsWithItsEightCorners()
		{
			var pf = new ProjectFile("Import");
			pf.Initialize(dir);
			var device = new Device(new Direct3D(), 0, DeviceType.Hardware, IntPtr.Zero, CreateFlags.SoftwareVertexProcessing, new PresentParameters());
			var scene = new VScene();
			IImporter importer = new XImporter();
			Assert.True(importer.Import(device, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Import", "cube.x"), pf.UriManager, scene.MainContainer, null, null));

			VMesh mesh = scene.Components.OfType<VMesh>().Single();
			Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0), scene.Components.OfType<SetMaterial>().Single().Diffuse);
			var corners = new HashSet<string>();
			int version, vertices, indices, subsets;
			IntPtr v, i, s;
			using (Stream file = pf.UriManager.GetReadStream(mesh.File))
			{
				var geometry = Zalrafen.Kernel.Gfx.VEncapsulatedMesh.LoadV5(file, out version, true);
				Assert.True(Zalrafen.Kernel.Native.RimeRenderer.GetGeometry(geometry.Handle, out vertices, out indices, out subsets, out v, out i, out s));
				int stride = Zalrafen.Kernel.Native.RimeRenderer.GetGeometryStride(geometry.Handle);
				for (int k = 0; k < vertices; k++)
				{
					var p = new float[3];
					Marshal.Copy(v + k * stride, p, 0, 3);
					corners.Add(string.Join(" ", p));
				}
			}
			Assert.Equal(36, indices);
			Assert.Equal(new[] { "-1 1 -1", "-1 1 1", "-1 3 -1", "-1 3 1", "1 1 -1", "1 1 1", "1 3 -1", "1 3 1" }, corners.OrderBy(c => c, StringComparer.Ordinal));
		}
	}
}
