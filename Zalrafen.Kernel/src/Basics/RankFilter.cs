/*
 * Sets replay filter flags for one of three ranks (background, foreground or garbage matte), but
 * only on pipes whose local machine entry is chroma key. ValidateComponent2 caches Select in
 * select when group A is flagged. SetupAbs saves the filter mask and value, applies a change for
 * the cached rank, and sets dorestore. RestoreAbs restores the saved state and clears the flag.
 * The nested ABS node reports the same rank to the recording system through IRecordingAbsNode. It
 * registers itself with the enclosing Layer3DRoot found in the tree.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Sys;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Basics
{
	[MetaData]
	public class RankFilter : VSingleLinkable
	{
        #region Filters

        /// <summary>
        /// Values 0 to 2, stored as an int in _Select, with Foreground as the default.
        /// </summary>
        public enum FilterEnum
        {
            [GroupFlags(3, true, DisplayName ="Background (Disable Filter)")]
            Background =0,
            [GroupFlags(3, true, DisplayName="Foreground")]
            Foreground = 1,
            [GroupFlags(3, true, DisplayName="Garbage Matte")]
            GarbageMatte = 2,
        }

        #endregion

        #region Fields
        
        protected VInt32 _Select;

        /// <summary>
        /// Saved in SetupAbs only on chroma key pipes, and written back by RestoreAbs.
        /// </summary>
        ReplayFilter OldFilterMask;
        ReplayFilter OldFilterValue;
        /// <summary>
        /// Cached rank, read both by SetupAbs and by the ABS node's RankFilter property.
        /// </summary>
        FilterEnum select;

        /// <summary>
        /// Set only when SetupAbs actually changed the filter, so that RestoreAbs does not write
        /// stale saved values on non-chroma-key pipes; it is cleared again on restore.
        /// </summary>
        bool dorestore = false;

        #endregion
        #region Protected
        protected override BGroup InputGroups { get { return BGroup.A; } }
        public override bool CanChangeName { get { return false; } }

        public override string Name
        {
            // Shows the enum member name, for example "GarbageMatte", and the setter ignores input
            // because CanChangeName is false.
            get { return Select.ToString(); }
            set
            {
                
            }
        }
        #endregion

        [VCategory("Filter"), Sort(10,1), DefaultValue(FilterEnum.Foreground), Visual(VisualFlag.RepaintAll)]
        public FilterEnum Select { get { return (FilterEnum)_Select.Value; } set { _Select.SetValue((int)value); }  }
        

        #region CTOR
        public RankFilter (VSite site, string name) : base (site, name)
        {
            _Select = new VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, (int)FilterEnum.Foreground) { Favored = true };
        }
        #endregion CTOR
        #region Serialization


        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {

            base.Serialize(serializer, context);

            // This version must match the one Deserialize passes to ReadVersion.
            serializer.WriteVersion(1);

            serializer.Write(_Select);

        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {

            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Select = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
        }

        #endregion


        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // The cached select is refreshed only when group A is flagged.
            if ((groups & Zalrafen.Kernel.CModel.BGroup.A) != 0)
            {
                select = this.Select;
            }

            return groups;
        }

        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            
            // On any other pipe, the filter state is left untouched and dorestore stays false.
            if (MachineManager.LocalInternal[context.PipeIndex].IsChromaKey)
            {
                dorestore = true;

                OldFilterMask = device.GfxState.ReplayFilterMask;
                OldFilterValue = device.GfxState.ReplayFilterValue;
                switch (select)
                {
                    case FilterEnum.Foreground :
                        device.GfxState.ChangeReplayFilter(ReplayFilter.DelayClear, ReplayFilterChange.NormalClears);
                        break;
                    case FilterEnum.GarbageMatte :
                        device.GfxState.ChangeReplayFilter(ReplayFilter.DelayGarbageClear, ReplayFilterChange.NormalClears);
                        break;
                    // Background, and any int outside the enum, requests both delay flags together
                    // with the GarbageClear change instead of NormalClears.
                    default:
                        device.GfxState.ChangeReplayFilter(ReplayFilter.DelayGarbageClear | ReplayFilter.DelayClear, ReplayFilterChange.GarbageClear);
                        break;
                  
                }
            }

            return true;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (dorestore)
            {
                dorestore = false;
                device.GfxState.ReplayFilterMask = OldFilterMask;
                device.GfxState.ReplayFilterValue = OldFilterValue;
            }
        }

        /// <summary>
        /// Supplies the ABS node, so that the tree carries the IRecordingAbsNode behavior.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Recording node that reads its owner's cached select, which means it reflects the last
        /// validation.
        /// </summary>
        internal class ABS : AbsNode, Zalrafen.Kernel.Sys.IRecordingAbsNode
        {
            RankFilter _root;
            public ABS(RankFilter _linkable)
                : base(_linkable)
            {
                _root = _linkable;
            }
            /// <summary>
            /// Foreground maps to DelayClear and GarbageMatte to DelayGarbageClear; Background has
            /// no case and falls through to None.
            /// </summary>
            ReplayFilter IRecordingAbsNode.RankFilter 
            {
                get 
                {
                    // A blocked or inactive node reports None whatever the selection is.
                    if (BlockFlags == AbsBlocked.None && !Inactive)
                    {
                        switch (_root.select)
                        {
                            case FilterEnum.Foreground:
                                return ReplayFilter.DelayClear;
                            case FilterEnum.GarbageMatte:
                                return ReplayFilter.DelayGarbageClear;
                        }
                    }

                    return ReplayFilter.None;
                }
            }

            void IRecordingAbsNode.AdviseAbsTree(Zalrafen.Kernel.Sys.AbsTree tree)
            {
                // Without an enclosing Layer3DRoot, the node is not registered at all.
                var root = tree.FindNode<Layer3DRoot>(this, false);

                if (root != null)
                {
                    root.RegisterRankAbsNode(this);
                }
            }

            /// <summary>
            /// Setup and Restore do nothing for this node; the filter changes come only from
            /// SetupAbs and RestoreAbs.
            /// </summary>
            void IRecordingAbsNode.Setup(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VRenderContext context)
            {
            }

            void IRecordingAbsNode.Restore(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VRenderContext context)
            {
            }
        }
    }
}
