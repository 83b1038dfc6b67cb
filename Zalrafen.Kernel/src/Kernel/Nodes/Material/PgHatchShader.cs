/*
 * Holds hatch-shading settings as stored property values and turns them into graphics state for
 * one material. Validate looks at which property groups changed. A change in group A (the preset)
 * takes or releases a hatch texture resource. A change in group B (colours, scale, mipmap bias,
 * sharpness) repacks the cached vectors. A change in either rebuilds the flag set. Setup saves the
 * device's current hatch state and applies the cached values only when a valid hatch texture is
 * available. Restore writes back whatever the last Setup saved, so the two are expected to run in
 * that order around drawing.
 */
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;
using Zalrafen.Kernel.Sys;
using Color = System.Drawing.Color;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgHatchShader : PgMaterialElement, IDynamicIcon
    {
        /// <summary>
        /// The integer value of each member is what _Mapping stores and serializes, so renumbering
        /// changes the meaning of saved data. Validate turns each member into exactly one
        /// HatchFlagEnum mapping bit.
        /// </summary>
        public enum UvMappingMode
        {
            UV0 = 0,
            UV1 = 1,
            [DisplayName("Model Space Triplanar")]MSTriplanar = 2,
            [DisplayName("World Space Triplanar")]WSTriplanar = 3,
            [DisplayName("Camera Space Triplanar")]CSTriplanar = 4,
        }
        public override string StaticName { get { return DN; } }
        public override string DisplayName => "";

        /// <summary>
        /// This is the only value created in group A (see CreateMembers), so changing it drives the
        /// texture branch of Validate. Every other value lives in group B.
        /// </summary>
        protected VInt32 _Preset;
        [Sort(10, 1)]
        [DefaultValue(1)]
        public HatchTexture.HatchTexturePreset Preset { get { return (HatchTexture.HatchTexturePreset)_Preset.Value; } set { _Preset.SetValue((int) value); } }
        protected VInt32 _Mapping;
        [Sort(10, 2)]
        [DefaultValue(0)]
        public UvMappingMode Mapping { get { return (UvMappingMode)_Mapping.Value; } set { _Mapping.SetValue((int) value); } }
        /// <summary>
        /// ScaleU is a percentage that is multiplied by ScaleAll in Validate before being inverted
        /// into a texture repeat factor.
        /// </summary>
        protected VSingle _ScaleU;
        [Sort(11, 2)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.2f)]
        [Percentage]
        public float ScaleU { get { return _ScaleU.Value; } set { _ScaleU.SetValue(value); } }
        protected VSingle _ScaleV;
        [Sort(12, 2)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.2f)]
        [Percentage]
        public float ScaleV { get { return _ScaleV.Value; } set { _ScaleV.SetValue(value); } }
        protected VSingle _ScaleAll;
        [Sort(13, 2)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.2f)]
        [Percentage]
        public float ScaleAll { get { return _ScaleAll.Value; } set { _ScaleAll.SetValue(value); } }
        protected VSingle _MipmapBias;
        [Sort(14, 2)] 
        [DefaultValue(-0.5f)]
        [MinMax(-16f, 16f, 0.01f)]
        public float MipmapBias { get { return _MipmapBias.Value; } set { _MipmapBias.SetValue(value); } }
        protected VSingle _TriplanarSharpness;
        [Sort(15, 2)]
        [DefaultValue(2.0f)]
        [MinMax(0f, 25f, 0.02f)]
        public float TriplanarSharpness { get { return _TriplanarSharpness.Value; } set { _TriplanarSharpness.SetValue(value); } }
        protected VBoolean _Invert;
        [Sort(21, 2)]
        [DefaultValue(true)]
        public bool Invert { get { return _Invert.Value; } set { _Invert.SetValue(value); } }
        protected VColor _InkColor;
        [Sort(22, 2)]
        [DefaultValue(typeof(Color), "Black")]
        public Color InkColor { get { return _InkColor.Value; } set { _InkColor.SetValue(value); } }
        protected VColor _PaperColor;
        [Sort(23, 2)]
        [DefaultValue(typeof(Color), "White")]
        public Color PaperColor { get { return _PaperColor.Value; } set { _PaperColor.SetValue(value); } }
        protected VBoolean _Specular;
        [Sort(26, 2)]
        [DefaultValue(true)]
        public bool Specular { get { return _Specular.Value; } set { _Specular.SetValue(value); } }

        public PgHatchShader(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        /// <summary>
        /// Default values here mirror the DefaultValue attributes. The group each value is given
        /// decides which branch of Validate reacts when it changes.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Preset = new VInt32(BGroup.A, Component, 1);
            _Mapping = new VInt32(BGroup.B, Component, 0);
            _ScaleU = new VSingle(BGroup.B, Component, 100);
            _ScaleV = new VSingle(BGroup.B, Component, 100);
            _ScaleAll = new VSingle(BGroup.B, Component, 100);
            _MipmapBias = new VSingle(BGroup.B, Component, -0.5f);
            _Invert = new VBoolean(BGroup.B, Component, true);
            _InkColor = new VColor(BGroup.B, Component, System.Drawing.Color.Black);
            _PaperColor = new VColor(BGroup.B, Component, System.Drawing.Color.White);
            _Specular = new VBoolean(BGroup.B, Component, true);
            _TriplanarSharpness = new VSingle(BGroup.B, Component, 2f);
        }

        /// <summary>
        /// The write order must match the read order in Deserialize exactly. Version 2 streams
        /// carry TriplanarSharpness as the last value.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(_Preset);
            serializer.Write(_Mapping);
            serializer.Write(_ScaleU);
            serializer.Write(_ScaleV);
            serializer.Write(_ScaleAll);
            serializer.Write(_MipmapBias);
            serializer.Write(_Invert);
            serializer.Write(_InkColor);
            serializer.Write(_PaperColor);
            serializer.Write(_Specular);
            serializer.Write(_TriplanarSharpness);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The returned version tells whether the stream contains the trailing sharpness value.
            int ver = deserializer.ReadVersion(2);
            _Preset = (VInt32)deserializer.ReadObject();
            _Mapping = (VInt32)deserializer.ReadObject();
            _ScaleU = (VSingle)deserializer.ReadObject();
            _ScaleV = (VSingle)deserializer.ReadObject();
            _ScaleAll = (VSingle)deserializer.ReadObject();
            _MipmapBias = (VSingle)deserializer.ReadObject();
            _Invert = (VBoolean)deserializer.ReadObject();
            _InkColor = (VColor)deserializer.ReadObject();
            _PaperColor = (VColor)deserializer.ReadObject();
            _Specular = (VBoolean)deserializer.ReadObject();
            // Streams below version 2 lack the sharpness value, so a fresh one is built with the
            // same group and default as in CreateMembers.
            if (ver >= 2)
                _TriplanarSharpness = (VSingle)deserializer.ReadObject();
            else
                _TriplanarSharpness = new VSingle(BGroup.B, Component, 2f);
        }

        /// <summary>
        /// These are the packed values computed by Validate and pushed to the device by Setup.
        /// Setup also toggles the GridDistCheck bit of HatchFlags.
        /// </summary>
        private HatchFlagEnum HatchFlags;
        private Vector4 Hatch0;
        private Vector4 Hatch1;
        private float HatchMipmapBias;
        private float HatchTriplanarSharpness;

        /// <summary>
        /// This resource is held only while the preset is not HatchTexture. When it is null, Setup
        /// falls back to the renderer's current hatch texture.
        /// </summary>
        HatchTexture.HatchTextureRES resHatchTexture;

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                var preset = Preset;
                // The HatchTexture preset uses no resource of its own, so any held one is handed
                // back through UngetResource before the reference is cleared.
                if (preset == HatchTexture.HatchTexturePreset.HatchTexture)
                {
                    if (resHatchTexture!=null)
                        renderer.ResourceManager.UngetResource(Component, resHatchTexture);
                    resHatchTexture = null;
                }
                else
                {
                    // The currently held resource is passed in along with the preset, and the
                    // returned one replaces it.
                    resHatchTexture = HatchTexture.GetHatchTexture(renderer, Component, resHatchTexture, Preset);
                }
                // BGroup.pg is added to the caller's groups through the ref parameter.
                groups |= BGroup.pg;
            }

            if (groups.HasFlag(BGroup.B))
            {
                // The divisor is the product of two percentages, so the defaults of 100 × 100 give
                // 10000 / 10000 = 1. With ScaleU at 200 and ScaleAll at 100, X becomes 0.5. Z and
                // W are divided by 1 and are not used afterwards.
                var scale = new Vector4(10000,10000,10000,10000) / new Vector4(ScaleU*ScaleAll, ScaleV*ScaleAll, 1, 1);
                // Colour bytes are normalised to 0..1. The W component of Hatch0 carries the U
                // scale and the W component of Hatch1 carries the V scale.
                Hatch0.Set(InkColor.R / 255f, InkColor.G / 255f, InkColor.B / 255f, scale.X);
                Hatch1.Set(PaperColor.R / 255f, PaperColor.G / 255f, PaperColor.B / 255f, scale.Y);
                HatchMipmapBias = MipmapBias;
                HatchTriplanarSharpness = TriplanarSharpness;
                groups |= BGroup.pg;
            }

            // Flags are rebuilt from Enable on each change, so bits from an earlier Invert,
            // Specular or mapping setting do not linger.
            if (groups.HasFlag(BGroup.A) || groups.HasFlag(BGroup.B))
            {
                HatchFlags = HatchFlagEnum.Enable;
                if (Invert) HatchFlags |= HatchFlagEnum.Invert;
                if (Specular) HatchFlags |= HatchFlagEnum.Specular;
                // A Mapping value outside the enum matches no case and adds no mapping bit.
                switch (Mapping)
                {
                    case UvMappingMode.UV0:
                        HatchFlags |= HatchFlagEnum.UV0;
                        break;
                    case UvMappingMode.UV1:
                        HatchFlags |= HatchFlagEnum.UV1;
                        break;
                    case UvMappingMode.MSTriplanar:
                        HatchFlags |= HatchFlagEnum.MSTriplanar;
                        break;
                    case UvMappingMode.WSTriplanar:
                        HatchFlags |= HatchFlagEnum.WSTriplanar;
                        break;
                    case UvMappingMode.CSTriplanar:
                        HatchFlags |= HatchFlagEnum.CSTriplanar;
                        break;
                }
            }
        }

        /// <summary>
        /// The icon is always the class icon, whatever the current settings are.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof (PgHatchShader));
        }

        /// <summary>
        /// These hold the device hatch state captured by Setup, for Restore to write back.
        /// </summary>
        HatchFlagEnum oldHatchFlags;
        TextureHandle oldHatchTex0;
        TextureHandle oldHatchTex1;
        Vector4 oldHatch0;
        Vector4 oldHatch1;
        int oldHatchSteps;
        float oldHatchTriplanarPower;
        float oldHatchMipmapBias;

        public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
        {
            // A null resHatchTexture means the preset is HatchTexture, so the renderer's current
            // texture is used instead.
            var hatch = resHatchTexture;
            if (hatch == null) 
                hatch = renderer.CurrentHatchTexture;
            
            // The state is saved before the validity check, so Restore always writes back the
            // right values even when Setup changes nothing.
            oldHatchFlags = device.GfxState.HatchFlags;
            oldHatchTex0 = device.GfxState.HatchTex0;
            oldHatchTex1 = device.GfxState.HatchTex1;
            oldHatch0 = device.GfxState.HatchPara0;
            oldHatch1 = device.GfxState.HatchPara1;
            oldHatchSteps = device.GfxState.HatchSteps;
            oldHatchTriplanarPower = device.GfxState.HatchTriplanarPower;
            oldHatchMipmapBias = device.GfxState.HatchMipmapBias;

            // Without a valid texture the device state is left untouched, and Restore then
            // rewrites the same values.
            if (hatch != null && hatch.IsValid)
            {
                // A texture with 6 steps sets GridDistCheck, while one with 4 clears it. The
                // change is made on the cached HatchFlags, so the bit reflects the texture from
                // the latest Setup.
                if (hatch.Steps > 4)
                    HatchFlags |= HatchFlagEnum.GridDistCheck;
                else
                    HatchFlags &= ~HatchFlagEnum.GridDistCheck;

                device.GfxState.HatchFlags = HatchFlags;
                device.GfxState.HatchTex0 = hatch.Texture1;
                device.GfxState.HatchTex1 = hatch.Texture2;
                device.GfxState.HatchPara0 = Hatch0;
                device.GfxState.HatchPara1 = Hatch1;
                device.GfxState.HatchSteps = hatch.Steps;
                device.GfxState.HatchTriplanarPower = HatchTriplanarSharpness;
                device.GfxState.HatchMipmapBias = HatchMipmapBias;
            }
        }

        public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            device.GfxState.HatchFlags = oldHatchFlags;
            device.GfxState.HatchTex0 = oldHatchTex0;
            device.GfxState.HatchTex1 = oldHatchTex1;
            device.GfxState.HatchPara0 = oldHatch0;
            device.GfxState.HatchPara1 = oldHatch1;
            device.GfxState.HatchSteps = oldHatchSteps;
            device.GfxState.HatchTriplanarPower = oldHatchTriplanarPower;
            device.GfxState.HatchMipmapBias = oldHatchMipmapBias;
        }
    }
}
