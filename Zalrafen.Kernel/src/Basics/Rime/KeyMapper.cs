/*
 * Translates Windows Forms Keys values into the keycode and modifier mask used by the native rime
 * library. On first use, the static constructor asks the library for the code of every named entry
 * in the key table and caches the results in a dictionary. It also caches the library's Shift,
 * Control and Alt modifier codes. Translate ORs those modifier codes together from the key's flag
 * bits. It then looks up the key with its modifier bits first and the bare key code second. The
 * four public wrappers expose the library's own name-to-code and code-to-name conversions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;

namespace Zalrafen.Basics.Rime
{
    /// <summary>
    /// All state is built once in the static constructor. An invalid name or a failed native call
    /// there surfaces as TypeInitializationException on the first use of any member, and the type
    /// then stays unusable for the rest of the process.
    /// </summary>
    internal static class KeyMapper
    {
        /// <summary>
        /// The import binds by the exact exported symbol named in EntryPoint, using the Cdecl
        /// convention, and passes the name as a null-terminated ANSI string; if the symbol cannot
        /// be found, the first call throws EntryPointNotFoundException.
        /// </summary>
        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?RimeGetKeycodeByName@@YAHPEBD@Z")]
        static extern int RimeGetKeycodeByName([MarshalAs(UnmanagedType.LPStr)] string name);

        /// <summary>
        /// The static constructor treats a return value of 0 as an unknown key name, so callers can
        /// use the same test.
        /// </summary>
        public static int GetKeycodeByName(string name)
        {
            return RimeGetKeycodeByName(name);
        }

        /// <summary>
        /// Returns a pointer to native text rather than a string; GetKeyName turns it into a
        /// managed string.
        /// </summary>
        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?RimeGetKeyName@@YAPEBDH@Z")]
        static extern IntPtr RimeGetKeyName(int code);

        public static string GetKeyName(int code)
        {
            // PtrToStringAnsi copies the native ANSI text into a managed string and returns null
            // when the pointer is IntPtr.Zero, so a code with no name yields null instead of
            // throwing.
            return Marshal.PtrToStringAnsi(RimeGetKeyName(code));
        }

        /// <summary>
        /// The returned value is used as a bit mask: Translate ORs these codes together to form the
        /// modifier it reports.
        /// </summary>
        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?RimeGetModifierByName@@YAHPEBD@Z")]
        static extern int RimeGetModifierByName([MarshalAs(UnmanagedType.LPStr)] string name);

        public static int GetModifierByName([Localizable(false)]string name)
        {
            return RimeGetModifierByName(name);
        }

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?RimeGetModifierName@@YAPEBDH@Z")]
        static extern IntPtr RimeGetModifierName(int code);

        /// <summary>
        /// Works like GetKeyName, but for modifier codes; a zero pointer likewise comes back as
        /// null.
        /// </summary>
        public static string GetModifierName(int code)
        {
            return Marshal.PtrToStringAnsi(RimeGetModifierName(code));
        }
        /// <summary>
        /// Mapping from Windows Key to rime Key
        /// </summary>
        [Localizable(false)]
        static readonly (Keys, string)[] keyMapping = new (Keys, string)[]
        {
            (Keys.None, null),
            (Keys.LButton, null),
            (Keys.RButton, null),
            (Keys.Cancel, "Cancel"),
            (Keys.MButton, null),
            (Keys.XButton1, null),
            (Keys.XButton2, null),
            (Keys.Back, "BackSpace"),
            (Keys.Tab, "Tab"),
            (Keys.LineFeed, "Linefeed"),
            (Keys.Clear, "Clear"),
            (Keys.Return, "Return"),
            (Keys.Return, null),
            (Keys.ShiftKey, null),
            (Keys.ControlKey, null),
            (Keys.Menu, "Alt_L"),
            (Keys.Pause, "Pause"),
            (Keys.Capital, null),
            (Keys.Capital, "Caps_Lock"),
            (Keys.KanaMode, "Hiragana_Katakana"),
            (Keys.KanaMode, null),
            (Keys.KanaMode, null),
            (Keys.JunjaMode, null),
            (Keys.FinalMode, null),
            (Keys.HanjaMode, null),
            (Keys.HanjaMode, "Kanji"),
            (Keys.Escape, "Escape"),
            (Keys.IMEConvert, null),
            (Keys.IMENonconvert, null),
            (Keys.IMEAccept, null),
            (Keys.IMEAccept, null),
            (Keys.IMEModeChange, null),
            (Keys.Space, "space"),
            (Keys.Prior, "Prior"),
            (Keys.Next, "Next"),
            (Keys.End, "End"),
            (Keys.Home, "Home"),
            (Keys.Left, "Left"),
            (Keys.Up, "Up"),
            (Keys.Right, "Right"),
            (Keys.Down, "Down"),
            (Keys.Select, "Select"),
            (Keys.Print, "Print"),
            (Keys.Execute, "Execute"),
            (Keys.Snapshot, null),
            (Keys.Snapshot, "3270_PrintScreen"),
            (Keys.Insert, "Insert"),
            (Keys.Delete, "Delete"),
            (Keys.Help, "Help"),
            (Keys.D0, "0"),
            (Keys.D1, "1"),
            (Keys.D2, "2"),
            (Keys.D3, "3"),
            (Keys.D4, "4"),
            (Keys.D5, "5"),
            (Keys.D6, "6"),
            (Keys.D7, "7"),
            (Keys.D8, "8"),
            (Keys.D9, "9"),

            (Keys.A | Keys.Shift, "A"),
            (Keys.B | Keys.Shift, "B"),
            (Keys.C | Keys.Shift, "C"),
            (Keys.D | Keys.Shift, "D"),
            (Keys.E | Keys.Shift, "E"),
            (Keys.F | Keys.Shift, "F"),
            (Keys.G | Keys.Shift, "G"),
            (Keys.H | Keys.Shift, "H"),
            (Keys.I | Keys.Shift, "I"),
            (Keys.J | Keys.Shift, "J"),
            (Keys.K | Keys.Shift, "K"),
            (Keys.L | Keys.Shift, "L"),
            (Keys.M | Keys.Shift, "M"),
            (Keys.N | Keys.Shift, "N"),
            (Keys.O | Keys.Shift, "O"),
            (Keys.P | Keys.Shift, "P"),
            (Keys.Q | Keys.Shift, "Q"),
            (Keys.R | Keys.Shift, "R"),
            (Keys.S | Keys.Shift, "S"),
            (Keys.T | Keys.Shift, "T"),
            (Keys.U | Keys.Shift, "U"),
            (Keys.V | Keys.Shift, "V"),
            (Keys.W | Keys.Shift, "W"),
            (Keys.X | Keys.Shift, "X"),
            (Keys.Y | Keys.Shift, "Y"),
            (Keys.Z | Keys.Shift, "Z"),

            (Keys.A, "a"),
            (Keys.B, "b"),
            (Keys.C, "c"),
            (Keys.D, "d"),
            (Keys.E, "e"),
            (Keys.F, "f"),
            (Keys.G, "g"),
            (Keys.H, "h"),
            (Keys.I, "i"),
            (Keys.J, "j"),
            (Keys.K, "k"),
            (Keys.L, "l"),
            (Keys.M, "m"),
            (Keys.N, "n"),
            (Keys.O, "o"),
            (Keys.P, "p"),
            (Keys.Q, "q"),
            (Keys.R, "r"),
            (Keys.S, "s"),
            (Keys.T, "t"),
            (Keys.U, "u"),
            (Keys.V, "v"),
            (Keys.W, "w"),
            (Keys.X, "x"),
            (Keys.Y, "y"),
            (Keys.Z, "z"),

            (Keys.LWin, "Meta_L"),
            (Keys.RWin, "Meta_R"),
            (Keys.Apps, null),
            (Keys.Sleep, null),
            (Keys.NumPad0, "KP_0"),
            (Keys.NumPad1, "KP_1"),
            (Keys.NumPad2, "KP_2"),
            (Keys.NumPad3, "KP_3"),
            (Keys.NumPad4, "KP_4"),
            (Keys.NumPad5, "KP_5"),
            (Keys.NumPad6, "KP_6"),
            (Keys.NumPad7, "KP_7"),
            (Keys.NumPad8, "KP_8"),
            (Keys.NumPad9, "KP_9"),
            (Keys.Multiply, "KP_Multiply"),
            (Keys.Add, "KP_Add"),
            (Keys.Separator, "KP_Separator"),
            (Keys.Subtract, "KP_Subtract"),
            (Keys.Decimal, "KP_Decimal"),
            (Keys.Divide, "KP_Divide"),
            (Keys.F1, "F1"),
            (Keys.F2, "F2"),
            (Keys.F3, "F3"),
            (Keys.F4, "F4"),
            (Keys.F5, "F5"),
            (Keys.F6, "F6"),
            (Keys.F7, "F7"),
            (Keys.F8, "F8"),
            (Keys.F9, "F9"),
            (Keys.F10, "F10"),
            (Keys.F11, "F11"),
            (Keys.F12, "F12"),
            (Keys.F13, "F13"),
            (Keys.F14, "F14"),
            (Keys.F15, "F15"),
            (Keys.F16, "F16"),
            (Keys.F17, "F17"),
            (Keys.F18, "F18"),
            (Keys.F19, "F19"),
            (Keys.F20, "F20"),
            (Keys.F21, "F21"),
            (Keys.F22, "F22"),
            (Keys.F23, "F23"),
            (Keys.F24, "F24"),
            (Keys.NumLock, "Num_Lock"),
            (Keys.Scroll, "Scroll_Lock"),
            (Keys.LShiftKey, "Shift_L"),
            (Keys.RShiftKey, "Shift_R"),
            (Keys.LControlKey, "Control_L"),
            (Keys.RControlKey, "Control_R"),
            (Keys.LMenu, "Alt_L"),
            (Keys.RMenu, "Alt_R"),
            (Keys.BrowserBack, null),
            (Keys.BrowserForward, null),
            (Keys.BrowserRefresh, null),
            (Keys.BrowserStop, null),
            (Keys.BrowserSearch, null),
            (Keys.BrowserFavorites, null),
            (Keys.BrowserHome, null),
            (Keys.VolumeMute, null),
            (Keys.VolumeDown, null),
            (Keys.VolumeUp, null),
            (Keys.MediaNextTrack, null),
            (Keys.MediaPreviousTrack, null),
            (Keys.MediaStop, null),
            (Keys.MediaPlayPause, null),
            (Keys.LaunchMail, null),
            (Keys.SelectMedia, null),
            (Keys.LaunchApplication1, null),
            (Keys.LaunchApplication2, null),
            (Keys.OemSemicolon, "semicolon"),
            (Keys.OemSemicolon, null),
            (Keys.Oemplus | Keys.Shift, "plus"),
            (Keys.Oemplus, "equal"),
            (Keys.Oemcomma, "comma"),
            (Keys.OemMinus, "minus"),
            (Keys.OemPeriod, "period"),
            (Keys.OemQuestion | Keys.Shift, "question"),
            (Keys.OemQuestion, "slash"),
            (Keys.Oemtilde, null),
            (Keys.Oemtilde, null),
            (Keys.OemOpenBrackets, null),
            (Keys.OemOpenBrackets, null),
            (Keys.OemPipe, null),
            (Keys.OemPipe, null),
            (Keys.OemCloseBrackets, null),
            (Keys.OemCloseBrackets, null),
            (Keys.OemQuotes, null),
            (Keys.OemQuotes, null),
            (Keys.Oem8, null),
            (Keys.OemBackslash, null),
            (Keys.OemBackslash, null),
            (Keys.ProcessKey, null),
            (Keys.Packet, null),
            (Keys.Attn, null),
            (Keys.Crsel, null),
            (Keys.Exsel, null),
            (Keys.EraseEof, null),
            (Keys.Play, "3270_Play"),
            (Keys.Zoom, null),
            (Keys.NoName, null),
            (Keys.Pa1, null),
            (Keys.OemClear, "Clear"),
        };

        /// <summary>
        /// Mapping from Windows Modifier to Rime Modifier
        /// </summary>

        [Localizable(false)]
        static readonly (Keys, string)[] modifierMapping = new (Keys, string)[]{
            (Keys.Shift, "Shift"),
            (Keys.Control, null),
            (Keys.Alt, null),
        };

        /// <summary>
        /// Perform Validation
        /// </summary>
        static KeyMapper()
        {
            // Convert the "KeyName" into "Keycode" which can be used directly in Rime engine.
            keyCodeForKey = new Dictionary<Keys, int>();
            // Table order matters: entries whose name is null are skipped, and for a repeated key
            // only the first named entry is kept. For example, the first Keys.Capital entry has no
            // name, so the later "Caps_Lock" entry supplies its code.
            foreach (var item in keyMapping)
            {
                var (key, name) = item;
                if (name != null)
                {
                    var code = GetKeycodeByName(name);
                    // Failing here stops type initialization, so a misspelled name in the table is
                    // found at startup and not as a silent missing key.
                    if (code == 0)
                        throw new Exception("Invalid KeyName: " + name);
                    // Dictionary.Add throws ArgumentException when the key is already present;
                    // catching it means a later named entry for the same Keys value is ignored.
                    // Different keys may share one name, such as "Alt_L" for both Menu and LMenu,
                    // because the dictionary is keyed by the Keys value.
                    try
                    {
                        keyCodeForKey.Add(key, code);
                    }
                    catch
                    {

                    }

                }
            }

            // Convert the "Modifier Name" into "Modifier Code"
            mod_Shift = GetModifierByName("Shift");
            // These codes are cached once so that Translate does not cross into native code on
            // every keystroke.
            mod_Control = GetModifierByName("Control");
            mod_Alt = GetModifierByName("Alt");
        }

        /// <summary>
        /// Keys here may carry the Shift flag: Keys.A | Keys.Shift maps to the code for "A", while
        /// plain Keys.A maps to the code for "a".
        /// </summary>
        static Dictionary<Keys, int> keyCodeForKey;
        /// <summary>
        /// Rime's mask for Shift, ORed into Translate's modifier whenever Keys.Shift is set.
        /// </summary>
        static int mod_Shift;
        /// <summary>
        /// Rime's mask for Control, ORed into Translate's modifier whenever Keys.Control is set.
        /// </summary>
        static int mod_Control;
        /// <summary>
        /// Rime's mask for Alt, ORed into Translate's modifier whenever Keys.Alt is set.
        /// </summary>
        static int mod_Alt;

        /// <summary>
        /// The method returns true only when a keycode is found. The modifier output is filled in
        /// either way, and keyCode is 0 on a false return, because TryGetValue writes the default
        /// value when it misses.
        /// </summary>
        public static bool Translate(Keys key, out int keyCode, out int modifier)
        {
            modifier = 0;
            // Shift, Control and Alt are flag bits above the key-code bits of Keys, so each one
            // can be tested independently of the key itself.
            if ((key & Keys.Shift) != 0) modifier |= mod_Shift;
            if ((key & Keys.Control) != 0) modifier |= mod_Control;
            if ((key & Keys.Alt) != 0) modifier |= mod_Alt;

            // The exact value is tried first so that Shift-specific entries win. Keys.A |
            // Keys.Shift gives the code for "A", and Keys.OemQuestion | Keys.Shift gives the code
            // for "question". Keys.A | Keys.Control | Keys.Shift has no exact entry, so the key is
            // masked with KeyCode down to Keys.A, giving the code for "a" plus the Control and
            // Shift modifiers. Keys.Oemtilde misses both lookups because its entries have no name,
            // so the method returns false.
            return keyCodeForKey.TryGetValue(key, out keyCode) || keyCodeForKey.TryGetValue(key & Keys.KeyCode, out keyCode);
        }
    }
}
