/*
 * Lets touches paint brush stamps into an offscreen render target that other components can bind
 * as a texture. The touch handlers in the nested ABS node record each tracked touch and queue
 * Particle stamps, filling in stamps along each move. ValidateComponent2 snapshots the properties
 * into Cached* fields, drops expired stamps and raises repaint flags. ABS.Setup consumes those
 * flags by redrawing the target from the queue. ABS.Validate2 sizes the target and brush quad and
 * publishes the target through UpdateTexture. FadeStartType decides whether a stamp's lifetime is
 * fixed when it is created or assigned later by UpdateParticleLifetimeToFadeOut.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.Tools.PerfMon;
using Zalrafen.Kernel.Input;
using Color = System.Drawing.Color;
using Math = System.Math;
using Engine = Zalrafen.Kernel.Engine;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;
using Matrix = SlimDX.Matrix;
using System.Collections.Generic;
using Zalrafen.Kernel.Layers;
using SlimDX;
using System.Collections;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Tracked touches are kept in activeTouchLastPosition, keyed by touch ID, and stamps are kept
    /// in the particles queue in creation order. The touch handlers and the drawing code read the
    /// Cached* snapshots taken in ValidateComponent2 group A, not the live properties, so a
    /// property change takes effect only after that validation.
    /// </summary>
    [MetaData]
    public class GestureOnScreenPaint
        : GestureBase,
            IValueGenerator,
            IGlobalComponent,
            IBBSumBlocker,
            IManagedCategories,
            IDoNotOptimize
    {
        #region Fields

        /// <summary>
        /// Pixel step used by the small-move check in TouchHasMoved. The fill-in loop there divides
        /// by the literal 3.0f instead, so changing this constant alone moves the threshold but not
        /// the stamp spacing.
        /// </summary>
        private const float BRUSH_FILL_IN_STEP_SIZE = 3f;

        protected VResourceProperty _BrushTexture;
        protected VSingle _BrushSize;
        private VColor _BrushColor;
        protected VBoolean _BrushEraser;
        protected VBoolean _BrushAdditive;
        protected VBoolean _BehaviorFadeOut;
        protected VInt32 _BehaviorFadeStart;
        protected VSingle _BehaviorFadeTime;
        protected VBoolean _BehaviorScreenAligned;
        protected VInt32 _TextureWidth;
        protected VInt32 _TextureHeight;
        /// <summary>
        /// Output paint target, typed as VResTextureDepthStencil. UpdateTexture sets it, and it
        /// sits only in group z, apart from the A|Z input properties.
        /// </summary>
        protected VResourceProperty _Texture;

        /// <summary>
        /// Last normalized position (0..1, y down) of each owned touch, keyed by ID. Having a key
        /// here is what makes a touch count as bound by this gesture, and the entry count drives
        /// IsGestureActive.
        /// </summary>
        private Dictionary<string, Vector2> activeTouchLastPosition;

        #endregion
        #region Properties

        [VBindable(Substitutable = true)]
        [VCategory("Brush")]
        [Sort(1)]
        public VResTexture BrushTexture
        {
            get => ((VResTexture)this._BrushTexture.Value);
            set => this._BrushTexture.SetValue(value);
        }

        /// <summary>
        /// Percentage of the target's unit width. ValidateComponent2 divides it by 10 and each new
        /// particle divides by another 100, so the default 25 becomes a scale of 0.025 on the brush
        /// rectangle.
        /// </summary>
        [VBindable(Substitutable = true)]
        [VCategory("Brush")]
        [Sort(2)]
        [MinMax(0f, 100f)]
        [DefaultValue(25f)]
        [Percentage]
        public float BrushSize
        {
            get => this._BrushSize.Value;
            set => this._BrushSize.SetValue(value);
        }

        /// <summary>
        /// Starts at 2.5, the default size 25 after the divide by 10, so stamps made before the
        /// first group-A validation still get the default size.
        /// </summary>
        private float CachedBrushSize = 2.5f;

        [VBindable]
        [VCategory("Brush")]
        [DefaultValue(typeof(Color), "#ff0000")]
        [WithAlpha(false)]
        [Sort(3)]
        public Color BrushColor
        {
            get => this._BrushColor.Value;
            set => this._BrushColor.SetValue(value);
        }

        [VCategory("Brush")]
        [DefaultValue(false)]
        [Sort(4)]
        public bool BrushEraser
        {
            get => this._BrushEraser.Value;
            set => this._BrushEraser.SetValue(value);
        }
        /// <summary>
        /// Snapshot of BrushEraser that is copied into every new particle, so stamps already queued
        /// keep their mode if the property changes during a stroke.
        /// </summary>
        private bool CachedBrushIsEraser { get; set; }

        [VCategory("Brush")]
        [DefaultValue(true)]
        [Sort(5)]
        public bool BrushAdditive
        {
            get => this._BrushAdditive.Value;
            set => this._BrushAdditive.SetValue(value);
        }

        [VCategory("Behavior")]
        [DefaultValue(false)]
        [Sort(2)]
        public bool BehaviorFadeOut
        {
            get => this._BehaviorFadeOut.Value;
            set => this._BehaviorFadeOut.SetValue(value);
        }

        /// <summary>
        /// Snapshot of BehaviorFadeOut. When true, the target is cleared and redrawn from all
        /// surviving particles on each repaint. When false, new particles are drawn once over the
        /// kept contents and the queue is then emptied.
        /// </summary>
        private bool CachedUseParticles = true;

        [VCategory("Behavior")]
        [DefaultValue(FadeStartType.Drawing)]
        [Sort(3)]
        public FadeStartType BehaviorFadeStart
        {
            get => (FadeStartType)this._BehaviorFadeStart.Value;
            set => this._BehaviorFadeStart.SetValue((int)value);
        }

        /// <summary>
        /// Seconds. In Drawing mode this becomes each particle's lifetime directly. In the other
        /// modes it is the longest lifetime handed out by UpdateParticleLifetimeToFadeOut.
        /// </summary>
        [VCategory("Behavior")]
        [Sort(4)]
        [MinMax(0.1f, 100f)]
        [DefaultValue(3.0f)]
        [Unit("s")]
        public float BehaviorFadeTime
        {
            get => this._BehaviorFadeTime.Value;
            set => this._BehaviorFadeTime.SetValue(value);
        }

        [VCategory("Behavior")]
        [Sort(5)]
        [DefaultValue(true)]
        public bool BehaviorScreenAligned
        {
            get => this._BehaviorScreenAligned.Value;
            set => this._BehaviorScreenAligned.SetValue(value);
        }
        private bool CachedScreenAligned { get; set; }
        /// <summary>
        /// Raised by ValidateComponent2 while particles exist or were just removed, and by a reset;
        /// ABS.Setup redraws the target and lowers it.
        /// </summary>
        private bool TextureRequiresRepaint { get; set; }
        /// <summary>
        /// Raised by DrawPaintTexture and consumed by ValidateComponent2, which then adds BGroup.z.
        /// Downstream users are therefore signalled only after a draw has really happened.
        /// </summary>
        private bool TextureWasRepainted { get; set; }
        /// <summary>
        /// Forces a cleared target on the next draw even in non-fade mode, where the target
        /// otherwise keeps what was painted before.
        /// </summary>
        private bool TextureNeedsReset { get; set; }

        /// <summary>
        /// Size mode for the paint target. ABS.Validate2 turns the width and height modes into
        /// pixels through RenderTarget.RG.GetSize against the current viewports.
        /// </summary>
        [VBindable]
        [VCategory("Texture")]
        [DefaultValue(VRenderTargetSize.Screen)]
        [Sort(1)]
        public VRenderTargetSize TextureWidth
        {
            get => (VRenderTargetSize)this._TextureWidth.Value;
            set => this._TextureWidth.SetValue((int)value);
        }

        [VBindable]
        [VCategory("Texture")]
        [DefaultValue(VRenderTargetSize.Screen)]
        [Sort(2)]
        public VRenderTargetSize TextureHeight
        {
            get => (VRenderTargetSize)this._TextureHeight.Value;
            set => this._TextureHeight.SetValue((int)value);
        }

        /// <summary>
        /// Read-only output holding whatever UpdateTexture last stored, renamed "Texture" there.
        /// </summary>
        [VCategory("Texture")]
        [VBindable(VBindableSupport.Source)]
        public VResTexture Texture => ((VResTexture)this._Texture.Value);

        /// <summary>
        /// True while at least one touch is tracked. ReleaseAllTouches and the last TouchHasEnded
        /// make it false, which also lets ValidateComponent2 expire stamps in the Completing and
        /// Resetting modes.
        /// </summary>
        public override bool IsGestureActive
        {
            get => activeTouchLastPosition.Count > 0;
        }

        #endregion
        #region Resources

        /// <summary>
        /// Group-A snapshots read during drawing and touch handling. CachedBrushTextureResource is
        /// either the user's brush texture or a generated 256×256 disc.
        /// </summary>
        private bool CachedBrushAdditive;
        private FadeStartType CachedFadeTiming;
        private float CachedFadeTime;
        private Color4 CachedBrushColor;
        private VResTexture CachedBrushTextureResource;

        #endregion
        #region Constructor

        /// <summary>
        /// Every input property is created in groups A and Z, while the output texture is in z
        /// only. The particle queue is given an initial capacity of 1000, which is not a limit.
        /// </summary>
        public GestureOnScreenPaint(VSite site, string name)
            : base(site, name)
        {
            this._BrushTexture = new VResourceProperty(BGroup.A | BGroup.Z, this, typeof(VResTexture));
            this._BrushSize = new VSingle(BGroup.A | BGroup.Z, this, 25f);
            this._BrushColor = new VColor(BGroup.A | BGroup.Z, this, Color.FromArgb(255, 255, 0, 0));
            this._BrushAdditive = new VBoolean(BGroup.A | BGroup.Z, this, true);
            this._BrushEraser = new VBoolean(BGroup.A | BGroup.Z, this, false);

            this._BehaviorFadeOut = new VBoolean(BGroup.A | BGroup.Z, this, false);
            this._BehaviorFadeStart = new VInt32(BGroup.A | BGroup.Z, this, (int)FadeStartType.Drawing);
            this._BehaviorFadeTime = new VSingle(BGroup.A | BGroup.Z, this, 3f);
            this._BehaviorScreenAligned = new VBoolean(BGroup.A | BGroup.Z, this, true);

            this._TextureWidth = new VInt32(BGroup.A | BGroup.Z, this, (int)VRenderTargetSize.Screen);
            this._TextureHeight = new VInt32(BGroup.A | BGroup.Z, this, (int)VRenderTargetSize.Screen);
            this._Texture = new VResourceProperty(BGroup.z, this, typeof(VResTextureDepthStencil));

            this._BrushSize.Favored = true;
            this._BrushColor.Favored = true;
            this._BrushAdditive.Favored = true;
            this._BrushEraser.Favored = true;

            this._BehaviorFadeOut.Favored = true;
            this._BehaviorFadeStart.Favored = true;
            this._BehaviorFadeTime.Favored = true;
            this._BehaviorScreenAligned.Favored = true;
            this._Texture.Favored = true;

            this.particles = new Queue<Particle>(1000);
            this.activeTouchLastPosition = new Dictionary<string, Vector2>();
        }

        #endregion
        #region Serialization

        /// <summary>
        /// Writes version 2, then the properties in a fixed order that Deserialize reads back one
        /// for one. BrushEraser is written last, so any new property has to go in the same place in
        /// both methods.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);

            serializer.Write(_BrushTexture);
            serializer.Write(_BrushSize);
            serializer.Write(_BrushColor);
            serializer.Write(_BrushAdditive);
            serializer.Write(_BehaviorFadeOut);
            serializer.Write(_BehaviorFadeStart);
            serializer.Write(_BehaviorFadeTime);
            serializer.Write(_BehaviorScreenAligned);
            serializer.Write(_TextureWidth);
            serializer.Write(_TextureHeight);
            serializer.Write(_Texture);
            serializer.Write(_BrushEraser);
        }

        /// <summary>
        /// Reads the properties in exactly the order Serialize wrote them; each cast depends on
        /// that order.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);

            this._BrushTexture = (VResourceProperty)deserializer.ReadObject();
            this._BrushSize = (VSingle)deserializer.ReadObject();
            this._BrushColor = (VColor)deserializer.ReadObject();
            this._BrushAdditive = (VBoolean)deserializer.ReadObject();
            this._BehaviorFadeOut = (VBoolean)deserializer.ReadObject();
            this._BehaviorFadeStart = (VInt32)deserializer.ReadObject();
            this._BehaviorFadeTime = (VSingle)deserializer.ReadObject();
            this._BehaviorScreenAligned = (VBoolean)deserializer.ReadObject();
            this._TextureWidth = (VInt32)deserializer.ReadObject();
            this._TextureHeight = (VInt32)deserializer.ReadObject();
            this._Texture = (VResourceProperty)deserializer.ReadObject();
            this._BrushEraser = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// The particle queue and the tracked-touch map are not written to the stream, so they are
        /// rebuilt empty and a loaded component starts with no strokes.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            this.particles = new Queue<Particle>(1000);
            this.activeTouchLastPosition = new Dictionary<string, Vector2>();
        }

        #endregion
        #region Validation

        /// <summary>
        /// Group A refreshes the snapshots and the brush resource. Group Z ages the particle queue
        /// and decides whether the output texture changed. Both then go on to the base validation
        /// with any z bit added here.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Example: BrushSize 25 becomes 2.5 here, and 0.025 when a particle is created.
                CachedBrushSize = this._BrushSize.Value / 10f;
                CachedBrushColor = new Color4(this._BrushColor.Value);
                CachedBrushAdditive = this._BrushAdditive.Value;
                CachedBrushIsEraser = this._BrushEraser.Value;
                CachedUseParticles = this._BehaviorFadeOut.Value;
                CachedScreenAligned = this._BehaviorScreenAligned.Value;
                CachedFadeTiming = (FadeStartType)this._BehaviorFadeStart.Value;
                CachedFadeTime = this._BehaviorFadeTime.Value;

                // When no brush texture is set, a 256×256 disc is generated; BrushAdditive chooses
                // the soft falloff shape over the hard disc. Passing the current resource lets the
                // resource manager regenerate into it.
                VResTexture brushTexture = this._BrushTexture.Value as VResTexture;
                if (brushTexture == null)
                {
                    CachedBrushTextureResource = (VResTexture)renderer.ResourceManager.GetResource(
                        this,
                        CachedBrushTextureResource,
                        GestureOnScreenPaint.BrushRG.SINGLETON,
                        new BrushParameterSet(256, 256, this._BrushAdditive.Value, false),
                        device);
                }
                else
                {
                    CachedBrushTextureResource = brushTexture;
                }

                // The brush rectangle and target size are built in the ABS node's Viewport group,
                // so a brush change makes Validate2 rebuild them.
                if (this.absNodes != null)
                {
                    this.absNodes.Invalidate(AbsGroup.Viewport);
                }
            }
            if ((groups & BGroup.Z) != 0)
            {
                bool modified = false;

                // Stamps expire only while no touch is held, or at any time in Drawing mode, where
                // lifetimes are fixed at creation. The loop stops at the first head stamp that has
                // not expired, so an expired stamp behind it waits. Stamps still holding
                // float.MaxValue are not removed.
                if (!IsGestureActive || CachedFadeTiming == FadeStartType.Drawing)
                {
                    while (this.particles.Count > 0
                          && VRenderer.RendererUpTime - this.particles.Peek().creationFrame > this.particles.Peek().lifetime)
                    {
                        this.particles.Dequeue();
                        modified = true;
                    }
                }

                // Any remaining stamp requests a repaint on every validation, because its faded
                // alpha depends on the current time. The modified flag covers the case where the
                // last stamp was just removed and the target must be redrawn without it.
                if (this.particles.Count > 0 || modified)
                {
                    this.TextureRequiresRepaint = true;

                    // At least one repaint has been performed
                    // so a modified texture can be sent to the next stage of the pipeline
                    if (this.TextureWasRepainted)
                    {
                        // The flag is lowered as the z bit is raised, so each completed draw is
                        // announced once.
                        this.TextureWasRepainted = false;
                        groups |= BGroup.z;
                    }
                }

                // The texture resource was replaced by UpdateTexture()
                if (this.texResourceUpdate)
                {
                    // This becomes true whenever ABS.Validate2 rebuilds the target and hands it
                    // over through UpdateTexture.
                    this.texResourceUpdate = false;
                    groups |= BGroup.z;
                }

            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Raised by UpdateTexture and lowered in ValidateComponent2 when it raises BGroup.z.
        /// </summary>
        private bool texResourceUpdate = false;
        /// <summary>
        /// A null resource is ignored, so if the render target could not be obtained, the
        /// previously published texture stays in place.
        /// </summary>
        internal void UpdateTexture(VResTexture vRes)
        {
            if (vRes != null)
            {
                vRes.Name = "Texture";
                this._Texture.Value = vRes;
                this.texResourceUpdate = true;
            }
        }

        #endregion
        #region Particle Handling

        /// <summary>
        /// One brush stamp in normalized target coordinates (0..1, y down). creationFrame and
        /// lifetime are in VRenderer.RendererUpTime units, and a lifetime of float.MaxValue means
        /// the fade has not been started yet.
        /// </summary>
        private struct Particle
        {
            public float screenPositionX;
            public float screenPositionY;

            public double creationFrame;
            public float lifetime;

            public float size;

            public bool isEraser;

            private Color3 _color;
            public Color3 Color
            {
                get => _color;
                set
                {
                    // If any channel is below 0.05, all three channels are remapped to
                    // v*0.95+0.05. Pure red (1,0,0) becomes (1, 0.05, 0.05), and a colour with
                    // every channel at or above 0.05 is stored unchanged.
                    if (value.Red < 0.05f
                        || value.Green < 0.05f
                        || value.Blue < 0.05f)
                    {
                        _color.Red = value.Red * 0.95f + 0.05f;
                        _color.Green = value.Green * 0.95f + 0.05f;
                        _color.Blue = value.Blue * 0.95f + 0.05f;
                    }
                    else
                    {
                        _color.Red = value.Red;
                        _color.Green = value.Green;
                        _color.Blue = value.Blue;
                    }
                }
            }
        }

        /// <summary>
        /// FIFO in creation order, so Peek returns the oldest stamp. The touch handlers enqueue,
        /// ValidateComponent2 dequeues expired stamps, and DrawParticlesToPaintTexture enumerates
        /// the queue, clearing it in non-fade mode.
        /// </summary>
        Queue<Particle> particles;

        /// <summary>
        /// With Resetting timing and fade-out on, the pending stamps start fading gradually.
        /// Otherwise every stamp is expired at once and the target is flagged to be cleared.
        /// </summary>
        protected override void OnGestureReset()
        {
            if (this.CachedFadeTiming == FadeStartType.Resetting
                && this._BehaviorFadeOut.Value)
            {
                this.UpdateParticleLifetimeToFadeOut();
            }
            else
            {
                // Dequeuing and re-enqueuing Count times rotates the queue exactly once, keeping
                // the order while each struct copy gets lifetime 0. ValidateComponent2 drops these
                // stamps once no touch is held or in Drawing mode, and the draw shows them at
                // alpha 0 until then.
                for (int i = 0; i < this.particles.Count; i++)
                {
                    Particle p = this.particles.Dequeue();
                    p.lifetime = 0f;
                    this.particles.Enqueue(p);
                }

                this.TextureRequiresRepaint = true;
                this.TextureNeedsReset = true;
            }
        }

        /// <summary>
        /// Starts the fade for stamps still at float.MaxValue, scaling their lifetimes by age so a
        /// stroke vanishes in drawing order. Each one restarts its clock now. Example: oldest at 10
        /// s, now 14 s, fade 3 s; a stamp made at 12 s gets (2/4)*3 = 1.5 s, the oldest gets 0 s
        /// and one made at 14 s gets 3 s. If no stamp is pending, nothing changes.
        /// </summary>
        private void UpdateParticleLifetimeToFadeOut()
        {
            double oldestParticleCreationTime = double.MaxValue;
            foreach (Particle p in this.particles)
            {
                if (p.lifetime == float.MaxValue && p.creationFrame < oldestParticleCreationTime)
                {
                    oldestParticleCreationTime = p.creationFrame;
                }
            }

            // The 0.01 floor keeps the division finite when the oldest pending stamp was made at
            // the current time.
            double timeElapsed = Math.Max(
                0.01,
                VRenderer.RendererUpTime - oldestParticleCreationTime);

            for (int i = 0; i < this.particles.Count; i++)
            {
                Particle p = this.particles.Dequeue();
                if (p.lifetime == float.MaxValue)
                {
                    // Stamps that already have a finite lifetime skip this branch and keep their
                    // original clock.
                    p.lifetime = (float)((p.creationFrame - oldestParticleCreationTime) / timeElapsed * CachedFadeTime);
                    p.creationFrame = VRenderer.RendererUpTime;
                }
                this.particles.Enqueue(p);
            }
        }

        #endregion
        #region Brush Resource

        /// <summary>
        /// Key for the generated brush. GetResourcePSName includes every field, so brushes that
        /// differ in size, falloff or premultiplication are kept as separate resources.
        /// </summary>
        public struct BrushParameterSet : IResourcePSName
        {
            public int Width;
            public int Height;
            public bool FallOff;
            public bool Premultiplied;

            public BrushParameterSet(int width, int height, bool fallOff, bool premultiplied = false)
            {
                this.Width = width;
                this.Height = height;
                this.FallOff = fallOff;
                this.Premultiplied = premultiplied;
            }

            public override string ToString() => "BrushPS GestureOnScreenPaint: Size " + this.Width + "x" + this.Height;

            public string GetResourcePSName()
            {
                return $"GestureOnScreenPaint {this.Width} x {this.Height} falloff {this.FallOff} premultiplied {this.Premultiplied}";
            }
        }
        public class BrushRG : IResourceGenerator
        {
            public static readonly BrushRG SINGLETON = new BrushRG();

            private BrushRG()
            {
            }

            /// <summary>
            /// Builds a round brush in memory and uploads it as an ARGB8 texture without mipmaps.
            /// The result is written into the reused resource when one is passed, and a new
            /// resource is created otherwise.
            /// </summary>
            public unsafe VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                BrushParameterSet ps = (BrushParameterSet)parameterSet;

                uint height = (uint)ps.Height;
                uint width = (uint)ps.Width;

                uint[] values = new uint[height * width];

                int iValue = 0;
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Value = 1 − (u² + v²), with u and v running from −1 to 1 across the
                        // texture. The centre is about 1, the inscribed circle is 0 and the
                        // corners are −1. For example, u=0.6 and v=0 give 0.64.
                        float Value = 1f - ((2f * y / (height - 1) - 1f) * (2f * y / (height - 1) - 1f) +
                                            (2f * x / (width - 1) - 1f) * (2f * x / (width - 1) - 1f));

                        // The falloff shape clamps negatives to 0 and keeps the quadratic ramp,
                        // giving a soft edge. Otherwise every pixel inside the circle becomes 1
                        // and every pixel outside becomes 0, giving a hard disc.
                        if (ps.FallOff)
                        {
                            Value = Math.Max(0f, Value * 1.0f);
                        }
                        else
                        {
                            if (Value < 0f)
                            {
                                Value = 0f;
                            }
                            else
                            {
                                Value = 1f;
                            }
                        }

                        // Example: Value 0.64 gives pixel value 163 (0.64*255 = 163.2, truncated).
                        uint pixelValue = (uint)(Value * 255);

                        // The premultiplied form repeats the value in all four bytes. The plain
                        // form is white with the value as alpha, so the brush shape lives only in
                        // the alpha channel.
                        values[iValue++] = ps.Premultiplied
                            ? (pixelValue << 24) | (pixelValue << 16) | (pixelValue << 8) | pixelValue
                            : 0xffffff + (pixelValue << 24);
                    }
                }


                // The loops write y fastest, so height serves as the row length for SizeX and the
                // pitch. For the square default brush both readings give the same image.
                var p = new Engine.CreateTextureExPara();
                p.SizeX = height;
                p.SizeY = width;
                p.SourcePitch = height * 4;
                p.DestFormat = Engine.PixelFormat.ARGB8;
                p.DestMipmaps = 0;
                p.Gamma = Engine.GammaEnum.Linear;


                Engine.TextureHandle handle = Engine.TextureHandle.Null;
                // fixed pins the managed array so its address can be handed to the engine while
                // the texture is created from the raw pixels.
                fixed (void* ptr = values)
                {
                    handle = Engine.EngineApi.CreateTextureEx(ref p, (IntPtr)ptr, height * 4 * width);
                }

                // Updating the existing resource in place keeps references to it valid after
                // regeneration, for example after a device reset.
                if (reuse != null)
                {
                    ((VResTexture)reuse).SetTexture(new VTexture(handle), global::SR.Touch_ScreenPaint_DefaultBrush, ps.Width, ps.Height);

                    return reuse;
                }

                return new VResTexture(manager, device, new VTexture(handle), global::SR.Touch_ScreenPaint_DefaultBrush, ps.Width, ps.Height);
            }

            /// <summary>
            /// The brush texture is allocated from the video memory pool.
            /// </summary>
            public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
            {
                get { return Zalrafen.Kernel.Gfx.MemoryPools.Video; }
            }

            public Token PerformanceToken
            {
                get { return Zalrafen.Kernel.Gfx.VResourceManager.VResTextureToken; }
            }
        }

        #endregion
        #region Absolute

        /// <summary>
        /// The returned node does all viewport, drawing and touch work, reading and writing this
        /// component's fields directly.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode() => new ABS(this);

        /// <summary>
        /// Per-node rendering and input. Validate2 sizes the target and brush quad, and Setup
        /// repaints the target when flagged. Restore composites the target over the screen in
        /// screen-aligned mode. The touch overrides turn touches into particles.
        /// </summary>
        protected class ABS : GestureBase.ABS,
        IAbsViewport
        {
            private GestureOnScreenPaint gestureOnScreenPaint;

            /// <summary>
            /// The camera sits at z=30 looking at the origin with a 1×1 orthographic volume, so
            /// world x and y from −0.5 to 0.5 cover the whole target. DrawPaintTexture builds the
            /// same matrices itself.
            /// </summary>
            protected static Matrix worldM = MatrixEx.Identity;
            protected static Matrix viewM = Matrix.LookAtRH(
                new Vector3(0, 0, 30),
                new Vector3(0, 0, 0),
                new Vector3(0, 1, 0));
            /// <summary>
            /// Replaced by an off-centre projection in SetupRenderScreenAlignedRect before each
            /// composite.
            /// </summary>
            protected Matrix projM = Matrix.OrthoRH(1f, 1f, 1f, 10000.0f);


            /// <summary>
            /// Pixel size of the paint target from the last viewport validation. Used for the
            /// target's size and for DrawPaintTexture's target parameters.
            /// </summary>
            private System.Drawing.Size currentSize;

            private VResMesh resScreenAlignedRect;
            private VResMesh resBrushRectangle;
            private VResTextureDepthStencil resPaintTexture;
            private VTexture renderTargetSurface;
            private GfxState spriteState;
            /// <summary>
            /// Saved in SetupRenderScreenAlignedRect and written back in
            /// RestoreRenderScreenAlignedRect, so those two calls must come in pairs.
            /// </summary>
            private bool oldFrustumCullEnable;

            public ABS(GestureOnScreenPaint gestureOnScreenPaint)
                : base(gestureOnScreenPaint)
            {
                this.gestureOnScreenPaint = gestureOnScreenPaint;
            }

            /// <summary>
            /// Runs only when both viewport group bits are invalid and validation isn't blocked. It
            /// recomputes the viewports, the target size and a brush quad whose aspect keeps the
            /// stamp round in pixels, then fetches the meshes and target and publishes the target.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked
                    && (this.InvalidGroups & AbsGroup.InactiveViewport) != 0
                    && (this.InvalidGroups & AbsGroup.Viewport) != 0)
                {
                    Engine.Viewport VPbase = device.RenderSetupBaseViewport;

                    Engine.Viewport viewportResource = Viewport.GetViewport(device, false);
                    LayoutEngine layoutengine = Viewport.Layoutengine;
                    Engine.Viewport viewport = LayoutEngine.ToViewport(layoutengine.viewportV4);
                    // vpCalculation is the visible area used to normalize screen-aligned touches
                    // and to compute the half-pixel offset of the composite.
                    this.vpCalculation = MachineManager.LocalInternal[this.gestureOnScreenPaint.Site.PipeIndexPositive].GetVisualViewport(VPbase, viewport);

                    this.vpRendering = viewportResource;
                    // With a V4 layout whose render rect differs from the viewport in both
                    // dimensions, the composite viewport is the visible area shifted by the
                    // machine-local render rect origin.
                    if (layoutengine.isV4Viewport && layoutengine.renderRect.SizeX != viewport.Width && layoutengine.renderRect.SizeY != viewport.Height)
                    {
                        this.vpRendering = vpCalculation;
                        Engine.Rect result = layoutengine.GetMachineLocalRenderRect();
                        this.vpRendering.X = vpCalculation.X - result.x0;
                        this.vpRendering.Y = vpCalculation.Y - result.y0;
                    }

                    // An empty layout viewport falls back to the base viewport before sizing the
                    // target.
                    if (viewport.Width == 0 || viewport.Height == 0)
                    {
                        viewport = VPbase;
                    }

                    this.currentSize = RenderTarget.RG.GetSize(
                        (VRenderTargetSize)this.gestureOnScreenPaint._TextureWidth.Value,
                        (VRenderTargetSize)this.gestureOnScreenPaint._TextureHeight.Value,
                        VPbase, viewport);

                    // Example: a 1920×1080 target gives sX = 1 and sY ≈ 1.778. A 1×1.778 quad in a
                    // 1×1 projection covers 1920×1920 target pixels, which is square.
                    float sX = Math.Max(this.currentSize.Width, this.currentSize.Height) / (float)this.currentSize.Width;
                    float sY = Math.Max(this.currentSize.Width, this.currentSize.Height) / (float)this.currentSize.Height;

                    // We force the aspect ratio of the brush texture to be mapped 1:1 on the screen,
                    // which means that the size of the brush can map to different sizes in world space,
                    // depending on whether the screen space is in landscape or portrait ratio.
                    float sScr = Math.Max(
                        device.RenderSetupClusterViewport.Width,
                        device.RenderSetupClusterViewport.Height
                        ) / (float)device.RenderSetupClusterViewport.Width;
                    float sScrInv = Math.Max(
                        device.RenderSetupClusterViewport.Width,
                        device.RenderSetupClusterViewport.Height
                        ) / (float)device.RenderSetupClusterViewport.Height;

                    float texScaleX = 1;
                    float texScaleY = 1;
                    {
                        // Setup aspect ratios between the texture buffer
                        if (MachineManager.LocalInternal[this.gestureOnScreenPaint.Site.PipeIndexPositive].RenderSetupMode != VRenderSetupMode.ViewportMask)
                        {
                            texScaleX = (float)device.RenderSetupClusterViewport.Width / (float)this.currentSize.Width;
                            texScaleY = (float)device.RenderSetupClusterViewport.Height / (float)this.currentSize.Height;
                        }
                        else
                        {
                            texScaleX = (float)device.RenderSetupBaseViewport.Width / (float)this.currentSize.Width;
                            texScaleY = (float)device.RenderSetupBaseViewport.Height / (float)this.currentSize.Height;
                        }
                    }

                    // When the cluster viewport's shape differs from the target's (landscape
                    // cluster with a portrait target, or the reverse), both factors are scaled by
                    // the cluster's aspect. This keeps the brush round on screen rather than only
                    // in the texture.
                    if (sScr == 1f && sX != 1f)
                    {
                        sX *= sScrInv;
                        sY *= sScrInv;
                    }
                    else if (sScrInv == 1f && sY != 1f)
                    {
                        sX *= sScr;
                        sY *= sScr;
                    }

                    // The larger axis factor is scaled by the ratio of screen to target on the
                    // other axis; equal factors keep 1. Example: a 1920×1080 target on a 1920×1080
                    // cluster gives sX < sY and texScaleX = 1, so nothing changes.
                    float finalScale = 1f;
                    if (sX > sY) finalScale = texScaleY;
                    else if (sX < sY) finalScale = texScaleX;
                    sX *= finalScale;
                    sY *= finalScale;

                    // Screen alignment doesn't support rotation, so we position the brush so it
                    // remains aligned if the view is rotated
                    this.resBrushRectangle = (VResMesh)renderer.ResourceManager.GetResource(
                        this.gestureOnScreenPaint,
                        this.resBrushRectangle,
                        GeoGenerator.RectangleRG.SINGLETON,
                        new GeoGenerator.RectanglePS(
                            sX, sY,
                            VAlignmentX.Center, VAlignmentY.Center,
                            1, 1),
                        device);

                    // Unit quad covering the whole projection, used to composite the target over
                    // the screen.
                    this.resScreenAlignedRect = (VResMesh)renderer.ResourceManager.GetResource(
                        this.gestureOnScreenPaint,
                        this.resScreenAlignedRect,
                        GeoGenerator.RectangleRG.SINGLETON,
                        new GeoGenerator.RectanglePS(
                            1.0f, 1.0f,
                            VAlignmentX.Center, VAlignmentY.Center,
                            1, 1),
                        device);

                    // Keyed by this component's hash and the current size, and passed the
                    // previously published texture so a resize can regenerate into it.
                    this.resPaintTexture = (VResTextureDepthStencil)renderer.ResourceManager.GetResource(
                        this.gestureOnScreenPaint,
                        this.gestureOnScreenPaint._Texture.Value,
                        RenderTarget.RG.SINGLETON,
                        new RenderTarget.PS(
                            this.gestureOnScreenPaint.GetHashCode(),
                            this.currentSize.Width,
                            this.currentSize.Height,
                            true,
                            VRenderTargetMultisampling.None, -1, PixelFormat.ARGB8, false,
                            GammaEnum.Linear),
                        device);

                    this.spriteState = new GfxState();

                    // Raises texResourceUpdate, so the next ValidateComponent2 adds BGroup.z for
                    // consumers of Texture.
                    this.gestureOnScreenPaint.UpdateTexture(this.resPaintTexture);

                    // An invalid target leaves renderTargetSurface null.
                    if (this.resPaintTexture != null
                        && this.resPaintTexture.IsValid)
                    {
                        this.renderTargetSurface = this.resPaintTexture.RenderTarget;
                    }
                    else
                    {
                        this.renderTargetSurface = null;
                    }
                }
            }

            /// <summary>
            /// Repaints the target first, even when this device won't render. It then binds the
            /// target to texture stage 1 for object-space use, returning false to skip rendering on
            /// devices that are neither filtered nor rendering unfiltered.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (this.gestureOnScreenPaint.TextureRequiresRepaint
                    || this.gestureOnScreenPaint.TextureNeedsReset)
                {

                    // The finally block resumes recording even if the draw throws. The repaint
                    // flag is lowered only after a draw that completes.
                    Zalrafen.Kernel.Engine.EngineApi.PauseRecording();
                    try
                    {
                        this.DrawPaintTexture(device);
                    }
                    finally
                    {
                        Zalrafen.Kernel.Engine.EngineApi.ResumeRecording();
                    }

                    this.gestureOnScreenPaint.TextureRequiresRepaint = false;
                }

                // Devices that are neither filtered nor rendering unfiltered skip the binding here
                // and the compositing in Restore.
                if (!device.IsFiltered && !device.RenderUnfiltered)
                {
                    return false;
                }

                // In object-space mode the paint target is applied as the stage-1 texture of the
                // object this behavior is attached to. Restore undoes the binding.
                if (!this.gestureOnScreenPaint.CachedScreenAligned
                    && this.gestureOnScreenPaint.IsBehaviorApplied)
                {
                    device.VRS.Texture.Setup(VTextureStage.Stage1, this.resPaintTexture.Texture);
                }

                return true;
            }

            /// <summary>
            /// In screen-aligned mode this draws the target as a full-viewport overlay. In both
            /// modes, when the behavior is applied, it restores the stage-1 texture state.
            /// </summary>
            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (!device.IsFiltered && !device.RenderUnfiltered)
                {
                    return;
                }

                if (this.gestureOnScreenPaint.IsBehaviorApplied)
                {
                    if (this.gestureOnScreenPaint.CachedScreenAligned)
                    {
                        // Colour comes from the paint texture alone, and alpha is the texture's
                        // alpha times the diffuse alpha, which SetupRenderScreenAlignedRect sets
                        // through the material.
                        VTextureState texState = new VTextureState(VStructUsage.Custom);
                        texState.ColorOp = Zalrafen.Kernel.Engine.LegacyTextureOp.SelectArg1;
                        texState.ColorArg1 = Zalrafen.Kernel.Engine.LegacyTextureArg.Texture;
                        texState.AlphaOp = Zalrafen.Kernel.Engine.LegacyTextureOp.Multiply;
                        texState.AlphaArg1 = Zalrafen.Kernel.Engine.LegacyTextureArg.Texture;
                        texState.AlphaArg2 = Zalrafen.Kernel.Engine.LegacyTextureArg.Diffuse;
                        device.VRS.Texture.Setup(VTextureStage.Stage1, this.resPaintTexture.Texture, texState);

                        this.RenderScreenAlignedRect(renderer, device);
                    }

                    device.VRS.Texture.Restore();
                }
            }

            /// <summary>
            /// vpCalculation normalizes touches and sizes the half-pixel offset; vpRendering is the
            /// viewport actually set when drawing the composite.
            /// </summary>
            Engine.Viewport vpCalculation;
            Engine.Viewport vpRendering;

            /// <summary>
            /// Renders the particle queue into the paint target with the fixed 1×1 orthographic
            /// camera. The target is cleared first when fading or resetting, and otherwise painted
            /// over.
            /// </summary>
            private void DrawPaintTexture(VDevice device)
            {
                Engine.TargetPara tp1 = new Engine.TargetPara(
                    this.currentSize.Width,
                    this.currentSize.Height,
                    0,
                    0,
                    this.renderTargetSurface.Handle,
                    Engine.TextureHandle.Null);
                Matrix projectionMatrix = Matrix.OrthoRH(1f, 1f, 1f, 10000.0f);
                Matrix viewMatrix = Matrix.LookAtRH(new Vector3(0, 0, 30), new Vector3(0, 0, 0), new Vector3(0, 1, 0));

                this.spriteState.SetCs2Ss(ref projectionMatrix);
                this.spriteState.SetWs2Cs(ref viewMatrix);
                this.spriteState.SetStageAlphaOp(0, Zalrafen.Kernel.Engine.LegacyTextureOp.Multiply);
                this.spriteState.RasterDX9 = device.GfxState.RasterDX9;

                // In fade mode the whole picture is rebuilt from surviving stamps, so clearing is
                // required. In non-fade mode the target accumulates, and it is cleared only after
                // a reset.
                if (this.gestureOnScreenPaint.CachedUseParticles
                    || this.gestureOnScreenPaint.TextureNeedsReset)
                {
                    this.gestureOnScreenPaint.TextureNeedsReset = false;
                    tp1.Flags |= Engine.TargetFlag.Clear;
                }

                Zalrafen.Kernel.Engine.EngineApi.BeginTarget(ref tp1);
                // With no usable brush or quad the target is still begun and ended, so a pending
                // clear still happens even though nothing is drawn.
                if (this.gestureOnScreenPaint.CachedBrushTextureResource != null
                    && this.gestureOnScreenPaint.CachedBrushTextureResource.Texture != null
                    && this.resBrushRectangle != null
                    && this.resBrushRectangle.IsValid)
                {
                    this.spriteState.SetTexture(0, this.gestureOnScreenPaint.CachedBrushTextureResource.Texture.Handle);
                    this.DrawParticlesToPaintTexture(device);
                }
                Zalrafen.Kernel.Engine.EngineApi.EndTarget();

                // BeginTarget and EndTarget change the engine's target and viewport, so the
                // device's own states are forced back on.
                device.VRS.RenderTarget.ApplyForced();
                device.VRS.Viewport.ApplyForced();

                this.gestureOnScreenPaint.TextureWasRepainted = true;
            }

            private void DrawParticlesToPaintTexture(VDevice device)
            {
                // Additive brushes draw at half alpha, so overlapping stamps along a stroke build
                // up more slowly.
                float combinedAlphaScale = this.gestureOnScreenPaint.CachedBrushAdditive ? 0.50f : 1.00f;

                bool? previousIsEraserState = null;

                foreach (Particle p in this.gestureOnScreenPaint.particles)
                {
                    // Age divided by lifetime, with a lifetime of 0 or less treated as fully
                    // faded. Example: 1.5 s old with a 3 s lifetime gives 0.5. Pending stamps at
                    // float.MaxValue give about 0.
                    float lifetimeRatio = (p.lifetime <= 0f)
                        ? 1f
                        : (float)((VRenderer.RendererUpTime - p.creationFrame) / p.lifetime);

                    if (!this.gestureOnScreenPaint.CachedUseParticles)
                    {
                        lifetimeRatio = 0;
                    }

                    Color3 particleColor = p.Color;
                    this.spriteState.MtrlEmissive = new Engine.Vector3(ref particleColor);

                    // Alpha = scale × (1 − r³). Example: r = 0.5 gives 0.875, or 0.4375 with an
                    // additive brush, so stamps stay strong for most of their life and drop off
                    // near the end.
                    this.spriteState.MtrlAlpha = combinedAlphaScale * (1.0f - lifetimeRatio * lifetimeRatio * lifetimeRatio);
                    this.spriteState.MtrlDiffuse = new Zalrafen.Kernel.Engine.Vector3(0, 0, 0);
                    this.spriteState.MtrlAmbient = new Zalrafen.Kernel.Engine.Vector3(0, 0, 0);
                    this.spriteState.MtrlSpecular = new Zalrafen.Kernel.Engine.Vector3(0, 0, 0);
                    this.spriteState.LightEnable = true;
                    this.spriteState.SpecularEnable = false;
                    this.spriteState.AlphaTestEnable = false;
                    this.spriteState.BlendEnable = true;
                    this.spriteState.BlendSeparate = true;

                    // Blend modes are switched only when the eraser flag differs from the previous
                    // stamp. Runs of stamps in the same mode reuse the state.
                    if (previousIsEraserState == null || previousIsEraserState != p.isEraser)
                    {
                        previousIsEraserState = p.isEraser;
                        if (!this.gestureOnScreenPaint.CachedBrushAdditive)
                        {
                            if (p.isEraser)
                            {
                                this.spriteState.BlendColor = Engine.Blending.Alpha;
                                this.spriteState.BlendAlpha = Engine.Blending.Alpha;
                            }
                            else
                            {
                                this.spriteState.BlendColor = Engine.Blending.Alpha_Mtrl;
                                this.spriteState.BlendAlpha = Engine.Blending.AlphaSrcA;
                            }
                        }
                        else
                        {
                            if (p.isEraser)
                            {
                                this.spriteState.BlendColor = Engine.Blending.Add;
                                this.spriteState.BlendAlpha = Engine.Blending.Alpha;
                            }
                            else
                            {
                                this.spriteState.BlendColor = Engine.Blending.Add_Mtrl;
                                this.spriteState.BlendAlpha = Engine.Blending.Add_Mtrl;
                            }
                        }
                    }

                    // Scales the brush quad by the stamp size and moves normalized coordinates
                    // (0..1, y down) into the −0.5..0.5 y-up world. Example: (0.25, 0.25) maps to
                    // (−0.25, 0.25).
                    Matrix ms2ws = Matrix.Identity;
                    ms2ws.M11 = p.size;
                    ms2ws.M22 = p.size;
                    ms2ws.M33 = p.size;
                    ms2ws.M41 = p.screenPositionX - 0.5f;
                    ms2ws.M42 = 0.5f - p.screenPositionY;

                    this.spriteState.SetMs2Ws(ref ms2ws);

                    this.spriteState.Set();
                    this.resBrushRectangle.DrawSubset(0, this.spriteState.RequiredVertexFormat, 0);
                }

                // In non-fade mode each stamp is painted once into the kept target and then
                // dropped, so the queue holds only what has not been drawn yet.
                if (!this.gestureOnScreenPaint.CachedUseParticles)
                {
                    this.gestureOnScreenPaint.particles.Clear();
                }
            }

            /// <summary>
            /// The three steps must run in this order, because Restore undoes the state changes
            /// that Setup makes.
            /// </summary>
            protected void RenderScreenAlignedRect(VRenderer renderer, VDevice device)
            {
                this.SetupRenderScreenAlignedRect(renderer, device);

                this.PureRenderScreenAlignedRect(renderer, device);

                this.RestoreRenderScreenAlignedRect(renderer, device);
            }

            /// <summary>
            /// Resets the device's render states, turns off z testing and writing, sets alpha
            /// blending with the material alpha, installs fixed matrices and turns off frustum
            /// culling. The flag is saved so it can be restored afterwards.
            /// </summary>
            protected virtual void SetupRenderScreenAlignedRect(VRenderer renderer, VDevice device)
            {
                device.VRS.Viewport.Apply(true);

                float totalWorldScreenSpaceX = (float)this.vpCalculation.Width;
                float totalWorldScreenSpaceY = (float)this.vpCalculation.Height;

                // Add half a pixels in 4 dimension to ensure the full matrix is represented
                float left = -0.5f + (totalWorldScreenSpaceX > 0 ? (0.5f / totalWorldScreenSpaceX) : 0);
                float right = 0.5f + (totalWorldScreenSpaceX > 0 ? (0.5f / totalWorldScreenSpaceX) : 0);
                float top = -0.5f - (totalWorldScreenSpaceY > 0 ? (0.5f / totalWorldScreenSpaceY) : 0);
                float bottom = 0.5f - (totalWorldScreenSpaceY > 0 ? (0.5f / totalWorldScreenSpaceY) : 0);

                // The bounds are shifted by half a pixel. Example: a visible width of 1000 moves
                // left and right by 0.0005, half of one pixel's 1/1000 unit. A zero width or
                // height leaves that axis unshifted.
                this.projM = Matrix.OrthoOffCenterRH(left, right, top, bottom, 1f, 10000.0f);

                device.VRS.World.Setup(null);
                device.VRS.View.Setup(null);
                device.VRS.Viewport.Setup(null);
                device.VRS.Projection.Setup(null);

                device.VRS.ZFunction.Setup(YesNo.No, YesNo.No);
                device.VRS.Material.Setup(1, VRelation.Relative, new Color4(-1));
                device.VRS.MaterialOptions.Setup(false);

                device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, Engine.Blending.Alpha_Mtrl, Engine.Blending.Alpha_Mtrl);
                device.VRS.Apply();

                device.World = worldM;
                device.View = viewM;
                device.Projection = projM;
                oldFrustumCullEnable = device.GfxState.FrustumCullEnable;
                device.GfxState.FrustumCullEnable = false;
            }

            /// <summary>
            /// Draws the unit quad into vpRendering, so the overlay covers exactly the computed
            /// visible area. Nothing is drawn if the quad is missing or invalid.
            /// </summary>
            protected virtual void PureRenderScreenAlignedRect(VRenderer renderer, VDevice device)
            {
                if (this.resScreenAlignedRect != null && this.resScreenAlignedRect.IsValid)
                {
                    SetCached(device.GfxState);

                    Engine.Rect rect = Engine.Rect.FromSize(this.vpRendering.X, this.vpRendering.Y, this.vpRendering.Width, this.vpRendering.Height);
                    Engine.EngineApi.SetViewport(ref rect);

                    this.resScreenAlignedRect.Draw();
                }
            }

            /// <summary>
            /// Puts back the frustum-cull flag saved in SetupRenderScreenAlignedRect and restores
            /// each render state that the setup changed.
            /// </summary>
            protected virtual void RestoreRenderScreenAlignedRect(VRenderer renderer, VDevice device)
            {
                device.GfxState.FrustumCullEnable = oldFrustumCullEnable;
                device.VRS.AlphaBlending.Restore();
                device.VRS.MaterialOptions.Restore();
                device.VRS.Material.Restore();
                device.VRS.ZFunction.Restore();
                device.VRS.World.Restore();
                device.VRS.View.Restore();
                device.VRS.Viewport.Restore();
                device.VRS.Projection.Restore();
            }

            /// <summary>
            /// Screen-aligned painting maps touches in screen space; otherwise they are mapped onto
            /// the object's local plane.
            /// </summary>
            public override GestureMappingType GetGestureMappingType()
            {
                return this.gestureOnScreenPaint.CachedScreenAligned
                    ? GestureMappingType.ScreenSpace
                    : GestureMappingType.ObjectSpace;
            }

            /// <summary>
            /// Only touches that were recorded by TouchHasBegun count as bound.
            /// </summary>
            public override bool HasBoundTouch(Touch touch)
            {
                return this.gestureOnScreenPaint.activeTouchLastPosition.ContainsKey(touch.ID);
            }
            /// <summary>
            /// Clearing the map makes IsGestureActive false, which also lets ValidateComponent2
            /// expire stamps in the Completing and Resetting modes.
            /// </summary>
            public override void ReleaseAllTouches()
            {
                this.gestureOnScreenPaint.activeTouchLastPosition.Clear();
                this.gestureOnScreenPaint.IsGestureProcessing = false;

                base.ReleaseAllTouches();
            }

            /// <summary>
            /// Accepts a touch only if its group overlaps the gesture's filter and it is not a
            /// hover. Double-type touches are also refused in screen-aligned mode.
            /// </summary>
            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                return ((type != Touch.TouchType.Double
                            || !this.gestureOnScreenPaint.CachedScreenAligned)
                    && ((this.gestureOnScreenPaint.GroupFilter & touchGroup) != TouchGroup.None
                        && touchMethod != TouchMethodEnum.Hover
                        )
                    );
            }

            /// <summary>
            /// A repeated begin for an already tracked ID only reaches the base. Screen-aligned
            /// mode normalizes the point and queues one stamp at once, so a tap leaves a dot.
            /// Object-space mode records only the position until the first move.
            /// </summary>
            protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                if (this.gestureOnScreenPaint.activeTouchLastPosition.ContainsKey(teEntry.Touch.ID))
                {
                    base.TouchHasBegun(renderer, teEntry);
                    return;
                }

                Vector3 touchPosition = new Vector3();
                if (this.gestureOnScreenPaint.CachedScreenAligned)
                {
                    Vector2 mapped = MachineManager.LocalInternal[this.gestureOnScreenPaint.Site.PipeIndexPositive]
                        .RenderSetup.MapClusterInPointToMachineInPoint(teEntry.X, teEntry.Y);

                    // Maps the machine point into pixels, then into 0..1 across the visible area.
                    // Example: mapped.X 0.5 on a 1920-wide base gives 960 pixels; with
                    // vpCalculation X = 480 and width 960 that gives (960 − 480)/960 = 0.5.
                    touchPosition.X = (mapped.X * renderer.Device.RenderSetupBaseViewport.Width) / (float)this.vpCalculation.Width - this.vpCalculation.X / (float)this.vpCalculation.Width;
                    touchPosition.Y = (mapped.Y * renderer.Device.RenderSetupBaseViewport.Height) / (float)this.vpCalculation.Height - this.vpCalculation.Y / (float)this.vpCalculation.Height;

                    this.gestureOnScreenPaint.IsGestureProcessing = true;

                    Particle p = new Particle()
                    {
                        Color = new Color3(
                            this.gestureOnScreenPaint.CachedBrushColor.Red,
                            this.gestureOnScreenPaint.CachedBrushColor.Green,
                            this.gestureOnScreenPaint.CachedBrushColor.Blue),
                        creationFrame = VRenderer.RendererUpTime,
                        isEraser = this.gestureOnScreenPaint.CachedBrushIsEraser,
                        lifetime = this.gestureOnScreenPaint.CachedFadeTiming != FadeStartType.Drawing
                            ? float.MaxValue
                            : this.gestureOnScreenPaint.CachedFadeTime,
                        screenPositionX = touchPosition.X,
                        screenPositionY = touchPosition.Y,
                        size = this.gestureOnScreenPaint.CachedBrushSize / 100.0f
                    };

                    this.gestureOnScreenPaint.particles.Enqueue(p);
                }
                else
                {
                    // The plane offsets are set from the first touch only, so later fingers map
                    // onto the same plane.
                    if (this.gestureOnScreenPaint.activeTouchLastPosition.Count == 0)
                    {
                        this.UpdateLocalPlaneOffsets(teEntry.WorldPosition);
                    }

                    // Local plane coordinates from −0.5 to 0.5 are shifted to 0..1 with y flipped,
                    // matching the screen-aligned convention.
                    this.MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out touchPosition);
                    touchPosition.X = touchPosition.X + 0.5f;
                    touchPosition.Y = -touchPosition.Y + 0.5f;
                }

                // Add cannot meet a duplicate key here, because the method returned earlier for an
                // already tracked ID.
                this.gestureOnScreenPaint.activeTouchLastPosition.Add(
                    teEntry.Touch.ID,
                    new Vector2(touchPosition.X, touchPosition.Y));

                base.TouchHasBegun(renderer, teEntry);
            }

            /// <summary>
            /// Turns the movement since the stored position into evenly spaced stamps. Object-space
            /// mode first applies the project's movement threshold, then claims the touches. Very
            /// small moves add nothing and keep the old stored position, so they add up until a
            /// later event passes the check.
            /// </summary>
            protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                if (!this.gestureOnScreenPaint.activeTouchLastPosition.ContainsKey(teEntry.Touch.ID))
                {
                    base.TouchHasMoved(renderer, teEntry);
                    return;
                }

                Vector2 lastPosition = this.gestureOnScreenPaint.activeTouchLastPosition[teEntry.Touch.ID];

                // Double-type touches measure pixels against VR_THRES_VP; all other touches use
                // this node's absolute viewport.
                Engine.Viewport vpFinal = teEntry.Type == Touch.TouchType.Double
                    ? VR_THRES_VP
                    : this.RetrieveAbsoluteViewport(false, renderer.Device, false);

                Vector2 touchPosition;
                if (this.gestureOnScreenPaint.CachedScreenAligned)
                {
                    Vector2 mapped = MachineManager.LocalInternal[this.gestureOnScreenPaint.Site.PipeIndexPositive]
                        .RenderSetup.MapClusterInPointToMachineInPoint(teEntry.X, teEntry.Y);

                    touchPosition.X = (mapped.X * renderer.Device.RenderSetupBaseViewport.Width) / (float)this.vpCalculation.Width - this.vpCalculation.X / (float)this.vpCalculation.Width;
                    touchPosition.Y = (mapped.Y * renderer.Device.RenderSetupBaseViewport.Height) / (float)this.vpCalculation.Height - this.vpCalculation.Y / (float)this.vpCalculation.Height;
                }
                else
                {
                    Vector3 mapped;
                    if (!this.MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out mapped))
                    {
                        base.TouchHasMoved(renderer, teEntry);
                        return;
                    }

                    touchPosition = new Vector2(mapped.X + 0.5f, -mapped.Y + 0.5f);

                    // Abort if movement is nevertheless below the threshold
                    if (!this.gestureOnScreenPaint.IsGestureProcessing)
                    {
                        // The normalized distance is converted to pixels with the viewport width
                        // and compared with the project's movement threshold. Once crossed,
                        // processing stays on until all touches end.
                        if (Vector2.Distance(lastPosition, touchPosition) * vpFinal.Width
                            >= UriManagerEx.GetProjectFile(renderer.UriManager).Config.Gestures.MovementThresholdInPixels)
                        {
                            this.gestureOnScreenPaint.IsGestureProcessing = true;

                            // Claim exclusivity for all effected touches
                            foreach (KeyValuePair<string, Vector2> kvpDevice in this.gestureOnScreenPaint.activeTouchLastPosition)
                            {
                                // Touches that are no longer active are skipped when requesting
                                // exclusivity.
                                Touch deviceTouch = renderer.InputManager.FindActiveTouchForID(kvpDevice.Key);

                                if (deviceTouch != null)
                                {
                                    renderer.InputManager.RequestExclusivityForTouch(renderer, this.gestureOnScreenPaint, deviceTouch);
                                }
                            }
                        }
                        else
                        {
                            // The calculated distance is still within the threshold, so abort
                            base.TouchHasMoved(renderer, teEntry);
                            return;
                        }
                    }
                }

                // Enough movement has occured that we need to add particles
                Vector2 positionInPixels = new Vector2(touchPosition.X * vpFinal.Width, touchPosition.Y * vpFinal.Height);
                // Example: moving from x 0.1 to 0.2 on a 1000-pixel-wide viewport covers 100
                // pixels.
                Vector2 lastPositionInPixels = new Vector2(lastPosition.X * vpFinal.Width, lastPosition.Y * vpFinal.Height);
                float distance = Vector2.Distance(positionInPixels, lastPositionInPixels);

                // Example: 100 pixels gives ceil(100/3) = 34 stamps; any move gives at least one.
                int numIterations = (int)Math.Max(1, Math.Ceiling(distance / 3.0f));

                // Abort if movement is below a scaled threshold
                if (distance * vpFinal.Width < GestureOnScreenPaint.BRUSH_FILL_IN_STEP_SIZE)
                {
                    // Returning before the position update means the next move is measured from
                    // the same last stamp.
                    base.TouchHasMoved(renderer, teEntry);
                    return;

                }

                for (int i = 0; i < numIterations; i++)
                {
                    // Stamps are placed at i+1 of numIterations along the segment, so the last one
                    // lands exactly on the new point and the previous point is not stamped twice.
                    Vector2 fillInPosition = lastPosition + (touchPosition - lastPosition) * (i + 1) / numIterations;

                    Particle p = new Particle()
                    {
                        Color = new Color3(
                            this.gestureOnScreenPaint.CachedBrushColor.Red,
                            this.gestureOnScreenPaint.CachedBrushColor.Green,
                            this.gestureOnScreenPaint.CachedBrushColor.Blue),
                        creationFrame = VRenderer.RendererUpTime,
                        isEraser = this.gestureOnScreenPaint.CachedBrushIsEraser,
                        lifetime = this.gestureOnScreenPaint.CachedFadeTiming != FadeStartType.Drawing
                            ? float.MaxValue
                            : this.gestureOnScreenPaint.CachedFadeTime,
                        screenPositionX = fillInPosition.X,
                        screenPositionY = fillInPosition.Y,
                        size = this.gestureOnScreenPaint.CachedBrushSize / 100.0f
                    };

                    this.gestureOnScreenPaint.particles.Enqueue(p);
                }

                // Stored only after stamps were added, so the next move starts where this segment
                // ended.
                this.gestureOnScreenPaint.activeTouchLastPosition[teEntry.Touch.ID] = new Vector2(touchPosition.X, touchPosition.Y);
                base.TouchHasMoved(renderer, teEntry);

            }

            /// <summary>
            /// Removes a tracked touch. In Completing mode it starts the fade once the last finger
            /// lifts, then clears the processing flag when no touch remains. Untracked touches go
            /// straight to the base.
            /// </summary>
            protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                if (this.gestureOnScreenPaint.activeTouchLastPosition.ContainsKey(teEntry.Touch.ID))
                {
                    this.gestureOnScreenPaint.activeTouchLastPosition.Remove(teEntry.Touch.ID);

                    // Only the removal of the last tracked touch starts the fade, so a
                    // multi-finger stroke fades as one piece.
                    if (this.gestureOnScreenPaint.CachedFadeTiming == FadeStartType.Completing
                        && this.gestureOnScreenPaint.activeTouchLastPosition.Count == 0)
                    {
                        this.gestureOnScreenPaint.UpdateParticleLifetimeToFadeOut();
                    }
                }

                if (!this.gestureOnScreenPaint.IsGestureActive)
                {
                    if (this.gestureOnScreenPaint.IsGestureProcessing)
                    {
                        this.gestureOnScreenPaint.IsGestureProcessing = false;
                    }
                }
                base.TouchHasEnded(renderer, teEntry, isCanceled);
            }

            /// <summary>
            /// Oldest creationFrame over every queued stamp, whatever its lifetime. An empty queue
            /// gives double.MaxValue.
            /// </summary>
            private double FindOldestParticleCreationTime()
            {
                double oldestParticleCreationTime = double.MaxValue;
                foreach (Particle p in this.gestureOnScreenPaint.particles)
                {
                    if (p.creationFrame < oldestParticleCreationTime)
                    {
                        oldestParticleCreationTime = p.creationFrame;
                    }
                }

                return oldestParticleCreationTime;
            }

            #region Implementation of Zalrafen.Kernel.Sys.IAbsViewport

            /// <summary>
            /// The IAbsViewport members forward to this node's Viewport unchanged.
            /// </summary>
            public Engine.Viewport RootViewport
            {
                get { return this.Viewport.RootViewport; }
            }

            public void ApplyViewport(VDevice device)
            {
                this.Viewport.ApplyViewport(device);
            }

            public Engine.Viewport GetViewport(VDevice device, bool inClusterSpace = false)
            {
                return this.Viewport.GetViewport(device, inClusterSpace);
            }

            public bool Cleared
            {
                get
                {
                    return this.Viewport.Cleared;
                }

                set
                {
                    this.Viewport.Cleared = value;
                }
            }

            public Engine.Viewport ViewportD3D
            {
                get
                {
                    return this.Viewport.ViewportD3D;
                }
            }

            public LayoutEngine Layoutengine
            {
                get
                {
                    return this.Viewport.Layoutengine;
                }
            }

            #endregion
        }
        #endregion
        #region IACB

        /// <summary>
        /// Deactivation and hierarchy changes need no work. Device reset, device creation and
        /// activation invalidate every group so the brush, target and meshes are rebuilt.
        /// </summary>
        public void Deactivate() {}
        public void DeviceReset(VRenderer renderer) => NeedRegenTexture(renderer);
        public void DeviceCreated(VRenderer renderer) => NeedRegenTexture(renderer);
        public void Activate(VRenderer renderer, int delay) => NeedRegenTexture(renderer);

        public void SceneHierarchyModified() {}

        /// <summary>
        /// The renderer argument is not used; invalidating all groups is enough to make the next
        /// validation regenerate the resources.
        /// </summary>
        private void NeedRegenTexture(VRenderer renderer)
        {
            this.Invalidate(BGroup.All);
        }

        #endregion

        #region Implementation of Zalrafen.Kernel.CModel.IManagedCategories

        /// <summary>
        /// Display order of property categories, returned to the editor through GetSortedCats.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED = { "Behavior", "Control", "Brush", "Texture", "State" };

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetSortedCats()
        {
            return GestureOnScreenPaint.SORTED;
        }

        /// <summary>
        /// Null leaves every category expanded by default.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        #endregion

        #region IDoNotOptimize

        /// <summary>
        /// Marks this component as excluded from optimization for rendering reasons.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        }

        #endregion

        /// <summary>
        /// Chooses when stamps start fading. Drawing gives each stamp BehaviorFadeTime at creation.
        /// Completing starts the fade when the last touch lifts, and Resetting starts it on a
        /// gesture reset; both keep stamps at float.MaxValue until then.
        /// </summary>
        public enum FadeStartType
        {
            Drawing = 0,
            Completing = 1,
            Resetting = 2
        }
    }
}
