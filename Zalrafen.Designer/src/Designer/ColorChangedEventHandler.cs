/*
 * Delegate for callbacks that receive a sender and a System.Drawing.Color value.
 */
using System.Drawing;

namespace Zalrafen.Designer
{
  internal delegate void ColorChangedEventHandler(object sender, Color color);
}
