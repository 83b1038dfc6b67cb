using System;
using SlimDX;

namespace Zalrafen.Kernel.Input
{
	/// <summary>
	/// How a touch finds what it touches: off, a flat 2D hit on the display, rays from the view
	/// or a controller, bounding volumes or exact geometry, planes, ranges.
	/// </summary>
	public enum TouchMethodEnum
	{
		/// <summary> The touch hits nothing. </summary>
		Off = 0,
		off = Off,
		Disabled = Off,
		BoundingVolumeNone = Off,
		/// <summary> An endless ray. </summary>
		Ray = 1,
		Raytrace = Ray,
		ObjectExact = Ray,
		ViewRay = Ray,
		PlaneEntireZ = Ray,
		/// <summary> A ray that ends after the touch's range. </summary>
		Range = 2,
		RaytraceMax = Range,
		ObjectNearVicinity = Range,
		ViewRayRange = Range,
		PlaneBeginZ = Range,
		/// <summary> A thrown arc: the range is its length, the gravity its drop. </summary>
		Parabola = 3,
		Boing = Parabola,
		BoundingVolumeRayPath = Parabola,
		/// <summary> The touch's point on the screen (near plane). </summary>
		NearPlane = 4,
		FlatDisplay = NearPlane,
		RayGently = 5,
		Hover = 6,
		Managed = 7,
		OBB = 8,
		Mouse3D = 9,
		Mouse3D_Local = 10,
		Mouse3D_Model = 11,
		vrController = 12,
		vrDirect = 13,
		vrShared = 14
	}

	/// <summary>
	/// One touch point over its life, from its first to its last event. Touches are compared by
	/// identity; a copy is made with <see cref="Clone"/>.
	/// </summary>
	public abstract class Touch : ICloneable
	{
		public enum TouchType
		{
			Undefined,
			Touch,
			Mouse,
			Cursor,
			Marker,
			Controller,
			VRController,
			VR,
			R3D,
			Ext,
			Virtual,
			PhysicalPad,
			Double,
			MainTouch,
			NoMapping,
			Debug,
			Down,
			Move,
			Up
		}

		/// <summary> Unique while the touch lives, e.g. "2:17" (device ID and the device's own touch ID). </summary>
		public string ID { get; set; }
		public TouchType Type { get; set; }
		public int TouchGroups { get; set; }
		public float Pressure { get; set; }
		public bool ExternalSource { get; set; }
		/// <summary> Made from another input, e.g. the mouse acting as a touch. </summary>
		public bool Emulated { get; set; }

		protected Touch(string id, TouchType type, int touchGroups)
		{
			ID = id;
			Type = type;
			TouchGroups = touchGroups;
		}

		public virtual void CopyFrom(Touch other)
		{
			ID = other.ID;
			Type = other.Type;
			TouchGroups = other.TouchGroups;
			Pressure = other.Pressure;
			ExternalSource = other.ExternalSource;
			Emulated = other.Emulated;
		}

		public abstract object Clone();

		public override string ToString()
		{
			return string.Format("{0} {1}", Type, ID);
		}
	}

	/// <summary> A touch on the screen plane: X, Y in render window pixels, Z, its angle. </summary>
	public class Touch2D : Touch
	{
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }
		public float Angle { get; set; }

		public Vector2 Pos { get { return new Vector2(X, Y); } }

		public Touch2D(string id, TouchType type, int touchGroups, float x, float y)
			: base(id, type, touchGroups)
		{
			X = x;
			Y = y;
		}

		public override void CopyFrom(Touch other)
		{
			base.CopyFrom(other);
			var t = other as Touch2D;
			if(t != null)
			{
				X = t.X;
				Y = t.Y;
				Z = t.Z;
				Angle = t.Angle;
			}
		}

		public override object Clone()
		{
			return (Touch2D)MemberwiseClone();
		}
	}
}

namespace Zalrafen.Kernel.Input
{
	/// <summary> The touch of a tracked controller: its pose and how its ray finds objects. </summary>
	public class TouchVR : Touch2D
	{
		public TouchMethodEnum IntersectMode { get; set; }
		public float Range { get; set; }
		public float Gravity { get; set; }
		public SlimDX.Matrix TouchMatrix { get; set; }
		public uint ButtonsPressed { get; set; }
		public uint TriggerButtonMask { get; set; }
		public float PadX { get; set; }
		public float PadY { get; set; }

		public TouchVR(string id, TouchType type, int touchGroups)
			: base(id, type, touchGroups, 0, 0)
		{
			TouchMatrix = SlimDX.Matrix.Identity;
		}

		public override void CopyFrom(Touch other)
		{
			base.CopyFrom(other);
			var t = other as TouchVR;
			if(t != null)
			{
				IntersectMode = t.IntersectMode;
				Range = t.Range;
				Gravity = t.Gravity;
				TouchMatrix = t.TouchMatrix;
				ButtonsPressed = t.ButtonsPressed;
				TriggerButtonMask = t.TriggerButtonMask;
				PadX = t.PadX;
				PadY = t.PadY;
			}
		}
	}
}
