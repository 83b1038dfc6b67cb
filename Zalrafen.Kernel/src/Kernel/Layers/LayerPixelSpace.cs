/*
 * Abstract property group that adds no members of its own: its constructor and CreateMembers only
 * pass through to DeferrablePropertyGroup, so every setting comes from subclasses.
 */
#region

using System.Xml.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

#endregion

namespace Zalrafen.Kernel.Layers
{
  [MetaData]
  public abstract class LayerPixelSpace : DeferrablePropertyGroup
  {
    public LayerPixelSpace(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
  {}

    protected override void CreateMembers()
    {
      base.CreateMembers();
    }
  }
}
