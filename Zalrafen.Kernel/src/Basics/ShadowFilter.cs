/*
 * Restricts what the device replays to A or B shadow elements, normal elements, or both, for the
 * nodes this component sets up. ValidateComponent2 turns the stored Select and Condition ordinals
 * into a replay filter pair, but only when group A is among the causes. SetupAbs saves the
 * device's current replay filter mask and value, then applies that pair. RestoreAbs writes the
 * saved mask and value back, so the two calls must come in pairs.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using DefaultValueAttribute = System.ComponentModel.DefaultValueAttribute;
namespace Zalrafen.Basics
{
    /// <summary>
    /// Permits filtering of A and B shadow Elements 
    /// and normal display Elements.
    /// </summary>
    [MetaData]
    public class ShadowFilter : VSingleLinkable
    {
        // Properties

        protected VInt32 _Select;
        /// <summary>
        /// Both fields hold enum ordinals as ints. The start value 0 means SelectEnum.A and
        /// ConditionEnum.ModelAndShadow, matching the DefaultValue attributes.
        /// </summary>
        protected VInt32 _Condition;

        #region Constructor / Serialiation

        public ShadowFilter(VSite site, string name)
            : base(site, name)
        {
            _Select = new VInt32(BGroup.A, this, 0) { Favored = true };
            _Condition = new VInt32(BGroup.A, this, 0) { Favored = true };
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1
            serializer.WriteVersion(1);
            // The write order must match the reads in Deserialize.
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
        
        #region Methods

        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }

        /// <summary>
        /// Validation
        /// </summary>
        /// <param name="renderer"></param>
        /// <param name="device"></param>
        /// <param name="groups">Causes</param>
        /// <returns>Still occurring causes (usually the same as groups)</returns>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != BGroup.None)
            {
                // Any Select other than B falls to ShadowA, including an int stored in _Select
                // that lies outside the enum.
                switch (Select)
                {
                    default:
                        paraSelect = ReplayFilter.ShadowA;
                        break;
                    case SelectEnum.B:
                        paraSelect = ReplayFilter.ShadowB;
                        break;
                }
                // ModelAndShadow and any value other than ShadowOnly or ModelOnly map to
                // ReplayNormal.
                switch (Condition)
                {
                    default:
                        paraCondition = ReplayFilterChange.ReplayNormal;
                        break;
                    case ConditionEnum.ShadowOnly:
                        paraCondition = ReplayFilterChange.ReplayExcludeNormal;
                        break;
                    case ConditionEnum.ModelOnly:
                        paraCondition = ReplayFilterChange.ReplayExcludeShadow;
                        break;
                }
            }
            return groups;
        }

        #region Filter

        public enum SelectEnum
        {
            A,
            B,
        }

        public enum ConditionEnum
        {
            [DisplayName("Model and Shadow")]
            ModelAndShadow,
            [DisplayName("Shadow Only")]
            ShadowOnly,
            [DisplayName("Model Only")]
            ModelOnly,
        }

        /// <summary>
        /// These are set only by ValidateComponent2. Until it has run with group A, SetupAbs
        /// applies their types' default values.
        /// </summary>
        ReplayFilterChange paraCondition;
        ReplayFilter paraSelect;

        /// <summary>
        /// Each instance holds one saved pair. A second SetupAbs before RestoreAbs overwrites it,
        /// and the earlier device state is then lost.
        /// </summary>
        ReplayFilter OldFilterMask;
        ReplayFilter OldFilterValue;

        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            // Mask and value are captured before ChangeReplayFilter alters them. RestoreAbs
            // assigns both directly rather than calling ChangeReplayFilter again.
            OldFilterMask = device.GfxState.ReplayFilterMask;
            OldFilterValue = device.GfxState.ReplayFilterValue;

            device.GfxState.ChangeReplayFilter(paraSelect, paraCondition);
            // It always returns true, whatever the filter values.
            return true;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.GfxState.ReplayFilterMask = OldFilterMask;
            device.GfxState.ReplayFilterValue = OldFilterValue;
        }

        public override string Name
        {
            get
            {
                // The name follows the current Select, e.g. "ShadowFilterB". An out-of-range
                // stored int prints as its number, e.g. "ShadowFilter5".
                return "ShadowFilter" + Select;
            }

            set
            {
                // Do nothing, name is automatically generated
            }
        }

        /// <summary>
        /// Gets or sets the Shadow Filter Selection
        /// Decides whether A or B shadows are being displayed / affected.
        /// </summary>
        [VCategory("ShadowFilter")]
        [DefaultValue(SelectEnum.A)]
        public SelectEnum Select
        {
            // The casts to and from int are unchecked, so any int can be stored and read back as a
            // SelectEnum.
            set { _Select.SetValue((int)value); }
            get { return (SelectEnum)_Select.Value; }
        }


        /// <summary>
        /// Gets or sets the filter condition
        /// </summary>
        [VCategory("ShadowFilter")]
        [DefaultValue(ConditionEnum.ModelAndShadow)]
        public ConditionEnum Condition
        {
            // Like Select, this is unchecked: the getter returns whatever int _Condition holds,
            // cast to ConditionEnum.
            set { _Condition.SetValue((int)value); }
            get { return (ConditionEnum)_Condition.Value; }
        }
        #endregion

    #endregion
    }
}
