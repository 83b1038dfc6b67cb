/*
 * Exposes mouse input from the Windows input path as bindable button flags, viewport-relative
 * positions and queued events. The constructor creates every value and event holder, and Serialize
 * and Deserialize store them in one fixed order. ValidateComponent2 copies the Active setting into
 * a cached flag that OnInputEvent reads. OnInputEvent sorts each mouse atom by its ID string,
 * updates the holders, enqueues the matching events and invalidates group B. Viewport entry and
 * exit are found by comparing the new inside flag with the one kept from the previous atom.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using System.Windows.Forms;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Basics
{
    using Nodes = Zalrafen.Kernel.MetaData.Nodes;
    [MetaData]
    public class InputWinMouse : InputMouse, IInputEventReceiver, IManagedCategories
    {
        /// <summary>
        /// User setting for whether input is handled; OnInputEvent never reads it directly, only
        /// the copy that ValidateComponent2 stores in active.
        /// </summary>
        protected VBoolean _Active;
        /// <summary>
        /// One pressed and one released event per button; the switch in OnInputEvent picks the pair
        /// for each button atom.
        /// </summary>
        protected VEvent _PressedL, _PressedR, _PressedM, _PressedX1, _PressedX2;
        protected VEvent _ReleasedL, _ReleasedR, _ReleasedM, _ReleasedX1, _ReleasedX2;
        /// <summary>
        /// EnterWin and LeaveWin follow IsInside atoms, while EnterOutput and LeaveOutput fire only
        /// when the pointer crosses the device viewport edge.
        /// </summary>
        protected VEvent _EnterWin, _LeaveWin, _EnterOutput, _LeaveOutput;
        protected VEvent _Hover;
        /// <summary>
        /// Fired once per Wheel atom whatever the size of the step; only the sign of the value
        /// chooses between them.
        /// </summary>
        protected VStaticEvent _WheelUp, _WheelDown;

        protected VBoolean _OnOutput;
        protected VBoolean _L, _R, _M, _X1, _X2;

        /// <summary>
        /// Pixel position inside the viewport with the origin at the bottom-left, and the same
        /// point mapped to -1..1 on each axis.
        /// </summary>
        protected VInt32 _PixelX;
        protected VInt32 _PixelY;
        protected VSingle _ClippedX;
        protected VSingle _ClippedY;

        public InputWinMouse(VSite site, string name)
            : base(site, name)
        {
            // Created under group A, the group ValidateComponent2 watches to refresh the cached
            // flag; the initial true matches the DefaultValue on Active.
            _Active = new VBoolean(BGroup.A, this, true);
            _OnOutput = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, false);
            _L = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, false);
            _R = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, false);
            _M = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, false);
            _X1 = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, false);
            _X2 = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, false);

            // Each event gets a name and a category (Pressed, Released or Behavior), and these
            // categories appear in SORTED.
            _PressedL = new VStaticEvent(BGroup.a, this, "PressedL", "Pressed", Nodes.InputWinMouse_Event_PressedL, "*");
            _PressedR = new VStaticEvent(BGroup.a, this, "PressedR", "Pressed", Nodes.InputWinMouse_Event_PressedR, "*");
            _PressedM = new VStaticEvent(BGroup.a, this, "PressedM", "Pressed", Nodes.InputWinMouse_Event_PressedM, "*");
            _PressedX1 = new VStaticEvent(BGroup.a, this, "PressedX1", "Pressed", Nodes.InputWinMouse_Event_PressedX1, "*");
            _PressedX2 = new VStaticEvent(BGroup.a, this, "PressedX2", "Pressed", Nodes.InputWinMouse_Event_PressedX2, "*");

            _ReleasedL = new VStaticEvent(BGroup.a, this, "ReleasedL", "Released", Nodes.InputWinMouse_Event_ReleasedL, "*");
            _ReleasedR = new VStaticEvent(BGroup.a, this, "ReleasedR", "Released", Nodes.InputWinMouse_Event_ReleasedR, "*");
            _ReleasedM = new VStaticEvent(BGroup.a, this, "ReleasedM", "Released", Nodes.InputWinMouse_Event_ReleasedM, "*");
            _ReleasedX1 = new VStaticEvent(BGroup.a, this, "ReleasedX1", "Released", Nodes.InputWinMouse_Event_ReleasedX1, "*");
            _ReleasedX2 = new VStaticEvent(BGroup.a, this, "ReleasedX2", "Released", Nodes.InputWinMouse_Event_ReleasedX2, "*");

            _EnterWin = new VStaticEvent(BGroup.a, this, "EnterWin", "Behavior", Nodes.InputWinMouse_Event_EnterWin, "*");
            _LeaveWin = new VStaticEvent(BGroup.a, this, "LeaveWin", "Behavior", Nodes.InputWinMouse_Event_LeaveWin, "*");
            _EnterOutput = new VStaticEvent(BGroup.a, this, "EnterOutput", "Behavior", Nodes.InputWinMouse_Event_EnterOutput, "*");
            _LeaveOutput = new VStaticEvent(BGroup.a, this, "Leaveoutput", "Behavior", Nodes.InputWinMouse_Event_LeaveOutput, "*");
            _Hover = new VStaticEvent(BGroup.a, this, "Hover", "Behavior", Nodes.InputWinMouse_Event_Hover, "*");

            _WheelUp = new VStaticEvent(BGroup.a, this, "WheelUp", "Behavior", Nodes.InputDxMouse_Event_WheelUp_Tooltip, "*");
            _WheelDown = new VStaticEvent(BGroup.a, this, "WheelDown", "Behavior", Nodes.InputDxMouse_Event_WheelDown_Tooltip, "*");


            _PixelX = new VInt32(BGroup.a | BGroup.b | BGroup.f, this, 0);
            _PixelY = new VInt32(BGroup.a | BGroup.b | BGroup.f, this, 0);
            _ClippedX = new VSingle(BGroup.a | BGroup.b | BGroup.f, this, 0);
            _ClippedY = new VSingle(BGroup.a | BGroup.b | BGroup.f, this, 0);

        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The version and the order of writes must match Deserialize exactly, since fields are
            // read back by position and not by name.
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
            serializer.Write(_WheelUp);
            serializer.Write(_WheelDown);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            // Reads mirror the write order in Serialize; a field added to one method must go at
            // the same position in the other.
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
            _WheelUp = (VStaticEvent)deserializer.ReadObject();
            _WheelDown = (VStaticEvent)deserializer.ReadObject();
        }

        [VCategory("Mouse"), DefaultValue(true)]
        public bool Active { get { return _Active.Value; } set { _Active.SetValue(value); } }


        /// <summary>
        /// Per-button down flags indexed 0 to 4 in the order of the switch in OnInputEvent,
        /// allocated on the first mouse atom.
        /// </summary>
        private bool[] buttons;
        /// <summary>
        /// Copy of _Active taken when group A is validated, so a change to Active only affects
        /// OnInputEvent after the next validation.
        /// </summary>
        private bool active;
        /// <summary>
        /// Whether the pointer was inside the viewport after the previous atom; the baseline for
        /// enter and leave detection.
        /// </summary>
        private bool inVP;


        public override VSourceType SourceType { get { return VSourceType.Input; } }
        /// <summary>
        /// Adds A and B to the base groups; these are the two groups ValidateComponent2 checks.
        /// </summary>
        protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A | BGroup.B; } }
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                active = _Active.Value;
            }
            // Each Invalidate(BGroup.B) from OnInputEvent ends up here and is widened to include
            // b, the group every output holder was created with, before the base class handles it.
            if ((groups & BGroup.B) != 0)
            {
                groups |= BGroup.b;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Sorts one atom by its ID and returns false on every path, including atoms it has acted
        /// on.
        /// </summary>
        public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
        {
            if (atom.DeviceType != DeviceTypes.Mouse) return false;

            if (buttons == null)
                buttons = new bool[5];

            bool inVPNow = inVP;
            // While inactive only ButtonUp gets through, so a button held during deactivation can
            // still be cleared instead of staying true; position, wheel and hover atoms are
            // dropped.
            bool deactivated = !active || this.Deactivated;
            if (deactivated && atom.ID != "ButtonUp")
                return false;

            if (atom.ID == "ButtonUp" || atom.ID == "ButtonDown")
            {
                bool down = atom.ID == "ButtonDown";

                int index = 0;
                VBoolean state = null;
                VEvent eventPressed = null, eventReleased = null;
                // Values that match none of the five cases leave state null, and the atom is then
                // ignored.
                switch ((MouseButtons)((EventAtomInt)atom).Value)
                {
                    case MouseButtons.Left: index = 0; state = _L; eventPressed = _PressedL; eventReleased = _ReleasedL; break;
                    case MouseButtons.Right: index = 1; state = _R; eventPressed = _PressedR; eventReleased = _ReleasedR; break;
                    case MouseButtons.Middle: index = 2; state = _M; eventPressed = _PressedM; eventReleased = _ReleasedM; break;
                    case MouseButtons.XButton1: index = 3; state = _X1; eventPressed = _PressedX1; eventReleased = _ReleasedX1; break;
                    case MouseButtons.XButton2: index = 4; state = _X2; eventPressed = _PressedX2; eventReleased = _ReleasedX2; break;
                }
                if (state != null)
                {
                    buttons[index] = down;
                    // When deactivated, only ButtonUp reaches here, so down is false and releases
                    // always pass this test.
                    if (!down | !deactivated)
                    {
                        // The event and the invalidation happen only when SetValue returns true.
                        if (state.SetValue(down))
                        {
                            if (down)
                                eventPressed.EnqueueFire(EventArgs.Empty);
                            else
                                eventReleased.EnqueueFire(EventArgs.Empty);

                            Invalidate(BGroup.B);
                        }
                    }
                }
            }
            else if (atom.ID == "Position")
            {
                var posEv = (EventAtomPosition)atom;
                // Coordinates are truncated toward zero before the viewport test.
                int x = (int)posEv.X;
                int y = (int)posEv.Y;

                var vp = device.ScreenViewport;
                // Half-open test: with vp.X = 0 and Width = 800, x = 0 through 799 count as inside
                // and x = 800 does not.
                if (x >= vp.X && x < vp.X + vp.Width && y >= vp.Y && y < vp.Y + vp.Height)
                {
                    _PixelX.SetValue((x - vp.X));
                    // Flips the vertical axis: with vp.Y = 0 and Height = 600, y = 0 gives 599 and
                    // y = 599 gives 0.
                    _PixelY.SetValue(vp.Height - (y - vp.Y + 1));
                    // Maps the first column to -1 and the last to +1; with Width = 800, x = 0
                    // gives -1, x = 799 gives 1 and x = 399.5 would give 0.
                    _ClippedX.SetValue(((float)(+2 * (x - vp.X)) / (float)(vp.Width - 1)) - 1.0f);
                    // Top row maps to +1 and bottom row to -1; with Height = 600, y = 0 gives 1
                    // and y = 599 gives -1.
                    _ClippedY.SetValue(((float)(-2 * (y - vp.Y)) / (float)(vp.Height - 1)) + 1.0f);
                    Invalidate(BGroup.B);

                    inVPNow = true;
                }
                else
                {
                    // Outside the viewport the position holders keep the last inside values; only
                    // the inside flag changes.
                    inVPNow = false;
                }

            }
            else if (atom.ID == "IsInside")
            {
                if (((EventAtomBoolean)atom).Value)
                {
                    _EnterWin.EnqueueFire(EventArgs.Empty);
                }
                else
                {
                    // Leaving the window also forces the viewport-exit path below, even without a
                    // Position atom outside the viewport.
                    inVPNow = false;
                    _LeaveWin.EnqueueFire(EventArgs.Empty);
                }
            }

            else if (atom.ID == "Hover")
            {
                _Hover.EnqueueFire(EventArgs.Empty);
            }
            else if (atom.ID == "Wheel")
            {
                // A value of zero fires neither event.
                int val = ((EventAtomInt)atom).Value;
                if (val > 0) _WheelUp.EnqueueFire(EventArgs.Empty);
                if (val < 0) _WheelDown.EnqueueFire(EventArgs.Empty);
            }

            // Enter and leave events fire only on a change from the previous atom, so repeated
            // Position atoms inside the viewport do not fire EnterOutput again.
            if (inVPNow != inVP)
            {
                this.inVP = inVPNow;

                if (inVP)
                    _EnterOutput.EnqueueFire(EventArgs.Empty);
                else
                    _LeaveOutput.EnqueueFire(EventArgs.Empty);

                // OnOutput is set after the event is queued, and B is invalidated so the new value
                // reaches validation.
                this._OnOutput.SetValue(inVP);
                Invalidate(BGroup.B);
            }

            return false;
        }

        [VBindable(VBindableSupport.Source), VCategory("Behavior")]
        public bool OnOutput { get { return _OnOutput.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Buttons")]
        public bool L { get { return _L.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Buttons")]
        public bool R { get { return _R.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Buttons")]
        public bool M { get { return _M.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Buttons")]
        public bool X1 { get { return _X1.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Buttons")]
        public bool X2 { get { return _X2.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Position"), Unit("px")]
        public int PixelX { get { return _PixelX.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Position"), Unit("px")]
        public int PixelY { get { return _PixelY.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Position")]
        public float ClippedX { get { return _ClippedX.Value; } }

        [VBindable(VBindableSupport.Source), VCategory("Position")]
        public float ClippedY { get { return _ClippedY.Value; } }

        public bool CanSort { get { return true; } }

        /// <summary>
        /// Category order returned by GetSortedCats; it covers the categories in the VCategory
        /// attributes and the event categories given in the constructor.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[] { "Input", "Mouse", "Behavior", "Position", "Buttons", "Pressed", "Released" };

        /// <summary>
        /// Returns null, so no category is named as collapsed by default.
        /// </summary>
        public string[] GetDefaultCollapsed() { return null; }

        public string[] GetSortedCats()
        {
            return SORTED;
        }
    }
}
