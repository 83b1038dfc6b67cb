/*
 * Masks rendering by up to eight layers through the top byte of the device's replay filter mask.
 * Select holds a layer bit set, All by default. ValidateComponent2 copies it into select when
 * group A is flagged. SetupAbs saves the current mask, then writes the inverted bit set into bits
 * 24–31, leaving the lower bits unchanged. RestoreAbs puts back the saved mask, so each SetupAbs
 * must be followed by its RestoreAbs before the next SetupAbs.
 */
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
	[MetaData]
	public class LayerRefFilter : VSingleLinkable
	{
        #region Layers
        
        /// <summary>
        /// Each layer owns one bit from 1 to 128, so All is 255 and fits exactly into one byte once
        /// SetupAbs shifts it left by 24.
        /// </summary>
        [System.FlagsAttribute]
        public enum FilterEnum : int
        {
            [GroupFlags(1, false, DisplayName ="Main")]
            Main = 1,
            
            [GroupFlags(2, false, DisplayName ="A")]
            A = 2,
            
            [GroupFlags(4, false, DisplayName ="B")]
            B = 4,
            
            [GroupFlags(8, false, DisplayName ="C")]
            C = 8,
            
            [GroupFlags(16, false, DisplayName ="D")]
            D = 16,
            
            [GroupFlags(32, false, DisplayName ="E")]
            E = 32,
            
            [GroupFlags(64, false, DisplayName ="F")]
            F = 64,
            
            [GroupFlags(128, false, DisplayName ="G")]
            G = 128,
            
            [Browsable(false)]
            All = Main | A | B | C | D | E | F | G,
            
            [Browsable(false)]
            None = 0
        }
        #endregion

        #region Fields
        
        /// <summary>
        /// Backing value for Select, created in the constructor with All and replaced wholesale by
        /// Deserialize.
        /// </summary>
        protected VInt32 _Select;


        /// <summary>
        /// Single slot for the mask saved by SetupAbs; a second SetupAbs before RestoreAbs would
        /// overwrite it.
        /// </summary>
        ReplayFilter OldFilterMask;

        /// <summary>
        /// Cached copy of Select that SetupAbs reads, so a new Select takes effect only after
        /// ValidateComponent2 runs with group A.
        /// </summary>
        int select;

        #endregion


        #region Protected

        protected override BGroup InputGroups { get { return BGroup.A; } }
        public override bool CanChangeName { get { return false; } }
        /// <summary>
        /// The name is derived from the flags, for example "LayerRefFilter Main, A" or
        /// "LayerRefFilter All", and the setter discards input, consistent with CanChangeName being
        /// false.
        /// </summary>
        public override string Name
        {
            get { return "LayerRefFilter " + Select.ToString(); }
            set
            {
                
            }
        }
        #endregion

        #region Public
        
        [VCategory("Filter"), Sort(10,1), DefaultValue(0), Visual(VisualFlag.RepaintAll)]
        public FilterEnum Select { get { return (FilterEnum)_Select.Value; } set { _Select.SetValue((int)value); }  }

        #endregion

        #region CTOR
        public LayerRefFilter (VSite site, string name) : base (site,name)
        {
            _Select = new VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, (int)FilterEnum.All) { Favored = true };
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
            if ((groups & Zalrafen.Kernel.CModel.BGroup.A) != 0)
            {
                select = (int)this.Select;
            }

            return groups;
        }

        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {

            OldFilterMask = device.GfxState.ReplayFilterMask;
            
           // Moves the layer bits into the top byte, for example Main|A = 3 gives 0x03000000.
           ReplayFilter filterv = (ReplayFilter)((long)select << 24);

            // Clears the top byte, then ORs in its inverse, so selected layers end up as 0 bits:
            // 0x03000000 ^ 0xFF000000 = 0xFC000000, All gives 0x00, and None gives 0xFF.
            device.GfxState.ReplayFilterMask = device.GfxState.ReplayFilterMask & ~(ReplayFilter)0xFF000000L 
                                              | ((filterv) ^ (ReplayFilter)0xFF000000L);
            return true;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {

            device.GfxState.ReplayFilterMask = OldFilterMask;
        }
    }
}
