using System;

namespace Zalrafen.Kernel.Timeline
{
	/// <summary> What a segment of a timeline element is: the element's own layer, or a transition between states. </summary>
	public enum SegmentType
	{
		Layer,
		Transition
	}

	/// <summary> How a segment is executed in the current update. </summary>
	[Flags]
	public enum UpdateFlags
	{
		None = 0,
		/// <summary> This update decides the position (a scrub or the playing master), rather than only following. </summary>
		MasterFlag = 1,
		/// <summary> The position lies in the prelude that prepares an element before it starts. </summary>
		PreludePrepRegion = 2
	}

	/// <summary> Called by a render-to-disk run of the timeline when it begins and ends writing. </summary>
	public interface IR2DCallbacks
	{
		void Begin();
		void End();
	}

	/// <summary> Runs render-to-disk jobs for a timeline. </summary>
	public interface IR2DHandler
	{
		bool IsR2DActive { get; }
		bool Start(string jsonJob);
		bool Stop(out string filename);
	}
}
