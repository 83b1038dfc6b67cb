/*
 * A scene node that changes one replay-filter bit on the device while it is set up for rendering,
 * and in one case also turns on mirror clip planes. SetupAbs saves the device's replay filter mask
 * and value, and the clip plane mask when it changes it, into fields. RestoreAbs writes those
 * saved values back, so each render pass must call SetupAbs before RestoreAbs. Both settings are
 * group A properties and are serialized in a fixed order.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Basics
{
    [MetaData]
    public class Filter : VSingleLinkable
    {
        /// <summary>
        /// The numeric value is used as a bit index in SetupAbs, so the order of these members
        /// decides which replay filter bit is changed.
        /// </summary>
        public enum FilterEnum { MirrorA = 0, MirrorB = 1, MirrorC = 2, MirrorD = 3, CubemapA = 4, CubemapB = 5 };

        #region Properties

        protected VInt32 _Select;
        protected VInt32 _Condition;

        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }

        [Sort(10, 1), VCategory("Filter"), DefaultValue(FilterEnum.MirrorA), Visual(VisualFlag.RepaintAll)]
        public FilterEnum Select
        {
            get { return (FilterEnum)_Select.Value; }
            set { _Select.SetValue((int)value); }
        }

        [Sort(11, 1), VCategory("Filter"), DefaultValue(ReplayFilterChange.Add), Visual(VisualFlag.RepaintAll)]
        public ReplayFilterChange Condition
        {
            get { return (ReplayFilterChange)_Condition.Value; }
            set { _Condition.SetValue((int)value); }
        }

        #endregion
        #region Construction and Serialization

        public override bool CanChangeName { get { return false; } }
        /// <summary>
        /// The name is always built from the current settings and the setter discards its value;
        /// for example, Select MirrorB with Condition Add gives "Mirror MirrorB Add".
        /// </summary>
        public override string Name { get { return String.Format("Mirror {0} {1}", Select, Condition); } set { } }

        public Filter(VSite site, string name)
            : base(site, name)
        {
            _Select = new VInt32(BGroup.A, this, 0) { Favored = true };
            _Condition = new VInt32(BGroup.A, this, 1) { Favored = true };
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads the version and then the two properties in this same order, so
            // changing one side means changing the other.
            serializer.WriteVersion(1);
            serializer.Write(_Select);
            serializer.Write(_Condition);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Select = (VInt32)deserializer.ReadObject();
            _Condition = (VInt32)deserializer.ReadObject();
        }

        #endregion
        #region Rendering

        ReplayFilter OldFilterMask;
        ReplayFilter OldFilterValue;
        /// <summary>
        /// Null means SetupAbs left the clip plane mask alone, so RestoreAbs must not write it.
        /// </summary>
        byte? OldClipPlaneMask;

        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            OldFilterMask = device.GfxState.ReplayFilterMask;
            OldFilterValue = device.GfxState.ReplayFilterValue;

            int select = (int)Select;
            ReplayFilterChange condition = Condition;
            // For example, MirrorC has value 2, so the filter is 1 << 2 = 4; CubemapB gives 1 << 5
            // = 32.
            ReplayFilter filter = (ReplayFilter)(1L << select);
            device.GfxState.ChangeReplayFilter(filter, condition);

            OldClipPlaneMask = null;
            // Clip planes are added only when the bit is removed and the tracker's table has an
            // entry at this index; the length check keeps higher selections from indexing past the
            // end.
            if (select < device.GfxStateTracker.MirrorClipPlaneFilter.Length && condition == ReplayFilterChange.Remove)
            {
                OldClipPlaneMask = device.GfxState.ClipPlaneMask;
                // The OR adds the mirror's planes to the planes already enabled instead of
                // replacing them.
                device.GfxState.ClipPlaneMask |= device.GfxStateTracker.MirrorClipPlaneFilter[select];
            }
            return true;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.GfxState.ReplayFilterMask = OldFilterMask;
            device.GfxState.ReplayFilterValue = OldFilterValue;
            if (OldClipPlaneMask.HasValue)
            {
                device.GfxState.ClipPlaneMask = OldClipPlaneMask.Value;
            }
        }

        #endregion
    }
}
