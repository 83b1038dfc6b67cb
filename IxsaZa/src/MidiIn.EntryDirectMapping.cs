using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;




namespace IxsaZa

{
	/// <summary>

	/// The DirectMapping repeat type of a VProfile HardwareKey.

	/// Define the input port used and parameters.

	/// </summary>

	public class MidiIn_EntryDirectMapping : MidiIn_Entry

	{

		/// <summary>
		/// Stored one-based; a value below 1 is clamped to 1 by both the setter and the
		/// constructor.
		/// </summary>
		private int deviceID;

		

		/// <summary>Device ID </summary> 

		public int DeviceID 

		{ 

			get { return deviceID; }

			set

			{

				// Clamps rather than throws, so 0 or a negative number silently maps to the first
				// device.
				if (value < 1) value = 1;

				deviceID = value;

			}

		}



		/// <summary>Create a direct mapping midi port.</summary> 

		/// <param name="deviceID">The device ID of the Midi port</param> 

		public MidiIn_EntryDirectMapping(int deviceID)

		{

			if (deviceID < 1) deviceID = 1;



			this.deviceID = deviceID;

		}



		/// <summary>Clone a Direct Mapping Midi port.</summary> 

		/// <param name="entry">The Midi input.</param> 

		/// <param name="clone">If the clone mode is enabled.</param> 

		protected MidiIn_EntryDirectMapping(MidiIn_EntryDirectMapping entry, bool clone) : base(entry, clone)

		{

			deviceID = entry.deviceID;

		}



		/// <summary>

		/// Serializes the specified serializer.

		/// </summary>

		/// <param name="serializer">The serializer.</param>

		/// <param name="context">The context.</param>

		protected override void Serialize(ISerializer serializer, StreamingContext context)

		{

			base.Serialize(serializer, context);

			// The version number is written after the base fields and before our own; Deserialize
			// must read them in the same order.
			serializer.WriteVersion(1);

			serializer.Write(deviceID);

		}



		/// <summary>

		/// Method used to de-serialize a .NET serialized object.

		/// </summary>

		/// <param name="deserializer">The de-serializer.</param>

		/// <param name="context">The context.</param>

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)

		{

			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			// The stored value is not clamped on read, so a serialized value below 1 is kept as
			// is.
			deviceID = deserializer.ReadInt32();

		}



		/// <summary>Get device ID.</summary>

		/// <returns>Device ID.</returns>

		public override int GetDeviceID()

		{

			// Converts the stored one-based ID to the zero-based index the native calls take, e.g.
			// DeviceID 1 gives 0.
			return deviceID - 1;

		}



		/// <summary>Return the Midi device name.</summary>

		/// <param name="deviceID">Get the device name for this deviceID</param>

		/// <returns>The device name string</returns>

		public static string GetDeviceName(int deviceID)

		{

			// Takes a zero-based index; anything outside 0 to count-1 yields "None" instead of
			// calling the driver.
			int count = midiInGetNumDevs();



			if (deviceID < 0 || deviceID >= count)

				return "None";



			MidiInCaps caps;

			// The return code is ignored, so on failure the name is whatever the out struct holds.
			midiInGetDevCapsW(deviceID, out caps, 76);



			return string.Format("{0}", caps.Name);

		}





		/// <summary>Text overrides the default ToString.</summary> 

		/// <returns>The description string of the Device ID</returns> 

		public override string ToString()

		{

			return ToString(deviceID);

		}



		/// <summary>Text with the device ID Name.</summary> 

		/// <returns>The description string of the Device ID</returns> 

		public static string ToString(int deviceID)

		{

			// The label uses the one-based ID while the name lookup gets ID - 1, matching
			// GetDeviceID.
			return string.Format("{0} Device ({1})", 

								global::IxsaZa.VProfile.EnumerationString(deviceID), 

								GetDeviceName(deviceID - 1));



		}

	}

}
