namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// Layout and definition of a camera tracking sample.
	/// </summary>
	public class VTrackingCameraData : VTrackingData
	{
		/// <summary>
		///	Stream index.
		/// </summary>
		public int Index;

		/// <summary>
		/// Tracking vector
		/// </summary>
		public float PosX, PosY,   PosZ;
		/// <summary>
		/// Pan, tilt and roll give the camera direction.
		/// </summary>
		public float DirPan, DirTilt, DirRoll;
		public float ViewAspect, ViewFovy;
		/// <summary>
		/// Lens centre and two radial distortion coefficients.
		/// </summary>
		public float CenterX, CenterY, DistortionK1, DistortionK2;

		/// <summary>
		/// CCD
		/// </summary>

		public float CCDWidth;
		public float CCDHeight;
	}
}
