/*
 * Static fields hold one shared enable flag and three float levels, each level starting at 1.
 */
namespace Zalrafen.Kernel
{
    /// <summary>
    /// Global audio mixing levels.
    /// </summary>
    public static class TemporaryAudioMixing
    {
        /// <summary>
        /// Starts false because it has no initializer.
        /// </summary>
        public static bool Enabled;
        public static float LevelOutput = 1f;
        public static float LevelInput1 = 1f;
        public static float LevelInput2 = 1f;
    }
}
