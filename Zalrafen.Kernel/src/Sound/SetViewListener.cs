/*
 * Turns a view matrix into a camera pose and feeds it to a shared DirectSound 3D listener. When
 * input group A changes, ValidateComponent2 inverts the view to get the listener position and
 * facing, then invalidates the render node. The nested ABS node copies those values when it
 * validates and sets the device view transform from them. While it is active and a listener
 * exists, it also pushes position, orientation, velocity and the distance and Doppler factors to
 * the listener. The primary buffer and listener are static, so all instances share them and
 * disposing any instance releases them.
 */
using System;
using System.ComponentModel;
using SlimDX;
using SlimDX.DirectSound;
using SlimDX.Multimedia;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Basics;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Sound
{
    [MetaData]
    public class SetViewListener : SetView
    {
        /// <summary>
        /// Device ordinal, held in input group B with a default of 0 and exposed through Ordinal.
        /// </summary>
        VInt32 _Ordinal;

        /// <summary>
        /// Both factors live in group C with a default of 1. They are copied to the listener each
        /// time an active render node validates while a listener exists.
        /// </summary>
        protected VSingle _DistanceFactor = null;
        protected VSingle _DopplerFactor = null;

        /// <summary>
        /// A change in any of these three groups reaches ValidateComponent2. The view is read under
        /// A, and the ordinal and listener factors sit in B and C.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.C; } }

        /// <summary>
        /// Shared by all instances. The listener is only driven while it is non-null, and Dispose
        /// on any instance releases both fields.
        /// </summary>
        static PrimarySoundBuffer primBuff = null;
        static SoundListener3D listener = null;
        static WaveFormat wFormat;
        /// <summary>
        /// Builds 16-bit stereo PCM at 22050 Hz. Block alignment is 16 / 8 * 2 = 4 bytes per frame,
        /// and the average rate is 22050 * 4 = 88200 bytes per second.
        /// </summary>
        static SetViewListener()
        {
            wFormat = new SlimDX.Multimedia.WaveFormat();
            wFormat.FormatTag = WaveFormatTag.Pcm;
            wFormat.Channels = (short)2;
            wFormat.SamplesPerSecond = 22050;
            wFormat.BitsPerSample = (short)16;
            wFormat.BlockAlignment = (short)(wFormat.BitsPerSample / 8 * wFormat.Channels);
            wFormat.AverageBytesPerSecond = wFormat.SamplesPerSecond * wFormat.BlockAlignment;
        }

        /// <summary>
        /// Cached view state: useMatrix is the view as given, V is its inverse (camera to world),
        /// and the two vectors are the derived position and facing. The defaults apply until group
        /// A is first validated.
        /// </summary>
        Matrix useMatrix = MatrixEx.Identity;
        Matrix V = MatrixEx.Identity;
        Vector3 useDirection = new Vector3(0, 0, -1);
        Vector3 usePosition = new Vector3(0, 0, -30);

        public SetViewListener(VSite site, string name)
            : base(site, name)
        {
            _Ordinal = new VInt32(BGroup.B, this, 0);

            _DistanceFactor = new VSingle(BGroup.C, this, 1.0f);
            _DopplerFactor = new VSingle(BGroup.C, this, 1.0f);

            _DistanceFactor.Favored = _DopplerFactor.Favored = true;
        }

        /// <summary>
        /// Writes version 1 and then the three values. Deserialize must read them back in this same
        /// order.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Ordinal);
            serializer.Write(_DistanceFactor);
            serializer.Write(_DopplerFactor);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Ordinal = (VInt32)deserializer.ReadObject();
            _DistanceFactor = (VSingle)deserializer.ReadObject();
            _DopplerFactor = (VSingle)deserializer.ReadObject();
            // The derived view state is not stored, so it is reset to the defaults here and
            // rebuilt when group A is next validated.
            useDirection = new Vector3(0, 0, -1);
            usePosition = new Vector3(0, 0, -30);
            V = MatrixEx.Identity;
        }

        [VCategory("Device")]
        [DefaultValue(0)]
        [MinMax(0)]
        [VProfileAttribute(Config.MachineDeviceType.DirectSound)]
        [Sort(0, 0)]
        public int Ordinal { get { return _Ordinal.Value; } set { _Ordinal.SetValue(value); } }

        #region Listener

        [VCategory("Listener")]
        [DefaultValue(1f)]
        [MinMax(1.2e-38f, 10f * 1000, 1f)]
        [Sort(5, 0)]
        public float DistanceFactor { get { return _DistanceFactor.Value; } set { _DistanceFactor.SetValue(value); } }

        [VCategory("Listener")]
        [DefaultValue(1f)]
        [MinMax(0f, 10f, 0.1f)]
        [Sort(6, 0)]
        public float DopplerFactor { get { return _DopplerFactor.Value; } set { _DopplerFactor.SetValue(value); } }

        #endregion

        #region Overrides

        /// <summary>
        /// Copies the three components into a new vector of the same type, with no axis or
        /// handedness change.
        /// </summary>
        public static Vector3 D3DToSlimDXVector(Vector3 vec)
        {
            return new Vector3(vec.X, vec.Y, vec.Z);
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {

            // View Changed
            if ((groups & BGroup.A) != 0)
            {
                // Inverting the view gives the camera-to-world matrix, whose fourth row (M41..M43)
                // is the camera position in world space.
                useMatrix = _View.Value;
                V = useMatrix;
                V.Invert();

                usePosition.X = V.M41;
                usePosition.Y = V.M42;
                usePosition.Z = V.M43;

                // This is the camera's Z axis in world space, normalized and then negated. For the
                // identity view it gives (0, 0, -1) at position (0, 0, 0).
                useDirection = Vector3.TransformNormal(Vector3Ex.Z, V);
                useDirection.Normalize();
                useDirection *= -1;

                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.View);
            }

            // Local properties has changed...
            if ((groups & (BGroup.A | BGroup.B | BGroup.C)) != 0)
            {
                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.View);
            }

            return groups;
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Render node that holds a snapshot of the view for the device and drives the shared
        /// listener from its owner's values.
        /// </summary>
        private class ABS : AbsNode, IAbsView
        {
            /// <summary>
            /// Hides the base member of the same name with a field typed as the owning class.
            /// </summary>
            new SetViewListener setView;

            Matrix view;
            Vector3 viewDir;
            Vector3 viewPos;

            public ABS(SetViewListener setView)
                : base(setView)
            {
                this.setView = setView;
            }

            #region IAbsView Members
            Matrix IAbsView.ViewMatrix { get { return view; } }
            Vector3 IAbsView.ViewDirection { get { return viewDir; } }
            Vector3 IAbsView.ViewPosition { get { return viewPos; } }

            Matrix IAbsView.ViewOrigin { get { return Matrix.Identity; } }

            /// <summary>
            /// Sets the device's scene view transform from the snapshot. allowedSetup is not
            /// consulted.
            /// </summary>
            void IAbsView.ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
            {
                device.SetTransformRef(TransformState.View, RenderSetupManipulator.Scene, ref view);
            }
            #endregion

            /// <summary>
            /// Previous uptime and position, used to derive listener velocity. Both only advance
            /// while a listener exists.
            /// </summary>
            private double lastTime;
            private Vector3 lastPosition = Vector3Ex.Empty;

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Runs only when the inactive/view group was invalidated and manual validation is
                // not blocked.
                if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveView) != 0)
                {
                    // An inactive node copies the view of this.View instead of its owner's values
                    // and leaves the listener untouched.
                    if (this.Inactive)
                    {
                        view = this.View.ViewMatrix;
                        viewDir = this.View.ViewDirection;
                        viewPos = this.View.ViewPosition;
                    }
                    else
                    {
                        view = setView.useMatrix;
                        viewDir = setView.useDirection;
                        viewPos = setView.usePosition;

                        if (listener != null)
                        {
                            // [0, 1, 0] transformed
                            Vector3 up = Vector3Ex.Y;
                            up = Vector3.TransformNormal(up, setView.V);
                            up.Normalize();

                            double t = VRenderer.RendererUpTime;
                            double dt = t - lastTime;
                            lastTime = t;

                            // velocity
                            Vector3 diff = setView.usePosition - lastPosition;
                            diff = Vector3.Multiply(diff, (float)(1.0f / dt));
                            lastPosition = setView.usePosition;


                            // Listener
                            listener.DistanceFactor = setView._DistanceFactor.Value;
                            listener.DopplerFactor = setView._DopplerFactor.Value;
                            listener.Position = D3DToSlimDXVector(setView.usePosition);
                            // viewDir was negated in ValidateComponent2, so negating it again
                            // makes the listener face along the transformed +Z axis.
                            listener.FrontOrientation = D3DToSlimDXVector(viewDir * (-1f));
                            listener.TopOrientation = D3DToSlimDXVector(up);
                            listener.Velocity = D3DToSlimDXVector(diff);

                        }

                    }

                    // Propagates the refreshed view whether the node is inactive or not.
                    InvalidateView();
                }


            }

            /// <summary>
            /// Registers this node with the device's view state, and Restore reverts that state, so
            /// each Setup is matched by a Restore.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.View.Setup(this);
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.View.Restore();
            }
        }
        #endregion

        /// <summary>
        /// Category order returned by GetSortedCats. The same static array is handed out on every
        /// call.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new[]
        {
          "View", "Listener", "DirectSound", "State"
        };
        public override string[] GetSortedCats() { return SORTED; }
        #region IDisposable Members

        /// <summary>
        /// Releases the static primary buffer and listener shared by all instances, so every
        /// instance sees them as null afterwards. Exceptions from their disposal are swallowed so
        /// that base disposal still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (primBuff != null && !primBuff.Disposed)
                    primBuff.Dispose();
                primBuff = null;

                if (listener != null && !listener.Disposed)
                    listener.Dispose();
                listener = null;
            }
            catch { }

            base.Dispose(disposing);
        }

        #endregion
    }
}
