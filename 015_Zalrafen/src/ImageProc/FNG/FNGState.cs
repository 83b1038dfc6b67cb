using System;

namespace Zalrafen.ImageProc.FNG {
    /// <summary>
    /// Parameter object for use with the FNG image generator.
    /// </summary>
    public class FNGState : ICloneable {
        private float octaves = 6f;
        private float lacunarity = 2.3f;
        private float persistence = 0.55f;
        private float offset = 0.0f;
        private float gain = 1.0f;
        /// <summary>
        /// These defaults match AllParams except the seed, which is 1234 here and 1 in AllParams,
        /// so a bare FNGState and one built from fresh AllParams give different noise.
        /// </summary>
        private int seed = 1234;

        /// <summary>
        /// Get or set the Octaves value. When the value of this property is set to a negative value,
        /// the result will be 0.
        /// </summary>
        public float Octaves {
            get {
                return octaves;
            }
            set {
                // Negative input is clamped, so -2 becomes 0 and Octaves is never negative.
                if (value < 0) value = 0;
                octaves = value;
            }
        }

        /// <summary>
        /// Get or set the Lacunarity value.
        /// </summary>
        public float Lacunarity {
            get {
                return lacunarity;
            }
            set {
                lacunarity = value;
            }
        }

        /// <summary>
        /// Get or set the Persistence value.
        /// </summary>
        public float Persistence {
            get {
                return persistence;
            }
            set {
                persistence = value;
            }
        }

        /// <summary>
        /// Get or set the Offset value.
        /// </summary>
        public float Offset {
            get {
                return offset;
            }
            set {
                offset = value;
            }
        }

        /// <summary>
        /// Get or set the Gain value.
        /// </summary>
        public float Gain {
            get {
                return gain;
            }
            set {
                gain = value;
            }
        }

        /// <summary>
        /// Get or set the Seed value.
        /// </summary>
        public int Seed {
            get {
                return seed;
            }
            set {
                seed = value;
            }
        }

        /// <summary>
        /// Create a new FNGState object with parameters set to default values
        /// </summary>
        public FNGState() {

        }

        /// <summary>
        /// Create a new FNGState object with params read from the AllParams object (p).
        /// </summary>
        public FNGState(AllParams p) {
            // Assigned through the properties, so the octave clamp applies here too.
            Octaves = p.StateOctaves;
            Lacunarity = p.StateLacunarity;
            Persistence = p.StatePersistence;
            Offset = p.StateOffset;
            Gain = p.StateGain;
            Seed = p.StateSeed;
        }

        object ICloneable.Clone() {
            return this.Clone();
        }

        /// <summary>
        /// Returns a copy of this FNGState object.
        /// </summary>
        /// <returns>The cloned object</returns>
        public FNGState Clone() {
            FNGState state = new FNGState();
            // Clone copies the fields directly; they already hold clamped values, so the setters
            // are not needed.
            state.octaves = octaves;
            state.lacunarity = lacunarity;
            state.persistence = persistence;
            state.offset = offset;
            state.gain = gain;
            state.seed = seed;

            return state;
        }

        /// <summary>
        /// string representation of the object
        /// </summary>
        public override string ToString() {
            return String.Format("oct: {0} lac: {1} pers: {2} offs: {3} gain: {4} seed: {5}",
                octaves, lacunarity, persistence, offset, gain, seed);
        }

        /// <summary>
        /// Returns the hash code for this object.
        /// </summary>
        /// <returns>Hash code for this object.</returns>
        public override int GetHashCode() {
            // Truncates octaves to an int, for example 6.7 gives 6, so states that differ only in
            // other fields share a hash. That stays consistent with Equals, which also requires
            // equal octaves.
            return (int)octaves;
        }

        /// <summary>
        /// Test for equality between this object and another.
        /// </summary>
        /// <param name="obj">The other object to compare to.</param>
        /// <returns>True if object are equal, otherwise false.</returns>
        public override bool Equals(object obj) {
            FNGState state = obj as FNGState;

            return (state != null &&
                state.octaves == octaves &&
                state.lacunarity == lacunarity &&
                state.persistence == persistence &&
                state.offset == offset &&
                state.gain == gain &&
                state.seed == seed);
        }
    }
}
