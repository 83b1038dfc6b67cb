namespace Zalrafen.Basics.Rime
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <summary>Flags for Rime session options.</summary>
    [Flags]
    public enum Options
    {
        /// <summary>
        /// Each named member is one distinct bit despite the uneven digit grouping: 1, 2, 4, 8, 16,
        /// 32, 64, 128, then 256, 512, 1024, 2048. None has no OptionName, so it never enters the
        /// name map and is never sent to the engine.
        /// </summary>
        None = 0,

        /// <summary>Is the current input mode English (off) or Chinese (on)?</summary>
        [OptionName("ascii_mode")] AsciiMode = 0b_0000_00001,

        /// <summary>Is the current character form halfshape (off) or fullshape (on)?</summary>
        [OptionName("full_shape")] FullShape = 0b_0000_00010,

        /// <summary>Is the current character set simplified Chinese only (off) or traditional (on)?</summary>
        [OptionName("simplification")] Simplification = 0b_0000_00100,

        /// <summary>Is the current character set traditional only (off) or simplified (on)?</summary>
        [OptionName("traditional")] Traditional = 0b_0000_01000,

        /// <summary>Is the current punctuation ASCII style?</summary>
        [OptionName("ascii_punct")] AsciiPunct = 0b_0000_10000,

        // Odd options not in the RIME website.

        /// <summary>Legacy soft cursor style in one of Rime's input schemes</summary>
        [OptionName("soft_cursor")] SoftCursor = 0b_0001_00000,

        /// <summary>Legacy option for one of Rime's input schemes</summary>
        [OptionName("foldOptions")] FoldOptions = 0b_0010_00000,

        /// <summary>Legacy option for one of Rime's input schemes</summary>
        [OptionName("_chord_typing")] ChordTyping = 0b_0100_00000,

        // Dummies that don't exist in Rime?

        [OptionName("dumb")] Dumb = 0b_0001_0000_0000,
        [OptionName("horizontal")] Horizontal = 0b_0010_0000_0000,
        [OptionName("auto_commit")] AutoCommit = 0b_0100_0000_0000,
        [OptionName("extended_charset")] ExtendedCharset = 0b_1000_0000_0000,
    }

    /// <summary>
    /// The name given here is passed to the engine unchanged as the option key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    sealed class OptionNameAttribute : Attribute
    {
        public OptionNameAttribute(string optionName)
        {
            OptionName = optionName;
        }

        public string OptionName { get; }
    }

    internal partial class Session
    {
        /// <summary>Helper object to access session options via C# property interface</summary>
        public class RimeOptionsImpl
        {
            /// <summary>
            /// Maps each single-flag Options member to its engine option name. It is filled once
            /// per process by the static constructor.
            /// </summary>
            private static Dictionary<Options, string> optionNameByFlag;
            IntPtr session_id;
            
            [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private static extern int RimeGetOption(IntPtr session_id, [MarshalAs(UnmanagedType.LPStr)] string option);

            [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private static extern void RimeSetOption(IntPtr session_id, [MarshalAs(UnmanagedType.LPStr)] string option, int bool_value);

            static RimeOptionsImpl()
            {
                optionNameByFlag = new Dictionary<Options, string>();
                // Only public static fields carrying an OptionName are mapped. Two members with
                // the same value would make Add throw and fail type initialization.
                foreach (var f in typeof(Options).GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var optionName = f.GetCustomAttribute(typeof(OptionNameAttribute)) as OptionNameAttribute;
                    if (optionName?.OptionName is null)
                        continue;
                    optionNameByFlag.Add((Options)f.GetValue(null), optionName.OptionName);
                }
            }

            public RimeOptionsImpl(IntPtr session_id)
            {
                this.session_id = session_id;
            }

            /// <summary>Get all options as a combination of flags</summary>
            public Options GetOptions()
            {
                // The result has a bit set for each mapped option the engine reports as nonzero.
                // This costs one native call per mapped option.
                var res = Zalrafen.Basics.Rime.Options.None;
                foreach (var o in optionNameByFlag)
                {
                    if (RimeGetOption(session_id, o.Value) != 0)
                        res |= o.Key;
                    else
                        res &= ~o.Key;
                }

                return res;
            }

            /// <summary>Set one or more session options</summary>
            /// <param name="options">Option flags</param>
            /// <param name="value">
            /// <para>when not set, treat options argument as combined flags, set each of them</para>
            /// <para>when set to value, set all flags in the option argument to this value</para>
            /// </param>
            public void SetOptions(Options options, bool? value)
            {
                // With a value, a single mapped flag is set with one call. Any other combination
                // sets each contained flag to that value and leaves the rest alone. For example,
                // AsciiMode | FullShape with true turns on just those two. None changes nothing.
                if (value is bool v)
                {
                    var int_value = v ? 1 : 0;
                    if (!optionNameByFlag.TryGetValue(options, out string one_option))
                    {
                        // multiple flags
                        foreach (var o in optionNameByFlag)
                            if (options.HasFlag(o.Key))
                                RimeSetOption(session_id, o.Value, int_value);
                    }
                    else
                    {
                        RimeSetOption(session_id, one_option, int_value);
                    }
                }
                else
                {
                    // Without a value, every mapped option is written: flags in options become 1
                    // and all others become 0. So SetOptions(AsciiMode, null) turns ascii_mode on
                    // and the other eleven off.
                    foreach (var o in optionNameByFlag)
                        RimeSetOption(session_id, o.Value, options.HasFlag(o.Key) ? 1 : 0);
                }
            }

            /// <summary>Get a single session option</summary>
            public bool GetOption(Options singleOption)
            {
                // Combined flags and None are not keys in the map, so they return false without
                // asking the engine.
                if (!optionNameByFlag.TryGetValue(singleOption, out string one_option))
                    return false;
                
                return RimeGetOption(session_id, one_option) != 0;
            }

            /// <summary>Is the current input mode English (off) or Chinese (on)?</summary>
            public bool AsciiMode { get => GetOption(Zalrafen.Basics.Rime.Options.AsciiMode); set => SetOptions(Zalrafen.Basics.Rime.Options.AsciiMode, value); }

            /// <summary>Is the current punctuation ASCII style?</summary>
            public bool AsciiPunct { get => GetOption(Zalrafen.Basics.Rime.Options.AsciiPunct) ; set => SetOptions(Zalrafen.Basics.Rime.Options.AsciiPunct, value); }

            /// <summary>Is the current character set simplified Chinese only (off) or traditional (on)?</summary>
            public bool Traditional { get => GetOption(Zalrafen.Basics.Rime.Options.Traditional); set => SetOptions(Zalrafen.Basics.Rime.Options.Traditional, value); }

            /// <summary>Is the current character set traditional only (off) or simplified (on)?</summary>
            public bool Simplification { get => GetOption(Zalrafen.Basics.Rime.Options.Simplification); set => SetOptions(Zalrafen.Basics.Rime.Options.Simplification, value); }

            /// <summary>Is the current character form halfshape (off) or fullshape (on)?</summary>
            public bool FullShape { get => GetOption(Zalrafen.Basics.Rime.Options.FullShape); set => SetOptions(Zalrafen.Basics.Rime.Options.FullShape, value); }

            /// <summary>Legacy</summary>
            public bool ExtendedCharset { get => GetOption(Zalrafen.Basics.Rime.Options.ExtendedCharset); set => SetOptions(Zalrafen.Basics.Rime.Options.ExtendedCharset, value); }

            /// <summary>Legacy soft cursor style in one of Rime's input schemes</summary>
            public bool SoftCursor { get => GetOption(Zalrafen.Basics.Rime.Options.SoftCursor); set => SetOptions(Zalrafen.Basics.Rime.Options.SoftCursor, value); }

            /// <summary>
            /// Each setter passes a single flag with a value, so it touches only its own option.
            /// </summary>
            public bool Dumb { get => GetOption(Zalrafen.Basics.Rime.Options.Dumb); set => SetOptions(Zalrafen.Basics.Rime.Options.Dumb, value); }

            public bool Horizontal { get => GetOption(Zalrafen.Basics.Rime.Options.Horizontal); set => SetOptions(Zalrafen.Basics.Rime.Options.Horizontal, value); }

            public bool AutoCommit { get => GetOption(Zalrafen.Basics.Rime.Options.AutoCommit); set => SetOptions(Zalrafen.Basics.Rime.Options.AutoCommit, value); }

            /// <summary>Legacy foldOptions in one of Rime's input schemes</summary>
            public bool FoldOptions { get => GetOption(Zalrafen.Basics.Rime.Options.FoldOptions); set => SetOptions(Zalrafen.Basics.Rime.Options.FoldOptions, value); }

            /// <summary>Legacy _chord_typing in one of Rime's input schemes</summary>
            public bool ChordTyping { get => GetOption(Zalrafen.Basics.Rime.Options.ChordTyping); set => SetOptions(Zalrafen.Basics.Rime.Options.ChordTyping, value); }
        }
    }
}
