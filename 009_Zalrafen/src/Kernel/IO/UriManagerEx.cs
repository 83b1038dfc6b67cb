using System;

namespace Zalrafen.Kernel.IO
{
	/// <summary>UriManager calls that name the pool by DataPoolEx (Persistence).</summary>
	public static class UriManagerEx
	{
		/// <summary>The items of a pool, for callers that name it by DataPoolEx.</summary>
		public static ZalrafenUri[] GetDataPoolItems(this UriManager manager, DataPoolEx pool)
		{
			return manager.GetDataPoolItems(UriEx.ToDataPool(pool));
		}
	}
}
