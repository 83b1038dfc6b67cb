/*
 * Small remoting enums: playout source, publish options, send strategy, and the TransactionStatus
 * flags.
 */
using System;

namespace Zalrafen.Kernel.Sys
{
    public enum PlayoutSource
    {
        Interactive = 0,
        Animation = 1,
    }

    public enum PublishOptions
    {
        None = 0,
        AllSubScenes = 1,
        LockedPortsOnly = 2,
    }

    public enum SendStrategy
    {
        Unicast = 0,
        Multicast = 1,
        Broadcast = 2,
    }

    /// <summary>
    /// Bits 1 to 16 and bits 256 to 1024 form two separate ranges. Each combined name joins one bit
    /// from each range, for example CompletedResponse = 4 | 512 = 516.
    /// </summary>
    [Flags]
    public enum TransactionStatus
    {
        Unknown = 0,
        Event = 1,
        Timeout = 2,
        Completed = 4,
        Reset = 8,
        Data = 16,
        Request = 256,
        Response = 512,
        Command = 1024,

        EventRequest = Event | Request,
        EventCommand = Event | Command,
        DataCommand = Data | Command,
        ResetCommand = Reset | Command,
        TimeoutResponse = Timeout | Response,
        CompletedResponse = Completed | Response,
    }
}
