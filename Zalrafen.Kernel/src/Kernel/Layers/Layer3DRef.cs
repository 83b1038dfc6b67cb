/*
 * A layer that points by name at another 3D layer in the same container and builds a camera from
 * it, without drawing content of its own. The name lives in _Layer, and a LayerResolver built
 * around that property turns it into a live layer; ValidateComponent2 re-resolves it whenever
 * group C is validated and then invalidates the camera and the ABS nodes' viewport and camera
 * groups. The nested ABS node takes the camera from this layer's own definition or else from the
 * referenced layer's root node, and folds the layout engine's display-to-render mapping into its
 * projection.
 */
using System;
using SlimDX;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using System.ComponentModel.Design;
using Zalrafen.Kernel.Gfx;
using System.Drawing;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Drawing.Design;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class Layer3DRef : BaseLayer, IDynamicEdit, IDynamicIcon, ISpecialUiActions
    {
        /// <summary>
        /// Camera definition chosen from the presets listed on Camera; the constructor starts it on
        /// LayerCameraNull.
        /// </summary>
        protected VGroupProperty<LayerCameraDefinition> _Camera;
        /// <summary>
        /// Stores the ReferenceFilter as an int; both the constructor and pre-version-2 data
        /// default it to A, not Main.
        /// </summary>
        protected VInt32 _Filter;

        public enum ReferenceFilter
        {
            Main,
            A,
            B,
            C,
            D,
            E,
            F,
            G,
        };

        /// <summary>
        /// The constructor registers _Layer, _Camera and _Filter in group C, and ValidateComponent2
        /// acts only when C is among the groups being validated.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return base.InputGroups | BGroup.C; }
        }

        public override bool CanNavigateToContent
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the resolved layer's name, or an empty string while unresolved, followed by the
        /// filter, e.g. "Scene (A)".
        /// </summary>
        public override string Description
        {
            get
            {
                return string.Format("{0} ({1})", layerResolver?.Resolved?.Name ?? "", Filter);
            }
        }

        public override bool CanChangeName
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Always empty and the setter discards the value, matching CanChangeName being false.
        /// </summary>
        public override string Name
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new Layer3DRef_ABS(this);
        }

        public class Layer3DRef_ABS : ABS
        {
            private Layer3DRef layer3Dref;

            public Layer3DRef_ABS(Layer3DRef layer3Dref)
                : base(layer3Dref)
            {
                this.layer3Dref = layer3Dref;
            }

            /// <summary>
            /// Uses this layer's own camera definition first, falling back to the referenced
            /// Layer3D's root-node camera. It then multiplies the projection by a matrix that maps
            /// the render rect's clip space onto the display rect. Example: render rect 200 px
            /// wide, display rect 100 px wide at the same x0 gives fx = 0.5 and M41 = 0 + (0.5 − 1)
            /// = −0.5, so clip x from −1..1 lands on −1..0. Returns null after logging when neither
            /// source yields a camera.
            /// </summary>
            internal CameraInfo GetCameraInfo(AbsRootNode rootNode)
            {
                Layer3DRoot.DefaultCameraSettings Default = Layer3DRoot.DefaultCameraSettings.ProjectionPerspective | Layer3DRoot.DefaultCameraSettings.RelationNone | Layer3DRoot.DefaultCameraSettings.RelationAreaScreen;

                var cam = Layer3DRoot.GetCameraInfo2(layer3Dref, layer3Dref.Camera, Default, Layoutengine);

                if (cam == null)
                {
                    cam = (layer3Dref.layerResolver.Resolved as Layer3D)?.RootNode?.GetCameraInfo(null, true, rootNode);
                }

                if (cam != null)
                {
                    var layoutengine = ((IAbsViewport)this).Layoutengine;

                    Matrix disp = Matrix.Identity;

                    float fx = layoutengine.displayRect.SizeX / layoutengine.renderRect.SizeX;
                    float fy = layoutengine.displayRect.SizeY / layoutengine.renderRect.SizeY;
                    float ofsx = layoutengine.displayRect.x0 - layoutengine.renderRect.x0;
                    float ofsy = layoutengine.displayRect.y0 - layoutengine.renderRect.y0;

                    // The horizontal scale is divided by the pixel aspect, so non-square pixels
                    // are corrected only along x.
                    disp.M11 = fx / layoutengine.pixelAspect;
                    disp.M22 = fy;

                    disp.M41 = (ofsx / (layoutengine.renderRect.SizeX * 0.5f)) + (1f * fx - 1f);
                    // Negated because screen y grows downward while clip-space y grows upward.
                    disp.M42 = -((ofsy / (layoutengine.renderRect.SizeY * 0.5f)) + (1f * fy - 1f));

                    cam.SetProj(Matrix.Multiply(cam.GetProjection(0), disp));
                }
                else
                {
                    // Logged with VPopup.Never, so a missing camera is only recorded and callers
                    // receive null.
                    VLog.Error(SR.Layer_Module, SR.E21004, VPopup.Never);
                }

                return cam;
            }

            /// <summary>
            /// Runs the base setup but reports false regardless of its result.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                base.Setup(renderer, device, context);
                return false;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                base.Restore(renderer, device, context);
            }
        }

        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(typeof(LayerCameraUseDefault), typeof(LayerCameraNull), null, typeof(LayerCameraDefault), typeof(LayerCameraABMode), typeof(LayerCameraManual))]
        [Sort(100, 0)]
        public LayerCameraDefinition Camera
        {
            get
            {
                return _Camera.Value;
            }
            set
            {
                _Camera.SetValue(value);
            }
        }

        [Category("3D")]
        [DefaultValue((int)ReferenceFilter.A)]
        [Sort(2, 0)]
        public ReferenceFilter Filter
        {
            get
            {
                return (ReferenceFilter)_Filter.Value;
            }
            set
            {
                _Filter.SetValue((int)value);
            }
        }

        /// <summary>
        /// With exactly one ABS node on the resolved layer, that node is returned whatever rootNode
        /// is. With several, the node connected to rootNode is returned. Otherwise the result is
        /// null, including while unresolved.
        /// </summary>
        public AbsNodeBase GetResolved(AbsRootNode rootNode)
        {
            var abs = layerResolver?.Resolved?.AbsNodes;
            if (abs != null)
            {
                if (abs.Count == 1)
                    return abs.Nodes[0];
                else if (abs.Count > 1)
                {
                    foreach (var an in abs.Nodes)
                    {
                        if (an.GetConnectedRootNode() == rootNode)
                        {
                            return an;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves on demand only when nothing is resolved yet; a non-null Resolved is returned as
        /// it stands without rescanning.
        /// </summary>
        public Layer3D GetResolvedLayer3D()
        {
            if (layerResolver != null && layerResolver.Resolved == null)
                layerResolver.Resolve();

            return (layerResolver?.Resolved) as Layer3D;
        }

        /// <summary>
        /// Rebuilt in OnDeserialization because Deserialize replaces the _Layer object it wraps.
        /// </summary>
        LayerResolver layerResolver;

        protected VString _Layer;

        [Category("3D")]
        [DefaultValue("")]
#pragma warning disable CS0618 // Type or member is obsolete
        [Editor("Zalrafen.Designer.Wizards.LayerReferenceEditor, Zalrafen.Designer", typeof(UITypeEditor))]
#pragma warning restore CS0618 // Type or member is obsolete
        [Sort(1, 0)]
        public string Layer
        {
            get
            {
                return _Layer.Value;
            }
            set
            {
                _Layer.SetValue(value);
            }
        }

        public Layer3DRef(VSite site, string name)
            : base(site, name)
        {
            // _Layer must exist before the resolver is created, because the resolver keeps a
            // reference to that property object.
            Blending.Mode = LayerBlending.BlendModes.Normal;

            _Layer = new VString(BGroup.C, this, "") { Favored = true };
            layerResolver = new LayerResolver(_Layer);

            _Camera = new VGroupProperty<LayerCameraDefinition>(this, BGroup.C);
            _Camera.SelectPreset<LayerCameraNull>(null);
            _Filter = new VInt32(BGroup.C, this, (int)ReferenceFilter.A);

            __RefreshProperties();
        }

        protected override void Dispose(bool disposing)
        {
            layerResolver?.Release();
            base.Dispose(disposing);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 added _Filter; the write order must match the read order in Deserialize.
            serializer.WriteVersion(2);
            serializer.Write(_Layer);
            serializer.Write(_Camera);
            serializer.Write(_Filter);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            byte version = deserializer.ReadVersion(2);
            _Layer = (VString)deserializer.ReadObject();
            _Camera = (VGroupProperty<LayerCameraDefinition>)deserializer.ReadObject();

            // Data written before version 2 has no filter object, so the constructor's default A
            // is recreated.
            if (version >= 2)
            {
                _Filter = (VInt32)deserializer.ReadObject();
            }
            else
            {
                _Filter = new VInt32(BGroup.C, this, (int)ReferenceFilter.A);
            }
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Deserialize assigned a new _Layer, so a resolver bound to the previous property
            // object would read the wrong name.
            layerResolver = new LayerResolver(_Layer);
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.C) != 0)
            {
                // Resolution happens here, so renaming or adding sibling layers takes effect at
                // the next group-C validation.
                layerResolver.Resolve();
                Camera.Invalidate(BGroup.All);
                absNodes?.Invalidate(AbsGroup.Viewport | AbsGroup.Camera);
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(Layer3DRef));
        }

        IMember IDynamicEdit.DefaultEditMember
        {
            get { return _Layer; }
        }

        /// <summary>
        /// Offers a link only for exactly one directly selected, named Layer3D that shares this
        /// layer's parent.
        /// </summary>
        DragDropEffects ISpecialUiActions.CanInside(VAdvancedSelection sel)
        {
            if (sel.DirectSelectionCount == 1 && LayerResolver.IsReferencableLayer(Parent, sel.DirectSelection[0]))
            {
                return DragDropEffects.Link;
            }
            return DragDropEffects.None;
        }

        bool ISpecialUiActions.DoInside(VAdvancedSelection sel)
        {
            if (sel.DirectSelectionCount == 1 && LayerResolver.IsReferencableLayer(Parent, sel.DirectSelection[0]))
            {
                // Stores only the name; it is turned into a layer later by ValidateComponent2 or
                // GetResolvedLayer3D.
                Layer = sel.DirectSelection[0].Name;
                return true;
            }
            return false;
        }
    }
}
