/*
 * A plain struct of one tracked device's matrix, two button bit sets, an int active field and
 * float analog inputs. It comes with a touch-trigger enum and a tracking-type enum whose only
 * member, Camera, is 1.
 */
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Sys
{
    public enum TouchTriggerEnum
    {
        None = 0,
        Trigger = 1,
        Trackpad = 2,
        Button = 3,
    }

    public struct TrackedDeviceInfo
    {
        public Matrix44A matrix;
        public uint buttonsPressed;
        public uint buttonsTouched;
        public int active;
        public float padX;
        public float padY;
        public float trigger;
        public float grip;
        public float battery;
        public float joystickX;
        public float joystickY;
        public float pad0;
        public float pad1;
    }

    public enum VTrackingType
    {
        Camera = 1,
    }
}
