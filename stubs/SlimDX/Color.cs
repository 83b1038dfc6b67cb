// Stand-in for SlimDX's Color3 and Color4 (SlimDX math, computed for real): float components 0..1.
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SlimDX
{
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Color3 : IEquatable<Color3>
    {
        public float Red, Green, Blue;

        public Color3(float red, float green, float blue) { Red = red; Green = green; Blue = blue; }

        public static bool operator ==(Color3 a, Color3 b) => a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;
        public static bool operator !=(Color3 a, Color3 b) => !(a == b);
        public bool Equals(Color3 other) => this == other;
        public override bool Equals(object obj) => obj is Color3 c && this == c;
        public override int GetHashCode() => Red.GetHashCode() ^ (Green.GetHashCode() * 397) ^ (Blue.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "Red:{0} Green:{1} Blue:{2}", Red, Green, Blue);
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Color4 : IEquatable<Color4>
    {
        public float Red, Green, Blue, Alpha;

        public Color4(float red, float green, float blue) { Alpha = 1; Red = red; Green = green; Blue = blue; }
        public Color4(float alpha, float red, float green, float blue) { Alpha = alpha; Red = red; Green = green; Blue = blue; }
        public Color4(Color3 color) { Alpha = 1; Red = color.Red; Green = color.Green; Blue = color.Blue; }
        public Color4(Color3 color, float alpha) { Alpha = alpha; Red = color.Red; Green = color.Green; Blue = color.Blue; }
        public Color4(Vector3 color) { Alpha = 1; Red = color.X; Green = color.Y; Blue = color.Z; }
        public Color4(Vector4 color) { Red = color.X; Green = color.Y; Blue = color.Z; Alpha = color.W; }
        public Color4(Color color) { Alpha = color.A / 255f; Red = color.R / 255f; Green = color.G / 255f; Blue = color.B / 255f; }
        public Color4(int argb) : this(Color.FromArgb(argb)) { }

        static int Byte(float f) => f <= 0 ? 0 : f >= 1 ? 255 : (int)(f * 255f + 0.5f);
        public int ToArgb() => (Byte(Alpha) << 24) | (Byte(Red) << 16) | (Byte(Green) << 8) | Byte(Blue);
        public Color ToColor() => Color.FromArgb(ToArgb());
        public Color3 ToColor3() => new Color3(Red, Green, Blue);

        public static Color4 Add(Color4 a, Color4 b) => new Color4(a.Alpha + b.Alpha, a.Red + b.Red, a.Green + b.Green, a.Blue + b.Blue);
        public static Color4 Subtract(Color4 a, Color4 b) => new Color4(a.Alpha - b.Alpha, a.Red - b.Red, a.Green - b.Green, a.Blue - b.Blue);
        public static Color4 Modulate(Color4 a, Color4 b) => new Color4(a.Alpha * b.Alpha, a.Red * b.Red, a.Green * b.Green, a.Blue * b.Blue);
        public static Color4 Scale(Color4 c, float s) => new Color4(c.Alpha * s, c.Red * s, c.Green * s, c.Blue * s);

        public static bool operator ==(Color4 a, Color4 b) => a.Alpha == b.Alpha && a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;
        public static bool operator !=(Color4 a, Color4 b) => !(a == b);

        public static implicit operator Color4(Color c) => new Color4(c);

        public bool Equals(Color4 other) => this == other;
        public override bool Equals(object obj) => obj is Color4 c && this == c;
        public override int GetHashCode() => Alpha.GetHashCode() ^ (Red.GetHashCode() * 397) ^ (Green.GetHashCode() * 7919) ^ (Blue.GetHashCode() * 31);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "A:{0} R:{1} G:{2} B:{3}", Alpha, Red, Green, Blue);
    }
}
