using System;
using System.Collections.Generic;
using System.IO;

namespace Zalrafen.Utilities
{
	/// <summary>
	/// An OEM style: branding image, resources added to the internal scheme and file extensions
	/// that replace the standard ones of the data pools.
	/// </summary>
	public class Style
	{
		/// <summary>
		/// A resource the style adds under the internal scheme.
		/// </summary>
		public class InternalResource
		{
			public string Uri { get; set; }
			public byte[] Data { get; set; }
		}

		readonly Dictionary<string, string> extensionOverrides = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>The branding image (encoded image file), or null.</summary>
		public byte[] Branding { get; set; }

		public InternalResource[] InternalResources { get; set; }

		/// <summary>
		/// Sets the extension that stands for the files of a data pool (by the pool's name).
		/// </summary>
		public void SetExtensionOverride(string dataPool, string extension)
		{
			extensionOverrides[dataPool] = extension;
		}

		/// <summary>
		/// The extension that replaces the standard one of a data pool (by the pool's name), or
		/// null.
		/// </summary>
		public string GetExtensionOverride(string dataPool)
		{
			string ext;
			return dataPool != null && extensionOverrides.TryGetValue(dataPool, out ext) ? ext : null;
		}

		/// <summary>
		/// A read-only stream over a style's data, or null for no data.
		/// </summary>
		public static Stream GetDataStream(byte[] data)
		{
			return data == null ? null : new MemoryStream(data, false);
		}
	}
}
