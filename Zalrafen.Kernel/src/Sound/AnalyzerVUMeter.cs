/*
 * Level is measured over the last Window ring samples. With RMS set it is the square root of their
 * mean square; otherwise it is their largest absolute value.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;
using SR = global::SR;

using static Zalrafen.Video.VideoPipe;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Sound {
  class AnalyzerVUMeter : AnalyzerBase {

    public struct PS : IAnalyzerPS {
      public AnalyzerBasePS Base;
      public int Window;
      public bool RMS;

      AnalyzerBasePS IAnalyzerPS.BasePS => Base;
    }
    PS Ps;

    public class Result : AnalyzerResultBase {
      public float VU;
    }
    Result result = new Result();

    public AnalyzerVUMeter(ref PS ps, ClusterClock clock) : base(ref ps.Base, clock) {
      Ps = ps;
    }

    protected unsafe override AnalyzerResultBase Eval() {
      int ringPosCopy = ringPos;
      int i = ringPosCopy - Ps.Window;
      if (i < 0) i += RING_SIZE;
      float vu = 0;

      fixed (float* pB = ringBuffer) {
        int win = Ps.Window;
        // Example for samples 0.6, -0.8 and 0: RMS gives sqrt(1.0 / 3), about 0.577, and the peak
        // branch gives 0.8.
        if (Ps.RMS) {
          for (int l = 0; l < win; l++) {
            float v = pB[i++];
            vu += (v * v);
            if (i == RING_SIZE) i = 0;
          }
          vu = Misc.Sqrt(vu / win);
        } else {
          for (int l = 0; l < win; l++) {
            float v = pB[i++];
            if (v < 0) v = -v;
            if (v > vu) vu = v;
            if (i == RING_SIZE) i = 0;
          }
        }
      }

      // Only VU changes here; the same Result object is returned every time.
      result.VU = vu;
      return result;
    }

  }

}
