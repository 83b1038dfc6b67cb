using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// The stops of a slice; written and read with the slice.
	/// </summary>
	[System.ComponentModel.Localizable(false)]
	public sealed class StopCollection : IVSerializable
	{
		private Slice slice;

		/// <summary>Used only when deserializing.</summary>
		private StopCollection() { }

		public StopCollection(Slice slice)
		{
			if (slice == null) throw new ArgumentNullException("slice");
			this.slice = slice;
		}

		public Slice Slice { get { return slice; } }

		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(slice);
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			slice = (Slice)deserializer.ReadObject();
		}
	}
}
