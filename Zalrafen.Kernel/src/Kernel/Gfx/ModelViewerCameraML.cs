using System.Drawing;
using SlimDX;
using System;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Simple model viewing camera class that accepts mouse input to rotate and zoom around the given model.
    /// </summary>
    public class ModelViewerCameraML : CameraMouseLess
    {

        //--------------------------------------------------------------------------------------
        #region Method
        /// <summary>
        /// Set the center of the model that the camera orbits and rotates about
        /// </summary>
        public void SetModelCenter(Vector3 c)
        {
            // The orbit pivot is used only when modelRotationEnable is on: FrameMove moves this
            // point to the origin before rotating the model.
            modelCenter = c;
        }

        /// <summary>
        /// Set the radius of the arcball
        /// </summary>
        /// <param name="r"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public void SetRadius(float r, float min, float max)
        {
            // The radius given here also becomes the value Reset returns to.
            radius = defaultRadius = r;
            minRadius = min;
            maxRadius = max;
        }

        /// <summary>
        /// Set the radius of the arcball
        /// </summary>
        /// <param name="r"></param>
        public void SetRadius(float r)
        {
            // This overload also resets the zoom limits to 1 and float.MaxValue, so any custom
            // limits set earlier are lost.
            radius = defaultRadius = r;
            minRadius = 1.0f;
            maxRadius = float.MaxValue;
        }

        /// <summary>
        /// Set the window size, respectively to render area on screen.
        /// </summary>
        /// <param name="w">The width.</param>
        /// <param name="h">The height.</param>
        /// <param name="r">Radius of sphere (inner circle).</param>
        public void SetWindow(int w, int h, float r)
        {
            // Unlike SetWindowSize, this does not set windowInitialized. It is the only place that
            // stores the size GetWindowSize returns.
            worldArcball.SetWindow(w, h, r);
            viewArcball.SetWindow(w, h, r);
            windowSize = new Size(w, h);
        }

        /// <summary>
        /// Set the window size, respectively to render area on screen.
        /// </summary>
        /// <param name="w">The width.</param>
        /// <param name="h">The height.</param>
        public void SetWindow(int w, int h)
        {
            worldArcball.SetWindow(w, h, 0.9f);
            viewArcball.SetWindow(w, h, 0.9f);
            windowSize = new Size(w, h);
        }

        /// <summary>
        /// This returns the size stored by SetWindow only. It stays 0x0 after the constructor or
        /// SetWindowSize.
        /// </summary>
        public System.Drawing.Size GetWindowSize()
        {
            return windowSize;
        }
        #endregion

        //--------------------------------------------------------------------------------------
        #region Properties

        /// <summary>
        /// Enables or disables the rotation of the model
        /// </summary>
        public bool ModelRotationEnable
        {
            set { modelRotationEnable = value; }
            get { return modelRotationEnable; }
        }

        /// <summary>
        /// Camera is considered initialized if the view and window parameters are set
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                // Both SetViewParameters and a window size are required. FrameMove does nothing
                // until both are set.
                if (!viewInitialized)
                {
                    return false;
                }
                return windowInitialized;
            }
        }

        /// <summary>
        /// Get/Set the minimum radius
        /// </summary>
        public float MinimumRadius
        {
            get { return minRadius; }
            set { minRadius = value; ; }
        }
        /// <summary>
        /// Get/Set the maximum radius
        /// </summary>
        public float MaximumRadius
        {
            get { return maxRadius; }
            set { maxRadius = value; }
        }

        /// <summary>Gets the world matrix based on the user inputs</summary>
        public Matrix WorldMatrix
        {
            get { return world; }
        }


        #endregion

        //--------------------------------------------------------------------------------------
        #region Protected Variable

        protected ArcBall worldArcball = new ArcBall();
        protected ArcBall viewArcball = new ArcBall();
        protected Vector3 modelCenter;
        protected Matrix lastModelRotation;
        protected Matrix lastCameraRotation;

        protected Matrix modelRotation;
        protected Matrix world;

        protected Vector3 currentPos;
        protected Vector3 lastPos;
        protected bool isDragging;

        protected float radius;
        protected float defaultRadius;
        protected float minRadius;
        protected float maxRadius;

        protected bool modelRotationEnable;

        private bool viewInitialized;
        private bool windowInitialized;
        private Size windowSize;
        #endregion

        //--------------------------------------------------------------------------------------
        #region Constructor & Destructor
        public ModelViewerCameraML()
            : this(new System.Drawing.Size(0, 0), new System.Drawing.Point(0, 0))
        { }

        public ModelViewerCameraML(Size windowSize, Point cursorPosition)
            : base(cursorPosition)
        {
            // A zero or negative size leaves the window uninitialized, so FrameMove does nothing
            // until SetWindowSize is called.
            if (windowSize.Width > 0 && windowSize.Height > 0)
            {
                worldArcball.SetWindow(windowSize.Width, windowSize.Height);
                viewArcball.SetWindow(windowSize.Width, windowSize.Height);
                windowInitialized = true;
            }
            world = MatrixEx.Identity;
            modelRotation = MatrixEx.Identity;

            lastModelRotation = MatrixEx.Identity;
            lastCameraRotation = MatrixEx.Identity;
            modelCenter = Vector3Ex.Empty;
            radius = 5.0f;
            defaultRadius = 5.0f;
            minRadius = 1.0f;
            maxRadius = float.MaxValue;

            isEnablePositionMovement = false;
            modelRotationEnable = true;

            moveScaler = 1.0f;
            windowSize = new Size(0, 0);
        }

        public void FrameMove(float elapsedTime, int pointX, int pointY)
        {
            FrameMove(elapsedTime, new Point(pointX, pointY));
        }

        /// <summary>
        /// Update the view assuming that cursorPosition and render rectangle are in the same client space
        /// </summary>
        /// <param name="cursorPosition">In the same client space as renderRectangle</param>
        public override void FrameMove(float elapsedTime, System.Drawing.Point cursorPosition)
        {
            // Mouse deltas and wheel input are not consumed while uninitialized; they wait until
            // both flags are set.
            if (!windowInitialized || !viewInitialized)
                return;

            if (currentAction != 0)
                UpdateMouseDelta(elapsedTime, cursorPosition);

            UpdateVelocity(elapsedTime);

            //	Update the eye point
            if (mouseWheelDelta != 0 && ((currentAction & ActionType.CameraZoom) != 0))
                radius -= mouseWheelDelta * radius * 0.1f;

            // The wheel step above scales the radius by 10% of itself per wheel unit (radius 5,
            // delta 1 gives 4.5). Max is applied before min, so min wins if the limits cross.
            radius = (float)Math.Min(maxRadius, radius);
            radius = (float)Math.Max(minRadius, radius);
            // The wheel delta is cleared so a single wheel event zooms only once.
            mouseWheelDelta = 0.0f;

            // The camera basis is the inverse arcball rotation. Y and Z become the camera's up and
            // forward.
            Matrix mCamera = Matrix.Invert(viewArcball.RotationMatrix);

            Vector3 up = Vector3Ex.Y;
            Vector3 dir = Vector3Ex.Z;

            up = Vector3.TransformCoordinate(up, mCamera);
            dir = Vector3.TransformCoordinate(dir, mCamera);

            // This is the drag delta since the last frame. Both points are Empty when not
            // dragging, so the delta is zero.
            Vector3 translate = (lastPos - currentPos) * moveScaler;
            lastPos = currentPos;

            translate = Vector3.TransformCoordinate(translate, mCamera);
            lookAt += translate;
            // The eye sits radius units behind lookAt along the view direction.
            eye = lookAt - (dir * radius);

            viewMatrix = Matrix.LookAtLH(eye, lookAt, up);

            //	Update the world matrix
            if (modelRotationEnable)
            {
                // Only the rotation part of the inverse view is kept, so the model is not shifted
                // by the camera position.
                Matrix mView = Matrix.Invert(viewMatrix);
                mView.M41 = 0.0f;
                mView.M42 = 0.0f;
                mView.M43 = 0.0f; // Eliminate this rotation plane from the world transformation.

                Matrix mInvLastModelRotation = Matrix.Invert(lastModelRotation);

                Matrix rotationDelta = worldArcball.RotationMatrix;
                // The arcball returns a cumulative rotation. Undoing last frame's value turns it
                // into this frame's increment, applied in view space.
                modelRotation = modelRotation * (viewMatrix * mInvLastModelRotation * rotationDelta * mView);
                lastModelRotation = rotationDelta;

                // The axes are re-orthonormalized, because repeated multiplication lets the
                // rotation drift from orthogonal and unit length.
                Vector3 modelX = new Vector3(modelRotation.M11, modelRotation.M12, modelRotation.M13);
                Vector3 modelY = new Vector3(modelRotation.M21, modelRotation.M22, modelRotation.M23);
                Vector3 modelZ = new Vector3(modelRotation.M31, modelRotation.M32, modelRotation.M33);

                modelX = Vector3.Normalize(modelX);
                modelY = Vector3.Cross(modelZ, modelX);
                modelY = Vector3.Normalize(modelY);
                modelZ = Vector3.Cross(modelX, modelY);

                modelRotation.M11 = modelX.X; modelRotation.M12 = modelX.Y; modelRotation.M13 = modelX.Z;
                modelRotation.M21 = modelY.X; modelRotation.M22 = modelY.Y; modelRotation.M23 = modelY.Z;
                modelRotation.M31 = modelZ.X; modelRotation.M32 = modelZ.Y; modelRotation.M33 = modelZ.Z;

                modelRotation.M41 = modelRotation.M42 = modelRotation.M43 = 0.0f;

                // Moving the model center to the origin first makes the model spin about its
                // center.
                Matrix mTranslate = Matrix.Translation(-modelCenter.X, -modelCenter.Y, -modelCenter.Z);

                world = mTranslate * modelRotation;
            }

            lastCameraRotation = mCamera;
        }

        public override bool HandleActionMessages(ActionState actState, ActionType actType, int xArg, int yArg, int zArg)
        {
            if (actState == ActionState.None)
                return false;

            // The base is told about every action, including Reset and moves. Its return value is
            // ignored.
            base.HandleActionMessages(actState, actType, xArg, yArg, zArg);

            // Handle double click
            if ((actType & ActionType.Reset) != 0)
            {
                Reset();
                return true;
            }

            if ((actState == ActionState.Begin))
            {
                // When several flags are set, model rotation wins over camera rotation, which wins
                // over translation.
                if ((actType & ActionType.ModelRotate) != 0)
                    worldArcball.OnBegin(xArg, yArg);
                else if ((actType & ActionType.CameraRotate) != 0)
                    viewArcball.OnBegin(xArg, yArg);
                else if ((actType & ActionType.CameraTranslate) != 0)
                {
                    // The drag starts with last equal to current, so the first frame adds no
                    // translation.
                    currentPos = viewArcball.ScreenToPoint(xArg, yArg);
                    lastPos = currentPos;
                    isDragging = true;
                }

                return true;
            }

            if ((actState == ActionState.End))
            {
                if ((actType & ActionType.ModelRotate) != 0)
                    worldArcball.OnEnd();
                else if ((actType & ActionType.CameraRotate) != 0)
                    viewArcball.OnEnd();
                else if ((actType & ActionType.CameraTranslate) != 0)
                {
                    // Points are zeroed so FrameMove produces no translation after the drag ends.
                    lastPos = Vector3Ex.Empty;
                    currentPos = Vector3Ex.Empty;
                    isDragging = false;
                }
                return true;
            }

            if ((actType & MoveAction) != 0)
            {
                // Both arcballs receive every move.
                worldArcball.OnMove(xArg, yArg);
                viewArcball.OnMove(xArg, yArg);

                if (isDragging)
                {
                    currentPos = viewArcball.ScreenToPoint(xArg, yArg);
                }

                return true;
            }

            return false;
        }

        public override void Reset()
        {
            base.Reset();
            world = modelRotation = MatrixEx.Identity;
            lastModelRotation = MatrixEx.Identity;
            lastCameraRotation = MatrixEx.Identity;
            // This returns to the radius from the last SetRadius or SetViewParameters call, not
            // necessarily 5.
            radius = defaultRadius;

            worldArcball.Reset();
            viewArcball.Reset();
        }

        public override void SetViewParameters(Vector3 cameraPos, Vector3 targetPos)
        {
            base.SetViewParameters(cameraPos, targetPos);
            Matrix view = Matrix.LookAtLH(cameraPos, targetPos, CameraMouseLess.UpDirection);
            // The view arcball starts from the requested orientation, so FrameMove rebuilds this
            // view.
            viewArcball.CurrentQuaternion = Quaternion.RotationMatrix(view);
            Vector3 dist = targetPos - cameraPos;
            // The radius becomes the eye-to-target distance. This overload also resets the zoom
            // limits.
            this.SetRadius(dist.Length());
            viewInitialized = true;
        }

        public void SetViewParameters(CameraParameters camParameters)
        {
            base.SetViewParameters(camParameters.CameraPosition,
                camParameters.TargetPosition);

            // This is the inverse of FillCameraParameters: its ModelRotation is the accumulated
            // model rotation, and the last arcball rotation is the restored arcball's own, so the
            // next FrameMove adds no rotation.
            viewArcball.CurrentQuaternion = camParameters.ViewQuaternion;
            lastCameraRotation = camParameters.CameraRotation;
            worldArcball.CurrentQuaternion = camParameters.WorldQuaternion;
            modelRotation = camParameters.ModelRotation;
            lastModelRotation = worldArcball.RotationMatrix;
            modelCenter = camParameters.ModelCenter;
            this.SetRadius(camParameters.Radius);
            viewInitialized = true;
        }

        public void SetWindowSize(int windowWidth, int windowHeight)
        {
            worldArcball.SetWindow(windowWidth, windowHeight);
            viewArcball.SetWindow(windowWidth, windowHeight);
            windowInitialized = true;
        }

        public void SetWindowSize(System.Drawing.Size windowSize)
        {
            worldArcball.SetWindow(windowSize.Width, windowSize.Height);
            viewArcball.SetWindow(windowSize.Width, windowSize.Height);
            windowInitialized = true;
        }

        /// <summary>
        /// Fills camera parameters which include model rotation, camera rotation, world quaternion, view quaternion,
        /// model center,  camera position, target position and radius.
        /// </summary>
        /// <param name="cp">Class instance for keeping camera parameters. New instance is created and dedicates params are copied when this is null.</param>
        /// <returns>Instance that include given values</returns>
        public CameraParameters FillCameraParameters(CameraParameters cp)
        {
            // A non-null instance is reused and returned instead of allocating.
            if (cp != null)
            {
                cp.ModelRotation = modelRotation;
                cp.CameraRotation = lastCameraRotation;
                cp.WorldQuaternion = worldArcball.CurrentQuaternion;
                cp.ViewQuaternion = viewArcball.CurrentQuaternion;
                cp.ModelCenter = modelCenter;
                cp.CameraPosition = eye;
                cp.TargetPosition = lookAt;
                cp.Radius = radius;
                return cp;
            }
            else
            {
                return new CameraParameters(modelRotation, lastCameraRotation, worldArcball.CurrentQuaternion,
                    viewArcball.CurrentQuaternion, modelCenter, eye, lookAt, radius);
            }
        }
        #endregion
    }
}
