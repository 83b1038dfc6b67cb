using System;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Attributes of a text
    /// </summary>
    [Flags]
    public enum TextAttributes
    {
        /// <summary>
        /// Default is zero, meaning no attribute bits are set.
        /// </summary>
        Default = 0,
        RTL = 1,
        BiDi = 2,
        Complex = 4
    }
}
