using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;
using Zalrafen.ImageProc.EHandle;
using SR = global::SR;
using System.Threading;

using Zalrafen.Video;
using Zalrafen.Video.VideoPipe;
using Zalrafen.Video.FFT;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Sound {
  class AnalyzerResultBase {
  }

  /// <summary>
  /// Audio sink that keeps the latest samples in a ring buffer and evaluates a result at most once
  /// per cluster clock frame.
  /// </summary>
  class AnalyzerBase : AudioSink {
    /// <summary>
    /// Ring length in samples; analyzers read windows ending at ringPos and wrap at this size.
    /// </summary>
    protected const int RING_SIZE = 16384;

    object Lock = new object();
    AnalysisChannels channels;
    VClusterClock clock;
    ulong lastFrame = ulong.MaxValue;
    AnalyzerResultBase lastResult;

    protected float[] ringBuffer = new float[RING_SIZE];
    protected int ringPos;

    // Post 
    float gain;
    float hcCoeff;
    float dcfX;
    float dcfY;
    float hcY1;
    float hcY2;

    public AnalyzerBase(ref AnalyzerBasePS ps, VClusterClock clock) : base(ps.Pair) {
      channels = ps.Channels;
      this.clock = clock;

      gain = ps.Gain;
      hcCoeff = ps.HCCoeff;
    }

    protected override void Dispose(bool disposing)
      => base.Dispose(disposing);

    public AnalyzerResultBase GetResult() {
      // Caches the result per frame, so several readers in one frame share one evaluation and one
      // result object.
      if (clock.Frame != lastFrame) {
        lock (Lock) {
          lastResult = Eval();
        }
        lastFrame = clock.Frame;
      }
      return lastResult;
    }

    /// <summary>
    /// Flushes tiny values to zero so repeated decay does not linger in denormal range; the bounds
    /// are asymmetric, e.g. -0.000005 becomes 0 but 0.000005 does not.
    /// </summary>
    public static float FixDenormal(float v) => (!(v >= 0.000001f) && !(v <= -0.00001f)) ? 0 : v;

    protected virtual AnalyzerResultBase Eval() => new AnalyzerResultBase();
  }
}
