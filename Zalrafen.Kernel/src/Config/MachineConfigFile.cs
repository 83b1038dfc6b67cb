namespace Zalrafen.Config
{
	/// <summary>
	/// The machine configuration file. Holds the sections the kernel reads; so far the timing
	/// section's time code formats.
	/// </summary>
	public partial class MachineConfigFile
	{
		/// <summary>
		/// Timing section of the machine configuration.
		/// </summary>
		public partial class CTiming
		{
			/// <summary>
			/// Time code formats. VTimeCode indexes its rate tables by the number (Analog and
			/// Invalid count 10000 fields a second, PAL 50, NTSC 59.94, NTSC drop frame 59.94
			/// counted with dropped numbers, LTC30 60). LTC2997 is the drop-frame LTC rate.
			/// </summary>
			public enum CTimecodeFormat
			{
				Analog = 0,
				F24 = 1,
				PAL = 2,
				NTSC = 3,
				NTSCDropFrame = 4,
				LTC30 = 5,
				Invalid = 6,

				F25 = PAL,
				LTC2997 = NTSCDropFrame,
			}
		}
	}
}
