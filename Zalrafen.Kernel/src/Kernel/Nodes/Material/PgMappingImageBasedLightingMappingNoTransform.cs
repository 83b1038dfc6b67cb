#if !NOUSING
using System.Collections.Generic;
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
  public partial class PgMappingImageBasedLightingMappingNoTransform : PgMapping
  {
    public override string StaticName
    {
      get { return DN; }
    }

    public override string DisplayName
    {
      get
      {
        switch (UvSource)
        {
          case TexUvSourceIbl.ModelSpace:
            return PgMappingImageBasedLightingMappingNoTransform_DN_ModelSpace;
          case TexUvSourceIbl.WorldSpace:
            return PgMappingImageBasedLightingMappingNoTransform_DN_WorldSpace;
          case TexUvSourceIbl.CameraSpace:
            return PgMappingImageBasedLightingMappingNoTransform_DN_CameraSpace;
          case TexUvSourceIbl.WorldSpaceRefl:
            return PgMappingImageBasedLightingMappingNoTransform_DN_WorldSpaceRefl;
          case TexUvSourceIbl.CameraSpaceRefl:
            return PgMappingImageBasedLightingMappingNoTransform_DN_CameraSpaceRefl;
          default:
            return string.Format("{0}, {1}", DN, UvSource);
        }
      }
    }

    [VBindable]
    [DefaultValue(TexUvSourceIbl.ModelSpace)]
    [Sort(1, 1)]
    public virtual TexUvSourceIbl UvSource { get { return (TexUvSourceIbl)_UvSource.Value; } set { _UvSource.SetValue((int)value); } }

    protected override TexUvSource DefaultTexUvSource
    {
      get { return TexUvSource.IblModelSpace; }
    }

    public PgMappingImageBasedLightingMappingNoTransform(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    protected override void CreateMembers()
    {
      base.CreateMembers();
    }

    #region Serialization
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
    }
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);
    }
    #endregion

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      Transformation = null;
      groups |= BGroup.pg;
    }
  }

  #endregion

  #region PRESETS
  public partial class PgMappingImageBasedLightingMappingNoTransform : PgMapping
  {
    internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = (new PropertyGroupPreset[]
    {
      new PropertyGroupPreset<PgMappingImageBasedLightingMappingNoTransform> 	("Model Space",
      delegate (PgMappingImageBasedLightingMappingNoTransform pg)
      {
        pg.UvSource = TexUvSourceIbl.ModelSpace;
      }
      ),

      new PropertyGroupPreset<PgMappingImageBasedLightingMappingNoTransform> 	("World Space",
      delegate (PgMappingImageBasedLightingMappingNoTransform pg)
      {
        pg.UvSource = TexUvSourceIbl.WorldSpace;
      }
      ),

      new PropertyGroupPreset<PgMappingImageBasedLightingMappingNoTransform> 	("Camera Space",
      delegate (PgMappingImageBasedLightingMappingNoTransform pg)
      {
        pg.UvSource = TexUvSourceIbl.CameraSpace;
      }
      ),

      new PropertyGroupPreset<PgMappingImageBasedLightingMappingNoTransform> 	("World Space Reflection",
      delegate (PgMappingImageBasedLightingMappingNoTransform pg)
      {
        pg.UvSource = TexUvSourceIbl.WorldSpaceRefl;
      }
      ),

      new PropertyGroupPreset<PgMappingImageBasedLightingMappingNoTransform> 	("Camera Space Reflection",
      delegate (PgMappingImageBasedLightingMappingNoTransform pg)
      {
        pg.UvSource = TexUvSourceIbl.CameraSpaceRefl;
      }
      ),
    }
    );
  }
  #endregion
}
