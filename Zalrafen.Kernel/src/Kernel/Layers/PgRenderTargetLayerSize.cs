/*
 * Describes a render-target layer size as a fraction of the parent viewport, chosen by presets
 * that set a divisor. The divisor is serialized after the base group's data, and GetSize divides
 * the parent viewport's width and height by it, clamping each result to between 1 and MAX_RT_SIZE.
 */
using System;
using System.Collections.Generic;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Kernel.Layers
{
    [MetaDataAttribute]
    public class PgRenderTargetLayerSize : PgRenderTargetSize
    {
        public override string StaticName { get { return PropertyGroups.PgRenderTargetLayerSize_DN_LayerSize; } }
        public override string DisplayName { get { return sizeOptions.ToString(); } }

        #region Members

        /// <summary>
        /// Each value is the divisor applied to the parent viewport's dimensions, so the numbers
        /// matter to GetSize and to stored data.
        /// </summary>
        public enum SizeOptions
        {
            Full = 1,
            Half = 2,
            Quater = 4,
        }

        SizeOptions sizeOptions = SizeOptions.Full;

        #endregion

        #region Initialize

        public PgRenderTargetLayerSize(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        #endregion

        #region Presets

        internal static PropertyGroupPreset<PgRenderTargetLayerSize>
            PRESET_FULL = new PropertyGroupPreset<PgRenderTargetLayerSize>("Full Size", (pg) =>
            {
                pg.sizeOptions = SizeOptions.Full;
            });

        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new[] { PRESET_FULL,
            new PropertyGroupPreset<PgRenderTargetLayerSize>("Half Size", (pg) => { pg.sizeOptions = SizeOptions.Half; }),
            new PropertyGroupPreset<PgRenderTargetLayerSize>("Quater Size", (pg) => { pg.sizeOptions = SizeOptions.Quater; }),
        };

        #endregion

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version marker and the enum, written as its int value, must be read back in this
            // order by Deserialize.
            serializer.WriteVersion(1);

            serializer.Write((int)sizeOptions);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            sizeOptions = (SizeOptions)deserializer.ReadInt32();
        }

        internal override System.Drawing.Size GetSize(Viewport vpBase, Viewport vpParent)
        {
            // The clamp keeps the divisor at least 1, so a stored zero or negative value cannot
            // cause division by zero.
            var size = Misc.Clamp((int)sizeOptions, 1, int.MaxValue);

            // Example: a 1920x1080 parent at Half gives 960x540; a 1-pixel side divided by 4 gives
            // 0, which the clamp raises to 1.
            return new System.Drawing.Size(Misc.Clamp(vpParent.Width / size, 1, MAX_RT_SIZE),
                                           Misc.Clamp(vpParent.Height / size, 1, MAX_RT_SIZE));
        }
    }
}
