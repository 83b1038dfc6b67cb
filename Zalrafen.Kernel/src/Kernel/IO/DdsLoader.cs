using System;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// Reads DirectDraw Surface (.dds) files into the raw pixel block a texture is created from. Formats the engine has
	/// a pixel format for are read (32-bit RGBA orders, half and float formats, 8-bit alpha); for any other format,
	/// including block-compressed ones, Data stays null.
	/// </summary>
	public static class DdsLoader
	{
		public struct DdsRawInfo
		{
			public int SizeX, SizeY;
			public PixelFormat Format;
			/// <summary>Mip levels in Data, per face.</summary>
			public int Mipmaps;
			public bool Cubemap;
			/// <summary>Width and height of a compression block; 1 for the formats read here.</summary>
			public int BlockSize;
			/// <summary>Each face's levels, largest first, faces one after another; null when the file can't be read.</summary>
			public byte[] Data;
			public long ByteSize;
		}

		const int DDPF_ALPHA = 0x2, DDPF_FOURCC = 0x4, DDPF_RGB = 0x40;
		const int DDSCAPS2_CUBEMAP = 0x200, DDS_RESOURCE_MISC_TEXTURECUBE = 0x4;

		/// <summary>
		/// Reads a DDS file; levels limits the mip levels kept (0 or less: all the file holds).
		/// </summary>
		public static DdsRawInfo ReadDdsRaw(byte[] data, int levels)
		{
			var info = new DdsRawInfo { BlockSize = 1 };
			if (data == null || data.Length < 128 || BitConverter.ToUInt32(data, 0) != 0x20534444) return info; // "DDS "

			info.SizeY = BitConverter.ToInt32(data, 12);
			info.SizeX = BitConverter.ToInt32(data, 16);
			int fileMips = Math.Max(1, BitConverter.ToInt32(data, 28));
			int pfFlags = BitConverter.ToInt32(data, 80);
			uint fourCC = BitConverter.ToUInt32(data, 84);
			int bits = BitConverter.ToInt32(data, 88);
			uint rMask = BitConverter.ToUInt32(data, 92), aMask = BitConverter.ToUInt32(data, 104);
			info.Cubemap = (BitConverter.ToInt32(data, 112) & DDSCAPS2_CUBEMAP) != 0;
			int offset = 128;

			int bytesPerPixel = 0;
			if ((pfFlags & DDPF_FOURCC) != 0 && fourCC == 0x30315844) // "DX10"
			{
				if (data.Length < 148) return info;
				int dxgi = BitConverter.ToInt32(data, 128);
				info.Cubemap |= (BitConverter.ToInt32(data, 136) & DDS_RESOURCE_MISC_TEXTURECUBE) != 0;
				offset = 148;
				switch (dxgi)
				{
					case 28: info.Format = PixelFormat.R8G8B8A8; bytesPerPixel = 4; break;
					case 87: info.Format = PixelFormat.BGRA8; bytesPerPixel = 4; break;
					case 10: info.Format = PixelFormat.A16B16G16R16F; bytesPerPixel = 8; break;
					case 2: info.Format = PixelFormat.A32B32G32R32F; bytesPerPixel = 16; break;
					case 41: info.Format = PixelFormat.R32F; bytesPerPixel = 4; break;
					case 65: info.Format = PixelFormat.A8; bytesPerPixel = 1; break;
				}
			}
			else if ((pfFlags & DDPF_FOURCC) != 0)
			{
				switch (fourCC) // D3DFORMAT values
				{
					case 111: info.Format = PixelFormat.R16F; bytesPerPixel = 2; break;
					case 112: info.Format = PixelFormat.G16R16F; bytesPerPixel = 4; break;
					case 113: info.Format = PixelFormat.A16B16G16R16F; bytesPerPixel = 8; break;
					case 114: info.Format = PixelFormat.R32F; bytesPerPixel = 4; break;
					case 115: info.Format = PixelFormat.G32R32F; bytesPerPixel = 8; break;
					case 116: info.Format = PixelFormat.A32B32G32R32F; bytesPerPixel = 16; break;
				}
			}
			else if ((pfFlags & DDPF_RGB) != 0 && bits == 32)
			{
				// A8R8G8B8 / X8R8G8B8 lie in memory as B, G, R, A; A8B8G8R8 as R, G, B, A.
				info.Format = rMask == 0xFF ? PixelFormat.R8G8B8A8 : PixelFormat.BGRA8;
				bytesPerPixel = 4;
			}
			else if ((pfFlags & DDPF_ALPHA) != 0 && bits == 8 && aMask == 0xFF)
			{
				info.Format = PixelFormat.A8;
				bytesPerPixel = 1;
			}
			if (bytesPerPixel == 0 || info.SizeX <= 0 || info.SizeY <= 0) return info;

			int keep = levels > 0 ? Math.Min(levels, fileMips) : fileMips;
			int faces = info.Cubemap ? 6 : 1;
			long faceBytes = 0, keptBytes = 0;
			for (int m = 0; m < fileMips; m++)
			{
				long level = (long)Math.Max(1, info.SizeX >> m) * Math.Max(1, info.SizeY >> m) * bytesPerPixel;
				faceBytes += level;
				if (m < keep) keptBytes += level;
			}
			if (offset + faceBytes * faces > data.Length) return info;

			var pixels = new byte[keptBytes * faces];
			for (int f = 0; f < faces; f++)
				Buffer.BlockCopy(data, (int)(offset + f * faceBytes), pixels, (int)(f * keptBytes), (int)keptBytes);
			info.Mipmaps = keep;
			info.Data = pixels;
			info.ByteSize = pixels.Length;
			return info;
		}
	}
}
