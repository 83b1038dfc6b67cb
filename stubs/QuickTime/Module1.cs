// Stand-in for the native half of the QuickTime bridge (011, "Kernel Native QT"): the CoreVideo
// functions that its CVDirect3DTexture wrapper calls through Module1. No QuickTime runtime is behind
// it: the host clock is the system's high-resolution timer, and there are never Direct3D textures
// from QuickTime, so a texture has no name, is not flipped and releasing it does nothing.
using System.Diagnostics;

public static unsafe class Module1
{
    /// <summary>The host clock's current time in its ticks.</summary>
    public static ulong CVGetCurrentHostTime() => (ulong)Stopwatch.GetTimestamp();

    /// <summary>The host clock's ticks per second.</summary>
    public static double CVGetHostClockFrequency() => Stopwatch.Frequency;

    public static void* CVDirect3DTextureGetName(void* image) => null;

    public static void CVDirect3DTextureRelease(void* image) { }

    public static byte CVDirect3DTextureIsFlipped(void* image) => 0;
}
