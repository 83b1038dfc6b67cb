namespace Zalrafen.Kernel
{
    public static class StringFormatExtensions
    {
        /// <summary>string.Format with the string as the format.</summary>
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
