using Zalrafen.Kernel.Gfx;
using System.Drawing.Imaging;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Engine.Helper;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Resources;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Diagnostics.Logging;
using Zalrafen.Kernel.IO.MetaData;
using Zalrafen.Kernel.Diagnostics;
using Zalrafen.Kernel.Threading;
using System.ComponentModel;
using SlimDX;

namespace Zalrafen.Kernel.Gfx
{
  /// <summary>
  /// Empty form with no content of its own.
  /// </summary>
  [Localizable(false)]
  public class ResManDebug : System.Windows.Forms.Form
  {
    public ResManDebug()
    {
    }
  }
}
