// Stand-in for the DirectShow interop (Zalrafen.Video.DShowInternal) that the kernel's video and
// sound graphs (Zalrafen.Kernel/src/Video) are built on: the COM interfaces, structures, enums, class and
// category identifiers they call, with the members they use. DirectShow is part of Windows; here
// no DirectShow class can be created (the TYPE_ members are null), so no filter graph is ever
// built. VEnum maps the kernel's enums to and from the GUIDs in their ID attributes for real.
// It is compiled into Zalrafen.Kernel, where the callers expect it.
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace Zalrafen.Video
{
    public static class DShowInternal
    {
        #region identifiers

        /// <summary>The GUID that an enum member stands for.</summary>
        [AttributeUsage(AttributeTargets.Field)]
        public sealed class ID : Attribute
        {
            public ID(string id) { Guid = new Guid(id); }
            public Guid Guid { get; }
        }

        /// <summary>Maps enum members marked with <see cref="ID"/> to their GUIDs and back.</summary>
        public static class VEnum
        {
            /// <summary>The GUID of an enum member; Guid.Empty when the member carries none.</summary>
            public static Guid GetID(Enum value)
            {
                var field = value.GetType().GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
                var id = field == null ? null : (ID)Attribute.GetCustomAttribute(field, typeof(ID));
                return id == null ? Guid.Empty : id.Guid;
            }

            /// <summary>The member of <paramref name="enumType"/> that stands for the GUID; null when none does.</summary>
            public static object FromID(Guid id, Type enumType)
            {
                foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var attr = (ID)Attribute.GetCustomAttribute(field, typeof(ID));
                    if (attr != null && attr.Guid == id)
                        return field.GetValue(null);
                }
                return null;
            }
        }

        /// <summary>
        /// The clsid is ignored and null returned, so each TYPE_ property below gives null, whereas
        /// Windows interop resolves a CLSID to a creatable COM class type through
        /// Type.GetTypeFromCLSID.
        /// </summary>
        static Type ComClass(string clsid)
        {
            // There is no COM class registry to create DirectShow classes from.
            return null;
        }

        public static Type TYPE_FilterGraph { get { return ComClass("e436ebb3-524f-11ce-9f53-0020af0ba770"); } }
        public static Type TYPE_CaptureGraphBuilder2 { get { return ComClass("bf87b6e1-8c27-11d0-b3f0-00aa003761c5"); } }
        public static Type TYPE_SampleGrabber { get { return ComClass("c1f400a0-3f08-11d3-9f0b-006008039e37"); } }
        public static Type TYPE_NullRenderer { get { return ComClass("c1f400a4-3f08-11d3-9f0b-006008039e37"); } }
        public static Type TYPE_FileSource { get { return ComClass("e436ebb5-524f-11ce-9f53-0020af0ba770"); } }
        public static Type TYPE_DSoundRender { get { return ComClass("79376820-07d0-11cf-a24d-0020afd79767"); } }

        public static readonly Guid MEDIATYPE_Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid AMPROPSETID_Pin = new Guid("9b00f101-1567-11d1-b3f1-00aa003761c5");
        public static readonly Guid PIN_CATEGORY_CAPTURE = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_PREVIEW = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_ANALOGVIDEOIN = new Guid("fb6c4283-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_VBI = new Guid("fb6c4284-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_VIDEOPORT = new Guid("fb6c4285-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_NABTS = new Guid("fb6c4286-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_EDS = new Guid("fb6c4287-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_TELETEXT = new Guid("fb6c4288-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_CC = new Guid("fb6c4289-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_STILL = new Guid("fb6c428a-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_TIMECODE = new Guid("fb6c428b-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_VIDEOPORT_VBI = new Guid("fb6c428c-0353-11d1-905f-0000c0cc16ba");

        public static readonly Guid CLSID_AudioRendererCategory = new Guid("e0f158e1-cb04-11d0-bd4e-00a0c911ce86");
        public static readonly Guid CLSID_AudioInputDeviceCategory = new Guid("33d9a762-90c8-11d0-bd43-00a0c911ce86");
        public static readonly Guid CLSID_VideoInputDeviceCategory = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");

        /// <summary>The device monikers of a category, as the system device enumerator lists them; there is no
        /// DirectShow here, so no devices.</summary>
        public static System.Runtime.InteropServices.ComTypes.IMoniker[] GetDeviceMonikers(Guid category)
        {
            return new System.Runtime.InteropServices.ComTypes.IMoniker[0];
        }

        /// <summary>Would enter the graph in the Running Object Table for graph viewers; there is none.</summary>
        public static void AddToROT(object graph, string name, int id) { }

        #endregion

        #region enums and structures

        public enum EvCode { Complete = 0x01, UserAbort = 0x02, ErrorAbort = 0x03 }

        [Flags] public enum SeekingFlags { NoPositioning = 0x0, AbsolutePositioning = 0x1, RelativePositioning = 0x2 }

        [Flags] public enum VideoControlFlags { None = 0x0, FlipHorizontal = 0x1, FlipVertical = 0x2 }

        [Flags] public enum PropPageStatus { Dirty = 0x1, Validate = 0x2, Clean = 0x4 }

        public enum PIN_DIRECTION { Input = 0, Output = 1 }

        [StructLayout(LayoutKind.Sequential)]
        public class AM_MEDIA_TYPE
        {
            public Guid majortype;
            public Guid subtype;
            [MarshalAs(UnmanagedType.Bool)] public bool bFixedSizeSamples;
            [MarshalAs(UnmanagedType.Bool)] public bool bTemporalCompression;
            public uint lSampleSize;
            public Guid formattype;
            public IntPtr pUnk;
            public int cbFormat;
            public IntPtr pbFormat;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class AM_MEDIA_TYPE_X
        {
            public Guid majorType;
            public Guid subType;
            [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
            [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
            public int sampleSize;
            public Guid formatType;
            public IntPtr unkPtr;
            public int formatSize;
            public IntPtr formatPtr;

            /// <summary>Frees the format block (and the held object) of a media type handed out by a filter.</summary>
            public static void FreeAMMediaType(AM_MEDIA_TYPE_X mediaType)
            {
                if (mediaType == null) return;
                if (mediaType.formatPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(mediaType.formatPtr);
                if (mediaType.unkPtr != IntPtr.Zero) Marshal.Release(mediaType.unkPtr);
                mediaType.formatPtr = mediaType.unkPtr = IntPtr.Zero;
                mediaType.formatSize = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BitmapInfoHeader_X
        {
            public int Size;
            public int Width;
            public int Height;
            public short Planes;
            public short BitCount;
            public int Compression;
            public int ImageSize;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public int ClrUsed;
            public int ClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int left, top, right, bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public class VIDEOINFOHEADER
        {
            public RECT rcSource;
            public RECT rcTarget;
            public int dwBitRate;
            public int dwBitErrorRate;
            public long AvgTimePerFrame;
            public BITMAPINFOHEADER bmiHeader;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class VIDEOINFOHEADER_X
        {
            public RECT SrcRect;
            public RECT TargetRect;
            public int BitRate;
            public int BitErrorRate;
            public long AvgTimePerFrame;
            public BitmapInfoHeader_X BmiHeader;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class VIDEOINFOHEADER2
        {
            public RECT rcSource;
            public RECT rcTarget;
            public int dwBitRate;
            public int dwBitErrorRate;
            public long AvgTimePerFrame;
            public int dwInterlaceFlags;
            public int dwCopyProtectFlags;
            public int dwPictAspectRatioX;
            public int dwPictAspectRatioY;
            public int dwControlFlags;
            public int dwReserved2;
            public BITMAPINFOHEADER bmiHeader;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PIN_INFO
        {
            public IBaseFilter Filter;
            public PIN_DIRECTION Direction;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CAUUID
        {
            public int Count;
            public IntPtr ElementsPtr;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PROPPAGEINFO
        {
            public int cb;
            [MarshalAs(UnmanagedType.LPWStr)] public string Title;
            public Size Size;
            [MarshalAs(UnmanagedType.LPWStr)] public string DocString;
            [MarshalAs(UnmanagedType.LPWStr)] public string HelpFile;
            public int HelpContext;
        }

        #endregion

        #region interfaces

        /// <summary>
        /// None of these interfaces carries ComImport, so the runtime does not treat them as COM
        /// interfaces, and each lists only some of DirectShow's methods, not in its slot order: in
        /// DirectShow's IBaseFilter, EnumPins comes after the IPersist and IMediaFilter methods.
        /// </summary>
        [Guid("56a86895-0ad4-11ce-b03a-0020af0ba770")]
        public interface IBaseFilter
        {
            int EnumPins(out IEnumPins enumPins);
        }

        [Guid("56a86892-0ad4-11ce-b03a-0020af0ba770")]
        public interface IEnumPins
        {
            int Next(int count, out IPin pin, out int fetched);
        }

        [Guid("56a86891-0ad4-11ce-b03a-0020af0ba770")]
        public interface IPin
        {
            int QueryPinInfo(out PIN_INFO info);
            int EnumMediaTypes(out IEnumMediaTypes enumMediaTypes);
        }

        [Guid("89c31040-846b-11ce-97d3-00aa0055595a")]
        public interface IEnumMediaTypes
        {
            int Next(int count, out IntPtr mediaType, out int fetched);
        }

        /// <summary>
        /// DirectShow's IGraphBuilder also holds EnumFilters, FindFilterByName, ConnectDirect,
        /// Reconnect, Disconnect and SetDefaultSyncSource between RemoveFilter and Connect, and
        /// Render, AddSourceFilter and SetLogFile before Abort.
        /// </summary>
        [Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770")]
        public interface IGraphBuilder
        {
            int AddFilter(IBaseFilter filter, string name);
            int RemoveFilter(IBaseFilter filter);
            int Connect(IPin output, IPin input);
            int RenderFile(string file, string playList);
            int Abort();
        }

        [Guid("93e5a4e0-2d50-11d2-abfa-00a0c9c6e38d")]
        public interface ICaptureGraphBuilder2
        {
            int SetFiltergraph(IGraphBuilder graph);
            int FindInterface(Guid category, Guid type, IBaseFilter filter, Guid iid, out object found);
        }

        /// <summary>
        /// DirectShow's IMediaControl is an IDispatch interface with GetState, RenderFile,
        /// AddSourceFilter and two collection properties ahead of StopWhenReady.
        /// </summary>
        [Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770")]
        public interface IMediaControl
        {
            int Run();
            int Pause();
            int Stop();
            int StopWhenReady();
        }

        [Guid("56a868b6-0ad4-11ce-b03a-0020af0ba770")]
        public interface IMediaEvent
        {
            int GetEvent(out EvCode eventCode, out IntPtr param1, out IntPtr param2, int timeout);
            int FreeEventParams(EvCode eventCode, IntPtr param1, IntPtr param2);
        }

        [Guid("36b73880-c2c8-11cf-8b46-00805f6cef60")]
        public interface IMediaSeeking
        {
            int IsFormatSupported(ref Guid format);
            int GetTimeFormat(out Guid format);
            int SetTimeFormat(ref Guid format);
            int SetPositions(ref long current, SeekingFlags currentFlags, ref long stop, SeekingFlags stopFlags);
        }

        [Guid("56a86899-0ad4-11ce-b03a-0020af0ba770")]
        public interface IMediaFilter
        {
            int GetSyncSource(out IReferenceClock clock);
        }

        [Guid("56a86897-0ad4-11ce-b03a-0020af0ba770")]
        public interface IReferenceClock { }

        [Guid("56a868b3-0ad4-11ce-b03a-0020af0ba770")]
        public interface IBasicAudio
        {
            int put_Volume(int volume);
            int get_Volume(out int volume);
            int put_Balance(int balance);
            int get_Balance(out int balance);
        }

        [Guid("56a868a6-0ad4-11ce-b03a-0020af0ba770")]
        public interface IFileSourceFilter
        {
            int Load(string fileName, AM_MEDIA_TYPE mediaType);
        }

        [Guid("55272a00-42cb-11ce-8135-00aa004bb851")]
        public interface IPropertyBag
        {
            int Read(string propertyName, out object value, object errorLog);
        }

        [Guid("b196b28b-bab4-101a-b69c-00aa00341d07")]
        public interface ISpecifyPropertyPages
        {
            int GetPages(out CAUUID pages);
        }

        [Guid("b196b28d-bab4-101a-b69c-00aa00341d07")]
        public interface IPropertyPage
        {
            int SetPageSite(IPropertyPageSite site);
            /// <summary>
            /// System.Drawing.Rectangle holds a width and a height where the RECT that DirectShow's
            /// Activate takes holds right and bottom edges.
            /// </summary>
            int Activate(IntPtr parent, ref Rectangle rect, bool modal);
            int Deactivate();
            int GetPageInfo(out PROPPAGEINFO info);
            int SetObjects(int count, object[] objects);
            int Show(uint command);
            int IsPageDirty();
            int Apply();
            int Help(string helpDir);
        }

        [Guid("b196b28c-bab4-101a-b69c-00aa00341d07")]
        public interface IPropertyPageSite
        {
            void OnStatusChange(PropPageStatus flags);
            void GetLocaleID(ref Guid localeID);
            void GetPageContainer(out object container);
            void TranslateAccelerator(ref Message msg);
        }

        [Guid("00000109-0000-0000-c000-000000000046")]
        public interface IPersistStream
        {
            int Save(IStream stream, bool clearDirty);
        }

        [Guid("31efac30-515c-11d0-a9aa-00aa0061be93")]
        public interface IKsPropertySet
        {
            int Get(ref Guid propSet, int id, IntPtr instanceData, int instanceLength, out Guid propertyData, int dataLength, out int bytesReturned);
        }

        [Guid("c6e13340-30ac-11d0-a18c-00a0c9118956")]
        public interface IAMStreamConfig
        {
            int GetNumberOfCapabilities(out int count, out int size);
            int GetStreamCaps(int index, out IntPtr mediaType, out VideoStreamConfigCaps caps);
        }

        /// <summary>
        /// Shares its GUID with IAMStreamConfig; DirectShow's IAMStreamConfig is one interface with
        /// SetFormat and GetFormat first, then GetNumberOfCapabilities and GetStreamCaps.
        /// </summary>
        [Guid("c6e13340-30ac-11d0-a18c-00a0c9118956")]
        public interface IAMStreamConfig_X
        {
            int SetFormat(AM_MEDIA_TYPE_X mediaType);
            int GetFormat(out AM_MEDIA_TYPE_X mediaType);
        }

        [Guid("6a2e0670-28e4-11d0-a18c-00a0c9118956")]
        public interface IAMVideoControl
        {
            int SetMode(IPin pin, VideoControlFlags mode);
        }

        [Guid("56a8689a-0ad4-11ce-b03a-0020af0ba770")]
        public interface IMediaSample { }

        [Guid("0579154a-2b53-4994-b0d0-e773148eff85")]
        public interface ISampleGrabberCB
        {
            void SampleCB(double sampleTime, IMediaSample sample);
            void BufferCB(double sampleTime, IntPtr buffer, int bufferLength);
        }

        /// <summary>
        /// DirectShow's ISampleGrabber starts with SetOneShot and has GetCurrentBuffer and
        /// GetCurrentSample between SetBufferSamples and SetCallback.
        /// </summary>
        [Guid("6b652fff-11fe-4fce-92ad-0266b5d7c78f")]
        public interface ISampleGrabber
        {
            int SetMediaType(ref AM_MEDIA_TYPE mediaType);
            int GetConnectedMediaType(ref AM_MEDIA_TYPE mediaType);
            int SetBufferSamples(bool bufferThem);
            int SetCallback(ISampleGrabberCB callback, int whichMethod);
        }

        #endregion
    }
}
