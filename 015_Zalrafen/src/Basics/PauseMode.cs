namespace Zalrafen.Basics
{
    /// <summary>
    /// PauseModes for a VVideoPlayer
    /// </summary>
    public enum PauseMode
    {
        /// <summary>
        /// Jump In-Point
        /// </summary>
        In,
        /// <summary>
        /// Jump Out-Point
        /// </summary>
        Out,
        /// <summary>
        /// Jump Center
        /// </summary>
        Center
    }
}
