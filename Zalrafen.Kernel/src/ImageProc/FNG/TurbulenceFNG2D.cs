using System;

namespace Zalrafen.ImageProc.FNG
{
    /// <summary>
    /// 2D Turbulence fractal noise generator.
    /// </summary>
    /// <remarks>
    /// This class generates noise based on the turbulence-algorithm as described
    /// in the book <strong>Texturing &amp; Modeling - A procedural approach</strong>
    /// by David S. Ebert, F. Kenton Musgrave, Darwyn Peachey, Ken Perlin, Steven Worley.
    /// </remarks>
    public class TurbulenceFNG2D : PerlinFNG2D {

        /// <summary>
        /// Instantiates a new 2D Turbulence fractal noise generator.
        /// </summary>
        /// <remarks>
        /// This generator used a default <see cref="FNGState" />.
        /// </remarks>
        public TurbulenceFNG2D() : this(new FNGState()) {
        }
        /// <summary>
        /// Instantiates a new 2D Turbulence fractal noise generato.
        /// </summary>
        /// <param name="state">
        /// <see cref="FNGState" /> that defines the intials state
        /// of the generator.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="state" /> is a null value.
        /// </exception>
        public TurbulenceFNG2D(FNGState state) :base(state) {
            FullInit();
        }

        /// <summary>
        /// Same table as the other fractal generators: entry i is Persistence to the power i, with
        /// one extra entry for a fractional octave.
        /// </summary>
        private void FullInit() {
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
                    // The exponents are rebuilt only when the state differs from the old one.
                    if (!oldState.Equals(currentState)) {
                        FullInit();
                    }
                }
                base.State = value;
            }
       }

        /// <summary>
        /// Returns the next generated 2D noise value.
        /// </summary>
        /// <remarks>
        /// Subclasses should <strong>NOT</strong> override this method.
        /// </remarks>
        /// <param name="x">
        /// x(ordinate) value.
        /// </param>
        /// <param name="y">
        /// y(ordinate) value.
        /// </param>
        /// <returns>
        /// New 2D noise value.
        /// </returns>
        public override float Next(float x, float y) {
            float value = 0.0f;
            int nOctaves = (int)currentState.Octaves;
            int i = 0;
            float n;
            for (; i < nOctaves; i++) {
                // Adds the magnitude of each weighted octave. Summing absolute values leaves
                // creases where the noise crosses zero, and the total never goes below zero while
                // Persistence is not negative.
                n = base.Next(x, y)*exponents[i];
                if (n < 0) {
                    value -= n;
                }else {
                    value += n;
                }
                x *= currentState.Lacunarity;
                y *= currentState.Lacunarity;
            }
            // Partial octave, handled like the loop body but scaled by the fractional part of
            // Octaves.
            float remainder = currentState.Octaves - nOctaves;
            if (remainder > 0) {
                n = remainder*base.Next(x, y)*exponents[i];
                if (n < 0) {
                    value -= n;
                }else {
                    value += n;
                }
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
