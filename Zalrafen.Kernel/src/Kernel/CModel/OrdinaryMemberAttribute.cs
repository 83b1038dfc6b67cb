/*
 * Holds the settings shared by the marker attributes on ordinary fields, methods and events. The
 * method and event variants add a helper that copies a member's attributes and appends
 * BrowsableAttribute.Yes.
 */
using System;
using System.Collections.Generic;
using System.Linq; 
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{

  abstract class OrdinaryMemberAttribute : Attribute
  {
    public string OldNames { get; set; }

    public bool AutoHide { get; set; }

    public bool Favored { get; set; } = true;

    /// <summary>
    /// Event and method members use "Misc" only when Category is set to null, because it starts as
    /// the framework's default category name.
    /// </summary>
    public string Category { get; set; } = CategoryAttribute.Default.Category;
  }

  class OrdinaryFieldAttribute : OrdinaryMemberAttribute
  {
  }

  class OrdinaryMethodAttribute : OrdinaryMemberAttribute
  {
    internal System.Attribute[] CreateAttributes(IEnumerable<Attribute> enumerable)
    {
      var attrList = enumerable.ToList();
      attrList.Add(BrowsableAttribute.Yes);
      return attrList.ToArray();
    }
  }

  class OrdinaryEventAttribute : OrdinaryMemberAttribute
  {
    internal System.Attribute[] CreateAttributes(IEnumerable<Attribute> enumerable)
    {
      var attrList = enumerable.ToList();
      attrList.Add(BrowsableAttribute.Yes);
      return attrList.ToArray();
    }
  }
}
