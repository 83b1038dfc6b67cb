/*
 * Keeps blend settings on the render-state stack as a value-type State and turns them into
 * GfxState writes. Callers build a new State from the stack's top entry, either through the static
 * State.Setup overloads, where each Inherit argument keeps the earlier value, or by picking one of
 * the fixed presets. The result is handed to the base Setup. Apply2 later reads the top entry and
 * copies its fields to GfxState, but only when forced or when the entry differs from the last one
 * it wrote. The argument-based overloads treat Color and Alpha as packed source, operation and
 * destination bytes.
 */
using System;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
    public sealed class VRSAlphaBlending : VRSBase
    {
        #region -  Class Members  -
        /// <summary>
        /// A value type, so each Setup overload edits its own copy of prev, and the instance held
        /// by the caller or the stack is left unchanged.
        /// </summary>
        public struct State
        {
            public bool Enabled;
            public bool Separate;
            public Blending Color;
            public Blending Alpha;
            /// <summary>
            /// Apply2 passes this through a uint cast, so the -1 used by Default and by every
            /// preset reaches GfxState.BlendFactor as 0xFFFFFFFF.
            /// </summary>
            public int BlendFactor;

            private bool Dummy1, Dummy2, Dummy3;

            /// <summary>
            /// These are the fixed states picked by Setup(Preset). Overwrite is the only one with
            /// Enabled false, every one but Overwrite and Normal sets Separate, and all of them
            /// keep BlendFactor at -1.
            /// </summary>
            public static readonly State
                PresetOverwrite =
                    new State
                    {
                        Enabled = false,
                        Separate = false,
                        Color = Blending.Copy,
                        Alpha = Blending.Copy,
                        BlendFactor = -1,
                    };

            public static readonly State
                PresetNormal =
                    new State
                    {
                        Enabled = true,
                        Separate = false,
                        Color = Blending.Alpha,
                        Alpha = Blending.Alpha,
                        BlendFactor = -1,
                    };

            public static readonly State
                PresetLinearDodge =
                    new State
                    {
                        Enabled = true,
                        Separate = true,
                        Color = Blending.Add,
                        Alpha = Blending.Alpha,
                        BlendFactor = -1,
                    };

            public static readonly State
                PresetScreen =
                    new State
                    {
                        Enabled = true,
                        Separate = true,
                        Color = Blending.AddSmooth,
                        Alpha = Blending.Alpha,
                        BlendFactor = -1,
                    };

            public static readonly State
                PresetSubtract =
                    new State
                    {
                        Enabled = true,
                        Separate = true,
                        Color = Blending.SubtractDest,
                        Alpha = Blending.Alpha,
                        BlendFactor = -1,
                    };

            public static readonly State
                PresetSubtractRev =
                    new State
                    {
                        Enabled = true,
                        Separate = true,
                        Color = Blending.SubtractSource,
                        Alpha = Blending.Alpha,
                        BlendFactor = -1,
                    };

            public static readonly State
                PresetMultiply =
                    new State
                    {
                        Enabled = true,
                        Separate = true,
                        Color = Blending.MultiplyLight,
                        Alpha = Blending.Alpha,
                        BlendFactor = -1,
                    };

            public static readonly State
                PresetMultiplyX2 =
                    new State
                    {
                        Enabled = true,
                        Separate = true,
                        Color = Blending.MultiplyDouble,
                        Alpha = Blending.Alpha,
                        BlendFactor = -1,
                    };

            /// <summary>
            /// Glow and Overwrite are the two presets whose Alpha is not Blending.Alpha.
            /// </summary>
            public static readonly State
                PresetGlow =
                    new State
                    {
                        Enabled = true,
                        Separate = true,
                        Color = Blending.Add,
                        Alpha = Blending.AddSmoothNoChange,
                        BlendFactor = -1,
                    };


            /// <summary>
            /// Builds a fresh instance on each call and serves as DefaultState. It matches no
            /// preset, since none of them uses StraightAlpha for Color.
            /// </summary>
            public static State Default()
            {
                return new State
                {
                    Enabled = true,
                    Separate = false,
                    Color = Blending.StraightAlpha,
                    Alpha = Blending.Copy,
                    BlendFactor = -1,
                };
            }

            /// <summary>
            /// Changes only Enabled: Inherit keeps prev's flag, Yes sets it true and any other
            /// value sets it false.
            /// </summary>
            public static State Setup(State prev, YesNo Enabled)
            {
                var ret = prev;
                if (Enabled != YesNo.Inherit)
                    ret.Enabled = (Enabled == YesNo.Yes);

                return ret;
            }


            /// <summary>
            /// Composes Color and Alpha from parts, treating a Blending value as the source in bits
            /// 0-7, the operation in bits 8-15 and the destination in bits 16-23. BlendFactor is
            /// kept from prev here, unlike in the next overload.
            /// </summary>
            public static State Setup(State prev, YesNo Enabled, YesNo Separate, BlendArgument ColorSrc, BlendArgument ColorDst, BlendOperation ColorOp, BlendArgument AlphaSrc, BlendArgument AlphaDst, BlendOperation AlphaOp)
            {
                var ret = prev;
                if (Enabled != YesNo.Inherit)
                    ret.Enabled = (Enabled == YesNo.Yes);

                if (Separate != YesNo.Inherit)
                    ret.Separate = (Separate == YesNo.Yes);

                // When all three color parts are Inherit, Color is left exactly as prev had it
                // rather than rebuilt.
                if (ColorSrc != BlendArgument.Inherit
                 || ColorDst != BlendArgument.Inherit
                 || ColorOp != BlendOperation.Inherit)
                {
                    var curr = (uint)ret.Color;


                    // Packs the given parts, and each part that is Inherit is then overwritten
                    // below with the matching byte of the current value. Example: prev Color packs
                    // source S, operation O and destination D, and only ColorOp = X is given. The
                    // source and destination bytes are taken back from curr, so the result packs
                    // S, X and D.
                    var color = (uint)ColorSrc | ((uint)ColorOp << 8) | ((uint)ColorDst << 16);

                    // Each mask clears one byte of the new value before taking the same byte from
                    // curr, so the three checks touch separate bytes and their order does not
                    // matter.
                    if (ColorSrc == BlendArgument.Inherit)
                        color = (color & 0xffffff00) | (curr & 0xff);
                    if (ColorOp == BlendOperation.Inherit)
                        color = (color & 0xffff00ff) | (curr & 0xff00);
                    if (ColorDst == BlendArgument.Inherit)
                        color = (color & 0xff00ffff) | (curr & 0xff0000);


                    ret.Color = (Blending)color;
                }

                // Applies the same merge as for Color to Alpha, using Alpha's own current value,
                // so a color change never alters the alpha bytes.
                if (AlphaSrc != BlendArgument.Inherit
                 || AlphaDst != BlendArgument.Inherit
                 || AlphaOp != BlendOperation.Inherit)
                {
                    var curr = (uint)ret.Alpha;

                    var color = (uint)AlphaSrc | ((uint)AlphaOp << 8) | ((uint)AlphaDst << 16);

                    if (AlphaSrc == BlendArgument.Inherit)
                        color = (color & 0xffffff00) | (curr & 0xff);
                    if (AlphaOp == BlendOperation.Inherit)
                        color = (color & 0xffff00ff) | (curr & 0xff00);
                    if (AlphaDst == BlendArgument.Inherit)
                        color = (color & 0xff00ffff) | (curr & 0xff0000);

                    ret.Alpha = (Blending)color;
                }


                return ret;
            }

            /// <summary>
            /// Uses the same merge as the eight-argument overload, but BlendFactor is always
            /// overwritten. It has no Inherit value, so callers must pass the factor they want to
            /// keep.
            /// </summary>
            public static State Setup(State prev, YesNo Enabled, YesNo Separate, BlendArgument ColorSrc, BlendArgument ColorDst, BlendOperation ColorOp, BlendArgument AlphaSrc, BlendArgument AlphaDst, BlendOperation AlphaOp, int BlendFactor)
            {
                var ret = prev;
                if (Enabled != YesNo.Inherit)
                    ret.Enabled = (Enabled == YesNo.Yes);

                if (Separate != YesNo.Inherit)
                    ret.Separate = (Separate == YesNo.Yes);

                if (ColorSrc != BlendArgument.Inherit
                 || ColorDst != BlendArgument.Inherit
                 || ColorOp != BlendOperation.Inherit)
                {
                    var curr = (uint)ret.Color;


                    var color = (uint)ColorSrc | ((uint)ColorOp << 8) | ((uint)ColorDst << 16);

                    if (ColorSrc == BlendArgument.Inherit)
                        color = (color & 0xffffff00) | (curr & 0xff);
                    if (ColorOp == BlendOperation.Inherit)
                        color = (color & 0xffff00ff) | (curr & 0xff00);
                    if (ColorDst == BlendArgument.Inherit)
                        color = (color & 0xff00ffff) | (curr & 0xff0000);


                    ret.Color = (Blending)color;
                }

                if (AlphaSrc != BlendArgument.Inherit
                 || AlphaDst != BlendArgument.Inherit
                 || AlphaOp != BlendOperation.Inherit)
                {
                    var curr = (uint)ret.Alpha;

                    var color = (uint)AlphaSrc | ((uint)AlphaOp << 8) | ((uint)AlphaDst << 16);

                    if (AlphaSrc == BlendArgument.Inherit)
                        color = (color & 0xffffff00) | (curr & 0xff);
                    if (AlphaOp == BlendOperation.Inherit)
                        color = (color & 0xffff00ff) | (curr & 0xff00);
                    if (AlphaDst == BlendArgument.Inherit)
                        color = (color & 0xff00ffff) | (curr & 0xff0000);

                    ret.Alpha = (Blending)color;
                }

                ret.BlendFactor = BlendFactor;

                return ret;
            }

            /// <summary>
            /// Replaces Color and Alpha whole instead of by parts: a Blending.Inherit argument
            /// keeps prev's value and any other value replaces it. BlendFactor stays as it was in
            /// prev.
            /// </summary>
            public static State Setup(State prev, YesNo Enabled, YesNo Separate, Blending Color, Blending Alpha)
            {
                var ret = prev;
                if (Enabled != YesNo.Inherit)
                    ret.Enabled = (Enabled == YesNo.Yes);

                if (Separate != YesNo.Inherit)
                    ret.Separate = (Separate == YesNo.Yes);

                if (Color != Blending.Inherit)
                    ret.Color = Color;

                if (Alpha != Blending.Inherit)
                    ret.Alpha = Alpha;

                return ret;
            }

            /// <summary>
            /// Works like the overload above, except that BlendFactor is always set from the
            /// argument.
            /// </summary>
            public static State Setup(State prev, YesNo Enabled, YesNo Separate, Blending Color, Blending Alpha, int BlendFactor)
            {
                var ret = prev;
                if (Enabled != YesNo.Inherit)
                    ret.Enabled = (Enabled == YesNo.Yes);

                if (Separate != YesNo.Inherit)
                    ret.Separate = (Separate == YesNo.Yes);

                if (Color != Blending.Inherit)
                    ret.Color = Color;

                if (Alpha != Blending.Inherit)
                    ret.Alpha = Alpha;

                ret.BlendFactor = BlendFactor;

                return ret;
            }

            /// <summary>
            /// Compares the five public fields, and the ref parameters avoid copying either struct.
            /// Apply2 relies on this to decide whether GfxState needs writing.
            /// </summary>
            public static bool FastEquals(ref State st1, ref State st2)
            {
                return (st1.Enabled == st2.Enabled)
                    && (st1.Separate == st2.Separate)
                    && (st1.Color == st2.Color)
                    && (st1.Alpha == st2.Alpha)
                    && (st1.BlendFactor == st2.BlendFactor);
            }

            /// <summary>
            /// Makes the same field comparison as FastEquals, reached through object; any argument
            /// that is not a State, null included, gives false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is State)) return false;
                var other = (State)obj;
                return true
                     && Enabled == other.Enabled
                     && Separate == other.Separate
                     && Color == other.Color
                     && Alpha == other.Alpha
                     && BlendFactor == other.BlendFactor;
            }
            /// <summary>
            /// Hashes only Color and Alpha, so states that differ only in Enabled, Separate or
            /// BlendFactor share a hash. Equal states still hash alike, because Equals compares
            /// both of these fields.
            /// </summary>
            public override int GetHashCode()
            {
                return
                     (Color ^ Alpha
                     ).GetHashCode();
            }
        }


        /// <summary>
        /// Choices for Setup(Preset). The numeric values do not follow the listed order, so
        /// anything stored or compared must go by the number, not the position.
        /// </summary>
        public enum Preset
        {
            [CModel.DisplayName("Overwrite (Off)")]
            Overwrite = 0,
            [CModel.DisplayName("Normal")]
            Normal = 1,

            [CModel.DisplayName("Multiply")]
            Multiply = 5,
            [CModel.DisplayName("Multiply X2")]
            MultiplyX2 = 6,

            [CModel.DisplayName("Linear Dodge (Add)")]
            LinearDodge = 2,
            [CModel.DisplayName("Screen (Add Smooth)")]
            Screen = 3,

            [CModel.DisplayName("Glow (Add Color, Keep Alpha)")]
            Glow = 7,

            [CModel.DisplayName("Subtract Rendering from Background")]
            SubtractSource = 8,
            [CModel.DisplayName("Subtract Background from Rendering")]
            SubtractDest = 4,
        }
        #endregion

        /// <summary>
        /// Holds the state Apply2 last copied into GfxState, so a call whose stack top is unchanged
        /// can skip the writes.
        /// </summary>
        private State last;

        #region -  Constructor  -
        public VRSAlphaBlending(VRS vrs, VDevice vDevice)
            : base(vrs, vDevice)
        {
        }
        #endregion

        /// <summary>
        /// Returns a new State.Default() boxed as object, which is why stack entries are cast back
        /// to State wherever they are read.
        /// </summary>
        protected override object DefaultState
        {
            get { return State.Default(); }
        }

        /// <summary>
        /// Reads the stack's top entry without removing it. When force is set, all five GfxState
        /// fields are written even if the entry equals last.
        /// </summary>
        protected override void Apply2(bool force)
        {
            var state = (State)stack.Peek();

            if (force || !State.FastEquals(ref last, ref state))
            {
                GfxState.BlendEnable = state.Enabled;
                GfxState.BlendSeparate = state.Separate;
                GfxState.BlendColor = state.Color;
                GfxState.BlendAlpha = state.Alpha;
                GfxState.BlendFactor = (uint)state.BlendFactor;
                
                // Recorded only after all five writes, so the next call compares against what this
                // class has just put into GfxState.
                last = state;
            }
        }
        #region -  Setup functions  -
        /// <summary>
        /// Each Setup wrapper merges its arguments into a copy of the current top entry through
        /// State.Setup and passes the result to the base Setup, so every field left as Inherit
        /// carries over from the current state.
        /// </summary>
        public void Setup(YesNo Enabled)
        {
            Setup(State.Setup((State)stack.Peek(), Enabled));
        }

        public void Setup(YesNo Enabled, YesNo Separate,
            BlendArgument ColorSrc, BlendArgument ColorDst, BlendOperation ColorOp,
            BlendArgument AlphaSrc, BlendArgument AlphaDst, BlendOperation AlphaOp)
        {
            Setup(State.Setup((State)stack.Peek(), Enabled, Separate,
                ColorSrc, ColorDst, ColorOp, AlphaSrc, AlphaDst, AlphaOp));
        }


        public void Setup(YesNo Enabled, YesNo Separate,
            BlendArgument ColorSrc, BlendArgument ColorDst, BlendOperation ColorOp,
            BlendArgument AlphaSrc, BlendArgument AlphaDst, BlendOperation AlphaOp,
            int BlendFactor)
        {
            Setup(State.Setup((State)stack.Peek(), Enabled, Separate,
                ColorSrc, ColorDst, ColorOp, AlphaSrc, AlphaDst, AlphaOp,
                BlendFactor));
        }

        public void Setup(YesNo Enabled, YesNo Separate,
            Blending Color, Blending Alpha, int BlendFactor)
        {
            Setup(State.Setup((State)stack.Peek(), Enabled, Separate,
                Color, Alpha, BlendFactor));
        }


        public void Setup(YesNo Enabled, YesNo Separate, Blending Color, Blending Alpha)
        {
            Setup(State.Setup((State)stack.Peek(), Enabled, Separate, Color, Alpha));
        }




        /// <summary>
        /// Maps each enum value to its static State. SubtractDest uses PresetSubtract, and
        /// SubtractSource uses PresetSubtractRev.
        /// </summary>
        public void Setup(Preset preset)
        {
            State st;
            switch (preset)
            {
                case Preset.Overwrite: st = State.PresetOverwrite; break;
                case Preset.Normal: st = State.PresetNormal; break;
                case Preset.LinearDodge: st = State.PresetLinearDodge; break;
                case Preset.Screen: st = State.PresetScreen; break;
                case Preset.SubtractDest: st = State.PresetSubtract; break;
                case Preset.Multiply: st = State.PresetMultiply; break;
                case Preset.MultiplyX2: st = State.PresetMultiplyX2; break;
                case Preset.Glow: st = State.PresetGlow; break;
                case Preset.SubtractSource: st = State.PresetSubtractRev; break;

                // A value outside the nine listed members, such as one cast from an int, throws
                // before the base Setup is reached.
                default:
                    throw new NotImplementedException("Unhandled preset value: " + preset.ToString("G"));
            }

            Setup(st);
        }
        #endregion

        /// <summary>
        /// Changes only the color operation byte. Every other argument is Inherit, so the color
        /// source, the color destination and all of Alpha stay as they are in the top entry.
        /// </summary>
        public void SetupColorOp(Zalrafen.Kernel.Engine.BlendOperation ColorOp)
        {
            Setup(State.Setup((State)this.stack.Peek(), YesNo.Inherit, YesNo.Inherit, BlendArgument.Inherit, BlendArgument.Inherit, ColorOp, BlendArgument.Inherit, BlendArgument.Inherit, BlendOperation.Inherit));
        }

        /// <summary>
        /// Changes only the low color byte, the source, and keeps the operation, destination and
        /// Alpha.
        /// </summary>
        public void SetupColorSource(BlendArgument ColorSrc)
        {
            Setup(State.Setup((State)this.stack.Peek(), YesNo.Inherit, YesNo.Inherit, ColorSrc, BlendArgument.Inherit, BlendOperation.Inherit, BlendArgument.Inherit, BlendArgument.Inherit, BlendOperation.Inherit));
        }

        /// <summary>
        /// Changes only the color destination byte, in bits 16-23, and leaves everything else as it
        /// is in the top entry.
        /// </summary>
        public void SetupColorDestination(BlendArgument ColorDst)
        {
            Setup(State.Setup((State)this.stack.Peek(), YesNo.Inherit, YesNo.Inherit, BlendArgument.Inherit, ColorDst, BlendOperation.Inherit, BlendArgument.Inherit, BlendArgument.Inherit, BlendOperation.Inherit));
        }
    }
}
