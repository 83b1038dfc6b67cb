#if !NOUSING
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using SlimDX;
using System.Drawing;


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
  public class PgCelShader : PgMaterialElement, IDynamicEdit, IDynamicIcon
  {
    public override string StaticName
    {
      get { return DN; }
    }

    public override string DisplayName
    {
      get { return ""; }
    }

    protected VGroupProperty<PgTextureSource> _Texture;
    [VBindable(VBindableSupport.None)]
    [Sort(10, 0)]
    [PropertyGroupOption(typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D),
    typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS),
    typeof(PgTextureAnimationLoader), typeof(PgTextureStripLoader),
    typeof(PgInternalTexture))]
    public PgTextureSource Texture { get { return _Texture.Value; } set { _Texture.SetValue(value); } }

    protected VBoolean _Specular;
    [DefaultValue(false)]
    [Sort(11, 0)]
    public bool Specular { get { return _Specular.Value; } set { _Specular.SetValue(value); } }

    public PgCelShader(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    #region Serialization
    CelFlagEnum oldCelFlags = default(CelFlagEnum);
    TextureHandle oldCelTex = default(TextureHandle);

    protected override void CreateMembers()
    {
      base.CreateMembers();

      _Texture = new VGroupProperty<PgTextureSource>(this, BGroup.A);
      _Texture.SelectPreset<PgTextureLoader>();
      _Specular = new VBoolean(BGroup.A, Component, false);
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Texture);
      serializer.Write(_Specular);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);

      _Texture = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
      _Specular = (VBoolean)deserializer.ReadObject();
    }
    #endregion

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      if (groups.HasFlag(BGroup.A))
        groups |= BGroup.pg;
    }

    public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      IDynamicIcon di = this.Texture;
      if (di == null)
        return null;

      return di.GetImage(classIconProvider, renderer);
    }

    public IMember DefaultEditMember
    {
      get
      {
        IDynamicEdit di = this.Texture;
        return di == null ? null : di.DefaultEditMember;
      }
    }

    public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
    {
      oldCelFlags = device.GfxState.CelFlags;
      oldCelTex = device.GfxState.CelTex;

      CelFlagEnum f = CelFlagEnum.CelOn;
      if (Specular)
        f |= CelFlagEnum.CelSpecular;

      device.GfxState.CelTex = Texture != null ? Texture.GetTextureHandle() : TextureHandle.Null;
      device.GfxState.CelFlags = f;
    }

    public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
    {
      device.GfxState.CelFlags = oldCelFlags;
      device.GfxState.CelTex = oldCelTex;
    }


    public static IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
    {
      new PropertyGroupPreset<PgCelShader> ("Cel", delegate(PgCelShader pg) 
                        {
                          if (pg.Texture is PgTextureLoader)
                            ((PgTextureLoader)pg.Texture).File = UriEx.FromAbsoluteUri("internal://Images/CelSteps.png");
                        }),
      new PropertyGroupPreset<PgCelShader> ("CelSpec", delegate(PgCelShader pg)
                        {
                          if (pg.Texture is PgTextureLoader)
                            ((PgTextureLoader)pg.Texture).File = UriEx.FromAbsoluteUri("internal://Images/CelSteps.png");
                          pg.Specular = true;
                        }),
    };

  }
  #endregion
}
