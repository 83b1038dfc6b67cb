using System;

namespace Zalrafen.ImageProc.FNG
{
    /// <summary>
    /// 2D Heterogeneous fractal Perlin noise generator.
    /// </summary>
    /// <remarks>
    /// This class generates noise based on the heterogeneous-algorithm as described in
    /// the book <strong>Texturing &amp; Modeling - A procedural approach</strong>
    /// by David S. Ebert, F. Kenton Musgrave, Darwyn Peachey, Ken Perlin, Steven Worley.
    /// </remarks>
    public class HeteroFNG2D : PerlinFNG2D {
        /// <summary>
        /// Instantiates a new 2D Heterogeneous fractal Perlin noise generator.
        /// </summary>
        /// <remarks>
        /// This generator used a default <see cref="FNGState" />.
        /// </remarks>
        public HeteroFNG2D() : this(new FNGState()) {
        }
        /// <summary>
        /// Instantiates a 2D Heterogeneous fractal Perlin noise generator.
        /// </summary>
        /// <param name="state">
        /// <see cref="FNGState" /> that defines the intials state
        /// of the generator; a default state is used if it is a null value.
        /// </param>
        /// <seealso cref="HeteroFNG2D.HeteroFNG2D()" />
        public HeteroFNG2D(FNGState state) : base(state ?? new FNGState()) {
            // A null state is replaced by a default one, so this constructor never throws for
            // null. The private FullInit fills this class's exponents.
            FullInit();
        }

        /// <summary>
        /// Same table as in the other fractal generators: entry i is Persistence to the power i,
        /// with one extra entry for a fractional octave.
        /// </summary>
        private void FullInit() {
            int nExps = Math.Max((int)(currentState.Octaves + 1), 2);
            exponents = new float[nExps];

            exponents[0] = 1.0f;
            for (int i = 1; i < nExps; i++) {
                exponents[i] = exponents[i - 1] * currentState.Persistence;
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
            float value;

            // The first octave is added unweighted and shifted by Offset. The loop then starts at
            // i = 1, so exponents[i] lines up with the octave number.
            value = currentState.Offset + base.Next(x, y);
            x *= currentState.Lacunarity;
            y *= currentState.Lacunarity;

            int nOctaves = (int)currentState.Octaves;
            int i = 1;
            for (; i < nOctaves; i++) {
                float increment = currentState.Offset + base.Next(x, y);
                increment *=  exponents[i];
                // Each increment is scaled by the running value, so low areas receive little added
                // detail and high areas receive more. This is what makes the result uneven across
                // the image.
                increment *= value;
                value += increment;
                x *= currentState.Lacunarity;
                y *= currentState.Lacunarity;
            }
            // A fractional octave is added in part, as in the loop, but scaled by the remainder.
            float remainder = currentState.Octaves - nOctaves;
            if (remainder > 0) {
                float increment = (currentState.Offset + base.Next(x, y)) * exponents[i];
                value += remainder * increment * value;
            }
            return value;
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
                    // The exponents are rebuilt only when the state differs from the old one; the
                    // base setter handles reseeding.
                    if (!oldState.Equals(currentState)) {
                        FullInit();
                    }
                }
            }
        }

        /// <summary>
        /// Extension: Used in the fractal-algoritms for holding
        /// different exponent values (used as cache).
        /// </summary>
        protected float[] exponents;
    }
}
