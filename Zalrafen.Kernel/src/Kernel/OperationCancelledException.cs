/*
 * Exception type with no message or data, only a parameterless constructor.
 */
using System;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys.Broadcast;
using Zalrafen.Video;

namespace Zalrafen.Kernel
{
    public class OperationCancelledException : Exception
    {
        public OperationCancelledException() {}
    }
}
