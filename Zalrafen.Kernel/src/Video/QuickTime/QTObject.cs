/*
 * Declares the QuickTime for Windows interop layer and a disposable base class for objects that
 * wrap QuickTime resources. The nested QT class holds the P/Invoke declarations for
 * QTMLClient.dll, plus the structs and enums they marshal and small helpers for FourCC codes and
 * CoreFoundation values. Its static constructor runs on first use of QT and tries to start
 * QuickTime once per process; every later call depends on the Initialized flag it leaves behind.
 * QTObject roots itself with a GCHandle until it is disposed. Subclasses supply a native Handle,
 * and the implicit IntPtr conversion lets any QTObject be passed straight into the imports.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Microsoft.Win32;


namespace Zalrafen.Video.QuickTime
{
  /// <summary>
  /// Base for managed wrappers around native QuickTime objects; on its own it exposes only
  /// availability, a GCHandle and a zero Handle.
  /// </summary>
  public class QTObject : IDisposable
  {
    #region QT

    /// <summary>
    /// Static holder for all native entry points; its static constructor sets up QuickTime before
    /// any member of this class is used.
    /// </summary>
    protected static class QT
    {
      /// <summary>
      /// Set to true only as the last step of the static constructor, so any early return or
      /// exception leaves it false.
      /// </summary>
      public static bool Initialized;
      /// <summary>
      /// Filled by the Gestalt call during initialization and left at 0 when initialization stops
      /// early.
      /// </summary>
      public static int Version;
      /// <summary>
      /// The "qtim" selector packed into an int by EncodeFourCC; it is computed before the try
      /// block, so it is set even when QuickTime is not found.
      /// </summary>
      public static int gestaltQuickTime;

      /// <summary>
      /// Runs once, on the first access to any member of QT, and tries to bring QuickTime up for
      /// the whole process. Nothing in it throws to the caller: failures just return or print the
      /// exception message, and callers learn the outcome from Initialized.
      /// </summary>
      static QT()
      {
        gestaltQuickTime = EncodeFourCC("qtim");
        
        try
        {
          // The imports use 32-bit layouts (4-byte pointer values, IntPtr built from Int32), so a
          // 64-bit process stops here with Initialized false.
          if (!Zalrafen.License.LicInfo.OS.ProcessIs32) return;

          // A missing key gives null rather than an exception, which is handled on the next line.
          RegistryKey QT_REG = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Apple Computer, Inc.\QuickTime");
          if (QT_REG == null) return;
          object o = QT_REG.GetValue("Version");
          // Continues only when the registry Version value is stored as an int of at least
          // 120586240; a string value or a smaller number ends initialization.
          if (!(o is int && ((int)o >= 120586240))) return;
          // The order matters here: the library is initialized first, then queried with Gestalt,
          // and only then is the Movie Toolbox entered. A thrown exception at any step skips the
          // Initialized assignment.
          InitializeQTML(0);
          Gestalt(gestaltQuickTime, out Version);
          EnterMovies();
          Initialized = true;
        }
        catch (Exception ex)
        {
          // Only the message reaches the console; the exception is swallowed so that type
          // initialization of QT cannot fail.
          System.Console.WriteLine(ex.Message);
        }

      }



      /// <summary>
      /// Guard for callers that need QuickTime. When initialization did not complete, it throws
      /// InvalidOperationException, with a 64-bit message if the process is not 32-bit and a
      /// not-found message otherwise.
      /// </summary>
      public static void CheckQT()
      {
        if (!Initialized)
        {
          // This repeats the check from the static constructor so the exception text can tell a
          // 64-bit process apart from a missing or too old installation.
          if (!Zalrafen.License.LicInfo.OS.ProcessIs32) 
            throw new InvalidOperationException("Quicktime doesn't support 64 bit OS");
          
          throw new InvalidOperationException("Quicktime not found. Please install Quicktime 7.3 or higher");
        }
      }

      #region Qt imports
      // DLL interface with QuickTime

      #region 32 / 64 bit general

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern double Fix2X(int Fixed);

      /// <summary>
      /// Counterpart of Fix2X, producing the QuickTime Fixed value expected by the rateFixed
      /// parameters below, where X2Fix(1.0) yields 65536.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int X2Fix(double X);

      /// <summary>
      /// Builds a CFDictionary from parallel key and value arrays, which are marshaled as plain
      /// pointer arrays; numValues should equal their length.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr CFDictionaryCreate(IntPtr allocator, [In, MarshalAs(UnmanagedType.LPArray)] IntPtr[] keys, [In, MarshalAs(UnmanagedType.LPArray)] IntPtr[] values, int numValues, IntPtr keyCallBacks, IntPtr valueCallBacks);

      /// <summary>
      /// Looks up a track of the movie by index, returning a raw track pointer.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr GetMovieIndTrack(IntPtr movie, int index);


      /// <summary>
      /// Looks up a track by index among the tracks matching a FourCC, where flags choose how that
      /// FourCC is read (media type or characteristic) and whether disabled tracks count.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr GetMovieIndTrackType(IntPtr movie, int index, int trackTypeFourCC, MediaHandlerFlags flags);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr GetTrackMedia(IntPtr track);

      /// <summary>
      /// The U1 return attribute reads the native result as a single byte, which matches a one-byte
      /// Boolean return.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      [return: MarshalAs(UnmanagedType.U1)]
      public static extern bool GetTrackEnabled(IntPtr track);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetTrackEnabled(IntPtr track, bool enabled);
      

      /// <summary>
      /// Bit flags combined into the flags argument of GetMovieIndTrackType.
      /// </summary>
      [Flags]
      public enum MediaHandlerFlags
      {
        movieTrackMediaType = 1 << 0,
        movieTrackCharacteristic = 1 << 1,
        movieTrackEnabledOnly = 1 << 2
      }

      /// <summary>
      /// Returns the media handler for a media; MediaHasCharacteristic and MediaGetPublicInfo take
      /// this handler, not the media itself.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr GetMediaHandler(IntPtr media);


      /// <summary>
      /// The media type comes back as a FourCC int that DecodeFourCC can turn into text; the two
      /// name buffers are passed as raw pointers the caller supplies.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void GetMediaHandlerDescription(IntPtr media, out int /*OSType*/ mediaType, /*completeAt StringPtr*/ IntPtr creatorName, /*completeAt StringHandle*/ IntPtr CreatorManufacturer);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetMediaSampleCount(IntPtr media);
      
      /// <summary>
      /// The display duration comes back as a 64-bit value, unlike the 32-bit GetMovieDuration.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern long GetMediaDisplayDuration(IntPtr media);
      
      /// <summary>
      /// Units per second for the media's time values; dividing GetMediaDisplayDuration by it gives
      /// seconds.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetMediaTimeScale(IntPtr media);
      
      /// <summary>
      /// The characteristic is a FourCC built with EncodeFourCC, and the answer arrives in value
      /// while the return carries the error code.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr MediaHasCharacteristic(IntPtr mediaHandler, int characteristicFourCC, out int value);

      /// <summary>
      /// The selector is a FourCC and the result is written into the referenced int, so dataSize
      /// should be 4 to match it.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr MediaGetPublicInfo(IntPtr mediaHandler, int selectorFourCC, ref int Fixed, int dataSize);

      /// <summary>
      /// Must be the first QuickTime call; the static constructor makes it with 0.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr InitializeQTML(int dummy);

      /// <summary>
      /// The selector comes from EncodeFourCC, for example gestaltQuickTime, and the answer is
      /// written to version.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr Gestalt(int selector, out int version);

      /// <summary>
      /// Entered once from the static constructor after InitializeQTML; ExitMovies is the matching
      /// shutdown call.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr EnterMovies();

      /// <summary>
      /// Per-thread variant for code that drives movies from threads other than the one that called
      /// EnterMovies.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr EnterMoviesOnThread(int flags);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr ExitMovies();

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr ExitMoviesOnThread();

      /// <summary>
      /// Resolves a CoreFoundation global constant by its symbol name, marshaled as an ANSI string;
      /// kCFAllocatorDefault below wraps this.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr QTGetCFConstant([MarshalAs(UnmanagedType.LPStr)]string cfGlobalConstantKey);

      /// <summary>
      /// One entry of the property arrays passed to NewMovieFromProperties, with fields laid out in
      /// the order the native struct expects. Each constructor allocates a 4-byte unmanaged block
      /// for the value, and Dispose frees that block, so a default-constructed element (address
      /// zero) frees nothing.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      public struct QTNewMoviePropertyElement : IDisposable
      {
        private int propClass;
        private int propID;
        private int propValueSize;
        private IntPtr propValueAddress;
        private OSStatus propStatus;
        /// <summary>
        /// Frees only the value block allocated by the constructor, using the matching CoTaskMem
        /// allocator.
        /// </summary>
        public void Dispose()
        {
          if (propValueAddress != IntPtr.Zero)
            Marshal.FreeCoTaskMem(propValueAddress);
        }
        /// <summary>
        /// Boolean property: a 4-byte block is allocated, but only its first byte is written and
        /// the size is reported as 1.
        /// </summary>
        public QTNewMoviePropertyElement(int propClass, int propID, bool b)
        {
          this.propClass = propClass;
          this.propID = propID;
          this.propValueSize = 1;
          this.propValueAddress = Marshal.AllocCoTaskMem(4);
          Marshal.WriteByte(propValueAddress, b ? (byte)1 : (byte)0);
          this.propStatus = OSStatus.Ok;
        }
        /// <summary>
        /// String property: the block holds the CFString pointer returned by GetCfString, and its
        /// size of 4 matches a pointer in the 32-bit process this code requires.
        /// </summary>
        public QTNewMoviePropertyElement(int propClass, int propID, string cfString)
        {
          this.propClass = propClass;
          this.propID = propID;
          this.propValueSize = 4;
          this.propValueAddress = Marshal.AllocCoTaskMem(4);
          Marshal.WriteIntPtr(propValueAddress, GetCfString(cfString));
          this.propStatus = OSStatus.Ok;
          
        }
        /// <summary>
        /// Reference property: stores an existing native pointer, such as a data reference or
        /// visual context, in the value block.
        /// </summary>
        public QTNewMoviePropertyElement(int propClass, int propID, IntPtr qtRef)
        {
          this.propClass = propClass;
          this.propID = propID;
          this.propValueSize = 4;
          this.propValueAddress = Marshal.AllocCoTaskMem(4);
          Marshal.WriteIntPtr(propValueAddress, qtRef);
          this.propStatus = OSStatus.Ok;
        }
      };

      /// <summary>
      /// Numbering of the CoreFoundation CFNumberType constants; only FloatType and IntType are
      /// used, by the CFNumber helpers.
      /// </summary>
      private enum CFNumberType
      {
        SInt8Type = 1,
        SInt16Type = 2,
        SInt32Type = 3,
        SInt64Type = 4,
        Float32Type = 5,
        Float64Type = 6,
        CharType =  7,
        ShortType = 8,
        IntType =   9,
        LongType =  10,
        LongLongType = 11,
        FloatType =  12,
        DoubleType = 13,
        CFIndexType = 14
      };

      /// <summary>
      /// length is a count of UTF-16 characters, and GetCfString passes str.Length for it.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr CFStringCreateWithCharacters(IntPtr allocator, [MarshalAs(UnmanagedType.LPWStr)] string str, int length);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      private static extern IntPtr CFNumberCreate(IntPtr allocator, CFNumberType type, ref float value);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      private static extern IntPtr CFNumberCreate(IntPtr allocator, CFNumberType type, ref int value);
      #endregion

      #region 32 bit only methods
      /// <summary>
      /// Turns a CFString path into a data reference and its type; the two outputs go together into
      /// NewMovieFromDataRef.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr QTNewDataReferenceFromFullPathCFString(IntPtr cfStrFilePath, QTPathStyle pathStyle, uint flags, out IntPtr outDataRef, out int outDataRefType);


      /// <summary>
      /// Opens a movie from a data reference; flags are NewMovie values combined with bitwise or.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr NewMovieFromDataRef(out IntPtr movie, NewMovie flags, out short id, IntPtr dataRef, int dataRefType);


      /// <summary>
      /// Opens a movie from an array of property elements; the counts must match the array lengths,
      /// and the In/Out marshaling copies the status fields back after the call.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus NewMovieFromProperties(
         int inputPropertyCount,
        [In, Out, MarshalAs(UnmanagedType.LPArray)] QTNewMoviePropertyElement[] inputProperties,
         int outputPropertyCount,
        [In, Out, MarshalAs(UnmanagedType.LPArray)] QTNewMoviePropertyElement[] outputProperties,
         out IntPtr theMovie);

      /// <summary>
      /// Enables or disables the movie; GetMovieActive reads the state back as a one-byte Boolean.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetMovieActive(IntPtr movie, bool active);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      [return: MarshalAs(UnmanagedType.U1)]
      public static extern bool GetMovieActive(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void StartMovie(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void StopMovie(IntPtr movie);

      /// <summary>
      /// The time is in the movie's time scale, and the rate is a Fixed value from X2Fix.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr PrerollMovie(IntPtr movie, int timevalue, int rateFixed);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void GoToBeginningOfMovie(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void GoToEndOfMovie(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      [return: MarshalAs(UnmanagedType.U1)]
      public static extern bool IsMovieDone(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      [return: MarshalAs(UnmanagedType.U1)]
      public static extern bool GetMoviePreviewMode(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetMoviePreviewMode(IntPtr movie, bool isPreview);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void ShowMoviePoster(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetMoviePosterTime(IntPtr movie);

      /// <summary>
      /// Returns both the graphics port and the device handle of the movie.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void GetMovieGWorld(IntPtr movie, out IntPtr port, out IntPtr gdh);

      /// <summary>
      /// Same entry point with the device argument typed as IntPtr, so a caller that only wants the
      /// port can pass IntPtr.Zero instead of an out variable.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void GetMovieGWorld(IntPtr movie, out IntPtr port, IntPtr NULL);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetMovieGWorld(IntPtr movie, IntPtr port, IntPtr gdh);

      /// <summary>
      /// Binds the movie to a clock component; the third argument is passed straight through as a
      /// raw pointer.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetMovieMasterClock(IntPtr movie, IntPtr clockMeister, IntPtr slaveZero);

      /// <summary>
      /// The returned time base is the handle for all the TimeBase calls that follow.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr GetMovieTimeBase(IntPtr movie);

    
      /// <summary>
      /// The scale argument selects the units of the returned time; the same time is both returned
      /// as an int and written to tr.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetTimeBaseTime(IntPtr tb, int scale, out QTTime tr);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetTimeBaseTime(IntPtr tb, ref QTTime tr);

      /// <summary>
      /// Reads the loop and palindrome flags described by QTTimeBaseFlags.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern QTTimeBaseFlags GetTimeBaseFlags(IntPtr timeBase);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetTimeBaseFlags(IntPtr timeBase, QTTimeBaseFlags flags);

      /// <summary>
      /// Rates here are Fixed values, so Fix2X converts them to doubles.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetTimeBaseRate(IntPtr tb);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetTimeBaseRate(IntPtr tb, int rateFixed);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetTimeBaseStartTime(IntPtr tb, int scale, out QTTime tr);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetTimeBaseStartTime(IntPtr tb, ref QTTime tr);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetTimeBaseStopTime(IntPtr tb, int scale, out QTTime tr);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetTimeBaseStopTime(IntPtr tb, ref QTTime tr);

      /// <summary>
      /// Gives the movie up to msToUse milliseconds of processing; playback advances only as often
      /// as this is called.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void MoviesTask(IntPtr movie, int msToUse);

      /// <summary>
      /// Releases a movie created by NewMovieFromDataRef or NewMovieFromProperties.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void DisposeMovie(IntPtr movie);

      /// <summary>
      /// Goes from a GWorld to its PixMap; the pixel address from GetPixBaseAddr is read between
      /// LockPixels and UnlockPixels.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr GetGWorldPixMap(IntPtr gWorld);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr GetPixBaseAddr(IntPtr pixMap);

      /// <summary>
      /// The one-byte Boolean result reports whether the pixels were locked.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      [return: MarshalAs(UnmanagedType.U1)]
      public static extern bool LockPixels(IntPtr pixMap);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void UnlockPixels(IntPtr pixMap);

      /// <summary>
      /// The time is written into currentTime, and the same value is returned in the movie's time
      /// scale.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetMovieTime(IntPtr movie, out QTTime currentTime);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetMovieTime(IntPtr movie, ref QTTime currentTime);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetMovieRate(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetMovieRate(IntPtr movie, int rate);

      /// <summary>
      /// Units per second of the movie; dividing GetMovieDuration or GetMovieTime by it gives
      /// seconds.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetMovieTimeScale(IntPtr movie);

      /// <summary>
      /// Fills a QuickDraw Rect whose Size property gives the natural width and height.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void GetMovieNaturalBoundsRect(IntPtr movie, ref Rect naturalBounds);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetMovieDuration(IntPtr movie);

      /// <summary>
      /// Returns a picture handle; GetDIBFromPICT converts such a handle into a device-independent
      /// bitmap.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr GetMoviePosterPict(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr GetDIBFromPICT(IntPtr picHandle);

      /// <summary>
      /// The preferred rate is a Fixed value, just as in GetMovieRate.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int GetMoviePreferredRate(IntPtr movie);
      #endregion

      #region QT4 imports

      /// <summary>
      /// Creates an audio context for a device UID, typically a CFString, and writes it to the out
      /// parameter. SetMovieAudioContext attaches it to a movie, and QTAudioContextRelease frees
      /// it.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus QTAudioContextCreateForAudioDevice(IntPtr allocator, IntPtr audioDeviceUID, IntPtr options, out IntPtr newAudioContextOut);

      //! Releases the context created by QTAudioContextCreateForAudioDevice.
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void QTAudioContextRelease(IntPtr audioContextOut);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus SetMovieAudioContext(IntPtr movie, IntPtr audioContextRef);

      /// <summary>
      /// Starts an audio extraction session. The session goes to the property and FillBuffer calls
      /// below and is closed with MovieAudioExtractionEnd.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionBegin(IntPtr movie, uint flags, out IntPtr outSession);

      /// <summary>
      /// Reports the type, byte size and flags of a property, so a caller can pick the matching
      /// typed overload below.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionGetPropertyInfo(IntPtr session, int inPropClass, int inPropID, out int outPropType,
      out int outPropValueSize, out int outPropertyFlags);

      /// <summary>
      /// Typed overloads of the get and set property calls differ only in the managed type of the
      /// value; inPropValueSize must give the size of that value.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionGetProperty(IntPtr session, int inPropClass, int inPropID,
      int inPropValueSize, out QTTime outPropValueAddress, out int outPropValueSizeUsed);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionSetProperty(IntPtr session, int inPropClass, int inPropID,
      int inPropValueSize, ref QTTime inPropValueAddress);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionGetProperty(IntPtr session, int inPropClass, int inPropID,
      int inPropValueSize, out bool outPropValueAddress, out int outPropValueSizeUsed);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionSetProperty(IntPtr session, int inPropClass, int inPropID,
      int inPropValueSize, ref bool inPropValueAddress);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionGetProperty(IntPtr session, int inPropClass, int inPropID,
      int inPropValueSize, out uint outPropValueAddress, out int outPropValueSizeUsed);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionSetProperty(IntPtr session, int inPropClass, int inPropID,
      int inPropValueSize, ref uint inPropValueAddress);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionEnd(IntPtr session);

      /// <summary>
      /// ioNumFrames receives the number of frames written into the buffer list at ioData, and
      /// outFlags reports the session state.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus MovieAudioExtractionFillBuffer(IntPtr session, out uint ioNumFrames, IntPtr ioData, out uint outFlags);

      #region Visual contexts
      /// <summary>
      /// Sends the movie's frames to a visual context, such as one made by
      /// QTDirect3DTextureContextCreate, instead of to a GWorld.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus SetMovieVisualContext(IntPtr movie, IntPtr visualContext);
      #endregion
      #endregion

      #region Component Manager imports
      #region typedefs
      /// <summary>
      /// Entry point signature for a component registered from managed code. The delegate passed to
      /// RegisterComponent must stay referenced by the caller, because the marshaled function
      /// pointer does not keep it alive.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate int ComponentRoutine(IntPtr p, IntPtr storage);

      /// <summary>
      /// Matching criteria for FindNextComponent and RegisterComponent; Type, SubType and
      /// Manufacturer are FourCCs from EncodeFourCC.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct ComponentDescription
      {
        public int Type;
        public int SubType;
        public int Manufacturer;
        public int Flags;
        public int FlagsMask;
      }

      /// <summary>
      /// Standard component selectors are negative, which keeps them apart from the positive
      /// component-specific selectors such as ClockFunction.
      /// </summary>
      public enum ComponentFunction : short
      {
        OpenSelect = -1,
        CloseSelect = -2,
        CanDoSelect = -3,
        VersionSelect = -4,
        RegisterSelect = -5,
        TargetSelect = -6,
        UnregisterSelect = -7,
        GetMPWorkFunctionSelect = -8,
        ExecuteWiredActionSelect = -9,
        GetPublicResourceSelect = -10
      }

      /// <summary>
      /// Selector values a registered clock component receives in ComponentParameters.what.
      /// </summary>
      public enum ClockFunction
      {
        GetTimeSelect = 1,
        NewCallBackSelect = 2,
        DisposeCallBackSelect = 3,
        CallMeWhenSelect = 4,
        CancelCallBackSelect = 5,
        RateChangedSelect = 6,
        TimeChangedSelect = 7,
        SetTimeBaseSelect = 8,
        StartStopChangedSelect = 9,
        GetRateSelect = 10,
        GetTimesForRateChangeSelect = 11
      }

      /// <summary>
      /// Managed view of the parameter block a component routine receives. The getters read
      /// little-endian values from P at an offset and return a default when the offset plus the
      /// value's width exceeds paramSize. Because paramSize is a byte of at most 255 and P has 256
      /// bytes, any read that passes the check stays inside P.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct ComponentParameters
      {
        private byte flags;
        public byte paramSize;

        /// <summary>
        /// The raw what field viewed as a ComponentFunction, for comparing with the standard
        /// selectors.
        /// </summary>
        public ComponentFunction ComponentFunction { get { return (ComponentFunction)what; } }
        public short what;

        /// <summary>
        /// The parameter bytes that follow the header; offsets in the getters count from the start
        /// of this array, not of the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] P;
        /// <summary>
        /// Reads a 32-bit value as a pointer, which suits the 32-bit process this code requires;
        /// with paramSize 8, offset 4 reads bytes 4 to 7, while offset 6 returns IntPtr.Zero.
        /// </summary>
        public IntPtr GetIntPtr(int offset)
        {
          if (paramSize >= (offset + 4))
            return new IntPtr(BitConverter.ToInt32(P, offset));
          else
            return IntPtr.Zero;
        }

        /// <summary>
        /// With paramSize 4, offset 0 reads the first four bytes, while offset 1 needs 5 bytes and
        /// returns 0.
        /// </summary>
        public int GetInt32(int offset)
        {
          if (paramSize >= (offset + 4))
            return BitConverter.ToInt32(P, offset);
          else
            return 0;
        }

        /// <summary>
        /// Needs two bytes within paramSize; for example, offset 2 requires a paramSize of at least
        /// 4.
        /// </summary>
        public short GetInt16(int offset)
        {
          if (paramSize >= (offset + 2))
            return BitConverter.ToInt16(P, offset);
          else
            return 0;
        }

        /// <summary>
        /// Any nonzero byte reads as true; a byte beyond paramSize reads as false.
        /// </summary>
        public bool GetBoolean(int offset)
        {
          if (paramSize >= (offset + 1))
            return BitConverter.ToBoolean(P, offset);
          else
            return false;
        }

        /// <summary>
        /// The component instance stored in the first four bytes of P.
        /// </summary>
        public IntPtr Instance { get { return GetIntPtr(0); } }
      }

      /// <summary>
      /// Flags for RegisterComponent; No registers the component only for the calling application.
      /// </summary>
      [Flags]
      public enum RegisterComponentFlags : short
      {
        No = 0,
        Global = 0x0001,
        Duplicates = 0x0002,
        AfterExisting = 0x0004,
        AliasesOnly = 0x0008
      }
      #endregion

      /// <summary>
      /// Registers a managed routine as a component, returning the component or zero; name, info
      /// and icon are raw handles the caller may pass.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr RegisterComponent(ref ComponentDescription cd,
        [MarshalAs(UnmanagedType.FunctionPtr)]
      ComponentRoutine componentEntryPoint, RegisterComponentFlags global, IntPtr componentName, IntPtr componentInfo, IntPtr componentIcon);

      /// <summary>
      /// Forwards the original parameter block to another component instance, letting a managed
      /// component pass selectors on unchanged.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int DelegateComponentCall(IntPtr originalParams, IntPtr cInstance);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int CallComponentFunctionWithStorage(IntPtr storage, IntPtr p, IntPtr func);

      /// <summary>
      /// Iterates the components matching cd; start with IntPtr.Zero and pass each result back in
      /// to get the next one.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr FindNextComponent(IntPtr component, ref ComponentDescription cd);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr OpenComponent(IntPtr component);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr OpenDefaultComponent(int cType, int cSubType);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr CloseComponent(IntPtr componentInstance);

      /// <summary>
      /// Takes over a component so calls can be forwarded to it; UncaptureComponent undoes this.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr CaptureComponent(IntPtr capturedComponent, IntPtr capturingComponent);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr UncaptureComponent(IntPtr component);
      #endregion

      #region Memory Manager imports
      /// <summary>
      /// Classic Memory Manager allocators: a handle from NewHandle goes back through
      /// DisposeHandle, and a pointer from NewPtr or NewPtrClear goes back through DisposePtr.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr NewHandle(int size);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr NewPtr(int size);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr NewPtrClear(int size);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void DisposeHandle(IntPtr handle);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void DisposePtr(IntPtr handle);
      #endregion

      #region C# specific implementations
      /// <summary>
      /// Attaches a storage pointer to a component instance; it is the storage value a
      /// ComponentRoutine receives.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetComponentInstanceStorage(IntPtr aComponentInstance, IntPtr theStorage);
      #endregion

      #region Time Base Callback imports
      /// <summary>
      /// Bits a clock component reports for the time base changes it wants to hear about; All
      /// combines the three into 7.
      /// </summary>
      [Flags]
      public enum QTCallBackFlags : int
      {
        None = 0,
        NeedsRateChanges = 1,
        NeedsTimeChanges = 2,
        NeedsStartStopChanges = 4,
        All = NeedsRateChanges |
              NeedsStartStopChanges |
              NeedsTimeChanges
      }
      /// <summary>
      /// Creates a callback on a time base; the low four bits of cbType pick the kind of event, and
      /// higher bits pick the execution context.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr NewCallBack(IntPtr tb, QTCallBackType cbType);

      /// <summary>
      /// AtTime through AtTimeBaseDisposed fill the 0xF TypeMask field. AtInterrupt is -32768,
      /// which as a short is bit 15 (0x8000), and AtDeferredTask is bit 14 (0x4000).
      /// </summary>
      [Flags]
      public enum QTCallBackType : short
      {
        AtTime = 1,
        AtRate = 2,
        AtTimeJump = 3,
        AtExtremes = 4,
        AtTimeBaseDisposed = 5,

        TypeMask = 0xF,

        AtInterrupt = -32768,
        AtDeferredTask = 1 << 14
      }

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void DisposeCallBack(IntPtr cb);

      /// <summary>
      /// Arms a callback made by NewCallBack; RemoveCallBackFromTimeBase disarms it, and
      /// DisposeCallBack frees it.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr AddCallBackToTimeBase(IntPtr cb);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr RemoveCallBackFromTimeBase(IntPtr cb);


      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void ExecuteCallBack(IntPtr cb);

      /// <summary>
      /// The meaning of a value depends on the callback type: TimeFwd and AtStart share 1, and
      /// TimeBwd and AtStop share 2.
      /// </summary>
      [Flags]
      public enum QTCallBackTrigger
      {
        /*at time callbacks*/
        TimeFwd = 1 << 0,
        /// <summary>
        /// TimeEither, below, is 0x03, the union of TimeFwd and TimeBwd.
        /// </summary>
        TimeBwd = 1 << 1,
        TimeEither = 0x03,
        /*at rate callbacks*/
        RateLT = 1 << 2,
        RateGT = 1 << 3,
        RateEqual = 1 << 4,
        RateLTE = RateLT | RateEqual,
        RateGTE = RateGT | RateEqual,
        RateNotEqual = RateGT | RateLT | RateEqual,
        /// <summary>
        /// RateChange is zero, so Enum.HasFlag reports it as set on every value; compare it with ==
        /// instead.
        /// </summary>
        RateChange = 0,
        /*at start/stop callbacks*/
        AtStart = 1 << 0,
        AtStop = 1 << 1
      }

      /// <summary>
      /// Signature of a drawing-complete routine. SetMovieDrawingCompleteProc takes a raw IntPtr,
      /// so the delegate has to be turned into a function pointer and kept referenced by the
      /// caller.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate OSErr MovieDrawingCompleteProc(IntPtr movie, IntPtr refCon);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetMovieDrawingCompleteProc(IntPtr theMovie, int flags, IntPtr proc, IntPtr refCon);
      #endregion

      #region CoreVideo imports
      #region typedefs
      /// <summary>
      /// CoreVideo timestamp validity bits, held in a 64-bit field; TopField and BottomField sit at
      /// bits 16 and 17.
      /// </summary>
      [Flags]
      public enum CVTimeStampFlags : ulong
      {
        VideoTimeValid = 1ul << 0,
        HostTimeValid = 1ul << 1,
        SMPTETimeValid = 1ul << 2,
        VideoRefreshPeriodValid = 1ul << 3,
        RateScalarValid = 1ul << 4,
        TopField = 1ul << 16,
        BottomField = 1ul << 17
      }

      [Flags]
      public enum CVSMPTETimeState : uint
      {
        Valid = 1,
        Running = 2
      }

      public enum CVSMPTETimeTypes : uint
      {
        Type24 = 0,
        Type25 = 1,
        Type30Drop = 2,
        Type30 = 3,
        Type2997 = 4,
        Type2997Drop = 5,
        Type60 = 6,
        Type5994 = 7
      }

      /// <summary>
      /// SMPTE timecode block nested inside CVTimeStamp; its fields are private and only give the
      /// struct the right size and layout for marshaling.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct CVSMPTETime
      {
        short subframes;
        short subframesDivisor;
        uint counter;
        CVSMPTETimeTypes type;
        CVSMPTETimeState flags;
        short hours;
        short minutes;
        short seconds;
        short frames;
      }

      /// <summary>
      /// Native CoreVideo timestamp. The field order and types set the marshaled layout, so
      /// reordering them breaks the QTVisualContext calls that take it by ref.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct CVTimeStamp
      {
        public uint version;
        public int videoTimeScale;
        public long videoTime;
        public ulong hostTime;
        public double rateScalar;
        public long videoRefreshPeriod;

        public CVSMPTETime smpteTime;

        public CVTimeStampFlags flags;
        long reserved;
      }
      #endregion

      #region SetImageAvailableCallback
      /// <summary>
      /// Called when a visual context has a new frame. As with the other delegates, the caller must
      /// keep the delegate referenced while it is registered.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void QTVisualContextImageAvailableCallback(IntPtr visualContext, IntPtr timeStamp, IntPtr userdata);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus QTVisualContextSetImageAvailableCallback(IntPtr visualContext, 
        [MarshalAs(UnmanagedType.FunctionPtr)]QTVisualContextImageAvailableCallback imageAvailableCallback, IntPtr userdata);
      #endregion
      #region NewGWorldFromPtr
      /// <summary>
      /// Wraps caller-owned pixel memory in a GWorld; rowBytes is the stride of that memory, and
      /// the format is a FourCC from EncodeFourCC.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr QTNewGWorldFromPtr(out IntPtr gWorld, int pixelFormatFourCC, ref Rect boundsRect, IntPtr cTable, IntPtr aGDevice, int flags, IntPtr baseAddr, int rowBytes);
      #endregion

      #region QTDirect3DTextureContextCreate
      /// <summary>
      /// Creates a visual context that renders into textures on the given Direct3D device;
      /// QTVisualContextRelease frees it.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus QTDirect3DTextureContextCreate(IntPtr allocator, IntPtr d3dDevice, int d3dPixelFormat, IntPtr attributes, out IntPtr newTextureContext); 
      #endregion

      #region QTVisualContextRelease
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus QTVisualContextRelease(IntPtr context);
      #endregion

      #region QTVisualContextGetAttribute
      /// <summary>
      /// Attribute keys are CF constants, for example from QTGetCFConstant.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus QTVisualContextGetAttribute(IntPtr context, IntPtr attrKey, out IntPtr attrValue);
      #endregion

      #region QTVisualContextSetAttribute
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus QTVisualContextSetAttribute(IntPtr context, IntPtr attrKey, IntPtr attrValue); 
      #endregion

      #region QTVisualContextTask
      /// <summary>
      /// Lets the visual context do housekeeping; it is called periodically alongside MoviesTask.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void QTVisualContextTask(IntPtr context); 
      #endregion

      #region QTVisualContextIsNewImageAvailable
      /// <summary>
      /// The IntPtr overload lets the caller pass IntPtr.Zero for the timestamp, while the ref
      /// overload passes a CVTimeStamp.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      [return: MarshalAs(UnmanagedType.U1)]
      public static extern bool QTVisualContextIsNewImageAvailable(IntPtr visualContext, IntPtr timeStamp);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      [return: MarshalAs(UnmanagedType.U1)]
      public static extern bool QTVisualContextIsNewImageAvailable(IntPtr visualContext, ref CVTimeStamp timeStamp);     
      #endregion

      #region QTVisualContextCopyImageForTime
      /// <summary>
      /// The same pair of overloads as above: the timestamp goes as a raw pointer or as a ref
      /// CVTimeStamp, and the copied image comes back in newImage.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus QTVisualContextCopyImageForTime(IntPtr visualContext, IntPtr allocator, IntPtr timeStamp, out IntPtr newImage);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus QTVisualContextCopyImageForTime(IntPtr visualContext, IntPtr allocator, ref CVTimeStamp timeStamp, out IntPtr newImage); 
      #endregion

      #region CVDirect3DTextureGetName
      /// <summary>
      /// Gets the Direct3D texture behind an image from QTVisualContextCopyImageForTime.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr CVDirect3DTextureGetName(IntPtr image); 
      #endregion
      #endregion

      /// <summary>
      /// Volume is a 16-bit value.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern ushort GetMovieVolume(IntPtr movie);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void SetMovieVolume(IntPtr movie, ushort volume);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus GetMovieAudioMute(IntPtr movie, out bool muted, int flags);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus SetMovieAudioMute(IntPtr movie, bool muted, int flags);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus GetMovieAudioBalance(IntPtr movie, out float balance, int flags);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSStatus SetMovieAudioBalance(IntPtr movie, float balance, int flags);

      /// <summary>
      /// Typed for float properties only, with inPropValueSize giving the size of that value;
      /// QTGetMovieProperty also reports how many bytes it wrote.
      /// </summary>
      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr QTSetMovieProperty(IntPtr inMovie, int inPropClass, int inPropID, int inPropValueSize, ref float inPropValueAddress);

      [DllImport("QTMLClient.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern OSErr QTGetMovieProperty(IntPtr inMovie, int inPropClass, int inPropID, int inPropValueSize, out float outPropValueAddress, out int outPropValueSizeUsed);



      #endregion



      #region Wrapper
      /// <summary>
      /// Looks the constant up by name on each call rather than caching it.
      /// </summary>
      public static IntPtr kCFAllocatorDefault()
      {
        return QTGetCFConstant("kCFAllocatorDefault");
      }

      /// <summary>
      /// Packs four characters into an int with the first character in the high byte. The ASCII
      /// bytes are reversed before BitConverter reads them, so on a little-endian machine "abcd"
      /// becomes 0x61626364. A null string or a length other than 4 throws ArgumentException.
      /// </summary>
      public static int EncodeFourCC(string fourCC)
      {
        if (fourCC == null || fourCC.Length != 4) throw new System.ArgumentException("Invalid FourCC");

        byte[] buffer = System.Text.Encoding.ASCII.GetBytes(fourCC);
        Array.Reverse(buffer);
        return BitConverter.ToInt32(buffer, 0);
      }

      /// <summary>
      /// The inverse of EncodeFourCC: the bytes are reversed back, so 0x61626364 decodes to "abcd".
      /// </summary>
      public static string DecodeFourCC(int fourCC)
      {
        byte[] buffer = BitConverter.GetBytes(fourCC);
        Array.Reverse(buffer);
        return System.Text.Encoding.ASCII.GetString(buffer, 0, 4);
      }

      /// <summary>
      /// Passes the null allocator and the UTF-16 length of str; a null str throws
      /// NullReferenceException at str.Length.
      /// </summary>
      public static IntPtr GetCfString(string str)
      {
        return CFStringCreateWithCharacters(IntPtr.Zero, str, str.Length);
      }

      /// <summary>
      /// The value is passed by reference to a local copy, so the caller's variable is never
      /// touched; the number type is FloatType, or IntType in the int overload.
      /// </summary>
      public static IntPtr CFNumber(float value)
      {
        return CFNumberCreate(IntPtr.Zero, CFNumberType.FloatType, ref value);
      }
      public static IntPtr CFNumber(int value)
      {
        return CFNumberCreate(IntPtr.Zero, CFNumberType.IntType, ref value);
      }

      #endregion

      #region OSType definitions

      /// <summary>
      /// Only success is named, so a failure shows up as an unnamed enum value; compare results
      /// against Ok.
      /// </summary>
      public enum OSStatus : int
      {
        Ok = 0
      }

      /// <summary>
      /// The 16-bit error type returned by the older calls; as with OSStatus, anything other than
      /// None is an error.
      /// </summary>
      public enum OSErr : short
      {
        None = 0
      }

      /*!
        @enum       QTTimeBaseFlags
        @abstract   Values used to set and get a time base's playback flags.
        @constant   qtTimeBaseLoop
        if the time base's indefiniteMask is set to neverStops, then this sequence will repeat
        forever.  if the indefiniteMask is set to stopAtEnds, then the sequence will not
        repeat, operating as if the indefiniteMask were set to neverStops.
        @constant   qtTimeBasePalindromeLoop
        if the time base's indefiniteMask is set to neverStops, then this sequence will
        alternate forward and reverse repeats forever. if the indefiniteMask is
        set to stopAtEnds, then the sequence will not  repeat, operating as if the
        indefiniteMask were set to neverStops. Repeats have no noticeable pauses.
      */
      [Flags]
      public enum QTTimeBaseFlags
      {
        /// <summary>
        /// None clears both loop modes; the values are bits that can be combined.
        /// </summary>
        None = 0,
        Loop = 1 << 0,
        PalindromeLoop = 1 << 1,
        MaintainTimeBaseZero = 1 << 2
      }


      public enum NewMovie : short
      {

        /*exclusiveNewMovieFlags*/
        Active = (1 << 0),
        /// <summary>
        /// Bit flags for NewMovieFromDataRef; Active, on the line above, is bit 0. The enum has no
        /// Flags attribute, but the values still combine with |.
        /// </summary>
        DontResolveDataRefs = (1 << 1),
        DontAskUnresolvedDataRefs = (1 << 2),
        DontAutoAlternates = (1 << 3),
        DontUpdateForeBackPointers = (1 << 4),
        DontAutoUpdateClock = (1 << 5),
        AsyncOK = (1 << 8),
        IdleImportOK = (1 << 10),
        DontInteractWithUser = (1 << 11)
      }

      #endregion



      #region QuickTime

      /// <summary>
      /// QuickDraw rectangle of 16-bit coordinates, stored in top, left, bottom, right order as the
      /// native struct expects.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct Rect
      {
        public short Top;
        public short Left;
        public short Bottom;
        public short Right;

        /// <summary>
        /// Builds a rectangle from the origin. The casts to short wrap values above 32767, so for
        /// example a width of 40000 becomes -25536.
        /// </summary>
        public Rect(int w, int h)
        {
          Top = 0;
          Left = 0;
          Bottom = (short)h;
          Right = (short)w;
        }

        /// <summary>
        /// Width and height come from the edge differences, so Rect(640, 480) gives 640 by 480.
        /// </summary>
        public Size Size
        {
          get { return new Size(Right - Left, Bottom - Top); }
        }
      }


      /*!
        @enum       QTPathStyle
        @abstract   Path style constants
        @constant   kQTPOSIXPathStyle
        Use this constant if the path is in the POSIX (Unix ala '/dir2/file') format.
        @constant   kQTHFSPathStyle
        Use this constant if the path is in the Mac OS classic ('HD:dir2:file') format.
        @constant   kQTWindowsPathStyle
        Use this constant if the path is in the Windows ('C:\dir2\file') format.
      */
      public enum QTPathStyle
      {
        /// <summary>
        /// Path style values passed to QTNewDataReferenceFromFullPathCFString.
        /// </summary>
        kQTNativeDefaultPathStyle = -1,
        kQTPOSIXPathStyle = 0,
        kQTHFSPathStyle = 1,
        kQTWindowsPathStyle = 2,
      }

      #endregion

    }
    #endregion


    /// <summary>
    /// Allocated as a Normal handle in the constructor, which keeps the object reachable until it
    /// is freed.
    /// </summary>
    protected GCHandle gcHandle;

    /// <summary>
    /// Reading this runs the QT static constructor on first use and then just returns its cached
    /// result.
    /// </summary>
    public static bool QuickTimeAvailable
    {
      get { return QT.Initialized; }
    }

    /// <summary>
    /// Since the Normal handle roots this object, the finalizer cannot run until Dispose frees the
    /// handle.
    /// </summary>
    protected QTObject()
    {
      gcHandle = GCHandle.Alloc(this, GCHandleType.Normal);
    }


    /// <summary>
    /// Finalizer path: only the GCHandle is released, with disposing false.
    /// </summary>
    ~QTObject()
    {
      Dispose(false);
    }
    /// <summary>
    /// Calls the virtual Dispose(true) and then suppresses finalization, so cleanup does not run a
    /// second time from the finalizer.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Frees the GCHandle in both paths; the IsAllocated check makes repeated calls harmless.
    /// Overrides release their own native resources and then call this base.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (gcHandle.IsAllocated)
        gcHandle.Free();
    }

    /// <summary>
    /// Native pointer of the wrapped object; the base returns IntPtr.Zero, and subclasses override
    /// it.
    /// </summary>
    protected virtual IntPtr Handle { get { return IntPtr.Zero; } }

    /// <summary>
    /// Lets a QTObject be passed where the imports expect an IntPtr; a null reference converts to
    /// IntPtr.Zero instead of throwing.
    /// </summary>
    public static implicit operator IntPtr(QTObject qt)
    {
      return (qt == null) ? IntPtr.Zero : qt.Handle;
    }
  }
}
