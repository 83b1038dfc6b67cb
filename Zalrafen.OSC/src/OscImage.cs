/*
 * Wraps an image as PNG bytes behind a four-byte "PNGI" prefix, and recognises and decodes such
 * prefixed arrays back into an Image.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Zalrafen.OSC
{

	public struct OscImage
	{
		public byte[]				data;
		public int					length;

		public OscImage(Image image)
		{
			MemoryStream stream = new MemoryStream ();

			image.Save (stream, ImageFormat.Png);
			stream.Flush ();

			// GetBuffer returns the whole internal buffer, which can be longer than what was
			// written, so length records the valid byte count that GetBytes copies.
			data = stream.GetBuffer ();
			length = (int) stream.Length;
		}

		public byte[] GetBytes()
		{
			byte[] b = new byte[4+length];
			b[0] = (byte)'P';
			b[1] = (byte)'N';
			b[2] = (byte)'G';
			b[3] = (byte)'I';
			Array.Copy(data, 0, b, 4, length);
			return (b);
		}


		public static bool IsOscImage(byte[] b)
		{
			return    (b != null)
					&& (b.Length >= 4)
					&& (b[0] == 'P')
					&& (b[1] == 'N')
					&& (b[2] == 'G')
					&& (b[3] == 'I');
		}

		public static Image GetImage (byte[] b)
		{
			if (IsOscImage (b) == false)
				return (null);

			// Skips the four prefix bytes.
			MemoryStream stream = new MemoryStream (b, 4, b.Length-4, false);
			return (Image.FromStream (stream));
		}
	}

}//..end of namespace
