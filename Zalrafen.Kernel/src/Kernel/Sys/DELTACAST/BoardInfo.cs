/*
 * Reads the fixed identity and capability facts of one board by index and decodes the packed
 * integers into versions, a date and flags. The constructor opens a temporary handle, reads each
 * property into a VHD.BOARDINFO record and closes the handle. The properties then decode that
 * record on each access, and Open turns the snapshot into a live Board for the same index.
 */
using System;

namespace Zalrafen.Kernel.Sys.DELTACAST
{
	class BoardInfo
	{
		int index;
		VHD.BOARDINFO boardInfo;
		public int Index { get { return index; } }

		public Version DriverVersion
		{
			get
			{
				int iDriverVersion = boardInfo.DriverVersion;
				// The top byte is the major number, the next byte the minor number and the low 16
				// bits the build. For example, 0x0102000A gives 1.2.10.
				return new Version(
					(iDriverVersion >> 24) & 0xFF,
					(iDriverVersion >> 16) & 0xFF,
					(iDriverVersion) & 0xFFFF);
			}
		}

		public DateTime FirmwareDate
		{
			get
			{
				int iFirmwareVersion = boardInfo.FirmwareVersion;
				var ret = DateTime.MinValue;
				// Values of zero or less give DateTime.MinValue; this includes any value with the
				// top bit set, which reads as negative.
				if (iFirmwareVersion > 0)
				{
					// Each field is two nibbles read as decimal digits, tens then units. For
					// example, nibbles 3 and 1 give 31. The year adds 2000 to its two digits.
					int iFirmYear = ((iFirmwareVersion >> 28) & 0xF) * 10 + ((iFirmwareVersion >> 24) & 0xF) + 2000;
					int iFirmMonth = ((iFirmwareVersion >> 20) & 0xF) * 10 + ((iFirmwareVersion >> 16) & 0xF);
					int iFirmDay = ((iFirmwareVersion >> 12) & 0xF) * 10 + ((iFirmwareVersion >> 8) & 0xF);
					// An impossible month or day, such as nibbles giving 13, makes the DateTime
					// constructor throw.
					ret = new DateTime(iFirmYear, iFirmMonth, iFirmDay);
				}
				return ret;
			}
		}

		public Version FirmwareVersion
		{
			get
			{
				int iFirmwareVersion = boardInfo.FirmwareVersion;
				// Only the low byte is used: its low nibble is the major number and its high
				// nibble the minor number. For example, 0x21 gives 1.2.
				return new Version(
					iFirmwareVersion & 0xF, 
					(iFirmwareVersion >> 4) & 0xF);
			}
		}

		public long SerialNumber { get { return boardInfo.SerialNumber; } }
		public BoardType BoardType { get { return boardInfo.BoardType; } }
		public bool PciExpress { get { return boardInfo.PciExpress != 0; } }
		public bool HasGenlockCircuitry { get { return boardInfo.HasGenlockCircuitry != 0; } }
		public bool LowProfile { get { return boardInfo.LowProfile != 0; } }
		public int CountRX { get { return boardInfo.NbRxChannels_i; } }
		public int CountTX { get { return boardInfo.NbTxChannels_i; } }

		public BoardInfo(int index)
		{
			this.index = index;

			{
				IntPtr boardHandle;
				// This handle is separate from the one a Board keeps and is closed at the end of
				// the block.
				VHD.CALL(VHD.VHD_OpenBoardHandle(index, out boardHandle, IntPtr.Zero, 0));
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.DRIVER_VERSION, out boardInfo.DriverVersion));

				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.FIRMWARE_VERSION, out boardInfo.FirmwareVersion));
				int iSerialNumber0, iSerialNumber1;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.SERIALNUMBER_LSW, out iSerialNumber0));
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.SERIALNUMBER_MSW, out iSerialNumber1));
				// Both halves go through uint so a negative low word is not sign-extended. For
				// example, a low word of -1 adds 0xFFFFFFFF rather than subtracting 1.
				boardInfo.SerialNumber = ((long)(uint)iSerialNumber1 << 32) + (uint)iSerialNumber0;

				int iBoardType;
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.BOARD_TYPE, out iBoardType));
				boardInfo.BoardType = (BoardType)iBoardType;

				// The lane count is stored as is; PciExpress treats any nonzero count as true.
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.NBOF_LANE, out boardInfo.PciExpress));
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.SdiBoardProperty.GENLOCK_CIRCUITRY, out boardInfo.HasGenlockCircuitry));
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.LOWPROFILE, out boardInfo.LowProfile));

				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.NB_RXCHANNELS, out boardInfo.NbRxChannels_i));
				VHD.CALL(VHD.VHD_GetBoardProperty(boardHandle, VHD.BoardProperty.NB_TXCHANNELS, out boardInfo.NbTxChannels_i));

				VHD.CALL(VHD.VHD_CloseBoardHandle(boardHandle));
			}
		}

		public Board Open()
		{
			return new Board(index);
		}

		public override string ToString()
		{
			// RX and TX counts are printed side by side, so 2 inputs and 2 outputs show as "22".
			// The suffix is "-elp" only for a low-profile PCIe board.
			return string.Format(
				"Deltacast {0}{1} {2}{3}{4} Driver {5} Firmware {6:dd MMM yyyy} V{7}",
				BoardType,
                (PciExpress ? (LowProfile ? "-elp" : "-e") : ""),
				CountRX,
				CountTX,
				(HasGenlockCircuitry ? " GLK" : ""),
				DriverVersion,
				FirmwareDate,
				FirmwareVersion);
		}
	}
}
