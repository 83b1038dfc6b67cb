using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using SlimDX.DirectInput;

namespace Zalrafen.Kernel.Input
{
	/// <summary> The Windows mouse as the client sees it: its last position and the buttons that are down. </summary>
	public class DeviceWindowsMouse : VirtualDevice
	{
		public Size OutputWindowSize { get; set; }
		public PointF Position { get; private set; }
		public MouseButtons Buttons { get; private set; }

		public DeviceWindowsMouse() : base(DeviceTypes.Mouse)
		{
			DeviceID = -1;
		}

		public override void Feed(EventAtom atom)
		{
			if(atom.ID == MouseEvents.Position.ToString() && atom is EventAtomPosition)
			{
				var p = (EventAtomPosition)atom;
				Position = new PointF(p.X, p.Y);
			}
			else if(atom.ID == MouseEvents.ButtonDown.ToString() && atom is EventAtomInt)
				Buttons |= (MouseButtons)((EventAtomInt)atom).Value;
			else if(atom.ID == MouseEvents.ButtonUp.ToString() && atom is EventAtomInt)
				Buttons &= ~(MouseButtons)((EventAtomInt)atom).Value;
		}
	}

	/// <summary> A game pad as the client sees it: "Button1".."Button8" and the axes "DX", "DY", "DZ" (-1000..1000). </summary>
	public class DeviceDirectInputGamePad : VirtualDevice
	{
		public bool[] Buttons { get; private set; }
		public int DX { get; private set; }
		public int DY { get; private set; }
		public int DZ { get; private set; }

		public DeviceDirectInputGamePad() : base(DeviceTypes.GamePad)
		{
			Buttons = new bool[8];
		}

		public override void Feed(EventAtom atom)
		{
			int n;
			if(atom.ID.StartsWith("Button", StringComparison.Ordinal) && atom is EventAtomBoolean
				&& int.TryParse(atom.ID.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1 && n <= Buttons.Length)
				Buttons[n - 1] = ((EventAtomBoolean)atom).Value;
			else if(atom is EventAtomInt)
			{
				int v = ((EventAtomInt)atom).Value;
				if(atom.ID == "DX") DX = v;
				else if(atom.ID == "DY") DY = v;
				else if(atom.ID == "DZ") DZ = v;
			}
		}
	}

	/// <summary>
	/// The tracked VR controllers as touches: each controller's "TouchAdd"/"TouchMove"/
	/// "TouchRemove" atoms make its touch events, and the last event of each controller stays in
	/// <see cref="TouchEventsHistory"/>.
	/// </summary>
	public class DeviceVRController : VirtualDevice
	{
		private readonly Dictionary<string, TouchVR> alive = new Dictionary<string, TouchVR>();

		public List<DeviceMultiTouch.TouchEventEntry> TouchEvents { get; private set; }
		public Dictionary<string, TouchVR> ActiveTouches { get { return alive; } }
		/// <summary> The latest event of each controller, by its device ID. </summary>
		public Dictionary<int, DeviceMultiTouch.TouchEventEntry> TouchEventsHistory { get; private set; }

		public DeviceVRController() : base(DeviceTypes.VrTouch)
		{
			TouchEvents = new List<DeviceMultiTouch.TouchEventEntry>();
			TouchEventsHistory = new Dictionary<int, DeviceMultiTouch.TouchEventEntry>();
		}

		public override void BeginFrame()
		{
			TouchEvents.Clear();
		}

		public override void Feed(EventAtom atom)
		{
			var va = atom as EventAtomVR;
			if(va == null)
				return;

			string id = DeviceMultiTouch.ComplexID(va.DeviceID, va.TouchID);
			TouchVR touch;
			DeviceMultiTouch.TouchState state;
			if(va.ID == "TouchAdd" || (va.ID == "TouchMove" && !alive.ContainsKey(id)))
			{
				touch = new TouchVR(id, Touch.TouchType.VRController, va.TouchGroups);
				alive[id] = touch;
				state = DeviceMultiTouch.TouchState.Down;
			}
			else if(va.ID == "TouchMove" || va.ID == "TouchRemove")
			{
				if(!alive.TryGetValue(id, out touch))
					return;
				state = va.ID == "TouchMove" ? DeviceMultiTouch.TouchState.Move : DeviceMultiTouch.TouchState.Up;
				if(state == DeviceMultiTouch.TouchState.Up)
					alive.Remove(id);
			}
			else
				return;

			touch.TouchGroups = va.TouchGroups;
			touch.IntersectMode = va.Method;
			touch.Range = va.Range;
			touch.Gravity = va.Gravity;
			touch.TouchMatrix = va.Pose;
			touch.ButtonsPressed = va.ButtonsPressed;
			touch.TriggerButtonMask = va.TriggerButtonMask;
			touch.PadX = va.PadX;
			touch.PadY = va.PadY;
			touch.Pressure = (va.ButtonsPressed & va.TriggerButtonMask) != 0 ? 1.0f : 0.0f;

			var entry = new DeviceMultiTouch.TouchEventEntry(touch, state);
			TouchEvents.Add(entry);
			TouchEventsHistory[va.DeviceID] = entry;
		}

		/// <summary> The latest event of a controller; an empty entry if it sent none. </summary>
		public DeviceMultiTouch.TouchEventEntry GetLatestTouchFromHistory(int deviceID)
		{
			DeviceMultiTouch.TouchEventEntry entry;
			return TouchEventsHistory.TryGetValue(deviceID, out entry) ? entry : new DeviceMultiTouch.TouchEventEntry(null, DeviceMultiTouch.TouchState.Up);
		}

		public override void ClearAllTouches()
		{
			foreach(var touch in alive.Values)
				TouchEvents.Add(new DeviceMultiTouch.TouchEventEntry(touch, DeviceMultiTouch.TouchState.Up));
			alive.Clear();
		}
	}

	/// <summary> The keys held down, followed from a keyboard's "KeyDown"/"KeyUp" atoms. </summary>
	public class InputRawKeyboardState
	{
		private readonly int deviceID;
		private readonly HashSet<Keys> down = new HashSet<Keys>();

		/// <summary> A device ID below zero follows every keyboard. </summary>
		public InputRawKeyboardState(int deviceID)
		{
			this.deviceID = deviceID;
		}

		/// <summary> True if the atom was a key event of this state's keyboard. </summary>
		public bool OnEvent(EventAtom atom)
		{
			var ai = atom as EventAtomInt;
			if(ai == null || (atom.DeviceType != DeviceTypes.Keyboard && atom.DeviceType != DeviceTypes.WindowsKeyboard)
				|| (deviceID >= 0 && atom.DeviceID != deviceID))
				return false;
			Keys k = (Keys)ai.Value & Keys.KeyCode;
			if(atom.ID == KeyboardKeys.KeyDown.ToString())
				down.Add(k);
			else if(atom.ID == KeyboardKeys.KeyUp.ToString())
				down.Remove(k);
			else
				return false;
			return true;
		}

		public bool IsDown(Key key)
		{
			Keys k;
			return Enum.TryParse(key.ToString(), out k) && down.Contains(k);
		}

		public bool IsShift { get { return down.Contains(Keys.ShiftKey) || down.Contains(Keys.LShiftKey) || down.Contains(Keys.RShiftKey); } }
		public bool IsCtrl { get { return down.Contains(Keys.ControlKey) || down.Contains(Keys.LControlKey) || down.Contains(Keys.RControlKey); } }
		public bool IsAlt { get { return down.Contains(Keys.Menu) || down.Contains(Keys.LMenu) || down.Contains(Keys.RMenu); } }

		public void Clear()
		{
			down.Clear();
		}
	}

	/// <summary> The mouse motion since it was last read, summed from a mouse's "RelativePosition" (x, y, wheel) atoms. </summary>
	public class InputRawMouseState
	{
		private readonly int deviceID;
		private float dx, dy, dz;

		public InputRawMouseState(int deviceID)
		{
			this.deviceID = deviceID;
		}

		public bool OnEvent(EventAtom atom)
		{
			var p = atom as EventAtomPosition;
			if(p == null || atom.DeviceType != DeviceTypes.Mouse || atom.ID != MouseEvents.RelativePosition.ToString()
				|| (deviceID >= 0 && atom.DeviceID != deviceID))
				return false;
			dx += p.X;
			dy += p.Y;
			dz += p.Z;
			return true;
		}

		/// <summary> Adds the motion since the last call to the given values and starts over. </summary>
		public void GetRelativePosition(ref float x, ref float y, ref float wheel)
		{
			x += dx;
			y += dy;
			wheel += dz;
			Clear();
		}

		public void Clear()
		{
			dx = dy = dz = 0;
		}
	}
}

// Namespaces the kernel's files import; they hold no type that the kernel uses.
namespace Zalrafen.Kernel.Input.Devices { }
namespace Zalrafen.Kernel.Input.IL { }
