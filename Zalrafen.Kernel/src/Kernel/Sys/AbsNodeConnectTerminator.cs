/*
 * Supplies a fixed fallback root for the scene graph: it holds a default camera, an identity world
 * and a default viewport, and answers every inherited-state request with those values instead of
 * asking a parent. Connect attaches a sub-tree below it and sets all groups invalid; the next
 * Validate refreshes the flagged groups and then validates the attached tree. Disconnect detaches
 * the tree again. Most Apply methods are empty, so the node changes no device state itself and
 * only reports its fixed values.
 */
using System;
using System.Collections.Concurrent;
using SlimDX;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;
using Viewport = Zalrafen.Kernel.Engine.Viewport;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Fallback root node with a fixed default camera and identity world. It has no parent to
    /// inherit from, so every Base* accessor returns this node.
    /// </summary>
    public class AbsNodeConnectTerminator: AbsNodeConnectBase, IAbsAll, IAbsBlocking, IAbsBase, IAbsWorld, IAbsBaseExt, IAbsView, IAbsProjection, IAbsViewport, IAbsRenderPass, IAbsShader, IAbsGeometry, IAbsAlpha, IAbsGesture, IAbsRenderSetup, IAbsCamera
    {
        #region Variables

        /// <summary>
        /// Set in the constructor and never changed afterwards; WorldMatrix returns it as is.
        /// </summary>
        private Matrix world;
        private Matrix view;
        private Matrix projection;
        /// <summary>
        /// Together with the view position this aims the camera along +z at the origin, which then
        /// sits at depth 30, between the near plane 1 and the far plane 10000.
        /// </summary>
        private Vector3 viewDirection;
        private Vector3 viewPosition;
        /// <summary>
        /// A default-constructed viewport; RootViewport, ViewportD3D and GetViewport all return
        /// this same value.
        /// </summary>
        private Viewport viewport;
        /// <summary>
        /// One instance created with the node and handed out by every read of Layoutengine.
        /// </summary>
        private readonly LayoutEngine _layoutEngine = new LayoutEngine();
        #endregion
        
        #region Constructors and Destructors

        public AbsNodeConnectTerminator()
            : base(null)
        {
            // With an identity world, this node adds no transform to the children that inherit
            // from it.
            world = Matrix.Identity;
            // Default camera: 45 degree field of view, 4:3 aspect, near plane 1 and far plane
            // 10000.
            projection = Matrix.PerspectiveFovLH((float)(Math.PI / 4), 4.0f/3.0f, 1f, 10000.0f);
            view = Matrix.Identity;
            // Puts the camera 30 units back: the view translation of +30 along z matches the view
            // position of z = -30.
            view.M43 = 30;

            viewDirection = new Vector3(0.0f, 0.0f, 1f);
            viewPosition = new Vector3(0f, 0f, -30.0f);
            viewport = new Viewport();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Same hook-up as AbsNodeConnect but with no scan state, no registration with the parent
        /// tree and no bounding-box validation.
        /// </summary>
        internal override void Connect(AbsTree subTree, ConnectModes connectMode)
        {
            // Generation is read before the new tree is stored. Example: with no RevNode the depth
            // is 0; with a RevNode at depth 2 it is 3.
            int generation = Generation;
            int depth = 0;
            if (RevNode != null)
                depth = RevNode.Depth + 1;

            // Once stored, the tree is also validated by every Validate call until Disconnect
            // clears it.
            innerAbsTree = subTree;
            // The sub-tree root takes this node's linkable; Disconnect sets it back to null.
            innerAbsTree.RootNode.Linkable = Linkable;
            // The cast is guarded, so a root of another type gets only the linkable and the
            // generation data and is not hooked to this node.
            if (innerAbsTree.RootNode is AbsRootEmpty)
            {
                ((AbsRootEmpty)innerAbsTree.RootNode).Connect(this);
            }

            // Bounding-box validation is always None here, whatever the parent uses.
            innerAbsTree.SetInitGenerationAndDepth(generation, depth, AbsBBValidationType.None);


            // Marks every group invalid so the next Validate recomputes all of them for the new
            // tree.
            InvalidGroups = AbsGroup.All;
        }

        /// <summary>
        /// Each step is guarded by a null check, so on a node without a tree only the parent-tree
        /// removal runs and innerAbsTree is cleared.
        /// </summary>
        internal override void Disconnect()
        {
            if (parentAbsTree != null)
            {
                parentAbsTree.DisconnectFromTrees(this);
            }
            if (innerAbsTree != null)
            {
                if (innerAbsTree.RootNode is AbsRootEmpty)
                {
                    ((AbsRootEmpty)innerAbsTree.RootNode).Disconnect();
                }

                // This runs after the root's own Disconnect, so the root still has its linkable
                // while it detaches.
                innerAbsTree.RootNode.Linkable = null;
            }

            // Cleared in every case, which makes the next Validate skip the sub-tree.
            innerAbsTree = null;
        }

        /// <summary>
        /// Same group order as AbsNodeConnect, without the module activation step.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device)
        {
            // Each group flag is tested on its own against InvalidGroups. The field is only reset
            // at the end, so all flagged groups are refreshed in one pass.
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

            // The sub-tree is validated after this node's groups, so it reads the values that were
            // just refreshed.
            if (innerAbsTree != null)
            {
                innerAbsTree.RootNode.Validate(renderer, device);
                innerAbsTree.ValidateAbs(renderer, device);
            }

            // Only Connect stays flagged; the other groups count as valid until something
            // invalidates them again.
            InvalidGroups = AbsGroup.Connect;
        }

        #endregion
        
        #region Private Methods

        /// <summary>
        /// Each Base* accessor returns this node, so the chain of inherited state ends here and
        /// children get the fixed values below.
        /// </summary>
        internal override IAbsBlocking BaseBlocking()
        {
            return this;
        }

        internal override IAbsWorld BaseWorld()
        {
            return this;
        }

        internal override IAbsView BaseView()
        {
            return this;
        }

        internal override IAbsProjection BaseProjection()
        {
            return this;
        }

        internal override IAbsViewport BaseViewport()
        {
            return this;
        }

        internal override IAbsShader BaseShader()
        {
            return this;
        }

        internal override IAbsAlpha BaseAlpha()
        {
            return this;
        }
        internal override IAbsGesture BaseGesture()
        {
            return this;
        }
        internal override IAbsRenderPass BaseRenderPass()
        {
            return this;
        }
        internal override IAbsRenderSetup BaseRenderSetup()
        {
            return this;
        }
        internal override IAbsCamera BaseCamera()
        {
            return this;
        }

        #endregion

        #region IAbsWorld Members

        public SlimDX.Matrix WorldMatrix
        {
            get { return world; }
        }

        /// <summary>
        /// Callers get null here, as there is no geo system at the root.
        /// </summary>
        public GeoSystem GetGeoSystem
        {
            get { return null; }
        }

        /// <summary>
        /// Left empty, like the other Apply methods, so the device keeps whatever state it already
        /// has.
        /// </summary>
        public void ApplyWorld(VDevice device)
        {
        }

        #endregion

        #region IAbsView Members

        public SlimDX.Matrix ViewMatrix
        {
            get { return view; }
        }

        public SlimDX.Vector3 ViewDirection
        {
            get { return viewDirection; }
        }

        public SlimDX.Vector3 ViewPosition
        {
            get { return viewPosition; }
        }

        public SlimDX.Matrix ViewOrigin
        {
            // Goes through the inherited View and not the fixed fields above.
            get { return View.ViewOrigin; }
        }

        public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
        {
        }

        #endregion

        #region IAbsProjection Members

        /// <summary>
        /// Explicit implementation, so it can only be called through the IAbsProjection interface.
        /// </summary>
        SlimDX.Matrix IAbsProjection.GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
        {
            if (device != null)
            {
                // When frustum culling is requested, the transform uses this node's fixed setup
                // flags instead of the flags passed in.
                if (allowedSetup.HasFlag(RenderSetupManipulator.FrustumCulling))
                {
                    // RenderSetupFlags() gives Projection, View and Viewport. Example: an
                    // allowedSetup of FrustumCulling with View is passed on as Projection with
                    // View and Viewport, and the FrustumCulling bit is dropped.
                    return device.GetTransform(projection, TransformState.Projection, RenderSetupFlags(),viewport);
                }
                else
                {
                    return device.GetTransform(projection, TransformState.Projection, allowedSetup, viewport);
                }
            }
            // With no device, the raw default projection is returned.
            return projection;
        }

        public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
        {
        }

        #endregion

        #region IAbsViewport Members

        public Viewport RootViewport
        {
            get { return viewport; }
        }

        public Viewport ViewportD3D
        {
            get { return viewport;  }
        }

        /// <summary>
        /// Both parameters are ignored and the fixed viewport is returned.
        /// </summary>
        public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
        {
            return viewport;
        }

        public void ApplyViewport(VDevice device)
        {
        }

        /// <summary>
        /// Always true, so this node reports itself as the root of the render target.
        /// </summary>
        public bool IsRenderTargetRoot
        {
            get { return true; }
        }

        /// <summary>
        /// Always reads false, and any value assigned to it is discarded.
        /// </summary>
        public bool Cleared
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// Every read resets the shared engine, so an earlier caller's layout is lost.
        /// </summary>
        public LayoutEngine Layoutengine
        {
            get
            {
                _layoutEngine.Reset();
                return _layoutEngine;
            }
        }
        #endregion

        #region IAbsPass Members

        /// <summary>
        /// Always null, so callers must handle a node with no passes.
        /// </summary>
        public System.Collections.Generic.List<AbsRenderPass> GetPasses()
        {
            return null;
        }
        #endregion

        #region IAbsShader Members

        void IAbsShader.ApplyShader(VDevice device)
        {
            ;// Nothing to do here, NodeConnectTerminal has no shader
        }

        ShaderType IAbsShader.GetShaderType
        {
            get { return ShaderType.None; }
        }

        #endregion

        #region IAbsAlpha Members

        /// <summary>
        /// Fully opaque with an absolute relation, so nothing above this node changes child alpha.
        /// </summary>
        public float AlphaValue
        {
            get { return 1f; }
        }

        public VRelation Relation
        {
            get { return VRelation.Absolute; }
        }

        public bool AutoBlocked
        {
            get { return false; }
        }

        #endregion

        #region IAbsGesture Members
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
        /// Answers true for every touch type while the handlers below do nothing, so the touch is
        /// accepted here but no action follows.
        /// </summary>
        public bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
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
        /// currentFlags is ignored and the same three flags are always returned;
        /// GetProjectionMatrix relies on this when frustum culling is requested.
        /// </summary>
        public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.None)
        {
            return RenderSetupManipulator.Projection | RenderSetupManipulator.View | RenderSetupManipulator.Viewport;            
        }
        #endregion
        #region IAbsCamera Members
        /// <summary>
        /// Always false at this fixed root.
        /// </summary>
        public bool isUnitPixels 
        { 
            get { return false; } 
        }
        #endregion
    }
}
