/*
 * Exposes Datapath RGB capture boards as native video inputs whose frames arrive as Direct3D 9
 * textures. A nested device class finds the capture driver DLL through the registry, binds its
 * exports to delegates, opens a board, sets capture parameters and detects the incoming video
 * mode. Frames land in two buffers, each pairing a locked system-memory surface that the driver
 * writes into with a default-pool texture that the renderer reads. A background thread fills a
 * buffer each time the renderer takes a frame, avoiding the buffer last handed out, while the
 * outer class forwards pause, status and Direct3D device lifecycle events to the device.
 */
using System;
using System.Windows.Forms;
using Zalrafen.Kernel.Gfx;
using Zalrafen.OSC;
using SlimDX.Direct3D9;
using Microsoft.Win32;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using System.Collections.Generic;
using Broadcast = Zalrafen.Kernel.Sys.Broadcast;

namespace Zalrafen.Video
{
    /// <summary>
    /// Adapter between the engine's native video device contract and the capture board: it picks a
    /// pixel format from the config, opens the board, and on each DoFrame swaps in the latest
    /// captured texture.
    /// </summary>
    class NativeDatapath : NativeVideoDevice
    {
        #region Helpers

        /// <summary>
        /// Status codes returned by every driver call. All failure codes carry the 0x10000 bit,
        /// which is how DatapathException.Failed tells them apart from informational results such
        /// as the 1024 to 1028 codes handled in Buffer.Fill. The values are not contiguous, so they
        /// must match the driver numerically.
        /// </summary>
        enum DatapathError
        {
            NO_ERROR = 0,
            BASE = 0x10000,
            // common errors
            DRIVER_NOT_FOUND = BASE,
            UNABLE_TO_LOAD_DRIVER = BASE + 1,
            HARDWARE_NOT_FOUND = BASE + 2,
            INVALID_INDEX = BASE + 3,
            DEVICE_IN_USE = BASE + 4,
            INVALID_HRGBCAPTURE = BASE + 5,
            INVALID_POINTER = BASE + 6,
            INVALID_SIZE = BASE + 7,
            INVALID_FLAGS = BASE + 8,

            // capture errors
            INVALID_DEVICE = BASE + 9,
            INVALID_INPUT = BASE + 10,
            INVALID_FORMAT = BASE + 13,
            INVALID_VDIF_CLOCKS = BASE + 14,
            INVALID_PHASE = BASE + 17,
            INVALID_BRIGHTNESS = BASE + 19,
            INVALID_CONTRAST = BASE + 20,
            INVALID_BLACKLEVEL = BASE + 21,
            INVALID_SAMPLERATE = BASE + 22,
            INVALID_PIXEL_FORMAT = BASE + 23,
            INVALID_HWND = BASE + 24,
            INSUFFICIENT_RESOURCES = BASE + 25,
            INSUFFICIENT_BUFFERS = BASE + 26,
            INSUFFICIENT_MEMORY = BASE + 27,
            SIGNAL_NOT_DETECTED = BASE + 28,
            INVALID_SYNCEDGE = BASE + 29,
            OLD_FIRMWARE = BASE + 30,
            HWND_AND_FRAMECAPTUREDFN = BASE + 31,
            HSCALED_OUT_OF_RANGE = BASE + 32,
            VSCALED_OUT_OF_RANGE = BASE + 33,
            SCALING_NOT_SUPPORTED = BASE + 34,
            BUFFER_TOO_SMALL = BASE + 35,
            HSCALE_NOT_WORD_DIVISIBLE = BASE + 36,
            HSCALE_NOT_DWORD_DIVISIBLE = BASE + 37,
            HORADDRTIME_NOT_WORD_DIVISIBLE = BASE + 38,
            HORADDRTIME_NOT_DWORD_DIVISIBLE = BASE + 39,

            // used to be in errexp.h
            VERSION_MISMATCH = BASE + 40,
            ACC_REALLOCATE_BUFFERS = BASE + 41,
            BUFFER_NOT_VALID = BASE + 42,
            BUFFERS_STILL_ALLOCATED = BASE + 43,
            NO_NOTIFICATION_SET = BASE + 44,
            CAPTURE_DISABLED = BASE + 45,
            INVALID_PIXELFORMAT = BASE + 46,
            ILLEGAL_CALL = BASE + 47,
            CAPTURE_OUTSTANDING = BASE + 48,

            // mode detection errors
            MODE_NOT_FOUND = BASE + 49,
            CANNOT_DETECT = BASE + 50,
            NO_MODE_DATABASE = BASE + 51,
            CANT_DELETE_MODE = BASE + 52,
            MUTEX_FAILURE = BASE + 53,
            THREAD_FAILURE = BASE + 54,
            NO_COMPLETION = BASE + 55,
            INSUFFICIENT_RESOURCES_HALLOC = BASE + 56,
            INSUFFICIENT_RESOURCES_RGBLIST = BASE + 57,

            // Stride error
            INVALID_PITCH = BASE + 64
        }

        /// <summary>
        /// Carries the driver status code so callers can inspect which call failed; the message
        /// embeds the enum name.
        /// </summary>
        class DatapathException : Exception
        {
            DatapathError error;
            public DatapathError Error { get { return error; } }

            public DatapathException(DatapathError error) : base(String.Format("Datapath Error: {0}", error))
            {
                this.error = error;
            }

            /// <summary>
            /// A code counts as a failure only if its 0x10000 bit is set. For example INVALID_PITCH
            /// is 0x10040, so it fails, while the capture result 1024 is 0x400, which has no such
            /// bit and passes.
            /// </summary>
            static public bool Failed(DatapathError error)
            {
                return (error & DatapathError.BASE) != 0 && error != DatapathError.NO_ERROR;
            }

            /// <summary>
            /// Throws only for failure codes, so callers can wrap any driver call and still let
            /// informational results through.
            /// </summary>
            public static void Throw(DatapathError error)
            {
                if (Failed(error))
                    throw new DatapathException(error);
            }
        }

        #endregion

        #region Datapath API

        enum RGBFORMAT
        {
            RGBFORMAT_3WIRE_SYNC_ON_GREEN,
            RGBFORMAT_4WIRE_COMPOSITE_SYNC,
            RGBFORMAT_5WIRE_SEPARATE_SYNCS
        }

        [Flags]
        enum VDIF_FLAG : ushort
        {
            INTERLACED = 0x0001,
            HSYNC_POSITIVE = 0x0002,
            VSYNC_POSITIVE = 0x0004,
            READ_ONLY = 0x0008,
            NOSIGNAL = 0x0010,
            OUTOFRANGE = 0x0020,
            UNRECOGNISABLE = 0x0040,
            /// <summary>
            /// Combined mask used after detection: if any of the three bits is set, the detected
            /// mode is treated as unusable and a 320 by 240 fallback is applied.
            /// </summary>
            NOSIGNAL_OUTOFRANGE_UNRECOGNISABLE = NOSIGNAL | OUTOFRANGE | UNRECOGNISABLE,
            NONVESA = 0x0080,
        };

        [Flags]
        enum RGBNOTIFY
        {
            NO_SIGNAL = 1 << 0,
            MODE_CHANGE = 1 << 1
        }

        enum DatapathSyncEdge
        {
            Leading = 0,
            Trailing = 1
        }

        delegate void RGBNOTIFYFN(IntPtr NotifyArg, int msg, IntPtr WParam, IntPtr LParam);

        /// <summary>
        /// The low bits select which RGBCAPTUREPARMS fields a get or set call reads or writes; the
        /// high FLAG bits hold the same values as PARAMSOPERATION.
        /// </summary>
        [Flags]
        enum RGBPARAMS : uint
        {
            FLAG_CURRENT = 0x00000000,
            FLAG_REAL_WORLD = 0x04000000,
            FLAG_DETECT = 0x08000000,
            FLAG_MINIMUM = 0x10000000,
            FLAG_DEFAULT = 0x20000000,
            FLAG_MAXIMUM = 0x40000000,
            FLAG_TEST = 0x80000000,

            PARM_INPUT = 0x00000001,
            PARM_FORMAT = 0x00000002,
            PARM_VDIF_CLOCKS = 0x00000004,
            PARM_VDIF_FLAGS = 0x00000008,
            PARM_VDIF_HTIMINGS = 0x00000010,
            PARM_VDIF_VTIMINGS = 0x00000020,
            PARM_VDIF_DESCRIPTION = 0x00000040,
            PARM_PHASE = 0x00000080,
            PARM_BRIGHTNESS = 0x00000100,
            PARM_CONTRAST = 0x00000200,
            PARM_BLACKLEVEL = 0x00000400,
            PARM_SAMPLERATE = 0x00000800,
            PARM_PIXELFORMAT = 0x00001000,
            PARM_HWND = 0x00002000,
            PARM_SYNCEDGE = 0x00004000,
            PARM_SCALED_SIZE = 0x00020000,
            PARM_NOTIFY_FN = 0x00040000,
            PARM_NOTIFY_FLAGS = 0x00080000,
            PARM_BLOCKING = 0x00100000,

            PARM_VDIF_ALL = (PARM_VDIF_CLOCKS | PARM_VDIF_FLAGS |
                PARM_VDIF_HTIMINGS | PARM_VDIF_VTIMINGS
                | PARM_VDIF_DESCRIPTION),
            PARM_ALL = (PARM_INPUT | PARM_FORMAT| PARM_VDIF_ALL | PARM_PHASE |
                PARM_BRIGHTNESS | PARM_CONTRAST | PARM_BLACKLEVEL |
                PARM_SAMPLERATE | PARM_PIXELFORMAT | PARM_HWND | PARM_SYNCEDGE
                | PARM_SCALED_SIZE | PARM_NOTIFY_FN | PARM_NOTIFY_FLAGS |
                PARM_BLOCKING),
        }

        /// <summary>
        /// Operation selector passed alongside the parameter struct; values are bit flags and are
        /// combined, for example REAL_WORLD with DEFAULT or MAXIMUM.
        /// </summary>
        [Flags]
        enum PARAMSOPERATION : uint
        {
            CURRENT = 0x00000000,
            REAL_WORLD = 0x04000000,
            DETECT = 0x08000000,
            MINIMUM = 0x10000000,
            DEFAULT = 0x20000000,
            MAXIMUM = 0x40000000,
            TEST = 0x80000000,
        }

        /// <summary>
        /// Video timing block with sequential layout so it matches the native struct; the
        /// description is a fixed 128-character inline buffer. It is embedded in RGBCAPTUREPARMS
        /// and also passed alone by reference to mode detection.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct VDIF
        {
            public uint HorFrequency;
            public uint VerFrequency;
            public uint PixelClock;
            public VDIF_FLAG Flags;
            public uint HorAddrTime;
            public uint HorRightBorder;
            public uint HorFrontPorch;
            public uint HorSyncTime;
            public uint HorBackPorch;
            public uint HorLeftBorder;
            public uint VerAddrTime;
            public uint VerBottomBorder;
            public uint VerFrontPorch;
            public uint VerSyncTime;
            public uint VerBackPorch;
            public uint VerTopBorder;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DescriptionAsciiChars;
        };

        #endregion

        /// <summary>
        /// Owns one open capture handle, its two frame buffers and the capture thread. The
        /// constructor must finish parameter setup, detection and SetupCapture before the thread
        /// starts, and Dispose stops the thread before freeing buffers and closing the handle.
        /// </summary>
        sealed class DatapathDevice : IDisposable
        {
            #region Imports and API

            /// <summary>
            /// Each delegate type name is the driver export name with a leading underscore;
            /// GetDelegate strips that underscore to look the export up, so renaming a type breaks
            /// binding.
            /// </summary>
            private delegate DatapathError _RGBCaptureAllocateBuffer(
                    IntPtr hDevice,
                    ref RGBCAPTUREBUFFER buffer,
                    int numBytes);

            private delegate DatapathError _RGBCaptureClose(
                  IntPtr hDevice);

            private delegate DatapathError _RGBCaptureDetectVideoMode(
                  IntPtr hDevice,
                  int ratioN, int ratioD,
                  ref VDIF vdif,
                  bool forceInterlace);

            private delegate DatapathError _RGBCaptureEnable(
                  IntPtr hDevice,
                  ushort enable);

            private delegate DatapathError _RGBCaptureFillBuffer(
                  IntPtr hDevice,
                  int bufferIndex,
                  int numBytes);

            private delegate DatapathError _RGBCaptureFrameBufferReady(
                  IntPtr hDevice,
                  int bufferIndex,
                  int numBytes);

            private delegate DatapathError _RGBCaptureFreeBuffer(
                  IntPtr hDevice,
                  ref RGBCAPTUREBUFFER buffer);

            private delegate DatapathError _RGBCaptureGetCapabilities(
                  IntPtr hDevice,
                  ref RGBCAPTURECAPS captureCaps);

            private delegate DatapathError _RGBCaptureGetParameters(
                  IntPtr hDevice,
                  ref RGBCAPTUREPARMS parms,
                  PARAMSOPERATION operation);

            private delegate DatapathError _RGBCaptureInitialise(
                  out int nDevices);

            private delegate DatapathError _RGBCaptureOpen(
                  int deviceIndex,
                  out IntPtr hDevice);

            private delegate DatapathError _RGBCaptureReleaseBuffer(
                  IntPtr hDevice,
                  int index);

            private delegate DatapathError _RGBCaptureSetParameters(
                  IntPtr hDevice,
                  ref RGBCAPTUREPARMS parms,
                  PARAMSOPERATION operation);

            private delegate DatapathError _RGBCaptureUseMemoryBuffer(
                  IntPtr hDevice,
                  IntPtr buffer,
                  int bufferSize,
                  out int index);

            /// <summary>
            /// Number of frame buffers; Run's next-buffer search needs at least two, otherwise it
            /// could never move off the buffer last taken.
            /// </summary>
            private const int nBuffers = 2;

            /// <summary>
            /// Handle of the loaded driver DLL, shared by all devices and set once by the static
            /// constructor.
            /// </summary>
            static IntPtr hModule = IntPtr.Zero;
            [DllImport("kernel32")]
            static extern IntPtr LoadLibrary(string lpLibFileName);
            [DllImport("kernel32", CharSet = CharSet.Ansi)]
            static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

            /// <summary>
            /// Resolves a driver export by name taken from the delegate type: "_RGBCaptureOpen"
            /// becomes "RGBCaptureOpen". A missing export throws, which the static constructor
            /// turns into an unavailable driver.
            /// </summary>
            static type GetDelegate<type>() where type : class
            {
                string name = typeof(type).Name.Substring(1);
                IntPtr ptr = GetProcAddress(hModule, name);
                if (ptr == IntPtr.Zero)
                    throw new Exception("Function " + name + " not found");
                return Marshal.GetDelegateForFunctionPointer(ptr, typeof(type)) as type;
            }


            // Datapath API Function Delegates
            static _RGBCaptureInitialise   RGBCaptureInitialise;
            static _RGBCaptureOpen			RGBCaptureOpen;
            static _RGBCaptureGetCapabilities RGBCaptureGetCapabilities;
            static _RGBCaptureAllocateBuffer  RGBCaptureAllocateBuffer;
            static _RGBCaptureUseMemoryBuffer RGBCaptureUseMemoryBuffer;
            static _RGBCaptureReleaseBuffer RGBCaptureReleaseBuffer;
            static _RGBCaptureFrameBufferReady RGBCaptureFrameBufferReady;
            static _RGBCaptureFillBuffer RGBCaptureFillBuffer;
            static _RGBCaptureFreeBuffer RGBCaptureFreeBuffer;
            static _RGBCaptureGetParameters RGBCaptureGetParameters;
            static _RGBCaptureDetectVideoMode RGBCaptureDetectVideoMode;
            static _RGBCaptureSetParameters RGBCaptureSetParameters;
            static _RGBCaptureClose RGBCaptureClose;
            static _RGBCaptureEnable RGBCaptureEnable;

            /// <summary>
            /// Binds every export in turn; the first missing one throws and leaves the rest
            /// unbound, so nothing else may run unless Available is true.
            /// </summary>
            static void GetFunctions()
            {
                RGBCaptureInitialise = GetDelegate<_RGBCaptureInitialise>();
                RGBCaptureOpen = GetDelegate<_RGBCaptureOpen>();
                RGBCaptureGetCapabilities = GetDelegate<_RGBCaptureGetCapabilities>();
                RGBCaptureAllocateBuffer = GetDelegate<_RGBCaptureAllocateBuffer>();
                RGBCaptureUseMemoryBuffer = GetDelegate<_RGBCaptureUseMemoryBuffer>();
                RGBCaptureReleaseBuffer = GetDelegate<_RGBCaptureReleaseBuffer>();
                RGBCaptureFrameBufferReady = GetDelegate<_RGBCaptureFrameBufferReady>();
                RGBCaptureFillBuffer = GetDelegate<_RGBCaptureFillBuffer>();
                RGBCaptureFreeBuffer = GetDelegate<_RGBCaptureFreeBuffer>();
                RGBCaptureGetParameters = GetDelegate<_RGBCaptureGetParameters>();
                RGBCaptureSetParameters = GetDelegate<_RGBCaptureSetParameters>();
                RGBCaptureClose = GetDelegate<_RGBCaptureClose>();
                RGBCaptureEnable = GetDelegate<_RGBCaptureEnable>();
                RGBCaptureDetectVideoMode = GetDelegate<_RGBCaptureDetectVideoMode>();
            }

            #endregion

            #region Static Initialization

            /// <summary>
            /// Both tables are indexed by the integer value of DatapathPixelFormat: index 0 maps to
            /// zero bytes and an unknown format, 1 and 2 to 16-bit formats, 3 to 32-bit X8R8G8B8.
            /// They must stay in step with that enum.
            /// </summary>
            static int[] PixelFormatToBytesPerPixel = new[] { 0, 2, 2, 4 };
            static Format[] PixelFormatToD3DFormat = new[] { Format.Unknown, Format.X1R5G5B5, Format.R5G6B5, Format.X8R8G8B8 };

            /// <summary>
            /// Set only after the DLL loaded, every export bound and initialisation succeeded.
            /// </summary>
            static bool available = false;
            public static bool Available { get { return available; } }

            /// <summary>
            /// Filled by the driver's initialise call; stays 0 when the driver is absent, so
            /// FillDeviceList adds nothing.
            /// </summary>
            static int deviceCount = 0;
            public static int DeviceCount { get { return deviceCount; } }

            /// <summary>
            /// Runs once per process: reads the DLL name from the registry, loads it, binds exports
            /// and initialises the driver. A missing key, value or DLL leaves the driver
            /// unavailable without logging; an exception in binding or initialisation is logged and
            /// also leaves it unavailable.
            /// </summary>
            static DatapathDevice()
            {
                try
                {
                    // Check for the Datapath Driver
                    RegistryKey services = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Datapath\Vision RGB", false);
                    if (services != null)
                    {
                        // Check for the dll name
                        string dllName = services.GetValue("RGBCaptureDLLName") as string;

                        if (dllName != null)
                        {
                            // Load the library
                            hModule = LoadLibrary(dllName);
                            if (hModule != IntPtr.Zero)
                            {
                                // If we got here yay, we have the driver, otherwise
                                // it will jump out of the method
                                GetFunctions();
                                StaticInitialize();
                                available = true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    VLog.Info("Datapath", "No Datapath capture boards found");
                }
            }

            /// <summary>
            /// Asks the driver how many boards exist; a failure code throws and is caught by the
            /// static constructor.
            /// </summary>
            private static void StaticInitialize()
            {
                // Static (so only done once) initialisation
                DatapathException.Throw(RGBCaptureInitialise(out deviceCount));
            }

            #endregion

            #region Structure Setup

            /// <summary>
            /// Capability block filled once per device; Size must be set first so the driver knows
            /// the struct length.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct RGBCAPTURECAPS
            {
                public int Size;
                public int NPixelsInBuffer;
                public int NBuffers;
                public RGBCAPS Flags;
                public RGBNOTIFY NotifyFlags;
            }

            /// <summary>
            /// Parameter block exchanged with get and set calls. Size is reset before each call and
            /// Flags decides which fields are valid, so fields outside Flags may hold stale values
            /// from an earlier call.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct RGBCAPTUREPARMS
            {
                public int Size;
                public RGBPARAMS Flags;
                public int Input;
                public NativeDatapath.RGBFORMAT Format;
                public VDIF VideoTimings;
                public int Phase;
                public int Brightness;
                public int Contrast;
                public int BlackLevel;
                public int SampleRate;
                public DatapathPixelFormat PixelFormat;
                public int SyncEdge;
                public int HorScale;
                public int HorOffset;
                public int VerOffset;
                public IntPtr HWnd;
                public uint HScaled;
                public uint VScaled;
                public IntPtr NotifyFn;
                public IntPtr NotifyArg;
                public RGBNOTIFY NotifyFlags;
            }

            /// <summary>
            /// Pairs a buffer pointer with the driver's index for it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct RGBCAPTUREBUFFER
            {
                public IntPtr Buffer;
                public int Index;
            }

            /// <summary>
            /// Capability bits reported in RGBCAPTURECAPS.Flags.
            /// </summary>
            [Flags]
            enum RGBCAPS
            {
                INTERLACED = (1 << 0),
                MERGE_BUFFERS = (1 << 1),
                AUTOMATIC_SYNC = (1 << 2),
                IMAGE_SCALING = (1 << 3),
                NOTIFICATION = (1 << 4),
                DETECT_INTERLACED = (1 << 16),
                DETECT_VSYNCPOLARITY = (1 << 17),
                DETECT_HSYNCPOLARITY = (1 << 18),
                DETECT_RGBFORMAT = (1 << 19),
                DETECT_VERTOTAL = (1 << 20),
                DETECT_VERFREQUENCY = (1 << 21),
                IMAGE_MANIPULATION = (1 << 22),
            }

            #endregion Structure Setup

            #region Construction and Dispose

            /// <summary>
            /// Validates the render device and the index against deviceCount before opening, so the
            /// driver only sees indexes it reported; the returned handle is then owned by the new
            /// DatapathDevice.
            /// </summary>
            static public DatapathDevice OpenDevice(int index, DatapathPixelFormat pixelFormat, VDevice vDevice)
            {
                if (vDevice == null || vDevice.Device == null)
                    throw new ArgumentException("vDevice");

                if (index < 0 || index >= deviceCount)
                    throw new IndexOutOfRangeException("invalid device index");

                IntPtr hDevice;
                DatapathException.Throw(RGBCaptureOpen(index, out hDevice));

                return new DatapathDevice(hDevice, pixelFormat, vDevice);
            }

            /// <summary>
            /// Sets the pixel format and notification flags, enables capture, reads default
            /// settings, tries detection, then hands over to SetupCapture, which disables,
            /// reconfigures, allocates buffers and re-enables. Each failing driver call disposes
            /// the partly built device before throwing, so the handle is closed. The thread starts
            /// last, but it captures nothing until Continue sets running.
            /// </summary>
            public DatapathDevice(IntPtr hDevice, DatapathPixelFormat pixelFormat, VDevice vDevice)
            {
                this.vDevice = vDevice;

                this.pixelFormat = pixelFormat;

                if (hDevice == IntPtr.Zero)
                    throw new ArgumentException("invalid device handle");
                this.hDevice = hDevice;

                // Store all the capture capabilities
                captureCaps.Size = Marshal.SizeOf(typeof(RGBCAPTURECAPS));
                // Capabilities are stored for the device's lifetime; Size was set just above
                // because the driver reads it.
                DatapathException.Throw(
                       RGBCaptureGetCapabilities(this.hDevice, ref captureCaps));

                parms = new RGBCAPTUREPARMS();
                parms.Size = Marshal.SizeOf(typeof(RGBCAPTUREPARMS));
                // Only these four groups are sent here; PixelFormat is the one setting that
                // SetupCapture does not resend later.
                parms.Flags = RGBPARAMS.PARM_PIXELFORMAT |
                    RGBPARAMS.PARM_NOTIFY_FN | RGBPARAMS.PARM_NOTIFY_FLAGS |
                    RGBPARAMS.PARM_BLOCKING;
                parms.PixelFormat = this.pixelFormat;
                parms.NotifyFlags = RGBNOTIFY.NO_SIGNAL | RGBNOTIFY.MODE_CHANGE;
                DatapathError error = RGBCaptureSetParameters(this.hDevice, ref parms,
                       PARAMSOPERATION.REAL_WORLD);
                if (DatapathException.Failed(error))
                {
                    Dispose();
                    throw new DatapathException(error);
                }

                //if the signal is good, then proceed to capture frames
                error = RGBCaptureEnable(this.hDevice, 1);
                if (DatapathException.Failed(error))
                {
                    Dispose();
                    throw new DatapathException(error);
                }

                //Get the current video modes size and frequency
                parms.Size = Marshal.SizeOf(typeof(RGBCAPTUREPARMS));
                parms.Flags = RGBPARAMS.PARM_FORMAT |
                RGBPARAMS.PARM_PHASE | RGBPARAMS.PARM_BRIGHTNESS |
                RGBPARAMS.PARM_CONTRAST | RGBPARAMS.PARM_BLACKLEVEL |
                RGBPARAMS.PARM_SAMPLERATE | RGBPARAMS.PARM_SYNCEDGE;
                // Reads the driver's default phase, brightness, contrast, black level, sample rate
                // and sync edge into parms before detection overwrites the timings.
                error = RGBCaptureGetParameters(this.hDevice, ref parms,
                       PARAMSOPERATION.REAL_WORLD | PARAMSOPERATION.DEFAULT);
                if (DatapathException.Failed(error))
                {
                    Dispose();
                    throw new DatapathException(error);
                }

                // Attempt to detect the source
                bool ok = Detect();
                // With no signal or an unusable mode, fall back to a 320 by 240 active area so
                // later sizing still has non-zero dimensions.
                if (!ok || (parms.VideoTimings.Flags &
                    VDIF_FLAG.NOSIGNAL_OUTOFRANGE_UNRECOGNISABLE) != 0)
                {
                    parms.VideoTimings.HorAddrTime = 320;
                    parms.VideoTimings.VerAddrTime = 240;
                }

                SetupCapture();

                // The thread loops until disposed is set; Dispose joins it before freeing buffers.
                thread = new Thread(Run);
                thread.Start();
            }

            /// <summary>
            /// Reconfigures capture for the current source. It is called from the constructor and
            /// again from Buffer.Fill when the driver reports a mode change, in which case the
            /// caller holds the device lock. Capture is disabled first because buffers are freed
            /// and reallocated in the middle.
            /// </summary>
            private void SetupCapture()
            {
                // Disable capture
                DatapathError error = RGBCaptureEnable(hDevice, 0);
                if (DatapathException.Failed(error))
                {
                    Dispose();
                    throw new DatapathException(error);
                }

                // Get the max size
                parms = new RGBCAPTUREPARMS();
                // parms was just replaced by a zeroed struct, so Size and every field needed below
                // must be set again.
                parms.Size = Marshal.SizeOf(typeof(RGBCAPTUREPARMS));
                parms.Flags = RGBPARAMS.PARM_SCALED_SIZE;
                error = RGBCaptureGetParameters(hDevice, ref parms,
                       PARAMSOPERATION.REAL_WORLD | PARAMSOPERATION.MAXIMUM);

                // Largest scaled size the driver allows, read with the MAXIMUM operation.
                maxSize = new Size((int)parms.HScaled, (int)parms.VScaled);

                //Get the current video modes size and frequency
                parms.Size = Marshal.SizeOf(typeof(RGBCAPTUREPARMS));
                parms.Flags = RGBPARAMS.PARM_FORMAT |
                RGBPARAMS.PARM_PHASE | RGBPARAMS.PARM_BRIGHTNESS |
                RGBPARAMS.PARM_CONTRAST | RGBPARAMS.PARM_BLACKLEVEL |
                RGBPARAMS.PARM_SAMPLERATE | RGBPARAMS.PARM_SYNCEDGE;
                error = RGBCaptureGetParameters(hDevice, ref parms,
                       PARAMSOPERATION.REAL_WORLD | PARAMSOPERATION.DEFAULT);
                if (DatapathException.Failed(error))
                {
                    Dispose();
                    throw new DatapathException(error);
                }

                // Attempt to detect the source
                bool ok = Detect();
                // A detected, usable mode sends the full timing set plus the defaults read
                // earlier; otherwise only the 320 by 240 timings and scaled size are sent.
                if (ok && (parms.VideoTimings.Flags &
                    VDIF_FLAG.NOSIGNAL_OUTOFRANGE_UNRECOGNISABLE) == 0)
                {
                    // Update the capture Settings
                    parms.Flags = RGBPARAMS.PARM_FORMAT |
                        RGBPARAMS.PARM_VDIF_CLOCKS | RGBPARAMS.PARM_VDIF_FLAGS |
                        RGBPARAMS.PARM_VDIF_HTIMINGS | RGBPARAMS.PARM_VDIF_VTIMINGS |
                        RGBPARAMS.PARM_VDIF_DESCRIPTION | RGBPARAMS.PARM_PHASE |
                        RGBPARAMS.PARM_BRIGHTNESS | RGBPARAMS.PARM_CONTRAST |
                        RGBPARAMS.PARM_BLACKLEVEL | RGBPARAMS.PARM_SAMPLERATE |
                        RGBPARAMS.PARM_SYNCEDGE | RGBPARAMS.PARM_SCALED_SIZE;
                }
                else
                {
                    // Update the capture Settings
                    parms.VideoTimings.HorAddrTime = 320;
                    parms.VideoTimings.VerAddrTime = 240;
                    parms.Flags =
                        RGBPARAMS.PARM_VDIF_HTIMINGS | RGBPARAMS.PARM_VDIF_VTIMINGS |
                        RGBPARAMS.PARM_SCALED_SIZE;
                }

                // Scaled size equals the active area, so frames are captured unscaled: for a
                // detected 1024 by 768 mode HScaled is 1024 and VScaled is 768.
                parms.HScaled = parms.VideoTimings.HorAddrTime;
                parms.VScaled = parms.VideoTimings.VerAddrTime;
                // Sample rate is sent as zero whenever PARM_SAMPLERATE is among the flags, which
                // only happens in the detected-mode case.
                parms.SampleRate = 0;
                error = RGBCaptureSetParameters(hDevice, ref parms, PARAMSOPERATION.REAL_WORLD);
                if (DatapathException.Failed(error))
                {
                    Dispose();
                    throw new DatapathException(error);
                }

                // Reallocate buffers
                bufferSize = new Size((int)parms.VideoTimings.HorAddrTime, (int)parms.VideoTimings.VerAddrTime);
                VLog.Info("Datapath", String.Format("Capture Size: {0}", parms.VideoTimings.DescriptionAsciiChars));
                // Buffer dimensions follow the active area just applied, and the old buffers are
                // released before new ones register with the driver.
                ReallocateBuffers();

                // Capture is re-enabled only after buffers are registered, so the driver has
                // memory to write into.
                error = RGBCaptureEnable(hDevice, 1);
                if (DatapathException.Failed(error))
                {
                    Dispose();
                    throw new DatapathException(error);
                }

            }

            #endregion

            #region Device Handling

            /// <summary>
            /// Releases only the default-pool textures, which Direct3D 9 requires before a device
            /// reset; the system-memory surfaces and driver buffer registrations are kept.
            /// </summary>
            public void DeviceLost()
            {
                for (int i = 0; i < nBuffers; i++)
                {
                    if (buffers[i] != null)
                        buffers[i].DestroyD3D(false);
                }
            }

            /// <summary>
            /// Frees both buffers completely, including their driver registrations, because the
            /// render device they belong to is going away.
            /// </summary>
            public void DeviceDestroyed()
            {
                FreeBuffers();
            }

            /// <summary>
            /// Rebinds to the new render device and recreates default-pool textures. If any slot is
            /// empty, the buffers are rebuilt from scratch and the loop stops.
            /// </summary>
            public void DeviceReset(VDevice vDevice)
            {
                this.vDevice = vDevice;
                for (int i = 0; i < nBuffers; i++)
                {
                    if (buffers[i] != null)
                        buffers[i].CreateD3D(false);
                    else
                    {
                        ReallocateBuffers();
                        return;
                    }
                }
            }

            #endregion

            #region Buffers

            /// <summary>
            /// One capture slot: a system-memory surface stays locked so the driver can write into
            /// its memory, and a default-pool texture receives a copy after each completed frame.
            /// Methods lock on the buffer itself, which also serialises Direct3D rebuilds against
            /// Run's fill.
            /// </summary>
            class Buffer : IDisposable
            {
                DatapathDevice device;
                int width;
                int height;
                int numBytes;
                bool filled;

                Surface memSF;
                Texture defTX;
                Surface defSF;

                IntPtr memSFdata;

                /// <summary>
                /// Driver buffer index, -1 while no driver buffer is registered; Dispose releases
                /// it only when it is 0 or more.
                /// </summary>
                public int index;
                /// <summary>
                /// Previous Fill result, used so each status is logged once when it first appears
                /// rather than on every call.
                /// </summary>
                DatapathError lastErr;

                bool disposed = false;

                public Texture Texture { get { return defTX; } }

                /// <summary>
                /// Creates all Direct3D resources first, then registers the locked surface pointer
                /// with the driver. If registration fails, Dispose runs before the throw so
                /// surfaces are released.
                /// </summary>
                public Buffer(DatapathDevice device, int width, int height)
                {
                    this.device = device;
                    this.width = width;
                    this.height = height;
                    // Size in bytes of a tightly packed frame, for example 640 by 480 at 4 bytes
                    // per pixel is 1,228,800 bytes.
                    this.numBytes = width * height *
                        PixelFormatToBytesPerPixel[(int)device.pixelFormat];

                    // Allocate local resources
                    index = -1;
                    // Creates the system-memory surface only when all is true or it does not exist
                    // yet, so after a device reset the driver keeps writing to the same memory
                    // while only the texture is rebuilt.
                    CreateD3D(true);

                    // Allocate Datapath Buffer
                    DatapathError error = RGBCaptureUseMemoryBuffer(
                        this.device.hDevice, Lock(), numBytes, out index);
                    if (DatapathException.Failed(error))
                    {
                        Dispose();
                        throw new DatapathException(error);
                    }
                }

                /// <summary>
                /// Creates the system-memory surface when asked or missing, and always a fresh
                /// dynamic default-pool texture plus its top-level surface used as the copy target.
                /// </summary>
                public void CreateD3D(bool all)
                {
                    lock (this)
                    {
                        if (all || memSF == null)
                            memSF = Surface.CreateOffscreenPlain(device.vDevice.Device,
                                width, height,
                                PixelFormatToD3DFormat[(int)device.pixelFormat], Pool.SystemMemory);

                        defTX = new Texture(device.vDevice.Device, width, height, 1, Usage.Dynamic,
                            PixelFormatToD3DFormat[(int)device.pixelFormat], Pool.Default);
                        defSF = defTX.GetSurfaceLevel(0);
                    }
                }

                /// <summary>
                /// With all false, only the default-pool objects go, as needed for device loss;
                /// with all true the surface is unlocked and released as well.
                /// </summary>
                public void DestroyD3D(bool all)
                {
                    lock (this)
                    {
                        if (all)
                        {
                            Unlock();

                            if (memSF != null)
                                memSF.Dispose();
                            memSF = null;
                        }

                        if (defTX != null)
                            defTX.Dispose();
                        defTX = null;

                        if (defSF != null)
                            defSF.Dispose();
                        defSF = null;
                    }
                }

                /// <summary>
                /// Locks the system-memory surface once and caches the pointer; repeated calls
                /// return the cached pointer without locking again.
                /// </summary>
                private IntPtr Lock()
                {
                    if (memSF != null && memSFdata == IntPtr.Zero)
                        memSFdata = memSF.LockRectangle(LockFlags.None).Data.DataPointer;

                    return memSFdata;
                }
                /// <summary>
                /// Clears the cached pointer even when nothing was locked, so the next Lock maps
                /// the surface again.
                /// </summary>
                private void Unlock()
                {
                    if (memSF != null && memSFdata != IntPtr.Zero)
                        memSF.UnlockRectangle();
                    memSFdata = IntPtr.Zero;
                }

                public void Ready()
                {
                    Ready(numBytes);
                }

                /// <summary>
                /// Reports the buffer to the driver as ready for the given byte count, throwing on
                /// a failure code.
                /// </summary>
                public void Ready(int bytes)
                {
                    // Make sure the frame is filled
                    DatapathError error = RGBCaptureFrameBufferReady(
                        device.hDevice, index, bytes);
                    if (DatapathException.Failed(error))
                        DatapathException.Throw(error);
                }

                public bool Fill(bool upload)
                {
                    return Fill(upload, numBytes);
                }

                /// <summary>
                /// Relocks the surface, asks the driver to fill this buffer, then acts on the
                /// informational result. Only 1024 counts as a captured frame; the other known
                /// codes log a status change and return false, and 1026 also reconfigures capture.
                /// </summary>
                public bool Fill(bool upload, int fillBytes)
                {
                    filled = false;

                    // Lock for d3d
                    Lock();

                    // Get any updates
                    DatapathError error = RGBCaptureFillBuffer(
                        device.hDevice, index, fillBytes);
                    // Failure codes throw to Run, which logs them; informational results fall
                    // through to the switch.
                    if (DatapathException.Failed(error))
                        DatapathException.Throw(error);

                    // Copy onto the video card
                    switch ((int)error)
                    {
                        // Frame captured: when uploading, the surface is unlocked first, since a
                        // locked surface cannot be used as a copy source, then copied into the
                        // default-pool texture.
                        case 1024:
                            if (lastErr != error && VLog.IsDebugLevel)
                                VLog.Debug("Datapath", "Capturing");
                            if (upload)
                            {
                                Unlock();

                                if (memSF != null && defSF != null)
                                    device.vDevice.Device.UpdateSurface(memSF, defSF);
                            }
                            filled = true;
                            break;

                        case 1025:
                            if (lastErr != error)
                                VLog.Info("Datapath", "No Signal");
                            break;

                        case 1026:
                            if (lastErr != error)
                                VLog.Info("Datapath", "Mode Changed");
                            // Takes the device lock so SetupCapture does not interleave with Take,
                            // which locks the same object.
                            lock (device)
                                device.SetupCapture();
                            break;

                        case 1027:
                            if (lastErr != error)
                                VLog.Info("Datapath", "Internal Error");
                            break;

                        case 1028:
                            if (lastErr != error)
                                VLog.Info("Datapath", "Capture Error");
                            break;

                        default:
                            break;
                    }
                    // Stored after the switch so the log checks above compare against the previous
                    // call's result.
                    lastErr = error;

                    return filled;
                }

                ~Buffer()
                {
                    Dispose(false);
                }

                public void Dispose()
                {
                    Dispose(true);
                    GC.SuppressFinalize(this);
                }

                public bool Disposed { get { return disposed; } }

                /// <summary>
                /// Marks the buffer disposed, releases every Direct3D resource and unregisters the
                /// driver buffer if one was registered; with index -1 the release call is skipped.
                /// </summary>
                private void Dispose(bool disposing)
                {
                    disposed = true;
                    DestroyD3D(true);

                    // Free the RGB screen capture buffer
                    if (index >= 0)
                    {
                        RGBCaptureReleaseBuffer(device.hDevice, index);
                        index = -1;
                    }
                }
            }

            #endregion

            VDevice vDevice;

            // The RGB Capture Device
            IntPtr hDevice;

            /// <summary>
            /// Slots may be null before allocation, after FreeBuffers or when bufferSize is empty,
            /// so every user checks for null.
            /// </summary>
            Buffer[] buffers = new Buffer[nBuffers];
            /// <summary>
            /// Index handed out by the last Take; Run never refills it, so the texture the renderer
            /// holds is not overwritten. Starts at -1, meaning no buffer is protected.
            /// </summary>
            int lastTaken = -1;
            RGBCAPTURECAPS captureCaps;
            RGBCAPTUREPARMS parms;
            /// <summary>
            /// Index of the most recently completed buffer; Take returns its texture.
            /// </summary>
            int current = 0;
            Size maxSize;

            DatapathPixelFormat pixelFormat;
            Size bufferSize;
            Thread thread;

            /// <summary>
            /// Disposes each existing buffer and nulls its slot so later null checks see it as
            /// gone.
            /// </summary>
            private void FreeBuffers()
            {
                for (int i = 0; i < nBuffers; i++)
                {
                    if (buffers[i] != null)
                        buffers[i].Dispose();
                    buffers[i] = null;
                }
            }

            private void ReallocateBuffers()
            {
                // Reallocate a buffer
                FreeBuffers();
                AllocateBuffers();
            }

            /// <summary>
            /// Does nothing when bufferSize is empty, leaving every slot null. Otherwise both
            /// buffers are created at the same size and current goes back to 0.
            /// </summary>
            private void AllocateBuffers()
            {
                if (bufferSize.IsEmpty)
                    return;

                for (int i = 0; i < nBuffers; i++)
                {
                    buffers[i] = new Buffer(this, bufferSize.Width, bufferSize.Height);
                    current = 0;
                }
            }

            /// <summary>
            /// Reads the last detected mode, then runs detection. A no-signal flag returns false at
            /// once; otherwise a successful result is followed by a second detection, and only if
            /// that also succeeds are defaults filled in and scaling and offsets zeroed before
            /// returning true.
            /// </summary>
            private bool Detect()
            {
                parms.Size = Marshal.SizeOf(typeof(RGBCAPTUREPARMS));
                parms.Flags = RGBPARAMS.PARM_FORMAT |
                    RGBPARAMS.PARM_VDIF_CLOCKS | RGBPARAMS.PARM_VDIF_FLAGS |
                    RGBPARAMS.PARM_VDIF_HTIMINGS | RGBPARAMS.PARM_VDIF_VTIMINGS;

                // Get last detected mode
                DatapathError error = RGBCaptureGetParameters(hDevice, ref parms,
                       PARAMSOPERATION.REAL_WORLD | PARAMSOPERATION.DETECT);

                // Request mode detection, should return with quickly if already detected
                // and cache
                error = RGBCaptureDetectVideoMode(hDevice, 0, 0, ref parms.VideoTimings, false);
                if ((parms.VideoTimings.Flags & VDIF_FLAG.NOSIGNAL) == VDIF_FLAG.NOSIGNAL)
                    return false;

                // If detected, detect a second time
                if (error == DatapathError.NO_ERROR)
                {
                    // A second detection confirms the mode; a failure on either call returns false
                    // and the caller falls back to 320 by 240.
                    error = RGBCaptureDetectVideoMode(hDevice, 0, 0, ref parms.VideoTimings, false);
                    if (error == DatapathError.NO_ERROR)
                    {
                        // Ignore though, should be cached
                        DefaultsFromVDIF();
                        // Scaling and offsets are zeroed so the capture maps the active area
                        // directly.
                        parms.HorScale = 0;
                        parms.HorOffset = 0;
                        parms.VerOffset = 0;
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Loads default phase, brightness, contrast, sample rate and sync edge into parms,
            /// then derives black level from the detected timings.
            /// </summary>
            private void DefaultsFromVDIF()
            {
                parms.Size = Marshal.SizeOf(typeof(RGBCAPTUREPARMS));
                parms.Flags = RGBPARAMS.PARM_PHASE | RGBPARAMS.PARM_BRIGHTNESS |
                    RGBPARAMS.PARM_CONTRAST |
                    RGBPARAMS.PARM_SAMPLERATE | RGBPARAMS.PARM_SYNCEDGE;

                RGBCaptureGetParameters(IntPtr.Zero, ref parms,
                  PARAMSOPERATION.REAL_WORLD | PARAMSOPERATION.DEFAULT);

                // Half the horizontal front porch, rounded down: a front porch of 24 gives a black
                // level of 12, and 25 also gives 12.
                parms.BlackLevel = (int)parms.VideoTimings.HorFrontPorch / 2;
            }

            ~DatapathDevice()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Sets disposed first so Run's loop exits, waits up to one second for the thread and
            /// aborts it otherwise. Only then are buffers freed and the handle closed, because Run
            /// uses both.
            /// </summary>
            private void Dispose(bool disposing)
            {
                //Free managed resources
                disposed = true;
                if (thread != null && thread.IsAlive && !thread.Join(1000))
                    thread.Abort();
                thread = null;

                FreeBuffers();

                if (hDevice != IntPtr.Zero)
                {
                    RGBCaptureClose(hDevice);
                    hDevice = IntPtr.Zero;
                }
            }

            bool disposed = false;

            /// <summary>
            /// Capture loop, paced by the consumer: a new fill is attempted only after Take has
            /// bumped takeGeneration and while running is true, otherwise the loop sleeps 1 ms.
            /// Driver exceptions are logged and the loop carries on.
            /// </summary>
            private void Run()
            {
                int timeout = 0;
                while (!disposed)
                {
                    try
                    {
                        // Recording the generation before filling means several Take calls between
                        // fills cause only one capture.
                        if (running && takeGeneration != lastTakeGeneration)
                        {
                            lastTakeGeneration = takeGeneration;

                            //Next frame
                            int next = current;
                            do
                            {
                                // Cycles to the next slot, skipping the one the renderer holds.
                                // With two buffers, current 0 and lastTaken 1, the first step
                                // lands on 1, which is skipped, so slot 0 is refilled.
                                next = (next + 1) % nBuffers;
                            } while (next == lastTaken);

                            // Counts fill attempts since the last captured frame; after 501
                            // attempts without one, Signal turns false until a frame arrives.
                            timeout++;
                            if (timeout > 500)
                                signal = false;

                            if (buffers[next] != null)
                            {
                                // Locking the buffer serialises the fill with Direct3D resource
                                // rebuilds, which lock the same buffer.
                                lock (buffers[next])
                                {
                                    if (buffers[next].Fill(true))
                                    {
                                        // Signal, timeout and current change together under the
                                        // device lock so Take never reads a half-updated current.
                                        lock (this)
                                        {
                                            signal = true;
                                            timeout = 0;
                                            current = next;
                                        }

                                    }
                                    else
                                        Thread.Sleep(1);
                                }
                            }
                            else
                                Thread.Sleep(1);
                        }
                        else
                            Thread.Sleep(1);
                    }
                    catch (ThreadAbortException) { }
                    catch (Exception ex)
                    {
                        // The runtime re-raises a thread abort at the end of its catch, so the
                        // thread still ends; any other exception is logged without a popup and the
                        // loop goes on.
                        VLog.Error("Datapath", "Frame tranfer failed", ex, VPopup.Never);
                    }
                }
            }

            /// <summary>
            /// Take increments this counter, and Run compares it against lastTakeGeneration to
            /// decide whether to capture; wrap-around only needs the two values to differ.
            /// </summary>
            uint takeGeneration;
            uint lastTakeGeneration;
            /// <summary>
            /// Returns the texture of the newest completed buffer, or null if that slot is empty,
            /// and marks the slot as taken so Run will not refill it while the renderer uses it.
            /// </summary>
            public Texture Take()
            {
                takeGeneration++;

                Texture ret;
                lock (this)
                {
                    int curr = current;
                    if (buffers[curr] != null)
                    {
                        lastTaken = curr;
                        ret = buffers[curr].Texture;
                    }
                    else
                        ret = null;
                }

                return ret;
            }

            /// <summary>
            /// False from construction until Continue, so the device captures nothing until the
            /// owner resumes it.
            /// </summary>
            bool running;
            bool signal;

            public bool Running { get { return running; } }
            public bool Signal { get { return signal; } }

            public void Pause() { running = false; }
            public void Continue() { running = true; }

        }

        /// <summary>
        /// The device is owned by this instance and disposed with it; null after disposal or before
        /// construction completes.
        /// </summary>
        private DatapathDevice datapath;

        /// <summary>
        /// Last texture obtained in DoFrame; it belongs to a capture buffer and is only borrowed
        /// here.
        /// </summary>
        private Texture texture;

        #region NativeVideoDevice

        /// <summary>
        /// Adds one entry per board the driver reported, and none if the driver is unavailable.
        /// Identifiers have the form "DATAPATH,n", which the constructor parses back to the board
        /// index.
        /// </summary>
        public static void FillDeviceList(List<NativeVideoDeviceDescriptor> list)
        {
            if (!DatapathDevice.Available)
                return;

            int devices = DatapathDevice.DeviceCount;
            for (int i = 0; i < devices; ++i)
            {
                string name = String.Format("Datapath {0}", i);
                string identifier = String.Format("DATAPATH,{0}", i);

                list.Add(new NativeVideoDeviceDescriptor(name, identifier));
            }
        }

        /// <summary>
        /// Shows the configuration dialog. On OK the dialog's config is returned; on any other
        /// result the current config is returned unchanged along with Cancel. A config that is not
        /// a NativeDatapathConfig reaches the form as null.
        /// </summary>
        public static DialogResult EditNoneDirectShowConfig(IWin32Window parent, object currentConfig, out object newConfig)
        {
            var form = new Zalrafen.Video.nv_Datapath_Config();
            form.SetConfig(currentConfig as NativeDatapathConfig);

            var ret = form.ShowDialog(parent);
            if (ret == DialogResult.OK)
            {
                newConfig = form.GetConfig();
                return DialogResult.OK;
            }
            else
            {
                newConfig = currentConfig;
                return DialogResult.Cancel;
            }
        }

        public NativeDatapath(string deviceName, VDevice vDevice, NativeDatapathConfig config)
            : base(deviceName, vDevice)
        {
            // The board index is the text after the first comma, for example "DATAPATH,1" opens
            // board 1; a name without a comma or a numeric part throws here.
            string[] identifier = deviceName.Split(',');
            int index = Int32.Parse(identifier[1]);

            // RGB888 is used unless the config asks for RGB555 or RGB565; a null config keeps
            // RGB888.
            DatapathPixelFormat pixelFormat = DatapathPixelFormat.RGB888;

            if (config != null && config.PixelFormat == DatapathPixelFormat.RGB555)
                pixelFormat = DatapathPixelFormat.RGB555;

            if (config != null && config.PixelFormat == DatapathPixelFormat.RGB565)
                pixelFormat = DatapathPixelFormat.RGB565;

            datapath = DatapathDevice.OpenDevice(index, pixelFormat, vDevice);
        }

        public override bool ShouldDisposeByVResource { get { return true; } }
        /// <summary>
        /// Disposal goes through NativeVideo by device name rather than directly.
        /// </summary>
        public override void DisposeByVResource() { NativeVideo.Destroy(DeviceName); }

        /// <summary>
        /// Disposes the capture device, which stops its thread and closes the board, before the
        /// base class cleans up; the borrowed texture is only dropped.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (datapath != null)
                datapath.Dispose();
            datapath = null;
            texture = null;

            base.Dispose(disposing);
        }

        public override Texture Texture { get { return texture; } }

        public override void Pause() { if (datapath != null) datapath.Pause(); }
        public override void Continue() { if (datapath != null) datapath.Continue(); }

        /// <summary>
        /// Checked in order: no device is NotAvailable, paused is Stopped, no recent frame is
        /// NoSignal, otherwise Running.
        /// </summary>
        public override Broadcast.NoneDirectShowVideoInputStatus Status
        {
            get
            {
                if (datapath == null)
                    return Broadcast.NoneDirectShowVideoInputStatus.NotAvailable;
                if (!datapath.Running)
                    return Broadcast.NoneDirectShowVideoInputStatus.Stopped;
                if (!datapath.Signal)
                    return Broadcast.NoneDirectShowVideoInputStatus.NoSignal;

                return Broadcast.NoneDirectShowVideoInputStatus.Running;
            }
        }

        public override bool TransformApply { get { return false; } }
        public override SlimDX.Matrix TransformMatrix { get { return MatrixEx.Identity; } }

        /// <summary>
        /// Takes a new texture only while a render device exists; each call also lets the capture
        /// thread fill the next buffer.
        /// </summary>
        public override void DoFrame(VRenderer renderer)
        {
            if (datapath != null && vDevice != null && vDevice.Device != null)
                texture = datapath.Take();
        }

        /// <summary>
        /// Forwards device loss so default-pool textures are released before the reset.
        /// </summary>
        protected override void DeviceLost()
        {
            if (datapath != null)
                datapath.DeviceLost();
        }

        /// <summary>
        /// The render device is about to be replaced, so buffers tied to it are freed entirely.
        /// </summary>
        protected override void OnVDeviceChanging()
        {
            if (datapath != null)
                datapath.DeviceDestroyed();
            base.OnVDeviceChanging();
        }

        /// <summary>
        /// Rebuilds textures, or whole buffers, for the new render device.
        /// </summary>
        protected override void OnVDeviceChanged()
        {
            if (datapath != null)
                datapath.DeviceReset(vDevice);
            base.OnVDeviceChanged();
        }

        protected override void DeviceDestroyed()
        {
            if (datapath != null)
                datapath.DeviceDestroyed();
        }

        protected override void DeviceReset()
        {
            if (datapath != null)
                datapath.DeviceReset(vDevice);
        }

        #endregion
    }
}
