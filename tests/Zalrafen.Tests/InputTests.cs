using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zalrafen.Config;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Sys;
using Zalrafen.OSC;

namespace Zalrafen.Tests
{
    /// <summary>
    /// A bare local machine (its machine config, one pipe) in place of the one the machine
    /// manager's start makes, which needs the native engine. Disposing removes it.
    /// </summary>
    sealed class BareLocalMachine : IDisposable
    {
        static readonly FieldInfo Slot = typeof(MachineManager).GetField("__LocalInternal", BindingFlags.NonPublic | BindingFlags.Static);

        public BareLocalMachine(MachineConfigFile config, bool withOptions = false)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            Type internalType = typeof(MachineManager).Assembly.GetType("Zalrafen.Kernel.Sys.MachineManagerInternal");
            object local = FormatterServices.GetUninitializedObject(internalType);
            GC.SuppressFinalize(local);
            internalType.GetField("mcf", flags).SetValue(local, config);
            internalType.GetField("vcf", flags).SetValue(local, new ZalrafenConfigFile());
            internalType.GetField("pipes", flags).SetValue(local, Array.CreateInstance(internalType.GetNestedType("MachinePipe", BindingFlags.NonPublic), 1));
            if (withOptions)
            {
                // The live options at their defaults (no render flags); making them for real needs the machine's start.
                object options = FormatterServices.GetUninitializedObject(internalType.GetNestedType("OptionManager", BindingFlags.NonPublic));
                GC.SuppressFinalize(options);
                internalType.GetField("_options", flags).SetValue(local, options);
            }
            previous = Slot.GetValue(null);
            Slot.SetValue(null, local);
        }

        // The test process's started machine (TestMachine), if any, comes back.
        readonly object previous;

        public void Dispose() => Slot.SetValue(null, previous);
    }

    /// <summary>
    /// Input as the renderer joins it: its VInputManager, made from the machine config's
    /// interaction settings, polls the input sources each frame and plays what is due out to its
    /// listeners and virtual devices.
    /// </summary>
    public class InputTests
    {
        // The renderer's device, then its input manager on the render output control, as the renderer's start makes them.
        static (VRenderer, VInputManager, TestControl) RenderOutput()
        {
            var renderer = PrimitivesTests.Renderer();
            renderer.Device.RenderWindowSize = new Size(200, 100);
            var input = new VInputManager();
            var control = new TestControl();
            input.RegisterRenderOutputControl(control, null, false);
            return (renderer, input, control);
        }

        // Runs the renderer's input step until an atom that matches comes out (or two seconds pass).
        static List<EventAtom> Frames(VInputManager input, VRenderer renderer, List<EventAtom> log, Func<EventAtom, bool> until)
        {
            for (int i = 0; i < 100 && !log.Any(until); i++)
            {
                input.ProcessInput(renderer, null, 0);
                Thread.Sleep(20);
            }
            var got = log.ToList();
            log.Clear();
            return got;
        }

        static OscElement Cur(params object[] args) => new OscElement("/tuio/2Dcur", args);

        [Fact]
        public void Tuio_cursors_sent_to_the_configured_port_arrive_as_touches()
        {
            var config = MachineConfigFile.CreateDefault();
            config.Interaction.TUIO.Enabled = true;
            config.Interaction.TUIO.Port = TestMachine.FreeUdpPort();
            config.Interaction.TUIO.TouchGroups = 2;
            using (new BareLocalMachine(config, true))
            using (var tracker = new UdpWriter("127.0.0.1", config.Interaction.TUIO.Port))
            {
                var (renderer, input, _) = RenderOutput();
                var log = new List<EventAtom>();
                input.InputEvent += a => log.Add(a);

                tracker.SendBundle(new OscBundle(1, Cur("alive", 5), Cur("set", 5, 0.25f, 0.5f, 0f, 0f, 0f), Cur("fseq", 1)));
                var add = Assert.IsType<EventAtomTouch>(Assert.Single(Frames(input, renderer, log, a => a.ID == "TouchAdd")));
                Assert.Equal(DeviceTypes.Touch, add.DeviceType);
                Assert.Equal(2, add.TouchGroups);
                Assert.Equal(Touch.TouchType.Cursor, add.TouchType);
                Assert.Equal("5", add.TouchID);
                Assert.Equal(0.25f, add.X);
                Assert.Equal(0.5f, add.Y);

                // A second cursor comes while the first moves; a frame without "set" changes nothing.
                tracker.SendBundle(new OscBundle(1, Cur("alive", 5, 6), Cur("set", 5, 0.75f, 0.5f, 0f, 0f, 0f), Cur("set", 6, 0.1f, 0.2f, 0f, 0f, 0f), Cur("fseq", 2)));
                tracker.SendBundle(new OscBundle(1, Cur("alive", 5, 6), Cur("fseq", 3)));
                var moved = Frames(input, renderer, log, a => a.ID == "TouchAdd").Cast<EventAtomTouch>().ToList();
                Assert.Equal(new[] { "TouchMove 5 0.75", "TouchAdd 6 0.1" }, moved.Select(t => t.ID + " " + t.TouchID + " " + t.X.ToString(System.Globalization.CultureInfo.InvariantCulture)));

                tracker.SendBundle(new OscBundle(1, Cur("alive", 6), Cur("fseq", 4)));
                var removed = Assert.IsType<EventAtomTouch>(Assert.Single(Frames(input, renderer, log, a => a.ID == "TouchRemove")));
                Assert.Equal("5", removed.TouchID);
                Assert.Equal(0.75f, removed.X);

                var tuio = (InputTUIO)typeof(VInputManager).GetField("inputTUIO", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(input);
                Assert.True(tuio.ConnectedToPort);
                Assert.True(tuio.HasActivity);
                input.Dispose();
                Assert.False(tuio.ConnectedToPort);
            }
        }

        class TestControl : Control
        {
            public void Down(int x, int y, MouseButtons b) => OnMouseDown(new MouseEventArgs(b, 1, x, y, 0));
            public void Move(int x, int y) => OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
            public void Up(int x, int y, MouseButtons b) => OnMouseUp(new MouseEventArgs(b, 1, x, y, 0));
            public void Key(Keys k) => OnKeyDown(new KeyEventArgs(k));
        }

        // "Generate touches for mouse": while a button is down over the render output control the mouse
        // is a touch of that button's touch groups, at its position normalized to the render area.
        [Fact]
        public void Mouse_buttons_over_the_render_output_become_touches_of_their_touch_groups()
        {
            var config = MachineConfigFile.CreateDefault();
            config.Interaction.General.GenerateTouchForMouse = true;
            config.Interaction.General.TouchGroupsLeft = 2;
            config.Interaction.General.TouchGroupsRight = 4;
            using (new BareLocalMachine(config, true))
            {
                var (renderer, input, control) = RenderOutput();
                var log = new List<EventAtom>();
                input.InputEvent += a => { if (a is EventAtomTouch) log.Add(a); };

                control.Move(50, 10);
                control.Down(100, 50, MouseButtons.Right);
                var down = Assert.IsType<EventAtomTouch>(Assert.Single(Frames(input, renderer, log, a => true)));
                Assert.Equal("TouchAdd", down.ID);
                Assert.Equal(4, down.TouchGroups);
                Assert.Equal(0.5f, down.X);
                Assert.Equal(0.5f, down.Y);

                control.Up(200, 100, MouseButtons.Right);
                control.Move(20, 10);   // after the release: no touch
                var up = Frames(input, renderer, log, a => a.ID == "TouchRemove").Cast<EventAtomTouch>().ToList();
                Assert.Equal(new[] { "TouchMove", "TouchRemove" }, up.Select(t => t.ID));
                Assert.Equal(1.0f, up[1].X);
                input.Dispose();
            }
        }

        // Broadcast input without a cluster group: the server sends its bundles as OSC over UDP to a
        // client on the same port of this machine, which plays them out.
        [Fact]
        public void Broadcast_input_reaches_the_listeners_over_UDP()
        {
            var config = MachineConfigFile.CreateDefault();
            config.Interaction.Network.BroadcastInputStreamEnabled = true;
            config.Interaction.Network.BroadcastPort = TestMachine.FreeUdpPort();
            using (new BareLocalMachine(config, true))
            {
                var (renderer, input, control) = RenderOutput();
                var log = new List<EventAtom>();
                input.InputEvent += a => log.Add(a);

                control.Key(Keys.A);
                var key = Assert.IsType<EventAtomInt>(Assert.Single(Frames(input, renderer, log, a => true)));
                Assert.Equal(DeviceTypes.WindowsKeyboard, key.DeviceType);
                Assert.Equal("KeyDown", key.ID);
                Assert.Equal((int)Keys.A, key.Value);
                input.Dispose();
            }
        }
    }

    /// <summary>
    /// Nodes of a shown layered scene as its frames and its input reach them: the scene hands input on to its
    /// components, each in turn until one takes it.
    /// </summary>
    public class ShownSceneNodesTests
    {
        // A node made by make(scene), linked below the root of a layered scene's 3D layer and shown for two frames.
        static T Shown<T>(Func<VScene, T> make) where T : Zalrafen.Kernel.CModel.VLinkable
        {
            TestMachine.Start();
            var scene = new VScene();
            Zalrafen.Kernel.Layers.LayerManager.MakeLayeredScene(scene);
            var layer = (Zalrafen.Kernel.Layers.Layer3D)Zalrafen.Kernel.Layers.LayerManager.AddLayer(scene.MainContainer, new Zalrafen.Kernel.Layers.Layer3D(scene, null));
            T node = make(scene);
            layer.Components.Add(node);
            ((Zalrafen.Kernel.Layers.Layer3DRoot)layer.LayerRoot).LinkLists[0].LinkTo(node);
            TestMachine.RunFrames(scene, 2);
            return node;
        }

        // A mouse position over a screen-aligned interaction rect goes on in the rect's coordinates; the rect does not
        // take it, so the scene's other components still get the screen position.
        [Fact]
        public void Mouse_position_over_an_interaction_rect_reaches_the_other_receivers_unchanged()
        {
            var rect = Shown(scene => new Zalrafen.Basics.InteractionRect(scene, "rect") { ScreenAligned = true });
            var scene = (VScene)rect.Site;
            VDevice device = TestMachine.Renderer.Device;
            float x = device.ScreenViewport.X + device.ScreenViewport.Width / 2f, y = device.ScreenViewport.Y + device.ScreenViewport.Height / 2f;
            var atom = new EventAtomPosition(DeviceTypes.Mouse, 0, "Position", 0, x, y, 0);

            Assert.False(scene.OnInputEvent(TestMachine.Renderer, device, atom));

            Assert.Equal(x, atom.X);
            Assert.Equal(y, atom.Y);
        }

        // Two fingers come down on a touch teleport one after the other: the first teleports and is held, so the
        // gesture is active and the second finger neither replaces it nor is held.
        [Fact]
        public void Touch_teleport_holds_the_first_of_two_touches()
        {
            var teleport = Shown(scene => new Zalrafen.Basics.GestureTouchTeleport(scene, "teleport"));
            var abs = (Zalrafen.Basics.GestureBase.ABS)teleport.FirstAbsNode;
            var first = new Touch2D("1", Touch.TouchType.Cursor, 1, 10, 10) { Pressure = 1 };
            var second = new Touch2D("2", Touch.TouchType.Cursor, 1, 20, 20) { Pressure = 1 };

            abs.HandleTouchBegin(TestMachine.Renderer, new DeviceMultiTouch.TouchEventEntry(first, DeviceMultiTouch.TouchState.Down));
            abs.HandleTouchBegin(TestMachine.Renderer, new DeviceMultiTouch.TouchEventEntry(second, DeviceMultiTouch.TouchState.Down));

            Assert.True(teleport.IsGestureActive);
            Assert.True(abs.HasBoundTouch(first));
            Assert.False(abs.HasBoundTouch(second));
        }

        // A touch teleport linked twice teleports from its second instance, then that link goes: the layer's teleport
        // tracker falls back to the instance that is left.
        [Fact]
        public void Touch_teleport_tracker_falls_back_to_the_instance_left()
        {
            var teleport = Shown(scene => new Zalrafen.Basics.GestureTouchTeleport(scene, "teleport"));
            var scene = (VScene)teleport.Site;
            var root = (Zalrafen.Kernel.Layers.Layer3DRoot)Zalrafen.Kernel.Layers.LayerManager.GetLayerForComponent(teleport).LayerRoot;
            var second = root.LinkLists[0].LinkTo(teleport);
            TestMachine.RunFrames(scene, 1);
            var abs = (Zalrafen.Basics.GestureBase.ABS)teleport.AbsNodes.Nodes[1];
            abs.HandleTouchBegin(TestMachine.Renderer, new DeviceMultiTouch.TouchEventEntry(new Touch2D("1", Touch.TouchType.Cursor, 1, 10, 10) { Pressure = 1 }, DeviceMultiTouch.TouchState.Down));

            Zalrafen.Kernel.CModel.VLinkManager.Unlink(new[] { second }, false);
            TestMachine.RunFrames(scene, 1);
            scene.NeedSave = false;

            var tracker = typeof(Zalrafen.Kernel.Layers.Layer3DRoot).GetProperty("TeleportTracker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(root);
            Assert.Same(teleport.FirstAbsNode, tracker.GetType().GetProperty("Tracker").GetValue(tracker));
        }

        // An arrange whose items a layout controls, shown, then given a third item: the frame that makes its nodes anew
        // lays them out with the layout at once.
        [Fact]
        public void Arrange_given_an_item_lays_out_its_new_nodes_with_its_controller_at_once()
        {
            var arrange = Shown(scene =>
            {
                var a = new Zalrafen.Basics.Arrange(scene, "arrange") { Control = new Zalrafen.Basics.Layout(scene, "layout") };
                a.Out.LinkTo(new Zalrafen.Basics.Arrange(scene, "item1"));
                a.Out.LinkTo(new Zalrafen.Basics.Arrange(scene, "item2"));
                return a;
            });
            var before = arrange.FirstAbsNode;

            arrange.Out.LinkTo(new Zalrafen.Basics.Arrange(arrange.Site, "item3"));
            TestMachine.RunFrames((VScene)arrange.Site, 1);
            // The link made the scene unsaved; a later test that closes a project would be asked to save it.
            ((VScene)arrange.Site).NeedSave = false;

            var master = (Zalrafen.Kernel.CModel.IArrangeAbs)arrange.FirstAbsNode;
            Assert.NotSame(before, master);
            Assert.IsAssignableFrom<Zalrafen.Kernel.CModel.IArrangeLayout>(master.Controller);
            Assert.NotNull(master.MaxWidth);
        }
    }
}
