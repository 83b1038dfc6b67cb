/*
 * Input variant of the GPIO component. It adds only the Z group to the base class's invalid groups
 * and marks its serialized data with version 1, which Deserialize must read back after the base
 * data.
 */
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.DeviceIO
{
	[MetaData]
	public class GPIO_Input : GPIO, IValueGenerator
	{
		protected override BGroup InputGroups => invalidGroups | BGroup.Z;

		public GPIO_Input(VSite site, string name) : base(site, name) { }

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
		}
	}
}
