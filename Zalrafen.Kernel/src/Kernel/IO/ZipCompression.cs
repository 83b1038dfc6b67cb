using System.IO;
using ICSharpCode.SharpZipLib.Zip;

// The kernel's zip library, with the members its callers use: an archive read from a seekable stream (ZFileRead),
// its entries (ZEntry) and an archive written to a stream (ZStreamOut). SharpZipLib does the work; the reader and
// the entry convert to and from SharpZipLib's ZipFile and ZipEntry, which the manifests' Read methods take.
namespace Zalrafen.Kernel.IO.ZipCompression
{
	public class ZFileRead
	{
		readonly ZipFile zip;

		public ZFileRead(Stream stream) : this(new ZipFile(stream)) { }

		ZFileRead(ZipFile zip) { this.zip = zip; }

		public string ZipFileComment { get { return zip.ZipFileComment; } }

		/// <summary>The entry of that name; null when the archive holds none.</summary>
		public ZEntry GetEntry(string name) { return zip.GetEntry(name); }

		public Stream GetInputStream(ZEntry entry) { return zip.GetInputStream(entry); }

		public void Close() { zip.Close(); }

		public static implicit operator ZipFile(ZFileRead zip) { return zip == null ? null : zip.zip; }

		public static implicit operator ZFileRead(ZipFile zip) { return zip == null ? null : new ZFileRead(zip); }
	}

	public class ZEntry
	{
		readonly ZipEntry entry;

		public ZEntry(string name) : this(new ZipEntry(name)) { }

		ZEntry(ZipEntry entry) { this.entry = entry; }

		/// <summary>The entry's uncompressed size.</summary>
		public long Size { get { return entry.Size; } }

		public static implicit operator ZipEntry(ZEntry entry) { return entry == null ? null : entry.entry; }

		public static implicit operator ZEntry(ZipEntry entry) { return entry == null ? null : new ZEntry(entry); }
	}

	public class ZStreamOut : ZipOutputStream
	{
		CompressionMethod method = CompressionMethod.Deflated;

		/// <summary>Closing the archive closes the stream.</summary>
		public ZStreamOut(Stream stream) : base(stream) { }

		/// <summary>The compression method of the entries put next: 0 stored, 8 deflated.</summary>
		public void SetMethod(int method) { this.method = (CompressionMethod)method; }

		public void PutNextEntry(ZEntry entry)
		{
			ZipEntry e = entry;
			e.CompressionMethod = method;
			base.PutNextEntry(e);
		}
	}
}

// The library's stream namespace, which Director and RuntimeArchiveManifest import; they name none of its types.
namespace Zalrafen.Kernel.IO.ZipCompression.Compression.DataStream
{
}
