using System;
using System.IO;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// Names of scenes. A scene's identity is its path below the scene pool, with '/' between the
	/// folders and without the file extension ("News/Lower Third" for
	/// zalrafen://Scenes/News/Lower%20Third.vzs); SceneUserBase.GetSceneUri makes the uri again.
	/// </summary>
	public static class SceneTools
	{
		/// <summary>The identity of the scene at <paramref name="sceneUri"/>; null without a uri.</summary>
		public static string GetIdentity(Uri sceneUri)
		{
			if (sceneUri == null) return null;
			string path;
			if (!sceneUri.IsAbsoluteUri) path = sceneUri.OriginalString;
			else if (sceneUri.IsFile) path = Path.GetFileName(sceneUri.LocalPath);
			else path = Uri.UnescapeDataString(sceneUri.AbsolutePath);
			return Normalize(path);
		}

		/// <summary>
		/// The identity named by <paramref name="instanceIdOrIdentity"/>: an instance id ("?" and four
		/// characters) and an identity stay as they are, a scene uri or a path to a scene file gives
		/// the identity of that scene.
		/// </summary>
		public static string GetIdentity(string instanceIdOrIdentity)
		{
			if (instanceIdOrIdentity == null) return null;
			if (instanceIdOrIdentity.Length == 5 && instanceIdOrIdentity[0] == '?') return instanceIdOrIdentity;
			Uri uri;
			if (instanceIdOrIdentity.Contains("://") && Uri.TryCreate(instanceIdOrIdentity, UriKind.Absolute, out uri))
				return GetIdentity(uri);
			return Normalize(instanceIdOrIdentity);
		}

		private static string Normalize(string path)
		{
			path = path.Replace('\\', '/').Trim('/');
			string ext = Path.GetExtension(path);
			if (string.Equals(ext, ".vzs", StringComparison.OrdinalIgnoreCase) || string.Equals(ext, ".vrs", StringComparison.OrdinalIgnoreCase))
				path = path.Substring(0, path.Length - ext.Length);
			return path;
		}
	}
}
