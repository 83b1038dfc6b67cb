using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.IO;
using EnginePixelFormat = Zalrafen.Kernel.Engine.PixelFormat;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// Decodes the top level of a DDS image on the CPU into a bitmap (8-bit RGBA orders only); <see cref="Init"/>
	/// registers it with the image codecs, so DDS files load like the other image formats.
	/// </summary>
	public class DDSDecoder : Atalasoft.Imaging.Codec.ImageDecoder
	{
		private DDSDecoder()
		{
		}

		/// <summary>Registers a DDS decoder with the image codecs (asked for formats no built-in decoder claims).</summary>
		public static DDSDecoder Init()
		{
			var decoder = new DDSDecoder();
			lock (typeof(DDSDecoder))
				Atalasoft.Imaging.Codec.RegisteredDecoders.UnknownTypeDecoders.Add(decoder);
			return decoder;
		}

		protected override bool IsValidFormat(byte[] header)
		{
			return header.Length >= 4 && header[0] == 'D' && header[1] == 'D' && header[2] == 'S' && header[3] == ' ';
		}

		protected override Atalasoft.Imaging.AtalaImage Read(Stream stream, int frame)
		{
			bool cubemap = false;
			return Atalasoft.Imaging.AtalaImage.FromBitmap(ReadDds(stream, ref cubemap));
		}

		/// <summary>
		/// Reads a DDS stream; cubemap tells whether the file holds six faces (the bitmap shows the first).
		/// </summary>
		public static Bitmap ReadDds(Stream stream, ref bool cubemap)
		{
			var bytes = new byte[stream.Length - stream.Position];
			int read = 0;
			for (int n; read < bytes.Length && (n = stream.Read(bytes, read, bytes.Length - read)) > 0;) read += n;

			var info = DdsLoader.ReadDdsRaw(bytes, 1);
			if (info.Data == null || (info.Format != EnginePixelFormat.BGRA8 && info.Format != EnginePixelFormat.R8G8B8A8))
				throw new NotSupportedException("DDS pixel format can't be decoded on the CPU");
			cubemap = info.Cubemap;

			var bmp = new Bitmap(info.SizeX, info.SizeY, PixelFormat.Format32bppArgb);
			var data = bmp.LockBits(new Rectangle(0, 0, info.SizeX, info.SizeY), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			try
			{
				var row = new byte[info.SizeX * 4];
				for (int y = 0; y < info.SizeY; y++)
				{
					Buffer.BlockCopy(info.Data, y * row.Length, row, 0, row.Length);
					if (info.Format == EnginePixelFormat.R8G8B8A8)
						for (int x = 0; x < row.Length; x += 4) { byte r = row[x]; row[x] = row[x + 2]; row[x + 2] = r; }
					Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
				}
			}
			finally
			{
				bmp.UnlockBits(data);
			}
			return bmp;
		}
	}
}
