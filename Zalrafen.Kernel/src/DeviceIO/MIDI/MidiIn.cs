/*
 * Opens a Windows MIDI input device through winmm and routes what it receives to sixteen
 * per-channel dispatchers, which raise note, controller, program, aftertouch and MIDI Time Code
 * events. In direct mode the driver callback hands each short message straight to its channel's
 * dispatcher. In cached mode the callback stores message/timestamp pairs under a lock, and
 * PurgeMessages or PurgeTimeMessages later replays them on the caller's thread. SysEx data arrives
 * in a single 128-byte buffer that the callback copies out and queues again, and only
 * PurgeTimeMessages passes it on, to dispatcher 0. Time code is decoded only from cached data, by
 * dispatcher 0, which keeps the partial time state.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.DeviceIO.MIDI
{
	/// <summary>
	/// A managed wrapper for a Windows MIDI input device.
	/// </summary>
	public class MidiIn : MidiBase
	{
		/// <summary>
		/// Always lets quarter frames update the time at once; WaitForFullMassage makes
		/// BuildQuarterFrameMsg drop quarter frames until a full-frame SysEx has been decoded by
		/// the same dispatcher.
		/// </summary>
		public enum MTCStartCondition
		{
			Always = 0,
			WaitForFullMassage = 1
		}

		// the channels
		private MidiInDispatcher[] dispatcher;
		private MidiInCaps caps;

		/// <summary>
		/// Set once by the constructor; when true, the callback stores short messages instead of
		/// raising events from the driver's thread.
		/// </summary>
		private bool cachedData = false;

		/// <summary>
		/// Held in a field so the delegate given to midiInOpen stays reachable by the garbage
		/// collector for as long as the driver can call it.
		/// </summary>
		private MidiInProc cb;
		/// <summary>
		/// Unmanaged MIDIHDR and its 128-byte data block, allocated in the constructor and freed in
		/// Dispose only after the header is unprepared.
		/// </summary>
		private IntPtr mHeader;
		private IntPtr mData;
		/// <summary>
		/// True only while ResetMidiIn runs, so the buffer that midiInReset hands back is neither
		/// copied nor queued again before Dispose unprepares it.
		/// </summary>
		private bool reseting = false;

		/// <summary>
		/// Flat pairs: even slots hold the packed message, odd slots the timestamp, so the count is
		/// twice the number of stored messages.
		/// </summary>
		private int dataCacheCount = 0;
		private int[] dataCache = null;

		/// <summary>
		/// Holds only the latest long message; a newer one replaces an unread one.
		/// </summary>
		private int longDataCacheCount = 0;
		private byte[] longDataCache = null;

		/// <summary>
		/// Get one of the channels. this[channel] must be a valid channel from 0 to 15.
		/// </summary>
		public IMidiInDispatcher this[int channel]
		{
			get
			{
				if (channel < 0 || channel > 15)
					throw new IndexOutOfRangeException("bad channel number");
				return this.dispatcher[channel];
			}
		}

		public static int NumDevs
		{
			get
			{
				// Valid device IDs for the constructor run from 0 to this count minus one.
				return midiInGetNumDevs();
			}
		}

		public static MidiInCaps GetDeviceCaps(int deviceID)
		{
			MidiInCaps Caps;
			MidiError iResult;
			// The struct size tells the driver how much of Caps to fill; any result other than
			// success makes ThrowOnError throw.
			iResult = midiInGetDevCapsW(deviceID, out Caps, Marshal.SizeOf(typeof(MidiInCaps)));
			MidiException.ThrowOnError("Error getting input caps", iResult);
			return Caps;
		}


		/// <summary>
		/// The device caps.
		/// </summary>
		public MidiInCaps Caps
		{
			get
			{
				return this.caps;
			}
		}

		/// <summary>
		/// Open a MIDI input device
		/// </summary>
		/// <param name="deviceID">The identifier of the MIDI input device that is to be opened.</param>
		public MidiIn(int deviceID, bool cachedData)
		{
			this.cachedData = cachedData;
			cb = new MidiInProc(CB);
			// The device is opened first because the header preparation and the dispatchers below
			// all need the handle.
			MidiException.ThrowOnError("Error open MIDI in", midiInOpen(out this.handle, deviceID, cb, 0, CallbackType.Function));
			caps = GetDeviceCaps(deviceID);

			mHeader = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(MIDIHDR)));
			mData = Marshal.AllocCoTaskMem(128);

			MIDIHDR hdr = new MIDIHDR();
			hdr.lpData = mData;
			hdr.dwBufferLength = 128;
			Marshal.StructureToPtr(hdr, mHeader, false);

			// The header must be prepared and added before Start, or the driver has nowhere to
			// write incoming SysEx data.
			MidiException.ThrowOnError("Error open MIDI in", midiInPrepareHeader(handle, mHeader, Marshal.SizeOf(typeof(MIDIHDR))));
			MidiException.ThrowOnError("Error open MIDI in", midiInAddBuffer(handle, mHeader, Marshal.SizeOf(typeof(MIDIHDR))));

			//build channels
			dispatcher = new MidiInDispatcher[16];
			for (int i=0;i<16;i++)
			{
				dispatcher[i] = new MidiInDispatcher(this, i);
			}

			GC.KeepAlive(this);
		}

		private void ResetMidiIn(IntPtr handle)
		{
			reseting = true;
			midiInReset(handle);
			reseting = false;
		}

		/// <summary>
		/// Order matters: handlers are cleared so no more events fire, the reset returns the queued
		/// buffer, the header is unprepared before its memory is freed, and the handle is closed
		/// last. Any exception is swallowed so base.Dispose still runs.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (this.handle != IntPtr.Zero)
				{
					for (int i = 0; i < 16; i++)
						this.dispatcher[i].Dispose();

					ResetMidiIn(handle);
					if (mHeader != IntPtr.Zero)
					{
						MidiException.ThrowOnError("Error close MIDI in", midiInUnprepareHeader(handle, mHeader, Marshal.SizeOf(typeof(MIDIHDR))));
						Marshal.FreeCoTaskMem(mData);
						Marshal.FreeCoTaskMem(mHeader);
					}
					midiInClose(this.handle);
				}
			}
			catch
			{
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Runs on the driver's thread. For Data, param1 packs status, first and second data byte
		/// from the low byte up, and param2 is the timestamp, so the low nibble of param1 selects
		/// the channel.
		/// </summary>
		private void CB(IntPtr hmo, MidiInMessage msg, int cbData, int param1, int param2)
		{
			if (this.IsDisposed)
				return;

			switch (msg)
			{
				case MidiInMessage.Data:
					if (!cachedData)
						dispatcher[param1 & 0xf].Dispatch(param1, param2);
					else
					{
						lock (this)
						{
							// Starts with 1024 ints (512 messages) and doubles when full, for
							// example from 1024 to 2048. The count is always even and the length
							// stays even, so two free slots follow the check.
							if (dataCache == null)
							{
								dataCache = new int[1024];
							}
							else
							{
								if (dataCacheCount == dataCache.Length)
								{
									int[] newCache = new int[dataCache.Length << 1];
									Array.Copy(dataCache, 0, newCache, 0, dataCache.Length);
									dataCache = newCache;
								}
							}

							dataCache[dataCacheCount] = param1;
							dataCacheCount += 1;

							dataCache[dataCacheCount] = param2;
							dataCacheCount += 1;
						}
					}
					break;
				case MidiInMessage.LongData:
					{
						if (reseting) return;

						// The header is read back from unmanaged memory because the driver writes
						// dwBytesRecorded and dwFlags there. The buffer goes back to the driver
						// only once it is marked done.
						MIDIHDR midihdr = (MIDIHDR)Marshal.PtrToStructure(mHeader, typeof(MIDIHDR));
						byte[] longMsg = new byte[midihdr.dwBytesRecorded];
						Marshal.Copy(midihdr.lpData, longMsg, 0, midihdr.dwBytesRecorded);

						longDataCache = longMsg;
						longDataCacheCount = longMsg.Length;

						if ((midihdr.dwFlags & MHDR.DONE) != 0)
							if (midiInAddBuffer(handle, mHeader, Marshal.SizeOf(typeof(MIDIHDR))) != 0)
								throw new MidiException("Could not add Buffer!", MidiError.Error);
					}
					break;
			}
		}

		/// <summary>
		/// Replays stored messages in arrival order and does nothing in direct mode. System
		/// messages (status 0xF?) go to dispatcher 0 as time code with quarter-frame updates on;
		/// all others go to their channel with their timestamp.
		/// </summary>
		public void PurgeMessages()
		{
			if (cachedData)
			{
				if (dataCacheCount > 0)
				{
					lock (this)
					{
						int i = 0;
						while (i < dataCacheCount)
						{
							int msg = dataCache[i]; i++;
							int ts = dataCache[i]; i++;
							if ((msg & 0xF0) == 0xF0)
								this.dispatcher[0].Dispatch(msg, true, MTCStartCondition.Always);
							else
								this.dispatcher[msg & 0xf].Dispatch(msg, ts);
						}
						dataCacheCount = 0;
					}
				}
			}
		}

		/// <summary>
		/// Unlike PurgeMessages, this skips the timestamp slot of system messages itself and
		/// honours the caller's quarter-frame and start settings. Afterwards it hands any pending
		/// long message to dispatcher 0. Both counts are zeroed, and the arrays are kept for reuse.
		/// </summary>
		public void PurgeTimeMessages(bool updateOnQuarterFrame, MTCStartCondition startCondition)
		{
			if (dataCacheCount == 0 && longDataCacheCount == 0) 
				return;

			lock (this) 
			{
				if (dataCacheCount > 0) 
				{
					int i = 0;
					while (i < dataCacheCount) 
					{
						int msg = dataCache[i]; i++;
						if ((msg & 0xF0) == 0xF0) 
						{
							this.dispatcher[0].Dispatch(msg, updateOnQuarterFrame, startCondition);
							i++;
						}
						else 
						{
							int ts = dataCache[i]; i++;
							this.dispatcher[msg & 0xf].Dispatch(msg, ts);
						}
					}
				}
				if (longDataCacheCount > 0) 
				{
					this.dispatcher[0].Dispatch(longDataCache);
				}
				dataCacheCount = 0;
				longDataCacheCount = 0;
			}
		}

		public override string ToString()
		{
			return String.Format("Input: {0}", caps.Name);
		}


		public void Connect(MidiOut midiOut)
		{
			CheckDisposed();
			midiOut.CheckDisposed();
			// Links this input to the output so incoming data is passed through to it by the
			// driver.
			midiConnect(handle, midiOut.Handle, 0);
		}

		public void Disconnect(MidiOut midiOut)
		{
			CheckDisposed();
			midiOut.CheckDisposed();
			midiDisconnect(handle, midiOut.Handle, 0);
		}

		/// <summary>
		/// Messages and timestamps flow only after Start; timestamps count from this call.
		/// </summary>
		public void Start()
		{
			CheckDisposed();
			MidiException.ThrowOnError("Error starting MIDI in", midiInStart(handle));
		}
		public void Stop()
		{
			CheckDisposed();
			MidiException.ThrowOnError("Error stopping MIDI in", midiInStop(handle));
		}
		public void Reset()
		{
			CheckDisposed();
			MidiException.ThrowOnError("Error resetting MIDI in", midiInReset(handle));
		}


		/// <summary>
		/// One per channel. Its time fields hold a partly built MTC time while a quarter-frame
		/// sequence is in progress.
		/// </summary>
		private class MidiInDispatcher : IMidiInDispatcher, IDisposable
		{
			private MidiIn midiIn;
			private int channel;
			private int frame = 0;
			private int sec = 0;
			private int min = 0;
			private int hour = 0;
			private int format = 0;
			/// <summary>
			/// -2 means no sequence is running. -1 and 8 are set so that a first piece 0 counts as
			/// a step forwards and a first piece 7 as a step backwards.
			/// </summary>
			private int lastIndex = -2;
			private int lastFullFrame = 0;
			private int lastFullSec = 0;
			private int lastFullMin = 0;
			private int lastFullHour = 0;
			private int lastFullFormat = 0;
			/// <summary>
			/// Set by a full frame; lets the next quarter frame be accepted even when it is not
			/// adjacent to lastIndex.
			/// </summary>
			private bool startTimeSet = false;
			private bool fullFrameReceived = false;

			public event RawHandler Raw;
			public event NoteOnHandler NoteOn;
			public event NoteOffHandler NoteOff;
			public event PolyphonicAftertouchHandler PolyphonicAftertouch;
			public event ControlChangeHandler ControlChange;
			public event ProgramChangeHandler ProgramChange;
			public event ChannelAftertouchHandler ChannelAftertouch;
			public event TimeCodeHandler TimeCode;

			public MidiInDispatcher(MidiIn  midiIn, int channel)
			{
				this.midiIn = midiIn;
				this.channel = channel;
			}

			public void Dispatch(byte[] longMsg) 
            {
				// An MTC full-frame SysEx is exactly 10 bytes and starts with 0xF0; anything else
				// is ignored.
				if (longMsg != null && longMsg.Length == 10 && longMsg[0] == 0xf0)
					BuildFullTimeMsg(longMsg);
			}
			
			public void Dispatch(int msg, bool updateOnQuarterFrame, MTCStartCondition startCondition) 
            {
				int status = msg & 0xff;
				if (status == 0xf1)
					BuildQuarterFrameMsg(msg, updateOnQuarterFrame, startCondition);
			}

			public void Dispatch(int msg, int ts)
			{
				// Data bytes are masked to 7 bits. Pitch bend (0xE0) and system messages reach
				// only Raw, since the switch below has no case for them.
				if (Raw != null)
					Raw(midiIn, channel, ts, msg, msg & 0xff, (msg & 0x7f00) >> 8, (msg & 0x7f0000) >> 16);

				switch(msg & 0xf0)
				{
					case 0x80: //key off
                        if (NoteOff != null)
                        {
                            NoteOff(midiIn, channel, ts, (msg & 0x7f00) >> 8, (msg & 0x7f0000) >> 16);
                        }
						break;
					case 0x90: //key on
                        if (NoteOn != null)
                        {
                             NoteOn(midiIn, channel, ts, (msg & 0x7f00) >> 8, (msg & 0x7f0000) >> 16);
                        }
						break;
					case 0xA0: //polyphonic aftertouch
                            if (PolyphonicAftertouch != null)
                            {
                                PolyphonicAftertouch(midiIn, channel, ts, (msg & 0x7f00) >> 8, (msg & 0x7f0000) >> 16);
                            }
						break;
					case 0xB0: //control change
                            if (ControlChange != null)
                            {
                                ControlChange(midiIn, channel, ts, (msg & 0x7f00) >> 8, (msg & 0x7f0000) >> 16);
                            }
						break;
					case 0xC0:
                            if (ProgramChange != null)
                            {
                                ProgramChange(midiIn, channel, ts, (msg & 0x7f00) >> 8);
                            }
						break;
					case 0xD0:
                        if (ChannelAftertouch != null)
                        {
                            ChannelAftertouch(midiIn, channel, ts, (msg & 0x7f00) >> 8);
                        }
						break;
				}
			}

			private void BuildQuarterFrameMsg(int msg, bool updateOnQuarterFrame, MTCStartCondition startCondition)
			{
				// Bits 12-14 give the piece index 0-7 and bits 8-11 its data nibble; for example,
				// 0x32F1 gives piece 3 with data 2, so sec becomes its low nibble OR 32.
				int index = (msg & 0x7000) >> 12;
				int data = (msg & 0x0f00) >> 8;

				if (startCondition == MTCStartCondition.WaitForFullMassage && !fullFrameReceived)
					return;

				if (lastIndex == -2 && index == 0)
					lastIndex = -1;
				else if (lastIndex == -2 && index == 7)
					lastIndex = 8;

				// Without a preceding full frame, a sequence must start at piece 0 or 7 and move
				// one step at a time. Piece 1 after reset gives |-2-1| = 3 and is dropped, as is
				// piece 4 after piece 2.
				if (!startTimeSet && Math.Abs(lastIndex - index) > 1)
					return;

				if (index > lastIndex)
				{
					lastIndex = index;
					startTimeSet = false;
					switch (index)
					{
						case 0:
							frame = data;
							break;
						case 1:
							frame = frame | (data << 4);
							if (updateOnQuarterFrame && TimeCode != null)
								TimeCode(midiIn, format, hour, min, sec, frame, index, VTimeCodeDirection.Forwards);
							break;
						case 2:
							sec = data;
							break;
						case 3:
							sec = sec | (data << 4);
							if (updateOnQuarterFrame && TimeCode != null)
								TimeCode(midiIn, format, hour, min, sec, frame, index, VTimeCodeDirection.Forwards);
							break;
						case 4:
							min = data;
							break;
						case 5:
							min = min | (data << 4);
							if (updateOnQuarterFrame && TimeCode != null)
								TimeCode(midiIn, format, hour, min, sec, frame, index, VTimeCodeDirection.Forwards);
							break;
						case 6:
							hour = data;
							break;
						case 7:
							// Only bit 0 of the last piece is hour bit 4; bits 1-2 carry the MTC
							// rate code.
							hour = hour | ((data & 0x01) << 4);
							format = (data & 0x06) >> 1;

							if (TimeCode != null)
								TimeCode(midiIn, format, hour, min, sec, frame, index, VTimeCodeDirection.Forwards);

							// Advances sec when frame is within two frames of a second's end for
							// the rate code (24, 25, 30 fps); for example, rate 1 with frame 23
							// moves 10 s to 11 s, and 59 s carries into the minute.
							switch (format)
							{
								case 0:
									if (frame >= 22)
										sec++;
									break;
								case 1:
									if (frame >= 23)
										sec++;
									break;
								case 2:
								case 3:
									if (frame >= 28)
										sec++;
									break;
							}
							if (sec == 60)
							{
								min++;
								sec = 0;
							}
							if (min == 60)
							{
								hour++;
								min = 0;
							}
							// Ends the sequence, so the next one must again start at piece 0 or 7.
							lastIndex = -2;
							break;
					}
				}
				else if (index < lastIndex)
				{
					lastIndex = index;
					startTimeSet = false;
					switch (index)
					{
						case 7:
							hour = (data & 0x01) << 4;
							format = (data & 0x06) >> 1;
							break;
						case 6:
							hour = hour | data;
							if (updateOnQuarterFrame && TimeCode != null)
								TimeCode(midiIn, format, hour, min, sec, frame, 7 - index, VTimeCodeDirection.Backwards);
							break;
						case 5:
							min = data << 4;
							break;
						case 4:
							min = min | data;
							if (updateOnQuarterFrame && TimeCode != null)
								TimeCode(midiIn, format, hour, min, sec, frame, 7 - index, VTimeCodeDirection.Backwards);
							break;
						case 3:
							sec = data << 4;
							break;
						case 2:
							sec = sec | data;
							if (updateOnQuarterFrame && TimeCode != null)
								TimeCode(midiIn, format, hour, min, sec, frame, 7 - index, VTimeCodeDirection.Backwards);
							break;
						case 1:
							frame = data << 4;
							break;
						case 0:
							frame = frame | data;
							if (TimeCode != null)
								TimeCode(midiIn, format, hour, min, sec, frame, 7 - index, VTimeCodeDirection.Backwards);

							// Here rates 0, 2 and 3 advance only on an exact frame value, while
							// rate 1 uses >=.
							switch (format)
							{
								case 0:
									if (frame == 22)
										sec++;
									break;
								case 1:
									if (frame >= 23)
										sec++;
									break;
								case 2:
								case 3:
									if (frame == 28)
										sec++;
									break;
							}
							if (sec == 60)
							{
								min++;
								sec = 0;
							}
							if (min == 60)
							{
								hour++;
								min = 0;
							}
							lastIndex = -2;
							break;
					}
				}
			}

			private void BuildFullTimeMsg(byte[] msg)
			{
				// Byte 5 holds the rate code in bits 5-6 and the hour in bits 0-4; bytes 6-8 hold
				// minutes, seconds and frames. For example, 0x61 gives rate 3 and hour 1.
				lastFullFormat = format = msg[5] >> 5;
				lastFullHour = hour = msg[5] & 0x1f;
				lastFullMin = min = msg[6];
				lastFullSec = sec = msg[7];
				lastFullFrame = frame = msg[8];
				lastIndex = -2;
				startTimeSet = true;
				fullFrameReceived = true;
				if (TimeCode != null)
					TimeCode(midiIn, lastFullFormat, lastFullHour, lastFullMin, lastFullSec, lastFullFrame, 0, VTimeCodeDirection.Stopped);
			}

			#region IDisposable Members

			/// <summary>
			/// Clears the note, aftertouch, controller, program and time code handlers so no
			/// further events from this channel reach subscribers.
			/// </summary>
			public void Dispose()
			{
				NoteOn = null;
				NoteOff = null;
				PolyphonicAftertouch = null;
				ControlChange = null;
				ProgramChange = null;
				ChannelAftertouch = null;
				TimeCode = null;
			}

			#endregion
		}
	}
}
