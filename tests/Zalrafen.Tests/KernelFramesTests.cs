using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Designer;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The machine's frames: each signals its end; a scene shown on the layout's port runs its expressions and animations.</summary>
	public class KernelFramesTests
	{
		[Fact]
		public void EachRenderedFrameSignalsItsEnd()
		{
			TestMachine.RunFrames(new VScene(), 1);
			object machine = typeof(MachineManager).GetField("__LocalInternal", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			FieldInfo ended = machine.GetType().GetField("VirtualFrameCounter", BindingFlags.NonPublic | BindingFlags.Instance);
			int before = (int)ended.GetValue(machine);

			TestMachine.Renderer.Render();

			Assert.Equal(before + 1, (int)ended.GetValue(machine));
		}
	}
}
