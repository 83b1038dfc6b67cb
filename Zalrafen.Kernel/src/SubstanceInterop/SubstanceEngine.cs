/*
 * Wraps a native engine library, loaded from the DLL named by libraryPathD3D11, in managed types.
 * Enums and explicitly laid-out structs mirror the native data, private P/Invoke declarations bind
 * its exported functions, and the Context and Handle classes each own one native pointer. A
 * Context is created first from a Device, and each Handle is then created from a Context's
 * pointer, a caller-supplied data buffer and a HardResources block. Both classes keep a static
 * ConcurrentDictionary from native pointer to wrapper: the Context's registered callbacks use
 * Handle's map to find the listeners to invoke, and GetParentContext uses Context's map to go back
 * the other way. Wrappers that get a uint result turn any nonzero value into a SubstanceException,
 * and out-values come back through temporary unmanaged buffers that are freed before that check.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security;

namespace SubstanceInterop {
    public static class SubstanceEngine {
        //////////////////////////////////////////////////////////////////////////
        // Error Code
        //////////////////////////////////////////////////////////////////////////
        public enum ErrorCodes {
            /// <summary>
            /// Zero means success. Each wrapper compares its native uint result with Error_None
            /// cast to uint and raises a SubstanceException with the raw code for anything else.
            /// Values run from 0 to 35 with no two members sharing a value.
            /// </summary>
            Error_None = 0,
            Error_IndexOutOfBounds = 1,
            Error_InvalidData = 2,
            Error_PlatformMismatch = 3,
            Error_VersionNotSupported = 4,
            Error_BadEndian = 5,
            Error_BadDataAlignment = 6,
            Error_InvalidContext = 7,
            Error_NotEnoughMemory = 8,
            Error_InvalidHandle = 9,
            Error_ProcessStillRunning = 10,
            Error_NoProcessRunning = 11,
            Error_TypeMismatch = 12,
            Error_InvalidDevice = 13,
            Error_NYI = 14,
            Error_CannotCreateMore = 15,
            Error_InvalidParams = 16,
            Error_InternalError = 17,
            Error_NotComputed = 18,
            Error_PlatformDeviceInitFailed = 19,
            Error_EmptyRenderList = 20,
            Error_BadThreadUsed = 21,
            Error_EmptyOutputsList = 22,
            Error_OutputIdNotFound = 23,
            Error_ReadOnlyContext = 24,
            Error_InputNoImage = 25,
            Error_InvalidInput = 26,
            Error_DeviceLost = 27,
            Error_InvalidCacheMapping = 28,
            Error_NoCacheMappingDiff = 29,
            Error_APIVersionMismatch = 30,
            Error_APIPlatformMismatch = 31,
            Error_BadEvaluationBackend = 32,
            Error_BadEvaluationPlatform = 33,
            Error_FontParsingError = 34,
            Error_InvalidSRGBFormat = 35
        };

        //////////////////////////////////////////////////////////////////////////
        // Texture Information
        //////////////////////////////////////////////////////////////////////////

        public enum PixelFormat {
            // (NOTE : Deprecated enum)
            PF_RAW = 0,
            /// <summary>
            /// This enum is full of aliases: PF_RAW, PF_RGBA and PF_8I are all 0. Enum.ToString or
            /// GetName on a shared value may return any of its names, so compare values, never
            /// names. The low five bits (PF_MASK, 31) hold the format code, bit 5 is PF_sRGB and
            /// bit 6 is PF_FP. For example, PF_BC3 | PF_sRGB is 17 | 32 = 49.
            /// </summary>
            PF_RGBA = 0, // 8 bits per channel, RGBA order, linear color space
            PF_8I = 0, // 8 bits per channel, ARGB order, linear color space

            // (NOTE : Deprecated enum)
            PF_BC = (1 << 0),
            /// <summary>
            /// PF_BC, PF_BC1, PF_DXT and PF_DXT1 are all 1. PF_DXT2 is 1 | 4 = 5.
            /// </summary>
            PF_BC1 = (1 << 0),
            PF_DXT = (1 << 0),
            PF_DXT1 = (1 << 0),

            // (NOTE : Deprecated enum)
            PF_Misc = (1 << 1),
            PF_JPEG = (1 << 1),

            // (NOTE : Deprecated enum)
            PF_PVRTC = (1 << 1 | 1 << 0),
            PF_ETC = (1 << 1 | 1 << 0),

            // Mask Data RAW Format
            PF_MASK_RAWFormat = (1 << 1 | 1 << 0),

            // Mask Data RAW Format extension
            PF_PVRTC2 = (1 << 1 | 1 << 0),

            /// <summary>
            /// Bit 2 alone (4). Combined with bits 0 and 1 it gives PF_PVRTC4 = 7.
            /// </summary>
            PF_RGBx = (1 << 2),

            // (NOTE : Deprecated enum) 
            PF_DXT2 = (1 << 0 | 1 << 2),

            // Mask Data RAW Format extension
            PF_PVRTC4 = (1 << 2 | 1 << 1 | 1 << 0),

            /// <summary>
            /// Bit 3 alone (8). PF_BC2 and PF_DXT3 add bit 0 to give 9, and PF_ETC1 adds bits 0 and
            /// 1 to give 11.
            /// </summary>
            PF_RGB = (1 << 3),

            PF_BC2 = (1 << 3 | 1 << 0),
            PF_DXT3 = (1 << 3 | 1 << 0),

            PF_ETC1 = (1 << 3 | 1 << 1 | 1 << 0),

            /// <summary>
            /// PF_L and PF_MASK_RAWChannels are both 12 (8 | 4), and PF_DXT4 is 13.
            /// </summary>
            PF_L = (1 << 2 | 1 << 3), // monochrome (Luminance)
            PF_MASK_RAWChannels = (1 << 3 | 1 << 2), // Mask Data RAW Channels

            PF_DXT4 = (1 << 3 | 1 << 2 | 1 << 0),

            /// <summary>
            /// Bit 4 (16) is shared by PF_16b and PF_16I. It also appears inside PF_BC3 (17),
            /// PF_BC5 (21), PF_BC4 (24) and PF_16F (80).
            /// </summary>
            PF_16b = (1 << 4), // 16 bits per channel (PF_RGBA, 32F_ (PF_L)
            PF_16I = (1 << 4), // 16 bits per channel (PF_RGBA, 32F_ (PF_L)

            PF_BC3 = (1 << 4 | 1 << 0),
            PF_DXT5 = (1 << 4 | 1 << 0),

            /// <summary>
            /// PF_BC5 and PF_DXTn are both 16 | 4 | 1 = 21.
            /// </summary>
            PF_BC5 = (1 << 4 | 1 << 2 | 1 << 0),
            PF_DXTn = (1 << 4 | 1 << 2 | 1 << 0), // (NOTE : Deprecated enum)

            /// <summary>
            /// PF_BC4 is 16 | 8 = 24, the largest value that fits under PF_MASK without the sRGB or
            /// float bits.
            /// </summary>
            PF_BC4 = (1 << 4 | 1 << 3),

            /// <summary>
            /// Bit 5 (32) lies outside PF_MASK, so it can be ORed onto any format code and stripped
            /// again with PF_MASK.
            /// </summary>
            PF_sRGB = (1 << 5), //  - On in base color for sRGB mask, Off, for linear mask (all channels)

            /// <summary>
            /// Bit 6 (64) is shared by PF_FP and PF_32F. It lies outside PF_MASK, like PF_sRGB.
            /// </summary>
            PF_FP = (1 << 6), // 32-bit floating point
            PF_32F = (1 << 6), // 32-bit floating point

            /// <summary>
            /// PF_16F (80) sets both the 16-bit bit and the float bit. PF_MASK_RAWPrecision has the
            /// same value, so ANDing a format with it yields 0, 16, 64 or 80.
            /// </summary>
            PF_16F = (1 << 4 | 1 << 6), // 16-bit floating point
            PF_MASK_RAWPrecision = (1 << 4 | 1 << 6), // Mask RAW Precision float/int and 16/32 bits.

            /// <summary>
            /// PF_MASK is 31 and keeps only the format code. (PF_BC1 | PF_sRGB) &amp; PF_MASK = 33
            /// &amp; 31 = 1, but PF_16F &amp; PF_MASK = 80 &amp; 31 = 16, which equals PF_16b, so
            /// the float bit must be tested separately.
            /// </summary>
            PF_MASK = (1 << 4 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0)
        };

        /// <summary>
        /// Each value packs four 2-bit fields at shifts 0, 2, 4 and 6, each holding 0 to 3.
        /// ChanOrder_NC is 0, and all values fit in the byte field Texture.channelsOrder.
        /// </summary>
        public enum ChannelsOrder {
            // Channels order
            ChanOrder_NC = (0 << 0 | 0 << 2 | 0 << 4 | 0 << 6), // Not conform, no specific order. Can be used for example with image without alpha or for textures generated in compression
            /// <summary>
            /// ABGR is 3 + 2·4 + 1·16 + 0·64 = 27, and ARGB is 3 + 0·4 + 1·16 + 2·64 = 147.
            /// </summary>
            ChanOrder_ABGR = (3 << 0 | 2 << 2 | 1 << 4 | 0 << 6),
            ChanOrder_ARGB = (3 << 0 | 0 << 2 | 1 << 4 | 2 << 6),
            ChanOrder_BGRA = (2 << 0 | 1 << 2 | 0 << 4 | 3 << 6),
            /// <summary>
            /// BGRA is 2 + 1·4 + 0·16 + 3·64 = 198, and RGBA is 0 + 1·4 + 2·16 + 3·64 = 228, the
            /// largest member.
            /// </summary>
            ChanOrder_RGBA = (0 << 0 | 1 << 2 | 2 << 4 | 3 << 6)
        };

        //////////////////////////////////////////////////////////////////////////
        // API Texture Structure
        //////////////////////////////////////////////////////////////////////////

        [StructLayout(LayoutKind.Explicit)]
        public struct Texture {
            /// <summary>
            /// The offsets assume an 8-byte IntPtr: buffer fills bytes 0 to 7 and the dimensions
            /// start at 8. The last field ends at byte 15, so Marshal.SizeOf pads the struct to 16
            /// to match the pointer's alignment. TextureInput places its next field at offset 16
            /// for that reason.
            /// </summary>
            [FieldOffset(0)]
            public IntPtr buffer;

            /// <summary>
            /// Width and height are ushort here, which caps each side at 65535. OutputDesc and
            /// TextureInput carry their own uint sizes separately.
            /// </summary>
            [FieldOffset(8)]
            public ushort level0Width;
            [FieldOffset(10)]
            public ushort level0Height;
            /// <summary>
            /// pixelFormat and channelsOrder store PixelFormat and ChannelsOrder values narrowed to
            /// a byte. The largest values are 80 and 228, so the cast loses nothing.
            /// </summary>
            [FieldOffset(12)]
            public byte pixelFormat;
            [FieldOffset(13)]
            public byte channelsOrder;
            /// <summary>
            /// mipmapCount is one byte, so counts above 255 cannot be stored.
            /// </summary>
            [FieldOffset(14)]
            public byte mipmapCount;
        }

        //////////////////////////////////////////////////////////////////////////
        // API Engine
        //////////////////////////////////////////////////////////////////////////

        //! @brief Enumeration of engine design implementations
        public enum EngineIDEnum {
            /// <summary>
            /// EngineID_INVALID and EngineID_BLEND share 0, the xb1d3d11/d3d11xb1 pair shares 13,
            /// and xb1avx/xb1 share 28. A name lookup on any of these values may return either
            /// alias.
            /// </summary>
            EngineID_INVALID = 0,
            EngineID_BLEND = 0,

            /// <summary>
            /// The numbering has gaps (7, 11, 12, 13, 14, 16, 19, 27 to 30). Values are passed to
            /// the native side as raw 4-byte ints, so members must keep these exact numbers.
            /// </summary>
            EngineID_d3d10pc = 7,

            EngineID_d3d11pc = 11,
            EngineID_ogl3 = 12,

            EngineID_xb1d3d11 = 13,
            EngineID_d3d11xb1 = 13,

            EngineID_ps4gnm = 14, // ps4

            EngineID_stdc = 16,

            EngineID_sse2 = 19,

            EngineID_neon = 27,

            EngineID_xb1avx = 28,
            EngineID_xb1 = 28,

            EngineID_ps4avx = 29,

            EngineID_xb1d3d12 = 30,
        };

        //////////////////////////////////////////////////////////////////////////
        // API Context
        //////////////////////////////////////////////////////////////////////////

        [StructLayout(LayoutKind.Explicit)]
        public struct Device {
            /// <summary>
            /// Device is passed by reference (in) to substanceContextInitImpl, so native code reads
            /// these 8 bytes in place.
            /// </summary>
            [FieldOffset(0)]
            public int dummy_;

            /// <summary>
            /// gpuIndex follows the 4-byte dummy_ directly at offset 4, giving an 8-byte struct
            /// with no padding.
            /// </summary>
            [FieldOffset(4)]
            public uint gpuIndex;
        }

        public enum ProfileEvent {
            ProfileEvent_ComputeBegin = 0,
            ProfileEvent_ComputeEnd = 1
        };

        /// <summary>
        /// Although this enum is marked [Flags], MallocEx_MemTypeSystem is 0, so HasFlag reports it
        /// as set on every value. Detect it as the absence of bits 16 and 32 instead.
        /// </summary>
        [Flags]
        public enum MallocExFlag {
            MallocEx_MemTypeSystem = 0,
            MallocEx_MemTypeWC = 16,
            MallocEx_MemTypeWB = 32
        };

        /// <summary>
        /// CacheEvictFlag uses the distinct single bits 1, 2 and 4, so any combination has a unique
        /// value.
        /// </summary>
        [Flags]
        public enum CacheEvictFlag {
            CacheEvict_Evict = 1,
            CacheEvict_Fetch = 2,
            CacheEvict_Remove = 4
        };

        //////////////////////////////////////////////////////////////////////////
        // API Callbacks
        //////////////////////////////////////////////////////////////////////////

        public enum CallbackEnum {
            /// <summary>
            /// Only the first member has an explicit value; the rest count up from it. That makes
            /// Callback_MallocEx 1 and Callback_ProfileEvent 12. Inserting or reordering members
            /// shifts every later number passed to substanceContextSetCallback.
            /// </summary>
            Callback_Progress = 0,
            Callback_MallocEx,
            Callback_OutputCompleted,
            Callback_OutOfMemory,
            Callback_JobCompleted,
            Callback_Malloc,
            Callback_Free,
            Callback_FreeEx,
            Callback_InPlaceOutput,
            Callback_InputImageLock,
            Callback_InputImageUnlock,
            Callback_CacheEvict,
            Callback_ProfileEvent
        };

        //! @brief Callback for progress notification
        //!
        //! @param handle context on which the process is executed
        //! @param progress actual progress of the execution
        //! @param progressMax maximum progress that will have to be done with current execution
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackProgress(
            IntPtr handle,
            uint progress,
            uint progressMax);

        /// <summary>
        /// Every callback delegate is declared Cdecl. Marshal.GetFunctionPointerForDelegate then
        /// yields a thunk with the same C calling convention the imports use.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr CallbackMallocEx(
            uint flags,
            ulong bytesCount,
            ulong alignment);

        /// <summary>
        /// Context routes this callback to the Handle registered under handle, passing outputIndex
        /// and jobUserData in that order to its OutputCompleted.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackOutputCompleted(
            IntPtr handle,
            uint outputIndex,
            ulong jobUserData);

        //! @brief Callback for out of memory notification
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackOutOfMemory(
            IntPtr handle,
            int memoryType);

        //! @brief Notification Callback for completed process
        //!
        //! @param handle context on which the process was executed
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackJobCompleted(
            IntPtr handle,
            ulong jobUserData);

        /// <summary>
        /// Context.SetupCallbacks registers neither CallbackMalloc nor CallbackMallocEx. To use
        /// one, wrap a delegate, keep it referenced, and pass its function pointer through
        /// Context.SetCallback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr CallbackMalloc(
            ulong bytesCount,
            ulong alignment);

        /// <summary>
        /// CallbackFree is not registered by SetupCallbacks either. It receives only the buffer
        /// pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackFree(
            IntPtr bufferPtr);

        /// <summary>
        /// CallbackFreeEx is the same as CallbackFree plus a leading uint flags. It is not
        /// registered by SetupCallbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackFreeEx(
            uint flags,
            IntPtr bufferPtr);

        /// <summary>
        /// Also not registered by SetupCallbacks. The IntPtr return is handed back to native code
        /// as is, and pitch arrives as a pointer-sized value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr CallbackInPlaceOutput(
            IntPtr handle,
            ulong jobUserData,
            uint outputIndex,
            uint mipmapLevel,
            IntPtr pitch,
            ulong bytesCount,
            ulong alignment);

        /// <summary>
        /// Context forwards this callback to Handle.InputImageLock without the handle argument.
        /// Both descriptor pointers are passed through unchanged, and nothing in this class reads
        /// or frees them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackInputImageLock(
            IntPtr handle,
            ulong jobUserData,
            uint inputIndex,
            IntPtr currentTextureInputDesc,
            IntPtr preferredTextureInputDesc);

        /// <summary>
        /// Context forwards this callback to Handle.InputImageUnlock with jobUserData, inputIndex
        /// and the raw textureInputDesc pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackInputImageUnlock(
            IntPtr handle,
            ulong jobUserData,
            uint inputIndex,
            IntPtr textureInputDesc);

        /// <summary>
        /// Context forwards this callback to Handle.CacheEvict in the order flags, itemUid, buffer,
        /// bytesCount. The buffer pointer is not read here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackCacheEvict(
            IntPtr handle,
            uint flags,
            uint itemUid,
            IntPtr buffer,
            ulong bytesCount);

        /// <summary>
        /// CallbackProfileEvent is not registered by SetupCallbacks. eventType arrives as a plain
        /// uint, not as ProfileEvent.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr CallbackProfileEvent(
            IntPtr handle,
            ulong jobUserData,
            uint eventType,
            uint eventData);

        //////////////////////////////////////////////////////////////////////////
        // API Handle
        //////////////////////////////////////////////////////////////////////////

        public enum StartOption {
            /// <summary>
            /// Handle.Start takes a raw uint, so these members must be cast. Ending_Stop is 0 and
            /// Ending_Waiting is bit 1 (2).
            /// </summary>
            Ending_Stop = 0,
            Ending_Waiting = (1 << 1)
        };

        /// <summary>
        /// SyncOption is passed as a 4-byte enum to Stop and SwitchHard. Sync_Asynchronous is bit 0
        /// (1), which does not overlap Ending_Waiting's bit 1.
        /// </summary>
        public enum SyncOption {
            Sync_Synchronous = 0,
            Sync_Asynchronous = (1 << 0)
        };

        /// <summary>
        /// PushOpt_HintOnly is bit 11 (2048). The value 0 means no hint flag.
        /// </summary>
        public enum PushOption {
            PushOpt_NotAHint = 0,
            PushOpt_HintOnly = (1 << 11)
        };

        /// <summary>
        /// OutOpt_OutIndex and OutOpt_CopyNeeded are both 0, and OutOpt_OutputId and
        /// OutOpt_TextureId are both 2. The other bits are 16 and 4096, and none overlaps
        /// PushOption's 2048, so one uint flags word passed to PushOutputs or GetOutputs can hold
        /// all of them.
        /// </summary>
        public enum OutputSelectionOption {
            OutOpt_OutIndex = 0, // Use Indexes in the list of outputs
            OutOpt_CopyNeeded = 0, // Copy data outputs (deprecated)
            OutOpt_OutputId = (1 << 1), // Use Output/Texture Ids from the outputs/textures lists
            OutOpt_TextureId = (1 << 1), // Synonymous of OutOpt_OutputId for compatibility purpose

            /// <summary>
            /// Bit 4 (16) here is the same value as PixelFormat.PF_16b, but the two enums are
            /// unrelated and must not be mixed.
            /// </summary>
            OutOpt_Numerical = (1 << 4), // outputIds are synonmous with indexes of an inline graph (output nodes must contain string id nums)
            OutOpt_DoNotCopy = (1 << 12) // Do not copy data outputs
        };

        //! @brief Enumeration for output state
        public enum OutputState {
            /// <summary>
            /// The implicit values are 0, 1 and 2. OutputDesc carries this as a 4-byte int at
            /// offset 16.
            /// </summary>
            OState_NotComputed,
            OState_Ready,
            OState_Grabbed
        };

        //! @brief Enumeration for input data types
        public enum IOType {
            /// <summary>
            /// Values are implicit, 0 to 10 in declaration order, so IOType_Integer2 is 8 even
            /// though IOType_Integer is 4. The number is passed straight to PushSetInput and read
            /// from InputDesc, so the order must not change.
            /// </summary>
            IOType_Float,
            IOType_Float2,
            IOType_Float3,
            IOType_Float4,
            IOType_Integer,
            IOType_Image,
            IOType_String,
            IOType_Font,
            /// <summary>
            /// IOType_Integer2, IOType_Integer3 and IOType_Integer4 come after IOType_Font, so they
            /// do not continue the numbering of IOType_Integer.
            /// </summary>
            IOType_Integer2,
            IOType_Integer3,
            IOType_Integer4
        };

        [StructLayout(LayoutKind.Explicit)]
        public struct DataDesc {
            /// <summary>
            /// The fields end at byte 10, so Marshal.SizeOf pads DataDesc to 12 bytes. GetDesc
            /// allocates exactly that much for the native call to fill.
            /// </summary>
            [FieldOffset(0)]
            public uint outputsCount; // !< Number of outputs in the output list
            [FieldOffset(4)]
            public uint inputsCount; // !< Number of inputs in the input list
            /// <summary>
            /// formatVersion (2 bytes) and platformId (1 byte) follow the two counts with no
            /// padding between them.
            /// </summary>
            [FieldOffset(8)]
            public ushort formatVersion;
            [FieldOffset(10)]
            public byte platformId;
        }            // MEMO : !!! This structure is copied as is on console, do not change it without considering platform import !!!

        //! @brief Input description
        [StructLayout(LayoutKind.Explicit)]
        public struct InputDesc {
            /// <summary>
            /// inputType is an enum, so it is marshalled as 4 bytes at offset 4. This puts the
            /// pointer field at 8, which is aligned.
            /// </summary>
            [FieldOffset(0)] // !< Index of the input
            public uint inputId;

            [FieldOffset(4)] // !< The substance input type
            public IOType inputType;

            /// <summary>
            /// typeFloatX, typeIntegerX and typeString all sit at offset 8 and overlay one pointer,
            /// like a C union. All three read the same bits, so inputType alone decides which to
            /// use. GetInputDesc copies only the pointer value, not the data it points to.
            /// </summary>
            [FieldOffset(8)] // !< Valid if input type is IOType_Float, IOType_Float2, IOType_Float3, or IOType_Float4
            public IntPtr typeFloatX;

            [FieldOffset(8)] // !< Valid if input type is IOType_Integer
            public IntPtr typeIntegerX;

            [FieldOffset(8)] // !< Valid if input type is IOType_String
            public IntPtr typeString;
        }

        //! @brief Output description
        [StructLayout(LayoutKind.Explicit)]
        public struct OutputDesc {
            /// <summary>
            /// This struct is 24 bytes in total.
            /// </summary>
            [FieldOffset(0)]
            public uint
                outputId; // !< Output, color or height, Set at bake compilation. Not the same as the outputIndex. (i.e all output outputIdx from 0 to n-2 might be grayscale, and output n-1 might be color)

            [FieldOffset(4)]
            public uint level0Width;

            [FieldOffset(8)]
            public uint level0Height;

            /// <summary>
            /// pixelFormat and mipmapCount take bytes 12 and 13. Bytes 14 and 15 are padding, so
            /// state starts 4-aligned at 16.
            /// </summary>
            [FieldOffset(12)]
            public byte pixelFormat;

            [FieldOffset(13)]
            public byte mipmapCount;

            /// <summary>
            /// state and outputType are enums marshalled as 4-byte ints.
            /// </summary>
            [FieldOffset(16)]
            public OutputState state;

            [FieldOffset(20)]
            public IOType outputType;
        }

        /// <summary>
        /// Each member is a distinct single bit (1, 2, 4, 8, 16, 32), so any combination decodes
        /// uniquely.
        /// </summary>
        [Flags]
        public enum StateFlag {
            State_Started = (1 << 0), // Flag a process still running
            State_Asynchronous = (1 << 1), // Mode of execution
            State_EndingWaiting = (1 << 2), // Option do when arriving to the end
            State_NoMoreRender = (1 << 3), // No more render in the list
            State_NoMoreRsc = (1 << 4), // No more render with need of current hard resource
            State_PendingCommand = (1 << 5) // Internal manager
        };

        //! @brief Manages hard switching
        public enum HardSwitch {
            /// <summary>
            /// HardSwitch has consecutive values from 0 to 9, with Resource_Partial1 to
            /// Resource_Partial7 at 2 to 8. All of them fit in one byte.
            /// </summary>
            Resource_Default = 0,
            Resource_DoNotUse = 1,
            Resource_Partial1 = 2,
            Resource_Partial2 = 3,
            Resource_Partial3 = 4,
            Resource_Partial4 = 5,
            Resource_Partial5 = 6,
            Resource_Partial6 = 7,
            Resource_Partial7 = 8,
            Resource_FullUse = 9
        };

        [StructLayout(LayoutKind.Explicit)]
        public struct HardResources {
            //! @name Gpu list resource device

            //! @{
            [FieldOffset(0)]
            public byte gpusUse0;
            /// <summary>
            /// Each slot is a single byte at an explicit offset: gpu slots occupy 0 to 3, cpu slots
            /// 4 to 35, and spu slots 36 to 67. Declaration order does not matter, so a new slot
            /// must be given a free offset.
            /// </summary>
            [FieldOffset(1)]
            public byte gpusUse1;
            [FieldOffset(2)]
            public byte gpusUse2;
            [FieldOffset(3)]
            public byte gpusUse3;
            //! @}

            //! @name Cpu list resource thread/device
            //! @{
            [FieldOffset(4)]
            public byte cpusUse0;
            /// <summary>
            /// There are 32 cpu slots, cpusUse0 to cpusUse31, at offsets 4 + n.
            /// </summary>
            [FieldOffset(5)]
            public byte cpusUse1;
            [FieldOffset(6)]
            public byte cpusUse2;
            [FieldOffset(7)]
            public byte cpusUse3;
            [FieldOffset(8)]
            public byte cpusUse4;
            [FieldOffset(9)]
            public byte cpusUse5;
            [FieldOffset(10)]
            public byte cpusUse6;
            [FieldOffset(11)]
            public byte cpusUse7;
            [FieldOffset(12)]
            public byte cpusUse8;
            [FieldOffset(13)]
            public byte cpusUse9;
            [FieldOffset(14)]
            public byte cpusUse10;
            [FieldOffset(15)]
            public byte cpusUse11;
            [FieldOffset(16)]
            public byte cpusUse12;
            [FieldOffset(17)]
            public byte cpusUse13;
            [FieldOffset(18)]
            public byte cpusUse14;
            [FieldOffset(19)]
            public byte cpusUse15;
            [FieldOffset(20)]
            public byte cpusUse16;
            [FieldOffset(21)]
            public byte cpusUse17;
            [FieldOffset(22)]
            public byte cpusUse18;
            [FieldOffset(23)]
            public byte cpusUse19;
            [FieldOffset(24)]
            public byte cpusUse20;
            [FieldOffset(25)]
            public byte cpusUse21;
            [FieldOffset(26)]
            public byte cpusUse22;
            [FieldOffset(27)]
            public byte cpusUse23;
            [FieldOffset(28)]
            public byte cpusUse24;
            [FieldOffset(29)]
            public byte cpusUse25;
            [FieldOffset(30)]
            public byte cpusUse26;
            [FieldOffset(31)]
            public byte cpusUse27;
            [FieldOffset(32)]
            public byte cpusUse28;
            [FieldOffset(33)]
            public byte cpusUse29;
            [FieldOffset(34)]
            public byte cpusUse30;
            [FieldOffset(35)]
            public byte cpusUse31;
            //! @}

            //! @name Spu list thread
            //! @{
            [FieldOffset(36)]
            public byte spusUse0;
            /// <summary>
            /// There are 32 spu slots, spusUse0 to spusUse31, at offsets 36 + n.
            /// </summary>
            [FieldOffset(37)]
            public byte spusUse1;
            [FieldOffset(38)]
            public byte spusUse2;
            [FieldOffset(39)]
            public byte spusUse3;
            [FieldOffset(40)]
            public byte spusUse4;
            [FieldOffset(41)]
            public byte spusUse5;
            [FieldOffset(42)]
            public byte spusUse6;
            [FieldOffset(43)]
            public byte spusUse7;
            [FieldOffset(44)]
            public byte spusUse8;
            [FieldOffset(45)]
            public byte spusUse9;
            [FieldOffset(46)]
            public byte spusUse10;
            [FieldOffset(47)]
            public byte spusUse11;
            [FieldOffset(48)]
            public byte spusUse12;
            [FieldOffset(49)]
            public byte spusUse13;
            [FieldOffset(50)]
            public byte spusUse14;
            [FieldOffset(51)]
            public byte spusUse15;
            [FieldOffset(52)]
            public byte spusUse16;
            [FieldOffset(53)]
            public byte spusUse17;
            [FieldOffset(54)]
            public byte spusUse18;
            [FieldOffset(55)]
            public byte spusUse19;
            [FieldOffset(56)]
            public byte spusUse20;
            [FieldOffset(57)]
            public byte spusUse21;
            [FieldOffset(58)]
            public byte spusUse22;
            [FieldOffset(59)]
            public byte spusUse23;
            [FieldOffset(60)]
            public byte spusUse24;
            [FieldOffset(61)]
            public byte spusUse25;
            [FieldOffset(62)]
            public byte spusUse26;
            [FieldOffset(63)]
            public byte spusUse27;
            [FieldOffset(64)]
            public byte spusUse28;
            [FieldOffset(65)]
            public byte spusUse29;
            [FieldOffset(66)]
            public byte spusUse30;
            [FieldOffset(67)]
            public byte spusUse31;
            //! @}

            //! @name System RAM budget area
            //! @{
            [FieldOffset(72)]
            public ulong systemMemoryBudget;

            //! @name Generic RAM per GPU swap area
            //! @{
            [FieldOffset(80)]
            public ulong videoMemoryBudget0;
            /// <summary>
            /// systemMemoryBudget sits at 72 rather than 68, so bytes 68 to 71 are padding that
            /// keeps the ulong 8-aligned. The four video budgets fill 80 to 111, making the struct
            /// 112 bytes. It is passed by reference to substanceHandleInit and
            /// substanceHandleSwitchHard.
            /// </summary>
            [FieldOffset(88)]
            public ulong videoMemoryBudget1;
            [FieldOffset(96)]
            public ulong videoMemoryBudget2;
            [FieldOffset(104)]
            public ulong videoMemoryBudget3;
            //! @}
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct InputFont {
            /// <summary>
            /// data takes the first 8 bytes, and size and index take the next two uint slots, for
            /// 16 bytes in total. The struct holds only the pointer, not the bytes it points to.
            /// </summary>
            [FieldOffset(0)]
            public IntPtr data;
            [FieldOffset(8)]
            public uint size;
            [FieldOffset(12)]
            public uint index;
        }

        #region Nested type: TextureInput

        [StructLayout(LayoutKind.Explicit)]
        public struct TextureInput {
            /// <summary>
            /// mTexture occupies bytes 0 to 15, which is Texture's padded size, and the uint
            /// dimensions begin at 16. The fields end at byte 26, so Marshal.SizeOf pads the struct
            /// to 32, which is what GetInputImageDesc allocates.
            /// </summary>
            [FieldOffset(0)]
            public Texture mTexture;
            /// <summary>
            /// level0Width and level0Height here are uint fields separate from the ushort ones
            /// inside mTexture. Nothing in this class keeps the two in sync.
            /// </summary>
            [FieldOffset(16)]
            public uint level0Width;
            [FieldOffset(20)]
            public uint level0Height;
            [FieldOffset(24)]
            public byte pixelFormat;
            [FieldOffset(25)]
            public byte mipmapCount;
        }            // MEMO : !!! This structure is copied as is on console, do not change it without considering platform import !!!

        #endregion

        [StructLayout(LayoutKind.Explicit)]
        public struct Version {
            /// <summary>
            /// platformImplEnum is a 4-byte enum, so bytes 4 to 7 are padding before the 8-byte
            /// string pointer at 8.
            /// </summary>
            [FieldOffset(0)]
            public EngineIDEnum
                platformImplEnum; // !< Engine implementation name iteratable/convert to string with substanceGetAPIImplName

            /// <summary>
            /// PtrToStructure reads each LPStr field from a native char pointer and copies it into
            /// a managed string. The returned Version therefore stays usable after
            /// GetCurrentVersion frees its buffer.
            /// </summary>
            [FieldOffset(8), MarshalAs(UnmanagedType.LPStr)]
            public
                string platformImplName; // !< String of the Engine implementation: BLEND, OPENGL2, OPENGL3, SSE2, SSE4, NEON, D3D9, D3D9EX, D3D10, D3D11, XB1, PS4...

            [FieldOffset(16)]
            public uint versionMajor;
            [FieldOffset(20)]
            public uint versionMinor;
            /// <summary>
            /// versionPatch ends at byte 28, and the next string pointer starts at 32 to stay
            /// 8-aligned.
            /// </summary>
            [FieldOffset(24)]
            public uint versionPatch;

            [FieldOffset(32), MarshalAs(UnmanagedType.LPStr)]
            public string currentStage;

            [FieldOffset(40), MarshalAs(UnmanagedType.LPStr)]
            public string
                buildDate; // !< Date of the version DDMMMYY e.g. 06Aug15 : cheap way to remember what it may correspond to

            /// <summary>
            /// sourcesRevision, platformApiEnum, versionApi and versionData pack four 4-byte values
            /// into bytes 48 to 63, so the struct is 64 bytes.
            /// </summary>
            [FieldOffset(48)]
            public uint sourcesRevision; //!< Not used ATM

            [FieldOffset(52)]
            public EngineIDEnum platformApiEnum; //!< Api platform

            [FieldOffset(56)]
            public uint versionApi; //!< Minimal API version for checking compatibility of data

            [FieldOffset(60)]
            public uint versionData; //!< Minimal API version for checking compatibility of data
        }            // MEMO : !!! This structure is copied as is on console, do not change it without considering platform import !!!

        //////////////////////////////////////////////////////////////////////////
        // Native interface
        //////////////////////////////////////////////////////////////////////////

        public const string libraryPathD3D11 = "substance_d3d11pc_blend.dll";

        /// <summary>
        /// GetCurrentVersion is a static call that needs no Context. The native import returns
        /// void, so no error code is checked, and apiVersion is forwarded unchanged.
        /// </summary>
        public static void GetCurrentVersion(out Version version, uint apiVersion) {
            var ptrv = Marshal.AllocHGlobal(Marshal.SizeOf<SubstanceEngine.Version>());
            // The buffer is Marshal.SizeOf<Version>() bytes (64), matching the explicit layout the
            // native side writes into.
            substanceGetCurrentVersionImplD3D11(ptrv, apiVersion);
            // Version is copied out before the buffer is freed on the next line. Reading the
            // buffer after FreeHGlobal would be invalid.
            version = Marshal.PtrToStructure<SubstanceEngine.Version>(ptrv);
            Marshal.FreeHGlobal(ptrv);
        }

        /// <summary>
        /// A Context owns one native context pointer in ptr. It must exist before any Handle,
        /// because Handle's constructor passes context.ptr to substanceHandleInit. GetParentContext
        /// can find it only while it is registered, that is, from the end of the constructor until
        /// Dispose.
        /// </summary>
        public class Context : IDisposable {
            /// <summary>
            /// This map links each live native context pointer to its wrapper. Entries are added at
            /// the end of the constructor and removed in Dispose, and the ConcurrentDictionary
            /// allows these updates and lookups from different threads without a lock.
            /// </summary>
            internal static ConcurrentDictionary<IntPtr, Context> instances = new ConcurrentDictionary<IntPtr, Context>();
            /// <summary>
            /// Each callback delegate is kept in a field so it stays reachable as long as the
            /// Context does. The native side holds only the function pointer from
            /// GetFunctionPointerForDelegate, and that pointer must not outlive the delegate behind
            /// it.
            /// </summary>
            CallbackProgress cbProgress;
            CallbackOutputCompleted cbOutputCompleted;
            CallbackOutOfMemory cbOutOfMemory;
            CallbackJobCompleted cbJobCompleted;

            CallbackInputImageLock cbInputImageLock;
            CallbackInputImageUnlock cbInputImageUnlock;

            CallbackCacheEvict cbCacheEvict;

            /// <summary>
            /// ptr is set to IntPtr.Zero by Dispose, which uses that to make repeat calls do
            /// nothing. Every other method passes ptr as is, even after Dispose.
            /// </summary>
            internal IntPtr ptr;

            /// <summary>
            /// platformSpecificDevice is passed by reference to the native init. apiVersion and
            /// apiPlatform are forwarded unchanged.
            /// </summary>
            public Context(in Device platformSpecificDevice, uint apiVersion, EngineIDEnum apiPlatform) {
                // The import takes an IntPtr to a pointer-sized slot, so the slot is allocated
                // here for the native call to write the new context pointer into.
                var ptrCtxP = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
                {
                    var errorcode = substanceContextInitImplD3D11(ptrCtxP, platformSpecificDevice, apiVersion,
                        apiPlatform);
                    // ptr is read and the slot freed before the error check, so the slot is
                    // released on both paths. On failure the exception comes before SetupCallbacks
                    // and registration, so a failed Context is never added to instances.
                    ptr = Marshal.PtrToStructure<IntPtr>(ptrCtxP);
                    Marshal.FreeHGlobal(ptrCtxP);
                    // The native result is a uint and is compared against Error_None cast to uint.
                    // Any nonzero code becomes a SubstanceException.
                    if (errorcode != (uint) ErrorCodes.Error_None) {
                        throw new SubstanceException(errorcode,
                            Enum.GetName(typeof(ErrorCodes), errorcode));
                    }
                }
                // Callbacks are installed only after a valid context pointer exists, because
                // SetCallback passes ptr to the native side.
                SetupCallbacks();
                // Registration lets Handle.GetParentContext resolve this native pointer back to
                // this wrapper.
                instances[ptr] = this;
            }

            /// <summary>
            /// Dispose can be called more than once: after the first call ptr is zero and it
            /// returns immediately.
            /// </summary>
            public void Dispose() {
                if (ptr == IntPtr.Zero) {
                    return;
                }
                // The entry is removed before the native release, so lookups stop finding this
                // wrapper before its pointer is freed.
                instances.TryRemove(ptr, out var _);
                var errorcode = substanceContextReleaseD3D11(ptr);
                // ptr is cleared before any exception is thrown. A failed release is therefore not
                // retried by a later Dispose.
                ptr = IntPtr.Zero;
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode, Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }


            /// <summary>
            /// SetCallback is public so callers can register the callback types SetupCallbacks
            /// leaves out, or replace one it set. As with the cb fields, the delegate behind
            /// callbackPtr must stay referenced for as long as native code may call it.
            /// </summary>
            public void SetCallback(CallbackEnum callbackType, IntPtr callbackPtr) {
                var rr = substanceContextSetCallbackD3D11(ptr, callbackType, callbackPtr);
                if (rr != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(rr, Enum.GetName(typeof(ErrorCodes), rr));
                }
            }

            /// <summary>
            /// bufferPtr is forwarded unchanged to the context's native free.
            /// </summary>
            public void MemoryFree(IntPtr bufferPtr) {
                var errorcode = substanceContextMemoryFreeD3D11(ptr, bufferPtr);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// resultTexture is passed by reference, so the native side sees the caller's struct in
            /// place.
            /// </summary>
            public void TextureRelease(in Texture resultTexture) {
                var errorcode = substanceContextTextureReleaseD3D11(ptr, resultTexture);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// RestoreStates forwards ptr only. A nonzero result is raised as a SubstanceException.
            /// </summary>
            public void RestoreStates() {
                var errorcode = substanceContextRestoreStatesD3D11(ptr);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// The native pointer is returned unchecked, because this import has no error code. The
            /// value is not wrapped or owned by this class.
            /// </summary>
            public IntPtr GetOpaqueGraphicsDevice() {
                return substanceContextGetOpaqueGraphicsDeviceD3D11(ptr);
            }

            /// <summary>
            /// Each block wraps a lambda in a delegate held in a field and registers its function
            /// pointer for one CallbackEnum slot. Seven of the thirteen slots are covered here:
            /// Progress, OutputCompleted, OutOfMemory, JobCompleted, InputImageLock,
            /// InputImageUnlock and CacheEvict.
            /// </summary>
            void SetupCallbacks() {
                // Each lambda finds the managed Handle through Handle.instances' indexer, keyed by
                // the native handle argument. A Handle must therefore be constructed and not yet
                // disposed when native code raises a callback for it, and the ?. skips listeners
                // left null.
                cbProgress += (handle, progress, maxprogress) => {
                    Handle.instances[handle].Progress?.Invoke(progress, maxprogress);
                };
                SetCallback(CallbackEnum.Callback_Progress, Marshal.GetFunctionPointerForDelegate(cbProgress));

                cbOutputCompleted += (handle, outputIndex, jobUserData) => {
                    Handle.instances[handle].OutputCompleted?.Invoke(outputIndex, jobUserData);
                };
                SetCallback(CallbackEnum.Callback_OutputCompleted, Marshal.GetFunctionPointerForDelegate(cbOutputCompleted));

                // memoryType is passed to Handle.OutOfMemory unchanged, as an int.
                cbOutOfMemory += (handle, memoryType) => { Handle.instances[handle].OutOfMemory?.Invoke(memoryType); };
                SetCallback(CallbackEnum.Callback_OutOfMemory, Marshal.GetFunctionPointerForDelegate(cbOutOfMemory));

                cbJobCompleted += (handle, jobUserData) => {
                    Handle.instances[handle].JobCompleted?.Invoke(jobUserData);
                };
                SetCallback(CallbackEnum.Callback_JobCompleted, Marshal.GetFunctionPointerForDelegate(cbJobCompleted));

                // Both descriptor pointers are passed through as raw IntPtr values. This wrapper
                // neither reads nor frees what they point to.
                cbInputImageLock += (handle, jobUserData, inputIndex, currentTextureInputDesc, preferredTextureInputDesc) => {
                    Handle.instances[handle].InputImageLock?.Invoke(
                        jobUserData, inputIndex, currentTextureInputDesc, preferredTextureInputDesc
                    );
                };
                SetCallback(CallbackEnum.Callback_InputImageLock, Marshal.GetFunctionPointerForDelegate(cbInputImageLock));

                cbInputImageUnlock += (handle, jobUserData, inputIndex, textureInputDesc) => {
                    Handle.instances[handle].InputImageUnlock?.Invoke(jobUserData, inputIndex, textureInputDesc);
                };
                SetCallback(CallbackEnum.Callback_InputImageUnlock, Marshal.GetFunctionPointerForDelegate(cbInputImageUnlock));

                // The cache-evict arguments keep the native order flags, itemUid, buffer,
                // bytesCount when forwarded to Handle.CacheEvict.
                cbCacheEvict += (handle, flags, itemUid, buffer, bytesCount) => {
                    Handle.instances[handle].CacheEvict?.Invoke(flags, itemUid, buffer, bytesCount);
                };
                SetCallback(CallbackEnum.Callback_CacheEvict, Marshal.GetFunctionPointerForDelegate(cbCacheEvict));
            }
        }

        /// <summary>
        /// A Handle owns one native handle pointer created against a Context. Its public Action
        /// fields are the listeners that the Context's registered callbacks call after finding this
        /// wrapper in instances by handle pointer. A listener left null means that notification is
        /// dropped.
        /// </summary>
        public class Handle : IDisposable {
            /// <summary>
            /// This map links each live native handle pointer to its wrapper. It is filled at the
            /// end of the constructor, emptied in Dispose, and read by every callback lambda in
            /// Context.SetupCallbacks.
            /// </summary>
            internal static ConcurrentDictionary<IntPtr, Handle> instances = new ConcurrentDictionary<IntPtr, Handle>();

            /// <summary>
            /// Progress receives (progress, progressMax) exactly as CallbackProgress delivers them.
            /// </summary>
            public Action<uint, uint> Progress;
            //! @brief Notification Callback for completed output computation
            public Action<uint, ulong> OutputCompleted;
            //! @brief Callback for out of memory notification
            public Action<int> OutOfMemory;
            //! @brief Notification Callback for completed process
            public Action<ulong> JobCompleted;

            /// <summary>
            /// InputImageLock receives (jobUserData, inputIndex, currentTextureInputDesc,
            /// preferredTextureInputDesc), and InputImageUnlock receives (jobUserData, inputIndex,
            /// textureInputDesc).
            /// </summary>
            public Action<ulong, uint, IntPtr, IntPtr> InputImageLock;
            public Action<ulong, uint, IntPtr> InputImageUnlock;

            /// <summary>
            /// CacheEvict receives (flags, itemUid, buffer, bytesCount).
            /// </summary>
            public Action<uint, uint, IntPtr, ulong> CacheEvict;

            /// <summary>
            /// ptr becomes IntPtr.Zero after Dispose, and the other methods pass it on unchanged.
            /// </summary>
            internal IntPtr ptr;

            /// <summary>
            /// context is taken by in and only its ptr is read. dataPtr and dataSize are forwarded
            /// as is, so this class neither copies nor owns that buffer, and rscInitial is passed
            /// by reference.
            /// </summary>
            public Handle(in Context context, IntPtr dataPtr, ulong dataSize, in HardResources rscInitial) {
                var ptrH = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
                {
                    // As in Context, the new pointer is written into a pointer-sized slot. The
                    // slot is read and freed before the error check.
                    var errorcode = substanceHandleInitD3D11(ptrH, context.ptr, dataPtr, dataSize, rscInitial);
                    ptr = Marshal.PtrToStructure<IntPtr>(ptrH);
                    Marshal.FreeHGlobal(ptrH);
                    if (errorcode != (uint) ErrorCodes.Error_None) {
                        throw new SubstanceException(errorcode,
                            Enum.GetName(typeof(ErrorCodes), errorcode));
                    }
                }
                SetupCallbacks();
                // Registration is what lets the Context callbacks reach this wrapper's Action
                // fields. If the constructor throws first, the handle is never registered.
                instances[ptr] = this;
            }

            /// <summary>
            /// Dispose follows the same steps as Context.Dispose: it returns early when ptr is
            /// zero, unregisters, releases, and clears ptr before checking the code.
            /// </summary>
            public void Dispose() {
                if (ptr == IntPtr.Zero) {
                    return;
                }
                // The entry is removed before the native release, so callbacks that look up this
                // pointer afterwards no longer find this wrapper.
                instances.TryRemove(ptr, out var _);
                var errorcode = substanceHandleReleaseD3D11(ptr);
                // ptr is cleared before the error check, so a failed release is not attempted
                // again by a later Dispose.
                ptr = IntPtr.Zero;
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// selectList and selectListCount give a caller-owned array pointer and its length,
            /// both forwarded unchanged. jobUserData is an opaque 64-bit value with the same name
            /// as the argument the OutputCompleted and JobCompleted listeners receive.
            /// </summary>
            public void PushOutputs(uint flags, IntPtr selectList, uint selectListCount, ulong jobUserData) {
                var errorcode = substanceHandlePushOutputsD3D11(ptr, flags, selectList, selectListCount,
                    jobUserData);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// value is forwarded as a raw pointer. Nothing here checks that it matches inType or
            /// inIndex.
            /// </summary>
            public void PushSetInput(uint flags, uint inIndex, IOType inType, IntPtr value, ulong jobUserData) {
                var errorcode = substanceHandlePushSetInputD3D11(ptr, flags, inIndex, inType, value, jobUserData);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// Flush forwards ptr only. A nonzero result is raised as a SubstanceException.
            /// </summary>
            public void Flush() {
                var errorcode = substanceHandleFlushD3D11(ptr);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// flags is a raw uint, so StartOption members must be cast. For example,
            /// (uint)StartOption.Ending_Waiting is 2.
            /// </summary>
            public void Start(uint flags) {
                var errorcode = substanceHandleStartD3D11(ptr, flags);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// Unlike Start, Stop takes the enum itself, marshalled as a 4-byte int.
            /// </summary>
            public void Stop(SyncOption syncMode) {
                var errorcode = substanceHandleStopD3D11(ptr, syncMode);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// Both resource structs are passed by reference, and duration is forwarded unchanged.
            /// </summary>
            public void SwitchHard(SyncOption syncMode, in HardResources rscNew, in HardResources rscNext, uint duration) {
                uint errorcode = substanceHandleSwitchHardD3D11(ptr, syncMode, rscNew, rscNext, duration);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// Two separate unmanaged slots of 8 and 4 bytes receive jobUserData and state. state
            /// comes back as a raw uint, not as an enum.
            /// </summary>
            public void GetState(out ulong jobUserData, out uint state) {
                var ptrjudata = Marshal.AllocHGlobal(Marshal.SizeOf<ulong>());
                var ptrstat = Marshal.AllocHGlobal(Marshal.SizeOf<uint>());
                // Both slots are read and freed before the error check, so neither leaks when the
                // call fails.
                var errorcode = substanceHandleGetStateD3D11(ptr, ptrjudata, ptrstat);
                jobUserData = Marshal.PtrToStructure<ulong>(ptrjudata);
                Marshal.FreeHGlobal(ptrjudata);
                state = Marshal.PtrToStructure<uint>(ptrstat);
                Marshal.FreeHGlobal(ptrstat);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// GetDesc allocates 12 bytes (DataDesc padded), lets the native side fill them, copies
            /// the struct out and frees the buffer.
            /// </summary>
            public void GetDesc(out DataDesc info) {
                var ptrinfo = Marshal.AllocHGlobal(Marshal.SizeOf<DataDesc>());
                var errorcode = substanceHandleGetDescD3D11(ptr, ptrinfo);
                info = Marshal.PtrToStructure<DataDesc>(ptrinfo);
                Marshal.FreeHGlobal(ptrinfo);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// outIndex is a position in the handle's output list. The outputId in the returned
            /// OutputDesc may differ from it.
            /// </summary>
            public void GetOutputDesc(uint outIndex, out OutputDesc outDesc) {
                var ptroutDesc = Marshal.AllocHGlobal(Marshal.SizeOf<OutputDesc>());
                var errorcode = substanceHandleGetOutputDescD3D11(ptr, outIndex, ptroutDesc);
                outDesc = Marshal.PtrToStructure<OutputDesc>(ptroutDesc);
                Marshal.FreeHGlobal(ptroutDesc);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// GetInputDesc copies the whole 16-byte InputDesc, including the union pointer at
            /// offset 8, but not the data that pointer refers to.
            /// </summary>
            public void GetInputDesc(uint inIndex, out InputDesc inDesc) {
                var ptrinDesc = Marshal.AllocHGlobal(Marshal.SizeOf<InputDesc>());
                var errorcode = substanceHandleGetInputDescD3D11(ptr, inIndex, ptrinDesc);
                inDesc = Marshal.PtrToStructure<InputDesc>(ptrinDesc);
                Marshal.FreeHGlobal(ptrinDesc);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// The 32-byte TextureInput buffer is filled natively, copied out, and freed before the
            /// error check.
            /// </summary>
            public void GetInputImageDesc(uint inIndex, out TextureInput textureInDesc) {
                var ptrtexInDesc = Marshal.AllocHGlobal(Marshal.SizeOf<TextureInput>());
                var errorcode = substanceHandleGetInputImageDescD3D11(ptr, inIndex, ptrtexInDesc);
                textureInDesc = Marshal.PtrToStructure<TextureInput>(ptrtexInDesc);
                Marshal.FreeHGlobal(ptrtexInDesc);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }


            /// <summary>
            /// labelValue is forwarded by value.
            /// </summary>
            public void SyncSetLabel(ulong labelValue) {
                uint errorcode = substanceHandleSyncSetLabelD3D11(ptr, labelValue);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// The out parameter receives the 8-byte value read from the slot, not the slot's
            /// address.
            /// </summary>
            public void SyncGetLabel(out ulong labelValuePtr) {
                var ptrl = Marshal.AllocHGlobal(Marshal.SizeOf<ulong>());
                var errorcode = substanceHandleSyncGetLabelD3D11(ptr, ptrl);
                labelValuePtr = Marshal.PtrToStructure<ulong>(ptrl);
                Marshal.FreeHGlobal(ptrl);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// The native parent pointer is mapped back through Context.instances' indexer. This
            /// succeeds only while that Context is registered; once it has been disposed, the
            /// indexer throws KeyNotFoundException.
            /// </summary>
            public Context GetParentContext() {
                var ptrctx = substanceHandleGetParentContextD3D11(ptr);
                return Context.instances[ptrctx];
            }

            /// <summary>
            /// This handle is the destination and sourceHandle is the source. Only sourceHandle.ptr
            /// is read, and cacheMappingDataPtr is forwarded unchanged.
            /// </summary>
            public void TransferCache(in Handle sourceHandle, IntPtr cacheMappingDataPtr) {
                uint errorcode = substanceHandleTransferCacheD3D11(ptr, sourceHandle.ptr, cacheMappingDataPtr);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            void SetupCallbacks() {
                
            }
            /// <summary>
            /// userData is stored on the native side by value.
            /// </summary>
            public void SetUserData(ulong userData) {
                uint errorcode = substanceHandleSetUserDataD3D11(ptr, userData);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }

            /// <summary>
            /// GetUserData reads back the 8-byte value through a temporary slot that is freed
            /// before the error check.
            /// </summary>
            public void GetUserData(out ulong userData) {
                var ptrl = Marshal.AllocHGlobal(Marshal.SizeOf<ulong>());
                var errorcode = substanceHandleGetUserDataD3D11(ptr, ptrl);
                userData = Marshal.PtrToStructure<ulong>(ptrl);
                Marshal.FreeHGlobal(ptrl);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }


            /// <summary>
            /// result is a caller-supplied buffer that the native call writes into. outIndexOrId
            /// and outCount are forwarded unchanged, and the OutputSelectionOption comments
            /// describe the bits in flags that choose between index and id.
            /// </summary>
            public void GetOutputs(uint flags, uint outIndexOrId, uint outCount, IntPtr result) {
                uint errorcode = substanceHandleGetOutputsD3D11(ptr, flags, outIndexOrId, outCount, result);
                if (errorcode != (uint) ErrorCodes.Error_None) {
                    throw new SubstanceException(errorcode,
                        Enum.GetName(typeof(ErrorCodes), errorcode));
                }
            }
        }

        #region Imports

        /// <summary>
        /// Each import names its exported entry point explicitly and uses Cdecl. The D3D11 suffix
        /// appears only in the managed method names, not in the EntryPoint strings.
        /// </summary>
        [DllImport(libraryPathD3D11, EntryPoint = "substanceGetCurrentVersionImpl", CallingConvention = CallingConvention.Cdecl)]
        static extern void substanceGetCurrentVersionImplD3D11(IntPtr version, uint apiVersion);

        /// <summary>
        /// Here in Device passes a pointer to the caller's struct. The first argument is the
        /// pointer-sized slot that receives the new context.
        /// </summary>
        [DllImport(libraryPathD3D11, EntryPoint = "substanceContextInitImpl", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceContextInitImplD3D11(IntPtr context, in Device platformSpecificDevice,
            uint apiVersion, EngineIDEnum apiPlatform);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceContextRelease", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceContextReleaseD3D11(IntPtr context);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceContextSetCallback", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceContextSetCallbackD3D11(IntPtr context, CallbackEnum callbackType,
            IntPtr callbackPtr);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceContextMemoryFree", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceContextMemoryFreeD3D11(IntPtr context, IntPtr bufferPtr);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceContextTextureRelease", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceContextTextureReleaseD3D11(IntPtr context, in Texture resultTexture);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceContextRestoreStates", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceContextRestoreStatesD3D11(IntPtr context);

        //! @brief Get an opaque graphics device object from context
        //! @param context the ptr to substance context
        //! @return graphics device
        [DllImport(libraryPathD3D11, EntryPoint = "substanceContextGetOpaqueGraphicsDevice", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr substanceContextGetOpaqueGraphicsDeviceD3D11(IntPtr context);

        /// <summary>
        /// The first argument is the slot that receives the new handle, and rscInitial travels by
        /// reference.
        /// </summary>
        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleInit", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleInitD3D11(IntPtr handle, IntPtr context, IntPtr dataPtr, ulong dataSize,
            in HardResources rscInitial);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleRelease", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleReleaseD3D11(IntPtr handle);

        /// <summary>
        /// selectList is a raw pointer, so the caller controls the array's layout and lifetime.
        /// </summary>
        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandlePushOutputs", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandlePushOutputsD3D11(IntPtr handle, uint flags, IntPtr selectList,
            uint selectListCount, ulong jobUserData);

        /// <summary>
        /// IOType is marshalled as a 4-byte int.
        /// </summary>
        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandlePushSetInput", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandlePushSetInputD3D11(IntPtr handle, uint flags, uint inIndex, IOType inType,
            IntPtr value, ulong jobUserData);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleFlush", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleFlushD3D11(IntPtr handle);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleStart", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleStartD3D11(IntPtr handle, uint flags);

        /// <summary>
        /// SyncOption is marshalled as a 4-byte int.
        /// </summary>
        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleStop", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleStopD3D11(IntPtr handle, SyncOption syncMode);


        //! @brief Hard switching mechanism
        //!
        //! @param handle Handle to the process
        //! @param syncMode Switching mechanism
        //! @param rscNew     resource list (in/out) : resources to build and to unload, switched-out resources are placed in the same as list  pointer
        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleSwitchHard", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleSwitchHardD3D11(IntPtr handle, SyncOption syncMode,
            in HardResources rscNew, in HardResources rscNext, uint duration);

        //! @brief Get the state of the handle
        //! @param handle     Handle to the process
        //! @param state      state of the handle
        //! @return error code
        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleGetState", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleGetStateD3D11(IntPtr handle, IntPtr jobUserData, IntPtr state);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleGetDesc", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleGetDescD3D11(IntPtr handle, IntPtr info);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleGetOutputDesc", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleGetOutputDescD3D11(IntPtr handle, uint outIndex, IntPtr outDesc);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleGetInputDesc", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleGetInputDescD3D11(IntPtr handle, uint inIndex, IntPtr inDesc);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleGetInputImageDesc", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleGetInputImageDescD3D11(IntPtr handle, uint inIndex, IntPtr textureInDesc);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleSyncSetLabel", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleSyncSetLabelD3D11(IntPtr handle, ulong labelValue);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleSyncGetLabel", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleSyncGetLabelD3D11(IntPtr handle, IntPtr labelValuePtr);

        /// <summary>
        /// This import returns a bare pointer with no error code.
        /// </summary>
        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleGetParentContext", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr substanceHandleGetParentContextD3D11(IntPtr handle);

        /// <summary>
        /// The destination handle comes first and the source second, matching the order in which
        /// Handle.TransferCache passes ptr and sourceHandle.ptr.
        /// </summary>
        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleTransferCache", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleTransferCacheD3D11(IntPtr destinationHandle, IntPtr sourceHandle, IntPtr cacheMappingDataPtr);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleSetUserData", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleSetUserDataD3D11(IntPtr handle, ulong userData);

        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleGetUserData", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleGetUserDataD3D11(IntPtr handle, IntPtr userData);

        /// <summary>
        /// result is the last argument and points to memory owned by the caller.
        /// </summary>
        [DllImport(libraryPathD3D11, EntryPoint = "substanceHandleGetOutputs", CallingConvention = CallingConvention.Cdecl)]
        static extern uint substanceHandleGetOutputsD3D11(IntPtr handle, uint flags, uint outIndexOrId,
            uint outCount, IntPtr result);
        #endregion
    }
}
