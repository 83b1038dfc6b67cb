/*
 * Wraps SlimDX DirectInput devices for a Windows Forms window. DxMouseCapture and DxKeyboard each
 * open their device in background, non-exclusive mode, start a worker thread and register an
 * AutoResetEvent for device notifications. The thread waits on that event, polls the device and
 * forwards the new state in two ways: to the single handler through the form's BeginInvoke, and
 * synchronously to OnData on the worker thread. DxGamepad has no thread, so the caller pulls its
 * state with GetData. Dispose sets a flag that the threads watch, waits up to 500 ms for them, and
 * then releases the event and the devices.
 */
using System;
using System.Windows.Forms;
using SlimDX;
using SlimDX.DirectInput;
using System.Threading;

namespace Zalrafen.Kernel {
  /// <remarks>
  /// More mouse Buttons may exist and 'can' be actived. But no way yet was 
  /// found to determine the exact amount...
  /// </remarks>
  public class DxMouseState {
    private MouseState state;
    /// <summary>
    /// Filled from state.GetButtons(), so its length depends on how many buttons the device
    /// reports.
    /// </summary>
    private bool[] buttons;

    public int X {
      get { return state.X; }
    }
    public int Y {
      get { return state.Y; }
    }
    public int Z {
      get { return state.Z; }
    }
    /// <summary>
    /// B1 to B8 return false past the reported count; for example, a three-button mouse gives false
    /// for B4 through B8.
    /// </summary>
    public bool B1 {
      get { return (buttons.Length > 0 ? buttons[0] : false); }
    }
    public bool B2 {
      get { return (buttons.Length > 1 ? buttons[1] : false); }
    }
    public bool B3 {
      get { return (buttons.Length > 2 ? buttons[2] : false); }
    }
    public bool B4 {
      get { return (buttons.Length > 3 ? buttons[3] : false); }
    }
    public bool B5 {
      get { return (buttons.Length > 4 ? buttons[4] : false); }
    }
    public bool B6 {
      get { return (buttons.Length > 5 ? buttons[5] : false); }
    }
    public bool B7 {
      get { return (buttons.Length > 6 ? buttons[6] : false); }
    }
    public bool B8 {
      get { return (buttons.Length > 7 ? buttons[7] : false); }
    }

    public bool GetButton(int index) {
      // Unlike B1 to B8, this also tolerates a null array and negative indices.
      if (buttons == null || index < 0 || index >= buttons.Length) return false;
      return buttons[index];
    }

    internal DxMouseState() {
      // An empty MouseState fills buttons, so the properties work before the first device event
      // arrives.
      Update(new MouseState());
    }
    internal DxMouseState(MouseState state) {
      Update(state);
    }
    /// <summary>
    /// DxMouseCapture reuses one instance, so handlers receive a shared object that the next event
    /// overwrites in place.
    /// </summary>
    internal void Update(MouseState state) {
      this.state = state;
      this.buttons = state.GetButtons();
    }
  }

  public sealed class DxMouseCapture : System.ComponentModel.Component {

    private Form mainForm;
    private DirectInput directInput = null;
    private Mouse device = null;
    private Thread thread;
    private System.Threading.AutoResetEvent eventFire;
    private bool designMode;
    private bool afterMainformCreation = false;
    private DxMouseEventHandler mouseEvent;
    public event DxMouseEventHandler MouseEvent {
      // Adding replaces any earlier handler, and removing clears it whichever handler is passed.
      add { mouseEvent = value; }
      remove { mouseEvent = null; }
    }
    private bool disposed = false;

    private DxMouseState dxMouseState = new DxMouseState();

    public DxMouseCapture(System.ComponentModel.IContainer container, System.Windows.Forms.Form mainForm, bool designMode) {
      if (container != null)
        container.Add(this);
      this.mainForm = mainForm;
      this.designMode = designMode;
      directInput = new DirectInput();
      device = new Mouse(directInput);
      device.SetCooperativeLevel(mainForm, CooperativeLevel.Background | CooperativeLevel.Nonexclusive);

      // The thread starts before eventFire exists; until then the loop keeps retrying because
      // eventFire is null.
      thread = new Thread(new ThreadStart(MouseEventThread));
      thread.Start();

      eventFire = new AutoResetEvent(false);
      device.SetNotification(eventFire);
      device.Acquire();
    }

    private void MouseEventThread() {
      while ((mainForm.Created || !designMode) && !disposed) {
        if (eventFire == null) {
          continue;
        }
        // The 250 ms timeout lets the loop check the form and the disposed flag again even when
        // there is no input.
        bool f = eventFire.WaitOne(250, false);
        // Once the form has been created, this flag stays set and the loop ends when the form
        // stops being created. Before that, the loop ends early only in design mode.
        if (mainForm.Created) afterMainformCreation = true;
        if (afterMainformCreation) {
          if (!mainForm.Created) break;
          if (disposed) return;
        }
        else {
          if (!mainForm.Created && designMode) break;
          if (disposed) return;
        }
        // On a timeout the device is not polled.
        if (!f) continue;
        // DirectInputException from polling or reading is ignored, and the loop waits for the next
        // event.
        try {
          if (device.Poll().IsFailure) continue;
          dxMouseState.Update(device.GetCurrentState());

          // BeginInvoke runs the handler later on the form's thread, while OnData below runs
          // immediately on this worker thread.
          if (mouseEvent != null)
            mainForm.BeginInvoke(mouseEvent, new object[] { this, dxMouseState });
          if (OnData != null)
            OnData(this, dxMouseState);
        }
        catch (SlimDX.DirectInput.DirectInputException) {
        }
      }
    }
    protected override void Dispose(bool disposing) {
      disposed = true;
      // Waits up to 500 ms for the worker to see the flag, and aborts the thread if it has not
      // finished.
      if (!thread.Join(500)) thread.Abort();

      base.Dispose(disposing);

      if (eventFire != null) {
        try {
          // Set wakes any waiter before the event reference is dropped.
          eventFire.Set();
        } catch { }
        eventFire = null;
      }
      if (this.device != null && !device.Disposed)
        device.Dispose();
      this.device = null;
      if (this.directInput != null && !directInput.Disposed)
        directInput.Dispose();
      this.directInput = null;
    }
    /// <summary>
    /// Makes the compiler-generated add and remove accessors of OnData synchronized.
    /// </summary>
    [method: System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public event DxMouseEventHandler OnData;
  }


  public sealed class DxKeyboard : System.ComponentModel.Component {
    private Form mainForm;
    private DirectInput directInput = null;
    private Keyboard device = null;
    private Thread thread;
    private System.Threading.AutoResetEvent eventFire;
    private bool designMode;
    private bool afterMainformCreation = false;
    private DxKeyboardHandler keyEvent;
    public event DxKeyboardHandler KeyEvent {
      add { keyEvent = value; }
      remove { keyEvent = null; }
    }


    /// <summary>
    /// Five keys that the worker compares, position by position, against the pressed-key list.
    /// </summary>
    private static readonly Key[] MAGICKEYS = new Key[] {Key.LeftControl, Key.K, Key.LeftShift, Key.V, Key.LeftAlt};
    private Key[] pressed = new Key[MAGICKEYS.Length];
    
    private KeyboardState keyState;
    private bool disposed = false;
    public DxKeyboard(System.ComponentModel.IContainer container, System.Windows.Forms.Form mainForm, bool designMode) {
      if (container != null)
        container.Add(this);
      this.mainForm = mainForm;
      this.designMode = designMode;
      directInput = new DirectInput();
      device = new Keyboard(directInput);
      device.SetCooperativeLevel(mainForm, CooperativeLevel.Background | CooperativeLevel.Nonexclusive);

      thread = new Thread(new ThreadStart(KeyEventThread));
      thread.Start();

      eventFire = new AutoResetEvent(false);
      device.SetNotification(eventFire);
      device.Acquire();
    }

    private void KeyEventThread() {
      while ((mainForm.Created || !designMode) && !disposed) {
        if (eventFire == null) {
          continue;
        }
        // Uses a 100 ms timeout, shorter than the mouse thread's.
        bool f = eventFire.WaitOne(100, false);
        if (mainForm.Created) afterMainformCreation = true;
        if (afterMainformCreation) {
          if (!mainForm.Created) break;
          if (disposed) return;
        }
        else {
          if (!mainForm.Created && designMode) break;
          if (disposed) return;
        }
        if (!f) continue;
        try {
          if (device.Poll().IsFailure) continue;

          keyState = device.GetCurrentState();

          // Checked only when exactly five keys are down; if PressedKeys lists them in the same
          // order as MAGICKEYS, the process writes KILL and is killed at once.
          if (keyState.PressedKeys.Count == MAGICKEYS.Length) {
            keyState.PressedKeys.CopyTo(pressed, 0);
            int i;
            for (i = 0; i < MAGICKEYS.Length; i++) {
              if (pressed[i] != MAGICKEYS[i]) break;
            }
            if (i == MAGICKEYS.Length) {
              System.Console.WriteLine("KILL");
              System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
          }

          // Handlers get the KeyboardState struct as it was read for this event.
          if (keyEvent != null)
            mainForm.BeginInvoke(keyEvent, new object[] { this, keyState });
          if (OnData != null)
            OnData(this, keyState);

        }
        catch (SlimDX.DirectInput.DirectInputException) { }
      }
    }
    protected override void Dispose(bool disposing) {
      disposed = true;
      if (!thread.Join(500)) thread.Abort();

      base.Dispose(disposing);
      if (eventFire != null) {
        try {
          eventFire.Set();
        } catch { }
        eventFire = null;
      }
      if (this.device != null && !device.Disposed)
        device.Dispose();
      this.device = null;
      if (this.directInput != null && !directInput.Disposed)
        directInput.Dispose();
      this.directInput = null;
    }
    [method: System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public event DxKeyboardHandler OnData;
  }
  public sealed class DxGamepad : System.ComponentModel.Component {

    private Form mainForm;
    private SlimDX.DirectInput.DirectInput directInput = null;
    private SlimDX.DirectInput.Joystick device = null;

    public DxGamepad(System.Windows.Forms.Form mainForm, Guid instanceGuid) {
      this.mainForm = mainForm;
      directInput = new DirectInput();
      device = new Joystick(directInput, instanceGuid);
      device.SetCooperativeLevel(mainForm, CooperativeLevel.Background | CooperativeLevel.Nonexclusive);

      // Every axis gets the range -1000 to 1000, so axis values in State fall in that range.
      foreach (DeviceObjectInstance deviceObject in device.GetObjects()) {
        if ((deviceObject.ObjectType & ObjectDeviceType.Axis) != 0)
          device.GetObjectPropertiesById((int)deviceObject.ObjectType).SetRange(-1000, 1000);
      }
      device.Acquire();
    }

    public SlimDX.DirectInput.JoystickState State { get { return gamepadState; } }

    private uint lastroundtrip;
    private JoystickState gamepadState;
    /// <summary>
    /// Pulls state at most once per roundtrip value; for example, GetData(7) followed by GetData(7)
    /// polls once, and GetData(8) polls again. It returns early if the form is not created, the
    /// device is gone, or the object is disposed.
    /// </summary>
    public void GetData(uint roundtrip) {
      if (!mainForm.Created) return;

      if (device == null) return;
      if (disposed) return;
      if (roundtrip == lastroundtrip) return;
      lastroundtrip = roundtrip;

      try {
        device.Poll();

        gamepadState = device.GetCurrentState();
      }
      catch (SlimDX.DirectInput.DirectInputException) {
        // After a failed read, it tries to acquire the device again, and State keeps the last
        // successful snapshot.
        try {
          device.Acquire();
        }
        catch (SlimDX.DirectInput.DirectInputException) {
        }
      }
    }

    private bool disposed = false;
    public bool IsDisposed { get { return disposed; } }

    protected override void Dispose(bool disposing) {
      disposed = true;
      // Unacquires the device before disposing it; any exception is swallowed so that base.Dispose
      // still runs.
      try {
        if (device != null) {
          device.Unacquire();
          device.Dispose();
          device = null;
        }

        if (this.directInput != null && !directInput.Disposed)
          directInput.Dispose();
        this.directInput = null;
      }
      catch {
      }

      base.Dispose(disposing);
    }
  }
}
