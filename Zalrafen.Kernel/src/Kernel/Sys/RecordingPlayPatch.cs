using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Engine
{
	/// <summary>
	/// Retargets the play of a recording (an effect layer's content): the color target it was
	/// recorded into is replaced by NewColorTarget/NewDepthTarget, for the eye Eye.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct RecordingPlayPatch
	{
		public ulong OldColorTarget, NewColorTarget, NewDepthTarget;
		public int Eye;
	}
}
