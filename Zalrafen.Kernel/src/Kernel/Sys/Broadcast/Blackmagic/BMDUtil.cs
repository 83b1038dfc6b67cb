/*
 * Finds DirectShow video input devices and turns each named one into a BoardDescriptor. It can
 * also bind the COM object for a chosen device, and it reads a Decklink driver version from the
 * registry. It declares the DirectShow and Decklink COM interop types that these steps and other
 * callers use. Both public entry points share one private walk over the devices. The list form
 * passes index -1, so no object is bound, while GetInstance passes a null vendor and a target
 * position, keeps only the bound object and drops the list. Positions count only devices that
 * produced a name, and an error inside the walk ends it and returns what was gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Sys.Broadcast;
using System.Drawing;

namespace Zalrafen.Kernel.Sys.Broadcast.Blackmagic
{
  /// <summary>
  /// Holds no state between calls, so each call starts a fresh walk over the devices.
  /// </summary>
  internal static class BMDUtil
  {
    /// <summary>
    /// Module tag passed to VLog, as in the error report of GetDriverVersion.
    /// </summary>
    public const string MODULE = "Blackmagic";

    /// <summary>
    /// primary method used by this class, uses the DirectShow device enumerator to find
    /// video capture cards
    /// </summary>
    public static BoardDescriptor[] Enumerate(IBoardVendor vendor)
    {
      // Receives the unused object slot; with index -1 no position ever matches, so it stays null.
      object o;

      return Enumerate(vendor, -1, Guid.Empty, out o);
    }

    /// <summary>
    /// Returns the object bound for iid on the device at the given position among named devices. It
    /// returns null when the index is past the last named device, when binding yields nothing, or
    /// when the walk fails. Example: index 1 binds the second device that produced a name.
    /// </summary>
    public static object GetInstance(int index, Guid iid)
    {
      object o;
      // The descriptor array is dropped here, and the descriptors built on this path carry a null
      // vendor.
      Enumerate(null, index, iid, out o);
      return o;
    }

    /// <summary>
    /// Walks the video input monikers in order. For each one it reads a name from the property bag
    /// and appends a descriptor. When the new descriptor's position equals index, it binds that
    /// moniker for iid and returns the result through instance.
    /// </summary>
    private static BoardDescriptor[] Enumerate(IBoardVendor vendor, int index, Guid iid, out object instance)
    {

      IEnumMoniker enumVideoMiker;
      object deckLinkCaptureFilter = null;

      List<BoardDescriptor> res = new List<BoardDescriptor>();
      // An out parameter must be set on every path, and null is the result whenever no device is
      // bound.
      instance = null;

      try
      {
        // System Device monikers and make an enumerator for Video Capture Sources
        ICreateDevEnum enumDevices = (ICreateDevEnum)Zalrafen.Utilities.ComActivation.CreateInstance(Type.GetTypeFromCLSID(Guids.SystemDeviceEnum));
        // When the category holds no devices, DirectShow can return a null enumerator; the Next
        // call below then throws, and the catch returns an empty array.
        enumDevices.CreateClassEnumerator(Guids.VideoInputDeviceCategory, out enumVideoMiker,
          DevMonFlags.None);


        // One-slot buffer reused on every pass, since Next is asked for a single moniker at a
        // time.
        IMoniker[] monikers = new IMoniker[1];
        // A zero pointer means the fetched count is not reported, so the loop relies on the return
        // code alone.
        IntPtr fetched = IntPtr.Zero;

        // Next returns 0 (S_OK) only when it filled the slot; S_FALSE or any other code ends the
        // loop.
        while (enumVideoMiker.Next(1, monikers, fetched) == 0)
        {
          // Retrieve the device bag
          object propBagObject;
          Guid propBagIid = Guids.PropertyBagIID;
          // Opens the device's registry-backed properties as the interface named by
          // Guids.PropertyBagIID.
          monikers[0].BindToStorage(null, null, ref propBagIid, out propBagObject);
          IPropertyBag propBag = (IPropertyBag)propBagObject;

          // Get the device's friendly name and make a device filter for it
          object name;
          object temp = null;

          // A device lacking a Description property makes Read throw, and that case is treated as
          // having no name.
          try
          {
            propBag.Read("Description", out name, temp);
          }
          catch
          {
            name = null;
          }
          // Falls back to FriendlyName when there is no Description or the Description contains
          // "emulation" in any case. Example: "Video Capture (Emulation)" is lowercased, matches,
          // and is replaced by FriendlyName.
          if ((name == null) || (name as String).ToLower().Contains("emulation"))
          {
            // This second read has no local guard, so a throw here ends the whole walk through the
            // outer catch.
            propBag.Read("FriendlyName", out name, temp);
          }

          // A device with no name is skipped and does not advance res.Count, so it takes no
          // position.
          if (name != null)
          {
            // Each descriptor carries the card's position among the named devices as its tag,
            // which the vendor's InitializeBoard takes as the device index.
            res.Add(new BoardDescriptor(vendor, (string)name, BoardOperationModes.Fullscreen | BoardOperationModes.ExternalKeyMultiplicative | BoardOperationModes.InternalKeyMultiplicative,
              VideoFormat.SD.Concat(VideoFormat.HD720p).Concat(VideoFormat.HD1080i).Concat(VideoFormat.HD1080p).ToArray(), "BLACKMAGIC," + res.Count, null, res.Count));

            // res.Count - 1 is the position of the descriptor just added. Example: with index 0,
            // the first named device is bound right after its descriptor is added. The instance
            // check keeps only the first bind.
            if (instance == null && res.Count - 1 == index)
            {
              // A failing bind throws, which ends the walk through the outer catch and leaves
              // instance null.
              monikers[0].BindToObject(null, null, ref iid, out deckLinkCaptureFilter);

              if (deckLinkCaptureFilter != null)
                instance = deckLinkCaptureFilter;
            }
          }
          // Releases this pass's property bag once both name reads are done.
          Marshal.ReleaseComObject(propBag);
        }
      }
      catch
      {
      }
      // Reached after the loop ends normally or after the catch, and either way returns the
      // descriptors collected so far.
      return res.ToArray();
    }

    /// <summary>
    /// the IOFeatures we are interested in
    /// </summary>
    [Flags]
    internal enum IOFeatures : uint
    {
      /// <summary>
      /// Single-bit flags filled in by IDecklinkIOControl.GetIOFeatures, and each one is tested
      /// with a bitwise AND. Bits 2 and 3 have no member here.
      /// </summary>
      SUPPORTSRGB10BITCAPTURE = 1 << 0,
      /* Supports RGB 4:4:4 10 bit video out playback */
      SUPPORTSRGB10BITPLAYBACK = 1 << 1,
      /* Supports 10 bit YUV keying */
      SUPPORTSINTERNALKEY = 1 << 4,
      /* Supports 10 bit YUV keying */
      SUPPORTSEXTERNALKEY = 1 << 5,
      HASCOMPONENTVIDEOOUTPUT = 1 << 6,
      HASCOMPOSITEVIDEOOUTPUT = 1 << 7,
      HASDIGITALVIDEOOUTPUT = 1 << 8,
      HASDVIVIDEOOUTPUT = 1 << 9,
      HASCOMPONENTVIDEOINPUT = 1 << 10,
      HASCOMPOSITEVIDEOINPUT = 1 << 11,
      HASDIGITALVIDEOINPUT = 1 << 12,
      HASDUALLINKOUTPUT = 1 << 13,
      HASDUALLINKINPUT = 1 << 14,
      /// <summary>
      /// Example: a features value of 0x8010 has SUPPORTSHD (0x8000) and SUPPORTSINTERNALKEY (0x10)
      /// set.
      /// </summary>
      SUPPORTSHD = 1 << 15,
      SUPPORTS2KOUTPUT = 1 << 16,
      SUPPORTSHDDOWNCONVERSION = 1 << 17,
      HASAESAUDIOINPUT = 1 << 18,
      HASANALOGUEAUDIOINPUT = 1 << 19,
      HASSVIDEOINPUT = 1 << 20,
      HASSVIDEOOUTPUT = 1 << 21,
      SUPPORTSMULTICAMERAINPUT = 1 << 22,
      HASRS422SERIALPORT = 1 << 23,
    }

    /// <summary>
    /// Scans the numbered subkeys of one device class key. It returns the DriverVersion of the
    /// first subkey whose InfSection equals "Decklink" ignoring case. It returns null when none
    /// matches or on any error, which is logged without a popup.
    /// </summary>
    public static Version GetDriverVersion()
    {
      try
      {
        // Opens the key read-only; if the key is absent, the null result makes the loop throw, and
        // the catch logs it.
        using (var regROOT = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E96C-E325-11CE-BFC1-08002BE10318}", false))
        {
          foreach (string key in regROOT.GetSubKeyNames())
          {
            int keyint;
            // Subkeys with non-numeric names are skipped, and only numbered ones are inspected.
            if (!int.TryParse(key, out keyint))
              continue;

            using (var reg = regROOT.OpenSubKey(key, false))
            {
              if (reg == null)
                continue;

              var isdl = reg.GetValue("InfSection") as string;

              // Calling Equals on the literal lets a null or non-string InfSection simply fail to
              // match.
              if ("Decklink".Equals(isdl, StringComparison.InvariantCultureIgnoreCase))
              {
                var verStr = reg.GetValue("DriverVersion") as string;

                // A matching entry without DriverVersion does not stop the scan, so later subkeys
                // are still checked.
                if (verStr != null)
                {
                  Version v = new Version(verStr);

                  return v;
                }
              }
            }
          }

        } // End of using(regROOT)
      }
      catch (Exception e)
      {
        VLog.Error(BMDUtil.MODULE, "Error detecting Decklink driver version", e, VPopup.Never);
      }

      return null;
    }

    // Basic DirectShow structures
    [StructLayout(LayoutKind.Sequential)]
    internal class AM_MEDIA_TYPE
    {
      /// <summary>
      /// Frees the format block and releases the unknown pointer, zeroing each one so a second call
      /// does nothing. A null argument is ignored, and the object itself stays usable.
      /// </summary>
      public static void FreeAMMediaType(AM_MEDIA_TYPE mediaType)
      {
        if (mediaType != null)
        {
          // formatSize, not formatPtr, decides whether the block is freed, so an allocated block
          // must be recorded with a nonzero size.
          if (mediaType.formatSize != 0)
          {
            Marshal.FreeCoTaskMem(mediaType.formatPtr);
            mediaType.formatSize = 0;
            mediaType.formatPtr = IntPtr.Zero;
          }
          if (mediaType.unkPtr != IntPtr.Zero)
          {
            Marshal.Release(mediaType.unkPtr);
            mediaType.unkPtr = IntPtr.Zero;
          }
        }
      }

      /// <summary>
      /// The class is marshalled sequentially, so its field order must match the native
      /// AM_MEDIA_TYPE layout; reordering or inserting fields breaks interop.
      /// </summary>
      public Guid majorType = Guid.Empty;

      public Guid subType = Guid.Empty;

      /// <summary>
      /// Marshalled as a 4-byte native BOOL rather than a 1-byte bool, which keeps the following
      /// offsets right.
      /// </summary>
      [MarshalAs(UnmanagedType.Bool)]
      public bool fixedSizeSamples;

      [MarshalAs(UnmanagedType.Bool)]
      public bool temporalCompression;

      public int sampleSize;

      public Guid formatType = Guid.Empty;

      public IntPtr unkPtr = IntPtr.Zero;

      public int formatSize = 0;

      /// <summary>
      /// Points to formatSize bytes whose layout is given by formatType.
      /// </summary>
      public IntPtr formatPtr = IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal class VIDEOINFOHEADER
    {
      /// <summary>
      /// Rectangle marshals as four ints, X, Y, Width and Height, so the native right and bottom
      /// edges land in Width and Height.
      /// </summary>
      public Rectangle SrcRect;
      public Rectangle TargetRect;
      public int BitRate;
      public int BitErrorRate;
      /// <summary>
      /// Frame duration in 100-nanosecond units. Example: 400000 means 25 frames per second.
      /// </summary>
      public long AvgTimePerFrame;

      public BITMAPINFOHEADER BmiHeader;
    }

    /// <summary>
    /// Three Int32, two Int16 and six Int32 fields total 40 bytes, so Pack = 2 adds no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct BITMAPINFOHEADER
    {
      public Int32 Size;
      public Int32 Width;
      public Int32 Height;
      public Int16 Planes;
      public Int16 BitCount;
      public Int32 Compression;
      public Int32 ImageSize;
      public Int32 XPelsPerMeter;
      public Int32 YPelsPerMeter;
      public Int32 ClrUsed;
      public Int32 ClrImportant;
    }

    /// <summary>
    /// Option values for CreateClassEnumerator; only None is passed in this class.
    /// </summary>
    internal enum DevMonFlags : int
    {
      None = 0x0000,
      ClassManager = 0x0010,
      DMO = 0x0020,
      PNP = 0x0040,
      Filter = 0x0080
    }

    #region DirectShowInterfaces

    /// <summary>
    /// Methods must stay in vtable order. GetStreamCaps hands back raw pointers that the caller
    /// marshals, for example into AM_MEDIA_TYPE, and frees.
    /// </summary>
    [ComImport]
    [Guid("C6E13340-30AC-11d0-A18C-00A0C9118956")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMStreamConfig
    {
      void SetFormat(AM_MEDIA_TYPE pmt);
      void GetFormat(out AM_MEDIA_TYPE ppmt);
      void GetNumberOfCapabilities(out int piCount, out int piSize);
      void GetStreamCaps(int iIndex, out IntPtr ppmt, out IntPtr pSCC);
    }


    /// <summary>
    /// The IPersist and IMediaFilter methods come first so the vtable slots line up. These methods
    /// return void, so a failing HRESULT surfaces as an exception.
    /// </summary>
    [ComImport]
    [Guid("56a86895-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBaseFilter
    {
      void GetClassID(out Guid pClassID);

      void Stop();

      void Pause();

      void Run(long tStart);

      void GetState(int dwMilliSecsTimeout, out int State);

      void SetSyncSource(Object pClock);

      void GetSyncSource(out Object pClock);

      void EnumPins(out IEnumPins ppEnum);

      void FindPin([MarshalAs(UnmanagedType.LPWStr)] string Id, out IPin ppPin);

      void QueryFilterInfo(IntPtr pInfo);

      void JoinFilterGraph(Object pGraph, string pName);

      void QueryVendorInfo([MarshalAs(UnmanagedType.LPWStr)] out string pVendorInfo);
    }


    [ComImport]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICreateDevEnum
    {
      void CreateClassEnumerator([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceClass, out IEnumMoniker enumMiniker, DevMonFlags flags);
    }

    /// <summary>
    /// PreserveSig methods return the HRESULT as an int instead of throwing, so callers must check
    /// the value.
    /// </summary>
    [ComImport]
    [Guid("BC13BB43-B681-451b-82C8-8B66A9FF3848")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDecklinkFrameSource
    {
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int GetFrameBuffer(out IntPtr ppBuffer, out int size);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int Deliver(IntPtr pBuffer);
    }

    [ComImport]
    [Guid("60F58A81-A387-4922-AAAC-998BD9FBE1AA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDecklinkIOControl
    {
      /// <summary>
      /// Fills features with IOFeatures bits, and the return value is the HRESULT.
      /// </summary>
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int GetIOFeatures(out IOFeatures features);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetAnalogueOutput(Boolean isComponent, Boolean setupIs75);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetVideoInput(Boolean inputIsDigital, Boolean isComponent, Boolean setupIs75);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetDualLinkOutput(Boolean enableDualLinkOutput);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetSingleFieldOutputForSynchronousFrames(Boolean singleFieldOutput);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetHDTVPulldownOnOutput(Boolean enableHDTV32PulldownOnOutput);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetBlackToDeckInCapture(uint blackToDeckSetting);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetAFrameReference(uint aFrameReference);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetCaptureVANCLines(uint vancLine1, uint vancLine2, uint vancLine3);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetVideoOutputDownconversionMode(uint downconversionMode);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetAudioInputSource(uint audioInputSource);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetGenlockTiming(int timingOffset);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetVideoOutputDownconversionMode2(int downconversionMode, int downconvertToAnalogOutput);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetCaptureTimecodeSource(int timecodeSource);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetVideoInput2(int videoSource, Boolean setupIs75, Boolean componentLevelsSMPTE);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int SetAnalogueOutput2(int videoOutput, Boolean setupIs75, Boolean componentLevelsSMPTE);
    }

    /// <summary>
    /// Like the other Decklink interfaces, each method returns its HRESULT, and its slot order must
    /// match the native vtable.
    /// </summary>
    [ComImport]
    [Guid("9D63ADFC-8D1A-451D-958E-12FA4B1EFD2F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDecklinkKeyer
    {
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int set_AlphaBlendModeOn(int isExternalKey);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int set_AlphaBlendModeOff();
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int set_AlphaLevel(uint alphaLevel);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int set_AlphaAutoBlendSettings(uint rampFrames, uint onFrames, uint offFrames, uint blendProcessRepeats);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int do_AlphaRampOn(uint framesDuration);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int do_AlphaRampOff(uint framesDuration);
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int get_DeviceSupportsKeying();
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int get_DeviceSupportsExternalKeying();
      [MethodImplAttribute(MethodImplOptions.PreserveSig)]
      int set_DefaultTimebase(long Timebase);
    }


    /// <summary>
    /// Next takes a single out IPin, which fits a cPins value of 1.
    /// </summary>
    [ComImport]
    [Guid("56a86892-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IEnumPins
    {
      void Next(int cPins, out IPin ppPins, out int pcFetched);
      void Skip(int cPins);
      void Reset();
      void Clone(out IEnumPins ppEnum);
    }
    [ComImport]
    [Guid("56a868a6-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileSourceFilter
    {
      void Load([In, MarshalAs(UnmanagedType.LPWStr)] string pszFileName, IntPtr mediaType);
      int GetCurFile(out string pszFileName, IntPtr mediaType);
    }

    /// <summary>
    /// The IFilterGraph methods come first, then the builder methods, matching the native vtable.
    /// </summary>
    [ComImport]
    [Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphBuilder
    {
      void AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
      void RemoveFilter(IBaseFilter pFilter);
      void EnumFilters(out object ppEnum);
      void FindFilterByName([MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
      void ConnectDirect(IPin ppinOut, IPin ppinIn, IntPtr pmt);
      void Reconnect(IPin ppin);
      void Disconnect(IPin ppin);
      void SetDefaultSyncSource();
      void Connect(IPin ppinOut, IPin ppinIn);
      void Render(IPin ppinOut);
      void RenderFile(string lpcwstrFile, string lpcwstrPlayList);
      void AddSourceFilter(string lpcwstrFileName, string lpcwstrFilterName, out IBaseFilter ppFilter);
      void SetLogFile(IntPtr hFile);
      void Abort();
      void ShouldOperationContinue();
    }


    /// <summary>
    /// Dispatch-based, so calls are bound late through IDispatch rather than by vtable slot.
    /// </summary>
    [ComImport]
    [Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IMediaControl
    {
      void Run();
      void Pause();
      void Stop();
      void GetState(int msTimeout, out int state);
      void RenderFile([MarshalAs(UnmanagedType.BStr)] string filename);
      void AddSourceFilter(
        [MarshalAs(UnmanagedType.BStr)] string filename,
        [MarshalAs(UnmanagedType.IDispatch)] out object iDispatch);
      void get_FilterCollection(
        [MarshalAs(UnmanagedType.IDispatch)] out object iDispatch);
      void get_RegFilterCollection(
        [MarshalAs(UnmanagedType.IDispatch)] out object iDispatch);
      void StopWhenReady();
    }

    /// <summary>
    /// Media type, info and direction arguments are raw pointers that the caller allocates and
    /// marshals.
    /// </summary>
    [ComImport]
    [Guid("56a86891-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPin
    {
      void Connect(
        IPin pReceivePin,
        IntPtr pmt);
      void ReceiveConnection(
        IPin pConnector,
        IntPtr pmt);
      void Disconnect();
      void ConnectedTo(
        IPin pPin);
      void ConnectionMediaType(
        IntPtr pmt);
      void QueryPinInfo(
        IntPtr pInfo);
      void QueryDirection(
        IntPtr pPinDir);
      void QueryId(
        [MarshalAs(UnmanagedType.LPWStr)] out string Id);
      void QueryAccept(
        IntPtr pmt);
      void EnumMediaTypes(
        IntPtr ppEnum);
      void QueryInternalConnections(
        out IPin apPin,
        out Int32 nPin);
      void EndOfStream();
      void BeginFlush();
      void EndFlush();
      void NewSegment(
        long tStart,
        long tStop,
        double dRate);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    internal interface IPropertyBag
    {
      /// <summary>
      /// pErrorLog is passed as an interface pointer; pass null when no error log object is
      /// available.
      /// </summary>
      void Read([MarshalAs(UnmanagedType.LPWStr)] string pszPropName,
        out object pVar, [MarshalAs(UnmanagedType.IUnknown)] object pErrorLog);

      /// <summary>
      /// pVar is passed by reference, so the value is marshalled in as a VARIANT.
      /// </summary>
      void Write([MarshalAs(UnmanagedType.LPWStr)] string pszPropName,
        ref object pVar);
    }
    #endregion
  }

}
