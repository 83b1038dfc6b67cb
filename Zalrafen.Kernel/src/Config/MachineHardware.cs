using System;
using System.Linq;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// The input and control devices of the local machine that pipes map by ordinal: gamepads,
	/// MIDI ports and serial ports. Serial ports are enumerated from the system; gamepads and MIDI
	/// ports come from DirectInput and the multimedia API, which this build has no devices of.
	/// </summary>
	public class MachineHardware
	{
		public class Device
		{
			public Device(string name, Guid guid) { Name = name; Guid = guid; }
			public string Name { get; }
			public Guid Guid { get; }
			public override string ToString() => Name;
		}

		public Device[] Gamepads { get; private set; } = new Device[0];
		public Device[] MidiInputs { get; private set; } = new Device[0];
		public Device[] MidiOutputs { get; private set; } = new Device[0];
		public Device[] SerialCOMs { get; private set; } = new Device[0];

		/// <summary>Enumerates the local devices.</summary>
		public static MachineHardware GetLocalHardware(bool includeVirtual, bool refresh)
		{
			var hw = new MachineHardware();
			try
			{
				hw.SerialCOMs = System.IO.Ports.SerialPort.GetPortNames()
					.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
					.Select(n => new Device(n, Guid.Empty))
					.ToArray();
			}
			catch (Exception) { }
			return hw;
		}
	}
}
