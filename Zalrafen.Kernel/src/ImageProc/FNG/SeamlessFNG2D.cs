using System;

namespace Zalrafen.ImageProc.FNG
{
    /// <summary>
    /// 2D <i>seamless</i> noise generator that uses an encapsulated <see cref="FNG2D" />
    /// for producing the seamless noise.
    /// </summary>
    public class SeamlessFNG2D : FNG2D, FNG1D, FNG {

        /// <summary>
        /// Instantiates a new 2D <i>seamless</i> noise generator.
        /// </summary>
        /// <param name="baseGen">
        /// Base generator used for producing the <i>seamless</i> noise.
        /// </param>
        public SeamlessFNG2D(FNG2D baseGen, float xPeriod, float yPeriod, float xOrigin, float yOrigin) {
            // The periods are not checked. They must be nonzero, since Next divides by them and
            // float division by zero gives infinity or NaN.
            if (baseGen == null) {
                throw new System.ArgumentNullException("base generator");
            }

            this.baseGen = baseGen;
            this.xPeriod = xPeriod;
            this.yPeriod = yPeriod;
            this.xOrigin = xOrigin;
            this.yOrigin = yOrigin;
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
        /// New 2D noise.
        /// </returns>
        public float Next(float x, float y) {
            // Blends four samples, each one period apart, with bilinear weights. With xOrigin 0
            // and xPeriod 256, x = 0 uses only Next(0, ...) and x = 256 uses only Next(256 - 256,
            // ...), so opposite edges match. Inputs are meant to lie within [origin, origin +
            // period]; outside that range the weights go below 0 or above 1.
            float xa = (x - xOrigin) / xPeriod;
            float ya = (y - yOrigin) / yPeriod;
            float xb = 1.0f - xa;
            float yb = 1.0f - ya;

            // Each value costs four calls to the base generator.
            float value = baseGen.Next(x, y) * xb * yb +
                baseGen.Next(x - xPeriod, y) * xa * yb +
                baseGen.Next(x, y - yPeriod) * xb * ya +
                baseGen.Next(x - xPeriod, y - yPeriod) * xa * ya;
        
            return value;
        }


        ///<summary>
        /// 1D version of <see cref="SeamlessFNG2D.Next(float, float)" />, same as Next(x, 0).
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
        /// 2D vector version of <see cref="SeamlessFNG2D.Next(float, float)" />.
        ///</summary>
        ///<param name="v">
        /// A vector that holds x and y values (in that order) of the wanted noise.
        ///</param>
        ///<returns>
        /// New 2D noise.
        ///</returns>
        ///<exception cref="System.ArgumentException">
        /// Thrown if given vector contains less then two elements.
        ///</exception>
        public float Next(float[] v) {
            if (v.Length < 2)
                throw new System.ArgumentException("vector must contain at least 2 elements");
            return Next(v[0], v[1]);
        }

        ///<summary>
        /// State dependency. Setting a new state might change the noise generated
        /// with this generator, as XPeriod and YPeriod property may have to be updated.
        ///</summary>
        ///<value>
        /// <see cref="FNGState" /> current state.
        ///</value>
        public FNGState State {
            get {
                return baseGen.State;
            }
            set {
                // Forwards to the wrapped generator. The periods and origins stay as they were
                // until SetValues is called.
                baseGen.State = value;
            }
        }
        ///<summary>
        /// Underlying generator for this generator.
        ///</summary>
        ///<value>
        /// A <see cref="FNG2D" />, the same one passed to this generator
        /// throughout constructions or state setting.
        ///</value>
        public FNG2D BaseGenerator {
            get {
                return baseGen;
            }
        }

        /// <summary>
        /// Allows to directly set all period values.
        /// </summary>
        public void SetValues(float xPeriod, float yPeriod, float xOrigin, float yOrigin) {
            // No validation is done; the new values take effect on the next call to Next.
            this.xPeriod = xPeriod;
            this.yPeriod = yPeriod;
            this.xOrigin = xOrigin;
            this.yOrigin = yOrigin;
        }
        protected float xPeriod;
        protected float yPeriod;
        protected float xOrigin;
        protected float yOrigin;
        protected FNG2D baseGen;
    }
}
