using System;

namespace Zalrafen.ImageProc.FNG
{
	/// <summary>
	/// Implements a 2D Turbulence Fractal Noise Generator.
	/// </summary>
	public class TurbulenceFNG2D : PerlinFNG2D
	{
		
		#region Protected Fields

		/// <summary>
		/// The array of exponents.
		/// </summary>
		protected float[] exponents; 
		
		#endregion

		#region Constructors
		
		/// <summary>
		/// Initializes a new instance of the <see cref="TurbulenceFNG2D"/> class.
		/// </summary>
		public TurbulenceFNG2D() : this(new FNGState()) {}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="TurbulenceFNG2D"/> class.
		/// </summary>
		/// <param name="state">The state.</param>
		public TurbulenceFNG2D(FNGState state) : base(state) 
		{
			FullInit();
		}
		
		#endregion

		#region Private Methods
		
		/// <summary>
		/// Initialize the generator (only when current state has changed).
		/// </summary>
		private void FullInit() 
		{
			// Initialize our exponents array.
			int length = (int) currentState.Octaves+1;
			// One weight per whole octave plus a slot for the fractional octave, the same layout
			// as the FBM generator.
			exponents = new float[length];
			exponents[0] = 1f; 
			for (int i=1; i < length; i++)
			{
				// Weights fall off geometrically by Persistence, starting at 1 for the first
				// octave.
				exponents[i] = exponents[i-1] * currentState.Persistence;
			}
		}

		#endregion

		#region Properties
		
		/// <summary>
		/// Gets/sets our current state.
		/// </summary>
		/// <remarks>Setting updates our state, and re-initializes as necassary.</remarks>
		public override FNGState State 
		{
			set 
			{
				lock (this)
				{
					// Remember our current state.
					FNGState oldState = currentState;
					// Update our state, then ...
					base.State = value;
					
					// ... check if initialization is needed.
					if (!oldState.Equals(currentState))
						FullInit();
				}
				
				// This second assignment runs outside the lock, after the exponent array has
				// already been rebuilt.
				base.State = value;				
			}
		}
		#endregion

		#region Methods
		
		/// <summary>
		/// Retrieve the next value from this noise generator.
		/// </summary>
		/// <param name="x">The x coordinate for the noise function.</param>
		/// <param name="y">The y coordinate for the noise function.</param>
		/// <returns>The next floating point value.</returns>
		public override float Next(float x, float y) 
		{
			float retVal = 0.0f;
			int baseOctaves = (int) currentState.Octaves;
			int i;
			float curValue;
			// Handle the base octaves first.
			for (i=0; i < baseOctaves; i++)
			{
				curValue = base.Next(x, y) * exponents[i];
				// Turbulence sums absolute values, so every octave adds to the total and the
				// result is never negative.
				if (curValue < 0f)
					retVal -= curValue;
				else
					retVal += curValue;
				// Scaling by Lacunarity after each octave means the fractional octave below is
				// sampled at the next finer scale.
				x *= currentState.Lacunarity;
				y *= currentState.Lacunarity;
			}
			// Now the fractional part
			float fracOctaves = currentState.Octaves - baseOctaves;
			if (fracOctaves > 0f)
			{
				// The fractional octave is weighted by its fraction before its absolute value is
				// taken, so Octaves 1.5 adds half of the second octave's magnitude.
				curValue = fracOctaves * base.Next(x,y) * exponents[i];
				if (curValue < 0f)
					retVal -= curValue;
				else
					retVal += curValue;
			}
			
			return retVal;
		}
		#endregion
	}
}
