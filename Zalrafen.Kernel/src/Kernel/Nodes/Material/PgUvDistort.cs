/*
 * Holds the settings of a texture stage: a bias flag, a rotation in degrees, an amount in percent
 * and an alpha component function. GetComponentFunctions turns these settings into the
 * ComponentFunctions record that the stage reports. CreateMembers builds the backing values with
 * their defaults. Deserialize replaces those values with ones read from the stream, so the read
 * order must match the write order in Serialize. The static presets pick a texture source and
 * sampler mode for common setups.
 */
using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Nodes.Material
{
  [MetaData]
  public class PgUvDistort : PgTextureStage
  {
    protected Zalrafen.Kernel.CModel.VBoolean _Biased;

    protected Zalrafen.Kernel.CModel.VSingle _Rotate;
    protected Zalrafen.Kernel.CModel.VSingle _Amount;
    protected Zalrafen.Kernel.CModel.VInt32 _Alpha;

    public override string StaticName { get { return DN; } }
    public override string DisplayName { get { return ""; } }

    /// <summary>
    /// Overridden only to attach this attribute, which limits the texture sources that can be
    /// chosen here; get and set just pass through to the base.
    /// </summary>
    [PropertyGroupOption(
      typeof(PgTextureLoader),
      typeof(PgTextureProperty),
      typeof(PgGradient1D),
      typeof(PgSvgFileLoaderWS),
      typeof(PgSvgTextLoaderWS),
      typeof(PgTextureAnimationLoader),
      typeof(PgTextureStripLoader),
      typeof(PgInternalTexture)
    )]
    public override PgTextureStageSource Texture
    {
      get { return base.Texture; }
      set { base.Texture = value; }
    }

    [Sort(101, 1)]
    [System.ComponentModel.DefaultValue(false)]
    public bool Biased
    {
      get { return _Biased.Value; }
      set { _Biased.SetValue(value); }
    }

    /// <summary>
    /// Given in degrees; GetComponentFunctions converts it to radians.
    /// </summary>
    [Sort(102, 1)]
    [System.ComponentModel.DefaultValue(0f)]
    [MinMax(float.MinValue, float.MaxValue, 1f)]
    public float Rotate
    {
      get { return _Rotate.Value; }
      set { _Rotate.SetValue(value); }
    }

    /// <summary>
    /// A percentage, so the default of 100 becomes an opacity of 1.
    /// </summary>
    [Sort(104, 1)]
    [System.ComponentModel.DefaultValue(100.0f)]
    [MinMax(float.MinValue, float.MaxValue, 0.2f)]
    [Percentage]
    public float Amount
    {
      get { return _Amount.Value; }
      set { _Amount.SetValue(value); }
    }

    /// <summary>
    /// The getter wraps the stored Int32 in a new ComponentFunction on every call, so changing the
    /// returned object does nothing until it is assigned back.
    /// </summary>
    [VBindable(VBindableSupport.None)]
    [Sort(105, 1)]
    [System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction Alpha
    {
      get { return new ComponentFunction() { Value32 = _Alpha.Value }; }
      set { _Alpha.SetValue(value.Value32); }
    }

    public PgUvDistort(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset) : base(groupProperty, preset) { }

    /// <summary>
    /// These defaults match the DefaultValue attributes on the matching properties.
    /// </summary>
    protected override void CreateMembers()
    {
      base.CreateMembers();

      _Biased = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.D, this.Component, false);

      _Rotate = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.D, this.Component, 0);

      _Alpha = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.D, this.Component, 0);

      _Amount = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.D, this.Component, 100.0f);
    }

    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Version 3 adds Biased; the write order Biased, Rotate, Alpha, Amount must stay in step
      // with Deserialize.
      serializer.WriteVersion(3);
      serializer.Write(_Biased);
      serializer.Write(_Rotate);
      serializer.Write(_Alpha);
      serializer.Write(_Amount);
    }

    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      // Streams of version 1 carry two extra objects; streams of version 2 have no Biased value.
      var version = deserializer.ReadVersion(3);

      if (version == 1)
      {
        // The two version 1 objects are read only to move past them in the stream; they are then
        // disposed in a LastHot callback once deserialization ends.
        var disposables = new System.IDisposable[]
        {
          (System.IDisposable)deserializer.ReadObject(),
          (System.IDisposable)deserializer.ReadObject(),
        };

        deserializer.AddDeserializationCallback(
          Zalrafen.Kernel.IO.DeserializationCallbackRank.LastHot,
          (o) => { foreach (var d in disposables) d.Dispose(); }, null
        );
      }

      if (version >= 3)
      {
        _Biased = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
      }
      else
      {
        // Streams older than version 3 have no stored flag, so it gets its default of false.
        _Biased = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.D, this.Component, false);
      }

      _Rotate = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
      _Alpha = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
      _Amount = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
    }

    protected override void GetComponentFunctions(ref ComponentFunctions cf)
    {
      // Biased switches the target from Color to NormalMap; the operation always replaces and
      // covers every channel.
      cf.CfColor = new ComponentFunction
      {
        Target = Biased ? Zalrafen.Kernel.Engine.TexTarget.NormalMap : Zalrafen.Kernel.Engine.TexTarget.Color,
        Operation = Engine.TexOperation.Replace,
        Mask = Engine.TexMask.All,
        Preparation = Engine.TexPreparation.None
      };
      cf.CfAlpha = this.Alpha;

      // For example, an Amount of 50 gives an opacity of 0.5. Opacity is only switched on when the
      // value is dynamic or is not exactly 1.
      cf.Opacity = Amount / 100;
      cf.UseOpacity = _Amount.IsDynamic || cf.Opacity != 1;

      // Degrees to radians: a Rotate of 90 gives about 1.5708.
      cf.Rotation = Rotate * (float)System.Math.PI / 180;
    }

    #region Presets

    /// <summary>
    /// Each preset makes sure the right texture source is in place, sets its image, and sets a
    /// simple sampler to anisotropic wrapping.
    /// </summary>
    internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
    {
      new PropertyGroupPreset<PgUvDistort>
      ("None", (PgUvDistort pg) =>
        {
          // The source is replaced only when it is a different type; the second check below sets
          // the file and hint only if the source now really is a loader.
          if (!(pg.Texture is PgTextureLoader))
            pg._Texture.SelectPreset<PgTextureLoader>(null);

          if (pg.Texture is PgTextureLoader)
          {
            ((PgTextureLoader)pg.Texture).File = null;
            ((PgTextureLoader)pg.Texture).Hint = Engine.GammaAndPremul.AutoPreMultiplySRGB;
          }

          // A sampler of any other type is left as it is.
          if (pg.Sampler is PgTextureSamplerSimple)
          {
            ((PgTextureSamplerSimple)pg.Sampler).Type = SimpleSamplerType.Anisotropic | SimpleSamplerType.Wrap;
          }
        }
      ),

      new PropertyGroupPreset<PgUvDistort>
      ("Dimple", (PgUvDistort pg) =>
        {
          if (!(pg.Texture is PgTextureLoader))
            pg._Texture.SelectPreset<PgTextureLoader>(null);

          if (pg.Texture is PgTextureLoader)
          {
            ((PgTextureLoader)pg.Texture).File = System.UriEx.FromAbsoluteUri("internal://Images/dimple.png");
            ((PgTextureLoader)pg.Texture).Hint = Engine.GammaAndPremul.AutoPreMultiplySRGB;
          }

          if (pg.Sampler is PgTextureSamplerSimple)
          {
            ((PgTextureSamplerSimple)pg.Sampler).Type = SimpleSamplerType.Anisotropic | SimpleSamplerType.Wrap;
          }
        }
      ),

      new PropertyGroupPreset<PgUvDistort>
      ("Liquid", (PgUvDistort pg) =>
        {
          if (!(pg.Texture is PgTextureLoader))
            pg._Texture.SelectPreset<PgTextureLoader>(null);

          if (pg.Texture is PgTextureLoader)
          {
            ((PgTextureLoader)pg.Texture).File = System.UriEx.FromAbsoluteUri("internal://Images/liquid.png");
            ((PgTextureLoader)pg.Texture).Hint = Engine.GammaAndPremul.AutoPreMultiplySRGB;
          }

          if (pg.Sampler is PgTextureSamplerSimple)
          {
            ((PgTextureSamplerSimple)pg.Sampler).Type = SimpleSamplerType.Anisotropic | SimpleSamplerType.Wrap;
          }
        }
      ),

      new PropertyGroupPreset<PgUvDistort>
      ("NormalMapGenerator", (PgUvDistort pg) =>
        {
          // This preset uses a PgNormalMapGenerator as the source in place of a loader and points
          // it at a checker image.
          if (!(pg.Texture is PgNormalMapGenerator))
            pg._Texture.SelectPreset<PgNormalMapGenerator>(null);

          ((PgNormalMapGenerator)pg.Texture).File = System.UriEx.FromAbsoluteUri("internal://Images/checker.png");

          if (pg.Sampler is PgTextureSamplerSimple)
          {
            ((PgTextureSamplerSimple)pg.Sampler).Type = SimpleSamplerType.Anisotropic | SimpleSamplerType.Wrap;
          }
        }
      )
    };
    #endregion
  }
}
