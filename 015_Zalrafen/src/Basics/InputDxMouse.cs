/*
 * Turns DirectInput mouse states into bindable outputs and queued events for a node in the
 * Zalrafen graph. The constructor creates every value, event and method wrapper in the Render
 * group. OnDxMouseEvent then runs once per delivered mouse state. It compares each of eight
 * buttons with its last stored state and, on a change, sets the matching boolean and queues a
 * Pressed or Released event. It copies X, Y and Z into the Relative outputs, adds them into the
 * Cumulated outputs when the chosen gating button allows it, queues a wheel event from the sign of
 * Z, and invalidates Render. ValidateComponent2 copies the Active property into a private flag,
 * and that flag is what gates event handling; serialization keeps all wrappers in one fixed order
 * under version 2.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using Zalrafen.Nodes.Design;

using Icon = System.Drawing.Icon;
using Microsoft.DirectX.DirectInput;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Registers the node in the designer toolbox under InputMouse, with its own icon and an I/O
    /// category.
    /// </summary>
    [VToolBoxItem ("DirectInput Mouse",
        "DxMouse",
        "Icons.Mouse.png",
        "Zalrafen.Nodes.Design",
        BaseItem = typeof(InputMouse),
        ParentItem = typeof(InputMouse)
    )]
    [CategoryAttribute("I/O")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [ClassIconAttribute("Icons.Mouse.png", "Zalrafen.Nodes.Design")]
    public class InputDxMouse : InputMouse, IWindowEventReceiver, IManagedCategories
    {
        /// <summary>
        /// Each named member is the zero-based index into the buttons array and into
        /// DxMouseState.GetButton, so B1 maps to index 0 and B8 to index 7; Any (-1) means
        /// cumulation needs no button held.
        /// </summary>
        public enum ActiveButtons
        {
            Any = -1,
            B1 = 0,
            B2 = 1,
            B3 = 2,
            B4 = 3,
            B5 = 4,
            B6 = 5,
            B7 = 6,
            B8 = 7
        }

        #region static members

        /// <summary>
        /// Created in the constructor with the names ResetCumulated and ResetAbsolut; the second
        /// matches the private ResetAbsolut method below, which zeroes the cumulated sums.
        /// </summary>
        VStaticMethod _ResetAbsolut = null;
        #endregion static members

        #region Ctor
        public InputDxMouse(VSite site, string name)
            : base(site, name)
        {
            // Active starts true, and AbsOnButton starts at -1, which is ActiveButtons.Any, so a
            // fresh node accumulates movement without any button held.
            this._Active = new VBoolean(BGroup.Render, this, true);
            _AbsOnButton = new VInt32(BGroup.Render, this, -1);

            // All button outputs start released; they only change inside OnDxMouseEvent when a
            // button's state differs from the stored one.
            _B1 = new VBoolean(BGroup.Render, this, false);
            _B2 = new VBoolean(BGroup.Render, this, false);
            _B3 = new VBoolean(BGroup.Render, this, false);
            _B4 = new VBoolean(BGroup.Render, this, false);
            _B5 = new VBoolean(BGroup.Render, this, false);
            _B6 = new VBoolean(BGroup.Render, this, false);
            _B7 = new VBoolean(BGroup.Render, this, false);
            _B8 = new VBoolean(BGroup.Render, this, false);

            // Pressed events share the category "Pressed" and Released events share "Released",
            // which line up with entries in GetSortedCats.
            _PressedB1 = new VStaticEvent(BGroup.Render, this, "PressedB1", "Pressed", "Occurs if the specified Button is pressed down");
            _PressedB2 = new VStaticEvent(BGroup.Render, this, "PressedB2", "Pressed", "Occurs if the specified Button is pressed down");
            _PressedB3 = new VStaticEvent(BGroup.Render, this, "PressedB3", "Pressed", "Occurs if the specified Button is pressed down");
            _PressedB4 = new VStaticEvent(BGroup.Render, this, "PressedB4", "Pressed", "Occurs if the specified Button is pressed down");
            _PressedB5 = new VStaticEvent(BGroup.Render, this, "PressedB5", "Pressed", "Occurs if the specified Button is pressed down");
            _PressedB6 = new VStaticEvent(BGroup.Render, this, "PressedB6", "Pressed", "Occurs if the specified Button is pressed down");
            _PressedB7 = new VStaticEvent(BGroup.Render, this, "PressedB7", "Pressed", "Occurs if the specified Button is pressed down");
            _PressedB8 = new VStaticEvent(BGroup.Render, this, "PressedB8", "Pressed", "Occurs if the specified Button is pressed down");

            _ReleasedB1 = new VStaticEvent(BGroup.Render, this, "ReleasedB1", "Released", "Occurs if the specified Button is release up");
            _ReleasedB2 = new VStaticEvent(BGroup.Render, this, "ReleasedB2", "Released", "Occurs if the specified Button is release up");
            _ReleasedB3 = new VStaticEvent(BGroup.Render, this, "ReleasedB3", "Released", "Occurs if the specified Button is release up");
            _ReleasedB4 = new VStaticEvent(BGroup.Render, this, "ReleasedB4", "Released", "Occurs if the specified Button is release up");
            _ReleasedB5 = new VStaticEvent(BGroup.Render, this, "ReleasedB5", "Released", "Occurs if the specified Button is release up");
            _ReleasedB6 = new VStaticEvent(BGroup.Render, this, "ReleasedB6", "Released", "Occurs if the specified Button is release up");
            _ReleasedB7 = new VStaticEvent(BGroup.Render, this, "ReleasedB7", "Released", "Occurs if the specified Button is release up");
            _ReleasedB8 = new VStaticEvent(BGroup.Render, this, "ReleasedB8", "Released", "Occurs if the specified Button is release up");
            // The wheel events are built here for new nodes and again in OnDeserialization when
            // old data did not contain them, so both places must use the same names and
            // categories.
            _WheelUp = new VStaticEvent(BGroup.Render, this, "WheelUp", "Wheel", "Occures if the mouse wheel is moved up");
            _WheelDown = new VStaticEvent(BGroup.Render, this, "WheelDown", "Wheel", "Occures if the mouse wheel is moved down");

            _RelativeX = new VInt32(BGroup.Render, this, 0);
            _RelativeY = new VInt32(BGroup.Render, this, 0);
            _RelativeZ = new VInt32(BGroup.Render, this, 0);

            // Cumulated values start at zero and are also zeroed by ResetAbsolut, including after
            // every deserialization.
            _CumulatedX = new VInt32(BGroup.Render, this, 0);
            _CumulatedY = new VInt32(BGroup.Render, this, 0);
            _CumulatedZ = new VInt32(BGroup.Render, this, 0);

            _ResetAbsolut = new VStaticMethod(BGroup.Render, this, "ResetCumulated", "ResetAbsolut");
        }


        


        #endregion Ctor

        #region Method Helper

        /// <summary>
        /// Ignores sender and e, so OnDeserialization can call it directly with null event
        /// arguments.
        /// </summary>
        [VCategory("Mouse")]
        private void ResetAbsolut(object sender, EventArgs e)
        {
            this._CumulatedX.SetValue(0);
            this._CumulatedY.SetValue(0);
            this._CumulatedZ.SetValue(0);
        }

        #endregion
        #region Props

        #region Input
        /// <summary>
        /// Not read by the event handler itself; ValidateComponent2 copies its value into the
        /// private active flag during a Render validation, so a change takes effect only after that
        /// validation.
        /// </summary>
        protected VBoolean _Active;
        /// <summary>
        /// Gets/Sets a value indicating whether the mouse receives inputs
        /// </summary>
        [SortAttribute(1)]
        [DefaultValue(true)]
        [VCategory("Mouse")]
        public bool Active
        {
            get
            {
                return _Active.Value;
            }
            set
            {
                this._Active.SetValue(value);
            }
        }

        /// <summary>
        /// Stored as a raw int; the getter casts without checking, so out-of-range numbers pass
        /// through and are filtered by the mask test in OnDxMouseEvent.
        /// </summary>
        protected VInt32 _AbsOnButton;
        /// <summary>
        /// Gets/Sets the Button to activate the cumulated outputs
        /// </summary>
        [SortAttribute(2)]
        [VCategory("Mouse")]
        public ActiveButtons AbsOnButton
        {
            get
            {
                return (ActiveButtons)_AbsOnButton.Value;
            }
            set
            {
                this._AbsOnButton.SetValue((int)value);
            }
        }
        #endregion Input

        #region Outputs
        #region Button
        #region Events

        /// <summary>
        /// Declared as VEvent although the constructor assigns VStaticEvent instances; Deserialize
        /// casts the stored objects back to VEvent.
        /// </summary>
        protected VEvent _PressedB1;
        protected VEvent _PressedB2;
        protected VEvent _PressedB3;
        protected VEvent _PressedB4;
        protected VEvent _PressedB5;
        protected VEvent _PressedB6;
        protected VEvent _PressedB7;
        protected VEvent _PressedB8;
        protected VEvent _ReleasedB1;
        protected VEvent _ReleasedB2;
        protected VEvent _ReleasedB3;
        protected VEvent _ReleasedB4;
        protected VEvent _ReleasedB5;
        protected VEvent _ReleasedB6;
        protected VEvent _ReleasedB7;
        protected VEvent _ReleasedB8;
        /// <summary>
        /// Fired at most once per mouse event, chosen by the sign of the Z value, never by its
        /// size.
        /// </summary>
        protected VStaticEvent _WheelUp;
        protected VStaticEvent _WheelDown;

        #endregion Events
        /// <summary>
        /// B1 to B8 are read-only bindable outputs with no setter; each mirrors the matching entry
        /// of the buttons array after OnDxMouseEvent runs.
        /// </summary>
        protected VBoolean _B1;
        [CategoryAttribute("Buttons")]
        [VBindable(VBindableSupport.Get)]
        public bool B1
        {
            get
            {
                return _B1.Value;
            }
        }

        protected VBoolean _B2;
        [CategoryAttribute("Buttons")]
        [VBindable(VBindableSupport.Get)]
        public bool B2
        {
            get
            {
                return _B2.Value;
            }
        }
        protected VBoolean _B3;
        [CategoryAttribute("Buttons")]
        [VBindable(VBindableSupport.Get)]
        public bool B3
        {
            get
            {
                return _B3.Value;
            }
        }

        protected VBoolean _B4;
        [CategoryAttribute("Buttons")]
        [VBindable(VBindableSupport.Get)]
        public bool B4
        {
            get
            {
                return _B4.Value;
            }
        }

        protected VBoolean _B5;
        [CategoryAttribute("Buttons")]
        [VBindable(VBindableSupport.Get)]
        public bool B5
        {
            get
            {
                return _B5.Value;
            }
        }

        protected VBoolean _B6;
        [CategoryAttribute("Buttons")]
        [VBindable(VBindableSupport.Get)]
        public bool B6
        {
            get
            {
                return _B6.Value;
            }
        }

        protected VBoolean _B7;
        [CategoryAttribute("Buttons")]
        [VBindable(VBindableSupport.Get)]
        public bool B7
        {
            get
            {
                return _B7.Value;
            }
        }

        protected VBoolean _B8;
        [CategoryAttribute("Buttons")]
        [VBindable(VBindableSupport.Get)]
        public bool B8
        {
            get
            {
                return _B8.Value;
            }
        }

        #endregion Button

        #region Relativ Position
        /// <summary>
        /// Overwritten on every handled mouse event with that event's X, Y and Z, so they hold only
        /// the latest values, not a sum.
        /// </summary>
        protected VInt32 _RelativeX;
        [VBindable(VBindableSupport.Get)]
        [CategoryAttribute("Relative")]
        public int RelativeX
        {
            get
            {
                return _RelativeX.Value;
            }
        }

        protected VInt32 _RelativeY;
        [VBindable(VBindableSupport.Get)]
        [CategoryAttribute("Relative")]
        public int RelativeY
        {
            get
            {
                return _RelativeY.Value;
            }
        }

        protected VInt32 _RelativeZ;
        [VBindable(VBindableSupport.Get)]
        [CategoryAttribute("Relative")]
        public int RelativeZ
        {
            get
            {
                return _RelativeZ.Value;
            }
        }
        #endregion Relativ Position
        
        #region Cumulated Position
        /// <summary>
        /// Running sums of the X, Y and Z values, growing only while the AbsOnButton condition
        /// holds and cleared by ResetAbsolut.
        /// </summary>
        protected VInt32 _CumulatedX;
        [VBindable(VBindableSupport.Get)]
        [CategoryAttribute("Cumulated")]
        public int CumulatedX
        {
            get
            {
                return _CumulatedX.Value;
            }
        }

        protected VInt32 _CumulatedY;
        [VBindable(VBindableSupport.Get)]
        [CategoryAttribute("Cumulated")]
        public int CumulatedY
        {
            get
            {
                return _CumulatedY.Value;
            }
        }

        protected VInt32 _CumulatedZ;
        [VBindable(VBindableSupport.Get)]
        [CategoryAttribute("Cumulated")]
        public int CumulatedZ
        {
            get
            {
                return _CumulatedZ.Value;
            }
        }
        #endregion cumulated
        #endregion Outputs

        #endregion Props

        #region Serialize

        /// <summary>
        /// The write order here must match the read order in Deserialize exactly, because fields
        /// are read back by position without names.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The wheel events are written last, after _ResetAbsolut, so version 1 data, which
            // ends at _ResetAbsolut, still reads in the same positions.
            serializer.WriteVersion(2);
            serializer.Write(_Active);
            serializer.Write(_AbsOnButton);
            serializer.Write(_B1);
            serializer.Write(_B2);
            serializer.Write(_B3);
            serializer.Write(_B4);
            serializer.Write(_B5);
            serializer.Write(_B6);
            serializer.Write(_B7);
            serializer.Write(_B8);
            serializer.Write(_PressedB1);
            serializer.Write(_PressedB2);
            serializer.Write(_PressedB3);
            serializer.Write(_PressedB4);
            serializer.Write(_PressedB5);
            serializer.Write(_PressedB6);
            serializer.Write(_PressedB7);
            serializer.Write(_PressedB8);
            serializer.Write(_ReleasedB1);
            serializer.Write(_ReleasedB2);
            serializer.Write(_ReleasedB3);
            serializer.Write(_ReleasedB4);
            serializer.Write(_ReleasedB5);
            serializer.Write(_ReleasedB6);
            serializer.Write(_ReleasedB7);
            serializer.Write(_ReleasedB8);
            serializer.Write(_RelativeX);
            serializer.Write(_RelativeY);
            serializer.Write(_RelativeZ);
            serializer.Write(_CumulatedX);
            serializer.Write(_CumulatedY);
            serializer.Write(_CumulatedZ);
            serializer.Write(_ResetAbsolut);
            serializer.Write(_WheelUp);
            serializer.Write(_WheelDown);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Returns the version stored in the data, which is 1 for data without wheel events and
            // 2 for current data.
            var version = deserializer.ReadVersion(2);
            this._Active = (VBoolean)deserializer.ReadObject();
            _AbsOnButton = (VInt32)deserializer.ReadObject();
            _B1 = (VBoolean)deserializer.ReadObject();
            _B2 = (VBoolean)deserializer.ReadObject();
            _B3 = (VBoolean)deserializer.ReadObject();
            _B4 = (VBoolean)deserializer.ReadObject();
            _B5 = (VBoolean)deserializer.ReadObject();
            _B6 = (VBoolean)deserializer.ReadObject();
            _B7 = (VBoolean)deserializer.ReadObject();
            _B8 = (VBoolean)deserializer.ReadObject();
            _PressedB1 = (VEvent)deserializer.ReadObject();
            _PressedB2 = (VEvent)deserializer.ReadObject();
            _PressedB3 = (VEvent)deserializer.ReadObject();
            _PressedB4 = (VEvent)deserializer.ReadObject();
            _PressedB5 = (VEvent)deserializer.ReadObject();
            _PressedB6 = (VEvent)deserializer.ReadObject();
            _PressedB7 = (VEvent)deserializer.ReadObject();
            _PressedB8 = (VEvent)deserializer.ReadObject();
            _ReleasedB1 = (VEvent)deserializer.ReadObject();
            _ReleasedB2 = (VEvent)deserializer.ReadObject();
            _ReleasedB3 = (VEvent)deserializer.ReadObject();
            _ReleasedB4 = (VEvent)deserializer.ReadObject();
            _ReleasedB5 = (VEvent)deserializer.ReadObject();
            _ReleasedB6 = (VEvent)deserializer.ReadObject();
            _ReleasedB7 = (VEvent)deserializer.ReadObject();
            _ReleasedB8 = (VEvent)deserializer.ReadObject();
            _RelativeX = (VInt32)deserializer.ReadObject();
            _RelativeY = (VInt32)deserializer.ReadObject();
            _RelativeZ = (VInt32)deserializer.ReadObject();
            _CumulatedX = (VInt32)deserializer.ReadObject();
            _CumulatedY = (VInt32)deserializer.ReadObject();
            _CumulatedZ = (VInt32)deserializer.ReadObject();
            _ResetAbsolut = (VStaticMethod)deserializer.ReadObject();
            // Only version 2 data holds the wheel events; for version 1 they stay null here and
            // OnDeserialization creates them.
            if (version > 1)
            {
                _WheelUp = (VStaticEvent)deserializer.ReadObject();
                _WheelDown = (VStaticEvent)deserializer.ReadObject();
            }
        }

        /// <summary>
        /// Runs after Deserialize. It zeroes the cumulated sums, so a loaded node starts from zero
        /// whatever values were saved, then fills in any missing wheel events before the base
        /// handling runs.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            ResetAbsolut(this, null);
            if (_WheelUp == null)
            {
                _WheelUp = new VStaticEvent(BGroup.Render, this, "WheelUp", "Wheel", "Occures if the mouse wheel is moved up");
            }
            if (_WheelDown == null)
            {
                _WheelDown = new VStaticEvent(BGroup.Render, this, "WheelDown", "Wheel", "Occures if the mouse wheel is moved down");
            }
            base.OnDeserialization(sender);
        }


        #endregion Serialize

        /// <summary>
        /// Refreshes the cached active flag only when the Render group is part of this validation;
        /// other groups leave the previous flag in place.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Render) != 0)
            {
                active = _Active.Value;
            }
            return base.ValidateComponent2(renderer, device, groups);
        }

        #region IWindowEventReceiver Members

        /// <summary>
        /// Window events are ignored; this node reacts only to DirectInput mouse states.
        /// </summary>
        public void OnWindowsEvent(VRenderer renderer, VDevice device, WindowEventType weType, object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Last seen state of each of the eight buttons, allocated on the first handled event with
        /// all entries false. A button already held at that first event therefore counts as a
        /// change and fires Pressed.
        /// </summary>
        private bool[] buttons;
        /// <summary>
        /// Cached copy of Active, written only by ValidateComponent2; it stays false until the
        /// first Render validation, so earlier mouse events are dropped.
        /// </summary>
        private bool active;

        /// <summary>
        /// Edge detection keeps one event per transition. For example, if B1 is down in three
        /// events in a row, Pressed fires only on the first and Released only when it comes back
        /// up.
        /// </summary>
        public void OnDxMouseEvent(VRenderer renderer, VDevice device, DxMouseState mouseState)
        {
            // An early return leaves the buttons array untouched, so a button that changed while
            // inactive is detected as a change on the first event after the node is active again.
            if (!active || base.Deactivated) return;

            #region Buttons
            // Allocated lazily here, not in the constructor, so deserialized nodes get the array
            // too.
            if (buttons == null)
            {
                buttons = new bool[8];
            }

            // Each of the eight blocks first updates the stored state, then the bindable output,
            // then queues one event. The Cumulated test below reads the stored state, so it sees
            // this event's buttons.
            bool value = mouseState.GetButton(0);
            if (value != buttons[0])
            {
                buttons[0] = value;
                _B1.SetValue(value);
                if (value)
                {
                    _PressedB1.EnqueueFire(EventArgs.Empty, 0);
                }
                else
                {
                    _ReleasedB1.EnqueueFire(EventArgs.Empty, 0);
                }
            }

            // Same pattern as B1, for GetButton index 1.
            value = mouseState.GetButton(1);
            if (value != buttons[1])
            {
                buttons[1] = value;
                _B2.SetValue(value);
                if (value)
                {
                    _PressedB2.EnqueueFire(EventArgs.Empty, 0);
                }
                else
                {
                    _ReleasedB2.EnqueueFire(EventArgs.Empty, 0);
                }
            }

            // Same pattern as B1, for GetButton index 2.
            value = mouseState.GetButton(2);
            if (value != buttons[2])
            {
                buttons[2] = value;
                _B3.SetValue(value);
                if (value)
                {
                    _PressedB3.EnqueueFire(EventArgs.Empty, 0);
                }
                else
                {
                    _ReleasedB3.EnqueueFire(EventArgs.Empty, 0);
                }
            }

            // Same pattern as B1, for GetButton index 3.
            value = mouseState.GetButton(3);
            if (value != buttons[3])
            {
                buttons[3] = value;
                _B4.SetValue(value);
                if (value)
                {
                    _PressedB4.EnqueueFire(EventArgs.Empty, 0);
                }
                else
                {
                    _ReleasedB4.EnqueueFire(EventArgs.Empty, 0);
                }
            }

            // Same pattern as B1, for GetButton index 4.
            value = mouseState.GetButton(4);
            if (value != buttons[4])
            {
                buttons[4] = value;
                _B5.SetValue(value);
                if (value)
                {
                    _PressedB5.EnqueueFire(EventArgs.Empty, 0);
                }
                else
                {
                    _ReleasedB5.EnqueueFire(EventArgs.Empty, 0);
                }
            }

            // Same pattern as B1, for GetButton index 5.
            value = mouseState.GetButton(5);
            if (value != buttons[5])
            {
                buttons[5] = value;
                _B6.SetValue(value);
                if (value)
                {
                    _PressedB6.EnqueueFire(EventArgs.Empty, 0);
                }
                else
                {
                    _ReleasedB6.EnqueueFire(EventArgs.Empty, 0);
                }
            }

            // Same pattern as B1, for GetButton index 6.
            value = mouseState.GetButton(6);
            if (value != buttons[6])
            {
                buttons[6] = value;
                _B7.SetValue(value);
                if (value)
                {
                    _PressedB7.EnqueueFire(EventArgs.Empty, 0);
                }
                else
                {
                    _ReleasedB7.EnqueueFire(EventArgs.Empty, 0);
                }
            }

            // Same pattern as B1, for GetButton index 7.
            value = mouseState.GetButton(7);
            if (value != buttons[7])
            {
                buttons[7] = value;
                _B8.SetValue(value);
                if (value)
                {
                    _PressedB8.EnqueueFire(EventArgs.Empty, 0);
                }
                else
                {
                    _ReleasedB8.EnqueueFire(EventArgs.Empty, 0);
                }
            }
            #endregion Buttons
            #region absolut Positions
            // Relative outputs are set on every handled event, even when all values are zero and
            // no button changed.
            int x = mouseState.X;
            int y = mouseState.Y;
            int z = mouseState.Z;
            this._RelativeX.SetValue(x);
            this._RelativeY.SetValue(y);
            this._RelativeZ.SetValue(z);
            // Turns the gating setting into an index for the buttons array.
            ActiveButtons b = (ActiveButtons)_AbsOnButton.Value;
            int i = (int)b;
            // Any always accumulates. Otherwise (i & 0x7) == i holds only for 0 to 7, which guards
            // the array access. For example, B2 gives i = 1, so sums grow only while buttons[1] is
            // true; a stored 9 gives 9 & 7 = 1, which is not 9, so nothing accumulates.
            if (b == ActiveButtons.Any || ((i & 0x7) == i && buttons[i]))
            {
                // With CumulatedX at 10 and x at -3, the new value is 7; the Y and Z sums follow
                // the same steps.
                this._CumulatedX.SetValue(_CumulatedX.Value + x);
                this._CumulatedY.SetValue(_CumulatedY.Value + y);
                this._CumulatedZ.SetValue(_CumulatedZ.Value + z);
            }
            #endregion
            #region wheel
            // Z = 0 fires neither event, and Z = 120 or Z = 1 each fire a single WheelUp.
            if (z > 0)
            {
                _WheelUp.EnqueueFire(EventArgs.Empty, 0);
            }
            else if (z < 0)
            {
                _WheelDown.EnqueueFire(EventArgs.Empty, 0);
            }
            #endregion
            // Marks the Render group invalid after the outputs change, which also leads to a fresh
            // Render validation through ValidateComponent2.
            Invalidate(BGroup.Render);
        }

        /// <summary>
        /// Keyboard states are ignored by this node.
        /// </summary>
        public void OnDxKeyEvent(VRenderer renderer, VDevice device, KeyboardState keyState)
        {

        }

        #endregion

        #region IManagedCategories Members

        /// <summary>
        /// Tells the property view that the categories of this node may be reordered.
        /// </summary>
        public bool CanSort
        {
            get { return true; }
        }

        /// <summary>
        /// Returns null, not an array of category names.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        /// <summary>
        /// Gives the display order of the property categories; these names match the categories
        /// used by the attributes and events in this class.
        /// </summary>
        public string[] GetSortedCats()
        {
            return new string[]{"Input", "Mouse", "Cumulated", "Relative", "Buttons", "Pressed", "Released", "Wheel"};
        }

        #endregion
        #region Edition
        /// <summary>
        /// Returns Professional as the edition of this node.
        /// </summary>
        protected override VEdition Edition
        {
            get
            {
                return VEdition.Professional;
            }
        }
        #region Source Type
        /// <summary>
        /// Gets the Source Type
        /// </summary>
        public override VSourceType SourceType
        {
            // Reports Hardware as the source type, as the values come from a DirectInput device.
            get
            {
                return VSourceType.Hardware;
            }
        }
        #endregion Source Type

        /// <summary>
        /// Gets the Input Groups to be Hidden
        /// </summary>
        protected override BGroup InputGroups
        {
            // Adds Render to whatever input groups the base class reports, keeping the base groups
            // as well.
            get
            {
                return base.InputGroups | BGroup.Render;
            }
        }
        #endregion Edition
    }
}
