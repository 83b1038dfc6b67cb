/*
 * Holds the settings for random edge and triangle connections between particles and copies them
 * into a native ParaEmitNexusRandom struct. Validate caches the property values when group A
 * changed. SetPara then writes those cached values, or only a disabled marker, through the
 * pointer. Hide shows either the absolute or the relative count property for edges and for
 * triangles, depending on each RelativeCountMode flag. Both Hide and SetPara read the cached
 * fields, so they reflect the state from the last Validate.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Linq;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public abstract class PgNexusConnections : DeferrablePropertyGroup
    {
        /// <summary>
        /// Implementations write their settings through a raw pointer into a struct owned by the
        /// caller.
        /// </summary>
        internal abstract unsafe void SetPara(ParaEmitNexusRandom* para);

        public PgNexusConnections(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
    }

    [MetaData]
    public class PgNexusRandom : PgNexusConnections
    {
        [OrdinaryProperty(Group = 2, Sort = 24, Default = 0.1f, Min = 0f, Max = float.MaxValue, Step = 0.01f, BGroup = BGroup.A)]
        protected VSingle MaxDist;
        float maxDist;

        [OrdinaryProperty(Group = 3, Sort = 31, Default = ParaEmitNexusRandomEdgeFlags.Active | ParaEmitNexusRandomEdgeFlags.Directed, BGroup = BGroup.A, PropertyType = typeof(ParaEmitNexusRandomEdgeFlags))]
        protected VInt32 EdgeFlags;
        ParaEmitNexusRandomEdgeFlags edgeFlags;

        [OrdinaryProperty(Group = 3, Sort = 32, Min = 1, Max = 65536, Default = 1024, BGroup = BGroup.A)]
        protected VInt32 EdgeCountAbs;
        uint edgeCountAbs;

        [OrdinaryProperty(Group = 3, Sort = 33, Default = 3f, Min = 0f, Max = float.MaxValue, Step = 0.01f, BGroup = BGroup.A)]
        protected VSingle EdgeCountRel;
        float edgeCountRel;

        [OrdinaryProperty(Group = 4, Sort = 41, Default = ParaEmitNexusRandomTriFlags.Active | ParaEmitNexusRandomTriFlags.Undirected, BGroup = BGroup.A, PropertyType = typeof(ParaEmitNexusRandomTriFlags))]
        protected VInt32 TriFlags;
        ParaEmitNexusRandomTriFlags triFlags;

        [OrdinaryProperty(Group = 4, Sort = 42, Min = 1, Max = 65536, Default = 1024, BGroup = BGroup.A)]
        protected VInt32 TriCountAbs;
        uint triCountAbs;

        [OrdinaryProperty(Group = 4, Sort = 43, Default = 1f, Min = 0f, Max = float.MaxValue, Step = 0.01f, BGroup = BGroup.A)]
        protected VSingle TriCountRel;
        float triCountRel;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return DN; } }

        public PgNexusRandom(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Writes only a version-0 marker after the base data. Deserialize reads the same
            // version back in the same order.
            serializer.WriteVersion(0, Zalrafen6.V6_01, "Particle Nexus Random", false);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(0);
        }

        /// <summary>
        /// On a group A change, this adds BGroup.pg to signal that particle data must be rebuilt,
        /// then caches every property. The triangle absolute count is clamped to at least 1 before
        /// the cast to uint. The edge count is cast directly and depends on its property minimum of
        /// 1.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                groups |= BGroup.pg;
                maxDist = MaxDist.Value;
                edgeFlags = (ParaEmitNexusRandomEdgeFlags)EdgeFlags.Value;
                edgeCountAbs = (uint)EdgeCountAbs.Value;
                edgeCountRel = EdgeCountRel.Value;
                triFlags = (ParaEmitNexusRandomTriFlags)TriFlags.Value;
                triCountAbs = (uint)Math.Max(1, TriCountAbs.Value);
                triCountRel = TriCountRel.Value;

            }
        }

        /// <summary>
        /// In relative count mode the absolute count is hidden and the relative one is shown, and
        /// the reverse otherwise. Hidden is written only when it differs from the desired value.
        /// The flags come from the cached fields, not the properties.
        /// </summary>
        internal void Hide()
        {
            var b = triFlags.HasFlag(ParaEmitNexusRandomTriFlags.RelativeCountMode);
            if (TriCountAbs.Hidden != b) TriCountAbs.Hidden = b;
            if (TriCountRel.Hidden != !b) TriCountRel.Hidden = !b;
            b = edgeFlags.HasFlag(ParaEmitNexusRandomEdgeFlags.RelativeCountMode);
            if (EdgeCountAbs.Hidden != b) EdgeCountAbs.Hidden = b;
            if (EdgeCountRel.Hidden != !b) EdgeCountRel.Hidden = !b;
        }

        /// <summary>
        /// When enabled, every cached setting is copied into the struct with the enable field set
        /// to 1.
        /// </summary>
        internal override unsafe void SetPara(ParaEmitNexusRandom* para)
        {
            if (this.IsEnabled)
            {
                para->NexusConnectEnable = 1;
                para->MaxDist = maxDist;
                para->EdgeFlags = edgeFlags;
                para->EdgeCountAbs = edgeCountAbs;
                para->EdgeCountRel = edgeCountRel;
                para->TriFlags = triFlags;
                para->TriCountAbs = triCountAbs;
                para->TriCountRel = triCountRel;
            }
            else
            {
                // Only the enable field is cleared. The other fields keep whatever the caller's
                // struct already held.
                para->NexusConnectEnable = 0;
            }
        }
    }
}
