#if !NOUSING
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using SlimDX;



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
  public class PgStripMapper2D : PgMapping
  {
    protected VInt32 _TilesX;
    protected VInt32 _TilesY;
    protected VInt32 _Reduce;
    protected VInt32 _Index;
    protected VSingle _Scaling;

    public override string StaticName
    {
      get { return DN; }
    }

    public override string DisplayName
    {
      get { return string.Format("{0} {1}", PgStripMapper2D_DN_short, UvSource); }
    }

    [VBindable]
    [DefaultValue(TexUvSourceStrip.Uv0)]
    [Sort(1, 1)]
    public virtual TexUvSourceStrip UvSource { get { return (TexUvSourceStrip)_UvSource.Value; } set { _UvSource.SetValue((int)value); } }

    protected override TexUvSource DefaultTexUvSource
    {
      get { return TexUvSource.Uv0; }
    }

    [VCategory("Tiles")]
    [DefaultValue(2)]
    [MinMax(0)]
    [Sort(100, 1)]
    public int TilesX { get { return _TilesX.Value; } set { _TilesX.SetValue(value); } }

    [VCategory("Tiles")]
    [DefaultValue(2)]
    [MinMax(0)]
    [Sort(101, 1)]
    public int TilesY { get { return _TilesY.Value; } set { _TilesY.SetValue(value); } }

    [VCategory("Tiles")]
    [DefaultValue(0)]
    [MinMax(0)]
    [Sort(102, 1)]
    public int Reduce { get { return _Reduce.Value; } set { _Reduce.SetValue(value); } }

    [VCategory("Tiles")]
    [DefaultValue(0)]
    [MinMax(0)]
    [Sort(104, 1)]
    public int Index { get { return _Index.Value; } set { _Index.SetValue(value); } }

    [VCategory("Tiles")]
    [DefaultValue(1f)]
    [MinMax(float.MinValue, float.MaxValue, 0.01f)]
    [Sort(103, 1)]
    public float Scaling { get { return _Scaling.Value; } set { _Scaling.SetValue(value); } }

    public PgStripMapper2D(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    #region Serialization

    protected override void CreateMembers()
    {
      base.CreateMembers();

      _TilesX = new VInt32(BGroup.A, Component, 2);
      _TilesY = new VInt32(BGroup.A, Component, 2);
      _Reduce = new VInt32(BGroup.A, Component, 0);
      _Index = new VInt32(BGroup.A, Component, 0);
      _Scaling = new VSingle(BGroup.A, Component, 1);
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_TilesX);
      serializer.Write(_TilesY);
      serializer.Write(_Reduce);
      serializer.Write(_Index);
      serializer.Write(_Scaling);
    }
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);
      _TilesX = (VInt32)deserializer.ReadObject();
      _TilesY = (VInt32)deserializer.ReadObject();
      _Reduce = (VInt32)deserializer.ReadObject();
      _Index = (VInt32)deserializer.ReadObject();
      _Scaling = (VSingle)deserializer.ReadObject();
    }
    #endregion

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      if (groups.HasFlag(BGroup.A))
      {
        int offsetX = _TilesX.Value;
        int offsetY = _TilesY.Value;

        if (offsetX < 1)
          offsetX = 1;
        if (offsetY < 1)
          offsetY = 1;

        int tiles = offsetX * offsetY;

        int reduce = _Reduce.Value;

        if (reduce >= tiles)
          reduce = tiles - 1;
        else if (reduce < 0)
          reduce = 0;

        int totalTiles = tiles - reduce;

        int i = _Index.Value;

        if (i < 0)
          i = 0;

        i %= totalTiles;

        Matrix scaling = MatrixEx.Identity;
        scaling.M11 = 1.0f / offsetX;
        scaling.M22 = 1.0f / offsetY;


        Matrix offset = MatrixEx.Identity;
        offset.M41 = i % offsetX;
        offset.M42 = i / offsetX;

        Transformation = Matrix.Multiply(offset, scaling);

        float texScaling = _Scaling.Value;
        if (texScaling != 1)
        {
          Matrix additionalScaling = MatrixEx.Identity;
          additionalScaling.M11 = 1.0f / texScaling;
          additionalScaling.M22 = 1.0f / texScaling;
          additionalScaling.M41 = 0.5f - 1.0f / (2.0f * texScaling);
          additionalScaling.M42 = 0.5f - 1.0f / (2.0f * texScaling);

          Transformation = Matrix.Multiply(additionalScaling, Transformation.Value);
        }

        groups |= BGroup.pg;
      }
    }
  }
  #endregion
}
