/*
 * An abstract generic layer hosts a scene port root of type PORT as its container root and adds
 * two settings, a default camera name and a switch that turns off layer culling. Concrete scene
 * and template layers build on it, and ScenePortContainerRoot is the root type used by the scene
 * layer. The constructor wraps both settings in VString and VBoolean values and builds a
 * CameraResolver over the camera value. During validation that resolver runs first, then the
 * culling setting is copied into a cached flag and the abs nodes are invalidated. Each serialized
 * level writes a version tag before its data, and reading is gated on versions stored in the
 * deserializer's late data.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Remoting4;

namespace Zalrafen.Kernel.Layers
{
  //==================---=========================================================
  [MetaData]
  public abstract class Layer2DScenePortBase<PORT> : BaseLayerContainer<PORT>, Zalrafen.Kernel.CModel.IValueGenerator, IDoNotCount
       where PORT : Sys.ScenePortBase, IVContainerRoot
  {
    #region Main Code

    PORT scenePort;
    CameraResolver camResolver;

    //-----------------------------------------
    protected override BGroup InputGroups
    {
      get
      {
        // Adds BGroup.C and BGroup.Z to the inherited input groups; ValidateComponent2 tests these
        // two flags to decide which abs node groups to invalidate.
        return base.InputGroups
             | BGroup.C
             | BGroup.Z;
      }
    }

    //-----------------------------------------
    internal override bool IsSupportedBlendMode(LayerBlending.BlendModes flag)
    {
      return true;
    }

    //-----------------------------------------
    public override bool CanNavigateToContent
    {
      get { return true; }
    }

    //---------------------------------------
    public override bool ShowHE
    {
      get
      {
        return false;
      }
    }

    //---------------------------------------
    public CameraInfo DefaultCameraOverride
    {
      get
      {
        // Returns null while no resolver exists; ScenePortContainerRoot forwards this value as its
        // own DefaultCameraOverride.
        return camResolver?.GetCameraInfo();
      }
    }

    protected VString _DefaultCamera;
    protected VBoolean _DisableLayerCulling;
    /// <summary>
    /// Cached copy of the culling setting; it stays null until ValidateComponent2 first runs with
    /// BGroup.C set.
    /// </summary>
    protected bool? layerCullingDisabled = null;


    //---------------------------------------
    [Category("3D")]
    [DefaultValue("(default)")]
    [Editor("Zalrafen.Designer.Wizards.LayerCameraEditor, Zalrafen.Designer", typeof(UITypeEditor))]
    [Sort(1)]
    public string DefaultCamera
    {
      get { return _DefaultCamera.Value; }
      set { _DefaultCamera.SetValue(value); }
    }

    [Category("3D")]
    [DefaultValue(false)]
    [Sort(2)]
    public bool DisableLayerCulling
    {
      get { return _DisableLayerCulling.Value; }
      set { _DisableLayerCulling.SetValue(value); }
    }

    //---------------------------------------
    public override bool IsLayerCullingDisabled
    {
      get
      {
        // Reads the cached flag, not the property, so a change to DisableLayerCulling takes effect
        // only after the next validation with BGroup.C; before the first such validation this
        // reports false.
        return layerCullingDisabled ?? false;
      }
    }

    //---------------------------------------
    // Ctors

    public Layer2DScenePortBase(VSite site, string name)
      : base(site, name)
    {
      // The cast yields null when Root is not a PORT.
      scenePort = Root as PORT;

      _DefaultCamera = new VString(BGroup.C, this, "(default)") { Favored = true };
      _DisableLayerCulling = new VBoolean(BGroup.C, this, false) { Favored = true };

      // The resolver is bound to this VString instance, so any code that replaces _DefaultCamera
      // must also rebuild the resolver, as OnDeserialization does.
      camResolver = new CameraResolver(_DefaultCamera, null);

      __RefreshProperties();
    }

    //---------------------------------------
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      // The resolver may add flags to groups through the ref argument, so it runs before the flag
      // tests below.
      camResolver.Validate(true, ref groups);

      if ((groups & BGroup.C) != 0)
      {
        // Comparing the nullable cache with the value also covers the first run: null != false is
        // true, so the cache becomes false and the Blocking group is invalidated once.
        if (layerCullingDisabled != _DisableLayerCulling.Value)
        {
          layerCullingDisabled = _DisableLayerCulling.Value;
          // Culling affects blocking, so only the Blocking group of the abs nodes is invalidated,
          // and only on an actual change.
          absNodes?.Invalidate(AbsGroup.Blocking);
        }
      }

      if (groups.HasFlag(BGroup.Z))
      {
        // A changed camera and a camera reset to the default both need the view and
        // projection invalidation.
        if (absNodes != null)
        {
          // the camera might have been reset -> invalidate
          absNodes.Invalidate(AbsGroup.View | AbsGroup.Projection | AbsGroup.Camera);
        }
      }

      return base.ValidateComponent2(renderer, device, groups);
    }


    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);

      // A null camera value after loading means Deserialize took the branch for a container
      // version below 2, which sets only the culling value.
      if (_DefaultCamera == null)
      {
        // Layers from earlier versions didn't have this property
        _DefaultCamera = new VString(BGroup.C, this, "(default)") { Favored = true };
        __RefreshProperties();
      }
      // The resolver is recreated unconditionally because Deserialize replaces _DefaultCamera with
      // the instance it reads, and the resolver must observe that instance.
      camResolver = new CameraResolver(_DefaultCamera, null);
    }

    //---------------------------------------
    protected override AbsNodeBase CreateAbsNode()
    {
      // Layers of this type use PortLayerABS, which lets the resolver take part in abs node
      // validation.
      return new PortLayerABS(this);
    }

    public class PortLayerABS : BaseLayer.ABS, IAbsCamera
    {
      Layer2DScenePortBase<PORT> portLayer;

      public PortLayerABS(Layer2DScenePortBase<PORT> portLayer) : base(portLayer)
      {
        this.portLayer = portLayer;
      }

      protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
      {
        if (!manualBlocked)
        {
          // The camera path is resolved only when validation is not manually blocked and the
          // InactiveCamera group is invalid, and it happens before base.Validate2 runs.
          if ((InvalidGroups & AbsGroup.InactiveCamera) != 0)
          {
            portLayer.camResolver.ValidatePathToCamera(renderer, device, this);
          }
        }

        base.Validate2(renderer, device, manualBlocked);
      }

      public bool isUnitPixels
      {
        get
        {
          return false;
        }
      }
    }

    //---------------------------------------
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      // Version 2 is the version that added the culling value, and Deserialize reads the values in
      // the same order: tag, camera, culling.
      serializer.WriteVersion(2, Zalrafen6.V6_02, "Port Layers");
      serializer.Write(_DefaultCamera);
      serializer.Write(_DisableLayerCulling);
    }
    
    //---------------------------------------
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      // Streams whose container version is missing or below 2 carry none of this class's data, so
      // nothing is read and only defaults are created.
      if (deserializer.TryGetLateData(this, "BaseLayerContainerVersion", out byte bclcVersion) &&
        bclcVersion >= 2)
      {
        // The version is stored again under the same key, and SceneLayer and TemplateLayer look it
        // up after base.Deserialize returns to decide whether to read their own tag.
        deserializer.AddLateData(this, "BaseLayerContainerVersion", bclcVersion);

        byte version = deserializer.ReadVersion(2);
        _DefaultCamera = (VString)deserializer.ReadObject();
        // A version 1 stream holds the camera but not the culling value, so the culling value is
        // given the same default the constructor uses.
        if (version >= 2)
        {
          _DisableLayerCulling = (VBoolean)deserializer.ReadObject();
        }
        else
        {
          _DisableLayerCulling = new VBoolean(BGroup.C, this, false) { Favored = true };
        }
      }
      else
      {
        _DisableLayerCulling = new VBoolean(BGroup.C, this, false) { Favored = true };
      }
    }

    //---------------------------------------
    protected override void Dispose(bool disposing)
    {
      // The resolver is disposed before the base layer so it is released while the layer's state
      // is still intact.
      camResolver?.Dispose();
      base.Dispose(disposing);
    }

    #endregion
  }

  //==================---=========================================================
  [CustomVerbs(@"Zalrafen.Designer.Wizards.ScenePortCV, Zalrafen.Designer", typeof(Zalrafen.Kernel.CModel.ICustomVerbs))]
  [MetaData]
  public class SceneLayer
    : Layer2DScenePortBase<ScenePortContainerRoot>
  {
    /// <summary>
    /// Fallback description used when there is no root or no scene.
    /// </summary>
    private static string _Description = global::SR.Layer_Scene_Layer;

    //---------------------------------------
    public override string Description
    {
      get
      {
        if (root == null)
        {
          return _Description;
        }

        // With a scene set, the description is the scene URI converted to an invariant string and
        // extended with the root's ordinal; otherwise the fixed description is extended in the
        // same way.
        return Zalrafen.Kernel.Sys.ScenePortBase.ExtendWithOrdinal(
          root.Scene != null
            ? UriExTypeConverter.Singleton.ConvertToInvariantString(root.Scene)
            : _Description
          , root.Ordinal);
      }
    }

    //---------------------------------------
    public override CModel.IMember DefaultEditMember
    {
      get
      {
        if (root == null || root.SceneProperty == null)
          return null;

        // The layer edits the exposed member of the root's Scene property, which the constructor
        // exposes.
        return root.SceneProperty.Exposing;
      }
    }
    
    //---------------------------------------
    public SceneLayer(VSite site, string name) : base(site, name)
    {
      // The root's Scene property is exposed on the layer under the name Scene, so it can be set
      // from the layer itself.
      foreach (VPropertyDescriptor d in Root.Properties)
      {
        if (d.Name == "Scene")
        {
          d.VProperty.Expose(d.Name, "Scene");
        }
      }

      // New scene layers start with PassThrough blending; every blend mode is accepted by
      // IsSupportedBlendMode.
      _Blending.Value.Mode = LayerBlending.BlendModes.PassThrough;
    }

    //---------------------------------------
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
    }
    
    //---------------------------------------
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      if (
        deserializer.TryGetLateData(this, "BaseLayerContainerVersion", out byte bclcVersion) &&
        bclcVersion >= 2)
      {
        // The version tag is read only for container version 2 or higher, matching the point at
        // which these layers began writing their own tag.
        byte version = deserializer.ReadVersion(1);
      }
    }
  }

  //========================---=================================================
  [MetaData]
  public class ScenePortContainerRoot : Sys.ScenePort, IVContainerRoot, IUriLoader
  {

    public override CameraInfo DefaultCameraOverride
    {
      get
      {
        // The camera override comes from the parent layer's DefaultCamera setting, and it is null
        // when the parent is not a scene layer.
        return(Parent as Layer2DScenePortBase<ScenePortContainerRoot>)?.DefaultCameraOverride;
      }
    }

    //-----------------------------------
    public override Zalrafen.Remoting4.PortFlags PortFlags
    {
      get
      {
        // The Embedded flag is added to whatever flags the base port reports.
        return base.PortFlags | Zalrafen.Remoting4.PortFlags.Embedded;
      }
    }

    //-----------------------------------
    [Browsable(false)]
    public override bool Inactive
    {
      set
      {
        // The assigned value is ignored and the root is set active; together with the hidden
        // _Inactive property, this keeps an embedded root from being deactivated.
        base.Inactive = false;
      }
    }

    //-----------------------------------
    public override string Name
    {
      get
      {
        if (Parent == null)
        {
          return null;
        }

        // The root takes its name from the layer that hosts it; the setter below discards
        // assignments, and CanChangeName reports false.
        return Parent.Name;
      }
      set
      {
      }
    }

    //-----------------------------------
    public override bool CanChangeName
    {
      get
      {
        return false;
      }
    }

    //-----------------------------------
    bool IVContainerRoot.CanSelect
    {
      get
      {
        return true;
      }
    }

    //-----------------------------------
    ILinkList IVContainerRoot.Out
    {
      get
      {
        return null;
      }
    }

    //-----------------------------------
    protected override Sys.AbsNodeConnectBase.ConnectModes ConnectionMode
    {
      get
      {
        return Sys.AbsNodeConnectBase.ConnectModes.CompositedScene;
      }
    }

    //-----------------------------------
    IVComponent[] IVContainerRoot.ForcedTreeSelection
    {
      get
      {
        // Selecting this root in the tree selects the root component itself.
        return new IVComponent[] { this };
      }
    }

    //-----------------------------------
    internal ScenePortContainerRoot(VSite site)
      : base(site, "Scene Port")
    {
      _Inactive.Hidden = true;
    }

    //---------------------------------------
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
    }

    //---------------------------------------
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      // The tag written by Serialize is read only when the scene port data version is 3 or higher.
      if (deserializer.TryGetLateData(this, "ScenePortVersion", out byte version) && version >= 3)
      {
        byte blaVersion = deserializer.ReadVersion(1);
      }
      // _Inactive is hidden again after loading, as in the constructor, so loaded roots also keep
      // it out of view.
      _Inactive.Hidden = true;
    }

    //---------------------------------------
    Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
    {
      return base.GetURIsInternal(uriManager, context);
    }
  }

  //==================---=========================================================
  [CustomVerbs(@"Zalrafen.Designer.Wizards.TemplateLayerCV, Zalrafen.Designer", typeof(Zalrafen.Kernel.CModel.ICustomVerbs))]
  [CustomVerbs(@"Zalrafen.Designer.Wizards.ScenePortCV, Zalrafen.Designer", typeof(Zalrafen.Kernel.CModel.ICustomVerbs))]
  [MetaData]
  public class TemplateLayer
    : Layer2DScenePortBase<TemplatePortContainerRoot>
  {
    private static string _Description = global::SR.Layer_Template_layer;

    //---------------------------------------
    public override string Description
    {
      get
      {
        // The fixed template description is extended with the root's ordinal, with no check for a
        // missing root.
        return Zalrafen.Kernel.Sys.ScenePortBase.ExtendWithOrdinal(_Description, root.Ordinal);
      }
    }

    //---------------------------------------
    public TemplateLayer(VSite site, string name) : base(site, name)
    {
      // The root's Data property is exposed on the layer under the name Template.
      foreach (VPropertyDescriptor d in Root.Properties)
      {
        if (d.Name == "Data")
        {
          d.VProperty.Expose(d.Name, "Template");
        }
      }

      foreach (VMethod d in Root.Methods)
      {
        // Only the Cue and Take methods of the root are exposed on the layer.
        if (d.Name == "Cue" || d.Name == "Take")
        {
          d.ExposeAs(d.Name, true);
        }
      }

      _Blending.Value.Mode = LayerBlending.BlendModes.PassThrough;
    }

    //---------------------------------------
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
    }
    
    //---------------------------------------
    protected override void Deserialize(IDeserializer serializer, StreamingContext context)
    {
      base.Deserialize(serializer, context);
      if (
        serializer.TryGetLateData(this, "BaseLayerContainerVersion", out byte bclcVersion) &&
        bclcVersion >= 2)
      {
        byte version = serializer.ReadVersion(1);
      }
    }
  }
}
