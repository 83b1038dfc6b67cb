using System.Drawing;

namespace Zalrafen.Kernel.Gfx
{
  /// <summary>
  /// Defines a color by hue, saturation, lightness and alpha (HSLA).
  /// </summary>
  public struct ColorHSL
  {
    #region Public Members

    /// <summary>
    /// Gets an empty <see cref="ColorHSL"/> structure.
    /// </summary>
    public static readonly ColorHSL Empty = new ColorHSL();

    /// <summary>
    /// Create a new <see cref="ColorHSL"/> instance.
    /// </summary>
    /// <param name="h">The hue, 0.0 to 1.0</param>
    /// <param name="s">The saturation, 0.0 to 1.0</param>
    /// <param name="l">The lightness, 0.0 to 1.0</param>
    public ColorHSL(float h, float s, float l) : this(h, s, l, 1f) { }

    /// <summary>
    /// Create a new <see cref="ColorHSL"/> instance.
    /// </summary>
    /// <param name="h">The hue, 0.0 to 1.0</param>
    /// <param name="s">The saturation, 0.0 to 1.0</param>
    /// <param name="l">The lightness, 0.0 to 1.0</param>
    /// <param name="a">The alpha, 0.0 to 1.0</param>
    public ColorHSL(float h, float s, float l, float a)
    {
      // A struct constructor must assign every field before calling the property setters.
      this.a = 0.0f;
      this.h = 0.0f;
      this.s = 0.0f;
      this.l = 0.0f;
      // Setters clamp each value to [0, 1], so out-of-range arguments are stored as the nearest
      // bound.
      A = a;
      H = h;
      S = s;
      L = l;
    }

    /// <summary>
    /// Create a new <see cref="ColorHSL"/> instance from an existing <see cref="System.Drawing.Color"/>.
    /// </summary>
    /// <param name="color">An instance of <see cref="System.Drawing.Color"/></param>
    public ColorHSL(Color color)
    {
      this.a = color.A / 255f;
      // System.Drawing gives hue in degrees 0 to 360; dividing by 360 maps it to 0 to 1, e.g. 180
      // becomes 0.5.
      this.h = color.GetHue() / 360f;
      this.s = color.GetSaturation();
      // GetBrightness is the HSL lightness. This path bypasses the setters, as the values are
      // already in range.
      this.l = color.GetBrightness();
    }

    /// <summary>
    /// Transform the current <see cref="ColorHSL"/> instance by the given hue, saturation, lightness and alpha offsets.  
    /// </summary>
    /// <param name="hOffset">The offset amount by which to modify the hue, -1.0 to 1.0.</param>
    /// <param name="sOffset">The offset amount by which to modify the saturation, -1.0 to 1.0.</param>
    /// <param name="lOffset">The offset amount by which to modify the lightness, -1.0 to 1.0.</param>
    /// <param name="aOffset">The offset amount by which to modify the alpha, -1.0 to 1.0.</param>
    public void Transform(float hOffset, float sOffset, float lOffset, float aOffset)
    {
      if (hOffset != 0.0f)
      {
        // Hue wraps once: 0.9 + 0.3 = 1.2 becomes 0.2, and 0.1 - 0.3 = -0.2 becomes 0.8. Sums
        // beyond one full turn are clamped by the setter.
        float newHue = this.h + hOffset;
        if (newHue > 1.0f)
        {
          this.H = -1.0f + newHue;
        }
        else if (newHue < 0.0f)
        {
          this.H = 1.0f + newHue;
        }
        else
        {
          this.H = newHue;
        }
      }

      if (sOffset != 0.0f)
      {
        // Saturation, lightness and alpha clamp instead of wrapping, so 0.8 + 0.5 stays at 1.
        this.S = this.s + sOffset;
      }

      if (lOffset != 0.0f)
      {
        this.L = this.l + lOffset;
      }

      if (aOffset != 0.0f)
      {
        this.A = this.a + aOffset;
      }
    }

    /// <summary>
    /// Gets the alpha component (transparency) of this <see cref="ColorHSL"/> structure in the range 0.0 through 1.0.
    /// </summary>
    public float A
    {
      get { return this.a; }
      set { this.a = (value < 0.0f) ? 0.0f : ((value > 1.0f) ? 1.0f : value); }
    }

    /// <summary>
    /// Gets the hue of this <see cref="ColorHSL"/> structure in the range 0.0 through 1.0.
    /// </summary>
    public float H
    {
      get { return this.h; }
      set { this.h = (value < 0.0f) ? 0.0f : ((value > 1.0f) ? 1.0f : value); }
    }

    /// <summary>
    /// Gets the saturation of this <see cref="ColorHSL"/> structure in the range 0.0 through 1.0.
    /// </summary>
    public float S
    {
      get { return this.s; }
      set { this.s = (value < 0.0f) ? 0.0f : ((value > 1.0f) ? 1.0f : value); }
    }

    /// <summary>
    /// Gets the lightness of this <see cref="ColorHSL"/> structure in the range 0.0 through 1.0.
    /// </summary>
    public float L
    {
      get { return this.l; }
      set { this.l = (value < 0.0f) ? 0.0f : ((value > 1.0f) ? 1.0f : value); }
    }

    /// <summary>
    /// Gets a <see cref="System.Drawing.Color"/> structure that is transformed from the current instance of <see cref="ColorHSL"/>.
    /// </summary>
    public Color Color
    {
      get { return ToColor(this); }
    }

    /// <summary>
    /// Returns a text representation of the alpha, hue, saturation and lightness values.
    /// </summary>
    public override string ToString()
    {
      return (string.Format("A:{0} H:{1} S:{2} L:{3}", a, h, s, l));
    }

    public static ColorHSL FromColor(Color color)
    {
      return new ColorHSL(color);
    }

    public static Color ToColor(float h, float s, float l)
    {
      return ToColor(new ColorHSL(h, s, l));
    }

    public static Color ToColor(float h, float s, float l, float a)
    {
      return ToColor(new ColorHSL(h, s, l, a));
    }

    public static Color ToColor(ColorHSL hsl)
    {
      float r = 0.0f;
      float g = 0.0f;
      float b = 0.0f;

      // Zero lightness is always black whatever hue or saturation.
      if (hsl.l == 0.0f)
      {
        r = g = b = 0.0f;
      }
      else if (hsl.s == 0.0f)
      {
        // Zero saturation is a gray equal to lightness, e.g. l 0.5 gives 127 on each channel.
        r = g = b = hsl.l;
      }
      else
      {
        // temp2 and temp1 are the upper and lower channel bounds; e.g. l 0.5, s 1 gives temp2 1
        // and temp1 0.
        float temp2 = ((hsl.l <= 0.5f) ? hsl.l * (1.0f + hsl.s) : hsl.l + hsl.s - (hsl.l * hsl.s));
        float temp1 = 2.0f * hsl.l - temp2;

        // Red, green and blue sample the hue shifted by +1/3, 0 and -1/3 of a turn.
        var t3 = new float[] { hsl.h + (1.0f / 3.0f), hsl.h, hsl.h - (1.0f / 3.0f) };
        var clr = new float[] { 0.0f, 0.0f, 0.0f };

        for (int i = 0; i < 3; i++)
        {
          // The shift can leave [0, 1] by at most one, so one wrap each way brings it back.
          if (t3[i] < 0.0f)
            t3[i] += 1.0f;

          if (t3[i] > 1.0f)
            t3[i] -= 1.0f;

          // Piecewise ramp: rising below 1/6, flat at temp2 below 1/2, falling below 2/3, flat at
          // temp1 after.
          if (6.0f * t3[i] < 1.0f)
            clr[i] = temp1 + (temp2 - temp1) * t3[i] * 6.0f;
          else if (2.0 * t3[i] < 1.0)
            clr[i] = temp2;
          else if (3.0 * t3[i] < 2.0)
            clr[i] = (temp1 + (temp2 - temp1) * ((2.0f / 3.0f) - t3[i]) * 6.0f);
          else
            clr[i] = temp1;
        }

        r = clr[0];
        g = clr[1];
        b = clr[2];
      }

      // Truncation, not rounding, maps 0 to 1 onto 0 to 255, e.g. 0.5 becomes 127.
      return Color.FromArgb((int)(hsl.a * 255f), (int)(r * 255f), (int)(g * 255f), (int)(b * 255f));
    }

    #endregion

    #region Private/Protected Members

    private float a;
    private float h;
    private float s;
    private float l;

    #endregion
  }
}
