namespace Zalrafen.Remoting4
{
	/// <summary>Image formats a snapshot can be requested in.</summary>
	public enum ImageFormat { BMP = 0, JPG = 1, PNG = 2, TIF = 3 }

	/// <summary>A MIME type and its usual file extension.</summary>
	public sealed class MimeTypeDescriptor
	{
		public static readonly MimeTypeDescriptor BMP = new MimeTypeDescriptor("image/bmp", ".bmp");
		public static readonly MimeTypeDescriptor JPEG = new MimeTypeDescriptor("image/jpeg", ".jpg");
		public static readonly MimeTypeDescriptor PNG = new MimeTypeDescriptor("image/png", ".png");
		public static readonly MimeTypeDescriptor TIF = new MimeTypeDescriptor("image/tiff", ".tif");

		MimeTypeDescriptor(string mimeType, string extension)
		{
			MimeType = mimeType;
			Extension = extension;
		}

		public string MimeType { get; }
		public string Extension { get; }
		public override string ToString() => MimeType;
	}
}

namespace System
{
	public static class StringUTF8Ex
	{
		/// <summary>The string's UTF-8 bytes; null for null.</summary>
		public static byte[] ToUTF8Bytes(this string s) => s == null ? null : Text.Encoding.UTF8.GetBytes(s);
	}
}
