/*
 * Turns keyboard and mouse input into a free-flying camera and keeps its view and projection
 * matrices, plus a model rotation used when isolating an object. OnInputEvent tracks buttons,
 * modifier keys and numpad actions, picks a navigation mode, and stores pending motion (keyboard
 * direction, mouse deltas, wheel speed). OnFrame then uses the cluster time to turn that pending
 * motion into changes of View, Proj and the model matrices, and reports whether anything moved.
 * FromCamera and SwitchToCamera load or swap whole matrix sets. The View field holds the camera's
 * world transform (rows: right, up, forward, position), and ViewMatrix exposes its inverse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using SlimDX;
using SlimDX.DirectInput;
using System.Drawing;

using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Basics;
using Zalrafen.Kernel.Layers;

namespace Zalrafen.Kernel.Tools
{
    // FreeFlightCamActions, the actions that work without further queries of the Designer, is
    // declared once, with its fixed values, in FreeFlightCamActions.cs.

    public class FreeFlightCamera
    {
        /// <summary>
        /// The help strings are joined by HelpText: the header always comes first, the isolate line
        /// only while model rotation is allowed, and the flight keys only for perspective
        /// projections.
        /// </summary>
        private const string KeyHelpHeader =
@"Free flight camera help:
";
        private const string KeyHelpIsolate =
@"
LMB + Mouse               Rotate model";

        private const string KeyHelpFOV =
@"
RMB + Mouse               Look around
RMB + W/S/A/D             Fly forward/backward/left/right (Shift goes faster, Ctrl slower)
RMB + E/C                 Fly up/down 
RMB + Mouse wheel         Change flight speed";

        private const string KeyHelpCommon =
@"
Alt + LMB + Mouse         Orbit
Alt + MMB + Mouse         Pan
Alt + RMB + Mouse         Zoom
Ctrl + Alt + RMB + Mouse  Roll 

Ctrl + Insert             Create new camera in current layer
NumPad 0                  Toggle free flight cam
NumPad decimal point      Fly to selection *
NumPad enter              Reset to currently active camera
NumPad 5                  Toggle FOV / Orthographic projection *
NumPad 9                  Reset roll
NumPad Mul                Toggle height lock
NumPad Div                Toggle help

NumPad 1                  View from front
NumPad 3                  View from right
NumPad 7                  View from top

NumPad 4/6                Turn left/right
NumPad 8/2                Turn up/down

* only if selection is active

";

        #region Display 

        /// <summary>
        /// Builds the status line from the current projection, speed, height lock and mouse mode,
        /// and adds the key help only while ShowKeyHelp is on.
        /// </summary>
        [Localizable(false)]
        public string HelpText
        {
            get
            {
                bool isOrtho;
                float l, r, t, b, n, f, h, fov;
                Camera.DecomposeProjectionMatrix(Proj, out isOrtho, out var isRH, out n,
                    out f, out l, out r, out b, out t, out h, out fov);

                string keys = "";
                if (ShowKeyHelp)
                {
                    keys = KeyHelpHeader;
                    if (Isolate) keys += KeyHelpIsolate;
                }

                string fov2;
                if (isOrtho)
                {
                    fov2 = string.Format("Orthographic {0}x{1}", (r - l), (b - t));
                }
                else
                {
                    // Uses the same speed formula as OnFrame divided by 100, so the default (wheel
                    // 0, modifier 10) shows "x1.00"; holding Shift (modifier 100) shows "x10.00",
                    // and Ctrl (modifier 1) shows "/10.00".
                    double speed = Math.Pow(2, MoveSpeedMod / (30f * 8f)) * MoveSpeedMod2 / 10;


                    fov2 = string.Format("FOV {0:###}°, Speed {2}{1:##0.00}",
                        Math.Abs(fov) * 180 / Math.PI,
                        speed >= 1 ? speed : 1 / speed,
                        speed >= 1 ? 'x' : '/');

                    if (LockY) fov2 += ", HEIGHT LOCK";

                    if (ShowKeyHelp) keys += KeyHelpFOV;
                }

                if (ShowKeyHelp) keys += KeyHelpCommon;

                string mode = "";
                switch (Mode)
                {
                    case MouseMode.Orbit: mode = ", ORBIT"; break;
                    case MouseMode.Pan2D: mode = ", PAN"; break;
                    case MouseMode.PanTilt: mode = ", FLY"; break;
                    case MouseMode.Roll: mode = ", ROLL"; break;
                    case MouseMode.Zoom: mode = ", ZOOM"; break;
                    case MouseMode.RotateModel: mode = ", ROTATE"; break;
                }

                // Placeholders: {4} is the Isolate/Camera title, {2} the key help (placed before
                // the title), {0} the FOV or ortho size, {1} the mode and {3} the help hint.
                return string.Format("{2}{4}: {0}{1}{3}", fov2, mode,
                    this.ShowKeyHelp ? keys : "", this.ShowKeyHelp ? "" : " (press NumPad Div for help)",
                    this.Isolate ? "Isolate" : "Camera");
            }
        }

        #endregion
        #region Matrices

        private Matrix Proj = Matrix.PerspectiveFovLH(20f, 1.777f, 0.1f, 1000f);
        /// <summary>
        /// Camera-to-world transform, not a view matrix: rows 1 to 3 are the right, up and forward
        /// axes and row 4 is the position, which is why OnFrame reads and writes these rows
        /// directly.
        /// </summary>
        private Matrix View = Matrix.Translation(0, 0, -10f);

        // Hack für isolate rotation
        private Matrix Model1 = Matrix.Identity;

        // Korrigierte Kamera Matrizen mit allen Änderungen
        public Matrix ProjectionMatrix => Proj;

        /// <summary>
        /// Inverts the stored camera transform on every read, turning it into the world-to-camera
        /// matrix the renderer needs.
        /// </summary>
        public Matrix ViewMatrix
        {
            get
            {
                var res = View;
                res.Invert();
                return res;
            }
        }

        /// <summary>
        /// Model2 holds the rotations about world Y and Model1 the rotations about the camera's
        /// right axis. RotateModel builds both, and FlyTo resets both.
        /// </summary>
        public Matrix ModelMatrix => Model2 * Model1;

        #endregion
        #region Speed

        /// <summary>
        /// Speed multiplier set from modifier keys while flying: 10 normally, 100 with Shift, 1
        /// with Ctrl.
        /// </summary>
        private int MoveSpeedMod2 = 10;

        #endregion
        #region Keyboard

        InputRawKeyboardState KbdState = new InputRawKeyboardState(-1);

        #endregion
        #region Mouse

        InputRawMouseState MouseState = new InputRawMouseState(-1);

        #endregion
        #region Store&Recall

        /// <summary>
        /// Saved matrices per camera index, filled and read by SwitchToCamera so each camera keeps
        /// its own free-flight pose.
        /// </summary>
        private Dictionary<int, Matrix> ViewStore = new Dictionary<int, Matrix>();
        private Dictionary<int, Matrix> ProjStore = new Dictionary<int, Matrix>();

        #endregion
        #region Per Frame
        /// <summary>
        /// Bounding box of the current selection, fetched through getBbox on mode changes and
        /// actions. It serves as the orbit and pan centre and as the FlyTo target.
        /// </summary>
        private BoundingBox? BBox;

        public IDesignEyepoint DesignEyepoint;
        /// <summary>
        /// M11 of the last projection received from a camera, the reference FromCamera uses to
        /// carry the user's zoom over to a new projection.
        /// </summary>
        private float OrgProj11;
        /// <summary>
        /// Ratio M22 / M11, kept so that zooming, which only changes M11, can rebuild M22 without
        /// distorting the image.
        /// </summary>
        private float Aspect;

        /// <summary>
        /// Zero means "no previous frame", so the next OnFrame uses a time step of zero instead of
        /// the time since some old frame.
        /// </summary>
        private double lastTime = 0;
        /// <summary>
        /// Set by actions and matrix changes that happen outside mouse motion, so the next OnFrame
        /// reports a change; OnFrame clears it.
        /// </summary>
        private bool Dirty;
        private Matrix Model2 = Matrix.Identity;
        private bool ShowKeyHelp = false;
        private bool LockY;
        private bool Isolate;

        /// <summary>
        /// Keyboard flight direction, each component -1, 0 or 1 (X right, Y up, Z forward), set
        /// while RMB flight is active.
        /// </summary>
        private Vector3 MoveSpeedK;
        private Vector3 MoveSpeedKF;

        /// <summary>
        /// Sum of mouse wheel steps; OnFrame uses it as an exponent, so every 240 units double the
        /// flight speed.
        /// </summary>
        private float MoveSpeedMod;

        /// <summary>
        /// Mouse motion gathered between frames; OnFrame consumes it and resets it to zero.
        /// </summary>
        private Vector2 RotDiffM;

        private SizeF pixelSize;
        private PointF pixelScale;
        /// <summary>
        /// Mouse position mapped into the blit area, null when the mapping gives none; only the
        /// magnifier reads it.
        /// </summary>
        private PointF? mousePosInWindow;

        private bool LMB;
        private bool RMB;
        private bool MMB;

        private enum MouseMode
        {
            None,
            PanTilt,
            Zoom,
            Roll,
            Orbit,
            Pan2D,
            RotateModel
        }

        enum NavigationModes
        {
            None,
            Magnifier,
            FirstPerson
        }

        private MouseMode Mode;
        private NavigationModes _navigationMode;

        /// <summary>
        /// In the usual projection layout a perspective matrix has M44 = 0 and an orthographic one
        /// has M44 = 1.
        /// </summary>
        private bool isOrtho => Proj.M44 != 0;

        #endregion

        private int CurrentCamIndex;

        /// <summary>
        /// True while a navigation mode is active, that is while a button-and-modifier combination
        /// or the magnifier has grabbed input.
        /// </summary>
        public bool HasControl => _navigationMode != NavigationModes.None;

        #region Matrix Interface

        /// <summary>
        /// Takes over a camera's projection and, unless projOnly is set, also its view, which is
        /// inverted into the camera-to-world layout.
        /// </summary>
        public void FromCamera(CameraInfo cameraInfo, bool projOnly)
        {
            DesignEyepoint = cameraInfo.GetDesignEyepoint();
            var proj = cameraInfo.GetProjection(0);

            // Keeps the current M11 so that, when only the projection changes, the user's zoom
            // ratio is carried over. For example, a current M11 of 2 with OrgProj11 = 1 and a new
            // M11 of 1.5 gives 2 * 1.5 / 1 = 3.
            float os = this.Proj.M11;
            this.Proj = proj;
            Aspect = Proj.M22 / Proj.M11;

            if (projOnly && proj.M11 != OrgProj11)
            {
                os *= proj.M11 / OrgProj11;

                //
                // Projektionsmartix sozusagen neu erzeugt
                //
                Proj.M11 = os;
                Proj.M22 = os * Aspect;
            }
            // Stored before the mirroring flip below, so OrgProj11 always holds the camera's own
            // value.
            OrgProj11 = proj.M11;

            if (!projOnly)
            {
                this.View = cameraInfo.GetView(0);
                this.View.Invert();
            }

            //
            // Mirrorring table exception
            // Internal "fix" of matrix
            //

            if (Proj.M34 < 0)
            {
                // Negating the third row of both Proj and the camera transform leaves the combined
                // world-to-clip mapping unchanged, because the two sign flips cancel, while M34
                // becomes positive. With projOnly only Proj is flipped.
                Proj.M31 *= -1;
                Proj.M32 *= -1;
                Proj.M33 *= -1;
                Proj.M34 *= -1;

                if (!projOnly)
                {
                    this.View.M31 *= -1;
                    this.View.M32 *= -1;
                    this.View.M33 *= -1;
                    this.View.M34 *= -1;
                }
            }

            // A full camera load also cleans the axes and drops pending motion, so old input does
            // not carry over to the new pose.
            if (!projOnly)
            {
                FixMatrix();
                Clear();
            }
        }
        #endregion
        #region Rendering

        /// <summary>
        /// Applies the input gathered since the last call, scaled by the elapsed cluster time. It
        /// returns true when keyboard motion is active, a rotation or pan was applied, or Dirty was
        /// set.
        /// </summary>
        public bool OnFrame(VRenderer renderer, BoundingBox? forceFlyTo)
        {
            //
            // Nach Zeiten fragen, die im Cluster synchron sind
            // Locale Zeit für "vergessen" im Rahmen von besonderen Zuständen -
            // kann durch die Berechnung hier auf der lokalen Instanz basieren
            //
            double time = renderer.ClusterClock.Time;
            // On the first frame, or the first after Clear, diffTime becomes 0, so no jump happens
            // after a pause.
            if (lastTime == 0)
            {
                lastTime = time;
            }
            double diffTime = time - lastTime;
            lastTime = time;

            // Werte für effizientere Berechnungen aus der Matrix holen
            Vector3 pos = new Vector3(View.M41, View.M42, View.M43);
            // Axes are read before any rotation, so Orbit and Pan2D below use the orientation from
            // the start of this frame.
            Vector3 right = new Vector3(View.M11, View.M12, View.M13);
            Vector3 up = new Vector3(View.M21, View.M22, View.M23);
            Vector3 forward = new Vector3(View.M31, View.M32, View.M33);

            float projX = Proj.M11;

            int spMod = MoveSpeedMod2;
            // Units per second: 2^(wheel/240) * modifier. For example, wheel 240 with modifier 10
            // gives 20, and with a 0.05 s frame that is a step of 1 unit.
            double factor = Math.Pow(2, MoveSpeedMod / (30f * 8f)) * spMod;
            float speed = (float)(diffTime * factor);

            // MoveSpeedK is copied rather than reset, so keyboard flight keeps going every frame
            // until OnInputEvent changes it.
            MoveSpeedKF = MoveSpeedK;
            Vector3 speedF = MoveSpeedKF;

            var oldY = pos.Y;

            pos += speed * right * speedF.X;
            pos += speed * forward * speedF.Z;

            // With height lock, the Y change caused by the right and forward axes is thrown away,
            // and E/C move along world Y instead of the camera's up axis.
            if (LockY)
            {
                pos.Y = oldY;
                pos += speed * Vector3.UnitY * speedF.Y;
            }
            else
                pos += speed * up * speedF.Y;

            bool anim = false;

            // The mouse delta is consumed here, so each input movement is applied exactly once.
            var md = RotDiffM;
            RotDiffM = new Vector2();

            if (md.LengthSquared() > 0)
            {
                // The translation is cleared so that multiplying View by a rotation turns only the
                // axes; pos is written back after the switch.
                View.M41 = View.M42 = View.M43 = 0;

                switch (Mode)
                {
                    case MouseMode.PanTilt:
                        {
                            Matrix rotY;
                            // The angle is divided by projX, so the look speed follows the zoom:
                            // at projX = 2, a 100-pixel move turns 0.5 radians.
                            Matrix.RotationY((float)(md.X * 0.01f / projX), out rotY);

                            Matrix rotX = Matrix.RotationAxis(right, (float)(md.Y * 0.01f / projX));

                            View *= rotX;
                            View *= rotY;
                            break;
                        }
                    case MouseMode.Zoom:
                        {
                            // M34 == 0 marks an orthographic projection, which gets a different
                            // M11 range.
                            bool isDirect = Proj.M34 == 0;

                            // So lassen, klappt einwandfrei
                            float zoomFactor = (float)Math.Pow(2, -md.Y * 0.01f);
                            // The factor 2^(-dy * 0.01) halves projX for dy = 100, which widens
                            // the view, and doubles it for dy = -100.
                            projX *= zoomFactor;
                            if (isDirect) projX = Math.Min(Math.Max(projX, 0.0002f), 10f);
                            else projX = Math.Min(Math.Max(projX, 0.01f), 100f);

                            Proj.M11 = projX;
                            Proj.M22 = projX * Aspect;
                            Dirty = true;

                            break;
                        }
                    case MouseMode.Roll:
                        {
                            Matrix rotZ = Matrix.RotationAxis(forward, -md.X * 0.01f);
                            View *= rotZ;
                            anim = true;
                            break;
                        }
                    case MouseMode.None:
                    case MouseMode.Orbit:
                        {
                            // Also reached when no button mode is set, which is how the numpad
                            // turn and tilt actions, which only add to RotDiffM, take effect: they
                            // orbit.
                            Vector3 center;

                            if (BBox != null)
                                center = (BBox.Value.Minimum + BBox.Value.Maximum) / 2;
                            else
                                center = pos + 10 * forward;

                            Matrix rotY;
                            Matrix.RotationY((float)(md.X * 0.01f), out rotY);

                            Matrix rotX = Matrix.RotationAxis(right, (float)(md.Y * 0.01f));

                            var totalRot = rotX * rotY;

                            View *= totalRot;
                            // The offset from the centre is rotated with the same matrix as the
                            // axes, so the centre stays at the same spot on screen.
                            pos = center + Vector3.TransformCoordinate(pos - center, totalRot);
                            break;
                        }
                    case MouseMode.Pan2D:
                        {
                            float distance;
                            // The pan step grows with distance: in perspective, 0.3 times the
                            // distance to the selection centre, or to a point 60 units ahead; in
                            // orthographic, Proj.M43 + 1.
                            if (!isOrtho)
                            {
                                Vector3 center;
                                if (BBox != null)
                                    center = (BBox.Value.Minimum + BBox.Value.Maximum) / 2;
                                else
                                    center = pos + 60 * forward;

                                distance = (center - pos).Length() * 0.3f;
                            }
                            else
                            {
                                distance = Proj.M43 + 1;
                            }

                            // Each pixel moves the camera 0.005 * distance / projX. Horizontal
                            // motion moves it against the right axis and vertical motion along the
                            // up axis.
                            pos -= 0.01f * distance / projX * md.X * right * 0.5f;
                            pos += 0.01f * distance / projX * md.Y * up * 0.5f;
                        }
                        break;
                    case MouseMode.RotateModel:
                        {
                            // Leaves View alone and rotates only the model matrices: screen X
                            // turns about world Y, screen Y about the camera's right axis.
                            Matrix rotX;
                            Matrix.RotationY(-(float)(md.X * 0.01f / projX), out rotX);

                            Matrix rotY = Matrix.RotationAxis(right, -(float)(md.Y * 0.01f / projX));

                            Model1 *= rotY;
                            Model2 *= rotX;
                            break;
                        }
                }

                anim = true;
            }

            View.M41 = pos.X;
            View.M42 = pos.Y;
            View.M43 = pos.Z;

            // An outside fly-to request replaces the stored selection box and frames it at once.
            if (forceFlyTo != null)
            {
                BBox = forceFlyTo;
                Dirty |= OnAction(FreeFlightCamActions.FlyTo);
            }

            // After several rotation products the axis lengths drift, so they are normalised
            // whenever a rotation was applied.
            if (anim) FixMatrix();
            var changed = speedF.LengthSquared() > 0 || anim || Dirty;
            Dirty = false;
            return changed;
        }

        /// <summary>
        /// Scales each axis row to unit length and resets the fourth column to (0, 0, 0, 1); the
        /// position row is left as it is.
        /// </summary>
        void FixMatrix()
        {
            Vector3 right = new Vector3(View.M11, View.M12, View.M13);
            Vector3 up = new Vector3(View.M21, View.M22, View.M23);
            Vector3 forward = new Vector3(View.M31, View.M32, View.M33);

            right.Normalize();
            up.Normalize();
            forward.Normalize();

            View.M11 = right.X;
            View.M12 = right.Y;
            View.M13 = right.Z;
            View.M14 = 0;

            View.M21 = up.X;
            View.M22 = up.Y;
            View.M23 = up.Z;
            View.M24 = 0;

            View.M31 = forward.X;
            View.M32 = forward.Y;
            View.M33 = forward.Z;
            View.M34 = 0;

            View.M44 = 1;
        }

        /// <summary>
        /// Drops all pending motion and resets Mode and the clock. This runs on every navigation
        /// mode change and on a full camera load.
        /// </summary>
        void Clear()
        {
            MoveSpeedK = new Vector3();
            MoveSpeedKF = new Vector3();
            RotDiffM = new Vector2();
            Mode = MouseMode.None;
            lastTime = 0;
        }

        #endregion
        #region OnEvent

        /// <summary>
        /// Returns true when the event was used, either as a handled numpad action or because a
        /// navigation mode is or was active. Returning false lets the caller pass the event on.
        /// </summary>
        public bool OnInputEvent(EventAtom atom, bool allowModelRot, bool hasFocus,
            Func<FreeFlightCamActions, bool> onAction,
            Func<BoundingBox?> getBbox)
        {
            // Isolate follows allowModelRot on every event, so HelpText shows the mode given by
            // the latest call.
            Isolate = allowModelRot;

            if (atom.DeviceType == DeviceTypes.Keyboard)
            {
                // Only keyboard 0's KeyDown events are read as actions. Keys that map to no action
                // fall through to the mode check below.
                if (atom.DeviceID == 0 && atom.ID == KeyboardKeys.KeyDown.ToString())
                {
                    var ai = (EventAtomInt)atom;
                    var key = (Keys)ai.Value;
                    var action = InterpretAction(key);
                    // A real action first leaves any navigation mode, which releases the cursor
                    // and clears motion, and refreshes the selection box the action may need.
                    if (action != FreeFlightCamActions.None)
                    {
                        SetNavigationMode(NavigationModes.None, getBbox);
                        BBox = getBbox();

                        // Both handlers always run (the local one first), and the event counts as
                        // handled if either returns true.
                        var a = OnAction(action);
                        var b = onAction != null && onAction(action);
                        return a || b;
                    }
                }
            }
            else if (atom.DeviceType == DeviceTypes.Mouse)
            {
                if (atom.ID == "Position")
                {
                    var p = (EventAtomPosition)atom;
                    // The out values pixelSize and pixelScale are stored together with the
                    // position, because the magnifier needs all three.
                    mousePosInWindow = MachineManager.LocalInternal.MapMouseToBlitArea(new Point((int)p.X, (int)p.Y), out pixelSize, out pixelScale);
                }
                else if (atom.ID == "ButtonDown")
                {
                    var down = ((MouseButtons)((EventAtomInt)atom).Value);
                    if (down.HasFlag(MouseButtons.Left)) LMB = true;
                    if (down.HasFlag(MouseButtons.Right)) RMB = true;
                    if (down.HasFlag(MouseButtons.Middle)) MMB = true;
                }
                else if (atom.ID == "ButtonUp")
                {
                    var up = ((MouseButtons)((EventAtomInt)atom).Value);
                    if (up.HasFlag(MouseButtons.Left)) LMB = false;
                    if (up.HasFlag(MouseButtons.Right)) RMB = false;
                    if (up.HasFlag(MouseButtons.Middle)) MMB = false;
                }
                else if (atom.ID == MouseEvents.IsInside.ToString())
                {
                    // When the pointer leaves the window, all buttons are released so that no mode
                    // stays latched without a ButtonUp.
                    if (!((EventAtomBoolean)atom).Value)
                    {
                        LMB = false;
                        RMB = false;
                        MMB = false;
                    }
                }
            }
            else if (!KbdState.OnEvent(atom) && !MouseState.OnEvent(atom))
                return false;

            // Only atoms accepted by the branches above or by the raw keyboard and mouse states
            // reach this point; any other atom has already returned false.
            var originalMode = _navigationMode;
            var targetNavigationMode = NavigationModes.None;

            // && binds tighter than ||. Fly mode starts on RMB in perspective, on Alt with any
            // button, or on LMB when model rotation is allowed; otherwise Shift+Ctrl with focus
            // starts the magnifier.
            if (this.RMB && !isOrtho
                || ((KbdState.IsAlt && (this.LMB || this.MMB || this.RMB)) || (allowModelRot && this.LMB)))
            {
                targetNavigationMode = NavigationModes.FirstPerson;
            }
            else if (KbdState.IsShift && KbdState.IsCtrl && hasFocus)
            {
                targetNavigationMode = NavigationModes.Magnifier;
            }

            SetNavigationMode(targetNavigationMode, getBbox);

            if (this._navigationMode == NavigationModes.Magnifier && mousePosInWindow != null)
            {
                var relativePosition = mousePosInWindow.Value;

                // The offsets scale the mouse position relative to the window centre (0.5, 0.5) by
                // pixel size, scale and 8, so the pointer at the centre gives zero offsets.
                ViewControl.Set(8 / pixelScale.X, 8 / pixelScale.Y, 8, 8,
                                (relativePosition.X - 0.5f) * pixelSize.Width / pixelScale.X * 8f,
                                (relativePosition.Y - 0.5f) * pixelSize.Height / pixelScale.Y * 8f,
                                relativePosition.X - 0.5f, relativePosition.Y - 0.5f);
            }
            else
            {
                ViewControl.Reset();
            }

            float dx = 0, dy = 0, dist = 0;
            // The relative motion and wheel distance come from the raw mouse state.
            MouseState.GetRelativePosition(ref dx, ref dy, ref dist);

            switch (this._navigationMode)
            {
                case NavigationModes.None:
                    Mode = MouseMode.None;
                    break;

                case NavigationModes.FirstPerson:
                    Mode = MouseMode.None;

                    // RMB chooses by modifier: with Alt+Ctrl it rolls, with Alt it zooms, and
                    // without Alt it flies with W/S/A/D/E/C. Alt with LMB orbits, and Alt with MMB
                    // pans.
                    if (this.RMB)
                    {
                        if (KbdState.IsAlt)
                        {
                            if (KbdState.IsCtrl)
                                Mode = MouseMode.Roll;
                            else
                                Mode = MouseMode.Zoom;
                        }
                        else
                        {
                            Mode = MouseMode.PanTilt;

                            var kbd = new Vector3();

                            if (KbdState.IsDown(Key.W)) kbd.Z++;
                            if (KbdState.IsDown(Key.S)) kbd.Z--;
                            if (KbdState.IsDown(Key.A)) kbd.X--;
                            if (KbdState.IsDown(Key.D)) kbd.X++;
                            if (KbdState.IsDown(Key.E)) kbd.Y++;
                            if (KbdState.IsDown(Key.C)) kbd.Y--;

                            // Shift and Ctrl together give 10 * 10 / 10 = 10, the same as no
                            // modifier.
                            int spMod = 10;
                            if (KbdState.IsShift) spMod *= 10;
                            if (KbdState.IsCtrl) spMod /= 10;

                            MoveSpeedK = kbd;
                            MoveSpeedMod2 = spMod;
                        }
                    }
                    else if (KbdState.IsAlt)
                    {
                        if (LMB) Mode = MouseMode.Orbit;
                        else if (MMB) Mode = MouseMode.Pan2D;
                    }
                    else if (this.LMB && allowModelRot)
                    {
                        this.Mode = MouseMode.RotateModel;
                    }

                    // Deltas are only collected while a mouse mode is active and add up until the
                    // next OnFrame.
                    if (this.Mode != MouseMode.None)
                        RotDiffM += new Vector2(dx, dy);

                    // Wheel distance adds up in every fly sub-mode and changes flight speed, but
                    // does not zoom.
                    MoveSpeedMod += dist;
                    break;
            }

            return (this._navigationMode != NavigationModes.None) || (originalMode != NavigationModes.None);
        }

        /// <summary>
        /// Saves the current matrices under the old index and loads the stored ones for the new
        /// index. An index seen for the first time keeps the current matrices.
        /// </summary>
        public void SwitchToCamera(int cam)
        {
            if (cam == CurrentCamIndex) return;

            // Save current and switch
            ProjStore[CurrentCamIndex] = Proj;
            ViewStore[CurrentCamIndex] = View;

            if (ProjStore.ContainsKey(cam))
            {
                Proj = ProjStore[cam];
                // Aspect is recomputed from the loaded projection so that later zooms keep its
                // shape.
                Aspect = Proj.M22 / Proj.M11;
            }

            if (ViewStore.ContainsKey(cam))
                View = ViewStore[cam];

            CurrentCamIndex = cam;
            Dirty = true;
        }

        /// <summary>
        /// Releases buttons and the raw key and mouse states; the navigation mode is changed only
        /// by the next input event.
        /// </summary>
        public void ResetInput()
        {
            RMB = LMB = MMB = false;
            KbdState.Clear();
            MouseState.Clear();
        }

        /// <summary>
        /// Runs a camera action on View, Proj or the motion state and returns whether it was
        /// handled. ActivateCamera and ResetToCamera fall to the end and return false, so only the
        /// caller's handler acts on them.
        /// </summary>
        bool OnAction(FreeFlightCamActions action)
        {
            // Werte für effizientere Berechnungen aus der Matrix holen
            Vector3 forward = new Vector3(View.M31, View.M32, View.M33);
            // Forward and position are read before the switch; the preset views replace forward so
            // that a following FlyTo backs away along the new direction.
            Vector3 pos = new Vector3(View.M41, View.M42, View.M43);

            switch (action)
            {
                // Preset views replace only the axes and keep the position.
                case FreeFlightCamActions.ViewFront:
                    View.M11 = 1;
                    View.M12 = 0;
                    View.M13 = 0;

                    View.M21 = 0;
                    View.M22 = 1;
                    View.M23 = 0;

                    View.M31 = 0;
                    View.M32 = 0;
                    View.M33 = 1;

                    forward = new Vector3(0, 0, 1);

                    goto RESET;

                // Looks down: the up axis becomes +Z and forward becomes -Y.
                case FreeFlightCamActions.ViewTop:
                    View.M11 = 1;
                    View.M12 = 0;
                    View.M13 = 0;

                    View.M21 = 0;
                    View.M22 = 0;
                    View.M23 = 1;

                    View.M31 = 0;
                    View.M32 = -1;
                    View.M33 = 0;

                    forward = new Vector3(0, -1, 0);

                    goto RESET;

                // Right becomes +Z and forward becomes -X.
                case FreeFlightCamActions.ViewRight:
                    View.M11 = 0;
                    View.M12 = 0;
                    View.M13 = 1;

                    View.M21 = 0;
                    View.M22 = 1;
                    View.M23 = 0;

                    View.M31 = -1;
                    View.M32 = 0;
                    View.M33 = 0;

                    forward = new Vector3(-1, 0, 0);

                // With a selection, the preset view goes on to frame it through FlyTo; without one
                // it returns after marking the change.
                RESET:
                    Dirty = true;
                    if (BBox != null) goto case FreeFlightCamActions.FlyTo;
                    return true;

                // These only add 10 to the pending mouse delta; OnFrame, with no mouse mode,
                // orbits by 10 * 0.01 = 0.1 radians.
                case FreeFlightCamActions.ViewRotationDecrease: RotDiffM.X += 10; return true;
                case FreeFlightCamActions.ViewRotationIncrease: RotDiffM.X -= 10; return true;
                case FreeFlightCamActions.ViewTiltDecrease: RotDiffM.Y -= 10; return true;
                case FreeFlightCamActions.ViewTiltIncrease: RotDiffM.Y += 10; return true;

                case FreeFlightCamActions.ResetRoll:

                    // Skipped when looking almost straight up or down, because the cross product
                    // with world Y would be close to zero. It still returns true.
                    if (Math.Abs(forward.Y) < 0.999)
                    {
                        // Y × forward gives a horizontal vector, stored in the first row as the
                        // right axis; forward × that vector gives the up axis for the second row,
                        // leaving forward unchanged.
                        Vector3 up = Vector3.Cross(Vector3.UnitY, forward);
                        up.Normalize();

                        Vector3 right = Vector3.Cross(forward, up);
                        right.Normalize();

                        View.M11 = up.X;
                        View.M12 = up.Y;
                        View.M13 = up.Z;

                        View.M21 = right.X;
                        View.M22 = right.Y;
                        View.M23 = right.Z;

                        Dirty = true;
                    }

                    return true;

                // Backs the camera off along its current forward axis until the selection's
                // diagonal fits, and resets any model rotation. Without a selection it returns
                // false.
                case FreeFlightCamActions.FlyTo:
                    if (BBox != null)
                    {
                        Vector3 center = (BBox.Value.Maximum + BBox.Value.Minimum) / 2;
                        float diag = (BBox.Value.Maximum - BBox.Value.Minimum).Length();


                        Camera.DecomposeProjectionMatrix(ProjectionMatrix, out var _, out var _, out var zNear, out var zFar,
                            out var _, out var _, out var _, out var _, out var _, out var _);

                        // The smaller scale of the two axes is used, so the box also fits along
                        // the wider axis.
                        float projX = Math.Min(ProjectionMatrix.M11, ProjectionMatrix.M22);

                        float dist = diag * projX;

                        // The distance is clamped so the box stays between the near and far
                        // planes. Example: diag 10 and projX 2 give 20; with zNear 0.1 and zFar
                        // 1000 the range is 10.1 to 990, so 20 is kept.
                        dist = Math.Max(dist, zNear + diag);
                        dist = Math.Min(dist, zFar - diag);

                        Vector3 newPos = center - forward * dist;

                        View.M41 = newPos.X;
                        View.M42 = newPos.Y;
                        View.M43 = newPos.Z;

                        Model1 = Matrix.Identity;
                        Model2 = Matrix.Identity;

                        Dirty = true;

                        return true;
                    }

                    break;

                case FreeFlightCamActions.SwitchProjectionType:
                    {

                        Camera.DecomposeProjectionMatrix(ProjectionMatrix, out var isOrthographic, out var isLeftHanded, out var zNear, out var zFar,
                            out var left, out var right, out var bottom, out var top, out var height, out var fovY);

                        // Needs a selection with non-zero size, because its depth sets the scale
                        // at which the two projections match.
                        if (BBox != null && BBox.Value.Maximum != BBox.Value.Minimum)
                        {

                            Vector3 center = (BBox.Value.Minimum + BBox.Value.Maximum) / 2;


                            // Depth of the selection centre along the view axis, not the
                            // straight-line distance.
                            var distToCamera = Vector3.Dot(forward, center - pos);

                            if (isOrthographic)
                            {
                                // Picks the field of view whose height at the centre's depth
                                // equals the orthographic height. For example, height 10 at depth
                                // 5 gives 2 * atan(5 / 5) = 90°.
                                fovY = (float)Math.Atan2(Math.Abs(top - bottom) / 2, Math.Abs(distToCamera)) * 2;

                                if (isLeftHanded)
                                    Proj = Matrix.PerspectiveFovLH(fovY, height, zNear, zFar);
                                else
                                    Proj = Matrix.PerspectiveFovRH(fovY, height, zNear, zFar);
                            }
                            else
                            {
                                // The reverse case: visible height is |2 * tan(fov / 2) * depth|,
                                // so 90° at depth 5 gives 10. The width is this height times the
                                // decomposed value height, which is also passed as the aspect
                                // argument in the other branch.
                                float tangens = (float)Math.Abs(2 * Math.Tan(fovY / 2) * distToCamera);
                                float widthValue = tangens * height;

                                if (isLeftHanded)
                                    Proj = Matrix.OrthoLH(widthValue, tangens, zNear, zFar);
                                else
                                    Proj = Matrix.OrthoRH(widthValue, tangens, zNear, zFar);
                            }

                            return true;
                        }

                        break;
                    }
            }

            return false;
        }

        #endregion
        #region Misc

        /// <summary>
        /// Only acts when the mode changes. Pending motion is cleared in between, so deltas
        /// gathered in one mode never apply in another.
        /// </summary>
        void SetNavigationMode(NavigationModes value, Func<BoundingBox?> getBbox)
        {
            if (value != _navigationMode)
            {
                // Deactivate previous mode
                if (_navigationMode != NavigationModes.None
                    && this._navigationMode != NavigationModes.Magnifier)
                {
                    // Leaving a grabbing mode frees the cursor clip, which the magnifier never
                    // sets.
                    Cursor.Clip = new Rectangle();
                    Cursor.Current = Cursors.Cross;
                }

                Clear();

                _navigationMode = value;

                // Activate new mode
                if (this._navigationMode != NavigationModes.None
                    && this._navigationMode != NavigationModes.Magnifier)
                {
                    // Entering a grabbing mode refreshes the selection box used as orbit and pan
                    // centre, and pins the pointer to a 1x1 rectangle so that only relative motion
                    // drives the camera.
                    BBox = getBbox();
                    Cursor.Clip = new Rectangle(Cursor.Position, new Size(1, 1));
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Maps numpad keys to actions. Divide and Multiply instead toggle the help text and the
        /// height lock directly and return None, so they skip the action path in OnInputEvent.
        /// </summary>
        FreeFlightCamActions InterpretAction(Keys key)
        {
            if (key == Keys.NumPad0) return FreeFlightCamActions.ActivateCamera;
            if (key == Keys.NumPad1) return FreeFlightCamActions.ViewFront;
            if (key == Keys.NumPad2) return FreeFlightCamActions.ViewTiltDecrease;
            if (key == Keys.NumPad3) return FreeFlightCamActions.ViewRight;
            if (key == Keys.NumPad4) return FreeFlightCamActions.ViewRotationIncrease;
            if (key == Keys.NumPad5) return FreeFlightCamActions.SwitchProjectionType;
            if (key == Keys.NumPad6) return FreeFlightCamActions.ViewRotationDecrease;
            if (key == Keys.NumPad7) return FreeFlightCamActions.ViewTop;
            if (key == Keys.NumPad8) return FreeFlightCamActions.ViewTiltIncrease;
            if (key == Keys.NumPad9) return FreeFlightCamActions.ResetRoll;
            if (key == Keys.Decimal) return FreeFlightCamActions.FlyTo;
            if (key == Keys.Return) return FreeFlightCamActions.ResetToCamera;
            if (key == Keys.Divide)
            {
                this.ShowKeyHelp = !this.ShowKeyHelp;
            }
            else if (key == Keys.Multiply)
                LockY = !LockY;

            return FreeFlightCamActions.None;
        }

        #endregion
    }
}
