using System.IO;
using ICSharpCode.SharpZipLib.Checksum;

namespace Zalrafen.Kernel.IO.VZipChecksum
{
	/// <summary>
	/// The CRC-32 of a stream, as zip entries store it (ZipEntry.Crc), to find files that differ
	/// from an archive's entries. The sum is SharpZipLib's.
	/// </summary>
	public sealed class CSCRC32
	{
		readonly Crc32 crc = new Crc32();

		public long Value { get { return crc.Value; } }

		public void Reset()
		{
			crc.Reset();
		}

		/// <summary>Adds the rest of the stream (read to its end) to the sum.</summary>
		public void Update(Stream stream)
		{
			var buffer = new byte[81920];
			int n;
			while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
				crc.Update(new System.ArraySegment<byte>(buffer, 0, n));
		}
	}
}
