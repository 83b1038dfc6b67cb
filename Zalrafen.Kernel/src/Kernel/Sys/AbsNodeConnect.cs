/*
 * Attaches a loaded sub-tree (an AbsTree) below a node of a parent tree, so that the child scene
 * is scanned and rendered under this node, and passes each state-interface query on to the state
 * objects the base class provides. Connect links the sub-tree's root to this node, or for a
 * hierarchy extension links an integration root inside the sub-scene's first 3D layer. It then
 * sets generation and depth, links the child root into the scan-context state and registers with
 * the parent tree. Disconnect removes these links and clears innerAbsTree. Validate works out
 * blocking, refreshes each invalid group and then validates the inner tree.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Sys
{
    public class AbsNodeConnect:
              AbsNodeConnectBase, 
              IAbsAll, 
              IAbsBlocking, 
              IAbsBase, 
              IAbsWorld, 
              IAbsBaseExt, 
              IAbsView, 
              IAbsProjection, 
              IAbsViewport, 
              IAbsRenderPass, 
              IAbsShader, 
              IAbsGeometry, 
              IAbsAlpha,
              IAbsGesture,
              IAbsRenderSetup,
              IAbsCamera
    {
        #region Variables

        ScenePortBase scenePort;
        AbsScanContext.State state;
        AbsRootEmpty connectedRoot;
        Layer3DRoot.ABS connectedRootIntegrationParent;
       #endregion
        
        #region Constructors and Destructors

        /// <summary>
        /// scenePort stays null unless the linkable is a ScenePortBase, and only then does Validate
        /// switch module activation.
        /// </summary>
        internal AbsNodeConnect(VLinkable linkable):
            base(linkable)
        {
            scenePort = linkable as ScenePortBase;
        }

        #endregion
        
        #region Public Methods

        /// <summary>
        /// Connect calls ConnectToChild on this state without a null check, so it must be assigned
        /// before Connect runs.
        /// </summary>
        public AbsScanContext.State State
        {
            get
            {
                return state;
            }

            set
            {
                state = value;
            }
        }

        /// <summary>
        /// True from a completed Connect until Disconnect, because innerAbsTree is set partway
        /// through Connect and cleared at the end of Disconnect.
        /// </summary>
        public bool Connected
        {
            get
            {
                return innerAbsTree != null;
            }
        }
        #endregion
        
        #region Methods

        /// <summary>
        /// For HierarchyExtension the sub-scene's first Layer3D takes part, and its integration
        /// root replaces the sub-tree root as the child linked to this node. In every case the node
        /// ends registered with the parent tree and fully invalidated.
        /// </summary>
        internal override void Connect(AbsTree subTree, ConnectModes connectMode)
        {
            Layer3D[] lys = null;// Layers for Hierarchy Extension when using Scene Port

            if (connectMode == ConnectModes.HierarchyExtension)
            {
                // Only Layer3D instances of the module's main container are kept, and lys[0] is
                // used below.
                lys = LayerManager.Layers(subTree.Module.MainContainer, true).Where(l => l is Layer3D).Cast<Layer3D>().ToArray();

                // Returning here comes before any field is written, so a scene without 3D layers
                // leaves the node unconnected.
                if (lys.Length == 0)
                {
                    VLog.Error(Linkable, 
                        "Scene Port loaded scene '" + subTree.Module.Name + "' but can only use its first Layer due rendering reasons. " +
                        "To have all Layers active you need to load the scene via Scene Layer!", VPopup.Never); 
                    return;
                }
            }
            // Depth is one more than the reverse node's depth, or 0 without a reverse node. The
            // bounding-box validation type is taken from the reverse node as well; for example, a
            // reverse node at depth 2 gives an inner tree starting at depth 3.
            int generation = Generation;
            int depth = 0;
            AbsBBValidationType layerBBValidation = AbsBBValidationType.None;

            if (this.RevNode != null)
            {
                depth = this.RevNode.Depth + 1;
                layerBBValidation = this.RevNode.BBValidationLayer;
            }

            innerAbsTree = subTree;
            // The sub-tree's root takes this node's linkable, and Disconnect sets it back to null.
            innerAbsTree.RootNode.Linkable = Linkable;
            connectedRoot = (AbsRootEmpty) innerAbsTree.RootNode;
            connectedRoot.Connect(this);

            // Feature #31864
            connectedRootIntegrationParent = null;
            // The integration parent is remembered so that Disconnect can notify it and bypass the
            // integration root to it.
            if (connectMode == ConnectModes.HierarchyExtension)
            {
                connectedRootIntegrationParent = subTree.FindFirstLayer3DRoot(lys[0].RootNode);
                connectedRootIntegrationParent.WasConnectedOrDisconnected();

                // connectedRoot is replaced by the integration root, which is the root that
                // state.ConnectToChild and Disconnect use from here on.
                connectedRoot = connectedRootIntegrationParent.IntegrationRoot;
                connectedRoot.Connect(this);

                innerAbsTree.Module.TreeExtensionPoint = lys[0];

                // More than one 3D layer still connects, but only with a warning, because layers
                // after the first are ignored.
                if (lys.Length > 1)
                {
                    VLog.Warning(Linkable,
                        "Scene Port loaded scene '" + subTree.Module.Name + "' but can only use its first Layer due rendering reasons. " +
                        "To have all Layers active you need to load the scene via Scene Layer!", VPopup.Never);
                }
            }
            // end Feature #31864
            innerAbsTree.SetInitGenerationAndDepth(generation, depth, layerBBValidation);
            // The child root is linked into the state only after generation and depth are set on
            // the inner tree.
            state.ConnectToChild(connectedRoot);

            ParentAbsTree.ConnectToTrees(this, RevNode);

            // Marking all groups invalid makes the next Validate recompute blocking, transforms
            // and the inner tree from scratch.
            InvalidGroups = AbsGroup.All;
        }

        /// <summary>
        /// Each step is guarded, so a call on a node that was never connected only clears
        /// innerAbsTree.
        /// </summary>
        internal override void Disconnect()
        {
            // Feature #31864
            if (connectedRootIntegrationParent != null)
            {
                connectedRootIntegrationParent.WasConnectedOrDisconnected();
            }
            if (parentAbsTree != null)
            {
                parentAbsTree.DisconnectFromTrees(this);
            }
            // The root-level unlinking needs both the state and a connected tree; connectedRoot is
            // the same root that Connect passed to ConnectToChild.
            if (state != null && innerAbsTree != null)
            {
                state.DisconnectFromChild(connectedRoot);
                if (innerAbsTree.RootNode is AbsRootEmpty)
                {
                    ((AbsRootEmpty)innerAbsTree.RootNode).Disconnect();
                }

                innerAbsTree.Module.TreeExtensionPoint = null; // Feature #31864
                // Only for a hierarchy extension is the integration root bypassed to its parent
                // and both integration fields cleared; otherwise connectedRoot keeps its old
                // value.
                if (connectedRootIntegrationParent != null)
                {
                    connectedRoot.BypassTo(connectedRootIntegrationParent);
                    connectedRootIntegrationParent = null;
                    connectedRoot = null;
                }

                innerAbsTree.RootNode.Linkable = null;
            }

            innerAbsTree = null;

        }

        /// <summary>
        /// Recomputes state in a fixed order: blocking and module activation first, then each
        /// flagged group, then the inner tree, which therefore sees this node's updated state.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device)
        {
            if ((InvalidGroups & AbsGroup.InactiveBlockingAndAlpha) != 0)
            {
                // Starts from the blocking provider's flags and adds Manual when the linkable is
                // blocked, alpha reports auto-blocking, BlockedInternal is non-zero or the scene
                // port is manually blocked.
                var reset = Blocking.BlockFlags;
                if (Linkable.__blocked || this != null && this.AutoBlocked || this.BlockedInternal != 0 || (scenePort != null && scenePort.ManualBlocked()))
                    reset |= AbsBlocked.Manual;

                // Module activation changes only when the combined flags differ from the stored
                // ones, so repeated validations with the same result do not toggle the module.
                if (blockFlags != reset)
                {
                    blockFlags = reset;
                    if (scenePort != null)
                    {
                        // Manual deactivates the scene port's module and zero flags activate it.
                        // Non-zero flags without Manual leave the module unchanged; for example, a
                        // change from Manual to 0 calls ActivateModule.
                        if ((blockFlags & AbsBlocked.Manual) != 0)
                        {
                            scenePort.DeactivateModule(renderer, this);
                        }
                        else if (blockFlags == 0)
                        {
                            scenePort.ActivateModule(renderer, this);
                        }
                    }
                }
            }

            // Each group bit is tested on its own, so several invalidations can run in one pass.
            if ((InvalidGroups & AbsGroup.Blocking) != 0)
            {
                InvalidateBlocking();
            }

            if ((InvalidGroups & AbsGroup.World) != 0)
            {
                InvalidateWorld();
            }

            if ((InvalidGroups & AbsGroup.View) != 0)
            {
                InvalidateView();
            }

            if ((InvalidGroups & AbsGroup.Projection) != 0)
            {
                InvalidateProjection();
            }

            if ((InvalidGroups & AbsGroup.Viewport) != 0)
            {
                InvalidateViewport();
            }

            if ((InvalidGroups & AbsGroup.RenderPass) != 0)
            {
                InvalidateRenderPass();
            }

            if ((InvalidGroups & AbsGroup.Shader) != 0)
            {
                InvalidateShader();
            }

            if ((InvalidGroups & AbsGroup.Alpha) != 0)
            {
                InvalidateAlpha();
            }
            if ((InvalidGroups & AbsGroup.Gesture) != 0)
            {
                InvalidateGesture();
            }
            if ((InvalidGroups & AbsGroup.RenderSetup) != 0)
            {
                InvalidateRenderSetup();
            }

            if ((InvalidGroups & AbsGroup.Camera) != 0)
            {
                InvalidateCamera();
            }

            // The inner root node is validated before the inner tree as a whole.
            if (innerAbsTree != null)
            {
                innerAbsTree.RootNode.Validate(renderer, device);
                innerAbsTree.ValidateAbs(renderer, device);
            }

            // Validation leaves only the Connect group set instead of clearing all bits.
            InvalidGroups = AbsGroup.Connect;
        }

        public override void Render(VRenderer renderer, VDevice device, VRenderContext context)
        {
            base.Render(renderer, device, context);

            // The null-conditional chain adds 0 when no tree or module is attached.
            renderer.Flow_LLNCount += innerAbsTree?.Module?.Flow_LLNCount ?? 0;

            if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != 0)
            {
                // Bounding boxes are drawn only while a sub-tree is connected.
                if (innerAbsTree != null)
                    device.RenderAbsBoundingBoxes(device, this);
            }
            if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0)
            {
                device.RenderSceneEditingOverlay(this);
            }
        }

        #endregion

        #region Private Methods
        



        /// <summary>
        /// Each BaseX override returns this node's own provider of that state, obtained through the
        /// base class properties.
        /// </summary>
        internal override IAbsBlocking BaseBlocking()
        {
            return Blocking;
        }

        internal override IAbsWorld BaseWorld()
        {
            return World;
        }

        internal override IAbsView BaseView()
        {
            return View;
        }

        internal override IAbsProjection BaseProjection()
        {
            return Projection;
        }

        internal override IAbsViewport BaseViewport()
        {
            return Viewport;
        }

        internal override IAbsShader BaseShader()
        {
            return this.Shader;
        }

        internal override IAbsAlpha BaseAlpha()
        {
            return Alpha;
        }
        internal override IAbsGesture BaseGesture()
        {
            return Gesture;
        }
        internal override IAbsRenderPass BaseRenderPass()
        {
            return RenderPass;
        }
        internal override IAbsRenderSetup BaseRenderSetup()
        {
            return this.RenderSetup;
        }
        internal override IAbsCamera BaseCamera()
        {
            return Camera;
        }
        #endregion

        #region IAbsWorld Members

        /// <summary>
        /// The public interface members from here on delegate to the same providers that the BaseX
        /// methods return.
        /// </summary>
        public SlimDX.Matrix WorldMatrix
        {
            get { return World.WorldMatrix; }
        }

        public GeoSystem GetGeoSystem
        {
            get { return World.GetGeoSystem; }
        }

        public void ApplyWorld(VDevice device)
        {
            World.ApplyWorld(device);
        }

        #endregion

        #region IAbsView Members

        public SlimDX.Matrix ViewMatrix
        {
            get { return View.ViewMatrix; }
        }

        public SlimDX.Vector3 ViewDirection
        {
            get { return View.ViewDirection; }
        }

        public SlimDX.Vector3 ViewPosition
        {
            get { return View.ViewPosition; }
        }

        public SlimDX.Matrix ViewOrigin
        {
            get { return View.ViewOrigin; }
        }

        public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
        {
            View.ApplyView(device, allowedSetup);
        }

        #endregion

        #region IAbsProjection Members

        public SlimDX.Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
        {
            return Projection.GetProjectionMatrix(device, allowedSetup, viewport);
        }

        public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
        {
            Projection.ApplyProjection(device, allowedSetup);
        }
        #endregion

        #region IAbsViewport Members

        public Viewport RootViewport
        {
            get { return Viewport.RootViewport; }
        }

        public Viewport ViewportD3D
        {
            get { return Viewport.ViewportD3D; }
        }

        public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
        {
            return Viewport.GetViewport(device, inClusterSpace);
        }

        public void ApplyViewport(VDevice device)
        {
            Viewport.ApplyViewport(device);
        }

        public bool Cleared
        {
            get { return Viewport.Cleared; }
            set { Viewport.Cleared = value; }
        }
        public LayoutEngine Layoutengine
        {
            get { return Viewport.Layoutengine; }
        }
        
        #endregion

        #region IAbsShader Members
        void IAbsShader.ApplyShader(VDevice device)
        {
            this.Shader.ApplyShader(device);
        }

        /// <summary>
        /// Reports ShaderType.None whatever the provider's type, while ApplyShader still delegates
        /// to it.
        /// </summary>
        ShaderType IAbsShader.GetShaderType
        {
            get { return ShaderType.None; }
        }

        #endregion

        #region IAbsAlpha Members

        public float AlphaValue
        {
            get { return Alpha.AlphaValue; }
        }

        public VRelation Relation
        {
            get { return Alpha.Relation; }
        }

        public bool AutoBlocked
        {
            get { return Alpha.AutoBlocked; }
        }

        #endregion

        #region IAbsPass Members

        /// <summary>
        /// Returns null when no render-pass provider exists rather than an empty list.
        /// </summary>
        public List<AbsRenderPass> GetPasses()
        {
            if (RenderPass != null)
                return RenderPass.GetPasses();
            return null;
        }
        #endregion
        #region IAbsGesture Members
            /// <summary>
            /// The gesture members are inert: no mapping type, no bound touches, and empty handlers
            /// for begin, update and remove.
            /// </summary>
            public GestureMappingType GetGestureMappingType()
            {
                return GestureMappingType.None;                
            }
            public bool HasBoundTouch(Touch touch)
            {
                return false;
            }
            public void ReleaseAllTouches()
            {
                
            }
            /// <summary>
            /// Accepts every touch type, group and method, although the handlers do nothing with
            /// the events.
            /// </summary>
            public bool CanHandleTouchType(Touch.TouchType type,TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                return true;
            }
            public void HandleTouchBegin(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
                
            }
            public void HandleTouchUpdate(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
                
            }
            public void HandleTouchRemove(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled)
            {
                
            }
            #endregion
            #region IAbsRender Members
            /// <summary>
            /// Ignores currentFlags and always returns Projection, View and Viewport combined.
            /// </summary>
            public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.None)
            {
                return RenderSetupManipulator.Projection | RenderSetupManipulator.View | RenderSetupManipulator.Viewport;
            }
            #endregion
            #region IAbsCamera Members
            public bool isUnitPixels 
            { 
                get { return Camera.isUnitPixels; } 
            }
            #endregion
        #region object Overrides
            public override string ToString()
            {
                return "AbsConnect " + base.ToString();
            }
        #endregion
    }
}
