/*
 * Color effect that multiplies each pixel's red, green and blue by a factor. The factor comes from
 * Tint scaled by Gain, then faded toward no change by Amount. The three settings live in VSingle
 * and VColor members that CreateMembers creates and that Serialize and Deserialize write and read
 * in the same order. When Amount is above zero, CreateIPPInternal appends a ColorManipulation tail
 * that carries the multiplier to the builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.Engine;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Layers
{
  [MetaData]
  public class PgIppGain : PgIppEffect
  {
    /// <summary>
    /// These backing members stay null until CreateMembers or Deserialize assigns them, so the
    /// property accessors below depend on one of those having run.
    /// </summary>
    protected VSingle _Amount = null;
    protected VSingle _Gain = null;
    protected VColor _Tint = null;


    #region Property accessors

    public override string StaticName { get { return DN; } }
    public override string DisplayName { get { return ""; } }

    public override EffectFlag EffectFlags
    {
      get
      {
        return EffectFlag.None;
      }
    }

    [Sort(10, 1)]
    [DefaultValue(100f)]
    [MinMax(0f, 100f, 0.1f)]
    [Percentage]
    public float Amount
    {
      get { return _Amount.Value; }
      set { _Amount.SetValue(value); }
    }

    [Sort(11, 1)]
    [DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 2f)]
    [Percentage]
    public float Gain
    {
      get { return _Gain.Value; }
      set { _Gain.SetValue(value); }
    }

    [Sort(21, 1)]
    [DefaultValue(typeof(Color), "White")]
    public Color Tint
    {
      get { return _Tint.Value; }
      set { _Tint.SetValue(value); }
    }
    #endregion

    #region CreateMembers/Serialize/Deserialize
    public PgIppGain(IGroupProperty groupProperty, PropertyGroupPreset preset)
     : base(groupProperty, preset)
    { }

    protected override void CreateMembers()
    {
      base.CreateMembers();
      _Amount = new VSingle(BGroup.A, Component, 100f);
      _Gain = new VSingle(BGroup.A, Component, 100f);
      _Tint = new VColor(BGroup.A, Component, Color.White);
    }

    protected override void Serialize(IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      const byte version = 1;
      serializer.WriteVersion(version);

      // The order here is the stored format. Deserialize reads the objects back by position, so
      // both lists must change together.
      serializer.Write(_Amount);
      serializer.Write(_Gain);
      serializer.Write(_Tint);
    }

    protected override void Deserialize(IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      var version = deserializer.ReadVersion(2);

      _Amount = deserializer.ReadObject() as VSingle;
      _Gain = deserializer.ReadObject() as VSingle;
      _Tint = deserializer.ReadObject() as VColor;
    }

    /// <summary>
    /// At Amount 0 every channel factor is (x - 1) * 0 + 1 = 1, a no-op, so no tail is requested.
    /// </summary>
    protected override bool WantCreateIPP
    {
      get { return Amount>0; }
    }

    protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, Action prepare)
    {
      var tail = ippBuilder.NewTail(IppProcessType.ColorManipulation);
      // Gain times Tint per channel, blended toward 1 by Amount; alpha stays as it is.
      var gain = Gain / 100;
      var amount = Amount / 100;
      // Worked example with Tint (255, 128, 0), Gain 200 and Amount 50: gain is 2 and amount is
      // 0.5. R = (1*2 - 1)*0.5 + 1 = 1.5, G = (0.502*2 - 1)*0.5 + 1 ≈ 1.002, and B = (0 - 1)*0.5 +
      // 1 = 0.5.
      mulColor = new Vector4((Tint.R / 255f * gain - 1) * amount + 1, (Tint.G / 255f * gain - 1) * amount + 1, (Tint.B / 255f * gain - 1) * amount + 1, 1);
      ippBuilder.Current.TailColorMul(tail, mulColor);
    }
    #endregion

    /// <summary>
    /// The outer array holds no inner sequences, so the flattened preset list is empty.
    /// </summary>
    internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new System.Collections.Generic.IEnumerable<PropertyGroupPreset>[]
    {
    
    }.SelectMany(x => x);

    /// <summary>
    /// Holds the multiplier computed by the latest CreateIPPInternal call.
    /// </summary>
    private Vector4 mulColor;
  }
}
