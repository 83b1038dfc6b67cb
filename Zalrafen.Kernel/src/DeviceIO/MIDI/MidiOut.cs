using System;
using System.Runtime.InteropServices;

namespace Zalrafen.DeviceIO.MIDI
{
	/// <summary>
	/// A managed wrapper for a Windows MIDI output device: sends short channel messages.
	/// </summary>
	public class MidiOut : MidiBase
	{
		private MidiOutCaps caps;

		/// <summary>
		/// Open a MIDI output device
		/// </summary>
		/// <param name="deviceID">The identifier of the MIDI output device that is to be opened.</param>
		public MidiOut(int deviceID)
		{
			MidiException.ThrowOnError("Error open MIDI out", midiOutOpen(out this.handle, deviceID, null, 0, CallbackType.None));
			caps = GetDeviceCaps(deviceID);
		}

		public static int NumDevs
		{
			get { return midiOutGetNumDevs(); }
		}

		public static MidiOutCaps GetDeviceCaps(int deviceID)
		{
			MidiOutCaps caps;
			MidiException.ThrowOnError("Error getting output caps", midiOutGetDevCapsW(deviceID, out caps, Marshal.SizeOf(typeof(MidiOutCaps))));
			return caps;
		}

		/// <summary>
		/// The device caps.
		/// </summary>
		public MidiOutCaps Caps
		{
			get { return this.caps; }
		}

		/// <summary>
		/// Sends a short message: status byte, then up to two data bytes, packed low byte first.
		/// </summary>
		public void Send(int status, int data1, int data2)
		{
			CheckDisposed();
			MidiException.ThrowOnError("Error sending MIDI message", midiOutShortMsg(handle, (status & 0xFF) | (data1 & 0x7F) << 8 | (data2 & 0x7F) << 16));
		}

		/// <summary>Note on (or off) on channel 0 to 15.</summary>
		public void Note(int channel, int note, int velocity, bool on)
		{
			Send((on ? 0x90 : 0x80) | channel, note, velocity);
		}

		public void PolyphonicAftertouch(int channel, int note, int pressure)
		{
			Send(0xA0 | channel, note, pressure);
		}

		public void ControlChange(int channel, int controller, int data)
		{
			Send(0xB0 | channel, controller, data);
		}

		public void ProgramChange(int channel, int program)
		{
			Send(0xC0 | channel, program, 0);
		}

		public void ChannelAftertouch(int channel, int pressure)
		{
			Send(0xD0 | channel, pressure, 0);
		}

		protected override void Dispose(bool disposing)
		{
			if (this.handle != IntPtr.Zero)
			{
				midiOutClose(this.handle);
				this.handle = IntPtr.Zero;
			}
			base.Dispose(disposing);
		}

		public override string ToString()
		{
			return String.Format("Output: {0}", caps.Name);
		}
	}

	/// <summary>
	/// Capabilities of a MIDI input device (winmm MIDIINCAPSW); fields in native order.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct MidiInCaps
	{
		short wMid;
		short wPid;
		int vDriverVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		string szPname;
		int dwSupport;

		public int ManufacturerID { get { return wMid; } }
		public int ProductID { get { return wPid; } }
		public Version DriverVersion { get { return new Version((vDriverVersion >> 8) & 0xFF, vDriverVersion & 0xFF); } }
		public string Name { get { return szPname; } }
	}

	/// <summary>
	/// Capabilities of a MIDI output device (winmm MIDIOUTCAPSW); fields in native order.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct MidiOutCaps
	{
		short wMid;
		short wPid;
		int vDriverVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		string szPname;
		MidiTechnology wTechnology;
		short wVoices;
		short wNotes;
		short wChannelMask;
		MidiSupport dwSupport;

		public int ManufacturerID { get { return wMid; } }
		public int ProductID { get { return wPid; } }
		public Version DriverVersion { get { return new Version((vDriverVersion >> 8) & 0xFF, vDriverVersion & 0xFF); } }
		public string Name { get { return szPname; } }
		public MidiTechnology Technology { get { return wTechnology; } }
		public int Voices { get { return wVoices; } }
		public int Notes { get { return wNotes; } }
		public int ChannelMask { get { return wChannelMask; } }
		public MidiSupport Support { get { return dwSupport; } }
	}

	/// <summary>
	/// A MIDI call failed; carries the winmm error code.
	/// </summary>
	public class MidiException : Exception
	{
		public MidiException(string message, MidiError error)
			: base(String.Format("{0} ({1})", message, error))
		{
			this.Error = error;
		}

		public MidiError Error { get; private set; }

		/// <summary>
		/// Throws unless the result is MidiError.None.
		/// </summary>
		public static void ThrowOnError(string message, MidiError result)
		{
			if (result != MidiError.None)
				throw new MidiException(message, result);
		}
	}
}
