using System;
using System.Collections.Generic;
using System.Globalization;
using SlimDX;

namespace Zalrafen.Kernel.Input
{
	/// <summary>
	/// A virtual device of the input client: it takes the atoms of its device type from the
	/// bundles the client plays out and turns them into the state its users read.
	/// </summary>
	public abstract class VirtualDevice
	{
		public int DeviceID { get; set; }
		public DeviceTypes DeviceType { get; protected set; }

		protected VirtualDevice(DeviceTypes deviceType)
		{
			DeviceType = deviceType;
		}

		/// <summary> A device ID below zero takes the atoms of every device of its type. </summary>
		public bool Accepts(EventAtom atom)
		{
			return atom.DeviceType == DeviceType && (DeviceID < 0 || atom.DeviceID == DeviceID);
		}

		/// <summary> Called before the bundles of a poll are fed: the events of the last poll are dropped. </summary>
		public virtual void BeginFrame() { }

		public abstract void Feed(EventAtom atom);

		/// <summary> Ends every touch the device holds (e.g. when the scene changes). </summary>
		public virtual void ClearAllTouches() { }
	}

	/// <summary>
	/// The touch screen (and anything mapped onto it: TUIO, the mouse as touch, the video pipe's
	/// extenders). It follows each touch from TouchAdd over TouchMove to TouchRemove and lists the
	/// changes of the current poll in <see cref="TouchEvents"/>.
	/// </summary>
	public class DeviceMultiTouch : VirtualDevice
	{
		public enum TouchState
		{
			Down,
			Move,
			Up
		}

		/// <summary> One change of one touch, as the device saw it, for the input diagnostics. </summary>
		public struct RawTouchEvent
		{
			public enum GenerationType
			{
				Received,
				Generated
			}

			public string ID;
			public TouchState state;
			public Vector3 position;
			public float pressure;
			public bool ExternalSource;
			public GenerationType generationType;
		}

		/// <summary>
		/// One change of a touch, handed to the gestures. It holds the touch and, for the gestures
		/// that move it, its own copy of the position and the ray.
		/// </summary>
		public class TouchEventEntry
		{
			private bool disabled;

			public Touch2D Touch { get; private set; }
			public TouchState State { get; private set; }

			/// <summary> Normalized render setup position, 0..1. </summary>
			public float X { get; set; }
			public float Y { get; set; }
			public float Z { get; set; }
			public float Pressure { get; set; }
			public float Angle { get; set; }
			public int TouchGroups { get; set; }
			public bool ExternalSource { get; set; }

			public TouchMethodEnum IntersectMode { get; set; }
			public float Range { get; set; }
			public float Gravity { get; set; }
			/// <summary> The pose of a controller: row 4 is its position, row 3 the direction of its ray. </summary>
			public Matrix TouchMatrix { get; set; }
			public uint ButtonsPressed { get; set; }
			public uint TriggerButtonMask { get; set; }
			public float PadX { get; set; }
			public float PadY { get; set; }

			/// <summary> Set by the input manager: pixels in the render setup, and the world position hit. </summary>
			public Vector2 ScreenPosition { get; set; }
			public Vector3 WorldPosition { get; set; }

			public TouchEventEntry(Touch touch, TouchState state)
			{
				Touch = touch as Touch2D;
				State = state;
				TouchMatrix = Matrix.Identity;
				if(touch != null)
				{
					TouchGroups = touch.TouchGroups;
					Pressure = touch.Pressure;
					ExternalSource = touch.ExternalSource;
					var t2d = touch as Touch2D;
					if(t2d != null)
					{
						X = t2d.X;
						Y = t2d.Y;
						Z = t2d.Z;
						Angle = t2d.Angle;
					}
					var tvr = touch as TouchVR;
					if(tvr != null)
					{
						IntersectMode = tvr.IntersectMode;
						Range = tvr.Range;
						Gravity = tvr.Gravity;
						TouchMatrix = tvr.TouchMatrix;
						ButtonsPressed = tvr.ButtonsPressed;
						TriggerButtonMask = tvr.TriggerButtonMask;
						PadX = tvr.PadX;
						PadY = tvr.PadY;
					}
				}
			}

			/// <summary> The event of <paramref name="other"/> for another touch (the cluster clone of a machine touch). </summary>
			public TouchEventEntry(Touch touch, TouchEventEntry other)
			{
				Touch = touch as Touch2D;
				State = other.State;
				disabled = other.disabled;
				X = other.X;
				Y = other.Y;
				Z = other.Z;
				Pressure = other.Pressure;
				Angle = other.Angle;
				TouchGroups = other.TouchGroups;
				ExternalSource = other.ExternalSource;
				IntersectMode = other.IntersectMode;
				Range = other.Range;
				Gravity = other.Gravity;
				TouchMatrix = other.TouchMatrix;
				ButtonsPressed = other.ButtonsPressed;
				TriggerButtonMask = other.TriggerButtonMask;
				PadX = other.PadX;
				PadY = other.PadY;
				ScreenPosition = other.ScreenPosition;
				WorldPosition = other.WorldPosition;
			}

			public Touch.TouchType Type { get { return Touch != null ? Touch.Type : Zalrafen.Kernel.Input.Touch.TouchType.Undefined; } }

			public bool IsEmpty { get { return Touch == null; } }

			/// <summary> Disabled entries are still queued, but belong to no touch group. </summary>
			public bool IsDisabled { get { return disabled; } }

			public Vector3 ControllerPosition { get { return new Vector3(TouchMatrix.M41, TouchMatrix.M42, TouchMatrix.M43); } }

			/// <summary> Whether the touch hits what the controller itself is in, rather than along a ray. </summary>
			public bool IsVolumeIntersection
			{
				get
				{
					switch(IntersectMode)
					{
						case TouchMethodEnum.OBB:
						case TouchMethodEnum.Mouse3D:
						case TouchMethodEnum.Mouse3D_Local:
						case TouchMethodEnum.Mouse3D_Model:
						case TouchMethodEnum.vrDirect:
							return true;
						default:
							return false;
					}
				}
			}

			/// <summary> Whether the touch hits along its ray, rather than where the controller is. </summary>
			public bool IsRayIntersection
			{
				get { return IntersectMode != TouchMethodEnum.Off && IntersectMode != TouchMethodEnum.Hover && !IsVolumeIntersection; }
			}

			/// <summary>
			/// Makes the entry a straight ray of the given pose (row 4 origin, row 3 direction) that
			/// ends after <paramref name="length"/>, e.g. one piece of a parabola.
			/// </summary>
			public void MakeLimitedRay(ref Matrix pose, float length)
			{
				TouchMatrix = pose;
				Range = length;
				IntersectMode = TouchMethodEnum.Range;
			}

			public void SetNewPosition(Vector2 pos)
			{
				X = pos.X;
				Y = pos.Y;
			}

			public void Disable()
			{
				disabled = true;
				TouchGroups = 0;
			}

			/// <summary> The ray's origin and direction, in the space of an object with the given world matrix. </summary>
			public void GetRayVectorsInObjectSpace(ref Matrix worldMatrix, ref Vector3 rayOrigin, ref Vector3 rayDirection)
			{
				Matrix inv = Matrix.Invert(worldMatrix);
				Vector3 origin = ControllerPosition;
				Vector3 dir = new Vector3(TouchMatrix.M31, TouchMatrix.M32, TouchMatrix.M33);
				rayOrigin = Vector3.TransformCoordinate(origin, inv);
				rayDirection = Vector3.TransformNormal(dir, inv);
			}
		}

		private readonly Dictionary<string, Touch2D> alive = new Dictionary<string, Touch2D>();

		public List<TouchEventEntry> TouchEvents { get; private set; }
		/// <summary> The touches that are down, by their complex ID. </summary>
		public Dictionary<string, Touch2D> ActiveTouches { get { return alive; } }
		public List<RawTouchEvent> RawTouchEvents { get; private set; }

		public bool CollectDiagnosticsRawEvents { get; set; }
		/// <summary> 0 takes each new position as it is; towards 1 a touch follows its positions more slowly. </summary>
		public float SmoothingWeight { get; set; }
		public float InterpolationDelay { get; set; }

		public DeviceMultiTouch() : base(DeviceTypes.Touch)
		{
			TouchEvents = new List<TouchEventEntry>();
			RawTouchEvents = new List<RawTouchEvent>();
		}

		/// <summary> The complex ID of a touch is "deviceID:touchID"; for a marker the touch ID is the marker's ID. </summary>
		public static string ComplexID(int deviceID, string touchID)
		{
			return deviceID.ToString(CultureInfo.InvariantCulture) + ":" + touchID;
		}

		/// <summary> The touch ID part of a complex ID: a marker's ID, compared with the MarkerID the user entered. </summary>
		public static string MarkerIDFromComplexID(string complexID)
		{
			if(complexID == null)
				return null;
			return complexID.Substring(complexID.LastIndexOf(':') + 1);
		}

		public override void BeginFrame()
		{
			TouchEvents.Clear();
			RawTouchEvents.Clear();
		}

		public override void Feed(EventAtom atom)
		{
			var ta = atom as EventAtomTouch;
			if(ta == null)
				return;

			string id = ComplexID(ta.DeviceID, ta.TouchID);
			Touch2D touch;
			TouchState state;

			if(ta.ID == "TouchAdd")
			{
				if(alive.ContainsKey(id))
					return;
				touch = new Touch2D(id, ta.TouchType, ta.TouchGroups, ta.X, ta.Y) { Z = ta.Z, Pressure = ta.Pressure, Angle = ta.Angle };
				touch.ExternalSource = ta.DeviceType == DeviceTypes.Extender || ta.TouchType == Touch.TouchType.Ext;
				alive.Add(id, touch);
				state = TouchState.Down;
			}
			else if(ta.ID == "TouchMove" || ta.ID == "TouchRemove")
			{
				if(!alive.TryGetValue(id, out touch))
					return;
				float w = Math.Max(0.0f, Math.Min(SmoothingWeight, 0.99f));
				touch.X = touch.X * w + ta.X * (1.0f - w);
				touch.Y = touch.Y * w + ta.Y * (1.0f - w);
				touch.Z = ta.Z;
				touch.Pressure = ta.Pressure;
				touch.Angle = ta.Angle;
				state = ta.ID == "TouchMove" ? TouchState.Move : TouchState.Up;
				if(state == TouchState.Up)
					alive.Remove(id);
			}
			else
				return;

			TouchEvents.Add(new TouchEventEntry(touch, state));

			if(CollectDiagnosticsRawEvents)
			{
				RawTouchEvents.Add(new RawTouchEvent
				{
					ID = id,
					state = state,
					position = new Vector3(ta.X, ta.Y, 0f),
					pressure = ta.Pressure,
					ExternalSource = touch.ExternalSource,
					generationType = RawTouchEvent.GenerationType.Received
				});
			}
		}

		public override void ClearAllTouches()
		{
			foreach(var touch in alive.Values)
				TouchEvents.Add(new TouchEventEntry(touch, TouchState.Up));
			alive.Clear();
		}
	}

	public static class TouchEventEntryExtensions
	{
		/// <summary> <see cref="DeviceMultiTouch.TouchEventEntry.GetRayVectorsInObjectSpace"/> for callers that take the vectors as out values. </summary>
		public static void GetRayVectorsInObjectSpace(this DeviceMultiTouch.TouchEventEntry entry, ref Matrix worldMatrix, out Vector3 rayOrigin, out Vector3 rayDirection)
		{
			rayOrigin = new Vector3();
			rayDirection = new Vector3();
			entry.GetRayVectorsInObjectSpace(ref worldMatrix, ref rayOrigin, ref rayDirection);
		}
	}
}
