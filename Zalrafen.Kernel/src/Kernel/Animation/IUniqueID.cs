using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// An object with an identity that is written and read apart from its data, so two copies can
	/// be told to be the same (id and generation equal).
	/// </summary>
	public interface IUniqueID
	{
		void SerializeUniqueID(ISerializer serializer, StreamingContext context);
		void DeserializeUniqueID(IDeserializer deserializer, StreamingContext context);
		bool CompareUID(object with);
	}
}
