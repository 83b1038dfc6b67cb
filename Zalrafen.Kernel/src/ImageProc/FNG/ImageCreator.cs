/*
 * Turns a generated noise grid into a 32-bit BGRA image by scaling each value between the grid's
 * minimum and maximum onto a 256-entry colour table filled from the colour map.
 */
using System;
using System.Drawing;

namespace Zalrafen.ImageProc.FNG
{

	public class ImageCreator
	{	
		/// <summary>
		/// Palette refilled by colorMap.Fill on each CreateImage call.
		/// </summary>
		Color[] colors;
		
		public ImageCreator() { colors = new Color[256]; }
		
		public unsafe Atalasoft.Imaging.AtalaImage CreateImage( Atalasoft.Imaging.AtalaImage reuse, NoiseData noiseData, 
		                                   ColorMap colorMap, IColorInterpolator interp)
		{
			noiseData.Generate();
			float[,] noise = noiseData.NoiseVals;
			int width = noiseData.AllParams.ImageWidth;
			int height = noiseData.AllParams.ImageHeight;			
			colorMap.Fill(colors, interp); 
				
			// Try to reuse old image
			Atalasoft.Imaging.AtalaImage img = reuse;
			
			// Reuses the given image only when its size and pixel format match.
			if (reuse == null || reuse.Width != width || reuse.Height != height || reuse.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel32bppBgra)
				img = new Atalasoft.Imaging.AtalaImage(width, height, Atalasoft.Imaging.PixelFormat.Pixel32bppBgra);
						
			float maxValue = noiseData.MaxValue;
			float minValue = noiseData.MinValue;
			float valueRange = maxValue - minValue;

			int* _img_data = (int*)Atalasoft.Imaging.Memory.PixelMemory.PixelDataFromPixelMemory(img).ToPointer();
			
			for (int y = 0; y < height; ++y)
			{
				// RowStride is in bytes; dividing by 4 gives int-sized pixels.
				int* pixelPtr = _img_data + (y * img.RowStride/4);
				for (int x = 0; x < width; ++x )
				{
					float noiseValue = noise[x, y];
					// Example: with min -1 and max 1, a value of 0 gives 0.5, which becomes 127
					// after truncation.
					noiseValue = (noiseValue - minValue) / valueRange;
					
					int val = (int)(noiseValue * 255);
					if(val < 0) val = 0;
					else if(val > 255) val = 255;
					
					// ToArgb packs 0xAARRGGBB, which on little-endian memory is laid out as B, G,
					// R, A.
					pixelPtr[x] = colors[val].ToArgb();
				}
			}
			return img;
		}
	}
}
