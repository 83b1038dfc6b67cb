namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// A phase of a rendered frame that a component can be told about.
	/// </summary>
	public enum RenderPhase
	{
		Validation = 0,
	}

	/// <summary>
	/// A component that wants to hear before and after a render phase runs (index: the pass of
	/// the phase within the frame).
	/// </summary>
	public interface IRenderPhaseNotification
	{
		void NotifyBeforePhase(RenderPhase phase, int index);
		void NotifyAfterPhase(RenderPhase phase, int index);
	}
}
