/*
 * Tri-state render-pass settings: a filter is on, off or ignored, and a setter keeps, sets or
 * clears.
 */
namespace Zalrafen.Kernel.Sys
{
    public enum RenderPassFilterType
    {
        Off = 0,
        On = 1,
        Ignore = 2,
    }

    public enum RenderPassSetterMode
    {
        Keep = 0,
        Set = 1,
        Clear = 2,
    }
}
