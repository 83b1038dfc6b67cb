/*
 * Abstract deferrable property group that adds a version tag to the base serialization and marks
 * the pg render group during validation. Serialize and Deserialize each call the base first, then
 * write or read version 1, so the two orders must stay matched. The layout, dynamic-update and IPP
 * hooks do nothing here and are left for subclasses to override.
 */
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public abstract class PgSolidMappingBase : DeferrablePropertyGroup
    {
        #region --- Constructor ---

        public PgSolidMappingBase(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        #endregion

        #region --- CreateMembers, Serialization ---

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Written after the base data, so Deserialize must read it at the same point.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        #endregion

        #region --- Validate ---

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // OR keeps any flags already set by other groups and only adds pg.
            groups = groups | BGroup.pg;
        }

        #endregion

        #region --- MappingUpdateDynamic ---

        public virtual void MappingUpdateDynamic(LayoutEngine layout) { }

        #endregion

        #region --- DoLayout ---

        /// <summary>
        /// Empty default; tx and ty are ignored unless a subclass overrides this.
        /// </summary>
        public virtual void DoLayout(LayoutEngine layout, int tx, int ty)
        {

        }
        #endregion

        #region --- Create IPP ---

        internal virtual void CreateMappingIPP(IppBuilder ippBuilder, LayoutEngine layout)
        {
        }

        #endregion
    }
}
