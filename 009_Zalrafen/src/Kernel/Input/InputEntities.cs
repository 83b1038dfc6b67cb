using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Zalrafen.Kernel.Input
{
	/// <summary> Keys of the render output control as "KeyDown"/"KeyUp" (Keys) and "KeyPress" (the character). </summary>
	public class InputWindowsKeyboard : QueuedEventEntity
	{
		private Control control;

		public InputWindowsKeyboard(int touchGroups)
		{
			DeviceType = DeviceTypes.WindowsKeyboard;
			TouchGroups = touchGroups;
		}

		public Control InputControl
		{
			get { return control; }
			set
			{
				if(control != null)
				{
					control.KeyDown -= OnKeyDown;
					control.KeyUp -= OnKeyUp;
					control.KeyPress -= OnKeyPress;
				}
				control = value;
				if(control != null)
				{
					control.KeyDown += OnKeyDown;
					control.KeyUp += OnKeyUp;
					control.KeyPress += OnKeyPress;
				}
			}
		}

		/// <summary>
		/// A key stroke (down and up) as if typed on the control. The keyboard is hardware: a
		/// hardware emit is queued the same way.
		/// </summary>
		public void EmitKeyStroke(int keyCode, bool hardwareEmit)
		{
			Queue(new EventAtomInt(DeviceType, DeviceID, KeyboardKeys.KeyDown.ToString(), TouchGroups, keyCode));
			Queue(new EventAtomInt(DeviceType, DeviceID, KeyboardKeys.KeyUp.ToString(), TouchGroups, keyCode));
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			Queue(new EventAtomInt(DeviceType, DeviceID, KeyboardKeys.KeyDown.ToString(), TouchGroups, (int)e.KeyData));
		}

		private void OnKeyUp(object sender, KeyEventArgs e)
		{
			Queue(new EventAtomInt(DeviceType, DeviceID, KeyboardKeys.KeyUp.ToString(), TouchGroups, (int)e.KeyData));
		}

		private void OnKeyPress(object sender, KeyPressEventArgs e)
		{
			Queue(new EventAtomInt(DeviceType, DeviceID, KeyboardKeys.KeyPress.ToString(), TouchGroups, e.KeyChar));
		}

		protected override void Dispose(bool disposing)
		{
			InputControl = null;
		}
	}

	/// <summary>
	/// The mouse over the render output control: "Position" (pixels), "ButtonDown"/"ButtonUp"
	/// (MouseButtons), "DoubleClick", "Wheel" (delta) and "IsInside".
	/// </summary>
	public class InputWindowsMouse : QueuedEventEntity
	{
		private Control control;

		public bool BlockLegacyTouchMessages { get; set; }

		public InputWindowsMouse(int touchGroups)
		{
			DeviceType = DeviceTypes.Mouse;
			TouchGroups = touchGroups;
		}

		public Control InputControl
		{
			get { return control; }
			set
			{
				if(control != null)
				{
					control.MouseMove -= OnMouseMove;
					control.MouseDown -= OnMouseDown;
					control.MouseUp -= OnMouseUp;
					control.MouseDoubleClick -= OnDoubleClick;
					control.MouseWheel -= OnWheel;
					control.MouseEnter -= OnEnter;
					control.MouseLeave -= OnLeave;
				}
				control = value;
				if(control != null)
				{
					control.MouseMove += OnMouseMove;
					control.MouseDown += OnMouseDown;
					control.MouseUp += OnMouseUp;
					control.MouseDoubleClick += OnDoubleClick;
					control.MouseWheel += OnWheel;
					control.MouseEnter += OnEnter;
					control.MouseLeave += OnLeave;
				}
			}
		}

		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			Queue(new EventAtomPosition(DeviceType, DeviceID, MouseEvents.Position.ToString(), TouchGroups, e.X, e.Y, 0));
		}

		private void OnMouseDown(object sender, MouseEventArgs e)
		{
			Queue(new EventAtomPosition(DeviceType, DeviceID, MouseEvents.Position.ToString(), TouchGroups, e.X, e.Y, 0));
			Queue(new EventAtomInt(DeviceType, DeviceID, MouseEvents.ButtonDown.ToString(), TouchGroups, (int)e.Button));
		}

		private void OnMouseUp(object sender, MouseEventArgs e)
		{
			Queue(new EventAtomPosition(DeviceType, DeviceID, MouseEvents.Position.ToString(), TouchGroups, e.X, e.Y, 0));
			Queue(new EventAtomInt(DeviceType, DeviceID, MouseEvents.ButtonUp.ToString(), TouchGroups, (int)e.Button));
		}

		private void OnDoubleClick(object sender, MouseEventArgs e)
		{
			Queue(new EventAtomInt(DeviceType, DeviceID, MouseEvents.DoubleClick.ToString(), TouchGroups, (int)e.Button));
		}

		private void OnWheel(object sender, MouseEventArgs e)
		{
			Queue(new EventAtomInt(DeviceType, DeviceID, MouseEvents.Wheel.ToString(), TouchGroups, e.Delta));
		}

		private void OnEnter(object sender, EventArgs e)
		{
			Queue(new EventAtomBoolean(DeviceType, DeviceID, MouseEvents.IsInside.ToString(), TouchGroups, true));
		}

		private void OnLeave(object sender, EventArgs e)
		{
			Queue(new EventAtomBoolean(DeviceType, DeviceID, MouseEvents.IsInside.ToString(), TouchGroups, false));
		}

		protected override void Dispose(bool disposing)
		{
			InputControl = null;
		}
	}

	/// <summary>
	/// The mouse buttons as touches: while the left (right) button is down the mouse is a touch
	/// of the left (right) touch groups, at its position in the render area, normalized 0..1.
	/// </summary>
	public class FilterWindowsMouseToTouch : EventEntity
	{
		private readonly int touchGroupsLeft, touchGroupsRight;
		private readonly EventBundle bundle = new EventBundle();
		private PointF position;
		private MouseButtons down = MouseButtons.None;
		private int touchCount;

		public QueuedEventEntity FilterInput { get; set; }
		public Rectangle RenderAreaViewport { get; set; }
		public Size OutputWindowSize { get; set; }

		public FilterWindowsMouseToTouch(int touchGroupsLeft, int touchGroupsRight)
		{
			this.touchGroupsLeft = touchGroupsLeft;
			this.touchGroupsRight = touchGroupsRight;
			DeviceType = DeviceTypes.Touch;
			TouchGroups = touchGroupsLeft | touchGroupsRight;
		}

		public override void BeginPoll() { }

		public override EventBundle PerformPoll()
		{
			bundle.Clear();
			var input = FilterInput != null ? FilterInput.LastBundle : null;
			if(input == null)
				return bundle;

			foreach(var atom in input.Atoms)
			{
				if(atom.ID == MouseEvents.Position.ToString())
				{
					var p = (EventAtomPosition)atom;
					position = Normalize(p.X, p.Y);
					if(down != MouseButtons.None)
						Emit("TouchMove");
				}
				else if(atom.ID == MouseEvents.ButtonDown.ToString() && down == MouseButtons.None)
				{
					var b = (MouseButtons)((EventAtomInt)atom).Value;
					if(b == MouseButtons.Left || b == MouseButtons.Right)
					{
						down = b;
						touchCount++;
						Emit("TouchAdd");
					}
				}
				else if(atom.ID == MouseEvents.ButtonUp.ToString() && (MouseButtons)((EventAtomInt)atom).Value == down)
				{
					Emit("TouchRemove");
					down = MouseButtons.None;
				}
			}
			return bundle;
		}

		private PointF Normalize(float x, float y)
		{
			Rectangle r = RenderAreaViewport;
			if(r.Width <= 0 || r.Height <= 0)
				r = new Rectangle(Point.Empty, OutputWindowSize);
			if(r.Width <= 0 || r.Height <= 0)
				return new PointF(x, y);
			return new PointF((x - r.X) / r.Width, (y - r.Y) / r.Height);
		}

		private void Emit(string id)
		{
			int groups = down == MouseButtons.Right ? touchGroupsRight : touchGroupsLeft;
			bundle.Add(new EventAtomTouch(DeviceType, DeviceID, id, groups, Touch.TouchType.Mouse,
				touchCount.ToString(CultureInfo.InvariantCulture), position.X, position.Y, 0, 1.0f, 0.0f));
		}

		public override void EndPoll() { }

		protected override void Dispose(bool disposing) { }
	}

	/// <summary>
	/// Windows Touch (WM_TOUCH) of the render output control. Touch screens are hardware: here no
	/// touch screen is found, so the entity yields no input.
	/// </summary>
	public class InputWindowsTouch : QueuedEventEntity
	{
		public Control InputControl { get; set; }
		public Rectangle RenderAreaViewport { get; set; }

		public InputWindowsTouch(int touchGroups)
		{
			DeviceType = DeviceTypes.Touch;
			TouchGroups = touchGroups;
		}
	}

	/// <summary>
	/// TUIO touches received on a UDP port. TUIO trackers are touch hardware: here no tracker is
	/// connected, the port is not opened and the entity yields no input.
	/// </summary>
	public class InputTUIO : QueuedEventEntity
	{
		public string MulticastAddress { get; set; }
		public ushort Port { get; set; }
		public bool ConnectedToPort { get { return false; } }
		public bool HasActivity { get { return false; } }

		public InputTUIO(int touchGroups, bool motionAccelToHover)
		{
			DeviceType = DeviceTypes.Touch;
			TouchGroups = touchGroups;
		}
	}

	/// <summary> The DirectInput keyboard. Input hardware: no DirectInput device is found, so it yields no input. </summary>
	public class InputDirectInputKeyboard : QueuedEventEntity
	{
		public bool ZalrafenDesignerMode { get; set; }
		public Form InputForm { get; set; }

		public InputDirectInputKeyboard(int touchGroups)
		{
			DeviceType = DeviceTypes.Keyboard;
			TouchGroups = touchGroups;
		}

		/// <summary> A key stroke (down and up) as if it came from the keyboard. </summary>
		public void EmitKeyStroke(int key)
		{
			Queue(new EventAtomInt(DeviceType, DeviceID, KeyboardKeys.KeyDown.ToString(), TouchGroups, key));
			Queue(new EventAtomInt(DeviceType, DeviceID, KeyboardKeys.KeyUp.ToString(), TouchGroups, key));
		}
	}

	/// <summary> The DirectInput mouse. Input hardware: no DirectInput device is found, so it yields no input. </summary>
	public class InputDirectInputMouse : QueuedEventEntity
	{
		public bool ZalrafenDesignerMode { get; set; }
		public Form InputForm { get; set; }

		public InputDirectInputMouse(int touchGroups)
		{
			DeviceType = DeviceTypes.Mouse;
			TouchGroups = touchGroups;
		}
	}

	/// <summary> A DirectInput game pad. Input hardware: no DirectInput device is found, so it yields no input. </summary>
	public class InputDirectInputGamepad : QueuedEventEntity
	{
		public Form InputForm { get; set; }
		public Guid GamePadGuid { get; set; }

		public InputDirectInputGamepad(int touchGroups)
		{
			DeviceType = DeviceTypes.GamePad;
			TouchGroups = touchGroups;
		}
	}

	/// <summary> A tracked VR controller: the atoms its VrTouch makes each frame are fed in and sent at the next poll. </summary>
	public class InputVRController : QueuedEventEntity
	{
		public InputVRController()
		{
			DeviceType = DeviceTypes.VrTouch;
		}

		public void FeedEventBundle(EventAtom atom)
		{
			if(atom != null)
				Queue(atom);
		}
	}
}
