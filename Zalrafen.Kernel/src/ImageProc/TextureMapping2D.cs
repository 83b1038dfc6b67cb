/*
 * Holds a texture's 2D mapping settings (alignment, position, scaling, rotation, addressing and
 * border) as value objects tagged with groups A, B or C. During validation, group A becomes a
 * texture coordinate matrix, group B fills the addressing and transform fields of mappingData, and
 * group C becomes a packed ARGB border colour. Each handled group sets its lowercase flag before
 * the base class continues. Serialize and Deserialize write and read the sixteen values in one
 * fixed order under version 1. _AutoResolve checks bindings and values, then copies the settings
 * onto a texture stage's mapping and sampler presets, returning an error text or null.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;

using SD = System.Drawing;

using SlimDX;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.ImageProc
{
    [Zalrafen.Kernel.MetaData()]
    public class TextureMapping2D : TextureMappingBase, IManagedCategories
    {
        /// <summary>
        /// Category names that GetDefaultCollapsed hands to the property editor.
        /// </summary>
        [Localizable(false)]
        private static string[] COLLAPSED = new string[] { "Matrix", "Mapping", "Border", };
        /// <summary>
        /// Category order returned by GetSortedCats while CanSort is true.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED = new string[] { "Align", "Position", "Rotation", "Scaling", "ScalingFactor", "Mapping", "Border", "Matrix" };

        protected VInt32 _AlignX;
        protected VInt32 _AlignY;

        protected VSingle _PositionX;
        protected VSingle _PositionY;

        protected VSingle _ScalingX;
        protected VSingle _ScalingY;
        protected VSingle _ScalingFactorAll;

        protected VSingle _RotationZ;

        protected VInt32 _MappingType;
        protected VInt32 _MappingU;
        protected VInt32 _MappingV;
        protected VInt32 _MappingW;

        protected VInt32 _MappingMode;
        protected VBoolean _MappingProjected;

        protected VColor _BorderColor;
        protected VSingle _BorderAlpha;

        /// <summary>
        /// Groups A and B are added to those of the base class.
        /// </summary>
        protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A | BGroup.B; } }

        /// <summary>
        /// The group given to each value matches the block of ValidateComponent2 that reads it: A
        /// for the matrix, B for addressing and transform, C for the border.
        /// </summary>
        public TextureMapping2D(VSite site, string name) : base(site, name)
        {
            _AlignX = new VInt32(BGroup.A, this, 0);
            _AlignY = new VInt32(BGroup.A, this, 0);

            _ScalingX = new VSingle(BGroup.A, this, 1f);
            _ScalingY = new VSingle(BGroup.A, this, 1f);
            _ScalingFactorAll = new VSingle(BGroup.A, this, 1f);

            _RotationZ = new VSingle(BGroup.A, this, 0f);

            _PositionX = new VSingle(BGroup.A, this, 0f);
            _PositionY = new VSingle(BGroup.A, this, 0f);

            _MappingType = new VInt32(BGroup.B, this, (int)SlimDxTextureCoordIndex.PassThru);
            _MappingU = new VInt32(BGroup.B, this, (int)TexAddress.Clamp);
            _MappingV = new VInt32(BGroup.B, this, (int)TexAddress.Clamp);
            _MappingW = new VInt32(BGroup.B, this, (int)TexAddress.Clamp);
            _MappingMode = new VInt32(BGroup.B, this, (int)VTextureTransform.T2D);
            _MappingProjected = new VBoolean(BGroup.B, this, false);

            _BorderColor = new VColor(BGroup.C, this, SD.Color.White);
            // BorderAlpha is a percentage, so the default of 100 becomes alpha 255 in
            // ValidateComponent2.
            _BorderAlpha = new VSingle(BGroup.C, this, 100f);
        }

        [VCategory("Align")]
        [DefaultValue(VAlignmentX.Center)]
        public VAlignmentX AlignX
        {
            // The alignment is stored as an int and cast back to the enum on read.
            get { return (VAlignmentX)_AlignX.Value; }
            set { _AlignX.SetValue((int)value); }
        }

        [VCategory("Align")]
        [DefaultValue(VAlignmentY.Center)]
        public VAlignmentY AlignY
        {
            get { return (VAlignmentY)_AlignY.Value; }
            set { _AlignY.SetValue((int)value); }
        }

        [VCategory("Position")]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [DefaultValue(0f)]
        public float PositionX
        {
            get { return _PositionX.Value; }
            set { _PositionX.SetValue(value); }
        }

        [VCategory("Position")]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [DefaultValue(0f)]
        public float PositionY
        {
            get { return _PositionY.Value; }
            set { _PositionY.SetValue(value); }
        }

        [VCategory("Scaling")]
        [MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
        [DefaultValue(1f)]
        public float ScalingX
        {
            get { return _ScalingX.Value; }
            set { _ScalingX.SetValue(value); }
        }

        [VCategory("Scaling")]
        [MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
        [DefaultValue(1f)]
        public float ScalingY
        {
            get { return _ScalingY.Value; }
            set { _ScalingY.SetValue(value); }
        }

        [VCategory("ScalingFactor")]
        [MinMax(Single.MinValue, Single.MaxValue, 0.01f)]
        [DefaultValue(1f)]
        public float ScalingFactorAll
        {
            get { return _ScalingFactorAll.Value; }
            set { _ScalingFactorAll.SetValue(value); }
        }

        [VCategory("Rotation")]
        [MinMax(float.MinValue, float.MaxValue, 1f)]
        [DefaultValue(0f)]
        public float RotationZ
        {
            get { return _RotationZ.Value; }
            set { _RotationZ.SetValue(value); }
        }

        /// <summary>
        /// The chosen coordinate source also decides which branch _AutoResolve takes.
        /// </summary>
        [VCategory("Mapping")]
        [VBindable()]
        [DefaultValue(default(SlimDxTextureCoordIndex))]
        public SlimDxTextureCoordIndex MappingType
        {
            get { return (SlimDxTextureCoordIndex)_MappingType.Value; }
            set { _MappingType.SetValue((int)value); }
        }

        [VCategory("Mapping")]
        [VBindable()]
        [DefaultValue(TexAddress.Clamp)]
        public Zalrafen.Kernel.Engine.TexAddress MappingU
        {
            get { return (TexAddress)_MappingU.Value; }
            set { _MappingU.SetValue((int)value); }
        }

        [VCategory("Mapping")]
        [VBindable()]
        [DefaultValue(TexAddress.Clamp)]
        public Zalrafen.Kernel.Engine.TexAddress MappingV
        {
            get { return (TexAddress)_MappingV.Value; }
            set { _MappingV.SetValue((int)value); }
        }

        [VCategory("Mapping")]
        [VBindable()]
        [DefaultValue(TexAddress.Clamp)]
        public Zalrafen.Kernel.Engine.TexAddress MappingW
        {
            get { return (TexAddress)_MappingW.Value; }
            set { _MappingW.SetValue((int)value); }
        }

        [VCategory("Mapping")]
        [VBindable()]
        [DefaultValue(VTextureTransform.T2D)]
        public VTextureTransform MappingMode
        {
            get { return (VTextureTransform)_MappingMode.Value; }
            set { _MappingMode.SetValue((int)value); }
        }

        [VCategory("Mapping")]
        [VBindable()]
        [DefaultValue(false)]
        public bool MappingProjected
        {
            get { return _MappingProjected.Value; }
            set { _MappingProjected.SetValue(value); }
        }

        [VCategory("Border")]
        [DefaultValue(typeof(SD.Color), "White")]
        [WithAlpha(false)]
        public SD.Color BorderColor
        {
            get { return _BorderColor.Value; }
            set { _BorderColor.SetValue(value); }
        }

        /// <summary>
        /// Kept as 0–100 and scaled to a 0–255 byte only when the border colour is built.
        /// </summary>
        [VCategory("Border")]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 1f)]
        [Percentage()]
        public float BorderAlpha
        {
            get { return _BorderAlpha.Value; }
            set { _BorderAlpha.SetValue(value); }
        }


        /// <summary>
        /// Values are written in a fixed order (scaling, then rotation, then position) that differs
        /// from declaration order, and Deserialize must read them in exactly this order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_AlignX);
            serializer.Write(_AlignY);
            serializer.Write(_ScalingX);
            serializer.Write(_ScalingY);
            serializer.Write(_ScalingFactorAll);
            serializer.Write(_RotationZ);
            serializer.Write(_PositionX);
            serializer.Write(_PositionY);
            serializer.Write(_MappingType);
            serializer.Write(_MappingU);
            serializer.Write(_MappingV);
            serializer.Write(_MappingW);
            serializer.Write(_MappingMode);
            serializer.Write(_MappingProjected);
            serializer.Write(_BorderColor);
            serializer.Write(_BorderAlpha);
        }

        /// <summary>
        /// Replaces the value objects built by the constructor with those read from the stream, and
        /// relies on the same order and version as Serialize.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _AlignX = (VInt32)deserializer.ReadObject();
            _AlignY = (VInt32)deserializer.ReadObject();
            _ScalingX = (VSingle)deserializer.ReadObject();
            _ScalingY = (VSingle)deserializer.ReadObject();
            _ScalingFactorAll = (VSingle)deserializer.ReadObject();
            _RotationZ = (VSingle)deserializer.ReadObject();
            _PositionX = (VSingle)deserializer.ReadObject();
            _PositionY = (VSingle)deserializer.ReadObject();
            _MappingType = (VInt32)deserializer.ReadObject();
            _MappingU = (VInt32)deserializer.ReadObject();
            _MappingV = (VInt32)deserializer.ReadObject();
            _MappingW = (VInt32)deserializer.ReadObject();
            _MappingMode = (VInt32)deserializer.ReadObject();
            _MappingProjected = (VBoolean)deserializer.ReadObject();
            _BorderColor = (VColor)deserializer.ReadObject();
            _BorderAlpha = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Recomputes only the groups flagged in the groups argument, ORs in the matching lowercase
        /// flag for each, and passes the result on to the base implementation.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                VAlignmentX align_X = (VAlignmentX)_AlignX.Value;
                VAlignmentY align_Y = (VAlignmentY)_AlignY.Value;
                var scaleAll = ScalingFactorAll;

                // The diagonal holds the inverse scale, because enlarging the texture means
                // shrinking its coordinates. For example, ScalingX 2 with factor 1 gives M11 0.5,
                // so the texture appears twice as wide. A zero scale yields an infinite float
                // entry, not an exception.
                var mat_Scale_Align = MatrixEx.Identity;
                mat_Scale_Align.M11 = 1f / (ScalingX * scaleAll);
                mat_Scale_Align.M22 = 1f / (ScalingY * scaleAll);

                // For (u, v, 1) row vectors the third row acts as a translation. Left or Top maps
                // to 0, Right or Bottom to 1, and every other value to 0.5.
                mat_Scale_Align.M31 = align_X == VAlignmentX.Left ? 0f : (align_X == VAlignmentX.Right ? 1f : 0.5f);
                mat_Scale_Align.M32 = align_Y == VAlignmentY.Top ? 0f : (align_Y == VAlignmentY.Bottom ? 1f : 0.5f);

                var mat_Rotate = MatrixEx.Identity;

                // Converts degrees to radians, so 90 becomes π/2.
                double angle = RotationZ / 180d * Math.PI;
                mat_Rotate.M11 = (float)Math.Cos(angle);  //Rotation
                mat_Rotate.M12 = -(float)Math.Sin(angle);
                // Mirroring M12 and copying M11 gives a pure rotation with no skew.
                mat_Rotate.M21 = -mat_Rotate.M12;
                mat_Rotate.M22 = mat_Rotate.M11;

                var mat_Trans = MatrixEx.Identity;

                // The translation first removes the alignment offset that the scale matrix adds
                // back last, so rotation and scaling pivot on the aligned point. With centre
                // alignment and zero position, coordinates shift by −0.5, are rotated and scaled,
                // then shift back by +0.5. PositionX is subtracted while PositionY is added, so
                // the same positive input moves the two axes in opposite directions.
                mat_Trans.M31 = -PositionX - mat_Scale_Align.M31;  //Translation
                mat_Trans.M32 = +PositionY - mat_Scale_Align.M32;

                // Trans x (Rot x (Scale x Object))
                matrix = Matrix.Multiply(Matrix.Multiply(mat_Trans, mat_Rotate), mat_Scale_Align);

                // Marks the matrix as rebuilt for the base class.
                groups |= BGroup.a;
            }
            if ((groups & BGroup.B) != 0)
            {
                // Copies the addressing modes straight from their stored ints.
                mappingData.AddrU = (TexAddress)_MappingU.Value;
                mappingData.AddrV = (TexAddress)_MappingV.Value;
                mappingData.AddrW = (TexAddress)_MappingW.Value;
                mappingData.TextureTransform = (SlimDxTextureTransform)_MappingMode.Value;
                // The projected flag is ORed on top of whichever transform mode was chosen.
                if (_MappingProjected.Value)
                    mappingData.TextureTransform |= SlimDxTextureTransform.Projected;

                mappingData.CoordIndex = (SlimDxTextureCoordIndex)_MappingType.Value;

                groups |= BGroup.b;
            }
            if ((groups & BGroup.C) != 0)
            {
                // Converts the percentage to a byte by truncation, so 50 gives 127. The clamp
                // keeps out-of-range input valid: 120 gives 306, which becomes 255, and a negative
                // value becomes 0.
                int alpha = (int)(_BorderAlpha.Value * 2.55f);
                if (alpha < 0) alpha = 0; else if (alpha > 255) alpha = 255;

                // FromArgb replaces the colour's alpha with the computed one, and ToArgb packs the
                // result into an int.
                mappingData.BorderColor = SD.Color.FromArgb(alpha, _BorderColor.Value).ToArgb();

                groups |= BGroup.c;
            }
            // The base receives every group flag gathered above.
            return base.ValidateComponent2(renderer, device, groups);
        }

        #region IManagedCategories Members

        /// <summary>
        /// Lets the property editor use the SORTED and COLLAPSED lists below.
        /// </summary>
        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed() { return COLLAPSED; }
        public string[] GetSortedCats() { return SORTED; }

        #endregion IManagedCategories Members

        /// <summary>
        /// Converts this mapping into settings on a texture stage. It returns a reason string at
        /// the first check that fails, or null on success. When textureStage is null, only the
        /// checks run and nothing is changed.
        /// </summary>
        [Localizable(false)]
        internal override string _AutoResolve(PgTextureStage textureStage)
        {
            if (!ResolveHelper.IsType<TextureMapping2D>(this))
                return "Invalid Type";

            VBinding[] exposedBindings, boundBindings;
            // Fails if mapping bindings exist beyond the six listed names. The exposed bindings
            // gathered here are handed to ReBind further down.
            if (ResolveHelper.IsAnyBound(this, new string[] { "Mapping" }, out exposedBindings, out boundBindings, new string[] { "PositionX", "PositionY", "ScalingX", "ScalingY", "ScalingFactorAll", "RotationZ", }))
                return "Too many bindings on mapping";
            // MappingType selects the preset, so it must be a fixed value.
            if (ResolveHelper.IsBoundOrExposed(_MappingType))
                return "MappingType bound or exposed";
            // The code below copies none of these four values onto the stage, so anything other
            // than their default would be lost.
            if (ResolveHelper.IsBoundExposedOrNotDefault(_MappingMode, (int)VTextureTransform.T2D))
                return "MappingMode bound, exposed or not default";
            if (ResolveHelper.IsBoundExposedOrNotDefault(_MappingProjected, false))
                return "MappingProjected bound, exposed or not default";
            if (ResolveHelper.IsBoundExposedOrNotDefault(_BorderColor, SD.Color.White))
                return "BorderColor bound, exposed or not default";
            if (ResolveHelper.IsBoundExposedOrNotDefault(_BorderAlpha, 100f))
                return "BorderAlpha bound, exposed or not default";

            // Alignment and U/V/W addressing may hold any value because they are copied across,
            // but they cannot be bound or exposed.
            if (ResolveHelper.IsBoundOrExposed(_AlignX))
                return "AlignX bound or exposed";
            if (ResolveHelper.IsBoundOrExposed(_AlignY))
                return "AlignY bound or exposed";
            if (ResolveHelper.IsBoundOrExposed(_MappingU))
                return "MappingU bound or exposed";
            if (ResolveHelper.IsBoundOrExposed(_MappingV))
                return "MappingV bound or exposed";
            if (ResolveHelper.IsBoundOrExposed(_MappingW))
                return "MappingW bound or exposed";

            // These six are rejected only when exposed. They are the names IsAnyBound allows and
            // ReBind carries over.
            if (ResolveHelper.IsExposed(_PositionX))
                return "PositionX exposed";
            if (ResolveHelper.IsExposed(_PositionY))
                return "PositionY exposed";
            if (ResolveHelper.IsExposed(_ScalingX))
                return "ScalingX exposed";
            if (ResolveHelper.IsExposed(_ScalingY))
                return "ScalingY exposed";
            if (ResolveHelper.IsExposed(_ScalingFactorAll))
                return "ScalingFactorAll exposed";
            if (ResolveHelper.IsExposed(_RotationZ))
                return "RotationZ exposed";

            var mappingType = this.MappingType;

            // Only the three coordinate sources below are convertible; any other source returns an
            // error.
            switch (mappingType)
            {
                case SlimDxTextureCoordIndex.PassThru:
                case SlimDxTextureCoordIndex.CameraSpaceNormal:
                case SlimDxTextureCoordIndex.SphereMap:
                    {
                        if (textureStage != null)
                        {
                            // These settings give an identity matrix in ValidateComponent2: scale
                            // 1, alignment offset 0, rotation 0 and translation 0. The stage
                            // therefore gets the untransformed UV0 preset instead of a 2D mapping.
                            if (
                                (exposedBindings == null || exposedBindings.Length == 0) &&
                                mappingType == SlimDxTextureCoordIndex.PassThru &&
                                this.AlignX == VAlignmentX.Left &&
                                this.AlignY == VAlignmentY.Top &&
                                this.PositionX == 0 && this.PositionY == 0 &&
                                this.ScalingX == 1 && this.ScalingY == 1 && this.ScalingFactorAll == 1 &&
                                this.RotationZ == 0
                                )
                            {
                                // No values or bindings are copied here, because the preset needs
                                // none.
                                textureStage.MappingProperty.SelectPreset<PgMappingNoTransform>(PgMappingNoTransform.PRESET_Uv0);
                            }
                            else //new style
                            {
                                switch (mappingType)
                                {
                                    case SlimDxTextureCoordIndex.PassThru:
                                        {
                                            // Copies all eight transform values onto the 2D
                                            // preset, including values that match their defaults.
                                            var map = textureStage.MappingProperty.SelectPreset<PgMapping2D>(PgMapping2D.PRESET_Legacy_Uv0);
                                            map.AlignX = this.AlignX;
                                            map.AlignY = this.AlignY;
                                            map.PositionX = this.PositionX;
                                            map.PositionY = this.PositionY;
                                            map.ScalingX = this.ScalingX;
                                            map.ScalingY = this.ScalingY;
                                            map.ScalingFactorAll = this.ScalingFactorAll;
                                            map.RotationZ = this.RotationZ;

                                            // Carries over any of this mapping's exposed bindings
                                            // onto the same-named properties of the new preset.
                                            ResolveHelper.ReBind(map, "PositionX", "PositionX", exposedBindings);
                                            ResolveHelper.ReBind(map, "PositionY", "PositionY", exposedBindings);
                                            ResolveHelper.ReBind(map, "ScalingX", "ScalingX", exposedBindings);
                                            ResolveHelper.ReBind(map, "ScalingY", "ScalingY", exposedBindings);
                                            ResolveHelper.ReBind(map, "ScalingFactorAll", "ScalingFactorAll", exposedBindings);
                                            ResolveHelper.ReBind(map, "RotationZ", "RotationZ", exposedBindings);
                                        }
                                        break;

                                    case SlimDxTextureCoordIndex.CameraSpaceNormal:
                                    case SlimDxTextureCoordIndex.SphereMap:
                                        {
                                            // CameraSpaceNormal selects the CSN preset and
                                            // SphereMap selects the sphere-map preset. Both
                                            // receive the same values and bindings as the 2D case.
                                            var map = textureStage.MappingProperty.SelectPreset<PgMapping3DPlain>(mappingType == SlimDxTextureCoordIndex.CameraSpaceNormal ?
                                                PgMapping3DPlain.PRESET_Legacy_CSN : PgMapping3DPlain.PRESET_Legacy_SphMap);

                                            map.AlignX = this.AlignX;
                                            map.AlignY = this.AlignY;
                                            map.PositionX = this.PositionX;
                                            map.PositionY = this.PositionY;
                                            map.ScalingX = this.ScalingX;
                                            map.ScalingY = this.ScalingY;
                                            map.ScalingFactorAll = this.ScalingFactorAll;
                                            map.RotationZ = this.RotationZ;

                                            ResolveHelper.ReBind(map, "PositionX", "PositionX", exposedBindings);
                                            ResolveHelper.ReBind(map, "PositionY", "PositionY", exposedBindings);
                                            ResolveHelper.ReBind(map, "ScalingX", "ScalingX", exposedBindings);
                                            ResolveHelper.ReBind(map, "ScalingY", "ScalingY", exposedBindings);
                                            ResolveHelper.ReBind(map, "ScalingFactorAll", "ScalingFactorAll", exposedBindings);
                                            ResolveHelper.ReBind(map, "RotationZ", "RotationZ", exposedBindings);
                                        }
                                        break;
                                }
                            }

                            // 2D
                            var againstSamplerAdvanced = textureStage.Sampler as PgTextureSamplerAdvanced;
                            // The simple sampler presets are used only when the stage does not
                            // already have an advanced sampler and U and V share a mode. For
                            // example, U Wrap with V Clamp falls through to the advanced sampler.
                            if (againstSamplerAdvanced == null && MappingU == TexAddress.Clamp && MappingV == TexAddress.Clamp)
                            {
                                textureStage.SamplerProperty.SelectPreset<PgTextureSamplerSimple>(PgTextureSamplerSimple.PRESET_CLAMP);
                            }
                            else if (againstSamplerAdvanced == null && MappingU == TexAddress.Wrap && MappingV == TexAddress.Wrap)
                            {
                                textureStage.SamplerProperty.SelectPreset<PgTextureSamplerSimple>(PgTextureSamplerSimple.PRESET_WRAP);
                            }
                            else
                            {
                                // An existing advanced sampler is reused so its other settings
                                // stay as they are; otherwise one is selected with no preset.
                                if (againstSamplerAdvanced == null)
                                    againstSamplerAdvanced = textureStage.SamplerProperty.SelectPreset<PgTextureSamplerAdvanced>((PropertyGroupPreset)null);

                                // Only U and V are copied; MappingW has no target on the sampler.
                                againstSamplerAdvanced.AddressU = this.MappingU;
                                againstSamplerAdvanced.AddressV = this.MappingV;
                            }
                            // 3D is not read/usable
                        }
                    } break;

                // Leaves the stage untouched and reports that the source cannot be converted.
                default: return "Can't handle MappingType";
            }

            // Null tells the caller that the checks passed and the stage, if given, was updated.
            return null;
        }
    }
}
