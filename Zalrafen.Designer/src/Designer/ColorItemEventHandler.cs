using System;

namespace Zalrafen.Designer
{
  /// <summary>
  /// (Type) Eventhandler for events with colorItem as parameter
  /// </summary>
  internal delegate void ColorItemEventHandler(Palette palette, ColorItem colorItem);
}
