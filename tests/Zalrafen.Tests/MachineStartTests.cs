/*
 * Starts the machine as the Presenter does, checks that it runs in Player mode, and renders a
 * scene frame by frame. On each frame the bound size must reach the cube, and the cluster counter
 * must count each frame.
 */
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Fonts;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The machine start as the Presenter's (TestMachine) and the render loop over a scene.</summary>
	public class MachineStartTests
	{
		[Fact]
		public void PresenterMachineRendersACubeATextAndTheBoundSize()
		{
			var renderer = TestMachine.Start();
			Assert.Equal(Zalrafen.Remoting4.MachineMode.Player, MachineManager.Local.Mode);

			var scene = new VScene();
			var cube = new VCube(scene, "cube");
			new RenderTextureText(scene, "text");
			var size = new FloatValue(scene, "size");
			VBinding.BindProperty(size, "Value", cube, "SizeX");
			ulong before = renderer.ClusterFrameCounter;
			for (int i = 1; i <= 10; i++)
			{
				// For example, at i = 4 the value 2.0 must reach cube.SizeX after that single
				// frame.
				size.Value = i * 0.5f;
				TestMachine.RunFrames(scene, 1);
				Assert.Equal(i * 0.5f, cube.SizeX);
			}
			Assert.Equal(before + 10, renderer.ClusterFrameCounter);
		}
	}
}
