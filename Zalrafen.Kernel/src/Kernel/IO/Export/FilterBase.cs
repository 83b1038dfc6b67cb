using System;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.IO.Export
{
  /// <summary>
  /// Base class for all Filters
  /// </summary>
  /// <remarks>
  /// To implement your own Filters, simply derive from this class and override all abstract members.
  /// </remarks>
  public abstract class FilterBase
  {
    #region Public API

    /// <summary>
    /// The filter pattern is written as the element text, not as an attribute.
    /// </summary>
    [XmlText]
    public string Filter {get;set;}

    /// <summary>
    /// Indicates if this Filter is locked, ie cannot be modified by the UI.
    /// </summary>
    [XmlAttribute("locked")]
    [DefaultValue(false)]
    public bool Locked {get;set;} = false;

    /// <summary>
    /// Indicates how this Filter was defined
    /// </summary>
    [XmlAttribute("type")]
    public FilterType FilterType {get;set;}
    
    /// <summary>
    /// Return the "Selected"-State of this Filter.
    /// </summary>
    /// <remarks>
    /// The Filter defines how the Selection matches the given Filter.
    /// </remarks>
    [XmlIgnore]
    public abstract Boolean? Selected { get; }

    #endregion

    /// <summary>
    /// Protected so only derived filter kinds can be created.
    /// </summary>
    protected FilterBase()
    {
    }
  }

  /// <summary>
  /// Selected is true: matched items are included.
  /// </summary>
  public class IncludeFilter : FilterBase
  {
    #region Public API

    /// <summary>
    /// IncludeFilter selects nodes for inclusion.
    /// </summary>
    public override Boolean? Selected
    {
      get { return true; }
    }

    #endregion
  }

  /// <summary>
  /// Selected is false: matched items are excluded.
  /// </summary>
  public class ExcludeFilter : FilterBase
  {
    #region Public API

    /// <summary>
    /// ExcludeFilter selects nodes for exclusion.
    /// </summary>
    public override Boolean? Selected
    {
      get { return false; }
    }

    #endregion
  }

/// <summary>
/// AutoFilter selects nodes neither for inclusion or exclusion.
/// </summary>
public class AutoFilter : FilterBase
{
  #region Public API

  /// <summary>
    /// AutoFilter selects nodes neither for inclusion or exclusion.
  /// </summary>
  public override Boolean? Selected
  {
    // Null leaves the decision undecided, so callers must handle three states, not two.
    get { return null; }
  }

  #endregion
}
}
