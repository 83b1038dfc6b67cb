/*
 * Tracks a Windows Forms key, or any key when Key is None, and exposes its press state as bindable
 * Pressed, NotPressed and KeyCode values plus KeyDown and KeyUp events that can carry the key
 * code. During group A, ValidateComponent2 copies Key, Active and SendEventArg into private
 * fields, and OnInputEvent matches WindowsKeyboard atoms against those copies. KeyEmit sets a flag
 * and invalidates group B; the next validation sends the stroke through the renderer's input
 * manager, optionally as simulated hardware input. Serialize and Deserialize share one field order
 * under version 4.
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

namespace Zalrafen.Basics
{
	[MetaData]
	public class InputKeyboard : InputKeyboardBase, IInputEventReceiver, IDoNotOptimize
	{
		protected VEvent _KeyDown;
		protected VEvent _KeyUp;
		protected VBoolean _Pressed;
		protected VBoolean _NotPressed;
        protected VInt32 _KeyCode;
		protected VBoolean _Active;
		protected VBoolean _SendEventArg;
		protected VInt32 _Key;

		protected VStaticMethod _KeyEmit;
		protected VBoolean _EmitSimulatesHardware;

		public override VSourceType SourceType { get { return VSourceType.Input; } }

		override protected BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.A | BGroup.B; }
		}


		public InputKeyboard(VSite site, string name)
			: base(site, name)
		{
			_Active = new VBoolean(BGroup.A, this, true);
			_Key = new VInt32(BGroup.A, this, (int)Keys.None);

			_Pressed = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, false);
			_NotPressed = new VBoolean(BGroup.a | BGroup.b | BGroup.f, this, true);
            // KeyCode holds the last key matched on KeyDown and is not reset on KeyUp.
            _KeyCode = new VInt32(BGroup.a | BGroup.b | BGroup.f, this, (int)Keys.None);

			_KeyDown = new VStaticEvent(BGroup.a, this, "KeyDown", "KeyEvents", Kernel.MetaData.Nodes.InputDxKeyboard_Event_Pressed);
			_KeyUp = new VStaticEvent(BGroup.a, this, "KeyUp", "KeyEvents", Kernel.MetaData.Nodes.InputDxKeyboard_Event_Released);

			// When set, KeyDown and KeyUp carry the key as VEventArgsInt32 instead of empty
			// arguments.
			_SendEventArg = new VBoolean(BGroup.A, this, false);

			_KeyEmit = new VStaticMethod(BGroup.B, this, "Emit", "KeyEmit");
			_EmitSimulatesHardware = new VBoolean(BGroup.B, this, false);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize reads these nine objects in this exact order, so the two methods must
			// change together.
			serializer.WriteVersion(4);
			serializer.Write(_Active);
			serializer.Write(_Key);
			serializer.Write(_Pressed);
			serializer.Write(_NotPressed);
			serializer.Write(_KeyDown);
			serializer.Write(_KeyUp);
			serializer.Write(_KeyCode);

			serializer.Write(_SendEventArg);

			serializer.Write(_KeyEmit);
			serializer.Write(_EmitSimulatesHardware);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(4);
			_Active = (VBoolean)deserializer.ReadObject();
			_Key = (VInt32)deserializer.ReadObject();
			_Pressed = (VBoolean)deserializer.ReadObject();
			_NotPressed = (VBoolean)deserializer.ReadObject();
			_KeyDown = (VEvent)deserializer.ReadObject();
			_KeyUp = (VEvent)deserializer.ReadObject();
			_KeyCode = (VInt32)deserializer.ReadObject();
			_SendEventArg = (VBoolean)deserializer.ReadObject();

			_KeyEmit = (VStaticMethod)deserializer.ReadObject();
			_EmitSimulatesHardware = (VBoolean)deserializer.ReadObject();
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

		[VBindable(VBindableSupport.Source), VCategory("KeyState")]
		public Keys KeyCode
		{
			get { return (Keys)_KeyCode.Value; }
		}

		[VCategory("Key"), DefaultValue(true)]
		public bool Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}

		[VCategory("Key"), DefaultValue(false)]
		public bool SendEventArg
		{
			get { return _SendEventArg.Value; }
			set { _SendEventArg.SetValue(value); }
		}

		[VCategory("Key")]
		[DefaultValue(Keys.None)]
		[Editor("Zalrafen.Designer.KeyTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		public Keys Key
		{
			get { return (Keys)_Key.Value; }
			set { _Key.SetValue((int)value); }
		}

		[VCategory("Key")]
		protected void KeyEmit(object sender, EventArgs e)
		{
			// The stroke is sent later in ValidateComponent2, so several calls before the next
			// validation of group B send a single stroke.
			HasScheduleEmit = true;
			Invalidate(BGroup.B);
		}
		bool HasScheduleEmit { get; set; }

		[VCategory("Key")]
		[DefaultValue(false)]
		public bool EmitSimulatesHardware
		{
			get { return _EmitSimulatesHardware.Value; }
			set { _EmitSimulatesHardware.SetValue(value); }
		}



		private Keys checkKey = Keys.None;
		private bool active = false;
		private bool sendEventArg = false;
		private string checkKeyName;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				var k = (Keys)_Key.Value;
				// Changing the key drops any press held on the old one; group a is added only when
				// a flag really changed.
				if (k != checkKey)
				{
					if (_Pressed.SetValue(false)) groups |= BGroup.a;
					if (_NotPressed.SetValue(true)) groups |= BGroup.a;
					checkKey = k;
				}
				active = _Active.Value;
				// This is cached alongside active so that OnInputEvent reads the validated value,
				// not the live property.
				sendEventArg = _SendEventArg.Value;
				checkKeyName = null;
			}

			if ((groups & BGroup.B) != 0)
			{
				if (HasScheduleEmit)
				{
					HasScheduleEmit = false;
					renderer.InputManager.EmitWindowsKeyStroke(_Key.Value, _EmitSimulatesHardware.Value);
				}

				groups |= BGroup.b;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
		{
			if (atom.DeviceType != DeviceTypes.WindowsKeyboard) return false;
			if (atom.ID == "KeyDown")
			{
				if (active && !Deactivated)
				{
					Keys k = (Keys)((EventAtomInt)atom).Value;

					// Keys.None acts as a wildcard, so any key press matches and KeyCode reports
					// which key it was. Otherwise the full value, modifier bits included, must
					// equal Key.
					if (checkKey == 0 || k == checkKey)
					{
						bool invalidate = false;
						if (_KeyCode.SetValue((int)k)) invalidate = true;
						// Only the first KeyDown of a press flips the flags.
						if (!_Pressed.Value)
						{
							if (_Pressed.SetValue(true)) invalidate = true;
							if (_NotPressed.SetValue(false)) invalidate = true;
						}

                        // KeyDown fires on every matching atom, repeats included, even when no
                        // flag changed.
                        if (sendEventArg)
                            _KeyDown.EnqueueFire(new VEventArgsInt32((int)k));
						else
							_KeyDown.EnqueueFire(EventArgs.Empty);
						    
						if (invalidate)
						{
							Invalidate(BGroup.B);
						}
					}
				}

			}
			else if (atom.ID == "KeyUp")
			{
				Keys k = (Keys)((EventAtomInt)atom).Value;

				// Only the low 16 bits are compared, which is the key code without the modifier
				// flags. For example, releasing A with Shift held (Keys.A | Keys.Shift) still
				// matches a Key of A. Unlike KeyDown, this branch also runs while inactive.
				if (checkKey == 0 || (((int)k & ushort.MaxValue) == ((int)checkKey & ushort.MaxValue)))
				{
					bool invalidate = false;
					if (_Pressed.Value)
					{
						if (_Pressed.SetValue(false)) invalidate = true;
						if (_NotPressed.SetValue(true)) invalidate = true;
					}

					// KeyUp fires only if the key was recorded as pressed, so a release with no
					// matching press raises nothing.
					if (invalidate)
					{
						if (sendEventArg)
                            _KeyUp.EnqueueFire(new VEventArgsInt32((int)k));
						else
							_KeyUp.EnqueueFire(EventArgs.Empty);

						Invalidate(BGroup.B);
					}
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
					// The name is rebuilt after each validation of group A; for example, Keys.F1
					// gives F1, or (F1) while inactive.
					checkKeyName = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Keys)).ConvertToInvariantString(checkKey);
					if (!active) checkKeyName = string.Format("({0})", checkKeyName);
				}
				return checkKeyName;
			}
			// Setting Name is ignored, and CanChangeName reports false.
			set
			{
				// can not Change Name ! 
			}
		}
		public override bool CanChangeName { get { return false; } }
	}
}
