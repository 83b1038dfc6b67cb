// Stand-in for the engine's native document library (Zalrafen.FileFormat), which reads and writes the engine's packed
// geometry and texture files. It is part of the renderer, which is not rebuilt: this document finds no objects in a
// file and writes none, so callers build their geometry and textures anew instead of loading them from a cache.
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.FileFormat
{
	/// <summary>The kinds of root objects a document holds.</summary>
	public enum sObjectType
	{
		None = 0,
		Geometry,
		UnclassifiedGeometry,
		Texture,
		TextureData,
		EmbeddedTextureFunction,
		TYPE_Texture,
		TYPE_Info,
		TYPE_Font,
		eTexture = Texture,
	}

	/// <summary>How texture pixels are packed in a document.</summary>
	public enum sPixelCompression
	{
		None = 0,
		LZ4,
		eNone = None,
	}

	/// <summary>The metadata record of a document: named values and a thumbnail.</summary>
	public class Info
	{
		public Dictionary<string, string> Strings = new Dictionary<string, string>();
		public Dictionary<string, int> Ints = new Dictionary<string, int>();
		public byte[] ThumbnailData;
		public int ThumbnailSizeX, ThumbnailSizeY;
	}

	public sealed class Document : IDisposable
	{
		readonly List<GeometryHandle> meshes = new List<GeometryHandle>();

		/// <summary>Reads a document file; the stand-in reads none.</summary>
		public bool Read(string filename, sObjectType objectType, bool forInfo)
		{
			return false;
		}

		/// <summary>Reads a document from a native stream of the given size; the stand-in reads none.</summary>
		public bool Read(IntPtr stream, long size, sObjectType objectType)
		{
			return false;
		}

		/// <summary>The index-th root object of a type, or IntPtr.Zero.</summary>
		public IntPtr FindRootObject(sObjectType objectType, int index = 0)
		{
			return IntPtr.Zero;
		}

		public Info CreateInfo(IntPtr rootObject)
		{
			return null;
		}

		public TextureHandle CreateTexture(IntPtr rootObject)
		{
			return TextureHandle.Null;
		}

		public bool CreateGeometry(GeometryHandle geometry, IntPtr rootObject, bool createSubsets, BufferUpdatePattern updatePattern, bool keepCpuCopy, bool recycle = false)
		{
			return false;
		}

		/// <summary>Adds a mesh to be written.</summary>
		public void AddMesh(GeometryHandle geometry, bool withSubsets)
		{
			meshes.Add(geometry);
		}

		/// <summary>Adds a texture (from a creation block and its pixels) to be written.</summary>
		public void AddTexture(ref CreateTexturePara para, IntPtr data, long size, bool withMipmaps = true, sPixelCompression compression = sPixelCompression.None)
		{
		}

		/// <summary>Adds a texture (from an extended creation block and its source pixels) to be written.</summary>
		public void AddTextureEx(ref CreateTextureExPara para, IntPtr data, long size, bool withMipmaps = true, sPixelCompression compression = sPixelCompression.None)
		{
		}

		/// <summary>Writes the document; the stand-in writes no file.</summary>
		public bool Write(string filename)
		{
			return false;
		}

		public void Dispose()
		{
			meshes.Clear();
		}
	}
}
