using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Zalrafen.DeviceIO.MIDI
{
	/// <summary>
	/// Base class for MIDI devices
	/// </summary>
	public class MidiBase : IDisposable
	{
		/// <summary>
		/// Holds the native HMIDIIN or HMIDIOUT value returned through the out parameter of
		/// midiInOpen or midiOutOpen. It is protected so that derived classes can store it. It
		/// stays IntPtr.Zero until one of them assigns it.
		/// </summary>
		protected IntPtr handle;
		#region Structs
		/// <summary>
		/// Defines flags for midi message
		/// </summary>
		[Flags]
		protected enum MHDR
		{
			/// <summary>
			/// Indicates that the driver has finished with this buffer.
			/// </summary>
			DONE = 0x00000001,
			/// <summary>
			/// Set and cleared by the Windows multimedia system to indicate whether the buffer has been prepared.
			/// </summary>
			PREPARED = 0x00000002,
			/// <summary>
			/// Set and cleared by the Windows multimedia system to indicate whether the buffer is in the queue.
			/// </summary>
			INQUEUE = 0x00000004,
			/// <summary>
			/// Reserved for MIDI streams.
			/// </summary>
			ISSTRM = 0x00000008,
		}

		/// <summary>
		/// The MIDIHDR structure defines the header used to identify a MIDI system exclusive (SysEx) buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		protected struct MIDIHDR
		{
			/// <summary>
			/// Pointer to Midi Data
			/// </summary>
			public IntPtr lpData;
			/// <summary>
			/// Length in bytes of the buffer
			/// </summary>
			public int dwBufferLength;
			/// <summary>
			/// Number of bytes recorded in the buffer.
			/// </summary>
			public int dwBytesRecorded;
			/// <summary>
			/// User data.
			/// </summary>
			private IntPtr dwUser;
			/// <summary>
			/// Flags.
			/// </summary>
			public MHDR dwFlags;
			/// <summary>
			/// Reserved; do not use. 
			/// </summary>
			private IntPtr lpNext;
			/// <summary>
			/// Reserved; do not use.
			/// </summary>
			private IntPtr reserved;
			/// <summary>
			/// Offset into the buffer when a callback is performed. (This happens when the driver finishes its use of the buffer.) 
			/// </summary>
			public int dwOffset;
			/// <summary>
			/// Reserved; do not use.
			/// </summary>
			private IntPtr dwReserved0;
			/// <summary>
			/// Reserved; do not use.
			/// </summary>
			private IntPtr dwReserved1;
			/// <summary>
			/// Reserved; do not use.
			/// </summary>
			private IntPtr dwReserved2;
			/// <summary>
			/// Reserved; do not use.
			/// </summary>
			private IntPtr dwReserved3;
		}
		#endregion

		#region MIDI
		#region Input Device
		/// <summary>
		/// Defines Midi input messages
		/// </summary>
		protected enum MidiInMessage
		{
			/// <summary>
			/// Device was opened
			/// </summary>
			Open = 0x03c1,
			/// <summary>
			/// Device was closed
			/// </summary>
			Close = 0x03c2,
			/// <summary>
			/// Data was received
			/// </summary>
			Data = 0x03c3,
			/// <summary>
			/// Long data message was received
			/// </summary>
			LongData = 0x03c4,
			/// <summary>
			/// Error occurred
			/// </summary>
			Error = 0x03c5,
			/// <summary>
			/// Long message error occurred
			/// </summary>
			LongError = 0x03c6,
		}


		/// <summary>
		/// Defines callback types used to opening device
		/// </summary>
		protected enum CallbackType
		{
			/// <summary>
			/// CALLBACK_NULL
			/// </summary>
			None = 0x00000000,
			/// <summary>
			/// CALLBACK_WINDOW
			/// </summary>
			Window = 0x00010000,
			/// <summary>
			/// CALLBACK_THREAD
			/// </summary>
			Thread = 0x00020000,
			/// <summary>
			/// CALLBACK_FUNCTION
			/// </summary>
			Function = 0x00030000,
			/// <summary>
			/// CALLBACK_EVENT
			/// </summary>
			Event = 0x00050000,
		}


		/// <summary>
		/// MIDI callback function used to receiving events
		/// </summary>
		protected delegate void MidiInProc(IntPtr hmi, MidiInMessage msg, Int32 instance, Int32 param1, Int32 param2);
		#endregion

		#region Output Device
		/// <summary>
		/// Defines Midi Output messages
		/// </summary>
		protected enum MidiOutMessage
		{
			/// <summary>
			/// Device was opened
			/// </summary>
			Open = 0x03c7,
			/// <summary>
			/// Device was closed
			/// </summary>
			Close = 0x03c8,
			/// <summary>
			/// Buffer complet
			/// </summary>
			Done = 0x03c9
		}

		/// <summary>
		/// MIDI callback function used to raise output events
		/// </summary>
		protected delegate void MidiOutProc(IntPtr hmo, MidiOutMessage msg, Int32 instance, Int32 param1, Int32 param2);
		#endregion

		#endregion

		#region MIDI QAPI
		#region Output Methods
		/// <summary>
		/// Retrieves the number of MIDI output devices present in the system
		/// </summary>
		/// <returns>Number of MIDI output devices</returns>
		[DllImport("winmm.dll")]
		internal static extern int midiOutGetNumDevs();

		/// <summary>
		/// Fills MidiOutCaps structure with information about midi output device
		/// </summary>
		/// <param name="uDeviceID">Device ID</param>
		/// <param name="lpMidiOutCaps">Pointer to MidiOutCaps structure to receive capabilities of device</param>
		/// <param name="cbMidiOutCaps">Size in bytes of MidiOutCaps structure</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		internal static extern MidiError midiOutGetDevCapsW(int uDeviceID, out MidiOutCaps lpMidiOutCaps, int cbMidiOutCaps);

		/// <summary>
		/// The midiOutOpen function opens a specified MIDI output device for use.
		/// </summary>
		/// <param name="hmo">Pointer to an HMIDIOUT handle</param>
		/// <param name="devID">Identifier of the MIDI output device</param>
		/// <param name="cb">Specifies the address of a callback function or a handle to an event, a window, or a thread</param>
		/// <param name="cbData">User instance data passed to the callback</param>
		/// <param name="cbType">Callback flag for opening device</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiOutOpen(out IntPtr hmo, int devID, [MarshalAs(UnmanagedType.FunctionPtr)] MidiOutProc cb, int cbData, CallbackType cbType);

		/// <summary>
		/// The midiOutClose function closes the specified MIDI output device.
		/// </summary>
		/// <param name="hmo">Handle of MIDI output device</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiOutClose(IntPtr hmo);

		/// <summary>
		/// The midiOutShortMsg function sends a short MIDI message to the specified MIDI output device
		/// </summary>
		/// <param name="hmo">Handle of MIDI ouput device</param>
		/// <param name="msg">Midi Message</param>
		/// <returns>Midi Error code</returns>
		/// <remarks>
		/// A short MIDI event can be packed into a double-word value by making a 4-byte 
		/// character array where the first byte of the array is the MIDI status byte, 
		/// the second two bytes are optional parameter bytes, and the last byte is zero (which is ignored). 
		/// This 4-byte array may then be cast to an Int32 and passed to the midiOutShortMsg function.
		/// </remarks>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiOutShortMsg(IntPtr hmo, Int32 msg);

		/// <summary>
		/// The midiOutGetVolume function retrieves the current volume setting of 
		/// a MIDI output device.
		/// </summary>
		/// <param name="hmo">Handle of MIDI ouput device</param>
		/// <param name="volume">Pointer to Int32 to receive Volume</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiOutGetVolume(IntPtr hmo, out Int32 volume);

		/// <summary>
		/// The midiOutSetVolume function sets the volume of a MIDI output device.
		/// </summary>
		/// <param name="hmo">Handle of MIDI ouput device</param>
		/// <param name="volume">New Volume</param>
		/// <returns>midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiOutSetVolume(IntPtr hmo, Int32 volume);
		#endregion

		#region Input Methods
		/// <summary>
		/// Retrieves the number of MIDI input devices present in the system
		/// </summary>
		/// <returns>Number of MIDI input devices</returns>
		[DllImport("winmm.dll")]
		internal static extern int midiInGetNumDevs();

		/// <summary>
		/// Fills MidiInCaps structure with information about midi input device
		/// </summary>
		/// <param name="uDeviceID">Device ID</param>
		/// <param name="lpMidiOutCaps">Pointer to MidiInCaps structure to receive capabilities of device</param>
		/// <param name="cbMidiOutCaps">Size in bytes of MidiInCaps structure</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		internal static extern MidiError midiInGetDevCapsW(int uDeviceID, out MidiInCaps lpMidiOutCaps, int cbMidiOutCaps);

		/// <summary>
		/// The midiInOpen function opens a specified MIDI input device for use.
		/// </summary>
		/// <param name="hmi">Pointer to an HMIDIIN handle</param>
		/// <param name="devID">Identifier of the MIDI input device</param>
		/// <param name="cb">Specifies the address of a callback function or a handle to an event, a window, or a thread</param>
		/// <param name="cbData">User instance data passed to the callback</param>
		/// <param name="cbType">Callback flag for opening device</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiInOpen(out IntPtr hmi, int devID, MidiInProc cb, int cbData, CallbackType cbType);

		/// <summary>
		/// The midiInClose function closes the specified MIDI input device.
		/// </summary>
		/// <param name="hmi">Handle of MIDI input device</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiInClose(IntPtr hmi);

		/// <summary>
		/// Prepares a buffer for MIDI system-exclusive data input.
		/// </summary>
		/// <param name="mhi">Handle to input device</param>
		/// <param name="lpMidiInHdr">Pointer to header identifying prepared buffer</param>
		/// <param name="cbMidiInHdr">Buffer size</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiInPrepareHeader(IntPtr mhi, IntPtr lpMidiInHdr, int cbMidiInHdr);

		/// <summary>
		/// Sends an input buffer to the specified MIDI input device.
		/// </summary>
		/// <param name="mhi">Handle to input device</param>
		/// <param name="lpMidiInHdr">Pointer to MIDIHDR structure</param>
		/// <param name="cbMidiInHdr">Buffer size</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiInAddBuffer(IntPtr mhi, IntPtr lpMidiInHdr, int cbMidiInHdr);

		/// <summary>
		/// Cleans up the preparation performed by the prepareHeader function.
		/// </summary>
		/// <param name="mhi">Handle to input device</param>
		/// <param name="lpMidiInHdr">Pointer to MIDIHDR structure</param>
		/// <param name="cbMidiInHdr">Buffer size</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiInUnprepareHeader(IntPtr mhi, IntPtr lpMidiInHdr, int cbMidiInHdr);

		/// <summary>
		/// The midiInStart function starts MIDI input on the specified MIDI input device.
		/// </summary>
		/// <param name="hmi">Handle of MIDI input device</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiInStart(IntPtr hmi);

		/// <summary>
		/// Stops MIDI input on the specified MIDI input device.
		/// </summary>
		/// <param name="hmi">Handle of MIDI input device</param>
		/// <returns>Midi error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiInStop(IntPtr hmi);

		/// <summary>
		/// Stops input on the specified MIDI input device.
		/// </summary>
		/// <param name="hmi">Handle of MIDI input device</param>
		/// <returns>Midi error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiInReset(IntPtr hmi);

		/// <summary>
		/// Connects a specified MIDI input device to a specified MIDI output device 
		/// or MIDI output port.
		/// </summary>
		/// <param name="hmi">Handle of MIDI input device</param>
		/// <param name="hmo">Handle of MIDI output device</param>
		/// <param name="pReserved">Reserved; must be NULL</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiConnect(IntPtr hmi, IntPtr hmo, Int32 pReserved);

		/// <summary>
		/// Disconnects a MIDI source from a MIDI destination.
		/// </summary>
		/// <param name="hmi">Handle of MIDI input device</param>
		/// <param name="hmo">Handle of MIDI output device</param>
		/// <param name="pReserved">Reserved; must be NULL</param>
		/// <returns>Midi Error code</returns>
		[DllImport("winmm.dll")]
		protected static extern MidiError midiDisconnect(IntPtr hmi, IntPtr hmo, Int32 pReserved);
		#endregion
		#endregion
		/// <summary>
		/// Gets Handle
		/// </summary>
		public IntPtr Handle
		{
			// Returns the stored value without a disposed check, so callers get IntPtr.Zero before
			// a device is opened.
			get
			{
				return handle;
			}
		}
		/// <summary>
		/// The constructor is internal, so only code in this assembly can derive from or create
		/// MidiBase, even though the class is public.
		/// </summary>
		internal MidiBase() { }

		/// <summary>
		/// False by default. Only Dispose(bool) sets it, and nothing in this class sets it back.
		/// </summary>
		private bool isDisposed;

		/// <summary>
		/// Gets whether this object has been disposed.
		/// </summary>
		public bool IsDisposed { get { return isDisposed; } }

		/// <summary>
		/// Throws an ObjectDisposedException if this object has been disposed.
		/// </summary>
		public void CheckDisposed()
		{
            // Derived members call this before using the device handle, so that a disposed wrapper
            // fails with ObjectDisposedException. The exception message carries the runtime type
            // name, so it names the derived class and not MidiBase.
            if( isDisposed )
			    throw new ObjectDisposedException( this.GetType().Name );
		}

		/// <summary>
		/// Occurs after this component has been disposed
		/// </summary>
		public event EventHandler Disposed;

		/// <summary>
		/// Disposes and Closes Device.
		/// </summary>
		public void Dispose()
		{
			// The true argument marks a call from user code, where managed members like the
			// Disposed handlers are still valid to use.
			Dispose( true );
			// Runs only after Dispose(true) returns. Then the finalizer will not call
			// Dispose(false) a second time. If a Disposed handler throws, this line is skipped and
			// the object stays queued for finalization.
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Runs on the finalizer thread, and only for objects not passed to GC.SuppressFinalize. It
		/// must touch nothing but this object's own state.
		/// </summary>
		~MidiBase()
		{
			// The false argument tells Dispose(bool) that managed references such as the event's
			// handlers can no longer be relied on.
			Dispose( false );
		}

		/// <summary>
		/// Disposes the object and closes Device.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose( bool disposing )
		{
			// Set before Disposed is raised, so a handler that reads IsDisposed or calls
			// CheckDisposed already sees the object as disposed. The finalizer path sets it too,
			// even though no event is raised there.
			isDisposed = true;
            // Raised only on the explicit Dispose() path, never from the finalizer. During
            // finalization the subscribed handlers may already have been finalized, so they must
            // not be called there.
            if( disposing && Disposed != null )
			    Disposed( this, EventArgs.Empty );
		}
	}
}
