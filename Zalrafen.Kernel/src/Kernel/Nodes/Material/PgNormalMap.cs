/*
 * Defines a texture-stage property group for normal maps. Four named presets point its texture
 * source at a loader or a normal-map generator that uses a built-in image, and they give an
 * existing simple sampler anisotropic wrapping. Two stored values, an alpha component function and
 * an amount percentage, are created with defaults, written and read with a versioned layout, and
 * turned into the ComponentFunctions the stage passes on. The color function is a fixed gray
 * expand operation rather than a stored value, so only alpha and amount go through serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Nodes.Material
{
  [MetaData]
  public class PgNormalMap : PgTextureStage
  {

    /// <summary>
    /// Each preset first swaps the texture source to the kind it needs through SelectPreset with a
    /// null preset, and configures it only if the swap produced that type. The sampler is changed
    /// only when it is already a PgTextureSamplerSimple, so other sampler kinds keep their
    /// settings.
    /// </summary>
    internal static readonly IEnumerable<PropertyGroupPreset> PRESETS
      = new PropertyGroupPreset[] {
          new PropertyGroupPreset<PgNormalMap>("None", (pg) => {
            // None keeps a loader but clears its File, while still forcing the same linear and
            // alpha hint as the image presets.
            if (!(pg.Texture is PgTextureLoader)) pg._Texture.SelectPreset<PgTextureLoader>(null);
            if (pg.Texture is PgTextureLoader)
            {
              (pg.Texture as PgTextureLoader).File = null;
              (pg.Texture as PgTextureLoader).Hint = GammaAndPremul.Linear | GammaAndPremul.Alpha;
            }
            if (pg.Sampler is PgTextureSamplerSimple)
              (pg.Sampler as PgTextureSamplerSimple).Type = SimpleSamplerType.Anisotropic | SimpleSamplerType.Wrap;
          }),

          new PropertyGroupPreset<PgNormalMap>("Dimple", (pg) => {
            if (!(pg.Texture is PgTextureLoader)) pg._Texture.SelectPreset<PgTextureLoader>(null);
            if (pg.Texture is PgTextureLoader)
            {
              (pg.Texture as PgTextureLoader).File = UriEx.FromAbsoluteUri("internal://Images/dimple.png");
              (pg.Texture as PgTextureLoader).Hint = GammaAndPremul.Linear | GammaAndPremul.Alpha;
            }
            if (pg.Sampler is PgTextureSamplerSimple)
              (pg.Sampler as PgTextureSamplerSimple).Type = SimpleSamplerType.Anisotropic | SimpleSamplerType.Wrap;
          }),

          new PropertyGroupPreset<PgNormalMap>("Liquid", (pg) => {
            if (!(pg.Texture is PgTextureLoader)) pg._Texture.SelectPreset<PgTextureLoader>(null);
            if (pg.Texture is PgTextureLoader)
            {
              (pg.Texture as PgTextureLoader).File = UriEx.FromAbsoluteUri("internal://Images/liquid.png");
              (pg.Texture as PgTextureLoader).Hint = GammaAndPremul.Linear | GammaAndPremul.Alpha;
            }
            if (pg.Sampler is PgTextureSamplerSimple)
              (pg.Sampler as PgTextureSamplerSimple).Type = SimpleSamplerType.Anisotropic | SimpleSamplerType.Wrap;
          }),

          new PropertyGroupPreset<PgNormalMap>("NormalMapGenerator", (pg) => {
            if (!(pg.Texture is PgNormalMapGenerator)) pg._Texture.SelectPreset<PgNormalMapGenerator>(null);
            (pg.Texture as PgNormalMapGenerator).File = UriEx.FromAbsoluteUri("internal://Images/checker.png");
            if (pg.Sampler is PgTextureSamplerSimple)
              (pg.Sampler as PgTextureSamplerSimple).Type = SimpleSamplerType.Anisotropic | SimpleSamplerType.Wrap;
          }),

        };

    /// <summary>
    /// Shared by every instance and always handed out as the color function; because it is not a
    /// stored value, it cannot be edited or saved per node.
    /// </summary>
    static readonly ComponentFunction CF_Color = new ComponentFunction()
    {
      Target = TexTarget.Gray,
      Operation = TexOperation.Expand
    };


    /// <summary>
    /// Both values are created in CreateMembers or replaced in Deserialize; the Alpha property
    /// packs and unpacks _Alpha through ComponentFunction.Value32.
    /// </summary>
    protected VInt32 _Alpha;
    protected VSingle _Amount;

    public override string StaticName
    {
      get
      {
        return DN;
      }
    }

    public override string DisplayName
    {
      get
      {
        // Returns an empty display name, unlike PgTexture, which describes its color function.
        return "";
      }
    }

    [PropertyGroupOption(
      typeof(PgTextureLoader),
      typeof(PgTextureProperty),
      typeof(PgNormalMapGenerator),
      typeof(PgInternalTexture))]
    public override PgTextureStageSource Texture
    {
      get
      {
        return base.Texture;
      }
      set
      {
        base.Texture = value;
      }
    }

    [Sort(102, 2)]
    [VBindable(VBindableSupport.None)]
    [System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction Alpha
    {
      get
      {
        // Builds a new ComponentFunction on each read, so changing the returned value stores
        // nothing until it is assigned back.
        return new ComponentFunction() { Value32 = _Alpha.Value };
      }
      set
      {
        _Alpha.SetValue(value.Value32);
      }
    }

    [Sort(103, 2)]
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(-float.MaxValue, float.MaxValue, 0.2f)]
    [Percentage]
    public float Amount
    {
      get
      {
        return _Amount.Value;
      }
      set
      {
        _Amount.SetValue(value);
      }
    }
    

    public PgNormalMap(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }


    protected override void CreateMembers()
    {
      base.CreateMembers();
      _Alpha = new VInt32(BGroup.D, Component, 0);
      _Amount = new VSingle(BGroup.D, Component, 100f);
      // Runs after base.CreateMembers so the base members exist before the default woodchip loader
      // preset is chosen as the texture source.
      _Texture.SelectPreset<PgTextureLoader>(PgTextureLoader.PRESET_Woodchip);
    }
    
    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Amount is written before alpha; Deserialize must read them in this same order.
      serializer.WriteVersion(3);
      serializer.Write(_Amount);
      serializer.Write(_Alpha);
    }

    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      // A version 1 stream has neither value and gets the CreateMembers defaults (100 and 0); a
      // version 2 stream has only the amount, so alpha falls back to 0.
      var v = deserializer.ReadVersion(3);
      if (v >= 2)
        _Amount = (VSingle)deserializer.ReadObject();
      else
        _Amount = new VSingle(BGroup.D, Component, 100f);

      if (v >= 3)
        _Alpha = (VInt32)deserializer.ReadObject();
      else
        _Alpha = new VInt32(BGroup.D, Component, 0);
    }


    protected override void GetComponentFunctions(ref ComponentFunctions cf)
    {
      cf.CfColor = CF_Color;
      cf.CfAlpha = Alpha;
      // The percentage becomes a factor, e.g. 100 gives 1.0 and 40 gives 0.4. Opacity is applied
      // only when the amount reports IsDynamic or the factor differs from 1.
      cf.Opacity = Amount / 100f;
      cf.UseOpacity = _Amount.IsDynamic || cf.Opacity != 1f;
    }

  }
}
