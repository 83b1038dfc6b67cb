#region Imports

using System;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
#endregion

// ReSharper disable InconsistentNaming

namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Holds the render, display and margin rectangles of one layer on this cluster. Call Reset or
    /// Reset(tx, ty) for the root, and Layout for a child derived from its parent.
    /// </summary>
    public class LayoutEngine
    {
        public Vector2 deviceResolution;				// Device resolution        == MachineManager.LocV3Core().MachinePipe[0].Termination.Format
        public Vector2 projectResolution;				// Project resolution       == ProjectInformation.Config.Format
        public Vector2 layerResolution;				    // Layer resolution, mostly equal to projectResolution, but DOME
        public int clusterSizeX;					    // size in pixels of this cluster
        public int clusterSizeY;					    // size in pixels of this cluster
        public Rect machineRect;							// complete machine rect, mostly clusterSizeX,Y, not for offscreen!
        public bool layoutIsOffscreen;
        public float pixelAspect;						// factor to multiply pixel aspect with
        public bool isV4Viewport;
        public FRect displayRect;						// viewport for engine
        public FRect displayRectAM;						// cache for axis monitor rectangle
        public Rect displayRectPx;						// cache for final render rect in pixels
        public FRect fitRect;							// used to get the correct image section
        public IppSamplerType blitSampler;				// the correct interpolation sampler
        public DynamicLayout dynamicLayout;
        public bool layoutIsImage;						// mask, texture, environment, gba, scene
        public bool needsMargin;						// effects need  additional margin
        public Rect viewportV4;
        public int? pipeIndexPositive;
        public float layerMargin;						// special margin used for DOME
        public bool layerMarginUsed;
        public bool scissorEnable;
        public Rect scissorRect;
        public FRect displayRectBleed;					// displarRect with effect bleed
        public SolidLayerRoot.OrientationEnum orientation;
        public Rect renderRect;							// size after engine processing in pixels
        public float displayAspectWithoutPixel;
        public Rect parentRect;							// size of presence parent (or machine rect) in pixels
        public float displayAspectWithPixel;
        public Matrix33ST margin;
        public bool effectBleedEnabled;

        /// <summary>
        /// 1 after a device Reset, 2 after an offscreen Reset, 3 after Layout.
        /// </summary>
        internal int Status {get; private set;}

        public void UpgradeDynamic(DynamicLayout d)
        {
            // Only ever raises the mode (Off < Pos < Size); a lower request is ignored.
            if (d > dynamicLayout) dynamicLayout = d;
        }

        public void Reset()
        {
            var rend = MachineManager.LocalInternal.Renderer;
            var pipe = MachineManager.LocalInternal[-1];
            Viewport totalVP = pipe.RenderSetup.ClusterPreviewViewport;
            // In the bard editor preview both viewports are the cluster preview; otherwise the
            // machine and cluster viewports.
            Viewport clusterVP = pipe.RenderSetup.ClusterPreviewViewport;

            if (pipe.RenderSetupMode != VRenderSetupMode.PreviewBardEditor)
            {
                totalVP = pipe.RenderSetup.MachineViewport;
                clusterVP = pipe.RenderSetup.ClusterViewport;
            }

            var format = rend.ProjectFile.Config.Format;
            float pixA = 1.0f;

            // used for dynamic layout & EffectBleed
            int resX, resY, rate, interlaced;
            MachineManager.LocalInternal[-1].GetVideoOut().GetFormatDetails(out resX, out resY, out interlaced, out rate, out pixA);


            deviceResolution = new Vector2(
                    clusterVP.Width,
                    clusterVP.Height);
            projectResolution = new Vector2(
                    format.Width,
                    format.Height);
            layerResolution = projectResolution;
            clusterSizeX = clusterVP.Width;
            clusterSizeY = clusterVP.Height;
            machineRect = Rect.FromSize(totalVP.X, totalVP.Y, totalVP.Width, totalVP.Height);
            layoutIsOffscreen = false;
            // The global pixel aspect is combined with the pixel aspect of the video-out format.
            pixelAspect = MachineManager.Local.PixelAspectTemp * pixA;
            displayRectAM = displayRect = FRect.FromSize(0.0f, 0.0f, clusterVP.Width, clusterVP.Height);
            viewportV4 = Rect.FromSize(0, 0, totalVP.Width, totalVP.Height);
            fitRect = displayRect;
            blitSampler = IppSamplerType.ippLanczos;
            layoutIsImage = false;
            dynamicLayout = DynamicLayout.Off;
            layerMargin = 0.0f;
            layerMarginUsed = false;
            needsMargin = false;
            scissorEnable = false;
            margin = Matrix33ST.Identity;
            effectBleedEnabled = false;

            renderRect = machineRect;

            Status = 1;
        }

        /// <summary>
        /// Offscreen reset for a target of tx by ty pixels at the origin, with square pixels.
        /// </summary>
        public void Reset(int tx, int ty)
        {
            var rend = MachineManager.LocalInternal.Renderer;
            var pipe = MachineManager.LocalInternal[-1];
            Viewport totalVP = pipe.RenderSetup.ClusterPreviewViewport;
            Viewport clusterVP = pipe.RenderSetup.ClusterPreviewViewport;

            if (pipe.RenderSetupMode != VRenderSetupMode.PreviewBardEditor)
            {
                totalVP = pipe.RenderSetup.MachineViewport;
                clusterVP = pipe.RenderSetup.ClusterViewport;
            }

            var format = rend.ProjectFile.Config.Format;
            deviceResolution = new Vector2(
                    clusterVP.Width,
                    clusterVP.Height);
            projectResolution = new Vector2(
                    format.Width,
                    format.Height);
            clusterSizeX = tx;
            clusterSizeY = ty;
            machineRect = Rect.FromSize(0, 0, tx, ty);
            layoutIsOffscreen = true;
            pixelAspect = 1.0f;
            displayRectAM = displayRect = FRect.FromSize(0.0f, 0.0f, tx, ty);
            displayRectPx = Rect.FromSize(0, 0, tx, ty);
            viewportV4 = Rect.FromSize(0, 0, tx, ty);
            fitRect = displayRect;
            blitSampler = IppSamplerType.ippLanczos;
            layoutIsImage = false;
            dynamicLayout = DynamicLayout.Off;
            layerMargin = 0.0f;
            layerMarginUsed = false;
            needsMargin = false;
            scissorEnable = false;
            margin = Matrix33ST.Identity;
            effectBleedEnabled = false;

            renderRect = machineRect;

            Status = 2;
        }

        /// <summary>
        /// Copies the layout state only. parentRect, scissor, orientation, margin matrix and aspect
        /// fields are not copied.
        /// </summary>
        public void CopyFrom(LayoutEngine src)
        {
            if (src == null) throw new ArgumentNullException("Source to copy from is null!");

            deviceResolution = src.deviceResolution;
            projectResolution = src.projectResolution;
            layerResolution = src.layerResolution;
            clusterSizeX = src.clusterSizeX;
            clusterSizeY = src.clusterSizeY;
            machineRect = src.machineRect;
            layoutIsOffscreen = src.layoutIsOffscreen;
            pixelAspect = src.pixelAspect;
            displayRect = src.displayRect;
            displayRectAM = src.displayRectAM;
            displayRectPx = src.displayRectPx;
            viewportV4 = src.viewportV4;
            fitRect = src.fitRect;
            blitSampler = src.blitSampler;
            dynamicLayout = src.dynamicLayout;
            layerMargin = src.layerMargin;
            layoutIsImage = src.layoutIsImage;
            needsMargin = src.needsMargin;
            effectBleedEnabled = src.effectBleedEnabled;

            renderRect = src.renderRect;
            Status = src.Status;
        }

        public void Layout(LayoutEngine parent, ILayoutEngine iface)
        {
            if (iface == null) throw new ArgumentNullException("ILayoutEngine is null!");

            // Start from the parent's state, so the callback only needs to change what differs.
            CopyFrom(parent);

            parentRect = parent.renderRect;
            var flags = iface.LayoutCallback(this);

            // layerMargin grows the layout only if the callback set it and also returned
            // NeedMargin.
            layerMarginUsed = layerMargin > 0.0f &&
                // add margin only when new layout is bigger than actual layout set in LayoutCallback above
                ((flags & PgIppEffect.EffectFlag.NeedMargin)
                  != PgIppEffect.EffectFlag.None);

            displayRectAM = displayRect;

            if (layerMarginUsed)
            {
                displayRectAM.x0 -= layerMargin;
                displayRectAM.y0 -= layerMargin;
                displayRectAM.x1 += layerMargin;
                displayRectAM.y1 += layerMargin;
            }

            const float epsilon = 0.001f;
            // The epsilon stops float noise from adding a pixel; e.g. x0 = 9.9995 floors to 10,
            // not 9.
            renderRect.x0 = (int)Math.Floor(displayRectAM.x0 + epsilon);
            renderRect.y0 = (int)Math.Floor(displayRectAM.y0 + epsilon);
            renderRect.x1 = (int)Math.Ceiling(displayRectAM.x1 - epsilon);
            renderRect.y1 = (int)Math.Ceiling(displayRectAM.y1 - epsilon);
            displayRectPx = renderRect;

            var pre = renderRect;
            var machi = machineRect;

            // offscreen mode, use whole application surface
            if (!layoutIsOffscreen)
            {
                // device mode, clip to parent render port
                machi.And(parent.renderRect);
            }


            scissorEnable = false;
            switch (dynamicLayout)
            {
                // render all the same, no clipping
                case DynamicLayout.Off:
                    renderRect.And(machi);
                    break;

                // render same size, move layer to render portion (keep size)
                case DynamicLayout.Pos:
                    // Keeps the layer's own size, capped to the machine and parent sizes, and only
                    // moves its origin into the visible area. The +1 leaves one pixel of slack.
                    var lw = Math.Min((int) (Math.Ceiling(displayRectAM.SizeX - epsilon))+1,
                                      Math.Min(machineRect.SizeX, parent.renderRect.SizeX));
                    var lh = Math.Min((int) (Math.Ceiling(displayRectAM.SizeY - epsilon))+1,
                                      Math.Min(machineRect.SizeY, parent.renderRect.SizeY));
                    renderRect.x0 = Math.Max(renderRect.x0, machi.x0);
                    renderRect.y0 = Math.Max(renderRect.y0, machi.y0);
                    renderRect.x1 = renderRect.x0 + lw;
                    renderRect.y1 = renderRect.y0 + lh;

                    break;
                    
                // render one to one, clip left and right part
                case DynamicLayout.Size:
                    var cw = Math.Min(machineRect.SizeX, parent.renderRect.SizeX);
                    var ch = Math.Min(machineRect.SizeY, parent.renderRect.SizeY);

                    scissorEnable = true;
                    // Scissor keeps the unclipped rect, and the render rect takes the cluster size
                    // at the clamped origin.
                    scissorRect = renderRect;

                    renderRect.x0 = Math.Max(renderRect.x0, machi.x0); // viewport X
                    renderRect.y0 = Math.Max(renderRect.y0, machi.y0); // y
                    renderRect.x1 = renderRect.x0 + cw;
                    renderRect.y1 = renderRect.y0 + ch;

                    break;
            }

            displayRectBleed = displayRect;

            // Bring this in front otherwise the Effect (clustersize == renderrect) could not saturate 
            // Bug 17393 : [LED] Motion Blur on Particle Emitter Texture causes wrong size of texture / buffer
            if (displayRectPx.SizeX < renderRect.SizeX || displayRectPx.SizeY < renderRect.SizeY)
            {
                layerMarginUsed = true;
            }

            // render calculation must be done after absnodes stuff (applayout)
            // otherwise effects use standard margin=0 causing misalignment
            // run over effects and IPPEffects and find ParamValue  (thread saftey!)
            //  extend render Size and keep place, ONLY for margin layouts or 1 to 1
            if (needsMargin && pipeIndexPositive.HasValue)
            {
                // Effect bleed comes from the video out of the pipe in pipeIndexPositive.
                var margin = pipeIndexPositive.HasValue ?
                        MachineManager.LocalInternal[pipeIndexPositive.Value].GetVideoOut().EffectBleed : 0;

                if (margin > 0)
                {
                    effectBleedEnabled = true;
                    displayRectBleed.Extend(margin);

                    // for 1 to 1 mode only enlarge render rect
                    if (scissorEnable)
                    {
                        scissorRect.Extend(margin);
                        // In scissor mode the rect is shifted up-left by the bleed and widened to
                        // at least the clipped machine size plus bleed on both sides; e.g. width
                        // 1920 with margin 16 gives at least 1952.
                        renderRect.Move(-margin, -margin);
                        renderRect.x1 = Math.Max(renderRect.x1,renderRect.x0 + machi.SizeX + 2 * margin);
                        renderRect.y1 = Math.Max(renderRect.y1,renderRect.y0 + machi.SizeY + 2 * margin);
                    }
                    else
                    {
                        renderRect.Extend(margin);
                    }
                }
            }

            displayAspectWithoutPixel = displayRect.SizeX / displayRect.SizeY;
            displayAspectWithPixel = displayAspectWithoutPixel * pixelAspect;

            // Render rect relative to the display rect; e.g. display 0..1000, render -16..1016
            // gives s.x = 1.032 and t.x = -0.016.
            margin.s.x = renderRect.SizeX / displayRect.SizeX;
            margin.s.y = renderRect.SizeY / displayRect.SizeY;
            margin.t.x = (renderRect.x0 - displayRect.x0) / displayRect.SizeX;
            margin.t.y = (renderRect.y0 - displayRect.y0) / displayRect.SizeY;

            // Notify only after every field is final, since listeners read the finished layout.
            Status = 3;
            iface.NotifyLayout(this);
        }

        public enum DynamicLayout
        {
            Off, // Render one to one, clip if necessary, adjust nothing
            Pos, // Render one to one, center when smaller then the cluster
            Size // Render one to one, above is pan, below position and clip
        }

        public bool IsFullLayer
        {
            get
            {
                // True only when the pixel display rect covers the whole cluster from the origin.
                return displayRectPx.x0 == 0 && displayRectPx.y0 == 0 &&
                    displayRectPx.SizeX == clusterSizeX && displayRectPx.SizeY == clusterSizeY;
            }
        }

        // Machine related Render rect (Position.0) (in pixels)
        public Rect GetMachineLocalRenderRect ()
		{
            Rect mrect = renderRect;
			mrect.Move (-machineRect.x0, -machineRect.y0);
			return mrect;
		}

        public static Viewport ToViewport(Rect rect)
        {
            return new Viewport()
            {
                X = rect.x0,
                Y = rect.y0,
                Width = rect.SizeX,
                Height = rect.SizeY
            };
        }

        /// <summary>
        /// Clips source to target and returns the overlap relative to the target's origin.
        /// newTargetRect gets the same overlap relative to the source origin.
        /// </summary>
        public static Rect AndNormalize(Rect sourceRect, Rect targetRect, out Rect newTargetRect)
        {
            var nr = sourceRect;
            nr.And(targetRect);
            newTargetRect = nr;

            nr.Move(-targetRect.x0, -targetRect.y0);
            newTargetRect.Move(-sourceRect.x0, -sourceRect.y0);

            return nr;
        }
    }
}

// ReSharper restore InconsistentNaming
