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
        public Color3(Vector3 value) { Red = value.X; Green = value.Y; Blue = value.Z; }
        public Color3(Color color) { Red = color.R / 255f; Green = color.G / 255f; Blue = color.B / 255f; }

        public int ToArgb() => new Color4(this).ToArgb();
        public Vector3 ToVector3() => new Vector3(Red, Green, Blue);

        public static explicit operator Vector3(Color3 c) => c.ToVector3();
        public static explicit operator Color3(Vector3 v) => new Color3(v);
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
        public Vector3 ToVector3() => new Vector3(Red, Green, Blue);
        public Vector4 ToVector4() => new Vector4(Red, Green, Blue, Alpha);

        public static Color4 Add(Color4 a, Color4 b) => new Color4(a.Alpha + b.Alpha, a.Red + b.Red, a.Green + b.Green, a.Blue + b.Blue);
        public static Color4 Subtract(Color4 a, Color4 b) => new Color4(a.Alpha - b.Alpha, a.Red - b.Red, a.Green - b.Green, a.Blue - b.Blue);
        public static Color4 Modulate(Color4 a, Color4 b) => new Color4(a.Alpha * b.Alpha, a.Red * b.Red, a.Green * b.Green, a.Blue * b.Blue);
        public static Color4 Scale(Color4 c, float s) => new Color4(c.Alpha * s, c.Red * s, c.Green * s, c.Blue * s);
        public static Color4 Negate(Color4 c) => new Color4(1 - c.Alpha, 1 - c.Red, 1 - c.Green, 1 - c.Blue);
        public static Color4 Lerp(Color4 a, Color4 b, float t) => new Color4(a.Alpha + (b.Alpha - a.Alpha) * t, a.Red + (b.Red - a.Red) * t, a.Green + (b.Green - a.Green) * t, a.Blue + (b.Blue - a.Blue) * t);

        public static Color4 operator +(Color4 a, Color4 b) => Add(a, b);
        public static Color4 operator -(Color4 a, Color4 b) => Subtract(a, b);
        public static Color4 operator -(Color4 c) => Negate(c);
        public static Color4 operator *(Color4 a, Color4 b) => Modulate(a, b);
        public static Color4 operator *(Color4 c, float s) => Scale(c, s);
        public static Color4 operator *(float s, Color4 c) => Scale(c, s);
        public static bool operator ==(Color4 a, Color4 b) => a.Alpha == b.Alpha && a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;
        public static bool operator !=(Color4 a, Color4 b) => !(a == b);

        public static explicit operator int(Color4 c) => c.ToArgb();
        public static explicit operator Color(Color4 c) => c.ToColor();
        public static explicit operator Color3(Color4 c) => c.ToColor3();
        public static explicit operator Vector3(Color4 c) => c.ToVector3();
        public static explicit operator Vector4(Color4 c) => c.ToVector4();
        public static implicit operator Color4(Color c) => new Color4(c);
        public static implicit operator Color4(Color3 c) => new Color4(c);
        public static explicit operator Color4(int argb) => new Color4(argb);
        public static explicit operator Color4(Vector3 v) => new Color4(v);
        public static explicit operator Color4(Vector4 v) => new Color4(v);

        public bool Equals(Color4 other) => this == other;
        public override bool Equals(object obj) => obj is Color4 c && this == c;
        public override int GetHashCode() => Alpha.GetHashCode() ^ (Red.GetHashCode() * 397) ^ (Green.GetHashCode() * 7919) ^ (Blue.GetHashCode() * 31);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "A:{0} R:{1} G:{2} B:{3}", Alpha, Red, Green, Blue);
    }
}
