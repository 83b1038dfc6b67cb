/*
 * Exposes one game pad as a graph node that publishes eight button states, Pressed and Released
 * events for each button, and three axis values. Validation runs in group stages: group A resolves
 * the device from the site's pipe index and the Ordinal setting, group B caches the Active flag,
 * and group Z polls the device. Polling compares the buttons with the previous poll held in
 * bState, queues an event for each button that changed, and updates the outputs. Serialize and
 * Deserialize must keep the same field order. A pipe index change invalidates group A so the
 * device is looked up again.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Config;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
    /// <summary>
    /// The output values and events below are all built in the lower-case z group, which validation
    /// adds to its groups only when a poll saw a change.
    /// </summary>
    [MetaData]
    public class InputJoystick : InteractiveInputBase, IValueGenerator, IPipeIndexDependant
    {            
        #region [ Private Fields ]
        /// <summary>
        /// Selects which game pad of the resolved machine to use; it is built in groups A and Z,
        /// the groups that resolve and poll the device.
        /// </summary>
        private VInt32 _Ordinal;
        /// <summary>
        /// Built in groups B and Z; validation copies it into the local active field only when
        /// group B runs.
        /// </summary>
        protected VBoolean _Active;
        /// <summary>
        /// Pressed and Released events for buttons 1 to 8; each is only queued with EnqueueFire, on
        /// a change between two polls.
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
        /// Current pressed state of buttons 1 to 8, written only when a poll finds that button
        /// different from bState.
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
        /// Axis outputs: the device's DX, DY and DZ divided by 1000, with DY also negated.
        /// </summary>
        protected VSingle _X;
        protected VSingle _Y;
        protected VSingle _Z;
        #endregion

        #region [ Local Fields ]
        /// <summary>
        /// Device found by the last group A run; null when the site has no pipe index or the
        /// machine reports a negative game pad number, and polling is then skipped.
        /// </summary>
        private DeviceDirectInputGamePad gamepad;
        /// <summary>
        /// Button states from the last poll, always eight entries, used to detect Pressed and
        /// Released edges.
        /// </summary>
        private bool[] bState;
        /// <summary>
        /// Copy of _Active taken during group B validation; this copy, not _Active, gates polling.
        /// </summary>
        private bool active;
        /// <summary>
        /// Pipe index used by the last group A lookup; PipeIndexChanged compares the site's current
        /// index against it.
        /// </summary>
        private int? lastPipeIndex;
        #endregion

        #region << SourceType >>
        public override VSourceType SourceType { get { return VSourceType.Input; } }
        #endregion

        #region << InputGroups >>
        /// <summary>
        /// Adds groups A, B and Z to the base groups so that device lookup, the Active copy and
        /// polling are all part of this node's validation.
        /// </summary>
        protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A | BGroup.B | BGroup.Z; } }
        #endregion

        #region << Constructor >>
        public InputJoystick(VSite site, string name)
            : base(site, name)
        {
            // Ordinal defaults to 0 and Active to true, so a new node polls the first game pad of
            // its machine once one is resolved.
            _Ordinal = new VInt32(BGroup.A | BGroup.Z, this, 0);
            _Active = new VBoolean(BGroup.B | BGroup.Z, this, true);

            // All buttons start released and the axes start at 0, matching the all-false bState
            // set up at the end of the constructor.
            _B1 = new VBoolean(BGroup.z, this, false);
            _B2 = new VBoolean(BGroup.z, this, false);
            _B3 = new VBoolean(BGroup.z, this, false);
            _B4 = new VBoolean(BGroup.z, this, false);
            _B5 = new VBoolean(BGroup.z, this, false);
            _B6 = new VBoolean(BGroup.z, this, false);
            _B7 = new VBoolean(BGroup.z, this, false);
            _B8 = new VBoolean(BGroup.z, this, false);

            _PressedB1 = new VStaticEvent(BGroup.z, this, "PressedB1", "Pressed", Kernel.MetaData.Nodes.InputJoystick_Event_Pressed, "*");
            _PressedB2 = new VStaticEvent(BGroup.z, this, "PressedB2", "Pressed", Kernel.MetaData.Nodes.InputJoystick_Event_Pressed, "*");
            _PressedB3 = new VStaticEvent(BGroup.z, this, "PressedB3", "Pressed", Kernel.MetaData.Nodes.InputJoystick_Event_Pressed, "*");
            _PressedB4 = new VStaticEvent(BGroup.z, this, "PressedB4", "Pressed", Kernel.MetaData.Nodes.InputJoystick_Event_Pressed, "*");
            _PressedB5 = new VStaticEvent(BGroup.z, this, "PressedB5", "Pressed", Kernel.MetaData.Nodes.InputJoystick_Event_Pressed, "*");
            _PressedB6 = new VStaticEvent(BGroup.z, this, "PressedB6", "Pressed", Kernel.MetaData.Nodes.InputJoystick_Event_Pressed, "*");
            _PressedB7 = new VStaticEvent(BGroup.z, this, "PressedB7", "Pressed", Kernel.MetaData.Nodes.InputJoystick_Event_Pressed, "*");
            _PressedB8 = new VStaticEvent(BGroup.z, this, "PressedB8", "Pressed", Kernel.MetaData.Nodes.InputJoystick_Event_Pressed, "*");

            _ReleasedB1 = new VStaticEvent(BGroup.z, this, "ReleasedB1", "Released", Kernel.MetaData.Nodes.InputJoystick_Event_Released, "*");
            _ReleasedB2 = new VStaticEvent(BGroup.z, this, "ReleasedB2", "Released", Kernel.MetaData.Nodes.InputJoystick_Event_Released, "*");
            _ReleasedB3 = new VStaticEvent(BGroup.z, this, "ReleasedB3", "Released", Kernel.MetaData.Nodes.InputJoystick_Event_Released, "*");
            _ReleasedB4 = new VStaticEvent(BGroup.z, this, "ReleasedB4", "Released", Kernel.MetaData.Nodes.InputJoystick_Event_Released, "*");
            _ReleasedB5 = new VStaticEvent(BGroup.z, this, "ReleasedB5", "Released", Kernel.MetaData.Nodes.InputJoystick_Event_Released, "*");
            _ReleasedB6 = new VStaticEvent(BGroup.z, this, "ReleasedB6", "Released", Kernel.MetaData.Nodes.InputJoystick_Event_Released, "*");
            _ReleasedB7 = new VStaticEvent(BGroup.z, this, "ReleasedB7", "Released", Kernel.MetaData.Nodes.InputJoystick_Event_Released, "*");
            _ReleasedB8 = new VStaticEvent(BGroup.z, this, "ReleasedB8", "Released", Kernel.MetaData.Nodes.InputJoystick_Event_Released, "*");

            _X = new VSingle(BGroup.z, this, 0f);
            _Y = new VSingle(BGroup.z, this, 0f);
            _Z = new VSingle(BGroup.z, this, 0f);

            // Starts with no button pressed, so a button already held at the first poll fires its
            // Pressed event.
            this.bState = new bool[8];
        }
        #endregion

        #region << Serialization >>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 and the write order below must match the reads in Deserialize one for one;
            // bState is not written.
            serializer.WriteVersion(1);
            serializer.Write(_Ordinal);
            serializer.Write(_Active);
            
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
            
            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Z);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Fields are read back in exactly the order Serialize wrote them; a change in order or
            // count on either side breaks loading.
            deserializer.ReadVersion(1);
            _Ordinal = (VInt32)deserializer.ReadObject();
            _Active = (VBoolean)deserializer.ReadObject();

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

            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
            _Z = (VSingle)deserializer.ReadObject();

            // bState is rebuilt as all false rather than loaded, so after loading, any button held
            // at the next poll queues a Pressed event even if B1 to B8 were loaded as true.
            this.bState = new bool[8];
        }
        #endregion

        #region << Public Properties >>

        #region Category: Device

        #region Ordinal
        /// <summary>
        /// Device setting; MinMax(0) marks zero as the lowest value offered for the ordinal.
        /// </summary>
        [VCategory("Device")]
        [DefaultValue(0), MinMax(0)]
        [VProfile(MachineDeviceType.Gamepad)]
        public int Ordinal 
        { 
            get { return _Ordinal.Value; } 
            set { _Ordinal.SetValue(value); } 
        } 
        #endregion

        #endregion

        #region Category: Joystick

        #region Active
        /// <summary>
        /// When false, group Z stops polling, so the button and axis outputs keep their last values
        /// and no events are queued.
        /// </summary>
        [VCategory("Joystick")]
        [DefaultValue(true)]
        public bool Active 
        { 
            get { return _Active.Value; } 
            set { _Active.SetValue(value); } 
        } 
        #endregion

        #region B1
        /// <summary>
        /// Read-only output, bindable only as a source; it changes only when a poll sees button 1
        /// change. B2 to B8 work the same way.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Buttons")]
        public bool B1 { get { return _B1.Value; } }
        #endregion

        #region B2
        [VBindable(VBindableSupport.Source)]
        [VCategory("Buttons")]
        public bool B2 { get { return _B2.Value; } }
        #endregion

        #region B3
        [VBindable(VBindableSupport.Source)]
        [VCategory("Buttons")]
        public bool B3 { get { return _B3.Value; } }
        #endregion

        #region B4
        [VBindable(VBindableSupport.Source)]
        [VCategory("Buttons")]
        public bool B4 { get { return _B4.Value; } }
        #endregion

        #region B5
        [VBindable(VBindableSupport.Source)]
        [VCategory("Buttons")]
        public bool B5 { get { return _B5.Value; } }
        #endregion

        #region B6
        [VBindable(VBindableSupport.Source)]
        [VCategory("Buttons")]
        public bool B6 { get { return _B6.Value; } }
        #endregion

        #region B7
        [VBindable(VBindableSupport.Source)]
        [VCategory("Buttons")]
        public bool B7 { get { return _B7.Value; } }
        #endregion

        #region B8
        [VBindable(VBindableSupport.Source)]
        [VCategory("Buttons")]
        public bool B8 { get { return _B8.Value; } }
        #endregion

        #region X
        /// <summary>
        /// Read-only axis output; for example, a DX of 250 gives 0.25.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Axis")]
        public float X { get { return _X.Value; } }
        #endregion

        #region Y

        [VBindable(VBindableSupport.Source)]
        [VCategory("Axis")]
        public float Y { get { return _Y.Value; } }
        #endregion

        #region Z

        [VBindable(VBindableSupport.Source)]
        [VCategory("Axis")]
        public float Z { get { return _Z.Value; } }
        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Invalidates group A only when the site's pipe index differs from the one used by the
        /// last lookup, so an unchanged index does not trigger another device lookup.
        /// </summary>
        void IPipeIndexDependant.PipeIndexChanged(int? newPipeIndex)
        {
            if (Site.PipeIndexPositive != this.lastPipeIndex)
                this.Invalidate(BGroup.A);
        }

        #region [Protected Methods]
        
        /// <summary>
        /// Handles groups A, B and Z in order, then passes the groups on to the base, possibly with
        /// z added when a poll changed something.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // The index is stored before lookup so that PipeIndexChanged can detect a later
                // change even when no game pad is found.
                this.lastPipeIndex = this.Site.PipeIndexPositive;
                // With no pipe index the result is -1; a negative number from GetGamepad also
                // means no device.
                var g = this.lastPipeIndex.HasValue ?
                    MachineManager.LocalInternal[this.lastPipeIndex].GetGamepad(this._Ordinal.Value) : -1;

                if (g >= 0)
                    this.gamepad = renderer.InputManager.GetGamePadForOrdinal(g);
                else
                    this.gamepad = null;
            }

            if ((groups & BGroup.B) != 0)
            {
                // Only group B refreshes this copy, so a change to _Active takes effect once group
                // B is validated.
                this.active = this._Active.Value;
            }

            // Polling needs group Z, the Active copy set, a resolved device, and the node not
            // deactivated; if any of these fails, bState keeps the last polled state.
            if ((groups & BGroup.Z) != 0 && active && gamepad != null && !this.Deactivated)
            {
                bool[] s = gamepad.Buttons;
                bool updated = false;

                // Both lengths are guarded, so a missing or short button array counts the absent
                // buttons as released.
                int bStateLength = this.bState != null ? this.bState.Length : 0;
                int sLength = s != null ? s.Length : 0;

                for (int i = 0; i < 8; i++)
                {
                    // ls is the state at the last poll, rs the current one; only a difference
                    // between them triggers events and output updates.
                    bool ls = bStateLength > i ? this.bState[i] : false;
                    bool rs = sLength > i ? s[i] : false;

                    if (ls != rs)
                    {
                        updated = true;

                        // A change to pressed queues Pressed for that button, a change to released
                        // queues Released; for example, bState[2] false and s[2] true queues
                        // PressedB3 and sets B3 to true.
                        if (rs)
                        {
                            switch (i) {
                                case 0: _PressedB1.EnqueueFire(EventArgs.Empty); break;
                                case 1: _PressedB2.EnqueueFire(EventArgs.Empty); break;
                                case 2: _PressedB3.EnqueueFire(EventArgs.Empty); break;
                                case 3: _PressedB4.EnqueueFire(EventArgs.Empty); break;
                                case 4: _PressedB5.EnqueueFire(EventArgs.Empty); break;
                                case 5: _PressedB6.EnqueueFire(EventArgs.Empty); break;
                                case 6: _PressedB7.EnqueueFire(EventArgs.Empty); break;
                                case 7: _PressedB8.EnqueueFire(EventArgs.Empty); break;
                            }
                        }
                        else
                        {
                            switch (i) {
                                case 0: _ReleasedB1.EnqueueFire(EventArgs.Empty); break;
                                case 1: _ReleasedB2.EnqueueFire(EventArgs.Empty); break;
                                case 2: _ReleasedB3.EnqueueFire(EventArgs.Empty); break;
                                case 3: _ReleasedB4.EnqueueFire(EventArgs.Empty); break;
                                case 4: _ReleasedB5.EnqueueFire(EventArgs.Empty); break;
                                case 5: _ReleasedB6.EnqueueFire(EventArgs.Empty); break;
                                case 6: _ReleasedB7.EnqueueFire(EventArgs.Empty); break;
                                case 7: _ReleasedB8.EnqueueFire(EventArgs.Empty); break;
                            }
                        }

                        // The button output is set after its event is queued, and only for a
                        // button that changed.
                        switch (i)
                        {
                            case 0: _B1.SetValue(rs); break;
                            case 1: _B2.SetValue(rs); break;
                            case 2: _B3.SetValue(rs); break;
                            case 3: _B4.SetValue(rs); break;
                            case 4: _B5.SetValue(rs); break;
                            case 5: _B6.SetValue(rs); break;
                            case 6: _B7.SetValue(rs); break;
                            case 7: _B8.SetValue(rs); break;
                        }
                    }
                }

                // The bool result of each axis SetValue is OR-ed into updated, so axis changes
                // count toward adding group z just like button changes.
                updated |= _X.SetValue(gamepad.DX / 1000f);
                // DY is divided by -1000, so the sign is flipped: a DY of 500 gives -0.5, while a
                // DX of 500 gives 0.5.
                updated |= _Y.SetValue(gamepad.DY / -1000f);
                updated |= _Z.SetValue(gamepad.DZ / 1000f);

                // Stores this poll as the baseline for the next one; buttons missing from s are
                // stored as released.
                for (int i = 0; i < 8; i++)
                    this.bState[i] = sLength > i && s[i];
                
                // Group z is added only after a detected change, so the outputs are validated
                // downstream only when a poll saw something change.
                if (updated)
                    groups |= BGroup.z;
            }

            // The base receives the groups as extended here, including any added z.
            return base.ValidateComponent2(renderer, device, groups);
        } 
        #endregion
    }
}
