/*
 * Holds a shaped VText as a resource with an optional display label, and reports it alive and
 * valid only while a text is set. SetText, which the constructor also uses, replaces both values
 * and bumps the inherited generation counter. The memory report estimates system memory from the
 * number of characters.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Fonts
{
  [Description("Text")]
  public class VResText : VResource
  {
    private static int VCHARSIZE = Marshal.SizeOf(typeof(VChar));
    private VText text;
    private string displayLabel;

    public string DisplayLabel { get { return displayLabel; } }
    public override bool IsAlive { get { return text != null; } }
    public override bool IsValid { get { return text != null; } }
    public override ResourceInfo ResourceInformation
    {
      get
      {
        string psName = null;

        IResourcePSName rpsn = ParameterSet as IResourcePSName;
        if (rpsn != null)
          psName = rpsn.GetResourcePSName();

        return new ResourceInfo(ResourceCategories.TextFont, psName);
      }
    }

    public override ResourceMemoryLoad ResourceMemoryUse
    {
      get
      {
        if (text == null)
          return ResourceMemoryLoad.None;

        // The estimate is the marshaled VChar size per character plus a fixed 50 bytes. For
        // example, 10 characters of S bytes each report 10*S+50.
        uint sysMem = (uint)(text.VCharCount * VCHARSIZE + 50);

        return new ResourceMemoryLoad(new MemoryUsage(sysMem, true), MemoryUsage.None);
      }
    }

    public override object Value { get { return text; } }

    public VText Text
    {
      get { return text; }
    }

    public void SetText(VText text, string displayLabel)
    {
      this.text = text;
      this.displayLabel = displayLabel;
      generation++;
    }

    public VResText(VResourceManager resManager, VText text, string displayLabel)
      : base(resManager, null)
    {
      SetText(text, displayLabel);
    }

    public override string ToString()
    {
      if (displayLabel != null)
        return displayLabel;
      return "Glyph Run";
    }

    public static string GetTextEllipsis(string text)
    {
      // Texts over 256 characters are cut to their first 256 plus "...", so a 300-character string
      // comes back with 259 characters. Null passes through unchanged.
      if (text != null && text.Length > 256)
        text = text.Substring(0, 256) + "...";
      return text;
    }
  }
}
