using System;


namespace Zalrafen.ImageProc.FNG
{

	/// <summary>
	/// Implements an FBM 2D fractal noise generator.
	/// </summary>
	public class FbmFNG2D : PerlinFNG2D
	{
		
		#region Protected Fields

		/// <summary>
		/// The array of exponents.
		/// </summary>
		protected float[] exponents; 
		
		#endregion

		#region Constructors
		
		/// <summary>
		/// Initializes a new instance of the <see cref="FbmFNG2D"/> class.
		/// </summary>
		public FbmFNG2D() : this(new FNGState()) {}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="FbmFNG2D"/> class based on the specified state.
		/// </summary>
		/// <param name="state">The state.</param>
		public FbmFNG2D(FNGState state) : base(state) 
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
			// Holds one weight per whole octave plus one for a fractional octave, so Octaves 3.5
			// gives length 4.
			int length = (int) currentState.Octaves+1;
			exponents = new float[length];
			exponents[0] = 1f; 
			for (int i=1; i < length; i++)
			{
				// Each octave's weight is the previous one times Persistence; with Persistence 0.5
				// the weights run 1, 0.5, 0.25, 0.125.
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
			// First, we take the base octaves.
			int baseOctaves = (int) currentState.Octaves;
			int i;
			for (i=0; i < baseOctaves; i++)
			{
				// Each octave samples the base noise at the current scale and weights it by its
				// exponent.
				retVal += base.Next(x, y) * exponents[i];
				// Coordinates grow by Lacunarity per octave, so later octaves sample finer detail.
				x *= currentState.Lacunarity;
				y *= currentState.Lacunarity;
			}
			// Next, we handle any fractional part.
			float fracOctaves = currentState.Octaves - baseOctaves;
			// The leftover octave is blended in by its fraction, which makes Octaves a smooth
			// parameter; with Octaves 2.25 the third octave adds a quarter of its weighted value.
			if (fracOctaves > 0f)
				retVal += fracOctaves * base.Next(x,y) * exponents[i];
			
			return retVal;
		}

		#endregion
	}
}
