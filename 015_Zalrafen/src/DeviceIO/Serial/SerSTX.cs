namespace Zalrafen.DeviceIO.Serial
{
    /// <summary>
    /// STX 
    /// </summary>
    public enum SerSTX
    {
        /// <summary>
        /// STX
        /// </summary>
        [Zalrafen.Kernel.CModel.DisplayName("<STX>")]
        STX		= 1,
        /// <summary>
        /// None
        /// </summary>
        [Zalrafen.Kernel.CModel.DisplayName("None")]
        None	= 99,
    }
}
