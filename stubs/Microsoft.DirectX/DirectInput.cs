// Stand-in for managed DirectX's DirectInput (input devices): a plain stand-in that lets callers run. The system
// keyboard and mouse can be opened; opening any other device fails as it would for a device that is not attached.
using System;

namespace Microsoft.DirectX.DirectInput
{
    public enum DeviceClass { All = 0, Other = 1, Pointer = 2, Keyboard = 3, GameControl = 4 }

    public enum Key
    {
        None = 0, Escape = 1, D1 = 2, D2 = 3, D3 = 4, D4 = 5, D5 = 6, D6 = 7, D7 = 8, D8 = 9, D9 = 10, D0 = 11, Minus = 12, Equals = 13, BackSpace = 14, Tab = 15,
        Q = 16, W = 17, E = 18, R = 19, T = 20, Y = 21, U = 22, I = 23, O = 24, P = 25, LeftBracket = 26, RightBracket = 27, Return = 28, LeftControl = 29,
        A = 30, S = 31, D = 32, F = 33, G = 34, H = 35, J = 36, K = 37, L = 38, SemiColon = 39, Apostrophe = 40, Grave = 41, LeftShift = 42, BackSlash = 43,
        Z = 44, X = 45, C = 46, V = 47, B = 48, N = 49, M = 50, Comma = 51, Period = 52, Slash = 53, RightShift = 54, NumPadStar = 55, LeftAlt = 56, Space = 57,
        CapsLock = 58, F1 = 59, F2 = 60, F3 = 61, F4 = 62, F5 = 63, F6 = 64, F7 = 65, F8 = 66, F9 = 67, F10 = 68, NumLock = 69, Scroll = 70, NumPad7 = 71,
        NumPad8 = 72, NumPad9 = 73, NumPadMinus = 74, NumPad4 = 75, NumPad5 = 76, NumPad6 = 77, NumPadPlus = 78, NumPad1 = 79, NumPad2 = 80, NumPad3 = 81,
        NumPad0 = 82, NumPadPeriod = 83, F11 = 87, F12 = 88, NumPadEnter = 156, RightControl = 157, NumPadSlash = 181, SysRq = 183, RightAlt = 184, Pause = 197,
        Home = 199, UpArrow = 200, PageUp = 201, LeftArrow = 203, RightArrow = 205, End = 207, DownArrow = 208, PageDown = 209, Insert = 210, Delete = 211,
        LeftWindows = 219, RightWindows = 220, Apps = 221
    }

    public class InputException : DirectXException
    {
        public InputException(string message) : base(message) { }
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public string InstanceName { get; set; }
    }

    /// <summary>
    /// Empty in this stub, unlike managed DirectX's Manager, which lists the attached devices
    /// through GetDevices.
    /// </summary>
    public static class Manager
    {
    }

    public static class SystemGuid
    {
        public static readonly Guid Keyboard = new Guid("6F1D2B61-D5A0-11CF-BFC7-444553540000");
        public static readonly Guid Mouse = new Guid("6F1D2B60-D5A0-11CF-BFC7-444553540000");
    }

    /// <summary>An opened device: accepts its setup calls and reports empty states.</summary>
    public class Device : IDisposable
    {
        public Device(Guid deviceGuid)
        {
            if (deviceGuid != SystemGuid.Keyboard && deviceGuid != SystemGuid.Mouse) // enumeration finds no other device
                throw new InputException("The input device is not attached.");
            // InstanceName is a fixed "Mouse" or "Keyboard" here, where managed DirectX gives the
            // name the device reports, and the instance GUID is simply the GUID that was passed
            // in.
            DeviceInformation = new DeviceInstance { InstanceGuid = deviceGuid, InstanceName = deviceGuid == SystemGuid.Mouse ? "Mouse" : "Keyboard" };
        }
        public DeviceInstance DeviceInformation { get; }
        public bool Disposed { get; private set; }
        public void Dispose() { Disposed = true; }
    }
}
