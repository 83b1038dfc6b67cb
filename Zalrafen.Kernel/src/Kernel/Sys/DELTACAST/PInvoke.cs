using System;
using System.Runtime.InteropServices;


namespace Zalrafen.Kernel.Sys.DELTACAST
{
	/// <summary>
	/// Contains all power invoke methods, structures and enums for Deltacast hardware.
	/// </summary>
	class VHD
	{
		#region Structs...
		
		#region BOARDINFO...
		/// <summary>
		/// Sequential layout must match the native struct field for field; reordering or resizing
		/// any field shifts everything after it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct BOARDINFO
		{
			/// <summary>
			/// Driver version.
			/// </summary>
			public int DriverVersion;		
			
			/// <summary>
			/// Firmware version.
			/// </summary>
			public int FirmwareVersion;		
			
			/// <summary>
			/// Board serial number. Note: combination of serial + stream
			/// is required to uniquely define a stream.
			/// </summary>
			public long	SerialNumber;
			/// <summary>
			/// Board type.
			/// </summary>
			public BoardType BoardType;
			
			/// <summary>
			/// Is PCIe board ?
			/// </summary>
			public int PciExpress;								
			
			/// <summary>
			/// Does the board embeds a genlock circuitry ?
			/// </summary>
			public int HasGenlockCircuitry;		
			
			/// <summary>
			/// Low profile hardware critera.
			/// This field is for info only. It tells if board is low profile. 
			/// </summary>
			public int LowProfile;							
			
			/// <summary>
			/// Indicates the maximum number of RX stream that can be opened at the same time.
			/// This information is useful when the application is not aware of the maximum
			/// number of streams supported by this type of board. 
			/// </summary>
			public int NbRxChannels_i;	
			
			/// <summary>
			/// Indicates the maximum number of TX stream that can be opened at the same time.
			/// This information is useful when the application is not aware of the maximum
			/// number of streams supported by this type of board.
			/// </summary>
			public int NbTxChannels_i; 
		}
		#endregion
		
		#endregion Structs
		
		#region Enums
		#region BoardProperty
		/// <summary>
		/// Common control values that could be set and/or get.
		/// </summary>
		public enum BoardProperty
		{	
			/// <summary>
			/// Driver version. Single value, read-only.
			/// </summary>
			DRIVER_VERSION					= 0x01000000, 
			
			/// <summary>
			/// Board reference counter. Single value, read only.
			/// </summary>
			REF_COUNT						= 0x01000001,
			
			/// <summary>
			/// Board setup activity lock handle.
			/// Get this handle before configuring the board. 
			/// A lock of 0 means stream resources are not available due to setup activity.  
			/// </summary>
			SETUP_LOCK						= 0x01000002,
			
			/// <summary>
			/// Event mask to listen on board state change.
			/// </summary>
			STATE_CHANGE_EVENT_MASK			= 0x01000003,
			
			/// <summary>
			/// Board type. Single value,read only. 
			/// </summary>
			BOARD_TYPE						= 0x01000004,				
			
			/// <summary>
			/// Firmware version. Single value, read-only.
			/// </summary>
			FIRMWARE_VERSION				= 0x01000005,
			
			/// <summary>
			/// Firmware 2 version. Single value, read-only.
			/// </summary>
			FIRMWARE2_VERSION				= 0x01000006,
			
			/// <summary>
			/// Firmware 3 version. Single value, read-only.
			/// </summary>
			FIRMWARE3_VERSION				= 0x01000007,
			
			/// <summary>
			/// Serial number LSW. Single value, read-only.
			/// </summary>
			SERIALNUMBER_LSW				= 0x01000008,
			
			/// <summary>
			/// Serial number MSW. Single value, read-only.
			/// </summary>
			SERIALNUMBER_MSW				= 0x01000009,
			
			/// <summary>
			/// Serial number high word. Single value, read-only.
			/// </summary>
			SERIALNUMBER_EX					= 0x0100000A,
			
			/// <summary>
			/// Number of PCIe lane. Single value, read-only.
			/// </summary>
			NBOF_LANE						= 0x0100000B,
			
			/// <summary>
			/// Indicate if the board has the low profile form factor. Single value, read-only.
			/// </summary>
			LOWPROFILE						= 0x0100000C,

			/// <summary>
			/// Indicates the maximum number of RX stream that can be opened. Single value, read-only.
			/// </summary>
			NB_RXCHANNELS					= 0x0100000D,
	
			/// <summary>
			/// Indicates the maximum number of TX stream that can be opened. Single value, read-only.
			/// </summary>
			NB_TXCHANNELS					= 0x0100000E,		
			
			/// <summary>
			/// Values for bypass relay 0.
			/// See CoreBypassRelay enum for meaning of each values.
			/// Set to CoreBypassRelay.NONE if tx0 output is not desired.
			/// Warning: If tx0 is not used and if relay 0 is set to NONE, when using genlock, tx0 may then be used to measure the genlock quality but its processing could then affect the device jitter.
			/// </summary>
			BYPASS_RELAY_0					= 0x0100000F,
			
			/// <summary>
			/// Values for bypass relay 1.
			/// See CoreBypassRelay enum for meaning of each values.
			/// Set to CoreBypassRelay.NONE if tx1 output is not desired.
			/// Warning: If tx1 is not used and if relay 1 is set to NONE, when using genlock, tx1 may then be used to measure the genlock quality but its processing could then affect the device jitter.
			/// </summary>
			BYPASS_RELAY_1					= 0x01000010,		
	
			/// <summary>
			/// Watchdog delay in milliseconds. 
			/// Value 0 disables the watchdog, value higher than zero enables the watchdog with given delay (32bits value).
			/// The only possible action if Watchdog elapses is to hard reset board. 
			/// Values lower than 1000 milliseconds are not supported and will be ignored.
			/// Warning: If hardware fan is present, there is a chance that watchdog reset your computer as well.
			/// Care must be taken setting this value.
			/// </summary>
			WATCHDOG_TIMER					= 0x01000011,
			
			/// <summary>
			/// The mask of channels that can be allocated. Basically there are N channels
			/// on the card, and a value of 0xf says that all of 4 channels can be allocated,
			/// whereas a value of 0x3 says that only 2 channels can be allocated. So that
			/// if application wants to open only 2 channels, two of 0x1,0x2,0x4,0x8 can
			/// be passed as open parameter. It cannot be 0x3 Note that if 0x3 is opened,
			/// the application must allocate both streams in exclusive mode.
			/// </summary>
			CHN_AVAILABILITY				= 0x01000012,
			
			/// <summary>
			/// Status of rx 0 channel (one value describing the current activity of the
			/// stream).
			/// </summary>
			RX0_STATUS						= 0x01000013,			
			
			/// <summary>
			/// Status of rx 1 channel (one value describing the current activity of the
			/// stream).
			/// </summary>
			RX1_STATUS						= 0x01000014,	
			
			/// <summary>
			/// Status of rx 2 channel (one value describing the current activity of the
			/// stream).
			/// </summary>
			RX2_STATUS						= 0x01000015,
	
			/// <summary>
			/// Status of rx 3 channel (one value describing the current activity of the
			/// stream).
			/// </summary>
			RX3_STATUS						= 0x01000016,
					
			/// <summary>
			/// Status of tx 0 channel (one value describing the current activity of the
			/// stream).
			/// </summary>
			TX0_STATUS						= 0x01000017,	
			
			/// <summary>
			/// Status of tx 1 channel (one value describing the current activity of the
			/// stream).
			/// </summary>
			TX1_STATUS						= 0x01000018,			
			
			/// <summary>
			/// Status of tx 2 channel (one value describing the current activity of the
			/// stream).
			/// </summary>
			TX2_STATUS						= 0x01000019,			
			
			/// <summary>
			/// Status of tx 3 channel (one value describing the current activity of the
			/// stream).
			/// </summary>
			TX3_STATUS						= 0x0100001A,
			
			/// <summary>
			/// Type of stream for rx0. A set operation of this property will set
			/// type for all stream channels of the board. 
			/// For example 12Gb/S 4 channel card can have stream 4 streams : 
			/// RX0_TYPE to RX3_TYPE.
			/// </summary>
			RX0_TYPE						= 0x0100001B,	
			
			/// <summary>
			/// Status of rx1 channel (high values).
			/// </summary>
			RX1_TYPE						= 0x0100001C,	
			
			/// <summary>
			/// Status of rx2 channel (high values).
			/// </summary>
			RX2_TYPE						= 0x0100001D,
			
			/// <summary>
			/// Status of rx3 channel (high values).
			/// </summary>
			RX3_TYPE						= 0x0100001E,		
			
			/// <summary>
			/// Status of tx0 channel (low values).
			/// </summary>
			TX0_TYPE						= 0x0100001F,
			
			/// <summary>
			/// Status of tx1 channel (low values).
			/// </summary>
			TX1_TYPE						= 0x01000020,
			
			/// <summary>
			/// Status of tx2 channel (low values).
			/// </summary>
			TX2_TYPE						= 0x01000021,	
			
			/// <summary>
			/// Status of tx3 channel (low values).
			/// </summary>
			TX3_TYPE						= 0x01000022	,
			
			/// <summary>
			/// Defines the buffer size of the BigAlloc memory reserved for channel n, this value is specified in bytes. 
			/// Once simple and multi buffers are allocated, there is no bigAlloc memory left.
			/// This property is get-only on OK and set-able on NOK. Not all drivers supports this property, in that case call will fail.
			/// These properties allows to increase bigAlloc pool, in order to be able to use simple and multi buffers allocation.
			/// Set value to -1 for max size
			/// Reads value after set to have value supported by hardware.
			/// </summary>
			PREALLOCPOOL0SIZE				= 0x01000023,
	
			/// <summary>
			/// Pool sizes for channels 1 to 3 follow the same rules as PREALLOCPOOL0SIZE.
			/// </summary>
			PREALLOCPOOL1SIZE				= 0x01000024,
	
			/// <summary>
			/// This is the channel 2 pool, with the same rules as PREALLOCPOOL0SIZE.
			/// </summary>
			PREALLOCPOOL2SIZE				= 0x01000025,

			/// <summary>
			/// This is the channel 3 pool, with the same rules as PREALLOCPOOL0SIZE.
			/// </summary>
			PREALLOCPOOL3SIZE				= 0x01000026
		};
		#endregion BoardProperty
		
		#region CoreStreamProperty
		/// <summary>
		/// Enumerated properties used with VHD_GetStreamProperty() &amp; VHD_SetStreamProperty().
		/// You cannot set or get more than 8Mb at once.
		/// </summary>
		public enum CoreStreamProperty
		{
			/// <summary>
			/// Reference counter. Single value.
			/// </summary>
			REF_COUNT						= 0x01000000,	
			
			/// <summary>
			/// Exclusive &amp; shared use between applications. Single value.
			/// </summary>
			FORCE_EXCLUSIVE					= 0x01000001,
			
			/// <summary>
			/// Specifies how memory should be transfered from an area to another. Single value.
			/// Enable scatter gather (i.e. hardware emulated) or CPU based copy (i.e. software emulated).
			/// Use only available scheme (VHD_GetCapability() can help).
			/// Some drivers don't support this property.
			/// </summary>
			TRANSFER_SCHEME					= 0x01000002,

			/// <summary> 
			/// Timeout value for blocking calls. Single value. 
			/// </summary> 
			IO_TIMEOUT						= 0x01000003,
			
			/// <summary> 
			/// Currently emitted or next buffer to be emitted. Single value. 
			/// You can Query the TX_OUTPUT value, but this property is not a generic setting. 
			/// Please read setup sample to know abouto this specific property. 
			/// </summary> 
			TX_OUTPUT						= 0x01000004,
			
			/// <summary>
			/// Maximum number of slots to be locked. Single value.
			/// You cannot change this value if strm is started (i.e. SLOTS_COUNT must be set before VHD_StartStream()).
			/// </summary>
			SLOTS_COUNT						= 0x01000005,
			
			/// <summary>
			/// Indicate the number of drop frame that occurs since the last call to VHD_StartStream(). Single value, read-only.
			/// </summary>
			SLOTS_DROPPED					= 0x01000006,
			
			/// <summary>
			/// Set number of buffer slots that are available in driver ring. 
			/// </summary>
			BUFFERQUEUE_DEPTH				= 0x01000007,
			
			/// <summary>
			/// Get number of slots that are filled in driver ring. 
			/// </summary>
			BUFFERQUEUE_FILLING				= 0x01000008,
		
			/// <summary>
			/// This property is get-only on OK and set-able on NOK. 
			/// Set, this property specifies the number of buffer slots that must be filled with 
			/// incoming sdi data before starting reception (i.e. Malloc API)  
			/// Default value is set to 2
			/// Get, when not supported, this property provides the current number of buffer slots 
			/// that is filled in Hardware ring.  
			/// </summary>
			BUFFERQUEUE_PRELOAD				= 0x01000009,		
			
			/// <summary>
			/// Turns off automatic HW|SW_PACKING on slot buffer. Useful only for certain usages and 
			/// not all boards support this feature. Default value is 1 (ON).
			/// </summary>
			BUFFER_PACKING					= 0x0100000A,
			
			/// <summary>
			/// Doc missing
			/// </summary>
			BUFFER_DELAY					= 0x0100000B
		}
		#endregion CoreStreamProperty

		#region DviStreamProperty
		/// <summary>
		/// These values define single and continuous dual link stream related values.
		/// If you need to Get / Set more than one value e.g. A_MODE, A_INTERLACED and A_REFRESH_RATE
		/// in a single value, you must call VHD_GetStreamProperty() and VHD_SetStreamProperty() three 
		/// (3) times with different properties.
		/// </summary>
		public enum DviStreamProperty
		{			
			/// <summary>
			/// Analog standard.
			/// </summary>
			MODE							= 0x10000000,		

			/// <summary>
			/// Analog active width of incoming signal.
			/// </summary>
			ACTIVE_WIDTH					= 0x10000001,			

			/// <summary>
			/// Analog active height of incoming signal.
			/// </summary>
			ACTIVE_HEIGHT					= 0x10000002,			

			/// <summary>
			/// Analog interlaced field ?
			/// </summary>
			INTERLACED						= 0x10000003,			

			/// <summary>
			/// Analog refresh rate of incoming signal.
			/// </summary>
			REFRESH_RATE					= 0x10000004,			

			/// <summary>
			/// Analog receiver pixel clock. Read-only.
			/// </summary>
			PIXEL_CLOCK						= 0x10000005,			
			
            /// <summary>
            /// Analog receiver total width. Read-only.
            /// </summary>
            TOTAL_WIDTH						= 0x10000006,			
            
            /// <summary>
            /// Analog receiver total height. Read-only.
            /// </summary>
            TOTAL_HEIGHT					= 0x10000007,		
							
            /// <summary>
            /// Analog receiver HSync size in pixels. Read-only.
            /// </summary>
            H_SYNC							= 0x10000008,			
            
            /// <summary>
            /// Analog receiver HFrontPorch size in pixels. Read-only.
            /// </summary>
            H_FRONT_PORCH					= 0x10000009,
            
            /// <summary>
            /// Analog receiver VSync size in lines. Read-only.
            /// </summary>
            V_SYNC							= 0x1000000A,			
            
            /// <summary>
            /// Analog receiver VFrontPorch size in lines. Read-only.
            /// </summary>
            V_FRONT_PORCH					= 0x1000000B,
            
            /// <summary>
            /// Analog receiver HSync start first pixel. Read-only.
            /// </summary>
            H_SHIFT							= 0x1000000C,			
            
            /// <summary>
            /// Analog receiver VSync start first line. Read-only.
            /// </summary>
            V_SHIFT							= 0x1000000D,			

            /// <summary>
            /// Analog receiver HSync received polarity. Read-only.
            /// </summary>
            MEASURED_H_POL					= 0x1000000E,	

            /// <summary>
            /// Analog receiver VSync received polarity. Read-only.
            /// </summary>
            MEASURED_V_POL					= 0x1000000F,	
            
            /// <summary>
            /// Analog received line frequency.	        
	        /// </summary>
            MEASURED_LINE_DUR				= 0x10000010,	
            
            /// <summary>
            /// Analog received frame total height. Read-only.        
            /// </summary>
            MEASURED_TOTAL_HEIGHT			= 0x10000011,		
            
            /// <summary>
            /// Analog received VSync size. Read-only.        
            /// </summary>
            MEASURED_V_SYNC					= 0x10000012,		
            
            /// <summary>
            /// Generate EEDID compliant to Dual Link DVI specification   
            /// EEDID DLDVI enable is set to TRUE when Device Plugged in (1 / 0)      
            /// If disable, the bits set in EDID_EXT_TAG will disable extra DLDVI parameters from being set   
            /// </summary>
            DUAL_LINK						= 0x10000013,
            
            /// <summary>
            /// This property is obsolet, please use MatroxInternal::MvIO::HD::DVIPool::setAutomaticEDIDLoadEnable method
            /// </summary>
            DISABLE_EDID_AUTO_LOAD			= 0x10000014
		};
		#endregion DviStreamProperty
		
		#region EventSource
		/// <summary>
		/// Event mask applicable for generic VHD_WaitEvent function.
		/// The mask represents an 8bit value covering all the kind of events possibly
		/// reflected by a board.
		/// </summary>
		[Flags]
		public enum EventSource: int
		{
			/// <summary>
			/// No event at all.
			/// </summary>
			None		 = 0x00000000,
			
			/// <summary>
			/// An event is generated when RX0 VSYNC is encountered.
			/// </summary>
			RX0			 = 0x01000000,

            /// <summary>
			/// An event is generated when RX1 VSYNC is encountered.
			/// </summary>
			RX1			 = 0x02000000,	
	
			/// <summary>
			/// An event is generated when Genlock VSYNC is encountered.
			/// </summary>
            Genlock		 = 0x04000000,	

			/// <summary>
			/// An event is generated when TX0 VSYNC is encountered.
			/// </summary>
			TX0			 = 0x10000000,	
			
			/// <summary>
			/// An event is generated when TX1 VSYNC is encountered.
			/// </summary>
			TX1			 = 0x20000000,			

			/// <summary>
			/// The Watchdog elapsed.
			/// </summary>
			WatchDog	 = 0x40000000,
			
			/// <summary>
			/// All events.
			/// </summary>
			All			 = RX0 | RX1 | Genlock | TX0 | TX1 | WatchDog,
		}
		#endregion EventSource
		
		#region KeyerProperty
		/// <summary>
		/// These values define the keyer related parameters.
		/// </summary>
		public enum KeyerProperty
		{
			/// <summary>
			/// Turn keyer on|off. Single value Get|Set enum, -1 means keyer is still not activated by programmer.
			/// Set value to 0: keyer off, 1: keyer is on.
			/// </summary>
			ENABLE							= 0x00,

			/// <summary>
			/// Select RX source for TC METADATA.
			/// </summary>
			INPUT_A							= 0x01,
			
			/// <summary>
			/// Select RX source for alpha &amp; VANC packets.
			/// </summary>
			INPUT_B							= 0x02,			

			/// <summary>
			/// Write access forbidden ! This property is reserved for future use.
			/// Select RX source for luminance value (future use).
			/// </summary>
			INPUT_K							= 0x03,			
			
			/// <summary>
			/// Select TX0 video output source for internal keyer. Single value,  Get|Set enum
			/// </summary>
			VIDEOOUTPUT_TX0					= 0x04,			

			/// <summary>
			/// Select TX1 video output source for internal keyer Single value, Get|Set enum
			/// </summary>
			VIDEOOUTPUT_TX1					= 0x05,			
			
			/// <summary>
			/// Select ANC/VANC packet source to output when signal is keyed on TX0. Single value, Get|Set enum
			/// </summary>
			ANCOUTPUT_TX0					= 0x06,			

			/// <summary>
			/// Select ANC/VANC packet source to output when signal is keyed on TX1. Single value, Get|Set enum
			/// </summary>
			ANCOUTPUT_TX1					= 0x07,			

			/// <summary>
			/// Select blending type. Single value, Get|Set enum
			/// </summary>
			BLENDING_TYPE					= 0x08,			

			/// <summary>
			/// Select alpha keyer threshold limits.
			/// </summary>
			ALPHACLIP_MIN					= 0x09,			

			/// <summary>
			///  Select alpha keyer threshold limits.
			/// </summary>
			ALPHACLIP_MAX					= 0x0A,			

			/// <summary>
			/// Use alpha (select 0x000 for no blend, or 0x400 for blend).
			/// </summary>
			ALPHABLEND_FACTOR				= 0x0B,			
			
			/// <summary>
			/// TRUE (1)/FALSE (0) Invert the key.
			/// </summary>
			INVERT_KEY						= 0x0C,			

			/// <summary>
			/// Apply timing to input video signal in RXG channel for TX0. 
			/// </summary>
			RX0_GENLOCK_OFFSET				= 0x0D,		

			/// <summary>
			/// Apply timing to input video signal in RXG channel for TX1.
			/// future use.
			/// </summary>
			RX1_GENLOCK_OFFSET				= 0x0E			
		}
		#endregion KeyerProperty
		
	#region ResetType
	/// <summary>
	/// These values define the kind of reset.
	/// </summary>
	public enum ResetType
	{
		/// <summary>
		/// Soft reinit of the board wrt to genlock, disables streams and buffers.
		/// </summary>
		Genlock			= 0x00000000,		
		
		/// <summary>
		/// Soft reinit of the board with genlock reset, disables streams and buffers.
		/// </summary>
		CloseStreams 	= 0x00000001,		
		
		/// <summary>
		/// Hard reset on hardware board, gives you a like-new state. Reset every active streams.
		/// </summary>
		Board			= 0x00000002,		
		
		/// <summary>
		/// Reload firmware. Note that firmware will not be updated.
		/// </summary>
		Firmware_Reload = 0x00000003			
	}
	#endregion ResetType
		
	#region SdiBoardProperty
	/// <summary>
	/// Values used to set or get board control values.
	/// </summary>
	public enum SdiBoardProperty
	{			
		/// <summary>
		/// Video system used on input for rx0.
		/// </summary>
		RX0_STANDARD					= 0x02000000,		

		/// <summary>
		/// Video system used on input for rx1.
		/// </summary>
		RX1_STANDARD					= 0x02000001,		

		/// <summary>
		/// Video system used on input for rx2.
		/// </summary>
		RX2_STANDARD					= 0x02000002,		

		/// <summary>
		/// Video system used on input for rx3.
		/// </summary>
		RX3_STANDARD					= 0x02000003,		
	
		/// <summary>
		/// Proc status of the board. 
		/// BaseClock value : 27 MHz.(INTERNAL/EXTERNAL)
		/// </summary>
		CLOCK_SYSTEM					= 0x02000004,		
			
		/// <summary>
		/// Genlock source. 
		/// Used if genlock hardware is available. Otherwise, the call always fails. If enum is not yet set by user, value is 0xffffff (-1).		
		/// </summary>
		GENLOCK_SOURCE					= 0x02000005,		
		
		/// <summary>
		/// One value. Real time offset values (when genlock is set) are automatically set in driver and can't be set using GetValue or Set Value (If you need genlock offset, uses keyer property rxN_GENLOCK_OFFSET).
		/// Timing offset between genlock source and black burst. Call succeeds if genlock hardware is available (otherwise, the call always fails. If enum is not yet set by user, value is 0xffffff (-1). 
		/// Read | Write enum. 
		/// </summary>
		GENLOCK_OFFSET					= 0x02000006,		

		/// <summary>
		/// One value. Reflect the genlock status. 
		/// </summary>
		GENLOCK_STATUS					= 0x02000007,		

		/// <summary>
		/// One value Genlock video standard. 
		/// </summary>
		GENLOCK_VIDEO_STANDARD			= 0x02000008,		

		/// <summary>
		/// One value. Get | Set enumeration. type for enumeration is always 4 bytes integer type (int).
		/// Circuitry status. If enum is not yet set by user, value is 0xffffff (-1).
		/// </summary>
		GENLOCK_CIRCUITRY				= 0x02000009,
	
		/// <summary>
		/// Divide the clock by defined value (2|4|8 wrt board capability).
		/// Default value is 1.
		/// Read | Write enum. type for enumeration is always 4 bytes integer type (int). 
		/// </summary>
		RX0_CLOCK_DIV					= 0x0200000A,		
		
		/// <summary>
		/// Divide the clock by defined value (2|4|8 wrt board capability).
		/// Default value is 1.
		/// Read | Write enum. type for enumeration is always 4 bytes integer type (int). 
		/// </summary>
		RX1_CLOCK_DIV					= 0x0200000B,		

		/// <summary>
		/// Divide the clock by defined value (2|4|8 wrt board capability).
		/// Default value is 1.
		/// Read | Write enum. type for enumeration is always 4 bytes integer type (int). 
		/// </summary>
		RX2_CLOCK_DIV					= 0x0200000C,		
		
		/// <summary>
		/// Divide the clock by defined value (2|4|8 wrt board capability).
		/// Default value is 1.
		/// Read | Write enum. type for enumeration is always 4 bytes integer type (int). 
		/// </summary>
		RX3_CLOCK_DIV					= 0x0200000D,		

		/// <summary>
		/// Master timestamp is a 2KHz timestamp getting driven by genlock source if present, else by the board internal 27MHz base clock.
		/// The timestamp unit is most commonly a sample timing of the audio on the Matrox Mojito.
		/// Single value read|write property
		/// </summary>
		MASTERTIMESTAMP					= 0x0200000E,
	};
	#endregion SdiBoardProperty
		
	#region SdiStreamProperty
	/// <summary>
	/// Stream properties for SDI technology related functionalities.
	/// </summary>
	public enum SdiStreamProperty
	{
		/// <summary>
		/// Check TX_GENLOCK before every following actions:
		/// VHD_SetStreamProperty(), VHD_LockSlotHandle() and VHD_UnlockSlotHandle().
		/// Single value Read | Write enum. 
		/// </summary>
		TX_GENLOCK						= 0x2000000,		
		
		/// <summary>
		/// Video standard in use. 
		/// Single value Read | Write enum.
		/// </summary>
		VIDEO_STANDARD					= 0x2000001,		

		/// <summary>
		/// Enable driver CRC computation (if board has appropriate hardware) or not. 
		/// </summary>
		COMPUTE_CRC						= 0x02000002	
	};
	#endregion SdiStreamProperty
	#endregion Enums

        #region //        --[[ HDKode ]]--

		/// <summary>
		/// Get informations about the API.
		/// </summary>
		/// <param name="version">out parameter to receive the version number.</param>
		/// <param name="numBoards">out parameter to receive the number of boards.</param>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_GetApiInfo(out int version, out int numBoards);

		/// <summary>
		/// Open a generic board handle for the given index.
		/// </summary>
		/// <param name="BoardIndex"></param>
		/// <param name="pBrdHandle"></param>
		/// <param name="OnStateChangeEvent"></param>
		/// <param name="StateChangeMask"></param>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_OpenBoardHandle(int BoardIndex, out IntPtr pBrdHandle, IntPtr OnStateChangeEvent, int StateChangeMask);

		/// <summary>
		/// Close the board handle.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_CloseBoardHandle(IntPtr pBrdHandle);

		/// <summary>
		/// Get value from specified board property.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_GetBoardProperty(IntPtr pBrdHandle, BoardProperty Property, out int value);

		/// <summary>
		/// Get value from specified sdi board property.
		/// </summary>
		[DllImport("VideoMasterHD")]
		public static extern ErrorCode VHD_GetBoardProperty(IntPtr pBrdHandle, SdiBoardProperty Property, out int value);

		/// <summary>
		/// Get value from specified sdi board property.
		/// </summary>
		[DllImport("VideoMasterHD")]
		public static extern ErrorCode VHD_GetBoardProperty(IntPtr pBrdHandle, SdiBoardProperty Property, out uint value);

		/// <summary>
		/// Set a value to the specified board property.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_SetBoardProperty(IntPtr pBrdHandle, BoardProperty Property, int value);

		/// <summary>
		/// Set a value to the specified sdi board property.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_SetBoardProperty(IntPtr pBrdHandle, SdiBoardProperty Property, int value);
		
		/// <summary>
		/// Rearm the watchdog. To be called periodically to prevent the watchdog from firing.
		/// </summary>
        /// <returns>Returns VHDERR_WATCHDOGNOTSET if the watchdog is not set, VHDERR_UNEXPECTED otherwise.</returns>
        [DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_RearmWatchdog(IntPtr pBrdHandle);

		/// <summary>
		/// Gets master timestamp value. Mandatory to be called prior VHD_GetBoardProperty to get meaningfull MASTERTIMESTAMP value.
		/// </summary>
		/// <param name="pBrdHandle"></param>
		/// <param name="pTimeStamp"></param>
		/// <param name="timeOut">must be greater than 5</param>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_WaitNextMasterTimestamp(IntPtr pBrdHandle, out uint pTimeStamp, int timeOut);
		
                
        /// <summary>
        /// This overload marshals a DVI processing mode. The SDI overload below differs only in
        /// that parameter's type.
        /// </summary>
        [DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_OpenStreamHandle(IntPtr pBrdHandle, StreamType StrmType, DviStreamProcMode ProcessingMode, IntPtr pSetupLock, out IntPtr pStrmHandle, IntPtr OnDataReadyEvent);

	    /// <summary>
		/// Open stream handle for acquisition or playback.
		/// </summary>
		/// <param name="pBrdHandle"></param>
		/// <param name="StrmType"></param>
		/// <param name="ProcessingMode"></param>
		/// <param name="pSetupLock"></param>
		/// <param name="pStrmHandle"></param>
		/// <param name="OnDataReadyEvent"></param>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_OpenStreamHandle(IntPtr pBrdHandle, StreamType StrmType, SdiStreamProcMode ProcessingMode, IntPtr pSetupLock, out IntPtr pStrmHandle, IntPtr OnDataReadyEvent);

		/// <summary>
		/// Closes a handle from VHD_OpenStreamHandle. The handle must not be used after this.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_CloseStreamHandle(IntPtr pStrmHandle);
	
		/// <summary>
		/// Properties that must be fixed before start, such as SLOTS_COUNT, have to be set before
		/// this call.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_StartStream(IntPtr pStrmHandle);
		
		/// <summary>
		/// Stops a stream started with VHD_StartStream; the handle stays open until closed.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_StopStream(IntPtr pStrmHandle);
	
		/// <summary>
		/// Overloads differ only in the enum type; each enum's values are passed as the native
		/// property id.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_GetStreamProperty(IntPtr pStrmHandle, CoreStreamProperty Property, out int pValue);
		
		/// <summary>
		/// SDI stream property ids; read into an int like the other overloads.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_GetStreamProperty(IntPtr pStrmHandle, SdiStreamProperty Property, out int pValue);
		
		/// <summary>
		/// DVI stream property ids; read into an int like the other overloads.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_GetStreamProperty(IntPtr pStrmHandle, DviStreamProperty Property, out int pValue);
	
		/// <summary>
		/// Set overloads mirror the get overloads; one call sets one property.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_SetStreamProperty(IntPtr pStrmHandle, CoreStreamProperty Property, int pValue);
		
		/// <summary>
		/// TX_GENLOCK should be checked before setting SDI stream properties.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_SetStreamProperty(IntPtr pStrmHandle, SdiStreamProperty Property, int pValue);
		
		/// <summary>
		/// Setting several DVI properties needs one call for each property.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_SetStreamProperty(IntPtr pStrmHandle, DviStreamProperty Property, int pValue);
				
		/// <summary>
		/// A locked slot must later be released with VHD_UnlockSlotHandle.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_LockSlotHandle(IntPtr pStrmHandle, out IntPtr slotHandle);
	
		/// <summary>
		/// Releases a slot from VHD_LockSlotHandle; its buffers must not be used afterwards.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_UnlockSlotHandle(IntPtr slotHandle);

		/// <summary>
		/// Valid only on a slot handle that is currently locked.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_GetSlotID(IntPtr slotHandle, out int slotID);
		
		/// <summary>
		/// The returned pointer belongs to the driver and stays valid only while the slot is
		/// locked.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_GetSlotBuffer(IntPtr slotHandle, int bufferType, out IntPtr buffer, out int bufferSize);
	
		/// <summary>
		/// Valid only on a slot handle that is currently locked.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_GetSlotTimestamp(IntPtr slotHandle, out uint slotTimestamp);
		
		/// <summary>
		/// SizeParamIndex 2 tells the marshaller that size, the third argument, holds the array
		/// length.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_LoadEEDID(IntPtr pStrmHandle, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] data, int size);
	
		/// <summary>
		/// Get a predefined EDID from the DLL.
		/// </summary>
		/// <param name="preset"></param>
		/// <param name="data"></param>
		/// <param name="size"></param>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_PresetEEDID(DviEEDID_Preset preset, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] data, int size);

		/// <summary>
		/// bool is marshalled with the default Win32 BOOL layout of four bytes.
		/// </summary>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_PresetDviAStreamProperties(IntPtr pStrmHandle, DviStandard analogStd, int activeWidth, int activeHeight, int refreshRate, bool interlaced);

		/// <summary>
		/// Get property of the shared keyer hardware.
		/// Return Value Description
		/// <list type="bullet">
		/// <item><description>VHDERR_NOERROR</description></item>
		/// <item><description>No error. Prropriete current value is returned.
		/// VHDERR_INVALIDHANDLE</description></item>
		/// <item><description>Strm handle is not RX or TX formatted.
		/// VHDERR_INVALIDPROPERTY</description></item>
		/// <item><description>The specifield property is invalid (out of valid enumeration).
		/// </description></item>
		/// </list>
		/// </summary>
		/// <param name="pBrdHandle">Handle of the board.</param>
		/// <param name="Property">see KeyerProperty.</param>
		/// <param name="pValue">
		/// Receive the value depending on the property:
		/// <list type="bullet">
		/// <item><description>ENABLE: receive status of keyer.</description></item>
		/// <item><description>INPUT_A: receive the current stream targeted by INPUT_A property({ONOFF},{RX0}{RX1}{RX2}{RX3}{TX0}{TX1}{TX2}{TX3}).</description></item>
		/// <item><description>INPUT_B: receive the current stream targeted by INPUT_B property({ONOFF},{RX0}{RX1}{RX2}{RX3}{TX0}{TX1}{TX2}{TX3}).</description></item>
		/// <item><description>INPUT_K: receive the current stream targeted by INPUT_K property({ONOFF},{RX0}{RX1}{RX2}{RX3}{TX0}{TX1}{TX2}{TX3}).</description></item>
		/// <item><description>VIDEOOUTPUT_TX0: receive the current stream targeted by VIDEOOUTPUT_TX0 property({ONOFF},{RX0}{RX1}{RX2}{RX3}{TX0}{TX1}{TX2}{TX3}).</description></item>
		/// <item><description>VIDEOOUTPUT_TX1: receive the current stream targeted by VIDEOOUTPUT_TX1 property({ONOFF},{RX0}{RX1}{RX2}{RX3}{TX0}{TX1}{TX2}{TX3}).</description></item>
		/// <item><description>ANCOUTPUT_TX0: receive the current stream targeted by ANCOUTPUT_TX0 property({ONOFF},{RX0}{RX1}{RX2}{RX3}{TX0}{TX1}{TX2}{TX3}).</description></item>
		/// <item><description>ANCOUTPUT_TX1: receive the current stream targeted by ANCOUTPUT_TX1 property({ONOFF},{RX0}{RX1}{RX2}{RX3}{TX0}{TX1}{TX2}{TX3}).</description></item>
		/// <item><description>BLENDING_TYPE: receive the current blending mode({INTERNAL}{MIXER}{EXTERNAL}{EXTERNAL2}).</description></item>
		/// <item><description>ALPHACLIP_MIN: receive the min threshold in use for external blending.</description></item>
		/// <item><description>ALPHACLIP_MAX: receive the max threshold in use for external blending.</description></item>
		/// <item><description>ALPHABLEND_FACTOR: receive alpha factor.</description></item>
		/// <item><description>INVERT_KEY: receive {FALSE (0)/TRUE (1)} current status of invert key.</description></item>
		/// <item><description>RX0_GENLOCK_OFFSET: receive value and can be used with any RXX channels since it is for genlock purpose.</description></item>
		/// <item><description>RX1_GENLOCK_OFFSET: NOT IMPLEMENTED</description></item>
		/// </list>
		/// </param>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_GetKeyerProperty(IntPtr pBrdHandle, KeyerProperty Property, out int pValue);
		
		/// <summary>
		/// Set property of the shared keyer hardware.
		/// Return Value Description
		/// <list type="bullet">
		/// <item><description>VHDERR_NOERROR</description></item>
		/// <item><description>No error.
		/// VHDERR_INVALIDPROPERTY</description></item>
		/// <item><description>The specifield property is invalid (out of valid enumeration).
		/// VHDERR_VALUEHARDWARELIMITATION</description></item>
		/// <item><description>The value is of right enumeration, but the target board is not compatible with this specific value (assign to other channel).
		/// </description></item>
		/// </list>
		/// </summary>
		/// <param name="pBrdHandle">Board handle unique to access keyer propoerty.</param>
		/// <param name="Property">see KeyerProperty.</param>
		/// <param name="pValue">
		/// Example assignments.
		/// <list type="bullet">
		/// <item><description>ENABLE: where value can be enumerated in KeyerStatusMode enumeration.</description></item>
		/// <item><description>INPUT_A: where value can be enumerated in CoreChannelType enumeration</description></item>
		/// <item><description>INPUT_B: where value can be enumerated in CoreChannelType enumeration</description></item>
		/// <item><description>INPUT_K: where value can be enumerated in CoreChannelType enumeration</description></item>
		/// <item><description>VIDEOOUTPUT_TX0: where value can be enumerated in CoreChannelType enumeration</description></item>
		/// <item><description>VIDEOOUTPUT_TX1: where value can be enumerated in CoreChannelType enumeration</description></item>
		/// <item><description>ANCOUTPUT_TX0: where value can be enumerated in CoreChannelType enumeration</description></item>
		/// <item><description>ANCOUTPUT_TX1: where value can be enumerated in CoreChannelType enumeration</description></item>
		/// <item><description>BLENDING_TYPE: where value can be enumerated in KeyerBlendingType enumeration</description></item>
		/// <item><description>ALPHACLIP_MIN: where value can be set by application from 0x00 (max tranparency) to 0x1000 (max opacity), values in between allowed.</description></item>
		/// <item><description>ALPHACLIP_MAX: value as min threshold.</description></item>
		/// <item><description>ALPHABLEND_FACTOR: where value can be set by application from 0x00 (no blend) to 0x400 (full blend), values in between allowed.</description></item>
		/// <item><description>INVERT_KEY: where value can be FALSE (0) (no invert) or TRUE (1) (invert alpha key).</description></item>
		/// <item><description>RX0_GENLOCK_OFFSET: where value is in pixel. System supports +|-90000 pixels offset value.</description></item>
		/// <item><description>RX1_GENLOCK_OFFSET: same as RX0 genlock property</description></item>
		/// </list>
		/// </param>
		[DllImport("VideoMasterHD")]			
		public static extern ErrorCode VHD_SetKeyerProperty(IntPtr pBrdHandle, KeyerProperty Property, int pValue);
		
		#region AUDIO

		/// <summary>
		/// Get number of samples that should be transported for the specified parameters. 
		/// </summary>
		/// <param name="videoStd">Indicate the TX video standard in use.</param>
		/// <param name="clockDivisor">Indicate the TX clock in use ( 1 for normal, 2 in case of 2SI or UHD of any kind).</param>
		/// <param name="SamplingRate">Indicate the Sampling rate in use (here, only VHD_ASAMPLING_48Khz is supported).</param>
		/// <param name="audioFrameNumber">Indicate the current TX audio frame.</param>	
		/// <returns>The theorical number of samples to be transported with current video frame.</returns>		
		[DllImport("VideoMasterHD_Audio")]			
		public static extern int VHD_GetNbSamples(VideoStandard videoStd, int clockDivisor, AudioSamplingRate SamplingRate, int audioFrameNumber);
		
		/// <summary>
		/// Get the block size in words for the specified parameters.
		/// </summary>
		/// <param name="format">Desired layout for audio words once embedded into video stream.</param>
		/// <param name="mode">Two audio modes, stream or block mode, are available for the tx board application to offer either interleaved audio words or block of audio words in the audio buffer.</param>
		/// <returns></returns>
		[DllImport("VideoMasterHD_Audio")]			
		public static extern int VHD_GetBlockSize(AudioFormat format, AudioMode mode);

		/// <summary>
		/// Extract audio from specified slot.
		/// </summary>
		/// <param name="slotHandle">Slot handle used to mask video and audio buffers.</param>
		/// <param name="audioInfo">The AudioInfo structure facilitates the management of audio buffers. 
		/// 
		/// NB: Concatenation of audio samples stored in audio buffers from 0 to 7 are equivalent to VHD_GetNbSamples() for a given videoStd.</param>
		[DllImport("VideoMasterHD_Audio")]			
		public static extern ErrorCode VHD_SlotExtractAudio(IntPtr slotHandle, ref AudioInfo audioInfo);

		/// <summary>
		/// Embed audio in specified slot.
		/// </summary>
		/// <param name="slotHandle">Slot handle used to mask video and audio buffers</param>
		/// <param name="audioInfo">The AudioInfo structure facilitates the management of audio buffers. 
		/// 
		/// NB: Concatenation of audio samples stored in audio buffers from 0 to 7 are equivalent to VHD_GetNbSamples() for a given videoStd.</param>
		[DllImport("VideoMasterHD_Audio")]			
		public static extern ErrorCode VHD_SlotEmbedAudio(IntPtr slotHandle, ref AudioInfo audioInfo);
		#endregion

		#region Helper methods

		/// <summary>
		/// Test a given error code throwing exception if the code is != 0.
		/// </summary>
		/// <param name="err">The error code to test</param>
		public static void CALL(ErrorCode err)
		{
			// Any code other than VHDERR_NOERROR throws, warnings included, so callers that
			// tolerate a code must test it before calling this.
			if(err != ErrorCode.VHDERR_NOERROR)
				throw new DeltacastException(err);
		}

		/// <summary>
		/// Test a given error code throwing exception with message if the code is != 0.
		/// </summary>
		/// <param name="err">The error code to test</param>
		/// <param name="message">The message to show</param>
		public static void CALL(ErrorCode err, string message)
		{
			// Same rule as the single-argument overload, but the message goes with the exception.
			if(err != ErrorCode.VHDERR_NOERROR)
				throw new DeltacastException(err, message);
		}
		#endregion

        #endregion
	}
}
