using System;
using SlimDX;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// Sampler addressing, border colour, coordinate index and texture transform for one stage,
	/// saved with the node. (015's MappingData, on the engine's texture enums and SlimDX's matrix.)
	/// </summary>
	public struct MappingData : IVSerializable
	{
		/// <summary>
		/// The marker value written as version 0 with no data.
		/// </summary>
		static public MappingData DISABLED = new MappingData(SlimDxTextureTransform.Projected, 0, (TexAddress)0, (TexAddress)0, (TexAddress)0, (SlimDxTextureCoordIndex)1, Matrix.Identity);
		/// <summary>
		/// Wrap on all axes, pass-through coordinates, no texture transform and a fully transparent
		/// border. ToString reports a struct equal to this as "Default".
		/// </summary>
		static public MappingData DEFAULT = new MappingData(SlimDxTextureTransform.Disable, System.Drawing.Color.FromArgb(0, System.Drawing.Color.Transparent).ToArgb(), TexAddress.Wrap, TexAddress.Wrap, TexAddress.Wrap, SlimDxTextureCoordIndex.PassThru, Matrix.Identity);

		public SlimDxTextureTransform TextureTransform;
		public int BorderColor;
		public TexAddress AddrU;
		public TexAddress AddrV;
		public TexAddress AddrW;
		public SlimDxTextureCoordIndex CoordIndex;
		public Matrix Transformation;

		public MappingData(SlimDxTextureTransform TextureTransform, int BorderColor, TexAddress AddrU, TexAddress AddrV, TexAddress AddrW, SlimDxTextureCoordIndex CoordIndex, Matrix Transformation)
		{
			this.TextureTransform = TextureTransform;
			this.BorderColor = BorderColor;
			this.AddrU = AddrU;
			this.AddrV = AddrV;
			this.AddrW = AddrW;
			this.CoordIndex = CoordIndex;
			this.Transformation = Transformation;
		}

		#region IVSerializable Members

		public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			// A struct equal to DISABLED writes only the version.
			if (this.Equals(DISABLED))
			{
				serializer.WriteVersion(0);
			}
			else
			{
				serializer.WriteVersion(1);
				serializer.Write((int)TextureTransform);
				serializer.Write(BorderColor);
				serializer.Write((int)AddrU);
				serializer.Write((int)AddrV);
				serializer.Write((int)AddrW);
				serializer.Write((int)CoordIndex);
				serializer.WriteStruct(Transformation);
			}
		}

		public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			// Fields are read in exactly the order Serialize writes them.
			short version = deserializer.ReadVersion(1);

			if (version > 0)
			{
				TextureTransform = (SlimDxTextureTransform)deserializer.ReadInt32();
				BorderColor = deserializer.ReadInt32();
				AddrU = (TexAddress)deserializer.ReadInt32();
				AddrV = (TexAddress)deserializer.ReadInt32();
				AddrW = (TexAddress)deserializer.ReadInt32();
				CoordIndex = (SlimDxTextureCoordIndex)deserializer.ReadInt32();
				Transformation = deserializer.ReadStruct<Matrix>();
			}
		}

		#endregion

		public override string ToString()
		{
			return Equals(DEFAULT) ? "Default" : "Custom";
		}
	}
}
