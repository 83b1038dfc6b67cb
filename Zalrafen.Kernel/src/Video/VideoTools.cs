using System;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Video
{
	/// <summary>
	/// Helpers the video loaders share.
	/// </summary>
	internal static class VideoTools
	{
		/// <summary>
		/// Image sequences (numbered image files played as a clip).
		/// </summary>
		internal static class IMGSEQ
		{
			/// <summary>
			/// The data pool a zalrafen address names as its host; Misc for any other address.
			/// </summary>
			internal static DataPool GetDataPool(Uri uri)
			{
				DataPool pool;
				if (uri != null && uri.IsAbsoluteUri && UriEx.IsZalrafen(uri) && Enum.TryParse(uri.Host, true, out pool))
					return pool;
				return DataPool.Misc;
			}
		}
	}
}
