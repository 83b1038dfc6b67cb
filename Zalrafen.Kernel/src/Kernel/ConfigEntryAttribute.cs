/*
 * Records where a configuration entry appears in the configuration GUI and which page class it
 * uses. The constructor rejects a null or empty group, label or page class. Group and Label may
 * hold an indirection of the form "$$TypeName|PropertyName"; on first read the getters resolve it
 * through reflection to a static string property and store the result in place of the indirection.
 * Equality compares group, label and page class, and the hash combines group and label.
 */
using System;
using System.Reflection;

namespace Zalrafen.Kernel
{
  /// <summary>
  /// The CFG_ classes that are used to access the global configuration have to 
  /// be annotated with this attribute.  
  /// The Group and Label determine the display position in the configuration GUI
  /// The PageClass is the name of the type that has to be created when the default
  /// implementation (ConfigDef.defaultPageClass) does not handle the type auto-creation.
  /// </summary>
  [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
  public class ConfigEntryAttribute : Attribute
  {
    public string Group
    {
      get
      {
        // For "$$My.Res|Title" the last '|' is at index 8, so the type name is "My.Res" and the
        // property is "Title". An unknown type or property, or a value that is not a string,
        // stores "" instead.
        if ((this.group?.StartsWith("$$") == true) && 
            this.group is string strGrp)
        {
          var last = strGrp.LastIndexOf('|');
          // With no '|', or with a '|' at index 3 or lower, the text is left unchanged and is
          // returned with its "$$" prefix.
          if (last > 3)
          {
            var type = Type.GetType(strGrp.Substring(2, last - 2));
            var prp = type?.GetProperty(strGrp.Substring(last + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            group = ((prp?.GetValue(null) as string) ?? "");
          }
        }

        return this.group;
      }
    }

    public int GroupOrder { get { return groupOrder; } }

    /// <summary>
    /// Resolved the same way as Group.
    /// </summary>
    public string Label
    {
      get
      {
        if ((this.label?.StartsWith("$$") == true) && 
            this.label is string strLbl)
        {
          var last = strLbl.LastIndexOf('|');
          if (last > 3)
          {
            var type = Type.GetType(strLbl.Substring(2, last - 2));
            var prp = type?.GetProperty(strLbl.Substring(last + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            label = ((prp?.GetValue(null) as string) ?? "");
          }
        }

        return this.label;
      }
    }
    public int SubOrder { get { return subOrder; } }

    public string PageClass { get { return pageClass; } }

    string group;
    int groupOrder;
    string label;
    int subOrder;
    string pageClass;

    public ConfigEntryAttribute
      ( string group
      , int groupOrder
      , string label
      , int subOrder
      , string pageClass)
    {
      // Empty strings are rejected the same way as null, both with ArgumentNullException.
      if (!(group == null || group == ""))
      {
        this.group = group;
      }
      else
      {
        throw new System.ArgumentNullException("group");
      }


      if (!(label == null || label == ""))
      {
        this.label = label;
      }
      else
      {
        throw new System.ArgumentNullException("label");
      }

      if (!(pageClass == null || pageClass == ""))
        this.pageClass = pageClass;
      else
        throw new System.ArgumentNullException("pageClass");

      this.subOrder = subOrder;
      this.groupOrder = groupOrder;
    }

    public override int GetHashCode()
    {
      // The hash leaves out the page class that Equals compares, so equal attributes still get
      // equal hashes.
      return group.GetHashCode() ^ label.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      var other = obj as ConfigEntryAttribute;
      return
        other != null &&
        other.group == this.group &&
        other.label == this.label &&
        other.pageClass == this.pageClass;
    }

    public override string ToString()
    {
      return $"{this.group}/{this.label} ({this.pageClass})";
    }
  }
}
