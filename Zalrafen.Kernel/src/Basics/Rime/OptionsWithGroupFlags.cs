// A repeat of the Options enum of Options.cs (other option strings, GroupFlags on each member), moved
// here from rime.cs: it stays out of the build, Options.cs holds the copy that Session's RimeOptionsImpl uses.
using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics.Rime
{
    /// <summary>
    /// All members carry the same non-exclusive group mask 0xFFFF, so any combination of bits is
    /// allowed. The string in OptionName is the name each bit is stored under, so renaming a member
    /// does not change it, but editing the string does.
    /// </summary>
    [Flags]
    internal enum Options
    {
        [OptionName("ascii_mode")][GroupFlags(0xFFFF,false)]        AsciiMode       = 0x01,
        [OptionName("ascii_punct")][GroupFlags(0xFFFF,false)]       AsciiPunct      = 0x02,
        [OptionName("traditional")][GroupFlags(0xFFFF,false)]       Traditional     = 0x04,
        [OptionName("simplification")][GroupFlags(0xFFFF,false)]    Simplification  = 0x08,
        [OptionName("full_shape")][GroupFlags(0xFFFF,false)]        FullShape       = 0x10,
        [OptionName("extended_charset")][GroupFlags(0xFFFF,false)]  ExtendedCharset = 0x20,
        [OptionName("soft_cursor")][GroupFlags(0xFFFF,false)]       SoftCursor      = 0x40,
        [OptionName("dumb")][GroupFlags(0xFFFF,false)]              Dumb            = 0x80,

        /// <summary>
        /// These four option names carry a leading underscore in their stored string, unlike the
        /// options above. Keep the strings exactly as they are.
        /// </summary>
        [OptionName("_horizontal")][GroupFlags(0xFFFF,false)]       Horizontal      = 0x100,
        [OptionName("_auto_commit")][GroupFlags(0xFFFF,false)]      AutoCommit      = 0x200,
        [OptionName("_fold_options")][GroupFlags(0xFFFF,false)]     FoldOptions     = 0x400,
        [OptionName("_chord_typing")][GroupFlags(0xFFFF,false)]     ChordTyping     = 0x800,

        [OptionName("inline_preedit")][GroupFlags(0xFFFF,false)]    InlinePreEdit   = 0x1000,
    }
}
