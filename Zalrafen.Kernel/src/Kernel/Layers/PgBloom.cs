/*
 * Abstract property group that writes a version marker after its base data and offers an empty,
 * overridable hook for adding 3D effects.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;


namespace Zalrafen.Kernel.Layers
{
	#region class PgBloom

	[MetaData]
	public abstract class PgBloom : DeferrablePropertyGroup
	{
		#region Constructor

		public			PgBloom	(				IGroupProperty	groupProperty,
														PropertyGroupPreset	preset)
												:	base (				groupProperty,	preset)
		{
		}

		#endregion
		#region Internal

		protected override void CreateMembers()
		{
			base.CreateMembers();
		}

		#endregion
		#region IO

		protected override	void	Serialize	(	ISerializer		serializer,
													System.Runtime.Serialization.StreamingContext	context)
		{
			base.Serialize (serializer, context);
			// The marker follows the base data, so Deserialize must read it at the same point to
			// keep the stream aligned.
			serializer.WriteVersion(1);
		}

		protected override	void	Deserialize	(	IDeserializer	deserializer,
													System.Runtime.Serialization.StreamingContext	context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion(1);
		}

		#endregion
		#region Virtual

		/// <summary>
		/// Does nothing here, and this default never invokes prepare; subclasses override it.
		/// </summary>
		public	virtual void Add3dEffects		(				IppBuilder	bld,
													LayoutEngine 	layout, 
													System.Action 	prepare)
		{

		}

		#endregion
	}

	#endregion
}
