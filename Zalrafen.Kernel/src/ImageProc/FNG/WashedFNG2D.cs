using System;

namespace Zalrafen.ImageProc.FNG
{
    /// <summary>
    /// 2D <i>washed</i> noise generator that uses an encapsulated <see cref="FNG2D" />
    /// for producing the washed noise.
    /// </summary>
    public class WashedFNG2D : FNG2D, FNG1D, FNG {

        /// <summary>
        /// Instantiates a new 2D <i>washed</i> noise generator.
        /// </summary>
        /// <remarks>
        /// This 2D noise generator uses a <see cref="FbmFNG2D" />
        /// and <see cref="DisplaceAmount" /> value of 0.5.
        /// </remarks>
        public WashedFNG2D() :this(new FbmFNG2D(), 0.5f) {
        }

        ///<summary>
        /// Instantiates a new 2D <i>washed</i> noise generator.
        ///</summary>
        /// <param name="baseGen">
        /// Base generator to be used to produce the washed noise.
        /// </param>
        /// <param name="displaceAmount">
        /// Initial displacement amount.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="baseGen" /> is a null value.
        /// </exception>
        public WashedFNG2D(FNG2D baseGen, float displaceAmount) {
            // The displacement amount is not validated; 0 returns the base noise unchanged.
            if (baseGen == null) {
                throw new System.ArgumentNullException("base generator");
            }
            this.baseGen = baseGen;
            this.displaceAmount = displaceAmount;
        }

        /// <summary>
        /// The generator used to produce the washed noise.
        /// </summary>
        public FNG BaseGenerator {
            get {
                return baseGen;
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
        public float Next(float x, float y) {
            // Warps the input using the base's own output: sample once, shift both coordinates by
            // the same amount, then sample again. With displaceAmount 0.5 and a first sample of
            // 0.4, the value is read at (x - 0.2, y - 0.2). Each value costs two base calls.
            float n = displaceAmount * baseGen.Next(x, y);
            return baseGen.Next(x - n, y - n);
        }

        ///<summary>
        /// 1D version of <see cref="WashedFNG2D.Next(float, float)" />, same as Next(x, 0).
        ///</summary>
        ///<param name="x">
        /// x(ordinate) value.
        ///</param>
        ///<returns>
        /// New 1D noise value.
        ///</returns>
        public float Next(float x) {
            return Next(x, 0);
        }

        ///<summary>
        /// 2D vector version of <see cref="WashedFNG2D.Next(float, float)" />.
        ///</summary>
        ///<param name="v">
        /// A vector that holds x and y values (in that order) of the wanted noise.
        ///</param>
        ///<returns>
        /// New 2D noise value.
        ///</returns>
        ///<exception cref="System.ArgumentException">
        /// Thrown if given vector contains less then two elements.
        ///</exception>
        public float Next(float[] v) {
            if (v.Length < 2)
                throw new System.ArgumentException("vector must contain at least 2 elements");
            return Next(v[0], v[1]);
        }
        /// <summary>
        /// Gets or sets the state of the encapsulated generator.
        /// </summary>
        public FNGState State {
            get {
                // Forwards to the wrapped generator; the only state this wrapper keeps itself is
                // displaceAmount.
                return baseGen.State;
            }
            set {
                baseGen.State = value;
            }
        }

        /// <summary>
        /// Initial displacement amount.
        /// </summary>
        public float DisplaceAmount {
            get {
                return displaceAmount;
            }
            set {
                displaceAmount = value;
            }
        }

        private float displaceAmount;
        /// <summary>
        /// Never null, because the constructor rejects null.
        /// </summary>
        protected FNG2D baseGen;
    }
}
