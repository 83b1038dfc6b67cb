namespace Zalrafen.DeviceIO
{
	/// <summary>
	/// Time code counting of a video format and of the machine's timing settings (stored as
	/// Int32 by VideoFormat and as a byte by MachineConfig): 25 frames, 29.97 frames drop frame
	/// or 30 frames a second. Video_SMPTE_30 is the machine default, SMPTE 30 frame counting.
	/// </summary>
	public enum VTimeCodeType : byte
	{
		TC_30_00 = 0,
		TC_29_97df = 1,
		TC_25_00 = 2,

		Video_SMPTE_30 = TC_30_00,
	}
}
