/*
 * A serializable value type that carries no data. Its constructor stores nothing, Serialize writes
 * only a version marker of 0, and Deserialize reads that same marker back. It reports the Corners
 * repository style and returns false for IsInterface.
 */
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys
{
	public struct SceneInfo : IVSerializable, IRepositoryStyle
	{
		#region Constructor
		public SceneInfo(VScene scene)
		{
		}
		#endregion

		#region IVSerializable Members

		/// <summary>
		/// Defines the repository style for this class.
		/// </summary>
		public RepositoryStyle Style { get { return RepositoryStyle.Corners; } }

		public bool IsInterface { get { return false; } }

		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(0);
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(0);
		}

		#endregion 
	}
}
