using System;
using System.Drawing;

using Atalasoft.Imaging;

namespace Zalrafen.ImageProc.FNG
{
	/// <summary>
	/// Creates images from noise data.
	/// </summary>
	public class ImageCreator
	{
		#region Fields

		private Color[] colors;
		#endregion        
		#region Constructors
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ImageCreator"/> class.
		/// </summary>
		public ImageCreator()
		{			
			// The color table has 256 entries, matching the 0 to 255 index range the pixels are
			// mapped into.
			colors = new Color[256];
		}
		#region CreateImage Methods                                
		/* A note about IColorInterpolator: It is provided so that a person can
		 * "subclass" the functionality. In any case, if you want a "constant" 
		 * image use this method with the ConstantColorInterpolator. The two
		 * non-constant interpolators produce "continuous"/"natural" results.
		 * 
		 * The first one does linear interpolation of the color values, while the
		 * second uses the Perlin-approved Hermitian interpolation to make the 
		 * middle colors appear more naturally.
		 */      
       
		/// <summary>
		/// Creates a noise image from the specified data and color map.
		/// </summary>
		/// <param name="reuse">An image to reuse if it matches the required size and format.</param>
		/// <param name="noiseData">The noise data.</param>
		/// <param name="colorMap">The color map.</param>
		/// <param name="interp">The color interpolator.</param>
		/// <returns>An image with dimensions equal to the NoiseData frame size.</returns>        
		public unsafe Atalasoft.Imaging.AtalaImage CreateImage(
			Atalasoft.Imaging.AtalaImage reuse,
			NoiseData noiseData, ColorMap colorMap, IColorInterpolator interp) 
		{
			noiseData.Generate();

			// Pull some of these out for better readability later ...
			float [,] noiseVals = noiseData.NoiseVals;
			int width = noiseData.AllParams.ImageWidth;
			int height = noiseData.AllParams.ImageHeight;

			// The table is filled on every call, so a single ImageCreator can be used with
			// different color maps.
			colorMap.Fill(colors, interp);
			AtalaImage image = reuse;

			// A new image is allocated only when the reused one is missing or differs in width,
			// height or pixel format.
			if (image == null || image.Width != width || image.Height != height || image.PixelFormat != PixelFormat.Pixel32bppBgra) 
			{
				image = new AtalaImage (width, height, PixelFormat.Pixel32bppBgra);
			}

			// Some variables to make our lives less stressful ...
			float Max = noiseData.MaxValue;
			float Min = noiseData.MinValue;
			float diff = Max - Min;

			unsafe 
			{
				// Each pixel is written as a single 32 bit value in the 32bpp BGRA layout, so the
				// buffer is treated as an int array.
				int  *  dataptr = (int*)image.ImageData.ToPointer();

				for (int y=0; y<height; ++y) 
				{
					// RowStride is in bytes and may include padding, so it is divided by 4 to step
					// an int pointer; rows are not assumed to be width ints long.
					int * datarow = dataptr + y * (image.RowStride/4);
					// Travel across the row.
					for (int x=0; x < width; ++x) 
					{
						// First jam [0,Max,..,Min] into [0, Range] ...
						float currValue = noiseVals[x,y];
						// Noise is normalised to the generated range, for example Min -0.5 and Max
						// 1.5 map the value 0.5 to 0.5, and then to index 127.
						currValue -= Min; 

						// Now scale [0,Range] into [0,255]
						// Next pull [0,Range] into [0,1] ...
						currValue /= diff;
						// ... and pull [0,1] into [0,255].
						int index = (int) (currValue * 255f);
						// The index is clamped to keep it inside the 256-entry table even when the
						// scaled value falls outside 0 to 1.
						if (index < 0)
						{
							index = 0;
						}
						else if (index > 255)
						{
							index = 255;
						}
						datarow[x] = colors[index].ToArgb();
					}
				}                     
			}
				
			return image;
		}		
		#endregion		
		#endregion
	}
	
}
