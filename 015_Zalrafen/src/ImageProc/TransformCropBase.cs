/*
 * Defines a crop transform node that keeps no state beyond TransformBase; its attributes list it
 * in the toolbox under Texture with its icon, and its save and load methods add a version marker
 * after the base data.
 */
namespace Zalrafen.ImageProc
{
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;

	#region Crop Transform
	[ClassIcon("Icons.CropBase.png", "Zalrafen.Nodes.Design")]
	[CategoryAttribute("Texture")]
	[VToolBoxItem("Crop", "Crop", "Icons.CropBase.png", "Zalrafen.Nodes.Design", BaseItem = typeof(TransformBase))]
	public class TransformCropBase : TransformBase
	{
		public TransformCropBase(VSite site, string name) : base(site, name)
		{
		}

		protected override void  Serialize( ISerializer serializer, StreamingContext context )
		{
			base.Serialize( serializer, context );
			// The marker follows the base data, so Deserialize must read the base first and only
			// then the version.
			serializer.WriteVersion(1);
		}

		protected override void  Deserialize( IDeserializer deserializer, StreamingContext context )
		{
			base.Deserialize( deserializer, context );
			// Mirrors Serialize: reading the version before the base data would misalign the
			// stream.
			deserializer.ReadVersion(1);
		}
	}
	#endregion
}
