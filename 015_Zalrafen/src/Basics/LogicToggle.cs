/*
 * Holds a single boolean state driven by three method pins: On sets it true, Off sets it false and
 * Toggle flips it. Each handler raises an AnyPin invalidation only when SetValue reports a change,
 * and validation always adds the State group. State is exposed read-only but dynamically bindable,
 * and the state plus all three method objects are written to and read back from the stream.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.ComponentModel.Design;

namespace Zalrafen.Basics {
    [Category("Logic")]
    [ClassIcon("Icons.Toggle.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem("Toggle", "Toggle", "Icons.Toggle.png", "Zalrafen.Nodes.Design")]
    public class LogicToggle : LogicBase {
        #region Instantiation
        protected VBoolean _State;

        protected override BGroup InputGroups {
            get {
                return BGroup.AnyPin;
            }
        }


        /// <summary>
        /// Each pin's last constructor argument matches the name of its handler method below; the
        /// constructor creates them On, Off, Toggle, but the stream order is Off, On, Toggle, and
        /// Serialize and Deserialize must keep that same order.
        /// </summary>
        private VStaticMethod _Off, _On, _Toggle;

        public LogicToggle(VSite site, string name) : base(site, name) {
            _State = new VBoolean(BGroup.State, this, false);
            _On = new VStaticMethod(BGroup.AnyPin, this, "On", "Method_On");
            _Off = new VStaticMethod(BGroup.AnyPin, this, "Off", "Method_Off");
            _Toggle = new VStaticMethod(BGroup.AnyPin, this, "Toggle", "Method_Toggle");
        }
        #endregion

        #region ValidateComponent
        /// <summary>
        /// ORs State into the incoming groups, so AnyPin becomes AnyPin | State before being
        /// returned.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
            groups |= BGroup.State;
            return groups;
        }
        #endregion

        #region Properties

        [Category("State"), VBindable(VBindableSupport.Dynamic)]
        public bool State {
            get {
                return _State.Value;
            }
        }
        #endregion

        #region Methods

        [Category("Toggle")]
        void Method_Off(object sender, EventArgs e) {
            // An AnyPin invalidation is raised only when SetValue returns true; On and Toggle
            // follow the same pattern.
            if (!_State.SetValue(false)) return;

            Invalidate(BGroup.AnyPin);
        }

        [Category("Toggle")]
        void Method_On(object sender, EventArgs e) {
            if (!_State.SetValue(true)) return;

            Invalidate(BGroup.AnyPin);
        }
        [Category("Toggle")]
        void Method_Toggle(object sender, EventArgs e) {
            // Writes the negation of the current value, so true becomes false and false becomes
            // true.
            if (!_State.SetValue(!_State.Value)) return;

            Invalidate(BGroup.AnyPin);
        }

        #endregion

        #region Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_State);
            serializer.Write(_Off);
            serializer.Write(_On);
            serializer.Write(_Toggle);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(1);
            _State = (VBoolean)deserializer.ReadObject();
            _Off = (VStaticMethod)deserializer.ReadObject();
            _On = (VStaticMethod)deserializer.ReadObject();
            _Toggle = (VStaticMethod)deserializer.ReadObject();
        }
        #endregion
    }
}
