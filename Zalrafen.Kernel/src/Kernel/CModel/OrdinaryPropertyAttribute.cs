/*
 * Carries the per-field settings of an ordinary property and turns them into the component-model
 * attribute array that OrdinaryProperty builds once and its descriptors return.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Kernel.CModel
{
  internal class OrdinaryPropertyAttribute : OrdinaryMemberAttribute
  {
    /// <summary>
    /// A single argument, text included, lands here as Default; for example,
    /// [OrdinaryProperty("0.5")] gives a text default that OrdinaryProperty later parses. The
    /// two-text constructor is chosen only when two arguments are given.
    /// </summary>
    public OrdinaryPropertyAttribute(object defaultValue = null)
    {
      Default = defaultValue;
    }

    /// <summary>The display name and description are the PropertyGroups strings of these names.</summary>
    public OrdinaryPropertyAttribute(string displayNameResource, string descriptionResource)
    {
      DisplayNameResource = displayNameResource;
      DescriptionResource = descriptionResource;
    }

    public string DisplayNameResource { get; private set; }
    public string DescriptionResource { get; private set; }

    public BGroup BGroup { get; set; } = BGroup.A;
    /// <summary>
    /// IsInput needs some AllInputs bit and no MaskSource bit, and IsOutput needs the reverse. A
    /// BGroup with bits from both masks, or from neither, is neither input nor output.
    /// </summary>
    public bool IsInput { get { return (BGroup & BGroup.AllInputs) != 0 && (BGroup & BGroup.MaskSource) == 0; } }
    public bool IsOutput { get { return (BGroup & BGroup.AllInputs) == 0 && (BGroup & BGroup.MaskSource) != 0; } }
    public object Default { get; set; }
    public object Initial { get; set; }
    public object InitialWhenDeserializing { get; set; }
    public Type PropertyType { get; set; }
    public object Min { get; set; }
    public object Max { get; set; }
    public object Step { get; set; }
    public MinMaxDisplayMode DisplayMode { get; set; }
    public int Sort { get; set; }
    public int Group { get; set; }
    public bool Percentage { get; set; }
    public string Unit { get; set; }
    internal System.Attribute[] CreateAttributes(IEnumerable<Attribute> enumerable)
    {
      var attrList = enumerable.ToList();
      attrList.Add(BrowsableAttribute.Yes);
      // BGroup.None makes the property unbindable; otherwise outputs can act only as binding
      // sources.
      if (BGroup == BGroup.None) attrList.Add(new VBindableAttribute(VBindableSupport.None));
      else attrList.Add(IsOutput ? VBindableAttribute.SourceOnly : VBindableAttribute.Default);
      // A display mode alone is enough to add a MinMaxAttribute, whose limits are then null.
      if (Min != null || Max != null || Step != null || DisplayMode != MinMaxDisplayMode.Unset)
      {
        var mma = new MinMaxAttribute(Min, Max, Step);
        if(DisplayMode != MinMaxDisplayMode.Unset)
        {
          mma.DisplayMode = DisplayMode;
        }
        attrList.Add(mma);
      }
      if (Sort > 0 || Group > 0) attrList.Add(new SortAttribute(Sort, Group));
      if (Percentage) attrList.Add(new PercentageAttribute());
      if (Unit != null) attrList.Add(new UnitAttribute(Unit));
      // A display name missing from the resources falls back to the resource key, while a missing
      // description becomes empty text.
      if (DisplayNameResource != null)
        attrList.Add(new System.ComponentModel.DisplayNameAttribute(PropertyGroups.ResourceManager.GetString(DisplayNameResource, PropertyGroups.Culture) ?? DisplayNameResource));
      if (DescriptionResource != null)
        attrList.Add(new DescriptionAttribute(PropertyGroups.ResourceManager.GetString(DescriptionResource, PropertyGroups.Culture) ?? ""));
      return attrList.ToArray();
    }
  }
}
