namespace Zalrafen.Config
{
	public partial class MachineConfigFile
	{
		/// <summary>
		/// The tracking system the machine receives from (TrackingRG connects a receiver for it); null for none.
		/// </summary>
		public CTrackingSystem Tracking { get; set; }

		public class CTrackingSystem
		{
		}

		/// <summary>
		/// TrackMen camera tracking over UDP (VTrackingReceiver_Camera_TrackMen).
		/// </summary>
		public class CTrackingSystemTrackmen : CTrackingSystem
		{
			public string MulticastIP { get; set; }
			public int Port { get; set; } = 19888;
			public int Latency { get; set; }
			public int StudioID { get; set; } = 1;
		}
	}
}
