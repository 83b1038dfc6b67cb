/*
 * Exposes full sampler state for a material texture: border colour, per-axis address modes, the
 * three filters, LOD bias, anisotropy and mip limit. Each setting lives in a bindable member in
 * group A. CreateMembers creates these members with their defaults, and Serialize and Deserialize
 * write and read them in one fixed order. Validate copies them into the inherited sampler
 * parameters whenever group A is flagged, and then adds pg to the caller's flags.
 */
using System.ComponentModel;
using System.Drawing;
using SlimDX.Direct3D9;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgTextureSamplerAdvanced : PgTextureSampler
    {
        
        #region Overrides & Properties

        public override string StaticName { get { return DN; } }
         
        public override string DisplayName { get { return ""; } }

        #endregion
        #region Member Vars

        /// <summary>
        /// Enum-valued settings are stored as VInt32 and cast at the property boundary.
        /// CreateMembers assigns all of these members, and Deserialize replaces them wholesale.
        /// </summary>
        protected VColor _BorderColor;
        protected VInt32 _AddressU;
        protected VInt32 _AddressV;
        protected VInt32 _AddressW;
        protected VInt32 _MaxFilter;
        protected VInt32 _MinFilter;
        protected VInt32 _MipFilter;
        protected VSingle _MipmapLodBias;
        protected VInt32 _MaxAnisotropy;
        protected VInt32 _MaxMipLevel;

        #endregion
        #region Properties

        /// <summary>
        /// The DefaultValue attributes repeat the values passed in CreateMembers, so changing one
        /// without the other makes them disagree.
        /// </summary>
        [VBindable]
        [DefaultValue(typeof(Color), "White")]
        [WithAlpha(true)]
        [Sort(100, 1)]
        public Color BorderColor { get { return _BorderColor.Value; } set { _BorderColor.SetValue(value); } }

        [VBindable]
        [DefaultValue(Engine.TexAddress.Wrap)]
        [Sort(300, 2)]
        public Engine.TexAddress AddressU { get { return (Engine.TexAddress)_AddressU.Value; } set { _AddressU.SetValue((int)value); } }

        [VBindable]
        [DefaultValue(Engine.TexAddress.Wrap)]
        [Sort(301, 2)]
        public Engine.TexAddress AddressV { get { return (Engine.TexAddress)_AddressV.Value; } set { _AddressV.SetValue((int)value); } }

        [VBindable]
        [DefaultValue(Engine.TexAddress.Wrap)]
        [Sort(302, 2)]
        public Engine.TexAddress AddressW { get { return (Engine.TexAddress)_AddressW.Value; } set { _AddressW.SetValue((int)value); } }

        [VBindable]
        [DefaultValue(Engine.TexFilter.Anisotropic)]
        [Sort(400, 3)]
        public Engine.TexFilter MaxFilter { get { return (Engine.TexFilter)_MaxFilter.Value; } set { _MaxFilter.SetValue((int)value); } }

        [VBindable]
        [DefaultValue(Engine.TexFilter.Anisotropic)]
        [Sort(401, 3)]
        public Engine.TexFilter MinFilter { get { return (Engine.TexFilter)_MinFilter.Value; } set { _MinFilter.SetValue((int)value); } }

        [VBindable]
        [DefaultValue(Engine.TexFilter.Linear)]
        [Sort(402, 3)]
        public Engine.TexFilter MipFilter { get { return (Engine.TexFilter)_MipFilter.Value; } set { _MipFilter.SetValue((int)value); } }

        [VBindable]
        [DefaultValue(0f)]
        [WithAlpha(true)]
        [Sort(500, 4)]
        public float MipmapLodBias { get { return _MipmapLodBias.Value; } set { _MipmapLodBias.SetValue(value); } }

        /// <summary>
        /// MinMax declares 1 to 16 here, and Validate narrows the value to a byte.
        /// </summary>
        [VBindable]
        [DefaultValue(8)]
        [MinMax(1, 16)]
        [Sort(501, 4)]
        public int MaxAnisotropy { get { return _MaxAnisotropy.Value; } set { _MaxAnisotropy.SetValue(value); } }

        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 15)]
        [Sort(502, 4)]
        public int MaxMipLevel { get { return _MaxMipLevel.Value; } set { _MaxMipLevel.SetValue(value); } }

        #endregion

        #region Constructors
         
        public PgTextureSamplerAdvanced(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        { }

        #endregion
        #region PropertyGroup Methods
         
        protected override void CreateMembers()
        {
            base.CreateMembers();

            // Each member starts at the default its property declares, for example Wrap on all
            // three axes, Anisotropic min and max filtering, and 8 for anisotropy.
            _BorderColor = new VColor(BGroup.A, Component, Color.White);
            _MipmapLodBias = new VSingle(BGroup.A, Component, 0f);
            _AddressU = new VInt32(BGroup.A, Component, (int)Engine.TexAddress.Wrap);
            _AddressV = new VInt32(BGroup.A, Component, (int)Engine.TexAddress.Wrap);
            _AddressW = new VInt32(BGroup.A, Component, (int)Engine.TexAddress.Wrap);
            _MaxFilter = new VInt32(BGroup.A, Component, (int)Engine.TexFilter.Anisotropic);
            _MinFilter = new VInt32(BGroup.A, Component, (int)Engine.TexFilter.Anisotropic);
            _MipFilter = new VInt32(BGroup.A, Component, (int)Engine.TexFilter.Linear);
            _MaxAnisotropy = new VInt32(BGroup.A, Component, 8);
            _MaxMipLevel = new VInt32(BGroup.A, Component, 0);
        }

         
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 2 layout is the base data, then these ten members in this exact order, which
            // Deserialize reads back one for one.
            serializer.WriteVersion(2);

            serializer.Write(_BorderColor);
            serializer.Write(_MipmapLodBias);
            serializer.Write(_AddressU);
            serializer.Write(_AddressV);
            serializer.Write(_AddressW);
            serializer.Write(_MaxFilter);
            serializer.Write(_MinFilter);
            serializer.Write(_MipFilter);
            serializer.Write(_MaxAnisotropy);
            serializer.Write(_MaxMipLevel);
        }

         
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // ReadVersion returns the stored version, so older layouts can be told apart below.
            var ver = deserializer.ReadVersion(2);

            _BorderColor = (VColor)deserializer.ReadObject();
            _MipmapLodBias = (VSingle)deserializer.ReadObject();
            _AddressU = (VInt32)deserializer.ReadObject();
            _AddressV = (VInt32)deserializer.ReadObject();
            _AddressW = (VInt32)deserializer.ReadObject();
            _MaxFilter = (VInt32)deserializer.ReadObject();
            _MinFilter = (VInt32)deserializer.ReadObject();
            _MipFilter = (VInt32)deserializer.ReadObject();
            _MaxAnisotropy = (VInt32)deserializer.ReadObject();
            _MaxMipLevel = (VInt32)deserializer.ReadObject();

            // Version 1 streams carry one more boolean after the ten members. It is read and
            // dropped so the stream position moves past it.
            if (ver < 2)
            {
                // legacy
                VBoolean UseAnisotropicMipMapLevel = (VBoolean)deserializer.ReadObject();
            }
        }

         
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Parameters are refreshed only when group A is flagged; otherwise both the parameters
            // and the flags are left as they were.
            if (groups.HasFlag(BGroup.A))
            {
                // ToArgb gives a signed int, and the uint cast keeps the same bits, so opaque
                // white becomes 0xFFFFFFFF.
                samplerPara.BorderColor = (uint)BorderColor.ToArgb();
                samplerPara.MipmapLodBias = MipmapLodBias;
                samplerPara.AddressU = AddressU;
                samplerPara.AddressV = AddressV;
                samplerPara.AddressW = AddressW;
                samplerPara.MaxFilter = MaxFilter;
                samplerPara.MinFilter = MinFilter;
                samplerPara.MipFilter = MipFilter;
                // The byte casts keep the low eight bits, and the declared ranges 1 to 16 and 0 to
                // 15 fit without change.
                samplerPara.MaxAnisotropy = (byte)MaxAnisotropy;
                samplerPara.MaxMipLevel = (byte)MaxMipLevel;
                // Srgb is set to 0 on every refresh, whatever value it held before.
                samplerPara.Srgb = 0;

                // Marks pg in the caller's flags after the parameters have been rewritten.
                groups = groups | BGroup.pg;
            }
        }

        #endregion

    }
}
