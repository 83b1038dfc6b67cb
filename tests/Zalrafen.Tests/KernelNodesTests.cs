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

		/// <summary>The external licence check ExternalLicense names below: it tells what it was asked with.</summary>
		public static int ExternalCheck(string vendor, string product, Version version, bool designMode, long? serial, char? drive, out string text)
		{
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
			scene.Phase_Validate(null, null);

			Assert.Equal(7, node.ResultValue);
			Assert.Equal("Vendor/Product without dongle", node.ResultString);
			Assert.Null(node.DongleInfo);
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
