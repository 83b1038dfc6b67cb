/*
 * Disposable editor contract around one ITextureFontEffect, with a read-only Preview image and the
 * PreviewChanged and EffectModified events.
 */
using System;
using Zalrafen.Fonts;
using System.Drawing;

namespace Zalrafen.Designer.Fonts
{
  public interface ITextureFontEffectEditor :IDisposable 
  {
    ITextureFontEffect Effect { get; set; }

    event System.EventHandler PreviewChanged;

    Image Preview { get;}

    event System.EventHandler EffectModified;
  }

}
