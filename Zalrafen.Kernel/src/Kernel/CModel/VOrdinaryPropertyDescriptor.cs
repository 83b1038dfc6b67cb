/*
 * Presents an OrdinaryProperty owned directly by a component as a property descriptor. Outputs are
 * read-only and bind only as sources, all other properties bind normally, and values pass through
 * the wrapped VProperty unchanged.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
  internal class VOrdinaryPropertyDescriptor : VPropertyDescriptor
  {
    OrdinaryProperty ordinaryProperty;
    internal VOrdinaryPropertyDescriptor(OrdinaryProperty ordinaryProperty, object owner, VProperty vProperty)
      : base(ordinaryProperty.Name, owner, vProperty)
    {
      this.ordinaryProperty = ordinaryProperty;
      // Links the VProperty back to this descriptor. The AttributeArray getter reads the
      // OrdinaryProperty's array on each access.
      vProperty.SetVPD(this);
      AttributeArray = ordinaryProperty.Attributes;
    }
    public override VBindableAttribute Bindable { get { return ordinaryProperty.IsOutput ? 
        VBindableAttribute.SourceOnly : 
        VBindableAttribute.Default; } }
    protected override System.Attribute[] AttributeArray { get { return ordinaryProperty.Attributes; } }
    public override Type PropertyType { get { return ordinaryProperty.PropertyType; } }
    public override bool IsBrowsable { get { return true; } }
    public override bool IsReadOnly { get { return ordinaryProperty.IsOutput; } }
    public override string Category { get { return ordinaryProperty.Category; } }
    public override object GetValue(object component)
    {
      return vProperty.Value;
    }
    public override void SetValue(object component, object value)
    {
      vProperty.Value = value;
      vProperty.Invalidate();
    }
    /// <summary>
    /// A reset is offered whenever object.Equals finds the value different from Default, so with a
    /// null Default any non-null value can be reset.
    /// </summary>
    public override bool CanResetValue(object component) { return !object.Equals(ordinaryProperty.Default, GetValue(component)); }
    public override void ResetValue(object component)
    {
      try
      {
        SetValue(component, ordinaryProperty.Default);
      }
      catch {}
    }
  }
}
