/*
 * Color-difference keyer for a green, blue or red screen. It turns its settings into a
 * TailColorDiffKeyPara block and a preview mode, then appends a ColorDiffKey tail that carries
 * both. The settings sit in VInt32 and VSingle members. These fall into group A (key and despill
 * thresholds, gammas, balances, crop, preview) and group B (screen color, hue shift, per-channel
 * despill offsets). Validate rewrites only the parts of the block whose group is flagged, so
 * fields of unflagged groups keep earlier values. CreateIPPInternal hands over whatever Validate
 * last stored.
 */
#region

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Linq;
using Zalrafen.Kernel.Engine;

#endregion

namespace Zalrafen.Kernel.Layers
{
  [MetaData]
  public class PpIppColorDiffKey : PgIppEffect
  {
    /// <summary>
    /// The value is stored as an int in _ScreenColor. In Validate it selects the order of the
    /// matrix rows and which despill offset loses 1.
    /// </summary>
    public enum ScreenColorEnum
    {
      Green = 0,
      Blue = 1,
      Red = 2
    }


    /// <summary>
    /// The value is stored as an int in _Preview and copied to previewMode in Validate, which
    /// passes it unchanged to the tail.
    /// </summary>
    public enum PreviewMode
    {
      Live = 0,
      Input = 1,
      Despilled = 2,
      Key = 3,
      DespillMask = 4,
    }


    #region Property backend variables

    /// <summary>
    /// These backing members stay null until CreateMembers or Deserialize assigns them. The
    /// accessors below read them without checks.
    /// </summary>
    protected VInt32 _Preview = null;
    protected VInt32 _ScreenColor = null;

    protected VSingle _HueShift = null;

    protected VSingle _KeyBalance = null;
    protected VSingle _KeyPreGamma = null;

    protected VSingle _KeyMin = null;
    protected VSingle _KeyMax = null;
    protected VSingle _KeyPostGamma = null;

    protected VSingle _DespillBalance = null;
    protected VSingle _DespillScale = null;
    protected VSingle _DespillShift = null;

    protected VSingle _DespillMin = null;
    protected VSingle _DespillMax = null;

    protected VSingle _DespillRed = null;
    protected VSingle _DespillGreen = null;
    protected VSingle _DespillBlue = null;

    protected VSingle _CropLeft = null;
    protected VSingle _CropRight = null;
    protected VSingle _CropTop = null;
    protected VSingle _CropBottom = null;

    #endregion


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

    [Sort(11, 1)]
    [DefaultValue(PreviewMode.Live)]
    public PreviewMode Preview
    {
      get { return (PreviewMode)_Preview.Value; }
      set { _Preview.SetValue((int)value); }
    }

    [Sort(12, 1)]
    [DefaultValue(ScreenColorEnum.Green)]
    public ScreenColorEnum ScreenColor
    {
      get { return (ScreenColorEnum)_ScreenColor.Value; }
      set { _ScreenColor.SetValue((int)value); }
    }

    [Sort(21, 2)]
    [DefaultValue(0f)]
    [MinMax(-180f, 180f, 0.2f)]
    public float HueShift
    {
      get { return _HueShift.Value; }
      set { _HueShift.SetValue(value); }
    }

    [Sort(32, 3)]
    [DefaultValue(50f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float KeyBalance
    {
      get { return _KeyBalance.Value; }
      set { _KeyBalance.SetValue(value); }
    }

    [Sort(33, 3)]
    [DefaultValue(1f)]
    [MinMax(0f, 16f, 0.01f)]
    public float KeyPreGamma
    {
      get { return _KeyPreGamma.Value; }
      set { _KeyPreGamma.SetValue(value); }
    }

    [Sort(34, 3)]
    [DefaultValue(0f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float KeyMin
    {
      get { return _KeyMin.Value; }
      set { _KeyMin.SetValue(value); }
    }

    [Sort(35, 3)]
    [DefaultValue(100f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float KeyMax
    {
      get { return _KeyMax.Value; }
      set { _KeyMax.SetValue(value); }
    }

    [Sort(36, 3)]
    [DefaultValue(1f)]
    [MinMax(0f, 16f, 0.01f)]
    public float KeyPostGamma
    {
      get { return _KeyPostGamma.Value; }
      set { _KeyPostGamma.SetValue(value); }
    }

    [Sort(41, 4)]
    [DefaultValue(50f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float DespillBalance
    {
      get { return _DespillBalance.Value; }
      set { _DespillBalance.SetValue(value); }
    }

    [Sort(42, 4)]
    [DefaultValue(1f)]
    [MinMax(0.25f, 4f, 0.01f)]
    public float DespillScale
    {
      get { return _DespillScale.Value; }
      set { _DespillScale.SetValue(value); }
    }

    [Sort(43, 4)]
    [DefaultValue(0f)]
    [MinMax(-2f, 2f, 0.002f)]
    public float DespillShift
    {
      get { return _DespillShift.Value; }
      set { _DespillShift.SetValue(value); }
    }

    [Sort(44, 4)]
    [DefaultValue(0f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float DespillMin
    {
      get { return _DespillMin.Value; }
      set { _DespillMin.SetValue(value); }
    }

    [Sort(45, 4)]
    [DefaultValue(100f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float DespillMax
    {
      get { return _DespillMax.Value; }
      set { _DespillMax.SetValue(value); }
    }

    [Sort(46, 4)]
    [DefaultValue(0f)]
    [MinMax(-2f, 2f, 0.002f)]
    public float DespillRed
    {
      get { return _DespillRed.Value; }
      set { _DespillRed.SetValue(value); }
    }

    [Sort(47, 4)]
    [DefaultValue(0f)]
    [MinMax(-2f, 2f, 0.002f)]
    public float DespillGreen
    {
      get { return _DespillGreen.Value; }
      set { _DespillGreen.SetValue(value); }
    }

    [Sort(48, 4)]
    [DefaultValue(0f)]
    [MinMax(-2f, 2f, 0.002f)]
    public float DespillBlue
    {
      get { return _DespillBlue.Value; }
      set { _DespillBlue.SetValue(value); }
    }

    [Sort(51, 5)]
    [DefaultValue(0f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float CropLeft
    {
      get { return _CropLeft.Value; }
      set { _CropLeft.SetValue(value); }
    }

    [Sort(52, 5)]
    [DefaultValue(0f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float CropRight
    {
      get { return _CropRight.Value; }
      set { _CropRight.SetValue(value); }
    }

    [Sort(53, 5)]
    [DefaultValue(0f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float CropTop
    {
      get { return _CropTop.Value; }
      set { _CropTop.SetValue(value); }
    }

    [Sort(54, 5)]
    [DefaultValue(0f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    public float CropBottom
    {
      get { return _CropBottom.Value; }
      set { _CropBottom.SetValue(value); }
    }
    #endregion


    #region CreateMembers/Serialize/Deserialize

    public PpIppColorDiffKey(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    { }

    protected override void CreateMembers()
    {
      base.CreateMembers();

      // The group tags match the Validate blocks that read each value. Preview, the key and
      // despill thresholds, gammas, balances and crop are group A. ScreenColor, HueShift and the
      // three despill channel offsets are group B. A new member should carry the tag of the block
      // that reads it.
      _Preview = new VInt32(BGroup.A, Component, 0);
      _ScreenColor = new VInt32(BGroup.B, Component, 0);

      _HueShift = new VSingle(BGroup.B, Component, 0f);

      _KeyBalance = new VSingle(BGroup.A, Component, 50f);
      _KeyPreGamma = new VSingle(BGroup.A, Component, 1f);

      _KeyMin = new VSingle(BGroup.A, Component, 0f);
      _KeyMax = new VSingle(BGroup.A, Component, 100f);
      _KeyPostGamma = new VSingle(BGroup.A, Component, 1f);

      _DespillBalance = new VSingle(BGroup.A, Component, 50f);
      _DespillScale = new VSingle(BGroup.A, Component, 1f);
      _DespillShift = new VSingle(BGroup.A, Component, 0f);

      _DespillMin = new VSingle(BGroup.A, Component, 0f);
      _DespillMax = new VSingle(BGroup.A, Component, 100f);
      _DespillRed = new VSingle(BGroup.B, Component, 0f);
      _DespillGreen = new VSingle(BGroup.B, Component, 0f);
      _DespillBlue = new VSingle(BGroup.B, Component, 0f);

      _CropLeft = new VSingle(BGroup.A, Component, 0f);
      _CropRight = new VSingle(BGroup.A, Component, 0f);
      _CropTop = new VSingle(BGroup.A, Component, 0f);
      _CropBottom = new VSingle(BGroup.A, Component, 0f);
    }

    protected override void Serialize(IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      const byte version = 1;
      serializer.WriteVersion(version);

      // The write order is the stored format. Deserialize reads the same twenty members back by
      // position, so any addition must go in the same place in both methods.
      serializer.Write(_Preview);
      serializer.Write(_ScreenColor);

      serializer.Write(_HueShift);

      serializer.Write(_KeyBalance);
      serializer.Write(_KeyPreGamma);

      serializer.Write(_KeyMin);
      serializer.Write(_KeyMax);
      serializer.Write(_KeyPostGamma);

      serializer.Write(_DespillBalance);
      serializer.Write(_DespillScale);
      serializer.Write(_DespillShift);

      serializer.Write(_DespillMin);
      serializer.Write(_DespillMax);
      serializer.Write(_DespillRed);
      serializer.Write(_DespillGreen);
      serializer.Write(_DespillBlue);

      serializer.Write(_CropLeft);
      serializer.Write(_CropRight);
      serializer.Write(_CropTop);
      serializer.Write(_CropBottom);
    }


    protected override void Deserialize(IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      var version = deserializer.ReadVersion(1);

      // Each as cast leaves its field null when the stored object has a different type.
      _Preview = deserializer.ReadObject() as VInt32;
      _ScreenColor = deserializer.ReadObject() as VInt32;

      _HueShift = deserializer.ReadObject() as VSingle;

      _KeyBalance = deserializer.ReadObject() as VSingle;
      _KeyPreGamma = deserializer.ReadObject() as VSingle;

      _KeyMin = deserializer.ReadObject() as VSingle;
      _KeyMax = deserializer.ReadObject() as VSingle;
      _KeyPostGamma = deserializer.ReadObject() as VSingle;

      _DespillBalance = deserializer.ReadObject() as VSingle;
      _DespillScale = deserializer.ReadObject() as VSingle;
      _DespillShift = deserializer.ReadObject() as VSingle;

      _DespillMin = deserializer.ReadObject() as VSingle;
      _DespillMax = deserializer.ReadObject() as VSingle;
      _DespillRed = deserializer.ReadObject() as VSingle;
      _DespillGreen = deserializer.ReadObject() as VSingle;
      _DespillBlue = deserializer.ReadObject() as VSingle;

      _CropLeft = deserializer.ReadObject() as VSingle;
      _CropRight = deserializer.ReadObject() as VSingle;
      _CropTop = deserializer.ReadObject() as VSingle;
      _CropBottom = deserializer.ReadObject() as VSingle;
    }
    #endregion


    #region Validate
    /// <summary>
    /// Refreshes para and previewMode from the current settings, one block per flagged group.
    /// groups is passed by ref but is only read here.
    /// </summary>
    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      // Group A scalars are converted from user units into the fractions and weights the tail
      // expects.
      if(groups.HasFlag(BGroup.A))
      {
        para.KeyPreGamma = KeyPreGamma;
        para.KeyPostGamma = KeyPostGamma;
        // KeyBalance splits into two weights clamped at 1. With 50, both are 1. With 25,
        // KeyBalanceB = 0.5 and KeyBalanceR = min(1, 1.5) = 1. With 100, KeyBalanceB = 1 and
        // KeyBalanceR = 0.
        para.KeyBalanceB = Math.Min(1, 2 * KeyBalance / 100.0f);
        para.KeyBalanceR = Math.Min(1, 2 * (1 - KeyBalance / 100.0f));

        para.DSScale = DespillScale;

        // Percent settings become 0..1 fractions: KeyMin 10 gives Key0 0.1, and DespillMax 100
        // gives DS1 1.
        para.Key0 = KeyMin / 100.0f;
        para.Key1 = KeyMax / 100.0f;
        para.DS0 = DespillMin / 100.0f;
        para.DS1 = DespillMax / 100.0f;
        para.CropX0 = CropLeft / 100.0f;
        para.CropY0 = CropTop / 100.0f;
        // Right and bottom crops count from the far edge. CropRight 20 gives CropX1 0.8, which
        // puts all four crop edges in the same 0..1 coordinates measured from the left and top.
        para.CropX1 = 1 - CropRight / 100.0f;
        para.CropY1 = 1 - CropBottom / 100.0f;
        // DespillBalance becomes a single 0..1 fraction, unlike KeyBalance, which is split into
        // two clamped weights. DespillShift and DespillScale pass through unscaled.
        para.DSBalance = DespillBalance/100;
        para.DSShift = DespillShift;

        // Preview is copied only here, so a changed mode reaches the tail only after a Validate
        // pass with group A flagged.
        previewMode = (int)Preview;
      }
      // Group B builds one combined 3×3 color matrix and the despill color offset.
      if(groups.HasFlag(BGroup.B))
      {
        // Fixed coefficients for the conversion into the space where the hue rotation is applied.
        // yuv2rgbM below brings the result back.
        Matrix33 rgb2yuvM = default(Matrix33);
        rgb2yuvM.i = new Vector3(0.615f, 0.2126f, -0.09991f);
        rgb2yuvM.j = new Vector3(-0.55861f, 0.7152f, -0.33609f);
        rgb2yuvM.k = new Vector3(-0.05639f, 0.0722f, 0.436f);

        // Degrees become radians: HueShift 90 gives π/2, so sin is 1 and cos is 0. HueShift 0
        // makes HueM the identity.
        float sin = Misc.Sin(HueShift * (float)Math.PI * 2 / 360.0f);
        float cos = Misc.Cos(HueShift * (float)Math.PI * 2 / 360.0f);
        // The components run V, Y, U: rotates the first and third and leaves the second (luma)
        // unchanged, so only hue is affected.
        Matrix33 HueM = default(Matrix33);
        HueM.i = new Vector3(cos, 0, -sin);
        HueM.j = new Vector3(0, 1, 0);
        HueM.k = new Vector3(sin, 0, cos);

        Matrix33 yuv2rgbM = default(Matrix33);
        yuv2rgbM.i = new Vector3(1.28033f, -0.38059f, 0);
        yuv2rgbM.j = new Vector3(1.00f, 1.00f, 1.00f);
        yuv2rgbM.k = new Vector3(0, -0.21482f, 2.12798f);

        // finalM = rgb2yuvM × HueM × yuv2rgbM. The tail receives one matrix that converts, rotates
        // hue and converts back. At HueShift 0 it reduces to rgb2yuvM × yuv2rgbM.
        Matrix33 finalM = Matrix33.Mul(ref rgb2yuvM, ref HueM);
        finalM = Matrix33.Mul(ref finalM, ref yuv2rgbM);

        // Blue and Red feed the rows of finalM in a rotated order (j, k, i and k, i, j). The
        // screen channel then takes the place green has in the Green case. Any other value leaves
        // the matrix rows and DSColor as they were.
        switch (ScreenColor)
        {
          case ScreenColorEnum.Green:
            para.mati = finalM.i;
            para.matj = finalM.j;
            para.matk = finalM.k;
            // The screen channel's offset is lowered by 1. With all three despill offsets at 0, a
            // green screen gives DSColor (0, -1, 0).
            para.DSColor = new Vector3(DespillRed, DespillGreen - 1, DespillBlue);
            break;
          case ScreenColorEnum.Blue:
            para.mati = finalM.j;
            para.matj = finalM.k;
            para.matk = finalM.i;
            para.DSColor = new Vector3(DespillRed, DespillGreen, DespillBlue - 1);
            break;
          case ScreenColorEnum.Red:
            para.mati = finalM.k;
            para.matj = finalM.i;
            para.matk = finalM.j;
            para.DSColor = new Vector3(DespillRed - 1, DespillGreen, DespillBlue);
            break;
          default:
            break;
        }
      }
    }
    #endregion

    #region CreateIPPInternal
    /// <summary>
    /// This is always true, so the keyer requests a tail even at default settings.
    /// </summary>
    protected override bool WantCreateIPP
    {
      get { return true; }
    }

    protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, Action prepare)
    {
      // para is passed by reference and holds whatever the latest Validate calls wrote. Settings
      // changed since then are not in it yet.
      var tail = ippBuilder.NewTail(IppProcessType.ColorDiffKey);
      ippBuilder.Current.TailColorDiffKey(tail, ref para, previewMode);
    }
    #endregion

    /// <summary>
    /// The outer array holds no inner sequences, so the flattened preset list is empty.
    /// </summary>
    internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new System.Collections.Generic.IEnumerable<PropertyGroupPreset>[]
    {
    
    }.SelectMany(x => x);
    /// <summary>
    /// Filled group by group in Validate and read by CreateIPPInternal. Fields of a group that was
    /// not refreshed keep their previous values.
    /// </summary>
    private IppState.TailColorDiffKeyPara para;
    private int previewMode;
  }
}
