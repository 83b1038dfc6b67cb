using System;

namespace Zalrafen.ImageProc.FNG
{
    /// <summary>
    /// 2D Ridged Multifractal fractal noise generator.
    /// </summary>
    /// <remarks>
    /// This class generates noise based on the ridged-multifractal-algorithm
    /// as described in the book <strong>Texturing &amp; Modeling -
    /// A procedural approach</strong> by David S. Ebert, F. Kenton Musgrave,
    /// Darwyn Peachey, Ken Perlin, Steven Worley.
    /// </remarks>
    public class RidgedFNG2D : PerlinFNG2D {
        /// <summary>
        /// Instantiates a new 2D Ridged Multifractal fractal noise generator.
        /// </summary>
        /// <remarks>
        /// This generator used a default <see cref="FNGState" />.
        /// </remarks>
        public RidgedFNG2D() : this(new FNGState()) {
        }

        /// <summary>
        /// Instantiates a new 2D Ridged Multifractal fractal noise generator.
        /// </summary>
        /// <param name="state">
        /// <see cref="FNGState" /> that defines the intials state
        /// of the generator.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="state" /> is a null value.
        /// </exception>
        public RidgedFNG2D(FNGState state) :base(state) {
            FullInit();
        }

        /// <summary>
        /// exponents[0] is never read here, because the first octave is added without a weight.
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
        /// x(ordinate) value.
        /// </param>
        /// <param name="y">
        /// y(ordinate) value.
        /// </param>
        /// <returns>
        /// New 2D noise value.
        /// </returns>
        public override float Next(float x, float y) {
            // Folding and squaring turns zero crossings into sharp ridges. With Offset 1, a noise
            // value of 0 gives 1, and 0.5 or -0.5 gives 0.25.
            float result = base.Next(x, y);
            if (result < 0)
                result = -result;
            result = currentState.Offset - result;
            result *= result;
            float value = result;
            // Starts at 1 so the loop's weight test passes on entry.
            float weight = 1.0f;

            // Stops early once the weight falls to 0.001 or less, since further octaves would add
            // almost nothing. Any fractional part of Octaves is ignored.
            for (int nOctaves = (int)currentState.Octaves, i = 1; weight>0.001f && i < nOctaves; i++) {
                x *= currentState.Lacunarity;
                y *= currentState.Lacunarity;

                // The weight comes from the previous octave's signal times Gain, clamped to [0,
                // 1], so fine detail builds up mainly along ridges.
                weight = result * currentState.Gain;
                if (weight > 1) {
                    weight = 1;
                } else if (weight < 0) {
                    weight = 0;
                }
                result = base.Next(x, y);
                if (result < 0)
                    result = -result;
                result = currentState.Offset - result;
                result *= result;
                // Weighted by the previous octave's ridge strength and then by the persistence
                // power for this octave.
                result *= weight;
                value += result * exponents[i];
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
