using Zalrafen.Kernel.Sys.Broadcast;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// A video input not played through DirectShow (a broadcast board's input, a native video
	/// device) with its state and who disposes of it.
	/// </summary>
	public interface INoneDirectShowVideoInputEx : INoneDirectShowVideoInput
	{
		NoneDirectShowVideoInputStatus Status { get; }
		bool ShouldDisposeByVResource { get; }
		void DisposeByVResource();
	}
}
