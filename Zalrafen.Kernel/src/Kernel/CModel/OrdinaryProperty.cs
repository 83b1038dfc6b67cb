/*
 * Turns a VProperty-typed field marked with OrdinaryPropertyAttribute into a live property of its
 * owner. The constructor matches the field type against a table of supported kinds, derives the
 * value type, converts the attribute's limits and values to that type, and builds the attribute
 * array once. Construct creates the VProperty when the field is empty. Construct and Deserialize
 * both hand the property to SetVPropertyAndCreatePD, which stores it and attaches a descriptor
 * through which its value is read and written.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Drawing;
using Zalrafen.Kernel.IO;
using SlimDX;
using Zalrafen.Kernel.Gfx.Gradients;

namespace Zalrafen.Kernel.CModel
{
  internal class OrdinaryProperty : OrdinaryMember
  {
    /// <summary>
    /// One row of the kind table: the type or open generic type it matches, a factory taking the
    /// component, the optional property group, the BGroup and the field type, a function deriving
    /// the value type, and an optional fallback default.
    /// </summary>
    private class SupportedPropertyType
    {
      public Type PType;
      public Func<VComponent, PropertyGroup, BGroup, Type, VProperty> Create;
      public Func<Type, Type> GetAutoType;
      public Func<object> GetDefault;
    }
    /// <summary>
    /// Rows are checked in order and the first match wins. A non-generic subclass of, for example,
    /// VSingle finds no row, so the constructor throws. Only the VMatrix and VGradient rows supply
    /// a fallback default.
    /// </summary>
    private static SupportedPropertyType[] supportedPropertyTypes =
    {
      new SupportedPropertyType
      {
        PType = typeof(VSingle),
        GetAutoType = vpt => typeof(float),
        Create = (cOwner, pgOwner, bg, vpt) => new VSingle(bg, cOwner, 0f),
      },
      new SupportedPropertyType
      {
        PType = typeof(VInt32),
        GetAutoType = vpt => typeof(int),
        Create = (cOwner, pgOwner, bg, vpt) => new VInt32(bg, cOwner, 0),
      },
      new SupportedPropertyType
      {
        PType = typeof(VString),
        GetAutoType = vpt => typeof(string),
        Create = (cOwner, pgOwner, bg, vpt) => new VString(bg, cOwner, ""),
      },
      new SupportedPropertyType
      {
        PType = typeof(VBoolean),
        GetAutoType = vpt => typeof(bool),
        Create = (cOwner, pgOwner, bg, vpt) => new VBoolean(bg, cOwner, false),
      },
      new SupportedPropertyType
      {
        PType = typeof(VUri),
        GetAutoType = vpt => typeof(Uri),
        Create = (cOwner, pgOwner, bg, vpt) => new VUri(bg, cOwner),
      },
      new SupportedPropertyType
      {
        PType = typeof(VColor),
        GetAutoType = vpt => typeof(Color),
        Create = (cOwner, pgOwner, bg, vpt) => new VColor(bg, cOwner, Color.Black),
      },
      new SupportedPropertyType
      {
        PType = typeof(VMatrix),
        GetAutoType = vpt => typeof(Matrix),
        Create = (cOwner, pgOwner, bg, vpt) => new VMatrix(bg, cOwner, Matrix.Identity),
        GetDefault = () => Matrix.Identity,
      },
      new SupportedPropertyType
      {
        PType = typeof(VGradient),
        GetAutoType = vpt => typeof(ImmutableGradient),
        Create = (cOwner, pgOwner, bg, vpt) => new VGradient(bg, cOwner),
        GetDefault = () => new ImmutableGradient(new Gradient()),
      },
      new SupportedPropertyType
      {
        PType = typeof(VController<>),
        GetAutoType = vpt => vpt.GetGenericArguments()[0],
        Create = (cOwner, pgOwner, bg, vpt) => Activator.CreateInstance(vpt, bg, cOwner, null) as VProperty,
      },
      new SupportedPropertyType
      {
        PType = typeof(VResourceProperty<>),
        GetAutoType = vpt => vpt.GetGenericArguments()[0],
        Create = (cOwner, pgOwner, bg, vpt) => Activator.CreateInstance(vpt, bg, cOwner) as VProperty,
      },
      new SupportedPropertyType
      {
        PType = typeof(VArray<>),
        GetAutoType = vpt => vpt.GetGenericArguments()[0].MakeArrayType(),
        Create = (cOwner, pgOwner, bg, vpt) => Activator.CreateInstance(vpt, bg, cOwner, null) as VProperty,
      },
      new SupportedPropertyType
      {
        PType = typeof(VValueType<>),
        GetAutoType = vpt => vpt.GetGenericArguments()[0],
        Create = (cOwner, pgOwner, bg, vpt) => Activator.CreateInstance(vpt, bg, cOwner) as VProperty,
      },
      new SupportedPropertyType
      {
        PType = typeof(VGroupProperty<>),
        Create = (cOwner, pgOwner, bg, vpt) =>
        {
          // The closed type is rebuilt from the field's type argument. The property group is
          // passed as owner when there is one, otherwise the component; for example, a
          // VGroupProperty<Foo> field inside a group is owned by that group.
          var pt = typeof(VGroupProperty<>).MakeGenericType(vpt.GetGenericArguments()[0]);
          return Activator.CreateInstance(pt, (object)pgOwner ?? cOwner, bg) as VProperty;
        },
        GetAutoType = vpt => vpt.GetGenericArguments()[0],
      },
      new SupportedPropertyType
      {
        PType = typeof(VGroupPropertyList<>),
        Create = (cOwner, pgOwner, bg, vpt) =>
        {
          var pt = typeof(VGroupPropertyList<>).MakeGenericType(vpt.GetGenericArguments()[0]);
          return Activator.CreateInstance(pt, (object)pgOwner ?? cOwner, bg) as VProperty;
        },
        GetAutoType = vpt => typeof(IGroupPropertyList<>).MakeGenericType(vpt.GetGenericArguments()[0]),
      }
    };
    public static OrdinaryProperty Create(FieldInfo fld, OrdinaryPropertyAttribute attr)
    {
      if (attr == null) return null;
      // A field whose type is not a VProperty is rejected with null. A VProperty type with no
      // matching row throws later, in the constructor.
      if (!typeof(VProperty).IsAssignableFrom(fld.FieldType)) return null;
      return new OrdinaryProperty(fld, attr);
    }
    public override void Serialize(object owner, ISerializer serializer)
    {
      var vProperty = fld.GetValue(owner) as VProperty;

        serializer.Write(this.Name);
      serializer.Write(vProperty);
    }
    public override IMember Deserialize(object owner, IDeserializer deserializer)
    {
      var vProperty = deserializer.ReadObject() as VProperty;
      SetVPropertyAndCreatePD(owner, vProperty);

      return vProperty;
    }
    public System.Attribute[] Attributes { get; private set; }
    private OrdinaryProperty(FieldInfo fld, OrdinaryPropertyAttribute attr) : base(fld.DeclaringType)
    {
      this.fld = fld;
      this.attr = attr;
      // Generic fields match on their generic type definition; for example, VArray<float> matches
      // the VArray<> row and derives float[].
      spt = supportedPropertyTypes.FirstOrDefault(spt => fld.FieldType == spt.PType ||
        (fld.FieldType.IsGenericType &&
        fld.FieldType.GetGenericTypeDefinition() == spt.PType));
      if (spt == null)
      {
        throw new Exception(string.Format("OrdinaryProperty failed: unsupported VProperty {0}", fld.FieldType));
      }
      // autoType must be set before the adjustments below, because they read PropertyType, which
      // falls back to autoType when the attribute names no type.
      autoType = spt.GetAutoType(fld.FieldType);
      // Limits are written as literals of any number type (Min = 0, Max = 0.5f); MinMaxAttribute
      // takes them in one type, the property's.
      attr.Min = AdjustLimit(attr.Min);
      attr.Max = AdjustLimit(attr.Max);
      attr.Step = AdjustLimit(attr.Step);
      // This runs after the limits are converted, so the MinMaxAttribute it builds gets the
      // converted values.
      Attributes = attr.CreateAttributes(fld.GetCustomAttributes());
      defaultValue = AdjustValue(attr.Default);
      initialValue = AdjustValue(attr.Initial);
      initialValueWhenDeserializing = AdjustValue(attr.InitialWhenDeserializing);
    }
    /// <summary>
    /// Text is parsed with the converter for PropertyType in the invariant culture; for example,
    /// "0.5" on a float property becomes 0.5f. Values that are not text, and text for string
    /// properties, pass through unchanged.
    /// </summary>
    private object AdjustValue(object value)
    {
      // An empty text ([OrdinaryProperty("")]) gives no value.
      if (value is string && PropertyType != typeof(string))
        return ((string)value).Length == 0 ? null : TypeDescriptor.GetConverter(PropertyType)?.ConvertFromInvariantString((string)value);
      return value;
    }
    private object AdjustLimit(object value)
    {
      // Only primitive property types are converted: an int limit 0 on a float property becomes
      // 0f, while limits on a Color property stay as given.
      if (value is IConvertible && PropertyType.IsPrimitive && value.GetType() != PropertyType)
        return Convert.ChangeType(value, PropertyType, System.Globalization.CultureInfo.InvariantCulture);
      return value;
    }
    public override string Name { get { return fld.Name; } }
    public override string Category { get { return attr.Category; } }
    /// <summary>
    /// Each getter falls back to the one before it. With no attribute values, a VMatrix property
    /// gives Matrix.Identity for all three, while a VSingle property gives null.
    /// </summary>
    public object Default { get { return defaultValue ?? spt.GetDefault?.Invoke(); } }
    public object Initial { get { return initialValue ?? Default; } }
    public object InitialWhenDeserializing { get { return initialValueWhenDeserializing ?? Initial; } }
    public override bool AutoHide { get { return attr.AutoHide; } }
    public bool IsInput { get { return attr.IsInput; } }
    public bool IsOutput { get { return attr.IsOutput; } }
    public Type PropertyType { get { return attr.PropertyType ?? autoType; } }
    /// <summary>
    /// Returns false only when the field is empty and the owner has no component; an existing value
    /// is kept and counts as success.
    /// </summary>
    public override bool Construct(object owner, bool deserializing, bool silent)
    {
      var vProperty = GetVProperty(owner);
      if (vProperty == null)
      {
        var pgOwner = GetPropertyGroup(owner);
        var cOwner = GetComponent(owner);
        if (cOwner == null) return false;
        vProperty = spt.Create(cOwner, pgOwner, attr.BGroup, fld.FieldType);
        vProperty.Favored = attr.Favored;
        // The chosen value is applied through the descriptor's SetValue, so the new property is
        // also invalidated.
        SetVPropertyAndCreatePD(owner, vProperty, deserializing ? InitialWhenDeserializing : Initial);
      }
      return vProperty != null;
    }
    /// <summary>
    /// The field is set before the descriptor is built, so the descriptor and GetVProperty see the
    /// same object. A null initial value, as passed by Deserialize, keeps the property's own value,
    /// such as 0f for a new VSingle or the value read from the stream.
    /// </summary>
    private void SetVPropertyAndCreatePD(object owner, VProperty vProperty, object initialValue = null)
    {
      fld.SetValue(owner, vProperty);
      // Members inside a property group get a group descriptor. Other members get a plain
      // descriptor, which is also added to the component's property list.
      if (IsPgMember)
      {
        var pd = new VOrdinaryGroupPropertyDescriptor(this, owner, vProperty);
        if (initialValue != null) pd.SetValue(owner, initialValue);
      }
      else
      {
        var pd = new VOrdinaryPropertyDescriptor(this, owner, vProperty);
        var cOwner = GetComponent(owner);
        cOwner.Properties.Add(pd);
        if (initialValue != null) pd.SetValue(owner, initialValue);
      }
    }
    public VProperty GetVProperty(object owner) { return fld.GetValue(owner) as VProperty; }
    private FieldInfo fld;
    private OrdinaryPropertyAttribute attr;
    private SupportedPropertyType spt;
    private object defaultValue;
    private object initialValue;
    private object initialValueWhenDeserializing;
    private Type autoType;
  }
}
