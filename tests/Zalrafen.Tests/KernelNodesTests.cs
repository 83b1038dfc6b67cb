using System;
using System.Collections.Generic;
using Xunit;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The kernel nodes that came into the build with issue 26, as a scene runs them.</summary>
	public class KernelNodesTests
	{
		static VRenderer Renderer()
		{
			var renderer = new VRenderer();
			renderer.Initialize(false, null, false, false, false, true);
			return renderer;
		}

		[Fact]
		public void LocalSceneTellsWhenItsSceneStartsAndEnds()
		{
			var renderer = Renderer();
			var scene = new VScene();
			new LocalScene(scene, "scene");
			var fired = new List<string>();
			scene.EventFired += (item, ev, e) => fired.Add(ev.Name);

			renderer.Render(scene, new VRenderContext());
			renderer.Render(scene, new VRenderContext());
			Assert.Equal(new[] { "OnActivated" }, fired);

			renderer.Render(new VScene(), new VRenderContext());
			scene.Phase_GenerateValues(renderer, null);
			Assert.Equal(new[] { "OnActivated", "OnDeactivated" }, fired);
		}
	}
}
