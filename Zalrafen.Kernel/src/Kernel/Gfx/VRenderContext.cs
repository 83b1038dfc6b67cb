/*
 * Holds per-pass render state for a video pipe and draws overlays onto the renderer's device. The
 * overlays are a license notice near the bottom left, an fps line, a blinking recording mark and a
 * randomly placed branding quad. Each overlay keeps its own frame counter or timer in fields, so
 * its timing depends on being called once per frame.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.Engine;
using Zalrafen.Video;
using System.Collections;
using System.ComponentModel;
using Zalrafen.Kernel.Sys;
using SlimDX;
using Vector3 = SlimDX.Vector3;
using Zalrafen.License;

namespace Zalrafen.Kernel.Gfx
{
  [Localizable(false)]
  public class VRenderContext
  {
    public uint PassFlags;
    int pipeIndex = 0;
    int showBoundingBoxes;

    public int PipeIndex
    {
      get { return pipeIndex; }
      set { pipeIndex = value; }
    }

    public VideoPipe.PipeUsage PipeUsage { get; set; }

    public bool ShowBoundingBoxes
    {
      get { return showBoundingBoxes > 0; }
      set { showBoundingBoxes = value ? 1 : 0; }
    }

    /// <summary>
    /// Sets the render target backbuffer / flip
    /// </summary>
    public bool Swap { get; set; }

    /// <summary>
    /// Is set to FALSE when the render cycle is aborted (asked to repeat / 3D states)
    /// </summary>
    public bool Valid { get; set; }

    /// <summary>
    /// Resets everything back to default.
    /// </summary>
    public void Reset()
    {
      // Reset leaves PassFlags, PipeUsage, the bounding-box list and all overlay counters as they
      // are.
      Valid = false;
      pipeIndex = 0;
      showBoundingBoxes = 0;
      Swap = false;
    }

    public void ClearBoundingBoxes()
    {
      boundingBoxes.Clear();
    }

    ArrayList boundingBoxes = new ArrayList();
    int branding1 = Color.Orange.ToArgb();
    int branding2 = Color.White.ToArgb();

    internal enum BrandingReason
    {
      None,
      ProjectLic,
      NFR,
      EDU,
      Debug
    }
    int projectBranding;
    BrandingReason br;
    /// <summary>
    /// Chooses the reason by a fixed priority: a project key comes first, then educational, then
    /// not-for-resale. The passed reason is used only when none of these apply, and a null reason
    /// keeps the previous choice.
    /// </summary>
    internal void SetBrandingReason(BrandingReason? reason, bool resetCounter = false)
    {
      if (LicInfo.ProjectRSA != null)
      {
        br = BrandingReason.ProjectLic;
      }
      else if (LicInfo.IsEDU == true)
      {
        br = BrandingReason.EDU;
      }
      else if (LicInfo.IsNFR == true)
      {
        br = BrandingReason.NFR;
      }
      else
      {
        if (reason.HasValue)
          br = reason.Value;
      }
      if (resetCounter)
        projectBranding = 0;
    }
    internal void RenderProjectBranding(VRenderer renderer)
    {
      // The notice draws while the counter is 0 through 600, that is on 601 calls after a reset,
      // and then stops drawing.
      if (projectBranding > 600)
        return;

      SetBrandingReason(null);

      if (br == BrandingReason.None)
      {
        // With no reason set, the counter jumps past the limit so later calls return at once,
        // until SetBrandingReason is called with resetCounter set.
        projectBranding = int.MaxValue;
        return;
      }

      projectBranding++;

      int c1 = Color.Red.ToArgb();
      int c2 = Color.LimeGreen.ToArgb();
      int c3 = Color.Black.ToArgb();

      var forceViewport = renderer.Device.RenderSetupBaseViewport;
      // f is the ratio of the render-setup viewport width to the screen viewport width; for
      // example, 3840 over 1920 gives 2, which doubles every pixel offset below.
      var f = renderer.Device.RenderSetupBaseViewport.Width / (float)renderer.Device.ScreenViewport.Width;
      var sx = forceViewport.X;
      // sy places the block's reference point 160 scaled pixels above the viewport's bottom edge;
      // the text lines then sit 80, 100 and 120 scaled pixels below it.
      var sy = forceViewport.Y + forceViewport.Height - (int)(160 * f);

      if (br == BrandingReason.ProjectLic)
        for (int j = 1; j >= 0; j--)
        {
          renderer.Device.DrawText("ZALRAFEN PROJECT/OEM LICENSE", (int)(20 * f) + j + sx, (int)(80 * f) + j + sy, j == 0 ? c1 : c3);
          renderer.Device.DrawText("Project:", (int)(20 * f) + j + sx, (int)(100 * f) + j + sy, j == 0 ? c1 : c3);
          renderer.Device.DrawText(LicInfo.CurrentProjectName, (int)(100 * f) + j + sx, (int)(100 * f) + j + sy, j == 0 ? c2 : c3);
          renderer.Device.DrawText("Licensee:", (int)(20 * f) + j + sx, (int)(120 * f) + j + sy, j == 0 ? c1 : c3);
          renderer.Device.DrawText(LicInfo.CurrentLicensee, (int)(100 * f) + j + sx, (int)(120 * f) + j + sy, j == 0 ? c2 : c3);
        }
      else
      {
        string licType = "ZALRAFEN NOT FOR RESALE LICENSE";
        if (br == BrandingReason.EDU)
          licType = "ZALRAFEN EDUCATIONAL LICENSE";
        else if (br == BrandingReason.Debug)
          licType = "ZALRAFEN DEBUG BUILD";

        for (int j = 1; j >= 0; j--)
        {
          renderer.Device.DrawText(licType, (int)(20 * f) + j + sx, (int)(80 * f) + j + sy, j == 0 ? c1 : c3);
          renderer.Device.DrawText("Licensee:", (int)(20 * f) + j + sx, (int)(100 * f) + j + sy, j == 0 ? c1 : c3);
          renderer.Device.DrawText(LicInfo.Licensee, (int)(100 * f) + j + sx, (int)(100 * f) + j + sy, j == 0 ? c2 : c3);
        }
      }
    }

    System.Diagnostics.Stopwatch statsWatch;
    ulong statsFrame;
    double statsFps;

    /// <summary>Shows the frame statistics at the top left: frames per second (over the last second) and the cluster frame.</summary>
    public void RenderStats(VRenderer renderer)
    {
      if (renderer == null || renderer.Device == null) return;
      if (statsWatch == null) statsWatch = System.Diagnostics.Stopwatch.StartNew();
      double seconds = statsWatch.Elapsed.TotalSeconds;
      if (seconds >= 1)
      {
        // Divides the frames counted since the last sample by the elapsed time; for example, 63
        // frames over 1.05 s gives 60.0. Until the first full second has passed, the shown rate
        // stays 0.
        statsFps = (renderer.ClusterFrameCounter - statsFrame) / seconds;
        statsFrame = renderer.ClusterFrameCounter;
        statsWatch.Restart();
      }
      renderer.Device.DrawText(string.Format("{0:0.0} fps  frame {1}", statsFps, renderer.ClusterFrameCounter), 10, 10, Color.White.ToArgb());
    }

    int mCnt = 0;
    public void RenderRecording(VRenderer renderer, Zalrafen.Kernel.Engine.Viewport vp)
    {
      if (renderer == null) return;
      // mCnt cycles through 0 to 31, and bit 0x10 is set for 16 to 31, so the R shows for 16 calls
      // and hides for the next 16.
      mCnt = (mCnt + 1) & 0x1F;
      if ((mCnt & 0x10) != 0)
        renderer.Device.DrawText("R", vp.X + vp.Width - 20, vp.Y + 20, Color.Red.ToArgb());
    }

    int count = 0;
    System.Random rnd = null;
    Matrix plem;
    int plevpw = 0;
    int plevph = 0;

    public void RenderBranding(VRenderer renderer, Zalrafen.Kernel.Engine.Viewport vp)
    {
      // The placement is recomputed when count wraps to 0, which is every 256 calls, or when the
      // viewport size changes; otherwise the cached matrix is drawn again.
      count = (count + 1) & 0xFF;
      if (count == 0 || plevpw != vp.Width || plevph != vp.Height)
      {
        if (rnd == null)
        {
          // A fixed seed under testing makes the random placements repeat from run to run.
          if (!UserStartupOptions.Testing)
            rnd = new System.Random();
          else
            rnd = new System.Random(1);
        }

        plevpw = vp.Width;
        plevph = vp.Height;

        var rSetup = MachineManager.LocalInternal[PipeIndex].RenderSetup;
        float cClusterScale = rSetup.ClusterViewport.Width / 1920.0f;
        float rClusterScale = rSetup.ClusterViewport.Height / 1080.0f;
        // The scale grows with the cluster viewport measured against 1920x1080 but never drops
        // below 1; for example, a 3840x1080 cluster gives 2.
        float scale = Math.Max(1.0f, Math.Max(cClusterScale, rClusterScale));

        float w = 512f;
        float h = 256f;
        // rw and rh limit the random offset to half the fraction of the viewport the quad leaves
        // free; for example, a 1024-wide viewport gives (1024-512)/1024/2 = 0.25, so x falls
        // between -0.25 and 0.25.
        float rw = Math.Abs((plevpw - w) / plevpw) / 2.0f;
        float rh = Math.Abs((plevph - h) / plevph) / 2.0f;
        float x = (float)(rnd.NextDouble() * 2 - 1) * rw;
        float y = (float)(rnd.NextDouble() * 2 - 1) * rh;

        // Sizes the quad to a 512x256-pixel share of the viewport, multiplied by scale, and moves
        // it by the random x and y.
        plem = Matrix.Transformation(Vector3Ex.Empty, Quaternion.Identity, new Vector3(w / vp.Width * scale, h / vp.Height * scale, 1.0f), Vector3Ex.Empty, Quaternion.Identity, new Vector3(x, y, 0.0f));
      }

      renderer.Device.DrawPLE(plem);
    }
  }
}
