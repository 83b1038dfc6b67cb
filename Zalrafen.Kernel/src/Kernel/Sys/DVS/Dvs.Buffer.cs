/*
 * Wraps one FIFO buffer of the native DVS library. The constructor asks sv_fifo_getbuffer for a
 * pointer to a native sv_fifo_buffer. The setters write host addresses and sizes for video and
 * audio straight into that native struct, and SetLUT attaches a table to it. PutBuffer then hands
 * the buffer back to the FIFO, so the setters and SetLUT have to run between construction and
 * PutBuffer. The struct holds only the two handles and the pointer, so every copy of a DvsBuffer
 * points at the same native buffer. CopyToDevice and CopyFromDevice use only the board handle and
 * run sv_memory_dmaex without an overlapped structure.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Zalrafen.Kernel.Sys.DVS
{
	public unsafe struct DvsBuffer
	{
		IntPtr sv;
		IntPtr fifo;
		/// <summary>
		/// Points into memory handed out by sv_fifo_getbuffer. Valid tests it for null, but the
		/// setters and PutBuffer dereference or pass it without testing.
		/// </summary>
		sv_fifo_buffer* buffer;

		#region DVS Native DllImport
		#pragma warning disable 212
		[DllImport("dvsoem.dll", EntryPoint = "sv_fifo_getbuffer")]
		static extern unsafe int sv_fifo_getbuffer(IntPtr sv, IntPtr fifo, out sv_fifo_buffer* pbuffer, IntPtr bufferinfo, DvsFifoFlags flags);
		
		[DllImport("dvsoem.dll", EntryPoint = "sv_fifo_putbuffer")]
		static extern unsafe int sv_fifo_putbuffer(IntPtr sv, IntPtr fifo, sv_fifo_buffer* pbuffer, IntPtr bufferinfo);

		[DllImport("dvsoem.dll", EntryPoint = "sv_memory_frameinfo")]
		static extern int sv_memory_frameinfo(IntPtr sv, int frame, DvsPreset channel, out IntPtr field1addr, out int field1size, out IntPtr field2addr, out int field2size);
		
		[DllImport("dvsoem.dll", EntryPoint = "sv_memory_dmaex")]
		static extern int sv_memory_dmaex(IntPtr sv, bool btomemory, IntPtr memoryaddr, int memorysize,
		                                  int memoryoffset, int memorylineoffset, IntPtr cardoffset, int cardlineoffset,
		                                  int linesize, int linecount, int spare, IntPtr poverlapped);

		/// <summary>
		/// Binds the same native sv_memory_dmaex entry point as the declaration above, under a
		/// second managed name.
		/// </summary>
		[DllImport("dvsoem.dll", EntryPoint = "sv_memory_dmaex")]
		static extern int sv_memory_dmaex_ovlp(IntPtr sv, bool btomemory, IntPtr memoryaddr, int memorysize,
		                                  int memoryoffset, int memorylineoffset, IntPtr cardoffset, int cardlineoffset,
		                                  int linesize, int linecount, int spare, IntPtr poverlapped);
		
		[DllImport("dvsoem.dll", EntryPoint = "sv_fifo_bypass")]
		unsafe static extern int sv_fifo_bypass(IntPtr sv, IntPtr fifo, sv_fifo_buffer* pbuffer, int video, int audio);

		[DllImport("dvsoem.dll", EntryPoint = "sv_fifo_lut")]
		unsafe static extern int sv_fifo_lut(IntPtr sv, IntPtr fifo, sv_fifo_buffer* pbuffer, IntPtr buffer, int buffersize, int cookie, int flags);
		#pragma warning restore 212
		#endregion

		public unsafe bool Valid
		{
			get { return (IntPtr)buffer != IntPtr.Zero; }
		}

		unsafe internal DvsBuffer(IntPtr sv, IntPtr fifo, DvsFifoFlags flags, bool throwOnError)
		{
			this.sv = sv;
			this.fifo = fifo;

			// With throwOnError the return code goes through DvsException.ApiCall. Otherwise it is
			// dropped, and the caller has to test Valid before touching the buffer.
			if (throwOnError)
				DvsException.ApiCall(sv_fifo_getbuffer(this.sv, this.fifo, out this.buffer, IntPtr.Zero, flags), "sv_fifo_getbuffer failed");
			else
				sv_fifo_getbuffer(this.sv, this.fifo, out this.buffer, IntPtr.Zero, flags);
		}

		//FIFO bypass. Doesn't really work. From ref_dvslib_suuppl.htm: "0x0001 -> link primary video input to primary video output. 0x0002 -> link primary audio input to primary audio output." ("audio/video input/output" from the setup mask)
		public unsafe void ByPass(int video, int audio)
		{
			DvsException.ApiCall(sv_fifo_bypass(sv, fifo, this.buffer, video, audio), "sv_fifo_bypass failed");
		}

		/// <summary>
		/// Points the A channel at a whole frame in host memory (field 2 is not given separately);
		/// IntPtr.Zero with size 0 transfers no video for the channel.
		/// </summary>
		public unsafe void SetVideoA(IntPtr address, int size)
		{
			// Zeroes dma.address and leaves dma.size as it was. Field 2 is cleared so that video0
			// alone describes the frame for channel A.
			buffer->dma.address = IntPtr.Zero;
			buffer->video0.address = address; buffer->video0.size = size;
			buffer->video1.address = IntPtr.Zero; buffer->video1.size = 0;
		}

		/// <summary>
		/// Same as SetVideoA but for the B channel fields. It also zeroes the shared dma.address,
		/// so calling either setter clears it.
		/// </summary>
		public unsafe void SetVideoB(IntPtr address, int size)
		{
			buffer->dma.address = IntPtr.Zero;
			buffer->video0_b.address = address; buffer->video0_b.size = size;
			buffer->video1_b.address = IntPtr.Zero; buffer->video1_b.size = 0;
		}

		/// <summary>
		/// Transfers no audio with this buffer.
		/// </summary>
		public unsafe void ClearAudio()
		{
			// A default mem_addr4 zeroes all four addresses and the shared size, for both audio0
			// and audio1.
			buffer->audio0 = new mem_addr4();
			buffer->audio1 = new mem_addr4();
		}

		public unsafe void PutBuffer()
		{
			// Passes the same pointer the constructor filled and no bufferinfo (IntPtr.Zero). A
			// failing return code throws.
			DvsException.ApiCall(sv_fifo_putbuffer(sv, fifo, this.buffer, IntPtr.Zero), "sv_fifo_putbuffer failed");
		}
		
		public unsafe void SetLUT(DvsLUT lut)
		{
			// The LUT memory is freed only by DvsLUT's finalizer, so lut is kept alive until
			// this call returns.
			DvsException.ApiCall(sv_fifo_lut(sv, fifo, this.buffer, lut.Buffer, lut.Size, 0, (int)lut.LutType), "sv_fifo_lut failed");
			GC.KeepAlive(lut);
		}
		
		/// <summary>
		/// btomemory false copies from host memory to the card. spare is 0 and poverlapped is
		/// IntPtr.Zero, so the call is made without an overlapped structure, and the FIFO buffer
		/// pointer is not used.
		/// </summary>
		public void CopyToDevice(IntPtr memoryaddr, int memorysize,
		                         int memoryoffset, int memorylineoffset, IntPtr cardoffset, int cardlineoffset,
		                         int linesize, int linecount)
		{
			DvsException.ApiCall(sv_memory_dmaex(sv, false, memoryaddr, memorysize,
			                                          memoryoffset, memorylineoffset, cardoffset, cardlineoffset,
			                                          linesize, linecount, 0, IntPtr.Zero), "sv_memory_dmaex failed");
		}
		/// <summary>
		/// btomemory true reverses the direction of CopyToDevice: card memory at cardoffset is
		/// copied into host memory at memoryaddr.
		/// </summary>
		public void CopyFromDevice(IntPtr memoryaddr, int memorysize,
		                         int memoryoffset, int memorylineoffset, IntPtr cardoffset, int cardlineoffset,
		                         int linesize, int linecount)
		{
			DvsException.ApiCall(sv_memory_dmaex(sv, true, memoryaddr, memorysize,
			                                          memoryoffset, memorylineoffset, cardoffset, cardlineoffset,
			                                          linesize, linecount, 0, IntPtr.Zero), "sv_memory_dmaex failed");
		}
		
		#region Internal structures
		struct anctimecode
		{
		#pragma warning disable 169
			int dvitc_tc0; int dvitc_tc1; int dvitc_ub0; int dvitc_ub1;
			int film_tc0; int film_tc1; int film_ub0; int film_ub1;
			int prod_tc0; int prod_tc1; int prod_ub0; int prod_ub1;
			int dltc_tc; int dltc_ub; int closedcaption0; int closedcaption1;
			int afilm_tc0; int afilm_tc1; int afilm_ub0; int afilm_ub1;
			int aprod_tc0; int aprod_tc1; int aprod_ub0; int aprod_ub1;
		}

		struct control
		{
			public int tick; 
			int clock_high; int clock_low; int gpi; int aclock_high; int aclock_low; int pad0; int pad1;
		};

		struct mem_addr
		{
			public IntPtr address;
			public int size;
		};

		struct mem_addr4
		{
			/// <summary>
			/// The four audio addresses share one size.
			/// </summary>
			public IntPtr address0; public IntPtr address1; public IntPtr address2; public IntPtr address3; public int size;
		};

		/// <summary>
		/// Holds the same four addresses as mem_addr4 but without the size, and is used for the
		/// audio0ext and audio1ext members.
		/// </summary>
		struct mem_addr4_
		{
			public IntPtr address0; public IntPtr address1; public IntPtr address2; public IntPtr address3;
		};

		struct storage
		{
			int storagemode; int xsize; int ysize; int xoffset; int yoffset; int dataoffset; int lineoffset; int pad0; int pad1; int pad2; int pad3; int pad4; int pad5; int pad6; int pad7;
		};

		/// <summary>
		/// Read and written through the native pointer, so its fields are laid out in declaration
		/// order (the default sequential layout), and the pad fields fill it out. Adding, removing
		/// or reordering a member shifts every later offset, including video0_b and video1_b, which
		/// SetVideoB writes.
		/// </summary>
		struct sv_fifo_buffer
		{
			//this struct is centered around the C/C++ sv_fifo_buffer structure, defined in dvapi_core_defs
		
			#pragma warning disable 169
			public int version; public int _size; public int fifoid; public int flags; public mem_addr dma; public mem_addr video0; public mem_addr video1; public mem_addr4 audio0; public mem_addr4 audio1;
			timecode timecode; public control control; vtrcmd vtrcmd;
			mem_addr4_ audio0ext; mem_addr4_ audio1ext; storage storage; anctimecode anctimecode;
			public mem_addr video0_b; public mem_addr video1_b; mem_addr anc0; mem_addr anc1; int pad00; int pad01; int pad02; int pad03; int pad04;
			int pad05; int pad06; int pad07; int pad08; int pad09; int pad10; int pad11; int pad12; int pad13; int pad14; int pad15; int pad16; int pad17;
			int pad18; int pad19; int pad20; int pad21; int pad22; int pad23;
			#pragma warning restore 169
		};

		struct sv_fifo_bufferinfo
		{
			int version; int size; int when; int clock_high; int clock_low; int clock_tolerance;
			int pad00; int pad01; int pad02; int pad03; int pad04; int pad05; int pad06; int pad07; int pad08; int pad09; int pad10; int pad11;
			int pad12; int pad13; int pad14; int pad15; int pad16; int pad17; int pad18; int pad19; int pad20; int pad21; int pad22; int pad23;
			int pad24; int pad25;
		};

		struct timecode
		{
			int ltc_tc; int ltc_ub; int vitc_tc; int vitc_ub; int vtr_tick; int vtr_tc; int vtr_ub; int vtr_info3;
			int vtr_info; int vtr_info2; int vitc_tc2; int vitc_ub2; int pad0; int pad1; int pad2; int pad3;
		};

		struct vtrcmd
		{
			/// <summary>
			/// Sixteen separate byte fields keep the data inline in the struct instead of as a
			/// reference to a managed array.
			/// </summary>
			int cmd; int length; byte data00; byte data01; byte data02; byte data03; byte data04; byte data05; byte data06; byte data07; byte data08; byte data09; byte data10;
			byte data11; byte data12; byte data13; byte data14; byte data15;
		};
		#pragma warning restore 169

		#endregion
	};
}
