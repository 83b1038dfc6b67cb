/*
 * Adds an enabled switch to property groups, stored as a bit in the base flag byte. Turning it on
 * or off marks the component's site for saving, invalidates the component and the group property,
 * and raises IsEnabledChanged. The serialized form adds only its own version stamp, because the
 * enabled bit already travels with the base flags.
 */
using System;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
    [MetaData]
    public abstract class DeferrablePropertyGroup : PropertyGroup
    {
        protected DeferrablePropertyGroup(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // The base constructor leaves only Collapsed set, so unless a preset already enabled
            // the group, this flips the bit and runs the change path once.
            IsEnabled = true;
        }

        [Browsable(false)]
        public bool IsEnabled
        {
            get { return GetFlag(PgFlags.Enabled); }
            set
            {
                if (SetFlag(PgFlags.Enabled, value))
                {
                    Component.Site.NeedSave = true;
                    OnEnabledChanged();
                }
            }
        }

        protected virtual void OnEnabledChanged()
        {
            if (Component != null)
                Component.Invalidate(BGroup.PG);
            var gp = GroupProperty;
            if (gp != null)
                gp.Invalidate();
            IsEnabledChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler IsEnabledChanged;

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var v = deserializer.ReadVersion(1);
        }
    }
}
