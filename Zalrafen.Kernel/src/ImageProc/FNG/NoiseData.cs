/*
 * Computes a width×height grid of noise values for the current AllParams and keeps the generator
 * between calls. The generator is a base chosen by noise type, optionally wrapped by a washed
 * layer and then a seamless one. Generate samples the grid column by column, tracks the minimum
 * and maximum for later normalisation, and reports progress through ProgressChanged.
 */
using System;

namespace Zalrafen.ImageProc.FNG
{
	////////////////////////////////////////////////////////////////////////////
	
	/// <summary>
	/// NoiseData contains an array of values that results from a FNG
	/// </summary>
	public class NoiseData
	{				
		Random rndGen = new Random();
		
		// array with the generated values
		float[,] noiseVals = null;
		
		// caches for max and min value
		float maxValue;
		float minValue;
		
		// not from noise functions, but from this class		
		AllParams allParams = new AllParams();
		/// <summary>
		/// Noise type the base generator was built for. Generate rebuilds the base only when
		/// AllParams.NoiseType differs from it.
		/// </summary>
		NoiseType previousNgType;
		FNG2D ng = null;
		/// <summary>
		/// The unwrapped base generator, kept so the wrappers can be removed or rebuilt around it.
		/// </summary>
		FNG2D previousBaseNg = null;
			
		private float progress = 0.0f;
		public float Progress { get {return progress;} }
		public event System.EventHandler ProgressChanged;
		private void SetProgress(float value)
		{
			if (value != progress)
			{
				progress = value;
				if (ProgressChanged != null) ProgressChanged(this, EventArgs.Empty);				
			}
		}
		
 		public float[,] NoiseVals { get { return noiseVals; } }
 		public float MaxValue { get { return maxValue; } }
 		public float MinValue { get { return minValue; } }
		public AllParams AllParams { 
			get { return allParams; }
			set {
				allParams = value;
			}
		}
		
		public NoiseType NoiseType {
			get { return previousNgType; }
			set { previousNgType = value; }
		}		
		
		public NoiseData() : base() { 
			ng = new PerlinFNG2D(allParams.State);
			previousBaseNg = ng;
		}
				
		public void Generate()
		{
			// Step per pixel in sample space, e.g. a SampleWidth of 2 over 256 pixels gives
			// 0.0078125.
			float dx = allParams.SampleWidth / allParams.ImageWidth;
			float dy = allParams.SampleHeight / allParams.ImageHeight;
			
			// random origin?
			if (allParams.SampleRandomOrigin) {
				// Writes the random origins back into the shared AllParams, so later readers see
				// the origin that was used. Each origin is an integer from 0 to 255.
				allParams.SampleOriginX = rndGen.Next(256);
				allParams.SampleOriginY = rndGen.Next(256);
			}
			
			noiseVals = new float[allParams.ImageWidth, allParams.ImageHeight];
			
			// instantiate noisetype if not up to date
			if (allParams.NoiseType != previousNgType) {
				switch (allParams.NoiseType) {
					case NoiseType.SmoothNoise: ng = new PerlinFNG2D(); break;
					case NoiseType.FBM: ng = new FbmFNG2D(); break;
					case NoiseType.Turbulence: ng = new TurbulenceFNG2D(); break;					
					case NoiseType.Hetero: ng = new HeteroFNG2D(); break;
					case NoiseType.Ridged: ng = new RidgedFNG2D(); break;
				}	
				previousBaseNg = ng;
			}
			
			// washed? 
			if (allParams.NoiseWashAmount != 0) {
				if (ng is WashedFNG2D) {
					((WashedFNG2D)ng).DisplaceAmount = allParams.NoiseWashAmount;
				} else {
					ng = new WashedFNG2D(previousBaseNg, allParams.NoiseWashAmount);					
				}
			} else { 
				ng = previousBaseNg; 
			}
			
			// seamless?
			if (allParams.Seamless) {
					if (ng is SeamlessFNG2D) { 
						((SeamlessFNG2D)ng).SetValues(allParams.SampleWidth,allParams.SampleHeight,allParams.SampleOriginX,allParams.SampleOriginY);
					} else {
						ng = new SeamlessFNG2D(ng, allParams.SampleWidth, allParams.SampleHeight, 
						                       allParams.SampleOriginX, allParams.SampleOriginY);
					}
			} else {
				
				if (ng is SeamlessFNG2D) {
					ng = ((SeamlessFNG2D)ng).BaseGenerator;
				} 
			}
			
			// The state goes to the outermost generator, after wrapping is done.
			ng.State = allParams.State;
			previousNgType = allParams.NoiseType;
			
			// get values
			minValue = float.MaxValue;
			maxValue = float.MinValue;
			
			int x,y;
			
			int width = allParams.ImageWidth;
			int height = allParams.ImageHeight;
			float sampleXPos = allParams.SampleOriginX;
			for ( x=0; x < width; ++x )
			{
				// Progress runs from 0 towards 1 but never reaches it, e.g. 255/256 on the last of
				// 256 columns.
				SetProgress((float)x / (float)width);

				float sampleYPos = allParams.SampleOriginY;
				for( y=0; y < height; ++y )
				{
					float noiseValue = ng.Next(sampleXPos, sampleYPos);
					if( noiseValue < minValue ) minValue = noiseValue;
					if( noiseValue > maxValue ) maxValue = noiseValue;
					noiseVals[x, y] = noiseValue;
					
					sampleYPos += dy;
				}
				sampleXPos += dx;
			}
		}
	} // ends: class NoiseData
	
}
