/*
 * Linearly blends two ARGB colours channel by channel at a position clamped to [0,1]. An instance
 * precomputes each channel's start value and difference once, so each call does one multiply-add
 * per channel. The static method recomputes them on every call.
 */
using System.Drawing;

namespace Zalrafen.Kernel.Tools
{
    public class ColorInterpolator
    {
        #region 用於 Paint，以效能為優先。

        /// <summary>
        /// Start-colour channels and end-minus-start differences, fixed at construction.
        /// </summary>
        private float r1, g1, b1, a1, r2, g2, b2, a2;
        private float rDiff, gDiff, bDiff, aDiff;

        public ColorInterpolator(Color color1, Color color2)
        {
            r1 = color1.R;
            g1 = color1.G;
            b1 = color1.B;
            a1 = color1.A;

            r2 = color2.R;
            g2 = color2.G;
            b2 = color2.B;
            a2 = color2.A;

            rDiff = r2 - r1;
            gDiff = g2 - g1;
            bDiff = b2 - b1;
            aDiff = a2 - a1;
        }

        public Color GetInterpolatedColor(float iValue)
        {
            if (iValue < 0f)
                iValue = 0f;
            else if (iValue > 1f)
                iValue = 1f;

            // Adding 0.5 before the byte cast rounds to the nearest value, and the clamp above
            // keeps results within 0..255. For example, 0 to 255 at 0.5 gives 127.5 + 0.5 = 128.
            byte R = (byte)(r1 + rDiff * iValue + 0.5f);
            byte G = (byte)(g1 + gDiff * iValue + 0.5f);
            byte B = (byte)(b1 + bDiff * iValue + 0.5f);
            byte A = (byte)(a1 + aDiff * iValue + 0.5f);

            return Color.FromArgb(A,R,G,B);
        }

        #endregion

        // 用於 Preview，以易用性為優先
        public static Color GetInterpolatedColor(Color color1, Color color2, float iValue)
        {
            // Uses the same arithmetic as the instance method, so both give identical colours for
            // the same inputs.
            if (iValue < 0f)
                iValue = 0f;
            else if (iValue > 1f)
                iValue = 1f;

            float r1 = color1.R;
            float g1 = color1.G;
            float b1 = color1.B;
            float a1 = color1.A;

            float r2 = color2.R;
            float g2 = color2.G;
            float b2 = color2.B;
            float a2 = color2.A;

            float rDiff = r2 - r1;
            float gDiff = g2 - g1;
            float bDiff = b2 - b1;
            float aDiff = a2 - a1;

            byte R = (byte)(r1 + rDiff * iValue + 0.5f);
            byte G = (byte)(g1 + gDiff * iValue + 0.5f);
            byte B = (byte)(b1 + bDiff * iValue + 0.5f);
            byte A = (byte)(a1 + aDiff * iValue + 0.5f);

            return Color.FromArgb(A, R, G, B);
        }
    }
}
