/*
 * Derives the length, emptiness and whitespace-emptiness of the string flowing through this
 * expression and exposes them as read-only bindable properties. The constructor creates the value
 * holders, Serialize and Deserialize persist them in a fixed order after the base data, and
 * ValidateA refreshes them while passing the input through unchanged.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;


namespace Zalrafen.Basics.Expression
{
	[Zalrafen.Kernel.MetaData()]
	public class StringExprLength : StringExpressionBase
	{
		protected VInt32 _Length;
		[VBindable(VBindableSupport.Source), VCategory("String"), Sort(11)]
		public int Length { get { return _Length.Value; } }

		protected VBoolean _IsEmpty;
		[VBindable(VBindableSupport.Source), VCategory("String"), Sort(12)]
		public bool IsEmpty { get { return _IsEmpty.Value; } }

		protected VBoolean _IsEmptyWhitespace;
		[VBindable(VBindableSupport.Source), VCategory("String"), Sort(12)]
		public bool IsEmptyWhitespace { get { return _IsEmptyWhitespace.Value; } }

		#region Constructor & (De)Serialization
		public StringExprLength(VSite site, string name) : base(site, name) 
		{
			_Length = new VInt32(BGroup.a, this, 0);
			_IsEmpty = new VBoolean(BGroup.a, this, true);
			_IsEmptyWhitespace = new VBoolean(BGroup.a, this, true);
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)	
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);
			serializer.Write(_Length);
			serializer.Write(_IsEmpty);
			serializer.Write(_IsEmptyWhitespace);
		}
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			// Reads must follow the same order as the writes in Serialize.
			_Length = (VInt32)deserializer.ReadObject();
			_IsEmpty = (VBoolean)deserializer.ReadObject();
			_IsEmptyWhitespace = (VBoolean)deserializer.ReadObject();
		}
		#endregion

		protected override string ValidateA(VRenderer renderer, VDevice device, string input, ref bool forceChanged)
		{

			// Null and "" both leave l at 0, so IsEmpty is true for a null input.
			int l = 0;
			if (input != null && input != "")
				l = input.Length;

			// The non-short-circuit | makes every SetValue run even once forceChanged is already
			// true.
			forceChanged = _Length.SetValue(l) | forceChanged;
			forceChanged = _IsEmpty.SetValue(l == 0) | forceChanged;
			// A whitespace-only input such as "  " gives Length 2, IsEmpty false and
			// IsEmptyWhitespace true.
			forceChanged = _IsEmptyWhitespace.SetValue(string.IsNullOrWhiteSpace(input)) | forceChanged;

			return input;
		}

	}

}
