/*
 * Abstract base for components that expose a texture resource: it owns a VResourceProperty typed
 * to VResTexture and exposes its value as a bindable Texture source. Serialize writes version 1
 * and then the property after the base state, and Deserialize must read them in the same order.
 * Tooltip requests go to GetToolTip.
 */
using Zalrafen.Kernel;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
namespace Zalrafen.ImageProc
{
	[MetaData]
	public abstract class TextureBase : VComponent, IToolTipProvider
	{
		protected VResourceProperty _Texture;

		[VCategory("Texture")]
		[VBindable(VBindableSupport.Source)]
		public Zalrafen.Kernel.Gfx.VResTexture Texture { get { return (Zalrafen.Kernel.Gfx.VResTexture)_Texture.Value; } }

		internal VResourceProperty TextureProperty { get { return _Texture; } }

		public TextureBase(VSite site, string name)
			: base(site, name)
		{
			_Texture = new VResourceProperty(BGroup.a, this, typeof(Zalrafen.Kernel.Gfx.VResTexture));
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_Texture);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			// Replaces the property instance created in the constructor with the stored one.
			_Texture = (VResourceProperty)deserializer.ReadObject();
		}


		string IToolTipProvider.GetToolTipText()
		{
			return GetToolTip();
		}
	}
}
