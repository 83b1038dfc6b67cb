/*
 * Particle sort settings are a grouped property group whose concrete subclasses write a sort
 * algorithm and sort flags directly into sprite or chunk write structs through pointers.
 * Serialization stores only a version marker after the base data. Validation turns a B change into
 * a pg invalidation and passes A changes straight to the owning component. The None variant clears
 * both sort fields.
 */
using System.Linq;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;
using System.Runtime.Serialization;
using System.Diagnostics.Contracts;

namespace Zalrafen.Kernel.Particles
{
    [MetaDataAttribute]
    public abstract class PgParticleSort : PropertyGroup
    {
        /// <summary>
        /// Implementations write through the raw pointer, so it must point to a live struct for the
        /// whole call.
        /// </summary>
        internal abstract unsafe void Modify(ParaWriteSprite* sprite);
        internal abstract unsafe void Modify(ParaWriteChunk* sprite);

        /// <summary>Tells if this PropertyGroup is grouped or single instance</summary>
        public override bool Grouped
        {
            get { return true; }
        }

        public PgParticleSort(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        /// <summary>Write object contents to stream</summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 0 follows the base data, so Deserialize reads it at the same position.
            serializer.WriteVersion(0);
        }

        /// <summary>Read object contents from stream</summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(0);
        }


        /// <summary>Validates parameters and triggers invalidation of caches if necessary</summary>
        /// <param name="groups">The validation groups (input) and validation groups to invalidate (output)</param>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // A B change adds pg to the groups reported back for invalidation.
            if (groups.HasFlag(BGroup.B))
                groups |= BGroup.pg;

            // A changes go directly to the owning Component instead of through the returned
            // groups.
            if (groups.HasFlag(BGroup.A))
                Component.Invalidate(BGroup.A);
        }
    }


    [MetaData()]
    public class PgParticleSortNone : PgParticleSort
    {
        public override string DisplayName
        {
            // DisplayName and StaticName both return the same DN value.
            get { return DN; }
        }

        public override string StaticName
        {
            get { return DN; }
        }

        public PgParticleSortNone(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        internal unsafe override void Modify(ParaWriteSprite* sprite)
        {
            // Both fields are overwritten, so no sort flags stay set next to SortAlgo.None.
            sprite->Sort = SortAlgo.None;
            sprite->SortFlags = SortFlags.None;
        }


        internal unsafe override void Modify(ParaWriteChunk* sprite)
        {
            // The chunk path sets the same values as the sprite path, so both outputs agree.
            sprite->Sort = SortAlgo.None;
            sprite->SortFlags = SortFlags.None;
        }

    }
}
