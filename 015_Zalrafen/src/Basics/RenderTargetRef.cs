/*
 * Redirects rendering of the nodes below it into an existing depth-stencil texture chosen by the
 * RenderTarget input. When that input changes, ValidateComponent2 caches the texture's colour and
 * depth surfaces in rt and ds and invalidates the ABS node's viewport group. ABS.Validate2 then
 * sizes its viewport to the full colour surface. During rendering, ABS.Setup binds the cached
 * surfaces, saves the device's nested-viewport state and installs its own viewport; ABS.Restore
 * undoes these steps once the subtree is done. Device creation, reset and activation repeat the
 * caching by invalidating the input group.
 */
using System;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;

using Surface = Microsoft.DirectX.Direct3D.Surface;
using Device = Microsoft.DirectX.Direct3D.Device;
using Viewport = Microsoft.DirectX.Direct3D.Viewport;

namespace Zalrafen.Basics
{
    [Zalrafen.Kernel.CModel.VToolBoxItem("RenderTarget Reference", "", "Icons.RenderTargetRef.png", "Zalrafen.Nodes.Design", ParentItem = typeof(RenderTarget))]
    [Zalrafen.Kernel.CModel.SortAttribute(201)]
    [System.ComponentModel.Category("Texture")]
    [Zalrafen.Kernel.CModel.ClassIcon("Icons.RenderTargetRef.png", "Zalrafen.Nodes.Design")]
    public class RenderTargetRef : VSingleLinkable, IBBSumBlocker, IGlobalComponent
    {
        #region Input Groups
        /// <summary>
        /// Only Inputs1 is reported, the same group the RenderTarget property is created with in
        /// the constructor, so a change of texture reaches ValidateComponent2.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.Inputs1;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Holds the chosen texture; it is created in the constructor and replaced as a whole on
        /// deserialization.
        /// </summary>
        protected VResourceProperty _RenderTarget;
        [Zalrafen.Kernel.CModel.VBindable]
        [System.ComponentModel.Category("RenderTarget")]
        public VResTexture RenderTarget
        {
            get { return (VResTexture)_RenderTarget.Value; }
            set { _RenderTarget.SetValue(value); }
        }

        #endregion

        #region Methods

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((Byte)1);
            // Only the resource property follows the base data, and Deserialize reads it back in
            // the same position.
            serializer.Write(_RenderTarget);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion((Byte)3);
            _RenderTarget = (VResourceProperty)deserializer.ReadObject();
        }

        /// <summary>
        /// Caches the target's surfaces when the texture input changes. The cached rt and ds are
        /// replaced only when the new texture is valid, so an invalid texture leaves the previous
        /// surfaces in place, while a missing texture clears them.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {

            // Surfaces are re-read only when the texture group is among the invalid groups; all
            // groups are returned unchanged either way.
            if (((groups & BGroup.Inputs1) != 0))
            {
                VResTextureDepthStencil txtrd = _RenderTarget.Value as VResTextureDepthStencil;
                if ((txtrd != null) && txtrd.IsValid)
                {
                    rt = txtrd.RenderTarget;
                    ds = txtrd.DepthStencil;
                    // withDS tells Setup whether to bind a depth-stencil surface alongside the
                    // colour surface.
                    withDS = (ds != null);
                }
                else if (txtrd == null)
                {
                    rt = null;
                    ds = null;
                    withDS = false;
                }
                // absNodes can be null before any ABS node exists; when present, its viewport must
                // be recomputed because the target size may differ.
                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.Viewport);
            }

            return groups;
        }

        protected override AbsNodeBase CreateAbsNode() { return new ABS(this); }


        /// <summary>
        /// Written by ValidateComponent2 and read by the nested ABS class; a null or disposed rt
        /// makes Setup and Restore do nothing.
        /// </summary>
        private bool withDS;
        private Surface rt,ds;

        #region Class: ABS

        /// <summary>
        /// Render-time node that acts as the viewport root of its subtree while drawing into the
        /// cached target, and defers to the enclosing viewport when Inactive.
        /// </summary>
        private class ABS : AbsNode, IAbsViewport
        {
            private RenderTargetRef rendertarget;
            Viewport viewport;
            /// <summary>
            /// Setup resets this flag, so the first ApplyViewport of a pass clears the target once
            /// and later applications in the same pass keep what was drawn.
            /// </summary>
            private bool VP_Cleared = false;

            public void ApplyViewport(VDevice device)
            {
                // When inactive, the enclosing viewport is applied instead, so this node does not
                // change the output.
                if (Inactive)
                {
                    this.Viewport.ApplyViewport(device);
                    return;
                }

                device.Device.Viewport = viewport;

                if (!VP_Cleared)
                {
                    // Clears to colour 0, depth 1.0 and stencil 0.
                    device.Device.Clear(Microsoft.DirectX.Direct3D.ClearFlags.Target | Microsoft.DirectX.Direct3D.ClearFlags.ZBuffer | Microsoft.DirectX.Direct3D.ClearFlags.Stencil, 0, 1.0f, 0);
                    VP_Cleared = true;
                }


            }

            public Viewport GetViewport(VDevice device)
            {
                return this.viewport;
            }
            public Viewport ViewportD3D { get { return viewport; } }


            bool IAbsViewport.IsRenderTargetRoot { get { return true; } }

            /// <summary>
            /// When inactive, the flag is forwarded to the enclosing viewport, so clear state
            /// follows whichever viewport is actually applied.
            /// </summary>
            bool IAbsViewport.Cleared { get { return Inactive ? Viewport.Cleared : VP_Cleared; } set { if (Inactive) Viewport.Cleared = value; else this.VP_Cleared = value; } }


            /// <summary>
            /// Saved by Setup and put back by Restore, so nested targets unwind to the outer device
            /// state.
            /// </summary>
            private Boolean saveNestedViewport;
            private Viewport saveResultViewport;


            protected override void Validate2(VRenderer renderer, VDevice device, Boolean manualBlocked)
            {

                // Nothing is recomputed while manually blocked.
                if (manualBlocked) return;

                if (((InvalidGroups & (AbsGroup.Inputs | AbsGroup.Viewport)) != 0))
                {

                    if (Inactive)
                        this.viewport = Viewport.ViewportD3D;
                    else
                    {
                        // A missing or disposed surface leaves the previous viewport values in
                        // place. For example, a 512x256 target yields the viewport (0, 0, 512,
                        // 256).
                        if (rendertarget.rt != null && !rendertarget.rt.Disposed)
                        {
                            viewport.X = 0;
                            viewport.Y = 0;
                            viewport.Width = rendertarget.rt.Description.Width;
                            viewport.Height = rendertarget.rt.Description.Height;
                        }
                    }
                    InvalidateViewport();
                }
                
            }

            protected override Boolean Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Without a live colour surface, nothing is bound and false is returned; Restore
                // tests the same condition before undoing anything.
                if (rendertarget.rt != null && !rendertarget.rt.Disposed)
                {
                    
                    ((VResTextureDepthStencil)rendertarget._RenderTarget.Value).NeedCopy = true; 

                    if (rendertarget.withDS)
                    {
                        device.VRS.RenderTarget.Setup(rendertarget.rt, rendertarget.ds);
                    }
                    else
                    {
                        device.VRS.RenderTarget.Setup(rendertarget.rt);
                    }
                    
                    device.VRS.RenderTarget.Apply(false);
                  

                    // The device values are saved before they are overwritten. ResultViewport
                    // becomes the full-target viewport computed in Validate2.
                    saveNestedViewport = device.IsViewportNested;
                    saveResultViewport = device.ResultViewport;
                    device.IsViewportNested = true;
                    device.ResultViewport = viewport;
                    // Reset here so that the first viewport application of this pass clears the
                    // target.
                    VP_Cleared = false;

                    device.VRS.Viewport.Setup(this);
                    return true;
                }
                return false;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (rendertarget.rt != null && !rendertarget.rt.Disposed)
                {
                    // Make the VC-Debugger highlight the right viewport
                    if ((renderer.RenderFlags & RenderFlags.DebugAbsBoundingBoxes) != 0)
                    {
                        // The viewport is marked as cleared before it is applied for the debug
                        // boxes, so ApplyViewport does not erase the rendered content.
                        VP_Cleared = true;
                        device.VRS.Viewport.Apply(false);
                        device.RenderAbsBoundingBoxes(renderer, this);
                    }

                    // The steps run in reverse of Setup: first the target, then the viewport, then
                    // the saved device fields.
                    device.VRS.RenderTarget.Restore();
                    device.VRS.RenderTarget.Apply(false);

                    device.VRS.Viewport.Restore();

                    device.ResultViewport = saveResultViewport;
                    device.IsViewportNested = saveNestedViewport;
                }                
            }

        }

        #endregion

        #region IGlobalComponent Members

        public void Deactivate(VRenderer renderer)
        {
        }

        public void DeviceReset(VRenderer renderer)
        {
            NeedRegenTexture(renderer);
        }

        public void DeviceCreated(VRenderer renderer)
        {
            NeedRegenTexture(renderer);
        }

        public void Activate(VRenderer renderer)
        {
            NeedRegenTexture(renderer);
        }

        /// <summary>
        /// Invalidating Inputs1 makes the next validation re-read rt and ds from the texture.
        /// </summary>
        private void NeedRegenTexture(VRenderer renderer)
        {
            Invalidate(BGroup.Inputs1);
        }

        #endregion

        #endregion

        #region CTor

        public RenderTargetRef(VSite site, string name)
            : base(site, name)
        {
            // Only VResTextureDepthStencil resources are accepted, which the casts in
            // ValidateComponent2 and Setup rely on.
            _RenderTarget = new VResourceProperty(BGroup.Inputs1, this, typeof(VResTextureDepthStencil));
            _RenderTarget.Favored = true;
        }

        #endregion

    }

}
