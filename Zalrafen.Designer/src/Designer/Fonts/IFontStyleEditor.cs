/*
 * Disposable editor contract with one read-write VFontStyle property.
 */
using System;
using Zalrafen.Fonts;

namespace Zalrafen.Designer.Fonts
{
  public interface IFontStyleEditor : IDisposable
  {
    VFontStyle FontStyle { get;  set;}

  }
}
