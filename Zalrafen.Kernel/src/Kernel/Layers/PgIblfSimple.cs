/*
 * Settings group for a simple lens flare filter. It covers overall strength, a debug view,
 * downsampling, blur, the highlight threshold, chromatic distortion, and the vignette, ghost,
 * halo, starburst and lens-dirt parameters. Each setting lives in a V value or a texture-source
 * slot created under BGroup.A in CreateMembers. Serialize and Deserialize move them through the
 * stream in one fixed order. Validate copies the current values into private p-fields when
 * BGroup.A is flagged, turning percentages into fractions. MakeTexture turns a texture source into
 * a builder texture pointer, giving IntPtr.Zero when there is nothing usable.
 */
namespace Zalrafen.Kernel.Layers
{
  using Zalrafen.Kernel.CModel;
  using Zalrafen.Kernel.Engine;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.IO;
  using Zalrafen.Kernel.Nodes.Material;

  [MetaDataAttribute]
  public class PgIblfSimple : PgIblf
  {
    /// <summary>
    /// Each value is the downsample factor itself, so Off is 1 (no reduction). Validate casts it to
    /// int, which gives pDownsample 1, 2, 4 or 8.
    /// </summary>
    public enum DownsampleEnum
    {
      Off = 1,
      X2 = 2,
      X4 = 4,
      X8 = 8,
    }

    /// <summary>
    /// Stored as an int in _Debug. Off (0) is the default set in CreateMembers.
    /// </summary>
    public enum DebugEnum
    {
      Off = 0,
      Mask = 1,
      Vignette = 2,
      NoBackground = 3,
    }

    #region StaticMembers
    
    /// <summary>
    /// Default points the three texture slots at the built-in ghost color, star and dirt loader
    /// presets. Clean passes null with MigrationData.None for each slot.
    /// </summary>
    internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
    {
      new PropertyGroupPreset<PgIblfSimple>("Default", delegate(PgIblfSimple pg)
                                         {
                                           // Each call picks a PgTextureLoader preset for its
                                           // slot: ghost colors, starburst and dirt.
                                           pg._GhostColors.SelectPreset<PgTextureLoader>(PgTextureLoader.PRESET_LensGhostColor);
                                           pg._StarTexture.SelectPreset<PgTextureLoader>(PgTextureLoader.PRESET_LensStar);
                                           pg._DirtTexture.SelectPreset<PgTextureLoader>(PgTextureLoader.PRESET_LensDirt);
                                         }),
      new PropertyGroupPreset<PgIblfSimple>("Clean", delegate(PgIblfSimple pg)
                                         {
                                           // Uses the same three slots as Default, but with null
                                           // in place of a preset and no migration data.
                                           pg._GhostColors.SelectPreset(null, null, MigrationData.None);
                                           pg._StarTexture.SelectPreset(null, null, MigrationData.None);
                                           pg._DirtTexture.SelectPreset(null, null, MigrationData.None);
                                         }),
    };
    #endregion

    #region Static

    public override string StaticName
    {
      get { return DN; }
    }

    public override string DisplayName
    {
      get { return DN; }
    }

    #endregion

    #region Members
    #region Def
    /// <summary>
    /// Every V value here is built in CreateMembers under BGroup.A, the flag Validate checks.
    /// Deserialize replaces each one with the object read from the stream.
    /// </summary>
    protected VSingle _Amount;
    
    /// <summary>
    /// Holds a DebugEnum as its int value; the Debug property casts both ways.
    /// </summary>
    protected VInt32 _Debug;
    
    /// <summary>
    /// Holds the DownsampleEnum value as an int factor; the default 4 is X4.
    /// </summary>
    protected VInt32 _Downsample;
    
    protected VSingle _Blur;
    
    protected VSingle _Threshold;
    
    protected VSingle _ChromaDistortion;
    
    protected VSingle _VignetteDiameter;
    
    protected VSingle _VignetteFalloff;
    
    protected VSingle _VignetteBorder;
    
    protected VSingle _GhostAmount;
    
    protected VInt32 _GhostCount;
    
    protected VSingle _GhostDispersal;
    
    /// <summary>
    /// Texture-source slot owned by this group. It is filled by the presets or by the GhostColors
    /// setter.
    /// </summary>
    protected VGroupProperty<PgTextureSource> _GhostColors;
    
    protected VSingle _HaloAmount;
    
    protected VSingle _HaloSize;
    
    protected VGroupProperty<PgTextureSource> _StarTexture;
    
    protected VSingle _StarAmount;
    
    protected VSingle _StarSize;
    
    protected VSingle _StarRotation;
    
    protected VGroupProperty<PgTextureSource> _DirtTexture;
    
    protected VSingle _DirtAmount;
    #endregion
    #endregion

    #region Values

    /// <summary>
    /// A percentage: Validate divides by 100, so the default 100 becomes pAmount = 1.0.
    /// </summary>
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 1f)]
    [Percentage]
    [Sort(10,1)]
    public float Amount
    {
      get { return this._Amount.Value; }
      set { this._Amount.SetValue(value); }
    }

    [System.ComponentModel.DefaultValue(0)]
    [Sort(11,1)]
    public DebugEnum Debug
    {
      get { return (DebugEnum)this._Debug.Value; }
      set { this._Debug.SetValue((int)value); }
    }

    /// <summary>
    /// The default 4 maps to DownsampleEnum.X4.
    /// </summary>
    [System.ComponentModel.DefaultValue(4)]
    [Sort(12,1)]
    public DownsampleEnum Downsample
    {
      get { return (DownsampleEnum)this._Downsample.Value; }
      set { this._Downsample.SetValue((int)value); }
    }

    /// <summary>
    /// Limited to 0–5 percent. Validate divides by 100, so the default 2 becomes pBlur = 0.02.
    /// </summary>
    [System.ComponentModel.DefaultValue(2f)]
    [MinMax(0f, 5f, 0.1f)]
    [Percentage]
    [Sort(13,1)]
    public float Blur
    {
      get { return this._Blur.Value; }
      set { this._Blur.SetValue(value); }
    }

    /// <summary>
    /// HDR threshold to extract bright highlights
    /// <para>Default: 0.5</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(0.5f)]
    [MinMax(0f, float.MaxValue, 0.01f)]
    [Sort(14,1)]
    public float Threshold
    {
      get { return this._Threshold.Value; }
      set { this._Threshold.SetValue(value); }
    }

    /// <summary>
    /// Lens distortion amount: 0 is neutral
    /// <para>Default: 1</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(1f)]
    [MinMax(-100f, 100f, 0.1f)]
    [Percentage]
    [Sort(15,1)]
    public float ChromaDistortion
    {
      get { return this._ChromaDistortion.Value; }
      set { this._ChromaDistortion.SetValue(value); }
    }

    /// <summary>
    /// outer diameter of the vignette in percent (100% is edge of screen)
    /// <para>Default: 200</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(200f)]
    [MinMax(0f, float.MaxValue, 1f)]
    [Percentage]
    [Sort(21,2)]
    public float VignetteDiameter
    {
      get { return this._VignetteDiameter.Value; }
      set { this._VignetteDiameter.SetValue(value); }
    }

    /// <summary>
    /// HDR darkening falloff from vignette border to center
    /// <para>Default: 1.5</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(1.5f)]
    [MinMax(0f, float.MaxValue, 0.02f)]
    [Sort(22,2)]
    public float VignetteFalloff
    {
      get { return this._VignetteFalloff.Value; }
      set { this._VignetteFalloff.SetValue(value); }
    }

    /// <summary>
    /// vignette border distance from the actual vignette start
    /// <para>Default: 5</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(5f)]
    [MinMax(0f, 50f, 0.1f)]
    [Percentage]
    [Sort(23,2)]
    public float VignetteBorder
    {
      get { return this._VignetteBorder.Value; }
      set { this._VignetteBorder.SetValue(value); }
    }

    /// <summary>
    /// amplification of the sun ghosts
    /// <para>Default: 100</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 1f)]
    [Percentage]
    [Sort(31,3)]
    public float GhostAmount
    {
      get { return this._GhostAmount.Value; }
      set { this._GhostAmount.SetValue(value); }
    }

    /// <summary>
    /// number of ghosts to generate from the highlights - animated over time
    /// <para>Default: 8</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(8)]
    [MinMax(0, 16)]
    [Sort(32,3)]
    public int GhostCount
    {
      get { return this._GhostCount.Value; }
      set { this._GhostCount.SetValue(value); }
    }

    /// <summary>
    /// distance of the ghosts from the vignette center
    /// <para>Default: 1</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(1f)]
    [MinMax(0f, 3f, 0.01f)]
    [Sort(33,3)]
    public float GhostDispersal
    {
      get { return this._GhostDispersal.Value; }
      set { this._GhostDispersal.SetValue(value); }
    }

    /// <summary>
    /// colors for the sun ghost reflections
    /// </summary>
    [VBindable(VBindableSupport.None)]
    [Sort(34,3)]
    [Zalrafen.Kernel.CModel.PropertyGroupOption("None", typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS))]
    public PgTextureSource GhostColors
    {
      get { return this._GhostColors.Value; }
      set { this._GhostColors.SetValue(value); }
    }

    /// <summary>
    /// amplification of the sun halos
    /// <para>Default: 100</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 1f)]
    [Percentage]
    [Sort(41,4)]
    public float HaloAmount
    {
      get { return this._HaloAmount.Value; }
      set { this._HaloAmount.SetValue(value); }
    }

    /// <summary>
    /// Radius of the halo in percent of vignette radius
    /// <para>Default: 50</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(50f)]
    [MinMax(0f, 100f, 0.2f)]
    [Percentage]
    [Sort(42,4)]
    public float HaloSize
    {
      get { return this._HaloSize.Value; }
      set { this._HaloSize.SetValue(value); }
    }

    /// <summary>
    /// starburst pattern texture
    /// </summary>
    [VBindable(VBindableSupport.None)]
    [Sort(50,5)]
    [Zalrafen.Kernel.CModel.PropertyGroupOption("None", typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS))]
    public PgTextureSource StarTexture
    {
      get { return this._StarTexture.Value; }
      set { this._StarTexture.SetValue(value); }
    }

    /// <summary>
    /// amplification of the sun starburst
    /// <para>Default: 100</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 1f)]
    [Percentage]
    [Sort(51,5)]
    public float StarAmount
    {
      get { return this._StarAmount.Value; }
      set { this._StarAmount.SetValue(value); }
    }

    /// <summary>
    /// scales the texture size of the starburst where the maximum extent can not reach the edge of the screen
    /// <para>Default: 100</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 0.2f)]
    [Percentage]
    [Sort(52,5)]
    public float StarSize
    {
      get { return this._StarSize.Value; }
      set { this._StarSize.SetValue(value); }
    }

    /// <summary>
    /// rotation of the starburst
    /// <para>Default: 1</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(1f)]
    [MinMax(0f, float.MaxValue, 0.01f)]
    [Sort(53,5)]
    public float StarRotation
    {
      get { return this._StarRotation.Value; }
      set { this._StarRotation.SetValue(value); }
    }

    /// <summary>
    /// Lens dirt texture
    /// </summary>
    [VBindable(VBindableSupport.None)]
    [Sort(61,6)]
    [Zalrafen.Kernel.CModel.PropertyGroupOption("None", typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS))]
    public PgTextureSource DirtTexture
    {
      get { return this._DirtTexture.Value; }
      set { this._DirtTexture.SetValue(value); }
    }

    /// <summary>
    /// Amount of lens dirt
    /// <para>Default: 100</para>
    /// </summary>
    [System.ComponentModel.DefaultValue(100f)]
    [MinMax(0f, float.MaxValue, 1f)]
    [Percentage]
    [Sort(62,6)]
    public float DirtAmount
    {
      get { return this._DirtAmount.Value; }
      set { this._DirtAmount.SetValue(value); }
    }
    #endregion

    #region Ctor
    public PgIblfSimple(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }
    #endregion

    #region Create Members
    /// <summary>
    /// The defaults here must match each property's DefaultValue attribute. The three texture slots
    /// are created last, with this group as their owner.
    /// </summary>
    protected override void CreateMembers()
    {
      base.CreateMembers();
      this._Amount = new VSingle(BGroup.A, this.Component, 100f);
      this._Debug = new VInt32(BGroup.A, this.Component, 0);
      this._Downsample = new VInt32(BGroup.A, this.Component, 4);
      this._Blur = new VSingle(BGroup.A, this.Component, 2f);
      this._Threshold = new VSingle(BGroup.A, this.Component, 0.5f);
      this._ChromaDistortion = new VSingle(BGroup.A, this.Component, 1f);
      this._VignetteDiameter = new VSingle(BGroup.A, this.Component, 200f);
      this._VignetteFalloff = new VSingle(BGroup.A, this.Component, 1.5f);
      this._VignetteBorder = new VSingle(BGroup.A, this.Component, 5f);
      this._GhostAmount = new VSingle(BGroup.A, this.Component, 100f);
      this._GhostCount = new VInt32(BGroup.A, this.Component, 8);
      this._GhostDispersal = new VSingle(BGroup.A, this.Component, 1f);
      this._HaloAmount = new VSingle(BGroup.A, this.Component, 100f);
      this._HaloSize = new VSingle(BGroup.A, this.Component, 50f);
      this._StarAmount = new VSingle(BGroup.A, this.Component, 100f);
      this._StarSize = new VSingle(BGroup.A, this.Component, 100f);
      this._StarRotation = new VSingle(BGroup.A, this.Component, 1f);
      this._DirtAmount = new VSingle(BGroup.A, this.Component, 100f);
      this._GhostColors = new VGroupProperty<PgTextureSource>(this, BGroup.A);
      this._StarTexture = new VGroupProperty<PgTextureSource>(this, BGroup.A);
      this._DirtTexture = new VGroupProperty<PgTextureSource>(this, BGroup.A);
    }
    #endregion

    #region Serialize
    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      // Version 1 layout: eighteen scalar V values, then the three texture slots. Deserialize must
      // read them in exactly this order.
      serializer.WriteVersion(1);
      serializer.Write(this._Amount);
      serializer.Write(this._Debug);
      serializer.Write(this._Downsample);
      serializer.Write(this._Blur);
      serializer.Write(this._Threshold);
      serializer.Write(this._ChromaDistortion);
      serializer.Write(this._VignetteDiameter);
      serializer.Write(this._VignetteFalloff);
      serializer.Write(this._VignetteBorder);
      serializer.Write(this._GhostAmount);
      serializer.Write(this._GhostCount);
      serializer.Write(this._GhostDispersal);
      serializer.Write(this._HaloAmount);
      serializer.Write(this._HaloSize);
      serializer.Write(this._StarAmount);
      serializer.Write(this._StarSize);
      serializer.Write(this._StarRotation);
      serializer.Write(this._DirtAmount);
      serializer.Write(this._GhostColors);
      serializer.Write(this._StarTexture);
      serializer.Write(this._DirtTexture);
    }
    /// <summary>
    /// Each ReadObject result is cast to the type written at the same position. Reordering the
    /// writes in Serialize without matching changes here makes a cast fail or fills the wrong
    /// field.
    /// </summary>
    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      int version = deserializer.ReadVersion(1);
      this._Amount = (VSingle)deserializer.ReadObject();
      this._Debug = (VInt32)deserializer.ReadObject();
      this._Downsample = (VInt32)deserializer.ReadObject();
      this._Blur = (VSingle)deserializer.ReadObject();
      this._Threshold = (VSingle)deserializer.ReadObject();
      this._ChromaDistortion = (VSingle)deserializer.ReadObject();
      this._VignetteDiameter = (VSingle)deserializer.ReadObject();
      this._VignetteFalloff = (VSingle)deserializer.ReadObject();
      this._VignetteBorder = (VSingle)deserializer.ReadObject();
      this._GhostAmount = (VSingle)deserializer.ReadObject();
      this._GhostCount = (VInt32)deserializer.ReadObject();
      this._GhostDispersal = (VSingle)deserializer.ReadObject();
      this._HaloAmount = (VSingle)deserializer.ReadObject();
      this._HaloSize = (VSingle)deserializer.ReadObject();
      this._StarAmount = (VSingle)deserializer.ReadObject();
      this._StarSize = (VSingle)deserializer.ReadObject();
      this._StarRotation = (VSingle)deserializer.ReadObject();
      this._DirtAmount = (VSingle)deserializer.ReadObject();
      this._GhostColors = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
      this._StarTexture = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
      this._DirtTexture = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
    }
    #endregion

    #region Lookup definition
    
    /// <summary>
    /// Render-ready copies filled by Validate. Percentage settings are stored here as fractions of
    /// 1, and the other settings as their raw values.
    /// </summary>
    private float pAmount;
    
    private DebugEnum pDebug;
    
    private int pDownsample;
    
    private float pBlur;
    
    private float pThreshold;
    
    private float pChromaDistortion;
    
    private float pVignetteDiameter;
    
    private float pVignetteFalloff;
    
    private float pVignetteBorder;
    
    private float pGhostAmount;
    
    private int pGhostCount;
    
    private float pGhostDispersal;
    
    private float pHaloAmount;
    
    private float pHaloSize;
    
    private float pStarAmount;
    
    private float pStarSize;
    
    private float pStarRotation;
    
    private float pDirtAmount;
    #endregion

    #region Validate
    /// <summary>
    /// Recomputes only when groups contains BGroup.A, the group every setting here was created in;
    /// groups itself is left unchanged.
    /// </summary>
    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      if (groups.HasFlag(BGroup.A))
      {
        // Example: Amount 100 gives 1.0, and GhostAmount 150 gives 1.5.
        this.pAmount = this.Amount / 100f;
        this.pDebug = this.Debug;
        // The enum value is the factor itself, so X8 gives 8.
        this.pDownsample = (int)this.Downsample;
        this.pBlur = this.Blur / 100f;
        this.pThreshold = this.Threshold;
        this.pChromaDistortion = this.ChromaDistortion / 100f;
        this.pVignetteDiameter = this.VignetteDiameter / 100f;
        this.pVignetteFalloff = this.VignetteFalloff;
        this.pVignetteBorder = this.VignetteBorder / 100f;
        this.pGhostAmount = this.GhostAmount / 100f;
        this.pGhostCount = this.GhostCount;
        this.pGhostDispersal = this.GhostDispersal;
        this.pHaloAmount = this.HaloAmount / 100f;
        this.pHaloSize = this.HaloSize / 100f;
        this.pStarAmount = this.StarAmount / 100f;
        this.pStarSize = this.StarSize / 100f;
        this.pStarRotation = this.StarRotation;
        this.pDirtAmount = this.DirtAmount / 100f;
      }
    }
    #endregion

    #region MakeTexture
    /// <summary>
    /// Returns IntPtr.Zero when the source is null, or when its texture is null or not valid.
    /// Otherwise it passes the texture's handle to the builder and returns the builder's Private
    /// pointer.
    /// </summary>
    private static System.IntPtr MakeTexture(IppBuilder bld, PgTextureSource value)
    {
      if (value == null)
        return System.IntPtr.Zero;
      var t = value.GetTexture();
      if (t == null || !t.IsValid)
        return System.IntPtr.Zero;
      return bld.MakeTexture(t.Handle).Private;
    }
    #endregion
  }
}
