using System;
using System.Security.Permissions;

namespace Zalrafen.ImageProc.FNG
{
    /// <summary>
    /// 2D Perlinnoise fractal noise generator.
    /// </summary>
    /// <remarks>
    /// This generator produces Perlinnoise based fractal noise
    /// in the range of aprox. -1 ... 1.
    /// </remarks>
    public class PerlinFNG2D : FNG2D, FNG1D, FNG {

	/// <summary>
	/// Instantiates a new 2D Perlinnoise fractal noise generator.
	/// </summary>
	/// <remarks>
	/// This generator used a default <see cref="FNGState" />.
	/// </remarks>
        public PerlinFNG2D() : this(new FNGState()) {
        }
		/// <summary>
		/// FullInit replaces this with a seeded instance before it is ever used.
		/// </summary>
		private System.Random rndGen = new System.Random();
        ///<summary>
        /// Instantiates a 2D Perlinnoise fractal noise generator.
        ///</summary>
        /// <param name="state">
        /// <see cref="FNGState" /> that defines the intials state
        /// of the generator.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="state" /> is a null value.
        /// </exception>
        public PerlinFNG2D(FNGState state) {
            if (state == null) {
                throw new System.ArgumentNullException("state");
            }
            currentState = state;
            FullInit();
        }

        /// <summary>
        /// Builds 256 random unit gradients and a shuffled permutation, then copies both into the
        /// upper 256 slots. This lets Next index perm[perm[x] + y] with x and y up to 255 (at most
        /// 510) without masking a second time.
        /// </summary>
        private void FullInit() {
            perm = new short[ACTUAL_LATTICE_SIZE];
            glattice = new float[ACTUAL_LATTICE_SIZE, 2];
            int seed = currentState.Seed;
            // A seed of 0 means a time-based seed, so output differs between runs. Any nonzero
            // seed reproduces the same lattice.
            if (seed == 0) {
                seed = unchecked((int)(System.DateTime.Now.Ticks & 0xffffffff));
            }
            
            rndGen = new System.Random(seed);
            short i, j;
            for (short k = 0; k < LATTICE_SIZE; k++) {
                perm[k] = k;
                float nLen;
                float nX;
                float nY;
                // Keeps only points inside the unit disc, so the normalised directions are spread
                // evenly by angle rather than bunched toward the diagonals.
                do {
                    nX = (2.0f * (float)rndGen.NextDouble() - 1.0f);
                    nY = (2.0f * (float)rndGen.NextDouble() - 1.0f);
                    nLen = nX * nX + nY * nY;
                } while (nLen > 1);
                nLen = (float)System.Math.Sqrt(nLen);

                glattice[k, 0] = nX / nLen;
                glattice[k, 1] = nY / nLen;
            }
            // Swaps slots with random ones in 0..255. The same seeded generator is used, so the
            // resulting order depends only on the seed.
            for (int k = LATTICE_SIZE; k >= 0; k--) {
                i = perm[k];
                j = (short)rndGen.Next(LATTICE_SIZE);
                perm[k] = perm[j];
                perm[j] = i;
            }
            for (int k = 0; k < LATTICE_SIZE; k++) {
                int nExtend = LATTICE_SIZE + k;
                perm[nExtend] = perm[k];
                glattice[nExtend, 0] = glattice[k, 0];
                glattice[nExtend, 1] = glattice[k, 1];
            }
        }

        ///<summary>
        /// Returns the next generated 2D noise value.
        ///</summary>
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
        /// New 2D noise.
        /// </returns>
        public virtual float Next(float x, float y) {
            // Mirrors negative input, so Next(-x, y) equals Next(x, y). It also means the (int)
            // casts below act as floor.
            if (x < 0) {
                x = -x;
            }
            if (y < 0) {
                y = -y;
            }
            // The mask wraps lattice coordinates, so the pattern repeats every 256 units in x and
            // in y.
            int nLatX = ((int)x) & INDEX_MASK;
            int nLatX1 = (nLatX + 1) & INDEX_MASK;
            int nLatY = ((int)y) & INDEX_MASK;
            int nLatY1 = (nLatY + 1) & INDEX_MASK;

            // xLocal is the offset from the left lattice corner, in [0, 1); xLocal1 is the offset
            // from the right corner.
            float xLocal = x-(int)x;
            float xLocal1 = xLocal-1;
            float yLocal = y-(int)y;
            float yLocal1 = yLocal-1;

            short perm = this.perm[nLatX];
            short perm00 = this.perm[perm + nLatY];
            short perm01 = this.perm[perm + nLatY1];
            perm = this.perm[nLatX1];
            short perm10 = this.perm[perm + nLatY];
            short perm11 = this.perm[perm + nLatY1];

            // Quintic fade 6t^5 - 15t^4 + 10t^3. It maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero
            // slope and curvature at both ends, so neighbouring cells join without creases.
            float sx = xLocal * xLocal * xLocal * (10 + xLocal * (-15 + 6 * xLocal));
            float sy = yLocal * yLocal * yLocal * (10 + yLocal * (-15 + 6 * yLocal));

            // Dot products of each corner gradient with its offset vector, blended first along x
            // and then along y.
            float nx0 = xLocal * glattice[perm00, 0] + yLocal * glattice[perm00, 1];
            float nx1 = xLocal1 * glattice[perm10, 0] + yLocal * glattice[perm10, 1];
            float ny0 = nx0 + sx * (nx1 - nx0);

            nx0 = xLocal * glattice[perm01, 0] + yLocal1 * glattice[perm01, 1];
            nx1 = xLocal1 * glattice[perm11, 0] + yLocal1 * glattice[perm11, 1];
            float ny1 = nx0 + sx * (nx1 - nx0);

            return ny0 + sy * (ny1 - ny0);

        }

        ///<summary>
        /// 1D version of <see cref="PerlinFNG2D.Next(float, float)" />, same as Next(x, 0).
        ///</summary>
        ///<param name="x">
        /// x(ordinate) value.
        ///</param>
        ///<returns>
        /// New 1D noise value.
        ///</returns>
        public virtual float Next(float x) {
            return Next(x, 0);
        }

        ///<summary>
        /// 2D vector version of <see cref="PerlinFNG2D.Next(float, float)" />.
        ///</summary>
        ///<param name="v">
        /// A vector that holds x and y values (in that order) of the wanted noise.
        ///</param>
        ///<returns>
        /// New 2D noise.
        ///</returns>
        ///<exception cref="ArgumentException">
        /// Thrown if given vector contains less then two elements.
        ///</exception>
        public virtual float Next(float[] v) {
            if (v.Length < 2)
                throw new ArgumentException("vector must contain at least 2 elements");
            return Next(v[0], v[1]);
        }

        ///<summary>
        /// State dependency.  Setting a new state might change the noise generated
        /// with this generator.
        ///</summary>
        ///<value>
        /// <see cref="FNGState" /> current state.
        ///</value>
        ///<remarks>
        /// This property uses thread locking.
        ///</remarks>
        public virtual FNGState State {
            set {
                // A null value is ignored. The lattice is rebuilt only when the seed changes,
                // because no other state field affects it.
                lock (this) {
                    if (value != null) {
                        int oldSeed = currentState.Seed;
                        currentState = value;
                        if (currentState.Seed != oldSeed) {
                            FullInit();
                        }
                    }
                }
            }
            get {
                lock (this) {
                    // Returns a copy, so changes made by the caller only take effect through the
                    // setter.
                    return currentState.Clone();
                }
            }
        }

        ///<summary>
        /// Returns a string representation of the object.
        ///</summary>
        /// <returns>
        /// String representation of the object.
        /// </returns>
        public override string ToString() {
            return String.Format("{0} with state[{1}]", base.ToString(), currentState);
        }

        /// <summary>
        /// Must stay a power of two, because INDEX_MASK stands in for a modulo.
        /// </summary>
        private static int LATTICE_SIZE = 256;
        private static int ACTUAL_LATTICE_SIZE = LATTICE_SIZE + LATTICE_SIZE;
        private static int INDEX_MASK = LATTICE_SIZE - 1;

        private short[] perm;
        private float[,] glattice;


        /// <summary>
        /// Holds the state of this generator.
        /// </summary>
        protected FNGState currentState;

    }
}
