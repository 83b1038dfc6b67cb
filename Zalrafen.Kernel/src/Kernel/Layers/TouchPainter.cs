using System;
using System.Collections.Generic;

using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Sys;
using SlimDX;
using Matrix = SlimDX.Matrix;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;
using Viewport = Zalrafen.Kernel.Engine.Viewport;
using Blending = Zalrafen.Kernel.Engine.Blending;

namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// Paints with touches into a texture of the viewport's size, for a paint layer's root: each
    /// touch leaves brush stamps along its way (filled in every few pixels), drawn in the brush's
    /// colour or erasing; with fading, the stamps fade out from when they are drawn, when the
    /// touches end, or when the gesture is reset.
    /// </summary>
    public class TouchPainter
    {
        /// <summary>The node the painter paints for: it holds the texture painted into.</summary>
        public interface ITouchPainterParent
        {
            VResTextureDepthStencil Texture { get; set; }
            VRenderTargetSize TextureWidth { get; }
            VRenderTargetSize TextureHeight { get; }
        }

        /// <summary>When stamps start to fade: as they are drawn, once all touches end, or on a reset.</summary>
        public enum FadeStartType
        {
            Drawing = 0,
            Completing = 1,
            Resetting = 2
        }

        /// <summary>The round brush used without a brush texture (made as GestureOnScreenPaint's).</summary>
        public class BrushRG : IResourceGenerator
        {
            public static readonly BrushRG SINGLETON = new BrushRG();

            private BrushRG() { }

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                return GestureOnScreenPaint.BrushRG.SINGLETON.GenerateResource(creator, manager, reuse, parameterSet, device);
            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Video; } }

            public Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResTextureToken; } }
        }

        /// <summary>One brush imprint: position in 0..1 of the texture (y down), times in RendererUpTime.</summary>
        private struct Stamp
        {
            public float X, Y, Size;
            public double Created;
            public float Lifetime;
            public bool Eraser;
            public Color4 Color;
        }

        private const float FillInStep = 3f;

        private readonly ITouchPainterParent parent;
        private readonly GestureBase owner;
        private readonly Queue<Stamp> stamps = new Queue<Stamp>();
        private readonly Dictionary<string, Vector2> touches = new Dictionary<string, Vector2>();

        private VResTexture brush, roundBrush;
        private bool additive, eraser, fadeOut;
        private Color4 color;
        private float size, fadeTime;
        private FadeStartType fadeStart;
        private bool needsClear, repainted;

        public TouchPainter(ITouchPainterParent parent)
        {
            this.parent = parent;
            this.owner = (GestureBase)parent;
        }

        public bool IsGestureActive { get { return touches.Count > 0; } }

        /// <summary>Whether the texture was painted since this was last read.</summary>
        public bool TextureWasRepainted
        {
            get
            {
                bool r = repainted;
                repainted = false;
                return r;
            }
        }

        /// <summary>
        /// Takes the brush settings; <paramref name="size"/> is in percent of the paint area.
        /// Without a brush texture the round brush is made (soft-edged when additive).
        /// </summary>
        public void SetBrush(VRenderer renderer, VDevice device, VResTexture brushTexture, bool additive, bool eraser, Color4 color,
            float size, bool fadeOut, FadeStartType fadeStart, float fadeTime)
        {
            this.additive = additive;
            this.eraser = eraser;
            this.color = color;
            this.size = size / 100f;
            this.fadeOut = fadeOut;
            this.fadeStart = fadeStart;
            this.fadeTime = fadeTime;
            if (brushTexture == null)
                roundBrush = (VResTexture)renderer.ResourceManager.GetResource(owner, roundBrush,
                    BrushRG.SINGLETON, new GestureOnScreenPaint.BrushParameterSet(256, 256, additive, false), device);
            brush = brushTexture ?? roundBrush;
        }

        /// <summary>Drops the painting, or with fading on reset, starts its fade.</summary>
        public void Reset()
        {
            if (fadeOut && fadeStart == FadeStartType.Resetting)
            {
                StartFade();
                return;
            }
            stamps.Clear();
            needsClear = true;
        }

        /// <summary>
        /// The stamps still waiting start to fade now, each the later the later it was drawn, so a
        /// stroke vanishes from its start to its end.
        /// </summary>
        private void StartFade()
        {
            double oldest = double.MaxValue;
            foreach (var s in stamps)
                if (s.Lifetime == float.MaxValue && s.Created < oldest) oldest = s.Created;
            double elapsed = Math.Max(0.01, VRenderer.RendererUpTime - oldest);
            for (int n = stamps.Count; n > 0; n--)
            {
                var s = stamps.Dequeue();
                if (s.Lifetime == float.MaxValue)
                {
                    s.Lifetime = (float)((s.Created - oldest) / elapsed * fadeTime);
                    s.Created = VRenderer.RendererUpTime;
                }
                stamps.Enqueue(s);
            }
        }

        private void AddStamp(Vector2 at)
        {
            stamps.Enqueue(new Stamp
            {
                X = at.X,
                Y = at.Y,
                Size = size,
                Created = VRenderer.RendererUpTime,
                Lifetime = !fadeOut ? float.MaxValue : fadeStart == FadeStartType.Drawing ? fadeTime : float.MaxValue,
                Eraser = eraser,
                Color = color,
            });
        }

        /// <summary>Drops the faded stamps; true when the texture must be painted again.</summary>
        private bool Expire()
        {
            bool modified = false;
            if (fadeOut && (!IsGestureActive || fadeStart == FadeStartType.Drawing))
                while (stamps.Count > 0 && VRenderer.RendererUpTime - stamps.Peek().Created > stamps.Peek().Lifetime)
                {
                    stamps.Dequeue();
                    modified = true;
                }
            return modified || stamps.Count > 0 || needsClear;
        }

        /// <summary>The painter's node in the tree: the layer root's, which takes the touches and paints.</summary>
        internal class ABS : TouchLayerRootBase.ABS
        {
            private readonly TouchPainter painter;
            private System.Drawing.Size currentSize;
            private Viewport vpCalculation;
            private VResMesh resBrushRectangle;
            private VResTextureDepthStencil resPaintTexture;
            private GfxState spriteState;

            public ABS(TouchLayerRootBase root, TouchPainter painter) : base(root)
            {
                this.painter = painter;
            }

            /// <summary>Sizes the paint texture and the brush to the viewport.</summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                base.Validate2(renderer, device, manualBlocked);
                if (manualBlocked || (InvalidGroups & AbsGroup.Viewport) == 0) return;

                Viewport vpBase = device.RenderSetupBaseViewport;
                Viewport viewport = LayoutEngine.ToViewport(Viewport.Layoutengine.viewportV4);
                if (viewport.Width == 0 || viewport.Height == 0) viewport = vpBase;
                vpCalculation = MachineManager.LocalInternal[painter.owner.Site.PipeIndexPositive].GetVisualViewport(vpBase, viewport);
                currentSize = RenderTarget.RG.GetSize(painter.parent.TextureWidth, painter.parent.TextureHeight, vpBase, viewport);

                // The brush keeps a square footprint in pixels on a target of any aspect.
                float longer = Math.Max(currentSize.Width, currentSize.Height);
                resBrushRectangle = (VResMesh)renderer.ResourceManager.GetResource(painter.owner, resBrushRectangle,
                    GeoGenerator.RectangleRG.SINGLETON,
                    new GeoGenerator.RectanglePS(longer / currentSize.Width, longer / currentSize.Height, VAlignmentX.Center, VAlignmentY.Center, 1, 1),
                    device);
                resPaintTexture = (VResTextureDepthStencil)renderer.ResourceManager.GetResource(painter.owner, painter.parent.Texture,
                    RenderTarget.RG.SINGLETON,
                    new RenderTarget.PS(painter.owner.GetHashCode(), currentSize.Width, currentSize.Height, true,
                        VRenderTargetMultisampling.None, -1, PixelFormat.ARGB8, false, GammaEnum.Linear),
                    device);
                painter.parent.Texture = resPaintTexture;
                spriteState = new GfxState();
                painter.needsClear = true;
            }

            /// <summary>Paints the stamps into the texture when they changed (all again while they fade).</summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (painter.Expire() && resPaintTexture != null && resPaintTexture.IsValid)
                {
                    EngineApi.PauseRecording();
                    try
                    {
                        Paint(device);
                    }
                    finally
                    {
                        EngineApi.ResumeRecording();
                    }
                    painter.repainted = true;
                    painter.owner.Invalidate(BGroup.Z);
                }
                return base.Setup(renderer, device, context);
            }

            private void Paint(VDevice device)
            {
                var tp = new TargetPara(currentSize.Width, currentSize.Height, 0, 0, resPaintTexture.RenderTarget.Handle, TextureHandle.Null);
                // Fading stamps are drawn again on a cleared target each frame; otherwise they are
                // baked into the texture once and dropped.
                if (painter.fadeOut || painter.needsClear) tp.Flags |= TargetFlag.Clear;
                painter.needsClear = false;

                Matrix projection = Matrix.OrthoRH(1f, 1f, 1f, 10000.0f);
                Matrix view = Matrix.LookAtRH(new Vector3(0, 0, 30), new Vector3(0, 0, 0), new Vector3(0, 1, 0));
                spriteState.SetCs2Ss(ref projection);
                spriteState.SetWs2Cs(ref view);
                spriteState.SetStageAlphaOp(0, LegacyTextureOp.Multiply);
                spriteState.BlendEnable = true;
                spriteState.BlendSeparate = true;
                spriteState.LightEnable = true;

                EngineApi.BeginTarget(ref tp);
                if (painter.brush?.Texture != null && resBrushRectangle != null && resBrushRectangle.IsValid)
                {
                    spriteState.SetTexture(0, painter.brush.Texture.Handle);
                    float alphaScale = painter.additive ? 0.5f : 1f;
                    foreach (var s in painter.stamps)
                    {
                        float age = painter.fadeOut && s.Lifetime != float.MaxValue
                            ? (float)((VRenderer.RendererUpTime - s.Created) / s.Lifetime) : 0f;
                        spriteState.MtrlEmissive = new Engine.Vector3(s.Color.Red, s.Color.Green, s.Color.Blue);
                        spriteState.MtrlAlpha = alphaScale * (1f - age * age * age);
                        spriteState.BlendColor = s.Eraser ? (painter.additive ? Blending.Add : Blending.Alpha) : (painter.additive ? Blending.Add_Mtrl : Blending.Alpha_Mtrl);
                        spriteState.BlendAlpha = s.Eraser ? Blending.Alpha : (painter.additive ? Blending.Add_Mtrl : Blending.AlphaSrcA);

                        // The stamp's 0..1 position (y down) in the unit square centred at the origin.
                        Matrix ms2ws = Matrix.Scaling(s.Size, s.Size, s.Size);
                        ms2ws.M41 = s.X - 0.5f;
                        ms2ws.M42 = 0.5f - s.Y;
                        spriteState.SetMs2Ws(ref ms2ws);
                        spriteState.Set();
                        resBrushRectangle.DrawSubset(0, spriteState.RequiredVertexFormat, 0);
                    }
                }
                EngineApi.EndTarget();
                device.VRS.RenderTarget.ApplyForced();
                device.VRS.Viewport.ApplyForced();
                if (!painter.fadeOut) painter.stamps.Clear();
            }

            /// <summary>Where a touch is, in 0..1 of the texture (y down).</summary>
            private Vector2 ToTexture(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                Vector2 mapped = MachineManager.LocalInternal[painter.owner.Site.PipeIndexPositive]
                    .RenderSetup.MapClusterInPointToMachineInPoint(teEntry.X, teEntry.Y);
                Viewport vpBase = renderer.Device.RenderSetupBaseViewport;
                return new Vector2(
                    (mapped.X * vpBase.Width - vpCalculation.X) / vpCalculation.Width,
                    (mapped.Y * vpBase.Height - vpCalculation.Y) / vpCalculation.Height);
            }

            public override bool HasBoundTouch(Touch touch)
            {
                return painter.touches.ContainsKey(touch.ID);
            }

            public override void ReleaseAllTouches()
            {
                painter.touches.Clear();
                painter.owner.IsGestureProcessing = false;
                base.ReleaseAllTouches();
            }

            protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                if (!painter.touches.ContainsKey(teEntry.Touch.ID))
                {
                    Vector2 at = ToTexture(renderer, teEntry);
                    painter.owner.IsGestureProcessing = true;
                    painter.AddStamp(at);
                    painter.touches.Add(teEntry.Touch.ID, at);
                }
                base.TouchHasBegun(renderer, teEntry);
            }

            /// <summary>Fills the way since the last position with a stamp every few pixels.</summary>
            protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                if (painter.touches.TryGetValue(teEntry.Touch.ID, out Vector2 last))
                {
                    Vector2 at = ToTexture(renderer, teEntry);
                    float distance = Vector2.Distance(new Vector2(at.X * vpCalculation.Width, at.Y * vpCalculation.Height),
                        new Vector2(last.X * vpCalculation.Width, last.Y * vpCalculation.Height));
                    if (distance >= FillInStep)
                    {
                        int steps = (int)Math.Ceiling(distance / FillInStep);
                        for (int n = 1; n <= steps; n++)
                            painter.AddStamp(last + (at - last) * n / steps);
                        painter.touches[teEntry.Touch.ID] = at;
                    }
                }
                base.TouchHasMoved(renderer, teEntry);
            }

            protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                if (painter.touches.Remove(teEntry.Touch.ID) && painter.touches.Count == 0)
                {
                    if (painter.fadeOut && painter.fadeStart == FadeStartType.Completing) painter.StartFade();
                    painter.owner.IsGestureProcessing = false;
                }
                base.TouchHasEnded(renderer, teEntry, isCanceled);
            }
        }
    }
}
