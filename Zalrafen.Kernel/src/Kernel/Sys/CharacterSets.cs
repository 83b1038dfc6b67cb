/*
 * Flags that select character sets. Each set has its own bit, so a selection ORs them together,
 * and each Description lists the scripts that set covers. Bit 7 and bits 10 to 13 are unused.
 */
using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.Sys
{
  #region Character Sets

  [Flags]
  public enum CharacterSets
  {
    [Description("Latin characters, Latin extensions and supplements")]
    Latin                 = 1 << 0,

    [Description("Symbols like currencies, punctuation, super and subscripts, braille, number forms, arrows and mathematical")]
    Symbols               = 1 << 1,

    [Description("Greek, Coptic and greek extensions")]
    Greek                 = 1 << 2,

    [Description("Cyrillic and Cyrillic supplements")]
    Cyrillic              = 1 << 3,

    [Description("Arabic characters, numbers and presentation forms")]
    Arabic                = 1 << 4,

    [Description("Armenian, Hebrew, Syriac, Thaam, Devanagari, Bengali, Gurmukhi, Gujarati, Oriya, Tamil, Telugu, Kannada, Malayalam, Sinhala, Thai, Lao, Tibetan Myanmar, Georgian,\nHangul Jamo, Ethiopic, Cherokee, Unified Canadian Aboriginal Syllabics, Ogham, Runic, Tagalog, Hanunoo, Buhid, Tagbanwa, Khmer, Mongolian, Limbu, Tai Le, Khmer Symbols")]
    SpecialLanguages1     = 1 << 5,

    [Description("CJK + symbols, Kangxi, Hiragana, Katakana, Bopomofo, Hangul, Kanbun, Yijing Hexagram Symbols, Yi Syllables+Radicals")]
    SpecialLanguages2     = 1 << 6,

    [Description("Aegean Numbers, Gothic, Ugaritic, Deseret, Shavian, Osmanya, Cypriot, Byzantine, Musical, Linear B, Tags")]
    Extended              = 1 << 8,

    /// <summary>
    /// Hidden from property browsing but still part of All, so a selection of All includes it.
    /// </summary>
    [Browsable(false)]
    [Description("Devanagari")]
    Indic                 = 1 << 9,

    /// <summary>
    /// Not part of All.
    /// </summary>
    __HELP__              = 1 << 14,

    /// <summary>
    /// Worked value: bits 0 to 6 give 0x7F, bit 8 gives 0x100 and bit 9 gives 0x200, so All is
    /// 0x37F.
    /// </summary>
    All                   = Latin | Symbols | Greek | Cyrillic | Arabic | SpecialLanguages1 | SpecialLanguages2 | Extended | Indic
  }

  #endregion
}
