using System.Drawing;

namespace Zalrafen.Kernel.Gfx {
  /// <summary>
  /// Color with channels A-HSB
  /// </summary>
  public struct ColorHSB {
    float a;
    float h;
    float s;
    float b;

    /// <summary>
    /// Alpha ranging 0-1
    /// </summary>
    public float A {
      get { return this.a; }
      // Every setter clamps to 0..1, e.g. 1.4 becomes 1 and -0.2 becomes 0.
      set { this.a = value < 0 ? 0 : (value > 1 ? 1 : value); }
    }
    /// <summary>
    /// Hue ranging 0-1
    /// </summary>
    public float H {
      get { return this.h; }
      set { this.h = value < 0 ? 0 : (value > 1 ? 1 : value); }
    }
    /// <summary>
    /// Saturation ranging 0-1
    /// </summary>
    public float S {
      get { return this.s; }
      set { this.s = value < 0 ? 0 : (value > 1 ? 1 : value); }
    }
    /// <summary>
    /// Brightness ranging 0-1
    /// </summary>
    public float B {
      get { return this.b; }
      set { this.b = value < 0 ? 0 : (value > 1 ? 1 : value); }
    }

    /// <summary>
    /// Gets this color with channels converted to Color
    /// </summary>
    public Color Color { get { return ToColor(this); } }

    /// <summary>
    /// Converts a RGB Color to HSBColor
    /// </summary>
    public static ColorHSB FromColor(Color color) {
      return new ColorHSB(color);
    }

    /// <summary>
    /// Constructs a new HSBColor
    /// </summary>
    /// <param name="h">Hue ranging 0-1</param>
    /// <param name="s">Saturation ranging 0-1</param>
    /// <param name="b">Brightness ranging 0-1</param>
    public ColorHSB(float h, float s, float b)
      : this(h, s, b, 1f) {
    }

    /// <summary>
    /// Constructs a new HSBColor
    /// </summary>
    /// <param name="h">Hue ranging 0-1</param>
    /// <param name="s">Saturation ranging 0-1</param>
    /// <param name="b">Brightness ranging 0-1</param>
    /// <param name="a">Alpha ranging 0-1</param>
    public ColorHSB(float h, float s, float b, float a) {
      // A struct constructor must assign every field before calling the property setters.
      this.a = 0;
      this.h = 0;
      this.s = 0;
      this.b = 0;

      A = a;
      H = h;
      S = s;
      B = b;
    }

    /// <summary>
    /// Converts a RGB Color to HSBColor
    /// </summary>
    public ColorHSB(Color color) {
      a = color.A / 255f;
      h = color.GetHue() / 360f;
      s = color.GetSaturation();
      b = color.GetBrightness();
    }

    /// <summary>
    /// Outputs this with format "A:{0} H:{1} S:{2} B:{3}"
    /// </summary>
    public override string ToString() {
      return string.Format("A:{0} H:{1} S:{2} B:{3}", a, h, s, b);
    }

    /// <summary>
    /// Converts a HSB color to RGB Color
    /// </summary>
    public static Color ToColor(float h, float s, float b) {
      return ToColor(new ColorHSB(h, s, b));
    }

    /// <summary>
    /// Converts a HSB color to RGB Color
    /// </summary>
    public static Color ToColor(float h, float s, float b, float a) {
      return ToColor(new ColorHSB(h, s, b, a));
    }

    /// <summary>
    /// Converts a HSB color to RGB Color
    /// </summary>
    public static Color ToColor(ColorHSB hsb) {

      float r = 0;
      float g = 0;
      float b = 0;
      // Zero lightness is black and zero saturation is grey, so both skip the hue calculation.
      if (hsb.b == 0) {
        g = b = r = 0;
      }
      else if (hsb.s == 0) {
        g = b = r = hsb.b;
      }
      else {
        float fM;
        // fM and fz are the upper and lower channel bounds of HSL to RGB; e.g. b=0.5, s=1 gives
        // fM=1, fz=0.
        if (hsb.b <= 0.5f)
          fM = hsb.b * (1f + hsb.s);
        else
          fM = hsb.b + hsb.s - (hsb.b * hsb.s);
        float fz = (2 * hsb.b) - fM;
        // The red, green and blue hues are offset by +1/3, 0 and -1/3, then wrapped back into
        // 0..1.
        float[] ct = new float[] { hsb.h + (1.0f / 3.0f), hsb.h, hsb.h - (1.0f / 3.0f) };
        float[] thec = new float[] { 0, 0, 0 };
        for (int i = 0; i < 3; i++) {
          if (ct[i] < 0) {
            ct[i] += 1;
          }
          if (ct[i] > 1) {
            ct[i] -= 1;
          }
          // A piecewise ramp: rising below 1/6, flat at fM up to 1/2, falling up to 2/3, and fz
          // after that.
          if (6f * ct[i] < 1) {
            thec[i] = fz + ((fM - fz) * ct[i] * 6.0f);
          }
          else if (2f * ct[i] < (double)1) {
            thec[i] = fM;
          }
          else if (3d * ct[i] < 2) {
            thec[i] = fz + ((fM - fz) * (0.666666687f - ct[i]) * 6.0f);
          }
          else {
            thec[i] = fz;
          }
        }
        r = thec[0];
        g = thec[1];
        b = thec[2];
      }
      // Channels are truncated, not rounded, so 0.999 becomes 254.
      return Color.FromArgb((int)(hsb.a * 255), (int)(r * 255), (int)(g * 255), (int)(b * 255));
    }

    /// <summary>
    /// The empty color
    /// </summary>
    public static readonly ColorHSB Empty = new ColorHSB();
  }
}
