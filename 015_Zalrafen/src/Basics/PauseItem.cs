/*
 * Stores one pause's duration and PauseMode, with a Done flag the constructor leaves false.
 */
namespace Zalrafen.Basics
{
    class PauseItem
    {
        public bool Done;
        public float Duration;
        public PauseMode PauseMode;
        public PauseItem(float duration, PauseMode pauseMode)
        {
            Duration = duration;
            this.PauseMode = pauseMode;
        }

    }
}
