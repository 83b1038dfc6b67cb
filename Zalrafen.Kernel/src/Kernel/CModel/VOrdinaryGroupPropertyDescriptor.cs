/*
 * Presents an OrdinaryProperty that lives inside a property group as a property descriptor.
 * Binding, type, read-only state and attributes come from the OrdinaryProperty, and the value
 * comes from the wrapped VProperty.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
  internal class VOrdinaryGroupPropertyDescriptor : PropertyGroup.VGroupPropertyDescriptor
  {
    OrdinaryProperty ordinaryProperty;
    internal VOrdinaryGroupPropertyDescriptor(OrdinaryProperty ordinaryProperty, object owner, VProperty vProperty)
      : base(ordinaryProperty.Name, owner, vProperty)
    {
      this.ordinaryProperty = ordinaryProperty;
      // Links the VProperty back to this descriptor. The AttributeArray getter below always
      // returns the OrdinaryProperty's array.
      vProperty.SetVPD(this);
      AttributeArray = ordinaryProperty.Attributes;
    }
    public override VBindableAttribute Bindable
    {
      get
      {
        // Unlike the plain descriptor, this one makes a property that is neither input nor output
        // unbindable.
        return ordinaryProperty.IsInput ?
          VBindableAttribute.Default :
          (ordinaryProperty.IsOutput ?
            VBindableAttribute.SourceOnly :
            VBindableAttribute.No);
      }
    }
    protected override System.Attribute[] AttributeArray { get { return ordinaryProperty.Attributes; } }
    public override Type PropertyType { get { return ordinaryProperty.PropertyType; } }
    public override bool IsBrowsable { get { return true; } }
    public override bool IsReadOnly { get { return ordinaryProperty.IsOutput; } }
    public override object GetValue(object component)
    {
      if (ordinaryProperty.PropertyType?.IsEnum == true)
      {
        // The raw value is converted to the enum type; for example, int 2 becomes the member whose
        // value is 2.
        return Enum.ToObject(ordinaryProperty.PropertyType, vProperty.Value);
      }
      else
      {
        return vProperty.Value;
      }
    }
    public override void SetValue(object component, object value)
    {
      vProperty.Value = value;
      // Every write, a reset included, invalidates the property after assigning the value.
      vProperty.Invalidate();
    }
    public override bool CanResetValue(object component)
    {
      var v = GetValue(component);
      return !object.Equals(ordinaryProperty.Default, v);
    }
    public override void ResetValue(object component)
    {
      try
      {
        // Any exception while applying the default is caught, so a reset never throws to the
        // caller.
        SetValue(component, ordinaryProperty.Default);
      }
      catch (Exception)
      {
      }
    }
  }
}
