/*
 * Turns Windows Forms mouse messages from the render window into bindable node values and queued
 * events. The host calls OnWindowsEvent for each window message. It updates five button flags,
 * pixel and normalized coordinates inside the device's real render viewport, and queues pressed,
 * released, wheel, window and output-area events. Those calls invalidate the State group.
 * ValidateComponent2 widens State to Closing, the group every output value was built with, while
 * an Init pass copies the Active setting into the cached flag that OnWindowsEvent checks first.
 * Serialize and Deserialize must keep the same field order, with the two wheel events last under
 * version 2.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.ComponentModel;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Registers the node in the designer toolbox within the mouse input family, with its icon and
    /// the I/O category.
    /// </summary>
    [ClassIcon("Icons.Mouse.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem("Windows Mouse", "WinMouse", "Icons.Mouse.png", "Zalrafen.Nodes.Design",
        BaseItem = typeof(InputMouse),
        ParentItem = typeof(InputMouse))]
    [CategoryAttribute("I/O")]
    public class InputWinMouse : InputMouse, IWindowEventReceiver, IManagedCategories
    {
        #region Private properties
        /// <summary>
        /// Designer-facing switch in the Init group; its value reaches OnWindowsEvent only through
        /// the cached active flag after an Init validation.
        /// </summary>
        protected VBoolean _Active;
        protected VEvent _PressedL;
        protected VEvent _PressedR;
        protected VEvent _PressedM;
        protected VEvent _PressedX1;
        protected VEvent _PressedX2;
        protected VEvent _ReleasedL;
        protected VEvent _ReleasedR;
        protected VEvent _ReleasedM;
        protected VEvent _ReleasedX1;
        protected VEvent _ReleasedX2;
        protected VEvent _EnterWin;
        protected VEvent _LeaveWin;
        protected VEvent _EnterOutput;
        protected VEvent _LeaveOutput;
        protected VEvent _Hover;
        /// <summary>
        /// The wheel events are typed VStaticEvent because Deserialize casts them to that type and
        /// OnDeserialization recreates them when absent.
        /// </summary>
        protected VStaticEvent _WheelUp;
        protected VStaticEvent _WheelDown;

        /// <summary>
        /// The outputs from here through _ClippedY live in the Closing group and are written only
        /// by OnWindowsEvent; the getters below expose them as read-only bindable properties.
        /// </summary>
        protected VBoolean _OnOutput;
        protected VBoolean _L;
        protected VBoolean _R;
        protected VBoolean _M;
        protected VBoolean _X1;
        protected VBoolean _X2;
        protected VInt32 _PixelX;
        protected VInt32 _PixelY;
        protected VSingle _ClippedX;
        protected VSingle _ClippedY;

        /// <summary>
        /// Held state per button, indexed 0 left, 1 right, 2 middle, 3 X1, 4 X2; it is created
        /// lazily by the first OnWindowsEvent call that passes the active check.
        /// </summary>
        private bool[] buttons;
        /// <summary>
        /// Copy of _Active taken during Init validation; OnWindowsEvent reads this copy, so a
        /// change to Active has no effect until the Init group is validated.
        /// </summary>
        bool active;
        /// <summary>
        /// Whether the last position-bearing event fell inside the real render viewport; each new
        /// result is compared against it so EnterOutput or LeaveOutput fires only on a change.
        /// </summary>
        private bool inVP = false;

        #endregion
        /// <summary>
        /// Reports Event as the source type, matching input that arrives through OnWindowsEvent
        /// calls.
        /// </summary>
        public override VSourceType SourceType
        {
            get { return VSourceType.Event; }
        }

        /// <summary>
        /// Adds Init and State to the inherited groups, so validation receives both the Init pass
        /// that caches Active and the State invalidations raised by mouse events.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return base.InputGroups | BGroup.Init | BGroup.State;
            }
        }


        #region Constructor
        /// <summary>
        /// Registers Active and all events under Init and every output under Closing. Each event
        /// gets a name, a designer category of Pressed, Released or Behavior, and a description;
        /// GetSortedCats orders those categories.
        /// </summary>
        public InputWinMouse(VSite site, string name)
            : base(site, name)
        {
            _Active = new VBoolean(BGroup.Init, this, true);
            _OnOutput = new VBoolean(BGroup.Closing, this, false);
            _L = new VBoolean(BGroup.Closing, this, false);
            _R = new VBoolean(BGroup.Closing, this, false);
            _M = new VBoolean(BGroup.Closing, this, false);
            _X1 = new VBoolean(BGroup.Closing, this, false);
            _X2 = new VBoolean(BGroup.Closing, this, false);

            _PressedL = new VStaticEvent(BGroup.Init, this, "PressedL", "Pressed", "Occurs if the left Button is pressed down");
            _PressedR = new VStaticEvent(BGroup.Init, this, "PressedR", "Pressed", "Occurs if the right Button is pressed down");
            _PressedM = new VStaticEvent(BGroup.Init, this, "PressedM", "Pressed", "Occurs if the middle Button is pressed down");
            _PressedX1 = new VStaticEvent(BGroup.Init, this, "PressedX1", "Pressed", "Occurs if the X1 Button is pressed down");
            _PressedX2 = new VStaticEvent(BGroup.Init, this, "PressedX2", "Pressed", "Occurs if the X2 Button is pressed down");

            _ReleasedL = new VStaticEvent(BGroup.Init, this, "ReleasedL", "Released", "Occurs if the left Button is released");
            _ReleasedR = new VStaticEvent(BGroup.Init, this, "ReleasedR", "Released", "Occurs if the right Button is released");
            _ReleasedM = new VStaticEvent(BGroup.Init, this, "ReleasedM", "Released", "Occurs if the middle Button is released");
            _ReleasedX1 = new VStaticEvent(BGroup.Init, this, "ReleasedX1", "Released", "Occurs if the X1 Button is released");
            _ReleasedX2 = new VStaticEvent(BGroup.Init, this, "ReleasedX2", "Released", "Occurs if the X2 Button is released");

            _EnterWin = new VStaticEvent(BGroup.Init, this, "EnterWin", "Behavior", "Occurs if the mouse pointer enters the render window");
            _LeaveWin = new VStaticEvent(BGroup.Init, this, "LeaveWin", "Behavior", "Occurs if the mouse pointer leaves the render window");
            _EnterOutput = new VStaticEvent(BGroup.Init, this, "EnterOutput", "Behavior", "Occurs if the mouse pointer enters the render output area");
            _LeaveOutput = new VStaticEvent(BGroup.Init, this, "Leaveoutput", "Behavior", "Occurs if the mouse pointer leaves the render output area");
            _Hover = new VStaticEvent(BGroup.Init, this, "Hover", "Behavior", "Occurs if the mouse pointer hovers");
            _WheelUp = new VStaticEvent(BGroup.Init, this, "WheelUp", "Behavior", "Occures if the mouse wheel is moved up");
            _WheelDown = new VStaticEvent(BGroup.Init, this, "WheelDown", "Behavior", "Occures if the mouse wheel is moved down");

            // Positions start at zero and keep their last in-viewport values whenever the pointer
            // is outside.
            _PixelX = new VInt32(BGroup.Closing, this, 0);
            _PixelY = new VInt32(BGroup.Closing, this, 0);
            _ClippedX = new VSingle(BGroup.Closing, this, 0);
            _ClippedY = new VSingle(BGroup.Closing, this, 0);
        }
        #endregion

        #region Properties exported to Zalrafen
        /// <summary>
        /// The setter only stores into _Active; OnWindowsEvent keeps the old cached flag until the
        /// next Init validation.
        /// </summary>
        [VCategory("Mouse")]
        [DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }
        /// <summary>
        /// True while the pointer was last seen inside the real render viewport; MouseLeave or a
        /// move outside it turns this off.
        /// </summary>
        [VCategory("Behavior")]
        [VBindable()]
        public bool OnOutput
        {
            get { return _OnOutput.Value; }
        }
        /// <summary>
        /// True from a recorded press to its matching release; R, M, X1 and X2 follow the same
        /// rule.
        /// </summary>
        [VBindable()]
        [CategoryAttribute("Buttons")]
        public bool L
        {
            get { return _L.Value; }
        }
        [VBindable()]
        [CategoryAttribute("Buttons")]
        public bool R
        {
            get { return _R.Value; }
        }
        [VBindable()]
        [CategoryAttribute("Buttons")]
        public bool M
        {
            get { return _M.Value; }
        }
        [VBindable()]
        [CategoryAttribute("Buttons")]
        public bool X1
        {
            get { return _X1.Value; }
        }
        [VBindable()]
        [CategoryAttribute("Buttons")]
        public bool X2
        {
            get { return _X2.Value; }
        }
        /// <summary>
        /// Pixel column relative to the viewport's left edge, from 0 to Width-1.
        /// </summary>
        [VBindable()]
        [CategoryAttribute("Position")]
        public int PixelX
        {
            get { return _PixelX.Value; }
        }
        /// <summary>
        /// Pixel row counted up from the viewport's bottom edge, from 0 at the bottom to Height-1
        /// at the top.
        /// </summary>
        [VBindable()]
        [CategoryAttribute("Position")]
        public int PixelY
        {
            get { return _PixelY.Value; }
        }
        /// <summary>
        /// Normalized from -1 at the left edge to 1 at the right edge; the computation in
        /// OnWindowsEvent shows how.
        /// </summary>
        [VBindable()]
        [CategoryAttribute("Position")]
        public float ClippedX
        {
            get { return _ClippedX.Value; }
        }
        [VBindable()]
        [CategoryAttribute("Position")]
        public float ClippedY
        {
            get { return _ClippedY.Value; }
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Writes version 2, then every value and event in a fixed order that Deserialize reads
        /// back one for one. A new field must go at the end with a higher version so that older
        /// data still loads.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(_Active);
            serializer.Write(_OnOutput);
            serializer.Write(_L);
            serializer.Write(_R);
            serializer.Write(_M);
            serializer.Write(_X1);
            serializer.Write(_X2);
            serializer.Write(_PressedL);
            serializer.Write(_PressedR);
            serializer.Write(_PressedM);
            serializer.Write(_PressedX1);
            serializer.Write(_PressedX2);
            serializer.Write(_ReleasedL);
            serializer.Write(_ReleasedR);
            serializer.Write(_ReleasedM);
            serializer.Write(_ReleasedX1);
            serializer.Write(_ReleasedX2);
            serializer.Write(_EnterWin);
            serializer.Write(_LeaveWin);
            serializer.Write(_EnterOutput);
            serializer.Write(_LeaveOutput);
            serializer.Write(_Hover);
            serializer.Write(_PixelX);
            serializer.Write(_PixelY);
            serializer.Write(_ClippedX);
            serializer.Write(_ClippedY);
            // The wheel events come last because version 1 data lacks them, and Deserialize reads
            // them only for version 2 and up.
            serializer.Write(_WheelUp);
            serializer.Write(_WheelDown);
            
        }

        /// <summary>
        /// Reads the version, then replaces each field with the next serialized object in the order
        /// Serialize wrote them. A mismatched order assigns the wrong object or fails the cast.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short v = deserializer.ReadVersion(2);
            _Active = (VBoolean)deserializer.ReadObject();
            _OnOutput = (VBoolean)deserializer.ReadObject();
            _L = (VBoolean)deserializer.ReadObject();
            _R = (VBoolean)deserializer.ReadObject();
            _M = (VBoolean)deserializer.ReadObject();
            _X1 = (VBoolean)deserializer.ReadObject();
            _X2 = (VBoolean)deserializer.ReadObject();
            _PressedL = (VEvent)deserializer.ReadObject();
            _PressedR = (VEvent)deserializer.ReadObject();
            _PressedM = (VEvent)deserializer.ReadObject();
            _PressedX1 = (VEvent)deserializer.ReadObject();
            _PressedX2 = (VEvent)deserializer.ReadObject();
            _ReleasedL = (VEvent)deserializer.ReadObject();
            _ReleasedR = (VEvent)deserializer.ReadObject();
            _ReleasedM = (VEvent)deserializer.ReadObject();
            _ReleasedX1 = (VEvent)deserializer.ReadObject();
            _ReleasedX2 = (VEvent)deserializer.ReadObject();
            _EnterWin = (VEvent)deserializer.ReadObject();
            _LeaveWin = (VEvent)deserializer.ReadObject();
            _EnterOutput = (VEvent)deserializer.ReadObject();
            _LeaveOutput = (VEvent)deserializer.ReadObject();
            _Hover = (VEvent)deserializer.ReadObject();
            _PixelX = (VInt32)deserializer.ReadObject();
            _PixelY = (VInt32)deserializer.ReadObject();
            _ClippedX = (VSingle)deserializer.ReadObject();
            _ClippedY = (VSingle)deserializer.ReadObject();
            // Version 1 streams end after _ClippedY, so the wheel events are not read here;
            // OnDeserialization builds them if they are still null.
            if (v > 1)
            {
                _WheelUp = (VStaticEvent)deserializer.ReadObject();
                _WheelDown = (VStaticEvent)deserializer.ReadObject();
            }
        }

        /// <summary>
        /// Fills in the wheel events missing from version 1 data, using the same settings the
        /// constructor uses, before the base handling runs.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            if (_WheelUp == null)
                _WheelUp = new VStaticEvent(BGroup.Init, this, "WheelUp", "Behavior", "Occures if the mouse wheel is moved up");
            if (_WheelDown == null)
                _WheelDown = new VStaticEvent(BGroup.Init, this, "WheelDown", "Behavior", "Occures if the mouse wheel is moved down");
            base.OnDeserialization(sender);
        }
        #endregion

        #region Validation
        /// <summary>
        /// Init refreshes the cached active flag. State pulls in Closing, so the outputs that
        /// OnWindowsEvent writes are validated together with it.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Init) != 0)
                active = _Active.Value;
            if ((groups & BGroup.State) != 0)
                groups |= BGroup.Closing;
            return base.ValidateComponent2(renderer, device, groups);
        }
        #endregion

        #region Events
        /// <summary>
        /// Handles one window message. The first switch updates buttons and wheel, the second
        /// computes position and whether the pointer is over the output area, and the tail fires
        /// EnterOutput or LeaveOutput when that changes. am starts from the previous inVP, so
        /// messages without a position, such as wheel, enter and hover, leave the output state as
        /// it was.
        /// </summary>
        public void OnWindowsEvent(VRenderer renderer, VDevice device, WindowEventType weType, object sender, System.EventArgs e)
        {
            // Nothing is recorded while inactive or deactivated. A button whose press was missed
            // this way fires no Released event when it is let go.
            if (!active || Deactivated)
                return;
            if (buttons == null)
            {
                buttons = new bool[5];
            }
            // Only the button, wheel and move cases read mouseE; enter, leave and hover messages
            // never dereference it.
            MouseEventArgs mouseE = e as MouseEventArgs;
            bool am = inVP;

            switch (weType)
            {
                case WindowEventType.MouseDown:
                    // Each button flag guards its event, so a repeated MouseDown for a held button
                    // fires Pressed once. For example, two downs for Left and then one up give one
                    // PressedL and one ReleasedL.
                    if (mouseE.Button == MouseButtons.Left)
                    {
                        if (!buttons[0])
                        {
                            buttons[0] = true;
                            _L.SetValue(true);
                            _PressedL.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    else if (mouseE.Button == MouseButtons.Right)
                    {
                        if (!buttons[1])
                        {
                            buttons[1] = true;
                            _R.SetValue(true);
                            _PressedR.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    else if (mouseE.Button == MouseButtons.Middle)
                    {
                        if (!buttons[2])
                        {
                            buttons[2] = true;
                            _M.SetValue(true);
                            _PressedM.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    else if (mouseE.Button == MouseButtons.XButton1)
                    {
                        if (!buttons[3])
                        {
                            buttons[3] = true;
                            _X1.SetValue(true);
                            _PressedX1.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    else if (mouseE.Button == MouseButtons.XButton2)
                    {
                        if (!buttons[4])
                        {
                            buttons[4] = true;
                            _X2.SetValue(true);
                            _PressedX2.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    // State is invalidated after every MouseDown, even when no flag changed or the
                    // button was not one of the five.
                    Invalidate(BGroup.State);
                    break;

                case WindowEventType.MouseUp:
                    // Released fires only if a press was recorded, which keeps Pressed and
                    // Released events paired per button.
                    if (mouseE.Button == MouseButtons.Left)
                    {
                        if (buttons[0])
                        {
                            buttons[0] = false;
                            _L.SetValue(false);
                            _ReleasedL.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    else if (mouseE.Button == MouseButtons.Right)
                    {
                        if (buttons[1])
                        {
                            buttons[1] = false;
                            _R.SetValue(false);
                            _ReleasedR.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    else if (mouseE.Button == MouseButtons.Middle)
                    {
                        if (buttons[2])
                        {
                            buttons[2] = false;
                            _M.SetValue(false);
                            _ReleasedM.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    else if (mouseE.Button == MouseButtons.XButton1)
                    {
                        if (buttons[3])
                        {
                            buttons[3] = false;
                            _X1.SetValue(false);
                            _ReleasedX1.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    else if (mouseE.Button == MouseButtons.XButton2)
                    {
                        if (buttons[4])
                        {
                            buttons[4] = false;
                            _X2.SetValue(false);
                            _ReleasedX2.EnqueueFire(EventArgs.Empty, 0);
                        }
                    }
                    Invalidate(BGroup.State);
                    break;

                case WindowEventType.MouseWheel:
                    // The sign of Delta picks the event. A zero delta fires neither, and one
                    // message fires once however large the delta is.
                    if (mouseE.Delta > 0)
                    {
                        _WheelUp.EnqueueFire(EventArgs.Empty, 0);
                    }
                    else if (mouseE.Delta < 0)
                    {
                        _WheelDown.EnqueueFire(EventArgs.Empty, 0);
                    }
                    break;
            }

            // MouseDown and MouseUp also update position, so a click sets the coordinates before
            // the output-area check.
            switch (weType)
            {
                case WindowEventType.MouseDown:
                case WindowEventType.MouseUp:
                case WindowEventType.MouseMove:
                    int px = mouseE.X;
                    int py = mouseE.Y;
                    Viewport rvp = device.RealRenderViewport;
                    // The bounds are half-open: with rvp.X 10 and Width 100, px 10 through 109 is
                    // inside and 110 is outside.
                    if (px >= rvp.X && px < rvp.X + rvp.Width && py >= rvp.Y && py < rvp.Y + rvp.Height)
                    {
                        _PixelX.SetValue(px - rvp.X);
                        // Flips Y so row 0 is at the bottom: with rvp.Y 0 and Height 480, py 0
                        // gives 479 and py 479 gives 0.
                        _PixelY.SetValue(rvp.Height - ((py - rvp.Y) + 1));
                        // The normalized X is taken from the viewport-relative px-rvp.X, so it
                        // spans -1..1. For example, with Width=101, px-rvp.X=0 gives -1, 50 gives 0
                        // and 100 gives 1. A width of 1
                        // divides by zero and yields an infinity or NaN.
                        _ClippedX.SetValue(((float)(2 * (px - rvp.X))) / (rvp.Width - 1) - 1);
                        // The normalized Y is also taken from the relative py-rvp.Y, with +1 at the
                        // top. For example, with Height=101, py-rvp.Y=0 gives 1 and 100 gives -1. A height of
                        // 1 divides by zero in the same way as X.
                        _ClippedY.SetValue(((float)(-2 * (py - rvp.Y))) / (rvp.Height - 1) + 1);

                        Invalidate(BGroup.State);
                        am = true;
                    }
                    else
                    {
                        // Outside the viewport the coordinate outputs keep their previous values;
                        // only the output-area state changes.
                        am = false;
                    }

                    break;

                // Entering the window does not set am, so EnterOutput waits for the first move
                // inside the viewport.
                case WindowEventType.MouseEnter:
                    _EnterWin.EnqueueFire(EventArgs.Empty, 0);
                    break;

                case WindowEventType.MouseLeave:
                    // Leaving the window also ends the output-area state, so LeaveOutput fires
                    // below if the pointer was over the viewport.
                    am = false;
                    _LeaveWin.EnqueueFire(EventArgs.Empty, 0);
                    break;

                case WindowEventType.MouseHover:
                    _Hover.EnqueueFire(EventArgs.Empty, 0);
                    break;
            }

            // For example, a move inside after one outside flips inVP to true, fires EnterOutput,
            // sets OnOutput and invalidates State. Further moves inside leave inVP unchanged and
            // fire nothing here.
            if (inVP != am)
            {
                inVP = am;
                if (inVP)
                    _EnterOutput.EnqueueFire(EventArgs.Empty, 0);
                else
                    _LeaveOutput.EnqueueFire(EventArgs.Empty, 0);
                _OnOutput.SetValue(inVP);
                Invalidate(BGroup.State);
            }
        }

        /// <summary>
        /// Takes no action on DirectInput mouse or key states; this node's input comes through
        /// OnWindowsEvent.
        /// </summary>
        public void OnDxMouseEvent(VRenderer renderer, VDevice device, DxMouseState mouseState)
        {
        }
        public void OnDxKeyEvent(VRenderer renderer, VDevice device, KeyboardState keyState)
        {
        }

        #endregion
        #region Sorting of categories
        /// <summary>
        /// Lets the designer order this node's property categories by GetSortedCats.
        /// </summary>
        public bool CanSort
        {
            get { return true; }
        }

        /// <summary>
        /// Returns null, so no list of categories to collapse is given.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        /// <summary>
        /// Category order for the property grid, covering the categories named by the attributes
        /// and event registrations above. A category that is not listed here is not part of this
        /// order.
        /// </summary>
        public string[] GetSortedCats()
        {
            return new string[]{
            "Input",
            "Mouse",
            "Behavior",
            "Position",
            "Buttons",
            "Pressed",
            "Released"
            };
        }
        #endregion
    }
}
