#if !NOUSING
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;
using SlimDX;



using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using static Zalrafen.Kernel.MetaData.PropertyGroups;
using Zalrafen.Kernel.Sys;

using System.ComponentModel.Design;

#endif

namespace Zalrafen.Kernel.Nodes.Material
{
  [MetaData]
  #region Main Class
  public class PgMappingProjection : PgMapping
  {
    private CameraResolver camResolver;
    protected VString _Camera;
    private CameraInfo cameraInfo;

    public override string StaticName
    {
      get { return DN; }
    }

    public override string DisplayName
    {
      get { return DN; }
    }

    protected override TexUvSource DefaultTexUvSource
    {
      get { return TexUvSource.Projection; }
    }

    [Category("3D")]
    [DefaultValue("")]
    [Editor("Zalrafen.Designer.Wizards.LayerCameraEditor, Zalrafen.Designer", typeof(UITypeEditor))]
    [Sort(1, 0)]
    public string Camera { get { return _Camera.Value; } set { _Camera.SetValue(value); } }

    public PgMappingProjection(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    #region Serialization

    protected override void Dispose(bool disposing)
    {
      camResolver.Dispose();
      base.Dispose(disposing);
    }


    protected override void CreateMembers()
    {
      base.CreateMembers();

      _Camera = new VString(BGroup.C, Component, "") { Favored = true, };
      camResolver = new CameraResolver(_Camera, camResolver_UpdateAction);
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Camera);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);
      _Camera = (VString)deserializer.ReadObject();
    }

    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);
      _Camera.SetBGroup(BGroup.C);
      camResolver = new CameraResolver(_Camera, camResolver_UpdateAction);
    }
    #endregion

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      if (groups.HasFlag(BGroup.C))
        camResolver.Validate(IsEnabled, ref groups);

      if ((groups & (BGroup.A | BGroup.C)) != 0)
        groups |= BGroup.pg;
    }


    protected override void OnEnabledChanged()
    {
      _Camera.Invalidate();
      base.OnEnabledChanged();
    }

    private void camResolver_UpdateAction(CameraResolver camResolver, CameraResolverFlags flags)
    {
      Invalidate(BGroup.A);
    }

    public override Matrix? Transformation
    {
      get
      {
        cameraInfo = camResolver.GetCameraInfo();
        if (cameraInfo == null)  // no valid camera found
          return Matrix.Identity;

        return Matrix.Multiply(cameraInfo.GetView(0), cameraInfo.GetProjection(0));
      }
    }

    public Matrix? LateUpdate()
    {
      if (cameraInfo == null)  // no valid camera found
        return Matrix.Identity;

      return Matrix.Multiply(cameraInfo.GetView(0), cameraInfo.GetProjection(0));
    }
  }

  #endregion
}
