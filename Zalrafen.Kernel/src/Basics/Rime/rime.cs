using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zalrafen.Basics.Rime;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

#nullable enable
#pragma warning disable CA1401
#pragma warning disable CA1069

namespace Zalrafen.Data
{
    /// <summary>
    /// OnRequestOnly is first, so it is the default execution mode.
    /// </summary>
    public enum DBExecMode
    {
        OnRequestOnly,
        Immediate
    }

    /// <summary>
    /// Numbering starts at 1, so an unset DBType (0) matches no member.
    /// </summary>
    public enum DBType
    {
        ODBC = 1,
        SQL = 2,
        OleDB = 3,
        Oracle = 4,
        MySQL = 5,
    }

    /// <summary>
    /// Numbering starts at 1, so default(TextEncoding), which is 0, is not a defined member.
    /// Validate values before use.
    /// </summary>
    public enum TextEncoding
    {
        [DisplayName("Default (current OS's ANSI codepage)")] Default = 1,
        [DisplayName("ASCII (7-bit)")] ASCII = 2,
        [DisplayName("UTF-7")] UTF7 = 3,                      
        [DisplayName("UTF-8")] UTF8 = 4,                      
        [DisplayName("Unicode (little endian UTF-16)")] Unicode = 5,                  
        [DisplayName("BigEndianUnicode (big endian UTF-16)")] BigEndianUnicode = 6,
    }
}

namespace Zalrafen.DeviceIO
{
    namespace MIDI
    {
        /// <summary>
        /// Every handler receives the MidiIn instance the event came from.
        /// </summary>
        public delegate void ChannelAftertouchHandler(MidiIn midiIn, int channel, int timeStamp, int pressure);
        public delegate void ControlChangeHandler(MidiIn midiIn, int channel, int timeStamp, int controller, int data);
        public delegate void NoteOffHandler(MidiIn midiIn, int channel, int timeStamp, int note, int velocity);
        public delegate void NoteOnHandler(MidiIn midiIn, int channel, int timeStamp, int note, int velocity);
        public delegate void PolyphonicAftertouchHandler(MidiIn midiIn, int channel, int timeStamp, int note, int pressure);
        public delegate void ProgramChangeHandler(MidiIn midiIn, int channel, int timeStamp, int program);
        /// <summary>
        /// The raw handler passes the message with three data values, so subscribers can see
        /// messages that no typed event covers.
        /// </summary>
        public delegate void RawHandler(MidiIn midiIn, int channel, int timeStamp, int msg, int v1, int v2, int v3);
        /// <summary>
        /// Unlike the other handlers, this one has no channel parameter; the time code arrives as
        /// separate fields plus a direction.
        /// </summary>
        public delegate void TimeCodeHandler(MidiIn midiIn, int format, int hours, int minutes, int seconds, int frames, int quarterFrames, VTimeCodeDirection direction);

        /// <summary>
        /// Events for each MIDI message kind, with a raw event alongside them.
        /// </summary>
        public interface IMidiInDispatcher
        {
            event RawHandler Raw;
            event NoteOnHandler NoteOn;
            event NoteOffHandler NoteOff;
            event PolyphonicAftertouchHandler PolyphonicAftertouch;
            event ControlChangeHandler ControlChange;
            event ProgramChangeHandler ProgramChange;
            event ChannelAftertouchHandler ChannelAftertouch;
            event TimeCodeHandler TimeCode;
        }

        /// <summary>
        /// This enum defines the technology used by a MIDI output device
        /// </summary>
        /// <remarks>
        /// Use <see cref="MidiOut.Technology"/> to retrieve the technology of a specific MIDI output device.
        /// 
        /// The original name for this enumeration was MOD_*, where MOD is short for MIDIDEVICE.
        /// The name was changed so that MIDI was put in front of each value as befits its name.
        /// </remarks>
        public enum MidiTechnology : short
        {
            /// <summary>The device is a generic x-port hardware interface for a MIDI port.</summary>
            /// <remarks>Specifically, the is a hardware MIDI port.</remarks>
            MIDIPort=1,

            /// <summary>The device is a generic MIDI synthesizer.</summary>
            Synth=2,

            /// <summary>The device is a square wave MIDI synthesizer.</summary>
            SqSynth=3,

            /// <summary>The device is an FM MIDI synthesizer.</summary>
            FMSynth=4,

            /// <summary>The device is a MIDI mapper.</summary>
            Mapper=5,

            /// <summary>The device is a wave table MIDI synthesizer.</summary>
            WaveTable=6,

            /// <summary>The device is a software MIDI synthesizer.</summary>
            SWSynth=7
        }

        /// <summary>
        /// The values up to 21 form the general error block, and the MIDI-specific errors start
        /// again at 64. That gap is deliberate; don't renumber to close it.
        /// </summary>
        public enum MidiError
        {
            /// <summary>No error</summary>
            None = 0,

            /// <summary>unspecified error - <u>OBSOLETE</u> - should never be used</summary>
            Error = 1,

            /// <summary>device ID out of range - <u>OBSOLETE</u> - should never be used</summary>
            BadDeviceID = 2,

            /// <summary>driver failed enable - <u>OBSOLETE</u> - should never be used</summary>
            NotEnabled = 3,

            /// <summary>device already allocated</summary>
            Allocated = 4,

            /// <summary>device handle is invalid - <u>OBSOLETE</u> - should never be used</summary>
            InvalHandle = 5,        

            /// <summary>no device driver present</summary>
            NoDriver = 6,           

            /// <summary>memory allocation error</summary>
            NoMem = 7,              

            /// <summary>function isn't supported - <u>OBSOLETE</u> - should never be used</summary>
            NotSupported = 8,       
            BadErrNum = 9,          
    
            /// <summary>invalid flag passed</summary>
            InvalFlag = 10,         

            /// <summary>invalid parameter passed</summary>
            InvalParam = 11,        

            /// <summary>handle being used simultaneously on another thread</summary>
            HandleBusy = 12,        

            /// <summary>specified alias not found in WIN.INI - <u>OBSOLETE</u> - should never be used</summary>
            InvalidAlias = 13,      

            /// <summary>Bad registry database  - <u>OBSOLETE</u> - should never be used</summary>
            BadDB = 14,	            
            
            /// <summary>device not found in registry database - <u>OBSOLETE</u> - should never be used</summary>
            KeyNotFound = 15,       

            /// <summary>Registry read error  - <u>OBSOLETE</u> - should never be used</summary>
            ReadError = 16,         

            /// <summary>Registry write error  - <u>OBSOLETE</u> - should never be used</summary>
            WriteError = 17,        

            /// <summary>Registry delete error  - <u>OBSOLETE</u> - should never be used</summary>
            DeleteError = 18,       

            /// <summary>Registry value not found</summary>
            ValNotFound = 19,       

            /// <summary>Driver does not call DriverCallback - <u>OBSOLETE</u> - should never be used</summary>
            NoDriverCB = 20,

            /// <summary>More data to be returned - <u>OBSOLETE</u> - should never be used</summary>
            MoreData = 21,
     
            /// <summary>header unprepared</summary>
            Unprepared = 64,

            /// <summary>device is still playing</summary>
            StillPlaying = 65,

            /// <summary>no configured map for this measure</summary>
            NoMap = 66,

            /// <summary>hardware is still busy</summary>
            NotReady = 67,

            /// <summary>port/src not available</summary>
            NoDevice = 68,

            /// <summary>invalid setup</summary>
            InvalidSetup = 69,

            /// <summary>invalid open mode</summary>
            BadOpenMode = 70,

            /// <summary>mci driver hasn't returned yet - <u>OBSOLETE</u> - should never be used</summary>
            DontContinue = 71,
        }

        /// <summary>
        /// This enum defines the optional functionality supported by a MIDI output device
        /// </summary>
        /// <remarks>
        /// Use <see cref="MidiOut.Support"/> to retrieve the technology of a specific MIDI output device.
        /// 
        /// The original name for this enumeration was MOD_*, where MOD is short for MIDIDEVICE.
        /// The name was changed so that MIDI was put in front of each value as befits its name.
        /// </remarks>
        [Flags] public enum MidiSupport
        {
            /// <summary>No optional functionality</summary>
            None=0,
            
            /// <summary>Supports volume control</summary>
            Volume=1,
            
            /// <summary>Supports separate left-right volume control.</summary>
            LRVolume=2,
            
            /// <summary>Supports patch caching.</summary>
            Cache=4,
            
            /// <summary>Supports the stream functions.</summary>
            Stream=8
        }
    }
    
    /// <summary>
    /// None is first, so default(DMXGamma) leaves values untouched.
    /// </summary>
    public enum DMXGamma
    {
        [System.ComponentModel.Description("Don't touch")]
        None,
        
        [System.ComponentModel.Description("Linear")]
        Linear,

        [System.ComponentModel.Description("Quadratic Gamma")]
        Quadratic,

        [System.ComponentModel.Description("2.2 Gamma")]
        Gamma2_2,

        [System.ComponentModel.Description("sRGB Gamma")]
        sRGB,
    }

    /// <summary>
    /// RGBA is first, so it is the default.
    /// </summary>
    public enum DMXTextureColors
    {
        RGBA,
        ARGB,
        BGRA,
        ABGR,
    }

    /// <summary>
    /// None is last (4), so default(DMXTextureAlpha) is Zero, not None.
    /// </summary>
    public enum DMXTextureAlpha
    {
        Zero,
        One,
        Alpha,
        InverseAlpha,
        None
    }

    namespace Network
    {
        /// <summary>
        /// None is first, so no terminator is the default.
        /// </summary>
        public enum NetworkETX
        {
            [DisplayName("None")]        None,
            /// <summary>
            /// Zero is 1 here but 4 in SerETX. The network and serial terminator enums cannot be
            /// cast into each other by number.
            /// </summary>
            [DisplayName(@"<\0>")] Zero,
            [DisplayName("<CR>")] CR,
            [DisplayName("<LF>")] LF,
            [DisplayName("<CR><LF>")] CRLF,
        }

        /// <summary>
        /// This order is the prefix of SerEncoding; changing it breaks a numeric cast between the
        /// two.
        /// </summary>
        public enum NetworkEncoding { ASCII, Unicode, BigEndianUnicode, UTF7, UTF8 }
    }

    namespace Serial
    {
        /// <summary>
        /// Each value equals its baud rate, so (int)B9600 == 9600 can be handed straight to a
        /// port's rate setting.
        /// </summary>
        public enum BaudRate
        {
            [DisplayName("110")]    B110 = 110,
            [DisplayName("300")]    B300 = 300,
            [DisplayName("1200")]   B1200 = 1200,
            [DisplayName("2400")]   B2400 = 2400,
            [DisplayName("4800")]   B4800 = 4800,
            [DisplayName("9600")]   B9600 = 9600,
            [DisplayName("19200")]  B19200 = 19200,
            [DisplayName("38400")]  B38400 = 38400,
            [DisplayName("57600")]  B57600 = 57600,
            [DisplayName("115200")] B115200 = 115200,
            [DisplayName("230400")] B230400 = 230400,
            [DisplayName("460800")] B460800 = 460800,
            [DisplayName("921600")] B921600 = 921600,
        }

        /// <summary>
        /// Each value equals the number of data bits.
        /// </summary>
        public enum DataBits
        {
            [DisplayName("5")] D5 = 5,
            [DisplayName("6")] D6 = 6,
            [DisplayName("7")] D7 = 7,
            [DisplayName("8")] D8 = 8,
        }

        /// <summary>
        /// These values match System.IO.Ports.Handshake member for member, so a numeric cast
        /// between the two keeps the meaning.
        /// </summary>
        public enum Handshake
        {
             None = 0, 
            XOnXOff = 1,
            RequestToSend = 2,
            RequestToSendXOnXOff = 3
        }
        
        /// <summary>
        /// These values match System.IO.Ports.Parity (None 0 through Space 4), so a numeric cast
        /// keeps the meaning.
        /// </summary>
        public enum Parity
        {
            None  = 0,
            Odd   = 1, 
            Even  = 2, 
            Mark  = 3, 
            Space = 4
        }               
        
        /// <summary>
        /// STX is 0x01, and the gap up to None (99) and Custom (100) leaves room for more fixed
        /// framings. Code should compare with the named members, not ranges.
        /// </summary>
        public enum SerSTX { [DisplayName("<STX>")] STX = 0x01, [DisplayName("None")] None = 99, [DisplayName("Custom")] Custom=100 }
        /// <summary>
        /// SerETX uses the same None = 99 and Custom = 100 as SerSTX, while its fixed terminators
        /// are numbered 0–4. CR is 0, so default(SerETX) is CR, not None.
        /// </summary>
        public enum SerETX { [DisplayName("<CR>")] CR = 0, [DisplayName("<LF>")] LF=1, [DisplayName("<CR><LF>")] CRLF=2, [DisplayName("<ETX>")] ETX=3, [DisplayName(@"<\0>")] Zero=4, [DisplayName("None")] None = 99, [DisplayName("Custom")] Custom=100 }
        /// <summary>
        /// The first five members share the order of NetworkEncoding, and ISO_8859_1 is added at
        /// the end. Adding new members only after it keeps that shared prefix castable.
        /// </summary>
        public enum SerEncoding { ASCII, Unicode, BigEndianUnicode, UTF7, UTF8, ISO_8859_1 }
        /// <summary>
        /// These values run None 0, One 1, Two 2, OnePointFive 3, which is the numbering of
        /// System.IO.Ports.StopBits. The order must stay as it is for a cast to hold.
        /// </summary>
        public enum StopBits
        {
            [DisplayName("None")]         None,
            [DisplayName("1")]            One,
            [DisplayName("2")]            Two,
            [DisplayName("1.5")]          OnePointFive
        }
        /// <summary>
        /// Chars = 1 and Eof = 2 match System.IO.Ports.SerialData.
        /// </summary>
        public enum SerialData            
        {
            Chars  = 1,
            Eof    = 2
		}
    }

    /// <summary>
    /// Although the enum is marked as flags, Stopped (3) equals Forwards | Backwards. Compare the
    /// whole value; HasFlag(Forwards) is true for Stopped.
    /// </summary>
    [Flags]
    public enum VTimeCodeDirection : byte
    {
        [DisplayName("Unknown (0)")]  Unknown    =0,
        [DisplayName("Forwards (1)")]  Forwards  =1,
        [DisplayName("Backwards (2)")]  Backwards=2,
        [DisplayName("Stopped (3)")]   Stopped   =3,
    }
}

namespace Zalrafen.Fonts
{
    /// <summary>
    /// None is 0.
    /// </summary>
    public enum VMeshFontBevel
    {
        None = 0,
        Bevel30 = 1,
        Bevel45 = 2,
        Bevel60 = 3,
        Step1 = 4,
        Step2 = 5,
        Step3 = 6,
        Rounded = 7,
        RoundedInverse = 8,
        TopRounded = 9,
        TopSquare = 10,
        TopTriangle = 11,
        /// <summary>
        /// Custom is -1, outside the 0–11 range of the built-in bevels, so a range check against
        /// the built-ins excludes it.
        /// </summary>
        Custom = -1
    }

    /// <summary>
    /// Sides, bevels and mode each occupy their own nibble.
    /// </summary>
    [Flags]
    public enum VMeshFontFlags
    {
        FrontSide = 0x0001,
        BackSide = 0x0002,
        Hull = 0x0004,
        /// <summary>
        /// AllSides is 0x7 and AllBevels is 0x30, each only the union of the bits defined in its
        /// own field.
        /// </summary>
        AllSides = (FrontSide | BackSide | Hull),
        /// <summary>
        /// MaskSides covers 0x0F while the side bits use only 0x7. MaskBevel and MaskMode likewise
        /// reserve a whole nibble each, so the bits in one field never overlap another.
        /// </summary>
        MaskSides = 0x000F,
        FrontBevel = 0x10,
        BackBevel = 0x20,
        AllBevels = (FrontBevel | BackBevel),
        MaskBevel = 0x00F0,
        /// <summary>
        /// Outer is 0, so HasFlag(Outer) is always true. Read the mode as (flags &amp; MaskMode) ==
        /// Inner or == Outer.
        /// </summary>
        Outer = 0x0000,
        Inner = 0x0100,
        MaskMode = 0x0F00
    }

    /// <summary>
    /// Center is 0, so default(VCharAlignmentY) centers vertically. Bottom is -1, below Center, so
    /// the numeric order does not follow the position on screen.
    /// </summary>
    public enum VCharAlignmentY
    {
        /// <summary>Top align</summary>
        Top = 1,
        /// <summary>Center vertically</summary>
        Center = 0,
        /// <summary>Baseline align</summary>
        Baseline = 2,
        /// <summary>Bottom align</summary>
        Bottom = -1
    }

    /// <summary>
    /// Each bit can be combined with the others.
    /// </summary>
    [Flags]
    public enum TextAttributes
    {
        /// <summary>
        /// Default is 0, so HasFlag(Default) is always true; test for it with == instead.
        /// </summary>
        Default = 0x0000,
        RTL = 0x0001,
        BiDi = 0x0002,
        Complex = 0x0004
    }

    /// <summary>
    /// Near is 0, so it is the default.
    /// </summary>
    public enum VStringAlignment
    {
        Near = 0,
        Center = 1,
        Far = 2,
        Justify = 3,
        Character = 4,
    }
    /// <summary>
    /// FirstLine is 0, so an unset value means first-line alignment rather than Top (2).
    /// </summary>
    public enum VerticalTextAlignment { Top = 2, FirstLine = 0, Center = 3, LastLine = 1, Bottom = 4 }

    public enum BoundingBoxDefinition
    {
        /// <summary>
        /// Dynamic is 1, so 0 is not a valid bounding box definition.
        /// </summary>
        Dynamic = 1,
        Static = 2,
    }

    public enum WrapType
    {
        /// <summary>
        /// Word is 1, so 0 is not a valid wrap type.
        /// </summary>
        Word = 1,
        Character = 2
    }       

    /// <summary>
    /// Static is 0, so it is the default.
    /// </summary>
    public enum InitType
    {
        Static       = 0,
        Repeat       = 1,
        Alternate    = 2,
        Random       = 3
    }

    /// <summary>
    /// A second ProgressType exists in Zalrafen.Kernel with the opposite numbering: here Relative =
    /// 0 and Absolute = 1, there Absolute = 0. Casting one to the other by number swaps the
    /// meaning, so map them by name.
    /// </summary>
    public enum ProgressType
    {
        Relative    = 0,
        Absolute    = 1
    }

    /// <summary>
    /// NearToFar is 0, so it is the default.
    /// </summary>
    public enum DirectionType
    {
        NearToFar   = 0,
        FarToNear   = 1,
        Center      = 2,
        Random      = 3
    }

    /// <summary>
    /// Both is Positive | Negative, so HasFlag(Positive) is also true for Both.
    /// </summary>
    [Flags]
    public enum Directions
    {
        None       = 0,
        Positive   = 1,
        Negative   = 2,
        Both       = Positive | Negative
    }
    
    /// <summary>
    /// Flags marking the kinds of characters to exclude.
    /// </summary>
    [Flags]
    public enum EmojiFlags
    {
        /// <summary>
        /// None is 0, so every flag in this enum is an opt-out.
        /// </summary>
        None = 0,
        NoDigits = 1,
        No8BitASCII = 2,
        NoTrademark = 4,
    }
    
    /// <summary>
    /// Circle is 0, so it is the default shape.
    /// </summary>
    internal enum FlowShape
    {
        Circle  = 0,
        Funnel  = 1,
        Rect    = 2
    }

    /// <summary>
    /// Defines the (global) resolution of the font textures
    /// </summary>
    public enum Resolution
    {
        /// <summary>Low resolution, does not look good most of the times, but saves a ton of memory and draw time</summary>
        Low = 0,
        /// <summary>Medium resolution, the ideal compromise between quality, video memory and rendering speed</summary>
        Medium = 1,
        /// <summary>High resolution, looks great, but uses a lot of video memory and might be slow to render</summary>
        High = 2,
        /// <summary>Very high resolution, looks fantastic, but uses a ton of video memory and will render slowly</summary>
        [DisplayName("Very High"), System.ComponentModel.Browsable(false)] VeryHigh = 3
    }

    /// <summary>
    /// The values match the first four of Font2DPlainRenderTechnique.
    /// </summary>
    public enum Font2DEffectRenderTechnique
    {
        Disabled = 0,
        DistanceField8 = 1,
        DistanceField8Warp = 2,
        DistanceField16 = 3,
    }

    /// <summary>
    /// Values 0–3 match Font2DEffectRenderTechnique by number. Only 4 and 5 (the vector modes) have
    /// no effect counterpart, so keep both lists in step when adding to either.
    /// </summary>
    public enum Font2DPlainRenderTechnique
    {
        Disabled = 0,
        DistanceField8 = 1,
        DistanceField8Warp = 2,
        DistanceField16 = 3,
        VectorNormal = 4,
        VectorAdvanced = 5,
    }

    /// <summary>
    /// Defines the quality of the font textures
    /// </summary>
    public enum VFontQuality
    {
        /// <summary>Low quality, uses less video memory and renders faster</summary>
        Low     = Resolution.Low,
        /// <summary>Medium quality, a medium compromise between quality and video memory and renders at a decend rate</summary>
        Medium  = Resolution.Medium,
        /// <summary>High quality, gives great looking results but uses lots of video memory and might be slow to render</summary>
        High    = Resolution.High,
        /// <summary>High quality, gives great looking results but uses lots of video memory and might be slow to render</summary>
        VeryHigh = Resolution.VeryHigh,
        /// <summary>INTERNAL USE ONLY</summary>
        [System.ComponentModel.Browsable(false)] Internal = Resolution.VeryHigh+1
    }

    /// <summary>
    /// Determines which effects should be allowed to modify the font presets
    /// </summary>
    [Flags]
    public enum VFontPresetType
    {
        /// <summary>
        /// All (15) is exactly the union of the four single flags and must be updated if another
        /// flag is added.
        /// </summary>
        Typeface = 1,
        TextureStyle = 2,
        MeshStyle = 4,
        Font2DStyle = 8,
        All = 15
    }

    /// <summary>
    /// Defines the parameters of the step blur
    /// </summary>
    public enum VTextureFontOutlineBlur
    {
        /// <summary>
        /// None is 0, and the other levels step by 10.
        /// </summary>
        None = 0,
        Low = 10,
        Medium = 20,
        High = 30,
    }

    /// <summary>
    /// Normal is 0 and sits between Light (10) and Bold (20), so default means Normal. The numbers
    /// do not sort by stroke weight.
    /// </summary>
    public enum VTextureFontOutlineWeight
    {
        Light = 10,
        Normal = 0,
        Bold = 20,
        ExtraBold = 30,
    }

    /// <summary>
    /// Defines the parameters of the step blur
    /// </summary>
    public enum VTextureFontBlurLevel
    {
        /// <summary>Step low, blurs every pixel(white),  which looks good on rounded characters and strokes</summary>
        Low = 0,
        /// <summary>Step medium, blurs every pixel(white), which looks good on most fonts</summary>
        Medium = 1,
        /// <summary>Step high, blurs every pixel, which looks good on complex fonts (could give acrefacts on simple fonts)</summary>
        High = 2
    }

    /// <summary>
    /// Default is 0.
    /// </summary>
    public enum MonospaceType
    {
        Default = 0,
        DigitsOnly = 1,
        AllCharacters = 2,
    }

    /// <summary>
    /// Raised for font preset changes; the preset data travels in the event args.
    /// </summary>
    public delegate void VFontPresetEventHandler(object sender, VFontPresetEventArgs e);

    /// <summary>
    /// Contract for an effect applied to font textures.
    /// </summary>
    public interface ITextureFontEffect
    {
        /// <summary>
        /// An effect is parsed from a string and written back with ToXML, so both must round-trip
        /// the same settings.
        /// </summary>
        void Parse(string str);
        /// <summary>
        /// Draws the effect with the given scale factor.
        /// </summary>
        void DrawGeometry(System.Windows.Media.DrawingContext drawingContext, System.Windows.Media.Geometry geometry, double effectScale);
        /// <summary>
        /// Only meaningful when HasBitmapEffect is true.
        /// </summary>
        System.Windows.Media.Effects.BitmapEffect GetBitmapEffect(double effectScale);
        /// <summary>
        /// Clone is part of the contract, so implementations must return an independent copy.
        /// </summary>
        ITextureFontEffect Clone();
        bool HasBitmapEffect { get; }
        void ToXML(System.Xml.XmlDocument doc, System.Xml.XmlNode node);
    }
}

namespace Zalrafen.ImageProc
{
    /// <summary>
    /// Values up to 0 are modes (Auto = -2, Lower = -1, Higher = 0). Every positive value equals
    /// its size in pixels, so (int)P512 == 512 can be used directly as a dimension.
    /// </summary>
    public enum VAdvImageResize
    {
        /// <summary>Resize automatically, if required by graphics driver</summary>
        [DisplayName("Automatic resize if required by graphics board")]             Auto = -2,
        /// <summary>Resize to next lower pow2 value than image size</summary>
        [DisplayName("Next lower pow2 than image size")]                           Lower = -1,
        /// <summary>Resize to next higher pow2 value than image size</summary>
        [DisplayName("Next higher pow2 than image size")]                          Higher = 0,
        /// <summary>Resize to an absolute size of 1 pixel</summary>
        [DisplayName("1")]                                                                  P1 = 1,
        /// <summary>Resize to an absolute size of 2 pixel</summary>
        [DisplayName("2")]                                                                  P2 = 2,
        /// <summary>Resize to an absolute size of 4 pixel</summary>
        [DisplayName("4")]                                                                  P4 = 4,
        /// <summary>Resize to an absolute size of 8 pixel</summary>
        [DisplayName("8")]                                                                  P8 = 8,
        /// <summary>Resize to an absolute size of 16 pixel</summary>
        [DisplayName("16")]                                                                P16 = 16,
        /// <summary>Resize to an absolute size of 32 pixel</summary>
        [DisplayName("32")]                                                                P32 = 32,
        /// <summary>Resize to an absolute size of 64 pixel</summary>
        [DisplayName("64")]                                                                P64 = 64,
        /// <summary>Resize to an absolute size of 128 pixel</summary>
        [DisplayName("128")]                                                              P128 = 128,
        /// <summary>Resize to an absolute size of 256 pixel</summary>
        [DisplayName("256")]                                                              P256 = 256,
        /// <summary>Resize to an absolute size of 512 pixel</summary>
        [DisplayName("512")]                                                              P512 = 512,
        /// <summary>Resize to an absolute size of 1024 pixel</summary>
        [DisplayName("1024")]                                                            P1024 = 1024,
        /// <summary>Resize to an absolute size of 2048 pixel</summary>
        [DisplayName("2048")]                                                            P2048 = 2048,
        /// <summary>Resize to an absolute size of 4096 pixel</summary>
        [DisplayName("4096")]                                                            P4096 = 4096,
        /// <summary>Resize to an absolute size of 8192 pixel</summary>
        [DisplayName("8192")]                                                            P8192 = 8192,
        /// <summary>Resize to an absolute size of 16384 pixel</summary>
        [DisplayName("16384")]                                                          P16384 = 16384,
    }

    /// <summary>
    /// Auto is 0, so it is the default.
    /// </summary>
    public enum ResizeType
    {
        /// <summary>
        /// None is -1 and hidden from the property grid, so Auto (0) is what default(ResizeType)
        /// gives.
        /// </summary>
        [System.ComponentModel.Browsable(false)] None = -1,
        Auto = 0,
        ToLower = 1,
        ToHigher = 2,
    }
}

namespace Zalrafen.ImageProc.Substance
{
    /// <summary>
    /// Each value is the base-2 exponent of the size it names: S32 = 5 because 2^5 = 32, and S4096
    /// = 12 because 2^12 = 4096. Get the pixel size with 1 &lt;&lt; (int)value.
    /// </summary>
    public enum ResolutionEnum
    {        
        [DisplayName("32")]   S32 = 5,
        [DisplayName("64")]   S64 = 6,
        [DisplayName("128")]  S128 = 7,
        [DisplayName("256")]  S256 = 8,
        [DisplayName("512")]  S512 = 9,
        [DisplayName("1024")] S1024 = 10,
        [DisplayName("2048")] S2048 = 11,
        [DisplayName("4096")] S4096 = 12,
    }        
    
    /// <summary>
    /// Each group name is tied to the mask of its field.
    /// </summary>
    [Flags,GroupName(0x003,"Color Depth"), GroupName(0x00C, "Gamma"),GroupName(0x030,"Mipmaps")]
    public enum TextureFlags
    {
        /// <summary>No field set: depth, gamma and mipmaps as the archive gives them.</summary>
        [System.ComponentModel.Browsable(false)]
        Default             = 0x000,
        [System.ComponentModel.Browsable(false)]
        DepthMask           = 0x003,
        /// <summary>
        /// The values under DepthMask are choices within a field, not separate bits: DepthForce16
        /// (0x3) equals DepthKeep | DepthForce8. Test with (flags &amp; DepthMask) == DepthForce16,
        /// because HasFlag(DepthKeep) is also true for DepthForce16.
        /// </summary>
        [GroupFlags(3,true, DisplayName = "Preserve")]
        DepthKeep           = 0x001, //   DXT_FLAG_DEPTH_KEEP          
        [GroupFlags(3,true, DisplayName = "Force 8 bits")]
        DepthForce8         = 0x002, //   DXT_FLAG_DEPTH_FORCE8
        [GroupFlags(3,true, DisplayName = "Force 16 bits")]
        DepthForce16        = 0x003, //   DXT_FLAG_DEPTH_FORCE16

        [System.ComponentModel.Browsable(false)]
        GammaMask           = 0x00C,
        /// <summary>
        /// GammaSrgb and GammaLinear are the only values in the 0xC field. Leaving both bits clear
        /// selects neither, and setting both gives 0xC, which matches no member.
        /// </summary>
        [GroupFlags(0xC,true, DisplayName = "sRGB")]
        GammaSrgb           = 0x0004,// DXT_FLAG_GAMMA_SRGB
        [GroupFlags(0xC,true, DisplayName = "Linear")]
        GammaLinear         = 0x0008,// DXT_FLAG_GAMMA_LINEAR

        [System.ComponentModel.Browsable(false)]
        MipmapMask          = 0x030,
        /// <summary>
        /// The mipmap field works like the depth field: MipmapForceOff (0x30) equals MipmapKeep |
        /// MipmapForceOn, so compare the masked value rather than testing single bits.
        /// </summary>
        [GroupFlags(0x30,true, DisplayName = "Preserve")]
        MipmapKeep          = 0x010,//    DXT_FLAG_MIPMAP_KEEP
        [GroupFlags(0x30,true, DisplayName = "Force on")]
        MipmapForceOn       = 0x020,//    DXT_FLAG_MIPMAP_FORCE_ON
        [GroupFlags(0x30,true, DisplayName = "Force off")]
        MipmapForceOff      = 0x030,//    DXT_FLAG_MIPMAP_FORCE_OFF
    }
}

namespace Zalrafen.ImageProc
{
    public interface ISubstanceNode            
    {
        /// <summary>
        /// Marks the node as needing validation afterwards.
        /// </summary>
        void NeedAfterValidation();
    }

    /// <summary>
    /// This interface is used for local bitmaps, which are rendered out of line (e.g. PDF)
    /// </summary>
    public interface ITextureAsyncStatus
    {
        /// <summary>
        /// Sets the texture status. (<see cref="System.Windows.Media.Imaging.BitmapSource"/> or <see cref="Exception"/>)
        /// </summary>
        void SetStatus(object newStatus);
    }

    /// <summary>
    /// The progress value is a plain int, and nothing in the delegate fixes its range.
    /// </summary>
    internal delegate void ProgressHandler(object sender, int progress);
    internal delegate void StatusMessageHandler(object sender, string message);
}

namespace Zalrafen.Kernel
{
    /// <summary>
    /// This interface is used to pass a custom object to an <see cref="IConfigEditor"/> when activating it.
    /// </summary>
    /// <seealso cref="Zalrafen.Kernel.IConfigEditor"/>
    public interface IConfigEditor2 : IConfigEditor
    {
        /// <summary>
        /// Activates this configuration editor with a given target object.
        /// </summary>
        /// <param name="data">An object to (initially) fill the editor.</param>
        /// <param name="owner">The owner or <see langword="null"/></param>
        void Activate(object data, object owner);
    }

    /// <summary>
    /// The editor is used in the order Activate, then Deactivate to take the result, then Reset to
    /// release references.
    /// </summary>
    public interface IConfigEditor
    {
        /// <summary>
        /// Activates this configuration editor with a given object.
        /// </summary>
        /// <param name="data">An object to (initially) fill the editor.</param>
        void Activate(object data);
        
        /// <summary>
        /// Deactivates this configuration editor. 
        /// </summary>
        /// <returns>If changes were done in the editor, the changed object is returned.</returns>
        object Deactivate();

        /// <summary>
        /// Resets the editor, discarding all changes and freeing up locally held references.
        /// </summary>
        void Reset();
        
    }

    /// <summary>
    /// Adds per-property operations to the configuration.
    /// </summary>
    public interface IConfiguration2 : IConfiguration
    {
        /// <summary>
        /// Returns whether the page for the named property should be shown.
        /// </summary>
        bool ShowPage(string propertyName);
        /// <summary>
        /// Resets only the named property; the bool reports the outcome.
        /// </summary>
        bool Reset(string propertyName);
    }

    /// <summary>
    /// Bridge from the kernel to the hosting editor.
    /// </summary>
    public interface IGlobalBridge : System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Both refresh calls take defer = false by default, so omitting it refreshes at once.
        /// </summary>
        void RefreshEditors(object obj, bool defer = false);
        void RefreshPropertyEditor(object obj, bool defer = false);
        System.Drawing.Color ForegroundIcon1 { get; }
        System.Drawing.Color FontIconForeground { get; }
        IntPtr Handle { get; }
        Zalrafen.Kernel.Sys.DesignerSceneUser DesignerSceneUser { get; }
        System.Drawing.Image GetIcon(Zalrafen.Kernel.CModel.IVComponent component);
        /// <summary>
        /// Takes the old and the new object so that design-time data can be carried over to the
        /// clone.
        /// </summary>
        void CloneDT(object oldObject, object newObject);
        System.Drawing.Image GetIcon(string resName);
        /// <summary>
        /// Flash takes the concrete component type, while GetIcon takes the interface.
        /// </summary>
        void Flash(Zalrafen.Kernel.CModel.VComponent vComponent);
        void JumpBookmark(object sender, string bmName, bool setFocus);
        System.ComponentModel.ISynchronizeInvoke SyncObject { get; }
        /// <summary>
        /// Finds the free-flight layer root.
        /// </summary>
        Zalrafen.Kernel.Layers.Layer3DRoot FindFreeFlightLayerRoot();
        /// <summary>
        /// Copies the design tag from the old node onto the new root.
        /// </summary>
        void CopyDesignTag(Zalrafen.Kernel.CModel.IVComponent oldNode, Zalrafen.Kernel.CModel.IVComponent newRoot);
        Zalrafen.Kernel.CModel.VLinkable RenderPoint { get; }
        Zalrafen.Kernel.Layers.BaseLayer RenderPointLayer { get; }
        /// <summary>
        /// Returns null when there is no selection box to compute, so check HasValue.
        /// </summary>
        SlimDX.BoundingBox? CalculateAABBOfSelection();
        int GetDocumentIndex();
        void KillAnimationEditor(Zalrafen.Kernel.Animation.Animation anim);
        /// <summary>
        /// Refreshes the licence details shown in the editor.
        /// </summary>
        void UpdateLicDetails();
        /// <summary>
        /// Tells whether method calls and event firings are being recorded for the monitor.
        /// </summary>
        bool Monitor { get; }
    }

    /// <summary>
    /// Adds entries to existing help information.
    /// </summary>
    public interface IHelpExtender
    {
        /// <summary>
        /// Receives either a Type or an instance in the same parameter, so implementations must
        /// handle both.
        /// </summary>
        void ExtendHelp(HelpInfo helpInfo, object type_or_instance);
    }

    /// <summary>
    /// Filters the help information in place.
    /// </summary>
    public interface IHelpFilter
    {
        void Filter(HelpInfo helpInfo);
    }

    /// <summary>
    /// Returns the help information for a point in a child control.
    /// </summary>
    public interface IHelpProvider
    {
        /// <summary>
        /// The coordinates locate the point within the child control being asked about.
        /// </summary>
        HelpInfo GetHelpInfo(System.Windows.Forms.Control child, int x, int y);
    }

    /// <summary>
    /// Device lookup for MIDI output.
    /// </summary>
    public interface IMidiOut_Set
    {
#region GetDeviceID(int DeviceOrdinal) [int GetDeviceID(Int32 DeviceOrdinal) {}]
        /// <summary>
        /// Maps an ordinal position among the devices to a device ID.
        /// </summary>
        Int32 GetDeviceID(Int32 DeviceOrdinal);
#		endregion	
	
    }
    
    /// <summary>
    /// Device lookup for MIDI input.
    /// </summary>
    public interface IMidiIn_Set
    {
#region GetDeviceID(int DeviceOrdinal) [int GetDeviceID(Int32 DeviceOrdinal) {}]
        /// <summary>
        /// Maps an ordinal position among the input devices to a device ID.
        /// </summary>
        Int32 GetDeviceID(Int32 DeviceOrdinal);
#		endregion	
	
    }

    /// <summary>
    /// This interface is responsible for storing additional data on managed objects.
    /// (e.g. the editors)
    /// </summary>
    public interface IAppReference
    {
        /// <summary>
        /// The application reference, which is responsible for accessing that application's data.
        /// </summary>
        object AppReference { get; set; }
    }

    /// <summary>
    /// The bits are shifted one by one, so each stays distinct.
    /// </summary>
    [Flags]
    public enum SignSceneWhen
    {
        None                =0,
        Saved               =1 << 0,
        StoredInRepository  =1 << 1,
        ExportedToVPR       =1 << 2,
        ExportedToVZA       =1 << 3,
        All                 =Saved|StoredInRepository|ExportedToVPR|ExportedToVZA,

        /// <summary>
        /// Only the two export cases are in this set, so a test against it is false for Saved and
        /// StoredInRepository. This member is a combination, not a choice of its own, so don't list
        /// it beside the single flags.
        /// </summary>
        _AskAllowed         =SignSceneWhen.ExportedToVPR| SignSceneWhen.ExportedToVZA,
    }

    /// <summary>
    /// Defines the level of importance of a log message. So, the applied level in the filter from which on a message should be excepted to be shown.
    /// Given the following example:
    /// 
    /// Filter level: Info
    /// message level: None  does not matter
    /// message level: fatal shown
    /// message level: error shown
    /// message level: Warning shown
    /// message level: Info shown
    /// message level: Debug not shown
    /// 
    /// </summary>
    [Serializable]
    public enum VLevel
    {
        /// <summary>The minimum level, filter level can be set to none, will not show all messages.</summary>
        None        = 0,
        /// <summary>Highest log level, can cause a system crash.</summary>
        Fatal       = 10,
        /// <summary>Very important log messages, might not effect the system to run.</summary>
        Error       = 20,
        /// <summary>Log message with recommendation, should be checked for better performance or stability.</summary>
        Warning     = 30,
        /// <summary>Information log messages such as start values etc.</summary>
        Info        = 40,
        /// <summary>More information than Info, less than Debug (the Designer's level).</summary>
        INFO2       = 45,
        /// <summary>Detailed log information for debugging porposes.</summary>
        Debug       = 50,
        /// <summary>Logging of ffmpeg log informations. Only for debugging porpose! Will slow down the application.</summary>     
        DebugFFmpeg = 60
    }

    /// <summary>
    /// Identifies the log source to navigate to by its Guid.
    /// </summary>
    public delegate void LogViewNavigateEventHandler(object sender, Guid source);

    public enum YesNo 
    {
        /// <summary>
        /// Inherit is first, so default(YesNo) inherits rather than choosing Yes or No.
        /// </summary>
        [InheritValue]
        Inherit,
        Yes,
        No
    }

    /// <summary>
    /// Never is first, so it is the default.
    /// </summary>
    public enum VPopup
    {
      Never,
      DesignOnly,
      Always,
      /// <summary>
      /// Shown when the message's level is shown at all, in design and at play-out alike.
      /// </summary>
      Normal,
      /// <summary>
      /// Like Normal, for a message that is to pop up once only.
      /// </summary>
      Once,
      /// <summary>
      /// Another name of Never.
      /// </summary>
      No = Never,
      // The names the Designer's repository, file and config code use.
      NoPopup = Never,
      Message = Normal,
      Show = Normal,
      Warning = Normal,
      Dialog = Always,
      _Critical = Always,
      OnceSession = Once,
      // The names the Designer's main form, play-out and scene documents use.
      Yes = Always,
      All = Always,
      ErrorBox = Always,
      Mild = Normal,
      Toast = Normal,
      ToastError = Normal,
      NotSet = Never,
      Popup = Always,
      // The names the Designer's property, stage and binding editors use.
      Log = Never,
      Balloon = Normal,
      Tabbed = Normal,
      REPORT = Always,
      ShowAlways = Always,
      Dlg = Always,
      None = Never,
    }

    /// <summary>
    /// Defines where a setting should be available
    /// </summary>
    [Flags]
    public enum MigrationData
    {
        /// <summary>
        /// All is 63, the union of the six single flags, and must be extended if another flag is
        /// added.
        /// </summary>
        None = 0,
        Values = 1,
        BindingsIn = 2,
        BindingsOut = 4,
        Expressions = 8,
        Exposings = 16,
        WithOutputs = 32,
        All = Values | BindingsIn | BindingsOut | Expressions | Exposings | WithOutputs
    }

    /// <summary>
    /// Read-side access to the members offered for value selection.
    /// </summary>
    public interface IValueSelectionObject
    {
        /// <summary>
        /// The site of the object whose members are offered for value selection.
        /// </summary>
        Zalrafen.Kernel.CModel.VSite Site { get; }

        bool TryGetMember(string name, out Zalrafen.Kernel.CModel.IMember member);
        /// <summary>
        /// Items and metadata are both produced with the serializer context passed in.
        /// </summary>
        IEnumerable<IValueSelectionItem> GetItems(JsonSerializerContext context);
        IEnumerable<KeyValuePair<string,object>> GetMetaData(JsonSerializerContext context);
    }

    /// <summary>
    /// Kept separate from the read interface, so an object can be read-only.
    /// </summary>
    public interface IValueSelectionObjectWritable
    {
        /// <summary>
        /// Returns the member that was written through the out parameter, together with whether the
        /// write succeeded.
        /// </summary>
        bool SetValue(string name, object value, string srcNS, out Zalrafen.Kernel.CModel.IMember member);
    }

    /// <summary>
    /// Numbering starts at 1, so 0 is not a valid type.
    /// </summary>
    internal enum ValueSelectionObjectType
    {
        Members = 1,
        Node = 2,
        PropertyGroup = 3
    }

    /// <summary>
    /// Represents one item of a value selection.
    /// </summary>
    public interface IValueSelectionItem
    {
        /// <summary>
        /// Each item yields a single name and value pair for serialization.
        /// </summary>
        bool Get(JsonSerializerContext context, out string name, out object value);
    }
}

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Generic work delegate: it receives the worker used to report progress and check for
    /// cancellation, and it returns the result.
    /// </summary>
    public delegate Result ProgressWorkerHandler<Result,Arg>(IProgressWorker progress, Arg argument);

    /// <summary>
    /// Defined the type of the progress parameter. (<see cref="Absolute"/> or <see cref="Percentage"/>)
    /// </summary>
    public enum ProgressType
    {
        /// <summary>The progress parameter represents arbitrary units, indeterminated</summary>
        Absolute = 0,
        /// <summary>The progress parameter is the actual current progress percentage between 0...100</summary>
        Percentage = 1,
    }

    /// <summary>
    /// Handed to the work delegate for reporting progress and cancellation.
    /// </summary>
    public interface IProgressWorker
    {
        /// <summary>
        /// Long work should poll this flag and stop once it turns true.
        /// </summary>
        bool CancellationPending { get; }

        /// <summary>
        /// Three overloads let a caller report a percentage, a detail object, or both.
        /// </summary>
        void ReportProgress(int percentProgress, object detail);
        void ReportProgress(int percentProgress);
        void ReportProgress(object detail);

        /// <summary>
        /// Sets the footer text shown with the progress.
        /// </summary>
        void SetFooter(string footerText);
    }

    /// <summary>
    /// Carries the progress item together with a status message.
    /// </summary>
    public delegate void GlobalProgressEventHandler(ProgressItem progress, string message);

    /// <summary>
    /// Shows progress items and can be nested.
    /// </summary>
    public interface IProgressVisualisation
    {
        /// <summary>
        /// Done is the end signal for a progress item, separate from the progress updates.
        /// </summary>
        void Progress(ProgressItem progress, string message);
        void Done(ProgressItem progress);
        /// <summary>
        /// Tells whether the user cancelled the work shown here.
        /// </summary>
        bool Cancelled { get; }
        /// <summary>
        /// Creates a nested visualisation for a sub-task under this one.
        /// </summary>
        IProgressVisualisation CreateSubVisualisation();
    }

    /// <summary>
    /// Controls an animation built from states and connections.
    /// </summary>
    public interface IScriptedAnimation
    {
        #region IsConnected [bool IsConnected { }]
        /// <summary>
        /// Tells whether the animation is connected; check this before sending data.
        /// </summary>
        bool IsConnected { get; }
        #endregion
        #region CreateData(string state) [Remoting4.Templates.TemplateData CreateData(string state) { }]
        Remoting4.Templates.TemplateData CreateData(string state);
        #endregion
        #region CreateData() [Remoting4.Templates.TemplateData CreateData() { }]
        /// <summary>
        /// With the default state of 0, CreateData() calls this overload, not the string one.
        /// </summary>
        Remoting4.Templates.TemplateData CreateData(int state = 0);
        #endregion

        #region SetData [bool SetData(Remoting4.Templates.TemplateData data) { }]
        /// <summary>
        /// Returns whether the data was applied.
        /// </summary>
        bool SetData(Remoting4.Templates.TemplateData data);
        #endregion
        #region Jump [bool Jump(string state, Remoting4.Templates.TemplateData data=null) { } ]
        /// <summary>
        /// Jump(null) with a literal null cannot be resolved between the string and int overloads,
        /// so pass a typed state.
        /// </summary>
        bool Jump(string state, Remoting4.Templates.TemplateData data=null);
        #endregion
        #region Jump() [bool Jump(int state,Remoting4.Templates.TemplateData data=null) { }]
        bool Jump(int state, Remoting4.Templates.TemplateData data=null);
        #endregion

        #region Play() [bool Play(string connection, double? duration=null, Remoting4.Templates.TemplateData data=null) { }]
        /// <summary>
        /// A null duration leaves the length of the play to the implementation, and data is
        /// optional.
        /// </summary>
        bool Play(string connection, double? duration=null, Remoting4.Templates.TemplateData data=null);
        #endregion 
        #region Play() [bool Play(int connection, double? duration=null, Remoting4.Templates.TemplateData data=null) { }]
        bool Play(int connection, double? duration=null, Remoting4.Templates.TemplateData data=null);
        #endregion 

        #region GetStatus() [bool GetStatus(out int connection, out int state) { }]
        /// <summary>
        /// Returns both the current connection and the current state through out parameters. The
        /// bool tells whether they are valid.
        /// </summary>
        bool GetStatus(out int connection, out int state);
        #endregion

        #region States [IEnumerable<AnimationState> States { }]
        /// <summary>
        /// The states and the connections together describe the animation's state graph.
        /// </summary>
        IEnumerable<AnimationState> States { get; }
        #endregion
        #region Connections [IEnumerable<AnimationConnection> Connections {}]
        IEnumerable<AnimationConnection> Connections { get; }
        #endregion
    }
}

namespace Zalrafen.Kernel.Animation
{
    /// <summary>
    /// Defines how a KeyFrame value becomes held. (Left, Right, Both, None)
    /// </summary>
    [Flags]
    public enum AKFValueDirection
    {
        /// <summary>
        /// Nothing is held
        /// </summary>
        None    = 0,
        /// <summary>
        /// Hold at the beginning
        /// </summary>
        Left    = 1,
        /// <summary>
        /// Hold at the ending
        /// </summary>
        Right   = 2,
        /// <summary>
        /// Hold at beginning and ending
        /// </summary>
        Both    = 3
    }
    
    /// <summary>
    /// Represents methods, which are responsible for handling and catching animation events
    /// </summary>
    /// <param name="animation">Represents the animtion, which is currenty running.</param>
    public delegate void AnimationMonitorEventHandler(IAnimation animation, AnimationMonitorEventArgs am);

    /// <summary>
    /// Represents an enumeralisation which contains all types of Animationplayback possibilities
    /// </summary>
    public enum AnimateMode
    {
        /// <summary>
        /// Plays the animation
        /// </summary>
        Play,

        /// <summary>
        /// Sets the animation to the stated position
        /// </summary>
        Jump,

        /// <summary>
        /// Sets the animation to the stated position scratching
        /// </summary>
        Scratch,

        /// <summary>
        /// Stops scratching the animation
        /// </summary>
        ScratchOff
    }

    /// <summary>
    /// Defines the type how a <see cref="IAnimation"/> instance was created.
    /// </summary>
    /// <seealso cref="IAnimation.AnimationType"/>
    public enum AnimationType
    {
        /// <summary>
        /// Unspecified (probably an error) type, do not use
        /// </summary>
        Unknown=0,

        /// <summary>
        /// The animation was created with AnimationCreator.GetSimpleAnimation()
        /// </summary>
        Simple=10,

        /// <summary>
        /// The animation was created with AnimationCreator.GetSimpleMultiSliceAnimation()
        /// </summary>
        SimpleMultiSlice=20,


        /// <summary>
        /// This member sits between SimpleMultiSlice (20) and LinearLogic (110) and is hidden from
        /// editor completion. Keep the value 100 reserved.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        _State_Engine_ = 100,

        /// <summary>
        /// The animation was created with AnimationCreator.GetLinearLogicAnimation(). This
        /// is the saved animation version of the state engine.
        /// </summary>
        LinearLogic = 110,

        /// <summary>
        /// The animation was created with AnimationCreator.GetComplexLogicAnimation. This
        /// is the complex logic state engine.
        /// </summary>
        ComplexLogic = 120,

        /// <summary>
        /// A complex logic animation with more than one slice.
        /// </summary>
        ComplexLogicMultiSlice = 130,
    }

    /// <summary>
    /// scrubConnection is the connection that the scrub moves along, used together with mode and
    /// position.
    /// </summary>
    public delegate void AnimateEventHandler(object sender, double position, AnimateMode mode, StateConnection scrubConnection);


    /// <summary>
    /// Represents an Enumeralisation which contains all avaiable types of keyframes
    /// </summary>
    public enum CKF_Type
    {
        /// <summary>
        /// KeyFrame (Position) has no Animation running
        /// </summary>
        Empty = 0,

        /// <summary>
        /// KeyFrame (Position) is in between a State
        /// </summary>
        State,

        /// <summary>
        /// KeyFrame (Position) is in between a Connection / Transition
        /// </summary>
        Connection,

        /// <summary>
        /// KeyFrame holds raw data instead of a state or connection
        /// </summary>
        RawData,
    }

    ///<summary>
    ///This enumeraliztion type is intented to specify the function
    ///of the AnimationController.
    ///</summary>
    public enum AnimationControllerType
    {
        ///<summary>
        ///Represents a TimeLine Animation.
        ///</summary>
        TimeLine,
        ///<summary>
        ///Represents a Logic Embedded Animation.
        ///</summary>
        Embedded,
        ///<summary>
        ///Represents a Logic Routing Animation.
        ///</summary>
        Routing
    }

    /// <summary>
    /// Represents an an enumeralisation which contains all supported types of animation functions
    /// </summary>
    public enum AnimationFunction
    {
        /// <summary>
        /// represents a normal animation
        /// </summary>
        Normal,

        /// <summary>
        /// This Value indicates the first bit to be set if the animtion resides in scene data
        /// </summary>
        SceneData,

        /// <summary>
        /// This value indicates the second bit to be set if the animation resides in probject data
        /// </summary>
        ProjectData,

        /// <summary>
        /// this value sets both the first and second bit and indicates a main animation
        /// </summary>
        MainAnimation
    }

    /// <summary>
    /// The parameter is an untyped payload that the sender chooses.
    /// </summary>
    public delegate void AnimationChangedEventHandler(object sender, object parameter);

    /// <summary>
    /// Represents the characteristics of an channel which is associated with an animation 
    /// ChannelStyle [May be Spline, Boolen, Object, CallBack]
    /// </summary>
    public enum ChannelStyle 
    {
        /// <summary>
        /// Specifies a Spline type channel
        /// </summary>
        Spline,

        /// <summary>
        /// Specifies a Boolen type channel
        /// </summary>
        Boolean,

        /// <summary>
        /// Specifies any abstract objects (Strings, pictures, movies etc.)
        /// </summary>
        Object,
        
        /// <summary>
        /// This channel is an animation connection with child channels.
        /// </summary>
        Animation,

        /// <summary>
        /// This Channel represents an event.
        /// </summary>
        Event,

        /// <summary>
        /// This is a animation graph controller.
        /// </summary>
        GraphController,

        /// <summary>
        /// Specifies any abstract data objects (Strings, pictures, movies, texture control etc.)
        /// </summary>
        Data,

        /// <summary>
        /// Specifies a callback channel type, where every action object is a callback,
        /// stored in the rendering properties.
        /// </summary>
        Callback,
    }

    /// <summary>
    /// Describes the functionality of a ValueSelection (only marked values)
    /// update flow: once applied / refreshes (as long as the condition is true).
    /// </summary>
    [Flags]
    public enum ConnectionCondition
    {
        /// <summary>
        /// The connection is always True
        /// </summary>
        [GroupFlags(0xF, true, DisplayName = "Always")] Always = 0,
        /// <summary>
        /// The connection is always False
        /// </summary>
        [GroupFlags(0xF, true, DisplayName = "Never")] Never = 1,
        /// <summary>
        /// The state of the connection is defined trough other animation connections, where
        /// they are the target. So the connection is forewarned to be true until the target is
        /// entered and the connection has to switch
        /// </summary>
        [GroupFlags(0xF, true, DisplayName = "Targeted")] Targeted = 2,
        /// <summary>
        /// The connection is enabled until processing time is left by the current run tick
        /// </summary>
        [GroupFlags(0xF, true, DisplayName = "Idle")] Idle = 3,
        /// <summary>
        /// Connection is enabled either with a target connection waiting for this one,
        /// or with processing time is spare. "Idle" is the only one influential.
        /// </summary>
        [GroupFlags(0xF, true, DisplayName = "Targeted or Idle")] TargetedOrIdle = 4,

        /// <summary>
        /// This is a mask containing the mutual exclusive part.
        /// </summary>
        [System.ComponentModel.Browsable(false)] _MASK = 0xF,

        /// <summary>
        /// Allow the connection to change direction if a new state is targeted,
        /// for example if the stet we are moving over is left, while the animation
        /// is returning back to it.
        /// </summary>
        [GroupFlags(0xF0, false, DisplayName = "Allow to turn around")] AllowTurnAround = 0x10,
    }

    /// <summary>
    /// Represents an Enumeralisation which contains all supported graph types
    /// </summary>
    public enum GraphType
    {
        /// <summary>
        /// represents No Graph, should i.e. be used for flow channels
        /// </summary>
        None,

        /// <summary>
        /// represents a Graph holding sound animations
        /// </summary>
        Audio,

        /// <summary>
        /// represents a Graph holding movie animations
        /// </summary>
        Movie,

        /// <summary>
        /// represents a Graph holding live video animations
        /// </summary>
        LiveVideo
    }

    /// <summary>
    /// Returns whether the given name object is selected.
    /// </summary>
    public delegate bool CheckNameSelectedHandler(INameObject nameObject);

    /// <summary>
    /// Compares whether one treeNode is selected and the animation associated with is the right one
    /// </summary>
    /// <param name="treeNode">represents the treenode, wich should be compared</param>
    /// <param name="animation">represents the animation it must be selected in</param>
    public delegate bool CheckTreeNodeSelectedHandler(ChannelTreeNode treeNode, Animation animation);

    /// <summary>
    /// Represents methods, which are responsible for handling and catching changes within a series of keyframes
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="de">Contains the number of milliseconds the animation would need to run from the first to the last keyframes</param>
    public delegate void DurationEventHandler(object sender, DurationEventArgs de);

    /// <summary>
    /// Passes the channel that changed along with the sender.
    /// </summary>
    public delegate void ChannelEventHandler(object sender, ChannelBase channel);
}
