/*
 * Wraps a VProperty as an external. Its data type and writability come from the property's
 * descriptor. GetValue and SetValue go straight to the property's Value. ExternalType maps the
 * data type to a remoting type and flags properties that cannot be written.
 */
namespace Zalrafen.Kernel.CModel {
	using System;
	using Zalrafen.Kernel.Remoting;

	/// <summary>
	/// Exposes a property: always readable from outside, writable unless the property is
	/// read-only.
	/// </summary>
	public class VExternalProperty : VExternal {

		public VProperty Property { get { return (VProperty)owner; } }

		protected override IVComponent OwnerComponent { get { return Property.Owner; } }

		public override VExternalType ExternalType {
			get {
				VExternalType t;
				Type dt = DataType;
				// Types outside this list, and a null type, end as plain Property; long, short and
				// byte all give Integer.
				if (dt == typeof(string)) t = VExternalType.String;
				else if (dt == typeof(float) || dt == typeof(double)) t = VExternalType.Float;
				else if (dt == typeof(int) || dt == typeof(long) || dt == typeof(short) || dt == typeof(byte)) t = VExternalType.Integer;
				else if (dt == typeof(bool)) t = VExternalType.Boolean;
				else if (dt == typeof(System.Drawing.Color)) t = VExternalType.Color;
				else if (dt != null && dt.IsEnum) t = VExternalType.Enum;
				else t = VExternalType.Property;
				// A read-only descriptor makes the property no input, so ReadOnly is or-ed onto
				// its type; for example, a read-only int gives Integer | ReadOnly.
				return IsInput ? t : t | VExternalType.ReadOnly;
			}
		}

		public override string Title { get { return "Property"; } }
		public override string RealName { get { return Property.Name; } }
		public override bool IsInput { get { return !Property.PropertyDescriptor.IsReadOnly; } }
		public override bool IsOutput { get { return true; } }
		public override bool IsPureData { get { return true; } }
		public override Type DataType { get { return Property.PropertyDescriptor.PropertyType; } }
		public override IVComponent Component { get { return Property.Owner; } }

		public object GetValue () {
			return Property.Value;
		}

		public void SetValue (object value) {
			Property.Value = value;
		}

		public VExternalProperty (VProperty property) : base (property) {
		}
	}
}
