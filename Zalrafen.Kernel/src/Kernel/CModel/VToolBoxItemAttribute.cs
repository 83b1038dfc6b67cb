/*
 * Describes how a class appears in a toolbox: its display name, default instance name, icon
 * resource and that resource's assembly, base and parent item types, and optional wizard type
 * names. An item counts as a toolbox item only when its name is non-empty. The parameterless
 * instance No is the default value, and IsDefaultAttribute compares against it. FromMetaDataItem
 * builds the same description from metadata and resolves base and parent from friendly names.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
	[AttributeUsage (AttributeTargets.Class)]
	public class VToolBoxItemAttribute : Attribute
	{
	  public static readonly VToolBoxItemAttribute No = new VToolBoxItemAttribute();

	  Type baseItem = null;

	  Type parentItem = null;

	  /// <summary>
	  /// Gets or sets BaseItem.
	  /// </summary>
	  public Type BaseItem
	  {
	    get { return baseItem; }
	    set { baseItem = value; }
	  }

    public bool HasBaseItem
    {
      get
      {
        return BaseItem != null;
      }
    }

	  /// <summary>
	  /// Gets or sets ParentItem.
	  /// </summary>
	  public Type ParentItem
	  {
	    get { return parentItem; }
	    set { parentItem = value; }
	  }

	  public bool HasParentItem
	  {
	    get
	    {
	      return ParentItem != null;
	    }
	  }

	  string name = null;

	  string defaultName = null;

	  string icon = null;

	  public string Name { get { return name; } }
	  public string DefaultName { get { return defaultName; } }
	  /// <summary>
	  /// No, and any attribute whose name is null or "", is not a toolbox item.
	  /// </summary>
	  public bool IsToolBoxItem { get { return !string.IsNullOrEmpty(name); } }

	  public string Icon { get { return icon; } }
	  /// <summary>The assembly that holds the icon resource; null: the item type's own assembly.</summary>
	  public string IconAssembly { get { return iconAssembly; } }
	  string iconAssembly = null;
	  public bool HasIcon { get { return icon != null; } }



    string wizardType = null;
    string wizardBaseType = null;

    /// <summary>
    /// Gets or sets WizardType.
    /// </summary>
    public string WizardType
    {
      get { return wizardType; }
      set { wizardType = value; }
    }

    /// <summary>
    /// Gets or sets WizardBaseType.
    /// </summary>
    public string WizardBaseType
    {
      get { return wizardBaseType; }
      set { wizardBaseType = value; }
    }





	  public VToolBoxItemAttribute()
	  {
	    this.name = null;
	    this.icon = null;
	  }

    public VToolBoxItemAttribute(string name):
      this(name, null, null)
    {
    }

    public VToolBoxItemAttribute (string name, string defaultName):
      this(name, defaultName, null)
    {
    }

	  public VToolBoxItemAttribute (string name, string defaultName, string icon)
	  {
	    // Only null is rejected. An empty name is accepted and gives an attribute for which
	    // IsToolBoxItem is false.
	    if (name == null) throw new ArgumentNullException ("name");
	    this.name = name;
      this.defaultName = defaultName;
	    this.icon = icon;
	  }

	  public VToolBoxItemAttribute (string name, string defaultName, string icon, string iconAssembly):
	    this(name, defaultName, icon)
	  {
	    this.iconAssembly = iconAssembly;
	  }

	  /// <summary>
	  /// Only base item, name, default name and icon take part. Parent item, icon assembly and the
	  /// wizard fields are ignored, so attributes differing only there are equal.
	  /// </summary>
	  public override bool Equals (object obj)
	  {
	    if (obj == this) return true;
	    VToolBoxItemAttribute other = obj as VToolBoxItemAttribute;
	    if (other == null) return false;
	    return
        other.baseItem == baseItem &&
        other.name == name &&
        other.defaultName == defaultName &&
        other.icon == icon;
	  }

	  /// <summary>
	  /// baseItem is left out of the hash. Equal attributes still hash the same, because the hashed
	  /// fields are part of equality.
	  /// </summary>
	  public override int GetHashCode ()
	  {
	    return
        (name != null ? name.GetHashCode() : 0) ^
        (defaultName != null ? defaultName.GetHashCode() : 0) ^
        (icon != null ? icon.GetHashCode() : 0);
	  }

	  public override bool IsDefaultAttribute ()
	  {
	    // An attribute with no base item, name, default name or icon counts as default.
	    return Equals (No);
	  }

	  public static VToolBoxItemAttribute FromMetaDataItem(Kernel.MetaData.MetaDataItem.ToolboxClass tb)
	  {
	    // Uses the parameterless constructor, so the name is not checked for null. Fields without
	    // a public setter are assigned directly.
	    VToolBoxItemAttribute tba = new VToolBoxItemAttribute();
	    // Base and parent types are resolved from the metadata's friendly names.
	    tba.baseItem = Kernel.MetaData.MetaDataManager.FromFriendlyName(tb.Base);
	    tba.parentItem = Kernel.MetaData.MetaDataManager.FromFriendlyName(tb.Parent);
	    tba.name = tb.Name;
	    tba.defaultName = tb.DefaultName;
	    tba.icon = tb.Icon;
	    tba.wizardType = tb.WizardType;
	    tba.wizardBaseType = tb.WizardBaseType;

      return tba;
	  }
	}
}
