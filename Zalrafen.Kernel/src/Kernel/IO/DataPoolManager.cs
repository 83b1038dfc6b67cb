using System;
using System.Collections.Generic;
using System.IO;
using Zalrafen.Utilities;

namespace Zalrafen.Kernel.IO
{
	/// <summary>The kind of file within a pool that a MIME type names (DataPoolManager.GetDataPools).</summary>
	public enum SpecificDataPool
	{
		/// <summary>A plain file of the pool.</summary>
		File = 0,
	}

	/// <summary>
	/// Which data pool a file belongs to, by its address or by its extension, and the file
	/// extensions and MIME types of the pools; the OEM style (<see cref="CStyle"/>) may replace a
	/// pool's extension.
	/// </summary>
	public static class DataPoolManager
	{
		/// <summary>A pool with its extensions (the first is the pool's own) and MIME types.</summary>
		sealed class PoolFiles
		{
			public DataPool Pool;
			public string[] Extensions;
			public string[] MimeTypes;
		}

		static readonly PoolFiles[] standard =
		{
			new PoolFiles { Pool = DataPool.Scenes, Extensions = new[] { IOConstants.SCENE_EXTENSION, "vrs" }, MimeTypes = new string[0] },
			new PoolFiles { Pool = DataPool.ScenesBundle, Extensions = new[] { "vpr" }, MimeTypes = new string[0] },
			new PoolFiles { Pool = DataPool.Project, Extensions = new[] { IOConstants.PROJECT_EXTENSION }, MimeTypes = new string[0] },
			new PoolFiles { Pool = DataPool.Images, Extensions = new[] { "png", "jpg", "jpeg", "bmp", "gif", "tif", "tiff", "tga", "dds", "hdr", "exr", "svg" },
				MimeTypes = new[] { "image/png", "image/jpeg", "image/jpeg", "image/bmp", "image/gif", "image/tiff", "image/tiff", "image/x-tga", "image/vnd-ms.dds", "image/vnd.radiance", "image/x-exr", "image/svg+xml" } },
			new PoolFiles { Pool = DataPool.Movies, Extensions = new[] { "mp4", "mov", "avi", "wmv", "mpg", "mpeg", "mkv", "webm" },
				MimeTypes = new[] { "video/mp4", "video/quicktime", "video/x-msvideo", "video/x-ms-wmv", "video/mpeg", "video/mpeg", "video/x-matroska", "video/webm" } },
			new PoolFiles { Pool = DataPool.Sounds, Extensions = new[] { "wav", "mp3", "ogg", "aif", "aiff", "flac" },
				MimeTypes = new[] { "audio/wav", "audio/mpeg", "audio/ogg", "audio/aiff", "audio/aiff", "audio/flac" } },
			new PoolFiles { Pool = DataPool.Fonts, Extensions = new[] { "ttf", "otf", "ttc" },
				MimeTypes = new[] { "font/ttf", "font/otf", "font/collection" } },
			new PoolFiles { Pool = DataPool.Geometries, Extensions = new[] { "obj", "fbx", "3ds", "dae", "gltf", "glb", "stl", "ply" },
				MimeTypes = new[] { "model/obj", "application/vnd.autodesk.fbx", "application/x-3ds", "model/vnd.collada+xml", "model/gltf+json", "model/gltf-binary", "model/stl", "application/ply" } },
			new PoolFiles { Pool = DataPool.Data, Extensions = new[] { "xml", "csv", "txt", "json", "xls", "xlsx" },
				MimeTypes = new[] { "application/xml", "text/csv", "text/plain", "application/json", "application/vnd.ms-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" } },
		};

		static readonly object sync = new object();
		static Dictionary<string, DataPool> poolOfExtension;

		/// <summary>The OEM style in effect; null for the standard one.</summary>
		public static Style CStyle { get; set; }

		/// <summary>Takes the extensions of <see cref="CStyle"/> (a pool's own extension it replaces) into account from now on.</summary>
		public static void InitStyle()
		{
			var map = new Dictionary<string, DataPool>(StringComparer.OrdinalIgnoreCase);
			foreach (var p in standard)
			{
				var own = CStyle?.GetExtensionOverride(p.Pool.ToString());
				if (!string.IsNullOrEmpty(own))
					map[own.TrimStart('.')] = p.Pool;
				foreach (var e in p.Extensions)
					if (!map.ContainsKey(e))
						map[e] = p.Pool;
			}
			lock (sync)
				poolOfExtension = map;
		}

		static Dictionary<string, DataPool> Map
		{
			get
			{
				lock (sync)
				{
					if (poolOfExtension == null)
						InitStyle();
					return poolOfExtension;
				}
			}
		}

		/// <summary>The pool a file belongs to by its extension; null when no pool holds such files.</summary>
		public static DataPool? GetDataPool(string path)
		{
			if (string.IsNullOrEmpty(path)) return null;
			string ext = Path.GetExtension(path).TrimStart('.');
			DataPool pool;
			return ext.Length > 0 && Map.TryGetValue(ext, out pool) ? pool : null;
		}

		/// <summary>The pool of an address: the one a project address names, else the one of its extension; null for none.</summary>
		public static DataPool? GetDataPool(Uri uri)
		{
			if (uri == null) return null;
			var z = UriEx.AsZalrafen(uri);
			DataPool pool;
			if (z != null && z.IsAbsoluteUri && z.TryGetDataPool(out pool))
				return pool;
			return GetDataPool(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString);
		}

		/// <summary>The extension (without dot) of a pool's files when the pool has one of its own: the style's, else the standard one.</summary>
		public static bool TryGetPrimarySingleExtension(DataPool pool, out string extension)
		{
			extension = CStyle?.GetExtensionOverride(pool.ToString());
			if (!string.IsNullOrEmpty(extension))
			{
				extension = extension.TrimStart('.');
				return true;
			}
			foreach (var p in standard)
				if (p.Pool == pool && p.MimeTypes.Length == 0)
				{
					extension = p.Extensions[0];
					return true;
				}
			extension = null;
			return false;
		}

		/// <summary>
		/// Adds the pools that hold files of a MIME type, with the extensions (with dot) of such
		/// files; the lists are made when null.
		/// </summary>
		public static void GetDataPools(string mimeType, ref List<DataPool?> pools, ref List<SpecificDataPool?> specificPools, ref List<string[]> extensions)
		{
			if (pools == null) pools = new List<DataPool?>();
			if (specificPools == null) specificPools = new List<SpecificDataPool?>();
			if (extensions == null) extensions = new List<string[]>();
			if (string.IsNullOrEmpty(mimeType)) return;
			foreach (var p in standard)
			{
				var found = new List<string>();
				for (int i = 0; i < p.MimeTypes.Length; i++)
					if (string.Equals(p.MimeTypes[i], mimeType, StringComparison.OrdinalIgnoreCase))
						found.Add("." + p.Extensions[i]);
				if (found.Count == 0) continue;
				pools.Add(p.Pool);
				specificPools.Add(SpecificDataPool.File);
				extensions.Add(found.ToArray());
			}
		}
	}
}
