/*
 * Works out the role flags for a video pipe from its index. A sign encodes whether the pipe can be
 * previewed, and a 16-slot table holds per-index roles set at startup. A caller-supplied usage
 * override beats both the table and the default of odd slots as Preview and even slots as Program.
 */
using System;
using Zalrafen.Video;

namespace Zalrafen.Kernel.Sys
{
    public static class PipeTools
    {
        private static PipeFlags[] Flags = new PipeFlags[16];
        public static PipeFlags GetPipeFlags(int pipeIndex, VideoPipe.PipeUsage avcPipeUsageOverride)
        {
            bool previewable = pipeIndex >= 0;
            // A negative index marks a pipe that cannot be previewed and maps to a slot: -1
            // becomes slot 0 and -4 becomes slot 3.
            if (!previewable) pipeIndex = -pipeIndex - 1;

            var flags = (pipeIndex & 1) == 1 ? PipeFlags.Preview : PipeFlags.Program;

            // Slots 16 and above have no table entry, so they keep the odd/even default.
            if (pipeIndex < Flags.Length)
            {
                var f = Flags[pipeIndex];
                if (f != PipeFlags.None)
                    flags = f;
            }

            if (avcPipeUsageOverride == VideoPipe.PipeUsage.Program)
                flags = PipeFlags.Program;
            else if (avcPipeUsageOverride == VideoPipe.PipeUsage.Preview)
                flags = PipeFlags.Preview;

            flags |= (previewable ? PipeFlags.Previewable : 0);

            return flags;
        }
        internal static void SetPipeFlags(int pipeIndex, PipeFlags flags)
        {
            if (pipeIndex >= 0 && pipeIndex < Flags.Length)
                Flags[pipeIndex] = flags & ~PipeFlags.Previewable;
        }
    }
}
