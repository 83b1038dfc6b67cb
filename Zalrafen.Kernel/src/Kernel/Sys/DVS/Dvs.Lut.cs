/*
 * Builds a lookup table in unmanaged memory for DvsBuffer.SetLUT, which passes Buffer, Size and
 * LutType to sv_fifo_lut. The constructor picks the layout from the type, and the memory is
 * released only by the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys.DVS
{
	public class DvsLUT
	{
 		private DvsFifoLutType lutType;
 		public DvsFifoLutType LutType {
 			get {
 				return lutType;
 			}
 		}

		private IntPtr buffer;
		public IntPtr Buffer {
			get {
				return buffer;
			}
		}

		private int size;
		public int Size {
			get {
				return size;
			}
		}

        public DvsLUT(DvsFifoLutType lutType)
        {
			this.lutType = lutType;
        	if (lutType == DvsFifoLutType.LUT_1D_GAMMA) {
	            // Four tables of 1024 32-bit entries, 4096 bytes each.
	            size = 16384;
        		
	            buffer = Marshal.AllocHGlobal(size);
	            int[] tmp = new int[1024];
	            int i;
	            for (i = 0; i < 1024; i++)
	            {
	                // A linear 10-bit to 16-bit ramp: i = 512 gives 32768 and i = 1023 gives
	                // 65472.
	                int val = (65536 * i) / 1024;
	                if (val > 65535)
	                    val = 65535;
	                tmp[i] = val;
	            }

	            Marshal.Copy(tmp, 0, new IntPtr(((int)buffer)), 1024);
	            Marshal.Copy(tmp, 0, new IntPtr(((int)buffer) + 4096), 1024);
	            Marshal.Copy(tmp, 0, new IntPtr(((int)buffer) + 8192), 1024);
	            Marshal.Copy(tmp, 0, new IntPtr(((int)buffer) + 12288), 1024);

	            return;
        	}
        	
        	if (lutType == DvsFifoLutType.LUT_1D_RGB) {
	            // Three tables of 1024 16-bit entries, 2048 bytes each.
	            size = 3 * 2048;
				
	            buffer = Marshal.AllocHGlobal(size);
	            byte[] tmp = new byte[2048];
	            int i;
	            for (i = 0; i < 1024; i++)
	            {
	                // An inverted ramp stored low byte first: i = 0 gives 1023 << 6 = 65472 (bytes
	                // C0 then FF), and i = 1023 gives 0.
	                int val = (1024 - 1 - i) << 6;
	                tmp[i * 2] = (byte)(val & 0xff);
	                tmp[i * 2 + 1] = (byte)((val & 0xff00) >> 8);
	            }

	            Marshal.Copy(tmp, 0, new IntPtr(((int)buffer)), 2048);
	            Marshal.Copy(tmp, 0, new IntPtr(((int)buffer) + 2048), 2048);
	            Marshal.Copy(tmp, 0, new IntPtr(((int)buffer) + 4096), 2048);

	            return;
        	}
        	
        	throw new NotImplementedException("requested LUT type not implemented yet");
        }
        
        /// <summary>
        /// With no Dispose, the table lives until the garbage collector finalizes this object.
        /// </summary>
        ~DvsLUT()
        {
			Marshal.FreeHGlobal(buffer);
        }
	}
}
