using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zalrafen.Kernel.Input;
using Slim = SlimDX;

namespace Zalrafen.Tests
{
    public class InputTests
    {
        // VInputManager's single machine setup: the server polls its entities and hands the bundle to the
        // client in-process; the client plays it out to the virtual multi-touch device when it is due.
        static (InputServer, InputClient, DeviceMultiTouch, InputVRController) SingleMachine()
        {
            var client = new InputClient();
            var touch = new DeviceMultiTouch { DeviceID = -1 };
            client.VirtualDevices.Add(touch);
            var server = new InputServer { DirectConnectedClient = client };
            var source = new InputVRController();
            server.InputEntities.Add(source);
            return (server, client, touch, source);
        }

        static EventAtomTouch T(string id, float x, float y) =>
            new EventAtomTouch(DeviceTypes.Touch, 0, id, 1, Touch.TouchType.Touch, "7", x, y, 0, 1, 0);

        [Fact]
        public void Touch_goes_from_entity_over_server_and_client_to_the_multi_touch_device_when_due()
        {
            var (server, client, touch, source) = SingleMachine();

            source.FeedEventBundle(T("TouchAdd", 0.25f, 0.5f));
            server.SendInputData(10.0);
            client.Poll(9.0, false);
            Assert.Empty(touch.TouchEvents);                 // not due yet

            client.Poll(10.0, false);
            var down = Assert.Single(touch.TouchEvents);
            Assert.Equal(DeviceMultiTouch.TouchState.Down, down.State);
            Assert.Equal(0.25f, down.X);
            Assert.Equal("0:7", down.Touch.ID);
            Assert.Equal("7", DeviceMultiTouch.MarkerIDFromComplexID(down.Touch.ID));

            source.FeedEventBundle(T("TouchMove", 0.75f, 0.5f));
            source.FeedEventBundle(T("TouchRemove", 0.75f, 0.5f));
            server.SendInputData(11.0);
            client.Poll(11.0, false);
            Assert.Equal(new[] { DeviceMultiTouch.TouchState.Move, DeviceMultiTouch.TouchState.Up }, touch.TouchEvents.Select(e => e.State).ToArray());
            Assert.Same(down.Touch, touch.TouchEvents[1].Touch);
            Assert.Equal(0.75f, touch.TouchEvents[1].X);
            Assert.Empty(touch.ActiveTouches);

            // A move of a touch that is gone is dropped.
            source.FeedEventBundle(T("TouchMove", 0.1f, 0.1f));
            server.SendInputData(12.0);
            client.Poll(12.0, false);
            Assert.Empty(touch.TouchEvents);
        }

        class TestControl : Control
        {
            public void Down(int x, int y, MouseButtons b) => OnMouseDown(new MouseEventArgs(b, 1, x, y, 0));
            public void Move(int x, int y) => OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
            public void Up(int x, int y, MouseButtons b) => OnMouseUp(new MouseEventArgs(b, 1, x, y, 0));
        }

        // "Generate touches for mouse": while a button is down the mouse is a touch of that button's
        // touch groups, at its position normalized to the render area.
        [Fact]
        public void Mouse_buttons_become_touches_of_their_touch_groups()
        {
            var (server, client, touch, _) = SingleMachine();
            var control = new TestControl();
            var mouse = new InputWindowsMouse(1) { InputControl = control };
            var filter = new FilterWindowsMouseToTouch(2, 4) { FilterInput = mouse, RenderAreaViewport = new Rectangle(100, 0, 200, 100) };
            server.InputEntities.Add(mouse);
            server.InputEntities.Add(filter);

            control.Move(150, 10);
            control.Down(200, 50, MouseButtons.Right);
            server.SendInputData(1);
            client.Poll(1, false);
            var down = Assert.Single(touch.TouchEvents);
            Assert.Equal(DeviceMultiTouch.TouchState.Down, down.State);
            Assert.Equal(4, down.TouchGroups);
            Assert.Equal(0.5f, down.X);
            Assert.Equal(0.5f, down.Y);

            control.Up(300, 100, MouseButtons.Right);
            control.Move(120, 10);
            server.SendInputData(2);
            client.Poll(2, false);
            // the move after the release is no touch
            Assert.Equal(new[] { DeviceMultiTouch.TouchState.Move, DeviceMultiTouch.TouchState.Up }, touch.TouchEvents.Select(e => e.State).ToArray());
            Assert.Equal(1.0f, touch.TouchEvents[1].X);
        }

        // The cluster setup: the server sends its bundles as OSC over UDP, the client listens on the port.
        [Fact]
        public void Bundles_reach_a_client_over_UDP_as_OSC()
        {
            var client = new InputClient();
            client.Port = 47911;
            Assert.True(client.IsConnected);
            var received = new System.Collections.Generic.List<EventAtom>();
            client.InputEvent += a => received.Add(a);
            var server = new InputServer { Address = "127.0.0.1", Port = 47911 };
            var source = new InputVRController();
            server.InputEntities.Add(source);

            source.FeedEventBundle(T("TouchAdd", 0.25f, 0.5f));
            source.FeedEventBundle(new EventAtomInt(DeviceTypes.WindowsKeyboard, 0, "KeyDown", 1, (int)Keys.A));
            server.SendInputData(5.0);
            for (int i = 0; i < 50 && received.Count == 0; i++) { Thread.Sleep(20); client.Poll(5.0, false); }

            Assert.Equal(2, received.Count);
            var t = Assert.IsType<EventAtomTouch>(received[0]);
            Assert.Equal("TouchAdd", t.ID);
            Assert.Equal("7", t.TouchID);
            Assert.Equal(0.5f, t.Y);
            var k = Assert.IsType<EventAtomInt>(received[1]);
            Assert.Equal(DeviceTypes.WindowsKeyboard, k.DeviceType);
            Assert.Equal((int)Keys.A, k.Value);
            server.Dispose();
            client.Dispose();
        }

        // A VR controller's atom becomes a touch with its pose: the ray in an object's space, the latest
        // entry kept per controller.
        [Fact]
        public void VR_controller_touch_carries_its_ray_into_object_space()
        {
            var vr = new DeviceVRController { DeviceID = -1 };
            var pose = Slim.Matrix.Translation(1, 2, 3);   // looks along +Z from (1,2,3)
            vr.Feed(new EventAtomVR(DeviceTypes.VrTouch, 3, "TouchAdd", 1, "3", TouchMethodEnum.Range, 5, pose, 0, 1, 1, 1, 0, 0, 0, 1));

            var e = vr.GetLatestTouchFromHistory(3);
            Assert.False(e.IsEmpty);
            Assert.True(vr.GetLatestTouchFromHistory(4).IsEmpty);
            Assert.True(e.IsRayIntersection);
            Assert.Equal(TouchMethodEnum.ObjectNearVicinity, e.IntersectMode);
            Assert.Equal(1.0f, e.Pressure);

            var world = Slim.Matrix.Translation(1, 0, 0);
            Slim.Vector3 origin, dir;
            e.GetRayVectorsInObjectSpace(ref world, out origin, out dir);
            Assert.Equal(new Slim.Vector3(0, 2, 3), origin);
            Assert.Equal(new Slim.Vector3(0, 0, 1), dir);
        }
    }
}
