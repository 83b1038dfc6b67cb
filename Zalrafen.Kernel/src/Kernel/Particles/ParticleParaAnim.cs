/*
 * Connects editor property groups to native particle modules through raw parameter blocks.
 * PgAnimTouch and PgAnimData each add a module to a ParticleStream in Init and keep the returned
 * block pointer in a private Instance. Init writes their mode fields once, and Update copies
 * tunable values into the block when changedFlag is set. PgAnimTouch also reads the block back in
 * UpdateOutputs, turning flags into queued events and refreshing output properties. The swizzle
 * pattern classes cache channel choices in Validate and write them into a ParaAnimSwizzle block
 * when Modify is called.
 */
namespace Zalrafen.Kernel.Particles
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Runtime.Serialization;

  using Zalrafen.Kernel.CModel;
  using Zalrafen.Kernel.Engine;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.IO;
  using System.ComponentModel;

  [MetaData]
  public class PgAnimTouch : PgParticleModule, IDynamicIcon
  {
    /// <summary>
    /// Per-stream state. Para points into the block handed out by stream.AddModule, and Ms2Ws holds
    /// the matrix that Update last cached, for use by UpdateOutputs.
    /// </summary>
    private class Instance : ParticleModuleInstance
    {
      public unsafe ParaAnimTouch* Para;
      public Matrix44A Ms2Ws;
    }


    #region Properties
    /// <summary>
    /// Written to the block inverted, as DisableTouch, in Update. OldNames lists DisableTouch as an
    /// earlier name for this property.
    /// </summary>
    [OrdinaryProperty("", BGroup=BGroup.B, Sort = 10, Group=1, Default = true, OldNames = "DisableTouch")]
    protected VBoolean Enabled;

    /// <summary>
    /// Copied unchanged into Para-&gt;Scale in Update; its range is 0 up to float.MaxValue.
    /// </summary>
    [OrdinaryProperty("", BGroup=BGroup.B, Sort = 11, Group=1, Default = 0.1f, Min = 0.0f, Max = float.MaxValue, Step = 0.002f)]
    protected VSingle Scale;

    /// <summary>
    /// BGroup.A properties such as this one are written to the block only in Init. BGroup.B
    /// properties are copied by Update whenever changedFlag is set.
    /// </summary>
    [OrdinaryProperty("", BGroup=BGroup.A, Sort = 12, Group=1, Default = ParaAnimTouchWhich.Touch1, PropertyType = typeof(ParaAnimTouchWhich))]
    protected VInt32 Which;

    [OrdinaryProperty("", BGroup=BGroup.A, Sort = 14, Group=1, Default = ParaAnimTouchOutputAttr.None, PropertyType = typeof(ParaAnimTouchOutputAttr))]
    protected VInt32 TouchToAttr;

    [OrdinaryProperty("", BGroup=BGroup.A, Sort = 15, Group=1, Default = ParaAnimTouchOutputAttr.None, PropertyType = typeof(ParaAnimTouchOutputAttr))]
    protected VInt32 HoverToAttr;

    [OrdinaryProperty("", BGroup=BGroup.A, Sort = 16, Group=1, Default = ParaAnimTouchFeedbackSelect.Alpha, PropertyType = typeof(ParaAnimTouchFeedbackSelect))]
    protected VInt32 FeedbackSelect;

    /// <summary>
    /// Read through its cached copy localPosition. When that is false, UpdateOutputs multiplies the
    /// module's position by the cached Ms2Ws before publishing PosX, PosY and PosZ. When true, the
    /// raw module position is published.
    /// </summary>
    [OrdinaryProperty("", BGroup=BGroup.B, Sort = 17, Group=1, Default = false)]
    protected VBoolean LocalPosition;
    /// <summary>
    /// Set only in Update while changedFlag is set, so UpdateOutputs sees the value from the last
    /// property change.
    /// </summary>
    protected bool localPosition;

    /// <summary>
    /// Entered as a percentage; Update divides it by 100 and passes it through Saturate, so 25
    /// becomes 0.25.
    /// </summary>
    [OrdinaryProperty("", BGroup = BGroup.B, Percentage = true, Sort = 21, Group = 2, Default = 0.0f, Min = 0.0f, Max = 100.0f, Step = 0.1f)]
    protected VSingle HoverToColorAlpha;

    /// <summary>
    /// Packed by ToArgb into a 32-bit value and stored in the block as uint.
    /// </summary>
    [OrdinaryProperty("", BGroup = BGroup.B, Sort = 22, Group = 2, Default = "255,0,0")]
    protected VColor HoverColor;

    [OrdinaryProperty("", BGroup = BGroup.B, Percentage = true, Sort = 23, Group = 2, Default = 100.0f, Min = 0.0f, Max = 100.0f, Step = 0.1f)]
    protected VSingle HoverAlpha;


    /// <summary>
    /// Hidden unless ClickEventEnable is set; the hidden state is refreshed in Init. AllLinkNames
    /// reports this name only while it is visible.
    /// </summary>
    [OrdinaryProperty("", BGroup = BGroup.A, Sort = 21, Group=3, Default = "LinkName")]
    [Editor("Zalrafen.Designer.ParticleStreamNameTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    protected VString ClickEventName;

    [OrdinaryProperty("", BGroup = BGroup.A, Sort = 22, Group=3, Default = false)]
    protected VBoolean ClickEventEnable;


    /// <summary>
    /// Output properties in group a: UpdateOutputs overwrites them from the block on each call.
    /// </summary>
    [OrdinaryProperty("", BGroup = BGroup.a, Sort = 41, Group=4)]
    protected VBoolean TouchInside;

    [OrdinaryProperty("", BGroup = BGroup.a, Sort = 42, Group=4)]
    protected VBoolean TouchPressed;

    /// <summary>
    /// Queued from UpdateOutputs when the matching flag in the block is nonzero. The argument is
    /// FeedbackValue rounded to an int.
    /// </summary>
    [OrdinaryEvent(Category="Touch")]
    protected VEvent TouchEnter;
    
    [OrdinaryEvent(Category="Touch")]
    protected VEvent TouchBegin;
    
    [OrdinaryEvent(Category="Touch")]
    protected VEvent TouchEnd;
    
    [OrdinaryEvent(Category="Touch")]
    protected VEvent TouchLeave;

    /// <summary>
    /// Holds the module's position, transformed by Ms2Ws unless LocalPosition is set.
    /// </summary>
    [OrdinaryProperty("", BGroup = BGroup.a, Sort = 43, Group=4)]
    protected VSingle PosX;

    [OrdinaryProperty("", BGroup = BGroup.a, Sort = 44, Group=4)]
    protected VSingle PosY;

    [OrdinaryProperty("", BGroup = BGroup.a, Sort = 45, Group=4)]
    protected VSingle PosZ;

    /// <summary>
    /// Raw float from the block; the touch events carry its rounded value instead.
    /// </summary>
    [OrdinaryProperty("", BGroup = BGroup.a, Sort = 46, Group=4)]
    protected VSingle FeedbackValue;
    #endregion
    
    
    #region Interface
    public override string StaticName { get { return DN; } }
    #endregion

    #region Constructor
    public PgAnimTouch(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {}
    #endregion

    #region Apply
    /// <summary>
    /// Registers the touch module; which touch it follows and where touch, hover and feedback
    /// go are set here only, and ClickEventName is shown only while ClickEventEnable is set.
    /// </summary>
    internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
    {
      // Ms2Ws starts as the identity, so UpdateOutputs has a usable matrix even before Update
      // caches one.
      Instance inst = new Instance() { Pg = this, Ms2Ws = Matrix44A.Identity };
      IntPtr ptr;
      // AddModule returns the parameter block through ptr. The cast below reads and writes it with
      // the ParaAnimTouch layout for the life of the instance.
      inst.Module = stream.AddModule(ModuleName.AnimTouch, out ptr);
      inst.Para = (ParaAnimTouch*)ptr;

      inst.Para->Which = (ParaAnimTouchWhich)Which.Value;
      inst.Para->TouchToAttr = (ParaAnimTouchOutputAttr)TouchToAttr.Value;
      inst.Para->HoverToAttr = (ParaAnimTouchOutputAttr)HoverToAttr.Value;
      inst.Para->FeedbackSelect = (ParaAnimTouchFeedbackSelect)FeedbackSelect.Value;
      // Visibility is changed only when it differs, so editors are refreshed only on an actual
      // change. The null-conditional skips the refresh when GLOBALBRIDGE is null.
      var hide = !ClickEventEnable.Value;
      if (ClickEventName.Hidden != hide)
      {
        ClickEventName.Hidden = hide;
        Global.GLOBALBRIDGE?.RefreshEditors(ClickEventName, false);
      }
      return inst;
    }

    internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
    {
      Instance inst = geninst as Instance;
      
      // Ms2Ws is refreshed here when the matrix or properties changed, localPosition only when
      // properties changed. UpdateOutputs uses the cached copies.
      if (inst.Module != null && (matrixchanged || changedFlag))
        inst.Ms2Ws = ms2ws;
      if (inst.Module != null && changedFlag)
      {
        this.localPosition = LocalPosition.Value;
        // Inverse of Enabled: 0 when enabled, 1 when disabled.
        inst.Para->DisableTouch = Enabled.Value ? 0 : 1;        
        inst.Para->Scale = Scale.Value;
        // Example: HoverToColorAlpha 40 is stored as 0.4; HoverAlpha at its default of 100 is
        // stored as 1.
        inst.Para->HoverToColor = (HoverToColorAlpha.Value / 100).Saturate();
        inst.Para->HoverColor = (uint) HoverColor.Value.ToArgb();
        inst.Para->HoverAlpha = (HoverAlpha.Value / 100).Saturate();
      }
    }

    /// <summary>
    /// Returns the union of the BGroup flags of outputs whose SetValue call reported a change.
    /// BGroup.None results when nothing changed or the module is missing.
    /// </summary>
    internal override unsafe BGroup UpdateOutputs(ParticleModuleInstance geninst)
    {
      Instance inst = geninst as Instance;

      BGroup groups = BGroup.None;

      if (inst.Module != null)
      {
        // One args object is built before any flag is handled, so every event queued in this call
        // carries the same value. Math.Round rounds half to even, so 2.5 gives 2 and 3.5 gives 4.
        var eargs = new VEventArgsInt32((int)Math.Round(inst.Para->FeedbackValue));
        // Each flag is reset to 0 after queuing, so one setting by the module queues its event
        // once. If the module sets the flag again, the event is queued again on a later call.
        if (inst.Para->TouchEnter != 0)
        {
          TouchEnter.EnqueueFire(eargs);
          inst.Para->TouchEnter = 0;
        }        

        if (inst.Para->TouchBegin != 0)
        {
          TouchBegin.EnqueueFire(eargs);
          inst.Para->TouchBegin = 0;
        }        
        
        if (inst.Para->TouchEnd != 0)
        {
          TouchEnd.EnqueueFire(eargs);
          inst.Para->TouchEnd = 0;
        }

        if (inst.Para->TouchLeave != 0)
        {
          TouchLeave.EnqueueFire(eargs);
          inst.Para->TouchLeave = 0;
        }

        // The w component comes from the module as stored. Only x, y and z are published below.
        Vector41 v = inst.Para->Pos;
        if (!this.localPosition)
          v = Matrix44A.Mul(ref inst.Ms2Ws, ref v);                


        // SetValue's result decides whether this output's group is added to the returned flags.
        if (TouchInside.SetValue(inst.Para->TouchInside != 0))
          groups |= TouchInside.BGroup;

        if (TouchPressed.SetValue(inst.Para->TouchPressed != 0))
          groups |= TouchPressed.BGroup;

        if(PosX.SetValue(v.x))
          groups |= PosX.BGroup;

        if (PosY.SetValue(v.y))
          groups |= PosY.BGroup;

        if (PosZ.SetValue(v.z))
          groups |= PosZ.BGroup;

        if (FeedbackValue.SetValue(inst.Para->FeedbackValue))
          groups |= FeedbackValue.BGroup;
      }

      return groups;
    }

    /// <summary>
    /// Always true, so this module's outputs are always requested.
    /// </summary>
    internal override bool NeedUpdateOutputs
    {
      get { return true; }
    }
    #endregion

    #region IDynamicIcon Members

    public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      return classIconProvider.GetClassIcon(typeof(PgAnimTouch));
    }

    #endregion

    #region Link Change Support
    /// <summary>
    /// Adds at most one name: ClickEventName, and only when the module is enabled, the name is
    /// visible and its value is not null.
    /// </summary>
    internal override void AllLinkNames(List<string> names)
    {
      if (this.IsEnabled)
      {
        if (!this.ClickEventName.Hidden)            
        {
          var name = this.ClickEventName.Value;
          if(name != null)
            names.Add(name);
        }
      }
    }
    #endregion
  }

  /// <summary>
  /// Base for groups that fill a ParaAnimSwizzle block. Subclasses cache their choices in Validate,
  /// and Modify writes them into the block it is given.
  /// </summary>
  [MetaData]
  public abstract class PgAnimSwizzlePattern : PropertyGroup
  {    
    #region Interface
    public override bool Grouped { get { return true; } }

    internal abstract unsafe void Modify(ParaAnimSwizzle* para);

    #endregion

    #region Constructor
    public PgAnimSwizzlePattern(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }
    #endregion

    #region Copy/Serialize/Deserialize
    /// <summary>
    /// Writes version 0 after the base data. Deserialize reads version 0 at the same point, so the
    /// two must change together.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion(0);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(0);
    }
    #endregion

    #region Validate
    /// <summary>
    /// A B change also raises the pg flag for the caller, and an A change invalidates the owning
    /// Component with BGroup.A.
    /// </summary>
    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      if (groups.HasFlag(BGroup.B))
        groups |= BGroup.pg;

      if (groups.HasFlag(BGroup.A))
        this.Component.Invalidate(BGroup.A);
    }
    #endregion

  }

  [MetaData]
  public class PgAnimSwizzlePatternSimple : PgAnimSwizzlePattern
  {
    /// <summary>
    /// Each name gives the source channel for output red, green and blue in that order; for
    /// example, GBR takes red from green, green from blue and blue from red.
    /// </summary>
    private enum SimplePatterns
    {
      RGB,
      RBG,
      GRB,
      GBR,
      BRG,
      BGR,

      RRR,
      GGG,
      BBB,

      Gray,
    }


    #region Properties
    [OrdinaryProperty("", BGroup = BGroup.B, Sort = 21, Group = 2, Default = SimplePatterns.RGB, PropertyType = typeof(SimplePatterns))]
    protected VInt32 Pattern;
    /// <summary>
    /// Set only in Validate when BGroup.B is flagged. Until then it holds the enum's zero value,
    /// RGB, which is the first member.
    /// </summary>
    private SimplePatterns pattern;
    #endregion

    #region Interface
    public override string DisplayName { get { return DN; } }
    public override string StaticName { get { return DN; } }
    #endregion

    #region Constructor
    public PgAnimSwizzlePatternSimple(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }
    #endregion

    #region Validate
    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      if (groups.HasFlag(BGroup.B))
      {
        this.pattern = (SimplePatterns)Pattern.Value;
      }
      
    }
    #endregion

    #region Apply
    internal override unsafe void Modify(ParaAnimSwizzle* para)
    {
      // Every simple pattern passes alpha through unchanged; only the three colour outputs vary.
      para->Alpha = ParaAnimSwizzleChannel.Alpha;

      // The switch has one case per SimplePatterns member; a value outside them leaves Red, Green
      // and Blue as they were in the block.
      switch (this.pattern)
      {
        case SimplePatterns.RGB: 
          para->Red = ParaAnimSwizzleChannel.Red;
          para->Green = ParaAnimSwizzleChannel.Green;
          para->Blue = ParaAnimSwizzleChannel.Blue;
          break;

        case SimplePatterns.RBG:
          para->Red = ParaAnimSwizzleChannel.Red;
          para->Green = ParaAnimSwizzleChannel.Blue;
          para->Blue = ParaAnimSwizzleChannel.Green;
          break;

        case SimplePatterns.GRB:
          para->Red = ParaAnimSwizzleChannel.Green;
          para->Green = ParaAnimSwizzleChannel.Red;
          para->Blue = ParaAnimSwizzleChannel.Blue;
          break;

        case SimplePatterns.GBR:
          para->Red = ParaAnimSwizzleChannel.Green;
          para->Green = ParaAnimSwizzleChannel.Blue;
          para->Blue = ParaAnimSwizzleChannel.Red;
          break;

        case SimplePatterns.BRG:
          para->Red = ParaAnimSwizzleChannel.Blue;
          para->Green = ParaAnimSwizzleChannel.Red;
          para->Blue = ParaAnimSwizzleChannel.Green;
          break;

        case SimplePatterns.BGR:
          para->Red = ParaAnimSwizzleChannel.Blue;
          para->Green = ParaAnimSwizzleChannel.Green;
          para->Blue = ParaAnimSwizzleChannel.Red;
          break;

        case SimplePatterns.RRR:
          para->Red = ParaAnimSwizzleChannel.Red;
          para->Green = ParaAnimSwizzleChannel.Red;
          para->Blue = ParaAnimSwizzleChannel.Red;
          break;
        
        case SimplePatterns.GGG:
          para->Red = ParaAnimSwizzleChannel.Green;
          para->Green = ParaAnimSwizzleChannel.Green;
          para->Blue = ParaAnimSwizzleChannel.Green;
          break;

        case SimplePatterns.BBB:
          para->Red = ParaAnimSwizzleChannel.Blue;
          para->Green = ParaAnimSwizzleChannel.Blue;
          para->Blue = ParaAnimSwizzleChannel.Blue;
          break;

        // All three outputs take the same GrayscaleSafe channel, unlike RRR, GGG and BBB, which
        // copy one colour.
        case SimplePatterns.Gray:
          para->Red = ParaAnimSwizzleChannel.GrayscaleSafe;
          para->Green = ParaAnimSwizzleChannel.GrayscaleSafe;
          para->Blue = ParaAnimSwizzleChannel.GrayscaleSafe;
          break;
      }
    }

    #endregion

  }



  /// <summary>
  /// Lets each of the four outputs, alpha included, pick its source channel independently; the
  /// defaults give an identity mapping.
  /// </summary>
  [MetaData]
  public class PgAnimSwizzlePatternAdvanced : PgAnimSwizzlePattern
  {

    #region Properties
    [OrdinaryProperty("", BGroup = BGroup.B, Sort = 21, Group = 2, Default = ParaAnimSwizzleChannel.Red, PropertyType = typeof(ParaAnimSwizzleChannel))]
    protected VInt32 Red;
    private ParaAnimSwizzleChannel red;

    [OrdinaryProperty("", BGroup = BGroup.B, Sort = 22, Group = 2, Default = ParaAnimSwizzleChannel.Green, PropertyType = typeof(ParaAnimSwizzleChannel))]
    protected VInt32 Green;
    private ParaAnimSwizzleChannel green;

    [OrdinaryProperty("", BGroup = BGroup.B, Sort = 23, Group = 2, Default = ParaAnimSwizzleChannel.Blue, PropertyType = typeof(ParaAnimSwizzleChannel))]
    protected VInt32 Blue;
    private ParaAnimSwizzleChannel blue;

    [OrdinaryProperty("", BGroup = BGroup.B, Sort = 24, Group = 2, Default = ParaAnimSwizzleChannel.Alpha, PropertyType = typeof(ParaAnimSwizzleChannel))]
    protected VInt32 Alpha;
    private ParaAnimSwizzleChannel alpha;
    #endregion

    #region Interface
    public override string DisplayName { get { return DN; } }
    public override string StaticName { get { return DN; } }
    #endregion

    #region Constructor
    public PgAnimSwizzlePatternAdvanced(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }
    #endregion

    #region Validate
    /// <summary>
    /// Copies all four choices only when BGroup.B is flagged; Modify writes whatever was cached
    /// last.
    /// </summary>
    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      if (groups.HasFlag(BGroup.B))
      {
        this.red = (ParaAnimSwizzleChannel)this.Red.Value;
        this.green = (ParaAnimSwizzleChannel)this.Green.Value;
        this.blue = (ParaAnimSwizzleChannel)this.Blue.Value;
        this.alpha = (ParaAnimSwizzleChannel)this.Alpha.Value;
      }

    }
    #endregion

    #region Apply
    internal override unsafe void Modify(ParaAnimSwizzle* para)
    {
      para->Red = this.red;
      para->Green = this.green;
      para->Blue = this.blue;
      para->Alpha = this.alpha;
    }

    #endregion

  }

  /// <summary>
  /// Sends a float array to an AnimData module. Source, destination, operation and overrun mode are
  /// fixed in Init, and the data is re-sent on each property change.
  /// </summary>
  [MetaData]
  public class PgAnimData : PgParticleModule, IDynamicIcon
  {
    private class Instance : ParticleModuleInstance
    {
      public unsafe ParaAnimData* Para;
      /// <summary>
      /// Keeps a reference to the array last handed to SetExtraData: either Data's array or the
      /// shared zeroData.
      /// </summary>
      public float[] buffer;
    }

    #region Properties
    [OrdinaryProperty("", BGroup = BGroup.A, Sort = 10, Group=1, Default = ParaAnimDataSource.Value, InitialWhenDeserializing = ParaAnimDataSource.Constant, PropertyType = typeof(ParaAnimDataSource))]
    protected VInt32 Source;

    [OrdinaryProperty("", BGroup = BGroup.A, Sort = 11, Group=1, Default = ParaAnimDataDest.Output, PropertyType = typeof(ParaAnimDataDest), OldNames = "Dest")]
    protected VInt32 Destination;

    [OrdinaryProperty("", BGroup = BGroup.A, Sort = 11, Group=1, Default = ParaAnimDataOp.Set, PropertyType = typeof(ParaAnimDataOp), OldNames = "Op")]
    protected VInt32 Operation;

    [OrdinaryProperty("", BGroup = BGroup.A, Sort = 11, Group=1, Default = ParaAnimDataOverrun.Freeze, PropertyType = typeof(ParaAnimDataOverrun))]
    protected VInt32 Overrun;

    /// <summary>
    /// Flat float list; Update groups it into elements of 1, 3 or 4 floats depending on the
    /// destination.
    /// </summary>
    [OrdinaryProperty("", BGroup = BGroup.B)]
    protected VArray<float> Data;
    #endregion

    /// <summary>
    /// Four zero floats, allocated on first need and shared by every instance of this group. Four
    /// covers the largest element size.
    /// </summary>
    public float[] zeroData;

    #region Interface
    public override string StaticName { get { return DN; } }
    #endregion

    #region Constructor
    public PgAnimData(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }
    #endregion

    #region Apply

    internal unsafe override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
    {
      Instance inst = new Instance();
      inst.Pg = this;
      IntPtr ptr;
      inst.Module = stream.AddModule(ModuleName.AnimData, out ptr);
      inst.Para = (ParaAnimData*)ptr;
            
      inst.Para->Source = (ParaAnimDataSource)this.Source.Value;
      inst.Para->Dest = (ParaAnimDataDest)this.Destination.Value;
      inst.Para->Op = (ParaAnimDataOp)this.Operation.Value;
      inst.Para->Overrun = (ParaAnimDataOverrun)this.Overrun.Value;

      return inst;
    }


    internal unsafe override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
    {
      Instance inst = geninst as Instance;

      // The switch below reads Dest from the block, which Init set, rather than from the
      // Destination property.
      if (inst.Module != null && changedFlag)
      {
        inst.buffer = this.Data.Value;
        int n = inst.buffer == null ? 0 : inst.buffer.Length;

        // Floats per element: 3 for position and the V3 attributes, 4 for colour, and 1 for every
        // other destination.
        int elSize = 1;

        switch (inst.Para->Dest)
        {
          case ParaAnimDataDest.AttrPosition:
          case ParaAnimDataDest.AttrAttr0_V3:
          case ParaAnimDataDest.AttrAttr1_V3:
            elSize = 3;
            break;

          case ParaAnimDataDest.AttrColor:
            elSize = 4;
            break;
        }
                
        // Integer division drops trailing floats. For example, 10 floats sent to AttrColor give 2
        // elements, and the last 2 floats are not passed on.
        inst.Para->ArrayCount = n / elSize;

        // if no array data, use default
        if (inst.Para->ArrayCount == 0)
        {
          if (zeroData == null)
            zeroData = new float[4];
          inst.buffer = zeroData;
          inst.Para->ArrayCount = 1;
        }

        // The array is pinned only for this call. The size is in bytes, at 4 per float, so 2
        // colour elements give 2 * 4 * 4 = 32.
        fixed (float* ptr = inst.buffer)
          inst.Module.SetExtraData(inst.Para->ArrayCount * elSize * 4, (IntPtr)ptr);
      }
    }
    #endregion

    #region IDynamicIcon Members
    /// <summary>
    /// Returns the same class icon regardless of renderer or settings.
    /// </summary>
    public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      return classIconProvider.GetClassIcon(typeof(PgAnimData));
    }

    #endregion
  }
}
