/*
 * Builds kernel nodes in scenes, runs them through the test machine or a bare renderer, and checks
 * what they produce. LayeredScene starts the machine and gives a layered scene with one 3D layer;
 * the theory adds each node type to it, either as a layer or as a component linked under the 3D
 * layer's root, runs three frames and expects the node to be valid. Other tests round-trip scenes
 * through VBinaryFormatter, including a stream cut back to an older layout, import a glTF file,
 * pause the cluster clock, and watch scene events. ExternalCheck is the static method the
 * ExternalLicense test points its node at by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>Kernel nodes (blending, compositing, interaction, cluster, particle, Substance, mapping, movie and import nodes) as a scene runs them.</summary>
	public class KernelNodesTests
	{
		/// <summary>A layered scene with one 3D layer; nodes linked below its root are in the rendered tree.</summary>
		static VScene LayeredScene(out Layer3D layer)
		{
			// The machine is started before the scene is built, so every scene made here runs in a
			// started machine.
			TestMachine.Start();
			var scene = new VScene();
			LayerManager.MakeLayeredScene(scene);
			// AddLayer's result is cast back to Layer3D; this is the layer that callers put their
			// nodes into.
			layer = (Layer3D)LayerManager.AddLayer(scene.MainContainer, new Layer3D(scene, null));
			return scene;
		}

		[Theory]
		[InlineData(typeof(Blending))]
		[InlineData(typeof(CompositeVio))]
		[InlineData(typeof(InteractionRect))]
		[InlineData(typeof(VBezierSurface))]
		[InlineData(typeof(BookmarkJump))]
		[InlineData(typeof(ClusterEvent))]
		[InlineData(typeof(ClusterValue))]
		[InlineData(typeof(DrawTouchRay))]
		[InlineData(typeof(Zalrafen.Kernel.Particles.AnchorArrow))]
		[InlineData(typeof(ExternalLicense))]
		[InlineData(typeof(Zalrafen.ImageProc.SubstanceTexture))]
		[InlineData(typeof(Zalrafen.ImageProc.SubstanceMaterial))]
		[InlineData(typeof(LocalScene))]
		[InlineData(typeof(LayerPaint))]
		[InlineData(typeof(GeoAnimationRig))]
		[InlineData(typeof(GeometryImport))]
		public void NodeRunsFramesInAStartedMachine(Type type)
		{
			Layer3D layer;
			var scene = LayeredScene(out layer);
			// Every type in the theory needs a (scene, name) constructor, since Activator calls it
			// with exactly these two arguments.
			var node = (VComponent)Activator.CreateInstance(type, scene, "node");
			// Layers join the main container beside the 3D layer. Other nodes become components of
			// the 3D layer, and linkable ones are also linked into the root's first link list so
			// that they are part of the rendered tree.
			if (node is BaseLayer l)
				LayerManager.AddLayer(scene.MainContainer, l);
			else
			{
				layer.Components.Add(node);
				if (node is VLinkable linkable)
					((Layer3DRoot)layer.LayerRoot).LinkLists[0].LinkTo(linkable);
			}
			// Three frames give the node time to validate and render before its IsValid is read.
			TestMachine.RunFrames(scene, 3);
			Assert.True(node.IsValid);
		}

		/// <summary>A 2D layer's mapping group as the user picks it.</summary>
		static T SolidLayerMapping<T>(out VScene scene) where T : PgSolidMappingBase
		{
			Layer3D layer3d;
			scene = LayeredScene(out layer3d);
			var layer = (SolidLayer)LayerManager.AddLayer(scene.MainContainer, new SolidLayer(scene, null));
			// The private _Mapping field is the group property behind the layer's mapping choice.
			var mapping = (VGroupProperty<PgSolidMappingBase>)DesignerEditorsTests.Field(layer, "_Mapping");
			// SelectPreset switches the group to T and returns the new instance, as the user's
			// pick would.
			return mapping.SelectPreset<T>();
		}

		[Fact]
		public void TilesMappingKeepsItsVerticalShearThroughTheSceneFormat()
		{
			VScene scene;
			SolidLayerMapping<PgSolidMappingTiles>(out scene).ShearY = 30f;
			var stream = new MemoryStream();
			// Writer and reader both use the "Scene" format name.
			new Zalrafen.Kernel.IO.VBinaryFormatter("Scene").Serialize(stream, scene);
			stream.Position = 0;
			var back = (VScene)new Zalrafen.Kernel.IO.VBinaryFormatter("Scene").Deserialize(stream);
			// The layer is found by type because the deserialized scene holds new instances.
			Assert.Equal(30f, ((PgSolidMappingTiles)back.MainContainer.Components.OfType<SolidLayer>().Single().Mapping).ShearY);
		}

		[Fact]
		public void MovieTextureSavedBeforeTheMovieFieldsLoadsWithTheirDefaults()
		{
			var avi = new Zalrafen.Video.AVITexture(new VScene(), "avi") { Interlace = 2 };
			object file = DesignerEditorsTests.Field(avi, "_File");
			object interlace = DesignerEditorsTests.Field(avi, "_Interlace");
			var stream = new MemoryStream();
			var formatter = new Zalrafen.Kernel.IO.VBinaryFormatter("Scene");
			long version = -1, newer = -1;
			// SerializingObject fires as each object is written. version is the position one byte
			// before _File, the byte patched below. newer is where _Interlace starts, so every
			// byte from there on belongs to the newer fields.
			formatter.SerializingObject += (s, e) =>
			{
				if (e.Object == file) version = stream.Position - 1;
				if (e.Object == interlace) newer = stream.Position;
			};
			formatter.Serialize(stream, avi);

			// What version 6 wrote: the fields up to EndOfCue, then the object's and the stream's end
			// (the last 7 bytes).
			byte[] data = stream.ToArray();
			// This keeps everything before _Interlace and appends the last 7 bytes. For example,
			// with newer at 200 and 250 bytes in all, the result holds bytes 0–199 and then
			// 243–249.
			var old = data.Take((int)newer).Concat(data.Skip(data.Length - 7)).ToArray();
			// The byte before _File is overwritten with 6, so the reader takes the stream for that
			// older layout.
			old[version] = 6;
			var back = (Zalrafen.Video.AVITexture)new Zalrafen.Kernel.IO.VBinaryFormatter("Scene").Deserialize(new MemoryStream(old));

			// Interlace was saved as 2 but is missing from the shortened stream, so it must load
			// as 0.
			Assert.Equal(0, back.Interlace);
			Assert.Equal(0f, back.MovieFPS);
		}

		[Fact]
		public void ExtendedMappingAppliesItsUnderscanOnce()
		{
			VScene scene;
			var extended = SolidLayerMapping<PgSolidMappingExtended>(out scene);
			extended.Underscan = 50f;
			// The fit rectangle starts at 100 by 100; an Underscan of 50 is expected to leave a
			// width of 50.
			var layout = new LayoutEngine { fitRect = new Zalrafen.Kernel.Engine.FRect(0, 0, 100, 100) };
			extended.DoLayout(layout, 100, 100);
			Assert.Equal(50f, layout.fitRect.SizeX);
		}

		[Fact]
		public void CompositeVioGivesTenAddedInputsOfOneKindTenNames()
		{
			var vio = new CompositeVio(new VScene(), "vio");
			var model = (ICustomModel)vio;
			// The first item offered for property inputs is added ten times over, and every add
			// must succeed.
			object byteArray = model.GetAddItems(CustomModelTypes.PropertyInput)[0];
			IMember input, output;
			for (int i = 0; i < 10; i++)
				Assert.True(model.AddItem(byteArray, null, null, out input, out output));

			// Each added input shows up as a dynamic property, and the ten names must be distinct.
			var names = vio.Properties.OfType<VDynamicPropertyDescriptor>().Select(p => p.Name).ToList();
			Assert.Equal(10, names.Count);
			Assert.Equal(10, names.Distinct().Count());
		}

		// The Designer asks a node for its tooltip as the mouse passes over it, before any frame ran it.
		[Fact]
		public void RenderPassFilterNotYetRenderedTellsItIsAlwaysActive()
		{
			Assert.Equal("Always active", new RenderPassFilter(new VScene(), "filter").GetToolTip());
		}

		[Fact]
		public void DecayingDoesNotCountAPauseOfTheClusterClockAsElapsed()
		{
			var renderer = PrimitivesTests.Renderer();
			var scene = new VScene();
			// Attack 10 rises by 50 a second: one frame (1/50 s) moves it by 1.
			var decaying = new Decaying(scene, "decaying") { Attack = 10, Target1 = 1000 };
			renderer.Render(scene, new VRenderContext());
			float before = decaying.Value;
			Assert.True(before > 0);

			// While the clock is paused, the renders on either side of the half-second sleep must
			// leave the value unchanged.
			renderer.ClusterClock.TimerPause();
			renderer.Render(scene, new VRenderContext());
			System.Threading.Thread.Sleep(500);
			renderer.Render(scene, new VRenderContext());
			Assert.Equal(before, decaying.Value);
			renderer.ClusterClock.TimerContinue();
			// After the clock continues, one frame should add about 1 at this attack rate.
			renderer.Render(scene, new VRenderContext());

			// Half a second of pause counted would add 25.
			Assert.InRange(decaying.Value - before, 0.5f, 5f);
		}

		[Fact]
		public void RgbaToColorCarriesItsAlphaIntoTheColor()
		{
			var scene = new VScene();
			// Alpha 128 has to come through to the output Color's A.
			var rgba = new RGBA2Color(scene, "rgba") { A = 128 };
			PrimitivesTests.Renderer().Render(scene, new VRenderContext());
			Assert.Equal(128, rgba.Color.A);
		}

		[Fact]
		public void GltfSceneImportWritesTheMeshFileTheMaterialAndTheAnimationRig()
		{
			var renderer = TestMachine.Start();
			// The glTF file is read from the Import folder in the test output directory.
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Import", "skinned.gltf");
			var scene = new ImportGeometryScene().Import(renderer.UriManager, new Uri(file));
			// A test run imports as the node validates.
			for (int i = 0; i < 3; i++)
				renderer.Render(scene, new VRenderContext());
			renderer.SetCurrentRenderItems(renderer.CurrentRenderItems);

			Assert.IsType<PgMeshLoader>(scene.Components.OfType<GeoRenderer>().Single().GeometryProperty.Value);
			// The import writes the mesh below the project's design path; Single requires exactly
			// one such file.
			string meshFile = Directory.GetFiles(TestMachine.Project.ProjectDesignPath, "skinned.vzm", SearchOption.AllDirectories).Single();
			using (var doc = new Zalrafen.FileFormat.Document())
			{
				Assert.True(doc.Read(meshFile, Zalrafen.FileFormat.sObjectType.Geometry));
				var geometry = Zalrafen.Kernel.Engine.EngineApi.CreateGeometry();
				Assert.True(doc.CreateGeometry(geometry, doc.FindRootObject(Zalrafen.FileFormat.sObjectType.Geometry), true, Zalrafen.Kernel.Engine.BufferUpdatePattern.Static, false));
				int vertices, indices, subsets; IntPtr v, ix, s;
				Assert.True(Zalrafen.Kernel.Native.NativeRenderer.GetGeometry(geometry.Handle, out vertices, out indices, out subsets, out v, out ix, out s));
				Assert.Equal(3, vertices);
				Assert.Equal(3, indices);
				// Position, normal, four joints as bytes and four weights as floats.
				Assert.Equal(12 + 12 + 4 + 16, Zalrafen.Kernel.Native.NativeRenderer.GetGeometryStride(geometry.Handle));
				// The native geometry is destroyed inside the using block, before the document is
				// disposed.
				Zalrafen.Kernel.Engine.EngineApi.DestroyGeometry(geometry);
			}

			var material = scene.Components.OfType<MaterialV6>().Single().MaterialDefinition;
			// The imported base colour is compared as opaque red, by ARGB value.
			Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 0, 0).ToArgb(), ((PgLightingPhong)material.LightingModel).BaseColor.ToArgb());

			var rig = scene.Components.OfType<GeoAnimationRig>().Single();
			// The rig holds one slice named Wave whose maxT is 2.
			Assert.Equal(new[] { "Wave" }, rig.Slices.Select(sl => sl.Name));
			Assert.Equal(2f, rig.Slices[0].maxT);
		}

		/// <summary>A depth node with test and writing off, converted to a material, keeps both off.</summary>
		[Fact]
		public void ZFunctionResolvedToAMaterialKeepsDepthTestAndWriteOff()
		{
			var scene = new VScene();
			var z = new ZFunction(scene, "z") { Enabled = Zalrafen.Kernel.YesNo.No, Write = Zalrafen.Kernel.YesNo.No, Function = Zalrafen.Kernel.Engine.CompareFunc.Always };
			scene.MainContainer.Components.Add(z);
			int sort, nodes;
			// AutoResolve returns null here. The MaterialV6 read below is the one it put into the
			// main container, since the test added none itself.
			Assert.Null(((ILegacyComponentResolvable)z).AutoResolve(false, out sort, out nodes));

			var material = scene.MainContainer.Components.OfType<MaterialV6>().Single().MaterialDefinition;
			// The ZBuffer group's current value holds the Test and Write flags, read by
			// reflection.
			object zbuffer = ((VGroupProperty<PgZBufferBase>)DesignerEditorsTests.Field(material, "ZBuffer")).Value;
			Assert.False(((VBoolean)DesignerEditorsTests.Field(zbuffer, "Test")).Value);
			Assert.False(((VBoolean)DesignerEditorsTests.Field(zbuffer, "Write")).Value);
		}

		/// <summary>The external licence check ExternalLicense names below: it tells what it was asked with.</summary>
		public static int ExternalCheck(string vendor, string product, Version version, bool designMode, long? serial, char? drive, out string text)
		{
			// With both serial and drive null the text ends in " without dongle"; otherwise it
			// ends in " on ", the drive, ":" and the serial. The fixed 7 lets the test see its
			// result come back.
			text = vendor + "/" + product + (serial == null && drive == null ? " without dongle" : " on " + drive + ":" + serial);
			return 7;
		}

		[Fact]
		public void ExternalLicenseAsksTheNamedCheckWithNoDongleWhileNoDongleLicenceHolds()
		{
			var scene = new VScene();
			var node = new Zalrafen.Basics.ExternalLicense(scene, "licence")
			{
				Class = typeof(KernelNodesTests).FullName + "." + nameof(ExternalCheck) + ", " + typeof(KernelNodesTests).Assembly.GetName().Name,
				Vendor = "Vendor",
				Product = "Product",
			};
			// Validation is what runs the external check and fills the node's results.
			scene.Phase_Validate(null, null);

			Assert.Equal(7, node.ResultValue);
			Assert.Equal("Vendor/Product without dongle", node.ResultString);
			Assert.Null(node.DongleInfo);
		}

		[Fact]
		public void LocalSceneTellsWhenItsSceneStartsAndEnds()
		{
			var renderer = PrimitivesTests.Renderer();
			var scene = new VScene();
			new LocalScene(scene, "scene");
			var fired = new List<string>();
			// Event names are recorded in the order they fire.
			scene.EventFired += (item, ev, e) => fired.Add(ev.Name);

			renderer.Render(scene, new VRenderContext());
			renderer.Render(scene, new VRenderContext());
			// Two renders of the same scene give a single OnActivated.
			Assert.Equal(new[] { "OnActivated" }, fired);

			// Rendering a different scene, then generating the first scene's values, is what leads
			// to its OnDeactivated.
			renderer.Render(new VScene(), new VRenderContext());
			scene.Phase_GenerateValues(renderer, null);
			Assert.Equal(new[] { "OnActivated", "OnDeactivated" }, fired);
		}
	}
}
