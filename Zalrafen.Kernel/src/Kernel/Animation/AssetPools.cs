using Zalrafen.Remoting4.SceneModel;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>Maps a kernel data pool to the asset pools of the remoting scene model.</summary>
	internal static class AssetPools
	{
		public static AssetPool ToAssetPool(DataPoolEx pool)
		{
			switch (pool)
			{
				case DataPoolEx.Images:
				case DataPoolEx.Images_Vectors:
					return AssetPool.Images;
				case DataPoolEx.Textures:
					return AssetPool.Textures;
				default:
					return AssetPool.None;
			}
		}
	}
}
