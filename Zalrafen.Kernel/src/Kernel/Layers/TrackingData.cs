using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Layers
{
	/// <summary>
	/// The camera tracking of this machine, taken when created: for each eye (stream 0 and 1) the
	/// world-to-camera and camera-to-screen matrices. Without a tracking stream they are identity.
	/// </summary>
	public class TrackingData
	{
		public Matrix44 Ws2Cs0, Cs2Ss0;
		public Matrix44 Ws2Cs1, Cs2Ss1;

		/// <summary>True when the tracking stream gave data for the first eye.</summary>
		public bool Valid;

		public TrackingData()
		{
			CameraInfo.Distortion lens;
			float[] map;
			Valid = MachineManager.LocalInternal.GetTrackingData(out Ws2Cs0, out Cs2Ss0, out lens, out map, 0);
			MachineManager.LocalInternal.GetTrackingData(out Ws2Cs1, out Cs2Ss1, out lens, out map, 1);
		}
	}
}
