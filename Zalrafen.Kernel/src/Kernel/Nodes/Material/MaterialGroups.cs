/*
 * Builds the texture-coordinate transformation for 3D material mappings from editable align,
 * position, scaling and rotation values, and saves and loads those values. The abstract base keeps
 * each value as a member object and exposes it as a typed property. When group A is flagged,
 * Validate turns the values into one matrix, stores it in Transformation and adds the pg flag. It
 * has two matrix recipes: a 2D one chosen by LegacyTransform and a full 3D one. The concrete
 * classes add their own UV-source enum, display names and presets, and the triplanar one adds a
 * sharpness value; each level writes a version number, so reads must mirror writes at every level.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SD=System.Drawing;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

using VSD = Zalrafen.Kernel;
using VGfx = Zalrafen.Kernel.Gfx;
using VEngine = Zalrafen.Kernel.Engine;

using MD = Zalrafen.Kernel.MetaData;
using PPM = Zalrafen.Kernel.MetaData.PropertyGroups;

namespace Zalrafen.Kernel.Nodes.Material
{
    /// <summary>
    /// Shared base for the 3D mappings; subclasses only add a UV-source view, names, presets and
    /// their own serialized data after this class's block.
    /// </summary>
    [MetaData]
	public abstract class PgMapping3D : Zalrafen.Kernel.Nodes.Material.PgMapping
    {
        #region Helper/Legacy

        /// <summary>
        /// Chooses the 2D recipe in Validate instead of the 3D one; set by the legacy presets in
        /// PgMapping3DPlain, saved from version 2 on, and false when an older stream is read.
        /// </summary>
        protected bool LegacyTransform = false;

        #endregion

        #region Members

        /// <summary>
        /// Alignments are stored as Int32 and cast to their enums by the properties and by
        /// Validate.
        /// </summary>
        protected VInt32 _AlignX;
        protected VInt32 _AlignY;
        protected VInt32 _AlignZ;

        protected VSingle _PositionX;
        protected VSingle _PositionY;
        protected VSingle _PositionZ;

        protected VSingle _ScalingX;
        protected VSingle _ScalingY;
        protected VSingle _ScalingZ;

        /// <summary>
        /// Multiplies each per-axis scale before Validate inverts it, so it scales all axes
        /// together.
        /// </summary>
        protected VSingle _ScalingFactorAll;

        /// <summary>
        /// Angles in degrees; Validate converts them to radians, and the legacy recipe uses only
        /// RotationZ.
        /// </summary>
        protected VSingle _RotationX;
        protected VSingle _RotationY;
        protected VSingle _RotationZ;

        #endregion

        #region Properties

        /// <summary>
        /// Each property reads and writes the matching member; the attributes give the editor
        /// category, default, range with step, and sort position.
        /// </summary>
        [VCategory("Align"), DefaultValue(VAlignmentX.Center), Sort(100, 1)]
        public VAlignmentX AlignX { get { return (VAlignmentX)this._AlignX.Value; } set { this._AlignX.SetValue((Int32)value); } }
        [VCategory("Align"), DefaultValue(VAlignmentY.Center), Sort(101, 1)]
        public VAlignmentY AlignY { get { return (VAlignmentY)this._AlignY.Value; } set { this._AlignY.SetValue((Int32)value); } }
        [VCategory("Align"), DefaultValue(VAlignmentZ.Center), Sort(102, 1)]
        public VAlignmentZ AlignZ { get { return (VAlignmentZ)this._AlignZ.Value; } set { this._AlignZ.SetValue((Int32)value); } }
        [VCategory("Position"), DefaultValue(0.0f), MinMax(-float.MaxValue, float.MaxValue, 0.1f), Sort(110, 2)]
        public float PositionX { get { return this._PositionX.Value; } set { this._PositionX.SetValue(value); } }
        [VCategory("Position"), DefaultValue(0.0f), MinMax(-float.MaxValue, float.MaxValue, 0.1f), Sort(111, 2)]
        public float PositionY { get { return this._PositionY.Value; } set { this._PositionY.SetValue(value); } }
        [VCategory("Position"), DefaultValue(0.0f), MinMax(-float.MaxValue, float.MaxValue, 0.1f), Sort(112, 2)]
        public float PositionZ { get { return this._PositionZ.Value; } set { this._PositionZ.SetValue(value); } }
        [VCategory("Scaling"), DefaultValue(1.0f), MinMax(-float.MaxValue, float.MaxValue, 0.01f), Sort(120, 3)]
        public float ScalingX { get { return this._ScalingX.Value; } set { this._ScalingX.SetValue(value); } }
        [VCategory("Scaling"), DefaultValue(1.0f), MinMax(-float.MaxValue, float.MaxValue, 0.01f), Sort(121, 3)]
        public float ScalingY { get { return this._ScalingY.Value; } set { this._ScalingY.SetValue(value); } }
        [VCategory("Scaling"), DefaultValue(1.0f), MinMax(-float.MaxValue, float.MaxValue, 0.01f), Sort(122, 3)]
        public float ScalingZ { get { return this._ScalingZ.Value; } set { this._ScalingZ.SetValue(value); } }

        [VCategory("ScalingFactor"), DefaultValue(1.0f), MinMax(-float.MaxValue, float.MaxValue, 0.01f), Sort(130, 3)]
        public float ScalingFactorAll { get { return this._ScalingFactorAll.Value; } set { this._ScalingFactorAll.SetValue(value); } }

        /// <summary>
        /// Rotation in Grad
        /// </summary>
        [VCategory("Rotation"), DefaultValue(0.0f), MinMax(-float.MaxValue, float.MaxValue, 1.0f), Sort(140, 4)]
        public float RotationX { get { return this._RotationX.Value; } set { this._RotationX.SetValue(value); } }
        /// <summary>
        /// Rotation in Grad
        /// </summary>
        [VCategory("Rotation"), DefaultValue(0.0f), MinMax(-float.MaxValue, float.MaxValue, 1.0f), Sort(141, 4)]
        public float RotationY { get { return this._RotationY.Value; } set { this._RotationY.SetValue(value); } }
        /// <summary>
        /// Rotation in Grad
        /// </summary>
        [VCategory("Rotation"), DefaultValue(0.0f), MinMax(-float.MaxValue, float.MaxValue, 1.0f), Sort(142, 4)]
        public float RotationZ { get { return this._RotationZ.Value; } set { this._RotationZ.SetValue(value); } }

        #endregion

        public PgMapping3D(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// Base members first, then every value of this class in group A, the same flag Validate
        /// checks; positions and rotations start at 0 and scales at 1, matching their DefaultValue
        /// attributes.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            this._AlignX = new VInt32(BGroup.A, this.Component, 0) { Favored = true };
            this._AlignY = new VInt32(BGroup.A, this.Component, 0) { Favored = true };
            this._AlignZ = new VInt32(BGroup.A, this.Component, 0) { Favored = true };

            this._PositionX = new VSingle(BGroup.A, this.Component, 0) { Favored = true };
            this._PositionY = new VSingle(BGroup.A, this.Component, 0) { Favored = true };
            this._PositionZ = new VSingle(BGroup.A, this.Component, 0) { Favored = true };

            this._ScalingX = new VSingle(BGroup.A, this.Component, 1.0f) { Favored = true };
            this._ScalingY = new VSingle(BGroup.A, this.Component, 1.0f) { Favored = true };
            this._ScalingZ = new VSingle(BGroup.A, this.Component, 1.0f) { Favored = true };
            this._ScalingFactorAll = new VSingle(BGroup.A, this.Component, 1.0f) { Favored = true };

            this._RotationX = new VSingle(BGroup.A, this.Component, 0) { Favored = true };
            this._RotationY = new VSingle(BGroup.A, this.Component, 0) { Favored = true };
            this._RotationZ = new VSingle(BGroup.A, this.Component, 0) { Favored = true };
        }

        // Changelog
        // 2 : added LegacyTransform
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // Base data comes first, then this class's version, then the members in a fixed order
            // that Deserialize must read back in the same sequence.
            base.Serialize(serializer, context);

            serializer.WriteVersion(2);

            serializer.Write(this._AlignX);
            serializer.Write(this._AlignY);
            serializer.Write(this._AlignZ);

            serializer.Write(this._PositionX);
            serializer.Write(this._PositionY);
            serializer.Write(this._PositionZ);

            serializer.Write(this._ScalingX);
            serializer.Write(this._ScalingY);
            serializer.Write(this._ScalingZ);
            serializer.Write(this._ScalingFactorAll);

            serializer.Write(this._RotationX);
            serializer.Write(this._RotationY);
            serializer.Write(this._RotationZ);

            // Written last, so Deserialize reads it only when the stored version is at least 2.
            serializer.Write(this.LegacyTransform);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // The version read here decides below whether a LegacyTransform value follows.
            byte version = deserializer.ReadVersion(2);

            // Replaces the objects made by CreateMembers; each cast fails if the stream order
            // differs from Serialize.
            this._AlignX = (VInt32)deserializer.ReadObject();
            this._AlignY = (VInt32)deserializer.ReadObject();
            this._AlignZ = (VInt32)deserializer.ReadObject();

            this._PositionX = (VSingle)deserializer.ReadObject();
            this._PositionY = (VSingle)deserializer.ReadObject();
            this._PositionZ = (VSingle)deserializer.ReadObject();

            this._ScalingX = (VSingle)deserializer.ReadObject();
            this._ScalingY = (VSingle)deserializer.ReadObject();
            this._ScalingZ = (VSingle)deserializer.ReadObject();
            this._ScalingFactorAll = (VSingle)deserializer.ReadObject();

            this._RotationX = (VSingle)deserializer.ReadObject();
            this._RotationY = (VSingle)deserializer.ReadObject();
            this._RotationZ = (VSingle)deserializer.ReadObject();

            // Streams written before version 2 end after the rotations, so the flag is not read
            // and defaults to false.
            this.LegacyTransform = (version >= 2) ? deserializer.ReadBoolean() : false;
        }

        /// <summary>
        /// Rebuilds Transformation only when group A is set in groups, then adds the pg flag to the
        /// caller's groups through the ref parameter.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                SlimDX.Matrix nm;

                // 2D recipe: only X and Y align, position and scale plus Z rotation take part,
                // with translation held in the third row as for coordinates (u, v, 1).
                if (this.LegacyTransform)
                {
                    var axx = (VAlignmentX)this._AlignX.Value;
                    var axy = (VAlignmentY)this._AlignY.Value;

                    float scaleAll = this._ScalingFactorAll.Value;

                    var Resize = MatrixEx.Identity;
                    // Coordinates are divided by the scale, so ScalingX 4 with factor 1 gives M11
                    // = 0.25, and ScalingX 2 with factor 0.5 gives 1; a zero product gives an
                    // infinite float rather than an exception.
                    Resize.M11 = 1 / (this._ScalingX.Value * scaleAll);
                    Resize.M22 = 1 / (this._ScalingY.Value * scaleAll);
                    // Alignment becomes a pivot in texture space: Left/Top 0, Right/Bottom 1, and
                    // any other value, Center included, 0.5.
                    Resize.M31 = axx == VAlignmentX.Left ? 0 : axx == VAlignmentX.Right ? 1 : 0.5f;
                    Resize.M32 = axy == VAlignmentY.Top ? 0 : axy == VAlignmentY.Bottom ? 1 : 0.5f;

                    var rot = MatrixEx.Identity;

                    // Degrees to radians, e.g. 90 gives about 1.5708.
                    double rz = this._RotationZ.Value / 180.0 * Math.PI;

                    // Plain 2D rotation in the upper-left 2x2 block; M21 ends up as +sin and M22
                    // as cos.
                    rot.M11 = (float)Math.Cos(rz);
                    rot.M12 = -(float)Math.Sin(rz);
                    rot.M21 = -rot.M12;
                    rot.M22 = rot.M11;

                    var pos = MatrixEx.Identity;
                    // PositionX is negated but PositionY is not; subtracting the pivot here and
                    // adding it back in Resize rotates and scales about that pivot, e.g. centred
                    // with no offset, u = 0.5 goes to 0, stays 0, then returns to 0.5.
                    pos.M31 = -this._PositionX.Value - Resize.M31;
                    pos.M32 = this._PositionY.Value - Resize.M32;

                    // SlimDX uses row vectors, so a coordinate passes through pos first, then rot,
                    // then Resize.
                    nm = SlimDX.Matrix.Multiply(SlimDX.Matrix.Multiply(pos, rot), Resize);

                    // special case spherical 2 correction
                    if (this.UvSourceInternal == TexUvSource.SphericalSimple)
                    {
                        // Moves the translation from the third row to the fourth, where it applies
                        // to coordinates given as points with w = 1 rather than as (u, v, 1).
                        nm.M41 = nm.M31;
                        nm.M31 = 0;
                        nm.M42 = nm.M32;
                        nm.M32 = 0;
                    }
                }
                else
                {
                    // The pivot is an offset around the centre with the opposite sign to the
                    // legacy one: Left +0.5, Right -0.5, else 0; Y uses Bottom +0.5 and Top -0.5,
                    // Z uses Front +0.5 and Rear -0.5.
                    float tx = (this.AlignX == VGfx.VAlignmentX.Left) ? +0.5f : (this.AlignX == VGfx.VAlignmentX.Right) ? -0.5f : 0.0f;
                    float ty = (this.AlignY == VGfx.VAlignmentY.Bottom) ? +0.5f : (this.AlignY == VGfx.VAlignmentY.Top) ? -0.5f : 0.0f;
                    float tz = (this.AlignZ == VGfx.VAlignmentZ.Front) ? +0.5f : (this.AlignZ == VGfx.VAlignmentZ.Rear) ? -0.5f : 0.0f;

                    // SlimDX takes yaw, pitch, roll, so RotationY is the yaw, RotationX the pitch
                    // and RotationZ the roll, each converted from degrees.
                    var rot = SlimDX.Matrix.RotationYawPitchRoll(this._RotationY.Value / 180.0f * (float)Math.PI, this._RotationX.Value / 180.0f * (float)Math.PI,
                                                                 this._RotationZ.Value / 180.0f * (float)Math.PI);

                    float scaleAll = this._ScalingFactorAll.Value;
                    // Each axis is divided by its scale times the common factor; a zero product
                    // gives an infinite float.
                    var resize = SlimDX.Matrix.Scaling(1.0f / (this._ScalingX.Value * scaleAll),
                                                       1.0f / (this._ScalingY.Value * scaleAll),
                                                       1.0f / (this._ScalingZ.Value * scaleAll));

                    // Translation runs before rotation and scaling, so position is in unscaled
                    // units: PositionX 1 with ScalingX 2 maps x to (x + 1) / 2 when unrotated.
                    var pos = SlimDX.Matrix.Translation(this._PositionX.Value + tx,
                                                        this._PositionY.Value + ty,
                                                        this._PositionZ.Value + tz);

                    // Applied in the order translate, rotate, then scale, as in the legacy recipe.
                    nm = SlimDX.Matrix.Multiply(SlimDX.Matrix.Multiply(pos, rot), resize);

                    // special case negative Y
                    if (this.UvSourceInternal == TexUvSource.CameraNegY)
                    {
                        // Multiplied in front, so it runs before nm: x goes to 0.5x + 0.5 and y to
                        // -0.5y + 0.5, mapping x = -1 to 0, x = 1 to 1, y = 1 to 0 and y = -1 to
                        // 1.
                        SlimDX.Matrix mat = SlimDX.Matrix.Identity;
                        mat.M11 = 0.5f;
                        mat.M22 = -0.5f;
                        mat.M41 = 0.5f;
                        mat.M42 = 0.5f;
                        nm = SlimDX.Matrix.Multiply(mat, nm);
                    }

                    // special case spherical 2 correction
                    if (this.UvSourceInternal == TexUvSource.SphericalSimple)
                    {
                        // Also applied before nm: x is kept and y becomes 1 - y, so y = 0 maps to
                        // 1 and y = 1 to 0.
                        SlimDX.Matrix mat = SlimDX.Matrix.Identity;
                        mat.M11 = 1.0f;
                        mat.M22 = -1.0f;
                        mat.M41 = 0;
                        mat.M42 = 1;
                        nm = SlimDX.Matrix.Multiply(mat, nm);
                    }
                }

                // Either recipe ends here; the pg flag is added only when group A was present.
                this.Transformation = nm;
                groups |= BGroup.pg;
            }
        }
    }

    /// <summary>
    /// 3D mapping whose UV source is chosen from TexUvSource3D; the only subclass that writes its
    /// version before the base data.
    /// </summary>
    [MetaData]
    public class PgMapping3DPlain : PgMapping3D
    {
        public override string StaticName { get { return DN; } }
        /// <summary>
        /// Legacy instances get their own display name so they can be told apart from 3D ones.
        /// </summary>
        public override string DisplayName { get { return this.LegacyTransform ? PPM.PgMapping3DPlain_DN_Legacy : DN; } }

        /// <summary>
        /// The two legacy presets set LegacyTransform as well as the UV source and are not part of
        /// PRESETS.
        /// </summary>
        internal static readonly PropertyGroupPreset PRESET_Legacy_CSN = new PropertyGroupPreset<PgMapping3DPlain>("Spherical Simple", pg => { pg.UvSource = TexUvSource3D.SphericalSimple; pg.LegacyTransform = true; });
        internal static readonly PropertyGroupPreset PRESET_Legacy_SphMap = new PropertyGroupPreset<PgMapping3DPlain>("Spherical Simple", pg => { pg.UvSource = TexUvSource3D.Spherical; pg.LegacyTransform = true; });
        /// <summary>
        /// Each preset only picks the UV source; all transform values keep their defaults.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new[] {
            new PropertyGroupPreset<PgMapping3DPlain>("Model Space Position", pg => { pg.UvSource = TexUvSource3D.ProjectedModelSpace; }),
            new PropertyGroupPreset<PgMapping3DPlain>("World Space Position", pg => { pg.UvSource = TexUvSource3D.ProjectedWorldSpace; }),
            new PropertyGroupPreset<PgMapping3DPlain>("World Space Reflection", pg => { pg.UvSource = TexUvSource3D.ProjectedWorldSpaceReflect; }),
            new PropertyGroupPreset<PgMapping3DPlain>("Camera Space Reflection", pg => { pg.UvSource = TexUvSource3D.ProjectedWorldSpaceReflectCam; }),
            new PropertyGroupPreset<PgMapping3DPlain>("Spherical", pg => { pg.UvSource = TexUvSource3D.Spherical; }),
            new PropertyGroupPreset<PgMapping3DPlain>("Spherical Simple", pg => { pg.UvSource = TexUvSource3D.SphericalSimple; }),
        };

        /// <summary>
        /// Shows the shared UV-source member, declared outside this document, as the 3D enum by
        /// casting its Int32 value.
        /// </summary>
        [VBindable]
        [DefaultValue(TexUvSource3D.ProjectedModelSpace), Sort(1, 1)]
        public virtual TexUvSource3D UvSource { get { return (TexUvSource3D)this._UvSource.Value; } set { this._UvSource.SetValue((Int32)value); } }
        protected override TexUvSource DefaultTexUvSource { get { return TexUvSource.ProjectedWorldSpace1; } }

        public PgMapping3DPlain(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The version goes before the base data here, while the other classes write theirs
            // after it.
            serializer.WriteVersion(50);
            base.Serialize(serializer, context);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            // Peeks without consuming: the version is read only when it is at least 50, so a
            // stream that starts with a lower number is handed to the base unchanged.
            byte version = deserializer.PeekVersion();

            if (version >= 50)
            {
                version = deserializer.ReadVersion(50);
            }

            base.Deserialize(deserializer, context);
        }
    }

    /// <summary>
    /// 3D mapping with triplanar UV sources and an added Sharpness value saved after the base
    /// block.
    /// </summary>
    [MetaData]
    public class PgMappingTriplanar : PgMapping3D
    {
        #region Members

        /// <summary>
        /// Created in group A like the inherited values; Validate in this document does not read
        /// it.
        /// </summary>
        protected VSingle _Sharpness;

        #endregion

        #region Properties

        public override string StaticName { get { return DN; } }
        /// <summary>
        /// Known sources map to resource names; any other value shows the class name and the enum
        /// name.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                switch (this.UvSource)
                {
                    case TexUvSourceTriplanar.ProjectedModelSpaceTri:
                        return PPM.PgMappingTriplanar_DN_ModelSpaceTri;
                    case TexUvSourceTriplanar.ProjectedWorldSpaceTri:
                        return PPM.PgMappingTriplanar_DN_WorldSpaceTri;
                    default:
                        return "PgMappingTriplanar, " + this.UvSource;
                }
            }
        }

        [VBindable]
        [DefaultValue(TexUvSourceTriplanar.ProjectedModelSpaceTri), Sort(1, 1)]
        public TexUvSourceTriplanar UvSource { get { return (TexUvSourceTriplanar)this._UvSource.Value; } set { this._UvSource.SetValue((Int32)value); } }
        protected override TexUvSource DefaultTexUvSource { get { return TexUvSource.ProjectedModelSpaceTri1; } }

        /// <summary>
        /// Editable from 0 to 25 in steps of 0.02, starting at 2.
        /// </summary>
        [DefaultValue(2.0f), MinMax(0.0f, 25.0f, 0.02f), Sort(200, 5)]
        public float Sharpness { get { return this._Sharpness.Value; } set { this._Sharpness.SetValue(value); } }

        #endregion

        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new[] {
            new PropertyGroupPreset<PgMappingTriplanar>("Model Space", pg => { pg.UvSource = TexUvSourceTriplanar.ProjectedModelSpaceTri; }),
            new PropertyGroupPreset<PgMappingTriplanar>("World Space", pg => { pg.UvSource = TexUvSourceTriplanar.ProjectedWorldSpaceTri; }),
        };

        public PgMappingTriplanar(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            // Initial value 2 matches the DefaultValue attribute.
            this._Sharpness = new VSingle(BGroup.A, this.Component, 2.0f) { Favored = true };
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // This class's version follows all base data, then the sharpness member.
            serializer.WriteVersion(1);

            serializer.Write(this._Sharpness);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // The version is read to keep the stream in step; its value is not used.
            deserializer.ReadVersion(1);

            this._Sharpness = (VSingle)deserializer.ReadObject();
        }

    }

    /// <summary>
    /// 3D mapping with image-based-lighting UV sources; adds no values of its own.
    /// </summary>
    [MetaData]
    public class PgMappingImageBasedLightingMapping : PgMapping3D
    {
        #region Properties

        public override string StaticName { get { return DN; } }
        public override string DisplayName
        {
            get
            {
                switch (this.UvSource)
                {
                    case VEngine.TexUvSourceIbl.ProjectedModelSpace:
                        return PPM.PgMappingImageBasedLightingMapping_DN_ModelSpace;
                    case VEngine.TexUvSourceIbl.ProjectedWorldSpace:
                        return PPM.PgMappingImageBasedLightingMapping_DN_WorldSpace;
                    case VEngine.TexUvSourceIbl.ProjectedWorldSpaceCam:
                        return PPM.PgMappingImageBasedLightingMapping_DN_CameraSpace;
                    case VEngine.TexUvSourceIbl.ProjectedWorldSpaceReflect:
                        return PPM.PgMappingImageBasedLightingMapping_DN_WorldSpaceRefl;
                    case VEngine.TexUvSourceIbl.ProjectedWorldSpaceReflectCam:
                        return PPM.PgMappingImageBasedLightingMapping_DN_CameraSpaceRefl;
                    default:
                        // Unknown sources show the static name and the enum name, e.g. "{DN}, 7"
                        // for an undefined value.
                        return string.Format("{0}, {1}", DN, this.UvSource);
                }
            }
        }

        [VBindable]
        [DefaultValue(TexUvSourceIbl.ProjectedModelSpace), Sort(1, 1)]
        public TexUvSourceIbl UvSource { get { return (TexUvSourceIbl)this._UvSource.Value; } set { this._UvSource.SetValue((Int32)value); } }
        protected override TexUvSource DefaultTexUvSource { get { return TexUvSource.ProjectedModelSpaceIbl1; } }

        #endregion

        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new[] {
            new PropertyGroupPreset<PgMappingImageBasedLightingMapping>("Model Space", pg => { pg.UvSource = TexUvSourceIbl.ProjectedModelSpace; }),
            new PropertyGroupPreset<PgMappingImageBasedLightingMapping>("World Space", pg => { pg.UvSource = TexUvSourceIbl.ProjectedWorldSpace; }),
            new PropertyGroupPreset<PgMappingImageBasedLightingMapping>("Camera Space", pg => { pg.UvSource = TexUvSourceIbl.ProjectedWorldSpaceCam; }),
            new PropertyGroupPreset<PgMappingImageBasedLightingMapping>("World Space Reflection", pg => { pg.UvSource = TexUvSourceIbl.ProjectedWorldSpaceReflect; }),
            new PropertyGroupPreset<PgMappingImageBasedLightingMapping>("Camera Space Reflection", pg => { pg.UvSource = TexUvSourceIbl.ProjectedWorldSpaceReflectCam; }),
        };

        public PgMappingImageBasedLightingMapping(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// Only the inherited members exist; nothing is added.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Only a version number is written after the base data, with no payload, and
            // Deserialize reads it back to stay aligned.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
    }
}
