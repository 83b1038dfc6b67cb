/*
 * Wraps one open handle to a capture/playout board and exposes its settings as typed properties
 * and methods, each reading or writing one board property through the native VHD calls. The
 * constructor first builds a BoardInfo snapshot, which opens and closes its own short-lived
 * handle, and then opens the handle this object keeps for its lifetime. Almost every member calls
 * CheckDisposed before using that handle; the VHDObject base class closes it through FreeUnmanaged
 * on dispose or finalization. Most failures surface as exceptions from VHD.CALL. The Try methods
 * and RxSignalPresent instead return the outcome as a bool.
 */
using System;

namespace Zalrafen.Kernel.Sys.DELTACAST
{
	internal class Board : VHDObject
	{
		/// <summary>
		/// Snapshot of static board facts, filled once in the constructor; it does not track later
		/// changes to the board.
		/// </summary>
		BoardInfo boardInfo;
		/// <summary>
		/// Created lazily on first access to Keyer and then reused, so every caller shares one
		/// Keyer per board.
		/// </summary>
		Keyer keyer;
		/// <summary>
		/// Native handle owned by this object; FreeUnmanaged sets it back to IntPtr.Zero once it is
		/// closed.
		/// </summary>
		IntPtr boardHandle;

		/// <summary>
		/// Maps an input index 0 to 3 to its status property for TryGetVideoStatusRX; any other
		/// index throws from the array lookup.
		/// </summary>
		static VHD.BoardProperty[] PROPVIDEOSTATUSRX = new VHD.BoardProperty[] {
			VHD.BoardProperty.RX0_STATUS, 
			VHD.BoardProperty.RX1_STATUS, 
			VHD.BoardProperty.RX2_STATUS, 
			VHD.BoardProperty.RX3_STATUS };
		/// <summary>
		/// Maps an input index 0 to 3 to its standard property for TryGetVideoStandardRX, with the
		/// same 0 to 3 limit.
		/// </summary>
		static VHD.SdiBoardProperty[] PROPVIDEOSTANDARDRX = new VHD.SdiBoardProperty[] {
			VHD.SdiBoardProperty.RX0_STANDARD, 
			VHD.SdiBoardProperty.RX1_STANDARD, 
			VHD.SdiBoardProperty.RX2_STANDARD, 
			VHD.SdiBoardProperty.RX3_STANDARD };
		
		public IntPtr Handle { get { return boardHandle; } }
		public BoardInfo BoardInfo { get { return boardInfo; } }
		
		public Keyer Keyer
		{
			get
			{
				// The board type is checked on every access, so a board that is not HDKEY or SDKEY
				// throws each time rather than caching a failure.
				CheckDisposed();
				if (boardInfo.BoardType != BoardType.HDKEY &&
						boardInfo.BoardType != BoardType.SDKEY)
					throw new DeltacastException("No Delta-Key board found");
				if (keyer == null)
					keyer = new Keyer(this);
				return keyer;
			}
		}

		public Board(int index)
			: base("Deltacast Board")
		{
			this.boardInfo = new BoardInfo(index);
			// The handle is opened only after BoardInfo is built, so a failure in the snapshot
			// stops construction before this handle exists.
			VHD.CALL(VHD.VHD_OpenBoardHandle(index, out boardHandle, IntPtr.Zero, 0), "OpenBoard");
		}

		protected override void FreeUnmanaged()
		{
			// The handle is cleared after closing so it is not reused once released; the base call
			// comes last.
			VHD.VHD_CloseBoardHandle(boardHandle);
			boardHandle = IntPtr.Zero;
			base.FreeUnmanaged();
		}

		public void SetGenlock(GenlockSource source, VideoStandard videoStandard, int pixelOffset)
		{
			CheckDisposed();
			// Writes source, then standard, then pixel offset; any failing call throws and skips
			// the later writes.
			VHD.CALL(VHD.VHD_SetBoardProperty(boardHandle, VHD.SdiBoardProperty.GENLOCK_SOURCE, (int)source), "Set GENLOCK_SOURCE");
			VHD.CALL(VHD.VHD_SetBoardProperty(boardHandle, VHD.SdiBoardProperty.GENLOCK_VIDEO_STANDARD, (int)videoStandard), "Set GENLOCK_VIDEO_STANDARD");
			VHD.CALL(VHD.VHD_SetBoardProperty(boardHandle, VHD.SdiBoardProperty.GENLOCK_OFFSET, pixelOffset), "Set GENLOCK_OFFSET");
		}

		public void GetGenlock(out GenlockSource source, out VideoStandard videoStandard, out int pixelOffset)
		{
			CheckDisposed();
			int intSource, intOffset, intVideoStandard;
			// Reads the three genlock values and casts them to their enums without checking the
			// range.
			VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.GENLOCK_SOURCE, out intSource), "Get GENLOCK_SOURCE");
			VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.GENLOCK_OFFSET, out intOffset), "Get GENLOCK_OFFSET");
			VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.GENLOCK_VIDEO_STANDARD, out intVideoStandard), "Get GENLOCK_VIDEO_STANDARD");

			source = (GenlockSource)intSource;
			videoStandard = (VideoStandard)intVideoStandard;
			pixelOffset = intOffset;
		}

		public GenlockStatus GenlockStatus
		{
			get
			{
				CheckDisposed();
				int iGenlockStatus;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.GENLOCK_STATUS, out iGenlockStatus), "Get GENLOCK_STATUS");
				return (GenlockStatus)iGenlockStatus;
			}
		}

		public bool ClockSystem
		{
			get
			{
				CheckDisposed();
				int localLock;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.CLOCK_SYSTEM, out localLock), "Get CLOCK_SYSTEM");
				// Only the value 1 counts as true; any other value the board reports reads as
				// false.
				return localLock == 1;
			}
			set
			{
				CheckDisposed();
				// Writes 1 for true and 0 for false, matching the getter's test.
				int localLock = value ? 1 : 0;
				VHD.CALL(VHD.VHD_SetBoardProperty(boardHandle, VHD.SdiBoardProperty.CLOCK_SYSTEM, localLock), "Set CLOCK_SYSTEM");
			}
		}

		public UInt32 MasterTimestamp
		{
			get
			{
				CheckDisposed();
				UInt32 current;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.MASTERTIMESTAMP, out current), "Get MASTERTIMESTAMP");
				return current;
			}
		}

		public UInt32 WaitNextMasterTimestamp()
		{
			// Uses a default timeout of 100, passed unchanged to the native wait.
			return WaitNextMasterTimestamp(100);
		}

		public UInt32 WaitNextMasterTimestamp(int timeOut)
		{
			UInt32 current;
			// Blocks until the board reports the next master timestamp or the timeout passes; a
			// timeout surfaces as an exception from VHD.CALL.
			VHD.CALL(VHD.VHD_WaitNextMasterTimestamp(boardHandle, out current, timeOut), "WaitNextMasterTimestamp");
			return current;
		}

		public Channel ChannelAvailability
		{
			get
			{
				CheckDisposed();
				int availability;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.CHN_AVAILABILITY, out availability), "Get CHN_AVAILABILITY");
				return (Channel)availability;
			}
		}

		public bool TryGetVideoStatusRX(int input, out RxStatus status)
		{
			// Output defaults to Ok so it has a value even when the method returns false.
			status = RxStatus.Ok;

			int currentStatus;
			// Returns the error silently instead of throwing; the caller checks the bool.
			var ret = VHD.VHD_GetBoardProperty(boardHandle, PROPVIDEOSTATUSRX[input], out currentStatus);
			if (ret != ErrorCode.NOERROR)
				return false;
			// Only the low four bits are kept, so a raw value of 0x23 yields status 3. The
			// StatusRXn properties cast the full value instead.
			status = (RxStatus)(currentStatus&0xF);
			return true;
		}

		public RxStatus StatusRX0
		{
			get
			{
				CheckDisposed();
				int status;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.RX0_STATUS, out status), "Get RX0_STATUS");
				return (RxStatus)status;
			}
		}

		public RxStatus StatusRX1
		{
			get
			{
				CheckDisposed();
				int status;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.RX1_STATUS, out status), "Get RX1_STATUS");
				return (RxStatus)status;
			}
		}

		public RxStatus StatusRX2
		{
			get
			{
				CheckDisposed();
				int status;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.RX2_STATUS, out status), "Get RX2_STATUS");
				return (RxStatus)status;
			}
		}

		public RxStatus StatusRX3
		{
			get
			{
				CheckDisposed();
				int status;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.RX3_STATUS, out status), "Get RX3_STATUS");
				return (RxStatus)status;
			}
		}

		/// <summary>
		/// Maps 0 to 3 onto StatusRX0 to StatusRX3, which throw on failure; any other index throws
		/// IndexOutOfRangeException.
		/// </summary>
		public RxStatus GetRxStatus(int rx)
		{
			switch (rx)
			{
				case 0: return StatusRX0;
				case 1: return StatusRX1;
				case 2: return StatusRX2;
				case 3: return StatusRX3;
				default: throw new IndexOutOfRangeException("RX Index");
			}
		}

		public bool TryGetVideoStandardRX(int input, out VideoStandard videoStandard)
		{
			// Defaults to Unknown so a failed read still leaves a defined output.
			videoStandard = VideoStandard.Unknown;

			int standard;
			var ret = VHD.VHD_GetBoardProperty(boardHandle, PROPVIDEOSTANDARDRX[input], out standard);
			if (ret != ErrorCode.NOERROR)
				return false;
			videoStandard = (VideoStandard)standard;
			return true;
		}

		public VideoStandard VideoStandardRX0
		{
			get
			{
				CheckDisposed();
				int standard;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.RX0_STANDARD, out standard), "Get RX0_STANDARD");
				return (VideoStandard)standard;
			}
		}

		public VideoStandard VideoStandardRX1
		{
			get
			{
				CheckDisposed();
				int standard;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.RX1_STANDARD, out standard), "Get RX1_STANDARD");
				return (VideoStandard)standard;
			}
		}

		public VideoStandard VideoStandardRX2
		{
			get
			{
				CheckDisposed();
				int standard;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.RX2_STANDARD, out standard), "Get RX2_STANDARD");
				return (VideoStandard)standard;
			}
		}

		public VideoStandard VideoStandardRX3
		{
			get
			{
				CheckDisposed();
				int standard;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.RX3_STANDARD, out standard), "Get RX3_STANDARD");
				return (VideoStandard)standard;
			}
		}

		/// <summary>
		/// Signal presence is judged only by whether reading the input's standard succeeds. The
		/// value read is discarded, and any error code counts as no signal.
		/// </summary>
		public bool RxSignalPresent(int rx)
		{
			VHD.SdiBoardProperty p;
			switch (rx)
			{
				case 0: p = VHD.SdiBoardProperty.RX0_STANDARD; break;
				case 1: p = VHD.SdiBoardProperty.RX1_STANDARD; break;
				case 2: p = VHD.SdiBoardProperty.RX2_STANDARD; break;
				case 3: p = VHD.SdiBoardProperty.RX3_STANDARD; break;
				// Indexes outside 0 to 3 throw before any native call is made.
				default: throw new IndexOutOfRangeException("RX Index");
			}
			int Value;
			ErrorCode iErrorCode = VHD.VHD_GetBoardProperty(boardHandle, p, out Value);
			return iErrorCode == ErrorCode.NOERROR;
		}

		public TxStatus StatusTX0
		{
			get
			{
				CheckDisposed();
				int status;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.TX0_STATUS, out status), "Get TX0_STATUS");
				return (TxStatus)status;
			}
		}

		public TxStatus StatusTX1
		{
			get
			{
				CheckDisposed();
				int status;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.TX1_STATUS, out status), "Get TX1_STATUS");
				return (TxStatus)status;
			}
		}

		public void RearmWatchdog()
		{
			CheckDisposed();
			VHD.CALL(VHD.VHD_RearmWatchdog(boardHandle), "RearmWatchdog");
		}

		public int WatchdogTimer
		{
			get
			{
				CheckDisposed();
				int tm;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.WATCHDOG_TIMER, out tm), "Get WATCHDOG_TIMER");
				return tm;
			}
			set
			{
				CheckDisposed();
				int tm = value;
				VHD.CALL(VHD.VHD_SetBoardProperty(boardHandle, VHD.BoardProperty.WATCHDOG_TIMER, tm), "Set WATCHDOG_TIMER");
			}
		}

		public bool BypassRelay0
		{
			get
			{
				CheckDisposed();
				int relay;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.BYPASS_RELAY_0, out relay), "Get BYPASS_RELAY_0");
				// As with ClockSystem, only 1 reads as an engaged relay.
				return relay == 1;
			}
			set
			{
				CheckDisposed();
				int rlsrc = value ? 1 : 0;
				VHD.CALL(VHD.VHD_SetBoardProperty(boardHandle, VHD.BoardProperty.BYPASS_RELAY_0, rlsrc), "Set BYPASS_RELAY_0");
			}
		}

		public bool BypassRelay1
		{
			get
			{
				CheckDisposed();
				int relay;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.BYPASS_RELAY_1, out relay), "Get BYPASS_RELAY_1");
				return relay == 1;
			}
			set
			{
				CheckDisposed();
				int rlsrc = value ? 1 : 0;
				VHD.CALL(VHD.VHD_SetBoardProperty(boardHandle, VHD.BoardProperty.BYPASS_RELAY_1, rlsrc), "Set BYPASS_RELAY_1");
			}
		}
		public override string ToString()
		{
			// Delegates to the BoardInfo snapshot, so the text reflects the facts read at
			// construction.
			return BoardInfo.ToString();
		}
	}
}
