/*
 * Packs text-shaping attributes and small integer fields into single integer words. Each property
 * reads its value by masking and shifting, and writes by clearing only its own bits before OR-ing
 * in the new value, so the other fields in the same word survive. Each struct is a value type, so
 * a setter called on a copy, such as one returned by a method or indexer, changes only that copy.
 */
namespace Zalrafen.Fonts
{
    /// <summary>
    /// Holds a 10-bit script number in bits 0-9 and six flags in bits 10-15 of one 16-bit word,
    /// alongside a separate SCRIPT_STATE.
    /// </summary>
    public struct SCRIPT_ANALYSIS
    {
        private ushort _bits;
        /// <summary>
        /// The setter keeps only the low 10 bits of the value, so 1025 (0x401) stores 1 and never
        /// spills into the RTL flag at bit 10.
        /// </summary>
        public int Script { get { return _bits & 0x3ff; } set { _bits = (ushort)((_bits & ~0x3ff) | (value & 0x3ff)); } }
        public bool RTL { get { return (_bits & 0x400) != 0; } set { _bits = (ushort)(value ? (_bits | 0x400) : (_bits & ~0x400)); } }
        public bool LayoutRTL { get { return (_bits & 0x800) != 0; } set { _bits = (ushort)(value ? (_bits | 0x800) : (_bits & ~0x800)); } }
        public bool LinkBefore { get { return (_bits & 0x1000) != 0; } set { _bits = (ushort)(value ? (_bits | 0x1000) : (_bits & ~0x1000)); } }
        public bool LinkAfter { get { return (_bits & 0x2000) != 0; } set { _bits = (ushort)(value ? (_bits | 0x2000) : (_bits & ~0x2000)); } }
        public bool LogicalOrder { get { return (_bits & 0x4000) != 0; } set { _bits = (ushort)(value ? (_bits | 0x4000) : (_bits & ~0x4000)); } }
        public bool NoGlyphIndex { get { return (_bits & 0x8000) != 0; } set { _bits = (ushort)(value ? (_bits | 0x8000) : (_bits & ~0x8000)); } }
        /// <summary>
        /// This is a public field, so analysis.ScriptState.BidiLevel = 2 updates the state in place
        /// when analysis is a variable; through a property the compiler would reject that
        /// assignment to a temporary copy.
        /// </summary>
        public SCRIPT_STATE ScriptState;
    }

    /// <summary>
    /// Holds a 16-bit language value in bits 0-15 and eight flags in bits 16-23; bits 24-31 have no
    /// accessor and keep whatever they held.
    /// </summary>
    public struct SCRIPT_CONTROL
    {
        private uint _bits;
        /// <summary>
        /// Values are cut to their low 16 bits, so 0x10409 stores 0x0409 and leaves the
        /// ContextDigits flag at bit 16 as it was.
        /// </summary>
        public int DefaultLanguage { get { return (int)_bits & 0xffff; } set { _bits = (_bits & 0xffff0000) | ((uint)value & 0xffff); } }
        public bool ContextDigits { get { return (_bits & 0x10000) != 0; } set { _bits = value ? (_bits | 0x10000) : (_bits & ~0x10000u); } }
        public bool InvertPreBoundDir { get { return (_bits & 0x20000) != 0; } set { _bits = value ? (_bits | 0x20000) : (_bits & ~0x20000u); } }
        public bool InvertPostBoundDir { get { return (_bits & 0x40000) != 0; } set { _bits = value ? (_bits | 0x40000) : (_bits & ~0x40000u); } }
        public bool LinkStringBefore { get { return (_bits & 0x80000) != 0; } set { _bits = value ? (_bits | 0x80000) : (_bits & ~0x80000u); } }
        public bool LinkStringAfter { get { return (_bits & 0x100000) != 0; } set { _bits = value ? (_bits | 0x100000) : (_bits & ~0x100000u); } }
        public bool NeutralOverride { get { return (_bits & 0x200000) != 0; } set { _bits = value ? (_bits | 0x200000) : (_bits & ~0x200000u); } }
        public bool NumericOverride { get { return (_bits & 0x400000) != 0; } set { _bits = value ? (_bits | 0x400000) : (_bits & ~0x400000u); } }
        public bool LegacyBidiClass { get { return (_bits & 0x800000) != 0; } set { _bits = value ? (_bits | 0x800000) : (_bits & ~0x800000u); } }
    }

    /// <summary>
    /// Packs three fields into the low 40 bits of a 64-bit word; the extra 32-bit field has no
    /// accessor and stays at its default unless the whole struct is overwritten.
    /// </summary>
    public struct SCRIPT_DIGITSUBSTITUTE
    {
        private ulong _bits;
        private uint _reserved;
        public int NationalDigitLanguage { get { return (int)(_bits & 0xffff); } set { _bits = (_bits & ~(ulong)0xffff) | ((uint)value & 0xffff); } }
        /// <summary>
        /// The value is shifted up 16 bits before masking, so 0x0409 lands as 0x04090000 in bits
        /// 16-31 while the national language in bits 0-15 is kept.
        /// </summary>
        public int TraditionalDigitLanguage { get { return ((int)(_bits >> 0x10) & 0xffff); } set { _bits = (_bits & ~((ulong)0xffff << 0x10)) | ((uint)(value << 0x10) & ((ulong)0xffff << 0x10)); } }
        /// <summary>
        /// The value is widened to 64 bits before shifting because C# masks a 32-bit shift count to
        /// five bits, so shifting an int by 32 would leave it in place; 0x1FF stores 0xFF.
        /// </summary>
        public int DigitSubstitute { get { return ((int)(_bits >> 0x20) & 0xff); } set { _bits = (_bits & ~((ulong)0xff << 0x20)) | (((ulong)(uint)value << 0x20) & ((ulong)0xff << 0x20)); } }
    }

    /// <summary>
    /// Five per-character flags live in bits 0-4 of one byte; the top three bits are never touched.
    /// </summary>
    public struct SCRIPT_LOGATTR
    {
        private byte _bits;
        public bool SoftBreak { get { return (_bits & 1) != 0; } set { _bits = (byte)(value ? (_bits | 1) : (_bits & ~1)); } }
        public bool WhiteSpace { get { return (_bits & 2) != 0; } set { _bits = (byte)(value ? (_bits | 2) : (_bits & ~2)); } }
        public bool CharStop { get { return (_bits & 4) != 0; } set { _bits = (byte)(value ? (_bits | 4) : (_bits & ~4)); } }
        public bool WordStop { get { return (_bits & 8) != 0; } set { _bits = (byte)(value ? (_bits | 8) : (_bits & ~8)); } }
        public bool Invalid { get { return (_bits & 0x10) != 0; } set { _bits = (byte)(value ? (_bits | 0x10) : (_bits & ~0x10)); } }
    }

    /// <summary>
    /// Lays out one 64-bit word as language in bits 0-15, four flags in bits 16-19, an 8-bit
    /// character set in bits 20-27, then flags in bits 28-36.
    /// </summary>
    public struct SCRIPT_PROPERTIES
    {
        private ulong _bits;
        public int LangID { get { return (int)(_bits & 0xffff); } set { _bits = (_bits & ~(ulong)0xffff) | ((uint)value & 0xffff); } }
        public bool Numeric { get { return (_bits & 0x10000) != 0; } set { _bits = (value ? (_bits | 0x10000) : (_bits & ~0x10000UL)); } }
        public bool Complex { get { return (_bits & 0x20000) != 0; } set { _bits = (value ? (_bits | 0x20000) : (_bits & ~0x20000UL)); } }
        public bool NeedsWordBreaking { get { return (_bits & 0x40000) != 0; } set { _bits = (value ? (_bits | 0x40000) : (_bits & ~0x40000UL)); } }
        public bool NeedsCaretInfo { get { return (_bits & 0x80000) != 0; } set { _bits = (value ? (_bits | 0x80000) : (_bits & ~0x80000UL)); } }
        /// <summary>
        /// Shifting within 32 bits is enough because bits 20-27 sit below bit 32; a value of 0x100
        /// shifts to 0x10000000, masks to 0 and clears the field.
        /// </summary>
        public int CharSet { get { return (int)((_bits >> 20) & 0xff); } set { _bits = (_bits & ~((ulong)0xff << 20)) | ((uint)(value << 20) & (0xff << 20)); } }
        public bool Control { get { return (_bits & 0x10000000) != 0; } set { _bits = (value ? (_bits | 0x10000000) : (_bits & ~0x10000000UL)); } }
        public bool PrivateUseArea { get { return (_bits & 0x20000000) != 0; } set { _bits = (value ? (_bits | 0x20000000) : (_bits & ~0x20000000UL)); } }
        public bool NeedsCharacterJustify { get { return (_bits & 0x40000000) != 0; } set { _bits = (value ? (_bits | 0x40000000) : (_bits & ~0x40000000UL)); } }
        /// <summary>
        /// Bits 31-36 are set and cleared through a 64-bit 1 shifted by the bit number, 0x1f
        /// through 0x24, matching the masks the getters test.
        /// </summary>
        public bool InvalidGlyph { get { return (_bits & 0x80000000) != 0; } set { _bits = (value ? (_bits | ((ulong)1 << 0x1f)) : (_bits & ~((ulong)1 << 0x1f))); } }
        public bool InvalidLogAttr { get { return (_bits & 0x100000000) != 0; } set { _bits = value ? (_bits | ((ulong)1 << 0x20)) : (_bits & ~((ulong)1 << 0x20)); } }
        public bool CDM { get { return (_bits & 0x200000000) != 0; } set { _bits = value ? (_bits | ((ulong)1 << 0x21)) : (_bits & ~((ulong)1 << 0x21)); } }
        public bool AmbiguousCharSet { get { return (_bits & 0x400000000) != 0; } set { _bits = value ? (_bits | ((ulong)1 << 0x22)) : (_bits & ~((ulong)1 << 0x22)); } }
        public bool ClusterSizeVaries { get { return (_bits & 0x800000000) != 0; } set { _bits = value ? (_bits | ((ulong)1 << 0x23)) : (_bits & ~((ulong)1 << 0x23)); } }
        public bool RejectInvalid { get { return (_bits & 0x1000000000) != 0; } set { _bits = value ? (_bits | ((ulong)1 << 0x24)) : (_bits & ~((ulong)1 << 0x24)); } }
    }

    /// <summary>
    /// Holds a 5-bit bidirectional level in bits 0-4 and eight flags in bits 5-12 of a 16-bit word;
    /// bits 13-15 have no accessor.
    /// </summary>
    public struct SCRIPT_STATE
    {
        private ushort _bits;
        /// <summary>
        /// Levels range from 0 to 31; a value of 33 keeps only its low five bits and stores 1,
        /// leaving OverrideDirection at bit 5 unchanged.
        /// </summary>
        public int BidiLevel { get { return (_bits & 0x1f); } set { _bits = (ushort)((_bits & ~0x1f) | (value & 0x1f)); } }
        public bool OverrideDirection { get { return (_bits & 0x20) != 0; } set { _bits = (ushort)(value ? (_bits | 0x20) : (_bits & ~0x20)); } }
        public bool InhibitSymSwap { get { return (_bits & 0x40) != 0; } set { _bits = (ushort)(value ? (_bits | 0x40) : (_bits & ~0x40)); } }
        public bool CharShape { get { return (_bits & 0x80) != 0; } set { _bits = (ushort)(value ? (_bits | 0x80) : (_bits & ~0x80)); } }
        public bool DigitSubstitute { get { return (_bits & 0x100) != 0; } set { _bits = (ushort)(value ? (_bits | 0x100) : (_bits & ~0x100)); } }
        public bool InhibitLigate { get { return (_bits & 0x200) != 0; } set { _bits = (ushort)(value ? (_bits | 0x200) : (_bits & ~0x200)); } }
        public bool DisplayZWG { get { return (_bits & 0x400) != 0; } set { _bits = (ushort)(value ? (_bits | 0x400) : (_bits & ~0x400)); } }
        public bool ArabicNumContext { get { return (_bits & 0x800) != 0; } set { _bits = (ushort)(value ? (_bits | 0x800) : (_bits & ~0x800)); } }
        public bool GcpClusters { get { return (_bits & 0x1000) != 0; } set { _bits = (ushort)(value ? (_bits | 0x1000) : (_bits & ~0x1000)); } }
    }

    /// <summary>
    /// Holds a 4-bit justification class in bits 0-3 and three flags in bits 4-6.
    /// </summary>
    public struct SCRIPT_VISATTR
    {
        private ushort _bits;
        /// <summary>
        /// Enum values are masked to four bits on store, so a member numbered 17 would read back as
        /// 1.
        /// </summary>
        public SCRIPT_JUSTIFY Justification { get { return (SCRIPT_JUSTIFY)(_bits & 15); } set { _bits = (ushort)((_bits & ~15) | ((ushort)value & 15)); } }
        public bool ClusterStart { get { return (_bits & 16) != 0; } set { _bits = (ushort)(value ? (_bits | 16) : (_bits & ~16)); } }
        public bool Diacritic { get { return (_bits & 32) != 0; } set { _bits = (ushort)(value ? (_bits | 32) : (_bits & ~32)); } }
        public bool ZeroWidth { get { return (_bits & 64) != 0; } set { _bits = (ushort)(value ? (_bits | 64) : (_bits & ~64)); } }
    }
}
