using System;

// Data items of the scene model that the kernel's data channels create for array properties,
// and the default value an item may carry.
namespace Zalrafen.Remoting4.SceneModel
{
	/// <summary>A data item that knows its default value.</summary>
	public interface IDataItemDefaultValue
	{
		object Default { get; }
	}

	/// <summary>A property whose value is an array; the length limits are optional.</summary>
	public abstract class ArrayProperty : Property
	{
		protected ArrayProperty(Type elementType) : base(elementType.MakeArrayType()) { }

		public uint? MinLength { get; set; }
		public uint? MaxLength { get; set; }
	}

	public class BooleanArray : ArrayProperty { public BooleanArray() : base(typeof(bool)) { } }
	public class IntegerArray : ArrayProperty { public IntegerArray() : base(typeof(int)) { } }
	public class FloatArray : ArrayProperty { public FloatArray() : base(typeof(float)) { } }
	public class DoubleArray : ArrayProperty { public DoubleArray() : base(typeof(double)) { } }
	public class ByteArray : ArrayProperty { public ByteArray() : base(typeof(byte)) { } }
	public class StringArray : ArrayProperty { public StringArray() : base(typeof(string)) { } }
}
