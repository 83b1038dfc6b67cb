/*
 * Justification kinds with explicit values. No member uses 3, 5 or 6, and the Arabic kinds from
 * ARABIC_NORMAL on run consecutively from 7 to 14.
 */
namespace Zalrafen.Fonts
{
    /// <summary>
    /// Justification types
    /// </summary>
    public enum SCRIPT_JUSTIFY
    {
        NONE = 0,
        ARABIC_BLANK = 1,
        CHARACTER = 2,
        BLANK = 4,
        ARABIC_NORMAL = 7,
        ARABIC_KASHIDA = 8,
        ARABIC_ALEF = 9,
        ARABIC_HA = 10,
        ARABIC_RA = 11,
        ARABIC_BA = 12,
        ARABIC_BARA = 13,
        ARABIC_SEEN = 14
    }
}
