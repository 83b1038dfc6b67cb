using System;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// The image-to-texture loader's parts that other loaders share: the power-of-two size rule of its resource
	/// generator.
	/// </summary>
	public static class ImageToTexture
	{
		public class TextureResourceGenerator
		{
			/// <summary>
			/// A texture side for an image side: the power of two at or below it (ToLower), at or above it (ToHigher),
			/// or the nearer of the two (Auto; ties go up). Any other type leaves the value as it is.
			/// </summary>
			public static int GetBestValue4Scale(int value, ResizeType type)
			{
				if (value <= 1) return 1;
				int lower = 1;
				while (lower * 2 <= value) lower *= 2;
				int higher = lower == value ? value : lower * 2;
				switch (type)
				{
					case ResizeType.ToLower: return lower;
					case ResizeType.ToHigher: return higher;
					case ResizeType.Auto: return (value - lower) < (higher - value) ? lower : higher;
					default: return value;
				}
			}
		}
	}
}
