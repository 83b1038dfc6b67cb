/*
 * Property group for the legacy 3D engine. It adds no settings or presets over Pg3DEngine, uses DN
 * for both its static and display names, and stores only its own version 1 marker after the base
 * data.
 */
namespace Zalrafen.Kernel.Layers
{
  using IO;
  using MetaData;
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  [MetaDataAttribute]
  public class PgLegacy3D : Pg3DEngine
  {
    #region StaticMembers
    
    /// <summary>
    /// An empty preset list: this group has no settings for a preset to change.
    /// </summary>
    internal static readonly System.Collections.Generic.IEnumerable<CModel.PropertyGroupPreset> PRESETS = new CModel.PropertyGroupPreset[]
    { };
    #endregion

    #region Static

    public override string StaticName
    {
      get { return DN; }
    }

    public override string DisplayName
    {
      get { return DN; }
    }

    #endregion


    #region Ctor
    public PgLegacy3D(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }
    #endregion

    #region Create Members
    protected override void CreateMembers()
    {
      base.CreateMembers();
    }
    #endregion

    #region Serialize
    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      // The marker is written even with no fields so that ReadVersion(1) in Deserialize has a
      // value to read. Fields added later can then be guarded by a higher version.
      serializer.WriteVersion(1);

    }
    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      int version = deserializer.ReadVersion(1); 
    }
    #endregion
  }
}
