/*
 * Lists free-flight camera actions: preset views, tilt and rotation steps, fly-to, projection
 * switch, camera activation and resets.
 */
namespace Zalrafen.Kernel.Tools
{
    public enum FreeFlightCamActions
    {
        None = 0,
        ViewFront = 1,
        ViewTop = 2,
        ViewRight = 3,
        ViewTiltIncrease = 4,
        ViewTiltDecrease = 5,
        ViewRotationIncrease = 6,
        ViewRotationDecrease = 7,
        FlyTo = 8,
        SwitchProjectionType = 9,
        ActivateCamera = 10,
        ResetToCamera = 11,
        ResetRoll = 12,
    }
}
