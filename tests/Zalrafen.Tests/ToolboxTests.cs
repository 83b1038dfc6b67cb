using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Designer;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Native;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The Designer's toolbox, filled from the node metadata, and the nodes' member tables.</summary>
	public class ToolboxTests
	{
		/// <summary>The toolbox as Mainform makes it: handed to VDesigner, filled when the configuration changes.</summary>
		internal static VToolBox CreateToolBox()
		{
			var toolBox = new VToolBox();
			VDesigner.SetToolBox(toolBox);
			EventHandler initialize = (s, e) => toolBox.Initialize();
			VDesigner.ConfigChanged += initialize;
			try
			{
				VDesigner.SetConfig(new DesignerConfig());
			}
			finally
			{
				VDesigner.ConfigChanged -= initialize;
			}
			return toolBox;
		}

		[Fact]
		public void ToolboxOffersEveryNodeTypeUnderItsMetadataCategory()
		{
			var toolBox = CreateToolBox();
			var offered = toolBox.GetAllItems().Select(i => i.ItemType).ToList();
			var nodeTypes = typeof(VComponent).Assembly.GetTypes().Where(t => typeof(VComponent).IsAssignableFrom(t) && !t.IsAbstract
				&& t.GetConstructor(new[] { typeof(VSite), typeof(string) }) != null);
			Assert.Empty(nodeTypes.Except(offered));

			var pages = (Hashtable)typeof(VToolBox).GetField("pages", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(toolBox);
			var texture = (VToolBox.TBListView)((System.Windows.Forms.Control)pages["Texture"]).Controls[0];
			var setTexture = texture.Items.Cast<object>().OfType<VToolBox.TBItem>().Single(i => i.ItemType == typeof(Zalrafen.ImageProc.SetTexture));
			Assert.Equal("Texture", setTexture.Text);
			Assert.True(setTexture.HasChildren);
			Assert.Equal("Gradient Rectangle", VToolBox.GetItemName(new VGradientRectangle(null, "g")));

			var check = typeof(Zalrafen.Kernel.MetaData.MetaDataManager).GetMethod("RunConsistencyCheck", BindingFlags.Static | BindingFlags.NonPublic);
			Assert.DoesNotContain(((System.Collections.Generic.IEnumerable<string>)check.Invoke(null, new object[] { true })), i => i.Contains("MISSING") || i.Contains("NO ENTRY"));
		}

		/// <summary>
		/// Nodes the toolbox creates, linked under the scene's root, run frames in the machine, save and reload:
		/// the lights (each draws its own gizmo), nodes whose custom verbs the Designer doesn't hold (Camera, the
		/// lights), and the touch and NDI nodes that need their members back after a load, GeoProvider (reads the
		/// shape its property group makes); the effect, mirror and cube map nodes, which replay the scene; Mask3DSet,
		/// which hands its world on.
		/// </summary>
		[Theory]
		[InlineData(typeof(Camera), typeof(GeoProvider), typeof(PointLight), typeof(DirectionalLight), typeof(SpotLight), typeof(GestureTouchGrab),
			typeof(TouchLayerRootBase), typeof(InteractiveWebBrowser), typeof(Zalrafen.ImageProc.NDISourceList))]
		[InlineData(typeof(EffectNode), typeof(MirrorNode), typeof(RenderCubemap))]
		[InlineData(typeof(Mask3DSet))]
		public void NodesTheToolboxCreatesRunSaveAndReload(params Type[] types)
		{
			var toolBox = CreateToolBox();
			var scene = new VScene();
			foreach (var t in types)
			{
				var node = toolBox.CreateInstance(Guid.Empty, t, scene.MainContainer, "");
				Assert.IsType(t, node);
				if (node is VLinkable linkable)
					((VLinkable)scene.MainContainer.Root).LinkLists[0].LinkTo(linkable);
			}
			TestMachine.RunFrames(scene, 2);

			var stream = new MemoryStream();
			new VBinaryFormatter("Scene").Serialize(stream, scene);
			stream.Position = 0;
			var back = (VScene)new VBinaryFormatter("Scene").Deserialize(stream);
			TestMachine.RunFrames(back, 2);
			Assert.Equal(types, back.MainContainer.Components.Cast<VComponent>().Select(c => c.GetType()).Where(types.Contains));
			Assert.All(back.MainContainer.Components.Cast<VComponent>(), c => Assert.True(c.IsValid, c.Name));
		}

		/// <summary>
		/// The mesh nodes the toolbox creates, linked under the scene's root, fill the renderer's buffers as their formats
		/// size them: read back with the renderer's vertex stride and index size, each triangle joins three vertices of the
		/// mesh and the vertices lie in the node's box.
		/// </summary>
		[Fact]
		public unsafe void MeshNodesTheToolboxCreatesFillTheRenderersBuffersAsTheirFormatsSizeThem()
		{
			var toolBox = CreateToolBox();
			var scene = new VScene();
			var nodes = new[] { typeof(VGradientRectangle), typeof(VLineChart), typeof(VChart) }
				.Select(t => (VMeshBase)toolBox.CreateInstance(Guid.Empty, t, scene.MainContainer, "")).ToList();
			// A Geometry node whose shape is chosen as a circle in its Geometry group.
			var circle = (GeoRenderer)toolBox.CreateInstance(Guid.Empty, typeof(GeoRenderer), scene.MainContainer, "");
			((VGroupProperty<PgGeometryBase>)typeof(GeoRenderer).GetField("Geometry", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(circle)).SelectPreset<PgCircle>();
			nodes.Add(circle);
			foreach (var node in nodes)
				((VLinkable)scene.MainContainer.Root).LinkLists[0].LinkTo(node);
			TestMachine.RunFrames(scene, 2);

			foreach (var node in nodes)
			{
				var mesh = (VResMesh)typeof(VMeshBase).GetField("geometry", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(node);
				int vertices, indices, subsets; IntPtr v, ix, s;
				Assert.True(NativeRenderer.GetGeometry(mesh.Geometry.Handle, out vertices, out indices, out subsets, out v, out ix, out s));
				int stride = NativeRenderer.GetGeometryStride(mesh.Geometry.Handle);
				long indexSize = (NativeRenderer.MemoryUsed(mesh.Geometry.Handle) - (long)vertices * stride - subsets * sizeof(GeometrySubset)) / indices;
				var subset = *(GeometrySubset*)s;
				for (int i = subset.IndexFirst; i < subset.IndexFirst + subset.IndexCount; i += 3)
				{
					var triangle = new int[3];
					for (int n = 0; n < 3; n++) triangle[n] = indexSize == 2 ? ((ushort*)ix)[i + n] : (int)((uint*)ix)[i + n];
					Assert.True(triangle.Distinct().Count() == 3 && triangle.All(n => n < vertices), node.Name + ": " + string.Join(" ", triangle));
				}
				Zalrafen.Kernel.Engine.Vector3 min, max;
				SlimDX.Vector3 boxMin, boxMax;
				Assert.True(mesh.GetBoundingBox(out boxMin, out boxMax));
				Assert.True(mesh.Geometry.CalcBoundingBox(-1, out min, out max));
				Assert.True(min.x >= boxMin.X - 1e-3f && min.y >= boxMin.Y - 1e-3f && min.z >= boxMin.Z - 1e-3f
					&& max.x <= boxMax.X + 1e-3f && max.y <= boxMax.Y + 1e-3f && max.z <= boxMax.Z + 1e-3f, node.Name);
			}
		}

		[Fact]
		public void NodesBuildTheirOrdinaryMembersWithLimitsInThePropertysType()
		{
			var members = typeof(VComponent).Assembly.GetType("Zalrafen.Kernel.CModel.OrdinaryMembers`1");
			foreach (var t in typeof(VComponent).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition
				&& (typeof(VComponent).IsAssignableFrom(t) || typeof(PropertyGroup).IsAssignableFrom(t))))
				members.MakeGenericType(t).GetField("allmembers", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

			var scene = new VScene();
			var eval = new EvalPath(scene, "eval");
			var position = eval.Properties["Position"];
			var limits = (MinMaxAttribute)position.Attributes[typeof(MinMaxAttribute)];
			Assert.Equal(0f, limits.Min);
			Assert.Equal(100f, limits.Max);
			position.SetValue(eval, 25f);

			var stream = new MemoryStream();
			new VBinaryFormatter("Scene").Serialize(stream, scene);
			stream.Position = 0;
			var back = (VScene)new VBinaryFormatter("Scene").Deserialize(stream);
			var eval2 = back.Components["eval"];
			Assert.Equal(25f, eval2.Properties["Position"].GetValue(eval2));
		}
	}
}
