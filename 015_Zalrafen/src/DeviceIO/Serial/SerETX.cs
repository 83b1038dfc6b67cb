namespace Zalrafen.DeviceIO.Serial
{
    /// <summary>
    /// ETX 
    /// </summary>
    public enum SerETX
    {     
        /// <summary>
        /// CR
        /// </summary> 
        [Zalrafen.Kernel.CModel.DisplayName("<CR>")]
        CR		= 0,
        /// <summary>
        /// LF
        /// </summary>
        [Zalrafen.Kernel.CModel.DisplayName("<LF>")]
        LF		= 1,
        /// <summary>
        /// CR LF
        /// </summary>
        [Zalrafen.Kernel.CModel.DisplayName("<CR><LF>")]
        CRLF	= 2,
        /// <summary>
        /// ETX
        /// </summary>
        [Zalrafen.Kernel.CModel.DisplayName("<ETX>")]
        ETX		= 3,
        /// <summary>
        /// Zero
        /// </summary>
        [Zalrafen.Kernel.CModel.DisplayName(@"<\0>")]
        Zero	= 4,
        /// <summary>
        /// None
        /// </summary>
        [Zalrafen.Kernel.CModel.DisplayName("None")]
        None	= 99,
    }
}
