/*
 * Enumerates which audio of a source is selected: one of 16 single channels, one of 15 adjacent
 * channel pairs, or a downmix to stereo. Each member carries a display name and a GroupFlags tag
 * whose first argument matches a group id declared with GroupName on the enum, so members can be
 * sorted into those named groups. The three kinds sit in separate numeric ranges, so a value's
 * range shows its kind.
 */
using Zalrafen.Kernel;

namespace Zalrafen.Video
{
    /// <summary>
    /// These group ids match the first GroupFlags argument below: 511 marks single channels and 767
    /// marks pairs.
    /// </summary>
    [GroupName(511, "!Mono")]
	[GroupName(767, "!Stereo")]
    public enum SourceAudioChannel
    {
        /// <summary>
        /// Single channels use zero-based values from 0 to 15, so Ch1 is 0 and Ch16 is 15.
        /// </summary>
        [GroupFlags(511, true, DisplayName = "Channel 1")]
        Ch1 = 0,
        [GroupFlags(511, true, DisplayName = "Channel 2")]
        Ch2 = 1,
        [GroupFlags(511, true, DisplayName = "Channel 3")]
        Ch3 = 2,
        [GroupFlags(511, true, DisplayName = "Channel 4")]
        Ch4 = 3,
        [GroupFlags(511, true, DisplayName = "Channel 5")]
        Ch5 = 4,
        [GroupFlags(511, true, DisplayName = "Channel 6")]
        Ch6 = 5,
        [GroupFlags(511, true, DisplayName = "Channel 7")]
        Ch7 = 6,
        [GroupFlags(511, true, DisplayName = "Channel 8")]
        Ch8 = 7,
        [GroupFlags(511, true, DisplayName = "Channel 9")]
        Ch9 = 8,
        [GroupFlags(511, true, DisplayName = "Channel 10")]
        Ch10 = 9,
        [GroupFlags(511, true, DisplayName = "Channel 11")]
        Ch11 = 10,
        [GroupFlags(511, true, DisplayName = "Channel 12")]
        Ch12 = 11,
        [GroupFlags(511, true, DisplayName = "Channel 13")]
        Ch13 = 12,
        [GroupFlags(511, true, DisplayName = "Channel 14")]
        Ch14 = 13,
        [GroupFlags(511, true, DisplayName = "Channel 15")]
        Ch15 = 14,
        [GroupFlags(511, true, DisplayName = "Channel 16")]
        Ch16 = 15,

        /// <summary>
        /// Pair values start at 32, and the value minus 32 is the first channel's value: Ch3_4 is
        /// 34, and 34 - 32 = 2, which is Ch3.
        /// </summary>
        [GroupFlags(767, true, DisplayName = "Channels 1/2")]
        Ch1_2 = 32,
        [GroupFlags(767, true, DisplayName = "Channels 2/3")]
        Ch2_3 = 33,
        [GroupFlags(767, true, DisplayName = "Channels 3/4")]
        Ch3_4 = 34,
        [GroupFlags(767, true, DisplayName = "Channels 4/5")]
        Ch4_5 = 35,
        [GroupFlags(767, true, DisplayName = "Channels 5/6")]
        Ch5_6 = 36,
        [GroupFlags(767, true, DisplayName = "Channels 6/7")]
        Ch6_7 = 37,
        [GroupFlags(767, true, DisplayName = "Channels 7/8")]
        Ch7_8 = 38,
        [GroupFlags(767, true, DisplayName = "Channels 8/9")]
        Ch8_9 = 39,
        [GroupFlags(767, true, DisplayName = "Channels 9/10")]
        Ch9_10 = 40,
        [GroupFlags(767, true, DisplayName = "Channels 10/11")]
        Ch10_11 = 41,
        [GroupFlags(767, true, DisplayName = "Channels 11/12")]
        Ch11_12 = 42,
        [GroupFlags(767, true, DisplayName = "Channels 12/13")]
        Ch12_13 = 43,
        [GroupFlags(767, true, DisplayName = "Channels 13/14")]
        Ch13_14 = 44,
        [GroupFlags(767, true, DisplayName = "Channels 14/15")]
        Ch14_15 = 45,
        [GroupFlags(767, true, DisplayName = "Channels 15/16")]
        Ch15_16 = 46,
        /// <summary>
        /// Downmix sits alone at 64 and uses group id 1279, which no GroupName on this enum
        /// declares.
        /// </summary>
        [GroupFlags(1279, true, DisplayName = "Downmix to stereo")]
        Downmix = 64,
    }
}
