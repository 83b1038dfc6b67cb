/*
 * Abstract component base that answers tooltip requests through IToolTipProvider and shares
 * default font values with subclasses.
 */
using System;
using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Fonts
{
  [MetaData]
  abstract public class VTextProvider :
    VComponent,
    Zalrafen.Kernel.CModel.IToolTipProvider
  {
    internal abstract VString GetTextInputProperty();

    public VTextProvider(VSite site, string name) : base(site, name)
    {
    }

    /// <summary>
    /// Forwards to GetToolTip, so tooltip text comes from that method.
    /// </summary>
    public string GetToolTipText()
    {
      return GetToolTip();
    }

    protected static readonly Uri DEFAULT_FONT = UriEx.MakeProjectFont("Default");
    protected static readonly VFontPropertiesRef DEFAULT_TYPEFACE = new VFontPropertiesRef("Default", (VFontProperties)VTypeface2.ParseTypeface("Arial"));

    /// <summary>
    /// Starts null and nothing here assigns it, so readers must handle null.
    /// </summary>
    internal static VResFont EMOJI_FONT = null;
  }
}
