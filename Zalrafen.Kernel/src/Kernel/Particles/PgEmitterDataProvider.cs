/*
 * Fills one float component per particle in an interleaved emit-data buffer. PgEmitDataTarget
 * turns the chosen axis into the attribute flag the layout must contain and into that component's
 * offset within a particle's stride. PgEmitDataRange writes a linear ramp from min to max, and
 * PgEmitDataRandom writes seeded uniform values. Validate caches the property values into plain
 * fields, so it must run before UpdateParticleData for the cached axis and bounds to be current.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Linq;

namespace Zalrafen.Kernel.Particles
{
    /// <summary>
    /// Base for providers that write one chosen component of each particle; subclasses supply only
    /// the values.
    /// </summary>
    [MetaData]
    public abstract class PgEmitDataTarget : PgEmitDataProvider
    {
        /// <summary>
        /// Each entry selects one float slot. The three position entries share one attribute and
        /// differ only in their offset from PosOffset.
        /// </summary>
        protected enum AxisEnum
        {
            PosX = 0,
            PosY = 1,
            PosZ = 2,
            Size = 3,
            Aux0 = 4,
            Aux1 = 5,
            Aux2 = 6,
            Aux3 = 7,
            SpriteRotation = 8,
            Animation = 9,
        };

        [OrdinaryProperty(Group=1, Sort=11, OldNames = "Axis", BGroup = BGroup.A, Default = AxisEnum.PosX, PropertyType = typeof(AxisEnum))] 
        protected VInt32 Attribute;
        /// <summary>
        /// Cached copy of Attribute, refreshed only when group A is validated; GetOffset and the
        /// display names read this copy.
        /// </summary>
        protected AxisEnum attribute;
        /// <summary>
        /// Attribute flag the emitter layout must contain so that GetOffset points into allocated
        /// space.
        /// </summary>
        ParaEmitDataAttr requiredAttributes;

        public PgEmitDataTarget(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
        internal override ParaEmitDataAttr RequiredAttributes { get { return requiredAttributes; } }

        /// <summary>
        /// Base validation runs first. After that, a change in group A recomputes the required
        /// attribute and sets both the layout and data change flags. It also adds BGroup.pg to
        /// groups so the caller sees that particle data depends on this change.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.A))
            {
                attribute = (AxisEnum)Attribute.Value;
                switch (attribute)
                {
                    case AxisEnum.PosX: requiredAttributes = ParaEmitDataAttr.Pos; break;
                    case AxisEnum.PosY: requiredAttributes = ParaEmitDataAttr.Pos; break;
                    case AxisEnum.PosZ: requiredAttributes = ParaEmitDataAttr.Pos; break;
                    case AxisEnum.Size: requiredAttributes = ParaEmitDataAttr.Size; break;
                    case AxisEnum.Aux0: requiredAttributes = ParaEmitDataAttr.Aux0; break;
                    case AxisEnum.Aux1: requiredAttributes = ParaEmitDataAttr.Aux1; break;
                    case AxisEnum.Aux2: requiredAttributes = ParaEmitDataAttr.Aux2; break;
                    case AxisEnum.Aux3: requiredAttributes = ParaEmitDataAttr.Aux3; break;
                    case AxisEnum.SpriteRotation: requiredAttributes = ParaEmitDataAttr.SpriteR; break;
                    case AxisEnum.Animation: requiredAttributes = ParaEmitDataAttr.Anim; break;
                }
                layoutChange = true;
                dataChange = true;
                groups |= BGroup.pg;
            }
        }

        /// <summary>
        /// Maps the cached axis to a float index inside one particle record. Position is read as
        /// three consecutive floats, so PosY is PosOffset + 1 and PosZ is PosOffset + 2. A value
        /// matching no case gives 0.
        /// </summary>
        protected int GetOffset(ref EmitDataLayout layout)
        {
            var offset = 0;
            switch (attribute)
            {
                case AxisEnum.PosX: offset = layout.PosOffset; break;
                case AxisEnum.PosY: offset = layout.PosOffset + 1; break;
                case AxisEnum.PosZ: offset = layout.PosOffset + 2; break;
                case AxisEnum.Size: offset = layout.SizeOffset; break;
                case AxisEnum.Aux0: offset = layout.Aux0Offset; break;
                case AxisEnum.Aux1: offset = layout.Aux1Offset; break;
                case AxisEnum.Aux2: offset = layout.Aux2Offset; break;
                case AxisEnum.Aux3: offset = layout.Aux3Offset; break;
                case AxisEnum.SpriteRotation: offset = layout.SpriteRotationOffset; break;
                case AxisEnum.Animation: offset = layout.AnimationOffset; break;
            }

            return offset;
        }
    }

    [MetaData]
    public class PgEmitDataRange : PgEmitDataTarget
    {
        [OrdinaryProperty(Group=2, Sort=22, Default = -1f, Min = float.MinValue, Max = float.MaxValue, Step = 0.1f, BGroup = BGroup.B)] 
        protected VSingle Min;
        float min;

        [OrdinaryProperty(Group=2, Sort=23, Default = 1f, Min = float.MinValue, Max = float.MaxValue, Step = 0.1f, BGroup = BGroup.B)] 
        protected VSingle Max;
        float max;

        /// <summary>
        /// Adds the selected axis name to the display name so several range providers can be told
        /// apart.
        /// </summary>
        public override string DisplayName { get  { return DN + " " + attribute.ToString(); } }
        public override string StaticName { get { return DN; } }

        public PgEmitDataRange(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        /// <summary>
        /// Bounds are re-read only when group B changed. Axis changes are handled by the base call.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.B))
            {
                min = Min.Value;
                max = Max.Value;
                dataChange = true;
            }
        }

        /// <summary>
        /// Writes min + i * step into slot offset of particle i. The divisor is never below 1. For
        /// example, min -1, max 1 and count 5 give step 0.5 and values -1, -0.5, 0, 0.5, 1. A count
        /// of 1 writes only min, and a count of 0 or less writes nothing.
        /// </summary>
        internal override void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
        {
            var offset = GetOffset(ref layout);

            var step = (max - min) / Math.Max(1, count - 1);

            for (var i = 0; i < count; ++i)
            {
                // Particle records are Stride floats apart, so p is the target component of
                // particle i.
                var p = i * layout.Stride + offset;
                dest[p] = min + i * step;
            }
        }
    }

    [MetaData]
    public class PgEmitDataRandom : PgEmitDataTarget
    {
        [OrdinaryProperty(Group = 2, Sort = 22, Default = -1f, Min = float.MinValue, Max = float.MaxValue, Step = 0.1f, BGroup = BGroup.B)]
        protected VSingle Min;
        float min;

        [OrdinaryProperty(Group = 2, Sort = 23, Default = 1f, Min = float.MinValue, Max = float.MaxValue, Step = 0.1f, BGroup = BGroup.B)]
        protected VSingle Max;
        float max;

        [OrdinaryProperty(Group = 2, Sort = 24, Default = 0, BGroup = BGroup.B)]
        protected VInt32 RandomSeed;
        int randomseed;

        public override string DisplayName { get { return DN + " " + attribute.ToString(); } }
        public override string StaticName { get { return DN; } }

        public PgEmitDataRandom(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        /// <summary>
        /// Bounds and seed are re-read when group B changed, and each of them marks the data dirty.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            if (groups.HasFlag(BGroup.B))
            {
                min = Min.Value;
                max = Max.Value;
                randomseed = RandomSeed.Value;
                dataChange = true;
            }
        }

        /// <summary>
        /// A new Random is seeded on every call, so the same seed, bounds and count always give the
        /// same values on each refresh. NextDouble returns values in [0, 1), so each written value
        /// lies between min and max, reaching min but not max when min &lt; max.
        /// </summary>
        internal override void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
        {
            var offset = GetOffset(ref layout);

            var rnd = new Random(randomseed);
            for (var i = 0; i < count; ++i)
            {
                var p = i * layout.Stride + offset;
                dest[p] = min + (max - min) * (float)rnd.NextDouble();
            }
        }
    }
}
