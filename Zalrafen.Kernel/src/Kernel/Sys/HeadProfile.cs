/*
 * Defines the abstract contract for one output head: device creation and reset hooks, per-frame
 * hooks around child rendering, snapshot capture, viewport and field information, and whether the
 * head is the render-target root. Subclasses supply the device-specific parts, while the base
 * class provides empty or null defaults for optional video input and device parameters. It also
 * provides a shared statistics overlay and a helper that builds the list of multisampling choices
 * for an adapter.
 */
using System.Drawing;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Kernel.Sys
{
  public abstract class HeadProfile
  {
    public abstract void DeviceCreated(VDevice device);
    public abstract void DeviceReset(VDevice device);

    public abstract void BeforeChildren(VRenderer renderer, VDevice device, VRenderContext context);
    public abstract void AfterChildren(VRenderer renderer, VDevice device, VRenderContext context);

    public virtual object GetDirectShowSyncSource()
    {
      return null;
    }

    public virtual INoneDirectShowVideoInput GetNoneDirectShowVideoInput(Kernel.Gfx.VDevice device, string displayName)
    {
      return null;
    }

    public virtual void UpdateDeviceParameters(VDevice device)
    {
    }

    public abstract bool SpecialSnapshotHandling { get; }
    public abstract System.Drawing.Size SnapshotSize { get; }
    public abstract Microsoft.DirectX.Direct3D.Format SnapshotFormat { get; }
    public abstract void Snapshot(Microsoft.DirectX.Direct3D.Device dev, Microsoft.DirectX.Direct3D.Surface destination);

    public abstract Surface CreateDefaultPoolFinalSizeSurface(Device dev);


    public abstract bool Progressive { get; }
    public abstract int Field { get; }

    public abstract Viewport ViewportD3D { get; }

    public abstract Viewport GetViewport(VDevice device);
    public abstract void ApplyViewport(VDevice device);

    #region else

    public abstract bool IsRenderTargetRoot { get; }

    public abstract bool Cleared { get; set; }

    /// <summary>
    /// Empty by default, so a head shows broadcast info only if a subclass overrides this.
    /// </summary>
    protected virtual void RenderBroadcastInfo(VRenderer renderer, VDevice device, VRenderContext renderContext, string infoStr)
    {
    }

    /// <summary>
    /// Draws three overlays into the same ViewportD3D, in order: the statistics, then the macro of
    /// the current render item, then branding. The macro is skipped when there is no current item
    /// or it has no macro. Branding is drawn only when every bit of VSetupMode.DPD is set in the
    /// setup mode.
    /// </summary>
    protected virtual void RenderStats(VRenderer renderer, VDevice device, VRenderContext renderContext)
    {
      renderContext.RenderStats(renderer, renderContext, this.ViewportD3D);

      IRenderItem ri = renderer.RenderItems.CurrentItem;
      if (ri != null)
      {
        VMacro macro = ri.Macro;
        if (macro != null)
        {
          renderContext.RenderMacro(renderer, macro, this.ViewportD3D);
        }
      }

      // DPD Branding
      if ((VSetup.SETUP.SetupMode & VSetupMode.DPD) == VSetupMode.DPD)
      {
        renderContext.RenderBranding(renderer, renderContext, this.ViewportD3D);
      }
    }


    /// <summary>
    /// The passed flags are windowed and its negation, so exactly one of the windowed or fullscreen
    /// cases is queried for X8R8G8B8. If the adapter reports sample counts 2 and 4, the result is
    /// NONE, MEDIUM, BEST, FSMS(2), FSMS(4). When nothing is reported, the result is null rather
    /// than the three fixed entries alone.
    /// </summary>
    public static FSMS[] GetMultisamplingTypes(bool windowed, int adapterOrdinal)
    {
      MultisamplingMode[] modes = DeviceSelector.GetMultisamplingModes(adapterOrdinal, windowed, !windowed, Format.X8R8G8B8);
      if ((modes != null) && (modes.Length > 0))
      {
        FSMS[] allowedModes = new FSMS[modes.Length + 3];

        allowedModes[0] = FSMS.NONE;
        allowedModes[1] = FSMS.MEDIUM;
        allowedModes[2] = FSMS.BEST;

        for (int i = 0; i < modes.Length; i++)
        {
          allowedModes[i + 3] = new FSMS(modes[i].Samples);
        }

        return allowedModes;
      }

      return null;
    }
    #endregion

  }
}
