/*
 * Supplies readable names for values and types. For an enum value, the name comes first from a
 * resource string keyed by "ENUM_" plus the enum's full type name and member name. Failing that,
 * it comes from a DisplayNameAttribute on the enum field, and then from ToString. For any other
 * object, the name comes from a DisplayNameAttribute on its type (inherited ones included),
 * otherwise from ToString. NameValuePair pairs such a name with its value for list binding, and
 * its equality depends only on the value.
 */
using System;
using System.Reflection;

namespace Zalrafen.Kernel.CModel
{
  [AttributeUsage(AttributeTargets.All)]
  public class DisplayNameAttribute : Attribute
  {
    string displayName;
    public string DisplayName { get { return displayName; } }

    public DisplayNameAttribute(string displayName)
    {
      this.displayName = displayName;
    }

	  public override bool Equals (object obj)
	  {
	    if (obj == this) return true;
	    DisplayNameAttribute other = obj as DisplayNameAttribute;
	    if (other == null) return false;
	    return other.displayName == displayName;
	  }

	  public override int GetHashCode ()
	  {
	    return displayName == null ? 0 : displayName.GetHashCode ();
	  }

    public static NameValuePair GetNameValuePair(object obj)
    {
      return new NameValuePair(GetDisplayName(obj), obj);
    }

    public static string GetDisplayName(object obj)
    {
      if (obj == null) return null;

      Type t = obj.GetType();

      if (t.IsEnum)
      {
        // An enum value that is not a single named member has ToString text that is no field name.
        // For example, 3 on an enum with only A = 1 and B = 2 gives "3" or "A, B". GetField then
        // returns null, and that raw text is returned.
        FieldInfo fi = t.GetField(obj.ToString());
        if (fi == null) return obj.ToString();

        string s = SR.ResourceManager.GetString ("ENUM_" + t.FullName + "." + fi.Name);
        if (s != null) return s;

        object[] attrs = fi.GetCustomAttributes(typeof(DisplayNameAttribute), false);
        if (attrs.Length == 0) return obj.ToString();
        return ((DisplayNameAttribute)attrs[0]).DisplayName;
      }
      else
      {
        object[] attrs = t.GetCustomAttributes(typeof (DisplayNameAttribute), true);
        if (attrs.Length == 0) return obj.ToString();
        return ((DisplayNameAttribute)attrs[0]).DisplayName;
      }
    }
  }

  public class NameValuePair
  {
    string _name;

    public string Name { get { return _name; } }

    public const string DisplayMemberName = "Name";

    object _value;

    public object Value { get { return _value; } }

    public const string ValueMemberName = "Value";

    public NameValuePair(string name, object value)
    {
      _name = name;
      _value = value;
    }

	  public override int GetHashCode ()
	  {
	    return _value == null ? 0 : _value.GetHashCode ();
	  }

	  public override bool Equals (object obj)
	  {
	    // Two pairs with the same value but different names are equal, which matches GetHashCode
	    // using only the value.
	    return obj is NameValuePair && Equals (((NameValuePair)obj)._value, _value);
	  }

	  public override string ToString ()
	  {
	    return _name;
	  }
  }
}
