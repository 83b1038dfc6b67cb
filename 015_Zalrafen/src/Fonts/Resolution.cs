namespace Zalrafen.Fonts
{
    /// <summary>
    /// Font resolution
    /// </summary>
    public enum Resolution
    {
        /// <summary>
        /// Low is zero, so default-initialised values mean Low.
        /// </summary>
        Low = 0,
        Medium = 1,
        High = 2
    }
}
