/*
 * Polls a DirectInput gamepad during component validation and publishes its first eight buttons as
 * boolean outputs with pressed and released events, plus its X, Y and Z axes as scaled floats. The
 * device is obtained through the renderer's resource manager, keyed by the Ordinal setting, and
 * wrapped in a resource that owns and disposes it. ValidateComponent2 handles its groups in a
 * fixed order: A1 reacquires the device, gSettings2 copies the Active flag, and gHardware reads
 * the device and compares it with the previous poll. When anything changed, gOutput is added
 * before the base class continues. Serialize and Deserialize must keep the same field order under
 * version 1.
 */
namespace Zalrafen.Basics
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Sys;

    [ClassIcon("Icons.Joystick.png", "Zalrafen.Nodes.Design"), VToolBoxItem("Joystick", "Joystick", "Icons.Joystick.png", "Zalrafen.Nodes.Design"), Category("I/O"), Sort(0x20)]
    public class InputJoystick : InteractiveInputBase, IValueGenerator
    {
        /// <summary>
        /// Button array from the previous poll, compared index by index with the new one to find
        /// edges; while null, every button counts as released.
        /// </summary>
        private byte[] bState;
        /// <summary>
        /// Cached device taken from resJS; null when the resource is invalid, which makes the
        /// hardware step skip polling.
        /// </summary>
        private DxGamepad gamepad;
        /// <summary>
        /// Index into the active profile's gamepad list; it belongs to group A1, so changing it
        /// leads to reacquiring the device.
        /// </summary>
        private VInt32 _Ordinal;
        /// <summary>
        /// Belongs to both gSettings2 and gHardware, so toggling it refreshes the cached flag and
        /// also reaches the polling step.
        /// </summary>
        protected VBoolean _Active;
        /// <summary>
        /// Pressed events are queued only on a released-to-pressed transition, so holding a button
        /// fires once.
        /// </summary>
        protected VEvent _PressedB1;
        protected VEvent _PressedB2;
        protected VEvent _PressedB3;
        protected VEvent _PressedB4;
        protected VEvent _PressedB5;
        protected VEvent _PressedB6;
        protected VEvent _PressedB7;
        protected VEvent _PressedB8;
        /// <summary>
        /// Released events are queued only on a pressed-to-released transition.
        /// </summary>
        protected VEvent _ReleasedB1;
        protected VEvent _ReleasedB2;
        protected VEvent _ReleasedB3;
        protected VEvent _ReleasedB4;
        protected VEvent _ReleasedB5;
        protected VEvent _ReleasedB6;
        protected VEvent _ReleasedB7;
        protected VEvent _ReleasedB8;
        /// <summary>
        /// Boolean outputs that are written only when their button changes state.
        /// </summary>
        protected VBoolean _B1;
        protected VBoolean _B2;
        protected VBoolean _B3;
        protected VBoolean _B4;
        protected VBoolean _B5;
        protected VBoolean _B6;
        protected VBoolean _B7;
        protected VBoolean _B8;
        /// <summary>
        /// Axis outputs, written only when the raw axis value differs from the previous poll.
        /// </summary>
        protected VSingle _X;
        protected VSingle _Y;
        protected VSingle _Z;
        /// <summary>
        /// Kept so the same resource object can be handed back to GetResource for reuse when the
        /// device is reacquired.
        /// </summary>
        private VResJoystick resJS;
        /// <summary>
        /// Device state from the previous poll; its X, Y and Z are compared with the new state to
        /// detect axis movement.
        /// </summary>
        private Microsoft.DirectX.DirectInput.JoystickState state;
        /// <summary>
        /// Copy of _Active taken during gSettings2 validation; polling checks this copy, not
        /// _Active directly.
        /// </summary>
        private bool active;

        /// <summary>
        /// Defaults are ordinal 0, active true, all buttons false and all axes 0, matching the
        /// DefaultValue attributes on Ordinal and Active.
        /// </summary>
        public InputJoystick(VSite site, string name) : base(site, name)
        {
            this.active = false;
            this._Ordinal = new VInt32(BGroup.A1, this, 0);
            this._Active = new VBoolean(BGroup.gSettings2 | BGroup.gHardware, this, true);
            this._B1 = new VBoolean(BGroup.gOutput, this, false);
            this._B2 = new VBoolean(BGroup.gOutput, this, false);
            this._B3 = new VBoolean(BGroup.gOutput, this, false);
            this._B4 = new VBoolean(BGroup.gOutput, this, false);
            this._B5 = new VBoolean(BGroup.gOutput, this, false);
            this._B6 = new VBoolean(BGroup.gOutput, this, false);
            this._B7 = new VBoolean(BGroup.gOutput, this, false);
            this._B8 = new VBoolean(BGroup.gOutput, this, false);
            this._PressedB1 = new VStaticEvent(BGroup.gOutput, this, "PressedB1", "Pressed", "Occurs if the specified Button is pressed down");
            this._PressedB2 = new VStaticEvent(BGroup.gOutput, this, "PressedB2", "Pressed", "Occurs if the specified Button is pressed down");
            this._PressedB3 = new VStaticEvent(BGroup.gOutput, this, "PressedB3", "Pressed", "Occurs if the specified Button is pressed down");
            this._PressedB4 = new VStaticEvent(BGroup.gOutput, this, "PressedB4", "Pressed", "Occurs if the specified Button is pressed down");
            this._PressedB5 = new VStaticEvent(BGroup.gOutput, this, "PressedB5", "Pressed", "Occurs if the specified Button is pressed down");
            this._PressedB6 = new VStaticEvent(BGroup.gOutput, this, "PressedB6", "Pressed", "Occurs if the specified Button is pressed down");
            this._PressedB7 = new VStaticEvent(BGroup.gOutput, this, "PressedB7", "Pressed", "Occurs if the specified Button is pressed down");
            this._PressedB8 = new VStaticEvent(BGroup.gOutput, this, "PressedB8", "Pressed", "Occurs if the specified Button is pressed down");
            this._ReleasedB1 = new VStaticEvent(BGroup.gOutput, this, "ReleasedB1", "Released", "Occurs if the specified Button is release up");
            this._ReleasedB2 = new VStaticEvent(BGroup.gOutput, this, "ReleasedB2", "Released", "Occurs if the specified Button is release up");
            this._ReleasedB3 = new VStaticEvent(BGroup.gOutput, this, "ReleasedB3", "Released", "Occurs if the specified Button is release up");
            this._ReleasedB4 = new VStaticEvent(BGroup.gOutput, this, "ReleasedB4", "Released", "Occurs if the specified Button is release up");
            this._ReleasedB5 = new VStaticEvent(BGroup.gOutput, this, "ReleasedB5", "Released", "Occurs if the specified Button is release up");
            this._ReleasedB6 = new VStaticEvent(BGroup.gOutput, this, "ReleasedB6", "Released", "Occurs if the specified Button is release up");
            this._ReleasedB7 = new VStaticEvent(BGroup.gOutput, this, "ReleasedB7", "Released", "Occurs if the specified Button is release up");
            this._ReleasedB8 = new VStaticEvent(BGroup.gOutput, this, "ReleasedB8", "Released", "Occurs if the specified Button is release up");
            this._X = new VSingle(BGroup.gOutput, this, 0f);
            this._Y = new VSingle(BGroup.gOutput, this, 0f);
            this._Z = new VSingle(BGroup.gOutput, this, 0f);
        }

        /// <summary>
        /// The write order here must match the read order in Deserialize exactly, because values
        /// are stored positionally after the version marker.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(this._Ordinal);
            serializer.Write(this._Active);
            serializer.Write(this._B1);
            serializer.Write(this._B2);
            serializer.Write(this._B3);
            serializer.Write(this._B4);
            serializer.Write(this._B5);
            serializer.Write(this._B6);
            serializer.Write(this._B7);
            serializer.Write(this._B8);
            serializer.Write(this._PressedB1);
            serializer.Write(this._PressedB2);
            serializer.Write(this._PressedB3);
            serializer.Write(this._PressedB4);
            serializer.Write(this._PressedB5);
            serializer.Write(this._PressedB6);
            serializer.Write(this._PressedB7);
            serializer.Write(this._PressedB8);
            serializer.Write(this._ReleasedB1);
            serializer.Write(this._ReleasedB2);
            serializer.Write(this._ReleasedB3);
            serializer.Write(this._ReleasedB4);
            serializer.Write(this._ReleasedB5);
            serializer.Write(this._ReleasedB6);
            serializer.Write(this._ReleasedB7);
            serializer.Write(this._ReleasedB8);
            serializer.Write(this._X);
            serializer.Write(this._Y);
            serializer.Write(this._Z);
        }

        /// <summary>
        /// Replaces the objects built by the constructor with the stored ones, in the same order
        /// Serialize wrote them; changing the order would break the casts.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this._Ordinal = (VInt32) deserializer.ReadObject();
            this._Active = (VBoolean) deserializer.ReadObject();
            this._B1 = (VBoolean) deserializer.ReadObject();
            this._B2 = (VBoolean) deserializer.ReadObject();
            this._B3 = (VBoolean) deserializer.ReadObject();
            this._B4 = (VBoolean) deserializer.ReadObject();
            this._B5 = (VBoolean) deserializer.ReadObject();
            this._B6 = (VBoolean) deserializer.ReadObject();
            this._B7 = (VBoolean) deserializer.ReadObject();
            this._B8 = (VBoolean) deserializer.ReadObject();
            this._PressedB1 = (VEvent) deserializer.ReadObject();
            this._PressedB2 = (VEvent) deserializer.ReadObject();
            this._PressedB3 = (VEvent) deserializer.ReadObject();
            this._PressedB4 = (VEvent) deserializer.ReadObject();
            this._PressedB5 = (VEvent) deserializer.ReadObject();
            this._PressedB6 = (VEvent) deserializer.ReadObject();
            this._PressedB7 = (VEvent) deserializer.ReadObject();
            this._PressedB8 = (VEvent) deserializer.ReadObject();
            this._ReleasedB1 = (VEvent) deserializer.ReadObject();
            this._ReleasedB2 = (VEvent) deserializer.ReadObject();
            this._ReleasedB3 = (VEvent) deserializer.ReadObject();
            this._ReleasedB4 = (VEvent) deserializer.ReadObject();
            this._ReleasedB5 = (VEvent) deserializer.ReadObject();
            this._ReleasedB6 = (VEvent) deserializer.ReadObject();
            this._ReleasedB7 = (VEvent) deserializer.ReadObject();
            this._ReleasedB8 = (VEvent) deserializer.ReadObject();
            this._X = (VSingle) deserializer.ReadObject();
            this._Y = (VSingle) deserializer.ReadObject();
            this._Z = (VSingle) deserializer.ReadObject();
        }

        /// <summary>
        /// Each group bit is handled independently, and the base call at the end always runs, even
        /// when nothing was polled.
        /// </summary>
        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
        {
            if ((groups & Zalrafen.Kernel.CModel.BGroup.A1) != Zalrafen.Kernel.CModel.BGroup.None)
            {
                // RG.Singleton builds or refreshes the resource from a PS holding the current
                // ordinal; passing the existing resJS lets the generator reuse it and swap the
                // device inside.
                this.resJS = (VResJoystick) renderer.ResourceManager.GetResource(this, this.resJS, RG.Singleton, new PS(this._Ordinal.Value));
                // If no device could be opened, gamepad becomes null and the hardware step below
                // is skipped until A1 is validated again.
                this.gamepad = this.resJS.IsValid ? this.resJS.Gamepad : null;
            }
            if ((groups & Zalrafen.Kernel.CModel.BGroup.gSettings2) != Zalrafen.Kernel.CModel.BGroup.None)
            {
                this.active = this._Active.Value;
            }
            // Polling needs all three: the gHardware bit, the cached active flag and an acquired
            // device.
            if (((groups & Zalrafen.Kernel.CModel.BGroup.gHardware) != Zalrafen.Kernel.CModel.BGroup.None) && (this.active && (this.gamepad != null)))
            {
                // While deactivated nothing is read and neither bState nor state is updated, so
                // the first poll afterwards is compared with the last values seen before
                // deactivation.
                if (!base.Deactivated)
                {
                    // GetData is called with renderer.RoundTrip before the State property is read.
                    this.gamepad.GetData(renderer.RoundTrip);
                    Microsoft.DirectX.DirectInput.JoystickState state = this.gamepad.State;
                    byte[] buttons = state.GetButtons();
                    bool changed = false;
                    // Both counts guard against missing or short arrays. For example, a device
                    // reporting four buttons gives newCount 4, so indices 4 to 7 read as released.
                    int oldCount = (this.bState != null) ? this.bState.Length : 0;
                    int newCount = (buttons != null) ? buttons.Length : 0;
                    // Only the first eight button indices are examined; any further buttons on the
                    // device are ignored.
                    for (int i = 0; i < 8; i++)
                    {
                        // Example: bState[2] was 0 and buttons[2] is now 128, so wasPressed is
                        // false and isPressed is true; PressedB3 is queued and B3 is set to true.
                        bool wasPressed = (oldCount > i) && (this.bState[i] != 0);
                        bool isPressed = (newCount > i) && (buttons[i] != 0);
                        if (wasPressed != isPressed)
                        {
                            changed = true;
                            if (isPressed)
                            {
                                // Indices 0 to 7 map to B1 to B8; the three switches below use the
                                // same mapping.
                                switch (i)
                                {
                                    case 0:
                                        this._PressedB1.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 1:
                                        this._PressedB2.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 2:
                                        this._PressedB3.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 3:
                                        this._PressedB4.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 4:
                                        this._PressedB5.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 5:
                                        this._PressedB6.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 6:
                                        this._PressedB7.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 7:
                                        this._PressedB8.EnqueueFire(EventArgs.Empty);
                                        break;
                                }
                            }
                            else
                            {
                                switch (i)
                                {
                                    case 0:
                                        this._ReleasedB1.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 1:
                                        this._ReleasedB2.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 2:
                                        this._ReleasedB3.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 3:
                                        this._ReleasedB4.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 4:
                                        this._ReleasedB5.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 5:
                                        this._ReleasedB6.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 6:
                                        this._ReleasedB7.EnqueueFire(EventArgs.Empty);
                                        break;

                                    case 7:
                                        this._ReleasedB8.EnqueueFire(EventArgs.Empty);
                                        break;
                                }
                            }
                            // Each boolean output is updated after its event has been queued, and
                            // only on a transition.
                            switch (i)
                            {
                                case 0:
                                    this._B1.SetValue(isPressed);
                                    break;

                                case 1:
                                    this._B2.SetValue(isPressed);
                                    break;

                                case 2:
                                    this._B3.SetValue(isPressed);
                                    break;

                                case 3:
                                    this._B4.SetValue(isPressed);
                                    break;

                                case 4:
                                    this._B5.SetValue(isPressed);
                                    break;

                                case 5:
                                    this._B6.SetValue(isPressed);
                                    break;

                                case 6:
                                    this._B7.SetValue(isPressed);
                                    break;

                                case 7:
                                    this._B8.SetValue(isPressed);
                                    break;
                            }
                        }
                    }
                    // Axes are divided by 1000 and Y is also negated; for example, a raw Y of 500
                    // becomes -0.5 and a raw X of 500 becomes 0.5.
                    if (this.state.X != state.X)
                    {
                        changed = true;
                        this._X.Value = ((float) state.X) / 1000f;
                    }
                    if (this.state.Y != state.Y)
                    {
                        changed = true;
                        this._Y.Value = ((float) state.Y) / -1000f;
                    }
                    if (this.state.Z != state.Z)
                    {
                        changed = true;
                        this._Z.Value = ((float) state.Z) / 1000f;
                    }
                    // Stored only after the comparison so the next poll compares against this one.
                    this.bState = buttons;
                    this.state = state;
                    if (changed)
                    {
                        // Adding gOutput before the base call lets the base class handle the
                        // changed outputs in this same pass.
                        groups |= Zalrafen.Kernel.CModel.BGroup.gOutput;
                    }
                }
            }
            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// The setter goes through SetValue on a group-A1 value, so a new ordinal leads to
        /// reacquiring the device on the next validation.
        /// </summary>
        [System.ComponentModel.DefaultValue(0), Zalrafen.Kernel.CModel.VProfile(HardwareSetType.Gamepad), MinMax(0), Category("Device")]
        public int Ordinal
        {
            get
            {
                return this._Ordinal.Value;
            }
            set
            {
                this._Ordinal.SetValue(value);
            }
        }

        /// <summary>
        /// The change reaches polling only after gSettings2 validation copies it into the active
        /// field.
        /// </summary>
        [VCategory("Joystick"), System.ComponentModel.DefaultValue(true)]
        public bool Active
        {
            get
            {
                return this._Active.Value;
            }
            set
            {
                this._Active.SetValue(value);
            }
        }

        /// <summary>
        /// B1 to B8 are read-only bindable outputs that mirror the last polled state of buttons 0
        /// to 7.
        /// </summary>
        [Category("Buttons"), VBindable(VBindableSupport.Output)]
        public bool B1
        {
            get
            {
                return this._B1.Value;
            }
        }

        [VBindable(VBindableSupport.Output), Category("Buttons")]
        public bool B2
        {
            get
            {
                return this._B2.Value;
            }
        }

        [Category("Buttons"), VBindable(VBindableSupport.Output)]
        public bool B3
        {
            get
            {
                return this._B3.Value;
            }
        }

        [Category("Buttons"), VBindable(VBindableSupport.Output)]
        public bool B4
        {
            get
            {
                return this._B4.Value;
            }
        }

        [Category("Buttons"), VBindable(VBindableSupport.Output)]
        public bool B5
        {
            get
            {
                return this._B5.Value;
            }
        }

        [Category("Buttons"), VBindable(VBindableSupport.Output)]
        public bool B6
        {
            get
            {
                return this._B6.Value;
            }
        }

        [VBindable(VBindableSupport.Output), Category("Buttons")]
        public bool B7
        {
            get
            {
                return this._B7.Value;
            }
        }

        [Category("Buttons"), VBindable(VBindableSupport.Output)]
        public bool B8
        {
            get
            {
                return this._B8.Value;
            }
        }

        /// <summary>
        /// X and Z are the raw axis divided by 1000; Y uses the same scale with its sign flipped.
        /// </summary>
        [VBindable(VBindableSupport.Output), Category("Axis")]
        public float X
        {
            get
            {
                return this._X.Value;
            }
        }

        [Category("Axis"), VBindable(VBindableSupport.Output)]
        public float Y
        {
            get
            {
                return this._Y.Value;
            }
        }

        [VBindable(VBindableSupport.Output), Category("Axis")]
        public float Z
        {
            get
            {
                return this._Z.Value;
            }
        }

        protected override VEdition Edition
        {
            get
            {
                return VEdition.PRO;
            }
        }

        public override VSourceType SourceType
        {
            get
            {
                return VSourceType.Hardware;
            }
        }

        /// <summary>
        /// Adds the three groups that ValidateComponent2 tests to the base set, alongside any
        /// groups the base class already declares.
        /// </summary>
        protected override Zalrafen.Kernel.CModel.BGroup InputGroups
        {
            get
            {
                return (base.InputGroups | Zalrafen.Kernel.CModel.BGroup.gSettings2 | Zalrafen.Kernel.CModel.BGroup.A1) | Zalrafen.Kernel.CModel.BGroup.gHardware;
            }
        }

        /// <summary>
        /// Parameter set passed boxed as a ValueType to the generator, which unboxes it to get the
        /// ordinal.
        /// </summary>
        private struct PS
        {
            public readonly int Ordinal;
            public PS(int Ordinal)
            {
                this.Ordinal = Ordinal;
            }

            public override string ToString()
            {
                // For example, ordinal 2 formats as "PS Joystick: #2".
                return string.Format("PS Joystick: #{0}", this.Ordinal);
            }
        }

        /// <summary>
        /// A single shared instance is passed to GetResource, so every InputJoystick uses the same
        /// generator.
        /// </summary>
        private class RG : IResourceGenerator
        {
            public static InputJoystick.RG Singleton = new InputJoystick.RG();

            /// <summary>
            /// Always returns a resource, either the reused one or a new one; when no device could
            /// be opened, its gamepad is null and IsValid is false.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                PS ps = (PS) parameterSet;
                DxGamepad gamepad = null;
                try
                {
                    // Looks up the profile's gamepad entry at the given ordinal and asks it for
                    // the device GUID; a bad index, a failed cast yielding null, or a failing
                    // lookup lands in the catch below.
                    Guid deviceGuid = (Zalrafen.Kernel.Sys.ActiveProfile.Profile[HardwareSetType.Gamepad][ps.Ordinal] as Zalrafen.Kernel.Sys.IProfile_Gamepad).GetDeviceGuid();
                    // An empty GUID means the profile entry names no device, so gamepad stays null
                    // without logging an error.
                    if (deviceGuid != Guid.Empty)
                    {
                        gamepad = new DxGamepad(manager.Renderer.AppForm, deviceGuid);
                    }
                }
                catch (Exception exception)
                {
                    // Any failure is logged with a popup and then treated like "no device":
                    // gamepad stays null and a resource is still returned.
                    VLog.Error("Joystick", "Could not acquire Joystick", exception, VPopup.Default);
                }
                // When a resource is reused, Set disposes the device it held before storing the
                // new one, which may be null.
                if (reuse != null)
                {
                    ((InputJoystick.VResJoystick) reuse).Set(gamepad);
                    return reuse;
                }
                return new InputJoystick.VResJoystick(manager, gamepad);
            }
        }

        /// <summary>
        /// Owns one DxGamepad and disposes it on release or replacement; validity depends only on
        /// holding a device that is not disposed.
        /// </summary>
        private class VResJoystick : VResource
        {
            private DxGamepad gamepad;

            public VResJoystick(VResourceManager resManager, DxGamepad gamepad) : base(resManager, null, typeof(DxGamepad))
            {
                this.Set(gamepad);
            }

            /// <summary>
            /// Both dispose paths release the device when one is held before passing on to the base
            /// class.
            /// </summary>
            protected override void DisposeResource()
            {
                if (this.gamepad != null)
                {
                    this.gamepad.Dispose();
                }
                base.DisposeResource();
            }

            protected override void DisposeUnmanagedResource()
            {
                if (this.gamepad != null)
                {
                    this.gamepad.Dispose();
                }
                base.DisposeUnmanagedResource();
            }

            /// <summary>
            /// Disposes and drops any previous device before storing the new one, so replacing a
            /// device leaves no open handle behind.
            /// </summary>
            public void Set(DxGamepad gamepad)
            {
                if (this.gamepad != null)
                {
                    this.gamepad.Dispose();
                    this.gamepad = null;
                }
                this.gamepad = gamepad;
            }

            public override bool IsAlive
            {
                get
                {
                    return ((this.gamepad != null) && !this.gamepad.IsDisposed);
                }
            }

            /// <summary>
            /// Same test as IsAlive; InputJoystick reads Gamepad only when this is true.
            /// </summary>
            public override bool IsValid
            {
                get
                {
                    return ((this.gamepad != null) && !this.gamepad.IsDisposed);
                }
            }

            public DxGamepad Gamepad
            {
                get
                {
                    return this.gamepad;
                }
            }

            public override object Value
            {
                get
                {
                    return this.gamepad;
                }
            }
        }
    }
}
