/*
 * Abstract base for layer layouts stored as deferrable property groups; subclasses add members
 * through CreateMembers and override DoLayout, whose default leaves the given LayoutEngine
 * unchanged.
 */
using CModel = Zalrafen.Kernel.CModel;
using Bgroup = Zalrafen.Kernel.CModel.BGroup;
using VSingle = Zalrafen.Kernel.CModel.VSingle;
using VLink   = Zalrafen.Kernel.CModel.VLink;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public abstract class LayerLayout : CModel.DeferrablePropertyGroup
    {
        public LayerLayout(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset) : base(groupProperty, preset)
        { }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }


        internal virtual void DoLayout(LayoutEngine layer)
        {
        }


    }
}
