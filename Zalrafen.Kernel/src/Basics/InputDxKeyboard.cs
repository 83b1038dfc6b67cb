/*
 * Tracks one DirectInput key, chosen by the Key property, and exposes its press state as the
 * bindable Pressed and NotPressed flags plus KeyDown and KeyUp events. Property changes land in
 * group A. ValidateComponent2 copies the key and the Active flag into private fields, and
 * OnInputEvent matches keyboard atoms against those copies rather than the live properties.
 * KeyEmit only sets a flag and invalidates group B; the keystroke is sent during the next
 * validation of B. Serialize and Deserialize must handle the fields in the same order under
 * version 3.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;

using SlimDX.DirectInput;

namespace Zalrafen.Basics
{
	[MetaData]
	public class InputDxKeyboard : InputKeyboardBase, IInputEventReceiver, IDoNotOptimize
	{
		protected VEvent _KeyDown;
		protected VEvent _KeyUp;
		protected VBoolean _Pressed;
		protected VBoolean _NotPressed;
		protected VBoolean _Active;
		protected VInt32 _Key;

		protected VStaticMethod _KeyEmit;

		public override VSourceType SourceType { get { return VSourceType.Input; } }

		override protected BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.A | BGroup.B; }
		}

		public InputDxKeyboard(VSite site, string name)
			: base(site, name)
		{
			// Key defaults to 144, which the rest of the class treats as no key bound: Name shows
			// Unknown and KeyDown atoms are ignored.
			_Active = new VBoolean(BGroup.A, this, true);
			_Key = new VInt32(BGroup.A, this, 144);

			// Pressed and NotPressed start released and are always set together as opposites.
			_Pressed = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, false);
			_NotPressed = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, true);

			_KeyDown = new VStaticEvent(BGroup.a, this, "KeyDown", "KeyEvents", Kernel.MetaData.Nodes.InputDxKeyboard_Event_Pressed);
			_KeyUp = new VStaticEvent(BGroup.a, this, "KeyUp", "KeyEvents", Kernel.MetaData.Nodes.InputDxKeyboard_Event_Released);

			_KeyEmit = new VStaticMethod(BGroup.B, this, "Emit", "KeyEmit");
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The write order below is the stream format, and Deserialize reads the same seven
			// objects in the same order, so a change here needs the matching change there.
			serializer.WriteVersion(3);
			serializer.Write(_Active);
			serializer.Write(_Key);
			serializer.Write(_Pressed);
			serializer.Write(_NotPressed);
			serializer.Write(_KeyDown);
			serializer.Write(_KeyUp);
			serializer.Write(_KeyEmit);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(3);
			_Active = (VBoolean)deserializer.ReadObject();
			_Key = (VInt32)deserializer.ReadObject();
			_Pressed = (VBoolean)deserializer.ReadObject();
			_NotPressed = (VBoolean)deserializer.ReadObject();
			_KeyDown = (VEvent)deserializer.ReadObject();
			_KeyUp = (VEvent)deserializer.ReadObject();
			// Resetting checkKey means the next validation of group A treats any loaded key other
			// than 144 as a change, which clears the press state.
			checkKey = (Key)144;
			_KeyEmit = (VStaticMethod)deserializer.ReadObject();
		}

		[VBindable(VBindableSupport.Source), VCategory("KeyState")]
		public bool Pressed
		{
			get { return _Pressed.Value; }
		}

		[VBindable(VBindableSupport.Source), VCategory("KeyState")]
		public bool NotPressed
		{
			get { return _NotPressed.Value; }
		}

		[VCategory("Key"), DefaultValue(true)]
		public bool Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}

		[VCategory("Key")]
		[DefaultValue((Key)144)]
		[Editor("Zalrafen.Designer.DxKeyTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		public Key Key
		{
			get { return (Key)_Key.Value; }
			set { _Key.SetValue((int)value); }
		}

		[VCategory("Key")]
		protected void KeyEmit(object sender, EventArgs e)
		{
			// The emit is deferred: the flag lasts until ValidateComponent2 handles group B, which
			// sends the stroke once and clears the flag, so two calls before one validation send a
			// single stroke.
			HasScheduledEmit = true;
			Invalidate(BGroup.B);
		}
		bool HasScheduledEmit { get; set; }
        


        private Key checkKey = (Key)144;
		private bool active = false;

		private string checkKeyName;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				var k = (Key)_Key.Value;
				// Switching keys drops any press held on the old key, and adds group a only when a
				// flag really changed, so dependents update.
				if (k != checkKey)
				{
					if (_Pressed.SetValue(false)) groups |= BGroup.a;
					if (_NotPressed.SetValue(true)) groups |= BGroup.a;
					checkKey = k;
				}
				active = _Active.Value;

				// Clearing the cached name makes Name rebuild it from the new key and Active
				// state.
				checkKeyName = null;
			}

			if ((groups & BGroup.B) != 0)
			{
				if (HasScheduledEmit)
				{
					HasScheduledEmit = false;
					renderer.InputManager.EmitDirectXKeyStroke(_Key.Value);
				}

				// Group b is added on every pass through B, whether or not a stroke was sent.
				groups |= BGroup.b;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
		{
            switch (atom.DeviceType)
            {
                case DeviceTypes.Keyboard:
                    {
                        if (atom.ID == "KeyDown")
                        {
                            if (((EventAtomInt)atom).Value == (int)checkKey)
                            {
                                // KeyDown is ignored while inactive, while Deactivated or while no
                                // key is bound. The KeyUp branch below has no such check, so a
                                // release still clears Pressed after deactivation.
                                if (!active || checkKey == (Key)144 || Deactivated) return false;

                                bool invalidate = false;
                                if (_Pressed.SetValue(true)) invalidate = true;
                                if (_NotPressed.SetValue(false)) invalidate = true;

                                // Events fire only when the state really changes, so repeated
                                // KeyDown atoms for a held key raise KeyDown once.
                                if (invalidate)
                                {
                                    _KeyDown.EnqueueFire(EventArgs.Empty);
                                    Invalidate(BGroup.B);
                                }
                            }
                        }
                        else if (atom.ID == "KeyUp")
                        {
                            if (((EventAtomInt)atom).Value == (int)checkKey)
                            {
                                bool invalidate = false;
                                if (_Pressed.SetValue(false)) invalidate = true;
                                if (_NotPressed.SetValue(true)) invalidate = true;

                                if (invalidate)
                                {
                                    _KeyUp.EnqueueFire(EventArgs.Empty);
                                    Invalidate(BGroup.B);
                                }
                            }
                        }
                        break;
                    }
            }

            return false;
		}

		public OptimzationBanReason GetReason()
		{
			return OptimzationBanReason.Sender;
		}

		public override string Name
		{
			get
			{
				if (checkKeyName == null)
				{
                    // For example, a checkKey of A gives A, or (A) while inactive; 144 gives
                    // Unknown.
                    checkKeyName = checkKey == (Key)144 ? "Unknown" : System.ComponentModel.TypeDescriptor.GetConverter(typeof(Key)).ConvertToInvariantString(checkKey);
					if (!active) checkKeyName = string.Format("({0})", checkKeyName);
				}
				return checkKeyName;
			}
			// Setting Name is ignored, and CanChangeName reports false to match.
			set
			{
				// can not Change Name ! 
			}
		}
		public override bool CanChangeName { get { return false; } }
	}
}
