#if !NOUSING
using System.ComponentModel;
using System.Runtime.Serialization;


using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.MetaData.PropertyGroups;
using Zalrafen.Kernel.Sys;

using System.ComponentModel.Design;

#endif

namespace Zalrafen.Kernel.Nodes.Material
{
  [MetaData]
  #region Main Class
  public class PgMappingFromAbove : PgMapping
  {
    public override string StaticName
    {
      get { return DN; }
    }

    public override string DisplayName
    {
      get { return ""; }
    }

    protected override TexUvSource DefaultTexUvSource
    {
      get { return TexUvSource.Uv0; }
    }

    public PgMappingFromAbove(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    #region Serialization
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
    }
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);
    }
    #endregion
  }

  #endregion
}
