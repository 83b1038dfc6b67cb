/*
 * Flags for layout scenes; ProductionLayout is bit zero and None means no flag is set.
 */
using System;

namespace Zalrafen.Kernel.Sys
{
    [Flags]
    public enum LayoutSceneFlags
    {
        None = 0,

        ProductionLayout = 1 << 0,
    }
}
