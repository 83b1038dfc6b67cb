/*
 * Drives each frame from the root of the node tree: it holds default world, view and projection
 * matrices and a viewport, and pushes them onto the device's render-state stacks. Validate reloads
 * the viewport and projection aspect once after invalidation, and in edit mode finds the
 * render-point node, its layer and a centring world matrix. Render calls BuildIPPTree to record a
 * chain of IppBuilder states from the tree, renders the children once per render-setup pass, then
 * in a finally block replays the recorded layers per eye through ExecuteIPP and the final blit,
 * and ends with CleanUpIPP. _ippRecordingLayers, OffscreenLayers, Onscreen3DLayers, _rootIppState
 * and rpLayerState are per-frame state shared by these steps. After ActivateRenderSetup, the
 * viewport members delegate to the active render setup.
 */
using System;
using SlimDX;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.CModel;
using System.Collections.Generic;
using Zalrafen.Kernel.Input;
using Zalrafen.Basics;
using Zalrafen.Video;
using Zalrafen.Kernel.Tools;
using Zalrafen.License.Flow;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;
using Blending = Zalrafen.Kernel.Engine.Blending;
namespace Zalrafen.Kernel.Sys
{
    public partial class AbsRootNode
        : AbsNode
        , IAbsAll
        , IAbsBlocking
        , IAbsBase
        , IAbsWorld
        , IAbsBaseExt
        , IAbsView
        , IAbsProjection
        , IAbsViewport
        , IAbsRenderPass
        , IAbsShader
        , IAbsGeometry
        , IAbsAlpha
        , IAbsGesture
        , IAbsRenderSetup
        , IAbsCamera
    {
        #region Data

        /// <summary>
        /// Starts as identity; returned by IAbsWorld.WorldMatrix and handed to GfxState.SetMs2Ws by
        /// ApplyWorld.
        /// </summary>
        SlimDX.Matrix world;
        SlimDX.Matrix view;
        /// <summary>
        /// Built in the constructor and rebuilt by Validate with the pipe's aspect;
        /// GetProjectionMatrix and ApplyProjection read it.
        /// </summary>
        SlimDX.Matrix projection;
		
        /// <summary>
        /// Fixed in the constructor and only read through IAbsView; nothing here derives it from
        /// the view matrix.
        /// </summary>
        SlimDX.Vector3 viewDirection;
        SlimDX.Vector3 viewPosition;

        /// <summary>
        /// Replaced by device.ScreenViewport in Validate and in ApplyViewport; the viewport getters
        /// return it only while valid is set.
        /// </summary>
        Viewport viewport = new Viewport();

        /// <summary>
        /// Makes ApplyViewport clear the targets once; reset to false by Validate, at the start of
        /// Render, and before a pass that asks for a clear.
        /// </summary>
        bool VP_Cleared = false;

        /// <summary>
        /// Cleared by DeviceReset and DeviceCreated so the next Validate reloads the viewport and
        /// projection; Render skips the whole pass and IPP work while it is false.
        /// </summary>
        bool valid = false;
        public bool IsValid
        {
            get { return valid; }
        }

        /// <summary>
        /// Taken from the video stream in ActivateRenderSetup; when set, Render pushes an additive
        /// blend state and restores it at the end.
        /// </summary>
        bool additiveAlpha = false;

        /// <summary>
        /// Null until ActivateRenderSetup; once set, RootViewport, ViewportD3D, GetViewport,
        /// ApplyViewport, Cleared and Layoutengine forward to it.
        /// </summary>
        VRenderSetup rendersetup = null;

        /// <summary>
        /// Layers that got a recording handle this frame; a layer's position here equals its
        /// UserSceneId, which ExecuteIPP uses as resultIndex to find it again.
        /// </summary>
        List<IAbsLayer> _ippRecordingLayers = new List<IAbsLayer>();
        /// <summary>
        /// Final state of the built chain; ExecuteIPP does nothing while it is null, and CleanUpIPP
        /// clears it.
        /// </summary>
        IppState _rootIppState;
        /// <summary>
        /// Written by RenderFinalBlit; a true value forces branding on when the next frame builds
        /// its tree.
        /// </summary>
        bool brandingFailed = false;
        const bool useShaderBranding = true;
        #endregion

        #region Init
        /// <summary>
        /// Gives usable defaults before the first Validate; the base node gets no parent.
        /// </summary>
        public AbsRootNode()
            : base(null)
        {
            world = MatrixEx.Identity;
            // Field of view 45 degrees becomes 45 * pi / 180, about 0.785 radians, with aspect 4:3
            // and depth range 1 to 10000; Validate swaps the aspect for the pipe's value.
            projection = SlimDX.Matrix.PerspectiveFovLH(45 * (float)Math.PI / 180, 4.0f / 3.0f, 1, 10000);
            view = MatrixEx.Identity;
		    // A translation of +30 on z in the view matrix matches the view position (0, 0, -30)
		    // set below: a camera 30 units behind the origin looking along +z.
		    view.M43 = 30;

            viewDirection = new SlimDX.Vector3(0, 0, 1);
            viewPosition = new SlimDX.Vector3(0, 0, -30);
            viewport = new Viewport();

		    valid = false;
        }
        #endregion

        #region Validate
        /// <summary>
        /// Runs each frame: the first part reloads device-dependent state once per invalidation,
        /// the second part rebuilds the render-point data on the renderer every call.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device)
        {
            if (!valid)
            {
                viewport = device.ScreenViewport;

				// With no render setup the aspect stays 1; otherwise it comes from the pipe that
				// render setup was activated for.
				float aspect=1.0f;
				if(this.rendersetup!=null)
					aspect = MachineManager.LocalInternal[this.rendersetup.pipeIndex].GetProjectionAspect();
				projection=SlimDX.Matrix.PerspectiveFovLH(45 * (float)Math.PI / 180, aspect, 1, 10000);

                // A fresh viewport has not been cleared, so the next ApplyViewport clears it.
                VP_Cleared = false;

                valid = true;
            }

            //Render Point setup

            SlimDX.BoundingBox? oldRenderPointBBox = renderer.CurrentRenderPointBBox;
            // All render-point fields are reset first, so when edit mode is off or the render
            // point is gone the renderer carries no stale node, layer, box or matrix.
            renderer.CurrentRenderPointBBox = null;
            renderer.CurrentRenderPoint = null;
            renderer.CurrentRenderPointLayer = null;
            renderer.CurrentRenderPointWorldMatrix = SlimDX.Matrix.Identity;

            VLinkable renderPointRootLinkable = Zalrafen.Kernel.Global.GLOBALBRIDGE?.RenderPoint;

            // Render-point data is gathered only in edit mode and only for a live linkable that
            // still owns nodes.
            if (renderPointRootLinkable != null
                && (renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0
                && !renderPointRootLinkable.IsDisposed
                && renderPointRootLinkable.AbsNodeCount > 0)
            {
                //look for RenderPoint node in the AbsNode tree
                foreach (AbsNodeBase an in renderPointRootLinkable.AbsNodes.Nodes)
                {
                    // Picks the node whose Linkable is the render-point linkable itself; other
                    // nodes in the list are skipped.
                    if (an != null
                        && an.Linkable == renderPointRootLinkable) //should be some base node in RenderPoint tree
                    {
                        renderer.CurrentRenderPoint = an;

                        //look for the RenderPoint's Layer root node
                        BaseLayer layer = Zalrafen.Kernel.Global.GLOBALBRIDGE?.RenderPointLayer;
                        if (layer != null)
                        {
                            // The layer's own root node is the first one whose Linkable is the
                            // layer; the search stops there.
                            foreach (AbsNodeBase an2 in layer.AbsNodes.Nodes)
                            {
                                if (an2.Linkable == layer)
                                {
                                    renderer.CurrentRenderPointLayer = an2;
                                    break;
                                }
                            }
                        }

                        //find AABB
                        renderer.CurrentRenderPointBBox = AbsNodeBase.CalculateAABBBoundingBox(an);
                        // Starts as unchanged; only the first-time branch below sets it to true.
                        renderer.CurrentRenderPointChanged = false;

                        // With no box the loop goes on to the next matching node.
                        if (renderer.CurrentRenderPointBBox != null)
                        {
                            SlimDX.BoundingBox aabb = renderer.CurrentRenderPointBBox.Value;
                            // Midpoint of the box, for example Minimum (0,0,0) and Maximum
                            // (4,2,-2) give (2,1,-1), so the translation below becomes (-2,-1,1)
                            // and moves the box centre to the origin.
                            SlimDX.Vector3 centerOffset = (aabb.Minimum + aabb.Maximum) / 2.0f;

                            renderer.CurrentRenderPointWorldMatrix = SlimDX.Matrix.Identity;
                            renderer.CurrentRenderPointWorldMatrix.M41 = -centerOffset.X;
                            renderer.CurrentRenderPointWorldMatrix.M42 = -centerOffset.Y;
                            renderer.CurrentRenderPointWorldMatrix.M43 = -centerOffset.Z;

                            // SlimDX multiplies row vectors from the left, so a point is first
                            // centred and then moved by the free-flight camera's model matrix.
                            renderer.CurrentRenderPointWorldMatrix = renderer.CurrentRenderPointWorldMatrix * renderer.FreeFlightCamera.ModelMatrix;

                            // Both branches end the search: break when a box already existed, or
                            // return after flagging the first-time change.
                            if (oldRenderPointBBox != null)
                                break; //this optimization assumes that Render Setup nodes (like this one) do not add or remove RenderPoint nodes
                            else
                            {
                                renderer.CurrentRenderPointChanged = true; //first time RenderPointBBox is set
                                return;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Render
        /// <summary>
        /// Pushes this node's states, builds and runs the IPP chain around the pass loop, and pops
        /// the states; the IPP and pass work is skipped while valid is false.
        /// </summary>
        public override void Render(VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (additiveAlpha)
            {
                // Colour blends as src * srcAlpha + dst * (1 - srcAlpha), while alpha blends as
                // src * 1 + dst * (1 - srcAlpha); the Restore at the end of Render pops it.
                device.VRS.AlphaBlending.Setup(
                    YesNo.Yes,
                    YesNo.Yes,
                    Blending.Source_SrcAlpha |
                    Blending.Dest_InvSrcAlpha |
                    Blending.Op_Add,
                    Blending.Source_One |
                    Blending.Dest_InvSrcAlpha |
                    Blending.Op_Add);
            }

            // Pushes this node as the source of world, projection, view, shader and viewport; the
            // matching Restore calls follow the pass loop.
            device.VRS.World.Setup(this);
            device.VRS.Projection.Setup(this);
            device.VRS.View.Setup(this);
            device.VRS.Shader.Setup(this);
            device.VRS.Viewport.Setup(this);

            VP_Cleared = false;

            // Adds CustomNode1 to the replay filter while a render point is active; ExecuteIPP
            // sets CustomNodeState1 on replays in the same case.
            if (renderer.RenderPointActive)
                device.GfxState.ChangeReplayFilter(ReplayFilter.CustomNode1, ReplayFilterChange.AddOnly);

            if (valid)
            {
                MachineManagerInternal mi = MachineManager.LocalInternal;
                // The render setup of the pipe being drawn, not the one cached in rendersetup.
                VRenderSetup rs = mi[context.PipeIndex].RenderSetup;

                rs.RenderBegin(renderer, context);
                ((IInfo)mi).UpdateIsNotExceeded(LicDetail.Branding); //always mark branding as used

                // One eye unless the blit info carries several textures, for example two for
                // stereo; the same count drives BuildIPPTree and the eye loop below.
                int eyecount = 1;
                if (rs.BlitInfoVP != null)
                {
                    if (rs.BlitInfoVP.MultiTexture != null)
                        eyecount = rs.BlitInfoVP.MultiTexture.Length;
                }

                // Branding is on when the license symptom is active or the previous final blit
                // reported a branding failure.
                bool branding = IInfoExtensions.IsActive(LicSymptom.LIC_NoVideo);
                if (brandingFailed)
                    branding = true;

                

                // The chain is built before the passes render, so layer recordings exist by the
                // time children draw and ExecuteIPP later replays them.
                BuildIPPTree(renderer, device, context, eyecount, branding);

                #region render node hierarchy
                try
                {
                    // The gizmo renderer is created once per device and reused; BeginFrame is told
                    // whether non-drawables are shown.
                    if (device.gizmoRenderer == null)
                        device.gizmoRenderer = new GizmoRenderer();
                    device.gizmoRenderer.BeginFrame(renderer.InRendererEditModeFlags.HasFlag(VRendererEditModeFlags.ShowNonDrawables));

                    // No upper bound: SetCurrentPass returns null when there are no more passes,
                    // true for a pass to render and false for one to skip.
                    for (int pass = 0; ; pass++)
                    {
                        bool passClear=false;
                        bool? passResult = rs.SetCurrentPass(pass, out passClear, context.PipeIndex);
                        if (passResult == null)    //no more pass
                            break;
                        if (passResult == true)    //pass is ok
                        {
                            // Projection and view are forced again because the previous pass's
                            // children may have left other transforms on the device.
                            device.VRS.Projection.ApplyForced();
                            device.VRS.View.ApplyForced();
                            device.VRS.Lights.Reset();

                            // A pass that asks for a clear resets VP_Cleared so the forced
                            // viewport apply clears the targets again.
                            if (passClear)
                            {
                                VP_Cleared = false;
                                device.VRS.Viewport.ApplyForced();
                            }

                            RenderChildren(renderer, device, context);
                        }
                    }
                    device.VRS.Viewport.Restore();
                    device.gizmoRenderer.EndFrame();
                }
                finally
                {
                    // Read before RenderEnd, so ExecuteIPP gets the render target that was on top
                    // during the passes.
                    VTexture rendertarget = device.VRS.RenderTarget.GetTopRenderTarget();

                    rs.RenderEnd(renderer, context);

                    try
                    {
                        // Carries ExecuteIPP's result from one eye to the next, so a later eye can
                        // skip RepeatExecute.
                        bool Continue = false;
                        for (int eye = 0; eye < eyecount; eye++)        //Stereo loop
                        {
                            // In stereo each eye blits from its own texture in the multi-texture
                            // array.
                            if (eyecount > 1)
                                rs.BlitInfoVP.Texture = rs.BlitInfoVP.MultiTexture[eye];

                            // With a null video output neither the IPP chain nor the final blit
                            // runs for that eye.
                            if (!MachineManager.LocalInternal[context.PipeIndex].GetVideoOut().IsOutputNull)
                            {
                                Continue = ExecuteIPP(renderer, device, context, rendertarget, eye, eyecount, Continue);
                                // The final blit reports a branding failure into brandingFailed,
                                // which the next frame reads.
                                rs.RenderFinalBlit(renderer, context, eye, eyecount, true, out brandingFailed);
                            }
                        }
                    }
                    finally
                    {
                        // Runs even when execution throws, so recording handles and layer lists
                        // never carry over into the next frame.
                        CleanUpIPP();
                    }
                }
                #endregion
            }

            // Pops the world, projection, view and shader states pushed at the start of Render.
            device.VRS.World.Restore();
            device.VRS.Projection.Restore();
            device.VRS.View.Restore();
            device.VRS.Shader.Restore();

            if (additiveAlpha)
            {
                device.VRS.AlphaBlending.Restore();
            }

            //IF user wants to see AABB information then give it to him
            if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != VRenderFlags.None)
                device.RenderAbsBoundingBoxes(device, this);

            if ((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0)
                device.RenderSceneEditingOverlay(this);
        }
        #endregion
        #region --OLD IPP Render--
        //IPP approach
        List<offscreen> OffscreenLayers = new List<offscreen>();
        /// <summary>
        /// One entry of OffscreenLayers: the states on either side of an offscreen layer.
        /// </summary>
        struct offscreen
        {
            public IppState before;
            public IppState after;
            public offscreen(IppState b, IppState a)
            {
                before = b;
                after = a;
            }
        }
        /// <summary>
        /// States that BuildIPPTree makes depend on the last offscreen after state; CleanUpIPP
        /// empties it.
        /// </summary>
        List<IppState> Onscreen3DLayers = new List<IppState>();
        /// <summary>
        /// Own layout engine, handed out by Layoutengine after a Reset when no render setup is
        /// active.
        /// </summary>
        LayoutEngine _layoutEngine = new LayoutEngine();
        #endregion

        //RULE: for ScanningIPP, only use a node with a specific rank if and only if there is one that didn't sorted out for the current effective layer
        private enum EffectiveLayerRank { Default, Foreground, Cover, Unspecified }
        /// <summary>
        /// LayerRank.All matches every rank; otherwise Unspecified counts as Default and the rank
        /// is cast to LayerRank by number, which relies on Default, Foreground and Cover having the
        /// same values in both enums.
        /// </summary>
        private static bool MatchPhase(EffectiveLayerRank eff, LayerRank phase)
        {
            if (phase == LayerRank.All) return true;
            LayerRank rank = (LayerRank)(eff == EffectiveLayerRank.Unspecified ? EffectiveLayerRank.Default : eff);
            return (rank == phase);
        }
        
        //create a new IPP state with the required blending stuff
        private void AddAlphaTreatment(VRenderer renderer, VDevice device, VRenderContext context)
        {
            //need alpha tq?
            int tail = -1;
            // Picks the alpha handling the pipe's video output needs; output kinds not listed here
            // add nothing.
            switch (MachineManager.LocalInternal[context.PipeIndex].GetVideoOut().GetAlphaOutput())
            {
                // No alpha output: a Post tail recovers alpha and a DBG tail de-multiplies it.
                case VideoPipe.StreamInfo.AlphaOutputEnum.None:
                    //enforce alpha tq
                    tail = device.IppBuilder.NewTail(IppProcessType.Post);
                    device.IppBuilder.Current.TailRecoverAlpha(tail);
                    tail = device.IppBuilder.NewTail(IppProcessType.DBG);
                    device.IppBuilder.Current.TailDeMultiply(tail);
                    break;
                case VideoPipe.StreamInfo.AlphaOutputEnum.RGBA:
                    //no changes
                    break;
                // Separate alpha output: only the Post alpha-recovery tail is added, with no
                // de-multiply.
                case VideoPipe.StreamInfo.AlphaOutputEnum.RGB_Alpha:
                    //enforce alpha tq
                    tail = device.IppBuilder.NewTail(IppProcessType.Post);
                    device.IppBuilder.Current.TailRecoverAlpha(tail);
                    break;
            }
        }
        //prepare the log for PP/IPP state building
        private void BuildIPPTree(VRenderer renderer, VDevice device, VRenderContext context, int eyecount, bool branding)
        {
            // The tree is built only when the first blocking node links to a VModuleMainContainer;
            // otherwise the previous engine state and _rootIppState stay as they were.
            if(!(DepBlocking.Nodes[0].Linkable is VModuleMainContainer))
                return;

            using (ScanIppToken.MeasureCpu)
            {
				// The same root node seeds every scan below, each starting a new state chain.
				AbsNodeBase rootNode=DepBlocking.Nodes[0];
				
				VTexture renderTarget = device.VRS.RenderTarget.GetTopRenderTarget();

                // Cleared before the scans; when set again by the time the chains are built, it is
                // composed on top below.
                rpLayerState = null; //transformed Render Point layer

                device.IppEngine.Reset();

                {
                    // EyeCount and IsBranding are set on the builder before any scan adds states.
                    device.IppBuilder.Begin();
                    device.IppBuilder.EyeCount = eyecount;
                    device.IppBuilder.IsBranding = branding;


                    // Chroma key builds three separate chains, one per rank, saves each into
                    // rankOrderN and nulls Current so the next ScanIPP starts a fresh chain;
                    // SdiChromaKey receives all three by reference.
                    if(MachineManager.LocalInternal[context.PipeIndex].IsChromaKey)
                    {
                        IppBuilderState rankOrder1 = null;
                        IppBuilderState rankOrder2 = null;
                        IppBuilderState rankOrder3 = null;

                        //prepare IPP state chain for chromakey segmentation
                        {
                            device.IppBuilder.Rank = LayerRank.Default;
                            device.IppBuilder.AddMarginBorder = false;
                            ScanIPP(renderer, device.IppBuilder, rootNode, context, EffectiveLayerRank.Unspecified, rootNode, null, false);
                        }

                        //pass1: get default layers
                        device.IppBuilder.SaveState(out rankOrder1);
                        device.IppBuilder.Current = null;
                        //we introduce a new ippBuilder state chain (for whatever reason
                        {
                            device.IppBuilder.Rank = LayerRank.Foreground;
                            device.IppBuilder.AddMarginBorder = false;
                            // The foreground chain alone gets alpha treatment in chroma-key mode;
                            // the non-chroma-key path adds it after the empty-tree check instead.
                            ScanIPP(renderer, device.IppBuilder, rootNode, context, EffectiveLayerRank.Foreground, rootNode, null, false);

                            AddAlphaTreatment(renderer, device, context);

                            //if we have extern chromakey (SDI chromakey), then we need to render to tex
                            if (MachineManager.LocalInternal[context.PipeIndex].IsExternalChromaKey)
                                device.IppBuilder.FinalOutput(renderTarget.Handle);
                        }

                        //pass2: get foreground layers
                        device.IppBuilder.SaveState(out rankOrder2);
                        device.IppBuilder.Current = null;
                        //we introduce a new ippBuilder state chain (for whatever reason
                        {
                            // Builder rank GabageMatte pairs with EffectiveLayerRank.Cover;
                            // ScanIppResult.AddRank maps it the same way.
                            device.IppBuilder.Rank = LayerRank.GabageMatte;
                            device.IppBuilder.AddMarginBorder = false;
                            ScanIPP(renderer, device.IppBuilder, rootNode, context, EffectiveLayerRank.Cover, rootNode, null, false);
                        }

                        //pass3: get cover layers
                        device.IppBuilder.SaveState(out rankOrder3);
                        device.IppBuilder.Current = null;

                        // Current is null at this point, so what follows depends on whatever state
                        // SdiChromaKey leaves in the builder.
                        MachineManager.LocalInternal[context.PipeIndex].SdiChromaKey(device.IppBuilder, device, context, ref rankOrder1, ref rankOrder2, ref rankOrder3, renderTarget);


                    }
                    else
                    {
                        // Without chroma key one scan takes every rank into a single chain.
                        device.IppBuilder.Rank = LayerRank.All;
                        device.IppBuilder.AddMarginBorder = false;
                        ScanIPP(renderer, device.IppBuilder, rootNode, context, EffectiveLayerRank.Unspecified, rootNode, null, false);
                    }

                    //build prepasses
                    {
                        if (device.IppBuilder.Current != null)
                        {
                            // Software keying is added only when a chain exists.
                            MachineManager.LocalInternal[context.PipeIndex].SdiSoftwareKey(device.IppBuilder, device, context);
                        }
                    }

                    // With no chain, a black state at viewport size is created so FinalOutput
                    // still has something to write.
                    if (device.IppBuilder.Current == null)
                    {
                        // Empty tree. Create a State with Black.
                        device.IppBuilder.NewState();
                        device.IppBuilder.Current.ModeBlit();
                        device.IppBuilder.Current.OutputSizeScaleViewport(1, 1);
                        device.IppBuilder.Current.HeadBlack();
                    }

                    if (!MachineManager.LocalInternal[context.PipeIndex].IsChromaKey)
                    {
                        AddAlphaTreatment(renderer, device, context);
                    }

                    // The transformed render-point layer is blended over a fresh black head
                    // instead of joining the scanned chain.
                    if (rpLayerState != null)
                    {
                        device.IppBuilder.NewHead(IppSampleMode.Black, false, false);
                        device.IppBuilder.Current.OutputSizeScaleViewport(1, 1);
                        device.IppBuilder.Current.HeadBlack();

                        CreateTexturePara tp = new CreateTexturePara();
                        EngineApi.GetTextureInfo(rpLayerState.GetColor0(), ref tp);

                        // Aspect of the render target, for example 1920 / 1080 = 1.778.
                        float renderPointArAdjust = (float)renderTarget.SizeX / renderTarget.SizeY;
                        // With Viewport output size mode the output aspect equals the render
                        // target's, making arAdjust 1 and the mapping identity.
                        float outputArAdjust = rpLayerState.GlobalPara.OutputSizeMode != IppOutputSizeMode.Viewport
                            ? rpLayerState.GlobalPara.OutputSizeX / rpLayerState.GlobalPara.OutputSizeY
                            : renderPointArAdjust;

                        // Both scales end at 1 or above: a target at 1.778 with a square output
                        // gives s = (1.778, 1) and t = (-0.389, 0); a 2.0 output gives arAdjust
                        // 0.889, so sy = 1.125, s = (1, 1.125) and t = (0, -0.0625).
                        float arAdjust = renderPointArAdjust / outputArAdjust;
                        float sy = 1;
                        if (arAdjust < 1)
                        {
                            sy = 1 / arAdjust;
                            arAdjust = 1;
                        }

                        Matrix33ST mat = new Matrix33ST();
                        mat.s.Set(arAdjust, sy);
                        mat.t.Set((1 - arAdjust) / 2, (1 - sy) / 2);

                        // Copy-mode states and textures under 3 pixels in either axis are sampled
                        // nearest, others linearly.
                        IppSamplerType type = IppSamplerType.Blit;
                        if (rpLayerState.GlobalState.Mode == IppMode.Copy || tp.SizeX < 3 || tp.SizeY < 3)
                            type |= IppSamplerType.Nearest;
                        else
                            type |= IppSamplerType.Linear;

                        int tail = device.IppBuilder.NewTail(IppProcessType.Compose);
                        // FullB blend at opacity 1 with the aspect matrix; the last argument
                        // follows the texture's NextPass gamma setting.
                        device.IppBuilder.Current.TailBlendTransBorder(tail, rpLayerState, IppBlendMode.FullB, 1.0f, ref mat, type, false, tp.Gamma == GammaEnum.NextPass);

                        // Cleared so a later build does not compose the same state again.
                        rpLayerState = null;
                    }


                    if (device.IppBuilder.Current != null)
                    {
                        // Remembered for ExecuteIPP, which returns at once when no root state was
                        // set.
                        device.IppBuilder.FinalOutput(renderTarget.Handle);
                        _rootIppState = device.IppBuilder.Current;
                    }

                    //now glue together the different tails of the offscreen layers
                    IppState prev = null;
                    // Chains offscreen layers in list order: with A, B and C, B.before requires
                    // A.after and C.before requires B.after.
                    foreach (offscreen o in OffscreenLayers)
                    {
                        if (prev != null)
                            o.before.AddRequiredRenderTarget(prev);
                        prev = o.after;
                    }
                    // Onscreen 3D states then require the last offscreen output, C.after in that
                    // example; with no offscreen layers nothing is added.
                    if (prev != null)
                    {
                        foreach (IppState s in Onscreen3DLayers)
                        {
                            s.AddRequiredRenderTarget(prev);
                        }
                    }

                    // Hands the finished chain to the engine that ExecuteIPP later runs.
                    device.IppBuilder.End(device.IppEngine);
                }
            }
        }
        //scan the tree, create an ippstate for every leaf
        //hold global layouting information (viewport, scissor stuff). interpret creates border
        private void ScanIPP(VRenderer renderer, IppBuilder ippBuilder, AbsNodeBase absNode, VRenderContext context, EffectiveLayerRank effectiveRank, AbsNodeBase groupParent, BaseLayer blendLayer, bool insideOffscreen)
        {
			// Per-scan settings shared by the recursion; OffscreenLayer starts at 0.
			ScanIppContext ctx = new ScanIppContext();
            ctx.Renderer=renderer;
            ctx.IppBuilder=ippBuilder;
			ctx.Context=context;
			ctx.EffectiveRank=effectiveRank;
            ctx.IsInsideRenderPoint = !renderer.RenderPointActive;

			// Each scan opens its own state with a black head at viewport scale before ScanIPPRV2
			// adds to it.
			ippBuilder.NewState();
            ippBuilder.Current.ModeBlit();
            ippBuilder.Current.OutputSizeScaleViewport(1, 1);
            ippBuilder.Current.HeadBlack();

            ScanIPPRV2(ref ctx, absNode, null, 0, true, 0);
        }
        //ippState with premul option. final result must be premul, this is just intern!
        //returns true, if position is disable
        private void BlendWithTransform(IppBuilder ippBuilder, IppState source, LayoutEngine layout, LayoutEngine parentLayout, LayoutEngine windowLayout ,IppBlendMode mode, float opacity, bool premul, bool disable)
        {
            // Adds one Compose tail to the builder's current state that blends source through the
            // layout transforms; one of three tail kinds is chosen below.
            Matrix33ST mat = Matrix33ST.Identity;

            FRect sourceRect;
            // Target is the window's render rect; the source is mapped into its parent's render
            // rect.
            FRect targetRect = new FRect(ref windowLayout.renderRect);
            FRect sourceParentRect = new FRect(ref parentLayout.renderRect);

            // A texture image is blended straight from its fit rect, with no separate blit first.
            if (layout.layoutIsImage && source.GetMode() == IppMode.Texture)
            {
                //pass a image around, avoid blitting it first
                sourceRect = layout.fitRect;
            }
            else
            {
                //render view
                sourceRect = new FRect(ref layout.renderRect);
            }

            // A display rect that differs from the target, or a layer margin in use, needs the
            // shader path below.
            bool displayIsDifferent = !layout.displayRect.Equals(ref targetRect) || layout.layerMarginUsed;

            //fully outside?
            if (!sourceRect.IsPartiallyInside(ref targetRect))
                disable = true;

            //blit transform for bgimage?
            {
                // Maps the source rect into the parent rect's space; every later matrix is
                // multiplied onto this one.
                mat = Matrix33ST.CalcTransform(ref sourceRect, ref sourceParentRect);
            }

            //jitter
            bool gammaNextPass = false;
            // Only texture sources can add jitter or the NextPass gamma flag; other modes keep
            // both off.
            if (source.GetMode() == IppMode.Texture)
            {
                TextureHandle texh = source.GetTexture();
                if (texh.IsValid)
                {
                    float x = 0, y = 0;
                    bool hasjitter = EngineApi.GetTextureJitter(texh, ref x, ref y) != 0;
                    // The engine's jitter values are put into a separate matrix that is multiplied
                    // onto mat.
                    if (hasjitter)
                    {
                        Matrix33ST matjitter = Matrix33ST.Identity;
                        matjitter.s.y = x;
                        matjitter.t.y = y;

                        mat = Matrix33ST.Mul(ref matjitter, ref mat);
                    }
                    CreateTexturePara ctp = texh.GetInfo();
                    gammaNextPass = ctp.Gamma == GammaEnum.NextPass;
                }
            }

            //revert orientation
            int orientation = Misc.Clamp(((int)layout.orientation) - 1, 0, 7);
            bool swapxy = false;
            {
                if (orientation != 0)
                {
                    Matrix33ST flip = Matrix33ST.Identity;
                    if (0 != (orientation & 2))
                    {
                        // Scale -1 with offset 1 maps y to 1 - y, mirroring within the unit range.
                        flip.s.y = -1;
                        flip.t.y = 1;
                        // When y is flipped, bit 1 is toggled, so the x flip is inverted along
                        // with it.
                        orientation ^= 1;
                    }
                    // Tracing the toggle: 2 flips y and then x, while 3 flips y only, because the
                    // toggle clears bit 0.
                    if (0 != (orientation & 1))
                    {
                        flip.s.x = -1;
                        flip.t.x = 1;
                    }
                    if (0 != (orientation & 4))
                    {
                        swapxy = true;
                    }
                    // Flip is multiplied onto mat, after the source mapping and any jitter.
                    mat = Matrix33ST.Mul(ref flip, ref mat);
                }
            }

            //create state
            int tail = ippBuilder.NewTail(IppProcessType.Compose);
            // Shader path: the clip rect is the display rect with margins cut to the target, then
            // moved to the parent origin and divided by the parent size; a parent at x0 = 100 with
            // width 800 maps x 300..500 to 0.25..0.5.
            if (displayIsDifferent)
            {
                //alternative shader method
                Matrix44A mat44 = new Matrix44A(ref mat);

                float scalex = parentLayout.renderRect.SizeX;
                float scaley = parentLayout.renderRect.SizeY;
                FRect sr = FRect.And(layout.displayRectAM, ref targetRect);
                IppSamplerType sampler = layout.blitSampler;
                if(mode == IppBlendMode.FullB) sampler = IppSamplerType.Nearest; //workaround for blitting (may produce edge artifacts)

                sr.Move(-parentLayout.renderRect.x0, -parentLayout.renderRect.y0);
                sr.Scale(1.0f / scalex, 1.0f / scaley);

                // The x/y swap is applied to the 4x4 form, since the 3x3 scale-and-offset matrix
                // cannot express it.
                if (swapxy)
                    mat44 = Matrix44A.SwapXY(ref mat44);

                ippBuilder.Current.TailBlendShaderBorder(tail, source, mode, opacity, ref mat44, sr, scalex, scaley, sampler, premul, gammaNextPass);

            }
            else if (!mat.IsIdentity | swapxy)
            {

                Matrix44A mat44 = new Matrix44A(ref mat);
                if (swapxy)
                    mat44 = Matrix44A.SwapXY(ref mat44);
                ippBuilder.Current.TailBlendTransBorder(tail, source, mode, opacity, ref mat44, layout.blitSampler, premul, gammaNextPass);
            }
            else
            {
                //trivial
                ippBuilder.Current.TailBlend(tail, source, mode, opacity, layout.blitSampler, premul, gammaNextPass);
            }

            //disable
                ippBuilder.Current.TailDisable(tail, disable);

            // Dither suggested by the source carries over to the state that receives it.
            if (source.SuggestDither)
                ippBuilder.Current.SuggestDither = true;
        }
        //create a single IPP state for this node. used for layer rendering and resources like textures
        private ScanIppResult CreateIPPRenderStateForLayer(IppBuilder ippBuilder, AbsNodeBase absNode, VRenderContext context, LayoutEngine layout, RenderRequirements renderRequirements, EffectiveLayerRank effectiveRank, ReplayFilter filter
            )
        {
            // Uses the node itself as the layer, with no camera override.
            return CreateIPPRenderStateForLayer(ippBuilder, absNode, (absNode as IAbsLayer), null, context, layout, renderRequirements, effectiveRank, filter);
        }
        /// <summary>
        /// Makes one state for a node from the first source that applies: a texture provider, then
        /// a colour provider, then a render recording of the layer.
        /// </summary>
        private ScanIppResult CreateIPPRenderStateForLayer(IppBuilder ippBuilder, AbsNodeBase absNode, IAbsLayer absLayer, CameraInfo caminfo, VRenderContext context, LayoutEngine layout, RenderRequirements renderRequirements, EffectiveLayerRank effectiveRank, ReplayFilter filter
            )
        {
            // Margins and scissoring both need a border on the states made here.
            ippBuilder.AddMarginBorder = layout.layerMarginUsed || layout.scissorEnable;

            {
                IIPPTextureProvider texProvider = absNode.Linkable as IIPPTextureProvider;
                if (texProvider != null)
                {
                    TextureHandle table = texProvider.GetTextureHandleForIPP();
                    // A null handle falls through to the colour provider check.
                    if (!table.IsNull)
                    {
                        // A dummy texture becomes a transparent colour state the size of the
                        // render rect.
                        if (table.IsDummy)
                        {
                            ippBuilder.NewState();
                            ippBuilder.Current.ModeColor(new Vector4(0, 0, 0, 0));
                            ippBuilder.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);

                            return new ScanIppResult(ippBuilder.Current, absNode);
                        }
                        else
                        {
                            ippBuilder.NewState();
                            ippBuilder.Current.ModeTexture(table);

                            CreateTexturePara tp = table.GetInfo();
                            // Unpremultiplied textures are marked so they get premultiplied.
                            if (tp.Unpremultiplied != 0)
                            {
                                ippBuilder.Current.ForcePremultiplication = true;
                            }
                            // These 10-bit and 16-bit formats suggest dither to the state.
                            if (tp.Format == PixelFormat.U10V10W10A2_Uint || tp.Format == PixelFormat.Short4_SNorm || tp.Format == PixelFormat.Short4_UNorm)
                            {
                                ippBuilder.Current.SuggestDither = true;
                            }

                            //Do Sampler stuff, e.g. custom perspective correction
                            texProvider.CreateMappingForIPP(ippBuilder, layout);

                            return new ScanIppResult(ippBuilder.Current, absNode);
                        }
                    }
                } 
            }

            {
                IIPPColorProvider colProvider = absNode.Linkable as IIPPColorProvider;
                if (colProvider != null)
                {
                    Vector4? val = colProvider.GetColorForIPP();
                    // A null colour falls through to the recording path.
                    if (val != null)
                    {
                        ippBuilder.NewState();
                        ippBuilder.Current.ModeColor(val.Value);
                        ippBuilder.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);

                        return new ScanIppResult(ippBuilder.Current, absNode);
                    }
                } 
            }

            {
                //create rendering state
                bool resolve;
                // The requirements decide the G-buffer spec and whether a custom resolve is needed
                // after rendering.
                IppGBufferSpec gbuf = Layer3DRoot.SpecFromReq(renderRequirements, context, out resolve);

                // A layer gets one recording per frame: CleanUpIPP nulls the handle, so the next
                // frame creates a new one; the third layer added gets UserSceneId 2.
                if (absLayer.IPPRecordingHandle == null)
                {
                    absLayer.IPPRecordingHandle = new RecordingHandleWrapper(EngineApi.CreateRecording());
                    absLayer.IPPRecordingHandle.Para.GBuffer = gbuf;
                    absLayer.IPPRecordingHandle.Para.Requirements = renderRequirements;

                    absLayer.IPPRecordingHandle.UserSceneId = _ippRecordingLayers.Count;
                    _ippRecordingLayers.Add(absLayer);
                }

                //add special camera for easier work on that level
                int userCamIndex = -1;
                // A camera override uses view and projection at index 0 of caminfo; -1 means no
                // override.
                if (caminfo != null)
                {
                    SlimDX.Matrix camMatrix = caminfo.GetView(0);
                    Matrix44A view = Matrix44A.FromSlim(ref camMatrix);
                    camMatrix = caminfo.GetProjection(0);
                    Matrix44 proj = Matrix44.FromSlim(ref camMatrix);
                    userCamIndex = ippBuilder.AddCameraOverride(ref view, ref proj, ref layout.margin);
                }

                ippBuilder.NewState();
                ippBuilder.Current.ModeRender(absLayer.IPPRecordingHandle.UserSceneId, gbuf, userCamIndex);
                // Foreground and Cover scans narrow the replay to their rank.
                if (effectiveRank == EffectiveLayerRank.Foreground)
                {
                    filter |= ReplayFilter.OnlyForeground;
                }
                if (effectiveRank == EffectiveLayerRank.Cover)
                {
                    filter |= ReplayFilter.OnlyCover;
                }
                // When the node is the layer itself, the replay is limited to 2D and pass-through
                // content.
                if (absNode == absLayer)
                {
                    filter |= (ReplayFilter.Only2DStuff | ReplayFilter.OnlyPassThru);
                }
                ippBuilder.Current.ModeRenderFilter = filter;
                ippBuilder.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);

                if (layout.scissorEnable)
                {
                    //we assume that AddMarginBorder is also true here
                    //translate scissor rect to the same coordinate system as output
                    Rect scissor = layout.scissorRect;
                    // The scissor moves into output space: with renderRect at (100, 50), a scissor
                    // at (150, 80) becomes (50, 30).
                    scissor.Move(-layout.renderRect.x0, -layout.renderRect.y0);
                    ippBuilder.Current.OutputScissor(scissor);
                }

                // Asks the builder for a custom resolve as set by SpecFromReq.
                if (resolve)
                    ippBuilder.CustomResolve();

                return new ScanIppResult(ippBuilder.Current, absNode);
            }
        }
        #region private MultiRenderer methodes
        /// <summary>
        /// Runs the built chain for one eye, replaying each layer recording the engine asks for
        /// into the target it names; the return value becomes Continue for the next eye.
        /// </summary>
        bool ExecuteIPP(VRenderer renderer, VDevice device, VRenderContext context, VTexture activeRenderTarget, int eye, int eyecount, bool Continue)
        {
            if (_rootIppState == null)
                return false;

            // Stats are measured only when the option flag is set and PerfMon wants them.
            bool measure = ((MachineManager.Local.Options.RenderFlags & VRenderFlags.StatsIppStates) != VRenderFlags.None) && PerfMon.NeedStats;

            // Eye 0 prepares the engine at the target's size; later eyes repeat it unless the
            // previous call returned true.
            if (eye == 0)
            {
                device.IppEngine.PrepareExecute(activeRenderTarget.SizeX, activeRenderTarget.SizeY, measure, renderer.ClusterFrameCounter);
            }
            else if (!Continue)
            {
                device.IppEngine.RepeatExecute();
            }

            int resultAddCamIndex = 0;
            RecordingReplay rp;
            int resultIndex = 0;
            TargetPara resultRenderTarget = new TargetPara(); ReplayFilter resultFilter = 0;
            // Each step gives the recording index, camera override index, target and filter for
            // the next replay, and the loop ends when Execute returns false.
            while (device.IppEngine.Execute(eye, ref resultIndex, ref resultAddCamIndex, ref resultRenderTarget, ref resultFilter))
            {
                // Light state and both transforms are forced on every replay target.
                resultRenderTarget.Flags |= TargetFlag.LightState | TargetFlag.ProjTransform | TargetFlag.ViewTransform;
                rp = new RecordingReplay();
                rp.Mode = RecordingReplayMode.ForceLightState; rp.Filter = resultFilter;
                rp.Target = resultRenderTarget;

                // An active render point with a non-identity matrix transforms the replayed scene;
                // a negative determinant, such as a -1 scale on one axis, reverses triangle
                // winding, so culling is inverted.
                if (renderer.RenderPointActive && !renderer.CurrentRenderPointWorldMatrix.IsIdentity)
                {
                    rp.Extra.MirrorMatrix = Matrix44A.FromSlim(ref renderer.CurrentRenderPointWorldMatrix);
                    rp.Extra.Flags |= ExtraFlags.EnableAppTransform| ExtraFlags.CustomNodeState1;
                    if (rp.Extra.MirrorMatrix.Determinant < 0)
                        rp.Extra.Flags |= ExtraFlags.InvertCulling;
                }

                // Redirects the colour target the recording was made with to this step's colour
                // and depth buffers.
                RecordingPlayPatch pp = new RecordingPlayPatch();
                pp.OldColorTarget = _ippRecordingLayers[resultIndex].IPPRecordingHandle.Para.OldColorTarget;
                pp.NewColorTarget = resultRenderTarget.ColorBuffer0.Handle;
                pp.NewDepthTarget = resultRenderTarget.DepthBuffer.Handle;
                pp.Eye = eye;
                device.IppEngine.ApplyCamOverride(resultAddCamIndex, ref rp.Extra);
                _ippRecordingLayers[resultIndex].IPPRecordingHandle.Play(ref pp, ref rp);
            }

            // The log is printed once, after the last eye.
            if (measure && eye == (eyecount - 1))
            {
                string log = IppEngine.GetLog();
                PerfMon.PrintSystem(log);
            }
            // A final resultIndex of -2 is returned as true, so Render skips RepeatExecute for the
            // next eye.
            if (resultIndex == -2)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Recycles each layer's recording handle and nulls it, then empties every per-frame list
        /// and the root state so the next build starts empty.
        /// </summary>
        internal void CleanUpIPP()
        {
            foreach (IAbsLayer l in _ippRecordingLayers)
            {
                l.IPPRecordingHandle.Recycle();
                l.IPPRecordingHandle = null;
            }
            _ippRecordingLayers.Clear();
            Onscreen3DLayers.Clear();
            OffscreenLayers.Clear();
            _rootIppState = null;
        }
        #endregion

        #region IAbsWorld
        Matrix IAbsWorld.WorldMatrix
        {
            get { return world; }
        }
        /// <summary>
        /// No geo system is attached to the root.
        /// </summary>
        public GeoSystem GetGeoSystem
        {
            get { return null; }
        }
        void IAbsWorld.ApplyWorld(VDevice device)
        {
            device.GfxState.SetMs2Ws(ref world);
        }
        #endregion

        #region IAbsView
        SlimDX.Matrix IAbsView.ViewMatrix
        {
            get { return view; }
        }
        SlimDX.Vector3 IAbsView.ViewDirection
        {
            get { return viewDirection; }
        }
        SlimDX.Vector3 IAbsView.ViewPosition
        {
            get { return viewPosition; }
        }
        Matrix IAbsView.ViewOrigin
        {
            get { return Matrix.Identity; }
        }
        /// <summary>
        /// On the first pass the caller's flags are replaced by RenderSetupFlags(), that is
        /// projection, view and viewport; otherwise the caller's flags are passed through.
        /// </summary>
        void IAbsView.ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
        {
            if (allowedSetup.HasFlag(RenderSetupManipulator.FirstPass))
                device.SetTransformRef(TransformState.View, RenderSetupFlags(), ref view);
            else
                device.SetTransformRef(TransformState.View, allowedSetup, ref view);
        }
        #endregion

        #region IAbsProjection
        SlimDX.Matrix IAbsProjection.GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? parentViewport)
        {

            // With no device the raw projection is returned; with a device the flags choice
            // matches ApplyView.
            if (device != null)
            {
                if (allowedSetup.HasFlag(RenderSetupManipulator.FirstPass))
                    return device.GetTransform(projection, TransformState.Projection, RenderSetupFlags(), parentViewport);
                else
                    return device.GetTransform(projection, TransformState.Projection, allowedSetup, parentViewport);
            }
            return projection;
        }
        void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
        {
            if (allowedSetup.HasFlag(RenderSetupManipulator.FirstPass))
                device.SetTransformRef(TransformState.Projection, RenderSetupFlags(), ref projection);
            else
                device.SetTransformRef(TransformState.Projection, allowedSetup, ref projection);
        }
        #endregion

        #region IAbsViewport
        Viewport IAbsViewport.RootViewport
        {
            // Delegates to the render setup when present; otherwise an empty Viewport while
            // invalid, so callers never see a stale size.
            get { return (rendersetup != null ? ((IAbsViewport)rendersetup).RootViewport : (valid ? viewport : new Viewport())); }
        }
        Viewport IAbsViewport.ViewportD3D
        {
            get { return (rendersetup != null ? ((IAbsViewport)rendersetup).ViewportD3D : (valid ? viewport : new Viewport())); }
        }
        Viewport IAbsViewport.GetViewport(VDevice device, bool inClusterSpace)
        {
            if (rendersetup != null)
                return ((IAbsViewport)rendersetup).GetViewport(device, inClusterSpace);
			else
			    return device.ScreenViewport;
        }
        void IAbsViewport.ApplyViewport(VDevice device)
        {
            if (rendersetup != null)
            {
                ((IAbsViewport)rendersetup).ApplyViewport(device);
            }
            else
            {
                // Without a render setup the screen viewport is re-read and set, then colour,
                // depth and stencil are cleared once until VP_Cleared is reset.
                viewport = device.ScreenViewport;
                device.SetViewport(true, viewport, viewport, null, null);   // Here supply knowledge of Projection matrix and ViewMatrix
                if (!VP_Cleared)
                {
                    EngineApi.ClearViewport(TargetFlag.All, 0x00000000u, 1.0f, 0);

                    VP_Cleared = true;
                }
            }
        }
        /// <summary>
        /// Reads and writes the render setup's flag when one is active, otherwise this node's own.
        /// </summary>
        bool IAbsViewport.Cleared
        {
            get { return (rendersetup != null ? ((IAbsViewport)rendersetup).Cleared : VP_Cleared); }
            set
            {
                if (rendersetup != null)
                    ((IAbsViewport)rendersetup).Cleared = value;
                else
                    VP_Cleared = value;
            }
        }

        public LayoutEngine Layoutengine
        {
            get
            {
                if (rendersetup != null)
                    return (rendersetup as IAbsViewport).Layoutengine;
                else
                {
                    // Each get resets the shared instance, so values a caller set on an earlier
                    // result are lost.
                    _layoutEngine.Reset();
                    return _layoutEngine;
                }
                
            }
        }
        #endregion

        #region IAbsShader
        /// <summary>
        /// Root applies no shader and reports ShaderType.None.
        /// </summary>
        void IAbsShader.ApplyShader(VDevice device)
        {
        }
        ShaderType IAbsShader.GetShaderType
        {
            get { return ShaderType.None; }
        }
        #endregion

        #region IAbsAlpha
        /// <summary>
        /// Root is fully opaque and absolute, and never auto-blocked.
        /// </summary>
        float IAbsAlpha.AlphaValue
        {
            get { return 1; }
        }
        VRelation IAbsAlpha.Relation
        {
            get { return VRelation.Absolute; }
        }
        bool IAbsAlpha.AutoBlocked
        {
            get
            {
                return false;
            }
        }
        #endregion

        #region IAbsRenderPass
        /// <summary>
        /// A new empty list each call: the root adds no passes of its own.
        /// </summary>
        public List<AbsRenderPass> GetPasses()
        {
            return new List<AbsRenderPass>();
        }
        #endregion

        #region IAbsGesture
        public Basics.GestureMappingType GetGestureMappingType()
        {
            return Basics.GestureMappingType.None;
        }
        #endregion


        #region IAbsTouch
        public bool HasBoundTouch(Input.Touch touch)
        {
            return false;
        }
        public void ReleaseAllTouches()
        {
            //do nothing
        }

        /// <summary>
        /// Accepts every touch type, while the handlers below do nothing and HasBoundTouch reports
        /// no bound touch.
        /// </summary>
        public bool CanHandleTouchType(Input.Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
        {
            return true;
        }
        public void HandleTouchBegin(Gfx.VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry)
        {
        }
        public void HandleTouchUpdate(Gfx.VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry)
        {
        }
        public void HandleTouchRemove(Gfx.VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled)
        {
        }
        #endregion
	    #region RenderSetup
        /// <summary>
        /// Ignores currentFlags and returns the same combination every time.
        /// </summary>
        public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags= RenderSetupManipulator.None)
	    {
            return RenderSetupManipulator.ProjectionMatrix | RenderSetupManipulator.ViewMatrix | RenderSetupManipulator.Viewport;
	    }
	    #endregion

        #region --OLD Window Stuff--
        #region Unitpixels / OffAxis Projection
        public bool isUnitPixels
        {
            get
            {
                return false;
            }
        }
        #endregion
        #endregion

        #region Device
        /// <summary>
        /// Both device events mark the node invalid and invalidate the viewport, so the next
        /// Validate reloads everything from the device.
        /// </summary>
        public void DeviceReset(VDevice device)
        {
            valid = false;
            InvalidateViewport();
        }
        public void DeviceCreated(VDevice device)
        {
            valid = false;
            InvalidateViewport();
        }
        #endregion

		#region rendersetup
	    internal void ActivateRenderSetup(int? pipeIndex)
	    {
            // Null selects pipe 0; a negative value -n selects n - 1, so -1 gives 0 and -3 gives
            // 2; other values are used as they are.
            int pind = 0;
            if (pipeIndex != null)
            {
                if (pipeIndex.Value < 0)
                    pind = -pipeIndex.Value - 1;
                else 
                    pind = pipeIndex.Value;
            }

            VideoPipe.StreamInfo stream = MachineManager.LocalInternal[pind].GetVideoOut();
            // A pipe with no video stream turns additive alpha off.
            additiveAlpha = stream != null ? stream.AdditiveAlpha : false;

            rendersetup = MachineManager.LocalInternal[pind].RenderSetup;
            rendersetup.Activate();
	    }

        /// <summary>
        /// The field is not cleared, so the viewport members keep forwarding to the deactivated
        /// render setup.
        /// </summary>
        internal void DeactivateRenderSetup()
        {
            if (rendersetup != null)
                rendersetup.Deactivate();
        }
	    #endregion

        #region New RenderSetup Development

        /// <summary>
        /// Timer around each tree build in BuildIPPTree, through its MeasureCpu scope.
        /// </summary>
        private static PerfMon.Token ScanIppToken = new PerfMon.Token("PreparePostProcess", 0xFFC0C000);//must be uint, becasue use 32bit color	

        #region helper classes
        /// <summary>
        /// Scan result whose flags only ever get raised: the Set and AddRank methods OR values in
        /// and never clear them.
        /// </summary>
        struct ScanIppResult
        {
            public bool valid, containsForegroundRank, containsCoverRank, disable;
            public IppState state;
            public AbsNodeBase absNode;
            //create fake empty n-ary branch
            public ScanIppResult(IppState s, AbsNodeBase an)
            {
                state = s;
                absNode = an;
                valid = true;
                containsForegroundRank = false;
                containsCoverRank = false;
                // A null node or one with block flags starts disabled.
                disable = an == null || (an.BlockFlags != 0);
            }
            public void Set(IppState s, AbsNodeBase an)
            {
                state = s;
                absNode = an;
                if (an.BlockFlags != 0)
                    disable = true;
                valid = true;
            }
            public void Set(AbsRootNode.ScanIppResult r)
            {
                state = r.state;
                absNode = r.absNode;
                valid = r.valid;
                if (r.disable) disable = true;
                if (r.containsCoverRank) containsCoverRank = true;
                if (r.containsForegroundRank) containsForegroundRank = true;
            }
            public void AddRank(AbsRootNode.ScanIppResult r)
            {
                if (r.containsCoverRank) containsCoverRank = true;
                if (r.containsForegroundRank) containsForegroundRank = true;
            }
            public void AddRank(BaseLayer layer)
            {
                // A GabageMatte layer counts as cover rank, a Foreground layer as foreground.
                if (layer.Rank == LayerRank.GabageMatte) containsCoverRank = true;
                if (layer.Rank == LayerRank.Foreground) containsForegroundRank = true;
            }
            public void AddRank(EffectiveLayerRank rank)
            {
                if (rank == EffectiveLayerRank.Cover) containsCoverRank = true;
                if (rank == EffectiveLayerRank.Foreground) containsForegroundRank = true;
            }
            /// <summary>
            /// Clears the node, state and disable flag but leaves the rank flags in place.
            /// </summary>
            public void MakeInvalid()
            {
                valid = false;
                disable = false;
                absNode = null;
                state = null;
            }
            /// <summary>
            /// Rank flags are written to the layer only in the Default phase and only for a
            /// non-null layer.
            /// </summary>
            public void Write(BaseLayer layer, LayerRank phase)
            {
                if (layer != null && phase == LayerRank.Default)
                {
                    layer.containsCoverRank = containsCoverRank;
                    layer.containsForegroundRank = containsForegroundRank;
                }
            }
        }

        /// <summary>
        /// Settings copied into each scan and passed by reference through the recursion.
        /// </summary>
        struct ScanIppContext
        {
            public VRenderer Renderer;
            public IppBuilder IppBuilder;
			public VRenderContext Context;
            public AbsRootNode.EffectiveLayerRank EffectiveRank;
            public int OffscreenLayer;
            public bool IsInsideRenderPoint;
            /// <summary>
            /// Rank mask bits: 1 for Default and Unspecified, 2 for Foreground, 4 for Cover; mask 5
            /// passes Default, Unspecified and Cover but not Foreground, and any other rank fails.
            /// </summary>
            public bool CheckRank(int rankMask)
            {
                AbsRootNode.EffectiveLayerRank y = this.EffectiveRank;
                if (y != AbsRootNode.EffectiveLayerRank.Default)
                {
                    if (y == AbsRootNode.EffectiveLayerRank.Foreground)
                    {
                        return (rankMask & 2) != 0;
                    }
                    if (y != AbsRootNode.EffectiveLayerRank.Cover)
                    {
                        if (y != AbsRootNode.EffectiveLayerRank.Unspecified)
                        {
                            return false;
                        }
                        return (rankMask & 1) != 0;
                    }
                    return (rankMask & 4) != 0;
                }
                return (rankMask & 1) != 0;
            }
        }

        /// <summary>
        /// Second scan result form, carrying a rank mask instead of separate flags.
        /// </summary>
        struct ScanIppResult2
        {
            public IppState state;
            public AbsNodeBase absNode;
            public int rankMask;
            public bool blocked;
            public LayoutEngine windowLayout;
            public IppState FxPassthroughState;
            public ScanIppResult2(int rankmask, IppState s, AbsNodeBase an)
            {
                state = s;
                absNode = an;
                rankMask = rankmask;
                blocked = (an.BlockFlags != 0);
                windowLayout = null;
                FxPassthroughState = null;
            }
            /// <summary>
            /// Resets the window layout and pass-through state along with the other fields.
            /// </summary>
            public void Set(int rankmask, IppState s, AbsNodeBase an)
            {
                state = s;
                absNode = an;
                rankMask = rankmask;
                blocked = an.BlockFlags != 0;
                windowLayout = null;
                FxPassthroughState = null;
            }
            /// <summary>
            /// Takes only the state and node from an old-style result; its flags are not carried
            /// over.
            /// </summary>
            public void SetOld(int rankmask, AbsRootNode.ScanIppResult r)
            {
                Set(rankmask, r.state, r.absNode);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Render-point layer state; BuildIPPTree composes it over the chain and clears it.
        /// </summary>
        private IppState rpLayerState;
    }
}
