/*
 * Two image post-processing effects are defined here: a per-channel gamma, offset, lift and gain
 * grade, and a hue, saturation, lift, gain and offset adjustment. Each one keeps its editable
 * settings in VSingle objects that CreateMembers builds and that Serialize and Deserialize write
 * and read in one fixed order. Validate turns those settings into cached shader-ready fields,
 * using Amount to blend every setting toward its neutral value. WantCreateIPP and
 * CreateIPPInternal read only those cached fields, so Validate must run with group A set before a
 * stage is built; until then amount stays 0.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Layers
{
  using CModel;

  /// <summary>
  /// Each colour parameter combines a master value with a per-channel value, and Amount scales the
  /// combined result toward neutral: gamma 1, offset 0, lift 0 and gain 1.
  /// </summary>
  [MetaData]
  public class PgIppLiftGain : PgIppEffect
  {
#pragma warning disable 1591

    /// <summary>
    /// The DefaultValue attribute and the initial value given in CreateMembers are separate
    /// literals, so change both together to keep the editor default and the created value equal.
    /// </summary>
    protected VSingle _Amount;
    [Sort(10, 0), DefaultValue(100f), MinMax(0f, 100f, 0.1f), Percentage]
    public float Amount { get => _Amount.Value; set => _Amount.SetValue(value); }

    protected VSingle _GammaR;
    [Sort(11, 1), DefaultValue(1f), MinMax(0f, 16f, 0.01f)]
    public float GammaR { get => _GammaR.Value; set => _GammaR.SetValue(value); }

    protected VSingle _GammaG;
    [Sort(12, 1), DefaultValue(1f), MinMax(0f, 16f, 0.01f)]
    public float GammaG { get => _GammaG.Value; set => _GammaG.SetValue(value); }

    protected VSingle _GammaB;
    [Sort(13, 1), DefaultValue(1f), MinMax(0f, 16f, 0.01f)]
    public float GammaB { get => _GammaB.Value; set => _GammaB.SetValue(value); }

    /// <summary>
    /// Offset is a master value that Validate adds to each of OffsetR, OffsetG and OffsetB before
    /// Amount is applied.
    /// </summary>
    protected VSingle _Offset;
    [Sort(20, 2), DefaultValue(0f), MinMax(-100f, 100f, 0.1f), Percentage]
    public float Offset { get => _Offset.Value; set => _Offset.SetValue(value); }

    protected VSingle _OffsetR;
    [Sort(21, 2), DefaultValue(0f), MinMax(-100f, 100f, 0.1f), Percentage]
    public float OffsetR { get => _OffsetR.Value; set => _OffsetR.SetValue(value); }

    protected VSingle _OffsetG;
    [Sort(22, 2), DefaultValue(0f), MinMax(-100f, 100f, 0.1f), Percentage]
    public float OffsetG { get => _OffsetG.Value; set => _OffsetG.SetValue(value); }

    protected VSingle _OffsetB;
    [Sort(23, 2), DefaultValue(0f), MinMax(-100f, 100f, 0.1f), Percentage]
    public float OffsetB { get => _OffsetB.Value; set => _OffsetB.SetValue(value); }

    /// <summary>
    /// Lift works like Offset: the master value is added to each channel's value, and Amount scales
    /// the sum.
    /// </summary>
    protected VSingle _Lift;
    [Sort(30, 3), DefaultValue(0f), MinMax(-100f, 100f, 0.1f), Percentage]
    public float Lift { get => _Lift.Value; set => _Lift.SetValue(value); }

    protected VSingle _LiftR;
    [Sort(31, 3), DefaultValue(0f), MinMax(-100f, 100f, 0.1f), Percentage]
    public float LiftR { get => _LiftR.Value; set => _LiftR.SetValue(value); }

    protected VSingle _LiftG;
    [Sort(32, 3), DefaultValue(0f), MinMax(-100f, 100f, 0.1f), Percentage]
    public float LiftG { get => _LiftG.Value; set => _LiftG.SetValue(value); }

    protected VSingle _LiftB;
    [Sort(33, 3), DefaultValue(0f), MinMax(-100f, 100f, 0.1f), Percentage]
    public float LiftB { get => _LiftB.Value; set => _LiftB.SetValue(value); }

    /// <summary>
    /// Gain is a master multiplier applied on top of GainR, GainG and GainB, so the per-channel
    /// results multiply; 1600 percent is a factor of 16.
    /// </summary>
    protected VSingle _Gain;
    [Sort(40, 4), DefaultValue(100f), MinMax(0f, 1600f, 0.1f), Percentage]
    public float Gain { get => _Gain.Value; set => _Gain.SetValue(value); }

    protected VSingle _GainR;
    [Sort(41, 4), DefaultValue(100f), MinMax(0f, 1600f, 0.1f), Percentage]
    public float GainR { get => _GainR.Value; set => _GainR.SetValue(value); }

    protected VSingle _GainG;
    [Sort(42, 4), DefaultValue(100f), MinMax(0f, 1600f, 0.1f), Percentage]
    public float GainG { get => _GainG.Value; set => _GainG.SetValue(value); }

    protected VSingle _GainB;
    [Sort(43, 4), DefaultValue(100f), MinMax(0f, 1600f, 0.1f), Percentage]
    public float GainB { get => _GainB.Value; set => _GainB.SetValue(value); }

    #region Properties

    public override string StaticName => DN;

    public override string DisplayName => "";

    public override EffectFlag EffectFlags => EffectFlag.None;

    #endregion
    #region Construction

    public PgIppLiftGain(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    /// <summary>
    /// Every value is registered under BGroup.A, which is the only group Validate tests before
    /// recomputing the cached parameters.
    /// </summary>
    protected override void CreateMembers()
    {
      base.CreateMembers();
      _Amount = new VSingle(BGroup.A, Component, 100f);
      _GammaR = new VSingle(BGroup.A, Component, 1f);
      _GammaG = new VSingle(BGroup.A, Component, 1f);
      _GammaB = new VSingle(BGroup.A, Component, 1f);
      _Offset = new VSingle(BGroup.A, Component, 0f);
      _OffsetR = new VSingle(BGroup.A, Component, 0f);
      _OffsetG = new VSingle(BGroup.A, Component, 0f);
      _OffsetB = new VSingle(BGroup.A, Component, 0f);
      _Lift = new VSingle(BGroup.A, Component, 0f);
      _LiftR = new VSingle(BGroup.A, Component, 0f);
      _LiftG = new VSingle(BGroup.A, Component, 0f);
      _LiftB = new VSingle(BGroup.A, Component, 0f);
      _Gain = new VSingle(BGroup.A, Component, 100f);
      _GainR = new VSingle(BGroup.A, Component, 100f);
      _GainG = new VSingle(BGroup.A, Component, 100f);
      _GainB = new VSingle(BGroup.A, Component, 100f);
    }
    #endregion
    #region Serialization

    /// <summary>
    /// The write order defines the stream layout, so it must match Deserialize one to one; adding
    /// or reordering a value changes the data that version 1 describes.
    /// </summary>
    protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Amount);
      serializer.Write(_GammaR);
      serializer.Write(_GammaG);
      serializer.Write(_GammaB);
      serializer.Write(_Offset);
      serializer.Write(_OffsetR);
      serializer.Write(_OffsetG);
      serializer.Write(_OffsetB);
      serializer.Write(_Lift);
      serializer.Write(_LiftR);
      serializer.Write(_LiftG);
      serializer.Write(_LiftB);
      serializer.Write(_Gain);
      serializer.Write(_GainR);
      serializer.Write(_GainG);
      serializer.Write(_GainB);
    }

    /// <summary>
    /// The read replaces the VSingle instances created in CreateMembers; the cast throws
    /// InvalidCastException if an entry in the stream is not a VSingle.
    /// </summary>
    protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Amount = (VSingle)deserializer.ReadObject();
      _GammaR = (VSingle)deserializer.ReadObject();
      _GammaG = (VSingle)deserializer.ReadObject();
      _GammaB = (VSingle)deserializer.ReadObject();
      _Offset = (VSingle)deserializer.ReadObject();
      _OffsetR = (VSingle)deserializer.ReadObject();
      _OffsetG = (VSingle)deserializer.ReadObject();
      _OffsetB = (VSingle)deserializer.ReadObject();
      _Lift = (VSingle)deserializer.ReadObject();
      _LiftR = (VSingle)deserializer.ReadObject();
      _LiftG = (VSingle)deserializer.ReadObject();
      _LiftB = (VSingle)deserializer.ReadObject();
      _Gain = (VSingle)deserializer.ReadObject();
      _GainR = (VSingle)deserializer.ReadObject();
      _GainG = (VSingle)deserializer.ReadObject();
      _GainB = (VSingle)deserializer.ReadObject();
    }

    #endregion
    #region Validation

    /// <summary>
    /// These are cached results of Validate, read by WantCreateIPP and CreateIPPInternal; they keep
    /// their default zero values until Validate first runs with group A.
    /// </summary>
    float amount;
    Engine.Vector3 gamma;
    Engine.Vector3 offset;
    Engine.Vector3 lift;
    Engine.Vector3 gain;

    public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref BGroup groups)
    {
      // When group A is not set the cached values are left as they were, so the stage keeps using
      // the last computed parameters.
      if (groups.HasFlag(BGroup.A))
      {
        //////////////////////////////////////////////////////////
        // LiftGain
        amount = _Amount.Value / 100;
        // Clamping keeps the blend factor in 0..1 even if a value outside the attribute range is
        // stored; for example, an Amount of 150 gives 1.5, which becomes 1.
        if (amount < 0)
          amount = 0;
        else if (amount > 1)
          amount = 1;

        // Gamma is interpolated from the neutral value 1: with GammaR 2 and amount 0.5 the result
        // is (2-1)*0.5+1 = 1.5, and amount 0 always gives 1.
        gamma.x = (_GammaR.Value - 1) * amount + 1;
        gamma.y = (_GammaG.Value - 1) * amount + 1;
        gamma.z = (_GammaB.Value - 1) * amount + 1;

        // Percentages become fractions, and the master value is added per channel: with Offset 10,
        // OffsetR 20 and amount 0.5, offset.x is (0.2+0.1)*0.5 = 0.15.
        float q = _Offset.Value / 100;
        offset.x = (_OffsetR.Value / 100 + q) * amount;
        offset.y = (_OffsetG.Value / 100 + q) * amount;
        offset.z = (_OffsetB.Value / 100 + q) * amount;

        q = _Lift.Value / 100;
        lift.x = (_LiftR.Value / 100 + q) * amount;
        lift.y = (_LiftG.Value / 100 + q) * amount;
        lift.z = (_LiftB.Value / 100 + q) * amount;

        // Gain is interpolated from 100 percent before it is divided: with Gain 200, GainR 150 and
        // amount 0.5, q is 1.5, the red factor is 1.25, and gain.x is 1.875.
        q = (((_Gain.Value - 100) * amount + 100) / 100);
        gain.x = (((_GainR.Value - 100) * amount + 100) / 100) * q;
        gain.y = (((_GainG.Value - 100) * amount + 100) / 100) * q;
        gain.z = (((_GainB.Value - 100) * amount + 100) / 100) * q;
      }
    }

    /// <summary>
    /// Returns true if the effect has to create an IPP pipeline
    /// </summary>
    protected override bool WantCreateIPP => amount > 0;

    /// <summary>
    /// A new tail stage of type TLiftGain is allocated, and its handle tells TailLiftGain which
    /// stage receives the cached vectors together with the builder's HDR flag.
    /// </summary>
    protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, System.Action prepare)
    {
      int handle = ippBuilder.NewTail(Engine.IppProcessType.TLiftGain);

      ippBuilder.Current.TailLiftGain(handle, ref gamma, ref offset, ref lift, ref gain, ippBuilder.IsHdr);
    }

    #endregion


    /// <summary>
    /// The preset list is an empty array, so this effect offers no predefined presets.
    /// </summary>
    internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
    {
    };
  }


  /// <summary>
  /// This effect follows the same pattern as the lift and gain effect but produces scalar
  /// parameters, each blended toward neutral by Amount.
  /// </summary>
  [MetaData]
  public class PgIppHSV : PgIppEffect
  {
#pragma warning disable 1591

    protected VSingle _Amount;
    [Sort(10, 0), DefaultValue(100f), MinMax(0f, 100f, 0.1f), Percentage]
    public float Amount { get => _Amount.Value; set => _Amount.SetValue(value); }

    /// <summary>
    /// Hue is an angle in degrees, limited by the attribute range to one half turn either way.
    /// </summary>
    protected VSingle _Hue;
    [Sort(11, 1), DefaultValue(0.0f), MinMax(-180f, 180f, 1f)]
    public float Hue { get => _Hue.Value; set => _Hue.SetValue(value); }

    protected VSingle _Saturation;
    [Sort(12, 1), DefaultValue(100f), MinMax(0f, 1000f, 1f), Percentage]
    public float Saturation { get => _Saturation.Value; set => _Saturation.SetValue(value); }

    protected VSingle _Lift;
    [Sort(13, 1), DefaultValue(0f), MinMax(0f, 100f, 0.1f), Percentage]
    public float Lift { get => _Lift.Value; set => _Lift.SetValue(value); }

    protected VSingle _Gain;
    [Sort(14, 1), DefaultValue(100f), MinMax(0f, 1000f, 1f), Percentage]
    public float Gain { get => _Gain.Value; set => _Gain.SetValue(value); }

    protected VSingle _Offset;
    [Sort(14, 1), DefaultValue(0f), MinMax(-100f, 100f, 0.1f), Percentage]
    public float Offset { get => _Offset.Value; set => _Offset.SetValue(value); }

    #region Properties

    public override string StaticName => DN;

    public override string DisplayName => "";

    public override EffectFlag EffectFlags => EffectFlag.None;

    #endregion
    #region Construction

    public PgIppHSV(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    protected override void CreateMembers()
    {
      base.CreateMembers();
      _Amount = new VSingle(BGroup.A, Component, 100f);
      _Hue = new VSingle(BGroup.A, Component, 0f);
      _Saturation = new VSingle(BGroup.A, Component, 100f);
      _Lift = new VSingle(BGroup.A, Component, 0f);
      _Gain = new VSingle(BGroup.A, Component, 100f);
      _Offset = new VSingle(BGroup.A, Component, 0f);
    }
    #endregion
    #region Serialization

    protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Amount);
      serializer.Write(_Hue);
      serializer.Write(_Saturation);
      serializer.Write(_Lift);
      serializer.Write(_Gain);
      serializer.Write(_Offset);
    }

    protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Amount = (VSingle)deserializer.ReadObject();
      _Hue = (VSingle)deserializer.ReadObject();
      _Saturation = (VSingle)deserializer.ReadObject();
      _Lift = (VSingle)deserializer.ReadObject();
      _Gain = (VSingle)deserializer.ReadObject();
      _Offset = (VSingle)deserializer.ReadObject();
    }

    #endregion
    #region Validation

    float amount;
    float hue;
    float saturation;
    float lift;
    float gain;
    float offset;

    public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref BGroup groups)
    {
      if (groups.HasFlag(BGroup.A))
      {
        // As in the lift and gain effect, Amount is clamped to 0..1; the result both scales the
        // other parameters and decides whether a stage is wanted.
        amount = _Amount.Value / 100;
        if (amount < 0)
          amount = 0;
        else if (amount > 1)
          amount = 1;

        // Hue becomes a fraction of a full turn, scaled by amount: Hue 90 at full amount gives
        // 0.25, and Hue -180 at amount 0.5 gives -0.25.
        hue = _Hue.Value * amount / 360;
        // Saturation and gain are interpolated from 100 percent: Saturation 300 at amount 0.5
        // gives (200*0.5+100)/100 = 2.
        saturation = (((_Saturation.Value - 100) * amount + 100) / 100);
        // Lift and offset are scaled linearly from 0: Lift 50 at amount 0.5 gives 0.25.
        lift = _Lift.Value * amount / 100;
        gain = (((_Gain.Value - 100) * amount + 100) / 100);
        offset = _Offset.Value * amount / 100;
      }
    }

    /// <summary>
    /// Returns true if the effect has to create an IPP pipeline
    /// </summary>
    protected override bool WantCreateIPP => amount > 0;

    /// <summary>
    /// A THsv tail stage is allocated, and the five cached scalars are passed to it by value using
    /// the returned handle.
    /// </summary>
    protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, System.Action prepare)
    {
      int handle = ippBuilder.NewTail(Engine.IppProcessType.THsv);

      ippBuilder.Current.TailHsv(handle, hue, saturation, lift, gain, offset);
    }

    #endregion


    /// <summary>
    /// As with the lift and gain effect, no presets are defined for this effect.
    /// </summary>
    internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
    {
    };
  }
}
