using System;




using Zalrafen.Kernel.IO;



namespace IxsaZa

{
	/// <summary>

	/// The repeat type of a VProfile HardwareKey.

	/// Define the input port used and parameters.

	/// </summary>

	public class MidiIn_EntryOff : MidiIn_Entry

	{

		/// <summary>Create a Midi off port.</summary> 

		public MidiIn_EntryOff()

		{

		}



		/// <summary>Clone a Direct Mapping Midi port.</summary> 

		/// <param name="entry">The Midi off port.</param> 

		/// <param name="clone">If the clone mode is enabled.</param> 

		protected MidiIn_EntryOff(MidiIn_EntryOff entry, bool clone) : base(entry, clone)

		{

		}







		/// <summary>Get device ID.</summary>

		/// <returns>Device ID.</returns>

		public override int GetDeviceID()

		{

			// The Off entry has no port, so callers must not ask it for a device index.
			throw new InvalidOperationException("Off");

		}

		





		/// <summary>Text overrides the default ToString.</summary> 

		/// <returns>The description string of the Midi Off</returns> 

		public override string ToString()

		{

			// Shown as the profile text for this entry.
			return "Off";



		}

	}

}
