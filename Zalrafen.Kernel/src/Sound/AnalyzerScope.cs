/*
 * An oscilloscope view is produced here. Eval copies the latest OutSize filtered samples from the
 * ring into a reused array, oldest first. With SyncToZero set, it first finds the rising zero
 * crossing nearest to a point one window back and centres the window on it. A periodic signal then
 * shows a steady picture from frame to frame.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;
using SR = global::SR;

using Zalrafen.Video;
using static Zalrafen.Video.VideoPipe;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Sound {
  class AnalyzerScope : AnalyzerBase {

    public struct PS : IAnalyzerPS {
      public AnalyzerBasePS Base;
      public int OutSize;
      public bool SyncToZero;

      AnalyzerBasePS IAnalyzerPS.BasePS => Base;
    }

    readonly int scopeSize;
    readonly float[] scopeData;
    bool syncToZero;

    public class Result : AnalyzerResultBase {
      public float[] scope;
    }
    Result result = new Result();

    public AnalyzerScope(ref PS ps, ClusterClock clock) : base(ref ps.Base, clock) {
      scopeSize = ps.OutSize;
      scopeData = new float[scopeSize];
      syncToZero = ps.SyncToZero;
    }

    protected unsafe override AnalyzerResultBase Eval() {
      var ringPosCopy = ringPos;

      // Example with OutSize 512: the search starts 512 samples back and steps up to 255 samples
      // each way. The crossing it finds lands at output index 256, and the window still ends
      // before the newest sample. If no crossing is found, the window ends 256 samples back.
      if (syncToZero) {
        ringPosCopy -= scopeSize; if (ringPosCopy < 0)
          ringPosCopy += RING_SIZE;

        int leftPosCopy = ringPosCopy;
        int rightPosCopy = ringPosCopy;

        fixed (float* pB = ringBuffer) {
          for (int count = (scopeSize / 2) - 1, i = 0; i < count; i++) {
            int leftNext = leftPosCopy + 1; if (leftNext == RING_SIZE) leftNext = 0;
            int rightNext = rightPosCopy - 1; if (rightNext == -1) rightNext = RING_SIZE - 1;

            if ((pB[leftPosCopy] < 0) && (pB[leftNext] >= 0)) {
              ringPosCopy = leftPosCopy;
              break;
            }
            // Walking backwards, this also matches a rising crossing: the earlier sample is
            // negative and the later one is not.
            if ((pB[rightPosCopy] >= 0) && (pB[rightNext] < 0)) {
              ringPosCopy = rightPosCopy;
              break;
            }
            leftPosCopy = leftNext;
            rightPosCopy = rightNext;
          }
        }

        ringPosCopy += (scopeSize / 2);
        if (ringPosCopy >= RING_SIZE)
          ringPosCopy -= RING_SIZE;
      }

      int length = scopeSize;
      int readPos = ringPosCopy - length;
      int pasteRingPos = 0;
      // Example with write position 100 and size 512: 412 samples come from the ring tail starting
      // at 15972, and the next 100 come from its start.
      if (readPos < 0) {
        Array.Copy(ringBuffer, RING_SIZE + readPos, scopeData, pasteRingPos, -readPos);
        length += readPos;
        pasteRingPos -= readPos;
        readPos = 0;
      }

      Array.Copy(ringBuffer, readPos, scopeData, pasteRingPos, length);

      // The same array is returned each time, so a later evaluation overwrites what callers hold.
      result.scope = scopeData;
      return result;
    }
  }

}
