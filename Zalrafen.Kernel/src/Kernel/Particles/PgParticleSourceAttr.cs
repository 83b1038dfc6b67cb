/*
 * Property groups that each pick which particle attribute a source reads, passed on through
 * SetAttr as a SourceAttr value plus a SourcePara parameter block. The abstract base handles
 * serialization and flag propagation in Validate. The subclasses differ only in their display name
 * and the enum value they report. The exception is the Speed variant: it copies its MaxSpeed
 * property into a cached float during Validate, and SetAttr later places that float in the
 * parameter block.
 */
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public abstract class PgParticleSourceAttr : PropertyGroup
    {
        /// <summary>
        /// Each override assigns both out values and builds a fresh SourcePara, so nothing from an
        /// earlier call carries over into the returned parameters.
        /// </summary>
        internal abstract void SetAttr(out SourceAttr source, out SourcePara sourcef);

        ///////////////////////////////////////////////////////////////////////

        public PgParticleSourceAttr(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        { }

        ///////////////////////////////////////////////////////////////////////

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // Base data is written first and the version marker after it, so Deserialize must read
            // in the same order.
            base.Serialize(serializer, context);

            // Only a version marker follows the base data; the base class adds no fields of its
            // own to the stream.
            serializer.WriteVersion(0);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Mirrors Serialize: the base data is read before the version 0 marker it wrote.
            deserializer.ReadVersion(0);
        }

        ///////////////////////////////////////////////////////////////////////

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Because groups is passed by ref, adding BGroup.pg here widens the set the caller
            // sees after this call whenever BGroup.A is present.
            if (groups.HasFlag(BGroup.A))
                groups |= BGroup.pg;
        }
    }

    [MetaData]
    public class PgParticleSourceAttrNull : PgParticleSourceAttr
    {
        /// <summary>
        /// One string serves both StaticName and DisplayName, so the two names always match for
        /// this class.
        /// </summary>
        static readonly string DN = "<no source attribute>";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrNull(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.None;
            // A default SourcePara is returned, so this variant sets no source parameters.
            sourcef = new SourcePara();
        }
    }

    [MetaData]
    public class PgParticleSourceAttrOne : PgParticleSourceAttr
    {
        static readonly string DN = "<one>";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrOne(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.One;
            // As with the other simple variants, only the enum value differs and the parameters
            // stay at their defaults.
            sourcef = new SourcePara();
        }
    }

    [MetaData]
    public class PgParticleSourceAttrAge : PgParticleSourceAttr
    {
        /// <summary>
        /// The name comes from a shared constant rather than a literal, unlike most sibling
        /// classes.
        /// </summary>
        static readonly string DN = CON.OLDAGE;

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrAge(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.Age;
            // Age reports its attribute alone and passes no parameters.
            sourcef = new SourcePara();
        }
    }

    [MetaData]
    public class PgParticleSourceAttrPath0 : PgParticleSourceAttr
    {
        static readonly string DN = "Path0";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrPath0(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.Path0;
            // Path0 and Path1 differ only in the enum value they report.
            sourcef = new SourcePara();
        }
    }

    [MetaData]
    public class PgParticleSourceAttrPath1 : PgParticleSourceAttr
    {
        static readonly string DN = "Path1";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrPath1(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.Path1;
            sourcef = new SourcePara();
        }
    }

    [MetaData]
    public class PgParticleSourceAttrAlpha : PgParticleSourceAttr
    {
        static readonly string DN = "Alpha";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrAlpha(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.Alpha;
            // Alpha and Color.Alpha are separate variants, each reporting its own enum value.
            sourcef = new SourcePara();
        }
    }

    [MetaData]
    public class PgParticleSourceAttrColorAlpha : PgParticleSourceAttr
    {
        static readonly string DN = "Color.Alpha";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrColorAlpha(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.ColorAlpha;
            sourcef = new SourcePara();
        }
    }

    [MetaData]
    public class PgParticleSourceAttrSize : PgParticleSourceAttr
    {
        static readonly string DN = "Size";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrSize(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.Size;
            // Size passes no parameters; only the enum value tells it apart.
            sourcef = new SourcePara();
        }
    }


    [MetaData]
    public class PgParticleSourceAttrSpriteRotation : PgParticleSourceAttr
    {
        static readonly string DN = "Sprite Rotation";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrSpriteRotation(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.SpriteRotation;
            // Sprite Rotation follows the same pattern of an enum value with a default parameter
            // block.
            sourcef = new SourcePara();
        }
    }

    [MetaData]
    public class PgParticleSourceAttrSpeed : PgParticleSourceAttr
    {
        static readonly string DN = "Speed";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        /// <summary>
        /// Maximum speed used for source generation
        /// </summary>
        [OrdinaryProperty(null, BGroup = BGroup.B, Sort = 42, Default = 1f, Step = 0.01f, Min = 0f)]
        protected VSingle MaxSpeed;

        /// <summary>
        /// A plain copy of MaxSpeed.Value that SetAttr reads. It is only refreshed in Validate when
        /// BGroup.B is set, and it holds 0 until that first happens.
        /// </summary>
        private float maxSpeed;

        ///////////////////////////////////////////////////////////////////////

        public PgParticleSourceAttrSpeed(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        ///////////////////////////////////////////////////////////////////////

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // MaxSpeed is declared with BGroup = BGroup.B, so the cached copy is only reloaded
            // when that group is flagged. With the default of 1f, the first such Validate sets
            // maxSpeed to 1.
            if (groups.HasFlag(BGroup.B))
                maxSpeed = MaxSpeed.Value;

            // The base call runs after caching and only adds BGroup.pg when BGroup.A is present,
            // so the order of these two steps does not change maxSpeed.
            base.Validate(renderer, device, ref groups);
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.Speed;
            sourcef = new SourcePara();
            // The cached speed travels in Dir.x while the rest of SourcePara keeps its defaults.
            // After a Validate with BGroup.B and MaxSpeed at 1f, Dir.x is 1. If no such Validate
            // has run, Dir.x is 0.
            sourcef.Dir.x = maxSpeed;
        }
    }

    [MetaData]
    public class PgParticleSourceAttrAnimation : PgParticleSourceAttr
    {
        /// <summary>
        /// Like the Age variant, this name comes from a shared constant.
        /// </summary>
        static readonly string DN = CON.ANIM;

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrAnimation(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.Animation;
            // Animation uses a default parameter block, with only the enum value set.
            sourcef = new SourcePara();
        }
    }

    [MetaData]
    public class PgParticleSourceAttrObjectId : PgParticleSourceAttr
    {
        static readonly string DN = "Object Id";

        public override string StaticName => DN;
        public override string DisplayName => DN;

        public PgParticleSourceAttrObjectId(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
        {
            source = SourceAttr.ObjectId;
            // Object Id ends the set in the same way, passing a default parameter block with its
            // enum value.
            sourcef = new SourcePara();
        }
    }
}
