/*
 * Applies an alpha factor to the nodes it is linked to, optionally blocking them from rendering
 * when alpha is zero. ValidateComponent2 turns the percentage port into a clamped 0..1 state,
 * tracks when blocking starts and ends, and invalidates the abs nodes. The nested ABS node reads
 * that state in Validate, combines it with the alpha it inherits, and applies it to the device
 * material between Setup and Restore. AutoResolve can replace the node with a MaterialV6 that
 * carries the same alpha settings when none of the unsupported ports are bound.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.Basics
{
  [MetaData]
  public class SetAlpha : VSingleLinkable, ILegacyComponentResolvable
  {
    #region Variables
    /// <summary>
    /// Ports changed in the designer; all belong to group A.
    /// </summary>
    protected internal VSingle       _AlphaValue;
    protected          VInt32        _AlphaRelation;
    protected internal VBoolean      _AlphaBlock; 

    /// <summary>
    /// State computed in ValidateComponent2 and read directly by the nested ABS node.
    /// </summary>
    private bool       state_alphablock;
    private float      state_alpha;
    private VRelation  state_alpha_relation;
    private bool       blocking;
    private bool       unblocked;
    #endregion

    protected override BGroup InputGroups
    {
      get
      {
        return BGroup.A;
      }
    }

    #region component Implementation

    protected override BGroup ValidateComponent2 
      (VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((groups & BGroup.A) != 0)
      {
        unblocked = false;

        state_alphablock    = _AlphaBlock.Value;

        // The port is a percentage: 50 gives 0.5, and 150 is clamped to 1.
        state_alpha         = _AlphaValue.Value / 100.0f;

        if (state_alpha < 0) 
          state_alpha = 0;
        else if (state_alpha > 1) 
          state_alpha = 1;

        state_alpha_relation= (VRelation)_AlphaRelation.Value;

        // Even when alpha did not change, the abs nodes get an Alpha invalidation on every A pass.
        if (absNodes != null)
          absNodes.Invalidate (AbsGroup.Alpha);

        //VerifyBlocking:
        if (state_alphablock)
        {
          // Blocking starts only when AlphaBlock is on and alpha is exactly 0.
          if (state_alpha == 0.0f)
          {
            blocking = true;
            if (absNodes != null)
              absNodes.InvalidateRevNodes();
          }
        }
        if (blocking)
        {
          // Blocking ends when alpha rises above 0 or AlphaBlock is turned off. unblocked then
          // tells ABS.Validate to invalidate blocking once, and the next A pass clears it.
          if (state_alpha > 0.0f || !state_alphablock)
          {
            blocking = false;
            unblocked = true;
            if (absNodes != null)
              absNodes.InvalidateRevNodes();
          }
        }
      }

      return groups;
    }

    /// <summary>
    /// Write order must match Deserialize.
    /// </summary>
    protected override void Serialize(
      ISerializer serializer, StreamingContext context)
    {
      const byte version = 1;
      base.Serialize(serializer, context);
      serializer.WriteVersion (version);

      serializer.Write(_AlphaValue);
      serializer.Write(_AlphaRelation);
      serializer.Write(_AlphaBlock);
    }

    protected override void Deserialize(
      IDeserializer deserializer, StreamingContext context)
    {
      const byte version = 1;
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion (version);

      _AlphaValue       =   (VSingle)deserializer.ReadObject();
      _AlphaRelation    =   (VInt32)deserializer.ReadObject();
      _AlphaBlock       =   (VBoolean)deserializer.ReadObject();
    }

    #region Resolving

    [System.ComponentModel.Localizable(false)]
    string ILegacyComponentResolvable.AutoResolve
      (bool justTest, out int sort, out int resolvingNodes)
    {
      // Returns null when the node can be replaced, or else a reason string. With justTest true it
      // only checks and changes nothing.
      sort = 10;
      resolvingNodes = 1;
      // test type
      if (!ResolveHelper.IsType<SetAlpha>(this))
        return "Invalid Type";

      // test ports
      if (ResolveHelper.IsBoundOrExposed(_AlphaBlock))
        return "AlphaBlock bound or exposed";
      if (ResolveHelper.IsBoundOrExposed(_AlphaRelation))
        return "AlphaRelation bound or exposed";

      VBinding[] bindingsAfter, bindingsBefore;

      // test inputs [properties + methods]
      if (ResolveHelper.IsAnyBound(this, null, 
        out bindingsAfter, out bindingsBefore, 
        "Inactive", "Blocked", "AlphaValue"))
        return "Properties or methods are bound";

      // rebuild!
      if (!justTest)
      {
        // The new material takes over the site and name and copies alpha, with relation and block
        // turned into flags.
        var newComp = new MaterialV6(Site, Name);
        
        newComp.MaterialDefinition.AlphaValue = AlphaValue;

        AlphaFlagsEnum flags = AlphaFlagsEnum.None;
        if (AlphaRelation == VRelation.Relative)
          flags |= AlphaFlagsEnum.Relative;

        if (AlphaBlock)
          flags |= AlphaFlagsEnum.Blocking;

        newComp.MaterialDefinition.AlphaFlags = flags;
        
        // Bindings on these three ports are moved to the new component before it takes this node's
        // place.
        ResolveHelper.ReBind(newComp, "Inactive", this, "Inactive", bindingsAfter);   
        ResolveHelper.ReBind(newComp, "Blocked", this, "Blocked", bindingsAfter);   
        ResolveHelper.ReBind(newComp, "AlphaValue", this, "AlphaValue", bindingsAfter);

        // The exchange must come before Dispose, so the links move to newComp before this node is
        // torn down.
        ResolveHelper.ExchangeLinkable(this, newComp);
        Dispose(); 
      }

      return null;
    }

    #endregion

    public SetAlpha(VSite site, string name)
      : base(site, name)
    {
      _AlphaValue = new VSingle(BGroup.A, this, 100.0f);
      _AlphaRelation = new VInt32(BGroup.A, this, 0);
      _AlphaBlock = new VBoolean(BGroup.A, this, true);
      // Favored: alpha is always shown in the object menu.
      _AlphaValue.Favored = true; // always show alpha in object menu
    }

    #endregion

    #region Properties

    [VCategory("Alpha")]
    [DefaultValue(100.0f)]
    [Percentage]
    [MinMax(0f, 100f, 1f)]
    [Sort(1)]
    public float AlphaValue
    {
      get
      {
        return _AlphaValue.Value;
      }
      set
      {
        _AlphaValue.SetValue(value);
      }
    }

    [VCategory("Alpha")]
    [DefaultValue(VRelation.Relative)]
    [Sort(2)]
    public VRelation AlphaRelation
    {
      get
      {
        return (VRelation)_AlphaRelation.Value;
      }
      set
      {
        _AlphaRelation.SetValue((int)value);
      }
    }

    [VCategory("Alpha")]
    [DefaultValue(true)]
    [Sort(3)]
    public bool AlphaBlock
    {
      get
      {
        return _AlphaBlock.Value;
      }
      set
      {
        _AlphaBlock.SetValue(value);
      }
    }

    #endregion

    #region ABS Node

    protected override AbsNodeBase CreateAbsNode()
    {
      return new ABS(this);
    }

    public override string GetToolTip()
    {
      // Shows the raw percentage, such as 50 as "50.00 %".
      return String.Format("{0:0.00} %", _AlphaValue.Value);
    }

    #region AbsNode

    class ABS : AbsNode, IAbsAlpha
    {
      SetAlpha     setAlpha;

      VRelation   relation;
      float       alphaValue;

      float       prevAlpha = -1;

      public ABS(SetAlpha setAlpha) : base(setAlpha) 
      {
        this.setAlpha = setAlpha;
      }

      /// <summary>
      /// Relative alpha multiplies the inherited value: 0.5 over an inherited 0.8 gives 0.4. When
      /// the component is inactive it passes the inherited value through as absolute.
      /// </summary>
      public override void Validate(VRenderer renderer, VDevice device)
      {
        if ((this.InvalidGroups & AbsGroup.InactiveAlpha) != 0)
        {
          var tuple = new Tuple<VRelation, float>
            (setAlpha.state_alpha_relation, setAlpha.state_alpha);

          // Set Alpha
          if (tuple.Item1 == VRelation.Relative)
            tuple = new Tuple<VRelation, float>
              (tuple.Item1, tuple.Item2 * Alpha.AlphaValue);

          if (setAlpha.__inactive)
            tuple = new Tuple<VRelation, float>
              (VRelation.Absolute, Alpha.AlphaValue);

          bool abBlock = false;
          // abBlock records AutoBlocked before alphaValue is updated. AutoBlocked reads
          // alphaValue, so a check after the update can see blocking end.
          if (this.AutoBlocked)
          {
            abBlock = true;
          }

          relation = tuple.Item1;
          alphaValue = tuple.Item2;

          // Relevante Gruppen invalidieren
          if (abBlock == true && AutoBlocked == false)
            setAlpha.absNodes.InvalidateRevNodes();

          // Invalidates only when the alpha changed or blocking just ended, to avoid needless
          // downstream work.
          if (prevAlpha != alphaValue || setAlpha.unblocked)
          {
            prevAlpha = alphaValue;

            if (AutoBlocked)
              InvalidateBlocking();
            else
              InvalidateAlpha();

            if (setAlpha.unblocked)
              InvalidateBlocking();
          }
        }

        base.Validate(renderer, device);
      }

      /// <summary>
      /// Setup pushes this alpha into the material state, and Restore undoes it after the linked
      /// nodes render.
      /// </summary>
      protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
      {
        device.VRS.Material.Setup(alphaValue);
        return true;
      }

      protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
      {
        device.VRS.Material.Restore();
      }

      #region IAbsAlpha Members

      public Zalrafen.Kernel.Gfx.VRelation Relation
      {
        get { return this.relation; }
      }

      public float AlphaValue
      {
        get { return this.alphaValue; }
      }

      public bool AutoBlocked
      {
        // Blocked only while AlphaBlock is on and the final computed alpha is exactly zero.
        get { return (setAlpha.state_alphablock && this.alphaValue == 0); }
      }

      #endregion

    }

    #endregion

    #endregion

  }
}
