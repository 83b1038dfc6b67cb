namespace Zalrafen.DeviceIO.Serial
{
    /// <summary>
    /// Text encoding used on the serial port
    /// </summary>
    public enum SerEncoding
    {
        /// <summary>
        /// ASCII
        /// </summary>
        ASCII				= 0,
        /// <summary>
        /// Unicode (little endian)
        /// </summary>
        Unicode				= 1,
        /// <summary>
        /// Unicode (big endian)
        /// </summary>
        BigEndianUnicode	= 2,
        /// <summary>
        /// UTF-7
        /// </summary>
        UTF7				= 3,
        /// <summary>
        /// UTF-8
        /// </summary>
        UTF8				= 4,
    }
}
