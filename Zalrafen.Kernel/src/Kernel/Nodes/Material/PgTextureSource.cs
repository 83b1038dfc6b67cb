/*
 * Abstract base for material stage sources backed by a texture. Subclasses supply the texture,
 * report whether it is empty and give its handle. Serialization adds only a version marker after
 * the base data. GetContentAspect gives layout the texture's size.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public abstract class PgTextureSource : PgTextureStageSource
	{

		public abstract VTexture GetTexture();
		public abstract bool GetTextureEmpty();
		public abstract TextureHandle GetTextureHandle();

		public PgTextureSource(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		protected override void CreateMembers()
		{
			base.CreateMembers();
		}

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

		/// <summary>
		/// Does nothing here, so subclasses override it only when they hold a resource to drop.
		/// </summary>
		public virtual void InvalidateResource()
		{
		}

		public virtual bool GetContentAspect(
			Zalrafen.Kernel.Layers.LayoutEngine layout,
			out float w, out float h)
		{
			var tex = GetTexture();
			// The layout is marked as an image even when there is no texture.
			layout.layoutIsImage = true;

			if (tex != null)
			{

				// Width and height are the texture's SizeX and SizeY; with no texture both are 0
				// and the method returns false.
				w = tex.SizeX;
				h = tex.SizeY;

				return true;
			}
			else
			{
				w = 0;
				h = 0;

				return false;
			}
		}

	}
}
