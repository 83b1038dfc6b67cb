/*
 * Abstract material stage that binds a texture, its sampler state and a UV transform to the next
 * texture stage while rendering. Derived stages fill texture, textureState and samplerState, and
 * can use SetupSamplerState and SetupMapping to translate sampler and mapping groups. Setup pushes
 * this state through device.VRS.Texture and records in fields what it changed, including the
 * device displacement values for displacement maps. Restore reads those flags to undo exactly
 * that, so Setup and Restore must be called in pairs on the same instance.
 */
namespace Zalrafen.Kernel.Nodes.Material
{
    using System.Runtime.Serialization;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Utilities;
    using System.Collections.Generic;
    using System.Drawing;
    using Zalrafen.Kernel.Properties;

    [MetaData()]
    public abstract class PgMaterialStage : PgMaterialElement, IDynamicEdit, IDynamicIcon
    {
        protected VTexture texture;
        protected V5TextureState textureState;
        protected VSamplerState samplerState;

        /// <summary>
        /// Set by SetupMapping only when the mapping is a projection with a transformation, so that
        /// Setup can refresh the transform on each draw.
        /// </summary>
        protected PgMappingProjection projectionLateUpdate;
        protected SlimDX.Matrix transform;
        /// <summary>
        /// Optional matrix combined with the stage's own transform; when it is set, Setup always
        /// uses the Transform UV mode.
        /// </summary>
        public SlimDX.Matrix? extraMatrix;

        public PgMaterialStage(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }


        protected override void CreateMembers()
        {
            base.CreateMembers();
        }
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        /// <summary>
        /// A missing or disabled sampler group yields fixed defaults: the given address mode on all
        /// three axes, anisotropic min and mag with linear mip, anisotropy 8, no sRGB, and zero
        /// border, bias and mip level.
        /// </summary>
        protected void SetupSamplerState(ref VSamplerState ss, PgTextureSampler s, TexAddress defaultAddress)
        {
            if (s == null
                || !s.IsEnabled)
            {
                ss.AddressU = defaultAddress;
                ss.AddressV = defaultAddress;
                ss.AddressW = defaultAddress;
                ss.BorderColor = 0;
                ss.DMapOffset = 0;
                ss.ElementIndex = 0;
                ss.MagFilter = VTextureFilterMag.Anisotropic;
                ss.MinFilter = VTextureFilterMin.Anisotropic;
                ss.MipFilter = VTextureFilterMip.Linear;
                ss.MaxAnisotropy = 8;
                ss.MaxMipLevel = 0;
                ss.MipMapLODBias = 0;
                ss.SrgbTexture = false;
                ss.Usage = VStructUsage.Custom;
                return;
            }

            var sp = s.SamplerPara;

            ss.AddressU = sp.AddressU;
            ss.AddressV = sp.AddressV;
            ss.AddressW = sp.AddressW;
            // The source names the magnification filter MaxFilter; its value goes through
            // ToGfxFilter and is cast to the Mag enum.
            ss.MagFilter = (VTextureFilterMag)ToGfxFilter(sp.MaxFilter);
            ss.MinFilter = ToGfxFilter(sp.MinFilter);
            // An anisotropic mip filter is mapped to Linear instead of being cast from the Min
            // value.
            ss.MipFilter = sp.MipFilter == TexFilter.Anisotropic ? VTextureFilterMip.Linear : (VTextureFilterMip)ToGfxFilter(sp.MipFilter);

            // Anisotropy is clamped to 1..16, so 0 becomes 1 and 32 becomes 16.
            ss.MaxAnisotropy = Engine.Misc.Clamp(sp.MaxAnisotropy, 1, 16);
            ss.MaxMipLevel = sp.MaxMipLevel;
            ss.SrgbTexture = (sp.Srgb != 0);
            // unchecked lets a border color above int.MaxValue wrap to a negative int instead of
            // throwing in a checked build.
            ss.BorderColor = unchecked((int)sp.BorderColor);
            ss.MipMapLODBias = sp.MipmapLodBias;
            ss.Usage = VStructUsage.Custom;
            // Only this branch sets AnimFilter; the default branch leaves whatever value ss
            // already held.
            ss.AnimFilter = s.AnimFilter;
        }

        /// <summary>Maps the Engine filter to the Gfx filters by name; Mag, Min and Mip share their values.</summary>
        internal static VTextureFilterMin ToGfxFilter(TexFilter f) {
            switch (f) {
                // Point and Nearest give Point, Linear and Smooth give Linear, Anisotropic stays
                // Anisotropic, and any other value gives None.
                case TexFilter.Point: case TexFilter.Nearest: return VTextureFilterMin.Point;
                case TexFilter.Linear: case TexFilter.Smooth: return VTextureFilterMin.Linear;
                case TexFilter.Anisotropic: return VTextureFilterMin.Anisotropic;
                default: return VTextureFilterMin.None;
            }
        }

        protected void SetupMapping(PgMapping pgMapping)
        {
            var m = pgMapping;
            // Cleared first, so a stage whose mapping no longer has a projection stops
            // late-updating.
            projectionLateUpdate = null;
            if (m == null
                || !pgMapping.IsEnabled)
            {
                // With no mapping, or a disabled one, the stage reads the first UV set directly;
                // transform and TriplanarPower keep their previous values.
                textureState.t.UvSource = TexUvSource.TexCoords0;
                textureState.t.UvTransform = TexUvTransform.Direct;
                return;
            }

            textureState.t.UvSource = m.UvSourceInternal;

            var tr = m.Transformation;
            if (tr != null)
            {
                transform = tr.Value;
                textureState.t.UvTransform = TexUvTransform.Transform;

                // Stays null for mapping types other than projections.
                projectionLateUpdate = m as PgMappingProjection;
            }
            else
            {
                textureState.t.UvTransform = TexUvTransform.Direct;
            }

            if (m is PgMappingTriplanar)
            {
                // Only triplanar mappings set the power: Sharpness is clamped to 0..25, so 40
                // gives 25.
                textureState.TriplanarPower = Engine.Misc.Clamp((m as PgMappingTriplanar).Sharpness, 0f, 25f);
            }
        }

        public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
        {
            if (texture != null)
            {
                var t = texture.Info;
                // The sampler's sRGB flag and the colour preparation are passed by ref, so the
                // gamma call can adjust them from the texture info on each draw.
                EngineApi.SetTextureGamma(ref t, ref samplerState.SrgbTexture, ref textureState.t.ColorPrep);
            }

            if (projectionLateUpdate != null)
            {
                // A projection can recompute its matrix on each draw; a null result keeps the last
                // transform.
                var x = projectionLateUpdate.LateUpdate();
                if (x != null)
                    transform = x.Value;
            }

            bool fromAbove = false;
            bool mappingFromAbove = false;

            // Only texture stages are checked for from-above sampler and mapping variants and for
            // a texture whose jitter needs updating.
            var textureStage = this as PgTextureStage;
            if (textureStage != null)
            {
                fromAbove = (textureStage.Sampler is PgTextureSamplerFromAbove);
                mappingFromAbove = (textureStage.Mapping is PgMappingFromAbove);

                var t = textureStage.Texture as PgTextureProperty;
                if (t != null)
                {
                    var tex = t.Texture;
                    if (tex != null)
                        tex.UpdateJitter();
                }
            }

            // The material context receives the texture state by ref before it is sent to the
            // device.
            mtrl.Update(ref textureState);

            if (extraMatrix != null)
            {
                var ts = textureState;

                var ed = extraMatrix.Value;
                SlimDX.Matrix newMat;
                // With an existing transform, the extra matrix is multiplied as extra × transform;
                // otherwise the extra matrix is used alone.
                if (ts.t.UvTransform == TexUvTransform.Transform)
                    newMat = SlimDX.Matrix.Multiply(ed, transform);
                else
                    newMat = ed;

                ts.t.UvTransform = TexUvTransform.Transform;

                // The result is stored for Restore, which pops the texture stage only when it is
                // true, and is also passed to the node's overflow report.
                restoreTex = device.VRS.Texture.Setup(VTextureStage.Next, texture, ts, samplerState, newMat, fromAbove, mappingFromAbove);
            }
            else
            {
                restoreTex = device.VRS.Texture.Setup(VTextureStage.Next, texture, textureState, samplerState, transform, fromAbove, mappingFromAbove);
            }

            if (absNode != null)
                absNode.ReportOverflowError(restoreTex);

            var d = this as PgDisplacementMap;
            if (d != null)
            {
                //Displacement is a little strange, and uses the main distortion buffers for the displacement params :(
                RestoreDisplacement = true;
                // The current device values are saved before they are replaced by the map's Amount
                // and Bias, so Restore can put them back.
                RestoreDisplacementAmount = device.GfxState.DisplacementAmount;
                RestoreDisplacementBias = device.GfxState.DisplacementBias;
                device.GfxState.DisplacementAmount = d.Amount;
                device.GfxState.DisplacementBias = d.Bias;
            }
        }

        /// <summary>
        /// Restore flags written by Setup; Restore resets each one, so a second Restore without a
        /// new Setup changes nothing.
        /// </summary>
        bool restoreTex = false;
        bool RestoreDisplacement = false;
        float RestoreDisplacementAmount;
        float RestoreDisplacementBias;

        public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            if (restoreTex)
            {
                device.VRS.Texture.Restore();
                restoreTex = false;
            }
            if (RestoreDisplacement)
            {
                RestoreDisplacement = false;
                device.GfxState.DisplacementAmount = RestoreDisplacementAmount;
                device.GfxState.DisplacementBias = RestoreDisplacementBias;
            }
        }

        /// <summary>
        /// The base stage supplies no image; overriding stages can return one.
        /// </summary>
        public virtual Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return null;
        }

        public virtual IMember DefaultEditMember => null;

        /// <summary>
        /// The base stage offers no presets.
        /// </summary>
        public static IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };
    }
}
