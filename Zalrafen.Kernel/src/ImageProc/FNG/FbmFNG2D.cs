using System;

namespace Zalrafen.ImageProc.FNG
{
    /// <summary>
    /// 2D Fractal Brownian Motion fractal noise generator.
    /// </summary>
    /// <remarks>
    /// This class generates noise based on the fbm-algorith as described in
    /// the book <strong>Texturing &amp; Modeling - A procedural approach</strong>
    /// by David S. Ebert, F. Kenton Musgrave, Darwyn Peachey, Ken Perlin, Steven Worley.
    /// </remarks>
    public class FbmFNG2D : PerlinFNG2D {

        /// <summary>
        /// Instantiates a new 2D Fractal Brownian Motion fractal noise generator.
        /// </summary>
        /// <remarks>
        /// This generator used a default <see cref="FNGState" />.
        /// </remarks>
        public FbmFNG2D() : this(new FNGState()) {
        }

        /// <summary>
        /// Instantiates a 2D Fractal Brownian Motion fractal noise generator.
        /// <see cref="FNGState" /> that defines the intials state
        /// of the generator.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="state" /> is a null value.
        /// </exception>
        public FbmFNG2D(FNGState state) :base(state) {
            // FullInit is private in each class, so this calls the exponent setup here rather than
            // re-running the base lattice setup.
            FullInit();
        }

        private void FullInit() {
            // One extra entry covers a fractional octave. For example, Octaves 3.5 with
            // Persistence 0.5 gives 4 entries: 1, 0.5, 0.25, 0.125.
            int nExps = (int)(currentState.Octaves + 1);
            exponents = new float[nExps];

            exponents[0] = 1.0f;
            for (int i = 1; i < nExps; i++) {
                exponents[i] = exponents[i - 1] * currentState.Persistence;
            }
        }

        /// <summary>
        /// State dependency. Can return a different value then a
        /// PerlinFNG2D.
        /// </summary>
        /// <remarks>
        /// This property uses thread locking.
        /// </remarks>
        public override FNGState State {
            set {
                lock (this) {
                    FNGState oldState = currentState;
                    base.State = value;
                    // The base setter reseeds the lattice if needed; the exponents are rebuilt
                    // here only if the state differs from the old one. A null value leaves both
                    // unchanged.
                    if (!oldState.Equals(currentState)) {
                        FullInit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the next generated 2D noise value.
        /// </summary>
        /// <remarks>
        /// Subclasses should <strong>NOT</strong> override this method.
        /// </remarks>
        /// <param name="x">
        /// x (ordinate) value.
        /// </param>
        /// <param name="y">
        /// y (ordinate) value.
        /// </param>
        /// <returns>
        /// New 2D noise value.
        /// </returns>
        public override float Next(float x, float y) {
            float value = 0.0f;
            int nOctaves = (int)currentState.Octaves;
            int i = 0;
            for (; i < nOctaves; i++) {
                // Each octave is weighted by the next power of Persistence, and the coordinates
                // are then scaled by Lacunarity.
                value += base.Next(x, y) * exponents[i];
                x *= currentState.Lacunarity;
                y *= currentState.Lacunarity;
            }
            // The fractional part adds a partial octave. Octaves 3.5 adds half of a fourth octave,
            // so changing Octaves gives a smooth transition.
            float remainder = currentState.Octaves - nOctaves;
            if (remainder > 0) {
                value += remainder * base.Next(x, y) * exponents[i];
            }
            return value;
        }

        /// <summary>
        /// Extension: Used in the fractal-algoritms for holding
        /// different exponent values (used as cache).
        /// </summary>
        protected float[] exponents;
    }
}
