/*
 * Scheduler contract: Process takes a time, while cue, take and data-item requests carry an async
 * handler and an optional time.
 */
using Zalrafen.Remoting2;

namespace Zalrafen.Kernel.Sys
{
  using System;
  using Zalrafen.Remoting4;

  public interface IPortScheduler
  {
    void Process(long time);
    void Cue(IAsyncHandler asyncHandler, Guid takeID, TransitionOptions options, object data, object tag, long? when);
    void Take(IAsyncHandler asyncHandler, Guid takeID, long? when);
    void GetDataItem(IAsyncHandler asyncHandler, string dataItem, long? when);

    void SetDataItem(IAsyncHandler asyncHandler, string dataItem, object value, long? when);

    /// <summary>
    /// Recording and playback of commands each have start and stop calls.
    /// </summary>
    void StartCommandRecording();
    void StopCommandRecording();
    void ClearRecordedCommands();
    void StartCommandPlayback();
    void StopCommandPlayback();
  }
}
