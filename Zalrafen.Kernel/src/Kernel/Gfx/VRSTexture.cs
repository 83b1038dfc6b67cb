/*
 * Keeps layered texture, sampler, fixed-function and texture-matrix state for ten texture stages,
 * and sends to GfxState only the values that changed since the last apply. VRSTexture holds a
 * stage cursor (currentStage) and an inherited stack whose entries it reads as stage indices. Each
 * Setup overload picks a stage through GetStageToUse, builds a State for that stage's own stack,
 * then passes the index to the inherited Setup. Restore unwinds the stage named at the top before
 * unwinding the index. Apply2 runs every stage, and each stage diffs its top State against what it
 * last sent.
 */
using System;

using Zalrafen.Kernel.Gfx;

using SlimDX;

namespace Zalrafen.Kernel.Gfx
{
    // Global (VRS)
    public sealed class VRSTexture : VRSBase
    {
        /// <summary>
        /// Stages 0 to 7 take fixed-function ops and texture matrices and are the only ones Next
        /// can reach; indices 8 and 9 are reached only through Vertex1 and Vertex2.
        /// </summary>
        public const int MAX_PIXEL_STAGES = 8;
        public const int MAX_STAGES = 10;

        /// <summary>
        /// Per-stage defaults filled once by the static constructor; VRSTextureStage picks the
        /// first-stage or the other-stages texture state by its index.
        /// </summary>
        public static VTextureState Default_TextureState_1st_Texture;
        public static VTextureState Default_TextureState_1st_NoTexture;
        public static VTextureState Default_TextureState_Others;
        public static VSamplerState Default_SamplerState;


        /// <summary>
        /// Index of the stage the last VTextureStage-based Setup targeted; -1 means none, so the
        /// next Next selects stage 0.
        /// </summary>
        private int currentStage = -1;

        public VRSTextureStage this[int stage] { get { return stages[stage]; } }
        /// <summary>
        /// One VRSTextureStage per index, created in the constructor, so indexing never meets null,
        /// but indices outside 0..9 throw.
        /// </summary>
        private VRSTextureStage[] stages = new VRSTextureStage[MAX_STAGES];


        #region Class Statics
        /// <summary>
        /// Builds the three texture-state defaults in order from one local: first both ops disabled
        /// (Others), then Modulate and SelectArg1 over texture and current (1st_Texture), then arg1
        /// switched to Diffuse for both channels (1st_NoTexture).
        /// </summary>
        static VRSTexture()
        {
            var def = new VTextureState();
            def.Usage = VStructUsage.Default;
            def.ColorOp = Engine.LegacyTextureOp.Disable;
            def.ColorArg1 = Engine.LegacyTextureArg.Texture;
            def.ColorArg2 = Engine.LegacyTextureArg.Current;
            def.ColorArg0 = Engine.LegacyTextureArg.Current;
            def.AlphaOp = Engine.LegacyTextureOp.Disable;
            def.AlphaArg1 = Engine.LegacyTextureArg.Texture;
            def.AlphaArg2 = Engine.LegacyTextureArg.Current;
            def.AlphaArg0 = Engine.LegacyTextureArg.Current;
            def.Result = Engine.LegacyTextureArg.Current;

            Default_TextureState_Others = def;

            def.ColorOp = Engine.LegacyTextureOp.Modulate;
            def.AlphaOp = Engine.LegacyTextureOp.SelectArg1;

            Default_TextureState_1st_Texture = def;

            def.ColorArg1 = Engine.LegacyTextureArg.Diffuse;
            def.AlphaArg1 = Engine.LegacyTextureArg.Diffuse;

            Default_TextureState_1st_NoTexture = def;


            // Default sampler: wrap on all three axes, linear mag, min and mip filtering,
            // anisotropy 1.
            Default_SamplerState = new VSamplerState()
            {
                Usage = VStructUsage.Default,
                AddressU = Engine.TexAddress.Wrap,
                AddressV = Engine.TexAddress.Wrap,
                AddressW = Engine.TexAddress.Wrap,
                MagFilter = VTextureFilterMag.Linear,
                MinFilter = VTextureFilterMin.Linear,
                MipFilter = VTextureFilterMip.Linear,
                MaxAnisotropy = 1
            };
        
        }
        #endregion

        #region Class logic
        /// <summary>
        /// Each stage receives its own index, which decides its default texture state and the
        /// GfxState slot it writes.
        /// </summary>
        public VRSTexture(VRS vrs, VDevice vDevice)
            : base(vrs, vDevice)
        {
            for (int i = 0; i < MAX_STAGES; i++)
                stages[i] = new VRSTextureStage(i, vrs, vDevice);
        }
        /// <summary>
        /// -1 as the bottom entry means no stage is selected, which Apply2 and Restore both check
        /// for.
        /// </summary>
        protected override object DefaultState { get { return -1; } }
        #endregion

        /// <summary>
        /// Folds any negative cursor to -1, so callers see either a valid index or -1.
        /// </summary>
        public int GetCurrentStage()
        {
            if (currentStage < 0) return -1;
            return currentStage;
        }

        public bool IsSimpleTextureOnTop(int stage)
        {
            return stages[stage].IsSimpleTexture();
        }

        public bool HasSimpleTextureOnStage(int stage)
        {
            return stages[stage].HasSimpleTextureApplied();
        }

        public bool IsCubeTextureOnTop(int stage)
        {
            return stages[stage].IsCubeTexture();
        }

        /// <summary>
        /// Falls back to identity when no stage has been selected yet.
        /// </summary>
        public SlimDX.Matrix GetTopMapping()
        {
            if (currentStage < 0) return MatrixEx.Identity;
            return stages[currentStage].GetTopMapping();
        }

        public SlimDX.Matrix GetTopMapping(int stage)
        {
            return stages[stage].GetTopMapping();
        }

        public SlimDX.Matrix GetTopMappingIfEnabled(int stage)
        {
            return stages[stage].GetTopMappingIfEnabled();
        }

        public void GetTopTextureState(int stage, out VTextureState r)
        {
            stages[stage].GetTopTextureState(out r);
        }
        public VTexture GetTopVxTexture(int stage)
        {
            return stages[stage].GetTopVxTexture();
        }

        /// <summary>
        /// Looks beforeCurrent stages below the cursor; with currentStage 3 and beforeCurrent 1 it
        /// reads stage 2, while a result below zero returns false with identity in mapping.
        /// </summary>
        public bool GetMappingFromTop(int beforeCurrent, out SlimDX.Matrix mapping)
        {
            mapping = SlimDX.Matrix.Identity;
            if (currentStage - beforeCurrent >= 0)
            {
                mapping = stages[currentStage - beforeCurrent].GetTopMapping();
                return true;
            }
            else return false;
        }


        public SlimDX.Matrix GetMappingFromBase(int stage)
        {
            return stages[stage].GetTopMapping();
        }

        /// <summary>
        /// Restores the stage named by the top entry first, then unwinds the index itself, and
        /// resyncs the cursor from whatever entry is now on top.
        /// </summary>
        public override object Restore()
        {
            int i = (int)stack.Peek();
            if (i >= 0) stages[i].Restore();
            var ret = base.Restore();
            currentStage = (int)stack.Peek();
            return ret;
        }
        /// <summary>
        /// Resets this object's own stack and then every stage, so each stage also forces its next
        /// apply to resend.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            for (int i = 0; i < MAX_STAGES; i++)
                stages[i].Reset();          
        }

        /// <summary>
        /// Both branches apply all ten stages and gather their applyNeeded flags; the only
        /// difference is that a top entry below zero also clears the cursor to -1.
        /// </summary>
        protected override void Apply2(bool force)
        {
            int so = (int)stack.Peek();
            if (so < 0) 
            {
                for (int i = 0; i < MAX_STAGES; i++)
                {
                    stages[i].Apply(force);
                    if (stages[i].GetApplyNeeded())
                        applyNeeded = true;
                }
                currentStage = -1;
            }
            else
                for (int i = 0; i < MAX_STAGES; i++)
                {
                    stages[i].Apply(force);
                    if (stages[i].GetApplyNeeded())
                        applyNeeded = true;
                }
        }

        #region special texture selectors

        /// <summary>
        /// Moves currentStage to the stage a VTextureStage asks for; it returns false only for Next
        /// when the cursor is already at 7, and it leaves the cursor unchanged for values not
        /// listed here.
        /// </summary>
        private bool GetStageToUse(VTextureStage stage)
        {
            switch (stage)
            {
                case VTextureStage.Next:
                    // Next steps the cursor by one within the pixel stages; from -1 it goes to 0,
                    // and from 7 it refuses instead of reaching the vertex stages.
                    if (currentStage >=7) return false;
                    ++currentStage;
                    break;
                // Override keeps the current stage, so a new layer replaces what the cursor points
                // at; with no stage selected it starts at 0.
                case VTextureStage.Override: 
                    if (currentStage <0)
                        currentStage =0;
                    break;

                // Vertex2 and Vertex1 jump to the two stages above the pixel range; Stage1..Stage8
                // map to indices 0..7.
                case VTextureStage.Vertex2:currentStage=9;break;
                case VTextureStage.Vertex1: currentStage = 8; break;
                case VTextureStage.Stage1:currentStage = 0;break;
                case VTextureStage.Stage2: currentStage = 1;break;
                case VTextureStage.Stage3: currentStage = 2;break;
                case VTextureStage.Stage4: currentStage = 3;break;
                case VTextureStage.Stage5: currentStage = 4;break;
                case VTextureStage.Stage6: currentStage = 5;break;
                case VTextureStage.Stage7: currentStage = 6;break;
                case VTextureStage.Stage8: currentStage = 7;break;


            }
            return true;
        }


        /// <summary>
        /// A stage counts as set only when its top State carries a texture object.
        /// </summary>
        public bool IsStageSet(int stage)
        {
            return stages[stage].GetTopVxTexture() != null;
        }


        #region Setup based on VTextureStage

        /// <summary>
        /// Pushes the stage's default state: no texture, identity mapping, and the default texture
        /// and sampler states for that index.
        /// </summary>
        public bool Setup(VTextureStage stage)
        {
            if (!GetStageToUse(stage)) return false;

            stages[currentStage].Setup();
            Setup(currentStage);
            return true;
        }
        public bool Setup(VTextureStage stage, VTexture texture)
        {
            if (!GetStageToUse(stage)) return false;

            stages[currentStage].Setup(texture);
            Setup(currentStage);

            return true;
        }
        public bool Setup(VTextureStage stage, VTexture texture, VTextureState textureState)
        {
            if (!GetStageToUse(stage)) return false;

            stages[currentStage].Setup(texture, textureState);
            Setup(currentStage);
            return true;
        }
        public bool Setup(VTextureStage stage, VTexture texture, VSamplerState samplerState)
        {
            if (!GetStageToUse(stage)) return false;

            stages[currentStage].Setup(texture, samplerState);
            Setup(currentStage);
            return true;
        }
        // The Direct3D9 forms of the board code: the texture goes in wrapped (VTexture(Resource)).
        public bool Setup(VTextureStage stage, SlimDX.Direct3D9.BaseTexture texture) { return Setup(stage, new VTexture(texture)); }
        public bool Setup(VTextureStage stage, SlimDX.Direct3D9.BaseTexture texture, VTextureState textureState) { return Setup(stage, new VTexture(texture), textureState); }
        public bool Setup(VTextureStage stage, SlimDX.Direct3D9.BaseTexture texture, VSamplerState samplerState) { return Setup(stage, new VTexture(texture), samplerState); }
        /// <summary>
        /// A null Direct3D9 texture stays null rather than being wrapped, so the stage gets no
        /// texture.
        /// </summary>
        public bool Setup(VTextureStage stage, SlimDX.Direct3D9.BaseTexture texture, VTextureState textureState, VSamplerState samplerState, SlimDX.Matrix mapping) { return Setup(stage, texture == null ? null : new VTexture(texture), textureState, samplerState, mapping); }

        public bool Setup(VTextureStage stage, VTexture texture, VTextureState textureState, VSamplerState samplerState)
        {
            if (!GetStageToUse(stage)) return false;

            stages[currentStage].Setup(texture, textureState, samplerState);
            Setup(currentStage);
            return true;
        }
        public bool Setup(VTextureStage stage, VTexture texture, VTextureState textureState, VSamplerState samplerState, SlimDX.Matrix mapping)
        {
            if (!GetStageToUse(stage)) return false;

            stages[currentStage].Setup(texture, textureState, samplerState, mapping);
            Setup(currentStage);
            return true;
        }


        public bool Setup(VTextureStage stage, VTexture texture, V5TextureState textureState)
        {
            if (!GetStageToUse(stage)) return false;

            stages[currentStage].Setup(texture, textureState);
            Setup(currentStage);
            return true;
        }

        public bool Setup(VTextureStage stage, VTexture texture, V5TextureState textureState, VSamplerState samplerState)
        {
            if (!GetStageToUse(stage)) return false;

            stages[currentStage].Setup(texture, textureState, samplerState);
            Setup(currentStage);
            return true;
        }
        public bool Setup(VTextureStage stage, VTexture texture, V5TextureState textureState, VSamplerState samplerState, SlimDX.Matrix mapping)
        {
            if (!GetStageToUse(stage)) return false;

            stages[currentStage].Setup(texture, textureState, samplerState, mapping);
            Setup(currentStage);
            return true;
        }

        /// <summary>
        /// With samplerFromAbove or mappingFromAbove, this copies the sampler and/or the UV source,
        /// UV transform, triplanar power and mapping from the stage one index lower; that lower
        /// stage must exist and hold a texture.
        /// </summary>
        public bool Setup(VTextureStage stage, VTexture texture, V5TextureState textureState, VSamplerState samplerState, SlimDX.Matrix mapping,
            bool samplerFromAbove, bool mappingFromAbove)
        {
            if (!GetStageToUse(stage)) return false;

            if (samplerFromAbove || mappingFromAbove)
            {
                // The stage below is used only when the cursor is above 0 and that stage has a
                // texture; otherwise the requested inheritance falls back to the values below.
                if (currentStage > 0 && IsStageSet(currentStage - 1))
                {
                    var above = stages[currentStage - 1].GetTop();
                    if (samplerFromAbove) 
                        above.SamplerState.CopyState(ref samplerState);
                    if (mappingFromAbove)
                    {
                        textureState.t.UvSource = above.Texture5State.t.UvSource;
                        textureState.t.UvTransform = above.Texture5State.t.UvTransform;
                        textureState.TriplanarPower = above.Texture5State.TriplanarPower;
                        mapping = above.Mapping;
                    }
                }
                else
                {
                    // With nothing to inherit, the sampler is marked Default and the UV source and
                    // transform are cleared, while the passed mapping and triplanar power stay as
                    // given.
                    if (samplerFromAbove)
                        samplerState.Usage = VStructUsage.Default;
                    if (mappingFromAbove)
                    {
                        textureState.t.UvSource = Engine.TexUvSource.None;
                        textureState.t.UvTransform = Engine.TexUvTransform.None;
                    }
                }
            }

            stages[currentStage].Setup(texture, textureState, samplerState, mapping);
            Setup(currentStage);
            return true;
        }

        #endregion


        #region Setup based on stage number
        /// <summary>
        /// Addresses a stage directly without moving the cursor, and swaps only the texture,
        /// keeping the stage's current sampler and mapping; out-of-range indices return false.
        /// </summary>
        public bool SetupTexture(int stage, VTexture texture)
        {
            if (stage < 0 || stage >= MAX_STAGES) return false;

            stages[stage].SetupTexture(texture);

            Setup(stage);


            return true;
        }

        /// <summary>
        /// Copies only the texture and sampler of from's top state onto to; to gets its default
        /// texture state and identity mapping, and the cursor does not move.
        /// </summary>
        public void SetupCopyState(int to, int from)
        {
            var state = stages[from].GetTop();
            stages[to].Setup(state.Texture, state.SamplerState);
            Setup(to);
        }
        #endregion
        #endregion

        #region Helper classes

        /// <summary>
        /// One stage's state stack plus a shadow of what was last sent to GfxState, used so Apply2
        /// only issues calls for changed values.
        /// </summary>
        public class VRSTextureStage : VRSBase
        {
            /// <summary>
            /// A stage layer holding either a legacy TextureState or a Texture5State;
            /// Texture5State.t.Type decides which of the two Apply2 uses.
            /// </summary>
            public struct State
            {
                public VTexture Texture;
                public VTextureState TextureState;
                public V5TextureState Texture5State;
                public VSamplerState SamplerState;
                public SlimDX.Matrix Mapping;

                /// <summary>
                /// Legacy layers get a TwoD Texture5State, which is what sends Apply2 down the
                /// fixed-function path.
                /// </summary>
                public State(VTexture Texture, VTextureState TextureState, VSamplerState SamplerState, SlimDX.Matrix Mapping)
                {
                    this.Texture = Texture;
                    this.TextureState = TextureState;
                    this.SamplerState = SamplerState;
                    this.Mapping = Mapping;
                    this.Texture5State = new V5TextureState(Zalrafen.Kernel.Engine.TexType.TwoD);
                }

                /// <summary>A stage of the engine's own texture model (not TwoD: Apply2 takes the extended path).</summary>
                public State(VTexture Texture, V5TextureState Texture5State, VSamplerState SamplerState, SlimDX.Matrix Mapping)
                {
                    this.Texture = Texture;
                    this.TextureState = default(VTextureState);
                    this.Texture5State = Texture5State;
                    this.SamplerState = SamplerState;
                    this.Mapping = Mapping;
                }

            }

            private int stage;
            private VTextureState defaultTextureState;
            private VSamplerState defaultSamplerState;
            
            /// <summary>
            /// Bottom entry for this stage's stack, built once from the index-based defaults with
            /// no texture.
            /// </summary>
            private State defaultState;
            /// <summary>
            /// Shadow of the values last sent; each part is compared against the top State in
            /// Apply2 and updated only after its call goes out.
            /// </summary>
            private State last;

            /// <summary>
            /// Tracks the bound handle separately, so a disposed texture compares as the Null
            /// handle rather than by object.
            /// </summary>
            private Zalrafen.Kernel.Engine.TextureHandle lastHandle = Zalrafen.Kernel.Engine.TextureHandle.Null;

            public VRSTextureStage(int stage, VRS vrs, VDevice vDevice)
                : base(vrs, vDevice)
            {
                this.stage = stage;
                // Stage 0 starts from Modulate/SelectArg1, so the texture is visible by default;
                // the other stages start disabled.
                if (this.stage == 0)
                {
                    defaultTextureState = Default_TextureState_1st_Texture;
                    defaultSamplerState = Default_SamplerState;
                }
                else
                {
                    defaultTextureState = Default_TextureState_Others;
                    defaultSamplerState = Default_SamplerState;
                }

                defaultState = new State(null, defaultTextureState, defaultSamplerState, MatrixEx.Identity);
            }
            protected override object DefaultState { get { return defaultState; } }

            /// <summary>
            /// True for an untextured stage as well as a 2D one; HasSimpleTextureApplied below is
            /// the same test but needs a texture present.
            /// </summary>
            public bool IsSimpleTexture()
            {
                var s = (State)stack.Peek();
                return s.Texture == null || s.Texture.IsTexture2d;
            }


            public bool HasSimpleTextureApplied()
            {
                var s = (State)stack.Peek();
                return s.Texture != null && s.Texture.IsTexture2d;
            }

            public bool IsCubeTexture()
            {
                var s = (State)stack.Peek();
                return s.Texture != null && s.Texture.IsCubemap;
            }

            public SlimDX.Matrix GetTopMapping()
            {
                return ((State)stack.Peek()).Mapping;
            }

            /// <summary>
            /// Returns the mapping only when its layer enables a transform: nonzero TransformFlags
            /// for TwoD, or a Matrix UV transform for FiveD; any other case gives identity.
            /// </summary>
            public SlimDX.Matrix GetTopMappingIfEnabled()
            {
                var s = (State)stack.Peek();
                switch (s.Texture5State.t.Type)
                {
                    case Zalrafen.Kernel.Engine.TexType.TwoD:
                        if (s.TextureState.TransformFlags != Zalrafen.Kernel.Engine.SlimDxTextureTransform.None)
                            return s.Mapping;
                        break;
                    case Zalrafen.Kernel.Engine.TexType.FiveD:
                        if (s.Texture5State.t.UvTransform == Zalrafen.Kernel.Engine.TexUvTransform.Matrix)
                            return s.Mapping;
                        break;
                }
                return SlimDX.Matrix.Identity;
            }


            public VTexture GetTopVxTexture()
            {
                return ((State)stack.Peek()).Texture;
            }

            public void GetTopTextureState(out VTextureState r)
            {
                var s = (State)stack.Peek();
                r = s.TextureState;
            }

            public State GetTop()
            {
                return (State)stack.Peek();
            }


            /// <summary>
            /// After base.Reset these poison values mark the shadow as stale; the ForceLong type
            /// also makes newType true in Apply2, so the legacy or extended stage state is resent
            /// as well.
            /// </summary>
            public override void Reset()
            {
                base.Reset();

                // Force some states to change in the next apply, no matter what the current state is
                last.SamplerState.AddressU = Engine.TexAddress.ForceLong;
                last.Texture5State.t.Type = Zalrafen.Kernel.Engine.TexType.ForceLong;
                last.Mapping.M11 = float.NegativeInfinity; // NOTE: The first comparison is M11 and this is the only value that is known to be "never used"
            }

            /// <summary>
            /// Lookup for legacy texture-coordinate values of 8 or more, indexed by bits 16 to 18;
            /// for example 0x00030000 gives index 3, SourceCameraspacereflectionvector, and values
            /// 8 to 0xFFFF give index 0.
            /// </summary>
            Engine.LegacyTexUvSource[] MapLegacyTexUvSource = new Engine.LegacyTexUvSource[]
	        {
		        Engine.LegacyTexUvSource.SourcevxPosition,          //  < 0x00010000 Legacy UV Source
		        Engine.LegacyTexUvSource.SourceCameraspacenormal,   //  < 0x00020000 Legacy UV Source
		        Engine.LegacyTexUvSource.SourceCameraspaceposition, //  < 0x00030000 Legacy UV Source
		        Engine.LegacyTexUvSource.SourceCameraspacereflectionvector, // < 0x00040000 Legacy UV Source
                Engine.LegacyTexUvSource.SourceSphereMapping,       //  < 0x00050000 Legacy UV Source
	        
                Engine.LegacyTexUvSource.SourcevxPosition,           //  < 0x00060000
		        Engine.LegacyTexUvSource.SourcevxPosition,           //  < 0x00070000
                Engine.LegacyTexUvSource.SourcevxPosition,           //  < 0x00080000
	        };

            /// <summary>
            /// Diffs the top State against the shadow in four parts (texture handle, sampler, stage
            /// state, matrix) and sends only what changed, or everything when force is set.
            /// </summary>
            protected override void Apply2(bool force)
            {
                State s = (State)stack.Peek();

                // A missing or disposed texture is bound as the Null handle, and the sampler block
                // below is then skipped.
                var vxTexture = (s.Texture != null && !s.Texture.Disposed);
                var handle = vxTexture ? s.Texture.Handle : Engine.TextureHandle.Null;

                if (force || lastHandle.Handle != handle.Handle)
                {
                    GfxState.SetTexture(stage, handle);
                    lastHandle = handle;
                    last.Texture = s.Texture;
                }

                // The sampler is written only when a usable texture is bound; otherwise the shadow
                // stays stale, so the sampler goes out on the first apply that has a texture.
                if (force || !VSamplerState.FastEquals(ref last.SamplerState, ref s.SamplerState))
                {
                    if (vxTexture)
                    {
                        Engine.SamplerPara para = new Zalrafen.Kernel.Engine.SamplerPara();
                        para.AddressU = s.SamplerState.AddressU;
                        para.AddressV = s.SamplerState.AddressV;
                        para.AddressW = s.SamplerState.AddressW;

                        // Filter enums are narrowed through uint to byte for the engine's
                        // TexFilter, and anisotropy and max mip level are truncated to a byte.
                        para.MaxFilter = (Engine.TexFilter)(byte)(uint)s.SamplerState.MagFilter;
                        para.MinFilter = (Engine.TexFilter)(byte)(uint)s.SamplerState.MinFilter;
                        para.MipFilter = (Engine.TexFilter)(byte)(uint)s.SamplerState.MipFilter;
                        para.MaxAnisotropy = (byte)s.SamplerState.MaxAnisotropy;
                        para.MaxMipLevel = (byte)s.SamplerState.MaxMipLevel;
                        para.Srgb = (byte)(s.SamplerState.SrgbTexture ? 1 : 0);
                        para.BorderColor = (uint)s.SamplerState.BorderColor;
                        para.MipmapLodBias = s.SamplerState.MipMapLODBias;

                        GfxState.SetSampler(stage, ref para);
                        last.SamplerState = s.SamplerState;
                    }
                }

                // Set when the layer switches between the legacy and extended paths, so that stage
                // state is resent even if the values match.
                var newType = last.Texture5State.t.Type != s.Texture5State.t.Type;

                if(s.Texture5State.t.Type == Engine.TexType.TwoD)
                {

		                // Fixed-function ops go out only with no shader applied and on a pixel
		                // stage; otherwise applyNeeded is set so a later apply retries.
		                if (vrs.ShaderApplied == 0 && stage < MAX_PIXEL_STAGES)
		                {
                            if (force || newType || !VTextureState.FastEquals(ref last.TextureState, ref s.TextureState))
                            {
                                Engine.LegacyTexturePara para = new Zalrafen.Kernel.Engine.LegacyTexturePara();
				                para.ColorOp = s.TextureState.ColorOp;
				                para.ColorArg1 = s.TextureState.ColorArg1;
				                para.ColorArg2 = s.TextureState.ColorArg2;
				                para.ColorArgX = s.TextureState.ColorArg0;

				                para.AlphaOp = s.TextureState.AlphaOp;
				                para.AlphaArg1 = s.TextureState.AlphaArg1;
				                para.AlphaArg2 = s.TextureState.AlphaArg2;
				                para.AlphaArgX = s.TextureState.AlphaArg0;

				                para.ResultArg = s.TextureState.Result;
				                // Values below 8 pass through as the coordinate index itself;
				                // larger values take the UV source from the MapLegacyTexUvSource
				                // table.
				                if ((int) s.TextureState.TextureCoordinate < 8)
					                para.CoordIndex = (Engine.LegacyTexUvSource) (byte) (int) s.TextureState.TextureCoordinate;
				                else
					                para.CoordIndex = this.MapLegacyTexUvSource[((int) s.TextureState.TextureCoordinate >> 16) & 0x7];

				                para.Transform = (Engine.LegacyTexTransformFlags) (byte) s.TextureState.TransformFlags;
                                GfxState.SetLegacyStages(stage, ref para);
                                GfxState.SetStageColor(stage, (uint)s.TextureState.ConstColor);
                                last.TextureState = s.TextureState;
                                // Records TwoD so a later extended layer on this stage registers
                                // as a type change.
                                last.Texture5State.t.Type = Engine.TexType.TwoD;
                            }
		                }
		                else
		                {
			                applyNeeded = true;
		                }
                }
	            else	if (force || newType || !V5TextureState.FastEquals(ref last.Texture5State, ref s.Texture5State))
	            {
                        // The Array flipbook flag is derived from the bound texture on every send,
                        // overriding whatever the layer carried.
                        if (s.Texture != null && s.Texture.IsTexture2dArray)
                            s.Texture5State.t.Flipbook |= Engine.TexFlipbookFlags.Array;
                        else
                            s.Texture5State.t.Flipbook &= ~Engine.TexFlipbookFlags.Array;

                        // Extended path: the stage descriptor goes first, then each per-stage
                        // scalar follows as its own GfxState call.
                        GfxState.SetTextureStages(stage,ref s.Texture5State.t);
                        
                        GfxState.SetStageColor(stage, s.Texture5State.ConstColor);
                        GfxState.SetStageColorF(stage, s.Texture5State.ColorF);
                        GfxState.SetStageOpacity(stage, s.Texture5State.Opacity);
                        GfxState.SetStageTriplanarPower(stage, s.Texture5State.TriplanarPower);
                        GfxState.SetStageMaxRoughness(stage, s.Texture5State.MaxRoughness);
		                GfxState.SetStageScaleRoughness(stage, s.Texture5State.ScaleRoughness);
		                GfxState.SetStageShaderMipmapLodBias(stage, s.Texture5State.ShaderMipmapLodBias);
		                GfxState.SetStageFlipbookSpeed (stage, s.Texture5State.FlipbookSpeed);
		                GfxState.SetStageFlipbookOffset(stage, s.Texture5State.FlipbookOffset);

                        // The shadow keeps the state as sent, including the adjusted Array flag,
                        // for the next FastEquals.
                        last.Texture5State = s.Texture5State;
	            }

	            // Texture matrices follow the same rule as the fixed-function ops, for both paths:
	            // only pixel stages with no shader, else applyNeeded is set.
	            if (vrs.ShaderApplied == 0 && stage < MAX_PIXEL_STAGES)
	            {
			        if (force || last.Mapping != s.Mapping)
			        {
				        var mtx = Engine.Matrix44.FromSlim(ref s.Mapping);
                        GfxState.SetTexMatrix(stage, ref mtx);
                        last.Mapping = s.Mapping;
			        }
	            }
	            else
	            {
		            applyNeeded = true;
	            }
            }


            #region Setup
            /// <summary>
            /// Pushes the precomputed default layer for this stage index.
            /// </summary>
            public void Setup()
            {
                Setup(this.defaultState);
            }
            public void Setup(VTexture texture)
            {
                Setup(new State(texture, defaultTextureState, defaultSamplerState, MatrixEx.Identity));
            }
            public void Setup(VTexture texture, VTextureState textureState)
            {
                // The legacy texture state is used as given here, whatever its Usage; only the
                // overloads that also take a sampler check for Custom.
                Setup(new State(texture, textureState, defaultSamplerState, MatrixEx.Identity));
            }
            /// <summary>
            /// Non-Custom sampler or texture states are replaced by this stage's defaults, so
            /// callers can pass an unset struct to mean "default".
            /// </summary>
            public void Setup(VTexture texture, VSamplerState samplerState)
            {
                Setup(new State(texture, defaultTextureState, samplerState.Usage == VStructUsage.Custom ? samplerState : defaultSamplerState, MatrixEx.Identity));
            }
            public void Setup(VTexture texture, VTextureState textureState, VSamplerState samplerState)
            {
                Setup(new State(texture, textureState.Usage == VStructUsage.Custom ? textureState : defaultTextureState, samplerState.Usage == VStructUsage.Custom ? samplerState : defaultSamplerState, MatrixEx.Identity));
            }
            public void Setup(VTexture texture, VTextureState textureState, VSamplerState samplerState, SlimDX.Matrix mapping)
            {
                Setup(new State(texture, textureState.Usage == VStructUsage.Custom ? textureState : defaultTextureState, samplerState.Usage == VStructUsage.Custom ? samplerState : defaultSamplerState, mapping));
            }

            /// <summary>
            /// Extended layers take the sampler as given, with no Usage check, except this
            /// overload, which always uses the default sampler.
            /// </summary>
            public void Setup(VTexture texture, V5TextureState textureState)
            {
                Setup(new State(texture, textureState, defaultSamplerState, MatrixEx.Identity));
            }
            public void Setup(VTexture texture, V5TextureState textureState, VSamplerState samplerState)
            {
                Setup(new State(texture, textureState, samplerState, MatrixEx.Identity));
            }
            public void Setup(VTexture texture, V5TextureState textureState, VSamplerState samplerState, SlimDX.Matrix mapping)
            {
                Setup(new State(texture, textureState, samplerState, mapping));
            }
            #endregion

            #region SimpleSetup
            /// <summary>
            /// Rebuilds the top layer with a new texture through the legacy constructor, keeping
            /// its TextureState, sampler and mapping while its Texture5State becomes a fresh TwoD
            /// one.
            /// </summary>
            public void SetupTexture(VTexture texture)
            {
                var s = (State)stack.Peek();
                Setup(new State(texture, s.TextureState, s.SamplerState, s.Mapping));
          
            }

            #endregion
        }
        #endregion
    }
}
