/*
 * Marks a property or field with the name of a converter, stored as a string; two such attributes
 * are equal when their converter names match.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
  public class CustomDisplayNameAttribute : Attribute
  {
    public string Converter { get; private set; }

    public CustomDisplayNameAttribute(string conveter)
    {
      Converter = conveter;
    }

    public override bool Equals(object obj)
    {
      if (obj == this) return true;
      CustomDisplayNameAttribute other = obj as CustomDisplayNameAttribute;
      if (other == null) return false;
      // String equality compares by value, so two attributes with null converter names are also
      // equal.
      return other.Converter == Converter;
    }

    public override int GetHashCode()
    {
      // A null converter name hashes to zero, so null compares and hashes consistently.
      return Converter != null ? Converter.GetHashCode() : 0;
    }
  }
}
