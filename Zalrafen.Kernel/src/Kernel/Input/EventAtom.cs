using System;
using System.Collections.Generic;
using System.Globalization;
using SlimDX;
using Zalrafen.OSC;

namespace Zalrafen.Kernel.Input
{
	/// <summary>
	/// The kind of device an input event comes from. The name is also the device part of an
	/// event's OSC address.
	/// </summary>
	public enum DeviceTypes
	{
		Any,
		Keyboard,
		WindowsKeyboard,
		Mouse,
		Touch,
		GamePad,
		VrTouch,
		Extender
	}

	/// <summary> Event IDs of keyboard atoms. </summary>
	public enum KeyboardKeys
	{
		KeyDown,
		KeyUp,
		KeyPress
	}

	/// <summary> Event IDs of mouse atoms. </summary>
	public enum MouseEvents
	{
		Position,
		RelativePosition,
		ButtonDown,
		ButtonUp,
		DoubleClick,
		Wheel,
		Hover,
		IsInside
	}

	/// <summary>
	/// One input event: where it comes from (device type and ID), what it is (ID, e.g.
	/// "KeyDown" or "TouchMove") and the touch groups it is meant for. Subclasses carry the value.
	/// </summary>
	public class EventAtom
	{
		internal const string ADDRESS_ROOT = "/Zalrafen/Input";

		public DeviceTypes DeviceType { get; set; }
		public int DeviceID { get; set; }
		public string ID { get; set; }
		public int TouchGroups { get; set; }

		public EventAtom(DeviceTypes deviceType, int deviceID, string id, int touchGroups)
		{
			DeviceType = deviceType;
			DeviceID = deviceID;
			ID = id;
			TouchGroups = touchGroups;
		}

		/// <summary> The values after the touch groups, in the order the constructor takes them. </summary>
		protected virtual object[] GetArgs()
		{
			return new object[0];
		}

		/// <summary>
		/// The atom as an OSC message "/Zalrafen/Input/DeviceType/DeviceID/ID/bundleID"; its
		/// arguments are the touch groups followed by the values.
		/// </summary>
		public OscMessage SerializeToOSC(int bundleID)
		{
			var args = new List<object> { TouchGroups };
			args.AddRange(GetArgs());
			string address = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/{3}/{4}", ADDRESS_ROOT, DeviceType, DeviceID, ID, bundleID);
			return new OscElement(address, false, args.ToArray());
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2}", DeviceType, DeviceID, ID);
		}
	}

	public class EventAtomInt : EventAtom
	{
		public int Value { get; set; }

		public EventAtomInt(DeviceTypes deviceType, int deviceID, string id, int touchGroups, int value)
			: base(deviceType, deviceID, id, touchGroups)
		{
			Value = value;
		}

		protected override object[] GetArgs() { return new object[] { Value }; }
	}

	public class EventAtomBoolean : EventAtom
	{
		public bool Value { get; set; }

		public EventAtomBoolean(DeviceTypes deviceType, int deviceID, string id, int touchGroups, bool value)
			: base(deviceType, deviceID, id, touchGroups)
		{
			Value = value;
		}

		protected override object[] GetArgs() { return new object[] { Value }; }
	}

	public class EventAtomPosition : EventAtom
	{
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }

		public EventAtomPosition(DeviceTypes deviceType, int deviceID, string id, int touchGroups, float x, float y, float z)
			: base(deviceType, deviceID, id, touchGroups)
		{
			X = x;
			Y = y;
			Z = z;
		}

		protected override object[] GetArgs() { return new object[] { X, Y, Z }; }
	}

	/// <summary> A touch event ("TouchAdd", "TouchMove", "TouchRemove") of one touch point. </summary>
	public class EventAtomTouch : EventAtom
	{
		public Touch.TouchType TouchType { get; set; }
		public string TouchID { get; set; }
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }
		public float Pressure { get; set; }
		public float Angle { get; set; }

		public EventAtomTouch(DeviceTypes deviceType, int deviceID, string id, int touchGroups, Touch.TouchType touchType,
			string touchID, float x, float y, float z, float pressure, float angle)
			: base(deviceType, deviceID, id, touchGroups)
		{
			TouchType = touchType;
			TouchID = touchID;
			X = x;
			Y = y;
			Z = z;
			Pressure = pressure;
			Angle = angle;
		}

		protected override object[] GetArgs() { return new object[] { (int)TouchType, TouchID, X, Y, Z, Pressure, Angle }; }
	}

	/// <summary> A touch of a tracked VR controller: its pose is the ray, its buttons decide whether it touches. </summary>
	public class EventAtomVR : EventAtom
	{
		public string TouchID { get; set; }
		public TouchMethodEnum Method { get; set; }
		public float Range { get; set; }
		public Matrix Pose { get; set; }
		public uint ButtonsTouched { get; set; }
		public uint ButtonsPressed { get; set; }
		public uint TriggerButtonMask { get; set; }
		public float Trigger { get; set; }
		public float PadX { get; set; }
		public float PadY { get; set; }
		public float Gravity { get; set; }
		public float Battery { get; set; }

		public EventAtomVR(DeviceTypes deviceType, int deviceID, string id, int touchGroups, string touchID, TouchMethodEnum method,
			float range, Matrix pose, uint buttonsTouched, uint buttonsPressed, uint triggerButtonMask, float trigger,
			float padX, float padY, float gravity, float battery)
			: base(deviceType, deviceID, id, touchGroups)
		{
			TouchID = touchID;
			Method = method;
			Range = range;
			Pose = pose;
			ButtonsTouched = buttonsTouched;
			ButtonsPressed = buttonsPressed;
			TriggerButtonMask = triggerButtonMask;
			Trigger = trigger;
			PadX = padX;
			PadY = padY;
			Gravity = gravity;
			Battery = battery;
		}

		protected override object[] GetArgs()
		{
			var args = new List<object> { TouchID, (int)Method, Range };
			for(int r = 0; r < 4; r++)
				for(int c = 0; c < 4; c++)
					args.Add(Pose[r, c]);
			args.AddRange(new object[] { (int)ButtonsTouched, (int)ButtonsPressed, (int)TriggerButtonMask, Trigger, PadX, PadY, Gravity, Battery });
			return args.ToArray();
		}
	}

	/// <summary> The atoms of one poll, stamped with the (cluster) time they belong to, in seconds. </summary>
	public class EventBundle
	{
		public double TimeCode { get; set; }
		public List<EventAtom> Atoms { get; private set; }

		public EventBundle()
		{
			Atoms = new List<EventAtom>();
		}

		public void Add(EventAtom atom)
		{
			Atoms.Add(atom);
		}

		public void Clear()
		{
			Atoms.Clear();
		}

		public int Count { get { return Atoms.Count; } }

		/// <summary> The message "/Zalrafen/bundleID/InputTimecode" that carries a bundle's time code. </summary>
		public static OscMessage CreateTimeCodeMessage(int bundleID, double timeCode)
		{
			return new OscElement(string.Format(CultureInfo.InvariantCulture, "/Zalrafen/{0}/InputTimecode", bundleID), false, timeCode);
		}
	}
}
