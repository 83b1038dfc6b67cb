/*
 * Bit flags for the outcome of an intersection test, so several outcomes can combine.
 */
using System;

namespace Zalrafen.Kernel.Tools
{
    [Flags]
    public enum IntersectionState
    {
        None = 0,
        NotIntersecting = 1,
        Intersecting = 2,
        Parallel = 4,
        Congruent = 8,
        Skew = 16,
    }
}
