/*
 * Wraps packed integer words in typed accessors. Each struct keeps one private integer and reads a
 * bit range by masking it. It writes a range by clearing it and OR-ing in the masked new value, so
 * setting one property never disturbs another. Numeric properties silently cut inputs down to
 * their field width instead of rejecting them, and each boolean property maps to a single bit.
 * SCRIPT_ANALYSIS carries a SCRIPT_STATE alongside its own word, and a default value has every
 * flag false and every number zero.
 */
namespace Zalrafen.Fonts
{
    /// <summary>
    /// Uniscribe SCRIPT_ANALYSIS with its packed bit fields
    /// </summary>
    public struct SCRIPT_ANALYSIS
    {
        /// <summary>
        /// Bits 0–9 hold Script and bits 10–15 hold the six flags below; all seven properties share
        /// this one word.
        /// </summary>
        private ushort _bits;

        /// <summary>
        /// Declared after _bits; structs use sequential layout by default, so swapping these two
        /// fields changes the struct's memory order.
        /// </summary>
        public SCRIPT_STATE ScriptState;

        public int Script
        {
            // Only the low ten bits are read, so the result always lies between 0 and 1023.
            get { return _bits & 0x03FF; }
            // The input is masked before OR-ing: setting 0x0401 stores 1, and without the mask bit
            // 10 of the input would switch RTL on.
            set { _bits = (ushort)((_bits & ~0x03FF) | (value & 0x03FF)); }
        }

        public bool RTL
        {
            get { return (_bits & 0x0400) != 0; }
            // Every boolean setter follows this shape: OR sets the bit and AND with the complement
            // clears it. The arithmetic widens to int, so the cast back to ushort is needed for
            // the assignment.
            set { _bits = (ushort)(value ? _bits | 0x0400 : _bits & ~0x0400); }
        }

        public bool LayoutRTL
        {
            get { return (_bits & 0x0800) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0800 : _bits & ~0x0800); }
        }

        public bool LinkBefore
        {
            get { return (_bits & 0x1000) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x1000 : _bits & ~0x1000); }
        }

        public bool LinkAfter
        {
            get { return (_bits & 0x2000) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x2000 : _bits & ~0x2000); }
        }

        public bool LogicalOrder
        {
            get { return (_bits & 0x4000) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x4000 : _bits & ~0x4000); }
        }

        public bool NoGlyphIndex
        {
            // The top bit of the ushort; since the field is unsigned, the != 0 test needs no sign
            // handling.
            get { return (_bits & 0x8000) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x8000 : _bits & ~0x8000); }
        }
    }

    /// <summary>
    /// Uniscribe SCRIPT_CONTROL with its packed bit fields
    /// </summary>
    public struct SCRIPT_CONTROL
    {
        /// <summary>
        /// Bits 0–15 carry DefaultLanguage and bits 16–23 the flags; no property reads or writes
        /// bits 24–31.
        /// </summary>
        private uint _bits;

        public int DefaultLanguage
        {
            get { return (int)(_bits & 0xFFFFu); }
            // Keeps the upper half and replaces the low sixteen bits, so a value of -1 stores
            // 0xFFFF and reads back as 65535, not -1.
            set { _bits = (_bits & 0xFFFF0000u) | (uint)(value & 0xFFFF); }
        }

        public bool ContextDigits
        {
            get { return (_bits & 0x00010000u) != 0u; }
            // Same set/clear pattern as the ushort structs, but with uint operands the result
            // stays uint and needs no cast.
            set { _bits = value ? _bits | 0x00010000u : _bits & ~0x00010000u; }
        }

        public bool InvertPreBoundDir
        {
            get { return (_bits & 0x00020000u) != 0u; }
            set { _bits = value ? _bits | 0x00020000u : _bits & ~0x00020000u; }
        }

        public bool InvertPostBoundDir
        {
            get { return (_bits & 0x00040000u) != 0u; }
            set { _bits = value ? _bits | 0x00040000u : _bits & ~0x00040000u; }
        }

        public bool LinkStringBefore
        {
            get { return (_bits & 0x00080000u) != 0u; }
            set { _bits = value ? _bits | 0x00080000u : _bits & ~0x00080000u; }
        }

        public bool LinkStringAfter
        {
            get { return (_bits & 0x00100000u) != 0u; }
            set { _bits = value ? _bits | 0x00100000u : _bits & ~0x00100000u; }
        }

        public bool NeutralOverride
        {
            get { return (_bits & 0x00200000u) != 0u; }
            set { _bits = value ? _bits | 0x00200000u : _bits & ~0x00200000u; }
        }

        public bool NumericOverride
        {
            get { return (_bits & 0x00400000u) != 0u; }
            set { _bits = value ? _bits | 0x00400000u : _bits & ~0x00400000u; }
        }

        public bool LegacyBidiClass
        {
            get { return (_bits & 0x00800000u) != 0u; }
            set { _bits = value ? _bits | 0x00800000u : _bits & ~0x00800000u; }
        }
    }

    /// <summary>
    /// Uniscribe SCRIPT_LOGATTR with its packed bit fields
    /// </summary>
    public struct SCRIPT_LOGATTR
    {
        /// <summary>
        /// Only bits 0–4 are used; bits 5–7 are never read or written by these properties.
        /// </summary>
        private byte _bits;

        public bool SoftBreak
        {
            get { return (_bits & 0x01) != 0; }
            // Like the ushort setters, the int result of the bit operation must be cast back to
            // byte.
            set { _bits = (byte)(value ? _bits | 0x01 : _bits & ~0x01); }
        }

        public bool WhiteSpace
        {
            get { return (_bits & 0x02) != 0; }
            set { _bits = (byte)(value ? _bits | 0x02 : _bits & ~0x02); }
        }

        public bool CharStop
        {
            get { return (_bits & 0x04) != 0; }
            set { _bits = (byte)(value ? _bits | 0x04 : _bits & ~0x04); }
        }

        public bool WordStop
        {
            get { return (_bits & 0x08) != 0; }
            set { _bits = (byte)(value ? _bits | 0x08 : _bits & ~0x08); }
        }

        public bool Invalid
        {
            get { return (_bits & 0x10) != 0; }
            set { _bits = (byte)(value ? _bits | 0x10 : _bits & ~0x10); }
        }
    }

    /// <summary>
    /// Uniscribe SCRIPT_PROPERTIES with its packed bit fields
    /// </summary>
    public struct SCRIPT_PROPERTIES
    {
        /// <summary>
        /// A 64-bit word is needed because the flags reach bit 36 (RejectInvalid); bits 37–63 are
        /// never used.
        /// </summary>
        private ulong _bits;

        public int LangID
        {
            get { return (int)(_bits & 0xFFFFUL); }
            // Casting to uint and masking keeps only the low sixteen bits, so -1 reads back as
            // 65535, and the flag bits above stay as they were.
            set { _bits = (_bits & ~0xFFFFUL) | ((uint)value & 0xFFFFUL); }
        }

        public bool Numeric
        {
            get { return (_bits & 0x10000UL) != 0UL; }
            set { _bits = value ? _bits | 0x10000UL : _bits & ~0x10000UL; }
        }

        public bool Complex
        {
            get { return (_bits & 0x20000UL) != 0UL; }
            set { _bits = value ? _bits | 0x20000UL : _bits & ~0x20000UL; }
        }

        public bool NeedsWordBreaking
        {
            get { return (_bits & 0x40000UL) != 0UL; }
            set { _bits = value ? _bits | 0x40000UL : _bits & ~0x40000UL; }
        }

        public bool NeedsCaretInfo
        {
            get { return (_bits & 0x80000UL) != 0UL; }
            set { _bits = value ? _bits | 0x80000UL : _bits & ~0x80000UL; }
        }

        public int CharSet
        {
            // CharSet occupies bits 20–27; masking first and then shifting right by 20 yields a
            // value from 0 to 255.
            get { return (int)((_bits & 0x0FF00000UL) >> 20); }
            // The value is shifted into place before masking, so only its low eight bits survive.
            // Setting 0x1FF stores 0xFF, and the Control flag at bit 28 is left untouched.
            set { _bits = (_bits & ~0x0FF00000UL) | ((uint)(value << 20) & 0x0FF00000UL); }
        }

        public bool Control
        {
            get { return (_bits & 0x10000000UL) != 0UL; }
            set { _bits = value ? _bits | 0x10000000UL : _bits & ~0x10000000UL; }
        }

        public bool PrivateUseArea
        {
            get { return (_bits & 0x20000000UL) != 0UL; }
            set { _bits = value ? _bits | 0x20000000UL : _bits & ~0x20000000UL; }
        }

        public bool NeedsCharacterJustify
        {
            get { return (_bits & 0x40000000UL) != 0UL; }
            set { _bits = value ? _bits | 0x40000000UL : _bits & ~0x40000000UL; }
        }

        public bool InvalidGlyph
        {
            get { return (_bits & 0x80000000UL) != 0UL; }
            set { _bits = value ? _bits | 0x80000000UL : _bits & ~0x80000000UL; }
        }

        /// <summary>
        /// From this flag on the masks lie above bit 31, which is why this struct uses a ulong
        /// where SCRIPT_CONTROL uses a uint.
        /// </summary>
        public bool InvalidLogAttr
        {
            get { return (_bits & 0x100000000UL) != 0UL; }
            set { _bits = value ? _bits | 0x100000000UL : _bits & ~0x100000000UL; }
        }

        public bool CDM
        {
            get { return (_bits & 0x200000000UL) != 0UL; }
            set { _bits = value ? _bits | 0x200000000UL : _bits & ~0x200000000UL; }
        }

        public bool AmbiguousCharSet
        {
            get { return (_bits & 0x400000000UL) != 0UL; }
            set { _bits = value ? _bits | 0x400000000UL : _bits & ~0x400000000UL; }
        }

        public bool ClusterSizeVaries
        {
            get { return (_bits & 0x800000000UL) != 0UL; }
            set { _bits = value ? _bits | 0x800000000UL : _bits & ~0x800000000UL; }
        }

        public bool RejectInvalid
        {
            get { return (_bits & 0x1000000000UL) != 0UL; }
            set { _bits = value ? _bits | 0x1000000000UL : _bits & ~0x1000000000UL; }
        }
    }

    /// <summary>
    /// Uniscribe SCRIPT_STATE with its packed bit fields
    /// </summary>
    public struct SCRIPT_STATE
    {
        /// <summary>
        /// Bits 0–4 hold BidiLevel and bits 5–12 the flags; no property uses bits 13–15.
        /// </summary>
        private ushort _bits;

        public int BidiLevel
        {
            get { return _bits & 0x001F; }
            // Five-bit field, so levels range from 0 to 31; setting 33 stores 1 and leaves
            // OverrideDirection at bit 5 alone.
            set { _bits = (ushort)((_bits & ~0x001F) | (value & 0x001F)); }
        }

        public bool OverrideDirection
        {
            get { return (_bits & 0x0020) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0020 : _bits & ~0x0020); }
        }

        public bool InhibitSymSwap
        {
            get { return (_bits & 0x0040) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0040 : _bits & ~0x0040); }
        }

        public bool CharShape
        {
            get { return (_bits & 0x0080) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0080 : _bits & ~0x0080); }
        }

        public bool DigitSubstitute
        {
            get { return (_bits & 0x0100) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0100 : _bits & ~0x0100); }
        }

        public bool InhibitLigate
        {
            get { return (_bits & 0x0200) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0200 : _bits & ~0x0200); }
        }

        public bool DisplayZWG
        {
            get { return (_bits & 0x0400) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0400 : _bits & ~0x0400); }
        }

        public bool ArabicNumContext
        {
            get { return (_bits & 0x0800) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0800 : _bits & ~0x0800); }
        }

        public bool GcpClusters
        {
            get { return (_bits & 0x1000) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x1000 : _bits & ~0x1000); }
        }
    }

    /// <summary>
    /// Uniscribe SCRIPT_VISATTR with its packed bit fields
    /// </summary>
    public struct SCRIPT_VISATTR
    {
        /// <summary>
        /// Bits 0–3 hold Justification and bits 4–6 the flags; bits 7–15 are not touched by any
        /// property.
        /// </summary>
        private ushort _bits;

        public SCRIPT_JUSTIFY Justification
        {
            get { return (SCRIPT_JUSTIFY)(_bits & 0x000F); }
            // The enum is converted to int and cut to four bits, so an enum value of 17 would read
            // back as 1.
            set { _bits = (ushort)((_bits & ~0x000F) | ((int)value & 0x000F)); }
        }

        public bool ClusterStart
        {
            get { return (_bits & 0x0010) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0010 : _bits & ~0x0010); }
        }

        public bool Diacritic
        {
            get { return (_bits & 0x0020) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0020 : _bits & ~0x0020); }
        }

        public bool ZeroWidth
        {
            get { return (_bits & 0x0040) != 0; }
            set { _bits = (ushort)(value ? _bits | 0x0040 : _bits & ~0x0040); }
        }
    }
}
