/*
 * Passes one float straight through. When validation finds input group A flagged, it copies Input
 * into Output and flags output group a, so bound consumers receive the new value before base
 * validation runs.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
	[MetaData]
	public class Dummy : VComponent
	{
		protected VSingle _Input;
		VSingle _Output;

		protected override BGroup InputGroups
		{
			get { return BGroup.A; }
		}

		[VCategory("Value")]
		[System.ComponentModel.DefaultValue(null)]
		public float Input { get { return _Input.Value; } set { _Input.SetValue(value); } }

		[VBindable(VBindableSupport.Source)]
		public float Output { get { return _Output.Value; } }

		public Dummy (VSite site, string name) : base (site, name)
		{
			// Input is tagged with group A, the group InputGroups reports. Output is tagged with
			// group a, which ValidateComponent2 raises after the copy.
			this._Input = new VSingle(BGroup.A, this, 0);
			this._Output = new VSingle(BGroup.a, this, 0);
		}

		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(this._Input);
			serializer.Write(this._Output);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// Reads must follow the write order in Serialize: base data, version 1, Input, then
			// Output.
			this._Input = (VSingle)deserializer.ReadObject();
			this._Output = (VSingle)deserializer.ReadObject();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				_Output.SetValue(_Input.Value);
				groups |= BGroup.a;
			}
			return base.ValidateComponent2(renderer, device, groups);
		}
	}
}
