/*
 * Log modes: the low four bits (TypeMask, 0xf) hold one type as a number, and Clock is a separate
 * bit above them.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Zalrafen.Kernel;

namespace Zalrafen.Text
{
    [Flags]
    public enum LogType
    {
        [Browsable(false)]
        TypeMask = 0xf,

        [GroupFlags((int)TypeMask, true, DisplayName = "Frame")]
        Frame = 4,
        [GroupFlags((int)TypeMask, true, DisplayName = "Console")]
        Console = 1,
        [GroupFlags((int)TypeMask, true, DisplayName = "Console on change")]
        ConsoleOnChange = 2,
        /// <summary>
        /// OnTrigger is 3, the same bits as Console | ConsoleOnChange, so read the type as (value
        /// &amp; TypeMask) compared to a value, not by testing single bits.
        /// </summary>
        [GroupFlags((int)TypeMask, true, DisplayName = "On Trigger")]
        OnTrigger = 3,

        [GroupFlags(0x10, false, DisplayName = "With Clock")]
        Clock = (1 << 4),
    }
}
