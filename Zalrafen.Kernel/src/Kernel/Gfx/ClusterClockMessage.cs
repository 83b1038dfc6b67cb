namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// One tick of the cluster clock as the machines exchange it: the frame and the frame rate (num/den).
	/// </summary>
	public struct ClusterClockMessage
	{
		public ulong Frame;
		public int RateNum, RateDen;

		public override string ToString()
		{
			return string.Format("frame {0} at {1}/{2} fps", Frame, RateNum, RateDen);
		}
	}
}
