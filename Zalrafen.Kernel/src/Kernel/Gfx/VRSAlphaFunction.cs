/*
 * Keeps alpha-test settings on the render-state stack and copies the top entry into GfxState.
 * Setup builds a new State from the current top entry, keeping each field whose argument says to
 * inherit, and Apply2 writes all three fields on every call.
 */
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
    public sealed class VRSAlphaFunction : VRSBase
    {
        #region -  Class Members  -
        public struct State
        {
            public bool Enabled;
            public CompareFunc Function;
            /// <summary>
            /// Apply2 casts this to byte, so only the low 8 bits reach GfxState: for example, 300
            /// arrives as 44.
            /// </summary>
            public int Reference;

            public static State Default()
            {
                return new State
                {
                    Enabled = true,
                    Function = CompareFunc.Greater,
                    Reference = 0,
                };
            }

            public static State Setup(State prev, YesNo Enabled)
            {
                var ret = prev;
                if (Enabled != YesNo.Inherit)
                    ret.Enabled = (Enabled == YesNo.Yes);

                return ret;
            }


            /// <summary>
            /// Reference has no Inherit value, so the separate InheritReference flag decides
            /// whether it is kept. When that flag is true, the Reference argument is ignored.
            /// </summary>
            public static State Setup(State prev, YesNo Enabled, CompareFunc Function, bool InheritReference, int Reference)
            {
                var ret = prev;
                if (Enabled != YesNo.Inherit)
                    ret.Enabled = (Enabled == YesNo.Yes);

                if (Function != CompareFunc.Inherit)
                    ret.Function = Function;

                if (!InheritReference)
                    ret.Reference = Reference;


                return ret;
            }
        }
        #endregion


        #region -  Constructor  -
        public VRSAlphaFunction(VRS vrs, VDevice vDevice)
            : base(vrs, vDevice)
        {
        }
        #endregion

        protected override object DefaultState
        {
            get { return State.Default(); }
        }

        /// <summary>
        /// Unlike the blending state, this keeps no record of the last state written, so force has
        /// no effect and the three fields are written every time.
        /// </summary>
        protected override void Apply2(bool force)
        {
            var state = (State)stack.Peek();

            GfxState.AlphaTestEnable = state.Enabled;
            GfxState.AlphaTestFunc = state.Function;
            GfxState.AlphaTestRef = (byte)state.Reference;
        }
        #region -  Setup functions  -
        public void Setup(YesNo Enabled)
        {
            Setup(State.Setup((State)stack.Peek(), Enabled));
        }

        public void Setup(YesNo Enabled, CompareFunc Function, bool InheritReference, int Reference)
        {
            Setup(State.Setup((State)stack.Peek(), Enabled, Function, InheritReference, Reference));
        }

        #endregion
    }
}
