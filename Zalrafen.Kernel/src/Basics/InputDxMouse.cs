/*
 * Turns mouse input atoms into bindable button states, per-validation relative motion, a running
 * cumulated position, and pressed, released and wheel events. OnInputEvent adds incoming motion
 * into the dx/dy/dz fields and the cumulated values, and writes button atoms into both the private
 * buttons array and B1..B8. ValidateComponent2 later copies the Active setting into the cached
 * active flag and, on a Z pass, publishes dx/dy/dz as RelativeX/Y/Z before zeroing them. Serialize
 * and Deserialize must read and write the fields in the same order, and after deserialization the
 * cumulated axes restart at zero.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Basics
{
	using Nodes = Zalrafen.Kernel.MetaData.Nodes;
	[MetaData]
    public class InputDxMouse : InputMouse, IInputEventReceiver, IManagedCategories, IValueGenerator
	{
		#region Sorted Cats

#pragma warning disable 0169
		/// <summary>
		/// Category order handed out by GetSortedCats for property display; Localizable(false)
		/// keeps these names out of translation because they must match the VCategory strings used
		/// below.
		/// </summary>
		[Localizable(false)]
		static string[] SORTED = new string[] { "Input", "Mouse", "Cumulated", "Relative", "Buttons", "Pressed", "Released", "Wheel" };
#pragma warning restore 0169

		public bool CanSort { get { return true; } }
		public string[] GetDefaultCollapsed() { return null; }
		public string[] GetSortedCats() { return SORTED; }

        #endregion

        #region Meta

        /// <summary>
        /// Exposed method node built with the names "ResetCumulated" and "ResetAbsolut"; calling
        /// ResetAbsolut zeroes only the three cumulated axes, and leaves the relative values and
        /// buttons untouched.
        /// </summary>
        VStaticMethod _ResetAbsolut;
		protected VBoolean _Active;
        /// <summary>
        /// Holds an ActiveButtons value as a plain int: -1 means any button, and 0..7 is an index
        /// into the buttons array.
        /// </summary>
        protected VInt32 _CumulateOnButton;

		/// <summary>
		/// Declared as VEvent but constructed as VStaticEvent; Deserialize also reads them back as
		/// VEvent.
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

		protected VStaticEvent _WheelUp;
		protected VStaticEvent _WheelDown;

		/// <summary>
		/// Output states for the bindable B1..B8 properties; only OnInputEvent changes them, and
		/// only through SetValue.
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
		/// Relative values hold the motion summed since the last Z validation, while Cumulated
		/// values keep a running total until ResetAbsolut clears them.
		/// </summary>
		protected VInt32 _RelativeX;
		protected VInt32 _RelativeY;
		protected VInt32 _RelativeZ;
		protected VInt32 _CumulatedX;
		protected VInt32 _CumulatedY;
		protected VInt32 _CumulatedZ;

		public InputDxMouse(VSite site, string name) : base(site, name)
		{
            // Settings are created in group A, which ValidateComponent2 checks before refreshing
            // the cached active flag; both outputs and events are created in lowercase groups.
            _Active = new VBoolean(BGroup.A, this, true);
            _CumulateOnButton = new VInt32(BGroup.A, this, -1);
			_ResetAbsolut = new VStaticMethod(BGroup.A, this, "ResetCumulated", "ResetAbsolut");

			_B1 = new VBoolean(BGroup.a | BGroup.f, this, false);
			_B2 = new VBoolean(BGroup.a | BGroup.f, this, false);
			_B3 = new VBoolean(BGroup.a | BGroup.f, this, false);
			_B4 = new VBoolean(BGroup.a | BGroup.f, this, false);
			_B5 = new VBoolean(BGroup.a | BGroup.f, this, false);
			_B6 = new VBoolean(BGroup.a | BGroup.f, this, false);
			_B7 = new VBoolean(BGroup.a | BGroup.f, this, false);
			_B8 = new VBoolean(BGroup.a | BGroup.f, this, false);

			_PressedB1 = new VStaticEvent(BGroup.a, this, "PressedB1", "Pressed", Nodes.InputDxMouse_Event_Pressed_Tooltip, "*");
			_PressedB2 = new VStaticEvent(BGroup.a, this, "PressedB2", "Pressed", Nodes.InputDxMouse_Event_Pressed_Tooltip, "*");
			_PressedB3 = new VStaticEvent(BGroup.a, this, "PressedB3", "Pressed", Nodes.InputDxMouse_Event_Pressed_Tooltip, "*");
			_PressedB4 = new VStaticEvent(BGroup.a, this, "PressedB4", "Pressed", Nodes.InputDxMouse_Event_Pressed_Tooltip, "*");
			_PressedB5 = new VStaticEvent(BGroup.a, this, "PressedB5", "Pressed", Nodes.InputDxMouse_Event_Pressed_Tooltip, "*");
			_PressedB6 = new VStaticEvent(BGroup.a, this, "PressedB6", "Pressed", Nodes.InputDxMouse_Event_Pressed_Tooltip, "*");
			_PressedB7 = new VStaticEvent(BGroup.a, this, "PressedB7", "Pressed", Nodes.InputDxMouse_Event_Pressed_Tooltip, "*");
			_PressedB8 = new VStaticEvent(BGroup.a, this, "PressedB8", "Pressed", Nodes.InputDxMouse_Event_Pressed_Tooltip, "*");

			_ReleasedB1 = new VStaticEvent(BGroup.a, this, "ReleasedB1", "Released", Nodes.InputDxMouse_Event_Released_Tooltip, "*");
			_ReleasedB2 = new VStaticEvent(BGroup.a, this, "ReleasedB2", "Released", Nodes.InputDxMouse_Event_Released_Tooltip, "*");
			_ReleasedB3 = new VStaticEvent(BGroup.a, this, "ReleasedB3", "Released", Nodes.InputDxMouse_Event_Released_Tooltip, "*");
			_ReleasedB4 = new VStaticEvent(BGroup.a, this, "ReleasedB4", "Released", Nodes.InputDxMouse_Event_Released_Tooltip, "*");
			_ReleasedB5 = new VStaticEvent(BGroup.a, this, "ReleasedB5", "Released", Nodes.InputDxMouse_Event_Released_Tooltip, "*");
			_ReleasedB6 = new VStaticEvent(BGroup.a, this, "ReleasedB6", "Released", Nodes.InputDxMouse_Event_Released_Tooltip, "*");
			_ReleasedB7 = new VStaticEvent(BGroup.a, this, "ReleasedB7", "Released", Nodes.InputDxMouse_Event_Released_Tooltip, "*");
			_ReleasedB8 = new VStaticEvent(BGroup.a, this, "ReleasedB8", "Released", Nodes.InputDxMouse_Event_Released_Tooltip, "*");

			_WheelUp = new VStaticEvent(BGroup.a, this, "WheelUp", "Wheel", Nodes.InputDxMouse_Event_WheelUp_Tooltip, "*");
			_WheelDown = new VStaticEvent(BGroup.a, this, "WheelDown", "Wheel", Nodes.InputDxMouse_Event_WheelDown_Tooltip, "*");

            _RelativeX = new VInt32(BGroup.a | BGroup.f, this, 0);
            _RelativeY = new VInt32(BGroup.a | BGroup.f, this, 0);
            _RelativeZ = new VInt32(BGroup.a | BGroup.f, this, 0);
            _CumulatedX = new VInt32(BGroup.a | BGroup.f, this, 0);
            _CumulatedY = new VInt32(BGroup.a | BGroup.f, this, 0);
			_CumulatedZ = new VInt32(BGroup.a | BGroup.f, this, 0);

		}        
        
		/// <summary>
		/// The write order here is the read order in Deserialize, under version 2: settings,
		/// buttons, pressed events, released events, relative then cumulated axes, the reset
		/// method, and finally the wheel events.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);
            serializer.Write(_Active);
            serializer.Write(_CumulateOnButton);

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
			// Each ReadObject result is cast to the type written at the same position, so
			// reordering either method makes these casts throw or bind the wrong values.
			deserializer.ReadVersion(2);
			_Active = (VBoolean) deserializer.ReadObject();
            _CumulateOnButton = (VInt32)deserializer.ReadObject();

			_B1 = (VBoolean) deserializer.ReadObject();
			_B2 = (VBoolean) deserializer.ReadObject();
			_B3 = (VBoolean) deserializer.ReadObject();
			_B4 = (VBoolean) deserializer.ReadObject();
			_B5 = (VBoolean) deserializer.ReadObject();
			_B6 = (VBoolean) deserializer.ReadObject();
			_B7 = (VBoolean) deserializer.ReadObject();
			_B8 = (VBoolean) deserializer.ReadObject();

			_PressedB1 = (VEvent) deserializer.ReadObject();
			_PressedB2 = (VEvent) deserializer.ReadObject();
			_PressedB3 = (VEvent) deserializer.ReadObject();
			_PressedB4 = (VEvent) deserializer.ReadObject();
			_PressedB5 = (VEvent) deserializer.ReadObject();
			_PressedB6 = (VEvent) deserializer.ReadObject();
			_PressedB7 = (VEvent) deserializer.ReadObject();
            _PressedB8 = (VEvent)deserializer.ReadObject();

			_ReleasedB1 = (VEvent) deserializer.ReadObject();
			_ReleasedB2 = (VEvent) deserializer.ReadObject();
			_ReleasedB3 = (VEvent) deserializer.ReadObject();
			_ReleasedB4 = (VEvent) deserializer.ReadObject();
			_ReleasedB5 = (VEvent) deserializer.ReadObject();
			_ReleasedB6 = (VEvent) deserializer.ReadObject();
			_ReleasedB7 = (VEvent) deserializer.ReadObject();
            _ReleasedB8 = (VEvent)deserializer.ReadObject();

			_RelativeX = (VInt32) deserializer.ReadObject();
			_RelativeY = (VInt32) deserializer.ReadObject();
			_RelativeZ = (VInt32) deserializer.ReadObject();
			_CumulatedX = (VInt32) deserializer.ReadObject();
			_CumulatedY = (VInt32) deserializer.ReadObject();
            _CumulatedZ = (VInt32)deserializer.ReadObject();

			_ResetAbsolut = (VStaticMethod) deserializer.ReadObject();
            _WheelUp = (VStaticEvent)deserializer.ReadObject();
            _WheelDown = (VStaticEvent)deserializer.ReadObject();
		}

		/// <summary>
		/// Cumulated axes are zeroed before the base handler runs, so a loaded object starts from
		/// zero whatever totals were stored.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			ResetAbsolut(this, null);
			base.OnDeserialization(sender);
		}

		[VCategory("Mouse")]
		[ManagedIcon("AppIcons.Misc.Reset")]
		void ResetAbsolut(object sender, System.EventArgs e)
		{
			_CumulatedX.SetValue(0);
			_CumulatedY.SetValue(0);
			_CumulatedZ.SetValue(0);
		}

		#endregion

		/// <summary>
		/// Any is -1 and B1..B8 map to 0..7, so any value other than Any can index the buttons
		/// array directly.
		/// </summary>
		public enum ActiveButtons
		{ Any = -1, B1 = 0, B2 = 1, B3 = 2, B4 = 3, B5 = 4, B6 = 5, B7 = 6, B8 = 7 };

        [VCategory("Mouse"), DefaultValue(true), Sort(1, 0)]
		public bool Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}

        [VCategory("Mouse"), DefaultValue(ActiveButtons.Any), Sort(2, 0)]
        public ActiveButtons CumulateOnButton
        {
            // The stored int is cast back without range checking; a value outside -1..7 fails the
            // (n & 7) == n test in OnInputEvent, so nothing is cumulated.
            get { return (ActiveButtons)_CumulateOnButton.Value; }
            set { _CumulateOnButton.SetValue((int)value); }
        }

		[VBindable(VBindableSupport.Source), VCategory("Buttons")]
		public bool B1 { get { return _B1.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Buttons")]
		public bool B2 { get { return _B2.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Buttons")]
		public bool B3 { get { return _B3.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Buttons")]
		public bool B4 { get { return _B4.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Buttons")]
		public bool B5 { get { return _B5.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Buttons")]
		public bool B6 { get { return _B6.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Buttons")]
		public bool B7 { get { return _B7.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Buttons")]
		public bool B8 { get { return _B8.Value; } }

		[VBindable(VBindableSupport.Source), VCategory("Relative")]
		public int RelativeX { get { return _RelativeX.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Relative")]
		public int RelativeY { get { return _RelativeY.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Relative")]
		public int RelativeZ { get { return _RelativeZ.Value; } }

		[VBindable(VBindableSupport.Source), VCategory("Cumulated")]
		public int CumulatedX { get { return _CumulatedX.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Cumulated")]
		public int CumulatedY { get { return _CumulatedY.Value; } }
		[VBindable(VBindableSupport.Source), VCategory("Cumulated")]
		public int CumulatedZ { get { return _CumulatedZ.Value; } }


		public override VSourceType SourceType
		{
			get { return VSourceType.Input; }
		}

		protected override BGroup InputGroups
		{
			// Adds A and Z to the base groups so that ValidateComponent2 sees both the settings
			// pass and the relative-motion pass.
			get { return base.InputGroups | BGroup.A | BGroup.Z; }
		}

        
		/// <summary>
		/// Cached state shared between OnInputEvent and ValidateComponent2: active mirrors _Active,
		/// buttons is allocated on the first mouse atom, and dx/dy/dz sum raw motion between Z
		/// validations.
		/// </summary>
		bool active;
		bool[] buttons;
		int dx;
		int dy;
		int dz;

		/// <summary>
		/// For example, RelativePosition atoms with X = 3 and then X = -1 arriving before
		/// validation leave dx = 2, so RelativeX becomes 2 and dx returns to 0; the f group is
		/// added only when at least one SetValue returns true.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
            if ((groups & BGroup.A) != 0)
            {
                active = _Active.Value;
                groups |= BGroup.a;
            }
            if ((groups & BGroup.Z) != 0)
            {
                bool dirty = false;
                dirty |= _RelativeX.SetValue(this.dx);
                dirty |= _RelativeY.SetValue(this.dy);
                dirty |= _RelativeZ.SetValue(this.dz);
                // Zeroing here makes each Z pass report only the motion received since the
                // previous one; without it the relative values would keep growing like the
                // cumulated ones.
                this.dx = this.dy = this.dz = 0;
                if (dirty) groups |= BGroup.f;
            }
			return base.ValidateComponent2(renderer, device, groups);
		}

		/// <summary>
		/// Motion and press handling are suppressed when the cached active flag is false or
		/// Deactivated is set, but button atoms are still recorded so that press state stays
		/// correct.
		/// </summary>
		public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
		{
			bool deactivate = false;

            if (!active || Deactivated)
            {
				deactivate = true;
			}

			// Non-mouse atoms return before the buttons array is allocated, so the array exists
			// only once a mouse atom has arrived.
			if (atom.DeviceType != DeviceTypes.Mouse) return false;
			if (buttons == null) buttons = new bool[8];

			int n = -1;
			VBoolean b = null;
			VEvent p = null;
			VEvent r = null;

			if (atom.ID == "RelativePosition")
			{
				// While deactivated, motion is dropped completely: it is neither summed into
				// dx/dy/dz nor cumulated, and no wheel event fires.
				if (deactivate) return false;
				var pa = (EventAtomPosition)atom;
				dx += (int)pa.X;
				dy += (int)pa.Y;
				dz += (int)pa.Z;
                var cumulateOn = (ActiveButtons)_CumulateOnButton.Value;
                int cumulateOnButton = (int)cumulateOn;
                // With CumulateOnButton = B2 (value 1), 1 & 7 is 1, so motion is cumulated only
                // while buttons[1] is true, and buttons[1] is set by Button2 atoms; Any skips the
                // array lookup entirely.
                if (cumulateOn == ActiveButtons.Any || ((cumulateOnButton & 7) == cumulateOnButton && buttons[cumulateOnButton]))
                {
					// Cumulate only when Cumulate on Button (1..8)/Any is selected and corresponding button is pressed 
					_CumulatedX.SetValue(_CumulatedX.Value + (int)pa.X);
					_CumulatedY.SetValue(_CumulatedY.Value + (int)pa.Y);
					_CumulatedZ.SetValue(_CumulatedZ.Value + (int)pa.Z);
				}

				// The sign of Z alone picks the wheel event, so one atom fires at most one event
				// however large its Z is, and Z = 0 fires neither.
				if ((int)pa.Z > 0)
                { 
                    _WheelUp.EnqueueFire(EventArgs.Empty);
                }
                else if ((int)pa.Z < 0)
                {
                    _WheelDown.EnqueueFire(EventArgs.Empty);
                }
                // Invalidating group A schedules a validation pass that refreshes the cached
                // active flag.
                Invalidate(BGroup.A);
			}
			else if (atom.ID == "Button1") { n = 0; b = _B1; p = _PressedB1; r = _ReleasedB1; }
			else if (atom.ID == "Button2") { n = 1; b = _B2; p = _PressedB2; r = _ReleasedB2; }
			else if (atom.ID == "Button3") { n = 2; b = _B3; p = _PressedB3; r = _ReleasedB3; }
			else if (atom.ID == "Button4") { n = 3; b = _B4; p = _PressedB4; r = _ReleasedB4; }
			else if (atom.ID == "Button5") { n = 4; b = _B5; p = _PressedB5; r = _ReleasedB5; }
			else if (atom.ID == "Button6") { n = 5; b = _B6; p = _PressedB6; r = _ReleasedB6; }
			else if (atom.ID == "Button7") { n = 6; b = _B7; p = _PressedB7; r = _ReleasedB7; }
			else if (atom.ID == "Button8") { n = 7; b = _B8; p = _PressedB8; r = _ReleasedB8; }

			// Only the eight ButtonN IDs set b, so any other atom ID falls through to the final
			// return; these atoms are expected to be EventAtomBoolean, and the cast throws
			// otherwise.
			if (b != null)
			{
				bool pressed = ((EventAtomBoolean)atom).Value;

				// always update button states, even if deactivated
				buttons[n] = pressed;

				// A press while deactivated is recorded in buttons but not published, whereas a
				// release always passes; so a button pressed while active and released after
				// deactivation still sets its B value to false and fires Released.
				if (!pressed || !deactivate)
				{
					// when deactivated, only allow release, never press events
					if (b.SetValue(pressed))
					{
						if (pressed)
                        {
                            p.EnqueueFire(EventArgs.Empty);
                        }
                        else
                        {
                            r.EnqueueFire(EventArgs.Empty);
                        }
					}
				}
				// Button atoms invalidate group A even when nothing was published, so the next
				// validation pass can pick up an Active change.
				Invalidate(BGroup.A);
			}

			// Every path through this method returns false, including the mouse atoms it has
			// handled.
			return false;
		}

	}
}
