/*
 * Two value-type effects for texture font glyphs, a blur and an outline, each turning enum
 * settings into WPF drawing steps. DrawGeometry paints the glyph shape in white, as a fill for the
 * blur and as a stroke for the outline. GetBitmapEffect may add a Gaussian blur sized by
 * effectScale. Each struct also round-trips through a short text form, a versioned binary stream
 * and XML attributes, and Clone copies the fields by value.
 */
using System;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using System.Xml;

namespace Zalrafen.Fonts
{
  [Editor("Zalrafen.Designer.Fonts.VTextureFontBlurEffectControl, Zalrafen.Designer", "Zalrafen.Designer.Fonts.ITextureFontEffectEditor, Zalrafen.Designer")]
  public struct VTextureFontBlurEffect
    : ITextureFontEffect, ICloneable, IVSerializable
  {
    private VTextureFontBlurLevel blurLevel;
    public VTextureFontBlurLevel BlurLevel { get { return blurLevel; } }


    public VTextureFontBlurEffect(VTextureFontBlurLevel blurLevel)
    {
      this.blurLevel = blurLevel;
    }



    public override string ToString()
    {
      // Gives "Blur" plus the level name; Parse reads a level name alone, ignoring case.
      return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Blur {0}", blurLevel);
    }
    public override int GetHashCode()
    {
      return ((int)blurLevel);
    }
    public override bool Equals(object obj)
    {
      if (obj is VTextureFontBlurEffect)
      {
        return ((VTextureFontBlurEffect)obj).blurLevel == this.blurLevel;
      }

      return false;
    }

    #region >> ICloneable
    object ICloneable.Clone()
    {
      return Clone();
    }
    #endregion

    #region >> ITextureFontEffect
    public void Parse(string str)
    {
      blurLevel = (VTextureFontBlurLevel)Enum.Parse(typeof(VTextureFontBlurLevel), str, true);
    }
    public ITextureFontEffect Clone()
    {
      VTextureFontBlurEffect ret = new VTextureFontBlurEffect();
      ret.blurLevel = this.blurLevel;
      return ret;
    }
    public bool HasBitmapEffect
    {
      get
      {
        // True for every level, yet GetBitmapEffect returns null outside Low, Medium and High, so
        // callers still need a null check.
        return true;
      }
    }
    /// <summary>
    /// Low, Medium and High map to 4, 8 and 16, are halved to 2, 4 and 8 and clamped to 0..8, and
    /// the radius is twice that times effectScale. Low at effectScale 1.5 gives 6. Any other level
    /// ends at 0 and returns null.
    /// </summary>
    public BitmapEffect GetBitmapEffect(double effectScale)
    {
      double blur = 0;
      switch (blurLevel)
      {
        case VTextureFontBlurLevel.Low:
          blur = 4;
          break;

        case VTextureFontBlurLevel.Medium:
          blur = 8;
          break;

        case VTextureFontBlurLevel.High:
          blur = 16;
          break;
      }

      blur /= 2;
      if (blur < 0) blur = 0;
      else if (blur > 8) blur = 8;

      if (blur > 0)
      {
        BlurBitmapEffect blurEffect = new BlurBitmapEffect();
        blurEffect.KernelType = KernelType.Gaussian;
        blurEffect.Radius = blur * 2 * effectScale;

        return blurEffect;
      }

      return null;
    }
    /// <summary>
    /// effectScale is not used; all blur comes from GetBitmapEffect.
    /// </summary>
    public void DrawGeometry(DrawingContext drawingContext, System.Windows.Media.Geometry geometry, double effectScale)
    {
      drawingContext.DrawGeometry(Brushes.White, null, geometry);
    }
    #endregion

    #region >> IVSerializable
    void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      // The level follows the version as an int, and Deserialize reads both in that order.
      serializer.WriteVersion(1);
      serializer.Write((int)blurLevel);
    }
    void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      deserializer.ReadVersion(1);
      blurLevel = (VTextureFontBlurLevel)deserializer.ReadInt32();
    }
    #endregion

    #region >> XML
    void ITextureFontEffect.ToXML(XmlDocument doc, XmlNode node)
    {
      node.Attributes.Append(doc.CreateAttribute("Effect")).InnerText = "Blur";
      node.Attributes.Append(doc.CreateAttribute("BlurLevel")).InnerText = TypeDescriptor.GetConverter(blurLevel).ConvertToInvariantString(blurLevel);
    }
    /// <summary>
    /// A missing BlurLevel attribute leaves the enum's zero value, and the Effect attribute that
    /// ToXML writes is not read.
    /// </summary>
    internal static ITextureFontEffect FromXML(XmlNode n)
    {
      VTextureFontBlurEffect eff = new VTextureFontBlurEffect();

      XmlAttribute att = n.Attributes["BlurLevel"];
      if (att != null)
      {
        eff.blurLevel = (VTextureFontBlurLevel)TypeDescriptor.GetConverter(typeof(VTextureFontBlurLevel)).ConvertFromInvariantString(att.Value);
      }

      return eff;
    }
    #endregion
  }

  [Editor("Zalrafen.Designer.Fonts.VTextureFontOutlineEffectControl, Zalrafen.Designer", "Zalrafen.Designer.Fonts.ITextureFontEffectEditor, Zalrafen.Designer")]
  public struct VTextureFontOutlineEffect
  : ITextureFontEffect, ICloneable, IVSerializable
  {
    private VTextureFontOutlineWeight weight;
    public VTextureFontOutlineWeight Weight { get { return weight; } }

    private VTextureFontOutlineBlur blurLevel;
    public VTextureFontOutlineBlur BlurLevel { get { return blurLevel; } }


    /// <summary>
    /// Blur defaults to None, so HasBitmapEffect reports false.
    /// </summary>
    public VTextureFontOutlineEffect(VTextureFontOutlineWeight weight)
    {
      this.weight = weight;
      this.blurLevel = VTextureFontOutlineBlur.None;
    }

    public VTextureFontOutlineEffect(VTextureFontOutlineWeight weight, VTextureFontOutlineBlur blurLevel)
    {
      this.weight = weight;
      this.blurLevel = blurLevel;
    }


    public override string ToString()
    {
      // The blur name is appended only when not None, as in "Outline Bold" or "Outline Bold Low".
      string ret = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Outline {0}", weight);
      if (blurLevel != VTextureFontOutlineBlur.None)
      {
        ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, " {0}", blurLevel);
      }
      return ret;
    }
    public override int GetHashCode()
    {
      // Equals blurLevel * 17; weight is left out, and equal effects still get equal hashes.
      return ((int)blurLevel) + (((int)blurLevel) << 4);
    }
    public override bool Equals(object obj)
    {
      if (obj is VTextureFontOutlineEffect)
      {
        VTextureFontOutlineEffect eff = (VTextureFontOutlineEffect)obj;
        return eff.weight == this.weight
            && eff.blurLevel == this.blurLevel;
      }

      return false;
    }

    #region >> ICloneable
    object ICloneable.Clone()
    {
      return Clone();
    }
    #endregion

    #region >> ITextureFontEffect
    /// <summary>
    /// The first non-blank space-separated token sets the weight and the second the blur, both
    /// ignoring case. Blank tokens from repeated spaces are skipped and further tokens ignored.
    /// "Bold  Low" gives Bold and Low, while "Bold" alone keeps the current blur.
    /// </summary>
    public void Parse(string str)
    {
      string[] splt = str.Split(' ');
      int ix = 0;
      int cnt = 0;
      for (; ix < splt.Length; ix++)
      {
        if (splt[ix].Trim() == "") continue;

        // Post-increment makes the first token see 0; the second brings cnt to 2.
        if (cnt++ == 0)
        {
          this.weight = (VTextureFontOutlineWeight)Enum.Parse(typeof(VTextureFontOutlineWeight), splt[ix], true);
        }
        else if (cnt == 2)
        {
          this.blurLevel = (VTextureFontOutlineBlur)Enum.Parse(typeof(VTextureFontOutlineBlur), splt[ix], true);
        }


      }
    }
    public ITextureFontEffect Clone()
    {
      VTextureFontOutlineEffect ret = new VTextureFontOutlineEffect();
      ret.weight = this.weight;
      ret.blurLevel = this.blurLevel;
      return ret;
    }
    public bool HasBitmapEffect
    {
      get
      {
        double thickness;
        double blurRadius;
        GetValues(out thickness, out blurRadius);

        // Positive only for a Low, Medium or High blur level.
        return (blurRadius > 0);
      }
    }
    public BitmapEffect GetBitmapEffect(double effectScale)
    {
      double thickness;
      double blurRadius;
      GetValues(out thickness, out blurRadius);

      if (blurRadius > 0)
      {
        BlurBitmapEffect blurEffect = new BlurBitmapEffect();
        blurEffect.KernelType = KernelType.Gaussian;
        // Doubles the halved radius from GetValues, so High at effectScale 1 gives 8.
        blurEffect.Radius = blurRadius * 2 * effectScale;

        return blurEffect;
      }

      return null;
    }
    /// <summary>
    /// Strokes without a fill. A WPF pen is centred on the edge, so a width of twice the thickness
    /// reaches thickness * effectScale beyond the glyph. A thickness of 0 draws nothing.
    /// </summary>
    public void DrawGeometry(DrawingContext drawingContext, System.Windows.Media.Geometry geometry, double effectScale)
    {
      double thickness;
      double blurRadius;
      GetValues(out thickness, out blurRadius);

      if (thickness > 0)
      {
        drawingContext.DrawGeometry(null, new Pen(Brushes.White, thickness * 2 * effectScale), geometry);
      }
    }

    /// <summary>
    /// Thickness is 2, 4, 6 or 8 for Light to ExtraBold, and blur is 4, 6 or 8 for Low to High.
    /// Both are halved, then divided by (thickness + blur) / 16 when that exceeds 1. With these
    /// tables the halved sum is at most 8, so the divisor stays 1: ExtraBold with High gives 4 and
    /// 4. Other enum values give 0.
    /// </summary>
    private void GetValues(out double outThickness, out double outBlurRadius)
    {
      double thickness = 0;
      double blurRadius = 0;

      switch (this.weight)
      {
        case VTextureFontOutlineWeight.Light:
          thickness = 2;
          break;

        case VTextureFontOutlineWeight.Normal:
          thickness = 4;
          break;

        case VTextureFontOutlineWeight.Bold:
          thickness = 6;
          break;

        case VTextureFontOutlineWeight.ExtraBold:
          thickness = 8;
          break;
      }

      switch (this.blurLevel)
      {
        case VTextureFontOutlineBlur.Low:
          blurRadius = 4;
          break;

        case VTextureFontOutlineBlur.Medium:
          blurRadius = 6;
          break;

        case VTextureFontOutlineBlur.High:
          blurRadius = 8;
          break;
      }


      // Half the thickness
      thickness /= 2;
      blurRadius /= 2;

      double thicknessDevisor = (thickness + blurRadius) / 16;
      // The clamp keeps small sums from enlarging the values; only a halved sum above 16 would
      // shrink both in proportion.
      if (thicknessDevisor < 1) thicknessDevisor = 1;

      outThickness = thickness / thicknessDevisor;
      outBlurRadius = blurRadius / thicknessDevisor;
    }

    #endregion

    #region >> IVSerializable
    /// <summary>
    /// Each enum takes one byte, weight first; Deserialize reads the two bytes in that order after
    /// version 1.
    /// </summary>
    void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      serializer.WriteVersion(1);
      serializer.Write((byte)weight);
      serializer.Write((byte)blurLevel);
    }
    void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      deserializer.ReadVersion(1);
      weight = (VTextureFontOutlineWeight)deserializer.ReadByte();
      blurLevel = (VTextureFontOutlineBlur)deserializer.ReadByte();
    }
    #endregion

    #region >> XML
    void ITextureFontEffect.ToXML(XmlDocument doc, XmlNode node)
    {
      node.Attributes.Append(doc.CreateAttribute("Effect")).InnerText = "Outline";
      node.Attributes.Append(doc.CreateAttribute("BlurLevel")).InnerText = TypeDescriptor.GetConverter(blurLevel).ConvertToInvariantString(blurLevel);
      node.Attributes.Append(doc.CreateAttribute("Weight")).InnerText = TypeDescriptor.GetConverter(weight).ConvertToInvariantString(weight);
    }
    /// <summary>
    /// Each attribute is optional and read on its own; a missing one keeps the enum's zero value.
    /// </summary>
    internal static ITextureFontEffect FromXML(XmlNode n)
    {
      VTextureFontOutlineEffect eff = new VTextureFontOutlineEffect();

      XmlAttribute att = n.Attributes["BlurLevel"];
      if (att != null)
      {
        eff.blurLevel = (VTextureFontOutlineBlur)TypeDescriptor.GetConverter(typeof(VTextureFontOutlineBlur)).ConvertFromInvariantString(att.Value);
      }

      att = n.Attributes["Weight"];
      if (att != null)
      {
        eff.weight = (VTextureFontOutlineWeight)TypeDescriptor.GetConverter(typeof(VTextureFontOutlineWeight)).ConvertFromInvariantString(att.Value);
      }

      return eff;
    }
    #endregion
  }
}
