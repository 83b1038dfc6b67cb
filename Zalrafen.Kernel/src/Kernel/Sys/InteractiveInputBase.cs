/*
 * An input component base that stores an AutoDeactivate flag in a VBoolean of group F and copies
 * it into a plain field whenever that group is validated. Deactivated reads this copy, so a change
 * to AutoDeactivate takes effect only after the next validation of group F.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Profiling;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;


namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// Base class for interactive input components that can deactivate themselves while their parent container is blocked.
  /// </summary>
  [MetaData]
  public class InteractiveInputBase : VComponent
  {
    protected VBoolean _AutoDeactivate; 
    private bool autoDeactivate;

    protected override BGroup InputGroups { get { return BGroup.F; } }

    [VCategory("Input")]
    [DefaultValue(false)]
    public bool AutoDeactivate
    {
      get { return _AutoDeactivate.Value; }
      set { _AutoDeactivate.SetValue(value); }
    }

    public InteractiveInputBase(VSite site, string name)
      : base(site, name)
		{
      _AutoDeactivate = new VBoolean(BGroup.F, this, false);
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((BGroup.F & groups) != 0)
      {
        autoDeactivate = _AutoDeactivate.Value;
      }
      return base.ValidateComponent2(renderer, device, groups);
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      // Version 100 is written before the flag and the base data, and Deserialize reads them back
      // in the same order, so the two methods must change together.
      serializer.WriteVersion(100);
      serializer.Write(_AutoDeactivate);
      base.Serialize(serializer, context);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      deserializer.ReadVersion(100);
      _AutoDeactivate = (VBoolean)deserializer.ReadObject();
      base.Deserialize(deserializer, context);
    }

    #region Parent Animation Blocking

    protected bool Deactivated
    {
      get
      {
        // Returns false when auto-deactivation is off or there is no parent; otherwise it follows
        // the parent container's blocked state.
        if (!autoDeactivate || Parent == null) return false;
        return Parent.ContainerAbsBlocked;
      }
    }

    #endregion
  }
}
