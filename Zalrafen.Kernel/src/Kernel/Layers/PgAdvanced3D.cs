/*
 * Property group for the advanced 3D engine, with a light falloff switch and a frustum culling
 * toggle. The two presets differ only in LegacyFallOff, and the display name follows that flag.
 * FrustumCulling is a VBoolean created in CreateMembers, while LegacyFallOff is a plain field that
 * is written to the stream directly. Version 2 streams add the culling value after the falloff
 * flag, and version 1 streams get a default one on load. GetRenderRequirements turns the culling
 * toggle into the Clipping requirement.
 */
namespace Zalrafen.Kernel.Layers
{
  using IO;
  using System.Runtime.Serialization;
  using CModel;
  using Zalrafen.Kernel.Engine;

  #region Property group

  [MetaDataAttribute]
  public class PgAdvanced3D : Pg3DEngine
  {
    #region StaticMembers
    internal static string DISPLAYNAME_WITH_LEGACY = MetaData.PropertyGroups.PgAdvanced3D_DN_with_legacy_light;
    
    /// <summary>
    /// Preset with LegacyFallOff off, so DisplayName shows the plain DN name.
    /// </summary>
    internal static CModel.PropertyGroupPreset<Layers.PgAdvanced3D> PRESET_Linear = new CModel.PropertyGroupPreset<Layers.PgAdvanced3D>("Linear", delegate(Layers.PgAdvanced3D pg) 
                                               { 
                                                 pg.LegacyFallOff = false; 
                                               });
    
    /// <summary>
    /// Preset with LegacyFallOff on, which switches DisplayName to the legacy light label.
    /// </summary>
    internal static CModel.PropertyGroupPreset<Layers.PgAdvanced3D> PRESET_Legacy = new CModel.PropertyGroupPreset<Layers.PgAdvanced3D>("Legacy", delegate(Layers.PgAdvanced3D pg) 
                                               { 
                                                 pg.LegacyFallOff = true; 
                                               });
    
    /// <summary>
    /// Linear comes first and Legacy second in this list.
    /// </summary>
    internal static readonly System.Collections.Generic.IEnumerable<CModel.PropertyGroupPreset> PRESETS = new CModel.PropertyGroupPreset[]
    {
      PRESET_Linear,
      PRESET_Legacy,
    };
    #endregion

    #region Static

    public override string StaticName
    {
      get { return DN; }
    }

    public override string DisplayName
    {
      // With LegacyFallOff true the name becomes DISPLAYNAME_WITH_LEGACY; otherwise it is the same
      // as StaticName.
      get { return LegacyFallOff ? DISPLAYNAME_WITH_LEGACY : DN; }
    }

    /// <summary>
    /// A plain bool rather than a V value, so it lives outside BGroup.A and is saved by Serialize
    /// as a raw boolean.
    /// </summary>
    private bool legacyFallOff = false;

    public bool LegacyFallOff
    {
      get{return this.legacyFallOff;}
      set{this.legacyFallOff = value;}
    }

    #endregion

    #region Members
    protected VBoolean _FrustumCulling;
    #endregion

    #region Values

    /// <summary>
    /// if the scenes gets culled by camera
    /// <para>Default: false</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(false)]
    [Sort(12,1)]
    public bool FrustumCulling
    {
      get { return this._FrustumCulling.Value; }
      set { this._FrustumCulling.SetValue(value); }
    }
    #endregion

    #region Ctor
    public PgAdvanced3D(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }
    #endregion

    #region Create Members
    protected override void CreateMembers()
    {
      base.CreateMembers();
      // Starts with culling off, which matches the DefaultValue(false) on FrustumCulling.
      this._FrustumCulling = new VBoolean(BGroup.A, this.Component, false);
    }
    #endregion

    #region Serialize
    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      // Version 2 added the FrustumCulling object. Deserialize uses this number to tell whether
      // the object is in the stream.
      serializer.WriteVersion(2);
      // The write order (bool first, then the VBoolean) must match the read order in Deserialize.
      serializer.Write(this.legacyFallOff);
      serializer.Write(this._FrustumCulling);
    }
    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      // The version number the stream was written with, either 1 or 2.
      int version = deserializer.ReadVersion(2);
      this.legacyFallOff = deserializer.ReadBoolean();
      // A version 1 stream ends after the falloff flag, so a fresh VBoolean defaulting to false is
      // built in place of reading one.
      if (version >= 2)
        this._FrustumCulling = (VBoolean)deserializer.ReadObject();
      else
        this._FrustumCulling = new VBoolean(BGroup.A, this.Component, false);
    }
    #endregion

    #region GRR

    /// <summary>
    /// Example: with FrustumCulling true the result is None | Clipping; with it false the result
    /// stays None.
    /// </summary>
    public override RenderRequirements GetRenderRequirements()
    {
      var rv = RenderRequirements.None;

      if (this.FrustumCulling)
        rv |= RenderRequirements.Clipping;

      return rv;
    }
    #endregion
  }
  #endregion
}
