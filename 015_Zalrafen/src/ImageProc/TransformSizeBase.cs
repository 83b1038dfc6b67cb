/*
 * Defines a size transform node that adds no fields to TransformBase; its attributes put it in the
 * Texture toolbox group with its icon, and saving or loading wraps the base data with a trailing
 * version marker.
 */
namespace Zalrafen.ImageProc
{
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	
	#region Size Transform
	[ClassIcon( "Icons.SizeBase.png", "Zalrafen.Nodes.Design" )]
	[CategoryAttribute("Texture")]
	[VToolBoxItem( "Size", "Size", "Icons.SizeBase.png", "Zalrafen.Nodes.Design", BaseItem = typeof(TransformBase) )]
	public class TransformSizeBase : TransformBase
	{
		public TransformSizeBase(VSite site, string name) : base(site, name)
		{
		}

		protected override void  Serialize( ISerializer serializer, StreamingContext context )
		{
			base.Serialize( serializer, context );
			// The version is written last, after all base state, and Deserialize reads it at the
			// same point.
			serializer.WriteVersion(1);
		}

		protected override void  Deserialize( IDeserializer deserializer, StreamingContext context )
		{
			base.Deserialize( deserializer, context );
			// Expects version 1, the only value Serialize writes.
			deserializer.ReadVersion(1);
		}
	}
	#endregion
}
