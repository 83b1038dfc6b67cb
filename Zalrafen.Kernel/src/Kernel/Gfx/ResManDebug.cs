/*
 * An empty Windows Forms window marked as not localizable; its constructor does nothing, not even
 * set up controls.
 */
using Zalrafen.Kernel.Gfx;
using System.Drawing.Imaging;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Engine.Helper;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using SlimDX;

namespace Zalrafen.Kernel.Gfx
{
  [Localizable(false)]
  public class ResManDebug : System.Windows.Forms.Form
  {
    public ResManDebug()
    {
    }
  }
}
