/*
 * Option bits for string analysis, one bit per member; without [Flags], a combined value that
 * matches no member prints as a number.
 */
using System;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Flags for the string analysis
    /// </summary>
    public enum ScriptStringAnalysisFlags
    {
        SSA_PASSWORD = 0x0001,
        SSA_TAB = 0x0002,
        SSA_CLIP = 0x0004,
        SSA_FIT = 0x0008,
        SSA_DZWG = 0x0010,
        SSA_FALLBACK = 0x0020,
        SSA_BREAK = 0x0040,
        SSA_GLYPHS = 0x0080,
        SSA_RTL = 0x0100,
        SSA_GCP = 0x0200,
        SSA_HOTKEY = 0x0400,
        SSA_METAFILE = 0x0800,
        SSA_LINK = 0x1000,
        SSA_HIDEHOTKEY = 0x2000,
        /// <summary>
        /// SSA_HOTKEYONLY equals SSA_HOTKEY combined with SSA_HIDEHOTKEY: 0x0400 | 0x2000 = 0x2400.
        /// </summary>
        SSA_HOTKEYONLY = 0x2400
    }
}
