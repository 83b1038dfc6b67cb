// Stand-in for SlimDX.DirectInput (input devices): a plain stand-in that lets callers run. Enumeration finds no
// input devices; the system keyboard and mouse can be opened but report no input (empty states, no
// notifications); opening a game controller by its instance fails as it would for a device that is not attached.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace SlimDX.DirectInput
{
    public enum DeviceClass { All = 0, Device = 1, Pointer = 2, Keyboard = 3, GameController = 4 }
    public enum DeviceType { Device = 17, Mouse = 18, Keyboard = 19, Joystick = 20, Gamepad = 21, Driving = 22, Flight = 23, FirstPerson = 24, ControlDevice = 25, ScreenPointer = 26, Remote = 27, Supplemental = 28 }
    [Flags] public enum DeviceEnumerationFlags { AllDevices = 0, AttachedOnly = 1, ForceFeedback = 0x100, IncludeAliases = 0x10000, IncludePhantoms = 0x20000, IncludeHidden = 0x40000 }
    [Flags] public enum CooperativeLevel { Exclusive = 1, Nonexclusive = 2, Foreground = 4, Background = 8, NoWinKey = 16 }
    [Flags] public enum ObjectDeviceType { All = 0, RelativeAxis = 1, AbsoluteAxis = 2, Axis = 3, PushButton = 4, ToggleButton = 8, Button = 12, PointOfViewController = 16, Collection = 64, NoData = 128, ForceFeedbackActuator = 0x1000000, ForceFeedbackEffectTrigger = 0x2000000 }

    public enum Key
    {
        D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        AbntC1, AbntC2, Apostrophe, Applications, AT, AX, Backspace, Backslash, Calculator, CapsLock, Colon, Comma, Convert, Delete, DownArrow, End, Equals, Escape,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, Grave, Home, Insert, Kana, Kanji, LeftBracket, LeftControl, LeftArrow, LeftAlt, LeftShift,
        LeftWindowsKey, Mail, MediaSelect, MediaStop, Minus, Mute, MyComputer, NextTrack, NoConvert, NumberLock, NumberPad0, NumberPad1, NumberPad2, NumberPad3,
        NumberPad4, NumberPad5, NumberPad6, NumberPad7, NumberPad8, NumberPad9, NumberPadComma, NumberPadEnter, NumberPadEquals, NumberPadMinus, NumberPadPeriod,
        NumberPadPlus, NumberPadSlash, NumberPadStar, Oem102, PageDown, PageUp, Pause, Period, PlayPause, Power, PreviousTrack, RightBracket, RightControl, Return,
        RightArrow, RightAlt, RightShift, RightWindowsKey, ScrollLock, Semicolon, Slash, Sleep, Space, Stop, PrintScreen, Tab, Underline, Unlabeled, UpArrow,
        VolumeDown, VolumeUp, Wake, WebBack, WebFavorites, WebForward, WebHome, WebRefresh, WebSearch, WebStop, Yen, Unknown
    }

    public class DirectInputException : SlimDXException
    {
        public DirectInputException(string message) : base(message) { }
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public Guid ProductGuid { get; set; }
        public string InstanceName { get; set; }
        public string ProductName { get; set; }
        public DeviceType Type { get; set; }
        public short Usage { get; set; }
    }

    public class DeviceObjectInstance
    {
        public ObjectDeviceType ObjectType { get; set; }
        public string Name { get; set; }
        public int Usage { get; set; }
    }

    public class ObjectProperties
    {
        public int LowerRange { get; private set; }
        public int UpperRange { get; private set; }
        public void SetRange(int lowerRange, int upperRange) { LowerRange = lowerRange; UpperRange = upperRange; }
    }

    public class DeviceProperties
    {
        public int BufferSize { get; set; }
    }

    public class Capabilities
    {
        public DeviceType Type { get; set; }
    }

    public class DirectInput : ComObject
    {
        public DirectInput() { }
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags) => new List<DeviceInstance>();
        public bool IsDeviceAttached(Guid device) => false;
    }

    public static class SystemGuid
    {
        public static readonly Guid Keyboard = new Guid("6F1D2B61-D5A0-11CF-BFC7-444553540000");
        public static readonly Guid Mouse = new Guid("6F1D2B60-D5A0-11CF-BFC7-444553540000");
    }

    /// <summary>An opened device: accepts its setup calls and reports an empty state.</summary>
    public abstract class Device : ComObject
    {
        readonly Dictionary<int, ObjectProperties> objectProperties = new Dictionary<int, ObjectProperties>();
        protected Device(DirectInput directInput, Guid subsystem, DeviceType type, string name)
        {
            Information = new DeviceInstance { InstanceGuid = subsystem, ProductGuid = subsystem, InstanceName = name, ProductName = name, Type = type };
            Capabilities = new Capabilities { Type = type };
        }
        public DeviceInstance Information { get; }
        public Capabilities Capabilities { get; }
        public DeviceProperties Properties { get; } = new DeviceProperties();
        public bool Acquired { get; private set; }
        public Result SetCooperativeLevel(Control control, CooperativeLevel flags) => Result.Ok;
        public Result SetNotification(WaitHandle eventHandle) => Result.Ok;
        public Result Acquire() { Acquired = true; return Result.Ok; }
        public Result Unacquire() { Acquired = false; return Result.Ok; }
        public Result Poll() => Result.Ok;
        public IList<DeviceObjectInstance> GetObjects() => new List<DeviceObjectInstance>();
        public ObjectProperties GetObjectPropertiesById(int objectId)
        {
            if (!objectProperties.TryGetValue(objectId, out var p)) objectProperties[objectId] = p = new ObjectProperties();
            return p;
        }
    }

    public class Keyboard : Device
    {
        public Keyboard(DirectInput directInput) : base(directInput, SystemGuid.Keyboard, DeviceType.Keyboard, "Keyboard") { }
        public KeyboardState GetCurrentState() => new KeyboardState();
    }

    public class Mouse : Device
    {
        public Mouse(DirectInput directInput) : base(directInput, SystemGuid.Mouse, DeviceType.Mouse, "Mouse") { }
        public MouseState GetCurrentState() => new MouseState();
    }

    public class Joystick : Device
    {
        public Joystick(DirectInput directInput, Guid device) : base(directInput, device, DeviceType.Gamepad, "Joystick")
        {
            if (!directInput.IsDeviceAttached(device)) throw new DirectInputException("The game controller is not attached.");
        }
        public JoystickState GetCurrentState() => new JoystickState();
    }

    public class KeyboardState
    {
        readonly HashSet<Key> pressed = new HashSet<Key>();
        public KeyboardState() { }
        public IList<Key> PressedKeys => new List<Key>(pressed);
        public bool IsPressed(Key key) => pressed.Contains(key);
    }

    public class MouseState
    {
        readonly bool[] buttons = new bool[8];
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public bool[] GetButtons() => (bool[])buttons.Clone();
    }

    public class JoystickState
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int RotationX { get; set; }
        public int RotationY { get; set; }
        public int RotationZ { get; set; }
    }
}
