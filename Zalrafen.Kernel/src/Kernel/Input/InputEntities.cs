using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net.Sockets;
using System.Windows.Forms;
using Zalrafen.OSC;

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
	/// TUIO touches: the cursors of the TUIO cursor profile ("/tuio/2Dcur"), received as OSC over
	/// UDP on <see cref="Port"/>, joined to <see cref="MulticastAddress"/> when one is set. Each
	/// frame ("alive", "set", "fseq") gives TouchAdd, TouchMove and TouchRemove atoms at the
	/// cursors' normalized positions; with motionAccelToHover the motion acceleration is the
	/// cursor's hover height (Z).
	/// </summary>
	public class InputTUIO : QueuedEventEntity
	{
		private readonly bool motionAccelToHover;
		private readonly OscDispatcher dispatcher = new OscDispatcher();
		private UdpReader reader;
		private string multicastAddress;
		private ushort port;
		private int lastMessageTicks;
		private bool received;

		// The cursors of the last frame, and the alive list and positions of the frame being received
		private readonly Dictionary<int, float[]> cursors = new Dictionary<int, float[]>();
		private readonly Dictionary<int, float[]> frameSet = new Dictionary<int, float[]>();
		private readonly List<int> frameAlive = new List<int>();

		public InputTUIO(int touchGroups, bool motionAccelToHover)
		{
			DeviceType = DeviceTypes.Touch;
			TouchGroups = touchGroups;
			this.motionAccelToHover = motionAccelToHover;
			dispatcher.Element += OnElement;
		}

		public string MulticastAddress
		{
			get { return multicastAddress; }
			set { multicastAddress = value; Open(); }
		}

		public ushort Port
		{
			get { return port; }
			set { port = value; Open(); }
		}

		public bool ConnectedToPort { get { return reader != null; } }

		/// <summary> A TUIO message came in the last two seconds (the input diagnostics' refresh). </summary>
		public bool HasActivity { get { return received && unchecked(Environment.TickCount - lastMessageTicks) < 2000; } }

		private void Open()
		{
			Close();
			if(port == 0)
				return;
			try
			{
				reader = new UdpReader(port, multicastAddress);
				dispatcher.AddNetReader(reader);
			}
			catch(SocketException) { }
			catch(FormatException) { }
		}

		private void Close()
		{
			if(reader == null)
				return;
			dispatcher.RemoveNetReader(reader);
			reader.Dispose();
			reader = null;
		}

		/// <summary> Reads what arrived since the last poll; the atoms of completed frames are sent by this poll. </summary>
		public override void BeginPoll()
		{
			if(reader != null)
				dispatcher.Purge();
		}

		private void OnElement(OscDispatcher sender, OscElement element)
		{
			if(element.Address != "/tuio/2Dcur" || element.Args.Length == 0)
				return;
			received = true;
			lastMessageTicks = Environment.TickCount;

			object[] args = element.Args;
			switch(args[0] as string)
			{
				case "alive":
					frameAlive.Clear();
					for(int i = 1; i < args.Length; i++)
						if(args[i] is int)
							frameAlive.Add((int)args[i]);
					break;
				case "set":
					if(args.Length >= 7 && args[1] is int && args[2] is float && args[3] is float && args[6] is float)
						frameSet[(int)args[1]] = new[] { (float)args[2], (float)args[3], motionAccelToHover ? (float)args[6] : 0.0f };
					break;
				case "fseq":
					EndFrame();
					break;
			}
		}

		private void EndFrame()
		{
			foreach(int id in new List<int>(cursors.Keys))
			{
				if(frameAlive.Contains(id) == false)
				{
					Emit("TouchRemove", id, cursors[id]);
					cursors.Remove(id);
				}
			}
			foreach(int id in frameAlive)
			{
				float[] p;
				if(frameSet.TryGetValue(id, out p) == false)
					continue;
				Emit(cursors.ContainsKey(id) ? "TouchMove" : "TouchAdd", id, p);
				cursors[id] = p;
			}
			frameSet.Clear();
		}

		private void Emit(string id, int sessionID, float[] p)
		{
			Queue(new EventAtomTouch(DeviceType, DeviceID, id, TouchGroups, Touch.TouchType.Cursor,
				sessionID.ToString(CultureInfo.InvariantCulture), p[0], p[1], p[2], 1.0f, 0.0f));
		}

		protected override void Dispose(bool disposing)
		{
			Close();
		}
	}

	/// <summary>
	/// The DirectInput keyboard. Input hardware: no DirectInput device is found, so it stands in with
	/// the keys its input form sees while it is active, as "KeyDown"/"KeyUp" (Keys).
	/// </summary>
	public class InputDirectInputKeyboard : QueuedEventEntity
	{
		private Form form;

		public bool ZalrafenDesignerMode { get; set; }

		public Form InputForm
		{
			get { return form; }
			set
			{
				if(form != null)
				{
					form.KeyDown -= OnKeyDown;
					form.KeyUp -= OnKeyUp;
				}
				form = value;
				if(form != null)
				{
					form.KeyDown += OnKeyDown;
					form.KeyUp += OnKeyUp;
				}
			}
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			Queue(new EventAtomInt(DeviceType, DeviceID, KeyboardKeys.KeyDown.ToString(), TouchGroups, (int)e.KeyData));
		}

		private void OnKeyUp(object sender, KeyEventArgs e)
		{
			Queue(new EventAtomInt(DeviceType, DeviceID, KeyboardKeys.KeyUp.ToString(), TouchGroups, (int)e.KeyData));
		}

		protected override void Dispose(bool disposing)
		{
			InputForm = null;
		}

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
