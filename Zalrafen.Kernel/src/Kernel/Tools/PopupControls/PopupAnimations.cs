/*
 * Flags for popup animations: the direction bits sit in the low byte, and Slide, Blend, Roll and
 * SystemDefault are higher bits.
 */
using System;

namespace Zalrafen.Kernel.Tools.PopupControls
{
    [Flags]
    public enum PopupAnimations
    {
        None = 0,
        LeftToRight = 0x1,
        RightToLeft = 0x2,
        TopToBottom = 0x4,
        BottomToTop = 0x8,
        Center = 0x10,
        Slide = 0x40000,
        Blend = 0x80000,
        Roll = 0x100000,
        SystemDefault = 0x200000,
    }
}
