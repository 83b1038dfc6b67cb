/*
 * Watches one DirectInput key and exposes its state as the Pressed/NotPressed outputs and the
 * KeyDown/KeyUp events. The Key and Active values are copied into the cached fields checkKey and
 * active only when ValidateComponent2 runs with the Tick group. OnDxKeyEvent compares each
 * keyboard snapshot against that cached key. It changes outputs and queues events only on
 * transitions, then invalidates Input so the next validation also marks Output. Serialize and
 * Deserialize must keep the same field order.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using Microsoft.DirectX.DirectInput;

namespace Zalrafen.Basics
{
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[VToolBoxItem("DirectInput Key", "", "Icons.Keyboard.png", "Zalrafen.Nodes.Design", ParentItem = typeof(InputKeyboardBase), BaseItem = typeof(InputKeyboardBase))]
	[ClassIcon("Icons.Keyboard.png", "Zalrafen.Nodes.Design")]
	[Category("I/O")]
	public class InputDxKeyboard : InputKeyboardBase, IWindowEventReceiver
	{
		protected VEvent _KeyDown = null;
		protected VEvent _KeyUp = null;

		protected VBoolean _Pressed = null;
		protected VBoolean _NotPressed = null;
		protected VBoolean _Active = null;
		protected VInt32 _Key = null;

		#region Con-/Destructor
		
		public InputDxKeyboard(VSite site, String name):
		base(site, name)
		{
			// Key starts at Key.None, so OnDxKeyEvent returns early until a key is chosen and a
			// Tick validation caches it.
			_Active  = new VBoolean (BGroup.Tick,   this, true);
			_Key     = new VInt32   (BGroup.Tick,   this, (int)Key.None);

			// The two outputs start as complements, and every later change in this class sets both
			// together.
			_Pressed    = new VBoolean(BGroup.Output, this, false);
			_NotPressed = new VBoolean(BGroup.Output, this, true);

			_KeyDown = new VStaticEvent(BGroup.Tick, this, "KeyDown", "KeyEvents", "Occurs if the specified Key is pressed");
			_KeyUp   = new VStaticEvent(BGroup.Tick, this, "KeyUp", "KeyEvents", "Occurs if the specified Key is released");
		}

		#endregion

		#region Linq API

		[VBindable(VBindableSupport.Get)]
		[Category("KeyState")]
		public bool Pressed
		{
			get	{ return _Pressed.Value; }
		}

		[VBindable(VBindableSupport.Get)]
		[Category("KeyState")]
		public bool NotPressed
		{
			get	{ return _NotPressed.Value; }
		}

		[VCategory("Key")]
		[DefaultValue(true)]
		public bool Active
		{
			get	{ return _Active.Value; }
			set { _Active.SetValue(value); }
		}

		[VCategory("Key")]
		[DefaultValue(Key.None)]
		[Editor("Zalrafen.Designer.DxKeyTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		public Key Key
		{
			get { return (Key)(_Key.Value); }
			set { _Key.SetValue((int)value); }
		}

		#endregion

		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 1 writes six objects in this order, and Deserialize reads them back
			// positionally with casts, so reordering either side breaks loading.
			serializer.WriteVersion(1);
			serializer.Write(_Active);
			serializer.Write(_Key);
			serializer.Write(_Pressed);
			serializer.Write(_NotPressed);
			serializer.Write(_KeyDown);
			serializer.Write(_KeyUp);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Active  = (VBoolean)deserializer.ReadObject();
			_Key     = (VInt32)deserializer.ReadObject();
			_Pressed = (VBoolean)deserializer.ReadObject();
			_NotPressed = (VBoolean)deserializer.ReadObject();
			_KeyDown = (VEvent)deserializer.ReadObject();
			_KeyUp   = (VEvent)deserializer.ReadObject();
		}

		#endregion


		public override VSourceType SourceType
		{
			get { return VSourceType.Object; }
		}

		protected override VEdition Edition
		{
			get { return VEdition.Professional; }
		}

		protected override BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.Tick | BGroup.Input; }
		}

		/// <summary>
		/// These caches are refreshed only in ValidateComponent2, so edits to Key or Active affect
		/// keyboard handling only after a Tick validation.
		/// </summary>
		private bool active;
		private string checkKeyName;
		private Key checkKey = Key.None;

		public override bool CanChangeName
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The name is derived from the key and is never stored. For example, Key.A with Active off
		/// yields "(A)", while Key.None yields "None". The setter discards values, consistent with
		/// CanChangeName being false.
		/// </summary>
		public override string Name
		{
			get
			{
				if (checkKeyName == null)
				{
					// The result stays cached until a Tick validation resets checkKeyName to null.
					checkKeyName = checkKey == Key.None ? "None" : System.ComponentModel.TypeDescriptor.GetConverter(typeof(Microsoft.DirectX.DirectInput.Key)).ConvertToInvariantString(checkKey);
					if (!active) checkKeyName = String.Format("({0})", checkKeyName);
				}
				return checkKeyName;
			}
			set
			{
			}
		}


		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Tick) != 0)
			{
				Key newKey = (Key)_Key.Value;
				// Switching keys clears the pressed state without firing KeyUp. If the new key is
				// held, the next keyboard event then fires KeyDown.
				if (newKey != checkKey)
				{
					_Pressed.Value = false;
					_NotPressed.Value = true;
					checkKey = newKey;
				}

				active = _Active.Value;
				
				checkKeyName = null;

				// Any Tick change also requests an Update pass.
				groups |= BGroup.Update;
			}

			if ((groups & BGroup.Input) != 0)
			{
				// The Input invalidation raised by OnDxKeyEvent is turned into Output here, so
				// whatever reads Pressed/NotPressed is revalidated.
				groups |= BGroup.Output;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		#region IWindowEventReceiver Members

		public void OnWindowsEvent(VRenderer renderer, VDevice device, WindowEventType weType, Object sender, EventArgs e)
		{
		}

		public void OnDxKeyEvent(VRenderer renderer, VDevice device, Microsoft.DirectX.DirectInput.KeyboardState keyState)
		{
			// Nothing happens while the node is inactive, has no key, or is Deactivated, so no
			// events fire.
			if (!active || checkKey == Key.None || Deactivated) return;
			if (keyState[checkKey])
			{
				// Fires once on the transition, as the Pressed outputs change.
				if (!_Pressed.Value)
				{
					_KeyDown.EnqueueFire(EventArgs.Empty, 0);
					_Pressed.SetValue(true);
					_NotPressed.SetValue(false);
					Invalidate(BGroup.Input);
				}
			}
			else
			{
				// Likewise fires once on the release.
				if (_Pressed.Value)
				{
					_KeyUp.EnqueueFire(EventArgs.Empty, 0);
					_Pressed.SetValue(false);
					_NotPressed.SetValue(true);
					Invalidate(BGroup.Input);
				}
			}
		}

		public void OnDxMouseEvent(VRenderer renderer, VDevice device, DxMouseState mouseState)
		{
		}

		#endregion
	}
}
