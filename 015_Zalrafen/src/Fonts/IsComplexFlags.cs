using System;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Flags for the complex script test
    /// </summary>
    [Flags]
    public enum IsComplexFlags
    {
        /// <summary>
        /// Flags combine bitwise; zero requests none of these tests.
        /// </summary>
        COMPLEX = 0x01,
        ASCIIDIGIT = 0x02,
        NEUTRAL = 0x04
    }
}
