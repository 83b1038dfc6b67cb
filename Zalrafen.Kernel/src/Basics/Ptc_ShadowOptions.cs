/*
 * Two material option groups that apply per-material shadow settings to the device's graphics
 * state while a node renders. The editable values live in V* members created in CreateMembers, and
 * Serialize and Deserialize stream them in a fixed order. When group A is flagged, Validate copies
 * them into plain fields. Setup saves the prior device.GfxState and pushes those fields into it,
 * and Restore writes the saved state back. The derived class adds diffuse, specular and ambient
 * fade factors and chains each step to the base, so Setup and Restore must be called as a matched
 * pair.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
  /// <summary>
  /// Material option for shadow casting, shadow receiving, the simple caster shader and
  /// shadow-to-alpha, with all members in change group A.
  /// </summary>
  [MetaData]
  public class PgShadowOptions
    : PgMaterialOption
  {
    protected VBoolean _Cast;
    protected VBoolean _Receive;
    protected VBoolean _SimpleCasterShader;
    protected VSingle _ShadowToAlpha;

    public override string StaticName { get { return DN; } }
    public override string DisplayName { get { return ""; } }

    public PgShadowOptions(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    [Sort(9, 1)]
    [VCategory("ShadowOptions")]
    [DefaultValue(true)]
    public bool Cast { get { return _Cast.Value; } set { _Cast.SetValue(value); } }

    [Sort(10, 1)]
    [VCategory("ShadowOptions")]
    [DefaultValue(true)]
    public bool Receive { get { return _Receive.Value; } set { _Receive.SetValue(value); } }

    [Sort(11, 1)]
    [VCategory("ShadowOptions")]
    [DefaultValue(true)]
    public bool SimpleCasterShader { get { return _SimpleCasterShader.Value; } set { _SimpleCasterShader.SetValue(value); } }

    /// <summary>
    /// Edited as a percentage from 0 to 100 in steps of 0.2; Validate scales it to a factor from 0
    /// to 1.
    /// </summary>
    [Sort(12, 1)]
    [VCategory("ShadowOptions")]
    [DefaultValue(0.0f)]
    [MinMax(0.0f, 100f, 0.2f)]
    [Percentage]
    public float ShadowToAlpha { get { return _ShadowToAlpha.Value; } set { _ShadowToAlpha.SetValue(value); } }


    /// <summary>
    /// Each backing member is tagged with group A so that Validate refreshes its snapshot; the
    /// constructor defaults match the DefaultValue attributes.
    /// </summary>
    protected override void CreateMembers()
    {
      base.CreateMembers();

      _Cast = new VBoolean(BGroup.A, Component, true) { Favored = true };
      _Receive = new VBoolean(BGroup.A, Component, true) { Favored = true };
      _SimpleCasterShader = new VBoolean(BGroup.A, Component, true) { Favored = true };
      _ShadowToAlpha = new VSingle(BGroup.A, Component, 0.0f) { Favored = true };
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Deserialize uses the stored version to supply defaults for fields that older streams lack,
      // so a new field needs a higher version and a matching default branch there.
      serializer.WriteVersion(3, Zalrafen6.V6_02, "cast shadow option");

      // The write order must match the read order in Deserialize.
      serializer.Write(_Cast);
      serializer.Write(_Receive);
      serializer.Write(_SimpleCasterShader);
      serializer.Write(_ShadowToAlpha);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      var version = deserializer.ReadVersion(3);
      
      // Cast only exists from version 3 on, and older streams start directly with Receive, so a
      // default casting member is created instead.
      if (version >= 3)
        _Cast = (VBoolean) deserializer.ReadObject();
      else
        _Cast = new VBoolean(BGroup.A, Component, true) { Favored = true };

      _Receive = (VBoolean) deserializer.ReadObject();
      _SimpleCasterShader = (VBoolean) deserializer.ReadObject();

      // Version 1 streams end before ShadowToAlpha, which then falls back to 0.
      if (version >= 2)
        _ShadowToAlpha = (VSingle) deserializer.ReadObject();
      else
        _ShadowToAlpha = new VSingle(BGroup.A, Component, 0.0f) { Favored = true };
    }

    #region Group A

    /// <summary>
    /// Snapshot of the option values taken by Validate, which Setup reads each time the material is
    /// applied.
    /// </summary>
    private bool paraSimple;
    private bool paraReceive;
    private bool paraCast;
    private float shadowAlpha;
    private bool globalShadowFade;

    /// <summary>
    /// Refreshes the cache only when group A is among the flagged groups; otherwise Setup keeps
    /// using the last snapshot.
    /// </summary>
    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      if ((groups & BGroup.A) != 0)
      {
        paraSimple = SimpleCasterShader;
        paraReceive = Receive;
        paraCast = Cast;
        // Converts the percentage to a factor, so 50 becomes 0.5.
        shadowAlpha = ShadowToAlpha / 100.0f;
        // Fade stays on while the value is dynamic, even if it currently reads 0.
        globalShadowFade = (ShadowToAlpha != 0.0f || _ShadowToAlpha.IsDynamic);
      }
    }

    #endregion

    /// <summary>
    /// Device state saved by Setup for Restore; there is one set per instance, so a second Setup
    /// before Restore overwrites it.
    /// </summary>
    private bool OldSimpleCaster;
    private bool OldReceiver;
    private bool OldGlobalShadowFade;
    private float OldMtrlShadowAlpha;
    private ReplayFilter OldFilterValue;

    public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
    {
      // Every field this method changes is saved before any of them is touched.
      OldSimpleCaster  = device.GfxState.SimpleShadowCasterShader;
      OldReceiver = device.GfxState.ReceiveShadows;
      OldGlobalShadowFade = device.GfxState.GlobalShadowFade;
      OldMtrlShadowAlpha = device.GfxState.MtrlShadowAlpha;
      OldFilterValue = device.GfxState.ReplayFilterValue;


      device.GfxState.SimpleShadowCasterShader = paraSimple;
      device.GfxState.ReceiveShadows = paraReceive;
      // Combined with OR, so a fade already enabled in the current state stays on.
      device.GfxState.GlobalShadowFade = OldGlobalShadowFade || globalShadowFade;
      // Multiplies rather than replaces: an inherited alpha of 0.8 with ShadowToAlpha at 50 gives
      // 0.4, and at 0 the result is 0.
      device.GfxState.MtrlShadowAlpha = OldMtrlShadowAlpha*shadowAlpha;

      // Sets or clears only the CastShadow bit, leaving the other replay filter bits as they were.
      if (paraCast)
        device.GfxState.ReplayFilterValue |= ReplayFilter.CastShadow;
      else
        device.GfxState.ReplayFilterValue &= ~ReplayFilter.CastShadow;
    }

    /// <summary>
    /// Puts back the values saved by the last Setup, including the whole replay filter value.
    /// </summary>
    public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
    {
      device.GfxState.SimpleShadowCasterShader = OldSimpleCaster;
      device.GfxState.ReceiveShadows = OldReceiver;
      device.GfxState.GlobalShadowFade = OldGlobalShadowFade;
      device.GfxState.MtrlShadowAlpha = OldMtrlShadowAlpha;
      device.GfxState.ReplayFilterValue = OldFilterValue;
    }
  }

  /// <summary>
  /// Adds diffuse, specular and ambient fade factors that are written to the device's material
  /// shadow state.
  /// </summary>
  [MetaData]
  public class PgShadowOptionsWithFade
   : PgShadowOptions
  {
    protected VSingle _FadeDiffuse;
    protected VSingle _FadeSpecular;
    protected VSingle _FadeAmbient;

    public override string StaticName { get { return Zalrafen.Kernel.MetaData.PropertyGroups.PgShadowOptionsWithFade_DN2; } }

    public override string DisplayName { get { return ""; } }
    
    public PgShadowOptionsWithFade(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    [Sort(20, 2)]
    [VCategory("Fade")]
    [DefaultValue(1.0f)]
    [MinMax(0.0f, 1.0f, 0.002f)]
    public float FadeDiffuse { get { return _FadeDiffuse.Value; } set { _FadeDiffuse.SetValue(value); } }

    [Sort(21, 2)]
    [VCategory("Fade")]
    [DefaultValue(1.0f)]
    [MinMax(0.0f, 1.0f, 0.002f)]
    public float FadeSpecular { get { return _FadeSpecular.Value; } set { _FadeSpecular.SetValue(value); } }

    [Sort(22, 2)]
    [VCategory("Fade")]
    [DefaultValue(1.0f)]
    [MinMax(0.0f, 1.0f, 0.002f)]
    public float FadeAmbient { get { return _FadeAmbient.Value; } set { _FadeAmbient.SetValue(value); } }


    /// <summary>
    /// Base members are created first; the three fade factors default to 1.
    /// </summary>
    protected override void CreateMembers()
    {
      base.CreateMembers();

      _FadeDiffuse = new VSingle(BGroup.A, Component, 1.0f) { Favored = true };
      _FadeSpecular = new VSingle(BGroup.A, Component, 1.0f) { Favored = true };
      _FadeAmbient = new VSingle(BGroup.A, Component, 1.0f) { Favored = true };
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Written after the base block with its own version number, so the derived fields follow the
      // base fields in the stream.
      serializer.WriteVersion(1);

      serializer.Write(_FadeDiffuse);
      serializer.Write(_FadeSpecular);
      serializer.Write(_FadeAmbient);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      // Only version 1 is handled here, so all three factors are read unconditionally.
      var version = deserializer.ReadVersion(1);

      _FadeDiffuse = (VSingle)deserializer.ReadObject();
      _FadeSpecular = (VSingle)deserializer.ReadObject();
      _FadeAmbient = (VSingle)deserializer.ReadObject();
    }

    #region Group A
    private float paraFadeDiffuse;
    private float paraFadeSpecular;
    private float paraFadeAmbient;

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      // Runs the base first, so its group A snapshot is refreshed in the same pass.
      base.Validate(renderer, device, ref groups);

      if ((groups & BGroup.A) != 0)
      {
        paraFadeDiffuse = FadeDiffuse;
        paraFadeSpecular = FadeSpecular;
        paraFadeAmbient = FadeAmbient;
      }
    }
    #endregion

    private float oldFadeDiffuse;
    private float oldFadeSpecular;
    private float oldFadeAmbient;
    private bool oldGlobalShadowFade;
    public override void Setup(VRenderer renderer,
      VDevice device,
      VRenderContext context,
      AbsNodeBase absNode,
      MaterialContext mtrl)
    {
      // Because base Setup runs first, oldGlobalShadowFade records the value the base already
      // changed; base Restore later brings back the original.
      base.Setup(renderer, device, context, absNode, mtrl);

      oldFadeDiffuse = device.GfxState.MtrlShadowDiffuse;
      oldFadeSpecular = device.GfxState.MtrlShadowSpecular;
      oldFadeAmbient = device.GfxState.MtrlShadowAmbient;
      oldGlobalShadowFade = device.GfxState.GlobalShadowFade;

      device.GfxState.MtrlShadowDiffuse = paraFadeDiffuse;
      device.GfxState.MtrlShadowSpecular = paraFadeSpecular;
      device.GfxState.MtrlShadowAmbient = paraFadeAmbient;
      // Forced on regardless of the fade factor values.
      device.GfxState.GlobalShadowFade = true;
    }

    public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
    {
      device.GfxState.MtrlShadowDiffuse = oldFadeDiffuse;
      device.GfxState.MtrlShadowSpecular = oldFadeSpecular;
      device.GfxState.MtrlShadowAmbient = oldFadeAmbient;
      device.GfxState.GlobalShadowFade = oldGlobalShadowFade;

      // Undoes the changes in reverse order of Setup: this layer first, then the base restores its
      // own saved state.
      base.Restore(renderer, device, context, absNode);
    }
  }
}
