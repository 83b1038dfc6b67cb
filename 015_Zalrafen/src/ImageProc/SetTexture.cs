/*
 * Defines a scene node that binds one texture resource to a texture stage along with its sampler
 * and texture-stage settings. It also defines MappingData, the value type that carries coordinate
 * addressing, border colour and the texture transform. Every setting lives in a property wrapper
 * tagged with a BGroup. ValidateComponent2 rebuilds the cached state structs only for the groups
 * passed in, and each block adds follow-on groups to its result. SetupAbs hands the cached
 * texture, stage, states and combined mapping matrix to device.VRS.Texture.Setup, and RestoreAbs
 * undoes that. Serialize and Deserialize walk the wrappers in one fixed order, so the two lists
 * must change together.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace Zalrafen.ImageProc
{
    /// <summary>
    /// Applies one texture to a stage. IDynamicIcon lets the designer show the bound texture's own
    /// icon, and IManagedCategories orders and collapses the property categories named in
    /// GetSortedCats and GetDefaultCollapsed.
    /// </summary>
    [VToolBoxItem("Texture", "", "Icons.Texture.png", "Zalrafen.Nodes.Design", WizardBaseType = "Zalrafen.Designer.Shared.IToolBoxWizard, Zalrafen.Designer", WizardType = "Zalrafen.Nodes.Design.TextureWizard, Zalrafen.Nodes.Design")]
    [ClassIcon("Icons.Texture.png", "Zalrafen.Nodes.Design")]
    [Sort(10)]
    [System.ComponentModel.Category("Texture")]
    public class SetTexture : VSingleLinkable, IDynamicIcon, IManagedCategories
    {
        #region Types

        /// <summary>
        /// Each setting is a wrapper rather than a plain value. The BGroup given to it in the
        /// constructor matches the block of ValidateComponent2 that reads it: Stage and Texture use
        /// RendererPersist, Mapping uses VRS, filters and Advanced values use Device, and shading,
        /// bump and constant colour use Texture.
        /// </summary>
        protected VInt32            _Stage;
        protected VResourceProperty _Texture;
        protected VValueType        _Shading;
        protected VValueType        _Mapping;
        protected VInt32            _FilterMag;
        protected VInt32            _FilterMin;
        protected VInt32            _FilterMipmap;
        protected VColor            _ConstantColor;
        /// <summary>
        /// A percentage, not a byte; ValidateComponent2 scales it to 0–255 before packing it into
        /// the constant colour.
        /// </summary>
        protected VSingle           _ConstantAlpha;
        protected VInt32            _AdvancedMaxMipLevel;
        protected VInt32            _AdvancedMaxAnisotropy;
        protected VSingle           _AdvancedMipMapLODBias;
        protected VBoolean          _AdvancedGammaCorrection;
        protected VInt32            _AdvancedTextureSet;
        protected VInt32            _AdvancedDMapOffset;
        protected VSingle           _BumpLumaOffset;
        protected VSingle           _BumpLumaScale;
        /// <summary>
        /// Bump00 to Bump11 are copied one-to-one into the same-named fields of state_ts in the
        /// Texture block.
        /// </summary>
        protected VSingle           _Bump00;
        protected VSingle           _Bump01;
        protected VSingle           _Bump10;
        protected VSingle           _Bump11;

        #endregion

        /// <summary>
        /// These are the groups the node consumes. Mapping, RendererData, Constant and TextureState
        /// are not listed here; ValidateComponent2 adds them to its returned groups as
        /// consequences.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.Texture | BGroup.Device | BGroup.VRS | BGroup.RendererPersist; } }
        /// <summary>
        /// Cached result of GetTextureToUse, refreshed only when RendererPersist is among the
        /// validated groups; SetupAbs reads it and may find it null.
        /// </summary>
        VResTexture resTexture;
        /// <summary>
        /// Stage cached from _Stage under the same RendererPersist condition as resTexture.
        /// </summary>
        VTextureStage state_stage;
        /// <summary>
        /// Starts as the default first-texture state. The Texture block either fills it from the
        /// shading or resets it to this default, and the mapping block writes its coordinate index
        /// and transform flags.
        /// </summary>
        VTextureState state_ts = VRSTexture.Default_TextureState_1st_Texture;
        /// <summary>
        /// Sampler state filled field by field: addressing and border by the mapping block, filters
        /// and advanced values by the Device block.
        /// </summary>
        VSamplerState state_ss;
        /// <summary>
        /// Recomputed on every SetupAbs from mapping and the texture's own transform.
        /// </summary>
        Matrix state_mapping = Matrix.Identity;
        /// <summary>
        /// Copy of the _Mapping value taken at the last validation of RendererPersist or VRS;
        /// SetupAbs uses its Transformation.
        /// </summary>
        MappingData mapping;
        /// <summary>
        /// Defaults: stage 1, linear magnify, minify and mip filters, anisotropy 1, black constant
        /// colour at alpha 0, MappingData.DEFAULT and a shading named "Default".
        /// </summary>
        public SetTexture(VSite site, string name) : base(site, name)
        {
            _Stage = new VInt32(BGroup.RendererPersist, this, 1);
            _Texture = new VResourceProperty(BGroup.RendererPersist, this, typeof(VResTexture));
            _Mapping = new VValueType(BGroup.VRS, this, MappingData.DEFAULT);
            _Shading = new VValueType(BGroup.Texture, this, new VTextureShading(@"Default"));
            _ConstantColor = new VColor(BGroup.Texture, this, System.Drawing.Color.Black);
            _ConstantAlpha = new VSingle(BGroup.Texture, this, 0f);
            _FilterMag = new VInt32(BGroup.Device, this, (int)VTextureFilterMag.Linear);
            _FilterMin = new VInt32(BGroup.Device, this, (int)VTextureFilterMin.Linear);
            _FilterMipmap = new VInt32(BGroup.Device, this, (int)VTextureFilterMip.Linear);
            _AdvancedMaxMipLevel = new VInt32(BGroup.Device, this, 0);
            _AdvancedMaxAnisotropy = new VInt32(BGroup.Device, this, 1);
            _AdvancedMipMapLODBias = new VSingle(BGroup.Device, this, 0f);
            _AdvancedGammaCorrection = new VBoolean(BGroup.Device, this, false);
            _AdvancedTextureSet = new VInt32(BGroup.Device, this, 0);
            _AdvancedDMapOffset = new VInt32(BGroup.Device, this, 0);
            _BumpLumaOffset = new VSingle(BGroup.Texture, this, 0f);
            _BumpLumaScale = new VSingle(BGroup.Texture, this, 0f);
            _Bump00 = new VSingle(BGroup.Texture, this, 0f);
            _Bump01 = new VSingle(BGroup.Texture, this, 0f);
            _Bump10 = new VSingle(BGroup.Texture, this, 0f);
            _Bump11 = new VSingle(BGroup.Texture, this, 0f);
            _Shading.Favored = true;
            _Texture.Favored = true;
        }
        #region Serialization
        /// <summary>
        /// Writes format version 1 and then all 21 wrappers. Deserialize reads them back
        /// positionally, so their order here must not change unless Deserialize changes with it.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Stage);
            serializer.Write(_Texture);
            serializer.Write(_Shading);
            serializer.Write(_Mapping);
            serializer.Write(_ConstantColor);
            serializer.Write(_ConstantAlpha);
            serializer.Write(_FilterMag);
            serializer.Write(_FilterMin);
            serializer.Write(_FilterMipmap);
            serializer.Write(_AdvancedMaxMipLevel);
            serializer.Write(_AdvancedMaxAnisotropy);
            serializer.Write(_AdvancedMipMapLODBias);
            serializer.Write(_AdvancedGammaCorrection);
            serializer.Write(_AdvancedTextureSet);
            serializer.Write(_AdvancedDMapOffset);
            serializer.Write(_BumpLumaOffset);
            serializer.Write(_BumpLumaScale);
            serializer.Write(_Bump00);
            serializer.Write(_Bump01);
            serializer.Write(_Bump10);
            serializer.Write(_Bump11);
        }
        /// <summary>
        /// Replaces each wrapper with the stored object in the same order Serialize wrote them. A
        /// read taken out of order surfaces as an InvalidCastException on these casts.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Stage = (VInt32)deserializer.ReadObject();
            _Texture = (VResourceProperty)deserializer.ReadObject();
            _Shading = (VValueType)deserializer.ReadObject();
            _Mapping = (VValueType)deserializer.ReadObject();
            _ConstantColor = (VColor)deserializer.ReadObject();
            _ConstantAlpha = (VSingle)deserializer.ReadObject();
            _FilterMag = (VInt32)deserializer.ReadObject();
            _FilterMin = (VInt32)deserializer.ReadObject();
            _FilterMipmap = (VInt32)deserializer.ReadObject();
            _AdvancedMaxMipLevel = (VInt32)deserializer.ReadObject();
            _AdvancedMaxAnisotropy = (VInt32)deserializer.ReadObject();
            _AdvancedMipMapLODBias = (VSingle)deserializer.ReadObject();
            _AdvancedGammaCorrection = (VBoolean)deserializer.ReadObject();
            _AdvancedTextureSet = (VInt32)deserializer.ReadObject();
            _AdvancedDMapOffset = (VInt32)deserializer.ReadObject();
            _BumpLumaOffset = (VSingle)deserializer.ReadObject();
            _BumpLumaScale = (VSingle)deserializer.ReadObject();
            _Bump00 = (VSingle)deserializer.ReadObject();
            _Bump01 = (VSingle)deserializer.ReadObject();
            _Bump10 = (VSingle)deserializer.ReadObject();
            _Bump11 = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// After loading, each stored filter is passed through the VDeviceCaps helpers and written
        /// back, so the properties show what those helpers return rather than the raw stored value.
        /// ValidateComponent2 applies the same helpers again when Device is validated.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            _FilterMag.SetValue((int)VDeviceCaps.TextureFilterMagnifyCaps((TextureFilter)_FilterMag.Value));
            _FilterMin.SetValue((int)VDeviceCaps.TextureFilterMinifyCaps((TextureFilter)_FilterMin.Value));
            _FilterMipmap.SetValue((int)VDeviceCaps.TextureFilterMipMapCaps((TextureFilter)_FilterMipmap.Value));
        }
        #endregion
        #region Accessors
        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Texture")]
        [System.ComponentModel.DefaultValue(VTextureStage.Stage1)]
        [Sort(4)]
        public VTextureStage Stage
        {
            // Stored as int so the wrapper type is shared with other integers; the cast assumes
            // the stored number is a valid VTextureStage.
            get { return (VTextureStage)_Stage.Value; }
            set { _Stage.SetValue((int)value); }
        }

        [VBindable(Substitutable = true)]
        [System.ComponentModel.Category("Texture")]
        [Sort(1)]
        public VResTexture Texture
        {
            get { return (VResTexture)_Texture.Value; }
            set { _Texture.SetValue(value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Texture")]
        [System.ComponentModel.Editor(@"Zalrafen.Kernel.Gfx.Design.TexShaderTypeEditor, Zalrafen.Kernel.Design", typeof(System.Drawing.Design.UITypeEditor))]
        [Sort(2)]
        public VTextureShading Shading
        {
            get { return (VTextureShading)_Shading.Value; }
            set { _Shading.SetValue(value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Texture")]
        [Sort(3)]
        public MappingData Mapping
        {
            get { return (MappingData)_Mapping.Value; }
            set { _Mapping.SetValue(value); }
        }

        /// <summary>
        /// Found by name through the System.ComponentModel ResetXxx convention, because a
        /// MappingData default cannot be expressed in a DefaultValue attribute.
        /// </summary>
        private void ResetMapping()
        {
            Mapping = MappingData.DEFAULT;
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Filter")]
        [System.ComponentModel.DefaultValue(VTextureFilterMag.Linear)]
        public VTextureFilterMag FilterMag
        {
            get { return (VTextureFilterMag)_FilterMag.Value; }
            set { _FilterMag.SetValue((int)value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Filter")]
        [System.ComponentModel.DefaultValue(VTextureFilterMin.Linear)]
        public VTextureFilterMin FilterMin
        {
            get { return (VTextureFilterMin)_FilterMin.Value; }
            set { _FilterMin.SetValue((int)value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Filter")]
        [System.ComponentModel.DefaultValue(VTextureFilterMip.Linear)]
        public VTextureFilterMip FilterMipmap
        {
            get { return (VTextureFilterMip)_FilterMipmap.Value; }
            set { _FilterMipmap.SetValue((int)value); }
        }

        [Zalrafen.Kernel.CModel.WithAlpha(false)]
        [System.ComponentModel.Category("Advanced")]
        public System.Drawing.Color ConstantColor
        {
            get { return _ConstantColor.Value; }
            set { _ConstantColor.SetValue(value); }
        }

        /// <summary>
        /// Same ResetXxx convention; a Color default cannot be written as an attribute constant.
        /// </summary>
        private void ResetConstantColor()
        {
            ConstantColor = System.Drawing.Color.Black;
        }

        /// <summary>
        /// The editor limits the value to 0–100 in steps of 1. ValidateComponent2 still clamps
        /// after scaling, so values set from code outside that range are tolerated.
        /// </summary>
        [Zalrafen.Kernel.CModel.MinMax(0f, 100f, 1f)]
        [System.ComponentModel.Category("Advanced")]
        [System.ComponentModel.DefaultValue(0f)]
        public float ConstantAlpha
        {
            get { return _ConstantAlpha.Value; }
            set { _ConstantAlpha.SetValue(value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [Zalrafen.Kernel.CModel.MinMax(0, 15)]
        [System.ComponentModel.Category("Advanced")]
        [System.ComponentModel.DefaultValue(0)]
        public int AdvancedMaxMipLevel
        {
            get { return _AdvancedMaxMipLevel.Value; }
            set { _AdvancedMaxMipLevel.SetValue(value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [Zalrafen.Kernel.CModel.MinMax(1, 255)]
        [System.ComponentModel.Category("Advanced")]
        [System.ComponentModel.DefaultValue(1)]
        public int AdvancedMaxAnisotropy
        {
            get { return _AdvancedMaxAnisotropy.Value; }
            set { _AdvancedMaxAnisotropy.SetValue(value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Advanced")]
        [System.ComponentModel.DefaultValue(0f)]
        public float AdvancedMipMapLODBias
        {
            get { return _AdvancedMipMapLODBias.Value; }
            set { _AdvancedMipMapLODBias.SetValue(value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Advanced")]
        [System.ComponentModel.DefaultValue(false)]
        public bool AdvancedGammaCorrection
        {
            get { return _AdvancedGammaCorrection.Value; }
            set { _AdvancedGammaCorrection.SetValue(value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Advanced")]
        [System.ComponentModel.DefaultValue(0)]
        public int AdvancedTextureSet
        {
            get { return _AdvancedTextureSet.Value; }
            set { _AdvancedTextureSet.SetValue(value); }
        }

        [Zalrafen.Kernel.CModel.VBindable()]
        [System.ComponentModel.Category("Advanced")]
        [System.ComponentModel.DefaultValue(0)]
        public int AdvancedDMapOffset
        {
            get { return _AdvancedDMapOffset.Value; }
            set { _AdvancedDMapOffset.SetValue(value); }
        }

        [System.ComponentModel.Category("Bump")]
        [System.ComponentModel.DefaultValue(0f)]
        public float BumpLumaOffset
        {
            get { return _BumpLumaOffset.Value; }
            set { _BumpLumaOffset.SetValue(value); }
        }

        [System.ComponentModel.Category("Bump")]
        [System.ComponentModel.DefaultValue(0f)]
        public float BumpLumaScale
        {
            get { return _BumpLumaScale.Value; }
            set { _BumpLumaScale.SetValue(value); }
        }

        [System.ComponentModel.Category("Bump")]
        [System.ComponentModel.DefaultValue(0f)]
        public float Bump00
        {
            get { return _Bump00.Value; }
            set { _Bump00.SetValue(value); }
        }

        [System.ComponentModel.Category("Bump")]
        [System.ComponentModel.DefaultValue(0f)]
        public float Bump01
        {
            get { return _Bump01.Value; }
            set { _Bump01.SetValue(value); }
        }

        [System.ComponentModel.Category("Bump")]
        [System.ComponentModel.DefaultValue(0f)]
        public float Bump10
        {
            get { return _Bump10.Value; }
            set { _Bump10.SetValue(value); }
        }

        [System.ComponentModel.Category("Bump")]
        [System.ComponentModel.DefaultValue(0f)]
        public float Bump11
        {
            get { return _Bump11.Value; }
            set { _Bump11.SetValue(value); }
        }

        #endregion

        /// <summary>
        /// Overridable source of the texture. It is only called in the RendererPersist block, so a
        /// change in what an override returns takes effect only after that group is validated
        /// again.
        /// </summary>
        protected virtual VResTexture GetTextureToUse()
        {
            return _Texture.Value as VResTexture;
        }

        /// <summary>
        /// Each block tests the incoming groups, rebuilds part of the cached state and ORs in
        /// further groups. Later blocks in this call and the caller both see the consequences.
        /// Example: with only RendererPersist passed in, the first block adds Mapping, the second
        /// runs because RendererPersist matches and adds RendererData, and the Device and Texture
        /// blocks are skipped. The result is RendererPersist|Mapping|RendererData.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.RendererPersist) != 0)
            {
                resTexture = GetTextureToUse();
                state_stage = (VTextureStage)_Stage.Value;
                groups |= BGroup.Mapping;
            }


            // A plain mapping edit (VRS) refreshes addressing and transform flags without
            // re-fetching the texture. A RendererPersist change also lands here, so a new texture
            // always comes with fresh mapping state.
            if ((groups & (BGroup.RendererPersist | BGroup.VRS)) != 0)
            {
                mapping = (MappingData)_Mapping.Value;
                // Coordinate index and transform flags belong to the texture-stage state;
                // addressing and border colour belong to the sampler state.
                state_ts.TextureCoordinate = mapping.CoordIndex;
                state_ss.AddressU = mapping.AddrU;
                state_ss.AddressV = mapping.AddrV;
                state_ss.AddressW = mapping.AddrW;
                state_ss.BorderColor = mapping.BorderColor;
                state_ts.TransformFlags = mapping.TextureTransform;

                groups |= BGroup.RendererData;
            }


            // Filters go through the device caps helpers, as in OnDeserialization. Anisotropy also
            // goes through VDeviceCaps.MaxAnisotropy, so the sampler receives what that helper
            // returns for the property's 1–255 value rather than the raw number.
            if ((groups & BGroup.Device) != 0)
            {
                state_ss.Usage = VStructUsage.Set;
                state_ss.MagFilter = VDeviceCaps.TextureFilterMagnifyCaps((TextureFilter)_FilterMag.Value);
                state_ss.MinFilter = VDeviceCaps.TextureFilterMinifyCaps((TextureFilter)_FilterMin.Value);
                state_ss.MipFilter = VDeviceCaps.TextureFilterMipMapCaps((TextureFilter)_FilterMipmap.Value);
                state_ss.MaxMipLevel = _AdvancedMaxMipLevel.Value;
                state_ss.MaxAnisotropy = VDeviceCaps.MaxAnisotropy(_AdvancedMaxAnisotropy.Value);
                state_ss.MipMapLODBias = _AdvancedMipMapLODBias.Value;
                state_ss.SrgbTexture = _AdvancedGammaCorrection.Value;
                state_ss.ElementIndex = _AdvancedTextureSet.Value;
                state_ss.DMapOffset = _AdvancedDMapOffset.Value;

                groups |= BGroup.Constant;
            }


            // Rebuilds the texture-stage state from the shading, bump parameters and constant
            // colour.
            if ((groups & BGroup.Texture) != 0)
            {
                object o = _Shading.Value;

                // Any shading value that is not a VTextureShading, including null, resets state_ts
                // to the default first-texture state instead of filling it.
                if (o is VTextureShading)
                    state_ts.FillShader((VTextureShading)o);
                else
                    state_ts = VRSTexture.Default_TextureState_1st_Texture;

                // Set after the branch so it holds whether state_ts was filled from the shading or
                // replaced by the default.
                state_ts.Usage = VStructUsage.Set;

                state_ts.BumpLumaScale = _BumpLumaScale.Value;
                state_ts.BumpLumaOffset = _BumpLumaOffset.Value;
                state_ts.Bump00 = _Bump00.Value;
                state_ts.Bump01 = _Bump01.Value;
                state_ts.Bump11 = _Bump11.Value;
                state_ts.Bump10 = _Bump10.Value;

                // Percentage to byte, with the fraction cut off. Examples: 50 gives 127 (127.5
                // truncated), 150 gives 382 and is clamped to 255, and -10 gives -25 and is
                // clamped to 0.
                int alpha = (int)((_ConstantAlpha.Value / 100f) * 255);
                if (alpha < 0) alpha = 0; else if (alpha > 255) alpha = 255;

                // FromArgb(alpha, color) keeps the red, green and blue of ConstantColor and
                // replaces only its alpha. ToArgb then packs the result into one int, so black at
                // 50 becomes alpha 127 with zero colour channels.
                state_ts.ConstColor = System.Drawing.Color.FromArgb(alpha, _ConstantColor.Value).ToArgb();

                groups |= BGroup.TextureState;
            }

            return groups;
        }

        /// <summary>
        /// Builds the final texture matrix. When the texture asks for its own transform to apply,
        /// the result is mapping.Transformation times resTexture.TransformMatrix; with DirectX row
        /// vectors, the mapping transform acts first. Otherwise only the mapping transform is used.
        /// </summary>
        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (resTexture != null && resTexture.TransformApply)
                state_mapping = Matrix.Multiply(mapping.Transformation, resTexture.TransformMatrix);
            else
                state_mapping = mapping.Transformation;


            // A null texture is passed on when no resource is cached, so the stage is still set up
            // with the states and matrix.
            device.VRS.Texture.Setup(state_stage, resTexture != null ? resTexture.Texture : null, state_ts, state_ss, state_mapping);
            return true;
        }

        /// <summary>
        /// Pairs with SetupAbs; the texture state changes made there are handed back to
        /// device.VRS.Texture.Restore.
        /// </summary>
        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.VRS.Texture.Restore();
        }

        /// <summary>
        /// When Texture is bound to a component that can draw its own icon, that icon is shown;
        /// otherwise the class icon registered for this type is used.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            if (_Texture.Binding != null && _Texture.Binding.SourceC is IDynamicIcon)
                return ((IDynamicIcon)_Texture.Binding.SourceC).GetImage(classIconProvider, renderer);

            return classIconProvider.GetClassIcon(GetType());
        }

        public bool CanSort { get { return true; } }
        /// <summary>
        /// These strings must match the Category attribute text exactly for the categories to start
        /// collapsed.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return new string[] { @"Filter", @"Advanced", @"Mapping", @"Bump" };
        }

        /// <summary>
        /// Display order of categories; the names are compared with the Category attribute strings,
        /// so a rename must be made in both places.
        /// </summary>
        public virtual String[] GetSortedCats()
        {
            return new string[] { @"Texture",
                                  @"Filter", 
                                  @"Mapping",
                                  @"Bump",
                                  @"Advanced",
                                  @"State"
            };
        }

        #region Inner Types
        public override bool CanCollapseContent { get { return true; } }


        #endregion
    }

    /// <summary>
    /// Value type holding the coordinate-addressing and transform settings of a texture.
    /// ValidateComponent2 splits it between the texture-stage state, the sampler state and the
    /// SetupAbs matrix.
    /// </summary>
    public struct MappingData : IVSerializable
    {
        /// <summary>
        /// Sentinel value; Serialize recognises it by field-wise equality and writes only a
        /// version-0 header for it.
        /// </summary>
        static public MappingData DISABLED = new MappingData(Microsoft.DirectX.Direct3D.TextureTransform.Projected, 0, (Microsoft.DirectX.Direct3D.TextureAddress)0, (Microsoft.DirectX.Direct3D.TextureAddress)0, (Microsoft.DirectX.Direct3D.TextureAddress)0, (Microsoft.DirectX.Direct3D.TextureCoordinateIndex)1, Microsoft.DirectX.Matrix.Identity);
        /// <summary>
        /// The value new nodes start with: transform disabled, wrap addressing on all three axes,
        /// pass-through coordinates, a transparent border with alpha 0 and an identity matrix.
        /// ToString reports "Default" only for this exact value.
        /// </summary>
        static public MappingData DEFAULT = new MappingData(Microsoft.DirectX.Direct3D.TextureTransform.Disable, System.Drawing.Color.FromArgb(0, System.Drawing.Color.Transparent).ToArgb(), Microsoft.DirectX.Direct3D.TextureAddress.Wrap, Microsoft.DirectX.Direct3D.TextureAddress.Wrap, Microsoft.DirectX.Direct3D.TextureAddress.Wrap, Microsoft.DirectX.Direct3D.TextureCoordinateIndex.PassThru, Microsoft.DirectX.Matrix.Identity);

        public Microsoft.DirectX.Direct3D.TextureTransform TextureTransform;
        /// <summary>
        /// Border colour packed as a 32-bit ARGB int, as produced by Color.ToArgb.
        /// </summary>
        public int BorderColor;
        public Microsoft.DirectX.Direct3D.TextureAddress AddrU;
        public Microsoft.DirectX.Direct3D.TextureAddress AddrV;
        public Microsoft.DirectX.Direct3D.TextureAddress AddrW;
        public Microsoft.DirectX.Direct3D.TextureCoordinateIndex CoordIndex;
        public Microsoft.DirectX.Matrix Transformation;

        /// <summary>
        /// Stores the given values unchanged; used for the static presets.
        /// </summary>
        public MappingData(
          Microsoft.DirectX.Direct3D.TextureTransform TextureTransform
        , int BorderColor
        , Microsoft.DirectX.Direct3D.TextureAddress AddrU
        , Microsoft.DirectX.Direct3D.TextureAddress AddrV
        , Microsoft.DirectX.Direct3D.TextureAddress AddrW
        , Microsoft.DirectX.Direct3D.TextureCoordinateIndex CoordIndex
        , Microsoft.DirectX.Matrix Transformation
        )
        {
            this.TextureTransform = TextureTransform;
            this.BorderColor = BorderColor;
            this.AddrU = AddrU;
            this.AddrV = AddrV;
            this.AddrW = AddrW;
            this.CoordIndex = CoordIndex;
            this.Transformation = Transformation;
        }

        /// <summary>
        /// Builds the value from editor-style inputs: a transform plus a separate projected flag,
        /// and a colour plus an alpha percentage.
        /// </summary>
        public MappingData(
            VTextureTransform vTexTrans
            , bool vTexTransProjected
            , System.Drawing.Color borderColor
            , float borderAlpha
            , Microsoft.DirectX.Direct3D.TextureAddress AddrU
            , Microsoft.DirectX.Direct3D.TextureAddress AddrV
            , Microsoft.DirectX.Direct3D.TextureAddress AddrW
            , Microsoft.DirectX.Direct3D.TextureCoordinateIndex CoordIndex
            , Microsoft.DirectX.Matrix Transformation
            )
        {
            TextureTransform  = vTexTrans;
            // Projected is a flag ORed onto the chosen transform rather than a separate field.
            if (vTexTransProjected)
                TextureTransform  |= Microsoft.DirectX.Direct3D.TextureTransform.Projected;

            // Alpha is clamped to 0–100 before scaling by 2.55, so 150 is treated as 100. With 50,
            // the scale gives 127.49… and the border alpha becomes 127.
            if (borderAlpha < 0.0f) borderAlpha = 0.0f; else if (borderAlpha > 100f) borderAlpha = 100f;
            BorderColor = System.Drawing.Color.FromArgb((int)(borderAlpha * 2.55f), borderColor).ToArgb();
            
            this.AddrU = AddrU;
            this.AddrV = AddrV;
            this.AddrW = AddrW;
            this.CoordIndex = CoordIndex;
            this.Transformation = Transformation;
        }


        #region IVSerializable Members

        /// <summary>
        /// Struct equality compares every field, so only a value identical to DISABLED takes the
        /// short form. Any other value writes version 1 followed by seven fields, with the enums
        /// written as int and the matrix last.
        /// </summary>
        public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            if(this.Equals(DISABLED))
            {
                serializer.WriteVersion(0);
            }
            else
            {
                serializer.WriteVersion(1);
                serializer.Write((int)TextureTransform);
                serializer.Write(BorderColor);
                serializer.Write((int)AddrU);
                serializer.Write((int)AddrV);
                serializer.Write((int)AddrW);
                serializer.Write((int)CoordIndex);
                serializer.Write(Transformation);
            }	    
        }

        public void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            // A version-0 record carries no fields, so nothing is read and every field keeps the
            // value it held before this call. For version 1, the reads mirror the write order in
            // Serialize.
            short version = deserializer.ReadVersion(1);

            if (version > 0)
            {
                TextureTransform = (Microsoft.DirectX.Direct3D.TextureTransform)deserializer.ReadInt32();
                BorderColor = deserializer.ReadInt32();
                AddrU = (Microsoft.DirectX.Direct3D.TextureAddress)deserializer.ReadInt32();
                AddrV = (Microsoft.DirectX.Direct3D.TextureAddress)deserializer.ReadInt32();
                AddrW = (Microsoft.DirectX.Direct3D.TextureAddress)deserializer.ReadInt32();
                CoordIndex = (Microsoft.DirectX.Direct3D.TextureCoordinateIndex)deserializer.ReadInt32();
                Transformation = deserializer.ReadMatrix();
            }
        }

        #endregion

        /// <summary>
        /// Any value other than DEFAULT, including DISABLED, is shown as "Custom".
        /// </summary>
        public override string ToString() 
        {
            if (Equals(DEFAULT))
                return "Default";
            else
                return "Custom";
        }   
    }
    
}
