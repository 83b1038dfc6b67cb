/*
 * Exposes one float as a node value stored in a VSingle in group A. BaseValue's validation calls
 * ValuesEqual, which compares the value with a cached copy, so Changed is queued only when the
 * value differs from the last one seen. After deserialization the cache holds the loaded value.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
	[PropertyBindingTransformer(typeof(float), typeof(VSingle), "Value", "Value")]
	[MetaData]
	public class FloatValue : BaseValue
	{

		protected VSingle _Value;

		private float? prevValue;

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A;
			}
		}

		public FloatValue(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
		{

			_Value = new VSingle(BGroup.A, this, 0f);
			_Value.Favored = true;

		}

		public override string GetToolTip()
		{
			return _Value.Value.ToString();
		}

		/// <summary>
		/// The first call, with an empty cache, and any call after a change store the current value
		/// and return false. For example, a cache of 0 and a value of 0.25 store 0.25 and return
		/// false, and an immediate repeat returns true. NaN never compares equal, so it counts as a
		/// change each time.
		/// </summary>
		protected override bool ValuesEqual()
		{

			if (prevValue.HasValue)
			{
				if (prevValue.Value == _Value.Value)
				{
					return true;
				}
			}
			prevValue = _Value.Value;

			return false;
		}

		[VCategory("Value")]
		[DefaultValue(0f)]
		public float Value
		{
			get
			{
				return _Value.Value;
			}
			set
			{
				_Value.SetValue(value);
			}
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1); // increment version number here!

			serializer.Write(_Value);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1); // increment version number here!

			_Value = (VSingle)deserializer.ReadObject();
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			// Seeding here keeps a freshly loaded node from queuing Changed on its first
			// validation.
			prevValue = _Value.Value;
		}
	}
}
