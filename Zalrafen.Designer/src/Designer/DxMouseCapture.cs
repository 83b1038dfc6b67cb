/*
 * Turns DirectInput mouse readings into scaled values for the designer and delivers them to the UI
 * thread. DxMouseCapture opens a mouse device on the main form, has DirectInput signal an
 * AutoResetEvent on input, and runs a dedicated thread that waits on that event, polls the device
 * and wraps each reading in a DxMouseState. That state scales the raw axes by a factor taken from
 * Ctrl, Shift and Alt, read while the state is built. The single subscribed handler runs through
 * BeginInvoke, so subscribers run on the form's thread, never on the polling thread.
 */
using System.Windows.Forms;
using System.ComponentModel;
using SlimDX.DirectInput;
using System.Threading;

namespace Zalrafen.Designer
{
    /// <summary>
    /// This is a replacement for ordinary mouse capture in Fullscreen mode.
    /// 
    /// DirectX Stuff, including mouse inputis done on a different thread (mainThreadRenderer).
    /// For a fullscreen DirecX renderer (fullscreen DevX window!) the user does not have any use to the normal mouse.
    /// At least he cannot work/move with it in that small block it has.
    /// That's why we do have a different solution for capturing mouse input.
    /// </summary>
    public struct DxMouseState
    {


        SlimDX.DirectInput.MouseState state;
        bool[] buttons;

        /// <summary>
        /// Axis values multiplied by the modifier, so they are in hundredths of a raw unit when no
        /// modifier key is held.
        /// </summary>
        int xx;
        int yy;
        int zz;
        int modifier;

        public int X
        {
            get
            {
                return state.X;
            }
        }

        public int Y
        {
            get
            {
                return state.Y;
            }
        }

        public int Z
        {
            get
            {
                return state.Z;
            }
        }

        public int XM
        {
            get
            {
                return xx;
            }
        }

        public int YM
        {
            get
            {
                return yy;
            }
        }

        public int ZM
        {
            get
            {
                return zz;
            }
        }

        public float XF
        {
            get
            {
                // Dividing by 100 undoes the default factor: raw X = 3 with no keys gives xx = 300
                // and XF = 3.0; with Ctrl held xx = 30 and XF = 0.3.
                return (float)xx / 100;
            }
        }

        public float YF
        {
            get
            {
                return (float)yy / 100;
            }
        }

        public float ZF
        {
            get
            {
                return (float)zz / 100;
            }
        }

        public int Modifier
        {
            get
            {
                return modifier;
            }
        }


        public bool B1
        {
            get
            {
                // Buttons the device does not report read as false rather than throwing.
                if (buttons.Length > 0)
                    return buttons[0];

                return false;
            }
        }

        public bool B2
        {
            get
            {
                if (buttons.Length > 1)
                    return buttons[1];

                return false;
            }
        }

        public bool B3
        {
            get
            {
                if (buttons.Length > 2)
                    return buttons[2];

                return false;
            }
        }

        public bool B4
        {
            get
            {
                if (buttons.Length > 3)
                    return buttons[3];

                return false;
            }
        }

        public bool B5
        {
            get
            {
                if (buttons.Length > 4)
                    return buttons[4];

                return false;
            }
        }

        public bool B6
        {
            get
            {
                if (buttons.Length > 5)
                    return buttons[5];

                return false;
            }
        }

        public bool B7
        {
            get
            {
                if (buttons.Length > 6)
                    return buttons[6];

                return false;
            }
        }

        public bool B8
        {
            get
            {
                if (buttons.Length > 7)
                    return buttons[7];

                return false;
            }
        }


        public DxMouseState(SlimDX.DirectInput.MouseState state)
        {
            this.state = state;
            this.buttons = state.GetButtons();
            // The constructor runs on the polling thread, so it asks for the thread-independent
            // key read.
            this.modifier = GetModifier(true);

            this.xx = state.X * modifier;
            this.yy = state.Y * modifier;
            this.zz = state.Z * modifier;
        }


        /// <summary>
        /// Returns the modifier.
        /// </summary>
        public static int GetModifier(bool anyThread = false)
        {
            // Ctrl wins over Alt: with Ctrl held, Alt is ignored. No key gives 100, Ctrl 10,
            // Ctrl+Shift 1, Alt 1000, Alt+Shift 10000; Shift alone leaves 100.
            int modifier = 100;
            Keys keys = anyThread ? GetAsyncModifierKeys() : Control.ModifierKeys;

            if ((keys & Keys.Control) != 0)
            {
                modifier = 10;

                if ((keys & Keys.Shift) != 0)
                {
                    modifier = 1;
                }
            }
            else if ((keys & Keys.Alt) != 0)
            {
                modifier = 1000;

                if ((keys & Keys.Shift) != 0)
                {
                    modifier = 10000;
                }
            }

            return modifier;
        }

        /// <summary>
        /// Reads the physical state of Ctrl, Shift and Alt, independent of the calling thread.
        /// </summary>
        private static Keys GetAsyncModifierKeys()
        {
            Keys keys = Keys.None;
            if (NativeMethods.IsKeyDown(Keys.ControlKey)) keys |= Keys.Control;
            if (NativeMethods.IsKeyDown(Keys.ShiftKey)) keys |= Keys.Shift;
            if (NativeMethods.IsKeyDown(Keys.Menu)) keys |= Keys.Alt;
            return keys;
        }

    }


    public sealed class DxMouseCapture : System.ComponentModel.Component
    {

        private Form mainForm;

        private DirectInput directInput;
        private Mouse device;


        private Thread thread;
        private AutoResetEvent eventFire;
        private DxMouseEventHandler mouseEvent;

        /// <summary>
        /// Only one handler is kept: adding replaces the current one, and removing clears it
        /// whatever handler is passed.
        /// </summary>
        public event DxMouseEventHandler MouseEvent {
            add {
                mouseEvent = value;
            }
            remove {
                mouseEvent = null;
            }
        }



        public DxMouseCapture(System.ComponentModel.IContainer container, Form mainForm)
        {

            // Add to container
            if (container != null)
                container.Add(this);

            this.mainForm = mainForm;


            // Init direct Input
            this.directInput = new DirectInput();
            this.device = new Mouse(directInput);
            // Background and Nonexclusive let the device report input while the form lacks focus
            // and without taking the mouse from other applications.
            this.device.SetCooperativeLevel(mainForm, CooperativeLevel.Background | CooperativeLevel.Nonexclusive);

            // Start Mouse capturing Thread
            this.thread = new Thread(new ThreadStart(MouseEventThread));
            // The thread starts before eventFire exists; until then the loop passes over the wait.
            this.thread.Start();


            // Configure Event
            this.eventFire = new AutoResetEvent(false);
            // DirectInput sets eventFire whenever the mouse state changes, which wakes the thread;
            // Acquire must follow so the device starts delivering input.
            this.device.SetNotification(eventFire);
            this.device.Acquire();
        }


        void MouseEventThread()
        {

            // The loop ends once the form is no longer created or Dispose has released the device.
            while (mainForm.Created && this.device != null && !this.device.Disposed)
            {

                if (!mainForm.Created) { return; }

                if (eventFire != null)
                {
                    // Blocks with no timeout until the device signals input or Dispose sets the
                    // event.
                    this.eventFire.WaitOne(-1, false);

                    try
                    {

                        var cr = this.device.Poll();
                        // A failed poll drops this wake-up; the thread waits for the next signal.
                        if (cr.IsFailure) continue;

                        SlimDX.DirectInput.MouseState state = this.device.GetCurrentState();

                        var ms = new DxMouseState(state);


                        if (mouseEvent != null)
                            mainForm.BeginInvoke(mouseEvent, new object[] { this, ms });
                    }
                    catch (DirectInputException)
                    { } // Ignore exception
                }
            }
        }


        protected override void Dispose(bool disposing)
        {

            // The thread gets 500 ms to finish on its own before it is aborted.
            if (!this.thread.Join(500))
                this.thread.Abort();

            base.Dispose(disposing);

            if (this.eventFire != null)
            {
                try
                {
                    // Wakes anything still blocked on the event; a failure here is ignored because
                    // teardown continues either way.
                    this.eventFire.Set();                    
                }
                catch { }
            }
            this.eventFire = null;


            // The device is released before the DirectInput object that created it, and nulling it
            // makes the loop's device check fail.
            if (this.device != null)
                this.device.Dispose();
            this.device = null;


            if (this.directInput != null && !this.directInput.Disposed)
                this.directInput.Dispose();
            this.directInput = null;            
        }

    }

}
