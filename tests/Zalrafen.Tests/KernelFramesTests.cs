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

		[Fact]
		public void ExpressionComputesFromTheCounterFeedingIt()
		{
			var scene = new VScene();
			var counter = new LogicCounter(scene, "counter");
			var expr = new ExprFloatABCD(scene, "expr") { Expression = "A*2+1" };
			VBinding.BindProperty(counter, "Value", expr, "A");
			TestMachine.RunFrames(scene, 1);
			counter.GetMethods().Single(m => m.Name == "Autorun").Invoke(this, EventArgs.Empty);

			TestMachine.RunFrames(scene, 3);

			Assert.InRange(counter.Value, 1, 9);
			Assert.Equal(counter.Value * 2 + 1, expr.Result);
		}
	}
}
