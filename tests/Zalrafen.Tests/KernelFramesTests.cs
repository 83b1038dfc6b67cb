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

		// An expression that ends in a line comment with no newline after it.
		[Fact]
		public void ExpressionEndingInALineCommentComputes()
		{
			var scene = new VScene();
			var expr = new ExprFloatABCD(scene, "expr") { Expression = "A*2+1 // twice A, plus one", A = 3 };
			TestMachine.RunFrames(scene, 3);

			Assert.Equal(7f, expr.Result);
		}

		// A new Mover giving random values between 5 and 10, with a period longer than the test: its first frames
		// already give a value between its limits.
		[Fact]
		public void RandomMoverGivesAValueBetweenItsLimitsInItsFirstPeriod()
		{
			var scene = new VScene();
			var mover = new Mover(scene, "mover") { Mode = Mover.MoverMode.Relative, Function = Mover.MoveFunction.Random, Duration = 1000, Min = 5, Max = 10 };

			TestMachine.RunFrames(scene, 3);

			Assert.InRange(mover.Value, 5f, 10f);
		}

		// An animation with the Designer's default states (begin at 0, presented at 10), a node's property animated
		// from 0 to 100 between them, started once its scene is shown: showing the scene again keeps it playing.
		[Fact]
		public void AnimationStartedOnAShownScenePlays()
		{
			var scene = new VScene();
			var a = new Arrange(scene, "a");
			scene.MainContainer.Components.Add(a);
			var anim = new Animation(scene, "anim");
			scene.MainContainer.Components.Add(anim);
			var states = new[] { StateType.BeginDefault, StateType.PresentedDefault, StateType.EndDefault };
			for (int i = 0; i < states.Length; i++)
				anim.Logic.States.Add(anim.Slices[0], i * 10.0, 0.0, false, false).State.StateType = states[i];
			anim.Logic.Connections.Find(anim.Slices[0], 0.1).ConnectionType = StateConnectionType.In;
			var vpd = (VPropertyDescriptor)TypeDescriptor.GetProperties(a)["ChainOffsetX"];
			new BindToSourceHelper(new DragDropProperty(new[] { vpd }, new object[] { a }, false), null, null).BindToAnimation(anim);
			var keys = anim.Slices[0][(ChannelBase)anim.Channels.Cast<object>().Single()];
			((SplineKeyFrameBase)keys.GetOrCreateKeyFrame(0)).ValueY = 0;
			((SplineKeyFrameBase)keys.GetOrCreateKeyFrame(10)).ValueY = 100;
			TestMachine.RunFrames(scene, 1);
			IAnimation played = anim;
			Assert.True(played.Next());

			for (int i = 0; i < 100 && a.ChainOffsetX == 0; i++)
			{
				System.Threading.Thread.Sleep(5);
				TestMachine.RunFrames(scene, 1);
			}

			Assert.InRange(a.ChainOffsetX, 0.001f, 100f);
		}

		// A transition of 10 played at speed 10 by an animation at a global speed of 200 is announced, as it targets
		// the end state, to last half a second.
		[Fact]
		public void TransitionAtDoubleGlobalSpeedIsAnnouncedWithHalfItsDuration()
		{
			var scene = new VScene();
			var anim = new Animation(scene, "anim");
			scene.MainContainer.Components.Add(anim);
			anim.Logic.States.Add(anim.Slices[0], 0.0, 0.0, false, false).State.StateType = StateType.BeginDefault;
			anim.Logic.States.Add(anim.Slices[0], 10.0, 0.0, false, false).State.StateType = StateType.EndDefault;
			anim.GlobalSpeed = 200;
			double duration = 0;
			anim.EndTargeted += (s, e) => duration = e.Duration;

			((IAnimation)anim).StartPlaying(anim.Logic.Connections.Find(anim.Slices[0], 5.0), false, 10);

			Assert.Equal(0.5, duration, 6);
		}

		// A state mark moved on its slice tells its listeners once.
		[Fact]
		public void MovingAStateMarkTellsOnce()
		{
			var anim = new Animation(new VScene(), "anim");
			StateMark mark = anim.Logic.States.Add(anim.Slices[0], 0.0, 0.0, false, false);
			int told = 0;
			mark.PositionChanged += (s, e) => told++;
			mark.Position = 5;
			Assert.Equal(1, told);
		}

		// A timeline control validated once is valid: its validation sets the same (no) slice again, which asks for no
		// further pass.
		[Fact]
		public void TimelineControlIsValidAfterItsValidation()
		{
			var control = new TimelineControl(new VScene(), "control");
			control.Validate(null, null);
			Assert.True(control.IsValid);
		}

		// Clearing an animation's time marks removes them all.
		[Fact]
		public void AnimationTimeMarksClear()
		{
			var anim = new Animation(new VScene(), "anim");
			anim.Logic.TimeMarks.Add(new TimeMark(anim.Slices[0], 1.0));
			anim.Logic.TimeMarks.Clear();
			Assert.Empty(anim.Logic.TimeMarks);
		}
	}
}
