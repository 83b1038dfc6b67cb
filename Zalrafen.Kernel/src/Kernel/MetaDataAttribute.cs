using System;

namespace Zalrafen.Kernel
{
  public class MetaDataAttribute : Attribute
  {
    public string Key { get; private set; }
    public MetaDataAttribute()
    {
    }

    public MetaDataAttribute(string key)
    {
      this.Key = key;
    }

    /// <summary>
    /// The class that holds the texts of the entry (its resources).
    /// </summary>
    public Type ResourceType { get; private set; }

    /// <summary>
    /// The entry's icon: the type whose toolbox icon it shows, or an icon's name; <see cref="Icons"/> when it shows several.
    /// </summary>
    public object Icon { get; set; }

    public Type[] Icons { get; set; }

    public MetaDataAttribute(Type resourceType)
    {
      this.ResourceType = resourceType;
    }

    public MetaDataAttribute(Type resourceType, string key) : this(key)
    {
      this.ResourceType = resourceType;
    }

    /// <summary>
    /// The node's name and category, the categories of its properties in their order and those shown collapsed
    /// (as its IManagedCategories gives them).
    /// </summary>
    public MetaDataAttribute(string name, string category, string[] groups, string[] collapsedGroups)
    {
      this.Name = name;
      this.Category = category;
      this.Groups = groups;
      this.CollapsedGroups = collapsedGroups;
    }

    /// <summary>The node's hint, a text of <see cref="Texts"/>.</summary>
    public MetaDataAttribute(Texts hint)
    {
      this.Hint = hint.ToString();
    }

    public string Name { get; private set; }
    public string Category { get; set; }
    public string[] Groups { get; private set; }
    public string[] CollapsedGroups { get; private set; }
    public string Hint { get; private set; }
    /// <summary>The page of the user manual.</summary>
    public string Help { get; set; }
    /// <summary>The group of nodes the node belongs to.</summary>
    public Texts Group { get; set; }

    /// <summary>Puts what the attribute states into the node's metadata: name, category, hint and manual page.</summary>
    internal void ApplyTo(MetaData.MetaDataItem mdi)
    {
      if (Category != null)
        mdi.LocalCategory = Category;
      if (Name != null)
      {
        mdi.LocalDisplayName = Name;
        var tb = mdi.LocalToolbox;
        mdi.LocalToolbox = new MetaData.MetaDataItem.ToolboxClass(Name, tb?.DefaultName, tb?.Icon, tb?.Base, tb?.Parent, tb?.WizardType, tb?.WizardBaseType);
      }
      if (Hint != null)
        mdi.Help.Add(new MetaData.MetaDataItem.DynamicHelp(Icon as string, mdi.LocalToolbox?.Name, Hint));
      if (Help != null)
        mdi.Help.Add(new MetaData.MetaDataItem.UserManual(Help, Hint));
    }
  }

  /// <summary>The texts that metadata attributes name; each text is its own name.</summary>
  public enum Texts
  {
    EXCEL_CATEGORY,
    EXCEL_RANGE_ARRAy_HINT,
  }
}
