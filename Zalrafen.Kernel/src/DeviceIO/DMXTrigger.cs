/*
 * Polls the local machine's DMX driver for a trigger and queues the Fire event whenever the driver
 * reports it. The trigger type and index come from the TriggerType and TriggerIndex properties.
 * Both are copied into cached fields only when input group A changes. The driver is queried on
 * every validation pass. Serialize and Deserialize must keep the same field order.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;

namespace Zalrafen.DeviceIO
{
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.Tools;
    using Zalrafen.Kernel.DMX;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel;

    [MetaData]
    public class DMXTrigger : VComponent, IValueGenerator
    {
        VInt32 _TriggerType;
        VInt32 _TriggerIndex;
        protected VStaticEvent _Fire;

        public DMXTrigger(VSite site, string name)
            : base(site, name)
        {
            // Defaults are a channel trigger at index 1, the lower end of the range that
            // ValidateComponent2 clips to.
            _TriggerType = new VInt32(BGroup.A, this, (int)DMXTriggerType.Channel);
            _TriggerIndex = new VInt32(BGroup.A, this, 1);
            _Fire = new VStaticEvent(BGroup.a, this, "Fire", "Trigger", Zalrafen.Kernel.MetaData.Nodes.DMXTrigger_Event_Fire_Tooltip, "*");
        }

        protected override BGroup InputGroups => BGroup.A | BGroup.Z;


        [VBindable]
        [System.ComponentModel.Category("Trigger")]
        [System.ComponentModel.DefaultValue(DMXTriggerType.Channel)]
        public DMXTriggerType TriggerType
        {
            get => (DMXTriggerType)_TriggerType.Value;
            set => _TriggerType.SetValue((int)value);
        }

        [VBindable]
        [System.ComponentModel.Category("Trigger")]
        [System.ComponentModel.DefaultValue(1)]
        [MinMax(1, 255)]
        public int TriggerIndex
        {
            get => _TriggerIndex.Value;
            set => _TriggerIndex.SetValue(value);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The three values below are written in the order Deserialize reads them back, so both
            // methods must change together.
            serializer.WriteVersion(1);

            serializer.Write(_TriggerType);
            serializer.Write(_TriggerIndex);
            serializer.Write(_Fire);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var _ = deserializer.ReadVersion(1);

            _TriggerType = (VInt32)deserializer.ReadObject();
            _TriggerIndex = (VInt32)deserializer.ReadObject();
            _Fire = (VStaticEvent)deserializer.ReadObject();
        }

        /// <summary>
        /// Refreshed only when group A is in the passed groups, so later passes reuse the last type
        /// and clipped index.
        /// </summary>
        DMXTriggerType cachedType;
        int cachedIndex;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                cachedType = TriggerType;
                // The index is clipped rather than rejected, so 0 becomes 1 and 300 becomes 255
                // before it reaches the driver.
                cachedIndex = Zalrafen.Kernel.Tools.VMath.ClipToBounds(_TriggerIndex.Value, 1, 255);
            }

            // When no driver is present, the null-conditional call yields null, the coalesce turns
            // that into false and nothing fires.
            if (MachineManager.LocalInternal.DMXDriver?.GetTrigger(cachedType, cachedIndex) ?? false)
            {
                _Fire.EnqueueFire(EventArgs.Empty, 0);
            }

            return groups;
        }
    }
}
