using System;




using System.Runtime.InteropServices;



using Zalrafen.Kernel.IO;



namespace IxsaZa

{
	/// <summary>

	/// The base entry class of a VProfile HardwareKey.

	/// Define the input port used and parameters.

	/// </summary>

	public abstract class MidiIn_Entry : HardwareEntry

	{

		/// <summary>Get Midi input devices number.</summary>

		/// <returns>Return the input devices number.</returns>

		[DllImport("winmm.dll")]

		protected static extern int midiInGetNumDevs();



		/// <summary>Get midi input device caracteristics.</summary>

		/// <param name="uDeviceID">Midi device to inquire.</param>

		/// <param name="lpMidiOutCaps">Device caracteristics output struct pointer.</param>

		/// <param name="cbMidiOutCaps">Length on the struct.</param>

		[DllImport("winmm.dll", CharSet=CharSet.Unicode)]

		protected static extern int midiInGetDevCapsW(int uDeviceID, out MidiInCaps lpMidiOutCaps, int cbMidiOutCaps);



		/// <summary>The structured used for Get capabilities for the Midi device.</summary>

		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]

		public struct MidiInCaps

		{

			/// <summary>Manufacturer identifier of the device driver for the Midi device.</summary>

			public int ManufacturerID{ get { return wMid; } }

			/// <summary>
			/// The fields are declared in the order the native capabilities record lays them out,
			/// so reordering, adding or removing a field breaks marshalling.
			/// </summary>
			private short wMid;



			/// <summary>Product identifier of the Midi device.</summary>

			public int ProductID { get { return wPid; } }

			private short wPid;



			/// <summary>Version of the Midi device.</summary> 

			public Version DriverVersion{ get { return new Version (versionMajor, versionMinor); } }		



			/// <summary>Minor version of the Midi device.</summary>

			private byte versionMinor;



			/// <summary>Major version of the Midi device.</summary>

			private byte versionMajor;



			/// <summary>Extended version number of the Midi device.</summary>

			private short versionUnused;



			/// <summary>Product name.</summary> 

			public string Name { get{ return szPname; } }	

			/// <summary>
			/// The name is marshalled as a fixed 32-character inline buffer; longer device names
			/// come back truncated.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]

			private string szPname;



			/// <summary>Support type of the Midi device.</summary> 

			private int dwSupport;

		}; 

			



		/// <summary>
		/// Returns the zero-based device index; implementations may throw when no device applies.
		/// </summary>
		public abstract int GetDeviceID();







		/// <summary>Create a default Midi input port.</summary> 

		public MidiIn_Entry()

		{

		}



		/// <summary>Clone a Midi input port.</summary> 

		/// <param name="entry">The Midi input</param> 

		/// <param name="clone">If the clone mode is enabled.</param> 

		protected MidiIn_Entry(MidiIn_Entry entry, bool clone) : base(entry, clone)

		{

		}





	}

}
