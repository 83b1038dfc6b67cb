/*
 * Owns one open handle to a DVS board and routes all board calls through it, turning failing
 * native return codes into exceptions with DvsException.ApiCall. Either constructor opens the
 * handle, builds the jack list from it and fills a cached sv_info with UpdateStatus. Size and
 * ColorMode read that cache, so they change only when UpdateStatus runs again. Board options are
 * read and written one native call at a time through the DvsOption indexer, which the typed
 * properties wrap with enum casts. FIFOs created here are given the same handle, and Dispose or
 * the finalizer closes it once and zeroes it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys.DVS
{

	public class DvsDevice : IDisposable
	{
		/// <summary>
		/// Native board handle, shared with the jack list, the license and every FIFO created here.
		/// Dispose sets it to zero.
		/// </summary>
		IntPtr											sv;
        
		public DvsColorMode ColorMode
		{
			get { return (DvsColorMode)svInfo.colormode; }
		}
	
		/// <summary>
		/// Filled by UpdateStatus. Only its public leading fields are read here.
		/// </summary>
		sv_info											svInfo;
		DvsJackList										jacks;
		public DvsJackList Jacks
		{
			get { return jacks; }
		}

		DvsLicense										license;
		public DvsLicense License
		{
			get { return license; }
		}

		#region Global Board Status

		public System.Drawing.Size Size
		{
			// Built from the cached xsize and ysize, so it shows the raster as of the last
			// UpdateStatus.
			get { return new System.Drawing.Size(svInfo.xsize, svInfo.ysize);  }
		}
		
		public int DmaAlignment
		{
			get
			{
				int ret = 0;
				
				// Queried on every read, not cached. The command number 133 is passed as it
				// stands.
				DvsException.ApiCall(sv_query(sv, 133, 0, ref ret), "sv_query SV_QUERY_DMAALIGNMENT failed");
				
				return ret;
			}
		}
		
		

		#endregion

		#region DVS Native DllImport
		#pragma warning disable 212
		[DllImport("dvsoem.dll", EntryPoint = "sv_getlicence")]
		static extern int sv_getlicence(IntPtr sv, out int ptype, out int phwver, out int pserial, out int pver, out int pram, out int pdisk, out int pflags, int dim, uint[] pkeys);

		[DllImport("dvsoem.dll", EntryPoint = "sv_colorbar")]
		static extern int sv_colorbar(IntPtr sv);
		[DllImport("dvsoem.dll", EntryPoint="sv_black")]
		static extern int sv_black(IntPtr sv);

		[DllImport("dvsoem.dll", EntryPoint = "sv_close")]
		static extern int sv_close(IntPtr sv);
		[DllImport("dvsoem.dll", EntryPoint="sv_open")]
		static extern IntPtr sv_open([MarshalAs(UnmanagedType.LPStr)] string setup);
		[DllImport("dvsoem.dll", EntryPoint="sv_openex")]
		static extern int sv_openex(out IntPtr sv, [MarshalAs(UnmanagedType.LPStr)] string setup, int openProgram, DvsOpenType openType, int spare);

        [DllImport("dvsoem.dll", EntryPoint = "sv_usleep")]
        static extern int sv_usleep(IntPtr sv, int usec);
		[DllImport("dvsoem.dll", EntryPoint="sv_currenttime")]
		static extern int sv_currenttime(IntPtr sv, DvsCurrentTime currentTime, out int ptick, out uint pclockhigh, out uint pclocklow);

        [DllImport("dvsoem.dll", EntryPoint = "sv_videomode")]
        static extern int sv_videomode(IntPtr sv, DvsMode mode);

		[DllImport("dvsoem.dll", EntryPoint = "sv_sync")]
		static extern int sv_sync(IntPtr sv, DvsSyncInput sync);
		[DllImport("dvsoem.dll", EntryPoint="sv_sync_output")]
		static extern int sv_sync_output(IntPtr sv, DvsSyncOutput sync);

		[DllImport("dvsoem.dll", EntryPoint = "sv_option_get")]
		static extern int sv_option_get(IntPtr sv, DvsOption option, out int val);
		[DllImport("dvsoem.dll", EntryPoint="sv_option_set")]
		static extern int sv_option_set(IntPtr sv, DvsOption option, int val);

		[DllImport("dvsoem.dll", EntryPoint = "sv_status")]
		static extern int sv_status(IntPtr sv, ref sv_info svInfo);
		
		[DllImport("dvsoem.dll", EntryPoint="sv_query")]
		static extern int sv_query(IntPtr sv, int cmd, int par, ref int val);

		#pragma warning restore 212

		#endregion
		
		#region Watchdog, Alpha Mixer, Sync Properties
		
		public DvsAlphaMixer AlphaMixer
		{
			get
			{
				// Option values are ints on the native side, so the enum is cast both ways without
				// range checks.
				return (DvsAlphaMixer) this[DvsOption.ALPHAMIXER]; 
			}
			set
			{
				this[DvsOption.ALPHAMIXER] = (int) value;
			}
		}
		
		public DvsWatchdogAction WatchdogAction
		{
			get
			{
				return (DvsWatchdogAction) this[DvsOption.WATCHDOG_ACTION];
			}
			set
			{
				this[DvsOption.WATCHDOG_ACTION] = (int) value;
			}
		}
		public DvsHardwareWatchdog HardwareWatchdogAction
		{
			get
			{
				return (DvsHardwareWatchdog) this[DvsOption.HWWATCHDOG_ACTION];
			}
			set
			{
				this[DvsOption.HWWATCHDOG_ACTION] = (int) value;
			}
		}
		public DvsHardwareWatchdog HardwareWatchdogTrigger
		{
			get
			{
				return (DvsHardwareWatchdog) this[DvsOption.HWWATCHDOG_TRIGGER];
			}
			set
			{
				this[DvsOption.HWWATCHDOG_TRIGGER] = (int) value;
			}
		}
		public int HardwareWatchdogTimeout
		{
			get
			{
				return this[DvsOption.HWWATCHDOG_TIMEOUT];
			}
			set
			{
				this[DvsOption.HWWATCHDOG_TIMEOUT] = value;
			}
		}

		public DvsMultiChannel MultiChannel
		{
			get
			{
				return (DvsMultiChannel) this[DvsOption.MULTICHANNEL];
			}
			set
			{
				this[DvsOption.MULTICHANNEL] = (int) value;
			}
		}

		public void HardwareWatchdogRefresh()
		{
			// The refresh is done by writing the HWWATCHDOG_REFRESH option, with 0 as the value.
			this[DvsOption.HWWATCHDOG_REFRESH] = 0;
		}
		
		public int WatchdogTimeout
		{
			get
			{
				return this[DvsOption.WATCHDOG_TIMEOUT];
			}
			set
			{
				this[DvsOption.WATCHDOG_TIMEOUT] = value;
			}
		}

		/// <summary>
		/// Write-only: there is no getter, so the current sync input cannot be read back through
		/// this class.
		/// </summary>
		public DvsSyncInput SyncInput
		{
			set
			{
				DvsException.ApiCall(sv_sync(sv, value), "sv_sync failed");
			}
		}

		public DvsSyncOutput SyncOutput
		{
			set
			{
				DvsException.ApiCall(sv_sync_output(sv, value), "sv_sync_output failed");
			}
		}

		public int SyncHDelay
		{
			get
			{
				return this[DvsOption.HDELAY];
			}
			set
			{
				this[DvsOption.HDELAY] = value;
			}
		}

		public int SyncVDelay
		{
			get
			{
				return this[DvsOption.VDELAY];
			}
			set
			{
				this[DvsOption.VDELAY] = value;
			}
		}

		#endregion
        
        #region (Private) property "[ ]" and "this[ ]" code

		/// <summary>
		/// Each get and each set is a separate native call on the open handle. A failing return
		/// code throws through ApiCall, so a get then returns nothing.
		/// </summary>
		public int this[DvsOption option]
		{
			get
			{
				int ret;
				
				DvsException.ApiCall(sv_option_get(sv, option, out ret), "sv_option_get failed");
				
				return ret;
			}
			
			set
			{
				DvsException.ApiCall(sv_option_set(sv, option, value), "sv_option_set failed");
			}
		}

		#endregion
		
		#region Initialisation, Destruction

		public DvsDevice(string setup)
		{
			// No DvsLicense is created here, so License stays null after this constructor.
			sv = sv_open(setup);
			jacks = new DvsJackList(sv);
			UpdateStatus();
		}
		
        public DvsDevice(string setup, DvsOpenProgram openProgram, DvsOpenType openType, int applicationID)
        {
            int nOpen = (int)openProgram;
            // The application ID is OR-ed into the open-program value passed to sv_openex only for
            // DvsOpenProgram.Application. For other programs it is ignored.
            if (openProgram == DvsOpenProgram.Application)
                nOpen = nOpen | applicationID;
            
            // The exception message names the open type. The jack list, license and status are
            // built only after the open succeeds.
            DvsException.ApiCall(sv_openex(out sv, setup, nOpen, openType, 0), "sv_openex failed for " + openType.ToString());
            jacks = new DvsJackList(sv);
            license = new DvsLicense(sv);
            UpdateStatus();
        }

		#endregion
		
		#region General controlling functions
		
		public void Colorbar()
		{
			// Colorbar and Black take no parameters beyond the handle. A failing return code
			// throws with the message sv_colorbar or sv_black.
			DvsException.ApiCall(sv_colorbar(sv), "sv_colorbar");
		}
		
		public void Black()
		{
			DvsException.ApiCall(sv_black(sv), "sv_black");
		}
		
		public void CheckLicensedFeatures(DvsHardwareType hardware, DvsLicensed features)
		{
			// The board type is compared first, so a wrong board reports a type mismatch even if
			// the features would be licensed.
			if(license.HardwareType != hardware)
				throw new InvalidOperationException(string.Format("DVS board type mismatch. Required: {0}", hardware));
			
			// The license indexer is asked only about the Windows operating system.
			if(!license[features, DvsLicensedOperatingSystem.Windows])
				throw new InvalidOperationException(string.Format("Required DVS features (Windows, {0}) not supported or not licensed", features));
		}
		
		/// <summary>
		/// Gets the board's API and hardware versions and its serial number.
		/// </summary>
		public void GetBoardInformation(out Version apiVersion, out Version hwVersion, out int serial)
		{
			int ptype, phwver, pserial, papiver, pram, pdisk, fflags;
			
			// A key count of 0 with a null key array asks for no license keys. Type, RAM, disk and
			// flags are fetched but discarded.
			DvsException.ApiCall(sv_getlicence(sv, out ptype, out phwver, out pserial, out papiver, out pram, out pdisk, out fflags, 0, null), "sv_getlicence failed");
			
			// Byte 1 is the major, byte 0 the minor, byte 2 the build and byte 3 the revision; for
			// example, 0x04030201 gives 2.1.3.4. Masking keeps each part in 0..255, so the Version
			// constructor never sees a negative value.
			apiVersion = new Version((papiver >> 8) & 0xff, papiver & 0xff, (papiver >> 16) & 0xff, (papiver >> 24) & 0xff);
			hwVersion = new Version((phwver >> 8) & 0xff, phwver & 0xff, (phwver >> 16) & 0xff, (phwver >> 24) & 0xff);
			serial = pserial;
		}
		#endregion
		
		#region DvsFifo creation/destruction
		/// <summary>
		/// Creates a FIFO from a jack. A jack can only be used for one FIFO at any given time, so if you need to free the jack, you must Dispose() the FIFO first.
		/// </summary>
		/// <param name="jack">Jack to use as input/output. This can be unused (DvsJack.GetJack(...)) or retreived with (DvsJacks) CardInfo</param>
		/// <returns>A complete, initialized FIFO object.</returns>
		public DvsFIFO CreateFIFO(DvsJack jack)
		{
			// Defaults are automatic DMA, no FIFO flags and 0 for the buffer count, passed on to
			// DvsFIFO as they are.
			return new DvsFIFO(sv, jack, DvsDmaMode.AutoDMA, DvsFifoFlags.None, 0);
		}
		
		public DvsFIFO CreateFIFO(DvsJack jack, DvsDmaMode dma)
		{
			return new DvsFIFO(sv, jack, dma, DvsFifoFlags.None, 0);
		}
		
		public DvsFIFO CreateFIFO(DvsJack jack, DvsDmaMode dma, DvsFifoFlags flags)
		{
			return new DvsFIFO(sv, jack, dma, flags, 0);
		}
		
		public DvsFIFO CreateFIFO(DvsJack jack, DvsDmaMode dma, DvsFifoFlags flags, int nBuffers)
		{
			return new DvsFIFO(sv, jack, dma, flags, nBuffers);
		}

        #endregion

        #region Video mode control
        
		public void SetVideoMode(DvsMode mode)
        {
            // Changing the video mode does not refresh svInfo. Call UpdateStatus to see the new
            // Size and ColorMode.
            DvsException.ApiCall(sv_videomode(sv, mode), "sv_videomode failed");
        }

        #endregion

        #region Low-level SV functions
        public void UpdateStatus()
        {
            // sv_status receives the managed struct size in _size before it fills the rest.
            svInfo._size = Marshal.SizeOf(typeof(sv_info));
            DvsException.ApiCall(sv_status(sv, ref svInfo), "sv_status failed");
		}

        public void USleep(int usec)
        {
            // Sleeps through the library on this handle rather than through the .NET thread
            // functions, and throws if the call fails.
            DvsException.ApiCall(sv_usleep(sv, usec), "sv_usleep failed");
        }
        #endregion
        
        #region Querying current time for synchronisation
        /// <summary>
        /// Gets the current tick which is a counter incremented all VSyncs (display is True V-Sync).
        /// </summary>
        public int TickDisplay
        {
            get
            {
                ulong tmp;
                // The clock value is discarded; only the tick is returned.
                return CurrentTime(DvsCurrentTime.VSyncDisplay, out tmp);
            }
        }

        /// <summary>
        /// Gets the current time. See ref_dvslib_suuppl.htm for details.
        /// 
        ///Unfortunately, the DVS API seems to be rather confusing here.
        ///   At the hardware level, we have Record and Display processes, whereas the processing and callback generating is arranged into Capture and Playback processes.
        ///   They are no realizations of VTR control. Neither is the display and capture process per channel (this is also stressed).
        ///
        /// Weird, they specify "the tick [of the playback process] is incremented on every field", and it's only incremented on display{Field{1/2}}, but not on record{Queue/Queue{1/2}}.
        /// </summary>
        public int CurrentTime(DvsCurrentTime currentTime, out ulong clock)
        {
            int ret;
            uint h, l;

            // The 64-bit clock comes back as two 32-bit halves.
            DvsException.ApiCall(sv_currenttime(sv, currentTime, out ret, out h, out l), "sv_currenttime failed");

            // For example, h = 1 and l = 5 give 4294967301.
            clock = (((ulong)h) << 32) | l;

            return ret;
        }
        #endregion

        #region Destruction
		
		~DvsDevice()
		{
			Dispose(false);
		}
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// disposing is not used, so both Dispose and the finalizer close the handle. Any exception
		/// from sv_close is swallowed and its return code is ignored. Zeroing the handle makes
		/// later calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (sv != IntPtr.Zero)
			{
				try
				{
					DvsDevice.sv_close(sv);
				}
				catch
				{
				}
				sv = IntPtr.Zero;
			}
		}
		#endregion

		#region Internal structures
		#pragma warning disable 169
		/// <summary>
		/// Mirrors the native status structure field by field in sequential order. _size must hold
		/// its managed size before sv_status is called. The nested master, setup and video blocks
		/// keep the later offsets right even though they are never read.
		/// </summary>
		struct sv_info
		{
			public int _size; public int version; public int config; public int colormode; public int xsize; public int ysize; public int sync; public int nbit; sv_master master; sv_setup setup; sv_video video;
		};

		struct sv_master
		{
			int timecode; int info; int error; int preset; int preroll; int postroll; int editlag; int parktime; int autopark;
			int timecodetype; int tolerance; int forcedropframe; int device; int inpoint; int nframes; int recoffset;
			int disoffset; int framerate; int debug; int flags; int infobits0;int infobits1;int infobits2;int infobits3; };

		struct sv_setup
		{
			int ramsize;int disksize;int nframes;int genlock;int ccube;int audio;int preset;int key;int mono;
			int compression;int rgbm;int flags;int licence;int storagexsize;int storageysize;int pad0; };

		struct sv_video
		{
			int position;int inpoint;int outpoint;int speed;int speedbase;int slavemode;int state;int error;
			int sofdelay;int iomode;int clip_updateflag;int tl_position;int supervisorflag;int framerate_mHz;int positiontc;int flags;
		};
		#pragma warning restore 169
		#endregion
	}
}
