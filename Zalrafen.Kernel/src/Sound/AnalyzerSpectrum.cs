/*
 * A spectrum of the filtered audio is computed here. Eval copies the latest 2048 ring samples into
 * a complex buffer, oldest first, with zero imaginary parts. It then runs an in-place forward FFT
 * on that buffer.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;
using SR = global::SR;

using Zalrafen.Video;
using static Zalrafen.Video.VideoPipe;
using Zalrafen.Video.FFT;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Sound {
  class AnalyzerSpectrum : AnalyzerBase {

    public struct PS : IAnalyzerPS {
      public AnalyzerBasePS Base;
      AnalyzerBasePS IAnalyzerPS.BasePS => Base;
    }
    public const int FFT_SIZE = 2048;

    ComplexF[] buffer = new ComplexF[FFT_SIZE];
    float[] spectrum = new float[FFT_SIZE / 2];

    public class Result : AnalyzerResultBase {
      public ComplexF[] fftdata;
    }
    Result result = new Result();

    public AnalyzerSpectrum(ref PS ps, ClusterClock clock) : base(ref ps.Base, clock) {
    }

    protected unsafe override AnalyzerResultBase Eval() {
      int ringPosCopy = ringPos;
      int cnt2 = FFT_SIZE;

      int i = ringPosCopy - cnt2;
      if (i < 0) i += RING_SIZE;
      int pC = 0;

      fixed (ComplexF* pC2 = buffer)
      fixed (float* pB = ringBuffer) {
        for (int l = 0; l < cnt2; l++) {
          // No window function is applied; the samples enter the transform as they are.
          pC2[pC++] = new ComplexF(pB[i++], 0);
          if (i == RING_SIZE) i = 0;
        }

        Fourier.FFT_Unsafe(pC2, cnt2, FourierDirection.Forward);
      }

      // The result points at the same buffer, which the next Eval overwrites.
      result.fftdata = buffer;
      return result;
    }

  }

}
