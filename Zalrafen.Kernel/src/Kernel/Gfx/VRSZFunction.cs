/*
 * Tracks depth-buffer settings (test enable, write enable, compare function, bias, slope bias) on
 * a state stack and pushes the top state to GfxState. Each Setup method copies the top of the
 * stack and changes only the fields the caller does not leave as YesNo.Inherit,
 * CompareFunc.Unchanged or inherited bias, then hands the result to the Setup it inherits from
 * VRSBase. Apply2 writes the top state to GfxState and skips the write when it matches the last
 * applied state, unless force is set.
 */
using SM = System.Math;
using VS = Zalrafen.Kernel.Gfx.VRSZFunction.State;

namespace Zalrafen.Kernel.Gfx
{
    public sealed class VRSZFunction : VRSBase
    {
        public VRSZFunction(VRS vrs, VDevice vDevice)
            : base(vrs, vDevice)
        {
        }

        // SETUP FUNCTIONS

        /// <summary>
		/// Applies a new state based on a full state (with all features).
        /// </summary>
        public void Setup(YesNo Enabled, YesNo Write)
        {
            Setup(State.Setup((VS)stack.Peek(), Enabled, Write));
        }

        /// <summary>
        /// Applies a new state based on a full state (with all features).
        /// </summary>
        public void Setup(YesNo Enabled, YesNo Write,
                                  Engine.CompareFunc Function,
                                  bool InheritBias, float Bias, float SlopeBias)
        {
            Setup(State.Setup((VS)stack.Peek(), Enabled, Write, Function, InheritBias, Bias, SlopeBias));
        }

        public void SetupEnabled(YesNo Enabled)
        {
            Setup(State.SetupEnabled((VS)stack.Peek(), Enabled));
        }

        public void SetupFunction(Engine.CompareFunc Function)
        {
            Setup(State.SetupFunction((VS)stack.Peek(), Function));
        }

        public void SetupWrite(YesNo Write)
        {
            Setup(State.SetupWrite((VS)stack.Peek(), Write));
        }

        /// <summary>
        /// Depth test and writes on, LEqual comparison, no bias.
        /// </summary>
        protected override object DefaultState => VS.Default();

        protected override void Apply2(bool force)
        {
            VS curState = (VS)stack.Peek();

            // Skips redundant GfxState writes by comparing against the state written last time.
            if (!force && VS.FastEquals(ref last, ref curState))
                return;

            GfxState.DepthTestEnable = curState.Enabled;
            GfxState.DepthWriteEnable = curState.Write;
            GfxState.DepthTestFunc = curState.Function;
            GfxState.DepthBias = curState.Bias;
            GfxState.DepthSlopeScaleBias = curState.SlopeBias;
            last = curState;
        }

        /// <summary>
        /// Copy of the state most recently written to GfxState.
        /// </summary>
        VS last;

        public struct State
        {
            public bool Enabled;
            public bool Write;
            public Engine.CompareFunc Function;
            public float Bias;
            public float SlopeBias;

            private bool Dummy1;
            private bool Dummy2;

            public static State Default()
            {
                return new State
                {
                    Enabled = true,
                    Write = true,
                    Function = Engine.CompareFunc.LEqual,
                    Bias = 0,
                    SlopeBias = 0
                };
            }

            /// <summary>
            /// For example, a previous state with Enabled and Write both true, given Inherit and
            /// No, yields Enabled true and Write false.
            /// </summary>
            public static State Setup(VS prev,
                                      YesNo Enabled, YesNo Write)
            {
                VS b = prev;
                if (Enabled != YesNo.Inherit) b.Enabled = Enabled == YesNo.Yes;
                if (Write != YesNo.Inherit) b.Write = Write == YesNo.Yes;
                return b;
            }

            public static State Setup(VS prev,
                                      YesNo Enabled, YesNo Write,
                                      Engine.CompareFunc Function,
                                      bool InheritBias, float Bias, float SlopeBias)
            {
                VS b = prev;
                if (Enabled != YesNo.Inherit)
                    b.Enabled = Enabled == YesNo.Yes;
                if (Write != YesNo.Inherit)
                    b.Write = Write == YesNo.Yes;
                if (Function != Engine.CompareFunc.Unchanged)
                    b.Function = Function;
                // Both biases are replaced together, so passing false with zeros clears any
                // earlier bias.
                if (!InheritBias)
                {
                    b.Bias = Bias;
                    b.SlopeBias = SlopeBias;
                }
                return b;
            }

            public static State SetupEnabled(VS prev,
                                             YesNo Enabled)
            {
                VS b = prev;
                if (Enabled != YesNo.Inherit)
                    b.Enabled = Enabled == YesNo.Yes;
                return b;
            }

            /// <summary>
            /// Function is copied without the Unchanged check the full Setup applies.
            /// </summary>
            public static State SetupFunction(VS prev,
                                             Engine.CompareFunc Function)
            {
                VS b = prev;
                b.Function = Function;
                return b;
            }

            public static State SetupWrite(VS prev,
                                          YesNo Write)
            {
                VS b = prev;
                if (Write != YesNo.Inherit)
                    b.Write = Write == YesNo.Yes;
                return b;
            }

            /// <summary>
            /// Compares the same five fields as Equals, through refs and without boxing.
            /// </summary>
            public static bool FastEquals(ref VS st1, ref VS st2)
            {
                return st1.Enabled == st2.Enabled && st1.Write == st2.Write && st1.Function == st2.Function && st1.Bias == st2.Bias && st1.SlopeBias == st2.SlopeBias;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is VS)) return false;
                VS o = (VS)obj;
                return
                    Enabled == o.Enabled &&
                    Write == o.Write &&
                    Function == o.Function &&
                    Bias == o.Bias &&
                    SlopeBias == o.SlopeBias;
            }

            /// <summary>
            /// Uses only Enabled, so states that differ elsewhere share a hash, while equal states
            /// still hash the same.
            /// </summary>
            public override int GetHashCode()
            {
                return Enabled.GetHashCode();
            }
        }
    }
}
