using System.Drawing;
using Zalrafen.Kernel.IO;

namespace System
{
	/// <summary>
	/// Helpers the kernel calls on plain Uri values: they build ZalrafenUri addresses and answer
	/// questions about a Uri whether or not it is a ZalrafenUri.
	/// </summary>
	public static class UriEx
	{
		const string ZalrafenScheme = "zalrafen";
		const string InternalScheme = "internal";
		const string AssetScheme = "asset";
		const string VMSAssetScheme = "vmsasset";
		const string UnsavedScheme = "unsaved";

		/// <summary>The uri as a ZalrafenUri (itself if it is one), or null.</summary>
		internal static ZalrafenUri AsZalrafen(Uri uri)
		{
			if (uri == null) return null;
			var z = uri as ZalrafenUri;
			if (z != null) return z;
			try { return ZalrafenUri.FromString(uri.OriginalString); }
			catch (UriFormatException) { return null; }
		}

		static bool HasScheme(Uri uri, string scheme)
		{
			return uri != null && uri.IsAbsoluteUri && string.Equals(uri.Scheme, scheme, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The pool of the same name; Misc if DataPool has no such name.</summary>
		public static DataPool ToDataPool(DataPoolEx pool)
		{
			DataPool dp;
			return Enum.TryParse(pool.ToString(), true, out dp) ? dp : DataPool.Misc;
		}

		public static Uri FromAbsoluteUri(string absoluteUri)
		{
			try { return ZalrafenUri.FromAbsoluteUri(absoluteUri); }
			catch (Exception) { return ZalrafenUri.FromString(absoluteUri); }
		}

		public static Uri FromString(string str) { return ZalrafenUri.FromString(str); }

		public static Uri FromPath(string path) { return ZalrafenUri.FromPath(path); }

		public static Uri FromDataPool(DataPool pool, string relPoolPath) { return ZalrafenUri.FromDataPool(pool, relPoolPath); }

		public static Uri FromDataPool(DataPool pool, string relPoolPath, string fragment) { return ZalrafenUri.FromDataPool(pool, relPoolPath, fragment); }

		public static Uri MakeProjectFont(string name) { return ZalrafenUri.MakeProjectFont(name); }

		/// <summary>The local path, unescaped when the uri was given escaped.</summary>
		public static string DisplayPathLocal(Uri uri)
		{
			if (uri == null) return null;
			var z = AsZalrafen(uri);
			if (z != null && z.IsAbsoluteUri) return z.DisplayPathLocal;
			return uri.IsAbsoluteUri ? Uri.UnescapeDataString(uri.LocalPath) : Uri.UnescapeDataString(uri.OriginalString);
		}

		public static bool IsZalrafen(Uri uri) { return HasScheme(uri, ZalrafenScheme); }
		public static bool IsInternal(Uri uri) { return HasScheme(uri, InternalScheme); }
		public static bool IsAsset(Uri uri) { return HasScheme(uri, AssetScheme); }
		public static bool IsVMSAsset(Uri uri) { return HasScheme(uri, VMSAssetScheme); }
		/// <summary>A scene that was never saved has no uri or one with the "unsaved" scheme.</summary>
		public static bool IsUnsaved(Uri uri) { return uri == null || HasScheme(uri, UnsavedScheme); }

		public static bool IsSystemFont(Uri uri) { var z = AsZalrafen(uri); return z != null && z.IsSystemFont; }
		public static bool IsDirectFont(Uri uri) { var z = AsZalrafen(uri); return z != null && z.IsDirectFont; }
		public static string SystemFontFamilyName(Uri uri) { var z = AsZalrafen(uri); return z == null ? null : z.SystemFontFamilyName; }
		public static FontStyle SystemFontStyle(Uri uri) { var z = AsZalrafen(uri); return z == null ? FontStyle.Regular : z.SystemFontStyle; }

		/// <summary>
		/// Equal when both are null, or both give the same full text (AbsoluteUri for absolute
		/// uris, the original text otherwise), fragment included, case-insensitive for the scheme
		/// and host as Uri compares them.
		/// </summary>
		public static bool RealEquals(Uri x, Uri y)
		{
			if (ReferenceEquals(x, y)) return true;
			if (x == null || y == null) return false;
			if (x.IsAbsoluteUri != y.IsAbsoluteUri) return false;
			if (!x.IsAbsoluteUri) return string.Equals(x.OriginalString, y.OriginalString, StringComparison.Ordinal);
			return x.Equals(y) && string.Equals(x.Fragment, y.Fragment, StringComparison.Ordinal);
		}

		/// <summary>
		/// Text to a Uri: a known address form via ZalrafenUri.FromString, else a rooted path as a
		/// file uri. With throwOnError false, text that is no uri gives null.
		/// </summary>
		public static Uri UriCreateCoerced(this string text, bool throwOnError)
		{
			if (string.IsNullOrEmpty(text)) return null;
			try
			{
				if (text.Length > 2 && (text[1] == ':' || text.StartsWith("\\\\")) && IO.Path.IsPathRooted(text))
					return ZalrafenUri.FromPath(text);
				return ZalrafenUri.FromString(text);
			}
			catch (UriFormatException)
			{
				if (throwOnError) throw;
				return null;
			}
		}
	}
}
