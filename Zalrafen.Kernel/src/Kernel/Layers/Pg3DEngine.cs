/*
 * Base type for 3D engine property groups. It writes a version 1 marker after the base class's
 * data, and gives subclasses default hooks to override: no render requirements, no 3D effects and
 * no dithering.
 */
namespace Zalrafen.Kernel.Layers
{
  using CModel;
  using IO;
  using MetaData;
  using System;
  using System.Runtime.Serialization;

  [MetaDataAttribute]
  public abstract class Pg3DEngine : PropertyGroup
  {
    #region Ctor
    public Pg3DEngine(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    { }
    #endregion

    #region Create Members
    protected override void CreateMembers()
    {
      base.CreateMembers();
    }
    #endregion

    #region Serialize
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      // Deserialize reads this marker back with ReadVersion(1), so every subclass stream holds it
      // right after the base data.
      serializer.WriteVersion(1);
    }
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      int version = deserializer.ReadVersion(1);
    }
    #endregion

    /// <summary>
    /// Returns the empty flag set (0); subclasses OR in the flags their settings need.
    /// </summary>
    public virtual Kernel.Engine.RenderRequirements GetRenderRequirements()
    {
      return 0;
    }

    public virtual void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
    {
    }

    /// <summary>
    /// Dithering is off unless a subclass overrides this.
    /// </summary>
    public virtual bool AddDither()
    {
      return false;
    }
  }
}
