/*
 * Audio for the analyzers is collected here. Incoming stereo frames are reduced to one filtered
 * channel and written into a 16384-sample ring, and subclasses compute their result from that ring
 * in Eval. OnData and Eval run under the same lock, so Eval sees a stable ring and write position.
 * GetResult evaluates at most once per frame of the cluster clock and otherwise returns the cached
 * result object.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;
using SR = global::SR;
using System.Threading;

using Zalrafen.Video;
using static Zalrafen.Video.VideoPipe;
using Zalrafen.Video.FFT;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Sound {
  class AnalyzerResultBase {
  }

  class AnalyzerBase : AudioSink {
    protected const int RING_SIZE = 16384;

    object Lock = new object();
    AnalysisChannels channels;
    ClusterClock clock;
    /// <summary>
    /// Starts at ulong.MaxValue so the first GetResult call always evaluates.
    /// </summary>
    ulong lastFrame = ulong.MaxValue;
    AnalyzerResultBase lastResult;

    protected float[] ringBuffer = new float[RING_SIZE];
    /// <summary>
    /// Index of the next sample to write. The newest sample sits just before it, wrapping at
    /// RING_SIZE.
    /// </summary>
    protected int ringPos;

    // Post 
    float gain;
    float hcCoeff;
    float dcfX;
    float dcfY;
    float hcY1;
    float hcY2;

    public AnalyzerBase(ref AnalyzerBasePS ps, ClusterClock clock) : base(ps.Pair) {
      channels = ps.Channels;
      this.clock = clock;

      gain = ps.Gain;
      hcCoeff = ps.HCCoeff;
    }

    protected override void Dispose(bool disposing)
      => base.Dispose(disposing);

    /// <summary>
    /// Takes count stereo float frames: picks the channel, applies the gain, a DC blocker and the
    /// two-pole high cut (HCCoeff 1 passes all), and writes the result into the ring.
    /// </summary>
    protected override unsafe void OnData(int count, System.IntPtr data) {
      float* f = (float*)data;
      lock (Lock) {
        for (int n = 0; n < count; n++, f += 2) {
          float v;
          switch (channels) {
            case AnalysisChannels.Left: v = f[0]; break;
            case AnalysisChannels.Right: v = f[1]; break;
            case AnalysisChannels.Side: v = f[0] - f[1]; break;
            default: v = f[0] + f[1]; break;
          }
          v *= gain;
          // This is a DC blocker: a constant input of 1 after silence gives 1, then 0.995, then
          // about 0.990, falling toward 0.
          dcfY = FixDenormal(v - dcfX + 0.995f * dcfY);
          dcfX = v;
          // Two one-pole low passes run in series. With HCCoeff 0.5, a step from 0 to 1 gives hcY1
          // 0.5 and hcY2 0.25 on the first sample.
          hcY1 = FixDenormal(hcY1 + hcCoeff * (dcfY - hcY1));
          hcY2 = FixDenormal(hcY2 + hcCoeff * (hcY1 - hcY2));
          ringBuffer[ringPos] = hcY2;
          if (++ringPos == RING_SIZE) ringPos = 0;
        }
      }
    }

    public AnalyzerResultBase GetResult() {
      if (clock.Frame != lastFrame) {
        lock (Lock) {
          lastResult = Eval();
        }
        lastFrame = clock.Frame;
      }
      return lastResult;
    }

    /// <summary>
    /// Zeroes values between -0.00001 and 0.000001 so filter states and held peaks do not linger at
    /// tiny magnitudes. NaN fails both tests and also becomes 0.
    /// </summary>
    public static float FixDenormal(float v) => (!(v >= 0.000001f) && !(v <= -0.00001f)) ? 0 : v;

    protected virtual AnalyzerResultBase Eval() => new AnalyzerResultBase();
  }
}
