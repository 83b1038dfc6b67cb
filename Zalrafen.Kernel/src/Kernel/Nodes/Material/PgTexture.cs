/*
 * Defines two texture-stage property groups that decide how a sampled texture feeds the material.
 * PgTexture stores one color function, one alpha function and an amount percentage. Its presets
 * pick a target such as diffuse, emissive or a mask, and some of them also change the hint of a
 * loader texture source. PgTextureComp stores a separate function and amount for each of R, G, B
 * and A. It packs them into a cached ComponentFunctions in Validate and copies that cache out in
 * GetComponentFunctions, so Validate has to run with the BGroup.D flag set before the values read
 * there are current. Both classes wrap stored 32-bit values in new ComponentFunction objects on
 * each read, and both write a versioned layout that Deserialize reads back in the same order.
 */
using System;
using System.Collections.Generic;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Nodes.Material
{
  [MetaData]
  public class PgTexture : PgTextureStage
  {
    /// <summary>
    /// The texture is multiplied into the color with no mask, and alpha is sent to the Zero target.
    /// Being public and static, this preset can be applied from outside the PRESETS list.
    /// </summary>
    public static PropertyGroupPreset PRESET_BASE = new PropertyGroupPreset<PgTexture>("Base", (pg) => {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Texture,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
          });


    /// <summary>
    /// Matches PRESET_BASE except that alpha targets premultiplied alpha; PRESET_BASE_ALPHA below
    /// targets the texture's own alpha instead.
    /// </summary>
    public static PropertyGroupPreset PRESET_BASE_PMALPHA = new PropertyGroupPreset<PgTexture>("Base + Alpha", (pg) => {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Texture,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.PremulAlpha
            };
          });
    public static PropertyGroupPreset PRESET_BASE_ALPHA = new PropertyGroupPreset<PgTexture>("Base + Alpha", (pg) => {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Texture,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.TextureAlpha
            };
          });

    /// <summary>
    /// Uses the Decal operation with an alpha mask, so the texture's alpha controls where its color
    /// takes effect.
    /// </summary>
    public static PropertyGroupPreset PRESET_DECAL = new PropertyGroupPreset<PgTexture>("Decal", (pg) => {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Texture,
              Mask = TexMask.Alpha,
              Operation = TexOperation.Decal
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
          });

    /// <summary>
    /// Sets the same color and premultiplied-alpha functions as PRESET_BASE_PMALPHA, then also
    /// loads a built-in image into a loader source.
    /// </summary>
    public static PropertyGroupPreset PRESET_BASE_SPRITE = new PropertyGroupPreset<PgTexture>("Base + Alpha", (pg) => {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Texture,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.PremulAlpha
            };
            // The null-conditional access and the as-cast yield null for a missing _Texture or a
            // non-loader source; in that case the file and hint stay as they were.
            var loader = pg._Texture?.Value as PgTextureLoader;
            if (loader != null)
            {
              loader.File = UriEx.FromAbsoluteUri("internal://Images/alphaglow_normal.png");
              loader.Hint = GammaAndPremul.Client | GammaAndPremul.Premul_Override;
            }
          });

    /// <summary>
    /// The two null entries split the list into three runs: base, decal, opacity and alpha; the
    /// shading channels; and the masks. Anything that enumerates PRESETS has to allow for null
    /// items.
    /// </summary>
    internal static readonly IEnumerable<PropertyGroupPreset> PRESETS
      = new PropertyGroupPreset[] {

          PRESET_BASE,
          PRESET_BASE_PMALPHA,
          PRESET_DECAL,

          new PropertyGroupPreset<PgTexture>("Opacity", (pg) =>
          {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Opacity,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
            // Opacity, Alpha, Gloss, Roughness, Mask1 and Mask2 set the loader hint to
            // GammaAndPremul.Alpha. Diffuse, Emissive, Ambient and Specular leave the hint
            // unchanged.
            var loader = pg._Texture?.Value as PgTextureLoader; 
            if (loader != null)
              loader.Hint = GammaAndPremul.Alpha;
          }),

          new PropertyGroupPreset<PgTexture>("Alpha", (pg) =>
          {
            // The color path reads the texture's alpha channel instead of its color.
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.TextureAlpha,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
            var loader = pg._Texture?.Value as PgTextureLoader; 
            if (loader != null)
              loader.Hint = GammaAndPremul.Alpha;
          }),

          null,

          new PropertyGroupPreset<PgTexture>("Diffuse", (pg) =>
          {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Diffuse,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
          }),

          new PropertyGroupPreset<PgTexture>("Emissive", (pg) =>
          {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Emissive,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
          }),

          new PropertyGroupPreset<PgTexture>("Ambient", (pg) =>
          {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Ambient,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
          }),

          new PropertyGroupPreset<PgTexture>("Specular", (pg) =>
          {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Specular,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
          }),

          new PropertyGroupPreset<PgTexture>("Gloss", (pg) =>
          {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Gloss,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
            var loader = pg._Texture?.Value as PgTextureLoader; 
            if (loader != null)
              loader.Hint = GammaAndPremul.Alpha;
          }),

          new PropertyGroupPreset<PgTexture>("Roughness", (pg) =>
          {
            // Roughness combines with Multiply, like every other channel preset.
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Roughness,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
            var loader = pg._Texture?.Value as PgTextureLoader; 
            if (loader != null)
              loader.Hint = GammaAndPremul.Alpha;
          }),

          null,

          new PropertyGroupPreset<PgTexture>("Mask1", (pg) =>
          {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Mask1,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
            var loader = pg._Texture?.Value as PgTextureLoader; 
            if (loader != null)
              loader.Hint = GammaAndPremul.Alpha;
          }),

          new PropertyGroupPreset<PgTexture>("Mask2", (pg) =>
          {
            pg.Color = new ComponentFunction()
            {
              Target = TexTarget.Mask2,
              Mask = TexMask.None,
              Operation = TexOperation.Multiply
            };
            pg.Alpha = new ComponentFunction()
            {
              Target = TexTarget.Zero
            };
            var loader = pg._Texture?.Value as PgTextureLoader; 
            if (loader != null)
              loader.Hint = GammaAndPremul.Alpha;
          }),

      };
    

    
    /// <summary>
    /// Each ComponentFunction is stored as its packed Value32 in a VInt32; the Color and Alpha
    /// properties convert in both directions.
    /// </summary>
    protected VInt32 _Color;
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
        // Before CreateMembers or Deserialize has assigned _Color, the name falls back to DN.
        if (_Color != null) return ComponentFunctionDisplayTypeConverter.ToString(Color);
        return DN;
      }
    }

    
    [System.ComponentModel.Localizable(false)]
    public override string IconTag
    {
      get
      {
        // The color target's tag wins. Otherwise the alpha target's tag is used with a "•" prefix,
        // and "?" is returned when neither target has a tag.
        string s = ComponentFunction.GetTag(Color.Target);
        if (s != null) return s;

        s = ComponentFunction.GetTag(Alpha.Target);
        if (s != null) return "•" + s;
        
        return "?";
      }
    }


    [Sort(101, 2)]
    [VBindable(VBindableSupport.None)]
    [System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction Color
    {
      get
      {
        // Each read returns a new ComponentFunction, so editing the result changes nothing until
        // it is assigned back through the setter.
        return new ComponentFunction() { Value32 = _Color.Value };
      }
      set
      {
        _Color.SetValue(value.Value32);
      }
    }

    [Sort(102, 2)]
    [VBindable(VBindableSupport.None)]
    [System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction Alpha
    {
      get
      {
        return new ComponentFunction() { Value32 = _Alpha.Value };
      }
      set
      {
        _Alpha.SetValue(value.Value32);
      }
    }
    
    
    [Sort(103, 2)]
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 0.2f)]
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
    

    public PgTexture(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }


    protected override void CreateMembers()
    {
      base.CreateMembers();
      // New nodes start with the Base color function, alpha 0 and full amount (100).
      _Color = new VInt32(BGroup.D, Component, ComponentFunction.Base.Value32);
      _Alpha = new VInt32(BGroup.D, Component, 0);
      _Amount = new VSingle(BGroup.D, Component, 100f);
    }
    
    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      
      // The order color, alpha, amount must match Deserialize.
      serializer.WriteVersion(2);
      serializer.Write(_Color);
      serializer.Write(_Alpha);
      serializer.Write(_Amount);
    }

    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      // Color and alpha are present in every version. Only version 2 and later carry the amount,
      // and older streams get the default of 100.
      var v = deserializer.ReadVersion(2);
      _Color = (VInt32)deserializer.ReadObject();
      _Alpha = (VInt32)deserializer.ReadObject();
      if (v >= 2)
        _Amount = (VSingle)deserializer.ReadObject();
      else
        _Amount = new VSingle(BGroup.D, Component, 100f);
    }


    protected override void GetComponentFunctions(ref ComponentFunctions cf)
    {
      // Color and Alpha are passed through as stored. For example, an amount of 100 that is not
      // dynamic gives Opacity 1 and UseOpacity false, while 25 gives 0.25 with opacity on.
      cf.CfColor = Color;
      cf.CfAlpha = Alpha;
      cf.Opacity = Amount/100f;
      cf.UseOpacity = _Amount.IsDynamic || cf.Opacity != 1f;
    }

  }


  [MetaData]
  public class PgTextureComp : PgTextureStage
  {
    /// <summary>
    /// Cached text built lazily by DisplayName and cleared by Validate whenever the BGroup.D flag
    /// is present, so it follows edits.
    /// </summary>
    string _DisplayName = null;

    protected VInt32 _FuncR;
    protected VSingle _AmountR;

    protected VInt32 _FuncG;
    protected VSingle _AmountG;

    protected VInt32 _FuncB;
    protected VSingle _AmountB;

    protected VInt32 _FuncA;
    protected VSingle _AmountA;
    
    /// <summary>
    /// Filled by Validate and copied by GetComponentFunctions; it holds the values from the last
    /// Validate that had the BGroup.D flag set.
    /// </summary>
    ComponentFunctions myCf;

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
        // The name is built only once the functions exist; until then null is returned. It lists
        // the four targets in R, G, B, A order, separated by ", ".
        if (_DisplayName == null && _FuncR != null)
          _DisplayName = string.Format("{0}, {1}, {2}, {3}"
            , FuncR.Target , FuncG.Target , FuncB.Target , FuncA.Target);
        return _DisplayName;
      }
    }
    
    [Sort(100, 2)]
    [VBindable(VBindableSupport.None)]
    [System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction FuncR
    {
      get
      {
        return new ComponentFunction() { Value32 = _FuncR.Value };
      }
      set
      {
        _FuncR.SetValue(value.Value32);
      }
    }

    [Sort(101, 2)]
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 0.2f)]
    [Percentage]
    public float AmountR
    {
      get
      {
        return _AmountR.Value;
      }
      set
      {
        _AmountR.SetValue(value);
      }
    }
    
    
    [Sort(102, 3)]
    [VBindable(VBindableSupport.None)]
    [System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction FuncG
    {
      get
      {
        return new ComponentFunction() { Value32 = _FuncG.Value };
      }
      set
      {
        _FuncG.SetValue(value.Value32);
      }
    }

    
    [Sort(103, 3)]
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 0.2f)]
    [Percentage]
    public float AmountG
    {
      get
      {
        return _AmountG.Value;
      }
      set
      {
        _AmountG.SetValue(value);
      }
    }
    
    
    [Sort(104, 4)]
    [VBindable(VBindableSupport.None)]
    [System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction FuncB
    {
      get
      {
        return new ComponentFunction() { Value32 = _FuncB.Value };
      }
      set
      {
        _FuncB.SetValue(value.Value32);
      }
    }

    [Sort(105, 4)]
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 0.2f)]
    [Percentage]
    public float AmountB
    {
      get
      {
        return _AmountB.Value;
      }
      set
      {
        _AmountB.SetValue(value);
      }
    }
    
    
    [Sort(106, 5)]
    [VBindable(VBindableSupport.None)]
    [System.ComponentModel.Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public ComponentFunction FuncA
    {
      get
      {
        return new ComponentFunction() { Value32 = _FuncA.Value };
      }
      set
      {
        _FuncA.SetValue(value.Value32);
      }
    }

    [Sort(107, 5)]
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 0.2f)]
    [Percentage]
    public float AmountA
    {
      get
      {
        return _AmountA.Value;
      }
      set
      {
        _AmountA.SetValue(value);
      }
    }
    

    public PgTextureComp(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }


    protected override void CreateMembers()
    {
      base.CreateMembers();
      // Red starts as the Base function, green, blue and alpha start Off, and every amount starts
      // at 100.
      _FuncR = new VInt32(BGroup.D, Component, ComponentFunction.Base.Value32);

      _FuncG = new VInt32(BGroup.D, Component, ComponentFunction.Off.Value32);

      _FuncB = new VInt32(BGroup.D, Component, ComponentFunction.Off.Value32);

      _FuncA = new VInt32(BGroup.D, Component, ComponentFunction.Off.Value32);

      _AmountR = new VSingle(BGroup.D, Component, 100f);
      _AmountG = new VSingle(BGroup.D, Component, 100f);
      _AmountB = new VSingle(BGroup.D, Component, 100f);
      _AmountA = new VSingle(BGroup.D, Component, 100f);
    }
    
    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      
      // All four functions come first, then all four amounts; Deserialize reads them back in
      // exactly this order.
      serializer.WriteVersion(2);
      serializer.Write(_FuncR);
      serializer.Write(_FuncG);
      serializer.Write(_FuncB);
      serializer.Write(_FuncA);
      serializer.Write(_AmountR);
      serializer.Write(_AmountG);
      serializer.Write(_AmountB);
      serializer.Write(_AmountA);
    }

    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      var v = deserializer.ReadVersion(2);
      _FuncR = (VInt32)deserializer.ReadObject();
      _FuncG = (VInt32)deserializer.ReadObject();
      _FuncB = (VInt32)deserializer.ReadObject();
      _FuncA = (VInt32)deserializer.ReadObject();
      _AmountR = (VSingle)deserializer.ReadObject();
      _AmountG = (VSingle)deserializer.ReadObject();
      _AmountB = (VSingle)deserializer.ReadObject();
      _AmountA = (VSingle)deserializer.ReadObject();
    }

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      // Recomputes the cache only when the BGroup.D flag is set; other validation passes keep the
      // previous values. The base class is validated afterwards in every case.
      if ((groups & BGroup.D) != 0)
      {
        _DisplayName = null;
        myCf.CfR = FuncR;
        myCf.CfG = FuncG;
        myCf.CfB = FuncB;
        myCf.CfA = FuncA;
        // Percentages become factors, e.g. AmountG 50 gives OpG 0.5. UseOpacity is always on here,
        // unlike PgTexture, which enables it only when needed.
        myCf.OpR = AmountR/100f;
        myCf.OpG = AmountG/100f;
        myCf.OpB = AmountB/100f;
        myCf.OpA = AmountA/100f;
        myCf.UseOpacity = true;
        myCf.SeparateComponents = true;
      }
      base.Validate(renderer, device, ref groups);
    }

    protected override void GetComponentFunctions(ref ComponentFunctions cf)
    {
      // Only copies the cache filled by Validate, so edits made since the last Validate with the
      // BGroup.D flag are not reflected yet.
      cf.CfR = myCf.CfR;
      cf.CfG = myCf.CfG;
      cf.CfB = myCf.CfB;
      cf.CfA = myCf.CfA;
      cf.OpR = myCf.OpR;
      cf.OpG = myCf.OpG;
      cf.OpB = myCf.OpB;
      cf.OpA = myCf.OpA;
      cf.UseOpacity = true;
      cf.SeparateComponents = true;
    }

  }
}
