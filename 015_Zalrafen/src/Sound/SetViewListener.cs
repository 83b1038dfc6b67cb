/*
 * Makes a scene view node that also drives DirectSound's 3D listener. Its ABS render node caches
 * the view matrix, direction and position whenever the View or MMInputs groups are invalid. While
 * the node is inactive, ABS takes these values from the incoming View. While it is active, ABS
 * takes them from the node's use* fields. In that active case, if a listener exists, it also
 * pushes the distance and Doppler factors, position, orientation and an estimated velocity into
 * it. Setup registers ABS with the device's view state and Restore reverts it; serialization
 * writes the base data first, then the node's own values.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Drawing;
using Microsoft.DirectX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Basics;

using Microsoft.DirectX.DirectSound;

namespace Zalrafen.Sound
{
    [Category("World")]
    [ClassIcon("Icons.ViewListener.png", "Zalrafen.Nodes.Design")]
    [Sort(41)]
    [VToolBoxItem(
        "ViewListener", "", "Icons.ViewListener.png", "Zalrafen.Nodes.Design",
        WizardType = "Zalrafen.Nodes.Design.ViewWizard, Zalrafen.Nodes.Design",
        WizardBaseType = "Zalrafen.Designer.Shared.IToolBoxWizard, Zalrafen.Designer")]
    public partial class SetViewListener : SetView
    {
        #region Destructor

        /// <summary>
        /// The listener is static, so it is released and cleared here before the base class
        /// disposes the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Dispose of my DirectSound managed resources.
            if (listener != null)
            {
                listener.Dispose();
                listener = null;
            }
            base.Dispose(disposing);
        }

        #endregion

        #region ABS

        partial class ABS : AbsNode, IAbsView
        {
            /// <summary>
            /// The owning node, whose use* fields, V matrix and factor values are read during
            /// validation.
            /// </summary>
            SetViewListener setView;
            /// <summary>
            /// Cached results handed out through IAbsView; they change only inside Validate2.
            /// </summary>
            Matrix view;
            Vector3 viewDir, viewPos;

            /// <summary>
            /// Previous listener position and renderer uptime, kept so velocity can be estimated as
            /// a difference between two validations.
            /// </summary>
            Vector3 lastPosition;
            double lastTime;

            #region IAbsView-Members

            Matrix IAbsView.ViewMatrix
            {
                get { return view; }
            }

            Vector3 IAbsView.ViewDirection
            {
                get { return viewDir; }
            }

            Vector3 IAbsView.ViewPosition
            {
                get { return viewPos; }
            }

            void IAbsView.ApplyView(VDevice device)
            {
                // Copies the cached matrix into the Direct3D device's view transform.
                device.Device.Transform.View = view;
            }

            #endregion

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Does nothing when manually blocked or when neither the View nor the MMInputs
                // group is invalid, so the cached values stay as they were.
                if (!manualBlocked && (InvalidGroups & (BGroup.View | BGroup.MMInputs)) != 0)
                {
                    if (Inactive)
                    {
                        // An inactive node passes the incoming view through unchanged and leaves
                        // the listener alone.
                        view = View.ViewMatrix;
                        viewDir = View.ViewDirection;
                        viewPos = View.ViewPosition;
                    }
                    else
                    {
                        view = setView.useMatrix;
                        viewDir = setView.useDirection;
                        viewPos = setView.usePosition;

                        if (listener != null)
                        {
                            // The settings are fetched once, edited and written back in a single
                            // assignment at the end, so all listener values change together.
                            Listener3DSettings set = listener.AllParameters;
                            set.DistanceFactor = setView._DistanceFactor.Value;
                            set.DopplerFactor = setView._DopplerFactor.Value;

                            set.Position = setView.usePosition;

                            // The listener faces opposite to the stored view direction.
                            set.OrientFront = -setView.useDirection;
                            // The top vector is world up (0,1,0) rotated by V and renormalized;
                            // with V as identity it stays (0,1,0).
                            Vector3 up = new Vector3(0, 1, 0);
                            up.TransformNormal(setView.V);
                            up.Normalize();
                            set.OrientTop = up;

                            // Elapsed uptime since the previous validation; lastTime is moved
                            // forward so the next call measures from now.
                            double time = VRenderer.RendererUpTime;
                            double diff = time - lastTime;
                            lastTime = time;

                            // Velocity is displacement divided by elapsed uptime: moving from
                            // (0,0,0) to (2,0,0) with diff 0.5 gives (4,0,0).
                            Vector3 delta = setView.usePosition - lastPosition;
                            delta.Multiply((float) (1 / diff));
                            lastPosition = setView.usePosition;

                            set.Velocity = delta;

                            listener.AllParameters = set;
                        }
                    }

                    // Raised for both active and inactive nodes, after the new view values are
                    // stored.
                    InvalidateView();
                }
            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Hands this node to the device's view state and always reports success; Restore
                // calls the matching Restore on the same state.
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
        /// The node reacts to every input group in GroupsAll2.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return GroupsAll2; }
        }

        #region Serialization

        /// <summary>
        /// Order is base data, version 1, ordinal, distance factor, Doppler factor; reading must
        /// follow the same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Ordinal);

            serializer.Write(_DistanceFactor);
            serializer.Write(_DopplerFactor);
        }

        #endregion

        #region Variables

        /// <summary>
        /// Device ordinal behind the Ordinal property, with a minimum of 0.
        /// </summary>
        VInt32 _Ordinal = new VInt32();

        /// <summary>
        /// Both factors default to 1 and are copied into the listener settings on each active
        /// validation.
        /// </summary>
        protected VSingle _DistanceFactor = new VSingle(1);
        protected VSingle _DopplerFactor = new VSingle(1);

        /// <summary>
        /// Values consumed by ABS; V is the matrix used to rotate the listener's up vector.
        /// </summary>
        Matrix useMatrix;
        Matrix V;
        Vector3 useDirection;
        Vector3 usePosition;

        // We need a listener shared by all SetViewListener's to avoid changing
        // Velocity when having more than one SetViewListener in a scene. However,
        // having a 2nd Listener3D object will raise a DSERR_CONTROLUNAVAIL
        // exception since it's already in use.
        static Listener3D listener;
        static BufferDescription description;
        static WaveFormat wFormat;

        #endregion

        #region Properties

        [Sort(0)]
        [Category("Device")]
        [MinMax(0)]
        [DefaultValue(0)]
        [VProfile(HardwareSetType.Device)]
        public int Ordinal
        { 
            get { return _Ordinal.Value; }
            set { _Ordinal.SetValue(value); }
        }
        
        /// <summary>
        /// The lower bound is just above zero, so the distance factor stays positive.
        /// </summary>
        [Sort(5)]
        [DefaultValue(1.0f)]
        [Category("Listener")]
        [MinMax(1.2e-38f, 10000.0f, 1.0f)]
        public float DistanceFactor
        {
            get { return _DistanceFactor.Value; }
            set { _DistanceFactor.SetValue(value); }
        }

        /// <summary>
        /// Doppler factor bounded between 0 and 10.
        /// </summary>
        [Sort(6)]
        [DefaultValue(1.0f)]
        [Category("Listener")]
        [MinMax(0f, 10.0f, 0.1f)]
        public float DopplerFactor
        {
            get { return _DopplerFactor.Value; }
            set { _DopplerFactor.SetValue(value); }
        }

        #endregion

        protected override AbsNodeBase CreateAbsNode()
        {
            // Each node builds its own ABS and passes itself in; ABS later reads this instance as
            // setView.
            return new ABS(this);
        }

        #region IClassIconDynamic Members

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Shows the bound view source's own icon when that source provides a dynamic one;
            // otherwise falls back to the class icon.
            if (_View.Binding != null && _View.Binding.SourceC is IDynamicIcon)
                return ((IDynamicIcon)_View.Binding.SourceC).GetImage(classIconProvider, renderer);
            else
                return classIconProvider.GetClassIcon(GetType());
        }

        #endregion

        #region ICModelUI Members

        public override string[] GetSortedCats()
        {
            // Order in which property categories are presented.
            return new string[] { "View", "Listener", "Device", "State" };
        }

        #endregion

    }
}
