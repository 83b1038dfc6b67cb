/*
 * Holds one texture stage's colour and alpha operations, their arguments, result target, constant
 * colour, bump values, coordinate transform flags and coordinate index as a plain value type. The
 * constructor fills every field with defaults. FillShader overwrites the operation and argument
 * fields from a VTextureShading and marks the state Custom. FastEquals, Equals and GetHashCode
 * compare states, and two states whose Usage is both None or both Default count as equal without
 * looking at any other field.
 */
using System;

namespace Zalrafen.Kernel.Gfx
{
    public struct VTextureState
    {
        public VStructUsage Usage;

        public Zalrafen.Kernel.Engine.LegacyTextureOp ColorOp;
        public Zalrafen.Kernel.Engine.LegacyTextureArg ColorArg1, ColorArg2, ColorArg0;

        public Zalrafen.Kernel.Engine.LegacyTextureOp AlphaOp;
        public Zalrafen.Kernel.Engine.LegacyTextureArg AlphaArg1, AlphaArg2, AlphaArg0;

        public Zalrafen.Kernel.Engine.LegacyTextureArg Result;
        public Int32 ConstColor;

        public float BumpLumaOffset, BumpLumaScale;
        public float Bump00, Bump01, Bump10, Bump11;

        public Zalrafen.Kernel.Engine.SlimDxTextureTransform TransformFlags;
        public Zalrafen.Kernel.Engine.SlimDxTextureCoordIndex TextureCoordinate;
        
        /// <summary>
        /// A struct constructor must assign every field. The defaults modulate the texture colour
        /// with Current, take alpha from the texture alone, write to Current, and set
        /// TransformFlags to Disable with coordinate index Pass0. Usage is taken from the argument
        /// rather than forced.
        /// </summary>
        public VTextureState(VStructUsage usage)
        {
            Usage = usage;
            ColorOp = Zalrafen.Kernel.Engine.LegacyTextureOp.Modulate;
            ColorArg1 = Zalrafen.Kernel.Engine.LegacyTextureArg.Texture;
            ColorArg2 = Zalrafen.Kernel.Engine.LegacyTextureArg.Current;
            ColorArg0 = Zalrafen.Kernel.Engine.LegacyTextureArg.Current;

            AlphaOp = Zalrafen.Kernel.Engine.LegacyTextureOp.SelectArg1;
            AlphaArg1 = Zalrafen.Kernel.Engine.LegacyTextureArg.Texture;
            AlphaArg2 = Zalrafen.Kernel.Engine.LegacyTextureArg.Current;
            AlphaArg0 = Zalrafen.Kernel.Engine.LegacyTextureArg.Current;

            Result = Zalrafen.Kernel.Engine.LegacyTextureArg.Current;
            ConstColor = 0;
            BumpLumaOffset = 0;
            BumpLumaScale = 0;
            Bump00 = 0;
            Bump01 = 0;
            Bump10 = 0;
            Bump11 = 0;
            TransformFlags = Zalrafen.Kernel.Engine.SlimDxTextureTransform.Disable;
            TextureCoordinate = Zalrafen.Kernel.Engine.SlimDxTextureCoordIndex.Pass0;
        }

        public void FillShader(VTextureShading sh)
        {
            // Setting Custom means the None and Default equality shortcut no longer applies, so
            // the copied values are actually compared.
            Usage = VStructUsage.Custom;
            ColorOp = sh.ColorOp;
            ColorArg1 = sh.ColorArg1;
            ColorArg2 = sh.ColorArg2;
            // The shading's third argument lands in ColorArg0, and AlphaArg0 below does the same.
            // ConstColor, the bump values, TransformFlags and TextureCoordinate keep whatever they
            // held before.
            ColorArg0 = sh.ColorArg3;
            AlphaOp = sh.AlphaOp;
            AlphaArg1 = sh.AlphaArg1;
            AlphaArg2 = sh.AlphaArg2;
            AlphaArg0 = sh.AlphaArg3;
            Result = sh.Result;
        }

        /// <summary>
        /// Taking both states by ref avoids copying all these fields on each call, whereas Equals
        /// unboxes a copy. For the same pair it gives the same result as Equals.
        /// </summary>
        public static bool FastEquals(ref VTextureState ts1, ref VTextureState ts2)
        {
            // Super fast check for Default version...
            if ((ts1.Usage == VStructUsage.None ||
                 ts1.Usage == VStructUsage.Default)
                && ts1.Usage == ts2.Usage)
                return true;

            // Float fields are compared with ==, so a NaN bump value makes a Custom state unequal
            // even to an identical copy of itself.
            return ts1.Usage == ts2.Usage
                && ts1.ColorOp == ts2.ColorOp 
                && ts1.ColorArg1 == ts2.ColorArg1 
                && ts1.ColorArg2 == ts2.ColorArg2 
                && ts1.ColorArg0 == ts2.ColorArg0 
                && ts1.AlphaOp == ts2.AlphaOp 
                && ts1.AlphaArg1 == ts2.AlphaArg1 
                && ts1.AlphaArg2 == ts2.AlphaArg2 
                && ts1.AlphaArg0 == ts2.AlphaArg0 
                && ts1.Result == ts2.Result 
                && ts1.ConstColor == ts2.ConstColor 
                && ts1.BumpLumaOffset == ts2.BumpLumaOffset 
                && ts1.BumpLumaScale == ts2.BumpLumaScale
                && ts1.Bump00 == ts2.Bump00
                && ts1.Bump01 == ts2.Bump01
                && ts1.Bump10 == ts2.Bump10
                && ts1.Bump11 == ts2.Bump11
                && ts1.TransformFlags == ts2.TransformFlags
                && ts1.TextureCoordinate == ts2.TextureCoordinate;
        }

        /// <summary>
        /// Any object that is not a VTextureState, including null, gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is VTextureState)) return false;

            VTextureState b = (VTextureState)obj;

            // Super fast check for Default version...
            if ((Usage == VStructUsage.None ||
                 Usage == VStructUsage.Default)
                && Usage == b.Usage)
                return true;

            return Usage == b.Usage
                && ColorOp == b.ColorOp 
                && ColorArg1 == b.ColorArg1 
                && ColorArg2 == b.ColorArg2 
                && ColorArg0 == b.ColorArg0 
                && AlphaOp == b.AlphaOp 
                && AlphaArg1 == b.AlphaArg1 
                && AlphaArg2 == b.AlphaArg2 
                && AlphaArg0 == b.AlphaArg0 
                && Result == b.Result 
                && ConstColor == b.ConstColor 
                && BumpLumaOffset == b.BumpLumaOffset 
                && BumpLumaScale == b.BumpLumaScale
                && Bump00 == b.Bump00
                && Bump01 == b.Bump01
                && Bump10 == b.Bump10
                && Bump11 == b.Bump11
                && TransformFlags == b.TransformFlags
                && TextureCoordinate == b.TextureCoordinate;
        }

        /// <summary>
        /// Only Usage is hashed. This stays consistent with Equals because equal states always
        /// share Usage, but it means every Custom state has the same hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return Usage.GetHashCode();
        }
    }
}
