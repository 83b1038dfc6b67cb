using System;
using System.Windows;
using System.Windows.Media;
using Zalrafen.Utilities;
using Zalrafen.Kernel;
using System.IO;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// Stores texture information of a VTextureFont
	/// </summary>
	public struct VTextureFontTextureInfo
	{
		public ushort Width;
		public ushort Height;
		public ushort EffectSize;
		public float EffectOffsetU
		{
			get
			{
				// Effect size as a fraction of texture width, e.g. 4 over 256 gives 0.015625; a
				// zero width gives infinity.
				return (float)EffectSize / (float)Width;
			}
		}
		public float EffectOffsetV
		{
			get
			{
				return (float)EffectSize / (float)Height;
			}
		}
		public void Read(BinaryReader bin)
		{
			// The stored version byte is consumed only to keep the stream aligned.
			byte obsoleteVersion = bin.ReadByte();  // not really used ... yet
			Width          = bin.ReadUInt16();
			Height         = bin.ReadUInt16();
			EffectSize     = bin.ReadUInt16();
		}
		public void Write(BinaryWriter bin)
		{
			bin.Write(VTextureFontTextureInfo.Version);
			bin.Write(Width);
			bin.Write(Height); 
			bin.Write(EffectSize);
		}

		private const byte Version = 1;
	}

	/// <summary>
	/// Stores glyph information for one glyph in texture
	/// </summary>
	public struct VTextureGlyphInfo
	{
		internal ushort TextureIndex;
		internal float U1, U2, V1, V2;
		internal float XOff, YOff; 

		/// <summary>
		/// 65535 marks a glyph that points to no texture.
		/// </summary>
		internal static readonly int EmptyIndex = ushort.MaxValue;
		internal static readonly VTextureGlyphInfo Empty = new VTextureGlyphInfo(VTextureGlyphInfo.EmptyIndex);

		/// <summary>
		/// Creates an empty glyph
		/// </summary>
		/// <param name="texIndex">Texture number this glyph info is pointing to</param>
		private VTextureGlyphInfo(int texIndex)
		{
			TextureIndex = (ushort)texIndex;
			U1 = 0;
			U2 = 0;
			V1 = 0;
			V2 = 0;
			XOff = 0;
			YOff = 0;
		}

		/// <summary>
		/// Creates a glyph with correct texture position and dimensions
		/// </summary>
		/// <param name="texIndex">Texture index starting at 0</param>
		/// <param name="texelRect">Union of texels where this glyph was drawn</param>
		internal VTextureGlyphInfo(int texIndex, Rect texelRect)
		{
			TextureIndex = (ushort)texIndex;

			U1 = (float)texelRect.Left;
			// One is added so the right and bottom texels are included; values stay in texels
			// until NormalizeUV.
			U2 = (float)texelRect.Right + 1;

			V1 = (float)texelRect.Top;
			V2 = (float)texelRect.Bottom + 1;

			XOff = 0;
			YOff = 0;

			// Note: Normalizing happens in VTextureFont
			// VTextureFontGenerator collects them all and they are all dumped at once
		}

		internal VTextureGlyphInfo(int texIndex, int texSize, int posX, int posY, int sizeX, int sizeY, int xOffset, int yOffset)
		{
			TextureIndex = (ushort)texIndex;
			U1 = (float)(posX) / (float)(texSize);
			V1 = (float)(posY) / (float)(texSize);
			U2 = (float)(posX + sizeX) / (float)(texSize);
			V2 = (float)(posY + sizeY) / (float)(texSize);
			XOff = (float)xOffset / (float)(texSize);
			YOff = (float)yOffset / (float)(texSize);
		}

		internal void NormalizeUV(float width, float height)
		{
			this.U1 /= width;
			this.U2 /= width;
			this.V1 /= height;
			this.V2 /= height;
		}
		/// <summary>
		/// Offsets are not stored, so XOff and YOff keep whatever value they had before reading.
		/// </summary>
		internal void Read(BinaryReader bin)
		{
			this.TextureIndex = bin.ReadUInt16();
			this.U1 = bin.ReadSingle();
			this.U2 = bin.ReadSingle();
			this.V1 = bin.ReadSingle();
			this.V2 = bin.ReadSingle();
		}
		internal void Write(BinaryWriter bin)
		{
			bin.Write(this.TextureIndex);
			bin.Write(this.U1);
			bin.Write(this.U2);
			bin.Write(this.V1);
			bin.Write(this.V2);
		}
	}
}
