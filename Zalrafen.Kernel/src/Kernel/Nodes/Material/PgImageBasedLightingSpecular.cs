/*
 * Describes a material stage that samples an environment texture for image-based specular lighting
 * and turns its editable properties into sampler and texture state for rendering. CreateMembers
 * builds every backing value and assigns it to one of the groups A, C, D or E. Serialize and
 * Deserialize move those values in one fixed order. Validate only rebuilds the parts whose group
 * flag is set in the groups it is given, then adds BGroup.pg to them. The nested sky-box subclass
 * reuses all of this with the same constructor defaults.
 */
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using SlimDX;
namespace Zalrafen.Kernel.Nodes.Material
{
#region PgImageBasedLightingSpecular: PgMaterialStage
/// <summary>
/// Material stage whose properties are stored as group or value members, so each property getter
/// reads the member's current value rather than a plain field.
/// </summary>
[MetaData]
public class PgImageBasedLightingSpecular 
: PgMaterialStage
{
    #region Constructors
    /// <summary>
    /// The setters called here write into backing members built by CreateMembers, so those members
    /// must exist by the time this body runs. Only a mapping of the no-transform IBL type gets its
    /// UV source switched to NormalReflect; any other mapping keeps its own setting.
    /// </summary>
    public PgImageBasedLightingSpecular(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
    {
        // Color replaces the RGB components, while Alpha only sets its target and leaves the other
        // fields at their defaults.
        Color = new ComponentFunction
        {
            Target = TexTarget.TargetColor,
            Mask = TexMask.ComponentsRGB,
            Operation = TexOperation.OpRep
        };

        Alpha = new ComponentFunction
        {
            Target = TexTarget.TargetAlpha
        };

        if (Mapping is PgMappingImageBasedLightingMappingNoTransform m)
            m.UvSource = TexUvSourceIbl.NormalReflect;
    }


    #endregion
    #region Properties
    /// <summary>
    /// Group property in BGroup.A; Validate re-reads the texture and rebuilds the sampler whenever
    /// this group is flagged.
    /// </summary>
    internal VGroupProperty<PgTextureStageSource> _Texture;
    /// <summary>
    /// The option list names the source types a user may pick for this slot.
    /// </summary>
    [VBindable(VBindableSupport.None)]
    [Sort(10, 1)]
    [PropertyGroupOption(typeof(PgEnvironmentTextureLoader),
                       typeof(PgTextureProperty),
                       typeof(PgGradient1D),
                       typeof(PgSvgFileLoaderWS),
                       typeof(PgSvgTextLoaderWS),
                       typeof(PgInternalTexture)
                       )]
    public virtual PgTextureStageSource Texture
    {
        get { return _Texture.Value; }
        set { _Texture.SetValue(value); }
    }

    /// <summary>
    /// Group property in BGroup.C; its UV source and optional transformation feed Validate.
    /// </summary>
    protected VGroupProperty<PgMapping> _Mapping;
    [VBindable(VBindableSupport.None)]
    [Sort(30, 1)]
    [PropertyGroupOption(typeof(PgMappingImageBasedLightingMappingNoTransform),
                       typeof(PgMappingImageBasedLightingMapping))]
    public virtual PgMapping Mapping
    {
        get { return _Mapping.Value; }
        set { _Mapping.SetValue(value); }
    }
    /// <summary>
    /// Gives internal code the group property itself rather than only its selected value.
    /// </summary>
    internal VGroupProperty<PgMapping> MappingProperty
    {
        get { return _Mapping; }
    }

    #region Color
    /// <summary>
    /// Holds the component function packed into one 32-bit integer.
    /// </summary>
    protected VInt32 _Color;
    [Sort(101, 2)]
    [VBindable(VBindableSupport.None)]
    [Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction Color
    {
        // Each get builds a fresh ComponentFunction from the packed value, so changing a field on
        // the returned object does nothing until it is assigned back.
        get { return new ComponentFunction { Value32 = _Color.Value }; }
        set { _Color.SetValue(value.Value32); }
    }
    #endregion
    #region Alpha
    protected VInt32 _Alpha;
    [Sort(102, 2)]
    [VBindable(VBindableSupport.None)]
    [Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction Alpha
    {
        get { return new ComponentFunction { Value32 = _Alpha.Value }; }
        set { _Alpha.SetValue(value.Value32); }
    }
    #endregion

    #region Amount
    /// <summary>
    /// Percentage: Validate divides it by 100, so the default of 100 gives an opacity factor of 1.
    /// </summary>
    protected VSingle _Amount;
    [Sort(103, 2)]
    [MinMax(0f, float.MaxValue, 0.2f)]
    [Percentage]
    [DefaultValue(100.0f)]
    public float Amount
    {
        get { return _Amount.Value; }
        set { _Amount.SetValue(value); }
    }
    #endregion

    #region PrefilterMethod
    /// <summary>
    /// Stored as an int in _PrefilterMethod, so the numeric values, not the declaration order, are
    /// what persist. Log2Power and Default are hidden from the editor but are still handled in
    /// Validate.
    /// </summary>
    public enum PowerDrop
    {
        [Zalrafen.Kernel.CModel.DisplayName("Linear")] Linear = 0,
        [Browsable(false)] Log2Power = 1,
        [Zalrafen.Kernel.CModel.DisplayName("Log2 Power")] Log2PowerNoLod = 3,
        [Browsable(false)] Default = 2,
        [Zalrafen.Kernel.CModel.DisplayName("Default")] DefaultNoLod = 4,
        [Zalrafen.Kernel.CModel.DisplayName("Ignore Roughness")] IgnoreRoughness = 5,
    }

    /// <summary>
    /// The default 3 is Log2PowerNoLod, matching the initial value set in CreateMembers.
    /// </summary>
    protected VInt32 _PrefilterMethod;
    [Sort(110, 3)]
    [VBindable]
    [DefaultValue(3)]
    public PowerDrop PrefilterMethod
    {
        get { return (PowerDrop)_PrefilterMethod.Value; }
        set { _PrefilterMethod.SetValue((int)value); }
    }
    #endregion
    #region Log2UserScale
    /// <summary>
    /// Copied into textureState.ScaleRoughness only by the two Log2 prefilter modes.
    /// </summary>
    protected VSingle _Log2UserScale;
    [Sort(111, 3)]
    [VBindable]
    [MinMax(0f, 1f, 0.001f)]
    [DefaultValue(1f)]
    public float Log2UserScale
    {
        get { return _Log2UserScale.Value; }
        set { _Log2UserScale.SetValue(value); }
    }
    #endregion
    #region Log2MipOffset
    /// <summary>
    /// Subtracted from the texture's mip count to give MaxRoughness, e.g. 10 mipmaps with offset 3
    /// gives 10 - 1 - 3 = 6.
    /// </summary>
    protected VSingle _Log2MipOffset;
    [Sort(112, 3)]
    [VBindable]
    [MinMax(0f, 14f, 0.5f)]
    [DefaultValue(3f)]
    public float Log2MipOffset
    {
        get { return _Log2MipOffset.Value; }
        set { _Log2MipOffset.SetValue(value); }
    }
    #endregion
    #region DefaultMinRoughness
    /// <summary>
    /// Only used by the Default modes to derive ScaleRoughness.
    /// </summary>
    protected VSingle _DefaultMinRoughness;
    [Sort(113, 3)]
    [VBindable]
    [MinMax(0f, 1f, 0.001f)]
    [DefaultValue(0.01f)]
    public float DefaultMinRoughness
    {
        get { return _DefaultMinRoughness.Value; }
        set { _DefaultMinRoughness.SetValue(value); }
    }
    #endregion

    #region LodBias
    /// <summary>
    /// Goes either to the sampler's mip bias or to the shader's bias, depending on the prefilter
    /// mode.
    /// </summary>
    protected VSingle _LodBias;
    [Sort(122, 4)]
    [VBindable]
    [MinMax(-16f, 16f, 0.02f)]
    [DefaultValue(0f)]
    public float LodBias
    {
        get { return _LodBias.Value; }
        set { _LodBias.SetValue(value); }
    }
    #endregion
    #region LimitDynamicRange
    /// <summary>
    /// Any value above zero turns on the TriplanarDynamic flag and is stored as TriplanarPower.
    /// </summary>
    protected VSingle _LimitDynamicRange;
    [Sort(123, 4)]
    [VBindable]
    [MinMax(0f, float.MaxValue, 0.02f)]
    [DefaultValue(0f)]
    public float LimitDynamicRange
    {
        get { return _LimitDynamicRange.Value; }
        set { _LimitDynamicRange.SetValue(value); }
    }
    #endregion
    #region Exposure
    /// <summary>
    /// Works in powers of two: Amount 50 with Exposure 1 gives 0.5 * 2 = an opacity of 1.
    /// </summary>
    protected VSingle _Exposure;
    [Sort(124, 4)]
    [VBindable]
    [MinMax(float.MinValue, float.MaxValue, 0.02f)]
    [DefaultValue(0f)]
    public float Exposure
    {
        get { return _Exposure.Value; }
        set { _Exposure.SetValue(value); }
    }
    #endregion
    
    #endregion

    public override string StaticName { get { return DN; } }

    public override string DisplayName { get { return ""; } }


    /// <summary>
    /// The group given to each member decides which Validate block recomputes after it changes: A
    /// texture, C mapping, D color, alpha and amount, E prefilter and range settings. Presets are
    /// selected before Collapsed is set because Texture and Mapping return the selected values.
    /// </summary>
    protected override void CreateMembers()
    {
        base.CreateMembers();

        _Texture = new VGroupProperty<PgTextureStageSource>(this, BGroup.A) { Favored = true };
        _Mapping = new VGroupProperty<PgMapping>(this, BGroup.C) { Favored = true };

        _Texture.SelectPreset<PgEnvironmentTextureLoader>();
        _Mapping.SelectPreset<PgMappingImageBasedLightingMappingNoTransform>();
        
        Texture.Collapsed = true;
        Mapping.Collapsed = true;

        _Color = new VInt32(BGroup.D, Component, 0);
        _Alpha = new VInt32(BGroup.D, Component, 0);

        _Amount = new VSingle(BGroup.D, Component, 100.0f);

        _PrefilterMethod = new VInt32(BGroup.E, Component, (int)PowerDrop.Log2PowerNoLod) { Favored = true };
        _Log2UserScale = new VSingle(BGroup.E, Component, 1.0f) { Favored = true };
        _Log2MipOffset = new VSingle(BGroup.E, Component, 3.0f) { Favored = true };
        _DefaultMinRoughness = new VSingle(BGroup.E, Component, 0.01f) { Favored = true };


        _LimitDynamicRange = new VSingle(BGroup.E, Component, 0.0f);
        _Exposure = new VSingle(BGroup.E, Component, 0.0f) { Favored = true };
        _LodBias = new VSingle(BGroup.E, Component, 0.0f) { Favored = true };
    }

    /// <summary>
    /// Writes version 1 and then the members in the exact order Deserialize reads them back.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
        base.Serialize(serializer, context);
        serializer.WriteVersion(1);

        serializer.Write(_Texture);
        serializer.Write(_Mapping);

        serializer.Write(_Color);
        serializer.Write(_Alpha);

        serializer.Write(_Amount);

        serializer.Write(_PrefilterMethod);
        serializer.Write(_Log2UserScale);
        serializer.Write(_Log2MipOffset);
        serializer.Write(_DefaultMinRoughness);

        serializer.Write(_LimitDynamicRange);
        serializer.Write(_Exposure);
        serializer.Write(_LodBias);
    }
    /// <summary>
    /// Reads the members positionally in the same order Serialize wrote them; reordering either
    /// side breaks loading of saved data.
    /// </summary>
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
        base.Deserialize(deserializer, context);
        int v = deserializer.ReadVersion(1);

        _Texture = (VGroupProperty<PgTextureStageSource>)deserializer.ReadObject();
        _Mapping = (VGroupProperty<PgMapping>)deserializer.ReadObject();

        _Color = (VInt32)deserializer.ReadObject();
        _Alpha = (VInt32)deserializer.ReadObject();

        _Amount = (VSingle)deserializer.ReadObject();

        _PrefilterMethod = (VInt32)deserializer.ReadObject();
        _Log2UserScale = (VSingle)deserializer.ReadObject();
        _Log2MipOffset = (VSingle)deserializer.ReadObject();
        _DefaultMinRoughness = (VSingle)deserializer.ReadObject();

        _LimitDynamicRange = (VSingle)deserializer.ReadObject();
        _Exposure = (VSingle)deserializer.ReadObject();
        _LodBias = (VSingle)deserializer.ReadObject();
    }

    #region IStructCompile Members

    /// <summary>
    /// Chosen in Validate from the texture itself; it drives the addressing modes and the UV source
    /// conversion.
    /// </summary>
    private enum TextureTypeEnum
    {
        CubeMap,
        LatLongMap,
    }
    /// <summary>
    /// Only set when group A is validated, so later validations reuse the last detected type; its
    /// initial value is CubeMap.
    /// </summary>
    private TextureTypeEnum textureType;
    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
        if (groups.HasFlag(BGroup.A))
        {
            VTexture tex = ((Texture as PgTextureSource)?.GetTexture());
            texture = tex;

            // A missing texture is treated as a lat-long map.
            textureType = (tex != null && tex.IsCubemap) ? TextureTypeEnum.CubeMap : TextureTypeEnum.LatLongMap;

            samplerState.MaxAnisotropy = 8;
            samplerState.Usage = VStructUsage.Custom; // disable Generate MipMaps
            // Cube maps clamp on every axis; lat-long maps wrap U and W so the horizontal seam
            // joins, and clamp V at the poles.
            if (textureType == TextureTypeEnum.CubeMap)
            {
                samplerState.AddressU = TexAddress.Clamp;
                samplerState.AddressV = TexAddress.Clamp;
                samplerState.AddressW = TexAddress.Clamp;
            }
            else
            {
                samplerState.AddressU = TexAddress.Wrap;
                samplerState.AddressV = TexAddress.Clamp;
                samplerState.AddressW = TexAddress.Wrap;

                samplerState.MinFilter = VTextureFilterMin.Anisotropic;
                samplerState.MagFilter = VTextureFilterMag.Anisotropic;
            }
            // Both branches end with anisotropic minification and magnification plus linear mip
            // filtering.
            samplerState.MinFilter = VTextureFilterMin.Anisotropic;
            samplerState.MagFilter = VTextureFilterMag.Anisotropic;
            samplerState.MipFilter = VTextureFilterMip.Linear;
        }

        if (groups.HasFlag(BGroup.D) || groups.HasFlag(BGroup.C) || groups.HasFlag(BGroup.A))
        {
            // Builds a new texture state, discarding earlier fields, which is why the following
            // block's condition includes every group that triggers this one.
            textureState = new V5TextureState(Color, Alpha);

            // Used as the UV source when no mapping is selected.
            TexUvSource uvSource = TexUvSource.Iblalteza;


            // Stays null when there is no mapping or it returns no transformation, and then the UV
            // transform is switched off.
            Matrix? m = null;

            if (Mapping != null)
            {
                uvSource = Mapping.UvSourceInternal;
                m = Mapping.Transformation;
            }
            if (m.HasValue)
            {
                transform = m.Value;
                textureState.t.UvTransform = TexUvTransform.Yes;
            }
            else
            {
                textureState.t.UvTransform = TexUvTransform.No;
            }

            // Lat-long textures need the matching lat-long variant of each IBL source; a source
            // not listed leaves the UV source as the newly built state holds it.
            if (textureType == TextureTypeEnum.LatLongMap)
            {
                switch (uvSource)
                {
                    case TexUvSource.Iblnormals: textureState.t.UvSource = TexUvSource.IbllatLongOriginal; break;
                    case TexUvSource.Iblreflect: textureState.t.UvSource = TexUvSource.IbllatLongReflect; break;
                    case TexUvSource.Iblalteza: textureState.t.UvSource = TexUvSource.IbllatLongAlteza; break;
                    case TexUvSource.Iblnormals2: textureState.t.UvSource = TexUvSource.IbllatLongOriginal2; break;
                    case TexUvSource.IblreflectSample: textureState.t.UvSource = TexUvSource.IbllatLongReflectSample; break;
                    default: break;
                }
            }
            else
            {
                textureState.t.UvSource = uvSource;
            }
        }
        // Runs on group E changes too, and also after every rebuild above, so a new texture state
        // always gets its opacity, roughness and bias values.
        if (groups.HasFlag(BGroup.D) || groups.HasFlag(BGroup.C) || groups.HasFlag(BGroup.A) || groups.HasFlag(BGroup.E))
        {
            // Clears the two dynamic flags so they are only set again below if still needed; other
            // extra bits are kept.
            TexExtra extra = textureState.t.Extra & (~(TexExtra.OpacityDynamic | TexExtra.TriplanarDynamic));
            TexRoughness roughness = TexRoughness.Linear;
            float effectiveOpacity = Amount / 100f * Misc.Pow(2, Exposure);

            VTexture tex = ((Texture as PgTextureSource)?.GetTexture());
            // Mip count minus one minus the offset, clamped to 0..14; without a texture the
            // previous MaxRoughness is kept.
            if (tex != null)
                textureState.MaxRoughness = Misc.Clamp(tex.Info.Mipmaps - 1 - Log2MipOffset, 0f, 14f);

            samplerState.MaxMipLevel = 0;

            // The NoLod modes, Linear and IgnoreRoughness put LodBias on the sampler and zero the
            // shader bias; Log2Power and Default do the reverse.
            switch (PrefilterMethod)
            {
                case PowerDrop.Linear:
                    roughness = TexRoughness.Power;
                    textureState.ShaderMipmapLodBias = 0;
                    samplerState.MipMapLODBias = LodBias;
                    break;
                case PowerDrop.Log2Power:
                case PowerDrop.Log2PowerNoLod:

                    textureState.ScaleRoughness = Log2UserScale;
                    if (PrefilterMethod == PowerDrop.Log2PowerNoLod)
                    {
                        roughness = TexRoughness.PowerView;
                        textureState.ShaderMipmapLodBias = 0;
                        samplerState.MipMapLODBias = LodBias;
                    }
                    else
                    {
                        roughness = TexRoughness.PowerLod;
                        textureState.ShaderMipmapLodBias = LodBias;
                        samplerState.MipMapLODBias = 0;
                    }
                    break;
                case PowerDrop.Default:
                case PowerDrop.DefaultNoLod:
                    // For DefaultMinRoughness 0.01: v = 2 / 0.0001 - 2 = 19998, sqrt is about
                    // 141.4, 2^(-10 / 141.4) is about 0.952, and (0.952 - 0.00098) / 0.9921 gives
                    // a ScaleRoughness of about 0.959.
                    float v = (2f / (DefaultMinRoughness * DefaultMinRoughness) - 2f);

                    textureState.ScaleRoughness = (Misc.Pow(2, -10f / Misc.Sqrt(v)) - 0.00098f) / 0.9921f;

                    if (PrefilterMethod == PowerDrop.DefaultNoLod)
                    {
                        roughness = TexRoughness.FilamentView;
                        textureState.ShaderMipmapLodBias = 0;
                        samplerState.MipMapLODBias = LodBias;
                    }
                    else
                    {
                        roughness = TexRoughness.FilamentLod;
                        textureState.ShaderMipmapLodBias = LodBias;
                        samplerState.MipMapLODBias = 0;
                    }
                    break;
                case PowerDrop.IgnoreRoughness:
                    roughness = TexRoughness.Linear;
                    textureState.ShaderMipmapLodBias = 0;
                    samplerState.MipMapLODBias = LodBias;
                    break;
            }

            // Opacity is flagged dynamic when Amount or Exposure is dynamic or when the computed
            // factor is anything but exactly 1.
            if (_Amount.IsDynamic || _Exposure.IsDynamic || effectiveOpacity != 1f)
                extra |= TexExtra.OpacityDynamic;

            if (LimitDynamicRange > 0)
            {
                extra |= TexExtra.TriplanarDynamic;
                textureState.TriplanarPower = LimitDynamicRange;
            }
            textureState.t.Extra = extra;
            textureState.t.Roughness = roughness;

            textureState.Opacity = effectiveOpacity;
        }

        // Adds BGroup.pg to the caller's flags after validation.
        groups |= BGroup.pg;
    }
    #endregion

    /// <summary>
    /// Uses the texture source's icon and returns null when no texture is selected.
    /// </summary>
    public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
        IDynamicIcon icon = Texture;
        if (icon == null)
            return null;
        return icon.GetImage(classIconProvider, renderer);
    }

    /// <summary>
    /// Forwards to the texture source's default edit member, or null without a texture.
    /// </summary>
    public override IMember DefaultEditMember
    {
        get
        {
            IDynamicEdit edit = Texture;
            if (edit == null)
                return null;
            return edit.DefaultEditMember;
        }
    }

    #region PgImageBasedLightingSpecularSkyBox : PgImageBasedLightingSpecular

    /// <summary>
    /// Nested subclass that applies the same constructor defaults and its own StaticName, and
    /// inherits all properties, serialization and validation unchanged.
    /// </summary>
    [MetaData]
    public class PgSkyBoxSpecular : PgImageBasedLightingSpecular
    {
        #region Constructors
        public PgSkyBoxSpecular(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
            Color = new ComponentFunction
            {
                Target = TexTarget.TargetColor,
                Mask = TexMask.ComponentsRGB,
                Operation = TexOperation.OpRep
            };

            Alpha = new ComponentFunction
            {
                Target = TexTarget.TargetAlpha
            };

            if (Mapping is PgMappingImageBasedLightingMappingNoTransform m)
                m.UvSource = TexUvSourceIbl.NormalReflect;
        }


        #endregion

        public override string StaticName { get { return DN; } }
    }

    #endregion
}
#endregion
}
