/*
 * Builds a texture material stage that expands one file URI into a whole texture set.
 * TextureSet.GetFiles returns the set's files keyed by usage. ValidateTextures drops entries with
 * no usage or a repeated usage, keeps those allowed by Targets, and loads at most eight of them.
 * For each one it fills a V5TextureState and a VSamplerState describing how that map feeds the
 * shader. Validate calls it when group A is invalid, then reapplies sampler (B), mapping (C) and
 * strength (D) settings over those per-stage arrays, so group A work must come before the other
 * groups in the same call. PgTextureStageSource is a separate abstract property-group base whose
 * hooks return empty defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.IO;
using System.Windows.Forms;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgAutoTexture : PgMaterialStage, IFlagRuntimeOptions
    {
        /// <summary>
        /// Empty preset list, so no presets are offered for this stage.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];

        #region Members

        /// <summary>
        /// Upper bound on loaded maps; textureStates and samplerStates are allocated with exactly
        /// this length.
        /// </summary>
        const int MAX_AUTO_STAGES = 8;

        private VUri _File;
        protected VInt32 _Targets;
        /// <summary>
        /// Every usage found in the texture set after dropping unsupported and repeated entries,
        /// whether or not Targets selects it.
        /// </summary>
        private TextureSetUsage haveTargets;

        protected VSingle _NormAmount;
        protected VSingle _DispAmount;
        protected VSingle _DispBias;

        private VGroupMethod _Reload;
        protected VGroupProperty<PgTextureSampler> _Sampler;
        protected VGroupProperty<PgMapping> _Mapping;

        #endregion

        /// <summary>
        /// Index into textures of the map used for the node icon; null until textures are loaded
        /// with a renderer.
        /// </summary>
        private int? imageIndex;
        private List<VResTexture> textures;
        private V5TextureState[] textureStates;
        private VSamplerState[] samplerStates;
        private TextureSetUsage currentUsage;
        /// <summary>
        /// Label built as "template: usages" after a renderer pass; DisplayName shows an empty
        /// string before then.
        /// </summary>
        private string currentUsageStr;

        private float dispAmount;
        private float dispBias;
        private float normAmount;

        public override string StaticName => DN;

        public override string DisplayName => this.currentUsageStr ?? "";

        #region Properties

        [VBindable()]
        [VCategory("Texture")]
        [DefaultValue(null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [DataPool(DataPoolEx.Placeholder, DataPoolFlags.AutoUse)]
        [Sort(1, 0)]
        public Uri File { get { return _File.Value; } set { _File.SetValue(value); } }
        public VUri FileProperty { get { return _File; } }

        [Sort(2, 0)]
        [VBindable(VBindableSupport.None)]
        [DefaultValue(TextureSetUsage.All)]
        public TextureSetUsage Targets { get { return (TextureSetUsage)_Targets.Value; } set { _Targets.SetValue((int)value); } }

        /// <summary>
        /// Runtime state for each flag of the Targets editor: a usage bit is reported Blocked when
        /// the loaded set contains that usage, otherwise None.
        /// </summary>
        FlagRuntimeOption IFlagRuntimeOptions.GetOption(object member, int flag)
        {
            if (Object.Equals(this._Targets, member))
            {
                // The flag value is treated directly as a TextureSetUsage bit.
                var bit = (TextureSetUsage)(flag);
                if ((haveTargets & bit) != 0)
                    return FlagRuntimeOption.Blocked;
            }
            return FlagRuntimeOption.None;
        }

        [Sort(10, 1)]
        [DefaultValue(100f)]
        [MinMax(0f, float.MaxValue, 0.2f)]
        [Percentage()]
        public float NormAmount { get { return _NormAmount.Value; } set { _NormAmount.SetValue(value); } }

        [Sort(10, 2)]
        [VBindable()]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float DispAmount { get { return _DispAmount.Value; } set { _DispAmount.SetValue(value); } }

        [Sort(11, 2)]
        [VBindable()]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float DispBias { get { return _DispBias.Value; } set { _DispBias.SetValue(value); } }

        /// <summary>
        /// Invalidating every group makes the next Validate reload the files and rebuild all stage
        /// state.
        /// </summary>
        [Sort(3, 0)]
        void Reload(object sender, EventArgs e) { Invalidate(BGroup.All); }

        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(typeof(PgTextureSamplerSimple), typeof(PgTextureSamplerAdvanced))]
        public virtual PgTextureSampler Sampler { get { return _Sampler.Value; } set { _Sampler.SetValue(value); } }

        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(typeof(PgMappingNoTransform), typeof(PgMapping2D), typeof(PgMapping3DPlain), typeof(PgMappingTriplanar), typeof(PgMappingProjection))]
        public PgMapping Mapping { get { return _Mapping.Value; } set { _Mapping.SetValue(value); } }


        #endregion

        #region Constructor etc

        public PgAutoTexture(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _File = new VUri(BGroup.A, this.Component);
            _File.Favored = true;

            // Targets sits in groups A, B and C, so changing it reloads textures and also
            // reapplies sampler and mapping settings.
            _Targets = new VInt32(BGroup.A | BGroup.B | BGroup.C, this.Component, (int)(TextureSetUsage.All))
            {
                Favored = true,
            };

            _Sampler = new VGroupProperty<PgTextureSampler>(this, BGroup.B)
            {
                Favored = true
            };

            _Mapping = new VGroupProperty<PgMapping>(this, BGroup.C)
            {
                Favored = true
            };

            _Reload = new VGroupMethod(this, "Reload", true, "*")
            {
                ImageResourceName = "AppIcons.MenueBar.Update",
            };

            // Default mapping is no transform; the sampler starts from the first simple preset, or
            // null if there is none.
            this._Mapping.SelectPreset<PgMappingNoTransform>(null);
            this._Sampler.SelectPreset<PgTextureSamplerSimple>(PgTextureSamplerSimple.PRESETS.FirstOrDefault());

            // All three strengths are in group D, which Validate only copies into cached fields
            // without reloading anything.
            this._NormAmount = new VSingle(BGroup.D, Component, 100);
            this._DispAmount = new VSingle(BGroup.D, Component, 1);
            this._DispBias = new VSingle(BGroup.D, Component, 0);
        }

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 added the three strength values; the write order here must match the read
            // order in Deserialize.
            serializer.WriteVersion(2);
            serializer.Write(_File);
            serializer.Write(_Targets);

            serializer.Write(_Sampler);
            serializer.Write(_Mapping);
            serializer.Write(_Reload);

            serializer.Write(_NormAmount);
            serializer.Write(_DispAmount);
            serializer.Write(_DispBias);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var version = deserializer.ReadVersion(2);
            _File = (VUri)deserializer.ReadObject();
            _Targets = (VInt32)deserializer.ReadObject();

            _Sampler = (VGroupProperty<PgTextureSampler>)deserializer.ReadObject();
            _Mapping = (VGroupProperty<PgMapping>)deserializer.ReadObject();
            _Reload = (VGroupMethod)deserializer.ReadObject();


            // Streams older than version 2 hold no strengths, so fresh members get the same
            // defaults as CreateMembers (100, 1, 0).
            _NormAmount = version >= 2 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.D, Component, 100);
            _DispAmount = version >= 2 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.D, Component, 1);
            _DispBias = version >= 2 ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.D, Component, 0);

        }
        #endregion

        #endregion

        #region Interface

        public override void InvokeMethod(VGroupMethod method, object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
        {
            // The reload command is handled locally first, then the base still receives every
            // method call.
            if (method == _Reload) Reload(sender, e);
            base.InvokeMethod(method, sender, e, renderItem, MethodCalled);
        }
        #endregion

        #region Memebers

        public override void GetResourceURIs(UriManager uriManager, object context, List<Uri> fillMe)
        {
            base.GetResourceURIs(uriManager, context, fillMe);
            // Runs ValidateTextures without a renderer, so only URIs are collected. It still
            // recomputes haveTargets and clears imageIndex as a side effect.
            fillMe.AddRange(ValidateTextures(uriManager));
        }

        public override void ReplaceResourceURI(Uri oldUri, Uri newUri)
        {
            throw new NotImplementedException("PgAutoTexture");
        }

        /// <summary>
        /// With a null renderer this only gathers file URIs. With a renderer it also acquires
        /// textures, fills the per-stage states and refreshes the usage label.
        /// </summary>
        private Uri[] ValidateTextures(UriManager uriManager, VRenderer renderer = null)
        {
            // haveTargets and imageIndex are reset on every call, whichever mode is used.
            this.haveTargets = TextureSetUsage.None;

            var ret = new List<Uri>();

            if (renderer != null)
            {
                this.currentUsage = TextureSetUsage.None;
                this.currentUsageStr = null;
            }

            this.imageIndex = null;
            var targets = this.Targets;
            
            var kvps = TextureSet.GetFiles(this.File, uriManager, out var templateName);


            TextureSetUsage have = TextureSetUsage.None;
            // The first entry for each usage wins. For example, a second Normal file is skipped
            // with a warning. ToArray runs the filter at once, so have is complete before it is
            // stored in haveTargets.
            kvps = kvps.Where(kvp =>
            {
                if (kvp.Key == TextureSetUsage.None)
                {
                    VLog.Warning(this.Component, $"Unsupported texture usage: {kvp.Value}", VPopup.DesignOnly);
                    return false;
                }

                if (have.HasFlag(kvp.Key))
                {
                    VLog.Warning(this.Component, $"Multiple texture usage {kvp.Key}: {kvp.Value}", VPopup.DesignOnly);
                    return false;
                }

                have |= kvp.Key;

                return true;
            })
            .ToArray();

            this.haveTargets = have;

            have = TextureSetUsage.None;

            // Second pass keeps only usages enabled in Targets. This happens after haveTargets is
            // stored, so haveTargets ignores the Targets selection.
            kvps = kvps.Where(kvp =>
            {
                if (!targets.HasFlag(kvp.Key)) return false;
                have |= kvp.Key;
                return true;
            })
            .ToArray();

            // Starts at All so that the first single usage below it replaces it. The stage holding
            // the numerically lowest usage becomes imageIndex.
            TextureSetUsage idxUse = TextureSetUsage.All;

            // Extra files beyond the cap are ignored. For example, 10 matching files load only the
            // first 8 in array order.
            int numUse = Math.Min(kvps.Length, MAX_AUTO_STAGES);

            for (int i = 0; i < numUse; i++)
            {
                VResTexture texture = null;

                // A non-empty tag GUID switches loading to the Cinema 4D resource path. Those
                // textures contribute no URI to the returned list.
                var c4d = Sys.Cinema4dManager.GetCinema4dTag(this);
                var gamma = GammaAndPremul.UseGamma;

                // Color-like maps are loaded with gamma, and base color additionally premultiplies
                // in linear space. Gloss, roughness, opacity and displacement are read without
                // gamma, and normal maps get their own mode. Any other usage keeps UseGamma.
                switch (kvps[i].Key)
                {
                    case TextureSetUsage.BaseColor: gamma = GammaAndPremul.UseGamma | GammaAndPremul.v1_PremultiplyLinear; break;
                    case TextureSetUsage.AmbientOcclusion: gamma = GammaAndPremul.UseGamma; break;
                    case TextureSetUsage.Emissive: gamma = GammaAndPremul.UseGamma; break;
                    case TextureSetUsage.Specular:  gamma = GammaAndPremul.UseGamma; break;
                    case TextureSetUsage.Gloss: gamma = GammaAndPremul.NoGamma; break;
                    case TextureSetUsage.Roughness: gamma = GammaAndPremul.NoGamma; break;
                    case TextureSetUsage.Normal: gamma = GammaAndPremul.NormalMap; break;
                    case TextureSetUsage.Opacity: gamma = GammaAndPremul.NoGamma; break;
                    case TextureSetUsage.Displacement: gamma = GammaAndPremul.NoGamma; break;
                }
                
                if (renderer != null)
                {
                    var device = renderer.Device;

                    // The texture previously held in slot i is released before the new one is
                    // requested, so reloading does not keep both.
                    texture = (textures != null && textures.Count > i) ? textures[i] : null;
                    
                    if (texture != null)
                        renderer.ResourceManager.UngetResource(this.Component, texture);

                    if (c4d != Guid.Empty)
                    {
                        texture = (VResTexture)renderer.ResourceManager.GetResource(this.Component, null,
                                        Zalrafen.ImageProc.AdvImageToTexture.RG_C4D.Singleton,
                                        new Zalrafen.ImageProc.AdvImageToTexture.PS_C4D(
                                                c4d, Sys.Cinema4dManager.GetTextureUsage(this)),
                                        device);
                    }
                    else
                    {
                        texture = (VResTexture)renderer.ResourceManager.GetResource(this.Component, null,
                                        Zalrafen.ImageProc.AdvImageToTexture.RG.Singleton,
                                        new Zalrafen.ImageProc.AdvImageToTexture.PS(
                                                kvps[i].Value, false, false, true, Zalrafen.ImageProc.VAdvImageResize.Auto, Zalrafen.ImageProc.VAdvImageResize.Auto, 
                                                this.GetHashCode(), false,
                                                gamma),
                                        device);
                    }

                    // Lazy allocation: both state arrays have MAX_AUTO_STAGES entries, so every i
                    // below numUse fits.
                    if (textures == null) textures = new List<VResTexture>();
                    if (textureStates == null) textureStates = new V5TextureState[MAX_AUTO_STAGES];
                    if (samplerStates == null) samplerStates = new VSamplerState[MAX_AUTO_STAGES];

                    // i grows from 0 and the list only grows by appending, so i is never more than
                    // one past the end.
                    if (i >= textures.Count) textures.Add(texture); else textures[i] = texture;

                }

                if (c4d == Guid.Empty)
                    ret.Add(kvps[i].Value);

                if (renderer != null)
                {
                    // Baseline UV settings. Validate's group C step later replaces UvSource and
                    // UvTransform with the mapping's values.
                    textureStates[i].t.Type = TexType.V5Normal;
                    textureStates[i].t.UvSource = TexUvSource.Auto;
                    textureStates[i].t.UvTransform = TexUvTransform.Matrix;

                    var use = kvps[i].Key;

                    if (use < idxUse)
                    {
                        idxUse = use;
                        this.imageIndex = i;
                    }

                    this.currentUsage |= use;

                    // Routes each map to its shader target. Base color and occlusion modulate the
                    // primary color, and base color also resets alpha prep. Normal maps commit
                    // alpha instead of modulating. Emissive, specular and normal read only the red
                    // channel mask.
                    switch (use)
                    {
                        case TextureSetUsage.BaseColor:
                            textureStates[i].t.ColorTarget = TexTarget.CPri;
                            textureStates[i].t.ColorOp = TexOperation.Modulate;
                            textureStates[i].t.AlphaTarget = TexTarget.Reset_APrep;
                            break;

                        case TextureSetUsage.AmbientOcclusion:
                            textureStates[i].t.ColorTarget = TexTarget.CPri;
                            textureStates[i].t.ColorOp = TexOperation.Modulate;
                            textureStates[i].t.AlphaTarget = TexTarget.None;
                            break;

                        case TextureSetUsage.Emissive:
                            textureStates[i].t.ColorTarget = TexTarget.CSpc;
                            textureStates[i].t.ColorOp = TexOperation.Modulate;
                            textureStates[i].t.AlphaTarget = TexTarget.None;
                            textureStates[i].t.ColorMask = TexMask.Red;
                            break;

                        case TextureSetUsage.Specular:
                            textureStates[i].t.ColorTarget = TexTarget.CSpcEdge;
                            textureStates[i].t.ColorOp = TexOperation.Modulate;
                            textureStates[i].t.AlphaTarget = TexTarget.None;
                            textureStates[i].t.ColorMask = TexMask.Red;
                            break;

                        case TextureSetUsage.Gloss:
                            textureStates[i].t.ColorTarget = TexTarget.CEdge;
                            textureStates[i].t.ColorOp = TexOperation.Modulate;
                            textureStates[i].t.AlphaTarget = TexTarget.None;
                            break;

                        case TextureSetUsage.Roughness:
                            textureStates[i].t.ColorTarget = TexTarget.Roughness;
                            textureStates[i].t.ColorOp = TexOperation.Modulate;
                            textureStates[i].t.AlphaTarget = TexTarget.None;
                            break;

                        case TextureSetUsage.Normal:
                            textureStates[i].t.ColorTarget = TexTarget.Normal;
                            textureStates[i].t.ColorOp = TexOperation.CommitAlpha;
                            textureStates[i].t.AlphaTarget = TexTarget.None;
                            textureStates[i].t.ColorMask = TexMask.Red;
                            break;

                        case TextureSetUsage.Opacity:
                            textureStates[i].t.ColorTarget = TexTarget.AFill;
                            textureStates[i].t.ColorOp = TexOperation.Modulate;
                            textureStates[i].t.AlphaTarget = TexTarget.None;
                            break;

                        case TextureSetUsage.Displacement:
                            textureStates[i].t.ColorTarget = TexTarget.DispPrep;
                            textureStates[i].t.ColorOp = TexOperation.Modulate;
                            textureStates[i].t.AlphaTarget = TexTarget.None;
                            break;
                    }

                    var info = textures[i].Texture.Info;
                    

                    // Fills the stage's sRGB sampler flag and color prep from the loaded texture's
                    // info, which is why Validate preserves SrgbTexture.
                    EngineApi.SetTextureGamma(ref info, ref samplerStates[i].SrgbTexture, ref textureStates[i].t.ColorPrep);
                }
            }

            if (renderer != null)
            {
                this.currentUsageStr = $"{templateName}: {currentUsage}";


                // Drops textures left over from an earlier, larger set and releases them, so the
                // list length equals numUse.
                while (textures != null && textures.Count > numUse)
                {
                    var tex = textures[textures.Count - 1];
                    textures.RemoveAt(textures.Count - 1);
                    if (tex != null)
                        renderer.ResourceManager.UngetResource(this.Component, tex);
                }
            }

            return ret.ToArray();
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                this.ValidateTextures(renderer.UriManager, renderer);

                // The normal and displacement strength properties are hidden when the set has no
                // map of that kind, regardless of Targets.
                _NormAmount.Hidden = (haveTargets & TextureSetUsage.Normal) == 0;
                
                _DispAmount.Hidden = (haveTargets & TextureSetUsage.Displacement) == 0;
                _DispBias.Hidden = (haveTargets & TextureSetUsage.Displacement) == 0;

            }

            // Also runs after group A, because a reload may have filled new sampler slots.
            // SrgbTexture is saved and written back so the per-texture value survives
            // SetupSamplerState.
            if (groups.HasFlag(BGroup.B) | groups.HasFlag(BGroup.A))
            {
                if (samplerStates != null)
                    for (int i = 0; i < samplerStates.Length; i++)
                    {
                        var srgb = samplerStates[i].SrgbTexture;
                        this.SetupSamplerState(ref samplerStates[i], Sampler, TexAddress.Repeat);
                        samplerStates[i].SrgbTexture = srgb;                        
                    }
            }
            if (groups.HasFlag(BGroup.C) | groups.HasFlag(BGroup.A))
            {
                // SetupMapping fills the base textureState, and its UV settings are copied into
                // every one of the eight stage slots.
                SetupMapping(Mapping);

                if (textureStates != null)
                    for (int i = 0; i < textureStates.Length; i++)
                    {
                        textureStates[i].t.UvSource = this.textureState.t.UvSource;
                        textureStates[i].t.UvTransform = this.textureState.t.UvTransform;
                    }
            }

            if (groups.HasFlag(BGroup.D))
            {
                dispAmount = DispAmount;
                dispBias = DispBias;
                // Converts the percentage to a factor, e.g. 100 becomes 1.0 and 50 becomes 0.5.
                normAmount = NormAmount / 100;
            }

        }
        #endregion

        public override IMember DefaultEditMember => this._File;

        public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            if (this.imageIndex.HasValue)
            {
                // imageIndex is only set during a renderer pass, where it is below numUse, so the
                // index lies within textures.
                return this.textures[this.imageIndex.Value].GetIcon(renderer);
            }
            return base.GetImage(classIconProvider, renderer);
        }

        int restoreTexCount;
        public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            // Calls the device texture Restore once per counted texture, then zeroes the count so
            // a repeated Restore does nothing.
            for (int i = 0; i < restoreTexCount; i++)
                device.VRS.Texture.Restore();

            restoreTexCount = 0;

            // Displacement state is only written back when the loaded set contains a displacement
            // map.
            if ((this.haveTargets & TextureSetUsage.Displacement) != 0)
            {
                device.GfxState.DisplacementAmount = RestoreDisplacementAmount;
                device.GfxState.DisplacementBias = RestoreDisplacementBias;
            }
        }

        /// <summary>
        /// Values written back into the device's displacement state by Restore.
        /// </summary>
        float RestoreDisplacementAmount, RestoreDisplacementBias;
    }

    /// <summary>
    /// Abstract property-group base for texture sources. Its overridable members return null or do
    /// nothing until a subclass provides them.
    /// </summary>
    [MetaData()]
    public abstract class PgTextureStageSource : PropertyGroup, IDynamicEdit, IDynamicIcon, IExposeToSolidLayer
    {
        #region Constructor etc

        public PgTextureStageSource(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var version = deserializer.ReadVersion(1);
        }
        #endregion

        #endregion

        #region Memebers

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Every validation ORs BGroup.pg into the caller's groups, whatever groups were passed
            // in.
            groups |= BGroup.pg;
        }

        #endregion

        #region IDynamicEdit & IDynamicIcon

        public virtual System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return null;
        }

        public virtual void ExposeToSolidLayer() { }
        protected internal virtual void NotifyLayout(Layers.LayoutEngine layout) { }

        #endregion

        #region IDynamicEdit

        public virtual IMember DefaultEditMember => null;

        #endregion
    }
}
