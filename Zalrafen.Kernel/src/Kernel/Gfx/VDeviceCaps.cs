/*
 * Caches the device capabilities in one static struct. The engine fills it when the type is first
 * used and again on each Update call.
 */
using Zalrafen.Kernel.Engine;


using System.Windows.Forms;
using Zalrafen.Kernel;
using SlimDX;
using System.Drawing;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using System.Diagnostics.CodeAnalysis;

namespace Zalrafen.Kernel.Gfx
{
  public class VDeviceCaps
  {
    static DeviceCaps caps2;

    static VDeviceCaps()
    {
      Update();
    }

    public static DeviceCaps Caps2
    {
      get { return VDeviceCaps.caps2; }
    }

    public static void Update()
    {
      EngineApi.GetDeviceCaps(ref caps2);
    }

    /// <summary>
    /// Clamps the request to the range from 1 to the device maximum; for example, 16 with a maximum
    /// of 8 gives 8, and 0 gives 1.
    /// </summary>
    public static int MaxAnisotropy(int anisotropy)
    {
      if (anisotropy > caps2.MaxAnisotropy)
        return caps2.MaxAnisotropy;

      if (anisotropy < 1)
        return 1;

      return anisotropy;
    }

    public static Size MaxTextureSize()
    {
      return new Size(caps2.MaxTextureSize, caps2.MaxTextureSize);
    }
  }
}
