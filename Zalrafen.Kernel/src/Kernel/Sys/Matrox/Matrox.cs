/*
 * Wraps a COM video engine for managed callers. A static constructor enumerates the hardware
 * profiles once into HardwareProfiles. An Engine built from one of those profiles opens the native
 * engine and wraps its clock, I/O devices, capture and playback channels, genlock and compositor.
 * Surfaces are created through the Engine, which takes size, colorimetry and polarity from the
 * resolution given at construction, or are read from an MGF file by MGFReader. SimpleOutputClock
 * reads the engine clock and resolution to pick future output sample indices, and the constructors
 * and surface methods rethrow native COMExceptions as MvException.
 */
#region Namespace Zalrafen.Kernel.Sys.Matrox

using System;
using System.Collections;

using System.Runtime.InteropServices;


using Microsoft.Win32;

using Zalrafen.Kernel;


#endregion

namespace Zalrafen.Kernel.Sys.Matrox
{
	/// <summary>
	/// Allows import of MGF-Files
	/// </summary>
	public class MGFReader
	{
		/// <summary>
		/// Create a bitmap reader
		/// </summary>
		private static Type TYPE_MvMGF2Reader = Type.GetTypeFromCLSID(new Guid("2D87563D-B39B-4576-AFAB-00AD435C811A"));

		/// <summary>
		/// Reads an MGF file into a newly created surface
		/// </summary>
		public static Surface2D Read(Engine engine, string filename)
		{
			// The reader is created, opened, queried, read into a new surface and closed in that
			// order, and any COMException on the way is rethrown as MvException.
			try 
			{
				// A new reader COM object is created on each call and is not cached.
				MvInternal.IMvMGF2Reader reader = Zalrafen.Utilities.ComActivation.CreateInstance(TYPE_MvMGF2Reader) as MvInternal.IMvMGF2Reader;
				reader.OpenFile(filename);

				MvInternal.SMvMGF2FileInfo info = new MvInternal.SMvMGF2FileInfo();
				// The size field is set to the struct's unmanaged size before the struct goes to
				// GetMGF2FileInfo.
				info.Size = Zalrafen.Kernel.Sys.Matrox.Engine.SizeOf(info);

				reader.GetMGF2FileInfo(ref info);

				// Format, origin, bit count, width and height come from the file header, so the
				// surface follows the file and not the engine resolution. It is a host-memory,
				// progressive, alpha-enabled 2D frame with BT.601 colorimetry and a mipmap count
				// of zero.
				MvInternal.SMvCreateSurfaceDescription desc = new MvInternal.SMvCreateSurfaceDescription();
				desc.size                  = Zalrafen.Kernel.Sys.Matrox.Engine.SizeOf(desc);
				desc.bIsVideoShaped        = false;
				desc.bUseAlpha             = true;
				desc.eColorimetry          = MvInternal.EMvColorimetry.keMvColorimetryITUR_BT_601;
				desc.eFormat               = info.eSurfaceFormat;
				desc.eImageOrigin          = info.eImageOrigin;
				desc.eMemoryLocation       = Zalrafen.Kernel.Sys.Matrox.MemoryLocation.Host;
				desc.ePolarity             = Zalrafen.Kernel.Sys.Matrox.Polarity.ProgressiveFrame;
				desc.eType                 = MvInternal.EMvSurfaceType.keMvSurfaceType2D;
				desc.ulComponentBitCount   = info.ulComponentBitCount;
				desc.ulDepth               = 1;
				desc.ulWidth               = info.ulWidth;
				desc.ulHeight              = info.ulHeight;
				desc.ulMipmapCount         = 0;
				desc.ptDestinationPosition.fX = 0.0f;
				desc.ptDestinationPosition.fY = 0.0f;
				MvInternal.IMvSurface surface; 
				// Throws COMException
				engine.engine.CreateSurface(ref desc, out surface);

				// Throws COMException
				reader.ReadBuffer(surface);
				reader.Close();

				// The false flag matches CreateSurface, while CreateSurfaceAlias passes true.
				return new Surface2D(engine, surface, false);
			}
			catch(COMException e) 
			{
				throw new MvException(e);
			}
		}
	}
}


namespace Zalrafen.Kernel.Sys.Matrox
{
	/// <summary>
	/// The central engine interface.
	/// </summary>
	public partial class Engine
	{
		/// <summary>
		/// True when the resolution height exceeds 576 lines. The surface methods use it to choose
		/// BT.709 instead of BT.601 colorimetry.
		/// </summary>
		internal bool isHD;

		/// <summary>
		/// The current resolution
		/// </summary>
		internal MvInternal.SMvResolutionInfo resolution;
		
		/// <summary>
		/// The ~native engine interface
		/// </summary>
		internal MvInternal.IMvFlexEngine engine;
		
		/// <summary>
		/// The ~native InputOutput interface
		/// </summary>
		internal MvInternal.IMvInputOutputIndependent ioIndependent;
		
		/// <summary>
		/// The ~native clock interface
		/// </summary>
		internal MvInternal.IMvClock clock;

		/// <summary>
		/// A struct with informations about all available devices
		/// </summary>
		internal MvInternal.SMvDeviceCount deviceCount;

		/// <summary>
		/// The Workflow's Genlock
		/// </summary>
		private Genlock genlock;

		/// <summary>
		/// The Workflow's Video-Capture channels
		/// </summary>
		private VideoCapture[] videoCapture;

		/// <summary>
		/// The Workflow's Video-Playback channels
		/// </summary>
		private VideoPlayback[] videoPlayback;

		/// <summary>
		/// The Workflow's Compositor
		/// </summary>
		private Compositor compositor;

		/// <summary>
		/// The Workflow's Hardware Information interface
		/// </summary>
		private HardwareInformation hwInformation;

		public Genlock Genlock { get { return genlock; } }
		
		public VideoCapture[] VideoCapture { get { return videoCapture; } }
		
		public VideoPlayback[] VideoPlayback { get { return videoPlayback; } }
		
		public Compositor Compositor { get { return compositor; } }

		/// <summary>
		/// CLSID of the COM class that creates engines and, through an interface cast in the static
		/// constructor, enumerates hardware profiles.
		/// </summary>
		private static Type TYPE_IMvFlexEngineCreator = Type.GetTypeFromCLSID(new Guid("1C949E36-592C-41ee-BAA3-F10986465164"));

		/// <summary>
		/// ThreadStatic gives each thread its own lazily created creator. The field has no inline
		/// initializer, so every thread starts with null.
		/// </summary>
		[ThreadStatic]
		private static MvInternal.IMvFlexEngineCreator _engineCreator;
		
		/// <summary>
		/// Filled once by the static constructor and not reassigned afterward.
		/// </summary>
		private static MvHardwareProfileInfoCollection hardwareProfiles;

		public static MvHardwareProfileInfoCollection HardwareProfiles { get { return hardwareProfiles; } }
		
		/// <summary>
		/// Create an engine creator, to get a list of hardware profiles
		/// for creating the Engine
		/// </summary>
		private static MvInternal.IMvFlexEngineCreator EngineCreator 
		{
			get 
			{
				// If activation fails the field stays null and the exception is rethrown, so the
				// next access on the same thread tries activation again.
				if(_engineCreator == null)
				{
					try 
					{
						_engineCreator = (MvInternal.IMvFlexEngineCreator)Zalrafen.Utilities.ComActivation.CreateInstance(TYPE_IMvFlexEngineCreator);
					}
					catch(Exception) 
					{
						_engineCreator = null;
						throw;
					}
				}
				
				return _engineCreator;	
			}
		}

		/// <summary>
		/// Runs once before Engine is first used. A COMException here becomes MvException, which
		/// the runtime then wraps in a TypeInitializationException.
		/// </summary>
		static Engine()
		{
			try 
			{
				ArrayList infos = new ArrayList();
				// Casting the creator's runtime callable wrapper to the enumerator interface
				// queries the same COM object for that interface.
				MvInternal.IMvHardwareProfileEnumerator hwEnum = (MvInternal.IMvHardwareProfileEnumerator)(object)EngineCreator;

				while(true)
				{
					// A fresh struct with its size set is used for each Next call, so each
					// HardwareProfileInfo holds its own copy of one profile.
					MvInternal.SMvEnumHardwareProfileInfo info = new MvInternal.SMvEnumHardwareProfileInfo();
					info.size = SizeOf(info);
					int count;
					// Profiles are fetched one at a time. The loop ends when Next returns this
					// specific HRESULT or reports that no profile was fetched, so with zero
					// profiles the collection is empty.
					if(hwEnum.Next(1, ref info, out count) == 0x89998012 || count <= 0)
						break;
					
					infos.Add(new HardwareProfileInfo(info));
				}

				hardwareProfiles = new MvHardwareProfileInfoCollection(infos);
			}
			catch(COMException e) 
			{
				throw new MvException(e);
			}
		}

		/// <summary>
		/// Returns the unmanaged size of the boxed struct's runtime type, which fills the size
		/// fields of the native descriptions.
		/// </summary>
		internal static int SizeOf(ValueType str)
		{
			return Marshal.SizeOf(str.GetType());
		}
		
		/// <summary>
		/// An engine with no resolution set (frame rate null): the board's own settings stay.
		/// </summary>
		internal Engine(HardwareProfileInfo hwProfile) : this(hwProfile, new MvInternal.SMvResolutionInfo()) {}

		internal Engine(HardwareProfileInfo hwProfile, MvInternal.SMvResolutionInfo resolution) : this(hwProfile, resolution, 0) {}

		/// <summary>
		/// Opens the engine of the profile and wraps its genlock, the capture and playback channels of
		/// every I/O device, and the compositor. flags go to the engine creator unchanged.
		/// </summary>
		internal Engine(HardwareProfileInfo hwProfile, MvInternal.SMvResolutionInfo resolution, int flags)
		{
			try
			{
				// The size is set on the parameter copy before it is stored, so the stored
				// resolution carries its marshaled size.
				resolution.size = (uint)SizeOf(resolution);
				this.resolution = resolution;
				// Example: a height of 1080 sets isHD and 576 does not. The default resolution of
				// the one-argument constructor has height zero, so that engine counts as not HD.
				this.isHD = resolution.ulHeight > 576;
				// The native engine is created first; the I/O, clock, device count and hardware
				// information interfaces are then read from it before the wrappers that receive
				// this Engine are built.
				EngineCreator.CreateEngine(hwProfile.Type, hwProfile.Index, flags, out engine);
				engine.GetInputOutputIndependentInterface(out ioIndependent);
				engine.GetClockInterface(out clock);
				engine.GetDeviceCount(out deviceCount);
				MvInternal.IMvHardwareInformation hwInfo;
				engine.GetHardwareInformationInterface(out hwInfo);
				hwInformation = new HardwareInformation(hwInfo);
				genlock = new Genlock(this);

				ArrayList captures = new ArrayList(), playbacks = new ArrayList();
				// Each I/O device reports a capture mask and a playback mask, and each of channels
				// A to D set in a mask gets one wrapper, so the arrays are ordered by device and
				// then A to D. Example: capture mask A|B and playback mask A give two captures and
				// one playback.
				for (int device = 0; device < deviceCount.uiNumberOfIODevices; device++)
				{
					string name;
					VideoIOChannel captureChannels, playbackChannels;
					ioIndependent.GetIODeviceInfo(device, out name, out captureChannels, out playbackChannels);
					foreach (VideoIOChannel channel in new VideoIOChannel[] { VideoIOChannel.A, VideoIOChannel.B, VideoIOChannel.C, VideoIOChannel.D })
					{
						if ((captureChannels & channel) != 0) captures.Add(new VideoCapture(this, name, device, channel));
						if ((playbackChannels & channel) != 0) playbacks.Add(new VideoPlayback(this, name, device, channel));
					}
				}
				videoCapture = (VideoCapture[])captures.ToArray(typeof(VideoCapture));
				videoPlayback = (VideoPlayback[])playbacks.ToArray(typeof(VideoPlayback));
				// The compositor is built last, after the channel arrays are set.
				compositor = new Compositor(this);
			}
			catch(COMException e)
			{
				throw new MvException(e);
			}
		}

		/// <summary>
		/// Queries the native clock on every access and does not cache the value. SimpleOutputClock
		/// adds its nanosecond preroll to this value.
		/// </summary>
		public ulong Time
		{
			get
			{
				ulong t;
				clock.GetTime(out t);
				return t;
			}
		}

		public int NumberOfAudioCaptureDevices				{ get { return deviceCount.uiNumberOfAudioCaptureDevices; } }
		public int NumberOfAudioPlaybackDevices				{ get { return deviceCount.uiNumberOfAudioPlaybackDevices; } }

		public int NumberOfAudioVoiceOverMixerDevices		{ get { return deviceCount.uiNumberOfAudioVoiceOverMixerDevices; } }

		public int NumberOfIODevices						{ get { return deviceCount.uiNumberOfIODevices; } }

		/// <summary>
		/// Channel counts come from the arrays built in the constructor, not from the device count
		/// struct.
		/// </summary>
		public int NumberOfVideoCaptureChannels				{ get { return videoCapture.Length; } }
		public int NumberOfVideoPlaybackChannels			{ get { return videoPlayback.Length; } }

		/// <summary>
		/// Set the internal thread priority.
		/// </summary>
		/// <param name="priority"></param>
		public void SetThreadPriority(int priority)
		{
			engine.SetThreadPriority(priority);
		}

		public void CopySurface(SurfaceBase src, SurfaceBase dst)
		{
			// Throws COMException
			try 
			{
				// Both rectangle arguments are zero pointers, and no filter mode is used.
				engine.CopySurface(src.surface, IntPtr.Zero, dst.surface, IntPtr.Zero, MvInternal.EMvFilterMode.keMvFilterModeNone, 0);
			}
			catch(COMException e) 
			{
				throw new MvException(e);
			}
		}

		public SurfacePool CreateSurfacePool(string name)
		{
			return new SurfacePool(this, name);
		}
		
		public SurfaceUserBuffer CreateUserBufferSurface(ScanMode scanMode, SurfaceFormat format, bool withAlpha, bool shapedVideo, int bits)
		{
			// The description takes its size from the engine resolution, BT.709 for HD or BT.601
			// otherwise, a top-left origin and a polarity from the engine's scan mode. The native
			// call receives only scanMode, and the description goes to the SurfaceUserBuffer
			// wrapper.
			MvInternal.SMvUserBufferSurfaceDescription desc;
			MvInternal.IMvSurface surface;
			
			try 
			{
				desc = new MvInternal.SMvUserBufferSurfaceDescription();
				
				desc.size					= SizeOf(desc);
				desc.bIsVideoShaped			= shapedVideo;
				desc.bUseAlpha              = withAlpha;
                
                desc.eColorimetry = isHD ? MvInternal.EMvColorimetry.keMvColorimetryITUR_BT_709 : MvInternal.EMvColorimetry.keMvColorimetryITUR_BT_601;
                
				desc.eFormat				= format;
                desc.eImageOrigin           = MvInternal.EMvImageOrigin.keMvImageOriginTopLeft;
				// Any scan mode other than Progressive gives FirstAndSecondField polarity.
				desc.ePolarity				= resolution.eScanMode == Zalrafen.Kernel.Sys.Matrox.ScanMode.Progressive 
					? Zalrafen.Kernel.Sys.Matrox.Polarity.ProgressiveFrame 
					: Zalrafen.Kernel.Sys.Matrox.Polarity.FirstAndSecondField; 
				desc.eType					= MvInternal.EMvSurfaceType.keMvSurfaceType2D;
				desc.ptDestinationPosition.fX = 0;
				desc.ptDestinationPosition.fY = 0;
				desc.ulComponentBitCount	= bits;
				desc.ulDepth				= 1;
				desc.ulWidth				= (int)resolution.ulWidth;
				desc.ulHeight				= (int)resolution.ulHeight;

				engine.CreateSurfaceForUserBufferEx(scanMode, out surface);

				return new SurfaceUserBuffer(this, surface, desc);
			}
			catch(COMException e) 
			{
				throw new MvException(e);
			}
		}


		public Surface2D CreateSurfaceAlias()
		{
			// The alias is wrapped with true as the third Surface2D argument, unlike surfaces from
			// CreateSurface.
			MvInternal.IMvSurface surface = null;

			try 
			{
				engine.CreateSurfaceAlias(out surface);

				return new Surface2D(this, surface, true);
			}
			catch(COMException e) 
			{
				throw new MvException(e);
			}
		}

		/// <summary>
		/// Creates a 2D surface sized to the engine resolution at the given location and format,
		/// with one mipmap level. Example: an engine opened at 1920x1080 gets a 1920x1080 surface
		/// with BT.709 colorimetry.
		/// </summary>
		public Surface2D CreateSurface(MemoryLocation location, SurfaceFormat format, bool withAlpha, bool shapedVideo, int bits)
		{
			MvInternal.SMvCreateSurfaceDescription desc;
			MvInternal.IMvSurface surface;
			
			try 
			{
				desc = new MvInternal.SMvCreateSurfaceDescription();
				
				desc.size					= SizeOf(desc);
				desc.bIsVideoShaped			= shapedVideo;
				desc.bUseAlpha              = withAlpha;
				desc.eColorimetry			= isHD ? MvInternal.EMvColorimetry.keMvColorimetryITUR_BT_709 : MvInternal.EMvColorimetry.keMvColorimetryITUR_BT_601;
				desc.eFormat				= format;
                desc.eImageOrigin           = MvInternal.EMvImageOrigin.keMvImageOriginTopLeft;
				desc.eMemoryLocation		= location;
				desc.ePolarity				= resolution.eScanMode == Zalrafen.Kernel.Sys.Matrox.ScanMode.Progressive 
					? Zalrafen.Kernel.Sys.Matrox.Polarity.ProgressiveFrame 
					: Zalrafen.Kernel.Sys.Matrox.Polarity.FirstAndSecondField; 
				desc.eType					= MvInternal.EMvSurfaceType.keMvSurfaceType2D;
				desc.ptDestinationPosition.fX = 0;
				desc.ptDestinationPosition.fY = 0;
				desc.ulComponentBitCount	= bits;
				desc.ulDepth				= 1;
				desc.ulWidth				= (int)resolution.ulWidth;
				desc.ulHeight				= (int)resolution.ulHeight;
				desc.ulMipmapCount			= 1;

				engine.CreateSurface(ref desc, out surface);

				return new Surface2D(this, surface, false);
			}
			catch(COMException e) 
			{
				throw new MvException(e);
			}
		}
	}

	/// <summary>
	/// Wraps all hardware profile interfaces.
	/// </summary>
	public class MvHardwareProfileInfoCollection : ICollection, IEnumerable 
	{
		/// <summary>
		/// Wrapped collection.
		/// </summary>
		private ArrayList list;

		/// <summary>
		/// Construct the list with wrapping from the inner array list.
		/// (directly from the pararmeter store in order to avoid a copy).
		/// </summary>
		/// <param name="list"></param>
		internal MvHardwareProfileInfoCollection(ArrayList list)
		{
			// The list is stored without copying, so later changes to it show through this
			// collection.
			this.list = list;
		}

		/// <summary>
		/// Indexer.
		/// </summary>
		public HardwareProfileInfo this[int index] { get { return (HardwareProfileInfo)list[index]; }}

		/// <summary>
		/// Selecting the first board of the DS-XSD series
		/// </summary>
		public HardwareProfileInfo SelectDSXSD()
		{
			// Returns the first available profile in enumeration order whose series is DSXSD100 or
			// DSXSD300 and whose type is DSXsd or DSXsdDX, or null when none matches.
			foreach(HardwareProfileInfo inf in list) 
			{
				if(inf.Available)
					if((inf.HardwareSerie == HardwareSerie.DSXSD100 ||  inf.HardwareSerie == HardwareSerie.DSXSD300) &&
						(inf.Type == HardwareProfile.DSXsd ||  inf.Type == HardwareProfile.DSXsdDX))
						return inf;
			}

			return null;
		}

		/// <summary>
		/// Selecting the first board of the XMIO series
		/// </summary>
		public HardwareProfileInfo SelectXMIO()
		{
			// Same scan as SelectDSXSD, but over the eight DSXmio series and the DSXmio or
			// DSXmioDX types, returning null when none matches.
			foreach(HardwareProfileInfo inf in list) 
			{
				if(inf.Available)
					if((inf.HardwareSerie == HardwareSerie.DSXmio5000 ||
						inf.HardwareSerie == HardwareSerie.DSXmio6000 ||
						inf.HardwareSerie == HardwareSerie.DSXmio7000 ||
						inf.HardwareSerie == HardwareSerie.DSXmio8000 ||
						inf.HardwareSerie == HardwareSerie.DSXmio9000 ||
						inf.HardwareSerie == HardwareSerie.DSXmio2_5000 ||
						inf.HardwareSerie == HardwareSerie.DSXmio2_6000 ||
						inf.HardwareSerie == HardwareSerie.DSXmio2_8000) &&
						(inf.Type == HardwareProfile.DSXmio || inf.Type == HardwareProfile.DSXmioDX))
						return inf;
			}

			return null;
		}
		
		//
		// ICollection Members
		//

		public bool IsSynchronized { get { return false; } }
		
		public int Count { get { return list.Count; } }
		
		public void CopyTo(Array array, int index) { list.CopyTo(array, index); }
		
		/// <summary>
		/// SyncRoot is the collection itself and IsSynchronized is false, so callers that share it
		/// across threads lock on it themselves.
		/// </summary>
		public object SyncRoot	{ get { return this; } }

		//
		// IEnumerable Members
		//
		
		public IEnumerator GetEnumerator()	{ return list.GetEnumerator(); }
	}

	public class HardwareProfileInfo
	{
		/// <summary>
		/// A copy of the enumerated struct, and every property reads one of its fields.
		/// </summary>
		private MvInternal.SMvEnumHardwareProfileInfo info;

		public bool Available             { get { return info.bIsAvailable; } }
		public HardwareSerie HardwareSerie       { get { return info.eHardwareSerie; } }
		public int ID                     { get { return info.iXLinkID; } }
		public int HDID                   { get { return info.iXLinkHDID; } }
		public HardwareProfile Type              { get { return info.sHardwareProfileInfo.eHardwareProfileType; } }
		public int Index                  { get { return info.sHardwareProfileInfo.ulHardwareProfileIndex; } }
		public string Name                { get { return info.sHardwareProfileInfo.wszHardwareProfileName; } }

		internal HardwareProfileInfo(MvInternal.SMvEnumHardwareProfileInfo info)
		{
			this.info = info;
		}
	}

	/// <summary>
	/// Creates clock ticks for output synchronisation
	/// </summary>
	public class SimpleOutputClock
	{
		private Engine engine;

		/// <summary>
		/// Sample index returned by the last call, starting at zero. Both methods return an index
		/// strictly greater than it, so consecutive calls never repeat or go back.
		/// </summary>
		private ulong lastSampleTime;

		/// <summary>
		/// Added to the engine time before the next sample is looked up, in nanoseconds according
		/// to the constructor's parameter note.
		/// </summary>
		private ulong preroll;
		private ScanMode scanMode;

		/// <summary>
		/// Creates a new SimpleOutputClock
		/// </summary>
		/// <param name="engine">Engine to work with</param>
		/// <param name="preroll">Preroll in nano-Seconds</param>
		public SimpleOutputClock(Engine engine, ulong preroll, ScanMode scanMode) 
		{ 
			this.engine   = engine;
			this.preroll  = preroll;
			this.scanMode = scanMode;
		}

		public ulong GetNextClockTime(Polarity polarity)
		{ 
			// Current engine time plus preroll goes through GetNextSampleNanoTime and is then
			// converted to a sample index for the engine height, this clock's scan mode and the
			// engine frame rate.
			ulong t = engine.Time;

			// Add Preroll
			t += preroll;

			// Calc next vsync-Time
			t = MvInternal.GetNextSampleNanoTime(t, engine.resolution);

			// Calc Vsync
			ulong sample = MvInternal.GetSampleForNanoTime(t, engine.resolution.ulHeight, scanMode, engine.resolution.eFrameRate);
			// A gap of exactly two is closed to one, and anything at or before the last sample
			// becomes last plus one. When sample is below lastSampleTime the unsigned difference
			// wraps, so the first test fails. Example: last 10 with sample 12 gives 11, and sample
			// 9 also gives 11.
			if(sample - lastSampleTime == 2) sample--;
			if(sample <= lastSampleTime) sample = lastSampleTime + 1;
	
			if(polarity == Polarity.FirstField || polarity == Polarity.SecondField) 
			{
				// For a single field the parity must match the polarity, where an even sample
				// pairs with the polarity value 1 and an odd sample with value 2. Example: 11 with
				// value 1 becomes 12.
				if((int)((sample & 1) + 1) != (int)polarity) sample++;
			}
	
			lastSampleTime = sample;
	
			// The chosen sample is converted back to a time with the same height, scan mode and
			// frame rate that were used to find it.
			return MvInternal.GetNanoTimeForSample(sample, engine.resolution.ulHeight, scanMode, engine.resolution.eFrameRate);
		}

		public ulong GetNextClockTime2()
		{ 
			ulong t = engine.Time;

			t += preroll;

			t = MvInternal.GetNextSampleNanoTime(t, engine.resolution);

			// Calc Vsync
			ulong sample = MvInternal.GetSampleForNanoTime(t, engine.resolution.ulHeight, scanMode, engine.resolution.eFrameRate);

            // Clearing the low bit rounds the sample down to an even index. Example: 13 becomes
            // 12.
            sample &= ~0x1ul;

			// If the even sample is not past the last one, it becomes last plus two.
			if(sample <= lastSampleTime) 
                sample = lastSampleTime + 2;
	
            // The search starts six samples later and steps back by two while the distance to the
            // last sample is over two and at most eight, without going below sample. Example: last
            // 10 and sample 12 give 18, 16, 14 and stop at 12, while last 10 and sample 20 give 26
            // at once because 16 exceeds 8.
            ulong s2 = sample + 6;

            for (; s2 - lastSampleTime > 2 && (s2 - lastSampleTime <= 8) && s2 > sample; s2-=2)
            {
            }

            lastSampleTime = s2;

			return MvInternal.GetNanoTimeForSample(s2, engine.resolution.ulHeight, scanMode, engine.resolution.eFrameRate);
		}
	}

	public class HardwareInformation
	{
		private MvInternal.IMvHardwareInformation hwInfo;

		internal HardwareInformation(MvInternal.IMvHardwareInformation hwInfo)
		{
			this.hwInfo = hwInfo;
		}
	}
}
